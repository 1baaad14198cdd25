/*
 * Answers host requests to move a wafer between the load port, the aligner, the arm and the stage.
 * Each handler reads text parameters, runs a transfer of mEfemExchange, waits for its result and
 * then posts a response. Handlers that need both LoadPort and Slot share
 * TransferWithLoadPortAndSlot, which turns a missing or unparsable parameter into an unhandled
 * response. The others fill gaps with defaults: LoadPort LP1, Slot 1 and Arm A.
 * TransferFromStageToLoadPort chains PrepareUnload, the robot transfer and Unload, and
 * TransferFromLoadPortToStage passes a successful first leg on to TransferFromAlignerToStage.
 */
using System;
using System.Globalization;
using Cimetrix.CimControlFramework.Common.Commands;
using Cimetrix.CimControlFramework.Notifications;
using Cimetrix.Library;
using TALTALOR.Common.Logging;

namespace TALTALOR.Logical.EX
{
    public partial class WaferExchange
    {
        /// <summary>
        /// Moves a wafer from LoadPort and Slot to the aligner and passes Angle on to that
        /// transfer.
        /// </summary>
        private void TransferFromLoadPortToAligner(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "TransferFromLoadPortToAligner --->>>");
            Request r = e.Request;
            Response response;
            // Angle defaults to "0" when absent and is parsed with the invariant culture and
            // NumberStyles.Float. "12.5" gives 12.5 and "1e1" gives 10, but "12,5" fails, because
            // that style allows no group separators.
            if (!double.TryParse(r.GetText("Angle", "0"), NumberStyles.Float, CultureInfo.InvariantCulture, out double angle))
                response = r.Unhandled(Name, "Angle is a number.");
            else
                response = TransferWithLoadPortAndSlot(r,
                    (loadPort, slot) => mEfemExchange.TransferFromLoadPortToAligner(loadPort, slot, angle).WaitForCompletion());
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
        }

        private void TransferFromAlignerToLoadPort(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "TransferFromAlignerToLoadPort --->>>");
            Request r = e.Request;
            // Only LoadPort and Slot are checked; the transfer itself decides what else is needed.
            Response response = TransferWithLoadPortAndSlot(r,
                (loadPort, slot) => mEfemExchange.TransferFromAlignerToLoadPort(loadPort, slot).WaitForCompletion());
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
        }

        private void TransferFromArmToLoadPort(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "TransferFromArmToLoadPort --->>>");
            Request r = e.Request;
            Response response;
            // Slot defaults to "1", LoadPort to "LP1" and Arm to "A", so a request without
            // parameters goes to LP1 slot 1 with arm A. A Slot that is present but not a whole
            // number is unhandled.
            if (!int.TryParse(r.GetText("Slot", "1"), out int slot))
                response = r.Unhandled(Name, "Slot is a whole number.");
            else
                response = r.Answer(Name, mEfemExchange.TransferFromArmToLoadPort(r.GetText("LoadPort", "LP1"), slot, r.GetText("Arm", "A")).WaitForCompletion());
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
        }

        /// <summary>
        /// PrepareUnload, then the EFEM robot takes the wafer from the load lock back to the load port, then Unload.
        /// </summary>
        private void TransferFromStageToLoadPort(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "TransferFromStageToLoadPort --->>>");
            Request r = e.Request;
            Response response;
            if (!int.TryParse(r.GetText("Slot", "1"), out int slot))
                response = r.Unhandled(Name, "Slot is a whole number.");
            else
            {
                // Each later step runs only if the step before it succeeded, so result holds the
                // first failure. For example, when PrepareUnload fails, the transfer and Unload
                // are skipped and its error code is answered.
                ICommandResult result = PrepareUnload();
                if (result.Succeeded)
                    result = mEfemExchange.TransferFromPMToLoadPort(r.GetText("LoadPort", "LP1"), slot).WaitForCompletion();
                if (result.Succeeded)
                    result = Unload();
                response = r.Answer(Name, result);
            }
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
        }

        /// <summary>
        /// The EFEM robot takes the wafer from the load port to the aligner; TransferFromAlignerToStage goes on from there.
        /// </summary>
        private void TransferFromLoadPortToStage(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "TransferFromLoadPortToStage --->>>");
            Request r = e.Request;
            Response response = TransferWithLoadPortAndSlot(r,
                (loadPort, slot) => mEfemExchange.TransferFromLoadPortToAligner(loadPort, slot, 0).WaitForCompletion());
            // On success the first leg's response is not posted; the same sender and request go on
            // to TransferFromAlignerToStage.
            if (response.Code == ResponseCode.Succeeded)
                TransferFromAlignerToStage(sender, e);
            else
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
        }

        /// <summary>
        /// Runs the transfer with the request's LoadPort and Slot; a request without them, or whose Slot is no whole number, is unhandled.
        /// </summary>
        private Response TransferWithLoadPortAndSlot(Request r, Func<string, int, ICommandResult> transfer)
        {
            string loadPort = r.GetText("LoadPort");
            // Unlike the other handlers, nothing is defaulted here. A missing LoadPort gives null
            // from GetText, and a missing Slot fails int.TryParse.
            if (loadPort == null || !int.TryParse(r.GetText("Slot"), out int slot))
                return r.Unhandled(Name, "LoadPort and Slot (a whole number) are needed.");
            // The transfer runs only after both values are valid, and its result goes through
            // Answer.
            return r.Answer(Name, transfer(loadPort, slot));
        }
    }
}
