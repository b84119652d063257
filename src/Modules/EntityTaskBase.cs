/*
 * Runs a queue of routines in order, with the active routine at the head. Start replaces the queue
 * with a single routine and starts it, and TaskStart starts queued routines from the head.
 * TaskMonitor polls the head and, once it finishes, removes it and starts the routines that
 * follow. Any routine whose Start already returns DONE is dropped at once and the next one is
 * started.
 */
using System.Collections.Generic;
using System.Linq;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using MECF.Framework.Common.SubstrateTrackings;
using VirgoRT.Modules;
using VirgoRT.Scheduler;

namespace VirgoRT.Modules
{
    public class EntityTaskBase
    {
        private Queue<IRoutine> _routine = new Queue<IRoutine>();

        protected Queue<IRoutine> QueueRoutine => _routine;

        /// <summary>
        /// Discards any queued routines without aborting them.
        /// </summary>
        public Result Start(IRoutine routine)
        {
            QueueRoutine.Clear();
            QueueRoutine.Enqueue(routine);
            return QueueRoutine.Peek().Start();
        }

        /// <summary>
        /// Starts routines from the head of the queue, dropping each one whose Start finishes at
        /// once, and stops at the first that keeps running or fails. It returns RUN even when every
        /// routine finished during Start, and the failure when a Start fails.
        /// </summary>
        public Result TaskStart()
        {
            if (_routine.Count == 0) return Result.DONE;

            Result rlt = Result.DONE;
            List<IRoutine> list = _routine.ToList();
            for (var index = 0; index < list.Count; index++)
            {
                rlt = list[index].Start();
                if (rlt == Result.DONE)
                {
                    _routine.Dequeue();
                    continue;
                }
                break;
            }
            return rlt == Result.DONE ? Result.RUN : rlt;
        }

        /// <summary>
        /// Returns DONE for an empty queue, otherwise the head's Monitor result. When the head
        /// finishes, the result of starting the next routine is returned instead. For example, with
        /// A and B queued and A done, B's Start result is returned. If A was the last routine, DONE
        /// is returned.
        /// </summary>
        public Result TaskMonitor()
        {
            if (_routine.Count == 0) return Result.DONE;

            IRoutine current = _routine.Peek();
            Result rlt = current.Monitor();
            if (rlt == Result.DONE)
            {
                _routine.Dequeue();

                {
                    List<IRoutine> list = _routine.ToList();
                    for (var index = 0; index < list.Count; index++)
                    {
                        rlt = list[index].Start();
                        if (rlt == Result.DONE)
                        {
                            _routine.Dequeue();
                            continue;
                        }
                        break;
                    }
                }

            }
            return rlt;
        }

        /// <summary>
        /// Only the head routine, the one running, is aborted. The rest are discarded without any
        /// Abort call.
        /// </summary>
        public void Abort()
        {
            if (_routine != null && _routine.Count > 0)
            {
                _routine.Peek().Abort();
                _routine.Clear();
            }
        }
    }
}
