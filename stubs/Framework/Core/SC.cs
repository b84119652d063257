// Stand-in for the missing in-house framework: system configuration. SystemConfigManager reads System.sccfg
// (nested <configs name=".."> groups, leaf <config name type default .../>; key = group path joined by '.'),
// then applies the values changed earlier, kept in System.sccfg.user (<root><config name="key" value=".."/></root>).
// SC gives typed access; SetItemValue changes a value and writes System.sccfg.user at once.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.SCCore
{
    public class SCConfigItem
    {
        public string Name { get; set; }
        public string Type { get; set; }          // Bool, Integer, Double, String
        public string Default { get; set; }

        public bool BoolValue { get; set; }
        public int IntValue { get; set; }
        public double DoubleValue { get; set; }
        public string StringValue { get; set; }

        public object Value
        {
            get
            {
                switch (Type)
                {
                    case "Bool": return BoolValue;
                    case "Integer": return IntValue;
                    case "Double": return DoubleValue;
                    default: return StringValue;
                }
            }
        }

        /// <summary>Sets the value from any object/text, converted to the item's type.</summary>
        public bool SetValue(object value)
        {
            string text = (Convert.ToString(value, CultureInfo.InvariantCulture) ?? "").Trim();
            if (text == "" && Type != "String" && !(value is bool)) text = "0";
            try
            {
                switch (Type)
                {
                    case "Bool":
                        BoolValue = value is bool b ? b : (text == "1" || (text != "0" && bool.Parse(text)));
                        break;
                    case "Integer":
                        IntValue = value is int i ? i : (int)Math.Round(double.Parse(text, CultureInfo.InvariantCulture));
                        break;
                    case "Double":
                        DoubleValue = Convert.ToDouble(value is string ? double.Parse(text, CultureInfo.InvariantCulture) : value, CultureInfo.InvariantCulture);
                        break;
                    default:
                        StringValue = text;
                        break;
                }
                return true;
            }
            catch (Exception)
            {
                LOG.Write($"SC: value '{text}' is not valid for {Name} ({Type})");
                return false;
            }
        }

        public string ValueText => Convert.ToString(Value, CultureInfo.InvariantCulture);
    }

    public static class SC
    {
        private static MECF.Framework.Common.SCCore.SystemConfigManager M => Singleton<MECF.Framework.Common.SCCore.SystemConfigManager>.Instance;

        public static bool ContainsItem(string name) => M.GetItem(name) != null;

        public static SCConfigItem GetConfigItem(string name) => M.GetItem(name, true);

        public static T GetValue<T>(string name)
        {
            var item = M.GetItem(name, true);
            if (item == null) return default(T);
            object v = item.Value;
            if (v is T t) return t;
            try { return (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture); }
            catch (Exception) { LOG.Write($"SC: {name} ({item.Type}) read as {typeof(T).Name} failed"); return default(T); }
        }

        public static string GetStringValue(string name) => M.GetItem(name, true)?.ValueText;

        public static void SetItemValue(string name, object value) => M.SetItemValue(name, value);
    }
}

namespace MECF.Framework.Common.SCCore
{
    using Torrozo.Core.RT.SCCore;

    public class SystemConfigManager
    {
        private readonly ConcurrentDictionary<string, SCConfigItem> _items = new ConcurrentDictionary<string, SCConfigItem>();
        private readonly ConcurrentDictionary<string, bool> _reportedMissing = new ConcurrentDictionary<string, bool>();
        private readonly object _saveLock = new object();
        private string _userFile;

        public void Initialize(string sccfgPath)
        {
            string path = LogManager.LocalPath(sccfgPath);
            _userFile = path + ".user";
            var doc = new XmlDocument();
            doc.Load(path);
            Load(doc.DocumentElement, "");
            if (File.Exists(_userFile))
            {
                try
                {
                    var user = new XmlDocument();
                    user.Load(_userFile);
                    foreach (XmlElement e in user.DocumentElement.ChildNodes.OfType<XmlElement>())
                    {
                        string name = e.GetAttribute("name");
                        var item = GetItem(name) ?? AddItem(name, "String");
                        item.SetValue(e.GetAttribute("value"));
                    }
                }
                catch (Exception ex) { LOG.Write(ex, "SC: cannot read " + _userFile); }
            }
            LOG.Info($"SC: {_items.Count} items loaded from {path}", false, LogFlag.ONLY_FILE);
        }

        public void Terminate()
        {
            Save();
        }

        private void Load(XmlElement node, string prefix)
        {
            foreach (XmlElement e in node.ChildNodes.OfType<XmlElement>())
            {
                string name = e.GetAttribute("name");
                if (e.Name == "configs")
                {
                    // Every group name is part of the key: System/SetUp/EPDInstalled -> System.SetUp.EPDInstalled.
                    Load(e, string.IsNullOrEmpty(name) ? prefix : prefix + name + ".");
                }
                else if (e.Name == "config")
                {
                    var item = new SCConfigItem
                    {
                        Name = prefix + name,
                        Type = e.GetAttribute("type"),
                        Default = e.GetAttribute("default"),
                    };
                    item.Type = NormalizeType(item.Type);
                    item.StringValue = "";
                    item.SetValue(item.Default);
                    _items[item.Name] = item;
                }
            }
        }

        private static string NormalizeType(string type)
        {
            switch ((type ?? "").ToLowerInvariant())
            {
                case "bool": case "boolean": return "Bool";
                case "integer": case "int": case "int32": return "Integer";
                case "double": case "float": case "single": return "Double";
                default: return "String";
            }
        }

        private SCConfigItem AddItem(string name, string type)
        {
            var item = new SCConfigItem { Name = name, Type = type, StringValue = "" };
            return _items.GetOrAdd(name, item);
        }

        public SCConfigItem GetItem(string name, bool reportMissing = false)
        {
            if (name != null && _items.TryGetValue(name, out var item)) return item;
            if (reportMissing && name != null && _reportedMissing.TryAdd(name, true))
                LOG.Write($"SC: config item '{name}' not defined in System.sccfg");
            return null;
        }

        public void SetItemValue(string name, object value)
        {
            var item = GetItem(name) ?? AddItem(name, value is bool ? "Bool" : value is int ? "Integer" : value is double || value is float ? "Double" : "String");
            if (item.SetValue(value))
            {
                LOG.Info($"SC: {name} = {item.ValueText}", false, LogFlag.ONLY_FILE);
                Save();
            }
        }

        private void Save()
        {
            if (_userFile == null) return;
            lock (_saveLock)
            {
                try
                {
                    var doc = new XmlDocument();
                    var root = doc.AppendChild(doc.CreateElement("root"));
                    foreach (var item in _items.Values.OrderBy(i => i.Name))
                    {
                        // Only values that differ from the default are kept.
                        var def = new SCConfigItem { Name = item.Name, Type = item.Type, StringValue = "" };
                        def.SetValue(item.Default ?? "");
                        if (item.Default != null && def.ValueText == item.ValueText) continue;
                        var e = doc.CreateElement("config");
                        e.SetAttribute("name", item.Name);
                        e.SetAttribute("value", item.ValueText);
                        root.AppendChild(e);
                    }
                    doc.Save(_userFile);
                }
                catch (Exception ex) { LOG.Write(ex, "SC: cannot write " + _userFile); }
            }
        }
    }
}
