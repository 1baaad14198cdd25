/*
 * Runs the stage side of the exchange through posted WaferExchange requests, each test building
 * its own controller with the machine series and settings it needs. Results are read from the stub
 * stage's fields, the data variables in Global and the events and alarms printed to the captured
 * output. The stub stage places the wafer from the vacuum, gripper and Z commands it gets, so the
 * order of those commands is checked only through the wafer states they lead to. Failures raise
 * alarm 16016 for prepare load, 16017 for load, 16018 for prepare unload and 16019 for the swap
 * handshake.
 */
using System;
using Cimetrix.CimControlFramework.MaterialTracking;
using Cimetrix.CimControlFramework.Notifications;
using Cimetrix.Library;
using TALTALOR.Common.Base;
using TALTALOR.Common.CoordinateTransfer;
using Xunit;

namespace TALTALOR.Logical.EX.Tests
{
    public class WaferExchangeTests : ExchangeTest
    {
        [Fact]
        public void CheckWafer_SendsTheWaferLocation()
        {
            // With no wafer anywhere, IMPERIO sends location 0.
            Build("MachineSeries=IMPERIO");

            Run("WaferExchange", "CheckWafer");

            Assert.Equal(0, Global.DVMap["WaferLocation"].Value);
            Assert.Contains("EVENT CheckWaferCompleted WaferLocation=0", Output);
        }

        [Fact]
        public void PrepareLoad_MovesTheStageDownForTheExchange()
        {
            Build();

            Run("WaferExchange", "PrepareLoad");

            // The stub copies each commanded Z into mZActualPosition, so -10.0 is the last Z that
            // PrepareLoad sent.
            Assert.Equal(-10.0, Stage.mZActualPosition.Value);
            Assert.Contains("EVENT WaferLoadCompleted", Output);
        }

        [Fact]
        public void Load_OrientsTheWaferOnTheStage()
        {
            Build();
            PutWaferIntoLoadLock();

            Run("WaferExchange", "Load");

            // The same -68.0656 comes from CenteringAndOrientation with no wafer loaded, as
            // CenteringAndOrientation_SendsTheZeroRz shows.
            Assert.Equal(-68.0656, Stage.mZeroRzOrientation.Value);
            Assert.Contains("EVENT OrientationCompleted ZeroRzOrientation=-68.0656", Output);
        }

        [Fact]
        public void Load_InImperioAutoMode_CreatesTheMaterialOnTheStage()
        {
            // PROCESSSTATE 5 is the auto mode of the test name; the expected carrier id Carrier7
            // follows RunID 7.
            Build("MachineSeries=IMPERIO", "PROCESSSTATE=5", "RunID=7", "WaferList=03,01");
            PutWaferIntoLoadLock();

            Run("WaferExchange", "Load");

            Assert.Equal("Carrier7/02", At("PM1"));
            Material material = ServiceLocator<IMaterialTrackingClientService, MaterialTrackingClientService>.Service.GetLocation("PM1").Material;
            Assert.Equal("Carrier7", ((Substrate)material).CarrierId);
        }

        [Fact]
        public void Load_InImperioAutoMode_WithoutTheWaferOrderId_Fails()
        {
            // No RunID is set here, and Load fails on the wafer order id before any material is
            // created on PM1.
            Build("MachineSeries=IMPERIO", "PROCESSSTATE=5", "WaferList=02,03");
            PutWaferIntoLoadLock();

            Assert.Equal("TM wafer order id do not exist.", Fail("WaferExchange", "Load"));
            Assert.Null(At("PM1"));
        }

        [Fact]
        public void PrepareUnload_LiftsTheWaferToTheUnloadPosition()
        {
            Build("MachineSeries=IMPERIO");
            // The transfer leaves the wafer on the chuck, the only place from which the stub's Z
            // move can reach the unload position.
            Run("WaferExchange", "TransferFromLoadPortToStage", "LoadPort=LP1", "Slot=1");

            Run("WaferExchange", "PrepareUnload");

            // The stub sets the unload position only for a Z move to z_unload_pos with the wafer
            // on the chuck, vacuum off, gripper_cmd on and the gripper closed.
            Assert.True(Stage.mWaferStageStatus.WaferUnLoadPosExist);
            Assert.Contains("EVENT PrepareUnLoadComplete", Output);
        }

        [Fact]
        public void PrepareUnloadProxy_RunsPrepareUnloadAsACommand()
        {
            Build();
            Run("WaferExchange", "TransferFromLoadPortToStage", "LoadPort=LP1", "Slot=1");

            Assert.True(Exchange.PrepareUnloadProxy().WaitForCompletion().Succeeded);
            Assert.Contains("EVENT PrepareUnLoadComplete", Output);
        }

        [Fact]
        public void Unload_EndsTheExchange()
        {
            Build();
            Run("WaferExchange", "TransferFromLoadPortToStage", "LoadPort=LP1", "Slot=1");
            Run("WaferExchange", "PrepareUnload");
            Run("EfemRobot", "Pick", "Arm=A", "Station=LL1", "Slot=1");

            Run("WaferExchange", "Unload");

            Assert.Contains("EVENT WaferUnloadCompleted", Output);
        }

        [Fact]
        public void CycleRunExchange_LoadsTheWaferAgain()
        {
            Build("MachineSeries=IMPERIO");
            Run("WaferExchange", "TransferFromLoadPortToStage", "LoadPort=LP1", "Slot=1");

            // In IMPERIO the cycle run succeeds right after the transfer, while the default series
            // first needs PrepareUnload (see CycleRunExchange_ChecksTheWaferAndTheSwapHandshake).
            Run("WaferExchange", "CycleRunExchange");

            Assert.True(Stage.mWaferStageStatus.WaferOnStage);
            Assert.True(Exchange.mOrientationAccomplished);
        }

        [Fact]
        public void CenteringAndOrientation_SendsTheZeroRz()
        {
            Build();

            Run("WaferExchange", "CenteringAndOrientation");

            Assert.Contains("EVENT OrientationCompleted ZeroRzOrientation=-68.0656", Output);
        }

        [Fact]
        public void TransferFromAlignerToStage_LoadsTheAlignersWafer()
        {
            Build();
            Run("WaferExchange", "TransferFromLoadPortToAligner", "LoadPort=LP1", "Slot=2");

            // The second call fails as an empty arm does, since the aligner is now empty.
            Run("WaferExchange", "TransferFromAlignerToStage");

            Assert.Equal("CARRIER1/02", At("LL1"));
            Assert.Null(At("Aligner"));
            Assert.Equal("Material State is error", Fail("WaferExchange", "TransferFromAlignerToStage"));
        }

        [Theory]
        [InlineData("IMPERIO")]
        [InlineData("STRATOS")]
        [InlineData("FLEX")]
        public void TransferFromLoadPortToStage_AndBack(string machineSeries)
        {
            Build("MachineSeries=" + machineSeries);

            Run("WaferExchange", "TransferFromLoadPortToStage", "LoadPort=LP1", "Slot=1");
            Assert.Equal("CARRIER1/01", At("LL1"));
            Assert.Null(At("LP1/01"));

            Run("WaferExchange", "TransferFromStageToLoadPort", "LoadPort=LP1", "Slot=1");
            Assert.Equal("CARRIER1/01", At("LP1/01"));
            Assert.Null(At("LL1"));
        }

        [Fact]
        public void GetLoadPortWaferSize_AnswersTheGemVariable()
        {
            Build();

            Response response = Post("WaferExchange", "GetLoadPortWaferSize", "LoadPort=LP2");

            Assert.Equal(ResponseCode.Succeeded, response.Code);
            // The size is answered as text in the response context, here the value of LP2's
            // WaferSize GEM variable.
            Assert.Equal("200", response.Context["WaferSize"]);
        }

        [Fact]
        public void GetLoadPortWaferSize_OfAPortWithoutGemVariable_Answers300()
        {
            Build();

            Response response = Post("WaferExchange", "GetLoadPortWaferSize", "LoadPort=LP3");

            Assert.Equal(ResponseCode.Succeeded, response.Code);
            // Without an LP3.WaferSize variable the request still succeeds: the size falls back to
            // 300 and the message tells that the variable was not found.
            Assert.Equal("300", response.Context["WaferSize"]);
            Assert.Contains("Canot get GemVariable of LP3.WaferSize", response.Message);
        }

        [Theory]
        [InlineData("IMPERIO")]
        [InlineData("STRATOS")]
        public void PrepareLoad_WithAWaferOnTheStage_FailsWithTheAlarm(string machineSeries)
        {
            Build("MachineSeries=" + machineSeries);
            Run("WaferExchange", "TransferFromLoadPortToStage", "LoadPort=LP1", "Slot=1");

            string message = Fail("WaferExchange", "PrepareLoad");

            // Both series refuse PrepareLoad while a wafer is on the stage, and also set alarm
            // 16016 and send WaferLoadFailed.
            Assert.StartsWith("Prepare load failed. Message:PrepareLoad Cannot Execute with a wafer on the stage.", message);
            Assert.Contains("ALARM 16016 SET Prepare load failed.", Output);
            Assert.Contains("EVENT WaferLoadFailed", Output);
        }

        [Fact]
        public void Load_ChecksWhereTheWaferIs()
        {
            Build("MachineSeries=IMPERIO");
            // Tran puts the wafer into LL1 with no PrepareLoad, so the gripper is open and the
            // stub counts the wafer as on the chuck, not on the gripper.
            Run("EfemRobot", "Tran", "Arm=A", "SourceStation=LP1", "SourceSlot=1", "TargetStation=LL1", "TargetSlot=1");
            Assert.StartsWith("Wafer load failed. Message:The wafer is not on the gripper.", Fail("WaferExchange", "Load"));
            Assert.Contains("ALARM 16017 SET", Output);

            Build();
            Assert.StartsWith("Wafer load failed. Message:The Wafer is not on the stage.", Fail("WaferExchange", "Load"));
        }

        [Fact]
        public void PrepareUnload_ChecksWhereTheWaferIs()
        {
            Build("MachineSeries=IMPERIO");
            Assert.StartsWith("Prepare unload failed. Message:There is no wafer on the stage.", Fail("WaferExchange", "PrepareUnload"));
            Assert.Contains("ALARM 16018 SET", Output);

            Build();
            // Without a wafer the default series refuses PrepareUnload until PrepareLoad has run,
            // then allows it with no wafer at all.
            Assert.StartsWith("Prepare unload failed. Message:The status now can not execute unload.", Fail("WaferExchange", "PrepareUnload"));
            Run("WaferExchange", "PrepareLoad");
            Run("WaferExchange", "PrepareUnload");
        }

        [Fact]
        public void Unload_InImperio_ChecksTheTopPinOnlyInManualMode()
        {
            Build("MachineSeries=IMPERIO");
            Run("WaferExchange", "TransferFromLoadPortToStage", "LoadPort=LP1", "Slot=1");
            Run("WaferExchange", "PrepareUnload");
            // In manual mode IMPERIO refuses Unload with the wafer raised by PrepareUnload, which
            // it reports as on the top pin.
            Assert.StartsWith("Wafer unload failed. Message:Unload Cannot Execute with a wafer on the top pin.", Fail("WaferExchange", "Unload"));

            Build("MachineSeries=IMPERIO", "PROCESSSTATE=5");
            PutWaferIntoLoadLock();
            Run("WaferExchange", "Load");
            Run("WaferExchange", "PrepareUnload");
            Run("WaferExchange", "Unload");
        }

        [Fact]
        public void CycleRunExchange_ChecksTheWaferAndTheSwapHandshake()
        {
            Build("MachineSeries=IMPERIO");
            Assert.Contains("Message:The status now can not execute Cycle-Run.", Fail("WaferExchange", "CycleRunExchange"));

            Build();
            Run("WaferExchange", "TransferFromLoadPortToStage", "LoadPort=LP1", "Slot=1");
            // The stub reads an unwritten variable as 0, so Swap_Standby shows [0] until a prepare
            // step writes 1 to it.
            Assert.Contains("Swap_Standby's value is [0], which should be [1] after exchange", Fail("WaferExchange", "CycleRunExchange"));
            Run("WaferExchange", "PrepareUnload");
            Run("WaferExchange", "CycleRunExchange");
        }

        [Fact]
        public void SwapHandshake_UnloadNeedsTheStandbyThatPrepareSet()
        {
            Build();
            // On a fresh build Swap_Standby was never written, so the stub reads [0] and Unload
            // raises alarm 16019.
            Assert.Contains("Swap_Standby's value is [0], which should be [1] after exchange", Fail("WaferExchange", "Unload"));
            Assert.Contains("ALARM 16019 SET", Output);

            Run("WaferExchange", "PrepareLoad");
            Run("WaferExchange", "Unload");
            // The second Unload failing shows the first set Swap_Standby back to 0, so each Unload
            // needs its own prepare.
            Assert.Contains("Swap_Standby's value is [0]", Fail("WaferExchange", "Unload"));
        }

        [Fact]
        public void Orientation_IsRetriedWhileTheZeroRzIsOutOfTolerance()
        {
            Build("MachineSeries=IMPERIO", "swap_rz_pos=90");
            Run("WaferExchange", "TransferFromLoadPortToStage", "LoadPort=LP1", "Slot=1");
            // With swap_rz_pos 90 and orientation on during the exchange the zero Rz ends at 0;
            // with it off, as next, it stays at 90.
            Assert.Equal(0.0, Stage.mZeroRzOrientation.Value);

            Build("MachineSeries=IMPERIO", "swap_rz_pos=90", "EnableOrientationWaferExchange=false");
            Run("WaferExchange", "TransferFromLoadPortToStage", "LoadPort=LP1", "Slot=1");
            Assert.Equal(90.0, Stage.mZeroRzOrientation.Value);

            Run("WaferExchange", "CenteringAndOrientation");
            // The stub reports ((-angle % 360) + 360) % 360; an angle of -90, from laying the
            // wafer on the chuck with RZ at swap_rz_pos 90, gives 90.
            Assert.Equal(90.0, Stage.mWSSensorZeroRz);
        }

        [Fact]
        public void CenteringAndOrientation_OnFlex_SetsTheWaferToChuckOffset()
        {
            Build("MachineSeries=FLEX");
            Run("WaferExchange", "TransferFromLoadPortToStage", "LoadPort=LP1", "Slot=1");

            // FLEX stores the -68.0656 degree zero Rz as a wafer-to-chuck offset in radians,
            // compared to 12 decimal places.
            Assert.Equal(-68.0656 * Math.PI / 180, CoordTransfer.OffsetRz_WafertoChuck, 12);
        }

        [Fact]
        public void CheckWafer_SendsWhereTheSensorsSeeTheWafer()
        {
            Build("MachineSeries=IMPERIO");
            Run("WaferExchange", "PrepareLoad");
            PutWaferIntoLoadLock();
            Run("WaferExchange", "CheckWafer");
            // 2 is sent while the wafer waits at the load position, 1 once Load has it on the
            // chuck and 4 at the unload position after PrepareUnload.
            Assert.Equal(2, Global.DVMap["WaferLocation"].Value);

            Run("WaferExchange", "Load");
            Run("WaferExchange", "CheckWafer");
            Assert.Equal(1, Global.DVMap["WaferLocation"].Value);

            Run("WaferExchange", "PrepareUnload");
            Run("WaferExchange", "CheckWafer");
            Assert.Equal(4, Global.DVMap["WaferLocation"].Value);
        }

        [Fact]
        public void RealActionOff_MovesNothing()
        {
            // The stub writes mZActualPosition only on a Z move or Z feedback, so 0.0 after
            // PrepareLoad and Load shows no such call reached it, unlike the -10.0 in
            // PrepareLoad_MovesTheStageDownForTheExchange.
            Build("RealAction=false");

            Run("WaferExchange", "PrepareLoad");
            Run("WaferExchange", "Load");

            Assert.Equal(0.0, Stage.mZActualPosition.Value);
        }
    }
}
