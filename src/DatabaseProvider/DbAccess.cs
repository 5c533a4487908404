/*
 * Reads connection settings from an XML appSettings file and runs SQL text or stored procedures
 * through a provider factory chosen by one of those settings. Every public query and execute
 * method goes through Run. Run uses either the shared connection and transaction opened by
 * CreateConnection, or a fresh connection that it disposes when the call ends. The shared
 * connection, shared transaction and settings cache are static, so one connection and one
 * transaction serve the whole process. CreateConnection must come before, and CloseConnection
 * after, the calls that are meant to share a transaction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Xml;

namespace Pelleren.DatabaseProvider
{
    /// <summary>
    /// The only road to the database. configFileName names an XML file
    /// &lt;configuration&gt;&lt;appSettings&gt;&lt;add key="Server|User|Database|Password|Provider" value=".."/&gt;, with Database
    /// third (DatabaseManager.GetDatabaseName reads it by position). Provider is the assembly-qualified name of a
    /// DbProviderFactory with a static Instance; absent, SqlClientFactory.
    /// </summary>
    public static class DbAccess
    {
        /// <summary>
        /// Must be set before any setting is read, because Setting passes it both to
        /// File.GetLastWriteTimeUtc and to XmlDocument.Load.
        /// </summary>
        public static string configFileName { get; set; }
        /// <summary>
        /// Read only by CreateConnection; while it is false that method does nothing, so every call
        /// opens and disposes a connection of its own.
        /// </summary>
        public static bool TransactionSupport { get; set; }

        /// <summary>
        /// sharedConn and sharedTran are set together by CreateConnection and cleared together by
        /// CloseConnection; nothing locks them, so all callers in the process see the same pair.
        /// </summary>
        static DbConnection sharedConn;
        static DbTransaction sharedTran;
        /// <summary>
        /// A single tuple holds the stamp and the dictionary, so one read of the field always gets
        /// a stamp with the settings that were loaded for it.
        /// </summary>
        static Tuple<string, Dictionary<string, string>> config;

        static string Setting(string key)
        {
            // The stamp pairs the file name with its last write time, so saving the file makes the
            // next lookup reload it; the file system is queried on every lookup, cached or not.
            string stamp = configFileName + "|" + File.GetLastWriteTimeUtc(configFileName).Ticks;
            Tuple<string, Dictionary<string, string>> c = config;
            if (c == null || c.Item1 != stamp)
            {
                Dictionary<string, string> d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                XmlDocument doc = new XmlDocument();
                doc.Load(configFileName);
                // A key that appears twice keeps its last value; keys match without regard to case
                // because of the OrdinalIgnoreCase comparer.
                foreach (XmlElement e in doc.SelectNodes("configuration/appSettings/add")) d[e.GetAttribute("key")] = e.GetAttribute("value");
                config = c = Tuple.Create(stamp, d);
            }
            string v;
            // A missing key gives null, which the string concatenation in GetConnectionString
            // turns into an empty value.
            return c.Item2.TryGetValue(key, out v) ? v : null;
        }

        static DbProviderFactory Factory()
        {
            string name = Setting("Provider");
            if (string.IsNullOrEmpty(name)) return SqlClientFactory.Instance;
            // The named type must expose a public static field called Instance, as
            // SqlClientFactory does; Type.GetType is told to throw when the name does not resolve.
            return (DbProviderFactory)Type.GetType(name, true).GetField("Instance").GetValue(null);
        }

        static DbConnection Open(string connectionString)
        {
            DbConnection conn = Factory().CreateConnection();
            conn.ConnectionString = connectionString;
            conn.Open();
            return conn;
        }

        public static string GetConnectionString(string server, string user, string password, string database)
        {
            // Values are joined without quoting, e.g. ("srv", "sa", "pw", "db") gives "Data
            // Source=srv;Initial Catalog=db;User ID=sa;Password=pw".
            return "Data Source=" + server + ";Initial Catalog=" + database + ";User ID=" + user + ";Password=" + password;
        }

        public static string GetConnectionString()
        {
            return GetConnectionString(Setting("Server"), Setting("User"), Setting("Password"), Setting("Database"));
        }

        public static string GetMasterConnectionString()
        {
            // Uses the configured server and credentials but fixes the catalog to master, so
            // statements run outside the configured database.
            return GetConnectionString(Setting("Server"), Setting("User"), Setting("Password"), "master");
        }

        /// <summary>With TransactionSupport on, opens the connection and transaction that later calls share.</summary>
        public static void CreateConnection()
        {
            // A second call while a shared connection is open does nothing, so nested callers keep
            // using the same transaction.
            if (!TransactionSupport || sharedConn != null) return;
            sharedConn = Open(GetConnectionString());
            sharedTran = sharedConn.BeginTransaction();
        }

        /// <summary>Commits and closes the shared connection.</summary>
        public static void CloseConnection()
        {
            if (sharedConn == null) return;
            // The finally block disposes and clears the shared pair even when Commit throws, so
            // the next CreateConnection opens a fresh connection.
            try { sharedTran.Commit(); }
            finally { sharedConn.Dispose(); sharedConn = null; sharedTran = null; }
        }

        /// <summary>
        /// Runs each non-empty statement as its own command, in order: on the shared connection while one is open and no
        /// connection string is given, else on a connection of its own, in a transaction of its own when tran (rolled
        /// back on error). The callers' parameters are copied into each command and output values copied back, so
        /// the same objects can go to any number of calls.
        /// </summary>
        static object Run(string[] sqls, Func<int, IList> parameters, string connectionString, bool tran, Func<DbCommand, object> act, CommandType type = CommandType.Text)
        {
            // A zero-length array, or one whose entries are all null or empty, returns null
            // without opening a connection.
            if (Array.TrueForAll(sqls, string.IsNullOrEmpty)) return null;
            // Passing an explicit connection string bypasses the shared connection even while one
            // is open, so that work is not part of the shared transaction.
            bool shared = connectionString == null && sharedConn != null;
            DbConnection conn = shared ? sharedConn : Open(connectionString ?? GetConnectionString());
            // On the shared connection the tran flag is ignored; the shared transaction is used,
            // and only CloseConnection commits it.
            DbTransaction t = shared ? sharedTran : tran ? conn.BeginTransaction() : null;
            try
            {
                object result = null;
                for (int i = 0; i < sqls.Length; i++)
                {
                    if (string.IsNullOrEmpty(sqls[i])) continue;
                    using (DbCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = sqls[i];
                        cmd.CommandType = type;
                        cmd.Transaction = t;
                        List<(IDbDataParameter p, DbParameter q)> copies = new List<(IDbDataParameter, DbParameter)>();
                        // A null list from the selector counts as no parameters.
                        foreach (IDbDataParameter p in parameters(i) ?? new ArrayList())
                        {
                            DbParameter q;
                            // A SqlParameter going to a SqlCommand is cloned, which keeps its
                            // type, precision and other settings. Any other pairing gets a new
                            // provider parameter carrying the name, value and direction, plus the
                            // size when the parameter is not input-only, so output values have
                            // room.
                            if (p is SqlParameter && cmd is SqlCommand) q = (DbParameter)((ICloneable)p).Clone();
                            else
                            {
                                q = cmd.CreateParameter();
                                q.ParameterName = p.ParameterName;
                                q.Value = p.Value;
                                q.Direction = p.Direction;
                                if (p.Direction != ParameterDirection.Input) q.Size = p.Size;
                            }
                            cmd.Parameters.Add(q);
                            copies.Add((p, q));
                        }
                        // Only the value from the last statement that ran is returned; earlier
                        // values are overwritten.
                        result = act(cmd);
                        // Output values are copied back after each statement, so with several
                        // statements the caller's objects end up holding the last statement's
                        // values.
                        foreach (var c in copies) if (c.p.Direction != ParameterDirection.Input) c.p.Value = c.q.Value;
                    }
                }
                // Commits only a transaction this call began; the shared one stays open.
                if (!shared && t != null) t.Commit();
                return result;
            }
            catch
            {
                if (!shared && t != null) t.Rollback();
                throw;
            }
            finally
            {
                // The shared connection stays open for later calls; only a connection opened here
                // is disposed.
                if (!shared) conn.Dispose();
            }
        }

        static DataSet Fill(string sql, IList parameters, string connectionString)
        {
            DataSet ds = new DataSet();
            // The adapter's row count is discarded; the DataSet filled inside the lambda is what
            // the caller receives.
            Run(new[] { sql }, i => parameters, connectionString, false, cmd =>
            {
                // Factory reads the Provider setting again, so the adapter comes from the same
                // factory as the connection unless the file changed in between.
                DbDataAdapter da = Factory().CreateDataAdapter();
                da.SelectCommand = cmd;
                return da.Fill(ds);
            });
            return ds;
        }

        public static DataSet Query(string sql)
        {
            return Fill(sql, null, null);
        }

        public static DataSet Query(string sql, ArrayList parameters)
        {
            return Fill(sql, parameters, null);
        }

        public static DataSet Query(string sql, string connectionString)
        {
            return Fill(sql, null, connectionString);
        }

        public static void Execute(string sql)
        {
            Execute(new[] { sql }, null);
        }

        public static void Execute(string sql, ArrayList parameters)
        {
            Execute(new[] { sql }, parameters);
        }

        public static void Execute(string[] sqls)
        {
            Execute(sqls, null);
        }

        /// <summary>All statements in one transaction. parameters: one list for every statement, or one list per statement.</summary>
        public static void Execute(string[] sqls, ArrayList parameters)
        {
            // The list's layout is decided by its first element. For example, [[p1],[p2,p3]] gives
            // statement 0 [p1] and statement 1 [p2,p3], and a third statement gets no parameters.
            // [p1,p2] goes to every statement.
            bool each = parameters != null && parameters.Count > 0 && parameters[0] is IList;
            Run(sqls, i => !each ? parameters : i < parameters.Count ? parameters[i] as IList : null, null, true, cmd => cmd.ExecuteNonQuery());
        }

        public static void ExecuteNonTransaction(string sql)
        {
            // Passing a connection string explicitly means this runs on its own connection,
            // outside any shared transaction and without a transaction of its own.
            ExecuteNonTransaction(sql, GetConnectionString());
        }

        public static void ExecuteNonTransaction(string sql, string connectionString)
        {
            Run(new[] { sql }, i => null, connectionString, false, cmd => cmd.ExecuteNonQuery());
        }

        public static void ExecuteWithMaster(string sql)
        {
            ExecuteNonTransaction(sql, GetMasterConnectionString());
        }

        /// <summary>"" on success, else the error message.</summary>
        public static string ExecuteWithException(string sql)
        {
            string ret;
            return ExecuteWithException(sql, out ret);
        }

        /// <summary>As above; ret = the first cell of the first result set, or "".</summary>
        public static string ExecuteWithException(string sql, out string ret)
        {
            ret = "";
            // The value is the scalar of the last non-empty statement, and both null and DBNull
            // become "". On failure ret keeps "" and the message is returned instead of thrown. On
            // the shared connection the shared transaction is not rolled back.
            try { ret = Convert.ToString(Run(new[] { sql }, i => null, null, true, cmd => cmd.ExecuteScalar())); }
            catch (Exception ex) { return ex.Message; }
            return "";
        }

        public static void ExecSP(string procName, List<IDbDataParameter> inParams, ref List<IDbDataParameter> outParams)
        {
            // Input parameters come first and output parameters after them, all in one list. Run
            // writes output values back into the caller's objects in outParams; the list reference
            // itself is never reassigned.
            List<IDbDataParameter> all = new List<IDbDataParameter>(inParams);
            all.AddRange(outParams);
            Run(new[] { procName }, i => all, null, true, cmd => cmd.ExecuteNonQuery(), CommandType.StoredProcedure);
        }
    }
}
