// Stand-in for the missing SECS/GEM library (FabConnect): the GEM equipment model.
// Loaded from ClusterGemModel.xml (layout below); holds the HSMS settings, the status variables (SV),
// data variables (DV), equipment constants (EC) with their current values, the reports, the
// collection events and the alarms, each with the ID the host uses and the logical name the tool uses.
//
// <GemModel model="Virgo" softwareRev="1.0">
//   <HSMS deviceId="0" localIPAddress="127.0.0.1" localPortNumber="5000" T3="45" T5="10" T6="5" T7="10" T8="5" linkTest="0"/>  (seconds)
//   <Communication enabled="true"/>
//   <Control initialState="HostOffLine|OffLineLocal|OnLine" remote="true" onlineFailed="HostOffLine|OffLineLocal"/>
//   <SVs><SV id="1" name="Clock" format="ASCII" value=""/>...</SVs>        (format: a SECSFormats name)
//   <DVs><DV id="..." name="EventName" format="ASCII"/>...</DVs>
//   <ECs><EC id="..." name="SpoolEnabled" format="Boolean" value="false"/>...</ECs>
//   <Reports><Report id="1" vars="EventName,PortID"/>...</Reports>        (SV or DV names)
//   <Events><Event id="100" name="Port1JobStarted" reports="1"/>...</Events>
//   <Alarms><Alarm id="1" name="EMOPressed" category="1" description="EMO pressed"/>...</Alarms>
// </GemModel>
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using FabConnect.SecsGemInterface.Common;

namespace FabConnect.SecsGemInterface.Common.ToolModel
{
    /// <summary>
    /// Builds an in-memory GEM model from the XML file given to EquipmentModel.Load: HSMS settings,
    /// communication and control start-up options, then SVs, DVs and ECs, each with a value item of
    /// its format and a clone kept as its initial value. The order of steps in Load matters:
    /// reports are checked against the SV and DV names already read, and events look up reports by
    /// the text of their id attribute, so an unknown variable name or report id throws
    /// XmlException. A format that is not a SECSFormats name, or a numeric attribute that is not an
    /// integer, makes loading throw as well. Variables and alarms are found by logical name or id
    /// by scanning their lists. An alarm without a description takes its name as its description.
    /// </summary>
    public class Nameable
    {
        public string model = "";
        public string softwareRev = "";
    }

    public class HSMSSetting
    {
        public string localIPAddress = "127.0.0.1";
        public int localPortNumber = 5000;
        public int T3Timeout = 45, T5Timeout = 10, T6Timeout = 5, T7Timeout = 10, T8Timeout = 5;
        internal int deviceId;
        internal int linkTestInterval;
    }

    public class GemConnection
    {
        public HSMSSetting HSMS { get; } = new HSMSSetting();
    }

    public class VariableType
    {
        public string logicalName;
        public SECSFormats valueType;
        internal uint id;
        internal SECsDataItem value;
        internal SECsDataItem initial;
    }

    public class SVID : VariableType { }

    public class VariableCollection<T> : IEnumerable<T> where T : VariableType
    {
        private readonly List<T> _list = new List<T>();
        internal void Add(T v) => _list.Add(v);
        public bool IsExistLogicalName(string name) => _list.Any(v => v.logicalName == name);
        internal T Find(string name) => _list.FirstOrDefault(v => v.logicalName == name);
        internal T Find(uint id) => _list.FirstOrDefault(v => v.id == id);
        public IEnumerator<T> GetEnumerator() => _list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _list.GetEnumerator();
    }

    public class StatusVariables
    {
        public VariableCollection<SVID> SVIDCollection { get; } = new VariableCollection<SVID>();
    }

    public class DataVariables
    {
        public VariableCollection<VariableType> DVIDCollection { get; } = new VariableCollection<VariableType>();
    }

    public class Alarm
    {
        public string description;
        internal uint id;
        internal string logicalName;
        internal byte category;
        internal bool enabled;
        internal bool set;
    }

    public class AlarmCollection : IEnumerable<Alarm>
    {
        private readonly List<Alarm> _list = new List<Alarm>();
        internal void Add(Alarm a) => _list.Add(a);
        public Alarm this[string name] => _list.FirstOrDefault(a => a.logicalName == name) ?? throw new KeyNotFoundException("No alarm " + name);
        internal Alarm Find(uint id) => _list.FirstOrDefault(a => a.id == id);
        public IEnumerator<Alarm> GetEnumerator() => _list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _list.GetEnumerator();
    }

    internal class Report
    {
        public uint id;
        public List<string> vars = new List<string>();
    }

    internal class CollectionEvent
    {
        public uint id;
        public string logicalName;
        public List<Report> reports = new List<Report>();
        public bool enabled;
    }

    public class EquipmentModel
    {
        public Nameable Nameable { get; } = new Nameable();
        public GemConnection GemConnection { get; } = new GemConnection();
        public StatusVariables StatusVariables { get; } = new StatusVariables();
        public DataVariables DataVariables { get; } = new DataVariables();
        internal VariableCollection<VariableType> EquipmentConstants { get; } = new VariableCollection<VariableType>();
        public AlarmCollection Alarms { get; } = new AlarmCollection();
        internal List<CollectionEvent> Events { get; } = new List<CollectionEvent>();
        internal bool CommunicationEnabled = true;
        internal string InitialControlState = "HostOffLine";
        internal string OnlineFailedState = "HostOffLine";
        internal bool InitialRemote = true;

        internal static EquipmentModel Load(string file)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            var root = doc.DocumentElement;
            var m = new EquipmentModel();
            m.Nameable.model = root.GetAttribute("model");
            m.Nameable.softwareRev = root.GetAttribute("softwareRev");
            if (root.SelectSingleNode("HSMS") is XmlElement h)
            {
                var s = m.GemConnection.HSMS;
                s.deviceId = Int(h, "deviceId", 0);
                s.localIPAddress = h.HasAttribute("localIPAddress") ? h.GetAttribute("localIPAddress") : s.localIPAddress;
                s.localPortNumber = Int(h, "localPortNumber", s.localPortNumber);
                s.T3Timeout = Int(h, "T3", s.T3Timeout); s.T5Timeout = Int(h, "T5", s.T5Timeout); s.T6Timeout = Int(h, "T6", s.T6Timeout);
                s.T7Timeout = Int(h, "T7", s.T7Timeout); s.T8Timeout = Int(h, "T8", s.T8Timeout);
                s.linkTestInterval = Int(h, "linkTest", 0);
            }
            if (root.SelectSingleNode("Communication") is XmlElement c) m.CommunicationEnabled = c.GetAttribute("enabled") != "false";
            if (root.SelectSingleNode("Control") is XmlElement ctl)
            {
                if (ctl.HasAttribute("initialState")) m.InitialControlState = ctl.GetAttribute("initialState");
                if (ctl.HasAttribute("onlineFailed")) m.OnlineFailedState = ctl.GetAttribute("onlineFailed");
                m.InitialRemote = ctl.GetAttribute("remote") != "false";
            }
            foreach (XmlElement e in root.SelectNodes("SVs/SV")) m.StatusVariables.SVIDCollection.Add(Var(new SVID(), e));
            foreach (XmlElement e in root.SelectNodes("DVs/DV")) m.DataVariables.DVIDCollection.Add(Var(new VariableType(), e));
            foreach (XmlElement e in root.SelectNodes("ECs/EC")) m.EquipmentConstants.Add(Var(new VariableType(), e));
            var reports = new Dictionary<string, Report>();
            foreach (XmlElement e in root.SelectNodes("Reports/Report"))
            {
                var r = new Report { id = (uint)Int(e, "id", 0) };
                r.vars.AddRange(Split(e.GetAttribute("vars")));
                foreach (var v in r.vars)
                    if (!m.StatusVariables.SVIDCollection.IsExistLogicalName(v) && !m.DataVariables.DVIDCollection.IsExistLogicalName(v))
                        throw new XmlException($"Report {r.id}: unknown variable {v}");
                reports[e.GetAttribute("id")] = r;
            }
            foreach (XmlElement e in root.SelectNodes("Events/Event"))
            {
                var ev = new CollectionEvent { id = (uint)Int(e, "id", 0), logicalName = e.GetAttribute("name") };
                foreach (var r in Split(e.GetAttribute("reports")))
                    ev.reports.Add(reports.TryGetValue(r, out var rp) ? rp : throw new XmlException($"Event {ev.logicalName}: unknown report {r}"));
                m.Events.Add(ev);
            }
            foreach (XmlElement e in root.SelectNodes("Alarms/Alarm"))
                m.Alarms.Add(new Alarm
                {
                    id = (uint)Int(e, "id", 0), logicalName = e.GetAttribute("name"), category = (byte)Int(e, "category", 1),
                    description = e.HasAttribute("description") ? e.GetAttribute("description") : e.GetAttribute("name")
                });
            return m;
        }

        private static T Var<T>(T v, XmlElement e) where T : VariableType
        {
            v.id = (uint)Int(e, "id", 0);
            v.logicalName = e.GetAttribute("name");
            v.valueType = e.HasAttribute("format") ? (SECSFormats)Enum.Parse(typeof(SECSFormats), e.GetAttribute("format")) : SECSFormats.ASCII;
            v.value = v.valueType == SECSFormats.List ? new SECsDataItem(SECsFormat.List)
                : new SECsDataItem(v.logicalName, e.HasAttribute("value") ? e.GetAttribute("value") : null, ToItemFormat(v.valueType));
            v.value.Name = v.logicalName;
            v.initial = v.value.Clone();
            return v;
        }

        internal static SECsFormat ToItemFormat(SECSFormats f)
        {
            switch (f)
            {
                case SECSFormats.List: return SECsFormat.List;
                case SECSFormats.Binary: return SECsFormat.BinaryItem;
                case SECSFormats.Boolean: return SECsFormat.Boolean;
                case SECSFormats.I1: return SECsFormat.OneByteInteger;
                case SECSFormats.I2: return SECsFormat.TwoByteInteger;
                case SECSFormats.I4: return SECsFormat.FourByteInteger;
                case SECSFormats.I8: return SECsFormat.EightByteInteger;
                case SECSFormats.U1: return SECsFormat.OneByteUInteger;
                case SECSFormats.U2: return SECsFormat.TwoByteUInteger;
                case SECSFormats.U4: return SECsFormat.FourByteUInteger;
                case SECSFormats.U8: return SECsFormat.EightByteUInteger;
                case SECSFormats.F4: return SECsFormat.FourByteFloat;
                case SECSFormats.F8: return SECsFormat.EightByteFloat;
                default: return SECsFormat.ASCII;
            }
        }

        private static int Int(XmlElement e, string attr, int def) => e.HasAttribute(attr) ? int.Parse(e.GetAttribute(attr)) : def;

        private static IEnumerable<string> Split(string s) => s.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
    }
}
