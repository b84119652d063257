// Stand-in for the missing framework: base classes of the RF generators, RF matches, pumps, chillers
// and the signal tower (namespace MECF.Framework.Common.Device.Bases). They hold the common state,
// publish the device data, and give the recipe tolerance operation "{Module}.{Name}.SetRecipeTolerance"
// [ignoreSeconds, warning%, alarm%] of the RF generators.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MECF.Framework.Common.CommonData;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.Tolerance;
using Torrozo.Core.Util;

namespace MECF.Framework.Common.Device.Bases
{
    /// <summary>
    /// Defines the light and match-preset enums and abstract base devices for RF generators, RF
    /// matches, pumps, chillers, tower lights and the signal tower. RF generators subscribe the
    /// recipe tolerance operation in Initialize; it stores the ignore seconds times 1000 and the
    /// warning and alarm ranges, resets all four tolerance checkers and restarts the ignore timer.
    /// Matches, pumps and chillers publish their DeviceData instead. RfPowerBase caches the parsed
    /// calibration table, parses it again only when the config text changes, and interpolates
    /// linearly between the points, which are sorted; for example, the table "0#0;1000#1030" maps
    /// 500 to 515. The tower builds one light per colour through CreateLight, skips lights that
    /// come back null, and forwards Monitor and Reset to each light; a blinking light toggles its
    /// token every 500 ms.
    /// </summary>
    public enum LightType
    {
        RED,
        YELLOW,
        GREEN,
        WHITE,
        BLUE,
        YELLOW_BLINKING,
        RED_BLINKING,
    }

    public enum RfMatchPresetMode
    {
        None,
        Preset1,
        Preset2,
        Preset3,
    }

    public abstract class RfPowerBase : BaseDevice, IDevice
    {
        protected SCConfigItem _scEnableCalibration;
        protected SCConfigItem _scCalibrationTable;
        protected SCConfigItem _scRFPhysicalMaxPower;
        protected SCConfigItem _scCurrentRFMaxPower;

        protected ToleranceChecker _alarmChecker = new ToleranceChecker();
        protected ToleranceChecker _warningChecker = new ToleranceChecker();
        protected ToleranceChecker _recipeAlarmChecker = new ToleranceChecker();
        protected ToleranceChecker _recipeWarningChecker = new ToleranceChecker();
        protected DeviceTimer _recipeIgnoreTimer = new DeviceTimer();
        protected float _recipeAlarmRange;
        protected float _recipeWarningRange;
        protected int _recipeIgnoreTimeMS;
        private Tuple<string, List<Tuple<float, float>>, List<Tuple<float, float>>> _calibration;

        protected RfPowerBase(string module, string name) : base(module, name, name, "")
        {
        }

        public virtual float ScalePower => 0;
        public virtual bool IsPowerOn { get; set; }
        public virtual bool IsError { get; set; }
        public virtual bool IsMatchOn { get; set; }
        public virtual bool IsMatchError { get; set; }
        public virtual float ForwardPower { get; set; }
        public float ReflectPower { get; set; }
        public float PowerSetPoint { get; set; }
        public float CLoad { get; set; }
        public float CTune { get; set; }
        public float CLoadSet { get; set; }
        public float CTuneSet { get; set; }
        public int VPP { get; set; }
        public EnumRfPowerControlMode ControlMode { get; set; }
        public EnumRfPowerWorkMode WorkMode { get; set; }

        public override bool Initialize()
        {
            OP.Subscribe($"{Module}.{Name}.SetRecipeTolerance", SetRecipeTolerance);
            return true;
        }



        public override void Reset()
        {
            _alarmChecker.RST = true;
            _warningChecker.RST = true;
            _recipeAlarmChecker.RST = true;
            _recipeWarningChecker.RST = true;
        }

        public virtual void SetCommunicationMode(int mode) { }

        public virtual void SetPower(float val)
        {
            PowerSetPoint = val;
        }

        public virtual bool SetPowerOnOff(bool on, out string str)
        {
            str = string.Empty;
            IsPowerOn = on;
            return true;
        }

        /// <summary>A generator without a match has nothing to switch.</summary>
        public virtual bool SetMatchingAutoMode(bool on, out string str)
        {
            str = string.Empty;
            return true;
        }

        public virtual bool SetMatchPosition(double c1, double c2, out string reason)
        {
            reason = string.Empty;
            CLoadSet = (float)c1;
            CTuneSet = (float)c2;
            return true;
        }

        private bool SetRecipeTolerance(out string reason, int time, object[] param)
        {
            reason = string.Empty;
            _recipeIgnoreTimer.Stop();
            _recipeIgnoreTimeMS = Convert.ToInt32(param[0]) * 1000;
            _recipeWarningRange = Convert.ToSingle(param[1]);
            _recipeAlarmRange = Convert.ToSingle(param[2]);
            _alarmChecker.RST = true;
            _warningChecker.RST = true;
            _recipeAlarmChecker.RST = true;
            _recipeWarningChecker.RST = true;
            _recipeIgnoreTimer.Start(0);
            return true;
        }

        /// <summary>
        /// Power calibration through the config table "{Module}.{Name}.CalibrationTable": pairs
        /// "set#actual" separated by ';' (e.g. "0#0;500#520;1000#1030"), interpolated linearly.
        /// toDevice maps a wanted power to the value to send; otherwise a device reading back to the
        /// calibrated power. Without table the value is returned unchanged.
        /// </summary>
        protected float CalibrationData(float value, bool toDevice)
        {
            string text = _scCalibrationTable?.StringValue ?? "";
            var calibration = _calibration;
            if (calibration == null || calibration.Item1 != text)
                _calibration = calibration = ParseCalibrationTable(text);
            var table = toDevice ? calibration.Item2 : calibration.Item3;
            if (table.Count < 2)
                return value;
            int i = 1;
            while (i < table.Count - 1 && value > table[i].Item1) i++;
            var lo = table[i - 1];
            var hi = table[i];
            if (Math.Abs(hi.Item1 - lo.Item1) < 1e-6) return hi.Item2;
            return lo.Item2 + (value - lo.Item1) * (hi.Item2 - lo.Item2) / (hi.Item1 - lo.Item1);
        }

        /// <summary>The table text with its pairs as (set, actual) and as (actual, set), each sorted by the first.</summary>
        private static Tuple<string, List<Tuple<float, float>>, List<Tuple<float, float>>> ParseCalibrationTable(string text)
        {
            var toDevice = new List<Tuple<float, float>>();
            var fromDevice = new List<Tuple<float, float>>();
            foreach (var item in text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var p = item.Split('#');
                if (p.Length == 2 && float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float a)
                    && float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float b))
                {
                    toDevice.Add(Tuple.Create(a, b));
                    fromDevice.Add(Tuple.Create(b, a));
                }
            }
            return Tuple.Create(text, toDevice.OrderBy(t => t.Item1).ToList(), fromDevice.OrderBy(t => t.Item1).ToList());
        }
    }

    public abstract class RfMatchBase : BaseDevice, IDevice
    {
        protected RfMatchBase(string module, string name) : base(module, name, name, "")
        {
        }

        public abstract AITRfMatchData DeviceData { get; }
        public EnumRfMatchTuneMode TuneMode1 { get; set; }
        public EnumRfMatchTuneMode TuneMode2 { get; set; }
        public float TunePosition1 { get; set; }
        public float TunePosition2 { get; set; }

        public override bool Initialize()
        {
            DATA.Subscribe($"{Module}.{Name}.DeviceData", () => DeviceData);
            return true;
        }


        /// <summary>Sends the capacitor positions (device specific).</summary>
        public virtual void SetMatchPosition(float c1, float c2, out string reason)
        {
            reason = string.Empty;
        }

        public void SetMatchPositionC1(float c1, out string reason)
        {
            SetMatchPosition(c1, TunePosition2, out reason);
        }

        public void SetMatchPositionC2(float c2, out string reason)
        {
            SetMatchPosition(TunePosition1, c2, out reason);
        }

        /// <summary>"Auto" tunes both capacitors automatically; any other mode holds them (manual).</summary>
        public void SetMatchMode(string mode, out string reason)
        {
            reason = string.Empty;
            var m = string.Equals(mode, "Auto", StringComparison.OrdinalIgnoreCase) || mode == "0"
                ? EnumRfMatchTuneMode.Auto : EnumRfMatchTuneMode.Man;
            TuneMode1 = m;
            TuneMode2 = m;
        }
    }

    public abstract class PumpBase : BaseDevice, IDevice
    {
        protected PumpBase(string module, string name, string display, string deviceId)
            : base(module, name, display, deviceId)
        {
        }

        public virtual bool IsRunning => false;
        public virtual bool IsError => false;
        public abstract AITPumpData DeviceData { get; }

        public override bool Initialize()
        {
            DATA.Subscribe($"{Module}.{Name}.DeviceData", () => DeviceData);
            return true;
        }

        public virtual void SetPumpOnOff(bool on) { }
    }

    public abstract class ChillerBase : BaseDevice, IDevice
    {
        protected ChillerBase(string module, string name, string display, string deviceId)
            : base(module, name, display, deviceId)
        {
        }

        public virtual bool IsRunning => false;
        public virtual bool IsError => false;
        public abstract AITChillerData DeviceData { get; }

        public override bool Initialize()
        {
            DATA.Subscribe($"{Module}.{Name}.DeviceData", () => DeviceData);
            return true;
        }

        public virtual void SetChillerTemp(float value, float offset) { }
        public virtual void SetChillerOnOff(bool on) { }

        /// <summary>Float value (two words) of the analog input `ioName`; 0 if it is not mapped.</summary>
        protected float GetAiValue(string ioName)
        {
            return _GetRealFloat(IO.AI[ioName]);
        }
    }

    /// <summary>
    /// One light of the tower. Monitor applies the light's state through SetOn/SetOff/SetBlinking
    /// (blinking toggles every 500 ms).
    /// </summary>
    public abstract class SignalLightBase : BaseDevice
    {
        private readonly DeviceTimer _blinkTimer = new DeviceTimer();
        private bool _token;

        protected SignalLightBase(string module, string name) : base(module, name, name, "")
        {
        }

        /// <summary>State the tower asks for.</summary>
        internal TowerLightStatus StateSetPoint { get; set; } = TowerLightStatus.OFF;

        public override void Monitor()
        {
            switch (StateSetPoint)
            {
                case TowerLightStatus.ON:
                    SetOn();
                    break;
                case TowerLightStatus.BLINKING:
                    if (_blinkTimer.IsIdle() || _blinkTimer.IsTimeout())
                    {
                        _token = !_token;
                        _blinkTimer.Start(500);
                    }
                    SetBlinking(_token);
                    break;
                default:
                    SetOff();
                    break;
            }
        }

        protected virtual void SetOn() { }
        protected virtual void SetOff() { }
        protected virtual void SetBlinking(bool token) { }
    }

    /// <summary>
    /// The signal tower: CustomSignalTower creates one light per colour through CreateLight; Monitor
    /// keeps every light at its state; the state of a light is published as DATA
    /// "{Module}.{Name}.{LightType}".
    /// </summary>
    public abstract class SignalTowerBase : BaseDevice, IDevice
    {
        private readonly Dictionary<LightType, SignalLightBase> _lights = new Dictionary<LightType, SignalLightBase>();

        protected SignalTowerBase(string module, string name) : base(module, name, name, "")
        {
        }

        protected void CustomSignalTower()
        {
            foreach (var type in new[] { LightType.RED, LightType.YELLOW, LightType.GREEN, LightType.WHITE, LightType.BLUE })
            {
                if (_lights.ContainsKey(type)) continue;
                var light = CreateLight(type);
                if (light == null) continue;
                _lights[type] = light;
                DATA.Subscribe($"{Module}.{Name}.{type}", () => light.StateSetPoint.ToString());
            }
        }

        public abstract SignalLightBase CreateLight(LightType type);

        public override void Monitor()
        {
            foreach (var l in _lights.Values)
                l.Monitor();
        }


        public override void Reset()
        {
            foreach (var l in _lights.Values)
                l.Reset();
        }
    }
}
