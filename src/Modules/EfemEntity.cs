/*
 * Drives the equipment front end's robot and aligners through a message-driven state machine, and
 * owns the two load-port modules. Operator operations registered in Init and the scheduler's
 * Invoke* methods both turn requests into MSG values with arguments. From Idle, a handler such as
 * fnPick or fnAlign hands the request to the Efem device, and entering the busy state calls
 * ExecuteAction to start it. Completion arrives as ActionDone (LiftActionDone for lifting), and
 * fnActionDone either starts the next queued device action or allows the return to Idle. A timer
 * handler limits how long motion states may last, and Recover, Abort, Error and ToInit are
 * accepted from every state; the one Efem instance is shared with both load-port modules.
 */
namespace VirgoRT.Modules
{
    using Torrozo.Core.Common;
    using Torrozo.Core.RT.DataCenter;
    using Torrozo.Core.RT.Event;
    using Torrozo.Core.RT.Fsm;
    using Torrozo.Core.RT.Log;
    using Torrozo.Core.RT.OperationCenter;
    using Torrozo.Core.RT.SCCore;
    using Torrozo.Core.Util;
    using Torrozo.Core.Utilities;
    using Torrozo.Sorter.Common;
    using MECF.Framework.Common.Equipment;
    using MECF.Framework.Common.Schedulers;
    using MECF.Framework.Common.SubstrateTrackings;
    using MECF.Framework.RT.ModuleLibrary.Commons;
    using System;
    using VirgoCommon;
    using VirgoRT.Devices.EFEM;
    using VirgoRT.Modules.LPs;

    /// <summary>
    /// Implements IModuleEntity for the scheduler; fsm, PostMsg, Running and the transition helpers
    /// come from the Entity base.
    /// </summary>
    internal class EfemEntity : Entity, IModuleEntity
    {
        /// <summary>
        /// Message ids for the state machine. GetFsmLastMessage shows only values 0 to 9 by name,
        /// so a later value such as Online appears as its number.
        /// </summary>
        public enum MSG
        {
            HomeAll = 0,
            Pick = 1,
            Place = 2,
            Align = 3,
            ActionDone = 4,
            RecHwMsg = 5,
            MoveCmd = 6,
            Recover = 7,
            Goto = 8,
            Error = 9,
            Online = 10,
            CommReady = 11,
            Lift = 12,
            HomeAL = 13,
            HomeRB = 14,
            Extend = 15,
            Retract = 16,
            PMLiftPinUp = 17,
            PMLiftPinDown = 18,
            TurnOffBuzzer = 19,
            Abort = 20,
            Map = 21,
            ToInit = 22,
            Cool = 23,
            PickAndPlace = 24,
            Grip = 25,
            Ungrip = 26,
            PMSlitDoorOpened = 27,
            PMSlitDoorClosed = 28,
            LiftActionDone = 29,
        }

        /// <summary>
        /// States of the machine. IsInit covers Unknown and Init, IsIdle covers Idle and IsError
        /// covers Error; IsBusy is every other state, from Initializing through Ungripping.
        /// </summary>
        public enum STATE
        {
            Unknown = 0,
            Initializing = 1,
            Idle = 2,
            Error = 3,
            Picking = 4,
            Placing = 5,
            Aligning = 6,
            Mapping = 7,
            Init = 8,
            Orgshing = 9,
            Lifting = 10,
            InitingAL = 11,
            InitingRB = 12,
            Extending = 13,
            Retracting = 14,
            Swapping = 15,
            Gotoing = 16,
            Gripping = 17,
            Ungripping = 18,
        }

        private readonly string Name;
        private readonly Efem _efem;
        /// <summary>
        /// Starts true, is cleared by SetLiftDown, and is set again by SetLiftDownDone or
        /// InvokeReset; the Lift messages handled by the FSM never change it.
        /// </summary>
        public bool LiftDone { get; set; }

        /// <summary>
        /// Always throws; CheckToPostMessage is the method here that tests whether a message can be
        /// accepted.
        /// </summary>
        public bool Check(int msg, out string reason, params object[] args)
        {
            throw new NotSupportedException();
        }

        public Efem EfemDevice => _efem;
        /// <summary>
        /// Returns the live array, so its elements stay null until Init has created the two
        /// modules.
        /// </summary>
        public LoadPortModule[] LPEntity
        {
            get
            {
                return _lpms;
            }

        }
        #region variables
        /// <summary>
        /// Wafer sizes read from system configuration in the constructor; in this class they are
        /// only published through DATA in Init.
        /// </summary>
        private int _bigWafer = 0;
        private int _midWafer = 0;
        private int _smallWafer = 0;
        #endregion

        #region Constructions

        /// <summary>
        /// Index 0 holds LPA and index 1 holds LPB once Init has run; NotifyLP, NotifyLPError and
        /// InvokeReset depend on this.
        /// </summary>
        private readonly LoadPortModule[] _lpms = new LoadPortModule[2];
        /// <summary>
        /// Builds the device and the FSM map, but the load-port modules and the operation and data
        /// subscriptions are created only in Init.
        /// </summary>
        public EfemEntity()
        {
            _smallWafer = SC.GetValue<int>("System.SmallWafer");
            _midWafer = SC.GetValue<int>("System.MidWafer");
            _bigWafer = SC.GetValue<int>("System.BigWafer");

            _efem = new Efem();

            LiftDone = true;

            Name = ModuleName.EFEM.ToString();
            InitFsmMap();
        }

        /// <summary>
        /// Chooses the module by its ModuleName value minus one, so only the values 1 and 2 reach
        /// the array; any other value throws IndexOutOfRangeException, and before Init the element
        /// is null.
        /// </summary>
        public void NotifyLP(ModuleName mod, LoadPortModule.MSG msg)
        {
            _lpms[(int)mod - 1].PostMsg(msg);
        }

        /// <summary>
        /// Completes the load port's pending action with ActionDone before calling OnError on its
        /// device; the indexing rule is the same as in NotifyLP.
        /// </summary>
        public void NotifyLPError(ModuleName mod)
        {
            _lpms[(int)mod - 1].PostMsg(LoadPortModule.MSG.ActionDone);
            _lpms[(int)mod - 1].LPDevice.OnError();
        }

        /// <summary>
        /// Creates and initializes both load-port modules around the shared Efem, then registers
        /// operator operations and published data. Every operation handler only posts a message and
        /// returns true, whether or not the state machine later has a transition for it.
        /// </summary>
        protected override bool Init()
        {
            _lpms[0] = new LoadPortModule(ModuleName.LPA, _efem);
            _lpms[1] = new LoadPortModule(ModuleName.LPB, _efem);
            _lpms[0].Initialize();
            _lpms[1].Initialize();
            OP.Subscribe($"{ModuleName.EFEM}.{EfemOperation.HomeAll}", (cmd, args) =>
            {
                PostMsg(MSG.HomeAll);

                return true;
            });
            OP.Subscribe($"{ModuleName.EFEM}.{EfemOperation.Recover}", (cmd, args) =>
            {
                PostMsg(MSG.Recover);

                return true;
            });
            OP.Subscribe($"{ModuleName.EFEM}.{EfemOperation.TurnOffBuzzer}", (cmd, args) =>
            {
                PostMsg(MSG.TurnOffBuzzer);

                return true;
            });
            // With no arguments the operation means online; otherwise args[0] must be a bool,
            // because fnOnline casts it directly.
            OP.Subscribe($"{ModuleName.EFEM}.Online", (cmd, args) =>
            {
                PostMsg(MSG.Online, args?.Length > 0 ? args[0] : true);

                return true;
            });
            // Reorders the arguments into fnPick's layout of module, slot, hand and size: the
            // operation's args[3] becomes the hand and args[2] becomes the size.
            OP.Subscribe($"{ModuleName.RB1}.{EfemOperation.Pick}", (cmd, args) =>
            {
                PostMsg(MSG.Pick, args[0], args[1], args[3], args[2]);

                return true;
            });
            // Same reordering as the Pick operation, into fnPlace's layout.
            OP.Subscribe($"{ModuleName.RB1}.{EfemOperation.Place}", (cmd, args) =>
            {
                PostMsg(MSG.Place, args[0], args[1], args[3], args[2]);

                return true;
            });
            // args is forwarded as it came, so fnExtend sees the operation's own order: module,
            // position name, hand name and an optional size.
            OP.Subscribe($"{ModuleName.RB1}.{EfemOperation.Extend}", (cmd, args) =>
            {
                PostMsg(MSG.Extend, args);

                return true;
            });
            OP.Subscribe($"{ModuleName.RB1}.{EfemOperation.Retract}", (cmd, args) =>
            {
                PostMsg(MSG.Retract, args);

                return true;
            });
            OP.Subscribe($"{ModuleName.RB1}.{EfemOperation.Abort}", (cmd, args) =>
            {
                PostMsg(MSG.Abort);

                return true;
            });
            // Homing the robot alone uses HomeRB, which only Idle accepts; EFEM.HomeAll is also
            // accepted from Init.
            OP.Subscribe($"{ModuleName.RB1}.{EfemOperation.HomeAll}", (cmd, args) =>
            {
                PostMsg(MSG.HomeRB);

                return true;
            });
            // The lamp operation drives the grippers. An args[0] of "on" in any letter case
            // selects Grip and anything else selects Ungrip, and args[1] is the hand name that
            // fnGrip parses.
            OP.Subscribe($"{ModuleName.RB1}.{EfemOperation.SetLamp}", (cmd, args) =>
            {
                var isLampOn = ((string)args[0]).ToLower() == "on";
                var msg = isLampOn ? MSG.Grip : MSG.Ungrip;
                PostMsg(msg, args[1]);

                return true;
            });
            // Each aligner has its own operation that passes its ModuleName, so fnHomeAligner,
            // fnAlign and fnLift all receive the module as param[0].
            OP.Subscribe($"{ModuleName.AL1}.{EfemOperation.HomeAll}", (cmd, args) =>
            {
                PostMsg(MSG.HomeAL, ModuleName.AL1);

                return true;
            });
            OP.Subscribe($"{ModuleName.AL2}.{EfemOperation.HomeAll}", (cmd, args) =>
            {
                PostMsg(MSG.HomeAL, ModuleName.AL2);

                return true;
            });
            OP.Subscribe($"{ModuleName.ALN3}.{EfemOperation.HomeAll}", (cmd, args) =>
            {
                PostMsg(MSG.HomeAL, ModuleName.ALN3);

                return true;
            });
            OP.Subscribe($"{ModuleName.ALN4}.{EfemOperation.HomeAll}", (cmd, args) =>
            {
                PostMsg(MSG.HomeAL, ModuleName.ALN4);

                return true;
            });
            // args[0] arrives as param[1], which fnAlign reads as the wafer size.
            OP.Subscribe($"{ModuleName.AL1}.{EfemOperation.Align}", (cmd, args) =>
            {
                PostMsg(MSG.Align, ModuleName.AL1, args[0]);

                return true;
            });
            OP.Subscribe($"{ModuleName.AL2}.{EfemOperation.Align}", (cmd, args) =>
            {
                PostMsg(MSG.Align, ModuleName.AL2, args[0]);

                return true;
            });
            OP.Subscribe($"{ModuleName.ALN3}.{EfemOperation.Align}", (cmd, args) =>
            {
                PostMsg(MSG.Align, ModuleName.ALN3, args[0]);

                return true;
            });
            OP.Subscribe($"{ModuleName.ALN4}.{EfemOperation.Align}", (cmd, args) =>
            {
                PostMsg(MSG.Align, ModuleName.ALN4, args[0]);

                return true;
            });
            // args[0] becomes param[1], which fnLift casts to bool: true raises the pins and false
            // lowers them.
            OP.Subscribe($"{ModuleName.AL1}.{EfemOperation.Lift}", (cmd, args) =>
            {
                PostMsg(MSG.Lift, ModuleName.AL1, args[0]);

                return true;
            });
            OP.Subscribe($"{ModuleName.AL2}.{EfemOperation.Lift}", (cmd, args) =>
            {
                PostMsg(MSG.Lift, ModuleName.AL2, args[0]);

                return true;
            });
            OP.Subscribe($"{ModuleName.ALN3}.{EfemOperation.Lift}", (cmd, args) =>
            {
                PostMsg(MSG.Lift, ModuleName.ALN3, args[0]);

                return true;
            });
            OP.Subscribe($"{ModuleName.ALN4}.{EfemOperation.Lift}", (cmd, args) =>
            {
                PostMsg(MSG.Lift, ModuleName.ALN4, args[0]);

                return true;
            });
            // State and previous state are published as STATE names rather than numbers.
            DATA.Subscribe($"{Name}.FsmState", () => ((STATE)fsm.State).ToString());
            DATA.Subscribe($"{Name}.FsmPrevState", () => ((STATE)fsm.PrevState).ToString());
            DATA.Subscribe($"{Name}.FsmLastMessage", () => GetFsmLastMessage());
            DATA.Subscribe($"{Name}.SmallWafer", () => _smallWafer);
            DATA.Subscribe($"{Name}.BigWafer", () => _bigWafer);
            DATA.Subscribe($"{Name}.MidWafer", () => _midWafer);

            return true;
        }

        private void InitFsmMap()
        {
            // The machine starts in Unknown and leaves it only on CommReady, which moves it to
            // Init.
            fsm = new StateMachine<EfemEntity>("EFEM", (int)STATE.Unknown, 50);

            fsm.EnableRepeatedMsg(true);
            // These transitions apply in every state. Timer, hardware text, buzzer and Online keep
            // the current state, Recover and Abort land in Idle, Error lands in Error, and ToInit
            // lands in Init.
            AnyStateTransition(FSM_MSG.TIMER, fnMonitor, FSM_STATE.SAME_STATE);
            AnyStateTransition(MSG.RecHwMsg, fnRecMsg, FSM_STATE.SAME_STATE);
            AnyStateTransition(MSG.TurnOffBuzzer, fnTurnOffBuzzer, FSM_STATE.SAME_STATE);
            AnyStateTransition(MSG.Recover, fnRecover, STATE.Idle);
            AnyStateTransition(MSG.Error, fnError, STATE.Error);
            AnyStateTransition(MSG.Online, fnOnline, FSM_STATE.SAME_STATE);
            AnyStateTransition(MSG.Abort, fnAbortRobot, STATE.Idle);
            AnyStateTransition(MSG.ToInit, fnToInit, STATE.Init);
            // Entering each busy state calls ExecuteAction to start the device's queued work.
            // Initializing and the transfer, goto, extend, retract and map states call it again on
            // exit, while InitingRB, InitingAL, Lifting, Aligning, Gripping and Ungripping have no
            // exit handler.
            EnterExitTransition<STATE, FSM_MSG>(STATE.Initializing, fnEnterExecute, FSM_MSG.NONE, fnExitExecute);
            EnterExitTransition<STATE, FSM_MSG>(STATE.InitingRB, fnEnterExecute, FSM_MSG.NONE, null);
            EnterExitTransition<STATE, FSM_MSG>(STATE.InitingAL, fnEnterExecute, FSM_MSG.NONE, null);
            EnterExitTransition<STATE, FSM_MSG>(STATE.Picking, fnEnterExecute, FSM_MSG.NONE, fnExitExecute);
            EnterExitTransition<STATE, FSM_MSG>(STATE.Gotoing, fnEnterExecute, FSM_MSG.NONE, fnExitExecute);
            EnterExitTransition<STATE, FSM_MSG>(STATE.Placing, fnEnterExecute, FSM_MSG.NONE, fnExitExecute);
            EnterExitTransition<STATE, FSM_MSG>(STATE.Swapping, fnEnterExecute, FSM_MSG.NONE, fnExitExecute);
            EnterExitTransition<STATE, FSM_MSG>(STATE.Extending, fnEnterExecute, FSM_MSG.NONE, fnExitExecute);
            EnterExitTransition<STATE, FSM_MSG>(STATE.Retracting, fnEnterExecute, FSM_MSG.NONE, fnExitExecute);
            EnterExitTransition<STATE, FSM_MSG>(STATE.Lifting, fnEnterExecute, FSM_MSG.NONE, null);
            EnterExitTransition<STATE, FSM_MSG>(STATE.Aligning, fnEnterExecute, FSM_MSG.NONE, null);
            EnterExitTransition<STATE, FSM_MSG>(STATE.Mapping, fnEnterExecute, FSM_MSG.NONE, fnExitExecute);
            EnterExitTransition<STATE, FSM_MSG>(STATE.Gripping, fnEnterExecute, FSM_MSG.NONE, null);
            EnterExitTransition<STATE, FSM_MSG>(STATE.Ungripping, fnEnterExecute, FSM_MSG.NONE, null);
 
            
            // Homing takes two ActionDone messages. The first moves Initializing to Orgshing with
            // no handler, and the second runs fnActionDone on the way to Idle.
            Transition(STATE.Unknown, MSG.CommReady, null, STATE.Init);
            Transition(STATE.Init, MSG.HomeAll, fnHomeAll, STATE.Initializing);
            Transition(STATE.Idle, MSG.HomeAll, fnHomeAll, STATE.Initializing);
            Transition(STATE.Initializing, MSG.ActionDone, null, STATE.Orgshing);
            Transition(STATE.Orgshing, MSG.ActionDone, fnActionDone, STATE.Idle);
            Transition(STATE.Idle, MSG.HomeRB, fnHomeRobot, STATE.InitingRB);
            Transition(STATE.InitingRB, MSG.ActionDone, null, STATE.Idle);
            Transition(STATE.Idle, MSG.Pick, fnPick, STATE.Picking);
            Transition(STATE.Picking, MSG.ActionDone, fnActionDone, STATE.Idle);
            // Picking, Placing and Swapping also accept PM lift-pin and slit-door messages. Each
            // one marks an action completed and runs the next queued action, with Idle as the
            // target once the queue is empty.
            Transition(STATE.Picking, MSG.PMLiftPinUp, fnPmPinUp, STATE.Idle);
            Transition(STATE.Picking, MSG.PMLiftPinDown, fnPmPinDown, STATE.Idle);
            Transition(STATE.Picking, MSG.PMSlitDoorOpened, fnPmSlitDoorOpened, STATE.Idle);
            Transition(STATE.Idle, MSG.Place, fnPlace, STATE.Placing);
            Transition(STATE.Placing, MSG.ActionDone, fnActionDone, STATE.Idle);
            Transition(STATE.Placing, MSG.PMLiftPinUp, fnPmPinUp, STATE.Idle);
            Transition(STATE.Placing, MSG.PMLiftPinDown, fnPmPinDown, STATE.Idle);
            Transition(STATE.Placing, MSG.PMSlitDoorOpened, fnPmSlitDoorOpened, STATE.Idle);
            Transition(STATE.Idle, MSG.PickAndPlace, fnSwap, STATE.Swapping);
            Transition(STATE.Swapping, MSG.ActionDone, fnActionDone, STATE.Idle);
            Transition(STATE.Swapping, MSG.PMLiftPinUp, fnPmPinUp, STATE.Idle);
            Transition(STATE.Swapping, MSG.PMLiftPinDown, fnPmPinDown, STATE.Idle);
            Transition(STATE.Swapping, MSG.PMSlitDoorOpened, fnPmSlitDoorOpened, STATE.Idle);
            Transition(STATE.Idle, MSG.Goto, fnGoto, STATE.Gotoing);
            Transition(STATE.Gotoing, MSG.ActionDone, fnActionDone, STATE.Idle);
            Transition(STATE.Idle, MSG.Extend, fnExtend, STATE.Extending);
            Transition(STATE.Extending, MSG.ActionDone, fnActionDone, STATE.Idle);
            Transition(STATE.Idle, MSG.Retract, fnRetract, STATE.Retracting);
            Transition(STATE.Retracting, MSG.ActionDone, fnActionDone, STATE.Idle);
            Transition(STATE.Idle, MSG.Map, fnMap, STATE.Mapping);
            Transition(STATE.Mapping, MSG.ActionDone, fnActionDone, STATE.Idle);

            Transition(STATE.Idle, MSG.Grip, fnGrip, STATE.Gripping);
            Transition(STATE.Gripping, MSG.ActionDone, fnActionDone, STATE.Idle);
            Transition(STATE.Idle, MSG.Ungrip, fnUngrip, STATE.Ungripping);
            Transition(STATE.Ungripping, MSG.ActionDone, fnActionDone, STATE.Idle);

            Transition(STATE.Idle, MSG.HomeAL, fnHomeAligner, STATE.InitingAL);
            Transition(STATE.InitingAL, MSG.ActionDone, fnActionDone, STATE.Idle);

            // Lifting ends only on LiftActionDone; a plain ActionDone has no transition out of
            // Lifting.
            Transition(STATE.Idle, MSG.Lift, fnLift, STATE.Lifting);
            Transition(STATE.Lifting, MSG.LiftActionDone, fnActionDone, STATE.Idle);
            Transition(STATE.Idle, MSG.Align, fnAlign, STATE.Aligning);
            Transition(STATE.Aligning, MSG.ActionDone, fnActionDone, STATE.Idle);

            // Gives the FSM a readable name for each STATE and MSG value.
            EnumLoop<STATE>.ForEach(item => fsm.MapState((int)item, item.ToString()));
            EnumLoop<MSG>.ForEach(item => fsm.MapMessage((int)item, item.ToString()));
        }

        #endregion

        #region Member functions

        /// <summary>
        /// Clears queued device actions before requesting the home, so nothing left from an earlier
        /// sequence runs ahead of it.
        /// </summary>
        private bool fnHomeAll(params object[] param)
        {
            _efem.ClearActions();
            _efem.HomeAll();
            return true;
        }

        private bool fnHomeRobot(params object[] param)
        {
            _efem.Home(ModuleName.RB1);
            return true;
        }

        /// <summary>
        /// param[0] may be a module-name string or a ModuleName; anything else throws
        /// ArgumentException before the device is touched. The same parsing opens every handler
        /// below that takes a module.
        /// </summary>
        private bool fnHomeAligner(params object[] param)
        {
            ModuleName mod = ModuleName.EFEM;
            if (param[0] is string s)
                mod = ModuleNameString.ToEnum(s);
            else if (param[0] is ModuleName)
                mod = (ModuleName)param[0];
            else throw new ArgumentException("Argument error");

            _efem.Home(mod);
            return true;
        }

        /// <summary>
        /// The enter and exit handlers both start the next device action and return false, the same
        /// result the other handlers give after starting more work.
        /// </summary>
        private bool fnEnterExecute(params object[] param)
        {
            _efem.ExecuteAction();
            return false;
        }

        private bool fnExitExecute(params object[] param)
        {
            _efem.ExecuteAction();
            return false;
        }

        /// <summary>
        /// param[0] is the EfemOperation that finished. A SetChuck completion starts the next
        /// queued action if one exists. An Extend completion while Placing always calls
        /// ExecuteAction, and while Picking or Swapping only when actions remain. Every other case
        /// returns true. A missing or mistyped argument throws inside the try, is posted as an
        /// alarm, and still returns true.
        /// </summary>
        private bool fnActionDone(params object[] param)
        {
            try
            {
              
                EfemOperation op = (EfemOperation)param[0];
                if (op == EfemOperation.SetChuck)
                {
                    if (_efem.HasActions)
                    {
                        _efem.ExecuteAction();
                        return false;
                    }
                }
                if (op == EfemOperation.Extend)
                {
                    if (fsm.State == (int)STATE.Placing)
                    {
                        _efem.ExecuteAction();
                        return false;
                    }
                    else if (fsm.State == (int)STATE.Picking)
                    {
                        if (_efem.HasActions)
                        {
                            _efem.ExecuteAction();
                            return false;
                        }
                        return true;
                    }
                    else if (fsm.State == (int)STATE.Swapping)
                    {
                        if (_efem.HasActions)
                        {
                            _efem.ExecuteAction();
                            return false;
                        }
                        return true;
                    }
                }
                
                return true;
            }
            catch (Exception ex)
            {
                EV.PostAlarmLog(ModuleName.EFEM.ToString(), ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Unlike PostMsg, this refuses any message for which the current state has no transition,
        /// and logs a warning that names both. On success it sets Running before posting. The
        /// Invoke* methods build their return values from this result.
        /// </summary>
        public bool CheckToPostMessage(int msg, params object[] args)
        {
            if (!fsm.FindTransition(fsm.State, msg))
            {
                EV.PostWarningLog(Name, $"{Name} is in {(STATE)fsm.State} state，can not do {(MSG)msg}");
                return false;
            }

            Running = true;
            fsm.PostMsg(msg, args);
            return true;
        }

        /// <summary>
        /// param[0] is expected to be the raw hardware text; a non-string becomes null and is still
        /// forwarded to the device.
        /// </summary>
        private bool fnRecMsg(params object[] param)
        {
            if (param == null) return false;

            string s = param[0] as string;

            if (_efem != null)
            {
                _efem.ReceiveMessage(s);
                return true;
            }

            return false;
        }
       
        /// <summary>
        /// Runs on every timer tick, in any state. The listed motion states are timed against
        /// EFEM.MotionTimeout, read each tick in seconds and compared with ElapsedTime times 1000.
        /// For example, a setting of 30 posts Error once 30000 is passed, and the any-state
        /// transition then moves the machine to Error. Aligning uses EFEM.AlignTimeout instead and
        /// posts ActionDone with EFEM_ALIGN, which fnActionDone answers with true, so aligning ends
        /// in Idle with an alarm rather than Error.
        /// </summary>
        private bool fnMonitor(params object[] param)
        {
            // Cannot complete motion in timeout seconds
            STATE state = (STATE)fsm.State;
            if (state == STATE.Initializing || state == STATE.Mapping || state == STATE.Picking
                || state == STATE.Placing || state == STATE.Orgshing || state == STATE.Lifting
                || state == STATE.Extending || state == STATE.Retracting || state == STATE.InitingAL
                || state == STATE.InitingRB)
            {
                int timeout = SC.GetValue<int>("EFEM.MotionTimeout");
                if (fsm.ElapsedTime > timeout * 1000)
                {
                    EV.PostAlarmLog("EFEM", $"Can not complete motion {state} in {timeout} seconds. ");
                    PostMsg(MSG.Error);
                }
            }

            if (state == STATE.Aligning)
            {
                int timeout = SC.GetValue<int>("EFEM.AlignTimeout");
                if (fsm.ElapsedTime > timeout * 1000)
                {
                    EV.PostAlarmLog(ModuleName.Aligner.ToString(), $"Align timeout");
                    PostMsg(MSG.ActionDone, EfemOperation.EFEM_ALIGN);
                }
            }

            return true;
        }

        #region Operations

        /// <summary>
        /// param[0] must be a bool. The device is told first, then IsOnline is updated.
        /// </summary>
        private bool fnOnline(params object[] param)
        {
            bool v = (bool)param[0];

            _efem?.SetOnline(v);
            IsOnline = v;
            return true;
        }

        #endregion

        /// <summary>
        /// Values 0 to 9 print as MSG names (HomeAll through Error), and the timer message prints
        /// as "Timer". Every other value, including MSG values from Online upward, prints as its
        /// number.
        /// </summary>
        private string GetFsmLastMessage()
        {
            int v = fsm.LastMsg;

            if (v >= 0 && v <= 9)
                return ((MSG)v).ToString();
            else if (v == (int)FSM_MSG.TIMER) return "Timer";

            return v.ToString();
        }

        /// <summary>
        /// Does nothing itself; the any-state transition alone moves the machine to Error.
        /// </summary>
        private bool fnError(params object[] param)
        {
            return true;
        }

        /// <summary>
        /// Does nothing itself; the any-state transition alone moves the machine to Init.
        /// </summary>
        private bool fnToInit(params object[] param)
        {
            return true;
        }

        /// <summary>
        /// Clears queued actions and the device error, then reconnects the link if it is down.
        /// Returns true whatever the reconnect does, so the machine goes to Idle from any state.
        /// </summary>
        private bool fnRecover(params object[] param)
        {
            _efem.ClearActions();
            _efem.ClearError();

            if (!_efem.Comm.IsConnected)
            {
                _efem.Comm.Reconnect();
            }
            return true;
        }

        /// <summary>
        /// Queued actions are cleared before the robot abort is sent; the machine then goes to Idle
        /// from any state.
        /// </summary>
        private bool fnAbortRobot(params object[] param)
        {
            _efem.ClearActions();
            _efem.AbortRobot();
            return true;
        }

        /// <summary>
        /// param[0] and param[1] are cast directly to LightType and LightStatus, so both must be
        /// boxed values of those enums.
        /// </summary>
        private bool fnSetLED(params object[] param)
        {
            LightType type = (LightType)param[0];
            LightStatus status = (LightStatus)param[1];

            _efem.SetLamp(type, status);
            return true;
        }

        /// <summary>
        /// Returns false where most handlers return true; the transition keeps the current state
        /// either way.
        /// </summary>
        private bool fnTurnOffBuzzer(params object[] param)
        {
            _efem.TurnOffBuzzer();
            return false;
        }

        /// <summary>
        /// Starts the next queued action and returns false while any remain, and true once the
        /// queue is empty.
        /// </summary>
        private bool fnSetLampDone(params object[] param)
        {
            if (_efem.HasActions)
            {
                _efem.ExecuteAction();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a move from the source slot to the robot. param[1] must be a boxed int, which is
        /// then narrowed to a byte, so slot 300 would become 44. param[2] is parsed from its text,
        /// so either a Hand value or its name works. param[3] may be a size name or a WaferSize; an
        /// unknown name or any other type leaves WS0. A false device result is passed back as
        /// false.
        /// </summary>
        private bool fnPick(params object[] param)
        {
            ModuleName source = ModuleName.EFEM;
            if (param[0] is string s)
                source = ModuleNameString.ToEnum(s);
            else if (param[0] is ModuleName)
                source = (ModuleName)param[0];
            else throw new ArgumentException("Argument error");

            byte slot = (byte)(int)param[1];
            Hand hand = (Hand)Enum.Parse(typeof(Hand), param[2].ToString());
            WaferSize size = WaferSize.WS0;
            if (param[3] is string t)
            {
                if (Enum.TryParse(t, out WaferSize v))
                    size = v;
            }
            else if (param[3] is WaferSize)
            {
                size = (WaferSize)param[3];
            }
            // The robot side uses the hand number as its slot, so Blade1 and Blade2 map to Robot
            // slots by their enum values.
            MoveParam movePrm = new MoveParam(source, slot, ModuleName.Robot, (byte)hand, hand, size);
            if (!_efem.Pick(movePrm))
                return false;
            return true;
        }

        /// <summary>
        /// Same argument rules as fnPick, with the move running from the robot to the target slot.
        /// </summary>
        private bool fnPlace(params object[] param)
        {
            ModuleName target = ModuleName.EFEM;
            if (param[0] is string s)
                target = ModuleNameString.ToEnum(s);
            else if (param[0] is ModuleName)
                target = (ModuleName)param[0];
            else throw new ArgumentException("Argument error");

            byte slot = (byte)(int)param[1];
            Hand hand = (Hand)Enum.Parse(typeof(Hand), param[2].ToString());
            WaferSize size = WaferSize.WS0;
            if (param[3] is string t)
            {
                if (Enum.TryParse(t, out WaferSize v))
                    size = v;
            }
            else if (param[3] is WaferSize)
            {
                size = (WaferSize)param[3];
            }

            // Mirror of fnPick: from the Robot at the hand's slot to the target slot.
            MoveParam movePrm = new MoveParam(ModuleName.Robot, (byte)hand, target, slot, hand, size);
            if (!_efem.Place(movePrm))
                return false;
            return true;
        }

        /// <summary>
        /// Uses the target and slot as both ends of the move. Hand and size come from the wafer on
        /// the robot: robot slot 0 gives Blade1, or else robot slot 1 gives Blade2. With no wafer
        /// on either slot it uses Blade1 and WS3. The device result is not checked, and true is
        /// returned.
        /// </summary>
        private bool fnGoto(params object[] param)
        {
            ModuleName target = ModuleName.EFEM;
            if (param[0] is string s)
                target = ModuleNameString.ToEnum(s);
            else if (param[0] is ModuleName)
                target = (ModuleName)param[0];
            else throw new ArgumentException("Argument error");

            byte slot = (byte)(int)param[1];
            Hand hand = Hand.Blade1;
            WaferSize size = WaferSize.WS3;
            if (WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 0))
            {
                hand = Hand.Blade1;
                size = WaferManager.Instance.GetWafer(ModuleName.Robot, 0).Size;
            }
            else if (WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 1))
            {
                hand = Hand.Blade2;
                size = WaferManager.Instance.GetWafer(ModuleName.Robot, 1).Size;
            }

            MoveParam movePrm = new MoveParam(target, slot, target, slot, hand, size);
            _efem.Goto(movePrm);
            return true;
        }

        /// <summary>
        /// Expects the order InvokePickAndPlace posts: target, pick slot, pick hand, place hand,
        /// place slot, size. One size from param[5] serves both moves. The pick goes from the
        /// target's pick slot to the robot at the pick hand's slot, and the place goes from the
        /// robot at the place hand's slot back to the same target at the place slot.
        /// </summary>
        private bool fnSwap(params object[] param)
        {
            ModuleName target = ModuleName.EFEM;
            if (param[0] is string s)
                target = ModuleNameString.ToEnum(s);
            else if (param[0] is ModuleName)
                target = (ModuleName)param[0];
            else throw new ArgumentException("Argument error");

            byte slot = (byte)(int)param[1];
            Hand pickHand =(Hand)Enum.Parse(typeof(Hand),param[2].ToString());
            WaferSize size = WaferSize.WS0;
            if (param[5] is string t)
            {
                if (Enum.TryParse(t, out WaferSize v))
                    size = v;
            }
            else if (param[5] is WaferSize)
            {
                size = (WaferSize)param[5];
            }
            MoveParam pickMovePrm = new MoveParam(target, slot, ModuleName.Robot, (byte)pickHand, pickHand, size);

            byte pSlot = (byte)(int)param[4];
            Hand placeHand = (Hand)Enum.Parse(typeof(Hand), param[3].ToString());
            MoveParam placeMovePrm = new MoveParam(ModuleName.Robot, (byte)placeHand, target, pSlot, placeHand, size);

            _efem.PickAndPlace(pickMovePrm, placeMovePrm);
            return true;
        }

        /// <summary>
        /// param[1] must be an ExtendPos name string and param[2] a Hand name string. The direct
        /// string cast throws if a boxed Hand value is passed instead.
        /// </summary>
        private bool fnExtend(params object[] param)
        {
            ModuleName target = ModuleName.EFEM;
            if (param[0] is string s)
                target = ModuleNameString.ToEnum(s);
            else if (param[0] is ModuleName)
                target = (ModuleName)param[0];
            else throw new ArgumentException("Argument error");

            // The hand is parsed from param[2] as a string; the size is param[3] when given, else
            // the size of the wafer on that blade.
            Hand hand = (Hand)Enum.Parse(typeof(Hand), (string)param[2]);
            // A null or unparsable param[3] also falls back to the wafer lookup, because TryParse
            // then fails.
            ExtendParam extendPrm = new ExtendParam()
            {
                Module = target,
                Arm = hand,
                Pos = (ExtendPos)Enum.Parse(typeof(ExtendPos), param[1] as string),
                ws = param.Length > 3 && Enum.TryParse(param[3]?.ToString(), out WaferSize w) ? w : (WaferManager.Instance.GetWafer(ModuleName.Robot, (int)hand)?.Size ?? WaferSize.WS0)
            };
            if (!_efem.Extend(extendPrm))
                return false;
            return true;
        }

        /// <summary>
        /// With fewer than three params the hand defaults to Blade1; unlike fnExtend, no wafer size
        /// is set.
        /// </summary>
        private bool fnRetract(params object[] param)
        {
            ModuleName target = ModuleName.EFEM;
            if (param[0] is string s)
                target = ModuleNameString.ToEnum(s);
            else if (param[0] is ModuleName)
                target = (ModuleName)param[0];
            else throw new ArgumentException("Argument error");

            Hand hand = param.Length > 2 ? (Hand)Enum.Parse(typeof(Hand), (string)param[2]) : Hand.Blade1;
            ExtendParam extendPrm = new ExtendParam()
            {
                Module = target,
                Arm = hand,
                Pos = (ExtendPos)Enum.Parse(typeof(ExtendPos), param[1] as string)
            };
            if (!_efem.Retract(extendPrm))
                return false;
            return true;
        }

        /// <summary>
        /// param[0] must be a boxed ushort, the id of the action to mark completed. The handler
        /// then starts the next queued action and returns false, or returns true for the transition
        /// to Idle when none are left.
        /// </summary>
        private bool fnPmPinUp(params object[] param)
        {
            _efem.UpdateStatus((ushort)param[0], ActionStatus.Completed);
            if (_efem.HasActions)
            {
                _efem.ExecuteAction();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same as fnPmPinUp: it marks the ushort action id completed, then starts the next queued
        /// action or returns true.
        /// </summary>
        private bool fnPmPinDown(params object[] param)
        {
            _efem.UpdateStatus((ushort)param[0], ActionStatus.Completed);
            if (_efem.HasActions)
            {
                _efem.ExecuteAction();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same as fnPmPinUp, triggered by the slit-door-opened message.
        /// </summary>
        private bool fnPmSlitDoorOpened(params object[] param)
        {
            _efem.UpdateStatus((ushort)param[0], ActionStatus.Completed);
            if (_efem.HasActions)
            {
                _efem.ExecuteAction();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Status defaults to true (pins up) when only the module is given, and a false second
        /// argument lowers the pins. The machine stays in Lifting until LiftActionDone arrives.
        /// </summary>
        private bool fnLift(params object[] param)
        {
            ModuleName module = ModuleName.EFEM; 
            if (param[0] is string s)
                module = ModuleNameString.ToEnum(s);
            else if (param[0] is ModuleName)
                module = (ModuleName)param[0];
            else throw new ArgumentException("Argument error");

            bool status = true;
            if (param.Length > 1)
            {
                status = (bool)param[1];
            }

            if (status)
            {
                if (!_efem.SetPinUp(module))
                    return false;
            }
            else
            {
                if (!_efem.SetPinDown(module))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// param[1] may be a size name or a WaferSize. InvokeAlign passes a float time there, which
        /// matches neither, so the size stays WS0. The device always receives the fixed value
        /// 1000f, not that time.
        /// </summary>
        private bool fnAlign(params object[] param)
        {
            ModuleName module = ModuleName.EFEM;
            if (param[0] is string s)
                module = ModuleNameString.ToEnum(s);
            else if (param[0] is ModuleName)
                module = (ModuleName)param[0];
            else throw new ArgumentException("Argument error");

            WaferSize size = WaferSize.WS0;
            if (param[1] is string t)
            {
                if (Enum.TryParse(t, out WaferSize v))
                    size = v;
            }
            else if (param[1] is WaferSize)
            {
                size = (WaferSize)param[1];
            }

            if (!_efem.Align(module, 1000f, size))
                return false;
            return true;
        }

        /// <summary>
        /// The target may be a string or a ModuleName; a false result from the device map request
        /// is passed back.
        /// </summary>
        private bool fnMap(params object[] param)
        {
            ModuleName target = ModuleName.EFEM;
            if (param[0] is string s)
                target = ModuleNameString.ToEnum(s);
            else if (param[0] is ModuleName)
                target = (ModuleName)param[0];
            else throw new ArgumentException("Argument error");

            if (!_efem.Map(target))
                return false;

            return true;
        }

        /// <summary>
        /// param[0] must be a Hand name string, as the SetLamp operation supplies it. fnUngrip
        /// below is the same call with false.
        /// </summary>
        private bool fnGrip(params object[] param)
        {

            Hand hand = (Hand)Enum.Parse(typeof(Hand), (string)param[0]);
            if (!_efem.Grip(hand, true))
                return false;
            return true;
        }

        private bool fnUngrip(params object[] param)
        {

            Hand hand = (Hand)Enum.Parse(typeof(Hand), (string)param[0]);
            if (!_efem.Grip(hand, false))
                return false;
            return true;
        }

        #endregion

        #region Scheduler

        public bool IsIdle => fsm.State == (int)STATE.Idle;

        public bool IsError => fsm.State == (int)STATE.Error;

        public bool IsInit => fsm.State == (int)STATE.Unknown || fsm.State == (int)STATE.Init;

        /// <summary>
        /// Busy includes Orgshing, the state between the two homing ActionDone messages.
        /// </summary>
        public bool IsBusy => (!IsInit && !IsError && !IsIdle);

        /// <summary>
        /// Only fnOnline sets this in the class.
        /// </summary>
        public bool IsOnline { get; internal set; }

        /// <summary>
        /// Only "Home" is handled. It returns the HomeAll id even when CheckToPostMessage refused
        /// the message, and every other name returns FSM_MSG.NONE without posting anything.
        /// </summary>
        public int Invoke(string function, params object[] args)
        {
            
            switch (function)
            {
                case "Home":
                    CheckToPostMessage((int)MSG.HomeAll);
                    return (int)MSG.HomeAll;

                default:
                    return (int)FSM_MSG.NONE;
            }
        }

        /// <summary>
        /// Passes to fsm.CheckExecuted the id that an Invoke* method returned.
        /// </summary>
        public bool CheckAcked(int msg)
        {
            return fsm.CheckExecuted(msg);
        }

        /// <summary>
        /// Recover is posted only from Error, so a reset never sends a busy machine to Idle.
        /// LiftDone is set true, and every load port in error gets Reset whatever the EFEM state;
        /// both modules must already exist from Init.
        /// </summary>
        internal void InvokeReset()
        {
            if (fsm.State == (int)STATE.Error)
            {
                PostMsg((int)MSG.Recover);
            }
            LiftDone = true;

            foreach (LoadPortModule lpm in _lpms)
            {
                if (lpm.IsError)
                    lpm.PostMsg(LoadPortModule.MSG.Reset);
            }
        }

        /// <summary>
        /// Returns MSG.Align when posted, or FSM_MSG.NONE when the current state has no Align
        /// transition, that is, any state but Idle. The other Invoke* methods below follow the same
        /// rule.
        /// </summary>
        public int InvokeAlign(string module, float time)
        {
            if (CheckToPostMessage((int)MSG.Align, module, time))
                return (int)MSG.Align;

            return (int)FSM_MSG.NONE;
        }

        /// <summary>
        /// Posts Lift with false, which fnLift turns into SetPinDown.
        /// </summary>
        public int InvokeLiftDown(string module)
        {
            if (CheckToPostMessage((int)MSG.Lift, module, false))
                return (int)MSG.Lift;
            return (int)FSM_MSG.NONE;
        }

        /// <summary>
        /// Lowers the pins directly on the device without a message, so the FSM state does not
        /// change. LiftDone stays false until SetLiftDownDone or InvokeReset.
        /// </summary>
        public void SetLiftDown(ModuleName module)
        {
            LOG.Info($"{module},Cooling,Lift down action", false, LogFlag.ONLY_FILE);
            LiftDone = false;

            _efem.SetPinDown(module);
        }

        public void SetLiftDownDone()
        {
            LOG.Info($"Cooling,Lift down action complete", false, LogFlag.ONLY_FILE);

            LiftDone = true;
        }

        /// <summary>
        /// Posts arguments already in fnPick's order, so no reordering is needed here, unlike the
        /// RB1.Pick operation.
        /// </summary>
        public int InvokePick(ModuleName source, int slot, Hand hand, WaferSize size)
        {
            if (CheckToPostMessage((int)MSG.Pick, source, slot, hand, size))
                return (int)MSG.Pick;

            return (int)FSM_MSG.NONE;
        }

        public int InvokeGoto(ModuleName source, int slot)
        {
            if (CheckToPostMessage((int)MSG.Goto, source, slot))
                return (int)MSG.Goto;

            return (int)FSM_MSG.NONE;
        }

        public int InvokePlace(ModuleName target, int slot, Hand hand, WaferSize size)
        {
            if (CheckToPostMessage((int)MSG.Place, target, slot, hand, size))
                return (int)MSG.Place;

            return (int)FSM_MSG.NONE;
        }

        /// <summary>
        /// The post sends the pick slot before the pick hand, unlike the signature's order, to
        /// match fnSwap's layout.
        /// </summary>
        public int InvokePickAndPlace(ModuleName targetModule, Hand pickHand, int pickSlot, Hand placeHand, int placeSlot, WaferSize size)
        {
            if (CheckToPostMessage((int)MSG.PickAndPlace, targetModule, pickSlot, pickHand, placeHand, placeSlot, size))
                return (int)MSG.PickAndPlace;

            return (int)FSM_MSG.NONE;
        }

        public int InvokeMap(string target)
        {
            if (CheckToPostMessage((int)MSG.Map, target))
                return (int)MSG.Map;
            return (int)FSM_MSG.NONE;
        }

        /// <summary>
        /// Both directions need a cassette that is present and mapped on the module, the same test
        /// as CheckReadyTransfer. Other transfer types return false, and slot is not consulted.
        /// </summary>
        public bool IsPrepareTransferReady(ModuleName module, EnumTransferType type, int slot)
        {
            if (type == EnumTransferType.LoadPortToRobot)
            {
                return this._efem[module].HasCassette && this._efem[module].IsMapped;
            }
            if (type == EnumTransferType.RobotToLoadPort)
            {
                return this._efem[module].HasCassette && this._efem[module].IsMapped;
            }

            return false;
        }

        #endregion
        /// <summary>
        /// Always returns true, whatever the module.
        /// </summary>
        internal bool CheckReadyRunNewJob(ModuleName module)
        {
            return true;
        }

        internal bool CheckReadyTransfer(ModuleName module)
        {
            return this._efem[module].HasCassette && this._efem[module].IsMapped;
        }

        /// <summary>
        /// Needs only a cassette present, not a completed map.
        /// </summary>
        internal bool CheckPlaced(ModuleName module)
        {
            return this._efem[module].HasCassette;
        }

        /// <summary>
        /// Forwards to the module's entry in the device indexer; NoteJobComplete does the same for
        /// completion.
        /// </summary>
        internal void NoteJobStart(ModuleName module)
        {
            this._efem[module].NoteJobStart();
        }

        internal void NoteJobComplete(ModuleName module)
        {
            this._efem[module].NoteJobComplete();
        }
    }
}
