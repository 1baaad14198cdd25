// Stand-in for the Cimetrix host (CIMConnect): GEM variables, read from the settings branch GEM, and alarms, printed one line each.
using System;
using System.Collections.Generic;
using System.Globalization;
using Cimetrix.CimControlFramework.Configuration;
using Cimetrix.Library;

namespace Cimetrix.CimControlFramework.FactoryAutomation
{
    public class CimConnectServices
    {
        public static CimConnectServices Instance { get; } = new CimConnectServices();

        /// <summary>
        /// Returns the GEM variable's value, as the System type named by the parameter's Type (a string when none).
        /// </summary>
        public object GetGemVariable(string name)
        {
            ConfigurationParameter parameter = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetBranch("GEM")?.GetParameter(name);
            if (parameter == null)
                throw new KeyNotFoundException("Unknown GEM variable " + name);
            return parameter.Type == null ? parameter.Value
                : Convert.ChangeType(parameter.Value, Type.GetType("System." + parameter.Type, true), CultureInfo.InvariantCulture);
        }

        public void SetAlarm(string id, string text, bool set)
        {
            Console.WriteLine($"ALARM {id} {(set ? "SET" : "CLEARED")} {text}");
        }
    }
}
