// Stand-in for the missing framework: the data kept for one wafer (or one empty slot) in wafer
// tracking, and the named slot positions some callers use instead of slot numbers.
using System;
using MECF.Framework.Common.Jobs;
using Torrozo.Core.Common;

namespace MECF.Framework.Common.SubstrateTrackings
{
    public class WaferInfo
    {
        /// <summary>True for a slot without a wafer.</summary>
        public bool IsEmpty => Status == WaferStatus.None;

        public WaferStatus Status { get; set; }
        public EnumWaferProcessStatus ProcessState { get; set; }
        public WaferSize Size { get; set; }
        public Guid InnerId { get; set; }
        /// <summary>(int)ModuleName and slot where the wafer was created (its home slot).</summary>
        public int OriginStation { get; set; }
        public int OriginSlot { get; set; }
        /// <summary>Readable wafer name from its origin, e.g. "LoadPort1.03".</summary>
        public string WaferOrigin { get; set; }
        public string LotId { get; set; }
        public string SequenceName { get; set; }
        public int NextSequenceStep { get; set; }
        public ProcessJobInfo ProcessJob { get; set; }

        internal void Clear()
        {
            Status = WaferStatus.None;
            ProcessState = EnumWaferProcessStatus.Idle;
            InnerId = Guid.Empty;
            OriginStation = 0;
            OriginSlot = 0;
            WaferOrigin = "";
            LotId = "";
            SequenceName = "";
            NextSequenceStep = 0;
            ProcessJob = null;
        }
    }

    /// <summary>Blades of the robot as wafer positions (slot = value).</summary>
    public enum FEMWaferPos
    {
        LowerLayer = 0,
        UpLayer = 1,
    }

    /// <summary>The one wafer position of a single-wafer station (slot 0).</summary>
    public enum SingleWaferPos
    {
        Center = 0,
    }
}
