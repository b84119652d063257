// Stand-in for the EFEM controller (robot, aligners, cooling stages, signal tower, two load ports),
// TCP server on EFEM.IPAddress speaking the controller's text protocol: frames "HEAD:OP/p1/p2;" + CR.
// Each MOV/GET/SET is answered "ACK:<same>;" at once and "INF:<same>[/data];" when done; the RT's
// ACK of an INF is not answered (the last one shows in the status). Wrong requests are refused with "NAK:<factor>/<station>;" (bad
// syntax, unknown operation or station, robot not homed, no carrier, arm already full/empty),
// cancelled with "CAN:<op>/<station>|<factor>;" (nothing to pick, place target occupied) or aborted
// with "ABS:<op>/<station>|ERROR/SYSTEM/FF01;" (robot sent into a closed load port); the fault
// control can also make the next command go unanswered after its ACK (DROP, for timeouts). Events:
// load-port status "EVT:SIGSTAT/Pn/<status hex>/00000000;" 3 s after connect, after home, load and
// unload, and on carrier place/remove; the slot map "EVT:MAPDT/Pn/<25 digits>;" after MAP and LOAD.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Simulators
{
    class EfemSimulator : IFaultable
    {
        /// <summary>Operation keywords (the RT's EfemConstant.OperationString), in one place.</summary>
        static class Kw
        {
            public const string Home = "HOME", Orgsh = "ORGSH", Map = "MAP", Clear = "CLEAR", Track = "STATE",
                Pick = "PICK", Place = "PLACE", Goto = "GOTO", Extend = "EXTEND", Retract = "RETRACT", Grip = "GRIP",
                Load = "LOAD", Unload = "UNLOAD", CarrierId = "CSTID", Dock = "DOCK", Undock = "UNDOCK",
                Clamp = "CLAMP", Unclamp = "UNCLAMP", Thickness = "THICKNESS", Lift = "LIFT", Align = "ALIGN",
                Led = "SIGOUT", Abort = "ABORT", Mapping = "MAPDT", LpStatus = "SIGSTAT";
            public static readonly HashSet<string> Commands = new HashSet<string>
            {
                Home, Orgsh, Map, Clear, Track, Pick, Place, Goto, Extend, Retract, Grip, Load, Unload,
                CarrierId, Dock, Undock, Clamp, Unclamp, Thickness, Lift, Align, Led, Abort,
            };
        }

        static readonly HashSet<string> Stations = new HashSet<string>
            { "ALL", "ROB", "P1", "P2", "LLA", "LLB", "ALIGN", "ALIGN2", "ALIGN3", "ALIGN4", "COOL1", "COOL2", "PMA", "PMB" };

        class Port
        {
            public bool Carrier, Clamped, Docked, Open, Mapped;
            public char[] Slots = new char[25];
        }

        readonly object _lock = new object();
        readonly Port[] _ports = { new Port(), new Port() };
        /// <summary>Wafer presence per position (P105, PMA01, ALIGN, COOL1, ARM1, ARM2); absent = not known.</summary>
        readonly Dictionary<string, bool> _wafer = new Dictionary<string, bool>();
        bool _robotHomed;
        string _faultKind, _faultFactor, _faultOp;   // one injected failure for the next matching command
        TcpClient _client;
        string _lastAck;   // the RT's last ACK of an INF, without its head
        readonly object _sendLock = new object();

        public EfemSimulator()
        {
            for (int i = 1; i <= 2; i++)
                if (Settings.Get("carrier" + i) == "1") NewCarrier(i);
        }

        void NewCarrier(int n)
        {
            var p = _ports[n - 1];
            p.Carrier = true;
            p.Clamped = p.Docked = p.Open = p.Mapped = false;
            var map = Settings.Get("map" + n).PadRight(25, '0');
            for (int s = 0; s < 25; s++) p.Slots[s] = map[s];
        }

        public void Start()
        {
            var ep = Settings.Get("efem").Split(':');
            var listener = new TcpListener(IPAddress.Parse(ep[0]), int.Parse(ep[1]));
            listener.Start();
            Log.Write("EFEM", "listening on " + Settings.Get("efem"));
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    client.NoDelay = true;
                    lock (_sendLock)
                    {
                        _client?.Close();
                        _client = client;
                    }
                    Log.Write("EFEM", "RT connected");
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    // The RT connects while it is still building its EFEM objects, so the status goes a moment later.
                    Task.Delay(3000).ContinueWith(_ => { SendLpStatus(1); SendLpStatus(2); });
                }
            }) { IsBackground = true }.Start();
        }

        void Serve(TcpClient client)
        {
            var line = new StringBuilder();
            var buf = new byte[4096];
            try
            {
                var stream = client.GetStream();
                int n;
                while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                {
                    foreach (char c in Encoding.ASCII.GetString(buf, 0, n))
                    {
                        if (c == '\r' || c == '\n')
                        {
                            var frame = line.ToString().Trim();
                            line.Clear();
                            if (frame.Length > 0) OnFrame(frame);
                        }
                        else line.Append(c);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write("EFEM", "connection closed: " + ex.Message);
            }
            lock (_sendLock)
                if (_client == client) _client = null;
            client.Close();
            Log.Write("EFEM", "RT disconnected");
        }

        void Send(string frame)
        {
            Log.Write("EFEM", "-> " + frame);
            var data = Encoding.ASCII.GetBytes(frame + "\r");
            lock (_sendLock)
            {
                try { _client?.GetStream().Write(data, 0, data.Length); }
                catch (Exception ex) { Log.Write("EFEM", "send failed: " + ex.Message); }
            }
        }

        void OnFrame(string frame)
        {
            Log.Write("EFEM", "<- " + frame);
            int colon = frame.IndexOf(':');
            string head = colon > 0 ? frame.Substring(0, colon).ToUpper() : "";
            if (head == "ACK") { _lastAck = frame.Substring(colon + 1); return; }
            string body = colon > 0 ? frame.Substring(colon + 1) : frame;
            int semi = body.IndexOf(';');
            if (semi >= 0) body = body.Substring(0, semi);
            var args = body.Split('/');
            string op = args[0].ToUpper();
            string station = args.Length > 1 && args[1].Length > 0 ? args[1] : "ALL";
            // The RT resolves a station field that looks like a port or an aligner; an unknown one would not parse.
            if (!Stations.Contains(station) && Regex.IsMatch(station, @"P[123]$|ALIGN", RegexOptions.IgnoreCase)) station = "ALL";

            if ((head != "MOV" && head != "GET" && head != "SET") || semi < 0 || !Kw.Commands.Contains(op))
            {
                Send($"NAK:MSG/{station};");
                return;
            }

            string kind, factor;
            lock (_lock)
            {
                if (_faultKind != null && (_faultOp == null || _faultOp == op))
                {
                    kind = _faultKind; factor = _faultFactor;
                    _faultKind = null;
                }
                else Check(head, op, args, out kind, out factor);
            }
            if (kind == "NAK")
            {
                Send($"NAK:{factor}/{station};");
                return;
            }
            Send("ACK:" + body + ";");

            Task.Delay(Duration(op)).ContinueWith(_ =>
            {
                if (kind == "DROP") return;
                if (kind == "CAN") { Send($"CAN:{body}|{factor};"); return; }
                if (kind == "ABS") { Send($"ABS:{body}|ERROR/SYSTEM/{factor};"); return; }
                try { Complete(head, op, args, body); }
                catch (Exception ex) { Log.Write("EFEM", $"{body} not completed: {ex.Message}"); }
            });
        }

        static int Duration(string op)
        {
            int motion = Settings.Int("motion");
            switch (op)
            {
                case Kw.Home: case Kw.Orgsh: case Kw.Load: case Kw.Unload: case Kw.Map: return 2 * motion;
                case Kw.Pick: case Kw.Place: case Kw.Goto: case Kw.Extend: case Kw.Retract: case Kw.Align:
                case Kw.Dock: case Kw.Undock: case Kw.Clamp: case Kw.Unclamp: case Kw.Lift: return motion;
            }
            return 100;
        }

        static int PortOf(string station) => station == "P1" ? 1 : station == "P2" ? 2 : 0;

        /// <summary>Splits a robot position into station and slot (P105 -> P1, 5; ALIGN -> ALIGN, 0).</summary>
        static bool ParsePosition(string pos, out string station, out int slot)
        {
            var m = Regex.Match(pos ?? "", @"^(P[12]|PMA|PMB|LLA|LLB)(\d\d)$");
            station = m.Success ? m.Groups[1].Value : pos;
            slot = m.Success ? int.Parse(m.Groups[2].Value) : 0;
            if (m.Success) return slot >= 1 && (station.Length != 2 || slot <= 25);
            return pos != null && (pos.StartsWith("ALIGN") || pos.StartsWith("COOL")) && Stations.Contains(pos);
        }

        bool? HasWafer(string pos)
        {
            if (ParsePosition(pos, out var st, out var slot) && PortOf(st) > 0)
            {
                var p = _ports[PortOf(st) - 1];
                return p.Carrier ? p.Slots[slot - 1] != '0' : (bool?)null;
            }
            return _wafer.TryGetValue(pos, out var has) ? has : (bool?)null;
        }

        void SetWafer(string pos, bool has)
        {
            if (ParsePosition(pos, out var st, out var slot) && PortOf(st) > 0)
                _ports[PortOf(st) - 1].Slots[slot - 1] = has ? '1' : '0';
            else _wafer[pos] = has;
        }

        /// <summary>Decides how a request is refused: NAK before the ACK, CAN or ABS instead of the INF.</summary>
        void Check(string head, string op, string[] a, out string kind, out string factor)
        {
            kind = factor = null;
            string p1 = a.Length > 1 ? a[1] : "";
            switch (op)
            {
                case Kw.Load: case Kw.Unload: case Kw.Map: case Kw.Dock: case Kw.Undock:
                case Kw.Clamp: case Kw.Unclamp: case Kw.CarrierId: case Kw.Thickness:
                    if (PortOf(p1) == 0) { kind = "NAK"; factor = "PARAM_NG"; }
                    else if (!_ports[PortOf(p1) - 1].Carrier) { kind = "NAK"; factor = "NONPOD"; }
                    else if (op == Kw.CarrierId && head == "SET" && a.Length < 3) { kind = "NAK"; factor = "PARAM_NG"; }
                    return;
                case Kw.Home: case Kw.Orgsh:
                    if (a.Length > 1 && !Stations.Contains(p1)) { kind = "NAK"; factor = "PARAM_NG"; }
                    return;
                case Kw.Lift: case Kw.Align:
                    if (!Stations.Contains(p1)) { kind = "NAK"; factor = "PARAM_NG"; }
                    return;
                case Kw.Grip:
                    if (!Regex.IsMatch(p1, "^ARM[123]$")) { kind = "NAK"; factor = "PARAM_NG"; }
                    return;
                case Kw.Pick: case Kw.Place: case Kw.Goto: case Kw.Extend: case Kw.Retract:
                    string arm = a.FirstOrDefault(x => Regex.IsMatch(x, "^ARM[123]$"));
                    bool isExtend = op == Kw.Extend || op == Kw.Retract;
                    bool parsed = ParsePosition(p1, out var st, out _);
                    bool posOk = isExtend ? Stations.Contains(p1) : parsed;
                    if (!posOk || arm == null) { kind = "NAK"; factor = "PARAM_NG"; return; }
                    if (!_robotHomed) { kind = "NAK"; factor = "NOORGCMPL"; return; }
                    int port = PortOf(st);
                    if (port > 0 && !_ports[port - 1].Open) { kind = "ABS"; factor = "FF01"; return; }
                    if (arm == "ARM3" || isExtend || op == Kw.Goto) return;
                    _wafer.TryGetValue(arm, out var armFull);
                    bool armKnown = _wafer.ContainsKey(arm);
                    if (op == Kw.Pick && armKnown && armFull) { kind = "NAK"; factor = "WAFER"; }
                    else if (op == Kw.Place && armKnown && !armFull) { kind = "NAK"; factor = "NONWAF"; }
                    else if (op == Kw.Pick && HasWafer(p1) == false) { kind = "CAN"; factor = "NONWAF"; }
                    else if (op == Kw.Place && HasWafer(p1) == true) { kind = "CAN"; factor = "WAFER"; }
                    return;
            }
        }

        void Complete(string head, string op, string[] a, string body)
        {
            string p1 = a.Length > 1 ? a[1] : "";
            int port = PortOf(p1);
            string data = null;
            bool map = false, status = false;
            lock (_lock)
            {
                Port p = port > 0 ? _ports[port - 1] : null;
                switch (op)
                {
                    case Kw.Home:
                    case Kw.Orgsh:
                        if (p1 == "" || p1 == "ALL" || p1 == "ROB") _robotHomed = true;
                        status = port > 0 || p1 == "" || p1 == "ALL";   // an initialised port reports its status again
                        break;
                    case Kw.Load:
                        p.Clamped = p.Docked = p.Open = true;
                        map = status = true;
                        break;
                    case Kw.Unload:
                        p.Clamped = p.Docked = p.Open = p.Mapped = false;
                        status = true;
                        break;
                    case Kw.Map: map = true; break;
                    case Kw.Dock: p.Docked = true; break;
                    case Kw.Undock: p.Docked = p.Open = false; break;
                    case Kw.Clamp: p.Clamped = true; break;
                    case Kw.Unclamp: p.Clamped = false; break;
                    case Kw.CarrierId:
                        if (head == "GET") data = Settings.Get("cid" + port);
                        else Settings.Set("cid" + port, body.Substring(body.IndexOf('/', Kw.CarrierId.Length + 1) + 1));
                        break;
                    case Kw.Track:
                        // Upper arm (Hand B, sent as ARM1), lower arm (Hand A, ARM2), Aligner1/2, Cooling1/2.
                        data = string.Concat(new[] { "ARM1", "ARM2", "ALIGN", "ALIGN2", "COOL1", "COOL2" }
                            .Select(x => _wafer.TryGetValue(x, out var has) && has ? '1' : '0'));
                        break;
                    case Kw.Pick:
                    case Kw.Place:
                        string arm = a.First(x => Regex.IsMatch(x, "^ARM[123]$"));
                        bool pick = op == Kw.Pick;
                        if (arm == "ARM3") { SetWafer("ARM1", pick); SetWafer("ARM2", pick); }
                        else SetWafer(arm, pick);
                        SetWafer(p1, !pick);
                        break;
                    case Kw.Extend:
                    case Kw.Retract:
                        // What an extend carries is not known here; the arms and the station are no longer tracked.
                        _wafer.Remove("ARM1"); _wafer.Remove("ARM2"); _wafer.Remove(p1);
                        break;
                    case Kw.Clear:
                        _faultKind = null;
                        break;
                }
                if (map) p.Mapped = true;
            }
            Send("INF:" + body + (data != null ? "/" + data : "") + ";");
            if (map) SendMap(port);
            if (status && port > 0) SendLpStatus(port);
            else if (status) { SendLpStatus(1); SendLpStatus(2); }
        }

        void SendMap(int n)
        {
            string map;
            lock (_lock) map = new string(_ports[n - 1].Slots);
            Send($"EVT:{Kw.Mapping}/P{n}/{map};");
        }

        /// <summary>Status word: bit 0 carrier seated, bit 1 clear, bits 6-8 size, bit 9 no protrusion.</summary>
        void SendLpStatus(int n)
        {
            int word = 0x0200;
            switch (Settings.Get("size"))
            {
                case "300": word |= 0x0040; break;
                case "450": word |= 0x00C0; break;
                case "200": break;
                default: word |= 0x01C0; break;
            }
            lock (_lock) if (_ports[n - 1].Carrier) word |= 0x0001;
            Send($"EVT:{Kw.LpStatus}/P{n}/{word:X8}/00000000;");
        }

        /// <summary>Control port: a carrier put on (new contents from the map setting) or taken off port n.</summary>
        public string SetCarrier(int n, bool present)
        {
            lock (_lock)
            {
                var p = _ports[n - 1];
                if (present && p.Carrier) return "ERR a carrier is on the port";
                if (present) NewCarrier(n);
                else
                {
                    if (p.Clamped || p.Docked) return "ERR carrier is clamped";
                    p.Carrier = p.Mapped = false;
                }
            }
            SendLpStatus(n);
            return "OK";
        }

        /// <summary>Control port: the wafers in the carrier on port n (and in carriers placed later), reported at the next MAP or LOAD.</summary>
        public string SetMap(int n, string map)
        {
            lock (_lock)
            {
                var p = _ports[n - 1];
                if (p.Carrier) p.Slots = map.ToCharArray();
            }
            return $"OK map{n}={map}";
        }

        /// <summary>"NAK|CAN|ABS|DROP factor [op]": the next command (or next of that op) fails that way (DROP: no INF); "clear" drops it.</summary>
        public string Fault(string what)
        {
            var w = what.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            lock (_lock)
            {
                if (w.Length == 0 || w[0] == "clear") { _faultKind = null; return "OK no fault"; }
                if (w.Length < 2 || !new[] { "NAK", "CAN", "ABS", "DROP" }.Contains(w[0].ToUpper())) return "ERR fault EFEM NAK|CAN|ABS|DROP factor [op]";
                _faultKind = w[0].ToUpper(); _faultFactor = w[1]; _faultOp = w.Length > 2 ? w[2].ToUpper() : null;
                return $"OK next {(_faultOp ?? "command")} gets {_faultKind} {_faultFactor}";
            }
        }

        public string Status()
        {
            lock (_lock)
            {
                var sb = new StringBuilder(_robotHomed ? "homed" : "not-homed");
                for (int i = 0; i < 2; i++)
                {
                    var p = _ports[i];
                    sb.Append($" P{i + 1}:{(p.Carrier ? "carrier" : "empty")}{(p.Clamped ? ",clamped" : "")}{(p.Docked ? ",docked" : "")}{(p.Open ? ",open" : "")}{(p.Mapped ? ",mapped" : "")}");
                    if (p.Carrier) sb.Append(" map=" + new string(p.Slots));
                }
                foreach (var kv in _wafer.Where(x => x.Value)) sb.Append(" wafer@" + kv.Key);
                if (_lastAck != null) sb.Append(" ack=" + _lastAck);
                return sb.ToString();
            }
        }
    }
}
