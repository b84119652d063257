// Stand-in for the SMC chiller ("Chiller", "GridChiller"): Modbus ASCII slave 01 over a pty
// (9600 7E1, ":" + hex + LRC + CR LF). Holding registers: 0 discharge temperature x10 (feedback),
// 4 status flags 1 (bit 0 = running), 5-7 alarm flags, 9 status flags 2, 0x0B temperature set
// point x10 (signed), 0x0C run (1) / stop (0). Function 03 reads, 06 writes (echoed); frames with a
// bad LRC get no answer; other functions get exception 01. The temperature moves to the set point
// at 1 degC/s while running and back to 25 degC when stopped.
using System;
using System.Linq;
using System.Text;

namespace Simulators
{
    class SmcChillerSim : PtyDevice
    {
        readonly object _lock = new object();
        readonly short[] _reg = new short[0x20];
        double _temperature = 25.0;
        DateTime _last = DateTime.Now;

        public SmcChillerSim(string pm, string name, string path) : base(pm, name, path)
        {
            _reg[0x0B] = 200;
        }

        bool Running => _reg[0x0C] != 0;

        void Update()
        {
            var now = DateTime.Now;
            double dt = (now - _last).TotalSeconds;
            _last = now;
            bool alarm = _reg[5] != 0 || _reg[6] != 0 || _reg[7] != 0;
            if (alarm) _reg[0x0C] = 0;
            _temperature = Approach(_temperature, Running ? _reg[0x0B] / 10.0 : 25.0, dt);
            _reg[0] = (short)Math.Round(_temperature * 10);
            _reg[4] = (short)(Running ? 1 : 0);
        }

        static byte Lrc(byte[] data) => (byte)(-data.Aggregate(0, (s, b) => s + b));

        static byte[] HexToBytes(string hex) =>
            Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();

        protected override void OnRequest(string request)
        {
            if (!request.StartsWith(":") || request.Length < 9 || request.Length % 2 == 0) return;
            var frame = HexToBytes(request.Substring(1));
            var body = frame.Take(frame.Length - 1).ToArray();
            if (Lrc(body) != frame[frame.Length - 1] || body[0] != 1) return;

            var reply = new StringBuilder("01");
            lock (_lock)
            {
                Update();
                int addr = body.Length >= 4 ? (body[2] << 8) | body[3] : -1;
                int value = body.Length >= 6 ? (body[4] << 8) | body[5] : -1;
                if (body[1] == 3 && body.Length == 6 && value >= 1 && addr + value <= _reg.Length)
                {
                    reply.Append("03").Append((2 * value).ToString("X2"));
                    for (int i = 0; i < value; i++) reply.Append(((ushort)_reg[addr + i]).ToString("X4"));
                }
                else if (body[1] == 6 && body.Length == 6 && (addr == 0x0B || addr == 0x0C))
                {
                    _reg[addr] = (short)value;
                    reply.Append(request.Substring(3, 10));
                    Log.Write(Pm + "-" + Name, addr == 0x0B ? $"set point {(short)value / 10.0:0.0}" : (value != 0 ? "run" : "stop"));
                }
                else if (body[1] == 3 || body[1] == 6)
                    reply.Append(((byte)(body[1] | 0x80)).ToString("X2")).Append("02");   // illegal address
                else
                    reply.Append(((byte)(body[1] | 0x80)).ToString("X2")).Append("01");   // illegal function
            }
            var text = reply.ToString();
            Send(":" + text + Lrc(HexToBytes(text)).ToString("X2") + "\r\n");
        }

        /// <summary>"fault N" sets alarm flag N (0-47, the chiller stops), "fault clear" clears all.</summary>
        public override string Fault(string what)
        {
            lock (_lock)
            {
                if (what == "clear") _reg[5] = _reg[6] = _reg[7] = 0;
                else
                {
                    int bit = int.Parse(what);
                    _reg[5 + bit / 16] |= (short)(1 << (bit % 16));
                }
                Update();
                return $"OK alarms={(ushort)_reg[5]:X4} {(ushort)_reg[6]:X4} {(ushort)_reg[7]:X4}";
            }
        }

        public override string Status()
        {
            lock (_lock)
            {
                Update();
                return $"{(Running ? "run" : "stop")} T={_temperature:0.0} SP={_reg[0x0B] / 10.0:0.0} alarms={(ushort)_reg[5]:X4} {(ushort)_reg[6]:X4} {(ushort)_reg[7]:X4}";
            }
        }
    }
}
