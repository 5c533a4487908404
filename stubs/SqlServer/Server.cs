// Stands in for SQL Server's database-level commands (BACKUP, RESTORE [FILELISTONLY], CREATE/DROP DATABASE, KILL)
// as file operations on <folder>/<database>.db (KILL ends a session), and for ALTER TABLE ... ALTER COLUMN (SQLite rebuilds the table).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Stubs.SqlServer
{
    internal static class Server
    {
        static SqliteConnection Open(string file)
        {
            var s = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
            s.Open();
            return s;
        }

        // The first 16 bytes of a file: a database file of the stand-in (a backup) starts with SQLite's header.
        static string Head(string file)
        {
            var head = new byte[16];
            using (var f = File.OpenRead(file)) f.ReadAtLeast(head, 16, false);
            return Encoding.ASCII.GetString(head);
        }

        internal static void Run(SqlServerConnection c, string cmd, Dictionary<string, object> a, List<Result> results)
        {
            string S(string key) => a.TryGetValue(key, out object v) && v != null ? Convert.ToString(v) : "";
            string db = S("database"), file = c.PathOf(db), disk = S("disk");
            if ((cmd == "$backup" || cmd == "$drop_database") && !File.Exists(file))
                throw SqlServerConnection.Fail("Database '" + db + "' does not exist. Make sure that the name is entered correctly.");
            if (cmd.StartsWith("$restore") && !File.Exists(disk))
                throw SqlServerConnection.Fail("Cannot open backup device '" + disk + "'. Operating system error 2(The system cannot find the file specified.).");
            if (cmd.StartsWith("$restore") && Head(disk) != "SQLite format 3\0")
                throw SqlServerConnection.Fail("The media family on device '" + disk + "' is incorrectly formed. SQL Server cannot process this media family.");
            if (cmd == "$restore" || cmd == "$drop_database")
                lock (SqlServerConnection.Live)
                    if (SqlServerConnection.Live.Any(x => x.Folder == c.Folder && db.Equals(x.Database, StringComparison.OrdinalIgnoreCase)))
                        throw SqlServerConnection.Fail(cmd == "$restore" ? "Exclusive access could not be obtained because the database is in use."
                            : "Cannot drop database \"" + db + "\" because it is currently in use.");
            switch (cmd)
            {
                case "$skip": break;
                case "$kill":
                    SqlServerConnection k;
                    lock (SqlServerConnection.Live) k = SqlServerConnection.Live.FirstOrDefault(x => x.Folder == c.Folder && x.Spid == Convert.ToInt32(a["spid"]));
                    if (k == null) throw SqlServerConnection.Fail("Process ID " + a["spid"] + " is not an active process ID.");
                    if (k == c) throw SqlServerConnection.Fail("Cannot use KILL to kill your own process.");
                    k.Close();
                    break;
                case "$backup":
                    File.Delete(disk);
                    // SQL Server's BACKUP without INIT appends to an existing media set; this stub
                    // instead replaces the device file with a plain SQLite copy of the database.
                    using (var from = Open(file)) using (var to = Open(disk)) from.BackupDatabase(to);
                    break;
                case "$restore_filelistonly":
                    results.Add(Result.Text("LogicalName", "PhysicalName", "Type"));
                    // SQL Server's RESTORE FILELISTONLY returns many more columns and also a row
                    // for the log file; this stub gives only one data-file row of three columns.
                    results[results.Count - 1].Rows.Add(new object[] { Path.GetFileNameWithoutExtension(disk), Path.GetFullPath(disk), "D" });
                    break;
                case "$restore":
                    SqliteConnection.ClearAllPools();
                    File.Copy(disk, file, true);
                    break;
                case "$create_database":
                    if (File.Exists(file)) throw SqlServerConnection.Fail("Database '" + db + "' already exists. Choose a different database name.");
                    File.Create(file).Dispose();
                    break;
                case "$drop_database":
                    SqliteConnection.ClearAllPools();
                    File.Delete(file);
                    break;
                case "$altercolumn": AlterColumn(c, S("table").Replace("[", "").Replace("]", ""), S("column").Replace("[", "").Replace("]", ""), S("type")); break;
                default: throw SqlServerConnection.Fail("Unknown server command " + cmd);
            }
        }

        // Rebuilds the table with the column's new declared type, keeping its rows, primary key and indexes.
        static void AlterColumn(SqlServerConnection c, string table, string column, string type)
        {
            var res = new List<Result>();
            c.Run("SELECT name, type, \"notnull\", dflt_value, pk FROM pragma_table_info(@0)", n => table, res);
            c.Run("SELECT sql FROM sqlite_master WHERE type='index' AND tbl_name=@0 COLLATE TSQL AND sql IS NOT NULL", n => table, res);
            var cols = res[0].Rows;
            if (cols.Count == 0 || !cols.Any(r => column.Equals((string)r[0], StringComparison.OrdinalIgnoreCase)))
                throw SqlServerConnection.Fail("Cannot find the object \"" + table + "\" or its column \"" + column + "\".");
            var defs = cols.Select(r =>
            {
                bool target = column.Equals((string)r[0], StringComparison.OrdinalIgnoreCase);
                string d = (string)r[1], t = target ? type : d.Contains("(max)") ? Procedures.Quote(d) : d, name = d.Split('(', ' ')[0].ToLowerInvariant();
                return Procedures.Quote((string)r[0]) + " " + t + (!target && new[] { "char", "varchar", "nchar", "nvarchar", "text", "ntext" }.Contains(name) ? " COLLATE TSQL" : "")
                    + Functions.NumberCheck(Procedures.Quote((string)r[0]), t) + (!target && (int)r[2] == 1 ? " NOT NULL" : "") + (r[3] is DBNull ? "" : " DEFAULT " + r[3]);
            }).ToList();
            var pk = cols.Where(r => (int)r[4] > 0).OrderBy(r => (int)r[4]).Select(r => Procedures.Quote((string)r[0])).ToList();
            if (pk.Count > 0) defs.Add("PRIMARY KEY(" + string.Join(", ", pk) + ")");
            string tmp = Procedures.Quote("_alter_" + table);
            c.Run("SAVEPOINT alter_column", null, null);
            try
            {
                c.Run("CREATE TABLE " + tmp + " (" + string.Join(", ", defs) + "); INSERT INTO " + tmp + " SELECT * FROM " + Procedures.Quote(table)
                    + "; DROP TABLE " + Procedures.Quote(table) + "; ALTER TABLE " + tmp + " RENAME TO " + Procedures.Quote(table) + ";"
                    + string.Concat(res[1].Rows.Select(r => r[0] + ";")) + "RELEASE alter_column", null, null);
            }
            catch
            {
                c.Run("ROLLBACK TO alter_column; RELEASE alter_column", null, null);
                throw;
            }
        }

        // Renames a table's indexes named <old prefix>C to <new prefix>C (index names carry their table's name).
        internal static void Reindex(SqlServerConnection c, string table, string oldPrefix, string newPrefix)
        {
            var res = new List<Result>();
            c.Run("SELECT name, sql FROM sqlite_master WHERE type='index' AND tbl_name=@0 COLLATE TSQL AND name LIKE @1 AND sql IS NOT NULL",
                n => n == "0" ? table : oldPrefix.Replace("[", "[[]").Replace("_", "[_]") + "%", res);
            foreach (var r in res[0].Rows)
            {
                string name = (string)r[0], sql = (string)r[1];
                int at = sql.IndexOf(name, StringComparison.OrdinalIgnoreCase);
                c.Run("DROP INDEX " + Procedures.Quote(name) + "; " + sql.Substring(0, at) + newPrefix + name.Substring(oldPrefix.Length)
                    + sql.Substring(at + name.Length), null, null);
            }
        }
    }
}
