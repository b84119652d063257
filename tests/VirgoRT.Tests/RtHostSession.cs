using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace VirgoRT.Tests
{
    /// <summary>
    /// Runs the program the way a user starts it (stubs/RtHost under Mono) and talks to its console.
    /// </summary>
    public sealed class RtHostSession : IDisposable
    {
        public static readonly string Root = FindRoot();
        public static string HostDir => Path.Combine(Root, "stubs", "RtHost", "bin", "Debug", "net48");

        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();
        private int _read;

        public RtHostSession()
        {
            var info = new ProcessStartInfo("mono", "RtHost.exe")
            {
                WorkingDirectory = HostDir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            _process = Process.Start(info);
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_lines) { _lines.Add(e.Data); Monitor.PulseAll(_lines); } };
            _process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_lines) { _lines.Add(e.Data); Monitor.PulseAll(_lines); } };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string Output { get { lock (_lines) return string.Join("\n", _lines); } }

        public bool HasExited => _process.HasExited;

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

        /// <summary>Sends a data query and returns the value printed for it.</summary>
        public string Poll(string name, int seconds = 10)
        {
            Send("?" + name);
            var line = WaitFor("^" + Regex.Escape(name) + " = ", seconds);
            return line?.Substring(name.Length + 3);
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
