// Stand-in for the missing in-house framework: step routines and tolerance checking.
// A ModuleRoutine is polled (Monitor) again and again; each pass walks its steps in order. A step that is
// done is skipped, a step that has to wait makes the routine throw RoutineBreakException (the pass ends,
// the routine stays RUN), a failed step throws RoutineFaildException. Step helpers return
// Tuple<bool, Result>: Item1 = the step is not finished (wait or failure), Item2 = RUN / FAIL / TIMEOUT.
// Reset() forgets all steps, so the next pass starts from the first step.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Torrozo.Core.RT.Event;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.Routine
{
    public enum Result
    {
        RUN = 0,
        RUNNING = RUN,
        DONE = 1,
        FAIL = 2,
        STOP = FAIL,            // step refused/failed
        TIMEOUT = 3,
        ABORT = TIMEOUT,        // step did not finish in time
        NOT_REACHED = 4,
        VERIFYFAIL = 5,
    }

    public interface IRoutine
    {
        Result Start(params object[] objs);
        Result Monitor();
        void Abort();
    }

    public class RoutineBreakException : Exception
    {
        public RoutineBreakException() { }
        public RoutineBreakException(string message) : base(message) { }
    }

    public class RoutineFaildException : Exception
    {
        public RoutineFaildException() { }
        public RoutineFaildException(string message) : base(message) { }
    }

    public class ModuleRoutine
    {
        private readonly List<int> _done = new List<int>();
        private readonly Stopwatch _stepTimer = new Stopwatch();
        private int? _current;
        private int? _loopId;
        private int _loopStart;
        private int _loopCount;

        public string Module { get; set; }
        public string Name { get; set; }

        /// <summary>Time since Reset (routine start).</summary>
        protected DeviceTimer counter = new DeviceTimer();

        /// <summary>Free timer for routines.</summary>
        protected DeviceTimer delayTimer = new DeviceTimer();

        /// <summary>Index of the current loop pass (0-based).</summary>
        public int LoopCounter { get; private set; }

        /// <summary>Seconds since the current step started.</summary>
        public double Elapsed => _stepTimer.Elapsed.TotalSeconds;

        public void Reset()
        {
            _done.Clear();
            _current = null;
            _loopId = null;
            LoopCounter = 0;
            _stepTimer.Reset();
            counter.Start(0);
        }

        public void Notify(string message) => EV.PostInfoLog(Module, $"{Name}: {message}");

        public void Stop(string failReason) => EV.PostWarningLog(Module, $"{Name} stopped: {failReason}");

        private static int Id<T>(T id) => Convert.ToInt32(id);

        private bool IsDone(int id) => _done.Contains(id);

        private void Begin(int id)
        {
            _current = id;
            _stepTimer.Restart();
        }

        private void Finish(int id)
        {
            _done.Add(id);
            _current = null;
        }

        private static readonly Tuple<bool, Result> Passed = Tuple.Create(false, Result.RUN);
        private static readonly Tuple<bool, Result> Waiting = Tuple.Create(true, Result.RUN);
        private static readonly Tuple<bool, Result> Failed = Tuple.Create(true, Result.FAIL);
        private static readonly Tuple<bool, Result> TimedOut = Tuple.Create(true, Result.TIMEOUT);

        /// <summary>Runs the action once; finished at once if it returns true, FAIL if false.</summary>
        public Tuple<bool, Result> Execute<T>(T stepId, Func<bool> action)
        {
            int id = Id(stepId);
            if (IsDone(id)) return Passed;
            Begin(id);
            if (!action()) { _current = null; return Failed; }
            Finish(id);
            return Passed;
        }

        /// <summary>Runs the action once, then on later passes waits for check to be true (FAIL if the action
        /// returns false, TIMEOUT after timeoutMs).</summary>
        public Tuple<bool, Result> ExecuteAndWait<T>(T stepId, Func<bool> action, Func<bool> check, double timeoutMs)
            => ExecuteAndWait(stepId, action, () => (bool?)check(), timeoutMs);

        /// <summary>As above; a check returning null means the wait failed.</summary>
        public Tuple<bool, Result> ExecuteAndWait<T>(T stepId, Func<bool> action, Func<bool?> check, double timeoutMs)
        {
            int id = Id(stepId);
            if (IsDone(id)) return Passed;
            if (_current != id)
            {
                Begin(id);
                if (!action()) { _current = null; return Failed; }
                return Waiting;
            }
            bool? ok = check();
            if (ok == null) return Failed;
            if (ok.Value) { Finish(id); return Passed; }
            if (_stepTimer.Elapsed.TotalMilliseconds > timeoutMs) return TimedOut;
            return Waiting;
        }

        /// <summary>Starts a sub-routine, then monitors it until DONE; anything else but RUN fails the step.</summary>
        public void ExecuteRoutine(int id, IRoutine routine)
        {
            if (IsDone(id)) return;
            Result r;
            if (_current != id)
            {
                Begin(id);
                r = routine.Start();
            }
            else
            {
                r = routine.Monitor();
            }
            if (r == Result.DONE) { Finish(id); return; }
            if (r == Result.RUN) throw new RoutineBreakException();
            throw new RoutineFaildException();
        }

        /// <summary>Waits the given seconds (the pass breaks until then).</summary>
        public void TimeDelay(int id, int seconds) => Delay(id, (double)seconds);

        public void Delay(int id, double seconds)
        {
            if (IsDone(id)) return;
            if (_current != id)
            {
                Begin(id);
                Notify($"Delay {seconds} seconds");
            }
            if (_stepTimer.Elapsed.TotalSeconds >= seconds) { Finish(id); return; }
            throw new RoutineBreakException();
        }

        /// <summary>Runs the action once, then waits delayMs.</summary>
        public Tuple<bool, Result> Delay(int id, Func<bool> action, double delayMs)
        {
            if (IsDone(id)) return Passed;
            if (_current != id)
            {
                Begin(id);
                if (action != null && !action()) { _current = null; return Failed; }
            }
            if (_stepTimer.Elapsed.TotalMilliseconds >= delayMs) { Finish(id); return Passed; }
            return Waiting;
        }

        /// <summary>Start of a loop of count passes over the steps up to EndLoop; the action runs on every pass.</summary>
        public Tuple<bool, Result> Loop(int id, Func<bool> action, int count)
        {
            if (IsDone(id)) return Passed;
            if (_loopId != id)
            {
                _loopId = id;
                _loopCount = count;
                LoopCounter = 0;
            }
            Begin(id);
            if (!action()) { _current = null; return Failed; }
            _loopStart = _done.Count;
            Finish(id);
            return Passed;
        }

        /// <summary>End of the loop: while passes remain, the loop's steps are forgotten and Item1 is true
        /// (the caller breaks; the next pass starts the loop again).</summary>
        public Tuple<bool, Result> EndLoop(int id, Func<bool> action)
        {
            if (IsDone(id)) return Passed;
            if (!action()) return Failed;
            if (_loopId != null && LoopCounter + 1 < _loopCount)
            {
                LoopCounter++;
                _done.RemoveRange(_loopStart, _done.Count - _loopStart);
                _done.Remove(_loopId.Value);
                _current = null;
                return Waiting;
            }
            _loopId = null;
            Finish(id);
            return Passed;
        }
    }
}

namespace Torrozo.Core.RT.Tolerance
{
    /// <summary>Watches a value against [min, max]: Result turns true once the value has stayed outside for
    /// the given seconds; Trig is true on the one Monitor call where that happens.</summary>
    public class ToleranceChecker
    {
        private readonly Stopwatch _outside = new Stopwatch();
        private double _time;

        public ToleranceChecker() { }

        public ToleranceChecker(double time) { _time = time; }

        public bool Trig { get; private set; }

        public bool Result { get; private set; }

        public bool RST
        {
            set { if (value) { _outside.Reset(); Trig = false; Result = false; } }
        }

        public void Reset(double time)
        {
            _time = time;
            RST = true;
        }

        public void Monitor(double value, double min, double max, double time)
        {
            _time = time;
            bool prev = Result;
            if (value < min || value > max)
            {
                if (!_outside.IsRunning) _outside.Restart();
                Result = _outside.Elapsed.TotalSeconds >= _time;
            }
            else
            {
                _outside.Reset();
                Result = false;
            }
            Trig = Result && !prev;
        }
    }
}
