/*
 * Runs a parsed process recipe on one chamber as a step-by-step state machine. Start takes the
 * recipe name, content and step list, checks the RF interlock, counts today's runs of that recipe,
 * opens the process valve and reports the run to the FA and DB callbacks. Monitor is then called
 * repeatedly: each pass moves the state among ExecStep, TimeWait or EndPointWait, and
 * StepCompleted, repeating loop bodies, until it returns DONE or FAIL. PauseRecipe, ResumeRecipe,
 * SkipCurrentRecipeStep and AbortRecipe change the state between passes. Resume and Skip rewrite
 * the current step's time in the recipe XML and swap it in through UpdateRecipe, which shares
 * _recipeLocker with Monitor. Exit reports success or failure from the final state.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.Common;
using SEN.Common;
using Torrozo.Core.Util;
using VirgoRT.Devices;
using VirgoCommon;
using MECF.Framework.Common.Equipment;
using Torrozo.Core.RT.IOCore;
using VirgoRT.Module;

namespace VirgoRT.Modules.PMs
{
    /// <summary>
    /// Keeps all state of one recipe run between calls, so Start must run before Monitor, and Exit
    /// after the run ends.
    /// </summary>
    class ProcessRoutine : PMRoutineBase
    {
        /// <summary>
        /// Owning entity. It receives the run record in RecipeRunningInfo and the end-point start,
        /// check and stop calls.
        /// </summary>
        protected PMEntity _chamberEntity;
        public DateTime RecipeStartTime { get; private set; }
        /// <summary>
        /// These two callbacks get the start, step start, step end, complete and failed events,
        /// keyed by module and base name for FA and by the run's InnerId for DB.
        /// </summary>
        private RecipeFACallback _faCallback;
        private RecipeDBCallback _dbCallback;

        /// <summary>
        /// Reset at Start, started with each step's commands, stopped at step end; its DataList
        /// goes to the step-end callbacks.
        /// </summary>
        private Fdc _fdc;

        /// <summary>
        /// Taken from Start's param[2]. UpdateRecipe post-increments it into each new running name:
        /// with 3, the next name ends in "(3)" and the counter becomes 4.
        /// </summary>
        public int RecipeChangeNo { get; private set; }
        public string CurrentRecipeBaseName { get; private set; }
        public string CurrentRecipeRunningName { get; private set; }

        /// <summary>
        /// Recipe XML text. Resume and Skip look for /TableRecipeData/Step nodes in it, and
        /// UpdateRecipe replaces it.
        /// </summary>
        public string CurrentRecipeContent { get; private set; }

        public string CurrentLotName { get; set; }
        public string CurrentRecipeGuid { get; set; }

        /// <summary>
        /// Guards _recipeTotalCycle, which Start writes and TotalCycle reads.
        /// </summary>
        private readonly object _lockerTotalCycle = new object();

        /// <summary>
        /// Counts Start calls per DateTimeRecipeBaseName key. Each Start also drops the keys of
        /// other days, so only today's counts remain.
        /// </summary>
        private readonly Dictionary<string, int> _recipeTotalCycle = new Dictionary<string, int>();

        /// <summary>
        /// Shares the list held in _recipeStepList, so setting it changes the steps Monitor
        /// executes.
        /// </summary>
        public List<RecipeStep> CurrentRecipeStepList
        {
            get { return _recipeStepList; }
            set { _recipeStepList = value; }
        }

        public RecipeHead CurrentRecipeHead { get; set; }
        /// <summary>
        /// Zero-based index into the step list; log messages show it plus one.
        /// </summary>
        public int CurStepNum { get; private set; }
        public int CurStepTotalLoopCount { get; private set; }
        /// <summary>
        /// Step time in milliseconds (StepTime seconds × 1000, so 30 s gives 30000). It is 0 when
        /// there are no steps or the run has completed or failed.
        /// </summary>
        public double CurStepTotalTime
        {
            get
            {
                if (_recipeStepList is not { Count: > 0 } || _state == RecipeEngineState.RecipeCompleted ||
                    _state == RecipeEngineState.Error)
                    return 0;
                return _recipeStepList[CurStepNum].StepTime * 1000;
            }
        }

        public int CurrentLoopCount { get; private set; }
        public bool IsPaused { get; private set; }

        /// <summary>
        /// Returns the current step's StepName, or an empty string when there are no steps.
        /// </summary>
        public string CurStepComment
        {
            get
            {
                return _recipeStepList != null && _recipeStepList.Count > 0 ? _recipeStepList[CurStepNum].StepName : string.Empty;
            }
        }


        /// <summary>
        /// Milliseconds left in the step. StepTimer keeps running during a pause, so adding the
        /// pause's elapsed time holds the value still. Example: a 60000 ms step paused at 20000 ms,
        /// 5000 ms into the pause, gives 60000 − 25000 + 5000 = 40000.
        /// </summary>
        public double CurStepLeftTime
        {
            get
            {
                if (IsPaused)
                    return StepTimer.GetTotalTime() - StepTimer.GetElapseTime() + _beginPauseTimer.GetElapseTime();
                return StepTimer.GetTotalTime() - StepTimer.GetElapseTime();
            }
        }

        public double CurStepElapsedTime
        {
            get
            {
                if (_recipeStepList is not { Count: > 0 } || _state == RecipeEngineState.RecipeCompleted ||
                    _state == RecipeEngineState.Error)
                    return 0;
                return StepTimer.GetElapseTime();
            }
        }

        /// <summary>
        /// Counts the whole step time as RF time only when the step's Rf.SetPower parameter is
        /// present, non-empty and above 0.1. Otherwise it is 0.
        /// </summary>
        public double CurStepTotalRfTime
        {
            get
            {
                if (_recipeStepList is not { Count: > 0 } || _state == RecipeEngineState.RecipeCompleted ||
                    _state == RecipeEngineState.Error)
                    return 0;

                if (_recipeStepList[CurStepNum].RecipeCommands.ContainsKey("Rf.SetPower")
                    && !string.IsNullOrEmpty(_recipeStepList[CurStepNum].RecipeCommands["Rf.SetPower"])
                    && Convert.ToDouble(_recipeStepList[CurStepNum].RecipeCommands["Rf.SetPower"]) > 0.1)
                    return CurStepTotalTime;

                return 0;
            }
        }

        /// <summary>
        /// Today's run count for the current base name, read under the cycle lock. It is 0 when no
        /// recipe is named or there is no entry.
        /// </summary>
        public int TotalCycle
        {
            get
            {
                if (string.IsNullOrEmpty(DateTimeRecipeBaseName))
                    return 0;
                lock (_lockerTotalCycle)
                {
                    if (_recipeTotalCycle.ContainsKey(DateTimeRecipeBaseName))
                        return _recipeTotalCycle[DateTimeRecipeBaseName];
                }
                return 0;
            }
        }

        /// <summary>
        /// The current date as yyyyMMdd followed by the base name. It is built from DateTime.Now on
        /// every call, so after midnight it yields a new key and TotalCycle reads 0 until the next
        /// Start.
        /// </summary>
        public string DateTimeRecipeBaseName
        {
            get
            {
                if (string.IsNullOrEmpty(CurrentRecipeBaseName))
                    return "";
                return DateTime.Now.ToString("yyyyMMdd") + CurrentRecipeBaseName;
            }
        }

        /// <summary>
        /// Milliseconds since PauseRecipe, and 0 when not paused.
        /// </summary>
        public double PausedTime
        {
            get
            {
                return IsPaused ? _beginPauseTimer.GetElapseTime() : 0;
            }
        }

        /// <summary>
        /// Started from zero on pause; its elapsed time measures how long the step has been held.
        /// </summary>
        DeviceTimer _beginPauseTimer = new DeviceTimer();

        /// <summary>
        /// Milliseconds of run time left, recomputed by CalcEstimatedRecipeEndTime at most once per
        /// second.
        /// </summary>
        public double EstimatedTotalLeftTime { get; private set; }

        public int RecipeTotalStepNum => _recipeStepList.Count;

        /// <summary>
        /// Taken by Monitor and UpdateRecipe, so the step list is not replaced during a
        /// state-machine pass.
        /// </summary>
        private object _recipeLocker = new object();
        private RecipeEngineState _state = RecipeEngineState.ExecStep;
        /// <summary>
        /// State to return to on resume: TimeWait or EndPointWait.
        /// </summary>
        private RecipeEngineState _pausedState = RecipeEngineState.ExecStep;

        /// <summary>
        /// Throttle for CalcEstimatedRecipeEndTime, restarted with 1000 ms each time the estimate
        /// is recomputed.
        /// </summary>
        private DeviceTimer _estimatedTimeCalcTimer = new DeviceTimer();


        private List<RecipeStep> _recipeStepList = new List<RecipeStep>();

        /// <summary>
        /// Counts down the current step's time in milliseconds. Monitor starts it, and ResumeRecipe
        /// restarts it with the time that is left.
        /// </summary>
        private DeviceTimer StepTimer = new DeviceTimer();

        /// <summary>
        /// RecipeStartTime holds tick zero until Start sets it.
        /// </summary>
        public ProcessRoutine(JetPM chamber, PMEntity entity)
            : base(chamber)
        {
            Name = "ProcessRoutine";

            RecipeStartTime = new DateTime(0);
            EstimatedTotalLeftTime = 0;
            CalcEstimatedRecipeEndTime();

            _chamberEntity = entity;

            _faCallback = new RecipeFACallback();
            _dbCallback = new RecipeDBCallback();

            _fdc = new Fdc(Module);
        }

        /// <summary>
        /// param layout: 0 base name, 1 running name, 2 change number (int), 3 lot, 4 recipe XML, 5
        /// RecipeHead, 6 step list. A wrong type throws on the cast. These fields are set before
        /// the interlock check, so they stay set when VERIFYFAIL is returned.
        /// </summary>
        public Result Start(params object[] param)
        {
            RecipeStartTime = DateTime.Now;

            CurrentRecipeBaseName = (string)param[0];
            CurrentRecipeRunningName = (string)param[1];
            RecipeChangeNo = (int)param[2];
            CurrentLotName = (string)param[3];
            CurrentRecipeContent = (string)param[4];

            CurrentRecipeHead = (RecipeHead)param[5];
            CurrentRecipeStepList = (List<RecipeStep>)param[6];


            // The interlock is checked before counting the run or opening the valve, so a refused
            // start changes neither.
            if (!_chamber.IsRFGInterlockOn)
            {
                EV.PostAlarmLog(Module, "射频电源 Interlock条件不满足");
                return Result.VERIFYFAIL;
            }

            // Increments today's count for this recipe, then prunes keys that do not start with
            // today's date.
            lock (_lockerTotalCycle)
            {
                if (_recipeTotalCycle.ContainsKey(DateTimeRecipeBaseName))
                    _recipeTotalCycle[DateTimeRecipeBaseName] += 1;
                else
                {
                    _recipeTotalCycle[DateTimeRecipeBaseName] = 1;
                }

                // Keys are gathered first and removed afterwards, because removing from a
                // Dictionary inside its own foreach throws.
                var removeList = new List<string>();
                foreach (var item in _recipeTotalCycle)
                {
                    if (!item.Key.StartsWith(DateTime.Now.ToString("yyyyMMdd")))
                        removeList.Add(item.Key);
                }

                foreach (var remove in removeList)
                {
                    _recipeTotalCycle.Remove(remove);
                }
            }

            _chamber.SetValveOnOff(ValveType.PROCESS, true);

            // The step and loop counters reset to the first step, so a loop left by an aborted
            // run starts again from its first pass.
            CurStepNum = CurStepTotalLoopCount = CurrentLoopCount = 0;
            // Starting the throttle here delays the first recomputed estimate by one second.
            _estimatedTimeCalcTimer.Start(1000);

            EV.PostInfoLog(Module, "工艺程序 " + CurrentRecipeRunningName + " 开始运行");
            // A fresh InnerId ties every later DB callback of this run together.
            _chamberEntity.RecipeRunningInfo.InnerId = Guid.NewGuid();
            _chamberEntity.RecipeRunningInfo.BeginTime = DateTime.Now;
            _chamberEntity.RecipeRunningInfo.RecipeName = CurrentRecipeBaseName;
            _chamberEntity.RecipeRunningInfo.RecipeStepList = CurrentRecipeStepList;
            // The first Monitor pass then executes step 0.
            _state = RecipeEngineState.ExecStep;

            // Plain sum of step times in seconds, with loops not multiplied. Steps of 10, 20 and 5
            // give 35, which is sent to the DB as the run length.
            var recipeRunningTotalSec = 0.0;
            foreach (var recipe in CurrentRecipeStepList)
            {
                recipeRunningTotalSec += recipe.StepTime;
            }
            _dbCallback.RecipeStart(_chamber.Module.ToString(), 0, _chamberEntity.RecipeRunningInfo.InnerId.ToString(), _chamberEntity.RecipeRunningInfo.RecipeName);
            _dbCallback.RecipeUpdateStatus(_chamberEntity.RecipeRunningInfo.InnerId.ToString(), "InProcess", (float)recipeRunningTotalSec);
            _faCallback.RecipeStart(_chamber.Module.ToString(), CurrentRecipeBaseName);

            _fdc.Reset();
            _chamberEntity.EndPointRecipeStart(CurrentRecipeBaseName);
            return Result.RUN;
        }

        /// <summary>
        /// Success means only that _state is RecipeCompleted. Any other state, including Paused or
        /// Error, takes the failure path with the FA/DB failure calls and an alarm dialog.
        /// </summary>
        public void Exit()
        {
            _chamber.IsPressureToleranceEnabled = false;
            var recipeRunTime = DateTime.Now - RecipeStartTime;
            // Total hours, then minutes and seconds without zero padding: 1 h 5 min 7 s gives
            // "1:5:7".
            var time = $"{(int)recipeRunTime.TotalHours}:{recipeRunTime.Minutes}:{recipeRunTime.Seconds}";
            var isSuccess = _state == RecipeEngineState.RecipeCompleted;
            if (isSuccess)
            {
                EV.PostInfoLog(Module, "工艺程序 " + CurrentRecipeRunningName + " 正常运行完毕");
                _faCallback.RecipeComplete(_chamber.Module.ToString(), CurrentRecipeBaseName);
                _dbCallback.RecipeComplete(_chamberEntity.RecipeRunningInfo.InnerId.ToString());
                _fdc.Stop();
            }
            else
            {
                _faCallback.RecipeFailed(_chamber.Module.ToString(), CurrentRecipeBaseName);
                _dbCallback.RecipeFailed(_chamberEntity.RecipeRunningInfo.InnerId.ToString());
                _chamberEntity.StopEndPoint();

                var recipeHistory =
                    $"Recipe：{CurrentRecipeRunningName}\r\nStart time：{RecipeStartTime:yyyy/MM/dd HH:mm:ss}\r\nEnd time：{DateTime.Now:yyyy/MM/dd HH:mm:ss}\r\nTotal time：{time}";
                EV.PostWarningLog(Module, recipeHistory);
                EV.PostPopDialogMessage(EventLevel.Alarm, Module + " recipe was aborted" , recipeHistory);
            }

            // Runs on both paths after the outcome is reported, then clears the running name and
            // lot.
            _chamberEntity.EndPointRecipeStop();
            CurrentRecipeRunningName = string.Empty;
            CurrentLotName = string.Empty;
            // Reads step 0 of the list stored in RecipeRunningInfo at Start, not a list later
            // swapped in by UpdateRecipe. Each tolerance command named there is sent with delay 0
            // and the arguments "5", "0", "0".
            var toleranceCommands = _chamberEntity.RecipeRunningInfo.RecipeStepList[0].ToleranceCommands;
            foreach (var command in toleranceCommands)
            {
                OP.DoOperation(Module + "." + command.Key, out _, 0, "5", "0", "0");
            }
        }

        /// <summary>
        /// Makes at most one state transition per call. It returns RUN while the recipe is in
        /// progress, DONE once it completes, and FAIL on a chamber error, a refused command, an EPD
        /// timeout fault or any exception.
        /// </summary>
        public Result Monitor()
        {
            string reason = string.Empty;

            // Throttled internally, so calling it on every pass costs little.
            CalcEstimatedRecipeEndTime();

            _chamber.Monitor();

            if (_chamber.IsError)
                return Result.FAIL;

            lock (_recipeLocker)
            {
                try
                {
                    switch (_state)
                    {
                        case RecipeEngineState.ExecStep:
                            // Each time a loop-start step runs, CurrentLoopCount moves to the next
                            // pass number: with LoopCount 3 it becomes 1, 2, then 3.
                            if (_recipeStepList[CurStepNum].IsLoopStartStep)
                            {
                                CurStepTotalLoopCount = _recipeStepList[CurStepNum].LoopCount;
                                // 如果总的循环次数是0表示forever循环
                                if (CurStepTotalLoopCount == 0)
                                {
                                    CurrentLoopCount = 0;
                                }
                                else
                                {
                                    CurrentLoopCount++;
                                }
                            }

                            // The timer starts before the commands are sent, so command time
                            // counts against the step.
                            StepTimer.Start(_recipeStepList[CurStepNum].StepTime * 1000.0);

                            EV.PostInfoLog(Module, $"工艺程序 {CurrentRecipeRunningName} 第{CurStepNum + 1} 步开始：{_recipeStepList[CurStepNum].StepName}");

                            // run recipe commands
                            foreach (string command in _recipeStepList[CurStepNum].RecipeCommands.Keys)
                            {
                                string parameter = _recipeStepList[CurStepNum].RecipeCommands[command];
                                if (string.IsNullOrWhiteSpace(parameter))
                                    continue;
                                if (command == "EPD.SetConfig" && !SC.GetValue<bool>(Module + ".EPD.IsEnabled"))
                                    continue; // 如果EPD不可用，则跳过该命令

                                if (!OP.CanDoOperation(Module + "." + command, out reason, parameter))
                                {
                                    EV.PostAlarmLog(Module, "不能执行 " + command + ", " + reason);
                                    return Result.FAIL;
                                }
                                int delayMS = (int)(_recipeStepList[CurStepNum].StepTime * 1000);
                                if (_recipeStepList[CurStepNum].IsJumpStep)
                                    delayMS = 0;

                                if (command == "EPD.SetConfig")
                                {
                                    if (SC.GetValue<bool>(Module + ".EPD.IsEnabled"))
                                    {
                                        // EPD.SetConfig also receives the current step index ahead
                                        // of its parameter.
                                        OP.DoOperation(Module + "." + command, out _, delayMS, CurStepNum, _recipeStepList[CurStepNum].RecipeCommands[command]);
                                    }
                                }
                                else
                                {
                                    OP.DoOperation(Module + "." + command, out _, delayMS, parameter);
                                }
                            }

                            // run recipe tolerance command
                            foreach (var one in _recipeStepList[CurStepNum].ToleranceCommands)
                            {
                                OP.DoOperation(Module + "." + one.Key, out _, 0, one.Value);
                            }

                            // change state
                            var endBy = _recipeStepList[CurStepNum].EndBy;
                            if (!string.IsNullOrEmpty(endBy) && endBy == "EndByEndPoint")
                            {
                                _state = RecipeEngineState.EndPointWait;
                            }
                            else
                            {
                                _state = RecipeEngineState.TimeWait;
                            }

                            // The DB call reads the step name and time from the list stored at
                            // Start, while the commands above came from the current
                            // _recipeStepList.
                            _faCallback.RecipeStepStart(_chamber.Module.ToString(), CurrentRecipeBaseName, CurStepNum);
                            _dbCallback.RecipeStepStart(_chamberEntity.RecipeRunningInfo.InnerId.ToString(), CurStepNum, _chamberEntity.RecipeRunningInfo.RecipeStepList[CurStepNum].StepName, (float)_chamberEntity.RecipeRunningInfo.RecipeStepList[CurStepNum].StepTime);
                            _fdc.Start(_chamberEntity.RecipeRunningInfo.RecipeStepList[CurStepNum].RecipeCommands);
                            break;

                        case RecipeEngineState.TimeWait:
                            // Pressure stability is checked on every pass while a timed step runs.
                            _chamber.CheckPressureStability();
                            // wait for time completed
                            if (StepTimer.IsTimeout())
                            {
                                _state = RecipeEngineState.StepCompleted;
                            }

                            break;
                        case RecipeEngineState.EndPointWait:
                            // wait for end point
                            if (_chamberEntity.CheckEndPoint())
                            {
                                _state = RecipeEngineState.StepCompleted;
                            }

                            // check if time out
                            if (StepTimer.IsTimeout())
                            {
                                if (_recipeStepList[CurStepNum].FaultIfNoEPDTrigger)
                                {
                                    EV.PostAlarmLog(Module, string.Format("{0} EPD step not triggered, timeout", _chamberEntity.Module));
                                    return Result.FAIL;
                                }
                                EV.PostWarningLog(Module, string.Format("{0} EPD step not triggered, skipped", _chamberEntity.Module));
                                _state = RecipeEngineState.StepCompleted;
                            }

                            break;
                        // Nothing advances while paused; ResumeRecipe restores the saved state.
                        case RecipeEngineState.Paused:
                            break;
                        // Reports step end with the FDC data before FDC is stopped, so the data
                        // collected for this step is what gets sent.
                        case RecipeEngineState.StepCompleted:
                            EV.PostInfoLog(Module, string.Format("工艺程序 {0} 第{1}步结束", CurrentRecipeRunningName, CurStepNum + 1));
                            _chamberEntity.StopEndPoint();
                            _faCallback.RecipeStepEnd(_chamber.Module.ToString(), CurrentRecipeBaseName, CurStepNum, _fdc.DataList);
                            _dbCallback.RecipeStepEnd(_chamberEntity.RecipeRunningInfo.InnerId.ToString(), CurStepNum, _fdc.DataList);
                            _fdc.Stop();

                            // At a loop end, the nearest loop start at or before this step
                            // supplies the count. Example: body steps 1–3 with LoopCount 2. Pass 1
                            // sets CurrentLoopCount to 1, 1 < 2 so control jumps back to step 1.
                            // Pass 2 sets it to 2, 2 ≥ 2, so the counters reset and step 4
                            // follows.
                            if (_recipeStepList[CurStepNum].IsLoopEndStep)
                            {
                                for (int i = CurStepNum; i >= 0; i--)
                                {
                                    if (_recipeStepList[i].IsLoopStartStep)
                                    {
                                        CurStepTotalLoopCount = _recipeStepList[i].LoopCount;
                                        break;
                                    }
                                }

                                if (CurrentLoopCount >= CurStepTotalLoopCount)
                                {
                                    // recipe step loop complete
                                    CurStepTotalLoopCount = CurrentLoopCount = 0;
                                    CurStepNum++;
                                }
                                else
                                {
                                    // find start step
                                    int index = CurStepNum - 1;
                                    int startStep = -1;
                                    while (index >= 0)
                                    {
                                        if (_recipeStepList[index].IsLoopStartStep)
                                        {
                                            startStep = index;
                                            break;
                                        }

                                        index--;
                                    }

                                    if (startStep == -1)
                                        throw new Exception("Loop End control error");

                                    CurStepNum = startStep;
                                }

                                // Leaving a loop that ends on the last step completes the recipe.
                                // CurStepNum is clamped to the last index so the step-indexed
                                // properties stay valid.
                                if (CurStepNum >= _recipeStepList.Count)
                                {
                                    CurStepNum = _recipeStepList.Count - 1;
                                    _state = RecipeEngineState.RecipeCompleted;
                                    return Result.DONE;
                                }
                                _state = RecipeEngineState.ExecStep;
                            }
                            else
                            {
                                if (CurStepNum < _recipeStepList.Count - 1)
                                {
                                    CurStepNum++;
                                    _state = RecipeEngineState.ExecStep;
                                }
                                else
                                {
                                    EV.PostInfoLog(Module, "工艺 " + CurrentRecipeRunningName + " 完毕");
                                    // recipe finished
                                    CurStepNum = _recipeStepList.Count - 1;
                                    _state = RecipeEngineState.RecipeCompleted;
                                    return Result.DONE;
                                }
                            }

                            break;
                        // Once completed, every later call returns DONE.
                        case RecipeEngineState.RecipeCompleted:
                            return Result.DONE;

                        case RecipeEngineState.Error:
                            return Result.FAIL;
                    }
                }
                catch (Exception ex)
                {
                    EV.PostAlarmLog(Module, $"{CurStepNum + 1}, 语法错误, {ex.Message}");
                    return Result.FAIL;
                }
            }

            return Result.RUN;
        }

        /// <summary>
        /// Only a step that is waiting on time or end point can pause, and a second call while
        /// paused does nothing. StepTimer keeps running, and the pause timer measures how much to
        /// give back.
        /// </summary>
        public void PauseRecipe()
        {
            if (_state != RecipeEngineState.TimeWait && _state != RecipeEngineState.EndPointWait)
                return;

            if (!IsPaused)
            {
                IsPaused = true;
                _pausedState = _state;
                _state = RecipeEngineState.Paused;
                _beginPauseTimer.Start(0);

                EV.PostInfoLog(Module, string.Format("工艺程序'{0}'第{1}步暂停", CurrentRecipeRunningName, CurStepNum + 1));
            }
        }

        /// <summary>
        /// Does nothing unless paused. The current step's Time in the XML becomes its length plus
        /// the pause, as hh:mm:ss: a 60000 ms step paused 15000 ms gives 75000 ms, "00:01:15".
        /// UpdateRecipe then reparses the XML and renames the run. An XML load error propagates to
        /// the caller.
        /// </summary>
        public void ResumeRecipe()
        {
            if (IsPaused)
            {
                string curRecipe = CurrentRecipeContent;
                int curStep = CurStepNum;
                var doc = new XmlDocument();
                doc.LoadXml(curRecipe);
                var stepNodes = doc.SelectNodes("/TableRecipeData/Step");

                if (curStep >= 0 && curStep < stepNodes.Count)
                {
                    var stepNode = stepNodes[curStep] as XmlElement;
                    double newTime = CurStepTotalTime + PausedTime;
                    if (newTime < 0)
                        newTime = 0;

                    var ts = new TimeSpan(0, 0, 0, 0, (int)newTime);
                    var timeString = ((int)ts.TotalHours).ToString("00") + ":" +
                                     ts.Minutes.ToString("00") + ":" + ts.Seconds.ToString("00");
                    stepNode.SetAttribute("Time", timeString);

                    LOG.Write($"执行Resume命令，将当前第{curStep}步时间修改为{timeString}");
                    UpdateRecipe(doc.OuterXml);
                }

                IsPaused = false;
                _state = _pausedState;

                EV.PostInfoLog(Module, $"工艺程序'{CurrentRecipeRunningName}'第{CurStepNum + 1}步继续");

                // recipe already run for a time
                double elapse = StepTimer.GetElapseTime() - _beginPauseTimer.GetElapseTime();
                double totalLeft = StepTimer.GetTotalTime() - elapse;
                if (totalLeft < 0)
                    totalLeft = 0;

                // The timer restarts with only the time the step had left when it was paused.
                StepTimer.Restart(totalLeft);

                // Re-sends the step's commands through DEVICE instead of OP, logging and skipping
                // names it cannot handle, with the same step-time or zero delay as Monitor.
                foreach (string command in _recipeStepList[CurStepNum].RecipeCommands.Keys)
                {
                    if (!DEVICE.CanDo(command))
                    {
                        EV.PostInfoLog(Module, "不可识别的工艺程序控制命令" + command);
                        continue;
                    }

                    int delayMS = (int)(_recipeStepList[CurStepNum].StepTime * 1000);
                    if (_recipeStepList[CurStepNum].IsJumpStep)
                        delayMS = 0;

                    DEVICE.Do(command, delayMS, false, _recipeStepList[CurStepNum].RecipeCommands[command]);
                }
            }
        }

        /// <summary>
        /// Resuming first clears IsPaused. The Error state makes the next Monitor return FAIL and
        /// makes Exit take the failure path.
        /// </summary>
        public void AbortRecipe()
        {
            ResumeRecipe();
            _chamberEntity.StopEndPoint();
            _state = RecipeEngineState.Error;
            // Recomputes only if the one-second throttle has run out.
            CalcEstimatedRecipeEndTime();
            _faCallback.RecipeFailed(_chamber.Module.ToString(), CurrentRecipeBaseName);
            _dbCallback.RecipeFailed(_chamberEntity.RecipeRunningInfo.InnerId.ToString());
            _fdc.Stop();
            EV.PostInfoLog(Module, "工艺程序被终止运行");
        }

        /// <summary>
        /// Refused while paused. Elsewhere, the current step's Time becomes the milliseconds it has
        /// run, in whole seconds: 60000 total with 42500 left gives "17". The step then ends on the
        /// next Monitor pass.
        /// </summary>
        public void SkipCurrentRecipeStep()
        {
            if (_state ==  RecipeEngineState.Paused)
            {
                EV.PostInfoLog(Module, "在 Pause Recipe 状态下不能执行 Skip to next step 命令");
                return;
            }

            try
            {
                var curRecipe = CurrentRecipeContent;
                var curStep = CurStepNum;
                var doc = new XmlDocument();
                doc.LoadXml(curRecipe);
                var stepNodes = doc.SelectNodes("/TableRecipeData/Step");

                if (curStep >= 0 && curStep < stepNodes.Count)
                {
                    var stepNode = stepNodes[curStep] as XmlElement;

                    var newTimeLong = CurStepTotalTime - CurStepLeftTime;
                    if (newTimeLong < 0)
                        newTimeLong = 0;
                    var newTime = ((int)(newTimeLong / 1000)).ToString();

                    stepNode.SetAttribute("Time", newTime);

                    LOG.Write($"step skipped，step {curStep} time changed to {newTime}");
                    UpdateRecipe(doc.OuterXml);
                }
            }
            catch (Exception ex)
            {
                LOG.Write(ex);
            }

            // Outside the wait states (for example during ExecStep) only the recipe text changes,
            // and the step is not ended.
            if (_state == RecipeEngineState.EndPointWait || _state == RecipeEngineState.TimeWait)
            {
                _state = RecipeEngineState.StepCompleted;
                EV.PostMessage(Module, EventEnum.RECIPE_SKIP, Module, CurrentRecipeRunningName, CurStepNum + 1);
            }
        }

        /// <summary>
        /// On a parse failure it posts an alarm, keeps the old steps and returns false. On success
        /// it swaps in the new steps and content, builds a running name from a 14-digit timestamp,
        /// the base name and RecipeChangeNo, and saves a history copy under the System module.
        /// CurStepNum is kept, so the new list needs at least that many steps.
        /// </summary>
        public bool UpdateRecipe(string newRecipeContent)
        {
            lock (_recipeLocker)
            {
                if (!Recipe.Parse(Module, newRecipeContent, out var head, out var steps))
                {
                    EV.PostMessage(Module, EventEnum.DEFAULT_ALARM, Module, CurrentRecipeRunningName);
                    return false;
                }

                var curName = CurrentRecipeRunningName;
                // recipe name
                CurrentRecipeRunningName = $"{DateTime.Now:yyyyMMddHHmmss}-{CurrentRecipeBaseName}-({RecipeChangeNo++})";
                _recipeStepList = steps;
                CurrentRecipeContent = newRecipeContent;

                EV.PostInfoLog(Module, $"运行工艺程序'{curName}'第{CurStepNum + 1}步时更新工艺程序为'{CurrentRecipeRunningName}");
                Singleton<RecipeFileManager>.Instance.SaveRecipeHistory(ModuleName.System.ToString(),
                    CurrentRecipeRunningName, CurrentRecipeContent, true);
            }

            return true;
        }

        /// <summary>
        /// Reports the run as failed to the DB before the base routine aborts.
        /// </summary>
        public override void Abort()
        {
            _dbCallback.RecipeFailed(_chamberEntity.RecipeRunningInfo.InnerId.ToString());
            base.Abort();
        }

        public override string ToString()
        {
            return "recipe running";
        }

        /// <summary>
        /// Listed comments give each member's underlying value; StepCompleted is set when a wait
        /// ends or a step is skipped.
        /// </summary>
        enum RecipeEngineState
        {
            Error,  // 0. error
            RecipeCompleted,    // 1. recipe finished
            ExecStep,   // 2.start a step, execute commands
            TimeWait,   // 3.time control
            EndPointWait,   // 4.EPD wait
            StepCompleted,
            Paused, // step is paused

        }

        /// <summary>
        /// Estimates the remaining run time in ms, at most once per 1000 ms. It starts from the
        /// current step's remaining time. If the current step is inside a loop, it adds the rest of
        /// that loop's passes, then every later step, with later loops counted LoopCount times.
        /// Exceptions are logged, leaving whatever was summed.
        /// </summary>
        protected void CalcEstimatedRecipeEndTime()
        {
            try
            {
                if (!_estimatedTimeCalcTimer.IsTimeout())
                    return;
                _estimatedTimeCalcTimer.Start(1000);

                EstimatedTotalLeftTime = 0;

                if (_state == RecipeEngineState.RecipeCompleted)
                    return;

                if (CurStepNum < 0 || CurStepNum > _recipeStepList.Count - 1)
                    return;

                if (CurStepLeftTime > 0)
                {
                    EstimatedTotalLeftTime = CurStepLeftTime;
                }

                var nextStepIndex = CurStepNum;
                bool inLoop = false;
                int startIndex = 0;
                int endIndex = 0;
                // The current step is inside a loop if a loop end is reached before another loop
                // start.
                for (int i = CurStepNum; i < _recipeStepList.Count; i++)
                {
                    if (_recipeStepList[i].IsLoopEndStep)
                    {
                        endIndex = i;
                        inLoop = true;
                        break;
                    }

                    if (i > CurStepNum && _recipeStepList[i].IsLoopStartStep)
                    {
                        inLoop = false;
                        break;
                    }
                }

                // Example: loop steps 0–2 of 10 s each, LoopCount 3, current step 1 on pass 1.
                // Step 2 still runs 3 times (30000 ms) and steps 0–1 run 2 more times (40000 ms),
                // on top of step 1's remaining time.
                if (inLoop)
                {
                    startIndex = CurStepNum;
                    for (int i = CurStepNum; i >= 0; i--)
                    {
                        if (_recipeStepList[i].IsLoopStartStep)
                        {
                            startIndex = i;
                            break;
                        }
                    }

                    // this is a inner loop, add total length
                    for (int i = CurStepNum + 1; i <= endIndex; i++)
                    {
                        EstimatedTotalLeftTime += _recipeStepList[i].StepTime * 1000 *
                                                  (_recipeStepList[startIndex].LoopCount -
                                                   CurrentLoopCount + 1);
                    }

                    for (int i = startIndex; i <= CurStepNum; i++)
                    {
                        EstimatedTotalLeftTime += _recipeStepList[i].StepTime * 1000 *
                                                  (_recipeStepList[startIndex].LoopCount - CurrentLoopCount);
                    }

                    nextStepIndex = endIndex + 1;
                }
                else
                {
                    nextStepIndex++;
                }

                // A later loop start adds its body, summed up to its loop end, times its
                // LoopCount, then jumps past that end.
                for (int i = nextStepIndex; i < _recipeStepList.Count; i++)
                {
                    if (_recipeStepList[i].IsLoopStartStep)
                    {
                        startIndex = i;
                        endIndex = i + 1;

                        double loopTime = 0;

                        for (int innerIndex = i; innerIndex < _recipeStepList.Count; innerIndex++)
                        {
                            loopTime += _recipeStepList[innerIndex].StepTime * 1000;

                            if (_recipeStepList[innerIndex].IsLoopEndStep)
                            {
                                endIndex = innerIndex;
                                break;
                            }
                        }

                        EstimatedTotalLeftTime += loopTime * _recipeStepList[startIndex].LoopCount;
                        i = endIndex;
                    }
                    else
                    {
                        EstimatedTotalLeftTime += _recipeStepList[i].StepTime * 1000;
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Write(ex);
            }
        }
    }
}
