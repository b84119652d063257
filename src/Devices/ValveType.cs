/*
 * Names ten valve kinds: five named valves, then Mfc1 through Mfc5 as values five to nine.
 */
namespace VirgoRT.Devices
{
    internal enum ValveType
    {
        PROCESS,
        FAST_PUMP,
        SOFT_PUMP,
        FAST_VENT,
        PURGE,
        Mfc1,
        Mfc2,
        Mfc3,
        Mfc4,
        Mfc5
    }
}
