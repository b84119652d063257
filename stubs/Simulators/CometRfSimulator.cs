// Stand-in for the Comet bias RF generator with its match (PMx.BiasRf.IPAddress), TCP on loopback. Frames
// are Modbus-TCP-like (big-endian): read "TT TT 00 00 00 06 0A 41 CC CC 00 01" is answered
// "TT TT 00 00 00 07 0A 41 04 <int32>"; write "TT TT 00 00 00 08 0A 42 CC CC <int32>" is echoed.
// Unknown registers get exception 0xC1/0xC2 code 02. Registers: 1001 RF on(1)/off(0)/reset(9),
// 1201 local/remote, 1206 power set point mW, 8000 status (1 off, 2 on, 3 error), 8021/8022
// forward/reflected mW, 8201 match control, 8202 auto sub-mode, 8203/8204 C1/C2 presets (tenths),
// 9201 match status, 9202, 9203/9204 load/tune positions (tenths), 9251 VPP x1000.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Simulators
{
    class CometRfSimulator : IFaultable
    {
        static readonly Dictionary<string, CometRfSimulator> _byPm = new Dictionary<string, CometRfSimulator>();
        readonly object _lock = new object();
        readonly string _pm;
        readonly Dictionary<int, int> _reg = new Dictionary<int, int>
        {
            [1001] = 0, [1201] = 0, [1206] = 0, [8201] = 2, [8202] = 1, [8203] = 500, [8204] = 500, [9202] = 0,
        };
        bool _error;
        double _load = 50.0, _tune = 50.0;
        DateTime _last = DateTime.Now;

        CometRfSimulator(string pm) { _pm = pm; }

        public static CometRfSimulator Get(string pm)
        {
            lock (_byPm)
            {
                if (!_byPm.TryGetValue(pm, out var sim)) _byPm[pm] = sim = new CometRfSimulator(pm);
                return sim;
            }
        }

        public static void Listen(string pm, string address)
        {
            var sim = Get(pm);
            TcpListener listener;
            try
            {
                int i = address.LastIndexOf(':');
                listener = new TcpListener(IPAddress.Parse(address.Substring(0, i)), int.Parse(address.Substring(i + 1)));
                listener.Start();
            }
            catch (Exception ex)
            {
                Log.Write(pm + "-CometRf", $"cannot listen on {address}: {ex.Message}");
                return;
            }
            Log.Write(pm + "-CometRf", "Comet RF listening on " + address);
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    client.NoDelay = true;
                    Log.Write(pm + "-CometRf", "RT connected");
                    new Thread(() => sim.Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        void Serve(TcpClient client)
        {
            var buffer = new List<byte>();
            var chunk = new byte[1024];
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    int n;
                    while ((n = stream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        for (int i = 0; i < n; i++) buffer.Add(chunk[i]);
                        // One frame = 6-byte header + the length in bytes 4-5.
                        while (buffer.Count >= 6 && buffer.Count >= 6 + ((buffer[4] << 8) | buffer[5]))
                        {
                            int len = 6 + ((buffer[4] << 8) | buffer[5]);
                            var frame = buffer.GetRange(0, len).ToArray();
                            buffer.RemoveRange(0, len);
                            var reply = Answer(frame);
                            if (reply != null) stream.Write(reply, 0, reply.Length);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Write(_pm + "-CometRf", "connection closed: " + ex.Message);
            }
        }

        static int BigEndian(byte[] b, int at) => (b[at] << 24) | (b[at + 1] << 16) | (b[at + 2] << 8) | b[at + 3];

        byte[] Answer(byte[] f)
        {
            if (f.Length < 12) return null;
            int fn = f[7];
            int cmd = (f[8] << 8) | f[9];
            lock (_lock)
            {
                Update();
                if (fn == 0x41)
                {
                    if (!Read(cmd, out int value)) return Exception(f, 0xC1);
                    return new byte[] { f[0], f[1], 0, 0, 0, 7, f[6], 0x41, 4,
                        (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
                }
                if (fn == 0x42 && f.Length >= 14)
                {
                    int value = BigEndian(f, 10);
                    if (!Write(cmd, value)) return Exception(f, 0xC2);
                    return f;
                }
                return Exception(f, (byte)(fn | 0x80));
            }
        }

        static byte[] Exception(byte[] f, byte fn) => new byte[] { f[0], f[1], 0, 0, 0, 3, f[6], fn, 2 };

        bool On => _reg[1001] == 1 && !_error;

        void Update()
        {
            var now = DateTime.Now;
            double step = (now - _last).TotalSeconds * 20;
            _last = now;
            bool preset = _reg[8202] == 1;
            if (On) { _load = PtyDevice.Approach(_load, 38.5, step); _tune = PtyDevice.Approach(_tune, 61.0, step); }
            else if (preset) { _load = PtyDevice.Approach(_load, _reg[8203] / 10.0, step); _tune = PtyDevice.Approach(_tune, _reg[8204] / 10.0, step); }
        }

        bool Read(int cmd, out int value)
        {
            int fwd = On ? _reg[1206] : 0;
            switch (cmd)
            {
                case 8000: value = _error ? 3 : On ? 2 : 1; return true;
                case 8021: value = fwd; return true;
                case 8022: value = fwd / 100; return true;
                case 9201: value = _error ? 21 : On ? 2 : 0; return true;
                case 9203: value = (int)Math.Round(_load * 10); return true;
                case 9204: value = (int)Math.Round(_tune * 10); return true;
                case 9251: value = (int)(2 * Math.Sqrt(2 * 50 * fwd / 1000.0)) * 1000; return true;
            }
            return _reg.TryGetValue(cmd, out value);
        }

        bool Write(int cmd, int value)
        {
            switch (cmd)
            {
                case 1001:
                    if (value == 9) { _error = false; value = 0; }
                    else if (value != 0 && value != 1) return false;
                    break;
                case 8203:
                case 8204:
                    if (value < 0 || value > 1000) return false;
                    break;
                case 1201: case 1206: case 8201: case 8202:
                    break;
                default:
                    return false;
            }
            if (_reg[cmd] != value) Log.Write(_pm + "-CometRf", $"write {cmd} = {value}");
            _reg[cmd] = value;
            return true;
        }

        /// <summary>"fault error" trips the generator (status 3), "fault clear" clears it.</summary>
        public string Fault(string what)
        {
            lock (_lock)
            {
                _error = what != "clear";
                if (_error) _reg[1001] = 0;
                return "OK error=" + _error;
            }
        }

        public string Status()
        {
            lock (_lock)
            {
                Update();
                return $"{(_error ? "error" : On ? "on" : "off")} SP={_reg[1206] / 1000}W C1={_load:0.0} C2={_tune:0.0}";
            }
        }
    }
}
