/*
 * Defines the two-way link between the equipment and a factory host. IFaHost is the outbound side:
 * start and stop, enabling, control and spooling status, and event and alarm reports carrying
 * name-to-value data. IHostCallback is the inbound side, handed to Initialize, through which
 * status values are read and job and carrier requests are answered with a success flag and a
 * reason. ALIDName lists alarm names.
 */
using MECF.Framework.RT.EquipmentLibrary.EquipmentData;
using System.Collections.Generic;

namespace VirgoRT.HostWrapper
{
    public interface IFaHost
    {
        /// <summary>
        /// Receives the equipment's callback along with a model file name, linking the host side to
        /// the equipment side.
        /// </summary>
        void Initialize(IHostCallback equipment, string modelFile);

        void Terminate();

        void Enable();

        void Disable();

        /// <summary>
        /// Communication and control states are exposed as strings rather than enums, so callers
        /// compare text.
        /// </summary>
        string FaCommunicationState { get; }

        string FaControlState { get; }

        string FaControlSubState { get; }

        bool IsConnected { get; }

        void SetLocalControl();

        void SetRemoteControl();

        /// <summary>
        /// Spooling state is an int, while its counts and times are strings.
        /// </summary>
        int SpoolingState { get; }

        string SpoolingActual { get; }

        string SpoolingTotal { get; }

        string SpoolingFullTime { get; }

        string SpoolingStartTime { get; }

        bool IsSpoolingEnable { get; }

        /// <summary>
        /// dvid maps item names to string values sent with the event.
        /// </summary>
        void NotifyEvent(string eventName, Dictionary<string, string> dvid);

        /// <summary>
        /// Alarms carry the same name-to-value map plus free text.
        /// </summary>
        void NotifyAlarm(string alarmName, Dictionary<string, string> dvid, string text);
    }

    public interface IHostCallback
    {
        string GetSvidValue(string svName);

        List<string> GetListSvidValue(string svName);

        /// <summary>
        /// Every command from here on returns a boolean result and reports failure through the out
        /// reason string.
        /// </summary>
        bool MapCassette(string portId, out string reason);

        /// <summary>
        /// The slot order arrives as a string array, one entry per slot in sequence.
        /// </summary>
        bool PPSelect(string portId, string jobId, string lotId, string[] slotSequence, out string reason);

        bool StartJob(string jobId, out string reason);

        bool AbortJob(string jobId, out string reason);

        bool PauseJob(string jobId, out string reason);

        bool ResumeJob(string jobId, out string reason);

        bool StopJob(string jobId, out string reason);

        bool Load(string portId, out string reason);

        bool Unload(string portId, out string reason);

        bool Lock(string portId, out string reason);

        bool Unlock(string portId, out string reason);

        bool ReadID(string portId, out string reason);

        bool WriteID(string portId, string carrierID, out string reason);

        bool ReadTag(string portId, out string reason);

        bool WriteTag(string portId, string tagData, out string reason);
    }

    /// <summary>
    /// Each constant's value is the same text as its name.
    /// </summary>
    public static class ALIDName
    {
        public const string EMOPressed = "EMOPressed";
        public const string LidError = "LidError";
        public const string MFCOffline = "MFCOffline";
        public const string VacuumGaugeError = "VacuumGaugeError";
        public const string PressureOutOfTolerance = "PressureOutOfTolerance";
        public const string PumpError = "PumpError";
        public const string RFGeneratorOffline = "RFGeneratorOffline";
        public const string RFHighReflect = "RFHighReflect";
        public const string RFHardwareInterlock = "RFHardwareInterlock";
        public const string GasFlowOutOfTolerance = "GasFlowOutOfTolerance";
        public const string RFOutOfTolerance = "RFOutOfTolerance";
        public const string WaferProtrude = "WaferProtrude";

        /// <summary>
        /// Every name from here on starts with EFEM, except WaferTransferFailed.
        /// </summary>
        public const string EFEMSideDoorOpen = "EFEMSideDoorOpen";
        public const string EFEMVacuumPressureError = "EFEMVacuumPressureError";
        public const string EFEMCDAError = "EFEMCDAError";
        public const string EFEMFlowGaugeSensorError = "EFEMFlowGaugeSensorError";
        public const string EFEMLeakageAlarm = "EFEMLeakageAlarm";
        public const string EFEMIonizerAlarm = "EFEMIonizerAlarm";
        public const string EFEMFFUAlarm = "EFEMFFUAlarm";
        public const string EFEMOffline = "EFEMOffline";
        public const string EFEMCommunicationError = "EFEMCommunicationError";
        public const string WaferTransferFailed = "WaferTransferFailed";
        public const string EFEMError = "EFEMError";
    }
}
