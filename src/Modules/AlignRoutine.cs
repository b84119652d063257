/*
 * Wraps an aligner module as a routine. Start calls Align with 0f and returns RUN, Monitor returns
 * DONE once the aligner is available again, and Abort does nothing.
 */
using Torrozo.Core.RT.Routine;
using VirgoRT.Modules.Schedulers;

namespace VirgoRT.Modules
{
    public class AlignRoutine : TransferModule, IRoutine
    {
        private SchedulerAligner _aligner;

        public AlignRoutine(string module)
        {
            _aligner = GetModule(module) as SchedulerAligner;
        }

        public Result Start(params object[] objs)
        {
            _aligner.Align(0f);
            return Result.RUN;
        }

        public Result Monitor()
        {
            if (_aligner.IsAvailable) return Result.DONE;
            return Result.RUN;
        }

        public void Abort()
        {
            
        }
    }
}
