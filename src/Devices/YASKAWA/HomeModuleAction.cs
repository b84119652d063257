/*
 * Collects the per-module actions for home, load, unload, carrier-ID and tag read and write, dock,
 * undock, clamp, unclamp and thickness setting. Each constructor sets the operation type and the
 * target module. Classes that override Execute build a SET or GET message led by the module's
 * hardware string; the others leave sending to EfemAction. On success, OnPostWork calls the
 * matching callback on the port found through _efem[Module]. Each OnError override calls the
 * port's failure callback before base.OnError.
 */
using System.Collections.Generic;
using Torrozo.Core.RT.Event;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using VirgoCommon;
using VirgoRT.Device.YASKAWA;
using VirgoRT.Devices.EFEM;

namespace VirgoRT.Devices.YASKAWA
{
    internal class HomeModuleAction : EfemAction
    {
        public HomeModuleAction(EfemBase efem, ModuleName mod) : base(efem, mod)
        {
            Type = EfemOperation.HOME;
            Module = mod;
            // Homing a load port is a background action. Homing any other module, such as the
            // EFEM, is not.
            IsBackground = ModuleHelper.IsLoadPort(mod);
        }

        public override void OnPostWork(string data = null)
        {
            // Only load ports get OnHomed. For any other module, only the EFEM state and its move
            // info change.
            if (ModuleHelper.IsLoadPort(Module))
            {
                _efem[Module].OnHomed();
            }

            (_efem as Efem).MoveInfo.Action = MECF.Framework.Common.CommonData.RobotAction.Complete;
            (_efem as Efem).MoveInfo.BladeTarget = nameof(ModuleName.System);

            // The EFEM goes Idle, and its move info reads Complete with target System, whichever
            // module was homed.
            _efem.Status = DeviceState.Idle;
            EV.PostInfoLog(Module.ToString(), $"Cmd {ID} {Type} End");
        }
    }

    internal class LoadModuleAction : EfemAction
    {
        public LoadModuleAction(EfemBase efem, ModuleName mod) : base(efem, mod)
        {
            Type = EfemOperation.Load;
            Module = mod;
            IsBackground = true;
        }

        public override void OnPostWork(string data = null)
        {
            // Unlike Unload, this does not set the EFEM to Idle; only the port is told.
            _efem[Module].OnLoaded();
            EV.PostInfoLog(Module.ToString(), $"Cmd {ID} {Type} End");
        }

        public override void OnError(string data = null)
        {
            // The port's failure callback gets the raw error data before the base error handling
            // runs.
            _efem[Module].OnLoadFailed(data);
            base.OnError(data);
        }
    }

    internal class UnloadModuleAction : EfemAction
    {
        public UnloadModuleAction(EfemBase efem, ModuleName mod) : base(efem, mod)
        {
            Type = EfemOperation.Unload;
            Module = mod;
            IsBackground = true;
        }

        public override void OnPostWork(string data = null)
        {
            _efem.Status = DeviceState.Idle;
            // The EFEM is set Idle before the port hears of the unload.
            _efem[Module].OnUnloaded();
            EV.PostInfoLog(Module.ToString(), $"Cmd {ID} {Type} End");
        }

        public override void OnError(string data = null)
        {
            _efem[Module].OnUnloadFailed(data);
            base.OnError(data);
        }
    }

    internal class ReadCarrierIdModuleAction : EfemAction
    {
        public ReadCarrierIdModuleAction(EfemBase efem, ModuleName mod) : base(efem, mod)
        {
            Type = EfemOperation.Read;
            Module = mod;
            IsBackground = true;
        }

        public override void Execute()
        {
            // The GET carries only the port's hardware name. The carrier ID comes back as the
            // reply data handed to OnPostWork.
            _efem.MsgHandler.Send(new EfemMessage()
            {
                Operation = this.Type,
                Head = EfemMessage.MsgHead.GET,
                Parameters = new List<string>() { Constant.ModuleString[Module] }
            });

            Status = ActionStatus.SendCmd;
            _efem.Status = DeviceState.Busy;
            EV.PostInfoLog(Module.ToString(), $"Cmd {ID} {Type} Start");
        }

        public override void OnPostWork(string data = null)
        {
            _efem.Status = DeviceState.Idle;
            // data is the raw reply text and is passed on without parsing.
            _efem[Module].OnCarrierIDRead(data);
            EV.PostInfoLog(Module.ToString(), $"Cmd {ID} {Type} End");
        }

        public override void OnError(string data = null)
        {
            _efem[Module].OnCarrierIDReadFailed(data);
            base.OnError(data);
        }
    }

    internal class WriteCarrierIdModuleAction : EfemAction
    {
        /// <summary>
        /// The ID to write. It is sent as the second parameter, and it is what the port is told
        /// about on both success and failure.
        /// </summary>
        private string _id;

        public WriteCarrierIdModuleAction(EfemBase efem, ModuleName mod, string id) : base(efem, mod)
        {
            Type = EfemOperation.Read;
            Module = mod;
            IsBackground = true;
            _id = id;
        }

        public override void Execute()
        {
            _efem.MsgHandler.Send(new EfemMessage()
            {
                Operation = this.Type,
                Head = EfemMessage.MsgHead.SET,
                Parameters = new List<string>() { Constant.ModuleString[Module],  _id}
            });

            Status = ActionStatus.SendCmd;
            _efem.Status = DeviceState.Busy;
            EV.PostInfoLog(Module.ToString(), $"Cmd {ID} {Type} Start");
        }

        public override void OnPostWork(string data = null)
        {
            _efem.Status = DeviceState.Idle;
            // The port is given the ID it asked to write, not the reply data.
            _efem[Module].OnCarrierIDWrite(_id);
            EV.PostInfoLog(Module.ToString(), $"Cmd {ID} {Type} End");
        }

        public override void OnError(string data = null)
        {
            // The port's failure callback receives _id rather than the error data. The error data
            // still goes to base.OnError.
            _efem[Module].OnCarrierIDWriteFailed(_id);
            base.OnError(data);
        }
    }

    internal class ReadTagDataModuleAction : EfemAction
    {
        public ReadTagDataModuleAction(EfemBase efem, ModuleName mod) : base(efem, mod)
        {
            Type = EfemOperation.Read;
            Module = mod;
            IsBackground = true;
        }

        public override void Execute()
        {
            // Like the carrier-ID read, this sends only the hardware name, and the tag data
            // returns as the reply.
            _efem.MsgHandler.Send(new EfemMessage()
            {
                Operation = this.Type,
                Head = EfemMessage.MsgHead.GET,
                Parameters = new List<string>() { Constant.ModuleString[Module] }
            });

            Status = ActionStatus.SendCmd;
            _efem.Status = DeviceState.Busy;
            EV.PostInfoLog(Module.ToString(), $"Cmd {ID} {Type} Start");
        }

        public override void OnPostWork(string data = null)
        {
            _efem.Status = DeviceState.Idle;
            // The tag data is the raw reply text, passed on without parsing.
            _efem[Module].OnTagDataRead(data);
            EV.PostInfoLog(Module.ToString(), $"Cmd {ID} {Type} End");
        }

        public override void OnError(string data = null)
        {
            _efem[Module].OnTagDataReadFailed(data);
            base.OnError(data);
        }
    }

    internal class WriteTagDataModuleAction : EfemAction
    {
        private string _tag;

        public WriteTagDataModuleAction(EfemBase efem, ModuleName mod, string tag) : base(efem, mod)
        {
            Type = EfemOperation.Read;
            Module = mod;
            IsBackground = true;
            _tag = tag;
        }

        public override void Execute()
        {
            _efem.MsgHandler.Send(new EfemMessage()
            {
                Operation = this.Type,
                Head = EfemMessage.MsgHead.SET,
                Parameters = new List<string>() { Constant.ModuleString[Module], _tag }
            });

            Status = ActionStatus.SendCmd;
            _efem.Status = DeviceState.Busy;
            EV.PostInfoLog(Module.ToString(), $"Cmd {ID} {Type} Start");
        }

        public override void OnPostWork(string data = null)
        {
            _efem.Status = DeviceState.Idle;
            // The port is given the tag that was sent, not the reply. On failure it is given the
            // same _tag.
            _efem[Module].OnTagDataWrite(_tag);
            EV.PostInfoLog(Module.ToString(), $"Cmd {ID} {Type} End");
        }

        public override void OnError(string data = null)
        {
            _efem[Module].OnTagDataWriteFailed(_tag);
            base.OnError(data);
        }
    }

    /// <summary>
    /// Docks a load port in the background. The base class sends the request; the port is told
    /// when the dock completes or fails.
    /// </summary>
    internal class DockModuleAction : EfemAction
    {
        public DockModuleAction(EfemBase efem, ModuleName mod) : base(efem, mod)
        {
            Type = EfemOperation.Dock;
            Module = mod;
            IsBackground = true;
        }

        public override void OnPostWork(string data = null)
        {
            _efem[Module].OnDocked();
            // The port learns it is docked before the base completion handling runs.
            base.OnPostWork(data);
        }

        public override void OnError(string data = null)
        {
            _efem[Module].OnDockFailed(data);
            base.OnError(data);
        }
    }

    /// <summary>
    /// No hook is overridden, so sending, completion and errors all follow EfemAction. This class
    /// gives the port no undock callback of its own.
    /// </summary>
    internal class UndockModuleAction : EfemAction
    {
        public UndockModuleAction(EfemBase efem, ModuleName mod) : base(efem, mod)
        {
            Type = EfemOperation.Undock;
            Module = mod;
            IsBackground = true;
        }
    }

    internal class ClampModuleAction : EfemAction
    {
        /// <summary>
        /// Private and used only on completion, so the base Execute cannot send it. It is handed
        /// back to the port through OnClamped.
        /// </summary>
        private bool _isUnloadClamp;
        public ClampModuleAction(EfemBase efem, ModuleName mod, bool isUnloadClamp) : base(efem, mod)
        {
            Type = EfemOperation.Clamp;
            Module = mod;
            IsBackground = true;
            _isUnloadClamp = isUnloadClamp;
        }

        public override void OnPostWork(string data = null)
        {
            _efem.Status = DeviceState.Idle;
            _efem[Module].OnClamped(_isUnloadClamp);
            EV.PostInfoLog(Module.ToString(), $"Cmd {ID} {Type} End");
        }

        public override void OnError(string data = null)
        {
            _efem[Module].OnClampFailed(data);
            base.OnError(data);
        }
    }

    internal class UnclampModuleAction : EfemAction
    {
        public UnclampModuleAction(EfemBase efem, ModuleName mod) : base(efem, mod)
        {
            Type = EfemOperation.UnClamp;
            Module = mod;
            IsBackground = true;
        }

        public override void OnPostWork(string data = null)
        {
            _efem.Status = DeviceState.Idle;
            _efem[Module].OnUnclamped();
            EV.PostInfoLog(Module.ToString(), $"Cmd {ID} {Type} End");
        }

        public override void OnError(string data = null)
        {
            _efem[Module].OnUnclampFailed(data);
            base.OnError(data);
        }
    }

    internal class SetThicknessModuleAction : EfemAction
    {
        private string _thick;
        public SetThicknessModuleAction(EfemBase efem, ModuleName mod, string thickness) : base(efem, mod)
        {
            Type = EfemOperation.SetThickness;
            Module = mod;
            IsBackground = true;
            _thick = thickness;
        }

        public override void Execute()
        {
            _efem.MsgHandler.Send(new EfemMessage()
            {
                Operation = this.Type,
                Head = EfemMessage.MsgHead.SET,
                Parameters = new List<string>()
                {
                    Constant.ModuleString[Module],
                    _thick.ToUpper()
                }
            });

            // The EFEM is not marked Busy here, and OnPostWork is not overridden, so completion
            // follows EfemAction.
            Status = ActionStatus.SendCmd;
            EV.PostInfoLog(Module.ToString(), $"Cmd {ID} {Type} Start");
        }
    }
}
