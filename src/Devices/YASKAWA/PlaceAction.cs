/*
 * Places wafers at a destination position with the chosen arm. Execute sends a MOV with the
 * destination position, the arm and the wafer size, then marks the EFEM busy. OnPostWork updates
 * WaferManager, sets the EFEM idle and marks the move complete.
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
    internal class PlaceAction : EfemAction
    {
        private MoveParam MoveParam { get; }

        public PlaceAction(EfemBase device, MoveParam mp) : base(device, ModuleName.EFEM)
        {
            Type = EfemOperation.Place;
            MoveParam = mp;
        }

        public override void Execute()
        {
            _efem.MsgHandler.Send(new EfemMessage()
            {
                Operation = this.Type,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>() {
                    MoveParam.DestPos.ToHWString(),
                    Constant.ArmString[MoveParam.Arm],
                    MoveParam.WaferSize.ToString()}
            });

            Status = ActionStatus.SendCmd;
            // The EFEM stays Busy until OnPostWork sets it back to Idle.
            _efem.Status = DeviceState.Busy;
        }

        public override void OnPostWork(string data)
        {
            // A two-arm place moves robot slots 0 and 1 to two adjacent destination slots.
            if (MoveParam.Arm == Hand.Both)
            {
                // SrcSlot is ignored in this branch. With DestSlot 7, slot 0 goes to 7 and slot 1
                // goes to 8. A single-arm place uses SrcSlot and DestSlot as given.
                WaferManager.Instance.WaferMoved(MoveParam.SrcModule, 0, MoveParam.DestModule, MoveParam.DestSlot);
                WaferManager.Instance.WaferMoved(MoveParam.SrcModule, 1, MoveParam.DestModule, MoveParam.DestSlot + 1);
            }
            else
                WaferManager.Instance.WaferMoved(MoveParam.SrcModule, MoveParam.SrcSlot, MoveParam.DestModule, MoveParam.DestSlot);
            // Tracking is updated first, so WaferManager already shows the wafers at the
            // destination when the EFEM becomes Idle.
            _efem.Status = DeviceState.Idle;
            (_efem as Efem).MoveInfo.Action = MECF.Framework.Common.CommonData.RobotAction.Complete;
        }
    }
}
