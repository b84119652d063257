// Stand-in for the missing framework: IoManager loads the interlock rules (Interlock.Virgo.xml) that
// DOAccessor.Check/SetValue apply.
// Format (each Action: an output may only be set to `value` while all its Limits hold):
//   <Interlock>
//     <Action do="PMA.DO_xxx" value="true" tip="why">
//       <Limit di="PMA.DI_yyy" value="true"/>
//       <Limit do="PMA.DO_zzz" value="false"/>
//     </Action>
//   </Interlock>
// Limits naming an IO the map does not hold are dropped with a log line.
using System;
using System.Collections.Generic;
using System.Xml;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.Log;

namespace MECF.Framework.Common.IOCore
{
    public class IoManager
    {
        private class Limit { public string Name; public Func<bool> Read; public bool Value; }
        private class Rule { public string Tip; public List<Limit> Limits = new List<Limit>(); }

        private static readonly Dictionary<string, List<Rule>> _rules = new Dictionary<string, List<Rule>>();

        public bool Initialize(string interlockFile)
        {
            lock (_rules)
            {
                _rules.Clear();
                try
                {
                    var doc = new XmlDocument();
                    doc.Load(interlockFile);
                    foreach (XmlElement action in doc.DocumentElement.SelectNodes("Action"))
                    {
                        string doName = action.GetAttribute("do");
                        if (IO.DO[doName] == null)
                        {
                            LOG.Write($"Interlock: output {doName} is not in the IO map, rule ignored");
                            continue;
                        }
                        var rule = new Rule { Tip = action.GetAttribute("tip") };
                        foreach (XmlElement lim in action.SelectNodes("Limit"))
                        {
                            string name = lim.HasAttribute("di") ? lim.GetAttribute("di") : lim.GetAttribute("do");
                            Func<bool> read = null;
                            if (lim.HasAttribute("di") && IO.DI[name] != null) { var a = IO.DI[name]; read = () => a.Value; }
                            if (lim.HasAttribute("do") && IO.DO[name] != null) { var a = IO.DO[name]; read = () => a.Value; }
                            if (read == null)
                            {
                                LOG.Write($"Interlock: limit {name} of {doName} is not in the IO map, limit ignored");
                                continue;
                            }
                            rule.Limits.Add(new Limit { Name = name, Read = read, Value = ParseBool(lim.GetAttribute("value")) });
                        }
                        string key = Key(doName, ParseBool(action.GetAttribute("value")));
                        if (!_rules.ContainsKey(key)) _rules[key] = new List<Rule>();
                        _rules[key].Add(rule);
                    }
                }
                catch (Exception ex)
                {
                    LOG.Write($"Interlock file {interlockFile} not loaded: {ex.Message}");
                    return false;
                }
            }
            return true;
        }

        internal static bool CheckInterlock(string doName, bool value, out string reason)
        {
            reason = string.Empty;
            List<Rule> rules;
            lock (_rules)
            {
                if (!_rules.TryGetValue(Key(doName, value), out rules))
                    return true;
            }
            foreach (var rule in rules)
                foreach (var lim in rule.Limits)
                {
                    if (lim.Read() != lim.Value)
                    {
                        reason = $"Interlock: {doName} can not be set to {value}, {lim.Name} is not {lim.Value}" +
                                 (string.IsNullOrEmpty(rule.Tip) ? "" : $" ({rule.Tip})");
                        return false;
                    }
                }
            return true;
        }

        private static string Key(string name, bool value) => name + "=" + value;

        private static bool ParseBool(string s) => string.IsNullOrEmpty(s) || s.Trim().ToLower() == "true" || s.Trim() == "1";
    }
}
