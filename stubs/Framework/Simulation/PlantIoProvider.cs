// Stand-in for the PLC and the chamber hardware behind it: an IO provider (named in IoProviderConfig.xml)
// that holds the IO image of every module and moves the inputs the way the plant would answer the outputs.
// - Valve, cylinder (slit door, lift and guide pins) and IO dry pump feedback follow their outputs after a
//   short delay; cylinders start retracted.
// - Each chamber has a small pressure model (mTorr): the pump valves and the throttle valve pump it down while
//   the dry pump runs; fast vent and purge raise it to atmosphere; gas from the MFCs raises it when the process
//   valve and the line valve are open (rate of rise of a 10 L chamber at 25 C); in pressure mode the throttle
//   valve holds the set point. Chamber, process and foreline gauges and the ATM/VAC switches follow it.
// - MFC flow follows its set point, heater temperatures move to their set point while powered, the coolant
//   temperature follows the chiller (whose set point and state only the serial chiller knows, read from DATA),
//   the throttle valve position follows its set point. Interlock, CDA, water-leak, gauge and arm sensors read safe.
// - A serial dry pump is seen through DATA "{Module}.DryPump.IsRunning"; without it, the IO pump (or, with no
//   pump control either, a running pump) is assumed.
// The wiring is the rule table below (IO names without module; a rule whose IO is missing is skipped).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;

namespace MECF.Framework.RT.Core.IoProviders.Simulation
{
    public class PlantIoProvider : IIoProvider
    {
        // Rule kinds:
        //   const    DI value                     input held at a value
        //   follow   DI source delay(s)           input follows a digital output/input after a delay
        //   cylinder DOon DOoff DIon DIoff t(s)   two-output cylinder with end switches, starts retracted, stays put without air
        //   latch    DOset DOreset DI delay(s)    pulse-started/pulse-stopped device (IO dry pump)
        //   lag      AI source tau(s)             float input follows a float output/input (first order)
        //   heater   AI AOsetpoint DOpower tau(s) temperature goes to the set point while powered, else ambient
        //   coolant  AI device tau(s)             follows DATA {M}.{device}.ControlTcFeedback while it IsRunning
        //   above / below DI var limit            switch on a chamber variable (chamber, foreline)
        //   gauge    AI var                       gauge reading (float) of a chamber variable
        private static readonly string[][] Rules =
        {
            new[] { "const", "DI_Generator_Hardware_Interlock", "1" },
            new[] { "const", "DI_N2_Pressure_OK", "1" },
            new[] { "const", "DI_Water_Leak_OK", "1" },
            new[] { "const", "DI_CDA_Pressure_OK", "1" },
            new[] { "const", "DI_Coolant_Inlet_TC_OK", "1" },
            new[] { "const", "DI_Coolant_Outlet_TC_OK", "1" },
            new[] { "const", "DI_Arm_Not_Extend", "1" },
            new[] { "const", "DI_Lid_Open", "0" },
            new[] { "const", "DI_Lid_Closed", "1" },
            new[] { "const", "DI_Chamber_Gauge_Fail", "0" },
            new[] { "const", "DI_Process_Gauge_Fail", "0" },
            new[] { "const", "DI_Foreline_Gauge_Fail", "0" },
            new[] { "const", "DI_Pump_Remote", "1" },
            new[] { "const", "DI_Pump_Alarm", "0" },
            new[] { "const", "DI_Booster_Inv_Alarm", "0" },
            new[] { "const", "DI_Booster_Breaker_On", "1" },
            new[] { "const", "DI_Booster_Power_On", "1" },
            new[] { "const", "DI_MFC1_Offline", "0" }, new[] { "const", "DI_MFC1_Pressure_OK", "1" },
            new[] { "const", "DI_MFC2_Offline", "0" }, new[] { "const", "DI_MFC2_Pressure_OK", "1" },
            new[] { "const", "DI_MFC3_Offline", "0" }, new[] { "const", "DI_MFC3_Pressure_OK", "1" },
            new[] { "const", "DI_MFC4_Offline", "0" }, new[] { "const", "DI_MFC4_Pressure_OK", "1" },
            new[] { "const", "DI_MFC5_Offline", "0" }, new[] { "const", "DI_MFC5_Pressure_OK", "1" },
            new[] { "const", "DI_Heater_Chamber_TC_Broken", "0" },
            new[] { "const", "DI_Heater_Chamber_Monitor_TC_Broken", "0" },
            new[] { "const", "DI_Heater_Chamber_Deviation", "0" },
            new[] { "follow", "DI_Soft_Pump_Valve_Open", "DO_Soft_Pump_Valve", "0.2" },
            new[] { "follow", "DI_Fast_Pump_Valve_Open", "DO_Fast_Pump_Valve", "0.2" },
            new[] { "follow", "DI_Process_Valve_Open", "DO_Process_Valve", "0.2" },
            new[] { "follow", "DI_Fast_Vent_Valve_Open", "DO_Fast_Vent_Valve", "0.2" },
            new[] { "follow", "DI_Purge_Valve_Open", "DO_Purge_Valve", "0.2" },
            new[] { "follow", "DI_MFC1_Valve_Open", "DO_MFC1_Valve", "0.2" },
            new[] { "follow", "DI_MFC2_Valve_Open", "DO_MFC2_Valve", "0.2" },
            new[] { "follow", "DI_MFC3_Valve_Open", "DO_MFC3_Valve", "0.2" },
            new[] { "follow", "DI_MFC4_Valve_Open", "DO_MFC4_Valve", "0.2" },
            new[] { "follow", "DI_MFC5_Valve_Open", "DO_MFC5_Valve", "0.2" },
            new[] { "follow", "DI_Process_Gas_Flowing", "DI_Process_Valve_Open", "0" },
            new[] { "follow", "DI_Heater_Chamber_Power_On", "DO_Heater_Chamber_On", "0.1" },
            new[] { "follow", "DI_Foreline_Heater_Power_On", "DO_Foreline_Heater_On", "0.1" },
            new[] { "follow", "DI_Grid_Heater_Power_On", "DO_Grid_Heater_On", "0.1" },
            new[] { "cylinder", "DO_Slit_Door_Open", "DO_Slit_Door_Close", "DI_Slit_Door_Open", "DI_Slit_Door_Close", "0.5" },
            new[] { "cylinder", "DO_Lift_Pin_Up", "DO_Lift_Pin_Down", "DI_Lift_Pin_Up", "DI_Lift_Pin_Down", "0.5" },
            new[] { "cylinder", "DO_Small_Pin_Up", "DO_Small_Pin_Down", "DI_Small_Pin_Up", "DI_Small_Pin_Down", "0.5" },
            new[] { "cylinder", "DO_Medium_Pin_Up", "DO_Medium_Pin_Down", "DI_Medium_Pin_Up", "DI_Medium_Pin_Down", "0.5" },
            new[] { "latch", "DO_Pump_Run", "DO_Pump_Stop", "DI_Dry_Pump_Running", "1" },
            new[] { "follow", "DI_Booster_Inv_Run", "AO_Booster_Enable", "0.5" },
            new[] { "lag", "AI_MFC1_Flow", "AO_MFC1_Flow", "0.3" },
            new[] { "lag", "AI_MFC2_Flow", "AO_MFC2_Flow", "0.3" },
            new[] { "lag", "AI_MFC3_Flow", "AO_MFC3_Flow", "0.3" },
            new[] { "lag", "AI_MFC4_Flow", "AO_MFC4_Flow", "0.3" },
            new[] { "lag", "AI_MFC5_Flow", "AO_MFC5_Flow", "0.3" },
            new[] { "lag", "AI_Messager", "AO_Messager", "0" },
            new[] { "heater", "AI_Heater_Chamber_Temp", "AO_Heater_Chamber_SetPoint", "DO_Heater_Chamber_On", "2" },
            new[] { "lag", "AI_Heater_Chamber_Monitor_Temp", "AI_Heater_Chamber_Temp", "0.5" },
            new[] { "heater", "AI_Foreline_Heater_Temp", "AO_Foreline_Heater_SetPoint", "DO_Foreline_Heater_On", "2" },
            new[] { "heater", "AI_Grid_Heater_Temp", "AO_Grid_Heater_SetPoint", "DO_Grid_Heater_On", "2" },
            new[] { "coolant", "AI_Coolant_Inlet_Temp", "Chiller", "1" },
            new[] { "lag", "AI_Coolant_Outlet_Temp", "AI_Coolant_Inlet_Temp", "0.5" },
            new[] { "gauge", "AI_Chamber_Pressure", "chamber" },
            new[] { "gauge", "AI_Process_Pressure", "chamber" },
            new[] { "gauge", "AI_Foreline_Pressure", "foreline" },
            new[] { "above", "DI_ATM_Switch", "chamber", "745000" },
            new[] { "below", "DI_VAC_Switch", "chamber", "5000" },
        };

        // IO the chamber pressure model reads and writes.
        private const string SoftPump = "DI_Soft_Pump_Valve_Open", FastPump = "DI_Fast_Pump_Valve_Open",
            ProcessValve = "DI_Process_Valve_Open", FastVent = "DI_Fast_Vent_Valve_Open", Purge = "DI_Purge_Valve_Open",
            TvMode = "AO_TV_Mode", TvPressureSp = "AO_TV_Pressure_SetPoint", TvPositionSp = "AO_TV_Position_SetPoint",
            TvPosition = "AI_TV_Position", PumpRunning = "DI_Dry_Pump_Running", PumpOnControl = "AO_Pump_IOCTRL_Enable";
        private static readonly string[][] GasLines = Enumerable.Range(1, 5)
            .Select(i => new[] { $"DI_MFC{i}_Valve_Open", $"AI_MFC{i}_Flow", $"AO_MFC{i}_Range" }).ToArray();

        private const double Atm = 760000;           // mTorr
        private const double PumpBase = 2;           // ultimate pressure, mTorr
        private const double ForelineBase = 5;
        private const double FastPumpRate = 4;       // 1/s with the throttle valve fully open
        private const double SoftPumpRate = 0.5;
        private const double FastVentRate = 2;       // 1/s towards atmosphere
        private const double PurgeRate = 0.8;
        private const double GasRise = 760000 * 298.15 / (273.15 * 10000) / 60; // mTorr/s per sccm, 10 L at 25 C
        private const double DefaultMfcScale = 500;  // sccm, until the MFC range output is written
        private const double Ambient = 22;           // C

        private class Chamber
        {
            public double Pressure = Atm, Foreline = Atm, TvPos;
            public Func<bool> Soft, Fast, Process, Vent, Purge, PumpOn;
            public Func<short> Mode;
            public Func<float> PressureSp, PositionSp;
            public Action<float> WriteTv;
            public List<Tuple<Func<bool>, Func<float>, Func<short>>> Gas = new List<Tuple<Func<bool>, Func<float>, Func<short>>>();
        }

        private readonly List<Action<double>> _steps = new List<Action<double>>();
        private readonly List<Chamber> _chambers = new List<Chamber>();
        private int _periodMs = 50;
        private Thread _thread;
        private volatile bool _running;
        private double _time;

        public void Initialize(XmlElement node)
        {
            if (node != null && int.TryParse(node.GetAttribute("period"), out int p) && p > 0)
                _periodMs = p;

            var modules = IO.DI.Items.Select(a => a.Name).Concat(IO.DO.Items.Select(a => a.Name))
                .Concat(IO.AI.Items.Select(a => a.Name)).Concat(IO.AO.Items.Select(a => a.Name))
                .Where(n => n.Contains('.')).Select(n => n.Substring(0, n.IndexOf('.'))).Distinct().OrderBy(n => n);
            foreach (var m in modules)
            {
                var chamber = BuildChamber(m);
                foreach (var rule in Rules)
                {
                    try
                    {
                        var step = Compile(m, rule, chamber);
                        if (step != null) _steps.Add(step);
                    }
                    catch (Exception ex)
                    {
                        LOG.Write($"Plant: rule {string.Join(" ", rule)} of {m} skipped: {ex.Message}");
                    }
                }
            }
            Step(0);    // a consistent image before the first read
        }

        public void Start()
        {
            if (_thread != null) return;
            _running = true;
            _thread = new Thread(Run) { IsBackground = true, Name = "PlantIoProvider" };
            _thread.Start();
        }

        public void Terminate()
        {
            _running = false;
            _thread?.Join(1000);
            _thread = null;
        }

        private void Run()
        {
            var last = DateTime.Now;
            while (_running)
            {
                Thread.Sleep(_periodMs);
                var now = DateTime.Now;
                double dt = Math.Min((now - last).TotalSeconds, 1);
                last = now;
                _time += dt;
                Step(dt);
            }
        }

        private void Step(double dt)
        {
            try
            {
                foreach (var c in _chambers) StepChamber(c, dt);
                foreach (var s in _steps) s(dt);
            }
            catch (Exception ex)
            {
                LOG.Write(ex);
            }
        }

        #region rules

        private static string Full(string module, string name) => $"{module}.{name}";

        private static DIAccessor Di(string m, string n) => IO.DI[Full(m, n)] ?? throw new ArgumentException($"no DI {n}");
        private static DOAccessor Do(string m, string n) => IO.DO[Full(m, n)] ?? throw new ArgumentException($"no DO {n}");

        private static Func<bool> Digital(string m, string n)
        {
            if (n.StartsWith("DO_")) { var a = Do(m, n); return () => a.Value; }
            if (n.StartsWith("DI_")) { var a = Di(m, n); return () => a.Value; }
            var ao = Ao(m, n); return () => ao.Value != 0;
        }

        private static AOAccessor Ao(string m, string n) => IO.AO[Full(m, n)] ?? throw new ArgumentException($"no AO {n}");
        private static AIAccessor Ai(string m, string n) => IO.AI[Full(m, n)] ?? throw new ArgumentException($"no AI {n}");

        private static Func<float> Analog(string m, string n)
        {
            if (n.StartsWith("AI_"))
            {
                var a = Ai(m, n);
                return () => BaseDevice._GetRealFloat(a);
            }
            var o = Ao(m, n);
            return () => BaseDevice._GetRealFloat(o);
        }

        private static Func<short> Word(string m, string n)
        {
            var o = Ao(m, n);
            return () => o.Value;
        }

        private static Action<float> WriteAi(string m, string n)
        {
            var a = Ai(m, n);
            return v => BaseDevice.FloatToWords(a.Buffer, a.Index, v);
        }

        private Action<double> Compile(string m, string[] r, Chamber chamber)
        {
            switch (r[0])
            {
                case "const":
                {
                    var di = Di(m, r[1]);
                    bool v = r[2] == "1";
                    return dt => di.Value = v;
                }
                case "follow":
                    return Delayed(Di(m, r[1]), Digital(m, r[2]), double.Parse(r[3]));
                case "latch":
                {
                    var set = Do(m, r[1]);
                    var reset = Do(m, r[2]);
                    bool on = false;
                    return Delayed(Di(m, r[3]), () =>
                    {
                        if (set.Value) on = true;
                        if (reset.Value) on = false;
                        return on;
                    }, double.Parse(r[4]));
                }
                case "cylinder":
                {
                    var doOn = Do(m, r[1]);
                    var doOff = Do(m, r[2]);
                    var diOn = Di(m, r[3]);
                    var diOff = Di(m, r[4]);
                    double travel = double.Parse(r[5]);
                    bool open = false, moving = false;
                    double t = 0;
                    return dt =>
                    {
                        // Air on one side only moves it; a reversal restarts the travel.
                        bool? cmd = doOn.Value && !doOff.Value ? true : doOff.Value && !doOn.Value ? (bool?)false : null;
                        if (cmd.HasValue && cmd.Value != open) { open = cmd.Value; moving = true; t = 0; }
                        if (moving && (t += dt) >= travel) moving = false;
                        diOn.Value = !moving && open;
                        diOff.Value = !moving && !open;
                    };
                }
                case "lag":
                {
                    var src = Analog(m, r[2]);
                    var read = Analog(m, r[1]);
                    var write = WriteAi(m, r[1]);
                    double tau = double.Parse(r[3]);
                    return dt => write(Approach(read(), src(), tau, dt));
                }
                case "heater":
                {
                    var sp = Analog(m, r[2]);
                    var power = Digital(m, r[3]);
                    var read = Analog(m, r[1]);
                    var write = WriteAi(m, r[1]);
                    double tau = double.Parse(r[4]);
                    write((float)Ambient);
                    return dt => write(Approach(read(), power() ? Math.Max(sp(), Ambient) : Ambient, tau, dt));
                }
                case "coolant":
                {
                    var read = Analog(m, r[1]);
                    var write = WriteAi(m, r[1]);
                    string dev = $"{m}.{r[2]}";
                    string isRunning = dev + ".IsRunning", feedback = dev + ".ControlTcFeedback";
                    double tau = double.Parse(r[3]);
                    write((float)Ambient);
                    return dt =>
                    {
                        double target = Ambient;
                        if (DATA.Poll(isRunning) is bool on && on)
                        {
                            object fb = DATA.Poll(feedback);
                            if (fb != null) target = Convert.ToDouble(fb);
                        }
                        write(Approach(read(), target, tau, dt));
                    };
                }
                case "gauge":
                {
                    var write = WriteAi(m, r[1]);
                    Func<double> v = Var(chamber, r[2]);
                    return dt => write((float)v());
                }
                case "above":
                case "below":
                {
                    var di = Di(m, r[1]);
                    Func<double> v = Var(chamber, r[2]);
                    double limit = double.Parse(r[3]);
                    bool above = r[0] == "above";
                    return dt => di.Value = above ? v() > limit : v() < limit;
                }
                default:
                    throw new ArgumentException("unknown rule");
            }
        }

        private static Func<double> Var(Chamber c, string name)
        {
            if (c == null) throw new ArgumentException("no chamber model");
            switch (name)
            {
                case "chamber": return () => c.Pressure;
                case "foreline": return () => c.Foreline;
                default: throw new ArgumentException($"unknown variable {name}");
            }
        }

        private static Action<double> Delayed(DIAccessor di, Func<bool> source, double delay)
        {
            bool target = source();
            double t = delay;
            di.Value = target;
            return dt =>
            {
                bool v = source();
                if (v != target) { target = v; t = 0; }
                else t += dt;
                if (t >= delay) di.Value = target;
            };
        }

        private static float Approach(double value, double target, double tau, double dt)
        {
            if (tau <= 0) return (float)target;
            return (float)(target + (value - target) * Math.Exp(-dt / tau));
        }

        #endregion

        #region chamber pressure model

        private Chamber BuildChamber(string m)
        {
            try
            {
                var c = new Chamber
                {
                    Soft = Digital(m, SoftPump), Fast = Digital(m, FastPump), Process = Digital(m, ProcessValve),
                    Vent = Digital(m, FastVent), Purge = Digital(m, Purge),
                    Mode = Word(m, TvMode), PressureSp = Analog(m, TvPressureSp), PositionSp = Analog(m, TvPositionSp),
                    WriteTv = WriteAi(m, TvPosition),
                };
                var run = IO.DI[Full(m, PumpRunning)];
                var ioCtrl = IO.AO[Full(m, PumpOnControl)];
                string data = $"{m}.DryPump.IsRunning";
                c.PumpOn = () =>
                {
                    if (DATA.Poll(data) is bool b) return b;
                    if (run != null && ioCtrl != null && BaseDevice._GetRealFloat(ioCtrl) > 0.5f) return run.Value;
                    return true;
                };
                foreach (var g in GasLines)
                {
                    var range = Word(m, g[2]);
                    c.Gas.Add(Tuple.Create(Digital(m, g[0]), Analog(m, g[1]), range));
                }
                _chambers.Add(c);
                return c;
            }
            catch (ArgumentException)
            {
                return null;    // a module without chamber IO
            }
        }

        private void StepChamber(Chamber c, double dt)
        {
            bool pump = c.PumpOn();
            double flow = 0;
            if (c.Process())
                foreach (var g in c.Gas)
                    if (g.Item1())
                        flow += Math.Max(0, g.Item2()) / 8000.0 * (g.Item3() > 0 ? g.Item3() : DefaultMfcScale);
            double gas = GasRise * flow;
            double vent = (c.Vent() ? FastVentRate : 0) + (c.Purge() ? PurgeRate : 0);
            double inflow = gas + vent * (Atm - c.Pressure);
            bool fast = pump && c.Fast();
            double soft = pump && c.Soft() ? SoftPumpRate : 0;

            double tvTarget;
            bool regulating = false;
            double sp = c.PressureSp();
            if (c.Mode() == 1)
            {
                // Pressure mode: the valve opens as far as holding the set point needs; it hunts by 1 %.
                double target = sp * (1 + 0.01 * Math.Sin(_time * Math.PI));
                double need = target > PumpBase ? (gas + vent * (Atm - target) - soft * (target - PumpBase)) / ((target - PumpBase) * FastPumpRate) : 1;
                regulating = fast && sp > 0 && need <= 1;
                if (regulating)
                {
                    tvTarget = c.Pressure > target * 1.05 ? 100 : c.Pressure < target * 0.95 ? 0 : 100 * Math.Max(0, need);
                    double next = target + (c.Pressure - target) * Math.Exp(-2 * dt);
                    double maxUp = c.Pressure + inflow * dt;
                    double maxDown = c.Pressure - (FastPumpRate + soft) * (c.Pressure - PumpBase) * dt;
                    c.Pressure = Math.Max(Math.Min(next, maxUp), maxDown);
                }
                else
                    tvTarget = 100;     // set point out of reach: fully open
            }
            else
                tvTarget = Math.Max(0, Math.Min(100, c.PositionSp()));
            c.TvPos = Approach(c.TvPos, tvTarget, 0.3, dt);
            c.WriteTv((float)c.TvPos);

            double rate = soft + (fast ? FastPumpRate * c.TvPos / 100 : 0);
            if (!regulating)
            {
                // dP/dt = gas + vent (Atm - P) - rate (P - base), solved exactly over dt
                double a = gas + vent * Atm + rate * PumpBase, b = vent + rate;
                c.Pressure = b > 1e-9 ? a / b + (c.Pressure - a / b) * Math.Exp(-b * dt) : c.Pressure + gas * dt;
            }
            c.Pressure = Math.Max(0, Math.Min(c.Pressure, Atm * 1.02));

            double fl = pump ? ForelineBase + 0.1 * Math.Max(0, c.Pressure - ForelineBase) * Math.Min(1, rate / FastPumpRate) : Atm;
            c.Foreline = Approach(c.Foreline, fl, pump ? 0.3 : 10, dt);
        }

        #endregion
    }
}
