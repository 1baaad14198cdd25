// Stand-in for the wafer stage controller (axes X, R, RZ, Z, chuck vacuum, lift, gripper and the wafer sensors):
// a plain model of where the wafer that the EFEM robot put into the load lock sits on the stage.
using System;
using System.Collections.Generic;
using System.Globalization;
using Cimetrix.CimControlFramework.Common.Commands;
using Cimetrix.CimControlFramework.Configuration;
using Cimetrix.CimControlFramework.MaterialTracking;
using Cimetrix.Library;
using TALTALOR.Common.Equipment;

namespace Devices
{
    public class WaferStageController : BaseWaferStage
    {
        private enum WaferPlace
        {
            None,
            LoadPos,
            Chuck,
            UnloadPos,
        }

        private readonly string mLoadLock;
        private readonly double mZUnloadPosition;
        private readonly Dictionary<Axis, double> mAxes = new Dictionary<Axis, double> { { Axis.X, 0 }, { Axis.R, 0 }, { Axis.RZ, 0 }, { Axis.Z, 0 } };
        private readonly Dictionary<WSVariableType, object> mVariables = new Dictionary<WSVariableType, object>();
        private bool mGripperClosed;
        private Material mWafer;
        private WaferPlace mPlace;
        private double mAngle; // the wafer's notch angle off the chuck; its angle to the chuck on it

        public WaferStageController(string name, string loadLock)
            : base(name)
        {
            mLoadLock = loadLock;
            mZUnloadPosition = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue("ECS.WS.SWAP_wafer.z_unload_pos", 0.0);
        }

        /// <summary>
        /// The wafer's place, held while the load lock holds it: one that appears there starts at LoadPos when the
        /// gripper is closed, else on the chuck.
        /// </summary>
        private WaferPlace Place
        {
            get
            {
                Material wafer = ServiceLocator<IMaterialTrackingClientService, MaterialTrackingClientService>.Service.GetLocation(mLoadLock).Material;
                if (wafer != mWafer)
                {
                    mWafer = wafer;
                    mPlace = WaferPlace.None;
                    mAngle = 0;
                    if (wafer != null)
                        MoveWafer(mGripperClosed ? WaferPlace.LoadPos : WaferPlace.Chuck);
                }
                return mPlace;
            }
        }

        private void MoveWafer(WaferPlace place)
        {
            if (place == WaferPlace.Chuck)
                mAngle -= mAxes[Axis.RZ];
            else if (mPlace == WaferPlace.Chuck)
                mAngle += mAxes[Axis.RZ];
            mPlace = place;
        }

        private bool IsOn(WSVariableType variable) => mVariables.TryGetValue(variable, out object value) && Convert.ToBoolean(value);

        protected override ICommandResult PerformWriteVariable(WSVariableType variable, object value)
        {
            mVariables[variable] = value;
            if (variable == WSVariableType.Swap_Standby)
                mVariables[WSVariableType.Swapping] = value;
            if (variable == WSVariableType.vacuum_cmd && IsOn(variable) && Place == WaferPlace.LoadPos)
                MoveWafer(WaferPlace.Chuck);
            return CommandResults.Succeeded;
        }

        protected override ICommandResult PerformWriteVariable(WSVariableType variable, double value, int startAxis, int endAxis)
        {
            return PerformWriteVariable(variable, value);
        }

        protected override ICommandResult PerformReadVariable(WSVariableType variable)
        {
            mReadVariable.Value = Convert.ToString(mVariables.GetValueOrDefault(variable, 0), CultureInfo.InvariantCulture);
            return CommandResults.Succeeded;
        }

        protected override ICommandResult PerformGetWaferExchangeStatus(ExchangeStatus status)
        {
            PerformGetWaferStatusWithoutMove();
            if (status == ExchangeStatus.Unload_Check0)
                mWaferStageStatus.WaferOnStage = mPlace == WaferPlace.Chuck && IsOn(WSVariableType.vacuum_cmd);
            return CommandResults.Succeeded;
        }

        protected override ICommandResult PerformGetWaferStatusWithoutMove()
        {
            WaferPlace place = Place;
            mWaferStageStatus = new WaferStageStatus
            {
                WaferOnStage = place == WaferPlace.Chuck && !IsOn(WSVariableType.gripper_cmd),
                WaferLoadPosExist = place == WaferPlace.LoadPos,
                WaferUnLoadPosExist = place == WaferPlace.UnloadPos,
                GripperClose = mGripperClosed,
            };
            return CommandResults.Succeeded;
        }

        protected override ICommandResult PerformMove2Point(List<MotionParam> motionParams)
        {
            foreach (MotionParam motionParam in motionParams)
                PerformAxisMovePosition(motionParam.Ax, motionParam.Pos);
            return CommandResults.Succeeded;
        }

        /// <summary>
        /// A Z move takes a wafer that the lift raises off the chuck, with the vacuum off and the gripper closed,
        /// to the unload position when Z goes to z_unload_pos, else to the load position.
        /// </summary>
        protected override ICommandResult PerformAxisMovePosition(Axis axis, double position)
        {
            mAxes[axis] = position;
            if (axis == Axis.Z)
            {
                mZActualPosition.Value = position;
                if (Place == WaferPlace.Chuck && !IsOn(WSVariableType.vacuum_cmd) && IsOn(WSVariableType.gripper_cmd) && mGripperClosed)
                    MoveWafer(position == mZUnloadPosition ? WaferPlace.UnloadPos : WaferPlace.LoadPos);
            }
            return CommandResults.Succeeded;
        }

        protected override ICommandResult PerformAxisFeedBackPosition(Axis axis)
        {
            if (axis == Axis.Z)
                mZActualPosition.Value = mAxes[Axis.Z];
            return CommandResults.Succeeded;
        }

        protected override ICommandResult PerformGripperClose()
        {
            mGripperClosed = true;
            return CommandResults.Succeeded;
        }

        protected override ICommandResult PerformGripperOpen()
        {
            mGripperClosed = false;
            return CommandResults.Succeeded;
        }

        protected override ICommandResult PerformSetMoveMode(MoveMode mode)
        {
            return CommandResults.Succeeded;
        }

        /// <summary>
        /// Turns RZ so that the wafer's notch stands at zero; that RZ, in [0, 360), is the sensor's zero Rz.
        /// </summary>
        protected override ICommandResult PerformCenteringAndOrientation()
        {
            mAxes[Axis.RZ] = -mAngle;
            mWSSensorZeroRz = ((-mAngle % 360) + 360) % 360;
            return CommandResults.Succeeded;
        }
    }
}
