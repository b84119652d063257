/*
 * Drives an RF matching unit over a 9600-baud serial link whose messages end in a carriage return.
 * Initialize opens the port, attaches the receive and error handlers, publishes the C1 and C2
 * readings and registers operations, then sends "S3" once. After that, Monitor polls with "$APRR"
 * every QUERY_INTERVAL milliseconds. Replies arrive asynchronously in SerialPortDataReceived,
 * which turns "S3" replies into WorkMode, TuneMode1/2 and VPP, and "$APRR" replies into
 * TunePosition1/2. Position commands encode each capacitor value in tenths as three hex digits,
 * and Terminate sends "SP" before closing the port.
 */
using System;
using System.IO.Ports;
using Torrozo;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using MECF.Framework.Common.Communications;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using VirgoCommon;

namespace VirgoRT.Devices
{
    class AdTecMatch : RfMatchBase
    {
        /// <summary>
        /// Created in the constructor, opened in Initialize, and closed either by Terminate or by
        /// the finalizer.
        /// </summary>
        readonly AsyncSerialPort _serial;

        /// <summary>
        /// S3头长度
        /// </summary>
        private const ushort S3_HEAD_LENGTH = 2;

        #region Analog Input

        /// <summary>
        /// 调谐模式
        /// </summary>
        [Subscription("MatchWorkMode")]
        public EnumRfMatchTuneMode WorkMode { get; set; }

        /// <summary>
        /// 电容1位置
        /// </summary>
        public float C1 { get; set; }
        /// <summary>
        /// 电容2位置
        /// </summary>
        public float C2 { get; set; }

        /// <summary>
        /// 偏压电压
        /// </summary>
        [Subscription("VPP")]
        public ushort VPP { get; set; }

        #endregion

        #region implement abstract
        public override AITRfMatchData DeviceData
        {
            get
            {
                AITRfMatchData matchData = new AITRfMatchData
                {
                };
                return matchData;
            }
        }
        #endregion

        readonly DeviceTimer _timerQueryStatus = new DeviceTimer();
        /// <summary>
        /// Poll period in milliseconds, shared by the first timer start and every restart in
        /// Monitor.
        /// </summary>
        private int QUERY_INTERVAL = 1000;

        #region Public Method

        public AdTecMatch(ModuleName mod, string name) : base(mod.ToString(), name)
        {
            string serialPort = SC.GetStringValue($"{mod}.{name}.Port");
            // The port name comes from the "{module}.{name}.Port" configuration key, and "\r" is
            // passed as the message terminator used by the device.
            _serial = new AsyncSerialPort(serialPort, 9600, 8, Parity.None, System.IO.Ports.StopBits.One, "\r", true);
            EV.PostInfoLog(Module, $"Get 射频 {name},{serialPort}");
        }

        ~AdTecMatch()
        {
            _serial?.Close();
        }

        public override bool Initialize()
        {
            base.Initialize();
            // If the port fails to open, Initialize returns false before any data, operation or
            // timer is registered.
            if (_serial.Open())
            {
                _serial.OnDataChanged += new Action<string>(SerialPortDataReceived);
                _serial.OnErrorHappened += new Action<string>(SerialPortErrorOccurred);
            }
            else
            {
                EV.PostAlarmLog(Module, "Match 串口无法打开");
                return false;
            }

            // These readings return the base-class positions that the "$APRR" reply parsing keeps
            // updating.
            DATA.Subscribe($"{Module}.{Name}.C1", () => { return TunePosition1; });
            DATA.Subscribe($"{Module}.{Name}.C2", () => { return TunePosition2; });

            OP.Subscribe($"{Module}.{Name}.SetC1", (string func, object[] args) =>
            {
                return true;
            });

            OP.Subscribe($"{Module}.{Name}.SetC2", (string func, object[] args) =>
            {
                return true;
            });

            OP.Subscribe($"{Module}.{Name}.{AITRfOperation.SetC1}", SetMatchPositionC1);
            OP.Subscribe($"{Module}.{Name}.{AITRfOperation.SetC2}", SetMatchPositionC2);
            OP.Subscribe($"{Module}.{Name}.{AITRfOperation.SetMatchPosition}", SetMatchPosition);
            EV.PostInfoLog(Module, $"注册 {Name}的SetMatchProcessMode");

            OP.Subscribe($"{Module}.{Name}.{AITRfOperation.SetMatchMode}", SetMatchMode);

            // The timer starts before the first query, so the first "$APRR" poll goes out one
            // interval after initialization.
            _timerQueryStatus.Start(QUERY_INTERVAL);
            // "S3" is sent only here, so WorkMode and VPP change only when a reply to this one
            // query arrives.
            SendCmd("S3");
            return true;
        }

        public override void Monitor()
        {
            try
            {
                if (_timerQueryStatus.IsTimeout())
                {
                    // The timer restarts after each send, so polls stay one interval apart; any
                    // exception is logged and the next Monitor call tries again.
                    SendCmd("$APRR");
                    _timerQueryStatus.Start(QUERY_INTERVAL);
                }
            }
            catch (Exception e)
            {
                LOG.Write(e);
            }

        }

        public override void Terminate()
        {
            // "SP" is written while the port is still open, because Close on the next line ends
            // all output.
            SendCmd("SP");
            _serial?.Close();
        }

        public override void Reset()
        {
        }

        /// <summary>
        /// 设置匹配
        /// </summary>
        /// <param name="c1"></param>
        /// <param name="c2"></param>
        /// <param name="reason"></param>
        public override void SetMatchPosition(float c1, float c2, out string reason)
        {
            reason = "";
            SetPosition(c1, c2);
        }

        /// <summary>
        /// 设置匹配器预匹配模式
        /// 包含RF 功率，电容数值
        /// </summary>
        /// <param name="mode"></param>
        public void SetPresetMode(RfMatchPresetMode mode)
        {
        }

        #endregion

        #region Matcher's Function

        /// <summary>
        /// 串口读取
        /// </summary>
        /// <param name="strOrg"></param>
        private void SerialPortDataReceived(string strOrg)
        {
            if (string.IsNullOrWhiteSpace(strOrg))
            {
                EV.PostAlarmLog(Module, "收到 Match 数据为空");
                return;
            }
            // One callback can carry several replies, so the text is split on "\r" and each piece
            // has a leading "\n" removed. Empty pieces match neither tag and are skipped.
            string[] retStr=strOrg.Split('\r');
            foreach(string strPassData in retStr)
            {
                string str = strPassData.TrimStart('\n');
                // This branch is tested first, so a piece that contains both "S3" and "$APRR" is
                // parsed as a status reply.
                if (str.Contains("S3"))
                {
                    // The status byte sits at offsets 4–5 as two hex digits; a reply shorter than
                    // 6 characters or with non-hex text there throws, and no catch is in this path.
                    string status = str.Substring(4, 2);
                    ushort statusValue = Convert.ToUInt16(status, 16);
                    byte[] statusBytes = BitConverter.GetBytes(statusValue);
                    System.Collections.BitArray statusBits = new System.Collections.BitArray(statusBytes);
                    // Bit 7 of the status byte selects the mode: set means manual, clear means
                    // auto. Example: "S3" status "80" is 0x80, bit 7 set, so manual.
                    WorkMode = statusBits[7] ? EnumRfMatchTuneMode.Man : EnumRfMatchTuneMode.Auto;
                    // Both capacitors report the same single mode taken from the status bit.
                    TuneMode1 = WorkMode;
                    TuneMode2 = WorkMode;
                                       
                    // VPP is read from three hex digits at offsets 44 to 46, so the reply must be
                    // at least 47 characters long. Example: "0FA" gives 250.
                    string strVpp = str.Substring(44, 3);
                    VPP = Convert.ToUInt16(strVpp, 16);

                }else if (str.Contains("$APRR"))
                {
                    // The first five characters are dropped (the length of "$APRR"), and two
                    // 3-digit hex fields follow in tenths. Example: "$APRR1F4064" gives 0x1F4 =
                    // 500, so C1 is 50.0, and 0x064 = 100, so C2 is 10.0.
                    string strC12 = str.Substring(5);
                    string sC1 = strC12.Substring(0, 3);
                    string sC2 = strC12.Substring(3, 3);                  
                    TunePosition1 = Convert.ToUInt64(sC1, 16)*0.1f;
                    TunePosition2 = Convert.ToUInt64(sC2, 16) * 0.1f;
                }
            }           
        }

        /// <summary>
        /// 串口错误处理
        /// </summary>
        /// <param name="str"></param>
        private void SerialPortErrorOccurred(string str)
        {
            EV.PostAlarmLog(Module, $"AdTec Match error [{str}]");
        }

        private void SendCmd(string str)
        {
            _serial?.Write(str + "\r");
        }

        private void SetPosition(float c1val,float c2val)
        {
            // The values are scaled to tenths and truncated by the cast. Example: 12.34 becomes
            // 123, which is "07B", and 50.0 becomes 500, which is "1F4". Values above 409.5
            // produce more than three hex digits.
            ushort c1 = (ushort)(c1val * 10);
            ushort c2 = (ushort)(c2val * 10);
            string cmd = "$APGR";
            // The command mirrors the reply layout; for example, 50.0 and 10.0 are sent as
            // "$APGR1F4064".
            cmd += c1.ToString("X3" ) + c2.ToString("X3");

            SendCmd(cmd);
        }

        private void SetWorkMode(EnumRfMatchTuneMode mode)
        {
            // Auto sends "L" and Man sends "M"; any other mode sends only the bare terminator.
            switch (mode)
            {
                case EnumRfMatchTuneMode.Auto:
                    SendCmd("L");break;
                case EnumRfMatchTuneMode.Man:
                    SendCmd("M");break;
                default:
                    SendCmd("") ; break;
            }
        }

        private void SetPresetMemory(byte gear)
        {
            // The gear is appended in decimal, so gear 3 sends "P3".
            SendCmd("P"+gear);
        }

        private bool SetMatchPositionC1(out string reason, int time, object[] param)
        {

            // The first argument is converted through double, so both numeric and numeric-string
            // arguments work. The reason comes from the base overload, and the handler returns
            // true regardless of it.
            SetMatchPositionC1((float)Convert.ToDouble(param[0]), out reason);
            return true;
        }

        private bool SetMatchPositionC2(out string reason, int time, object[] param)
        {
      
            SetMatchPositionC2((float)Convert.ToDouble(param[0]), out reason);
            return true;
        }

        private bool SetMatchPosition(out string reason, int time, object[] param)
        {
            // The first argument is C1 and the second is C2; they are routed through the public
            // override, which sets reason to empty and sends "$APGR".
            SetMatchPosition((float)Convert.ToDouble(param[0]), (float)Convert.ToDouble(param[1]), out reason);
            return true;
        }

        private bool SetMatchMode(out string reason, int time, object[] param)
        {
            // The base call runs first, and SetWorkMode then sends the L or M command for whatever
            // TuneMode1 holds after that call.
            base.SetMatchMode((string)param[0], out reason);
            SetWorkMode(TuneMode1);
            return true;
        }
        #endregion
    }
}
