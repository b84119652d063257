/*
 * Drives one mass flow controller through IO. The flow setpoint is written as a float split across
 * two analog-output words, and the flow is read back the same way from two analog-input words;
 * both are scaled by a configured full-scale value. Initialize publishes a data snapshot and
 * registers the ramp and recipe-tolerance operations. Those operations only store a ramp target,
 * and the periodic Monitor call does the actual writing, moving the setpoint linearly toward that
 * target. Monitor also checks flow against configured or recipe tolerance bands and raises offline
 * and pressure alarms on edges. Reset rearms all triggers and checkers.
 */
using System;
using System.Xml;
using System.Diagnostics;
using VirgoCommon;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.ASM;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using MECF.Framework.RT.ModuleLibrary;
using MECF.Framework.RT.Core;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.Alarm;
using Torrozo.Core.RT.Tolerance;

namespace VirgoRT.Devices.IODevices
{
    public class IoMfc : MfcBase
    {
        /// <summary>
        /// Ramp state set by Ramp and consumed by Ramping on each Monitor pass: the target here,
        /// plus the start value, duration and timer below.
        /// </summary>
        private double rampTarget;
        private DeviceTimer rampTimer = new DeviceTimer();
        private double rampInitValue;
        private int rampTime;
        /// <summary>
        /// Latched true when the offline input rises; only Reset clears it.
        /// </summary>
        private bool _bMfcAlarm = false;

        private AIAccessor _aiFlow;
        private AOAccessor _aoFlow;
        private AOAccessor _aoRange;
        private DIAccessor _diOffline;
        private DIAccessor _diPressureAlarm;
        private SCConfigItem _scGasName;
        private SCConfigItem _scEnable;
        private SCConfigItem _scN2Scale;
        private SCConfigItem _scScaleFactor;
        private SCConfigItem _scAlarmRange;
        private SCConfigItem _scEnableAlarm;
        private SCConfigItem _scAlarmTime;
        private SCConfigItem _scDefaultSetPoint;
        private SCConfigItem _scRegulationFactor;
        private SCConfigItem _scWarningRange;
        private SCConfigItem _scWarningTime;
        private string _uniqueName;

        public string Unit { get; set; }

        /// <summary>
        /// 最大流量
        /// </summary>
        [Subscription("Scale")]
        public override double Scale
        {
            // Full scale is the N2 scale times the scale factor, e.g. 100 × 1.5 = 150. It is 0
            // while either config item is missing, which also makes SetPoint and FeedBack read 0.
            get
            {
                if (_scN2Scale == null || _scScaleFactor == null)
                    return 0;
                return _scN2Scale.IntValue * _scScaleFactor.DoubleValue;
            }
        }

        /// <summary>
        /// 设置值
        /// </summary>
        [Subscription("SetPoint")]
        public override double SetPoint
        {
            get
            {
                // Reads back what was last written to the output words, so ramps start from, and
                // StopRamp holds, the value actually on the output. The float is rebuilt from the
                // first two bytes of Buffer[Index] followed by the first two of Buffer[Index+1],
                // then mapped by × Scale / 8000: with Scale 200, a raw 4000 reads as 100.
                if (_aoFlow != null)
                {
                    byte[] data1 = BitConverter.GetBytes(_aoFlow.Buffer[_aoFlow.Index]);
                    byte[] data2 = BitConverter.GetBytes(_aoFlow.Buffer[_aoFlow.Index + 1]);
                    float rawValue = BitConverter.ToSingle(new byte[4] { data1[0], data1[1], data2[0], data2[1] }, 0);
                    return rawValue * Scale / 8000;
                }
                return 0;
            }
            set
            {
                // Inverse of the getter: 100 with Scale 200 becomes raw 4000. Its four float bytes
                // are stored as two 16-bit words, bytes 0–1 at Index and bytes 2–3 at Index+1.
                if (_aoFlow != null)
                {
                    byte[] data = BitConverter.GetBytes((float)(value * 8000 / Scale));
                    _aoFlow.Buffer[_aoFlow.Index] = BitConverter.ToInt16(data, 0);
                    _aoFlow.Buffer[_aoFlow.Index + 1] = BitConverter.ToInt16(data, 2);
                }
            }
        }

        [Subscription("DefaultSetPoint")]
        public double DefaultSetPoint
        {
            get
            {
                // Target used by Terminate and by Ramp(time); read from config as an integer.
                if (_scDefaultSetPoint != null)
                    return _scDefaultSetPoint.IntValue;
                return 0;
            }
        }

        /// <summary>
        /// 反馈值
        /// </summary>
        [Subscription("FeedBack")]
        public override double FeedBack
        {
            get
            {
                if (_aiFlow != null)
                {
                    byte[] data1 = BitConverter.GetBytes(_aiFlow.Buffer[_aiFlow.Index]);
                    byte[] data2 = BitConverter.GetBytes(_aiFlow.Buffer[_aiFlow.Index + 1]);
                    float rawValue = BitConverter.ToSingle(new byte[4] { data1[0], data1[1], data2[0], data2[1] }, 0);
                    // Same float decoding and scaling as SetPoint, then divided by
                    // FlowRegulationFactor when it is above 0. Raw 4000, Scale 200 and factor 2
                    // give 50; a missing or non-positive factor leaves 100.
                    return _scRegulationFactor != null && _scRegulationFactor.IntValue > 0 ? rawValue * Scale / 8000 / _scRegulationFactor.IntValue : rawValue * Scale / 8000;
                }
                return 0;
            }
        }

        /// <summary>
        /// 流量是否在范围内
        /// </summary>
        [Subscription("IsOutOfTolerance")]
        public override bool IsOutOfTolerance
        {
            // Only the two alarm checkers count; the warning checkers never make this true.
            get { return _alarmChecker.Result || _recipeAlarmChecker.Result; }
        }

        [Subscription("IsEnableAlarm")]
        public bool EnableAlarm
        {
            get
            {
                if (_scEnableAlarm != null)
                    return _scEnableAlarm.BoolValue;
                return false;
            }
        }

        /// <summary>
        /// 流量容差范围
        /// </summary>
        [Subscription("AlarmRange")]
        public double AlarmRange
        {
            get
            {
                if (_scAlarmRange != null)
                    return _scAlarmRange.IntValue;
                return 0;
            }
        }

        /// <summary>
        /// 流量容差时间
        /// </summary>
        [Subscription("AlarmTime")]
        public double AlarmTime
        {
            get
            {
                if (_scAlarmTime != null)
                    return _scAlarmTime.IntValue;
                return 0;
            }
        }

        public double WarningRange
        {
            get
            {
                if (_scWarningRange != null)
                    return _scWarningRange.IntValue;
                return 0;
            }
        }

        public double WarningTime
        {
            get
            {
                if (_scWarningTime != null)
                    return _scWarningTime.IntValue;
                return 0;
            }
        }

        /// <summary>
        /// 流量压力报警
        /// </summary>
        [Subscription("PressureAlarm")]
        public bool PressureAlarm
        {
            get
            {
                // Reads true, meaning no alarm, when the input is missing; Monitor alarms when
                // this value falls to false.
                return _diPressureAlarm != null ? _diPressureAlarm.Value : true;
            }
        }

        [Subscription("MfcAlarm")]
        public bool MfcAlarm
        {
            get { return _bMfcAlarm; }
        }

        /// <summary>
        /// 配置使能
        /// </summary>
        [Subscription("IsEnable")]
        public bool Enable
        {
            get
            {
                if (_scEnable != null)
                    return _scEnable.BoolValue;
                return false;
            }
        }

        /// <summary>
        /// 连接状态
        /// </summary>
        [Subscription("IsOffline")]
        public bool IsOffline
        {
            get
            {
                if (_diOffline != null)
                    return _diOffline.Value;
                return false;
            }
        }

        public override string DisplayName
        {
            get
            {
                if (_scGasName != null)
                    return _scGasName.StringValue;
                return Display;
            }
        }

        private R_TRIG _trigOffline = new R_TRIG();
        private R_TRIG _trigPressureAlarm = new R_TRIG();
        private ToleranceChecker _alarmChecker = new ToleranceChecker();
        private ToleranceChecker _warningChecker = new ToleranceChecker();
        private string GasFlowOutOfTolerance = "GasFlowOutOfTolerance";
        /// <summary>
        /// IO points come from child entries of the XML node, and settings come from config keys
        /// named Module.Name.Key. Any of them may resolve to null, and the getters above then fall
        /// back to 0 or false. The gas name, when configured, replaces the display text.
        /// </summary>
        public IoMfc(string module, XmlElement node, string ioModule = "")
        {
            Unit = node.GetAttribute("unit");
            Module = module;
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");

            _aoRange = ParseAoNode("aoRange", node, ioModule);
            _diOffline = ParseDiNode("diOffline", node, ioModule);
            _aiFlow = ParseAiNode("aiFlow", node, ioModule);
            _aoFlow = ParseAoNode("aoFlow", node, ioModule);
            _diPressureAlarm = ParseDiNode("diPressureAlarm", node, ioModule);

            _scGasName = SC.GetConfigItem(Module + "." + Name + ".GasName");
            _scEnable = SC.GetConfigItem(Module + "." + Name + ".Enable");
            _scN2Scale = SC.GetConfigItem(Module + "." + Name + ".MfcN2Scale");
            _scScaleFactor = SC.GetConfigItem(Module + "." + Name + ".MfcScaleFactor");
            _scAlarmRange = SC.GetConfigItem(Module + "." + Name + ".MfcAlarmRange");
            _scEnableAlarm = SC.GetConfigItem(Module + "." + Name + ".MfcEnableAlarm");
            _scAlarmTime = SC.GetConfigItem(Module + "." + Name + ".MfcAlarmTime");
            _scDefaultSetPoint = SC.GetConfigItem(Module + "." + Name + ".DefaultSetPoint");
            _scRegulationFactor = SC.GetConfigItem(Module + "." + Name + ".FlowRegulationFactor");
            _scWarningRange = SC.GetConfigItem(Module + "." + Name + ".MfcWarningRange");
            _scWarningTime = SC.GetConfigItem(Module + "." + Name + ".MfcWarningTime");

            _uniqueName = Module + "." + Name;

            if (_scGasName != null)
                Display = _scGasName.StringValue;

            Debug.Assert(!string.IsNullOrWhiteSpace(_scGasName.StringValue));
            Debug.Assert(_scN2Scale != null);
            Debug.Assert(_aoFlow != null);
            Debug.Assert(_aiFlow != null);
        }

        public override bool Initialize()
        {
            // Registers the out-of-tolerance alarm event that CheckTolerance notifies.
            EV.Subscribe(new EventItem("Event", GasFlowOutOfTolerance, "Gas Flow Out Of Tolerance", EventLevel.Alarm, EventType.EQ));

            DATA.Subscribe(Module + "." + Name, () =>
            {
                AITMfcData data = new AITMfcData
                {
                    Type = "MFC",
                    UniqueName = _uniqueName,
                    DeviceName = Name,
                    DeviceSchematicId = this.DeviceID,
                    DisplayName = DisplayName,
                    FeedBack = FeedBack,
                    SetPoint = SetPoint,
                    Scale = Scale,
                    IsOffline = this.IsOffline,
                };
                return data;
            }, SubscriptionAttribute.FLAG.IgnoreSaveDB);

            // Operator ramp: the requested value is clamped to 0..Scale and applied with time 0,
            // so the next Monitor pass jumps straight to it.
            OP.Subscribe(Module + "." + Name + ".Ramp", (string name, object[] args) =>
            {
                double val = (double)args[0];
                val = Math.Min(val, Scale);
                val = Math.Max(val, 0);
                Ramp(val, 0);
                EV.PostInfoLog(Module, string.Format("Ramp to {0}{1}", val, Unit));
                return true;
            });

            // Device ramps take the target as a string plus a ramp time. The plain Module.Name
            // registration below behaves the same way.
            DEVICE.Register(Module + "." + Name + ".Ramp", (out string reason, int time, object[] param) =>
            {
                double val = Convert.ToDouble((string)param[0]);
                val = Math.Min(val, Scale);
                val = Math.Max(val, 0);
                Ramp(val, time);
                reason = string.Format("{0} ramp to {1}{2}", Display, val, Unit);
                return true;
            });

            DEVICE.Register(Module + "." + Name, (out string reason, int time, object[] param) =>
            {
                double val = Convert.ToDouble((string)param[0]);
                val = Math.Min(val, Scale);
                val = Math.Max(val, 0);
                Ramp(val, time);

                reason = string.Format("{0} ramp to {1}{2}", Display, val, Unit);
                return true;
            });

            // Recipe tolerance percentages and ignore time arrive through this operation and are
            // stored by SetRecipeTolerance.
            OP.Subscribe(Module + "." + Name + ".SetRecipeTolerance", SetRecipeTolerance);
            return base.Initialize();
        }

        public override void Monitor()
        {
            // A disabled MFC does nothing here: pending ramps are not written, and no alarms or
            // tolerance checks run until Enable is true again.
            if (!Enable)
                return;
            Ramping();
            CheckTolerance();
            // Publishes the current full scale on the range output, truncated to a short.
            if (_aoRange != null)
                _aoRange.Value = (short)Scale;

            // Offline is logged once per rising edge of the offline input and latches the MFC
            // alarm.
            _trigOffline.CLK = IsOffline;
            if (_trigOffline.Q)
            {
                EV.PostAlarmLog(Module, string.Format("{0} is offline", DisplayName));
                _bMfcAlarm = true;
            }

            // The trigger watches the inverted input, so the alarm is logged when the pressure
            // input drops. Once the input returns to true, the trigger is reset so the next drop
            // logs again.
            _trigPressureAlarm.CLK = !PressureAlarm;
            if (_trigPressureAlarm.Q)
                EV.PostAlarmLog(Module, Name + ", " + DisplayName + " Pressure Alarm");

            if (PressureAlarm)
            {
                _trigPressureAlarm.RST = true;
            }
        }

        public override void Reset()
        {
            // Clears the latched alarm and rearms both edge triggers and all four tolerance
            // checkers, so a condition that is still present can be reported again.
            _bMfcAlarm = false;
            _trigPressureAlarm.RST = true;
            _trigOffline.RST = true;
            _alarmChecker.RST = true;
            _warningChecker.RST = true;
           
            _recipeWarningChecker.RST = true;
            _recipeAlarmChecker.RST = true;
        }

        public override void Terminate()
        {
            Ramp(DefaultSetPoint, 0);
        }

        public override void Ramp(int time)
        {
            Ramp(DefaultSetPoint, time);
        }

        /// <summary>
        /// Only records the ramp; nothing is written until Ramping runs in Monitor. The start value
        /// is the setpoint currently on the output. The target is clamped to 0..Scale here as well,
        /// because callers such as Terminate pass unclamped values.
        /// </summary>
        public override void Ramp(double target, int time)
        {
            target = Math.Max(0, target);
            target = Math.Min(Scale, target);

            rampInitValue = SetPoint;
            rampTime = time;
            rampTarget = target;
            rampTimer.Start(rampTime);
        }

        public override void StopRamp()
        {
            // Freezes the output at its present value by ramping to it in zero time.
            Ramp(SetPoint, 0);
        }

        private void Ramping()
        {
            // Once the timer expires, or when the ramp time is 0, the target is written exactly
            // rather than interpolated.
            if (rampTimer.IsTimeout() || rampTime == 0)
            {
                this.SetPoint = rampTarget;
            }
            else
            {
                // Linear interpolation on elapsed time: from 0 to 100 over 10000 with 2500 elapsed
                // gives 0 + 100 × 2500 / 10000 = 25.
                this.SetPoint = rampInitValue + (rampTarget - rampInitValue) * rampTimer.GetElapseTime() / rampTime;
            }
        }

        /// <summary>
        /// Shared by CheckTolerance and SetRecipeTolerance, so recipe ranges and checker resets
        /// cannot change in the middle of a check.
        /// </summary>
        private object _lockerTolerance = new object();
        private ToleranceChecker _recipeAlarmChecker = new ToleranceChecker();
        private ToleranceChecker _recipeWarningChecker = new ToleranceChecker();
        private DeviceTimer _recipeIgnoreTimer = new DeviceTimer();
        /// <summary>
        /// Recipe ranges are percentages of the setpoint. The ignore time is in milliseconds,
        /// measured by _recipeIgnoreTimer from the last SetRecipeTolerance call.
        /// </summary>
        private float _recipeAlarmRange;
        private float _recipeWarningRange;
        private int _recipeIgnoreTimeMS;
        private void CheckTolerance()
        {
            lock (_lockerTolerance)
            {
                if (!Enable)
                    return;
                // A setpoint under 0.01 means no flow is requested, so neither band is checked and
                // the checkers keep their state.
                if (Math.Abs(SetPoint) < 0.01)
                    return;

                // The configured range is an absolute flow band around the setpoint.
                double range = _scAlarmRange.IntValue;
                double time = _scAlarmTime.IntValue;

                var checker = _alarmChecker;
                // The recipe band wins only when it is set and tighter than the configured one.
                // SetPoint 200 with 5% gives 10, which is below a configured 20, so the band is
                // ±10 on the recipe checker and the configured checker is reset. The recipe path
                // does not look at EnableAlarm.
                if (_recipeAlarmRange > 0 && _recipeAlarmRange / 100.0 * SetPoint < _scAlarmRange.IntValue)
                {
                    range = _recipeAlarmRange / 100.0 * SetPoint;
                    checker = _recipeAlarmChecker;
                    _alarmChecker.RST = true;
                }
                else
                {
                    // On the configured path, a disabled alarm or a band under 0.01 turns checking
                    // off. The recipe checker is reset either way, so it starts fresh if the
                    // recipe band applies again.
                    if (!EnableAlarm || Math.Abs(range) < 0.01)
                    {
                        checker = null;
                    }
                    _recipeAlarmChecker.RST = true;
                }


                // Nothing is checked during the recipe ignore time. After it, feedback must stay
                // within SetPoint ± range, and the checker trips once flow has been out of band
                // for the configured time.
                if (_recipeIgnoreTimer.GetElapseTime() > _recipeIgnoreTimeMS && checker != null)
                {
                    checker.Monitor(FeedBack, SetPoint - Math.Abs(range), SetPoint + Math.Abs(range), time);

                    // On a trip, logs the ignore-timer state and the band, then notifies the event
                    // registered in Initialize.
                    if (checker.Trig)
                    {
                        LOG.Write(string.Format("_recipeIgnoreTimer Elapse time : {0}ms , _recipeIgnoreTimeMS :{1}ms", _recipeIgnoreTimer.GetElapseTime(), _recipeIgnoreTimeMS));
                        EV.PostAlarmLog(Module, string.Format(" flow={0}, setpoint={1}, out of tolerance({2},{3}) in {4:0} seconds", FeedBack, SetPoint, SetPoint - Math.Abs(range), SetPoint + Math.Abs(range), time));
                        EV.Notify(GasFlowOutOfTolerance);
                    }
                }

                //warning
                range = _scWarningRange.IntValue;
                time = _scWarningTime.IntValue;
                checker = _warningChecker;
                // The warning band follows the same selection rules and is also gated by
                // EnableAlarm. It only writes a warning log and raises no event.
                if (_recipeWarningRange > 0 && _recipeWarningRange / 100.0 * SetPoint < _scWarningRange.IntValue)
                {
                    range = _recipeWarningRange / 100.0 * SetPoint;
                    checker = _recipeWarningChecker;
                    _warningChecker.RST = true;
                }
                else
                {
                    if (!EnableAlarm || Math.Abs(range) < 0.01)
                    {
                        checker = null;
                    }
                    _recipeWarningChecker.RST = true;
                }
                if (_recipeIgnoreTimer.GetElapseTime() > _recipeIgnoreTimeMS && checker != null)
                {
                    checker.Monitor(FeedBack, SetPoint - Math.Abs(range), SetPoint + Math.Abs(range), time);

                    if (checker.Trig)
                        EV.PostWarningLog(Module, string.Format(" flow={0}, setpoint={1}, out of tolerance({2},{3}) in {4:0} seconds", FeedBack, SetPoint, SetPoint - Math.Abs(range), SetPoint + Math.Abs(range), time));
                }
            } 
        }

        /// <summary>
        /// param[0] is the ignore time in seconds, converted to ms (3 becomes 3000); param[1] is
        /// the warning percentage and param[2] the alarm percentage. All four checkers are reset so
        /// no accumulated out-of-band time carries over, and the ignore timer restarts from now. A
        /// percentage of 0 or less falls back to the configured band.
        /// </summary>
        private bool SetRecipeTolerance(out string reason, int time, object[] param)
        {
            reason = string.Empty;
            lock (_lockerTolerance)
            {
                _recipeIgnoreTimer.Stop();
                _recipeIgnoreTimeMS = Convert.ToInt32(param[0]) * 1000;
                _recipeWarningRange = Convert.ToSingle(param[1]);
                _recipeAlarmRange = Convert.ToSingle(param[2]);

                _recipeAlarmChecker.RST = true;
                _recipeWarningChecker.RST = true;
                _alarmChecker.RST = true;
                _warningChecker.RST = true;
                _recipeIgnoreTimer.Start(0);
            }
           
            return true;
        }
    }
}
