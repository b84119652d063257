using System.Collections.Generic;
using Torrozo.Core.Common;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Equipment;

namespace VirgoCommon
{
    /// <summary>
    /// EFEM operations. The first group gives the OP names ("EFEM.HomeAll", "RB1.Pick", ...),
    /// the second the commands the actions send, the last group the keywords only received
    /// (events and data replies).
    /// </summary>
    public enum EfemOperation
    {
        HomeAll,
        Recover,
        TurnOffBuzzer,
        Pick,
        Place,
        Extend,
        Retract,
        Abort,
        SetLamp,
        Align,
        Lift,
        SetChuck,

        HOME,
        ORGSH,
        MAP,
        CLEAR,
        Track,
        Fetch,
        Goto,
        Grip,
        Load,
        Unload,
        Read,
        Dock,
        Undock,
        Clamp,
        UnClamp,
        SetThickness,
        EFEM_LIFT,
        EFEM_ALIGN,
        EFEM_LED,
        EFEM_ABORT,

        Mapping,
        LPStatusChanged,
        CLP,
        CLM,
        CID,
        RSVSMPL,
        CANCELRSVSMPL,
        HDREAD,
        HDWRITE,
    }

    /// <summary>
    /// Operation keywords of the EFEM controller protocol ("MOV:HOME/ALL;").
    /// </summary>
    public static class EfemConstant
    {
        /// <summary>
        /// The keyword sent for each operation. Carrier-ID reads and writes go out under Read as
        /// CSTID, and the reply comes back as CSTID, which parses as CID.
        /// </summary>
        public static readonly Dictionary<EfemOperation, string> OperationString = new Dictionary<EfemOperation, string>()
        {
            { EfemOperation.HOME, "HOME" },
            { EfemOperation.ORGSH, "ORGSH" },
            { EfemOperation.MAP, "MAP" },
            { EfemOperation.CLEAR, "CLEAR" },
            { EfemOperation.Track, "STATE" },
            { EfemOperation.Fetch, "PICK" },
            { EfemOperation.Place, "PLACE" },
            { EfemOperation.Goto, "GOTO" },
            { EfemOperation.Extend, "EXTEND" },
            { EfemOperation.Retract, "RETRACT" },
            { EfemOperation.Grip, "GRIP" },
            { EfemOperation.Load, "LOAD" },
            { EfemOperation.Unload, "UNLOAD" },
            { EfemOperation.Read, "CSTID" },
            { EfemOperation.Dock, "DOCK" },
            { EfemOperation.Undock, "UNDOCK" },
            { EfemOperation.Clamp, "CLAMP" },
            { EfemOperation.UnClamp, "UNCLAMP" },
            { EfemOperation.SetThickness, "THICKNESS" },
            { EfemOperation.EFEM_LIFT, "LIFT" },
            { EfemOperation.EFEM_ALIGN, "ALIGN" },
            { EfemOperation.EFEM_LED, "SIGOUT" },
            { EfemOperation.EFEM_ABORT, "ABORT" },
            { EfemOperation.Mapping, "MAPDT" },
            { EfemOperation.LPStatusChanged, "SIGSTAT" },
            { EfemOperation.CID, "CSTID" },
            { EfemOperation.CLP, "CLP" },
            { EfemOperation.CLM, "CLM" },
            { EfemOperation.RSVSMPL, "RSVSMPL" },
            { EfemOperation.CANCELRSVSMPL, "CANCELRSVSMPL" },
            { EfemOperation.HDREAD, "HDREAD" },
            { EfemOperation.HDWRITE, "HDWRITE" },
        };

        /// <summary>
        /// The value returned for a keyword that is no operation (a NAK factor, an unknown
        /// reply); it is no member, so nothing matches it.
        /// </summary>
        public const EfemOperation Unknown = (EfemOperation)(-1);

        private static readonly Dictionary<string, EfemOperation> _keywordOperation = BuildReverse();

        private static Dictionary<string, EfemOperation> BuildReverse()
        {
            var map = new Dictionary<string, EfemOperation>();
            // CID is listed after Read, so CSTID reads back as CID.
            foreach (var kv in OperationString)
                map[kv.Value] = kv.Key;
            return map;
        }

        public static EfemOperation ToOperation(string keyword)
        {
            EfemOperation op;
            if (keyword != null && _keywordOperation.TryGetValue(keyword.Trim().ToUpper(), out op))
                return op;
            return Unknown;
        }
    }

    public enum MsgDirection
    {
        To,
        From,
    }

    /// <summary>
    /// Named robot positions inside a module: PB puts a wafer, G4 gets one.
    /// </summary>
    public enum ExtendPos
    {
        PB,
        G4,
    }

    public class ExtendParam
    {
        public ModuleName Module { get; set; }
        public Hand Arm { get; set; }
        public ExtendPos Pos { get; set; }
        public WaferSize ws { get; set; }
    }
}
