/*
 * Drives one EFEM robot between up to three load ports, one aligner and the LL1 station. It
 * exposes queued transfer commands and notification services for pick, place, swap and transfer
 * requests. Each public transfer method enqueues a Perform method through EnqueueCommand. Each
 * Perform method chains the base class's PerformPick and PerformPlace, plus aligning, approaching
 * or homing, and stops at the first failed step, passing its error code to LogError. Station names
 * from callers are turned into modules by GetModuleByName, which the base class uses to find
 * tracked slots. The aligner and LL1 names and their slot 1 are fixed in fields, while the load
 * port name and slot come from the caller.
 */
namespace TALTALOR.Logical.EX
{
    using TALTALOR.Common.Logging;
    using TALTALOR.Common.Equipment;
    using TALTALOR.Common.Base;
    using Cimetrix.CimControlFramework.Common.Commands;
    using Cimetrix.CimControlFramework.Equipment.Components;
    using Cimetrix.CimControlFramework.Equipment.Modules;
    using Cimetrix.CimControlFramework.Equipment.Modules.Robots;
    using Cimetrix.CimControlFramework.MaterialTracking;
    using Cimetrix.CimControlFramework.Notifications;
    using Service = Cimetrix.CimControlFramework.Notifications.Service;
    using System;
    using System.Collections.Generic;
    using Cimetrix.CimControlFramework.Equipment.Modules.Robots.Rorze;
    using Cimetrix.CimControlFramework.Equipment.Modules.LoadPorts;
    using Cimetrix.CimControlFramework.Equipment.Modules.Aligners;
    using TALTALOR.Common.CoordinateTransfer;
    using TALTALOR.Common.ErrorHandling;


    /// <summary>
    /// Exchange for RR741 Efem Robot.
    /// </summary>
    public partial class EfemExchange : BaseExchange
    {
        internal readonly IRobot EfemRobot; // EfemRobot也就是上面的机械手，EfemRobot_Initialize
        /// <summary>
        /// _lp1 to _lp3 are taken from the first three entries of the load port list, but only as
        /// far as the configured LoadPortNumber reaches. An unset one stays null, so its "LPn" name
        /// maps to no module and picks or places there fail as unmapped.
        /// </summary>
        private ILoadPort _lp1; // LoadPort1
        private ILoadPort _lp2;
        private ILoadPort _lp3;
        /// <summary>
        /// First process module. It is the module the "LL1" station name maps to.
        /// </summary>
        private IProcessModule _pm1; //各个腔室
        /// <summary>
        /// First entry of the aligners list. It is used both as the "Aligner" station and for Align
        /// commands.
        /// </summary>
        internal IAligner Aligner; // Aligner(预热台)
        internal readonly List<IProcessModule> processModules;
        internal readonly IList<ILoadPort> LoadPorts;
        internal readonly BaseWaferStage WaferStage; // SubstrateSite(傻放台)
        public TALTALOR.Common.Base.ComponentsInfo mComponentsInfo;  // mComponentsInfo是config里的配置文件componet

        #region 定义service


        private Service _efemRobotPick;// 这里定义了很多的Sevice属性，他们包含了Pick（pick方法）Place（放）Swap（换
        private Service _efemRobotPlace;
        private Service _efemRobotSwap;
        private Service _efemRobotTran;

        #endregion


        /// <summary>
        /// Fixed LL1 station and slot 1, used by the arm-to-stage, LL1-to-load-port and
        /// aligner-to-arm transfers. "LL1" must match the literal checked in GetModuleByName.
        /// </summary>
        string pm = "LL1"; //我们的exchange模块是将物理设备的双机械臂跟交换.高层的其他模块操作我们的exchange,通过名字，槽位信息（操作物料）
        int pmslot = 1;
        /// <summary>
        /// Fixed aligner station and slot. The name must equal the "Aligner" literal in
        /// GetModuleByName for aligner transfers to resolve.
        /// </summary>
        string aligner = "Aligner";
        int alignerSlot = 1;
        #region 构造方法

        /// <summary>
        /// Constructor.  Adds this module to the system 
        /// </summary>
        /// <param name="name"></param>
        /// <param name="efemRobot">Robot associated with the exchange exchange</param>
        public EfemExchange(string name, RR741Robot efemRobot, List<ILoadPort> lps,List<IAligner> aligners,List<IProcessModule> pms, BaseWaferStage waferStage)
            : base(name)
        {
            //这里的几个参数都是在BaseComponentFactory中通过机械手的名字获取对应模块的机械手，loadport，pm，aligner，waferStage获取到的
            mComponentsInfo = Global.ComponentsConfig;
            // Precondition: lps must hold at least as many entries as LoadPortNumber (at most
            // three are used), and pms and aligners need at least one entry each, or the indexing
            // below throws ArgumentOutOfRangeException.
            EfemRobot = efemRobot;
            LoadPorts = lps;
            processModules = pms;
            if (!(mComponentsInfo.BasicMessage.LoadPortNumber < 1)) _lp1 = lps[0];
            if (!(mComponentsInfo.BasicMessage.LoadPortNumber < 2)) _lp2 = lps[1];
            if (!(mComponentsInfo.BasicMessage.LoadPortNumber < 3)) _lp3 = lps[2];
            _pm1 = pms[0];
            Aligner = aligners[0];
            WaferStage = waferStage;

        }
        #endregion

        #region 初始化Service


        // 这边和service一一对应，实现了上面的方法，构造都所有service之后把他们的RequestPosted事件映射到对应的方法，
        // 构建方法可以看做是一种挂接，依次来交给外部程序调用
        protected override void RegisterNotificationServiceServices()
        {
            //通过参数挂接service的api和方法
            _efemRobotPick = new Service("Pick", EfemRobot.Name, "string arm, string station, int slot", "Pick");
            // Pick, Place and Swap share the EfemRobot_RequestPosted handler. Each Service is
            // registered under the robot's name with the parameter list callers must supply.
            _efemRobotPick.RequestPosted += new EventHandler<RequestPostedEventArgs>(EfemRobot_RequestPosted);
            _efemRobotPlace = new Service("Place", EfemRobot.Name, "string arm, string station, int slot", "Place");
            _efemRobotPlace.RequestPosted += new EventHandler<RequestPostedEventArgs>(EfemRobot_RequestPosted);
            _efemRobotSwap = new Service("Swap", EfemRobot.Name, "string arm, string station, int slot", "Swap");
            _efemRobotSwap.RequestPosted += new EventHandler<RequestPostedEventArgs>(EfemRobot_RequestPosted);
            // Tran carries a source and a target station/slot and is routed to its own handler,
            // EfemRobot_Tran.
            _efemRobotTran = new Service("Tran", EfemRobot.Name, "string arm, string source station, int source slot, string target station, int target slot", "Tran");
            _efemRobotTran.RequestPosted += new EventHandler<RequestPostedEventArgs>(EfemRobot_Tran);


            base.RegisterNotificationServiceServices();
        }

        /// <summary>
        /// robot初始化
        /// </summary>
        public ICommandProxy EfemRobot_Initialize()
        {
            // Queued instead of run inline; the returned proxy lets the caller wait for
            // PerformEfemRobot_Initialize to finish.
            return EnqueueCommand(() => PerformEfemRobot_Initialize(), "EfemRobot_Initialize");
        }

        /// <summary>
        /// 执行EFEM初始化
        /// </summary>
        /// <returns></returns>
        private ICommandResult PerformEfemRobot_Initialize()
        {
            //初始化efem命令
            ICommandResult result = ((RR741Robot)EfemRobot).InitializeEfem().WaitForCompletion();
            // A failure is passed to LogError with the robot's error code; on success the robot's
            // own result is returned.
            if (result.Failed) return LogError(LogCategory.ERROR, Name, result.ErrorCode);
            else
            {
                return result;
            }
        }

        /// <summary>
        /// 从loadport取片放到Aligner上，并按角度对准
        /// </summary>
        /// <param name="loadportName"></param>
        /// <param name="slot"></param>
        /// <param name="Angle"></param>
        /// <returns></returns>
        public ICommandProxy TransferFromLoadPortToAligner(string loadportName, int slot, double Angle)
        {
            return EnqueueCommand(() => PerformTransferFromLoadPortToAligner(loadportName, slot, Angle), "TransferFromLoadPortToAligner");
        }
        private ICommandResult PerformTransferFromLoadPortToAligner(string loadportName, int slot, double Angle)
        {
            // Arm A is used for both steps: it picks from the caller's load port slot and then
            // places on aligner slot 1. Align runs only after both steps succeed.
            ICommandResult result = PerformPick(EfemRobot, "A", loadportName, slot);
            if (result.Failed) return LogError(LogCategory.ERROR, Name, result.ErrorCode);
            else
            {
                result = PerformPlace(EfemRobot, "A", aligner, alignerSlot);
                if (result.Failed) return LogError(LogCategory.ERROR, Name, result.ErrorCode);
                else
                {
                    // Angle is narrowed from double to float, for example 90.0 becomes 90f. The
                    // align result is returned directly, so an alignment failure is not passed to
                    // LogError here.
                    result = Aligner.Align((float)Angle).WaitForCompletion();
                    return result;
                }
            }
        }

        /// <summary>
        /// 将aligner中传入的物料放在指定的loadport中
        /// </summary>
        /// <param name="loadportName"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        public ICommandProxy TransferFromAlignerToLoadPort(string loadportName, int slot)
        {
            return EnqueueCommand(() => PerformTransferFromAlignerToLoadPort(loadportName, slot), "TransferFromAlignerToLoadPort");
        }


        public ICommandProxy TransferFromArmToLoadPort(string lp, int slot, string Arm)
        {
            return EnqueueCommand(() => PerformTransferFromArmToLoadPort(lp, slot, Arm), "TransferFromArmToLoadPort");
        }

        public ICommandProxy TransferFromArmToStage(string Arm)
        {
            return EnqueueCommand(() => PerformTransferFromArmToStage(Arm), "TransferFromArmToStage");
        }


        /// <summary>
        /// 从Aligner取片放回指定的loadport
        /// </summary>
        /// <param name="loadportName"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        private ICommandResult PerformTransferFromAlignerToLoadPort(string loadportName, int slot)
        {
            // Arm A picks from aligner slot 1 and places into the caller's load port slot. No
            // homing follows, unlike the LL1 transfers.
            ICommandResult result = PerformPick(EfemRobot, "A", aligner, alignerSlot);
            if (result.Failed) return LogError(LogCategory.ERROR, Name, result.ErrorCode);
            else
            {
                result = PerformPlace(EfemRobot, "A", loadportName, slot);
                if (result.Failed) return LogError(LogCategory.ERROR, Name, result.ErrorCode);
                else return result;
            }
        }
        private ICommandResult PerformTransferFromArmToLoadPort(string loadportName, int slot, string Arm)
        {
            // Only a place: the substrate must already be on Arm, for example after
            // TransferFromAlignerToArm.
            ICommandResult result = PerformPlace(EfemRobot, Arm, loadportName, slot);
            if (result.Failed) return LogError(LogCategory.ERROR, Name, result.ErrorCode);
            else return result;
        }

        private ICommandResult PerformTransferFromArmToStage(string Arm)
        {
            // Places whatever is on Arm into LL1 slot 1. Homing runs only after that place
            // succeeds.
            ICommandResult result = PerformPlace(EfemRobot, Arm, pm, pmslot);
            if (result.Failed) return LogError(LogCategory.ERROR, Name, result.ErrorCode);
            else
            {
                result = EfemRobot.Home().WaitForCompletion();
                if (result.Failed) return LogError(LogCategory.ERROR, Name, result.ErrorCode);
                else return result;
            }


        }


        /// <summary>
        /// 先把加热台上的wafer取出 放回load口 然后机械手 回到home位
        /// </summary>
        /// <param name="loadportName"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        public ICommandProxy TransferFromPMToLoadPort(string loadportName, int slot)
        {
            return EnqueueCommand(() => PerformTransferFromPMToLoadPort(loadportName, slot), "TransferFromLoadLockToLoadPort");
        }

        /// <summary>
        /// 从Aligner取片到指定手臂，然后机械手移动到LL1放片前的位置
        /// </summary>
        /// <param name="Arm"></param>
        /// <returns></returns>
        public ICommandProxy TransferFromAlignerToArm(string Arm)
        {
            return EnqueueCommand(() => PerformTransferFromAlignerToArm(Arm), "TransferFromAlignerToLoadPM");
        }

        /// <summary>
        /// 从LL1取片放回loadport，然后机械手回到home位
        /// </summary>
        /// <param name="loadportName"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        private ICommandResult PerformTransferFromPMToLoadPort(string loadportName, int slot)
        {
            // Arm A picks from LL1 slot 1, places into the caller's load port slot, then homes.
            // Each step runs only if the previous one succeeded.
            ICommandResult result = PerformPick(EfemRobot, "A", pm, pmslot);
            if (result.Failed) return LogError(LogCategory.ERROR, Name, result.ErrorCode);
            else
            {
                result = PerformPlace(EfemRobot, "A", loadportName, slot); //默认1
                if (result.Failed) return LogError(LogCategory.ERROR, Name, result.ErrorCode);
                else
                {
                    result = EfemRobot.Home().WaitForCompletion();  //等待机械手运动到home位
                    if (result.Failed) return LogError(LogCategory.ERROR, Name, result.ErrorCode);
                    else return result;
                }
            }
        }

        private ICommandResult PerformTransferFromAlignerToArm(string Arm)
        {
            ICommandResult result = PerformPick(EfemRobot, Arm, aligner, alignerSlot);
            if (result.Failed) return LogError(LogCategory.ERROR, Name, result.ErrorCode);
            else
            {

                // The robot only moves to its approach position for LL1 and does not place. The
                // substrate stays on Arm until a later place such as TransferFromArmToStage.
                result = EfemRobot.ApproachForPlace(Arm, pm, pmslot).WaitForCompletion();
                if (result.Failed) return LogError(LogCategory.ERROR, Name, result.ErrorCode);
                else return result;
            }
        }
        protected override void ServiceState()
        {
        }
        //物料代理
        public MaterialLocation FindArm(string Arm)
        {
            // Lets callers outside the class read an arm's tracked location. "A" means slot 1, and
            // any other value means slot 2.
            return FindRobotArm(EfemRobot, Arm);
        }
        //返回模块代理
        public MaterialLocation FindLocation(string module, int slot)
        {
            // Exposes the base lookup: an unknown station yields null instead of throwing.
            return FindSubLocation(module, slot);
        }

        /// <summary>
        /// 根据名称--依次在对应的处理腔室返回
        /// </summary>
        /// <param name="station"></param>
        /// <returns></returns>
        protected override IModule GetModuleByName(string station)
        {
            // Names are matched exactly and case-sensitively, in the order written. The robot's
            // own name maps to the robot so its arm slots can be searched. An unknown name is
            // logged as ERROR and returns null. A known "LPn" whose field was never set also
            // returns null, but without a log entry.
            IModule module = null;

            if ("LP1".Equals(station))
            {
                module = _lp1;
            }
            else if ("LP2".Equals(station))
            {
                module = _lp2;
            }
            else if ("LP3".Equals(station))
            {
                module = _lp3;
            }
            else if ("Aligner".Equals(station))
            {
                module = Aligner;
            }
            else if (EfemRobot.Name == station)
            {
                module = EfemRobot;
            }
            else if ("LL1" == station)
            {
                module = _pm1;
            }
            else
            {
                Log.Write(LogCategory.ERROR, Name, "Do not has station : " + station);
            }

            return module;
        }

        private string CanLoadFromLoadPort(int loadPort, int slot)
        {
            // Logs the load port and slot as a warning and returns string.Empty without checking
            // anything else.
            Log.Write(LogCategory.WARNING, Name, string.Format("CanLoadFromLoadPort (loadPort:{0}, slot:{1}) --->>>", loadPort, slot));
            string message = string.Empty;
            return message;
        }

        #endregion
    }
}
