/*
 * Releases the carrier clamp on a load port as a one-step routine polled by the caller. Start
 * resets the step state and reads the motion timeout; each Monitor call runs Unclamp, whose result
 * becomes RUN while the step is unfinished, FAIL on failure or timeout, and DONE once it
 * completes.
 */
using System;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;

namespace VirgoRT.Modules.LPs
{
    internal class LoadPortUnclampRoutine : ModuleRoutine, IRoutine
    {
        private enum RoutineStep : int
        {
            Unclamp
        }

        LoadPortModule _lpModule;
        private int _timeout = 0;

        public LoadPortUnclampRoutine(LoadPortModule lpModule)
        {
            _lpModule = lpModule;

            Module = lpModule.Module;
            Name = "Unclamp";
        }

        public Result Start(params object[] objs)
        {
            Reset();
            // Read on every Start, so a changed MotionTimeout applies to the next unclamp.
            _timeout = SC.GetValue<int>($"EFEM.LoadPort.MotionTimeout");
            Notify("Start");
            return Result.RUN;

        }

        public Result Monitor()
        {
            try
            {
                Unclamp((int)RoutineStep.Unclamp, _timeout);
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

        public void Unclamp(int id, int timeout)
        {
            Tuple<bool, Result> isDone = ExecuteAndWait(id, () =>
            {
                Notify(string.Format("Start unclamp {0}",_lpModule.LPDevice.Module));
                _lpModule.LPDevice.Unclamp();
                return true;
            }, () =>
            {
                // Error returns null, busy returns false, idle returns true; the timeout is passed
                // in milliseconds.
                if (_lpModule.LPDevice.IsError)
                    return null;
                return _lpModule.LPDevice.IsBusy ? false : (bool?)true;
            }, timeout * 1000);

            // On FAIL or TIMEOUT, Stop records the message and RoutineFaildException makes Monitor
            // return FAIL; other Item1-true results break out for another poll.
            if (isDone.Item1)
            {
                if (isDone.Item2 == Result.FAIL)
                {
                    Stop(string.Format("failed."));
                    throw new RoutineFaildException();
                }
                else if (isDone.Item2 == Result.TIMEOUT)
                {
                    Stop(string.Format("timeout, can not complete in {0} seconds", timeout));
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
