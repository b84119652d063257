/*
 * Runs system jobs against one shared program and its simulators. Commands go through Rt.Do, and
 * results are judged from polled data, waited states, event lines in the program's output and rows
 * in its database. Before every test the constructor writes the recipes and two sequences, and
 * Prepare brings the system to manual Idle with the chambers online and both cassettes mapped.
 * Tests that enter auto mode set manual mode again at the end, and they restore any settings they
 * changed. See keeps a cursor, _from, so each event line is matched once and in order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace VirgoRT.Tests
{
    /// <summary>
    /// System jobs through the running program (RtHost + simulators): home, wafers, manual moves,
    /// return all, auto mode and jobs through the schedulers, idle clean.
    /// </summary>
    public class SystemTests : IClassFixture<RunningRt>, IDisposable
    {
        private const string SeqA = "SysSeqA";   // cassette -> PMA -> cooling -> cassette
        private const string SeqB = "SysSeqB";   // the same through PMB, robot steps without SlotSelection
        /// <summary>
        /// The flag is static so it outlives the per-test instances; only the first Prepare of the
        /// run sends PM_Pump.
        /// </summary>
        private static bool _pumpsOn;
        private readonly RtHostSession Rt;
        /// <summary>
        /// The constructor sets the cursor to the end of the output, so See never matches events
        /// from earlier tests.
        /// </summary>
        private int _from;   // See() looks for events in the program's output from here on

        /// <summary>
        /// xUnit builds a new instance for every test, so the files are rewritten and Prepare runs
        /// each time. _from is set last, so output written by Prepare is skipped.
        /// </summary>
        public SystemTests(RunningRt fixture)
        {
            Rt = fixture.Rt;
            TestFiles.WriteRecipe("PMA", "SysRcp", 1, headAttributes: "SubstrateTemp=\"25\"");
            TestFiles.WriteRecipe("PMB", "SysRcp", 1, headAttributes: "SubstrateTemp=\"25\"");
            TestFiles.WriteRecipe("PMA", "SysClean", 1, headAttributes: "SubstrateTemp=\"25\"");
            WriteSequence(SeqA, "PMA");
            // An empty string removes the SlotSelection attribute from both robot steps of SeqB.
            WriteSequence(SeqB, "PMB", "");
            Prepare();
            _from = Rt.Output.Length;
        }

        /// <summary>Keeps the program's output of the class run for a look after a failure.</summary>
        public void Dispose() => File.WriteAllText(Path.Combine(Path.GetTempPath(), "SystemTests-rt.log"), Rt.Output);

        // ---------------------------------------------------------------- jobs (one each)

        [Fact]
        public void HomeAll_AbortAndResetFromError()
        {
            // An abort while Homing must return the status to Init, not to Idle.
            Assert.True(Rt.Do("System.HomeAll"));
            Assert.Equal("Homing", Rt.WaitData("Rt.Status", "Homing", 5));
            Assert.True(Rt.Do("System.Abort"));
            Assert.Equal("Init", Rt.WaitData("Rt.Status", "Init", 10));

            // a robot that fails its home leaves the system in Error; Reset brings it back to Idle
            RtHostSession.Sims("fault EFEM ABS FF01 HOME");
            // With the simulated fault set, this home must end in Error, and EquipmentStatus must
            // then read 3.
            Assert.True(Rt.Do("System.HomeAll"));
            Assert.Equal("Error", Rt.WaitData("Rt.Status", "Error", 30));
            Assert.Equal("3", Rt.Poll("EquipmentStatus"));
            Assert.True(Rt.Do("System.Reset"));
            Assert.Equal("Idle", Rt.WaitData("Rt.Status", "Idle", 10));
            Assert.True(Rt.Do("System.Reset"));   // outside Error it resets the modules and keeps the state
            // The half-second pause gives an unwanted state change time to show before the single
            // poll.
            Thread.Sleep(500);
            Assert.Equal("Idle", Rt.Poll("Rt.Status"));

            // A full home must pass through Homing with IsBusy True and end at Idle with IsBusy
            // False and both equipment values at 1.
            Assert.True(Rt.Do("System.HomeAll"));
            Assert.Equal("Homing", Rt.WaitData("Rt.Status", "Homing", 5));
            Assert.Equal("True", Rt.Poll("System.IsBusy"));
            Assert.Equal("Idle", Rt.WaitData("Rt.Status", "Idle", 60));
            Assert.Equal("False", Rt.Poll("System.IsBusy"));
            Assert.Equal("1", Rt.Poll("EquipmentStatus"));
            Assert.Equal("1", Rt.Poll("EquipmentMode"));
        }

        [Fact]
        public void Wafers_CreateDeleteSizeSettingAndCassetteLeave()
        {
            // The command counts slots from 0, while the polled text numbers them from 1, so slot
            // 0 shows as 1:Aligner2.01.
            Assert.True(Rt.Do("CreateWafer Aligner2 0"));
            Assert.Contains("1:Aligner2.01", Rt.Poll("WaferManager.Aligner2"));
            // The repeated create still returns true; the refusal shows only as a log line.
            Assert.True(Rt.Do("CreateWafer Aligner2 0"));
            Assert.True(See("Aligner2 slot 1 already has wafer", 5));
            Assert.False(Rt.Do("CreateWafer Aligner2 5"), "slot outside the station");
            Assert.False(Rt.Do("ReturnWafer LoadPort1 0"), "a wafer in a cassette has nowhere to return");
            Assert.True(Rt.Do("DeleteWafer Aligner2 0"));
            Assert.Equal("1:-", Rt.Poll("WaferManager.Aligner2"));

            Assert.True(Rt.Do("System.SetWaferSize LoadPort2 \"6\""));
            // WS6 inside slot 1's parentheses shows the new wafer size.
            Assert.Matches(@"^1:LoadPort2\.01\([^)]*WS6\)", Rt.Poll("WaferManager.LoadPort2"));

            // taking the cassette away clears its wafers (and the wafer with the changed size)
            FreshCassette(2);
            // The first wafer of the fresh cassette is back at WS300, and no unload is pending.
            Assert.Matches(@"^1:LoadPort2\.01\([^)]*WS300\)", Rt.Poll("WaferManager.LoadPort2"));
            Assert.Equal("False", Rt.Poll("System.IsWaitUnload"));
        }

        [Fact]
        public void MoveWafer_ToChamberAndBackThroughCooling_ThenReturnWafer()
        {
            // LoadPort1 slot 9 counts from 0, so the wafer appears in PMA as LoadPort1.10.
            Move("System.MoveWafer LoadPort1 9 PMA 0 false 0 false 0 Blade1");
            Assert.StartsWith("1:LoadPort1.10(", Rt.Poll("WaferManager.PMA"));

            // mark limits the output search to lines written after this move starts.
            int mark = Rt.Output.Length;
            // The second flag and number on the return ask for cooling, and the Task start line
            // shows it set to 1 second.
            Move("System.MoveWafer PMA 0 LoadPort1 9 false 0 true 1 Blade1");
            Assert.Single(Regex.Matches(Rt.Output.Substring(mark), @"Task start:Cooling1, Cooling, Cooling 1 seconds"));  // cooled once
            Assert.Contains("10:LoadPort1.10(", Rt.Poll("WaferManager.LoadPort1"));
            Assert.Equal("1:-", Rt.Poll("WaferManager.PMA"));

            // with align: through Aligner1 into Cooling2, then ReturnWafer sends it home
            mark = Rt.Output.Length;
            // The first flag asks for alignment, so an Aligner1 Align task must appear in the
            // output after mark.
            Move("System.MoveWafer LoadPort1 10 Cooling2 0 true 0 false 0 Blade1");
            Assert.Contains("Task done:Aligner1, Align", Rt.Output.Substring(mark));
            Assert.StartsWith("1:LoadPort1.11(", Rt.Poll("WaferManager.Cooling2"));
            // ReturnWafer is also a manual move, so Move checks Transfer and then Idle for it.
            Move("ReturnWafer Cooling2 0");
            Assert.Contains("11:LoadPort1.11(", Rt.Poll("WaferManager.LoadPort1"));
        }

        [Fact]
        public void ReturnAllWafer_BringsEveryWaferHome()
        {
            // One wafer from each cassette is left in a chamber and in a cooling station (slot 11
            // shows as .12), so ReturnAllWafer has two wafers to bring back.
            Move("System.MoveWafer LoadPort1 11 PMB 0 false 0 false 0 Blade1");
            Move("System.MoveWafer LoadPort2 11 Cooling1 0 false 0 false 0 Blade1");

            Assert.True(Rt.Do("System.ReturnAllWafer true 1"));
            // The return is given up to 120 seconds, and See moves _from past the completion line.
            Assert.True(See("All wafers returned", 120));
            Assert.Equal("Idle", Rt.WaitData("Rt.Status", "Idle", 10));
            Assert.Contains("12:LoadPort1.12(", Rt.Poll("WaferManager.LoadPort1"));
            Assert.Contains("12:LoadPort2.12(", Rt.Poll("WaferManager.LoadPort2"));
            Assert.Equal("1:-", Rt.Poll("WaferManager.PMB"));
            Assert.Equal("1:-", Rt.Poll("WaferManager.Cooling1"));
        }

        [Fact]
        public void Job_TwoWafersOnOnePort_ProcessCoolAndReturn()
        {
            // Fresh cassettes hold 25 unprocessed wafers, so the slot states checked below are
            // known.
            FreshCassette(1);
            FreshCassette(2);   // a done job left on port 2 would keep the unload request up
            Assert.True(Rt.Do("SetIntValue System.Job.BuzzerTimeWhenJobDone -1"));   // unload request until the carrier goes
            EnterAuto();
            string job = NewId("SJ"), lot = NewId("SL");
            // Slots 1 and 2 get SeqA, and AutoStart is false, so the job waits at WAIT_RUN until
            // StartJob.
            Assert.True(CreateJob(job, lot, "LoadPort1", SeqA, 1, 2));
            // In the $@ string {{ yields {, which \ escapes for the regex, so the pattern matches
            // a literal brace.
            Assert.True(See($@"Port1SequenceSelected \{{LotID: {lot}, JobID: {job}", 10));
            Assert.Equal("WAIT_RUN", Rt.Poll("LoadPort1.LocalJobStatus"));
            Assert.Equal("AutoIdle", Rt.Poll("Rt.Status"));

            Assert.True(Rt.Do($"System.StartJob {job}"));
            Assert.True(See($@"Port1JobStarted \{{LotID: {lot}, JobID: {job}", 10));
            Assert.True(See(@"Task start:Cooling\d, Cooling, Cooling 5 seconds", 150));  // the sequence's 1 s raised to System.CoolingTimeLimit
            Assert.Equal("Ready", Rt.WaitData("Rt.Status", "Ready", 5));
            Assert.Equal("2", Rt.Poll("EquipmentStatus"));
            Assert.Equal("0", Rt.Poll("EquipmentMode"));
            // See moves _from past each match, so the two wafer-end events and the finish must
            // appear in this order: slot 1 within 150 s, then slot 2 within 90 s.
            Assert.True(See($@"Port1JobWaferEnd \{{LotID: {lot}, JobID: {job}, PortID: 1, SlotID: 1, WaferProcessResult: 1", 150));
            Assert.True(See($@"Port1JobWaferEnd \{{LotID: {lot}, JobID: {job}, PortID: 1, SlotID: 2, WaferProcessResult: 1", 90));
            Assert.True(See($@"Port1JobFinished \{{LotID: {lot}, JobID: {job}.*ProcessedWaferCount: 2", 30));
            Assert.Equal("AutoIdle", Rt.WaitData("Rt.Status", "AutoIdle", 10));
            Assert.Equal("True", Rt.Poll("System.IsWaitUnload"));

            // The processed slots read Completed, and slot 3, which is outside the job, stays
            // Idle.
            var lp = Rt.Poll("WaferManager.LoadPort1");
            Assert.Contains("1:LoadPort1.01(Normal,Completed", lp);
            Assert.Contains("2:LoadPort1.02(Normal,Completed", lp);
            Assert.Contains("3:LoadPort1.03(Normal,Idle", lp);
            // one lot row, closed, and its process job
            Assert.Equal("2|t", Sql($"select wafer_count, end_time is not null from lot_data where name = '{lot}'"));
            // The process job row is named after the job with _1 appended.
            Assert.Equal("2|t", Sql($"select wafer_count, end_time is not null from pj_data where name = '{job}_1'"));

            // the port posts System.CassetteLeave when the carrier goes
            RemoveCarrier(1);
            Assert.Equal("False", Rt.WaitData("System.IsWaitUnload", "False", 5));
            FreshCassette(1);
            // Prepare does not reset the buzzer time, so the test restores it here.
            Assert.True(Rt.Do("SetIntValue System.Job.BuzzerTimeWhenJobDone 3"));
            Assert.True(Rt.Do("System.SetManualMode"));
            Assert.Equal("Idle", Rt.WaitData("Rt.Status", "Idle", 5));
        }

        [Fact]
        public void Job_BothPortsInParallel_EachOnItsChamber()
        {
            FreshCassette(1);
            FreshCassette(2);
            EnterAuto();
            string job1 = NewId("SP1"), job2 = NewId("SP2");
            // Job and lot share one id, and each port uses slot 3.
            Assert.True(CreateJob(job1, job1, "LoadPort1", SeqA, 3));
            Assert.True(CreateJob(job2, job2, "LoadPort2", SeqB, 3));
            // The second port's job must be waiting before both jobs are started.
            Assert.Equal("WAIT_RUN", Rt.WaitData("LoadPort2.LocalJobStatus", "WAIT_RUN", 5));
            Assert.True(Rt.Do($"System.StartJob {job1}"));
            Assert.True(Rt.Do($"System.StartJob {job2}"));

            // from 0 searches the whole output and leaves _from alone, so the two finish events
            // may arrive in either order.
            Assert.True(See($@"Port1JobFinished \{{LotID: {job1}", 180, 0), "LoadPort1 job not finished");
            Assert.True(See($@"Port2JobFinished \{{LotID: {job2}", 120, 0), "LoadPort2 job not finished");
            // In these verbatim patterns \\ matches one backslash, and the recipe start events tie
            // port 1 to PMA and port 2 to PMB.
            Assert.Matches(@"PM1RecipeStart \{RecipeID: PMA\\Process\\SysRcp, StationName: PMA, PortID: 1, SlotID: 3", Rt.Output);
            Assert.Matches(@"PM2RecipeStart \{RecipeID: PMB\\Process\\SysRcp, StationName: PMB, PortID: 2, SlotID: 3", Rt.Output);
            Assert.Equal("AutoIdle", Rt.WaitData("Rt.Status", "AutoIdle", 10));
            Assert.Contains("3:LoadPort1.03(Normal,Completed", Rt.Poll("WaferManager.LoadPort1"));
            Assert.Contains("3:LoadPort2.03(Normal,Completed", Rt.Poll("WaferManager.LoadPort2"));
            Assert.True(Rt.Do("System.SetManualMode"));
        }

        [Fact]
        public void Job_CycleMode_RunsEachCycleThenAsksForUnload()
        {
            FreshCassette(1);
            FreshCassette(2);
            Assert.True(Rt.Do("SetIntValue System.Job.BuzzerTimeWhenJobDone -1"));
            // With cycle mode on and a count of 2, the same job must finish twice, leave
            // LP1CycledCount at 2, and then ask for unload.
            Assert.True(Rt.Do("SetIntValue System.IsCycleMode true"));
            Assert.True(Rt.Do("SetIntValue System.CycleCount 2"));
            // The finally block restores cycle mode, the count and the buzzer time even when an
            // assertion fails, because later tests share the program.
            try
            {
                EnterAuto();
                string job = NewId("SC");
                Assert.True(CreateJob(job, job, "LoadPort1", SeqA, 1));
                Assert.True(Rt.Do($"System.StartJob {job}"));
                Assert.True(See($@"Port1JobFinished \{{LotID: {job}", 150));
                Assert.True(See($@"Port1JobFinished \{{LotID: {job}", 150));
                Assert.Equal("2", Rt.WaitData("Scheduler.LP1CycledCount", "2", 10));
                Assert.Equal("True", Rt.WaitData("System.IsWaitUnload", "True", 10));   // the port asks for unload after the last cycle
            }
            finally
            {
                Rt.Do("SetIntValue System.IsCycleMode false");
                Rt.Do("SetIntValue System.CycleCount 1");
                Rt.Do("SetIntValue System.Job.BuzzerTimeWhenJobDone 3");
            }
            // The carrier is taken away only after the settings are back, which clears the pending
            // unload.
            RemoveCarrier(1);
            FreshCassette(1);
            Assert.True(Rt.Do("System.SetManualMode"));
            Assert.Equal("Idle", Rt.WaitData("Rt.Status", "Idle", 5));
        }

        [Fact]
        public void IdleClean_RunsWhenDue_AndResetRestartsTheWait()
        {
            // This points PMA's idle clean at the SysClean recipe written by the constructor, with
            // a wait of 2 so it falls due soon after entering auto.
            Assert.True(Rt.Do("SetIntValue PMA.IdleClean.IdleCleanRecipe \"Process\\SysClean\""));
            Assert.True(Rt.Do("SetIntValue PMA.IdleClean.IdleCleanTime 2"));
            Assert.True(Rt.Do("SetIntValue PMA.IdleClean.IsEnabled true"));
            try
            {
                EnterAuto();
                Assert.True(See(@"Task start:PMA, IdleCleanProcess, recipe: PMA\\Process\\SysClean", 30));
                Assert.True(See(@"Task done:PMA, IdleCleanProcess", 90));

                Assert.True(Rt.Do("SetIntValue PMA.IdleClean.IdleCleanTime 60"));
                // Int gives null for a non-number, and the pattern then fails. The value must be
                // positive and at most 57, which is below the new setting of 60, so the wait is
                // counting down.
                Assert.True(WaitUntil(() => Int("PMA.IdleCleanNextRunTime") is int t && t > 0 && t <= 57, 30), "idle clean wait does not count down");
                Assert.True(Rt.Do("System.ResetIdleCleanTime PMA"));
                // After the reset the value must be back to 59 or more; a null compares false, so
                // the wait goes on.
                Assert.True(WaitUntil(() => Int("PMA.IdleCleanNextRunTime") >= 59, 5), "reset did not restart the idle clean wait");
                Assert.True(Rt.Do("System.ResetIdlePurgeTime \"\""));
            }
            finally
            {
                // Idle clean is switched off before manual mode, so it does not start in later
                // tests.
                Rt.Do("SetIntValue PMA.IdleClean.IsEnabled false");
                Rt.Do("System.SetManualMode");
            }
            Assert.Equal("Idle", Rt.WaitData("Rt.Status", "Idle", 10));
        }

        // ---------------------------------------------------------------- rules the jobs rest on

        [Fact]
        public void AutoMode_RefusedWithWaferOutOfCassetteOrChamberOffline_ManualRefusedWithJob()
        {
            // A wafer left in PMA must block auto mode. Do's result is ignored; the refusal is
            // read from the log, and Rt.Status must still be Idle.
            Assert.True(Rt.Do("CreateWafer PMA 0"));
            Rt.Do("System.SetAutoMode");
            Assert.True(See("can not change to auto mode, PMA wafer presence", 5));
            Assert.Equal("Idle", Rt.Poll("Rt.Status"));
            Assert.True(Rt.Do("DeleteWafer PMA 0"));

            // With both chambers offline, auto mode must be refused as well.
            Assert.True(Rt.Do("PMA.PM_OfflineMode"));
            Assert.True(Rt.Do("PMB.PM_OfflineMode"));
            Assert.Equal("False", Rt.WaitData("PMB.IsOnline", "False", 5));
            Rt.Do("System.SetAutoMode");
            Assert.True(See("at least one process chamber be online", 5));
            Assert.Equal("Idle", Rt.Poll("Rt.Status"));
            Assert.True(Rt.Do("PMA.PM_OnlineMode"));
            Assert.True(Rt.Do("PMB.PM_OnlineMode"));
            Assert.Equal("True", Rt.WaitData("PMB.IsOnline", "True", 5));

            // In manual mode CreateJob itself returns false.
            Assert.False(Rt.Do($"System.CreateJob {JobArgs("SXM", "SXM", "LoadPort1", SeqA, 4)}"), "CreateJob in manual mode");

            EnterAuto();
            // In auto mode a manual MoveWafer returns false.
            Assert.False(Rt.Do("System.MoveWafer LoadPort1 4 PMA 0 false 0 false 0 Blade1"), "manual move in auto mode");
            string job = NewId("SM");
            Assert.True(CreateJob(job, job, "LoadPort1", SeqA, 4));
            Assert.Equal("WAIT_RUN", Rt.WaitData("LoadPort1.LocalJobStatus", "WAIT_RUN", 5));
            // A job waiting on a port keeps the system in auto mode until the job is aborted.
            Rt.Do("System.SetManualMode");
            Assert.True(See("Can not change to manual mode, abort running job first", 5));
            Assert.Equal("AutoIdle", Rt.Poll("Rt.Status"));
            Assert.True(Rt.Do($"System.AbortJob {job}"));
            Assert.True(See($@"Port1JobAborted \{{LotID: {job}", 5));
            Assert.True(Rt.Do("System.SetManualMode"));
            Assert.Equal("Idle", Rt.WaitData("Rt.Status", "Idle", 5));
        }

        [Fact]
        public void CreateJob_RefusesBadRequests()
        {
            EnterAuto();
            try
            {
                string job = NewId("SR");
                // This SlotSequence has 2 entries instead of 25. Do still returns true and the
                // refusal shows only in the log, as with every bad request below.
                Assert.True(Rt.Do($"System.CreateJob {{JobId:{job},LotId:{job},Module:LoadPort1,SlotSequence:[{SeqA},{SeqA}],AutoStart:false}}"));
                Assert.True(See("slot sequence parameter not valid, length is 2, should be 25", 5));
                Assert.True(Rt.Do($"System.CreateJob {JobArgs(job, job, "PMA", SeqA, 5)}"));
                Assert.True(See("PMA should be LoadPort", 5));
                Assert.True(Rt.Do($"System.CreateJob {JobArgs(job, job, "LoadPort1", "NoSuchSeq", 5)}"));
                Assert.True(See("sequence not valid, NoSuchSeq", 5));
                Assert.True(See($@"Port1SequenceSelectFailed \{{LotID: {job}", 5));
                // DeleteWafer counts from 0, so index 5 empties slot 6 in JobArgs' numbering from
                // 1. A job on slot 6 is then refused, while one on slot 5 is accepted.
                Assert.True(Rt.Do("DeleteWafer LoadPort1 5"));
                Assert.True(Rt.Do($"System.CreateJob {JobArgs(job, job, "LoadPort1", SeqA, 6)}"));
                Assert.True(See("job wafer: LoadPort1 slot 6 status is", 5));
                Assert.True(Rt.Do($"System.CreateJob {JobArgs(job, job, "LoadPort1", SeqA, 5)}"));
                Assert.True(See($@"Port1SequenceSelected \{{LotID: {job}", 5));
                // A second create with the same job id is refused, even for another slot.
                Assert.True(Rt.Do($"System.CreateJob {JobArgs(job, job, "LoadPort1", SeqA, 7)}"));
                Assert.True(See($"{job} already created", 5));
                Assert.True(Rt.Do($"System.AbortJob {job}"));
                Assert.True(Rt.Do("System.StartJob NoSuchJob"));
                Assert.True(See("start job rejected, not found job with id NoSuchJob", 5));
                Assert.Equal("AutoIdle", Rt.WaitData("Rt.Status", "AutoIdle", 5));
            }
            finally
            {
                // FreshCassette refills slot 6, which was emptied above.
                Rt.Do("System.SetManualMode");
                FreshCassette(1);
            }
        }

        [Fact]
        public void Job_PauseResumeStopAndAbort()
        {
            FreshCassette(1);
            EnterAuto();
            string job = NewId("SS");
            // Slots 14 and 15 are used, so earlier tests' slots do not matter.
            Assert.True(CreateJob(job, job, "LoadPort1", SeqA, 14, 15));
            Assert.Equal("WAIT_RUN", Rt.WaitData("LoadPort1.LocalJobStatus", "WAIT_RUN", 5));
            Assert.True(Rt.Do($"System.PauseJob {job}"));           // not started: stays waiting
            Assert.True(See($@"Port1JobPaused \{{LotID: {job}", 5));
            Assert.Equal("WAIT_RUN", Rt.Poll("LoadPort1.LocalJobStatus"));

            // paused right after the start: nothing leaves the cassette
            Assert.True(Rt.Do($"System.StartJob {job}"));
            // Pausing right after StartJob must leave the job at PAUSING and the system at Ready,
            // and after two seconds both robot blades must still be empty.
            Assert.True(Rt.Do($"System.PauseJob {job}"));
            Assert.True(See($@"Port1JobPaused \{{LotID: {job}", 5));
            Assert.Equal("PAUSING", Rt.WaitData("LoadPort1.LocalJobStatus", "PAUSING", 5));
            Thread.Sleep(2000);
            Assert.Equal("Ready", Rt.Poll("Rt.Status"));
            Assert.Equal("1:- 2:-", Rt.Poll("WaferManager.Robot"));

            // stopped while paused, then resumed: the job ends with its wafers untouched, lot closed once
            Assert.True(Rt.Do($"System.StopJob {job}"));
            Assert.True(See($@"Port1JobStopped \{{LotID: {job}", 5));
            Assert.True(Rt.Do($"System.ResumeJob {job}"));
            Assert.True(See($@"Port1JobResumed \{{LotID: {job}", 5));
            Assert.True(See($@"Port1JobFinished \{{LotID: {job}", 10));
            Assert.Equal("AutoIdle", Rt.WaitData("Rt.Status", "AutoIdle", 10));
            var lp = Rt.Poll("WaferManager.LoadPort1");
            Assert.Contains("14:LoadPort1.14(Normal,Idle", lp);
            Assert.Contains("15:LoadPort1.15(Normal,Idle", lp);
            Assert.DoesNotContain("Task start:Robot, Pick", Rt.Output.Substring(_from));
            Assert.Equal("1", Sql($"select count(*) from lot_data where name = '{job}' and end_time is not null"));

            // abort: the job is gone at once and the port takes a new one
            string job2 = NewId("SA");
            // A new job on slot 16 shows the port is free again after the stop.
            Assert.True(CreateJob(job2, job2, "LoadPort1", SeqA, 16));
            Assert.True(Rt.Do($"System.StartJob {job2}"));
            Assert.True(Rt.Do($"System.PauseJob {job2}"));
            Assert.True(See($@"Port1JobStarted \{{LotID: {job2}", 5));
            Assert.True(Rt.Do($"System.AbortJob {job2}"));
            Assert.True(See($@"Port1JobAborted \{{LotID: {job2}", 5));
            // An empty LocalJobStatus means the port no longer has a job.
            Assert.Equal("", Rt.WaitData("LoadPort1.LocalJobStatus", "", 5));
            Assert.Equal("AutoIdle", Rt.WaitData("Rt.Status", "AutoIdle", 10));
            Assert.Contains("16:LoadPort1.16(Normal,Idle", Rt.Poll("WaferManager.LoadPort1"));
            Assert.True(Rt.Do("System.SetManualMode"));
            Assert.Equal("Idle", Rt.WaitData("Rt.Status", "Idle", 5));
        }

        // ---------------------------------------------------------------- helpers

        /// <summary>Homed, manual Idle, chambers pumped/auto/online, both cassettes loaded and mapped, no wafer out.</summary>
        private void Prepare()
        {
            // Prepare starts from whatever state the last test left. A running job (Ready) is
            // aborted; in AutoIdle, each port's leftover job is aborted before manual mode is set.
            string st = Rt.Poll("Rt.Status");
            if (st == "Ready") Rt.Do("System.Abort");
            if (st == "AutoIdle")
            {
                foreach (var port in new[] { "LoadPort1", "LoadPort2" })
                {
                    string left = Rt.Poll(port + ".LocalJobName");
                    if (!string.IsNullOrEmpty(left)) Rt.Do("System.AbortJob " + left);
                }
                Rt.Do("System.SetManualMode");
            }
            Rt.Do("System.Reset");   // modules (a chamber whose recipe failed) are reset in any state
            // This clears any simulated EFEM fault, such as the one set by
            // HomeAll_AbortAndResetFromError.
            RtHostSession.Sims("fault EFEM clear");
            // If Reset does not reach Idle within 5 s, a full home is run with 60 s allowed.
            if (Rt.WaitData("Rt.Status", "Idle", 5) != "Idle")
            {
                Rt.Do("System.HomeAll");
                Rt.WaitData("Rt.Status", "Homing", 5);
                Assert.Equal("Idle", Rt.WaitData("Rt.Status", "Idle", 60));
            }
            Rt.Do("SetIntValue System.IsCycleMode false");
            foreach (var pm in new[] { "PMA", "PMB" })
            {
                if (!_pumpsOn) Rt.Do(pm + ".PM_Pump");
                Rt.WaitData(pm + ".FsmState", "Idle", 30);
                // Each chamber must be in auto function and online before jobs can use it.
                Rt.Do(pm + ".PM_AutoFunction");
                Rt.Do(pm + ".PM_OnlineMode");
                Assert.Equal("True", Rt.WaitData(pm + ".IsOnline", "True", 5));
            }
            _pumpsOn = true;
            // A port without a Normal cassette gets a fresh one, and an unmapped cassette is
            // loaded; port 1 goes through LPA and port 2 through LPB.
            for (int port = 1; port <= 2; port++)
            {
                if (Rt.Poll($"LoadPort{port}.CassetteState") != "Normal") FreshCassette(port);
                else if (Rt.Poll($"LoadPort{port}.IsMapped") != "True") Assert.True(Rt.Do((port == 1 ? "LPA" : "LPB") + ".Load"));
                Assert.Equal("True", Rt.WaitData($"LoadPort{port}.IsMapped", "True", 20));
            }
            // \d:[^-] finds a slot whose entry is not '-', so '1:-' does not match but
            // '1:LoadPort1.10(' does; a null poll counts as empty.
            if (new[] { "Robot", "PMA", "PMB", "Cooling1", "Cooling2", "Aligner1", "Aligner2" }
                .Any(m => Regex.IsMatch(Rt.Poll("WaferManager." + m) ?? "", @"\d:[^-]")))
            {
                // mark confines the search to this return and leaves _from alone.
                int mark = Rt.Output.Length;
                Assert.True(Rt.Do("System.ReturnAllWafer false 0"));
                Assert.True(See("All wafers returned", 120, mark));
                Assert.Equal("Idle", Rt.WaitData("Rt.Status", "Idle", 10));
            }
        }

        /// <summary>Takes the cassette away and puts a fresh one (25 unprocessed wafers) on, loaded and mapped.</summary>
        private void FreshCassette(int port)
        {
            string lp = port == 1 ? "LPA" : "LPB";
            // Only a cassette that is present is unloaded and removed; an absent port goes
            // straight to placing a new one.
            if (Rt.Poll($"LoadPort{port}.CassetteState") == "Normal")
            {
                // a port is unloaded only from the loaded (mapped) state
                if (Rt.Poll($"LoadPort{port}.IsMapped") != "True") Assert.True(Rt.Do(lp + ".Load"));
                Assert.Equal("True", Rt.WaitData($"LoadPort{port}.IsMapped", "True", 20));
                RemoveCarrier(port);
            }
            Assert.Equal("Absent", Rt.WaitData($"LoadPort{port}.CassetteState", "Absent", 10));
            // Both paths meet here with the port empty; the simulator's place puts a new carrier
            // on it.
            RtHostSession.Sims("place " + port);
            Assert.Equal("Normal", Rt.WaitData($"LoadPort{port}.CassetteState", "Normal", 10));
            Assert.True(Rt.Do(lp + ".Load"));
            Assert.Equal("True", Rt.WaitData($"LoadPort{port}.IsMapped", "True", 20));
        }

        /// <summary>Unloads the loaded (mapped) port and takes its carrier away.</summary>
        private void RemoveCarrier(int port)
        {
            string lp = port == 1 ? "LPA" : "LPB";
            // mark limits the search to this unload and leaves _from unchanged.
            int mark = Rt.Output.Length;
            Assert.True(Rt.Do(lp + ".Unload"));
            Assert.True(See(lp + ": Unload: Finished", 20, mark));
            // The simulator's remove is retried every half second until it answers OK, for at most
            // 20 seconds.
            Assert.True(WaitUntil(() => RtHostSession.Sims("remove " + port).StartsWith("OK"), 20), "carrier not released");
        }

        /// <summary>A manual move (or return): Transfer, then Idle again.</summary>
        private void Move(string line)
        {
            Assert.True(Rt.Do(line));
            // Transfer must show within 5 s, so a command that never starts a move fails here
            // rather than passing on an Idle it never left.
            Assert.Equal("Transfer", Rt.WaitData("Rt.Status", "Transfer", 5));
            Assert.Equal("Idle", Rt.WaitData("Rt.Status", "Idle", 60));
        }

        private void EnterAuto()
        {
            Assert.True(Rt.Do("System.SetAutoMode"));
            Assert.Equal("AutoIdle", Rt.WaitData("Rt.Status", "AutoIdle", 5));
        }

        /// <summary>
        /// The id carries the time to the millisecond, e.g. SJ143005123 at 14:30:05.123.
        /// </summary>
        private static string NewId(string prefix) => prefix + DateTime.Now.ToString("HHmmssfff");

        /// <summary>
        /// The 25-entry list holds the sequence at each listed slot (counted from 1) and empty
        /// entries elsewhere. Slots 1 and 2 give [SysSeqA,SysSeqA, followed by 23 empties, and a
        /// slot outside 1..25 throws IndexOutOfRangeException.
        /// </summary>
        private static string JobArgs(string job, string lot, string module, string seq, params int[] slots)
        {
            var slotSeq = Enumerable.Repeat("", 25).ToArray();
            foreach (var s in slots) slotSeq[s - 1] = seq;
            return $"{{JobId:{job},LotId:{lot},Module:{module},SlotSequence:[{string.Join(",", slotSeq)}],AutoStart:false}}";
        }

        private bool CreateJob(string job, string lot, string module, string seq, params int[] slots)
            => Rt.Do($"System.CreateJob {JobArgs(job, lot, module, seq, slots)}");

        private int? Int(string name) => int.TryParse(Rt.Poll(name), out int v) ? v : (int?)null;

        /// <summary>
        /// The condition is polled every 500 ms until the deadline and checked once more after it,
        /// so one that turns true at the end still counts.
        /// </summary>
        private static bool WaitUntil(Func<bool> condition, int seconds)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                if (condition()) return true;
                Thread.Sleep(500);
            }
            return condition();
        }

        /// <summary>
        /// Waits for an event line in the output after the last one seen (or after <paramref name="from"/>),
        /// whether it came before or after the reply to the command that caused it.
        /// </summary>
        private bool See(string pattern, int seconds, int from = -1)
        {
            var regex = new Regex(pattern);
            var end = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                var text = Rt.Output;
                // The search starts at the explicit from, or else at the _from cursor, capped at
                // the text length so that Match cannot throw.
                var m = regex.Match(text, Math.Min(from >= 0 ? from : _from, text.Length));
                if (m.Success)
                {
                    // Only cursor searches move _from, to the end of the match, so the next See
                    // has to find a later event.
                    if (from < 0) _from = m.Index + m.Length;
                    return true;
                }
                // The deadline is checked only after a failed match, so the output is read at
                // least once even with zero seconds.
                if (DateTime.Now > end) return false;
                Thread.Sleep(300);
            }
        }

        /// <summary>Writes Recipes\Sequence\{name}.seq: robot, chamber, robot, cooling.</summary>
        private static void WriteSequence(string name, string pm, string robotSlots = " SlotSelection=\"0,1\"")
        {
            // The four steps are robot, the chamber with its recipe path, robot again, and either
            // cooling station for 1 second. robotSlots begins with a space, so an empty value
            // leaves a plain Robot step.
            var content = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<Torrozo><TableSequenceData>\n" +
                          $"<Step Position=\"Robot\"{robotSlots} />\n" +
                          $"<Step Position=\"{pm}\" {pm}Recipe=\"{pm}\\Process\\SysRcp\" />\n" +
                          $"<Step Position=\"Robot\"{robotSlots} />\n" +
                          "<Step Position=\"Cooling1,Cooling2\" CoolingTime=\"1\" />\n" +
                          "</TableSequenceData></Torrozo>\n";
            var path = Path.Combine(TestFiles.RecipeRoot, "Sequence", name + ".seq");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // UTF-8 is written without a byte order mark.
            File.WriteAllText(path, content, new UTF8Encoding(false));
        }

        /// <summary>One value (columns joined by |) from the program's database.</summary>
        private static string Sql(string query)
        {
            // Unlike Db, this uses a fixed host, user, database and password. -tAc prints
            // unaligned rows without headers, so two columns come back as value|value, e.g. 2|t.
            var info = new ProcessStartInfo("psql", $"-h 127.0.0.1 -U postgres -d virgodb -tAc \"{query}\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true,
            };
            info.EnvironmentVariables["PGPASSWORD"] = "postgres";
            using (var p = Process.Start(info))
            {
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // The exit code is not read, and a query that prints nothing returns an empty
                // string.
                return output.Trim();
            }
        }
    }
}
