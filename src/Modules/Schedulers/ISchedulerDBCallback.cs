/*
 * Declares the callbacks a scheduler uses to record lots: one when a control job's lot is created,
 * one when it finishes.
 */
using Torrozo.Core.RT.Routine;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.IOCore;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.RT.EquipmentLibrary.EquipmentData;
using MECF.Framework.RT.EquipmentLibrary.EquipmentDevices;
using MECF.Framework.RT.EquipmentLibrary.EquipmentModules.Schedulers.FaCell;
using Torrozo.Core.RT.Log;
using MECF.Framework.Common.DataCore;
using MECF.Framework.Common.Jobs;
using MECF.Framework.RT.EquipmentLibrary.EquipmentModules.Schedulers.DataCellNew;
using MECF.Framework.RT.EquipmentLibrary.EquipmentModules;
using MECF.Framework.RT.EquipmentLibrary.EquipmentModules.Schedulers.DataCellNew2;

namespace VirgoRT.Modules.Schedulers
{
    public interface ISchedulerDBCallback
    {
        /// <summary>
        /// Both methods receive only the ControlJobInfo, with no process job, unlike the FA job
        /// callbacks.
        /// </summary>
        void LotCreated(ControlJobInfo cj);

        void LotFinished(ControlJobInfo cj);
    }
}
