/*
 * Writes tag data to a load port with the same polled single-step pattern used by the other load
 * port routines. Before Start, the caller assigns TagDataSetPoint; Start then resets state and
 * fetches the motion timeout. Monitor calls WriteTagData on each pass, which sends the data
 * through ExecuteAndWait and checks the device's error and busy flags. WriteTagData's exceptions
 * decide whether Monitor reports RUN or FAIL, and a normal return gives DONE.
 */
using System;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;

namespace VirgoRT.Modules.LPs
{
    class LoadPortWriteTagDataRoutine : ModuleRoutine, IRoutine
    {
        LoadPortModule _lpModule;

        /// <summary>
        /// Forwarded as is to the device WriteTagData call and included in the start log message.
        /// </summary>
        public string TagDataSetPoint { get; set; }
        private enum RoutineStep
        {
            WriteTagData,
        }

        private int _timeout = 0;
        public LoadPortWriteTagDataRoutine(LoadPortModule lpModule)
        {
            _lpModule = lpModule;
            Module = lpModule.Module;
            Name = "Write Tag Data";
        }

        public Result Start(params object[] objs)
        {
            Reset();
            // Value in seconds, reread on every Start; WriteTagData converts it to milliseconds.
            _timeout = SC.GetValue<int>("EFEM.LoadPort.MotionTimeout");
            Notify("Start");
            return Result.RUN;
        }

        public Result Monitor()
        {
            try
            {

                // Uses step id 0 each time, so the same step is resumed on every poll.
                WriteTagData(0, _timeout);

            }
            catch (RoutineBreakException)
            {
                return Result.RUN;
            }
            catch(RoutineFaildException)
            {
                return Result.FAIL;  
            }
            Notify("Finished");
            return Result.DONE;
        }

        public void WriteTagData(int id, int timeout)
        {
            Tuple<bool, Result> result = ExecuteAndWait(id, delegate ()
                {
                    Notify(string.Format("Start write tag data {0} to {1}", TagDataSetPoint, _lpModule.LPDevice.Module));
                    _lpModule.LPDevice.WriteTagData(TagDataSetPoint);
                    return true; //must return a bool value
                },
                delegate ()
                {
                    // The check order makes an error return null even if the device also reports
                    // busy; only a busy device with no error returns false.
                    if (_lpModule.LPDevice.IsError) return null;
                    if (_lpModule.LPDevice.IsBusy) return false;
                    return true;
                }, (double)(timeout * 1000));
            if (result.Item1)
            {

                if (result.Item2 == Result.FAIL)
                {
                    Stop(string.Format("failed."));
                    throw new RoutineFaildException();
                }
                if (result.Item2 == Result.TIMEOUT)
                {
                    // A timeout logs the configured seconds, for example "can not complete in 15
                    // seconds", then fails the routine.
                    Stop(string.Format("timeout, can not complete in {0} seconds", timeout));
                    throw new RoutineFaildException();
                }
                // This exception is caught by Monitor as RUN, so the step is checked again on the
                // next poll.
                throw new RoutineBreakException();
            }
        }

        /// <summary>
        /// Called for route stop, reset all internal data, disable all related object
        /// </summary>
        public void Abort()
        {
        }
    }
}
