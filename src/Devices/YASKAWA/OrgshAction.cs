/*
 * Creates an ORGSH operation for a given module and leaves sending, completion and error handling
 * to EfemAction.
 */
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using VirgoCommon;
using VirgoRT.Device.YASKAWA;
using VirgoRT.Devices.EFEM;

namespace VirgoRT.Devices.YASKAWA
{
    internal class OrgshAction : EfemAction
    {
        public OrgshAction(EfemBase efem, ModuleName mod) : base(efem, mod)
        {
            Type = EfemOperation.ORGSH;
            Module = mod;
        }
    }
}
