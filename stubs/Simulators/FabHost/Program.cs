// Stand-in for the fab host (the factory's SECS/GEM host): connects HSMS-active to the tool, sends
// the host messages typed on stdin (one a line; also works with lines piped in), prints every message
// it receives in readable form and answers the tool's primaries (S1F1, S1F13, S5F1, S6F11, S10F1).
// It reuses the SECS-II items and HSMS framing of the FabConnect stand-in in stubs/Framework.
//
// usage: mono FabHost.exe [host=127.0.0.1] [port=5000] [-m ClusterGemModel.xml] [-d deviceId]
//   (-m lets events, alarms and report values be printed and addressed by name)
// lines:
//   select (waits for select.rsp) | deselect | linktest | separate | quit  # '#' starts a comment
//   sleep <s> | wait [s]                    # wait: until all replies are in (default at most 10 s)
//   s1f1 | s1f3 [svid...] | s1f13 | s1f15 | s1f17
//   enable-events [ceid|name...] | disable-events [...]                   # S2F37, none = all
//   enable-alarms [alid|name...] | disable-alarms [...]                   # S5F3, none = all
//   rcmd <RCMD> [name=value ...]                                          # S2F49; a,b,c = list of A
//   rcmd41 <RCMD> [name=value ...]                                        # S2F41
//   s6f23 <0 transmit|1 purge>
//   s7f1 <ppid> [length] | s7f3 <ppid> <text|@file> | s7f3b <ppid> <text|@file> (binary body)
//   s7f5 <ppid> | s7f17 [ppid...] | s7f19 | s7f25 <ppid>
//   s10f3 <text> | s10f5 <line>|<line>...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using FabConnect;
using FabConnect.SecsGemInterface.Common;

/// <summary>
/// Every primary answered below gets a fixed acceptance code of 0 (COMMACK, ACKC5, ACKC6, ACKC10),
/// whatever it carries; its content is never checked.
/// </summary>
internal static class Program
{
    private static readonly Dictionary<string, string> Layouts = new Dictionary<string, string>
    {
        { "S1F2", "[MDLN,SOFTREV]" }, { "S1F4", "*SV" }, { "S1F13", "[MDLN,SOFTREV]" }, { "S1F14", "[COMMACK,[MDLN,SOFTREV]]" },
        { "S1F16", "OFLACK" }, { "S1F18", "ONLACK" }, { "S2F38", "ERACK" }, { "S2F42", "[HCACK]" }, { "S2F50", "[HCACK]" },
        { "S5F1", "[ALCD,ALID,ALTX]" }, { "S5F4", "ACKC5" }, { "S6F11", "[DATAID,CEID,*[RPTID]]" }, { "S6F24", "RSDA" },
        { "S7F2", "PPGNT" }, { "S7F4", "ACKC7" }, { "S7F6", "[PPID,PPBODY]" }, { "S7F18", "ACKC7" }, { "S7F20", "*PPID" },
        { "S7F26", "[PPID,MDLN,SOFTREV,*[CCODE,*PPARM]]" }, { "S10F1", "[TID,TEXT]" }, { "S10F4", "ACKC10" }, { "S10F6", "ACKC10" },
    };

    private static readonly object Out = new object();
    private static readonly Dictionary<uint, string> Outstanding = new Dictionary<uint, string>();
    private static readonly Dictionary<uint, string> EventNames = new Dictionary<uint, string>(), AlarmNames = new Dictionary<uint, string>();
    private static readonly Dictionary<uint, string[]> ReportVars = new Dictionary<uint, string[]>();
    private static HsmsLink _link;
    private static int _sys;
    private static ushort _device;

    private static int Main(string[] args)
    {
        var pos = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "-m") LoadModel(args[++i]);
            else if (args[i] == "-d") _device = ushort.Parse(args[++i]);
            else pos.Add(args[i]);
        }
        string host = pos.Count > 0 ? pos[0] : "127.0.0.1";
        int port = pos.Count > 1 ? int.Parse(pos[1]) : 5000;

        TcpClient client = null;
        for (int attempt = 0; client == null; attempt++)
        {
            try { client = new TcpClient(host, port); }
            catch (SocketException e)
            {
                if (attempt >= 30) { Print($"-- cannot connect to {host}:{port}: {e.Message}"); return 1; }
                Thread.Sleep(1000);
            }
        }
        _link = new HsmsLink(client, 10000);
        _link.Received += OnReceived;
        _link.Closed += (l, reason) => Print("-- disconnected: " + reason);
        _link.Start();
        Print($"-- connected to {host}:{port}");

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            if (line == "quit") break;
            try { Execute(line); }
            catch (Exception e) { Print("!! " + line + ": " + e.Message); }
        }
        WaitReplies(10); // let the last replies arrive
        if (!_link.IsClosed) _link.Write(HsmsMessage.Control(HsmsMessage.SeparateReq, Next()));
        Thread.Sleep(100);
        _link.Close("quit");
        return 0;
    }

    private static void Execute(string line)
    {
        var t = Tokens(line);
        var cmd = t[0].ToLowerInvariant();
        var a = t.Skip(1).ToList();
        SECsMessage m;
        switch (cmd)
        {
            case "sleep": Thread.Sleep((int)(double.Parse(a[0], System.Globalization.CultureInfo.InvariantCulture) * 1000)); return;
            case "wait": WaitReplies(a.Count > 0 ? double.Parse(a[0], System.Globalization.CultureInfo.InvariantCulture) : 10); return;
            case "select": Control(HsmsMessage.SelectReq, "select.req"); return;
            case "deselect": Control(HsmsMessage.DeselectReq, "deselect.req"); return;
            case "linktest": Control(HsmsMessage.LinktestReq, "linktest.req"); return;
            case "separate": Control(HsmsMessage.SeparateReq, "separate.req"); _link.Close("separate"); return;
            case "s1f1": Send(new SECsMessage(1, 1, true)); return;
            case "s1f3":
                m = Msg(1, 3);
                var sl = m.DataItem.AddList();
                foreach (var s in a) sl.Add("SVID", uint.Parse(s), SECsFormat.FourByteUInteger);
                Send(m);
                return;
            case "s1f13": m = Msg(1, 13); m.DataItem.AddList(); Send(m); return;
            case "s1f15": Send(new SECsMessage(1, 15, true)); return;
            case "s1f17": Send(new SECsMessage(1, 17, true)); return;
            case "enable-events":
            case "disable-events":
                m = Msg(2, 37);
                var el = m.DataItem.AddList();
                el.Add("CEED", cmd.StartsWith("enable"), SECsFormat.Boolean);
                var cl = el.AddList();
                foreach (var s in a) cl.Add("CEID", Id(s, EventNames), SECsFormat.FourByteUInteger);
                Send(m);
                return;
            case "enable-alarms":
            case "disable-alarms":
                foreach (var s in a.Count == 0 ? new List<string> { null } : a)
                {
                    m = Msg(5, 3);
                    var al = m.DataItem.AddList();
                    al.Add("ALED", cmd.StartsWith("enable") ? 0x80 : 0, SECsFormat.BinaryItem);
                    al.Add("ALID", s == null ? (object)new uint[0] : Id(s, AlarmNames), SECsFormat.FourByteUInteger);
                    Send(m);
                }
                return;
            case "rcmd":
            case "rcmd41":
                bool s49 = cmd == "rcmd";
                m = Msg(2, s49 ? 49 : 41);
                var rl = m.DataItem.AddList();
                if (s49)
                {
                    rl.Add("DATAID", 0, SECsFormat.FourByteUInteger);
                    rl.Add("OBJSPEC", "", SECsFormat.ASCII);
                }
                rl.Add("RCMD", a[0], SECsFormat.ASCII);
                var pl = rl.AddList();
                foreach (var p in a.Skip(1))
                {
                    int eq = p.IndexOf('=');
                    if (eq < 0) throw new FormatException("parameter must be name=value: " + p);
                    var cp = pl.AddList();
                    cp.Add("CPNAME", p.Substring(0, eq), SECsFormat.ASCII);
                    var v = p.Substring(eq + 1);
                    if (v.Contains(","))
                    {
                        var vl = cp.AddList();
                        foreach (var x in v.Split(',')) vl.Add("CPVAL", x, SECsFormat.ASCII);
                    }
                    else cp.Add("CPVAL", v, SECsFormat.ASCII);
                }
                Send(m);
                return;
            case "s6f23": m = Msg(6, 23); m.DataItem.Add("RSDC", byte.Parse(a[0]), SECsFormat.OneByteUInteger); Send(m); return;
            case "s7f1":
                m = Msg(7, 1);
                var l1 = m.DataItem.AddList();
                l1.Add("PPID", a[0], SECsFormat.ASCII);
                l1.Add("LENGTH", a.Count > 1 ? uint.Parse(a[1]) : 0u, SECsFormat.FourByteUInteger);
                Send(m);
                return;
            case "s7f3":
            case "s7f3b":
                m = Msg(7, 3);
                var l3 = m.DataItem.AddList();
                l3.Add("PPID", a[0], SECsFormat.ASCII);
                var body = string.Join(" ", a.Skip(1));
                if (body.StartsWith("@")) body = File.ReadAllText(body.Substring(1));
                if (cmd == "s7f3b") l3.Add("PPBODY", Encoding.UTF8.GetBytes(body), SECsFormat.BinaryItem);
                else l3.Add("PPBODY", body, SECsFormat.ASCII);
                Send(m);
                return;
            case "s7f5": m = Msg(7, 5); m.DataItem.Add("PPID", a[0], SECsFormat.ASCII); Send(m); return;
            case "s7f17":
                m = Msg(7, 17);
                var l17 = m.DataItem.AddList();
                foreach (var s in a) l17.Add("PPID", s, SECsFormat.ASCII);
                Send(m);
                return;
            case "s7f19": Send(new SECsMessage(7, 19, true)); return;
            case "s7f25": m = Msg(7, 25); m.DataItem.Add("PPID", a[0], SECsFormat.ASCII); Send(m); return;
            case "s10f3":
                m = Msg(10, 3);
                var t3 = m.DataItem.AddList();
                t3.Add("TID", 0, SECsFormat.BinaryItem);
                t3.Add("TEXT", string.Join(" ", a), SECsFormat.ASCII);
                Send(m);
                return;
            case "s10f5":
                m = Msg(10, 5);
                var t5 = m.DataItem.AddList();
                t5.Add("TID", 0, SECsFormat.BinaryItem);
                var tl = t5.AddList();
                foreach (var s in string.Join(" ", a).Split('|')) tl.Add("TEXT", s, SECsFormat.ASCII);
                Send(m);
                return;
            default: throw new ArgumentException("unknown command");
        }
    }

    private static SECsMessage Msg(int s, int f) => new SECsMessage(s, f, true);

    private static uint Next() => (uint)Interlocked.Increment(ref _sys);

    private static object Id(string s, Dictionary<uint, string> names)
    {
        if (uint.TryParse(s, out var id)) return id;
        var hit = names.FirstOrDefault(kv => kv.Value == s);
        if (hit.Value == null) throw new ArgumentException("unknown name " + s + " (give -m model or an id)");
        return hit.Key;
    }

    private static void Control(byte stype, string label)
    {
        uint sys = Next();
        if (stype == HsmsMessage.SelectReq || stype == HsmsMessage.LinktestReq || stype == HsmsMessage.DeselectReq)
            lock (Outstanding) Outstanding[sys] = label;
        Print($">> {label} [{sys}]");
        _link.Write(HsmsMessage.Control(stype, sys));
        if (stype == HsmsMessage.SelectReq) WaitReplies(5);
    }

    /// <summary>Waits until every sent W message and control request has its reply (at most the given seconds).</summary>
    private static void WaitReplies(double seconds)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end && !_link.IsClosed; Thread.Sleep(20))
            lock (Outstanding) if (Outstanding.Count == 0) return;
    }

    private static void Send(SECsMessage m)
    {
        uint sys = Next();
        if (m.WBit) lock (Outstanding) Outstanding[sys] = $"S{m.Stream}F{m.Function}";
        Print($">> [{sys}] {m}");
        _link.Write(HsmsMessage.DataMessage(_device, m, sys, m.WBit));
    }

    private static void OnReceived(HsmsMessage h)
    {
        string req;
        lock (Outstanding)
        {
            Outstanding.TryGetValue(h.SystemBytes, out req);
            if (h.SType != HsmsMessage.Data || h.Function % 2 == 0) Outstanding.Remove(h.SystemBytes);
        }
        switch (h.SType)
        {
            case HsmsMessage.SelectRsp: Print($"<< select.rsp [{h.SystemBytes}] status {h.Function}"); return;
            case HsmsMessage.DeselectRsp: Print($"<< deselect.rsp [{h.SystemBytes}] status {h.Function}"); return;
            case HsmsMessage.LinktestRsp: Print($"<< linktest.rsp [{h.SystemBytes}]"); return;
            case HsmsMessage.RejectReq: Print($"<< reject.req [{h.SystemBytes}] reason {h.Function}"); return;
            case HsmsMessage.Data: break;
            default: Print($"<< control stype {h.SType} [{h.SystemBytes}]"); return;
        }
        var key = $"S{h.Stream}F{h.Function}";
        SECsMessage m;
        try
        {
            m = SECsMessage.Decode(h.Stream, h.Function, h.WBit, h.Body);
            if (Layouts.TryGetValue(key, out var layout)) m.DataItem.ApplyNames(layout);
        }
        catch (Exception e)
        {
            Print($"<< [{h.SystemBytes}] {key} undecodable: {e.Message}");
            return;
        }
        var text = $"<< [{h.SystemBytes}] {m}" + (h.Function % 2 == 0 && req != null ? $"    # reply to {req}" : "");
        if (key == "S6F11") text += "\n" + DescribeEvent(m);
        if (key == "S5F1") text += "\n" + DescribeAlarm(m);
        Print(text);
        if (!h.WBit) return;
        SECsMessage r;
        switch (key)
        {
            case "S1F1": r = new SECsMessage(1, 2, false); r.DataItem.AddList(); break;
            case "S1F13":
                r = new SECsMessage(1, 14, false);
                var l = r.DataItem.AddList();
                l.Add("COMMACK", 0, SECsFormat.BinaryItem);
                l.AddList();
                break;
            case "S5F1": r = new SECsMessage(5, 2, false); r.DataItem.Add("ACKC5", 0, SECsFormat.BinaryItem); break;
            case "S6F11": r = new SECsMessage(6, 12, false); r.DataItem.Add("ACKC6", 0, SECsFormat.BinaryItem); break;
            case "S10F1": r = new SECsMessage(10, 2, false); r.DataItem.Add("ACKC10", 0, SECsFormat.BinaryItem); break;
            // A primary with no case here is answered with function 0 in the same stream, the
            // SECS-II abort-transaction reply, rather than with a real answer.
            default: r = new SECsMessage(h.Stream, 0, false); break;
        }
        Print($">> [{h.SystemBytes}] {r}");
        _link.Write(HsmsMessage.DataMessage(h.SessionId, r, h.SystemBytes, false));
    }

    private static string DescribeEvent(SECsMessage m)
    {
        try
        {
            var l = m.DataItem[0];
            var ceid = Convert.ToUInt32(l[1].Value);
            var sb = new StringBuilder($"   event {ceid} {(EventNames.TryGetValue(ceid, out var n) ? n : "?")}");
            foreach (var rp in l[2].Items)
            {
                var rptid = Convert.ToUInt32(rp[0].Value);
                ReportVars.TryGetValue(rptid, out var vars);
                for (int i = 0; i < rp[1].Count; i++)
                    sb.Append($" {(vars != null && i < vars.Length ? vars[i] : "V" + i)}={rp[1][i]}");
            }
            return sb.ToString();
        }
        catch (Exception e) { return "   (bad S6F11: " + e.Message + ")"; }
    }

    private static string DescribeAlarm(SECsMessage m)
    {
        try
        {
            var l = m.DataItem[0];
            var alid = Convert.ToUInt32(l[1].Value);
            var set = (((byte[])l[0].Value)[0] & 0x80) != 0;
            return $"   alarm {alid} {(AlarmNames.TryGetValue(alid, out var n) ? n : "?")} {(set ? "SET" : "CLEARED")}: {l[2]}";
        }
        catch (Exception e) { return "   (bad S5F1: " + e.Message + ")"; }
    }

    private static void LoadModel(string file)
    {
        var doc = new XmlDocument();
        doc.Load(file);
        foreach (XmlElement e in doc.SelectNodes("/GemModel/Events/Event")) EventNames[uint.Parse(e.GetAttribute("id"))] = e.GetAttribute("name");
        foreach (XmlElement e in doc.SelectNodes("/GemModel/Alarms/Alarm")) AlarmNames[uint.Parse(e.GetAttribute("id"))] = e.GetAttribute("name");
        foreach (XmlElement e in doc.SelectNodes("/GemModel/Reports/Report"))
            ReportVars[uint.Parse(e.GetAttribute("id"))] = e.GetAttribute("vars").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>Splits on blanks; "double quotes" keep blanks inside one token.</summary>
    private static List<string> Tokens(string line)
    {
        var r = new List<string>();
        var sb = new StringBuilder();
        bool q = false, any = false;
        foreach (var c in line)
        {
            if (c == '"') { q = !q; any = true; }
            else if (char.IsWhiteSpace(c) && !q) { if (any) r.Add(sb.ToString()); sb.Clear(); any = false; }
            else { sb.Append(c); any = true; }
        }
        if (any) r.Add(sb.ToString());
        return r;
    }

    private static void Print(string s)
    {
        lock (Out) Console.WriteLine(s);
    }
}
