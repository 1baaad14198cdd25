/*
 * Turns host service requests for the EFEM robot into robot commands and answers each one.
 * EfemRobot_RequestPosted serves pick, place and swap, choosing the motion by which service object
 * raised the request. EfemRobot_Tran serves a transfer, which PerformTran runs as a pick followed
 * by a place with the same arm. Both handlers read their parameters as text and answer as
 * unhandled when one is missing or a slot does not parse. Otherwise they queue the command with
 * EnqueueCommand, take its result from WaitForCompletion, turn it into a response with Answer, and
 * post that response.
 */
namespace TALTALOR.Logical.EX
{
    using System;
    using TALTALOR.Common.Logging;
    using Cimetrix.CimControlFramework.Common.Commands;
    using Cimetrix.CimControlFramework.Notifications;
    using Cimetrix.Library;
    using Service = Cimetrix.CimControlFramework.Notifications.Service;

    public partial class EfemExchange
    {
        /// <summary>
        /// Pick, Place or Swap, as the service asked says, with the robot's Arm at Station and Slot.
        /// </summary>
        private void EfemRobot_RequestPosted(object sender, RequestPostedEventArgs e)
        {
            Request r = e.Request;
            // The sender must be a Service; any other sender throws InvalidCastException here,
            // before a response is built.
            Service service = (Service)sender;
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "EfemRobot {0} --->>>", service.Name);
            Response response = null;
            string arm = r.GetText("Arm");
            string station = r.GetText("Station");
            string slot = r.GetText("Slot");
            // A missing Slot is caught here without an exception, since int.TryParse(null) returns
            // false. "3" gives 3, while "3.0" or "three" make the request unhandled.
            if (arm == null || station == null || !int.TryParse(slot, out int slotNumber))
            {
                response = r.Unhandled(Name, "Arm, Station and Slot (a whole number) are needed.");
            }
            else
            {
                Func<ICommandResult> command;
                // Services are told apart by reference, and any service that is neither the pick
                // nor the place service runs Swap.
                if (service == _efemRobotPick)
                    command = () => PerformPick(EfemRobot, arm, station, slotNumber);
                else if (service == _efemRobotPlace)
                    command = () => PerformPlace(EfemRobot, arm, station, slotNumber);
                else
                    command = () => PerformSwap(EfemRobot, arm, station, slotNumber);
                // The lambda is queued, not run here. Answer turns the result into Succeeded with
                // an empty message, or logs the error code and returns Failed with it.
                response = r.Answer(Name, EnqueueCommand(command, service.Name).WaitForCompletion());
            }
            // Every path sets response before this point, so exactly one response is posted per
            // request.
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
        }

        /// <summary>
        /// Transfers a wafer with the robot's Arm from SourceStation and SourceSlot to TargetStation and TargetSlot.
        /// </summary>
        private void EfemRobot_Tran(object sender, RequestPostedEventArgs e)
        {
            Request r = e.Request;
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "EfemRobot Tran --->>>");
            Response response = null;
            string arm = r.GetText("Arm");
            string sourceStation = r.GetText("SourceStation");
            string sourceSlot = r.GetText("SourceSlot");
            string targetStation = r.GetText("TargetStation");
            string targetSlot = r.GetText("TargetSlot");
            // Both slots must parse. For example, SourceSlot "2" with TargetSlot "x" is unhandled,
            // and no pick is started.
            if (arm == null || sourceStation == null || !int.TryParse(sourceSlot, out int source) || targetStation == null || !int.TryParse(targetSlot, out int target))
            {
                response = r.Unhandled(Name, "Arm, SourceStation, SourceSlot, TargetStation and TargetSlot (slots are whole numbers) are needed.");
            }
            else
            {
                // The pick and the place share one queued command named "Tran", so the request
                // waits for both and gets a single answer.
                response = r.Answer(Name, EnqueueCommand(() => PerformTran(arm, sourceStation, source, targetStation, target), "Tran").WaitForCompletion());
            }
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
        }

        private ICommandResult PerformTran(string arm, string sourceStation, int sourceSlot, string targetStation, int targetSlot)
        {
            ICommandResult result = PerformPick(EfemRobot, arm, sourceStation, sourceSlot);
            // A failed pick returns before any place is tried. Its error code goes to LogError,
            // whose result is returned in place of the pick's.
            if (result.Failed) return LogError(LogCategory.ERROR, Name, result.ErrorCode);
            else
            {
                result = PerformPlace(EfemRobot, arm, targetStation, targetSlot);
                if (result.Failed) return LogError(LogCategory.ERROR, Name, result.ErrorCode);
                else return result;
            }
        }
    }
}
