using System.Collections.Generic;
using System.Linq;
using Cimetrix.CimControlFramework.Common.Events;
using Cimetrix.CimControlFramework.Configuration;
using Cimetrix.CimControlFramework.Data;
using Cimetrix.Library;
using Cimetrix.Value;

namespace TALTALOR.Common.Base
{
    public enum MachineSeries
    {
        IMPERIO,
        STRATOS,
        FLEX,
    }

    public enum ChuckType
    {
        Normal,
        Stressed,
    }

    public class ComponentsInfo
    {
        public class BasicMessageInfo
        {
            public int LoadPortNumber { get; set; }
        }

        public BasicMessageInfo BasicMessage { get; } = new BasicMessageInfo();
    }

    /// <summary>
    /// The components' configuration, the host's collection events and data variables, loaded from the settings.
    /// </summary>
    public static class Global
    {
        public static ComponentsInfo ComponentsConfig { get; private set; } = new ComponentsInfo();
        public static Dictionary<string, Event> EventMap { get; } = new Dictionary<string, Event>();
        public static Dictionary<string, DataVariable> DVMap { get; } = new Dictionary<string, DataVariable>();

        /// <summary>
        /// Fills ComponentsConfig, EventMap and DVMap from the settings branches Components, Events and DataVariables.
        /// A data variable of Type List holds the comma-separated texts of its value.
        /// </summary>
        public static void Load()
        {
            IConfigurationClientService configuration = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service;
            ComponentsConfig = new ComponentsInfo();
            ComponentsConfig.BasicMessage.LoadPortNumber = configuration.GetParameterValue("Components.BasicMessage.LoadPortNumber", 0);
            EventMap.Clear();
            foreach (ConfigurationParameter parameter in configuration.GetBranch("Events").Parameters)
                EventMap[parameter.Name] = new Event(parameter.Name, int.Parse(parameter.Value));
            DVMap.Clear();
            foreach (ConfigurationParameter parameter in configuration.GetBranch("DataVariables").Parameters)
                DVMap[parameter.Name] = new DataVariable(parameter.Name, parameter.Type == "List"
                    ? new LValue(parameter.Value.Split(',').Select(text => (CxValue)new AValue(text)).ToList())
                    : parameter.Value);
        }
    }
}
