/*
 * Enumerates chiller states in one flat enum, so power status, connection status, Unknown and
 * ERROR are alternatives, never combined.
 */
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.Utilities;
using FabConnect;
using MECF.Framework.Common.Common;
using MECF.Framework.RT.Core.MessageCommunications;

namespace VirgoRT.Devices
{
    public enum SMCChillerState
    {
        ON,
        OFF,
        Connected,
        Disconnected,
        Unknown,
        ERROR
    }
}
