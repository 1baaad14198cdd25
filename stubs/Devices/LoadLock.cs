// Stand-in for the load lock: the location where the EFEM robot hands wafers to the wafer stage (slot 1), and the
// location of the wafer on the stage chuck as the host tracks it.
using Cimetrix.CimControlFramework.Equipment.Modules;
using Cimetrix.CimControlFramework.MaterialTracking;
using Cimetrix.Library;

namespace Devices
{
    public class LoadLock : IProcessModule
    {
        private readonly string mChuckLocation;

        public LoadLock(string name, string chuckLocation)
        {
            Name = name;
            mChuckLocation = chuckLocation;
            IMaterialTrackingClientService tracking = ServiceLocator<IMaterialTrackingClientService, MaterialTrackingClientService>.Service;
            tracking.CreateLocation(name, "LoadLock", 1);
            tracking.CreateLocation(chuckLocation, "ProcessModule", 1);
        }

        public string Name { get; }

        public string[] GetMaterialLocationNames() => new[] { Name, mChuckLocation };
    }
}
