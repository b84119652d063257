// Stand-in for the missing in-house framework: state machines. A StateMachine holds transitions
// (state, message) -> handler -> next state, any-state transitions and enter/exit handlers; it runs on its own
// thread, handles posted messages in order and posts FSM_MSG.TIMER to itself every period. A handler that
// returns true moves the machine to the transition's next state (FSM_STATE.SAME keeps it), false keeps the
// state; enter/exit handlers run only when the state really changes. Entity is the base of the modules
// (RouteManager, PMEntity, EfemEntity): Initialize runs Init() and starts the machine's thread.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Torrozo.Core.RT.Log;

namespace Torrozo.Core.RT.Fsm
{
    public enum FSM_MSG
    {
        TIMER = 0x0FFFFFF0,
        NONE = 0x0FFFFFF1,          // 268435441: also the "refused" token of Invoke* methods
        ALL = NONE,
        WARNING = 0x0FFFFFF2,
        ALARM = 0x0FFFFFF3,
        ERROR = ALARM,
    }

    public enum FSM_STATE
    {
        SAME_STATE = 0x0FFFFFF4,
        SAME = SAME_STATE,
    }

    public delegate bool FsmFunc(object[] param);

    public interface IEntity
    {
    }

    public interface IModuleEntity
    {
        bool IsError { get; }
        bool IsBusy { get; }
        bool IsInit { get; }
        bool CheckAcked(int msg);
        int Invoke(string function, params object[] args);
    }

    public class StateMachine
    {
        private class Trans { public FsmFunc Fn; public int Next; }
        private class Msg { public int Id; public object[] Args; }

        private readonly Dictionary<long, Trans> _trans = new Dictionary<long, Trans>();
        private readonly Dictionary<int, Trans> _any = new Dictionary<int, Trans>();
        private readonly Dictionary<int, FsmFunc> _enter = new Dictionary<int, FsmFunc>();
        private readonly Dictionary<int, FsmFunc> _exit = new Dictionary<int, FsmFunc>();
        private readonly Dictionary<int, string> _stateNames = new Dictionary<int, string>();
        private readonly Dictionary<int, string> _msgNames = new Dictionary<int, string>();
        private readonly LinkedList<Msg> _queue = new LinkedList<Msg>();
        private readonly Stopwatch _stateTimer = Stopwatch.StartNew();
        private readonly int _interval;
        private bool _repeatedMsg;
        private int? _executing;
        private Thread _thread;
        private volatile bool _stop;

        public StateMachine(string name, int initState, int intervalMs)
        {
            Name = name;
            State = initState;
            PrevState = initState;
            LastMsg = (int)FSM_MSG.NONE;
            _interval = Math.Max(10, intervalMs);
        }

        public string Name { get; }
        public int State { get; private set; }
        public int PrevState { get; private set; }
        public int LastMsg { get; private set; }

        /// <summary>Milliseconds spent in the current state.</summary>
        public int ElapsedTime => (int)_stateTimer.ElapsedMilliseconds;

        private static long Key(int state, int msg) => ((long)state << 32) | (uint)msg;

        public void Transition(int state, int msg, FsmFunc fn, int next) => _trans[Key(state, msg)] = new Trans { Fn = fn, Next = next };

        public void AnyStateTransition(int msg, FsmFunc fn, int next) => _any[msg] = new Trans { Fn = fn, Next = next };

        public void EnterExitTransition(int state, FsmFunc enter, int msg, FsmFunc exit)
        {
            if (enter != null) _enter[state] = enter;
            if (exit != null) _exit[state] = exit;
        }

        public void MapState(int state, string name) => _stateNames[state] = name;

        public void MapMessage(int msg, string name) => _msgNames[msg] = name;

        /// <summary>When off (the default), a message equal to one still waiting (same id and arguments) is dropped.</summary>
        public void EnableRepeatedMsg(bool enable) => _repeatedMsg = enable;

        public bool FindTransition(int state, int msg) => _trans.ContainsKey(Key(state, msg)) || _any.ContainsKey(msg);

        public void PostMsg(int msg, params object[] args)
        {
            lock (_queue)
            {
                if (!_repeatedMsg && _queue.Any(m => m.Id == msg && SameArgs(m.Args, args))) return;
                _queue.AddLast(new Msg { Id = msg, Args = args ?? new object[0] });
                Monitor.PulseAll(_queue);
            }
        }

        private static bool SameArgs(object[] a, object[] b)
        {
            a = a ?? new object[0];
            b = b ?? new object[0];
            return a.Length == b.Length && a.Zip(b, Equals).All(x => x);
        }

        /// <summary>True once no message with this id is waiting or being handled.</summary>
        public bool CheckExecuted(int msg)
        {
            lock (_queue) return _executing != msg && _queue.All(m => m.Id != msg);
        }

        public void Start()
        {
            if (_thread != null) return;
            _stop = false;
            _thread = new Thread(Run) { Name = "FSM " + Name, IsBackground = true };
            _thread.Start();
        }

        public void Stop()
        {
            _stop = true;
            lock (_queue) Monitor.PulseAll(_queue);
            if (_thread != null && _thread != Thread.CurrentThread) _thread.Join(3000);
            _thread = null;
        }

        private void Run()
        {
            var clock = Stopwatch.StartNew();
            long nextTimer = 0;
            while (!_stop)
            {
                if (clock.ElapsedMilliseconds >= nextTimer)
                {
                    nextTimer = clock.ElapsedMilliseconds + _interval;
                    lock (_queue) _executing = (int)FSM_MSG.TIMER;
                    Execute((int)FSM_MSG.TIMER, new object[0]);
                    lock (_queue) _executing = null;
                }
                Msg m = null;
                lock (_queue)
                {
                    if (_queue.Count == 0)
                    {
                        int wait = (int)Math.Max(0, nextTimer - clock.ElapsedMilliseconds);
                        if (wait > 0) Monitor.Wait(_queue, wait);
                    }
                    if (_queue.Count > 0 && !_stop)
                    {
                        m = _queue.First.Value;
                        _queue.RemoveFirst();
                        _executing = m.Id;
                    }
                }
                if (m == null) continue;
                Execute(m.Id, m.Args);
                lock (_queue) _executing = null;
            }
        }

        private void Execute(int msg, object[] args)
        {
            LastMsg = msg;
            if (!_trans.TryGetValue(Key(State, msg), out var t) && !_any.TryGetValue(msg, out t)) return;
            try
            {
                if (t.Fn != null && !t.Fn(args)) return;
                if (t.Next == (int)FSM_STATE.SAME || t.Next == State) return;
                int from = State;
                if (_exit.TryGetValue(from, out var exit)) exit(args);
                PrevState = from;
                State = t.Next;
                _stateTimer.Restart();
                LOG.Info($"{Name}: {StateName(from)} -> {StateName(State)} on {MsgName(msg)}", false, LogFlag.ONLY_FILE);
                if (_enter.TryGetValue(State, out var enter)) enter(args);
            }
            catch (Exception ex)
            {
                LOG.Write(ex, $"{Name}: {MsgName(msg)} in {StateName(State)}");
            }
        }

        private string StateName(int state) => _stateNames.TryGetValue(state, out var n) ? n : state.ToString();

        private string MsgName(int msg) => msg == (int)FSM_MSG.TIMER ? "TIMER" : _msgNames.TryGetValue(msg, out var n) ? n : msg.ToString();
    }

    public class StateMachine<T> : StateMachine
    {
        public StateMachine(string name, int initState, int intervalMs) : base(name, initState, intervalMs) { }
    }

    /// <summary>Base of the modules: owns a state machine and its thread.</summary>
    public abstract class Entity
    {
        protected StateMachine fsm;

        /// <summary>Set by the module while it works on a request.</summary>
        public bool Running { get; set; }

        public bool Initialize()
        {
            if (!Init()) return false;
            fsm?.Start();
            return true;
        }

        public void Terminate()
        {
            fsm?.Stop();
            Term();
        }

        protected virtual bool Init() => true;

        protected virtual void Term() { }

        public void PostMsg(int msg, params object[] args) => fsm.PostMsg(msg, args);

        public void PostMsg<T>(T msg, params object[] args) where T : struct, IConvertible => fsm.PostMsg(Convert.ToInt32(msg), args);

        private static int I<T>(T v) where T : IConvertible => Convert.ToInt32(v);

        protected void Transition<TState, TMsg>(TState state, TMsg msg, FsmFunc fn, TState next)
            where TState : IConvertible where TMsg : IConvertible
            => fsm.Transition(I(state), I(msg), fn, I(next));

        protected void AnyStateTransition<TMsg, TState>(TMsg msg, FsmFunc fn, TState next)
            where TState : IConvertible where TMsg : IConvertible
            => fsm.AnyStateTransition(I(msg), fn, I(next));

        protected void EnterExitTransition<TState, TMsg>(TState state, FsmFunc enter, TMsg msg, FsmFunc exit)
            where TState : IConvertible where TMsg : IConvertible
            => fsm.EnterExitTransition(I(state), enter, I(msg), exit);
    }
}
