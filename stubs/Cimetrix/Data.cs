// Stand-in for the Cimetrix host (CIMControlFramework): collection events and data variables sent to the host, printed one line each.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Cimetrix.CimControlFramework.Common.Events;

namespace Cimetrix.CimControlFramework.Common.Events
{
    public class Event
    {
        public Event(string name, int id)
        {
            Name = name;
            Id = id;
        }

        public string Name { get; }
        public int Id { get; }
    }
}

namespace Cimetrix.CimControlFramework.Data
{
    public class DataVariable
    {
        public DataVariable(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; set; }
    }

    public interface IDataClientService
    {
        void TriggerEvent(Event collectionEvent, params DataVariable[] variables);
    }

    public class DataClientService : IDataClientService
    {
        public void TriggerEvent(Event collectionEvent, params DataVariable[] variables)
        {
            string line = string.Join(" ", new[] { "EVENT", collectionEvent.Name }.Concat(variables.Select(v => v.Name + "=" + v.Value)));
            Console.WriteLine(Regex.Replace(line, @"\s*[\r\n]+\s*", " ").Trim());
        }
    }
}
