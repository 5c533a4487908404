/*
 * Backs up and restores a SQL Server database, and creates a new database from a backup file.
 * Backups taken on another machine are handled through a folder c:\red_backupdatabase that is
 * shared over the network, with xp_cmdshell enabled first so the server can run shell commands.
 * Before each restore, KillConnection ends every session on the target database, and GetRestoreSql
 * builds a RESTORE ... WITH MOVE statement that puts each backup file on the paths the existing
 * database already uses. The database name comes from the third appSettings entry in the DbAccess
 * config file, and all SQL goes through DbAccess.
 */
using System;
using System.Data;
using DatabaseProvider;
using Pelleren.DatabaseProvider;
using System.Xml;
using System.Collections;
using System.IO;
using System.Net;

namespace Pelleren.SqlServer
{
    /// <summary>
    /// 数据库管理，管理当前数据库的初始化工作。。。
    /// </summary>
    public class DatabaseManager : DataAccess.IDatabaseManager
    {
        #region IDatabaseManager 成员
        /// <summary>
        /// 备份当前数据库
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="serverName"></param>
        /// <returns></returns>
        public bool BackupDatabase(string fileName, string serverName)
        {
            string sql = "";
            try
            {
                // xp_cmdshell can only be switched on after advanced options are shown, and each
                // setting needs RECONFIGURE to take effect; every shell step after this depends on
                // it.
                sql = "EXEC sp_configure 'show advanced options', 1 RECONFIGURE EXEC sp_configure 'xp_cmdshell', 1 RECONFIGURE";
                DbAccess.ExecuteNonTransaction(sql);
                //创建共享文件夹
                sql = "EXEC xp_cmdshell 'mkdir c:\\red_backupdatabase '";
                // mkdir and net share run on the SQL Server machine. This exposes its local folder
                // so this client can copy from \\serverName\red_backupdatabase.
                DbAccess.ExecuteNonTransaction(sql);
                sql = "EXEC xp_cmdshell 'net share red_backupdatabase=c:\\red_backupdatabase'";
                DbAccess.ExecuteNonTransaction(sql);

                //备份数据库
                sql = "backup database " + GetDatabaseName() + " to disk='c:\\red_backupdatabase\\gmis.bak' with init ";
                // The backup is written to the server's own c: drive, and WITH INIT overwrites any
                // earlier backup sets, so gmis.bak holds only this backup.
                DbAccess.ExecuteNonTransaction(sql);

                //拷贝文件
                File.Copy(@"\\" + serverName + @"\red_backupdatabase\gmis.bak", fileName, true);
                
                // The three-second wait starts only after File.Copy has returned, so it delays
                // just the return.
                System.Threading.Thread.Sleep(3000);

                return true;
            }
            catch
            {
                // The catch only rethrows with the stack intact, so the method returns true or
                // throws and never returns false.
                throw;
            }
        }

        /// <summary>
        /// 恢复当前数据库
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="serverName"></param>
        /// <returns></returns>
        public bool RestoreDatabase(string fileName, string serverName, string user, string password)
        {
            string sql = "";
            try
            {
                // This direction is the reverse of the backup: a local cmd.exe shares this
                // machine's copy of the file, and the server maps that share and restores from the
                // UNC path.
                sql = "EXEC sp_configure 'show advanced options', 1 RECONFIGURE EXEC sp_configure 'xp_cmdshell', 1 RECONFIGURE";
                DbAccess.ExecuteNonTransaction(sql);

                // cmd.exe runs hidden with redirected streams, and commands are fed to it through
                // standard input rather than as arguments.
                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo.FileName = "cmd.exe";
                p.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardInput = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.CreateNoWindow = true;
                p.Start();

                // CreateDirectory does nothing if the folder already exists, and the copy
                // overwrites any gmis.bak left from an earlier run.
                Directory.CreateDirectory("c:\\red_backupdatabase");
                File.Copy(fileName, "c:\\red_backupdatabase\\gmis.bak", true);
                p.StandardInput.WriteLine("net share red_backupdatabase=c:\\red_backupdatabase");
                // cmd.exe runs what it was given once its input ends; the share must be there before net use maps it.
                p.StandardInput.Close();
                // Waiting for exit ensures net share has finished before the server tries to reach
                // the share.
                p.WaitForExit();
                p.Close();
                
                //共享文件夹
                sql = "EXEC xp_cmdshell 'net use \\\\" + Dns.GetHostName() + "\\red_backupdatabase " + QuoteArgument(password) + " /user:" + QuoteArgument(Dns.GetHostName() + @"\" + user) + "'";
                DbAccess.ExecuteWithMaster(sql);
                // The restore statement is built before sessions are killed, because GetRestoreSql
                // opens its own connection to the target database; one made afterwards would hold
                // the database during the restore.
                string restoreSql = GetRestoreSql(GetDatabaseName(), "\\\\" + Dns.GetHostName() + "\\red_backupdatabase\\gmis.bak", DbAccess.GetConnectionString());
                //断开连接
                KillConnection(DbAccess.GetMasterConnectionString(), GetDatabaseName());
                //恢复数据库
                DbAccess.ExecuteWithMaster(restoreSql);

                return true;
            }
            catch
            {
                throw;
            }
        }




        /// <summary>
        /// 备份当前数据库
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public bool BackupDatabase(string fileName)
        {

            // BACKUP writes on the server, so fileName is a path on the SQL Server machine; a path
            // like d:\o'b.bak becomes 'd:\o''b.bak'.
            string sql = "backup database " + GetDatabaseName() + " to disk='" + EscapeSql(fileName) + "' with init ";
            try
            {
                //备份数据库
                DbAccess.ExecuteNonTransaction(sql);
                return true;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// 恢复当前数据库
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public bool RestoreDatabase(string fileName)
        {
            try
            {
                // Same order as the shared-folder restore: read the file layout first, then clear
                // sessions, then restore.
                string restoreSql = GetRestoreSql(GetDatabaseName(), fileName, DbAccess.GetConnectionString());
                //断开连接
                KillConnection(DbAccess.GetMasterConnectionString(), GetDatabaseName());
                //恢复数据库
                DbAccess.ExecuteWithMaster(restoreSql);

                return true;
            }
            catch
            {
                throw;
            }


        }


       



        /// <summary>
        /// 断开数据库的连接
        /// </summary>
        /// <param name="masterConnection"></param>
        /// <param name="databaseName"></param>
        private void KillConnection(string masterConnection,string databaseName)
        {
            // Lists the sessions whose dbid matches the database. The query runs on
            // masterConnection, whose own session is not in that database, so it is not killed;
            // with no matching rows nothing is executed.
            string sql = "Select Spid From Master..SysProcesses Where Dbid=db_id('" + EscapeSql(databaseName) + "')";

            DataTable dt = DbAccess.Query(sql, masterConnection).Tables[0];
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // The spid values come from the query as integers, so concatenating them yields a
                // plain KILL statement.
                sql = "kill " + dt.Rows[i][0].ToString();
                DbAccess.ExecuteNonTransaction(sql, masterConnection);
            }
        }

        /// <summary>
        /// 将文件写入表中指定字段
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="fileName"></param>
        /// <param name="fieldPara"></param>
        public void FileToField(string sql, string fileName, string fieldPara)
        {
            //文件信息对象
            FileInfo info = new FileInfo(fileName);
            // The whole file is read into one byte array and sent as a single VarBinary parameter.
            FileStream stream = info.OpenRead();
            byte[] buffer = new byte[stream.Length];
            stream.Read(buffer, 0, Convert.ToInt32(stream.Length));//将文件读进buffer数组
            // The parameter is named "@" plus fieldPara, so for fieldPara "Photo" the sql must
            // reference @Photo.
            System.Data.SqlClient.SqlParameter fileParameter = SqlCommon.CreateDataParameter("@" + fieldPara, SqlDbType.VarBinary);
            fileParameter.Value = buffer;
            System.Collections.ArrayList parameterlist = new System.Collections.ArrayList();
            parameterlist.Add(fileParameter);
            //执行，将图片数据插入到数据库表中
            DbAccess.Execute(sql,parameterlist);
        }

        public string GetDatabaseName()
        {
            
            // The name is taken by position: the value attribute of the third add element under
            // configuration/appSettings. With fewer than three entries nodes[2] is null and the
            // call throws NullReferenceException.
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.Load(DbAccess.configFileName);
            XmlNodeList nodes = xmldoc.SelectNodes("configuration/appSettings/add");
            return nodes[2].Attributes["value"].Value;

        }

        /// <summary>
        /// 创建新数据库
        /// </summary>
        /// <param name="databaseName"></param>
        public bool CreateNewDatabase(string strServerName, string strUserID, string strPassword, string databaseName,string fileName)
        {
            // An empty database is created first and then overwritten by the restore; creation
            // runs outside the try, so a failed create drops nothing.
            string sql = "create database " + QuoteName(databaseName);
            string masterConnection = DbAccess.GetConnectionString(strServerName, strUserID, strPassword, "master");
            DbAccess.ExecuteNonTransaction(sql, masterConnection);
            try
            {
                string  connect = DbAccess.GetConnectionString(strServerName, strUserID, strPassword, databaseName);
                
                //创建数据库成功后，执行恢复操作
               
                sql = GetRestoreSql(databaseName, fileName, connect);
                KillConnection(masterConnection, databaseName);
                DbAccess.ExecuteNonTransaction(sql, masterConnection);
                return true;
            }
            catch
            {
                // Any failure after creation drops the half-built database through master and
                // rethrows the original exception.
                sql = "drop database " + QuoteName(databaseName);
                string connect = DbAccess.GetConnectionString(strServerName, strUserID, strPassword, "master");
                DbAccess.ExecuteNonTransaction(sql, connect);
                throw;
            }
        }

        /// <summary>
        /// 创建新数据库
        /// </summary>
        /// <param name="databaseName"></param>
        public bool CreateNewDatabase(string strServerName, string strUserID, string strPassword, string databaseName, string fileName,string user,string password)
        {
            //创建数据库
            string sql = "create database " + QuoteName(databaseName);
            string masterConnection = DbAccess.GetConnectionString(strServerName, strUserID, strPassword, "master");
            DbAccess.ExecuteNonTransaction(sql, masterConnection);
            try
            {
                string connect = DbAccess.GetConnectionString(strServerName, strUserID, strPassword, databaseName);
                // This overload takes the backup from a file on the client, using the same
                // share-and-map steps as RestoreDatabase, against the new database.
                sql = "EXEC sp_configure 'show advanced options', 1 RECONFIGURE EXEC sp_configure 'xp_cmdshell', 1 RECONFIGURE";

                DbAccess.ExecuteNonTransaction(sql, masterConnection);

                System.Diagnostics.Process p = new System.Diagnostics.Process();
                p.StartInfo.FileName = "cmd.exe";
                p.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardInput = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.CreateNoWindow = true;
                p.Start();

                Directory.CreateDirectory("c:\\red_backupdatabase");
                File.Copy(fileName, "c:\\red_backupdatabase\\gmis.bak", true);
                p.StandardInput.WriteLine("net share red_backupdatabase=c:\\red_backupdatabase");
                // cmd.exe runs what it was given once its input ends; the share must be there before net use maps it.
                p.StandardInput.Close();
                p.WaitForExit();
                p.Close();

                sql = "EXEC xp_cmdshell 'net use \\\\" + Dns.GetHostName() + "\\red_backupdatabase " + QuoteArgument(password) + " /user:" + QuoteArgument(Dns.GetHostName() + @"\" + user) + "'";
                // Unlike RestoreDatabase, the net use command is sent through the master
                // connection built from the supplied credentials.
                DbAccess.ExecuteNonTransaction(sql, masterConnection);

                string restoreSql = GetRestoreSql(databaseName, "\\\\" + Dns.GetHostName() + "\\red_backupdatabase\\gmis.bak", connect);

                

                // Sessions on the new database are ended so RESTORE WITH REPLACE can take
                // exclusive access.
                KillConnection(masterConnection, databaseName);

                DbAccess.ExecuteNonTransaction(restoreSql, masterConnection);
                return true;
            }
            catch
            {
                sql = "drop database " + QuoteName(databaseName);
                string connect = DbAccess.GetConnectionString(strServerName, strUserID, strPassword, "master");
                DbAccess.ExecuteNonTransaction(sql, connect);
                throw;
            }
        }

        public void ClearTempPath()
        {
            // If the folder is visible on this machine it is deleted here; otherwise the server is
            // asked to remove it with rd /s /q, which deletes it recursively without prompting.
            if (Directory.Exists(@"c:\red_backupdatabase"))
            {
                Directory.Delete(@"c:\red_backupdatabase", true);
            }
            else
            {
                string sql = @"EXEC xp_cmdshell 'rd c:\red_backupdatabase /s/q'";
                DbAccess.ExecuteWithMaster(sql);
            }
        }

        /// <summary>
        /// 生成恢复SQL语句
        /// </summary>
        /// <param name="databaseName"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private static string GetRestoreSql(string databaseName, string fileName, string connectionString)
        {
            //查询数据库文件信息
            string sql = "select name,physical_name from sys.database_files";
            // Row i of the current database's files is paired with row i of the backup's file
            // list, so both lists are assumed to have the same count and order.
            DataSet resultDs = DbAccess.Query(sql, connectionString);

            DataSet dsRestore = DbAccess.Query("RESTORE FILELISTONLY FROM disk='" + EscapeSql(fileName) + "'", connectionString);
            sql = "restore database " + QuoteName(databaseName) + " from disk='" + EscapeSql(fileName) + "' ";
            string movesql = "";
            for (int i = 0; i < resultDs.Tables[0].Rows.Count; i++)
            {
                // This builds, for example, " move 'A_Data' to 'D:\x.mdf', move 'A_Log' to
                // 'D:\x_log.ldf'", with a comma before every entry except the first.
                if (movesql != "")
                    movesql = movesql + ", move '" + EscapeSql(dsRestore.Tables[0].Rows[i]["logicalname"].ToString()) + "' to '" + EscapeSql(resultDs.Tables[0].Rows[i][1].ToString()) + "'";
                else
                    movesql = movesql + " move '" + EscapeSql(dsRestore.Tables[0].Rows[i]["logicalname"].ToString()) + "' to '" + EscapeSql(resultDs.Tables[0].Rows[i][1].ToString()) + "'";
            }
            // REPLACE lets the restore overwrite an existing database even when the backup came
            // from a database with another name.
            sql = sql + " with " + movesql+" , replace";
            return sql;
        }

        private static string EscapeSql(string value)
        {
            // Doubles single quotes for use inside a '...' SQL literal, so O'Neil becomes O''Neil;
            // null becomes an empty string.
            return value == null ? "" : value.Replace("'", "''");
        }

        private static string QuoteName(string name)
        {
            // Wraps a name in brackets and doubles any closing bracket, so a]b becomes [a]]b].
            return "[" + (name == null ? "" : name.Replace("]", "]]")) + "]";
        }

        private static string QuoteArgument(string value)
        {
            // Double quotes are removed first so the value cannot close the shell quoting, then
            // single quotes are doubled for the SQL literal. pa"ss'x becomes "pass''x", which the
            // shell receives as "pass'x".
            return "\"" + EscapeSql(value == null ? "" : value.Replace("\"", "")) + "\"";
        }

      

        public bool TestConnection(string strServerName, string strUserID, string strPassword)
        {           
            return true;

        }

        public void Execute(string sql)
        {
            DbAccess.Execute(sql);
        }


        public void ClearDatabaseContext()
        {
            DatabaseContext.Clear();
        }

        /// <summary>
        /// 取当前数据库时间
        /// </summary>
        /// <returns></returns>
        public DateTime GetNow()
        {
            // The time comes from the server's clock, not the client's.
            DataSet ds = DbAccess.Query("select getdate() ");
            DateTime o;
            // The value is round-tripped through a string using the current culture; if parsing
            // fails, TryParse leaves o as DateTime.MinValue and that is returned.
            DateTime.TryParse(ds.Tables[0].Rows[0][0].ToString(), out o);
            return o;
        }



        #endregion IDatabaseManager 成员
    }
}
