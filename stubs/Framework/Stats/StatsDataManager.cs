// Stand-in for the missing framework: statistics counters that persist across runs (wafer counts,
// RF and pump on-time since the last PM and in total). Kept in StatsData.xml in the program folder,
// written within a few seconds of a change and at exit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace MECF.Framework.Common.DataCenter
{
    public class StatsDataItem
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int Value { get; set; }
        public int AlarmLimit { get; set; }
        public bool AlarmEnable { get; set; }
    }

    /// <summary>On-time counter of an RF generator or a pump (hours, as the devices count).</summary>
    public class StatsDataItemRFAndPump : StatsDataItem
    {
        public DateTime LastPMTime { get; set; } = DateTime.Now;
        public double fromLastPM { get; set; }
        public double Total { get; set; }
        public double PMInterval { get; set; }
    }

    public class StatsDataManager
    {
        public static StatsDataManager Instance => Singleton<StatsDataManager>.Instance;

        private readonly Dictionary<string, StatsDataItem> _items = new Dictionary<string, StatsDataItem>();
        private readonly string _file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StatsData.xml");
        private readonly Timer _saveTimer;
        private string _saved;

        public StatsDataManager()
        {
            Load();
            _saveTimer = new Timer(_ => Save(), null, 5000, 5000);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Save();
        }

        /// <summary>A counter (e.g. processed wafers); an existing one keeps its value.</summary>
        public void Subscribe(string name, string description, int initValue, int alarmLimit, bool alarmEnable)
        {
            lock (_items)
            {
                if (_items.ContainsKey(name)) return;
                _items[name] = new StatsDataItem { Name = name, Description = description, Value = initValue, AlarmLimit = alarmLimit, AlarmEnable = alarmEnable };
            }
        }

        /// <summary>An on-time counter; an existing one keeps its values.</summary>
        public void Subscribe(string name, string description, int fromLastPM, int total, int pmInterval, bool alarmEnable)
        {
            lock (_items)
            {
                if (_items.ContainsKey(name) && _items[name] is StatsDataItemRFAndPump) return;
                _items[name] = new StatsDataItemRFAndPump { Name = name, Description = description, fromLastPM = fromLastPM, Total = total, PMInterval = pmInterval, AlarmEnable = alarmEnable };
            }
        }

        public StatsDataItem GetItem(string name)
        {
            lock (_items) return _items.TryGetValue(name, out var i) ? i : null;
        }

        /// <summary>The on-time counter `name`, created empty if it does not exist yet.</summary>
        public StatsDataItemRFAndPump GetItemRFAndPump(string name)
        {
            lock (_items)
            {
                if (_items.TryGetValue(name, out var i) && i is StatsDataItemRFAndPump r) return r;
                r = new StatsDataItemRFAndPump { Name = name, Description = name };
                _items[name] = r;
                return r;
            }
        }

        /// <summary>Adds one to the counter `name`.</summary>
        public void Increase(string name)
        {
            lock (_items)
            {
                if (!_items.TryGetValue(name, out var i))
                    _items[name] = i = new StatsDataItem { Name = name, Description = name };
                i.Value++;
            }
        }

        /// <summary>Stores the on-time values of `name` (the devices pass their running totals).</summary>
        public void Increase(string name, string description, double fromLastPM, double total, int pmInterval = 0, bool alarmEnable = false)
        {
            var r = GetItemRFAndPump(name);
            lock (_items)
            {
                if (string.IsNullOrEmpty(r.Description) || r.Description == name) r.Description = description;
                r.fromLastPM = fromLastPM;
                r.Total = total;
            }
        }

        private string Snapshot()
        {
            lock (_items)
            {
                var root = new XElement("Stats", _items.Values.Select(i =>
                {
                    var e = new XElement("Item",
                        new XAttribute("name", i.Name), new XAttribute("description", i.Description ?? ""),
                        new XAttribute("value", i.Value), new XAttribute("alarmLimit", i.AlarmLimit),
                        new XAttribute("alarmEnable", i.AlarmEnable));
                    if (i is StatsDataItemRFAndPump r)
                    {
                        e.Add(new XAttribute("fromLastPM", r.fromLastPM.ToString("R", CultureInfo.InvariantCulture)),
                            new XAttribute("total", r.Total.ToString("R", CultureInfo.InvariantCulture)),
                            new XAttribute("pmInterval", r.PMInterval.ToString("R", CultureInfo.InvariantCulture)),
                            new XAttribute("lastPMTime", r.LastPMTime.ToString("o")));
                    }
                    return e;
                }));
                return root.ToString();
            }
        }

        private void Save()
        {
            try
            {
                string s = Snapshot();
                if (s == _saved) return;
                File.WriteAllText(_file + ".tmp", s);
                if (File.Exists(_file)) File.Delete(_file);
                File.Move(_file + ".tmp", _file);
                _saved = s;
            }
            catch (Exception ex)
            {
                LOG.Write($"Stats data not saved: {ex.Message}");
            }
        }

        private void Load()
        {
            if (!File.Exists(_file)) return;
            try
            {
                foreach (var e in XElement.Load(_file).Elements("Item"))
                {
                    StatsDataItem i;
                    if (e.Attribute("fromLastPM") != null)
                        i = new StatsDataItemRFAndPump
                        {
                            fromLastPM = D(e, "fromLastPM"),
                            Total = D(e, "total"),
                            PMInterval = D(e, "pmInterval"),
                            LastPMTime = DateTime.Parse((string)e.Attribute("lastPMTime"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                        };
                    else
                        i = new StatsDataItem();
                    i.Name = (string)e.Attribute("name");
                    i.Description = (string)e.Attribute("description");
                    i.Value = (int)e.Attribute("value");
                    i.AlarmLimit = (int)e.Attribute("alarmLimit");
                    i.AlarmEnable = (bool)e.Attribute("alarmEnable");
                    _items[i.Name] = i;
                }
                _saved = Snapshot();
            }
            catch (Exception ex)
            {
                LOG.Write($"Stats data {_file} not read: {ex.Message}");
            }
        }

        private static double D(XElement e, string a) => double.Parse((string)e.Attribute(a), CultureInfo.InvariantCulture);
    }
}
