/*
 * Base for each scheduler module. It holds the current task type, answers wafer questions for the
 * module through WaferManager, and looks ahead in a wafer's process sequence to decide where the
 * wafer goes next. A robot announces a transfer with WaitTransfer, which marks the module
 * TransferTarget and records the robot, transfer type and slot. IsWaitTransfer reports that state.
 * PostTransfer, through StopWaitTransfer, clears it and stamps the arrival tick for the recorded
 * slot. Subclasses override the status properties and the transfer, process and thermal hooks,
 * which here simply return true.
 */
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Torrozo.Core.Common;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.SubstrateTrackings;
using Torrozo.Core.Util;

namespace VirgoRT.Scheduler
{
    /// <summary>
    /// The base class for scheduler modules
    /// </summary>
    public class SchedulerModule
    {
        /// <summary>
        /// None means idle; ResetTask, StopWaitTransfer and a completed robot check all return the
        /// module to it.
        /// </summary>
        public enum TaskType
        {
            None = 0,
            PrepareTransfer,
            Pick,
            Place,
            PickAndPlace,
            PostTransfer,
            Preprocess,
            Process,
            PostProcess,
            IdlePurgeProcess,
            IdleCleanProcess,
            PreJobProcess,
            CompleteJobProcess,
            OpenCover,
            CloseCover,
            Load,
            Unload,
            Align,
            TransferTarget,
            Cooling,
            Heating,
            Map,
            Goto
        }

        /// <summary>
        /// Module name as text; the Module property converts it to ModuleName on every read, and
        /// all wafer queries here go through that conversion.
        /// </summary>
        protected string _module;
        /// <summary>
        /// Transfer details recorded by WaitTransfer. StopWaitTransfer resets the robot to System,
        /// while the type and slot keep their last values.
        /// </summary>
        protected EnumTransferType _inTransferType;
        protected int _inTransferSlot;
        protected ModuleName _inProcessRobot;

        public ModuleName Module
        {
            get { return ModuleHelper.Converter(_module); }
        }

        /// <summary>
        /// Get-only auto-properties that are never assigned, so in this class they read false
        /// unless a subclass overrides them.
        /// </summary>
        public virtual bool IsAvailable { get; }
        public virtual bool IsOnline { get; }
        public virtual bool IsError { get; }
        public int InTransferSlot
        {
            get { return _inTransferSlot; }
        }

        /// <summary>
        /// Wafer arrival time in DateTime ticks, keyed by slot. Keys 0 and 1 are seeded in the
        /// constructor; any other key is added the first time it is written.
        /// </summary>
        public Dictionary<int, long> WaferArriveTicks { get; set; }

        /// <summary>
        /// One trigger per slot, covering slots 0 to 24; a FirstDetect call with a slot outside
        /// that range throws IndexOutOfRangeException.
        /// </summary>
        R_TRIG[] firstDetectWaferArriveTrigs = new R_TRIG[25];
        R_TRIG[] firstDetectWaferLeaveTrigs = new R_TRIG[25];

        protected TaskType _task = TaskType.None;
        
        public SchedulerModule(string module)
        {
            _module = module;
            WaferArriveTicks = new Dictionary<int, long>();
            WaferArriveTicks[0] = DateTime.Now.Ticks;
            // Slot 1 copies slot 0, so both seeded keys start with exactly the same timestamp.
            WaferArriveTicks[1] = WaferArriveTicks[0];

            for (int i = 0; i < firstDetectWaferArriveTrigs.Length; i++)
            {
                firstDetectWaferArriveTrigs[i] = new R_TRIG();
            }
            for (int i = 0; i < firstDetectWaferLeaveTrigs.Length; i++)
            {
                firstDetectWaferLeaveTrigs[i] = new R_TRIG();
            }
        }

        protected void LogTaskStart(TaskType cmd, string message)
        {
            // Posted to the event log under "Scheduler"; for example, a robot Map logs "Task
            // start:Robot, Map, Robot mapping".
            EV.PostInfoLog("Scheduler", string.Format("Task start:{0}, {1}, {2}", _module, cmd, message), 2);
        }

        protected void LogTaskDone(TaskType cmd, string message = "")
        {
            EV.PostInfoLog("Scheduler", string.Format("Task done:{0}, {1}, {2}", _module, cmd, message), 2);
        }

        /// <summary>
        /// Clears the task without a done log, unlike the paths through CheckTaskDone or
        /// StopWaitTransfer.
        /// </summary>
        public void ResetTask()
        {
            _task = TaskType.None;
        }

        /*
        使用范畴：
        Robot准备好Tranfer的时候会调用这个函数进入等待状态来等待模块准备好,Transfer模块函数来自Robot
        Robot打开交易门的时候，通知模块这个消息，让模块可以动作不发生攻击，这个函数来自Robot
        Robot开始交易wafer的时候，通知模块这个消息，这个函数来自Robot
         */
        public bool WaitTransfer(MECF.Framework.Common.Equipment.ModuleName robot, EnumTransferType transferType, int slot)
        {
            // Overwrites whatever task was running; the module stays in TransferTarget until
            // StopWaitTransfer runs.
            _task = TaskType.TransferTarget;

            _inProcessRobot = robot;

            _inTransferType = transferType;

            _inTransferSlot = slot;

            LogTaskStart(_task, "Note " + robot + " in transfer");
           

            return true;
        }

        public bool IsWaitTransfer(MECF.Framework.Common.Equipment.ModuleName robot)
        {
            // True only while waiting for this particular robot; the second overload also requires
            // the announced transfer type to match.
            return _task == TaskType.TransferTarget && _inProcessRobot == robot;
        }

        public bool IsWaitTransfer(MECF.Framework.Common.Equipment.ModuleName robot, EnumTransferType transferType)
        {
            return _task == TaskType.TransferTarget && _inProcessRobot == robot && _inTransferType == transferType;
        }

        public virtual bool StopWaitTransfer(MECF.Framework.Common.Equipment.ModuleName robot)
        {
            // The robot argument is not compared with the recorded one, so any call ends the wait.
            // The log shows the task as it was; then the task returns to None and the recorded
            // robot becomes System, so IsWaitTransfer is false for every robot.
            LogTaskDone(_task, "Note " + robot + " transfer complete");

            _inProcessRobot = ModuleName.System;

            _task = TaskType.None;

            // Stamps the slot recorded by the last WaitTransfer; the indexer adds the key if that
            // slot was never stamped before.
            WaferArriveTicks[_inTransferSlot] = DateTime.Now.Ticks;
            return true;
        }

        ///<summary>
        ///获取模块的Wafer信息
        ///<summary>
        public WaferInfo GetWaferInfo(int slot)
        {
            return Singleton<WaferManager>.Instance.GetWafer(ModuleHelper.Converter(_module), slot);
        }

        ///<summary>
        ///获取模块是否有Wafer
        ///<summary>
        public bool HasWafer(int slot)
        {
            return Singleton<WaferManager>.Instance.CheckHasWafer(ModuleHelper.Converter(_module), slot);
        }

        public bool NoWafer(int slot)
        {
            return Singleton<WaferManager>.Instance.CheckNoWafer(ModuleHelper.Converter(_module), slot);
        }

        public bool FirstDetectWaferArrive(int slot)
        {
            // Feeds the current presence reading into this slot's stored trigger and returns its
            // output. Because the trigger object persists, the result depends on earlier calls for
            // the same slot as well as this one.
            firstDetectWaferArriveTrigs[slot].CLK = HasWafer(slot);
            return firstDetectWaferArriveTrigs[slot].Q;
        }

        public bool FirstDetectWaferLeave(int slot)
        {
            firstDetectWaferLeaveTrigs[slot].CLK = NoWafer(slot);
            return firstDetectWaferLeaveTrigs[slot].Q;
        }

        /*
         * 判定这个模块的wafer下一步是不是给到这个模块
         */
        public virtual bool CheckWaferNextStepIsThisModule(MECF.Framework.Common.Equipment.ModuleName module, int slot)
        {
            // Checks run in order, and any failure returns false. A wafer must sit at the given
            // module and slot, and it must have a job with a sequence. Its next step must lie
            // inside that sequence and must list this module. For example, NextSequenceStep 2 in a
            // three-step sequence tests Steps[2]; in a two-step sequence it returns false.
            if (!Singleton<WaferManager>.Instance.CheckHasWafer(module, slot))
                return false;
            var moduleWaferInfo = Singleton<WaferManager>.Instance.GetWafer(module, slot);
            if (moduleWaferInfo.ProcessJob == null || moduleWaferInfo.ProcessJob.Sequence == null)
                return false;
            if (!(moduleWaferInfo.NextSequenceStep < moduleWaferInfo.ProcessJob.Sequence.Steps.Count))
                return false;
            if (!moduleWaferInfo.ProcessJob.Sequence.Steps[moduleWaferInfo.NextSequenceStep].StepModules.Contains(this.Module))
                return false;
            return true;
        }

        /*
         * 判定这个模块的wafer下一步是不是给到这个模块
         */
        public virtual bool CheckWaferNextStepIsThisModuleSlot(MECF.Framework.Common.Equipment.ModuleName module, int slot, int thisSlot)
        {
            // Same checks as CheckWaferNextStepIsThisModule; in addition, the next step's
            // SlotSelection parameter must name thisSlot.
            if (!Singleton<WaferManager>.Instance.CheckHasWafer(module, slot))
                return false;
            var moduleWaferInfo = Singleton<WaferManager>.Instance.GetWafer(module, slot);
            if (moduleWaferInfo.ProcessJob == null || moduleWaferInfo.ProcessJob.Sequence == null)
                return false;
            if (!(moduleWaferInfo.NextSequenceStep < moduleWaferInfo.ProcessJob.Sequence.Steps.Count))
                return false;
            if (!moduleWaferInfo.ProcessJob.Sequence.Steps[moduleWaferInfo.NextSequenceStep].StepModules.Contains(this.Module))
                return false;

            // Slot match is a substring test, so thisSlot 1 also matches "10" or "11"; a step
            // without a "SlotSelection" key matches no slot.
            if (!moduleWaferInfo.ProcessJob.Sequence.Steps[moduleWaferInfo.NextSequenceStep].StepParameter.ContainsKey("SlotSelection") || !moduleWaferInfo.ProcessJob.Sequence.Steps[moduleWaferInfo.NextSequenceStep].StepParameter["SlotSelection"].ToString().Contains(thisSlot.ToString()))
                return false;

            return true;
        }

        /*
         * 判定这个模块的wafer下一步是不是给到这个模块
         */
        public virtual bool CheckWaferNextStepIsThisModuleSlotInSwap(MECF.Framework.Common.Equipment.ModuleName module, int slot, int thisSlot)
        {
            if (!Singleton<WaferManager>.Instance.CheckHasWafer(module, slot))
                return false;
            var moduleWaferInfo = Singleton<WaferManager>.Instance.GetWafer(module, slot);
            if (moduleWaferInfo.ProcessJob == null || moduleWaferInfo.ProcessJob.Sequence == null)
                return false;
            if (!(moduleWaferInfo.NextSequenceStep < moduleWaferInfo.ProcessJob.Sequence.Steps.Count))
                return false;
            // Unlike the other checks, a next step that goes to some other module returns true
            // here; slot selection matters only when the step lists this module.
            if (!moduleWaferInfo.ProcessJob.Sequence.Steps[moduleWaferInfo.NextSequenceStep].StepModules.Contains(this.Module))
                return true;

            var sequenceParameter = moduleWaferInfo.ProcessJob.Sequence.Steps[moduleWaferInfo.NextSequenceStep].StepParameter;

            // As in the non-swap check, a missing "SlotSelection" key returns false.
            if (sequenceParameter.ContainsKey("SlotSelection") && sequenceParameter["SlotSelection"].ToString().Contains(thisSlot.ToString()))
                return true;

            return false;
        }

        /*
         * 判定这个模块的wafer下一步的模块中是否有模块没有wafer
         */
        public virtual bool CheckWaferNextStepModuleNoWafer(int slot, bool needIgnoreRobot = true)
        {
            // Looks at the wafer in this module's own slot; the next step's modules are then
            // tested for emptiness.
            if (!Singleton<WaferManager>.Instance.CheckHasWafer(this.Module, slot))
                return false;
            var moduleWaferInfo = Singleton<WaferManager>.Instance.GetWafer(this.Module, slot);
            if (moduleWaferInfo.ProcessJob == null || moduleWaferInfo.ProcessJob.Sequence == null)
                return false;

            int stepCount = moduleWaferInfo.NextSequenceStep;
            if (!(stepCount < moduleWaferInfo.ProcessJob.Sequence.Steps.Count))
                return false;
            var nextStepModules = moduleWaferInfo.ProcessJob.Sequence.Steps[stepCount].StepModules;

            //忽略Robot
            if (needIgnoreRobot && nextStepModules.Any(x => x == ModuleName.Robot))
            {
                stepCount++;
                if (!(stepCount < moduleWaferInfo.ProcessJob.Sequence.Steps.Count))
                    return false;

                nextStepModules = moduleWaferInfo.ProcessJob.Sequence.Steps[stepCount].StepModules;
            }

            if (nextStepModules.Count > 0)
            {
                // Only slot 0 of each candidate module is checked, and one empty module is enough.
                // For example, with steps [Robot], [A, B] and NextSequenceStep 0, step 0 is
                // skipped and the result is true if A or B has no wafer in slot 0.
                for (int i = 0; i < nextStepModules.Count; i++)
                {
                    if (Singleton<WaferManager>.Instance.CheckNoWafer(nextStepModules[i], 0))
                    {
                        return true;
                    }
                }
            }

            return false;
        }


        // 判定wafer下一站是否为目标模块
        public virtual bool CheckWaferNextStepModule(int slot, ModuleName targetModule)
        {
            if (!Singleton<WaferManager>.Instance.CheckHasWafer(this.Module, slot))
                return false;

            var moduleWaferInfo = Singleton<WaferManager>.Instance.GetWafer(this.Module, slot);
            if (moduleWaferInfo.ProcessJob == null || moduleWaferInfo.ProcessJob.Sequence == null)
                return false;

            int stepCount = moduleWaferInfo.NextSequenceStep;
            if (!(stepCount < moduleWaferInfo.ProcessJob.Sequence.Steps.Count))
                return false;
            var nextStepModules = moduleWaferInfo.ProcessJob.Sequence.Steps[stepCount].StepModules;

            //忽略Robot
            if (nextStepModules.Any(x => x == ModuleName.Robot))
            {
                stepCount++;
                if (!(stepCount < moduleWaferInfo.ProcessJob.Sequence.Steps.Count))
                    return false;

                nextStepModules = moduleWaferInfo.ProcessJob.Sequence.Steps[stepCount].StepModules;
            }

            // True if the target is any one of the step's modules, even when the step offers
            // several.
            if (nextStepModules.Any(x => x == targetModule))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Default readiness hooks accept every request; a subclass can override them to add its
        /// own conditions.
        /// </summary>
        public virtual bool IsReadyForPick(ModuleName robot, int slot, Hand blade)
        {
            return true;
        }

        public virtual bool IsReadyForPlace(ModuleName robot, int slot, Hand blade)
        {
            return true;
        }

        public virtual bool PrepareTransfer(ModuleName robot, EnumTransferType type, int slot)
        {
            return true;
        }

        public virtual bool PostTransfer(ModuleName robot, EnumTransferType type, int slot)
        {
            // The type and slot arguments are ignored here; both overloads only end the transfer
            // wait.
            StopWaitTransfer(robot);

            return true;
        }

        public virtual bool PostTransfer(ModuleName robot)
        {
            StopWaitTransfer(robot);

            return true;
        }

        /// <summary>
        /// Process, Cooling and Preheating do nothing in this class and report success.
        /// </summary>
        public virtual bool Process(string recipeName, bool isCleanRecipe, bool withDummyWafer, WaferInfo wafer)
        {
            return true;
        }
        public virtual bool Cooling(int coolingTime)
        {
            return true;
        }
        public virtual bool Preheating(float temperature)
        {
            return true;
        }
    }
}
