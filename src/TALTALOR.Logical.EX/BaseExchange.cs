/*
 * Maps robot arms and station slots to material-tracking locations, and runs pick, place and swap
 * moves on a robot. After the hardware reports success, it updates the tracked position of each
 * substrate. Each Perform method resolves the arm with FindRobotArm and the target with
 * FindSubLocation. FindSubLocation asks the subclass for the module through GetModuleByName and
 * then scans that module's location names with FindSlot. The robot command is waited on
 * synchronously, and only a succeeded result leads to Substrate.MoveSubstrate calls against the
 * material tracking service. Failures, including exceptions, come back as failed command results
 * instead of being thrown.
 */
namespace TALTALOR.Logical.EX
{
    using Common.ErrorHandling;
    using TALTALOR.Common.BaseComponents;
    using TALTALOR.Common.Logging;
    using System;
    using Cimetrix.CimControlFramework.Common.Commands;
    using Cimetrix.CimControlFramework.Equipment.Components;
    using Cimetrix.CimControlFramework.Equipment.Modules;
    using Cimetrix.CimControlFramework.Equipment.Modules.Robots;
    using Cimetrix.CimControlFramework.MaterialTracking;
    using Cimetrix.Library;

    /// <summary>
    /// Base class for all equipment exchange
    /// </summary>
    public abstract class BaseExchange : BaseComponent
    {        
        #region Operations

        /// <summary>
        /// Returns the material location of the specified slot.
        /// </summary>
        /// <param name="locationNames"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        protected static MaterialLocation FindSlot(string[] locationNames, int slot)
        {
            // Scans the location names in order and returns the first match. Any exception raised
            // while looking up or reading a location is swallowed and becomes null, so callers get
            // the same null for "not found" and "failed".
            try
            {
                foreach (string name in locationNames)
                {
                    MaterialLocation location = ServiceLocator<IMaterialTrackingClientService, MaterialTrackingClientService>.Service.GetLocation(name);
                    // A load port location holds a carrier instead of a single wafer, so the slot
                    // number is resolved inside the carrier's Container. The first load port
                    // location with a Container ends the scan, and whatever Carrier.GetSlot
                    // returns is passed back as is.
                    if (location.LocationType == "LoadPort")
                    {
                        // A load port location whose material is not a Container is skipped, and
                        // the scan moves on to the next name.
                        Container lpContainer = location.Material as Container;
                        if (lpContainer != null)
                        {
                            return Carrier.GetSlot(lpContainer, slot);
                        }
                    }
                    else
                    {
                        // Other locations carry their own slot number. For example, a robot whose
                        // location names have Slot values 1 and 2 matches a request for slot 2 on
                        // its second location.
                        if (location.Slot == slot) return location;
                    }
                }

                // Reached when no name matched, including when every load port location had no
                // Container on it.
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// Returns the material location of the specified robot arm.
        /// </summary>
        /// <param name="robot"></param>
        /// <param name="arm"></param>
        /// <returns></returns>
        protected MaterialLocation FindRobotArm(IRobot robot, string arm)
        {
            // Arm "A" maps to slot 1. Every other value, including "B", lowercase "a" or null,
            // maps to slot 2. The robot's own location names are then scanned like those of any
            // module.
            try
            {
                // find the wafer arm
                int armSlot = arm == "A" ? 1 : 2;
                string[] robotLocation = robot.GetMaterialLocationNames();
                return FindSlot(robotLocation, armSlot);
            }
            catch (Exception)
            {
                // Reached if robot is null or GetMaterialLocationNames throws; FindSlot already
                // turns its own exceptions into null.
                return null;
            }
        }

        /// <summary>
        /// Returns the material location of the specified station and slot.
        /// </summary>
        /// <param name="station"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        protected virtual MaterialLocation FindSubLocation(string station, int slot)
        {
            // The station name is resolved by the subclass. A null module means the subclass does
            // not know that name, and null is returned without scanning.
            IModule module = GetModuleByName(station);

            // if the module was not found, return null
            if (module != null)
            {            
                // get the slot
                return FindSlot(module.GetMaterialLocationNames(), slot);
            }
            return null;
        }

        /// <summary>
        /// Place at the specified station and slot.
        /// </summary>
        /// <param name="robot"></param>
        /// <param name="arm"></param>
        /// <param name="station"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        protected virtual ICommandResult PerformPlace(IRobot robot, string arm, string station, int slot)
        {
            ICommandResult result;
            // Checks run in this order: the arm location, then the target location, then whether
            // the target slot is empty. The robot is commanded only when all three pass.
            try
            {
                // get the robot location
                MaterialLocation robotLocation = FindRobotArm(robot, arm);
                // The arm could not be mapped to a tracked location, so the robot is not commanded
                // at all.
                if (robotLocation == null)
                {
                    result = CommandResults.Failed("Unable to map robot arm to material location");
                }
                else
                {

                    // get the material location within the specified station
                    MaterialLocation location = FindSubLocation(station, slot);

                    if (location != null)
                    {
                        // make sure that the station's slot is empty
                        if (location.Material == null)
                        {
                            // move the substrate to the station
                            ICommandProxy proxy = robot.Place(arm, station, slot);
                            // Blocks until the robot finishes. Tracking is changed only after
                            // success, so a failed place leaves the substrate recorded on the arm.
                            result = proxy.WaitForCompletion();
                            if (result.Succeeded)
                            {
                                // The slot was empty before the move, so material here means
                                // tracking changed while the robot ran; only a log entry is
                                // written. If the arm had no tracked material, the place still
                                // succeeds but nothing is moved in tracking.
                                if (location.Material != null)
                                {
                                    Log.WriteIfEnabled(LogCategory.EXCHANGE, this.Name, "Robot place to occupied location {0}", location.Name);
                                }
                                else if (robotLocation.Material != null)
                                {
                                    // move the material at the station (simulating placement of the material onto the station's slot)
                                    Substrate.MoveSubstrate(ServiceLocator<IMaterialTrackingClientService, MaterialTrackingClientService>.Service, robotLocation.Material.Name, location.Name);
                                }
                            }

                        }
                        else
                        {
                            // An occupied target fails before any robot motion. This message goes
                            // to the EXCHANGE log, while an unmapped target below is logged under
                            // ERROR.
                            string message = "Place requested, but specified target station has material";
                            result = CommandResults.Failed(message);
                            Log.WriteIfEnabled(LogCategory.EXCHANGE, this.Name, message);
                        }
                    }
                    else
                    {
                        string message = "Unable to map station and slot to material location";
                        Log.WriteIfEnabled(LogCategory.ERROR, this.Name, message);
                        result = CommandResults.Failed(message);
                    }
                }
            }
            catch (Exception exc)
            {
                // Any exception from the lookups, the robot command or the tracking service
                // becomes a failed result that carries only the exception message.
                result = CommandResults.Failed(exc.Message);
            }
            return result;
        }

        /// <summary>
        /// Swap at the specified station and slot.
        /// </summary>
        /// <param name="robot"></param>
        /// <param name="arm"></param>
        /// <param name="station"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        protected virtual ICommandResult PerformSwap(IRobot robot, string arm, string station, int slot)
        {
            ICommandResult result = CommandResults.Succeeded;

            try
            {
                // get the robot location
                MaterialLocation robotLocation = FindRobotArm(robot, arm);
                // The swap picks onto the named arm and places from the other arm: "A" pairs with
                // "B", and any other value pairs with "A". robotLocation must be empty and
                // receives the station's substrate; robotLocation2 holds the substrate that goes
                // to the station.
                MaterialLocation robotLocation2 = FindRobotArm(robot, arm == "A" ? "B" : "A");
                // The pick arm must be empty before the swap. Otherwise the swap fails without
                // looking up the station.
                if (robotLocation.Material == null)
                {
                    // get the material location within the specified station
                    MaterialLocation location = FindSubLocation(station, slot);

                    if (location != null)
                    {
                        // A substrate whose tracked name contains "misslotted" is refused before
                        // the robot moves. The check is ordinal and case-sensitive, so
                        // "Misslotted" would pass.
                        if (location.Material != null && location.Material.Name.Contains("misslotted"))
                        {
                            string message = "Swap requested, but pick location has a mis-slotted wafer";
                            result = CommandResults.Failed(message);
                            Log.WriteIfEnabled(LogCategory.EXCHANGE, this.Name, message);
                        }
                        else
                        {
                            // Blocks on the hardware swap; tracking below is changed only when it
                            // succeeds.
                            ICommandProxy proxy = robot.Swap(arm, station, slot);
                            result = proxy.WaitForCompletion();
                            if (result.Succeeded)
                            {
                                // After success there are four outcomes. If the station and the
                                // other arm are both occupied, both substrates move. If only the
                                // station is occupied, its substrate moves to the pick arm. If
                                // only the other arm is occupied, its substrate moves to the
                                // station. If both are empty, only log entries are written.
                                if (location.Material != null)
                                {
                                    // move the material from the station to the robot
                                    Material srcMaterial = location.Material;
                                    // Both materials are captured before any move, so the second
                                    // MoveSubstrate still knows which substrate came from the
                                    // other arm after the first move has changed the locations.
                                    Material dstMaterial = robotLocation2.Material;

                                    if (dstMaterial != null)
                                    {
                                        if (robotLocation == null) Log.WriteIfEnabled(LogCategory.EXCHANGE, this.Name, "No empty robot arm was found during swap");
                                        else
                                        {
                                            // The station's substrate goes to the pick arm first.
                                            // This empties the station before the other arm's
                                            // substrate is moved into it.
                                            Substrate.MoveSubstrate(ServiceLocator<IMaterialTrackingClientService, MaterialTrackingClientService>.Service, srcMaterial.Name, robotLocation.Name);
                                        }
                                        // move the material from the robot to the station
                                        Substrate.MoveSubstrate(ServiceLocator<IMaterialTrackingClientService, MaterialTrackingClientService>.Service, dstMaterial.Name, location.Name);
                                    }
                                    else
                                    {
                                        Log.WriteIfEnabled(LogCategory.SWAP, this.Name, "Swap robot arm was unoccupied");
                                        // the robot picked the station's material all the same
                                        Substrate.MoveSubstrate(ServiceLocator<IMaterialTrackingClientService, MaterialTrackingClientService>.Service, srcMaterial.Name, robotLocation.Name);
                                    }
                                }
                                else
                                {
                                    Log.WriteIfEnabled(LogCategory.SWAP, this.Name, "Swap station was unoccupied");
                                    //如果设备上没有material,则去打算放到原来腔室中
                                    if (robotLocation2.Material != null)
                                    {
                                        Substrate.MoveSubstrate(ServiceLocator<IMaterialTrackingClientService, MaterialTrackingClientService>.Service, robotLocation2.Material.Name, location.Name);
                                    }
                                    else Log.WriteIfEnabled(LogCategory.SWAP, this.Name, "Swap robot arm was unoccupied");
                                }
                            }
                        }
                    }
                    else
                    {
                        // An unknown station or slot is reported under ERROR, unlike the
                        // mis-slotted and occupied-arm refusals, which go to EXCHANGE.
                        string message = "Unable to map station and slot to material location";
                        Log.WriteIfEnabled(LogCategory.ERROR, this.Name, message);
                        result = CommandResults.Failed(message);
                    }
                }
                else
                {
                    string message = "Swap requested, but specified pick arm has material";
                    result = CommandResults.Failed(message);
                    Log.WriteIfEnabled(LogCategory.EXCHANGE, this.Name, message);
                }
            }
            catch (Exception exc)
            {
                result = CommandResults.Failed(exc.Message);
            }
            return result;
        }

        /// <summary>
        /// Pick at the specified station and slot.
        /// </summary>
        /// <param name="robot"></param>
        /// <param name="arm"></param>
        /// <param name="station"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        protected virtual ICommandResult PerformPick(IRobot robot, string arm, string station, int slot)
        {
            ICommandResult result = CommandResults.Succeeded;

            try
            {
                // get the robot location
                MaterialLocation robotLocation = FindRobotArm(robot, arm);
                // Same arm mapping failure as in place: the robot is not commanded.
                if (robotLocation == null)
                {
                    result = CommandResults.Failed("Unable to map robot arm to material location");
                }
                else
                {
                    // make sure the arm is unoccupied
                    if (robotLocation.Material == null)
                    {
                        // get the material location within the specified station
                        MaterialLocation location = FindSubLocation(station, slot);

                        if (location != null)
                        {
                            // Same mis-slotted name check as in swap, applied to the pick source
                            // before the robot moves.
                            if (location.Material != null && location.Material.Name.Contains("misslotted"))
                            {
                                string message = "Pick requested, but specified location has a mis-slotted wafer";
                                result = CommandResults.Failed(message);
                                Log.WriteIfEnabled(LogCategory.EXCHANGE, this.Name, message);
                            }
                            else
                            {
                                // move the substrate
                                ICommandProxy proxy = robot.Pick(arm, station, slot);
                                // Waits for the hardware pick. On success, the station's substrate
                                // is moved to the arm location in tracking. An empty station only
                                // produces a SWAP log entry, and the result stays succeeded.
                                result = proxy.WaitForCompletion();
                                if (result.Succeeded)
                                {
                                    if (location.Material != null)
                                    {
                                        // move the material at the station (simulating placement of the material onto the station's slot)
                                        Substrate.MoveSubstrate(ServiceLocator<IMaterialTrackingClientService, MaterialTrackingClientService>.Service, location.Material.Name, robotLocation.Name);
                                    }
                                    else Log.WriteIfEnabled(LogCategory.SWAP, this.Name, "Robot pick of empty location {0}", location.Name);
                                }
                            }
                        }
                        else
                        {
                            string message = "Unable to map station and slot to material location";
                            Log.WriteIfEnabled(LogCategory.ERROR, this.Name, message);
                            result = CommandResults.Failed(message);
                        }
                    }
                    else
                    {
                        // An occupied arm fails before the station is looked up, so an unknown
                        // station is not reported in this case.
                        string message = "Pick requested, but specified arm has a wafer";
                        result = CommandResults.Failed(message);
                        Log.WriteIfEnabled(LogCategory.EXCHANGE, this.Name, message);
                    }
                }
            }
            catch (Exception exc)
            {
                // Exceptions are folded into a failed result, so callers only have to check
                // result.Failed.
                result = CommandResults.Failed(exc.Message);
            }
            return result;
        }
        #endregion Operations

        #region Construction

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name"></param>
        protected BaseExchange(string name)
            : base(name)
        {
        }

        #endregion Construction


        #region Member Functions
        /// <summary>
        /// Returns a reference to the module specified by the given name.
        /// </summary>
        /// <param name="station">The station name.</param>
        /// <returns>A reference to the desired module.</returns>
        protected abstract IModule GetModuleByName(string station);
        #endregion Member Functions
    }
}
