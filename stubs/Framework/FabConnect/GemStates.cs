// Stand-in for the missing SECS/GEM library (FabConnect): GEM state enums, acknowledge codes,
// built-in variable names and the message builders (Services) the equipment code uses.
using FabConnect.SecsGemInterface.Common;

namespace FabConnect.SecsGemInterface.Common
{
    public enum CommunicationState { Disabled, NotCommunicating, WaitDelay, Communicating }

    /// <summary>GEM control states; the values are the ControlState SV values (OffLineLocal = equipment off-line).</summary>
    public enum ControlState { OffLineLocal = 1, AttemptOnLine = 2, HostOffLine = 3, OnLineLocal = 4, OnLineRemote = 5 }

    public enum ControlSwitch { Local, Remote }

    public enum SpoolingState { Inactive, Active, Full }

    /// <summary>ACKC7 of S7F18.</summary>
    public enum DeletePPAck : byte { DeleteSuccess = 0, CanNotPerforms = 1 }

    /// <summary>ACKC7 of S7F4.</summary>
    public enum AcceptPPAck : byte { Accepted = 0, AlreadyHaveSame = 1, StorageOutOfSpace = 3 }
}

namespace FabConnect.SecsGemInterface.GemModel
{
    /// <summary>Names of the variables and constants the library keeps itself.</summary>
    public static class GEMVariables
    {
        public const string Clock = "Clock";
        public const string ControlState = "ControlState";
        public const string EventsEnabled = "EventsEnabled";
        public const string AlarmsEnabled = "AlarmsEnabled";
        public const string AlarmsSet = "AlarmsSet";
        public const string SpoolCountActual = "SpoolCountActual";
        public const string SpoolCountTotal = "SpoolCountTotal";
        public const string SpoolFullTime = "SpoolFullTime";
        public const string SpoolStartTime = "SpoolStartTime";
        public const string SpoolState = "SpoolState";
        public const string SpoolEnabled = "SpoolEnabled";
        public const string MaxSpoolCapacity = "MaxSpoolCapacity";
        public const string MaxSpoolTransmit = "MaxSpoolTransmit";
        public const string OverWriteSpool = "OverWriteSpool";
        public const string EstablishCommunicationsTimeout = "EstablishCommunicationsTimeout";
        public const string TimeFormat = "TimeFormat";
    }

    public class Services
    {
        public CustomMessageService CustomMessage { get; } = new CustomMessageService();
        public ProcessProgramService ProcessProgram { get; } = new ProcessProgramService();
        public TerminalDisplayService TerminalDisplay { get; } = new TerminalDisplayService();
    }

    public class CustomMessageService
    {
        /// <summary>An empty message; odd functions (primaries) get the W bit.</summary>
        public SECsMessage CreateMessage(int stream, int function) => new SECsMessage(stream, function, function % 2 == 1);
    }

    public class ProcessProgramService
    {
        /// <summary>S7F4 &lt;B ACKC7&gt;.</summary>
        public SECsMessage ProcessProgramAcknowledge(byte ackc7) => Single(7, 4, "ACKC7", ackc7);

        /// <summary>S7F18 &lt;B ACKC7&gt;.</summary>
        public SECsMessage DeleteProcessProgramAcknowledge(byte ackc7) => Single(7, 18, "ACKC7", ackc7);

        /// <summary>S7F6 L{&lt;A PPID&gt; &lt;B PPBODY&gt;}.</summary>
        public SECsMessage ProcessProgramData(string ppid, byte[] body)
        {
            var m = new SECsMessage(7, 6, false);
            var l = m.DataItem.AddList();
            l.Add("PPID", ppid, SECsFormat.ASCII);
            l.Add("PPBODY", body, SECsFormat.BinaryItem);
            return m;
        }

        internal static SECsMessage Single(int s, int f, string name, byte value)
        {
            var m = new SECsMessage(s, f, false);
            m.DataItem.Add(name, value, SECsFormat.BinaryItem);
            return m;
        }
    }

    public class TerminalDisplayService
    {
        /// <summary>S10F2 &lt;B ACKC10&gt; (callers set Function for S10F4/F6).</summary>
        public SECsMessage TerminalDisplayAcknowledge(int ackc10) => ProcessProgramService.Single(10, 2, "ACKC10", (byte)ackc10);

        /// <summary>S10F1 W L{&lt;B TID 0&gt; &lt;A TEXT&gt;}.</summary>
        public SECsMessage TerminalRequest(string text)
        {
            var m = new SECsMessage(10, 1, true);
            var l = m.DataItem.AddList();
            l.Add("TID", 0, SECsFormat.BinaryItem);
            l.Add("TEXT", text, SECsFormat.ASCII);
            return m;
        }
    }
}
