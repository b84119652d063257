/*
 * Lists route steps in order, from Source through three process steps to Target.
 */
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using MECF.Framework.Common.OperationCenter;

namespace VirgoRT.Scheduler
{
    public enum StepID
    {
        Source,
        LoadlockIn,
        ProcessA,
        ProcessB,
        ProcessC,
        LoadlockOut,
        Target,
    }
}
