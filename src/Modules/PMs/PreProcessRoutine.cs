/*
 * Prepares a process chamber before processing. LoadRecipe reads, checks and parses a recipe file,
 * and Start checks the wafer, the dry pump and the recipe-derived limits. Monitor is then polled
 * to close the slit door and pump down while lowering the lift pins, and finally to wait for the
 * substrate or coolant temperature. The recipe header set by LoadRecipe feeds the pressure, pin
 * and temperature properties, each of which falls back to config or a default when the header is
 * missing or its value is out of range. A step that is still running throws RoutineBreakException,
 * which Monitor turns into Result.RUN.
 */
using System;
using System.Collections.Generic;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Core.RT.RecipeCenter;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.Common.Utilities;
using VirgoRT;

namespace VirgoRT.Modules.PMs
{
    class PreProcessRoutine : PMRoutineBase
    {
        /// <summary>
        /// Step ids for the base step helpers; the temperature check reuses the CheckDoor id.
        /// </summary>
        public enum Routine
        {
            SetSlitDoor,
            DelayForTest,
            CheckDoor,
            CheckDryPump,
            PrePumpDown,
            PostPumpDown,
            PumpDown,

            SetRfMatchMode,
            SetElectrodeTemp,
            SetHeaterTemp,
            SetLiftPin,

            PinDownAndPump,

            End
        }

        #region recipe
        /// <summary>
        /// recipe base name
        /// </summary>
        public string CurrentRecipeBaseName 
        {
            get;
            private set; 
        }

        public string CurrentRecipeRunningName
        {
            get;
            private set;
        }

        public string CurrentRecipeContent
        {
            get;
            private set;
        }

        public string CurrentLotName
        {
            get;
            set;
        }

        /// <summary>
        /// Filled by LoadRecipe only after Recipe.Parse succeeds.
        /// </summary>
        public List<RecipeStep> CurrentRecipeStepList
        {
            get;
            set;
        }

        public RecipeHead CurrentRecipeHead
        {
            get;
            set;
        }

        /// <summary>
        /// Regenerated on every successful Start, so each run gets a new id.
        /// </summary>
        public string CurrentRecipeGuid
        {
            get;
            set;
        }


        #endregion
        #region recipe access
        /// <summary>
        /// A header value is used only inside (0, 750e3). For example, "800000" or "0" falls back
        /// to the config PumpBasePressure, which is read as an int. A non-numeric header throws
        /// FormatException.
        /// </summary>
        private double BasePressure
        {
            get
            {
                if (CurrentRecipeHead != null) 
                {
                    if (!string.IsNullOrEmpty(CurrentRecipeHead.BasePressure)) 
                    {
                        double basePressure = Convert.ToDouble(CurrentRecipeHead.BasePressure);
                        if (basePressure > 0 && basePressure < 750e3) return basePressure;
                    }
                }
                return SC.GetValue<int>(Module + ".Pump.PumpBasePressure");
            }
        }
        /// <summary>
        /// A header value is used only inside (0, 600); otherwise the limit comes from config
        /// PumpTimeLimit. Start later rejects a result of 0.01 or less, or 600 or more.
        /// </summary>
        double PumpDownLimit
        {
            get
            {
                if (CurrentRecipeHead != null)
                {
                    if (!string.IsNullOrEmpty(CurrentRecipeHead.PumpDownLimit))
                    {
                        double d = Convert.ToDouble(CurrentRecipeHead.PumpDownLimit);
                        if (d > 0 && d < 600) return d;
                    }
                }
                return SC.GetValue<double>(Module + ".Pump.PumpTimeLimit");
            }
        }

        /// <summary>
        /// True only for the exact text "Up". In that case ParallellyPumpAndPinDown never lowers
        /// the pins and waits on the pump alone.
        /// </summary>
        public bool PumpingPinIsUp
        {
            get
            {
                if (CurrentRecipeHead != null)
                {
                    if (!string.IsNullOrEmpty(CurrentRecipeHead.PumpingPinState))
                    {
                        return CurrentRecipeHead.PumpingPinState == "Up";
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Gives 0 when there is no header or the value lies outside (0, 600). This is the target
        /// passed to the temperature checks.
        /// </summary>
        public double SubstrateTemp
        {
            get
            {
                if (CurrentRecipeHead != null)
                {
                    if (!string.IsNullOrEmpty(CurrentRecipeHead.SubstrateTemp))
                    {
                        double substrateTemp = Convert.ToDouble(CurrentRecipeHead.SubstrateTemp);
                        if (substrateTemp > 0 && substrateTemp < 600) return substrateTemp;
                    }
                }
                return 0;
            }
        }
        /// <summary>
        /// Any positive header value is used; otherwise it defaults to 1000, which is also used
        /// when there is no header.
        /// </summary>
        private int PinDownPressure
        {
            get
            {
                if (CurrentRecipeHead != null)
                {
                    if (!string.IsNullOrEmpty(CurrentRecipeHead.PinDownPressure))
                    {
                        int v =  Convert.ToInt32(CurrentRecipeHead.PinDownPressure);
                        if (v > 0) return v;
                    }
                }
                return 1000;
            }
        }
        #endregion
        private int _checkSubstrateTempTimeout = 60;
        private double _OffsetTemp = 0.0;
        private bool _bPinDownExecuted = false;
        /// <summary>
        /// In milliseconds; the timeout message reports 60 seconds.
        /// </summary>
        private readonly int _PumpingAndPinDownTimeout = 60000;
        private string alarmRecipeFileInvalid = "RecipeFileInvalid";
        private readonly PumpDownRoutine _pumpRoutine;
        /// <summary>
        /// Registers the RecipeFileInvalid alarm once per instance, so LoadRecipe can raise it by
        /// name.
        /// </summary>
        public PreProcessRoutine(Devices.JetPM chamber, PumpDownRoutine pdr)
            : base(chamber)
        {
            base.Name = "Pre Process";
            _pumpRoutine = pdr;

            EV.Subscribe(new EventItem("Event", alarmRecipeFileInvalid,
                "Recipe File Invalid", EventLevel.Error, EventType.SubstrateRelated));


        }

        public void Terminate()
        {
        }

        private double _tolerance;
        private bool _withWafer;
        private int _timeout;

        /// <summary>
        /// param[0] is the recipe name, the optional param[1] is the wafer id, and the optional
        /// param[2] (default true) says whether a wafer must be present.
        /// </summary>
        public Result LoadRecipe(params object[] param)
        {
            CurrentRecipeBaseName = (string)param[0];
            if (param.Length > 1) WaferID = (string)param[1]; else WaferID = null;
            if (param.Length > 2) _withWafer = (bool) param[2]; else _withWafer = true;

            CurrentRecipeContent = RecipeFileManager.Instance.LoadRecipe("", CurrentRecipeBaseName);
            if (string.IsNullOrEmpty(CurrentRecipeContent))
            {
                EV.PostInfoLog(ModuleName.System.ToString(), "error during read recipe file " + CurrentRecipeBaseName);
                return Result.FAIL;
            }
            List<string> invalid_items;
            // A failed content check raises the alarm and a dialog listing the invalid items
            // joined with no separator. Loading still goes on to parsing, so only an empty file or
            // a parse failure returns FAIL.
            if (!RecipeFileManager.Instance.CheckRecipe(Module, CurrentRecipeContent, out invalid_items))
            {
                LOG.Write("recipe file content not valid " + CurrentRecipeBaseName);
                EV.Notify(alarmRecipeFileInvalid);
                string msg = "";
                foreach (var i in invalid_items) msg += i;
                EV.PostPopDialogMessage(EventLevel.Error, "recipe file not valid", msg);
            }
            CurrentRecipeRunningName = CurrentRecipeBaseName ?? "";  // base name may contain reference to other recipe

            RecipeHead recipeHead;
            List<RecipeStep> steps;
            if (!Recipe.Parse(Module, CurrentRecipeContent, out recipeHead, out steps))
            {
                return Result.FAIL;
            }
            
            CurrentRecipeStepList = steps;
            CurrentRecipeHead = recipeHead;
            
            return Result.DONE;
        }

        /// <summary>
        /// The arguments are ignored. The recipe must already be loaded through LoadRecipe; without
        /// it the header is null and every limit comes from config or defaults.
        /// </summary>
        public Result Start(params object[] param)
        {
            // Only slot 0 of this module is checked for a wafer.
            if (_withWafer && WaferManager.Instance.CheckNoWafer(Module.ToString(), 0))
            {
                EV.PostWarningLog(Module.ToString(),"can not run process, no wafer at " + Module);
                return Result.FAIL;
            }

            //Verify the chamber dry pump status
            if (CheckDryPump() != Result.DONE)
            {
                return Result.FAIL;
            }
            // This runs before the try block, so it happens even when the pressure or limit checks
            // below fail.
            _chamber.SetGeneratorCommunicationMode(1);
            _tolerance = SC.GetValue<double>("System.MaxTemperatureToleranceToTarget");
            _OffsetTemp = SC.GetValue<double>(Module + ".Chiller.ChillerTemperatureOffset");
            try
            {
                _timeout = SC.GetValue<int>(Module + ".PrepareTransferTimeout");
                // This bound (760e3) is wider than the one BasePressure applies to header values
                // (750e3), so only config values can hit it.
                if (BasePressure <= 0.0 || BasePressure >= 760e3)
                {
                    return Result.FAIL;
                }

                if (PumpDownLimit <= 0.01 || PumpDownLimit >= 600)
                {
                    return Result.FAIL;
                }
                _checkSubstrateTempTimeout = SC.GetValue<int>(Module + ".CheckSubstrateTempTimeout");
                
                // Reset happens only after all the checks pass, so a rejected Start leaves the
                // previous step state as it was.
                Reset();
                CurrentRecipeGuid = Guid.NewGuid().ToString();

            }
            catch (Exception ex)
            {
                LOG.Write(ex, "Preprocess Start has exception");
                // Unlike the checks above, an exception here is rethrown to the caller instead of
                // returning FAIL.
                throw;
            }

            Notify("开始");
            // Cleared so the pins are lowered at most once per run.
            _bPinDownExecuted = false;
            return Result.RUN;
        }

        public Result Monitor()
        {
            try
            {
                // The slit door must close before the pump-down starts, and the temperature check
                // runs only after the pumping and pin steps finish.
                CloseSlitDoor((int)Routine.SetSlitDoor, _timeout);
                ParallellyPumpAndPinDown((int)Routine.PinDownAndPump);

                // With the chiller enabled, the coolant temperature is checked using the
                // configured offset; otherwise the substrate temperature is checked directly.
                if (SC.GetValue<bool>(Module + ".Chiller.EnableChiller"))
                {
                    CheckCoolantTemp((int)Routine.CheckDoor, SubstrateTemp, _OffsetTemp, _checkSubstrateTempTimeout, _tolerance);
                }
                else
                {
                    CheckSubstrateTemp((int)Routine.CheckDoor, SubstrateTemp, _checkSubstrateTempTimeout, _tolerance);
                }
                End((int)Routine.End);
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

        public void Exit()
        {
        }

        /// <summary>
        /// timeout is in seconds and is scaled to milliseconds, so 30 becomes 30000.
        /// </summary>
        protected void CloseSlitDoor(int id, int timeout)
        {
            var result = ExecuteAndWait(id, () =>
            {
                Notify("设置传送门 " + _chamber.Name + " 关");
                if (!_chamber.CheckSlitDoorClose())
                {
                    string msg;
                    // The command result is ignored, because the check action below polls the
                    // actual door state.
                    _chamber.SetSlitDoor(false, out msg);   // no need to check result
                }
                return true;
            }, () =>
            {
                return _chamber.CheckSlitDoorClose();
            }, timeout * 1000);

            if (result.Item1)
            {
                if (result.Item2 == Result.FAIL)
                {
                    throw new RoutineFaildException();
                }
                else if (result.Item2 == Result.TIMEOUT)
                {
                    Stop(string.Format("无法关传送门 in {0} seconds", timeout));
                    throw new RoutineFaildException();
                }
                else throw new RoutineBreakException();
            }
        }

        /// <summary>
        /// Starts the shared pump-down toward BasePressure, then on each poll may lower the pins
        /// once and waits for both the pins and the pump to finish, within
        /// _PumpingAndPinDownTimeout.
        /// </summary>
        private void ParallellyPumpAndPinDown(int id)
        {
            var result = ExecuteAndWait(id, () =>
            {
                _pumpRoutine.Start(BasePressure);
                return true;
            }, () =>
            {
                if (!_bPinDownExecuted)
                {
                    // The pins go down once the chamber pressure reaches PinDownPressure. They go
                    // down on the first poll when PinDownPressure is not above BasePressure: for
                    // example, 1000 against a base of 2000 gives an immediate drop, while a base
                    // of 50 waits for 1000.
                    if (!PumpingPinIsUp && (_chamber.ChamberPressure <= PinDownPressure || PinDownPressure <= BasePressure))
                    {
                        // The flag is set before the command, so a rejected command is not
                        // retried; returning null fails the step.
                        _bPinDownExecuted = true;
                        Notify("设置 lift pin " + _chamber.Name + " 降");
                        string msg;
                        if (!_chamber.SetLiftPin(VirgoCommon.MovementPosition.Close, out msg))
                        {
                            Stop(msg);
                            return null;
                        }                        
                    }
                }
                var pinDown = _chamber.CheckLiftDown();
                var pumpResult = _pumpRoutine.Monitor();

                // When the recipe keeps the pins up, only the pump result decides completion.
                return (pinDown || PumpingPinIsUp) && pumpResult == Result.DONE;
            }, _PumpingAndPinDownTimeout);

            if (result.Item1)
            {
                if (result.Item2 == Result.FAIL)
                {
                    throw new RoutineFaildException();
                }
                else if (result.Item2 == Result.TIMEOUT)
                {
                    // The timeout message blames the pins if they are not down; otherwise it
                    // blames pumping.
                    Stop(!_chamber.CheckLiftDown() ? 
                        string.Format("Set Pin Down timeout in {0} seconds", _PumpingAndPinDownTimeout/1000) : 
                        string.Format("Pumping timeout  in {0} seconds", _PumpingAndPinDownTimeout / 1000));
                    throw new RoutineFaildException();
                    
                }
                else throw new RoutineBreakException();
            }
        }
    }
}
