/*
 * Talks to a dry pump over a serial port and turns its replies into pump state, readings, log
 * entries, warnings and maintenance statistics. Initialize opens the port, attaches the reply and
 * error handlers and starts the timers. After that, Monitor is called repeatedly: it queries every
 * second, warns once when replies stop for twenty seconds, and adds pump-on time to the shared
 * statistics item. Replies set StatusDry from the status bits, and IsRunning and IsError read it.
 * SetPumpOnOff only sends a command, and later status frames decide whether the change is reported
 * or warned about.
 */
using System;
using System.Collections;
using System.IO.Ports;

using Torrozo.Core.Common;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;

using MECF.Framework.Common.Communications;
using MECF.Framework.Common.DataCenter;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using VirgoRT.Device;
using System.Text;
using VirgoCommon;
using VirgoRT.Module;

namespace VirgoRT.Devices
{
    internal class SkyPump : PumpBase
    {
        #region common

        /// <summary>
        /// Set from bit 6 of the run status byte, and to Connected, Disconnected or ERROR by the
        /// port handling.
        /// </summary>
        public SkyPumpState StatusDry { get; set; }
        /// <summary>
        /// Set only from bit 5 of the run status byte.
        /// </summary>
        public SkyPumpState StatusRoots { get; set; }

        /// <summary>
        /// The constructor replaces this with the configured port name.
        /// </summary>
        private readonly string _PortNum = "COM91";

        /// <summary>
        /// Milliseconds between the data queries sent by Monitor.
        /// </summary>
        private const ushort CHK_ST_INTERVAL = 1000;
        /// <summary>
        /// Milliseconds without any reply before the no-reply warning is posted.
        /// </summary>
        private const ushort CHK_REC_INTERVAL = 20000;
        /// <summary>
        /// Milliseconds allowed for the pump state to follow an acknowledged on or off command
        /// before a warning is posted.
        /// </summary>
        private const ushort CHK_PUMP_REC_INTERVAL = 10000;

        private const string EOF = "\r";
        private const char MSG_DELIMITER = ' ';

        /// <summary>
        /// Snapshots of TotalDays and DaysFromLastPM taken when the pump starts. Monitor adds the
        /// running time to these rather than to the live values, so time is not counted twice.
        /// </summary>
        private double _total;
        private double _fromLast;

        /// <summary>
        /// Counts run status frames and wraps to 0 when it reaches _counterMax.
        /// </summary>
        private int _counter = 0;
        /// <summary>
        /// Readings are kept as raw text cut from the last data frame and stay null until one
        /// arrives.
        /// </summary>
        private string _fdp_Current = null;
        private string _roots_Current = null;
        private string _fdp_Temp = null;
        private string _roots_Temp = null;
        private string _n2Flow = null;
        private string _pressure = null;
        private string _runTime = null;
        public string FDP_Current { get { return _fdp_Current; } }
        public string ROOTS_Current { get { return _roots_Current; } }
        public string FDP_Temp { get { return _fdp_Temp; } }
        public string ROOTS_Temp { get { return _roots_Temp; } }
        public string N2Flow { get { return _n2Flow; } }
        public string Pressure { get { return _pressure; } }
        public string RunTime { get { return _runTime; } }

        private readonly DeviceTimer _timerQueryStatus = new DeviceTimer();
        private readonly DeviceTimer _timerReceiveStatus = new DeviceTimer();
        private readonly DeviceTimer _timerPumpOn = new DeviceTimer();
        private readonly DeviceTimer _timerPumpOff = new DeviceTimer();

        private readonly DeviceTimer _timerTotal = new DeviceTimer();
        private readonly DeviceTimer _timerFromLast = new DeviceTimer();

        /// <summary>
        /// Armed when the pump acknowledges an on or off command, and reset by the status frames
        /// that read bit 6, so each state change is reported once.
        /// </summary>
        private readonly R_TRIG _trigPumpOn = new R_TRIG();
        private readonly R_TRIG _trigPumpOff = new R_TRIG();
        /// <summary>
        /// Edge for the no-reply warning. Any binary reply resets it, so a later silence warns
        /// again.
        /// </summary>
        private readonly R_TRIG _trigReceiveStatus = new R_TRIG();

        /// <summary>
        /// Follows IsRunning on each Monitor call; its edges start and drive the run-time
        /// accumulation.
        /// </summary>
        private readonly RD_TRIG _trigOnOff = new RD_TRIG();

        /// <summary>
        /// Edge on IsPMNeeded, so the maintenance alarm posts once per crossing.
        /// </summary>
        private readonly R_TRIG _trigPMNeeded = new R_TRIG();

        private readonly AsyncSerialPort _serial;

        /// <summary>
        /// Fetched in Initialize. Until then, or if none is returned, the properties below fall
        /// back to empty text, 0 and alarms enabled.
        /// </summary>
        private StatsDataItemRFAndPump _statPumpOnTime;

        public string LastPMTime => _statPumpOnTime != null ? _statPumpOnTime.LastPMTime.ToString() : "";
        public double DaysFromLastPM { get { return _statPumpOnTime == null ? 0 : _statPumpOnTime.fromLastPM; } set { if (_statPumpOnTime != null) _statPumpOnTime.fromLastPM = value; } }
        public double TotalDays { get { return _statPumpOnTime != null ? _statPumpOnTime.Total : 0; } set { if (_statPumpOnTime != null) _statPumpOnTime.Total = value; } }

        public double PMIntervalDays => _statPumpOnTime != null ? _statPumpOnTime.PMInterval : 0;
        /// <summary>
        /// The comparison is strictly greater. With a 30-day interval, 30.0 days since the last
        /// maintenance is not yet due, and 30.1 is.
        /// </summary>
        public bool IsPMNeeded => DaysFromLastPM > PMIntervalDays;
        /// <summary>
        /// Alarms stay enabled when no statistics item exists.
        /// </summary>
        public bool EnableAlarm => _statPumpOnTime == null || _statPumpOnTime.AlarmEnable;

        /// <summary>
        /// is running
        /// </summary>
        [Subscription("IsRunning")]
        public override bool IsRunning => StatusDry == SkyPumpState.ON;
        /// <summary>
        /// is error
        /// </summary>
        [Subscription("IsError")]
        public override bool IsError => StatusDry == SkyPumpState.ERROR || StatusDry == SkyPumpState.Disconnected;
        public override AITPumpData DeviceData
        {
            get
            {
                // Warning is always reported false here.
                var data = new AITPumpData
                {
                    DeviceName = Name,
                    DeviceModule = Module,
                    DeviceSchematicId = DeviceID,
                    DisplayName = Display,
                    // state
                    IsError = IsError,
                    IsWarning = false,
                    IsOn = IsRunning,
                    IsDryPumpEnable = true,
                    IsN2PressureEnable = false,
                    IsWaterFlowEnable = false
                };

                return data;
            }
        }

        const int _counterMax = 30;


        public SkyPump(ModuleName mod) : base(mod.ToString(), VirgoCommon.VirgoDevice.DryPump.ToString(), "SKY pump", "")
        {
            // The configured port name replaces the field's initial value. The port is created
            // here at 9600 baud, 8 data bits, no parity and one stop bit, but it is opened only in
            // Initialize.
            _PortNum = SC.GetStringValue(String.Format("{0}.DryPump.Port", mod));
            StatusDry = SkyPumpState.Unknown;
            _serial = new AsyncSerialPort(_PortNum, 9600, 8, Parity.None, StopBits.One, "\r\n", false);
        }

        public override bool Initialize()
        {
            base.Initialize();

            // On failure the state becomes Disconnected, which IsError counts as an error. No
            // handlers are attached and neither timer is started.
            if (!_serial.Open())
            {
                StatusDry = SkyPumpState.Disconnected;
                EV.PostAlarmLog(Module, "Sky Pump串口无法打开");
                return false;
            }

            _statPumpOnTime = Singleton<StatsDataManager>.Instance.GetItemRFAndPump(Module + ".PumpOnTime");

            this.StatusDry = SkyPumpState.Connected;

            // Triggers are cleared before the handlers are attached, so no stale edge fires on the
            // first frames.
            _trigPumpOn.RST = true;
            _trigPumpOff.RST = true;
            _trigReceiveStatus.RST = true;
            _serial.OnDataChanged += OnPortDataChanged;
            _serial.OnBinaryDataChanged += OnPortBinaryDataChanged;
            _serial.OnErrorHappened += OnErrorOccurred;

            // The reply watchdog starts now, so a silent pump is warned about roughly 20 seconds
            // after Initialize.
            _timerQueryStatus.Start(CHK_ST_INTERVAL);
            _timerReceiveStatus.Start(CHK_REC_INTERVAL);

            return true;
        }

        /// <summary>
        /// 干泵返回的数据
        /// </summary>
        private void OnPortBinaryDataChanged(byte[] data)
        {
            try
            {
                // Any binary reply, even an unreadable one, restarts the 20-second watchdog and
                // re-arms the no-reply warning.
                _timerReceiveStatus.Stop();
                _timerReceiveStatus.Start(CHK_REC_INTERVAL);
                _trigReceiveStatus.RST = true;

                string text = Encoding.ASCII.GetString(data);

                // Only frames that contain the line ending are parsed; the rest are logged unless
                // the system is in simulator mode.
                if (text.Contains("\r\n"))
                {
                    string msg = "";

                    // The message code is the first 11 bytes of a 14-byte frame or of any frame of
                    // 40 bytes or more, and the first 12 bytes of a 15-byte frame. Any other
                    // length leaves msg empty, so nothing below matches.
                    if (data.Length == 14 || data.Length >= 40)
                        msg = Encoding.ASCII.GetString(data, 0, 11);
                    else if (data.Length == 15)
                        msg = Encoding.ASCII.GetString(data, 0, 12);

                    if (msg == SkyPumpMessage.GET_ON)
                    {
                        // The acknowledgement only arms the trigger and starts the 10-second
                        // window. StatusDry changes only when a later status frame reads bit 6.
                        _trigPumpOn.CLK = true;
                        _timerPumpOn.Start(CHK_PUMP_REC_INTERVAL);
                        LOG.Info("[" + Module + "] @00FDP_ONOK");
                        return;
                    }
                    if (msg == SkyPumpMessage.GET_OFF)
                    {
                        _trigPumpOff.CLK = true;
                        _timerPumpOff.Start(CHK_PUMP_REC_INTERVAL);
                        LOG.Info("[" + Module + "] @00FDP_OFFOK");
                        return;
                    }
                    if (msg == SkyPumpMessage.GET_DATA)
                    {
                        // Fields sit at fixed offsets after the 11-byte code: two bytes for each
                        // current, three for each temperature, two for N2 flow, four for pressure
                        // and five for run time. The status bytes follow at 32, 33, 34 and 36, and
                        // byte 35 is not read. A 14-byte frame with this code throws on the
                        // indexing and is only logged.
                        _fdp_Current = Encoding.ASCII.GetString(data, 11, 2);
                        _roots_Current = Encoding.ASCII.GetString(data, 13, 2);
                        _fdp_Temp = Encoding.ASCII.GetString(data, 15, 3);
                        _roots_Temp = Encoding.ASCII.GetString(data, 18, 3);
                        _n2Flow = Encoding.ASCII.GetString(data, 21, 2);
                        _pressure = Encoding.ASCII.GetString(data, 23, 4);
                        _runTime = Encoding.ASCII.GetString(data, 27, 5);
                        // Each byte becomes eight bits, with index 0 the least significant. For
                        // example, 0x40 at offset 34 sets only bit 6, which marks the dry pump on.
                        ParaErrSta1(new BitArray(new[] { data[32] }));
                        ParaErrSta2(new BitArray(new[] { data[33] }));
                        ParaRunSta(new BitArray(new[] { data[34] }));
                        ParaErrSta3(new BitArray(new[] { data[36] }));
                    }
                }
                else
                {
                    if (!SC.GetValue<bool>("System.IsSimulatorMode"))
                    {
                        LOG.Info("[" + Module + "] Sky Pump 数据无效:[" + text + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Parse failures are swallowed; in simulator mode they are not even logged.
                if (!SC.GetValue<bool>("System.IsSimulatorMode"))
                {
                    LOG.Error("[" + Module + "] sky pump data para error: [" + ex.Message + "]");
                }
            }
        }

        /// <summary>
        /// 串口出错处理
        /// </summary>
        private void OnErrorOccurred(string message)
        {
            // ERROR stops Monitor from querying and from the no-reply warning until Reset clears it.
            StatusDry = SkyPumpState.ERROR;
            LOG.Error("[" + Module + "] sky pump error: [" + message + "]");
        }

        /// <summary>
        /// 接受发自干泵的数据
        /// </summary>
        private void OnPortDataChanged(string message)
        {
            if (string.IsNullOrEmpty(message))
                LOG.Error("[" + Module + "] sky pump message IsNullOrEmpty");
            try
            {
                // Keeps the text before the first line feed, then before the first carriage
                // return, so "abc\r\n" becomes "abc".
                string para = message.Split('\n')[0].Split('\r')[0];

                // Unlike the binary handler, this handler only logs acknowledgements. It arms no
                // trigger or timer and does not restart the reply watchdog.
                if (para == SkyPumpMessage.GET_ON)
                {
                    LOG.Info("[" + Module + "] @00FDP_ONOK");
                    return;
                }
                if (para == SkyPumpMessage.GET_OFF)
                {
                    LOG.Info("[" + Module + "] @00FDP_OFFOK");
                    return;
                }
                // Text shorter than 11 characters makes Substring throw, and the catch logs it.
                // The field offsets match those of the binary handler.
                if (para.Substring(0, 11) == SkyPumpMessage.GET_DATA)
                {
                    _fdp_Current = para.Substring(11, 2);
                    _roots_Current = para.Substring(13, 2);
                    _fdp_Temp = para.Substring(15, 3);
                    _roots_Temp = para.Substring(18, 3);
                    _n2Flow = para.Substring(21, 2);
                    _pressure = para.Substring(23, 4);
                    _runTime = para.Substring(27, 5);
                    // Convert.ToByte on a char takes its code point, so a status character '@'
                    // (64) sets bit 6.
                    ParaErrSta1(new BitArray(new[] { Convert.ToByte(para[32]) }));
                    ParaErrSta2(new BitArray(new[] { Convert.ToByte(para[33]) }));
                    ParaRunSta(new BitArray(new[] { Convert.ToByte(para[34]) }));
                    ParaErrSta3(new BitArray(new[] { Convert.ToByte(para[36]) }));
                }
            }
            catch (Exception ex)
            {
                LOG.Error("[" + Module + "] sky pump error: [" + ex.Message + "]");
            }

        }

        /// <summary>
        /// Checks bits 0 to 7 in order, and each set bit logs one error through ErrSta1. Pump state
        /// is not changed.
        /// </summary>
        public void ParaErrSta1(BitArray bits)
        {
            for (int index = 0; index < bits.Count; index++)
            {
                if (bits[index] == true)
                    ErrSta1(index);
            }
        }

        public void ParaErrSta2(BitArray bits)
        {
            for (int index = 0; index < bits.Count; index++)
            {
                if (bits[index] == true)
                    ErrSta2(index);
            }
        }

        public void ParaErrSta3(BitArray bits)
        {
            for (int index = 0; index < bits.Count; index++)
            {
                if (bits[index] == true)
                    ErrSta3(index);
            }
        }

        /// <summary>
        /// Every bit is decoded, set or clear, because bits 6 and 5 drive StatusDry, StatusRoots
        /// and the on/off checks. The text built in msg stays local.
        /// </summary>
        public void ParaRunSta(BitArray bits)
        {
            string msg = "sky pump status: ";
            for (int index = 0; index < bits.Count; index++)
            {
                if (bits[index] == true)
                    msg += RunStaTrue(index);
                else
                    msg += RunStaFalse(index);
            }

            // Wraps at _counterMax, so the counter runs from 0 to 29.
            _counter++;
            if (_counter == _counterMax)
            {
                _counter = 0;
            }
        }

        /// <summary>
        /// Text for a set bit; only bits 6 and 5 also change state.
        /// </summary>
        public string RunStaTrue(int code)
        {
            switch (code)
            {
                case (7):
                    return "远程。";                //常闭
                case (6):
                    // A set bit 6 means the pump is on. An armed on-trigger reports the start. An
                    // armed off-trigger whose 10-second window has passed means an off command was
                    // not carried out, so a warning is posted and that trigger is cleared.
                    StatusDry = SkyPumpState.ON;
                    if (_trigPumpOn.Q)
                    {
                        EV.PostInfoLog(Module, "Dry Pump打开");
                    }
                    if (_trigPumpOff.Q && _timerPumpOff.IsTimeout())
                    {
                        _trigPumpOff.RST = true;
                        EV.PostMessage(Module, EventEnum.DefaultWarning, "Dry Pump 无法关闭");
                    }
                    // Clearing the on-trigger here reports the start at most once per acknowledged
                    // command.
                    _trigPumpOn.RST = true;
                    return "干泵开, ";      //主功能 常开
                case (5):
                    StatusRoots = SkyPumpState.ON;
                    return "罗茨泵开, ";
                case (4):
                    return "泵冷阀开, ";          // 常开
                case (3):
                    return "清洗阀开, ";          //常开
                case (2):
                    return "有警示, ";             //常闭
                case (1):
                    return "有故障, ";             //常开
                case (0):
                    return "无水, ";               //常闭
                default:
                    return "";
            }
        }

        public string RunStaFalse(int code)
        {
            switch (code)
            {
                case (7):
                    return "本地。";
                case (6):
                    // Mirror of the set case. A pump still off after an acknowledged on command
                    // and its 10-second window posts a could-not-start warning, and an armed
                    // off-trigger reports the stop.
                    StatusDry = SkyPumpState.OFF;
                    if (_trigPumpOn.Q && _timerPumpOn.IsTimeout())
                    {
                        _trigPumpOn.RST = true;
                        EV.PostMessage(Module, EventEnum.DefaultWarning, "Dry Pump 无法打开");
                    }
                    if (_trigPumpOff.Q)
                    {
                        EV.PostInfoLog(Module, "Dry Pump关闭");
                    }
                    _trigPumpOff.RST = true;
                    return "干泵关, ";
                case (5):
                    StatusRoots = SkyPumpState.OFF;
                    return "罗茨泵关, ";
                case (4):
                    return "泵冷阀关, ";
                case (3):
                    return "清洗阀关, ";
                case (2):
                    return "无警示, ";
                case (1):
                    return "无故障, ";
                case (0):
                    return "有水, ";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Logs one error line for a set bit of the first error byte; it raises no alarm and
        /// changes no state.
        /// </summary>
        public void ErrSta1(int error)
        {
            switch (error)
            {
                case (7)://上泵变频器除通讯外故障
                    LOG.Error("[" + Module + "]上泵变频器除通讯外故障");
                    break;
                case (6)://下泵变频器除通讯外故障
                    LOG.Error("[" + Module + "]下泵变频器除通讯外故障");
                    break;
                case (5)://上泵接触器
                    LOG.Error("[" + Module + "]上泵接触器");
                    break;
                case (4)://下泵接触器
                    LOG.Error("[" + Module + "]下泵接触器");
                    break;
                case (3)://上泵电机过热
                    LOG.Error("[" + Module + "]上泵电机过热");
                    break;
                case (2)://下泵电机过热
                    LOG.Error("[" + Module + "]下泵电机过热");
                    break;
                case (1)://急停
                    LOG.Error("[" + Module + "]急停");
                    break;
                case (0)://水冷
                    LOG.Error("[" + Module + "]水冷");
                    break;
            }
        }

        public void ErrSta2(int error)
        {
            switch (error)
            {
                case (7)://下泵变频器通讯故障
                    LOG.Error("[" + Module + "]下泵变频器通讯故障");
                    break;
                case (6)://上泵变频器通讯故障
                    LOG.Error("[" + Module + "]上泵变频器通讯故障");
                    break;
                case (5)://排气压力
                    LOG.Error("[" + Module + "]排气压力");
                    break;
                case (4)://氮气流量
                    LOG.Error("[" + Module + "]氮气流量");
                    break;
                case (3)://下泵电流
                    LOG.Error("[" + Module + "]下泵电流");
                    break;
                case (2)://上泵电流
                    LOG.Error("[" + Module + "]上泵电流");
                    break;
                case (1)://下泵温度
                    LOG.Error("[" + Module + "]下泵温度");
                    break;
                case (0)://上泵温度
                    LOG.Error("[" + Module + "]上泵温度");
                    break;
            }
        }

        /// <summary>
        /// Only bits 0 and 1 are logged; bits 2 to 7 are ignored.
        /// </summary>
        public void ErrSta3(int error)
        {
            switch (error)
            {
                case (2):
                case (3):
                case (4):
                case (5):
                case (6):
                case (7):
                    break;
                case (1)://下泵温度传感器未连接
                    LOG.Error("[" + Module + "]下泵温度传感器未连接");
                    break;
                case (0)://上泵温度传感器未连接
                    LOG.Error("[" + Module + "]上泵温度传感器未连接");
                    break;
            }
        }

        /// <summary>
        /// Every check below is driven by elapsed timers and edges, so the call rate only sets how
        /// soon each condition is noticed.
        /// </summary>
        public override void Monitor()
        {
            try
            {
                // While StatusDry is ERROR, neither the query nor the no-reply check runs.
                if (_timerQueryStatus.IsTimeout() && StatusDry != SkyPumpState.ERROR)
                {
                    SendCmd(SkyPumpMessage.READ_DATA);
                    _timerQueryStatus.Start(CHK_ST_INTERVAL);
                }

                if (_timerReceiveStatus.IsTimeout() && StatusDry != SkyPumpState.ERROR)
                {
                    // The trigger stays clocked while the silence lasts, so the warning posts once
                    // until a reply resets it.
                    _trigReceiveStatus.CLK = true;
                    if (_trigReceiveStatus.Q)
                    {
                        EV.PostMessage(Module, EventEnum.DefaultWarning, "Dry Pump 没有回复");
                    }
                }

                // On the rising edge, the stored totals are snapshotted and both timers start from
                // zero. While M holds, the elapsed days are added to those snapshots.
                _trigOnOff.CLK = IsRunning;
                if (_trigOnOff.R)
                {
                    _total = TotalDays;
                    _fromLast = DaysFromLastPM;
                    _timerTotal.Start(0);
                    _timerFromLast.Start(0);
                }

                if (_trigOnOff.T)
                {
                }

                if (_trigOnOff.M)
                {
                    // Elapsed milliseconds divided by 1000, 60, 60 and 24 gives days, added to the
                    // stored value; for example 172,800,000 ms adds 2.
                    TotalDays = _total + _timerTotal.GetElapseTime() / 1000 / 60 / 60 / 24;
                    DaysFromLastPM = _fromLast + _timerFromLast.GetElapseTime() / 1000 / 60 / 60 / 24;
                }

                // The maintenance check is skipped when no interval is configured or no statistics
                // item exists, because PMIntervalDays is 0 in both cases.
                if (PMIntervalDays > 0)
                {
                    _trigPMNeeded.CLK = IsPMNeeded;

                    // The edge posts the alarm once per crossing, and Reset re-arms it.
                    if (_trigPMNeeded.Q)
                    {
                        if (EnableAlarm)
                        {
                            EV.PostAlarmLog(Module, "pump on time value larger than setting interval days");
                        }
                    }
                }
                
                // Pushes the current day counts to the statistics store on every call, whether the
                // pump runs or not.
                Singleton<StatsDataManager>.Instance.Increase(Module + ".PumpOnTime", Module + " PumpOnTime", DaysFromLastPM, TotalDays);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private bool SendCmd(string str)
        {
            return _serial.Write(str + EOF);
        }

        public override void Reset()
        {
            // Clearing the triggers re-arms on/off reporting, the no-reply warning and the
            // maintenance alarm, so each can post again if its condition still holds.
            _trigPumpOn.RST = true;
            _trigPumpOff.RST = true;
            _trigReceiveStatus.RST = true;
            _trigPMNeeded.RST = true;
            // A serial error is cleared so querying resumes.
            if (StatusDry == SkyPumpState.ERROR) StatusDry = SkyPumpState.Connected;
        }

        public override void Terminate()
        {
            // The ?. guard skips a null port.
            _serial?.Close();
        }

        public override void SetPumpOnOff(bool on)
        {
            // Only sends the command. The acknowledgement arms the confirmation triggers, and
            // later status frames decide whether an info log or a warning follows.
            SendCmd(on ? SkyPumpMessage.SET_ON : SkyPumpMessage.SET_OFF);
        }
    }
    #endregion
}
