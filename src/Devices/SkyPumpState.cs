/*
 * Enumerates pump states, matching the chiller state enum member for member.
 */
namespace VirgoRT.Devices
{
    public enum SkyPumpState
    {
        ON,
        OFF,
        Connected,
        Disconnected,
        Unknown,
        ERROR
    }

}
