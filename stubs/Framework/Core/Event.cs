// Stand-in for the missing in-house framework: the event center. Modules post log events (info, warning,
// alarm), predefined messages (texts from EventDefine.xml) and registered events (EV.Subscribe + EV.Notify,
// with data values for the host). Every event is written to the log file and raised through
// EventManager.FireEvent; warnings and alarms are also raised through EventManager.OnAlarmEvent.
//
// EventDefine.xml: <EventDefine><Event name="DefaultWarning" level="Warning" text="{0} {1}"/>...</EventDefine>
// (name = EventEnum member, level = Information|Warning|Alarm, text = format string for the arguments).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.Event
{
    public enum EventLevel
    {
        Information = 0,
        Warning = 1,
        Alarm = 2,
        Error = Alarm,
    }

    public enum EventType
    {
        EventUI_Notify = 0,
        SoundOnce,
        System,
        EQ,
        SubstrateRelated,
    }

    /// <summary>Predefined messages for EV.PostMessage; their texts and levels come from EventDefine.xml.</summary>
    public enum EventEnum
    {
        DefaultInformation = 0,
        DefaultWarning = 1,
        DefaultAlarm = 2,
        DEFAULT_ALARM = DefaultAlarm,
        DefaultRecipeError = 3,
        RECIPE_SKIP = 4,
    }

    public class EventItem
    {
        private static int _nextId;

        public int Id { get; set; }
        public string Source { get; set; }
        public string EventEnum { get; set; }
        public string Description { get; set; }
        public EventLevel Level { get; set; }
        public EventType Type { get; set; }
        public DateTime OccuringTime { get; set; }
        public SerializableDictionary<string, string> DVID { get; set; } = new SerializableDictionary<string, string>();
        public SerializableDictionary<string, object> ObjDVID { get; set; } = new SerializableDictionary<string, object>();

        public EventItem(string name) : this("", name, name) { }

        public EventItem(string source, string name, string description, EventLevel level = EventLevel.Information, EventType type = EventType.EventUI_Notify)
        {
            Id = Interlocked.Increment(ref _nextId);
            Source = source;
            EventEnum = name;
            Description = description;
            Level = level;
            Type = type;
        }

        internal EventItem Clone()
        {
            var e = (EventItem)MemberwiseClone();
            e.DVID = new SerializableDictionary<string, string>();
            e.ObjDVID = new SerializableDictionary<string, object>();
            e.OccuringTime = DateTime.Now;
            return e;
        }

        public override string ToString() => $"{Level} {Source} {EventEnum}: {Description}";
    }

    public class EventManager
    {
        private class Definition { public string Name; public EventLevel Level; public string Text; }

        private readonly ConcurrentDictionary<string, EventItem> _subscribed = new ConcurrentDictionary<string, EventItem>();
        private readonly ConcurrentDictionary<EventEnum, Definition> _defines = new ConcurrentDictionary<EventEnum, Definition>();
        private readonly List<EventItem> _alarmList = new List<EventItem>();

        /// <summary>Every event posted.</summary>
        public event Action<EventItem> FireEvent;

        /// <summary>Every warning and alarm posted.</summary>
        public event Action<EventItem> OnAlarmEvent;

        public void Initialize(string eventDefineXml, bool enable)
        {
            try
            {
                var doc = new XmlDocument();
                doc.Load(LogManager.LocalPath(eventDefineXml));
                foreach (XmlElement e in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                {
                    string name = e.GetAttribute("name");
                    if (!Enum.TryParse(name, out EventEnum ev)) { LOG.Write("EV: unknown event " + name + " in " + eventDefineXml); continue; }
                    Enum.TryParse(e.GetAttribute("level"), true, out EventLevel level);
                    _defines[ev] = new Definition { Name = name, Level = level, Text = e.GetAttribute("text") };
                }
            }
            catch (Exception ex)
            {
                LOG.Write(ex, "EV: cannot read " + eventDefineXml);
            }
        }

        public void Terminate()
        {
        }

        internal void Subscribe(EventItem item)
        {
            if (item?.EventEnum == null) return;
            _subscribed[item.EventEnum] = item;
        }

        internal EventItem Find(string name) => name != null && _subscribed.TryGetValue(name, out var e) ? e : null;

        internal void PostMessage(string module, EventEnum ev, object[] args)
        {
            if (!_defines.TryGetValue(ev, out var def))
                def = new Definition { Name = ev.ToString(), Level = EventLevel.Information, Text = string.Join(" ", (args ?? new object[0]).Select((a, i) => "{" + i + "}")) };
            Post(new EventItem(module, def.Name, Format(def.Text, args), def.Level));
        }

        internal static string Format(string text, object[] args)
        {
            args = args ?? new object[0];
            try { return string.Format(CultureInfo.InvariantCulture, text ?? "", args); }
            catch (FormatException)
            {
                var padded = args.Concat(Enumerable.Repeat((object)"", 10)).ToArray();
                try { return string.Format(CultureInfo.InvariantCulture, text ?? "", padded).Trim(); }
                catch (FormatException) { return text + " " + string.Join(" ", args); }
            }
        }

        internal void Post(EventItem item)
        {
            if (item.OccuringTime == default(DateTime)) item.OccuringTime = DateTime.Now;
            LOG.Info($"[EV] {item}", false, LogFlag.ONLY_FILE);
            if (item.Level != EventLevel.Information)
            {
                lock (_alarmList)
                {
                    _alarmList.Add(item);
                    if (_alarmList.Count > 100) _alarmList.RemoveAt(0);
                }
            }
            Raise(FireEvent, item);
            if (item.Level != EventLevel.Information) Raise(OnAlarmEvent, item);
        }

        private static void Raise(Action<EventItem> handlers, EventItem item)
        {
            if (handlers == null) return;
            foreach (Action<EventItem> h in handlers.GetInvocationList())
            {
                try { h(item); }
                catch (Exception ex) { LOG.Write(ex, "EV handler"); }
            }
        }

        internal List<EventItem> GetAlarmEvent()
        {
            lock (_alarmList) return _alarmList.ToList();
        }
    }

    public static class EV
    {
        private static EventManager M => Singleton<EventManager>.Instance;

        public static void PostInfoLog(string module, string message, int level = 0) => M.Post(new EventItem(module, "DefaultInformation", message, EventLevel.Information));

        public static void PostWarningLog(string module, string message, int level = 0) => M.Post(new EventItem(module, "DefaultWarning", message, EventLevel.Warning));

        public static void PostAlarmLog(string module, string message, int level = 0) => M.Post(new EventItem(module, "DefaultAlarm", message, EventLevel.Alarm));

        public static void PostMessage(string module, EventEnum ev, params object[] args) => M.PostMessage(module, ev, args);

        public static void PostPopDialogMessage(EventLevel level, string title, string message)
            => M.Post(new EventItem("System", "PopDialog", title + ": " + message, level, EventType.EventUI_Notify));

        public static void Subscribe(EventItem item) => M.Subscribe(item);

        public static void Notify(string name) => Notify(name, (SerializableDictionary<string, string>)null);

        public static void Notify(string name, SerializableDictionary<string, string> data)
        {
            var e = Instance(name, null);
            if (data != null) foreach (var p in data) e.DVID[p.Key] = p.Value;
            M.Post(e);
        }

        public static void Notify(string name, SerializableDictionary<string, object> data)
        {
            var e = Instance(name, null);
            if (data != null) foreach (var p in data) e.ObjDVID[p.Key] = p.Value;
            M.Post(e);
        }

        /// <summary>Posts a registered event of a source, its description formatted with args.</summary>
        public static void Notify(string source, string name, params object[] args)
        {
            var e = Instance(name, source);
            e.Description = EventManager.Format(e.Description, args);
            M.Post(e);
        }

        private static EventItem Instance(string name, string source)
        {
            var def = M.Find(name);
            if (def == null) LOG.Write($"EV: event {name} was not subscribed", 2);
            var e = (def ?? new EventItem(source ?? "", name, name)).Clone();
            if (source != null) e.Source = source;
            return e;
        }

        /// <summary>The warnings and alarms posted lately (at most 100), oldest first.</summary>
        public static List<EventItem> GetAlarmEvent() => M.GetAlarmEvent();
    }
}
