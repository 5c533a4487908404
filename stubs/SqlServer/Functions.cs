// Stands in for SQL Server's built-in functions, its case-insensitive collation and its catalogue views
// (sys.tables, sys.columns, sysobjects, ...) on each SQLite connection. fun_getPY replaces the T-SQL function of
// that name in db/schema.sql.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.International.Converters.PinYinConverter;

namespace Stubs.SqlServer
{
    internal static class Functions
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly CompareInfo Chinese = CultureInfo.GetCultureInfo("zh-CN").CompareInfo;
        static readonly ConcurrentDictionary<string, Regex> Likes = new ConcurrentDictionary<string, Regex>();

        // SQL Server type: system_type_id, max_length (negative: bytes a character, times the declared length), precision, scale.
        static readonly Dictionary<string, (int id, int len, int prec, int scale)> Types = new Dictionary<string, (int, int, int, int)>(StringComparer.OrdinalIgnoreCase)
        {
            ["image"] = (34, 16, 0, 0), ["text"] = (35, 16, 0, 0), ["uniqueidentifier"] = (36, 16, 0, 0), ["date"] = (40, 3, 10, 0),
            ["tinyint"] = (48, 1, 3, 0), ["smallint"] = (52, 2, 5, 0), ["int"] = (56, 4, 10, 0), ["smalldatetime"] = (58, 4, 16, 0),
            ["real"] = (59, 4, 24, 0), ["money"] = (60, 8, 19, 4), ["datetime"] = (61, 8, 23, 3), ["float"] = (62, 8, 53, 0),
            ["ntext"] = (99, 16, 0, 0), ["bit"] = (104, 1, 1, 0), ["decimal"] = (106, 9, 18, 0), ["numeric"] = (108, 9, 18, 0),
            ["bigint"] = (127, 8, 19, 0), ["varbinary"] = (165, -1, 0, 0), ["varchar"] = (167, -1, 0, 0), ["binary"] = (173, -1, 0, 0),
            ["char"] = (175, -1, 0, 0), ["nvarchar"] = (231, -2, 0, 0), ["nchar"] = (239, -2, 0, 0),
        };

        internal static void Register(SqlServerConnection c)
        {
            var s = c.Sqlite;
            s.CreateCollation("TSQL", (a, b) => Chinese.Compare(a.TrimEnd(' '), b.TrimEnd(' '), CompareOptions.IgnoreCase));
            s.CreateFunction("tsql_add", (object a, object b) => Add(a, b), true);
            s.CreateFunction("tsql_dec", (object a, long scale) => a is long || a is double
                ? Math.Round(Convert.ToDecimal(a, Inv), (int)scale, MidpointRounding.AwayFromZero).ToString("F" + scale, Inv) : N(a) ? null : Str(a), true);
            s.CreateFunction("tsql_num", (object v, string type) => Number(v, type), true);
            s.CreateFunction("len", (object a) => N(a) ? null : (object)(long)Str(a).TrimEnd(' ').Length, true);
            s.CreateFunction("isnumeric", (object a) => a is long || a is double
                || a is string t && double.TryParse(t.Replace("$", ""), NumberStyles.Any, Inv, out _) ? 1L : 0L, true);
            // Here getdate gives text in the form yyyy-MM-dd HH:mm:ss.fff, unlike SQL Server,
            // whose GETDATE returns a datetime value.
            s.CreateFunction("getdate", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv));
            s.CreateFunction("newid", () => Guid.NewGuid().ToString().ToUpperInvariant());
            s.CreateFunction("datediff", (string part, object a, object b) => DateDiff(part, a, b), true);
            s.CreateFunction("like", (object p, object v) => Like(p, v, null), true);
            s.CreateFunction("like", (object p, object v, string e) => Like(p, v, e), true);
            s.CreateFunction("fun_getPY", (object a) => N(a) ? null : string.Concat(Str(a).Select(Initial)), true);
            s.CreateFunction("object_id", (object a) => ObjectId(c, a));
            // Here db_id numbers a database by where its file name falls among the folder's .db
            // files in name order, so adding a file can shift the ids. In SQL Server an id is
            // fixed when the database is created.
            s.CreateFunction("db_id", (object a) => DbId(c.Folder, N(a) ? c.Database : Str(a)));
            s.CreateFunction("tsql_coltype", (string decl, string what) => ColType(decl, what), true);
            s.CreateFunction("tsql_sysprocesses", () =>
            {
                lock (SqlServerConnection.Live)
                    return "[" + string.Join(",", SqlServerConnection.Live.Where(x => x.Folder == c.Folder)
                        .Select(x => "[" + x.Spid + "," + (DbId(x.Folder, x.Database) ?? 0) + "]")) + "]";
            });
            string Q(string v) => "'" + v.Replace("'", "''") + "'";
            // In these views sysobjects and sys_objects list only tables and views, typed U or V,
            // and is_identity is always 0. SQL Server also lists procedures, functions and
            // constraints, and gives 1 for an identity column.
            c.Run(@"CREATE TEMP TABLE _bit(v bit); INSERT INTO _bit VALUES(0),(1);
CREATE TEMP VIEW sys_objects AS SELECT rowid AS object_id, name COLLATE TSQL AS name, CASE type WHEN 'view' THEN 'V' ELSE 'U' END COLLATE TSQL AS type
 FROM main.sqlite_master WHERE type IN ('table','view') AND name NOT LIKE 'sqlite[_]%';
CREATE TEMP VIEW sys_tables AS SELECT name, object_id FROM sys_objects WHERE type='U';
CREATE TEMP VIEW sysobjects AS SELECT object_id AS id, name, type AS xtype, type FROM sys_objects;
CREATE TEMP VIEW sys_columns AS SELECT o.object_id, p.cid+1 AS column_id, p.name COLLATE TSQL AS name, tsql_coltype(p.type,'id') AS system_type_id,
 tsql_coltype(p.type,'id') AS user_type_id, tsql_coltype(p.type,'len') AS max_length, tsql_coltype(p.type,'prec') AS precision,
 tsql_coltype(p.type,'scale') AS scale, n.v AS is_nullable, i.v AS is_identity
 FROM sys_objects o CROSS JOIN pragma_table_info(o.name,'main') p JOIN _bit n ON n.v=(p.""notnull""=0 AND p.pk=0) JOIN _bit i ON i.v=0;
CREATE TEMP VIEW syscolumns AS SELECT object_id AS id, name, column_id AS colid, system_type_id AS xtype, max_length AS length FROM sys_columns;
CREATE TEMP VIEW sys_types AS SELECT column1 AS system_type_id, column2 AS user_type_id, column3 COLLATE TSQL AS name FROM (VALUES "
                + string.Join(",", Types.Select(t => "(" + t.Value.id + "," + t.Value.id + "," + Q(t.Key) + ")")) + @",(231,256,'sysname'));
CREATE TEMP VIEW systypes AS SELECT system_type_id AS xtype, name FROM sys_types;
CREATE TEMP VIEW sys_database_files AS SELECT " + Q(c.Database) + " COLLATE TSQL AS name, " + Q(c.PathOf(c.Database)) + @" AS physical_name;
CREATE TEMP VIEW master_sysprocesses AS SELECT value->>0 AS spid, value->>1 AS dbid FROM json_each(tsql_sysprocesses());", null, null);
        }

        static bool N(object v) => v == null || v is DBNull;
        static string Str(object v) => v is byte[] b ? Encoding.UTF8.GetString(b) : Convert.ToString(v, Inv);

        // '+': concatenates two texts and adds otherwise; a text beside a number is converted to a number, as
        // SQL Server does (and fails as it does when the text is not one).
        static object Add(object a, object b)
        {
            if (N(a) || N(b)) return null;
            if (a is string s && b is string t) return s + t;
            a = Num(a); b = Num(b);
            if (a is long x && b is long y) return x + y;
            return Convert.ToDouble(a, Inv) + Convert.ToDouble(b, Inv);
        }

        static object Num(object v) => v is string t
            ? long.TryParse(t.Trim(), NumberStyles.Integer, Inv, out long l) ? l : double.Parse(t, NumberStyles.Float, Inv)
            : v;

        // The CHECK a column of a number type gets (else ""): a text that SQLite's affinity left as text is not a number
        // and is refused as SQL Server refuses it, bar an empty one, which SQL Server reads as 0 (decimal/numeric refuse it).
        internal static string NumberCheck(string column, string decl)
        {
            string n = decl.Trim('"').Split('(', ' ')[0].ToLowerInvariant();
            return new[] { "int", "bigint", "smallint", "tinyint", "decimal", "numeric", "money", "smallmoney", "float", "real" }.Contains(n)
                ? " CHECK (tsql_num(" + column + ", '" + n + "'))" : "";
        }

        static long Number(object v, string type)
        {
            if (!(v is string t) || t.Trim() == "" && type != "decimal" && type != "numeric") return 1;
            throw SqlServerConnection.Fail(type.EndsWith("int") ? "Conversion failed when converting the nvarchar value '" + t + "' to data type " + type + "."
                : "Error converting data type nvarchar to " + (type == "decimal" ? "numeric" : type) + ".");
        }

        static char Initial(char ch)
        {
            if (ch < 128) return ch;
            try { return new ChineseChar(ch).Pinyins[0][0]; }
            catch (NotSupportedException) { return ch; }
        }

        static DateTime Date(object v) => v is string s ? (s.Trim() == "" ? new DateTime(1900, 1, 1) : DateTime.Parse(s, Inv))
            : new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(v));

        // Counts the part boundaries crossed between a and b, as SQL Server does.
        static object DateDiff(string part, object a, object b)
        {
            if (N(a) || N(b)) return null;
            DateTime x = Date(a), y = Date(b);
            long Ticks(long unit) => y.Ticks / unit - x.Ticks / unit;
            switch (part.ToLowerInvariant())
            {
                // Counts here come back as 64-bit integers, so a span too large for SQL Server's
                // int DATEDIFF result, such as milliseconds over many weeks, succeeds in this stub
                // instead of failing.
                case "year": case "yy": case "yyyy": return (long)(y.Year - x.Year);
                case "quarter": case "qq": case "q": return (long)(y.Year * 4 + (y.Month - 1) / 3 - x.Year * 4 - (x.Month - 1) / 3);
                case "month": case "mm": case "m": return (long)(y.Year * 12 + y.Month - x.Year * 12 - x.Month);
                case "day": case "dd": case "d": case "dayofyear": case "dy": case "y": return Ticks(TimeSpan.TicksPerDay);
                case "week": case "wk": case "ww": return (y.Ticks / TimeSpan.TicksPerDay + 1) / 7 - (x.Ticks / TimeSpan.TicksPerDay + 1) / 7;
                case "hour": case "hh": return Ticks(TimeSpan.TicksPerHour);
                case "minute": case "mi": case "n": return Ticks(TimeSpan.TicksPerMinute);
                case "second": case "ss": case "s": return Ticks(TimeSpan.TicksPerSecond);
                case "millisecond": case "ms": return Ticks(TimeSpan.TicksPerMillisecond);
                default: throw new ArgumentException("'" + part + "' is not a recognized datediff option.");
            }
        }

        // T-SQL LIKE: % _ [abc] [a-z] [^a], case-insensitive.
        static object Like(object p, object v, string esc)
        {
            if (N(p) || N(v)) return null;
            string pattern = Str(p);
            Regex rx = Likes.GetOrAdd(pattern + "\0" + esc, _ =>
            {
                var sb = new StringBuilder("^");
                for (int i = 0; i < pattern.Length; i++)
                {
                    char ch = pattern[i];
                    int j = ch == '[' && i + 2 <= pattern.Length ? pattern.IndexOf(']', i + 2) : -1;
                    if (!string.IsNullOrEmpty(esc) && ch == esc[0] && i + 1 < pattern.Length) sb.Append(Regex.Escape(pattern[++i].ToString()));
                    else if (ch == '%') sb.Append(".*");
                    else if (ch == '_') sb.Append('.');
                    else if (j > 0)
                    {
                        string set = pattern.Substring(i + 1, j - i - 1);
                        bool not = set.StartsWith("^") && set.Length > 1;
                        sb.Append(not ? "[^" : "[").Append(set.Substring(not ? 1 : 0).Replace("\\", "\\\\").Replace("[", "\\[").Replace("^", "\\^")).Append(']');
                        i = j;
                    }
                    else sb.Append(Regex.Escape(ch.ToString()));
                }
                return new Regex(sb.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
            });
            return rx.IsMatch(Str(v)) ? 1L : 0L;
        }

        // The object's sqlite_master rowid (negated for temp objects), as sys_objects numbers them.
        static object ObjectId(SqlServerConnection c, object a)
        {
            if (N(a)) return null;
            string name = Str(a).Replace("[", "").Replace("]", "");
            bool temp = name.StartsWith("tempdb.", StringComparison.OrdinalIgnoreCase) || name.StartsWith("#");
            name = name.Substring(name.LastIndexOf('.') + 1);
            object id = c.Scalar("SELECT rowid FROM " + (temp ? "temp" : "main") + ".sqlite_master WHERE type IN ('table','view') AND name=@0 COLLATE TSQL", name);
            return temp && id is long t ? -t : id;
        }

        internal static long? DbId(string folder, string name)
        {
            var files = Directory.GetFiles(folder, "*.db").Select(Path.GetFileNameWithoutExtension).OrderBy(f => f, StringComparer.Ordinal).ToList();
            int i = files.FindIndex(f => f.Equals(name, StringComparison.OrdinalIgnoreCase));
            return i < 0 ? (long?)null : i + 1;
        }

        static object ColType(string decl, string what)
        {
            string[] parts = (decl ?? "").Split('(', ',', ')');
            if (!Types.TryGetValue(parts[0].Trim().Split(' ')[0], out var t)) return null;   // "decimal real(18,2)" is a decimal
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            int n = arg.Equals("max", StringComparison.OrdinalIgnoreCase) ? -1 : arg == "" ? (t.id == 106 || t.id == 108 ? 18 : 1) : int.Parse(arg);
            switch (what)
            {
                case "id": return t.id;
                case "len": return t.len < 0 ? (n < 0 ? -1 : -t.len * n) : t.id == 106 || t.id == 108 ? (n < 10 ? 5 : n < 20 ? 9 : n < 29 ? 13 : 17) : t.len;
                case "prec": return t.id == 106 || t.id == 108 ? n : t.prec;
                default: return t.id == 106 || t.id == 108 ? (parts.Length > 2 && parts[2].Trim() != "" ? int.Parse(parts[2]) : 0) : t.scale;
            }
        }
    }
}
