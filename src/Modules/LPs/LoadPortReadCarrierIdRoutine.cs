/*
 * Reads the carrier ID at a load port as a one-step routine polled by the caller. Start only
 * resets and reads the motion timeout, with no cassette check; each Monitor call runs
 * ReadCarrierId, which sends the read command and treats the device leaving its busy state as
 * completion.
 */
using System;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;


namespace VirgoRT.Modules.LPs
{
    internal class LoadPortReadCarrierIdRoutine : ModuleRoutine, IRoutine
    {
        private enum RoutineStep : int
        {
            ReadCarrierId,
        }

        LoadPortModule _lpModule;
        private int _timeout = 0;

        public LoadPortReadCarrierIdRoutine(LoadPortModule lpModule)
        {
            _lpModule = lpModule;

            Module = lpModule.Module;
            Name = "ReadCarrierId";
        }

        public Result Start(params object[] objs)
        {
            Reset();
            // Seconds from EFEM.LoadPort.MotionTimeout; multiplied by 1000 below, so 20 becomes
            // 20000 ms.
            _timeout =  SC.GetValue<int>($"EFEM.LoadPort.MotionTimeout");
            Notify("Start");
            return Result.RUN;

        }

        public Result Monitor()
        {
            try
            {
                ReadCarrierId((int)RoutineStep.ReadCarrierId, _timeout);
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

        public void ReadCarrierId(int id, int timeout)
        {
            Tuple<bool, Result> isDone = ExecuteAndWait(id, () =>
            {
                Notify(string.Format("Start read carrier id {0}", _lpModule.LPDevice.Module));
                _lpModule.LPDevice.ReadCarrierID();
                return true;
            }, () =>
            {
                // An error makes the check return null; busy gives false; idle gives true, ending
                // the wait.
                if (_lpModule.LPDevice.IsError)
                    return null;
                return _lpModule.LPDevice.IsBusy ? false : (bool?)true;
            }, timeout * 1000);

            // Timeout and failure end the routine through RoutineFaildException; any other
            // unfinished result throws RoutineBreakException so Monitor reports RUN.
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
