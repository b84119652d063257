/*
 * Connects the equipment controller to a SECS/GEM host through a GEMController. Initialize hooks
 * the GEM callbacks, writes HSMS settings from system configuration into the loaded model, and
 * starts a periodic monitor job. Host primary messages are parsed and passed on: S2F49 remote
 * commands go to the IHostCallback, S7 process-program requests go to RecipeFileManager, and S10
 * terminal texts go to the event system. Each handler answers with the incoming transaction id and
 * sends an error-shaped reply if it throws. Outbound events and alarms are queued by the Notify
 * methods and sent later by MonitorFaTask, which also refreshes status variables on every pass, so
 * Initialize must run before anything else.
 */
namespace VirgoRT.FAs
{
    using Torrozo.Common.Util;
    using Torrozo.Core.RT.Event;
    using Torrozo.Core.RT.Log;
    using Torrozo.Core.RT.RecipeCenter;
    using Torrozo.Core.RT.SCCore;
    using Torrozo.Core.Util;
    using FabConnect.SecsGemInterface.Common;
    using FabConnect.SecsGemInterface.Common.ToolModel;
    using FabConnect.SecsGemInterface.GemModel;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Threading.Tasks;
    using System.Xml;
    using VirgoRT.HostWrapper;

    /// <summary>
    /// Holds one GEMController for its whole life. Inbound handlers run on whatever thread the
    /// library raises them on, while outbound traffic is sent from the monitor job's thread or from
    /// short thread-pool tasks.
    /// </summary>
    public class FaHost : IFaHost
    {
        /// <summary>
        /// Set once in Initialize. Remote commands and status-variable values are read through it,
        /// so none of those paths work before Initialize.
        /// </summary>
        public IHostCallback _equipment;

        private readonly GEMController _gem = new GEMController();
        /// <summary>
        /// Copy of the library's control state. Only _gem_ControlStateChanged writes to it, and it
        /// starts as OffLineLocal.
        /// </summary>
        private ControlState _state = ControlState.OffLineLocal;
        private HashSet<string> _systemBuildInEc = new HashSet<string>();
        /// <summary>
        /// Status-variable names that SynchronizeSVIDValue skips, so their values are never written
        /// from _equipment.
        /// </summary>
        private HashSet<string> _systemBuildInVariables = new HashSet<string>();
        /// <summary>
        /// Filled by the four Notify methods on the callers' threads and drained by MonitorFaTask.
        /// It holds up to 300 items, and FixSizeQueue decides what happens when it is full.
        /// </summary>
        private FixSizeQueue<FaEventItem> _lstEvent = new FixSizeQueue<FaEventItem>(300);
        private FALogFileCleaner _logCleaner = new FALogFileCleaner();
        /// <summary>
        /// Created in Initialize and stopped in Terminate, so Terminate assumes Initialize has
        /// already run.
        /// </summary>
        private PeriodicJob _faMonitorThread;

        /// <summary>
        /// The same name is used to subscribe the event in Initialize and to raise it in the
        /// terminal-message handlers, so both must keep matching.
        /// </summary>
        private const string EventTerminalMessage = "TerminalMessage";

        public string FaCommunicationState
        {
            get { return _gem.CommunicationState.ToString(); }
        }

        public string FaControlState
        {
            get { return _gem.ControlState.ToString(); }
        }

        public string FaControlSubState
        {
            get { return _gem.ControlRemoteSwitch.ToString(); }
        }

        public bool IsConnected
        {
            // True only in the Communicating state. Disabled, NotCommunicating and every other
            // state read as not connected.
            get { return _gem.CommunicationState == CommunicationState.Communicating; }
        }

        public int SpoolingState
        {
            // The library's spooling enum exposed as its underlying integer.
            get { return (int)_gem.SpoolingState; }
        }

        public string SpoolingActual
        {
            get { return _gem.GetAttribute(GEMVariables.SpoolCountActual); }
        }

        public string SpoolingTotal
        {
            get { return _gem.GetAttribute(GEMVariables.SpoolCountTotal); }
        }

        public string SpoolingFullTime
        {
            get { return _gem.GetAttribute(GEMVariables.SpoolFullTime); }
        }

        public string SpoolingStartTime
        {
            get { return _gem.GetAttribute(GEMVariables.SpoolStartTime); }
        }

        public bool IsSpoolingEnable
        {
            // Convert.ToBoolean needs the EC text to be "True" or "False", in any case. A null
            // string gives false, and any other text throws FormatException to the caller.
            get { return Convert.ToBoolean(_gem.GetAttribute(GEMVariables.SpoolEnabled, AttributeType.EC)); }
        }

        /// <summary>
        /// The model file is loaded first, and the HSMS address, port and T3–T8 timeouts from
        /// system configuration then overwrite whatever the model holds. ReInitialize runs only
        /// after all of these writes. The handlers are attached before _gem.Initialize so they are
        /// in place when the library starts.
        /// </summary>
        public void Initialize(IHostCallback equipment, string modelFile)
        {
            _equipment = equipment;

            _gem.CommunicationStateChanged += OnCommunicationStateChanged;
            _gem.RemoteCommandS2F49In += _gem_RemoteCommandS2F49In;
            _gem.PrimaryMessageIn += _gem_PrimaryMessageIn;
            _gem.ControlStateChanged += _gem_ControlStateChanged;
            _gem.ShowTrialMessageBox = false;
            // With automatic process-program replies off, the S7 handlers below send every reply
            // to those messages themselves.
            _gem.AutoPPDataReply = false;
            _gem.Initialize(modelFile, PathManager.GetLogDir());
            // All seven configuration keys are read with no existence check, so every one of them
            // must be present.
            _gem.EquipmentModel.GemConnection.HSMS.localIPAddress = SC.GetStringValue("System.FA.LocalIpAddress");
            _gem.EquipmentModel.GemConnection.HSMS.localPortNumber = SC.GetValue<int>("System.FA.LocalPortNumber");
            _gem.EquipmentModel.GemConnection.HSMS.T3Timeout = SC.GetValue<int>("System.FA.T3Timeout");
            _gem.EquipmentModel.GemConnection.HSMS.T5Timeout = SC.GetValue<int>("System.FA.T5Timeout");
            _gem.EquipmentModel.GemConnection.HSMS.T6Timeout = SC.GetValue<int>("System.FA.T6Timeout");
            _gem.EquipmentModel.GemConnection.HSMS.T7Timeout = SC.GetValue<int>("System.FA.T7Timeout");
            _gem.EquipmentModel.GemConnection.HSMS.T8Timeout = SC.GetValue<int>("System.FA.T8Timeout");
            _gem.ReInitialize();

            // The EC name set is rebuilt here, but the variable set below is only added to.
            // Because it is a HashSet, calling Initialize again adds no duplicates.
            _systemBuildInEc = new HashSet<string>();
            _systemBuildInEc.Add("EstablishCommunicationsTimeout");
            _systemBuildInEc.Add("MaxSpoolTransmit");
            _systemBuildInEc.Add("OverWriteSpool");
            _systemBuildInEc.Add("MaxSpoolCapacity");
            _systemBuildInEc.Add("SpoolEnabled");
            _systemBuildInEc.Add("TimeFormat");
        
            _systemBuildInVariables.Add("AlarmsEnabled");
            _systemBuildInVariables.Add("AlarmsSet");
            _systemBuildInVariables.Add("Clock");
            _systemBuildInVariables.Add("ControlState");
            _systemBuildInVariables.Add("EventsEnabled");
            _systemBuildInVariables.Add("PPExecName");
            _systemBuildInVariables.Add("PreviousProcessState");
            _systemBuildInVariables.Add("ProcessState");
            _systemBuildInVariables.Add("SpoolCountActual");
            _systemBuildInVariables.Add("SpoolCountTotal");
            _systemBuildInVariables.Add("SpoolFullTime");
            _systemBuildInVariables.Add("SpoolStartTime");
            _systemBuildInVariables.Add("SpoolState");
            _systemBuildInVariables.Add("SpoolSubstate");

            _logCleaner.Run();

            // The job calls MonitorFaTask repeatedly, with 200 passed as its period.
            _faMonitorThread = new PeriodicJob(200, MonitorFaTask, "Monitor FA Thread", true);

            // Registers the terminal-message event at Alarm level with the format "{0}", so each
            // later Notify call with one string shows exactly that string.
            EV.Subscribe(new EventItem("Host", EventTerminalMessage, "{0}", EventLevel.Alarm, EventType.EventUI_Notify));
        }

        /// <summary>
        /// Triggered by GEM when the control state is changed.
        /// </summary>
        private void _gem_ControlStateChanged(object sender, SECsEventArgs e)
        {
            // Copies the new state only when it differs from the stored one.
            if (_state != _gem.ControlState)
            {
                _state = _gem.ControlState;
            }
        }

        /// <summary>
        /// Maps UI command names to GEM calls. Any other name falls through and does nothing. The
        /// spooling cases return before the change is applied, because they only start a task,
        /// while the other cases call _gem directly.
        /// </summary>
        public void Invoke(string method, object[] args)
        {
            switch (method)
            {
                case "FAEnable":
                    _gem.SetEnable();
                    break;
                case "FADisable":
                    _gem.SetDisable();
                    break;
                case "FAOnline":
                    _gem.SetOnline();
                    break;
                case "FAOffline":
                    _gem.SetOffline();
                    break;
                case "FALocal":
                    _gem.SetLocal();
                    break;
                case "FARemote":
                    _gem.SetRemote();
                    break;
                case "FAEnableSpooling":
                    SetEnableSpooling();
                    break;
                case "FADisableSpooling":
                    SetDisableSpooling();
                    break;

            }
        }

        #region process message S2F41
        /// <summary>
        /// Replies S2F42 with a list holding HCACK 0. If building or sending that reply throws, it
        /// instead sends HCACK 3 with the exception text placed inside a nested list. It returns
        /// true on both paths.
        /// </summary>
        private bool _gem_RemoteCommandS2F41In(SECsTransaction trans)
        {
            try
            {
                var ret = true;
                var reason = string.Empty;
                var msg = _gem.Services.CustomMessage.CreateMessage(2, 42);
                msg.DataItem.AddList();

                if (ret)
                {
                    msg.DataItem[0].Add("HCACK", 0, SECsFormat.TwoByteUInteger);
                }
                _gem.SendReply(msg, trans.Id);
            }
            catch (Exception e)
            {
                LOG.Write($"Handle_S2F41 Exception: {e.Message}");

                var msg = _gem.Services.CustomMessage.CreateMessage(2, 42);
                msg.DataItem.AddList();
                msg.DataItem[0].Add("HCACK", 3, SECsFormat.TwoByteUInteger);
                msg.DataItem[0].AddList();
                msg.DataItem[0][1].AddList();
                msg.DataItem[0][1].Add("CPVALUE", e.Message, SECsFormat.ASCII);
                _gem.SendReply(msg, trans.Id);
            }
            return true;
        }
        #endregion

        #region process message S2F49
        /// <summary>
        /// The S2F49 body is read as a list whose item [2] is RCMD and whose item [3] is a list of
        /// (CPNAME, CPVAL) pairs. Each command checks that its pairs appear by name in a fixed
        /// order and hands the values to _equipment. A name mismatch throws and is answered through
        /// the catch block below.
        /// </summary>
        private bool _gem_RemoteCommandS2F49In(SECsTransaction trans)
        {
            try
            {
                var ret = true;
                var reason = string.Empty;
                var msg = _gem.Services.CustomMessage.CreateMessage(2, 50);

                // Matching is case-insensitive because of ToUpper, so "startjob" selects STARTJOB.
                // An RCMD that matches no case leaves ret true and is acknowledged with HCACK 0
                // without calling _equipment.
                var rcmd = trans.Primary.DataItem[0][2].ToString();

                switch (rcmd.ToUpper())
                {
                    case "MAPCASSETTE":
                        if (trans.Primary.DataItem[0][3][0][0].ToString() != "PortID") throw new Exception("MAPCASSETTE Command Format Not Correct, CPNAME1 should be PortID");

                        string portID = trans.Primary.DataItem[0][3][0][1].ToString();

                        ret = _equipment.MapCassette(portID, out reason);
                        break;

                    case "PP-SELECT":
                        if (trans.Primary.DataItem[0][3][0][0].ToString() != "PortID") throw new Exception("PP-SELECT Command Format Not Correct, CPNAME1 should be PortID");
                        if (trans.Primary.DataItem[0][3][1][0].ToString() != "JobID") throw new Exception("PP-SELECT Command Format Not Correct, CPNAME2 should be JobID");
                        if (trans.Primary.DataItem[0][3][2][0].ToString() != "LotID") throw new Exception("PP-SELECT Command Format Not Correct, CPNAME3 should be LotID");
                        if (trans.Primary.DataItem[0][3][3][0].ToString() != "SequenceID") throw new Exception("PP-SELECT Command Format Not Correct, CPNAME4 should be SequenceID");

                        // The SequenceID pair's value must be a list of at least 25 items. Each
                        // one is converted to text, and any text containing "*null" becomes empty,
                        // so "*null" and "x*null" both turn into "".
                        var parameters = new string[25];
                        for (int i = 0; i < 25; ++i)
                        {
                            parameters[i] = trans.Primary.DataItem[0][3][3][1][i].ToString();
                            if (parameters[i].Contains("*null")) parameters[i] = string.Empty;
                        }

                        var portID1 = trans.Primary.DataItem[0][3][0][1].ToString();
                        var jobID = trans.Primary.DataItem[0][3][1][1].ToString();
                        // The third pair, whose name is checked as LotID, supplies the recipe
                        // argument passed to PPSelect.
                        var recipe = trans.Primary.DataItem[0][3][2][1].ToString();
                        ret = _equipment.PPSelect(portID1, jobID, recipe, parameters, out reason);
                        break;
                    case "STARTJOB":
                        if (trans.Primary.DataItem[0][3][0][0].ToString() != "JobID") throw new Exception("STARTJOB Command Format Not Correct, CPNAME1 should be JobID");

                        string startJobID = trans.Primary.DataItem[0][3][0][1].ToString();

                        ret = _equipment.StartJob(startJobID,out reason);
                        break;
                    case "ABORTJOB":
                        if (trans.Primary.DataItem[0][3][0][0].ToString() != "JobID") throw new Exception("ABORTJOB Command Format Not Correct, CPNAME1 should be JobID");

                        string abortJobID = trans.Primary.DataItem[0][3][0][1].ToString();

                        ret = _equipment.AbortJob(abortJobID, out reason);
                        break;
                    case "PAUSEJOB":
                        if (trans.Primary.DataItem[0][3][0][0].ToString() != "JobID") throw new Exception("PAUSEJOB Command Format Not Correct, CPNAME1 should be JobID");

                        string pauseJobID = trans.Primary.DataItem[0][3][0][1].ToString();

                        ret = _equipment.PauseJob(pauseJobID, out reason);
                        break;
                    case "RESUMEJOB":
                        if (trans.Primary.DataItem[0][3][0][0].ToString() != "JobID") throw new Exception("RESUMEJOB Command Format Not Correct, CPNAME1 should be JobID");

                        string resumeJobID = trans.Primary.DataItem[0][3][0][1].ToString();

                        ret = _equipment.ResumeJob(resumeJobID, out reason);
                        break;
                    case "STOPJOB":
                        if (trans.Primary.DataItem[0][3][0][0].ToString() != "JobID") throw new Exception("STOPJOB Command Format Not Correct, CPNAME1 should be JobID");

                        string stopJobID = trans.Primary.DataItem[0][3][0][1].ToString();

                        ret = _equipment.StopJob(stopJobID, out reason);
                        break;
                    case "LOAD":
                        if (trans.Primary.DataItem[0][3][0][0].ToString() != "PortID") throw new Exception("LOAD Command Format Not Correct, CPNAME1 should be PortID");

                        string loadPortID = trans.Primary.DataItem[0][3][0][1].ToString();

                        ret = _equipment.Load(loadPortID, out reason);
                        break;
                    case "UNLOAD":
                        if (trans.Primary.DataItem[0][3][0][0].ToString() != "PortID") throw new Exception("UNLOAD Command Format Not Correct, CPNAME1 should be PortID");

                        string unLoadPortID = trans.Primary.DataItem[0][3][0][1].ToString();

                        ret = _equipment.Unload(unLoadPortID, out reason);
                        break;
                    case "LOCK":
                        if (trans.Primary.DataItem[0][3][0][0].ToString() != "PortID") throw new Exception("LOCK Command Format Not Correct, CPNAME1 should be PortID");

                        string lockPortID = trans.Primary.DataItem[0][3][0][1].ToString();

                        ret = _equipment.Lock(lockPortID, out reason);
                        break;
                    case "UNLOCK":
                        if (trans.Primary.DataItem[0][3][0][0].ToString() != "PortID") throw new Exception("UNLOCK Command Format Not Correct, CPNAME1 should be PortID");

                        string unlockPortID = trans.Primary.DataItem[0][3][0][1].ToString();

                        ret = _equipment.Unlock(unlockPortID, out reason);
                        break;
                    case "READID":
                        if (trans.Primary.DataItem[0][3][0][0].ToString() != "PortID") throw new Exception("READID Command Format Not Correct, CPNAME1 should be PortID");

                        string readIDPortID = trans.Primary.DataItem[0][3][0][1].ToString();

                        ret = _equipment.ReadID(readIDPortID, out reason);
                        break;
                    case "WRITEID":
                        if (trans.Primary.DataItem[0][3][0][0].ToString() != "PortID") throw new Exception("WRITEID Command Format Not Correct, CPNAME1 should be PortID");
                        // WRITEID takes two pairs in order, PortID and then CarrierID. The carrier
                        // value is passed as cassetteID.
                        if (trans.Primary.DataItem[0][3][1][0].ToString() != "CarrierID") throw new Exception("WRITEID Command Format Not Correct, CPNAME2 should be CarrierID");

                        string writeIDPortID = trans.Primary.DataItem[0][3][0][1].ToString();
                        string cassetteID = trans.Primary.DataItem[0][3][1][1].ToString();

                        ret = _equipment.WriteID(writeIDPortID, cassetteID, out reason);
                        break;
                    case "READTAG":
                        if (trans.Primary.DataItem[0][3][0][0].ToString() != "PortID") throw new Exception("READTAG Command Format Not Correct, CPNAME1 should be PortID");

                        string readTagPortID = trans.Primary.DataItem[0][3][0][1].ToString();

                        ret = _equipment.ReadTag(readTagPortID, out reason);
                        break;
                    case "WRITETAG":
                        if (trans.Primary.DataItem[0][3][0][0].ToString() != "PortID") throw new Exception("WRITEID Command Format Not Correct, CPNAME1 should be PortID");
                        if (trans.Primary.DataItem[0][3][1][0].ToString() != "TagData") throw new Exception("WRITEID Command Format Not Correct, CPNAME2 should be TagData");

                        string writeTagPortID = trans.Primary.DataItem[0][3][0][1].ToString();
                        string tagData = trans.Primary.DataItem[0][3][1][1].ToString();

                        ret = _equipment.WriteTag(writeTagPortID, tagData, out reason);
                        break;
                }

                // Reply on the normal path: L{HCACK 0} on success, or L{HCACK 3, CPVALUE reason}
                // as a flat list when the callback refuses.
                msg.DataItem.AddList();
                if (ret)
                {
                    msg.DataItem[0].Add("HCACK", 0, SECsFormat.TwoByteUInteger);
                }
                else
                {
                    // 3-The parameter was invalid or the process program was unable to be selected
                    msg.DataItem[0].Add("HCACK", 3, SECsFormat.TwoByteUInteger);
                    msg.DataItem[0].Add("CPVALUE", reason, SECsFormat.ASCII);
                }
                _gem.SendReply(msg, trans.Id);
            }
            catch (Exception e)
            {
                // The exception reply nests the error text differently: L{HCACK 3, L{L{}, CPVALUE
                // message}}, because the second AddList adds an empty list and CPVALUE is then
                // added beside it.
                var msg = _gem.Services.CustomMessage.CreateMessage(2, 50);
                msg.DataItem.AddList();
                msg.DataItem[0].Add("HCACK", 3, SECsFormat.TwoByteUInteger);
                msg.DataItem[0].AddList();
                msg.DataItem[0][1].AddList();
                msg.DataItem[0][1].Add("CPVALUE", e.Message, SECsFormat.ASCII);
                _gem.SendReply(msg, trans.Id);
            }
            // Returns true on both paths, after a reply has been sent.
            return true;
        }
        #endregion

        #region process primary command
        /// <summary>
        /// Dispatch command
        /// </summary>
        private void _gem_PrimaryMessageIn(object sender, SECsPrimaryInEventArgs e)
        {
            // Builds a key such as "S7F3" from stream 7 and function 3. Keys not listed below get
            // no reply from this handler.
            string message = "S" + e.Inputs.Stream + "F" + e.Inputs.Function;

            switch (message)
            {
                case "S7F1":
                    Handle_S7F1(e);
                    break;
                case "S7F5":
                    Handle_S7F5(e);
                    break;
                case "S7F3":
                    Handle_S7F3(e);
                    break;
                case "S7F17":
                    Handle_S7F17(e);
                    break;
                case "S7F19":
                    Handle_S7F19(e);
                    break;
                case "S7F25":
                    Handle_S7F25(e);
                    break;
                case "S10F3":
                    Handle_S10F3(e);
                    break;
                case "S10F5":
                    Handle_S10F5(e);
                    break;
            }
        }
        #endregion

        #region PPDelete S7F17
        /// <summary>
        /// An empty PPID list in the body means delete every recipe. Otherwise each listed name is
        /// deleted in order. Any non-empty reason from the helpers is replied as CanNotPerforms.
        /// </summary>
        private void Handle_S7F17(SECsPrimaryInEventArgs e)
        {
            try
            {
                string reason = string.Empty;
                if (e.Inputs.DataItem[0].Count == 0)
                {
                    LOG.Write("Handle_S7F17, delete all recipes");
                    DeleteAllRecipes(out reason);
                }
                else
                {
                    var recips = new List<string>();
                    for (int i = 0; i < e.Inputs.DataItem[0].Count; i++)
                    {
                        var name = e.Inputs.DataItem[0][i].ToString();
                        recips.Add(name);
                        LOG.Write("Handle_S7F17, delete recipe:" + name);
                    }
                    DeleteRecipe(recips, out reason);
                }

                // A refused or failed delete sets the reason and is replied as CanNotPerforms.
                var reply = _gem.Services.ProcessProgram.DeleteProcessProgramAcknowledge((byte)(string.IsNullOrEmpty(reason) ? DeletePPAck.DeleteSuccess : DeletePPAck.CanNotPerforms));
                _gem.SendReply(reply, e.TransactionID);
            }
            catch (Exception ex)
            {
                LOG.Write("Handle_S7F17 Exception: " + ex.Message);

                var reply = _gem.Services.ProcessProgram.DeleteProcessProgramAcknowledge((byte)DeletePPAck.CanNotPerforms);
                _gem.SendReply(reply, e.TransactionID);
            }
        }

        /// <summary>
        /// Deletes in list order and stops at the first failure. Recipes deleted before that point
        /// stay deleted, and reason names the one that failed. An empty recipe list leaves reason
        /// empty and counts as success.
        /// </summary>
        protected void DeleteAllRecipes(out string reason)
        {
            reason = string.Empty;
            var recipes = RecipeFileManager.Instance.GetSequenceNameList();
            foreach (var recipeName in recipes)
            {
                if (!RecipeFileManager.Instance.DeleteSequence(recipeName))
                {
                    reason = "Can not delete " + recipeName + ", delete all failed.";
                    EV.PostWarningLog("System", reason);
                    return;
                }
            }
            EV.PostInfoLog("System", "All recipe deleted");
        }

        /// <summary>
        /// Each name must pass IsRelativeRecipeName before DeleteSequence is called, so a rooted
        /// path or one with a ".." segment is refused without touching files. Like
        /// DeleteAllRecipes, it stops at the first refusal and keeps earlier deletions. Every
        /// successful delete is posted as a warning log.
        /// </summary>
        protected void DeleteRecipe(List<string> recipeFiles, out string reason)
        {
            reason = string.Empty;
            foreach (var fileName in recipeFiles)
            {
                if (!IsRelativeRecipeName(fileName) || !RecipeFileManager.Instance.DeleteSequence(fileName))
                {
                    reason = "Can not delete " + fileName + ".";
                    EV.PostWarningLog("System", reason);
                    return;
                }
                EV.PostWarningLog("System", "Delete recipe " + fileName + ".");
            }
        }
        #endregion

        #region PPLoadRequest S7F3
        /// <summary>
        /// This message is sent from the host to the equipment to send a recipe to the equipment.
        /// </summary>
        /// <param name="e"></param>
        private void Handle_S7F3(SECsPrimaryInEventArgs e)
        {
            try
            {
                LOG.Write("Handle_S7F4, Request down load recipe");
                // Reads the body as L{PPID, PPBODY}. Item [0][1]'s format decides which save path
                // below is used.
                var recipeName = e.Inputs.DataItem[0][0].Value.ToString();
                var reason = string.Empty;
                var format = e.Inputs.DataItem[0][1].Format;
                var down = false;

                // Only a BinaryItem body is treated as raw bytes and decoded as UTF-8. Every
                // other format is saved using its ToString text.
                if (format == SECsFormat.BinaryItem)
                {
                    down = DownLoadRecipeInByte(recipeName, (byte[])e.Inputs.DataItem[0][1].Value, out reason);
                }
                else
                {
                    down = DownLoadRecipe(recipeName, e.Inputs.DataItem[0][1].ToString(), out reason);
                }

                // Every save failure, including a rejected name, is replied as AlreadyHaveSame,
                // and an exception is replied as StorageOutOfSpace.
                if (down)
                {
                    var reply = _gem.Services.ProcessProgram.ProcessProgramAcknowledge((byte)AcceptPPAck.Accepted);
                    _gem.SendReply(reply, e.TransactionID);
                }
                else
                {
                    var reply = _gem.Services.ProcessProgram.ProcessProgramAcknowledge((byte)AcceptPPAck.AlreadyHaveSame);
                    _gem.SendReply(reply, e.TransactionID);
                }
            }
            catch (Exception ex)
            {
                LOG.Write("Handle_S7F4 exception:" + ex.Message);

                var reply = _gem.Services.ProcessProgram.ProcessProgramAcknowledge((byte)AcceptPPAck.StorageOutOfSpace);
                _gem.SendReply(reply, e.TransactionID);
            }
        }

        /// <summary>
        /// A name that fails IsRelativeRecipeName is never saved and is reported the same way as a
        /// failed save. The reason text is also logged.
        /// </summary>
        protected bool DownLoadRecipe(string name, string content, out string reason)
        {
            bool isSuccess = false;
            reason = string.Empty;
            if (IsRelativeRecipeName(name))
                isSuccess = RecipeFileManager.Instance.SaveSequence(name, content, false);
            if (!isSuccess)
            {
                reason = $"save recipe content failed,recipeName:{name}";
                LOG.Write(reason);
            }
            return isSuccess;
        }

        /// <summary>
        /// The bytes are decoded as UTF-8 before saving. Invalid byte sequences become the Unicode
        /// replacement character instead of throwing.
        /// </summary>
        protected bool DownLoadRecipeInByte(string name, byte[] content, out string reason)
        {
            bool isSuccess = false;
            reason = string.Empty;
            if (IsRelativeRecipeName(name))
                isSuccess = RecipeFileManager.Instance.SaveSequence(name, System.Text.Encoding.UTF8.GetString(content), false);
            if (!isSuccess)
            {
                reason = $"save recipe content failed,recipeName:{name}";
                LOG.Write(reason);
            }
            return isSuccess;
        }
        #endregion

        #region PPLoadInquire S7F1
        private void Handle_S7F1(SECsPrimaryInEventArgs e)
        {
            try
            {
                LOG.Write("Handle_S7F1, Process Program Load Inquire");

                // Grant value: 0 when the PPID is already in the sequence name list, 3 otherwise,
                // sent as S7F2 PPGNT.
                var ppid = e.Inputs.DataItem[0][0].Value.ToString();
                var recipes = RecipeFileManager.Instance.GetSequenceNameList();
                int result = 0;
                if (!recipes.Contains(ppid)) result = 3;


                var msg = _gem.Services.CustomMessage.CreateMessage(7, 2);
                msg.DataItem.Add("PPGNT", result, SECsFormat.TwoByteUInteger);

                _gem.SendReply(msg, e.TransactionID);
            }
            catch (Exception ex)
            {
                LOG.Write("Handle_S7F1 exception:" + ex.Message);

                // Function 0 in stream 7 is the SECS-II transaction abort reply.
                var msg = _gem.Services.CustomMessage.CreateMessage(7, 0);
                _gem.SendReply(msg, e.TransactionID);
            }
        }
        #endregion

        #region PPSend S7F5
        /// <summary>
        /// To request one particular process program
        /// </summary>
        /// <param name="e"></param>
        private void Handle_S7F5(SECsPrimaryInEventArgs e)
        {
            try
            {
                LOG.Write("Handle_S7F5,Used to request the transfer of a process program");

                // Here the PPID is item [0] itself, not a list member as in S7F3 and S7F1.
                var pathName = e.Inputs.DataItem[0].ToString();
                var sreason = string.Empty;
                // A name that fails IsRelativeRecipeName is treated like a missing recipe, so both
                // get the refusal reply below.
                var content = IsRelativeRecipeName(pathName) ? RecipeFileManager.Instance.GetSequence(pathName, false) : string.Empty;

                if (!string.IsNullOrEmpty(content))
                {
                    // The text goes out as UTF-8 bytes, matching how a binary PPBODY is decoded in
                    // DownLoadRecipeInByte.
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(content);
                    var msg = _gem.Services.ProcessProgram.ProcessProgramData(pathName, bytes);
                    _gem.SendReply(msg, e.TransactionID);
                }
                else
                {
                    // Refusal reply: S7F6 with a list holding RVIACK 1 and a CPVALUE taken from
                    // sreason, which is still empty at this point.
                    var msg = _gem.Services.CustomMessage.CreateMessage(7, 6);
                    msg.DataItem.AddList();
                    msg.DataItem[0].Add("RVIACK", 1, SECsFormat.TwoByteUInteger);
                    msg.DataItem[0].Add("CPVALUE", sreason, SECsFormat.ASCII);
                    _gem.SendReply(msg, e.TransactionID);
                }
            }
            catch (Exception ex)
            {
                LOG.Write("Handle_S7F6 exception:" + ex.Message);

                // On exception the S7F6 reply carries only an empty list.
                var msg = _gem.Services.CustomMessage.CreateMessage(7, 6);
                msg.DataItem.AddList();
                _gem.SendReply(msg, e.TransactionID);
            }
        }
        #endregion

        #region RequestPPList S7F19
        private void Handle_S7F19(SECsPrimaryInEventArgs e)
        {
            try
            {
                string reason = string.Empty;
                LOG.Write("Handle_S7F19, Request the transmission of the current equipment process program directory");

                var recipes = RecipeFileManager.Instance.GetSequenceNameList();
                // Builds S7F20 as one list with one ASCII PPID per sequence name. With no recipes
                // the list is sent empty.
                var msg = _gem.Services.CustomMessage.CreateMessage(7, 20);
                msg.DataItem.AddList();
                for (int i = 0; i < recipes.Count; i++)
                {
                    msg.DataItem[0].Add("PPID", recipes[i], SECsFormat.ASCII);
                }

                _gem.SendReply(msg, e.TransactionID);
            }
            catch (Exception ex)
            {
                LOG.Write("Handle_S7F19 exception:" + ex.Message);
                var msg = _gem.Services.CustomMessage.CreateMessage(7, 0);
                _gem.SendReply(msg, e.TransactionID);
            }
        }
        #endregion

        #region
        /// <summary>
        /// request a particular process program from the other 
        /// </summary>
        /// <param name="e"></param>
        private void Handle_S7F25(SECsPrimaryInEventArgs e)
        {
            try
            {
                var recipeName = e.Inputs.DataItem[0].Value.ToString();
                LOG.Write("Handle_S7F25, request a particular process program from the other");


                // Reply layout when a recipe is found: L{PPID, MDLN, SOFTREV, L{L{CCODE 1,
                // L{PPARM1..PPARMn}}}}. MDLN and SOFTREV come from the loaded equipment model.
                // Each entry from GetRecipe becomes one PPARM, so a single recipe text is sent as
                // PPARM1.
                var msg = _gem.Services.CustomMessage.CreateMessage(7, 26);

                msg.DataItem.AddList();
                string reason;
                var recipes = GetRecipe(recipeName, out reason);
                if (recipes != null)
                {
                    msg.DataItem[0].Add("PPID", recipeName, SECsFormat.ASCII);
                    msg.DataItem[0].Add("MDLN", _gem.EquipmentModel.Nameable.model, SECsFormat.ASCII);
                    msg.DataItem[0].Add("SOFTREV", _gem.EquipmentModel.Nameable.softwareRev, SECsFormat.ASCII);
                    msg.DataItem[0].AddList();
                    msg.DataItem[0][3].AddList();
                    msg.DataItem[0][3][0].Add("CCODE", 1, SECsFormat.BinaryItem);
                    msg.DataItem[0][3][0].AddList();
                    for (int i = 0; i < recipes.Count; i++)
                    {
                        msg.DataItem[0][3][0][1].Add($"PPARM{i + 1}", recipes[i], SECsFormat.ASCII);
                    }
                }
                else
                {
                    EV.PostWarningLog("FA", "Request " + recipeName + " failed, " + reason);
                }

                _gem.SendReply(msg, e.TransactionID);
            }
            catch (Exception ex)
            {
                LOG.Write("Handle_S7F25 exception:" + ex.Message);

                var msg = _gem.Services.CustomMessage.CreateMessage(7, 0);
                _gem.SendReply(msg, e.TransactionID);
            }
        }

        /// <summary>
        /// Tries the sequence store first and falls back to LoadRecipe when that yields nothing. On
        /// success it returns a one-item list holding the recipe text. An invalid name or an
        /// exception gives an empty list with reason set.
        /// </summary>
        public List<string> GetRecipe(string pathName, out string reason)
        {
            var ret = new List<string>();
            reason = string.Empty;
            try
            {
                if (!IsRelativeRecipeName(pathName))
                {
                    reason = "invalid recipe name";
                    return ret;
                }

                string recipe = string.Empty;
                if (RecipeFileManager.Instance.CheckSequenceFileExist(pathName))
                    recipe = RecipeFileManager.Instance.GetSequence(pathName, false);

                if (string.IsNullOrEmpty(recipe))
                {
                    // A PMA or PMB name without a Process or Clean folder gets Process inserted.
                    // For example, "PMA\\Etch1" becomes "PMA\\Process\\Etch1", while
                    // "PMB\\Clean\\C1" is left unchanged.
                    if (pathName.StartsWith("PMA") && !pathName.StartsWith("PMA\\Process") && !pathName.StartsWith("PMA\\Clean"))
                        pathName = pathName.Replace("PMA", "PMA\\Process");
                    if (pathName.StartsWith("PMB") && !pathName.StartsWith("PMB\\Process") && !pathName.StartsWith("PMB\\Clean"))
                        pathName = pathName.Replace("PMB", "PMB\\Process");

                    recipe = RecipeFileManager.Instance.LoadRecipe("", pathName, false);
                }

                ret.Add(recipe);
            }
            catch (Exception ex)
            {
                LOG.Write(ex);
                reason = ex.Message;
                return ret;
            }

            return ret;
        }

        /// <summary>
        /// Flattens every attribute of each /Torrozo/TableSequenceData/Step element into
        /// "STEP{n}/{name}:{value}", with n counting from 1. For example, attribute Recipe="A" on
        /// the second step gives "STEP2/Recipe:A". Invalid XML sets reason and returns what was
        /// collected so far.
        /// </summary>
        public List<string> GetFormattedSequence(string sequenceName, out string reason)
        {
            var ret = new List<string>();
            try
            {
                var recipe = RecipeFileManager.Instance.GetSequence(sequenceName, false);

                XmlDocument xdoc = new XmlDocument();
                xdoc.LoadXml(recipe);

                XmlNodeList steps = xdoc.SelectNodes("/Torrozo/TableSequenceData/Step");

                for (int i = 0; i < steps.Count; i++)
                {
                    XmlElement node = steps[i] as XmlElement;

                    Dictionary<string, string> dicStep = new Dictionary<string, string>();

                    foreach (XmlAttribute attr in node.Attributes)
                    {
                        ret.Add($"STEP{i + 1}/{attr.Name}:{attr.Value}");
                    }
                }
                reason = string.Empty;
            }
            catch (Exception ex)
            {
                LOG.Write(ex);
                reason = ex.Message;
                return ret;
            }
            return ret;
        }


        /// <summary>
        /// Flattens three levels of a /TableRecipeData document: step attributes, attributes of
        /// each child element of a step, and attributes of each grandchild. For example, Temp="300"
        /// on a Heater element inside a Chamber element of step 2 gives
        /// "STEP2/Chamber/Heater/Temp:300".
        /// </summary>
        public List<string> GetFormattedRecipe(string recipeName, out string reason)
        {
            List<string> ret = new List<string>();
            try
            {
                string recipe = RecipeFileManager.Instance.LoadRecipe("", recipeName, false);

                XmlDocument xdoc = new XmlDocument();
                xdoc.LoadXml(recipe);

                XmlNodeList steps = xdoc.SelectNodes("/TableRecipeData/Step");

                for (int i = 0; i < steps.Count; i++)
                {
                    XmlElement node = steps[i] as XmlElement;

                    Dictionary<string, string> dicStep = new Dictionary<string, string>();

                    foreach (XmlAttribute attr in node.Attributes)
                    {
                        ret.Add($"STEP{i + 1}/{attr.Name}:{attr.Value}");
                    }

                    // These foreach loops cast every child node to XmlElement, so a comment or
                    // text child throws InvalidCastException. The catch below then returns the
                    // partial list with reason set to the exception message.
                    foreach (XmlElement module in node.ChildNodes)
                    {
                        foreach (XmlAttribute attr in module.Attributes)
                        {
                            ret.Add($"STEP{i + 1}/{module.Name}/{attr.Name}:{attr.Value}");
                        }

                        foreach (XmlElement equipment in module.ChildNodes)
                        {
                            foreach (XmlAttribute attr in equipment.Attributes)
                            {
                                ret.Add($"STEP{i + 1}/{module.Name}/{equipment.Name}/{attr.Name}:{attr.Value}");
                            }
                        }
                    }
                }
                reason = string.Empty;
            }
            catch (Exception ex)
            {
                LOG.Write(ex);
                reason = ex.Message;
                return ret;
            }
            return ret;
        }
        #endregion

        #region Terminal Message S10F3
        private void Handle_S10F3(SECsPrimaryInEventArgs e)
        {
            try
            {
                LOG.Write("Process host single terminal message");
                // The TEXT item is looked up by name inside the Ln item.
                var terminalMessage = e.Inputs.DataItem["Ln"]["TEXT"].ToString();
                OnReceivedSingleTerminalMessage(terminalMessage);

             
                // The library builds an acknowledge with ACKC10 0 (accepted), and Function is set
                // to 4 so it goes out as S10F4. The catch block sends ACKC10 1 instead.
                var reply = _gem.Services.TerminalDisplay.TerminalDisplayAcknowledge(0);
                reply.Function = 4;
                _gem.SendReply(reply, e.TransactionID);
            }
            catch (Exception ex)
            {
                LOG.Write("Handle_S10F3 Exception: " + ex.Message);

                var reply = _gem.Services.TerminalDisplay.TerminalDisplayAcknowledge(1);
                reply.Function = 4;
                _gem.SendReply(reply, e.TransactionID);
            }
        }
        #endregion

        #region Terminal Message S10F5
        private void Handle_S10F5(SECsPrimaryInEventArgs e)
        {
            try
            {
                LOG.Write("Process host multiple terminal message");
                var terminalMessages = new List<string>();
                var reason = string.Empty;
                // Reads the body as L{TID, L{TEXT…}}. Each line's Value is cast to string, so a
                // line whose value is not a string throws and is acknowledged with ACKC10 1.
                for (int i = 0; i < e.Inputs.DataItem[0][1].Count; i++)
                {
                    terminalMessages.Add((string)e.Inputs.DataItem[0][1][i].Value);
                }

                OnReceivedMultipleTerminalMessage(terminalMessages);

               
                var reply = _gem.Services.TerminalDisplay.TerminalDisplayAcknowledge(0);
                reply.Function = 6;
                _gem.SendReply(reply, e.TransactionID);
            }
            catch (Exception ex)
            {
                LOG.Write("Handle_S10F5 Exception: " + ex.Message);

                var reply = _gem.Services.TerminalDisplay.TerminalDisplayAcknowledge(1);
                reply.Function = 6;
                _gem.SendReply(reply, e.TransactionID);
            }
        }

        /// <summary>
        /// Virtual so a subclass can change how host text is shown. The default raises the
        /// terminal-message event subscribed in Initialize.
        /// </summary>
        protected virtual void OnReceivedSingleTerminalMessage(string terminalMessage)
        {
            EV.Notify("Host", EventTerminalMessage, terminalMessage);
        }

        protected virtual void OnReceivedMultipleTerminalMessage(List<string> terminalMessage)
        {
            // Each line is raised as its own notification, in the order received.
            foreach (var message in terminalMessage)
            {
                EV.Notify("Host", EventTerminalMessage, message);
            }
        }

        #endregion

        /// <summary>
        /// Stops the monitor job first, so no more queued events are sent, and then stops the log
        /// cleaner.
        /// </summary>
        public void Terminate()
        {
            _faMonitorThread.Stop();
            _logCleaner.Stop();
        }

        public void Enable()
        {
            _gem.SetEnable();
        }

        public void Disable()
        {
            _gem.SetDisable();
        }

        /// <summary>
        /// Only queues the item, so the caller never waits on GEM. The item holds references to the
        /// caller's dictionaries, so any changes made to them before the monitor drains the item
        /// are what get sent.
        /// </summary>
        public void NotifyEvent(string eventName, Dictionary<string, string> dvid, Dictionary<string, object> objDvid)
        {
            _lstEvent.Enqueue(new FaEventItem()
            {
                dvid = dvid,
                objDvid = objDvid,
                EventName = eventName,
                IsAlarm = false
            });
        }

        /// <summary>
        /// Same as NotifyEvent, but the item is flagged as an alarm and carries the alarm text that
        /// SetAlarm writes into the alarm's description.
        /// </summary>
        public void NotifyAlarm(string alarmName, Dictionary<string, string> dvid, Dictionary<string, object> objDvid, string text)
        {
            _lstEvent.Enqueue(new FaEventItem()
            {
                dvid = dvid,
                objDvid = objDvid,
                EventName = alarmName,
                IsAlarm = true,
                Text = text
            });
        }

        public void NotifyEvent(string eventName, Dictionary<string, string> dvid)
        {
            _lstEvent.Enqueue(new FaEventItem()
            {
                dvid = dvid,
                EventName = eventName,
                IsAlarm = false
            });
        }

        public void NotifyAlarm(string alarmName, Dictionary<string, string> dvid, string text)
        {
            _lstEvent.Enqueue(new FaEventItem
            {
                dvid = dvid,
                EventName = alarmName,
                IsAlarm = true,
                Text = text
            });
        }

        /// <summary>
        /// Runs on a thread-pool task that nobody waits for, so the call returns before the control
        /// state changes. Two calls made in quick succession are not guaranteed to run in order.
        /// </summary>
        public void SetLocalControl()
        {
            Task.Factory.StartNew(() =>
            {
                _gem.SetLocal();
            });
        }

        public void SetRemoteControl()
        {
            Task.Factory.StartNew(() =>
            {
                _gem.SetRemote();
            });
        }

        /// <summary>
        /// Writes the SpoolEnabled EC as the text "true" or "false", the form IsSpoolingEnable
        /// reads back with Convert.ToBoolean.
        /// </summary>
        public void SetEnableSpooling()
        {
            Task.Factory.StartNew(() =>
            {
                _gem.SetAttribute(GEMVariables.SpoolEnabled, AttributeType.EC, "true");
            });
        }

        public void SetDisableSpooling()
        {
            Task.Factory.StartNew(() =>
            {
                _gem.SetAttribute(GEMVariables.SpoolEnabled, AttributeType.EC, "false");
            });
        }

        /// <summary>
        /// Each pass first copies all status variables, then drains the whole queue. For each item
        /// it writes the string DVs, then the object DVs, then the EventName DV, and finally sends
        /// either the alarm or the collection event. An exception ends the pass: the item being
        /// handled is already dequeued and is dropped, and the rest wait for the next pass. It
        /// returns true even after an exception.
        /// </summary>
        public bool MonitorFaTask()
        {
            try
            {
                SynchronizeSVIDValue();

                FaEventItem item;
                while (_lstEvent.TryDequeue(out item))
                {
                    // Dictionary values here are strings, so the string overload of SetDVIDValue
                    // is chosen. The objDvid loop below uses the object overload.
                    if (item.dvid != null)
                    {
                        foreach (var i in item.dvid)
                        {
                            SetDVIDValue(i.Key, i.Value);
                        }
                    }

                    if (item.objDvid != null)
                    {
                        foreach (var i in item.objDvid)
                        {
                            SetDVIDValue(i.Key, i.Value);
                        }
                    }

                    // Written last, so an EventName entry in either dictionary is overwritten by
                    // the item's own name.
                    SetDVIDValue("EventName", item.EventName);

                    if (item.IsAlarm)
                    {
                        // SetAlarm waits for its task, so the alarm goes out with this item's DVs.
                        SetAlarm(item.EventName, item.Text);
                    }
                    else
                    {
                        SendEvent(item.EventName);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                //ignore it
            }
            return true;
        }

        private void OnCommunicationStateChanged(object sender, SECsEventArgs e)
        {
            switch (_gem.CommunicationState)
            {
                case CommunicationState.Communicating:
                    {
                        // Each flag is used only if the key exists, so a missing key leaves the
                        // state alone instead of failing the lookup. Online is requested before
                        // Remote.
                        if (SC.ContainsItem("System.FA.DefaultToOnline") && SC.GetValue<bool>("System.FA.DefaultToOnline")) _gem.SetOnline();
                        if (SC.ContainsItem("System.FA.DefaultToRemote") && SC.GetValue<bool>("System.FA.DefaultToRemote")) _gem.SetRemote();
                        break;
                    }
            }
        }

        public void SendTerminalMessageToHost(string message)
        {
            // notConnected is true if the link is down, if the state is Disabled or WaitDelay, or
            // if it is NotCommunicating. Being connected and Communicating gives false, and the
            // message is sent.
            bool notConnected = !(_gem.IsConnected
                              && _gem.CommunicationState != CommunicationState.Disabled
                              && _gem.CommunicationState != CommunicationState.WaitDelay)
                            || _gem.CommunicationState == CommunicationState.NotCommunicating;

            if(notConnected)
            {
                EV.PostWarningLog("FA", "Host not connected, send terminal message failed.");
                return;
            }

            LOG.Write("Send terminal message to host:" + message);
            // The send runs on a task that nobody waits for, so a send failure never reaches the
            // caller.
            Task.Factory.StartNew(() =>
            {
                var terminalRequest = _gem.Services.TerminalDisplay.TerminalRequest(message);
                _gem.Send(terminalRequest);
            });
        }

        /// <summary>
        /// set all svid value
        /// </summary>
        public void SynchronizeSVIDValue()
        {
            try
            {
                foreach (SVID svid in _gem.EquipmentModel.StatusVariables.SVIDCollection)
                {
                    if (svid == null) continue;
                    if (_systemBuildInVariables.Contains(svid.logicalName)) continue;
                    if (svid.valueType == SECSFormats.List)
                    {
                        var values = _equipment.GetListSvidValue(svid.logicalName);
                        if (values != null && values.Count > 0)
                        {
                            var item = new SECsDataItem(SECsFormat.List);
                            foreach (var value in values)
                            {
                                item.Add(value, value);
                            }
                            _gem.SetListAttribute(svid.logicalName, AttributeType.SV, item);
                        }
                        else
                        {
                            var item = new SECsDataItem(SECsFormat.List);
                            item.Clear();
                            _gem.SetListAttribute(svid.logicalName, AttributeType.SV, item);
                        }
                    }
                    else
                    {
                        string value = _equipment.GetSvidValue(svid.logicalName);
                        // An empty or null scalar value is skipped, so the SV keeps its previous
                        // value. Boolean SVs are normalised first, for example "0" to "False" and
                        // "1" to "True".
                        if (!string.IsNullOrEmpty(value))
                        {
                            if (svid.valueType == SECSFormats.Boolean) value = ConvertToBoolean(value).ToString();
                            _gem.SetAttribute(svid.logicalName, AttributeType.SV, value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Write("Synchronize FA Model Data exception:" + ex.Message);
            }
        }

        /// <summary>
        /// Returns false and sets nothing when the value is null, the model is not loaded, or the
        /// name is not a defined DV. RecipeStepEndDataSummary must hold a List of FdcDataItem;
        /// anything else throws on the cast. Each entry becomes a list of seven named text items.
        /// All other values are written as Convert.ToString text, with Boolean DVs normalised
        /// first.
        /// </summary>
        private bool SetDVIDValue(string localName, object value)
        {
            if (value == null)
            {
                return false;
            }

            if (_gem.EquipmentModel == null || !_gem.EquipmentModel.DataVariables.DVIDCollection.IsExistLogicalName(localName))
            {
                return false;
            }

            // The loop only looks up the matching definition to learn its type, and break stops at
            // the first match.
            foreach (VariableType svid in _gem.EquipmentModel.DataVariables.DVIDCollection)
            {
                if (svid.logicalName == localName)
                {
                    if (localName == "RecipeStepEndDataSummary")
                    {
                        List<MECF.Framework.Common.CommonData.FdcDataItem> vData = (List<MECF.Framework.Common.CommonData.FdcDataItem>)value;
                        var dvidItem = new SECsDataItem(SECsFormat.List);

                        foreach (var item in vData)
                        {
                            var dataItem = new SECsDataItem(SECsFormat.List);
                            dataItem.Add("Process item", item.Name);
                            dataItem.Add("Min", item.MinValue.ToString());
                            dataItem.Add("Max", item.MaxValue.ToString());
                            dataItem.Add("Mean", item.MeanValue.ToString());
                            dataItem.Add("SetPoint", item.SetPoint.ToString());
                            dataItem.Add("Std", item.StdValue.ToString());
                            dataItem.Add("SampleCount", item.SampleCount.ToString());

                            dvidItem.Add(dataItem);
                        }
                        _gem.SetListAttribute(localName, AttributeType.DV, dvidItem);
                        return true;
                    }
                    else
                    {
                        if (svid.valueType == SECSFormats.Boolean)
                        {
                            value = ConvertToBoolean(Convert.ToString(value)).ToString();
                        }
                        break;
                    }
                }
            }
            _gem.SetAttribute(localName, AttributeType.DV, Convert.ToString(value));
            return true;
        }

        /// <summary>
        /// String version of the DV setter with the same checks. It has no list case, so a string
        /// value for RecipeStepEndDataSummary is written as plain text.
        /// </summary>
        private bool SetDVIDValue(string localName, string value)
        {
            if (value == null)
            {
                return false;
            }

            if (_gem.EquipmentModel == null || !_gem.EquipmentModel.DataVariables.DVIDCollection.IsExistLogicalName(localName))
            {
                return false;
            }

            foreach (VariableType svid in _gem.EquipmentModel.DataVariables.DVIDCollection)
            {
                if (svid.logicalName == localName)
                {
                    if (svid.valueType == SECSFormats.Boolean)
                    {
                        value = ConvertToBoolean(value).ToString();
                    }
                    break;
                }
            }
            _gem.SetAttribute(localName, AttributeType.DV, value);
            return true;
        }

        /// <summary>
        /// Refuses rooted paths and any segment that is ".." after trimming, with either slash
        /// counting as a separator. "PMA\\Etch1" passes, while "C:\\r" and "PMA\\ ..\\x" fail. A
        /// null or empty name passes.
        /// </summary>
        private static bool IsRelativeRecipeName(string name)
        {
            if (string.IsNullOrEmpty(name)) return true;
            if (System.IO.Path.IsPathRooted(name)) return false;
            foreach (var part in name.Split('\\', '/'))
            {
                if (part.Trim() == "..") return false;
            }
            return true;
        }

        /// <summary>
        /// Only "0" and "false" in any case give false; every other text, including "" and "no",
        /// gives true. For example, "FALSE" gives false and "2" gives true. A null value throws at
        /// ToLower.
        /// </summary>
        private bool ConvertToBoolean(string value)
        {
            if (value == "0" || value.ToLower() == "false") return false;
            return true;
        }

        /// <summary>
        /// The event is sent only if it is in the library's enabled list. Otherwise it is dropped
        /// without any log. Exceptions are logged and not rethrown.
        /// </summary>
        private void SendEvent(string eventName)
        {
            try
            {
                if (_gem.EquipmentModel != null)
                {
                    var events = _gem.GetAllEnabledEvents();
                    if (events.Contains(eventName))
                    {
                        _gem.SendCollectionEvent(eventName);
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Write("SendEvent Error:" + e.Message);
            }
        }

        /// <summary>
        /// Alarms not in the enabled list are skipped. For an enabled alarm, the text is written
        /// into its model description before the alarm is set, so the report carries that text.
        /// Exceptions inside the task come back from Wait as an AggregateException.
        /// </summary>
        public void SetAlarm(string alarmTag, string text)
        {
            Task.Factory.StartNew(() =>
            {
                var alarmEnabled = _gem.GetAllEnabledAlarms();
                if (alarmEnabled.Contains(alarmTag))
                {
                    _gem.EquipmentModel.Alarms[alarmTag].description = text;
                    _gem.SetAlarm(alarmTag);
                }
            }).Wait();
        }

        /// <summary>
        /// Clears the named alarm if it is currently set. A null or empty tag clears every set
        /// alarm one by one. Exceptions are logged, not rethrown.
        /// </summary>
        public void ClearAlarm(string alarmTag)
        {
            try
            {
                var alarmSet = _gem.GetAllSetAlarms();

                if (alarmSet != null && alarmSet.Count > 0)
                    if (alarmSet.Contains(alarmTag)) _gem.ClearAlarm(alarmTag);

                if (string.IsNullOrEmpty(alarmTag))
                {
                    foreach (var alarm in alarmSet)
                    {
                        _gem.ClearAlarm(alarm.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                LOG.Write("Clear Alarm Error : " + e.Message);
            }
        }
    }
}
