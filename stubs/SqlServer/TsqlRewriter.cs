// Part of the SQL Server stand-in: rewrites T-SQL into SQLite's dialect. Each statement is parsed with ScriptDom and its
// original text patched at the fragments' offsets; procedures and server commands become steps run in C# (Proc).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace Stubs.SqlServer
{
    internal sealed class SqlStep { public string Sql; public string Proc; public Dictionary<string, object> Args; }

    internal sealed class SqlStepParam { public string Name; public SqlStepParam(string name) { Name = name; } }

    internal static partial class TsqlRewriter
    {
        static readonly Dictionary<string, List<SqlStep>> cache = new Dictionary<string, List<SqlStep>>();
        static readonly Dictionary<Type, PropertyInfo[]> props = new Dictionary<Type, PropertyInfo[]>();
        static readonly string[] docCode = { "TableName", "ColumnName", "FixPre", "SerialLength", "DocCode" };
        static readonly Dictionary<string, string[]> positional = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["sp_rename"] = new[] { "objname", "newname", "objtype" },
            ["sp_helpindex"] = new[] { "objname" },
            ["sp_configure"] = new[] { "configname", "configvalue" },
            ["xp_cmdshell"] = new[] { "command" },
            ["p_show"] = new[] { "QueryStr", "PageSize", "PageCurrent", "FdShow", "FdOrder" },
            ["p_shownew"] = new[] { "QueryStr", "PageSize", "PageCurrent", "FdShow", "FdOrder", "OnlyID" },
            ["NewDocCode"] = docCode,
            ["GetDocCode"] = docCode,
        };

        // columns: a table's columns and declared types (binding ON clauses and printing decimals need them; a text so rewritten is not cached).
        public static List<SqlStep> Rewrite(string tsql, Func<string, IDictionary<string, string>> columns = null)
        {
            lock (cache) if (cache.TryGetValue(tsql, out List<SqlStep> hit)) return hit;
            var script = (TSqlScript)new TSql160Parser(false).Parse(new StringReader(tsql), out IList<ParseError> errors);
            if (errors.Count > 0) throw SqlServerConnection.Fail(string.Join(" ", errors.Select(e => e.Message)));
            var steps = new List<SqlStep>();
            var w = new Writer { s = tsql, columns = columns };
            // Statements of every GO-separated batch are taken in turn. SqlClient sends the whole
            // text to SQL Server as one batch, where GO is a syntax error rather than a separator.
            foreach (TSqlBatch b in script.Batches)
                foreach (TSqlStatement st in b.Statements) w.Statement(st, steps);
            if (!w.schema) lock (cache) { if (cache.Count >= 1000) cache.Clear(); cache[tsql] = steps; }
            return steps;
        }

        static SqlStep Sql(string sql) => new SqlStep { Sql = sql.Trim().TrimEnd(';') };

        static SqlStep Proc(string name, params object[] kv)
        {
            var a = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i + 1 < kv.Length; i += 2) a[(string)kv[i]] = kv[i + 1];
            return new SqlStep { Proc = name, Args = a };
        }

        static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        static string Quote(string v) => "'" + v.Replace("'", "''") + "'";
        static string Dq(string v) => "\"" + v.Replace("\"", "\"\"") + "\"";
        static int End(TSqlFragment f) => f.StartOffset + f.FragmentLength;
        static bool IsNum(ScalarExpression e) => e is IntegerLiteral || e is NumericLiteral || e is RealLiteral || e is MoneyLiteral;
        static bool IsConst(ScalarExpression e) => e is Literal || e is ParenthesisExpression p && IsConst(p.Expression)
            || e is UnaryExpression u && IsConst(u.Expression);
        static bool IsText(DataTypeReference t) => t is SqlDataTypeReference s && (s.SqlDataTypeOption == SqlDataTypeOption.Char
            || s.SqlDataTypeOption == SqlDataTypeOption.VarChar || s.SqlDataTypeOption == SqlDataTypeOption.NChar
            || s.SqlDataTypeOption == SqlDataTypeOption.NVarChar || s.SqlDataTypeOption == SqlDataTypeOption.Text
            || s.SqlDataTypeOption == SqlDataTypeOption.NText);
        static string IndexName(string table, string index) => Dq(table + "__" + index);

        // The fragments a node holds (its properties of fragment type), in any order.
        static IEnumerable<TSqlFragment> Children(TSqlFragment f)
        {
            PropertyInfo[] ps;
            lock (props)
                if (!props.TryGetValue(f.GetType(), out ps))
                    props[f.GetType()] = ps = f.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0
                        && (typeof(TSqlFragment).IsAssignableFrom(p.PropertyType) || p.PropertyType.IsGenericType
                        && typeof(IEnumerable).IsAssignableFrom(p.PropertyType)
                        && typeof(TSqlFragment).IsAssignableFrom(p.PropertyType.GetGenericArguments()[0]))).ToArray();
            foreach (PropertyInfo p in ps)
            {
                object v = p.GetValue(f);
                if (v is TSqlFragment c) yield return c;
                else if (v is IEnumerable e) foreach (TSqlFragment x in e.OfType<TSqlFragment>()) yield return x;
            }
        }
    }
}
