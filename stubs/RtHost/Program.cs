// Stand-in for the WPF shell and the operator UI (the host of the runtime here). It creates VirgoRT's
// internal ToolLoader by reflection, starts it through RtApplication, prints every event EV posts, and reads
// commands from the console, one a line:
//   <OperationName> [args...]   runs OP.DoOperation and prints whether it was accepted
//   ?<DataName>                 prints DATA.Poll
//   sleep <seconds>             waits
//   quit                        stops the runtime (ToolLoader.Terminate) and exits
// Arguments are typed: 12 int, 1.5 double, true/false bool, "text" or a bare word string,
// [a,b,...] string array ([true,false,...] bool array), {Key:value,...} Dictionary<string,object> (values
// typed the same way), 1.5f float (what the operator UI sends where a routine reads a float).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using MECF.Framework.RT.Core.Applications;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.Util;

namespace RtHost
{
    internal class HostInstance : IRtInstance
    {
        public HostInstance(IRtLoader loader) { Loader = loader; }
        public string SystemName => "Virgo";
        public string DatabaseName => "virgodb";
        public bool KeepRunningAfterUnknownException => false;
        public IRtLoader Loader { get; }
    }

    internal static class Program
    {
        private static int Main()
        {
            Singleton<EventManager>.Instance.FireEvent += PrintEvent;
            try
            {
                var type = Assembly.Load("VirgoRT").GetType("VirgoRT.Instances.ToolLoader", true);
                var loader = (IRtLoader)Activator.CreateInstance(type, true);
                Singleton<RtApplication>.Instance.Initialize(new HostInstance(loader));
            }
            catch (Exception ex)
            {
                Console.WriteLine("RtHost: start failed: " + ex);
                Stop(1);
            }
            Console.WriteLine("RtHost: ready (<Operation> [args...] | ?<Data> | sleep <s> | quit)");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0) continue;
                if (Console.IsInputRedirected) Console.WriteLine("> " + line);
                if (line == "quit") break;
                try { Run(line); }
                catch (Exception ex) { Console.WriteLine("error: " + ex.Message); }
            }
            Stop(0);
            return 0;
        }

        private static void Stop(int code)
        {
            try { Singleton<RtApplication>.Instance.Terminate(); }
            catch (Exception ex) { Console.WriteLine("RtHost: terminate failed: " + ex.Message); }
            Console.WriteLine("RtHost: stopped");
            Environment.Exit(code);
        }

        private static void Run(string line)
        {
            if (line.StartsWith("?"))
            {
                string key = line.Substring(1).Trim();
                Console.WriteLine($"{key} = {Show(DATA.Poll(key), 0)}");
                return;
            }
            var tokens = Tokenize(line);
            if (tokens[0] == "sleep")
            {
                Thread.Sleep(TimeSpan.FromSeconds(tokens.Count > 1 ? Convert.ToDouble(Parse(tokens[1]), CultureInfo.InvariantCulture) : 1));
                return;
            }
            var args = tokens.Skip(1).Select(Parse).ToArray();
            bool ok = OP.DoOperation(tokens[0], out string reason, 0, args);
            Console.WriteLine($"{tokens[0]}: {(ok ? "accepted" : "not accepted")}{(ok || string.IsNullOrEmpty(reason) ? "" : " (" + reason + ")")}");
        }

        private static void PrintEvent(EventItem e)
        {
            var sb = new StringBuilder($"{e.OccuringTime:HH:mm:ss.fff} EV {e.Level} {e.Source}: {e.Description}");
            if (e.EventEnum != e.Description && !e.EventEnum.StartsWith("Default")) sb.Append($" <{e.EventEnum}>");
            if (e.DVID.Count > 0) sb.Append(" " + Show(e.DVID, 0));
            if (e.ObjDVID.Count > 0) sb.Append(" " + Show(e.ObjDVID, 0));
            Console.WriteLine(sb.ToString());
        }

        /// <summary>Splits on blanks outside quotes, brackets and braces.</summary>
        private static List<string> Tokenize(string line)
        {
            var list = new List<string>();
            var cur = new StringBuilder();
            int depth = 0;
            bool quoted = false;
            foreach (char c in line)
            {
                if (c == '"') quoted = !quoted;
                else if (!quoted && (c == '[' || c == '{')) depth++;
                else if (!quoted && (c == ']' || c == '}')) depth--;
                if (char.IsWhiteSpace(c) && !quoted && depth == 0)
                {
                    if (cur.Length > 0) { list.Add(cur.ToString()); cur.Clear(); }
                    continue;
                }
                cur.Append(c);
            }
            if (cur.Length > 0) list.Add(cur.ToString());
            return list;
        }

        /// <summary>Splits the inside of [..] or {..} on commas outside quotes and nested brackets.</summary>
        private static List<string> SplitItems(string inner)
        {
            var list = new List<string>();
            var cur = new StringBuilder();
            int depth = 0;
            bool quoted = false;
            foreach (char c in inner)
            {
                if (c == '"') quoted = !quoted;
                else if (!quoted && (c == '[' || c == '{')) depth++;
                else if (!quoted && (c == ']' || c == '}')) depth--;
                if (c == ',' && !quoted && depth == 0) { list.Add(cur.ToString().Trim()); cur.Clear(); continue; }
                cur.Append(c);
            }
            if (cur.Length > 0 || list.Count > 0) list.Add(cur.ToString().Trim());
            return list;
        }

        private static string Unquote(string s) => s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;

        private static object Parse(string tok)
        {
            tok = tok.Trim();
            if (tok.Length >= 2 && tok[0] == '"' && tok[tok.Length - 1] == '"') return Unquote(tok);
            if (tok.StartsWith("[") && tok.EndsWith("]"))
            {
                var items = SplitItems(tok.Substring(1, tok.Length - 2)).Select(Unquote).ToArray();
                return items.Length > 0 && items.All(x => bool.TryParse(x, out _)) ? (object)items.Select(bool.Parse).ToArray() : items;
            }
            if (tok.StartsWith("{") && tok.EndsWith("}"))
            {
                var dict = new Dictionary<string, object>();
                foreach (var item in SplitItems(tok.Substring(1, tok.Length - 2)))
                {
                    int i = item.IndexOf(':');
                    if (i < 0) throw new FormatException("dictionary item without ':' : " + item);
                    dict[Unquote(item.Substring(0, i).Trim())] = Parse(item.Substring(i + 1));
                }
                return dict;
            }
            if (int.TryParse(tok, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n)) return n;
            if (double.TryParse(tok, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
            if (tok.EndsWith("f") && float.TryParse(tok.Substring(0, tok.Length - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) return f;
            if (bool.TryParse(tok, out bool b)) return b;
            return tok;
        }

        private static string Show(object o, int depth)
        {
            switch (o)
            {
                case null: return "null";
                case string s: return s;
                case IDictionary dict:
                    return "{" + string.Join(", ", dict.Keys.Cast<object>().Select(k => $"{k}: {Show(dict[k], depth + 1)}")) + "}";
                case IEnumerable list:
                    return "[" + string.Join(", ", list.Cast<object>().Select(x => Show(x, depth + 1))) + "]";
            }
            var t = o.GetType();
            if (t.IsPrimitive || t.IsEnum || o is decimal || o is DateTime || o is Guid || depth > 1) return Convert.ToString(o, CultureInfo.InvariantCulture);
            var props = t.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0).ToList();
            if (props.Count == 0 || t.GetMethod("ToString", Type.EmptyTypes)?.DeclaringType != typeof(object)) return o.ToString();
            return t.Name + " {" + string.Join(", ", props.Select(p => $"{p.Name}={Show(SafeGet(p, o), depth + 1)}")) + "}";
        }

        private static object SafeGet(PropertyInfo p, object o)
        {
            try { return p.GetValue(o); } catch (Exception ex) { return "<" + ex.GetBaseException().Message + ">"; }
        }
    }
}
