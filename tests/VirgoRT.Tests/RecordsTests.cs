/*
 * Checks the program's database records by running the psql command-line client. One test creates
 * a throwaway database named after the test process, runs the schema script into it twice and
 * checks the record tables, then drops the database whatever happens. The other tests share a
 * running program through the RunningRt fixture: one brings PMA to Idle with its dry pump on, runs
 * a leak check and waits for its result row; the other waits for new data_collection rows that
 * hold Rt.Status. Db reads the login from the program's config once and starts a new psql process
 * for every query.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;

namespace VirgoRT.Tests
{
    /// <summary>The schema script on a fresh database (G1).</summary>
    public class RecordsSchemaTests
    {
        [Fact]
        public void SchemaScriptCreatesTheRecordTablesOnAFreshDatabase()
        {
            // The process id keeps this name apart from databases made by other test processes;
            // the DROP first removes one left over under the same name.
            var name = "virgo_schema_test_" + Process.GetCurrentProcess().Id;
            var script = Path.Combine(RtHostSession.HostDir, "Config", "DBModel.sql");
            // Both statements connect to the postgres database, because PostgreSQL cannot create
            // or drop the database a session is connected to.
            Db.Run($"DROP DATABASE IF EXISTS {name}", "postgres");
            Db.Run($"CREATE DATABASE {name}", "postgres");
            try
            {
                // With ON_ERROR_STOP, psql exits nonzero at the first failing statement, and
                // Db.Psql then throws, which fails the test.
                Db.Psql(name, "-v ON_ERROR_STOP=1 -q -f \"" + script + "\"");
                Db.Psql(name, "-v ON_ERROR_STOP=1 -q -f \"" + script + "\""); // run at every start: twice is fine
                // string_agg joins the public table names into one space-separated value, so
                // Scalar's first-line result splits into the array that Assert.Contains searches;
                // with no tables the aggregate is null and psql prints an empty line.
                var tables = Db.Scalar("select string_agg(table_name, ' ' order by table_name) from information_schema.tables where table_schema = 'public'", name).Split(' ');
                foreach (var t in new[] { "carrier_data", "wafer_data", "lot_data", "lot_wafer_data", "pj_data", "process_data", "recipe_step_data", "step_fdc_data", "leak_check_data", "data_collection" })
                    Assert.Contains(t, tables);
            }
            finally
            {
                // This runs even when an assertion fails, so the test database is not left on the
                // server.
                Db.Run($"DROP DATABASE IF EXISTS {name}", "postgres");
            }
        }
    }

    /// <summary>Leak-check rows and data collection written by the running program (G1, G2).</summary>
    public class RecordsTests : IClassFixture<RunningRt>
    {
        private readonly RtHostSession _rt;

        public RecordsTests(RunningRt fixture) { _rt = fixture.Rt; }

        [Fact]
        public void LeakCheckWritesItsResultRow()
        {
            // The leak check is sent only from Idle, so a chamber in any other state is homed
            // first, with 60 seconds allowed.
            if (_rt.Poll("PMA.FsmState") != "Idle")
            {
                Assert.True(_rt.Do("PMA.Home"));
                Assert.Equal("Idle", _rt.WaitData("PMA.FsmState", "Idle", 60));
            }
            // PM_Pump is sent only when DeviceData lacks IsOn=True, so a pump left on by an
            // earlier test is not started again.
            if (!_rt.Poll("PMA.DryPump.DeviceData").Contains("IsOn=True"))
            {
                Assert.True(_rt.Do("PMA.PM_Pump"));    // FsmState is still Idle until the chamber takes the message
                Assert.Equal("IsOn=True", HostTests.WaitLine(() => _rt.Poll("PMA.DryPump.DeviceData"), "IsOn=True", 30));
            }
            // The chamber must be back at Idle before PM_LeakCheck is sent.
            Assert.Equal("Idle", _rt.WaitData("PMA.FsmState", "Idle", 30));
            // This is one second before now, so a row stamped in the same second as the command
            // still passes operate_time >= started, while rows from earlier runs are excluded.
            var started = DateTime.Now.AddSeconds(-1).ToString("yyyy-MM-dd HH:mm:ss");
            Assert.True(_rt.Do("PMA.PM_LeakCheck 1"));
            // The begin-pressure log line shows the check has started; the result row then has 10
            // seconds to appear.
            Assert.NotNull(_rt.WaitFor("PMA: Leak check: begin pressure", 60));
            // The count must become exactly 1; a second matching row since started would also fail
            // the wait.
            Assert.Equal("1", HostTests.WaitLine(() => Db.Scalar($"select count(*) from leak_check_data where module_name = 'PMA' and leak_check_time = 1 and status = 'Succeed' and operate_time >= '{started}'"), "1", 10));
            Assert.Equal("Idle", _rt.WaitData("PMA.FsmState", "Idle", 30));
        }

        [Fact]
        public void DataCollectionWritesTheSubscribedData()
        {
            // The newest existing time, or a fixed old date when the table is empty, marks where
            // this test's rows begin.
            var last = Db.Scalar("select coalesce(max(time), '2000-01-01') from data_collection");
            // The ? operator tests for the key Rt.Status in data; psql prints the boolean as t or
            // f, and WaitLine waits up to 25 seconds for t.
            var rows = HostTests.WaitLine(() => Db.Scalar($"select count(*) > 0 from data_collection where time > '{last}' and data ? 'Rt.Status'"), "t", 25);
            Assert.Equal("t", rows);
        }
    }

    /// <summary>The program's database through psql, with the credentials of its connection string.</summary>
    internal static class Db
    {
        /// <summary>
        /// This is evaluated once, on first use. The array order is server, port, user, password,
        /// database, and Psql and Scalar index it by position.
        /// </summary>
        private static readonly Lazy<string[]> Login = new Lazy<string[]>(() =>
        {
            var doc = new XmlDocument();
            doc.Load(Path.Combine(RtHostSession.HostDir, "VirgoRT.exe.config"));
            var cs = ((XmlElement)doc.SelectSingleNode("/configuration/connectionStrings/add[@name='PostgreSQL']")).GetAttribute("connectionString");
            // Part matches key=value in the semicolon-separated string, ignoring case and spaces
            // around '='. An absent key or an empty value gives the default, so
            // "Server=h;Port=5433" yields h and 5433, and User Id falls back to postgres.
            string Part(string key, string dflt) => Regex.Match(cs, "(?i)(^|;)\\s*" + key + "\\s*=\\s*([^;]*)").Groups[2].Value is var v && v != "" ? v : dflt;
            return new[] { Part("Server", "127.0.0.1"), Part("Port", "5432"), Part("User Id", "postgres"), Part("Password", ""), Part("Database", "virgodb") };
        });

        /// <summary>First column of the first row (trimmed; "" when none) of a query on the program's database or another.</summary>
        public static string Scalar(string sql, string database = null) => Psql(database ?? Login.Value[4], "-tA -c \"" + sql.Replace("\"", "\\\"") + "\"").Split('\n')[0].Trim();

        /// <summary>
        /// Quiet mode and ON_ERROR_STOP together make a failing statement throw through Psql; the
        /// output is discarded.
        /// </summary>
        public static void Run(string sql, string database) => Psql(database, "-v ON_ERROR_STOP=1 -q -c \"" + sql + "\"");

        public static string Psql(string database, string args)
        {
            var l = Login.Value;
            // The host, port and user come from the config, while the database is chosen per call,
            // which lets Run target postgres.
            var info = new ProcessStartInfo("psql", $"-h {l[0]} -p {l[1]} -U {l[2]} -d {database} {args}")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            // psql reads the password from PGPASSWORD instead of prompting for it.
            info.EnvironmentVariables["PGPASSWORD"] = l[3];
            using (var p = Process.Start(info))
            {
                // Both redirected streams are read to their end before WaitForExit, so the exit
                // code is taken after psql has finished writing.
                var output = p.StandardOutput.ReadToEnd();
                var error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                // A nonzero exit throws with the arguments and psql's error text; on success the
                // error text is dropped.
                if (p.ExitCode != 0) throw new InvalidOperationException($"psql {args}: {error}");
                return output;
            }
        }
    }
}
