// Stand-in for the chamber dry pump on a pty (9600 8N1). It answers whichever protocol the RT
// speaks, chosen by the request:
// - Sky pump ("@00..."): "@00CON_FDP_ON"/"@00CON_FDP_OFF" are acknowledged with "@00FDP_ONOK"/
//   "@00FDP_OFFOK"; "@00READ_RUN_PARA" gets the 40-byte run-parameter frame (fixed-width ASCII
//   values, then raw error/run-status bytes: bit 7 remote, bit 6 dry pump on, bit 5 roots on).
// - Edwards pump: "?P" answers "4" running or "0" stopped; "!P1" start, "!P2" stop, "!C1" take
//   control answer "ERR 0" (or "ERR 5" while faulted); "/" and "!F0" are answered too.
// Replies end in CR LF. The pump reaches speed 1.5 s after the start command.
using System;
using System.Text;

namespace Simulators
{
    class DryPumpSim : PtyDevice
    {
        readonly object _lock = new object();
        bool _commandOn;
        DateTime _changed = DateTime.MinValue;
        byte _fault;                  // Sky error byte 1 bits / Edwards: nonzero refuses start
        DateTime _runSince;

        public DryPumpSim(string pm, string name, string path) : base(pm, name, path) { }

        bool Running => _commandOn && (DateTime.Now - _changed).TotalSeconds >= 1.5;

        void Command(bool on)
        {
            if (on && _fault != 0) return;
            if (on != _commandOn) { _commandOn = on; _changed = DateTime.Now; if (on) _runSince = DateTime.Now; }
        }

        protected override void OnRequest(string request)
        {
            byte[] reply;
            lock (_lock)
            {
                reply = request.StartsWith("@") ? Sky(request) : Edwards(request);
            }
            if (request != "?P" && request != "@00READ_RUN_PARA")
                Log.Write(Pm + "-" + Name, $"[{request}] -> {(reply == null ? "(none)" : Encoding.ASCII.GetString(reply).Trim())}");
            if (reply != null) Send(reply);
        }

        byte[] Sky(string request)
        {
            switch (request)
            {
                case "@00CON_FDP_ON":
                    Command(true);
                    return Encoding.ASCII.GetBytes("@00FDP_ONOK\r\r\n");
                case "@00CON_FDP_OFF":
                    Command(false);
                    return Encoding.ASCII.GetBytes("@00FDP_OFFOK\r\r\n");
                case "@00READ_RUN_PARA":
                    bool run = Running;
                    int hours = run ? (int)(DateTime.Now - _runSince).TotalHours : 0;
                    // FDP current, roots current, FDP temperature, roots temperature, N2 flow,
                    // pressure, run time, all fixed-width ASCII.
                    string values = run ? $"1208045040200050{hours % 100000:D5}" : $"0000025025000000{hours:D5}";
                    var frame = new byte[40];
                    Encoding.ASCII.GetBytes("@00RUN_PARA" + values).CopyTo(frame, 0);
                    frame[32] = _fault;
                    frame[33] = 0;
                    frame[34] = (byte)(0x80 | (run ? 0x70 : 0) | (_fault != 0 ? 0x02 : 0));
                    frame[35] = 0;
                    frame[36] = 0;
                    frame[37] = (byte)'X';
                    frame[38] = (byte)'\r';
                    frame[39] = (byte)'\n';
                    return frame;
            }
            return null;
        }

        byte[] Edwards(string request)
        {
            string text;
            switch (request)
            {
                case "?P": text = Running ? "4" : "0"; break;
                case "!P1": text = _fault != 0 ? "ERR 5" : "ERR 0"; Command(true); break;
                case "!P2": text = "ERR 0"; Command(false); break;
                case "!C1":
                case "!C0":
                case "!F0": text = "ERR 0"; break;
                case "/": text = "SIM DRY PUMP"; break;
                default: text = "ERR 1"; break;
            }
            return Encoding.ASCII.GetBytes(text + "\r\n");
        }

        /// <summary>"fault N" sets error bits N (1-255; the pump stops), "fault clear" clears them.</summary>
        public override string Fault(string what)
        {
            lock (_lock)
            {
                _fault = what == "clear" ? (byte)0 : byte.Parse(what);
                if (_fault == 0x0A || _fault == 0x0D) _fault++;
                if (_fault != 0) Command(false);
                return "OK fault=" + _fault;
            }
        }

        public override string Status()
        {
            lock (_lock) return $"{(Running ? "running" : _commandOn ? "starting" : "stopped")} fault={_fault}";
        }
    }
}
