/*
 * Presents a dry pump whose state and switching all come from an I/O pump control device found by
 * name. The constructor fetches that control and Initialize initializes it after the base. The
 * running and error flags read it directly, and SetPumpOnOff turns a boolean into a start or stop
 * call on it.
 */
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Device;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using VirgoRT.Devices.IODevices;
using VirgoRT.Device;
using VirgoRT.Module;

namespace VirgoRT.Devices
{
    internal class KashiyamaPump : PumpBase
    {
        private readonly IoPumpCtrl _pumpCtrl;
        public override bool IsRunning => _pumpCtrl.IsRunning;

        public override bool IsError => _pumpCtrl.IsError;

        public override AITPumpData DeviceData
        {
            get
            {
                // Warning is always reported false here, and the enable flags are fixed values.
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

        public KashiyamaPump(ModuleName mod) : base(mod.ToString(), VirgoCommon.VirgoDevice.DryPump.ToString(), "Kashiyama Pump", "")
        {
            // The control is looked up in the device registry under the module name plus
            // PumpCtrl1, for example PMA.PumpCtrl1 for a PMA pump. It has to be registered before
            // this constructor runs, because every member later reads it.
            _pumpCtrl = DEVICE.GetDevice<IoPumpCtrl>(string.Format("{0}.{1}", Module, VirgoCommon.VirgoDevice.PumpCtrl1));
            
        }

        public override bool Initialize()
        {
            base.Initialize();
            // The control is initialized after the base, and success is reported to the caller in
            // every case.
            _pumpCtrl.Initialize();

            return true;
        }

        public override void SetPumpOnOff(bool isOn)
        {
            if (isOn) _pumpCtrl.StartPump();
            else _pumpCtrl.StopPump();
        }
    }
}
