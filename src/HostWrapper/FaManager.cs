/*
 * Connects the equipment to a factory host through the FaHost base class and turns host requests
 * into named local operations. Initialize loads ClusterGemModel.xml from the config directory,
 * registers the System.FACommand operation, publishes the communication, control and spooling
 * states as System data items and registers the PROCESS_START_INQUIRY event. Port requests take a
 * port ID of "1" or "2", check the matching load port and then issue an LPA or LPB operation; job
 * requests forward the job ID to System job operations. Each request returns true with an empty
 * reason once the operation is issued, without waiting for its outcome. FALogFileCleaner runs
 * independently, deleting old FabConnect logs on a periodic job.
 */
namespace VirgoRT.HostWrapper
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using Torrozo.Common.Util;
    using Torrozo.Core.Common.DeviceData;
    using Torrozo.Core.RT.DataCenter;
    using Torrozo.Core.RT.Event;
    using Torrozo.Core.RT.Log;
    using Torrozo.Core.RT.OperationCenter;
    using Torrozo.Core.RT.SCCore;
    using Torrozo.Core.Util;
    using FabConnect;
    using MECF.Framework.Common.Equipment;
    using VirgoCommon;
    using VirgoRT.FAs;

    using VirgoRT.Modules;

    using VirgoRT.Devices.EFEM;

    /// <summary>
    /// One event destined for the host: its name, data values in both string and object form, an
    /// alarm flag and a text.
    /// </summary>
    public class FaEventItem
    {
        public string EventName { get; set; }
        public Dictionary<string, string> dvid { get; set; }
        public Dictionary<string, object> objDvid { get; set; }
        public bool IsAlarm { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// Run creates the periodic job and Stop stops it, so Stop must not be called before Run.
    /// </summary>
    internal class FALogFileCleaner
    {
        private PeriodicJob _threadDeleteLogs;
        public void Run()
        {
            // The period is 1*24*60*60*1000, which is one day if the unit is milliseconds.
            _threadDeleteLogs = new PeriodicJob(1 * 24 * 60 * 60 * 1000, OnDeleteLog, "DeleteFALog Thread", true, true);
        }

        private bool OnDeleteLog()
        {
            try
            {
                string dir = PathManager.GetLogDir();
                DirectoryInfo logDir = new DirectoryInfo(dir);
                var logFiles = logDir.GetFiles();
                foreach (var file in logFiles)
                {
                    // Only files whose name contains FabConnect and whose extension is exactly
                    // ".log" (case-sensitive) are considered; everything else in the log directory
                    // is left alone.
                    if (file.Name.Contains("FabConnect") && file.Extension == ".log")
                    {
                        // Formatting to a short date and parsing back drops the time of day, so a
                        // file written at 18:00 counts as written at midnight; it is deleted once
                        // that midnight is before the current time minus one month.
                        DateTime dtLastWrite = DateTime.Parse(file.LastWriteTime.ToShortDateString());
                        DateTime dtLimit = DateTime.Now.AddMonths(-1);
                        if (dtLastWrite < dtLimit)
                        {
                            File.Delete(file.FullName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception stops the scan of the remaining files for this pass and is logged;
                // the method still returns true.
                LOG.Write(ex);
            }
            return true;
        }

        public void Stop()
        {
            _threadDeleteLogs.Stop();
        }
    }

    internal class FaManager : FaHost, IHostCallback
    {
        private class DataName
        {
            public const string CommunicationStatus = "CommunicationStatus";
            public const string ControlStatus = "ControlStatus";
            public const string ControlSubStatus = "ControlSubStatus";
            public const string SpoolingState = "SpoolingState";
            public const string SpoolingActual = "SpoolingActual";
            public const string SpoolingTotal = "SpoolingTotal";
            public const string SpoolingFullTime = "SpoolingFullTime";
            public const string SpoolingStartTime = "SpoolingStartTime";
            public const string IsSpoolingEnable = "IsSpoolingEnable";
        }
        private const string PROCESS_START_INQUIRY = "PROCESS_START_INQUIRY";

        /// <summary>
        /// Maps host port IDs to the load port devices; the presence of a key here is the validity
        /// check on every port request, and MapCassette also uses the value as its operation
        /// prefix.
        /// </summary>
        private Dictionary<string, ModuleName> _dicPortModule = new Dictionary<string, ModuleName>
        {
            { "1", ModuleName.LP1 },
            { "2", ModuleName.LP2},
        };
        // The load-port modules register their operations as LPA/LPB, and jobs take the wafer location LoadPort1/2.
        private Dictionary<string, ModuleName> _dicPortOp = new Dictionary<string, ModuleName> { { "1", ModuleName.LPA }, { "2", ModuleName.LPB } };
        /// <summary>
        /// Used only by PPSelect to name the job's wafer location.
        /// </summary>
        private Dictionary<string, ModuleName> _dicPortStation = new Dictionary<string, ModuleName> { { "1", ModuleName.LoadPort1 }, { "2", ModuleName.LoadPort2 } };
        public void Initialize()
        {
            // The model path is joined to the config directory without a separator, so GetCfgDir
            // must return a path ending in one.
            Initialize(this, PathManager.GetCfgDir() + "ClusterGemModel.xml");

            // Host commands arrive through this operation; see InvokeFaCommand for how they are
            // passed on.
            OP.Subscribe("System.FACommand", InvokeFaCommand);

            // Each lambda reads the base-class property at poll time, so the data items always
            // show the current state.
            DATA.Subscribe("System.CommunicationStatus", () => FaCommunicationState);
            DATA.Subscribe("System.ControlStatus", () => FaControlState);
            DATA.Subscribe("System.ControlSubStatus", () => FaControlSubState);
            DATA.Subscribe("System.SpoolingState", () => SpoolingState);
            DATA.Subscribe("System.SpoolingActual", () => SpoolingActual);
            DATA.Subscribe("System.SpoolingTotal", () => SpoolingTotal);
            DATA.Subscribe("System.SpoolingFullTime", () => SpoolingFullTime);
            DATA.Subscribe("System.SpoolingStartTime", () => SpoolingStartTime);
            DATA.Subscribe("System.IsSpoolingEnable", () => IsSpoolingEnable);

            EV.Subscribe(new EventItem(PROCESS_START_INQUIRY));
        }

        private bool InvokeFaCommand(string arg1, object[] arg2)
        {
            // Only the first element of arg2 is used, as the command name passed to Invoke with
            // null arguments; arg2 must not be empty, and the result is always true.
            Invoke(arg2[0].ToString(), null);
            return true;
        }

        public string GetSvidValue(string svName)
        {
            // Host queries for PMA or PMB RecipeProcessTime are answered from the matching
            // RecipeTotalElapsedSeconds item; any other name is polled unchanged.
            if (svName == "PMA.RecipeProcessTime")
                svName = "PMA.RecipeTotalElapsedSeconds";
            else if (svName == "PMB.RecipeProcessTime")
                svName = "PMB.RecipeTotalElapsedSeconds";

            object obj = DATA.Poll(svName);
            if (obj != null)
            {
                return obj.ToString();
            }
            else
            {
                // An item that polls as null is reported as an empty string rather than as an
                // error.
                return "";
            }
        }

        public List<string> GetListSvidValue(string svName)
        {
            List<string> ls = new List<string>();
            foreach (string str in ls)
            {
            }

            return ls;
        }

        /// <summary>
        /// Checks in order: known port ID, device is a Loadport, cassette present, no protruding
        /// wafer, port not in error, then the optional door checks; the first failure sets the
        /// reason and returns false.
        /// </summary>
        public bool MapCassette(string portId, out string reason)
        {
            if (!_dicPortModule.ContainsKey(portId))
            {
                reason = portId + " not valid";
                return false;
            }
            var port = Singleton<RouteManager>.Instance.EFEM.EfemDevice[_dicPortModule[portId]] as Loadport;
            if (port == null)
            {
                reason = portId + " not valid";
                return false;
            }
            else if (port.HasCassette == false)
            {
                reason = portId + " cassette not placed";
                return false;
            }
            else if (port.Protrusion == true)
            {
                reason = portId + " cassette wafer protrude";
                return false;
            }
            else if (port.Status == Torrozo.Sorter.Common.DeviceState.Error)
            {
                reason = portId + " port in error, need reset";
                return false;
            }
            else
            {
                // A missing setting or a false value skips the check; when enabled, any side door
                // state other than Closed blocks the map.
                if (SC.ContainsItem("EFEM.CheckSideDoorOnEAPMap"))
                {
                    if (SC.GetValue<bool>("EFEM.CheckSideDoorOnEAPMap") == true)
                    {
                        if (Singleton<RouteManager>.Instance.EFEM.EfemDevice.DoorSwitch != Torrozo.Sorter.Common.DoorSwitch.Closed)
                        {
                            reason = "EFEM side door not closed, can not map " + portId;
                            return false;
                        }
                    }
                }

                // Handled the same way as the side door check, using the CassetteDoor state.
                if (SC.ContainsItem("EFEM.CheckCassetteDoorOnEAPMap"))
                {
                    if (SC.GetValue<bool>("EFEM.CheckCassetteDoorOnEAPMap") == true)
                    {
                        if (Singleton<RouteManager>.Instance.EFEM.EfemDevice.CassetteDoor != Torrozo.Sorter.Common.CassetteDoor.Closed)
                        {
                            reason = "Cassette door not closed, can not map " + portId;
                            return false;
                        }
                    }
                }

                // The map is issued on the LP1/LP2 module name, for example port "1" gives
                // "LP1.Map", unlike the other port operations, which use LPA/LPB.
                OP.DoOperation(string.Format("{0}.Map", _dicPortModule[portId]));
                reason = string.Empty;
                return true;
            }
        }

        /// <summary>
        /// Checks only the port ID and auto mode, not the load port's state, then creates a job
        /// that does not start on its own; it waits for a later StartJob.
        /// </summary>
        public bool PPSelect(string portId, string jobId, string lotId, string[] slotSequence, out string reason)
        {
            if (!_dicPortModule.ContainsKey(portId))
            {
                reason = portId + " not valid";
                return false;
            }

            if (!Singleton<RouteManager>.Instance.IsAutoMode)
            {
                reason = "System not in auto mode";
                return false;
            }

            var data = new Dictionary<string, object>
            {
                {"JobId", jobId },
                {"LotId", lotId },
                {"Module", _dicPortStation[portId].ToString () },
                {"SlotSequence", slotSequence },
                {"AutoStart", false }
            };
            OP.DoOperation("System.CreateJob", data);

            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// This and the other job methods issue the operation without checking the job ID and
        /// always return true with an empty reason.
        /// </summary>
        public bool StartJob(string jobId, out string reason)
        {
            object[] pars = { jobId };
            OP.DoOperation("System.StartJob", pars);
            reason = string.Empty;
            return true;
        }

        public bool AbortJob(string jobId, out string reason)
        {
            object[] pars = { jobId };
            OP.DoOperation("System.AbortJob", pars);

            reason = string.Empty;
            return true;
        }

        public bool PauseJob(string jobId, out string reason)
        {
            object[] pars = { jobId };
            OP.DoOperation("System.PauseJob", pars);

            reason = string.Empty;
            return true;
        }

        public bool ResumeJob(string jobId, out string reason)
        {
            object[] pars = { jobId };
            OP.DoOperation("System.ResumeJob", pars);
            reason = string.Empty;
            return true;
        }

        public bool StopJob(string jobId, out string reason)
        {
            object[] pars = { jobId };
            OP.DoOperation("System.StopJob", pars);
            reason = string.Empty;
            return true;
        }

        /// <summary>
        /// Uses the same checks as MapCassette without the protrusion and door checks; port "1"
        /// issues "LPA.Load".
        /// </summary>
        public bool Load(string portId, out string reason)
        {
            if (!_dicPortModule.ContainsKey(portId))
            {
                reason = portId + " not valid";
                return false;
            }
            var port = Singleton<RouteManager>.Instance.EFEM.EfemDevice[_dicPortModule[portId]] as Loadport;
            if (port == null)
            {
                reason = portId + " not valid";
                return false;
            }
            else if (port.HasCassette == false)
            {
                reason = portId + " cassette not placed";
                return false;
            }
            else if (port.Status == Torrozo.Sorter.Common.DeviceState.Error)
            {
                reason = portId + " port in error, need reset";
                return false;
            }

            OP.DoOperation(string.Format("{0}.Load", _dicPortOp[portId]));
            reason = string.Empty;
            return true;
        }

        public bool Unload(string portId, out string reason)
        {
            if (!_dicPortModule.ContainsKey(portId))
            {
                reason = portId + " not valid";
                return false;
            }
            var port = Singleton<RouteManager>.Instance.EFEM.EfemDevice[_dicPortModule[portId]] as Loadport;
            if (port == null)
            {
                reason = portId + " not valid";
                return false;
            }
            else if (port.HasCassette == false)
            {
                reason = portId + " cassette not placed";
                return false;
            }
            else if (port.Status == Torrozo.Sorter.Common.DeviceState.Error)
            {
                reason = portId + " port in error, need reset";
                return false;
            }

            // Read without a ContainsItem check, unlike the door settings; true issues Unload and
            // false issues Undock on the port.
            if (SC.GetValue<bool>("EFEM.AutoUnlockAfterUnload"))
            {
                OP.DoOperation(string.Format("{0}.Unload", _dicPortOp[portId]));
            }
            else
            {
                OP.DoOperation(string.Format("{0}.Undock", _dicPortOp[portId]));
            }

            reason = string.Empty;
            return true;
        }

        public bool Lock(string portId, out string reason)
        {
            if (!_dicPortModule.ContainsKey(portId))
            {
                reason = portId + " not valid";
                return false;
            }
            var port = Singleton<RouteManager>.Instance.EFEM.EfemDevice[_dicPortModule[portId]] as Loadport;
            if (port == null)
            {
                reason = portId + " not valid";
                return false;
            }
            else if (port.HasCassette == false)
            {
                reason = portId + " cassette not placed";
                return false;
            }
            else if (port.Status == Torrozo.Sorter.Common.DeviceState.Error)
            {
                reason = portId + " port in error, need reset";
                return false;
            }

            // Lock maps to the Clamp operation on LPA/LPB after the same checks as Load.
            OP.DoOperation(string.Format("{0}.Clamp", _dicPortOp[portId]));
            reason = string.Empty;
            return true;
        }

        public bool Unlock(string portId, out string reason)
        {
            if (!_dicPortModule.ContainsKey(portId))
            {
                reason = portId + " not valid";
                return false;
            }
            var port = Singleton<RouteManager>.Instance.EFEM.EfemDevice[_dicPortModule[portId]] as Loadport;
            if (port == null)
            {
                reason = portId + " not valid";
                return false;
            }
            else if (port.HasCassette == false)
            {
                reason = portId + " cassette not placed";
                return false;
            }
            else if (port.Status == Torrozo.Sorter.Common.DeviceState.Error)
            {
                reason = portId + " port in error, need reset";
                return false;
            }

            // Unlock maps to the Unclamp operation after the same checks as Load.
            OP.DoOperation(string.Format("{0}.Unclamp", _dicPortOp[portId]));
            reason = string.Empty;
            return true;
        }

        public bool ReadID(string portId, out string reason)
        {
            if (!_dicPortModule.ContainsKey(portId))
            {
                reason = portId + " not valid";
                return false;
            }
            var port = Singleton<RouteManager>.Instance.EFEM.EfemDevice[_dicPortModule[portId]] as Loadport;
            if (port == null)
            {
                reason = portId + " not valid";
                return false;
            }
            else if (port.HasCassette == false)
            {
                reason = portId + " cassette not placed";
                return false;
            }
            else if (port.Status == Torrozo.Sorter.Common.DeviceState.Error)
            {
                reason = portId + " port in error, need reset";
                return false;
            }

            // Issues ReadCarrierId; the read result is not returned here, only whether the request
            // was issued.
            OP.DoOperation(string.Format("{0}.ReadCarrierId", _dicPortOp[portId]));
            reason = string.Empty;
            return true;
        }
        public bool ReadTag(string portId, out string reason)
        {
            if (!_dicPortModule.ContainsKey(portId))
            {
                reason = portId + " not valid";
                return false;
            }
            var port = Singleton<RouteManager>.Instance.EFEM.EfemDevice[_dicPortModule[portId]] as Loadport;
            if (port == null)
            {
                reason = portId + " not valid";
                return false;
            }
            else if (port.HasCassette == false)
            {
                reason = portId + " cassette not placed";
                return false;
            }
            else if (port.Status == Torrozo.Sorter.Common.DeviceState.Error)
            {
                reason = portId + " port in error, need reset";
                return false;
            }

            // Issues ReadTagData after the same port checks; the tag content is not returned here.
            OP.DoOperation(string.Format("{0}.ReadTagData", _dicPortOp[portId]));
            reason = string.Empty;
            return true;
        }

        public bool WriteID(string portId, string carrierID, out string reason)
        {
            if (!_dicPortModule.ContainsKey(portId))
            {
                reason = portId + " not valid";
                return false;
            }
            var port = Singleton<RouteManager>.Instance.EFEM.EfemDevice[_dicPortModule[portId]] as Loadport;
            if (port == null)
            {
                reason = portId + " not valid";
                return false;
            }
            else if (port.HasCassette == false)
            {
                reason = portId + " cassette not placed";
                return false;
            }
            else if (port.Status == Torrozo.Sorter.Common.DeviceState.Error)
            {
                reason = portId + " port in error, need reset";
                return false;
            }

            // The carrier ID is passed through as the operation argument without any check on its
            // content.
            OP.DoOperation(string.Format("{0}.WriteCarrierID", _dicPortOp[portId]), carrierID);
            reason = string.Empty;
            return true;
        }

        public bool WriteTag(string portId, string tagData, out string reason)
        {
            if (!_dicPortModule.ContainsKey(portId))
            {
                reason = portId + " not valid";
                return false;
            }
            var port = Singleton<RouteManager>.Instance.EFEM.EfemDevice[_dicPortModule[portId]] as Loadport;
            if (port == null)
            {
                reason = portId + " not valid";
                return false;
            }
            else if (port.HasCassette == false)
            {
                reason = portId + " cassette not placed";
                return false;
            }
            else if (port.Status == Torrozo.Sorter.Common.DeviceState.Error)
            {
                reason = portId + " port in error, need reset";
                return false;
            }

            // The tag data is passed through as the operation argument without any check on its
            // content.
            OP.DoOperation(string.Format("{0}.WriteTagData", _dicPortOp[portId]), tagData);
            reason = string.Empty;
            return true;
        }

    }

    /// <summary>
    /// A static, mutable dictionary that starts empty and is shared by every caller in the process.
    /// </summary>
    public static class VIDMap
    {
        public static Dictionary<string, string> SVID = new Dictionary<string, string>();
    }

}
