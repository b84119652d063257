// Stand-in for the missing framework: the PostgreSQL link. Initialize creates the program's
// database when it is missing (through the server's "postgres" database, same credentials), then
// runs the schema script (DBModel.sql, written to be run at every start) on it. Reads run at once
// on a pooled connection; record writes are queued and run in order by one worker thread, so that
// machine threads never wait for the database. Without a database the program runs on: queries
// return null and writes are dropped (logged once).
using System;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Npgsql;
using Torrozo.Core.RT.Log;

namespace Torrozo.Core.RT.DBCore
{
    public class DatabaseManager
    {
        private string _connectionString;
        private BlockingCollection<Tuple<string, object[]>> _queue;
        private Thread _worker;
        private bool _writeErrorLogged;

        public bool IsConnected { get; private set; }

        public void Initialize(string connectionString, string dbName, string sqlFile)
        {
            try
            {
                if (!Regex.IsMatch(dbName ?? "", "^[A-Za-z_][A-Za-z0-9_]*$"))
                    throw new ArgumentException("database name not valid: " + dbName);
                var builder = new NpgsqlConnectionStringBuilder(connectionString) { Database = "postgres", Pooling = false };
                using (var conn = new NpgsqlConnection(builder.ConnectionString))
                {
                    conn.Open();
                    bool exists;
                    using (var cmd = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @name", conn))
                    {
                        cmd.Parameters.AddWithValue("name", dbName);
                        exists = cmd.ExecuteScalar() != null;
                    }
                    if (!exists)
                    {
                        // a database name cannot be a parameter; it was checked to be a plain identifier above
                        using (var cmd = new NpgsqlCommand($"CREATE DATABASE \"{dbName}\"", conn))
                            cmd.ExecuteNonQuery();
                        LOG.Write("Database " + dbName + " created");
                    }
                }

                builder = new NpgsqlConnectionStringBuilder(connectionString) { Database = dbName };
                _connectionString = builder.ConnectionString;
                string script = LogManager.LocalPath(sqlFile);
                if (File.Exists(script))
                {
                    using (var conn = new NpgsqlConnection(_connectionString))
                    using (var cmd = new NpgsqlCommand(File.ReadAllText(script), conn))
                    {
                        conn.Open();
                        cmd.ExecuteNonQuery();
                    }
                }
                else
                {
                    LOG.Write("Database schema file not found: " + sqlFile);
                }
                IsConnected = true;
                LOG.Write("Database " + dbName + " connected");
            }
            catch (Exception ex)
            {
                IsConnected = false;
                LOG.Error("Database not available, running without it: " + ex.Message);
            }

            _queue = new BlockingCollection<Tuple<string, object[]>>();
            _worker = new Thread(WriteLoop) { Name = "DatabaseWriter", IsBackground = true };
            _worker.Start();
        }

        public void Terminate()
        {
            if (_queue == null)
                return;
            _queue.CompleteAdding();
            _worker?.Join(3000);
        }

        /// <summary>Queues a write (SQL with parameters @p0, @p1, ... taking the values in order).</summary>
        internal void Enqueue(string sql, params object[] values)
        {
            if (!IsConnected || _queue == null || _queue.IsAddingCompleted)
                return;
            _queue.Add(Tuple.Create(sql, values));
        }

        /// <summary>Runs a query at once; null when it failed or there is no database.</summary>
        internal DataTable Query(string sql, object[] values)
        {
            if (!IsConnected)
                return null;
            try
            {
                using (var conn = new NpgsqlConnection(_connectionString))
                using (var cmd = NewCommand(sql, values, conn))
                using (var adapter = new NpgsqlDataAdapter(cmd))
                {
                    conn.Open();
                    var table = new DataTable();
                    adapter.Fill(table);
                    return table;
                }
            }
            catch (Exception ex)
            {
                LOG.Write("DB query failed: " + ex.Message + " (" + sql + ")");
                return null;
            }
        }

        /// <summary>Runs a statement at once; rows affected, -1 when it failed or there is no database.</summary>
        internal int Execute(string sql, object[] values)
        {
            if (!IsConnected)
                return -1;
            try
            {
                using (var conn = new NpgsqlConnection(_connectionString))
                using (var cmd = NewCommand(sql, values, conn))
                {
                    conn.Open();
                    return cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                LOG.Write("DB statement failed: " + ex.Message + " (" + sql + ")");
                return -1;
            }
        }

        private void WriteLoop()
        {
            foreach (var item in _queue.GetConsumingEnumerable())
            {
                if (Execute(item.Item1, item.Item2) < 0 && !_writeErrorLogged)
                {
                    _writeErrorLogged = true;
                    LOG.Error("Database record not written: " + item.Item1);
                }
            }
        }

        private static NpgsqlCommand NewCommand(string sql, object[] values, NpgsqlConnection conn)
        {
            var cmd = new NpgsqlCommand(sql, conn);
            if (values != null)
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("p" + i, values[i] ?? DBNull.Value);
            return cmd;
        }
    }
}
