/*
 * Pumps a chamber down to a base pressure as a chain of steps. Start checks the lid and slit door,
 * closes all valves, and loads the pressure, time limit and valve delay settings. Monitor is then
 * called repeatedly and runs every step in a fixed order, each keyed by a PumpSequence value. A
 * RoutineBreakException from any step ends that call with RUN, and the next call runs the chain
 * again from its first step. Abort only closes the valves.
 */
using System;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using VirgoRT.Devices;

namespace VirgoRT.Modules.PMs
{
    internal class PumpDownRoutine : PMRoutineBase, IRoutine
    {
        public new void Terminate() { }

        private enum PumpSequence
        {
            kCheckLidSignal,
            kCheckSlitDoor,
            kCheckDryPumpStatus,
            kCloseValves,
            kOpenPumpingValve,
            kDelay,
            kCheckVAC,
            kCheckForelinePressure,
            kCheckThrottleValveStatus,
            kCheckATM,
            kOpenSoftPumpValve,
            kCloseSoftPumpValve,
            kFastPumpValve,
            kCloseFastPumpValve,
            kCheckChamberPressure,
            kCheckVACSignal,
            kEnd
        }

        private int _basePressure;
        private int _pumpValveDelay;
        private double _pumpTimeLimit;

        /// <summary>
        /// Target handed to the foreline check, which is the first step Monitor runs.
        /// </summary>
        private readonly uint FORELINE_TARGET = 500;

        public PumpDownRoutine(JetPM chamber) : base(chamber)
        {
            Name = "PumpDown";

            bUINotify = true;
        }

        public Result Start(params object[] objs)
        {
            // Both interlock checks must report DONE before anything is reset or closed. Otherwise
            // Start returns FAIL and leaves the valves as they were.
            if (CheckLid() == Result.DONE && CheckSlitDoor() == Result.DONE)
            {
                Reset();
                _chamber.CloseValves();

                // Exactly one argument overrides the configured base pressure. Start(5) targets 5,
                // while Start() or Start(5, 6) use the Pump.PumpBasePressure setting.
                _basePressure = objs.Length == 1 ? Convert.ToInt32(objs[0]) : SC.GetValue<int>(Module + ".Pump.PumpBasePressure");
                _pumpTimeLimit = SC.GetValue<double>(Module + ".Pump.PumpTimeLimit");
                _pumpValveDelay = SC.GetValue<int>(Module + ".Pump.PumpValveDelay");
                Notify("开始");

                return Result.RUN;
            }
            return Result.FAIL;
        }

        public Result Monitor()
        {
            try
            {
                //Start Pumping
                CheckForeline((int)PumpSequence.kCheckForelinePressure, FORELINE_TARGET, 15);
                // The soft pump valve opens once the foreline check completes. The fast pump valve
                // follows after the throttle valve check and the configured delay, and the soft
                // pump valve is then closed again.
                SetValve((int)PumpSequence.kOpenSoftPumpValve, ValveType.SOFT_PUMP, true);

                CheckThrottleValveFullOpen((int)PumpSequence.kCheckThrottleValveStatus);

                TimeDelay((int)PumpSequence.kDelay, _pumpValveDelay);
                SetValve((int)PumpSequence.kFastPumpValve, ValveType.FAST_PUMP, true);
                SetValve((int)PumpSequence.kCloseFastPumpValve, ValveType.SOFT_PUMP, false);
                CheckATM((int)PumpSequence.kCheckATM, false, 30);
                CheckVAC((int)PumpSequence.kCheckVACSignal, 90);
                // The time limit is truncated to a whole number here, so a setting of 120.9 is
                // passed as 120.
                CheckPressure((int)PumpSequence.kCheckVAC, _basePressure, false, (int)_pumpTimeLimit);
                End((int)PumpSequence.kEnd);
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
                // Any other exception stops the routine with its own message and reports FAIL.
                Stop(ex.Message);
                return Result.FAIL;
            }
            Notify("结束");
            return Result.DONE;
        }

        public override void Abort()
        {
            _chamber.CloseValves();
        }
    }
}
