/*
 * Runs the process-chamber jobs for PMA and PMB from the program's console against the simulators,
 * through the RtHostSession held by the RunningRt fixture. Helpers parse the data objects the
 * console prints, such as "Type {A=1, B=x}", into fields and numbers. Ready and PumpedDown bring a
 * chamber to a known starting state: aborted or reset if needed, homed, with the dry pump on, and
 * optionally pumped below 50. Each job then sends commands and checks states, log lines, device
 * fields or counters. Settings, faults and wafers a test changes are put back in finally blocks or
 * at the end of the test, because every test shares one running program.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace VirgoRT.Tests
{
    /// <summary>Process-chamber jobs (JOBS.md B1-B17) run from the console on the simulators.</summary>
    public class PmJobTests : IClassFixture<RunningRt>
    {
        private readonly RtHostSession rt;

        public PmJobTests(RunningRt fixture) { rt = fixture.Rt; }

        // ---- helpers -------------------------------------------------------------------------

        /// <summary>A field of a data object as RtHost prints it ("Type {A=1, B=x}").</summary>
        private static string Field(string data, string name)
        {
            // The name must follow a space or "{", and the value ends at the next comma or "}".
            // For example, Field("Type {A=1, B=x}", "B") gives "x". A missing field or null data
            // gives null.
            var m = Regex.Match(data ?? "", "[ {]" + name + "=([^,}]*)");
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>
        /// Values are parsed with the invariant culture, matching how the program prints them.
        /// </summary>
        private double Number(string data) => double.Parse(data, CultureInfo.InvariantCulture);

        private double Pressure(string pm) => Number(rt.Poll(pm + ".PressureGauge.Value"));

        /// <summary>Runs the operation, then waits until the chamber is back in Idle.</summary>
        private void RunToIdle(string line, int seconds)
        {
            // The first three characters of the line give the module whose state is awaited, so
            // "PMA.Home" waits on PMA.
            rt.RunToIdle(line.Substring(0, 3), line, seconds);
        }

        /// <summary>Chamber homed (Idle, no alarm) with its dry pump running.</summary>
        private void Ready(string pm)
        {
            var state = rt.Poll(pm + ".FsmState");
            // A chamber busy in any other state is aborted first. The short sleeps give the state
            // machine time to move before the state is read again.
            if (state != "Idle" && state != "Init" && state != "Error") { rt.Do(pm + ".PM_Abort"); Thread.Sleep(500); state = rt.Poll(pm + ".FsmState"); }
            if (state == "Error") { rt.Do(pm + ".PM_Reset"); Thread.Sleep(300); state = rt.Poll(pm + ".FsmState"); }
            // Init and Error (after the reset) both end up homed here.
            if (state != "Idle") RunToIdle(pm + ".Home", 30);
            if (Field(rt.Poll(pm + ".DryPump.DeviceData"), "IsOn") != "True") RunToIdle(pm + ".PM_Pump", 30);
            Assert.Equal("True", Field(rt.Poll(pm + ".DryPump.DeviceData"), "IsOn"));
        }

        private void PumpedDown(string pm)
        {
            Ready(pm);
            RunToIdle(pm + ".PM_Pumping", 60);
            // The bound is a reading of the chamber's pressure gauge.
            Assert.True(Pressure(pm) < 50);
        }

        private string Wafer(string pm) => rt.Poll("WaferManager." + pm);

        /// <summary>Reads a value until it is within [low, high] (the simulated plant ramps); returns the last read.</summary>
        private double Settled(Func<double> read, double low, double high, int seconds = 5)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            double value;
            while (((value = read()) < low || value > high) && DateTime.Now < end) Thread.Sleep(300);
            return value;
        }

        // ---- jobs ----------------------------------------------------------------------------

        [Fact]
        public void HomePumpPumpDownAndVentBothChambers()
        {
            foreach (var pm in new[] { "PMA", "PMB" })
            {
                RunToIdle(pm + ".Home", 30);
                // After homing, the lift pin is down and the slit door is closed.
                Assert.Equal("False", Field(rt.Poll(pm + ".LiftPin.DeviceData"), "OpenFeedback"));
                Assert.Equal("True", Field(rt.Poll(pm + ".SlitDoor.DeviceData"), "CloseFeedback"));
                PumpedDown(pm);
                RunToIdle(pm + ".PM_Venting", 60);
                // After venting, the gauge reads above 700000.
                Assert.True(Pressure(pm) > 700000);
            }
        }

        [Fact]
        public void DryPumpOnTimeIsCountedInDays()
        {
            foreach (var pm in new[] { "PMA", "PMB" })      // Sky and Edwards pumps
            {
                Ready(pm);
                double before = Number(rt.Poll(pm + ".PumpOnTime"));
                Thread.Sleep(4000);
                // PumpOnTime counts days, so the difference times 86400 is seconds. Four seconds
                // of sleep add about 0.0000463 days, which is 4 s, and the band of 3 to 7 s allows
                // for polling delay.
                Assert.InRange((Number(rt.Poll(pm + ".PumpOnTime")) - before) * 86400, 3, 7);   // seconds run
            }
        }

        [Fact]
        public void CyclePurgeWaitsForEachPumpDown()
        {
            PumpedDown("PMB");
            Assert.True(rt.Do("PMB.PM_CyclePurge"));
            // The log line that ends the cycle purge is awaited for up to 90 s, because each phase
            // waits for its pump-down.
            Assert.NotNull(rt.WaitFor("PMB: Cycle purge: 完成", 90));
            // The last pump phase ends only below PurgePumpPressure (200 mTorr), not as soon as it opens.
            Assert.True(Pressure("PMB") < 200);
            Assert.Equal("Idle", rt.WaitData("PMB.FsmState", "Idle", 5));
        }

        [Fact]
        public void GasFlowRunsUntilAbortAndIsRefusedWithThePumpValveClosed()
        {
            PumpedDown("PMA");
            // The assertions bear out the first two values as the flows for MFC1 and MFC2; the
            // other three are zero.
            Assert.True(rt.Do("PMA.PM_GasFlow 100.0 50.0 0.0 0.0 0.0"));
            Assert.Equal("GasFlow", rt.WaitData("PMA.FsmState", "GasFlow", 10));
            Assert.InRange(Settled(() => Number(Field(rt.Poll("PMA.MfcGas1"), "FeedBack")), 95, 105), 95, 105);
            Assert.InRange(Settled(() => Number(Field(rt.Poll("PMA.MfcGas2"), "FeedBack")), 45, 55), 45, 55);
            Assert.False(rt.Do("PMA.PM_Pumping"));          // no pump-down while gas flows
            Assert.True(rt.Do("PMA.PM_Abort"));
            Assert.NotNull(rt.WaitFor("PMA: Flow gas: Close valve and stop to flow MFC", 10));
            Assert.Equal("Idle", rt.WaitData("PMA.FsmState", "Idle", 5));
            // The flow ramps down after the valves close, so the test waits 3 s before checking
            // that MFC1 reads below 5.
            Thread.Sleep(3000);
            Assert.True(Number(Field(rt.Poll("PMA.MfcGas1"), "FeedBack")) < 5);

            RunToIdle("PMA.PM_Venting", 60);
            Assert.True(rt.Do("PMA.PM_GasFlow 100.0 0.0 0.0 0.0 0.0"));
            // After venting, the pump valve is closed, so the command is accepted but the job
            // stops at once with this log line and the chamber stays Idle.
            Assert.NotNull(rt.WaitFor("PMA: Flow gas stopped: Pump 阀没有打开", 10));
            Assert.Equal("Idle", rt.Poll("PMA.FsmState"));
        }

        [Fact]
        public void GasFlowOutsideTheRecipeBandIsOutOfTolerance()
        {
            PumpedDown("PMA");
            try
            {
                // Recipe alarm band 5 % of 100 = 5 sccm (tighter than the config's 10); the reading halves to 50.
                Assert.True(rt.Do("PMA.MfcGas1.SetRecipeTolerance 0 \"0\" \"5\""));
                // A factor of 2 halves the reading, so a set point of 100 reads 50. That is 50 off
                // target, well outside the 5 sccm band.
                Assert.True(rt.Do("SetIntValue PMA.MfcGas1.FlowRegulationFactor 2"));
                Assert.True(rt.Do("PMA.PM_GasFlow 100.0 0.0 0.0 0.0 0.0"));
                Assert.Equal("True", rt.WaitData("PMA.MfcGas1.IsOutOfTolerance", "True", 20));   // after MfcAlarmTime (10 s)
            }
            finally
            {
                // Each setting is undone in reverse order. Then any running flow is aborted, MFC1
                // is set to 0, and the chamber is reset if it has ended up in Error.
                rt.Do("SetIntValue PMA.MfcGas1.FlowRegulationFactor 1");
                rt.Do("PMA.MfcGas1.SetRecipeTolerance 0 \"0\" \"0\"");
                if (rt.Poll("PMA.FsmState") == "GasFlow") rt.Do("PMA.PM_Abort");
                rt.Do("PMA.MfcGas1 \"0\"");                                     // the alarm may have left it flowing in Error
                // WaitData returns the last state it read after 2 s, so an Error state is seen
                // here and reset.
                if (rt.WaitData("PMA.FsmState", "Idle", 2) == "Error") rt.Do("PMA.PM_Reset");
            }
        }

        [Fact]
        public void RfPowerIsOnForItsTimeThenOff()
        {
            foreach (var pm in new[] { "PMA", "PMB" })
            {
                PumpedDown(pm);
                // Only PMA has a bias generator counter; for PMB the start value is 0 and is not
                // used.
                double rfOn = Number(rt.Poll(pm + ".RfOnTime")), biasOn = pm == "PMA" ? Number(rt.Poll("PMA.BiasRfOnTime")) : 0;
                var on = DateTime.Now;
                // The assertions bear out 100 as the RF forward power and 50 as the bias forward
                // power, and the chamber goes back to Idle within 10 s of the start.
                Assert.True(rt.Do(pm + ".PM_RfPower 100.0 50.0 3.0 1 40.0 60.0"));
                Assert.NotNull(rt.WaitFor(pm + ": RF Power: 放电开始", 10));
                Thread.Sleep(1500);
                Assert.Equal("RfPower", rt.Poll(pm + ".FsmState"));
                var rf = rt.Poll(pm + ".Rf.DeviceData");
                Assert.Equal("100", Field(rf, "ForwardPower"));
                Assert.True(TimeSpan.Parse(Field(rf, "PowerOnElapsedTime")) <= DateTime.Now - on);   // the on-time never runs ahead
                Assert.Equal("50", Field(rt.Poll(pm + ".BiasRf.DeviceData"), "ForwardPower"));
                Assert.Equal("Idle", rt.WaitData(pm + ".FsmState", "Idle", 10));
                Thread.Sleep(1500);                                 // generator status is read every second
                Assert.Equal("False", Field(rt.Poll(pm + ".Rf.DeviceData"), "IsRfOn"));
                // The on-time counters are kept in days, so they are converted to seconds. A run
                // of about 3 s falls inside 1 to 8 s.
                Assert.InRange((Number(rt.Poll(pm + ".RfOnTime")) - rfOn) * 86400, 1, 8);         // on-time counted in days
                if (pm == "PMA") Assert.InRange((Number(rt.Poll("PMA.BiasRfOnTime")) - biasOn) * 86400, 1, 8);   // the Comet bias RF
            }
        }

        [Fact]
        public void CometBiasRfSetPointMatchPresetAndOnTime()
        {
            Ready("PMA");
            try
            {
                // Calibrated: 100 W asked is 200 W at the generator; the echoed set point reads back as 100 W.
                Assert.True(rt.Do("SetIntValue PMA.BiasRf.CalibrationTable \"0#0;100#200\""));
                Assert.True(rt.Do("SetIntValue PMA.BiasRf.EnableCalibration true"));
                Assert.True(rt.Do("PMA.BiasRf.SetPower \"100\""));
                Thread.Sleep(300);
                Assert.Equal("100", Field(rt.Poll("PMA.BiasRf.DeviceData"), "PowerSetPoint"));
            }
            finally
            {
                rt.Do("SetIntValue PMA.BiasRf.EnableCalibration false");
                rt.Do("SetIntValue PMA.BiasRf.CalibrationTable \"\"");
            }

            // Preset match mode takes C1/C2 set points.
            Assert.True(rt.Do("PMA.BiasRf.SetMatchProcessMode Preset"));
            Assert.True(rt.Do("PMA.BiasRf.SetMatchPositionC1 \"30\""));
            Thread.Sleep(300);
            var match = rt.Poll("PMA.BiasRf.DeviceData");
            Assert.Equal("1", Field(match, "MatchPresetMode"));                  // MatchingAutoMode.Preset
            Assert.Equal("30", Field(match, "MatchPositionC1SetPoint"));
            // C1 is moved back to 50; this value is not checked.
            Assert.True(rt.Do("PMA.BiasRf.SetMatchPositionC1 \"50\""));

            // The on-time shown never runs ahead of the time since the RF on command.
            Assert.True(rt.Do("PMA.BiasRf.SetPower \"50\""));
            var on = DateTime.Now;
            Assert.True(rt.Do("PMA.BiasRf.SetPowerOnOff \"true\""));
            try
            {
                // For 3 s after the on command, the shown on-time is read every 200 ms and is only
                // compared while IsRfOn is True.
                while (DateTime.Now < on.AddSeconds(3))
                {
                    var data = rt.Poll("PMA.BiasRf.DeviceData");
                    var hms = Field(data, "PowerOnElapsedTime").Split(':');
                    // The elapsed time is printed as hours:minutes:seconds and converted to
                    // seconds. For example, "00:01:05" gives 65.
                    var shown = int.Parse(hms[0]) * 3600 + int.Parse(hms[1]) * 60 + int.Parse(hms[2]);
                    if (Field(data, "IsRfOn") == "True")
                        Assert.True(shown <= (DateTime.Now - on).TotalSeconds, $"{shown} s shown {(DateTime.Now - on).TotalSeconds:0.0} s after RF on");
                    Thread.Sleep(200);
                }
            }
            finally { rt.Do("PMA.BiasRf.SetPowerOnOff \"false\""); }
        }

        [Fact]
        public void HeatingReachesTheTemperature()
        {
            Ready("PMA");
            RunToIdle("PMA.PM_Heating 27.0", 90);   // chiller, within System.MaxTemperatureToleranceToTarget (5)
            var chiller = rt.Poll("PMA.Chiller.DeviceData");
            Assert.Equal("27", Field(chiller, "SetPoint"));
            // The band of 22 to 32 is the 27 set point plus or minus the 5-degree tolerance.
            Assert.InRange(Number(Field(chiller, "CoolantOutletFeedBack")), 22, 32);
        }

        [Fact]
        public void ChillerAlarmIsReportedUntilItClears()
        {
            Ready("PMA");
            Assert.StartsWith("OK", RtHostSession.Sims("fault PMA-Chiller 27"));   // maintenance of pump, a warning
            try
            {
                // The error flag and the IsError field in DeviceData both show the fault while it
                // is active.
                Assert.Equal("True", rt.WaitData("PMA.Chiller.IsError", "True", 5));
                Assert.Equal("True", Field(rt.Poll("PMA.Chiller.DeviceData"), "IsError"));
            }
            finally { RtHostSession.Sims("fault PMA-Chiller clear"); }
            Assert.Equal("False", rt.WaitData("PMA.Chiller.IsError", "False", 5));
            Assert.Equal("False", Field(rt.Poll("PMA.Chiller.DeviceData"), "IsError"));
        }

        [Fact]
        public void LeakCheckStoresAResultThatCanBeDeleted()
        {
            Ready("PMB");
            RunToIdle("PMB.PM_LeakCheck 2", 60);
            var list = rt.Poll("PMB.LeakCheckResultList");
            // Field takes the first Guid in the list text; the LeakCheckTime of the same list is
            // expected to read 2.
            var guid = Field(list, "Guid");
            Assert.NotNull(guid);
            Assert.Equal("2", Field(list, "LeakCheckTime"));
            Assert.True(rt.Do("PMB.PM_DeleteLeakCheck " + guid));
            Thread.Sleep(500);
            // The deleted guid has to vanish from the list within half a second.
            Assert.DoesNotContain(guid, rt.Poll("PMB.LeakCheckResultList"));
        }

        [Fact]
        public void MfcVerificationMeasuresTheRateOfRise()
        {
            Ready("PMA");
            RunToIdle("PMA.PM_MFCVerification MFC2 100.0f 1", 120);
            var result = rt.Poll("PMA.MfcGas2.VerificationResult");
            Assert.Equal("True", Field(result, "Success"));
            // The measured flow must be within 10 % of the 100 sccm asked for.
            Assert.InRange(Number(Field(result, "ActualFlow")), 90, 110);

            // All MFCs: ten points each; it starts on the first enabled MFC and stops on abort.
            Assert.True(rt.Do("PMA.PM_AllMFCVerification [MFC1,MFC2,MFC3,MFC4] [false,false,true,false]"));
            Assert.NotNull(rt.WaitFor("PMA: MFC Verification: Set gas 2 flow to 50 sccm", 60));
            Assert.Equal("AllMFCVerification", rt.Poll("PMA.FsmState"));
            // Aborting is the only way this check ends the all-MFC run; it must bring the chamber
            // back to Idle within 10 s.
            RunToIdle("PMA.PM_Abort", 10);
        }

        [Fact]
        public void LiftAndGuidePinsMove()
        {
            Ready("PMB");
            RunToIdle("PMB.PM_MoveLiftPin 1", 10);                // MovementPosition.Up
            Assert.Equal("True", Field(rt.Poll("PMB.LiftPin.DeviceData"), "OpenFeedback"));
            RunToIdle("PMB.PM_MoveLiftPin 2", 10);
            Assert.Equal("True", Field(rt.Poll("PMB.LiftPin.DeviceData"), "CloseFeedback"));
            RunToIdle("PMB.PM_MoveGuidePin 6 1", 10);             // WS6 (System.MidWafer) up
            // The guide pin feedback comes after the job ends, so the test waits 800 ms before
            // reading it.
            Thread.Sleep(800);
            Assert.Equal("True", Field(rt.Poll("PMB.PinMedium.DeviceData"), "OpenFeedback"));
            RunToIdle("PMB.PM_MoveGuidePin 6 2", 10);
            Thread.Sleep(800);
            Assert.Equal("True", Field(rt.Poll("PMB.PinMedium.DeviceData"), "CloseFeedback"));
        }

        [Fact]
        public void PrepareTransferVentsAndSetsThePinsForTheWaferSize()
        {
            PumpedDown("PMA");
            // The chamber is vented to atmosphere with the lift pins down before the robot places
            // a wafer.
            RunToIdle("PMA.PrepareTransfer ARM_PLACE_WAFER", 60);     // size of the wafer on the robot, if any
            Assert.True(Pressure("PMA") > 700000);
            Assert.Equal("True", Field(rt.Poll("PMA.LiftPin.DeviceData"), "CloseFeedback"));
            // Pick: the size of the chamber's slot; only the System small/mid sizes raise a guide pin.
            RunToIdle("PMA.PrepareTransfer Pick", 30);
            Assert.Equal("True", Field(rt.Poll("PMA.LiftPin.DeviceData"), "OpenFeedback"));
            var size = rt.Poll("PMA.WaferSize");
            // A pin is expected up only for its own size: the small pin for WS4 and the medium pin
            // for WS6. Any other size leaves both down.
            Assert.Equal(size == "WS4" ? "True" : "False", Field(rt.Poll("PMA.PinSmall.DeviceData"), "OpenFeedback"));
            Assert.Equal(size == "WS6" ? "True" : "False", Field(rt.Poll("PMA.PinMedium.DeviceData"), "OpenFeedback"));
            RunToIdle("PMA.TransferHandoff Place", 10);               // pins down for the hand-off
            // The lift pin feedback comes after the hand-off job ends, so the test waits before
            // reading it.
            Thread.Sleep(800);
            Assert.Equal("True", Field(rt.Poll("PMA.LiftPin.DeviceData"), "CloseFeedback"));
        }

        [Fact]
        public void RecipeRunsPreProcessStepsAndPostProcessAndCompletesTheWafer()
        {
            var recipe = TestFiles.WriteRecipe("PMB", "PmJob2Steps", 1, steps: 2);
            Ready("PMB");
            // Deleting first makes the no-wafer case certain; the run command is still accepted,
            // and the refusal shows only in the log.
            rt.Do("DeleteWafer PMB 0");
            Assert.True(rt.Do("PMB.PM_RunRecipe " + recipe));   // no wafer: refused by pre-process
            Assert.NotNull(rt.WaitFor("can not run process, no wafer at PMB", 10));
            Assert.Equal("Idle", rt.WaitData("PMB.FsmState", "Idle", 5));

            Assert.True(rt.Do("CreateWafer PMB 0"));
            // The processed-wafer counter is read before the run and must be exactly one higher
            // after it completes.
            var count = int.Parse(rt.Poll("PMB.ProcessedWaferCount"));
            Assert.True(rt.Do("PMB.PM_RunRecipe " + recipe));
            Assert.NotNull(rt.WaitFor("Event: PM2RecipeStart", 60));
            Assert.Contains("InProcess", Wafer("PMB"));
            Assert.NotNull(rt.WaitFor("Event: PM2RecipeStepStart .*RecipeStepNumber: 2", 20));
            // StepNo follows the running step, so it reads 2 once the second step's start event
            // has been seen.
            Assert.Equal("2", rt.Poll("PMB.StepNo"));
            Assert.NotNull(rt.WaitFor("Event: PM2RecipeComplete", 20));
            Assert.Equal("Idle", rt.WaitData("PMB.FsmState", "Idle", 60));
            Assert.Contains("Completed", Wafer("PMB"));
            Assert.Equal(count + 1, int.Parse(rt.Poll("PMB.ProcessedWaferCount")));
            Assert.True(Pressure("PMB") > 700000);                    // vented at the end
            rt.Do("DeleteWafer PMB 0");
        }

        [Fact]
        public void PostProcessSwitchesBiasRfOffAfterBiasIsDisabled()
        {
            // The same recipe writer is used with purge switched off, so post-process goes
            // straight to switching the generators off.
            var recipe = TestFiles.WriteRecipe("PMA", "PmJobBias", 4, headAttributes: "PurgeActive=\"false\"");
            Ready("PMA");
            rt.Do("DeleteWafer PMA 0");
            Assert.True(rt.Do("CreateWafer PMA 0"));
            Assert.True(rt.Do("PMA.PM_RunRecipe " + recipe));
            Assert.NotNull(rt.WaitFor("Event: PM1RecipeStepStart", 60));
            Thread.Sleep(1500);                                       // generator status is read every second
            Assert.Equal("True", Field(rt.Poll("PMA.BiasRf.DeviceData"), "IsRfOn"));
            try
            {
                // Turning bias off while the step runs must still switch the bias generator off in
                // post-process; the log line marks it.
                Assert.True(rt.Do("SetIntValue PMA.BiasRf.EnableBiasRF false"));
                Assert.NotNull(rt.WaitFor("PMA: RF Power: 放电停止", 30));
                Thread.Sleep(1500);
                Assert.Equal("False", Field(rt.Poll("PMA.BiasRf.DeviceData"), "IsRfOn"));
            }
            finally { rt.Do("SetIntValue PMA.BiasRf.EnableBiasRF true"); }
            Assert.Equal("Idle", rt.WaitData("PMA.FsmState", "Idle", 60));
            rt.Do("DeleteWafer PMA 0");
        }

        [Fact]
        public void PostProcessFailsAtOnceWhenTheVentFailsWhileThePinsGoUp()
        {
            var recipe = TestFiles.WriteRecipe("PMA", "PmJobPinsUp", 1, headAttributes: "PurgeActive=\"false\" VentingPinState=\"Up\"");
            var file = Path.Combine(TestFiles.RecipeRoot, "PMA", "Process", "PmJobPinsUp.rcp");
            // Every SetPower attribute in the written recipe is set to 0, so no generator runs in
            // any step.
            File.WriteAllText(file, Regex.Replace(File.ReadAllText(file), "SetPower=\"[0-9]+\"", "SetPower=\"0\""));   // no RF: the vent may start at once
            Ready("PMA");
            rt.Do("DeleteWafer PMA 0");
            Assert.True(rt.Do("CreateWafer PMA 0"));
            Assert.True(rt.Do("SetIntValue PMA.VentTime 0.5"));      // too short to reach atmosphere
            try
            {
                Assert.True(rt.Do("PMA.PM_RunRecipe " + recipe));
                Assert.NotNull(rt.WaitFor("PMA: Vent stopped: ATM", 90));
                // Error must come within 10 s of the vent failure, well before the step's time.
                Assert.Equal("Error", rt.WaitData("PMA.FsmState", "Error", 10));   // not after the step's 60 s
                Assert.Contains("Failed", Wafer("PMA"));
            }
            finally { rt.Do("SetIntValue PMA.VentTime 30"); }
            // Reset only works after VentTime has been restored; the wafer is then removed.
            Assert.True(rt.Do("PMA.PM_Reset"));
            Assert.Equal("Idle", rt.WaitData("PMA.FsmState", "Idle", 5));
            rt.Do("DeleteWafer PMA 0");
        }

        [Fact]
        public void RecipeStepCanBeSkippedAndTheRecipeAborted()
        {
            // Steps of 60 s leave time to skip and abort while a step is running.
            var recipe = TestFiles.WriteRecipe("PMA", "PmJobLong", 60, steps: 2);
            Ready("PMA");
            rt.Do("DeleteWafer PMA 0");
            Assert.True(rt.Do("CreateWafer PMA 0"));
            Assert.True(rt.Do("PMA.PM_RunRecipe " + recipe));
            Assert.NotNull(rt.WaitFor("Event: PM1RecipeStepStart .*RecipeStepNumber: 1", 60));
            Assert.True(rt.Do("PMA.PM_SkipRecipeStep"));
            Assert.NotNull(rt.WaitFor("Event: PM1RecipeStepStart .*RecipeStepNumber: 2", 10));
            Assert.Equal("2", rt.Poll("PMA.StepNo"));
            Assert.True(rt.Do("PMA.PM_AbortRecipe"));
            // Aborting the recipe passes through PostProcess, and by then the RF generator is
            // already off.
            Assert.Equal("PostProcess", rt.WaitData("PMA.FsmState", "PostProcess", 10));
            Assert.Equal("False", Field(rt.Poll("PMA.Rf.DeviceData"), "IsRfOn"));
            Assert.Equal("Idle", rt.WaitData("PMA.FsmState", "Idle", 60));
            // An aborted run marks the wafer Failed.
            Assert.Contains("Failed", Wafer("PMA"));
            rt.Do("DeleteWafer PMA 0");
        }

        [Fact]
        public void RecipeLoopRunsAllItsPassesAfterARunAbortedInsideIt()
        {
            var recipe = TestFiles.WriteRecipe("PMA", "PmJobLoop", 2, steps: 2, headAttributes: "PurgeActive=\"false\"");
            var file = Path.Combine(TestFiles.RecipeRoot, "PMA", "Process", "PmJobLoop.rcp");
            var loop = new Regex("Loop=\"\"");
            // The inner Replace changes the first empty Loop attribute to "Loop 3", and the outer
            // one changes the next empty one to "Loop End". Steps 1 and 2 therefore form a loop
            // that runs three times.
            File.WriteAllText(file, loop.Replace(loop.Replace(File.ReadAllText(file), "Loop=\"Loop 3\"", 1), "Loop=\"Loop End\"", 1));
            Ready("PMA");
            rt.Do("DeleteWafer PMA 0");
            Assert.True(rt.Do("CreateWafer PMA 0"));
            Assert.True(rt.Do("PMA.PM_RunRecipe " + recipe));
            Assert.NotNull(rt.WaitFor("Event: PM1RecipeStepStart .*RecipeStepNumber: 1", 60));
            // Seeing step 1 start twice proves the loop is running its second pass before the
            // abort.
            Assert.NotNull(rt.WaitFor("Event: PM1RecipeStepStart .*RecipeStepNumber: 1", 10));   // second pass
            Assert.True(rt.Do("PMA.PM_AbortRecipe"));
            Assert.Equal("Idle", rt.WaitData("PMA.FsmState", "Idle", 60));

            Assert.True(rt.Do("PMA.PM_RunRecipe " + recipe));
            for (int pass = 1; pass <= 3; pass++)
                Assert.Contains("StepStart", rt.WaitFor("Event: PM1Recipe(StepStart .*RecipeStepNumber: 1|Complete)", 60));
            Assert.NotNull(rt.WaitFor("Event: PM1RecipeComplete", 20));
            Assert.Equal("Idle", rt.WaitData("PMA.FsmState", "Idle", 60));
            rt.Do("DeleteWafer PMA 0");
        }

        [Fact]
        public void ModesOnlineNeedsAutoAndManualGoesOffline()
        {
            Ready("PMB");
            Assert.True(rt.Do("PMB.PM_ManualFunction"));
            Assert.True(rt.Do("PMB.PM_OnlineMode"));
            // In manual function, going online is accepted as a command, but only a log line
            // follows and IsOnline stays False.
            Assert.NotNull(rt.WaitFor("PMB in manual mode，can not set online", 5));
            Assert.Equal("False", rt.Poll("PMB.IsOnline"));
            Assert.True(rt.Do("PMB.PM_AutoFunction"));
            Assert.True(rt.Do("PMB.PM_OnlineMode"));
            Assert.Equal("True", rt.WaitData("PMB.IsOnline", "True", 5));
            Assert.True(rt.Do("PMB.PM_OfflineMode"));
            Assert.Equal("False", rt.WaitData("PMB.IsOnline", "False", 5));
            Assert.True(rt.Do("PMB.PM_OnlineMode"));
            // Switching back to manual function while online also takes the chamber offline and
            // out of auto mode.
            Assert.True(rt.Do("PMB.PM_ManualFunction"));
            Assert.Equal("False", rt.WaitData("PMB.IsOnline", "False", 5));
            Assert.Equal("False", rt.Poll("PMB.IsAutoMode"));
        }

        [Fact]
        public void LidLocksAndUnlocks()
        {
            Ready("PMA");
            Assert.True(rt.Do("PMA.PM_LockLid"));
            Assert.Equal("True", rt.WaitData("PMA.Lid.IsLocked", "True", 5));
            Assert.True(rt.Do("PMA.PM_UnlockLid"));
            Assert.Equal("False", rt.WaitData("PMA.Lid.IsLocked", "False", 5));
        }

        [Fact]
        public void GeneratorAlarmMovesTheChamberToErrorAndResetClearsIt()
        {
            Ready("PMA");
            Assert.StartsWith("OK", RtHostSession.Sims("fault PMA-Rf 3"));
            try
            {
                // The generator fault takes the chamber to Error within 15 s and sets IsAlarm.
                Assert.Equal("Error", rt.WaitData("PMA.FsmState", "Error", 15));
                Assert.Equal("True", rt.Poll("PMA.IsAlarm"));
                Assert.False(rt.Do("PMA.PM_Pumping"));                  // refused in Error
            }
            finally { RtHostSession.Sims("fault PMA-Rf clear"); }
            // After the fault clears, the test waits 1.5 s so the generator status read by the
            // program is no longer faulted before the reset.
            Thread.Sleep(1500);
            Assert.True(rt.Do("PMA.PM_Reset"));
            Assert.Equal("Idle", rt.WaitData("PMA.FsmState", "Idle", 5));
            Assert.Equal("False", rt.Poll("PMA.IsAlarm"));
        }

        [Fact]
        public void ChamberDeviceOperationsReachTheDevices()
        {
            PumpedDown("PMB");
            // The DeviceOperation form and the direct form, at 892, reach the same pressure
            // control; each position must be read back within 1 of the request.
            Assert.True(rt.Do("DeviceOperation PMB PressureControl.SetTVMode PositionCtrl"));
            Assert.True(rt.Do("DeviceOperation PMB PressureControl.SetTvPosition 40"));
            Thread.Sleep(1500);
            Assert.InRange(Number(rt.Poll("PMB.ThrottleValve.PositionFeedback")), 39, 41);
            Assert.True(rt.Do("PMB.PressureControl.SetTvPosition \"60\""));
            Thread.Sleep(1500);
            Assert.InRange(Number(rt.Poll("PMB.ThrottleValve.PositionFeedback")), 59, 61);

            Assert.True(rt.Do("PMB.match.SetMatchPosition 30.0 70.0"));
            Thread.Sleep(2500);                                          // match reports its position every second
            // The match reports positions without decimals, so 30.0 and 70.0 read back as "30" and
            // "70".
            Assert.Equal("30", rt.Poll("PMB.match.C1"));
            Assert.Equal("70", rt.Poll("PMB.match.C2"));
            Assert.True(rt.Do("PMB.match.SetMatchProcessMode Manual"));          // the status line reports it in bit 7
            Assert.Equal("Man", rt.WaitData("PMB.match.MatchWorkMode", "Man", 5));
            Assert.True(rt.Do("PMB.match.SetMatchProcessMode Auto"));
            Assert.Equal("Auto", rt.WaitData("PMB.match.MatchWorkMode", "Auto", 5));

            Assert.True(rt.Do("PMB.Rf.SetPower \"150\""));
            Assert.True(rt.Do("PMB.Rf.SetPowerOnOff \"true\""));
            Thread.Sleep(1500);
            // Forward power is read from DeviceData 1.5 s after switching on; the generator is
            // then switched off again.
            Assert.Equal("150", Field(rt.Poll("PMB.Rf.DeviceData"), "ForwardPower"));
            Assert.True(rt.Do("PMB.Rf.SetPowerOnOff \"false\""));

            Assert.True(rt.Do("PMB.MfcGas3.Ramp 80.0"));
            Thread.Sleep(1500);
            // The ramp to 80 must read within 5 of the target after 1.5 s.
            Assert.InRange(Number(Field(rt.Poll("PMB.MfcGas3"), "FeedBack")), 75, 85);
            Assert.True(rt.Do("PMB.MfcGas3 \"0\""));                   // gas stick: flow 0 closes the line

            Assert.True(rt.Do("PMB.HeaterChamber.Ramp \"35\""));
            Assert.True(rt.Do("PMB.HeaterChamber.SetPowerOnOff \"true\""));
            Thread.Sleep(3000);
            // The heater only has to warm past 25 within 3 s, not reach 35; it is then switched
            // off.
            Assert.True(Number(rt.Poll("PMB.HeaterChamber.Temperature")) > 25);
            Assert.True(rt.Do("PMB.HeaterChamber.SetPowerOnOff \"false\""));

            Assert.True(rt.Do("PMB.SlitDoor.Open"));
            Thread.Sleep(1000);
            // Each slit door move is given 1 s before its feedback is read.
            Assert.Equal("True", Field(rt.Poll("PMB.SlitDoor.DeviceData"), "OpenFeedback"));
            Assert.True(rt.Do("PMB.SlitDoor.Close"));
            Thread.Sleep(1000);
            Assert.Equal("True", Field(rt.Poll("PMB.SlitDoor.DeviceData"), "CloseFeedback"));

            Assert.True(rt.Do("DeviceOperation PMB BoostPump.EnableSwitch 1"));
            // The enable set point is read from the device's data object right after the
            // operation.
            Assert.Equal("1", Field(rt.Poll("Device.PMB.BoostPump"), "EnableSetPoint"));
            Assert.True(rt.Do("DeviceOperation PMB BoostPump.EnableSwitch 0"));
            // A set point above the 16-bit range, within a raised maximum, reads back unchanged.
            Assert.True(rt.Do("SetIntValue PMB.BoostPump.PressureSetPointMaxValue 50000.0"));
            try
            {
                Assert.True(rt.Do("DeviceOperation PMB BoostPump.PressureSetPoint 40000"));
                Assert.Equal("40000", Field(rt.Poll("Device.PMB.BoostPump"), "PressureSetPoint"));
            }
            finally { rt.Do("SetIntValue PMB.BoostPump.PressureSetPointMaxValue 1000.0"); }
            // The set point goes back to 0 after the raised maximum has been restored.
            Assert.True(rt.Do("DeviceOperation PMB BoostPump.PressureSetPoint 0"));
        }
    }
}
