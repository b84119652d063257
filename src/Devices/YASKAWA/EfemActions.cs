/*
 * Defines the EFEM actions for lift, align, LED and abort. Each constructor fixes the operation
 * type and target module, and Execute builds an EfemMessage and sends it through the device's
 * MsgHandler. Lift and LED mark the device Running when sent and Idle in OnPostWork. Lift also
 * keeps the per-module IsBufferPinUp flag in step with the command.
 */
using System;
using System.Collections.Generic;

using VirgoRT.Device.YASKAWA;
using VirgoCommon;
using Torrozo.Core.RT.Event;
using Torrozo.Core.Common;
using MECF.Framework.Common.Equipment;
using VirgoRT.Devices.EFEM;

namespace VirgoRT.Devices.YASKAWA
{
    class LiftAction : EfemAction
    {
        /// <summary>
        /// Requested direction, used both for the UP/DOWN parameter and as the flag value written
        /// in OnPostWork.
        /// </summary>
        private bool _isUp;
        /// <summary>
        /// Sets the buffer pin flag to the opposite of the request, so the flag only shows the new
        /// position once OnPostWork runs; lifting up leaves it false until then.
        /// </summary>
        public LiftAction(EfemBase device, ModuleName mod, bool isUp)
            : base(device, mod)
        {
            Type = EfemOperation.EFEM_LIFT;
            this.Module = mod;
            _isUp = isUp;
            IsBackground = true;
            (device as Efem).IsBufferPinUp[mod] = !isUp;
        }

        public override void Execute()
        {
            // Parameters are the module's entry in Constant.ModuleString followed by "UP" or
            // "DOWN".
            _efem.MsgHandler.Send(new EfemMessage()
            {
                Operation = Type,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>()
                { 
                    Constant.ModuleString[Module],
                    _isUp ? "UP" : "DOWN"
                }
            });

            Status = ActionStatus.SendCmd;

            // Stays Running until OnPostWork sets Idle.
            _efem.Status = Torrozo.Sorter.Common.DeviceState.Running;
            EV.PostInfoLog(Module.ToString(), string.Format("Cmd {0} {1} Start", ID, Type));
        }

        public override void OnPostWork(string data)
        {
            // Records the completed position, so a lift with isUp true leaves
            // IsBufferPinUp[Module] true.
            _efem.Status = Torrozo.Sorter.Common.DeviceState.Idle;
            (_efem as Efem).IsBufferPinUp[Module] = _isUp;
        }
    }
    /// <summary>
    /// 对准动作
    /// </summary>
    class AlignAction : EfemAction
    {
        //晶圆尺寸
        private WaferSize _ws { get; set; }

        public AlignAction(EfemBase device, ModuleName mod, Torrozo.Core.Common.WaferSize size)
            : base(device, mod)
        {
            Type = EfemOperation.EFEM_ALIGN;
            Module = mod;
            _ws = size;
        }
        public override void Execute()
        {
            // Parameters are the module's hardware name and the wafer size's enum name.
            _efem.MsgHandler.Send(new EfemMessage()
            {
                Operation = Type,
                Head = EfemMessage.MsgHead.MOV,
                Parameters = new List<string>()
                {
                    Module.ToHWString(),
                    _ws.ToString()
                }
            });
            Status = ActionStatus.SendCmd;
        }

        /// <summary>
        /// Align never sets the device Running, so it has no state to restore here.
        /// </summary>
        public override void OnPostWork(string data)
        {

        }
    }

    class LedAction : EfemAction
    {
        LightType Light { get; }
        LightStatus LtStatus { get; }
        /// <summary>
        /// The light command is always addressed to ModuleName.System.
        /// </summary>
        public LedAction(EfemBase device, LightType lt, LightStatus st)
            : base(device, ModuleName.System)
        {
            Type = EfemOperation.EFEM_LED;
            Light = lt;
            LtStatus = st;
            IsBackground = true;
        }

        public override void Execute()
        {
            // SET parameters are the fixed "STOWER" token, then the light and status enum names.
            _efem.MsgHandler.Send(new EfemMessage()
            {
                Operation = Type,
                Head = EfemMessage.MsgHead.SET,
                Parameters = new List<string>()
                {
                    "STOWER",
                    Light.ToString(),
                    LtStatus.ToString()
                }
            });
            // OnPostWork sets the unit back to Idle after a light command.
            _efem.Status = Torrozo.Sorter.Common.DeviceState.Running;

            Status = ActionStatus.SendCmd;
        }

        public override void OnPostWork(string data)
        {
            _efem.Status = Torrozo.Sorter.Common.DeviceState.Idle;
        }
    }
    /// <summary>
    /// 中止动作
    /// </summary>
    class AbortAction : EfemAction
    {
        public AbortAction(EfemBase efem)
            : base(efem, ModuleName.System)
        {
            Type = EfemOperation.EFEM_ABORT;
        }

        public override void Execute()
        {
            // Sends a bare MOV head with no parameters and does not change Status.
            _efem.MsgHandler.Send(new EfemMessage()
            {
                Operation = Type,
                Head = EfemMessage.MsgHead.MOV
            });
        }
    }
}
