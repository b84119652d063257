/*
 * Pairs a downstream valve with a flow controller, both built from child nodes of this device's
 * XML element. Flow opens the valve for setpoints of 0.01 or more and closes it below that, then
 * ramps the controller to the setpoint. Stop closes the valve and ramps the controller to zero.
 * Monitor forwards each scan to both children.
 */
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Device.Unit;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using System;
using System.Xml;

namespace VirgoRT.Devices
{
    class IoGasStick : BaseDevice, IDevice
    {
        readonly IoValve _DownValve;
        readonly IODevices.MfcBase _mfc;

        public double FlowSP => _mfc.SetPoint;
        public bool IsOutOfRange => _mfc.IsOutOfTolerance;

        public IoGasStick(string module, XmlElement node, string ioModule = "")
        {
            Module = module;
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");

            _DownValve = BaseDevice.ParseDeviceNode<IoValve>(Module, "downvalve", node);
            _mfc = BaseDevice.ParseDeviceNode<IODevices.MfcBase>(Module, "mfc", node);
        }
        public bool Initialize()
        {
            // The operation is named after the controller, not this device, and takes the setpoint
            // as a string parameter.
            OP.Subscribe(Module + "." + _mfc.Name, SetFlow);

            return true;
        }
        public void Flow(double setpoint)
        {
            string reason;
            // Example: a setpoint of 0.005 closes the valve, yet the controller is still ramped to
            // 0.005.
            if (setpoint >= 0.01)
            {
                _DownValve.TurnValve(true, out reason);
            }
            else
            {
                _DownValve.TurnValve(false, out reason);
            }
            _mfc.Ramp(setpoint, 1000);

        }
        public void Monitor()
        {
            _DownValve.Monitor();
            _mfc.Monitor();
        }
        public void Terminate()
        { }
        public void Reset()
        { }
        public void Stop()
        {
            string reason;
            _DownValve.TurnValve(false, out reason);
            _mfc.Ramp(0d, 1000);
        }

        bool SetFlow(out string reason, int time, object[] para)
        {
            reason = "";
            double sp = Convert.ToDouble((string)para[0]);
            Flow(sp);

            return true;
        }
    }
}
