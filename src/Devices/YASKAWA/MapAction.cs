/*
 * Maps a module's slots. Sending is left to EfemAction. On completion, only the targeted module's
 * device, reached through _efem[Module], is set Idle, not the EFEM itself.
 */
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using VirgoCommon;
using VirgoRT.Device.YASKAWA;
using VirgoRT.Devices.EFEM;

namespace VirgoRT.Devices.YASKAWA
{
    internal class MapAction : EfemAction
    {
        public MapAction(EfemBase efem, ModuleName mod) : base(efem, mod)
        {
            Type = EfemOperation.MAP;
            Module = mod;
        }

        public override void OnPostWork(string data)
        {
            _efem[Module].Status = DeviceState.Idle;
        }
    }
}
