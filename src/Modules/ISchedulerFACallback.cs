/*
 * Defines the notifications a scheduler sends to factory automation about control and process
 * jobs. Each lifecycle call carries the ControlJobInfo and ProcessJobInfo pair. A failed creation
 * passes plain strings instead: module, lot, job and sequence IDs.
 */
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.Routine;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.IOCore;
using MECF.Framework.Common.Jobs;
using MECF.Framework.Common.Schedulers;
using MECF.Framework.RT.EquipmentLibrary.EquipmentData;
using MECF.Framework.RT.EquipmentLibrary.EquipmentDevices;
using MECF.Framework.RT.EquipmentLibrary.EquipmentModules.Schedulers.FaCell;
using VirgoRT.HostWrapper;

namespace VirgoRT.Modules
{
    public interface ISchedulerFACallback
    {
        void JobCreated(ControlJobInfo cj, ProcessJobInfo pj);
        void JobCreateFailed(string module, string lotID, string jobID, string sequenceID);

        void JobStarted(ControlJobInfo cj, ProcessJobInfo pj);
        void JobStopped(ControlJobInfo cj, ProcessJobInfo pj);
        void JobPaused(ControlJobInfo cj, ProcessJobInfo pj);
        void JobResumed(ControlJobInfo cj, ProcessJobInfo pj);
        void JobAborted(ControlJobInfo cj, ProcessJobInfo pj);
        void JobFinished(ControlJobInfo cj, ProcessJobInfo pj);
        void JobFailed(ControlJobInfo cj, ProcessJobInfo pj);
        /// <summary>
        /// Wafer start and end add the module name and slot number, so each wafer is reported on
        /// its own.
        /// </summary>
        void JobWaferStart(ControlJobInfo cj, ProcessJobInfo pj, string module, int slotID);
        void JobWaferEnd(ControlJobInfo cj, ProcessJobInfo pj, string module, int slotID);
    }
}
