// Stand-in for the missing framework: wafer size, wafer (slot map) status and wafer process status.
// Every WaferSize member has its own value, so ToString() of a "WS" size always starts with "WS"
// (callers strip "WS" to compare with "4,6,8" settings). The integer of a WSn size is its inch
// (or mm) figure; (WaferSize)0 and (WaferSize)3 are WS0 and WS3.
namespace Torrozo.Core.Common
{
    public enum WaferSize
    {
        WS0 = 0,
        WS3 = 3,
        WS4 = 4,
        WS6 = 6,
        WS8 = 8,
        WS200 = 200,
        WS300 = 300,
        WS450 = 450,
        WSUnknown = -1,
        UNKNOWN = -2,
        Small = 1001,
        Medium = 1002,
        Large = 1003,
        Wafer3 = 1103,
        Wafer4 = 1104,
        Wafer6 = 1106,
    }

    /// <summary>Slot status as mapped; the load port stores its map codes 0, 1, 3, 7 directly.</summary>
    public enum WaferStatus
    {
        None = 0,
        Normal = 1,
        Exist = 1,
        Double = 3,
        CrossSlotted = 7,
        NotSupported = 8,
        AddToProcess = 9,
    }

    public enum EnumWaferProcessStatus
    {
        Idle,
        InProcess,
        Completed,
        Failed,
        Error,
    }
}
