// Stand-in for the missing in-house framework: logging. Every line goes to a daily file in the log folder
// (PathManager.GetLogDir(), RT_yyyyMMdd.log) and, unless asked for file only or written at a detail level,
// to the console.
using System;
using System.IO;
using Torrozo.Common.Util;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.Log
{
    public enum LogFlag
    {
        DEFAULT = 0,
        ONLY_FILE = 1,
    }

    public class LogManager
    {
        private readonly object _lock = new object();
        private StreamWriter _writer;
        private DateTime _day;
        private bool _terminated;

        public void Initialize()
        {
            lock (_lock) { _terminated = false; Open(); }
        }

        public void Terminate()
        {
            lock (_lock)
            {
                _terminated = true;
                _writer?.Dispose();
                _writer = null;
            }
        }

        private void Open()
        {
            try
            {
                string dir = LocalPath(PathManager.GetLogDir());
                Directory.CreateDirectory(dir);
                _day = DateTime.Today;
                _writer?.Dispose();
                _writer = new StreamWriter(new FileStream(Path.Combine(dir, $"RT_{_day:yyyyMMdd}.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
            }
            catch (Exception ex)
            {
                _writer = null;
                Console.Error.WriteLine("LOG: cannot open log file: " + ex.Message);
            }
        }

        /// <summary>Maps the framework's backslash paths to the local separator.</summary>
        internal static string LocalPath(string p) => Path.DirectorySeparatorChar == '\\' ? p : p.Replace('\\', Path.DirectorySeparatorChar);

        internal void Write(string level, string text, bool toConsole)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {text}";
            lock (_lock)
            {
                if (!_terminated && (_writer == null || _day != DateTime.Today)) Open();
                try { _writer?.WriteLine(line); } catch { }
            }
            if (toConsole) Console.WriteLine(line);
        }
    }

    public static class LOG
    {
        private static LogManager M => Singleton<LogManager>.Instance;

        public static void Info(string message) => M.Write("INFO", message, true);

        public static void Info(string message, bool isTraceOn, LogFlag flag) => M.Write("INFO", message, flag != LogFlag.ONLY_FILE);

        public static void Write(string message) => M.Write("INFO", message, true);

        /// <summary>Level 2 and above is detail that goes to the file only.</summary>
        public static void Write(string message, int level) => M.Write(level >= 2 ? "DEBUG" : "INFO", message, level < 2);

        public static void Write(Exception ex) => M.Write("ERROR", ex?.ToString(), true);

        public static void Write(Exception ex, string message) => M.Write("ERROR", message + " " + ex, true);

        public static void Error(string message) => M.Write("ERROR", message, true);
    }
}
