/*
 * Exercises DatabaseManager's administration calls against the shared fixture database: backup,
 * restore, a new database made from a backup file, and the variants that go through a shell. It
 * also checks the database name, the server clock, clearing of cached model data and storing a
 * file in a binary column. Most tests change Base_SysPara rows with manager.Execute, take a
 * backup, change the rows again, and then read them back with Para. The fixture and its database
 * are shared by every test in the class. Values such as TryPwdTimes may therefore still hold what
 * an earlier test wrote.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using Pelleren.DatabaseProvider;
using Pelleren.SqlServer;
using Xunit;

namespace Backend.Tests
{
    // Back up, restore, create a database from a backup; the database utilities.
    public class DatabaseAdminTests : IClassFixture<DatabaseFixture>
    {
        readonly DatabaseFixture db;
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own
        /// DatabaseManager while sharing the fixture.
        /// </summary>
        readonly DatabaseManager manager = new DatabaseManager();

        public DatabaseAdminTests(DatabaseFixture db) { this.db = db; }

        /// <summary>
        /// Reads one system parameter by code, from the default database or from the database that
        /// connectionString names. It returns null when no row matches, so a deleted parameter
        /// reads as null.
        /// </summary>
        static string Para(string code, string connectionString = null)
        {
            string sql = "select ParaValue from Base_SysPara where ParaCode='" + code + "'";
            DataTable t = (connectionString == null ? DbAccess.Query(sql) : DbAccess.Query(sql, connectionString)).Tables[0];
            return t.Rows.Count == 0 ? null : t.Rows[0][0].ToString();
        }

        // The restore ends the sessions on the database (a front end's open transaction).
        [Fact]
        public void RestoreBringsBackTheRowsOfTheBackup()
        {
            // The backup holds TryPwdTimes at 4 with UseMessage present. The restore must undo
            // both the later update to 9 and the delete for the final asserts to pass.
            string bak = Path.Combine(db.Folder, "restore.bak");
            manager.Execute("update Base_SysPara set ParaValue='4' where ParaCode='TryPwdTimes'");
            Assert.True(manager.BackupDatabase(bak));
            manager.Execute("update Base_SysPara set ParaValue='9' where ParaCode='TryPwdTimes'");
            manager.Execute("delete from Base_SysPara where ParaCode='UseMessage'");
            Assert.Null(Para("UseMessage"));

            // A BizContext with transaction support plays the front end whose open transaction the
            // restore has to end.
            BizContext session = new BizContext { TransationSupport = true };
            try
            {
                Assert.True(manager.RestoreDatabase(bak));
                // Closing the session afterwards throws InvalidOperationException, which shows the
                // restore cut its connection.
                Assert.Throws<InvalidOperationException>(() => session.CloseConnection());
            }
            finally { DbAccess.TransactionSupport = false; }
            Assert.Equal("4", Para("TryPwdTimes"));
            Assert.Equal("是", Para("UseMessage"));
        }

        // A file that is not a backup is refused and the database stays as it was.
        [Fact]
        public void RestoreFromAFileThatIsNotABackupIsRefused()
        {
            string txt = Path.Combine(db.Folder, "notes.txt");
            File.WriteAllText(txt, "not a backup");
            // The bad file makes RestoreDatabase throw rather than return false. UseMessage still
            // reading 是 shows the database was left in place.
            Assert.Contains("is incorrectly formed", Assert.ThrowsAny<Exception>(() => manager.RestoreDatabase(txt)).Message);
            Assert.Equal("是", Para("UseMessage"));
        }

        // A new database from a backup; a backup that is not there leaves no new database behind.
        [Fact]
        public void NewDatabaseFromBackupHoldsTheBackedUpRows()
        {
            string bak = Path.Combine(db.Folder, "create.bak");
            manager.Execute("update Base_SysPara set ParaValue='6' where ParaCode='TryPwdTimes'");
            manager.BackupDatabase(bak);

            // The server argument here is the fixture folder. The arguments that follow are user,
            // password, new database name and backup file.
            Assert.True(manager.CreateNewDatabase(db.Folder, "sa", "", "gmis_copy", bak));
            // Reading through a connection string for gmis_copy checks the copy, not the default
            // database.
            Assert.Equal("6", Para("TryPwdTimes", DbAccess.GetConnectionString(db.Folder, "sa", "", "gmis_copy")));

            // A missing backup file fails with the file's name in the message, and no gmis_none.db
            // file is left in the folder.
            Exception ex = Assert.ThrowsAny<Exception>(() => manager.CreateNewDatabase(db.Folder, "sa", "", "gmis_none", Path.Combine(db.Folder, "none.bak")));
            Assert.Contains("none.bak", ex.Message);
            Assert.False(File.Exists(Path.Combine(db.Folder, "gmis_none.db")));
        }

        // A new database under a name that is taken fails and leaves that database as it was.
        [Fact]
        public void NewDatabaseUnderATakenNameLeavesTheExistingOne()
        {
            string bak = Path.Combine(db.Folder, "taken.bak");
            manager.Execute("update Base_SysPara set ParaValue='7' where ParaCode='TryPwdTimes'");
            manager.BackupDatabase(bak);
            Assert.True(manager.CreateNewDatabase(db.Folder, "sa", "", "gmis_taken", bak));
            string taken = DbAccess.GetConnectionString(db.Folder, "sa", "", "gmis_taken");

            // Both overloads refuse the taken name: the shorter one and the one with the extra sa
            // and empty-password arguments. TryPwdTimes in gmis_taken reads 7 after each attempt.
            Assert.Contains("already exists", Assert.ThrowsAny<Exception>(() => manager.CreateNewDatabase(db.Folder, "sa", "", "gmis_taken", bak)).Message);
            Assert.Equal("7", Para("TryPwdTimes", taken));
            Assert.Contains("already exists", Assert.ThrowsAny<Exception>(() => manager.CreateNewDatabase(db.Folder, "sa", "", "gmis_taken", bak, "sa", "")).Message);
            Assert.Equal("7", Para("TryPwdTimes", taken));
        }

        // The variants that go through xp_cmdshell, cmd.exe and c:\ fail as on a server without a shell.
        [Fact]
        public void ShellVariantsFailWithoutAShell()
        {
            string bak = Path.Combine(db.Folder, "shell.bak");
            // Passing a server name selects the backup that runs through xp_cmdshell. It fails
            // with that name in the message, as ClearTempPath does.
            Exception ex = Assert.ThrowsAny<Exception>(() => manager.BackupDatabase(bak, "localhost"));
            Assert.Contains("xp_cmdshell", ex.Message);
            Assert.Contains("xp_cmdshell", Assert.ThrowsAny<Exception>(() => manager.ClearTempPath()).Message);

            // A plain backup first provides a real file, so the variants below fail at their shell
            // step rather than for want of a file.
            manager.BackupDatabase(bak);
            // Win32Exception is what a failed start of a process such as cmd.exe raises. The
            // failed create below leaves no gmis_shell.db behind.
            Assert.Throws<Win32Exception>(() => manager.RestoreDatabase(bak, "localhost", "sa", ""));
            Assert.Throws<Win32Exception>(() => manager.CreateNewDatabase(db.Folder, "sa", "", "gmis_shell", bak, "sa", ""));
            Assert.False(File.Exists(Path.Combine(db.Folder, "gmis_shell.db")));
        }

        // The database's name from the config, the server clock, the caches cleared, a file stored in a field.
        [Fact]
        public void UtilitiesNameTheDatabaseReadTheClockClearTheCachesAndStoreAFile()
        {
            // The name comes from the Database setting that the fixture writes into db.config.
            Assert.Equal("gmis", manager.GetDatabaseName());
            Assert.True(Math.Abs((manager.GetNow() - DateTime.Now).TotalSeconds) < 5);
            // The static DcCode cache is filled first, so that ClearDatabaseContext visibly sets
            // it back to null.
            Pelleren.DataAccess.Context.DcCode = new System.Collections.Generic.Dictionary<string, string> { ["a"] = "b" };
            manager.ClearDatabaseContext();
            Assert.Null(Pelleren.DataAccess.Context.DcCode);

            // The bytes include 0, 0xFF and 0x80, so the round trip shows that raw bytes are kept
            // and not text.
            byte[] bytes = { 0, 1, 2, 0xFF, 0x80, 7 };
            string file = Path.Combine(db.Folder, "attach.bin");
            File.WriteAllBytes(file, bytes);
            // FileToField reads the file and binds its contents to the parameter named by the last
            // argument, @AttachFile in the insert.
            manager.FileToField("insert into Base_BizAttach(ID, FileName, AttachFile) values('A1', 'attach.bin', @AttachFile)", file, "AttachFile");

            object stored = DbAccess.Query("select AttachFile from Base_BizAttach where ID='A1'").Tables[0].Rows[0][0];
            // IsType checks that the column comes back as byte[]; Equal then compares the two
            // arrays element by element.
            Assert.Equal(bytes, Assert.IsType<byte[]>(stored));
        }
    }
}
