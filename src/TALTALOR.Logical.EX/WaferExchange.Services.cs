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
        private void TransferFromLoadPortToAligner(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "TransferFromLoadPortToAligner --->>>");
            Request r = e.Request;
            double angle = double.Parse(r.GetText("Angle", "0"), CultureInfo.InvariantCulture);
            Response response = TransferWithLoadPortAndSlot(r,
                (loadPort, slot) => mEfemExchange.TransferFromLoadPortToAligner(loadPort, slot, angle).WaitForCompletion());
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
        }

        private void TransferFromAlignerToLoadPort(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "TransferFromAlignerToLoadPort --->>>");
            Request r = e.Request;
            Response response = TransferWithLoadPortAndSlot(r,
                (loadPort, slot) => mEfemExchange.TransferFromAlignerToLoadPort(loadPort, slot).WaitForCompletion());
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
        }

        private void TransferFromArmToLoadPort(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "TransferFromArmToLoadPort --->>>");
            Request r = e.Request;
            ICommandResult result = mEfemExchange.TransferFromArmToLoadPort(r.GetText("LoadPort", "LP1"), int.Parse(r.GetText("Slot", "1")),
                r.GetText("Arm", "A")).WaitForCompletion();
            Response response = r.Answer(Name, result);
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
        }

        /// <summary>
        /// PrepareUnload, then the EFEM robot takes the wafer from the load lock back to the load port, then Unload.
        /// </summary>
        private void TransferFromStageToLoadPort(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "TransferFromStageToLoadPort --->>>");
            Request r = e.Request;
            ICommandResult result = PrepareUnload();
            if (result.Succeeded)
                result = mEfemExchange.TransferFromPMToLoadPort(r.GetText("LoadPort", "LP1"), int.Parse(r.GetText("Slot", "1"))).WaitForCompletion();
            if (result.Succeeded)
                result = Unload();
            Response response = r.Answer(Name, result);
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
            if (response.Code == ResponseCode.Succeeded)
                TransferFromAlignerToStage(sender, e);
            else
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
        }

        /// <summary>
        /// Runs the transfer with the request's LoadPort and Slot; a request without them is unhandled.
        /// </summary>
        private Response TransferWithLoadPortAndSlot(Request r, Func<string, int, ICommandResult> transfer)
        {
            string loadPort = r.GetText("LoadPort");
            string slot = r.GetText("Slot");
            if (loadPort == null || slot == null)
                return r.Unhandled(Name, "LoadPort and Slot are needed.");
            return r.Answer(Name, transfer(loadPort, int.Parse(slot)));
        }
    }
}
