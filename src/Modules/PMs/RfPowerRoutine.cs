/*
 * Switches a chamber's source and bias RF generators either on for a timed discharge or off again;
 * the constructor flag fixes the direction for each instance. Start loads the setpoints, and
 * Monitor runs the single on or off step and then End. Each step uses ExecuteAndWait with a start
 * action, a completion check and a timeout. Failed steps stop the gases and close the process
 * valve before reporting FAIL. Abort zeroes both generators and powers them down without touching
 * gases or valves.
 */
using System;
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using VirgoRT.Devices;

namespace VirgoRT.Modules.PMs
{
    internal class RfPowerRoutine : PMRoutineBase, IRoutine
    {
        private enum RoutineStep
        {
            kRFPowerOn,
            kRFPowerOFF,
            MatchOn,
            End
        }

        private bool _enableBias;
        /// <summary>
        /// Set once in the constructor: true builds a power-on routine, false a power-off routine.
        /// </summary>
        private readonly bool _ON;
        private double _rfPower;
        private double _rfPowerBias;
        private BiasRfMatchMode _matchMode;
        private double _matchC1;
        private double _matchC2;
        /// <summary>
        /// Discharge duration. It is compared against Elapsed to end the discharge and, multiplied
        /// by 1000, also becomes the step timeout.
        /// </summary>
        private double _rfPowerOnTime;

        public RfPowerRoutine(JetPM chamber, bool bON) : base(chamber)
        {
            Name = "RF Power";
            _ON = bON;
        }

        public Result Start(params object[] objs)
        {
            // RF on is refused unless the fast pump valve is open; RF off is never refused.
            if (_ON && !_chamber.IsFastPumpOpened)
            {
                Stop("Pump 阀没有打开");
                return Result.FAIL;
            }

            Reset();
            // Read on every start. In the on step it only chooses which start message is sent. In
            // the off step it lets a refused bias shutdown pass when bias RF is disabled.
            _enableBias = Torrozo.Core.RT.SCCore.SC.GetValue<bool>($"{_chamber.Module}.BiasRf.EnableBiasRF");//bias RF开关
            if (_ON)
            {
                // Argument order is source power, bias power, on time, match mode, C1, C2. Fewer
                // than six arguments throws out of Start after Reset has already run.
                if(objs ==null || objs.Length < 6)
                    throw new ArgumentException("RF routine argument error");
                _rfPower = Convert.ToDouble(objs[0]);
                _rfPowerBias = Convert.ToDouble(objs[1]);
                _rfPowerOnTime = Convert.ToDouble(objs[2]);
                // A mode value of 1 selects Position; any other value, such as 0 or 2, selects
                // Auto.
                _matchMode = Convert.ToInt32(objs[3]) == 1 ? BiasRfMatchMode.Position : BiasRfMatchMode.Auto;
                _matchC1 = Convert.ToDouble(objs[4]);
                _matchC2 = Convert.ToDouble(objs[5]);
            }
            else
            {
                _rfPower = 0;
                _rfPowerBias = 0;
                _matchMode = BiasRfMatchMode.Position;
                _matchC1 = 0;
                _matchC2 = 0;
                _rfPowerOnTime = 0;
            }
            return Result.RUN;
        }

        public Result Monitor()
        {
            try
            {
                if (_ON)
                {
                    RFPowerOn((int)RoutineStep.kRFPowerOn, "RF Power On");
                }
                else
                {
                    RFPowerOFF((int)RoutineStep.kRFPowerOFF, "RF Power OFF");
                }
                End((int)RoutineStep.End);
            }
            catch (RoutineBreakException)
            {
                return Result.RUN;
            }
            catch (RoutineFaildException)
            {
                // No Stop call here, because RFPowerOn and RFPowerOFF stop the gases and close the
                // process valve themselves before throwing this.
                return Result.FAIL;
            }
            catch (Exception ex)
            {
                Stop(ex.Message);
                return Result.FAIL;
            }
            return Result.DONE;
        }

        public void RFPowerOn(int id, string name)
        {
            // The start action picks a case by which setpoints exceed 0.01 in magnitude: both,
            // bias only, or source only. Source 300 with bias 0 takes the source-only case and
            // never sets the match. A source setpoint of exactly 0.01 matches no case and returns
            // false whatever the bias.
            var result = ExecuteAndWait(id, () =>
            {
                if(_enableBias)
                    Notify($"放电开始, 源射频设定值 {_rfPower}, 偏压射频设定值 {_rfPowerBias}");
                else
                    Notify($"放电开始, 源射频设定值 {_rfPower}");

                // With both setpoints active, the bias generator is powered whether or not bias RF
                // is enabled; _enableBias only changes the message above.
                if (Math.Abs(_rfPower) > 0.01 && Math.Abs(_rfPowerBias) > 0.01)
                {

                    _chamber.GeneratorSetpower((float)_rfPower);
                    _chamber.GeneratorBiasSetpower((float)_rfPowerBias);
                    // Position mode fixes the bias match at C1 and C2, while Auto only switches
                    // the mode and sends no positions.
                    if (_matchMode == BiasRfMatchMode.Position)
                    {
                        _chamber.GeneratorBiasSetMatchMode(true);
                        Notify($"Bias RF Match C1设定值 {_matchC1}, Bias RF Match C2设定值 {_matchC2}");
                        _chamber.SetBiasMatchPosition((float)_matchC1, (float)_matchC2);
                    }
                    else if (_matchMode == BiasRfMatchMode.Auto)
                    {
                        _chamber.GeneratorBiasSetMatchMode(false);
                    }
                    // Both generators must report on. If the source call returns false, && skips
                    // the bias power-on call.
                    return _chamber.GeneratorPowerOn(true) && _chamber.GeneratorBiasPowerOn(true);
                }

                if (Math.Abs(_rfPower) < 0.01 && Math.Abs(_rfPowerBias) > 0.01)
                {
                    if (_matchMode == BiasRfMatchMode.Position)
                    {
                        _chamber.GeneratorBiasSetMatchMode(true);
                        Notify($"Bias RF Match C1设定值 {_matchC1}, Bias RF Match C2设定值 {_matchC2}");
                        _chamber.SetBiasMatchPosition((float)_matchC1, (float)_matchC2);
                    }
                    else if (_matchMode == BiasRfMatchMode.Auto)
                    {
                        _chamber.GeneratorBiasSetMatchMode(false);
                    }

                    _chamber.GeneratorBiasSetpower((float)_rfPowerBias);
                    return _chamber.GeneratorBiasPowerOn(true);
                }

                if (Math.Abs(_rfPower) > 0.01 && Math.Abs(_rfPowerBias) < 0.01)
                {
                    _chamber.GeneratorSetpower((float)_rfPower);
                    return _chamber.GeneratorPowerOn(true);
                }

                Notify("放电结束");
                return false;

            }, () =>
            {
                // Once Elapsed reaches the on time, the discharge is ended here by stopping the
                // gases, closing the process valve and switching both generators off.
                if (Elapsed >= _rfPowerOnTime)
                {
                    Notify("放电结束");

                    _chamber.StopAllGases();
                    _chamber.SetValveOnOff(Devices.ValveType.PROCESS, false);
                    _chamber.GeneratorPowerOn(false);
                    _chamber.GeneratorBiasPowerOn(false);

                    return true;
                }
                return false;

            }, _rfPowerOnTime * 1000.0);

            // When Item1 is true the pass ends here. A FAIL result shuts gases and generators down
            // and fails the routine; any other result breaks out so Monitor returns RUN. When
            // Item1 is false the method returns and Monitor goes on to End.
            if (result.Item1)
            {
                if (result.Item2 == Result.FAIL)
                {
                    _chamber.StopAllGases();
                    _chamber.SetValveOnOff(Devices.ValveType.PROCESS, false);
                    _chamber.GeneratorPowerOn(false);
                    _chamber.GeneratorBiasPowerOn(false);
                    throw new RoutineFaildException();
                }
                throw new RoutineBreakException();
            }
        }

        public void RFPowerOFF(int id, string name)
        {
            var result = ExecuteAndWait(id, () =>
            {
                Notify("放电停止");
                // Both generators are switched off; with bias disabled a refused bias off does not
                // fail the step. If source off returns false, bias off is not requested.
                return _chamber.GeneratorPowerOn(false) && (_chamber.GeneratorBiasPowerOn(false) || !_enableBias);
            }, () =>
            {
                // Done once the generator reports off, so a following vent is not refused.
                return !_chamber.IsGeneratorON;
            },
            2000);

            if (result.Item1)
            {
                // FAIL or TIMEOUT fails the routine after stopping the gases and closing the
                // process valve; the generators are not commanded again here.
                if (result.Item2 == Result.FAIL || result.Item2 == Result.TIMEOUT)
                {
                    _chamber.StopAllGases();
                    _chamber.SetValveOnOff(Devices.ValveType.PROCESS, false);
                    throw new RoutineFaildException();
                }
                throw new RoutineBreakException();
            }
        }

        /// <summary>
        /// Sets the source match to C1 and C2 in one action. The completion check is always true
        /// and the timeout is 0, so the step fails only if SetMatchPosition returns false.
        /// </summary>
        public void MatchOn(int id, string name)
        {
            var result = ExecuteAndWait(id, () =>
            {
                Notify($"Match C1设定值 {_matchC1}, Match C2设定值 {_matchC2}");

                if (_chamber.SetMatchPosition((float)_matchC1, (float)_matchC2))
                {
                    return true;
                }

                return false;
            }, () =>
            {
                return true;
            },
            0);

            if (result.Item1)
            {
                if (result.Item2 == Result.FAIL)
                {
                    throw new RoutineFaildException();
                }
                throw new RoutineBreakException();
            }
        }

        /// <summary>
        /// Bias counterpart of MatchOn, sending the same C1 and C2 fields through
        /// SetBiasMatchPosition.
        /// </summary>
        public void BiasMatchOn(int id, string name)
        {
            var result = ExecuteAndWait(id, () =>
            {
                Notify($"Bias RF Match C1设定值 {_matchC1}, Bias RF Match C2设定值 {_matchC2}");

                if (_chamber.SetBiasMatchPosition((float)_matchC1, (float)_matchC2))
                {
                    return true;
                }
                
                return false;
            }, () =>
            {
                return true;
            },
            0);

            if (result.Item1)
            {
                if (result.Item2 == Result.FAIL)
                {
                    throw new RoutineFaildException();
                }
                throw new RoutineBreakException();
            }
        }

        public override void Abort()
        {
            // Both setpoints are zeroed before both generators are switched off.
            _chamber.GeneratorSetpower(0);
            _chamber.GeneratorBiasSetpower(0);
            _chamber.GeneratorPowerOn(false);
            _chamber.GeneratorBiasPowerOn(false);
        }
    }
}
