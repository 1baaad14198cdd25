/*
 * Declares the wafer stage's data types (status flags, variable names, exchange steps, axes,
 * motion targets and wafer sensor codes) and an abstract driver base. Each public method of the
 * base queues the matching Perform method on the component's command chain. A call returns a proxy
 * at once, and the driver's Perform runs later on a pool thread, one command at a time in call
 * order. Results land in the public fields, so a caller waits on the proxy before reading
 * mWaferStageStatus, mReadVariable, mZActualPosition or mWSSensorZeroRz.
 */
using System.Collections.Generic;
using Cimetrix.CimControlFramework.Common.Commands;
using Cimetrix.CimControlFramework.Configuration;
using Cimetrix.CimControlFramework.Data;
using Cimetrix.Library;
using TALTALOR.Common.BaseComponents;

namespace TALTALOR.Common.Equipment
{
    public class WaferStageStatus
    {
        public bool WaferOnStage { get; set; }
        public bool WaferLoadPosExist { get; set; }
        public bool WaferUnLoadPosExist { get; set; }
        public bool GripperClose { get; set; }
    }

    public enum WSVariableType
    {
        gripper_cmd,
        vacuum_cmd,
        TargradZ,
        notch_offset,
        Swap_Standby,
        Swapping,
        SwappingError,
    }

    public enum ExchangeStatus
    {
        Load,
        PrepareUnload,
        Unload,
        Unload_Check0,
    }

    public enum Axis
    {
        X,
        R,
        RZ,
        Z,
    }

    public enum MoveMode
    {
        Normal,
        FocusTracking,
    }

    /// <summary>
    /// One axis target; Move2Point takes a list of these so that several axes can be given in one
    /// command.
    /// </summary>
    public class MotionParam
    {
        public Axis Ax { get; set; }
        public double Pos { get; set; }
    }

    /// <summary>
    /// Where the wafer sensors see wafers: the sum of Tm (on the stage), LoadPos and StageTop (the unload position).
    /// </summary>
    public enum WaferStatus
    {
        NoExist = 0,
        Tm = 1,
        LoadPos = 10,
        LoadPosTm = 11,
        StageTop = 100,
        TmStageTop = 101,
        LoadPosStageTop = 110,
        /// <summary>
        /// Worked sum: a wafer on the stage (1), one at the load position (10) and one at the
        /// unload position (100) give 111; Error (-1) is not such a sum.
        /// </summary>
        LoadPosTmStageTop = 111,
        Error = -1,
    }

    /// <summary>
    /// Base class of the wafer stage drivers: each command is queued, and the driver performs it.
    /// </summary>
    public abstract class BaseWaferStage : BaseComponent
    {
        /// <summary>
        /// Set once in the constructor from ECS.WS.RealAction, and false when that setting is
        /// missing, so the settings must be loaded before a stage is built; later changes to them
        /// don't reach an existing stage.
        /// </summary>
        public bool mRealAction;
        /// <summary>
        /// Public, and written by commands on a pool thread: read it only after the status
        /// command's proxy has completed.
        /// </summary>
        public WaferStageStatus mWaferStageStatus = new WaferStageStatus();
        public double mWSSensorZeroRz;
        public int mTurnOffVentSleepTime;
        public DataVariable mZeroRzOrientation = new DataVariable("ZeroRzOrientation", 0.0);
        public DataVariable mZActualPosition = new DataVariable("ZActualPosition", 0.0);
        /// <summary>
        /// Starts as the text "0" until a ReadVariable has completed.
        /// </summary>
        public DataVariable mReadVariable = new DataVariable("ReadVariable", "0");

        protected BaseWaferStage(string name)
            : base(name)
        {
            mRealAction = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue("ECS.WS.RealAction", false);
        }

        public ICommandProxy WriteVariable(WSVariableType variable, object value)
        {
            return EnqueueCommand(() => PerformWriteVariable(variable, value), "WriteVariable");
        }

        public ICommandProxy WriteVariable(WSVariableType variable, double value, int startAxis, int endAxis)
        {
            return EnqueueCommand(() => PerformWriteVariable(variable, value, startAxis, endAxis), "WriteVariable");
        }

        /// <summary>
        /// Reads the variable's value, as text, into mReadVariable.
        /// </summary>
        public ICommandProxy ReadVariable(WSVariableType variable)
        {
            return EnqueueCommand(() => PerformReadVariable(variable), "ReadVariable");
        }

        /// <summary>
        /// Reads the wafer sensors for the exchange step into mWaferStageStatus.
        /// </summary>
        public ICommandProxy GetWaferExchangeStatus(ExchangeStatus status)
        {
            return EnqueueCommand(() => PerformGetWaferExchangeStatus(status), "GetWaferExchangeStatus");
        }

        /// <summary>
        /// Reads the wafer sensors into mWaferStageStatus, without moving.
        /// </summary>
        public ICommandProxy GetWaferStatusWithoutMove()
        {
            return EnqueueCommand(() => PerformGetWaferStatusWithoutMove(), "GetWaferStatusWithoutMove");
        }

        /// <summary>
        /// The lambda keeps a reference to the list, not a copy, so any change made to it before
        /// the command runs is what the driver sees.
        /// </summary>
        public ICommandProxy Move2Point(List<MotionParam> motionParams)
        {
            return EnqueueCommand(() => PerformMove2Point(motionParams), "Move2Point");
        }

        public ICommandProxy AxisMovePosition(Axis axis, double position)
        {
            return EnqueueCommand(() => PerformAxisMovePosition(axis, position), "AxisMovePosition");
        }

        /// <summary>
        /// Reads the axis position; the Z axis' goes into mZActualPosition.
        /// </summary>
        public ICommandProxy AxisFeedBackPosition(Axis axis)
        {
            return EnqueueCommand(() => PerformAxisFeedBackPosition(axis), "AxisFeedBackPosition");
        }

        public ICommandProxy GripperClose()
        {
            return EnqueueCommand(() => PerformGripperClose(), "GripperClose");
        }

        public ICommandProxy GripperOpen()
        {
            return EnqueueCommand(() => PerformGripperOpen(), "GripperOpen");
        }

        /// <summary>
        /// Queued like the moves, so a mode change takes effect only after every earlier queued
        /// move has finished.
        /// </summary>
        public ICommandProxy SetMoveMode(MoveMode mode)
        {
            return EnqueueCommand(() => PerformSetMoveMode(mode), "SetMoveMode");
        }

        /// <summary>
        /// Centers the wafer and turns its notch to zero; the Rz of the zero goes into mWSSensorZeroRz.
        /// </summary>
        public ICommandProxy CenteringAndOrientation()
        {
            return EnqueueCommand(() => PerformCenteringAndOrientation(), "CenteringAndOrientation");
        }

        /// <summary>
        /// Each Perform method runs inside the queue, so it may block until the hardware finishes
        /// without holding up callers, but it delays every command queued after it.
        /// </summary>
        protected abstract ICommandResult PerformWriteVariable(WSVariableType variable, object value);
        protected abstract ICommandResult PerformWriteVariable(WSVariableType variable, double value, int startAxis, int endAxis);
        protected abstract ICommandResult PerformReadVariable(WSVariableType variable);
        protected abstract ICommandResult PerformGetWaferExchangeStatus(ExchangeStatus status);
        protected abstract ICommandResult PerformGetWaferStatusWithoutMove();
        protected abstract ICommandResult PerformMove2Point(List<MotionParam> motionParams);
        protected abstract ICommandResult PerformAxisMovePosition(Axis axis, double position);
        protected abstract ICommandResult PerformAxisFeedBackPosition(Axis axis);
        protected abstract ICommandResult PerformGripperClose();
        protected abstract ICommandResult PerformGripperOpen();
        protected abstract ICommandResult PerformSetMoveMode(MoveMode mode);
        protected abstract ICommandResult PerformCenteringAndOrientation();
    }
}
