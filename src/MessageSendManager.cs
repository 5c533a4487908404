/*
 * Stores outgoing messages in SQL Server and moves them between three pairs of tables: pending
 * (MSG_MessageSend plus MSG_MessageSendDetail for recipients), sent (MSG_MessageSent and its
 * detail table) and failed (MSG_MessageSendError and its detail table). The insert methods write
 * pending rows. The list queries turn each header row into a MessageSend and run a second query
 * per message to load its recipients. SendComplete moves processed messages into the sent or
 * failed tables, and ReSendMessage moves failed ones back to pending. New IDs come from the shared
 * sqlCommon instance, and the per-user filters read Context.UserName, so SetContext sets the
 * context for both.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;
namespace Pelleren.SqlServer
{
    public class MessageSendManager : IMessageSendManager
    {
          #region 公用方法
        /// <summary>
        /// Hands the context to both this object and sqlCommon so ID generation and the sendby
        /// filters in the Get/Delete methods work for the same caller; until it is called, Context
        /// is a freshly constructed CurrentContext.
        /// </summary>
        public void SetContext(CurrentContext Context)
        {
            this.Context=Context;
            sqlCommon.SetContext(Context);
        }
        /// <summary>
        /// Initialized here so Context.UserName can be read even if SetContext was never called.
        /// </summary>
        private CurrentContext Context=new CurrentContext();
        /// <summary>
        /// Instance used for NewID and NextID; the static SqlCommon helpers build parameters and
        /// arrays.
        /// </summary>
        SqlCommon sqlCommon = new SqlCommon();

         #endregion

        /// <summary>
        /// Returns a new single-item list holding the "id" parameter. Each batched statement in
        /// SendComplete and ReSendMessage gets its own list from this, so no list is shared between
        /// statements.
        /// </summary>
        private static ArrayList CreateIdParameters(string id)
        {
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("id", id));
            return parameters;
        }

        /// <summary>
        /// Builds the parameter set for the pending-header insert. Null SendBy, FromAddress,
        /// PlanSendDate and UserName become empty strings, the two enums are passed as ints, and
        /// SystemMessage as 1 or 0. Content and Title are passed as they are. UserName is written
        /// to the userid column.
        /// </summary>
        private static ArrayList CreateMessageParameters(string msid, MessageSend ms)
        {
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("id", msid));
            parameters.Add(SqlCommon.CreateDataParameter("messagetype", (int)ms.MessageType));
            parameters.Add(SqlCommon.CreateDataParameter("sendby", ms.SendBy ?? ""));
            parameters.Add(SqlCommon.CreateDataParameter("content", ms.Content));
            parameters.Add(SqlCommon.CreateDataParameter("title", ms.Title));
            parameters.Add(SqlCommon.CreateDataParameter("fromaddress", ms.FromAddress ?? ""));
            parameters.Add(SqlCommon.CreateDataParameter("plansenddate", ms.PlanSendDate ?? ""));
            parameters.Add(SqlCommon.CreateDataParameter("systemmessage", ms.SystemMessage ? 1 : 0));
            parameters.Add(SqlCommon.CreateDataParameter("userid", ms.UserName ?? ""));
            parameters.Add(SqlCommon.CreateDataParameter("messagecode", (int)ms.MessageCode));
            return parameters;
        }

        /// <summary>
        /// Parameters for one recipient row linking msdid to header msid; a null receiveBy is
        /// stored as an empty string.
        /// </summary>
        private static ArrayList CreateDetailParameters(string msdid, string msid, string receiveBy)
        {
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("id", msdid));
            parameters.Add(SqlCommon.CreateDataParameter("messagesendid", msid));
            parameters.Add(SqlCommon.CreateDataParameter("receiveby", receiveBy ?? ""));
            return parameters;
        }

        /// <summary>
        /// 得到消息列表
        /// </summary>
        public List<MessageSend> GetMessage(MessageType messageType,string beginDate, string endDate)
        {
            // Returns at most 100 pending messages of the given type, or null if anything throws.
            // Each date filter is added only when its argument is not "". A null date is not equal
            // to "", so it still adds its clause.
            try
            {
                List<MessageSend> list = new List<MessageSend>();
                // The " 1=1 " seed lets every optional clause start with "and" whether or not an
                // earlier clause was added.
                String condition = " 1=1 ";
                if (beginDate != "")
                {
                    condition += @" and PlanSendDate>=@beginDate ";
                }
                if (endDate != "")
                {
                    condition += @" and PlanSendDate<=@endDate ";
                }
                // The message type is inlined as its integer value. The date values travel only as
                // parameters, and both parameters are always supplied, even when their clause was
                // skipped.
                String strSql = @"SELECT top 100 * FROM MSG_MessageSend with(nolock) where MessageType =" + (int)messageType + @" and " + condition;
                ArrayList DataParameterList = new ArrayList();
                DataParameterList.Add(SqlCommon.CreateDataParameter("beginDate", beginDate));
                DataParameterList.Add(SqlCommon.CreateDataParameter("endDate", endDate));
                DataSet ds = DbAccess.Query(strSql, DataParameterList);

                // CreateMessageSend returns null for a header with no recipient rows, so the
                // returned list can contain null entries.
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    DataRow dr = ds.Tables[0].Rows[i];
                    list.Add(CreateMessageSend(dr));
                }
                return list;
            }
            catch { return null; }

        }
        /// <summary>
        /// 获取系统消息列表
        /// </summary>
        public List<MessageSend> GetSystemMessage(string beginDate, string endDate, string userName)
        {
            // The list is created outside the try, so on failure the method returns the messages
            // collected so far, possibly none, rather than null.
            List<MessageSend> list = new List<MessageSend>();
            try
            {
                // Filters on the recipient column of the joined detail table, so only messages
                // addressed to userName match. Unlike GetMessage, null and empty dates both skip
                // their clause.
                string condition = " ReceiveBy=@userName ";
                if (!string.IsNullOrEmpty(beginDate))
                {
                    condition += @" and PlanSendDate>=@beginDate ";
                }
                if (!string.IsNullOrEmpty(endDate))
                {
                    condition += @" and PlanSendDate<=@endDate ";
                }
                // The left join yields one row per recipient, capped at 10 rows, and the type is
                // fixed to MessageType.即时消息. Each row is still passed to CreateMessageSend, which
                // reloads that message's recipients by id.
                string strSql = @"SELECT top 10 * FROM MSG_MessageSend a WITH(NOLOCK) left join MSG_MessageSendDetail b WITH(NOLOCK) on a.id=b.MessageSendID  where MessageType =" + (int)MessageType.即时消息 + @" and " + condition;
                ArrayList DataParameterList = new ArrayList();
                DataParameterList.Add(SqlCommon.CreateDataParameter("beginDate", SqlCommon.GetString(beginDate)));
                DataParameterList.Add(SqlCommon.CreateDataParameter("endDate", SqlCommon.GetString(endDate)));
                DataParameterList.Add(SqlCommon.CreateDataParameter("userName", SqlCommon.GetString(userName)));
                DataSet ds = DbAccess.Query(strSql, DataParameterList);

                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    DataRow dr = ds.Tables[0].Rows[i];
                    list.Add(CreateMessageSend(dr));
                }
                return list;

            }
            catch
            {
            }
            return list;
        }
      
        /// <summary>
        /// Maps a pending header row and then queries MSG_MessageSendDetail by the row's id to fill
        /// MessageSendDetail. Any exception inside is swallowed, leaving later fields unset. It
        /// returns null when the message has no recipient rows, so callers never receive pending
        /// messages without recipients.
        /// </summary>
        private MessageSend CreateMessageSend(DataRow r)
        {
            MessageSend ms = new MessageSend();
            try
            {
                ms.Content = r["Content"].ToString();
                ms.FromAddress = r["FromAddress"].ToString();
                ms.ID = r["id"].ToString();
                ms.MessageType = (MessageType)r["MessageType"];
                ms.PlanSendDate = r["PlanSendDate"].ToString();
                ms.SendBy = r["sendby"].ToString();
                // True only when the column's text equals "true" in any case, as a boolean column
                // prints "True". A value that prints as "1" reads as false.
                ms.SystemMessage = r["SystemMessage"].ToString().Equals("true", System.StringComparison.OrdinalIgnoreCase);
                ms.Title = r["Title"].ToString();
                ms.UserName = r["UserID"].ToString();

               // One extra query per header row, so a list of n messages costs n+1 round trips.
               string strSql = @"select * from MSG_MessageSendDetail WITH(NOLOCK) where MessageSendID =@id";
                DataSet ds = DbAccess.Query(strSql, CreateIdParameters(ms.ID));
                ms.MessageSendDetail = new List<MessageSendDetail>();
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    MessageSendDetail msd = new MessageSendDetail();
                    msd.ID = ds.Tables[0].Rows[i]["id"].ToString();
                    msd.ReceiveBy = ds.Tables[0].Rows[i]["ReceiveBy"].ToString();
                    ms.MessageSendDetail.Add(msd);
                }
                // An unboxing cast from object to the enum throws unless the stored value is boxed
                // as the enum's underlying type; the catch then leaves MessageCode at its default
                // while the recipients already loaded are kept.
                ms.MessageCode = (MessageCode)(r["MessageCode"]);
            }
            catch { }
            if (ms.MessageSendDetail.Count > 0)
                return ms;
            return null;
        }


        /// <summary>
        /// 得到消息列表(只获取一条)
        /// </summary>
        public MessageSend GetOneMessage(MessageType messageType, string beginDate, string endDate)
        {
            // Returns the pending message of the given type with the earliest PlanSendDate inside
            // the optional date range, or null when none matches or the query fails.
            try
            {
                List<MessageSend> list = new List<MessageSend>();
                String condition = " 1=1 ";
                if (beginDate != "")
                {
                    condition += @" and PlanSendDate>=@beginDate ";
                }
                if (endDate != "")
                {
                    condition += @" and PlanSendDate<=@endDate ";
                }
                String strSql = @"SELECT top 1 * FROM MSG_MessageSend WITH(NOLOCK) where MessageType =" + (int)messageType + @" and " + condition + " order by plansenddate ";
                ArrayList DataParameterList = new ArrayList();
                DataParameterList.Add(SqlCommon.CreateDataParameter("beginDate", beginDate));
                DataParameterList.Add(SqlCommon.CreateDataParameter("endDate", endDate));
                DataSet ds = DbAccess.Query(strSql, DataParameterList);

                // The loop body runs at most once: it returns on its first pass. The result can
                // still be null when the selected message has no recipients.
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    DataRow dr = ds.Tables[0].Rows[0];
                    return CreateMessageSend(dr);
                }
                return null;
            }
            catch { return null; }

        }

        /// <summary>
        /// Queues, for each message, four statements in a fixed order: copy the header into the
        /// archive table, copy one recipient into the archive detail table, then delete the pending
        /// header and its pending details. Successes go to MSG_MessageSent with RealSendDate,
        /// failures to MSG_MessageSendError with SendErrorDate. queryString and queryStringList are
        /// parallel: the i-th parameter list belongs to the i-th statement. The whole batch is run
        /// by one Execute call, and the method returns false if it throws.
        /// </summary>
        public bool SendComplete(List<MessageSend> successSendList, List<MessageSend> errorSendList)
        {
            ArrayList queryString = new ArrayList();
            ArrayList queryStringList = new ArrayList();
            if (successSendList != null)
            {
                // NewID is called once per archive table, and every further ID is derived with
                // NextID. For three messages the IDs are the NewID result, NextID of it, and
                // NextID of that, all produced before any statement runs.
                string sendmessageid = sqlCommon.NewID("MSG_MessageSent");
                string sendmessagedetailid = sqlCommon.NewID("MSG_MessageSentDetail");
                foreach (MessageSend ms in successSendList)
                {
                    string realSendDate = ms.RealSendDate;
                    // The insert-select reads the pending row, so it has to be queued before the
                    // deletes below. The new archive ID is written into the SQL as a literal, and
                    // RealSendDate is passed as a parameter, with null becoming "".
                    queryString.Add("insert into MSG_MessageSent (ID,MessageType,SendBy,Content,Attach,Title,FromAddress,PlanSendDate,RealSendDate,messagecode)  select '" + sendmessageid + "',MessageType,SendBy,Content,Attach,Title,FromAddress,PlanSendDate,@realSendDate,messagecode from MSG_MessageSend where id=@id");
                    ArrayList sentParameters = CreateIdParameters(ms.ID);
                    sentParameters.Add(SqlCommon.CreateDataParameter("realSendDate", realSendDate ?? ""));
                    queryStringList.Add(sentParameters);
                    // top 1 copies a single recipient row into the archive detail table, linked to
                    // the new header ID, whatever number of recipients the pending message had.
                    queryString.Add("insert into MSG_MessageSentdetail (ID,messagesentid,receiveby)  select top 1 '" + sendmessagedetailid + "','" + sendmessageid + "',receiveby from MSG_MessageSenddetail where messagesendid=@id");
                    queryStringList.Add(CreateIdParameters(ms.ID));
                    queryString.Add("delete from MSG_MessageSend where id=@id");
                    queryStringList.Add(CreateIdParameters(ms.ID));
                    // Removes every pending recipient row of the message after its header is
                    // deleted.
                    queryString.Add("delete from MSG_MessageSenddetail where messagesendid=@id");
                    queryStringList.Add(CreateIdParameters(ms.ID));
                    sendmessageid = sqlCommon.NextID(sendmessageid);
                    sendmessagedetailid = sqlCommon.NextID(sendmessagedetailid);
                }
            }
            if (errorSendList != null)
            {
                string sendmessageid = sqlCommon.NewID("MSG_MessageSendError");
                string sendmessagedetailid = sqlCommon.NewID("MSG_MessageSendErrordetail");
                foreach (MessageSend ms in errorSendList)
                {
                    string sendErrorDate = ms.SendErrorDate;
                    // Same pattern as the success branch, with SendErrorDate in place of
                    // RealSendDate and the error tables as the target.
                    queryString.Add("insert into MSG_MessageSendError (ID,MessageType,SendBy,Content,Attach,Title,FromAddress,PlanSendDate,senderrordate,messagecode)  select '" + sendmessageid + "',MessageType,SendBy,Content,Attach,Title,FromAddress,PlanSendDate,@sendErrorDate,messagecode from MSG_MessageSend where id=@id");
                    ArrayList errorParameters = CreateIdParameters(ms.ID);
                    errorParameters.Add(SqlCommon.CreateDataParameter("sendErrorDate", sendErrorDate ?? ""));
                    queryStringList.Add(errorParameters);
                    queryString.Add("insert into MSG_MessageSendErrordetail (ID,MessageSendErrorID,receiveby)  select top 1 '" + sendmessagedetailid + "','" + sendmessageid + "',receiveby from MSG_MessageSenddetail where messagesendid=@id");
                    queryStringList.Add(CreateIdParameters(ms.ID));
                    queryString.Add("delete from MSG_MessageSend where id=@id");
                    queryStringList.Add(CreateIdParameters(ms.ID));
                    queryString.Add("delete from MSG_MessageSenddetail where messagesendid=@id");
                    queryStringList.Add(CreateIdParameters(ms.ID));
                    sendmessageid = sqlCommon.NextID(sendmessageid);
                    sendmessagedetailid = sqlCommon.NextID(sendmessagedetailid);
                }
            }
            // Execute takes the statements as a string array, matched by index with the parameter
            // lists in queryStringList.
            string[] strArray = SqlCommon.GetArray(queryString);
            try
            {
                DbAccess.Execute(strArray, queryStringList);
                return true;
            }
            catch { return false; }

        }

        /// <summary>
        /// 批量消息插入
        /// </summary>
        public bool InsertMessage(List<MessageSend> list)
        {
            // Runs each insert as its own Execute call, not as one batch, and has no try, so an
            // exception propagates and rows already inserted stay. Messages with an empty
            // recipient list are skipped entirely. The method returns true once the loop finishes.
            string strSql = "";
            foreach (MessageSend ms in list)
            {
                if (ms.MessageSendDetail.Count == 0) continue;
                // A fresh ID per header from NewID, unlike the NextID chaining used for the
                // batched moves.
                string msid = sqlCommon.NewID("MSG_MessageSend");
                // attach is always inserted as null; the remaining columns come from
                // CreateMessageParameters.
                strSql = "insert into MSG_MessageSend (id,messagetype,sendby,content,attach,title,fromaddress,plansenddate,systemmessage,userid,messagecode) values  (@id,@messagetype,@sendby,@content,null,@title,@fromaddress,@plansenddate,@systemmessage,@userid,@messagecode)";
                DbAccess.Execute(strSql, CreateMessageParameters(msid, ms));
                foreach (MessageSendDetail msd in ms.MessageSendDetail)
                {
                    string msdid = sqlCommon.NewID("MSG_MessageSendDetail");
                    strSql = "insert into MSG_MessageSendDetail (id,messagesendid,receiveby) values  (@id,@messagesendid,@receiveby)";
                    DbAccess.Execute(strSql, CreateDetailParameters(msdid, msid, msd.ReceiveBy));
                }
            }
            return true;
        }
        /// <summary>
        /// 插入一条消息及其接收者，返回消息ID
        /// </summary>
        public string InsertMessage(MessageSend ms)
        {
            // Unlike the list overload, this inserts the header even when the message has no
            // recipients. It returns the new ID so the caller can refer to the stored message.
            // Exceptions propagate.
            string strSql = "";
            string msid = sqlCommon.NewID("MSG_MessageSend");
            strSql = "insert into MSG_MessageSend (id,messagetype,sendby,content,attach,title,fromaddress,plansenddate,systemmessage,userid,messagecode) values  (@id,@messagetype,@sendby,@content,null,@title,@fromaddress,@plansenddate,@systemmessage,@userid,@messagecode)";
            DbAccess.Execute(strSql, CreateMessageParameters(msid, ms));
            foreach (MessageSendDetail msd in ms.MessageSendDetail)
            {
                string msdid = sqlCommon.NewID("MSG_MessageSendDetail");
                strSql = "insert into MSG_MessageSendDetail (id,messagesendid,receiveby) values  (@id,@messagesendid,@receiveby)";
                DbAccess.Execute(strSql, CreateDetailParameters(msdid, msid, msd.ReceiveBy));
            }
            return msid;
        }

 
        /// <summary>
        /// 得到发送成功消息列表
        /// </summary>
        public List<MessageSend> GetSuccessSendMessage(string beginDate, string endDate)
        {
            // Lists sent messages whose sender is the current Context.UserName, with optional
            // RealSendDate bounds that apply only when the date is not "". There is no row cap and
            // no try, so query errors reach the caller.
            List<MessageSend> list = new List<MessageSend>();
            String condition = " 1=1 ";
            if (beginDate != "")
            {
                condition += @" and realSendDate>=@beginDate ";
            }
            if (endDate != "")
            {
                condition += @" and realSendDate<=@endDate ";
            }
            String strSql = @"SELECT * FROM MSG_MessageSent WITH(NOLOCK) where sendby=@sendby and " + condition;
            ArrayList DataParameterList = new ArrayList();
            DataParameterList.Add(SqlCommon.CreateDataParameter("beginDate", beginDate));
            DataParameterList.Add(SqlCommon.CreateDataParameter("endDate", endDate));
            DataParameterList.Add(SqlCommon.CreateDataParameter("sendby", Context.UserName));
            DataSet ds = DbAccess.Query(strSql, DataParameterList);

            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow dr = ds.Tables[0].Rows[i];
                // CreateMessageSendSuccess never returns null, so every matching row yields an
                // entry.
                list.Add(CreateMessageSendSuccess(dr));
            }
            return list;
        }
        /// <summary>
        /// Returns one page of sent messages for a grid, formatted by the stored procedure
        /// dbo.p_show, and sets totalRecord to the unpaged row count. realRecord is always 0.
        /// condition is inserted as raw SQL text, so the caller must pass a complete predicate.
        /// </summary>
        public DataSet GetSuccessSendMessage(string bizEntityID, string condition, String orderby, int pageSize, int currentPage, out int totalRecord, out int realRecord)
        {
            totalRecord = 0;
            realRecord = 0;
            string sql;
            #region 搜索列表
            // The first column is aliased [~ID~]. The case expression turns message type 0, 1 and
            // 3 into display labels, and any other value gets the fourth label. The left join
            // gives one row per recipient.
            string querysql = "select a.id as [~ID~],(case messagetype when 0 then '邮件' when 1 then '短信' when 3 then '微信' else '即时消息' end) as 消息类型,title as 标题,ReceiveBy as 接收者,plansenddate  as 计划发送时间,realsenddate as 实际发送时间,content as 内容 from MSG_MessageSent a left join MSG_MessageSentdetail b on a.id=b.MessageSentID where " + condition + " ";
            #endregion
            if (!String.IsNullOrEmpty(orderby))
            {

                // querysql is sent as the N'...' literal @QueryStr, so each single quote in it is
                // doubled. orderby is escaped the same way, and pageSize and currentPage are
                // written in as numbers.
                sql = @"EXEC dbo.p_show @QueryStr = N' " + querysql.Replace("'", "''") + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = '" + orderby.Replace("'", "''") + "'";
            }
            else
            {
                sql = @"EXEC dbo.p_show @QueryStr = N' " + querysql.Replace("'", "''") + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = ''";
            }
            try
            {
                // Counts rows by wrapping the same query as a derived table. totalRecord is set
                // before the paging call, so it keeps the count even if the paging call then fails
                // and the method returns null.
                DataSet countds = DbAccess.Query("select count(*) from ( " + querysql + " ) as CurrentCount");
                totalRecord = int.Parse(countds.Tables[0].Rows[0][0].ToString());
                DataSet ds = DbAccess.Query(sql);
                // Drops the first column when its caption starts with "ID_". A caption shorter
                // than three characters makes Substring throw, and the catch then returns null.
                if (ds.Tables[0].Columns[0].Caption.Substring(0, 3) == "ID_") ds.Tables[0].Columns.RemoveAt(0);
                return ds;
            }
            catch { return null; }
        }
        /// <summary>
        /// 得到发送失败消息列表
        /// </summary>
        public DataSet GetErrorSendMessage(string bizEntityID, string condition, String orderby, int pageSize, int currentPage, out int totalRecord, out int realRecord)
        {
            // Same paging flow as the sent overload, but it reads the error tables with NOLOCK and
            // shows SendErrorDate in place of RealSendDate.
            totalRecord = 0;
            realRecord = 0;
            string sql;
            #region 搜索列表
            string querysql = "select a.id as [~ID~],(case messagetype when 0 then '邮件' when 1 then '短信' when 3 then '微信' else '即时消息' end) as 消息类型,title as 标题,receiveby as 接收者,plansenddate as 计划发送时间,SendErrorDate as 发送失败时间,content as 内容 from MSG_MessageSendError a WITH(NOLOCK) left join MSG_MessageSendErrorDetail b WITH(NOLOCK) on a.id=b.MessageSendErrorID where " + condition + " ";
            #endregion
            if (!String.IsNullOrEmpty(orderby))
            {
                sql = @"EXEC dbo.p_show @QueryStr = N' " + querysql.Replace("'", "''") + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = '" + orderby.Replace("'", "''") + "'";
            }
            else
            {
                sql = @"EXEC dbo.p_show @QueryStr = N' " + querysql.Replace("'", "''") + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = ''";
            }
            try
            {
                DataSet countds = DbAccess.Query("select count(*) from ( " + querysql + " ) as CurrentCount");
                totalRecord = int.Parse(countds.Tables[0].Rows[0][0].ToString());
                DataSet ds = DbAccess.Query(sql);
                if (ds.Tables[0].Columns[0].Caption.Substring(0, 3) == "ID_") ds.Tables[0].Columns.RemoveAt(0);
                return ds;
            }
            catch { return null; }
        }
        /// <summary>
        /// Same mapping as CreateMessageSend, plus RealSendDate, with recipients loaded from
        /// MSG_MessageSentDetail by MessageSentID. It always returns the object, even when no
        /// recipients were found or a field failed to convert.
        /// </summary>
        private MessageSend CreateMessageSendSuccess(DataRow r)
        {
            MessageSend ms = new MessageSend();
            try
            {
                ms.Content = r["Content"].ToString();
                ms.FromAddress = r["FromAddress"].ToString();
                ms.ID = r["id"].ToString();
                ms.MessageType = (MessageType)r["MessageType"];
                ms.PlanSendDate = r["PlanSendDate"].ToString();
                ms.RealSendDate = r["RealSendDate"].ToString();
                ms.SendBy = r["sendby"].ToString();
                ms.SystemMessage = r["SystemMessage"].ToString().Equals("true", System.StringComparison.OrdinalIgnoreCase);
                ms.Title = r["Title"].ToString();
                ms.UserName = r["UserID"].ToString();

               string strSql = @"select * from MSG_MessageSentDetail WITH(NOLOCK) where MessageSentID =@id";
                DataSet ds = DbAccess.Query(strSql, CreateIdParameters(ms.ID));
                ms.MessageSendDetail = new List<MessageSendDetail>();
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    MessageSendDetail msd = new MessageSendDetail();
                    msd.ID = ds.Tables[0].Rows[i]["id"].ToString();
                    msd.ReceiveBy = ds.Tables[0].Rows[i]["ReceiveBy"].ToString();
                    ms.MessageSendDetail.Add(msd);
                }
                ms.MessageCode = (MessageCode)(r["MessageCode"]);
            }
            catch { }

            return ms;
        }
        /// <summary>
        /// 得到发送错误消息列表
        /// </summary>
        public List<MessageSend> GetErrorSendMessage(string beginDate, string endDate)
        {
            // Error-table counterpart of GetSuccessSendMessage, bounded on senderrordate and
            // limited to the current user as sender. There is no try, so errors propagate.
            List<MessageSend> list = new List<MessageSend>();
            String condition = " 1=1 ";
            if (beginDate != "")
            {
                condition += @" and senderrordate>=@beginDate ";
            }
            if (endDate != "")
            {
                condition += @" and senderrordate<=@endDate ";
            }
            String strSql = @"SELECT * FROM MSG_MessageSendError WITH(NOLOCK) where sendby=@sendby and " + condition;
            ArrayList DataParameterList = new ArrayList();
            DataParameterList.Add(SqlCommon.CreateDataParameter("beginDate", beginDate));
            DataParameterList.Add(SqlCommon.CreateDataParameter("endDate", endDate));
            DataParameterList.Add(SqlCommon.CreateDataParameter("sendby", Context.UserName));
            DataSet ds = DbAccess.Query(strSql, DataParameterList);

            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow dr = ds.Tables[0].Rows[i];
                list.Add(CreateMessageSendError(dr));
            }
            return list;
        }

        /// <summary>
        /// Looks up one failed message by ID and returns null when no row matches. Exceptions
        /// propagate.
        /// </summary>
        public MessageSend GetErrorSendMessage(string id)
        {
            String strSql = @"SELECT * FROM MSG_MessageSendError WITH(NOLOCK) where id=@id";
            ArrayList DataParameterList = new ArrayList();
            DataParameterList.Add(SqlCommon.CreateDataParameter("id", id));
            DataSet ds = DbAccess.Query(strSql, DataParameterList);
            if (ds.Tables[0].Rows.Count > 0)
            {
                DataRow dr = ds.Tables[0].Rows[0];
                return CreateMessageSendError(dr);
            }
            return null;
        }

        /// <summary>
        /// Same mapping as CreateMessageSendSuccess but with SendErrorDate, and recipients come
        /// from MSG_MessageSendErrorDetail through MessageSendErrorID. It never returns null.
        /// </summary>
        private MessageSend CreateMessageSendError(DataRow r)
        {
            MessageSend ms = new MessageSend();
            try
            {
                ms.Content = r["Content"].ToString();
                ms.FromAddress = r["FromAddress"].ToString();
                ms.ID = r["id"].ToString();
                ms.MessageType = (MessageType)r["MessageType"];
                ms.PlanSendDate = r["PlanSendDate"].ToString();
                ms.SendErrorDate = r["SendErrorDate"].ToString();
                ms.SendBy = r["sendby"].ToString();
                ms.SystemMessage = r["SystemMessage"].ToString().Equals("true", System.StringComparison.OrdinalIgnoreCase);
                ms.Title = r["Title"].ToString();
                ms.UserName = r["UserID"].ToString();

                string strSql = @"select * from MSG_MessageSendErrorDetail WITH(NOLOCK) where MessageSendErrorID =@id";
                DataSet ds = DbAccess.Query(strSql, CreateIdParameters(ms.ID));
                ms.MessageSendDetail = new List<MessageSendDetail>();
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    MessageSendDetail msd = new MessageSendDetail();
                    msd.ID = ds.Tables[0].Rows[i]["id"].ToString();
                    msd.ReceiveBy = ds.Tables[0].Rows[i]["ReceiveBy"].ToString();
                    ms.MessageSendDetail.Add(msd);
                }
                ms.MessageCode = (MessageCode)(r["MessageCode"]);
            }
            catch { }

            return ms;
        }
        /// <summary>
        /// 清空发送成功消息列表
        /// </summary>
        public bool DeleteSuccessSendMessage(string beginDate, string endDate)
        {
            // Deletes the current user's rows from MSG_MessageSent within the optional
            // RealSendDate bounds. With both dates "" it deletes all of that user's sent headers.
            // Only the header table is touched by this statement. Returns false if Execute throws.
            String condition = " 1=1 ";
            if (beginDate != "")
            {
                condition += @" and realSendDate>=@beginDate ";
            }
            if (endDate != "")
            {
                condition += @" and realSendDate<=@endDate ";
            }
            String strSql = @"delete FROM MSG_MessageSent where sendby=@sendby and " + condition;
            try
            {
                ArrayList DataParameterList = new ArrayList();
                DataParameterList.Add(SqlCommon.CreateDataParameter("beginDate", beginDate));
                DataParameterList.Add(SqlCommon.CreateDataParameter("endDate", endDate));
                DataParameterList.Add(SqlCommon.CreateDataParameter("sendby", Context.UserName));
                DbAccess.Execute(strSql, DataParameterList);
                return true;
            }
            catch { return false; }

        }
        /// <summary>
        /// 清空发送错误消息列表
        /// </summary>
        public bool DeleteErrorSendMessage(string beginDate, string endDate)
        {
            // Same as DeleteSuccessSendMessage, applied to MSG_MessageSendError and bounded on
            // senderrordate.
            String condition = " 1=1 ";
            if (beginDate != "")
            {
                condition += @" and senderrordate>=@beginDate ";
            }
            if (endDate != "")
            {
                condition += @" and senderrordate<=@endDate ";
            }
            String strSql = @"delete FROM MSG_MessageSendError where sendby=@sendby and " + condition;
            try
            {
                ArrayList DataParameterList = new ArrayList();
                DataParameterList.Add(SqlCommon.CreateDataParameter("beginDate", beginDate));
                DataParameterList.Add(SqlCommon.CreateDataParameter("endDate", endDate));
                DataParameterList.Add(SqlCommon.CreateDataParameter("sendby", Context.UserName));
                DbAccess.Execute(strSql, DataParameterList);
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// 重新发送消息列表
        /// </summary>
        public bool ReSendMessage(List<MessageSend> list)
        {
            // Reverses the failure archiving: each failed message is copied back into the pending
            // tables with fresh IDs, and then its error rows are deleted, all in one batch. The
            // loop runs outside the try, so a null list throws and is not turned into false.
            ArrayList queryString = new ArrayList();
            ArrayList queryStringList = new ArrayList();

            // IDs are chained with NextID exactly as in SendComplete, so the pending IDs are
            // produced before anything runs.
            string sendmessageid = sqlCommon.NewID("MSG_MessageSend");
            string sendmessagedetailid = sqlCommon.NewID("MSG_MessageSendDetail");
            foreach (MessageSend ms in list)
            {
                string realSendDate = ms.RealSendDate;
                // Only the listed columns are copied back; SystemMessage and UserID are not part
                // of this insert. The copy has to be queued before the delete of the same error
                // row.
                queryString.Add("insert into MSG_MessageSend (ID,MessageType,SendBy,Content,Attach,Title,FromAddress,PlanSendDate,messagecode)  select '" + sendmessageid + "',MessageType,SendBy,Content,Attach,Title,FromAddress,PlanSendDate,messagecode from MSG_MessageSenderror where id=@id");
                queryStringList.Add(CreateIdParameters(ms.ID));
                // Restores one recipient (top 1) from the error detail rows, linked to the new
                // pending header ID.
                queryString.Add("insert into MSG_MessageSenddetail (ID,messagesendid,receiveby)  select top 1 '" + sendmessagedetailid + "','" + sendmessageid + "',receiveby from MSG_MessageSenderrordetail where messagesenderrorid=@id");
                queryStringList.Add(CreateIdParameters(ms.ID));
                queryString.Add("delete from MSG_MessageSenderror where id=@id");
                queryStringList.Add(CreateIdParameters(ms.ID));
                queryString.Add("delete from MSG_MessageSenderrordetail where messagesenderrorid=@id");
                queryStringList.Add(CreateIdParameters(ms.ID));
                sendmessageid = sqlCommon.NextID(sendmessageid);
                sendmessagedetailid = sqlCommon.NextID(sendmessagedetailid);
            }

            // Runs the whole batch in one Execute call and reports success as true and any
            // exception as false.
            string[] strArray = SqlCommon.GetArray(queryString);
            try
            {
                DbAccess.Execute(strArray, queryStringList);
                return true;
            }
            catch { return false; }
        }
    }
}
