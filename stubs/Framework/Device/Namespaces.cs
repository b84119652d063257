// Stand-in for the missing framework: namespaces that the device files import but use nothing from.
// Each holds one internal placeholder type so that the using directives resolve.

namespace Torrozo.Core.Utilities
{
    internal static class DeviceNamespacePlaceholder { }
}

namespace Torrozo.Core.UI.ControlModel
{
    internal static class DeviceNamespacePlaceholder { }
}

namespace Torrozo.Core.RT.Exceptions
{
    internal static class DeviceNamespacePlaceholder { }
}

namespace Torrozo.Core.RT.ErrorCenter
{
    internal static class DeviceNamespacePlaceholder { }
}

namespace Torrozo.Core.RT.Alarm
{
    internal static class DeviceNamespacePlaceholder { }
}

namespace Torrozo.Core.RT.ASM
{
    internal static class DeviceNamespacePlaceholder { }
}

namespace MECF.Framework.RT.Core.MessageCommunications
{
    internal static class DeviceNamespacePlaceholder { }
}

namespace MECF.Framework.Common.Interlock
{
    internal static class DeviceNamespacePlaceholder { }
}

namespace MECF.Framework.Common.DeviceData
{
    internal static class DeviceNamespacePlaceholder { }
}

namespace MECF.Framework.Common.Constants
{
    internal static class DeviceNamespacePlaceholder { }
}

namespace MECF.Framework.Common.Common
{
    internal static class DeviceNamespacePlaceholder { }
}
