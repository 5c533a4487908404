/*
 * Stores per-user in-app messages and per-user delivery preferences in SQL Server tables, and
 * passes workflow, office-flow and biz-flow events on to the email, Weixin and in-app channels
 * each recipient has chosen. Each notification method finds its recipients and reads their
 * preference row through GetUserMessageSet. It then calls SendMail or SendWeixin, which hand an
 * outbound message to MessageSendManager, or InsertUserMessage, which writes base_message. Every
 * query in the class runs through DatabaseProvider.DbAccess, and several methods filter by
 * Context.UserID or stamp Context.LoginName, so SetContext must be called with the caller's
 * context before other members are used. Most text spliced into SQL strings goes through SqlText;
 * other values are sent as named parameters built by SqlCommon.CreateDataParameter.
 */
using System;
using System.Collections.Generic;
using Pelleren.DataAccess;
using System.Data.SqlClient;
using System.Collections;


namespace Pelleren.SqlServer
{
    /// <summary>
    /// The only state the class holds is the current context and a SqlCommon helper; messages,
    /// preferences and server parameters are read from or written to the database on each call.
    /// </summary>
    public class UserMessageManager : IUserMessageManager
    {
        #region IUserMessageManager 成员

        /// <summary>
        /// Starts as a default-constructed CurrentContext and is replaced by SetContext. Until
        /// then, members that read Context.UserID, LoginName or SysPara see that default instance.
        /// </summary>
        private CurrentContext Context = new CurrentContext();
        /// <summary>
        /// Supplies NewFieldID, which InsertUserMessage uses for new message ids. The helper keeps
        /// its own context, which SetContext updates along with the field above.
        /// </summary>
        private SqlCommon sqlCommon = new SqlCommon();
        public void SetContext(CurrentContext Context)
        {
            this.Context = Context;
            // Forwarding keeps the helper's context in step with this one; otherwise the helper
            // keeps whatever context it had before.
            sqlCommon.SetContext(Context);
        }



        /// <summary>
        /// 保存用户消息设置
        /// </summary>
        public bool SaveUserMessageSet(UserMessageSet messageSet)
        {
            // Sends two statements through the array overload of Execute. The delete removes any
            // row for this user and message code, and the insert writes the new flags, so after
            // both run exactly one row exists for that pair. Each boolean becomes 0 or 1, and the
            // code enum goes in as its integer.
            String[] sqlstr = new String[2];
            sqlstr[0] = "delete from base_usermessageset where userid='" + SqlText(messageSet.UserID) + "' and messagecode=" + ((int)(messageSet.MessageCode)) + " ";
            sqlstr[1] += "insert into base_usermessageset (userid,messagecode,isim,isemail,ismobile,isweixin) values ('" + SqlText(messageSet.UserID) + "'," + ((int)(messageSet.MessageCode)) + "," + (messageSet.IsIM ? 1 : 0) + "," + (messageSet.IsEmail ? 1 : 0) + "," + (messageSet.IsMobile ? 1 : 0) + "," + (messageSet.IsWeixin ? 1 : 0) + ")";

            // Any exception from the database is caught and turned into false, so callers learn
            // only whether the save worked, not why it failed.
            try
            {
                DatabaseProvider.DbAccess.Execute(sqlstr);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// 获取用户消息
        /// </summary>
        public IList<UserMessageInstance> GetMessageInstance(string userID)
        {
            // Results are added newest first; an empty result set gives an empty list, never null.
            IList<UserMessageInstance> iList = new List<UserMessageInstance>();
            // WITH(NOLOCK) lets the read go ahead without waiting on locks held by other sessions,
            // so rows from uncommitted work can appear.
            String sqlStr = "select * from base_message WITH(NOLOCK)  where userid=@userID order by messagedate desc";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("userID", userID));
            System.Data.DataSet ds = DatabaseProvider.DbAccess.Query(sqlStr, parameters);
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                UserMessageInstance userMessageInstance = new UserMessageInstance();
                // Uses the same column mapping as CreateMessageInstance, written out inline.
                userMessageInstance.UserID = ds.Tables[0].Rows[i]["userid"].ToString();
                userMessageInstance.BizEntityID = ds.Tables[0].Rows[i]["BizEntityID"].ToString();
                userMessageInstance.KeyValue = ds.Tables[0].Rows[i]["KeyValue"].ToString();
                userMessageInstance.Description = ds.Tables[0].Rows[i]["Description"].ToString();
                userMessageInstance.ID = ds.Tables[0].Rows[i]["messageid"].ToString();
                userMessageInstance.MessageDate = ds.Tables[0].Rows[i]["MessageDate"].ToString();
                userMessageInstance.MessageCode = (MessageCode)ds.Tables[0].Rows[i]["MessageCode"];
                // A NULL HaveRead counts as unread (false), matching GetUnReadMessage, whose
                // filter also treats NULL as unread.
                userMessageInstance.HaveRead = ds.Tables[0].Rows[i]["HaveRead"] != DBNull.Value && (bool)ds.Tables[0].Rows[i]["HaveRead"];
                
                iList.Add(userMessageInstance);
            }
            return iList;
        }
        /// <summary>
        /// 设置消息为已读
        /// </summary>
        public void SetMessageRead(string id)
        {
            // Marks a single message as read by its messageid; an id that matches nothing simply
            // updates no rows.
            String sqlStr = "update base_message set haveread=1 where messageid=@id";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("id", id));
            DatabaseProvider.DbAccess.Execute(sqlStr, parameters);
        }

        /// <summary>
        /// 取其中的消息
        /// </summary>
        public UserMessageInstance GetMessage(String id)
        {
            IList<UserMessageInstance> iList = new List<UserMessageInstance>();
            String sqlStr = "select * from base_message WITH(NOLOCK)  where messageid=@id ";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("id", id));
            System.Data.DataSet ds = DatabaseProvider.DbAccess.Query(sqlStr, parameters);
            // Takes the first row of the result. If no message has this id, indexing Rows[0]
            // throws instead of returning null.
            System.Data.DataRow r = ds.Tables[0].Rows[0];
            return CreateMessageInstance(r);
        }

        /// <summary>
        /// 读取消息设置
        /// </summary>
        public UserMessageSet GetUserMessageSet(string userID, MessageCode messageCode)
        {
            // The message code is concatenated as its integer, while the user id is sent as a
            // parameter.
            String sqlStr = "select * from base_usermessageset  where userid=@userID and messagecode=" + ((int)(messageCode));
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("userID", userID));
            System.Data.DataSet ds = DatabaseProvider.DbAccess.Query(sqlStr, parameters);
            // With no matching row the method returns null. Every notifier below treats null as
            // "use no channel".
            if (ds.Tables[0].Rows.Count > 0)
            {
                // The isweixin flag is read through SqlCommon.GetBool, while isim, isemail and
                // ismobile are unboxed straight to bool.
                return new UserMessageSet(ds.Tables[0].Rows[0]["userid"].ToString(), (MessageCode)ds.Tables[0].Rows[0]["messagecode"], (bool)ds.Tables[0].Rows[0]["isim"], (bool)ds.Tables[0].Rows[0]["isemail"], (bool)ds.Tables[0].Rows[0]["ismobile"], SqlCommon.GetBool(ds.Tables[0].Rows[0]["isweixin"]));
            }
            else
                return null;
        }
        /// <summary>
        /// 插入用户消息
        /// </summary>
        public bool InsertUserMessage(UserMessageInstance userMessageInstance)
        {
            // The new messageid comes from sqlCommon.NewFieldID for base_message. Description has
            // its quotes doubled inline and the other text fields go through SqlText. haveread
            // starts at 0, so the row shows up in GetUnReadMessage.
            String sqlStr = "insert into base_message(messageid,messagecode,description,messagedate,bizentityid,keyvalue,userid,haveread) values ( '" + sqlCommon.NewFieldID("base_message", "messageid") + "'," + ((int)(userMessageInstance.MessageCode)) + ",'" + userMessageInstance.Description.Replace("'", "''") + "', '" + SqlText(userMessageInstance.MessageDate) + "','" + SqlText(userMessageInstance.BizEntityID) + "','" + SqlText(userMessageInstance.KeyValue) + "','" + SqlText(userMessageInstance.UserID) + "',0)";
            // Only the database insert is guarded. If it fails, false is returned before anything
            // is queued for outbound delivery.
            try
            {
                DatabaseProvider.DbAccess.Execute(sqlStr);
            }
            catch
            {
                return false;
            }
            // When the UseMessage system parameter equals the fixed literal, a copy is also queued
            // through MessageSendManager as a 工作提醒 addressed to the recipient's user Name. This
            // block is not inside the try, so its exceptions reach the caller even though the row
            // is already stored.
            if (this.Context.SysPara["UseMessage"].ToString() == "是")
            {
                MessageSendManager m = new MessageSendManager();
                m.SetContext(Context);
                List<MessageSend> im = new List<MessageSend>();
                MessageSend message = new MessageSend();
                message.MessageType = MessageType.工作提醒;
                message.PlanSendDate = userMessageInstance.MessageDate;
                message.Content = userMessageInstance.Description;
                message.Title = "消息中心通知";
                message.FromAddress = "";
                message.SendBy = Context.LoginName;
                message.UserName = Context.LoginName;
                message.MessageCode = userMessageInstance.MessageCode;
                // For 系统消息 the entity and key are appended with pipe separators. For example,
                // Description "Approve", BizEntityID "B1" and KeyValue "K9" give the content
                // "Approve|B1|K9".
                if (message.MessageCode == MessageCode.系统消息)
                {
                    message.Content += "|" + userMessageInstance.BizEntityID + "|" + userMessageInstance.KeyValue;
                }
                message.MessageSendDetail = new List<MessageSendDetail>();
                MessageSendDetail d = new MessageSendDetail();
                UserManager userManager = new UserManager();
                // If the user id resolves to no user, nothing is queued, but true is still
                // returned because the base_message row exists.
                User user = userManager.Get(userMessageInstance.UserID);
                if (user != null)
                {


                    d.ReceiveBy = user.Name;
                    message.MessageSendDetail.Add(d);
                    im.Add(message);
                    m.InsertMessage(im);
                }
            }
            // true reports only that the base_message insert succeeded.
            return true;
        }

        /// <summary>
        /// 删除消息
        /// </summary>
        public bool DeleteUserMessage(string beginDate, string endDate)
        {
            // Deletes only the current context user's messages whose messagedate falls in the
            // inclusive range from beginDate to endDate. Both bounds arrive as strings and are
            // compared against the column by the database.
            String sqlStr = "delete from base_message  where userid='" + SqlText(Context.UserID) + "' and messagedate>=@beginDate and messagedate<=@endDate";
            try
            {
                ArrayList parameters = new ArrayList();
                parameters.Add(SqlCommon.CreateDataParameter("beginDate", beginDate));
                parameters.Add(SqlCommon.CreateDataParameter("endDate", endDate));
                DatabaseProvider.DbAccess.Execute(sqlStr, parameters);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 得到消息对象
        /// </summary>
        public IList<UserMessageInstance> GetUserMessage(string beginDate, string endDate)
        {
            IList<UserMessageInstance> iList = new List<UserMessageInstance>();
            // Uses the same inclusive date filter as DeleteUserMessage, scoped to Context.UserID
            // and ordered newest first; each row is mapped by CreateMessageInstance.
            String sqlStr = "select * from base_message WITH(NOLOCK)  where userid='" + SqlText(Context.UserID) + "' and messagedate>=@beginDate and messagedate<=@endDate order by messagedate desc";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("beginDate", beginDate));
            parameters.Add(SqlCommon.CreateDataParameter("endDate", endDate));
            System.Data.DataSet ds = DatabaseProvider.DbAccess.Query(sqlStr, parameters);
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                System.Data.DataRow r = ds.Tables[0].Rows[i];
                UserMessageInstance userMessageInstance = CreateMessageInstance(r);
                iList.Add(userMessageInstance);
            }
            return iList;
        }
        
        /// <summary>
        /// 得到消息对象
        /// </summary>
        /// <param name="bizEntityID">数据实体标识符</param>
        /// <param name="condition">筛选条件</param>
        /// <param name="orderby">排序条件</param>
        /// <param name="pageSize">页面大小</param>
        /// <param name="currentPage">当前页面</param>
        /// <param name="totalRecord">输出的总记录数</param>
        /// <param name="realRecord">输出当前页记录数</param>
        /// <returns></returns>
        public System.Data.DataSet GetUserMessage(string bizEntityID, string condition, string orderby, int pageSize, int currentPage, out int totalRecord, out int realRecord)
        {
            // The out values start at 0. totalRecord is filled from the count query; on any
            // exception the method returns null and totalRecord stays 0.
            totalRecord = 0;
            realRecord = 0;
            String sqlStr2;
            // The base query renames MessageID as [~ID~] and shows HaveRead=1 as a tick mark,
            // limited to the current context user.
            String sqlStr = "select MessageID as [~ID~],Description as 消息内容,messagedate as 消息日期,(case HaveRead when 1 then '√' else '' end) as 已读 from base_message WITH(NOLOCK) where userid='" + SqlText(Context.UserID) + "' ";
            if (!String.IsNullOrEmpty(condition))
                sqlStr += " and " + condition;
            if (!String.IsNullOrEmpty(orderby))
            {
                // The whole query is placed inside an N'...' literal passed to the p_show stored
                // procedure, so its single quotes are doubled: userid='u1' becomes userid=''u1''.
                // Page size and current page go in as numbers, and orderby as the @FdOrder text.
                sqlStr2 = "EXEC dbo.p_show @QueryStr = N' "+ sqlStr.Replace("'", "''") + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = '" + SqlText(orderby) + "'";
            }
            else
            {
                // With no ordering given, the procedure receives an empty @FdOrder.
                sqlStr2 = "EXEC dbo.p_show @QueryStr = N' " + sqlStr.Replace("'", "''") + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = ''";
            }
            try
            {
                // The total comes from wrapping the unpaged query as a derived table, so it counts
                // every row that passes condition, not just one page. It runs before the page
                // query.
                System.Data.DataSet countDs = DatabaseProvider.DbAccess.Query("select count(*) from ( " + sqlStr + " ) as CurrentCount");
                totalRecord = int.Parse(countDs.Tables[0].Rows[0][0].ToString());
                System.Data.DataSet ds = DatabaseProvider.DbAccess.Query(sqlStr2);
                // If the first returned column's caption starts with "ID_", that column is removed
                // before the DataSet is returned.
                if(ds.Tables[0].Columns[0].Caption.Substring(0,3) == "ID_")
                    ds.Tables[0].Columns.RemoveAt(0);
                return ds;
            }
            catch
            {
                // A failure in counting, paging or column handling returns null instead of a
                // DataSet.
                return null;
            }
        }

        /// <summary>
        /// 取用户消息列表
        /// </summary>
        public IList<UserMessageInstance> GetUserMessage(int count)
        {
            IList<UserMessageInstance> iList = new List<UserMessageInstance>();
            // count is spliced into TOP as a number, so the call returns at most count of the
            // current user's newest messages.
            String sqlStr = "select top "+count+" * from base_message WITH(NOLOCK) where userid='" + SqlText(Context.UserID) + "'  order by messagedate desc";
            System.Data.DataSet ds = DatabaseProvider.DbAccess.Query(sqlStr);
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                System.Data.DataRow r = ds.Tables[0].Rows[i];
                UserMessageInstance userMessageInstance = CreateMessageInstance(r);
                iList.Add(userMessageInstance);
            }
            return iList;
        }

        /// <summary>
        /// Maps one base_message row to a UserMessageInstance. Text columns go through ToString, so
        /// NULL values become empty strings, a NULL HaveRead maps to false, and MessageCode is
        /// unboxed directly into the enum.
        /// </summary>
        static private UserMessageInstance CreateMessageInstance(System.Data.DataRow r)
        {
            UserMessageInstance userMessageInstance = new UserMessageInstance();
            userMessageInstance.UserID = r["userid"].ToString();
            userMessageInstance.BizEntityID = r["BizEntityID"].ToString();
            userMessageInstance.KeyValue = r["KeyValue"].ToString();
            userMessageInstance.Description = r["Description"].ToString();
            userMessageInstance.ID = r["messageid"].ToString();
            userMessageInstance.MessageDate = r["MessageDate"].ToString();
            userMessageInstance.MessageCode = (MessageCode)r["MessageCode"];
            userMessageInstance.HaveRead = r["HaveRead"] != DBNull.Value && (bool)r["HaveRead"];
            return userMessageInstance;
        }

        /// <summary>
        /// Turns null into an empty string and doubles each single quote so the value can sit
        /// inside a quoted SQL literal; for example, O'Neil becomes O''Neil.
        /// </summary>
        static private string SqlText(object value)
        {
            return value == null ? "" : value.ToString().Replace("'", "''");
        }

        public IList<UserMessageInstance> GetUnReadMessage(string userID)
        {
            IList<UserMessageInstance> iList = new List<UserMessageInstance>();
            // A message counts as unread when HaveRead is 0 or NULL, the same rule the mapping
            // uses when it sets HaveRead to false.
            String sqlStr = "select * from base_message WITH(NOLOCK)  where userid=@userID and (HaveRead=0 or haveread is null) order by messagedate desc";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("userID", userID));
            System.Data.DataSet ds = DatabaseProvider.DbAccess.Query(sqlStr, parameters);
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                System.Data.DataRow r = ds.Tables[0].Rows[i];
                UserMessageInstance userMessageInstance = CreateMessageInstance(r);

                iList.Add(userMessageInstance);
            }
            return iList;
        }
        public bool ClearUserMessage(string userID)
        {
            // Removes every message of the given user, whatever its date or read state; any
            // exception is reported as false.
            String sqlStr = "delete from base_message where userid=@userID";
            try
            {
                ArrayList parameters = new ArrayList();
                parameters.Add(SqlCommon.CreateDataParameter("userID", userID));
                DatabaseProvider.DbAccess.Execute(sqlStr, parameters);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 通知流程发起人审批结果
        /// </summary>
        public void ProcessedTaskMessage(ProcessingWorkflow pw,string result, WorkflowActionState workflowActionState)
        {
            WorkflowInstanceManager wim = new WorkflowInstanceManager();
            // The workflow instance manager gets this context before it is asked for the
            // initiator.
            wim.SetContext(this.Context);
            String userID = wim.GetWorkflowInitiator(pw);
            // An empty initiator id ends the call with nothing sent.
            if (userID == "") return;

            // The initiator's 流程消息 preference row decides the channels; with no row, every branch
            // below is skipped.
            UserMessageSet ums = GetUserMessageSet(userID, MessageCode.流程消息);
            if (ums != null &&ums.IsEmail)
            {
                // The email, Weixin and in-app texts are built the same way: the message
                // description, the approval result and the approver's login name, separated by
                // CRLF.
                SendMail(userID, pw.MessageDesc + " \r\n审批结果："+result+" \r\n审批人："+Context.LoginName);
            }
            if (ums != null && ums.IsWeixin)
            {
                SendWeixin(userID, pw.MessageDesc + " \r\n审批结果：" + result + " \r\n审批人：" + Context.LoginName);
            }
            if (ums != null && ums.IsIM)
            {
                // The in-app copy keeps BizEntityID and RowID (as KeyValue), so the stored message
                // points back to the business record.
                UserMessageInstance uii = new UserMessageInstance();
                uii.UserID = userID;
                uii.MessageDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                uii.MessageCode = MessageCode.流程消息;
                uii.BizEntityID = pw.BizEntityID;
                uii.KeyValue = pw.RowID;
                uii.Description = pw.MessageDesc + " \r\n审批结果：" + result + " \r\n审批人：" + Context.LoginName;
                InsertUserMessage(uii);
            }

            if (ums != null && ums.IsMobile)
            {
            }
        }

        /// <summary>
        /// 项目上向普通用户发待办消息
        /// </summary>
        public void ProcessingTaskMessage(ProcessingWorkflow pw)
        {
            BizInstance BizInstanceManager = new BizInstance();
            // The business-instance helper is used only when OrgSecurity is set, to find the
            // record's data entity and its table.
            BizInstanceManager.SetContext(Context);

            WorkflowActionManager wm = new WorkflowActionManager();
            // An action id that loads nothing ends the call without notifying anyone.
            WorkflowAction workflowAction = wm.Get(pw.WorkflowActionID);
            if (workflowAction == null) return;
            // The role list starts with an empty quoted item, so the IN list is never empty: roles
            // R1 and R2 give '','R1','R2'.
            String s = "''";
            for (int i = 0; i < workflowAction.RoleID.Count; i++)
            {
                s = s + ",'" + SqlText(workflowAction.RoleID[i]) + "'";
            }

            //找出相关角色的所有用户
            String sqlStr = "select distinct userid from base_userrole where roleid in (" + s + ")";
            // A non-empty OperatorID replaces the role lookup with that single user, who is found
            // only if they have at least one row in base_userrole.
            if (pw.OperatorID != "")
                sqlStr = "select distinct userid from base_userrole where userid='" + SqlText(pw.OperatorID) + "'";
            System.Data.DataSet selUseridsDs = DatabaseProvider.DbAccess.Query(sqlStr);
            for (int i = 0; i < selUseridsDs.Tables[0].Rows.Count; i++)
            {
                string toUserID = selUseridsDs.Tables[0].Rows[i][0].ToString();
                // With OrgSecurity on, a recipient is kept only if the record pw.RowID is returned
                // under the filter clause GetManagedUserName builds for that user. An empty clause
                // means a plain lookup by id, and a recipient whose query returns no row is
                // skipped.
                if (pw.OrgSecurity == true)
                {
                    string dataEntityID = BizInstanceManager.GetPrimaryDataEntityID(pw.BizEntityID);
                    string managedUserName = SqlCommon.GetManagedUserName("createby", toUserID, dataEntityID, Context);
                    if (managedUserName == "")
                        sqlStr = "select id from " + BizInstanceManager.GetDataEntityCode(dataEntityID) + " where id='" + SqlText(pw.RowID) + "' ";
                    else
                        sqlStr = "select id from " + BizInstanceManager.GetDataEntityCode(dataEntityID) + " where id='" + SqlText(pw.RowID) + "' and " + managedUserName;

                    System.Data.DataSet s1 = DatabaseProvider.DbAccess.Query(sqlStr);
                    if (s1.Tables[0].Rows.Count == 0) continue;
                }

                // Each recipient's own 待办消息 preferences pick the channels; a recipient with no
                // preference row gets nothing.
                UserMessageSet ums = GetUserMessageSet(toUserID, MessageCode.待办消息);
                if (ums != null && ums.IsEmail)
                {
                    UserMessageInstance uii = new UserMessageInstance();
                    uii.UserID = toUserID;
                    uii.MessageDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    uii.MessageCode = MessageCode.待办消息;
                    uii.BizEntityID = pw.BizEntityID;
                    uii.KeyValue = pw.RowID;
                    // For a 会签 action the description gets a prefix. The email text then adds "待处理
                    // " in front of the whole description.
                    if (workflowAction.ActionClassID == WorkflowActionClass.会签)
                        uii.Description = "会签任务：" + pw.MessageDesc;
                    else
                        uii.Description = pw.MessageDesc;
                    SendMail(toUserID, "待处理 " + uii.Description);
                }
                if (ums != null && ums.IsWeixin)
                {
                    UserMessageInstance uii = new UserMessageInstance();
                    uii.UserID = toUserID;
                    uii.MessageDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    uii.MessageCode = MessageCode.待办消息;
                    uii.BizEntityID = pw.BizEntityID;
                    uii.KeyValue = pw.RowID;
                    if (workflowAction.ActionClassID == WorkflowActionClass.会签)
                        uii.Description = "会签任务：" + pw.MessageDesc;
                    else
                        uii.Description = pw.MessageDesc;
                    SendWeixin(toUserID, "待处理 " + uii.Description);
                }
                // Of the three channels, only this branch writes a base_message row; email and
                // Weixin only queue outbound messages.
                if (ums != null && ums.IsIM)
                {
                    UserMessageInstance uii = new UserMessageInstance();
                    uii.UserID = toUserID;
                    uii.MessageDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    uii.MessageCode = MessageCode.待办消息;
                    uii.BizEntityID = pw.BizEntityID;
                    uii.KeyValue = pw.RowID;
                    if (workflowAction.ActionClassID == WorkflowActionClass.会签)
                        uii.Description = "会签任务：" + pw.MessageDesc;
                    else
                        uii.Description = pw.MessageDesc;
                    InsertUserMessage(uii);
                }
            }
        }

        public void ProcessingTaskMessage(ProcessingOfficeflow pw)
        {
            // A null flow item returns at once.
            if (pw == null) return;


            // The operator's 待办消息 preferences pick the channels. Email and Weixin build their
            // texts from the flow title, while the in-app row is stored under 协同待办 with the
            // office-flow detail id as its key.
            UserMessageSet ums = GetUserMessageSet(pw.OperatorID, MessageCode.待办消息);

            if (ums != null && ums.IsEmail)
            {
                UserMessageInstance uii = new UserMessageInstance();
                uii.UserID = pw.OperatorID;
                uii.MessageDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                uii.MessageCode = MessageCode.协同消息;
                uii.Description = pw.Title;
                SendMail(pw.OperatorID, "待处理协同：" + uii.Description);
            }
            if (ums != null && ums.IsWeixin)
            {
                UserMessageInstance uii = new UserMessageInstance();
                uii.UserID = pw.OperatorID;
                uii.MessageDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                uii.MessageCode = MessageCode.协同消息;
                uii.Description = pw.Title;
                SendWeixin(pw.OperatorID, "待处理协同：" + uii.Description);
            }
            if (ums != null && ums.IsIM)
            {
                UserMessageInstance uii = new UserMessageInstance();
                uii.UserID = pw.OperatorID;
                uii.MessageDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                uii.MessageCode = MessageCode.协同待办;
                uii.KeyValue = pw.OfficeflowInstanceDetailID;
                uii.Description = "待处理协同：" + pw.Title;
                // The stored description carries the same "待处理协同：" prefix that the email and
                // Weixin texts get.
                InsertUserMessage(uii);
            }
        }

        public void ProcessedTaskMessage(OfficeflowInstanceDetail detail,string result)
        {
            // The channels come from the 待办消息 preferences of detail.OperatorID, while the notices
            // go to the office-flow's creator, found by name.
            UserMessageSet ums = GetUserMessageSet(detail.OperatorID, MessageCode.待办消息);

            OfficeflowInstanceManager ofim = new OfficeflowInstanceManager();
            Officeflow officeflow = ofim.GetOfficeflowInstance(detail.OfficeflowID);

            UserManager um = new UserManager();
            if (ums != null && ums.IsEmail)
            {
                UserMessageInstance uii = new UserMessageInstance();
                uii.UserID = um.GetByName(officeflow.CreateBy).ID;
                uii.MessageDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                uii.MessageCode = MessageCode.协同消息;
                uii.Description = officeflow.Title;
                SendMail(uii.UserID, "协同被处理 " + uii.Description +" 处理人："+Context.LoginName);
            }

            if (ums != null && ums.IsIM)
            {
                // The in-app branch returns quietly when no user has the creator's name.
                User user = um.GetByName(officeflow.CreateBy);
                if (user != null)
                {

                    UserMessageInstance uii = new UserMessageInstance();
                    uii.UserID = user.ID;
                    uii.MessageDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    uii.MessageCode = MessageCode.协同消息;
                    uii.KeyValue = detail.ID;
                    uii.Description = "协同被处理 " + officeflow.Title + " 处理人：" + Context.LoginName;
                    InsertUserMessage(uii);
                }
            }
        }

        /// <summary>
        /// 发送邮件
        /// </summary>
        public void SendMail(string userID, string result)
        {
            // Hands one email to MessageSendManager.InsertMessage, sent from the current login
            // name.
            MessageSendManager m = new MessageSendManager();
            m.SetContext(Context);
            List<MessageSend> im = new List<MessageSend>();
            MessageSend message = new MessageSend();
            message.MessageType = MessageType.邮件;
            message.PlanSendDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Content keeps the original line breaks because it is set before result is flattened.
            message.Content = result;
            // The title is the text with CR and LF turned into spaces and trimmed, cut to 100
            // characters plus "..." when longer: a 130-character text gives a 103-character title.
            result = result.Replace('\n', ' ').Replace('\r', ' ').Trim();
            if (result.Length > 100)
                message.Title = result.Substring(0, 100) + "...";
            else
                message.Title = result;
            message.FromAddress = "";
            message.SendBy = Context.LoginName;
            message.UserName = Context.LoginName;
            message.SystemMessage = false;
            message.MessageSendDetail = new List<MessageSendDetail>();
            MessageSendDetail d = new MessageSendDetail();
            UserManager userManager = new UserManager();
            // The recipient address is the user's Email; an unknown user id returns without
            // queueing anything.
            User user = userManager.Get(userID);
            if (user == null) return;


            d.ReceiveBy = user.Email;
            message.MessageSendDetail.Add(d);
            im.Add(message);
            m.InsertMessage(im);
        }

        public void SendWeixin(string userID, string result)
        {
            MessageSendManager m = new MessageSendManager();
            m.SetContext(Context);
            List<MessageSend> im = new List<MessageSend>();
            MessageSend message = new MessageSend();
            message.MessageType = MessageType.微信;
            message.PlanSendDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            message.Content = result;
            result = result.Replace('\n', ' ').Replace('\r', ' ').Trim();
            // Weixin titles are cut at 50 characters instead, so an 80-character text gives a
            // 53-character title.
            if (result.Length > 50)
                message.Title = result.Substring(0, 50) + "...";
            else
                message.Title = result;
            message.FromAddress = "";
            message.SendBy = Context.LoginName;
            message.UserName = Context.LoginName;
            message.SystemMessage = false;
            message.MessageSendDetail = new List<MessageSendDetail>();
            MessageSendDetail d = new MessageSendDetail();
            UserManager userManager = new UserManager();
            User user = userManager.Get(userID);
            // Users with no WeixinUserID are skipped, because that id is the only recipient
            // address used.
            if (user == null || string.IsNullOrEmpty(user.WeixinUserID)) return;


            d.ReceiveBy = user.WeixinUserID;
            message.MessageSendDetail.Add(d);
            im.Add(message);
            m.InsertMessage(im);
        }
        /// <summary>
        /// Inserts a 系统消息 through a separate manager bound to the given context, so that context's
        /// login name and UseMessage parameter apply. Inside this method the parameter hides the
        /// Context field.
        /// </summary>
        public void SendMessage(String userid, String desc,string bizEntityID,string keyValue, CurrentContext Context)
        {
            UserMessageManager userMessageManager = new UserMessageManager();
            userMessageManager.SetContext(Context);

            UserMessageInstance u = new UserMessageInstance();
            u.BizEntityID = bizEntityID;
            u.MessageCode = MessageCode.系统消息;
            u.MessageDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            u.Description = desc;
            u.UserID = userid;
            u.KeyValue = keyValue;



            userMessageManager.InsertUserMessage(u);
        }
        /// <summary>
        /// Queues an SMS under a fixed sender name to the user's Mobile, through the single-message
        /// overload of InsertMessage.
        /// </summary>
        public void SendSMS(String message, string title, String userid)
        {

            MessageSendManager m = new MessageSendManager();
            MessageSend messageEntry = new MessageSend();
            messageEntry.MessageType = MessageType.短信;
            messageEntry.PlanSendDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            messageEntry.Content = message;
            messageEntry.Title = title;
            messageEntry.FromAddress = "";
            messageEntry.SendBy = "系统管理员";
            messageEntry.UserName = "系统管理员";
            messageEntry.SystemMessage = false;
            messageEntry.MessageSendDetail = new List<MessageSendDetail>();
            MessageSendDetail d = new MessageSendDetail();
            UserManager userManager = new UserManager();
            User user = userManager.Get(userid);
            // An unknown user returns before anything is queued, and so does a user whose Mobile
            // is empty.
            if (user == null) return;

            d.ReceiveBy = user.Mobile;
            if (user.Mobile == "") return;

            messageEntry.MessageSendDetail.Add(d);

            m.InsertMessage(messageEntry);
        }

        public bool SaveMessageServicePara(MessageServerPara para)
        {
            // Every row is deleted and one is inserted, so after a successful save the table holds
            // a single parameter row, which GetMessageServicePara reads as its first row.
            String[] sqlstr = new String[2];
            sqlstr[0] = "delete from Base_MessageServerPara ";

            // MessageRetryTimes goes in unquoted as a number; all other values are quoted text
            // passed through SqlText.
            sqlstr[1] = "insert into Base_MessageServerPara (ServiceName ,ServicePort,MailAddress ,MailPassword ,IMServer ,IMPort,SMSUserName,SMSPassword,MessageRetryTimes,smsnumber,smsreceiveaddress,SMSUserName2,SMSPassword2,smsnumber2,smsreceiveaddress2,SMSSign ) values ('" + SqlText(para.ServiceName) + "','" + SqlText(para.ServicePort) + "','" + SqlText(para.MailAddress) + "','" + SqlText(para.MailPassword) + "','" + SqlText(para.ImServer) + "','" + SqlText(para.ImPort) + "','" + SqlText(para.SmsUserName) + "','" + SqlText(para.SmsPassword) + "'," + para.MessageRetryTimes + ",'" + SqlText(para.SmsNumber) + "','" + SqlText(para.SmsReceiveAddress) + "','" + SqlText(para.SmsUserName2) + "','" + SqlText(para.SmsPassword2) + "','" + SqlText(para.SmsNumber2) + "','" + SqlText(para.SmsReceiveAddress2) + "','"+ SqlText(para.SMSSign)+"')";
            try
            {
                DatabaseProvider.DbAccess.Execute(sqlstr);

                return true;
            }
            catch
            {
                return false;
            }
        }
        public MessageServerPara GetMessageServicePara()
        {
            // With no stored row, a default-constructed MessageServerPara is returned.
            MessageServerPara para = new MessageServerPara();
            String sqlStr = "select * from Base_MessageServerPara WITH(NOLOCK) ";

            System.Data.DataSet ds = DatabaseProvider.DbAccess.Query(sqlStr);
            if (ds.Tables[0].Rows.Count > 0)
            {
                // Any error while reading columns is caught. Fields set before the error keep
                // their values, and the rest stay at their defaults.
                try
                {
                    para.ImPort = ds.Tables[0].Rows[0]["ImPort"].ToString();
                    para.ImServer = ds.Tables[0].Rows[0]["ImServer"].ToString();
                    para.MailAddress = ds.Tables[0].Rows[0]["MailAddress"].ToString();
                    para.MailPassword = ds.Tables[0].Rows[0]["MailPassword"].ToString();
                    para.ServiceName = ds.Tables[0].Rows[0]["ServiceName"].ToString();
                    para.ServicePort = ds.Tables[0].Rows[0]["ServicePort"].ToString();
                    para.SmsUserName = ds.Tables[0].Rows[0]["SMSUserName"].ToString();
                    para.SmsPassword = ds.Tables[0].Rows[0]["SMSPassword"].ToString();
                    para.SmsNumber = ds.Tables[0].Rows[0]["SmsNumber"].ToString();
                    para.SmsReceiveAddress = ds.Tables[0].Rows[0]["SmsReceiveAddress"].ToString();
                    para.SmsUserName2 = ds.Tables[0].Rows[0]["SMSUserName2"].ToString();
                    para.SmsPassword2 = ds.Tables[0].Rows[0]["SMSPassword2"].ToString();
                    para.SmsNumber2 = ds.Tables[0].Rows[0]["SmsNumber2"].ToString();
                    para.SmsReceiveAddress2 = ds.Tables[0].Rows[0]["SmsReceiveAddress2"].ToString();
                    // SMSSign is read only if the table has that column, so tables without it
                    // still load.
                    if (ds.Tables[0].Columns.Contains("SMSSign"))
                        para.SMSSign = ds.Tables[0].Rows[0]["SMSSign"].ToString();
                    int retry = 3;
                    int.TryParse(ds.Tables[0].Rows[0]["MessageRetryTimes"].ToString(), out retry);
                    para.MessageRetryTimes = retry;
                }
                catch
                {
                }
            }

            return para;
        }


        /// <summary>
        /// 项目上向普通用户发待办消息
        /// </summary>
        public void ProcessingTaskMessage(ProcessingBizflow pw)
        {
            // A null flow item returns at once.
            if (pw == null) return;

            BizInstance BizInstanceManager = new BizInstance();
            BizInstanceManager.SetContext(Context);

            BizflowActionManager actionManager = new BizflowActionManager();
            // The action is loaded with GetSimple, and its RoleID list builds the role filter.
            BizflowAction bizflowAction = actionManager.GetSimple(pw.BizflowActionID);
            String s = "";
            for (int i = 0; i < bizflowAction.RoleID.Count; i++)
            {
                // Here the list starts empty and items are joined with commas: R1 and R2 give
                // 'R1','R2'.
                if (s == "") s = "'" + SqlText(bizflowAction.RoleID[i]) + "'"; else s = s + ",'" + SqlText(bizflowAction.RoleID[i]) + "'";
            }

            //找出相关角色的所有用户
            String sqlStr = "select  distinct  userid from base_userrole where roleid in (" + s + ")";
            // As in the workflow version, a non-empty OperatorID replaces the role lookup with
            // that one user.
            if (pw.OperatorID != "")
                sqlStr = "select distinct  userid from base_userrole where userid='" + SqlText(pw.OperatorID) + "'";
            System.Data.DataSet selUseridsDs = DatabaseProvider.DbAccess.Query(sqlStr);
            for (int i = 0; i < selUseridsDs.Tables[0].Rows.Count; i++)
            {
                string toUserID = selUseridsDs.Tables[0].Rows[i][0].ToString();
                // Uses the same per-recipient visibility check as the workflow version: a
                // recipient is skipped when the record is not found under their managed-user
                // filter.
                if (pw.OrgSecurity == true)
                {
                    string dataEntityID = BizInstanceManager.GetPrimaryDataEntityID(pw.BizEntityID);
                    string managedUserName = SqlCommon.GetManagedUserName("createby", toUserID, dataEntityID, Context);
                    if (managedUserName == "")
                        sqlStr = "select id from " + BizInstanceManager.GetDataEntityCode(dataEntityID) + " where id='" + SqlText(pw.RowID) + "' ";
                    else
                        sqlStr = "select id from " + BizInstanceManager.GetDataEntityCode(dataEntityID) + " where id='" + SqlText(pw.RowID) + "' and " + managedUserName;

                    System.Data.DataSet s1 = DatabaseProvider.DbAccess.Query(sqlStr);
                    if (s1.Tables[0].Rows.Count == 0) continue;
                }

                // The channels come from the 待办消息 preference row, but every message built here
                // carries the 工作任务 code.
                UserMessageSet ums = GetUserMessageSet(toUserID, MessageCode.待办消息);
                if (ums != null && ums.IsEmail)
                {
                    UserMessageInstance uii = new UserMessageInstance();
                    uii.UserID = toUserID;
                    uii.MessageDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    uii.MessageCode = MessageCode.工作任务;
                    uii.BizEntityID = pw.BizEntityID;
                    uii.KeyValue = pw.RowID;
                    // The email text is "待处理 " plus the description, and the description gets a 会签
                    // prefix for countersign actions.
                    if (bizflowAction.ActionClassID == BizflowActionClass.会签)
                        uii.Description = "会签任务：" + pw.MessageDesc;
                    else
                        uii.Description = pw.MessageDesc;
                    SendMail(toUserID, "待处理 " + uii.Description);
                }
                if (ums != null && ums.IsIM)
                {
                    UserMessageInstance uii = new UserMessageInstance();
                    uii.UserID = toUserID;
                    uii.MessageDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    uii.MessageCode = MessageCode.工作任务;
                    uii.BizEntityID = pw.BizEntityID;
                    uii.KeyValue = pw.RowID;
                    // The in-app text adds "待处理" wording to the description and, for 会签 actions,
                    // the countersign label.
                    if (bizflowAction.ActionClassID == BizflowActionClass.会签)
                        uii.Description = "会签任务待处理：" + pw.MessageDesc;
                    else
                        uii.Description = "任务待处理：" + pw.MessageDesc;
                    InsertUserMessage(uii);
                }

                if (ums != null && ums.IsWeixin)
                {
                    UserMessageInstance uii = new UserMessageInstance();
                    uii.UserID = toUserID;
                    uii.MessageDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    uii.MessageCode = MessageCode.工作任务;
                    uii.BizEntityID = pw.BizEntityID;
                    uii.KeyValue = pw.RowID;
                    if (bizflowAction.ActionClassID == BizflowActionClass.会签)
                        uii.Description = "会签任务待处理：" + pw.MessageDesc;
                    else
                        uii.Description = "任务待处理：" + pw.MessageDesc;
                    SendWeixin(toUserID, "任务待处理：" + pw.MessageDesc);
                }

            }
        }

        /// <summary>
        /// 通知流程发起人处理结果
        /// </summary>
        public void ProcessedTaskMessage(ProcessingBizflow pw, string result)
        {
            BizflowInstanceManager bim = new BizflowInstanceManager();
            // The initiator is found through BizflowInstanceManager; an empty id ends the call
            // with nothing sent.
            String userID = bim.GetBizflowInitiator(pw);
            if (userID == "") return;

            // The initiator's 流程消息 preferences pick the channels.
            UserMessageSet ums = GetUserMessageSet(userID, MessageCode.流程消息);
            if (ums != null && ums.IsEmail)
            {
                SendMail(userID, "流程消息：" + pw.MessageDesc + "\r\n任务摘要：" + result + " \r\n处理人：" + Context.LoginName);
            }
            if (ums != null && ums.IsIM)
            {
                UserMessageInstance uii = new UserMessageInstance();
                uii.UserID = userID;
                uii.MessageDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // In-app notices of a biz-flow result are stored under the 任务反馈 code. The text
                // joins the description, the task summary in result and the handler's login name
                // with CRLF.
                uii.MessageCode = MessageCode.任务反馈;
                uii.BizEntityID = pw.BizEntityID;
                uii.KeyValue = pw.RowID;
                uii.Description = "流程消息：" + pw.MessageDesc + " \r\n任务摘要：" + result + " \r\n处理人：" + Context.LoginName;
                InsertUserMessage(uii);
            }
            if (ums != null && ums.IsMobile)
            {
            }
            if (ums != null && ums.IsWeixin)
            {
                UserMessageInstance uii = new UserMessageInstance();
                uii.UserID = userID;
                uii.MessageDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                uii.MessageCode = MessageCode.任务反馈;
                uii.BizEntityID = pw.BizEntityID;
                uii.KeyValue = pw.RowID;
                uii.Description = "流程消息：" + pw.MessageDesc + " \r\n任务摘要：" + result + " \r\n处理人：" + Context.LoginName;
                SendWeixin(userID, "流程消息：" + pw.MessageDesc + " \r\n任务摘要：" + result + " \r\n处理人：" + Context.LoginName);
            }
        }


        #endregion
    }
}
