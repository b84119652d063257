/*
 * Turns scheduler job and wafer callbacks into named events, with one event name for each load
 * port and each kind of callback. Each callback converts the control job's module to a ModuleName
 * and picks that port's event name from the matching dictionary. It then fills a string dictionary
 * of arguments such as LotID, JobID and PortID and passes both to EV.Notify. The constructor
 * registers all twenty-two names with EV.Subscribe. Only LoadPort1 and LoadPort2 are mapped, so a
 * job on any other module makes the lookup throw before anything is notified.
 */
using System;
using System.Collections.Generic;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;
using MECF.Framework.Common.CommonData.Ports;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.Jobs;
using MECF.Framework.Common.SubstrateTrackings;
using MECF.Framework.Common.ToolLayout;
using MECF.Framework.Common.Communication.Sprit300mm;
using MECF.Framework.RT.EquipmentLibrary.LLModule;
using Torrozo.Core.Common;
using Torrozo.Core.Common.DeviceData;
using MECF.Framework.Common.CommonData;
using VirgoCommon;
using Torrozo.Core.RT.Device;



namespace VirgoRT.Modules
{
    public class SchedulerFACallback : ISchedulerFACallback
    {
        // event name define
        private const string Port1JobStarted = "Port1JobStarted";
        /// <summary>
        /// Each constant's value equals its own name, and that one string serves as both the
        /// subscribed event name and the name later passed to EV.Notify.
        /// </summary>
        private const string Port1JobStopped = "Port1JobStopped";
        private const string Port1JobPaused = "Port1JobPaused";
        private const string Port1JobResumed = "Port1JobResumed";
        private const string Port1JobAborted = "Port1JobAborted";
        private const string Port1JobFinished = "Port1JobFinished";
        private const string Port1JobFailed = "Port1JobFailed";
        private const string Port1SequenceSelected = "Port1SequenceSelected";
        private const string Port1SequenceSelectFailed = "Port1SequenceSelectFailed";
        private const string Port1JobWaferStart = "Port1JobWaferStart";
        private const string Port1JobWaferEnd = "Port1JobWaferEnd";

        /// <summary>
        /// The Port2 names mirror the Port1 set one for one, so both ports raise the same eleven
        /// kinds of event.
        /// </summary>
        private const string Port2JobStarted = "Port2JobStarted";
        private const string Port2JobStopped = "Port2JobStopped";
        private const string Port2JobPaused = "Port2JobPaused";
        private const string Port2JobResumed = "Port2JobResumed";
        private const string Port2JobAborted = "Port2JobAborted";
        private const string Port2JobFinished = "Port2JobFinished";
        private const string Port2JobFailed = "Port2JobFailed";
        private const string Port2SequenceSelected = "Port2SequenceSelected";
        private const string Port2SequenceSelectFailed = "Port2SequenceSelectFailed";
        private const string Port2JobWaferStart = "Port2JobWaferStart";
        private const string Port2JobWaferEnd = "Port2JobWaferEnd";

        /// <summary>
        /// Each dictionary maps a load port to its event name for one callback kind. A module
        /// outside these two keys raises KeyNotFoundException, so a new port needs an entry in
        /// every dictionary, new constants and matching Subscribe calls.
        /// </summary>
        Dictionary<ModuleName, string> PortJobWaferStart = new Dictionary<ModuleName, string> { { ModuleName.LoadPort1, Port1JobWaferStart }, { ModuleName.LoadPort2, Port2JobWaferStart } };
        Dictionary<ModuleName, string> PortJobWaferEnd = new Dictionary<ModuleName, string> { { ModuleName.LoadPort1, Port1JobWaferEnd }, { ModuleName.LoadPort2, Port2JobWaferEnd } };
        Dictionary<ModuleName, string> PortJobStarted = new Dictionary<ModuleName, string> { { ModuleName.LoadPort1, Port1JobStarted }, { ModuleName.LoadPort2, Port2JobStarted } };
        Dictionary<ModuleName, string> PortJobStopped = new Dictionary<ModuleName, string> { { ModuleName.LoadPort1, Port1JobStopped }, { ModuleName.LoadPort2, Port2JobStopped } };
        Dictionary<ModuleName, string> PortJobPaused = new Dictionary<ModuleName, string> { { ModuleName.LoadPort1, Port1JobPaused }, { ModuleName.LoadPort2, Port2JobPaused } };
        Dictionary<ModuleName, string> PortJobResumed = new Dictionary<ModuleName, string> { { ModuleName.LoadPort1, Port1JobResumed }, { ModuleName.LoadPort2, Port2JobResumed } };
        Dictionary<ModuleName, string> PortJobAborted = new Dictionary<ModuleName, string> { { ModuleName.LoadPort1, Port1JobAborted }, { ModuleName.LoadPort2, Port2JobAborted } };
        Dictionary<ModuleName, string> PortJobFinished = new Dictionary<ModuleName, string> { { ModuleName.LoadPort1, Port1JobFinished }, { ModuleName.LoadPort2, Port2JobFinished } };
        Dictionary<ModuleName, string> PortJobFailed = new Dictionary<ModuleName, string> { { ModuleName.LoadPort1, Port1JobFailed }, { ModuleName.LoadPort2, Port2JobFailed } };
        Dictionary<ModuleName, string> PortSequenceSelected = new Dictionary<ModuleName, string> { { ModuleName.LoadPort1, Port1SequenceSelected }, { ModuleName.LoadPort2, Port2SequenceSelected } };
        Dictionary<ModuleName, string> PortSequenceSelectFailed = new Dictionary<ModuleName, string> { { ModuleName.LoadPort1, Port1SequenceSelectFailed }, { ModuleName.LoadPort2, Port2SequenceSelectFailed } };
        /// <summary>
        /// Gives the PortID argument as text: LoadPort1 becomes "1" and LoadPort2 becomes "2".
        /// </summary>
        Dictionary<ModuleName, string> PortId = new Dictionary<ModuleName, string> { { ModuleName.LoadPort1, "1" }, { ModuleName.LoadPort2, "2" } };
        public SchedulerFACallback()
        {
            // Every event is placed under the "Event" category and passes the same constant as
            // both the second and third EventItem arguments, so the registered name matches the
            // string used in the Notify calls below.
            EV.Subscribe(new EventItem("Event", Port1JobStarted, Port1JobStarted));
            EV.Subscribe(new EventItem("Event", Port1JobStopped, Port1JobStopped));
            EV.Subscribe(new EventItem("Event", Port1JobPaused, Port1JobPaused));
            EV.Subscribe(new EventItem("Event", Port1JobResumed, Port1JobResumed));
            EV.Subscribe(new EventItem("Event", Port1JobAborted, Port1JobAborted));
            EV.Subscribe(new EventItem("Event", Port1JobFinished, Port1JobFinished));
            EV.Subscribe(new EventItem("Event", Port1JobFailed, Port1JobFailed));
            EV.Subscribe(new EventItem("Event", Port1SequenceSelected, Port1SequenceSelected));
            EV.Subscribe(new EventItem("Event", Port1SequenceSelectFailed, Port1SequenceSelectFailed));
            EV.Subscribe(new EventItem("Event", Port1JobWaferStart, Port1JobWaferStart));
            EV.Subscribe(new EventItem("Event", Port1JobWaferEnd, Port1JobWaferEnd));

            // The Port2 registrations follow the same order and pattern as Port1, giving eleven
            // per port.
            EV.Subscribe(new EventItem("Event", Port2JobStarted, Port2JobStarted));
            EV.Subscribe(new EventItem("Event", Port2JobStopped, Port2JobStopped));
            EV.Subscribe(new EventItem("Event", Port2JobPaused, Port2JobPaused));
            EV.Subscribe(new EventItem("Event", Port2JobResumed, Port2JobResumed));
            EV.Subscribe(new EventItem("Event", Port2JobAborted, Port2JobAborted));
            EV.Subscribe(new EventItem("Event", Port2JobFinished, Port2JobFinished));
            EV.Subscribe(new EventItem("Event", Port2JobFailed, Port2JobFailed));
            EV.Subscribe(new EventItem("Event", Port2SequenceSelected, Port2SequenceSelected));
            EV.Subscribe(new EventItem("Event", Port2SequenceSelectFailed, Port2SequenceSelectFailed));
            EV.Subscribe(new EventItem("Event", Port2JobWaferStart, Port2JobWaferStart));
            EV.Subscribe(new EventItem("Event", Port2JobWaferEnd, Port2JobWaferEnd));
        }

        /// <summary>
        /// Reports a created job as the sequence-selected event for its port. Lot, job and sequence
        /// come from the process job, so pj and pj.Sequence must be non-null.
        /// </summary>
        public void JobCreated(ControlJobInfo cj, ProcessJobInfo pj)
        {
            // The port is taken from the control job's module, while the other arguments are read
            // from the process job.
            ModuleName port = ModuleHelper.Converter(cj.Module);
            string id = PortSequenceSelected[port];
            SerializableDictionary<string, string> args = new SerializableDictionary<string, string>();
            args.Add("LotID", pj.LotName);
            args.Add("JobID", pj.ControlJobName);
            args.Add("PortID", PortId[port]);
            args.Add("SequenceID", pj.Sequence.Name);
            EV.Notify(id, args);
        }

        /// <summary>
        /// Takes plain strings instead of job objects. Only module is converted, and lotID, jobID
        /// and sequenceID go into the event exactly as passed.
        /// </summary>
        public void JobCreateFailed(string module, string lotID, string jobID, string sequenceID)
        {
            ModuleName port = ModuleHelper.Converter(module);
            string id = PortSequenceSelectFailed[port];
            SerializableDictionary<string, string> args = new SerializableDictionary<string, string>();
            args.Add("LotID", lotID);
            args.Add("JobID", jobID);
            args.Add("PortID", PortId[port]);
            args.Add("SequenceID", sequenceID);
            EV.Notify(id, args);
        }

        /// <summary>
        /// Builds the same four arguments as JobCreated and differs only in the event name chosen
        /// for the port.
        /// </summary>
        public void JobStarted(ControlJobInfo cj, ProcessJobInfo pj)
        {
            ModuleName port = ModuleHelper.Converter(cj.Module);
            string id = PortJobStarted[port];
            SerializableDictionary<string, string> args = new SerializableDictionary<string, string>();
            args.Add("LotID", pj.LotName);
            args.Add("JobID", pj.ControlJobName);
            args.Add("PortID", PortId[port]);
            args.Add("SequenceID", pj.Sequence.Name);
            EV.Notify(id, args);
        }

        /// <summary>
        /// The stopped, paused, resumed and failed callbacks below repeat this shape: port from
        /// cj.Module, then LotID, JobID and SequenceID from pj.
        /// </summary>
        public void JobStopped(ControlJobInfo cj, ProcessJobInfo pj)
        {
            ModuleName port = ModuleHelper.Converter(cj.Module);
            string id = PortJobStopped[port];
            SerializableDictionary<string, string> args = new SerializableDictionary<string, string>();
            args.Add("LotID", pj.LotName);
            args.Add("JobID", pj.ControlJobName);
            args.Add("PortID", PortId[port]);
            args.Add("SequenceID", pj.Sequence.Name);
            EV.Notify(id, args);
        }

        public void JobPaused(ControlJobInfo cj, ProcessJobInfo pj)
        {
            ModuleName port = ModuleHelper.Converter(cj.Module);
            string id = PortJobPaused[port];
            SerializableDictionary<string, string> args = new SerializableDictionary<string, string>();
            args.Add("LotID", pj.LotName);
            args.Add("JobID", pj.ControlJobName);
            args.Add("PortID", PortId[port]);
            args.Add("SequenceID", pj.Sequence.Name);
            EV.Notify(id, args);
        }

        /// <summary>
        /// Resume uses the same argument keys as pause, so a host can pair the two events by JobID
        /// and PortID.
        /// </summary>
        public void JobResumed(ControlJobInfo cj, ProcessJobInfo pj)
        {
            ModuleName port = ModuleHelper.Converter(cj.Module);
            string id = PortJobResumed[port];
            SerializableDictionary<string, string> args = new SerializableDictionary<string, string>();
            args.Add("LotID", pj.LotName);
            args.Add("JobID", pj.ControlJobName);
            args.Add("PortID", PortId[port]);
            args.Add("SequenceID", pj.Sequence.Name);
            EV.Notify(id, args);
        }

        /// <summary>
        /// Unlike the other job callbacks, it reads lot and job ID from the control job and never
        /// dereferences pj. A null pj does not throw here.
        /// </summary>
        public void JobAborted(ControlJobInfo cj, ProcessJobInfo pj)
        {
            ModuleName port = ModuleHelper.Converter(cj.Module);
            string id = PortJobAborted[port];

            SerializableDictionary<string, string> args = new SerializableDictionary<string, string>();
            args.Add("LotID", cj.LotName);
            // JobID here is cj.Name, while the other job events use pj.ControlJobName.
            args.Add("JobID", cj.Name);
            args.Add("PortID", PortId[port]);
            // SequenceID is always sent as an empty string, which keeps the same four keys as the
            // other job events.
            args.Add("SequenceID", "");
            EV.Notify(id, args);
        }

        public void JobFinished(ControlJobInfo cj, ProcessJobInfo pj)
        {
            ModuleName port = ModuleHelper.Converter(cj.Module);
            // The count is the number of entries in the process job's SlotWafers, not a tally by
            // wafer state. A job listing 25 slots reports "25" whatever each wafer's result.
            int processed = pj.SlotWafers.Count;
            string id = PortJobFinished[port];
            SerializableDictionary<string, string> args = new SerializableDictionary<string, string>();
            args.Add("LotID", pj.LotName);
            args.Add("JobID", pj.ControlJobName);
            args.Add("PortID", PortId[port]);
            args.Add("SequenceID", pj.Sequence.Name);
            // This is the only job event that adds a fifth key, sent as decimal text.
            args.Add("ProcessedWaferCount", processed.ToString());
            EV.Notify(id, args);
        }

        /// <summary>
        /// Uses the same four arguments as JobStarted, under the port's failed event name.
        /// </summary>
        public void JobFailed(ControlJobInfo cj, ProcessJobInfo pj)
        {
            ModuleName port = ModuleHelper.Converter(cj.Module);
            string id = PortJobFailed[port];
            SerializableDictionary<string, string> args = new SerializableDictionary<string, string>();
            args.Add("LotID", pj.LotName);
            args.Add("JobID", pj.ControlJobName);
            args.Add("PortID", PortId[port]);
            args.Add("SequenceID", pj.Sequence.Name);
            EV.Notify(id, args);
        }

        /// <summary>
        /// module is not used here; the slot is given in port terms only.
        /// </summary>
        public void JobWaferStart(ControlJobInfo cj, ProcessJobInfo pj, string module, int slotID)
        {
            // PortID comes from the control job's port. The module argument plays no part in this
            // event.
            ModuleName port = ModuleHelper.Converter(cj.Module);
            string id = PortJobWaferStart[port];
            SerializableDictionary<string, string> args = new SerializableDictionary<string, string>();
            args.Add("LotID", pj.LotName);
            args.Add("JobID", pj.ControlJobName);
            args.Add("PortID", PortId[port]);
            // Converts the zero-based slot index to the one-based number sent in the event, so
            // slotID 0 is reported as "1" and slotID 24 as "25".
            args.Add("SlotID", (slotID + 1).ToString());
            EV.Notify(id, args);
        }

        /// <summary>
        /// Unlike JobWaferStart, it uses module to look up the wafer whose result it reports. No
        /// SequenceID is sent for wafer events.
        /// </summary>
        public void JobWaferEnd(ControlJobInfo cj, ProcessJobInfo pj, string module, int slotID)
        {
            ModuleName port = ModuleHelper.Converter(cj.Module);
            // The wafer is read from module at the zero-based slotID, the same index reported to
            // the host plus one. A null wafer from an empty slot throws when its state is read
            // below.
            WaferInfo wafer = WaferManager.Instance.GetWafer(ModuleHelper.Converter(module), slotID);
            // The event name is chosen by the control job's port, even though the wafer was read
            // from module.
            string id = PortJobWaferEnd[port];
            SerializableDictionary<string, string> args = new SerializableDictionary<string, string>();
            args.Add("LotID", pj.LotName);
            args.Add("JobID", pj.ControlJobName);
            args.Add("PortID", PortId[port]);
            // Uses the same one-based numbering as JobWaferStart, so start and end events for one
            // wafer carry the same SlotID.
            args.Add("SlotID", (slotID + 1).ToString());
            // A wafer whose ProcessState is Failed gives "0", and any other state, including one
            // not yet processed, gives "1".
            args.Add("WaferProcessResult", (wafer.ProcessState == EnumWaferProcessStatus.Failed ? 0 : 1).ToString());
            EV.Notify(id, args);
        }
    }
}
