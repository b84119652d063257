using System.Xml;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.IOCore;

namespace VirgoRT.Devices.IODevices
{
    /// <summary>
    /// 蝶阀: throttle valve of the pressure controller. The control mode, the pressure setpoint
    /// (mTorr) and the position setpoint (%) are written to AOs; the position feedback (%) is read
    /// from an AI. Floats use two AO/AI words. A position setpoint is refused in pressure mode.
    /// IO attributes: aoPressureMode, aoPressureSetPoint, aoPositionSetPoint, aiPositionFeedback.
    /// </summary>
    public class IoThrottleValve : BaseDevice, IDevice
    {
        private readonly AOAccessor _aoPressureMode;
        private readonly AOAccessor _aoPressureSetPoint;
        private readonly AOAccessor _aoPositionSetPoint;
        private readonly AIAccessor _aiPositionFeedback;

        /// <summary>
        /// 控制模式, kept as the mode number in the AO.
        /// </summary>
        public PressureCtrlMode PressureMode
        {
            get { return _aoPressureMode != null ? (PressureCtrlMode)_aoPressureMode.Value : PressureCtrlMode.PositionCtrl; }
            set
            {
                if (_aoPressureMode != null)
                    _aoPressureMode.Value = (short)value;
            }
        }

        /// <summary>
        /// 压力设定值 (mTorr)
        /// </summary>
        public short PressureSetpoint
        {
            get { return _aoPressureSetPoint != null ? (short)_GetRealFloat(_aoPressureSetPoint) : (short)0; }
            set
            {
                if (_aoPressureSetPoint != null)
                    _SetRealFloat(_aoPressureSetPoint, value);
            }
        }

        /// <summary>
        /// 位置设定值 (%); ignored while the valve regulates pressure.
        /// </summary>
        public float PositionSetpoint
        {
            get { return _aoPositionSetPoint != null ? _GetRealFloat(_aoPositionSetPoint) : 0; }
            set
            {
                if (PressureMode == PressureCtrlMode.PressureCtrl)
                    return;
                if (_aoPositionSetPoint != null)
                    _SetRealFloat(_aoPositionSetPoint, value);
            }
        }

        /// <summary>
        /// 位置反馈 (%)
        /// </summary>
        public float PositionFeedback
        {
            get { return _aiPositionFeedback != null ? _GetRealFloat(_aiPositionFeedback) : 0; }
        }

        public IoThrottleValve(string module, XmlElement node, string ioModule = "")
        {
            Module = module;
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");

            _aoPressureMode = ParseAoNode("aoPressureMode", node, ioModule);
            _aoPressureSetPoint = ParseAoNode("aoPressureSetPoint", node, ioModule);
            _aoPositionSetPoint = ParseAoNode("aoPositionSetPoint", node, ioModule);
            _aiPositionFeedback = ParseAiNode("aiPositionFeedback", node, ioModule);
        }

        public override bool Initialize()
        {
            DATA.Subscribe($"{Module}.{Name}.PositionFeedback", () => PositionFeedback);
            DATA.Subscribe($"{Module}.{Name}.PressureMode", () => PressureMode.ToString());
            return true;
        }
    }
}
