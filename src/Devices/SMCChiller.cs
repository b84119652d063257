/*
 * Drives a chiller over a Modbus ASCII serial link. Monitor sends a read request on a timer,
 * OnPortDataChanged decodes the reply into the feedback temperature and the status and alarm bit
 * arrays, and the next Monitor cycle turns those bits into StatusSMC, posts newly raised alarms
 * and checks feedback against the setpoint tolerance. Setpoint and on/off commands are written as
 * single-register frames through SendCmd. When module PMB is configured to share PMA's enabled
 * chiller, the port is never created, polling and sending are skipped, and the state follows only
 * the ENABLE operation.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Torrozo.Core.Util;
using MECF.Framework.Common.Communications;
using Torrozo.Core.Common.DeviceData;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Utilities;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.DataCenter;
using MECF.Framework.Common.DeviceData;
using VirgoCommon;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Tolerance;

namespace VirgoRT.Devices
{
    class SMCChiller: ChillerBase, IoHeaterController
    {
        #region Members
        private float _controlTcSetPoint;                     // 当前设定值
        private float _controlTcFeedback;                     // 当前反馈值
        /// <summary>
        /// Paces the status poll in Monitor; it is restarted with CHK_ST_INTERVAL after each
        /// request.
        /// </summary>
        private DeviceTimer _timerQueryStatus = new DeviceTimer();
        /// <summary>
        /// Tracks feedback outside the setpoint band; it is reset whenever the chiller is not
        /// running or the check is disabled.
        /// </summary>
        private ToleranceChecker _toleranceChecker = new ToleranceChecker();  // tolerance check
        private readonly double _scSetPointLimitMax;
        private readonly double _scSetPointLimitMin;
        /// <summary>
        /// Stays null when the constructor returns early for the shared PMB chiller; SendCmd and
        /// Terminate use ?. on it.
        /// </summary>
        private AsyncSerialPort _serial;
        public SMCChillerState StatusSMC { get; set; }
        private const ushort CHK_ST_INTERVAL = 300;
        /// <summary>
        /// Bits 0-15 come from reply word 4 and bits 16-31 from word 9; only bit 0 is read, as the
        /// running flag.
        /// </summary>
        private bool[] Statusflag = new bool[32];
        private bool[] LastStatusflag = new bool[32];
        /// <summary>
        /// Bits from reply words 5, 6 and 7 in that order, 16 per word, so bit 2 of word 6 lands at
        /// index 18.
        /// </summary>
        private bool[] Alarmflag = new bool[48];
        /// <summary>
        /// Values from the previous Monitor cycle, so an alarm is posted only when its bit goes
        /// from false to true.
        /// </summary>
        private bool[] LastAlarmflag = new bool[48];
        private string[] AlarmMsg = new string[48];
        /// <summary>
        /// Filled in by SetAlarmMsg; true entries are posted as alarms, the rest as warnings.
        /// </summary>
        private bool[] NeedToStop = new bool[48];
        /// <summary>
        /// Set by a serial error and cleared by Reset; polling and the state rebuild stop meanwhile.
        /// </summary>
        private bool _serialError;

        /// <summary>
        /// Tolerance settings read on every Monitor cycle; they stay null in the shared PMB case.
        /// </summary>
        private SCConfigItem _scAlarmRange;
        private SCConfigItem _scEnableAlarm;
        private SCConfigItem _scAlarmTime;
        #endregion

        #region Constructor
        /// <summary>
        /// Replaced by the {module}.{name}.Port setting unless the constructor returns early.
        /// </summary>
        string _PortNum = "COM92";

        public SMCChiller(ModuleName mod, string name) : base(mod.ToString(), name, name, "")
        {
            // Shared PMB chiller: no port, limits or tolerance settings are set up, so limits stay
            // 0 and the config items stay null.
            if (Module == "PMB" && SC.GetValue<bool>("PMB.Chiller.ChillerSameWithPMA") && SC.GetValue<bool>("PMB.Chiller.EnableChiller")) return;
            _PortNum = SC.GetStringValue(string.Format("{0}.{1}.Port", mod, Name));
            _scSetPointLimitMax = SC.GetValue<double>(Module + "." + Name + ".SetPointLimitMax");
            _scSetPointLimitMin = SC.GetValue<double>(Module + "." + Name + ".SetPointLimitMin");
            StatusSMC = SMCChillerState.Unknown;
            _scEnableAlarm = SC.GetConfigItem(Module + "." + Name + ".EnableToleranceAlarm");
            _scAlarmRange = SC.GetConfigItem(Module + "." + Name + ".ToleranceAlarmRange");
            _scAlarmTime = SC.GetConfigItem(Module + "." + Name + ".ToleranceAlarmTime");
             // 9600 baud, 7 data bits, even parity, one stop bit and CR LF line ends, the usual
             // Modbus ASCII framing.
             _serial = new AsyncSerialPort(_PortNum, 9600, 7, System.IO.Ports.Parity.Even, System.IO.Ports.StopBits.One, "\r\n", true);
             _serial.EnableLog = false;
        }

        public override bool Initialize()
        {
            base.Initialize();
            // Shared PMB chiller: only the ENABLE operation is subscribed, and its first argument
            // sets ON or OFF directly; success is reported without a port.
            if (Module == "PMB" && SC.GetValue<bool>("PMB.Chiller.ChillerSameWithPMA") && SC.GetValue<bool>("PMB.Chiller.EnableChiller"))
            {
                OP.Subscribe(string.Format("{0}.{1}", Module, RtOperation.ENABLE), (function, args) =>
                 {
                     bool enable = Convert.ToBoolean(args[0]);
                     StatusSMC = enable ? SMCChillerState.ON : SMCChillerState.OFF;
                     return true;
                 });
                return true;
            }
            // Texts are loaded before polling starts, because Monitor posts them as soon as an
            // alarm bit is seen.
            SetAlarmMsg();   
            // A port that won't open leaves the state Disconnected, which IsError reports and
            // which Monitor never overwrites with ON or OFF.
            if(!_serial.Open())
            {
                StatusSMC = SMCChillerState.Disconnected;
                EV.PostAlarmLog(Module, "SMC Chiller串口无法打开");
                return false;
            }      
            StatusSMC = SMCChillerState.Connected;
            // Data and error handlers are attached only after a successful open.
            _serial.OnDataChanged += new Action<string>(OnPortDataChanged);
            _serial.OnErrorHappened += new Action<string>(OnErrorOccurred);
            _timerQueryStatus.Start(CHK_ST_INTERVAL);            
            return true;
        }

        private void OnPortDataChanged(string message)
        {
            try
            {
                // In simulator mode the reply is ignored: the chiller is marked running, and
                // feedback copies the setpoint when the setpoint is between SetPointLimitMin and
                // half of SetPointLimitMax.
                if(SC.GetValue<bool>("System.IsSimulatorMode"))
                {
                    Statusflag[0] = true;
                    if (_controlTcSetPoint <= SetPointLimitMax / 2 && _controlTcSetPoint >= SetPointLimitMin)
                        _controlTcFeedback = _controlTcSetPoint;
                    return;
                }

                if (string.IsNullOrEmpty(message))
                {
                    LOG.Error("[" + Module + "] smc chiller message IsNullOrEmpty");
                    return;
                }
                // Only the first line is decoded. The LRC check covers the hex between the leading
                // ':' and the last two characters, which hold the LRC itself.
                string str = message.Split('\r', '\n')[0];
                if (ModbusUtility.CalculateLrc(ModbusUtility.HexToBytes(str.Substring(1, str.Length - 3))).ToString("X2") != str.Substring(str.Length - 2))
                {
                    LOG.Error("[" + Module + "] smc chiller message LRC check error");
                    return;
                }
                // Characters 3-4 hold the function code. Only read replies (03) with a byte count
                // of 0x16 = 22, the 11 registers requested in Monitor, are decoded; write echoes
                // (06) are ignored.
                switch (str.Substring(3, 2))
                {
                    case "03":
                        if (str.Substring(5, 2) == "16")
                        {
                            for (int i = 0; i < 0xB; i++)
                            {
                                // Word i starts at character 7 + 4i. The inner loop reads its four
                                // hex digits as an unsigned value, so "00FA" gives 250.
                                string hexWord = str.Substring(4 * i + 7, 4);
                                int value = 0;
                                for (int j = 3; j > -1; j--)
                                {
                                    value += (Convert.ToInt32(hexWord.Substring(j, 1), 16) * ((int)Math.Pow(16, (3 - j))));
                                }
                                switch (i)
                                {
                                    case 0:
                                        // Tenths of a degree: 250 becomes 25.0.
                                        _controlTcFeedback = (float)value / 10;
                                        break;
                                    case 4:
                                        // Bit k is tested with the mask 2^k; words 1-3, 8 and 10
                                        // are not used.
                                        for (int k = 0; k < 0x10; k++)
                                        {
                                            Statusflag[k] = Convert.ToBoolean(((int)Math.Pow(2, k)) & value);
                                        }
                                        break;
                                    case 5:
                                        for (int m = 0; m < 0x10; m++)
                                        {
                                            Alarmflag[m] = Convert.ToBoolean(((int)Math.Pow(2, m)) & value);
                                        }
                                        break;
                                    case 6:
                                        for (int n = 0; n < 0x10; n++)
                                        {
                                            Alarmflag[n + 0x10] = Convert.ToBoolean(((int)Math.Pow(2, n)) & value);
                                        }
                                        break;
                                    case 7:
                                        for (int bit = 0; bit < 0x10; bit++)
                                        {
                                            Alarmflag[bit + 0x20] = Convert.ToBoolean(((int)Math.Pow(2, bit)) & value);
                                        }
                                        break;
                                    case 9:
                                        for (int bit = 0; bit < 0x10; bit++)
                                        {
                                            Statusflag[bit + 0x10] = Convert.ToBoolean(((int)Math.Pow(2, bit)) & value);
                                        }
                                        break;
                                }
                            }
                        }
                        break;
                    case "06":
                        break;
                    default:
                        break;
                }
            }
            catch (Exception exception)
            {
                // Any parse failure, such as a message too short for Substring, is logged, and the
                // feedback and flags keep their earlier values.
                LOG.Error("[" + Module + "] smc chiller error: [" + exception.Message + "]");
            }
        }

        private void OnErrorOccurred(string message)
        {
            // Latches ERROR: Monitor stops polling and rebuilding the state until Reset clears
            // this flag.
            _serialError = true;
            StatusSMC = SMCChillerState.ERROR;
            LOG.Error("[" + Module + "] smc chiller error: [" + message + "]");
        }
        public override void Monitor()
        {
            try
            {
                if (Module == "PMB" && SC.GetValue<bool>("PMB.Chiller.ChillerSameWithPMA") && SC.GetValue<bool>("PMB.Chiller.EnableChiller")) return;

                // Polling stops after a serial error until Reset. It goes on through chiller alarms,
                // so a cleared alarm is seen.
                if (_timerQueryStatus.IsTimeout() && !_serialError)
                {
                    // Reads 11 holding registers starting at address 0 of unit 1, the layout
                    // OnPortDataChanged expects.
                    SendCmd("01030000000B");
                    _timerQueryStatus.Start(CHK_ST_INTERVAL);
                }
                // The state is rebuilt from the flags on every cycle, unless the port is lost or has
                // failed. Any alarm bit then overrides it with ERROR.
                if (StatusSMC != SMCChillerState.Disconnected && !_serialError)
                {
                    if (Statusflag[0]) StatusSMC = SMCChillerState.ON;
                    else StatusSMC = SMCChillerState.OFF;
                }

                // Any set alarm bit forces ERROR on every cycle, but it is posted only on the
                // cycle it rises: bit 18 set on two cycles in a row posts once.
                for (int i = 0; i < 48; i++)
                {
                    if (Alarmflag[i]) StatusSMC = SMCChillerState.ERROR;
                    if (Alarmflag[i] && !LastAlarmflag[i])
                    {
                        if (NeedToStop[i]) EV.PostAlarmLog(Module, AlarmMsg[i]);
                        else EV.PostWarningLog(Module, AlarmMsg[i]);
                    }
                    LastAlarmflag[i] = Alarmflag[i];
                }

                // The band is setpoint ± |range|: setpoint 20 with range -2 gives 18 to 22. An
                // alarm is posted whenever the checker reports Trig.
                if (IsRunning && _scEnableAlarm != null && _scEnableAlarm.BoolValue)
                {
                    int range = _scAlarmRange.IntValue;
                    int time = _scAlarmTime.IntValue;

                    _toleranceChecker.Monitor(_controlTcFeedback, _controlTcSetPoint - Math.Abs(range), _controlTcSetPoint + Math.Abs(range), time);
                    if (_toleranceChecker.Trig)
                    {
                        EV.PostAlarmLog(Module, Display + string.Format(" temperature out of tolerance in {0:0} seconds", time));
                    }
                }
                else
                {
                    // Reset while the chiller is off or the check is disabled, so an earlier
                    // out-of-band time does not carry over.
                    _toleranceChecker.RST = true;
                }
            }
            catch (Exception ex)
            {
                LOG.Write(ex);
            }    
        }

        void SendCmd(string str)
        {
            if (Module == "PMB" && SC.GetValue<bool>("PMB.Chiller.ChillerSameWithPMA") && SC.GetValue<bool>("PMB.Chiller.EnableChiller")) return;

            // Modbus ASCII frame: ':' prefix, the hex command, its two-digit LRC, then CR LF;
            // nothing is sent when the port was never created.
            _serial?.Write(":" + str + ModbusUtility.CalculateLrc(ModbusUtility.HexToBytes(str)).ToString("X2") + "\r\n");
        }

        public override void Reset()
        {
            // Alarm flags are not cleared here; only a new reply changes them.
            _toleranceChecker.RST = true;
            _serialError = false;
        }

        public override void Terminate()
        {
            _serial?.Close();
        }

        public override void SetChillerTemp(float value, float offset)
        {
            // Register 0x0B takes tenths of a degree after the offset is removed. Value 25 with
            // offset 0.5 gives 245, sent as 0106000B00F5. Negative values come out as 16-bit two's
            // complement hex, and Convert.ToInt16 throws outside the short range.
            short Temp = Convert.ToInt16((value - offset) * 10);
            SendCmd("0106000B" + Temp.ToString("X4"));
            // The stored setpoint is the requested value, not the offset-corrected one, and the
            // tolerance check compares feedback with it.
            _controlTcSetPoint = value;
        }

        public override void SetChillerOnOff(bool on)
        {
            // Register 0x0C: 1 switches on and 0 switches off. StatusSMC changes only when a later
            // reply reports the running bit.
            SendCmd(on ? "0106000C0001" : "0106000C0000");
        }

        public bool SetPowerOnOff(bool isOn)
        {
            SetChillerOnOff(isOn);

            return true;
        }

        public bool Ramp(float temp)
        {
            // Same write as SetChillerTemp, but the offset comes from the ChillerTemperatureOffset
            // setting; the log shows the register value in tenths.
            double offset = SC.GetValue<double>(Module + "." + Name + ".ChillerTemperatureOffset");
            Int16 Temp = Convert.ToInt16((temp - offset) * 10);
            SendCmd("0106000B" + Temp.ToString("X4"));

            _controlTcSetPoint = temp;

            LOG.Write(string.Format("{0} {1} set temperature to {2}", Module, Name, Temp));
            return true;
        }

        public float GetFeedback()
        {
            return ControlTcFeedback;
        }

        public float GetSetPoint()
        {
            return ControlTcSetPoint;
        }

        public bool GetIsOn()
        {
            return IsRunning;
        }

        [Subscription("IsRunning")]
        public override bool IsRunning
        {
            get { return StatusSMC == SMCChillerState.ON; }
        }

        [Subscription("IsError")]
        public override bool IsError
        {
            // Disconnected counts as an error, as well as ERROR.
            get { return StatusSMC == SMCChillerState.ERROR || StatusSMC == SMCChillerState.Disconnected; }
        }

        [Subscription("ControlTcSetPoint")]
        public float ControlTcSetPoint
        {
            get { return this._controlTcSetPoint; }
        }

        [Subscription("ControlTcFeedback")]
        public float ControlTcFeedback
        {
            get { return this._controlTcFeedback; }
        }

        [Subscription("CoolantInletTempFeedback")]
        public float CoolantInletTcFeedback
        {
            // These come from analog inputs, not from the serial reply.
            get { return GetAiValue(Module + ".AI_Coolant_Inlet_Temp"); }
        }

        [Subscription("CoolantOutletTempFeedback")]
        public float CoolantOutletTcFeedback
        {
            get { return GetAiValue(Module + ".AI_Coolant_Outlet_Temp"); }
        }

        public double SetPointLimitMax
        {
            get
            {
                return _scSetPointLimitMax;
            }
        }
        public double SetPointLimitMin
        {
            get
            {
                return _scSetPointLimitMin;
            }
        }
        /// <summary>
        /// FeedBack reports the coolant outlet input, not the serial ControlTcFeedback, and
        /// IsWarning is always false.
        /// </summary>
        public override AITChillerData DeviceData
        {
            get
            {
                AITChillerData data = new AITChillerData
                {
                    Module = Module,
                    DeviceName = Name,
                    DeviceModule = Module,
                    DeviceSchematicId = DeviceID,
                    DisplayName = Display,
                    IsError = IsError,
                    IsWarning = false,
                    IsPowerOn = IsRunning,
                    ScaleMax = SetPointLimitMax,
                    ScaleMin = SetPointLimitMin,
                    SetPoint = ControlTcSetPoint,
                    FeedBack = CoolantOutletTcFeedback,
                    CoolantInletFeedBack = CoolantInletTcFeedback,
                    CoolantOutletFeedBack = CoolantOutletTcFeedback,
                    Unit = "℃"
                };
                return data;
            }
        }
        #endregion
        /// <summary>
        /// Entry i describes Alarmflag bit i; NeedToStop marks the bits posted as alarms instead of
        /// warnings.
        /// </summary>
        void SetAlarmMsg()
        {
            AlarmMsg[0] = "Low level in tank";
            AlarmMsg[1] = "High circulating fluid discharge temp";
            AlarmMsg[2] = "Circulating fluid discharge temp. rise";
            AlarmMsg[3] = "Circulating fluid discharge temp.";
            AlarmMsg[4] = "High circulating fluid return temp.";
            AlarmMsg[5] = "High circulating fluid discharge pressure";
            AlarmMsg[6] = "Abnormal pump operation";
            AlarmMsg[7] = "Circulating fluid discharge pressure rise";
            AlarmMsg[8] = "Circulating fluid discharge pressure drop";
            AlarmMsg[9] = "High compressor intake temp.";
            AlarmMsg[10] = "Low compressor intake temp.";
            AlarmMsg[11] = "Low super heat temperature";
            AlarmMsg[12] = "High compressor discharge pressure";
            AlarmMsg[14] = "Refrigerant circuit pressure (high pressure side) drop";
            AlarmMsg[15] = "Refrigerant circuit pressure (low pressure side) rise";
            AlarmMsg[16] = "Refrigerant circuit pressure (low pressure side) drop";
            AlarmMsg[17] = "Compressor overload";
            AlarmMsg[18] = "Communication error";
            AlarmMsg[19] = "Memory error";
            AlarmMsg[20] = "DC line fuse cut";
            AlarmMsg[21] = "Circulating fluid discharge temp. sensor failure";
            AlarmMsg[22] = "Circulating fluid return temp. sensor failure";
            AlarmMsg[23] = "Compressor intake temp. sensor failure";
            AlarmMsg[24] = "Circulating fluid discharge pressure sensor failure";
            AlarmMsg[25] = "Compressor discharge pressure sensor failure";
            AlarmMsg[26] = "Compressor intake pressure sensor failure";
            AlarmMsg[27] = "Maintenance of pump";
            AlarmMsg[28] = "Maintenance of fan motor";
            AlarmMsg[29] = "Maintenance of compressor";
            AlarmMsg[30] = "Contact input 1 signal detection alarm";
            AlarmMsg[31] = "Contact input 2 signal detection alarm";
            AlarmMsg[32] = "Water leakage";
            AlarmMsg[33] = "Electric resistivity/conductivity level rise";
            AlarmMsg[34] = "Electric resistivity/conductivity level drop";
            AlarmMsg[35] = "Electric resistivity/conductivity sensor error";

            NeedToStop[0] = true;                         
            NeedToStop[1] = true;                         
            NeedToStop[4] = true;                         
            NeedToStop[5] = true;                          
            NeedToStop[6] = true;                         
            NeedToStop[9] = true;                         
            NeedToStop[10] = true;                        
            NeedToStop[11] = true;                        
            NeedToStop[12] = true;                        
            NeedToStop[14] = true;                        
            NeedToStop[15] = true;                        
            NeedToStop[16] = true;                        
            NeedToStop[17] = true;                         
            NeedToStop[19] = true;                        
            NeedToStop[20] = true;                        
            NeedToStop[21] = true;                        
            NeedToStop[22] = true;                        
            NeedToStop[23] = true;                        
            NeedToStop[24] = true;                        
            NeedToStop[25] = true;                        
            NeedToStop[26] = true;    
            NeedToStop[30] = true;                        
            NeedToStop[31] = true;                        
            NeedToStop[32] = true;                      
        }


    }
}
