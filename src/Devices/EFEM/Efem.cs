using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Torrozo.Core.Common;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.CommonData;
using MECF.Framework.Common.Equipment;
using VirgoCommon;
using VirgoRT.Device;
using VirgoRT.Device.YASKAWA;
using VirgoRT.Devices.YASKAWA;
using VirgoRT.Modules;

namespace VirgoRT.Devices.EFEM
{
    /// <summary>
    /// The EFEM controller: robot, aligners, cooling stages, signal tower and the two load ports,
    /// reached over one text link (EfemComm). The builders queue actions; a reply (INF) completes
    /// the action of the same operation and station, and the EFEM entity is told with ActionDone
    /// (LiftActionDone for the buffer pins). Load-port actions run in the background and report
    /// through their Loadport.
    /// </summary>
    internal sealed class Efem : EfemBase
    {
        /// <summary>
        /// What the robot did last and where its blade went.
        /// </summary>
        public sealed class RobotMoveInfo
        {
            public RobotAction Action { get; set; }
            public string BladeTarget { get; set; }
        }

        private readonly Loadport[] _loadports = new Loadport[2];

        /// <summary>
        /// Actions whose completion runs the next queued action instead of ending the motion
        /// (the pick of a pick-and-place).
        /// </summary>
        private readonly HashSet<ushort> _chained = new HashSet<ushort>();

        private readonly Timer _linkTimer;
        private bool _linkUp;

        /// <summary>
        /// Pin state of the buffer stations, true = up. Known stations start down.
        /// </summary>
        public Dictionary<ModuleName, bool> IsBufferPinUp { get; } = new Dictionary<ModuleName, bool>();

        public RobotMoveInfo MoveInfo { get; } = new RobotMoveInfo();

        /// <summary>
        /// The controller reports no door sensors in its protocol; the doors count as closed.
        /// </summary>
        public DoorSwitch DoorSwitch { get; set; } = DoorSwitch.Closed;
        public CassetteDoor CassetteDoor { get; set; } = CassetteDoor.Closed;

        public Efem()
        {
            Module = ModuleName.EFEM;

            _loadports[0] = new Loadport(ModuleName.LoadPort1, this);
            _loadports[1] = new Loadport(ModuleName.LoadPort2, this);
            foreach (var name in new[] { "Aligner1", "Aligner2", "Aligner3", "Aligner4", "AL1", "AL2", "ALN3", "ALN4", "Cooling1", "Cooling2" })
                if (Enum.TryParse(name, out ModuleName m)) IsBufferPinUp[m] = false;

            _msgHandler = new MessageHandler(this);
            _msgHandler.CommandUpdated += OnCommandUpdated;
            _msgHandler.EventUpdated += OnEventUpdated;
            _msgHandler.ErrorOccurred += OnErrorOccurred;

            _comm = new EfemComm();

            // The entity leaves Unknown on CommReady; the link is watched from here, because the
            // entity does not exist yet while this is built.
            _linkTimer = new Timer(x => WatchLink(), null, 2000, 500);
        }

        public override ILoadport this[ModuleName mod]
        {
            get { return GetLoadport(mod); }
        }

        public Loadport GetLoadport(ModuleName mod)
        {
            switch (Tracked(mod))
            {
                case ModuleName.LoadPort1: return _loadports[0];
                case ModuleName.LoadPort2: return _loadports[1];
            }
            return null;
        }

        private void WatchLink()
        {
            bool up = _comm.IsConnected;
            if (up == _linkUp)
                return;

            var entity = Singleton<RouteManager>.Instance.EFEM;
            if (entity == null)
                return;

            _linkUp = up;
            CommunicationConnected = up;
            if (up)
            {
                EV.PostInfoLog(Module.ToString(), "EFEM communication connected");
                entity.PostMsg(EfemEntity.MSG.CommReady);
            }
            else
            {
                EV.PostWarningLog(Module.ToString(), "EFEM communication disconnected");
            }
        }

        public override void ReceiveMessage(string sRec)
        {
            try
            {
                // Sending (from the queue) and receiving share the handler's message list, so both
                // run under the queue lock.
                lock (_lockerAction)
                {
                    _msgHandler.ReceiveMessage(sRec);
                }
            }
            catch (Exception ex)
            {
                EV.PostAlarmLog(Module.ToString(), string.Format("EFEM reply [{0}] not handled: {1}", sRec, ex.Message));
            }
        }

        public override void SetOnline(ModuleName mod, bool online)
        {
            GetLoadport(mod)?.SetOnline(online);
        }

        #region reply handling

        private static string Station(ModuleName mod)
        {
            string s;
            return Constant.ModuleString.TryGetValue(mod, out s) ? s : mod.ToString();
        }

        /// <summary>
        /// The sent action a reply belongs to: same operation (a carrier-ID reply is the Read
        /// action's), the same station if one matches, else the oldest. An unknown operation (a
        /// NAK carries only its factor) matches the oldest action not yet acknowledged.
        /// </summary>
        private EfemActionBase FindSent(EfemOperation op, ModuleName port)
        {
            if (op == EfemOperation.CID)
                op = EfemOperation.Read;
            bool unknown = !Enum.IsDefined(typeof(EfemOperation), op);

            lock (_lockerAction)
            {
                var sent = _actions.OfType<EfemActionBase>().Where(a => unknown
                    ? a.Status == ActionStatus.SendCmd
                    : a.Type == op && (a.Status == ActionStatus.SendCmd || a.Status == ActionStatus.RecACK || a.Status == ActionStatus.RecINF)).ToList();
                return sent.FirstOrDefault(a => Station(a.Module) == Station(port)) ?? sent.FirstOrDefault();
            }
        }

        private void OnCommandUpdated(object sender, EfemActionArgs e)
        {
            var act = FindSent(e.CommandType, e.Module);
            if (act == null)
            {
                if (e.Status == ActionStatus.Completed)
                    LOG.Write(string.Format("EFEM reply {0} {1} matches no action", e.CommandType, e.Module), 2);
                return;
            }

            if (e.Status != ActionStatus.Completed)
            {
                act.Status = e.Status;
                return;
            }

            bool chained;
            lock (_lockerAction)
            {
                chained = _chained.Remove(act.ID);
            }
            UpdateStatus(act.ID, ActionStatus.Completed, e.Data);

            var entity = Singleton<RouteManager>.Instance.EFEM;
            if (act is LiftAction)
            {
                entity.PostMsg(EfemEntity.MSG.LiftActionDone, act.Type);
                if (!IsBufferPinUp[act.Module])
                    entity.SetLiftDownDone();
            }
            else if (!act.IsBackground)
            {
                if (chained)
                    ExecuteAction();
                else
                    entity.PostMsg(EfemEntity.MSG.ActionDone, act.Type);
            }
        }

        /// <summary>
        /// NAK, CAN and ABS: the action fails and leaves the queue. A failed robot or EFEM action
        /// (or one no action claims) puts the entity in Error; a load port's failure reaches its
        /// module through the Loadport.
        /// </summary>
        private void OnErrorOccurred(object sender, EfemErrorArgs e)
        {
            EV.PostAlarmLog(Module.ToString(), string.Format("EFEM error {0} {1}: {2} {3} {4}",
                e.CommandType, e.Module, e.Factor, e.Description, e.Message));

            var act = FindSent(e.CommandType, e.Module);
            if (act != null)
            {
                lock (_lockerAction)
                {
                    _chained.Remove(act.ID);
                    _actions.Remove(act);
                }
                act.OnError(string.IsNullOrEmpty(e.Description) ? e.Factor : e.Description);
            }

            if (act == null || !act.IsBackground || act is LiftAction)
                Singleton<RouteManager>.Instance.EFEM.PostMsg(EfemEntity.MSG.Error);
        }

        private void OnEventUpdated(object sender, EfemEventArgs e)
        {
            switch (e.CommandType)
            {
                case EfemOperation.Mapping:
                case EfemOperation.LPStatusChanged:
                    var lp = GetLoadport(e.Module);
                    if (lp == null)
                    {
                        EV.PostWarningLog(Module.ToString(), string.Format("EFEM event {0} for {1}: no such load port", e.CommandType, e.Module));
                        return;
                    }
                    lp.HandleEvent(e);
                    break;
                default:
                    LOG.Write(string.Format("EFEM event {0} {1} {2} ignored", e.CommandType, e.Module, e.EvtStr), 2);
                    break;
            }
        }

        #endregion

        #region robot and EFEM commands

        /// <summary>
        /// The name wafer tracking keeps a station under (callers also say RB1, LP1, LPA, AL1 ...).
        /// </summary>
        private static ModuleName Tracked(ModuleName mod)
        {
            switch (mod)
            {
                case ModuleName.RB1: case ModuleName.EfemRobot: case ModuleName.EFEM: return ModuleName.Robot;
                case ModuleName.LP1: case ModuleName.LPA: case ModuleName.Port1: return ModuleName.LoadPort1;
                case ModuleName.LP2: case ModuleName.LPB: case ModuleName.Port2: return ModuleName.LoadPort2;
                case ModuleName.AL1: return ModuleName.Aligner1;
                case ModuleName.AL2: return ModuleName.Aligner2;
                case ModuleName.CoolingStage1: return ModuleName.Cooling1;
                case ModuleName.CoolingStage2: return ModuleName.Cooling2;
            }
            return mod;
        }

        private static MoveParam Tracked(MoveParam mp)
        {
            mp.SrcPos.Module = Tracked(mp.SrcPos.Module);
            mp.DestPos.Module = Tracked(mp.DestPos.Module);
            return mp;
        }

        private JetPM Chamber(ModuleName mod)
        {
            if (mod != ModuleName.PMA && mod != ModuleName.PMB)
                return null;
            return DEVICE.GetDevice<JetPM>(mod.ToString());
        }

        /// <summary>
        /// Before the robot goes into a chamber: open its slit door, then raise its lift pins.
        /// The chamber posts PMSlitDoorOpened / PMLiftPinUp with the action's ID.
        /// </summary>
        private void AddChamberActions(ModuleName mod, Hand arm, bool isPick)
        {
            var pm = Chamber(mod);
            if (pm == null)
                return;
            AddAction(new SlitDoorAction(mod, pm, true));
            AddAction(new PinAction(mod, pm, MovementPosition.Up, false, arm, isPick, false));
        }

        public void HomeAll()
        {
            AddAction(new HomeAllAction(this, ModuleName.System));
            AddAction(new OrgshAction(this, ModuleName.System));
        }

        public void Home(ModuleName mod)
        {
            AddAction(new HomeModuleAction(this, mod));
        }

        public bool Pick(MoveParam mp)
        {
            AddChamberActions(mp.SrcModule, mp.Arm, true);
            AddAction(new PickAction(this, Tracked(mp)));
            return true;
        }

        public bool Place(MoveParam mp)
        {
            AddChamberActions(mp.DestModule, mp.Arm, false);
            AddAction(new PlaceAction(this, Tracked(mp)));
            return true;
        }

        public void PickAndPlace(MoveParam pickParam, MoveParam placeParam)
        {
            AddChamberActions(pickParam.SrcModule, pickParam.Arm, true);
            var pick = new PickAction(this, Tracked(pickParam));
            lock (_lockerAction)
            {
                _chained.Add(pick.ID);
            }
            AddAction(pick);
            AddAction(new PlaceAction(this, Tracked(placeParam)));
        }

        public void Goto(MoveParam mp)
        {
            AddAction(new GotoAction(this, Tracked(mp)));
        }

        public bool Extend(ExtendParam ep)
        {
            AddAction(new ExtendAction(this, Chamber(ep.Module), ep));
            return true;
        }

        public bool Retract(ExtendParam ep)
        {
            AddAction(new RetractAction(this, ep));
            return true;
        }

        public bool Map(ModuleName mod)
        {
            AddAction(new MapAction(this, mod));
            return true;
        }

        public bool Align(ModuleName mod, float time, WaferSize size)
        {
            AddAction(new AlignAction(this, mod, size));
            return true;
        }

        public bool SetPinUp(ModuleName mod)
        {
            AddAction(new LiftAction(this, mod, true));
            return true;
        }

        public bool SetPinDown(ModuleName mod)
        {
            AddAction(new LiftAction(this, mod, false));
            return true;
        }

        public bool Grip(Hand blade, bool isGrip)
        {
            AddAction(new GripAction(this, blade, isGrip));
            return true;
        }

        public void SetLamp(LightType light, LightStatus status)
        {
            AddAction(new LedAction(this, light, status));
        }

        public void TurnOffBuzzer()
        {
            AddAction(new LedAction(this, LightType.BUZZER1, LightStatus.OFF));
        }

        /// <summary>
        /// Sent at once, outside the queue: the entity has just dropped the queued actions.
        /// </summary>
        public void AbortRobot()
        {
            lock (_lockerAction)
            {
                new AbortAction(this).Execute();
            }
        }

        public void ClearError()
        {
            AddAction(new ClearErrorAction(this));
        }

        #endregion

        #region load port commands

        /// <summary>
        /// A port command that got no reply (its routine timed out) keeps the port busy, and a
        /// busy port refuses even Home; the reset drops such commands and frees the port.
        /// </summary>
        public void LPReset(ModuleName mod)
        {
            var lp = GetLoadport(mod);
            lock (_lockerAction)
            {
                foreach (var a in _actions.Where(x => x.IsBackground && GetLoadport(x.Module) == lp && lp != null).ToList())
                    _actions.Remove(a);
            }
            if (lp != null)
                lp.IsBusy = false;
            AddAction(new LoadPortClearErrorAction(this, mod));
        }

        public void Load(ModuleName mod)
        {
            AddAction(new LoadModuleAction(this, mod));
        }

        public void Unload(ModuleName mod)
        {
            AddAction(new UnloadModuleAction(this, mod));
        }

        public void Dock(ModuleName mod)
        {
            AddAction(new DockModuleAction(this, mod));
        }

        public void Undock(ModuleName mod)
        {
            AddAction(new UndockModuleAction(this, mod));
        }

        public void Clamp(ModuleName mod, bool isUnloadClamp)
        {
            AddAction(new ClampModuleAction(this, mod, isUnloadClamp));
        }

        public void Unclamp(ModuleName mod)
        {
            AddAction(new UnclampModuleAction(this, mod));
        }

        public void ReadCarrierId(ModuleName mod)
        {
            AddAction(new ReadCarrierIdModuleAction(this, mod));
        }

        public void WriteCarrierId(ModuleName mod, string id)
        {
            AddAction(new WriteCarrierIdModuleAction(this, mod, id));
        }

        public void ReadTagData(ModuleName mod)
        {
            AddAction(new ReadTagDataModuleAction(this, mod));
        }

        public void WriteTagData(ModuleName mod, string tag)
        {
            AddAction(new WriteTagDataModuleAction(this, mod, tag));
        }

        public void SetThick(ModuleName mod)
        {
            AddAction(new SetThicknessModuleAction(this, mod, "Thick"));
        }

        public void SetThin(ModuleName mod)
        {
            AddAction(new SetThicknessModuleAction(this, mod, "Thin"));
        }

        #endregion
    }
}
