/*
 * Docks a load port as a polled routine. Start resets the routine and reads the motion timeout in
 * seconds from the config key EFEM.LoadPort.MotionTimeout. Monitor is then called repeatedly, and
 * each call runs Dock as step 0. Dock reports its progress through exceptions: a break exception
 * makes Monitor return RUN, a failed exception makes it return FAIL, and a normal return makes it
 * return DONE.
 */
using System;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;

namespace VirgoRT.Modules.LPs
{
    /// <summary>
    /// Runs one dock command and polls the port until it is idle, errored, or out of time.
    /// </summary>
    class LoadPortDockRoutine : ModuleRoutine, IRoutine
    {
        LoadPortModule _lpModule;

        private int _timeout = 0;

        public LoadPortDockRoutine(LoadPortModule lpModule)
        {
            _lpModule = lpModule;
            Module = lpModule.Module;
            Name = "Dock";
        }

        public Result Start(params object[] objs)
        {
            Reset();
            // The timeout is read again on every Start, so a changed setting applies to the next
            // dock; Dock multiplies it by 1000, so 30 becomes a 30000 ms wait.
            _timeout = SC.GetValue<int>("EFEM.LoadPort.MotionTimeout");
            Notify("Start");
            return Result.RUN;
        }

        public Result Monitor()
        {
            try
            {
                // Start must run before Monitor so _timeout holds the configured value rather than
                // its initial 0.
                Dock(0, _timeout);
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

        public void Dock(int id, int timeout)
        {
            // The check returns null when the port reports an error, false while it is busy, and
            // true once it is idle.
            Tuple<bool, Result> result = ExecuteAndWait(id, delegate ()
                {
                    Notify(string.Format("Start dock {0}", _lpModule.LPDevice.Module));
                    _lpModule.LPDevice.Dock();
                    return true; //must return a bool value
                },
                delegate ()
                {
                    if (_lpModule.LPDevice.IsError) return null;
                    if (_lpModule.LPDevice.IsBusy) return false;
                    return true;
                }, (double)(timeout * 1000));
            // When the first item is true, every path throws: FAIL and TIMEOUT stop the routine
            // with a message and fail it, and any other result breaks out so Monitor returns RUN
            // and polls again. Dock returns normally only when the first item is false.
            if (result.Item1)
            {
                if (result.Item2 == Result.FAIL)
                {
                    Stop(string.Format("failed."));
                    throw new RoutineFaildException();
                }
                if (result.Item2 == Result.TIMEOUT)
                {
                    Stop(string.Format("timeout, can not complete in {0} seconds", timeout));
                    throw new RoutineFaildException();
                }
                throw new RoutineBreakException();
            }
        }

        public void Abort()
        {
        }
    }
}
