/*
 * Drives one process module (PMA or PMB) for the scheduler by starting entity commands and polling
 * for their completion. Each task method records the task type and its details, stores the token
 * the entity returns, and reports failure when that token equals InvalidToken. CheckTaskDone tests
 * the stored token with CheckAcked plus a task-specific condition, then resets the task to None.
 * IsAvailable and IsIdle both call CheckTaskDone, so reading them can clear a finished task.
 * MonitorCleanTasks is polled outside ATM mode: it times idle periods and starts purge, idle-clean
 * and job-clean recipes once the configured dwell has passed.
 */
using System;
using System.Diagnostics;
using Torrozo.Core.Common;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using MECF.Framework.Common.DataCenter;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using VirgoCommon;
using VirgoRT.Devices;
using VirgoRT.Modules;
using VirgoRT.Module;
using Torrozo.Sorter.Common;

namespace VirgoRT.Scheduler
{
    public class SchedulerPM : SchedulerModule
    {
        /// <summary>
        /// The entity returns this value when it does not accept a command, so every task method
        /// returns false when its token equals it.
        /// </summary>
        private const int InvalidToken = (int)FSM_MSG.NONE;

        /// <summary>
        /// Process stores this marker in place of an entity token in ATM mode; when CheckTaskDone
        /// sees it, it also requires the lift pins to be down.
        /// </summary>
        private const int ProcessStartAck = 16;

        /// <summary>
        /// Set only for PMA or PMB in the constructor; any other chamber leaves it null, and of the
        /// members here only IsOnline checks for that.
        /// </summary>
        private PMEntity _entity = null;

        /// <summary>
        /// Token of the most recently invoked entity command; CheckTaskDone passes it to
        /// CheckAcked.
        /// </summary>
        private int _entityTaskToken = InvalidToken;

        /// <summary>
        /// Robot, transfer type, blade and slot of the current transfer task, kept so CheckTaskDone
        /// can ask the entity whether that same transfer is ready.
        /// </summary>
        private ModuleName _taskRobot;

        private EnumTransferType _taskTransferType;

        private Hand _taskBlade;

        private int _taskSlot;

        /// <summary>
        /// Device found by module name; it supplies slit door, lift pin and temperature feedback.
        /// </summary>
        private JetPM _pm;

        /// <summary>
        /// Target temperature from Preheating; CheckTaskDone compares Temperature against it.
        /// </summary>
        private float _paramTemp;

        /// <summary>
        /// Only used in ATM mode, where it stands in for a real process run.
        /// </summary>
        private DeviceTimer _timerProcess = new DeviceTimer();

        /// <summary>
        /// PM是否就绪并且不忙，可以做新的任务了
        /// </summary>
        public override bool IsAvailable
        {
            // Outside ATM mode, a pending complete-job clean also makes the module unavailable.
            // This getter runs CheckTaskDone, so it can log and clear a finished task.
            get
            {
                if (SC.GetValue<bool>("System.IsATMMode"))
                    return _entity.IsIdle && _entity.IsOnline && CheckTaskDone();
                return _entity.IsIdle && _entity.IsOnline && CheckTaskDone() && !_waitCompletejobClean;
            }
        }

        /// <summary>
        /// PM是否在线
        /// </summary>
        public override bool IsOnline => _entity != null && _entity.IsOnline;
        public override bool IsError => _entity.IsError;

        /// <summary>
        /// Same test as IsAvailable but without the complete-job-clean flag; the clean monitors use
        /// it as their idle condition.
        /// </summary>
        public bool IsIdle => _entity.IsIdle && _entity.IsOnline && CheckTaskDone();
        public SchedulerModule.TaskType Task => _task;
        /// <summary>
        /// With the chiller enabled in config, the coolant outlet feedback is reported; otherwise
        /// the substrate temperature is reported.
        /// </summary>
        public float Temperature
        {
            get
            {
                if (SC.GetValue<bool>($"{Module}.Chiller.EnableChiller"))
                {
                    return _pm.CoolantOutletTempFB;
                }
                else
                    return _pm.SubstrateTempFB;
            }
        }

        /// <summary>
        /// The idle purge monitor restarts IdlePurgeTimer when this trigger's R is set and calls
        /// ResetClean when its T is set.
        /// </summary>
        public RD_TRIG IdlePurgeTrig { get; set; }

        public Stopwatch IdlePurgeTimer { get; set; }

        /// <summary>
        /// Whole seconds elapsed on IdlePurgeTimer, computed on each monitor pass.
        /// </summary>
        public int IdlePurgeTime { get; set; }

        /// <summary>
        /// Seconds left before an idle purge is due; it is published by InitClean and is 0 whenever
        /// the timer is stopped.
        /// </summary>
        public int IdlePurgeNextRunTime { get; set; }

        public RD_TRIG IdleCleanTrig { get; set; }

        public Stopwatch IdleCleanTimer { get; set; }


        /// <summary>
        /// Whole seconds elapsed on IdleCleanTimer.
        /// </summary>
        public int IdleCleanTime { get; set; }

        /// <summary>
        /// Seconds left before an idle clean is due; it is 0 when the timer is stopped or idle
        /// clean is disabled.
        /// </summary>
        public int IdleCleanNextRunTime { get; set; }

        public RD_TRIG PreJobCleanTrig { get; set; }

        public Stopwatch PreJobCleanTimer { get; set; }

        /// <summary>
        /// Whole seconds elapsed on PreJobCleanTimer, compared against JobClean.IdleCleanTime.
        /// </summary>
        public int PreJobCleanTime { get; set; }

        /// <summary>
        /// These triggers are set when a due recipe cannot start and cleared when one starts; a
        /// warning is posted when their Q is set.
        /// </summary>
        private R_TRIG _trigIdleCleanFailed = new R_TRIG();

        private R_TRIG _trigIdlePurgeFailed = new R_TRIG();


        /// <summary>
        /// The triggers and stopwatches are created here so the properties are never null. The
        /// timers stay stopped until the monitors see R.
        /// </summary>
        public SchedulerPM(ModuleName chamber) : base(chamber.ToString())
        {
            switch (chamber)
            {
                case ModuleName.PMA: _entity = Singleton<RouteManager>.Instance.PMA; break;
                case ModuleName.PMB: _entity = Singleton<RouteManager>.Instance.PMB; break;
            }

            _pm = DEVICE.GetDevice<JetPM>(this.Module.ToString());
            IdlePurgeTrig = new RD_TRIG();
            IdlePurgeTimer = new Stopwatch();
            IdleCleanTrig = new RD_TRIG();
            IdleCleanTimer = new Stopwatch();
            PreJobCleanTrig = new RD_TRIG();
            PreJobCleanTimer = new Stopwatch();
        }

        /// <summary>
        /// Registers getters, so the data center reads the current values on each read rather than
        /// a copy.
        /// </summary>
        public void InitClean()
        {
            DATA.Subscribe($"{Module}.IdlePurgeNextRunTime", () => IdlePurgeNextRunTime);
            DATA.Subscribe($"{Module}.IdleCleanNextRunTime", () => IdleCleanNextRunTime);
        }

        /// <summary>
        /// Requires both the entity's transfer readiness and a wafer in the slot. IsReadyForPlace
        /// instead requires the slot to be empty.
        /// </summary>
        public override bool IsReadyForPick(ModuleName robot, int slot, Hand blade)
        {
            return _entity.IsPrepareTransferReady(robot, EnumTransferType.Pick, slot, blade) && Singleton<WaferManager>.Instance.CheckHasWafer(_module.Converter(), slot);
        }

        public override bool IsReadyForPlace(ModuleName robot, int slot, Hand blade)
        {
            return _entity.IsPrepareTransferReady(robot, EnumTransferType.Place, slot, blade) && Singleton<WaferManager>.Instance.CheckNoWafer(_module.Converter(), slot);
        }

        public bool CheckSlitDoorDown()
        {
            return _pm.CheckSlitDoorClose();
        }

        /// <summary>
        /// Uses a strict comparison against the configured tolerance. Example: with target 100,
        /// reading 97 and tolerance 5, |−3| &lt; 5 is ready; with reading 95 the difference equals
        /// 5 and it is not ready.
        /// </summary>
        public bool IsTemperatureReady(float temp)
        {
            return Math.Abs(Temperature - temp) < SC.GetValue<double>("System.MaxTemperatureToleranceTransferWafer");
        }

        /// <summary>
        /// Compares robot, slot and type with the recorded task; the blade is not checked.
        /// </summary>
        public bool IsPrepareTransfer(ModuleName robot, EnumTransferType type, int slot)
        {
            return _task == TaskType.PrepareTransfer && _taskRobot == robot && _taskSlot == slot && _taskTransferType == type;
        }


        /// <summary>
        /// Does not set _taskBlade, so the readiness check in CheckTaskDone uses the blade left
        /// over from the last overload that set it.
        /// </summary>
        public override bool PrepareTransfer(ModuleName robot, EnumTransferType type, int slot)
        {
            _task = TaskType.PrepareTransfer;
            _taskRobot = robot;
            _taskSlot = slot;
            _taskTransferType = type;

            _entityTaskToken = _entity.InvokePrepareTransfer(robot, type, slot);
            // The slot is logged one-based: slot 0 appears as "slot 1".
            LogTaskStart(_task, $"{robot} {type} slot {slot + 1}");

            return _entityTaskToken != InvalidToken;
        }


        /// <summary>
        /// Same as the override but also passes the target temperature to the entity and records
        /// the blade.
        /// </summary>
        public bool PrepareTransfer(ModuleName robot, EnumTransferType type, int slot, float temp, Hand blade)
        {
            _task = TaskType.PrepareTransfer;
            _taskRobot = robot;
            _taskSlot = slot;
            _taskBlade = blade;
            _taskTransferType = type;

            _entityTaskToken = _entity.InvokePrepareTransfer(robot, type, slot, temp);
            LogTaskStart(_task, $"{robot} {type} slot {slot + 1}");

            return _entityTaskToken != InvalidToken;
        }

        /// <summary>
        /// Also passes the wafer size to the entity and logs it.
        /// </summary>
        public bool PrepareTransfer(ModuleName robot, EnumTransferType type, int slot, float temp, Hand blade, WaferSize size)
        {
            _task = TaskType.PrepareTransfer;
            _taskRobot = robot;
            _taskSlot = slot;
            _taskBlade = blade;
            _taskTransferType = type;

            _entityTaskToken = _entity.InvokePrepareTransfer(robot, type, slot, temp, size);
            LogTaskStart(_task, $"{robot} {type} slot {slot + 1}, {size}");

            return _entityTaskToken != InvalidToken;
        }

        /// <summary>
        /// Stops the base class's transfer wait before recording the task. Completion later also
        /// requires the slit door to read closed.
        /// </summary>
        public override bool PostTransfer(ModuleName robot, EnumTransferType type, int slot)
        {
            StopWaitTransfer(robot);
            _task = TaskType.PostTransfer;
            _taskRobot = robot;
            _taskSlot = slot;
            _taskTransferType = type;

            _entityTaskToken = _entity.InvokePostTransfer(robot, type, slot);
            LogTaskStart(_task, $"{robot} {type} slot {slot + 1}");

            return _entityTaskToken != InvalidToken;
        }

        /// <summary>
        /// Takes slot and type from the base class's _inTransferSlot and _inTransferType instead of
        /// parameters.
        /// </summary>
        public override bool PostTransfer(ModuleName robot)
        {
            StopWaitTransfer(robot);
            _task = TaskType.PostTransfer;
            _taskRobot = robot;
            _taskSlot = _inTransferSlot;
            _taskTransferType = _inTransferType;

            _entityTaskToken = _entity.InvokePostTransfer(robot, _inTransferType, _inTransferSlot);
            LogTaskStart(_task, $"{robot} {_inTransferType} slot {_inTransferSlot + 1}");

            return _entityTaskToken != InvalidToken;
        }

        /// <summary>
        /// In ATM mode no recipe is sent and wafer is not read. Instead, a timer of
        /// ATMCyclePMDelayTime seconds starts (×1000 for milliseconds), the lift pins are raised,
        /// and slot 0 is marked InProcess. Outside ATM mode, wafer.WaferOrigin is passed to the
        /// entity.
        /// </summary>
        public override bool Process(string recipeName, bool isCleanRecipe, bool withWafer, WaferInfo wafer)
        {
            _task = TaskType.Process;
            LogTaskStart(_task, $"recipe: {recipeName}, clean: {isCleanRecipe}, with wafer: {withWafer}");

            if (SC.GetValue<bool>("System.IsATMMode")) //ATM模式无工艺
            {
                int delay = SC.GetValue<int>("System.ATMCyclePMDelayTime");
                _timerProcess.Start(delay * 1000);
                EV.PostInfoLog("Scheduler", $"System run in ATM mode, process skipped, delay {delay} seconds");
                string error;
                _pm.SetLiftPin(MovementPosition.Up, out error);
                _entityTaskToken = ProcessStartAck;
                Singleton<WaferManager>.Instance.UpdateWaferProcessStatus(Module, 0, EnumWaferProcessStatus.InProcess);
                return true;
            }

            _entityTaskToken = _entity.InvokeProcess(recipeName, wafer.WaferOrigin, withWafer);
            return _entityTaskToken != InvalidToken;
        }

        /// <summary>
        /// Completion needs both the acknowledgement and Temperature within tolerance of this
        /// target.
        /// </summary>
        public override bool Preheating(float temperature)
        {
            _task = TaskType.Heating;
            _paramTemp = temperature;

            _entityTaskToken = _entity.InvokePreHeat(temperature);
            LogTaskStart(_task, $"preheat to {temperature}");

            return _entityTaskToken != InvalidToken;
        }


        /// <summary>
        /// Pick, Place, PickAndPlace, Preprocess and PostProcess leave done false, so those task
        /// types never report done here.
        /// </summary>
        public bool CheckTaskDone()
        {
            bool done = false;
            switch (_task)
            {
                case TaskType.None:
                    done = true;
                    break;

                case TaskType.PrepareTransfer:
                    done = _entity.CheckAcked(_entityTaskToken) && _entity.IsPrepareTransferReady(_taskRobot, _taskTransferType, _taskSlot, _taskBlade); break;

                case TaskType.PostTransfer:
                    done = _entity.CheckAcked(_entityTaskToken) && _pm.CheckSlitDoorClose();
                    break;

                case TaskType.Heating:
                    done = _entity.CheckAcked(_entityTaskToken) && IsTemperatureReady(_paramTemp);
                    break;

                case TaskType.Process:
                case TaskType.IdlePurgeProcess:
                case TaskType.IdleCleanProcess:
                case TaskType.PreJobProcess:
                case TaskType.CompleteJobProcess:
                    if (SC.GetValue<bool>("System.IsATMMode"))
                    {
                        // Example: after an ATM-mode Process the token is ProcessStartAck, so done
                        // needs the timer to expire, the entity to be idle and the lift to be
                        // down. Any other token skips the lift check. Slot 0 is marked Completed
                        // when done.
                        done = _timerProcess.IsTimeout() && _entity.IsIdle && (_entityTaskToken != ProcessStartAck ||  _pm.CheckLiftDown());
                        if (done)
                            Singleton<WaferManager>.Instance.UpdateWaferProcessStatus(Module, 0, EnumWaferProcessStatus.Completed);
                    }
                    else
                    {
                        done = _entity.CheckAcked(_entityTaskToken) && _entity.IsProcessed();
                    }
                    break;

                case TaskType.Pick:
                    break;

                case TaskType.Place:
                    break;

                case TaskType.PickAndPlace:
                    break;

                case TaskType.Preprocess:
                    break;

                case TaskType.PostProcess:
                    break;
            }

            // Clears the task once it finishes, so later calls fall into the None case and return
            // true without logging again.
            if (done && _task != TaskType.None)
            {
                LogTaskDone(_task);
                _task = TaskType.None;
            }

            return done;
        }

        public bool Monitor()
        {
            return true;
        }


        public void SetPMAuto()
        {
            _entity.SetAuto();
        }

        /// <summary>
        /// Idle purge, idle clean, pre-job and complete-job all use InvokeClean with the same
        /// arguments; only the task type differs, which is what CheckTaskDone and the idle
        /// conditions test.
        /// </summary>
        public bool IdlePurgeProcess(string recipeName)
        {
            _task = TaskType.IdlePurgeProcess;
            _entityTaskToken = _entity.InvokeClean(recipeName, "", false);
            LogTaskStart(_task, $"recipe: {recipeName}, clean: {false}, with wafer: {false}");

            return _entityTaskToken != InvalidToken;
        }

        public bool IdleCleanProcess(string recipeName)
        {
            _task = TaskType.IdleCleanProcess;
            _entityTaskToken = _entity.InvokeClean(recipeName, "", false);
            LogTaskStart(_task, $"recipe: {recipeName}, clean: {true}, with wafer: {false}");
            return _entityTaskToken != InvalidToken;
        }

        /// <summary>
        /// Armed by PreJobClean and cleared only by ResetClean with jobClean; JobClean starts a
        /// pre-job recipe only while it is set.
        /// </summary>
        private bool _waitPreJobClean;


        /// <summary>
        /// Arms the pre-job clean only when both the job-clean switch and the pre-job switch are
        /// enabled in config.
        /// </summary>
        public void PreJobClean()
        {
            bool enableJobClean = SC.GetValue<bool>($"{Module}.JobClean.IsEnabled");
            bool enablePreJobClean = SC.GetValue<bool>(($"{Module}.JobClean.EnablePreJobClean"));
            _waitPreJobClean = enableJobClean && enablePreJobClean;
        }

        public bool PreJobProcess(string recipeName)
        {
            _task = TaskType.PreJobProcess;
            _entityTaskToken = _entity.InvokeClean(recipeName, "", false);
            LogTaskStart(_task, $"recipe: {recipeName}, clean: {true}, with wafer: {false}");
            return _entityTaskToken != InvalidToken;
        }

        /// <summary>
        /// Armed by CompleteJobClean. While set it also blocks IsAvailable outside ATM mode.
        /// JobClean clears it after one attempt whether or not the recipe started.
        /// </summary>
        private bool _waitCompletejobClean;


        public void CompleteJobClean()
        {
            bool enableJobClean = SC.GetValue<bool>($"{Module}.JobClean.IsEnabled");
            bool enableCompleteJobClean = SC.GetValue<bool>(($"{Module}.JobClean.EnableCompleteJobClean"));
            _waitCompletejobClean = enableJobClean && enableCompleteJobClean;
        }

        public bool CompleteJobProcess(string recipeName)
        {
            _task = TaskType.CompleteJobProcess;
            _entityTaskToken = _entity.InvokeClean(recipeName, "", false);
            LogTaskStart(_task, $"recipe: {recipeName}, clean: {true}, with wafer: {false}");
            return _entityTaskToken != InvalidToken;
        }

        /// <summary>
        /// Stopwatch.Restart zeroes the elapsed time and starts counting again.
        /// </summary>
        internal void ResetIdlePurgeTime()
        {
            IdlePurgeTimer.Restart();
        }

        internal void ResetIdleCleanTime()
        {
            IdleCleanTimer.Restart();
        }

        /// <summary>
        /// Stop keeps the elapsed value but clears IsRunning, so the monitors publish a next-run
        /// time of 0 until R restarts the timer. Always returns true.
        /// </summary>
        public bool ResetClean(bool resetPurge, bool resetClean, bool jobClean)
        {
            if (resetPurge)
            {
                IdlePurgeTrig.RST = true;
                IdlePurgeTimer.Stop();
                IdlePurgeTime = 0;
            }

            if (resetClean)
            {
                IdleCleanTrig.RST = true;
                IdleCleanTimer.Stop();
                IdleCleanTime = 0;
            }

            if (jobClean)
            {
                _waitPreJobClean = false;
                _waitCompletejobClean = false;
                PreJobCleanTrig.RST = true;
                PreJobCleanTimer.Stop();
            }

            return true;
        }

        /// <summary>
        /// The out values are not used here; each helper reads its own enable settings.
        /// </summary>
        public void MonitorCleanTasks()
        {
            if (SC.GetValue<bool>("System.IsATMMode")) return;

            IdlePurge(out bool purgeEn);

            IdleClean(out bool cleanEn);

            JobClean(out bool jobCleanEn);
        }

        /// <summary>
        /// The idle condition holds when the module is idle or not running an idle clean, cleaning
        /// is enabled and no wafer is in slot 0. Reading IsIdle here can clear a finished task.
        /// </summary>
        private void IdleClean(out bool cleanEn)
        {
            // idle clean
            bool pmHasWafer = Singleton<WaferManager>.Instance.CheckHasWafer(Module, 0);
            cleanEn = SC.GetValue<bool>($"{Module}.IdleClean.IsEnabled");
            IdleCleanTrig.CLK = (IsIdle || _task != TaskType.IdleCleanProcess) && cleanEn && !pmHasWafer;
            if (IdleCleanTrig.R)
            {
                LOG.Write($"{Module} idle clean start calc elapse time");
                IdleCleanTimer.Restart();
            }

            if (IdleCleanTrig.T)
            {
                LOG.Write($"{Module} idle clean stopped calc elapse time");
                ResetClean(false, true, false);
            }

            if (IdleCleanTimer.IsRunning)
            {
                // Example: 125,400 ms elapsed gives 125 s; with a dwell of 300 s, 175 s remain. A
                // negative remainder is clamped to 0.
                IdleCleanTime = (int)IdleCleanTimer.ElapsedMilliseconds / 1000;
                int dwellTime = SC.GetValue<int>($"{Module}.IdleClean.IdleCleanTime");
                int remainTime = dwellTime - IdleCleanTime;
                if (remainTime < 0)
                    remainTime = 0;

                if (cleanEn)
                {
                    // When the dwell has run out and the module is available, the recipe is
                    // checked. An empty recipe name or a wafer present stops the timer through
                    // ResetClean, so the countdown waits for the next R.
                    if (remainTime <= 0 && IsAvailable)
                    {
                        //时间到
                        string recipe = SC.GetStringValue($"{Module}.IdleClean.IdleCleanRecipe");
                        if (string.IsNullOrEmpty(recipe))
                        {
                            _trigIdleCleanFailed.CLK = true;
                            LOG.Write($"{Module} Idle clean can not run, recipe is empty");
                            ResetClean(false, true, false);
                        }
                        else if (pmHasWafer)
                        {
                            _trigIdleCleanFailed.CLK = true;
                            LOG.Write($"{Module} Idle clean can not run, has wafer");
                            ResetClean(false, true, false);
                        }
                        else
                        {
                            _trigIdleCleanFailed.CLK = false;
                            LOG.Write($"{Module} Start run idle Clean recipe {recipe}");
                            // Idle clean recipes are looked up under the module name. Idle purge
                            // uses an "ALD\Process\" prefix instead.
                            IdleCleanProcess($"{Module}\\" + recipe);
                        }

                        if (_trigIdleCleanFailed.Q)
                        {
                            EV.PostWarningLog(Module.ToString(), "Can not run idle clean recipe");
                        }
                    }
                }
                else
                {
                    // With idle clean disabled, 0 is published even though the timer may still be
                    // running.
                    remainTime = 0;
                }

                IdleCleanNextRunTime = remainTime;
            }
            else
            {
                IdleCleanNextRunTime = 0;
            }
        }

        /// <summary>
        /// Mirrors IdleClean, using the IdlePurge config keys and trigger. The countdown and launch
        /// branch run only while purgeEn is true.
        /// </summary>
        private void IdlePurge(out bool purgeEn)
        {
            // idle purge, prepare

            bool pmHasWafer = Singleton<WaferManager>.Instance.CheckHasWafer(Module, 0);
            purgeEn = false;
            IdlePurgeTrig.CLK = (IsIdle || _task != TaskType.IdlePurgeProcess) && purgeEn && !pmHasWafer;
            if (IdlePurgeTrig.R)
            {
                LOG.Write($"{Module} idle purge start calc elapse time");
                IdlePurgeTimer.Restart();
            }

            if (IdlePurgeTrig.T)
            {
                LOG.Write($"{Module} idle purge stopped calc elapse time");
                ResetClean(true, false, false);
            }

            if (IdlePurgeTimer.IsRunning)
            {
                IdlePurgeTime = (int)IdlePurgeTimer.ElapsedMilliseconds / 1000;
                int dwellTime = SC.GetValue<int>($"{Module}.IdlePurge.IdlePurgeTime");
                int remainTime = dwellTime - IdlePurgeTime;
                if (remainTime < 0)
                    remainTime = 0;

                if (purgeEn)
                {
                    if (remainTime <= 0 && IsAvailable)
                    {
                        //时间到
                        string recipe = SC.GetStringValue($"{Module}.IdlePurge.IdlePurgeRecipe");
                        if (string.IsNullOrEmpty(recipe))
                        {
                            _trigIdlePurgeFailed.CLK = true;
                            LOG.Write($"{Module} Idle purge can not run, recipe is empty");
                            ResetClean(true, false, false);
                        }
                        else if (pmHasWafer)
                        {
                            _trigIdlePurgeFailed.CLK = true;
                            LOG.Write($"{Module} Idle purge can not run, has wafer");
                            ResetClean(true, false, false);
                        }
                        else
                        {
                            _trigIdlePurgeFailed.CLK = false;
                            LOG.Write($"{Module} Start run idle purge recipe {recipe}");
                            IdlePurgeProcess("ALD\\Process\\" + recipe);
                        }

                        if (_trigIdlePurgeFailed.Q)
                        {
                            EV.PostWarningLog(Module.ToString(), "Can not run idle purge recipe");
                        }
                    }
                }
                else
                {
                    remainTime = 0;
                }

                IdlePurgeNextRunTime = remainTime;
            }
            else
            {
                IdlePurgeNextRunTime = 0;
            }
        }

        /// <summary>
        /// Handles the complete-job clean before the pre-job clean. The complete-job recipe starts
        /// once per armed flag when the module is idle and a recipe is configured.
        /// </summary>
        private void JobClean(out bool jobCleanEn)
        {
            bool pmHasWafer = Singleton<WaferManager>.Instance.CheckHasWafer(Module, 0);

            // job clean
            jobCleanEn = SC.GetValue<bool>($"{Module}.JobClean.IsEnabled");
            bool enablePrejobClean = SC.GetValue<bool>(($"{Module}.JobClean.EnablePreJobClean"));
            bool enableCompleteJobClean = SC.GetValue<bool>(($"{Module}.JobClean.EnableCompleteJobClean"));

            if (jobCleanEn && enableCompleteJobClean && _waitCompletejobClean && IsIdle)
            {
                string recipe = SC.GetStringValue($"{Module}.JobClean.CompleteJobCleanRecipe");
                if (string.IsNullOrEmpty(recipe))
                {
                    EV.PostWarningLog(Module.ToString(), "complete job clean can not run, recipe is empty");
                }
                else if (pmHasWafer)
                {
                    EV.PostWarningLog(Module.ToString(), "complete job clean can not run, has wafer");
                }
                else
                {
                    EV.PostInfoLog(Module.ToString(), "Start run complete job clean recipe " + recipe);
                    CompleteJobProcess($"{Module}\\" + recipe);
                }
                _waitCompletejobClean = false;
            }

            // The pre-job timer runs while job clean and pre-job clean are enabled and the module
            // is idle. Leaving that condition can lead to ResetClean, which also disarms both
            // job-clean flags.
            PreJobCleanTrig.CLK = jobCleanEn && enablePrejobClean && IsIdle;
            if (PreJobCleanTrig.R)
            {
                PreJobCleanTimer.Restart();
            }

            if (PreJobCleanTrig.T)
            {
                ResetClean(false, false, true);
            }

            if (PreJobCleanTimer.IsRunning && _waitPreJobClean)
            {
                PreJobCleanTime = (int)PreJobCleanTimer.ElapsedMilliseconds / 1000;
                int dwellTime = SC.GetValue<int>($"{Module}.JobClean.IdleCleanTime");
                // Example: with a dwell of 60 s, 61.9 s elapsed truncates to 61, so 61 ≥ 60 and
                // the recipe is attempted. This repeats on each pass while the flag stays set.
                if (PreJobCleanTime >= dwellTime)
                {
                    string recipe = SC.GetStringValue($"{Module}.JobClean.PreJobCleanRecipe");
                    if (string.IsNullOrEmpty(recipe))
                    {
                        EV.PostWarningLog(Module.ToString(), "pre job clean can not run, recipe is empty");
                    }
                    else if (pmHasWafer)
                    {
                        EV.PostWarningLog(Module.ToString(), "pre job clean can not run, has wafer");
                    }
                    else
                    {
                        EV.PostInfoLog(Module.ToString(), "Start run pre job clean recipe " + recipe);
                        PreJobProcess($"{Module}\\" + recipe);
                    }
                }
            }
        }
    }
}
