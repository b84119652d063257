// Stand-in for the missing in-house framework: the operation center. Modules register named operations
// (OP.Subscribe) in one of two forms; the operator console, the host link and other modules invoke them by
// name (OP.DoOperation). Operations run on the caller's thread.
using System;
using System.Collections.Concurrent;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.OperationCenter
{
    /// <summary>Operation form with a refusal reason and a time limit (ms).</summary>
    public delegate bool OperationFunction(out string reason, int time, object[] param);

    public class OperationManager
    {
        private readonly ConcurrentDictionary<string, Delegate> _ops = new ConcurrentDictionary<string, Delegate>();

        public void Initialize()
        {
            LOG.Info("OperationManager started", false, LogFlag.ONLY_FILE);
        }

        internal void Subscribe(string name, Delegate fn)
        {
            if (string.IsNullOrEmpty(name) || fn == null) return;
            if (_ops.ContainsKey(name)) LOG.Write($"OP: operation {name} subscribed again, the last one is kept", 2);
            _ops[name] = fn;
        }

        internal bool CanDo(string name, out string reason)
        {
            reason = "";
            if (name != null && _ops.ContainsKey(name)) return true;
            reason = $"operation {name} is not defined";
            return false;
        }

        internal bool Do(string name, out string reason, int time, object[] args)
        {
            if (!CanDo(name, out reason))
            {
                LOG.Write("OP: " + reason);
                return false;
            }
            args = args ?? new object[0];
            try
            {
                switch (_ops[name])
                {
                    case Func<string, object[], bool> f:
                        return f(name, args);
                    case OperationFunction f2:
                        return f2(out reason, time, args);
                }
            }
            catch (Exception ex)
            {
                reason = $"operation {name} failed: {ex.Message}";
                LOG.Write(ex, "OP: " + name);
            }
            return false;
        }
    }

    public static class OP
    {
        private static OperationManager M => Singleton<OperationManager>.Instance;

        public static void Subscribe(string name, Func<string, object[], bool> fn) => M.Subscribe(name, fn);

        public static void Subscribe(string name, OperationFunction fn) => M.Subscribe(name, fn);

        public static bool DoOperation(string name, params object[] args) => M.Do(name, out _, 0, args);

        public static bool DoOperation(string name, out string reason, int time, params object[] args) => M.Do(name, out reason, time, args);

        public static bool CanDoOperation(string name, out string reason, params object[] args) => M.CanDo(name, out reason);
    }
}
