/*
 * Resets shared data state in one call: sets eight static members of Pelleren.DataAccess.Context
 * to null, then empties SqlClient's connection pools for the whole process.
 */
using System.Data.SqlClient;

namespace DatabaseProvider
{
    /// <summary>The process-wide database state: the model's static caches and SqlClient's connection pools.</summary>
    public static class DatabaseContext
    {
        public static void Clear()
        {
            Pelleren.DataAccess.Context.AllDataColumn = null;
            Pelleren.DataAccess.Context.Bcs = null;
            Pelleren.DataAccess.Context.Bds = null;
            Pelleren.DataAccess.Context.BizDefaultValue = null;
            Pelleren.DataAccess.Context.DcCode = null;
            Pelleren.DataAccess.Context.DeCode = null;
            Pelleren.DataAccess.Context.ColsByFilter = null;
            Pelleren.DataAccess.Context.Dcs = null;
            // Connections in use are not closed here; SqlClient discards them instead of pooling
            // them when they are closed.
            SqlConnection.ClearAllPools();
        }
    }
}
