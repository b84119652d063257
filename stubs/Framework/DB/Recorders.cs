// Stand-in for the missing framework: the history records kept in the database - carriers, wafers,
// lots, process jobs and recipe runs (with step times and each step's fault-detection summary).
// Every write is queued to the database worker (see DatabaseManager); ids are the Guid strings of
// the tracked objects. The tables are created by Config/DBModel.sql.
using System;
using System.Collections.Generic;
using MECF.Framework.Common.CommonData;
using MECF.Framework.Common.Equipment;
using MECF.Framework.Common.SubstrateTrackings;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.Util;

namespace MECF.Framework.Common.DBCore
{
    internal static class DB
    {
        public static void Write(string sql, params object[] values) => Singleton<DatabaseManager>.Instance.Enqueue(sql, values);
    }

    public static class CarrierDataRecorder
    {
        public static void Loaded(string guid, string station)
        {
            DB.Write("INSERT INTO carrier_data (guid, load_time, station) VALUES (@p0, @p1, @p2) ON CONFLICT (guid) DO NOTHING",
                guid, DateTime.Now, station);
        }

        public static void Unloaded(string guid)
        {
            DB.Write("UPDATE carrier_data SET unload_time = @p1 WHERE guid = @p0", guid, DateTime.Now);
        }
    }

    public static class WaferDataRecorder
    {
        public static void CreateWafer(string guid, string carrierGuid, string station, int slot, string waferId, string status)
        {
            DB.Write("INSERT INTO wafer_data (guid, create_time, station, slot, carrier_data_guid, wafer_id, create_status, process_status) " +
                     "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, 'Idle') ON CONFLICT (guid) DO NOTHING",
                guid, DateTime.Now, station, slot + 1, carrierGuid, waferId, status);
        }

        public static void DeleteWafer(string guid)
        {
            DB.Write("UPDATE wafer_data SET delete_time = @p1 WHERE guid = @p0", guid, DateTime.Now);
        }

        public static void SetWaferLotId(string guid, string lotName, string sequenceName)
        {
            DB.Write("UPDATE wafer_data SET lot_id = @p1, sequence_name = @p2 WHERE guid = @p0", guid, lotName, sequenceName);
        }

        public static void SetPjInfo(string guid, string pjGuid)
        {
            DB.Write("UPDATE wafer_data SET pj_data_guid = @p1 WHERE guid = @p0", guid, pjGuid);
        }

        public static void SetWaferProcessStatus(string guid, string status)
        {
            DB.Write("UPDATE wafer_data SET process_status = @p1 WHERE guid = @p0", guid, status);
        }
    }

    public static class LotDataRecorder
    {
        public static void StartLot(string guid, string carrierGuid, string carrierId, string lotName, string inputPort, string outputPort, int waferCount)
        {
            DB.Write("INSERT INTO lot_data (guid, start_time, carrier_data_guid, carrier_id, name, input_port, output_port, wafer_count) " +
                     "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7) ON CONFLICT (guid) DO NOTHING",
                guid, DateTime.Now, carrierGuid, carrierId, lotName, inputPort, outputPort, waferCount);
        }

        public static void InsertLotWafer(string lotGuid, string waferGuid)
        {
            DB.Write("INSERT INTO lot_wafer_data (lot_data_guid, wafer_data_guid, create_time) VALUES (@p0, @p1, @p2)",
                lotGuid, waferGuid, DateTime.Now);
        }

        public static void EndLot(string guid, int completeCount, int abortCount)
        {
            DB.Write("UPDATE lot_data SET end_time = @p1, complete_wafer_count = @p2, abort_wafer_count = @p3 WHERE guid = @p0",
                guid, DateTime.Now, completeCount, abortCount);
        }
    }

    public static class JobDataRecorder
    {
        public static void StartPJ(string guid, string carrierGuid, string cjGuid, string pjName, string inputPort, string outputPort, int waferCount)
        {
            DB.Write("INSERT INTO pj_data (guid, start_time, carrier_data_guid, cj_guid, name, input_port, output_port, wafer_count) " +
                     "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7) ON CONFLICT (guid) DO NOTHING",
                guid, DateTime.Now, carrierGuid, cjGuid, pjName, inputPort, outputPort, waferCount);
        }

        public static void EndPJ(string guid, int errorCount, int processedCount)
        {
            DB.Write("UPDATE pj_data SET end_time = @p1, error_wafer_count = @p2, processed_wafer_count = @p3 WHERE guid = @p0",
                guid, DateTime.Now, errorCount, processedCount);
        }
    }

    /// <summary>One recipe run in a chamber (process_data), its steps (recipe_step_data) and their summaries (step_fdc_data).</summary>
    public static class ProcessDataRecorder
    {
        /// <summary>A recipe starts in module; the wafer in module/slot (if any) is linked to the run.</summary>
        public static void Start(string guid, string module, int slot, string recipeName)
        {
            var wafer = WaferManager.Instance.GetWafer(ModuleHelper.Converter(module), slot);
            string waferGuid = wafer == null || wafer.IsEmpty ? null : wafer.InnerId.ToString();
            DB.Write("INSERT INTO process_data (guid, module_name, slot, wafer_data_guid, recipe_name, process_begin_time, process_status) " +
                     "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, 'Started') ON CONFLICT (guid) DO NOTHING",
                guid, module, slot, waferGuid, recipeName, DateTime.Now);
        }

        public static void UpdateStatus(string guid, string status, float recipeTotalTime)
        {
            DB.Write("UPDATE process_data SET process_status = @p1, recipe_total_time = @p2 WHERE guid = @p0", guid, status, recipeTotalTime);
        }

        /// <summary>The run ended with status (e.g. "Completed", "Failed").</summary>
        public static void End(string guid, string status)
        {
            DB.Write("UPDATE process_data SET process_end_time = @p1, process_status = @p2 WHERE guid = @p0", guid, DateTime.Now, status);
        }

        public static void StepStart(string guid, int stepNumber, string stepName, float stepTime)
        {
            DB.Write("INSERT INTO recipe_step_data (process_data_guid, step_number, step_name, step_begin_time, step_time) VALUES (@p0, @p1, @p2, @p3, @p4)",
                guid, stepNumber, stepName, DateTime.Now, stepTime);
        }

        public static void StepEnd(string guid, int stepNumber, List<FdcDataItem> items)
        {
            DB.Write("UPDATE recipe_step_data SET step_end_time = @p2 WHERE process_data_guid = @p0 AND step_number = @p1 AND step_end_time IS NULL",
                guid, stepNumber, DateTime.Now);
            if (items == null)
                return;
            foreach (var item in items)
                DB.Write("INSERT INTO step_fdc_data (process_data_guid, step_number, create_time, parameter_name, sample_count, min_value, max_value, setpoint, std_value, mean_value) " +
                         "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9)",
                    guid, stepNumber, DateTime.Now, item.Name, item.SampleCount, item.MinValue, item.MaxValue, item.SetPoint, item.StdValue, item.MeanValue);
        }
    }
}
