/*
 * Records user activity rows in base_log and reads them back for lists, paged grids, usage
 * rankings and online checks, and does the same reading and deleting for change marks in
 * base_dataentitymark. Every method builds SQL text and runs it through DbAccess; user-supplied
 * values usually go in as parameters made by SqlCommon, while the condition and orderby arguments
 * are spliced into the text as given. SetContext passes one CurrentContext to both this object and
 * its SqlCommon, so it should be called before the other methods if a non-default context is
 * needed. Methods share no other state.
 */
using System;
using System.Data;
using System.Collections.Generic;
using Pelleren.DataAccess;
using System.Collections;
using Pelleren.DatabaseProvider;
using System.Net;

namespace Pelleren.SqlServer
{
    //日志管理对象
    public class LogManager: ILogManager
    {
        /// <summary>
        /// Holds a default CurrentContext built with the object until SetContext replaces it.
        /// </summary>
        private CurrentContext Context = new CurrentContext();
        /// <summary>
        /// Builds parameters and ids for every query here, so it must carry the same context as
        /// this object.
        /// </summary>
        private SqlCommon SqlCommon = new SqlCommon();

        /// <summary>
        /// Replaces the context here and in SqlCommon in one step, so the two always match
        /// afterwards.
        /// </summary>
        public void SetContext(CurrentContext Context)
        {
            this.Context = Context;
            this.SqlCommon.SetContext(Context);
        }
        //记录日志
        public void RegisterLog(string userName, string logDate, string moduleName, string OperateType, string remark,string ip)
        {
            // An empty user name writes nothing, but a null name still goes on to the insert.
            if (userName == "")
                return;
            // Only the generated id is placed in the text; the other six values are bound as
            // parameters whose names match the @ markers.
            string safSql = "INSERT INTO Base_Log(id,username,logdate,modulename,operatetype,remark,ipaddress) values  ('" + SqlCommon.GenGUID() + "', @userName,@logDate,@moduleName,@OperateType,@remark,@ip )";
            ArrayList Params = new ArrayList();
            Params.Add(SqlCommon.CreateDataParameter("userName", userName));
            Params.Add(SqlCommon.CreateDataParameter("logDate", logDate));
            Params.Add(SqlCommon.CreateDataParameter("moduleName", moduleName));
            Params.Add(SqlCommon.CreateDataParameter("OperateType", OperateType));
            Params.Add(SqlCommon.CreateDataParameter("remark", remark));
            Params.Add(SqlCommon.CreateDataParameter("ip", ip));

            // Any database error is caught and discarded, so logging never throws to the caller
            // and a failed write leaves no trace.
            try
            {
                DbAccess.Execute(safSql,Params);
            }
            catch
            { 
            }
        }

        /// <summary>
        /// Builds a host label from the local machine's IPv4 addresses and its host name.
        /// </summary>
        public static string getIPAddress()
        {
            System.Net.IPAddress[] addressList = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
            List<string> list = new List<string>();
            for (int i = 0; i < addressList.Length; i++)
            {
                // Only IPv4 entries are kept; IPv6 addresses are skipped.
                if (addressList[i].AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    list.Add(addressList[i].ToString() + "(" + Dns.GetHostName() + ")");
                }
            }
            list.Sort();
            if (list.Count > 0)
            {
                return list[0];
            }
            else
            {
                // With no IPv4 address found, the loopback address is paired with the host name.
                return "127.0.0.1" + "(" + Dns.GetHostName() + ")";
            }
        }
        /// <summary>
        /// DateTime.MinValue for either date means that side of the range is left open, and an
        /// empty userName matches every user through the LIKE prefix.
        /// </summary>
        public DataTable GetLog(DateTime beginDate, DateTime endDate, string userName)
        {
            string safCondition = " username like @userName+'%' ";
            // Only the date part of beginDate is kept, so the range starts at midnight of that
            // day.
            if (beginDate != DateTime.MinValue)
                safCondition = safCondition + " and logdate>='" + beginDate.ToString("yyyy-MM-dd") + "' ";
            // endDate keeps hours, minutes and seconds, so the bound is inclusive to the second.
            if (endDate != DateTime.MinValue)
                safCondition = safCondition + "  and logdate<='" + endDate.ToString("yyyy-MM-dd HH:mm:ss") + "'";

            string safSql = "select username as 用户名称,logdate as 时间,operatetype as 操作类型,modulename as 模块名称,ipaddress as IP地址,remark as 备注 from base_log where  " +
                 safCondition + " order by logdate desc";
            ArrayList Params = new ArrayList();
            Params.Add(SqlCommon.CreateDataParameter("userName", userName));
            return DbAccess.Query(safSql,Params).Tables[0];
        }
        //取得日志清单---带分页
        public DataSet GetLog(string bizEntityID, string condition, string orderby, int pageSize, int currentPage,
            out int totalRecord, out int realRecord)
        {
            totalRecord = 0;
            realRecord = 0;
            string pagedSql;
            // The ~ID~ alias carries the row id as the first column.
            string safSql = "select id as [~ID~],username as 用户名称,logdate as 时间,operatetype as 操作类型,modulename as 模块名称,ipaddress as IP地址,remark as 备注 from base_log where " + condition + " ";

            if (!String.IsNullOrEmpty(orderby))
            {
                // The whole query is passed as an N'...' literal, so each single quote in it, and
                // in orderby, is doubled to survive inside that literal.
                pagedSql = "EXEC dbo.p_show @QueryStr = N' " + safSql.Replace("'", "''")
                    + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = '" + orderby.Replace("'", "''") + "'";
            }
            else
            {
                pagedSql = "EXEC dbo.p_show @QueryStr = N' " + safSql.Replace("'", "''")
                    + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = ''";
            }

            try
            {
                // The total count runs the unpaged query wrapped as a subquery, so it counts all
                // matching rows, not one page.
                DataSet ds = DbAccess.Query("select count(*) from ( " + safSql + " ) as CurrentCount");
                totalRecord = int.Parse(ds.Tables[0].Rows[0][0].ToString());
                DataSet dsReturn= DbAccess.Query(pagedSql);
                // A first column whose caption begins with "ID_" is dropped before the set is
                // returned.
                if (dsReturn.Tables[0].Columns[0].Caption.Substring(0, 3) == "ID_")
                    dsReturn.Tables[0].Columns.RemoveAt(0);
                return dsReturn;
            }
            catch
            {
                // On any error the caller gets null; if only the paged query failed, totalRecord
                // still holds the count.
                return null;
            }
        }
        //按条件删除日志
        public void DeleteLog(string condition)
        {
            // The condition is appended as written, so it alone decides which rows are removed.
            string safSql = "DELETE from base_log where " + condition;
            DbAccess.Execute(safSql);
        }

        /// <summary>
        /// Same date and prefix rules as the first GetLog, applied to markon and markby over the
        /// mark table joined to its entity names.
        /// </summary>
        public DataTable GetMark(DateTime beginDate, DateTime endDate, string userName)
        {
            string safCondition = " markby like @userName+'%' ";
            if (beginDate != DateTime.MinValue)
                safCondition = safCondition + " and markon>='" + beginDate.ToString("yyyy-MM-dd") + "' ";
            if (endDate != DateTime.MinValue)
                safCondition = safCondition + "  and markon<='" + endDate.ToString("yyyy-MM-dd HH:mm:ss") + "'";

            // marktype 'Delete' gets one label and every other value gets the second label.
            string safSql = "select markby as 操作人,markon as 操作时间,(case marktype when 'Delete' then '删除记录' else '更新数据' end ) as 操作类型,dataentityname as 数据表,bizkey as 业务主键,markinfo as 操作内容 from base_dataentitymark a left join base_dataentity b on a.dataentityid=b.id where  " +
                 safCondition + " order by markon desc";
            ArrayList Params = new ArrayList();
            Params.Add(SqlCommon.CreateDataParameter("userName", userName));
            return DbAccess.Query(safSql, Params).Tables[0];
        }
        //取得日志清单---带分页
        public DataSet GetMark(string bizEntityID, string condition, string orderby, int pageSize, int currentPage,
            out int totalRecord, out int realRecord)
        {
            totalRecord = 0;
            realRecord = 0;
            string pagedSql;
            // The row key joins dataentityid and keyvalue with an underscore, since a mark is
            // identified by both together.
            string safSql = "select a.dataentityid+'_'+keyvalue as [~ID~], markby as 操作人,markon as 操作时间,(case marktype when 'Delete' then '删除记录' else '更新数据' end )as 操作类型,dataentityname as 数据表,bizkey as 业务主键,markinfo as 操作内容 from base_dataentitymark a left join base_dataentity b on a.dataentityid=b.id where  " + condition+" ";

            // Builds the same paged call, count and column removal as the paged GetLog, but over
            // the mark query.
            if (!String.IsNullOrEmpty(orderby))
            {
                pagedSql = "EXEC dbo.p_show @QueryStr = N' " + safSql.Replace("'", "''")
                    + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = '" + orderby.Replace("'", "''") + "'";
            }
            else
            {
                pagedSql = "EXEC dbo.p_show @QueryStr = N' " + safSql.Replace("'", "''")
                    + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = ''";
            }

            try
            {
                DataSet ds = DbAccess.Query("select count(*) from ( " + safSql + " ) as CurrentCount");
                totalRecord = int.Parse(ds.Tables[0].Rows[0][0].ToString());
                DataSet dsReturn = DbAccess.Query(pagedSql);
                if (dsReturn.Tables[0].Columns[0].Caption.Substring(0, 3) == "ID_")
                    dsReturn.Tables[0].Columns.RemoveAt(0);
                return dsReturn;
            }
            catch
            {
                return null;
            }
        }
        //按条件删除日志
        public void DeleteMark(string condition)
        {       
            string safSql = "DELETE from base_dataentitymark where " + condition;
            DbAccess.Execute(safSql);
        }

        /// <summary>
        /// Returns at most 20 modules this user opened most often, highest count first.
        /// </summary>
        public IList<BizEntity> GetRecentlyLogByCount(string userName) 
        {

            IList<BizEntity> newList = new List<BizEntity>();

            // The left join keeps modules with no matching base_bizentity row; their id reads as
            // an empty string.
            string safSql = "select top 20 modulename as name,base_bizentity.id as id,count(modulename) as HitCount from base_log left join base_bizentity on base_log.modulename=base_bizentity.bizentityname  where username=@userName " +
               " and modulename<>'系统' and modulename<>'系统公告' and modulename<>'公告' and modulename<>'业务定制' " +
               "group by modulename,base_bizentity.id " +
               " order by count(modulename) desc";

            ArrayList Params = new ArrayList();
            Params.Add(SqlCommon.CreateDataParameter("userName", userName));

            DataSet ds = DbAccess.Query(safSql,Params);
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {

                BizEntity e = new BizEntity();
                e.ID = ds.Tables[0].Rows[i]["id"].ToString();
                e.Name = ds.Tables[0].Rows[i]["name"].ToString();
                // Code carries the hit count as text, not a code value.
                e.Code = ds.Tables[0].Rows[i]["hitcount"].ToString();
                newList.Add(e);
            }
            return newList;
        }

        /// <summary>
        /// Same ranking as GetRecentlyLogByCount without the 20-row limit.
        /// </summary>
        public IList<BizEntity> GetLogByCount(string userName) 
        {

            IList<BizEntity> newList = new List<BizEntity>();

            string safSql = "select modulename as name,base_bizentity.id as id,count(modulename) as HitCount from base_log left join base_bizentity on base_log.modulename=base_bizentity.bizentityname  where username=@userName " +
                " and modulename<>'系统' and modulename<>'系统公告' and modulename<>'公告' and modulename<>'业务定制' " +
                "group by modulename,base_bizentity.id " +
                " order by count(modulename) desc";
            ArrayList Params = new ArrayList();
            Params.Add(SqlCommon.CreateDataParameter("userName", userName));

            DataSet ds = DbAccess.Query(safSql,Params);
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {

                BizEntity e = new BizEntity();
                e.ID = ds.Tables[0].Rows[i]["id"].ToString();
                e.Name = ds.Tables[0].Rows[i]["name"].ToString();
                e.Code = ds.Tables[0].Rows[i]["hitcount"].ToString();
                newList.Add(e);
            }
            return newList;
        }


       

        /// <summary>
        /// Returns up to 20 modules this user used recently, newest first, with Code holding the
        /// latest log date as text.
        /// </summary>
        public IList<BizEntity> GetRecentlyLogByDate(string userName) 
        {
            IList<BizEntity> newList = new List<BizEntity>();
            // The inner query takes, per module, the latest logdate joined to the module name,
            // keeps 40 of those, and the outer query keeps rows whose own logdate+modulename
            // equals one of them, so each kept row is a module's newest entry.
            string safSql = "select top 20 modulename as name ,base_bizentity.id as id,logdate from  base_log left join base_bizentity on base_log.modulename=base_bizentity.bizentityname where systementity=0 and base_log.logdate+modulename in ( select top 40 max(base_log.LogDate)+modulename as id from base_log   where username=@userName" +
            " group by modulename order by max(base_log.LogDate)+modulename desc) order by base_log.logdate desc ";
            ArrayList Params = new ArrayList();
            Params.Add(SqlCommon.CreateDataParameter("userName", userName));

            DataSet ds = DbAccess.Query(safSql,Params);

            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {

                BizEntity e = new BizEntity();
                e.ID = ds.Tables[0].Rows[i]["id"].ToString();
                e.Name = ds.Tables[0].Rows[i]["name"].ToString();
                e.Code = ds.Tables[0].Rows[i]["logdate"].ToString();
                newList.Add(e);
            }
            return newList;
        }

        /// <summary>
        /// True only when the user's latest row at or before beginDate, among '系统' rows and rows
        /// for this module, is this module with operatetype '进入'.
        /// </summary>
        public bool IsOnline(string moduleName,string userName,string beginDate)
        {
            string safSql = "select top 1 logdate,modulename,operatetype from base_log   where username=@userName and (modulename='系统' or modulename=@moduleName) and logdate<=@beginDate order by logdate desc";
            ArrayList Params = new ArrayList();
            Params.Add(SqlCommon.CreateDataParameter("moduleName", moduleName));
            Params.Add(SqlCommon.CreateDataParameter("userName", userName));
            Params.Add(SqlCommon.CreateDataParameter("beginDate", beginDate));

            DataSet ds=DbAccess.Query(safSql,Params);
            // No row at all counts as not online.
            if (ds.Tables[0].Rows.Count == 0)
                return false;
            else
            {
                // A later '系统' row or any other operation type on the module yields false.
                if (ds.Tables[0].Rows[0]["modulename"].ToString() == moduleName && ds.Tables[0].Rows[0]["operatetype"].ToString()=="进入")
                    return true;
                else
                    return false;
            }
        }
        /// <summary>
        /// Both bounds are inclusive and passed as strings, so their format must be one the
        /// database can compare against logdate.
        /// </summary>
        public DataSet GetLogForOnline(string moduleName  ,string beginDate, string endDate) 
        {
            string safSql = "select distinct username,logdate,modulename,operatetype,ipaddress from base_log   where  (modulename='系统' or modulename=@moduleName) and logdate>=@beginDate and logdate<=@endDate order by logdate desc";
            ArrayList Params = new ArrayList();
            Params.Add(SqlCommon.CreateDataParameter("moduleName", moduleName));
            Params.Add(SqlCommon.CreateDataParameter("beginDate", beginDate));
            Params.Add(SqlCommon.CreateDataParameter("endDate", endDate));

            DataSet ds = DbAccess.Query(safSql,Params);
            return ds;
        }
        /// <summary>
        /// Ranks the ten users with the most '进入' rows on the '系统' module.
        /// </summary>
        public DataSet GetActiveUser()
        {
            string safSql = "select top 10 username, count(username) as HitCount from base_log  where operatetype='进入' and modulename='系统' group by username  order by count(username) desc";
            return DbAccess.Query(safSql);
        }
        public DataSet GetActiveModule() 
        {
            // Ranks the ten modules with the most '进入' rows, leaving out seven fixed module names.
            string safSql = "select top 10 modulename, count(modulename) as HitCount from base_log  where operatetype='进入' and  modulename<>'系统' and modulename<>'系统公告' and modulename<>'公告' and modulename<>'业务定制' and modulename<>'在线用户' and modulename<>'消息中心' and modulename<>'分析与优化' group by modulename  order by count(modulename) desc";
            return DbAccess.Query(safSql);
        }

    }
}
