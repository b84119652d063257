// Stand-in for the missing framework: simple IO units built from the device model
// (namespace Torrozo.Core.RT.Device.Unit). Attributes are listed in DeviceManagerBase.cs.
//   IoValve  - one output (interlock-checked), optional open feedback; alarms when the feedback does
//              not follow the output within 5 s.
//   IoSensor - one digital input.
//   IoLid    - open/closed inputs, lock output.
//   IoRf     - RF generator wired through IO: on/off output, power set point (float AO), forward and
//              reflected power (float AIs), optional interlock input.
using System.Xml;
using MECF.Framework.Common.Device.Bases;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.Device.Unit
{
    /// <summary>
    /// Builds IO devices from an XML device node, taking name, display name and device id from its
    /// id, display and schematicId attributes, and reading the IO attributes through accessors;
    /// each member checks its accessor for null before use. IoValve stores the set point and
    /// restarts a 5 s timer whenever its output is written. Monitor then raises one alarm on the
    /// rising edge of the feedback still differing after that time, and Reset rearms it. IoRf
    /// reports powers only while its output is on. SetPowerOnOff refuses to switch on, and Monitor
    /// switches power off, while the interlock input is low.
    /// </summary>
    public class IoValve : BaseDevice, IDevice
    {
        private readonly DOAccessor _doOpen;
        private readonly DIAccessor _diOpen;
        private readonly DeviceTimer _timer = new DeviceTimer();
        private readonly R_TRIG _trigError = new R_TRIG();
        private bool _setPoint;

        public IoValve(string module, XmlElement node, string ioModule = "")
        {
            Module = module;
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");
            _doOpen = ParseDoNode("doOpen", node, ioModule);
            _diOpen = ParseDiNode("diOpen", node, ioModule);
        }

        /// <summary>Open: the feedback if there is one, else the output.</summary>
        public bool Status => _diOpen != null ? _diOpen.Value : _doOpen != null && _doOpen.Value;

        public bool SetPoint => _doOpen != null && _doOpen.Value;

        public bool TurnValve(bool isOn, out string reason)
        {
            if (_doOpen == null)
            {
                reason = $"{Display} has no output";
                return false;
            }
            if (!_doOpen.SetValue(isOn, out reason))
            {
                EV.PostWarningLog(Module, $"{Display}: {reason}");
                return false;
            }
            _setPoint = isOn;
            _timer.Start(5000);
            _trigError.RST = true;
            return true;
        }

        public override bool Initialize()
        {
            DATA.Subscribe($"{Module}.{Name}.Status", () => Status);
            return true;
        }

        public override void Monitor()
        {
            if (_diOpen == null || _doOpen == null) return;
            bool wrong = _diOpen.Value != _setPoint && _timer.IsTimeout();
            _trigError.CLK = wrong;
            if (_trigError.Q)
                EV.PostAlarmLog(Module, $"{Display} feedback does not follow the output ({(_setPoint ? "open" : "close")})");
        }


        public override void Reset()
        {
            _trigError.RST = true;
        }
    }

    public class IoSensor : BaseDevice, IDevice
    {
        private readonly DIAccessor _di;

        public IoSensor(string module, XmlElement node, string ioModule = "")
        {
            Module = module;
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");
            _di = ParseDiNode("di", node, ioModule);
        }

        public bool Value => _di != null && _di.Value;

        public override bool Initialize()
        {
            DATA.Subscribe($"{Module}.{Name}.Value", () => Value);
            return true;
        }

    }

    public class IoLid : BaseDevice, IDevice
    {
        private readonly DIAccessor _diON;
        private readonly DIAccessor _diOFF;
        private readonly DOAccessor _doLock;

        public IoLid(string module, XmlElement node, string ioModule = "")
        {
            Module = module;
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");
            _diON = ParseDiNode("diON", node, ioModule);
            _diOFF = ParseDiNode("diOFF", node, ioModule);
            _doLock = ParseDoNode("doLock", node, ioModule);
        }

        public bool ONFeedback => _diON != null && _diON.Value;

        public bool OFFFeedback => _diOFF != null && _diOFF.Value;

        [Subscription("IsLocked")]
        public bool IsLocked => _doLock != null && _doLock.Value;

        public bool SetLock(bool isLock, out string reason)
        {
            reason = $"{Display} has no lock output";
            return _doLock != null && _doLock.SetValue(isLock, out reason);
        }

    }

    public class IoRf : RfPowerBase
    {
        private readonly DOAccessor _doPowerOn;
        private readonly AOAccessor _aoPower;
        private readonly AIAccessor _aiForwardPower;
        private readonly AIAccessor _aiReflectPower;
        private readonly DIAccessor _diInterlock;

        public IoRf(string module, XmlElement node, string ioModule = "")
            : base(module, node.GetAttribute("id"))
        {
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");
            _doPowerOn = ParseDoNode("doPowerOn", node, ioModule);
            _aoPower = ParseAoNode("aoPower", node, ioModule);
            _aiForwardPower = ParseAiNode("aiForwardPower", node, ioModule);
            _aiReflectPower = ParseAiNode("aiReflectPower", node, ioModule);
            _diInterlock = ParseDiNode("diInterlock", node, ioModule);
        }

        public override bool IsPowerOn
        {
            get => _doPowerOn != null && _doPowerOn.Value;
            set { }
        }

        public override bool IsError
        {
            get => _diInterlock != null && !_diInterlock.Value && IsPowerOn;
            set { }
        }

        public override float ForwardPower
        {
            get => IsPowerOn ? _GetRealFloat(_aiForwardPower) : 0;
            set { }
        }

        public override void Monitor()
        {
            ReflectPower = IsPowerOn ? _GetRealFloat(_aiReflectPower) : 0;
            if (IsPowerOn && _diInterlock != null && !_diInterlock.Value)
            {
                _doPowerOn.Value = false;
                EV.PostAlarmLog(Module, $"{Display} switched off: interlock");
            }
        }

        public override void SetPower(float val)
        {
            PowerSetPoint = val;
            _SetRealFloat(_aoPower, val);
        }

        public override bool SetPowerOnOff(bool on, out string str)
        {
            str = string.Empty;
            if (_doPowerOn == null)
            {
                str = $"{Display} has no output";
                return false;
            }
            if (on && _diInterlock != null && !_diInterlock.Value)
            {
                str = $"{Display} interlock is off";
                return false;
            }
            return _doPowerOn.SetValue(on, out str);
        }
    }
}
