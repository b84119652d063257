/*
 * Schedules an aligner or cooling station in the EFEM. IsAvailable polls CheckTaskDone, so the
 * timed tasks only advance while the scheduler keeps asking; online and error states come from the
 * EFEM entity. Align or Cooling records the task and starts its timers. CheckTaskDone logs the
 * task and clears it to None once its conditions hold. A pick needs a wafer in the slot, and a
 * place needs the slot empty.
 */
using System;
using System.Diagnostics;

using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Event;
using Torrozo.Core.Util;
using Torrozo.Core.Common.DeviceData;
using MECF.Framework.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.Common.SubstrateTrackings;

using Torrozo.Sorter.Common;

using VirgoRT.Scheduler;

namespace VirgoRT.Modules.Schedulers
{
    public class SchedulerAligner : SchedulerModule
    {
        public override bool IsAvailable
        {
            get { return CheckTaskDone(); }
        }

        public override bool IsOnline
        {
            get { return _efemEntity.IsOnline; }
        }

        public override bool IsError
        {
            get { return _efemEntity.IsError; }
        }

        #region 腔体


        private bool _isCooling = false;

        #endregion

        EfemEntity _efemEntity = null;

        private DeviceTimer _timerCooling = new DeviceTimer();
        /// <summary>
        /// Task times are in seconds, including _coolingDelayTime read from
        /// EFEM.DelayTimeBeforeLiftDown; the timers take milliseconds.
        /// </summary>
        private float _paramCoolingTime = 0;
        private int _coolingDelayTime = 0;

        /// <summary>
        /// Measures the wait before lift-down for Cooling and a 1 s settle for Align.
        /// </summary>
        private Stopwatch _timerDelay = new Stopwatch();

        private DeviceTimer _timerAligning = new DeviceTimer();
        private float _paramAligningTime = 0;

        public SchedulerAligner(ModuleName chamber)
            : base(chamber.ToString())
        {
            _efemEntity = Singleton<RouteManager>.Instance.EFEM;
            _isCooling = chamber == ModuleName.Cooling1 || chamber == ModuleName.Cooling2;
        }

        #region Transfer

        public override bool IsReadyForPick(ModuleName robot, int slot,Hand blade)
        {
            return Singleton<WaferManager>.Instance.CheckHasWafer(ModuleHelper.Converter(_module), slot);
        }

        public override bool IsReadyForPlace(ModuleName robot, int slot,Hand blade)
        {
            return Singleton<WaferManager>.Instance.CheckNoWafer(ModuleHelper.Converter(_module), slot);
        }

        #endregion

        #region 腔体task

        public override bool Cooling(int time)
        {
            _task = TaskType.Cooling;

            LogTaskStart(_task, string.Format("Cooling {0} seconds", time));

            // Only the delay stopwatch is armed here; CheckTaskDone sends the lift-down and starts
            // the cooling timer later.
            _coolingDelayTime = SC.GetValue<int>("EFEM.DelayTimeBeforeLiftDown");
            _paramCoolingTime = time;
            _timerDelay.Restart();
            return true;
        }

        public bool Monitor()
        {
            return true;
        }

        public bool Align(float time)
        {
            _task = TaskType.Align;
            LogTaskStart(_task, "Aligning");

            _paramAligningTime = time;
            // The pins go down at once; PostTransfer restarts the align timer when a wafer is
            // placed.
            _timerAligning.Start((_paramAligningTime * 1000));
            _timerDelay.Restart();
            Singleton<RouteManager>.Instance.EFEM.EfemDevice.SetPinDown(Module);
            return true;
        }

        public override bool PostTransfer(ModuleName robot, EnumTransferType type, int slot)
        {
            StopWaitTransfer(robot);
            // Only a place into this station restarts the align wait, using the time from the last
            // Align call, or 0 if there was none.
            if (type == EnumTransferType.PlaceFromRobot)
            {
                _task = TaskType.Align;
                LogTaskStart(_task, string.Format("Waiting {0} seconds", _paramAligningTime));
                _timerAligning.Start(_paramAligningTime * 1000);
            }

            return true;
        }

        public override bool PostTransfer(ModuleName robot)
        {
            StopWaitTransfer(robot);

            return true;
        }

        public bool CheckTaskDone()
        {
            bool bDone = false;

            switch (_task)
            {
                case TaskType.None:
                    bDone = true;
                    break;

                case TaskType.Align:
                    // Align needs at least 1000 ms since Align was called; the stopwatch stops
                    // here, so this same call can already report done.
                    if (_timerDelay.IsRunning && _timerDelay.ElapsedMilliseconds > 1000)
                    {
                        _timerDelay.Stop();
                    }
                    bDone = !_timerDelay.IsRunning && _timerAligning.IsTimeout() && _efemEntity.IsIdle && !_efemEntity.EfemDevice.IsBufferPinUp[Module];
                    break;
                case TaskType.Cooling:
                    // On the poll after the delay passes, lift-down is sent and the cooling timer
                    // starts at time*1000+2000 ms, so 30 s gives 32000 ms. That poll returns
                    // false, so completion shows on a later poll once the timer is out and the
                    // EFEM is idle.
                    if (_timerDelay.IsRunning && _timerDelay.ElapsedMilliseconds > _coolingDelayTime * 1000)
                    {
                        _timerDelay.Stop();
                        Singleton<RouteManager>.Instance.EFEM.SetLiftDown(Module);
                        _timerCooling.Start(_paramCoolingTime * 1000 + 2000);
                    }
                    else
                        bDone = !_timerDelay.IsRunning && _timerCooling.IsTimeout() && _efemEntity.IsIdle;
                    break;

            }

            // Logged once, since _task returns to None and the None case reports done without
            // logging.
            if (bDone && _task != TaskType.None)
            {
                LogTaskDone(_task);
                _task = TaskType.None;
            }

            return bDone;
        }
        #endregion
    }
}
