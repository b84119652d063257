// Stand-in for the missing framework: base of a load-port module. It gives the module a state
// machine (EnableFsm, transitions and names through Entity), the state read-outs the module
// publishes, a check that no posted message is still waiting, and a routine runner: one routine
// at a time, or a queue of routines run one after the other (StartRoutine() / MonitorRoutine()).
using System;
using System.Collections.Generic;
using System.Linq;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.Routine;

namespace MECF.Framework.RT.ModuleLibrary.LPModules
{
    public abstract class LoadPortModuleBase : Entity
    {
        private readonly HashSet<int> _posted = new HashSet<int>();
        private IRoutine _routine;

        protected LoadPortModuleBase(int slotCount)
        {
            SlotCount = slotCount;
        }

        public int SlotCount { get; }
        public string Name { get; set; }
        public string Module { get; set; }

        public virtual bool IsReady => false;
        public virtual bool IsError => false;
        public virtual bool IsInit => false;

        public int FsmState => fsm?.State ?? 0;
        public int FsmPreviousState => fsm?.PrevState ?? 0;
        public int FsmLastMessage => fsm?.LastMsg ?? (int)FSM_MSG.NONE;

        /// <summary>Routines run one after the other by StartRoutine() and MonitorRoutine().</summary>
        protected Queue<IRoutine> QueueRoutine { get; } = new Queue<IRoutine>();

        /// <summary>Creates the state machine (timer period in ms, first state).</summary>
        protected void EnableFsm(int periodMs, Enum initState)
        {
            fsm = new StateMachine(Name ?? Module, Convert.ToInt32(initState), periodMs);
        }

        protected void MapState(int state, string name) => fsm.MapState(state, name);

        protected void MapMessage(int msg, string name) => fsm.MapMessage(msg, name);

        public new void PostMsg(int msg, params object[] args)
        {
            lock (_posted) _posted.Add(msg);
            fsm.PostMsg(msg, args);
        }

        public new void PostMsg<T>(T msg, params object[] args) where T : struct, IConvertible
        {
            PostMsg(Convert.ToInt32(msg), args);
        }

        /// <summary>True when every message posted to the module has been handled.</summary>
        public bool CheckAllMessageProcessed()
        {
            lock (_posted)
            {
                _posted.RemoveWhere(m => fsm.CheckExecuted(m));
                return _posted.Count == 0;
            }
        }

        /// <summary>Starts one routine (any queued ones are dropped).</summary>
        protected Result StartRoutine(IRoutine routine)
        {
            QueueRoutine.Clear();
            _routine = routine;
            return routine.Start();
        }

        /// <summary>Starts the first queued routine; routines that end at once pass on to the next.</summary>
        protected Result StartRoutine()
        {
            while (QueueRoutine.Count > 0)
            {
                _routine = QueueRoutine.Dequeue();
                Result ret = _routine.Start();
                if (ret != Result.DONE)
                    return ret;
            }
            _routine = null;
            return Result.DONE;
        }

        /// <summary>Runs the current routine; when it is done, the next queued one is started. DONE once all are done.</summary>
        protected Result MonitorRoutine()
        {
            if (_routine == null)
                return Result.DONE;
            Result ret = _routine.Monitor();
            if (ret != Result.DONE)
                return ret;
            return StartRoutine();
        }

        protected void AbortRoutine()
        {
            _routine?.Abort();
            _routine = null;
            QueueRoutine.Clear();
        }
    }
}
