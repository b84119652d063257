/*
 * Writes lot records as a control job moves through its lifecycle. Creation starts a lot entry for
 * the carrier at cj.Module and links every lot wafer to it. An update stamps each wafer with the
 * lot name and its sequence. Completion closes the lot with completed and aborted counts.
 */
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.SCCore;
using MECF.Framework.Common;
using MECF.Framework.Common.DBCore;
using MECF.Framework.Common.SubstrateTrackings;
using Torrozo.Core.Common;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.CommonData;
using MECF.Framework.Common.Jobs;
using System;

namespace VirgoRT.Modules.Schedulers
{
    internal class SchedulerDBCallback : ISchedulerDBCallback
    {
        public void LotCreated(ControlJobInfo cj)
        {
            ModuleName module = ModuleHelper.Converter(cj.Module);
            Guid innerId = Singleton<CarrierManager>.Instance.GetCarrier(cj.Module).InnerId;

            LotDataRecorder.StartLot(cj.LotInnerId.ToString(), innerId.ToString(), "", cj.LotName, cj.Module,
                                              cj.Module, cj.LotWafers.Count);
            foreach (var wafer in cj.LotWafers)
            {
                LotDataRecorder.InsertLotWafer(cj.LotInnerId.ToString(), wafer.InnerId.ToString());
            }
        }

        public void LotUpdate(ControlJobInfo cj)
        {
            foreach (var wafer in cj.LotWafers)
            {
                WaferDataRecorder.SetWaferLotId(wafer.InnerId.ToString(), cj.LotName, wafer.SequenceName);
            }
        }

        public void LotFinished(ControlJobInfo cj)
        {
            int nAbort = 0, nComplete = 0;
            // Wafers still InProcess count in neither total, so states Completed, InProcess and
            // any other state give 1 complete and 1 abort.
            foreach (var wafer in cj.LotWafers)
            {
                if (wafer.ProcessState == EnumWaferProcessStatus.Completed)
                    nComplete++;
                else if (wafer.ProcessState != EnumWaferProcessStatus.InProcess)
                    nAbort++;
            }
            LotDataRecorder.EndLot(cj.LotInnerId.ToString(), nComplete, nAbort);
        }

    }
}
