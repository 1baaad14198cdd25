// Stand-in for the Cimetrix host (CIMControlFramework): the equipment component and module interfaces.
using Cimetrix.CimControlFramework.Common.Commands;

namespace Cimetrix.CimControlFramework.Equipment.Components
{
    public interface IComponent
    {
        string Name { get; }
    }
}

namespace Cimetrix.CimControlFramework.Equipment.Modules
{
    using Cimetrix.CimControlFramework.Equipment.Components;

    public interface IModule : IComponent
    {
        string[] GetMaterialLocationNames();
    }

    public interface IProcessModule : IModule
    {
    }
}

namespace Cimetrix.CimControlFramework.Equipment.Modules.Robots
{
    public interface IRobot : IModule
    {
        ICommandProxy Pick(string arm, string station, int slot);
        ICommandProxy Place(string arm, string station, int slot);
        ICommandProxy Swap(string arm, string station, int slot);
        ICommandProxy ApproachForPlace(string arm, string station, int slot);
        ICommandProxy Home();
    }
}

namespace Cimetrix.CimControlFramework.Equipment.Modules.LoadPorts
{
    public interface ILoadPort : IModule
    {
    }
}

namespace Cimetrix.CimControlFramework.Equipment.Modules.Aligners
{
    public interface IAligner : IModule
    {
        ICommandProxy Align(float angle);
    }
}
