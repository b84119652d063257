// Stand-in for the missing framework: robot hands and device/load-port state enums.
// Hand values are robot slots: blade 1 (lower) is slot 0, blade 2 (upper) is slot 1; the names
// callers use for one blade share its value. AB/Both/SWAP mean both blades at once.
namespace Torrozo.Sorter.Common
{
    public enum Hand
    {
        Blade1 = 0, A = 0, LLFinger = 0, PRIMARY = 0,
        Blade2 = 1, B = 1, ULFinger = 1, SECONDARY = 1,
        Both = 2, AB = 2, SWAP = 2,
    }

    public enum DeviceState
    {
        Idle,
        Busy,
        Error,
        Run,
        Running = Run,
    }

    public enum OnlineFlag
    {
        Offline,
        Online,
    }

    public enum DoorSwitch
    {
        Open,
        Closed,
    }

    public enum CassetteDoor
    {
        Open,
        Closed,
    }

    public enum LoadportCassetteState
    {
        Absent,
        Normal,
    }
}
