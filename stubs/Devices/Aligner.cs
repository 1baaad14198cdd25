// Stand-in for the EFEM aligner: one wafer location, slot 1; Align completes at once.
using Cimetrix.CimControlFramework.Common.Commands;
using Cimetrix.CimControlFramework.Equipment.Modules.Aligners;
using Cimetrix.CimControlFramework.MaterialTracking;
using Cimetrix.Library;

namespace Devices
{
    public class Aligner : IAligner
    {
        public Aligner(string name)
        {
            Name = name;
            ServiceLocator<IMaterialTrackingClientService, MaterialTrackingClientService>.Service.CreateLocation(name, "Aligner", 1);
        }

        public string Name { get; }

        public string[] GetMaterialLocationNames() => new[] { Name };

        /// <summary>
        /// Ignores the angle, which a real aligner turns the wafer to.
        /// </summary>
        public ICommandProxy Align(float angle) => CommandProxy.Completed();
    }
}
