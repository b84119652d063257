// Stand-in for the tool's hardware: one process runs every device simulator the RT talks to
// (EFEM controller on TCP, AdTec generator/match, SMC chiller and dry pumps on pty pairs, Comet
// bias RF on TCP, EPD service on WCF) plus a small text control port for place/remove/fault tests.
// Options are key=value arguments (see Settings below); the EFEM and Comet addresses come from the
// RT's System.sccfg when "sccfg" names it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Simulators
{
    static class Settings
    {
        static readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["sccfg"] = "",                         // the RT's System.sccfg: addresses below are taken from it
            ["efem"] = "127.0.0.1:13000",           // EFEM.IPAddress
            ["cometPMA"] = "127.0.0.1:13502,127.0.0.1:502", // PMA.BiasRf.IPAddress (+ the RT's simulator-mode address)
            ["cometPMB"] = "127.0.0.1:13503",       // PMB.BiasRf.IPAddress
            ["epd"] = "8731,8732",                  // IEPDService, IEPDCallbackService ports
            ["epdTrigger"] = "3",                   // s from StartByConfig to OnTrigger
            ["ptyDir"] = "/tmp/virgo-pty",          // sim-<PM>-<Device> links made by start-sims.sh
            ["ctl"] = "10119",                      // control port
            ["map1"] = "1111111111111111111111111", // slot maps sent after MAP (slot 1 first)
            ["map2"] = "1111111111111111111111111",
            ["carrier1"] = "1", ["carrier2"] = "1", // carrier on the port at start
            ["cid1"] = "CST:CARRIER1", ["cid2"] = "CST:CARRIER2",
            ["size"] = "300",                       // carrier wafer size 200/300/450
            ["motion"] = "500",                     // ms a robot/port motion takes
            ["adtecRs232"] = "1",                   // control-mode digit the AdTec generator reports under RS232
        };

        /// <summary>Arguments win over System.sccfg, which wins over the defaults.</summary>
        public static void Parse(string[] args)
        {
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (var a in args)
                {
                    int i = a.IndexOf('=');
                    if (i > 0) _values[a.Substring(0, i).TrimStart('-')] = a.Substring(i + 1);
                }
                if (pass == 0 && File.Exists(Get("sccfg"))) LoadSccfg(Get("sccfg"));
            }
        }

        /// <summary>Reads the peers' addresses from the RT's configuration (nested configs groups, key = path joined by '.').</summary>
        static void LoadSccfg(string path)
        {
            var items = new Dictionary<string, string>();
            void Walk(XElement e, string prefix)
            {
                foreach (var c in e.Elements())
                {
                    string key = prefix + (string)c.Attribute("name");
                    if (c.Name.LocalName == "configs") Walk(c, key + ".");
                    else if (c.Name.LocalName == "config") items[key] = (string)c.Attribute("default") ?? "";
                }
            }
            Walk(XDocument.Load(path).Root, "");
            if (items.TryGetValue("EFEM.IPAddress", out var efem)) _values["efem"] = efem;
            if (items.TryGetValue("PMA.BiasRf.IPAddress", out var a)) _values["cometPMA"] = a + ",127.0.0.1:502";
            if (items.TryGetValue("PMB.BiasRf.IPAddress", out var b)) _values["cometPMB"] = b;
        }

        public static string Get(string key) => _values.TryGetValue(key, out var v) ? v : "";
        public static void Set(string key, string value) => _values[key] = value;
        public static int Int(string key) => int.Parse(Get(key));
    }

    static class Log
    {
        static readonly object _lock = new object();
        public static void Write(string who, string text)
        {
            lock (_lock) Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{who}] {text}");
        }
    }

    static class Program
    {
        /// <summary>Every device that answers "fault" and "status" on the control port, by name (e.g. PMA-Rf, EFEM, PMA-CometRf).</summary>
        public static readonly Dictionary<string, IFaultable> Devices = new Dictionary<string, IFaultable>(StringComparer.OrdinalIgnoreCase);

        static int Main(string[] args)
        {
            Settings.Parse(args);
            var efem = new EfemSimulator();
            Devices["EFEM"] = efem;
            efem.Start();

            var dir = Settings.Get("ptyDir");
            if (Directory.Exists(dir))
            {
                foreach (var link in Directory.GetFileSystemEntries(dir, "sim-*").OrderBy(x => x))
                {
                    var name = Path.GetFileName(link).Substring(4);           // PMA-Rf
                    var parts = name.Split('-');
                    if (parts.Length != 2) continue;
                    PtyDevice dev = PtyDevice.Create(parts[0], parts[1], link);
                    if (dev == null) { Log.Write("SIM", "no simulator for " + name); continue; }
                    Devices[name] = dev;
                    dev.Start();
                }
            }

            foreach (var pm in new[] { "PMA", "PMB" })
            {
                foreach (var address in Settings.Get("comet" + pm).Split(',').Where(p => p.Trim().Length > 0))
                    CometRfSimulator.Listen(pm, address.Trim());
                Devices[pm + "-CometRf"] = CometRfSimulator.Get(pm);
            }

            EpdService.Start();

            ControlPort();
            Log.Write("SIM", "READY " + string.Join(" ", Devices.Keys.OrderBy(x => x)));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>
        /// One line a command, one line back:
        /// place N | remove N | map N 25digits (the carrier's contents) | cid N text | fault DEVICE what | status DEVICE | devices.
        /// </summary>
        static void ControlPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, Settings.Int("ctl"));
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() =>
                    {
                        using (client)
                        using (var reader = new StreamReader(client.GetStream(), Encoding.ASCII))
                        using (var writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\n" })
                        {
                            string line;
                            try
                            {
                                while ((line = reader.ReadLine()) != null)
                                    if (line.Trim().Length > 0) writer.WriteLine(Control(line.Trim()));
                            }
                            catch (IOException) { }
                        }
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        static string Control(string line)
        {
            var w = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                var efem = (EfemSimulator)Devices["EFEM"];
                switch (w[0].ToLower())
                {
                    case "place": return efem.SetCarrier(int.Parse(w[1]), true);
                    case "remove": return efem.SetCarrier(int.Parse(w[1]), false);
                    case "map":
                        if (w.Length < 3 || !System.Text.RegularExpressions.Regex.IsMatch(w[2], "^[0-9]{25}$")) return "ERR map N <25 digits>";
                        Settings.Set("map" + int.Parse(w[1]), w[2]);
                        return efem.SetMap(int.Parse(w[1]), w[2]);
                    case "cid": Settings.Set("cid" + int.Parse(w[1]), w[2]); return "OK cid" + w[1] + "=" + w[2];
                    case "fault":
                    case "status":
                        if (!Devices.TryGetValue(w[1], out var dev)) return "ERR unknown device " + w[1];
                        return w[0].ToLower() == "fault" ? dev.Fault(w.Length > 2 ? w[2] : "")
                            : "OK " + dev.Status() + (dev is PtyDevice pty ? " requests=" + pty.Requests : "");
                    case "devices": return "OK " + string.Join(" ", Devices.Keys.OrderBy(x => x));
                }
                return "ERR unknown command";
            }
            catch (Exception ex)
            {
                return "ERR " + ex.Message;
            }
        }
    }

    /// <summary>Control-port hooks of a simulated device.</summary>
    interface IFaultable
    {
        /// <summary>Injects or clears a fault ("clear" clears); returns a reply line.</summary>
        string Fault(string what);
        string Status();
    }
}
