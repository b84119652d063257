/*
 * Plays the fab host against the running program through the FabHost tool, which runs as a child
 * process. FabHostSession starts the tool and, in Connect, runs the select,
 * establish-communication and enable steps the tests rely on. Reply sends one line and gathers the
 * reply message up to the tool's "# reply to" marker. Each test opens its own session in a using
 * block and puts the program's shared state back in finally: control state, auto mode, simulator
 * faults, homing. Helpers wait for the load port to be Idle before a port command, build the
 * 25-slot sequence list for PP-SELECT, and repeat a query until its text contains an expected
 * value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace VirgoRT.Tests
{
    /// <summary>The fab host's jobs (F1-F5) through the fab-host tool connected to the running program.</summary>
    public class HostTests : IClassFixture<RunningRt>
    {
        private readonly RtHostSession _rt;

        public HostTests(RunningRt fixture) { _rt = fixture.Rt; }

        [Fact]
        public void FaCommandsChangeTheGemStateTheHostSees()
        {
            // Connect has already brought the program to OnLineRemote, so the test starts from
            // that state; disposing the session stops the tool.
            using (var host = FabHostSession.Connect(_rt))
            {
                try
                {
                    Assert.True(_rt.Do("System.FACommand FAOffline"));
                    Assert.Equal("OffLineLocal", _rt.WaitData("System.ControlStatus", "OffLineLocal", 5));
                    // When the program is offline, the host request gets S1F0 instead of S1F2; the
                    // pattern S1F[02] accepts either, so Reply does not time out and the assertion
                    // decides.
                    Assert.Contains("S1F0", host.Reply("s1f1", "S1F[02]"));
                    Assert.True(_rt.Do("System.FACommand FAOnline"));
                    Assert.Equal("OnLineRemote", _rt.WaitData("System.ControlStatus", "OnLineRemote", 5));
                    // Once online, the S1F2 answer carries the model name field, MDLN.
                    Assert.Contains("MDLN", host.Reply("s1f1", "S1F[02]"));

                    Assert.True(_rt.Do("System.FACommand FALocal"));
                    Assert.Equal("Local", _rt.WaitData("System.ControlSubStatus", "Local", 5));
                    // FALocal changes only the substatus, and the control status follows it as
                    // OnLineLocal.
                    Assert.Equal("OnLineLocal", _rt.Poll("System.ControlStatus"));
                    Assert.True(_rt.Do("System.FACommand FARemote"));
                    Assert.Equal("OnLineRemote", _rt.WaitData("System.ControlStatus", "OnLineRemote", 5));

                    Assert.True(_rt.Do("System.FACommand FAEnableSpooling"));
                    Assert.Equal("True", _rt.WaitData("System.IsSpoolingEnable", "True", 5));
                    Assert.True(_rt.Do("System.FACommand FADisableSpooling"));
                    Assert.Equal("False", _rt.WaitData("System.IsSpoolingEnable", "False", 5));

                    Assert.True(_rt.Do("System.FACommand FADisable"));
                    Assert.Equal("Disabled", _rt.WaitData("System.CommunicationStatus", "Disabled", 5));
                    Assert.Contains("S1F0", host.Reply("s1f1", "S1F[02]"));
                    Assert.True(_rt.Do("System.FACommand FAEnable"));
                    // Communication has to be established again after enabling, so this wait is
                    // longer than the others.
                    Assert.Equal("Communicating", _rt.WaitData("System.CommunicationStatus", "Communicating", 15));
                }
                finally
                {
                    // These commands run whatever happened above: enable communication, go online,
                    // then remote. Later tests then find the program in the state Connect expects.
                    _rt.Do("System.FACommand FAEnable");
                    _rt.Do("System.FACommand FAOnline");
                    _rt.Do("System.FACommand FARemote");
                }
            }
        }

        [Fact]
        public void RemoteCommandRefusalsAnswerTheReason()
        {
            using (var host = FabHostSession.Connect(_rt))
            {
                // Port 3 is refused with HCACK 3, and the reason text names the bad value.
                var bad = host.Reply("rcmd MAPCASSETTE PortID=3", "S2F50");
                Assert.Contains("HCACK 3", bad);
                Assert.Contains("\"3 not valid\"", bad);
                // The parameter name is checked: Port instead of PortID is refused with HCACK 3
                // and a message naming the expected name.
                var format = host.Reply("rcmd LOAD Port=1", "S2F50");
                Assert.Contains("HCACK 3", format);
                Assert.Contains("CPNAME1 should be PortID", format);

                // Removing the cassette from port 2 in the simulator lets the program see an empty
                // port.
                Assert.Equal("OK", RtHostSession.Sims("remove 2"));
                try
                {
                    // The program sees the removal only after a delay, so the command is repeated
                    // for up to 10 s. WaitLine returns exactly the expected text once a reply
                    // contains it, which is what the next line compares.
                    var empty = WaitLine(() => host.Reply("rcmd LOAD PortID=2", "S2F50"), "\"2 cassette not placed\"", 10);
                    Assert.Equal("\"2 cassette not placed\"", empty);
                }
                finally
                {
                    // The cassette is put back and the test waits 2 s, so later port commands find
                    // port 2 occupied again.
                    RtHostSession.Sims("place 2");
                    Thread.Sleep(2000);
                }

                // PP-SELECT is refused outside auto mode, so the test first checks that the
                // program is in manual mode.
                Assert.Equal("False", _rt.Poll("System.IsAutoMode"));
                // The sequence name does not matter because the mode check refuses the command.
                // Slots("x") gives "x" followed by 24 "*null" entries.
                var manual = host.Reply("rcmd PP-SELECT PortID=1 JobID=HR1 LotID=HR1 SequenceID=" + Slots("x"), "S2F50");
                Assert.Contains("\"System not in auto mode\"", manual);
            }
        }

        [Fact]
        public void PortCommandsReachTheLoadPortOperations()
        {
            // Load-port operations need the EFEM and chambers homed.
            EnsureHomed();
            using (var host = FabHostSession.Connect(_rt))
            {
                // The commands run in an order the port accepts: clamp, read and write the carrier
                // ID and tag, unclamp, then map, load and unload. Port waits for LPA to be Idle
                // before each one.
                Port(host, "LOCK PortID=1", "Port1Clamped");
                Port(host, "READID PortID=1", "Port1IDRead .*CarrierID=\\S+");
                Port(host, "WRITEID PortID=1 CarrierID=HOSTC1", "Port1IDWrite .*CarrierID=HOSTC1");
                Port(host, "READTAG PortID=1", "Port1TagDataRead .*TagData=\\S+");
                Port(host, "WRITETAG PortID=1 TagData=HOSTT1", "Port1TagDataWrite .*TagData=HOSTT1");
                Port(host, "UNLOCK PortID=1", "Port1Unclamped");
                Port(host, "MAPCASSETTE PortID=1", "Port1MappingComplete .*SlotMap=[0-9]{25}");
                Port(host, "LOAD PortID=1", "Port1LoadComplete");
                Port(host, "UNLOAD PortID=1", "Port1UnloadComplete");
            }
        }

        [Fact]
        public void ProcessProgramsWorkOnTheSequenceStore()
        {
            // The process id in the file name keeps parallel test runs from sharing a body file.
            var body = Path.Combine(Path.GetTempPath(), "host-seq-" + Process.GetCurrentProcess().Id + ".xml");
            // The body is a minimal sequence document with one PMA step, which the store accepts.
            File.WriteAllText(body, "<Torrozo><TableSequenceData ThicknessType=\"Thick\"><Step Position=\"PMA\" PMARecipe=\"PMA\\Process\\HostPp\" /></TableSequenceData></Torrozo>");
            using (var host = FabHostSession.Connect(_rt))
            {
                // The tool's two S7F3 command forms both download the same file and are both
                // accepted with ACKC7 0x00.
                Assert.Contains("ACKC7 0x00", host.Reply("s7f3 HostPp1 @" + body, "S7F4"));
                Assert.Contains("ACKC7 0x00", host.Reply("s7f3b HostPp2 @" + body, "S7F4"));
                var list = host.Reply("s7f19", "S7F20");
                Assert.Contains("\"HostPp1\"", list);
                Assert.Contains("\"HostPp2\"", list);
                // S7F1 grants an existing program (PPGNT 0) and refuses an unknown one with PPGNT
                // 3.
                Assert.Contains("PPGNT 0", host.Reply("s7f1 HostPp1 100", "S7F2"));
                Assert.Contains("PPGNT 3", host.Reply("s7f1 HostPpNone 100", "S7F2"));
                var upload = host.Reply("s7f5 HostPp2", "S7F6");
                Assert.Contains("PPBODY 0x3C 0x54", upload); // "<T" of the stored text
                Assert.Contains("PPARM \"<Torrozo><TableSequenceData", host.Reply("s7f25 HostPp1", "S7F26"));

                // refused: a path leaving the store, a body that is not a sequence document
                Assert.Contains("ACKC7 0x01", host.Reply("s7f3 ..\\HostPpOut @" + body, "S7F4"));
                // The text "plain-text" is sent as the body instead of an @file, so the store
                // refuses it because it is not a sequence document.
                Assert.Contains("ACKC7 0x01", host.Reply("s7f3 HostPpText plain-text", "S7F4"));
                Assert.Contains("ACKC7 0x01", host.Reply("s7f17 ..\\HostPpOut", "S7F18"));   // a refused delete is not reported as done

                // One S7F17 deletes both programs, and the following list shows neither.
                Assert.Contains("ACKC7 0x00", host.Reply("s7f17 HostPp1 HostPp2", "S7F18"));
                list = host.Reply("s7f19", "S7F20");
                Assert.DoesNotContain("HostPp1", list);
                Assert.DoesNotContain("HostPp2", list);
            }
            File.Delete(body);
        }

        [Fact]
        public void JobCommandsReachTheSchedulerAndRecordTheLot()
        {
            // Running the job needs the system homed; the recipe named in the sequence is written
            // first so the sequence can refer to it.
            EnsureHomed();
            TestFiles.WriteRecipe("PMA", "HostJobR", headAttributes: "SubstrateTemp=\"25\"");
            var body = Path.Combine(Path.GetTempPath(), "host-job-" + Process.GetCurrentProcess().Id + ".xml");
            File.WriteAllText(body, "<Torrozo><TableSequenceData ThicknessType=\"Thick\"><Step Position=\"PMA\" PMARecipe=\"PMA\\Process\\HostJobR\" /></TableSequenceData></Torrozo>");
            // The lot and job names come from the time of day down to milliseconds, and the job
            // shares the lot's suffix. At 14:03:05.123 this gives lot HL140305123 and job
            // HJ140305123, so each run finds only its own lot row.
            string lot = "HL" + DateTime.Now.ToString("HHmmssfff"), job = "HJ" + lot.Substring(2);
            using (var host = FabHostSession.Connect(_rt))
            {
                try
                {
                    // S1F3 gives the current value of a status variable (102 = Rt.Status)
                    Assert.Contains("\"" + _rt.Poll("Rt.Status") + "\"", host.Reply("s1f3 102", "S1F4"));

                    // The job refers to this stored sequence by name, through Slots, in PP-SELECT.
                    Assert.Contains("ACKC7 0x00", host.Reply("s7f3 HostJobSeq @" + body, "S7F4"));
                    // Auto mode for the system needs the chamber in auto function and online. The
                    // chamber's online flag is awaited before the system switch.
                    Assert.True(_rt.Do("PMA.PM_AutoFunction"));
                    Assert.True(_rt.Do("PMA.PM_OnlineMode"));
                    Assert.Equal("True", _rt.WaitData("PMA.IsOnline", "True", 5));   // the chamber takes the mode on its own thread
                    Assert.True(_rt.Do("System.SetAutoMode"));
                    Assert.Equal("True", _rt.WaitData("System.IsAutoMode", "True", 10));
                    // The status variable reported to the host takes the new state only after a
                    // delay, so S1F3 is repeated until it reads AutoIdle.
                    Assert.Contains("\"AutoIdle\"", WaitLine(() => host.Reply("s1f3 102", "S1F4"), "\"AutoIdle\""));

                    // The cassette is mapped before PP-SELECT so that slot 1 is known to hold a
                    // wafer.
                    Port(host, "MAPCASSETTE PortID=1", "Port1MappingComplete");
                    Assert.Contains("HCACK 0", host.Reply($"rcmd PP-SELECT PortID=1 JobID={job} LotID={lot} SequenceID={Slots("HostJobSeq")}", "S2F50"));
                    Assert.NotNull(host.WaitFor($"event \\d+ Port1SequenceSelected .*JobID={job} LotID={lot} SequenceID=HostJobSeq", 10));

                    // a sequence that a job uses is not deleted
                    host.Reply("s7f17 HostJobSeq", "S7F18");
                    // The program still lists the sequence after the delete request, because the
                    // selected job uses it.
                    Assert.Contains("\"HostJobSeq\"", host.Reply("s7f19", "S7F20"));

                    // started and paused at once, so that no wafer moves
                    host.Send($"rcmd STARTJOB JobID={job}");
                    // Both commands go out without waiting for their replies, so the pause comes
                    // before any wafer transfer. The events for both are then awaited.
                    host.Send($"rcmd PAUSEJOB JobID={job}");
                    Assert.NotNull(host.WaitFor($"event \\d+ Port1JobStarted .*JobID={job}", 10));
                    Assert.NotNull(host.WaitFor($"event \\d+ Port1JobPaused .*JobID={job}", 10));
                    Assert.Contains("HCACK 0", host.Reply($"rcmd RESUMEJOB JobID={job}", "S2F50"));
                    // Stop and abort are also sent back to back; the three events awaited next
                    // prove that each one reached the scheduler.
                    host.Send($"rcmd STOPJOB JobID={job}");
                    host.Send($"rcmd ABORTJOB JobID={job}");
                    Assert.NotNull(host.WaitFor($"event \\d+ Port1JobResumed .*JobID={job}", 10));
                    Assert.NotNull(host.WaitFor($"event \\d+ Port1JobStopped .*JobID={job}", 10));
                    Assert.NotNull(host.WaitFor($"event \\d+ Port1JobAborted .*JobID={job}", 10));

                    // A lot_data row for this lot, loaded from port 1, counts only once its end
                    // time is set. The query repeats until the aborted job has closed the lot.
                    Assert.Equal("1", WaitLine(() => Db.Scalar($"select count(*) from lot_data where name = '{lot}' and input_port = 'LoadPort1' and end_time is not null"), "1"));

                    // With the job aborted, nothing uses the sequence any more, so this delete
                    // succeeds.
                    Assert.Contains("ACKC7 0x00", host.Reply("s7f17 HostJobSeq", "S7F18"));
                    Assert.DoesNotContain("HostJobSeq", host.Reply("s7f19", "S7F20"));
                }
                finally
                {
                    // The program goes back to manual mode, and the chamber goes offline and into
                    // manual function, so later tests find the mode state they assume.
                    _rt.Do("System.SetManualMode");
                    _rt.Do("PMA.PM_OfflineMode");
                    _rt.Do("PMA.PM_ManualFunction");
                    File.Delete(body);
                }
            }
        }

        [Fact]
        public void TerminalMessagesReachTheOperator()
        {
            using (var host = FabHostSession.Connect(_rt))
            {
                // An S10F3 display is logged as one Host line tagged TerminalMessage.
                Assert.Contains("ACKC10 0x00", host.Reply("s10f3 host text one", "S10F4"));
                Assert.NotNull(_rt.WaitFor("Host: host text one <TerminalMessage>", 5));
                // The tool splits the S10F5 text at "|", and each line is awaited as its own log
                // entry.
                Assert.Contains("ACKC10 0x00", host.Reply("s10f5 line A|line B", "S10F6"));
                Assert.NotNull(_rt.WaitFor("Host: line A <TerminalMessage>", 5));
                Assert.NotNull(_rt.WaitFor("Host: line B <TerminalMessage>", 5));
            }
        }

        [Fact]
        public void AlarmsReachTheHostAndClearOnReset()
        {
            EnsureHomed();
            using (var host = FabHostSession.Connect(_rt))
            {
                try
                {
                    // The simulator fault makes the EFEM report an error on the next operation.
                    // The LOCK command is still accepted with HCACK 0, and the alarm then reaches
                    // the host.
                    Assert.StartsWith("OK", RtHostSession.Sims("fault EFEM ABS ERROR CLAMP"));
                    Assert.Contains("HCACK 0", host.Reply("rcmd LOCK PortID=2", "S2F50"));
                    Assert.NotNull(host.WaitFor("alarm \\d+ DefaultAlarm SET: .*ERROR", 10));
                    // System.Reset clears the alarm, and the host receives a CLEARED report.
                    Assert.True(_rt.Do("System.Reset"));
                    Assert.NotNull(host.WaitFor("alarm \\d+ DefaultAlarm CLEARED", 10));
                }
                finally
                {
                    // The fault is cleared first, then the program is reset and homed again, so
                    // the next tests do not start in error.
                    RtHostSession.Sims("fault EFEM clear");
                    _rt.Do("System.Reset");
                    EnsureHomed();
                }
            }
        }

        /// <summary>A port command answered HCACK 0, then its collection event with the data.</summary>
        private void Port(FabHostSession host, string command, string eventPattern)
        {
            // the port drops a command while it still ends the previous one (its event comes first)
            Assert.Equal("Idle", _rt.WaitData("LPA.FsmState", "Idle", 10));
            // A command the port drops would leave no event, so HCACK 0 is checked before the
            // event is awaited.
            Assert.Contains("HCACK 0", host.Reply("rcmd " + command, "S2F50"));
            // The failure message includes the tool's whole output, which shows what the host
            // actually received.
            Assert.True(host.WaitFor("event \\d+ " + eventPattern, 15) != null, command + ": no event " + eventPattern + "\n" + host.Output);
        }

        /// <summary>The 25 SequenceID entries of PP-SELECT: the sequence for slot 1, the rest empty.</summary>
        private static string Slots(string sequence) => string.Join(",", new[] { sequence }.Concat(Enumerable.Repeat("*null", 24)));

        private void EnsureHomed()
        {
            // Homing is skipped when the program, the EFEM and PMA are all already Idle.
            if (_rt.Poll("Rt.Status") == "Idle" && _rt.Poll("EFEM.FsmState") == "Idle" && _rt.Poll("PMA.FsmState") == "Idle") return;
            Assert.True(_rt.Do("System.HomeAll"));
            // Homing everything is slow, so the overall status gets 90 s; EFEM and PMA then get 30
            // s each.
            Assert.Equal("Idle", _rt.WaitData("Rt.Status", "Idle", 90));
            Assert.Equal("Idle", _rt.WaitData("EFEM.FsmState", "Idle", 30));
            Assert.Equal("Idle", _rt.WaitData("PMA.FsmState", "Idle", 30));
        }

        /// <summary>Repeats a query (every 0.5 s, at most 20 s) until its text contains the expected; returns the last text.</summary>
        internal static string WaitLine(Func<string> query, string expected, int seconds = 20)
        {
            // The query always runs at least once, even when seconds is 0.
            var end = DateTime.Now.AddSeconds(seconds);
            string value;
            while (!(value = query() ?? "").Contains(expected) && DateTime.Now < end) Thread.Sleep(500);
            // On success the expected text itself is returned, so Assert.Equal(expected,
            // WaitLine(...)) passes; on timeout the last text is returned and shows up in the
            // failure message.
            return value.Contains(expected) ? expected : value;
        }
    }

    /// <summary>The fab-host tool (stubs/Simulators/FabHost) run as a process, connected HSMS-active to the program.</summary>
    public sealed class FabHostSession : ConsoleSession, IDisposable
    {
        /// <summary>
        /// The base ConsoleSession starts the tool with the command line built by Arguments.
        /// </summary>
        private FabHostSession(int port) : base(Arguments(port))
        {
        }

        private static string Arguments(int port)
        {
            var exe = Path.Combine(RtHostSession.Root, "stubs", "Simulators", "FabHost", "bin", "Debug", "net48", "FabHost.exe");
            var model = Path.Combine(RtHostSession.HostDir, "Config", "ClusterGemModel.xml");
            // The tool connects to the loopback address on the program's HSMS port, using the same
            // GEM model file the program loads.
            return $"\"{exe}\" 127.0.0.1 {port} -m \"{model}\"";
        }

        /// <summary>Connects, selects, establishes communication (the program goes online remote by itself) and enables all events and alarms.</summary>
        public static FabHostSession Connect(RtHostSession rt)
        {
            // The port is the default value of LocalPortNumber in System.sccfg. If no such
            // attribute exists, the group is empty and int.Parse throws.
            var sccfg = File.ReadAllText(Path.Combine(RtHostSession.HostDir, "Config", "System.sccfg"));
            var port = int.Parse(Regex.Match(sccfg, "name=\"LocalPortNumber\"[^>]*default=\"(\\d+)\"").Groups[1].Value);
            var host = new FabHostSession(port);
            try
            {
                // The tool prints "-- connected" at the start of a line when its TCP connection is
                // up.
                Assert.NotNull(host.WaitFor("^-- connected", 30));
                host.Send("select");
                // A select response with status 0 means the HSMS session is selected.
                Assert.NotNull(host.WaitFor("select.rsp .* status 0", 10));
                Assert.Contains("COMMACK 0x00", host.Reply("s1f13", "S1F14"));
                // After S1F13 the program goes to OnLineRemote by itself, and tests that use the
                // session rely on that.
                Assert.Equal("OnLineRemote", rt.WaitData("System.ControlStatus", "OnLineRemote", 10));
                Assert.Contains("ERACK 0x00", host.Reply("enable-events", "S2F38"));
                Assert.Contains("ACKC5 0x00", host.Reply("enable-alarms", "S5F4"));
                return host;
            }
            catch
            {
                // Any failed step disposes the session, so the tool process is ended before the
                // exception goes on.
                host.Dispose();
                throw;
            }
        }

        /// <summary>Sends a line and returns the text of the reply message whose header starts with <paramref name="reply"/> (e.g. "S2F50").</summary>
        public string Reply(string line, string reply, int seconds = 15)
        {
            Send(line);
            // Reply headers from the tool start with "<< [n]" followed by the stream and function.
            var head = WaitFor("^<< \\[\\d+\\] " + reply, seconds);
            Assert.True(head != null, $"no {reply} for \"{line}\"\n{Output}");
            var text = new StringBuilder(head);
            // The header is followed by the message body. The following lines are appended under
            // the _lines lock until the "# reply to" marker appears, or for at most 5 s. _read is
            // moved past each appended line. Monitor.Wait releases the lock for up to 200 ms while
            // the tool prints more.
            lock (_lines)
            {
                var end = DateTime.Now.AddSeconds(5);
                while (!text.ToString().Contains("# reply to") && DateTime.Now < end)
                {
                    for (; _read < _lines.Count && !text.ToString().Contains("# reply to"); _read++) text.Append('\n').Append(_lines[_read]);
                    if (!text.ToString().Contains("# reply to")) Monitor.Wait(_lines, 200);
                }
            }
            return text.ToString();
        }

        public void Dispose()
        {
            try
            {
                // A tool that is still running is asked to quit and is killed if it has not exited
                // after 15 s.
                if (!_process.HasExited)
                {
                    Send("quit");
                    if (!_process.WaitForExit(15000)) _process.Kill();
                }
            }
            catch (IOException) { }
            catch (InvalidOperationException) { }
            // The two catches above let a pipe or process that has already gone away still reach
            // this Dispose.
            _process.Dispose();
        }
    }
}
