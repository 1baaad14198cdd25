/*
 * Looks up alarm texts in the settings under Alarms.<name> and raises or clears alarms with the
 * host through CimConnectServices, logging each change as a warning; the numeric methods use the
 * id's decimal text as the name.
 */
using Cimetrix.CimControlFramework.Configuration;
using Cimetrix.CimControlFramework.FactoryAutomation;
using Cimetrix.Library;
using TALTALOR.Common.Logging;

namespace TALTALOR.Common.ErrorHandling
{
    /// <summary>
    /// Alarms of the equipment, by id or name, with their texts from the settings branch Alarms.
    /// </summary>
    public static class ExceptionInfo
    {
        public static string GetExceptionMsg(int id)
        {
            return AlarmText(id.ToString());
        }

        public static void SendAlarmToHost(int id)
        {
            AlarmSet(id.ToString(), true);
        }

        public static void AlarmSet(string name, bool set)
        {
            Log.Write(LogCategory.WARNING, "ExceptionInfo", $"Alarm {name} {(set ? "set" : "cleared")}");
            CimConnectServices.Instance.SetAlarm(name, AlarmText(name), set);
        }

        private static string AlarmText(string name)
        {
            // A name with no setting gives an empty text rather than an error.
            return ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue("Alarms." + name, string.Empty);
        }
    }
}
