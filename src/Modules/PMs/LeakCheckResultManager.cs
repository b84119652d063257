/*
 * Keeps an in-memory copy of each module's leak check results next to the leak_check_data table.
 * Initialize has to run for a module before its list is published: it converts each row, stores
 * the list and subscribes a getter that returns a copy. AddLeakCheck inserts the row first and
 * then puts the result at the front of the list. DeleteLeakCheck deletes the row and then removes
 * matching entries. Every read and write of the dictionary and its lists goes through one lock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;
using MECF.Framework.Common.DBCore;

namespace VirgoRT.Modules.PMs
{
    /// <summary>
    /// One stored leak check (a row of leak_check_data).
    /// </summary>
    public class LeakCheckResult
    {
        /// <summary>
        /// For added results this is the text of a new Guid; for loaded results it is the guid
        /// column converted with ToString. DeleteLeakCheck matches on it.
        /// </summary>
        public string Guid { get; set; }
        public DateTime OperateTime { get; set; }
        public string ModuleName { get; set; }
        public string Status { get; set; }
        public double LeakRate { get; set; }
        public double StartPressure { get; set; }
        public double StopPressure { get; set; }
        public int LeakCheckTime { get; set; }
    }

    /// <summary>
    /// 泄露检测结果: keeps the leak check results of each chamber, loaded from leak_check_data at
    /// start, newest first, and published as "{Module}.LeakCheckResultList"; adds and deletes rows.
    /// </summary>
    public class LeakCheckResultManager
    {
        /// <summary>
        /// Guards _results and each list in it, which the published getter reads while AddLeakCheck
        /// and DeleteLeakCheck change them.
        /// </summary>
        private readonly object _locker = new object();
        private readonly Dictionary<string, List<LeakCheckResult>> _results = new Dictionary<string, List<LeakCheckResult>>();

        /// <summary>
        /// Loads the stored results of the module.
        /// </summary>
        public void Initialize(string module)
        {
            var list = new List<LeakCheckResult>();
            try
            {
                // The module is bound as @p0, and sorting by operate_time DESC gives the
                // newest-first order that AddLeakCheck keeps by inserting at index 0.
                DataTable table = DataQuery.Query("SELECT * FROM \"leak_check_data\" WHERE \"module_name\" = @p0 ORDER BY \"operate_time\" DESC;", module);
                if (table != null)
                {
                    foreach (DataRow row in table.Rows)
                    {
                        // ModuleName comes from the argument rather than the row. An operate_time
                        // that is not a DateTime, such as DBNull, becomes DateTime.MinValue, and
                        // DBNull numeric columns become 0, so a null leak_rate loads as 0.0.
                        list.Add(new LeakCheckResult
                        {
                            Guid = row["guid"].ToString(),
                            OperateTime = row["operate_time"] is DateTime t ? t : DateTime.MinValue,
                            ModuleName = module,
                            Status = row["status"].ToString(),
                            LeakRate = row["leak_rate"] is DBNull ? 0 : Convert.ToDouble(row["leak_rate"]),
                            StartPressure = row["start_pressure"] is DBNull ? 0 : Convert.ToDouble(row["start_pressure"]),
                            StopPressure = row["stop_pressure"] is DBNull ? 0 : Convert.ToDouble(row["stop_pressure"]),
                            LeakCheckTime = row["leak_check_time"] is DBNull ? 0 : Convert.ToInt32(row["leak_check_time"]),
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed load is only logged. The module still gets an empty list, or the rows
                // converted before the failure, and is still published.
                LOG.Write(ex, $"{module} leak check results not loaded");
            }

            // Replaces any earlier list, so calling Initialize again for the same module reloads
            // it and calls DATA.Subscribe again.
            lock (_locker)
                _results[module] = list;

            // The getter returns a copy taken under the lock, so readers never hold the live list.
            DATA.Subscribe($"{module}.LeakCheckResultList", () =>
            {
                lock (_locker)
                    return _results[module].ToList();
            }, SubscriptionAttribute.FLAG.IgnoreSaveDB);
        }

        /// <summary>
        /// Stores a finished leak check.
        /// </summary>
        public void AddLeakCheck(string module, DateTime operateTime, double leakRate, double startPressure, double stopPressure, int leakCheckTime)
        {
            // Status is always "Succeed" here, and the Guid is new on every call, so adding the
            // same check twice stores two rows.
            var result = new LeakCheckResult
            {
                Guid = Guid.NewGuid().ToString(),
                OperateTime = operateTime,
                ModuleName = module,
                Status = "Succeed",
                LeakRate = leakRate,
                StartPressure = startPressure,
                StopPressure = stopPressure,
                LeakCheckTime = leakCheckTime,
            };

            // The row is written before the list changes; if Execute throws, the exception leaves
            // this method with the list untouched.
            DataQuery.Execute("INSERT INTO \"leak_check_data\" (\"guid\", \"operate_time\", \"module_name\", \"status\", \"leak_rate\", \"start_pressure\", \"stop_pressure\", \"leak_check_time\") " +
                              "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7);",
                result.Guid, result.OperateTime, module, result.Status, leakRate, startPressure, stopPressure, leakCheckTime);

            lock (_locker)
            {
                // A module that was never initialized gets a list here but no published data item.
                if (!_results.ContainsKey(module))
                    _results[module] = new List<LeakCheckResult>();
                _results[module].Insert(0, result);
            }
        }

        /// <summary>
        /// Deletes one stored result by its id.
        /// </summary>
        public void DeleteLeakCheck(string module, string guid)
        {
            // A negative return only posts a warning; the entry is removed from the list either
            // way.
            if (DataQuery.Execute("DELETE FROM \"leak_check_data\" WHERE \"guid\" = @p0 AND \"module_name\" = @p1;", guid, module) < 0)
                EV.PostWarningLog(module, $"Leak check result {guid} not deleted");

            lock (_locker)
            {
                // Removes every entry with that guid, or none if it is absent.
                if (_results.ContainsKey(module))
                    _results[module].RemoveAll(x => x.Guid == guid);
            }
        }
    }
}
