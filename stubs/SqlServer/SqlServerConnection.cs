// Stands in for System.Data.SqlClient.SqlConnection and SqlTransaction: a SQL Server connection string whose
// "Data Source" is a folder and "Initial Catalog" the database <folder>/<catalog>.db, an SQLite file. Each open
// is a fresh session (no pooling, so temp tables die with it); statements run through SQLitePCL and come back
// typed as SQL Server types them.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace Stubs.SqlServer
{
    /// <summary>
    /// Result holds one result set as names, declared types, .NET types and rows.
    /// SqlServerConnection opens the catalog's SQLite file, registers functions and takes a Spid in
    /// the shared Live list, which Server checks for KILL, RESTORE and DROP. Run prepares and steps
    /// each statement with raw SQLitePCL calls, binding each parameter through the arg callback,
    /// and Settle then maps each column to the .NET type SQL Server would return.
    /// SqlServerTransaction maps begin, commit and rollback onto SQLite's BEGIN, COMMIT and
    /// ROLLBACK.
    /// </summary>
    internal sealed class Result
    {
        public string[] Names, Decl;
        public Type[] Types;
        public List<object[]> Rows = new List<object[]>();

        public static Result Text(params string[] names) =>
            new Result { Names = names, Decl = new string[names.Length], Types = names.Select(n => typeof(string)).ToArray() };
    }

    internal sealed class SqlServerConnection : DbConnection
    {
        internal static readonly List<SqlServerConnection> Live = new List<SqlServerConnection>();
        static int lastSpid = 50;
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        ConnectionState state;
        string database;
        internal SqliteConnection Sqlite;
        internal string Folder;
        internal int Spid;

        public override string ConnectionString { get; set; }
        public override string Database => database;
        public override string DataSource => Folder;
        /// <summary>
        /// This gives SQLite's library version, not a SQL Server version string as SqlConnection
        /// does.
        /// </summary>
        public override string ServerVersion => Sqlite?.ServerVersion;
        public override ConnectionState State => state;
        /// <summary>
        /// SqlConnection switches to the named database here; this stub always throws
        /// NotSupportedException.
        /// </summary>
        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();
        protected override DbCommand CreateDbCommand() => new SqlServerCommand { Connection = this };
        protected override DbTransaction BeginDbTransaction(IsolationLevel il) => new SqlServerTransaction(this, il);
        internal string PathOf(string db) => Path.Combine(Folder, db + ".db");
        /// <summary>
        /// Errors surface as SqliteException with code 1, not as SqlClient's SqlException, so
        /// callers that catch SqlException or read its Number see something different.
        /// </summary>
        internal static Exception Fail(string message) => new SqliteException(message, 1);

        public override void Open()
        {
            if (state == ConnectionState.Open) throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            var b = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
            string Get(params string[] keys) => keys.Where(b.ContainsKey).Select(k => b[k].ToString()).FirstOrDefault();
            Folder = Path.GetFullPath(Get("Data Source", "Server", "Address", "Addr", "Network Address") ?? ".");
            database = Get("Initial Catalog", "Database") ?? "master";
            bool master = database.Equals("master", StringComparison.OrdinalIgnoreCase);
            if (!master && !File.Exists(PathOf(database)))
                throw Fail("Cannot open database \"" + database + "\" requested by the login. The login failed.");
            Sqlite = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = PathOf(database), Pooling = false,
                Mode = master ? SqliteOpenMode.ReadWriteCreate : SqliteOpenMode.ReadWrite }.ToString());
            Sqlite.Open();
            raw.sqlite3_busy_timeout(Sqlite.Handle, 30000);
            // SQL Server leaves views alone when a table is renamed, and reads sys.columns in column order.
            Run("PRAGMA legacy_alter_table=ON; PRAGMA automatic_index=OFF", null, null);
            Functions.Register(this);
            lock (Live) { Spid = ++lastSpid; Live.Add(this); }
            state = ConnectionState.Open;
        }

        public override void Close()
        {
            if (state != ConnectionState.Open) return;
            lock (Live) Live.Remove(this);
            Sqlite.Dispose();
            Sqlite = null;
            state = ConnectionState.Closed;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }

        // Runs SQLite text (one or more statements); each statement that yields columns adds a result. Returns rows changed.
        internal int Run(string sql, Func<string, object> arg, List<Result> results)
        {
            var db = Sqlite.Handle;
            int changes = 0;
            while (!string.IsNullOrWhiteSpace(sql))
            {
                int rc = raw.sqlite3_prepare_v2(db, sql, out sqlite3_stmt st, out sql);
                if (rc != raw.SQLITE_OK) SqliteException.ThrowExceptionForRC(rc, db);
                if (st.IsInvalid) continue;
                using (st)
                {
                    for (int i = 1; i <= raw.sqlite3_bind_parameter_count(st); i++)
                        Bind(st, i, arg(raw.sqlite3_bind_parameter_name(st, i).utf8_to_string().Substring(1)));
                    int n = raw.sqlite3_column_count(st), before = raw.sqlite3_total_changes(db);
                    var r = new Result { Names = new string[n], Decl = new string[n], Types = new Type[n] };
                    for (int i = 0; i < n; i++)
                    {
                        r.Names[i] = raw.sqlite3_column_name(st, i).utf8_to_string();
                        r.Decl[i] = raw.sqlite3_column_decltype(st, i).utf8_to_string();
                    }
                    while ((rc = raw.sqlite3_step(st)) == raw.SQLITE_ROW)
                    {
                        var row = new object[n];
                        for (int i = 0; i < n; i++)
                            switch (raw.sqlite3_column_type(st, i))
                            {
                                case raw.SQLITE_INTEGER: row[i] = raw.sqlite3_column_int64(st, i); break;
                                case raw.SQLITE_FLOAT: row[i] = raw.sqlite3_column_double(st, i); break;
                                case raw.SQLITE_TEXT: row[i] = raw.sqlite3_column_text(st, i).utf8_to_string(); break;
                                case raw.SQLITE_BLOB: row[i] = raw.sqlite3_column_blob(st, i).ToArray(); break;
                                default: row[i] = DBNull.Value; break;
                            }
                        r.Rows.Add(row);
                    }
                    if (rc != raw.SQLITE_DONE) SqliteException.ThrowExceptionForRC(rc, db);
                    changes += raw.sqlite3_total_changes(db) - before;
                    if (n > 0) results.Add(Settle(r));
                }
            }
            return changes;
        }

        // The columns of a table or view with their declared types; none when there is no such object.
        internal IDictionary<string, string> ColumnsOf(string table)
        {
            var res = new List<Result>();
            Run("SELECT name, type FROM pragma_table_info(@0)", n => table, res);
            return res[0].Rows.ToDictionary(r => r[0].ToString(), r => r[1].ToString(), StringComparer.OrdinalIgnoreCase);
        }

        internal object Scalar(string sql, params object[] args)
        {
            var res = new List<Result>();
            Run(sql, name => args[int.Parse(name)], res);
            return res.Count > 0 && res[0].Rows.Count > 0 ? res[0].Rows[0][0] : null;
        }

        static void Bind(sqlite3_stmt st, int i, object v)
        {
            switch (Convert.GetTypeCode(v))
            {
                case TypeCode.Empty: case TypeCode.DBNull: raw.sqlite3_bind_null(st, i); break;
                case TypeCode.String: case TypeCode.Char: raw.sqlite3_bind_text(st, i, v.ToString()); break;
                case TypeCode.DateTime: raw.sqlite3_bind_text(st, i, ((DateTime)v).ToString("yyyy-MM-dd HH:mm:ss", Inv)); break;
                case TypeCode.Single: case TypeCode.Double: raw.sqlite3_bind_double(st, i, Convert.ToDouble(v)); break;
                case TypeCode.Decimal:
                    decimal m = (decimal)v;
                    if (m == decimal.Truncate(m) && Math.Abs(m) < long.MaxValue) raw.sqlite3_bind_int64(st, i, (long)m);
                    else raw.sqlite3_bind_double(st, i, (double)m);
                    break;
                case TypeCode.Object:
                    if (!(v is byte[] b)) raw.sqlite3_bind_text(st, i, v.ToString());
                    else if (b.Length == 0) raw.sqlite3_bind_zeroblob(st, i, 0);
                    else raw.sqlite3_bind_blob(st, i, b);
                    break;
                default: raw.sqlite3_bind_int64(st, i, Convert.ToInt64(v)); break;
            }
        }

        // Column types as SQL Server gives them: from the declared type (its first word: "decimal real(18,2)" is a
        // decimal), else from the values: reals are decimals (sums and averages of decimal columns), whole numbers int.
        static Result Settle(Result r)
        {
            for (int c = 0; c < r.Types.Length; c++)
            {
                string decl = (r.Decl[c] ?? "").ToLowerInvariant(), name = decl.Split('(')[0].Trim().Split(' ')[0];
                int scale = name == "money" || name == "smallmoney" ? 4 : 0, comma = decl.IndexOf(',');
                if (comma > 0) scale = int.Parse(decl.Substring(comma + 1).TrimEnd(')', ' '));
                Type t = Declared(name);
                if (t == null)
                {
                    object v = r.Rows.Select(row => row[c]).FirstOrDefault(x => !(x is DBNull));
                    t = r.Rows.Any(row => row[c] is double) && (v is long || v is double) ? typeof(decimal)
                        : v is long ? (r.Rows.All(row => !(row[c] is long l) || l == (int)l) ? typeof(int) : typeof(long))
                        : v is byte[] ? typeof(byte[]) : typeof(string);
                    decl = null;
                }
                r.Types[c] = t;
                foreach (var row in r.Rows)
                {
                    row[c] = Conv(row[c], t);
                    if (t == typeof(decimal) && decl != null && row[c] is decimal d) row[c] = Math.Round(d, scale, MidpointRounding.AwayFromZero) + new decimal(0, 0, 0, false, (byte)scale);
                }
            }
            return r;
        }

        static Type Declared(string name)
        {
            switch (name)
            {
                case "int": return typeof(int);
                case "bigint": return typeof(long);
                case "smallint": return typeof(short);
                case "tinyint": return typeof(byte);
                case "bit": return typeof(bool);
                case "decimal": case "numeric": case "money": case "smallmoney": return typeof(decimal);
                case "float": case "real": return typeof(double);
                case "datetime": case "smalldatetime": case "date": case "datetime2": return typeof(DateTime);
                case "image": case "varbinary": case "binary": return typeof(byte[]);
                case "char": case "varchar": case "nchar": case "nvarchar": case "text": case "ntext": case "uniqueidentifier": return typeof(string);
                default: return null;
            }
        }

        static object Conv(object v, Type t)
        {
            if (v is DBNull || v.GetType() == t) return v;
            if (t == typeof(string)) return v is byte[] b ? Encoding.UTF8.GetString(b) : Convert.ToString(v, Inv);
            if (t == typeof(byte[])) return Encoding.UTF8.GetBytes(Convert.ToString(v, Inv));
            if (v is string s)
            {
                s = s.Trim();
                if (t == typeof(DateTime)) return s == "" ? new DateTime(1900, 1, 1) : DateTime.Parse(s, Inv);
                if (t == typeof(bool) && bool.TryParse(s, out bool f)) return f;
                v = s == "" ? 0m : decimal.Parse(s, NumberStyles.Float, Inv);
            }
            if (t == typeof(bool)) return Convert.ToDouble(v) != 0;
            if (t == typeof(DateTime)) return new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(v));
            return Convert.ChangeType(v, t, Inv);
        }
    }

    internal sealed class SqlServerTransaction : DbTransaction
    {
        readonly SqlServerConnection conn;
        readonly IsolationLevel level;
        bool done;

        public SqlServerTransaction(SqlServerConnection c, IsolationLevel il)
        {
            conn = c;
            level = il;
            // BEGIN ignores the isolation level, which is only reported back; SqlClient sets it on
            // the session.
            c.Run("BEGIN", null, null);
        }

        protected override DbConnection DbConnection => conn;
        public override IsolationLevel IsolationLevel => level;

        public override void Commit()
        {
            if (conn.Sqlite == null) throw new InvalidOperationException("This SqlTransaction has completed; it is no longer usable.");
            done = true;
            conn.Run("COMMIT", null, null);
        }

        public override void Rollback()
        {
            // Calling Rollback again after Commit or Rollback does not throw here, unlike
            // SqlTransaction, which reports the transaction as completed.
            done = true;
            if (raw.sqlite3_get_autocommit(conn.Sqlite.Handle) == 0) conn.Run("ROLLBACK", null, null);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !done && conn.Sqlite != null) Rollback();
            base.Dispose(disposing);
        }
    }
}
