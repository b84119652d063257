// Stand-in for the AdTec RF matcher ("match" on the source RF, "BiasMatch" on an AdTec bias RF),
// serial 9600 8N1 over a pty, CR-terminated. "S3" starts the periodic status line (mode and VPP),
// "SP" stops it; "$APRR" reads the capacitor positions ("$APRR" + C1 + C2, 3 hex digits each, in
// tenths of a percent); "$APGR" + C1 + C2 sets them (manual mode); "L" auto, "M" manual, "P<n>"
// selects a preset. In auto mode the capacitors move to the tuned positions while the generator
// of the same chamber is on, and VPP follows its forward power.
using System;
using System.Threading;

namespace Simulators
{
    class AdTecMatchSim : PtyDevice
    {
        readonly object _lock = new object();
        bool _auto = true;
        bool _streaming;
        double _c1 = 50.0, _c2 = 50.0;          // percent
        double _preset1 = 50.0, _preset2 = 50.0;
        int _preset;
        DateTime _last = DateTime.Now;
        readonly Timer _timer;

        public AdTecMatchSim(string pm, string name, string path) : base(pm, name, path)
        {
            _timer = new Timer(_ => { lock (_lock) if (!_streaming) return; SendStatus(); }, null, 500, 500);
        }

        string Generator => Name == "BiasMatch" ? "BiasRf" : "Rf";

        void Update()
        {
            var now = DateTime.Now;
            double step = (now - _last).TotalSeconds * 20;   // 20 %/s
            _last = now;
            if (!_auto) return;
            bool rfOn = PowerOf(Pm, Generator) > 0;
            _c1 = Approach(_c1, rfOn ? 42.5 : _preset1, step);
            _c2 = Approach(_c2, rfOn ? 31.0 : _preset2, step);
        }

        int Vpp()
        {
            // Peak-to-peak voltage of the power into 50 ohm.
            double p = PowerOf(Pm, Generator);
            return Math.Min(0xFFF, (int)(2 * Math.Sqrt(2 * 50 * p)));
        }

        void SendStatus()
        {
            string line;
            lock (_lock)
            {
                Update();
                // "S3", 2 characters, the status byte as 2 hex digits (bit 7 set: manual, so 80 manual
                // and 00 auto), 38 filler characters, VPP in 3 hex digits.
                line = "S3" + "00" + (_auto ? "00" : "80") + new string('0', 38) + Vpp().ToString("X3");
            }
            Send(line + "\r");
        }

        protected override void OnRequest(string request)
        {
            string reply = null;
            lock (_lock)
            {
                Update();
                if (request == "S3") _streaming = true;
                else if (request == "SP") _streaming = false;
                else if (request == "$APRR")
                    reply = "$APRR" + ((int)Math.Round(_c1 * 10)).ToString("X3") + ((int)Math.Round(_c2 * 10)).ToString("X3");
                else if (request.StartsWith("$APGR") && request.Length == 11)
                {
                    _preset1 = Convert.ToInt32(request.Substring(5, 3), 16) / 10.0;
                    _preset2 = Convert.ToInt32(request.Substring(8, 3), 16) / 10.0;
                    if (!_auto) { _c1 = _preset1; _c2 = _preset2; }
                    reply = "$APGR";
                }
                else if (request == "L") _auto = true;
                else if (request == "M") _auto = false;
                else if (request.StartsWith("P") && int.TryParse(request.Substring(1), out var p)) _preset = p;
                else reply = "N";
            }
            if (request != "$APRR") Log.Write(Pm + "-" + Name, $"[{request}] -> {reply ?? "(none)"}");
            if (request == "S3") SendStatus();
            if (reply != null) Send(reply + "\r");
        }

        public override string Fault(string what) => "ERR the match has no faults";

        public override string Status()
        {
            lock (_lock)
            {
                Update();
                return $"{(_auto ? "auto" : "manual")} C1={_c1:0.0} C2={_c2:0.0} VPP={Vpp()} preset={_preset} streaming={_streaming}";
            }
        }
    }
}
