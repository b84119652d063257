using System;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using VirgoRT.Devices;

namespace VirgoRT.Modules.PMs
{
    /// <summary>
    /// Heats (or cools) the chamber to a target temperature between processes: the chiller when
    /// it is enabled, otherwise the substrate heater, and waits until the temperature is within
    /// System.MaxTemperatureToleranceToTarget.
    /// </summary>
    class TemperatureControlRoutine : PMRoutineBase, IRoutine
    {
        private enum RoutineStep
        {
            CheckTemp,
            End
        }

        private double _target;
        private double _tolerance;
        private double _offsetTemp;
        private int _timeout;
        private bool _enableChiller;

        public TemperatureControlRoutine(JetPM chamber) : base(chamber)
        {
            Name = "TemperatureControl";
            bUINotify = true;
        }

        /// <summary>
        /// objs[0] is the target temperature in °C (a double from the scheduler, or the operator's
        /// value).
        /// </summary>
        public Result Start(params object[] objs)
        {
            if (objs == null || objs.Length < 1)
            {
                Stop("没有设定温度");
                return Result.FAIL;
            }

            try
            {
                _target = Convert.ToDouble(objs[0]);
                _timeout = SC.GetValue<int>($"{Module}.CheckSubstrateTempTimeout");
                _tolerance = SC.GetValue<double>("System.MaxTemperatureToleranceToTarget");
                _offsetTemp = SC.GetValue<double>($"{Module}.Chiller.ChillerTemperatureOffset");
                _enableChiller = SC.GetValue<bool>($"{Module}.Chiller.EnableChiller");
            }
            catch (Exception ex)
            {
                Stop(ex.Message);
                return Result.FAIL;
            }

            Reset();
            Notify($"开始, 目标温度 {_target} ℃");
            return Result.RUN;
        }

        public Result Monitor()
        {
            try
            {
                if (_enableChiller)
                    CheckCoolantTemp((int)RoutineStep.CheckTemp, _target, _offsetTemp, _timeout, _tolerance);
                else
                    CheckSubstrateTemp((int)RoutineStep.CheckTemp, _target, _timeout, _tolerance);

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
        /// Abort only ends the wait; the set temperature stays.
        /// </summary>
        public override void Abort()
        {
        }
    }
}
