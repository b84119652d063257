// Stand-in for the missing SECS/GEM library (FabConnect): the GEM controller.
// HSMS-SS passive on EquipmentModel.GemConnection.HSMS (select, linktest, separate, reject,
// T3/T5/T6/T7/T8), the GEM communication state (S1F13/F14), control state (S1F1, S1F15, S1F17,
// local/remote), spooling (S6F23), status variables (S1F3), event and alarm enabling (S2F37, S5F3),
// collection event reports (S6F11) and alarm reports (S5F1). Other host primaries go to the
// RemoteCommandS2F49In and PrimaryMessageIn handlers, which answer with SendReply; a primary left
// unanswered gets the SxF0 abort. Every message is written to {logDir}FabConnect_yyyyMMdd.log.
// Callbacks run on one dispatcher thread, outside the controller's lock.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using FabConnect.SecsGemInterface.Common;
using FabConnect.SecsGemInterface.Common.ToolModel;

namespace FabConnect.SecsGemInterface.GemModel
{
    public class GEMController
    {
        private class Pending
        {
            public HsmsMessage Msg;
            public Timer T3;
            public Action<SECsMessage> Done;
        }

        private static readonly Dictionary<string, string> Layouts = new Dictionary<string, string>
        {
            { "S1F3", "*SVID" }, { "S1F13", "[MDLN,SOFTREV]" }, { "S2F37", "[CEED,*CEID]" }, { "S5F3", "[ALED,ALID]" },
            { "S6F23", "RSDC" }, { "S2F41", "[RCMD,*[CPNAME,CPVAL]]" }, { "S2F49", "[DATAID,OBJSPEC,RCMD,*[CPNAME,CPVAL]]" },
            { "S7F1", "[PPID,LENGTH]" }, { "S7F3", "[PPID,PPBODY]" }, { "S7F5", "PPID" }, { "S7F17", "*PPID" },
            { "S7F25", "PPID" }, { "S10F3", "[TID,TEXT]" }, { "S10F5", "[TID,*TEXT]" },
        };

        private readonly object _lock = new object();
        private readonly BlockingCollection<Action> _dispatch = new BlockingCollection<Action>();
        private readonly Dictionary<uint, Pending> _pending = new Dictionary<uint, Pending>();
        private readonly Dictionary<uint, HsmsMessage> _open = new Dictionary<uint, HsmsMessage>();
        private readonly Queue<SECsMessage> _spool = new Queue<SECsMessage>();
        private readonly HashSet<string> _badValueLogged = new HashSet<string>();
        private Thread _dispatcher;
        private TcpListener _listener;
        private int _generation;
        private HsmsLink _link;
        private volatile bool _selected;
        private Timer _t7Timer, _linkTestTimer, _delayTimer;
        private uint _linkTestSys;
        private int _sysBytes;
        private int _spoolTotal;
        private DateTime? _spoolStart, _spoolFull;
        private string _logDir;
        private readonly object _logLock = new object();

        public event SECsEventHandler CommunicationStateChanged;
        public event SECsEventHandler ControlStateChanged;
        public event SECsPrimaryInEventHandler PrimaryMessageIn;
        public event SECsTransactionHandler RemoteCommandS2F49In;

        public bool ShowTrialMessageBox { get; set; }
        public bool AutoPPDataReply { get; set; }
        public EquipmentModel EquipmentModel { get; private set; }
        public Services Services { get; } = new Services();
        public CommunicationState CommunicationState { get; private set; } = CommunicationState.Disabled;
        public ControlState ControlState { get; private set; } = ControlState.OffLineLocal;
        public ControlSwitch ControlRemoteSwitch { get; private set; } = ControlSwitch.Remote;
        public SpoolingState SpoolingState { get; private set; }
        public bool IsConnected => _link != null && _selected;

        private bool IsOnline => ControlState == ControlState.OnLineLocal || ControlState == ControlState.OnLineRemote;
        private HSMSSetting Hsms => EquipmentModel.GemConnection.HSMS;

        #region start
        public void Initialize(string modelFile, string logDir)
        {
            _logDir = logDir;
            EquipmentModel = EquipmentModel.Load(modelFile);
            CommunicationState = EquipmentModel.CommunicationEnabled ? CommunicationState.NotCommunicating : CommunicationState.Disabled;
            ControlRemoteSwitch = EquipmentModel.InitialRemote ? ControlSwitch.Remote : ControlSwitch.Local;
            ControlState = EquipmentModel.InitialControlState == "OnLine" ? OnLineState()
                : EquipmentModel.InitialControlState == "OffLineLocal" ? ControlState.OffLineLocal : ControlState.HostOffLine;
            if (_dispatcher == null)
            {
                _dispatcher = new Thread(() => { foreach (var a in _dispatch.GetConsumingEnumerable()) Run(a); }) { IsBackground = true, Name = "GEM dispatcher" };
                _dispatcher.Start();
            }
            StartHsms();
        }

        /// <summary>Restarts the HSMS port with the current HSMS settings.</summary>
        public void ReInitialize()
        {
            StopHsms();
            StartHsms();
        }

        private void StartHsms()
        {
            int gen;
            lock (_lock) gen = ++_generation;
            var ip = Hsms.localIPAddress;
            var port = Hsms.localPortNumber;
            new Thread(() => ListenLoop(gen, ip, port)) { IsBackground = true, Name = "HSMS listener" }.Start();
        }

        private void StopHsms()
        {
            lock (_lock)
            {
                _generation++;
                _listener?.Stop();
                _listener = null;
                _link?.Close("reinitialize");
            }
        }

        private void ListenLoop(int gen, string ip, int port)
        {
            while (gen == _generation)
            {
                TcpListener l = null;
                try
                {
                    l = new TcpListener(IPAddress.Parse(ip), port);
                    l.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    lock (_lock)
                    {
                        if (gen != _generation) return;
                        l.Start();
                        _listener = l;
                    }
                    Log($"HSMS passive, listening on {ip}:{port}");
                    while (gen == _generation) Accept(l.AcceptTcpClient());
                }
                catch (Exception e)
                {
                    try { l?.Stop(); } catch { }
                    if (gen != _generation) return;
                    Log($"HSMS listen on {ip}:{port} failed: {e.Message}; retry after T5");
                    Thread.Sleep(Math.Max(1, Hsms.T5Timeout) * 1000);
                }
            }
        }

        private void Accept(TcpClient client)
        {
            lock (_lock)
            {
                if (_link != null && _link.IsClosed) OnLinkClosed(_link, "closed");
                if (_link != null)
                {
                    Log("HSMS-SS: second connection refused from " + client.Client.RemoteEndPoint);
                    client.Close();
                    return;
                }
                var link = new HsmsLink(client, Hsms.T8Timeout * 1000);
                _link = link;
                _selected = false;
                link.Received += m => OnHsms(link, m);
                link.Closed += OnLinkClosed;
                Log("HSMS connected from " + client.Client.RemoteEndPoint);
                _t7Timer = new Timer(_ => { if (_link == link && !_selected) link.Close("T7 timeout, not selected"); }, null, Hsms.T7Timeout * 1000, Timeout.Infinite);
                link.Start();
            }
        }

        private void OnLinkClosed(HsmsLink link, string reason)
        {
            List<Pending> failed;
            lock (_lock)
            {
                if (_link != link) return;
                _link = null;
                _selected = false;
                _t7Timer?.Dispose();
                _linkTestTimer?.Dispose();
                _delayTimer?.Dispose();
                failed = _pending.Values.ToList();
                _pending.Clear();
                _open.Clear();
                Log("HSMS disconnected: " + reason);
                if (CommunicationState != CommunicationState.Disabled) SetComm(CommunicationState.NotCommunicating);
            }
            foreach (var p in failed) { p.T3.Dispose(); Complete(p, null); }
        }
        #endregion

        #region HSMS messages
        private void OnHsms(HsmsLink link, HsmsMessage m)
        {
            switch (m.SType)
            {
                case HsmsMessage.SelectReq:
                    if (_selected) { link.Write(HsmsMessage.Control(HsmsMessage.SelectRsp, m.SystemBytes, 0, 1)); break; }
                    link.Write(HsmsMessage.Control(HsmsMessage.SelectRsp, m.SystemBytes));
                    lock (_lock)
                    {
                        _selected = true;
                        _t7Timer?.Dispose();
                        Log("HSMS selected");
                        if (Hsms.linkTestInterval > 0)
                            _linkTestTimer = new Timer(_ => LinkTest(link), null, Hsms.linkTestInterval * 1000, Hsms.linkTestInterval * 1000);
                        if (CommunicationState == CommunicationState.NotCommunicating || CommunicationState == CommunicationState.WaitDelay) EstablishCommunication();
                    }
                    break;
                case HsmsMessage.DeselectReq:
                    link.Write(HsmsMessage.Control(HsmsMessage.DeselectRsp, m.SystemBytes));
                    lock (_lock)
                    {
                        _selected = false;
                        Log("HSMS deselected");
                        if (CommunicationState != CommunicationState.Disabled) SetComm(CommunicationState.NotCommunicating);
                    }
                    break;
                case HsmsMessage.LinktestRsp:
                    if (m.SystemBytes == _linkTestSys) _linkTestSys = 0;
                    break;
                case HsmsMessage.RejectReq:
                    Log($"HSMS reject.req received, reason {m.Function}");
                    break;
                case HsmsMessage.Data:
                    if (!_selected) { link.Write(HsmsMessage.Control(HsmsMessage.RejectReq, m.SystemBytes, m.SType, 4)); break; }
                    if (m.Function % 2 == 1) { _dispatch.Add(() => HandlePrimary(m)); break; }
                    Pending p;
                    lock (_lock) if (_pending.TryGetValue(m.SystemBytes, out p)) _pending.Remove(m.SystemBytes);
                    SECsMessage reply = null;
                    try { reply = SECsMessage.Decode(m.Stream, m.Function, false, m.Body); } catch (Exception e) { Log("bad reply: " + e.Message); }
                    Log($"<< [{m.SystemBytes}] " + (reply?.ToString() ?? $"S{m.Stream}F{m.Function}"));
                    if (p == null) { Log("reply without open transaction ignored"); break; }
                    p.T3.Dispose();
                    Complete(p, reply);
                    break;
                default:
                    link.Write(HsmsMessage.Control(HsmsMessage.RejectReq, m.SystemBytes, m.SType, 1));
                    break;
            }
        }

        /// <summary>Linktest from the equipment side; no linktest.rsp within T6 closes the connection.</summary>
        private void LinkTest(HsmsLink link)
        {
            uint sys = NextSystemBytes();
            _linkTestSys = sys;
            link.Write(HsmsMessage.Control(HsmsMessage.LinktestReq, sys));
            new Timer(_ => { if (_linkTestSys == sys) link.Close("T6 timeout, no linktest.rsp"); }, null, Math.Max(1, Hsms.T6Timeout) * 1000, Timeout.Infinite);
        }

        private uint NextSystemBytes() => (uint)Interlocked.Increment(ref _sysBytes);

        private void Complete(Pending p, SECsMessage reply)
        {
            if (p.Done != null) _dispatch.Add(() => p.Done(reply));
            else if (reply == null || reply.Function == 0) Log($"S{p.Msg.Stream}F{p.Msg.Function} not acknowledged");
        }

        private void T3Expired(uint sys)
        {
            Pending p;
            lock (_lock)
            {
                if (!_pending.TryGetValue(sys, out p)) return;
                _pending.Remove(sys);
            }
            p.T3.Dispose();
            Log($"T3 timeout for S{p.Msg.Stream}F{p.Msg.Function} [{sys}]");
            var s9 = new SECsMessage(9, 9, false);
            s9.DataItem.Add("SHEAD", p.Msg.Header(), SECsFormat.BinaryItem);
            SendPrimary(s9, null);
            Complete(p, null);
        }

        /// <summary>Sends a primary message; with the W bit, done gets the reply (null on T3 timeout or disconnect).</summary>
        private bool SendPrimary(SECsMessage msg, Action<SECsMessage> done)
        {
            var link = _link;
            if (link == null || !_selected)
            {
                if (done != null) _dispatch.Add(() => done(null));
                return false;
            }
            uint sys = NextSystemBytes();
            var hm = HsmsMessage.DataMessage((ushort)Hsms.deviceId, msg, sys, msg.WBit);
            if (msg.WBit)
                lock (_lock) _pending[sys] = new Pending { Msg = hm, Done = done, T3 = new Timer(_ => T3Expired(sys), null, Math.Max(1, Hsms.T3Timeout) * 1000, Timeout.Infinite) };
            Log($">> [{sys}] {msg}");
            return link.Write(hm);
        }

        public bool Send(SECsMessage message) => SendPrimary(message, null);

        public void SendReply(SECsMessage message, uint transactionId)
        {
            HsmsMessage p;
            lock (_lock)
            {
                if (!_open.TryGetValue(transactionId, out p)) { Log($"reply S{message.Stream}F{message.Function} to closed transaction {transactionId} dropped"); return; }
                _open.Remove(transactionId);
            }
            Log($">> [{transactionId}] {message}");
            _link?.Write(HsmsMessage.DataMessage(p.SessionId, message, transactionId, false));
        }
        #endregion

        #region host primaries
        private void HandlePrimary(HsmsMessage m)
        {
            SECsMessage msg;
            string key = $"S{m.Stream}F{m.Function}";
            try
            {
                msg = SECsMessage.Decode(m.Stream, m.Function, m.WBit, m.Body);
                if (Layouts.TryGetValue(key, out var layout)) msg.DataItem.ApplyNames(layout);
            }
            catch (Exception e)
            {
                Log($"<< [{m.SystemBytes}] {key} undecodable: {e.Message}");
                SendS9(7, m);
                return;
            }
            Log($"<< [{m.SystemBytes}] {msg}");
            if (m.Stream == 9) return;
            if (m.SessionId != Hsms.deviceId) { SendS9(1, m); return; }
            if (m.WBit) lock (_lock) _open[m.SystemBytes] = m;
            try
            {
                bool commOk = CommunicationState == CommunicationState.Communicating || key == "S1F13";
                bool controlOk = IsOnline || key == "S1F13" || key == "S1F17";
                if (commOk && controlOk && !HandleGem(key, msg, m.SystemBytes))
                {
                    if (key == "S2F49")
                    {
                        var h = RemoteCommandS2F49In;
                        if (h == null || !h(new SECsTransaction { Primary = msg, Id = m.SystemBytes })) ReplyAck(msg, m.SystemBytes, "HCACK", 1, true);
                    }
                    else PrimaryMessageIn?.Invoke(this, new SECsPrimaryInEventArgs { Inputs = msg, TransactionID = m.SystemBytes });
                }
            }
            catch (Exception e)
            {
                Log($"{key} handler failed: {e}");
            }
            bool open;
            lock (_lock) open = _open.ContainsKey(m.SystemBytes);
            if (open) SendReply(new SECsMessage(m.Stream, 0, false), m.SystemBytes);
        }

        /// <summary>The messages the library answers itself; false for the others.</summary>
        private bool HandleGem(string key, SECsMessage msg, uint id)
        {
            switch (key)
            {
                case "S1F1":
                    var r1 = new SECsMessage(1, 2, false);
                    var l1 = r1.DataItem.AddList();
                    l1.Add("MDLN", EquipmentModel.Nameable.model);
                    l1.Add("SOFTREV", EquipmentModel.Nameable.softwareRev);
                    SendReply(r1, id);
                    return true;
                case "S1F3":
                    var r3 = new SECsMessage(1, 4, false);
                    var l3 = r3.DataItem.AddList();
                    var ids = msg.DataItem.Items.Count > 0 ? msg.DataItem[0].Items.Select(IntOf).ToList() : new List<long>();
                    var svs = EquipmentModel.StatusVariables.SVIDCollection;
                    foreach (var v in ids.Count == 0 ? svs.ToList() : ids.Select(i => svs.Find((uint)i)).ToList())
                        l3.Add(v == null ? new SECsDataItem(SECsFormat.List) : CurrentValue(v));
                    SendReply(r3, id);
                    return true;
                case "S1F13":
                    bool disabled = CommunicationState == CommunicationState.Disabled;
                    var r13 = new SECsMessage(1, 14, false);
                    var l13 = r13.DataItem.AddList();
                    l13.Add("COMMACK", disabled ? 1 : 0, SECsFormat.BinaryItem);
                    var m13 = l13.AddList();
                    m13.Add("MDLN", EquipmentModel.Nameable.model);
                    m13.Add("SOFTREV", EquipmentModel.Nameable.softwareRev);
                    SendReply(r13, id);
                    if (!disabled) lock (_lock) SetComm(CommunicationState.Communicating);
                    return true;
                case "S1F15":
                    lock (_lock) SetControl(ControlState.HostOffLine);
                    ReplyAck(msg, id, "OFLACK", 0, false);
                    return true;
                case "S1F17":
                    int onlack;
                    lock (_lock)
                    {
                        onlack = IsOnline ? 2 : ControlState == ControlState.OffLineLocal ? 1 : 0;
                        if (onlack == 0) SetControl(OnLineState());
                    }
                    ReplyAck(msg, id, "ONLACK", onlack, false);
                    return true;
                case "S2F37":
                    bool ceed = IntOf(msg.DataItem[0][0]) != 0;
                    var ceids = msg.DataItem[0][1].Items.Select(IntOf).ToList();
                    int erack;
                    lock (_lock)
                    {
                        var evs = ceids.Count == 0 ? EquipmentModel.Events : ceids.Select(c => EquipmentModel.Events.FirstOrDefault(e => e.id == c)).ToList();
                        erack = evs.Contains(null) ? 1 : 0;
                        if (erack == 0) foreach (var e in evs) e.enabled = ceed;
                    }
                    ReplyAck(msg, id, "ERACK", erack, false);
                    return true;
                case "S2F41":
                    ReplyAck(msg, id, "HCACK", 1, true);
                    return true;
                case "S5F3":
                    bool aled = (IntOf(msg.DataItem[0][0]) & 0x80) != 0;
                    var alidItem = msg.DataItem[0][1];
                    int ackc5;
                    lock (_lock)
                    {
                        var als = alidItem.Count == 0 ? EquipmentModel.Alarms.ToList() : new List<Alarm> { EquipmentModel.Alarms.Find((uint)IntOf(alidItem)) };
                        ackc5 = als.Contains(null) ? 1 : 0;
                        if (ackc5 == 0) foreach (var a in als) a.enabled = aled;
                    }
                    ReplyAck(msg, id, "ACKC5", ackc5, false);
                    return true;
                case "S6F23":
                    HandleSpoolRequest((int)IntOf(msg.DataItem[0]), id);
                    return true;
            }
            return false;
        }

        /// <summary>Replies with one binary ack code, or L{ack, L[0]} for the remote command replies.</summary>
        private void ReplyAck(SECsMessage msg, uint id, string name, int code, bool withList)
        {
            var r = new SECsMessage(msg.Stream, msg.Function + 1, false);
            if (withList)
            {
                var l = r.DataItem.AddList();
                l.Add(name, code, SECsFormat.BinaryItem);
                l.AddList();
            }
            else r.DataItem.Add(name, code, SECsFormat.BinaryItem);
            SendReply(r, id);
        }

        private void SendS9(int function, HsmsMessage m)
        {
            var s9 = new SECsMessage(9, function, false);
            s9.DataItem.Add("MHEAD", m.Header(), SECsFormat.BinaryItem);
            SendPrimary(s9, null);
        }

        private static long IntOf(SECsDataItem item)
        {
            var v = item.Value;
            if (v is Array a) return a.Length > 0 ? Convert.ToInt64(a.GetValue(0)) : -1;
            return Convert.ToInt64(v);
        }

        private void Run(Action a)
        {
            try { a(); } catch (Exception e) { Log("GEM callback failed: " + e); }
        }
        #endregion

        #region communication and control state
        /// <summary>Sends S1F13; no COMMACK 0 within T3 means WaitDelay and a retry after EstablishCommunicationsTimeout.</summary>
        private void EstablishCommunication()
        {
            SetComm(CommunicationState.NotCommunicating);
            var m = new SECsMessage(1, 13, true);
            var l = m.DataItem.AddList();
            l.Add("MDLN", EquipmentModel.Nameable.model);
            l.Add("SOFTREV", EquipmentModel.Nameable.softwareRev);
            SendPrimary(m, r =>
            {
                lock (_lock)
                {
                    if (CommunicationState == CommunicationState.Disabled || CommunicationState == CommunicationState.Communicating || !_selected) return;
                    if (r != null && r.Function == 14 && r.DataItem.Items.Count > 0 && r.DataItem[0].Items.Count > 0 && IntOf(r.DataItem[0][0]) == 0)
                    {
                        SetComm(CommunicationState.Communicating);
                        return;
                    }
                    SetComm(CommunicationState.WaitDelay);
                    _delayTimer?.Dispose();
                    _delayTimer = new Timer(_ =>
                    {
                        lock (_lock) if (CommunicationState == CommunicationState.WaitDelay && _selected) EstablishCommunication();
                    }, null, Math.Max(1, (int)EcNumber(GEMVariables.EstablishCommunicationsTimeout, 10)) * 1000, Timeout.Infinite);
                }
            });
        }

        private void SetComm(CommunicationState s)
        {
            if (CommunicationState == s) return;
            Log($"communication state {CommunicationState} -> {s}");
            CommunicationState = s;
            _dispatch.Add(() => CommunicationStateChanged?.Invoke(this, new SECsEventArgs()));
        }

        private void SetControl(ControlState s)
        {
            if (ControlState == s) return;
            Log($"control state {ControlState} -> {s}");
            ControlState = s;
            _dispatch.Add(() => ControlStateChanged?.Invoke(this, new SECsEventArgs()));
        }

        private ControlState OnLineState() => ControlRemoteSwitch == ControlSwitch.Remote ? ControlState.OnLineRemote : ControlState.OnLineLocal;

        public void SetEnable()
        {
            lock (_lock)
            {
                if (CommunicationState != CommunicationState.Disabled) return;
                SetComm(CommunicationState.NotCommunicating);
                if (_selected) EstablishCommunication();
            }
        }

        public void SetDisable()
        {
            lock (_lock) SetComm(CommunicationState.Disabled);
        }

        /// <summary>Attempts on-line with S1F1; a reply within T3 gives OnLineLocal/Remote, none the configured failure state.</summary>
        public void SetOnline()
        {
            lock (_lock)
            {
                if (IsOnline || ControlState == ControlState.AttemptOnLine) return;
                SetControl(ControlState.AttemptOnLine);
            }
            SendPrimary(new SECsMessage(1, 1, true), r =>
            {
                lock (_lock)
                {
                    if (ControlState != ControlState.AttemptOnLine) return;
                    SetControl(r != null && r.Function == 2 ? OnLineState()
                        : EquipmentModel.OnlineFailedState == "OffLineLocal" ? ControlState.OffLineLocal : ControlState.HostOffLine);
                }
            });
        }

        public void SetOffline()
        {
            lock (_lock) SetControl(ControlState.OffLineLocal);
        }

        public void SetLocal()
        {
            lock (_lock)
            {
                ControlRemoteSwitch = ControlSwitch.Local;
                if (IsOnline) SetControl(ControlState.OnLineLocal);
            }
        }

        public void SetRemote()
        {
            lock (_lock)
            {
                ControlRemoteSwitch = ControlSwitch.Remote;
                if (IsOnline) SetControl(ControlState.OnLineRemote);
            }
        }
        #endregion

        #region variables
        private VariableType FindVar(string name, AttributeType? type)
        {
            var m = EquipmentModel;
            if (m == null) return null;
            if (type == null || type == AttributeType.SV) { var v = m.StatusVariables.SVIDCollection.Find(name); if (v != null || type != null) return v; }
            if (type == null || type == AttributeType.DV) { var v = m.DataVariables.DVIDCollection.Find(name); if (v != null || type != null) return v; }
            return m.EquipmentConstants.Find(name);
        }

        public string GetAttribute(string name) => FindVar(name, null) is VariableType v ? CurrentValue(v).ToString() : null;

        public string GetAttribute(string name, AttributeType type) => FindVar(name, type) is VariableType v ? CurrentValue(v).ToString() : null;

        public void SetAttribute(string name, AttributeType type, string value)
        {
            var v = FindVar(name, type);
            if (v == null || v.valueType == SECSFormats.List) return;
            SECsDataItem item;
            try
            {
                item = new SECsDataItem(name, value, EquipmentModel.ToItemFormat(v.valueType));
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                lock (_lock) if (_badValueLogged.Add(name)) Log($"{type} {name}: value '{value}' is not {v.valueType}, kept previous value");
                return;
            }
            lock (_lock)
            {
                v.value = item;
                if (name == GEMVariables.SpoolEnabled && type == AttributeType.EC && !EcBool(GEMVariables.SpoolEnabled)) PurgeSpool();
            }
        }

        public void SetListAttribute(string name, AttributeType type, SECsDataItem item)
        {
            var v = FindVar(name, type);
            if (v == null) return;
            var c = item.Clone();
            c.Name = name;
            lock (_lock) v.value = c;
        }

        private SECsDataItem CurrentValue(VariableType v)
        {
            lock (_lock)
            {
                SECsDataItem b = null;
                switch (v.logicalName)
                {
                    case GEMVariables.Clock:
                        var f = EcNumber(GEMVariables.TimeFormat, 1) == 0 ? "yyMMddHHmmss" : "yyyyMMddHHmmssff";
                        b = new SECsDataItem(null, DateTime.Now.ToString(f), SECsFormat.ASCII);
                        break;
                    case GEMVariables.ControlState: b = new SECsDataItem(null, (int)ControlState, SECsFormat.OneByteUInteger); break;
                    case GEMVariables.EventsEnabled: b = IdList(EquipmentModel.Events.Where(e => e.enabled).Select(e => e.id)); break;
                    case GEMVariables.AlarmsEnabled: b = IdList(EquipmentModel.Alarms.Where(a => a.enabled).Select(a => a.id)); break;
                    case GEMVariables.AlarmsSet: b = IdList(EquipmentModel.Alarms.Where(a => a.set).Select(a => a.id)); break;
                    case GEMVariables.SpoolCountActual: b = new SECsDataItem(null, _spool.Count, SECsFormat.FourByteUInteger); break;
                    case GEMVariables.SpoolCountTotal: b = new SECsDataItem(null, _spoolTotal, SECsFormat.FourByteUInteger); break;
                    case GEMVariables.SpoolStartTime: b = new SECsDataItem(null, _spoolStart?.ToString("yyyyMMddHHmmssff") ?? "", SECsFormat.ASCII); break;
                    case GEMVariables.SpoolFullTime: b = new SECsDataItem(null, _spoolFull?.ToString("yyyyMMddHHmmssff") ?? "", SECsFormat.ASCII); break;
                    case GEMVariables.SpoolState: b = new SECsDataItem(null, (int)SpoolingState, SECsFormat.OneByteUInteger); break;
                }
                var r = b ?? v.value.Clone();
                r.Name = v.logicalName;
                return r;
            }
        }

        private static SECsDataItem IdList(IEnumerable<uint> ids)
        {
            var l = new SECsDataItem(SECsFormat.List);
            foreach (var i in ids) l.Add("ID", i, SECsFormat.FourByteUInteger);
            return l;
        }

        private double EcNumber(string name, double def)
        {
            var v = EquipmentModel.EquipmentConstants.Find(name)?.value?.Value;
            return v == null || v is Array ? def : Convert.ToDouble(v);
        }

        private bool EcBool(string name) => EquipmentModel.EquipmentConstants.Find(name)?.value?.Value is bool b && b;
        #endregion

        #region events, alarms, spooling
        public List<string> GetAllEnabledEvents()
        {
            lock (_lock) return EquipmentModel.Events.Where(e => e.enabled).Select(e => e.logicalName).ToList();
        }

        /// <summary>S6F11 L{DATAID, CEID, L{L{RPTID, L{V...}}...}} with the current values of the event's report variables.</summary>
        public bool SendCollectionEvent(string name)
        {
            var ev = EquipmentModel.Events.FirstOrDefault(e => e.logicalName == name);
            if (ev == null) { Log("unknown collection event " + name); return false; }
            if (!ev.enabled || !IsOnline) return false;
            var m = new SECsMessage(6, 11, true);
            var l = m.DataItem.AddList();
            l.Add("DATAID", Interlocked.Increment(ref _dataIdBox), SECsFormat.FourByteUInteger);
            l.Add("CEID", ev.id, SECsFormat.FourByteUInteger);
            var rl = l.AddList();
            foreach (var r in ev.reports)
            {
                var rp = rl.AddList();
                rp.Add("RPTID", r.id, SECsFormat.FourByteUInteger);
                var vl = rp.AddList();
                foreach (var vn in r.vars) vl.Add(CurrentValue(FindVar(vn, AttributeType.SV) ?? FindVar(vn, AttributeType.DV)));
            }
            // DV values belong to the event they were reported with
            lock (_lock) foreach (var dv in EquipmentModel.DataVariables.DVIDCollection) dv.value = dv.initial.Clone();
            return SendOrSpool(m);
        }

        private int _dataIdBox;

        public List<string> GetAllEnabledAlarms()
        {
            lock (_lock) return EquipmentModel.Alarms.Where(a => a.enabled).Select(a => a.logicalName).ToList();
        }

        /// <summary>A copy of the names of the alarms that are set.</summary>
        public List<string> GetAllSetAlarms()
        {
            lock (_lock) return EquipmentModel.Alarms.Where(a => a.set).Select(a => a.logicalName).ToList();
        }

        public void SetAlarm(string name) => ChangeAlarm(name, true);

        public void ClearAlarm(string name) => ChangeAlarm(name, false);

        /// <summary>S5F1 L{&lt;B ALCD&gt; &lt;U4 ALID&gt; &lt;A ALTX&gt;} when the state changes and the alarm is enabled.</summary>
        private void ChangeAlarm(string name, bool set)
        {
            var a = EquipmentModel.Alarms[name];
            lock (_lock)
            {
                if (a.set == set) return;
                a.set = set;
            }
            if (!a.enabled || !IsOnline) return;
            var m = new SECsMessage(5, 1, true);
            var l = m.DataItem.AddList();
            l.Add("ALCD", (byte)((set ? 0x80 : 0) | (a.category & 0x7F)), SECsFormat.BinaryItem);
            l.Add("ALID", a.id, SECsFormat.FourByteUInteger);
            var text = a.description ?? "";
            l.Add("ALTX", text.Length > 120 ? text.Substring(0, 120) : text, SECsFormat.ASCII);
            SendOrSpool(m);
        }

        private bool SendOrSpool(SECsMessage m)
        {
            if (CommunicationState == CommunicationState.Communicating && IsConnected) return SendPrimary(m, null);
            lock (_lock)
            {
                if (!EcBool(GEMVariables.SpoolEnabled)) return false;
                int cap = (int)EcNumber(GEMVariables.MaxSpoolCapacity, 1000);
                if (SpoolingState == SpoolingState.Inactive) { _spoolStart = DateTime.Now; _spoolFull = null; _spoolTotal = 0; }
                if (_spool.Count >= cap)
                {
                    if (!EcBool(GEMVariables.OverWriteSpool)) { SpoolingState = SpoolingState.Full; return false; }
                    _spool.Dequeue();
                }
                _spool.Enqueue(m);
                _spoolTotal++;
                SpoolingState = _spool.Count >= cap ? SpoolingState.Full : SpoolingState.Active;
                if (SpoolingState == SpoolingState.Full && _spoolFull == null) _spoolFull = DateTime.Now;
                Log($"spooled S{m.Stream}F{m.Function} ({_spool.Count})");
                return true;
            }
        }

        /// <summary>S6F23 RSDC 0 transmits the spool (MaxSpoolTransmit at most, 0 = all), 1 purges it; S6F24 RSDA.</summary>
        private void HandleSpoolRequest(int rsdc, uint id)
        {
            var send = new List<SECsMessage>();
            int rsda;
            lock (_lock)
            {
                rsda = _spool.Count == 0 ? 2 : 0;
                if (rsda == 0 && rsdc == 0)
                {
                    int max = (int)EcNumber(GEMVariables.MaxSpoolTransmit, 0);
                    while (_spool.Count > 0 && (max <= 0 || send.Count < max)) send.Add(_spool.Dequeue());
                    if (_spool.Count == 0) PurgeSpool();
                }
                else if (rsda == 0) PurgeSpool();
            }
            SendReply(ProcessProgramService.Single(6, 24, "RSDA", (byte)rsda), id);
            foreach (var m in send) SendPrimary(m, null);
        }

        private void PurgeSpool()
        {
            _spool.Clear();
            SpoolingState = SpoolingState.Inactive;
        }
        #endregion

        private void Log(string text)
        {
            if (string.IsNullOrEmpty(_logDir)) return;
            try
            {
                var dir = Torrozo.Core.RT.Log.LogManager.LocalPath(_logDir);
                var file = Path.Combine(dir, $"FabConnect_{DateTime.Now:yyyyMMdd}.log");
                lock (_logLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.AppendAllText(file, $"{DateTime.Now:HH:mm:ss.fff} {text}{Environment.NewLine}");
                }
            }
            catch
            {
                // logging must never break the link
            }
        }
    }
}
