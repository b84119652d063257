/*
 * Drives one EPD channel for a process module. Initialize reads the channel number from system
 * config, publishes connection and channel state to the data center, exposes a SetConfig operation
 * and starts a 100 ms monitor job. That job sends an incrementing heartbeat counter and treats an
 * echoed counter as a live connection; the connect and disconnect edges register or drop the
 * shared callback client and post events. Recipe and step commands go to the EPD service only
 * while connected, and step settings are parsed from a key=value string. Trigger callbacks for
 * this channel set IsEnd, and OpSetConfig clears it before each step.
 */
using System;
using Torrozo.Core.Util;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using EPInterface;

namespace Torrozo.RT.Device.Custom
{
    using System.Threading;
    using EPIf = global::EPInterface;
    using EPDIf = global::EPInterface.Datas;

    /// <summary>
    /// Ep设备
    /// </summary>
    public class EPDDevice : BaseDevice, IDevice
    {
        /// <summary>
        /// EPD 心跳监视线程
        /// </summary>
        private PeriodicJob _monitorThread;

        /// <summary>
        /// 本EP对象对应的EPD通道号
        /// </summary>
        int _channel;

        /// <summary>
        /// 通道状态
        /// </summary>
        string _channelStatus;

        /// <summary>
        /// EPD是否结束
        /// </summary>
        public bool IsEnd => _isEnd;

        /// <summary>
        /// EPD是否已连接
        /// </summary>
        public bool IsConnected => _triggerConnected.M;

        /// <summary>
        /// EPD 连接建立的触发器
        /// </summary>
        R_TRIG _triggerConnected = new R_TRIG();

        /// <summary>
        /// EPD 连接断开的触发器
        /// </summary>
        R_TRIG _triggerNotConnected = new R_TRIG();

        /// <summary>
        /// EPD 连接检测 lock
        /// </summary>
        object _lockerTrigger = new object();

        /// <summary>
        /// EPD是否结束
        /// </summary>
        bool _isEnd = false;

        // 心跳计数器
        int _connectionCounter = 0;

        /// <summary>
        /// EPD 构造函数
        /// </summary>
        public EPDDevice(string module, string name)
            : base(module, name, name, name)
        {
        }

        /// <summary>
        /// 初始化 EPD 模块
        /// 返回值 - 成功或失败
        /// </summary>
        public bool Initialize()
        {
            // Keys are built as Module.Name.X. For example, module PM1 and name EPD read
            // PM1.EPD.ChannelNumber, and the same prefix names the data items and the operation
            // below.
            _channel = SC.GetValue<int>(Module + "." + Name + ".ChannelNumber");
            // Each data item is a getter, so readers see the current connection flag, channel and
            // last queried status, not a copy taken here.
            DATA.Subscribe(Module + "." + Name + ".IsConnected", () => IsConnected);
            DATA.Subscribe(Module + "." + Name + ".CurrentChannel", () => _channel);
            DATA.Subscribe(Module + "." + Name + ".ChannelStatus", () => _channelStatus);

            OP.Subscribe(Module + "." + Name + ".SetConfig", OpSetConfig);

            // The monitor job runs OnTimer every 100 ms, and Terminate stops it.
            _monitorThread = new PeriodicJob(100, OnTimer, "EPDMonitor", true, true);

            // 注册回调
            EPDCallbackClient.Instance.Notify += Instance_Notify;
            // The callback client is a singleton shared by every EPDDevice, so both handlers
            // filter by channel, and Terminate detaches them again.
            EPDCallbackClient.Instance.Trigger += Instance_Trigger;
            return true;
        }

        /// <summary>
        /// 启动设备的 recipe
        /// </summary>
        public void RecipeStart(string recipeName)
        {
            // Every command below first checks IsConnected, which is the last heartbeat result.
            // While disconnected, a command only writes a log and sends nothing.
            if (!IsConnected)
            {
                LOG.Write("EPD not connected, call recipe start ignored");
                return;
            }
            EV.PostInfoLog(Module, Module + " " + Name + ", Notify EPD recipe " + recipeName + " start");
            EPDClient.Instance.Service.RecipeStart(_channel, recipeName);
        }

        /// <summary>
        /// 终止设备的 recipe
        /// </summary>
        public void RecipeStop()
        {
            if (!IsConnected)
            {
                LOG.Write("EPD not connected, call recipe start ignored");
                return;
            }
            EV.PostInfoLog(Module, Module + " " + Name + ", Notify EPD recipe stopped");
            EPDClient.Instance.Service.RecipeStop(_channel);
        }

        /// <summary>
        /// 启动设备 recipe 的 step
        /// 返回值 - 配置是否已发送
        /// </summary>
        public bool StepStart(string config, int index)
        {
            if (!IsConnected)
            {
                LOG.Write("EPD not connected, call step start ignored");
                return false;
            }
            // The log uses index + 1, so index 0 shows as step 1.
            EV.PostInfoLog(Module, string.Format("{0} {1}, Notify EPD recipe step {2} start", Module, Name, index + 1));
            EV.PostInfoLog(Module, Module + " " + Name + ", EPD config " + config);
            try
            {
                var cfg = new EPDIf.EPDConfig();
                // Only Columns[0] is filled below, which matches a parameter count of 1.
                cfg.nParameterCount = 1;
                // Example: "ExposureTime=100;;Fd=abc;Foo=1;Bad" splits into five parts. The empty
                // part is skipped, Bad has no '=' and is skipped, and Foo matches no case and is
                // ignored, which leaves exposure 100 and cFunc abc.
                string[] parts = config.Split(';');
                foreach (string part in parts)
                {
                    if (String.IsNullOrEmpty(part))
                        continue;

                    string[] values = part.Split('=');
                    // A value that itself contains '=' also gives more than two pieces, so
                    // "Fd=a=b" is dropped whole rather than cut.
                    if (values.Length != 2)
                        continue;

                    // Keys must match exactly, including case, and a repeated key overwrites the
                    // earlier value.
                    switch (values[0])
                    {
                        case "ExposureTime":
                            // A value that does not parse throws and jumps to the catch below, so
                            // StartByConfig is skipped, the service gets no config for this step
                            // and StepStart returns false.
                            cfg.Columns[0].nCCDExposureTime = int.Parse(values[1]);
                            break;
                        case "WaveLengthA":
                            // Letters A to D fill slots 0 to 3 of the eight-entry wavelength and
                            // binning arrays. ushort.Parse throws on negative values or on values
                            // above 65535.
                            cfg.Columns[0].nWaveLength[0] = ushort.Parse(values[1]);
                            break;
                        case "BinningA":
                            cfg.Columns[0].nBinning[0] = ushort.Parse(values[1]);
                            break;
                        case "WaveLengthB":
                            cfg.Columns[0].nWaveLength[1] = ushort.Parse(values[1]);
                            break;
                        case "BinningB":
                            cfg.Columns[0].nBinning[1] = ushort.Parse(values[1]);
                            break;
                        case "WaveLengthC":
                            cfg.Columns[0].nWaveLength[2] = ushort.Parse(values[1]);
                            break;
                        case "BinningC":
                            cfg.Columns[0].nBinning[2] = ushort.Parse(values[1]);
                            break;
                        case "WaveLengthD":
                            cfg.Columns[0].nWaveLength[3] = ushort.Parse(values[1]);
                            break;
                        case "BinningD":
                            cfg.Columns[0].nBinning[3] = ushort.Parse(values[1]);
                            break;
                        case "Fd":
                            cfg.Columns[0].cFunc = values[1];
                            break;
                        case "PrefilterTime":
                            cfg.Columns[0].nPreFilterTime = int.Parse(values[1]);
                            break;
                        case "PostfilterTime":
                            cfg.Columns[0].nPostFilterTime = int.Parse(values[1]);
                            break;
                        case "AlgorithmType":
                            // An unknown algorithm name does not throw, because MapType turns it
                            // into ALG_NONE.
                            cfg.Columns[0].algorithmType = MapType(values[1]);
                            break;
                        case "Criteria":
                            // The value is parsed as a float and widened to the double field, so
                            // the stored value carries only float precision.
                            cfg.Columns[0].nCriteria = float.Parse(values[1]);
                            break;
                        case "DelayTime":
                            cfg.Columns[0].nDelayTime = int.Parse(values[1]);
                            break;
                        case "ValidationTime":
                            cfg.Columns[0].nValidationTime = int.Parse(values[1]);
                            break;
                        case "ValidationValue":
                            cfg.Columns[0].nValidationValue = int.Parse(values[1]);
                            break;
                        case "TimeWindow":
                            cfg.Columns[0].nTimeWindow = int.Parse(values[1]);
                            break;
                        case "MinimalTime":
                            cfg.Columns[0].nMinimalTime = int.Parse(values[1]);
                            break;
                        case "PostponeTime":
                            cfg.Columns[0].nPostponeTime = int.Parse(values[1]);
                            break;
                        case "Control":
                            // Convert.ToBoolean accepts True or False in any case, with
                            // surrounding spaces allowed. Text such as 1 or yes throws.
                            cfg.Columns[0].bControl = Convert.ToBoolean(values[1]);
                            break;
                        case "Normalization":
                            cfg.Columns[0].bNormalization = Convert.ToBoolean(values[1]);
                            break;
                        case "EnablePostponePercent":
                            cfg.Columns[0].bPostponePercent = Convert.ToBoolean(values[1]);
                            break;
                        case "EnableCriterialPercent":
                            cfg.Columns[0].bCriteriaPercent = Convert.ToBoolean(values[1]);
                            break;
                        case "EnableEventTrigger":
                            cfg.Columns[0].bEvtTrigger = Convert.ToBoolean(values[1]);
                            break;
                    }
                }
                // The name is step plus the zero-based index, so index 2 is sent as step2 while it
                // is logged as step 3.
                EPDClient.Instance.Service.StartByConfig(_channel, index, string.Format("step{0}", index), cfg);
                return true;
            }
            catch (Exception ex)
            {
                // Covers parse errors and failures of the service call alike. Both end in an info
                // log and a false result.
                LOG.Write(ex);
                EV.PostInfoLog(Module, string.Format("{0} {1}, Step {2} config values not valid, {3}", Module, Name, index + 1, ex.Message));
                return false;
            }
        }

        private EPDIf.AlgorithmType MapType(string type)
        {
            // Matching is exact, so any string not listed here, including one that differs only in
            // case, gets ALG_NONE just as Unknown does.
            switch (type)
            {
                case "Unknown":
                    return EPDIf.AlgorithmType.ALG_NONE;
                case "Above_ABS_Value":
                    return EPDIf.AlgorithmType.ALG_RISE_VALUE;
                case "Below_ABS_Value":
                    return EPDIf.AlgorithmType.ALG_FALL_VALUE;
                case "Drop_Percent":
                    return EPDIf.AlgorithmType.ALG_FALL_PERCENT;
                case "Up_Percent":
                    return EPDIf.AlgorithmType.ALG_RISE_PERCENT;
                case "Range_In":
                    return EPDIf.AlgorithmType.ALG_RANGE_IN;
                case "Gradient":
                    return EPDIf.AlgorithmType.ALG_GRADIENT;
                case "Peek":
                    return EPDIf.AlgorithmType.ALG_PEAK;
                case "Valley":
                    return EPDIf.AlgorithmType.ALG_VALLEY;
                case "Min_Drop_Percent":
                    return EPDIf.AlgorithmType.ALG_MIN_FALL_PERCENT;
                case "Min_Up_Percent":
                    return EPDIf.AlgorithmType.ALG_MIN_RISE_PERCENT;
                case "Max_Drop_Percent":
                    return EPDIf.AlgorithmType.ALG_MAX_FALL_PERCENT;
                case "Max_Up_Percent":
                    return EPDIf.AlgorithmType.ALG_MAX_RISE_PERCENT;
                case "Rise_Fall":
                    return EPDIf.AlgorithmType.ALG_RISE_FALL;
                case "Fall_Rise":
                    return EPDIf.AlgorithmType.ALG_FALL_RISE;
                default:
                    return EPDIf.AlgorithmType.ALG_NONE;
            }
        }

        /// <summary>
        /// 终止设备 recipe 的 step
        /// </summary>
        public void StepStop()
        {
            if (!IsConnected)
            {
                LOG.Write("EPD not connected, call step stop ignored");
                return;
            }
            EV.PostInfoLog(Module, Module + " " + Name + ", Notify EPD recipe step stopped");
            // A step stop uses the service's Stop for this channel, not RecipeStop.
            EPDClient.Instance.Service.Stop(_channel);
        }

        /// <summary>
        /// 检测 EPD 连接并更新通道状态
        /// 每100毫秒执行一次
        /// </summary>
        private bool OnTimer()
        {
            try
            {
                // selectCurrent ends up true on every tick, whether connected or not, so the
                // heartbeat and the edge checks run each time.
                bool selectCurrent = false;
                // The lock keeps this tick and Reset from changing the triggers at the same time.
                lock (_lockerTrigger)
                {
                    selectCurrent = _triggerConnected.M;
                    if (!_triggerConnected.M)
                    {
                        selectCurrent = true;
                    }

                    if (selectCurrent)
                    {
                        _connectionCounter ++;
                        // The counter runs from 1 to 10000. After 10000 it becomes 10001 and is
                        // set back to 1, so it never reaches 0.
                        if (_connectionCounter > 10000)
                            _connectionCounter = 1;
                        // Connected means the service echoed this exact counter. An answer of the
                        // default 0, or any other number, counts as no connection.
                        _triggerConnected.CLK = _connectionCounter == EPDClient.Instance.Service.Heartbeat(_connectionCounter);
                        // The second trigger is fed the inverse of the first trigger's state, so
                        // its rising edge marks the loss of a connection.
                        _triggerNotConnected.CLK = !_triggerConnected.M;

                        // Q is true only on the tick when the connection appears, so callback
                        // registration and the Connected event happen once per connection, not
                        // every 100 ms.
                        if (_triggerConnected.Q)
                        {
                            EPDCallbackClient.Instance.Init();
                            EV.PostInfoLog(Module, Module + " " + Name + ", EPD Connected");
                        }

                        if (_triggerConnected.M)
                        {
                            // Status is refreshed only while connected, so ChannelStatus keeps its
                            // last value after a disconnect.
                            _channelStatus = EPDClient.Instance.Service.QueryState(_channel).ToString();
                        }

                        if (_triggerNotConnected.Q)
                        {
                            // Callbacks are unregistered once per disconnect edge.
                            EPDCallbackClient.Instance.Stop();
                            EV.PostWarningLog(Module, Module + " " + Name + ", EPD disconnected");
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged here, and the job still returns true below.
                LOG.Write(ex);
            }

            return true;
        }

        /// <summary>
        /// 当EPD出现异常时，EPD进程会向客户端发送此回调
        /// </summary>
        void Instance_Notify(int channel, string e)
        {
            // Callbacks for every channel arrive through the shared client, so this device ignores
            // those for other channels.
            if (_channel != channel)
                return;
            EV.PostInfoLog(Module, Module + " " + Name + ", EPD Feedback:" + e);
        }

        /// <summary>
        /// 当EPD得到的实时信号达到 EPD Recipe 设定时发送会此回调
        /// </summary>
        void Instance_Trigger(int channel, TriggerEventArgs e)
        {
            if (_channel != channel)
                return;
            // IsEnd stays true until OpSetConfig clears it for the next step.
            _isEnd = true;
            EV.PostInfoLog(Module, string.Format("{0} {1}, EPD: {2}.{3} Triggered", Module, Name, e.Channel, e.Name));
        }

        /// <summary>
        /// 可以查询设备状态
        /// 更新 DataCenter
        /// </summary>
        public void Monitor()
        {
        }

        /// <summary>
        /// 销毁
        /// </summary>
        public void Terminate()
        {
            // Stops the monitor job if Initialize created it, then detaches both handlers so the
            // shared callback client no longer calls this device.
            _monitorThread?.Stop();
            EPDCallbackClient.Instance.Notify -= Instance_Notify;
            EPDCallbackClient.Instance.Trigger -= Instance_Trigger;
        }

        /// <summary>
        ///  复位
        /// </summary>
        public void Reset()
        {
            lock (_lockerTrigger)
            {
                // This acts only while disconnected; a live connection leaves both triggers
                // untouched.
                if (!_triggerConnected.M)
                {
                    _triggerConnected.RST = true;
                    _triggerNotConnected.RST = true;
                }
            }
        }

        /// <summary>
        /// 设置 EPD 终点监测参数
        /// </summary>
        private bool OpSetConfig(out string reason, int time, params object[] args)
        {
            if (!IsConnected)
            {
                EV.PostWarningLog(Module, Module + " " + Name + " not connected, can not set config");
                reason = Module + " " + Name + " not connected, can not set config";
                return false;
            }
            // IsEnd is cleared before the step is sent, so a trigger from the previous step does
            // not read as the end of the new one.
            _isEnd = false;
            // Fewer than two args throws out of this method uncaught. A config that fails to parse
            // or a failed service call returns false, as StepStart does.
            reason = "";
            // args[0] is the step index and args[1] the config string. For example, (1,
            // "ExposureTime=100") starts step index 1, which is logged as step 2.
            return StepStart(args[1].ToString(), Convert.ToInt32(args[0]));
        }
    }
}
