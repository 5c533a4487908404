/*
 * Stores office workflows in SQL Server: a header row in WF_Officeflow, its steps in
 * WF_OfficeflowAction, the users of each step in WF_OfficeflowActionUser and business links in
 * WF_OfficeflowBizInfo. Insert and Update collect their statements in a list and run them together
 * through DbAccess.Execute, along with one binary parameter for the content file. Delete clears
 * the flow and its related tables by id. AddSign first writes new step rows, then inserts matching
 * node elements into the Xoml markup and stores the result through SaveXoml. SetContext passes one
 * context to both this manager and its SqlCommon, and errors raised during execution are caught
 * and returned as an empty string or false.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;


namespace Pelleren.SqlServer
{
    /// <summary>
    /// 办公流程管理类
    /// </summary>
    public class OfficeflowManager : IOfficeflowManager
    {
        /// <summary>
        /// Replaced by SetContext. Until then, the manager and SqlCommon each keep their own
        /// default instance.
        /// </summary>
        private CurrentContext Context = new CurrentContext();
        private SqlCommon SqlCommon = new SqlCommon();
        #region IOfficeflowManager 成员

        /// <summary>
        /// 设置上下文
        /// </summary>
        /// <param name="Context"></param>
        public void SetContext(CurrentContext Context)
        {
            // Both assignments are needed so the manager and its SqlCommon helper share the
            // caller's context instead of their separate defaults.
            this.Context = Context;
            SqlCommon.SetContext(Context);
        }

        /// <summary>
        /// 创建办公流程并且返回办公流程ID
        /// </summary>
        /// <param name="officeflow">办公流程实体</param>
        /// <returns>返回新建的办公流程ID</returns>
        public string Insert(Officeflow officeflow)
        {
            List<string> users = officeflow.Users;
            UserManager usermanager = new UserManager();
            // The new flow id comes from SqlCommon for the WF_Officeflow table. It is embedded in
            // every statement below, so all rows of the batch point at the same header.
            string id = SqlCommon.NewID("WF_Officeflow");
            ArrayList sqlList = new ArrayList();
            // Content is doubled for quotes here and then concatenated raw, so it must not also go
            // through EscapeLiteral or the quotes would be doubled twice.
            string content = officeflow.Content.Replace("'", "''");
            // The header starts with OfficeFlowState 0. The enum is stored as its integer value,
            // and the content file is bound through the @contentFile parameter rather than placed
            // in the text.
            sqlList.Add("INSERT INTO WF_Officeflow (ID,xoml,title,grade,contentfile,createon,createby,OfficeFlowState,content,officeflowtype)"
                + " VALUES ('" + id + "','" + EscapeLiteral(officeflow.Xoml) + "','" + EscapeLiteral(officeflow.Title) + "','" + EscapeLiteral(officeflow.Grade) + "',@contentFile,'" + EscapeLiteral(officeflow.CreateOn) + "','" + EscapeLiteral(officeflow.CreateBy) + "',0,'"
                + content + "'," + (int)officeflow.OfficeflowType + ")");

            // Steps are written only when users were given, one step per user in list order. Each
            // step is named after its user and has actionclassid 0.
            if (users != null && users.Count > 0)
            {
                // Only the first step id comes from NewID. Each later one is derived from the
                // previous id by NextID, and all of them are computed before any row exists,
                // because the statements only run at the end.
                string actionID = SqlCommon.NewID("WF_OfficeflowAction");
                for (int i = 0; i < users.Count; i++)
                {
                    // Boolean options are written as 1 or 0, and the two time limits as plain
                    // numbers.
                    sqlList.Add("insert into WF_OfficeflowAction (id,actionname,actionclassid,officeflowid,actiontimelimit,alerttimelimit,TimeLimitSendMail,TimeLimitSendSMS,TimeLimitSendIM,TimeLimitSendWeixin,allowabort) values ('"
                    + actionID + "','" + EscapeLiteral(usermanager.Get(users[i]).Name) + "',0,'" + id + "'," + officeflow.ActionTimeLimit + "," + officeflow.AlertTimeLimit + "," + (officeflow.TimeLimitSendMail ? 1 : 0)
                    + "," + (officeflow.TimeLimitSendSMS ? 1 : 0) + "," + (officeflow.TimeLimitSendIM ? 1 : 0) + "," + (officeflow.TimeLimitSendWeixin ? 1 : 0) + "," + (officeflow.AllowAbort ? 1 : 0) + ")");

                    // Links the user to the step row added just above, using the same actionID
                    // before it is advanced.
                    sqlList.Add("insert into WF_OfficeflowActionUser (OfficeflowActionID,userid) values ('" + actionID + "','" + EscapeLiteral(users[i]) + "')");
                    actionID = SqlCommon.NextID(actionID);
                }
            }

            #region 增加业务信息
            // Each BizInfo entry adds one row tying this flow id to a business entity id and key
            // value.
            if (officeflow.BizInfo != null && officeflow.BizInfo.Count > 0)
            {
                foreach (BizInfo biz in officeflow.BizInfo)
                    sqlList.Add("insert into WF_OfficeflowBizInfo (officeflowid,bizentityid,keyvalue) values ('" + id + "','" + EscapeLiteral(biz.BizEntityID) + "','" + EscapeLiteral(biz.KeyValue) + "')");
            }
            #endregion

            // sqlParamList holds a single inner list that carries only @contentFile, the only
            // placeholder in the batch.
            ArrayList sqlParamList = new ArrayList();
            ArrayList paramList = new ArrayList();
            SqlParameter param = null;
            byte[] cf = officeflow.ContentFile;
            // A null ContentFile is replaced by an empty array, so the parameter always has a byte
            // array value.
            if (cf == null)
                cf = new byte[0];
            param = SqlCommon.CreateDataParameter("@contentFile", cf, SqlDbType.VarBinary);
            paramList.Add(param);
            sqlParamList.Add(paramList);
            try
            {
                // The whole batch runs in one call. If it fails, an empty string is returned
                // instead of the id, so callers must check for "" rather than catch an exception.
                DbAccess.Execute(SqlCommon.GetArray(sqlList), sqlParamList);
                return id;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// 更新办公流程实体，供办公流程查看时使用
        /// </summary>
        /// <param name="officeflow">流程实体</param>
        /// <returns></returns>
        public bool Update(Officeflow officeflow)
        {
            // Update rewrites the header and, only when Users is non-empty, replaces every step of
            // the flow. Business info rows are not touched here.
            ArrayList sqlList = new ArrayList();
            UserManager usermanager = new UserManager();

            string content = officeflow.Content.Replace("'", "''");
            // An empty or null Xoml leaves the stored workflow definition as it is, so a caller
            // cannot clear it through this method.
            if (string.IsNullOrEmpty(officeflow.Xoml))
                sqlList.Add("update WF_Officeflow set title='" + EscapeLiteral(officeflow.Title) + "',content='" + content + "',grade='" + EscapeLiteral(officeflow.Grade) + "',contentfile=@contentfile,officeflowtype=" + (int)officeflow.OfficeflowType + "  where id='" + EscapeLiteral(officeflow.ID) + "'");
            else
                sqlList.Add("update WF_Officeflow set title='" + EscapeLiteral(officeflow.Title) + "',content='" + content + "',grade='" + EscapeLiteral(officeflow.Grade) + "',contentfile=@contentfile,xoml='" + EscapeLiteral(officeflow.Xoml) + "',officeflowtype=" + (int)officeflow.OfficeflowType + "  where id='" + EscapeLiteral(officeflow.ID) + "'");


            // With a null or empty Users list, the existing steps and their users stay as they
            // are.
            List<string> users = officeflow.Users;
            if (users != null && users.Count > 0)
            {
                // User links are deleted before the steps, because this subquery finds them
                // through WF_OfficeflowAction. Deleting the steps first would leave the links
                // unmatched.
                sqlList.Add("delete from WF_OfficeflowActionuser where officeflowactionid  in (select id from wf_officeflowaction where officeflowid='" + EscapeLiteral(officeflow.ID) + "')");
                sqlList.Add("delete from WF_OfficeflowAction where officeflowid='" + EscapeLiteral(officeflow.ID) + "'");
                // In Serial or Mix mode, each user gets a separate step, as in Insert. Otherwise
                // one shared step holds all users.
                if (officeflow.Serial || officeflow.Mix)
                {
                    string actionID = SqlCommon.NewID("WF_OfficeflowAction");
                    for (int i = 0; i < users.Count; i++)
                    {
                        sqlList.Add("insert into WF_OfficeflowAction (id,actionname,actionclassid,officeflowid,actiontimelimit,alerttimelimit,TimeLimitSendMail,TimeLimitSendSMS,TimeLimitSendIM,TimeLimitSendWeixin,allowabort) values ('"
                            + actionID + "','" + EscapeLiteral(usermanager.Get(users[i]).Name) + "',0,'" + EscapeLiteral(officeflow.ID) + "'," + officeflow.ActionTimeLimit + "," + officeflow.AlertTimeLimit + "," + (officeflow.TimeLimitSendMail ? 1 : 0)
                            + "," + (officeflow.TimeLimitSendSMS ? 1 : 0) + "," + (officeflow.TimeLimitSendIM ? 1 : 0) + "," + (officeflow.TimeLimitSendWeixin ? 1 : 0) + "," + (officeflow.AllowAbort ? 1 : 0) + ")");

                        sqlList.Add("insert into WF_OfficeflowActionUser (OfficeflowActionID,userid) values ('" + actionID + "','" + EscapeLiteral(users[i]) + "')");
                        actionID = SqlCommon.NextID(actionID);
                    }
                }
                else
                {
                    string actionID = SqlCommon.NewID("WF_OfficeflowAction");
                    // The shared step is named after the first user, plus the head count when
                    // there are more. For example, three users whose first is named A give
                    // "A等...(3)人", and a single user gives just "A".
                    string actionName = usermanager.Get(users[0]).Name;
                    if (users.Count > 1)
                    {
                        actionName = usermanager.Get(users[0]).Name + "等...(" + users.Count + ")人";
                    }
                    sqlList.Add("insert into WF_OfficeflowAction (id,actionname,actionclassid,officeflowid,actiontimelimit,alerttimelimit,TimeLimitSendMail,TimeLimitSendSMS,TimeLimitSendIM,TimeLimitSendWeixin,allowabort) values ('"
                        + actionID + "','" + EscapeLiteral(actionName) + "',0,'" + EscapeLiteral(officeflow.ID) + "'," + officeflow.ActionTimeLimit + "," + officeflow.AlertTimeLimit + "," + (officeflow.TimeLimitSendMail ? 1 : 0) + ","
                        + (officeflow.TimeLimitSendSMS ? 1 : 0) + "," + (officeflow.TimeLimitSendIM ? 1 : 0) + "," + (officeflow.TimeLimitSendWeixin ? 1 : 0) + "," + (officeflow.AllowAbort ? 1 : 0) + ")");
                    // Every user, including the first, is linked to the one shared step.
                    for (int i = 0; i < users.Count; i++)
                    {
                        sqlList.Add("insert into WF_OfficeflowActionUser (OfficeflowActionID,userid) values ('" + actionID + "','" + EscapeLiteral(users[i]) + "')");
                    }
                }
            }

            ArrayList sqlParamList = new ArrayList();
            ArrayList paramList = new ArrayList();

            SqlParameter param = null;
            // As in Insert, a null content file is stored as a zero-length value.
            byte[] cf = officeflow.ContentFile;
            if (cf == null)
                cf = new byte[0];
            param = SqlCommon.CreateDataParameter("@contentFile", cf, SqlDbType.VarBinary);
            paramList.Add(param);
            sqlParamList.Add(paramList);

            try
            {
                // Returns true only when the whole batch ran without an exception, and false
                // otherwise.
                DbAccess.Execute(SqlCommon.GetArray(sqlList), sqlParamList);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 删除办公流程
        /// </summary>
        /// <param name="id">办公流程ID</param>
        /// <returns>执行是否成功</returns>
        public bool Delete(string id)
        {
            // The link rows are removed before the step rows, because their subquery goes through
            // WF_OfficeflowAction. The other tables are removed by officeflowid or id.
            ArrayList sqlList = new ArrayList();
            sqlList.Add("delete from WF_OfficeflowActionuser where officeflowactionid  in (select id from wf_officeflowaction where officeflowid=@id)");
            sqlList.Add("delete from WF_OfficeflowAction where officeflowid=@id");
            sqlList.Add("delete from wf_officeflowDetail where officeflowid=@id");
            sqlList.Add("delete from wf_officeflow where id=@id");
            sqlList.Add("delete from wf_officeflowattach where officeflowid=@id");
            sqlList.Add("delete from WF_OfficeflowBizInfo where officeflowid=@id");
            try
            {
                ArrayList list = new ArrayList();
                // One parameter named id serves all six statements of the batch.
                list.Add(SqlCommon.CreateDataParameter("id", id));
                DbAccess.Execute(SqlCommon.GetArray(sqlList), list);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 保存xoml
        /// </summary>
        /// <param name="id">办公流程ID</param>
        /// <param name="xoml">工作流定义</param>
        /// <returns>执行是否成功</returns>
        public bool SaveXoml(string id, string xoml)
        {
            // The markup is passed as a parameter, so no escaping is needed. AddSign calls this to
            // store its updated Xoml.
            string sql = "update wf_officeflow set xoml=@xoml where id=@id";
            try
            {
                ArrayList list = new ArrayList();
                list.Add(SqlCommon.CreateDataParameter("id", id));
                list.Add(SqlCommon.CreateDataParameter("xoml", xoml));
                DbAccess.Execute(sql, list);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 添加会签
        /// </summary>
        /// <param name="currentAction">当前步骤id</param>
        /// <param name="officeflow">办公流程实体</param>
        /// <param name="users">步骤使用人</param>
        /// <param name="serial">串联还是并联</param>
        /// <returns></returns>
        public bool AddSign(string currentAction, Officeflow officeflow, List<string> users, bool serial)
        {
            // xomlNodes collects the node elements that will be inserted after the current node
            // once the step rows are written.
            string xomlNodes = "";
            UserManager usermanager = new UserManager();
            string id = SqlCommon.NewID("WF_OfficeflowAction");
            ArrayList sqlList = new ArrayList();

            // In serial mode, each user gets a separate step row with actionclassid 0 and a
            // separate node. Added steps always have allowabort 0.
            if (serial == true)//串行
            {
                for (int i = 0; i < users.Count; i++)
                {
                    User user = usermanager.Get(users[i]);
                    // Each node is named after the user, escaped for XML, and the same text becomes
                    // the step name. The Xoml node and the step row must carry identical names for
                    // the two to line up.
                    xomlNodes += "\n\r <ns0:流程节点 x:Name=\"" + EscapeXml(user.Name) + "\" />";

                    sqlList.Add("insert into WF_OfficeflowAction (id,actionname,actionclassid,officeflowid,actiontimelimit,alerttimelimit,TimeLimitSendMail,TimeLimitSendSMS,TimeLimitSendIM,TimeLimitSendWeixin,allowabort) values ('"
                        + id + "','" + EscapeLiteral(usermanager.Get(users[i]).Name) + "',0,'" + EscapeLiteral(officeflow.ID) + "'," + officeflow.ActionTimeLimit + "," + officeflow.AlertTimeLimit + ","
                        + (officeflow.TimeLimitSendMail ? 1 : 0) + "," + (officeflow.TimeLimitSendSMS ? 1 : 0) + "," + (officeflow.TimeLimitSendIM ? 1 : 0) + "," + (officeflow.TimeLimitSendWeixin ? 1 : 0) + ",0)");

                    sqlList.Add("insert into WF_OfficeflowActionUser (OfficeflowActionID,userid) values ('" + id + "','" + EscapeLiteral(users[i]) + "')");
                    // Advances to the next step id, derived from the one just used, as in Insert.
                    id = SqlCommon.NextID(id);
                }
            }
            else//并行
            {
                // Parallel mode reads users[0], so users must not be empty here. All users share a
                // single step with actionclassid 1 and a single node.
                string actionName = usermanager.Get(users[0]).Name;
                if (users.Count > 1)
                    actionName += "等...(" + users.Count + ")人";

                xomlNodes += "\n\r <ns0:流程节点 x:Name=\"" + EscapeXml(actionName) + "\" />";

                sqlList.Add("insert into WF_OfficeflowAction (id,actionname,actionclassid,officeflowid,actiontimelimit,alerttimelimit,TimeLimitSendMail,TimeLimitSendSMS,TimeLimitSendIM,TimeLimitSendWeixin,allowabort) values ('"
                    + id + "','" + EscapeLiteral(actionName) + "',1,'" + EscapeLiteral(officeflow.ID) + "'," + officeflow.ActionTimeLimit + "," + officeflow.AlertTimeLimit + "," + (officeflow.TimeLimitSendMail ? 1 : 0)
                    + "," + (officeflow.TimeLimitSendSMS ? 1 : 0) + "," + (officeflow.TimeLimitSendIM ? 1 : 0) + "," + (officeflow.TimeLimitSendWeixin ? 1 : 0) + ",0)");
                for (int i = 0; i < users.Count; i++)
                {
                    sqlList.Add("insert into WF_OfficeflowActionUser (OfficeflowActionID,userid) values ('" + id + "','" + EscapeLiteral(users[i]) + "')");
                }
            }

            // Nothing is written when the current node is not in the markup.
            string currentNode = "<ns0:流程节点 x:Name=\"" + EscapeXml(currentAction) + "\" />";
            // The match is on exact text, including the spacing before "/>", so a node written in
            // any other form is not found.
            if (!officeflow.Xoml.Contains(currentNode))
                return false;
            try
            {
                // The step rows are committed before the markup is changed. If SaveXoml then
                // fails, the method returns false but the new rows remain.
                DbAccess.Execute(SqlCommon.GetArray(sqlList));
            }
            catch
            {
                return false;
            }

            // Inserts the new nodes after an exact-text match of the current node, and reports
            // whether the markup was saved.
            officeflow.Xoml = officeflow.Xoml.Replace(currentNode, currentNode + xomlNodes);
            // officeflow.Xoml is already updated in memory at this point, so the caller's object
            // holds the new markup even when saving fails. Replace also acts on every copy of the
            // node text.
            return SaveXoml(officeflow.ID, officeflow.Xoml);
        }

        #endregion

        /// <summary>
        /// 转义SQL字符串常量中的单引号
        /// </summary>
        private static string EscapeLiteral(object value)
        {
            // Null becomes an empty string. Any other value is turned into text with single quotes
            // doubled, so it's becomes it''s.
            return value == null ? "" : value.ToString().Replace("'", "''");
        }

        /// <summary>
        /// 转义XML属性值中的特殊字符
        /// </summary>
        private static string EscapeXml(string value)
        {
            // The ampersand is replaced first so that entities produced by the later replacements
            // are not escaped again. For example, a<b&c becomes a&lt;b&amp;c. A null value throws.
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }
    }
}
