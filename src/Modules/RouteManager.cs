/*
 * Runs the system-level state machine that takes operator and host commands, checks them against
 * the current state and drives the homing, manual transfer, return-all-wafer and automatic job
 * routines. Most commands arrive through OP subscriptions and go through CheckToPostMessage, which
 * queues them as fsm messages. The transition table then calls the matching handler: a start
 * handler arms a routine, and the TIMER handler of the resulting state polls that routine until it
 * reports DONE or FAIL. A FAIL result posts MSG.ERROR, which any state turns into Error, and RESET
 * sends a reset to the EFEM, the process modules, the device entity and the host alarm list.
 * Status is published through DATA subscriptions that read the fsm state, and alarm events are
 * forwarded to the EFEM or PM entity named as their source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VirgoRT.Instances;
using VirgoRT.HostWrapper;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using VirgoCommon;
using Torrozo.Core.RT.IOCore;
using MECF.Framework.Common.SubstrateTrackings;
using VirgoRT.Module;
using Torrozo.Core.Common.TransferRobotCommand;
using MECF.Framework.Common.Equipment;
using Torrozo.Core.Common;

namespace VirgoRT.Modules
{
    /// <summary>
    /// 处理System级别指令下发逻辑设计
    /// </summary>
    internal class RouteManager : Entity, IEntity
    {
        /// <summary>
        /// Routine for a single wafer move, created in Init. The Transfer state drives it through
        /// fStartTransfer and fTransfer, and it is cleared when leaving Transfer and by fError or
        /// FsmAbort while in Transfer.
        /// </summary>
        private ManualTransfer _manualTransfer;
        /// <summary>
        /// Routine behind the ReturnWafer state. FsmStartReturnWafer starts it, and
        /// FsmExitReturnWafer clears it on every exit from that state.
        /// </summary>
        private ReturnAllWafer _returnWafer;
        /// <summary>
        /// Set by fJobDone and by the auto-mode monitors when either load port reports
        /// NotifyJobDone; only the CassetteLeave message clears it. It is published as
        /// System.IsWaitUnload only while in auto mode.
        /// </summary>
        private bool _isWaitUnload;

        /// <summary>
        /// EFEM is always created. PMA and PMB stay null unless System.PMAIsInstalled or
        /// System.PMBIsInstalled is set, which is why each use of them goes through the
        /// null-conditional operator.
        /// </summary>
        public EfemEntity EFEM { get; private set; }
        public PMEntity PMA { get; private set; }
        public PMEntity PMB { get; private set; }

        public bool IsAutoIdle => fsm.State == (int)RtState.AutoIdle;
        /// <summary>
        /// Auto mode covers both Ready (jobs running) and AutoIdle, while IsAutoIdle matches only
        /// AutoIdle.
        /// </summary>
        public bool IsAutoMode => fsm.State == (int)RtState.Ready || fsm.State == (int)RtState.AutoIdle;

        #region KEY VARIABLE
        public string Name { get; set; }

        public bool IsInit => fsm.State == (int)RtState.Init;

        public bool IsIdle => fsm.State == (int)RtState.Idle;

        public bool IsAlarm => fsm.State == (int)RtState.Error;

        /// <summary>
        /// Unlike IsAlarm, this reflects the child entities rather than this fsm, and a PM that is
        /// not installed counts as not in error.
        /// </summary>
        public bool IsEntityError => (EFEM?.IsError ?? false) || (PMA?.IsError ?? false) || (PMB?.IsError ?? false);

        /// <summary>
        /// AutoIdle, Ready, Homing, Transfer and ReturnWafer all count as running. So in AutoIdle,
        /// System.IsBusy is true while System.IsIdle is also true.
        /// </summary>
        public bool IsRunning => !IsInit && !IsAlarm && !IsIdle;

        #endregion

        #region Routine
        /// <summary>
        /// Created in Init, not here. The auto-mode handlers use it without a null check.
        /// </summary>
        private AutoTransfer _auto = null;

        /// <summary>
        /// One instance is reused for every homing run; FsmMonitorHome clears it after DONE or
        /// FAIL.
        /// </summary>
        private HomeAll _homeAll = new HomeAll();
        #endregion


        /// <summary>
        /// Message ids for this fsm. The integer value of each member is what CheckToPostMessage
        /// posts and what the transition table matches, and warning texts cast the id back to MSG
        /// to name it.
        /// </summary>
        public enum MSG
        {
            MoveWafer,
            ReturnWafer,
            HomeUnit,
            PauseAuto,
            ResumeAuto,
            Stop,
            StartCycle,

            HOME, RESET, ABORT, ERROR,

            SetAutoMode,
            SetManualMode,
            ResetIdleCleanTime,
            ResetIdlePurgeTime,
            CreateJob,
            PauseJob,
            ResumeJob,
            StartJob,
            StopJob,
            AbortJob,
            JobDone,
            CassetteLeave,
            Map,
            ReturnAllWafer
        }

        /// <summary>
        /// The child entities are created before the table and the subscriptions. The fsm is
        /// created before BuildTransitionTable registers transitions on it, and before any DATA
        /// lambda can read its state.
        /// </summary>
        public RouteManager()
        {
            Name = "System";

            EFEM = new EfemEntity();
            if (SC.GetValue<bool>("System.PMAIsInstalled")) PMA = new PMEntity(ModuleName.PMA);
            if (SC.GetValue<bool>("System.PMBIsInstalled")) PMB = new PMEntity(ModuleName.PMB);

            fsm = new StateMachine<RouteManager>(Name, (int)RtState.Init, 50);

            BuildTransitionTable();
            SubscribeDataVariable();
            SubscribeOperation();

            Running = true;
        }

        /// <summary>
        /// Each Transition names a source state, a message, a handler and a target state. A true
        /// result from the handler takes the move and false keeps the current state. That is why
        /// start handlers return true only for Result.RUN and monitors only for Result.DONE.
        /// </summary>
        private void BuildTransitionTable()
        {
            #region Enter and Exit Transition
            // Exit handlers run for any message (FSM_MSG.ALL) that leaves the state and release
            // the routine that state owns.
            EnterExitTransition(RtState.Ready, fEnterAutoRunning, FSM_MSG.ALL, fExitAutoTransfer);
            EnterExitTransition(RtState.Transfer, null, FSM_MSG.ALL, fExitTransfer);
            EnterExitTransition(RtState.Idle, fEnterIdle, FSM_MSG.ALL, fExitIdle);
            EnterExitTransition(RtState.ReturnWafer, null, FSM_MSG.ALL, FsmExitReturnWafer);
            #endregion

            #region Transition

            #region Manual
            // HOME is accepted only from Init, Idle and Error, and Homing then polls _homeAll on
            // every TIMER tick.
            Transition(RtState.Init, MSG.HOME, FsmStartHome, RtState.Homing);
            Transition(RtState.Idle, MSG.HOME, FsmStartHome, RtState.Homing);
            Transition(RtState.Error, MSG.HOME, FsmStartHome, RtState.Homing);
            Transition(RtState.Homing, FSM_MSG.TIMER, FsmMonitorHome, RtState.Idle);
            Transition(RtState.Homing, MSG.ERROR, fError, RtState.Error);
            // An aborted home returns to Init rather than Idle. Manual moves and auto mode both
            // start only from Idle, so a new HOME is needed first.
            Transition(RtState.Homing, MSG.ABORT, FsmAbort, RtState.Init);

            // RESET is accepted in every state, but fStartReset takes the move to Idle only from
            // Error; in other states the resets are sent and the state stays.
            AnyStateTransition(MSG.RESET, fStartReset, RtState.Idle);

            // Both this class's MSG.ERROR and the framework's FSM_MSG.ERROR lead to Error from any
            // state.
            AnyStateTransition(MSG.ERROR,fError, RtState.Error);
            AnyStateTransition((int)FSM_MSG.ERROR, fError, (int)RtState.Error);
            // Clearing the wait-for-unload flag never changes the system state.
            AnyStateTransition(MSG.CassetteLeave, fCassetteLeave, FSM_STATE.SAME_STATE);

            // Auto mode can be entered only from Idle, and fStartAutoTransfer must bring the auto
            // routine to RUN for the move to AutoIdle.
            Transition(RtState.Idle, MSG.SetAutoMode, fStartAutoTransfer, RtState.AutoIdle);
            #endregion

            #region Auto
            // In Ready, each TIMER tick runs fAutoTransfer, and only a DONE result returns to
            // Idle. A finished job set normally leaves through the JobDone message to AutoIdle.
            Transition(RtState.Ready, FSM_MSG.TIMER, fAutoTransfer, RtState.Idle);
            Transition(RtState.Ready, MSG.ABORT, fAbortAutoTransfer, RtState.Idle);
            Transition(RtState.Ready, MSG.JobDone, fJobDone, RtState.AutoIdle);

            // Job commands in Ready keep the state. In AutoIdle only StartJob moves on, to Ready.
            Transition(RtState.Ready, MSG.CreateJob, FsmCreateJob, RtState.Ready);
            Transition(RtState.Ready, MSG.StartJob, FsmStartJob, RtState.Ready);
            Transition(RtState.Ready, MSG.PauseJob, FsmPauseJob, RtState.Ready);
            Transition(RtState.Ready, MSG.ResumeJob, FsmResumeJob, RtState.Ready);
            Transition(RtState.Ready, MSG.StopJob, FsmStopJob, RtState.Ready);
            Transition(RtState.Ready, MSG.AbortJob, FsmAbortJob, RtState.Ready);
            Transition(RtState.Ready, MSG.Map, FsmMap, RtState.Ready);
            Transition(RtState.Ready, MSG.ResetIdleCleanTime, FsmResetIdleCleanTime, RtState.Ready);
            Transition(RtState.Ready, MSG.ResetIdlePurgeTime, FsmResetIdlePurgeTime, RtState.Ready);          
            #endregion

            #region AutoIdle
            // AutoIdle keeps polling the auto routine, so the load-port job-done flags stay
            // current while no job runs.
            Transition(RtState.AutoIdle, FSM_MSG.TIMER, FsmMonitorAutoIdle, RtState.AutoIdle);
            Transition(RtState.AutoIdle, MSG.SetManualMode, FsmStartSetManualMode, RtState.Idle);

            Transition(RtState.AutoIdle, MSG.CreateJob, FsmCreateJob, RtState.AutoIdle);
            Transition(RtState.AutoIdle, MSG.StartJob, FsmStartJob, RtState.Ready);
            Transition(RtState.AutoIdle, MSG.PauseJob, FsmPauseJob, RtState.AutoIdle);
            Transition(RtState.AutoIdle, MSG.ResumeJob, FsmResumeJob, RtState.AutoIdle);
            Transition(RtState.AutoIdle, MSG.StopJob, FsmStopJob, RtState.AutoIdle);
            Transition(RtState.AutoIdle, MSG.AbortJob, FsmAbortJob, RtState.AutoIdle);
            Transition(RtState.AutoIdle, MSG.Map, FsmMap, RtState.AutoIdle);
            Transition(RtState.AutoIdle, MSG.ResetIdleCleanTime, FsmResetIdleCleanTime, RtState.AutoIdle);
            Transition(RtState.AutoIdle, MSG.ResetIdlePurgeTime, FsmResetIdlePurgeTime, RtState.AutoIdle);
            #endregion


            // Manual moves start only from Idle. Transfer polls the routine each tick and returns
            // to Idle on DONE or on ABORT.
            Transition(RtState.Idle, MSG.MoveWafer, fStartTransfer, RtState.Transfer);
            Transition(RtState.Transfer, FSM_MSG.TIMER, fTransfer, RtState.Idle);
            Transition(RtState.Transfer, MSG.ABORT, FsmAbort, RtState.Idle);

            // Same start, poll and abort pattern as Transfer, using the return-all-wafer routine.
            Transition(RtState.Idle, MSG.ReturnAllWafer, FsmStartReturnWafer, RtState.ReturnWafer);
            Transition(RtState.ReturnWafer, FSM_MSG.TIMER, FsmMonitorReturnWafer, RtState.Idle);
            Transition(RtState.ReturnWafer, MSG.ABORT, FsmAbort, RtState.Idle);
            #endregion
        }       

        /// <summary>
        /// Checks the table before posting, so a command with no transition from the current state
        /// is logged and answered false instead of being queued. For example, MoveWafer in Ready
        /// logs "System is in Ready state，can not do MoveWafer" and posts nothing.
        /// </summary>
        public bool CheckToPostMessage(int msg, params object[] args)
        {
            if (!fsm.FindTransition(fsm.State, msg))
            {
                EV.PostWarningLog(Name, $"{Name} is in {(RtState)fsm.State} state，can not do {(MSG)msg}");
                return false;
            }

            fsm.PostMsg(msg, args);
            return true;
        }

        /// <summary>
        /// Same state check as CheckToPostMessage, but it hands the reason back to the caller and
        /// posts nothing. StartCycle additionally needs Ready or AutoIdle. On success, reason is
        /// set to the empty string.
        /// </summary>
        public bool Check(int msg, out string reason, params object[] args)
        {
            if (!fsm.FindTransition(fsm.State, msg))
            {
                reason = $"{Name} is in {(RtState)fsm.State} state，can not do {(MSG)msg}";
                return false;
            }
            if (msg == (int)RouteManager.MSG.StartCycle)
            {
                if (!IsAutoMode)
                {
                    reason = $"can not do {msg.ToString()}, isn't auto mode.";
                    return false;
                }
            }
            reason = "";
            return true;
        }

        /// <summary>
        /// Each value is a lambda, so it is worked out from the fsm state at the time it is read
        /// rather than fixed at subscription.
        /// </summary>
        private void SubscribeDataVariable()
        {
            DATA.Subscribe("Rt.Status", () => ((RtState)fsm.State).ToString());
            DATA.Subscribe(ModuleName.System.ToString(), "AlarmEvent", EV.GetAlarmEvent);
            DATA.Subscribe("System.IsAutoMode", () => IsAutoMode);
            DATA.Subscribe("System.IsIdle", () => IsIdle || IsInit || IsAutoIdle);
            DATA.Subscribe("System.IsAlarm", () => IsAlarm || IsEntityError);
            DATA.Subscribe("System.IsBusy", () => IsRunning);
            DATA.Subscribe("System.IsWaitUnload", () => _isWaitUnload && IsAutoMode);
			DATA.Subscribe("System.IsConnectedWithHost", () => Singleton<FaManager>.Instance.IsConnected);
            // EquipmentMode publishes 0 in auto mode (Ready or AutoIdle) and 1 otherwise.
            DATA.Subscribe("EquipmentMode", () => IsAutoMode ? 0 : 1, SubscriptionAttribute.FLAG.PUBLISH);
            // EquipmentStatus codes are Init 0, Idle or AutoIdle 1 and Error 3; every other state
            // reports 2, so Homing, Transfer, ReturnWafer and Ready all publish 2.
            DATA.Subscribe("EquipmentStatus", () =>
            {
                if (IsInit) return 0;
                if (IsIdle || fsm.State == (int)RtState.AutoIdle) return 1;
                if (IsAlarm) return 3;
                return 2;
            }, SubscriptionAttribute.FLAG.PUBLISH);
        }
        /// <summary>
        /// Maps operation names to handlers. Most forward to CheckToPostMessage, so the fsm state
        /// decides acceptance. Wafer create, delete and size changes, the config write, and
        /// manual-mode load-port mapping act at once without that state check.
        /// </summary>
        private void SubscribeOperation()
        {
            OP.Subscribe("CreateWafer", InvokeCreateWafer);
            OP.Subscribe("DeleteWafer", InvokeDeleteWafer);
            OP.Subscribe("ReturnWafer", InvokeReturnWafer);

            // Exactly the first two arguments are passed on to the return-all-wafer routine; with
            // fewer than two, the indexing throws.
            OP.Subscribe($"{ModuleName.System}.ReturnAllWafer", (cmd, args) => { return CheckToPostMessage((int)MSG.ReturnAllWafer, args[0], args[1]); });
            // Expects nine arguments: source name, source slot, destination name and destination
            // slot, then bool, int, bool, int and string values passed on in order. Unknown module
            // names are rejected with a warning. The other values are cast directly, so a wrong
            // type throws InvalidCastException instead of returning false.
            OP.Subscribe($"{ModuleName.System}.MoveWafer", (cmd, args) =>
            {
                ModuleName source;
                if (!Enum.TryParse((string)args[0], out source))
                {
                    EV.PostWarningLog(Name, $"Parameter source {(string)args[0]} not valid");
                    return false;
                }
                ModuleName destination;
                if (!Enum.TryParse((string)args[2], out destination))
                {
                    EV.PostWarningLog(Name, $"Parameter destination {(string)args[2]} not valid");
                    return false;
                }
                return CheckToPostMessage((int)MSG.MoveWafer, source, (int)args[1], destination, (int)args[3], (bool)args[4],
                    (int)args[5], (bool)args[6], (int)args[7], (string)args[8]);
            });
            OP.Subscribe("System.HomeAll", (cmd, args) =>
            {
                return CheckToPostMessage((int)MSG.HOME);
            });
            OP.Subscribe("System.Abort", (cmd, args) =>
            {
                return CheckToPostMessage((int)MSG.ABORT);
            });
            OP.Subscribe("System.Reset", (cmd, args) =>
            {
                return CheckToPostMessage((int)MSG.RESET);
            });
            OP.Subscribe("System.SetAutoMode", (cmd, args) =>
            {
                return CheckToPostMessage((int)MSG.SetAutoMode);
            });
            OP.Subscribe("System.SetManualMode", (cmd, args) =>
            {
                return CheckToPostMessage((int)MSG.SetManualMode);
            });

            #region CreateJob
            // Job operations pass only their first argument: CreateJob passes a Dictionary and the
            // others pass the job name string, matching the casts in the Fsm job handlers.
            OP.Subscribe("System.CreateJob", (cmd, args) =>
            {
                return CheckToPostMessage((int)MSG.CreateJob, args[0]);
            });
            OP.Subscribe("System.StartJob", (cmd, args) =>
            {
                return CheckToPostMessage((int)MSG.StartJob, args[0]);
            });
            OP.Subscribe("System.PauseJob", (cmd, args) =>
            {
                return CheckToPostMessage((int)MSG.PauseJob, args[0]);
            });
            OP.Subscribe("System.ResumeJob", (cmd, args) =>
            {
                return CheckToPostMessage((int)MSG.ResumeJob, args[0]);
            });
            OP.Subscribe("System.StopJob", (cmd, args) =>
            {
                return CheckToPostMessage((int)MSG.StopJob, args[0]);
            });
            OP.Subscribe("System.AbortJob", (cmd, args) =>
            {
                return CheckToPostMessage((int)MSG.AbortJob, args[0]);
            });
            OP.Subscribe("LP1.Map", (cmd, args) =>
            {
                // In auto mode the map request goes through the fsm, which accepts it only in
                // Ready or AutoIdle and hands it to the auto routine.
                if (IsAutoMode)
                {
                    return CheckToPostMessage((int)MSG.Map, ModuleName.LoadPort1.ToString());
                }
                // In manual mode the load port is mapped directly by the EFEM. A result equal to
                // FSM_MSG.NONE is treated as not accepted.
                return EFEM.InvokeMap(ModuleName.LP1.ToString()) != (int)FSM_MSG.NONE;
            });

            OP.Subscribe("LP2.Map", (cmd, args) =>
            {
                if (IsAutoMode)
                {
                    return CheckToPostMessage((int)MSG.Map, ModuleName.LoadPort2.ToString());
                }
                return EFEM.InvokeMap(ModuleName.LP2.ToString()) != (int)FSM_MSG.NONE;
            });

            //Just for modify  value
            OP.Subscribe(RtOperation.SetIntValue.ToString(), (name, args) =>
            {
                // Writes args[1] to the config item named in args[0] when that path is not blank.
                // The operation returns true even when nothing was written.
                string path = args[0] as string;
                if (!string.IsNullOrWhiteSpace(path) && args.Length > 1)
                {
                    SC.SetItemValue(path, args[1]);
                }
                return true;
            });
            #endregion

            OP.Subscribe("System.ResetIdleCleanTime", (cmd, args) =>
            {
                return CheckToPostMessage((int)MSG.ResetIdleCleanTime, args[0]);
            });

            OP.Subscribe("System.ResetIdlePurgeTime", (cmd, args) =>
            {
                return CheckToPostMessage((int)MSG.ResetIdlePurgeTime, args[0]);
            });

            OP.Subscribe("System.SetWaferSize", (cmd, args) =>
            {
                // Only the size strings "3", "4" and "6" are accepted, and each updates slot 0 of
                // the load port named in args[0]. Any other size only logs a warning, and the
                // operation returns true either way.
                var loadPort = (string)args[0];
                var size = (string)args[1];
                switch (size)
                {
                    case "3":
                        Singleton<WaferManager>.Instance.UpdateWaferSize(loadPort.Converter(), 0, WaferSize.WS3);
                        break;

                    case "4":
                        Singleton<WaferManager>.Instance.UpdateWaferSize(loadPort.Converter(), 0, WaferSize.WS4);
                        break;

                    case "6":
                        Singleton<WaferManager>.Instance.UpdateWaferSize(loadPort.Converter(), 0, WaferSize.WS6);
                        break;

                    default:
                        EV.PostWarningLog(ModuleName.System.ToString(), $"wafer size {size} not valid");
                        break;
                }
                return true;
            });

            OP.Subscribe("System.CassetteLeave", (cmd, args) =>
            {
                return CheckToPostMessage((int)MSG.CassetteLeave);
            });
        }

        #region Common Base Routine
        /// <summary>
        /// Creates the manual transfer routine, hooks alarm events and initialises the child
        /// entities (PMA and PMB only when installed). The auto and return-all-wafer routines are
        /// created afterwards.
        /// </summary>
        protected override bool Init()
        {
            _manualTransfer = new ManualTransfer();
            Singleton<EventManager>.Instance.OnAlarmEvent += Instance_OnAlarmEvent;
            EFEM.Initialize();
            PMA?.Initialize();
            PMB?.Initialize();
            _auto = new AutoTransfer();
            _returnWafer = new ReturnAllWafer();
            return true;
        }

        /// <summary>
        /// Turns an event level into a message for the entity named as the source: Warning becomes
        /// FSM_MSG.WARNING, Alarm becomes FSM_MSG.ERROR and any other level is sent as FSM_MSG.ALL,
        /// with the id and description as arguments. Other sources are ignored, and a PM source is
        /// dropped when that PM is not installed.
        /// </summary>
        private void Instance_OnAlarmEvent(EventItem obj)
        {
            var tEFM_MSG = FSM_MSG.ALL;
            if (obj.Level == EventLevel.Warning) tEFM_MSG = FSM_MSG.WARNING;
            else if (obj.Level == EventLevel.Alarm) tEFM_MSG = FSM_MSG.ERROR;
            switch (obj.Source)
            {
                case "PMA":
                    PMA?.PostMsg(tEFM_MSG, obj.Id, obj.Description);
                    break;
                case "PMB":
                    PMB?.PostMsg(tEFM_MSG, obj.Id, obj.Description);
                    break;
                case "EFEM":
                    EFEM?.PostMsg(tEFM_MSG, obj.Id, obj.Description);
                    break;
            }
        }

        protected override void Term()
        {
            PMA?.Terminate();
            PMB?.Terminate();
            EFEM.Terminate();
        }
        #endregion

        #region FSM Method

        /// <summary>
        /// True only when the home routine reaches RUN, which lets Init, Idle or Error move to
        /// Homing; any other start result keeps the current state.
        /// </summary>
        private bool FsmStartHome(object[] objs)
        {
            Result ret = _homeAll.Start();
            return ret == Result.RUN;
        }

        /// <summary>
        /// DONE moves Homing to Idle. FAIL clears the routine and posts MSG.ERROR, and returning
        /// false keeps Homing until that message is handled and moves the system to Error.
        /// </summary>
        private bool FsmMonitorHome(object[] objs)
        {
            Result ret = _homeAll.Monitor();
            if (ret == Result.DONE)
            {
                _homeAll.Clear();
                return true;
            }
            else if (ret == Result.FAIL)
            {
                _homeAll.Clear();
                PostMsg(MSG.ERROR);
            }
            return false;
        }

        /// <summary>
        /// Reached from Homing, or from any state on MSG.ERROR or FSM_MSG.ERROR. Here only an
        /// active manual transfer is cleared.
        /// </summary>
        private bool fError(object[] objs)
        {
            if (fsm.State == (int)RtState.Transfer)
            {
                _manualTransfer.Clear();
            }
           
            return true;
        }

        #region Auto mode methods

        private bool fEnterIdle(object[] param)
        {
            return true;
        }

        private bool fExitIdle(object[] param)
        {
            return true;
        }

        /// <summary>
        /// Until every job is done, it returns false without touching _isWaitUnload. After that,
        /// the flag follows the two load ports' NotifyJobDone values. The target is AutoIdle in
        /// either case.
        /// </summary>
        private bool FsmMonitorAutoIdle(object[] param)
        {
            Result ret = _auto.Monitor();
            if (!_auto.CheckAllJobDone()) return false;

            // The casts need both polled values to be boxed bools; a null or another type throws.
            _isWaitUnload = (bool)DATA.Poll("LoadPort1.NotifyJobDone") || (bool)DATA.Poll("LoadPort2.NotifyJobDone");
            return ret == Result.DONE;
        }

        /// <summary>
        /// Refuses the move to Idle with a warning while a job is running; false keeps AutoIdle.
        /// </summary>
        private bool FsmStartSetManualMode(object[] objs)
        {
            if (_auto.HasJobRunning)
            {
                EV.PostWarningLog("System", "Can not change to manual mode, abort running job first");
                return false;
            }
            return true;
        }

        private bool fStartAutoTransfer(object[] objs)
        {
            Result ret = _auto.Start(objs);
            return ret == Result.RUN;
        }

        /// <summary>
        /// Each tick advances the auto routine and pops up the name of any job that has just
        /// completed. Once all jobs are done, it queues JobDone so that Ready moves to AutoIdle
        /// through fJobDone. If JobDone cannot be posted, the tick ends early with false. Only a
        /// DONE result from the routine itself moves Ready to Idle.
        /// </summary>
        private bool fAutoTransfer(object[] objs)
        {
            Result ret = _auto.Monitor();

            if (_auto.CheckJobJustDone(out var doneJobName))
            {
                EV.PostPopDialogMessage(EventLevel.Information, "Job complete", doneJobName);
            }
            if (_auto.CheckAllJobDone())
            {
                if (!CheckToPostMessage((int)MSG.JobDone))
                    return false;
            }
            _isWaitUnload = (bool)DATA.Poll("LoadPort1.NotifyJobDone") || (bool)DATA.Poll("LoadPort2.NotifyJobDone");

            return ret == Result.DONE;
        }

        private bool fEnterAutoRunning(object[] objs)
        {
            return true;
        }

        /// <summary>
        /// Runs on every exit from Ready, so leaving through JobDone, ABORT or an error also clears
        /// the auto routine.
        /// </summary>
        private bool fExitAutoTransfer(object[] objs)
        {
            _auto.Clear();
            return true;
        }

        /// <summary>
        /// Marks the system as waiting for unload until a CassetteLeave message arrives.
        /// </summary>
        private bool fJobDone(object[] objs)
        {
            _isWaitUnload = true;
            return true;
        }

        private bool fCassetteLeave(object[] objs)
        {
            _isWaitUnload = false;
            return true;
        }
        private bool fAbortAutoTransfer(object[] objs)
        {
            _auto.Clear();
            return true;
        }
        #endregion

        #region ReturnWafer
        /// <summary>
        /// A routine that fails or finishes at once returns false, so the state stays Idle and no
        /// monitoring starts.
        /// </summary>
        private bool FsmStartReturnWafer(object[] objs)
        {
            Result ret = _returnWafer.Start(objs);
            if (ret == Result.FAIL || ret == Result.DONE) return false;

            return ret == Result.RUN;
        }

        /// <summary>
        /// FAIL posts MSG.ERROR and stays in ReturnWafer until that message moves the system to
        /// Error; leaving runs FsmExitReturnWafer. DONE returns to Idle.
        /// </summary>
        private bool FsmMonitorReturnWafer(object[] objs)
        {
            Result ret = _returnWafer.Monitor(objs);
            if (ret == Result.FAIL)
            {
                PostMsg(MSG.ERROR);
                return false;
            }
            return ret == Result.DONE;
        }

        private bool FsmExitReturnWafer(object[] objs)
        {
            _returnWafer.Clear();
            return true;
        }  
        #endregion

        #region Manual transfer

        /// <summary>
        /// objs carry the nine MoveWafer values built by the System.MoveWafer operation or by
        /// InvokeReturnWafer. Only RUN moves Idle to Transfer.
        /// </summary>
        private bool fStartTransfer(object[] objs)
        {
            Result ret = _manualTransfer.Start(objs);
            if (ret == Result.FAIL || ret == Result.DONE) return false;
         
            return ret == Result.RUN;
        }

        /// <summary>
        /// FAIL posts MSG.ERROR and keeps Transfer until that message is handled; DONE returns to
        /// Idle, and fExitTransfer clears the routine in both cases.
        /// </summary>
        private bool fTransfer(object[] objs)
        {
            Result ret = _manualTransfer.Monitor(objs);
            if (ret == Result.FAIL)
            {
                PostMsg(MSG.ERROR);
                return false;
            }
            return ret == Result.DONE;
        }

        private bool fExitTransfer(object[] objs)
        {
            _manualTransfer.Clear();
            return true;
        }

        /// <summary>
        /// On every RESET, whatever the state, it resets the EFEM, any installed PM and the device
        /// entity, and clears the host alarms. It returns true only in Error, so RESET moves Error
        /// to Idle but otherwise keeps the state; for example, RESET during Transfer resets the
        /// devices and Transfer continues.
        /// </summary>
        private bool fStartReset(object[] objs)
        {
            EFEM.InvokeReset();
            PMA?.InvokeReset();
            PMB?.InvokeReset();
            Singleton<DeviceEntity>.Instance.PostMsg(DeviceEntity.MSG.RESET);
            Singleton<FaManager>.Instance.ClearAlarm(null);
            return fsm.State == (int) RtState.Error ? true : false;
        }      
        #endregion

        /// <summary>
        /// param[0] is the load-port name string from the LP1.Map or LP2.Map operation.
        /// </summary>
        private bool FsmMap(object[] param)
        {
            _auto.Map((string)param[0]);
            return true;
        }

        /// <summary>
        /// Returns false outside auto mode without asking the auto routine; in Ready or AutoIdle
        /// the answer comes from _auto.
        /// </summary>
        public bool CheckRecipeUsedInJob(string pathName)
        {
            if (!IsAutoMode) return false;
            return _auto.CheckRecipeUsedInJob(pathName);
        }

        /// <summary>
        /// Same mode gate as CheckRecipeUsedInJob, applied to sequences.
        /// </summary>
        public bool CheckSequenceUsedInJob(string pathName)
        {
            if (!IsAutoMode) return false;
            return _auto.CheckSequenceUsedInJob(pathName);
        }

        /// <summary>
        /// The job handlers forward to the auto routine and always return true, so any state change
        /// comes only from the table: StartJob in AutoIdle moves to Ready, and every other job
        /// message keeps the state.
        /// </summary>
        private bool FsmCreateJob(object[] param)
        {
            _auto.CreateJob((Dictionary<string, object>)param[0]);
            return true;
        }

        private bool FsmAbortJob(object[] param)
        {
            _auto.AbortJob((string)param[0]);
            return true;
        }

        private bool FsmStopJob(object[] param)
        {
            _auto.StopJob((string)param[0]);
            return true;
        }

        private bool FsmResumeJob(object[] param)
        {
            _auto.ResumeJob((string)param[0]);
            return true;
        }

        private bool FsmPauseJob(object[] param)
        {
            _auto.PauseJob((string)param[0]);
            return true;
        }

        private bool FsmStartJob(object[] param)
        {
            _auto.StartJob((string)param[0]);
            return true;
        }

        /// <summary>
        /// Used for ABORT from Homing, Transfer and ReturnWafer. It checks the current state and
        /// clears only the matching routine; in Homing none of the checks match.
        /// </summary>
        private bool FsmAbort(object[] param)
        {
            if (fsm.State == (int)RtState.Transfer)
            {
                _manualTransfer.Clear();
            }
            if (fsm.State == (int)RtState.Ready)
            {
                _auto.Clear();
            }
            if (fsm.State == (int)RtState.ReturnWafer)
            {
                _returnWafer.Clear();
            }
            return true;
        }

        /// <summary>
        /// Both idle-time resets pass the string in param[0] to the auto routine and keep the
        /// current auto state.
        /// </summary>
        private bool FsmResetIdlePurgeTime(object[] param)
        {
            _auto.ResetIdlePurgeTime((string)param[0]);
            return true;
        }

        private bool FsmResetIdleCleanTime(object[] param)
        {
            _auto.ResetIdleCleanTime((string)param[0]);
            return true;
        }

        /// <summary>
        /// Queues a MoveWafer from a wafer's current slot back to its origin station and slot.
        /// Load-port locations, invalid positions and empty slots are refused with a log and false.
        /// The values false, 0, false, 0 and "Blade1" fill the remaining MoveWafer arguments, so
        /// the move must still pass the Idle check in CheckToPostMessage.
        /// </summary>
        private bool InvokeReturnWafer(string arg1, object[] args)
        {
            ModuleName name = args[0].ToString().Converter();
            int index = (int)args[1];
            if (name.IsLoadPort())
            {
                // index + 1 turns the zero-based slot into the one-based number shown in messages.
                EV.PostInfoLog(ModuleName.System.ToString(), string.Format("Wafer already at LoadPort {0} {1}, return operation is not valid", name.ToString(), index + 1));
                return false;
            }
            if (!Singleton<WaferManager>.Instance.IsWaferSlotLocationValid(name, index))
            {
                EV.PostWarningLog(ModuleName.System.ToString(), $"Invalid position，{name.ToString()}，{index.ToString()}");
                return false;
            }

            var waferInfo = Singleton<WaferManager>.Instance.GetWafer(name, index);
            if (waferInfo.IsEmpty)
            {
                EV.PostInfoLog(ModuleName.System.ToString(), $"No wafer at {name.ToString()} {index + 1}, return operation is not valid");
                return false;
            }

            return CheckToPostMessage((int)RouteManager.MSG.MoveWafer, name, index, (ModuleName)waferInfo.OriginStation, waferInfo.OriginSlot, false, 0, false, 0, "Blade1");
        }

        /// <summary>
        /// Checks the location, then deletes. An already empty slot is reported but still returns
        /// true. The event message carries the one-based slot number.
        /// </summary>
        private bool InvokeDeleteWafer(string arg1, object[] args)
        {
            ModuleName name = args[0].ToString().Converter();
            int index = (int)args[1];
            if (!Singleton<WaferManager>.Instance.IsWaferSlotLocationValid(name, index))
            {
                EV.PostWarningLog(ModuleName.System.ToString(), $"Invalid position，{name.ToString()}，{index.ToString()}");
                return false;
            }

            if (!Singleton<WaferManager>.Instance.CheckHasWafer(name, index))
            {
                EV.PostInfoLog(ModuleName.System.ToString(), $"No wafer at {name.ToString()} {index + 1}, delete not valid");
                return true;
            }
            Singleton<WaferManager>.Instance.DeleteWafer(name, index);
            EV.PostMessage(ModuleName.System.ToString(), EventEnum.DefaultWarning, name.ToString(), index + 1);
            return true;
        }

        /// <summary>
        /// Creates a wafer with status AddToProcess in a valid, empty slot. An occupied slot is
        /// logged and returns true with no change, and the information event is posted only when
        /// CreateWafer returned a wafer.
        /// </summary>
        private bool InvokeCreateWafer(string arg1, object[] args)
        {
            ModuleName name = args[0].ToString().Converter();
            int index = (int)args[1];
            WaferStatus status = WaferStatus.AddToProcess;
            if (!Singleton<WaferManager>.Instance.IsWaferSlotLocationValid(name, index))
            {
                EV.PostWarningLog(ModuleName.System.ToString(), $"Invalid position，{name.ToString()}，{index.ToString()}");
                return false;
            }

            if (Singleton<WaferManager>.Instance.CheckHasWafer(name, index))
            {
                EV.PostInfoLog(ModuleName.System.ToString(), $"{name} slot {index + 1} already has wafer.create wafer is not valid");
                return true;
            }

            var wafer = Singleton<WaferManager>.Instance.CreateWafer(name, index, status);
            if (wafer != null)
            {
                EV.PostMessage(ModuleName.System.ToString(), EventEnum.DefaultInformation, name.ToString(), index + 1, status.ToString());
            }
            return true;
        }
        #endregion
    }
}
