/*
 * Sends the EFEM CLEAR request as a SET message, either for the whole EFEM or for one load port,
 * then marks the action as sent and posts an info log. Both actions run in the background. Neither
 * overrides the completion or error hooks, so reply handling stays with EfemAction.
 */
using System.Collections.Generic;
using Torrozo.Core.RT.Event;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.CommonData;
using VirgoCommon;
using VirgoRT.Devices.EFEM;
using VirgoRT.Device.YASKAWA;

namespace VirgoRT.Devices.YASKAWA
{
    internal class ClearErrorAction : EfemAction
    {
        public ClearErrorAction(EfemBase efem) : base(efem, ModuleName.EFEM)
        {
            Type = EfemOperation.CLEAR;
            IsBackground = true;
        }

        public override void Execute()
        {
            _efem.MsgHandler.Send(new EfemMessage()
            {
                Operation = this.Type,
                Head = EfemMessage.MsgHead.SET,
                Parameters = new List<string>() { "CLEAR" }
            });

            // The status moves to SendCmd only after Send returns. If Send throws, the status is
            // left unchanged.
            Status = ActionStatus.SendCmd;
            EV.PostInfoLog(Module.ToString(), "清除 EFEM 所有错误");
        }
    }

    internal class LoadPortClearErrorAction : EfemAction
    {
        /// <summary>
        /// mod picks the port. It also becomes Module, so the log is posted under the port's name.
        /// </summary>
        public LoadPortClearErrorAction(EfemBase efem, ModuleName mod) : base(efem, mod)
        {
            Type = EfemOperation.CLEAR;
            Module = mod;
            IsBackground = true;
        }

        public override void Execute()
        {
            _efem.MsgHandler.Send(new EfemMessage()
            {
                Operation = this.Type,
                Head = EfemMessage.MsgHead.SET,
                Parameters = new List<string>() { "CLEAR" ,Constant.ModuleString[Module]}
            });

            Status = ActionStatus.SendCmd;
            EV.PostInfoLog(Module.ToString(), "清除 LoadPort 所有错误");
        }
    }
}
