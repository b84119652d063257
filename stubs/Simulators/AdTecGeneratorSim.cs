// Stand-in for the AdTec RF generator (source RF "Rf", or "BiasRf" when the bias is AdTec), serial
// 9600 8N1 over a pty. Requests end in CR: "***" remote (RS232) control, "G" RF on, "S" RF off,
// "dddd W" power set point, "Q" status, "RESET" clears the error; "N" answers a request it refuses.
// The status reply is "CWO00EE sssss fffff rrrrr 00000" + CR CR (control-mode digit, work mode,
// on/off, error code, set point, forward and reflected watts).
using System;
using System.Text.RegularExpressions;

namespace Simulators
{
    class AdTecGeneratorSim : PtyDevice
    {
        readonly object _lock = new object();
        bool _remote;            // RS232 control taken with "***"
        bool _on;
        int _setPoint;
        int _error;              // AdTec error code, 0 = none
        double _forward;
        DateTime _last = DateTime.Now;

        public AdTecGeneratorSim(string pm, string name, string path) : base(pm, name, path)
        {
            lock (Generators) Generators[pm + "-" + name] = this;
        }

        public double Forward { get { lock (_lock) { Update(); return _forward; } } }

        /// <summary>Forward power ramps to the set point in about 0.3 s while on; it drops at once when off.</summary>
        void Update()
        {
            var now = DateTime.Now;
            double dt = (now - _last).TotalSeconds;
            _last = now;
            _forward = _on ? Approach(_forward, _setPoint, Math.Max(_setPoint, 1) * dt / 0.3) : 0;
        }

        protected override void OnRequest(string request)
        {
            string reply = null;
            lock (_lock)
            {
                Update();
                var power = Regex.Match(request, @"^(\d{1,5})\s*W$");
                if (request == "***") _remote = true;
                else if (request == "Q") reply = StatusLine();
                else if (request == "RESET") { _error = 0; _on = false; }
                else if (request == "G")
                {
                    if (!_remote || _error != 0) reply = "N";
                    else _on = true;
                }
                else if (request == "S") _on = false;
                else if (power.Success)
                {
                    if (!_remote) reply = "N";
                    else _setPoint = int.Parse(power.Groups[1].Value);
                }
                else if (request == "MANUAL") _remote = false;
                else reply = "N";
            }
            if (request != "Q") Log.Write(Pm + "-" + Name, $"[{request}] -> {reply ?? "(none)"}");
            if (reply != null) Send(reply + "\r\r");
        }

        string StatusLine()
        {
            int fwd = (int)Math.Round(_forward);
            int refl = _on ? fwd / 100 : 0;
            string rs = Settings.Get("adtecRs232");
            string ctrl = _remote ? rs : rs == "0" ? "1" : "0";
            return $"{ctrl}1{(_on ? 1 : 0)}00{_error:D2} {_setPoint:D5} {fwd:D5} {refl:D5} 00000";
        }

        /// <summary>"fault 3" sets error code 3 (the RF trips off), "fault clear" clears it.</summary>
        public override string Fault(string what)
        {
            lock (_lock)
            {
                _error = what == "clear" ? 0 : int.Parse(what);
                if (_error != 0 && _error != 99) _on = false;
                return "OK error=" + _error;
            }
        }

        public override string Status()
        {
            lock (_lock) { Update(); return StatusLine(); }
        }
    }
}
