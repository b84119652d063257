/*
 * Runs a load port's home motion as a one-step routine polled by the caller. Start resets step
 * state and reads the home timeout; each Monitor call runs Home, which sends the home command and
 * checks the device, mapping a break to RUN, a failure or timeout to FAIL, and a normal return to
 * DONE.
 */
using System;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;

namespace VirgoRT.Modules.LPs
{
    internal class LoadPortHomeRoutine : ModuleRoutine, IRoutine
    {
        private enum RoutineStep
        {
            Home
        }

        private LoadPortModule _lpModule;
        private int _timeout = 0;

        public LoadPortHomeRoutine(LoadPortModule lpModule)
        {
            _lpModule = lpModule;
            Module = lpModule.Module;
            Name = "Home";
        }

        public Result Start(params object[] objs)
        {
            Reset();
            _timeout = SC.GetValue<int>("EFEM.LoadPort.HomeTimeout");
            Notify("Start");
            return Result.RUN;
        }

        public Result Monitor()
        {
            try
            {        
                Home((int)RoutineStep.Home, _timeout);        
            }
            catch (RoutineBreakException)
            {
                return Result.RUN;
            }
            catch (RoutineFaildException)
            {
                return Result.FAIL;
            }
            Notify("Finished");
            return Result.DONE;

        }

        public void Home(int id, int timeout)
        {
            Tuple<bool, Result> isDone = ExecuteAndWait(id, () =>
             {
                 Notify("Start home " + _lpModule.Name);
                 _lpModule.LPDevice.Home();
                 return true;
             }, () =>
             {
                 // Null on device error, false while busy, true once idle.
                 if (_lpModule.LPDevice.IsError)
                     return null;
                 return _lpModule.LPDevice.IsBusy ? false : (bool?)true;
             }, timeout * 1000);
            // A HomeTimeout of 30 passes 30000 ms. FAIL or TIMEOUT stops the routine and fails it;
            // any other Item1-true result breaks out so Monitor returns RUN; Item1 false lets
            // Monitor report DONE.
            if (isDone.Item1 == true)
            {
                if (isDone.Item2 == Result.FAIL)
                {
                    Stop(string.Format("Home failed."));
                    throw new RoutineFaildException();
                }
                else if (isDone.Item2 == Result.TIMEOUT)
                {
                    Stop(string.Format("Home timeout, can not complete in {0} seconds", timeout));
                    throw new RoutineFaildException();

                }
                else
                {
                    throw new RoutineBreakException();
                }
            }
        }

        public void Abort()
        {
        }
    }
}
