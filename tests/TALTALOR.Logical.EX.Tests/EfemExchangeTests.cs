/*
 * Drives the EFEM robot and the WaferExchange transfers through posted requests, then reads from
 * material tracking where each wafer ended up. The tests rely on the default settings putting
 * carrier CARRIER1 in LP1, with wafers in slots 1 to 4 named carrier/slot, and on the LP2 slots
 * they fill being empty. The stub robot moves nothing, so each change of location seen here is
 * made by the exchange code, apart from the wafer one test adds itself. Refused requests are
 * checked by their message and by the material staying where it was.
 */
using Cimetrix.CimControlFramework.MaterialTracking;
using Cimetrix.CimControlFramework.Notifications;
using Cimetrix.Library;
using Xunit;

namespace TALTALOR.Logical.EX.Tests
{
    public class EfemExchangeTests : ExchangeTest
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each one starts from a controller built
        /// with the settings unchanged.
        /// </summary>
        public EfemExchangeTests()
        {
            Build();
        }

        [Fact]
        public void InistialnizeEfem_InitializesTheRobot()
        {
            Run("WaferExchange", "InistialnizeEfem");
        }

        [Fact]
        public void Pick_TakesTheStationsWaferOntoTheArm()
        {
            // Station LP1 with slot 2 maps to the location LP1/02, with the slot written in two
            // digits; arm B is the location EfemRobot.B.
            Run("EfemRobot", "Pick", "Arm=B", "Station=LP1", "Slot=2");

            Assert.Equal("CARRIER1/02", At("EfemRobot.B"));
            Assert.Null(At("LP1/02"));
        }

        [Fact]
        public void Place_PutsTheArmsWaferIntoTheStation()
        {
            Run("EfemRobot", "Pick", "Arm=A", "Station=LP1", "Slot=1");
            // The wafer keeps its name CARRIER1/01 in any slot it is placed into, so LP2/05 shows
            // where it came from.
            Run("EfemRobot", "Place", "Arm=A", "Station=LP2", "Slot=5");

            Assert.Equal("CARRIER1/01", At("LP2/05"));
            Assert.Null(At("EfemRobot.A"));
        }

        [Fact]
        public void Swap_TakesTheStationsWaferAndLeavesTheOtherArmsOne()
        {
            // Setup: Tran leaves CARRIER1/01 in LL1 with arm A empty again, and arm B then holds
            // CARRIER1/02.
            Run("EfemRobot", "Tran", "Arm=A", "SourceStation=LP1", "SourceSlot=1", "TargetStation=LL1", "TargetSlot=1");
            Run("EfemRobot", "Pick", "Arm=B", "Station=LP1", "Slot=2");

            // Arm names the arm that picks; the other arm, B, places its wafer into the same
            // station, so the two wafers trade places.
            Run("EfemRobot", "Swap", "Arm=A", "Station=LL1", "Slot=1");

            Assert.Equal("CARRIER1/01", At("EfemRobot.A"));
            Assert.Equal("CARRIER1/02", At("LL1"));
            Assert.Null(At("EfemRobot.B"));
        }

        [Fact]
        public void Swap_WithAnEmptyOtherArm_TakesTheStationsWafer()
        {
            Run("EfemRobot", "Tran", "Arm=A", "SourceStation=LP1", "SourceSlot=1", "TargetStation=LL1", "TargetSlot=1");

            // With arm B empty, Swap does only the pick and the load lock is left empty.
            Run("EfemRobot", "Swap", "Arm=A", "Station=LL1", "Slot=1");

            Assert.Equal("CARRIER1/01", At("EfemRobot.A"));
            Assert.Null(At("LL1"));
        }

        [Fact]
        public void Swap_WithAnEmptyStation_PlacesTheOtherArmsWafer()
        {
            Run("EfemRobot", "Pick", "Arm=B", "Station=LP1", "Slot=2");

            // Arm A finds nothing to pick in the empty aligner, so only arm B's place is done and
            // arm A stays empty.
            Run("EfemRobot", "Swap", "Arm=A", "Station=Aligner", "Slot=1");

            Assert.Equal("CARRIER1/02", At("Aligner"));
            Assert.Null(At("EfemRobot.A"));
        }

        [Fact]
        public void Tran_MovesTheWaferFromSourceToTarget()
        {
            Run("EfemRobot", "Tran", "Arm=B", "SourceStation=LP1", "SourceSlot=3", "TargetStation=LP2", "TargetSlot=7");

            Assert.Equal("CARRIER1/03", At("LP2/07"));
            Assert.Null(At("LP1/03"));
            Assert.Null(At("EfemRobot.B"));
        }

        [Fact]
        public void TransferFromLoadPortToAligner_AndBack()
        {
            // The stub aligner ignores Angle, so only the wafer's location is checked.
            Run("WaferExchange", "TransferFromLoadPortToAligner", "LoadPort=LP1", "Slot=4", "Angle=12.5");
            Assert.Equal("CARRIER1/04", At("Aligner"));

            Run("WaferExchange", "TransferFromAlignerToLoadPort", "LoadPort=LP2", "Slot=1");
            Assert.Equal("CARRIER1/04", At("LP2/01"));
            Assert.Null(At("Aligner"));
        }

        [Fact]
        public void TransferFromArmToLoadPort_DefaultsToArmALoadPortLP1Slot1()
        {
            Run("EfemRobot", "Pick", "Arm=A", "Station=LP1", "Slot=1");

            Run("WaferExchange", "TransferFromArmToLoadPort");

            Assert.Equal("CARRIER1/01", At("LP1/01"));
        }

        [Fact]
        public void TransferFromArmToStage_PreparesTheStageAndPlacesTheWaferInTheLoadLock()
        {
            PutWaferIntoLoadLock();

            Assert.Equal("CARRIER1/01", At("LL1"));
            // WaferLoadCompleted is the event PrepareLoad sends, so it shows the stage was
            // prepared as part of the transfer.
            Assert.Contains("EVENT WaferLoadCompleted", Output);
        }

        [Fact]
        public void TransferFromArmToStage_RefusesAnEmptyArmAndAFailedPrepareLoad()
        {
            Assert.Equal("Material State is error", Fail("WaferExchange", "TransferFromArmToStage", "Arm=A"));

            Build("swap_r_pos=");
            Run("EfemRobot", "Pick", "Arm=A", "Station=LP1", "Slot=1");
            Assert.StartsWith("Prepare load failed.", Fail("WaferExchange", "TransferFromArmToStage", "Arm=A"));
            // The wafer still on arm A and an empty LL1 show that no place is made once the
            // prepare step fails.
            Assert.Equal("CARRIER1/01", At("EfemRobot.A"));
            Assert.Null(At("LL1"));
        }

        [Fact]
        public void Robot_RefusesOccupiedArmsAndTargets()
        {
            Run("EfemRobot", "Pick", "Arm=A", "Station=LP1", "Slot=1");

            // The wafer already on arm A blocks a second Pick and a Swap by that arm, and the
            // wafer in LP1/02 blocks the Place.
            Assert.Equal("Pick requested, but specified arm has a wafer", Fail("EfemRobot", "Pick", "Arm=A", "Station=LP1", "Slot=2"));
            Assert.Equal("Place requested, but specified target station has material", Fail("EfemRobot", "Place", "Arm=A", "Station=LP1", "Slot=2"));
            Assert.Equal("Swap requested, but specified pick arm has material", Fail("EfemRobot", "Swap", "Arm=A", "Station=LP1", "Slot=2"));
            Assert.Equal("CARRIER1/01", At("EfemRobot.A"));
            Assert.Equal("CARRIER1/02", At("LP1/02"));
        }

        [Fact]
        public void Robot_RefusesUnmappedStationsAndSlots()
        {
            const string unmapped = "Unable to map station and slot to material location";
            // LP3 and PM9 are not mapped stations; slot 26 lies past the carrier's 25 slots.
            Assert.Equal(unmapped, Fail("EfemRobot", "Pick", "Arm=A", "Station=LP3", "Slot=1"));
            Assert.Equal(unmapped, Fail("EfemRobot", "Pick", "Arm=A", "Station=LP1", "Slot=26"));
            Assert.Equal(unmapped, Fail("EfemRobot", "Swap", "Arm=A", "Station=PM9", "Slot=1"));
            // The next assertion shows Tran has already picked from LP1 slot 1 when the unmapped
            // target LP9 fails it, leaving CARRIER1/01 on arm A.
            Assert.Equal(unmapped, Fail("EfemRobot", "Tran", "Arm=A", "SourceStation=LP1", "SourceSlot=1", "TargetStation=LP9", "TargetSlot=1"));
            Assert.Equal("CARRIER1/01", At("EfemRobot.A"));
        }

        [Fact]
        public void Robot_RefusesMisSlottedWafers()
        {
            // The substrate goes straight into the aligner through material tracking, not by a
            // robot move, and Pick and Swap both refuse it as mis-slotted.
            ServiceLocator<IMaterialTrackingClientService, MaterialTrackingClientService>.Service.AddMaterialToLocation(Substrate.Create("misslotted1"), "Aligner");

            Assert.Equal("Pick requested, but specified location has a mis-slotted wafer", Fail("EfemRobot", "Pick", "Arm=A", "Station=Aligner", "Slot=1"));
            Assert.Equal("Swap requested, but pick location has a mis-slotted wafer", Fail("EfemRobot", "Swap", "Arm=A", "Station=Aligner", "Slot=1"));
            Assert.Equal("misslotted1", At("Aligner"));
        }

        [Fact]
        public void RequestsWithoutTheirParameters_AreUnhandled()
        {
            // Post is used rather than Fail because a request lacking a required parameter
            // (Station, the target pair, Slot or Arm) answers Unhandled, not Failed.
            Assert.Equal(ResponseCode.Unhandled, Post("EfemRobot", "Pick", "Arm=A", "Slot=1").Code);
            Assert.Equal(ResponseCode.Unhandled, Post("EfemRobot", "Tran", "Arm=A", "SourceStation=LP1", "SourceSlot=1").Code);
            Assert.Equal(ResponseCode.Unhandled, Post("WaferExchange", "TransferFromLoadPortToAligner", "LoadPort=LP1").Code);
            Assert.Equal(ResponseCode.Unhandled, Post("WaferExchange", "TransferFromArmToStage").Code);
            // LP1/01 still holding its wafer shows none of these requests moved material.
            Assert.Equal("CARRIER1/01", At("LP1/01"));
        }
    }
}
