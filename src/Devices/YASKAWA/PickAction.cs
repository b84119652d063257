/*
 * Picks wafers from a source position with the chosen arm. Execute sends a MOV with the source
 * position, the arm and the wafer size, then marks the EFEM busy. OnPostWork moves the wafer
 * records in WaferManager from source to destination, sets the EFEM idle and marks the move
 * complete.
 */
using System.Collections.Generic;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using VirgoCommon;
using VirgoRT.Device.YASKAWA;
using VirgoRT.Devices.EFEM;

namespace VirgoRT.Devices.YASKAWA
{
    internal class PickAction : EfemAction
    {
        private MoveParam MoveParam { get; }

        public PickAction(EfemBase efem, MoveParam mp) : base(efem, ModuleName.EFEM)
        {
            Type = EfemOperation.Fetch;
            this.MoveParam = mp;
        }

        public override void Execute()
        {
            _efem.MsgHandler.Send(new EfemMessage()
            {
                Operation = this.Type,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>() {
                    MoveParam.SrcPos.ToHWString(),
                    Constant.ArmString[MoveParam.Arm],
                    MoveParam.WaferSize.ToString()}
            });

            Status = ActionStatus.SendCmd;
            _efem.Status = DeviceState.Busy;
        }

        public override void OnPostWork(string data)
        {
            // With both arms, two wafers move. Which slot pairs are used depends on whether the
            // destination is the robot.
            if (MoveParam.Arm == Hand.Both)
            {
                // When picking into the robot, source slots s and s+1 go to robot slots 0 and 1.
                // For example, SrcSlot 4 gives 4 to 0 and 5 to 1.
                if (MoveParam.DestModule == ModuleName.Robot)
                {
                    WaferManager.Instance.WaferMoved(MoveParam.SrcModule, MoveParam.SrcSlot, MoveParam.DestModule, 0);
                    WaferManager.Instance.WaferMoved(MoveParam.SrcModule, MoveParam.SrcSlot + 1, MoveParam.DestModule, 1);
                }
                else
                {
                    // Otherwise source slots 0 and 1 go to DestSlot and DestSlot+1, and SrcSlot is
                    // ignored. For example, DestSlot 2 gives 0 to 2 and 1 to 3.
                    WaferManager.Instance.WaferMoved(MoveParam.SrcModule, 0, MoveParam.DestModule, MoveParam.DestSlot);
                    WaferManager.Instance.WaferMoved(MoveParam.SrcModule, 1, MoveParam.DestModule, MoveParam.DestSlot + 1);
                }
            }
            else
                WaferManager.Instance.WaferMoved(MoveParam.SrcModule, MoveParam.SrcSlot, MoveParam.DestModule, MoveParam.DestSlot);
            // Wafer records are updated before the EFEM goes Idle.
            _efem.Status = DeviceState.Idle;
            (_efem as Efem).MoveInfo.Action = MECF.Framework.Common.CommonData.RobotAction.Complete;
        }
    }
}
