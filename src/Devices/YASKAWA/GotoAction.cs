/*
 * Moves the robot to a destination position without a wafer transfer. Execute sends a MOV with the
 * destination and the arm, then marks the EFEM busy. OnPostWork sets the EFEM idle, records the
 * move as complete and stores the destination module's name as the blade target.
 */
using System.Collections.Generic;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Equipment;
using VirgoCommon;
using VirgoRT.Device.YASKAWA;
using VirgoRT.Devices.EFEM;

namespace VirgoRT.Devices.YASKAWA
{
    internal class GotoAction : EfemAction
    {
        private MoveParam MoveParam { get; }

        public GotoAction(EfemBase device, MoveParam mp) : base(device, ModuleName.EFEM)
        {
            Type = EfemOperation.Goto;
            MoveParam = mp;
        }

        public override void Execute()
        {
            _efem.MsgHandler.Send(new EfemMessage()
            {
                Operation = this.Type,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>() { MoveParam.DestPos.ToHWString(), Constant.ArmString[MoveParam.Arm] }
            });

            Status = ActionStatus.SendCmd;
            _efem.Status = DeviceState.Busy;
        }

        public override void OnPostWork(string data)
        {
            _efem.Status = DeviceState.Idle;
            (_efem as Efem).MoveInfo.Action = MECF.Framework.Common.CommonData.RobotAction.Complete;
            (_efem as Efem).MoveInfo.BladeTarget = MoveParam.DestPos.Module.ToString();
        }
    }
}
