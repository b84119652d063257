/*
 * Drives one EFEM load port and mirrors its state for the rest of the system. Each command method
 * checks the IsLoaded, IsBusy and IsError guards it needs, marks the port busy and passes the
 * request to the shared Efem controller. The matching public On... handler then clears busy,
 * records success or error, updates the clamp, load and map flags, and raises a port-specific
 * notification through the nested LoadPortFACallback. HandleEvent takes asynchronous reports: a
 * mapping result rebuilds the per-slot wafer records, and a status word tracks wafer size,
 * cassette arrival and removal, protrusion and hardware error. Values are published to the data
 * center through getters registered in the constructor, which read the properties each time they
 * are queried.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Torrozo.Core.Common;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.Util;
using Torrozo.Sorter.Common;
using MECF.Framework.Common.CommonData;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using VirgoCommon;
using VirgoRT.Device;
using VirgoRT.Device.YASKAWA;
using VirgoRT.Devices.YASKAWA;
using VirgoRT.Modules;
using static VirgoRT.Modules.EfemEntity;

namespace VirgoRT.Devices.EFEM
{
    /// <summary>
    /// Each instance serves the single ModuleName passed to the constructor. IsBusy and IsError
    /// form a small gate: the guarded commands refuse to start while either is set. Success
    /// handlers clear both flags and failure handlers set IsError, so after a failure only Home or
    /// a later success handler reopens the gate.
    /// </summary>
    internal sealed class Loadport : ILoadport
    {
        #region Properties

        public OnlineFlag OnlineFlag { get; set; }
        public ModuleName Module { get; set; }
        public DeviceState Status { get; set; }
        public WaferSize WaferSize { get; set; }
        public WaferStatus[] WaferInfo { get; set; }
        public bool HasCassette { get; set; }
        public bool Protrusion { get; set; }
        public bool IsMapped { get; set; }
        public bool JobDone { get; set; }
        /// <summary>
        /// Restarted by NoteJobComplete and read by the NotifyJobDone data getter to limit how long
        /// the job-done signal stays true.
        /// </summary>
        public Stopwatch TimerNotifyJobDone { get; set; }

        /// <summary>
        /// True when thickness checking is turned off in configuration, or when a type has been
        /// chosen through SetThick or SetThin. It turns false again whenever a cassette arrives or
        /// leaves, because HandleEvent clears _waferThicknessType at that point.
        /// </summary>
        public bool IsThicknessValid { get { return !_enableThickness || !string.IsNullOrEmpty(_waferThicknessType); } }
        public string ThicknessType { get { return _waferThicknessType; } }
        public bool IsClamped { get; set; }
        public bool IsLoaded { get; set; }
        public string CarrierId { get; set; }
        public string SmartTag { get; set; }
        public string LotId { get; set; }
        public bool IsBusy { get; set; }
        public bool IsError { get; set; }
        public string SlotMap
        {
            // The map is rebuilt from WaferManager on every read, not cached. For example, slot
            // statuses 1, 0, 0, ... give "100...". Each slot contributes the decimal text of its
            // status value, so a status of 10 or more would make the string longer than 25
            // characters.
            get
            {
                for (int i = 0; i < 25; i++)
                {
                    // Slots are indexed 0 to 24 here, the same indexing HandleEvent uses when it
                    // creates and deletes wafers.
                    _slotMap[i] = ((int)WaferManager.Instance.GetWafer(Module, i).Status).ToString();
                }
                return string.Join("", _slotMap);
            }
        }
        /// <summary>
        /// Scratch buffer reused by every SlotMap read. Only the joined string returned by the
        /// getter reaches callers.
        /// </summary>
        private string[] _slotMap = new string[25];

        /// <summary>
        /// Both ports' event names are declared in every instance. HandleEvent picks the Port1 or
        /// Port2 name by comparing the module with LoadPort1.
        /// </summary>
        private string Port1CassetteArrive = "Port1CassetteArrive";
        private string Port1CassetteRemoved = "Port1CassetteRemoved";

        private string Port1MappingComplete = "Port1MappingComplete";
        private string Port1MappingFailed = "Port1MappingFailed";

        private string Port2CassetteArrive = "Port2CassetteArrive";
        private string Port2CassetteRemoved = "Port2CassetteRemoved";

        private string Port2MappingComplete = "Port2MappingComplete";
        private string Port2MappingFailed = "Port2MappingFailed";

        private string AlarmWaferProtrude = "WaferProtrude";
        #endregion

        #region ctor
        private readonly Efem _controller;
        /// <summary>
        /// Each Loadport creates its own callback helper, and that helper registers its full set of
        /// Port1 and Port2 events in its constructor.
        /// </summary>
        private LoadPortFACallback _faCallback = new LoadPortFACallback();

        public Loadport(ModuleName mod, Efem efem)
        {
            Module = mod;
            _controller = efem;
            TimerNotifyJobDone = new Stopwatch();

            // Read once at construction, so a later change to this setting does not affect
            // IsThicknessValid for an existing instance.
            _enableThickness = SC.GetValue<bool>("System.WaferThickness.EnableThickness");

            // Registers the cassette and mapping event names with the event system so that
            // HandleEvent can raise them later with EV.Notify.
            EV.Subscribe(new EventItem("Event", Port1CassetteArrive, Port1CassetteArrive));
            EV.Subscribe(new EventItem("Event", Port1CassetteRemoved, Port1CassetteRemoved));
            EV.Subscribe(new EventItem("Event", Port1MappingComplete, Port1MappingComplete));
            EV.Subscribe(new EventItem("Event", Port1MappingFailed, Port1MappingFailed));

            EV.Subscribe(new EventItem("Event", Port2CassetteArrive, Port2CassetteArrive));
            EV.Subscribe(new EventItem("Event", Port2CassetteRemoved, Port2CassetteRemoved));
            EV.Subscribe(new EventItem("Event", Port2MappingComplete, Port2MappingComplete));
            EV.Subscribe(new EventItem("Event", Port2MappingFailed, Port2MappingFailed));

            // The protrusion event is the only one here registered at alarm level. HandleEvent
            // raises it whenever a status report shows protrusion.
            EV.Subscribe(new EventItem("Event", AlarmWaferProtrude, "Wafer protrude", EventLevel.Alarm));

            // Each data key is prefixed with the module name, for example "LoadPort1.WaferSize".
            // The lambdas read the current property value each time the key is queried.
            DATA.Subscribe(string.Format("{0}.WaferSize", mod), () => WaferSize.ToString());
            // Cassette state is derived only from HasCassette: Normal when a cassette is present,
            // Absent otherwise.
            DATA.Subscribe(string.Format("{0}.CassetteState", mod), () => HasCassette ? LoadportCassetteState.Normal : LoadportCassetteState.Absent);
            DATA.Subscribe(string.Format("{0}.CassettePresent", mod), () => HasCassette ? 1 : 0);
            // Each query of this key goes through the SlotMap getter and therefore through 25
            // WaferManager lookups.
            DATA.Subscribe(string.Format("{0}.SlotMap", mod), () => SlotMap);
            DATA.Subscribe(string.Format("{0}.IsWaferProtrude", mod), () => Protrusion ? 1 : 0);
            DATA.Subscribe(string.Format("{0}.JobDone", mod), () => JobDone);
            // Gives a job-done signal with a time limit, driven by NoteJobComplete and
            // TimerNotifyJobDone.
            DATA.Subscribe(string.Format("{0}.NotifyJobDone", mod), () =>
            {
                // No signal unless a job has completed and the cassette is still on the port.
                // Removing the cassette also resets JobDone in HandleEvent.
                if (!JobDone || !HasCassette)
                    return false;

                // With BuzzerTimeWhenJobDone = 10, the signal is true for the first 10000 ms after
                // NoteJobComplete and false afterwards. A negative setting skips this limit, so
                // the signal stays true until JobDone is cleared or the cassette leaves.
                if (SC.GetValue<int>("System.Job.BuzzerTimeWhenJobDone") >= 0 &&
                    TimerNotifyJobDone.ElapsedMilliseconds > SC.GetValue<int>("System.Job.BuzzerTimeWhenJobDone") * 1000)
                    return false;

                // Reaching this line means JobDone is true.
                return JobDone;
            }
            );
            DATA.Subscribe(string.Format("{0}.IsMapped", mod), () => IsMapped);
            DATA.Subscribe(string.Format("{0}.IsLoaded", mod), () => IsLoaded);
            DATA.Subscribe(string.Format("{0}.IsClamped", mod), () => IsClamped);
            DATA.Subscribe(string.Format("{0}.CarrierId", mod), () => CarrierId);
            DATA.Subscribe(string.Format("{0}.SmartTag", mod), () => SmartTag);
            // Registered with Module rather than mod, which hold the same value at this point.
            DATA.Subscribe(string.Format("{0}.WaferThicknessType", Module), () => _waferThicknessType);

            // Both operations ignore their arguments and always report success. Errors inside
            // SetThick or SetThin are not turned into a false result here.
            OP.Subscribe(string.Format("{0}.SetThick", Module), (string cmd, object[] args) => { SetThick(); return true; });
            OP.Subscribe(string.Format("{0}.SetThin", Module), (string cmd, object[] args) => { SetThin(); return true; });
        }
        /// <summary>
        /// Forces the port into the error state and releases busy. Guarded commands then stay
        /// blocked until Home or a success handler clears IsError.
        /// </summary>
        public void OnError()
        {
            IsError = true;
            IsBusy = false;
        }


        #endregion

        #region SetThick and SetThin wafer thickness type

        /// <summary>
        /// Set only in the constructor, from configuration.
        /// </summary>
        private bool _enableThickness;
        /// <summary>
        /// Holds "Thick", "Thin", or "" after a cassette arrives or leaves. Before any of these
        /// happens it is null, which IsThicknessValid treats the same as empty.
        /// </summary>
        private string _waferThicknessType;
        /// <summary>
        /// Updates three places in order: the in-memory type used by IsThicknessValid and the data
        /// key, the per-module configuration item, and the controller command. SetThin follows the
        /// same steps.
        /// </summary>
        public void SetThick()
        {
            _waferThicknessType = "Thick";
            // The key is built from the module name, for example
            // "System.WaferThickness.LoadPort1WaferThicknessType".
            SC.SetItemValue(string.Format("System.WaferThickness.{0}WaferThicknessType", Module), _waferThicknessType);
            // Sent without checking IsBusy or IsError.
            _controller.SetThick(Module);
        }

        public void SetThin()
        {
            _waferThicknessType = "Thin";
            SC.SetItemValue(string.Format("System.WaferThickness.{0}WaferThicknessType", Module), _waferThicknessType);
            _controller.SetThin(Module);
        }
        #endregion

        #region Home
        /// <summary>
        /// Starts a home cycle. OnHomed or OnHomeFailed completes it.
        /// </summary>
        public void Home()
        {
            // Home is rejected only while busy. Unlike the other commands it is allowed in the
            // error state: the error is cleared as the home starts (OnHomeFailed sets it again).
            if (IsBusy)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is busy can not home", Module));
                return;
            }

            IsError = false;
            IsBusy = true;
            _controller.Home(Module);
        }

        /// <summary>
        /// Clears JobDone without touching the timer. NoteJobComplete restarts the timer when the
        /// job ends.
        /// </summary>
        public void NoteJobStart()
        {
        JobDone = false;
        }

        /// <summary>
        /// The timer is restarted before JobDone is set, so the NotifyJobDone getter never sees
        /// JobDone true together with an elapsed time left over from an earlier job.
        /// </summary>
        public void NoteJobComplete()
        {
            TimerNotifyJobDone.Restart();
            JobDone = true;
        }

        /// <summary>
        /// The data argument is not used. The failure only sets the error flag and releases busy,
        /// and no notification is raised.
        /// </summary>
        public void OnHomeFailed(string data)
        {
            IsError = true;
            IsBusy = false;
        }

        /// <summary>
        /// A successful home resets the port to the unloaded, unclamped and unmapped state, besides
        /// clearing busy and error.
        /// </summary>
        public void OnHomed()
        {
            IsError = false;
            IsBusy = false;
            IsClamped = false;
            IsLoaded = false;
            IsMapped = false;
        }
        #endregion

        #region Load
        /// <summary>
        /// The guards are checked in order: already loaded (warning log), then busy, then error
        /// (info logs). The first one that matches rejects the command.
        /// </summary>
        public void Load()
        {
            if (IsLoaded)
            {
                EV.PostWarningLog(Module.ToString(), string.Format("{0} is loaded, can not load", Module));
                return;
            }

            if (IsBusy)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is busy, can not load", Module));
                return;
            }

            if (IsError)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is error, can not load", Module));
                return;
            }

            // Busy is set before the controller call, so a second command issued before the
            // completion handler runs is rejected.
            IsBusy = true;
            _controller.Load(Module);
        }

        /// <summary>
        /// Not gated by IsBusy or IsError and does not change either flag. It only logs and
        /// forwards the reset to the controller.
        /// </summary>
        public void LPReset()
        {
            EV.PostWarningLog(Module.ToString(), string.Format("{0} begin reset",Module));
            _controller.LPReset(Module);
        }

        /// <summary>
        /// Sets the error flag and raises the port's LoadFailed event with its PortID.
        /// </summary>
        public void OnLoadFailed(string data)
        {
            IsError = true;
            IsBusy = false;
            _faCallback.LoadFailed(this);
        }

        /// <summary>
        /// A successful load also marks the port as mapped, before the LoadComplete notification is
        /// raised.
        /// </summary>
        public void OnLoaded()
        {
            IsError = false;
            IsBusy = false;
            IsLoaded = true;
            IsMapped = true;
            _faCallback.LoadComplete(this);
        }
        #endregion

        #region Unload
        /// <summary>
        /// Mirrors Load: the command is rejected unless the port is loaded, and also while it is
        /// busy or in error.
        /// </summary>
        public void Unload()
        {
            if (!IsLoaded)
            {
                EV.PostWarningLog(Module.ToString(), string.Format("{0} is not loaded, can not unload", Module));
                return;
            }

            if (IsBusy)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is busy can not unload", Module));
                return;
            }

            if (IsError)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is error can not unload", Module));
                return;
            }

            IsBusy = true;
            _controller.Unload(Module);
        }


        /// <summary>
        /// Sets the error flag and raises the port's UnloadFailed event.
        /// </summary>
        public void OnUnloadFailed(string data)
        {
            IsError = true;
            IsBusy = false;
            _faCallback.UnloadFailed(this);
        }

        /// <summary>
        /// Clears the loaded and mapped flags. The UnloadComplete event is raised here only when
        /// EFEM.AutoUnlockAfterUnload is enabled.
        /// </summary>
        public void OnUnloaded()
        {
            IsBusy = false;
            IsError = false;
            IsLoaded = false;
            IsMapped = false;
            if (SC.GetValue<bool>("EFEM.AutoUnlockAfterUnload"))
            {
                _faCallback.UnloadComplete(this);
            }
            else
            {
                //operator will manually unlock cassette by clicking unlock button in cimetrix's ECD
            }
        }
        #endregion

        #region Dock
        /// <summary>
        /// Dock, Undock, Clamp and Unclamp follow the same gate: each is refused while busy or in
        /// error, otherwise it sets IsBusy and forwards to the controller.
        /// </summary>
        public void Dock()
        {
            if (IsBusy)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is busy can not dock", Module));
                return;
            }

            if (IsError)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is error can not dock", Module));
                return;
            }

            IsBusy = true;
            _controller.Dock(Module);
        }

        /// <summary>
        /// Only clears the busy and error flags. No notification and no other state changes.
        /// </summary>
        public void OnDocked()
        {
            IsBusy = false;
            IsError = false;
        }

        /// <summary>
        /// Sets the error flag. No notification is raised for a dock failure.
        /// </summary>
        public void OnDockFailed(string data)
        {
            IsError = true;
            IsBusy = false;
        }
        #endregion

        #region Undock
        /// <summary>
        /// Same gate and completion pattern as Dock.
        /// </summary>
        public void Undock()
        {
            if (IsBusy)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is busy can not undock", Module));
                return;
            }

            if (IsError)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is error can not undock", Module));
                return;
            }

            IsBusy = true;
            _controller.Undock(Module);
        }

        public void OnUndocked()
        {
            IsBusy = false;
            IsError = false;
        }

        public void OnUndockFailed(string data)
        {
            IsError = true;
            IsBusy = false;
        }

        /// <summary>
        /// The isUnloadClamp flag is passed through to the controller. The completion handler
        /// receives it again and uses it to pick which event to raise.
        /// </summary>
        public void Clamp(bool isUnloadClamp)
        {
            if (IsBusy)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is busy can not clamp", Module));
                return;
            }

            if (IsError)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is error can not clamp", Module));
                return;
            }

            IsBusy = true;
            _controller.Clamp(Module,isUnloadClamp);
        }

        /// <summary>
        /// Marks the port clamped whichever way the clamp was requested.
        /// </summary>
        public void OnClamped(bool isUnloadClamp)
        {
            IsBusy = false;
            IsError = false;
            IsClamped = true;
            // A clamp made as part of an unload raises UnloadComplete instead of Clamped. This is
            // the other place besides OnUnloaded that raises that event.
            if (isUnloadClamp)
            {
                _faCallback.UnloadComplete(this);
            }
            else
            {
                _faCallback.Clamped(this);
            }
        }

        /// <summary>
        /// Sets the error flag. No notification is raised for a clamp failure.
        /// </summary>
        public void OnClampFailed(string data)
        {
            IsError = true;
            IsBusy = false;
        }
        #endregion

        #region Unclamp
        /// <summary>
        /// Same gate and completion pattern as Clamp.
        /// </summary>
        public void Unclamp()
        {
            if (IsBusy)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is busy can not unclamp", Module));
                return;
            }

            if (IsError)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is error can not unclamp", Module));
                return;
            }

            IsBusy = true;
            _controller.Unclamp(Module);
        }

        /// <summary>
        /// Clears the clamped flag and raises the port's Unclamped event.
        /// </summary>
        public void OnUnclamped()
        {
            IsBusy = false;
            IsError = false;
            IsClamped = false;
            _faCallback.Unclamped(this);
        }

        public void OnUnclampFailed(string data)
        {
            IsError = true;
            IsBusy = false;
        }
        #endregion

        #region Map
        /// <summary>
        /// Queues a MapAction on the controller instead of calling it directly, and does not check
        /// or change IsBusy or IsError. The mapping result comes back through HandleEvent.
        /// </summary>
        public void Map()
        {
            var action = new MapAction(_controller, Module);
            _controller.AddAction(action);
        }
        #endregion

        #region Read. Write Carrier ID
        /// <summary>
        /// Same gate as the other commands. The result comes back through OnCarrierIDRead or
        /// OnCarrierIDReadFailed.
        /// </summary>
        public void ReadCarrierID()
        {
            if (IsBusy)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is busy can not read carrier ID", Module));
                return;
            }

            if (IsError)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is error can not read carrier ID", Module));
                return;
            }

            IsBusy = true;
            _controller.ReadCarrierId(Module);
        }

        /// <summary>
        /// Parses a reply such as "CST:A123 LOT:L9" into CarrierId "A123" and LotId "L9", and keeps
        /// the whole reply as SmartTag.
        /// </summary>
        public void OnCarrierIDRead(string data)
        {
            IsBusy = false;
            IsError = false;
            // Splitting on spaces, tabs and line breaks makes each "KEY:value" pair its own token.
            // Empty tokens are dropped.
            var lines = data.Split(new string[] { " ", "\t", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            // CarrierId is cleared before parsing, so only a CST token from this reply can set it.
            CarrierId = "";
            foreach (var line in lines)
            {
                // A token that is exactly "CST:" or "LOT:" is ignored. If the same key appears
                // more than once, the last one wins.
                if (line.StartsWith("CST:") && line.Length > 4) CarrierId = line.Substring(4).Trim();
                // LotId is not cleared beforehand, so a reply without a LOT token leaves the
                // previous lot id in place.
                if (line.StartsWith("LOT:") && line.Length > 4) LotId = line.Substring(4).Trim();
            }

            // With no usable CST token, the raw reply becomes the carrier id. For example, "ABC"
            // gives CarrierId "ABC".
            if (string.IsNullOrEmpty(CarrierId))
            {
                CarrierId = data;
            }

            // SmartTag always keeps the unparsed reply. IDRead sends CarrierId and LotId, while
            // the TagData events send SmartTag.
            SmartTag = data;

            _faCallback.IDRead(this);
        }

        /// <summary>
        /// Sets the error flag and raises ReadIDFailed with only the PortID.
        /// </summary>
        public void OnCarrierIDReadFailed(string data)
        {
            IsError = true;
            IsBusy = false;
            _faCallback.ReadIDFailed(this);
        }

        /// <summary>
        /// The id is handed to the controller as given. CarrierId is updated from the controller's
        /// reply in OnCarrierIDWrite, not from this argument.
        /// </summary>
        public void WriteCarrierID(string id)
        {
            if (IsBusy)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is busy can not write carrier ID", Module));
                return;
            }

            if (IsError)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is error can not write carrier ID", Module));
                return;
            }

            IsBusy = true;
            _controller.WriteCarrierId(Module, id);
        }

        /// <summary>
        /// Parses the reply the same way as OnCarrierIDRead but looks only for the CST token. LotId
        /// is left unchanged.
        /// </summary>
        public void OnCarrierIDWrite(string data)
        {
            IsBusy = false;
            IsError = false;
            var lines = data.Split(new string[] { " ", "\t", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            CarrierId = "";
            foreach (var line in lines)
            {
                // The value after "CST:" is used as it is, without Trim.
                if (line.StartsWith("CST:") && line.Length > 4) CarrierId = line.Substring(4);
            }
            if (string.IsNullOrEmpty(CarrierId))
            {
                CarrierId = data;
            }
            SmartTag = data;
            _faCallback.IDWrite(this);
        }

        /// <summary>
        /// Sets the error flag and raises WriteIDFailed.
        /// </summary>
        public void OnCarrierIDWriteFailed(string data)
        {
            IsError = true;
            IsBusy = false;
            _faCallback.WriteIDFailed(this);
        }


        #endregion

        #region Status reported

        /// <summary>
        /// Handles two report types: slot mapping results and load port status changes. Any other
        /// command type falls through the switch and is ignored.
        /// </summary>
        public void HandleEvent(EfemEventArgs eArg)
        {
            switch (eArg.CommandType)
            {
                // DataList[0] holds one digit per slot, for slot index 0 upward.
                case EfemOperation.Mapping:
                    string slotmap = eArg.DataList[0];
                    bool bMapSuccessSlot = true;

                    // Each character is handled on its own, so the number of slots processed
                    // equals the length of the map string.
                    for (byte i = 0; i < slotmap.Length; i++)
                    {
                        // int.Parse throws on a character that is not a digit, which stops the
                        // whole mapping update at that slot.
                        int nStatus = int.Parse(slotmap.Substring(i, 1));
                        // Digit codes are folded into enum values: 7 to 9 become CrossSlotted, 2
                        // to 6 become Double, and 0 or 1 are cast directly. For example, '9'
                        // becomes CrossSlotted and '3' becomes Double.
                        if (nStatus >= 7)
                            nStatus = (int)WaferStatus.CrossSlotted;
                        else if (nStatus >= 2)
                        {
                            nStatus = (int)WaferStatus.Double;
                        }

                        WaferStatus status = (WaferStatus)nStatus;
                        // The slot takes the size last reported by LPStatusChanged, whether or not
                        // a wafer is found in it.
                        WaferManager.Instance.UpdateWaferSize(Module, i, WaferSize);

                        // An occupied slot gets a new wafer record. An empty slot's record is
                        // deleted further down.
                        if (status != WaferStatus.None)
                        {
                            // A comma list of sizes without the "WS" prefix. For example,
                            // "200,450" is compared as "WS200" and "WS450".
                            string unSupportedByLp = SC.GetStringValue("System.LPSlot1UnSupportedWaferSize");
                            // Applies only to the first slot (index 0). If the current WaferSize
                            // is in the list, a wafer found there is recorded as NotSupported
                            // instead of its mapped status.
                            if (i == 0 &&
                                !string.IsNullOrWhiteSpace(unSupportedByLp) &&
                                unSupportedByLp.Split(',').Select(p => "WS" + p).Contains(WaferSize.ToString()))
                            {
                                EV.PostWarningLog(Module.ToString(), string.Format("Wafer on Slot {0} {1} is not supported.", (i + 1), WaferSize));
                                status = WaferStatus.NotSupported;
                            }

                            // Created with the final status, which already includes the
                            // NotSupported override.
                            WaferManager.Instance.CreateWafer(Module, i, status);

                            // Any status other than Exist, including NotSupported, Double and
                            // CrossSlotted, marks the whole map as failed.
                            if (status == WaferStatus.Exist)
                            {
                                EV.PostInfoLog(Module.ToString(), string.Format("Found Wafer on Slot {0} {1}", (i + 1), WaferSize));
                            }
                            else
                            {
                                // Once any slot has cleared this flag it stays false, so a single
                                // bad slot makes the map report as failed.
                                bMapSuccessSlot = false;
                                EV.PostWarningLog(Module.ToString(), string.Format("Found {0} Wafer on Slot {1} {2}", status, (i + 1), WaferSize));
                            }
                        }
                        else
                        {
                            // Deletes one wafer record at this slot index.
                            WaferManager.Instance.DeleteWafer(Module, i, 1);
                        }
                    }

                    // Both outcomes carry the raw slot map and a PortID of "1" or "2".
                    var mapArgs = new SerializableDictionary<string, string>();
                    mapArgs["SlotMap"] = slotmap;
                    // Any module other than LoadPort1 is reported as port "2".
                    mapArgs["PortID"] = Module == ModuleName.LoadPort1 ? "1" : "2";
                    if (bMapSuccessSlot)
                    {
                        //mapComplete slot 1 to 25
                        EV.Notify(Module == ModuleName.LoadPort1 ? Port1MappingComplete : Port2MappingComplete, mapArgs);
                    }
                    else
                    {
                        //MapFail badslot
                        EV.Notify(Module == ModuleName.LoadPort1 ? Port1MappingFailed : Port2MappingFailed, mapArgs);
                    }

                    // The port is marked mapped even when the failure event was sent.
                    IsMapped = true;
                    break;
                // Reports carry the port name in DataList[0] and two hexadecimal status words in
                // DataList[1] and DataList[2].
                case EfemOperation.LPStatusChanged:
                    string initial = eArg.DataList[0];
                    // Log sources and the arrival and removal event names below use this parsed
                    // module. Carrier and wafer records use this instance's Module.
                    var module = initial.ToModule();
                    // A report that does not name a load port is dropped before any state changes.
                    if (!module.IsLoadPort()) return;
                    // The hex parse throws on text that is not valid hexadecimal.
                    int wsStatus = Convert.ToInt32(eArg.DataList[1], 16);
                    int lpSemiStatus = Convert.ToInt32(eArg.DataList[2], 16);
                    // BitArray index 0 is the least significant bit. WaferSize is taken from the
                    // first clear bit among 6, 7 and 8: bit 6 gives WS200, then bit 7 WS300, then
                    // bit 8 WS450, and if all three are set it is WSUnknown. For example, 0x240
                    // has bit 6 set and bit 7 clear, so it gives WS300.
                    var wsBitArray = new BitArray(new int[] { wsStatus });
                    var lpSemiBitArray = new BitArray(new int[] { lpSemiStatus });
                    //WaferSize
                    WaferSize = !wsBitArray[6] ? WaferSize.WS200 : !wsBitArray[7] ? WaferSize.WS300 : !wsBitArray[8] ? WaferSize.WS450 : WaferSize.WSUnknown;

                    //CarrierPresent
                    bool carrierPresent1 = wsBitArray[0];
                    // A carrier counts as present only when bit 0 is set and bit 1 is clear. For
                    // example, 0x241 is present, while 0x240 and 0x243 are not.
                    bool carrierPresent2 = !wsBitArray[1];
                    bool carrierPresent = carrierPresent1 && carrierPresent2;
                    // Only a change in presence is acted on. Repeated reports with the same
                    // presence leave the cassette state alone.
                    if (HasCassette)
                    {
                        if (!carrierPresent)
                        {
                            HasCassette = false;
                            IsMapped = false;
                            EV.PostInfoLog(module.ToString(), "Cassette removed");
 
                            // On removal, the cassette-leave operation runs first, then the
                            // carrier record is deleted and the wafer records are cleared.
                            OP.DoOperation("System.CassetteLeave");
                            CarrierManager.Instance.DeleteCarrier(Module.ToString());

                            // Deletes the records of all 25 slots starting at index 0.
                            WaferManager.Instance.DeleteWafer(Module, 0, 25);

                            //loadport numbers  match communciation.
                            var args = new SerializableDictionary<string, string>();
                            // The removal event carries only the PortID.
                            args["PortID"] = module == ModuleName.LoadPort1 ? "1" : "2";
                            EV.Notify(module == ModuleName.LoadPort1 ? Port1CassetteRemoved : Port2CassetteRemoved, args);
							
                            // Clearing JobDone also ends the NotifyJobDone signal for the removed
                            // cassette.
                            JobDone = false;

                            // Clearing the type makes IsThicknessValid false again whenever
                            // thickness checking is enabled, so a new type must be chosen for the
                            // next cassette.
                            _waferThicknessType = "";


                        }
                    }
                    else
                    {
                        // On arrival, only the carrier record is created. Wafer records come from
                        // the later mapping result.
                        if (carrierPresent)
                        {
                            // HasCassette is set before the notification goes out, so the data
                            // keys already report the cassette as present.
                            HasCassette = true;
                            CarrierManager.Instance.CreateCarrier(Module.ToString());
                            EV.PostInfoLog(module.ToString(), string.Format("Cassette {0} arrived", WaferSize));
                            var args = new SerializableDictionary<string, string>();
                            args["PortID"] = module == ModuleName.LoadPort1 ? "1" : "2";
                            EV.Notify(module == ModuleName.LoadPort1 ? Port1CassetteArrive : Port2CassetteArrive, args);
		
                            JobDone = false;

                            // Arrival resets JobDone and the thickness type in the same way as
                            // removal.
                            _waferThicknessType = "";
                        }
                    }


                    // Protrusion is recomputed on every status report. It is true when bit 9
                    // (0x0200) is clear, so, for example, 0x240 reports no protrusion while 0x040
                    // does.
                    Protrusion = (wsStatus & 0x0200) != 0x0200;
                    // As long as reports keep showing protrusion, each one repeats the alarm log,
                    // the alarm event and the EFEM error message.
                    if (Protrusion)
                    {
                        EV.PostAlarmLog(Module.ToString(), "发现 wafer 突出");
                        EV.Notify(AlarmWaferProtrude);
                        // Sends MSG.Error to the EFEM entity held by RouteManager, in addition to
                        // the local alarm.
                        Singleton<RouteManager>.Instance.EFEM.PostMsg(MSG.Error);
                    }

					//handle error

                    //the char 'E' part   
                    var hasError = (wsStatus & 0x0400) == 0x0400;
                    // Bit 10 (0x0400) set is treated as a port error. It raises an alarm log and
                    // the same EFEM error message, without changing IsError here.
                    if (hasError)
                    {
                        EV.PostAlarmLog(Module.ToString(), string.Format("{0} has error, check EFEM software getting detail or home to recover", Module));
                        Singleton<RouteManager>.Instance.EFEM.PostMsg(MSG.Error);
                    }
                    break;

            }
        }

        #region TagData


        /// <summary>
        /// Same gate as the carrier ID commands. The result comes back through OnTagDataRead or
        /// OnTagDataReadFailed.
        /// </summary>
        public void ReadTagData()
        {
            if (IsBusy)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is busy can not read tag data", Module));
                return;
            }

            if (IsError)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is error can not read tag data", Module));
                return;
            }

            IsBusy = true;
            _controller.ReadTagData(Module);
        }

        /// <summary>
        /// Parses CST and LOT tokens like OnCarrierIDRead and keeps the raw reply as SmartTag,
        /// which the TagDataRead event sends.
        /// </summary>
        public void OnTagDataRead(string data)
        {
            IsBusy = false;
            IsError = false;
            // The reply is split into tokens on spaces, tabs and line breaks, with empty tokens
            // dropped.
            var lines = data.Split(new string[] { " ", "\t", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            // CarrierId is reset before parsing, while LotId keeps its earlier value unless a LOT
            // token appears.
            CarrierId = "";
            foreach (var line in lines)
            {
                if (line.StartsWith("CST:") && line.Length > 4) CarrierId = line.Substring(4);
                if (line.StartsWith("LOT:") && line.Length > 4) LotId = line.Substring(4).Trim();
            }
            // If no CST value is found, the whole reply is used as the carrier id.
            if (string.IsNullOrEmpty(CarrierId))
            {
                CarrierId = data;
            }
            // Stored before the notification because TagDataRead reads SmartTag, CarrierId and
            // LotId from this instance.
            SmartTag = data;
            _faCallback.TagDataRead(this);
        }

        /// <summary>
        /// Sets the error flag and raises ReadTagDataFailed.
        /// </summary>
        public void OnTagDataReadFailed(string data)
        {
            IsError = true;
            IsBusy = false;
            _faCallback.ReadTagDataFailed(this);
        }

        /// <summary>
        /// The tag data is forwarded to the controller as given. SmartTag is set only from the
        /// controller's reply in OnTagDataWrite.
        /// </summary>
        public void WriteTagData(string tagData)
        {
            if (IsBusy)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is busy can not write tag data", Module));
                return;
            }

            if (IsError)
            {
                EV.PostInfoLog(Module.ToString(), string.Format("{0} is error can not write tag data", Module));
                return;
            }

            IsBusy = true;
            _controller.WriteTagData(Module, tagData);
        }

        /// <summary>
        /// Parses only the CST token, as OnCarrierIDWrite does, and stores the raw reply as
        /// SmartTag.
        /// </summary>
        public void OnTagDataWrite(string data)
        {
            IsBusy = false;
            IsError = false;
            var lines = data.Split(new string[] { " ", "\t", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            CarrierId = "";
            foreach (var line in lines)
            {
                if (line.StartsWith("CST:") && line.Length > 4) CarrierId = line.Substring(4);
            }
            // A reply without a usable CST token becomes the carrier id as a whole.
            if (string.IsNullOrEmpty(CarrierId))
            {
                CarrierId = data;
            }
            SmartTag = data;
            _faCallback.TagDataWrite(this);
        }

        /// <summary>
        /// Sets the error flag and raises WriteTagDataFailed.
        /// </summary>
        public void OnTagDataWriteFailed(string data)
        {
            IsError = true;
            IsBusy = false;
            _faCallback.WriteTagDataFailed(this);
        }
        #endregion

        #endregion

        /// <summary>
        /// Only records the flag. No command is sent and no event is raised.
        /// </summary>
        public void SetOnline(bool online)
        {
            OnlineFlag = online ? OnlineFlag.Online : OnlineFlag.Offline;
        }

        #region Load Port FA callback
        /// <summary>
        /// 向诊断系统发送 load port 状态的通知
        /// </summary>
        private sealed class LoadPortFACallback
        {
            #region Constants
            /// <summary>
            /// Event names for every completion and failure on each port. The constructor registers
            /// all of them and the dictionaries below pick one by module.
            /// </summary>
            private const string Port1LoadComplete = "Port1LoadComplete";
            private const string Port1LoadFailed = "Port1LoadFailed";
            private const string Port1UnloadComplete = "Port1UnloadComplete";
            private const string Port1UnloadFailed = "Port1UnloadFailed";
            private const string Port1Clamped = "Port1Clamped";
            private const string Port1Unclamped = "Port1Unclamped";
            private const string Port1IDRead = "Port1IDRead";
            private const string Port1ReadIDFailed = "Port1ReadIDFailed";
            private const string Port1IDWrite = "Port1IDWrite";
            private const string Port1WriteIDFailed = "Port1WriteIDFailed";
            private const string Port1TagDataRead = "Port1TagDataRead";
            private const string Port1ReadTagDataFailed = "Port1ReadTagDataFailed";
            private const string Port1TagDataWrite = "Port1TagDataWrite";
            private const string Port1WriteTagDataFailed = "Port1WriteTagDataFailed";

            private const string Port2LoadComplete = "Port2LoadComplete";
            private const string Port2LoadFailed = "Port2LoadFailed";
            private const string Port2UnloadComplete = "Port2UnloadComplete";
            private const string Port2UnloadFailed = "Port2UnloadFailed";
            private const string Port2Clamped = "Port2Clamped";
            private const string Port2Unclamped = "Port2Unclamped";
            private const string Port2IDRead = "Port2IDRead";
            private const string Port2ReadIDFailed = "Port2ReadIDFailed";
            private const string Port2IDWrite = "Port2IDWrite";
            private const string Port2WriteIDFailed = "Port2WriteIDFailed";
            private const string Port2TagDataRead = "Port2TagDataRead";
            private const string Port2ReadTagDataFailed = "Port2ReadTagDataFailed";
            private const string Port2TagDataWrite = "Port2TagDataWrite";
            private const string Port2WriteTagDataFailed = "Port2WriteTagDataFailed";
            #endregion
            #region Dictionary
            /// <summary>
            /// Each dictionary maps the two load ports to their event name. Indexing with any other
            /// module throws KeyNotFoundException before anything is notified.
            /// </summary>
            private Dictionary<ModuleName, string> PortLoadComplete = new Dictionary<ModuleName, string>()
            {
                {ModuleName.LoadPort1, Port1LoadComplete},
                {ModuleName.LoadPort2, Port2LoadComplete}
            };

            private Dictionary<ModuleName, string> PortLoadFailed = new Dictionary<ModuleName, string>()
            {
                {ModuleName.LoadPort1, Port1LoadFailed},
                {ModuleName.LoadPort2, Port2LoadFailed}
            };


            private Dictionary<ModuleName, string> PortUnloadComplete = new Dictionary<ModuleName, string>()
            {
                {ModuleName.LoadPort1, Port1UnloadComplete},
                {ModuleName.LoadPort2, Port2UnloadComplete}
            };

            private Dictionary<ModuleName, string> PortUnloadFailed = new Dictionary<ModuleName, string>()
            {
                {ModuleName.LoadPort1, Port1UnloadFailed},
                {ModuleName.LoadPort2, Port2UnloadFailed}
            };

            private Dictionary<ModuleName, string> PortClamped = new Dictionary<ModuleName, string>()
            {
                {ModuleName.LoadPort1, Port1Clamped},
                {ModuleName.LoadPort2, Port2Clamped}
            };

            private Dictionary<ModuleName, string> PortUnclamped = new Dictionary<ModuleName, string>()
            {
                {ModuleName.LoadPort1, Port1Unclamped},
                {ModuleName.LoadPort2, Port2Unclamped}
            };

            private Dictionary<ModuleName, string> PortIDRead = new Dictionary<ModuleName, string>()
            {
                {ModuleName.LoadPort1, Port1IDRead},
                {ModuleName.LoadPort2, Port2IDRead}
            };

            private Dictionary<ModuleName, string> PortReadIDFailed = new Dictionary<ModuleName, string>()
            {
                {ModuleName.LoadPort1, Port1ReadIDFailed},
                {ModuleName.LoadPort2, Port2ReadIDFailed}
            };

            private Dictionary<ModuleName, string> PortIDWrite = new Dictionary<ModuleName, string>()
            {
                {ModuleName.LoadPort1, Port1IDWrite},
                {ModuleName.LoadPort2, Port2IDWrite}
            };

            private Dictionary<ModuleName, string> PortWriteIDFailed = new Dictionary<ModuleName, string>()
            {
                {ModuleName.LoadPort1, Port1WriteIDFailed},
                {ModuleName.LoadPort2, Port2WriteIDFailed}
            };

            private Dictionary<ModuleName, string> PortTagDataRead = new Dictionary<ModuleName, string>()
            {
                {ModuleName.LoadPort1, Port1TagDataRead},
                {ModuleName.LoadPort2, Port2TagDataRead}
            };

            private Dictionary<ModuleName, string> PortReadTagDataFailed = new Dictionary<ModuleName, string>()
            {
                {ModuleName.LoadPort1, Port1ReadTagDataFailed},
                {ModuleName.LoadPort2, Port2ReadTagDataFailed}
            };

            private Dictionary<ModuleName, string> PortTagDataWrite = new Dictionary<ModuleName, string>()
            {
                {ModuleName.LoadPort1, Port1TagDataWrite},
                {ModuleName.LoadPort2, Port2TagDataWrite}
            };

            private Dictionary<ModuleName, string> PortWriteTagDataFailed = new Dictionary<ModuleName, string>()
            {
                {ModuleName.LoadPort1, Port1WriteTagDataFailed},
                {ModuleName.LoadPort2, Port2WriteTagDataFailed}
            };
            /// <summary>
            /// PortID value sent with every notification: "1" for LoadPort1 and "2" for LoadPort2.
            /// </summary>
            private Dictionary<ModuleName, string> PortId = new Dictionary<ModuleName, string>()
            {
                {ModuleName.LoadPort1, "1"},
                {ModuleName.LoadPort2, "2"}
            };
            #endregion

            /// <summary>
            /// Registers all of the Port1 and Port2 names listed above. Every Loadport instance
            /// builds its own helper, so this registration runs once per instance.
            /// </summary>
            public LoadPortFACallback()
            {
                //set need subscribe event
                EV.Subscribe(new EventItem("Event", Port1LoadComplete, Port1LoadComplete));
                EV.Subscribe(new EventItem("Event", Port1LoadFailed, Port1LoadFailed));
                EV.Subscribe(new EventItem("Event", Port1UnloadComplete, Port1UnloadComplete));
                EV.Subscribe(new EventItem("Event", Port1UnloadFailed, Port1UnloadFailed));
                EV.Subscribe(new EventItem("Event", Port1Clamped, Port1Clamped));
                EV.Subscribe(new EventItem("Event", Port1Unclamped, Port1Unclamped));
                EV.Subscribe(new EventItem("Event", Port1IDRead, Port1IDRead));
                EV.Subscribe(new EventItem("Event", Port1ReadIDFailed, Port1ReadIDFailed));
                EV.Subscribe(new EventItem("Event", Port1IDWrite, Port1IDWrite));
                EV.Subscribe(new EventItem("Event", Port1WriteIDFailed, Port1WriteIDFailed));
                EV.Subscribe(new EventItem("Event", Port1TagDataRead, Port1TagDataRead));
                EV.Subscribe(new EventItem("Event", Port1ReadTagDataFailed, Port1ReadTagDataFailed));
                EV.Subscribe(new EventItem("Event", Port1TagDataWrite, Port1TagDataWrite));
                EV.Subscribe(new EventItem("Event", Port1WriteTagDataFailed, Port1WriteTagDataFailed));

                EV.Subscribe(new EventItem("Event", Port2LoadComplete, Port2LoadComplete));
                EV.Subscribe(new EventItem("Event", Port2LoadFailed, Port2LoadFailed));
                EV.Subscribe(new EventItem("Event", Port2UnloadComplete, Port2UnloadComplete));
                EV.Subscribe(new EventItem("Event", Port2UnloadFailed, Port2UnloadFailed));
                EV.Subscribe(new EventItem("Event", Port2Clamped, Port2Clamped));
                EV.Subscribe(new EventItem("Event", Port2Unclamped, Port2Unclamped));
                EV.Subscribe(new EventItem("Event", Port2IDRead, Port2IDRead));
                EV.Subscribe(new EventItem("Event", Port2ReadIDFailed, Port2ReadIDFailed));
                EV.Subscribe(new EventItem("Event", Port2IDWrite, Port2IDWrite));
                EV.Subscribe(new EventItem("Event", Port2WriteIDFailed, Port2WriteIDFailed));
                EV.Subscribe(new EventItem("Event", Port2TagDataRead, Port2TagDataRead));
                EV.Subscribe(new EventItem("Event", Port2ReadTagDataFailed, Port2ReadTagDataFailed));
                EV.Subscribe(new EventItem("Event", Port2TagDataWrite, Port2TagDataWrite));
                EV.Subscribe(new EventItem("Event", Port2WriteTagDataFailed, Port2WriteTagDataFailed));
            }

            /// <summary>
            /// Every notifier follows one pattern: look up the event name for the port, build an
            /// argument map with PortID, add any extra fields, and notify.
            /// </summary>
            public void LoadComplete(Loadport lp)
            {
                var module = lp.Module;
                // The event name and the PortID come from the same module, so a port never sends
                // another port's event.
                var eventName = PortLoadComplete[module];
                var args = new SerializableDictionary<string, string>();
                // Add throws if the key is already present. Each method builds a fresh map, so
                // every key is added once.
                args.Add("PortID", PortId[lp.Module]);
                EV.Notify(eventName, args);
            }

            public void LoadFailed(Loadport lp)
            {
                var module = lp.Module;
                var eventName = PortLoadFailed[module];
                var args = new SerializableDictionary<string, string>();
                args.Add("PortID", PortId[lp.Module]);
                EV.Notify(eventName, args);
            }

            /// <summary>
            /// Raised from OnUnloaded when auto-unlock is enabled, and from OnClamped when the
            /// clamp was requested for an unload.
            /// </summary>
            public void UnloadComplete(Loadport lp)
            {
                var module = lp.Module;
                var eventName = PortUnloadComplete[module];
                var args = new SerializableDictionary<string, string>();
                args.Add("PortID", PortId[lp.Module]);
                EV.Notify(eventName, args);
            }

            public void UnloadFailed(Loadport lp)
            {
                var module = lp.Module;
                var eventName = PortUnloadFailed[module];
                var args = new SerializableDictionary<string, string>();
                args.Add("PortID", PortId[lp.Module]);
                EV.Notify(eventName, args);
            }

            public void Clamped(Loadport lp)
            {
                var module = lp.Module;
                var eventName = PortClamped[module];
                var args = new SerializableDictionary<string, string>();
                args.Add("PortID", PortId[lp.Module]);
                EV.Notify(eventName, args);
            }

            public void Unclamped(Loadport lp)
            {
                var module = lp.Module;
                var eventName = PortUnclamped[module];
                var args = new SerializableDictionary<string, string>();
                args.Add("PortID", PortId[lp.Module]);
                EV.Notify(eventName, args);
            }

            /// <summary>
            /// Besides the PortID, sends the parsed carrier and lot ids read from the instance
            /// after OnCarrierIDRead has set them.
            /// </summary>
            public void IDRead(Loadport lp)
            {
                var module = lp.Module;
                var eventName = PortIDRead[module];
                var args = new SerializableDictionary<string, string>();
                args.Add("PortID", PortId[lp.Module]);
                // CarrierId is never empty at this point, because the parser falls back to the raw
                // reply.
                args.Add("CarrierID", lp.CarrierId);
                // LotId may still be the value from an earlier read, or null if no LOT token has
                // been seen yet.
                args.Add("LotID", lp.LotId);
                EV.Notify(eventName, args);
            }

            public void ReadIDFailed(Loadport lp)
            {
                var module = lp.Module;
                var eventName = PortReadIDFailed[module];
                var args = new SerializableDictionary<string, string>();
                args.Add("PortID", PortId[lp.Module]);
                EV.Notify(eventName, args);
            }

            public void IDWrite(Loadport lp)
            {
                var module = lp.Module;
                var eventName = PortIDWrite[module];
                var args = new SerializableDictionary<string, string>();
                args.Add("PortID", PortId[lp.Module]);
                args.Add("CarrierID", lp.CarrierId);
                EV.Notify(eventName, args);
            }

            public void WriteIDFailed(Loadport lp)
            {
                var module = lp.Module;
                var eventName = PortWriteIDFailed[module];
                var args = new SerializableDictionary<string, string>();
                args.Add("PortID", PortId[lp.Module]);
                EV.Notify(eventName, args);
            }

            /// <summary>
            /// Sends the raw reply together with the parsed ids, so receivers get both forms.
            /// </summary>
            public void TagDataRead(Loadport lp)
            {
                var module = lp.Module;
                var eventName = PortTagDataRead[module];
                var args = new SerializableDictionary<string, string>();
                args.Add("PortID", PortId[lp.Module]);
                // SmartTag holds the reply exactly as received, including any CST and LOT tokens.
                args.Add("TagData", lp.SmartTag);
				args.Add("CarrierID", lp.CarrierId);
				args.Add("LotID", lp.LotId);
                EV.Notify(eventName, args);
            }

            public void ReadTagDataFailed(Loadport lp)
            {
                var module = lp.Module;
                var eventName = PortReadTagDataFailed[module];
                var args = new SerializableDictionary<string, string>();
                args.Add("PortID", PortId[lp.Module]);
                EV.Notify(eventName, args);
            }

            /// <summary>
            /// Sends the carrier id parsed from the write reply and the raw reply. No lot id is
            /// included.
            /// </summary>
            public void TagDataWrite(Loadport lp)
            {
                var module = lp.Module;
                var eventName = PortTagDataWrite[module];
                var args = new SerializableDictionary<string, string>();
                args.Add("PortID", PortId[lp.Module]);
                args.Add("CarrierID", lp.CarrierId);
                args.Add("TagData", lp.SmartTag);
                EV.Notify(eventName, args);
            }

            /// <summary>
            /// Like the other failure notifiers, it sends only the PortID.
            /// </summary>
            public void WriteTagDataFailed(Loadport lp)
            {
                var module = lp.Module;
                var eventName = PortWriteTagDataFailed[module];
                var args = new SerializableDictionary<string, string>();
                args.Add("PortID", PortId[lp.Module]);
                EV.Notify(eventName, args);
            }
        }
        #endregion
    }
}
