using System;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using VirgoRT.Devices;

namespace VirgoRT.Modules.PMs
{
    /// <summary>
    /// Vents the chamber to atmosphere: the pump valves close, the fast vent and purge valves
    /// open, and the routine waits for the ATM switch. The vent valves are left open; the caller
    /// closes them (PostProcess CloseValve, or the next pump-down).
    /// </summary>
    class VentRoutine : PMRoutineBase, IRoutine
    {
        private enum VentSequence
        {
            kCloseFastPumpValve,
            kCloseSoftPumpValve,
            kOpenFastVentValve,
            kOpenPurgeValve,
            kCheckATM,
            kEnd
        }

        /// <summary>
        /// Time limit of the vent in seconds; 60 unless "{Module}.VentTime" sets it.
        /// </summary>
        private int _ventTimeLimit = 60;

        public VentRoutine(JetPM chamber) : base(chamber)
        {
            Name = "Vent";
            bUINotify = true;
        }

        /// <summary>
        /// DONE when the chamber already reads atmosphere (nothing to vent), FAIL while RF is on.
        /// </summary>
        public Result Start(params object[] objs)
        {
            if (_chamber.IsGeneratorON)
            {
                Stop("射频必须关闭");
                return Result.FAIL;
            }

            Reset();

            if (SC.ContainsItem($"{Module}.VentTime") && SC.GetValue<double>($"{Module}.VentTime") > 0)
                _ventTimeLimit = (int)SC.GetValue<double>($"{Module}.VentTime");

            if (_chamber.IsATM)
            {
                Notify("已经是大气状态");
                return Result.DONE;
            }

            Notify("开始");
            return Result.RUN;
        }

        public Result Monitor()
        {
            try
            {
                SetValve((int)VentSequence.kCloseFastPumpValve, ValveType.FAST_PUMP, false);
                SetValve((int)VentSequence.kCloseSoftPumpValve, ValveType.SOFT_PUMP, false);
                SetValve((int)VentSequence.kOpenFastVentValve, ValveType.FAST_VENT, true);
                SetValve((int)VentSequence.kOpenPurgeValve, ValveType.PURGE, true);
                CheckATM((int)VentSequence.kCheckATM, true, _ventTimeLimit);
                End((int)VentSequence.kEnd);
            }
            catch (RoutineBreakException)
            {
                return Result.RUN;
            }
            catch (RoutineFaildException)
            {
                Stop("出错");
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
        /// Abort closes all valves, so venting stops where it is.
        /// </summary>
        public override void Abort()
        {
            _chamber.CloseValves();
        }
    }
}
