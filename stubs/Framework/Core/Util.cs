// Stand-in for the missing in-house framework: general utilities (singletons, periodic worker threads,
// timers, PLC-style edge triggers, a bounded queue, enum iteration, a dictionary type for event data)
// and the application path helper.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Torrozo.Core.Util
{
    /// <summary>One lazily created instance per type; usable as Singleton&lt;X&gt;.Instance or as base class.</summary>
    public class Singleton<T> where T : class, new()
    {
        private static readonly Lazy<T> _instance = new Lazy<T>(() => new T(), LazyThreadSafetyMode.ExecutionAndPublication);
        public static T Instance => _instance.Value;
    }

    /// <summary>Runs a function on its own (background) thread every period (ms) until it returns false or Stop is called.</summary>
    public class PeriodicJob
    {
        private readonly int _period;
        private readonly Func<bool> _fn;
        private readonly Thread _thread;
        private readonly ManualResetEvent _stop = new ManualResetEvent(false);
        private bool _started;

        public PeriodicJob(int periodMs, Func<bool> fn, string name, bool startNow) : this(periodMs, fn, name, startNow, false) { }

        public PeriodicJob(int periodMs, Func<bool> fn, string name, bool startNow, bool isBackground)
        {
            _period = Math.Max(1, periodMs);
            _fn = fn;
            _thread = new Thread(Run) { Name = name, IsBackground = true };
            if (startNow) { _started = true; _thread.Start(); }
        }

        private void Run()
        {
            while (!_stop.WaitOne(0))
            {
                try
                {
                    if (!_fn()) break;
                }
                catch (Exception ex)
                {
                    Torrozo.Core.RT.Log.LOG.Write(ex, _thread.Name);
                }
                if (_stop.WaitOne(_period)) break;
            }
        }

        public void Stop()
        {
            _stop.Set();
            if (_started && Thread.CurrentThread != _thread) _thread.Join(Math.Min(_period + 1000, 5000));
        }
    }

    /// <summary>Stopwatch with a timeout: Start(ms) arms it, IsTimeout() once that time has passed, Stop() makes it idle.</summary>
    public class DeviceTimer
    {
        private readonly Stopwatch _sw = new Stopwatch();
        private double _timeout;

        public void Start(double timeoutMs = 0)
        {
            _timeout = timeoutMs;
            _sw.Restart();
        }

        public void Restart(double timeoutMs) => Start(timeoutMs);

        public void Stop()
        {
            _sw.Reset();
        }

        public bool IsIdle() => !_sw.IsRunning;

        public bool IsTimeout() => _sw.IsRunning && _sw.Elapsed.TotalMilliseconds >= _timeout;

        /// <summary>Milliseconds since Start (0 when idle).</summary>
        public double GetElapseTime() => _sw.Elapsed.TotalMilliseconds;

        /// <summary>The timeout given to Start, in milliseconds.</summary>
        public double GetTotalTime() => _timeout;
    }

    /// <summary>Rising edge: Q is true for the one evaluation where CLK goes from false to true. M holds the last CLK.</summary>
    public class R_TRIG
    {
        public bool CLK
        {
            set { Q = value && !M; M = value; }
        }
        public bool Q { get; private set; }
        public bool M { get; private set; }
        public bool RST
        {
            set { if (value) { Q = false; M = false; } }
        }
    }

    /// <summary>Falling edge: Q is true for the one evaluation where CLK goes from true to false. M holds the last CLK.</summary>
    public class F_TRIG
    {
        public bool CLK
        {
            set { Q = !value && M; M = value; }
        }
        public bool Q { get; private set; }
        public bool M { get; private set; }
        public bool RST
        {
            set { if (value) { Q = false; M = false; } }
        }
    }

    /// <summary>Both edges: R on rising, T on falling (trailing) edge; M holds the last CLK.</summary>
    public class RD_TRIG
    {
        private bool _clk;
        public bool CLK
        {
            get => _clk;
            set { R = value && !M; T = !value && M; M = value; _clk = value; }
        }
        public bool R { get; private set; }
        public bool T { get; private set; }
        public bool M { get; private set; }
        public bool RST
        {
            set { if (value) { R = false; T = false; M = false; _clk = false; } }
        }
    }

    /// <summary>Thread-safe FIFO holding at most capacity items; the oldest is dropped when full.</summary>
    public class FixSizeQueue<T>
    {
        private readonly ConcurrentQueue<T> _q = new ConcurrentQueue<T>();
        private readonly int _capacity;

        public FixSizeQueue(int capacity) { _capacity = Math.Max(1, capacity); }

        public void Enqueue(T item)
        {
            lock (_q)
            {
                _q.Enqueue(item);
                while (_q.Count > _capacity && _q.TryDequeue(out _)) { }
            }
        }

        public bool TryDequeue(out T item) => _q.TryDequeue(out item);
    }

    /// <summary>Calls an action for every value of an enum type.</summary>
    public static class EnumLoop<T> where T : struct
    {
        public static void ForEach(Action<T> action)
        {
            foreach (T v in Enum.GetValues(typeof(T))) action(v);
        }
    }

    /// <summary>Dictionary used as event data (DVID values) by EV.Notify.</summary>
    [Serializable]
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public SerializableDictionary() { }
        protected SerializableDictionary(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext ctx) : base(info, ctx) { }
    }
}

namespace Torrozo.Common.Util
{
    /// <summary>Folders of the running program: its base folder, and Config and Log under it. Each ends with the
    /// directory separator (a backslash on Windows) so callers can append file names.</summary>
    public static class PathManager
    {
        private static readonly string Sep = System.IO.Path.DirectorySeparatorChar.ToString();

        public static string GetAppDir() => AppDomain.CurrentDomain.BaseDirectory;

        public static string GetCfgDir() => AppDomain.CurrentDomain.BaseDirectory + "Config" + Sep;

        public static string GetLogDir() => AppDomain.CurrentDomain.BaseDirectory + "Log" + Sep;
    }
}
