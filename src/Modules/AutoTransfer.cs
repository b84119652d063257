/*
 * Schedules automatic wafer movement for a tool with two load ports, a two-blade EFEM robot, two
 * aligners, two cooling stations and the installed process chambers (PMA, PMB). CreateJob checks a
 * 25-slot sequence request and builds one control job plus one or more process jobs, held in
 * _lstControlJobs and _lstProcessJobs. StartJob, PauseJob, ResumeJob, StopJob and AbortJob move
 * those jobs between states and report each change through the FA and DB callbacks. Monitor is
 * called again and again: each pass serves map requests, runs the chamber, aligner, cooling and
 * robot tasks while some control job is PROCESSING, advances job states, activates waiting process
 * jobs and drives chamber clean tasks. Every wafer's progress is its NextSequenceStep, which the
 * tasks increment as steps finish and which the Check and Get helpers read to choose the next
 * move. A parallel mode, recomputed from both ports' jobs, ties each load port to its own aligner,
 * cooling station and chamber through three maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Torrozo.Core.Common;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using MECF.Framework.Common;
using MECF.Framework.Common.Controls;
using MECF.Framework.Common.DBCore;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Jobs;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.RT.EquipmentLibrary.HardwareUnits.PMs;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.ToolLayout;
using MECF.Framework.Common.Schedulers;
using VirgoRT.Modules.Schedulers;
using VirgoRT.Scheduler;
using Torrozo.Core.RT.RecipeCenter;

namespace VirgoRT.Modules
{
    public class AutoTransfer : TransferModule
    {
        #region ~~~~~~~~~~~~~~~~~~~~~Alg & var block~~~~~~~~~~~~~~~~~~~~~~~~~~~~
        /// <summary>
        /// Set by the first MonitorCleanTasks call so InitClean runs only once for this instance;
        /// Clear does not reset it, so chamber clean bookkeeping is not set up again after a Clear.
        /// </summary>
        private bool _isInited = false;
        /// <summary>
        /// Source name for the warnings and alarms posted by the job and check paths; the cassette
        /// interlock and the map task post under "System" instead.
        /// </summary>
        private const string LogSource = "Scheduler";
        /// <summary>
        /// Both callbacks are created in the constructor and live as long as this object. The FA
        /// callback receives job create-failed, created, started, paused, resumed, stopped,
        /// aborted, finished and per-wafer end notices; the DB callback receives lot created,
        /// updated and finished records.
        /// </summary>
        private SchedulerFACallback _faCallback;
        private SchedulerDBCallback _dbCallback;

        /// <summary>
        /// Lets each installed chamber set up its own clean bookkeeping. It is called only from
        /// MonitorCleanTasks, on its first call.
        /// </summary>
        private void InitClean()
        {
            foreach (SchedulerPM pm in _lstPms)
            {
                pm.InitClean();
            }
        }
        /// <summary>
        /// Resets the clean state of every installed chamber, passing true for all three ResetClean
        /// flags.
        /// </summary>
        private void ClearCleanInfo()
        {
            foreach (SchedulerPM pm in _lstPms)
            {
                pm.ResetClean(true, true, true);
            }             
        }
        /// <summary>
        /// A null or empty module name resets the idle clean timer of every installed chamber.
        /// Otherwise only the chamber whose ModuleName text equals the argument exactly is reset,
        /// and a name that matches no installed chamber does nothing.
        /// </summary>
        public void ResetIdleCleanTime(string module)
        {
            if(string.IsNullOrEmpty(module))
            {
                foreach(SchedulerPM pm in _lstPms)
                {
                    pm.ResetIdleCleanTime();
                }
            }
            else
            {
                SchedulerPM pm = _lstPms.Find(x => x.Module.ToString() == module);
                if (pm != null)
                {
                    pm.ResetIdleCleanTime();
                }
            }
        }
        /// <summary>
        /// Same selection rule as ResetIdleCleanTime, applied to the idle purge timer: null or
        /// empty means every installed chamber, else an exact name match, else nothing.
        /// </summary>
        public void ResetIdlePurgeTime(string module)
        {
            if (string.IsNullOrEmpty(module))
            {
                foreach (SchedulerPM pm in _lstPms)
                {
                    pm.ResetIdlePurgeTime();
                }
            }
            else
            {
                SchedulerPM pm = _lstPms.Find(x => x.Module.ToString() == module);
                if (pm != null)
                {
                    pm.ResetIdlePurgeTime();
                }
            }
        }
        /// <summary>
        /// Called on every Monitor pass whatever the job state, so idle clean and purge timers keep
        /// running with no job loaded. The first call initializes each chamber's clean bookkeeping
        /// before any chamber monitor runs. Always returns DONE.
        /// </summary>
        public Result MonitorCleanTasks()
        {
            if (!_isInited)
            {
                _isInited = true;
                InitClean();
            }
            foreach (SchedulerPM pm in _lstPms)
            {
                pm.MonitorCleanTasks();
            }
            return Result.DONE;
        }

        /// <summary>
        /// Starts the pre-job clean on every chamber the job's sequences use, at most once per
        /// control job. The flag is set before the loop, so when ActiveProcessJob activates the
        /// job's second and later process jobs this returns at once. A cycle restart in
        /// UpdateControlJobStatus leaves the flag set, so only the first cycle gets a pre-job
        /// clean.
        /// </summary>
        private void PreJobClean(ControlJobInfo cj)
        {
            if (cj.IsPreJobCleanDone)
                return;
            cj.IsPreJobCleanDone = true;
            List<SchedulerPM> pmNeed = GetPmNeeded(cj);
            foreach (SchedulerPM pm in pmNeed)
            {
                pm.PreJobClean();
            }
        }
        /// <summary>
        /// Called from UpdateControlJobStatus when a control job finishes, and in cycle mode only
        /// on its last cycle. Every installed chamber named in any of the job's process job
        /// sequences is told the job is complete.
        /// </summary>
        private void CompleteJobClean(ControlJobInfo cj)
        {
            List<SchedulerPM> pmNeed = GetPmNeeded(cj);
            foreach(SchedulerPM pm in pmNeed)
            {
                pm.CompleteJobClean();
            }
        }
        #endregion

        #region ~~~~~~~~~~~~~~~~~~~~Job Manager Action~~~~~~~~~~~~~~~~~~~~~~~~~~
        /// <summary>
        /// True while any control job is held, in any state including WAIT_RUN and FINISHED. A job
        /// leaves the list only through AbortJob, Clear, or the removal of finished jobs whose
        /// cassette state is no longer Normal.
        /// </summary>
        public bool HasJobRunning { get { return _lstControlJobs.Count > 0; } }
        /// <summary>
        /// A process job belongs to the control job whose Name equals its ControlJobName, and the
        /// control job lists its process jobs by name in ProcessJobNameList. The DATA subscriptions
        /// read these lists through ToArray copies so each read works on a snapshot of the list.
        /// </summary>
        private List<ControlJobInfo> _lstControlJobs = new List<ControlJobInfo>();
        private List<ProcessJobInfo> _lstProcessJobs = new List<ProcessJobInfo>();

        /// <summary>
        /// Holds only the chambers whose install flags are set at construction, so a chamber that
        /// is not installed is never monitored, cleaned or picked as a target. Aligners, cooling
        /// stations and load ports always hold both units.
        /// </summary>
        private List<SchedulerPM> _lstPms = new List<SchedulerPM>();
        private List<SchedulerAligner> _lstAligners = new List<SchedulerAligner>();
        private List<SchedulerAligner> _lstCoolings = new List<SchedulerAligner>();
        private List<SchedulerLoadPort> _lstLps = new List<SchedulerLoadPort>();

        /// <summary>
        /// Per-port cycle counters. The set point is the number of cycles to run (System.CycleCount
        /// in cycle mode, else 0), cycledCount counts finished cycles, and cycledWafer is a running
        /// wafer count published for display. All three are reset for a port when CreateJob builds
        /// a job on it.
        /// </summary>
        private int _lp1cycleSetPoint = 0;
        private int _lp2cycleSetPoint = 0;
        private int _lp1cycledWafer = 0;
        private int _lp2cycledWafer = 0;
        /// <summary>
        /// Lower bound passed to the cooling stations: a step cooling time below it is raised to it
        /// before the cooling starts. The constructor replaces the default of 1 with the
        /// System.CoolingTimeLimit value.
        /// </summary>
        public int CoolingLimit = 1;
        private int _lp1cycledCount = 0;
        private int _lp2cycledCount = 0;

        /// <summary>
        /// Load-port-to-module maps used while _isFixAlignerAndCooling is set. UpdateParallelMode
        /// writes them only when parallel mode switches on; switching off clears the flag but
        /// leaves the entries, and only Clear empties them.
        /// </summary>
        private Dictionary<ModuleName, ModuleName> _mapLpPm = new Dictionary<ModuleName, ModuleName>();
        private Dictionary<ModuleName, ModuleName> _mapLpAligner = new Dictionary<ModuleName, ModuleName>();
        private Dictionary<ModuleName, ModuleName> _mapLpCooling = new Dictionary<ModuleName, ModuleName>();

        /// <summary>
        /// Queue of load ports waiting for a wafer map. Map appends a port once;
        /// MonitorEfemRobotMapTask serves only the head entry, one per pass.
        /// </summary>
        private List<ModuleName> _mapTarget = new List<ModuleName>();

        /// <summary>
        /// Reads the installed chambers and cooling limit once, fills the module lists, then
        /// publishes the cycle counters, the process job id list and, for each load port, the job
        /// name, lot name, job state and a per-slot recipe list. The published values are computed
        /// again on every read.
        /// </summary>
        public AutoTransfer()
        {
            _faCallback = new SchedulerFACallback();
            _dbCallback = new SchedulerDBCallback();
            if (SC.GetValue<bool>("System.PMAIsInstalled"))
                _lstPms.Add(_pma);
            if (SC.GetValue<bool>("System.PMBIsInstalled"))
                _lstPms.Add(_pmb);
            CoolingLimit = SC.GetValue<int>("System.CoolingTimeLimit");
            _lstAligners.AddRange(new SchedulerAligner[] { _aligner1, _aligner2 });
            _lstCoolings.AddRange(new SchedulerAligner[] { _cooling1, _cooling2 });
            _lstLps.AddRange(new SchedulerLoadPort[] { _lp1, _lp2 });
            DATA.Subscribe("Scheduler.LP1CycledWafer",()=>_lp1cycledWafer);
            DATA.Subscribe("Scheduler.LP2CycledWafer",()=>_lp2cycledWafer);
            DATA.Subscribe("Scheduler.LP1CycledCount",()=>_lp1cycledCount);
            DATA.Subscribe("Scheduler.LP2CycledCount",()=>_lp2cycledCount);
            DATA.Subscribe("Scheduler.LP1CycleSetPoint",()=>_lp1cycleSetPoint);
            DATA.Subscribe("Scheduler.LP2CycleSetPoint",()=>_lp2cycleSetPoint);
            // Publishes the InnerId of each process job, not its Name, so the list changes when a
            // cycle restart gives the process jobs new ids.
            DATA.Subscribe("Scheduler.PjIdList", () => _lstProcessJobs.ToArray().Select(x=>x.InnerId.ToString()).ToList());
            // Each per-port value reads the first control job whose Module text equals the port
            // name and falls back to an empty string when the port has no job.
            foreach (SchedulerLoadPort lp in _lstLps)
            {
                DATA.Subscribe(string.Format("{0}.LocalJobName", lp.Module), () =>
                {
                    ControlJobInfo cj = _lstControlJobs.ToArray().FirstOrDefault(x => x.Module == lp.Module.ToString());
                    if (cj != null)
                        return cj.Name;
                    return "";
                });
                DATA.Subscribe(string.Format("{0}.JobLotName", lp.Module), () =>
                {
                    ControlJobInfo cj = _lstControlJobs.ToArray().FirstOrDefault(x => x.Module == lp.Module.ToString());
                    if (cj != null)
                        return cj.LotName;
                    return "";
                });
                DATA.Subscribe(string.Format("{0}.LocalJobStatus", lp.Module), () =>
                {
                    ControlJobInfo cj = _lstControlJobs.ToArray().FirstOrDefault(x => x.Module == lp.Module.ToString());
                    if (cj != null)
                        return cj.State.ToString();
                    return "";
                });
                // Returns 25 entries, one per slot index 0 to 24. A slot used by any process job
                // for this port gets that job's sequence name, and a later process job overwrites
                // an earlier one for the same slot. A job whose process job holds slots 0 and 3
                // under sequence S1 gives entries 0 and 3 equal to S1 and the rest empty.
                DATA.Subscribe(string.Format("{0}.CurrentRecipeList", lp.Module), () =>
                {
                    SchedulerLoadPort mdl = lp;

                    List<string> lstRet = Enumerable.Repeat("", 25).ToList();
                    ProcessJobInfo[] pjs = _lstProcessJobs.ToArray();
                    for (int i = 0; i < pjs.Length; i++)
                    {
                        foreach (var item in pjs[i].SlotWafers)
                        {
                            if (item.Item1 == mdl.Module)
                            {
                                lstRet[item.Item2] = pjs[i].Sequence.Name;
                            }
                        }
                    }
                    return lstRet;
                });
            }
        }

        /// <summary>
        /// Drops every job at once with no FA or DB callback, resets the pending task of the robot
        /// and every module, and clears the port maps, the parallel flags and the map queue. Wafer
        /// records, the cycle counters and _isInited are left as they are.
        /// </summary>
        public void Clear()
        {
            _efemRobot.ResetTask();
            foreach (SchedulerPM pm in _lstPms)
            {
                pm.ResetTask();
            }
            foreach (SchedulerAligner aligner in _lstAligners)
            {
                aligner.ResetTask();
            }
            foreach (SchedulerAligner cooling in _lstCoolings)
            {
                cooling.ResetTask();
            }
            foreach (SchedulerLoadPort lp in _lstLps)
            {
                lp.ResetTask();
            }

            _lstControlJobs.Clear();
            _lstProcessJobs.Clear();

            _mapLpAligner.Clear();
            _mapLpCooling.Clear();
            _mapLpPm.Clear();
            _isFixAlignerAndCooling = false;
            _isRunningInParallelMode = false;
            _mapTarget.Clear();
        }

        /// <summary>
        /// Read again at each CreateJob, and one value serves both ports until the next CreateJob,
        /// so creating a job on one port can switch the other port's cycle handling.
        /// </summary>
        private bool _isCycleMode;
        /// <summary>
        /// Needs the keys SlotSequence (25 strings), JobId, Module and AutoStart, and takes an
        /// optional LotId; a missing key or wrong type throws from the dictionary lookup or cast.
        /// Each rejection posts a warning, or an alarm for wafer size, calls JobCreateFailed and
        /// returns with no job added. A job that passes every check is stored in WAIT_RUN and does
        /// nothing until StartJob.
        /// </summary>
        public void CreateJob(Dictionary<string, object> param)
        {
            _isCycleMode = SC.GetValue<bool>("System.IsCycleMode");
            string[] slotSeq = (string[])param["SlotSequence"];
            string jobId = (string)param["JobId"];
            string module = (string)param["Module"];
            bool autoStart = (bool)param["AutoStart"];

            // The lot id copies JobId before the default job name below is applied, so it keeps
            // whatever JobId the caller passed unless LotId is given.
            string lotId = jobId;
            if (param.ContainsKey("LotId"))
                lotId = (string)param["LotId"];

            #region Check job wafer config
            // The sequence array must have exactly one entry per slot of a 25-slot carrier; the
            // slot loop below and CurrentRecipeList both index slots 0 to 24.
            if (slotSeq.Length != 25)
            {
                EV.PostWarningLog(LogSource, string.Format("slot sequence parameter not valid, length is {0}, should be 25", slotSeq.Length));
                _faCallback.JobCreateFailed(module, lotId, jobId, "");
                return;
            }
            //only loadport can run job
            if (!ModuleHelper.IsLoadPort(ModuleHelper.Converter(module)))
            {
                EV.PostWarningLog(LogSource, module + " should be LoadPort");
                _faCallback.JobCreateFailed(module, lotId, jobId, "");
                return;
            }
            // With no JobId the job is named from the port, for example "CJ_Local_LoadPort1".
            // Names must be unique over all ports, so a second default-named job on the same port
            // is rejected while the first is still listed.
            if (string.IsNullOrEmpty(jobId))
            {
                jobId = "CJ_Local_" + module;
            }
            if (_lstControlJobs.Exists(x => x.Name == jobId))
            {
                EV.PostWarningLog(LogSource, jobId + " already created");
                _faCallback.JobCreateFailed(module, lotId, jobId, "");
                return;
            }
            // The port itself must report ready to run a job; the module check above makes the
            // cast to SchedulerLoadPort valid.
            SchedulerLoadPort lp = GetModule(module) as SchedulerLoadPort;
            if (!lp.CheckReadyRunJob())
            {
                EV.PostWarningLog(LogSource, module + " not ready");
                _faCallback.JobCreateFailed(module, lotId, jobId, "");
                return;
            }
            #endregion

            #region Create control job and process job
            // The control job is built here but added to the lists only after every process job
            // has passed its checks, so a rejection further down leaves nothing behind in the
            // scheduler lists.
            ControlJobInfo info = new ControlJobInfo();
            info.Name = jobId;
            info.Module = module;
            info.LotName = lotId;
            info.LotInnerId = Guid.NewGuid();
            info.LotWafers = new List<WaferInfo>();
            info.SetState(EnumControlJobState.WAIT_RUN);

            // Slots are grouped into process jobs by key. With Scheduler.GroupWaferBySequence set
            // the key is the trimmed sequence name, otherwise the slot index. For slots 0 and 1 on
            // A and slot 2 on B, grouping gives two process jobs (A with two wafers, B with one);
            // without grouping each of the three slots gets its own process job.
            Dictionary<string, bool[]> jobWafers = new Dictionary<string, bool[]>();
            Dictionary<string, List<Tuple<ModuleName, int>>> mapPj = new Dictionary<string, List<Tuple<ModuleName, int>>>();
            Dictionary<string, string> mapPjSeq = new Dictionary<string, string>();

            bool groupBySeq = SC.GetValue<bool>("Scheduler.GroupWaferBySequence");
            for (int i = 0; i < 25; i++)
            {
                // A null, empty or whitespace-only entry means the slot takes no part in the job.
                if (string.IsNullOrEmpty(slotSeq[i]) || string.IsNullOrEmpty(slotSeq[i].Trim()))
                {
                    continue;
                }

                string key = groupBySeq ? slotSeq[i].Trim() : i.ToString();
                // The untrimmed name is stored for lookup, so when slots share a trimmed key the
                // text of the last such slot is the one passed to SequenceInfoHelper.
                mapPjSeq[key] = slotSeq[i];
                if (!jobWafers.ContainsKey(key))
                {
                    jobWafers[key] = new bool[25];
                }
                if (!mapPj.ContainsKey(key))
                {
                    mapPj[key] = new List<Tuple<ModuleName, int>>();
                }

                jobWafers[key][i] = true;
                // A slot with no wafer only logs a warning here; the status check that follows
                // decides whether the job is rejected.
                if (!WaferManager.Instance.CheckHasWafer(module, i))
                {
                    EV.PostWarningLog(LogSource, string.Format("job wafer: {0} slot {1} not in the carrier", module, i + 1));
                }
                if (!WaferManager.Instance.CheckWafer(ModuleHelper.Converter(module), i, Torrozo.Core.Common.WaferStatus.Normal))
                {
                    EV.PostWarningLog(LogSource, string.Format("job wafer: {0} slot {1} status is {2}", module, i + 1, WaferManager.Instance.GetWafer(ModuleHelper.Converter(module), i).Status));
                    _faCallback.JobCreateFailed(module, lotId, jobId, "");
                    return;
                }
                if (WaferManager.Instance.GetWafer(ModuleHelper.Converter(module), i).ProcessState != Torrozo.Core.Common.EnumWaferProcessStatus.Idle)
                {
                    EV.PostWarningLog(LogSource, string.Format("job wafer: {0} slot {1} process status is {2}", module, i + 1, WaferManager.Instance.GetWafer(ModuleHelper.Converter(module), i).ProcessState));
                    _faCallback.JobCreateFailed(module, lotId, jobId, "");
                    return;
                }
                // Slot 1 (index 0) refuses a 3-inch wafer when System.SmallWafer is 3 and
                // System.EnableTransferFromWS3Slot1 is off.
                int SmallWafer = SC.GetValue<int>("System.SmallWafer");
                bool EnableWS3 = SC.GetValue<bool>("System.EnableTransferFromWS3Slot1");
                if (i == 0 && WaferManager.Instance.GetWafer(ModuleHelper.Converter(module), i).Size == WaferSize.WS3 && SmallWafer == 3 && !EnableWS3)
                {
                    EV.PostWarningLog(LogSource, string.Format("job wafer: {0} 3 inch slot {1} is not supported.", module, i + 1));
                    _faCallback.JobCreateFailed(module, lotId, jobId, "");
                    return;
                }
                // The setting is a comma list of sizes without the WS prefix, compared only for
                // slot 1. With "3,4" the entries become WS3 and WS4, and a WS4 wafer in slot 1
                // rejects the job.
                string notSupportWS = SC.GetStringValue("System.LPSlot1UnSupportedWaferSize");
                if (i == 0 && !string.IsNullOrWhiteSpace(notSupportWS))
                {
                    string strWaferSize = WaferManager.Instance.GetWafer(ModuleHelper.Converter(module), i)?.Size.ToString().Trim();
                    if (strWaferSize != null && notSupportWS.Split(',').Select(p => "WS" + p).Contains(strWaferSize))
                    {
                        EV.PostWarningLog(LogSource, string.Format("job wafer: {0} {1} inch slot {2} is not supported.", module, strWaferSize, i + 1));
                        _faCallback.JobCreateFailed(module, lotId, jobId, "");
                        return;
                    }
                }

                // Each accepted wafer is added to the lot, given its sequence name, set back to
                // step 0 and stamped with the lot id. JobWaferSize ends up as the size of the last
                // accepted slot.
                info.LotWafers.Add(WaferManager.Instance.GetWafer(ModuleHelper.Converter(module), i));
                WaferManager.Instance.GetWafer(ModuleHelper.Converter(module), i).SequenceName = slotSeq[i];
                WaferManager.Instance.GetWafer(ModuleHelper.Converter(module), i).NextSequenceStep = 0;
                WaferManager.Instance.UpdateWaferLotId(ModuleHelper.Converter(module), i, lotId);
                mapPj[key].Add(Tuple.Create(ModuleHelper.Converter(module), i));
                info.JobWaferSize = WaferManager.Instance.GetWafer(ModuleHelper.Converter(module), i).Size;
            }
            // Every sequence entry was blank, so no process job can be built.
            if (mapPj.Count == 0)
            {
                EV.PostWarningLog(LogSource, "job has not assign wafer");
                _faCallback.JobCreateFailed(module, lotId, jobId, "");
                return;
            }

            // Process jobs are named jobId_1, jobId_2 and so on in key order. A failure on any of
            // them returns before the control job or any process job is stored, so the job is
            // rejected as a whole.
            List<ProcessJobInfo> lstPj = new List<ProcessJobInfo>();
            string[] keys = jobWafers.Keys.ToArray();
            for (int i = 0; i < keys.Length; i++)
            {
                ProcessJobInfo pjInfo = new ProcessJobInfo();
                pjInfo.Name = jobId + "_" + (i + 1).ToString();
                pjInfo.Sequence = SequenceInfoHelper.GetInfo(mapPjSeq[keys[i]]);
                if (pjInfo.Sequence == null)
                {
                    EV.PostWarningLog(LogSource, "sequence not valid, " + mapPjSeq[keys[i]]);
                    _faCallback.JobCreateFailed(module, lotId, jobId, "");
                    return;
                }
                pjInfo.ControlJobName = info.Name;
                pjInfo.LotName = lotId;
                pjInfo.SlotWafers = mapPj[keys[i]];
                pjInfo.SetState(EnumProcessJobState.WAIT_PROCESS);

                string reason;
                List<ModuleName> pmUsed;
                // With no occupied list, a step passes if it names any module that is not a
                // chamber or names an installed chamber; the returned chamber list is not used
                // here.
                if (!CheckSequencePmReady(pjInfo.Sequence, null, out pmUsed, out reason))
                {
                    EV.PostWarningLog(LogSource, "no valid chamber for the " + reason);
                    _faCallback.JobCreateFailed(module, lotId, jobId, "");
                    return;
                }
                // With thickness checking on, the sequence must name a thickness type and the port
                // must accept it through CheckOrSetThickness, which returns the detail text used
                // in the warning.
                if (SC.GetValue<bool>("System.WaferThickness.EnableThickness"))
                {
                    if (string.IsNullOrEmpty(pjInfo.Sequence.ThicknessType))
                    {
                        EV.PostWarningLog(LogSource, "not set valid thickness type in " + pjInfo.Sequence.Name);
                        _faCallback.JobCreateFailed(module, lotId, jobId, "");
                        return;
                    }
                    string thicknessInfo;
                    if (!lp.CheckOrSetThickness(pjInfo.Sequence.ThicknessType, out thicknessInfo))
                    {
                        EV.PostWarningLog(LogSource, "not set valid thickness type in " + pjInfo.Sequence.Name + ", " + thicknessInfo);
                        _faCallback.JobCreateFailed(module, lotId, jobId, "");
                        return;
                    }
                }
                if (!this.CheckSequenceOrderOk(pjInfo.Sequence, out reason))
                {
                    EV.PostWarningLog(LogSource, "sequence path not valid, " + reason);
                    _faCallback.JobCreateFailed(module, lotId, jobId, "");
                    return;
                }
                // Each wafer's size must be in the SupportedWaferSize list of every chamber the
                // sequence names; this rejection posts an alarm rather than a warning.
                if (!CheckPMWaferSizeSupported(pjInfo,out reason))
                {
                    EV.PostAlarmLog(LogSource, "detect unsupported wafer size, " + reason);
                    _faCallback.JobCreateFailed(module, lotId, jobId, "");
                    return;
                }
                // Recipe files are checked only outside ATM mode.
                if (!SC.GetValue<bool>("System.IsATMMode") && !CheckSequenceRecipeFileValid(pjInfo.Sequence, out reason))
                {
                    EV.PostWarningLog(LogSource, "recipe file not valid in the sequence, " + reason);
                    _faCallback.JobCreateFailed(module, lotId, jobId, "");
                    return;
                }
                // Writes the substrate temperature of each chamber recipe into the step parameters
                // as PMATemp or PMBTemp. UpdateParallelMode, GetWaferTemperatureSetInRecipe and
                // CheckWaferPmTemperatureIsOk later cast those entries to float, so this step must
                // run before the job is stored.
                if (!this.SetSequenceTemperatureInfo(pjInfo.Sequence, out reason))
                {
                    EV.PostWarningLog(LogSource, "sequence recipe temperature not valid, " + reason);
                    _faCallback.JobCreateFailed(module, lotId, jobId, "");
                    return;
                }
                lstPj.Add(pjInfo);
            }

            // The DB lot record is updated before the job is added to the lists; LotCreated
            // follows later, in StartJob.
            _dbCallback.LotUpdate(info);

            foreach (ProcessJobInfo pjInfo in lstPj)
            {
                info.ProcessJobNameList.Add(pjInfo.Name);
                _lstProcessJobs.Add(pjInfo);
            }
            _lstControlJobs.Add(info);
            // Parallel mode is worked out again now that this port has a job, because it needs a
            // job on every port and depends on which chambers each job uses.
            UpdateParallelMode();
            _faCallback.JobCreated(info, GetFirstProcessJob(info));

            // Cycle counters are reset only for the port the job was created on. Outside cycle
            // mode the set point is 0, which keeps the cycle block in UpdateControlJobStatus from
            // running for this port.
            if (info.Module == ModuleName.LoadPort1.ToString())
            {
                _lp1cycleSetPoint = _isCycleMode ? SC.GetValue<int>("System.CycleCount") : 0;
                _lp1cycledWafer = 0;
                _lp1cycledCount = 0;
            }
            else if (info.Module == ModuleName.LoadPort2.ToString())
            { 
                _lp2cycleSetPoint = _isCycleMode ? SC.GetValue<int>("System.CycleCount") : 0; 
                _lp2cycledWafer = 0;
                _lp2cycledCount = 0;
            }
            #endregion
        }

        //return first process job of the job, to easy process & wafer location
        internal ProcessJobInfo GetFirstProcessJob(ControlJobInfo cj)
        {
            // Scans in list order, which is creation order, so this gives the first process job
            // CreateJob built for the control job, or null when none is listed.
            foreach (ProcessJobInfo pj in _lstProcessJobs)
            {
                if (pj.ControlJobName == cj.Name)
                    return pj;
            }
            return null;
        }

        /// <summary>
        /// Marks every process job of the control job PROCESS_STOPPING and leaves the control job
        /// state unchanged. GetNextWaferInJobQueue only takes wafers from PROCESSING process jobs,
        /// so no new wafer leaves the carrier. UpdateProcessJobStatus completes a stopping process
        /// job once every one of its slots holds a wafer again, processed or not, and the control
        /// job then finishes in UpdateControlJobStatus.
        /// </summary>
        internal void StopJob(string jobName)
        {
            ControlJobInfo cj = _lstControlJobs.Find(x => x.Name == jobName);
            if (cj == null)
            {
                EV.PostWarningLog(LogSource, "stop job rejected, not found job with id " + jobName);
                return;
            }
            foreach (ProcessJobInfo pj in _lstProcessJobs)
            {
                if (pj.ControlJobName == cj.Name)
                {
                    pj.SetState(EnumProcessJobState.PROCESS_STOPPING);
                }
            }

            _faCallback.JobStopped(cj, GetFirstProcessJob(cj));
        }
        /// <summary>
        /// Ends the job at once. Each of its process jobs is marked aborting, its wafers are
        /// unbound from it and set back to step 0, and the FA and DB callbacks run before the jobs
        /// are removed, so GetFirstProcessJob can still find a process job for the notice. A wafer
        /// with no process job needs no chamber, so the robot tasks send it back to its origin
        /// slot.
        /// </summary>
        internal void AbortJob(string jobName)
        {
            ControlJobInfo cj = _lstControlJobs.Find(x => x.Name == jobName);
            if (cj == null)
            {
                EV.PostWarningLog(LogSource, "abort job rejected, not found job with id " + jobName);
                return;
            }

            List<ProcessJobInfo> removeList = new List<ProcessJobInfo>();
            foreach (ProcessJobInfo pj in _lstProcessJobs)
            {
                if (pj.ControlJobName == cj.Name)
                {
                    pj.SetState(EnumProcessJobState.PROCESS_ABORTING);

                    removeList.Add(pj);

                    // The error count passed to EndPJ stays 0, and every unbound wafer whose state
                    // is not Error counts as processed.
                    int err = 0;
                    int pro = 0;
                    WaferInfo[] wfs = WaferManager.Instance.GetWaferByProcessJob(pj.Name);
                    foreach(WaferInfo wfInfo in wfs)
                    {
                        wfInfo.ProcessJob = null;
                        wfInfo.NextSequenceStep = 0;
                        if(wfInfo.ProcessState != EnumWaferProcessStatus.Error)
                            pro++;
                    }
                    JobDataRecorder.EndPJ(pj.InnerId.ToString(), err, pro);
                }
            }

            _faCallback.JobAborted(cj,GetFirstProcessJob(cj));
            _dbCallback.LotFinished(cj);
            foreach(ProcessJobInfo pj in removeList)
            {
                _lstProcessJobs.Remove(pj);
            }
            _lstControlJobs.Remove(cj);
        }
        /// <summary>
        /// Only a PAUSING job goes back to PROCESSING, but the resumed notice is sent whatever the
        /// state was.
        /// </summary>
        public void ResumeJob(string jobName)
        {
            ControlJobInfo cj = _lstControlJobs.Find(x => x.Name == jobName);
            if (cj == null)
            {
                EV.PostWarningLog(LogSource, "resume job rejected, not found job with id " + jobName);
                return;
            }
            if (cj.State == EnumControlJobState.PAUSING)
            {
                cj.SetState(EnumControlJobState.PROCESSING);
            }
            _faCallback.JobResumed(cj, GetFirstProcessJob(cj));
        }
        /// <summary>
        /// Only a WAIT_RUN job starts; a call in any other state is ignored with no warning or
        /// callback. Starting stamps the start time, tells the port the job began and records the
        /// lot in the DB. Wafers move only after StartNewJob activates a process job on a later
        /// Monitor pass.
        /// </summary>
        internal void StartJob(string jobName)
        {
            ControlJobInfo cj = _lstControlJobs.Find(x => x.Name == jobName);
            if (cj == null)
            {
                EV.PostWarningLog(LogSource, "start job rejected, not found job with id " + jobName);
                return;
            }
            if (cj.State == EnumControlJobState.WAIT_RUN)
            {
                cj.SetState(EnumControlJobState.PROCESSING);
                (GetModule(cj.Module) as SchedulerLoadPort).NoteJobStart();
                cj.StartTime = DateTime.Now;
                _dbCallback.LotCreated(cj);

                _faCallback.JobStarted(cj, GetFirstProcessJob(cj));
           }
        }
        /// <summary>
        /// A paused job is skipped by StartNewJob and GetNextWaferInJobQueue, so no new wafers
        /// leave its carrier. If it was the only PROCESSING job, Monitor also stops running the
        /// module and robot tasks until it resumes. The paused notice is sent whatever the state
        /// was.
        /// </summary>
        internal void PauseJob(string jobName)
        {
            ControlJobInfo cj = _lstControlJobs.Find(x => x.Name == jobName);
            if (cj == null)
            {
                EV.PostWarningLog(LogSource, "pause job rejected, not found job with id " + jobName);
                return;
            }
            if (cj.State == EnumControlJobState.PROCESSING)
            {
                cj.SetState(EnumControlJobState.PAUSING);
            }
            _faCallback.JobPaused(cj, GetFirstProcessJob(cj));
        }
        /// <summary>
        /// Queues a map request for a load port; a name that is not a load port only logs a
        /// warning, and a port already in the queue is not added twice.
        /// </summary>
        internal void Map(string moduleName)
        {
            ModuleName module = ModuleHelper.Converter(moduleName);
            if (!ModuleHelper.IsLoadPort(module))
            {
                EV.PostWarningLog(LogSource, string.Format("Invalid map target {0}", module));
            }
            else if (!_mapTarget.Contains(module))
            {
                _mapTarget.Add(module);
            }
        }

        /// <summary>
        /// Switches every available chamber to auto, then refuses the mode change if a wafer is on
        /// PMA, Cooling1 or either robot blade, or if no chamber was available. The chambers
        /// already set to auto stay in auto even when this returns FAIL. For wafers on PMA and the
        /// primary blade the warning lists "PMA, Robot primary arm".
        /// </summary>
        public Result Start(params object[] objs)
        {
            string modName = "";
            bool pmAutoOK = false;
            foreach (SchedulerPM pm in _lstPms)
            {
                if (pm.IsAvailable)
                {
                    pm.SetPMAuto();
                    pmAutoOK = true;
                }
            }
            if (WaferManager.Instance.CheckHasWafer(ModuleName.PMA, 0))
                modName += string.Format("{0}{1}", modName == "" ? "" : ", ", ModuleName.PMA);
            if (WaferManager.Instance.CheckHasWafer(ModuleName.Cooling1, 0))
                modName += string.Format("{0}{1}", modName == "" ? "" : ", ", ModuleName.Cooling1);
            if (WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 0))
                modName += string.Format("{0}{1} primary arm", modName == "" ? "" : ", ", ModuleName.Robot);
            if (WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 1))
                modName += string.Format("{0}{1} secondly arm", modName == "" ? "" : ", ", ModuleName.Robot);

            if (modName != "")
            {
                EV.PostWarningLog(LogSource, "can not change to auto mode, " + modName + " wafer presence.");
                return Result.FAIL;
            }
            else      
            {
                if(!pmAutoOK)
                {
                    EV.PostWarningLog(LogSource, "can not change to auto mode, at least one process chamber be online");
                    return Result.FAIL;
                }
            }
            return Result.RUN;
        }
        #endregion

        #region ~~~~~~~~~~~~~~~~~~~~Monitor Block~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~~
        /// <summary>
        /// One scheduling pass. Mapping is served first so a requested map can run before any
        /// transfer is planned. Module and robot tasks run only while some control job is
        /// PROCESSING, while job bookkeeping and clean monitoring run on every pass. Always returns
        /// RUN.
        /// </summary>
        public Result Monitor()
        {
            MonitorEfemRobotMapTask();
            ControlJobInfo cj = _lstControlJobs.Find(x => x.State == EnumControlJobState.PROCESSING);
            if (cj != null)
            {
                MonitorModuleTasks();
            }
            MonitorJobTasks();
            MonitorCleanTasks();
            return Result.RUN;
        }

        public Result MonitorJobTasks()
        {
            // Parallel mode is worked out first so that StartNewJob and the wafer queue read the
            // current flag, then process job states, then control job states, and new process jobs
            // are started last.
            UpdateParallelMode();
            //update status of all pj (mark wait finish->finish)
            UpdateProcessJobStatus();
            //remove or add new control job
            UpdateControlJobStatus();
            //check which job can run (etc: enough wafer to start pm, one only allow one job)
            StartNewJob();
            return Result.DONE;
        }
        /// <summary>
        /// _isRunningInParallelMode is the current decision and decides how StartNewJob,
        /// GetNextWaferInJobQueue and MonitorPMTask behave. _isFixAlignerAndCooling records the
        /// mode the port maps were last written for and is the flag that makes the map lookups
        /// apply.
        /// </summary>
        bool _isRunningInParallelMode;
        bool _isFixAlignerAndCooling;
        /// <summary>
        /// Parallel mode needs the Scheduler.IsRunInParallelMode setting, a control job on every
        /// load port, and no chamber shared between ports. For each port, the chambers named in its
        /// first process job are collected with their recipe temperatures. If LP1 uses only PMA and
        /// LP2 only PMB, no chamber is shared and parallel mode is on; if both use only PMA, or one
        /// port uses both chambers, it is off.
        /// </summary>
        private void UpdateParallelMode()
        {
            bool isRunInParallelMode = SC.GetValue<bool>("Scheduler.IsRunInParallelMode");
            bool lpReady = true;

            Dictionary<ModuleName, Dictionary<ModuleName, float>> mapLpPm = new Dictionary<ModuleName, Dictionary<ModuleName, float>>();
  
            // This first assignment is replaced further down by the combined result before
            // anything reads it.
            _isRunningInParallelMode = isRunInParallelMode;
            foreach (SchedulerLoadPort lp in _lstLps)
            {
                ControlJobInfo cj = _lstControlJobs.Find(x => x.Module == lp.Module.ToString());
                // A port with no control job makes lpReady false for the rest of the scan, so a
                // single loaded port never runs in parallel mode.
                lpReady = lpReady && (cj != null);
                if (cj != null)
                {
                    mapLpPm[lp.Module] = new Dictionary<ModuleName, float>();
                    ProcessJobInfo pj = _lstProcessJobs.FirstOrDefault(x => x.ControlJobName == cj.Name);
                    if (pj != null)
                    {
                        SequenceInfo seq = pj.Sequence;
                        for (int i = 0; i < seq.Steps.Count; i++)
                        {
                            SequenceStepInfo step = seq.Steps[i];
                            foreach (ModuleName module in step.StepModules)
                            {
                                if (ModuleHelper.IsPm(module) && !mapLpPm[lp.Module].ContainsKey(module))
                                {
                                    // A chamber's temperature is read from its first step in the
                                    // sequence only; PMA reads PMATemp and any other chamber reads
                                    // PMBTemp.
                                    mapLpPm[lp.Module][module] = (float)seq.Steps[i].StepParameter[module == ModuleName.PMA ? "PMATemp" : "PMBTemp"];
                                }
                            }
                        }
                    }
                }
            }
            bool hasCommonPm = false;
            ModuleName commonPm = ModuleName.NONE;
            // commonPm holds the last single chamber seen. A second port using the same single
            // chamber, or any port using more than one chamber, counts as sharing.
            foreach (var item in mapLpPm)
            {
                if (item.Value.Count == 1)
                {
                    ModuleName pm = item.Value.Keys.First();
                    if (pm != commonPm)
                    {
                        commonPm = pm;
                    }
                    else 
                    {
                        hasCommonPm = true;
                        break;
                    }
                }
                else if(item.Value.Count > 1)
                {
                    hasCommonPm = true;
                }
            }
            bool newParallelMode = isRunInParallelMode & lpReady && !hasCommonPm;
            _isRunningInParallelMode = newParallelMode;
            // The maps are rewritten only when the mode changes, not on every pass, so the
            // port-to-chamber choice made when parallel mode began holds for as long as it stays
            // on.
            if (newParallelMode != _isFixAlignerAndCooling)
            {
                _isFixAlignerAndCooling = newParallelMode;
                if (newParallelMode)
                {
                    // In parallel mode each port has its own aligner and cooling station: LP1 uses
                    // Aligner1 and Cooling1, LP2 uses Aligner2 and Cooling2.
                    _mapLpAligner[ModuleName.LoadPort1] = ModuleName.Aligner1;
                    _mapLpAligner[ModuleName.LoadPort2] = ModuleName.Aligner2;
                    _mapLpCooling[ModuleName.LoadPort1] = ModuleName.Cooling1;
                    _mapLpCooling[ModuleName.LoadPort2] = ModuleName.Cooling2;
                    bool hasValueDefine = false;
                    // The first port whose job uses exactly one chamber is tied to it and the
                    // other port gets the other chamber. If LP2 uses only PMB, LP2 is mapped to
                    // PMB and LP1 to PMA.
                    foreach (var item in mapLpPm)
                    {
                        if (item.Value.Count == 1)
                        {
                            _mapLpPm[item.Key] = item.Value.Keys.First();
                            ModuleName otherLP = item.Key == ModuleName.LoadPort1 ? ModuleName.LoadPort2 : ModuleName.LoadPort1;
                            ModuleName otherPM = _mapLpPm[item.Key] == ModuleName.PMA ? ModuleName.PMB : ModuleName.PMA;
                            _mapLpPm[otherLP] = otherPM;
                            hasValueDefine = true;
                            break;
                        }
                    }
                    if (!hasValueDefine)
                    {
                        _mapLpPm[ModuleName.LoadPort1] = ModuleName.PMA;
                        _mapLpPm[ModuleName.LoadPort2] = ModuleName.PMB;
                        float tempA = (GetModule(ModuleName.PMA.ToString()) as SchedulerPM).Temperature;
                        float tempB = (GetModule(ModuleName.PMB.ToString()) as SchedulerPM).Temperature;
                        float diff1 = Math.Abs(mapLpPm[ModuleName.LoadPort1][ModuleName.PMA] - tempA) + Math.Abs(mapLpPm[ModuleName.LoadPort2][ModuleName.PMB] - tempB);
                        float diff2 = Math.Abs(mapLpPm[ModuleName.LoadPort1][ModuleName.PMB] - tempB) + Math.Abs(mapLpPm[ModuleName.LoadPort2][ModuleName.PMA] - tempA);
                        if (diff2 < diff1)
                        {
                            _mapLpPm[ModuleName.LoadPort1] = ModuleName.PMB;
                            _mapLpPm[ModuleName.LoadPort2] = ModuleName.PMA;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A PROCESSING process job completes only when every slot it lists holds a wafer again and
        /// none of them still needs a chamber step; a PROCESS_STOPPING one completes once every
        /// slot holds a wafer again. Both record the end with zero counts. Other states are left as
        /// they are.
        /// </summary>
        private void UpdateProcessJobStatus()
        {
            foreach (ProcessJobInfo pj in _lstProcessJobs)
            {
                if (pj.State == EnumProcessJobState.PROCESSING)     
                {
                    if (CheckAllWaferReturned(pj, true))    //all wafer arrived, change it to F, print log
                    {
                        pj.SetState(EnumProcessJobState.PROCESS_COMPLETE);
                        JobDataRecorder.EndPJ(pj.InnerId.ToString(), 0, 0);
                    }
                }
                else if (pj.State == EnumProcessJobState.PROCESS_STOPPING)
                {
                    if (CheckAllWaferReturned(pj, false))    //all wafer arrived, change it to F, print log
                    {
                        pj.SetState(EnumProcessJobState.PROCESS_COMPLETE);
                        JobDataRecorder.EndPJ(pj.InnerId.ToString(), 0, 0);
                    }
                }
            }
        }

        private void UpdateControlJobStatus()
        {
            // Finishes control jobs whose process jobs are all done, restarts jobs in cycle mode,
            // and removes finished jobs whose cassette is no longer Normal.
            if (_lstControlJobs.Count == 0)
                return;
            // Per-port "all jobs finished" flags: allLp1Empty is for LoadPort1 and allLp2Empty for
            // every other port. Either is cleared when that port's module is unavailable.
            bool allLp1Empty = true;
            // Both flags start true and stay true only if every job on that port is FINISHED by
            // the end of the scan; they decide when a cycle is counted as complete.
            bool allLp2Empty = true;
            List<ControlJobInfo> unMap = new List<ControlJobInfo>();
            for (int i = 0; i < _lstControlJobs.Count; i++)
            {
                ControlJobInfo cj = _lstControlJobs[i];
                // A job on an unavailable port is skipped entirely for this pass, so it is neither
                // finished nor removed, and it keeps its port's cycle from being counted.
                if (!GetModule(cj.Module).IsAvailable)
                {
                    if (cj.Module == ModuleName.LoadPort1.ToString()) allLp1Empty = false;
                    else
                        allLp2Empty = false;
                    continue;
                }

                // A process job named in the list but missing from _lstProcessJobs is logged and
                // skipped, so it does not keep the control job from finishing.
                if (cj.State == EnumControlJobState.PROCESSING)
                {
                    bool bCompleteProcessAllWafer = true;
                    foreach (string pjName in cj.ProcessJobNameList)//all job complete
                    {
                        ProcessJobInfo pjInfo = _lstProcessJobs.Find(x => x.Name == pjName);
                        if (pjInfo==null)
                        {
                            LOG.Error("Not find pj named " + pjName +" in "+ cj.Name);
                            continue;
                        }
                        if (pjInfo.State != EnumProcessJobState.PROCESS_ABORTED && pjInfo.State != EnumProcessJobState.PROCESS_COMPLETE)
                        {
                            bCompleteProcessAllWafer = false;
                            break;
                        }
                    }

                    if (bCompleteProcessAllWafer)
                    {
                        cj.SetState(EnumControlJobState.FINISHED);
                        cj.EndTime = DateTime.Now;
                        // Shows whether this finish is the last cycle. With a set point of 3 and 2
                        // cycles done, 2 + 1 >= 3 holds, so the chambers get their complete-job
                        // clean; with 0 done it does not. Outside cycle mode every finish is
                        // treated as the last.
                        int lpCycledCount = cj.Module == ModuleName.LoadPort1.ToString() ? _lp1cycledCount : _lp2cycledCount;
                        int lpCycleSetPoint = cj.Module == ModuleName.LoadPort1.ToString() ? _lp1cycleSetPoint : _lp2cycleSetPoint;
                        if (!_isCycleMode || (lpCycledCount + 1 >= lpCycleSetPoint))
                        {
                            CompleteJobClean(cj);
                        }
                        _faCallback.JobFinished(cj, GetFirstProcessJob(cj));
                        _dbCallback.LotFinished(cj);
                        // The count is incremented later in this pass, so the last cycle is count + 1.
                        if (!_isCycleMode || (lpCycledCount + 1 >= lpCycleSetPoint))
                            (GetModule(cj.Module) as SchedulerLoadPort).NoteJobComplete();
                    }
                }

                //remove unmapped job
                Torrozo.Sorter.Common.LoadportCassetteState state = (LoadportCassetteState)DATA.Poll(cj.Module + ".CassetteState");

                // Only FINISHED jobs are removed, and only once the port's polled cassette state
                // is no longer Normal. The removal happens after the scan so the list is not
                // changed while it is being walked.
                if (cj.State == EnumControlJobState.FINISHED && state != LoadportCassetteState.Normal)
                {
                    unMap.Add(cj);
                }

                // Any port other than LoadPort1 is counted under the second flag.
                if (cj.Module == ModuleName.LoadPort1.ToString())
                {
                    allLp1Empty = allLp1Empty && (cj.State == EnumControlJobState.FINISHED);
                }
                else
                {
                    allLp2Empty = allLp2Empty && (cj.State == EnumControlJobState.FINISHED);
                }
            }
            //cycle mode
            if (_isCycleMode && (_lp1cycledCount < _lp1cycleSetPoint || _lp2cycledCount < _lp2cycleSetPoint))
            {
                // Runs while either port is below its set point, so outside cycle mode (set points
                // 0) it is skipped. For each port it counts the wafers its process jobs list and
                // those still bound to a job that need no more chamber steps.
                int lp1WaferCount = 0;
                int lp2WaferCount = 0;
                int unprocessLp1 = 0;
                int unprocessLp2 = 0;
                foreach (ProcessJobInfo pj in _lstProcessJobs)
                {
                    ControlJobInfo cj = _lstControlJobs.Find(x => x.Name == pj.ControlJobName);
                    if (cj.Module == ModuleName.LoadPort1.ToString())
                    {
                        foreach (Tuple<ModuleName, int> slot in pj.SlotWafers)
                        {
                            lp1WaferCount++;
                            var wafer = WaferManager.Instance.GetWafer(slot.Item1, slot.Item2);
                            if (!wafer.IsEmpty)
                            {
                                if (wafer.ProcessJob != null && wafer.ProcessJob.Sequence != null)
                                {
                                    if(!CheckWaferNeedProcess(slot.Item1, slot.Item2))
                                    {
                                        unprocessLp1++;
                                    }
                                }
                            }
                        }
                    }
                    else if (cj.Module == ModuleName.LoadPort2.ToString())
                    {
                        foreach (Tuple<ModuleName, int> slot in pj.SlotWafers)
                        {
                            lp2WaferCount++;
                            var wafer = WaferManager.Instance.GetWafer(slot.Item1, slot.Item2);
                            if (!wafer.IsEmpty)
                            {
                                if (wafer.ProcessJob != null && wafer.ProcessJob.Sequence != null)
                                {
                                    if (!CheckWaferNeedProcess(slot.Item1, slot.Item2))
                                    {
                                        unprocessLp2++;
                                    }
                                }
                            }
                        }
                    }
                }

                // The displayed wafer count is finished cycles times the wafers per cycle plus
                // those done in the current cycle. With 2 cycles of 5 wafers done and 3 wafers
                // through the chambers now, this gives 13.
                if (_lp1cycledCount < _lp1cycleSetPoint)
                    _lp1cycledWafer = _lp1cycledCount * lp1WaferCount + unprocessLp1;
                if (_lp2cycledCount < _lp2cycleSetPoint)
                    _lp2cycledWafer = _lp2cycledCount * lp2WaferCount + unprocessLp2;

                // When every LP1 job has finished, one cycle is counted. If more remain, each LP1
                // control job goes back to PROCESSING with a new lot id and a new DB lot, its
                // process jobs go back to WAIT_PROCESS with new ids, and their wafers are unbound,
                // set to step 0 and marked Idle so StartNewJob activates them again. With a set
                // point of 2, the first finish restarts the job and the second leaves it FINISHED.
                if (allLp1Empty && _lp1cycledCount < _lp1cycleSetPoint)
                {
                    _lp1cycledCount++;
                    if (_lp1cycledCount < _lp1cycleSetPoint)
                    {
                        foreach (ControlJobInfo cj in _lstControlJobs)
                        {
                            if (cj.Module != ModuleName.LoadPort1.ToString()) continue;
                            cj.SetState(EnumControlJobState.PROCESSING);
                            cj.LotInnerId = Guid.NewGuid();
                            _dbCallback.LotCreated(cj);
                            foreach (ProcessJobInfo pj in _lstProcessJobs)
                            {
                                if (pj.ControlJobName != cj.Name) continue;
                                pj.SetState(EnumProcessJobState.WAIT_PROCESS);
                                pj.InnerId = Guid.NewGuid();
                                foreach (Tuple<ModuleName, int> slot in pj.SlotWafers)
                                {
                                    var wafer = WaferManager.Instance.GetWafer(slot.Item1, slot.Item2);
                                    wafer.ProcessJob = null;
                                    wafer.NextSequenceStep = 0;
                                    wafer.ProcessState = EnumWaferProcessStatus.Idle; 
                                }
                            }
                        }
                    }
                }

                // Same cycle handling as above for LoadPort2.
                if (allLp2Empty && _lp2cycledCount < _lp2cycleSetPoint)
                {
                    _lp2cycledCount++;
                    if (_lp2cycledCount < _lp2cycleSetPoint)
                    {
                        foreach (ControlJobInfo cj in _lstControlJobs)
                        {
                            if (cj.Module != ModuleName.LoadPort2.ToString()) continue;
                            cj.SetState(EnumControlJobState.PROCESSING);
                            cj.LotInnerId = Guid.NewGuid();
                            _dbCallback.LotCreated(cj);
                            foreach (ProcessJobInfo pj in _lstProcessJobs)
                            {
                                if (pj.ControlJobName != cj.Name) continue;
                                pj.SetState(EnumProcessJobState.WAIT_PROCESS);
                                pj.InnerId = Guid.NewGuid();
                                foreach (Tuple<ModuleName, int> slot in pj.SlotWafers)
                                {
                                    var wafer = WaferManager.Instance.GetWafer(slot.Item1, slot.Item2);
                                    wafer.ProcessJob = null;
                                    wafer.NextSequenceStep = 0;
                                    wafer.ProcessState = EnumWaferProcessStatus.Idle;
                                }
                            }
                        }
                    }
                }
            }

            //remove unmapped
            foreach (ControlJobInfo cj in unMap)
            {
                // Each removed control job takes its process jobs with it; parallel mode is then
                // worked out again because a port has lost its job.
                List<ProcessJobInfo> rmPj = new List<ProcessJobInfo>();
                foreach (ProcessJobInfo pj in _lstProcessJobs)
                {
                    if (pj.ControlJobName == cj.Name)
                        rmPj.Add(pj);
                }
                foreach (ProcessJobInfo pj in rmPj)
                {
                    _lstProcessJobs.Remove(pj);
                }
                _lstControlJobs.Remove(cj);
            }
            if(unMap.Count > 0)
            {
                UpdateParallelMode();
            }
        }
        /// <summary>
        /// Returns the first finished job not yet reported, marks it reported, and gives module,
        /// wafer size, lot name, wafer count, and start and end times as long-time strings,
        /// separated by semicolons. One job is reported per call. A cycle restart does not clear
        /// BeenPosted, so in cycle mode a job is reported only on its first finish.
        /// </summary>
        public bool CheckJobJustDone(out string sJobName)
        {
            foreach (ControlJobInfo cj in _lstControlJobs)
            {
                if (cj.State == EnumControlJobState.FINISHED)
                {
                    if (!cj.BeenPosted)
                    {
                        sJobName = string.Format("{0};{1};{2};{3};{4:T};{5:T}", cj.Module, cj.JobWaferSize, cj.LotName, cj.LotWafers.Count, cj.StartTime, cj.EndTime);
                        cj.BeenPosted = true;
                        return true;
                    }
                }
            }

            sJobName = "NULL";
            return false;
        }

        /// <summary>
        /// Only PROCESSING and PAUSING count as running, so with only WAIT_RUN or FINISHED jobs, or
        /// none at all, this returns true.
        /// </summary>
        public bool CheckAllJobDone()
        {
            foreach (ControlJobInfo cj in _lstControlJobs)
            {
                if(cj.State == EnumControlJobState.PROCESSING || cj.State == EnumControlJobState.PAUSING)
                    return false;
            }
            return true;
        }
        /// <summary>
        /// For each PROCESSING control job, looks at its process jobs in name-list order and stops
        /// at the first one in WAIT_PROCESS, activating it only if its chambers are free. So one
        /// control job's process jobs start strictly in order, one at a time. Outside parallel mode
        /// only the first PROCESSING control job is looked at.
        /// </summary>
        private void StartNewJob()
        {
            ControlJobInfo cjStarted = null;
            // Chambers named by running or paused process jobs count as taken;
            // CheckSequencePmReady then accepts a step only if it names a module that is not a
            // chamber or an installed chamber not in this list.
            List<ModuleName> pmInUsed = GetPmUsedInRunningPj();

            foreach (ControlJobInfo cj in _lstControlJobs)
            {
                if (cj.State != EnumControlJobState.PROCESSING) continue;

                cjStarted = cj;
                foreach (string pjName in cjStarted.ProcessJobNameList)
                {
                    ProcessJobInfo pjInfo = _lstProcessJobs.Find(x => x.Name == pjName);
                    if (pjInfo == null)
                    {
                        LOG.Error("Not find pj named " + pjName + " in " + cjStarted.Name);
                        continue;
                    }
                    if (pjInfo.State == EnumProcessJobState.WAIT_PROCESS)
                    {
                        string reason;
                        List<ModuleName> pmUsedInPj;
                        if (CheckSequencePmReady(pjInfo.Sequence, pmInUsed, out pmUsedInPj, out reason))
                        {
                            this.ActiveProcessJob(pjInfo);

                            // Chambers of the process job just started are added to the taken
                            // list, so in parallel mode a second control job in the same pass
                            // cannot claim them.
                            foreach (ModuleName module in pmUsedInPj)
                            {
                                if (!pmInUsed.Contains(module))
                                    pmInUsed.Add(module);
                            }
                        }
                        break;
                    }
                }
                if (!_isRunningInParallelMode)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Binds every wafer of the process job to it and sets each back to step 0;
        /// CheckWaferNeedProcess and the queue helpers read that binding, so wafers become
        /// candidates for pickup only from here on. It also records the job start against the
        /// carrier of the job's port, marks the process job PROCESSING and starts the pre-job
        /// clean. Always returns true.
        /// </summary>
        private bool ActiveProcessJob(ProcessJobInfo pj)
        {
            foreach (Tuple<ModuleName, int> slot in pj.SlotWafers)
            {
                WaferInfo wafer = WaferManager.Instance.GetWafer(slot.Item1, slot.Item2);
                wafer.ProcessJob = pj;
                wafer.NextSequenceStep = 0;
                WaferDataRecorder.SetPjInfo(wafer.InnerId.ToString(), pj.InnerId.ToString());
            }
            ControlJobInfo cj = _lstControlJobs.Find(x => x.Name == pj.ControlJobName);
            CarrierInfo carrier = CarrierManager.Instance.GetCarrier(cj.Module);
            JobDataRecorder.StartPJ(pj.InnerId.ToString(), carrier.InnerId.ToString(), cj.InnerId.ToString(), pj.Name, cj.Module, cj.Module, pj.SlotWafers.Count);
            pj.SetState(EnumProcessJobState.PROCESSING);

            PreJobClean(cj);
            return true;
        }
        #endregion

        #region ~~~~~~~~~~~~~~~~~Monitor Transfer Module Block~~~~~~~~~~~~~~~~~~~
        /// <summary>
        /// Chamber processing and transfer preparation run before the aligner and cooling steps and
        /// the cassette interlock, and the robot moves come last, so each robot decision sees
        /// module states already updated in this pass.
        /// </summary>
        public Result MonitorModuleTasks()
        {
            MonitorPMTask();
            MonitorAlignerTask();
            MonitorCoolingTask();
            MonitorInterlockTask();
            MonitorEfemRobotTask();
            return Result.DONE;
        }

        /// <summary>
        /// Any job in PROCESSING, PAUSING or WAIT_RUN whose port no longer reports its cassette
        /// placed raises an alarm and sends ERROR to RouteManager. The check runs on every pass, so
        /// the alarm is raised again for as long as the cassette stays missing.
        /// </summary>
        private void MonitorInterlockTask()
        {
            foreach (ControlJobInfo jobInfo in _lstControlJobs)
            {
                if (jobInfo.State != EnumControlJobState.PROCESSING && jobInfo.State != EnumControlJobState.PAUSING && jobInfo.State != EnumControlJobState.WAIT_RUN)
                    continue;
                SchedulerModule module = GetModule(jobInfo.Module);
                var lp = (module as SchedulerLoadPort);
                if (!lp.CheckPlaced())
                {
                    EV.PostAlarmLog("System", "Cassette removed while job not finished.");
                    Singleton<RouteManager>.Instance.PostMsg<RouteManager.MSG>(RouteManager.MSG.ERROR);
                }
            }
        }
        #region ~~~~~~~~~~Aligner Cooling Task~~~~~~~~~~~~~~~~~~~~~~
        /// <summary>
        /// Runs only while the robot is available. It first completes any pending hand-off between
        /// an aligner and the robot, then starts an align on each available aligner whose wafer's
        /// next step names an aligner. The step counter advances only when Align accepts the
        /// command; the align time is the step's CoolingTime, or 0 when it is missing or
        /// unreadable.
        /// </summary>
        private void MonitorAlignerTask()
        {
            if (!_efemRobot.IsAvailable)
                return;
            foreach (SchedulerAligner aligner in _lstAligners)
            {
                if (aligner.IsWaitTransfer(ModuleName.Robot))
                {
                    aligner.PostTransfer(ModuleName.Robot);
                }
            }

            foreach (SchedulerAligner aligner in _lstAligners)
            {
                if (!aligner.IsAvailable || WaferManager.Instance.CheckNoWafer(aligner.Module, 0))
                    continue;
                if (CheckWaferNextStepIsAlign(aligner.Module, 0))
                {
                    var wafer = WaferManager.Instance.GetWafers(aligner.Module)[0];
                    ProcessJobInfo pj = wafer.ProcessJob;
                    float time;
                    GetWaferSequenceAlignTime(aligner.Module, 0,out time);
                    if (aligner.Align(time))
                    {
                        wafer.NextSequenceStep += 1;
                    }
                }
            }
        }
        /// <summary>
        /// Same pattern as the aligner task. The step's CoolingTime is raised to CoolingLimit when
        /// lower and then truncated to an integer: with a limit of 1, "0.5" becomes 1 and "2.7"
        /// becomes 2.
        /// </summary>
        private void MonitorCoolingTask()
        {
            if (!_efemRobot.IsAvailable)
                return;
            foreach (SchedulerAligner cooling in _lstCoolings)
            {
                if (cooling.IsWaitTransfer(ModuleName.Robot))
                {
                    cooling.PostTransfer(ModuleName.Robot);
                }
            }

            foreach (SchedulerAligner cooling in _lstCoolings)
            {
                if (!cooling.IsAvailable || WaferManager.Instance.CheckNoWafer(cooling.Module, 0))
                    continue;
                if (CheckWaferNextStepIsCooling(cooling.Module, 0))
                {
                    var wafer = WaferManager.Instance.GetWafers(cooling.Module)[0];
                    ProcessJobInfo pj = wafer.ProcessJob;
                    float time;
                    GetWaferSequenceAlignTime(cooling.Module, 0, out time);
                    if (time < CoolingLimit)
                    {
                        time = CoolingLimit;
                    }
                    if (cooling.Cooling((int)time))
                    {
                        wafer.NextSequenceStep += 1;
                    }
                }
            }
        }
        #endregion
        #region ~~~~~~~~~~~EFEM Robot Task~~~~~~~~~~~~~~~~~~~~~~~~~~
        /// <summary>
        /// Completes pending chamber and load port hand-offs, counts a Robot sequence step as done
        /// when a wafer first lands on a blade, then tries load port, chamber, cooling and go-to
        /// moves in that order. Each later stage runs only while the robot is still available, so
        /// once one stage issues a move the rest wait for a later pass.
        /// </summary>
        private void MonitorEfemRobotTask()
        {
            if (!_efemRobot.IsAvailable)
                return;
            foreach (SchedulerPM pm in _lstPms)
            {
                if (pm.IsWaitTransfer(ModuleName.Robot))
                {
                    pm.PostTransfer(ModuleName.Robot);
                }
            }

            // When a wafer first shows up on a blade and its next step names the Robot module,
            // that step is finished simply by being on the blade.
            if (_efemRobot.FirstDetectWaferArrive(0))
                if (_efemRobot.CheckWaferNextStepIsThisModule(ModuleName.Robot, 0))
                    GetModule(_efemRobot.Module).GetWaferInfo(0).NextSequenceStep++;

            if (_efemRobot.FirstDetectWaferArrive(1))
                if (_efemRobot.CheckWaferNextStepIsThisModule(ModuleName.Robot, 1))
                    GetModule(_efemRobot.Module).GetWaferInfo(1).NextSequenceStep++;

            foreach (SchedulerLoadPort lp in _lstLps)
            {
                // Pick and place hand-offs are completed one after the other for the same port in
                // one pass; after a place, the wafer end is reported for the slot just filled.
                if (lp.IsWaitTransfer(ModuleName.Robot, EnumTransferType.Pick))
                {
                    lp.PostTransfer(ModuleName.Robot);
                }
                if (lp.IsWaitTransfer(ModuleName.Robot, EnumTransferType.Place))
                {
                    lp.PostTransfer(ModuleName.Robot);
                    // Reports wafer end for the slot just placed. A wafer of an aborted job has
                    // no process job and reports none.
                    var pj = WaferManager.Instance.GetWafer(lp.Module, lp.InTransferSlot).ProcessJob;
                    if (pj != null)
                    {
                        ControlJobInfo cj = _lstControlJobs.Find(x => x.Name == pj.ControlJobName);
                        _faCallback.JobWaferEnd(cj, pj, lp.Module.ToString(), lp.InTransferSlot);
                    }
                }
            }

            MonitorEfemRobotLoadPortTask();
            if (!_efemRobot.IsAvailable)
                return;

            if (!_efemRobot.IsAvailable)
                return;
            MonitorEfemRobotPMTask();

            if (!_efemRobot.IsAvailable)
                return;
            MonitorEfemRobotCoolingTask();

            if (!_efemRobot.IsAvailable)
                return;
            MonitorEfemRobotGotoTask();
        }
        /// <summary>
        /// Serves only the head of the map queue. A port with a PROCESSING or PAUSING job gets a
        /// warning and its request is dropped. Otherwise the map starts once the port is available;
        /// until then the request stays at the head and requests behind it wait.
        /// </summary>
        private void MonitorEfemRobotMapTask()
        {
            if (!_efemRobot.IsAvailable)
                return;

            if (_mapTarget.Count > 0)
            {
                ModuleName module = _mapTarget[0];
                foreach (ControlJobInfo cj in _lstControlJobs)
                {
                    if (cj.Module != module.ToString()) continue;
                    if (cj.State == EnumControlJobState.PROCESSING || cj.State == EnumControlJobState.PAUSING)
                    {
                        EV.PostWarningLog("System", string.Format("{0} is running, can not map again", module));
                        _mapTarget.Remove(module);
                        return;
                    }
                }
                SchedulerLoadPort lp = GetModule(module.ToString()) as SchedulerLoadPort;
                if (lp != null && lp.IsAvailable)
                {
                    _efemRobot.Map(module);
                    _mapTarget.Remove(module);
                }
            }
        }
        /// <summary>
        /// Three phases, each ending the method when it issues a move: swap a processed wafer out
        /// of a chamber for one waiting on the robot, place a robot wafer into a free chamber, then
        /// pick a processed wafer out of a chamber.
        /// </summary>
        private void MonitorEfemRobotPMTask()
        {
            if (!_efemRobot.IsAvailable)
                return;
            #region //swap transfer job
            // A swap needs both blades enabled and exactly one of them loaded. The empty blade
            // (armSrc) picks from the chamber, and the loaded blade (armDest) places its wafer
            // into the same chamber in the same motion.
            bool bSwapOutReady = _efemRobot.Blade1Enable && _efemRobot.Blade2Enable && (WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 0) ^ WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 1));
            if (bSwapOutReady)
            {
                Hand armSrc = WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 0) ? Hand.PRIMARY : Hand.SECONDARY;
                Hand armDest = armSrc == Hand.PRIMARY ? Hand.SECONDARY : Hand.PRIMARY;
                SchedulerPM swapPMOut = null;
                foreach (SchedulerPM pm in _lstPms)
                {
                    // A chamber qualifies when it is available, holds a wafer with no further step
                    // in this chamber, is ready for a pick by the empty blade, is the next process
                    // chamber of the wafer on the loaded blade, and the processed wafer has a free
                    // cooling station or blade to go to. Among qualifying chambers the wafer that
                    // arrived earliest is swapped first.
                    if (!pm.IsAvailable || !WaferManager.Instance.CheckHasWafer(pm.Module, 0) || CheckWaferNeedProcess(pm.Module, 0,pm.Module) || !pm.IsReadyForPick(ModuleName.Robot, 0, armSrc)) continue;
                    if (!CheckWaferNextProcessIn(ModuleName.Robot, (int)armDest, pm.Module)) continue;
                    if (!CheckVacuumWaferHasAvailableTarget(pm.Module, 0))
                        continue;

                    if (swapPMOut == null || pm.WaferArriveTicks[0] < swapPMOut.WaferArriveTicks[0])
                    {
                        swapPMOut = pm;
                    }
                }
                if (swapPMOut != null && _efemRobot.CheckWaferNextStepIsThisModuleSlotInSwap(swapPMOut.Module, 0, (int)armSrc))
                {
                    if (CheckWaferCanPick(swapPMOut.Module, 0, armSrc))
                    {
                        if (WaferManager.Instance.CheckNoWafer(ModuleName.Robot, (int)armSrc))
                        {
                            if (_efemRobot.PickAndPlace(swapPMOut.Module, 0, 0, armSrc,armDest))
                            {
                                swapPMOut.WaitTransfer(ModuleName.Robot, EnumTransferType.Pick, 0);
                                return;
                            }
                        }
                    }
                }
            }
            #endregion
            #region //PM place wafer job
            if (!_efemRobot.IsAvailable)
                return;
            // A blade wafer is a place candidate while some remaining step still names a chamber.
            bool aSlotNeedProcess = WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 0) && CheckWaferNeedProcess(ModuleName.Robot, 0);
            bool bSlotNeedProcess = WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 1) && CheckWaferNeedProcess(ModuleName.Robot, 1);
            if (aSlotNeedProcess | bSlotNeedProcess)
            {
                List<Hand> armPlaceOrder = new List<Hand>();
                // With both blades loaded, the wafer from the lower origin slot of the same
                // process job goes first, and on a tie the one that arrived earlier goes first.
                // Primary from slot 5 and secondary from slot 3 give a priority of 3 - 5 = -2, so
                // the secondary is placed first.
                if (aSlotNeedProcess && bSlotNeedProcess)
                {
                    int ret = CompareWaferPriority(ModuleName.Robot, 0, ModuleName.Robot, 1);
                    if (ret < 0 || (ret == 0 && _efemRobot.WaferArriveTicks[1] < _efemRobot.WaferArriveTicks[0]))
                    {
                        armPlaceOrder.AddRange(new List<Hand>() { Hand.SECONDARY, Hand.PRIMARY });
                    }
                    else
                    {
                        armPlaceOrder.AddRange(new List<Hand>() { Hand.PRIMARY, Hand.SECONDARY });
                    }
                }
                else
                {
                    armPlaceOrder.Add(aSlotNeedProcess ? Hand.PRIMARY : Hand.SECONDARY);
                }

                foreach (Hand arm in armPlaceOrder)
                {
                    foreach (SchedulerPM pm in _lstPms)
                    {
                        if (!pm.IsAvailable || !WaferManager.Instance.CheckNoWafer(pm.Module, 0) || !CheckWaferNextProcessIn(ModuleName.Robot, (int)arm, pm.Module))
                            continue;
                        // While ports are tied to chambers and each port has at most one wafer
                        // outside its carrier, a wafer from station 1 may go only to LoadPort1's
                        // chamber and one from station 2 only to LoadPort2's chamber.
                        if (_isFixAlignerAndCooling && GetWaferCountOutofLP(ModuleName.LoadPort1) <= 1 && GetWaferCountOutofLP(ModuleName.LoadPort2) <= 1)
                        {
                            int originLp = WaferManager.Instance.GetWafer(ModuleName.Robot, (int)arm).OriginStation;
                            if (originLp == 1 && _mapLpPm[ModuleName.LoadPort1] != pm.Module)
                                continue;
                            if (originLp == 2 && _mapLpPm[ModuleName.LoadPort2] != pm.Module)
                                continue;
                        }

                        if (!pm.IsReadyForPlace(ModuleName.Robot, 0, arm))
                            continue;

                        if (_efemRobot.Place(pm.Module, 0, arm))
                        {
                            pm.WaitTransfer(ModuleName.Robot, EnumTransferType.Place, 0);
                            return;
                        }
                    }
                }
            }
            #endregion
            #region ~~~~~~~~~~~~~~~Cooling Stage~~~~~~~~~~~~~~~~~~
            if (!_efemRobot.IsAvailable)
                return;
            // A wafer in Cooling1 holds back a chamber pick unless both blades are enabled.
            // robotCount adds that Cooling1 wafer and each blade wafer whose next step is not PMA;
            // at two or more no chamber pick is made. For example, a loaded Cooling1 plus a blade
            // wafer headed for cooling gives 2 and blocks the pick.
            if (_cooling1.HasWafer(0))
            {
                if(!_efemRobot.Blade1Enable || !_efemRobot.Blade2Enable)
                    return;
            }
            int robotCount = 0;
            if (_cooling1.HasWafer(0))
                robotCount++;
            if (_efemRobot.HasWafer(0)&&!_efemRobot.CheckWaferNextStepModule(0, _pma.Module))
                robotCount++;
            if (_efemRobot.HasWafer(1)&&!_efemRobot.CheckWaferNextStepModule(1, _pma.Module))
                robotCount++;
            if (robotCount >=2)
                return;

            // A and B mark blades that are enabled and empty and so can take a wafer.
            bool A = _efemRobot.Blade1Enable && WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 0);
            bool B = _efemRobot.Blade2Enable && WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 1);

            if (A | B)
            {
                ModuleName arrivePM = ModuleName.NONE;
                int oldSlot = int.MaxValue;
                string oldPJName = string.Empty;
                int coolingCount = 0;

                foreach (SchedulerPM pm in _lstPms)
                {
                    if (!pm.IsAvailable || WaferManager.Instance.CheckNoWafer(pm.Module, 0) || CheckWaferNeedProcess(pm.Module, 0, pm.Module))
                        continue;
                    WaferInfo wafer = WaferManager.Instance.GetWafer(pm.Module, 0);
                    var vacuumHasTarget = CheckVacuumWaferHasAvailableTarget(pm.Module, 0);
                    if (!vacuumHasTarget)
                        continue;

                    // The first qualifying chamber is taken, then replaced by one whose wafer has
                    // a lower origin slot in the same process job, or whose process job has fewer
                    // wafers in the cooling stations. A chamber holding slot 4 of job P1 replaces
                    // one holding slot 9 of P1.
                    if (arrivePM == ModuleName.NONE || (oldSlot > wafer.OriginSlot && oldPJName == wafer.ProcessJob?.Name) || GetCoolingWaferCount(wafer.ProcessJob?.Name) < coolingCount)
                    {
                        oldSlot = wafer.OriginSlot;
                        arrivePM = pm.Module;
                        oldPJName = wafer.ProcessJob?.Name;
                        coolingCount = GetCoolingWaferCount(oldPJName);
                    }
                }

                if (arrivePM != ModuleName.NONE)
                {
                    SchedulerModule module = GetModule(arrivePM.ToString());
                    Hand sweepArm;
                    #region //decide place arm
                    // Prefers a free blade that CheckWaferNextStepIsThisModuleSlot accepts for
                    // this chamber slot, then a free blade that the check does not claim for the
                    // other blade; each choice also needs CheckWaferCanPick. If none fits, the
                    // pass ends with no pick.
                    if (A && _efemRobot.CheckWaferNextStepIsThisModuleSlot(arrivePM, 0, 0) && CheckWaferCanPick(arrivePM, 0, Hand.PRIMARY))
                    {
                        sweepArm = Hand.PRIMARY;
                    }
                    else if (B && _efemRobot.CheckWaferNextStepIsThisModuleSlot(arrivePM, 0, 1) && CheckWaferCanPick(arrivePM, 0, Hand.SECONDARY))
                    {
                        sweepArm = Hand.SECONDARY;
                    }
                    else if (A && !_efemRobot.CheckWaferNextStepIsThisModuleSlot(arrivePM, 0, 1) && CheckWaferCanPick(arrivePM, 0, Hand.PRIMARY))
                    {
                        sweepArm = Hand.PRIMARY;
                    }
                    else if (B && !_efemRobot.CheckWaferNextStepIsThisModuleSlot(arrivePM, 0, 0) && CheckWaferCanPick(arrivePM, 0, Hand.SECONDARY))
                    {
                        sweepArm = Hand.SECONDARY;
                    }
                    else
                    {
                        return;
                    }
                    #endregion
                    if (WaferManager.Instance.CheckNoWafer(ModuleName.Robot, (int)sweepArm))
                    {
                        if (module.IsReadyForPick(ModuleName.Robot, 0, sweepArm))
                        {
                            if (_efemRobot.Pick(module.Module, 0, sweepArm))
                            {
                                module.WaitTransfer(ModuleName.Robot, EnumTransferType.Pick, 0);
                            }
                        }
                    }
                }
            }
            #endregion
        }
        /// <summary>
        /// Same place logic as the place phase of MonitorEfemRobotPMTask: blade order by origin
        /// slot priority, the port-to-chamber restriction, and a place into the first chamber that
        /// is free and ready. Unlike that phase it does not first check that the robot is
        /// available.
        /// </summary>
        private void MonitorEfemRobotPMPlaceTask()
        {
            bool aSlotNeedProcess = WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 0) && CheckWaferNeedProcess(ModuleName.Robot, 0);
            bool bSlotNeedProcess = WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 1) && CheckWaferNeedProcess(ModuleName.Robot, 1);
            if (aSlotNeedProcess | bSlotNeedProcess)
            {
                List<Hand> armPlaceOrder = new List<Hand>();
                if (aSlotNeedProcess && bSlotNeedProcess)
                {
                    int ret = CompareWaferPriority(ModuleName.Robot, 0, ModuleName.Robot, 1);
                    if (ret < 0 || (ret == 0 && _efemRobot.WaferArriveTicks[1] < _efemRobot.WaferArriveTicks[0]))
                    {
                        armPlaceOrder.AddRange(new List<Hand>() { Hand.SECONDARY, Hand.PRIMARY });
                    }
                    else
                    {
                        armPlaceOrder.AddRange(new List<Hand>() { Hand.PRIMARY, Hand.SECONDARY });
                    }
                }
                else
                {
                    armPlaceOrder.Add(aSlotNeedProcess ? Hand.PRIMARY : Hand.SECONDARY);
                }

                foreach (Hand arm in armPlaceOrder)
                {
                    foreach (SchedulerPM pm in _lstPms)
                    {
                        if (!pm.IsAvailable || !WaferManager.Instance.CheckNoWafer(pm.Module, 0) || !CheckWaferNextProcessIn(ModuleName.Robot, (int)arm, pm.Module))
                            continue;
                        if (_isFixAlignerAndCooling && GetWaferCountOutofLP(ModuleName.LoadPort1) <= 1 && GetWaferCountOutofLP(ModuleName.LoadPort2) <= 1)
                        {
                            int originLp = WaferManager.Instance.GetWafer(ModuleName.Robot, (int)arm).OriginStation;
                            if (originLp == 1 && _mapLpPm[ModuleName.LoadPort1] != pm.Module)
                                continue;
                            if (originLp == 2 && _mapLpPm[ModuleName.LoadPort2] != pm.Module)
                                continue;
                        }

                        if (!pm.IsReadyForPlace(ModuleName.Robot, 0, arm))
                            continue;

                        if (_efemRobot.Place(pm.Module, 0, arm))
                        {
                            pm.WaitTransfer(ModuleName.Robot, EnumTransferType.Place, 0);
                            return;
                        }
                    }
                }
            }
        }
        private void MonitorEfemRobotPMPickTask()
        {
            if (!_efemRobot.IsAvailable)
                return;
            if (_cooling1.HasWafer(0))
            {
                if (!_efemRobot.Blade1Enable || !_efemRobot.Blade2Enable)
                    return;
            }
            // Same Cooling1 and two-wafer gates as the pick phase of MonitorEfemRobotPMTask,
            // checked before any chamber is looked at.
            int robotCount = 0;
            if (_cooling1.HasWafer(0))
                robotCount++;
            if (_efemRobot.HasWafer(0)&&!_efemRobot.CheckWaferNextStepModule(0, _pma.Module))
                robotCount++;
            if (_efemRobot.HasWafer(1)&&!_efemRobot.CheckWaferNextStepModule(1, _pma.Module))
                robotCount++;
            if (robotCount >= 2)
                return;

            bool A = _efemRobot.Blade1Enable && WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 0);
            bool B = _efemRobot.Blade2Enable && WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 1);

            if (A | B)
            {
                ModuleName arrivePM = ModuleName.NONE;
                int oldSlot = int.MaxValue;
                string oldPJName = string.Empty;
                int coolingCount = 0;

                foreach (SchedulerPM pm in _lstPms)
                {
                    if (!pm.IsAvailable || WaferManager.Instance.CheckNoWafer(pm.Module, 0) || CheckWaferNeedProcess(pm.Module, 0, pm.Module))
                        continue;
                    WaferInfo wafer = WaferManager.Instance.GetWafer(pm.Module, 0);
                    var vacuumHasTarget = false;
                    if (!vacuumHasTarget)
                        continue;

                    if (arrivePM == ModuleName.NONE || (oldSlot > wafer.OriginSlot && oldPJName == wafer.ProcessJob?.Name) || GetCoolingWaferCount(wafer.ProcessJob?.Name) < coolingCount)
                    {
                        oldSlot = wafer.OriginSlot;
                        arrivePM = pm.Module;
                        oldPJName = wafer.ProcessJob?.Name;
                        coolingCount = GetCoolingWaferCount(oldPJName);
                    }
                }

                if (arrivePM != ModuleName.NONE)
                {
                    SchedulerModule module = GetModule(arrivePM.ToString());
                    Hand sweepArm;

                    if (A && _efemRobot.CheckWaferNextStepIsThisModuleSlot(arrivePM, 0, 0))
                    {
                        sweepArm = Hand.PRIMARY;
                    }
                    else if (B && _efemRobot.CheckWaferNextStepIsThisModuleSlot(arrivePM, 0, 1))
                    {
                        sweepArm = Hand.SECONDARY;
                    }
                    else if (A && !_efemRobot.CheckWaferNextStepIsThisModuleSlot(arrivePM, 0, 1))
                    {
                        sweepArm = Hand.PRIMARY;
                    }
                    else if (B && !_efemRobot.CheckWaferNextStepIsThisModuleSlot(arrivePM, 0, 0))
                    {
                        sweepArm = Hand.SECONDARY;
                    }
                    else
                    {
                        return;
                    }
                    if (module.IsReadyForPick(ModuleName.Robot, 0, sweepArm))
                    {
                        if (_efemRobot.Pick(module.Module, 0, sweepArm))
                        {
                            module.WaitTransfer(ModuleName.Robot, EnumTransferType.Pick, 0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// First tries to take the next queued wafer from a carrier, combining it with returning a
        /// finished blade wafer when possible, then, if nothing moved, returns a finished wafer to
        /// its origin slot.
        /// </summary>
        private void MonitorEfemRobotLoadPortTask()
        {
            if (!_efemRobot.IsAvailable)
                return;

            // A blade wafer is returning when it needs neither a further chamber step nor a
            // cooling step next.
            bool aSlotReturn = WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 0) && !CheckWaferNeedProcess(ModuleName.Robot, 0) && !CheckWaferNeedCooling(ModuleName.Robot, 0);
            bool bSlotReturn = WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 1) && !CheckWaferNeedProcess(ModuleName.Robot, 1) && !CheckWaferNeedCooling(ModuleName.Robot, 1);
            bool A = _efemRobot.Blade1Enable && WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 0);
            bool B = _efemRobot.Blade2Enable && WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 1);

            if (GetWaferCountInJobQueue(ModuleName.NONE) > 0 && (A | B) && GetNextWaferInJobQueue(ModuleName.NONE) != null)
            {
                SlotItem queueSlot = GetNextWaferInJobQueue(ModuleName.NONE);
                bool pickAllowed = false;
                // The queued wafer leaves the carrier only when, for each of its steps, some
                // listed module is not a chamber or is a chamber already at the recipe
                // temperature, and its next step's module is free.
                if (queueSlot != null && CheckWaferPmTemperatureIsOk(queueSlot.Module, queueSlot.Slot))
                {
                    SchedulerLoadPort lp = (SchedulerLoadPort)GetModule(queueSlot.Module.ToString());
                    if (lp.CheckWaferNextStepModuleNoWafer(queueSlot.Slot, true))
                    {
                        // The pick blade is chosen by the same four-way preference used for
                        // chamber picks; pickAllowed stays false when no rule matches, and then no
                        // pick is made.
                        Hand armPick = Hand.PRIMARY;
                        if (A && _efemRobot.CheckWaferNextStepIsThisModuleSlot(queueSlot.Module, queueSlot.Slot, 0) && CheckWaferCanPick(queueSlot.Module, queueSlot.Slot, Hand.PRIMARY))
                        {
                            armPick = Hand.PRIMARY;
                            pickAllowed = true;
                        }
                        else if (B && _efemRobot.CheckWaferNextStepIsThisModuleSlot(queueSlot.Module, queueSlot.Slot, 1) && CheckWaferCanPick(queueSlot.Module, queueSlot.Slot, Hand.SECONDARY))
                        {
                            armPick = Hand.SECONDARY;
                            pickAllowed = true;
                        }
                        else if (A && !_efemRobot.CheckWaferNextStepIsThisModuleSlot(queueSlot.Module, queueSlot.Slot, 1) && CheckWaferCanPick(queueSlot.Module, queueSlot.Slot, Hand.PRIMARY))
                        {
                            armPick = Hand.PRIMARY;
                            pickAllowed = true;
                        }
                        else if (B && !_efemRobot.CheckWaferNextStepIsThisModuleSlot(queueSlot.Module, queueSlot.Slot, 0) && CheckWaferCanPick(queueSlot.Module, queueSlot.Slot, Hand.SECONDARY))
                        {
                            armPick = Hand.SECONDARY;
                            pickAllowed = true;
                        }
                        int slot = queueSlot.Slot;
                        if (lp.IsReadyForPick(ModuleName.Robot, slot, armPick) && pickAllowed)
                        {
                            // If the other blade holds a returning wafer, one PickAndPlace takes
                            // the new wafer and puts the returning one back in its origin slot.
                            // For example, the secondary picks slot 6 while the primary returns
                            // its wafer to slot 4.
                            if ((aSlotReturn && armPick == Hand.SECONDARY) || (bSlotReturn && armPick == Hand.PRIMARY))
                            {
                                Hand armPlace = aSlotReturn ? Hand.PRIMARY : Hand.SECONDARY;
                                SlotItem toSlot = GetWaferReturnLoadPort(_efemRobot.Module, (int)armPlace);
                                if (toSlot != null)
                                {
                                    if (ModuleHelper.IsLoadPort(toSlot.Module))
                                    {
                                        if (lp.IsReadyForPlace(ModuleName.Robot, toSlot.Slot, armPlace))
                                        {
                                            if (_efemRobot.PickAndPlace(queueSlot.Module, queueSlot.Slot, toSlot.Slot, armPick, armPlace))
                                            {
                                                lp.WaitTransfer(ModuleName.Robot, EnumTransferType.Place, toSlot.Slot);
                                                return;
                                            }
                                        }
                                    }
                                }
                            }

                            // A plain pick is refused while Cooling1 holds a wafer and a blade is
                            // disabled, when Cooling1 and the blades together hold two or more
                            // wafers, or when a blade is disabled and Cooling1 or PMA is occupied.
                            if (_cooling1.HasWafer(0) )
                            {
                                if (!_efemRobot.Blade1Enable || !_efemRobot.Blade2Enable)
                                    pickAllowed = false;
                            }
                            int robotCount = 0;
                            if (_cooling1.HasWafer(0))//latency
                                robotCount++;
                            if (_efemRobot.HasWafer(0))
                                robotCount++;
                            if (_efemRobot.HasWafer(1))
                                robotCount++;
                            if (robotCount>=2)
                            {
                                pickAllowed = false;
                            }
                            if (!_efemRobot.Blade1Enable || !_efemRobot.Blade2Enable)
                                if (_cooling1.HasWafer(0) || _pma.HasWafer(0))
                                {
                                    pickAllowed = false;
                                }

                            if (pickAllowed && WaferManager.Instance.CheckNoWafer(ModuleName.Robot, (int)armPick))
                            {
                                if (_efemRobot.Pick(queueSlot.Module, queueSlot.Slot, armPick))
                                {
                                    lp.WaitTransfer(ModuleName.Robot, EnumTransferType.Pick, queueSlot.Slot);
                                    return;
                                }
                            }
                        }
                    }
                }
            }

            if (!_efemRobot.IsAvailable)
                return;

            if (aSlotReturn | bSlotReturn)
            {
                // With both blades returning, the wafer from the lower origin slot goes home
                // first: secondary from slot 2 and primary from slot 7 means the secondary is
                // placed.
                Hand armPlace = aSlotReturn ? Hand.PRIMARY : Hand.SECONDARY;
                if (aSlotReturn & bSlotReturn)              //Both slot go return LP, one to the next queue LP, another return to destination
                {
                    if (WaferManager.Instance.GetWafer(ModuleName.Robot, 1).OriginSlot < WaferManager.Instance.GetWafer(ModuleName.Robot, 0).OriginSlot)
                    {
                        armPlace = Hand.SECONDARY;
                    }
                }
                SlotItem toSlot = GetWaferReturnLoadPort(_efemRobot.Module, (int)armPlace);
                if (toSlot != null)
                {
                    if (ModuleHelper.IsLoadPort(toSlot.Module))
                    {
                        SchedulerLoadPort lp = (SchedulerLoadPort)GetModule(toSlot.Module.ToString());
                        if (lp.IsReadyForPlace(ModuleName.Robot, toSlot.Slot, armPlace))
                        {
                            if (_efemRobot.Place(toSlot.Module, toSlot.Slot, armPlace))
                            {
                                lp.WaitTransfer(ModuleName.Robot, EnumTransferType.Place, toSlot.Slot);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same logic as the return phase of MonitorEfemRobotLoadPortTask: with both blades
        /// returning, the lower origin slot is placed first, into its origin slot.
        /// </summary>
        private void MonitorEfemRobotLoadPortPlaceTask()
        {
            if (!_efemRobot.IsAvailable)
                return;

            bool aSlotReturn = WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 0) && !CheckWaferNeedProcess(ModuleName.Robot, 0) && !CheckWaferNeedCooling(ModuleName.Robot, 0);
            bool bSlotReturn = WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 1) && !CheckWaferNeedProcess(ModuleName.Robot, 1) && !CheckWaferNeedCooling(ModuleName.Robot, 1);
            if (aSlotReturn | bSlotReturn)
            {
                Hand armPlace = aSlotReturn ? Hand.PRIMARY : Hand.SECONDARY;
                if (aSlotReturn & bSlotReturn)              //Both slot go return LP, one to the next queue LP, another return to destination
                {
                    if (WaferManager.Instance.GetWafer(ModuleName.Robot, 1).OriginSlot < WaferManager.Instance.GetWafer(ModuleName.Robot, 0).OriginSlot)
                    {
                        armPlace = Hand.SECONDARY;
                    }
                }
                SlotItem toSlot = GetWaferReturnLoadPort(_efemRobot.Module, (int)armPlace);
                if (toSlot != null)
                {
                    if (ModuleHelper.IsLoadPort(toSlot.Module))
                    {
                        SchedulerLoadPort lp = (SchedulerLoadPort)GetModule(toSlot.Module.ToString());
                        if (lp.IsReadyForPlace(ModuleName.Robot, toSlot.Slot, armPlace))
                        {
                            if (_efemRobot.Place(toSlot.Module, toSlot.Slot, armPlace))
                            {
                                lp.WaitTransfer(ModuleName.Robot, EnumTransferType.Place, toSlot.Slot);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A stricter carrier pick. It is refused when Cooling1 is loaded with a blade disabled, or
        /// when Cooling1 and the blades together hold two or more wafers.
        /// </summary>
        private void MonitorEfemRobotLoadPortPickTask()
        {
            if (!_efemRobot.IsAvailable)
                return;
            if(_cooling1.HasWafer(0))
            {
                if (!_efemRobot.Blade1Enable || !_efemRobot.Blade2Enable)
                    return;
            }
            int robotCount = 0;
            if (_cooling1.HasWafer(0))//latency
                robotCount++;
            if (_efemRobot.HasWafer(0))
                robotCount++;
            if (_efemRobot.HasWafer(1))
                robotCount++;
            if (robotCount >= 2)
            {
                return;
            }

            // At most six wafers may be outside the carriers at once, counted over robot blades,
            // aligners, cooling stations and online chambers. A pick also needs both blades free,
            // or one blade free with both aligners empty.
            int MaxQueueWafer = 6;
            bool bA = _efemRobot.Blade1Enable && WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 0);
            bool bB = _efemRobot.Blade2Enable && WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 1);
            bool isAlignerEmpty = true;
            foreach (SchedulerAligner a in _lstAligners)
            {
                if (WaferManager.Instance.CheckHasWafer(a.Module, 0))
                {
                    isAlignerEmpty = false;
                    break;
                }
            }

            bool bArm = bA & bB;
            if (GetWaferCountOutofLP(ModuleName.NONE) < MaxQueueWafer && GetWaferCountInJobQueue(ModuleName.NONE) > 0 && (bArm || (isAlignerEmpty && (bA | bB))))        //LPs have unprocess wafer                
            {
                SlotItem newSlot = GetNextWaferInJobQueue(ModuleName.NONE);   
                if(newSlot!=null && CheckWaferPmTemperatureIsOk(newSlot.Module, newSlot.Slot))//PM temperature is not ok, LP not map
                {
                    SchedulerLoadPort lp = (SchedulerLoadPort)GetModule(newSlot.Module.ToString());
                    // If the queued wafer's next module is occupied, the method waits rather than
                    // picking a later wafer.
                    if(!lp.CheckWaferNextStepModuleNoWafer(newSlot.Slot, true))
                    {
                        return;               //waitting place pm anyway,if have
                    }
                    Hand armPick;
                    if (bA && _efemRobot.CheckWaferNextStepIsThisModuleSlot(newSlot.Module, newSlot.Slot, 0))
                    {
                        armPick = Hand.PRIMARY;
                    }
                    else if (bB && _efemRobot.CheckWaferNextStepIsThisModuleSlot(newSlot.Module, newSlot.Slot, 1))
                    {
                        armPick = Hand.SECONDARY;
                    }
                    else if (bA && !_efemRobot.CheckWaferNextStepIsThisModuleSlot(newSlot.Module, newSlot.Slot, 1))
                    {
                        armPick = Hand.PRIMARY;
                    }
                    else if (bB && !_efemRobot.CheckWaferNextStepIsThisModuleSlot(newSlot.Module, newSlot.Slot, 0))
                    {
                        armPick = Hand.SECONDARY;
                    }
                    else
                    {
                        return;
                    }
                    SlotItem nextSlot = GetNextNextWaferInJobQueue(ModuleName.NONE, newSlot.Slot);
                    int slot = newSlot.Slot;

                    // When both blades are free and the next two queued wafers sit in adjacent
                    // slots of the same port, and both first steps name the Robot with a
                    // SlotSelection value of "0,1" or "1,0", both are taken in one SWAP pick if a
                    // next-step module is free. Slots 4 and 5 give slot 4 with Hand.SWAP for the
                    // readiness check.
                    if (nextSlot != null && bArm && Math.Abs(nextSlot.Slot -newSlot.Slot) == 1 && newSlot.Module == nextSlot.Module)
                    { 
                        WaferInfo wafer = WaferManager.Instance.GetWafer(newSlot.Module, newSlot.Slot);
                        WaferInfo wafer2 = WaferManager.Instance.GetWafer(nextSlot.Module, nextSlot.Slot);
                        if(wafer!=null && wafer.ProcessJob !=null&& wafer.ProcessJob.Sequence!=null && wafer.ProcessJob.Sequence.Steps!=null&&wafer.ProcessJob.Sequence.Steps.Count>0 && wafer.ProcessJob.Sequence.Steps[0].StepModules!=null && wafer.ProcessJob.Sequence.Steps[0].StepModules.Contains(ModuleName.Robot) && wafer.ProcessJob.Sequence.Steps[0].StepParameter !=null)
                            if (wafer.ProcessJob.Sequence.Steps[0].StepParameter.ContainsValue("0,1")||wafer.ProcessJob.Sequence.Steps[0].StepParameter.ContainsValue("1,0"))
                                if (wafer2 != null && wafer2.ProcessJob != null && wafer2.ProcessJob.Sequence != null && wafer2.ProcessJob.Sequence.Steps != null && wafer2.ProcessJob.Sequence.Steps.Count > 0 && wafer2.ProcessJob.Sequence.Steps[0].StepModules != null && wafer2.ProcessJob.Sequence.Steps[0].StepModules.Contains(ModuleName.Robot) && wafer2.ProcessJob.Sequence.Steps[0].StepParameter != null && (wafer2.ProcessJob.Sequence.Steps[0].StepParameter.ContainsValue("0,1") || wafer2.ProcessJob.Sequence.Steps[0].StepParameter.ContainsValue("1,0")))
                { 
                            bool availableRun = false;
                            foreach(var item in wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepModules)
                            {
                                if (WaferManager.Instance.CheckNoWafer(item, 0))
                                    availableRun = true;
                            }
                            foreach(var item in wafer2.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepModules)
                            {
                                if (WaferManager.Instance.CheckNoWafer(item, 0))
                                    availableRun = true;
                            }
                            if(availableRun)
                            {
                                slot = newSlot.Slot < nextSlot.Slot ? newSlot.Slot : nextSlot.Slot;
                                armPick = Hand.SWAP;
                            }
                        }
                    }

                    if (lp.IsReadyForPick(ModuleName.Robot, slot, armPick))
                    {
                        if (_efemRobot.Pick(newSlot.Module, newSlot.Slot, armPick))
                        {
                            lp.WaitTransfer(ModuleName.Robot, EnumTransferType.Pick, newSlot.Slot);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Places a blade wafer needing alignment on an empty available aligner, then picks an
        /// aligned wafer off an aligner when it has somewhere to go.
        /// </summary>
        private void MonitorEfemRobotAlignerTask()
        {
            if (!_efemRobot.IsAvailable)
                return;

            bool aSlotNeedAlign = WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 0) && CheckWaferNeedAlign(ModuleName.Robot, 0);
            bool bSlotNeedAlign = WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 1) && CheckWaferNeedAlign(ModuleName.Robot, 1);

            if (aSlotNeedAlign | bSlotNeedAlign)
            {
                foreach (SchedulerAligner aligner in _lstAligners)
                {
                    if (!aligner.IsAvailable || !WaferManager.Instance.CheckNoWafer(aligner.Module,0))    //device down or have a lot wafer, yield alignment
                        continue;

                    // Blade order for the place uses the same origin slot priority as chamber
                    // places, and in fixed mode a wafer may go only to its port's mapped aligner.
                    List<Hand> armPlaceOrder = new List<Hand>();
                    if (aSlotNeedAlign && bSlotNeedAlign)
                    {
                        int ret = CompareWaferPriority(ModuleName.Robot, 0, ModuleName.Robot, 1);
                        if (ret < 0 || (ret == 0 && _efemRobot.WaferArriveTicks[1] < _efemRobot.WaferArriveTicks[0]))
                        {
                            armPlaceOrder.AddRange(new List<Hand>() { Hand.SECONDARY, Hand.PRIMARY });
                        }
                        else
                        {
                            armPlaceOrder.AddRange(new List<Hand>() { Hand.PRIMARY, Hand.SECONDARY });
                        }
                    }
                    else
                    {
                        armPlaceOrder.Add(aSlotNeedAlign ? Hand.PRIMARY : Hand.SECONDARY);
                    }
                    foreach (var arm in armPlaceOrder)
                    {
                        if (_isFixAlignerAndCooling && GetWaferCountOutofLP(ModuleName.LoadPort1) <= 1 && GetWaferCountOutofLP(ModuleName.LoadPort2) <= 1)
                        {
                            int originLp = WaferManager.Instance.GetWafer(ModuleName.Robot, (int)arm).OriginStation;
                            if (originLp == 1 && _mapLpAligner[ModuleName.LoadPort1] != aligner.Module)
                                continue;
                            if (originLp == 2 && _mapLpAligner[ModuleName.LoadPort2] != aligner.Module)
                                continue;
                        }

                        if (!aligner.CheckWaferNextStepIsThisModule(ModuleName.Robot, (int)arm) || !aligner.IsReadyForPlace(ModuleName.Robot, 0, arm))
                            continue;

                        if (_efemRobot.Place(aligner.Module, 0, arm))
                        {
                            aligner.WaitTransfer(ModuleName.Robot, EnumTransferType.Place, 0);
                            return;
                        }
                    }
                }
            }

            if (!_efemRobot.IsAvailable)
                return;

            bool A = _efemRobot.Blade1Enable && WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 0);
            bool B = _efemRobot.Blade2Enable && WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 1);

            if (A | B)
            {
                ModuleName arrivePM = ModuleName.NONE;
                int oldSlot = int.MaxValue;
                string oldPJName = string.Empty;
                int coolingCount = 0;

                foreach (SchedulerAligner aligner in _lstAligners)
                {
                    if (!aligner.IsAvailable || WaferManager.Instance.CheckNoWafer(aligner.Module, 0) || CheckWaferNeedAlign(aligner.Module, 0))
                        continue;
                    WaferInfo wafer = WaferManager.Instance.GetWafer(aligner.Module, 0);

                    // An aligned wafer qualifies when it needs no more chamber steps, when an
                    // empty available chamber is its next process chamber, or when both blades are
                    // free.
                    var bufferHasTarget = CheckBufferWaferHasAvailableTarget(aligner.Module, 0) || (A && B);
                    if (!bufferHasTarget)
                        continue;

                    if (arrivePM == ModuleName.NONE || (oldSlot > wafer.OriginSlot && oldPJName == wafer.ProcessJob?.Name) || GetCoolingWaferCount(wafer.ProcessJob?.Name) < coolingCount)
                    {
                        oldSlot = wafer.OriginSlot;
                        arrivePM = aligner.Module;
                        oldPJName = wafer.ProcessJob?.Name;
                        coolingCount = GetCoolingWaferCount(oldPJName);
                    }
                }

                if (arrivePM != ModuleName.NONE)
                {
                    SchedulerModule module = GetModule(arrivePM.ToString());
                    // The aligned wafer is picked only if the module for its next step is free.
                    if (!module.CheckWaferNextStepModuleNoWafer(0, true))
                    {
                        return;
                    }

                    Hand sweepArm;
                    if (A && _efemRobot.CheckWaferNextStepIsThisModuleSlot(arrivePM, 0, 0))
                    {
                        sweepArm = Hand.PRIMARY;
                    }
                    else if (B && _efemRobot.CheckWaferNextStepIsThisModuleSlot(arrivePM, 0, 1))
                    {
                        sweepArm = Hand.SECONDARY;
                    }
                    else if (A && !_efemRobot.CheckWaferNextStepIsThisModuleSlot(arrivePM, 0, 1))
                    {
                        sweepArm = Hand.PRIMARY;
                    }
                    else if (B && !_efemRobot.CheckWaferNextStepIsThisModuleSlot(arrivePM, 0, 0))
                    {
                        sweepArm = Hand.SECONDARY;
                    }
                    else
                    {
                        return;
                    }

                    if (!CheckWaferNeedProcess(ModuleName.Robot, (int)sweepArm))
                    {
                        if (module.IsReadyForPick(ModuleName.Robot, 0, sweepArm))
                        {
                            if (_efemRobot.Pick(module.Module, 0, sweepArm))
                            {
                                module.WaitTransfer(ModuleName.Robot, EnumTransferType.Pick, 0);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Places a blade wafer needing alignment on the first empty available aligner that takes
        /// it, trying the primary blade when it needs alignment and otherwise the secondary.
        /// </summary>
        private void MonitorEfemRobotAlignerPlaceTask()
        {
            if (!_efemRobot.IsAvailable)
                return;

            bool aSlotNeedAlign = WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 0) && CheckWaferNeedAlign(ModuleName.Robot, 0);
            bool bSlotNeedAlign = WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 1) && CheckWaferNeedAlign(ModuleName.Robot, 1);

            if (aSlotNeedAlign | bSlotNeedAlign)
            {
                foreach (SchedulerAligner aligner in _lstAligners)
                {
                    if (!aligner.IsAvailable || !WaferManager.Instance.CheckNoWafer(aligner.Module,0))    //device down or have a lot wafer, yield alignment
                        continue;

                    Hand arm = aSlotNeedAlign ? Hand.PRIMARY : Hand.SECONDARY;
                    if (!aligner.CheckWaferNextStepIsThisModule(ModuleName.Robot, (int)arm) || !aligner.IsReadyForPlace(ModuleName.Robot, 0, arm))
                        continue;

                    if (_efemRobot.Place(aligner.Module, 0, arm))
                    {
                        aligner.WaitTransfer(ModuleName.Robot, EnumTransferType.Place, 0);
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// Same selection as the pick half of MonitorEfemRobotAlignerTask, but the free-next-module
        /// check applies only when a chamber wafer and the aligner wafer are both claimed for the
        /// same blade.
        /// </summary>
        private void MonitorEfemRobotAlignerPickTask()
        {
            if (!_efemRobot.IsAvailable)
                return;

            bool A = _efemRobot.Blade1Enable && WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 0);
            bool B = _efemRobot.Blade2Enable && WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 1);

            if (A | B)
            {
                ModuleName arrivePM = ModuleName.NONE;
                int oldSlot = int.MaxValue;
                string oldPJName = string.Empty;
                int coolingCount = 0;

                foreach (SchedulerAligner pm in _lstAligners)
                {
                    if (!pm.IsAvailable || WaferManager.Instance.CheckNoWafer(pm.Module, 0) || CheckWaferNeedAlign(pm.Module, 0))
                        continue;
                    WaferInfo wafer = WaferManager.Instance.GetWafer(pm.Module, 0);

                    var vacuumHasTarget = CheckBufferWaferHasAvailableTarget(pm.Module, 0) || (A && B);
                    if (!vacuumHasTarget)
                        continue;

                    if (arrivePM == ModuleName.NONE || (oldSlot > wafer.OriginSlot && oldPJName == wafer.ProcessJob?.Name) || GetCoolingWaferCount(wafer.ProcessJob?.Name) < coolingCount)
                    {
                        oldSlot = wafer.OriginSlot;
                        arrivePM = pm.Module;
                        oldPJName = wafer.ProcessJob?.Name;
                        coolingCount = GetCoolingWaferCount(oldPJName);
                    }
                }

                if (arrivePM != ModuleName.NONE)
                {
                    SchedulerModule module = GetModule(arrivePM.ToString());
                    if((_pma.HasWafer(0) && _efemRobot.CheckWaferNextStepIsThisModuleSlot(_pma.Module, 0, 0) && _efemRobot.CheckWaferNextStepIsThisModuleSlot(module.Module, 0, 0))
                        || (_pma.HasWafer(0) && _efemRobot.CheckWaferNextStepIsThisModuleSlot(_pma.Module, 0, 1) && _efemRobot.CheckWaferNextStepIsThisModuleSlot(module.Module, 0, 1))
                        || (_pmb.HasWafer(0) && _efemRobot.CheckWaferNextStepIsThisModuleSlot(_pmb.Module, 0, 0) && _efemRobot.CheckWaferNextStepIsThisModuleSlot(module.Module, 0, 0))
                        || (_pmb.HasWafer(0) && _efemRobot.CheckWaferNextStepIsThisModuleSlot(_pmb.Module, 0, 1) && _efemRobot.CheckWaferNextStepIsThisModuleSlot(module.Module, 0, 1))
                        )
                    {
                        if(!module.CheckWaferNextStepModuleNoWafer(0, true))
                        {
                            return;
                        }
                    }

                    Hand sweepArm;
                    if (A && _efemRobot.CheckWaferNextStepIsThisModuleSlot(arrivePM, 0, 0))
                    {
                        sweepArm = Hand.PRIMARY;
                    }
                    else if (B && _efemRobot.CheckWaferNextStepIsThisModuleSlot(arrivePM, 0, 1))
                    {
                        sweepArm = Hand.SECONDARY;
                    }
                    else if (A && !_efemRobot.CheckWaferNextStepIsThisModuleSlot(arrivePM, 0, 1))
                    {
                        sweepArm = Hand.PRIMARY;
                    }
                    else if (B && !_efemRobot.CheckWaferNextStepIsThisModuleSlot(arrivePM, 0, 0))
                    {
                        sweepArm = Hand.SECONDARY;
                    }
                    else
                    {
                        return;
                    }

                    if (!CheckWaferNeedProcess(ModuleName.Robot, (int)sweepArm))
                    {
                        if (module.IsReadyForPick(ModuleName.Robot, 0, sweepArm))
                        {
                            if (_efemRobot.Pick(module.Module, 0, sweepArm))
                            {
                                module.WaitTransfer(ModuleName.Robot, EnumTransferType.Pick, 0);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Also waits for the robot's lift to finish. Phases as in the chamber task: swap a cooled
        /// wafer out for one that needs cooling, place a blade wafer into a free cooling station,
        /// then pick a cooled wafer.
        /// </summary>
        private void MonitorEfemRobotCoolingTask()
        {
            if (!_efemRobot.IsAvailable || !_efemRobot.LiftDone)
                return;
            #region //swap transfer job
            bool bSwapOutReady = _efemRobot.Blade1Enable && _efemRobot.Blade2Enable && (WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 0) ^ WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 1));
            if (bSwapOutReady)
            {
                Hand armSrc = WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 0) ? Hand.PRIMARY : Hand.SECONDARY;
                Hand armDest = armSrc == Hand.PRIMARY ? Hand.SECONDARY : Hand.PRIMARY;
                SchedulerAligner swapPMOut = null;
                foreach (SchedulerAligner pm in _lstCoolings)
                {
                    // A cooling station qualifies for a swap when its wafer is ready for a pick by
                    // the empty blade and has a target, and the wafer on the loaded blade needs
                    // cooling next. The earliest arrival wins.
                    if (!pm.IsAvailable || !WaferManager.Instance.CheckHasWafer(pm.Module, 0) || !pm.IsReadyForPick(ModuleName.Robot, 0, armSrc) || !CheckWaferHasAvailableTarget(pm.Module, 0)) continue;
                    if (!CheckWaferNeedCooling(ModuleName.Robot, (int)armDest)) continue;

                    if (swapPMOut == null || pm.WaferArriveTicks[0] < swapPMOut.WaferArriveTicks[0])
                    {
                        swapPMOut = pm;
                    }
                }
                if (swapPMOut != null && _efemRobot.CheckWaferNextStepIsThisModuleSlotInSwap(swapPMOut.Module, 0, (int)armSrc))
                {
                    if (CheckWaferCanPick(swapPMOut.Module, 0, armSrc))
                    {
                        if (WaferManager.Instance.CheckNoWafer(ModuleName.Robot, (int)armSrc))
                        {
                            if (_efemRobot.PickAndPlace(swapPMOut.Module, 0, 0, armSrc, armDest))
                            {
                                swapPMOut.WaitTransfer(ModuleName.Robot, EnumTransferType.Pick, 0);
                                return;
                            }
                        }
                    }
                }
            }
            #endregion
            if (!_efemRobot.IsAvailable)
                return;
            bool aSlotNeedCooling = WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 0) && CheckWaferNeedCooling(ModuleName.Robot, 0);
            bool bSlotNeedCooling = WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 1) && CheckWaferNeedCooling(ModuleName.Robot, 1);

            if (aSlotNeedCooling | bSlotNeedCooling)
            {
                foreach (SchedulerAligner cooling in _lstCoolings)
                {
                    if (!cooling.IsAvailable || !WaferManager.Instance.CheckNoWafer(cooling.Module,0)) 
                        continue;

                    // The primary blade is tried when its wafer needs cooling, otherwise the
                    // secondary; a second wafer needing cooling waits for a later pass.
                    Hand arm = aSlotNeedCooling ? Hand.PRIMARY : Hand.SECONDARY;
                    if (!cooling.CheckWaferNextStepIsThisModule(ModuleName.Robot, (int)arm) || !cooling.IsReadyForPlace(ModuleName.Robot, 0, arm))
                        continue;

                    if (_efemRobot.Place(cooling.Module, 0, arm))
                    {
                        cooling.WaitTransfer(ModuleName.Robot, EnumTransferType.Place, 0);
                        return;
                    }
                }
            }
            #region ~~~~~~~~~~~~~~~Cooling Stage~~~~~~~~~~~~~~~~~
            if (!_efemRobot.IsAvailable)
                return;
            // robotCount adds blade wafers not headed for Cooling1 and a wafer in PMA. A PMA wafer
            // with a disabled blade stops the pick outright.
            int robotCount = 0;
            if (_efemRobot.HasWafer(0) && !_efemRobot.CheckWaferNextStepModule(0, _cooling1.Module))
                robotCount++;
            if (_efemRobot.HasWafer(1) && !_efemRobot.CheckWaferNextStepModule(1, _cooling1.Module))
                robotCount++;
            if (_pma.HasWafer(0))
            {
                robotCount++;
                if(!_efemRobot.Blade1Enable || !_efemRobot.Blade2Enable)
                    return;
            }

            bool A = _efemRobot.Blade1Enable && WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 0);
            bool B = _efemRobot.Blade2Enable && WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 1);

            if (A | B)
            {
                ModuleName arrivePM = ModuleName.NONE;
                int oldSlot = int.MaxValue;
                string oldPJName = string.Empty;
                int coolingCount = 0;

                foreach (SchedulerAligner pm in _lstCoolings)
                {
                    if (!pm.IsAvailable || WaferManager.Instance.CheckNoWafer(pm.Module, 0) || CheckWaferNeedCooling(pm.Module, 0))
                        continue;
                    // With two or more wafers already counted, only a wafer that has finished its
                    // whole sequence may leave cooling, since it goes straight home.
                    if (robotCount >= 2 && !CheckWaferSequenceDone(pm.Module, 0))
                        continue;
                    WaferInfo wafer = WaferManager.Instance.GetWafer(pm.Module, 0);
                    var vacuumHasTarget = CheckWaferHasAvailableTarget(pm.Module, 0);
                    if (!vacuumHasTarget)
                        continue;

                    // Ties are broken as in the chamber pick, except that the job with fewer
                    // wafers in the chambers is preferred.
                    if (arrivePM == ModuleName.NONE || (oldSlot > wafer.OriginSlot && oldPJName == wafer.ProcessJob?.Name) || GetProcessingWaferCount(wafer.ProcessJob?.Name) < coolingCount)
                    {
                        oldSlot = wafer.OriginSlot;
                        arrivePM = pm.Module;
                        oldPJName = wafer.ProcessJob?.Name;
                        coolingCount = GetProcessingWaferCount(oldPJName);
                    }
                }

                if (arrivePM != ModuleName.NONE)
                {
                    SchedulerModule module = GetModule(arrivePM.ToString());
                    Hand sweepArm;
                    #region //decide place arm 
                    if (A && _efemRobot.CheckWaferNextStepIsThisModuleSlot(arrivePM, 0, 0) && CheckWaferCanPick(arrivePM, 0, Hand.PRIMARY))
                    {
                        sweepArm = Hand.PRIMARY;
                    }
                    else if (B && _efemRobot.CheckWaferNextStepIsThisModuleSlot(arrivePM, 0, 1) && CheckWaferCanPick(arrivePM, 0, Hand.SECONDARY))
                    {
                        sweepArm = Hand.SECONDARY;
                    }
                    else if (A && !_efemRobot.CheckWaferNextStepIsThisModuleSlot(arrivePM, 0, 1) && CheckWaferCanPick(arrivePM, 0, Hand.PRIMARY))
                    {
                        sweepArm = Hand.PRIMARY;
                    }
                    else if (B && !_efemRobot.CheckWaferNextStepIsThisModuleSlot(arrivePM, 0, 0) && CheckWaferCanPick(arrivePM, 0, Hand.SECONDARY))
                    {
                        sweepArm = Hand.SECONDARY;
                    }
                    else
                    {
                        return;
                    }
                    #endregion
                    if (WaferManager.Instance.CheckNoWafer(ModuleName.Robot, (int)sweepArm))
                    {
                        if (module.IsReadyForPick(ModuleName.Robot, 0, sweepArm))
                        {
                            if (_efemRobot.Pick(module.Module, 0, sweepArm))
                            {
                                module.WaitTransfer(ModuleName.Robot, EnumTransferType.Pick, 0);
                            }
                        }
                    }
                }
            }
            #endregion
        }
        /// <summary>
        /// Places a blade wafer needing cooling into the first empty available cooling station
        /// whose next-step check accepts it, trying the primary blade when it needs cooling and
        /// otherwise the secondary.
        /// </summary>
        private void MonitorEfemRobotCoolingPlaceTask()
        {
            if (!_efemRobot.IsAvailable)
                return;

            bool aSlotNeedCooling = WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 0) && CheckWaferNeedCooling(ModuleName.Robot, 0);
            bool bSlotNeedCooling = WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 1) && CheckWaferNeedCooling(ModuleName.Robot, 1);

            if (aSlotNeedCooling | bSlotNeedCooling)
            {
                foreach (SchedulerAligner cooling in _lstCoolings)
                {
                    if (!cooling.IsAvailable || !WaferManager.Instance.CheckNoWafer(cooling.Module,0)) 
                        continue;

                    Hand arm = aSlotNeedCooling ? Hand.PRIMARY : Hand.SECONDARY;
                    if (!cooling.CheckWaferNextStepIsThisModule(ModuleName.Robot, (int)arm) || !cooling.IsReadyForPlace(ModuleName.Robot, 0, arm))
                        continue;

                    if (_efemRobot.Place(cooling.Module, 0, arm))
                    {
                        cooling.WaitTransfer(ModuleName.Robot, EnumTransferType.Place, 0);
                        return;
                    }
                }
            }
        }
        private void MonitorEfemRobotCoolingPickTask()
        {
            if (!_efemRobot.IsAvailable)
                return;
            // Same PMA and blade wafer count as the pick phase of MonitorEfemRobotCoolingTask; two
            // or more ends the pass.
            int robotCount = 0;
            if (_efemRobot.HasWafer(0) && !_efemRobot.CheckWaferNextStepModule(0, _cooling1.Module))
                robotCount++;
            if (_efemRobot.HasWafer(1) && !_efemRobot.CheckWaferNextStepModule(1, _cooling1.Module))
                robotCount++;
            if (_pma.HasWafer(0))
                robotCount++;
            if (robotCount >= 2)
                return;

            bool A = _efemRobot.Blade1Enable && WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 0);
            bool B = _efemRobot.Blade2Enable && WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 1);

            if (A | B)
            {
                ModuleName arrivePM = ModuleName.NONE;
                int oldSlot = int.MaxValue;
                string oldPJName = string.Empty;
                int coolingCount = 0;

                foreach (SchedulerAligner pm in _lstCoolings)
                {
                    if (!pm.IsAvailable || WaferManager.Instance.CheckNoWafer(pm.Module, 0) || CheckWaferNeedCooling(pm.Module, 0))
                        continue;
                    WaferInfo wafer = WaferManager.Instance.GetWafer(pm.Module, 0);
                    var vacuumHasTarget = false;
                    if (!vacuumHasTarget)
                        continue;

                    if (arrivePM == ModuleName.NONE || (oldSlot > wafer.OriginSlot && oldPJName == wafer.ProcessJob?.Name) || GetProcessingWaferCount(wafer.ProcessJob?.Name) < coolingCount)
                    {
                        oldSlot = wafer.OriginSlot;
                        arrivePM = pm.Module;
                        oldPJName = wafer.ProcessJob?.Name;
                        coolingCount = GetProcessingWaferCount(oldPJName);
                    }
                }

                if (arrivePM != ModuleName.NONE)
                {
                    SchedulerModule module = GetModule(arrivePM.ToString());
                    Hand sweepArm;

                    if (A && _efemRobot.CheckWaferNextStepIsThisModuleSlot(arrivePM, 0, 0))
                    {
                        sweepArm = Hand.PRIMARY;
                    }
                    else if (B && _efemRobot.CheckWaferNextStepIsThisModuleSlot(arrivePM, 0, 1))
                    {
                        sweepArm = Hand.SECONDARY;
                    }
                    else if (A && !_efemRobot.CheckWaferNextStepIsThisModuleSlot(arrivePM, 0, 1))
                    {
                        sweepArm = Hand.PRIMARY;
                    }
                    else if (B && !_efemRobot.CheckWaferNextStepIsThisModuleSlot(arrivePM, 0, 0))
                    {
                        sweepArm = Hand.SECONDARY;
                    }
                    else
                    {
                        return;
                    }
                    if (module.IsReadyForPick(ModuleName.Robot, 0, sweepArm))
                    {
                        if (_efemRobot.Pick(module.Module, 0, sweepArm))
                        {
                            module.WaitTransfer(ModuleName.Robot, EnumTransferType.Pick, 0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// When the robot has nothing else to do, it is sent to the chamber whose wafer came from
        /// the lowest slot of the first loaded chamber's station. With PMA holding slot 7 and PMB
        /// holding slot 3 from the same port it goes to PMB; if PMB's wafer came from the other
        /// station it stays with PMA. No command is sent if that chamber was already the robot's
        /// previous target.
        /// </summary>
        private void MonitorEfemRobotGotoTask()
        {
            if (!_efemRobot.IsAvailable)
                return;

            SchedulerPM pmArriveFirst = null;
            int lastSlot = int.MaxValue;
            int lpIndex = -1;
            foreach (SchedulerPM pm in _lstPms)
            {
                WaferInfo wafer = WaferManager.Instance.GetWafer(pm.Module, 0);
                if (wafer.IsEmpty)
                    continue;

                if (pmArriveFirst == null)
                {
                    pmArriveFirst = pm;
                    lpIndex = wafer.OriginStation;
                    lastSlot = wafer.OriginSlot;
                    continue;
                }

                if (wafer.OriginSlot < lastSlot && lpIndex == wafer.OriginStation)
                {
                    lastSlot = wafer.OriginSlot;
                    pmArriveFirst = pm;
                }
            }
            if (pmArriveFirst != null)
            {
                if (_efemRobot.PreviousTarget == pmArriveFirst.Module)
                    return;

                if (_efemRobot.Goto(pmArriveFirst.Module, 0))
                {
                    return;
                }
            }
        }
        #endregion
        #region ~~~~~~~~~~~~~PM & LP Task~~~~~~~~~~~~~~~~~~~~~~~~
        /// <summary>
        /// For each available chamber: process a wafer that still needs this chamber, prepare a
        /// processed wafer for pickup, or, when empty, preheat for the next queued wafer and
        /// prepare to receive a wafer from a blade or an aligner. The three flags let only one
        /// chamber per pass prepare for each source: blades, Aligner1 and Aligner2.
        /// </summary>
        private void MonitorPMTask()
        {
            bool bJustTransferIn = false;
            bool bJustTransferOut = false;
            bool bJustHasWaferDown = false;
            foreach (SchedulerPM pm in _lstPms)
            {
                if (!pm.IsAvailable)
                {
                    continue;
                }
                if (WaferManager.Instance.CheckHasWafer(pm.Module, 0))
                {
                    if (CheckWaferNeedProcess(pm.Module, 0,pm.Module))
                    {
                        WaferInfo wafer = WaferManager.Instance.GetWafer(pm.Module, 0);
                        // The recipe is the current step's PMARecipe or PMBRecipe entry. The step
                        // advances only when the slit door reports down and Process accepts the
                        // wafer.
                        object recipename = pm.Module == ModuleName.PMA ? wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepParameter["PMARecipe"] : wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepParameter["PMBRecipe"];

                        if (pm.CheckSlitDoorDown() && pm.Process((string)recipename,false,true,wafer))
                        {
                            WaferManager.Instance.GetWafer(pm.Module, 0).NextSequenceStep += 1;
                        }
                    }
                    else
                    {
                        // A processed wafer makes the chamber prepare for a pick by the primary
                        // blade, unless it is already ready.
                        if(!pm.IsReadyForPick(ModuleName.Robot,0,Hand.PRIMARY))
                        {
                            pm.PrepareTransfer(ModuleName.Robot, EnumTransferType.Pick, 0);
                        }
                    }
                }
                else 
                {
                    // Preheating is planned only when both blades and both aligners are empty. In
                    // fixed mode the queue is limited to the port mapped to this chamber. If that
                    // next wafer's recipe temperature is not reached outside ATM mode, the chamber
                    // preheats and the transfer preparation below is skipped for this pass.
                    if (WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 0) && WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 1) && WaferManager.Instance.CheckNoWafer(ModuleName.Aligner1, 0) && WaferManager.Instance.CheckNoWafer(ModuleName.Aligner2, 0))
                    {
                        ModuleName lpNeedCheck = ModuleName.NONE;
                        if (_isFixAlignerAndCooling)
                        {
                            foreach (var item in _mapLpPm)
                            {
                                if (item.Value == pm.Module)
                                    lpNeedCheck = item.Key;
                            }

                        }
                        SlotItem newSlot = GetNextWaferInJobQueue(lpNeedCheck);
                        if (newSlot != null && CheckWaferNeedProcess(newSlot.Module, newSlot.Slot, pm.Module))
                        {
                            float temperature;
                            if (GetWaferTemperatureSetInRecipe(newSlot.Module, newSlot.Slot, pm.Module, out temperature))
                            {
                                if (!pm.IsTemperatureReady(temperature) && !SC.GetValue<bool>("System.IsATMMode"))
                                {
                                    pm.Preheating(temperature);
                                    continue;
                                }
                            }
                        }
                    }
                    if (!pm.IsAvailable)
                    {
                        continue;
                    }
                    // A primary-blade wafer whose next process chamber is this one makes the
                    // chamber prepare for a primary place at that wafer's recipe temperature and
                    // size, unless the armOkForOther scan finds a reason to hold off.
                    if (!bJustTransferIn && CheckWaferNeedProcess(ModuleName.Robot, 0, pm.Module) && CheckWaferNextProcessIn(ModuleName.Robot, 0, pm.Module))
                    {
                        bJustTransferIn = true;
                        float preheatTemperature;
                        GetWaferTemperatureSetInRecipe(ModuleName.Robot, 0, pm.Module, out preheatTemperature);

                        bool armOkForOther = false;
                        foreach (SchedulerPM otherpm in _lstPms)
                        {
                            if ((otherpm.IsPrepareTransfer(ModuleName.Robot, EnumTransferType.Place, 0) || !_efemRobot.IsAvailable) || (otherpm.IsAvailable && WaferManager.Instance.CheckNoWafer(pm.Module, 0) && pm.IsReadyForPlace(ModuleName.Robot, 0, Hand.PRIMARY)))
                                armOkForOther = true;
                        }
                        if (!armOkForOther)
                        {
                            // not prepare, push it from module to robot
                            if (!pm.IsReadyForPlace(ModuleName.Robot, 0, Hand.PRIMARY) || !pm.IsTemperatureReady(preheatTemperature))
                            {
                                pm.PrepareTransfer(ModuleName.Robot, EnumTransferType.Place, 0, preheatTemperature, Hand.PRIMARY, WaferManager.Instance.GetWafer(ModuleName.Robot, 0).Size);
                            }
                        }
                    }
                    if (!pm.IsAvailable)
                    {
                        continue;
                    }
                    // Same preparation for a wafer on the secondary blade; bJustTransferIn is
                    // shared, so one blade wafer per pass triggers a preparation.
                    if (!bJustTransferIn && CheckWaferNeedProcess(ModuleName.Robot, 1, pm.Module) && CheckWaferNextProcessIn(ModuleName.Robot, 1, pm.Module))
                    {
                        bJustTransferIn = true;
                        float preheatTemperature;
                        GetWaferTemperatureSetInRecipe(ModuleName.Robot, 1, pm.Module, out preheatTemperature);

                        bool armOkForOther = false;
                        foreach (SchedulerPM otherpm in _lstPms)
                        {
                            if ((otherpm.IsPrepareTransfer(ModuleName.Robot, EnumTransferType.Place, 0) || !_efemRobot.IsAvailable) || (otherpm.IsAvailable && WaferManager.Instance.CheckNoWafer(pm.Module, 0) && pm.IsReadyForPlace(ModuleName.Robot, 0, Hand.SECONDARY)))
                                armOkForOther = true;
                        }
                        if (!armOkForOther)
                        {
                            // not prepare, push it from module to robot
                            if (!pm.IsReadyForPlace(ModuleName.Robot, 0, Hand.SECONDARY) || !pm.IsTemperatureReady(preheatTemperature))
                            {
                                pm.PrepareTransfer(ModuleName.Robot, EnumTransferType.Place, 0, preheatTemperature, Hand.SECONDARY, WaferManager.Instance.GetWafer(ModuleName.Robot, 1).Size);
                            }
                        }
                    }
                    if (!pm.IsAvailable)
                    {
                        continue;
                    }
                    // In parallel mode chambers do not prepare for wafers still on the aligners.
                    if (_isRunningInParallelMode)
                    {
                    
                        continue;
                    }
                    if (!bJustTransferOut && CheckWaferNeedProcess(ModuleName.Aligner1, 0, pm.Module))
                    {
                        bJustTransferOut = true;
                        float preheatTemperature;
                        GetWaferTemperatureSetInRecipe(ModuleName.Aligner1, 0, pm.Module, out preheatTemperature);
                        bool armOkForOther = false;
                        foreach (SchedulerPM otherpm in _lstPms)
                        {
                            if ((otherpm.IsPrepareTransfer(ModuleName.Robot, EnumTransferType.Place, 0) || !_efemRobot.IsAvailable) || (otherpm.IsAvailable && WaferManager.Instance.CheckNoWafer(pm.Module, 0) && pm.IsReadyForPlace(ModuleName.Robot, 0, Hand.PRIMARY)))
                                armOkForOther = true;
                        }
                        if (!armOkForOther)
                        {
                            // not prepare, push it from module to robot
                            if (!pm.IsReadyForPlace(ModuleName.Robot, 0, Hand.PRIMARY) || !pm.IsTemperatureReady(preheatTemperature))
                            {
                                pm.PrepareTransfer(ModuleName.Robot, EnumTransferType.Place, 0, preheatTemperature, Hand.PRIMARY, WaferManager.Instance.GetWafer(ModuleName.Aligner1, 0).Size);
                            }
                        }
                    }
                    if (!pm.IsAvailable)
                    {
                        continue;
                    }
                    if (!bJustHasWaferDown && CheckWaferNeedProcess(ModuleName.Aligner2, 0, pm.Module))
                    {
                        bJustHasWaferDown = true;
                        float preheatTemperature;
                        GetWaferTemperatureSetInRecipe(ModuleName.Aligner2, 0, pm.Module, out preheatTemperature);
                        bool armOkForOther = false;
                        foreach (SchedulerPM otherpm in _lstPms)
                        {
                            if ((otherpm.IsPrepareTransfer(ModuleName.Robot, EnumTransferType.Place, 0) || !_efemRobot.IsAvailable) || (otherpm.IsAvailable && WaferManager.Instance.CheckNoWafer(pm.Module, 0) && pm.IsReadyForPlace(ModuleName.Robot, 0, Hand.PRIMARY)))
                                armOkForOther = true;
                        }
                        if (!armOkForOther)
                        {
                            // not prepare, push it from module to robot
                            if (!pm.IsReadyForPlace(ModuleName.Robot, 0, Hand.PRIMARY) || !pm.IsTemperatureReady(preheatTemperature))
                            {
                                pm.PrepareTransfer(ModuleName.Robot, EnumTransferType.Place, 0, preheatTemperature, Hand.PRIMARY, WaferManager.Instance.GetWafer(ModuleName.Aligner2, 0).Size);
                            }
                        }
                    }
                    if (!pm.IsAvailable)
                    {
                        continue;
                    }
                }
            }
        }

        #endregion
        #endregion

        #region ~~~~~~~~~~~~~~~~~~~~Check & Query Block~~~~~~~~~~~~~~~~~~~~~~~~~
        /// <summary>
        /// A step passes if it lists a module that is not a chamber or an installed chamber not in
        /// pmOccupied. The reason gives the first failing step, such as "Step 2 no valid PM,
        /// PMA|PMB". Scanning goes on after a failure to collect every chamber listed before the
        /// first module that is not a chamber in each step.
        /// </summary>
        private bool CheckSequencePmReady(SequenceInfo seq, List<ModuleName> pmOccupied, out List<ModuleName> pmUsed, out string reason)
        {
            pmUsed = new List<ModuleName>();
            reason = "";
            bool pmIsReady = true;
            for (int i = 0; i < seq.Steps.Count; i++)
            {
                SequenceStepInfo stepInfo = seq.Steps[i];
                bool hasReadyModule = false;
                foreach (ModuleName module in stepInfo.StepModules)
                {
                    if (!ModuleHelper.IsPm(module))
                    {
                        hasReadyModule = true;
                        break;
                    }
                    PM pm = DEVICE.GetDevice<PM>(module.ToString());
                    if (pm.IsInstalled && (pmOccupied == null || !pmOccupied.Contains(module)))
                    {
                        hasReadyModule = true;
                    }
                    if (!pmUsed.Contains(module))
                        pmUsed.Add(module);
                }
                if (pmIsReady && !hasReadyModule)
                {
                    reason = string.Format("Step {0} no valid PM, ", i + 1) + string.Join("|", stepInfo.StepModules);
                    pmIsReady = false;
                }
            }
            return pmIsReady;
        }

        private bool CheckSequenceOrderOk(SequenceInfo seq, out string reason)
        {
            reason = "";
            bool foundPm = false;
            bool foundAlignerAfterPm = false;
            for (int i = 0; i < seq.Steps.Count; i++)
            {
                SequenceStepInfo stepInfo = seq.Steps[i];
                foreach (ModuleName module in stepInfo.StepModules)
                {
                    if (ModuleHelper.IsPm(module))
                    {
                        foundPm = true;
                    }
                    if (ModuleHelper.IsAligner(module) & foundPm)
                    {
                        foundAlignerAfterPm = true;
                    }
                }
            }
            if (!foundPm)
            {
                reason = "not found PM in the sequence file;";
            }
            if (foundAlignerAfterPm)
            {
                reason = reason + "Aligner after PM not support";
            }
            return true;
        }

        /// <summary>
        /// Returns false with an empty reason if any listed slot is empty. Each wafer size, without
        /// its WS prefix, must be in every named chamber's SupportedWaferSize list: with "4,6", a
        /// WS6 wafer passes and a WS8 wafer fails on the first such step.
        /// </summary>
        public bool CheckPMWaferSizeSupported(ProcessJobInfo pj, out string reason)
        {
            reason = "";
            foreach (Tuple<ModuleName, int> slot in pj.SlotWafers)
            {
                WaferInfo wafer = WaferManager.Instance.GetWafer(slot.Item1, slot.Item2);
                if (wafer.IsEmpty)
                    return false;
                for (int i = 0; i < pj.Sequence.Steps.Count; i++)
                {
                    foreach (ModuleName module in pj.Sequence.Steps[i].StepModules)
                    {
                        if (ModuleHelper.IsPm(module))
                        {
                            string supportedSize = SC.GetStringValue(string.Format("{0}.SupportedWaferSize", module));
                            if (!supportedSize.Split(',').Contains(wafer.Size.ToString().Replace("WS", "")))
                            {
                                reason = string.Format("sequence step {0} , {1} not support WaferSize : {2}", i + 1, module, wafer.Size);
                                return false;
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Counts wafers still needing a chamber step across PROCESSING and PAUSED process jobs.
        /// </summary>
        protected int GetUnprocessedWaferCount()
        {
            int count = 0;
            foreach (ProcessJobInfo pj in _lstProcessJobs)
            {
                if (pj.State == EnumProcessJobState.PROCESSING || pj.State == EnumProcessJobState.PAUSED)
                    count += GetUnprocessedWaferCount(pj);
            }
            return count;
        }

        protected int GetUnprocessedWaferCount(ProcessJobInfo pj)
        {
            int count = 0;
            for (int i = 0; i < pj.SlotWafers.Count; i++)
            {
                WaferInfo wafer = WaferManager.Instance.GetWafer(pj.SlotWafers[i].Item1, pj.SlotWafers[i].Item2);
                if (wafer.IsEmpty)
                    continue;
                if (CheckWaferNeedProcess(pj.SlotWafers[i].Item1, pj.SlotWafers[i].Item2))
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Slot positions are the carrier slots, so true means every wafer of the job is back in
        /// its carrier; with checkAllProcessed each must also need no further chamber step. One
        /// empty slot returns false.
        /// </summary>
        protected bool CheckAllWaferReturned(ProcessJobInfo pj, bool checkAllProcessed)
        {
            for (int i = 0; i < pj.SlotWafers.Count; i++)
            {
                WaferInfo wafer = WaferManager.Instance.GetWafer(pj.SlotWafers[i].Item1, pj.SlotWafers[i].Item2);
                if (wafer.IsEmpty)
                    return false;
                if (checkAllProcessed && CheckWaferNeedProcess(pj.SlotWafers[i].Item1, pj.SlotWafers[i].Item2))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// True only when the slot holds a bound wafer whose current step lists Aligner1 or
        /// Aligner2.
        /// </summary>
        private bool CheckWaferNextStepIsAlign(ModuleName module, int slot)
        {
            if (!WaferManager.Instance.CheckHasWafer(module, slot))
                return false;
            WaferInfo wafer = WaferManager.Instance.GetWafer(module, slot);
            if (wafer.ProcessJob == null || wafer.ProcessJob.Sequence == null)
                return false;
            if (wafer.NextSequenceStep >= wafer.ProcessJob.Sequence.Steps.Count)
                return false;
            if (wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepModules.Contains(ModuleName.Aligner1) || wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepModules.Contains(ModuleName.Aligner2))
                return true;
            return false;
        }

        /// <summary>
        /// True only when the slot holds a bound wafer whose current step lists Cooling1 or
        /// Cooling2.
        /// </summary>
        private bool CheckWaferNextStepIsCooling(ModuleName module, int slot)
        {
            if (!WaferManager.Instance.CheckHasWafer(module, slot))
                return false;
            WaferInfo wafer = WaferManager.Instance.GetWafer(module, slot);
            if (wafer.ProcessJob == null || wafer.ProcessJob.Sequence == null)
                return false;
            if (wafer.NextSequenceStep >= wafer.ProcessJob.Sequence.Steps.Count)
                return false;
            if (wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepModules.Contains(ModuleName.Cooling1) || wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepModules.Contains(ModuleName.Cooling2))
                return true;
            return false;
        }

        /// <summary>
        /// Takes the temperature from the first step naming the chamber, reading the float stored
        /// by SetSequenceTemperatureInfo. When no step names it, logs an error with a 1-based slot
        /// number and returns 0. The wafer must be bound to a process job.
        /// </summary>
        private bool GetWaferTemperatureSetInRecipe(ModuleName waferModule, int waferSlot, ModuleName pmModule, out float temp)
        {
            WaferInfo wafer = WaferManager.Instance.GetWafer(waferModule, waferSlot);
            SequenceInfo seq = wafer.ProcessJob.Sequence;
            for (int i = 0; i < seq.Steps.Count; i++)
            {
                SequenceStepInfo stepInfo = seq.Steps[i];
                foreach (ModuleName module in stepInfo.StepModules)
                {
                    if (module == pmModule)
                    {
                        temp = (float)seq.Steps[i].StepParameter[module == ModuleName.PMA ? "PMATemp" : "PMBTemp"];
                        return true;
                    }
                }
            }
            temp = 0;
            LOG.Error(string.Format("Can not find wafer {0} {1} temperature set in recipe", waferModule, waferSlot + 1));
            return false;
        }

        /// <summary>
        /// Always true in ATM mode. Otherwise every step needs a module that is not a chamber or a
        /// chamber already at its recipe temperature; a step naming only PMA with PMA still heating
        /// returns false.
        /// </summary>
        private bool CheckWaferPmTemperatureIsOk(ModuleName waferModule, int waferSlot)
        {
            WaferInfo wafer = WaferManager.Instance.GetWafer(waferModule, waferSlot);
            if (wafer.IsEmpty || wafer.ProcessJob == null || wafer.ProcessJob.Sequence == null)
                return false;
            if (SC.GetValue<bool>("System.IsATMMode"))
                return true;
            SequenceInfo seq = wafer.ProcessJob.Sequence;
            for (int i = 0; i < seq.Steps.Count; i++)
            {
                SequenceStepInfo stepInfo = seq.Steps[i];
                bool hasReadyModule = false;
                foreach (ModuleName module in stepInfo.StepModules)
                {
                    if (ModuleHelper.IsPm(module))
                    {
                        float temp = (float)seq.Steps[i].StepParameter[module == ModuleName.PMA ? "PMATemp" : "PMBTemp"];
                        if ((GetModule(module.ToString()) as SchedulerPM).IsTemperatureReady(temp))
                        {
                            hasReadyModule = true;
                            break;
                        }
                    }
                    else
                    {
                        hasReadyModule = true;
                    }
                }
                if (!hasReadyModule)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Same test as CheckWaferNextStepIsAlign, but an empty slot is detected through the wafer
        /// record instead of CheckHasWafer.
        /// </summary>
        private bool CheckWaferNeedAlign(ModuleName waferModule, int waferSlot)
        {
            WaferInfo wafer = WaferManager.Instance.GetWafer(waferModule, waferSlot);
            if (wafer.IsEmpty)
                return false;
            if (wafer.ProcessJob == null || wafer.ProcessJob.Sequence == null)
                return false;
            if (wafer.NextSequenceStep >= wafer.ProcessJob.Sequence.Steps.Count)
                return false;
            if (!wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepModules.Contains(ModuleName.Aligner1) && !wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepModules.Contains(ModuleName.Aligner2))
                return false;
            return true;
        }

        private bool CheckWaferNeedCooling(ModuleName waferModule, int waferSlot)
        {
            WaferInfo wafer = WaferManager.Instance.GetWafer(waferModule, waferSlot);
            if (wafer.IsEmpty)
                return false;
            if (wafer.ProcessJob == null || wafer.ProcessJob.Sequence == null)
                return false;
            if (wafer.NextSequenceStep >= wafer.ProcessJob.Sequence.Steps.Count)
                return false;
            if (!wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepModules.Contains(ModuleName.Cooling1) && !wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepModules.Contains(ModuleName.Cooling2))
                return false;
            return true;
        }

        /// <summary>
        /// True when the current step lists the chamber; in fixed mode the wafer's origin station,
        /// cast to a module name, must also be mapped to that chamber.
        /// </summary>
        private bool CheckWaferNextProcessIn(ModuleName waferModule, int waferSlot, ModuleName chamber)
        {
            WaferInfo wafer = WaferManager.Instance.GetWafer(waferModule, waferSlot);
            if (wafer.IsEmpty || wafer.ProcessJob == null || wafer.ProcessJob.Sequence == null || wafer.ProcessJob.Sequence.Steps == null
                || wafer.ProcessJob.Sequence.Steps.Count <= wafer.NextSequenceStep || wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep] == null
                || wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepModules == null)
                return false;
            if (_isFixAlignerAndCooling && _mapLpPm[(ModuleName)wafer.OriginStation] != chamber)
                return false;
            return wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepModules.Contains(chamber);
        }

        /// <summary>
        /// Finds the first remaining step naming PMA or PMB and requires one of its chambers to be
        /// available, or online and not running a pre-job process. With no processIn that answers
        /// the question. With processIn, a mapped mismatch in fixed mode returns false, and
        /// otherwise later chamber steps are scanned until one names processIn.
        /// </summary>
        public bool CheckWaferNeedProcessAndPMAvailable(ModuleName waferModule, int waferSlot, ModuleName processIn = ModuleName.NONE)
        {
            WaferInfo wafer = WaferManager.Instance.GetWafer(waferModule, waferSlot);
            if (wafer.IsEmpty)
                return false;
            if (wafer.ProcessJob == null || wafer.ProcessJob.Sequence == null)
                return false;
            if (wafer.NextSequenceStep >= wafer.ProcessJob.Sequence.Steps.Count)
                return false;
            for (int i = wafer.NextSequenceStep; i < wafer.ProcessJob.Sequence.Steps.Count; i++)
            {
                if (wafer.ProcessJob.Sequence.Steps[i].StepModules.Contains(ModuleName.PMA) || wafer.ProcessJob.Sequence.Steps[i].StepModules.Contains(ModuleName.PMB))
                {
                    bool hasAvailablePm = false;
                    foreach (ModuleName module in wafer.ProcessJob.Sequence.Steps[i].StepModules)
                    {
                        SchedulerPM pm = GetModule(module.ToString()) as SchedulerPM;
                        if (pm != null)
                        {
                            if (pm.IsAvailable || (pm.IsOnline && pm.Task != SchedulerModule.TaskType.PreJobProcess))
                            {
                                hasAvailablePm = true;
                                break;
                            }
                        }
                    }
                    if (!hasAvailablePm)
                        return false;
                    if (processIn == ModuleName.NONE)
                        return true;
                    if (_isFixAlignerAndCooling && _mapLpPm[(ModuleName)wafer.OriginStation] != processIn)
                        return false;
                    if (wafer.ProcessJob.Sequence.Steps[i].StepModules.Contains(processIn))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when any step from NextSequenceStep on names PMA or PMB, and names processIn if
        /// given. For steps [Aligner, PMA, Cooling], NextSequenceStep 1 gives true and 2 gives
        /// false; with processIn PMB the answer is false. An empty or unbound wafer needs nothing.
        /// </summary>
        public bool CheckWaferNeedProcess(ModuleName waferModule, int waferSlot, ModuleName processIn = ModuleName.NONE)
        {
            WaferInfo wafer = WaferManager.Instance.GetWafer(waferModule, waferSlot);
            if (wafer.IsEmpty)
                return false;
            if (wafer.ProcessJob == null || wafer.ProcessJob.Sequence == null)
                return false;
            if (wafer.NextSequenceStep >= wafer.ProcessJob.Sequence.Steps.Count)
                return false;
            for (int i = wafer.NextSequenceStep; i < wafer.ProcessJob.Sequence.Steps.Count; i++)
            {
                if (wafer.ProcessJob.Sequence.Steps[i].StepModules.Contains(ModuleName.PMA) || wafer.ProcessJob.Sequence.Steps[i].StepModules.Contains(ModuleName.PMB))
                {
                    if (processIn == ModuleName.NONE)
                        return true;
                    if (_isFixAlignerAndCooling && _mapLpPm[(ModuleName)wafer.OriginStation] != processIn)
                        return false;
                    if (wafer.ProcessJob.Sequence.Steps[i].StepModules.Contains(processIn))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when any available cooling station is empty or an enabled blade is empty; the wafer
        /// itself is not looked at.
        /// </summary>
        private bool CheckVacuumWaferHasAvailableTarget(ModuleName waferModule, int waferSlot)
        {
            WaferInfo wafer = WaferManager.Instance.GetWafer(waferModule, waferSlot);
            foreach (SchedulerAligner cooling in _lstCoolings)
            {
                if (!cooling.IsAvailable)
                    continue;
                if (WaferManager.Instance.CheckNoWafer(cooling.Module, 0))
                    return true;
            }
            if (_efemRobot.Blade1Enable && _efemRobot.NoWafer(0))
                return true;
            if (_efemRobot.Blade2Enable && _efemRobot.NoWafer(1))
                return true;
            return false;
        }

        /// <summary>
        /// True when the sequence is finished (the wafer goes home), when any module of the next
        /// step has an empty slot 0, or when a blade is free.
        /// </summary>
        private bool CheckWaferHasAvailableTarget(ModuleName waferModule, int waferSlot)
        {
            WaferInfo wafer = WaferManager.Instance.GetWafer(waferModule, waferSlot);
            if (wafer.IsEmpty)
                return false;
            if (wafer.ProcessJob == null || wafer.ProcessJob.Sequence == null)
                return false;
            if (wafer.NextSequenceStep >= wafer.ProcessJob.Sequence.Steps.Count)
                return true;
            foreach (ModuleName module in wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep].StepModules)
            {
                if (WaferManager.Instance.CheckNoWafer(module, 0))
                    return true;
            }
            // Either enabled blade that holds no wafer counts as a target.
            if ((_efemRobot.Blade1Enable && WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 0)) || (_efemRobot.Blade2Enable && WaferManager.Instance.CheckNoWafer(ModuleName.Robot, 1)))
                return true;
            return false;
        }

        /// <summary>
        /// Refuses the pick if any wafer in another cooling station or chamber, or on the other
        /// blade, has a remaining step with a SlotSelection value that does not contain "0,1". The
        /// source module itself is left out. A wafer in PMB with SlotSelection "0" blocks a pick
        /// from PMA.
        /// </summary>
        public bool CheckWaferCanPick(ModuleName module, int slot, Hand hand)
        {
            bool canPick = true;
            foreach (SchedulerAligner cooling in _lstCoolings)
            {
                if (!WaferManager.Instance.CheckHasWafer(cooling.Module, 0) || cooling.Module == module)
                    continue;
                WaferInfo wafer = WaferManager.Instance.GetWafer(cooling.Module, 0);
                if (!wafer.IsEmpty && wafer.ProcessJob != null && wafer.ProcessJob.Sequence != null && wafer.NextSequenceStep < wafer.ProcessJob.Sequence.Steps.Count)
                {
                    for (int i = wafer.NextSequenceStep; i < wafer.ProcessJob.Sequence.Steps.Count; i++)
                    {
                        Dictionary<string, object> stepParameter = wafer.ProcessJob.Sequence.Steps[i].StepParameter;
                        if (stepParameter.ContainsKey("SlotSelection") && !stepParameter["SlotSelection"].ToString().Contains("0,1"))
                            canPick = false;
                    }
                }
            }
            foreach (SchedulerPM pm in _lstPms)
            {
                if (!WaferManager.Instance.CheckHasWafer(pm.Module, 0) || pm.Module == module)
                    continue;
                WaferInfo wafer = WaferManager.Instance.GetWafer(pm.Module, 0);
                if (!wafer.IsEmpty && wafer.ProcessJob != null && wafer.ProcessJob.Sequence != null && wafer.NextSequenceStep < wafer.ProcessJob.Sequence.Steps.Count)
                {
                    for (int i = wafer.NextSequenceStep; i < wafer.ProcessJob.Sequence.Steps.Count; i++)
                    {
                        Dictionary<string, object> stepParameter = wafer.ProcessJob.Sequence.Steps[i].StepParameter;
                        if (stepParameter.ContainsKey("SlotSelection") && !stepParameter["SlotSelection"].ToString().Contains("0,1"))
                            canPick = false;
                    }
                }
            }
            Hand otherHand = hand == Hand.PRIMARY ? Hand.SECONDARY : Hand.PRIMARY;
            WaferInfo robotWafer = WaferManager.Instance.GetWafer(_efemRobot.Module, (int)otherHand);
            if (!robotWafer.IsEmpty && robotWafer.ProcessJob != null && robotWafer.ProcessJob.Sequence != null && robotWafer.NextSequenceStep < robotWafer.ProcessJob.Sequence.Steps.Count)
            {
                for (int i = robotWafer.NextSequenceStep; i < robotWafer.ProcessJob.Sequence.Steps.Count; i++)
                {
                    Dictionary<string, object> stepParameter = robotWafer.ProcessJob.Sequence.Steps[i].StepParameter;
                    if (stepParameter.ContainsKey("SlotSelection") && !stepParameter["SlotSelection"].ToString().Contains("0,1"))
                        canPick = false;
                }
            }
            return canPick;
        }

        /// <summary>
        /// True only for a bound wafer whose step index has passed the last step.
        /// </summary>
        private bool CheckWaferSequenceDone(ModuleName waferModule, int waferSlot)
        {
            WaferInfo wafer = WaferManager.Instance.GetWafer(waferModule, waferSlot);
            if (wafer.IsEmpty)
                return false;
            if (wafer.ProcessJob == null || wafer.ProcessJob.Sequence == null)
                return false;
            if (wafer.NextSequenceStep >= wafer.ProcessJob.Sequence.Steps.Count)
                return true;
            return false;
        }

        /// <summary>
        /// A wafer needing no chamber step always has a target. Otherwise an empty, available
        /// chamber that is its next process chamber is required.
        /// </summary>
        private bool CheckBufferWaferHasAvailableTarget(ModuleName waferModule, int waferSlot)
        {
            WaferInfo wafer = WaferManager.Instance.GetWafer(waferModule, waferSlot);
            if (!CheckWaferNeedProcess(waferModule, waferSlot))
                return true;
            foreach (SchedulerPM pm in _lstPms)
            {
                if (WaferManager.Instance.CheckNoWafer(pm.Module, 0))
                {
                    if (!pm.IsAvailable)
                        continue;
                    if (!CheckWaferNextProcessIn(waferModule, waferSlot, pm.Module))
                        continue;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// For each chamber step with a recipe name, loads the recipe and stores its root
        /// SubstrateTemp attribute as PMATemp or PMBTemp. With SubstrateTemp="250" the step gets
        /// 250. A missing file, missing or unparsable attribute, or malformed XML rejects the
        /// sequence, and XML errors are logged. The parse uses the current culture.
        /// </summary>
        private bool SetSequenceTemperatureInfo(SequenceInfo seq, out string reason)
        {
            for (int i = 0; i < seq.Steps.Count; i++)
            {
                SequenceStepInfo stepInfo = seq.Steps[i];
                foreach (ModuleName module in stepInfo.StepModules)
                {
                    if (ModuleHelper.IsPm(module))
                    {
                        string recipeKey = module == ModuleName.PMA ? "PMARecipe" : "PMBRecipe";
                        Dictionary<string, object> stepParameter = stepInfo.StepParameter;
                        if (stepParameter.ContainsKey(recipeKey) && !string.IsNullOrEmpty((string)stepParameter[recipeKey]))
                        {
                            string recipeName = (string)stepParameter[recipeKey];
                            if (!string.IsNullOrEmpty(recipeName))
                            {
                                string recipeContent = Singleton<RecipeFileManager>.Instance.LoadRecipe("", recipeName, false);
                                if (string.IsNullOrEmpty(recipeContent))
                                {
                                    reason = "Can not find recipe file" + recipeName;
                                    return false;
                                }
                                try
                                {
                                    XmlDocument doc = new XmlDocument();
                                    doc.LoadXml(recipeContent);
                                    string strTemp = doc.DocumentElement.HasAttribute("SubstrateTemp") ? doc.DocumentElement.Attributes["SubstrateTemp"].Value : "";
                                    float temp;
                                    if (!float.TryParse(strTemp, out temp))
                                    {
                                        reason = "Invalid substrate temperature in recipe head " + recipeName;
                                        return false;
                                    }
                                    seq.Steps[i].StepParameter[module == ModuleName.PMA ? "PMATemp" : "PMBTemp"] = temp;
                                }
                                catch (Exception ex)
                                {
                                    LOG.Write(ex);
                                    reason = "recipe not valid, " + recipeName;
                                    return false;
                                }
                            }
                        }
                    }
                }
            }
            reason = "";
            return true;
        }

        /// <summary>
        /// Only checks that each named chamber recipe loads with non-empty content; a step with no
        /// recipe name passes.
        /// </summary>
        private bool CheckSequenceRecipeFileValid(SequenceInfo seq, out string reason)
        {
            for (int i = 0; i < seq.Steps.Count; i++)
            {
                SequenceStepInfo stepInfo = seq.Steps[i];
                foreach (ModuleName module in stepInfo.StepModules)
                {
                    if (ModuleHelper.IsPm(module))
                    {
                        string recipeKey = module == ModuleName.PMA ? "PMARecipe" : "PMBRecipe";
                        Dictionary<string, object> stepParameter = stepInfo.StepParameter;
                        if (stepParameter.ContainsKey(recipeKey) && !string.IsNullOrEmpty((string)stepParameter[recipeKey]))
                        {
                            string recipeName = (string)stepParameter[recipeKey];
                            if (!string.IsNullOrEmpty(recipeName))
                            {
                                string recipeContent = Singleton<RecipeFileManager>.Instance.LoadRecipe("", recipeName, false);
                                if (string.IsNullOrEmpty(recipeContent))
                                {
                                    reason = "Can not find recipe file" + recipeName;
                                    return false;
                                }
                            }
                        }
                    }
                }
            }
            reason = "";
            return true;
        }

        /// <summary>
        /// Used for both aligners and cooling stations: reads the current step's CoolingTime as a
        /// string, so "30" gives 30. It returns false with time 0 when the step has no aligner or
        /// cooling module, the key is missing, or the text does not parse.
        /// </summary>
        private bool GetWaferSequenceAlignTime(ModuleName module, int slot, out float time)
        {
            time = 0;
            if (!WaferManager.Instance.CheckHasWafer(module, slot))
                return false;
            WaferInfo wafer = WaferManager.Instance.GetWafer(module, slot);
            if (wafer.ProcessJob == null || wafer.ProcessJob.Sequence == null)
                return false;
            if (wafer.NextSequenceStep >= wafer.ProcessJob.Sequence.Steps.Count)
                return false;
            SequenceStepInfo stepInfo = wafer.ProcessJob.Sequence.Steps[wafer.NextSequenceStep];
            if (!stepInfo.StepModules.Contains(ModuleName.Aligner1) && !stepInfo.StepModules.Contains(ModuleName.Aligner2)
                && !stepInfo.StepModules.Contains(ModuleName.Cooling1) && !stepInfo.StepModules.Contains(ModuleName.Cooling2))
                return false;
            Dictionary<string, object> stepParameter = stepInfo.StepParameter;
            if (!stepParameter.ContainsKey("CoolingTime"))
                return false;
            if (!float.TryParse((string)stepParameter["CoolingTime"], out time))
                return false;
            return true;
        }

        /// <summary>
        /// Counts wafers on slot 0 of the blades, aligners, cooling stations and online chambers,
        /// plus the second blade. NONE counts all of them, while a port counts only wafers whose
        /// origin station equals its numeric value.
        /// </summary>
        private int GetWaferCountOutofLP(ModuleName lp)
        {
            int count = 0;
            List<ModuleName> modules = new List<ModuleName>() { ModuleName.Robot, ModuleName.Aligner1, ModuleName.Aligner2, ModuleName.Cooling1, ModuleName.Cooling2, ModuleName.PMA, ModuleName.PMB };
            foreach (ModuleName module in modules)
            {
                if (ModuleHelper.IsPm(module) && !GetModule(module.ToString()).IsOnline)
                    continue;
                if (WaferManager.Instance.CheckHasWafer(module, 0))
                {
                    if (lp == ModuleName.NONE || WaferManager.Instance.GetWafer(module, 0).OriginStation == (int)lp)
                        count++;
                }
            }
            if (WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 1))
            {
                if (lp == ModuleName.NONE || WaferManager.Instance.GetWafer(ModuleName.Robot, 1).OriginStation == (int)lp)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// A wafer goes back to its origin station and slot; null when the slot is empty.
        /// </summary>
        private SlotItem GetWaferReturnLoadPort(ModuleName module, int slot)
        {
            WaferInfo wafer = WaferManager.Instance.GetWafer(module, slot);
            if (!wafer.IsEmpty)
            {
                return new SlotItem((ModuleName)wafer.OriginStation, wafer.OriginSlot);
            }
            return null;
        }

        /// <summary>
        /// Scans all 25 slots of both ports; NONE counts wafers of either port still needing a
        /// chamber step.
        /// </summary>
        private int GetWaferCountInJobQueue(ModuleName sourceLp)
        {
            int count = 0;
            foreach (SchedulerLoadPort lp in _lstLps)
            {
                for (int i = 0; i < 25; i++)
                {
                    if (CheckWaferNeedProcess(lp.Module, i) && (sourceLp == ModuleName.NONE || sourceLp == lp.Module))
                        count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Outside parallel mode this gives the first wafer, in list order, of the first matching
        /// PROCESSING control job that still needs a chamber and has one available. In parallel
        /// mode each PROCESSING process job offers its first such wafer, the port filter is not
        /// applied, and the job with the fewest wafers already out on blades, aligners and online
        /// chambers wins, with earlier entries winning ties.
        /// </summary>
        private SlotItem GetNextWaferInJobQueue(ModuleName lpModule)
        {
            if (!_isRunningInParallelMode)
            {
                foreach (ControlJobInfo cj in _lstControlJobs)
                {
                    if (lpModule != ModuleName.NONE && cj.Module != lpModule.ToString())
                        continue;
                    if (cj.State != EnumControlJobState.PROCESSING)
                        continue;
                    foreach (ProcessJobInfo pj in _lstProcessJobs)
                    {
                        if (pj.ControlJobName == cj.Name && pj.State == EnumProcessJobState.PROCESSING)
                        {
                            foreach (Tuple<ModuleName, int> slot in pj.SlotWafers)
                            {
                                if (CheckWaferNeedProcessAndPMAvailable(slot.Item1, slot.Item2))
                                    return new SlotItem(slot.Item1, slot.Item2);
                            }
                        }
                    }
                }
                return null;
            }

            Dictionary<string, SlotItem> pjSlot = new Dictionary<string, SlotItem>();
            Dictionary<string, List<ModuleName>> pjPms = new Dictionary<string, List<ModuleName>>();
            foreach (ControlJobInfo cj in _lstControlJobs)
            {
                if (cj.State != EnumControlJobState.PROCESSING)
                    continue;
                foreach (ProcessJobInfo pj in _lstProcessJobs)
                {
                    if (pj.ControlJobName == cj.Name && pj.State == EnumProcessJobState.PROCESSING)
                    {
                        foreach (Tuple<ModuleName, int> slot in pj.SlotWafers)
                        {
                            if (CheckWaferNeedProcessAndPMAvailable(slot.Item1, slot.Item2))
                            {
                                pjSlot[pj.Name] = new SlotItem(slot.Item1, slot.Item2);
                                break;
                            }
                        }
                    }
                }
            }
            if (pjSlot.Count == 0)
                return null;
            if (pjSlot.Count == 1)
                return pjSlot.Values.First();

            string selectedPj = pjSlot.Keys.First();
            int minCount = GetWaitingProcessWaferCount(selectedPj);
            foreach (var item in pjSlot)
            {
                if (item.Key == selectedPj)
                    continue;
                int count = GetWaitingProcessWaferCount(item.Key);
                if (count < minCount)
                {
                    selectedPj = item.Key;
                    minCount = count;
                }
            }
            return pjSlot[selectedPj];
        }

        /// <summary>
        /// Same scan as the non-parallel queue, skipping any wafer whose slot index equals nextSlot
        /// on any port.
        /// </summary>
        private SlotItem GetNextNextWaferInJobQueue(ModuleName lpModule, int nextSlot)
        {
            foreach (ControlJobInfo cj in _lstControlJobs)
            {
                if (lpModule != ModuleName.NONE && cj.Module != lpModule.ToString())
                    continue;
                if (cj.State != EnumControlJobState.PROCESSING)
                    continue;
                foreach (ProcessJobInfo pj in _lstProcessJobs)
                {
                    if (pj.ControlJobName == cj.Name && pj.State == EnumProcessJobState.PROCESSING)
                    {
                        foreach (Tuple<ModuleName, int> slot in pj.SlotWafers)
                        {
                            if (CheckWaferNeedProcessAndPMAvailable(slot.Item1, slot.Item2) && slot.Item2 != nextSlot)
                                return new SlotItem(slot.Item1, slot.Item2);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Counts wafers of a process job on the blades, aligners and online chambers; cooling
        /// stations are left out.
        /// </summary>
        private int GetWaitingProcessWaferCount(string pjName)
        {
            List<Tuple<ModuleName, int>> slots = new List<Tuple<ModuleName, int>>()
            {
                Tuple.Create(ModuleName.Robot, 0),
                Tuple.Create(ModuleName.Robot, 1),
                Tuple.Create(ModuleName.Aligner1, 0),
                Tuple.Create(ModuleName.Aligner2, 0),
                Tuple.Create(ModuleName.PMA, 0),
                Tuple.Create(ModuleName.PMB, 0),
            };
            int count = 0;
            foreach (Tuple<ModuleName, int> slot in slots)
            {
                if (ModuleHelper.IsPm(slot.Item1) && !GetModule(slot.Item1.ToString()).IsOnline)
                    continue;
                WaferInfo wafer = WaferManager.Instance.GetWafer(slot.Item1, slot.Item2);
                if (wafer.IsEmpty)
                    continue;
                if (wafer.ProcessJob != null && wafer.ProcessJob.Name == pjName)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Counts the process job's wafers in the two cooling stations; used to favour jobs with
        /// less waiting in cooling.
        /// </summary>
        private int GetCoolingWaferCount(string pjName)
        {
            List<Tuple<ModuleName, int>> slots = new List<Tuple<ModuleName, int>>()
            {
                Tuple.Create(ModuleName.Cooling1, 0),
                Tuple.Create(ModuleName.Cooling2, 0),
            };
            int count = 0;
            foreach (Tuple<ModuleName, int> slot in slots)
            {
                WaferInfo wafer = WaferManager.Instance.GetWafer(slot.Item1, slot.Item2);
                if (wafer.IsEmpty)
                    continue;
                if (wafer.ProcessJob != null && wafer.ProcessJob.Name == pjName)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Counts the process job's wafers in online chambers.
        /// </summary>
        private int GetProcessingWaferCount(string pjName)
        {
            List<Tuple<ModuleName, int>> slots = new List<Tuple<ModuleName, int>>()
            {
                Tuple.Create(ModuleName.PMA, 0),
                Tuple.Create(ModuleName.PMB, 0),
            };
            int count = 0;
            foreach (Tuple<ModuleName, int> slot in slots)
            {
                if (ModuleHelper.IsPm(slot.Item1) && !GetModule(slot.Item1.ToString()).IsOnline)
                    continue;
                WaferInfo wafer = WaferManager.Instance.GetWafer(slot.Item1, slot.Item2);
                if (wafer.IsEmpty)
                    continue;
                if (wafer.ProcessJob != null && wafer.ProcessJob.Name == pjName)
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Collects chambers from every step of PROCESSING or PAUSED process jobs under PROCESSING
        /// or PAUSING control jobs, each listed once.
        /// </summary>
        private List<ModuleName> GetPmUsedInRunningPj()
        {
            List<ModuleName> pmUsed = new List<ModuleName>();
            foreach (ControlJobInfo cj in _lstControlJobs)
            {
                if (cj.State != EnumControlJobState.PROCESSING && cj.State != EnumControlJobState.PAUSING)
                    continue;
                foreach (ProcessJobInfo pj in _lstProcessJobs)
                {
                    if (pj.ControlJobName == cj.Name && (pj.State == EnumProcessJobState.PROCESSING || pj.State == EnumProcessJobState.PAUSED))
                    {
                        for (int i = 0; i < pj.Sequence.Steps.Count; i++)
                        {
                            SequenceStepInfo stepInfo = pj.Sequence.Steps[i];
                            foreach (ModuleName module in stepInfo.StepModules)
                            {
                                if (ModuleHelper.IsPm(module) && !pmUsed.Contains(module))
                                    pmUsed.Add(module);
                            }
                        }
                    }
                }
            }
            return pmUsed;
        }

        /// <summary>
        /// Positive means wafer1 came from a lower slot and goes first, negative means wafer2 does.
        /// It returns 0 unless both wafers are present, the same size, from the same station and in
        /// one process job; slots 3 and 8 give 5.
        /// </summary>
        private int CompareWaferPriority(ModuleName module1, int slot1, ModuleName module2, int slot2)
        {
            if (module1 == ModuleName.NONE || module2 == ModuleName.NONE)
                return 0;
            WaferInfo wafer1 = WaferManager.Instance.GetWafer(module1, slot1);
            WaferInfo wafer2 = WaferManager.Instance.GetWafer(module2, slot2);
            if (wafer1.IsEmpty || wafer2.IsEmpty)
                return 0;
            if (wafer1.Size != wafer2.Size)
                return 0;
            bool inSameProcessJob = _lstProcessJobs.Exists(x => x.SlotWafers.Exists(y => (int)y.Item1 == wafer1.OriginStation && y.Item2 == wafer1.OriginSlot)
                                                             && x.SlotWafers.Exists(y => (int)y.Item1 == wafer2.OriginStation && y.Item2 == wafer2.OriginSlot));
            if (inSameProcessJob && wafer1.OriginStation == wafer2.OriginStation)
                return wafer2.OriginSlot - wafer1.OriginSlot;
            return 0;
        }

        /// <summary>
        /// Installed chambers named anywhere in the control job's process job sequences, each
        /// listed once.
        /// </summary>
        private List<SchedulerPM> GetPmNeeded(ControlJobInfo cj)
        {
            List<SchedulerPM> pmNeeded = new List<SchedulerPM>();
            foreach (ProcessJobInfo pj in _lstProcessJobs)
            {
                if (pj.ControlJobName != cj.Name)
                    continue;
                SequenceInfo seq = pj.Sequence;
                for (int i = 0; i < seq.Steps.Count; i++)
                {
                    SequenceStepInfo stepInfo = seq.Steps[i];
                    foreach (ModuleName module in stepInfo.StepModules)
                    {
                        if (ModuleHelper.IsPm(module))
                        {
                            SchedulerPM pm = _lstPms.Find(x => x.Module == module);
                            if (pm != null && !pmNeeded.Contains(pm))
                            {
                                pmNeeded.Add(pm);
                            }
                        }
                    }
                }
            }
            return pmNeeded;
        }

        /// <summary>
        /// Matches a path ending in a backslash, the recipe name and ".rcp"; a path ending in
        /// R1.rcp matches recipe R1. Only names used in chamber steps are compared.
        /// </summary>
        public bool CheckRecipeUsedInJob(string pathName)
        {
            foreach (ProcessJobInfo pj in _lstProcessJobs)
            {
                SequenceInfo seq = pj.Sequence;
                for (int i = 0; i < seq.Steps.Count; i++)
                {
                    SequenceStepInfo stepInfo = seq.Steps[i];
                    foreach (ModuleName module in stepInfo.StepModules)
                    {
                        if (ModuleHelper.IsPm(module))
                        {
                            string recipeKey = module == ModuleName.PMA ? "PMARecipe" : "PMBRecipe";
                            Dictionary<string, object> stepParameter = stepInfo.StepParameter;
                            if (stepParameter.ContainsKey(recipeKey) && !string.IsNullOrEmpty((string)stepParameter[recipeKey]))
                            {
                                string recipeName = (string)stepParameter[recipeKey];
                                if (!string.IsNullOrEmpty(recipeName))
                                {
                                    if (pathName.EndsWith("\\" + recipeName + ".rcp"))
                                        return true;
                                }
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Matches a path ending in a backslash, the sequence name and ".seq" against every held
        /// process job.
        /// </summary>
        public bool CheckSequenceUsedInJob(string pathName)
        {
            foreach (ProcessJobInfo pj in _lstProcessJobs)
            {
                if (pathName.EndsWith("\\" + pj.Sequence.Name + ".seq"))
                    return true;
            }
            return false;
        }
        #endregion
    }
}
