// Stand-in for the Rorze RR741 EFEM robot: two arms, A (slot 1) and B (slot 2); every motion completes at once.
// It moves no material: BaseExchange does that.
using Cimetrix.CimControlFramework.Common.Commands;
using Cimetrix.CimControlFramework.MaterialTracking;
using Cimetrix.Library;

namespace Cimetrix.CimControlFramework.Equipment.Modules.Robots.Rorze
{
    public class RR741Robot : IRobot
    {
        public RR741Robot(string name)
        {
            Name = name;
            IMaterialTrackingClientService tracking = ServiceLocator<IMaterialTrackingClientService, MaterialTrackingClientService>.Service;
            tracking.CreateLocation(name + ".A", "Robot", 1);
            tracking.CreateLocation(name + ".B", "Robot", 2);
        }

        public string Name { get; }

        public string[] GetMaterialLocationNames() => new[] { Name + ".A", Name + ".B" };

        public ICommandProxy InitializeEfem() => CommandProxy.Completed();

        /// <summary>
        /// Arm, station and slot are ignored here; the real robot moves that arm to the taught
        /// station and slot.
        /// </summary>
        public ICommandProxy Pick(string arm, string station, int slot) => CommandProxy.Completed();

        public ICommandProxy Place(string arm, string station, int slot) => CommandProxy.Completed();

        public ICommandProxy Swap(string arm, string station, int slot) => CommandProxy.Completed();

        public ICommandProxy ApproachForPlace(string arm, string station, int slot) => CommandProxy.Completed();

        public ICommandProxy Home() => CommandProxy.Completed();
    }
}
