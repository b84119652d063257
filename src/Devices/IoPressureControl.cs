/*
 * Controls chamber pressure through a throttle valve and watches three pressure gauges, with the
 * valve, the gauges, a process-gas digital input and the config items all taken from one XML node
 * and module config keys in the constructor. Initialize must run before commands arrive: it
 * registers the setpoint handlers under "Module.Name.Operation" keys for both DEVICE and OP, and
 * the OP wrappers forward to the same handlers. Monitor is called repeatedly: it compares the
 * process gauge with TargetPressure through tolerance checkers and posts an alarm log when a
 * gauge's alarm flag triggers. EnableTolerance, SetRecipeTolerance and the setpoint handlers share
 * TargetPressure, the recipe ranges and the ignore timer.
 */
using System;
using System.Xml;
using Torrozo.Core.Common;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.Tolerance;
using Torrozo.Core.Util;
using VirgoRT.Devices.IODevices;
using DeviceData = Torrozo.Core.Common.DeviceData;

namespace VirgoRT.Devices
{
    public class IoPressureControl : BaseDevice, IDevice
    {
        #region Declaration

        #region IoMember

        private bool _enableTolerance;

        /// <summary>
        /// Switching on resets both config checkers with the configured times and both recipe
        /// checkers, so a new monitoring run starts its timing fresh. The log and resets happen
        /// only when the value actually changes; setting the same value again does nothing else.
        /// </summary>
        public bool EnableTolerance
        {
            get => _enableTolerance;
            set
            {
                if (_enableTolerance != value)
                {
                    EV.PostInfoLog(Module, value ? "Start monitor pressure stability" : "Stop monitor pressure stability");
                    if (value)
                    {
                        _alarmChecker.Reset(_scAlarmTime.DoubleValue);
                        _warningChecker.Reset(_scWarningTime.DoubleValue);
                        _recipeWarningChecker.RST = true;
                        _recipeAlarmChecker.RST = true;
                    }
                }
                _enableTolerance = value;
            }
        }

        /// <summary>
        /// Missing config items read as false rather than throwing, so a module without these keys
        /// behaves as if the feature is absent.
        /// </summary>
        public bool IsIndependentControl => _scIsIndependentControl != null ? _scIsIndependentControl.BoolValue : false;
        public bool IsTvInstalled => _scTvInstalled != null ? _scTvInstalled.BoolValue : false;

        public bool IsBoostPumpInstalled => _scIsBoostPumpInstalled != null ? _scIsBoostPumpInstalled.BoolValue : false;

        /// <summary>
        /// True when no diLogicProcessGasFlowing input was parsed, so without that input boost
        /// control is always allowed.
        /// </summary>
        public bool EnableBoostControl => _diLogicProcessGasFlowing == null || _diLogicProcessGasFlowing.Value;

        public readonly IoThrottleValve ThrottleValve;

        public readonly IoPressureMeter PressureGauge;

        public readonly IoPressureMeter ProcessGauge;

        public readonly IoPressureMeter ForelineGauge;
        #endregion

        #region SC

        private readonly SCConfigItem _scAlarmRange;
        private readonly SCConfigItem _scAlarmTime;
        private readonly SCConfigItem _scWarningRange;
        private readonly SCConfigItem _scWarningTime;

        private readonly SCConfigItem _scIsIndependentControl;
        private readonly SCConfigItem _scIsBoostPumpInstalled;
        private readonly SCConfigItem _scTvInstalled;
        #endregion

        #region Member

        private readonly DIAccessor _diLogicProcessGasFlowing;
        private ToleranceChecker _alarmChecker = new ToleranceChecker();
        private ToleranceChecker _warningChecker = new ToleranceChecker();
        private readonly R_TRIG _trigPressureGauge = new R_TRIG();
        private readonly R_TRIG _trigProcessGauge = new R_TRIG();
        private readonly R_TRIG _trigForelineGauge = new R_TRIG();

        public double TargetPressure { get; set; }
        /// <summary>
        /// Event name registered in Initialize.
        /// </summary>
        private string PressureOutOfTolerance = "PressureOutOfTolerance";

      
        /// <summary>
        /// Used in place of the config checkers when a recipe percentage gives a narrower band; see
        /// CheckTolerance.
        /// </summary>
        private ToleranceChecker _recipeAlarmChecker = new ToleranceChecker();
        private ToleranceChecker _recipeWarningChecker = new ToleranceChecker();

        /// <summary>
        /// Recipe tolerances are percentages of TargetPressure, set by SetRecipeTolerance; 0 means
        /// no recipe band.
        /// </summary>
        private float _recipeAlarmRange;
        private float _recipeWarningRange;
        /// <summary>
        /// Delay after SetRecipeTolerance before any tolerance checking, in milliseconds, measured
        /// by _ignoreTimer.
        /// </summary>
        private int _ignoreTimeMS;
        private DeviceTimer _ignoreTimer = new DeviceTimer();
        
        #endregion

        #endregion

        #region Constructor

        public IoPressureControl(string module, XmlElement node, string ioModule = "")
        {
            Module = module;
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");

            // Config keys and sub-devices are looked up by the module prefix, so Module must be
            // set before these lines.
            _diLogicProcessGasFlowing = ParseDiNode("diLogicProcessGasFlowing", node, ioModule);


            _scAlarmRange = SC.GetConfigItem(Module + ".GasFlowPressureAlarmRange");
            _scAlarmTime = SC.GetConfigItem(Module + ".GasFlowPressureAlarmTime");
            _scWarningRange = SC.GetConfigItem(Module + ".GasFlowPressureWarningRange");
            _scWarningTime = SC.GetConfigItem(Module + ".GasFlowPressureWarningTime");

            _scIsIndependentControl = SC.GetConfigItem(Module + ".IsIndependentControl");
            _scIsBoostPumpInstalled = SC.GetConfigItem(Module + ".EnableBoosterPump");
            _scTvInstalled = SC.GetConfigItem(Module + ".EnableThrottleValve");

            ThrottleValve = ParseDeviceNode<IoThrottleValve>(Module, "tv", node);
            PressureGauge = ParseDeviceNode<IoPressureMeter>(Module, "pressureMeter", node);
            ProcessGauge = ParseDeviceNode<IoPressureMeter>(Module, "processMeter", node);
            ForelineGauge = ParseDeviceNode<IoPressureMeter>(Module, "forelineMeter", node);
        }
        #endregion

        #region Interface

        public bool Initialize()
        {
            DEVICE.Register(string.Format("{0}.{1}.{2}", Module, Name, DeviceData.AITPressureControlOperation.SetTVPressure), _setTVPressure);
            DEVICE.Register(string.Format("{0}.{1}.{2}", Module, Name, DeviceData.AITPressureControlOperation.SetTvPosition), _setTVPosition);
            DEVICE.Register(string.Format("{0}.{1}.{2}", Module, Name, DeviceData.AITPressureControlOperation.SetTVMode), _setTVMode);
            DEVICE.Register(string.Format("{0}.{1}.{2}", Module, Name, DeviceData.AITPressureControlOperation.SetChamberPressure), _setChamberPressure);

            OP.Subscribe(string.Format("{0}.{1}.{2}", Module, Name, DeviceData.AITPressureControlOperation.SetChamberPressure), SetChamberPressure);
            OP.Subscribe(string.Format("{0}.{1}.{2}", Module, Name, DeviceData.AITPressureControlOperation.SetTVMode), SetTvMode);
            OP.Subscribe(string.Format("{0}.{1}.{2}", Module, Name, DeviceData.AITPressureControlOperation.SetTVPressure), SetTvPressure);
            OP.Subscribe(string.Format("{0}.{1}.{2}", Module, Name, DeviceData.AITPressureControlOperation.SetTvPosition), SetTvPosition);
            OP.Subscribe(Module + "." + Name + ".SetRecipeTolerance", SetRecipeTolerance);

            // Registers PressureOutOfTolerance as a warning-level system event.
            EV.Subscribe(new EventItem("Event", PressureOutOfTolerance, "Pressure Out Of Tolerance", EventLevel.Warning, EventType.System));
            return true;
        }

        /// <summary>
        /// Switching to position control also makes CheckTolerance skip while the valve is held at
        /// position 100.
        /// </summary>
        public void FullOpenThrottleValve()
        {
            ThrottleValve.PressureMode = DeviceData.PressureCtrlMode.PositionCtrl;
            ThrottleValve.PositionSetpoint = 100f;
        }

        /// <summary>
        /// param[0] must be a string, or the cast throws. Without a throttle valve this reports
        /// success with a reason, but rejects the request while the valve is in position control.
        /// </summary>
        private bool? _setTVPressure(out string reason, int time, object[] param)
        {
            var p = Convert.ToDouble((string)param[0]);

            if (!IsTvInstalled)
            {
                reason = "Throttle valve not config";
                return true;
            }

            if (ThrottleValve.PressureMode == DeviceData.PressureCtrlMode.PositionCtrl)
            {
                reason = "Throttle valve is in position control mode, can not set pressure";
                return false;
            }

            // The cast drops the fraction, e.g. "12.7" becomes 12, and TargetPressure is read back
            // from the valve so it matches the truncated setpoint.
            ThrottleValve.PressureSetpoint = (Int16)p;
            ThrottleValve.PositionSetpoint = 0;
            TargetPressure = ThrottleValve.PressureSetpoint;
            reason = string.Format("TV pressure set to {0} mTorr", p);
            return true;
        }

        /// <summary>
        /// Mirrors _setTVPressure: rejected in pressure control mode, and the pressure setpoint is
        /// cleared so only the position applies. The position is truncated to Int16 the same way.
        /// </summary>
        private bool? _setTVPosition(out string reason, int time, object[] param)
        {
            var p = Convert.ToDouble((string)param[0]);

            if (!IsTvInstalled)
            {
                reason = "Throttle valve not config";
                return true;
            }

            if (ThrottleValve.PressureMode == DeviceData.PressureCtrlMode.PressureCtrl)
            {
                reason = "Throttle valve is in pressure control mode, can not set position";
                return false;
            }

            ThrottleValve.PressureSetpoint = 0;
            ThrottleValve.PositionSetpoint = (Int16)p;

            reason = string.Format("TV position set to {0}", p);
            return true;
        }

        private bool? _setTVMode(out string reason, int time, object[] param)
        {
            reason = string.Empty;

            if (!IsTvInstalled)
            {
                reason = "Throttle valve not config";
                return true;
            }

            // Parsing ignores case, so "positionctrl" is accepted; a name that isn't in
            // PressureCtrlMode makes Enum.Parse throw.
            ThrottleValve.PressureMode = (DeviceData.PressureCtrlMode)Enum.Parse(typeof(DeviceData.PressureCtrlMode), (string)param[0], true);
            reason = string.Format("TV mode set to {0}", ThrottleValve.PressureMode);
            return true;
        }

        /// <summary>
        /// Only TargetPressure changes and the valve is not commanded, so this sets the reference
        /// that CheckTolerance compares the process gauge against.
        /// </summary>
        private bool? _setChamberPressure(out string reason, int time, object[] param)
        {
            var p = Convert.ToDouble((string)param[0]);
            TargetPressure = p;
            reason = string.Format("Chamber pressure set to {0} mTorr", p);

            return true;
        }

        public void Terminate()
        {
        }

        /// <summary>
        /// Tolerance is checked first. Each gauge's alarm flag goes through its own trigger, so a
        /// log is posted when Q reports the trigger rather than on every cycle while the alarm
        /// holds.
        /// </summary>
        public void Monitor()
        {
            CheckTolerance();

            _trigProcessGauge.CLK = ProcessGauge.GaugeAlarm;
            if (_trigProcessGauge.Q)
                EV.PostAlarmLog(Module, "Process pressure gauge Alarm");

            _trigPressureGauge.CLK = PressureGauge.GaugeAlarm;
            if (_trigPressureGauge.Q)
                EV.PostAlarmLog(Module, "Chamber pressure gauge Alarm");

            _trigForelineGauge.CLK = ForelineGauge.GaugeAlarm;
            if (_trigForelineGauge.Q)
                EV.PostAlarmLog(Module, "Foreline pressure gauge Alarm");
        }

        /// <summary>
        /// Does nothing unless EnableTolerance is set, or while an installed valve is in position
        /// control, because TargetPressure then isn't being regulated.
        /// </summary>
        public void CheckTolerance()
        {
            if (!EnableTolerance)
                return;

            if (ThrottleValve != null && IsTvInstalled && ThrottleValve.PressureMode == DeviceData.PressureCtrlMode.PositionCtrl)
                return;

            double alarmRange = _scAlarmRange.DoubleValue;
            double alarmTime = _scAlarmTime.DoubleValue;
            ToleranceChecker alarmChecker = _alarmChecker;
            // The recipe band wins only if it is set and narrower than the config band. For
            // example, with a recipe of 5%, a target of 100 and a config range of 10, the band is
            // 5, i.e. 95 to 105, and the recipe checker is used. With a target of 300 the band
            // would be 15 and the config range of 10 applies. The checker not in use is reset so
            // it starts from zero if the band source switches back. The alarm time always comes
            // from config.
            if (_recipeAlarmRange > 0 && _recipeAlarmRange / 100.0 * TargetPressure < _scAlarmRange.DoubleValue)
            {
                alarmRange = _recipeAlarmRange / 100.0 * TargetPressure;
                alarmChecker = _recipeAlarmChecker;
                _alarmChecker.RST = true;
            }
            else
            {
                _recipeAlarmChecker.RST = true;
            }
            // Checking waits until the ignore time after SetRecipeTolerance has passed. The
            // checker selection and resets above still run on every call.
            if (_ignoreTimer.GetElapseTime() > _ignoreTimeMS)
            {
                // Math.Abs keeps the band symmetric even if a range is configured negative.
                alarmChecker.Monitor(ProcessGauge.Value, TargetPressure  - Math.Abs(alarmRange), TargetPressure  + Math.Abs(alarmRange), alarmTime);

                if (alarmChecker.Trig)
                {
                    EV.PostAlarmLog(Module,
                        string.Format(
                            " Pressure={0}, TargetPressure={1}, out of tolerance({2},{3}) in {4:0} seconds",
                            ProcessGauge.Value, TargetPressure, TargetPressure  - Math.Abs(alarmRange),                             TargetPressure  + Math.Abs(alarmRange),
                            alarmTime));
                }
            }
            // Same selection and checking as the alarm path, but with the warning range, time and
            // checkers, and a warning log instead of an alarm log.
            double warningRange = _scWarningRange.DoubleValue;
            double warningTime = _scWarningTime.DoubleValue;
            ToleranceChecker warningChecker = _warningChecker;
            if (_recipeWarningRange > 0 && _recipeWarningRange / 100.0 * TargetPressure < _scWarningRange.DoubleValue)
            {
                warningRange = _recipeWarningRange / 100.0 * TargetPressure;
                warningChecker = _recipeWarningChecker;
                _warningChecker.RST = true;
            }
            else
            {
                _recipeWarningChecker.RST = true;
            }
            if (_ignoreTimer.GetElapseTime() > _ignoreTimeMS)
            {
                warningChecker.Monitor(ProcessGauge.Value, TargetPressure  - Math.Abs(warningRange), TargetPressure  + Math.Abs(warningRange), warningTime);

                if (warningChecker.Trig)
                {
                    EV.PostWarningLog(Module,
                        string.Format(
                            " Pressure={0}, TargetPressure={1}, out of tolerance({2},{3}) in {4:0} seconds",
                            ProcessGauge.Value, TargetPressure, TargetPressure  - Math.Abs(warningRange),                             TargetPressure  + Math.Abs(warningRange),
                            warningTime));
                }
            }
        }

        /// <summary>
        /// Clears all three gauge triggers and all four tolerance checkers. Only the config alarm
        /// checker is also reset with its configured time, and only when that config item exists.
        /// </summary>
        public void Reset()
        {
            _trigProcessGauge.RST = true;
            _trigPressureGauge.RST = true;
            _trigForelineGauge.RST = true;
            if (_scAlarmTime != null)
            {
                _alarmChecker.Reset(_scAlarmTime.DoubleValue);
            }
            _alarmChecker.RST = true;
            _warningChecker.RST = true;
            _recipeWarningChecker.RST = true;
            _recipeAlarmChecker.RST = true;
        }

        #endregion

        #region Private Function

        /// <summary>
        /// These OP wrappers call the DEVICE handlers with time 0 and drop their result, so an OP
        /// caller always gets true and learns of a rejection only through reason.
        /// </summary>
        private bool SetChamberPressure(out string reason, int time, object[] param)
        {
            _setChamberPressure(out reason, 0, param);
            return true;
        }

        private bool SetTvMode(out string reason, int time, object[] param)
        {
            _setTVMode(out reason, 0, param);
            return true;
        }

        private bool SetTvPressure(out string reason, int time, object[] param)
        {
            _setTVPressure(out reason, 0, param);
            return true;
        }

        private bool SetTvPosition(out string reason, int time, object[] param)
        {
            _setTVPosition(out reason, 0, param);
            return true;
        }

        /// <summary>
        /// param[0] is the ignore delay in seconds, e.g. 3 becomes 3000 ms. param[1] is the warning
        /// percentage and param[2] the alarm percentage. The recipe checkers are reset and the
        /// ignore timer restarted, so each new recipe step gets a fresh settling delay.
        /// </summary>
        private bool SetRecipeTolerance(out string reason, int time, object[] param)
        {
            reason = string.Empty;
            _ignoreTimeMS = Convert.ToInt32(param[0])*1000;
            _recipeWarningRange = Convert.ToSingle(param[1]);
            _recipeAlarmRange = Convert.ToSingle(param[2]);
            _recipeAlarmChecker.RST = true;
            _recipeWarningChecker.RST = true;

            _ignoreTimer.Start(0);
            return true;
        }

        #endregion
    }
}
