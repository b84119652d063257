using System;
using Torrozo.Core.RT.Routine;
using VirgoRT.Devices;

namespace VirgoRT.Modules.PMs
{
    /// <summary>
    /// Homes the chamber: JetPM.Home lowers the lift pins (and the guide pins of an empty
    /// chamber) and closes the slit door; the routine waits until the pins are down and the door
    /// is closed.
    /// </summary>
    class PMHomeRoutine : PMRoutineBase, IRoutine
    {
        private enum RoutineStep
        {
            Home,
            CheckSlitDoor,
            End
        }

        /// <summary>
        /// 升降针到位时间, 秒
        /// </summary>
        private readonly int _liftPinTimeout = 10;

        public PMHomeRoutine(JetPM chamber) : base(chamber)
        {
            Name = "Home";
            bUINotify = true;
        }

        public Result Start(params object[] objs)
        {
            Reset();
            Notify("开始");
            return Result.RUN;
        }

        public Result Monitor()
        {
            try
            {
                var result = ExecuteAndWait((int)RoutineStep.Home, () =>
                {
                    Notify("Home: lift pin 降, 关闭传送门");
                    _chamber.Home();
                    return true;
                }, () => _chamber.CheckLiftDown(), _liftPinTimeout * 1000);
                CheckResult(result, $"lift pin 没有在 {_liftPinTimeout} 秒内降到位");

                result = ExecuteAndWait((int)RoutineStep.CheckSlitDoor, () => true,
                    () => _chamber.CheckSlitDoorClose(), valveOpenCloseTimeout * 1000);
                CheckResult(result, $"传送门没有在 {valveOpenCloseTimeout} 秒内关闭");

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
                Stop(ex.Message);
                return Result.FAIL;
            }

            Notify("结束");
            return Result.DONE;
        }

        /// <summary>
        /// Abort only ends the wait; the pins and door keep moving.
        /// </summary>
        public override void Abort()
        {
        }
    }
}
