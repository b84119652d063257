/*
 * Binds the framework's generic device entity to this program's DeviceManager.
 */
using Torrozo.Core.RT.Device;

namespace VirgoRT.Instances
{
    public class DeviceEntity : DeviceEntityT<DeviceManager>
    {
    }
}
