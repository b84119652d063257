/*
 * Runs a chamber cycle purge. Start refuses to run unless the RF generator is off, the pump is
 * running and the fast pump valve is open. When it passes, it resets the routine, loads the purge
 * settings from configuration, closes the valves and returns RUN. The caller then polls Monitor,
 * which walks the steps in order: a pending step throws RoutineBreakException and yields RUN,
 * while a failure yields FAIL. The pump, hold, vent, hold sequence repeats PurgeCycleCount times,
 * then one last pump step runs.
 */
using System;

using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.Util;
using VirgoRT.Devices;

namespace VirgoRT.Modules.PMs
{
    class CyclePurgeRoutine : PMRoutineBase
    {
        private int _purgeCycleCount;
        private int _purgeVentPressure;
        private int _purgePumpPressure;
        private int _purgeVentTimeLimit;
        private int _purgePumpTimeLimit;
        private int _purgeVentStableTime;
        private int _purgePumpStableTime;

        /// <summary>
        /// Each base helper call in Monitor takes its own id from this list, in the order Monitor
        /// runs them.
        /// </summary>
        private enum RoutineStep
        {
            CheckRfOff = 0,
            CheckPumping = 1,
            CloseAllValves = 2,

            Loop = 3,
            Pump = 4,
            PumpDelay = 5,
            Vent = 6,
            VentDelay = 7,
            EndLoop = 8,

            PumpDefault = 9,
            End = 10
        }

        public CyclePurgeRoutine(JetPM chamber)
            : base(chamber)
        {
            Name = "Cycle purge";
            bUINotify = true;
        }

        public Result Start(params object[] objs)
        {
            if (_chamber.IsGeneratorON)
            {
                Stop("射频必须关闭");
                return Result.FAIL;
            }
            
            if(!_chamber.IsPumpRunning || !_chamber.IsFastPumpOpened)
            {
                Stop("泵组状态不正确");
                return Result.FAIL;
            }
            
            // Reset runs only after both checks pass, so a refused start does not reset the step
            // state.
            Reset();

            // Settings are stored as doubles and truncated to int, so a cycle count of 2.9 runs 2
            // cycles.
            _purgeCycleCount = (int)SC.GetValue<double>(Module + ".Purge.PurgeCycleCount");
            _purgeVentPressure = (int)SC.GetValue<double>(Module + ".Purge.PurgeVentPressure");
            _purgePumpPressure = (int)SC.GetValue<double>(Module + ".Purge.PurgePumpPressure");
            _purgeVentTimeLimit = (int)SC.GetValue<double>(Module + ".Purge.PurgeVentTimeLimit");
            _purgePumpTimeLimit = (int)SC.GetValue<double>(Module + ".Purge.PurgePumpTimeLimit");
            _purgeVentStableTime = (int)SC.GetValue<double>(Module + ".Purge.PurgeVentStableTime");
            _purgePumpStableTime = (int)SC.GetValue<double>(Module + ".Purge.PurgePumpStableTime");


            _chamber.CloseValves();

            return Result.RUN;
        }

        public Result Monitor()
        {
            try
            {
                // Everything between StartLoop and EndLoop repeats _purgeCycleCount times,
                // reporting through Notify and Stop.
                StartLoop((int)RoutineStep.Loop, "腔体 Cycle Purge", _purgeCycleCount, Notify, Stop);

                CyclePump((int)RoutineStep.Pump, _purgePumpPressure, _purgePumpTimeLimit, true);
                TimeDelay((int)RoutineStep.PumpDelay, _purgePumpStableTime);
                CycleVent((int)RoutineStep.Vent, _purgeVentPressure, _purgeVentTimeLimit, true);
                TimeDelay((int)RoutineStep.VentDelay, _purgeVentStableTime);

                EndLoop((int)RoutineStep.EndLoop, Notify, Stop);

                // After the loop, one more CyclePump runs to the same pressure and time limit,
                // with false as its last argument instead of true.
                CyclePump((int)RoutineStep.PumpDefault, _purgePumpPressure, _purgePumpTimeLimit, false);

                End((int)RoutineStep.End);
            }
            catch (RoutineBreakException)
            {
                return Result.RUN;
            }
            catch (RoutineFaildException)
            {
                return Result.FAIL;
            }
            catch (Exception e)
            {
                Stop(e.Message);
                return Result.FAIL;
            }

            return Result.DONE;
        }

        /// <summary>
        /// Abort only closes the valves and leaves the pump as it is.
        /// </summary>
        public override void Abort()
        {
            _chamber.CloseValves();
        }
    }
}
