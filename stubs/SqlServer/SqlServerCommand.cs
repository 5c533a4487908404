// Stands in for System.Data.SqlClient.SqlCommand, SqlParameter(Collection), SqlDataReader and SqlDataAdapter: the
// command text is rewritten from T-SQL (TsqlRewriter) into steps run in order on the connection; parameters match
// by name ignoring case, '@' optional; the reader gives each result set of the steps in turn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace Stubs.SqlServer
{
    /// <summary>
    /// Runs the command text on an open SqlServerConnection. A stored procedure goes straight to
    /// Procedures.Run, which copies back the non-input parameters. Other text is split by
    /// TsqlRewriter into steps that run in order, each either as SQLite text or as a procedure
    /// call. Every result set is gathered before ExecuteReader returns, the reader walks that list,
    /// and changes carries the rows affected.
    /// </summary>
    internal sealed class SqlServerCommand : DbCommand
    {
        readonly SqlServerParameterCollection parameters = new SqlServerParameterCollection();
        int changes;

        public override string CommandText { get; set; }
        /// <summary>
        /// This value is only stored: no statement is ever stopped after this many seconds, unlike
        /// SqlClient's SqlCommand, which times out.
        /// </summary>
        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection => parameters;
        /// <summary>
        /// This is never checked. SqlClient throws when the connection has a pending transaction
        /// and the command's Transaction is not set, while here any command simply runs inside the
        /// open SQLite transaction.
        /// </summary>
        protected override DbTransaction DbTransaction { get; set; }
        /// <summary>
        /// This does nothing, while SqlClient's Cancel tries to stop a running command; Prepare
        /// below is also empty.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() => new SqlServerParameter();

        List<Result> Execute()
        {
            if (!(Connection is SqlServerConnection c) || c.State != ConnectionState.Open)
                throw new InvalidOperationException("The command requires an open and available Connection.");
            var prm = new Dictionary<string, DbParameter>(StringComparer.OrdinalIgnoreCase);
            foreach (DbParameter p in parameters) prm.TryAdd(p.ParameterName.TrimStart('@'), p);
            object Arg(string name) => prm.TryGetValue(name.TrimStart('@'), out DbParameter p) ? p.Value
                : throw SqlServerConnection.Fail("Must declare the scalar variable \"@" + name.TrimStart('@') + "\".");
            var results = new List<Result>();
            changes = 0;
            if (CommandType == CommandType.StoredProcedure)
            {
                var args = prm.ToDictionary(kv => kv.Key, kv => kv.Value.Value, StringComparer.OrdinalIgnoreCase);
                Procedures.Run(c, CommandText, args, results);
                foreach (var kv in prm.Where(kv => kv.Value.Direction != ParameterDirection.Input)) kv.Value.Value = args[kv.Key];
            }
            else
                foreach (SqlStep s in TsqlRewriter.Rewrite(CommandText, c.ColumnsOf))
                    if (s.Proc == null) changes += c.Run(s.Sql, Arg, results);
                    else Procedures.Run(c, s.Proc, (s.Args ?? new Dictionary<string, object>()).ToDictionary(kv => kv.Key,
                        kv => kv.Value is SqlStepParam sp ? Arg(sp.Name) : kv.Value, StringComparer.OrdinalIgnoreCase), results);
            return results;
        }

        public override int ExecuteNonQuery()
        {
            Execute();
            return changes;
        }

        public override object ExecuteScalar()
        {
            var r = Execute().FirstOrDefault();
            return r != null && r.Rows.Count > 0 ? r.Rows[0][0] : null;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) =>
            new SqlServerDataReader(Execute(), changes, (behavior & CommandBehavior.CloseConnection) != 0 ? Connection : null);
    }

    internal sealed class SqlServerParameter : DbParameter
    {
        public override DbType DbType { get; set; } = DbType.String;
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; } = "";
        public override int Size { get; set; }
        public override string SourceColumn { get; set; } = "";
        public override bool SourceColumnNullMapping { get; set; }
        public override object Value { get; set; }
        public override void ResetDbType() => DbType = DbType.String;
    }

    internal sealed class SqlServerParameterCollection : DbParameterCollection
    {
        readonly List<DbParameter> list = new List<DbParameter>();

        public override int Count => list.Count;
        public override object SyncRoot => list;
        public override int Add(object value) { list.Add((DbParameter)value); return list.Count - 1; }
        public override void AddRange(Array values) { foreach (object v in values) Add(v); }
        public override void Clear() => list.Clear();
        public override bool Contains(object value) => list.Contains(value);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)list).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => list.GetEnumerator();
        protected override DbParameter GetParameter(int index) => list[index];
        protected override DbParameter GetParameter(string name) => list[IndexOf(name)];
        public override int IndexOf(object value) => list.IndexOf((DbParameter)value);
        public override int IndexOf(string name) => list.FindIndex(p => string.Equals(p.ParameterName.TrimStart('@'), name.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
        public override void Insert(int index, object value) => list.Insert(index, (DbParameter)value);
        public override void Remove(object value) => list.Remove((DbParameter)value);
        public override void RemoveAt(int index) => list.RemoveAt(index);
        public override void RemoveAt(string name) => list.RemoveAt(IndexOf(name));
        protected override void SetParameter(int index, DbParameter value) => list[index] = value;
        protected override void SetParameter(string name, DbParameter value) => list[IndexOf(name)] = value;
    }

    internal sealed class SqlServerDataReader : DbDataReader
    {
        readonly List<Result> results;
        readonly int changes;
        readonly DbConnection closeWith;
        int set, row = -1;
        bool closed;

        public SqlServerDataReader(List<Result> results, int changes, DbConnection closeWith)
        {
            this.results = results;
            this.changes = changes;
            this.closeWith = closeWith;
        }

        Result R => results[set];
        public override int FieldCount => set < results.Count ? R.Names.Length : 0;
        public override bool HasRows => set < results.Count && R.Rows.Count > 0;
        public override bool IsClosed => closed;
        public override int RecordsAffected => changes;
        public override int Depth => 0;
        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override bool Read() => set < results.Count && ++row < R.Rows.Count;

        public override bool NextResult()
        {
            row = -1;
            return ++set < results.Count;
        }

        public override void Close()
        {
            closed = true;
            closeWith?.Close();
        }

        public override string GetName(int ordinal) => R.Names[ordinal];
        public override Type GetFieldType(int ordinal) => R.Types[ordinal];
        public override string GetDataTypeName(int ordinal) => R.Decl[ordinal] ?? R.Types[ordinal].Name;
        public override int GetOrdinal(string name) => Array.FindIndex(R.Names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        public override object GetValue(int ordinal) => R.Rows[row][ordinal];
        public override bool IsDBNull(int ordinal) => GetValue(ordinal) is DBNull;
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);

        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, FieldCount);
            Array.Copy(R.Rows[row], values, n);
            return n;
        }

        public override bool GetBoolean(int ordinal) => (bool)GetValue(ordinal);
        public override byte GetByte(int ordinal) => Convert.ToByte(GetValue(ordinal));
        public override char GetChar(int ordinal) => GetString(ordinal)[0];
        public override DateTime GetDateTime(int ordinal) => (DateTime)GetValue(ordinal);
        public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(GetValue(ordinal));
        public override double GetDouble(int ordinal) => Convert.ToDouble(GetValue(ordinal));
        public override float GetFloat(int ordinal) => Convert.ToSingle(GetValue(ordinal));
        public override Guid GetGuid(int ordinal) => Guid.Parse(GetString(ordinal));
        public override short GetInt16(int ordinal) => Convert.ToInt16(GetValue(ordinal));
        public override int GetInt32(int ordinal) => Convert.ToInt32(GetValue(ordinal));
        public override long GetInt64(int ordinal) => Convert.ToInt64(GetValue(ordinal));
        public override string GetString(int ordinal) => (string)GetValue(ordinal);
        public override long GetBytes(int ordinal, long offset, byte[] buffer, int bufferOffset, int length) => Slice((byte[])GetValue(ordinal), offset, buffer, bufferOffset, length);
        public override long GetChars(int ordinal, long offset, char[] buffer, int bufferOffset, int length) => Slice(GetString(ordinal).ToCharArray(), offset, buffer, bufferOffset, length);

        static long Slice<T>(T[] data, long offset, T[] buffer, int bufferOffset, int length)
        {
            if (buffer == null) return data.Length;
            int n = (int)Math.Max(0, Math.Min(length, data.Length - offset));
            Array.Copy(data, offset, buffer, bufferOffset, n);
            return n;
        }
    }

    internal sealed class SqlServerDataAdapter : DbDataAdapter { }
}
