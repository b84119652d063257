using System;
using Torrozo.Core.RT.Routine;
using VirgoRT.Devices;

namespace VirgoRT.Modules.PMs
{
    /// <summary>
    /// After the robot has left the chamber: closes the slit door and waits until it reads
    /// closed (the scheduler waits for CheckSlitDoorClose as well).
    /// </summary>
    class PMPostTransferRoutine : PMRoutineBase, IRoutine
    {
        private enum RoutineStep
        {
            CloseSlitDoor,
            End
        }

        public PMPostTransferRoutine(JetPM chamber) : base(chamber)
        {
            Name = "PostTransfer";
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
                SetSlitDoor((int)RoutineStep.CloseSlitDoor, false, valveOpenCloseTimeout);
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
        /// Abort only ends the wait for the door.
        /// </summary>
        public override void Abort()
        {
        }
    }
}
