/*
 * Runs one process chamber as a message-driven state machine: the constructor builds the chamber's
 * routines and registers which messages each state accepts, and Init publishes read-outs, maps
 * operator commands to messages and registers statistics. Commands enter through
 * CheckToPostMessage or the Invoke methods, which post a message only if the current state has a
 * transition for it. A start handler then launches a routine, and on each timer tick a monitor
 * handler polls it until the machine returns to Idle or posts the next message. Recipes run from
 * Idle or Clean through CleanReady, PreProcess, Process and PostProcess, with recipe details
 * handed on as posted message arguments. Lift pin and slit door moves report completion to the
 * EFEM entity with the action id saved when the move began.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Torrozo.Core.Common;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using MECF.Framework.Common.DataCenter;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using VirgoCommon;
using VirgoRT.Devices;
using MECF.Framework.Common.Schedulers;
using Torrozo.RT.Device.Custom;
using Torrozo.Sorter.Common;
using VirgoRT.Modules;
using VirgoRT.Modules.PMs;

namespace VirgoRT.Module
{
    /// <summary>
    /// Every handler follows one rule: returning true lets the transition move to its target state,
    /// and returning false keeps the current state. Timer handlers therefore return false while
    /// their routine is still running.
    /// </summary>
    public class PMEntity : Entity, IModuleEntity, IEntity
    {
        /// <summary>
        /// Read once from configuration in the constructor. When false, the bias RF statistic is
        /// neither registered nor published, and _statBiasRfOnTime stays null.
        /// </summary>
        private bool _enableBias;
        private StatsDataItem _statProcessedWafer;
        /// <summary>
        /// Cumulative RF-on and pump-on statistics fetched in Init; their fromLastPM values are
        /// what the data center publishes.
        /// </summary>
        private StatsDataItemRFAndPump _statRfOnTime;
        private StatsDataItemRFAndPump _statBiasRfOnTime;
        private StatsDataItemRFAndPump _statPumpOnTime;

        /// <summary>
        /// Message ids posted to the state machine. CleanReady has no explicit value, so it takes
        /// 22 after Clean, and MaxMsg is 42. GetFsmLastMessage names any id from 0 to MaxMsg
        /// through this enum.
        /// </summary>
        public enum MSG
        {
            Home = 0,
            Transfer = 1,
            PrepareTransfer = 2,
            PostTransfer = 3,
            Reset = 4,
            Abort = 5,
            Error = 6,
            LaunchPump = 7,
            Pump = 8,
            Vent = 9,
            CyclePurge = 10,
            Heat = 11,
            TransferHandoff = 12,
            StartTransfer = 13,
            LeakCheck = 14,
            DeleteLeakCheck = 15,
            MoveLiftPin = 16,
            WaitLiftpin = 17,
            MoveGuidePin = 18,
            MFCVerification = 19,
            AllMFCVerification = 20,
            Clean = 21,
            CleanReady,
            Process = 23,
            RunRecipe = 24,
            PostProcess = 25,
            RecipeSkipStep = 26,
            RecipeUpdate = 27,
            RecipeResume = 28,
            RecipePause = 29,
            RecipeAbort = 30,
            PreProcess = 31,
            AutoMode = 32,
            ManualMode = 33,
            LockLid = 34,
            OpenSlitDoor = 35,
            CloseSlitDoor = 36,
            Online = 37,
            Offline = 38,
            GasFlow = 39,
            StopGasFlow = 40,
            RfPower = 41,
            MaxMsg
        }
        /// <summary>
        /// Chamber device looked up by the module's name; every routine below is built on this same
        /// instance.
        /// </summary>
        private readonly JetPM _chamber;
        /// <summary>
        /// Text published as ProcessStatus; only FnProcessLoadRecipe sets it.
        /// </summary>
        private string _processStatus;
        /// <summary>
        /// Stamped when the recipe is loaded, so the recipe elapsed time also covers the CleanReady
        /// wait and pre-process.
        /// </summary>
        private DateTime _recipeStartTime;
        public ModuleName Module { get; }
        public bool IsIdle { get { return fsm.State == (int)VirgoCommon.PMState.Idle; } }
        public bool IsError { get { return fsm.State == (int)VirgoCommon.PMState.Error; } }

        public bool IsAutoMode { get { return _AutoMode == AutoFlag.Auto; } }

        /// <summary>
        /// Vent and pump-down routines are shared. The prepare-transfer and post-process routines
        /// receive the vent routine, and leak check, pre-process and both MFC verifications receive
        /// the pump-down routine.
        /// </summary>
        private readonly VentRoutine _ventRoutine;
        private readonly PumpDownRoutine _pumpRoutine;
        private readonly StartPumpRoutine _startPumpRoutine;
        private readonly TemperatureControlRoutine _temperatureControlRoutine;
        private readonly GasFlowRoutine _gasFlowRoutine;
        private readonly RfPowerRoutine _rfPowerRoutine;
        private readonly CyclePurgeRoutine _cyclePurgeRoutine;
        private readonly CleanRoutine _cleanRoutine;
        private readonly ProcessRoutine _processRoutine;
        private readonly PreProcessRoutine _preProcessRoutine;
        private readonly PostProcessRoutine _postProcessRoutine;
        private readonly LeakCheckRoutine _leakCheckRoutine;
        private readonly PMPrepareTransferRoutine _prepareTrans;
        private readonly PMPostTransferRoutine _postTrans;
        private readonly PMHomeRoutine _home;
        private readonly PMMfcVerificationRoutine _mfcVerification;
        private readonly PMAllMfcVerificationRoutine _allMfcVerification;
        /// <summary>
        /// Starts as the default AutoFlag value until AutoMode, ManualMode or SetAuto sets it.
        /// </summary>
        private AutoFlag _AutoMode;
        /// <summary>
        /// Set only when auto mode is on and the slit door is closed at the time of the request;
        /// switching to manual clears it.
        /// </summary>
        private bool _isOnline;
        private bool _isAlarm;

        /// <summary>
        /// Start stamps and last measured durations for the read-out properties. Each duration is
        /// recomputed only while its state is active and otherwise keeps its last value.
        /// </summary>
        private DateTime _pumpStartTime;
        private TimeSpan _pumpElapsedTime;
        private DateTime _rfStartTime;
        private DateTime _tcStartTime;
        private TimeSpan _rfElapsedTime;
        private TimeSpan _tcElapsedTime;
        private DateTime _leakCheckStartTime;
        private TimeSpan _leakCheckElapsedTime;
        private TimeSpan _recipeElapsedTime;
        /// <summary>
        /// Configured wafer size values read once in the constructor and published unchanged.
        /// </summary>
        private int _bigWafer = 0;
        private int _midWafer = 0;
        private int _smallWafer = 0;

        /// <summary>
        /// Target lift pin position for the pending move; reset to MVDown after the move is
        /// reported.
        /// </summary>
        private MovementPosition _goalLiftPin = MovementPosition.MVDown;
        /// <summary>
        /// Action id of the pending lift pin or slit door move. It is echoed back to the EFEM
        /// entity when the move completes and then cleared to 0. These moves start only from Idle,
        /// so only one is pending at a time.
        /// </summary>
        private ushort _ActivatedActionID = 0;
        /// <summary>
        /// Times the configured pin delay between accepting a lift pin move and commanding it; its
        /// elapsed milliseconds are compared with _liftpinDelayTime.
        /// </summary>
        private Stopwatch _liftpinSleepTimer;
        private int _liftpinDelayTime = 0;
        private RecipeRunningInfo _recipeRunningInfo = new RecipeRunningInfo();
        public RecipeRunningInfo RecipeRunningInfo
        {
            get
            {
                return _recipeRunningInfo;
            }
        }

        public Action<bool, bool> TransferPrepared;

        /// <summary>
        /// Configuration is read and the chamber device is looked up first, because every routine
        /// is constructed with that chamber instance before the transition table is filled.
        /// </summary>
        public PMEntity(ModuleName module)
        {
            Module = module;
            _smallWafer = SC.GetValue<int>("System.SmallWafer");
            _midWafer = SC.GetValue<int>("System.MidWafer");
            _bigWafer = SC.GetValue<int>("System.BigWafer");
            // The key includes the module name, so each chamber has its own bias setting.
            _enableBias = SC.GetValue<bool>($"{Module}.BiasRf.EnableBiasRF");

            _chamber = DEVICE.GetDevice<JetPM>(Module.ToString());
            _isAlarm = false;
            _liftpinSleepTimer = new Stopwatch();
            Singleton<LeakCheckResultManager>.Instance.Initialize(Module.ToString());//加载泄露检测结果数据

            // The machine is named after the module and starts in Init. From Init only Home and
            // Error are accepted, besides the any-state messages.
            this.fsm = new StateMachine<PMEntity>(this.Module.ToString(), (int)VirgoCommon.PMState.Init, 50);

            _ventRoutine = new VentRoutine(_chamber);
            _pumpRoutine = new PumpDownRoutine(_chamber);
            _startPumpRoutine = new StartPumpRoutine(_chamber);
            _temperatureControlRoutine = new TemperatureControlRoutine(_chamber);
            _prepareTrans = new PMPrepareTransferRoutine(_chamber, _ventRoutine);
            _postTrans = new PMPostTransferRoutine(_chamber);

            _gasFlowRoutine = new GasFlowRoutine(_chamber);
            _rfPowerRoutine = new RfPowerRoutine(_chamber,true);
            _cyclePurgeRoutine = new CyclePurgeRoutine(_chamber);

            _leakCheckRoutine = new LeakCheckRoutine(_chamber, _pumpRoutine);
            _cleanRoutine = new CleanRoutine(_chamber);
            _preProcessRoutine = new PreProcessRoutine(_chamber, _pumpRoutine);

            // The process routine receives this entity as well as the chamber, which gives it
            // access to public members here such as the end-point methods.
            _processRoutine = new ProcessRoutine(_chamber, this);
            _postProcessRoutine = new PostProcessRoutine(_chamber, _ventRoutine);

            _home = new PMHomeRoutine(_chamber);

            _mfcVerification = new PMMfcVerificationRoutine(_chamber, _pumpRoutine);
            _allMfcVerification = new PMAllMfcVerificationRoutine(_chamber, _pumpRoutine);

            // Entering Idle clears Running through FnIdle; entering Error switches RF and gases
            // off through fEnterError.
            EnterExitTransition((int)VirgoCommon.PMState.Idle, FnIdle, (int)FSM_MSG.NONE, null);
            EnterExitTransition<VirgoCommon.PMState, FSM_MSG>(VirgoCommon.PMState.Error, fEnterError, FSM_MSG.NONE, null);
            Transition(VirgoCommon.PMState.Init, MSG.Error, FnError, VirgoCommon.PMState.Error);
            Transition(VirgoCommon.PMState.Error, MSG.Reset, FnReset, VirgoCommon.PMState.Idle);
            // A warning never changes state. An alarm from any state goes to Error unless fAlarm
            // refuses the move.
            AnyStateTransition(FSM_MSG.WARNING, fWarning, FSM_STATE.SAME);
            AnyStateTransition((int)FSM_MSG.ALARM, fAlarm, (int)VirgoCommon.PMState.Error);

            // Mode and online changes are accepted in every state and keep the current state;
            // their handlers apply their own checks.
            AnyStateTransition(MSG.AutoMode, FnSetAuto, FSM_STATE.SAME);
            AnyStateTransition(MSG.ManualMode, FnSetManual, FSM_STATE.SAME);
            AnyStateTransition(MSG.Online, FnSetOnline, FSM_STATE.SAME);
            AnyStateTransition(MSG.Offline, FnSetOffline, FSM_STATE.SAME);
            
            EnterExitTransition((int)VirgoCommon.PMState.Home, FnEnterHome, (int)FSM_MSG.NONE, FnExitHome);
            Transition(VirgoCommon.PMState.Init, MSG.Home, FnStartHome, VirgoCommon.PMState.Home);
            Transition(VirgoCommon.PMState.Error, MSG.Home, FnStartHome, VirgoCommon.PMState.Home);
            Transition(VirgoCommon.PMState.Idle, MSG.Home, FnStartHome, VirgoCommon.PMState.Home);
            // Home ends on the timer tick when the home routine reports DONE. A failed home posts
            // Error, which returns the machine to Init rather than to Error.
            Transition(VirgoCommon.PMState.Home, FSM_MSG.TIMER, FnMonitorHome, VirgoCommon.PMState.Idle);
            Transition(VirgoCommon.PMState.Home, MSG.Error, null, VirgoCommon.PMState.Init);
            Transition(VirgoCommon.PMState.Home, MSG.Abort, FnAbortTask, VirgoCommon.PMState.Init);

            // Gas flow may be restarted while already flowing. GasFlow is left only by
            // StopGasFlow, Abort or RfPower, because its timer handler never returns true.
            Transition(VirgoCommon.PMState.Idle, MSG.GasFlow, FnStartGasFlow, VirgoCommon.PMState.GasFlow);
            Transition(VirgoCommon.PMState.GasFlow, MSG.GasFlow, FnStartGasFlow, VirgoCommon.PMState.GasFlow);
            Transition(VirgoCommon.PMState.GasFlow, FSM_MSG.TIMER, FnGasFlowTimeout, VirgoCommon.PMState.Idle);
            Transition(VirgoCommon.PMState.GasFlow, MSG.StopGasFlow, FnStopGasFlow, VirgoCommon.PMState.Idle);
            Transition(VirgoCommon.PMState.GasFlow, MSG.Abort, FnAbortGasFlow, VirgoCommon.PMState.Idle);
            
            // RF power can start from Idle or from an active gas flow; aborting it also aborts the
            // gas routine when that routine reports gas on.
            Transition(VirgoCommon.PMState.Idle, MSG.RfPower, FnStartRfPower, VirgoCommon.PMState.RfPower);
            Transition(VirgoCommon.PMState.GasFlow, MSG.RfPower, FnStartRfPower, VirgoCommon.PMState.RfPower);
            Transition(VirgoCommon.PMState.RfPower, FSM_MSG.TIMER, FnRfPowerTimeout, VirgoCommon.PMState.Idle);
            Transition(VirgoCommon.PMState.RfPower, MSG.Abort, FnAbortRfPower, VirgoCommon.PMState.Idle);
            
            Transition(VirgoCommon.PMState.Idle, MSG.Heat, FnHeat, VirgoCommon.PMState.Heat);
            Transition(VirgoCommon.PMState.Heat, FSM_MSG.TIMER, FnHeatTimeout, VirgoCommon.PMState.Idle);
            Transition(VirgoCommon.PMState.Heat, MSG.Abort, FnAbortHeating, VirgoCommon.PMState.Idle);
            
            Transition(VirgoCommon.PMState.Idle, MSG.LaunchPump, FnLaunchPump, VirgoCommon.PMState.LaunchPump);
            Transition(VirgoCommon.PMState.LaunchPump, FSM_MSG.TIMER, FnLaunchPumpTimeout, VirgoCommon.PMState.Idle);
            Transition(VirgoCommon.PMState.LaunchPump, MSG.Abort, FnAbortStartPumping, VirgoCommon.PMState.Idle);
            
            // Pump and Vent can each interrupt the other: the running routine is aborted and the
            // other one is started in its place.
            Transition(VirgoCommon.PMState.Idle, MSG.Pump, FnStartPumpDown, VirgoCommon.PMState.Pumping);
            Transition(VirgoCommon.PMState.Vent, MSG.Pump, FnVentToPumping,VirgoCommon.PMState.Pumping);
            Transition(VirgoCommon.PMState.Pumping, FSM_MSG.TIMER, FnPumpDownTimeout, VirgoCommon.PMState.Idle);
            Transition(VirgoCommon.PMState.Pumping, MSG.Abort, FnAbortPumping, VirgoCommon.PMState.Idle);
            
            Transition(VirgoCommon.PMState.Idle, MSG.Vent, FnStartVent, VirgoCommon.PMState.Vent);
            Transition(VirgoCommon.PMState.Pumping, MSG.Vent, FnPumpingToVent, VirgoCommon.PMState.Vent);
            Transition(VirgoCommon.PMState.Vent, FSM_MSG.TIMER, FnVentTimeout, VirgoCommon.PMState.Idle);
            Transition(VirgoCommon.PMState.Vent, MSG.Abort, FnAbortVent, VirgoCommon.PMState.Idle);
            
            Transition(VirgoCommon.PMState.Idle, MSG.CyclePurge, FnStartPurge, VirgoCommon.PMState.Purge);
            Transition(VirgoCommon.PMState.Purge, FSM_MSG.TIMER, FnPurgeTimeout, VirgoCommon.PMState.Idle);
            Transition(VirgoCommon.PMState.Purge, MSG.Abort, FnAbortPurge, VirgoCommon.PMState.Idle);

            Transition(VirgoCommon.PMState.Idle, MSG.LeakCheck, FnStartLeakCheck, VirgoCommon.PMState.LeakCheck);
            Transition(VirgoCommon.PMState.Idle, MSG.DeleteLeakCheck, FnDeleteLeakCheck, VirgoCommon.PMState.Idle);
            Transition(VirgoCommon.PMState.LeakCheck, FSM_MSG.TIMER, FnLeakCheckTimeout, VirgoCommon.PMState.Idle);
            Transition(VirgoCommon.PMState.LeakCheck, MSG.Abort, FnAbortLeakCheck, VirgoCommon.PMState.Idle);

            Transition(VirgoCommon.PMState.Idle, MSG.MFCVerification, FnStartMFCVerification, VirgoCommon.PMState.MFCVerification);
            Transition(VirgoCommon.PMState.MFCVerification, FSM_MSG.TIMER, FnMFCVerificationTimeout, VirgoCommon.PMState.Idle);
            Transition(VirgoCommon.PMState.MFCVerification, MSG.Abort, FnAbortMFCVerification, VirgoCommon.PMState.Idle);

            Transition(VirgoCommon.PMState.Idle, MSG.AllMFCVerification, FnStartAllMFCVerification, VirgoCommon.PMState.AllMFCVerification);
            Transition(VirgoCommon.PMState.AllMFCVerification, FSM_MSG.TIMER, FnAllMFCVerificationTimeout, VirgoCommon.PMState.Idle);
            Transition(VirgoCommon.PMState.AllMFCVerification, MSG.Abort, FnAbortAllMFCVerification, VirgoCommon.PMState.Idle);

            Transition(VirgoCommon.PMState.Idle, MSG.PrepareTransfer, FnStartPrepareTransfer, VirgoCommon.PMState.PrepareTrans);
            Transition(VirgoCommon.PMState.PrepareTrans, FSM_MSG.TIMER, FnPreTransferTimeout, VirgoCommon.PMState.Idle);
            Transition(VirgoCommon.PMState.PrepareTrans, MSG.Abort, FnAbortTask, VirgoCommon.PMState.Idle);

            Transition(VirgoCommon.PMState.Idle, MSG.PostTransfer, FnStartPostTransfer, VirgoCommon.PMState.PostTrans);
            Transition(VirgoCommon.PMState.PostTrans, FSM_MSG.TIMER, FnPostTransferTimeout, VirgoCommon.PMState.Idle);
            Transition(VirgoCommon.PMState.PostTrans, MSG.Abort, FnAbortTask, VirgoCommon.PMState.Idle);

            // A lift pin move with no delay goes from Idle to WaitLiftpin directly. With a delay
            // it stays in Idle, posts WaitLiftpin and waits in WaitingForPinDown until the delay
            // ends.
            Transition(VirgoCommon.PMState.Idle, MSG.MoveLiftPin, FnSetLiftpin, VirgoCommon.PMState.WaitLiftpin);
            Transition(VirgoCommon.PMState.Idle, MSG.WaitLiftpin, null, VirgoCommon.PMState.WaitingForPinDown);
            Transition(VirgoCommon.PMState.WaitingForPinDown, FSM_MSG.TIMER, FnWaitLiftpinTimeout, VirgoCommon.PMState.WaitLiftpin);
            Transition(VirgoCommon.PMState.WaitLiftpin, FSM_MSG.TIMER, FnLiftpinTimeout, VirgoCommon.PMState.Idle);

            // Slit door and guide pin moves wait for their result in their own states;
            // TransferHandoff and LockLid act at once and stay in Idle.
            Transition(VirgoCommon.PMState.Idle, MSG.OpenSlitDoor, FnOpenSlitDoor, VirgoCommon.PMState.OpenSlitDoor);
            Transition(VirgoCommon.PMState.OpenSlitDoor, FSM_MSG.TIMER, FnOpenSlitDoorTimeout, VirgoCommon.PMState.Idle);
            Transition(VirgoCommon.PMState.Idle, MSG.CloseSlitDoor, FnCloseSlitDoor, VirgoCommon.PMState.CloseSlitDoor);
            Transition(VirgoCommon.PMState.CloseSlitDoor, FSM_MSG.TIMER, FnCloseSlitDoorTimeout, VirgoCommon.PMState.Idle);
            Transition(VirgoCommon.PMState.Idle, MSG.MoveGuidePin, FnSetGuidePin, VirgoCommon.PMState.MoveGuidePin);
            Transition(VirgoCommon.PMState.Idle, MSG.TransferHandoff, FnTransferHandoff, VirgoCommon.PMState.Idle);
            Transition(VirgoCommon.PMState.Idle, MSG.LockLid, FnLockLid, VirgoCommon.PMState.Idle);
            Transition(VirgoCommon.PMState.MoveGuidePin, FSM_MSG.TIMER, FnGuidePinTimeout, VirgoCommon.PMState.Idle);

            // Clean first closes the slit door, then loads the clean recipe into the same
            // CleanReady path that RunRecipe takes.
            Transition(VirgoCommon.PMState.Idle, MSG.Clean, FnPreClean, VirgoCommon.PMState.Clean);
            Transition(VirgoCommon.PMState.Clean, FSM_MSG.TIMER, FnPreCleanTimeout, VirgoCommon.PMState.CleanReady);

            Transition(VirgoCommon.PMState.Idle, MSG.RunRecipe, FnProcessLoadRecipe, VirgoCommon.PMState.CleanReady);
            Transition(VirgoCommon.PMState.CleanReady, MSG.PreProcess, FnStartPreProcess, VirgoCommon.PMState.PreProcess);
            Transition(VirgoCommon.PMState.CleanReady, MSG.Abort, null, VirgoCommon.PMState.Idle);
            Transition(VirgoCommon.PMState.CleanReady, MSG.Error, null, VirgoCommon.PMState.Idle);

            // The PreProcess and Process timer transitions target their own state; the move onward
            // is made by the message their handlers post.
            Transition(VirgoCommon.PMState.PreProcess, FSM_MSG.TIMER, FnPreProcessTimeout, VirgoCommon.PMState.PreProcess);
            Transition(VirgoCommon.PMState.PreProcess, MSG.Abort, FnAbortPreProcess, VirgoCommon.PMState.Idle);
            Transition(VirgoCommon.PMState.PreProcess, MSG.RecipeAbort, FnAbortPreProcess, VirgoCommon.PMState.Idle);

            Transition(VirgoCommon.PMState.PreProcess, MSG.Error, FnAbortPreProcess, VirgoCommon.PMState.Error);
            Transition(VirgoCommon.PMState.PreProcess, MSG.Process, FnStartProcess, VirgoCommon.PMState.Process);
            Transition(VirgoCommon.PMState.Process, FSM_MSG.TIMER, FnProcessTimeout, VirgoCommon.PMState.Process);
            Transition(VirgoCommon.PMState.Process, MSG.Error, FnAbortProcess, VirgoCommon.PMState.Error);
            // RecipeAbort in Process still passes through post-process, while Error goes straight
            // to Error.
            Transition(VirgoCommon.PMState.Process, MSG.RecipeAbort, FnAbortProcess, VirgoCommon.PMState.PostProcess);
            Transition(VirgoCommon.PMState.Process, MSG.RecipePause, FnPauseProcess, VirgoCommon.PMState.Process);

            Transition(VirgoCommon.PMState.Process, MSG.RecipeResume, FnResumeRecipe, VirgoCommon.PMState.Process);
            Transition(VirgoCommon.PMState.Process, MSG.RecipeUpdate, FnUpdateRecipe, VirgoCommon.PMState.Process);
            Transition(VirgoCommon.PMState.Process, MSG.RecipeSkipStep, FnSkipStep, VirgoCommon.PMState.Process);
            // Leaving Process runs FnExitProcess, which counts the wafer as processed.
            EnterExitTransition<VirgoCommon.PMState, FSM_MSG>(VirgoCommon.PMState.Process, FnEnterProcess, FSM_MSG.NONE, FnExitProcess);
            Transition(VirgoCommon.PMState.Process, MSG.PostProcess, FnStartPostProcess, VirgoCommon.PMState.PostProcess);

            Transition(VirgoCommon.PMState.PostProcess, FSM_MSG.TIMER, FnPostProcessTimeout, VirgoCommon.PMState.Idle);

            Transition(VirgoCommon.PMState.PostProcess, MSG.Abort, FnAbortPostProcess, VirgoCommon.PMState.Idle);
            Transition(VirgoCommon.PMState.PostProcess, MSG.RecipeAbort, FnAbortPostProcess, VirgoCommon.PMState.Idle);
            Transition(VirgoCommon.PMState.PostProcess, MSG.Error, FnAbortPostProcess, VirgoCommon.PMState.Error);
            EnterExitTransition<VirgoCommon.PMState, FSM_MSG>(VirgoCommon.PMState.PostProcess, null, FSM_MSG.NONE, fExitPostProcess);

            // Set once the table is complete; cleared again on entering Idle or in FnError.
            Running = true;
        }

        /// <summary>
        /// Publishes read-outs to the data center, maps operator commands to messages and registers
        /// statistics. Each statistics item is fetched after it is subscribed, so the lookups find
        /// it.
        /// </summary>
        protected override bool Init()
        {
            //DataCenter
            DATA.Subscribe($"{Module}.FsmState", () => ((VirgoCommon.PMState)fsm.State).ToString(), SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.FsmPrevState", () => ((VirgoCommon.PMState)fsm.PrevState).ToString(), SubscriptionAttribute.FLAG.IgnoreSaveDB);
            // The last message is shown by name when it is an MSG id.
            DATA.Subscribe($"{Module}.FsmLastMessage", GetFsmLastMessage, SubscriptionAttribute.FLAG.IgnoreSaveDB);

            DATA.Subscribe($"{Module}.PMState", () => fsm.State, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.IsAutoMode", () => IsAutoMode, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.IsOnline", () => _isOnline, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.IsAlarm", () => _isAlarm, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.ProcessStatus", () => _processStatus, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.PumpTime", () => PumpTime, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.TCTime", () => TCTime, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.StepNo", () => StepNo, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.RecipeStepName", () => RecipeStepName, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.RecipeName", () => RecipeName, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.LeakRate", () => LeakRate, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.LeakCheckElapseTime", () => LeakCheckElapseTime, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.SmallWafer", () => _smallWafer, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.BigWafer", () => _bigWafer, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.MidWafer", () => _midWafer, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.RecipeSteps", () => RecipeSteps, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.RecipeProcessTime", () => RecipeElapsedTime, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.RecipeTotalElapsedSeconds", () => RecipeTotalElapsedSeconds, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            // Step times come from the routine in milliseconds and are shown as whole seconds:
            // 12345 ms shows as 12.
            DATA.Subscribe($"{Module}.RecipeStepTimeElapsed", () => (_processRoutine.CurStepElapsedTime / 1000d).ToString("F0"), SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.RecipeStepTimeSetPoint", () => (_processRoutine.CurStepTotalTime / 1000d).ToString("F0"), SubscriptionAttribute.FLAG.IgnoreSaveDB);

            //Operation Center
            OP.Subscribe($"{Module}.{RtOperation.PM_GasFlow}", (cmd, args) => CheckToPostMessage((int)MSG.GasFlow, args));
            // Passing args, an object array, to the params parameter hands it over as the argument
            // array itself. The handler therefore sees the operator's arguments directly, not one
            // nested array. The same holds for every subscription below that passes args.
            OP.Subscribe($"{Module}.{RtOperation.PM_RfPower}", (cmd, args) => CheckToPostMessage((int)MSG.RfPower, args));
            // Lift pin moves from an operator pass 0 as the action id, the pick flag and no pin
            // delay, in the order and types the handler casts (position, ushort id, pick, delay).
            OP.Subscribe($"{Module}.{RtOperation.PM_MoveLiftPin}", (cmd, args) => CheckToPostMessage((int)MSG.MoveLiftPin, args[0], (ushort)0, true, false));
            // Guide pin arguments go in the order FnSetGuidePin casts them: wafer size, then
            // position.
            OP.Subscribe($"{Module}.{RtOperation.PM_MoveGuidePin}", (cmd, args) => CheckToPostMessage((int)MSG.MoveGuidePin, args[0], args[1]));
            OP.Subscribe($"{Module}.Home", (cmd, args) => CheckToPostMessage((int)MSG.Home));
            OP.Subscribe($"{Module}.{RtOperation.PM_Reset}", (cmd, args) => CheckToPostMessage((int)MSG.Reset));
            OP.Subscribe($"{Module}.{RtOperation.PM_Abort}", (cmd, args) => CheckToPostMessage((int)MSG.Abort));

            OP.Subscribe($"{Module}.PrepareTransfer", (cmd, args) => CheckToPostMessage((int)MSG.PrepareTransfer, args[0]));
            OP.Subscribe($"{Module}.TransferHandoff", (cmd, args) => CheckToPostMessage((int)MSG.TransferHandoff, args[0]));
            // PM_Pumping posts Pump, which runs the pump-down routine, while PM_Pump posts
            // LaunchPump, which runs the start-pump routine.
            OP.Subscribe($"{Module}.{RtOperation.PM_Pumping}", (cmd, args) => CheckToPostMessage((int)MSG.Pump));
            OP.Subscribe($"{Module}.{RtOperation.PM_Pump}", (cmd, args) => CheckToPostMessage((int)MSG.LaunchPump));
            OP.Subscribe($"{Module}.{RtOperation.PM_Venting}", (cmd, args) => CheckToPostMessage((int)MSG.Vent));
            OP.Subscribe($"{Module}.{RtOperation.PM_CyclePurge}", (cmd, args) => CheckToPostMessage((int)MSG.CyclePurge));
            OP.Subscribe($"{Module}.{RtOperation.PM_LeakCheck}", (cmd, args) => CheckToPostMessage((int)MSG.LeakCheck, args));
            OP.Subscribe($"{Module}.{RtOperation.PM_DeleteLeakCheck}", (cmd, args) => CheckToPostMessage((int)MSG.DeleteLeakCheck, args));
            // Lock and unlock share the LockLid message and differ only in the flag.
            OP.Subscribe($"{Module}.{RtOperation.PM_LockLid}", (cmd, args) => CheckToPostMessage((int)MSG.LockLid, true));
            OP.Subscribe($"{Module}.{RtOperation.PM_UnlockLid}", (cmd, args) => CheckToPostMessage((int)MSG.LockLid, false));
            // A recipe started by an operator carries an empty wafer id and the true flag, in the
            // same argument order as InvokeProcess.
            OP.Subscribe($"{Module}.{RtOperation.PM_RunRecipe}", (cmd, args) => CheckToPostMessage((int)MSG.RunRecipe, (string)args[0],"",true));
            OP.Subscribe($"{Module}.{RtOperation.PM_SkipRecipeStep}", (cmd, args) => CheckToPostMessage((int)MSG.RecipeSkipStep));
            OP.Subscribe($"{Module}.{RtOperation.PM_AbortRecipe}", (cmd, args) => CheckToPostMessage((int)MSG.RecipeAbort));
            OP.Subscribe($"{Module}.{RtOperation.PM_AutoFunction}", (cmd, args) => CheckToPostMessage((int)MSG.AutoMode));
            OP.Subscribe($"{Module}.{RtOperation.PM_ManualFunction}", (cmd, args) => CheckToPostMessage((int)MSG.ManualMode));
            OP.Subscribe($"{Module}.{RtOperation.PM_OnlineMode}", (cmd, args) => CheckToPostMessage((int)MSG.Online));
            OP.Subscribe($"{Module}.{RtOperation.PM_OfflineMode}", (cmd, args) => CheckToPostMessage((int)MSG.Offline));

            // From the operator the setpoint is whatever object args[0] holds, whereas
            // InvokePreHeat always passes a double.
            OP.Subscribe($"{Module}.{RtOperation.PM_Heating}", (cmd, args) => CheckToPostMessage((int)MSG.Heat, args[0]));
            OP.Subscribe($"{Module}.{RtOperation.PM_MFCVerification}", (cmd, args) => CheckToPostMessage((int)MSG.MFCVerification, args));
            OP.Subscribe($"{Module}.{RtOperation.PM_AllMFCVerification}", (cmd, args) => CheckToPostMessage((int)MSG.AllMFCVerification, args));

            //Stats Data
            Singleton<StatsDataManager>.Instance.Subscribe($"{Module}.ProcessedWaferCount", "Processed Wafer Count", 0, 0, false);
            // The time statistics use the RF-and-pump item type and are fetched with
            // GetItemRFAndPump, unlike the wafer count.
            Singleton<StatsDataManager>.Instance.Subscribe($"{Module}.RfOnTime", "Rf On Time", 0, 0, 0, false);
            if (_enableBias)
                Singleton<StatsDataManager>.Instance.Subscribe($"{Module}.BiasRfOnTime", "Bias  Rf On Time", 0, 0, 0, false);
            Singleton<StatsDataManager>.Instance.Subscribe($"{Module}.PumpOnTime", "Pump On Time", 0, 0, 0, false);

            _statProcessedWafer = Singleton<StatsDataManager>.Instance.GetItem($"{Module}.ProcessedWaferCount");
            _statRfOnTime = Singleton<StatsDataManager>.Instance.GetItemRFAndPump($"{Module}.RfOnTime");
            if (_enableBias)
                _statBiasRfOnTime = Singleton<StatsDataManager>.Instance.GetItemRFAndPump($"{Module}.BiasRfOnTime");
            _statPumpOnTime = Singleton<StatsDataManager>.Instance.GetItemRFAndPump($"{Module}.PumpOnTime");

            // Each published value reads its statistic item on every poll, so it follows later
            // Increase calls without re-subscribing.
            DATA.Subscribe($"{Module}.ProcessedWaferCount", () => _statProcessedWafer.Value, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.RfOnTime", () => _statRfOnTime.fromLastPM, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            if (_enableBias)
                DATA.Subscribe($"{Module}.BiasRfOnTime", () => _statBiasRfOnTime.fromLastPM, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe($"{Module}.PumpOnTime", () => _statPumpOnTime.fromLastPM, SubscriptionAttribute.FLAG.IgnoreSaveDB);

            return true;
        }

        #region Message

        /// <summary>
        /// Refuses a message that the current state has no transition for, logging a warning and
        /// returning false; otherwise posts it to the machine. Internal PostMsg calls in this class
        /// skip this check.
        /// </summary>
        private bool CheckToPostMessage(int msg, params object[] args)
        {
            if (!fsm.FindTransition(fsm.State, msg))
            {
                EV.PostWarningLog(Module.ToString(), $"{Module} is in {(VirgoCommon.PMState)fsm.State} state，can not do {(MSG)msg}");
                return false;
            }
            fsm.PostMsg(msg, args);
            return true;
        }

        /// <summary>
        /// Only Home is recognised. It returns the Home id even when the post is refused, and any
        /// other name returns NONE.
        /// </summary>
        public int Invoke(string function, params object[] args)
        {
            switch (function)
            {
                case "Home":
                    CheckToPostMessage((int)MSG.Home);
                    return (int)MSG.Home;
            }
            return (int)FSM_MSG.NONE;
        }

        /// <summary>
        /// Lets a caller that got a message id from an Invoke method ask whether the machine has
        /// executed that message.
        /// </summary>
        public bool CheckAcked(int msg)
        {
            return fsm.CheckExecuted(msg);
        }

        #endregion

        #region Public Method

        public bool IsInit { get { return fsm.State == (int)VirgoCommon.PMState.Init; } }
        /// <summary>
        /// Busy means any state other than Init, Error and Idle, including the wait states for pins
        /// and doors.
        /// </summary>
        public bool IsBusy { get { return !IsInit && !IsError && !IsIdle; } }
        /// <summary>
        /// CleanReady is not counted as processing.
        /// </summary>
        public bool IsProcessing { get { return fsm.State == (int)VirgoCommon.PMState.Process || fsm.State == (int)VirgoCommon.PMState.PreProcess || fsm.State == (int)VirgoCommon.PMState.PostProcess; } }

        #endregion

        #region Msg Functions

        /// <summary>
        /// Serves where an abort needs no routine call. It only allows the move back to Idle, or to
        /// Init from Home.
        /// </summary>
        private bool FnAbortTask(object[] param)
        {
            return true;
        }

        #endregion

        #region Manual and Auto Msg Functions

        private bool FnSetAuto(object[] param)
        {
            _AutoMode = AutoFlag.Auto;
            return true;
        }

        /// <summary>
        /// Manual mode is refused while a recipe is in PreProcess, Process or PostProcess;
        /// otherwise switching to manual also forces the chamber offline.
        /// </summary>
        private bool FnSetManual(object[] param)
        {
            if (fsm.State == (int)VirgoCommon.PMState.Process || fsm.State == (int)VirgoCommon.PMState.PreProcess || fsm.State == (int)VirgoCommon.PMState.PostProcess)
            {
                EV.PostWarningLog(Module.ToString(), $"{Module} is in {(VirgoCommon.PMState)fsm.State}，can not do SetAutoMode");
                return false;
            }

            _AutoMode = AutoFlag.Manual;
            if (IsOnline)
            {
                EV.PostWarningLog(Module.ToString(), $"{Module} is online，change to offline due to the chamber change to manual mode");
                _isOnline = false;
            }
            return true;
        }
        
        /// <summary>
        /// Online requires auto mode and a closed slit door at the moment of the request.
        /// </summary>
        private bool FnSetOnline(object[] param)
        {
            if (!IsAutoMode)
            {
                EV.PostWarningLog(Module.ToString(), $"{Module} in manual mode，can not set online.");
                return false;
            }
            if (!_chamber.CheckSlitDoorClose())
            {
                EV.PostWarningLog(Module.ToString(), $"{Module} slit door is open，can not set online.");
                return false;
            }
            _isOnline = true;
            return true;
        }
        
        private bool FnSetOffline(object[] param)
        {
            _isOnline = false;
            return true;
        }


        #endregion 
        #region PM Gas Flow Function

        /// <summary>
        /// Arguments go straight to the gas routine. A FAIL or ABORT result refuses the move, so
        /// the chamber stays where it was.
        /// </summary>
        private bool FnStartGasFlow(object[] objs)
        {
            Result r = _gasFlowRoutine.Start(objs);
            if (r == Result.FAIL || r == Result.ABORT)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Always returns false, so the timer never leaves GasFlow. A failed routine is turned into
        /// an Abort message, and a running or finished flow keeps the state until StopGasFlow or
        /// Abort arrives.
        /// </summary>
        private bool FnGasFlowTimeout(object[] objs)
        {
            Result r = _gasFlowRoutine.Monitor();
            if (r == Result.FAIL || r == Result.ABORT)
            {
                // Stays in GasFlow so the posted Abort closes the valve and stops the gas.
                PostMsg(MSG.Abort);
                return false;
            }
            return false;
        }

        private bool FnAbortGasFlow(object[] objs)
        {
            _gasFlowRoutine.Abort();
            return true;
        }

        /// <summary>
        /// Stops the flow through the routine's StopFlow rather than Abort, then returns to Idle.
        /// </summary>
        private bool FnStopGasFlow(object[] objs)
        {
            _gasFlowRoutine.StopFlow();
            return true;
        }

        #endregion
        #region PM Rf Power Function

        /// <summary>
        /// Stamps the RF start for the RF elapsed time, and moves to RfPower only if the routine is
        /// still running after Start.
        /// </summary>
        private bool FnStartRfPower(object[] objs)
        {
            _rfStartTime = DateTime.Now;
            Result r = _rfPowerRoutine.Start(objs);
            if (r == Result.DONE)
            {
                return false;
            }
            if (r == Result.FAIL || r == Result.ABORT)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Any end of the routine, whether DONE, FAIL or ABORT, returns to Idle.
        /// </summary>
        private bool FnRfPowerTimeout(object[] objs)
        {
            Result r = _rfPowerRoutine.Monitor();
            if (r == Result.DONE) return true;
            if (r == Result.FAIL || r == Result.ABORT)
            {
                return true;
            }
            return false;
        }

        private bool FnAbortRfPower(object[] objs)
        {
            _rfPowerRoutine.Abort();
            // The gas routine is aborted only when it reports gas on, which covers RF started from
            // the GasFlow state.
            if (_gasFlowRoutine._gasStatus)
                _gasFlowRoutine.Abort();
            return true;
        }

        #endregion
        #region PM Heat Between Process Function

        /// <summary>
        /// Stamps the start for TCTime; the move to Heat happens only if the routine is still
        /// running after Start.
        /// </summary>
        private bool FnHeat(object[] objs)
        {
            _tcStartTime = DateTime.Now;
            return _temperatureControlRoutine.Start(objs) == Result.RUN;
        }

        /// <summary>
        /// Any end result returns to Idle; only a running routine keeps the Heat state.
        /// </summary>
        private bool FnHeatTimeout(object[] param)
        {
            Result r = _temperatureControlRoutine.Monitor();
            if (r == Result.DONE)
            {
                return true;
            }

            if (r == Result.FAIL || r == Result.ABORT)
            {
                return true;
            }
            return false;
        }

        private bool FnAbortHeating(object[] param)
        {
            _temperatureControlRoutine.Abort();
            return true;
        }

        #endregion
        #region PM Leak Check function

        /// <summary>
        /// Stamps the start shown by LeakCheckElapseTime.
        /// </summary>
        private bool FnStartLeakCheck(object[] param)
        {
            _leakCheckStartTime = DateTime.Now;
            return _leakCheckRoutine.Start(param) == Result.RUN;
        }

        /// <summary>
        /// DONE or FAIL returns to Idle; any other result keeps LeakCheck until Abort.
        /// </summary>
        private bool FnLeakCheckTimeout(object[] param)
        {
            Result r = _leakCheckRoutine.Monitor();
            return (r == Result.FAIL || r == Result.DONE);
        }

        /// <summary>
        /// Deletion is handled in Idle and leaves the state unchanged; the arguments go to the
        /// routine as given.
        /// </summary>
        private bool FnDeleteLeakCheck(object[] param)
        {
            _leakCheckRoutine.DeleteLeakCheck(param);
            return true;
        }

        private bool FnAbortLeakCheck(object[] param)
        {
            _leakCheckRoutine.Abort();
            return true;
        }

        #endregion
        #region PM MFC Verification Function

        /// <summary>
        /// The arguments must be, in order, a string, a float and an int, because they are cast
        /// directly. A mismatch throws before the routine starts.
        /// </summary>
        private bool FnStartMFCVerification(object[] param)
        {
            _mfcVerification.Init((string)param[0], (float)param[1], (int)param[2]);
            return _mfcVerification.Start(param) == Result.RUN;
        }

        private bool FnMFCVerificationTimeout(object[] param)
        {
            Result r = _mfcVerification.Monitor();
            return (r == Result.FAIL || r == Result.DONE);
        }

        private bool FnAbortMFCVerification(object[] param)
        {
            _mfcVerification.Abort();
            return true;
        }

        #endregion
        #region PM All MFC Verification Function

        private bool FnStartAllMFCVerification(object[] param)
        {
            // Expects a string array and a bool array as the first two arguments, cast directly.
            _allMfcVerification.Init((string[])param[0], (bool[])param[1]);
            return _allMfcVerification.Start(param) == Result.RUN;
        }

        private bool FnAllMFCVerificationTimeout(object[] param)
        {
            Result r = _allMfcVerification.Monitor();
            return (r == Result.FAIL || r == Result.DONE);
        }

        private bool FnAbortAllMFCVerification(object[] param)
        {
            _allMfcVerification.Abort();
            return true;
        }

        #endregion
        #region PM Transfer Function

        /// <summary>
        /// Only DONE and FAIL refuse the move; any other result, ABORT included, enters Vent.
        /// </summary>
        private bool FnStartVent(object[] param)
        {
            Result r = _ventRoutine.Start();
            if (r == Result.DONE)
            {
                return false;
            }
            if (r == Result.FAIL)
            {
                return false;
            }
            return true;
        }

        private bool FnVentTimeout(object[] param)
        {
            Result r = _ventRoutine.Monitor();
            if (r == Result.DONE)
            {
                return true;
            }
            if (r == Result.FAIL)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs in the Vent state. The vent routine is aborted first, then pump-down starts, and
        /// its result decides the move to Pumping.
        /// </summary>
        private bool FnVentToPumping(object[] param)
        {
            _ventRoutine.Abort();
            return FnStartPumpDown(param);
        }

        private bool FnAbortVent(object[] param)
        {
            _ventRoutine.Abort();
            return true;
        }

        /// <summary>
        /// LaunchPump and pump-down share _pumpStartTime, but PumpTime refreshes only in Pumping
        /// and PreProcess.
        /// </summary>
        private bool FnLaunchPump(object[] param)
        {
            _pumpStartTime = DateTime.Now;
            return _startPumpRoutine.Start() == Result.RUN;
        }

        /// <summary>
        /// A failed start-pump routine posts Abort and holds the state. The Abort then runs
        /// FnAbortStartPumping and returns to Idle.
        /// </summary>
        private bool FnLaunchPumpTimeout(object[] param)
        {
            Result r = _startPumpRoutine.Monitor();
            if (r == Result.DONE)
            {
                return true;
            }
            if (r == Result.FAIL || r == Result.ABORT)
            {
                PostMsg(MSG.Abort);
                return false;
            }
            return false;
        }

        private bool FnAbortStartPumping(object[] param)
        {
            _startPumpRoutine.Abort();
            return true;
        }

        /// <summary>
        /// Also reached from Vent through FnVentToPumping; stamps the start that PumpTime reads.
        /// </summary>
        private bool FnStartPumpDown(object[] param)
        {
            _pumpStartTime = DateTime.Now;
            return _pumpRoutine.Start() == Result.RUN;
        }

        private bool FnPumpDownTimeout(object[] param)
        {
            Result r = _pumpRoutine.Monitor();
            if (r == Result.DONE)
            {
                return true;
            }
            if (r == Result.FAIL || r == Result.ABORT)
            {
                return true;
            }
            return false;
        }

        private bool FnPumpingToVent(object[] param)
        {
            _pumpRoutine.Abort();
            return FnStartVent(param);
        }

        private bool FnAbortPumping(object[] param)
        {
            _pumpRoutine.Abort();
            return true;
        }

        /// <summary>
        /// Cycle purge takes its arguments unchanged and enters Purge only if the routine is
        /// running.
        /// </summary>
        private bool FnStartPurge(object[] param)
        {
            return _cyclePurgeRoutine.Start(param) == Result.RUN;
        }

        private bool FnPurgeTimeout(object[] param)
        {
            Result r = _cyclePurgeRoutine.Monitor();
            if (r == Result.DONE)
            {
                return true;
            }
            if (r == Result.FAIL || r == Result.ABORT)
            {
                return true;
            }
            return false;
        }

        private bool FnAbortPurge(object[] param)
        {
            _cyclePurgeRoutine.Abort();
            return true;
        }

        /// <summary>
        /// The argument count selects the Init overload: one argument gives a temperature of 0, two
        /// add the temperature, and three add the wafer size. This matches the three
        /// InvokePrepareTransfer overloads. The type arrives as its name and is parsed, so a name
        /// that is not an EnumTransferType member throws.
        /// </summary>
        private bool FnStartPrepareTransfer(object[] param)
        {
            if (param.Length > 2)
                _prepareTrans.Init((EnumTransferType)Enum.Parse(typeof(EnumTransferType), (string)param[0]), (float)param[1], (WaferSize)param[2]);
            else if (param.Length > 1)
                _prepareTrans.Init((EnumTransferType)Enum.Parse(typeof(EnumTransferType), (string)param[0]), (float)param[1]);
            else
                _prepareTrans.Init((EnumTransferType)Enum.Parse(typeof(EnumTransferType), (string)param[0]), 0);

            // A routine that is already DONE at start refuses the move just like FAIL, so
            // PrepareTrans is entered only while the routine runs.
            Result r = _prepareTrans.Start();
            if (r == Result.FAIL || r == Result.DONE)
                return false;
            return r == Result.RUN;
        }

        /// <summary>
        /// A failure posts Abort and holds the state; the Abort then returns to Idle through
        /// FnAbortTask. DONE returns to Idle.
        /// </summary>
        private bool FnPreTransferTimeout(object[] param)
        {
            Result r = _prepareTrans.Monitor();
            if (r == Result.FAIL)
            {
                PostMsg(MSG.Abort);
                return false;
            }
            return r == Result.DONE;
        }

        /// <summary>
        /// A FAIL posts Error and refuses the move, so the chamber stays in Idle.
        /// </summary>
        private bool FnStartPostTransfer(object[] param)
        {
            Result r = _postTrans.Start();
            if (r == Result.FAIL)
            {
                PostMsg(MSG.Error);
                return false;
            }
            return r == Result.RUN;
        }

        private bool FnPostTransferTimeout(object[] param)
        {
            Result r = _postTrans.Monitor();
            if (r == Result.FAIL)
            {
                PostMsg(MSG.Abort);
                return false;
            }
            return r == Result.DONE;
        }

        #endregion
        #region PM Hardware Control Function

        /// <summary>
        /// Arguments are cast in order as position, action id, pick flag and delay flag. The pick
        /// flag selects the configured delay in seconds, which is converted to milliseconds: a
        /// setting of 2 gives 2000 ms. With a positive delay and the delay flag set, the timer
        /// restarts, WaitLiftpin is posted and the move is refused, so Idle can accept that
        /// message. Otherwise the pin is commanded at once and the machine goes to WaitLiftpin.
        /// </summary>
        private bool FnSetLiftpin(object[] param)
        {
            MovementPosition pos = (MovementPosition)param[0];
            _ActivatedActionID = (ushort)param[1];
            bool pick = (bool)param[2];
            bool CtrlDelay = (bool)param[3];
            _goalLiftPin = pos;
            _liftpinDelayTime = SC.GetValue<int>(pick ? $"{Module}.PinDownDelayTimePick" : $"{Module}.PinDownDelayTimePlace") * 1000;
            if (_liftpinDelayTime > 0 & CtrlDelay)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("执行 lift pin {0} Delayrecorder", pos));
                _liftpinSleepTimer.Restart();
                CheckToPostMessage((int)MSG.WaitLiftpin);
                return false;
            }
            else
            {
                string reason = "";
                _chamber.SetLiftPin(pos, out reason);
                EV.PostInfoLog(Module.ToString(), string.Format("执行 lift pin {0}", pos));
                return true;
            }
        }


        /// <summary>
        /// Runs on each tick in WaitingForPinDown. Once the elapsed time exceeds the delay, it
        /// commands the saved target position, resets the timer and moves to WaitLiftpin.
        /// </summary>
        private bool FnWaitLiftpinTimeout(object[] param)
        {
            if (_liftpinSleepTimer.ElapsedMilliseconds > _liftpinDelayTime)
            {
                string reason;
                _chamber.SetLiftPin(_goalLiftPin, out reason);
                EV.PostInfoLog(Module.ToString(), string.Format("执行 lift pin {0}", _goalLiftPin));
                _liftpinSleepTimer.Reset();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Completes when the chamber reports the target position. The EFEM entity then gets
        /// PMLiftPinUp or PMLiftPinDown with the saved action id, and the target and id return to
        /// their defaults.
        /// </summary>
        private bool FnLiftpinTimeout(object[] param)
        {
            if (_chamber.LiftPinPosition == _goalLiftPin)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("lift pin 当前位置 {0}", _chamber.LiftPinPosition));
                Singleton<RouteManager>.Instance.EFEM.PostMsg(_goalLiftPin == MovementPosition.MVUp ? EfemEntity.MSG.PMLiftPinUp : EfemEntity.MSG.PMLiftPinDown, _ActivatedActionID);
                _goalLiftPin = MovementPosition.MVDown;

                _ActivatedActionID = 0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The action id is the only argument and must be a boxed ushort, since it is unboxed
        /// directly; a boxed int would throw.
        /// </summary>
        private bool FnOpenSlitDoor(object[] param)
        {
            _ActivatedActionID = (ushort)param[0];
            string reason;
            _chamber.SetSlitDoor(true, out reason);
            
            EV.PostInfoLog(Module.ToString(), string.Format("Start opening {0} slit door", Module));
            return true;
        }

        /// <summary>
        /// Leaves OpenSlitDoor only once the chamber reports the door open, then tells the EFEM
        /// entity with the saved action id.
        /// </summary>
        private bool FnOpenSlitDoorTimeout(object[] param)
        {
            if (_chamber.CheckSlitDoorOpen())
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} slit door is opened", Module));
                Singleton<RouteManager>.Instance.EFEM.PostMsg(EfemEntity.MSG.PMSlitDoorOpened, _ActivatedActionID);

                _ActivatedActionID = 0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same pattern as opening, with the close command here and the close check in the timer
        /// handler.
        /// </summary>
        private bool FnCloseSlitDoor(object[] param)
        {
            _ActivatedActionID = (ushort)param[0];
            string reason;
            _chamber.SetSlitDoor(false, out reason);
            EV.PostInfoLog(Module.ToString(), string.Format("Start closing {0} slit door", Module));
            return true;
        }

        private bool FnCloseSlitDoorTimeout(object[] param)
        {
            if (_chamber.CheckSlitDoorClose())
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} slit door is closed", Module));
                Singleton<RouteManager>.Instance.EFEM.PostMsg(EfemEntity.MSG.PMSlitDoorClosed, _ActivatedActionID);
                _ActivatedActionID = 0;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Size comes first, then position. The move to MoveGuidePin is accepted without looking at
        /// the device result.
        /// </summary>
        private bool FnSetGuidePin(object[] param)
        {
            WaferSize size = (WaferSize)param[0];
            MovementPosition pos = (MovementPosition)param[1];
            _chamber.SetGuidePin(size, pos);
            return true;
        }

        private bool FnTransferHandoff(object[] param)
        {
            // Pins up for a pick, down for a place; the type comes as its name or the enum.
            _chamber.TransferHandoff((EnumTransferType)Enum.Parse(typeof(EnumTransferType), param[0].ToString()));
            return true;
        }

        private bool FnLockLid(object[] param)
        {
            string reason;
            _chamber.LockLid((bool)param[0], out reason);
            return true;
        }

        /// <summary>
        /// Returns to Idle on the first tick without checking the pin.
        /// </summary>
        private bool FnGuidePinTimeout(object[] param)
        {
            return true;
        }

        #endregion
        #region PM Process Control Function

        /// <summary>
        /// Keeps the clean arguments on the clean routine for FnPreCleanTimeout and closes the slit
        /// door; the move to Clean does not wait for the door.
        /// </summary>
        private bool FnPreClean(object[] param)
        {
            _cleanRoutine.param = param;
            string reason;
            _chamber.SetSlitDoor(false, out reason);
            return true;
        }

        /// <summary>
        /// Waits for the door to close, then loads the stored recipe. A failed load raises an alarm
        /// and holds the state; the ALARM message then takes the machine to Error through fAlarm.
        /// </summary>
        private bool FnPreCleanTimeout(object[] param)
        {
            if (_chamber.IsSlitDoorClosed)
            {
                if (!FnProcessLoadRecipe(_cleanRoutine.param))
                {
                    EV.PostAlarmLog(_chamber.Module.ToString(), "Clean recipe read failed");
                    PostMsg(FSM_MSG.ALARM);
                    return false;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Handles RunRecipe from Idle and is also called on the clean path. The status is set to
        /// success first and overwritten only on FAIL, which refuses the move. A DONE load posts
        /// PreProcess; any other result still enters CleanReady, but without that message.
        /// </summary>
        private bool FnProcessLoadRecipe(object[] param)
        {
            _processStatus = "Succeed to load recipe";
            _recipeStartTime = DateTime.Now;
            Result r = _preProcessRoutine.LoadRecipe(param);
            if (r == Result.DONE)
            {
                PostMsg(MSG.PreProcess);
            }
            else if (r == Result.FAIL)
            {
                _processStatus = "Failed to load recipe";
                return false;
            }
            return true;
        }


        /// <summary>
        /// Restamps the pump start, since PumpTime also counts during PreProcess. FAIL or
        /// NOT_REACHED posts Error, which returns CleanReady to Idle. A running routine marks the
        /// wafer in slot 0 as in process and enters PreProcess.
        /// </summary>
        private bool FnStartPreProcess(object[] param)
        {
            _pumpStartTime = DateTime.Now;
            Result r = _preProcessRoutine.Start(param);
            if (r == Result.DONE)
            {
                return false;
            }
            if (r == Result.FAIL || r == Result.NOT_REACHED)
            {
                PostMsg(MSG.Error);
                return false;
            }
            Singleton<WaferManager>.Instance.UpdateWaferProcessStatus(Module, 0, EnumWaferProcessStatus.InProcess);
            return true;
        }

        /// <summary>
        /// On DONE it posts Process with the recipe details in this order: base name, running name,
        /// 0, lot, content, head and step list. The state stays PreProcess until that message is
        /// handled. FAIL posts Error, which FnAbortPreProcess handles.
        /// </summary>
        private bool FnPreProcessTimeout(object[] param)
        {
            Result r = _preProcessRoutine.Monitor();
            if (r == Result.DONE)
            {
                PostMsg(MSG.Process, _preProcessRoutine.CurrentRecipeBaseName, _preProcessRoutine.CurrentRecipeRunningName, 0,
                    _preProcessRoutine.CurrentLotName, _preProcessRoutine.CurrentRecipeContent, _preProcessRoutine.CurrentRecipeHead, _preProcessRoutine.CurrentRecipeStepList);
                return true;
            }
            if (r == Result.FAIL)
            {
                PostMsg(MSG.Error);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Marks the wafer in slot 0 as failed before aborting the routine, the same for Abort,
        /// RecipeAbort and Error.
        /// </summary>
        private bool FnAbortPreProcess(object[] param)
        {
            Singleton<WaferManager>.Instance.UpdateWaferProcessStatus(Module, 0, EnumWaferProcessStatus.Failed);
            _preProcessRoutine.Abort();
            return true;
        }

        /// <summary>
        /// Returns true for every result, so Process is always entered. A FAIL or NOT_REACHED
        /// result posts Error, which then aborts the recipe from Process.
        /// </summary>
        private bool FnStartProcess(object[] param)
        {
            Result r = _processRoutine.Start(param);
            if (r == Result.DONE)
            {
                return true;
            }
            if (r == Result.FAIL || r == Result.NOT_REACHED)
            {
                PostMsg(MSG.Error);
                return true;
            }
            return true;
        }

        /// <summary>
        /// On DONE it posts PostProcess with the running name and content, which FnStartPostProcess
        /// passes to the post-process routine. FAIL posts Error, which FnAbortProcess handles.
        /// </summary>
        private bool FnProcessTimeout(object[] param)
        {
            Result r = _processRoutine.Monitor();
            if (r == Result.DONE)
            {
                PostMsg(MSG.PostProcess, _processRoutine.CurrentRecipeRunningName, _processRoutine.CurrentRecipeContent);
                return true;
            }
            if (r == Result.FAIL)
            {
                PostMsg(MSG.Error);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stops the recipe, marks the wafer in slot 0 as failed and aborts the routine. It then
        /// starts post-process with the same recipe name and content.
        /// </summary>
        private bool FnAbortProcess(object[] param)
        {
            _processRoutine.AbortRecipe();
            Singleton<WaferManager>.Instance.UpdateWaferProcessStatus(Module, 0, EnumWaferProcessStatus.Failed);
            _processRoutine.Abort();
            // A DONE here returns false, so the move is refused; a FAIL posts Error and moves on,
            // so the Error is not handled again in Process.
            Result r1 = _postProcessRoutine.Start(_processRoutine.CurrentRecipeRunningName, _processRoutine.CurrentRecipeContent);
            if (r1 == Result.DONE)
            {
                return false;
            }
            if (r1 == Result.FAIL)
            {
                PostMsg(MSG.Error);
                return true;
            }
            return true;
        }

        /// <summary>
        /// Pause, resume and update are accepted in Process but change nothing here.
        /// </summary>
        private bool FnPauseProcess(object[] param)
        {
            return true;
        }

        private bool FnResumeRecipe(object[] param)
        {
            return true;
        }

        private bool FnUpdateRecipe(object[] param)
        {
            return true;
        }

        /// <summary>
        /// Skips the current step of the running recipe and stays in Process.
        /// </summary>
        private bool FnSkipStep(object[] param)
        {
            _processRoutine.SkipCurrentRecipeStep();
            return true;
        }

        /// <summary>
        /// Runs on exit from Process, so the processed wafer count also rises when a recipe is
        /// aborted or fails.
        /// </summary>
        private bool FnExitProcess(object[] param)
        {
            Singleton<StatsDataManager>.Instance.Increase(_statProcessedWafer.Name);
            _processRoutine.Exit();
            return true;
        }

        private bool FnEnterProcess(object[] param)
        {
            return true;
        }

        /// <summary>
        /// DONE at start refuses the move; FAIL posts Error and also refuses; otherwise PostProcess
        /// is entered.
        /// </summary>
        private bool FnStartPostProcess(object[] param)
        {
            Result r = _postProcessRoutine.Start(param);
            if (r == Result.DONE)
            {
                return false;
            }
            if (r == Result.FAIL)
            {
                PostMsg(MSG.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// DONE returns to Idle after marking the wafer completed. FAIL posts Error, which
        /// FnAbortPostProcess handles by marking the wafer failed.
        /// </summary>
        private bool FnPostProcessTimeout(object[] param)
        {
            Result r = _postProcessRoutine.Monitor();
            if (r == Result.DONE)
            {
                // A recipe aborted in Process has already marked the wafer Failed; that stays.
                if (Singleton<WaferManager>.Instance.GetWafer(Module, 0).ProcessState != EnumWaferProcessStatus.Failed)
                    Singleton<WaferManager>.Instance.UpdateWaferProcessStatus(Module, 0, EnumWaferProcessStatus.Completed);
                return true;
            }
            if (r == Result.FAIL)
            {
                PostMsg(MSG.Error);
                return false;
            }
            return false;
        }

        private bool FnAbortPostProcess(object[] param)
        {
            Singleton<WaferManager>.Instance.UpdateWaferProcessStatus(Module, 0, EnumWaferProcessStatus.Failed);
            _postProcessRoutine.Abort();
            return true;
        }

        /// <summary>
        /// Runs on each exit from PostProcess, whichever transition leaves it.
        /// </summary>
        private bool fExitPostProcess(object[] objs)
        {
            _postProcessRoutine.Exit();
            return true;
        }

        #endregion

        #region PM Properties Functions

        /// <summary>
        /// Ids from 0 to MaxMsg are shown by MSG name, the timer message as Timer, and anything
        /// else as its number; for example, 24 shows as RunRecipe.
        /// </summary>
        private string GetFsmLastMessage()
        {
            int lastMsg = fsm.LastMsg;
            if (lastMsg >= 0 && lastMsg <= (int)MSG.MaxMsg)
                return ((MSG)lastMsg).ToString();
            return lastMsg == (int)FSM_MSG.TIMER ? "Timer" : lastMsg.ToString();
        }

        /// <summary>
        /// Recomputed only in LeakCheck. Hours are total hours, so a run over a day still reads
        /// correctly: 26 h 5 min 3 s shows as 26:05:03.
        /// </summary>
        private string LeakCheckElapseTime
        {
            get
            {
                if (fsm.State == (int)VirgoCommon.PMState.LeakCheck)
                    _leakCheckElapsedTime = DateTime.Now - _leakCheckStartTime;
                return string.Format("{0}:{1}:{2}", ((int)_leakCheckElapsedTime.TotalHours).ToString("00"), _leakCheckElapsedTime.Minutes.ToString("00"), _leakCheckElapsedTime.Seconds.ToString("00"));
            }
        }

        /// <summary>
        /// Counts in both Pumping and PreProcess, from whichever start stamp was set last.
        /// </summary>
        private string PumpTime
        {
            get
            {
                if (fsm.State == (int)VirgoCommon.PMState.Pumping || fsm.State == (int)VirgoCommon.PMState.PreProcess)
                    _pumpElapsedTime = DateTime.Now - _pumpStartTime;
                return string.Format("{0}:{1}:{2}", ((int)_pumpElapsedTime.TotalHours).ToString("00"), _pumpElapsedTime.Minutes.ToString("00"), _pumpElapsedTime.Seconds.ToString("00"));
            }
        }

        /// <summary>
        /// Step numbers are shown counting from 1; outside Process and PostProcess the read-out is
        /// 0.
        /// </summary>
        private int StepNo
        {
            get
            {
                if (fsm.State == (int)VirgoCommon.PMState.Process || fsm.State == (int)VirgoCommon.PMState.PostProcess)
                    return _processRoutine.CurStepNum + 1;
                return 0;
            }
        }

        /// <summary>
        /// The step count comes from the pre-process routine's step list, the same list that is
        /// posted on to Process.
        /// </summary>
        private int RecipeSteps
        {
            get
            {
                if (IsProcessing)
                    return _preProcessRoutine.CurrentRecipeStepList.Count;
                return 0;
            }
        }

        private string RecipeStepName
        {
            get
            {
                if (IsProcessing)
                    return _processRoutine.CurStepComment;
                return null;
            }
        }

        private double LeakRate
        {
            get { return _leakCheckRoutine.LeakRate; }
        }

        /// <summary>
        /// Only the last backslash-separated part of the running name is shown: a name like
        /// Etch\Main reads as Main.
        /// </summary>
        private string RecipeName
        {
            get
            {
                if (IsProcessing)
                    return _preProcessRoutine.CurrentRecipeRunningName.Split('\\').Last();
                return null;
            }
        }

        private string RFTime
        {
            get
            {
                if (fsm.State == (int)VirgoCommon.PMState.RfPower)
                    _rfElapsedTime = DateTime.Now - _rfStartTime;
                return ((int)_rfElapsedTime.TotalHours).ToString("00") + ":" + _rfElapsedTime.Minutes.ToString("00") + ":" + _rfElapsedTime.Seconds.ToString("00");
            }
        }

        private string TCTime
        {
            get
            {
                if (fsm.State == (int)VirgoCommon.PMState.Heat)
                    _tcElapsedTime = DateTime.Now - _tcStartTime;
                return ((int)_tcElapsedTime.TotalHours).ToString("00") + ":" + _tcElapsedTime.Minutes.ToString("00") + ":" + _tcElapsedTime.Seconds.ToString("00");
            }
        }

        /// <summary>
        /// Counts from recipe load through CleanReady and the processing states, then freezes at
        /// its last value.
        /// </summary>
        public string RecipeElapsedTime
        {
            get
            {
                if (fsm.State == (int)VirgoCommon.PMState.CleanReady || IsProcessing)
                    _recipeElapsedTime = DateTime.Now - _recipeStartTime;
                return string.Format("{0}:{1}:{2}", ((int)_recipeElapsedTime.TotalHours).ToString("00"), _recipeElapsedTime.Minutes.ToString("00"), _recipeElapsedTime.Seconds.ToString("00"));
            }
        }

        /// <summary>
        /// Same interval as RecipeElapsedTime, given as seconds; both read and write
        /// _recipeElapsedTime.
        /// </summary>
        public double RecipeTotalElapsedSeconds
        {
            get
            {
                if (fsm.State == (int)VirgoCommon.PMState.CleanReady || IsProcessing)
                    _recipeElapsedTime = DateTime.Now - _recipeStartTime;
                return _recipeElapsedTime.TotalSeconds;
            }
        }

        public bool IsOnline
        {
            get { return _isOnline; }
        }

        #endregion

        protected override void Term()
        {
        }

        #region PM Reset Function

        /// <summary>
        /// Registered only for Error, so its state check passes there; it also clears the alarm
        /// flag published as IsAlarm.
        /// </summary>
        private bool FnReset(object[] param)
        {
            _isAlarm = false;
            return fsm.State == (int)VirgoCommon.PMState.Error;
        }

        #endregion

        #region IModuleEntity

        /// <summary>
        /// Accepts every message and returns an empty reason.
        /// </summary>
        public bool Check(int msg, out string reason, object[] objs)
        {
            reason = "";
            return true;
        }

        /// <summary>
        /// Reports processed as soon as the chamber is Idle.
        /// </summary>
        public bool IsProcessed()
        {
            return IsIdle;
        }
        /// <summary>
        /// required by route manager
        /// </summary> 
        /// <returns></returns>
        public bool IsPrepareTransferReady(ModuleName robot, EnumTransferType type, int slot, Hand blade)
        {
            if (type == MECF.Framework.Common.Schedulers.EnumTransferType.Pick)  // pick
            {
                // For a pick, the size of the wafer in slot 0 of the chamber is checked.
                return _chamber.CheckEnableTransfer(type, Singleton<WaferManager>.Instance.GetWafer(_chamber.Module, 0).Size);
            }
            // For a place, the wafer on the robot blade must have a size listed in the module's
            // SupportedWaferSize setting. That setting is a comma list compared after dropping WS
            // from the size name, so a size named WS8 matches an entry 8. Entries are compared
            // exactly, so a space after a comma stops a match.
            if (type == MECF.Framework.Common.Schedulers.EnumTransferType.Place)  // place
            {
                WaferSize size = Singleton<WaferManager>.Instance.GetWafer(robot, (int)blade).Size;
                var sizes = SC.GetStringValue(string.Format("{0}.SupportedWaferSize", this.Module));
                if (!sizes.Split(',').Contains(size.ToString().Replace("WS", "")))
                    return false;
                return _chamber.CheckEnableTransfer(type, size);
            }

            // Transfer types other than pick and place are never ready.
            return false;
        }

        #region IEntity Implement
        /// <summary>
        /// Goes through the same state check as the operator Home command.
        /// </summary>
        public void Home()
        {
            CheckToPostMessage((int)MSG.Home);
        }
        private bool FnExitHome(object[] param)
        {
            return true;
        }

        private bool FnEnterHome(object[] param)
        {
            return true;
        }

        /// <summary>
        /// A routine already DONE at start refuses the move, as FAIL does; only a running routine
        /// enters Home.
        /// </summary>
        private bool FnStartHome(object[] objs)
        {
            Result r = _home.Start();
            if (r == Result.FAIL || r == Result.DONE) return false;
            return r == Result.RUN;
        }
        /// <summary>
        /// FAIL posts Error, which moves Home to Init; DONE goes to Idle.
        /// </summary>
        private bool FnMonitorHome(object[] objs)
        {
            Result r = _home.Monitor();
            if (r == Result.FAIL)
            {
                PostMsg(MSG.Error);
                return false;
            }

            return r == Result.DONE;
        }

        private bool fExitTransfer(object[] objs)
        {
            return true;
        }

        /// <summary>
        /// Runs on entering Error from any path, switching off both RF generators and all gases.
        /// </summary>
        private bool fEnterError(object[] objs)
        {
            _chamber.GeneratorPowerOn(false);
            _chamber.GeneratorBiasPowerOn(false);
            _chamber.StopAllGases();
            return true;
        }

        /// <summary>
        /// Registered only for Init, where the state is none of those listed. It therefore clears
        /// Running and allows the move to Error.
        /// </summary>
        private bool FnError(object[] objs)
        {
            Running = false;
            if (fsm.State == (int)VirgoCommon.PMState.Process || fsm.State == (int)VirgoCommon.PMState.PreProcess || fsm.State == (int)VirgoCommon.PMState.Home || fsm.State == (int)VirgoCommon.PMState.CleanReady)
                return false;
            if (IsProcessing)
            {
                Singleton<WaferManager>.Instance.UpdateWaferProcessStatus(Module, 0, EnumWaferProcessStatus.Failed);

            }
            return true;
        }

        private bool fWarning(object[] objs)
        {
            return true;
        }

        /// <summary>
        /// Always sets the alarm flag. In Init the alarm is recorded without a state change. During
        /// PreProcess, Process or PostProcess it posts Error, so the recipe is aborted through that
        /// state's Error transition. In any other state the machine goes to Error.
        /// </summary>
        private bool fAlarm(object[] objs)
        {
            _isAlarm = true;
            if (fsm.State == (int)VirgoCommon.PMState.Init)//首次检测报错，不进报警状态
                return false;

            if (fsm.State == (int)VirgoCommon.PMState.Process || fsm.State == (int)VirgoCommon.PMState.PreProcess ||
                fsm.State == (int)VirgoCommon.PMState.PostProcess)
            {
                PostMsg(MSG.Error);
                return false;
            }
            return true;
        }

        private bool FnIdle(object[] objs)
        {
            Running = false;
            return true;
        }
        #endregion


        #endregion


        #region new add
        /// <summary>
        /// Each overload posts PrepareTransfer with the type's name and then, in order, the
        /// temperature and wafer size. It returns the message id when the state accepts it and NONE
        /// otherwise.
        /// </summary>
        public int InvokePrepareTransfer(ModuleName robot, EnumTransferType type, int slot)
        {
            if (CheckToPostMessage((int)MSG.PrepareTransfer, type.ToString()))
                return (int)MSG.PrepareTransfer;
            return (int)FSM_MSG.NONE;
        }

        public int InvokePrepareTransfer(ModuleName robot, EnumTransferType type, int slot, float temp)
        {
            if (CheckToPostMessage((int)MSG.PrepareTransfer, type.ToString(), temp))
                return (int)MSG.PrepareTransfer;
            return (int)FSM_MSG.NONE;
        }

        public int InvokePrepareTransfer(ModuleName robot, EnumTransferType type, int slot, float temp, WaferSize size)
        {
            if (CheckToPostMessage((int)MSG.PrepareTransfer, type.ToString(), temp, size))
                return (int)MSG.PrepareTransfer;
            return (int)FSM_MSG.NONE;
        }

        public int InvokePostTransfer(ModuleName robot, EnumTransferType type, int slot)
        {
            if (CheckToPostMessage((int)MSG.PostTransfer, type.ToString()))
                return (int)MSG.PostTransfer;
            return (int)FSM_MSG.NONE;
        }

        /// <summary>
        /// Clean and process take the same arguments in this order: recipe, wafer id and with-wafer
        /// flag.
        /// </summary>
        public int InvokeClean(string recipeName, string waferID, bool withWafer)
        {
            if (CheckToPostMessage((int)MSG.Clean, recipeName, waferID, withWafer))
            {
                return (int)MSG.Clean;
            }
            return (int)FSM_MSG.NONE;
        }

        public int InvokeProcess(string recipeName, string waferID, bool withWafer)
        {
            if (CheckToPostMessage((int)MSG.RunRecipe, recipeName, waferID, withWafer))
                return (int)MSG.RunRecipe;
            return (int)FSM_MSG.NONE;
        }

        /// <summary>
        /// The temperature is widened to double before posting.
        /// </summary>
        public int InvokePreHeat(float temperature)
        {
            if (CheckToPostMessage((int)MSG.Heat, (double)temperature))
                return (int)MSG.Heat;
            return (int)FSM_MSG.NONE;
        }

        /// <summary>
        /// Posts directly, skipping the state check; Reset has a transition only from Error.
        /// </summary>
        public void InvokeReset()
        {
            PostMsg((int)MSG.Reset);
        }
        #endregion

        #region PM Auto mode function

        /// <summary>
        /// Sets auto mode directly, without a message or any state check.
        /// </summary>
        public void SetAuto()
        {
            _AutoMode = AutoFlag.Auto;
        }

        #endregion

        #region Jet PM 内部流程

        /// <summary>
        /// Each end-point method looks up the module's EPD device anew. Without one, they do
        /// nothing and CheckEndPoint reports false.
        /// </summary>
        public bool CheckEndPoint()
        {
            EPDDevice epd = DEVICE.GetDevice<EPDDevice>($"{Module}.EPD");
            if (epd == null)
                return false;
            return epd.IsEnd;
        }

        public void StartEndPoint(string config,int index)
        {
            EPDDevice epd = DEVICE.GetDevice<EPDDevice>($"{Module}.EPD");
            if (epd == null)
                return;
            epd.StepStart(config, index);
        }

        public void StopEndPoint()
        {
            EPDDevice epd = DEVICE.GetDevice<EPDDevice>($"{Module}.EPD");
            if (epd == null)
                return;
            epd.StepStop();
        }

        public void EndPointRecipeStop()
        {
            EPDDevice epd = DEVICE.GetDevice<EPDDevice>($"{Module}.EPD");
            if (epd == null)
                return;
            epd.RecipeStop();
        }

        public void EndPointRecipeStart(string recipeName)
        {
            EPDDevice epd = DEVICE.GetDevice<EPDDevice>($"{Module}.EPD");
            if (epd == null)
                return;
            epd.RecipeStart(recipeName);
        }
        #endregion
    }
}
