/*
 * Runs a timed cooling on a module as a routine. Start passes the stored time to the module's
 * Cooling call, and Monitor returns RUN until the module is available again, then DONE.
 */
using Torrozo.Core.Util;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.DataCenter;
using VirgoRT.Modules.Schedulers;

namespace VirgoRT.Modules
{
    public class CoolingRoutine:TransferModule,IRoutine
    {
        private SchedulerAligner _cooling;
		/// <summary>
		/// Set once in the constructor and passed unchanged to Cooling on every Start.
		/// </summary>
		private int _coolingTimeS;

        public CoolingRoutine(string module,int coolingTimeS)
        {
            _cooling = GetModule(module) as SchedulerAligner;
			_coolingTimeS = coolingTimeS;
        }

        public Result Start(params object[] objs)
        {
            _cooling.Cooling(_coolingTimeS);
            return Result.RUN;
        }
        public Result Monitor()
        {
            if (_cooling.IsAvailable) return Result.DONE;
            return Result.RUN;
        }

        public void Abort()
        {

        }

    }
}
