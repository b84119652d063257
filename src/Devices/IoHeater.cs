/*
 * Reads a heater's thermocouple, coolant and status channels and, when no Controller is attached,
 * writes its temperature setpoint to an analog output. RampTemp adds a temperature-dependent
 * offset, interpolated from a per-heater table in system configuration, before writing.
 * ControlTcFeedback subtracts the same offset, so readings appear on the requested scale. Monitor
 * runs each scan: it raises edge alarms from the broken-TC and deviation inputs, copies the
 * configured limit to the limit output, and checks feedback against warning and alarm bands.
 * Initialize must run before the feedback properties or Monitor are used, because the
 * configuration items they read are assigned only there.
 */
using System;
using System.Xml;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Exceptions;
using Torrozo.Core.Common;
using Torrozo.Core.RT.Tolerance;
using Torrozo.Core.RT.Log;

namespace VirgoRT.Devices
{

    /// <summary>
    /// IO 控制的 Heater, 按照设计只提供读取功能, 如果需要写入设置,请设计 Heater Controller, 确保热电偶控制和监控, 防止超温
    /// </summary>
   public class IoHeater :BaseDevice, IDevice
    {
        #region 成员变量
        /// <summary>
        /// Setpoint as requested, without the table offset. It is published to clients and is the
        /// centre of the deviation bands.
        /// </summary>
        private float _controlTcSetPointView = 0; // for temp 0.6,only view
        /// <summary>
        /// Offset applied by the last RampTemp write. ControlTcFeedback subtracts it from the raw
        /// reading before looking the offset up again.
        /// </summary>
        private float _offset=0;
        private DIAccessor _diPowerOnFeedback;
        private DIAccessor _diControlTcBroken;
        private DIAccessor _diMonitorTcBroken;
        private DIAccessor _diDeviation;
        private DOAccessor _doPowerOn;
        private AIAccessor _aiControlTcFeedback;
        private AIAccessor _aiMonitorTcFeedback;
        private AIAccessor _aiCoolantInletTempFeedback;
        private AIAccessor _aiCoolantOutletTempFeedback;
        private AOAccessor _aoSetPoint;
        private AOAccessor _aoSetPointLimit;

        /// <summary>
        /// Configured limit that SetBySC copies to _aoSetPointLimit.
        /// </summary>
        private SCConfigItem _scSetPointLimit;

        #region 比较异常改这里
        /**********************************************************
         * SCItems
         */
        private SCConfigItem _scEnableToleranceCheck;
        /// <summary>
        /// Assigned in Initialize, not in the constructor, so they stay null until then.
        /// </summary>
        private SCConfigItem _scDeviationAlarmRange;
        private SCConfigItem _scDeviationAlarmTime;
        private SCConfigItem _scDeviationWarningRange;
        private SCConfigItem _scDeviationWarningTime;
        private SCConfigItem _scMonitorTcFeedbackOffset;
        private SCConfigItem _scControlTcFeedbackOffset;
        #endregion

        /// <summary>
        /// Edge triggers, so each broken-TC or deviation input alarms once when it turns on rather
        /// than on every scan.
        /// </summary>
        private readonly R_TRIG _trigMonitorTcBroken = new R_TRIG();
        private readonly R_TRIG _trigControlTcBroken = new R_TRIG();
        private readonly R_TRIG _trigDeviation = new R_TRIG();
        private DeviceTimer _timerAlarm = new DeviceTimer();
        private DeviceTimer _timerWarning = new DeviceTimer();

        private readonly R_TRIG _trigWarning = new R_TRIG();
        private readonly R_TRIG _trigAlarm = new R_TRIG();
        /// <summary>
        /// Warning and alarm checkers. Each keeps its own timing state between Monitor scans, and
        /// Reset clears them.
        /// </summary>
        private ToleranceChecker _checkerWarning = new ToleranceChecker();
        private ToleranceChecker _checkerAlarm = new ToleranceChecker();

        /// <summary>
        /// Event name registered in Initialize and notified when the alarm band trips.
        /// </summary>
        string HeaterDeviationAlarm = "HeaterDeviationAlarm";
        #endregion

        #region 构造函数
        /// <summary>
        /// Maps channels and the limit item only. Channels absent from the node stay null, and the
        /// properties then report -1, false or 0.
        /// </summary>
        public IoHeater(string module, XmlElement node, string ioModule = "")
        {
            Module = module;
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");
            Unit = node.GetAttribute("unit");

            _diPowerOnFeedback = ParseDiNode("diPowerOnFeedback", node, ioModule);
            _diControlTcBroken = ParseDiNode("diControlTcBroken", node, ioModule);
            _diMonitorTcBroken = ParseDiNode("diMonitorTcBroken", node, ioModule);
            _doPowerOn = ParseDoNode("doPowerOn", node, ioModule);
            _diDeviation = ParseDiNode("diDeviation", node, ioModule);
            _aiControlTcFeedback = ParseAiNode("aiFeedback", node, ioModule);
            _aiMonitorTcFeedback = ParseAiNode("aiMonitor", node, ioModule);
            _aiCoolantInletTempFeedback = ParseAiNode("aiCoolantInletTemp", node, ioModule);
            _aiCoolantOutletTempFeedback = ParseAiNode("aiCoolantOutletTemp", node, ioModule);
            _aoSetPoint = ParseAoNode("aoSetPoint", node, ioModule);
            _aoSetPointLimit = ParseAoNode("aoSetPointLimit", node, ioModule);

            _scSetPointLimit = ParseScNodeEx("scSetPointLimit", node, ioModule);

        }
        #endregion

        #region IDevice 成员

        public IoHeaterController Controller
        {
            get; set;
        }

        /// <summary>
        /// Full scale published to clients and the upper bound in RampTemp; 100 when there is no
        /// limit output.
        /// </summary>
        public double SetPointLimit
        {
            get
            {
                if (_aoSetPointLimit != null)
                    return _GetRealFloat(_aoSetPointLimit);
                return 100d;
            }
        }

        [Subscription("CoolantInletTempFeedback")]
        public float CoolantInletTcFeedback
        {
            get
            {
                // -1 marks an unmapped channel in the published data.
                if (_aiCoolantInletTempFeedback == null) return -1;
                return _GetRealFloat(_aiCoolantInletTempFeedback);
            }
        }

        [Subscription("CoolantOutletTempFeedback")]
        public float CoolantOutletTcFeedback
        {
            get
            {
                if (_aiCoolantOutletTempFeedback == null) return -1;
                return _GetRealFloat(_aiCoolantOutletTempFeedback);
            }
        }

        [Subscription("MonitorTcFeedback")]
        public float MonitorTcFeedback
        {
            get
            {
                if (_aiMonitorTcFeedback == null) return -1;
                // Raw reading plus the configured monitor offset.
                return _GetRealFloat(_aiMonitorTcFeedback) + (float)_scMonitorTcFeedbackOffset.DoubleValue;
            }
        }

        [Subscription("ControlTcFeedback")]
        public float ControlTcFeedback
        {
            get
            {
                // ForelineHeater gets only the configured offset; dividing by 1.0f leaves the
                // value unchanged.
                if (Name == "ForelineHeater")
                {
                    if (_aiControlTcFeedback == null) return -1;
                    return _GetRealFloat(_aiControlTcFeedback)/1.0f + (float)_scControlTcFeedbackOffset.DoubleValue;
                }
                else
                {
                    if (_aiControlTcFeedback == null) return -1;

                    float temFeedback = _GetRealFloat(_aiControlTcFeedback); 
                    
                    // Example: with table point 1 at temperature 100 and value 5, RampTemp(60)
                    // interpolates 5/100*60 = 3, stores _offset 3 and writes 63. A raw reading of
                    // 63 gives 63 - 3 = 60 for the lookup, which yields offset 3 again, so 60 is
                    // reported before the configured offset is added.
                    return temFeedback - GetHeaterOffsetSetting(temFeedback - _offset) + (float)_scControlTcFeedbackOffset.DoubleValue;
                }
            }
        }

        [Subscription("ControlTcSetPoint")]
        public float ControlTcSetPoint
        {
            get
            {
                // Prefers the analog output, then the Controller. The analog value read back
                // includes the table offset.
                if (_aoSetPoint != null) return _GetRealFloat(_aoSetPoint);
                else if (Controller != null) return Controller.GetSetPoint();
                else return 0;
            }
            private set
            {
                if (_aoSetPoint != null)
                {
                    _SetRealFloat(_aoSetPoint, value);
                }
            }
        }

        [Subscription("IsMonitorTcBroken")]
        public bool IsMonitorTcBroken
        {
            get
            {
                if (_diMonitorTcBroken != null) return _diMonitorTcBroken.Value;
                return false;
            }
        }

        [Subscription("IsTcDeviation")]
        public bool IsTcDeviation
        {
            get
            {
                if (_diDeviation != null) return _diDeviation.Value;
                return false;
            }
        }

        [Subscription("IsControlTcBroken")]
        public bool IsControlTcBroken
        {
            get
            {
                if (_diControlTcBroken != null) return _diControlTcBroken.Value;
                return false;
            }
        }

        [Subscription("IsPowerOnFeedback")]
        public bool IsPowerOnFeedback
        {
            get
            {
                // Checks the Controller first, then the feedback input, and falls back to the
                // command output.
                if (Controller != null)
                {
                    return Controller.GetIsOn();
                }
                else if (_diPowerOnFeedback != null) return _diPowerOnFeedback.Value;
                else if (_doPowerOn != null) return _doPowerOn.Value;
                return false;
            }
        }

        [Subscription("ControlTcSetPointView")]
        public float ControlTcSetPointView
        { get { return _controlTcSetPointView; } }

        [Subscription("IsPowerOnSetPoint")]
        public bool IsPowerOnSetPoint
        {
            get
            {
                if (_doPowerOn != null) return _doPowerOn.Value;
                return false;
            }
        }

        public string Unit
        {
            get; set;
        }

        public bool Initialize()
        {
            // Publishes the requested setpoint view, not the offset analog value, next to the
            // offset-corrected feedback.
            DATA.Subscribe(Module + "." + Name + ".DeviceData", () =>
            {
                var data = new AITHeaterData
                {
                    Module = Module,
                    DeviceName = Name,
                    DeviceSchematicId = base.DeviceID,
                    DisplayName = base.Display,
                    FeedBack = ControlTcFeedback,
                    MonitorTcFeedBack = MonitorTcFeedback,
                    CoolantInletTcFeedback = CoolantInletTcFeedback,
                    CoolantOutletTcFeedback = CoolantOutletTcFeedback,
                    Scale = SetPointLimit,
                    SetPoint = ControlTcSetPointView,
                    IsPowerOn = IsPowerOnFeedback,
                    IsPowerOnSetPoint = IsPowerOnSetPoint,
                    IsControlTcBroken = IsControlTcBroken,
                    IsMonitorTcBroken = IsMonitorTcBroken,
                    Unit = this.Unit,
                    IsTcDeviation = IsTcDeviation
                };
                return data;
            }, SubscriptionAttribute.FLAG.IgnoreSaveDB);
            DATA.Subscribe(Module + "." + Name + ".Temperature", () => ControlTcFeedback, SubscriptionAttribute.FLAG.IgnoreSaveDB);

            // Parameters arrive as strings. Convert.ToBoolean accepts True or False in any letter
            // case and throws on other text.
            OP.Subscribe(Module + "." + Name + ".SetPowerOnOff", (string functionName, object[] param) =>
            {
                bool on = Convert.ToBoolean((string)param[0]);
                return TurnOnOff(on);
            });

            OP.Subscribe(Module + "." + Name + ".Ramp", (string functionName, object[] param) =>
            {
                float setpoint = (float)Convert.ToDouble((string)param[0]);
                if (!RampTemp(setpoint)) return false;
                return true;
            });

            // Copies the configured limit once here; Monitor repeats this every scan, so
            // configuration changes take effect.
            SetBySC(_aoSetPointLimit, _scSetPointLimit);

            #region SChange
            /**********************************************************
             * SC Setting
             */
            _scEnableToleranceCheck = SC.GetConfigItem(Module + "." + Name + ".HeaterEnableTolerance");
            _scDeviationAlarmRange = SC.GetConfigItem(Module + "." + Name + ".HeaterAlarmRange");
            _scDeviationAlarmTime = SC.GetConfigItem(Module + "." + Name + ".HeaterAlarmTime");
            _scDeviationWarningRange = SC.GetConfigItem(Module + "." + Name + ".HeaterWarningRange");
            _scDeviationWarningTime = SC.GetConfigItem(Module + "." + Name + ".HeaterWarningTime");
            _scMonitorTcFeedbackOffset = SC.GetConfigItem(Module + "." + Name + ".MonitorTcFeedbackOffset");
            _scControlTcFeedbackOffset = SC.GetConfigItem(Module + "." + Name + ".ControlTcFeedbackOffset");
            // Registers HeaterDeviationAlarm as a sound-once alarm event so that EV.Notify in
            // CheckDeviation can raise it.
            EV.Subscribe(new EventItem("Event", HeaterDeviationAlarm, "Heater Deviation Out of Tolerance", EventLevel.Alarm, EventType.SoundOnce));
            #endregion
            return true;
        }

        public bool TurnOnOff(bool on)
        {
            // With a Controller, the request is handed over and reported as successful.
            if (Controller != null)
            {
                Controller.SetPowerOnOff(on);
                return true;
            }
            else
            {
                // Preset message used when there is no power output; SetValue overwrites it with
                // its own reason.
                string reason = Name + " has no power output";
                if (_doPowerOn == null || !_doPowerOn.SetValue(on, out reason))
                {
                    EV.PostWarningLog(Module, reason);
                    return false;
                }
                EV.PostInfoLog(Module, "Set Heater " + Name + " Power " + (on ? "ON" : "OFF"));
            }
            return true;
        }

        /// <summary>
        /// 设置目标温度,此处 RampTemp 中的ramp 并不是Ramp 的方式,只是一次性的设置
        /// heater 的 Ramp 主要在RecipeController中控制
        /// </summary>
        /// <param name="setpoint"></param>
        /// <returns></returns>
        public bool RampTemp(float setpoint)
        {
            // Out-of-range values raise an alarm and change nothing. Example: with limit 100, both
            // 120 and -5 are refused.
            if (setpoint > SetPointLimit || setpoint < 0)
            {
                EV.PostAlarmLog(Module,string.Format("{0} 温度设定 {1} 无效, 正确范围是 (0, {2})",
                    Name, setpoint, this.SetPointLimit));
                return false;
            }
            else if (setpoint == 0)
            {
                // Zero is accepted but writes nothing, leaving the previous view, offset and
                // output in place.
                EV.PostInfoLog(Module, string.Format("{0} setpoint = {1}, ignore temperature control", Name,setpoint));
                return true;
            }
            else if (Controller != null)
            {
                // A Controller takes the whole request; no offset is applied and the view is not
                // updated.
                return Controller.Ramp(setpoint);
            }

            // The offset is computed from the requested value, so the analog output receives the
            // setpoint plus the offset.
            _offset = GetHeaterOffsetSetting(setpoint);
            _controlTcSetPointView = setpoint;
            if (Name == "ForelineHeater")
                ControlTcSetPoint = setpoint;
            else
                ControlTcSetPoint = setpoint + _offset;
            
            EV.PostInfoLog(Module, string.Format("设定 {0} 温度到 {1}", Display, setpoint));   
            return true;
        }


        /// <summary>
        /// Zeroes the analog output directly, bypassing the offset, the event log and the
        /// Controller; the setpoint view keeps its last value.
        /// </summary>
        public void Stop()
        {
            if (_aoSetPoint != null)
            {
                _aoSetPoint.Value = 0;
            }
        }

        public void Terminate()
        {
        }
        #endregion

        #region IDevice 成员
        /// <summary>
        /// Each scan raises edge alarms for the three status inputs, refreshes the limit, then
        /// checks deviation. An exception is written to the log instead of leaving the method.
        /// </summary>
        public void Monitor()
        {
           
            try
            {
                _trigControlTcBroken.CLK = IsControlTcBroken;
                if (_trigControlTcBroken.Q)
                {
                    EV.PostAlarmLog(Module, Display + ", Found control TC broken");
                }
                _trigMonitorTcBroken.CLK = IsMonitorTcBroken;
                if (_trigMonitorTcBroken.Q)
                {
                    EV.PostAlarmLog(Module, Display + ", Found monitor TC broken");
                }
                _trigDeviation.CLK = IsTcDeviation;
                if (_trigDeviation.Q)
                {
                    EV.PostAlarmLog(Module, Display + ", Found TC Deviation out of range");
                }
                SetBySC(_aoSetPointLimit, _scSetPointLimit);
                CheckDeviation();
            }
            catch (Exception ex)
            {
                LOG.Write(ex);
            }

        }

        /// <summary>
        /// Skips the check while tolerance checking is disabled in configuration, or while the
        /// Controller or power feedback reports the heater off.
        /// </summary>
        private void CheckDeviation()
        {
            /**********************************************************
             * 用于检查 Heater SetPoint 和 Feedback 是否在误差范围内.
             */
            if (!_scEnableToleranceCheck.BoolValue)
                return;
            if (Controller != null && !Controller.GetIsOn())
            {
                return;
            }
            else if (!IsPowerOnFeedback)
            {
                return;
            }

            // The band is the requested setpoint plus or minus the range; the feedback has the
            // table offset removed, so the offset analog setpoint is not used here.
            _checkerWarning.Monitor(
                ControlTcFeedback, 
                (ControlTcSetPointView - Math.Abs(_scDeviationWarningRange.IntValue)), 
                (ControlTcSetPointView + Math.Abs(_scDeviationWarningRange.IntValue)),
                _scDeviationWarningTime.IntValue);
            // Example: view 60, warning range 5 and time 10 give a band of 55 to 65. The range is
            // taken as an absolute value, so a setting of -5 gives the same band.
            if (_checkerWarning.Trig)
            {
                EV.PostWarningLog(Module,string.Format("{0} temperature feedback deviation than {1} from setpoint for {2} seconds",
                          this.Name, Math.Abs(_scDeviationWarningRange.IntValue), _scDeviationWarningTime.IntValue));
            }

            _checkerAlarm.Monitor(
                ControlTcFeedback, 
                (ControlTcSetPointView - Math.Abs(_scDeviationAlarmRange.IntValue)), 
                (ControlTcSetPointView + Math.Abs(_scDeviationAlarmRange.IntValue)),
                _scDeviationAlarmTime.IntValue);
            // The alarm tier also raises HeaterDeviationAlarm, on top of the log entry.
            if (_checkerAlarm.Trig)
            {
                EV.PostAlarmLog(Module,string.Format("{0} temperature feedback deviation than {1} from setpoint for {2} seconds",
                          this.Name, Math.Abs(_scDeviationAlarmRange.IntValue), _scDeviationAlarmTime.IntValue));

                // 通知 Fault Handler 系统 加热器 超出量程
                EV.Notify(this.HeaterDeviationAlarm);
            }
        }


        /// <summary>
        /// Re-arms the edge triggers and tolerance checkers so that conditions still present can
        /// alarm again.
        /// </summary>
        public void Reset()
        {
            this._trigControlTcBroken.RST = true;
            this._trigMonitorTcBroken.RST = true;
            this._trigDeviation.RST = true;

            this._checkerWarning.RST = true;
            this._checkerAlarm.RST = true;
        }

        /// <summary>
        /// Writes the item's IntValue to the output; does nothing when either the output or the
        /// item is missing.
        /// </summary>
        private void SetBySC(AOAccessor acc, SCConfigItem scItem)
        {
            if (scItem != null && acc != null)
            {
                _SetRealFloat(acc, scItem.IntValue);
            }
        }
        #endregion

        /// <summary>
        /// Piecewise-linear lookup of a per-heater offset. Index 0 is never read from configuration
        /// and stays at temperature 0, value 0. Points 1 to 9 are read in order, and the first
        /// point whose temperature is above val sets the segment. The table is read from
        /// configuration on every call, so edits apply at once.
        /// </summary>
        private float GetHeaterOffsetSetting(double val)
        {
            // The bias RF and chiller settings switch the offset off entirely.
            if (SC.GetValue<bool>(Module + ".BiasRf.EnableBiasRF"))
            {
                // currently biased RF not support heater offset setting
                return 0f;
            }
            // chiller not need to set offset
            if (SC.GetValue<bool>(Module + ".Chiller.EnableChiller"))
            {
                return 0f;
            }
            var offsetTemperatures = new int[10];
            var offsetValues = new float[10];
            try
            {
                for (int i = 1; i < 10; i++)
                {
                    offsetTemperatures[i] = SC.GetValue<int>(string.Format("{0}.{1}.TempOffsetPoint_{2}", Module, Name, i));
                    offsetValues[i] = (float)SC.GetValue<double>(string.Format("{0}.{1}.OffsetValue_{2}", Module, Name, i));
                    // Points are expected to rise with i; the first point greater than val ends
                    // the search.
                    if (val < offsetTemperatures[i])
                    {
                        // Example: point 1 at (100, 5) and point 2 at (200, 8) with val 150 give
                        // (8-5)/(200-100)*(150-100)+5 = 6.5.
                        return (offsetValues[i] - offsetValues[i - 1]) / (offsetTemperatures[i] - offsetTemperatures[i - 1]) * ((float)val - offsetTemperatures[i - 1]) + offsetValues[i - 1];
                    }
                }
            }
            catch
            {
            }

            // Reached when val is not below any configured point, or after an exception while
            // reading the table.
            return 0f;
        }
    }
}
