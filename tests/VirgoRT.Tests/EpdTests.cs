/*
 * Drives the PMA endpoint detector through the running program's console, the simulator control
 * channel and the process database. Both tests share the one RtHostSession held by the RunningRt
 * fixture. The first test runs a recipe whose only step ends by endpoint. It then checks the
 * detector's log lines, what the simulated service was told, and the process, step and FDC rows
 * written for that run. The second test takes the simulated service down, checks that the
 * connection flag drops and configuration is refused, then restores it and sends a configuration
 * that triggers. finally blocks return the chamber and the simulator to their starting state.
 */
using System;
using Xunit;

namespace VirgoRT.Tests
{
    /// <summary>The endpoint detector (C7) through the EPD simulator, and the records a recipe run writes (G1).</summary>
    public class EpdTests : IClassFixture<RunningRt>
    {
        private readonly RtHostSession _rt;

        public EpdTests(RunningRt fixture) { _rt = fixture.Rt; }

        [Fact]
        public void EndPointStepEndsOnTheTriggerAndTheRunIsRecorded()
        {
            // Every later step needs the detector connected, so the test waits up to 20 s for the
            // flag before touching the chamber.
            Assert.Equal("True", _rt.WaitData("PMA.EPD.IsConnected", "True", 20));
            // Homing runs only when the chamber is not already Idle, so a chamber left Idle by an
            // earlier test starts at once.
            if (_rt.Poll("PMA.FsmState") != "Idle")
            {
                Assert.True(_rt.Do("PMA.Home"));
                Assert.Equal("Idle", _rt.WaitData("PMA.FsmState", "Idle", 60));
            }
            // A wafer must sit in slot 0 for the recipe to run; the finally block deletes it
            // whatever the outcome.
            Assert.True(_rt.Do("CreateWafer PMA 0"));
            try
            {
                // The DeviceData text is searched for the pump's IsOn field, so pumping starts
                // only when the pump is off.
                if (!_rt.Poll("PMA.DryPump.DeviceData").Contains("IsOn=True"))
                {
                    Assert.True(_rt.Do("PMA.PM_Pump"));    // FsmState is still Idle until the chamber takes the message
                    Assert.Equal("IsOn=True", HostTests.WaitLine(() => _rt.Poll("PMA.DryPump.DeviceData"), "IsOn=True", 30));
                }
                // The recipe command is sent only once the chamber is back in Idle after pumping.
                Assert.Equal("Idle", _rt.WaitData("PMA.FsmState", "Idle", 30));
                // 20 s step: ended well before that only by the service's trigger (sent 3 s after StartByConfig)
                var recipe = TestFiles.WriteRecipe("PMA", "EpdStep", stepTime: 20, endByEndPoint: true);
                // The time is taken before the run command, so both the elapsed-time check and the
                // database window are measured from the request.
                var started = DateTime.Now;
                Assert.True(_rt.Do($"PMA.PM_RunRecipe \"{recipe}\""));
                // The detector's configuration line is the first sign that the endpoint step has
                // started, so this wait gets the longest timeout.
                Assert.NotNull(_rt.WaitFor("PMA EPD, EPD config .*AlgorithmType=Below_ABS_Value", 60));
                Assert.NotNull(_rt.WaitFor("PMA EPD, EPD: \\d+\\.\\S+ Triggered", 15));
                Assert.NotNull(_rt.WaitFor("Event: PM1RecipeComplete", 10));
                // Elapsed time is measured from the run command to RecipeComplete, so pre- and
                // post-process time are included in the 40 s bound.
                Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(40), "step not ended by the trigger");
                Assert.DoesNotContain("EPD step not triggered", _rt.Output);
                var service = RtHostSession.Sims("status EPD");
                Assert.Matches("StartByConfig channel \\d+ step0: ALG_FALL_VALUE criteria 100 wavelength 254", service);

                // Only a row that begins no earlier than 5 s before the command is accepted, so an
                // older run of the same recipe cannot match. For example, a start of 10:00:07
                // gives the bound 10:00:02. Single quotes in the recipe name are doubled for the
                // SQL literal. WaitLine keeps querying until the guid-plus-status text contains
                // Completed, and then returns just "Completed".
                var run = HostTests.WaitLine(() => Db.Scalar($"select guid || ' ' || process_status from process_data where recipe_name = '{recipe.Replace("'", "''")}' and process_begin_time >= '{started.AddSeconds(-5):yyyy-MM-dd HH:mm:ss}' order by process_begin_time desc limit 1"), "Completed");
                Assert.Equal("Completed", run);
                // The same name, ordered by newest begin time, yields the guid of the run just
                // checked; its step and FDC rows are counted next.
                var guid = Db.Scalar($"select guid from process_data where recipe_name = '{recipe.Replace("'", "''")}' order by process_begin_time desc limit 1");
                Assert.Equal("1", Db.Scalar($"select count(*) from recipe_step_data where process_data_guid = '{guid}' and step_name = 'Step1'"));
                Assert.NotEqual("0", Db.Scalar($"select count(*) from step_fdc_data where process_data_guid = '{guid}'"));
            }
            finally
            {
                _rt.WaitData("PMA.FsmState", "Idle", 60);
                _rt.Do("DeleteWafer PMA 0");
            }
        }

        [Fact]
        public void LosingTheServiceShowsDisconnectedAndRefusesConfig()
        {
            Assert.Equal("True", _rt.WaitData("PMA.EPD.IsConnected", "True", 20));
            try
            {
                // The simulator answers text starting with OK when it accepts the fault.
                Assert.StartsWith("OK", RtHostSession.Sims("fault EPD down"));
                Assert.Equal("False", _rt.WaitData("PMA.EPD.IsConnected", "False", 15));
                // The configuration is well formed, so a false result here comes from the lost
                // connection.
                Assert.False(_rt.Do("PMA.EPD.SetConfig 0 \"ExposureTime=10\""));
            }
            finally
            {
                // The fault is cleared in finally, so the other tests sharing the simulator find
                // the service up even if an assertion failed.
                RtHostSession.Sims("fault EPD clear");
            }
            Assert.Equal("True", _rt.WaitData("PMA.EPD.IsConnected", "True", 20));
            Assert.True(_rt.Do("PMA.EPD.SetConfig 0 \"ExposureTime=10;WaveLengthA=300;AlgorithmType=Below_ABS_Value;Criteria=50\""));
            Assert.NotNull(_rt.WaitFor("PMA EPD, EPD: \\d+\\.step0 Triggered", 10));
            // False here comes from a value that does not parse, not from the connection, which
            // was shown to be up just before.
            Assert.False(_rt.Do("PMA.EPD.SetConfig 0 \"ExposureTime=ten\""));        // not parsed, so not sent
        }
    }
}
