/*
 * Drives an Edwards dry pump over a serial line with short text commands and tracks its state and
 * run time. Initialize opens the port, hooks the reply and error handlers and takes control.
 * Monitor then polls the state each second and, while the pump runs, adds elapsed time to day
 * counts kept in the stats store. OnPortDataChanged decodes each reply against the last command
 * SendCmd recorded, so SendCmd sets that field before writing. A trigger armed when an on or off
 * command goes out is cleared once a reply confirms the new state, and a warning is posted if a
 * reply still shows the old state after 10 s.
 */
using System;
using System.IO.Ports;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.UI.ControlModel;
using Torrozo.Core.Util;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.DataCenter;
using Torrozo.Core.RT.Event;
using Torrozo.Core.Common.DeviceData;


namespace VirgoRT.Devices
{
    class EdwardsPump : PumpBase
    {

        /// <summary>
        /// Timer periods in milliseconds: a status poll every 1 s, control 3 s, a no-reply limit of
        /// 10*2000 = 20,000 ms (20 s), and 10 s for an on or off command to take effect.
        /// </summary>
        private const ushort CHK_ST_INTERVAL = 1*1000;
        private const ushort CHK_CONTROL_INTERVAL = 3*1000;
        private const ushort CHK_REC_INTERVAL = 10*2000;
        private const ushort CHK_PUMP_REC_INTERVAL = 10 * 1000;

        /// <summary>
        /// Day counts captured when _trigOnOff.R is set, used as the base that the run's elapsed
        /// time is added to.
        /// </summary>
        private double _total;
        private double _fromLast;

        /// <summary>
        /// Default only; the constructor replaces it with the configured port.
        /// </summary>
        private readonly String _PortNum = "COM91";
      
        /// <summary>
        /// Last known pump state: set from ?P replies (0 gives OFF, 4 gives ON), from serial errors
        /// (ERROR), and by Initialize (Disconnected or Connected).
        /// </summary>
        public EdwardsPumpState StatusDry
        {
            get;
            set;
        }

        private readonly DeviceTimer _timerQueryStatus = new DeviceTimer();
        private readonly DeviceTimer _timerControlStatus = new DeviceTimer();
        private readonly DeviceTimer _timerReceiveStatus = new DeviceTimer();
        /// <summary>
        /// Started by SendCmd for !P1 and !P2; only after these run out does a reply still showing
        /// the old state raise a warning.
        /// </summary>
        private readonly DeviceTimer _timerPumpOn = new DeviceTimer();
        private readonly DeviceTimer _timerPumpOff = new DeviceTimer();
        /// <summary>
        /// Both restart from zero together with the snapshot in Monitor and measure the time added
        /// to the day counters.
        /// </summary>
        private readonly DeviceTimer _timerTotal = new DeviceTimer();
        private readonly DeviceTimer _timerFromLast = new DeviceTimer();
      
        /// <summary>
        /// Clocked in SendCmd when an on or off command is sent, and reset when a ?P reply shows
        /// the pump in the matching state, or by Reset and Initialize.
        /// </summary>
        private readonly R_TRIG _trigPumpOn = new R_TRIG();
        private readonly R_TRIG _trigPumpOff = new R_TRIG();
        /// <summary>
        /// Clocked by Monitor after 20 s with no message; reset only by Initialize and Reset.
        /// </summary>
        private readonly R_TRIG _trigReceiveStatus = new R_TRIG();
        /// <summary>
        /// Clocked with IsRunning on each Monitor call; its outputs drive the run timers and day
        /// counters.
        /// </summary>
        private readonly RD_TRIG _trigOnOff = new RD_TRIG();
        /// <summary>
        /// Clocked with IsPMNeeded only while a PM interval is set; its output gates the PM alarm.
        /// </summary>
        private readonly R_TRIG _trigPMNeeded = new R_TRIG();

        /// <summary>
        /// Per instance. A reply is decoded by whichever command this pump was sent last, so a reply
        /// that arrives after a newer command is read as the answer to that newer command.
        /// </summary>
        private string SendData;
        private const char MSG_DELIMITER = ' ';
        private const string EOF = "\r";
        private readonly AsyncSerialPort _serial; 
        private const int _counterMax = 30;

        /// <summary>
        /// Text of the last PM time from the stats item, or empty while no item is held (before
        /// Initialize, or when the port failed to open).
        /// </summary>
        public string LastPMTime
        {
            get 
            {
                return _statPumpOnTime != null ?
                   _statPumpOnTime.LastPMTime.ToString() : "";
            }
        }
        /// <summary>
        /// Days since the last PM, stored in the stats item; reads 0 and ignores writes when no
        /// item is held. Monitor writes it while the pump runs.
        /// </summary>
        public double DaysFromLastPM
        {
            get
            {
                return _statPumpOnTime == null ? 0.0 : _statPumpOnTime.fromLastPM;
            }
            set
            {
                if (_statPumpOnTime != null)
                { _statPumpOnTime.fromLastPM = value; }
            }
        }
        /// <summary>
        /// Total running days, with the same storage rules as DaysFromLastPM.
        /// </summary>
        public double TotalDays
        { 
            get 
            {
                return _statPumpOnTime != null ? 
                    _statPumpOnTime.Total : 0.0; 
            } 
            set 
            {
                if (_statPumpOnTime != null)
                { _statPumpOnTime.Total = value; }
            } 
        }
        private StatsDataItemRFAndPump _statPumpOnTime;
        public double PMIntervalDays
        { get { return _statPumpOnTime != null ? _statPumpOnTime.PMInterval : 0.0; } }
        /// <summary>
        /// True once the since-PM days exceed the interval, e.g. 30.5 against 30; equal values
        /// don't count.
        /// </summary>
        public bool IsPMNeeded { get { return DaysFromLastPM > PMIntervalDays; } }
        /// <summary>
        /// Alarms default to on when no stats item is held.
        /// </summary>
        public bool EnableAlarm
        {
            get
            {
                if (_statPumpOnTime == null)
                { return true; }

                return _statPumpOnTime.AlarmEnable;
            }
        }

        [Subscription("IsRunning")]
        public override bool IsRunning
        {
            get { return StatusDry == EdwardsPumpState.ON; }
        }

        /// <summary>
        /// A pump whose port failed to open counts as an error, as well as one whose serial line
        /// reported a fault.
        /// </summary>
        [Subscription("IsError")]
        public override bool IsError
        {
            get { return StatusDry == EdwardsPumpState.ERROR || StatusDry == EdwardsPumpState.Disconnected; }
        }

        /// <summary>
        /// A new snapshot on each read; only the error and running flags come from the pump, the
        /// rest are fixed values.
        /// </summary>
        public override AITPumpData DeviceData
        {
            get
            {
                AITPumpData data = new AITPumpData
                {
                    DeviceName = Name,
                    DeviceModule = Module,
                    DeviceSchematicId = DeviceID,
                    DisplayName = Display,
                    IsError = IsError,
                    IsWarning = false,
                    IsOn = IsRunning,
                    IsDryPumpEnable = true,
                    IsN2PressureEnable = false,
                    IsWaterFlowEnable = false,
                };
                return data;

            }
        }

        #region constructor
        public EdwardsPump(MECF.Framework.Common.Equipment.ModuleName mod)
            : base(mod.ToString(), VirgoCommon.VirgoDevice.EdwardsPump.ToString(),
            "Edwards Pump", "")
        {
            // Port name comes from the setting "<module>.DryPump.Port"; the line runs at 9600
            // baud, 8 data bits, no parity and one stop bit.
            _PortNum = SC.GetStringValue(string.Format("{0}.DryPump.Port", mod));
            StatusDry = EdwardsPumpState.Unknown;
            _serial = new AsyncSerialPort(_PortNum, 9600, 8, Parity.None, StopBits.One, "\r\n", true);
        }
        #endregion

        #region public method
        public override bool Initialize()
        {
            base.Initialize();
            // If the port won't open, the pump is marked Disconnected and the method returns false
            // before the stats item is fetched, handlers are attached or timers are started.
            if (!_serial.Open())
            {
                StatusDry = EdwardsPumpState.Disconnected;
                EV.PostAlarmLog(Module, "Edwards Pump串口无法打开");
                return false;
            }
            _statPumpOnTime = Singleton<StatsDataManager>.Instance.GetItemRFAndPump(Module + ".PumpOnTime");
            StatusDry = EdwardsPumpState.Connected;
            _trigPumpOn.RST = true;
            _trigPumpOff.RST = true;
            _trigReceiveStatus.RST = true;

            // Handlers are attached before the first commands go out so their replies are caught.
            _serial.OnDataChanged += OnPortDataChanged;
            _serial.OnErrorHappened += OnErrorOccurred;

            // Sent back to back, so replies to / and !F0 that arrive after !C1 went out are logged
            // as the take-control reply.
            SendCmd("/");
            SendCmd("!F0");
            SendCmd("!C1");

            // The first poll comes 1 s from now, and the no-reply check after 20 s without a
            // message.
            _timerQueryStatus.Start(CHK_ST_INTERVAL);
            _timerControlStatus.Start(CHK_CONTROL_INTERVAL);
            _timerReceiveStatus.Start(CHK_REC_INTERVAL);
            return true;
        }

        /// <summary>
        /// Any serial error sets ERROR, which halts polling and the no-reply check in Monitor until
        /// Reset.
        /// </summary>
        private void OnErrorOccurred(string message)
        {
            StatusDry = EdwardsPumpState.ERROR;
            LOG.Error("[" + Module + "] edwards pump error: [" + message + "]");
        }

        private void OnPortDataChanged(string message)
        {
            // An empty message is logged and still processed; a null one makes the Split below
            // throw, and the catch logs that.
            if (string.IsNullOrEmpty(message))
                LOG.Error("[" + Module + "] edwards pump message IsNullOrEmpty");

            try
            {
                // Every message, even an unrecognised one, restarts the 20 s no-reply window.
                _timerReceiveStatus.Stop();
                _timerReceiveStatus.Start(CHK_REC_INTERVAL);

                // Keeps the text before the first line feed, then before the first carriage
                // return, so "4\r\n" gives "4".
                string reply = message.Split('\n')[0].Split('\r')[0];
                switch (SendData)
                {
                    case "/": break;
                    case "!C1":
                        EV.PostInfoLog(Module, "Take Control Edwards Pump " + QueryCmdReply(reply));
                        break;
                    case "!C0":
                        EV.PostInfoLog(Module, "Release Control Edwards Pump " + QueryCmdReply(reply));
                        break;
                    case "!P1":
                        EV.PostInfoLog(Module, "Switch on Edwards Pump " + QueryCmdReply(reply));
                        break;
                    case "!P2":
                        EV.PostInfoLog(Module, "Switch off Edwards Pump " + QueryCmdReply(reply));
                        break;
                    // Only replies 0 and 4 change the state; any other value leaves StatusDry as
                    // it was.
                    case "?P":
                        if (reply == "0")
                        {
                            StatusDry = EdwardsPumpState.OFF;

                            // A pending on command whose 10 s has run out while the pump still
                            // reads off gets the warning, and the on trigger is reset.
                            if (_trigPumpOn.Q && _timerPumpOn.IsTimeout())
                            {
                                _trigPumpOn.RST = true;
                                EV.PostMessage(Module, EventEnum.DefaultWarning, "Edwards Pump 无法打开");
                            }
                            // Logs the confirmed stop when an off command was pending, then resets
                            // the off trigger whether or not one was.
                            if (_trigPumpOff.Q)
                            {
                                EV.PostInfoLog(Module, "Edwards Pump关闭");
                            }
                            _trigPumpOff.RST = true;   
                        }

                        if (reply == "4")//Running
                        {
                            StatusDry = EdwardsPumpState.ON;

                            // Mirror of the off branch: an overdue off command while the pump
                            // still runs warns, and a pending on command is confirmed and its
                            // trigger reset.
                            if (_trigPumpOff.Q && _timerPumpOff.IsTimeout())
                            {
                                _trigPumpOff.RST = true;
                                EV.PostMessage(Module, EventEnum.DefaultWarning, "Edwards Pump 无法关闭");
                            }
                            if (_trigPumpOn.Q)
                            {
                                EV.PostInfoLog(Module, "Edwards Pump打开");
                            }
                            _trigPumpOn.RST = true; 
                        }
                        
                        break;
                    default:
                        break;
                }

            }
            catch (Exception ep)
            {
                LOG.Error("[" + Module + "] edwards pump error: [" + ep.Message + "]");
            }
        }

        /// <summary>
        /// Turns the pump's codes ERR 0 to ERR 5 into text for the logs; any other reply, such as
        /// an acknowledgement, is returned unchanged.
        /// </summary>
        public string QueryCmdReply(string cmd)
        {
            if (cmd == "ERR 0") { return "No error";}
            if (cmd == "ERR 1") { return "Invalid message";}
            if (cmd == "ERR 2") { return "Number not found";}
            if (cmd == "ERR 3") { return "Number Invalid"; }
            if (cmd == "ERR 4") { return "Parameter’s value not received"; }
            if (cmd == "ERR 5") { return "Command not possible"; }
            return cmd;
        }

        public override void Monitor()
        {
            try
            {
                // Polling stops while in ERROR. Only a serial error sets ERROR, and Reset clears it.
                if (_timerQueryStatus.IsTimeout() && StatusDry != EdwardsPumpState.ERROR)
                {
                    // The reply is decoded in OnPortDataChanged; the next poll is scheduled a full
                    // second after this send.
                    SendCmd("?P");
                    _timerQueryStatus.Start(CHK_ST_INTERVAL);
                }
                // After 20 s with no message the no-reply trigger is clocked, and the warning is
                // posted when its Q is set.
                if (_timerReceiveStatus.IsTimeout() && StatusDry != EdwardsPumpState.ERROR)
                {
                    _trigReceiveStatus.CLK = true;
                    if (_trigReceiveStatus.Q)
                    {
                        EV.PostMessage(Module, EventEnum.DefaultWarning, "Edwards Pump 没有回复");
                    }
                }

                // When R is set, the stored day counts are snapshotted and both timers restarted
                // from zero.
                _trigOnOff.CLK = IsRunning;
                if (_trigOnOff.R)
                {
                    _total = TotalDays;
                    _fromLast = DaysFromLastPM;
                    _timerTotal.Start(0);
                    _timerFromLast.Start(0);
                }

                // Recomputing from the snapshot on each call, instead of adding to the live value,
                // keeps repeated Monitor calls from counting the same time twice.
                if (_trigOnOff.M)
                {
                    // Elapsed milliseconds divided by 1000, 60, 60 and 24. For example, 172,800,000
                    // ms adds 2.0.
                    TotalDays = _total + (_timerTotal.GetElapseTime() / 1000.0 / 60 / 60 / 24);
                    // The same conversion for the since-PM counter.
                    DaysFromLastPM = _fromLast + (_timerFromLast.GetElapseTime() / 1000.0 / 60 / 60 / 24);
                }
                
                // An interval of 0, which is also what a missing stats item gives, disables the PM
                // check.
                if (PMIntervalDays > 0.0)
                {
                    _trigPMNeeded.CLK = IsPMNeeded;
                    if (_trigPMNeeded.Q)
                    {
                        // EnableAlarm only gates the alarm; the trigger is clocked either way.
                        if (EnableAlarm)
                        {
                            EV.PostAlarmLog(Module, "pump on time value larger than setting interval days");
                        }
                    }
                }

                // The current counts go to the stats store on every Monitor call, whether the pump
                // runs or not.
                Singleton<StatsDataManager>.Instance.Increase(Module + ".PumpOnTime",
                    Module + " PumpOnTime", DaysFromLastPM, TotalDays);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private bool SendCmd(string str)
        {
            // Recorded before writing so that a quick reply is decoded against this command.
            SendData = str;
            if (SendData == "!P1")
            {
                _trigPumpOn.CLK = true;
                // A 10 s window for the pump to confirm; OnPortDataChanged warns only after it has
                // run out.
                _timerPumpOn.Start(CHK_PUMP_REC_INTERVAL);
                LOG.Info("[" + Module + "] Switch on Edwards Pump");
            }
            else if (SendData == "!P2")
            {
                _trigPumpOff.CLK = true;
                _timerPumpOff.Start(CHK_PUMP_REC_INTERVAL);
                LOG.Info("[" + Module + "] Switch off Edwards Pump");
            }
            // Each command ends with a carriage return; callers ignore the returned write result.
            return _serial.Write(str + EOF);
        }
        public override void Reset()
        {
            // Re-arms all edge triggers so the on/off, no-reply and PM messages can fire again, and
            // clears a serial error so polling resumes.
            _trigPumpOn.RST = true;
            _trigPumpOff.RST = true;
            _trigReceiveStatus.RST = true;
            _trigPMNeeded.RST = true;
            if (StatusDry == EdwardsPumpState.ERROR) StatusDry = EdwardsPumpState.Connected;
            // Sends / as Initialize does; OnPortDataChanged ignores the reply.
            SendCmd("/");
        }

        public override void Terminate()
        {
            // Closes the port if one was created.
            _serial?.Close();
        }

        public override void SetPumpOnOff(bool on)
        {
            // !P1 switches on and !P2 off; SendCmd arms the matching confirmation trigger and
            // timer.
            SendCmd(on ? "!P1" : "!P2");
        }

        #endregion  


    }
}
