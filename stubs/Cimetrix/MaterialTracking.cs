// Stand-in for the Cimetrix host (CIMControlFramework): material tracking in memory. Every move is printed;
// a move into an occupied or unknown location throws.
using System;
using System.Collections.Generic;

namespace Cimetrix.CimControlFramework.MaterialTracking
{
    public class Material
    {
        public Material(string name) { Name = name; }

        public string Name { get; }
        public MaterialLocation Location { get; internal set; }
    }

    /// <summary>
    /// A carrier and its slot locations.
    /// </summary>
    public class Container : Material
    {
        public Container(string name, List<MaterialLocation> slots) : base(name) { Slots = slots; }

        public List<MaterialLocation> Slots { get; }
    }

    public class Substrate : Material
    {
        private Substrate(string name) : base(name) { }

        public string CarrierId { get; private set; }

        public static Substrate Create(string id) => new Substrate(id);

        public static void MoveSubstrate(IMaterialTrackingClientService service, string materialName, string locationName)
        {
            service.MoveMaterial(materialName, locationName);
        }

        public static void SetCarrierId(Material material, string carrierId)
        {
            ((Substrate)material).CarrierId = carrierId;
        }
    }

    public static class Carrier
    {
        public static MaterialLocation GetSlot(Container carrier, int slot) => carrier.Slots.Find(location => location.Slot == slot);
    }

    public class MaterialLocation
    {
        public MaterialLocation(string name, string locationType, int slot)
        {
            Name = name;
            LocationType = locationType;
            Slot = slot;
        }

        public string Name { get; }
        public string LocationType { get; }
        public int Slot { get; }
        public Material Material { get; internal set; }
    }

    public interface IMaterialTrackingClientService
    {
        MaterialLocation CreateLocation(string name, string locationType, int slot);
        MaterialLocation GetLocation(string name);
        void AddMaterialToLocation(Material material, string locationName);
        void MoveMaterial(string materialName, string locationName);
    }

    public class MaterialTrackingClientService : IMaterialTrackingClientService
    {
        private readonly Dictionary<string, MaterialLocation> mLocations = new Dictionary<string, MaterialLocation>();
        private readonly Dictionary<string, Material> mMaterials = new Dictionary<string, Material>();

        /// <summary>
        /// Creates an empty location; one of the same name is replaced.
        /// </summary>
        public MaterialLocation CreateLocation(string name, string locationType, int slot)
        {
            return mLocations[name] = new MaterialLocation(name, locationType, slot);
        }

        public MaterialLocation GetLocation(string name)
        {
            if (!mLocations.TryGetValue(name, out MaterialLocation location))
                throw new KeyNotFoundException("Unknown material location " + name);
            return location;
        }

        public void AddMaterialToLocation(Material material, string locationName)
        {
            Place(material, GetLocation(locationName));
            mMaterials[material.Name] = material;
        }

        public void MoveMaterial(string materialName, string locationName)
        {
            if (!mMaterials.TryGetValue(materialName, out Material material))
                throw new KeyNotFoundException("Unknown material " + materialName);
            Place(material, GetLocation(locationName));
        }

        private static void Place(Material material, MaterialLocation location)
        {
            if (location.Material != null)
                throw new InvalidOperationException($"Material location {location.Name} holds {location.Material.Name}");
            if (material.Location != null)
                material.Location.Material = null;
            location.Material = material;
            material.Location = location;
            Console.WriteLine($"MATERIAL {material.Name} -> {location.Name}");
        }
    }
}
