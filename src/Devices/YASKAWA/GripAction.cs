/*
 * Turns the grip of one robot blade on or off with a SET message. Once the action completes, the
 * new state is stored on the EFEM as "ON" or "OFF". The same flag builds both the sent parameter
 * and the stored text, so the two agree.
 */
using System.Collections.Generic;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Equipment;
using VirgoCommon;
using VirgoRT.Devices.EFEM;

namespace VirgoRT.Devices.YASKAWA
{
    internal class GripAction : EfemAction
    {
        private Torrozo.Sorter.Common.Hand _blade;
        private bool _isGrip;

        public GripAction(EfemBase efem, Torrozo.Sorter.Common.Hand blade, bool isGrip) : base(efem, ModuleName.EFEM)
        {
            Type = EfemOperation.Grip;
            _blade = blade;
            _isGrip = isGrip;
        }

        public override void Execute()
        {
            _efem.MsgHandler.Send(new Device.YASKAWA.EfemMessage()
            {
                Operation = this.Type,
                Head = Device.YASKAWA.EfemMessage.MsgHead.SET,
                Parameters = new List<string>() { Device.YASKAWA.Constant.ArmString[_blade], _isGrip ? "ON" : "OFF" }
            });

            Status = ActionStatus.SendCmd;
            // The EFEM stays Busy until OnPostWork sets it back to Idle.
            _efem.Status = DeviceState.Busy;
        }

        public override void OnPostWork(string data)
        {
            _efem.Status = DeviceState.Idle;
            // Only Blade1 and Blade2 update a stored state. Any other Hand value, such as Both,
            // leaves both stored states as they were.
            if (_blade == Torrozo.Sorter.Common.Hand.Blade1) _efem.GripStateBlade1 = _isGrip ? "ON" : "OFF";
            if (_blade == Torrozo.Sorter.Common.Hand.Blade2) _efem.GripStateBlade2 = _isGrip ? "ON" : "OFF";
        }
    }
}
