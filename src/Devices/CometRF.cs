/*
 * Drives a bias RF generator and its matching unit over a socket, using a binary request/reply
 * frame that BuildMessage builds and OnDataChanged decodes. Initialize registers data and
 * operation entries, resets the generator, sends two setup writes and starts a thread that reads
 * eight command numbers in a loop until Terminate. Each SendCmd stores its command number and
 * transaction counter and then waits 100 ms, and OnDataChanged uses both to route the reply into
 * ParseReceiveData, which updates status, power, match positions and setpoints. Monitor tracks
 * RF-on time for PM statistics, checks forward and reflected power against configured tolerances
 * and switches RF off when an alarm trips. Operation handlers and the RfPowerBase overrides turn
 * requests into write commands.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.ErrorCenter;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.Tolerance;
using Torrozo.Core.Util;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.DataCenter;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Device.Bases;

namespace VirgoRT.Devices
{
    /// <summary>
    /// TransactionNumber and _currentCommandNumber are written by every SendCmd, whether the caller
    /// is the poll thread or an operation, and are read in OnDataChanged.
    /// </summary>
    class CometRF : RfPowerBase
    {
        /// <summary>
        /// Used only to start _timerQueryStatus in Initialize. The poll loop's pace comes from the
        /// 100 ms sleep in SendCmd, not from this value.
        /// </summary>
        private const int QUERY_INTERVAL = 500;
        protected static object _locker = new object();

        protected string _addr;

        /// <summary>
        /// Holds the frame most recently built by SendCmd until it is written to the socket.
        /// </summary>
        private static byte[] _sendData;
        /// <summary>
        /// Incremented before each frame, so the first frame carries 1. OnDataChanged accepts a
        /// reply only when its bytes 0–1 equal the current value.
        /// </summary>
        private int TransactionNumber = 0;

        /// <summary>
        /// Passed to AsyncSocketDevice as the message delimiter.
        /// </summary>
        public const string delimiter = "\r";
        protected AsyncSocketDevice _socket;
        /// <summary>
        /// Set by Monitor when an RF-on period starts. PowerOnTime measures from it.
        /// </summary>
        private DateTime _powerOnStartTime;
        /// <summary>
        /// Kept after RF goes off, so PowerOnTime goes on showing the last on-duration.
        /// </summary>
        private TimeSpan _powerOnElapsedTime;

        /// <summary>
        /// Snapshots of TotalDays and DaysFromLastPM taken at the start of an on period. Monitor
        /// adds the timer's elapsed time to these rather than to the live values, so repeated calls
        /// never add the same time twice.
        /// </summary>
        private double _total;
        private double _fromLast;
        private StatsDataItemRFAndPump _statRFOnTime;
        /// <summary>
        /// Each of these config items is looked up by the key Module.Name.&lt;item&gt; in the
        /// constructor.
        /// </summary>
        private readonly SCConfigItem _scPowerAlarmTime;
        private readonly SCConfigItem _scPowerAlarmRange;
        private readonly SCConfigItem _scReflectPowerAlarmTime;
        private readonly SCConfigItem _scReflectPowerAlarmRange;
        private readonly SCConfigItem _scPowerRange;
        /// <summary>
        /// Created in Initialize with the configured alarm time and reset at the start of each
        /// RF-on period.
        /// </summary>
        private ToleranceChecker _checkerPower;
        private ToleranceChecker _checkerReflectPower;
        /// <summary>
        /// Null when the DI is absent. RFInterlock then reports the interlock as OK.
        /// </summary>
        private readonly DIAccessor _diIntlk;

        public GeneratorStatus Status { get; set; }
        public GeneratorStatus StatusMatch { get; set; }
        public MatchingAutoMode MatchMode { get; set; }

        public int ErrorCode { get; set; }
        public bool Initialized { get; set; }
        public override float ScalePower
        {
            get { return (float)_scPowerRange.DoubleValue; }
        }

        public string Address
        {
            get { return _addr; }
        }
        public bool IsConnected
        {
            get
            {
                if (_socket == null)
                    return false;
                return _socket.IsConnected;
            }
        }
        public bool Disconnect()
        {
            return true;
        }
        /// <summary>
        /// False after a receive exception sets _commErr or while _executeErr is set. Connect
        /// clears _commErr and Reset clears _executeErr.
        /// </summary>
        public bool Communication
        {
            get { return !(_commErr || _executeErr); }
        }
        public bool Error
        {
            get { return ErrorCode > 0; }
        }
        public int MatchProcessMode
        {
            get { return (int)MatchMode; }
        }
        /// <summary>
        /// Derived from the last Status written by ParseReceiveData, OnErrorHandler or Reset. The
        /// setter discards its value.
        /// </summary>
        public override bool IsPowerOn
        {
            get { return Status == GeneratorStatus.ON; }
            set { }
        }
        public override bool IsMatchOn
        {
            get { return StatusMatch == GeneratorStatus.ON; }
            set { }
        }
        public override bool IsError
        {
            get { return Status == GeneratorStatus.ERROR; }
            set { }
        }
        public override bool IsMatchError
        {
            get { return StatusMatch == GeneratorStatus.ERROR; }
            set { }
        }
        /// <summary>
        /// Empty string until Initialize has loaded the statistics item.
        /// </summary>
        public string LastPMTime
        {
            get { return _statRFOnTime != null ? _statRFOnTime.LastPMTime.ToString() : ""; }
        }
        /// <summary>
        /// Reads and writes go straight to the statistics item. Before Initialize loads it, the
        /// getter returns 0 and the setter does nothing.
        /// </summary>
        public double DaysFromLastPM
        {
            get { return _statRFOnTime != null ? _statRFOnTime.fromLastPM : 0; }
            set { if (_statRFOnTime != null) _statRFOnTime.fromLastPM = value; }
        }
        public double TotalDays
        {
            get { return (_statRFOnTime != null ? _statRFOnTime.Total : 0); }
            set { if (_statRFOnTime != null) _statRFOnTime.Total = value; }
        }
        public double PMIntervalDays
        {
            get { return (_statRFOnTime != null ? _statRFOnTime.PMInterval : 0); }
        }
        /// <summary>
        /// A strict comparison: with an interval of 30, exactly 30.0 days is not yet due, while
        /// 30.01 is.
        /// </summary>
        public bool IsPMNeeded
        {
            get { return DaysFromLastPM > PMIntervalDays; }
        }
        /// <summary>
        /// True when no statistics item is loaded, so a PM alarm stays enabled by default.
        /// </summary>
        public bool EnableAlarm
        {
            get { return _statRFOnTime == null || _statRFOnTime.AlarmEnable; }
        }

        [SubscriptionAttribute("PowerOnTime", 0, "")]
        public string PowerOnTime
        {
            // The elapsed time is refreshed only while the polled Status is ON, so after RF goes
            // off the last duration stays frozen. Hours do not wrap: 26 h 5 min 3 s formats as
            // "26:05:03".
            get
            {
                if (IsPowerOn)
                    _powerOnElapsedTime = DateTime.Now - _powerOnStartTime;
                return string.Format("{0:00}:{1:00}:{2:00}", (int)_powerOnElapsedTime.TotalHours, _powerOnElapsedTime.Minutes, _powerOnElapsedTime.Seconds);
            }
        }

        /// <summary>
        /// Treats a missing interlock DI as OK.
        /// </summary>
        public bool RFInterlock { get { return _diIntlk == null || _diIntlk.Value; } }
        /// <summary>
        /// Every write passes through CalibrationData(value, false), including the zero that
        /// Monitor writes while RF is off. The getter returns the stored, already calibrated value.
        /// </summary>
        public override float ForwardPower
        {
            get { return _forwardPower; }
            set { _forwardPower = CalibrationData(value, false); }
        }

        /// <summary>
        /// Builds a new snapshot on every read. WorkMode and DisplayName are fixed values.
        /// </summary>
        public AITRfData DeviceData
        {
            get
            {
                return new AITRfData()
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
                    IsMatchOn = IsMatchOn,
                    MatchPositionC1 = CLoad,
                    MatchPositionC2 = CTune,
                    MatchVPP = (float)VPP,
                    MatchPresetMode = MatchProcessMode,
                    MatchPositionC1SetPoint = CLoadSet,
                    MatchPositionC2SetPoint = CTuneSet,
                    WorkMode = 1,
                    DisplayName = "Bias RF",
                };
            }
        }

        protected bool _commErr = false;
        protected bool _executeErr = false;
        /// <summary>
        /// Volatile so that the poll thread sees the flag set by Terminate on another thread.
        /// </summary>
        private volatile bool _terminated = false;

        private readonly DeviceTimer _timerQueryStatus = new DeviceTimer();
        private readonly DeviceTimer _timerTotal = new DeviceTimer();
        private readonly DeviceTimer _timerFromLast = new DeviceTimer();
        /// <summary>
        /// Clocked on every Monitor call by "setpoint above zero and RF commanded on".
        /// </summary>
        private readonly RD_TRIG _rfOnTrigger = new RD_TRIG();
        private readonly R_TRIG _ErrTrigger = new R_TRIG();
        /// <summary>
        /// Clocked by IsPMNeeded, and only while a PM interval is configured.
        /// </summary>
        private readonly R_TRIG _trigPMNeeded = new R_TRIG();
        private readonly RD_TRIG _trigOnOff = new RD_TRIG();

        /// <summary>
        /// The commanded on/off state set by SetPowerOnOff, not the polled Status. Monitor's
        /// on-time tracking and tolerance checks key off this flag.
        /// </summary>
        private bool _isPowerOn;
        /// <summary>
        /// The last command sent. Read replies carry no command number, so OnDataChanged files them
        /// under this value.
        /// </summary>
        private int _currentCommandNumber = 0;
        private float _forwardPower;

        /// <summary>
        /// Creates the socket and hooks its callbacks but does not connect; Initialize does that.
        /// The device name comes from the BiasRF entry.
        /// </summary>
        public CometRF(ModuleName mod, string address)
            : base(mod.ToString(), VirgoCommon.VirgoDevice.BiasRF.ToString())
        {
            // In simulator mode the configured address is replaced, and the replacement is the one
            // stored in _addr and used by Connect.
            if (SC.GetValue<bool>("System.IsSimulatorMode"))
            {
                address = "127.0.0.1:502";
            }
            Status = GeneratorStatus.Unknown;
            StatusMatch = GeneratorStatus.Unknown;
            MatchMode = MatchingAutoMode.Preset;
            _addr = address;
            _socket = new AsyncSocketDevice(address, delimiter);
            _socket.OnDataChanged += OnDataChanged;
            _socket.OnErrorHappened += OnErrorHandler;
            _scPowerAlarmTime = SC.GetConfigItem(base.Module + "." + base.Name + ".PowerAlarmTime");
            _scPowerAlarmRange = SC.GetConfigItem(base.Module + "." + base.Name + ".PowerAlarmRange");
            _scReflectPowerAlarmTime = SC.GetConfigItem(base.Module + "." + base.Name + ".ReflectPowerAlarmTime");
            _scReflectPowerAlarmRange = SC.GetConfigItem(base.Module + "." + base.Name + ".ReflectPowerAlarmRange");
            _scPowerRange = SC.GetConfigItem(base.Module + "." + base.Name + ".PowerRange");

            // These calibration items feed CalibrationData in SetPower, in the ForwardPower setter
            // and in the 1206 reply.
            _scEnableCalibration = SC.GetConfigItem(base.Module + "." + base.Name + ".EnableCalibration");
            _scCalibrationTable = SC.GetConfigItem(base.Module + "." + base.Name + ".CalibrationTable");
            _scRFPhysicalMaxPower = SC.GetConfigItem(base.Module + "." + base.Name + ".RFPhysicalMaxPower");
            _scCurrentRFMaxPower = SC.GetConfigItem(base.Module + "." + base.Name + ".CurrentRFMaxPower");

            _diIntlk = IO.DI[base.Module + ".DI_Generator_Hardware_Interlock"];

            Initialized = false;
        }

        /// <summary>
        /// Marks both generator and match as ERROR. The state holds until a 8000 or 9201 reply with
        /// a mapped value, or a Reset, overwrites it.
        /// </summary>
        private void OnErrorHandler(ErrorEventArgsDevice args)
        {
            Status = GeneratorStatus.ERROR;
            StatusMatch = GeneratorStatus.ERROR;
            LOG.Error(base.Module + " Comet RF Error " + args.Reason);
        }

        /// <summary>
        /// 设备初始化
        /// </summary>
        /// <returns></returns>
        public override bool Initialize()
        {
            // Runs the base initialization before this class registers its own entries.
            base.Initialize();

            DATA.Subscribe(Module + "." + Name + ".DeviceData", () => DeviceData);

            // Connect returns true without waiting for the connection, so Initialize goes on
            // whether or not the socket is up.
            Connect();
            // Until this is loaded, the PM and total-days properties return their defaults.
            _statRFOnTime = Singleton<StatsDataManager>.Instance.GetItemRFAndPump(Module + ".BiasRfOnTime");
            _timerQueryStatus.Start(QUERY_INTERVAL);
            _checkerPower = new ToleranceChecker(_scPowerAlarmTime.DoubleValue);
            _checkerReflectPower = new ToleranceChecker(_scReflectPowerAlarmTime.DoubleValue);

            // Lets an operator reconnect after a communication error without restarting.
            OP.Subscribe(Module + "." + Name + ".Reconnect", (cmd, args) =>
            {
                return this.Connect();
            });
            OP.Subscribe(Module + "." + Name + "." + AITRfOperation.POWER_ON_OFF, Operation_POWER_ON_OFF);
            OP.Subscribe(Module + "." + Name + "." + AITRfOperation.SET_POWER, Operation_SET_POWER);
            OP.Subscribe(Module + "." + Name + "." + AITRfOperation.SET_MATCH_PRESET_POWER, Operation_SET_MATCH_PRESET_POWER);
            OP.Subscribe(Module + "." + Name + "." + AITRfOperation.SET_MATCH_PRESET_MODE, Operation_SET_MATCH_PRESET_MODE);
            OP.Subscribe(Module + "." + Name + "." + AITRfOperation.SET_MATCH_C1, Operation_SET_MATCH_C1);
            OP.Subscribe(Module + "." + Name + "." + AITRfOperation.SET_MATCH_C2, Operation_SET_MATCH_C2);
            OP.Subscribe(Module + "." + Name + "." + AITRfOperation.SET_MATCH_C1_C2, Operation_SET_MATCH_C1_C2);

            // Reports the raw socket connection, not the Communication property, which also
            // reflects receive and execute errors.
            DATA.Subscribe(Module + "." + Name + ".CommunicationStatus", () => (_socket != null && _socket.IsConnected));
            DATA.Subscribe(Module + ".BiasMatch.C1", () => CLoad);
            DATA.Subscribe(Module + ".BiasMatch.C2", () => CTune);
            DATA.Subscribe(Module + ".BiasMatch.VPP", () => VPP);
            DATA.Subscribe(Module + ".BiasMatch.MatchProcessMode", () => (int)MatchMode);

            // Reset writes 1001 with 9 and sets both statuses to OFF. Together with the next two
            // writes it runs on the calling thread, at 100 ms per command.
            Reset();
            
            // 设置本地
            SendCmd(Mode.Write, 1201, 0);

            // 设置匹配模式为NETWORK
            SendCmd(Mode.Write, 8201, 2);

            // This thread polls until Terminate, and each SendCmd takes at least 100 ms. A full
            // pass of eight reads therefore takes at least 800 ms.
            var keepGetStatusThread = new Thread(() =>
            {
                while (!_terminated)
                {
                    //get rf status
                    SendCmd(Mode.Read, 8000, 1);

                    //get forward power
                    SendCmd(Mode.Read, 8021, 1);

                    //get reflected power
                    SendCmd(Mode.Read, 8022, 1);

                    // The 9201 reply sets StatusMatch through ParseReceiveData.
                    SendCmd(Mode.Read, 9201, 1);

                    SendCmd(Mode.Read, 9202, 1);

                    // get load position
                    SendCmd(Mode.Read, 9203, 1);

                    // get tune position
                    SendCmd(Mode.Read, 9204, 1);

                    // get VPP correction
                    SendCmd(Mode.Read, 9251, 1);
                }
            });
            // The thread is never joined. Only Terminate ends it, and the flag is checked only
            // between full passes.
            keepGetStatusThread.Start();

            // Returns true whatever the connection or setup outcome.
            return true;
        }

        /// <summary>
        /// Clears _commErr first, so Communication reads true again until the next receive
        /// exception. It always returns true.
        /// </summary>
        public virtual bool Connect()
        {
            _commErr = false;
            _socket?.Connect(_addr);
            return true;
        }
        /// <summary>
        /// Reply layout: bytes 0–1 are the transaction number, byte 6 the address, byte 7 the
        /// function code, and from byte 8 on the payload for that function code.
        /// </summary>
        public void OnDataChanged(byte[] rawMessage)
        {
            try
            {
                // Assembles bytes 0 and 1 high byte first, matching BuildMessage, on a
                // little-endian host. For example 00 2A gives 42. A reply to any earlier request
                // fails this check and is dropped.
                int replyNumber = BitConverter.ToInt32(new byte[] { rawMessage[1], rawMessage[0], 0, 0 }, 0);
                if (replyNumber != TransactionNumber)
                {
                    if(!SC.GetValue<bool>("System.IsSimulatorMode")) LOG.Error("RF transaction number is different");
                    return;
                }
                // An address mismatch is only logged. Processing of the frame goes on.
                if (rawMessage[6] != _address)
                {
                    LOG.Error("RF invalid address byte");
                }
                if (rawMessage[7] == _read)
                {
                    // Byte 8 is the payload byte count. A count of 4 means a 32-bit integer; any
                    // other count is read as that many ASCII characters from byte 9, which is the
                    // form the fault and warning text commands use.
                    if (rawMessage[8] == 4)
                    {
                        // Big-endian: 00 16 E3 60 gives 1500000, which a 8021 reply turns into a
                        // forward power of 1500.
                        int value = BytesToInt(new byte[] { rawMessage[9], rawMessage[10], rawMessage[11], rawMessage[12] }, 0);
                        ParseReceiveData(_currentCommandNumber, value);
                    }
                    else
                    {
                        string strMessage = Encoding.ASCII.GetString(rawMessage, 9, Convert.ToInt32(rawMessage[8]));
                        ParseReceiveData(_currentCommandNumber, 0, strMessage);
                    }
                }
                else if (rawMessage[7] == _write)
                {
                    // Write replies echo the command number in bytes 8–9 and the value in bytes
                    // 10–13, so they are parsed under the echoed command rather than
                    // _currentCommandNumber.
                    int commandNumber = BitConverter.ToInt32(new byte[] { rawMessage[9], rawMessage[8], 0, 0 }, 0);
                    int parameterValue = BytesToInt(new byte[] { rawMessage[10], rawMessage[11], rawMessage[12], rawMessage[13] }, 0);
                    ParseReceiveData(commandNumber, parameterValue);
                }
                else if (rawMessage[7] == _readInvalid)
                {
                    // Byte 8 holds the exception code. It is logged in hex next to the last
                    // command sent.
                    int errorData = BitConverter.ToInt32(new byte[] { rawMessage[8], 0, 0, 0 }, 0);
                    LOG.Error(Module + " [" + base.Display + " Read] invalid request, Command Number is " + _currentCommandNumber + ", Exception Code is 0x" + errorData.ToString("X"));
                }
                else if (rawMessage[7] == _writeInvalid)
                {
                    int errorData = BitConverter.ToInt32(new byte[] { rawMessage[8], 0, 0, 0 }, 0);
                    LOG.Error(Module + " [" + base.Display + " Write] invalid request, Command Number is " + _currentCommandNumber + ", Exception Code is 0x" + errorData.ToString("X"));
                }
                else
                {
                    LOG.Error("RF invalid function code");
                }
            }
            catch (Exception ex)
            {
                // Any exception sets _commErr, including an index past the end of a short frame,
                // so Communication goes false until Connect runs.
                _commErr = true;
                LOG.Write("RF failed：" + ex.ToString());
            }
        }

        /// <summary>
        /// Maps a command number and its scaled value to device state. A value not listed leaves
        /// the state unchanged, and unknown command numbers fall to default and are ignored.
        /// </summary>
        private void ParseReceiveData(int cometCommand, int value, string sValue = "")
        {
            //get rf status

            switch (cometCommand)
            {
                case 8000:
                    // 1 → OFF, 2 → ON, 3 → ERROR. Values 0, 4, 5, 6 and any others leave Status as
                    // it was.
                    switch (value)
                    {
                        case 0:
                            break;
                        case 1:
                            Status = GeneratorStatus.OFF;
                            break;
                        case 2:
                            Status = GeneratorStatus.ON;
                            break;
                        case 3:
                            Status = GeneratorStatus.ERROR;
                            break;
                        case 4:
                            break;
                        case 5:
                            break;
                        case 6:
                            break;
                    }
                    break;

                //获取RF正向功率
                case 8021:
                    // Integer division runs before the float setter, so 1500999 becomes 1500 and
                    // the fraction is lost.
                    ForwardPower = value / 1000;
                    break;

                //获取RF反射功率
                case 8022:
                    // Same integer division as forward power: 25600 becomes 25.
                    ReflectPower = value / 1000;
                    break;

                //获取RF状态的故障信息索引
                case 8100:
                    break;

                //获取RF状态故障 1
                case 8101:
                    // Odd codes from 8101 to 8115 arrive as text, because their byte count is not
                    // 4. The even codes that follow each one arrive as integers.
                    LOG.Info(Module + " [" + base.Display + " Read] RF Error 1 is " + sValue);
                    break;

                case 8102:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Error 1 state is " + value);
                    break;

                //获取RF状态故障 2
                case 8103:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Error 2 is " + sValue);
                    break;

                case 8104:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Error 2 state is " + value);
                    break;

                //获取RF状态故障 3
                case 8105:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Error 3 is " + sValue);
                    break;

                case 8106:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Error 3 state is " + value);
                    break;

                //获取RF状态故障 4
                case 8107:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Error 4 is " + sValue);
                    break;

                case 8108:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Error 4 state is " + value);
                    break;

                //获取RF状态故障 5
                case 8109:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Error 5 is " + sValue);
                    break;

                case 8110:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Error 5 state is " + value);
                    break;

                //获取RF状态故障 6
                case 8111:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Error 6 is " + sValue);
                    break;

                case 8112:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Error 6 state is " + value);
                    break;

                //获取RF状态故障 7
                case 8113:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Error 7 is " + sValue);
                    break;

                case 8114:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Error 7 state is " + value);
                    break;

                //获取RF状态故障 8
                case 8115:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Error 8 is " + sValue);
                    break;

                case 8116:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Error 8 state is " + value);
                    break;

                //获取RF状态的警告数量
                case 8150:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Number of warnings is " + value);
                    break;

                //获取RF状态警告 1
                case 8151:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Warning 1 is " + sValue);
                    break;

                //获取RF状态警告 2
                case 8152:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Warning 2 is " + sValue);
                    break;

                //获取RF状态警告 3
                case 8153:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Warning 3 is " + sValue);
                    break;

                //获取RF状态警告 4
                case 8154:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Warning 4 is " + sValue);
                    break;

                //获取RF状态警告 5
                case 8155:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Warning 5 is " + sValue);
                    break;

                //获取RF状态警告 6
                case 8156:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Warning 6 is " + sValue);
                    break;

                //获取RF状态警告 7
                case 8157:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Warning 7 is " + sValue);
                    break;

                //获取RF状态警告 8
                case 8158:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Warning 8 is " + sValue);
                    break;

                //获取RF状态警告 9
                case 8159:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Warning 9 is " + sValue);
                    break;

                //获取RF状态警告 10
                case 8160:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Warning 10 is " + sValue);
                    break;

                //获取RF状态警告 11
                case 8161:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Warning 11 is " + sValue);
                    break;

                //获取RF状态警告 12
                case 8162:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Warning 12 is " + sValue);
                    break;

                //获取RF状态警告 13
                case 8163:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Warning 13 is " + sValue);
                    break;

                //获取RF状态警告 14
                case 8164:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Warning 14 is " + sValue);
                    break;

                //获取RF状态警告 15
                case 8165:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Warning 15 is " + sValue);
                    break;

                case 8166:
                    LOG.Info(Module + " [" + base.Display + " Read] RF Warning 16 is " + sValue);
                    break;

                case 9201:
                    // 0 → OFF. 1, 2, 11 and 12 → ON. 21 → ERROR. Other values leave StatusMatch
                    // unchanged.
                    switch (value)
                    {
                        case 0:
                            StatusMatch = GeneratorStatus.OFF;
                            break;
                        case 1:
                            StatusMatch = GeneratorStatus.ON;
                            break;
                        case 2:
                            StatusMatch = GeneratorStatus.ON;
                            break;
                        case 11:
                            StatusMatch = GeneratorStatus.ON;
                            break;
                        case 12:
                            StatusMatch = GeneratorStatus.ON;
                            break;
                        case 21:
                            StatusMatch = GeneratorStatus.ERROR;
                            break;
                    }
                    break;

                case 9202:
                    switch (value)
                    {
                        case 0:
                            break;

                        case 1:
                            break;
                    }
                    break;
                //get load position
                case 9203:
                    // Positions arrive in tenths: 455 gives 45.5.
                    CLoad = (float)(value) / 10;
                    break;

                //get tune position
                case 9204:
                    CTune = (float)(value) / 10;
                    break;

                case 9205:
                    break;

                case 9206:
                    break;

                case 9210:
                    break;

                case 9212:
                    break;

                //get VPP correction
                case 9251:
                    // Integer division before assignment: 2750 gives 2.
                    VPP = value / 1000;
                    break;

                //get rf on/off status
                case 1001:
                    switch (value)
                    {
                        case 0:
                            break;
                        case 1:
                            break;
                        case 9:
                            break;
                    }
                    break;

                //get local/remote status
                case 1201:
                    switch (value)
                    {
                        case 0:
                            break;
                        case 1:
                            break;
                        case 2:
                            break;
                    }
                    break;

                //获取RF 功率SP
                case 1206:
                    // The setpoint arrives in thousandths and is divided as an integer, then
                    // calibrated back when calibration is enabled. For example, 150000 gives 150.
                    PowerSetPoint = _scEnableCalibration.BoolValue ? CalibrationData(value / 1000, false) : value / 1000;
                    break;

                //设置调配盒匹配模式
                case 8201:
                    switch (value)
                    {
                        case 1:
                            break;
                        case 2:
                            break;
                    }
                    break;

                //获取Auto Mode匹配模式(调配盒设置)
                case 8202:
                    // The poll loop never reads 8202, so MatchMode changes only when the echo of a
                    // SetMatchingAutoMode write arrives here. 0 → Hold, 1 → Preset.
                    switch (value)
                    {
                        case 0:
                            MatchMode = MatchingAutoMode.Hold;
                            break;

                        case 1:
                            MatchMode = MatchingAutoMode.Preset;
                            break;
                    }
                    break;

                case 8203:
                    // Echo of a SetMatchPosition write, in tenths: 455 sets the setpoint to 45.5.
                    CLoadSet = (float)(value) / 10;
                    break;

                case 8204:
                    CTuneSet = (float)(value) / 10;
                    break;

                default:
                    break;
            }
        }

        #region IRFPower members

        /// <summary>
        /// Expected to be called once per cycle. The on-time statistics, tolerance alarms and the
        /// zeroing of readings all depend on its repeated calls.
        /// </summary>
        public override void Monitor()
        {
            // Uses the commanded flag, not the polled Status, so on-time and tolerance checks
            // begin the moment RF is commanded on with a non-zero setpoint.
            _rfOnTrigger.CLK = PowerSetPoint > 0 && _isPowerOn; // if power is not 0 and powerOn flag is 1

            // Start of an on period: snapshot the day counters, restart both timers from zero,
            // record the start time and reset both checkers with the current alarm times.
            if (_rfOnTrigger.R)
            {
                _total = TotalDays;
                _fromLast = DaysFromLastPM;
                _timerTotal.Start(0);
                _timerFromLast.Start(0);
                _powerOnStartTime = DateTime.Now;
                _checkerPower.Reset(_scPowerAlarmTime.DoubleValue);
                _checkerReflectPower.Reset(_scReflectPowerAlarmTime.DoubleValue);
            }

            if (_rfOnTrigger.M)
            {
                // The elapsed milliseconds are converted to days. For example, 129,600,000 ms
                // adds 1.5.
                TotalDays = _total + _timerTotal.GetElapseTime() / 1000.0 / 60.0 / 60.0 / 24.0;
                DaysFromLastPM = _fromLast + _timerFromLast.GetElapseTime() / 1000.0 / 60.0 / 60.0 / 24.0;
                // The window is the setpoint ± the alarm range. With setpoint 500 and range 20,
                // forward power must stay within [480, 520]. Staying outside for the alarm time
                // trips the checker.
                _checkerPower.Monitor(ForwardPower, PowerSetPoint - _scPowerAlarmRange.DoubleValue, PowerSetPoint + _scPowerAlarmRange.DoubleValue, _scPowerAlarmTime.DoubleValue);
                if (_checkerPower.Trig)
                {
                    EV.PostAlarmLog(string.Format("{0}", Module), string.Format("{0} Forward power {1:0} out of range[{2:0},{3:0}] in {4:0} seconds", Display, ForwardPower, PowerSetPoint - _scPowerAlarmRange.DoubleValue, PowerSetPoint + _scPowerAlarmRange.DoubleValue, _scPowerAlarmTime.DoubleValue));
                    // Sends RF off and clears _isPowerOn, so on the next Monitor call
                    // _rfOnTrigger.CLK is false and the readings are zeroed.
                    SetPowerOnOff(false, out _);
                }
                // Double.MinValue as the lower bound leaves only the upper limit in force for
                // reflected power.
                _checkerReflectPower.Monitor(ReflectPower, Double.MinValue, _scReflectPowerAlarmRange.DoubleValue, _scReflectPowerAlarmTime.DoubleValue);
                if (_checkerReflectPower.Trig)
                {
                    EV.PostAlarmLog(string.Format("{0}", Module), string.Format("{0} Reflect power {1:0} out of range[0,{2:0}] in {3:0} seconds", Display, ReflectPower, _scReflectPowerAlarmRange.DoubleValue, _scReflectPowerAlarmTime.DoubleValue));
                    SetPowerOnOff(false, out _);
                }
            }

            // With no interval configured, the PM alarm is skipped. Otherwise it is posted only
            // when EnableAlarm is true.
            if (PMIntervalDays > 0)
            {
                _trigPMNeeded.CLK = IsPMNeeded;
                if (_trigPMNeeded.Q)
                {
                    if (EnableAlarm)
                    {
                        EV.PostAlarmLog(string.Format("{0}", Module), string.Format("rf on time value larger than setting interval days"));
                    }
                }
            }

            // Persists the accumulated day counters to the statistics store when _rfOnTrigger.T is
            // set.
            if (_rfOnTrigger.T)
                Singleton<StatsDataManager>.Instance.Increase(Module + ".BiasRfOnTime", Module + " RfOnTime", DaysFromLastPM, TotalDays);

            // While RF is not commanded on, both readings are forced to zero on every cycle,
            // overwriting whatever the poll thread last stored.
            if (!_rfOnTrigger.CLK)
            {
                ForwardPower = 0;
                ReflectPower = 0;
            }

            // The base monitor runs last, after this class has updated its values.
            base.Monitor();
        }

        public override void Terminate()
        {
            // The poll loop checks this flag only before each pass, so up to eight more sends may
            // run after the flag is set.
            _terminated = true;
            _socket?.Dispose();
        }
        public override void SetPower(float val)
        {
            // Calibration converts the requested power to the value sent to the device. The 1206
            // reply applies CalibrationData in the reverse direction.
            float sendValue = !_scEnableCalibration.BoolValue ? val : CalibrationData(val, true);
            
            // The cast binds before the multiplication: 150.7 becomes 150 and is sent as 150000.
            SendCmd(Mode.Write, 1206, (int)sendValue * 1000);
        }

        public override bool SetPowerOnOff(bool on, out string str)
        {
            str = "";

            // The commanded flag is stored before the write is sent, and the method returns true
            // whatever the device replies.
            _isPowerOn = on;
            SendCmd(Mode.Write, 1001, on ? 1 : 0);
            return true;
        }

        public override bool SetMatchingAutoMode(bool on, out string str)
        {
            str = "";

            // On sends 1 (Preset) and off sends 0 (Hold), the same values ParseReceiveData maps
            // back into MatchMode.
            SendCmd(Mode.Write, 8202, on ? 1 : 0);
            return true;
        }

        /// <summary>
        /// Each position is checked on its own against [0, 100] and sent in tenths (45.5 → 455). An
        /// out-of-range value is skipped without error, and the method returns true either way.
        /// </summary>
        public override bool SetMatchPosition(double c1, double c2, out string reason)
        {
            reason = string.Empty;
            if (c1 <= 100 && c1 >= 0)
            {
                SendCmd(Mode.Write, 8203, (int)(c1 * 10));
                reason = $"Match position C1 set to {c1} ";
            }
            if (c2 <= 100 && c2 >= 0)
            {
                SendCmd(Mode.Write, 8204, (int)(c2 * 10));
                reason += $"Match position C2 set to {c2}";
            }

            return true;
        }


        #endregion

        /// <summary>
        /// Announces RF on/off and setpoint commands, records the command number, sends the frame
        /// and then sleeps 100 ms so that the reply can arrive before the next send. It always
        /// returns true.
        /// </summary>
        private bool SendCmd(Mode mode, int command, int argument)
        {
            if (command == 1001 && argument == 0)
            {
                EV.PostInfoLog(Module, "Bias Generator send RF off");
            }
            else if (command == 1001 && argument == 1)
            {
                EV.PostInfoLog(Module, "Bias Generator send RF on");
            }

            if (command == 1206)
            {
                // Logs whole watts: an argument of 150000 appears as [150W].
                EV.PostInfoLog(Module, string.Format("Bias Generator send [{0}W]", argument / 1000));
            }

            // Set before the write so that a read reply arriving afterwards is filed under this
            // command.
            _currentCommandNumber = command;
            _sendData = BuildMessage(mode, command, argument);
            _socket?.Write(_sendData);
            Thread.Sleep(100);

            return true;
        }

        /// <summary>
        /// For a read of 8021 with transaction 1 the frame is 00 01 00 00 00 06 0A 41 1F 55 00 01.
        /// Each call advances TransactionNumber, so build each frame only once, right before it is
        /// sent.
        /// </summary>
        protected byte[] BuildMessage(Mode mode, int commandNumber, int argumentNumber)
        {
            List<byte> data = new List<byte>();

            TransactionNumber += 1;
            // Wraps 65535 to 0 so that the value fits the two-byte field.
            if (TransactionNumber > 65535)      //It's the normal 16 Bit Wrap
                TransactionNumber = 0;

            // TransactionNumber Hi-Byte
            data.Add(BitConverter.GetBytes(TransactionNumber)[1]);
            // TransactionNumber Lo-Byte
            data.Add(BitConverter.GetBytes(TransactionNumber)[0]);
            // Protocol Identifier Hi-Byte is always 0
            data.Add(ProtocolIdentifierHighByte);
            // Protocol Identifier Lo-Byte is always 0
            data.Add(ProtocolIdentifierLowByte);

            //Length Hi-Byte
            //Length Lo-Byte

            if (mode == Mode.Read)
            {
                data.Add(0x00);//长度的高 8 位
                data.Add(0x06);//长度的低 8 位
            }
            else if (mode == Mode.Write)
            {
                data.Add(0x00);//长度的高 8 位
                data.Add(0x08); //长度的低 8 位
            }

            // 从机地址
            data.Add(_address);

            // 功能码
            if (mode == Mode.Read)
            {
                data.Add(_read);
            }
            else if (mode == Mode.Write)
            {
                data.Add(_write);
            }

            // Command Number Hi-Byte
            data.Add(BitConverter.GetBytes(commandNumber)[1]);
            // Command Number Lo-Byte
            data.Add(BitConverter.GetBytes(commandNumber)[0]);

            // argument Number Hi-Byte
            if (mode == Mode.Read)
            {
                // Read requests always carry 00 01 here.
                data.Add(0x00); //WireLen
                data.Add(0x01);
            }
            else if (mode == Mode.Write)
            {
                // The write argument goes out high byte first, the same order BytesToInt uses to
                // decode replies.
                data.Add(BitConverter.GetBytes(argumentNumber)[3]); //WireLen
                data.Add(BitConverter.GetBytes(argumentNumber)[2]);
                data.Add(BitConverter.GetBytes(argumentNumber)[1]);
                data.Add(BitConverter.GetBytes(argumentNumber)[0]);
            }

            return data.ToArray();
        }


        /// <summary>
        /// Big-endian decode: {0x00, 0x00, 0x01, 0xC8} gives 456.
        /// </summary>
        public int BytesToInt(byte[] src, int offset)
        {
            return (src[offset + 3] & 0xFF)
                    | ((src[offset + 2] & 0xFF) << 8)
                    | ((src[offset + 1] & 0xFF) << 16)
                    | ((src[offset] & 0xFF) << 24);
        }

        /// <summary>
        /// Inverse of BytesToInt: 1500000 gives 00 16 E3 60.
        /// </summary>
        public byte[] IntToBytes(int value)
        {
            byte[] src = new byte[4];
            src[0] = (byte)((value >> 24) & 0xFF);
            src[1] = (byte)((value >> 16) & 0xFF);
            src[2] = (byte)((value >> 8) & 0xFF);
            src[3] = (byte)(value & 0xFF);
            return src;
        }
        public override void Reset()
        {
            // Resets the RF-on, error and PM triggers so that the next Monitor call starts from a
            // clean edge state.
            _rfOnTrigger.RST = true;
            _ErrTrigger.RST = true;
            _trigPMNeeded.RST = true;

            // reset
            SendCmd(Mode.Write, 1001, 9);
            // Set locally right away. The next 8000 and 9201 poll replies replace these values.
            Status = GeneratorStatus.OFF;
            StatusMatch = GeneratorStatus.OFF;
            _executeErr = false;

            // Reconnects only after a receive exception has set _commErr.
            if(_commErr)
            {
                Connect();
            }

        }

        /// <summary>
        /// Releases the socket if Terminate was never called.
        /// </summary>
        ~CometRF()
        {
            _socket?.Dispose();
        }

        #region Operation
        private bool Operation_POWER_ON_OFF(out string reason, int time, object[] param)
        {
            // Convert.ToBoolean on a string accepts only "true" or "false", ignoring case, and
            // throws for any other text.
            SetPowerOnOff(Convert.ToBoolean((string)param[0]), out reason);
            return true;
        }

        private bool Operation_SET_POWER(out string reason, int time, object[] param)
        {
            reason = "";
            // Convert.ToUInt16 limits the power to 0–65535 and throws for values outside that
            // range.
            var power = Convert.ToUInt16(param[0]);
            SetPower(power);
            return true;
        }

        private bool Operation_SET_MATCH_PRESET_POWER(out string reason, int time, object[] param)
        {
            reason = "";
            // Takes the same path as SET_POWER and writes the 1206 setpoint.
            var power = Convert.ToUInt16(param[0]);
            SetPower(power);
            return true;
        }

        private bool Operation_SET_MATCH_PRESET_MODE(out string reason, int time, object[] param)
        {
            var mode = (BiasRfMatchMode)Enum.Parse(typeof(BiasRfMatchMode), (string)param[0], true);
            reason = "";
            // Auto maps to auto mode off, which writes 0 (Hold) to 8202, as in RfPowerRoutine.
            // Preset and Position write 1 (Preset).
            if (mode == BiasRfMatchMode.Auto)
                SetMatchingAutoMode(false, out reason);
            else
                SetMatchingAutoMode(true, out reason);
            return true;
        }

        private bool Operation_SET_MATCH_C1(out string reason, int time, object[] param)
        {
            // In Hold mode the request is accepted and returns true with an empty reason, without
            // sending anything.
            if (MatchMode == MatchingAutoMode.Hold)
            {
                reason = string.Empty;
                return true;
            }
            var c1 = (float)Convert.ToDouble((string)param[0]);
            reason = string.Format("Set RF match position c1 :{0}", c1);
            // An out-of-range value still returns true and a reason, but nothing is sent.
            if (c1 <= 100 && c1 >= 0)
            {
                SendCmd(Mode.Write, 8203, (int)(c1 * 10));
            }
            return true;
        }

        private bool Operation_SET_MATCH_C2(out string reason, int time, object[] param)
        {
            // Same as C1: in Hold mode nothing is sent and the request still succeeds.
            if (MatchMode == MatchingAutoMode.Hold)
            {
                reason = string.Empty;
                return true;
            }
            var c2 = (float)Convert.ToDouble((string)param[0]);
            reason = string.Format("Set RF match position c2 :{0}", c2);
            if (c2 <= 100 && c2 >= 0)
            {
                SendCmd(Mode.Write, 8204, (int)(c2 * 10));
            }
            return true;
        }

        private bool Operation_SET_MATCH_C1_C2(out string reason, int time, object[] param)
        {
            // Both strings are parsed to double; range checks and sending follow SetMatchPosition.
            return SetMatchPosition(Convert.ToDouble((string)param[0]), Convert.ToDouble((string)param[1]), out reason);
        }
        #endregion

        // RF Generator
        private static byte ProtocolIdentifierHighByte = 0x00;
        /// <summary>
        /// Both protocol identifier bytes are written as zero in every request.
        /// </summary>
        private static byte ProtocolIdentifierLowByte = 0x00;

        /// <summary>
        /// Written into byte 6 of each request and compared against byte 6 of each reply.
        /// </summary>
        private static byte _address = 0x0A;

        /// <summary>
        /// Function code for read requests. Replies with this code carry a byte count in byte 8.
        /// </summary>
        private static byte _read = 0x41;
        /// <summary>
        /// Function code for write requests. Replies with this code echo the command number and
        /// value.
        /// </summary>
        private static byte _write = 0x42;
        /// <summary>
        /// Each error code is the matching request code plus 0x80 (0x41 + 0x80 = 0xC1). Only the
        /// exception code in byte 8 is logged.
        /// </summary>
        private static byte _readInvalid = 0xC1;
        private static byte _writeInvalid = 0xC2;
    }


}
