/*
 * Starts the chamber's pump as a polled routine. Start returns DONE at once when the pump already
 * runs without error; otherwise it resets and returns RUN so that Monitor is polled. Monitor runs
 * the StartPump step, which calls StartPump(true) and waits up to _pumpStartTimeout seconds for
 * the pump to run without error, then runs the End step. Exceptions from the steps are mapped to
 * results: a break gives RUN, a failure gives FAIL, and any other exception stops the routine with
 * its message and gives FAIL.
 */
using System;
using Torrozo.Core.RT.Routine;
using VirgoRT.Devices;

namespace VirgoRT.Modules.PMs
{
    /// <summary>
    /// Starts the dry pump and waits until it reports running without error.
    /// </summary>
    class StartPumpRoutine : PMRoutineBase, IRoutine
    {
        private enum RoutineStep
        {
            StartPump,
            End
        }

        /// <summary>
        /// 等待泵启动的时间, 秒
        /// </summary>
        private readonly int _pumpStartTimeout = 30;

        public StartPumpRoutine(JetPM chamber) : base(chamber)
        {
            Name = "StartPump";
            bUINotify = true;
        }

        /// <summary>
        /// DONE when the pump already runs without error (nothing to do).
        /// </summary>
        public Result Start(params object[] objs)
        {
            if (_chamber.IsPumpRunning && !_chamber.HasPumpError)
            {
                Notify("泵已经启动");
                return Result.DONE;
            }

            Reset();
            Notify("开始");
            return Result.RUN;
        }

        public Result Monitor()
        {
            try
            {
                var result = ExecuteAndWait((int)RoutineStep.StartPump, () =>
                {
                    Notify("启动泵");
                    _chamber.StartPump(true);
                    return true;
                }, () => _chamber.IsPumpRunning && !_chamber.HasPumpError, _pumpStartTimeout * 1000);
                CheckResult(result, $"泵没有在 {_pumpStartTimeout} 秒内启动");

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
            catch (Exception ex)
            {
                // Any other exception, for example one thrown from StartPump, stops the routine
                // with its message instead of leaving Monitor.
                Stop(ex.Message);
                return Result.FAIL;
            }

            Notify("结束");
            return Result.DONE;
        }
    }
}
