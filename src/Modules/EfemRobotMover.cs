/*
 * Moves one wafer from a source slot to a destination slot with the EFEM robot, as a routine that
 * is polled. Start resolves both scheduler modules, checks wafer presence and the readiness of the
 * modules and robot, and chooses the robot hand. Monitor then drives the pick and the place one
 * step per call and returns RUN while anything is busy. Completion is read from wafer tracking.
 * Modules left waiting on the robot are released with PostTransfer, and an optional cooling is
 * started before DONE. Abort and Clear reset the robot and both modules.
 */
using System.Diagnostics;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Fsm;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;
using VirgoRT.Modules;
using VirgoRT.Modules.Schedulers;
using VirgoRT.Scheduler;

namespace VirgoRT.Modules
{
    public class EfemRobotMover : TransferModule, IRoutine
    {
        /// <summary>
        /// The move is changed in place. Start writes its RobotHand, and Monitor sets its
        /// CoolingTime to zero after starting cooling.
        /// </summary>
        private MoveItemEx _moveTask;
        /// <summary>
        /// Source and destination are resolved by module name in Start and stay null until then,
        /// which is why Clear null-checks them.
        /// </summary>
        private SchedulerModule _source;
        private SchedulerModule _destination;

        public EfemRobotMover(MoveItemEx moveTask)
        {
            _moveTask = moveTask;
        }

        /// <summary>
        /// Checks the move and picks a hand without commanding any motion. The first failed check
        /// logs a warning and returns FAIL. If every check passes it returns RUN, so that Monitor
        /// does the work.
        /// </summary>
        public Result Start()
        {
            _source = GetModule(_moveTask.SourceModule.ToString());
            _destination = GetModule(_moveTask.DestinationModule.ToString());
            Debug.Assert(_source != null, $"{_moveTask.SourceModule} not valid");
            Debug.Assert(_destination != null, $"{_moveTask.DestinationModule} not valid");
            // The source slot must hold a wafer and the destination slot must be empty. Logged
            // slot numbers are one-based, so slot 0 appears as slot 1.
            if (!Singleton<WaferManager>.Instance.CheckHasWafer(_moveTask.SourceModule, _moveTask.SourceSlot))
            {
                EV.PostWarningLog("System", $"Failed transfer, source {_moveTask.SourceModule} slot {_moveTask.SourceSlot + 1} has not wafer");
                return Result.FAIL;
            }
            if (Singleton<WaferManager>.Instance.CheckHasWafer(_moveTask.DestinationModule, _moveTask.DestinationSlot))
            {
                EV.PostWarningLog("System", $"Failed transfer, destination {_moveTask.DestinationModule} slot {_moveTask.DestinationSlot + 1} has wafer");
                return Result.FAIL;
            }
            if (!_source.IsAvailable)
            {
                EV.PostWarningLog("System", $"Failed transfer, source {_moveTask.SourceModule} not ready");
                return Result.FAIL;
            }

            // A load port needs a further CheckReadyTransfer beyond IsAvailable, reached through a
            // cast to SchedulerLoadPort.
            if (ModuleHelper.IsLoadPort(_source.Module))
            {
                if (!(_source as SchedulerLoadPort).CheckReadyTransfer())
                {
                    EV.PostWarningLog("System", $"Failed transfer, source {_moveTask.SourceModule} not ready");
                    return Result.FAIL;
                }
            }

            if (!_destination.IsAvailable)
            {
                EV.PostWarningLog("System", $"Failed transfer, Destination {_moveTask.DestinationModule} not ready");
                return Result.FAIL;
            }

            if (ModuleHelper.IsLoadPort(_destination.Module))
            {
                if (!(_destination as SchedulerLoadPort).CheckReadyTransfer())
                {
                    EV.PostWarningLog("System", $"Failed transfer, source {_moveTask.DestinationModule} not ready");
                    return Result.FAIL;
                }
            }

            if (!_efemRobot.IsAvailable)
            {
                EV.PostWarningLog("System", $"Failed transfer, EFEM Robot not ready");
                return Result.FAIL;
            }

            // When the robot itself is the source or destination, its slot names the blade. Slot 0
            // must be the lower blade and slot 1 the upper blade, each only when enabled in
            // config, and the slot number is cast directly to Hand. Any other slot, or a disabled
            // blade, fails.
            if (_moveTask.SourceModule == ModuleName.Robot || _moveTask.DestinationModule == ModuleName.Robot)
            {
                if (_moveTask.SourceModule == ModuleName.Robot)
                {
                    if (_moveTask.SourceSlot == 0 && SC.GetValue<bool>("EFEM.EfemRobot.LowerBladeEnable"))
                    {
                        _moveTask.RobotHand = (Hand)_moveTask.SourceSlot;
                    }
                    else if (_moveTask.SourceSlot == 1 && SC.GetValue<bool>("EFEM.EfemRobot.UpperBladeEnable"))
                    {
                        _moveTask.RobotHand = (Hand)_moveTask.SourceSlot;

                    }
                    else
                    {
                        EV.PostWarningLog("System", "手臂已被禁用");
                        return Result.FAIL;
                    }
                }
                else if (_moveTask.DestinationModule == ModuleName.Robot)
                {
                    if (_moveTask.DestinationSlot == 0 && SC.GetValue<bool>("EFEM.EfemRobot.LowerBladeEnable"))
                    {
                        _moveTask.RobotHand = (Hand)_moveTask.DestinationSlot;
                    }
                    else if (_moveTask.DestinationSlot == 1 && SC.GetValue<bool>("EFEM.EfemRobot.UpperBladeEnable"))
                    {
                        _moveTask.RobotHand = (Hand)_moveTask.DestinationSlot;
                    }
                    else
                    {
                        EV.PostWarningLog("System", "手臂已被禁用");
                        return Result.FAIL;
                    }
                }
            }
            else
            {
                //左手臂优先
                if (SC.GetValue<bool>("EFEM.EfemRobot.LowerBladeEnable") && !Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.Robot, 0))
                {
                    _moveTask.RobotHand = Hand.LLFinger;
                }
                else if (SC.GetValue<bool>("EFEM.EfemRobot.UpperBladeEnable") && !Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.Robot, 1))
                {
                    // The upper blade is used only when the lower one is disabled or already
                    // loaded. If both are unusable the move fails, including when both are enabled
                    // but both hold wafers.
                    _moveTask.RobotHand = Hand.ULFinger;
                }
                else
                {
                    EV.PostWarningLog("System", "手臂已被禁用");
                    return Result.FAIL;
                }
            }

            return Result.RUN;
        }

        /// <summary>
        /// Routine entry point. The arguments are ignored because the move comes from the
        /// constructor.
        /// </summary>
        public Result Start(params object[] objs)
        {
            return Start();
        }

        /// <summary>
        /// Each call issues at most one robot command. The completion test runs first, so a call
        /// made after the wafer has arrived only releases modules and never picks or places again.
        /// </summary>
        public Result Monitor()
        {
            // An error on the source, the destination or the robot fails the whole move.
            if (_source.IsError || _destination.IsError || _efemRobot.IsError) return Result.FAIL;
            // Done means the wafer is gone from the source, is present at the destination, and the
            // robot is idle, all judged from tracking rather than from command results.
            if (!Singleton<WaferManager>.Instance.CheckHasWafer(_moveTask.SourceModule, _moveTask.SourceSlot)
                && Singleton<WaferManager>.Instance.CheckHasWafer(_moveTask.DestinationModule, _moveTask.DestinationSlot)
                && _efemRobot.IsAvailable)
            {
                // Modules put into a waiting state by WaitTransfer are released here. Both must be
                // available again before DONE or cooling.
                if (_source.IsWaitTransfer(ModuleName.Robot))
                {
                    _source.PostTransfer(ModuleName.Robot, EnumTransferType.RetrieveSubstrate, 0);
                }
                if (_destination.IsWaitTransfer(ModuleName.Robot))
                {
                    _destination.PostTransfer(ModuleName.Robot, EnumTransferType.PlaceSubstrate, 0);
                }
                if (_source.IsAvailable && _destination.IsAvailable)
                {
                    // Cooling starts only once because CoolingTime is then set to zero. For
                    // example, with CoolingTime 30 at a cooling station, this call starts cooling
                    // and returns RUN. A later call that finds both modules available returns
                    // DONE.
                    if (_moveTask.CoolingTime > 0 && ModuleHelper.IsCooling(_moveTask.DestinationModule))
                    {
                        _destination.Cooling(_moveTask.CoolingTime);
                        _moveTask.CoolingTime = 0;
                        return Result.RUN;
                    }
                    else
                        return Result.DONE;
                }
                return Result.RUN;
            }
            if (!_efemRobot.IsAvailable) return Result.RUN;
            // Pick phase. It is skipped when the robot is the source, because the wafer is already
            // on a blade.
            if (_moveTask.SourceModule != ModuleName.Robot)
            {
                if (Singleton<WaferManager>.Instance.CheckHasWafer(_moveTask.SourceModule, _moveTask.SourceSlot))
                {
                    if (!_source.IsAvailable) return Result.RUN;
                    // If the source is not positioned for this hand, PrepareTransfer is requested
                    // and a refusal fails the move. The availability check that follows waits for
                    // that preparation to finish.
                    if (!_source.IsReadyForPick(ModuleName.Robot, _moveTask.SourceSlot, _moveTask.RobotHand))
                    {
                        if (!_source.PrepareTransfer(ModuleName.Robot, EnumTransferType.RetrieveSubstrate, _moveTask.SourceSlot))
                            return Result.FAIL;
                    }
                    if (!_source.IsAvailable) return Result.RUN;
                    // The pick is issued only while the chosen blade is empty, so a repeated call
                    // after a pick does not pick again. The hand value doubles as the robot slot
                    // index.
                    if (!Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.Robot, (int)_moveTask.RobotHand))
                    {
                        if (!_efemRobot.Pick(_moveTask.SourceModule, _moveTask.SourceSlot, _moveTask.RobotHand))
                        {
                            return Result.FAIL;
                        }
                        // The source stays in a waiting state until a later call releases it with
                        // PostTransfer.
                        _source.WaitTransfer(ModuleName.Robot, EnumTransferType.RetrieveSubstrate, 0);
                    }
                    if (!_efemRobot.IsAvailable) return Result.RUN;
                }
                else
                {
                    if (!_efemRobot.IsAvailable) return Result.RUN;
                    // The wafer has already left the source. Once the robot is idle, the source is
                    // released if it is still waiting, and control falls through to the place
                    // phase.
                    if (_source.IsWaitTransfer(ModuleName.Robot))
                    {
                        _source.PostTransfer(ModuleName.Robot, EnumTransferType.RetrieveSubstrate, 0);
                    }
                }
            }

            // Place phase. It is skipped when the robot is the destination.
            if (_moveTask.DestinationModule != ModuleName.Robot)
            {
                if (!_destination.IsAvailable) return Result.RUN;
                if (!Singleton<WaferManager>.Instance.CheckHasWafer(_moveTask.DestinationModule, _moveTask.DestinationSlot))
                {
                    if (!_destination.IsReadyForPlace(ModuleName.Robot, _moveTask.DestinationSlot, _moveTask.RobotHand))
                    {
                        if (!_destination.PrepareTransfer(ModuleName.Robot, EnumTransferType.PlaceSubstrate, _moveTask.DestinationSlot))
                            return Result.FAIL;
                    }
                    if (!_destination.IsAvailable) return Result.RUN;
                    // The place is issued only while the chosen blade holds the wafer, so it runs
                    // once, after the pick is reflected in tracking.
                    if (Singleton<WaferManager>.Instance.CheckHasWafer(ModuleName.Robot, (int)_moveTask.RobotHand))
                    {
                        if (!_efemRobot.Place(_moveTask.DestinationModule, _moveTask.DestinationSlot, _moveTask.RobotHand))
                            return Result.FAIL;
                        _destination.WaitTransfer(ModuleName.Robot, EnumTransferType.PlaceSubstrate, 0);
                    }
                    if (!_efemRobot.IsAvailable) return Result.RUN;
                }
                else
                {
                    // The destination already holds the wafer, so it is released if still waiting.
                    if (!_efemRobot.IsAvailable) return Result.RUN;
                    if (_destination.IsWaitTransfer(ModuleName.Robot))
                    {
                        _destination.PostTransfer(ModuleName.Robot, EnumTransferType.PlaceSubstrate, 0);
                    }
                }
            }
            // Always RUN here. DONE comes only from the completion branch at the top of a later
            // call.
            return Result.RUN;
        }

        public void Abort()
        {
            Clear();
        }

        /// <summary>
        /// Can run before Start because source and destination are null-checked. The robot is reset
        /// every time.
        /// </summary>
        public void Clear()
        {
            _efemRobot.ResetTask();
            _source?.ResetTask();
            _destination?.ResetTask();
        }
    }
}
