// Stand-in for the missing in-house framework: the data center. Modules publish named values as getter
// functions (DATA.Subscribe); the operator console and the host read them with DATA.Poll. Properties marked
// [Subscription("Name")] on a device are published as "{Module}.{Device}.{Name}" by DATA.SubscribeAttributes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.DataCenter
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false)]
    public class SubscriptionAttribute : Attribute
    {
        /// <summary>How a published value is treated by data collection.</summary>
        public enum FLAG
        {
            SaveDB = 0,
            IgnoreSaveDB = 1,
            PUBLISH = 2,
        }

        public string Key { get; }
        public int Flag { get; }
        public string Description { get; }

        public SubscriptionAttribute(string key) : this(key, 0, "") { }

        public SubscriptionAttribute(string key, int flag, string description)
        {
            Key = key;
            Flag = flag;
            Description = description;
        }
    }

    public class DataManager
    {
        private class Entry
        {
            public Func<object> Getter;
            public SubscriptionAttribute.FLAG Flag;
        }

        private readonly ConcurrentDictionary<string, Entry> _items = new ConcurrentDictionary<string, Entry>();

        public void Initialize()
        {
            LOG.Info("DataManager started", false, LogFlag.ONLY_FILE);
        }

        internal void Subscribe(string key, Func<object> getter, SubscriptionAttribute.FLAG flag)
        {
            if (string.IsNullOrEmpty(key) || getter == null) return;
            _items[key] = new Entry { Getter = getter, Flag = flag };
        }

        internal object Poll(string key)
        {
            if (key == null || !_items.TryGetValue(key, out var e)) return null;
            try { return e.Getter(); }
            catch (Exception ex) { LOG.Write($"DATA: {key} getter failed: {ex.Message}", 2); return null; }
        }

        /// <summary>Keys published with the given flag (data collection records the SaveDB ones).</summary>
        public IEnumerable<string> KeysWithFlag(SubscriptionAttribute.FLAG flag) => _items.Where(p => p.Value.Flag == flag).Select(p => p.Key).OrderBy(k => k);
    }

    public static class DATA
    {
        private static DataManager M => Singleton<DataManager>.Instance;

        public static void Subscribe(string key, Func<object> getter, SubscriptionAttribute.FLAG flag = SubscriptionAttribute.FLAG.SaveDB)
            => M.Subscribe(key, getter, flag);

        public static void Subscribe(string module, string name, Func<object> getter, SubscriptionAttribute.FLAG flag = SubscriptionAttribute.FLAG.SaveDB)
            => M.Subscribe(module + "." + name, getter, flag);

        /// <summary>Publishes each [Subscription("Name")] property of obj as "{prefix}.{Name}".</summary>
        public static void SubscribeAttributes(string prefix, object obj)
        {
            if (obj == null) return;
            foreach (var p in obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                var a = p.GetCustomAttribute<SubscriptionAttribute>(true);
                if (a == null || !p.CanRead) continue;
                var prop = p;
                M.Subscribe(prefix + "." + a.Key, () => prop.GetValue(obj), SubscriptionAttribute.FLAG.SaveDB);
            }
        }

        public static object Poll(string key) => M.Poll(key);
    }
}
