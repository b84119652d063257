/*
 * Flows process gas into the chamber and watches it. Start requires the fast pump valve to be open
 * and otherwise stops any flow and fails. When it passes, it resets the routine, opens the process
 * valve, sends every MFC set point and sets _gasStatus. Monitor fails if the chamber reports gas
 * out of range and otherwise finishes at the End step. Its failure paths and Abort clear
 * _gasStatus. FlowMfc, StopGasFlow and CheckStable are step helpers that act only when the first
 * item of the tuple from Execute or ExecuteAndWait is true.
 */
using System;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using VirgoRT.Devices;

namespace VirgoRT.Modules.PMs
{
    class GasFlowRoutine : PMRoutineBase, IRoutine
    {
        private double _pressureAlarmRange;
        private double _pressureAlarmTime;

        private enum RoutineStep
        {
            CheckPressure = 0,
            StartFlow,

            StopFlow,

            CheckStable,
            End
        }

        public GasFlowRoutine(JetPM chamber) : base(chamber)
        {
            Name = "Flow gas";
            bUINotify = true;
        }

        /// <summary>
        /// Becomes true when Start sends the set points and false on any Monitor failure or Abort;
        /// a DONE result leaves it true.
        /// </summary>
        public bool _gasStatus=false;

        /// <summary>
        /// Five set points indexed by MFC number, kept between Start calls.
        /// </summary>
        private double[] _mfcSetPoint = new double[5];

        public Result Start(params object[] objs)
        {
            // StopFlow runs even on a refused start, so the valve is closed and gases stopped
            // before failing.
            if (!_chamber.IsFastPumpOpened)
            {
                StopFlow();
                Stop("Pump 阀没有打开");
                return Result.FAIL;
            }

            Reset();

            _pressureAlarmRange = SC.GetValue<double>(Module + ".GasFlowPressureAlarmRange");
            _pressureAlarmTime = SC.GetValue<double>(Module + ".GasFlowPressureAlarmTime");

            Notify("Open valve and flow mfc");
            _chamber.SetValveOnOff(ValveType.PROCESS, true);

            // Arguments fill slots from index 0 and must be boxed doubles or the cast throws; a
            // sixth argument throws IndexOutOfRangeException. Slots past the last argument keep
            // earlier values, zero at first, so Start(10.0, 20.0) sets slots 0 and 1 and resends
            // slots 2 to 4 unchanged.
            int i = 0;
            foreach (var item in objs)
            {
                _mfcSetPoint[i++] = (double)item;
            }
            FlowMfc2(1, _mfcSetPoint);
            _gasStatus=true;
            return Result.RUN;
        }

        public Result Monitor()
        {
            try
            {
                // Checked on every poll ahead of End, so a gas going out of range fails the
                // routine.
                if (_chamber.HasGasOutOfRange)
                {
                    Stop("流气率越界");
                    _gasStatus = false;
                    return Result.FAIL;
                }
                End((int)RoutineStep.End);
            }
            catch (RoutineBreakException)
            {
                // A pending step yields RUN and leaves _gasStatus as it was.
                return Result.RUN;
            }
            catch(RoutineFaildException)
            {
                _gasStatus = false;
                return Result.FAIL;
            }
            catch (Exception e)
            {
                Stop(e.Message);
                _gasStatus = false;
                return Result.FAIL;
            }

            return Result.DONE;
        }

        /// <summary>
        /// Process gas flow
        /// </summary>
        /// <param name="mfcValues">MFC set points</param>
        public void FlowMfc2(int id, double[] mfcValues)
        {
            // Sends every entry, zeros included, to the MFC of the same index, whereas FlowMfc
            // skips values that are not positive.
            for (int i = 0; i < mfcValues.Length; i++)
            {
                _chamber.FlowGas(i, mfcValues[i]);
            }
        }

        /// <summary>
        /// Closes the process valve before stopping all gases; called by Start on refusal and by
        /// Abort.
        /// </summary>
        public void StopFlow()
        {
            Notify("Close valve and stop to flow MFC");
            _chamber.SetValveOnOff(ValveType.PROCESS, false);
            _chamber.StopAllGases();
        }

        /// <summary>
        /// Process gas flow
        /// </summary>
        /// <param name="mfcValues">MFC set points</param>
        [Obsolete]
        public void FlowMfc(int id, double[] mfcValues, int time)
        {
            // The action opens the valve and starts positive flows, then the step waits until no
            // gas is out of range, for at most time * 1000 ms.
            Tuple<bool, Result> result = ExecuteAndWait(id, () =>
                                                            {
                                                                Notify("Open valve and flow mfc");
                                                                _chamber.SetValveOnOff(ValveType.PROCESS, true);
                                                                for (int i = 0; i < mfcValues.Length; i++)
                                                                {
                                                                    if (mfcValues[i] > 0)
                                                                    {
                                                                        _chamber.FlowGas(i, mfcValues[i]);
                                                                    }
                                                                }
                                                                return true;
                                                            }, () => !_chamber.HasGasOutOfRange, time * 1000);
            // FAIL stops gases and fails the routine, and ABORT also posts an alarm naming time
            // seconds. Any other handled result throws RoutineBreakException, so Monitor returns
            // RUN; when the first item is false the method returns without throwing.
            if (result.Item1)
            {
                if (result.Item2 == Result.FAIL)
                {
                    _chamber.StopAllGases();
                    throw new RoutineFaildException();
                }
                if (result.Item2 == Result.ABORT)
                {
                    _chamber.StopAllGases();
                    EV.PostAlarmLog(Module, string.Format("MFC not flow normally in {0} seconds", time));
                    throw new RoutineFaildException();
                }
                throw new RoutineBreakException();
            }
        }

        [Obsolete]
        public void StopGasFlow(int id)
        {
            // A FAIL result stops gases again before failing the routine; any other handled result
            // pauses the routine with RoutineBreakException.
            var result = Execute(id, () =>
            {
                Notify("Close valve and stop to flow MFC");
                _chamber.SetValveOnOff(ValveType.PROCESS, false);
                _chamber.StopAllGases();
                return true;
            });
            if (result.Item1)
            {
                if (result.Item2 == Result.FAIL)
                {
                    _chamber.StopAllGases();
                    throw new RoutineFaildException();
                }
                throw new RoutineBreakException();
            }
        }

        public void CheckStable(int id, string name, int alarmTime)
        {
            // In Regulation mode the condition holds once chamber pressure exceeds the target,
            // otherwise once 10 s have passed since the action started delayTimer. With alarmTime
            // 30 the limit is 30000 ms, and ABORT posts an alarm naming 30 seconds.
            var result = ExecuteAndWait(id, () =>
                                               {
                                                   Notify(name);
                                                   delayTimer.Start();
                                                   return true;
                                               }, () => _chamber.PressureMode == PressureCtrlMode.Regulation
                                                            ? _chamber.TargetPressure < _chamber.ChamberPressure
                                                            : delayTimer.GetElapseTime() / 1000.0 > 10, alarmTime * 1000);
            if (result.Item1)
            {
                if (result.Item2 == Result.FAIL)
                    throw new RoutineFaildException();
                if (result.Item2 == Result.ABORT)
                {
                    EV.PostAlarmLog(Module, string.Format("Gas flow pressure not stable in {0} seconds", alarmTime));
                    throw new RoutineFaildException();
                }
                throw new RoutineBreakException();
            }
        }

        /// <summary>
        /// Stops flow through StopFlow, then clears _gasStatus.
        /// </summary>
        public override void Abort()
        {
            StopFlow();
            _gasStatus = false;
        }
    }
}
