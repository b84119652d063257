// Stand-in for the missing framework: direct database access for the program. SQL takes its
// values as parameters @p0, @p1, ... (in the order given); a query returns a DataTable (null when
// it failed or there is no database).
using System.Data;
using Torrozo.Core.RT.DBCore;
using Torrozo.Core.Util;

namespace MECF.Framework.Common.DBCore
{
    public static class DataQuery
    {
        public static DataTable Query(string sql, params object[] values)
        {
            return Singleton<DatabaseManager>.Instance.Query(sql, values);
        }

        /// <summary>Runs an insert/update/delete at once; rows affected, -1 on failure.</summary>
        public static int Execute(string sql, params object[] values)
        {
            return Singleton<DatabaseManager>.Instance.Execute(sql, values);
        }
    }
}
