/*
 * Puts an RF generator and its matching network for one module behind a single plasma-control
 * interface, and each method forwards to one of the two devices. The generator is named after this
 * controller and the match is named "match".
 */
using Torrozo.Core.Common;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.Util;
using MECF.Framework.Common.Device.Bases;
using MECF.Framework.Common.Equipment;
using VirgoCommon;
using VirgoRT.Devices.IODevices;

using VirgoRT.Device;
using VirgoRT.Module;

namespace VirgoRT.Devices
{
    internal partial class PlasmaController : BaseDevice, IDevice, IPlasmaControl
    {
        public float ReflectPower => _Generator.ReflectPower;

        private readonly MECF.Framework.Common.Device.Bases.RfPowerBase _Generator;
        private readonly MECF.Framework.Common.Device.Bases.RfMatchBase _Match;

        public PlasmaController(ModuleName mod)
        {
            _Generator = new AdTecGenerator(mod, this.Name);
            _Match = new AdTecMatch(mod, "match");
        }

        public void SetMatchWorkMode(EnumRfMatchTuneMode mode)
        {
            // Both tune channels always get the same mode.
            _Match.TuneMode1 = mode;
            _Match.TuneMode2 = mode;
        }

        public void SetPosition(byte c1, byte c2)
        {
            _Match.TunePosition1 = c1;
        }

        public void SetPower(ushort val)
        {
            _Generator.SetPower(val);
        }

        /// <summary>
        /// Returns true in every case; any status text comes from the generator through str.
        /// </summary>
        public bool SetPowerOnOff(bool on, out string str)
        {
            str = "";
            _Generator.SetPowerOnOff(on, out str);
            return true;
        }
    }
}
