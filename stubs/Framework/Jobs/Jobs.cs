// Stand-in for the missing framework: control jobs (one per cassette run) and process jobs (the
// wafers of a control job that share one sequence), with their states.
using System;
using System.Collections.Generic;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using Torrozo.Core.Common;

namespace MECF.Framework.Common.Jobs
{
    public enum EnumControlJobState
    {
        WAIT_RUN,
        PROCESSING,
        PAUSING,
        FINISHED,
    }

    public enum EnumProcessJobState
    {
        WAIT_PROCESS,
        PROCESSING,
        PAUSED,
        PROCESS_STOPPING,
        PROCESS_ABORTING,
        PROCESS_ABORTED,
        PROCESS_COMPLETE,
    }

    public class ControlJobInfo
    {
        public string Name { get; set; }
        /// <summary>Load port the job runs from.</summary>
        public string Module { get; set; }
        public string LotName { get; set; }
        public Guid LotInnerId { get; set; }
        public Guid InnerId { get; set; } = Guid.NewGuid();
        public List<WaferInfo> LotWafers { get; set; } = new List<WaferInfo>();
        public List<string> ProcessJobNameList { get; set; } = new List<string>();
        public WaferSize JobWaferSize { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsPreJobCleanDone { get; set; }
        public bool BeenPosted { get; set; }
        public EnumControlJobState State { get; private set; }

        public void SetState(EnumControlJobState state)
        {
            State = state;
        }
    }

    public class ProcessJobInfo
    {
        public string Name { get; set; }
        public string ControlJobName { get; set; }
        public string LotName { get; set; }
        public Guid InnerId { get; set; } = Guid.NewGuid();
        public SequenceInfo Sequence { get; set; }
        /// <summary>(load port, slot) of each wafer of the job.</summary>
        public List<Tuple<ModuleName, int>> SlotWafers { get; set; } = new List<Tuple<ModuleName, int>>();
        public EnumProcessJobState State { get; private set; }

        public void SetState(EnumProcessJobState state)
        {
            State = state;
        }
    }
}
