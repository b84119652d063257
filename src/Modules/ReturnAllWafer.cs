/*
 * Returns every wafer found in the robot, process, cooling and aligner positions to its origin
 * station and slot, one robot move at a time. Start resets state and reads the options, and
 * Monitor is then called repeatedly. Whenever no move is active, Monitor calls StartNewReturnTask,
 * which picks one wafer, queues one or two EfemRobotMover moves and starts the first. Monitor
 * starts the queued moves as earlier ones finish, and DONE comes once ReturnAllDone finds all
 * eight checked slots empty.
 */
using System.Collections.Generic;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.Util;
using MECF.Framework.Common.SubstrateTrackings;
using Torrozo.Core.Common;
using Torrozo.Core.RT.Event;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Equipment;
using Torrozo.Core.RT.Log;

namespace VirgoRT.Modules
{
    public class ReturnAllWafer : TransferModule
    {
        /// <summary>
        /// Null means the next Monitor call scans the modules for another wafer.
        /// </summary>
        private IRoutine _activeTask;
        private Queue<IRoutine> _moveTaskQueue = new Queue<IRoutine>();

        private bool _cooling;
        private int _coolingTime;

        /// <summary>
        /// objs[0] is a bool that enables cooling, and objs[1] is an int cooling time. A missing
        /// value, or one of 1 or less, becomes 1, so 0 gives 1 and 30 gives 30. Other types in
        /// these positions throw InvalidCastException.
        /// </summary>
        public Result Start(object[] objs)
        {
            _moveTaskQueue.Clear();
            _activeTask = null;
            _cooling = objs.Length> 0 && (bool)objs[0];
            _coolingTime = objs.Length > 1 && (int)objs[1] > 1 ? (int)objs[1] : 1;
            return Result.RUN;
        }

        public Result Monitor(object[] objs)
        {
            if (_activeTask == null)
            {
                return StartNewReturnTask();
            }
            else
            {
                // FAIL from a move is passed straight up. On DONE, the next queued move starts at
                // once and its Start result is returned. An empty queue clears _activeTask so the
                // next call scans again.
                Result ret = _activeTask.Monitor();
                if (ret == Result.FAIL)
                    return ret;
                if (ret == Result.DONE)
                {
                    if (_moveTaskQueue.Count > 0)
                    {
                        _activeTask = _moveTaskQueue.Dequeue();
                        return _activeTask.Start(new object[] { });
                    }
                    else
                    {
                        _activeTask = null;
                    }
                }
                return Result.RUN;
            }
        }

        public void Clear()
        {
            _moveTaskQueue.Clear();
            _activeTask = null;
        }

        public bool ReturnAllDone()
        {
            return !WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 0)
                && !WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 1)
                && !WaferManager.Instance.CheckHasWafer(ModuleName.Aligner1, 0)
                && !WaferManager.Instance.CheckHasWafer(ModuleName.Aligner2, 0)
                && !WaferManager.Instance.CheckHasWafer(ModuleName.Cooling2, 0)
                && !WaferManager.Instance.CheckHasWafer(ModuleName.Cooling1, 0)
                && !WaferManager.Instance.CheckHasWafer(ModuleName.PMB, 0)
                && !WaferManager.Instance.CheckHasWafer(ModuleName.PMA, 0);
        }

        private Result StartNewReturnTask()
        {
            // Slot 0 of each module is checked in this order, and the first occupied one becomes
            // the source, so the robot's first hand goes before PMA, PMB and the rest. Robot slot
            // 1 is used only when all of these are empty, and it moves with hand B.
            ModuleName[] moduleList = new ModuleName[] { 
                ModuleName.Robot, ModuleName.PMA, ModuleName.PMB,
                ModuleName.Cooling1, ModuleName.Cooling2,
                ModuleName.Aligner1, ModuleName.Aligner2 };

            ModuleName SourceModule = ModuleName.System;
            WaferInfo storageWafer = null;

            Hand hand = Hand.A;
            int srcSlot = 0;

            foreach (var src in moduleList)
            {
                if (WaferManager.Instance.CheckHasWafer(src, 0))
                {
                    SourceModule = src;
                    storageWafer = WaferManager.Instance.GetWafer(SourceModule, 0);
                    break;
                }
            }

            if (storageWafer == null)
            {
                if (WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 1))
                {
                    SourceModule = ModuleName.Robot;
                    storageWafer = WaferManager.Instance.GetWafer(SourceModule, 1);
                    hand = Hand.B;
                    srcSlot = 1;
                }
            }

            // When the scan found nothing, ReturnAllDone checks the same eight slots and returns
            // DONE here.
            if (ReturnAllDone())
            {
                EV.PostInfoLog("Scheduler", "All wafers returned.");
                return Result.DONE;
            }

            if (_cooling)
            {
                // With cooling on, a wafer already in Cooling1 is moved first. If both robot hands
                // are full there is no free hand for it, so the return fails.
                if (_cooling
                    && WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 0)
                    && WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 1)
                    && WaferManager.Instance.CheckHasWafer(ModuleName.Cooling1, 0))
                {
                    EV.PostWarningLog(ModuleName.System.ToString(), "Can not transfer, EFEMRobot has wafer, can not auto cooling");
                    return Result.FAIL;
                }

                // The Cooling1 wafer goes back to its origin, using hand B when hand A holds a
                // wafer. The scanned source waits for a later round.
                if (_cooling && WaferManager.Instance.CheckHasWafer(ModuleName.Cooling1, 0))
                {
                    storageWafer = WaferManager.Instance.GetWafer(ModuleName.Cooling1, 0);
                    if (WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 0))
                    {
                        hand = Hand.B;
                    }
                    _moveTaskQueue.Enqueue(new EfemRobotMover(new MoveItemEx(
                        ModuleName.Cooling1, 0, (ModuleName)storageWafer.OriginStation, storageWafer.OriginSlot, 0, hand)));
                }
                else if (_cooling && !ModuleHelper.IsCooling(SourceModule))
                {
                    // A wafer from any other module is queued for two moves with the same hand:
                    // into Cooling1 with the cooling time as the fifth argument, then from
                    // Cooling1 to its origin.
                    _moveTaskQueue.Enqueue(new EfemRobotMover(new MoveItemEx(
                        SourceModule, srcSlot, ModuleName.Cooling1, 0, _coolingTime, hand)));

                    _moveTaskQueue.Enqueue(new EfemRobotMover(new MoveItemEx(
                        ModuleName.Cooling1, 0, (ModuleName)storageWafer.OriginStation, storageWafer.OriginSlot, 0, hand)));
                }
                else if (!ReturnAllDone())
                {
                    // A wafer already in a cooling module goes straight back to its origin.
                    _moveTaskQueue.Enqueue(new EfemRobotMover(new MoveItemEx(
                        SourceModule, srcSlot, (ModuleName)storageWafer.OriginStation, storageWafer.OriginSlot, 0, hand)));
                }
            }
            else if (!ReturnAllDone())
            {
                _moveTaskQueue.Enqueue(new EfemRobotMover(new MoveItemEx(
                    SourceModule, srcSlot, (ModuleName)storageWafer.OriginStation, storageWafer.OriginSlot, 0, hand)));
            }

            // Only the first queued move starts here. Monitor starts the rest as each one reports
            // DONE.
            _activeTask = _moveTaskQueue.Dequeue();
            return _activeTask.Start(new object[] { });
        }
    }
}
