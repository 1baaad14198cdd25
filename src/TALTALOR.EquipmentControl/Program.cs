/*
 * Starts the equipment. Build loads the settings, creates the robot, load ports, aligner, load
 * lock and wafer stage, wires them into the EFEM and wafer exchanges, and initializes the three
 * BaseComponents in turn. Main then loops, turning each input line into a notification request and
 * printing one reply line for it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Cimetrix.CimControlFramework.Configuration;
using Cimetrix.CimControlFramework.Equipment.Components;
using Cimetrix.CimControlFramework.Equipment.Modules;
using Cimetrix.CimControlFramework.Equipment.Modules.Aligners;
using Cimetrix.CimControlFramework.Equipment.Modules.LoadPorts;
using Cimetrix.CimControlFramework.Equipment.Modules.Robots.Rorze;
using Cimetrix.CimControlFramework.Notifications;
using Cimetrix.Library;
using Cimetrix.Value;
using Devices;
using TALTALOR.Common.Base;
using TALTALOR.Common.BaseComponents;
using TALTALOR.Logical.EX;
using TALTALOR.PeripheralProxy;

namespace TALTALOR.EquipmentControl
{
    /// <summary>
    /// The equipment controller: builds the wafer exchange and its devices, then takes the host's requests
    /// "<Component> <Service> [Key=Value ...]" from standard input, one a line, until its end or "quit".
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The first argument, when given, is the settings path; otherwise Settings.xml next to
            // the executable is used.
            Build(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "Settings.xml"));
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Lines with fewer than two words are skipped without a reply.
                if (words.Length < 2)
                    continue;
                Dictionary<string, CxValue> parameters = new Dictionary<string, CxValue>();
                // Only the first '=' splits: "WaferExchange Swap Slot=3 Mode=a=b Dry" gives Slot
                // "3", Mode "a=b" and Dry empty; a repeated key keeps its last value.
                foreach (string[] pair in words.Skip(2).Select(word => word.Split('=', 2)))
                    parameters[pair[0]] = new AValue(pair.Length > 1 ? pair[1] : string.Empty);
                Response response = ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostRequest(words[0], words[1], parameters);
                // Runs of whitespace in the message collapse to single spaces so the reply stays
                // on one line; empty parts are dropped, and the context pairs follow as Key=Value.
                Console.WriteLine(response == null ? $"{words[0]}.{words[1]} no response"
                    : string.Join(" ", new[] { $"{words[0]}.{words[1]} {response.Code}", Regex.Replace(response.Message, @"\s+", " ").Trim() }
                        .Concat(response.Context.Select(pair => pair.Key + "=" + pair.Value)).Where(text => text.Length > 0)));
            }
        }

        /// <summary>
        /// Loads the settings, builds the devices, the EFEM exchange and the wafer exchange, and initializes them.
        /// </summary>
        public static List<IComponent> Build(string settingsFile)
        {
            IConfigurationClientService configuration = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service;
            configuration.Load(settingsFile);
            // Global.Load must follow configuration.Load, since the load port count below comes
            // from it; a count of 0 builds no load ports.
            Global.Load();
            RR741Robot robot = new RR741Robot("EfemRobot");
            List<ILoadPort> loadPorts = Enumerable.Range(1, Global.ComponentsConfig.BasicMessage.LoadPortNumber)
                .Select(number => (ILoadPort)new LoadPort("LP" + number)).ToList();
            Aligner aligner = new Aligner("Aligner");
            LoadLock loadLock = new LoadLock("LL1", "PM1");
            WaferStageController waferStage = new WaferStageController("WaferStage", "LL1");
            EfemExchange efemExchange = new EfemExchange("EfemExchange", robot, loadPorts, new List<IAligner> { aligner },
                new List<IProcessModule> { loadLock }, waferStage);
            WaferExchange waferExchange = new WaferExchange("WaferExchange", efemExchange, waferStage, new FocusSensorProxy(),
                Enum.Parse<MachineSeries>(configuration.GetParameterValue<string>("System.MachineSeries", null)));
            foreach (BaseComponent component in new BaseComponent[] { waferStage, efemExchange, waferExchange })
                component.Initialize().WaitForCompletion();
            return new List<IComponent> { robot, aligner, loadLock, waferStage, efemExchange, waferExchange }.Concat(loadPorts).ToList();
        }
    }
}
