// Stand-in for an EFEM load port with its carrier of 25 slots: a substrate in each slot marked 1 in the
// settings LoadPorts.<name>.SlotMap, the carrier's id from LoadPorts.<name>.CarrierID.
using System.Collections.Generic;
using System.Linq;
using Cimetrix.CimControlFramework.Configuration;
using Cimetrix.CimControlFramework.Equipment.Modules.LoadPorts;
using Cimetrix.CimControlFramework.MaterialTracking;
using Cimetrix.Library;

namespace Devices
{
    public class LoadPort : ILoadPort
    {
        public LoadPort(string name)
        {
            Name = name;
            IConfigurationClientService configuration = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service;
            IMaterialTrackingClientService tracking = ServiceLocator<IMaterialTrackingClientService, MaterialTrackingClientService>.Service;
            string carrierId = configuration.GetParameterValue("LoadPorts." + name + ".CarrierID", name);
            string slotMap = configuration.GetParameterValue("LoadPorts." + name + ".SlotMap", string.Empty);
            tracking.CreateLocation(name, "LoadPort", 0);
            List<MaterialLocation> slots = Enumerable.Range(1, 25)
                .Select(slot => tracking.CreateLocation(CxPath.Combine(name, slot.ToString("00")), "Slot", slot)).ToList();
            // Unlike a real port, whose carrier and slot map come when a carrier is docked and
            // mapped, here both exist from construction.
            tracking.AddMaterialToLocation(new Container(carrierId, slots), name);
            for (int slot = 1; slot <= slotMap.Length && slot <= slots.Count; slot++)
            {
                if (slotMap[slot - 1] == '1')
                    tracking.AddMaterialToLocation(Substrate.Create(CxPath.Combine(carrierId, slot.ToString("00"))), slots[slot - 1].Name);
            }
        }

        public string Name { get; }

        public string[] GetMaterialLocationNames() => new[] { Name };
    }
}
