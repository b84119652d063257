/*
 * Loads the carrier on a load port as a one-step routine polled by the caller. Start returns FAIL
 * with a warning log when no cassette is present; otherwise each Monitor call runs Load, which
 * issues the load command and waits for the device to go idle within the motion timeout.
 */
using System;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.SCCore;
using VirgoRT.Devices;

namespace VirgoRT.Modules.LPs
{
    internal class LoadPortLoadRoutine : ModuleRoutine, IRoutine
    {
        private enum RoutineStep : int
        {
            Load
        }

        LoadPortModule _lpModule;
        private int _timeout = 0;

        public LoadPortLoadRoutine(LoadPortModule lpModule)
        {
            _lpModule = lpModule;

            Module = lpModule.Module;
            Name = "Load";
        }

        public Result Start(params object[] objs)
        {
            Reset();
            _timeout = SC.GetValue<int>($"EFEM.LoadPort.MotionTimeout");
            // Checked before any motion: without a cassette Start returns FAIL at once and no load
            // command is sent.
            if (!_lpModule.LPDevice.HasCassette)
            {
                EV.PostWarningLog(Module, Module + " not found carrier, can not load");
                return Result.FAIL;
            }
            Notify("Start");
            return Result.RUN;

        }

        public Result Monitor()
        {
            try
            {
                Load((int)RoutineStep.Load, _timeout);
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

        public void Load(int id, int timeout)
        {
            Tuple<bool, Result> isDone = ExecuteAndWait(id, () =>
              {
                  Notify("Start Load " + _lpModule.Name);
                  _lpModule.LPDevice.Load();
                  return true;
              }, () =>
                 {
                     // Error state yields null, busy yields false, idle yields true.
                     if (_lpModule.LPDevice.IsError)
                         return null;
                     return _lpModule.LPDevice.IsBusy ? false : (bool?)true;
                 }, timeout * 1000);

            // FAIL or TIMEOUT stops the routine and throws a failure that Monitor turns into FAIL;
            // any other Item1-true result throws a break, so Monitor returns RUN and polls again.
            // When Item1 is false Load returns and Monitor reports DONE.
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
