using System;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.Util;
using VirgoRT.Devices;

namespace VirgoRT.Modules.PMs
{
    /// <summary>
    /// Rate-of-rise leak check: pump down to base pressure, close the fast pump valve, read the
    /// chamber pressure, wait the check time, read it again. LeakRate = pressure rise in mTorr per
    /// minute; each result is stored in leak_check_data (read back by the MFC verification).
    /// </summary>
    class LeakCheckRoutine : PMRoutineBase, IRoutine
    {
        private enum RoutineStep
        {
            PumpDown,
            ClosePumpValve,
            StableDelay,
            GetBeginPressure,
            LeakCheckDelay,
            CalcLeakRate,
            OpenPumpValve,
            End
        }

        private readonly PumpDownRoutine _pumpDownRoutine;

        /// <summary>
        /// 检测时间, 秒; the operation's first argument, 60 if none is given.
        /// </summary>
        private int _leakCheckTime = 60;

        /// <summary>
        /// 关泵阀后压力稳定时间, 秒
        /// </summary>
        private readonly int _stableTime = 2;

        private double _beginPressure;
        private DateTime _beginTime;

        /// <summary>
        /// Result of the last check, mTorr/min.
        /// </summary>
        public double LeakRate { get; private set; }

        public LeakCheckRoutine(JetPM chamber, PumpDownRoutine pumpDownRoutine) : base(chamber)
        {
            Name = "LeakCheck";
            bUINotify = true;
            _pumpDownRoutine = pumpDownRoutine;
        }

        /// <summary>
        /// param[0] (optional): check time in seconds. Refused unless lid and slit door are
        /// closed and the dry pump runs.
        /// </summary>
        public Result Start(params object[] param)
        {
            if (CheckLid() != Result.DONE || CheckSlitDoor() != Result.DONE || CheckDryPump() != Result.DONE)
                return Result.FAIL;

            _leakCheckTime = 60;
            if (param != null && param.Length > 0 && param[0] != null)
            {
                try
                {
                    _leakCheckTime = Convert.ToInt32(param[0]);
                }
                catch (Exception)
                {
                    Stop($"检测时间 {param[0]} 无效");
                    return Result.FAIL;
                }
            }
            if (_leakCheckTime <= 0)
            {
                Stop($"检测时间 {_leakCheckTime} 无效");
                return Result.FAIL;
            }

            Reset();
            Notify($"开始, 检测时间 {_leakCheckTime} 秒");
            return Result.RUN;
        }

        public Result Monitor()
        {
            try
            {
                ExecuteRoutine((int)RoutineStep.PumpDown, _pumpDownRoutine);
                SetValve((int)RoutineStep.ClosePumpValve, ValveType.FAST_PUMP, false);
                TimeDelay((int)RoutineStep.StableDelay, _stableTime);
                Execute((int)RoutineStep.GetBeginPressure, () =>
                {
                    _beginPressure = _chamber.ChamberPressure;
                    _beginTime = DateTime.Now;
                    Notify($"开始压力 {_beginPressure:F1} mTorr");
                    return true;
                });
                TimeDelay((int)RoutineStep.LeakCheckDelay, _leakCheckTime);
                Execute((int)RoutineStep.CalcLeakRate, () =>
                {
                    double endPressure = _chamber.ChamberPressure;
                    double minutes = (DateTime.Now - _beginTime).TotalMinutes;
                    LeakRate = minutes > 0 ? (endPressure - _beginPressure) / minutes : 0;
                    EV.PostInfoLog(Module, $"Leak check: begin pressure {_beginPressure:F1} mTorr, end pressure {endPressure:F1} mTorr, " +
                                           $"time {minutes * 60:F0} s, leak rate {LeakRate:F3} mTorr/min");
                    Singleton<LeakCheckResultManager>.Instance.AddLeakCheck(Module, _beginTime, LeakRate, _beginPressure, endPressure, _leakCheckTime);
                    return true;
                });
                SetValve((int)RoutineStep.OpenPumpValve, ValveType.FAST_PUMP, true);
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
        /// Deletes stored results: each argument is the id of a leak_check_data row.
        /// </summary>
        public void DeleteLeakCheck(object[] param)
        {
            if (param == null)
                return;
            foreach (var id in param)
            {
                if (id is string[] ids)
                {
                    foreach (var one in ids)
                        Singleton<LeakCheckResultManager>.Instance.DeleteLeakCheck(Module, one);
                }
                else if (id != null)
                {
                    Singleton<LeakCheckResultManager>.Instance.DeleteLeakCheck(Module, id.ToString());
                }
            }
        }

        /// <summary>
        /// Abort stops the check and the pump-down; the valves are closed.
        /// </summary>
        public override void Abort()
        {
            _pumpDownRoutine.Abort();
        }
    }
}
