/*
 * Sends a GET TRACK query and reconciles the six-character presence reply with WaferManager. The
 * characters map in order to the robot upper layer, robot lower layer, Aligner1, Aligner2,
 * Cooling1 and Cooling2. A '1' creates a Normal wafer record where none exists. Any other
 * character changes no record and only warns where a record exists. Records are never deleted
 * here.
 */
using System.Collections.Generic;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using VirgoCommon;
using VirgoRT.Device.YASKAWA;
using VirgoRT.Devices.EFEM;

namespace VirgoRT.Devices.YASKAWA
{
    /// <summary>
    /// 查询EFEM内部的Wafer存在状态,如有Wafer拿出,需要同步更新WaferManager
    /// wafer present response message is string with 6 char, "1" means wafer is in that position.
    /// </summary>
    internal class TrackAction : EfemAction
    {
        public TrackAction(EfemBase efem, ModuleName mod) : base(efem, mod)
        {
            Type = EfemOperation.Track;
            Module = mod;
        }

        public override void Execute()
        {
            _efem.MsgHandler.Send(new EfemMessage()
            {
                Operation = this.Type,
                Head = EfemMessage.MsgHead.GET,
                Parameters = new List<string>() { "TRACK" }
            });
            // The EFEM status is left unchanged, so this query does not mark the EFEM Busy.
            Status = ActionStatus.SendCmd;
            EV.PostInfoLog(Module.ToString(), "Query wafer present information");
        }

        public override void OnPostWork(string data)
        {
            // Completed is set before the reply is checked, so a malformed reply still ends the
            // action.
            Status = ActionStatus.Completed;
            
            // A reply of any other length, such as "10101", is logged and ignored, and no record
            // changes.
            if (data.Length != 6)
            {
                LOG.Write("EFEM Track wafer present return invalid value, " + data + ", should be 6 characters");
                return;
            }

            // Example: reply "100000" with an empty upper layer creates one wafer there. For the
            // other five positions, it only warns where records exist.
            if (data[0] == '1')
            {
                // A record is created only when none is present, so repeating the query with the
                // same reply adds nothing.
                if (WaferManager.Instance.CheckNoWafer(ModuleName.Robot, FEMWaferPos.UpLayer))
                {
                    WaferManager.Instance.CreateWafer(ModuleName.Robot, FEMWaferPos.UpLayer, Torrozo.Core.Common.WaferStatus.Normal);
                }
            }
            else
            {
                // 这个位置和机械手冲突，需要特殊处理
                if (WaferManager.Instance.CheckHasWafer(ModuleName.Robot, FEMWaferPos.UpLayer))
                {
                    EV.PostWarningLog(Module.ToString(), $" {ModuleName.Robot} upper arm has wafer information, while EFEM return empty, manually delete if really no wafer");
                }
            }

            // Any character other than '1', not only '0', takes the empty branch.
            if (data[1] == '1')
            {
                if (WaferManager.Instance.CheckNoWafer(ModuleName.Robot, FEMWaferPos.LowerLayer))
                {
                    WaferManager.Instance.CreateWafer(ModuleName.Robot, FEMWaferPos.LowerLayer, Torrozo.Core.Common.WaferStatus.Normal);
                }
            }
            else
            {
                // 这个位置和机械手冲突，需要特殊处理
                if (WaferManager.Instance.CheckHasWafer(ModuleName.Robot, FEMWaferPos.LowerLayer))
                {
                    EV.PostWarningLog(Module.ToString(), $" {ModuleName.Robot} lower arm has wafer information, while EFEM return empty, manually delete if really no wafer");
                }
            }

            // The remaining characters apply the same rule to the single Center position of each
            // station.
            if (data[2] == '1')
            {
                if (WaferManager.Instance.CheckNoWafer(ModuleName.Aligner1, SingleWaferPos.Center))
                {
                    WaferManager.Instance.CreateWafer(ModuleName.Aligner1, SingleWaferPos.Center, Torrozo.Core.Common.WaferStatus.Normal);
                }
            }
            else
            {
                if (WaferManager.Instance.CheckHasWafer(ModuleName.Aligner1, SingleWaferPos.Center))
                {
                    EV.PostWarningLog(Module.ToString(), $" {ModuleName.Aligner1} has wafer information, while EFEM return empty, manually delete if really no wafer");
                }
            }

            if (data[3] == '1')
            {
                if (WaferManager.Instance.CheckNoWafer(ModuleName.Aligner2, SingleWaferPos.Center))
                {
                    WaferManager.Instance.CreateWafer(ModuleName.Aligner2, SingleWaferPos.Center, Torrozo.Core.Common.WaferStatus.Normal);
                }
            }
            else
            {
                if (WaferManager.Instance.CheckHasWafer(ModuleName.Aligner2, SingleWaferPos.Center))
                {
                    EV.PostWarningLog(Module.ToString(), $" {ModuleName.Aligner2} has wafer information, while EFEM return empty, manually delete if really no wafer");
                }
            }

            if (data[4] == '1')
            {
                if (WaferManager.Instance.CheckNoWafer(ModuleName.Cooling1, SingleWaferPos.Center))
                {
                    WaferManager.Instance.CreateWafer(ModuleName.Cooling1, SingleWaferPos.Center, Torrozo.Core.Common.WaferStatus.Normal);
                }
            }
            else
            {
                if (WaferManager.Instance.CheckHasWafer(ModuleName.Cooling1 , SingleWaferPos.Center))
                {
                    EV.PostWarningLog(Module.ToString(), $" {ModuleName.Cooling1} has wafer information, while EFEM return empty, manually delete if really no wafer");
                }
            }

            // Index 5 can be read because the length check above guarantees exactly six
            // characters.
            if (data[5] == '1')
            {
                if (WaferManager.Instance.CheckNoWafer(ModuleName.Cooling2, SingleWaferPos.Center))
                {
                    WaferManager.Instance.CreateWafer(ModuleName.Cooling2, SingleWaferPos.Center, Torrozo.Core.Common.WaferStatus.Normal);
                }
            }
            else
            {
                if (WaferManager.Instance.CheckHasWafer(ModuleName.Cooling2, SingleWaferPos.Center))
                {
                    EV.PostWarningLog(Module.ToString(), $" {ModuleName.Cooling2} has wafer information, while EFEM return empty, manually delete if really no wafer");
                }
            }
        }

    }
}
