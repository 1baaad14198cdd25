using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

using Cimetrix.CimControlFramework.Common;
using Cimetrix.CimControlFramework.Common.Commands;
using Cimetrix.CimControlFramework.Common.Events;

using Cimetrix.CimControlFramework.Data;
using TALTALOR.Common.Logging;
using TALTALOR.Common.BaseComponents;
using TALTALOR.Common.Equipment;
using TALTALOR.Common.CoordinateTransfer;
using Cimetrix.Library;
using Cimetrix.CimControlFramework.MaterialTracking;
using TALTALOR.Logical.EX;
using Cimetrix.CimControlFramework.Configuration;
using Cimetrix.CimControlFramework.Notifications;
using Cimetrix.Value;
using Cimetrix.CimControlFramework.FactoryAutomation;
using TALTALOR.Common.Base;

namespace TALTALOR.Logical.EX
{
    public partial class WaferExchange : BaseComponent
    {
        #region Data Member

        /// <summary>
        /// Set back to ExchangeNotificationState.Idle whenever PerformInitialize runs.
        /// </summary>
        private ExchangeNotificationState _exchangeNotificationState;
        /// <summary>
        /// Stage driver that every sequence works through: motion, variable writes, gripper and
        /// vacuum commands, and the status snapshot mWaferStageStatus, which the checks read right
        /// after GetWaferExchangeStatus or GetWaferStatusWithoutMove refreshes it.
        /// </summary>
        private BaseWaferStage mWaferStage;
        private PeripheralProxy.FocusSensorProxy mAutoFocus;
        /// <summary>
        /// Robot-side component used to look up materials at the load lock, aligner and arms and to
        /// run the robot transfers that sit between PrepareLoad and Load.
        /// </summary>
        private EfemExchange mEfemExchange;
        /// <summary>
        /// When true (configuration ECS.WS.Check, default true), the sequences read the wafer
        /// sensors before and after moves and fail when the wafer is not where expected; when false
        /// those checks are skipped and only the motion results decide success.
        /// </summary>
        public bool mCheck;
        /// <summary>
        /// Substrate created by the Load request handler on a non-manual IM machine; after a
        /// successful load it is placed at "PM1" and tagged with the carrier id built from
        /// mCarrierID and RunID.
        /// </summary>
        public Material mMaterial;

        /// <summary>
        /// Set from the result of Load and CycleRunExchange, and cleared at the start of every
        /// exchange step. While it is true, CenteringAndOrientationIM returns success without
        /// moving, so a later orientation is skipped unless the flag is cleared first, as the
        /// CenteringAndOrientation request does.
        /// </summary>
        public bool mOrientationAccomplished { get; set; } = false;
        //Judge if is Uicall
        public bool mUICallOrientation { get; set; } = false;

        /// <summary>
        /// Vacuum and factory-pressure scaling values, filled from the System.Vacuum and
        /// System.Pressure configuration entries in the constructor.
        /// </summary>
        public double mVacuumOffset = 0;
        public double mVacuumFactor = 0;
        public double mFactoryPressureFactor = 0;
        public double mFactoryPressureOffset = 0;

        /// <summary>
        /// Vacuum open and close limits and the wafer-present increase percentage; the constructor
        /// fills the last three from ECS.WS.SWAP_wafer configuration.
        /// </summary>
        public double mVacuumOpenValue = 0;
        public double mVacuumOpenValueLimit = 0;
        public double mVacuumCloseValueLimit = 0;
        public double mVacuumOpenWithWaferIncreasePercent = 0;

        //Targrad Z factors
        public double mTargradZHigh = 0.005;
        /// <summary>
        /// The constructor replaces both initializers with ECS.WS.TargradZNormal (default 0.002)
        /// and ECS.WS.TargradZHigh (default 0.005). Each motion sequence writes the high value to
        /// the TargradZ variable before its moves and writes the normal value back afterwards.
        /// </summary>
        public double mTargradZNormal = 0.0015;
        public int mWaitGripperCloseTime = 0;
        public int mWaitGripperOpenTime = 0;

        /// <summary>
        /// Angle that CenteringAndOrientationSS installs as the stage's zero-Rz orientation in
        /// place of a measured value; the constructor loads it from ECS.WS.RzNotchToZeroOffset.
        /// </summary>
        public double mRzNotchToZeroOffset = 0;


        /// <summary>
        /// Location name and slot queried through mEfemExchange.FindLocation; the transfer handlers
        /// require this location to be empty before they put a wafer on the stage.
        /// </summary>
        private string pm = "LL1";
        private int pmslot = 1;
        /// <summary>
        /// Aligner location and slot; TransferFromAlignerToStage needs a material here before it
        /// picks with arm A.
        /// </summary>
        private string aligner = "Aligner";
        private int alignerSlot = 1;

        /// <summary>
        /// Log source name for GetLoadPortWaferSize and the chuck-type message; mCarrierID is the
        /// prefix joined with the RunID value to build carrier ids.
        /// </summary>
        public string mSource = "WaferExchange";
        public string mCarrierID = "Carrier";

        /// <summary>
        /// Selector for TriggerEventToHost. The three PrepareLoad members post nothing, which is
        /// why PrepareLoad announces itself with the WaferLoad members instead.
        /// </summary>
        public enum EventType
        {
            PrepareLoadStart,
            PrepareLoadComplete,
            PrepareLoadFailed,
            WaferLoadStart,
            WaferLoadComplete,
            WaferLoadFailed,
            PrepareUnloadStart,
            PrepareUnloadComplete,
            PrepareUnloadFailed,
            WaferUnloadStart,
            WaferUnloadComplete,
            WaferUnloadFailed,
            CheckWaferComplete,
        }
        /// <summary>
        /// Series passed to the constructor. mIsIM and mIsSS derive from it to choose IM or SS
        /// sequences, and FLEX further changes the SS motion lists and the Load bookkeeping.
        /// </summary>
        public MachineSeries mMachineSeries = default(MachineSeries);
        #endregion

        #region Construct
        /// <summary>
        /// Stores the collaborators and the series, then reads tuning values from configuration,
        /// each with a fallback used when the parameter is absent. These values are read once per
        /// instance, while the SWAP_wafer positions are parsed again on every sequence call.
        /// </summary>
        public WaferExchange(string name, EfemExchange efemExchange, BaseWaferStage waferStage, PeripheralProxy.FocusSensorProxy focusSensor, MachineSeries machineSeries)
            : base(name)
        {
            mWaferStage = waferStage;
            mEfemExchange = efemExchange;
            mAutoFocus = focusSensor;
            mMachineSeries = machineSeries;
            mCheck = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<bool>("ECS.WS.Check", true);
            mRealAction = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<bool>("ECS.WS.RealAction", false);
            mVacuumOffset = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("System.Vacuum.offset", 388);
            mVacuumFactor = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("System.Vacuum.factor", 15.6);
            mFactoryPressureFactor = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("System.Pressure.factor", 17);
            mFactoryPressureOffset = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("System.Pressure.offset", 395);
            mVacuumOpenValueLimit = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.WS.SWAP_wafer.vacuum_open_value", 1200);
            mVacuumCloseValueLimit = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.WS.SWAP_wafer.vacuum_close_value", 500);
            mVacuumOpenWithWaferIncreasePercent = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.WS.SWAP_wafer.vacuum_open_increase_percent", 0.20);
            mTargradZNormal = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.WS.TargradZNormal", 0.002);
            mTargradZHigh = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.WS.TargradZHigh", 0.005);
            mRzNotchToZeroOffset = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.WS.RzNotchToZeroOffset", -68.0656);
        }
        #endregion

        #region Variables
        /// <summary>
        /// True only for IMPERIO. The dispatchers test it before mIsSS, so the IM sequences run for
        /// that series.
        /// </summary>
        public bool mIsIM
        {
            get
            {
                if (mMachineSeries == MachineSeries.IMPERIO)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// True for STRATOS and FLEX. A series that is neither IM nor SS matches no dispatcher
        /// branch, and the public command then returns success without acting.
        /// </summary>
        public bool mIsSS
        {
            get
            {
                if (mMachineSeries == MachineSeries.STRATOS || mMachineSeries == MachineSeries.FLEX)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Read from mWaferStage on every access. When false, every public command skips its
        /// hardware sequence and reports success, so the request flow runs without motion.
        /// </summary>
        private bool mRealAction
        {
            get { return mWaferStage.mRealAction; }
            set { }
        }

        /// <summary>
        /// Reads the GEM variable PROCESSSTATE and treats 0x06 as manual. The unboxing cast needs a
        /// boxed byte; any other boxed type throws InvalidCastException. The Load handler uses this
        /// to decide on material tracking, and Unload uses it to decide whether the IM gripper
        /// opens.
        /// </summary>
        public bool mIsManual
        {
            get
            {
                return (byte)CimConnectServices.Instance.GetGemVariable("PROCESSSTATE") == 0x06;//0x06: IDLE
            }
        }
        #endregion

        #region Notification Register
        /// <summary>
        /// Binds each request name to its handler. The name string is what a client posts, so
        /// "InistialnizeEfem" has to be sent exactly as spelled even though it maps to
        /// InitializeEfem. The handlers below each post one Response per request. Base registration
        /// runs last.
        /// </summary>
        protected override void RegisterNotificationServiceServices()
        {
            Log.Write(LogCategory.DevCheckpoint, Name, "RegisterNotificationServiceServices --->>>");
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "CheckWafer", "none",
                "CheckWafer", new EventHandler<RequestPostedEventArgs>(CheckWafer));
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "PrepareLoad", "none",
                "PrepareLoad", new EventHandler<RequestPostedEventArgs>(PrepareLoad));
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "PrepareUnload", "none",
                "PrepareUnload", new EventHandler<RequestPostedEventArgs>(PrepareUnload));
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "Load", "none",
                "Load", new EventHandler<RequestPostedEventArgs>(Load));
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "Unload", "none",
                "Unload", new EventHandler<RequestPostedEventArgs>(Unload));
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "CycleRunExchange", "none",
                "CycleRunExchange", new EventHandler<RequestPostedEventArgs>(CycleRunExchange));
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "CenteringAndOrientation", "none",
                "CenteringAndOrientation", new EventHandler<RequestPostedEventArgs>(CenteringAndOrientation));

            // The parameter and description strings are only metadata for the service; the handler
            // reads its own parameters from the request.
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "TransferFromLoadPortToAligner", "string load port name, int slot",
                "Transfer wafer from load port to aligner.", new EventHandler<RequestPostedEventArgs>(TransferFromLoadPortToAligner));
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "TransferFromAlignerToLoadPort", "string load port name, int slot",
                "Transfer wafer from aligner to load port.", new EventHandler<RequestPostedEventArgs>(TransferFromAlignerToLoadPort));
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "TransferFromAlignerToStage", "none",
                "Transfer wafer from load lock to stage.", new EventHandler<RequestPostedEventArgs>(TransferFromAlignerToStage));
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "TransferFromStageToLoadPort", "none",
                "Transfer wafer from stage to load lock.", new EventHandler<RequestPostedEventArgs>(TransferFromStageToLoadPort));
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "TransferFromArmToLoadPort", "none",
                "Transfer wafer from stage to load lock.", new EventHandler<RequestPostedEventArgs>(TransferFromArmToLoadPort));
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "TransferFromArmToStage", "none",
                "Transfer wafer from stage to load lock.", new EventHandler<RequestPostedEventArgs>(TransferFromArmToStage));
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "TransferFromLoadPortToStage", "string load port name, int slot",
                "Load wafer.", new EventHandler<RequestPostedEventArgs>(TransferFromLoadPortToStage));
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "InistialnizeEfem", "none",
                "Inistialnize", new EventHandler<RequestPostedEventArgs>(InitializeEfem));
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(Name, "GetLoadPortWaferSize", "none",
                "GetLoadPortWaferSize", new EventHandler<RequestPostedEventArgs>(GetLoadPortWaferSize));


            base.RegisterNotificationServiceServices();
            Log.Write(LogCategory.DevCheckpoint, Name, "RegisterNotificationServiceServices ---<<<");
        }

        /// <summary>
        /// Replies with a WaferSize context entry read from the GEM variable
        /// "&lt;port&gt;.WaferSize". The port defaults to "LP1" when the LoadPort parameter is
        /// missing or is not a string, and the size defaults to 300. The response code is Succeeded
        /// in every branch; a failed lookup or parse shows up only in the message text.
        /// </summary>
        private void GetLoadPortWaferSize(object sender, RequestPostedEventArgs e)
        {
            Request r = e.Request;
            Response response = null;

            Dictionary<string, string> context = new Dictionary<string, string>();
            string loadPortName ="LP1";
            try
            {
                loadPortName = (string)e.Request.Parameters["LoadPort"].GetValue();
            }
            catch { }
            // The context gets "300" before the lookup. On failure TryParse sets waferSize to 0,
            // but the failure branch does not rewrite the context, so a stored value of "abc"
            // still answers WaferSize=300.
            int waferSize = 300;
            context["WaferSize"] = waferSize.ToString();
            try
            {
                var waferSizeObject = CimConnectServices.Instance.GetGemVariable(loadPortName + ".WaferSize");
                string strWaferSize = waferSizeObject.ToString();
                if (Int32.TryParse(strWaferSize, out waferSize))
                {
                    Log.WriteIfEnabled(LogCategory.Normal, mSource, $"Get {loadPortName}'s WaferSize = {waferSize} " );
                    context["WaferSize"] = waferSize.ToString();
                    response = new Response(e.Request, ResponseCode.Succeeded, string.Empty, context);
                }
                else
                {
                    Log.WriteIfEnabled(LogCategory.Normal, mSource, $"Canot parse wafersize of " + loadPortName);
                    response = new Response(r, ResponseCode.Succeeded, $"Canot parse wafersize of " + loadPortName, context);
                }
            }
            catch (Exception ex)
            {
                Log.WriteIfEnabled(LogCategory.Normal, mSource, "Canot get GemVariable of " + loadPortName + ".WaferSize");
                response = new Response(r, ResponseCode.Succeeded, ex.Message+ "Canot get GemVariable of " + loadPortName + ".WaferSize", context);
            }
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
        }

        /// <summary>
        /// Blocks until the robot initialization finishes and returns its error code on failure.
        /// </summary>
        private void InitializeEfem(object sender, RequestPostedEventArgs e)
        {
            Request r = e.Request;
            Response response = null;
            var result = mEfemExchange.EfemRobot_Initialize().WaitForCompletion();
            if (result.Failed)
            {
                Log.WriteIfEnabled(LogCategory.Error, Name, "InistialnizeEfem error, error code:{0} ---<<<", result.ErrorCode);
                response = new Response(e.Request, ResponseCode.Failed, result.ErrorCode);
            }
            else
            {
                response = new Response(r, ResponseCode.Succeeded, string.Empty);
            }
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
        }

        

        /// <summary>
        /// Requires an "Arm" parameter naming the robot arm; without it the request is answered
        /// Unhandled. The arm must hold a material and the pm location must be empty, otherwise the
        /// request fails with no motion. PrepareLoad runs before the robot transfer. Load is not
        /// called, so the wafer waits for a separate Load request.
        /// </summary>
        private void TransferFromArmToStage(object sender, RequestPostedEventArgs e)
        {
            Request r = e.Request;
            Dictionary<string, Cimetrix.Value.CxValue> parameters = r.Parameters;
            Response response = null;
            Cimetrix.Value.CxValue obj = null;
            ICommandResult result = CommandResults.Succeeded;
            if (!parameters.TryGetValue("Arm", out obj))
            {
                string errorMsg = "Slot is needed.";
                Log.Write(LogCategory.Error, Name, errorMsg);
                response = new Response(r, ResponseCode.Unhandled, errorMsg);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
            }
            else
            {
                // The Arm value must be an AValue; the cast throws for any other CxValue type.
                string armName = ((Cimetrix.Value.AValue)obj).Value;

                Material pmMaterial = mEfemExchange.FindLocation(pm, pmslot).Material;
                Material armMaterial = mEfemExchange.FindArm(armName).Material;
                if(armMaterial != null && pmMaterial == null)
                {
                    // The stage is readied first; if this fails, the robot transfer is never
                    // started.
                    result = PrepareLoad();
                    if (result.Failed)
                    {
                        Log.WriteIfEnabled(LogCategory.Error, Name, "PrepareLoad error, error code:{0} ---<<<", result.ErrorCode);
                        response = new Response(e.Request, ResponseCode.Failed, result.ErrorCode);
                    }
                    else
                    {
                        result = mEfemExchange.TransferFromArmToStage(armName).WaitForCompletion();
                        if (!result.Succeeded)
                        {
                            Log.Write(LogCategory.Error, Name, result.ErrorCode);
                            response = new Response(r, ResponseCode.Failed, result.ErrorCode);
                        }
                        else
                        {
                            response = new Response(r, ResponseCode.Succeeded, string.Empty);
                        }
                    }
                }
                else
                {
                    Log.Write(LogCategory.Normal, Name, "Material is error");
                    response = new Response(r, ResponseCode.Failed, "Material State is error");
                }

                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
            }
        }
        /// <summary>
        /// Runs a whole load from the aligner with arm A: aligner to arm, PrepareLoad, arm to
        /// stage, then Load. It starts only when arm A is empty, the aligner slot holds a material
        /// and the pm location is empty. Each step runs only if the previous one succeeded, and the
        /// first error code is returned.
        /// </summary>
        private void TransferFromAlignerToStage(object sender, RequestPostedEventArgs e)
        {
            Request r = e.Request;
            Response response = null;
            // Preset failure so that the location-check branch can return its message through
            // result.ErrorCode.
            ICommandResult result = CommandResults.Failed("Material State is error");
            Material alignerMaterial = mEfemExchange.FindLocation(aligner, alignerSlot).Material;
            Material pmMaterial = mEfemExchange.FindLocation(pm, pmslot).Material;
            Material armMaterial = mEfemExchange.FindArm("A").Material;
            if (armMaterial == null && alignerMaterial != null && pmMaterial == null)
            {
                result = mEfemExchange.TransferFromAlignerToArm("A").WaitForCompletion();
                if (result.Failed)
                {
                    Log.WriteIfEnabled(LogCategory.Error, Name, "PrepareLoad error, error code:{0} ---<<<", result.ErrorCode);
                    response = new Response(e.Request, ResponseCode.Failed, result.ErrorCode);
                }
                else
                {
                    result = PrepareLoad();
                    if (!result.Succeeded)
                    {
                        Log.Write(LogCategory.Error, Name, result.ErrorCode);
                        response = new Response(r, ResponseCode.Failed, result.ErrorCode);
                    }
                    else
                    {
                        result = mEfemExchange.TransferFromArmToStage("A").WaitForCompletion();
                        if (result.Failed)
                        {
                            Log.WriteIfEnabled(LogCategory.Error, Name, "PrepareLoad error, error code:{0} ---<<<", result.ErrorCode);
                            response = new Response(e.Request, ResponseCode.Failed, result.ErrorCode);
                        }
                        else
                        {
                            result = Load();
                            if (!result.Succeeded)
                            {
                                Log.Write(LogCategory.Error, Name, result.ErrorCode);
                                response = new Response(r, ResponseCode.Failed, result.ErrorCode);
                            }
                            else
                            {
                                response = new Response(r, ResponseCode.Succeeded, string.Empty);
                            }
                        }

                    }
                }
            }
            else
            {
                Log.Write(LogCategory.Normal, Name, "Material is error");
                response = new Response(r, ResponseCode.Failed, result.ErrorCode);
            }

            ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
        }

        /// <summary>
        /// Clears the orientation flag and returns the module and notification state to Idle before
        /// base initialization, so an orientation recorded before initialization cannot make the
        /// next CenteringAndOrientationIM skip its work.
        /// </summary>
        protected override ICommandResult PerformInitialize()
        {
            mOrientationAccomplished = false;
            SetModuleState(CustomModuleState.Idle);
            _exchangeNotificationState = ExchangeNotificationState.Idle;
            return base.PerformInitialize();
        }
        /// <summary>
        /// Request wrapper for CheckWafer(); both outcomes post a response, and a failure carries
        /// the alarm-prefixed error text.
        /// </summary>
        private void CheckWafer(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "CheckWafer --->>>");

            Response response = null;
            Request r = e.Request;
            ICommandResult result = CheckWafer();
            if (result.Failed)
            {
                Log.WriteIfEnabled(LogCategory.Error, Name, "Check Wafer Error,error code:{0} ---<<<", result.ErrorCode);
                response = new Response(e.Request, ResponseCode.Failed, result.ErrorCode);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
            }
            else
            {
                response = new Response(e.Request, ResponseCode.Succeeded, string.Empty);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "CheckWafer ---<<<");
            }
        }

        /// <summary>
        /// On a non-manual IM machine this first builds a material id from the RunID and WaferList
        /// data values, then runs Load(), and registers the material at "PM1" only after a
        /// successful load. Manual mode or an SS machine skips the tracking steps and just runs
        /// Load().
        /// </summary>
        private void Load(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "Load --->>>");

            Response response = null;
            Request r = e.Request;
            string carrierID = null;
            int waferOrderID =-1;
            // The order id looked up is always "01"; its one-based position in WaferList becomes
            // the wafer's order number.
            string waferOrderIDStr = "01";
            string materialID = null;

            if (!mIsManual && mIsIM)
            {
                carrierID = mCarrierID + (string)Global.DVMap["RunID"].Value;
                // WaferList is expected to be a list value whose items are strings; the as-cast
                // yields null for any other value type.
                var waferstoragelist = Global.DVMap["WaferList"].Value as Cimetrix.Value.LValue;
                var waferlist = waferstoragelist.Value;
                List<string> waferIdList = new List<string>();
                foreach(var item in waferlist)
                {
                    waferIdList.Add((string)item.GetValue());
                }

                // IndexOf returns -1 when "01" is absent, so the +1 gives 0 and the request fails
                // before any motion. Example: WaferList ["05","01","07"] gives index 1, order 2,
                // and material id CxPath.Combine(carrierID, "02").
                waferOrderID = waferIdList.IndexOf(waferOrderIDStr) + 1 ;
                if(waferOrderID ==0)
                {
                    Log.WriteIfEnabled(LogCategory.Error, Name, "TM wafer order id do not exist.");
                    response = new Response(e.Request, ResponseCode.Failed, "TM wafer order id do not exist.");
                    ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                    return;
                }
                materialID = CxPath.Combine(carrierID, waferOrderID.ToString().PadLeft(2, '0'));
                
                mMaterial = Substrate.Create(materialID);
            }
            ICommandResult result = Load();
            if (result.Failed)
            {
                Log.WriteIfEnabled(LogCategory.Error, Name, "Load,error code:{0} ---<<<", result.ErrorCode);
                response = new Response(e.Request, ResponseCode.Failed, result.ErrorCode);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
            }
            else
            {
                if (!mIsManual && mIsIM)
                {
                    // Tracking errors are only logged; the response stays Succeeded because Load()
                    // already succeeded.
                    try
                    {
                        ServiceLocator<IMaterialTrackingClientService, MaterialTrackingClientService>.Service.AddMaterialToLocation(mMaterial, "PM1");
                        Substrate.SetCarrierId(mMaterial, carrierID);
                        Log.WriteIfEnabled(LogCategory.Perf, Name, $"Load -- Create material success, WaferOrderId = {waferOrderIDStr}, MaterialID = {materialID}, CarrierID = {carrierID}");
                    }
                    catch (Exception ex)
                    {
                        Log.WriteIfEnabled(LogCategory.Error, Name, "Load,Create material error:{0}", ex.Message);
                    }
                }
                response = new Response(e.Request, ResponseCode.Succeeded, string.Empty);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "Load ---<<<");
            }
        }

        /// <summary>
        /// Request wrapper for Unload(); the error code it returns already carries the alarm text
        /// added by Unload().
        /// </summary>
        private void Unload(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "Unload --->>>");
            ICommandResult result = CommandResults.Succeeded;
            Response response = null;
            Request r = e.Request;
            result = Unload();
            if (result.Failed)
            {
                Log.WriteIfEnabled(LogCategory.Error, Name, "Unload,error code:{0} ---<<<", result.ErrorCode);
                response = new Response(e.Request, ResponseCode.Failed, result.ErrorCode);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
            }
            else
            {
                response = new Response(e.Request, ResponseCode.Succeeded, string.Empty);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);

                Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "Unload ---<<<");
            }
        }

        /// <summary>
        /// Request wrapper for PrepareLoad(), which raises its own alarm and host events.
        /// </summary>
        private void PrepareLoad(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "PrepareLoad --->>>");
            ICommandResult result = CommandResults.Succeeded;
            Response response = null;
            Request r = e.Request;
            result = PrepareLoad();
            if (result.Failed)
            {
                Log.WriteIfEnabled(LogCategory.Error, Name, "PrepareLoad error, error code:{0} ---<<<", result.ErrorCode);
                response = new Response(e.Request, ResponseCode.Failed, result.ErrorCode);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
            }
            else
            {
                response = new Response(e.Request, ResponseCode.Succeeded, string.Empty);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "PrepareLoad ---<<<");
            }
        }

        /// <summary>
        /// Request wrapper for PrepareUnload(), which raises its own alarm and host events.
        /// </summary>
        private void PrepareUnload(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "PrepareUnload --->>>");
            ICommandResult result = CommandResults.Succeeded;
            Response response = null;
            Request r = e.Request;
            result = PrepareUnload();
            if (result.Failed)
            {
                Log.WriteIfEnabled(LogCategory.Error, Name, "PrepareUnload error,error code:{0} ---<<<", result.ErrorCode);
                response = new Response(e.Request, ResponseCode.Failed, result.ErrorCode);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);

            }
            else
            {
                response = new Response(e.Request, ResponseCode.Succeeded, string.Empty);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "PrepareUnload ---<<<");
            }
        }

        /// <summary>
        /// CycleRunExchange() raises no alarm, so the failure response carries the raw sequence
        /// error.
        /// </summary>
        private void CycleRunExchange(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "CycleRunExchange --->>>");
            ICommandResult result = null;
            Response response = null;
            Request r = e.Request;
            result = CycleRunExchange();
            if (result.Failed)
            {
                Log.WriteIfEnabled(LogCategory.Error, Name, "CycleRun error,error code:{0} ---<<<", result.ErrorCode);
                response = new Response(e.Request, ResponseCode.Failed, result.ErrorCode);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
            }
            else
            {
                response = new Response(e.Request, ResponseCode.Succeeded, string.Empty);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "CycleRunExchange ---<<<");
            }
        }

        /// <summary>
        /// Sets mUICallOrientation so the IM retry loop ignores the measured Rz angle, and clears
        /// mOrientationAccomplished so CenteringAndOrientationIM does not return early. Both exit
        /// paths clear mUICallOrientation again.
        /// </summary>
        private void CenteringAndOrientation(object sender, RequestPostedEventArgs e)
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "CenteringAndOrientation --->>>");

            ICommandResult result = CommandResults.Succeeded;
            Response response = null;
            Request r = e.Request;
            mUICallOrientation = true;
            mOrientationAccomplished = false;
            // WaferOrientation catches exceptions from the sequence itself, so a failed
            // orientation still reaches one of the resets below.
            result = WaferOrientation();
            if (result.Failed)
            {
                mUICallOrientation = false;
                Log.WriteIfEnabled(LogCategory.Error, Name, "CenteringAndOrientation,error code:{0} ---<<<", result.ErrorCode);
                response = new Response(e.Request, ResponseCode.Failed, result.ErrorCode);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);

            }
            else
            {
                mUICallOrientation = false;
                response = new Response(e.Request, ResponseCode.Succeeded, string.Empty);
                ServiceLocator<INotificationClientService, NotificationClientService>.Service.PostResponse(response);
                Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "CenteringAndOrientation ---<<<");
            }
        }
        #endregion

        #region Public Command
        /// <summary>
        /// Hands PrepareUnload to EnqueueCommand under the name "PrepareUnload" and returns the
        /// resulting proxy, while the public methods below run on the calling thread and return
        /// finished results.
        /// </summary>
        public ICommandProxy PrepareUnloadProxy()
        {
            return EnqueueCommand(() => PrepareUnload(), "PrepareUnload");
        }
        #endregion

        #region Execute Command
        /// <summary>
        /// Refreshes the wafer sensors and publishes the wafer location on IM. A failure or
        /// exception becomes alarm 16006 and a result whose error text is that alarm's message
        /// followed by the original error code.
        /// </summary>
        public ICommandResult CheckWafer()
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "CheckWafer --->>>");
            ICommandResult result = CommandResults.Succeeded;
            try
            {
                SetModuleState(CustomModuleState.Executing);
                Stopwatch sw = new Stopwatch();
                sw.Start();
                if (mRealAction)
                {
                    if (mIsIM)
                    {
                        result = CheckWaferIM();
                    }
                    else if (mIsSS)
                    {
                        result = CheckWaferSS();
                    }

                }
                sw.Stop();
                // Elapsed time is logged in milliseconds for every run, including runs where
                // mRealAction skipped all hardware.
                Log.WriteIfEnabled(LogCategory.Perf, Name, string.Format("{0}ms -- CheckWafer Execute Time", sw.Elapsed.TotalMilliseconds.ToString()));
                SetModuleState(CustomModuleState.Idle);
            }
            catch (Exception ex)
            {
                Log.WriteIfEnabled(LogCategory.Error, Name, "CheckWafer Failed:{0} ---<<<", ex.Message);
                SetModuleState(CustomModuleState.Idle);
                result = CommandResults.Failed(ex.Message);
            }
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "CheckWafer ---<<<");
            if (result.Failed)
            {
                string errorMessage = "";
                TALTALOR.Common.ErrorHandling.ExceptionInfo.SendAlarmToHost(16006);
                errorMessage = Common.ErrorHandling.ExceptionInfo.GetExceptionMsg(16006) + result.ErrorCode;
                result = CommandResults.Failed(errorMessage);
            }
            return result;
        }

        /// <summary>
        /// Prepare-load wrapper: clears mOrientationAccomplished, announces WaferLoadStarted, runs
        /// PrepareLoadIM or PrepareLoadSS, then announces WaferLoadCompleted. On failure it instead
        /// raises alarm 16016 and WaferLoadFailed with the combined message. The module goes back
        /// to Idle after the alarm and event, outside the try.
        /// </summary>
        public ICommandResult PrepareLoad()
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "PrepareLoad --->>>");
            ICommandResult result = CommandResults.Succeeded;
            try
            {
                SetModuleState(CustomModuleState.Executing);

                mOrientationAccomplished = false;
                TriggerEventToHost(EventType.WaferLoadStart);     

                Stopwatch sw = new Stopwatch();
                sw.Start();
                if (mRealAction)
                {
                    if (mIsIM)
                    {
                        result = PrepareLoadIM();
                    }
                    else if (mIsSS)
                    {
                        result = PrepareLoadSS();
                    }

                }
                sw.Stop();
                Log.WriteIfEnabled(LogCategory.Perf, Name, string.Format("{0}ms -- PrepareLoad Execute Time", sw.Elapsed.TotalMilliseconds.ToString()));
            }
            catch (Exception ex)
            {
                Log.WriteIfEnabled(LogCategory.Error, Name, "PrepareLoad Failed:{0} ---<<<", ex.Message);
                result = CommandResults.Failed(ex.Message);
            }
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "PrepareLoad ---<<<");
            if (result.Failed)
            {
                string errorMessage = "";
                TALTALOR.Common.ErrorHandling.ExceptionInfo.SendAlarmToHost(16016);
                errorMessage = Common.ErrorHandling.ExceptionInfo.GetExceptionMsg(16016) + result.ErrorCode;
                result = CommandResults.Failed(errorMessage);
                TriggerEventToHost(EventType.WaferLoadFailed, errorMessage);
            }
            else
                TriggerEventToHost(EventType.WaferLoadComplete);
            SetModuleState(CustomModuleState.Idle);
            return result;
        }
        /// <summary>
        /// Runs LoadIM or LoadSS and stores the outcome in mOrientationAccomplished, so a following
        /// IM WaferOrientation returns at once. An exception raises WaferLoadFailed; a failed
        /// result returned normally raises only alarm 16017.
        /// </summary>
        public ICommandResult Load()
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "Load --->>>");
            ICommandResult result = CommandResults.Succeeded;
           
            try
            {             
                SetModuleState(CustomModuleState.Executing);
                // Must be cleared before LoadIM, whose CenteringAndOrientationIM returns
                // immediately while this flag is true.
                mOrientationAccomplished = false;
                Stopwatch sw = new Stopwatch();
                sw.Start();
                if (mRealAction)
                {
                    if (mIsIM)
                    {
                        result = LoadIM();
                    }
                    else if (mIsSS)
                    {
                        result = LoadSS();
                    }

                }
                mOrientationAccomplished = result.Succeeded;
                // On success, except on FLEX, the stage's zero-Rz reading is copied into the
                // published orientation value. With mRealAction false the result is still
                // Succeeded, so the flag is set and the value copied even though nothing moved.
                if (!(mMachineSeries == MachineSeries.FLEX) && result.Succeeded)
                    mWaferStage.mZeroRzOrientation.Value = mWaferStage.mWSSensorZeroRz;
                sw.Stop();

                Log.WriteIfEnabled(LogCategory.Perf, Name, string.Format("{0}ms -- Load Execute Time", sw.Elapsed.TotalMilliseconds.ToString()));
                SetModuleState(CustomModuleState.Idle);
            }
            catch (Exception ex)
            {
                Log.WriteIfEnabled(LogCategory.Error, Name, "Load Failed:{0} ---<<<", ex.Message);
                SetModuleState(CustomModuleState.Idle);
                TriggerEventToHost(EventType.WaferLoadFailed, ex.Message);
                result = CommandResults.Failed(ex.Message);
            }
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "Load ---<<<");
            if (result.Failed)
            {
                string errorMessage = "";
                TALTALOR.Common.ErrorHandling.ExceptionInfo.SendAlarmToHost(16017);
                errorMessage = Common.ErrorHandling.ExceptionInfo.GetExceptionMsg(16017) + result.ErrorCode;
                result = CommandResults.Failed(errorMessage);
            }
            return result;
        }

        /// <summary>
        /// Same wrapper pattern for the prepare-unload step, with PrepareUnloadStart and
        /// PrepareUnloadComplete events, and alarm 16018 with WaferUnloadFailed on failure.
        /// </summary>
        public ICommandResult PrepareUnload()
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "PrepareUnload --->>>");
            ICommandResult result = CommandResults.Succeeded;

            try
            {
                SetModuleState(CustomModuleState.Executing);

                mOrientationAccomplished = false;
                TriggerEventToHost(EventType.PrepareUnloadStart);

                Stopwatch sw = new Stopwatch();
                sw.Start();
                if (mRealAction)
                {
                    if (mIsIM)
                    {
                        result = PrepareUnloadIM();
                    }
                    else if (mIsSS)
                    {
                        result = PrepareUnloadSS();
                    }

                }
                sw.Stop();
                Log.WriteIfEnabled(LogCategory.Perf, Name, string.Format("{0}ms -- PrepareUnload Execute Time", sw.Elapsed.TotalMilliseconds.ToString()));
            }
            catch (Exception ex)
            {
                Log.WriteIfEnabled(LogCategory.Error, Name, "PrepareUnload Failed:{0} ---<<<", ex.Message);
                result = CommandResults.Failed(ex.Message);
            }
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "PrepareUnload ---<<<");
            if (result.Failed)
            {
                string errorMessage = "";
                TALTALOR.Common.ErrorHandling.ExceptionInfo.SendAlarmToHost(16018);//wafer unload failed
                errorMessage = Common.ErrorHandling.ExceptionInfo.GetExceptionMsg(16018) + result.ErrorCode;
                result = CommandResults.Failed(errorMessage);
                TriggerEventToHost(EventType.WaferUnloadFailed, errorMessage);
            }
            else
                TriggerEventToHost(EventType.PrepareUnloadComplete);
            SetModuleState(CustomModuleState.Idle);
            return result;
        }

        /// <summary>
        /// On IM the finishing step opens the gripper only in manual mode; in automatic mode the IM
        /// branch does nothing and succeeds. On SS it completes the handshake started by
        /// PrepareUnloadSS. Failure raises alarm 16019 and WaferUnloadFailed.
        /// </summary>
        public ICommandResult Unload()
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "Unload --->>>");
            ICommandResult result = CommandResults.Succeeded;

            try
            {
                SetModuleState(CustomModuleState.Executing);

                mOrientationAccomplished = false;
                TriggerEventToHost(EventType.WaferUnloadStart);

                Stopwatch sw = new Stopwatch();
                sw.Start();
                if (mRealAction)
                {
                    if (mIsIM)
                    {
                        if (mIsManual)
                            result = UnloadIM();
                    }
                    else if (mIsSS)
                    {
                        result = UnloadSS();
                    }

                }
                sw.Stop();
                Log.WriteIfEnabled(LogCategory.Perf, Name, string.Format("{0}ms -- Unload Execute Time", sw.Elapsed.TotalMilliseconds.ToString()));
            }
            catch (Exception ex)
            {
                Log.WriteIfEnabled(LogCategory.Error, Name, "Unload Failed:{0} ---<<<", ex.Message);
                result = CommandResults.Failed(ex.Message);
            }
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "Unload ---<<<");
            if (result.Failed)
            {
                string errorMessage = "";
                TALTALOR.Common.ErrorHandling.ExceptionInfo.SendAlarmToHost(16019);//wafer unload failed
                errorMessage = Common.ErrorHandling.ExceptionInfo.GetExceptionMsg(16019) + result.ErrorCode;
                result = CommandResults.Failed(errorMessage);
                TriggerEventToHost(EventType.WaferUnloadFailed, errorMessage);
            }
            else
                TriggerEventToHost(EventType.WaferUnloadComplete);
            SetModuleState(CustomModuleState.Idle);
            return result;
        }

        /// <summary>
        /// Lifts a wafer that is on the stage off the chuck and loads it back: CycleRunIM then
        /// LoadIM on IM, CycleRunSS then LoadSS on SS. The load half is skipped if the first half
        /// fails. No alarm is raised, and an exception returns its message directly without the
        /// closing log line.
        /// </summary>
        public ICommandResult CycleRunExchange()
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "CycleRunExchange --->>>");
            ICommandResult result = CommandResults.Succeeded;

            try
            {
                mOrientationAccomplished = false;
                SetModuleState(CustomModuleState.Executing);
                Stopwatch sw = new Stopwatch();
                sw.Start();
                if (mRealAction)
                {
                    if (mIsIM)
                    {
                        result = CycleRunIM();
                        if (result.Succeeded)
                            result = LoadIM();
                    }
                    else if (mIsSS)
                    {
                        result = CycleRunSS();
                        if (result.Succeeded)
                            result = LoadSS();
                    }

                }
                sw.Stop();
                // Set only after both halves, so a failure in either leaves the IM orientation to
                // run again next time.
                mOrientationAccomplished = result.Succeeded;
                Log.WriteIfEnabled(LogCategory.Perf, Name, string.Format("{0}ms -- CycleRunExchange Total Execute Time", sw.Elapsed.TotalMilliseconds.ToString()));
                SetModuleState(CustomModuleState.Idle);
            }
            catch (Exception ex)
            {
                Log.WriteIfEnabled(LogCategory.Error, Name, "CycleRunExchange Failed:{0} ---<<<", ex.Message);
                SetModuleState(CustomModuleState.Idle);
                return CommandResults.Failed(ex.Message);
            }
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "CycleRunExchange ---<<<");
            return result;
        }

        /// <summary>
        /// Runs only centering and orientation. On IM nothing happens while
        /// mOrientationAccomplished is true, and this method does not clear the flag itself.
        /// Failure raises alarm 16030.
        /// </summary>
        public ICommandResult WaferOrientation()
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "WaferOrientation --->>>");
            ICommandResult result = CommandResults.Succeeded;

            try
            {
                SetModuleState(CustomModuleState.Executing);
                Stopwatch sw = new Stopwatch();
                sw.Start();
                if (mRealAction)
                {
                    if (mIsIM)
                    {
                        result = CenteringAndOrientationIM();
                    }
                    else if (mIsSS)
                    {
                        result = CenteringAndOrientationSS();
                    }

                }
                sw.Stop();
                Log.WriteIfEnabled(LogCategory.Perf, Name, $"{sw.Elapsed.TotalMilliseconds.ToString()}ms -- WaferOrientation Execute Time");
                SetModuleState(CustomModuleState.Idle);
            }
            catch (Exception ex)
            {
                Log.WriteIfEnabled(LogCategory.Error, Name, "WaferOrientation Failed:{0} ---<<<", ex.Message);
                SetModuleState(CustomModuleState.Idle);
                result = CommandResults.Failed(ex.Message);
            }
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "CenteringAndOrientation ---<<<");
            if (result.Failed)
            {
                string errorMessage = "";
                TALTALOR.Common.ErrorHandling.ExceptionInfo.SendAlarmToHost(16030);//wafer Orientation failed
                errorMessage =  Common.ErrorHandling.ExceptionInfo.GetExceptionMsg(16030) + result.ErrorCode;
                result = CommandResults.Failed(errorMessage);
            }
            return result;
        }
        #endregion
        #region Command						
        #region IM
        /// <summary>
        /// Reads the wafer status without moving the stage and publishes it through
        /// SaveAndSendWaferStatus.
        /// </summary>
        private ICommandResult CheckWaferIM()
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "CheckWaferIM --->>>");

            ICommandResult result = CommandResults.Succeeded;
            try
            {
                result = mWaferStage.GetWaferStatusWithoutMove().WaitForCompletion();
                // Publishes even when the status read failed, using whatever snapshot mWaferStage
                // currently holds.
                SaveAndSendWaferStatus(mWaferStage.mWaferStageStatus);
            }
            catch (Exception ex)
            {
                ErrorMsg(ex);
                result = CommandResults.Failed(ex.Message);
            }

            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "CheckWaferIM ---<<<");

            return result;
        }
        private ICommandResult CheckWaferSS()
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "CheckWaferSS --->>>");
            ICommandResult result = CommandResults.Succeeded;

            try
            {
               
            }
            catch (Exception ex)
            {
                ErrorMsg(ex);
                result = CommandResults.Failed(ex.Message);
            }

            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "CheckWaferSS ---<<<");

            return result;
        }
        /// <summary>
        /// Readies the IM stage to take a wafer from the robot. After confirming no wafer is on the
        /// stage, it moves R, RZ and Z (to z_down_pos) in one Move2Point, closes the gripper and
        /// restores the normal TargradZ. LoadIM later requires the gripper closed, so this step has
        /// to come first.
        /// </summary>
        private ICommandResult PrepareLoadIM()
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "PrepareLoadIM --->>>");
            ICommandResult result = CommandResults.Succeeded;
            string StrError = null;
            try
            {
                WaferStageStatus vStatus = new WaferStageStatus();

                // Positions are parsed from the ECS.WS/SWAP_wafer branch on each call; a missing
                // or non-numeric entry throws, and the catch turns that into a failed result.
                var configBranch = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetBranch("ECS.WS");
                double rPos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("swap_r_pos").Value);
                double rzPos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("swap_rz_pos").Value);
                double zDownPos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("z_down_pos").Value);


                if (mCheck)
                {
                    // gripper_cmd is written false before the status read. Neither result is
                    // tested, so a failed read leaves the previous snapshot in mWaferStageStatus.
                    result = mWaferStage.WriteVariable(WSVariableType.gripper_cmd, false).WaitForCompletion();
                    result = mWaferStage.GetWaferExchangeStatus(ExchangeStatus.Load).WaitForCompletion();
                    vStatus = mWaferStage.mWaferStageStatus;
                    if (vStatus.WaferOnStage)
                    {
                        StrError += "Message:PrepareLoad Cannot Execute with a wafer on the stage.\n";
                        StrError += "Message:Please check the wafer on the stage.\n";
                        Log.WriteIfEnabled(LogCategory.Error, Name, StrError);
                        result = CommandResults.Failed(StrError);
                        return result;
                    }
                }
                int axisType = 3;
                // Both axis arguments of every TargradZ write in this class get the same axisType
                // value.
                result = mWaferStage.WriteVariable(WSVariableType.TargradZ, mTargradZHigh, axisType, axisType).WaitForCompletion();

                List<MotionParam> motionParams = new List<MotionParam>(3)
                {
                    new MotionParam(){Ax= Axis.R,Pos=rPos},
                    new MotionParam(){Ax= Axis.RZ,Pos=rzPos},
                    new MotionParam(){Ax= Axis.Z,Pos=zDownPos},
                };
                result = mWaferStage.Move2Point(motionParams).WaitForCompletion();
                // Early returns from here skip the final TargradZ write, so after a failed move or
                // gripper close the high value stays in effect.
                if (result.Failed)
                    return result;
                result = mWaferStage.GripperClose().WaitForCompletion();
                if (result.Failed)
                    return result;
                result = mWaferStage.WriteVariable(WSVariableType.TargradZ, mTargradZNormal, axisType, axisType).WaitForCompletion();


            }
            catch (Exception ex)
            {
                ErrorMsg(ex);
                result = CommandResults.Failed(ex.Message);
            }
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "PrepareLoadIM ---<<<");
            return result;
        }

        /// <summary>
        /// SS prepare-load: after the same no-wafer check it moves to the swap position, turns
        /// vacuum on and starts the exchange handshake with StatusCheckPreExchange. PrepareLoad
        /// therefore succeeds only once the controller reports Swapping. Each step runs only while
        /// result is still successful, so the first failure is returned and later steps are
        /// skipped.
        /// </summary>
        private ICommandResult PrepareLoadSS()
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "PrepareLoadSS --->>>");
            ICommandResult result = CommandResults.Succeeded;
            string StrError = null;
            try
            {
                WaferStageStatus vStatus = new WaferStageStatus();

                var configBranch = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetBranch("ECS.WS");
                double r_pos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("swap_r_pos").Value);
                double x_pos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("swap_x_pos").Value);
                double rz_pos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("swap_rz_pos").Value);
                double z_down_pos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("z_down_pos").Value);

                // Stride settings matter only on FLEX; they fall back to false and 0 when absent.
                bool enableStride = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<bool>("ECS.WS.SWAP_wafer.FDEnableZStrideMoveInWaferExchange", false);
                double strideLowerPosition = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.WS.SWAP_wafer.FDZStrideMoveLowerPosition", 0);
                double strideUpperPosition = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.WS.SWAP_wafer.FDZStrideMoveUpperPosition", 0);
                if (mCheck)
                {
                    result = mWaferStage.WriteVariable(WSVariableType.gripper_cmd, false).WaitForCompletion();
                    if (result.Succeeded)
                        result = mWaferStage.GetWaferExchangeStatus(ExchangeStatus.Load).WaitForCompletion();
                    if (result.Succeeded)
                        vStatus = mWaferStage.mWaferStageStatus;//refresh the vStatus      
                    // If the gripper write or status read failed, vStatus is still the fresh
                    // default WaferStageStatus and the later steps are skipped because result has
                    // failed.
                    if (vStatus.WaferOnStage)
                    {
                        StrError += "Message:PrepareLoad Cannot Execute with a wafer on the stage.\n";
                        StrError += "Message:Please check the wafer on the stage.\n";
                        Log.WriteIfEnabled(LogCategory.Error, Name, StrError);
                        result = CommandResults.Failed(StrError);
                        return result;
                    }
                }
                int axisType = 3;
                if (result.Succeeded)
                    result = mWaferStage.WriteVariable(WSVariableType.TargradZ, mTargradZHigh, axisType, axisType).WaitForCompletion();
                List<MotionParam> motionParams = new List<MotionParam>(3);
                // Non-FLEX moves R, RZ and Z together. FLEX adds X. With stride enabled, FLEX
                // splits the Z travel into three calls: X, R and RZ with Z to the lower stride
                // position, then Z alone to the upper stride position, then Z alone to z_down_pos.
                // Without stride, FLEX moves X, R, RZ and Z down in one call.
                if (!(mMachineSeries == MachineSeries.FLEX))
                {
                    motionParams = new List<MotionParam>(3)
                {
                    new MotionParam(){Ax = Axis.R,Pos=r_pos},
                    new MotionParam(){Ax = Axis.RZ,Pos = rz_pos },
                    new MotionParam(){Ax = Axis.Z, Pos = z_down_pos},
                    };
                }
                else
                {
                    MotionParam strideLower = new MotionParam() { Ax = Axis.Z, Pos = strideLowerPosition };
                    MotionParam strideUpper = new MotionParam() { Ax = Axis.Z, Pos = strideUpperPosition };
                    MotionParam zDown = new MotionParam() { Ax = Axis.Z, Pos = z_down_pos };

                    motionParams = new List<MotionParam>(4)
                {
                    new MotionParam(){Ax = Axis.X, Pos = x_pos},
                    new MotionParam(){Ax = Axis.R,Pos=r_pos},
                    new MotionParam(){Ax = Axis.RZ,Pos = rz_pos },

                    };

                    if (enableStride)
                    {
                        motionParams.Add(strideLower);
                        if (result.Succeeded)
                            result = mWaferStage.Move2Point(motionParams).WaitForCompletion();
                        motionParams = new List<MotionParam>() { strideUpper };
                        if (result.Succeeded)
                            result = mWaferStage.Move2Point(motionParams).WaitForCompletion();
                        motionParams = new List<MotionParam>() { zDown };
                    }
                    else
                    {
                        motionParams.Add(zDown);
                    }

                }
                if (result.Succeeded)
                    result = mWaferStage.Move2Point(motionParams).WaitForCompletion();
                if (result.Succeeded)
                    result = mWaferStage.WriteVariable(WSVariableType.TargradZ, mTargradZNormal, axisType, axisType).WaitForCompletion();
                // Vacuum is commanded on here, before the handshake; the IM path turns vacuum on
                // only inside LoadIM.
                if (result.Succeeded)
                    result = mWaferStage.WriteVariable(WSVariableType.vacuum_cmd, true).WaitForCompletion();
                if (result.Succeeded)
                    result = StatusCheckPreExchange();

            }
            catch (Exception ex)
            {
                ErrorMsg(ex);
                result = CommandResults.Failed(ex.Message);
            }
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "PrepareLoadSS ---<<<");
            return result;
        }
        /// <summary>
        /// Finishes an IM load. The wafer must be on the closed gripper with nothing on the stage
        /// or the top pin. The stage moves to z_load_pos, vacuum goes on, and after a 500 ms pause
        /// Z moves to ZOrientationPos; the wafer must then read as on the stage, with one repeat of
        /// the Z move and check allowed. Centering and orientation follow.
        /// </summary>
        private ICommandResult LoadIM()
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "LoadIM --->>>");
            ICommandResult result = CommandResults.Succeeded;
            string StrError = null;
            Stopwatch swForCycleRunOnly = new Stopwatch();
            try
            {
                swForCycleRunOnly.Start();
                WaferStageStatus vStatus = new WaferStageStatus();

                var configBranch = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetBranch("ECS.WS");
                double RPos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("swap_r_pos").Value);
                double RZPos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("swap_rz_pos").Value);
                // ZOrientationPos falls back to -8 when the parameter is missing.
                double ZOrientationPos = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.WS.ZOrientationPos", -8);
                double z_load_up_pos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("z_load_up_pos").Value);
                double z_load_pos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("z_load_pos").Value);
                if (mCheck)
                {
                    result = mWaferStage.GetWaferStatusWithoutMove().WaitForCompletion();
                    vStatus = mWaferStage.mWaferStageStatus;
                    if (!vStatus.GripperClose)
                    {
                        StrError += "Message:The wafer is not on the gripper.\n";
                        StrError += "Message:Please check the Wafer on the gripper.\n";
                        result = CommandResults.Failed(StrError);
                        return result;
                    }
                    if (vStatus.WaferOnStage)
                    {
                        StrError += "Message:Load Cannot Execute with a wafer on the stage.\n";
                        StrError += "Message:Please check the wafer on the stage.\n";
                        result = CommandResults.Failed(StrError);
                        return result;
                    }
                    if (vStatus.WaferUnLoadPosExist)
                    {
                        StrError += "Message:Load Cannot Execute with a wafer on the top pin.\n";
                        StrError += "Message:Please check the wafer on the top pin.\n";
                        result = CommandResults.Failed(StrError);
                        return result;
                    }
                }
                int axisType = 3;
                result = mWaferStage.WriteVariable(WSVariableType.TargradZ, mTargradZHigh, axisType, axisType).WaitForCompletion();

                List<MotionParam> motionParams = new List<MotionParam>(3)
                 {
                    new MotionParam(){Ax = Axis.R, Pos = RPos},
                    new MotionParam(){Ax = Axis.RZ,Pos=RZPos },

                    new MotionParam(){Ax = Axis.Z,Pos =z_load_pos},
                };

                result = mWaferStage.Move2Point(motionParams).WaitForCompletion();
                if (result.Failed)
                    return result;

                result = mWaferStage.WriteVariable(WSVariableType.vacuum_cmd, true).WaitForCompletion();
                if (result.Failed)
                    return result;
                // The pause between commanding vacuum and moving Z is a fixed 500 ms, not a
                // configured value.
                System.Threading.Thread.Sleep(500);
                result = mWaferStage.AxisMovePosition(Axis.Z, ZOrientationPos).WaitForCompletion();
                if (result.Failed)
                    return result;

                if (mCheck)
                {
                    result = mWaferStage.GetWaferExchangeStatus(ExchangeStatus.Load).WaitForCompletion();
                    vStatus = mWaferStage.mWaferStageStatus;
                    // The second attempt repeats the same Z move and status read once; if the
                    // wafer is still not seen on the stage, the load fails.
                    if (!vStatus.WaferOnStage)
                    {
                        Log.WriteIfEnabled(LogCategory.Perf, Name, "AutoLoad:First adsorb failed --->>>");
                        result = mWaferStage.AxisMovePosition(Axis.Z, ZOrientationPos).WaitForCompletion();
                        result = mWaferStage.GetWaferExchangeStatus(ExchangeStatus.Load).WaitForCompletion();
                        vStatus = mWaferStage.mWaferStageStatus;
                        if (!vStatus.WaferOnStage)
                        {                           
                            StrError += "Message:The Vacuum can not turn off.\n";
                            StrError += "Message:Please check the vacuum state.\n";
                            result = CommandResults.Failed(StrError);
                            return result; 
                        }
                    }
                }
                swForCycleRunOnly.Stop();
                Log.WriteIfEnabled(LogCategory.Perf, Name, $"{swForCycleRunOnly.Elapsed.TotalMilliseconds.ToString()}ms -- CycleRunIM:load 1 PrepareLoad Execute Time");
                result = CenteringAndOrientationIM();
                // The TargradZ restore runs before the failure check, so it happens on both
                // outcomes; its own result is discarded.
                mWaferStage.WriteVariable(WSVariableType.TargradZ, mTargradZNormal, axisType, axisType).WaitForCompletion();
                if (result.Failed)
                    return result;

            }
            catch (Exception ex)
            {
                ErrorMsg(ex);
                result = CommandResults.Failed(ex.Message);
            }
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "LoadIM ---<<<");
            return result;
        }
        /// <summary>
        /// SS finishing step with no motion of its own. With mCheck it requires the wafer on the
        /// stage. It then installs the configured orientation and closes the handshake with
        /// StatusCheckAfterExchange, which waits for Swap_Standby, Swapping and SwappingError to
        /// all read 0.
        /// </summary>
        private ICommandResult LoadSS()
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "LoadSS --->>>");
            ICommandResult result = CommandResults.Succeeded;
            string StrError = null;
            try
            {
                WaferStageStatus vStatus = new WaferStageStatus();

                var configBranch = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetBranch("ECS.WS");
                double RPos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("swap_r_pos").Value);
                double RZPos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("swap_rz_pos").Value);
                double ZOptimumPos = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.WS.ZOptimumPosition", 0);
                double ZOrientationPos = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.WS.ZOrientationPos", -8);
                double z_load_up_pos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("z_load_up_pos").Value);
                double z_load_pos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("z_load_pos").Value);
                if (mCheck)
                {
                    if (result.Succeeded)
                        result = mWaferStage.GetWaferExchangeStatus(ExchangeStatus.Load).WaitForCompletion();
                    vStatus = mWaferStage.mWaferStageStatus;
                    if (!vStatus.WaferOnStage)
                    {
                        StrError += "Message:The Wafer is not on the stage.\n";
                        StrError += "Message:Please check the vacuum state.\n";
                        result = CommandResults.Failed(StrError);
                        return result;
                    }
                }

                if (result.Succeeded)
                    result = CenteringAndOrientationSS();

                if (result.Succeeded)
                    result = StatusCheckAfterExchange();

            }
            catch (Exception ex)
            {
                ErrorMsg(ex);
                result = CommandResults.Failed(ex.Message);
            }
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "LoadSS ---<<<");
            return result;
        }
        /// <summary>
        /// Moves an IM wafer from the chuck onto the gripper and lowers the stage. R and RZ go to
        /// the swap positions with Z at z_unload_up_pos; then vacuum off, gripper closed, and Z to
        /// z_unload_pos under focus tracking; then back to normal mode and Z to z_down_pos. With
        /// mCheck it confirms the wafer left the stage after the Z move and sits at the unload
        /// position at the end.
        /// </summary>
        private ICommandResult PrepareUnloadIM()
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "PrepareUnLoadIM --->>>");
            ICommandResult result = CommandResults.Succeeded;
            string StrError = null;
            try
            {
                WaferStageStatus vStatus = new WaferStageStatus();

                var configBranch = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetBranch("ECS.WS");
                double RPos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("swap_r_pos").Value);
                double RZPos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("swap_rz_pos").Value);
                double z_unload_up_pos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("z_unload_up_pos").Value);
                double z_unload_pos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("z_unload_pos").Value);
                double z_down_pos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("z_down_pos").Value);
                if (mCheck)
                {
                    result = mWaferStage.GetWaferStatusWithoutMove().WaitForCompletion();
                    vStatus = mWaferStage.mWaferStageStatus;
                    // The accepted start state is a wafer on the stage with the gripper open. It
                    // counts as already unloaded when there is no wafer on the stage, a wafer at
                    // the unload position, the gripper closed and Z within 0.1 of z_down_pos.
                    // Example: z_down_pos -20 and actual Z -20.05 differ by 0.05, so it returns
                    // success with no motion. Any other combination fails.
                    if (vStatus.WaferOnStage)
                    {
                        if (vStatus.GripperClose)
                        {
                            StrError += "Message:The state of gripper is close.\n";
                            StrError += "Message:Please check the Wafer on the gripper.\n";
                            result = CommandResults.Failed(StrError);
                            return result;
                        }

                    }
                    else
                    {
                        if (vStatus.WaferUnLoadPosExist && vStatus.GripperClose)
                        {
                            // mZActualPosition is used as last stored; this branch makes no
                            // AxisFeedBackPosition call first, as the SS version does.
                            if (Math.Abs((double)(mWaferStage.mZActualPosition.Value) - z_down_pos) < 0.1)
                            {
                                Log.WriteIfEnabled(LogCategory.Production, Name, "It is already in unload status!");
                                return result;
                            }
                            else
                            {
                                StrError += "Message:The status now can not execute unload.\n";
                                StrError += "Message:There is no wafer on the stage.\n";
                                result = CommandResults.Failed(StrError);
                                return result;
                            }
                        }
                        else
                        {
                            StrError += "Message:There is no wafer on the stage.\n";
                            StrError += "Message:Please check the Wafer location.\n";
                            result = CommandResults.Failed(StrError);
                            return result;
                        }

                    }
                }
                int axisType = 3;
                result = mWaferStage.WriteVariable(WSVariableType.TargradZ, mTargradZHigh, axisType, axisType).WaitForCompletion();
                List<MotionParam> motionParams = new List<MotionParam>(3)
                {
                    new MotionParam(){Ax = Axis.R,Pos = RPos},
                    new MotionParam(){Ax = Axis.RZ,Pos=RZPos},
                    new MotionParam(){Ax = Axis.Z, Pos =z_unload_up_pos},

                };
                result = mWaferStage.Move2Point(motionParams).WaitForCompletion();
                if (result.Failed)
                    return result;
                result = mWaferStage.WriteVariable(WSVariableType.vacuum_cmd, false).WaitForCompletion();
                if (result.Failed)
                    return result;
                result = mWaferStage.WriteVariable(WSVariableType.gripper_cmd, true).WaitForCompletion();
                // The gripper_cmd write result is overwritten by GripperClose, so only the latter
                // decides whether to continue.
                result = mWaferStage.GripperClose().WaitForCompletion();
                if (result.Failed)
                    return result;
                // Focus tracking is on only for the Z move to z_unload_pos. A return between here
                // and the Normal reset leaves the stage in focus-tracking mode.
                result = mWaferStage.SetMoveMode(MoveMode.FocusTracking).WaitForCompletion();
                result = mWaferStage.AxisMovePosition(Axis.Z, z_unload_pos).WaitForCompletion();
                if (result.Failed)
                    return result;
                if (mCheck)
                {
                    result = mWaferStage.GetWaferExchangeStatus(ExchangeStatus.PrepareUnload).WaitForCompletion();
                    vStatus = mWaferStage.mWaferStageStatus;
                    if (vStatus.WaferOnStage)
                    {
                        StrError += "Message:The wafer is still on stage.\n";
                        StrError += "Message:Please check the vacuum state.\n";
                        result = CommandResults.Failed(StrError);
                        return result;
                    }
                }
                result = mWaferStage.SetMoveMode(MoveMode.Normal).WaitForCompletion();
                result = mWaferStage.WriteVariable(WSVariableType.gripper_cmd, false).WaitForCompletion();
                result = mWaferStage.AxisMovePosition(Axis.Z, z_down_pos).WaitForCompletion();
                if (result.Failed)
                    return result;
                result = mWaferStage.WriteVariable(WSVariableType.TargradZ, mTargradZNormal, axisType, axisType).WaitForCompletion();
                if (mCheck)
                {
                    result = mWaferStage.GetWaferExchangeStatus(ExchangeStatus.Unload).WaitForCompletion();
                    vStatus = mWaferStage.mWaferStageStatus;

                    // The end check looks only at the unload-position sensor, not at the stage
                    // sensor.
                    if (!vStatus.WaferUnLoadPosExist)
                    {
                        StrError += "Message:The wafer is not on the gripper.\n";
                        StrError += "Message:Please check the state of wafer.\n";
                        result = CommandResults.Failed(StrError);
                        return result;
                    }
                }

            }
            catch (Exception ex)
            {
                ErrorMsg(ex);
                result = CommandResults.Failed(ex.Message);
            }
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "PrepareUnLoadIM ---<<<");
            return result;
        }

        /// <summary>
        /// SS prepare-unload. With a wafer on the stage it moves to the unload position, releases
        /// vacuum, waits according to chuck type, confirms the wafer is off the chuck and starts
        /// the exchange handshake. With no wafer on the stage it reads Z feedback and succeeds only
        /// when Z is within 0.1 of z_down_pos.
        /// </summary>
        private ICommandResult PrepareUnloadSS()
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "PrepareUnLoadSS --->>>");
            ICommandResult result = CommandResults.Succeeded;
            string strError = null;
            try
            {
                WaferStageStatus vStatus = new WaferStageStatus();

                var configBranch = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetBranch("ECS.WS");
                double swap_x_pos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("swap_x_pos").Value);
                double r_pos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("swap_r_pos").Value);
                double rz_pos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("swap_rz_pos").Value);
                double z_unload_up_pos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("z_unload_up_pos").Value);
                double z_unload_pos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("z_unload_pos").Value);
                double z_down_pos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("z_down_pos").Value);

                bool enableStride = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<bool>("ECS.WS.SWAP_wafer.FDEnableZStrideMoveInWaferExchange", false);
                double strideLowerPosition = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.WS.SWAP_wafer.FDZStrideMoveLowerPosition", 0);
                double strideUpperPosition = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<double>("ECS.WS.SWAP_wafer.FDZStrideMoveUpperPosition", 0);

                // Wait after vacuum release for a stressed chuck, in milliseconds; default 3000.
                int sleepTimeAfterVacuumClose = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<int>("ECS.WS.SWAP_wafer.SleepTimeAfterVacuumClose", 3000);
                
                if (mCheck)
                {
                    result = mWaferStage.GetWaferStatusWithoutMove().WaitForCompletion();
                    vStatus = mWaferStage.mWaferStageStatus;
                    if (!vStatus.WaferOnStage)
                    {
                        if (result.Succeeded)
                            result = mWaferStage.AxisFeedBackPosition(Axis.Z).WaitForCompletion();
                        if (Math.Abs((double)(mWaferStage.mZActualPosition.Value) - z_down_pos) < 0.1)
                        {
                            Log.WriteIfEnabled(LogCategory.Production, Name, "It is already in unload status!");
                            return result;
                        }
                        else
                        {
                            strError += "Message:The status now can not execute unload.\n";
                            strError += "Message:There is no wafer on the stage.\n";
                            result = CommandResults.Failed(strError);
                            return result;
                        }
                    }
                }
                int axisType = 3;
                if (result.Succeeded)
                    result = mWaferStage.WriteVariable(WSVariableType.TargradZ, mTargradZHigh, axisType, axisType).WaitForCompletion();
                List<MotionParam> motionParams = new List<MotionParam>(3);
                // Same layout as PrepareLoadSS but ending at z_unload_pos. Non-FLEX moves R, RZ
                // and Z together; FLEX adds X, and with stride enabled goes to the lower stride
                // position, then the upper one, then z_unload_pos in separate calls.
                if (!(mMachineSeries == MachineSeries.FLEX))
                {
                    motionParams = new List<MotionParam>(3)
                {
                    new MotionParam(){Ax = Axis.R,Pos=r_pos},
                    new MotionParam(){Ax = Axis.RZ,Pos=rz_pos},
                    new MotionParam(){Ax = Axis.Z, Pos =z_unload_pos },

                    };
                }
                else
                {
                    MotionParam strideUpper = new MotionParam() { Ax = Axis.Z, Pos = strideUpperPosition };
                    MotionParam strideLower = new MotionParam() { Ax = Axis.Z, Pos = strideLowerPosition };
                    MotionParam zUnloadPos = new MotionParam() { Ax = Axis.Z, Pos = z_unload_pos };

                    motionParams = new List<MotionParam>(4)
                {
                    new MotionParam(){Ax = Axis.X, Pos = swap_x_pos},
                    new MotionParam(){Ax = Axis.R,Pos=r_pos},
                    new MotionParam(){Ax = Axis.RZ,Pos=rz_pos},

                    };

                    if (enableStride)
                    {
                        motionParams.Add(strideLower);
                        if (result.Succeeded)
                            result = mWaferStage.Move2Point(motionParams).WaitForCompletion();
                        motionParams = new List<MotionParam>() { strideUpper };
                        if (result.Succeeded)
                            result = mWaferStage.Move2Point(motionParams).WaitForCompletion();
                        motionParams = new List<MotionParam>() { zUnloadPos };
                    }
                    else
                    {
                        motionParams.Add(zUnloadPos);
                    }                    
                }

                if (result.Succeeded)
                    result = mWaferStage.Move2Point(motionParams).WaitForCompletion();
                if (result.Succeeded)
                    result = mWaferStage.WriteVariable(WSVariableType.vacuum_cmd, false).WaitForCompletion();

                // Enum.Parse throws for a name that is not a ChuckType member; the catch then
                // fails the step. Stressed chucks get the configured wait and no gripper command.
                // Every other type sets gripper_cmd true and waits a fixed 500 ms. The sleeps run
                // whether or not the earlier steps succeeded.
                TALTALOR.Common.Base.ChuckType chuckType = (TALTALOR.Common.Base.ChuckType)Enum.Parse(typeof(TALTALOR.Common.Base.ChuckType), ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetParameterValue<string>("ECS.WS.ChuckType", "Normal"));
                if( chuckType == TALTALOR.Common.Base.ChuckType.Stressed)
                {
                    //stressed chuck, need wait for a while for close finished.
                    Log.WriteIfEnabled(LogCategory.DevCheckpoint, mSource, $"#### Chuck type is stress, wait for {sleepTimeAfterVacuumClose}ms after vacuum close. ####");
                    System.Threading.Thread.Sleep(sleepTimeAfterVacuumClose);
                }
                else
                {
                    if (result.Succeeded)
                        result = mWaferStage.WriteVariable(WSVariableType.gripper_cmd, true).WaitForCompletion();
                    System.Threading.Thread.Sleep(500);
                }

                if (mCheck)
                {
                    if (result.Succeeded)
                        result = mWaferStage.GetWaferExchangeStatus(ExchangeStatus.Unload_Check0).WaitForCompletion();
                    vStatus = mWaferStage.mWaferStageStatus;
                    if (vStatus.WaferOnStage)
                    {
                        strError += "Message:The wafer is still on stage.\n";
                        strError += "Message:Please check the vacuum state.\n";
                        result = CommandResults.Failed(strError);
                        return result;
                    }
                }

                // The gripper_cmd reset runs only for Normal, so a type that is neither Normal nor
                // Stressed keeps gripper_cmd true.
                if (result.Succeeded && chuckType == TALTALOR.Common.Base.ChuckType.Normal)
                    result = mWaferStage.WriteVariable(WSVariableType.gripper_cmd, false).WaitForCompletion();

                if (result.Succeeded)
                    result = mWaferStage.WriteVariable(WSVariableType.TargradZ, mTargradZNormal, axisType, axisType).WaitForCompletion();
                if (result.Succeeded)
                    result = StatusCheckPreExchange();

            }
            catch (Exception ex)
            {
                ErrorMsg(ex);
                result = CommandResults.Failed(ex.Message);
            }
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "PrepareUnLoadSS ---<<<");
            return result;
        }
        /// <summary>
        /// First half of an IM cycle run. It needs a wafer on the stage with the gripper open and
        /// lifts it off the chuck as PrepareUnloadIM does, but using z_load_up_pos and z_load_pos
        /// and without the final move to z_down_pos. With mCheck it ends by requiring the gripper
        /// closed and a wafer at the load position, leaving the wafer on the closed gripper as
        /// LoadIM requires.
        /// </summary>
        private ICommandResult CycleRunIM()
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "CycleRunIM --->>>");
            ICommandResult result = CommandResults.Succeeded;
            Stopwatch swForCycleRunOnly = new Stopwatch();
            swForCycleRunOnly.Start();
            string StrError = null;          
            try
            {
                WaferStageStatus vStatus = new WaferStageStatus();

                var configBranch = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetBranch("ECS.WS");
                double RPos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("swap_r_pos").Value);
                double RZPos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("swap_rz_pos").Value);
                double z_load_up_pos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("z_load_up_pos").Value);
                double z_load_pos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("z_load_pos").Value);
                if (mCheck)
                {
                    result = mWaferStage.GetWaferStatusWithoutMove().WaitForCompletion();
                    vStatus = mWaferStage.mWaferStageStatus;
                    // There is no already-done case here: no wafer on the stage always fails.
                    if (vStatus.WaferOnStage)
                    {
                        if (vStatus.GripperClose)
                        {
                            StrError += "Message:The state of gripper is close.\n";
                            StrError += "Message:Please check the Wafer on the gripper.\n";
                            result = CommandResults.Failed(StrError);
                            return result;
                        }
                    }
                    else
                    {
                        StrError += "Message:The status now can not execute Cycle-Run.\n";
                        StrError += "Message:There is no wafer on the stage.\n";
                        result = CommandResults.Failed(StrError);
                        return result;
                    }
                }
                int axisType = 3;
                result = mWaferStage.WriteVariable(WSVariableType.TargradZ, mTargradZHigh, axisType, axisType).WaitForCompletion();


                List<MotionParam> motionParams = new List<MotionParam>(3)
                {
                     new MotionParam(){Ax = Axis.R, Pos=RPos},
                     new MotionParam(){Ax = Axis.RZ,Pos=RZPos},
                     new MotionParam(){Ax = Axis.Z, Pos=z_load_up_pos},

                };
                result = mWaferStage.Move2Point(motionParams).WaitForCompletion();
                if (result.Failed)
                    return result;
                result = mWaferStage.WriteVariable(WSVariableType.vacuum_cmd, false).WaitForCompletion();
                if (result.Failed)
                    return result;
                result = mWaferStage.WriteVariable(WSVariableType.gripper_cmd, true).WaitForCompletion();
                result = mWaferStage.GripperClose().WaitForCompletion();
                if (result.Failed)
                    return result;
                result = mWaferStage.SetMoveMode(MoveMode.FocusTracking).WaitForCompletion();
                result = mWaferStage.AxisMovePosition(Axis.Z, z_load_pos).WaitForCompletion();
                if (result.Failed)
                    return result;
                if (mCheck)
                {
                    result = mWaferStage.GetWaferExchangeStatus(ExchangeStatus.PrepareUnload).WaitForCompletion();
                    vStatus = mWaferStage.mWaferStageStatus;
                    if (vStatus.WaferOnStage)
                    {
                        StrError += "Message:The Vacuum can not turn off.\n";
                        StrError += "Message:Please check the vacuum state.\n";
                        result = CommandResults.Failed(StrError);
                        return result;
                    }
                }
                result = mWaferStage.SetMoveMode(MoveMode.Normal).WaitForCompletion();
                result = mWaferStage.WriteVariable(WSVariableType.gripper_cmd, false).WaitForCompletion();
                result = mWaferStage.WriteVariable(WSVariableType.TargradZ, mTargradZNormal, axisType, axisType).WaitForCompletion();
                if (mCheck)
                {
                    result = mWaferStage.GetWaferExchangeStatus(ExchangeStatus.Unload).WaitForCompletion();
                    vStatus = mWaferStage.mWaferStageStatus;
                    if (!vStatus.GripperClose || !vStatus.WaferLoadPosExist)
                    {
                        StrError += "Message:The wafer is not on the gripper.\n";
                        StrError += "Message:Please check the state of wafer.\n";
                        result = CommandResults.Failed(StrError);
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorMsg(ex);
                result = CommandResults.Failed(ex.Message);
            }
            swForCycleRunOnly.Stop();
            Log.WriteIfEnabled(LogCategory.Perf, Name, $"{swForCycleRunOnly.Elapsed.TotalMilliseconds.ToString()}ms -- CycleRunIM: Unload Execute Time");
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "CycleRunIM ---<<<");
            return result;
        }
        /// <summary>
        /// First half of an SS cycle run. It moves to the unload position (adding X on FLEX, never
        /// with stride moves), releases vacuum, sets gripper_cmd true and waits 500 ms. With mCheck
        /// it requires the wafer off the stage before resetting gripper_cmd and TargradZ. It starts
        /// no handshake. With no wafer on the stage it succeeds only when Z is within 0.1 of
        /// z_down_pos.
        /// </summary>
        private ICommandResult CycleRunSS()
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "CycleRunSS --->>>");
            ICommandResult result = CommandResults.Succeeded;
            Stopwatch swForCycleRunOnly = new Stopwatch();
            swForCycleRunOnly.Start();
            string StrError = null;        
            try
            {
                WaferStageStatus vStatus = new WaferStageStatus();

                var configBranch = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetBranch("ECS.WS");
                double r_pos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("swap_r_pos").Value);
                double x_pos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("swap_x_pos").Value);
                double rz_pos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("swap_rz_pos").Value);
                double z_unload_up_pos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("z_unload_up_pos").Value);
                double z_unload_pos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("z_unload_pos").Value);
                double z_down_pos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("z_down_pos").Value);
                if (mCheck)
                {
                    result = mWaferStage.GetWaferExchangeStatus(ExchangeStatus.Load).WaitForCompletion();
                    vStatus = mWaferStage.mWaferStageStatus;
                    if (vStatus.WaferOnStage)
                    {

                    }
                    else
                    {
                        // Z feedback is refreshed before the comparison so mZActualPosition
                        // reflects the current axis position.
                        result = mWaferStage.AxisFeedBackPosition(Axis.Z).WaitForCompletion();
                        if (Math.Abs((double)(mWaferStage.mZActualPosition.Value) - z_down_pos) < 0.1)
                        {
                            Log.WriteIfEnabled(LogCategory.Production, Name, "It is already in unload status!");
                            return result;
                        }
                        else
                        {
                            StrError += "Message:The status now can not execute unload.\n";
                            StrError += "Message:There is no wafer on the stage.\n";
                            result = CommandResults.Failed(StrError);
                            return result;
                        }
                    }
                }
                int axisType = 3;
                result = mWaferStage.WriteVariable(WSVariableType.TargradZ, mTargradZHigh, axisType, axisType).WaitForCompletion();

                List<MotionParam> motionParams = new List<MotionParam>(3);
                if (mMachineSeries == MachineSeries.FLEX)
                {
                    motionParams = new List<MotionParam>(4)
                {
                     new MotionParam(){Ax = Axis.X, Pos = x_pos },
                     new MotionParam(){Ax = Axis.R, Pos = r_pos},
                     new MotionParam(){Ax = Axis.RZ,Pos = rz_pos },
                     new MotionParam(){Ax = Axis.Z,Pos = z_unload_pos},

                    };
                }
                else
                {

                    motionParams = new List<MotionParam>(3)
                {
                     new MotionParam(){Ax = Axis.R, Pos = r_pos},
                     new MotionParam(){Ax = Axis.RZ,Pos = rz_pos },
                     new MotionParam(){Ax = Axis.Z,Pos = z_unload_pos},
                    };
                }

                result = mWaferStage.Move2Point(motionParams).WaitForCompletion();
                if (result.Failed)
                    return result;
                result = mWaferStage.WriteVariable(WSVariableType.vacuum_cmd, false).WaitForCompletion();
                if (result.Failed)
                    return result;
                result = mWaferStage.WriteVariable(WSVariableType.gripper_cmd, true).WaitForCompletion();
                System.Threading.Thread.Sleep(500);

                if (mCheck)
                {
                    result = mWaferStage.GetWaferExchangeStatus(ExchangeStatus.Load).WaitForCompletion();
                    vStatus = mWaferStage.mWaferStageStatus;
                    if (vStatus.WaferOnStage)
                    {
                        StrError += "Message:The Vacuum can not turn off.\n";
                        StrError += "Message:Please check the vacuum state.\n";
                        result = CommandResults.Failed(StrError);
                        return result;
                    }
                }

                result = mWaferStage.WriteVariable(WSVariableType.gripper_cmd, false).WaitForCompletion();
                result = mWaferStage.WriteVariable(WSVariableType.TargradZ, mTargradZNormal, axisType, axisType).WaitForCompletion();
            }
            catch (Exception ex)
            {
                ErrorMsg(ex);
                result = CommandResults.Failed(ex.Message);
            }
            swForCycleRunOnly.Stop();
            Log.WriteIfEnabled(LogCategory.Perf, Name, $"{swForCycleRunOnly.Elapsed.TotalMilliseconds.ToString()}ms -- CycleRunSS: Unload Execute Time");
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "CycleRunSS ---<<<");
            return result;
        }

        /// <summary>
        /// Final IM unload step, run by Unload only in manual mode. With mCheck the top pin must be
        /// free of any wafer, then the gripper opens.
        /// </summary>
        private ICommandResult UnloadIM()
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "UnLoadIM --->>>");
            ICommandResult result = CommandResults.Succeeded;
            string StrError = null;
            try
            {
                WaferStageStatus vStatus = new WaferStageStatus();
                if (mCheck)
                {
                    result = mWaferStage.GetWaferExchangeStatus(ExchangeStatus.Unload).WaitForCompletion();
                    vStatus = mWaferStage.mWaferStageStatus;
                    if (vStatus.WaferUnLoadPosExist)
                    {
                        StrError += "Message:Unload Cannot Execute with a wafer on the top pin.\n";
                        StrError += "Message:Please check the wafer on the top pin.\n";
                        result = CommandResults.Failed(StrError);
                        return result;
                    }
                }
                result = mWaferStage.GripperOpen().WaitForCompletion();
                if (result.Failed)
                    return result;
            }
            catch (Exception ex)
            {
                ErrorMsg(ex);
                result = CommandResults.Failed(ex.Message);
            }
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "UnLoadIM ---<<<");
            return result;
        }
        /// <summary>
        /// The SS finishing step is only the closing handshake: Swap_Standby must read 1 and is
        /// written 0, and all three swap variables must then read 0.
        /// </summary>
        private ICommandResult UnloadSS()
        {
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "UnLoadSS --->>>");
            ICommandResult result = CommandResults.Succeeded;
            result = StatusCheckAfterExchange();
            Log.WriteIfEnabled(LogCategory.DevCheckpoint, Name, "UnLoadSS ---<<<");
            return result;
        }

        /// <summary>
        /// Centers and orients the wafer on an IM stage with up to 20 retries, then opens the
        /// gripper on success or sets the COWError alarm on failure. It returns success at once
        /// while mOrientationAccomplished is true.
        /// </summary>
        private ICommandResult CenteringAndOrientationIM()
        {
            ICommandResult result = CommandResults.Succeeded;
            Stopwatch swForCycleRunOnly = new Stopwatch();
            Stopwatch swForCycleRunOnly2 = new Stopwatch();
            if (mOrientationAccomplished)
                return CommandResults.Succeeded;
            swForCycleRunOnly.Start();
            var configBranch = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetBranch("ECS.WS");
            double rPos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("swap_r_pos").Value);
            double rzPos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("swap_rz_pos").Value);
            double zLoadUpPos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("z_load_up_pos").Value);
            double zLoadPos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("z_load_pos").Value);
            // These parse with no fallback and outside any try in this method, so a missing entry
            // throws to the caller's catch in LoadIM or WaferOrientation.
            double zOrientationPos = double.Parse(configBranch.GetParameter("ZOrientationPos").Value);
            double rzNotchToZeroOffset = double.Parse(configBranch.GetParameter("RzNotchToZeroOffset").Value);
            int turnOffVentSleepTimeOrientation = int.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("VentOrientationTurnOffTime").Value);
            int turnOffVentSleepTimeUnload = int.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("VentUnloadTurnOffTime").Value);
            bool enableOrientationWaferExchange = bool.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("EnableOrientationWaferExchange").Value);

            // The stage's vent turn-off time is the orientation value while this method runs and
            // is switched to the unload value at the end, on both outcomes.
            mWaferStage.mTurnOffVentSleepTime = turnOffVentSleepTimeOrientation;
            List<MotionParam> motionParams = new List<MotionParam>(3)
                {
                    new MotionParam(){Ax = Axis.R, Pos= rPos},
                    new MotionParam(){Ax = Axis.RZ,Pos = rzPos},
                    new MotionParam() { Ax = Axis.Z, Pos = zLoadUpPos},

                };
            // Only the CenteringAndOrientation result reaches the retry logic; the move and
            // notch_offset write results are overwritten.
            result = mWaferStage.Move2Point(motionParams).WaitForCompletion();
            result = mWaferStage.WriteVariable(WSVariableType.notch_offset, rzNotchToZeroOffset).WaitForCompletion();
            result = mWaferStage.CenteringAndOrientation().WaitForCompletion();
            swForCycleRunOnly.Stop();
            Log.WriteIfEnabled(LogCategory.Perf, base.Name, $"{swForCycleRunOnly.Elapsed.TotalMilliseconds.ToString()}ms -- CycleRunIM:load 2 First Centering And Orientation Execute Time");
            // A retry runs while either condition holds. First: the absolute value of
            // mWSSensorZeroRz lies strictly between 1 and 359, orientation exchange is enabled,
            // and the call is not from the UI. Second: the last result failed with an error code
            // containing "0x82". Example: a reading of 5 retries, while 0.4 or 359.5 stops. A
            // failure with any other code stops and leads to the alarm. After 20 RetryOrientation
            // calls the last result stands.
            for (int i = 0;i < 20 ; i++ )
            {
                if (!(!((Math.Abs(mWaferStage.mWSSensorZeroRz) > 1 && Math.Abs(mWaferStage.mWSSensorZeroRz) < 359) & enableOrientationWaferExchange) || mUICallOrientation) || (result.Failed && result.ErrorCode.Contains("0x82")))
                {
                    result = RetryOrientation();
                }
                else
                {
                    break;
                }                    
            }
            swForCycleRunOnly2.Start();
            if (result.Succeeded)             
                result = mWaferStage.GripperOpen().WaitForCompletion();
            else
                TALTALOR.Common.ErrorHandling.ExceptionInfo.AlarmSet("COWError", true);
            mWaferStage.mTurnOffVentSleepTime = turnOffVentSleepTimeUnload;
            swForCycleRunOnly2.Stop();
            Log.WriteIfEnabled(LogCategory.Perf, base.Name, $"{swForCycleRunOnly2.Elapsed.TotalMilliseconds.ToString()}ms -- CycleRunIM:load 5 Gripper Open Execute Time");
            return result;
        }
        /// <summary>
        /// One more orientation attempt: vacuum off, gripper_cmd true and gripper closed, Z to
        /// z_load_pos under focus tracking, normal mode, gripper_cmd false, RZ to 0, vacuum on, Z
        /// to ZOrientationPos, then CenteringAndOrientation again. Each step runs only if all
        /// earlier ones succeeded, so the first failure is returned.
        /// </summary>
        private ICommandResult RetryOrientation()
        {
            ICommandResult result = CommandResults.Succeeded;
            Stopwatch swForCycleRunOnly = new Stopwatch();
            Stopwatch swForCycleRunOnly2 = new Stopwatch();
            var configBranch = ServiceLocator<IConfigurationClientService, ConfigurationClientService>.Service.GetBranch("ECS.WS");
            double zLoadPos = double.Parse(configBranch.FindBranch("SWAP_wafer").GetParameter("z_load_pos").Value);       
            double zOrientationPos = double.Parse(configBranch.GetParameter("ZOrientationPos").Value);
            swForCycleRunOnly.Start();
            if (result.Succeeded)
                result = mWaferStage.WriteVariable(WSVariableType.vacuum_cmd, false).WaitForCompletion();
            if (result.Succeeded)
                result = mWaferStage.WriteVariable(WSVariableType.gripper_cmd, true).WaitForCompletion();
            if (result.Succeeded)
                result = mWaferStage.GripperClose().WaitForCompletion();
            if (result.Succeeded)
                result = mWaferStage.SetMoveMode(MoveMode.FocusTracking).WaitForCompletion();
            List<MotionParam> motionParams = new List<MotionParam>(1)
                {
                    new MotionParam(){Ax = Axis.Z, Pos=zLoadPos},
                };
            if (result.Succeeded)
                result = mWaferStage.Move2Point(motionParams).WaitForCompletion();
            if (result.Succeeded)
                result = mWaferStage.SetMoveMode(MoveMode.Normal).WaitForCompletion();
            if (result.Succeeded)
                result = mWaferStage.WriteVariable(WSVariableType.gripper_cmd, false).WaitForCompletion();
            // RZ goes to 0 after gripper_cmd is cleared and before vacuum is turned back on.
            motionParams = new List<MotionParam>(1)
                {
                    new MotionParam(){Ax = Axis.RZ, Pos=0.0},
                };
            if (result.Succeeded)
                result = mWaferStage.Move2Point(motionParams).WaitForCompletion();
            if (result.Succeeded)
                result = mWaferStage.WriteVariable(WSVariableType.vacuum_cmd, true).WaitForCompletion();
            motionParams = new List<MotionParam>(1)
                {
                    new MotionParam(){Ax = Axis.Z, Pos=zOrientationPos},
                };
            if (result.Succeeded)
                result = mWaferStage.Move2Point(motionParams).WaitForCompletion();
            swForCycleRunOnly.Stop();
            Log.WriteIfEnabled(LogCategory.Perf, base.Name, $"{swForCycleRunOnly.Elapsed.TotalMilliseconds.ToString()}ms -- CycleRunIM:load 3 Retry Orientation Wafer Exchange Execute Time");
            swForCycleRunOnly2.Start();
            if (result.Succeeded)
                result = mWaferStage.CenteringAndOrientation().WaitForCompletion();
            swForCycleRunOnly2.Stop();
            Log.WriteIfEnabled(LogCategory.Perf, base.Name, $"{swForCycleRunOnly2.Elapsed.TotalMilliseconds.ToString()}ms -- CycleRunIM:load 4 Retry Orientation Centering And Orientation Execute Time");
            return result;
        }

        /// <summary>
        /// SS makes no measurement. The configured mRzNotchToZeroOffset becomes both the sensor
        /// zero angle and the published orientation, and OrientationCompleted sends it to the host.
        /// On FLEX the negated offset is converted with MathLib.AngleOppositeToRadian and stored,
        /// with the default MeasureUnit, as the wafer-to-chuck Rz offset in CoordTransfer. It
        /// returns success unless one of these calls throws.
        /// </summary>
        private ICommandResult CenteringAndOrientationSS()
        {
            mWaferStage.mWSSensorZeroRz = mRzNotchToZeroOffset;
            mWaferStage.mZeroRzOrientation.Value = mRzNotchToZeroOffset;
            ServiceLocator<IDataClientService, DataClientService>.Service.TriggerEvent(Global.EventMap["OrientationCompleted"],
                mWaferStage.mZeroRzOrientation);
            if (mMachineSeries == MachineSeries.FLEX)
            {
                Log.WriteIfEnabled(LogCategory.Perf, Name, $"CoordTransfer :Update zero rz:{mRzNotchToZeroOffset}");
                double offsetRzRadian = MathLib.AngleOppositeToRadian(-mRzNotchToZeroOffset);
                CoordTransfer.SetOffsetRz_WafertoChuck(default(CoordTransfer.MeasureUnit), offsetRzRadian);
            }
            return CommandResults.Succeeded;
        }

        /// <summary>
        /// Maps an EventType to a host event carrying LotID, PPID, RunID and WaferID. The Failed
        /// variants first store errorMsg in the FailedReason data value and add it to the event.
        /// PrepareUnloadFailed posts the same WaferUnloadFailed event as WaferUnloadFailed, and the
        /// three PrepareLoad types post nothing.
        /// </summary>
        private void TriggerEventToHost(EventType type, string errorMsg = "")
        {
            switch (type)
            {
                case EventType.PrepareLoadStart:
                    break;
                case EventType.PrepareLoadComplete:
                    break;
                case EventType.PrepareLoadFailed:
                    break;
                case EventType.WaferLoadStart:
                    ServiceLocator<IDataClientService, DataClientService>.Service.TriggerEvent(Global.EventMap["WaferLoadStarted"],
                        Global.DVMap["LotID"], Global.DVMap["PPID"], Global.DVMap["RunID"], Global.DVMap["WaferID"]);
                    break;
                case EventType.WaferLoadComplete:
                    ServiceLocator<IDataClientService, DataClientService>.Service.TriggerEvent(Global.EventMap["WaferLoadCompleted"],
                        Global.DVMap["LotID"], Global.DVMap["PPID"], Global.DVMap["RunID"], Global.DVMap["WaferID"]);
                    break;
                case EventType.WaferLoadFailed:
                    Global.DVMap["FailedReason"].Value = errorMsg;
                    ServiceLocator<IDataClientService, DataClientService>.Service.TriggerEvent(Global.EventMap["WaferLoadFailed"],
                        Global.DVMap["LotID"], Global.DVMap["PPID"], Global.DVMap["RunID"], Global.DVMap["WaferID"], Global.DVMap["FailedReason"]);
                    break;
                case EventType.PrepareUnloadStart:
                    ServiceLocator<IDataClientService, DataClientService>.Service.TriggerEvent(Global.EventMap["PrepareUnLoadStart"],
                        Global.DVMap["LotID"], Global.DVMap["PPID"], Global.DVMap["RunID"], Global.DVMap["WaferID"]);
                    break;
                case EventType.PrepareUnloadComplete:
                    ServiceLocator<IDataClientService, DataClientService>.Service.TriggerEvent(Global.EventMap["PrepareUnLoadComplete"],
                        Global.DVMap["LotID"], Global.DVMap["PPID"], Global.DVMap["RunID"], Global.DVMap["WaferID"]);
                    break;
                case EventType.PrepareUnloadFailed:
                    Global.DVMap["FailedReason"].Value = errorMsg;
                    ServiceLocator<IDataClientService, DataClientService>.Service.TriggerEvent(Global.EventMap["WaferUnloadFailed"],
                        Global.DVMap["LotID"], Global.DVMap["PPID"], Global.DVMap["RunID"], Global.DVMap["WaferID"], Global.DVMap["FailedReason"]);
                    break;
                case EventType.WaferUnloadStart:
                    ServiceLocator<IDataClientService, DataClientService>.Service.TriggerEvent(Global.EventMap["WaferUnloadStarted"],
                        Global.DVMap["LotID"], Global.DVMap["PPID"], Global.DVMap["RunID"], Global.DVMap["WaferID"]);
                    break;
                case EventType.WaferUnloadComplete:
                    ServiceLocator<IDataClientService, DataClientService>.Service.TriggerEvent(Global.EventMap["WaferUnloadCompleted"],
                        Global.DVMap["LotID"], Global.DVMap["PPID"], Global.DVMap["RunID"], Global.DVMap["WaferID"]);
                    break;
                case EventType.WaferUnloadFailed:
                    Global.DVMap["FailedReason"].Value = errorMsg;
                    ServiceLocator<IDataClientService, DataClientService>.Service.TriggerEvent(Global.EventMap["WaferUnloadFailed"],
                        Global.DVMap["LotID"], Global.DVMap["PPID"], Global.DVMap["RunID"], Global.DVMap["WaferID"], Global.DVMap["FailedReason"]);
                    break;
                case EventType.CheckWaferComplete:
                    ServiceLocator<IDataClientService, DataClientService>.Service.TriggerEvent(Global.EventMap["CheckWaferCompleted"],
                        Global.DVMap["WaferLocation"]);
                    break;
                default:
                    break;
            }
        }
        #endregion //Command

        #region SubCommand
        /// <summary>
        /// Starts the SS exchange handshake. After StatusCheckStatusRefresh clears leftovers,
        /// Swap_Standby must read 0 and is then written 1; reading 1 here fails the step. It then
        /// polls Swap_Standby, Swapping and SwappingError every 10 ms until they read 1, 1 and 0.
        /// SwappingError reading 1 fails at once, and 500 polls without reaching the target fail as
        /// a timeout of about 5 s of sleep plus read time.
        /// </summary>
        private ICommandResult StatusCheckPreExchange()
        {
            StatusCheckStatusRefresh();
            ICommandResult result = CommandResults.Succeeded;
            if (result.Succeeded)
                result = mWaferStage.ReadVariable(WSVariableType.Swap_Standby).WaitForCompletion();
            // mReadVariable holds the text of the last ReadVariable. Int32.Parse throws if it is
            // not an integer string, and the exception reaches the caller's catch. The parse also
            // runs after a failed read, on the previous value.
            if (Int32.Parse((string)(mWaferStage.mReadVariable.Value)) == 0)
            {
                if (result.Succeeded)
                    result = mWaferStage.WriteVariable(WSVariableType.Swap_Standby, 1).WaitForCompletion();
            }
            else
            {
                if (result.Succeeded)
                    result = CommandResults.Failed("Status check error, the variable Swap_Standby's value is [1], which should be [0] before exchange!"); 
            }

            // A failure set during a pass is returned at the start of the next pass, or by the
            // final return after pass 499.
            for (int i = 0; i < 500;i++ )
            {
                if (result.Failed)
                    return result;
                System.Threading.Thread.Sleep(10);
                int swapStandby = -1;
                int swapping = -1;
                int SwappingError = -1;
                if (result.Succeeded)
                    result = mWaferStage.ReadVariable(WSVariableType.Swap_Standby).WaitForCompletion();
                swapStandby = Int32.Parse((string)mWaferStage.mReadVariable.Value);
                if (result.Succeeded)
                    result = mWaferStage.ReadVariable(WSVariableType.Swapping).WaitForCompletion();
                swapping = Int32.Parse((string)mWaferStage.mReadVariable.Value);
                if (result.Succeeded)
                    result = mWaferStage.ReadVariable(WSVariableType.SwappingError).WaitForCompletion();
                SwappingError = Int32.Parse((string)mWaferStage.mReadVariable.Value);
                Log.WriteIfEnabled(LogCategory.Perf, base.Name, $"StatusCheckPreExchange, times = {i+1}, Swap_Standby = {swapStandby}, Swapping = {swapping}, SwappingError = {SwappingError}");
                if (swapStandby == 1 && swapping == 1 && SwappingError == 0)
                {
                    break;
                }
                else
                {
                    // Example: reads 1, 0, 0 keep polling; reads 1, 0, 1 fail at once because
                    // SwappingError is 1.
                    if (i == 499 || SwappingError == 1)
                        result = CommandResults.Failed($"Status check error, the status check does not past! \r\n Current status Swap_Standby = {swapStandby}, Swapping = {swapping}, SwappingError = {SwappingError}");
                }
            }
            return result;
        }

        /// <summary>
        /// Resets each of Swap_Standby, Swapping and SwappingError that reads 1 back to 0 and logs
        /// it, so a handshake left unfinished by an earlier run does not block the next one. The
        /// returned result reflects only the last read or write.
        /// </summary>
        private ICommandResult StatusCheckStatusRefresh()
        {
            ICommandResult result = CommandResults.Succeeded;
            result = mWaferStage.ReadVariable(WSVariableType.Swap_Standby).WaitForCompletion();
            if (Int32.Parse((string)(mWaferStage.mReadVariable.Value)) == 1)
            {
                if (result.Succeeded)
                    result = mWaferStage.WriteVariable(WSVariableType.Swap_Standby, 0).WaitForCompletion();
                Log.WriteIfEnabled(LogCategory.Production, base.Name, "Last swapping has error or on goint. Set Swapping_standby status initialized. Please confirm status of hardware.");
            }
            else
            {

            }
            result = mWaferStage.ReadVariable(WSVariableType.Swapping).WaitForCompletion();
            if (Int32.Parse((string)(mWaferStage.mReadVariable.Value)) == 1)
            {                
                if (result.Succeeded)
                    result = mWaferStage.WriteVariable(WSVariableType.Swapping, 0).WaitForCompletion();
                Log.WriteIfEnabled(LogCategory.Production, base.Name, "Last swapping has error or on goint. Set Swapping status initialized. Please confirm status of hardware.");
            }
            else
            {

            }
            result = mWaferStage.ReadVariable(WSVariableType.SwappingError).WaitForCompletion();
            if (Int32.Parse((string)(mWaferStage.mReadVariable.Value)) == 1)
            {
                if (result.Succeeded)
                    result = mWaferStage.WriteVariable(WSVariableType.SwappingError, 0).WaitForCompletion();
                Log.WriteIfEnabled(LogCategory.Production, base.Name, "Last swapping has error. Set Swapping_error status initialized. Please confirm status of hardware.");
            }
            else
            {

            }
            return result;
        }

        /// <summary>
        /// Closes the handshake. Swap_Standby must read 1 and is written 0; reading 0 instead
        /// fails. It then polls every 10 ms for up to 500 passes until all three variables read 0,
        /// failing early if SwappingError reads 1. Example: reads 0, 1, 0 keep polling; 0, 0, 0
        /// ends it with success.
        /// </summary>
        private ICommandResult StatusCheckAfterExchange()
        {
            ICommandResult result = CommandResults.Succeeded;
            result = mWaferStage.ReadVariable(WSVariableType.Swap_Standby).WaitForCompletion();
            if (Int32.Parse((string)(mWaferStage.mReadVariable.Value)) == 1)
            {
                if (result.Succeeded)
                    result = mWaferStage.WriteVariable(WSVariableType.Swap_Standby, 0).WaitForCompletion();
            }
            else
            {
                if (result.Succeeded)
                    result = CommandResults.Failed("Status check before exchange error, the variable Swap_Standby's value is [0], which should be [1] after exchange!");
            }

            for (int i = 0; i < 500; i++)
            {
                if (result.Failed)
                    return result;
                System.Threading.Thread.Sleep(10);
                int swapStandby = -1;
                int swapping = -1;
                int SwappingError = -1;
                if (result.Succeeded)
                    result = mWaferStage.ReadVariable(WSVariableType.Swap_Standby).WaitForCompletion();
                swapStandby = Int32.Parse((string)mWaferStage.mReadVariable.Value);
                if (result.Succeeded)
                    result = mWaferStage.ReadVariable(WSVariableType.Swapping).WaitForCompletion();
                swapping = Int32.Parse((string)mWaferStage.mReadVariable.Value);
                if (result.Succeeded)
                    result = mWaferStage.ReadVariable(WSVariableType.SwappingError).WaitForCompletion();
                SwappingError = Int32.Parse((string)mWaferStage.mReadVariable.Value);
                Log.WriteIfEnabled(LogCategory.Perf, base.Name, $"StatusCheckAfterExchange, times = {i+1}, Swap_Standby = {swapStandby}, Swapping = {swapping}, SwappingError = {SwappingError}");
                if (swapStandby == 0 && swapping == 0 && SwappingError == 0)
                {
                    break;
                }
                else
                {
                    if (i == 499 || SwappingError == 1)
                        result = CommandResults.Failed($"Status check after exchange error, the status check does not past! \r\n Current status Swap_Standby = {swapStandby}, Swapping = {swapping}, SwappingError = {SwappingError}");
                }
            }
            return result;
        }
        #endregion

        #region Method
        /// <summary>
        /// Returns the WaferStatus member whose numeric value equals i, or WaferStatus.Error when
        /// none does, so an unexpected sensor combination never becomes an undefined enum value.
        /// </summary>
        private WaferStatus IntConvertToEnum(int i)
        {
            if (Enum.IsDefined(typeof(WaferStatus), i))
            {
                return (WaferStatus)Enum.ToObject(typeof(WaferStatus), i);
            }
            else
            {
                return WaferStatus.Error;
            }
        }

        /// <summary>
        /// Encodes the three presence flags as decimal digits: stage in the ones place, load
        /// position in the tens, unload position in the hundreds. A wafer on the stage and at the
        /// unload position therefore gives 101. The matching WaferStatus member selects a
        /// WaferLocation of 0 to 7, -1 for Error and -2 for any other member, and the value is sent
        /// in the CheckWaferCompleted event.
        /// </summary>
        private void SaveAndSendWaferStatus(WaferStageStatus vStatus)
        {
            int status = 0;
            if (vStatus.WaferOnStage)
                status += 1;
            if (vStatus.WaferLoadPosExist)
                status += 10;
            if (vStatus.WaferUnLoadPosExist)
                status += 100;
            WaferStatus waferStatus = IntConvertToEnum(status);
            switch (waferStatus)
            {
                case WaferStatus.NoExist:
                    Global.DVMap["WaferLocation"].Value = 0;
                    break;
                case WaferStatus.Tm:
                    Global.DVMap["WaferLocation"].Value = 1;
                    break;
                case WaferStatus.LoadPos:
                    Global.DVMap["WaferLocation"].Value = 2;
                    break;
                case WaferStatus.LoadPosTm:
                    Global.DVMap["WaferLocation"].Value = 3;
                    break;
                case WaferStatus.StageTop:
                    Global.DVMap["WaferLocation"].Value = 4;
                    break;
                case WaferStatus.TmStageTop:
                    Global.DVMap["WaferLocation"].Value = 5;
                    break;
                case WaferStatus.LoadPosStageTop:
                    Global.DVMap["WaferLocation"].Value = 6;
                    break;
                case WaferStatus.LoadPosTmStageTop:
                    Global.DVMap["WaferLocation"].Value = 7;
                    break;
                case WaferStatus.Error:
                    Global.DVMap["WaferLocation"].Value = -1;
                    break;
                default:
                    Global.DVMap["WaferLocation"].Value = -2;
                    break;
            }
            ServiceLocator<IDataClientService, DataClientService>.Service.TriggerEvent(Global.EventMap["CheckWaferCompleted"],
                Global.DVMap["WaferLocation"]);
        }

        /// <summary>
        /// Logs source, message and the COM ErrorCode in hexadecimal; {0:X} prints a negative code
        /// in two's complement, so -2147467259 appears as 0x80004005.
        /// </summary>
        private void ErrorMsg(COMException ex)
        {
            string strError = "Error from " + ex.Source + "\n";
            strError = strError + ex.Message + "\n";
            strError = strError + "HRESULT:" + string.Format("0x{0:X}", ex.ErrorCode);
            Log.WriteIfEnabled(LogCategory.Error, Name, strError);
        }

        /// <summary>
        /// Same log format using Exception.HResult. The overload is chosen by the argument's
        /// compile-time type, so the catch blocks here, whose variables are typed Exception, call
        /// this version.
        /// </summary>
        private void ErrorMsg(Exception ex)
        {
            string strError = "Error from " + ex.Source + "\n";
            strError = strError + ex.Message + "\n";
            strError = strError + "HRESULT:" + string.Format("0x{0:X}", ex.HResult);
            Log.WriteIfEnabled(LogCategory.Error, Name, strError);
        }
        #endregion
        #endregion
    }
}
