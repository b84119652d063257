// Stand-in for the missing framework: data collection. Every 10 s it samples the published data
// items flagged for the database (DATA items subscribed with SubscriptionAttribute.FLAG.SaveDB)
// and stores them as one row of data_collection (time, data as a JSON object name -> value).
// Only plain values (numbers, bools, text, enums) are stored.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.RT.Log;
using Torrozo.Core.Util;

namespace Torrozo.Core.RT.DataCollection
{
    public class DataCollectionManager
    {
        private const int PeriodMs = 10000;
        private PeriodicJob _job;

        public void Initialize(string dbName)
        {
            if (!Singleton<DatabaseManager>.Instance.IsConnected)
            {
                LOG.Write("Data collection off: database " + dbName + " not connected");
                return;
            }
            _job = new PeriodicJob(PeriodMs, Collect, "DataCollection", true);
        }

        public void Terminate()
        {
            _job?.Stop();
        }

        private bool Collect()
        {
            var json = new StringBuilder("{");
            foreach (string key in Singleton<DataManager>.Instance.KeysWithFlag(SubscriptionAttribute.FLAG.SaveDB).ToList())
            {
                string value = Json(DATA.Poll(key));
                if (value == null)
                    continue;
                if (json.Length > 1)
                    json.Append(',');
                json.Append(Json(key)).Append(':').Append(value);
            }
            json.Append('}');
            Singleton<DatabaseManager>.Instance.Enqueue("INSERT INTO data_collection (time, data) VALUES (@p0, CAST(@p1 AS jsonb))", DateTime.Now, json.ToString());
            return true;
        }

        /// <summary>JSON text of a plain value; null for anything else.</summary>
        private static string Json(object v)
        {
            switch (v)
            {
                case null: return null;
                case bool b: return b ? "true" : "false";
                case float f: return float.IsNaN(f) || float.IsInfinity(f) ? null : f.ToString("R", CultureInfo.InvariantCulture);
                case double d: return double.IsNaN(d) || double.IsInfinity(d) ? null : d.ToString("R", CultureInfo.InvariantCulture);
                case Enum e: return Json(e.ToString());
                case string s:
                    var sb = new StringBuilder("\"");
                    foreach (char c in s)
                    {
                        if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                        else if (c < ' ') sb.AppendFormat("\\u{0:x4}", (int)c);
                        else sb.Append(c);
                    }
                    return sb.Append('"').ToString();
            }
            return v is IConvertible n && n.GetTypeCode() >= TypeCode.SByte && n.GetTypeCode() <= TypeCode.Decimal
                ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        }
    }
}
