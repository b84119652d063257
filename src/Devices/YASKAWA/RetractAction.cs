/*
 * Sends one MOV command whose parameters are, in order, the module's hardware string, the position
 * and the arm's text from Constant.ArmString. It then marks the action as sent and the EFEM as
 * busy. The EFEM stays busy until OnPostWork runs, which returns it to idle and marks the robot
 * move complete, so Execute has to come first.
 */
using System.Collections.Generic;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Equipment;
using VirgoCommon;
using VirgoRT.Device.YASKAWA;
using VirgoRT.Devices.EFEM;

namespace VirgoRT.Devices.YASKAWA
{
    /// <summary>
    /// Draws an extended arm back out of a module from the named position; the counterpart of
    /// ExtendAction. No wafer record changes.
    /// </summary>
    internal class RetractAction : EfemAction
    {
        private ExtendParam ExtParam { get; }

        public RetractAction(EfemBase efem, ExtendParam ep) : base(efem, ModuleName.EFEM)
        {
            // Type is also sent as the message's Operation in Execute.
            Type = EfemOperation.Retract;
            ExtParam = ep;
        }

        public override void Execute()
        {
            _efem.MsgHandler.Send(new EfemMessage()
            {
                Operation = this.Type,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>() {
                    ExtParam.Module.ToHWString(),
                    ExtParam.Pos.ToString(),
                    Constant.ArmString[ExtParam.Arm] }
            });

            Status = ActionStatus.SendCmd;
            _efem.Status = DeviceState.Busy;
        }

        public override void OnPostWork(string data)
        {
            // The data argument is not read.
            _efem.Status = DeviceState.Idle;
            (_efem as Efem).MoveInfo.Action = MECF.Framework.Common.CommonData.RobotAction.Complete;
        }
    }
}
