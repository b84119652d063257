/*
 * Controls a dry pump through run and stop outputs that are pulsed. StartPump or StopPump sets an
 * output and starts a 5-second timer, and Monitor clears the output once the running input
 * confirms the change or the timer expires. Monitor and the constructor's control-enable output
 * depend on the configured manufacturer being KASHIYAMA; for other manufacturers, Monitor returns
 * at once. An active alarm input is reported once until the next successful start or Reset.
 */
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.Event;
using System.Xml;
using Torrozo.Core.Util;

namespace VirgoRT.Devices.IODevices
{
    /// <summary>
    /// 干泵
    /// </summary>
    internal class IoPumpCtrl : BaseDevice, IDevice
    {
        #region Var/Property

        private DOAccessor _doPumpRun;
        private DOAccessor _doPumpStop;
        private DIAccessor _diDryPumpRunning;
        private DIAccessor _diPumpAlarm;
        private DIAccessor _diPumpRemoteStatus;

        private AOAccessor _aoPumpIOCTRLEnable;

        /// <summary>
        /// Keeps the alarm log from repeating on every Monitor pass while the alarm input stays on.
        /// </summary>
        private bool _bAlarmReported;
        /// <summary>
        /// Used for both the start and stop timers, in milliseconds.
        /// </summary>
        private readonly int _StartTimeout;
        private readonly DeviceTimer _timerStart;
        private readonly DeviceTimer _timerStop;

        /// <summary>
        /// 状态,切换成运行、错误也是瞬间的事情，故不做动作时间统计
        /// </summary>
        public bool IsRunning => _diDryPumpRunning.Value;
        public bool IsError => _diPumpAlarm.Value;

        #endregion Var/Property

        public IoPumpCtrl(string module, XmlElement node, string ioModule = "")
        {
            _bAlarmReported = false;
            _StartTimeout = 5 * 1000;
            _timerStart = new DeviceTimer();
            _timerStop = new DeviceTimer();

            Module = module;
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");

            _doPumpRun = ParseDoNode("doPumpRun", node, ioModule);
            _doPumpStop = ParseDoNode("doPumpStop", node, ioModule);
            _diDryPumpRunning = ParseDiNode("diDryPumpRunning", node, ioModule);
            _diPumpAlarm = ParseDiNode("diPumpAlarm", node, ioModule);
            _diPumpRemoteStatus = ParseDiNode("diPumpRemoteStatus", node, ioModule);
            _aoPumpIOCTRLEnable = ParseAoNode("aoPumpIOCTRLEnable", node, ioModule);

            // The control-enable output is set to 1 only for the KASHIYAMA model and to 0
            // otherwise; the resulting value is logged.
            _SetRealFloat(_aoPumpIOCTRLEnable, SC.GetValue<int>(Module + ".DryPump.MFG") == (int)PumpModels.MFG.KASHIYAMA ? 1 : 0);
            EV.PostInfoLog(Module, $"泵控制模式(AO26)设置为：{_aoPumpIOCTRLEnable.Value}");
        }

        public bool Initialize()
        {
            return true;
        }

        public void Monitor()
        {
            if (SC.GetValue<int>(Module + ".DryPump.MFG") != (int)PumpModels.MFG.KASHIYAMA)
                return;

            // While the alarm input is on, the start and stop timers are not serviced, so the run
            // and stop outputs stay as they are until it clears.
            if (_diPumpAlarm.Value)
            {
                if (!_bAlarmReported)
                {
                    EV.PostAlarmLog(Module, "Kashiyama 干泵状态错误");
                    _bAlarmReported = true;
                }
            }
            else
            {
                // Start failed: 5 s passed without the running input, so the run output is dropped
                // and an alarm logged.
                if (_timerStart.IsTimeout())
                {
                    _timerStart.Stop();
                    _doPumpRun.Value = false;
                    EV.PostAlarmLog(Module, "启动 Kashiyama 干泵超时");
                }
                else if (!_timerStart.IsIdle())
                {
                    // The running input confirmed the start before the timeout, so the pulse ends.
                    if (_diDryPumpRunning.Value)
                    {
                        _timerStart.Stop();
                        _doPumpRun.Value = false;
                    }
                }

                //泵在正常启停过程中，需要Stop，=>复位逻辑
                if (_timerStop.IsTimeout() ||
                    (!_timerStop.IsIdle() && !_diDryPumpRunning.Value))
                {
                    // The stop output is released when the pump is seen stopped or after 5 s.
                    // Unlike a failed start, a stop timeout logs nothing.
                    _timerStop.Stop();
                    _doPumpStop.Value = false;
                }
            }
        }

        public void StartPump()
        {
            // The start is refused, with an alarm log, unless the pump reports remote mode and no
            // alarm. A successful start rearms the alarm report.
            if (!_diPumpRemoteStatus.Value)
            {
                EV.PostAlarmLog(Module, "启动干泵失败, Kashiyama 干泵不是远程控制模式");
            }
            else if (_diPumpAlarm.Value)
            {
                EV.PostAlarmLog(Module, "启动干泵失败, Kashiyama 状态错误");
            }
            else
            {
                LOG.Info("[" + Module + "] Switch on Kashiyama Pump");
                _doPumpRun.Value = true;
                _bAlarmReported = false;
                _timerStart.Start(_StartTimeout);
            }
        }

        public void StopPump()
        {
            LOG.Info("[" + Module + "] Switch off Kashiyama Pump");
            // Sent without precondition checks; Monitor ends the pulse.
            _doPumpStop.Value = true;
            _timerStop.Start(_StartTimeout);
        }

        public void Terminate()
        {
            //nothing to do
        }

        public void Reset()
        {
            _bAlarmReported = false;
        }
    }
}
