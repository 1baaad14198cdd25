// Stand-in for the Cimetrix host (CIMControlFramework): the configuration, read from an XML settings file of
// <Branch Name=".."> and <Parameter Name=".." [Type=".."]>value</Parameter> elements, found by dotted path.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Cimetrix.CimControlFramework.Configuration
{
    public class ConfigurationParameter
    {
        private readonly XElement mElement;

        internal ConfigurationParameter(XElement element) { mElement = element; }

        public string Name => (string)mElement.Attribute("Name");
        public string Type => (string)mElement.Attribute("Type");
        public string Value => mElement.Value;
    }

    public class ConfigurationBranch
    {
        private readonly XElement mElement;

        internal ConfigurationBranch(XElement element) { mElement = element; }

        public IEnumerable<ConfigurationParameter> Parameters =>
            mElement.Elements("Parameter").Select(e => new ConfigurationParameter(e));

        public ConfigurationBranch FindBranch(string name)
        {
            XElement element = Child("Branch", name);
            return element == null ? null : new ConfigurationBranch(element);
        }

        public ConfigurationParameter GetParameter(string name)
        {
            XElement element = Child("Parameter", name);
            return element == null ? null : new ConfigurationParameter(element);
        }

        private XElement Child(string kind, string name) =>
            mElement.Elements(kind).FirstOrDefault(e => (string)e.Attribute("Name") == name);
    }

    public interface IConfigurationClientService
    {
        void Load(string xmlFile);
        ConfigurationBranch GetBranch(string dottedPath);
        T GetParameterValue<T>(string dottedPath, T defaultValue);
    }

    public class ConfigurationClientService : IConfigurationClientService
    {
        private ConfigurationBranch mRoot;

        public void Load(string xmlFile)
        {
            mRoot = new ConfigurationBranch(XDocument.Load(xmlFile).Root);
        }

        /// <summary>
        /// Returns the branch at the dotted path, or null.
        /// </summary>
        public ConfigurationBranch GetBranch(string dottedPath)
        {
            ConfigurationBranch branch = mRoot;
            foreach (string name in dottedPath.Split('.'))
                branch = branch?.FindBranch(name);
            return branch;
        }

        /// <summary>
        /// Returns the value of the parameter at the dotted path, or the default value when there is none.
        /// </summary>
        public T GetParameterValue<T>(string dottedPath, T defaultValue)
        {
            int dot = dottedPath.LastIndexOf('.');
            ConfigurationParameter parameter = GetBranch(dottedPath.Substring(0, dot))?.GetParameter(dottedPath.Substring(dot + 1));
            return parameter == null ? defaultValue : (T)Convert.ChangeType(parameter.Value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
}
