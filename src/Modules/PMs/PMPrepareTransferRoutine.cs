/*
 * Prepares a PM chamber for a wafer handoff as a routine that is polled until it finishes. Init
 * records the transfer direction, target temperature and wafer size. Start resets step state and
 * reads the timeout, tolerance and chiller offset settings. Monitor is then called again and again
 * until it returns DONE or FAIL. Each pass walks the steps in order: vent if needed, a temperature
 * check before a place, then lift-pin and guide-pin setup. A step still in progress throws
 * RoutineBreakException, so that pass ends with RUN. Init must run before Start, because Start's
 * notice and Monitor's branching read the fields Init sets.
 */
using System;
using Torrozo.Core.Common;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.Recipe;
using Torrozo.Core.RT.Routine;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.Utility;
using VirgoCommon;
using VirgoRT.Devices;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;

namespace VirgoRT.Modules.PMs
{
    class PMPrepareTransferRoutine : PMRoutineBase, IRoutine
    {
        /// <summary>
        /// Step ids passed to the base helpers. Each name's numeric value is the id its step is
        /// tracked by, so reordering the names changes those ids.
        /// </summary>
        private enum RoutineStep
        {
            LiftUpDown,
            Vent,
            VentDelay,
            SetGuidePin,
            CheckTemp,
            SetSlitDoor,
            SlitDoorDelay,
            PrepareTransferPlace,
            PrepareTransferPick,
            kEnd
        }

        private EnumTransferType _TransferType;
        /// <summary>
        /// Seconds. Helpers multiply it by 1000 for ExecuteAndWait, so a setting of 30 becomes
        /// 30000.
        /// </summary>
        private int _timeout;
        private readonly VentRoutine _ventRoutine;
        private WaferSize _ws;
        private float _temp;
        private double _tolerance;
        /// <summary>
        /// Added to the target in the coolant check when the chiller is enabled; reloaded on every
        /// Start.
        /// </summary>
        private double _OffsetTemp = 0;

        public PMPrepareTransferRoutine(JetPM chamber, VentRoutine ventRoutine)
            : base(chamber)
        {
            Name = "PrepareTransfer";
            _ventRoutine = ventRoutine;
        }

        public Result Init(EnumTransferType type, float temp, WaferSize size)
        {
            _TransferType = type;
            _ws = size;
            _temp = temp;
            // Only Place and Pick give the routine a new Name; any other type keeps the previous
            // one.
            if (type == EnumTransferType.Place)
            {
                Name = string.Format("Prepare Place {0}", _ws);
            }
            else if (type == EnumTransferType.Pick)
            {
                size = WaferManager.Instance.GetWafer(_chamber.Module, 0).Size;
                Name = string.Format("Prepare Pick {0}", _ws);
            }
            return Result.DONE;
        }

        /// <summary>
        /// The wafer size comes from the wafer being moved. For a place, that is the one on the
        /// robot (blade 0 if it holds one, else blade 1). For a pick, it is the one in slot 0 of this chamber.
        /// </summary>
        public Result Init(EnumTransferType type, float temp)
        {
            WaferSize size = WaferSize.UNKNOWN;
            if (type == EnumTransferType.Place)
            {
                // A place takes the size from blade 0 when it holds a wafer, otherwise from blade
                // 1.
                size = WaferManager.Instance.GetWafer(ModuleName.Robot, WaferManager.Instance.CheckHasWafer(ModuleName.Robot, 0) ? 0 : 1).Size;
            }
            else if (type == EnumTransferType.Pick)
            {
                size = WaferManager.Instance.GetWafer(_chamber.Module, 0).Size;
            }
            // Pick reads slot 0 of this chamber; any other type passes WaferSize.UNKNOWN on.
            return Init(type, temp, size);
        }

        public Result Start(params object[] objs)
        {
            // Clears the step progress left by an earlier run before this run's settings are
            // loaded.
            Reset();

            // load params
            _timeout = SC.GetValue<int>(string.Format("{0}.PrepareTransferTimeout", Module));
            _tolerance = SC.GetValue<double>("System.MaxTemperatureToleranceToTarget");
            _OffsetTemp = SC.GetValue<double>(string.Format("{0}.Chiller.ChillerTemperatureOffset", Module));

            Notify(string.Format("开始, 准备 {0}{1} 寸片, ", (_TransferType == EnumTransferType.Place ? "放" : _TransferType == EnumTransferType.Pick ? "取" : "动作未知"), _ws));

            // In ATM mode a chamber that is not at atmosphere only raises a warning; the routine
            // still starts.
            if (SC.GetValue<bool>("System.IsATMMode") && !_chamber.CheckAtm())
            {
                EV.PostWarningLog(ModuleName.System.ToString(), "Running in ATMmode," + _chamber.DeviceID + " not in ATM now!");
            }

            return Result.RUN;
        }

        public Result Monitor()
        {
            try
            {
                // Venting runs only outside ATM mode and only while the slit door is closed. In
                // ATM mode this step is skipped.
                if (!SC.GetValue<bool>("System.IsATMMode") && _chamber.IsSlitDoorClosed)
                {
                    ExecuteRoutine((int)RoutineStep.Vent, _ventRoutine);
                }

                if ( _TransferType==EnumTransferType.Place )
                {
                    // The temperature check runs only outside ATM mode and only when the target is
                    // above 10. A target of 25 is checked; a target of 10 skips straight to pin
                    // setup.
                    if (!SC.GetValue<bool>("System.IsATMMode") && _temp>10)
                    {
                        if (SC.GetValue<bool>(Module + ".Chiller.EnableChiller"))
                        {
                            // With the chiller enabled, the coolant temperature is checked against
                            // the target plus _OffsetTemp. Otherwise the substrate temperature is
                            // checked against the target alone. Both use the same tolerance and
                            // timeout.
                            CheckCoolantTemp((int)RoutineStep.CheckTemp, _temp, _OffsetTemp, _timeout, _tolerance);
                        }
                        else
                        {
                            CheckSubstrateTemp((int)RoutineStep.CheckTemp, _temp, _timeout, _tolerance);
                        }
                    }
                    // A place always drives the lift pins down (isUp false) and asks for the guide
                    // pins for this wafer size.
                    PMPreparePlace((int)RoutineStep.PrepareTransferPlace, false, _ws, true, _timeout);
                }
                else if ( _TransferType==EnumTransferType.Pick )
                {
                    // Inside this branch the isUp expression is always true, so a pick drives the
                    // lift pins up.
                    PMPreparePick((int)RoutineStep.PrepareTransferPick, (_TransferType == EnumTransferType.Pick), _ws, true, _timeout);
                }

                // Reached only after every earlier step in this pass returned without throwing.
                End(((int)RoutineStep.kEnd));
            }
            catch (RoutineBreakException)
            {
                // A step still running; the caller polls Monitor again and the completed steps do
                // not restart.
                return Result.RUN;
            }
            catch (RoutineFaildException)
            {
                Notify("出错");
                return Result.FAIL;
            }
            catch (Exception ex)
            {
                // Any other exception stops the routine with its message and fails it.
                Stop(ex.Message);
                return Result.FAIL;
            }

            Notify("结束");
            return Result.DONE;
        }

        public override void Abort()
        {
        }

        public void PMPreparePlace(int id, bool isUp, WaferSize ws, bool isOpen, int timeout)
        {
            // The first delegate issues the commands once. The second is polled until both the
            // lift pins and the guide pins report ready, or the timeout passes.
            var result = ExecuteAndWait(id, () =>
            {
                Notify(string.Format("设置 liftPin {0}, 设置 {1} Pin 升, 设置 SlitDoor {2}",
                    (isUp ? "升" : "降"), ws, (isOpen ? "开" : "关")));

                string msg;
                // If the lift-pin command is refused, the routine stops with the device message
                // and the action returns false.
                if (!_chamber.SetLiftPin((isUp ? MovementPosition.UP : MovementPosition.DOWN), out msg))
                {
                    Stop(msg);
                    return false;
                }

                _chamber.PrepareGuidePinForPlace(ws);

                return true;
            },
                () =>
                {
                    bool liftPinIsReady = isUp ? _chamber.CheckLiftUp() : _chamber.CheckLiftDown();
                    bool guidePinIsReady = _chamber.CheckGuidePinIsReadyForTransfer(ws);
                    return (liftPinIsReady && guidePinIsReady);
                }, timeout * 1000);

            // Item1 true means the step did not finish successfully in this call, and every
            // outcome then throws. False falls through so Monitor moves on to the next step.
            if (result.Item1)
            {
                if (result.Item2 == Result.FAIL)
                {
                    throw new RoutineFaildException();
                }
                else if (result.Item2 == Result.TIMEOUT)
                {
                    Stop(string.Format("无法 放片准备 in {0} seconds", timeout));
                    throw new RoutineFaildException();
                }
                else
                {
                    // Any result other than FAIL or TIMEOUT means the step is still waiting.
                    throw new RoutineBreakException();
                }
            }
        }

        public void PMPreparePick(int id, bool isUp, WaferSize ws, bool isOpen, int timeout)
        {
            var result = ExecuteAndWait(id, () =>
            {
                Notify("设置 LiftPin " + (isUp ? "升" : "降") + ", 设置 SlitDoor " + (isOpen ? "开" : "关"));

                string msg;
                if (!_chamber.SetLiftPin((isUp ? MovementPosition.UP : MovementPosition.DOWN), out msg))
                {
                    Stop(msg);
                    return false;
                }

                // A pick prepares the guide pins with the same call a place uses, keyed by wafer
                // size.
                _chamber.PrepareGuidePinForPlace(ws);

                return true;
            },
                () =>
                {
                    bool liftPinIsReady = isUp ? _chamber.CheckLiftUp() : _chamber.CheckLiftDown();
                    bool guidePinIsReady = _chamber.CheckGuidePinIsReadyForTransfer(ws);
                    return (liftPinIsReady && guidePinIsReady);
                }, timeout * 1000);

            if (result.Item1)
            {
                if (result.Item2 == Result.FAIL)
                {
                    throw new RoutineFaildException();
                }
                else if (result.Item2 == Result.TIMEOUT)
                {
                    Stop(string.Format("无法 取片准备 in {0} seconds", timeout));
                    throw new RoutineFaildException();
                }
                else
                {
                    throw new RoutineBreakException();
                }
            }
        }

        /// <summary>
        /// Moves only the guide pins for the given size and waits for them to report ready. A
        /// failure, timeout or in-progress result is turned into the same exceptions as the other
        /// helpers.
        /// </summary>
        public void SetGuidePinUp(int id, WaferSize ws, int timeout)
        {
            var result = ExecuteAndWait(id, () =>
            {
                Notify("set Guide pin " + _chamber.Name + " 升");
                _chamber.PrepareGuidePinForPlace(ws);                
                return true;
            },
                () =>
                {
                    return (_chamber.CheckGuidePinIsReadyForTransfer(ws) );
                }, timeout * 1000);

            if (result.Item1)
            {
                if (result.Item2 == Result.FAIL)
                {
                    throw new RoutineFaildException();
                }
                else if (result.Item2 == Result.TIMEOUT)
                {
                    Stop(string.Format("can not complete in {0} seconds", timeout));
                    throw new RoutineFaildException();
                }
                else
                {
                    throw new RoutineBreakException();
                }
            }
        }
    }
}
