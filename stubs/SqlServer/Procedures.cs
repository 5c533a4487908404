// Stands in for stored procedures: the project's own p_show, p_shownew, NewDocCode and GetDocCode (these C# bodies
// replace their T-SQL bodies in db/schema.sql, which SQLite cannot run) and the system procedures sp_rename,
// sp_helpindex, sp_configure and xp_cmdshell. Names starting with '$' are server commands (Server.cs).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stubs.SqlServer
{
    internal static class Procedures
    {
        internal static string Quote(string name) => "\"" + name.Replace("[", "").Replace("]", "").Replace("\"", "\"\"") + "\"";
        static string S(Dictionary<string, object> a, string key) => a.TryGetValue(key, out object v) && v != null && !(v is DBNull) ? Convert.ToString(v) : "";
        static int I(Dictionary<string, object> a, string key) => a.TryGetValue(key, out object v) && v != null && !(v is DBNull) ? Convert.ToInt32(v) : 0;

        internal static void Run(SqlServerConnection c, string proc, Dictionary<string, object> a, List<Result> results)
        {
            if (proc.StartsWith("$")) { Server.Run(c, proc, a, results); return; }
            proc = proc.Replace("[", "").Replace("]", "");
            if (proc.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase)) proc = proc.Substring(4);
            switch (proc.ToLowerInvariant())
            {
                case "p_show": results.Add(Page(c, a)); break;
                case "p_shownew": results.Add(PageNew(c, a)); break;
                case "newdoccode": a["DocCode"] = DocCode(c, a, true); break;
                case "getdoccode": a["DocCode"] = DocCode(c, a, false); break;
                case "sp_rename": Rename(c, S(a, "objname"), S(a, "newname"), S(a, "objtype")); break;
                case "sp_helpindex": HelpIndex(c, S(a, "objname"), results); break;
                // This stub accepts sp_configure and ignores it, unlike SQL Server, which shows or
                // changes a server option.
                case "sp_configure": break;
                // Here xp_cmdshell always fails with SQL Server's message for a disabled
                // component; SQL Server runs the command once that option is enabled.
                case "xp_cmdshell":
                    throw SqlServerConnection.Fail("SQL Server blocked access to procedure 'sys.xp_cmdshell' of component 'xp_cmdshell' because this component is turned off as part of the security configuration for this server.");
                default: throw SqlServerConnection.Fail("Could not find stored procedure '" + proc + "'.");
            }
        }

        // The query's rows as a derived table ordered by a T-SQL order list (none: the query's own order), as the T-SQL bodies compose it.
        static Result Ordered(SqlServerConnection c, string query, string order)
        {
            List<SqlStep> steps = TsqlRewriter.Rewrite("SELECT * FROM (" + query + ") AS p_show_q" + (order.Trim() == "" ? "" : " ORDER BY " + order), c.ColumnsOf);
            if (steps.Count != 1 || steps[0].Sql == null) throw SqlServerConnection.Fail("A query is expected: " + query);
            var res = new List<Result>();
            c.Run(steps[0].Sql, null, res);
            return res[0];
        }

        static int Size(Dictionary<string, object> a) => I(a, "PageSize") < 1 ? 20 : I(a, "PageSize");
        static int Skip(Dictionary<string, object> a) => (Math.Max(1, I(a, "PageCurrent")) - 1) * Size(a);

        static Result Page(SqlServerConnection c, Dictionary<string, object> a)
        {
            Result r = Ordered(c, S(a, "QueryStr"), S(a, "FdOrder"));
            r.Rows = r.Rows.Skip(Skip(a)).Take(Size(a)).ToList();
            return r;
        }

        // Pages the distinct [~ID~] of OnlyID (ordered by FdOrder, else by [~ID~]), then gives the QueryStr rows with those IDs in page order.
        static Result PageNew(SqlServerConnection c, Dictionary<string, object> a)
        {
            string only = S(a, "OnlyID").Trim() == "" ? S(a, "QueryStr") : S(a, "OnlyID"), order = S(a, "FdOrder");
            var ids = Keys(Ordered(c, only, order.Trim() == "" ? "[~ID~]" : order)).Distinct().Skip(Skip(a)).Take(Size(a)).ToList();
            Result all = Ordered(c, S(a, "QueryStr"), "");
            all.Rows = all.Rows.Zip(Keys(all), (r, k) => (r, i: ids.IndexOf(k))).Where(x => x.i >= 0).OrderBy(x => x.i).Select(x => x.r).ToList();
            return all;
        }

        static IEnumerable<string> Keys(Result r)
        {
            int col = Array.FindIndex(r.Names, n => n.Equals("~ID~", StringComparison.OrdinalIgnoreCase));
            if (col < 0) throw SqlServerConnection.Fail("Invalid column name '~ID~'.");
            return r.Rows.Select(x => Convert.ToString(x[col]).TrimEnd(' ').ToUpperInvariant());
        }

        // Next number FixPre + serial (zero-padded to SerialLength), counted in Base_DocCodeRule, seeded from the data.
        static string DocCode(SqlServerConnection c, Dictionary<string, object> a, bool consume)
        {
            string table = S(a, "TableName"), column = S(a, "ColumnName"), pre = S(a, "FixPre");
            int length = I(a, "SerialLength") < 1 ? 4 : I(a, "SerialLength");
            object last = c.Scalar("SELECT LastSerial FROM Base_DocCodeRule WHERE TableName=@0 AND ColumnName=@1 AND FixPre=@2", table, column, pre);
            long next = 1;
            if (last != null && !(last is DBNull)) next = Convert.ToInt64(last) + 1;
            else
            {
                var res = new List<Result>();
                string like = pre.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]") + "%";
                c.Run("SELECT " + Quote(column) + " FROM " + Quote(table) + " WHERE " + Quote(column) + " LIKE @0", n => like, res);
                foreach (var r in res[0].Rows)
                {
                    string serial = Convert.ToString(r[0]).Substring(pre.Length);
                    if (serial.Length >= length && serial.Length <= 9 && serial.All(char.IsDigit) && long.TryParse(serial, out long v)) next = Math.Max(next, v + 1);
                }
            }
            if (consume)
                c.Scalar(last == null ? "INSERT INTO Base_DocCodeRule(TableName, ColumnName, FixPre, LastSerial, UpdateOn) VALUES(@0, @1, @2, @3, @4)"
                    : "UPDATE Base_DocCodeRule SET LastSerial=@3, UpdateOn=@4 WHERE TableName=@0 AND ColumnName=@1 AND FixPre=@2",
                    table, column, pre, next, DateTime.Now);
            return pre + next.ToString().PadLeft(length, '0');
        }

        static void Rename(SqlServerConnection c, string name, string newName, string type)
        {
            name = name.Replace("[", "").Replace("]", "");
            int dot = name.LastIndexOf('.');
            if (type.Equals("COLUMN", StringComparison.OrdinalIgnoreCase))
            {
                c.Run("ALTER TABLE " + Quote(name.Substring(0, dot)) + " RENAME COLUMN " + Quote(name.Substring(dot + 1)) + " TO " + Quote(newName), null, null);
                return;
            }
            c.Run("ALTER TABLE " + Quote(name) + " RENAME TO " + Quote(newName), null, null);
            Server.Reindex(c, newName, name + "__", newName + "__");
        }

        // Index names T__C (as the rewriter makes them) come back as C; keys as "a, b".
        static void HelpIndex(SqlServerConnection c, string table, List<Result> results)
        {
            table = table.Replace("[", "").Replace("]", "");
            if (c.Scalar("SELECT 1 FROM sqlite_master WHERE type IN ('table','view') AND name=@0 COLLATE TSQL", table) == null)
                throw SqlServerConnection.Fail("The object '" + table + "' does not exist in database '" + c.Database + "' or is invalid for this operation.");
            var res = new List<Result>();
            c.Run("SELECT l.name, l.\"unique\", l.origin, (SELECT group_concat(name, ', ') FROM (SELECT name FROM pragma_index_info(l.name) ORDER BY seqno))"
                + " FROM pragma_index_list(@0) l ORDER BY l.name", n => table, res);
            // A table with no indexes gives no result set in this stub, whereas SQL Server's
            // sp_helpindex reports in a message that the object has no indexes.
            if (res[0].Rows.Count == 0) return;
            var r = Result.Text("index_name", "index_description", "index_keys");
            foreach (var i in res[0].Rows)
            {
                string name = (string)i[0], origin = (string)i[2];
                if (origin == "pk") name = "PK__" + table;
                else if (origin == "u") name = "UQ__" + table;
                else if (name.StartsWith(table + "__", StringComparison.OrdinalIgnoreCase)) name = name.Substring(table.Length + 2);
                r.Rows.Add(new object[] { name, (origin == "pk" ? "clustered" : "nonclustered") + ((int)i[1] == 1 ? ", unique" : "")
                    + (origin == "pk" ? ", primary key" : origin == "u" ? ", unique key" : "") + " located on PRIMARY", i[3] });
            }
            results.Add(r);
        }
    }
}
