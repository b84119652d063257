/*
 * Runs the chamber's post-process sequence: Start parses the recipe header and reads the purge
 * settings from system config, and Monitor walks a fixed list of steps keyed by
 * PostProcessSequence ids. Monitor turns off RF power and closes all valves. Unless the recipe
 * says not to, it then runs the pump and vent purge loop and vents the chamber, then closes the
 * vent valve. Monitor is polled repeatedly. A step that is still running throws
 * RoutineBreakException, which becomes Result.RUN, and a failed step becomes Result.FAIL. The
 * recipe header read in Start decides which branches Monitor takes.
 */
using System;
using System.Collections.Generic;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.Common.Utilities;
using VirgoRT; 

namespace VirgoRT.Modules.PMs
{
    class PostProcessRoutine : PMRoutineBase
    {
        /// <summary>
        /// Header parsed in Start; it stays null until a successful parse, and then the three flag
        /// properties below fall back to their defaults.
        /// </summary>
        private RecipeHead head;

        /// <summary>
        /// The purge settings are read from config as doubles in Start and truncated to int, so a
        /// configured 2.9 cycles becomes 2.
        /// </summary>
        private int _purgeCycleCount;
        private int _purgeVentPressure;
        private int _purgePumpPressure;
        private int _purgeVentTimeLimit;
        private int _purgePumpTimeLimit;
        private int _purgeVentStableTime;
        private int _purgePumpStableTime;
        private int _ventTime;

        public string RecipeName { get; private set; }
        public string RecipeContent { get; private set; }
        /// <summary>
        /// Defaults to true when there is no header or the field is empty. Convert.ToBoolean throws
        /// on text other than True/False, and Monitor's generic catch turns that into Stop and
        /// FAIL.
        /// </summary>
        private bool PurgeActive
        {
            get
            {
                if (head != null && !string.IsNullOrEmpty(head.PurgeActive))
                {
                    return Convert.ToBoolean(head.PurgeActive);
                }
                return true;
            }
        }
        /// <summary>
        /// Defaults to false, so purge and vent run unless the header explicitly says True.
        /// </summary>
        private bool NotToPurgeOrVent
        {
            get
            {
                if (head != null && !string.IsNullOrEmpty(head.NotToPurgeOrVent))
                {
                    return Convert.ToBoolean(head.NotToPurgeOrVent);
                }
                return false;
            }
        }
        /// <summary>
        /// Case-sensitive match: only the exact text "Up" selects the parallel vent-and-pin-up
        /// path; "up" or any other value gives false.
        /// </summary>
        private bool LiftPinWhileVenting
        {
            get
            {
                if (head != null && !string.IsNullOrEmpty(head.VentingPinState))
                {
                    return head.VentingPinState == "Up";
                }
                return false;
            }
        }
        /// <summary>
        /// In milliseconds; the timeout messages divide by 1000 and report 60 seconds.
        /// </summary>
        private readonly int _VentingAndPinUpTimeout = 60000;
        public PostProcessRoutine(Devices.JetPM chamber, VentRoutine ventRoutine)
            : base(chamber)
        {
            base.Name = "PostProcess";
            _rfPowerRoutine = new RfPowerRoutine(_chamber, false);
            _ventRoutine = ventRoutine;
        }

        public void Terminate()
        {
        }

        private readonly RfPowerRoutine _rfPowerRoutine;
        private readonly VentRoutine _ventRoutine;

        /// <summary>
        /// objs[0] is the recipe name and objs[1] its content. A missing argument, a wrong type or
        /// a config read error is caught below and returns FAIL.
        /// </summary>
        public Result Start(params object[] objs)
        {
            try
            {
                base.Reset();
                RecipeName = (string)objs[0];
                RecipeContent = (string)objs[1];

                // 修改为强类型参数接受和存储recipe信息
                List<RecipeStep> stepList;
                if (!Recipe.Parse(Module, RecipeContent, out head, out stepList))
                {
                    return Result.FAIL;
                }

                _purgeCycleCount = (int)SC.GetValue<double>(string.Format("{0}.Purge.PurgeCycleCount", _chamber.Module));
                _purgeVentPressure = (int)SC.GetValue<double>(string.Format("{0}.Purge.PurgeVentPressure", _chamber.Module));
                _purgePumpPressure = (int)SC.GetValue<double>(string.Format("{0}.Purge.PurgePumpPressure", _chamber.Module));
                _purgeVentTimeLimit = (int)SC.GetValue<double>(string.Format("{0}.Purge.PurgeVentTimeLimit", _chamber.Module));
                _purgePumpTimeLimit = (int)SC.GetValue<double>(string.Format("{0}.Purge.PurgePumpTimeLimit", _chamber.Module));
                _purgeVentStableTime = (int)SC.GetValue<double>(string.Format("{0}.Purge.PurgeVentStableTime", _chamber.Module));
                _purgePumpStableTime = (int)SC.GetValue<double>(string.Format("{0}.Purge.PurgePumpStableTime", _chamber.Module));
                _ventTime = (int)SC.GetValue<double>(string.Format("{0}.VentTime", _chamber.Module));
            }
            catch (Exception ex)
            {
                LOG.Write(ex, "Post process Start has exception");
                return Result.FAIL;
            }

            Notify("开始");
            return Result.RUN;
        }

        public Result Monitor()
        {
            try
            {
                // In simulator mode an extra 10-unit delay runs as the first step, before RF power
                // is turned off.
                if (SC.GetValue<bool>("System.IsSimulatorMode"))
                {
                    TimeDelay((int)PostProcessSequence.DelayForTest, 10);
                }
                ExecuteRoutine((int) PostProcessSequence.RFPowerOff, _rfPowerRoutine);
                CloseAllValve((int)PostProcessSequence.CloseAllValves, 1);
                if (!NotToPurgeOrVent)
                {
                    if (PurgeActive)
                    {
                        // The pump, pump delay, vent and vent delay steps sit between StartLoop
                        // and EndLoop, with _purgeCycleCount passed as the loop count.
                        StartLoop((int)PostProcessSequence.Loop, "", _purgeCycleCount, this.Notify, Stop);
                        CyclePump((int)PostProcessSequence.Pump, _purgePumpPressure, _purgePumpTimeLimit, true);
                        TimeDelay((int)PostProcessSequence.PumpDelay, _purgePumpStableTime);
                        CycleVent((int)PostProcessSequence.Vent, _purgeVentPressure, _purgeVentTimeLimit, true);
                        TimeDelay((int)PostProcessSequence.VentDelay, _purgeVentStableTime);
                        EndLoop((int)PostProcessSequence.EndLoop, this.Notify, Stop);
                    }
                    if (LiftPinWhileVenting)
                    {
                        ParallellyVentAndLiftPin((int)PostProcessSequence.VentAndPinDown);
                    }
                    else
                    {
                        // The pins go down with a 5 s limit (SetLiftPinUpDown takes seconds) before
                        // venting, so the vent routine runs with the pins already down.
                        SetLiftPinUpDown((int)PostProcessSequence.SetLiftPin, false, 5);
                        ExecuteRoutine((int)PostProcessSequence.VentEndToPrecision, _ventRoutine);
                    }
                    // Runs after either vent path, so the vent valve is closed whichever way the
                    // chamber was vented.
                    CloseValve((int)PostProcessSequence.VentEndCloseVentValve, valveOpenCloseTimeout);
                }
                End((int) PostProcessSequence.End);
            }
            catch (RoutineBreakException)
            {
                // A step still in progress; the caller polls Monitor again.
                return Result.RUN;
            }
            catch (RoutineFaildException)
            {
                Notify("出错");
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

        public void Exit()
        {
        }

        /// <summary>
        /// Each value is the step id passed to the base step helpers. DelayForTest is 0 and the
        /// rest count up, so inserting a member shifts every later id.
        /// </summary>
        private enum PostProcessSequence
        {
            DelayForTest = 0,
            RFPowerOff,
            StopGasFlow,
            CloseAllValves,
            ClosePumpValve,
            DelayWaitValve,
            Loop,
            SetLiftPin,
            Pump,
            PumpDelay,
            Vent,
            VentDelay,
            EndLoop,
            ClosePurgeValve,
            VentEndToPrecision,
            VentEndDelay,
            VentEndCloseVentValve,
            VentAndPinDown,
            End
        }

        /// <summary>
        /// The start action raises the pins and starts the shared vent routine. The check action
        /// then polls both until the pins are up and the vent is done, within
        /// _VentingAndPinUpTimeout.
        /// </summary>
        private void ParallellyVentAndLiftPin(int id)
        {
            var result = ExecuteAndWait(id, () =>
            {
                Notify("设置 lift pin " + _chamber.Name + " 升");
                string msg;
                if (!_chamber.SetLiftPin(VirgoCommon.MovementPosition.Open, out msg))
                {
                    // A rejected pin command stops the routine with the device message, and the
                    // vent is never started.
                    Stop(msg);
                    return false;
                }
                _ventRoutine.Start();
                return true;
            }, () =>
            {
                var pinup = _chamber.CheckLiftUp();
                var ventResult = _ventRoutine.Monitor();

                // Both conditions are checked on every poll, so the vent keeps being monitored
                // while the pins are still moving; a failed vent fails the step at once.
                if (ventResult == Result.FAIL)
                    return null;
                return pinup && ventResult == Result.DONE;
            }, _VentingAndPinUpTimeout);

            // Item1 false lets Monitor go on to the next step. When it is true, Item2 separates a
            // failure, a timeout and a step that is still running.
            if (result.Item1)
            {
                if (result.Item2 == Result.FAIL)
                {
                    throw new RoutineFaildException();
                }
                else if(result.Item2 == Result.TIMEOUT)
                {
                    // The timeout message blames the pins if they are not up yet; otherwise it
                    // blames venting.
                    Stop(!_chamber.CheckLiftUp()?
                        string.Format("Set Pin Up timeout in {0} seconds", _VentingAndPinUpTimeout/1000) :
                        string.Format("Venting timeout  in {0} seconds", _VentingAndPinUpTimeout / 1000));
                    throw new RoutineFaildException();
                }
                else throw new RoutineBreakException();
            }
        } 
    }
} 
