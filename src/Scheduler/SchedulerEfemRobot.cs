/*
 * Drives the EFEM robot for the scheduler. Each command method (Pick, Place, PickAndPlace, Goto,
 * Map) records a task type and the hands involved, forwards the move to the EFEM entity and keeps
 * the token it returns. CheckTaskDone later decides completion from that recorded state. For wafer
 * transfers it checks wafer presence on the robot hands; for Goto and Map it checks the entity's
 * acknowledgement of the token. IsAvailable calls CheckTaskDone, so reading it can close a
 * finished task, log it and stamp an arrival time.
 */
using System;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Equipment;
using VirgoRT.Modules;
using MECF.Framework.Common.SubstrateTrackings;

namespace VirgoRT.Scheduler
{
    /// <summary>
    /// 模块操作 Scheduler Efem Robot
    /// </summary>
    public class SchedulerEfemRobot : SchedulerModule
    {
        /// <summary>
        /// Taken from the RouteManager singleton in the constructor; every command and state query
        /// goes through it.
        /// </summary>
        EfemEntity _entity = null;
        /// <summary>
        /// Token returned by the last Invoke call; only the Map and Goto completion checks read it,
        /// through CheckAcked.
        /// </summary>
        private int _entityTaskToken = (int)FSM_MSG.NONE;

        /// <summary>
        /// Hand of the last single Pick or Place; CheckTaskDone casts it to int and uses it as the
        /// robot slot to check.
        /// </summary>
        private Hand _hand;
        
        /// <summary>
        /// Filled by PickAndPlace; CheckTaskDone reads the two hands to judge when the swap is
        /// finished.
        /// </summary>
        private Hand _taskSwapPickHand;
        private Hand _taskSwapPlaceHand;
        private int _taskSwapPickSlot;
        private int _taskSwapPlaceSlot;

        public override bool IsAvailable
        {
            // The && short-circuits, so CheckTaskDone and its side effects run only while the
            // entity is idle.
            get { return _entity.IsIdle && CheckTaskDone(); }
        }

        public override bool IsOnline
        {
            get { return _entity.IsOnline; }
        }

        public bool LiftDone
        {
            get { return  _entity.LiftDone; }
        }

        public override bool IsError
        {
            get { return _entity.IsError; }
        }

        /// <summary>
        /// Blade1 is backed by the LowerBladeEnable config item; when that item is missing the
        /// getter reports true and the setter does nothing.
        /// </summary>
        public Boolean Blade1Enable
        {
            get
            {
                if (SC.ContainsItem("EFEM.EfemRobot.LowerBladeEnable"))
                {
                    return SC.GetValue<bool>("EFEM.EfemRobot.LowerBladeEnable");
                }

                return true;
            }
            set
            {
                if (SC.ContainsItem("EFEM.EfemRobot.LowerBladeEnable"))
                {
                    SC.SetItemValue("EFEM.EfemRobot.LowerBladeEnable", value);
                }
            }
        }

        /// <summary>
        /// Same pattern as Blade1Enable, backed by UpperBladeEnable.
        /// </summary>
        public Boolean Blade2Enable
        {
            get
            {
                if (SC.ContainsItem("EFEM.EfemRobot.UpperBladeEnable"))
                {
                    return SC.GetValue<bool>("EFEM.EfemRobot.UpperBladeEnable");
                }

                return true;
            }
            set
            {
                if (SC.ContainsItem("EFEM.EfemRobot.UpperBladeEnable"))
                {
                    SC.SetItemValue("EFEM.EfemRobot.UpperBladeEnable", value);
                }
            }
        }

        /// <summary>
        /// Module named by the most recent Pick, Place, PickAndPlace, Goto or Map; holds
        /// ModuleName.System until the first of these.
        /// </summary>
        public ModuleName PreviousTarget { get; set; }

        public SchedulerEfemRobot()
            : base(ModuleName.Robot.ToString())
        {
            _entity = Singleton<RouteManager>.Instance.EFEM;

            PreviousTarget = ModuleName.System;
        }

        /// <summary>
        /// Ready to pick when the robot slot for that hand holds no wafer; ready to place when it
        /// holds one.
        /// </summary>
        public bool IsReadyForPick(Hand blade)
        {
            return WaferManager.Instance.CheckNoWafer(ModuleName.Robot, (int)blade);
        }

        public bool IsReadyForPlace(Hand blade)
        {
            return WaferManager.Instance.CheckHasWafer(ModuleName.Robot, (int)blade);
        }

        /// <summary>
        /// Nothing here checks that the previous task finished: the new task, hand and token
        /// replace the old ones, so callers check IsAvailable first. The wafer size is read from
        /// the source slot before the move, and slots are logged 1-based, so slot 0 shows as ".1".
        /// </summary>
        public bool Pick(ModuleName source, int slot, Hand hand)
        {
            _task = TaskType.Pick;
            _hand = hand;
            _entityTaskToken = _entity.InvokePick(source, slot, hand, WaferManager.Instance.GetWafer(source, slot).Size);
            PreviousTarget = source;

            LogTaskStart(_task, $"{source}.{slot + 1}=>{Module}.{hand}");

            return true;
        }

        public bool Place(ModuleName destination, int slot, Hand hand)
        {
            _task = TaskType.Place;
            _hand = hand;
            // Size comes from the wafer on the placing hand: Blade1 reads robot slot 0, any other
            // hand reads slot 1.
            _entityTaskToken = _entity.InvokePlace(destination, slot, hand, WaferManager.Instance.GetWafer(ModuleName.Robot, hand == Hand.Blade1 ? 0 : 1).Size);
            PreviousTarget = destination;

            LogTaskStart(_task, $"{Module}.{hand}=>{destination}.{slot + 1}");

            return true;
        }

        public bool PickAndPlace(ModuleName target, int pickSlot, int placeSlot, Hand pickHand, Hand placeHand)
        {
            PreviousTarget = target;

            _task = TaskType.PickAndPlace;

            _taskSwapPickHand = pickHand;
            _taskSwapPlaceHand = placeHand;
            _taskSwapPickSlot = pickSlot;
            _taskSwapPlaceSlot = placeSlot;

            // Size is read from the wafer in the target's pick slot, the one the robot is about to
            // take.
            _entityTaskToken = _entity.InvokePickAndPlace(target, pickHand, pickSlot, placeHand, placeSlot, WaferManager.Instance.GetWafer(target, pickSlot).Size);

            LogTaskStart(_task, $" {target}.{pickSlot + 1}=>{Module}.{pickHand} && {Module}.{placeHand}=>{target}.{placeSlot + 1}");

            return true;
        }

        public bool Goto(ModuleName target, int slot)
        {
            _task = TaskType.Goto;
            // Goto leaves _hand unchanged; its completion depends only on the ack and idle check.
            _entityTaskToken = _entity.InvokeGoto(target, slot);
            PreviousTarget = target;
            LogTaskStart(_task, String.Format("Robot goto {0}.{1}",target,slot+1));
            return true;
        }

        public bool Map(ModuleName destination)
        {
            _task = TaskType.Map;
            _entityTaskToken = _entity.InvokeMap(destination.ToString());

            LogTaskStart(_task, $"{Module} mapping");
            PreviousTarget = destination;
            return true;
        }

        public bool Monitor()
        {

            return true;
        }

        /// <summary>
        /// 检查模块Robot的单前任务是否结束
        /// </summary>
        /// <returns>true模块的当前任务执行完成, false 模块的当前任务未执行在完成</returns>
        public bool CheckTaskDone()
        {
            bool result = false;

            switch (_task)
            {
                case TaskType.None:
                    result = true;
                    break;

                case TaskType.Pick:
                    // A pick counts as done once wafer tracking shows a wafer on the hand, not
                    // when the entity reports finishing; the arrival time is stamped then, under
                    // the hand's index.
                    result = WaferManager.Instance.CheckHasWafer(ModuleName.Robot, (int)_hand);

                    if (result)
                    {
                        WaferArriveTicks[(int)_hand] = DateTime.Now.Ticks;
                    }
                    break;

                case TaskType.Place:
                    result = WaferManager.Instance.CheckNoWafer(ModuleName.Robot, (int)_hand);
                    break;
                case TaskType.Map:
                    // Map and Goto move no wafer, so they finish when the entity has acknowledged
                    // this task's token and is idle again.
                    result = _entity.CheckAcked(_entityTaskToken) && _entity.IsIdle;
                    break;
                case TaskType.Goto:
                    result = _entity.CheckAcked(_entityTaskToken) && _entity.IsIdle;
                    break;
                case TaskType.PickAndPlace:
                    // A swap is done when the pick hand holds a wafer and the place hand is empty;
                    // only the pick hand gets a new arrival time.
                    result = (WaferManager.Instance.CheckHasWafer(ModuleName.Robot, (int)_taskSwapPickHand)
                           && WaferManager.Instance.CheckNoWafer(ModuleName.Robot, (int)_taskSwapPlaceHand));
                    if (result)
                    {
                        WaferArriveTicks[(int)_taskSwapPickHand] = DateTime.Now.Ticks;
                    }
                    break;
                case TaskType.PrepareTransfer:
                    break;
                default:
                    break;
            }

            // A task found done is logged once and reset to None, so later calls take the None
            // case and return true without logging again.
            if (result && _task != TaskType.None)
            {
                LogTaskDone(_task, "");
                _task = TaskType.None;
            }

            return result;
        }
    }
}
