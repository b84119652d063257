/*
 * Turns a manual wafer transfer request into a queue of routines and runs them in order. Start
 * unpacks eight positional arguments and checks the source wafer, the destination slot and the
 * robot blades. It chooses a hand, then queues one of three plans: a direct move, a move through a
 * free aligner with an align step, or a move through a free cooling station with a cooling step.
 * Monitor polls the active routine and starts the next one as soon as the active one finishes.
 */
using System.Collections.Generic;
using Torrozo.Core.Common;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using VirgoRT.Modules;
using VirgoRT.Modules.Schedulers;
using VirgoRT.Scheduler;

namespace VirgoRT.Modules
{
    public class ManualTransfer : TransferModule
    {
        private Queue<IRoutine> _moveTaskQueue = new Queue<IRoutine>();
        private IRoutine _activeTask;

        /// <summary>
        /// Arguments in order are source, source slot, destination, destination slot, align flag,
        /// wafer size, cooling flag and cooling time. Unboxing throws if a value has another type.
        /// </summary>
        public Result Start(object[] objs)
        {
            _moveTaskQueue.Clear();

            ModuleName source = (ModuleName) objs[0];
            int sourceSlot = (int) objs[1];
            ModuleName destination = (ModuleName) objs[2];
            int destinationSlot = (int) objs[3];
            bool needAlign = (bool) objs[4];
            int waferSize = (int) objs[5];
            bool needCooling = (bool)objs[6];
            int coolingTimeS = (int)objs[7];
            // The source wafer must have Normal status, not merely be present.
            if (!Singleton<WaferManager>.Instance.CheckWafer(source, sourceSlot, WaferStatus.Normal))
            {
                EV.PostWarningLog("System", string.Format("source {0} slot {1} no normal wafer", source, sourceSlot + 1));
                return Result.FAIL;
            }

            if (!Singleton<WaferManager>.Instance.CheckNoWafer(destination, destinationSlot))
            {
                EV.PostWarningLog("System", "destination has wafer");
                return Result.FAIL;
            }

            // Rejects only when both blades are loaded, since one free blade is enough.
            if (source != ModuleName.Robot)
            {
                if (Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.Robot, (int)Hand.LLFinger) 
                    && Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.Robot, (int)Hand.ULFinger)
                    )
                {
                    EV.PostWarningLog("System", "robot has wafer");
                    return Result.FAIL;
                }
            }
            // The hand defaults to the lower blade when it is empty, otherwise the upper one. A
            // robot slot given as source or destination overrides this, with slot 0 meaning lower
            // and any other slot meaning upper.
            Hand hand = Singleton<WaferManager>.Instance.CheckNoWafer(ModuleName.Robot, (int)Hand.LLFinger) ? Hand.LLFinger : Hand.ULFinger;
            if (source == ModuleName.Robot) hand = (sourceSlot == 0 ? Hand.LLFinger : Hand.ULFinger);
            else if (destination == ModuleName.Robot) hand = (destinationSlot == 0 ? Hand.LLFinger : Hand.ULFinger);

            // Align takes priority, so a request with both flags only aligns. No detour is added
            // when the source or destination is itself an aligner, or a cooling station for the
            // cooling branch.
            if (needAlign && !ModuleHelper.IsAligner(source) && !ModuleHelper.IsAligner(destination))
            {
                if (Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.Aligner1, 0) && Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.Aligner2, 0))
                {
                    EV.PostWarningLog("System", "Can not transfer, aligner has wafer, can not auto align");
                    return Result.FAIL;
                }
                // Aligner1 is used unless it already holds a wafer. For example, with Aligner1
                // loaded and Aligner2 empty, Aligner2 is chosen. Each leg of the detour uses the
                // same hand.
                ModuleName aligner = Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.Aligner1, 0) ? ModuleName.Aligner2 : ModuleName.Aligner1;
                _moveTaskQueue.Enqueue(new EfemRobotMover(new MoveItemEx(source, sourceSlot, aligner, 0, 1, hand)));
                _moveTaskQueue.Enqueue(new AlignRoutine(aligner.ToString()));
                _moveTaskQueue.Enqueue(new EfemRobotMover(new MoveItemEx(aligner, 0, destination, destinationSlot, 0, hand)));
            }
            else if(needCooling && !ModuleHelper.IsCooling(source) && !ModuleHelper.IsCooling(destination))
            {
                if (Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.Cooling1, 0) && Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.Cooling2, 0))
                {
                    EV.PostWarningLog("System", "Can not transfer, cooling has wafer, can not auto cooling");
                    return Result.FAIL;
                }
                ModuleName cooling = Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.Cooling1, 0) ? ModuleName.Cooling2 : ModuleName.Cooling1;
                _moveTaskQueue.Enqueue(new EfemRobotMover(new MoveItemEx(source, sourceSlot, cooling, 0, 0, hand)));
                _moveTaskQueue.Enqueue(new CoolingRoutine(cooling.ToString(), coolingTimeS));
                _moveTaskQueue.Enqueue(new EfemRobotMover(new MoveItemEx(cooling, 0, destination, destinationSlot, 0, hand)));
            }
            else
            {
                // A direct move carries the cooling time, so EfemRobotMover starts cooling itself
                // when the destination is a cooling station and the time is positive.
                _moveTaskQueue.Enqueue(new EfemRobotMover(new MoveItemEx(source, sourceSlot, destination, destinationSlot, coolingTimeS, hand)));
                // A destination that is an aligner or cooling station also gets an AlignRoutine,
                // so Align is called on it after the wafer arrives.
                if (ModuleHelper.IsAligner(destination) || ModuleHelper.IsCooling(destination))
                {
                    _moveTaskQueue.Enqueue(new AlignRoutine(destination.ToString()));
                }
            }
            // The first routine's Start result is returned as is, so a FAIL from the mover's
            // checks reaches the caller.
            _activeTask = _moveTaskQueue.Dequeue();
            return _activeTask.Start();
        }

        /// <summary>
        /// When a routine finishes, the next one is started in the same call and its Start result
        /// is returned, so a failed start of a later leg returns FAIL at once. DONE comes only
        /// after the last routine finishes.
        /// </summary>
        public Result Monitor(object[] objs)
        {
            System.Diagnostics.Debug.Assert(_activeTask != null, "mover should not be null, call start first");
            Result rtn = _activeTask.Monitor();
            if (rtn == Result.FAIL) return rtn;
            if (rtn == Result.DONE)
            {
                if (_moveTaskQueue.Count > 0)
                {
                    _activeTask = _moveTaskQueue.Dequeue();
                    return _activeTask.Start();
                }
                return Result.DONE;
            }
            return Result.RUN;
        }

        /// <summary>
        /// Monitor after Clear hits the assert because no active task remains.
        /// </summary>
        public void Clear()
        {
            _moveTaskQueue.Clear();
            _activeTask = null;
        }
    }
}
