using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace VirgoRT.Tests
{
    /// <summary>A program run under Mono whose console output (stdout and stderr) is read line by line.</summary>
    public abstract class ConsoleSession
    {
        protected readonly Process _process;
        protected readonly List<string> _lines = new List<string>();
        protected int _read;

        protected ConsoleSession(string arguments, string workingDirectory = null)
        {
            _process = Process.Start(new ProcessStartInfo("mono", arguments)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            DataReceivedEventHandler add = (s, e) => { if (e.Data != null) lock (_lines) { _lines.Add(e.Data); Monitor.PulseAll(_lines); } };
            _process.OutputDataReceived += add;
            _process.ErrorDataReceived += add;
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Output { get { lock (_lines) return string.Join("\n", _lines); } }

        public void Send(string line) { _process.StandardInput.WriteLine(line); _process.StandardInput.Flush(); }

        /// <summary>Waits for a line after the last one matched; returns it, or null on timeout.</summary>
        public string WaitFor(string pattern, int seconds = 30)
        {
            var regex = new Regex(pattern);
            var end = DateTime.Now.AddSeconds(seconds);
            lock (_lines)
            {
                while (true)
                {
                    for (; _read < _lines.Count; _read++)
                    {
                        if (regex.IsMatch(_lines[_read])) return _lines[_read++];
                    }
                    var left = end - DateTime.Now;
                    if (left <= TimeSpan.Zero) return null;
                    Monitor.Wait(_lines, left);
                }
            }
        }
    }

    /// <summary>
    /// Runs the program the way a user starts it (stubs/RtHost under Mono) and talks to its console.
    /// </summary>
    public sealed class RtHostSession : ConsoleSession, IDisposable
    {
        public static readonly string Root = FindRoot();
        public static string HostDir => Path.Combine(Root, "stubs", "RtHost", "bin", "Debug", "net48");

        public RtHostSession() : base("RtHost.exe", HostDir)
        {
        }

        public bool HasExited => _process.HasExited;

        /// <summary>Sends a data query and returns the value printed for it.</summary>
        public string Poll(string name, int seconds = 10)
        {
            Send("?" + name);
            var line = WaitFor("^" + Regex.Escape(name) + " = ", seconds);
            return line?.Substring(name.Length + 3);
        }

        /// <summary>Runs an operation line; true when the program accepted it.</summary>
        public bool Do(string line, int seconds = 10)
        {
            int start;
            lock (_lines) start = _read;
            Send(line);
            var op = line.Split(' ')[0];
            var reply = WaitFor("^" + Regex.Escape(op) + ": (accepted|not accepted)", seconds);
            // what the operation printed before its reply stays for the next WaitFor; only the reply is used up
            if (reply != null) lock (_lines) { _lines[_read - 1] = "# " + reply; _read = start; }
            return reply != null && reply.StartsWith(op + ": accepted");
        }

        /// <summary>Runs an operation line, then waits until the state machine <paramref name="fsm"/> is back in Idle.</summary>
        public void RunToIdle(string fsm, string line, int seconds)
        {
            Assert.True(Do(line), line);
            Thread.Sleep(300);   // the state machine takes the message
            Assert.Equal("Idle", WaitData($"{fsm}.FsmState", "Idle", seconds));
        }

        /// <summary>Polls a data item until it shows the expected text; returns the last value seen.</summary>
        public string WaitData(string name, string expected, int seconds = 60)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            string value;
            do
            {
                value = Poll(name);
                if (value == expected) break;
                Thread.Sleep(500);
            } while (DateTime.Now < end);
            return value;
        }

        /// <summary>Sends a command to the device simulators' control port (start-sims.sh ctl).</summary>
        public static string Sims(string command)
        {
            var info = new ProcessStartInfo("bash", "stubs/Simulators/start-sims.sh ctl " + command)
            {
                WorkingDirectory = Root, UseShellExecute = false, RedirectStandardOutput = true,
            };
            using (var p = Process.Start(info))
            {
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output.Trim();
            }
        }

        public bool WaitExit(int seconds) => _process.WaitForExit(seconds * 1000);

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                try { Send("quit"); } catch (IOException) { }
                if (!_process.WaitForExit(20000)) _process.Kill();
            }
        }

        private static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir.Length > 1 && !File.Exists(Path.Combine(dir, "test.sh"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }
    }
}

namespace VirgoRT.Tests
{
    /// <summary>The program started and launched, shared by the tests of one class (IClassFixture).</summary>
    public sealed class RunningRt : IDisposable
    {
        public RtHostSession Rt { get; } = new RtHostSession();

        public RunningRt()
        {
            if (Rt.WaitFor("succeed to Launch", 120) == null) throw new InvalidOperationException(Rt.Output);
        }

        public void Dispose() => Rt.Dispose();
    }
}
