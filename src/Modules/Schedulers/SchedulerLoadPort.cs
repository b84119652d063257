/*
 * Schedules a load port for the EFEM robot, backed by the port module taken from the EFEM entity
 * list. Pick and place readiness combine the port's prepare-transfer check with wafer presence in
 * the port slot, and picks also need empty robot blades. Availability needs the port ready and any
 * PrepareTransfer task finished. The other methods pass job notes, placement and readiness checks
 * to the port, and CheckOrSetThickness matches or sets the pod thickness against a sequence.
 */
using System;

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

using VirgoRT.Modules.LPs;
using VirgoRT.Scheduler;

namespace VirgoRT.Modules.Schedulers
{
    public class SchedulerLoadPort : SchedulerModule
    {
        public override bool IsAvailable
        {
            get { return _entity.IsReady && CheckTaskDone(); }
        }

        public override bool IsOnline
        {
            // Always reports online, while IsError comes from the port module.
            get { return true; }
        }

        public override bool IsError
        {
            get { return _entity.IsError; }
        }

        private LoadPortModule _entity = null;

        public SchedulerLoadPort(ModuleName module)
            : base(module.ToString())
        {
            _module = module.ToString();

            // Indexes LPEntity by the module's numeric enum value minus one, so the port enums
            // must line up with that list in order.
            _entity = Singleton<RouteManager>.Instance.EFEM.LPEntity[(int)module-1];
        }

        public bool Load()
        {
            return true;
        }

        public bool Unload()
        {
            return true;
        }

        public bool Monitor()
        {
            return true;
        }

        /// <summary>
        /// 判断LP中的指定Slot是否已经准备好被传走
        /// </summary>
        /// <param name="robot"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        public override bool IsReadyForPick(ModuleName robot, int slot,Hand blade)
        {
            // Hand.AB picks two wafers at once, so slot and slot + 1 must both hold wafers and
            // both robot blades must be empty.
            if(blade == Hand.AB)
                return
                    _entity.IsPrepareTransferReady(Module, EnumTransferType.ToRobot, slot) &&
                    Singleton<WaferManager>.Instance.CheckHasWafer(ModuleHelper.Converter(_module), slot) &&
                    Singleton<WaferManager>.Instance.CheckHasWafer(ModuleHelper.Converter(_module), slot + 1) &&
                    Singleton<WaferManager>.Instance.CheckNoWafer(robot, 0) &&
                    Singleton<WaferManager>.Instance.CheckNoWafer(robot, 1);
            else
                return 
                    _entity.IsPrepareTransferReady(Module, EnumTransferType.ToRobot, slot) &&
                    Singleton<WaferManager>.Instance.CheckHasWafer(ModuleHelper.Converter(_module), slot) &&
                    Singleton<WaferManager>.Instance.CheckNoWafer(robot, (int)blade);
        }

        /// <summary>
        /// 判断LP中的指定Slot是否已经准备好
        /// </summary>
        /// <param name="robot"></param>
        /// <param name="slot"></param>
        /// <returns></returns>
        public override bool IsReadyForPlace(ModuleName robot, int slot,Hand blade)
        {
            // Placement does not check the robot or blade; it needs the port prepared for
            // FromRobot at this slot and the slot empty.
            return 
                _entity.IsPrepareTransferReady(Module, EnumTransferType.FromRobot, slot)&&
                Singleton<WaferManager>.Instance.CheckNoWafer(ModuleHelper.Converter(_module), slot);
        }

        /// <summary>
        /// 检查任务状态
        /// </summary>
        public bool CheckTaskDone()
        {
            bool bDone = false;

            switch (_task)
            {
                case TaskType.None:
                    bDone = true;
                    break;
                case TaskType.PrepareTransfer:
                    // Done when the port is ready for a ToRobot transfer at slot 0; any other task
                    // type leaves bDone false, so IsAvailable stays false until _task changes.
                    bDone = _entity.IsPrepareTransferReady(ModuleName.Robot, EnumTransferType.ToRobot, 0);
                    break;
            }

            // Logs completion once and clears the task.
            if (bDone && _task != TaskType.None)
            {
                LogTaskDone(_task);
                _task = TaskType.None;
            }

            return bDone;
        }

        internal bool CheckReadyRunJob()
        {
            return _entity.CheckReadyRunNewJob(Module);
        }

        internal bool CheckReadyTransfer()
        {
            return _entity.CheckReadyTransfer(Module);
        }

        internal bool CheckPlaced()
        {
            return _entity.LPDevice.HasCassette;
        }

        public void NoteJobStart()
        {
            _entity.LPDevice.NoteJobStart();
        }

        public void NoteJobComplete()
        {
            _entity.LPDevice.NoteJobComplete();
        }

        public bool CheckOrSetThickness(string thickness, out string reason)
        {
            // An unset pod thickness is set from the argument, but only for "Thick" or "Thin"; any
            // other value leaves it unset.
            if (string.IsNullOrEmpty(_entity.LPDevice.ThicknessType))
            {
                if (thickness == "Thick")
                    _entity.LPDevice.SetThick();
                if (thickness == "Thin")
                    _entity.LPDevice.SetThin();
            }

            // Passes only if ThicknessType reads back equal to the argument, so pod "Thick" with
            // sequence "Thin" fails with a reason naming both; reason is empty on success.
            if (_entity.LPDevice.ThicknessType != thickness)
            {
                reason = "Thickness not match, Sequence Set=" + thickness + ", Pod Set=" + _entity.LPDevice.ThicknessType;
                return false;
            }
            
            reason = "";
            return true;
        }
    }
}
