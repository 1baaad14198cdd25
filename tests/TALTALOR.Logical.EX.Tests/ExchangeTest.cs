using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Cimetrix.CimControlFramework.Equipment.Components;
using Cimetrix.CimControlFramework.MaterialTracking;
using Cimetrix.CimControlFramework.Notifications;
using Cimetrix.Library;
using Cimetrix.Value;
using Devices;
using TALTALOR.EquipmentControl;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TALTALOR.Logical.EX.Tests
{
    /// <summary>
    /// Builds the controller as the start does and plays the host: requests, material, the printed events and alarms.
    /// </summary>
    public abstract class ExchangeTest : IDisposable
    {
        /// <summary>
        /// Console.SetOut is process-wide, so the real writer is kept here and put back in Dispose.
        /// Without that, later test classes would print into this instance's buffer.
        /// </summary>
        private readonly TextWriter mConsole = Console.Out;
        private readonly StringWriter mOutput = new StringWriter();
        private List<IComponent> mComponents;

        protected ExchangeTest()
        {
            // Events, alarms and material moves are printed to the console and collected here.
            // This is why the assembly turns off parallel tests: two tests at once would write
            // into each other's Output.
            Console.SetOut(mOutput);
        }

        public void Dispose()
        {
            Console.SetOut(mConsole);
        }

        /// <summary>
        /// What the host was sent: events, alarms and material moves.
        /// </summary>
        protected string Output => mOutput.ToString();

        /// <summary>
        /// Throws when Build was not called (mComponents is null) or when the build holds more than
        /// one stage.
        /// </summary>
        protected WaferStageController Stage => mComponents.OfType<WaferStageController>().Single();

        protected WaferExchange Exchange => mComponents.OfType<WaferExchange>().Single();

        /// <summary>
        /// Builds the controller from the shipped Settings.xml with the named parameters ("Name=Value") set.
        /// </summary>
        protected void Build(params string[] settings)
        {
            // Every Build starts again from the unchanged file next to the test assembly, so
            // settings never carry over between Builds.
            string xml = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Settings.xml"));
            // A value may itself hold '=' because the split is limited to two parts. "swap_r_pos="
            // gives an empty value, which clears the parameter. A setting without '=' throws when
            // setting[1] is read.
            foreach (string[] setting in settings.Select(setting => setting.Split('=', 2)))
            {
                // Group 1 is the start tag of the element with that Name attribute. The text after
                // it, up to the next '<', is the value that gets replaced; e.g. with "RunID=7",
                // text 3 becomes 7. Every element with that Name is changed.
                Regex parameter = new Regex($"(Name=\"{Regex.Escape(setting[0])}\"[^>]*>)[^<]*");
                // A misspelled name fails the test here rather than silently leaving the shipped
                // value.
                Assert.Matches(parameter, xml);
                // "${1}" rather than "$1": with "PROCESSSTATE=5" the pattern would read "$15",
                // i.e. group 15, and drop the start tag.
                xml = parameter.Replace(xml, "${1}" + setting[1]);
            }
            // One fixed temp path, overwritten by every Build. This relies on the tests not
            // running in parallel.
            string file = Path.Combine(Path.GetTempPath(), "TALTALOR.Logical.EX.Tests.Settings.xml");
            File.WriteAllText(file, xml);
            // A second Build in the same test replaces the components the accessors below look at.
            mComponents = Program.Build(file);
        }

        protected static Response Post(string component, string service, params string[] parameters)
        {
            // Every value goes as a string AValue. A repeated name makes ToDictionary throw. The
            // result is null when no handler is registered or the handler posted no response.
            return ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostRequest(component, service,
                parameters.Select(parameter => parameter.Split('=', 2)).ToDictionary(pair => pair[0], pair => (CxValue)new AValue(pair[1])));
        }

        /// <summary>
        /// Posts the request and asserts that it succeeded.
        /// </summary>
        protected static void Run(string component, string service, params string[] parameters)
        {
            Response response = Post(component, service, parameters);
            // The response's message is shown when the assertion fails. A null response (no
            // handler for the component and service) ends in a NullReferenceException rather than
            // a failed assertion.
            Assert.True(response.Code == ResponseCode.Succeeded, response.Message);
        }

        /// <summary>
        /// Posts the request and asserts that it failed; returns its message.
        /// </summary>
        protected static string Fail(string component, string service, params string[] parameters)
        {
            Response response = Post(component, service, parameters);
            Assert.Equal(ResponseCode.Failed, response.Code);
            return response.Message;
        }

        /// <summary>
        /// The name of the material at the location, or null.
        /// </summary>
        protected static string At(string location)
        {
            return ServiceLocator<IMaterialTrackingClientService, MaterialTrackingClientService>.Service.GetLocation(location).Material?.Name;
        }

        /// <summary>
        /// Puts the wafer of LP1 slot 1 into the load lock with the EFEM robot, as TransferFromArmToStage does.
        /// </summary>
        protected static void PutWaferIntoLoadLock()
        {
            // Leaves the wafer named CARRIER1/01 in LL1 and arm A empty.
            Run("EfemRobot", "Pick", "Arm=A", "Station=LP1", "Slot=1");
            Run("WaferExchange", "TransferFromArmToStage", "Arm=A");
        }
    }
}
