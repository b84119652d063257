/*
 * Sends a robot extend move to a position and, on completion, sets the EFEM idle and records the
 * move as complete. When a process module is passed, Execute first checks its slit door. If the
 * door is not open, it raises an alarm, posts an Error message to the EFEM entity and sends
 * nothing. The MOV parameters are the module, the extend position, the arm and the ws value, in
 * that order.
 */
using System.Collections.Generic;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Equipment;
using VirgoCommon;
using VirgoRT.Device.YASKAWA;
using VirgoRT.Devices.EFEM;

namespace VirgoRT.Devices.YASKAWA
{
    internal class ExtendAction : EfemAction
    {
        /// <summary>
        /// When this is null, no slit-door check is made before the extend.
        /// </summary>
        private JetPM _pm;
        private ExtendParam ExtParam { get; }
        public ExtendPos TargetPosition => ExtParam.Pos;

        public ExtendAction(EfemBase efem, JetPM pm, ExtendParam ep) : base(efem, ModuleName.EFEM)
        {
            Type = EfemOperation.Extend;
            ExtParam = ep;
            ExtParam.Arm = ep.Arm;
            _pm = pm;
        }

        public override void Execute()
        {
            if(_pm != null && !_pm.CheckSlitDoorOpen())
            {
                EV.PostAlarmLog("EFEM", $"{_pm.Module} slit door should be opened");
                // Returning here skips both the SendCmd status and the Busy state, so the action
                // and the EFEM stay as they were before Execute.
                Singleton<VirgoRT.Modules.RouteManager>.Instance.EFEM.PostMsg(VirgoRT.Modules.EfemEntity.MSG.Error);
                return;
            }
            _efem.MsgHandler.Send(new EfemMessage()
            {
                Operation = this.Type,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>() {
                    ExtParam.Module.ToHWString(),
                    ExtParam.Pos.ToString(),
                    Constant.ArmString[ExtParam.Arm],
                    ExtParam.ws.ToString() }
            });

            Status = ActionStatus.SendCmd;
            // The EFEM stays Busy from here until OnPostWork sets it back to Idle.
            _efem.Status = DeviceState.Busy;
        }

        public override void OnPostWork(string data)
        {
            _efem.Status = DeviceState.Idle;
            // No case touches WaferManager. The switch only chooses the log text, and every
            // position other than PB and G4 goes to the default branch.
            switch (TargetPosition)
            {
                case ExtendPos.PB:
                    LOG.Write($"robot extend PB put: arm {ExtParam.Arm}, module {ExtParam.Module}");
                    break;
                case ExtendPos.G4:
                    LOG.Write($"robot extend G4 get: arm {ExtParam.Arm}, module {ExtParam.Module}");
                    break;
                default:
                    LOG.Write($"MNPT:{TargetPosition} 不需要更新 WaferManager 信息");
                    break;
            }
            (_efem as Efem).MoveInfo.Action = MECF.Framework.Common.CommonData.RobotAction.Complete;
        }
    }
}
