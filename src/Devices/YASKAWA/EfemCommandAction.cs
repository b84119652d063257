/*
 * Defines EFEM actions. The base action sends a MOV message naming its module and sets the EFEM to
 * Run; on completion it sets it back to Idle. The home variant sends HOME instead. On completion
 * it calls OnHomed on both load ports, records the robot as homed to System, and resets the signal
 * tower if one is registered.
 */
using System;
using System.Collections.Generic;
using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using VirgoCommon;
using VirgoRT.Device.YASKAWA;
using VirgoRT.Devices.EFEM;
using MECF.Framework.Common.CommonData;
using MECF.Framework.Common.Equipment;
using Torrozo.Sorter.Common;

namespace VirgoRT.Devices.YASKAWA
{
    class EfemAction : EfemActionBase
    {
        /// <summary>
        /// mod is not stored here; subclasses set Module themselves.
        /// </summary>
        public EfemAction(EfemBase device, ModuleName mod) : base(device)
        { }

        public override void Execute()
        {
            _efem.MsgHandler.Send(new EfemMessage
            {
                Operation = Type,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>
                {
                    Constant.ModuleString[this.Module]
                },
            });

            base.Execute();
            _efem.Status = DeviceState.Run;
            EV.PostInfoLog(Module.ToString(), string.Format("Cmd {0} {1} Start", ID, Type));
        }

        public override void OnPostWork(string data = null)
        {
            _efem.Status = DeviceState.Idle;
            EV.PostInfoLog(Module.ToString(), string.Format("Cmd {0} {1} End", ID, Type));
        }
    }
    class HomeAllAction : EfemAction
    {
        public HomeAllAction(EfemBase efem, ModuleName mod) : base(efem, mod)
        {
            Type = EfemOperation.HOME;
            this.Module = mod;
        }

        public override void OnPostWork(string data = null)
        {
            _efem[ModuleName.LoadPort1].OnHomed();
            _efem[ModuleName.LoadPort2].OnHomed();
            ((_efem as Efem).MoveInfo).Action = RobotAction.Home;
            ((_efem as Efem).MoveInfo).BladeTarget = "System";
            base.OnPostWork(data);

            // The tower is optional; if the device is not found, the reset is skipped.
            var signalTower = DEVICE.GetDevice<VirgoSignalTower>("System.SignalTower");
            if (signalTower != null)
            {
                signalTower.ResetData();
            }
        }
    }
}
