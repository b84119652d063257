/*
 * Drives an RF generator over a serial link. SendCmd writes commands as text, and replies arrive
 * asynchronously in SerialPortDataReceived. That handler matches each reply against INFO_PATTERN
 * and hands it to ParseQueryData, which updates on/off status, control and work mode, the error
 * code and forward and reflected power. Initialize opens the port and registers data and operation
 * subscriptions, and it must succeed before Monitor runs, because Monitor uses the checkers and
 * stats item it creates. Each Monitor cycle sends a status query when the query timer expires,
 * adds RF-on time to the PM statistics, checks forward and reflected power against configured or
 * recipe bands, and alarms if a commanded turn-on is not confirmed in time. SetPowerOnOff and
 * Monitor share _cmdRFPowerOn and _timerRFTurnOn under _lockerCmdPowerOn.
 */
using System;
using System.IO.Ports;
using System.Text.RegularExpressions;
using Torrozo.Core.Common;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.Tolerance;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.Util;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.DataCenter;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Device.Bases;
using FabConnect;
using MECF.Framework.Common.Constants;
using MECF.Framework.Common.Interlock;

namespace VirgoRT.Devices
{
    /// <summary>
    /// Configuration values are read once in the constructor, so a change to them takes effect only
    /// for a new instance.
    /// </summary>
    class AdTecGenerator : RfPowerBase
    {
        /// <summary>
        /// Polling period in milliseconds for the status query. It starts at 5000, SetPowerOnOff
        /// sets it to 500, and Monitor restarts the query timer with whatever value it holds.
        /// </summary>
        private int QUERY_INTERVAL = 5000;
        /// <summary>
        /// A valid reply holds a 7-digit status field followed by four 5-digit fields separated by
        /// whitespace; the match is not anchored, so characters around them are ignored.
        /// </summary>
        private const string INFO_PATTERN = "(\\d{7})\\s(\\d{5})\\s(\\d{5})\\s(\\d{5})\\s(\\d{5})";

        /// <summary>
        /// True from a turn-on command until a turn-off or Reset; it drives the turn-on timeout
        /// check and keeps PowerOnTime counting.
        /// </summary>
        private bool _cmdRFPowerOn = false;
        public bool ConnectedStatus { get; set; }
        /// <summary>
        /// _total and _fromLast hold the day counts captured when the R branch of _rfOnTrigger
        /// runs, the base to which the M branch adds elapsed time.
        /// </summary>
        private double _total;
        private double _fromLast;


        private readonly DeviceTimer _timerQueryStatus = new DeviceTimer();
        private readonly DeviceTimer _timerTotal = new DeviceTimer();
        private readonly DeviceTimer _timerFromLast = new DeviceTimer();
        /// <summary>
        /// Started by SetPowerOnOff with the configured turn-on timeout and stopped once IsPowerOn
        /// reports the generator on.
        /// </summary>
        private readonly DeviceTimer _timerRFTurnOn = new DeviceTimer();

        private readonly RD_TRIG _rfOnTrigger = new RD_TRIG();
        /// <summary>
        /// Error reports in ParseQueryData are gated on this trigger's Q output, not on the raw
        /// code; it is reset when RF is switched off and by Reset.
        /// </summary>
        private readonly R_TRIG _ErrTrigger = new R_TRIG();
        private readonly AsyncSerialPort _serial;
        private DateTime _powerOnStartTime;
        private TimeSpan _powerOnElapsedTime;
        
        private ToleranceChecker _checkerPower;
        private ToleranceChecker _checkerReflectPower;
        /// <summary>
        /// Times are in seconds and ranges are absolute power values used as ± bands around
        /// PowerSetPoint, except the reflected range, which is only an upper limit.
        /// </summary>
        private readonly double _scPowerAlarmTime;
        private readonly double _scPowerAlarmRange;
        private readonly double _scPowerWarningTime;
        private readonly double _scPowerWarningRange;
        private readonly double _scReflectPowerAlarmTime;
        private readonly double _scReflectPowerAlarmRange;
        private readonly double _scPowerRange;
        private readonly DIAccessor _diIntlk;

        private readonly R_TRIG _trigPMNeeded = new R_TRIG();
        private readonly RD_TRIG _trigOnOff = new RD_TRIG();

        /// <summary>
        /// Guards _cmdRFPowerOn and _timerRFTurnOn, which SetPowerOnOff writes from operation calls
        /// and Monitor reads.
        /// </summary>
        private object _lockerCmdPowerOn = new object();

        /// <summary>
        /// Null until Initialize gets past opening the port; the properties below fall back to 0,
        /// an empty string or true while it is null.
        /// </summary>
        private StatsDataItemRFAndPump _statRFOnTime;

        public override float ScalePower => (float)_scPowerRange;

        public GeneratorStatus Status { get; set; }

        public string LastPMTime => _statRFOnTime != null ? _statRFOnTime.LastPMTime.ToString() : "";

        public double DaysFromLastPM
        {
            get { return _statRFOnTime == null ? 0 : _statRFOnTime.fromLastPM; }
            set
            {
                if (_statRFOnTime != null)
                    _statRFOnTime.fromLastPM = value;
            }
        }

        public double TotalDays
        {
            get { return _statRFOnTime != null ? _statRFOnTime.Total : 0; }
            set
            {
                if (_statRFOnTime != null)
                    _statRFOnTime.Total = value;
            }
        }

        public double PMIntervalDays
        {
            get { return _statRFOnTime != null ? _statRFOnTime.PMInterval : 0; }
        }

        public bool IsPMNeeded
        {
            // Strictly greater, so a count equal to the interval does not yet need PM; Monitor
            // checks it only when PMIntervalDays is positive.
            get { return DaysFromLastPM > PMIntervalDays; }
        }

        public bool EnableAlarm
        {
            get { return _statRFOnTime == null ? true : _statRFOnTime.AlarmEnable; }
        }

        public override bool IsPowerOn { get => Status == GeneratorStatus.ON; set { } }

        public override bool IsError { get => Status == GeneratorStatus.ERROR; set { } }

        [Subscription("PowerOnTime")]
        public string PowerOnTime
        {
            get
            {
                // Recomputed only while a turn-on is commanded, so after turn-off the last elapsed
                // time keeps showing until the next on-period sets a new start time.
                if (_cmdRFPowerOn)
                    _powerOnElapsedTime = DateTime.Now - _powerOnStartTime;

                // Hours are not wrapped at 24; for example, 65.2 s displays as 00:01:05.
                return string.Format("{0:00}:{1:00}:{2:00}", (int)_powerOnElapsedTime.TotalHours, _powerOnElapsedTime.Minutes,
                    _powerOnElapsedTime.Seconds);
            }
        }
        public bool RFInterlock
        {
            // A missing interlock input is treated as satisfied.
            get { return _diIntlk == null ? true : _diIntlk.Value; }
        }

        private float _forwardPower;
        public override float ForwardPower
        { 
            get
            {
                return _forwardPower;
            }
            set
            {
                // Every assignment, including the zeroing in Monitor and SetPowerOnOff, passes
                // through CalibrationData with false; SetPower calls it with true on the outgoing
                // setpoint.
                _forwardPower = CalibrationData(value, false);
            }
        }

        /// <summary>
        /// A new snapshot is built on each read; WorkMode and DisplayName are fixed values.
        /// </summary>
        public AITRfData DeviceData => new AITRfData()
        {
            Module = Module,
            DeviceName = Name,
            ScalePower = ScalePower,
            ForwardPower = ForwardPower,
            ReflectPower = ReflectPower,
            IsRfOn = IsPowerOn,
            PowerSetPoint = PowerSetPoint,
            PowerOnElapsedTime = PowerOnTime,
            IsInterlockOk = RFInterlock,
            WorkMode = 1,
            DisplayName = "Source RF"
        };

        public AdTecGenerator(ModuleName mod, string name)
            : base(mod.ToString(), name)
        {
            // The port name and all limits are keyed by module and device name; Module and Name
            // come from the base constructor.
            string serialPort = SC.GetStringValue($"{mod}.{name}.Port");
            Status = GeneratorStatus.Unknown;
            // 9600 baud, 8 data bits, no parity, one stop bit.
            _serial = new AsyncSerialPort(serialPort, 9600, 8, Parity.None, StopBits.One, "\r\r", true);
            _scPowerAlarmTime = SC.GetValue<double>($"{Module}.{Name}.PowerAlarmTime");
            _scPowerAlarmRange = SC.GetValue<double>($"{Module}.{Name}.PowerAlarmRange");
            _scPowerWarningTime = SC.GetValue<double>($"{Module}.{Name}.PowerWarningTime");
            _scPowerWarningRange = SC.GetValue<double>($"{Module}.{Name}.PowerWarningRange");
            _scReflectPowerAlarmTime = SC.GetValue<double>($"{Module}.{Name}.ReflectPowerAlarmTime");
            _scReflectPowerAlarmRange = SC.GetValue<double>($"{Module}.{Name}.ReflectPowerAlarmRange");
            _scPowerRange = SC.GetValue<double>($"{Module}.{Name}.PowerRange");


            _scEnableCalibration = SC.GetConfigItem($"{Module}.{Name}.EnableCalibration");
            _scCalibrationTable = SC.GetConfigItem($"{Module}.{Name}.CalibrationTable");

            _scRFPhysicalMaxPower = SC.GetConfigItem($"{Module}.{Name}.RFPhysicalMaxPower");
            _scCurrentRFMaxPower = SC.GetConfigItem($"{Module}.{Name}.CurrentRFMaxPower");

            // The interlock input is looked up per module, not per device name.
            _diIntlk = IO.DI[Module + ".DI_Generator_Hardware_Interlock"];
        }

        ~AdTecGenerator()
        {
            // The null check covers a constructor that threw before _serial was assigned.
            _serial?.Close();
        }

        public override bool Initialize()
        {
            base.Initialize();
            // The lambda makes each read of the subscribed data build a fresh DeviceData snapshot.
            DATA.Subscribe($"{Module}.{Name}.DeviceData" ,
                () => DeviceData);
            OP.Subscribe($"{Module}.{Name}.{AITRfOperation.ON_OFF}", OnOffRfPower);
            OP.Subscribe($"{Module}.{Name}.{AITRfOperation.SET_POWER}", SetOutputPower);
            OP.Subscribe($"{Module}.{Name}.{AITRfOperation.SET_POWER_QUIETLY}", SetPwQuietly);
            // Handlers are attached only after a successful open. On failure the method returns
            // false before the stats item, query timer and checkers are set up.
            if (_serial.Open())
            {
                ConnectedStatus = true;
                _serial.OnDataChanged += SerialPortDataReceived;
                _serial.OnErrorHappened += SerialPortErrorOccurred;
            }
            else
            {
                ConnectedStatus = false;
                EV.PostAlarmLog(Module, $"AD TEC 射频发生器串口无法打开");
                return false;
            }

            _statRFOnTime = StatsDataManager.Instance.GetItemRFAndPump(Module + ".RfOnTime");


            // Starts the polling cycle that Monitor continues.
            _timerQueryStatus.Start(QUERY_INTERVAL);

            _checkerPower = new ToleranceChecker(_scPowerAlarmTime);
            _checkerReflectPower = new ToleranceChecker(_scReflectPowerAlarmTime);
            
            // Sends the RS232 mode command once the port is open; SetPower and SetPowerOnOff send
            // it again whenever the last parsed ControlMode is not RS232.
            SetCommunicationMode((int)CommunicationType.RS232);
            return true;
        }

        public override void Monitor()
        {
            // Each expiry sends one query and restarts the timer; the reply is handled later by
            // SerialPortDataReceived.
            if (_timerQueryStatus.IsTimeout())
            {
                SendCmd(AdTecRfMessage.QUERY);
                _timerQueryStatus.Start(QUERY_INTERVAL);
            }

            _rfOnTrigger.CLK = IsPowerOn;
            // Start of an on-period: baselines are captured, both day timers restart at zero, and
            // all tolerance checkers are reset so out-of-band time from before is not carried
            // over.
            if (_rfOnTrigger.R)
            {
                _total = TotalDays;
                _fromLast = DaysFromLastPM;
                _timerTotal.Start(0);
                _timerFromLast.Start(0);

                _powerOnStartTime = DateTime.Now;

                _checkerPower.Reset(_scPowerAlarmTime);
                _checkerReflectPower.Reset(_scReflectPowerAlarmTime);
                _alarmChecker.Reset(_scPowerAlarmTime);
                _warningChecker.Reset(_scPowerWarningTime);
            }
            if (_rfOnTrigger.M)
            {
                // Elapsed milliseconds are added to the totals captured when the RF turned on, so
                // each on-period is counted exactly once. The result is in days; for example,
                // 129 600 000 ms adds 1.5.
                TotalDays = _total + _timerTotal.GetElapseTime() / 1000 / 60 / 60 / 24;
                DaysFromLastPM = _fromLast + _timerFromLast.GetElapseTime() / 1000 / 60 / 60 / 24;

                // The recipe band, a percentage of the setpoint, is used only when it is set and
                // narrower than the configured absolute band. Example: 5 % of 1000 W gives 50;
                // with a configured range of 100 the band is 950 to 1050, but with a configured
                // range of 40 the absolute band 960 to 1040 is used instead.
                if (_recipeAlarmRange > 0 && _recipeAlarmRange / 100.0 * PowerSetPoint < _scPowerAlarmRange)
                {
                    // Recipe checks start only after _recipeIgnoreTimeMS has passed on
                    // _recipeIgnoreTimer.
                    if (_recipeIgnoreTimer.GetElapseTime() > _recipeIgnoreTimeMS)
                    {
                        _recipeAlarmChecker.Monitor(ForwardPower, PowerSetPoint - Math.Abs(_recipeAlarmRange / 100.0 * PowerSetPoint), PowerSetPoint + Math.Abs(_recipeAlarmRange / 100.0 * PowerSetPoint), _scPowerAlarmTime);
                        if (_recipeAlarmChecker.Trig)
                        {
                            EV.PostAlarmLog(Module, Display + $" out of tolerance in {_scPowerAlarmTime:0} seconds");
                            // Unlike the configured-band alarm below, a recipe-band alarm also
                            // turns RF off.
                            SetPowerOnOff(false, out _);
                        }
                    }
                }
                else
                {
                    _alarmChecker.Monitor(ForwardPower, PowerSetPoint - Math.Abs(_scPowerAlarmRange), PowerSetPoint + Math.Abs(_scPowerAlarmRange), _scPowerAlarmTime);
                    if (_alarmChecker.Trig)
                    {
                        EV.PostAlarmLog(Module, Display + $" out of tolerance in {_scPowerAlarmTime:0} seconds");
                    }
                }

                // Same selection as for the alarm band, using the warning ranges and time;
                // warnings never switch RF off.
                if (_recipeWarningRange > 0 && _recipeWarningRange / 100.0 * PowerSetPoint < _scPowerWarningRange)
                {
                    if (_recipeIgnoreTimer.GetElapseTime() > _recipeIgnoreTimeMS)
                    {
                        _recipeWarningChecker.Monitor(ForwardPower, PowerSetPoint - Math.Abs(_recipeWarningRange / 100.0 * PowerSetPoint), PowerSetPoint + Math.Abs(_recipeWarningRange / 100.0 * PowerSetPoint), _scPowerWarningTime);
                        if (_recipeWarningChecker.Trig)
                        {
                            EV.PostWarningLog(Module, Display + $" out of tolerance in {_scPowerWarningTime:0} seconds");
                        }
                    }
                }
                else
                {
                    _warningChecker.Monitor(ForwardPower, PowerSetPoint - Math.Abs(_scPowerWarningRange), PowerSetPoint + Math.Abs(_scPowerWarningRange), _scPowerWarningTime);
                    if (_warningChecker.Trig)
                    {
                        EV.PostWarningLog(Module, Display + $" out of tolerance in {_scPowerWarningTime:0} seconds");
                    }
                }

                // The lower bound is double.MinValue, so only exceeding _scReflectPowerAlarmRange
                // for _scReflectPowerAlarmTime raises this alarm, and it always switches RF off.
                _checkerReflectPower.Monitor(ReflectPower, double.MinValue, _scReflectPowerAlarmRange, _scReflectPowerAlarmTime);
                if (_checkerReflectPower.Trig)
                {
                    EV.PostAlarmLog(Module ?? "", $"{Display} Reflect power {ReflectPower:0} out of range[0,{_scReflectPowerAlarmRange:0}] in {_scReflectPowerAlarmTime:0} seconds");
                    SetPowerOnOff(false, out _);
                }
            }

            // A PM interval of 0 or less disables the PM check.
            if (PMIntervalDays > 0)
            {
                _trigPMNeeded.CLK = IsPMNeeded;
                // Reports on the Q output of _trigPMNeeded rather than on every cycle while PM is
                // needed; EnableAlarm can suppress the alarm.
                if (_trigPMNeeded.Q)
                {
                    if (EnableAlarm)
                    {
                        EV.PostAlarmLog(Module ?? "", "rf on time value larger than setting interval days");
                    }
                }
            }

            // On the T output, the accumulated day counts are written to the statistics store.
            if (_rfOnTrigger.T)
                StatsDataManager.Instance.Increase(Module + ".RfOnTime", Module + " RfOnTime", DaysFromLastPM, TotalDays, 0, false);

            // While RF is not on, readings are zeroed each cycle, so values from the last reply do
            // not linger.
            if (!_rfOnTrigger.CLK)
            {
                ForwardPower = 0;
                ReflectPower = 0;
            }

            // A commanded turn-on that has not shown up as IsPowerOn before _timerRFTurnOn expires
            // raises an alarm and stops the timer; the timer is also stopped as soon as the
            // generator reports on.
            lock (_lockerCmdPowerOn)
            {
                if (IsPowerOn)
                {
                    _timerRFTurnOn.Stop();
                }
                else
                {
                    if (_cmdRFPowerOn && _timerRFTurnOn.IsTimeout())
                    {
                        EV.PostAlarmLog(Module ?? "", "RF Turn On Failed");
                        _timerRFTurnOn.Stop();
                    }
                }
            }

            // Base monitoring runs last, after this cycle's readings and checks.
            base.Monitor();
        }

        public override void Terminate()
        {
            _serial?.Close();
        }

        public override void Reset()
        {
            // Triggers are reset before the reset command is sent, so edges are detected afresh on
            // later cycles.
            _rfOnTrigger.RST = true;
            _ErrTrigger.RST = true;
            _trigPMNeeded.RST = true;

            SendCmd(AdTecRfMessage.RESET);
            // Status is set to OFF locally without waiting for a reply; a later query reply
            // carrying '1' or '0' overwrites it.
            Status = GeneratorStatus.OFF;
            // Clearing this stops the turn-on timeout check and freezes PowerOnTime.
            _cmdRFPowerOn = false;
            base.Reset();
        }

        public override void SetCommunicationMode(int mode)
        {
            var commType = (CommunicationType)mode;
            switch (commType)
            {
                case CommunicationType.Analogue:
                    SendCmd(AdTecRfMessage.ANALOG);
                    break;
                case CommunicationType.RS232:
                    SendCmd(AdTecRfMessage.RS232);
                    break;
                default:
                    // Only Analogue and RS232 are handled; any other value throws.
                    throw new ArgumentOutOfRangeException("Communication mode error");
            }
        }

        public override void SetPower(float val)
        {
            if (ControlMode != EnumRfPowerControlMode.RS232)
                SetCommunicationMode((int)CommunicationType.RS232);

            // With calibration enabled, the setpoint is converted by CalibrationData before
            // sending; either way it is cast to ushort. Example: 500 is sent as "0500" followed by
            // the set-power code; D4 pads to four digits but does not shorten longer numbers.
            ushort pw = _scEnableCalibration.BoolValue ? (ushort)CalibrationData(val, true) : (ushort)val;
            string msg = $"{pw:D4}{AdTecRfMessage.SET_POWER}";
            if (SendCmd(msg))
            {
                // PowerSetPoint, around which Monitor builds its tolerance bands, keeps the
                // requested value rather than the calibrated one, and changes only if the write
                // succeeded.
                PowerSetPoint = val;
            }
        }

        public override bool SetPowerOnOff(bool on, out string str)
        {
            if (ControlMode != EnumRfPowerControlMode.RS232)
                SetCommunicationMode((int)CommunicationType.RS232);

            str = "";
            if (on)
            {
                lock (_lockerCmdPowerOn)
                {
                    _cmdRFPowerOn = true;
                    // The configured timeout is in seconds, hence the factor of 1000; it is keyed
                    // by module only and read at each turn-on, so a change applies to the next
                    // command.
                    _timerRFTurnOn.Start(SC.GetValue<int>($"{Module}.Rf.RFTurnOnTimeout") * 1000);
                }
                SendCmd(AdTecRfMessage.RF_ON);
                // Polling is set to 500 ms, and the query timer is restarted below so the
                // generator's new state is read back soon.
                QUERY_INTERVAL = 500;
            }
            else
            {
                lock (_lockerCmdPowerOn)
                {
                    _cmdRFPowerOn = false;
                    _timerRFTurnOn.Stop();
                }
                SendCmd(AdTecRfMessage.RF_OFF);
                // Readings are cleared at once instead of waiting for the next reply.
                ForwardPower = ReflectPower = 0;
                QUERY_INTERVAL = 500;
                // Resetting _ErrTrigger lets a nonzero error code be reported again on a later
                // reply.
                _ErrTrigger.RST = true;
            }

            _timerQueryStatus.Start(QUERY_INTERVAL);
            // Always returns true with an empty reason; whether the command was written is not
            // reported.
            return true;
        }

        #region serial port

        private void SerialPortDataReceived(string str)
        {
            // An empty notification is reported as an alarm and nothing is parsed.
            if (string.IsNullOrEmpty(str))
            {
                EV.PostAlarmLog(Module, "AdTec RFG 无数据反馈");
                return;
            }

            // Only carriage returns at the ends are removed before the comparison with ERR_RES.
            var msg = str.Trim('\r');

            if (msg == AdTecRfMessage.ERR_RES)
            {
                EV.PostWarningLog(Module, $"AdTEC 收到 [{msg}]");
                return;
            }

            // Exceptions from matching or parsing are logged, so they do not escape into the
            // serial port's event.
            try
            {
                var match = Regex.Match(msg, INFO_PATTERN);
                if (!match.Success)
                {
                    // Format errors are not logged in simulator mode.
                    if (!SC.GetValue<bool>("System.IsSimulatorMode"))
                    {
                        LOG.Write(Module + ", AdTec 数据格式错误");
                    }
                    return;
                }

                var strInfo = new[]
                {
                    match.Groups[1].Value,
                    match.Groups[2].Value,
                    match.Groups[3].Value,
                    match.Groups[4].Value,
                    match.Groups[5].Value
                };

                ParseQueryData(strInfo);
            }
            catch (Exception ex)
            {
                LOG.Write(ex);
            }
        }

        private void ParseQueryData(string[] strInfo)
        {
            // The first field encodes one flag per character. Example: "1210003" gives control
            // mode 1, work mode 2, on, and error code 03, which is reported as "Cur Over".
            var ctrlModeByte = strInfo[0].Substring(0, 1);
            ControlMode = (EnumRfPowerControlMode)Convert.ToUInt16(ctrlModeByte);

            var workModeByte = strInfo[0].Substring(1, 1);
            WorkMode = (EnumRfPowerWorkMode)Convert.ToUInt16(workModeByte);

            // Any on/off character other than '1' or '0' leaves Status unchanged.
            var onoffByte = strInfo[0][2];
            if (onoffByte == '1')
            {
                Status = GeneratorStatus.ON;
            }
            else if (onoffByte == '0')
            {
                Status = GeneratorStatus.OFF;
            }

            // Characters 6 and 7 form a two-digit error code from 0 to 99, so Convert.ToByte
            // cannot overflow.
            var errCodeByte = strInfo[0].Substring(5, 2);
            var errCode = Convert.ToByte(errCodeByte);
            _ErrTrigger.CLK = errCode > 0;
            if (_ErrTrigger.Q)
            {
                // Codes not in the table map to an empty string and are not reported.
                var error = errCode switch
                {
                    1 => "Ref Over",
                    2 => "Ref Limit",
                    3 => "Cur Over",
                    4 => "Cur Limit",
                    5 => "Temp Over",
                    6 => "Temp Sensor Short",
                    7 => "Temp Sensor Open",
                    8 => "Sensor Error",
                    9 => "Fwd Power Over",
                    10 => "RF ON Timer",
                    11 => "RS232C error",
                    12 => "Amp Unbalance",
                    14 => "Fan error",
                    15 => "Coolant Error",
                    16 => "Voltage Error",
                    17 => "Fwd Power Down",
                    22 => "PD Over",
                    23 => "PD Limit",
                    26 => "Dew Condensation",
                    29 => "SW Failure",
                    99 => "Safety Lock",
                    _ => string.Empty
                };
                if (!string.IsNullOrEmpty(error))
                {
                    // Code 99 is posted as an info message rather than an alarm.
                    if(errCode == 99 )
                        EV.PostInfoLog(Module, $"Source Generator {error}");
                    else
                        EV.PostAlarmLog(Module, $"Source Generator {error}");
                }
            }

            // The third and fourth fields carry forward and reflected power; the pattern
            // guarantees digits only, and forward power passes through the calibration in its
            // setter.
            ForwardPower = Convert.ToUInt64(strInfo[2]);
            ReflectPower = Convert.ToUInt64(strInfo[3]);
        }

        private void SerialPortErrorOccurred(string message)
        {
            // ERROR makes IsError true and IsPowerOn false until a reply sets ON or OFF or Reset
            // sets OFF.
            Status = GeneratorStatus.ERROR;
            EV.PostAlarmLog(Module, "AdTec RFG 串口出错, [" + message + "]");
        }

        private bool SendCmd(string str)
        {
            // Periodic queries are not logged, so the event log holds only control commands.
            if (str != AdTecRfMessage.QUERY)
            {
                EV.PostInfoLog(Module, $"Generator send [{str}]");
            }
            // AdTecRfMessage.EOF ends every command; the returned write result is what SetPower
            // uses to decide whether to store the setpoint.
            return _serial.Write(str + AdTecRfMessage.EOF);
        }

        #endregion

        #region OP

        private bool OnOffRfPower(out string reason, int time, object[] param)
        {
            // param[0] must be a string. Convert.ToBoolean accepts "True" or "False" in any letter
            // case and throws FormatException otherwise; the result of SetPowerOnOff is discarded
            // and true is returned.
            SetPowerOnOff(Convert.ToBoolean((string)param[0]), out reason);
            return true;
        }

        private bool SetOutputPower(out string reason, int time, object[] param)
        {
            reason = "";
            // Convert.ToUInt16 throws OverflowException for values outside 0 to 65535, for example
            // a negative setpoint.
            ushort pw = Convert.ToUInt16(param[0]);
            SetPower(pw);
            return true;
        }

        private bool SetPwQuietly(out string reason, int time, object[] param)
        {
            reason = "";
            // Same path as SetOutputPower: both call SetPower, which logs the command through
            // SendCmd.
            ushort pw = Convert.ToUInt16(param[0]);
            SetPower(pw);
            return true;
        }

        #endregion

    }

}
