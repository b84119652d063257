/*
 * Drives EFEM robot, aligner and load-port operations as console commands against the EFEM
 * simulator and checks that the refusal and fault paths behave as expected. Each test first brings
 * the EFEM to Idle through EfemIdle and, when it uses a port, homes that port through PortHomed.
 * Most steps go through Run, which waits for the named state machine to return to Idle and then
 * checks FsmPrevState, so each step also proves which busy state it passed through. Faults,
 * carrier removal and slot maps are set up with text commands through RtHostSession.Sims before
 * the operation they target. Because xUnit shares one RunningRt fixture across every test in the
 * class, the finally blocks put carriers, maps, carrier IDs and timeouts back so that the next
 * test starts from the same state.
 */
using System;
using System.Threading;
using Xunit;

namespace VirgoRT.Tests
{
    /// <summary>
    /// EFEM, robot, aligner and load-port jobs run from the console against the EFEM simulator,
    /// and the error paths: NAK/CAN/ABS replies, replies that never come, refusals.
    /// Each test leaves the EFEM idle and both ports unloaded with a carrier on them.
    /// </summary>
    public class EfemTests : IClassFixture<RunningRt>
    {
        /// <summary>
        /// One character per slot, with '1' for an occupied slot, indexed from slot 1. For example,
        /// "1010…" gives wafers in slots 1 and 3, as the map test below checks.
        /// </summary>
        private const string AllWafers = "1111111111111111111111111";
        private readonly RtHostSession rt;

        public EfemTests(RunningRt fixture)
        {
            rt = fixture.Rt;
        }

        /// <summary>EFEM connected, homed once (the simulator refuses robot moves before), not in Error.</summary>
        private void EfemIdle()
        {
            // Polls every 500 ms, up to 20 times (about 10 s), while the state is still Unknown.
            var state = rt.Poll("EFEM.FsmState");
            for (int i = 0; i < 20 && state == "Unknown"; i++)
            {
                Thread.Sleep(500);
                state = rt.Poll("EFEM.FsmState");
            }
            // Init is resolved by HomeAll, because the simulator refuses robot moves before
            // homing; any other non-Idle state, such as Error, is resolved by Recover. Either way
            // the method then waits up to 15 s for Idle.
            if (state == "Init")
                Assert.True(rt.Do("EFEM.HomeAll"));
            else if (state != "Idle")
                Assert.True(rt.Do("EFEM.Recover"));
            Assert.Equal("Idle", rt.WaitData("EFEM.FsmState", "Idle", 15));
        }

        /// <summary>Runs an operation and waits until the state machine (EFEM, LPA, LPB) is back in Idle, coming from prevState.</summary>
        private void Run(string fsm, string op, string prevState)
        {
            // Waits up to 15 s for Idle, then checks FsmPrevState so that the return to Idle is
            // tied to the busy state this operation should have entered.
            rt.RunToIdle(fsm, op, 15);
            Assert.Equal(prevState, rt.Poll($"{fsm}.FsmPrevState"));
        }

        private void Efem(string op, string prevState) => Run("EFEM", op, prevState);

        /// <summary>
        /// The port name is both the state machine and the command prefix, so Port("LPA", "Load",
        /// "Loading") runs "LPA.Load" and expects the state "Loading".
        /// </summary>
        private void Port(string lp, string op, string prevState) => Run(lp, $"{lp}.{op}", prevState);

        private void PortHomed(string lp)
        {
            // A port left in Error by an earlier test is reset first, because homing is expected
            // to pass through Homing.
            if (rt.Poll($"{lp}.FsmState") == "Error")
                rt.Do($"{lp}.Reset");
            Port(lp, "Home", "Homing");
        }

        /// <summary>
        /// Asserts that the SetIntValue command is accepted; the tests use it to shorten motion
        /// timeouts and later restore them.
        /// </summary>
        private void SetTimeout(string key, int seconds) => Assert.True(rt.Do($"SetIntValue {key} {seconds}"));

        [Fact]
        public void HomeAllHomesTheEfemThenItGoesOnline()
        {
            EfemIdle();
            // HomeAll is expected to pass through the state named Orgshing, and the simulator's
            // status line must then start with "OK homed".
            Efem("EFEM.HomeAll", "Orgshing");
            Assert.StartsWith("OK homed", RtHostSession.Sims("status EFEM"));
            Assert.True(rt.Do("EFEM.Online false"));
            Assert.True(rt.Do("EFEM.Online"));
            Assert.True(rt.Do("EFEM.TurnOffBuzzer"));
            Efem("RB1.HomeAll", "InitingRB");
        }

        [Fact]
        public void RobotCarriesAWaferFromTheCarrierIntoAChamberAndBack()
        {
            EfemIdle();
            PortHomed("LPA");
            Port("LPA", "Load", "Loading");
            // Load is expected to map the carrier. PMA must be homed and Idle, with its single
            // slot empty ("1:-"), before anything is placed into it.
            Assert.Equal("True", rt.Poll("LoadPort1.IsMapped"));
            Assert.True(rt.Do("PMA.Home"));
            Assert.Equal("Idle", rt.WaitData("PMA.FsmState", "Idle", 20));
            Assert.Equal("1:-", rt.Poll("WaferManager.PMA"));
            try
            {
                // both arms: two adjacent slots onto the robot and back
                Efem("RB1.Pick LoadPort1 2 WS300 Both", "Picking");
                Assert.Equal("1:LoadPort1.03(Normal,Idle,WS300) 2:LoadPort1.04(Normal,Idle,WS300)", rt.Poll("WaferManager.Robot"));
                Efem("RB1.Place LoadPort1 2 WS300 Both", "Placing");
                Assert.Equal("1:- 2:-", rt.Poll("WaferManager.Robot"));
                Assert.Contains("3:LoadPort1.03(Normal,Idle,WS300) 4:LoadPort1.04(", rt.Poll("WaferManager.LoadPort1"));

                Efem("RB1.Pick LoadPort1 4 WS300 Blade1", "Picking");
                Assert.StartsWith("1:LoadPort1.05", rt.Poll("WaferManager.Robot"));
                Assert.Contains("5:-", rt.Poll("WaferManager.LoadPort1"));

                // slit door opened and lift pins raised by the chamber before the robot goes in
                Efem("RB1.Place PMA 0 WS300 Blade1", "Placing");
                Assert.StartsWith("1:LoadPort1.05", rt.Poll("WaferManager.PMA"));
                Assert.Equal("1:- 2:-", rt.Poll("WaferManager.Robot"));

                // Extend and Retract with an empty blade are checked only for their busy states;
                // no wafer moves.
                Efem("RB1.Extend PMA PB Blade2", "Extending");
                Efem("RB1.Retract PMA PB", "Retracting");

                Efem("RB1.Pick PMA 0 WS300 Blade2", "Picking");
                Assert.Equal("1:- 2:LoadPort1.05(Normal,Idle,WS300)", rt.Poll("WaferManager.Robot"));
                Efem("RB1.Place LoadPort1 4 WS300 Blade2", "Placing");
                Assert.Contains("5:LoadPort1.05", rt.Poll("WaferManager.LoadPort1"));
                Assert.Equal("1:- 2:-", rt.Poll("WaferManager.Robot"));
            }
            finally
            {
                // Homes PMA and unloads LPA even when an assertion fails, so the next test starts
                // with the port unloaded, as the class comment requires.
                rt.Do("PMA.Home");
                rt.Do("LPA.Unload");
                rt.WaitData("LoadPort1.IsLoaded", "False", 15);
            }
        }

        [Fact]
        public void GripAndAlignerJobsComeBackToIdle()
        {
            EfemIdle();
            Efem("RB1.SetLamp on Blade1", "Gripping");
            Efem("RB1.SetLamp off Blade2", "Ungripping");
            Efem("AL1.HomeAll", "InitingAL");
            Efem("ALN3.Lift true", "Lifting");
            Efem("AL2.Align WS300", "Aligning");
            Efem("ALN4.Lift false", "Lifting");
            Efem("ALN4.HomeAll", "InitingAL");
            Efem("ALN3.Align WS200", "Aligning");
        }

        [Fact]
        public void LoadPortLoadsReadsAndWritesTheCarrierAndUnloads()
        {
            EfemIdle();
            PortHomed("LPA");
            Port("LPA", "Load", "Loading");
            Assert.Equal("True", rt.Poll("LoadPort1.IsLoaded"));
            Assert.Equal(AllWafers, rt.WaitData("LoadPort1.SlotMap", AllWafers, 5));   // the map event follows the load's reply
            try
            {
                // The carrier ID is written, read back and checked twice: once in
                // LoadPort1.CarrierId and once in the simulator's record of the ACK it sent.
                Port("LPA", "WriteCarrierID INF-77", "WritingCarrierId");
                Assert.Equal("INF-77", rt.Poll("LoadPort1.CarrierId"));
                Port("LPA", "ReadCarrierId", "ReadingCarrierId");
                Assert.Equal("INF-77", rt.Poll("LoadPort1.CarrierId"));
                // the ACK of the reply echoes it unchanged
                Assert.EndsWith(" ack=CSTID/P1/INF-77;", RtHostSession.Sims("status EFEM"));

                // WriteTagData is not run through Run. It is checked by a matching message within
                // 15 s and then by Idle within 5 s, before ReadTagData reads the tag back.
                Assert.True(rt.Do("LPA.WriteTagData TAG9"));
                Assert.NotNull(rt.WaitFor("Port1TagDataWrite .*TagData: TAG9", 15));
                Assert.Equal("Idle", rt.WaitData("LPA.FsmState", "Idle", 5));
                Port("LPA", "ReadTagData", "ReadingTagData");
                Assert.Equal("TAG9", rt.Poll("LoadPort1.SmartTag"));
            }
            finally
            {
                // Restores the carrier ID CARRIER1 even if the tag or ID checks fail.
                rt.Do("LPA.WriteCarrierID CARRIER1");
                rt.WaitData("LoadPort1.CarrierId", "CARRIER1", 10);
            }

            Assert.True(rt.Do("LoadPort1.SetThin"));
            Assert.Equal("Thin", rt.WaitData("LoadPort1.WaferThicknessType", "Thin", 5));
            Assert.True(rt.Do("LoadPort1.SetThick"));
            Assert.Equal("Thick", rt.WaitData("LoadPort1.WaferThicknessType", "Thick", 5));

            Port("LPA", "Unload", "Unloading");
            Assert.Equal("False", rt.Poll("LoadPort1.IsLoaded"));
            // Undock leaves the carrier clamped. Dock is then checked through the simulator, whose
            // status shows port 1 with a carrier, clamped and docked.
            Port("LPA", "Undock", "Undocking");
            Assert.Equal("True", rt.Poll("LoadPort1.IsClamped"));
            Port("LPA", "Dock", "Docking");
            Assert.Contains("P1:carrier,clamped,docked", RtHostSession.Sims("status EFEM"));
            Port("LPA", "Unclamp", "Unclamping");
            Assert.Equal("False", rt.Poll("LoadPort1.IsClamped"));
            Port("LPA", "Clamp", "Clamping");
            Assert.Equal("True", rt.Poll("LoadPort1.IsClamped"));
            Port("LPA", "Unclamp", "Unclamping");
            Assert.True(rt.Do("LPA.Online"));

            // abort while homing leaves the port to be homed again
            Assert.True(rt.Do("LPA.Home"));
            Assert.True(rt.Do("LPA.Abort"));
            // An aborted Home leaves the port in Init rather than Idle, so it has to be homed
            // again.
            Assert.Equal("Init", rt.WaitData("LPA.FsmState", "Init", 10));
            PortHomed("LPA");
        }

        [Fact]
        public void CarrierRemovalDeletesWafersAndMapCreatesThem()
        {
            EfemIdle();
            PortHomed("LPB");
            // "remove 2" takes the carrier off port 2. The port must report it as gone, and none
            // of its wafers may still carry a LoadPort2 origin.
            Assert.StartsWith("OK", RtHostSession.Sims("remove 2"));
            try
            {
                Assert.NotNull(rt.WaitFor("Port2CassetteRemoved", 15));
                Assert.Equal("0", rt.Poll("LoadPort2.CassettePresent"));
                Assert.DoesNotContain("LoadPort2.", rt.Poll("WaferManager.LoadPort2"));

                // refused without a carrier
                Assert.True(rt.Do("LPB.Load"));
                // Load without a carrier is refused with a message and the port stays Idle, unlike
                // the NAK case below, which leaves it in Error.
                Assert.NotNull(rt.WaitFor("not found carrier, can not load", 10));
                Assert.Equal("Idle", rt.Poll("LPB.FsmState"));
                Assert.Equal("False", rt.Poll("LoadPort2.IsLoaded"));
            }
            finally
            {
                // The carrier is placed back even when the assertions above fail; homing after its
                // arrival makes port 2 usable again.
                Assert.StartsWith("OK", RtHostSession.Sims("place 2"));
            }
            Assert.NotNull(rt.WaitFor("Port2CassetteArrive", 15));
            Assert.Equal("1", rt.Poll("LoadPort2.CassettePresent"));
            PortHomed("LPB");

            try
            {
                // Mapping twice with different maps proves wafers follow the map. After "1010…",
                // slot 2 must be empty and slot 3 must hold a wafer whose origin is LoadPort2.03.
                RtHostSession.Sims("map 2 1100000000000000000000000");
                Efem("LP2.Map", "Mapping");
                Assert.Equal("1100000000000000000000000", rt.WaitData("LoadPort2.SlotMap", "1100000000000000000000000", 10));
                RtHostSession.Sims("map 2 1010000000000000000000000");
                Efem("LP2.Map", "Mapping");
                Assert.Equal("1010000000000000000000000", rt.WaitData("LoadPort2.SlotMap", "1010000000000000000000000", 10));
                var wafers = rt.Poll("WaferManager.LoadPort2");
                Assert.Contains("2:-", wafers);
                Assert.Contains("3:LoadPort2.03", wafers);
            }
            finally
            {
                // Restores the full map so that later tests see a wafer in every slot of port 2.
                RtHostSession.Sims("map 2 " + AllWafers);
                rt.Do("LP2.Map");
                rt.WaitData("LoadPort2.SlotMap", AllWafers, 10);
            }
        }

        [Fact]
        public void NakCanAndAbsRepliesFailTheJob()
        {
            EfemIdle();
            PortHomed("LPB");

            // NAK on a load-port command: the port module goes to Error; reset then home recovers it
            Assert.StartsWith("OK", RtHostSession.Sims("fault EFEM NAK BUSY LOAD"));
            Assert.True(rt.Do("LPB.Load"));
            Assert.NotNull(rt.WaitFor("Port2LoadFailed", 10));
            Assert.Equal("Error", rt.WaitData("LPB.FsmState", "Error", 10));
            Assert.True(rt.Do("LPB.Reset"));
            Assert.Equal("Init", rt.WaitData("LPB.FsmState", "Init", 10));
            PortHomed("LPB");

            // CAN on a pick: EFEM Error, nothing moved, motions refused until Recover
            var robot = rt.Poll("WaferManager.Robot");
            Assert.StartsWith("OK", RtHostSession.Sims("fault EFEM CAN NONWAF PICK"));
            Assert.True(rt.Do("RB1.Pick LoadPort1 2 WS300 Blade1"));
            Assert.Equal("Error", rt.WaitData("EFEM.FsmState", "Error", 10));
            Assert.True(rt.Do("RB1.HomeAll"));
            Thread.Sleep(1000);
            Assert.Equal("Error", rt.Poll("EFEM.FsmState"));
            Assert.Equal(robot, rt.Poll("WaferManager.Robot"));
            Assert.True(rt.Do("EFEM.Recover"));
            Assert.Equal("Idle", rt.WaitData("EFEM.FsmState", "Idle", 10));

            // ABS on a robot home
            Thread.Sleep(500);
            // An ABS reply to the home command is expected to surface its code FF10 in a message
            // and put the EFEM in Error. EfemIdle then recovers it through Recover.
            Assert.StartsWith("OK", RtHostSession.Sims("fault EFEM ABS FF10 HOME"));
            Assert.True(rt.Do("RB1.HomeAll"));
            Assert.NotNull(rt.WaitFor("FF10", 10));
            Assert.Equal("Error", rt.WaitData("EFEM.FsmState", "Error", 10));
            EfemIdle();
        }

        [Fact]
        public void MissingRepliesTimeOutAndCanBeRecovered()
        {
            EfemIdle();
            PortHomed("LPB");
            try
            {
                // Lowering the timeouts to 2 s lets a dropped reply time out well within the 10 s
                // waits. The finally block sets them back to 30 s.
                SetTimeout("EFEM.LoadPort.MotionTimeout", 2);
                SetTimeout("EFEM.MotionTimeout", 2);
                SetTimeout("EFEM.AlignTimeout", 2);

                // A dropped reply puts the port in Error. A dropped ALIGN is reported as "Align
                // timeout" but returns the EFEM to Idle, whereas a dropped robot HOME leaves it in
                // Error until Recover.
                Assert.StartsWith("OK", RtHostSession.Sims("fault EFEM DROP - CLAMP"));
                Assert.True(rt.Do("LPB.Clamp"));
                Assert.Equal("Error", rt.WaitData("LPB.FsmState", "Error", 10));
                Assert.True(rt.Do("LPB.Reset"));
                PortHomed("LPB");

                Assert.StartsWith("OK", RtHostSession.Sims("fault EFEM DROP - ALIGN"));
                Assert.True(rt.Do("AL1.Align WS300"));
                Assert.NotNull(rt.WaitFor("Align timeout", 10));
                Assert.Equal("Idle", rt.WaitData("EFEM.FsmState", "Idle", 5));

                Assert.StartsWith("OK", RtHostSession.Sims("fault EFEM DROP - HOME"));
                Assert.True(rt.Do("RB1.HomeAll"));
                Assert.NotNull(rt.WaitFor("Can not complete motion InitingRB", 10));
                Assert.Equal("Error", rt.WaitData("EFEM.FsmState", "Error", 5));
                Assert.True(rt.Do("EFEM.Recover"));
                Assert.Equal("Idle", rt.WaitData("EFEM.FsmState", "Idle", 10));
            }
            finally
            {
                SetTimeout("EFEM.LoadPort.MotionTimeout", 30);
                SetTimeout("EFEM.MotionTimeout", 30);
                SetTimeout("EFEM.AlignTimeout", 30);
            }

            // abort stops a robot motion that does not answer and clears the queue
            Thread.Sleep(500);
            // The timeouts are back at 30 s here, so the dropped HOME keeps the EFEM in InitingRB
            // until Abort returns it to Idle. The SetLamp step then shows that the robot takes
            // jobs again.
            Assert.StartsWith("OK", RtHostSession.Sims("fault EFEM DROP - HOME"));
            Assert.True(rt.Do("RB1.HomeAll"));
            Assert.Equal("InitingRB", rt.WaitData("EFEM.FsmState", "InitingRB", 5));
            Assert.True(rt.Do("RB1.Abort"));
            Assert.Equal("Idle", rt.WaitData("EFEM.FsmState", "Idle", 5));
            Efem("RB1.SetLamp off Blade1", "Ungripping");
        }

        [Fact]
        public void ExtendIntoAChamberWithItsDoorClosedIsRefused()
        {
            EfemIdle();
            Assert.True(rt.Do("PMB.Home"));
            Assert.Equal("Idle", rt.WaitData("PMB.FsmState", "Idle", 20));
            // PMB is homed, so its slit door is expected closed. Extending into it must be refused
            // with the slit-door message and leave the EFEM in Error, which EfemIdle then
            // recovers.
            Assert.True(rt.Do("RB1.Extend PMB PB Blade1"));
            Assert.NotNull(rt.WaitFor("PMB slit door should be opened", 10));
            Assert.Equal("Error", rt.WaitData("EFEM.FsmState", "Error", 5));
            EfemIdle();
        }
    }
}
