/*
 * Reads and advances approval workflows kept in SQL tables. wf_workflowinstance holds one row per
 * submission of a business record, and wf_workflowinstancedetail holds one row per pending or
 * handled step. The definition is XOML, deserialized into a SequentialWorkflowActivity tree that
 * is walked by name to find the next step. CommitRow starts an instance and ProcessAction advances
 * it, each writing a batch of SQL and then possibly calling ProcessAction again to auto-handle a
 * step the same person would take. The to-do queries merge several passes, deduplicated by detail
 * id. All of this reads the user and roles from the Context given to SetContext.
 */
using System;
using System.IO;
using System.Collections;
using System.Data;
using System.Text;
using System.Data.SqlClient;
using System.Xml;
using Pelleren.DatabaseProvider;
using Pelleren.DataAccess;
using System.Collections.Generic;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Serialization;

namespace Pelleren.SqlServer
{
    /// <summary>
    /// Holds no state beyond the context and its SqlCommon helper. Most methods create fresh helper
    /// managers per call, such as WorkflowActionManager or BizInstance, and give BizInstance the
    /// same Context.
    /// </summary>
    public class WorkflowInstanceManager : IWorkflowInstanceManager
    {
        ///<summary>
        /// 设置上下文
        ///</summary>
        ///<param name="Context">上下文</param>
        public void SetContext(CurrentContext Context)
        {
            // Must run before any method that depends on Context.UserID, UserName, RoleList or
            // AccreditFromUser. Until then the field holds a default CurrentContext.
            this.Context = Context;
            // The helper gets the same context, so parameter creation, new ids and managed-user
            // predicates act for the same user as the queries here. A later call replaces both.
            SqlCommon.SetContext(Context);
          
        }
        /// <summary>
        /// Initialized so that Context is not null before SetContext runs.
        /// </summary>
        private CurrentContext Context = new CurrentContext();

        /// <summary>
        /// Shared helper for data parameters, new ids, context values, managed-user predicates and
        /// value conversion. It receives the context through SetContext.
        /// </summary>
        private SqlCommon SqlCommon = new SqlCommon();
        /// <summary>
        /// 业务实例是否使用工作流
        /// </summary>
        /// <param name="bizEntityID"></param>
        /// <returns></returns>
        public bool BizIsUseWorkflow(string bizEntityID)
        {
            // Returns true as soon as any one of the user's roles is marked owner or viewer for
            // the workflow bound to bizEntityID. Each role costs one query, and an empty ID or an
            // empty role list gives false without further work.
            if (string.IsNullOrEmpty(bizEntityID)) return false;
            for (int i = 0; i < Context.RoleList.Count; i++)
            {
                // The left join keeps workflows that have no right rows. The roleid filter is in
                // the WHERE clause and compares a null, so those rows drop out and a role without
                // a right row returns nothing.
                string sSQL = "select owner,viewer from wf_workflow a left join wf_workflowright b on a.id=b.workflowid  where bizentityid=@bizEntityID and roleid='" + Context.RoleList[i].RoleID + "'";
                ArrayList arl = new ArrayList();
                arl.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
                DataSet ds = DbAccess.Query(sSQL, arl);

                // Only row 0 is read. Owner is column 0 and viewer is column 1 in the select
                // order. Bit values print as "True", which is why the flags are compared as text
                // without regard to case, and a null prints empty and counts as false.
                if (ds.Tables[0].Rows.Count > 0 && (ds.Tables[0].Rows[0][0].ToString().Equals("true", StringComparison.OrdinalIgnoreCase) || ds.Tables[0].Rows[0][1].ToString().Equals("true", StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// 业务实例是否使用工作流的权限级别，用于前台限制log
        /// </summary>
        /// <param name="bizEntityID"></param>
        /// <returns></returns>
        public int WorkflowRightLevel(string bizEntityID)
        {
            // Maps the same owner and viewer flags to a level: 1 as soon as any role is owner,
            // otherwise 2 if at least one role is viewer, otherwise 0. Example: roles [R1 viewer,
            // R2 owner] set level 2 at R1 and then return 1 at R2. Roles [R1 viewer] alone return
            // 2. An empty ID returns 0.
            if (string.IsNullOrEmpty(bizEntityID)) return 0;
            int level = 0;
            for (int i = 0; i < Context.RoleList.Count; i++)
            {
                string sSQL = "select owner,viewer from wf_workflow a left join wf_workflowright b on a.id=b.workflowid  where bizentityid=@bizEntityID and roleid='" + Context.RoleList[i].RoleID + "'";
                ArrayList arl = new ArrayList();
                arl.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
                DataSet ds = DbAccess.Query(sSQL, arl);
                // Owner is tested before viewer for each role, so an owner flag always wins over
                // viewer and ends the loop early.
                if (ds.Tables[0].Rows.Count > 0 && ds.Tables[0].Rows[0][0].ToString().Equals("true", StringComparison.OrdinalIgnoreCase))
                    return 1;
                if (ds.Tables[0].Rows.Count > 0 && ds.Tables[0].Rows[0][1].ToString().Equals("true", StringComparison.OrdinalIgnoreCase))
                    level = 2;
            }
            return level;
        }
        /// <summary>
        ///是否已经被引用过
        /// </summary>
        /// <param name="workflowid">工作流ID</param>
        /// <returns></returns>
        public bool WorkflowHasInstance(string workflowid)
        {
            // Selects whole rows only to count them. Any instance of the workflow counts, whatever
            // its state.
            string sSQL = "select * from wf_workflowinstance a  where a.workflowid=@workflowid";

            ArrayList arl = new ArrayList();
            arl.Add(SqlCommon.CreateDataParameter("workflowid", workflowid));
            DataTable dt = DbAccess.Query(sSQL, arl).Tables[0];
            if (dt.Rows.Count > 0)
                return true;
            else
                return false;
        }

        #region 获取流程实例状态
        public int GetWorkflowState(string bizEntityID, string keyValue)
        {

            // Rows come back in ascending instance id. The last row is read, so the state returned
            // belongs to the instance with the greatest id.
            string sSQL = "select workflowstate from wf_workflowinstance   where bizentityid=@bizEntityID and rowid=@keyValue order by id";
            ArrayList arl = new ArrayList();
            arl.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
            arl.Add(SqlCommon.CreateDataParameter("keyValue", keyValue));
            DataTable dt = DbAccess.Query(sSQL, arl).Tables[0];
            // -1 means the record has no instance at all. Otherwise the stored state is unboxed as
            // int, so the column must hold a non-null integer.
            if (dt.Rows.Count == 0)
                return -1;
            else
                return (int)dt.Rows[dt.Rows.Count - 1][0];

        }

        public DataSet GetWorkflowStates(string bizEntityID, string keyValues)
        {
            ArrayList arl = new ArrayList();
            arl.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
            StringBuilder inList = new StringBuilder();
            // Split keeps empty entries. "a,,b" yields an empty middle key, and an empty keyValues
            // string still produces one empty-string parameter.
            string[] keys = keyValues.Split(',');
            for (int i = 0; i < keys.Length; i++)
            {
                string key = keys[i].Trim();
                if (key.Length >= 2 && key.StartsWith("'") && key.EndsWith("'"))
                    key = key.Substring(1, key.Length - 2).Replace("''", "'");
                if (i > 0)
                    inList.Append(",");
                // Parameters are numbered by position so the placeholders and values stay aligned.
                // Duplicate keys simply get separate parameters.
                inList.Append("@keyValue" + i);
                arl.Add(SqlCommon.CreateDataParameter("keyValue" + i, key));
            }
            string sSQL = "select rowid,workflowstate from wf_workflowinstance   where bizentityid=@bizEntityID and rowid in (" + inList.ToString() + ") order by id";
            return DbAccess.Query(sSQL, arl);
        }
        /// <summary>
        /// Looks only at the newest detail, ordered by detail id descending. processBySelf is true
        /// when that step is assigned to the current user, or when it is unassigned and one of the
        /// user's roles is in the action's RoleID list. Returns the instance state, or -1 with
        /// processBySelf false when there is no row.
        /// </summary>
        public int GetWorkflowState(string bizEntityID, string keyValue, out bool processBySelf)
        {
            bool blnProcessBySelf = false;
            string sSQL = "select workflowstate,operatorid,workflowactionid from wf_workflowinstance a left join wf_workflowinstancedetail b on a.id=b.workflowinstanceid  where bizentityid=@bizEntityID and rowid=@keyValue order by b.id desc";
            ArrayList arl = new ArrayList();
            arl.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
            arl.Add(SqlCommon.CreateDataParameter("keyValue", keyValue));
            DataTable dt = DbAccess.Query(sSQL, arl).Tables[0];
            if (dt.Rows.Count == 0)
            {
                processBySelf = blnProcessBySelf;
                return -1;
            }
            else
            {
                // A recorded operator equal to the user settles the flag. The role check below
                // runs only when no operator is recorded.
                if (SqlCommon.GetString(dt.Rows[0]["operatorid"]) == Context.UserID)
                    blnProcessBySelf = true;
                if (SqlCommon.GetString(dt.Rows[0]["operatorid"]) == "")
                {
                    // An unassigned step is open to every holder of the action's roles, so the
                    // action definition is loaded to read its role list.
                    WorkflowActionManager manager = new WorkflowActionManager();

                    WorkflowAction wa = manager.Get(SqlCommon.GetString(dt.Rows[0]["workflowactionid"]));
                    // When the action definition is not found, the result is -1 even though an
                    // instance row exists.
                    if (wa == null)
                    {
                        processBySelf = blnProcessBySelf;
                        return -1;
                    }
                    // Nested scan of the user's roles against the action's role ids. The pair of
                    // breaks stops at the first match.
                    foreach (Role r in Context.RoleList)
                    {
                        foreach (string s in wa.RoleID)
                        {
                            if (r.RoleID == s)
                            {
                                blnProcessBySelf = true;
                                break;
                            }
                        }
                        if (blnProcessBySelf)
                            break;
                    }
                }

                processBySelf = blnProcessBySelf;
                // Row 0 is the newest detail because of the descending order. workflowstate
                // repeats on every joined row, so reading it from row 0 is enough.
                return (int)dt.Rows[0][0];
            }
        }
        #endregion
        #region 获取工作流实例
        /// <summary>
        /// Loads the newest instance of the record (highest a.id) with its workflow name, then all
        /// its detail rows in id order. Returns null when the record has no instance. Unlike the id
        /// overload, WorkflowID is not filled here.
        /// </summary>
        public WorkflowInstance GetWorkflowInstance(string bizEntityID, string keyValue)
        {
            // The alias workflowinstanceid is needed because select * over the join returns an id
            // column from both tables.
            string sSQL = "select a.id as workflowinstanceid,* from wf_workflowinstance a left join wf_workflow b on a.workflowid=b.id  where a.bizentityid=@bizEntityID and rowid=@keyValue order by a.id desc";

            ArrayList arl = new ArrayList();
            arl.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
            arl.Add(SqlCommon.CreateDataParameter("keyValue", keyValue));
            DataTable dt = DbAccess.Query(sSQL, arl).Tables[0];
            if (dt.Rows.Count == 0)
                return null;
            else
            {
                WorkflowInstance wi = new WorkflowInstance();
                wi.BizEntityID = bizEntityID;
                wi.ID = dt.Rows[0]["workflowinstanceid"].ToString();
                wi.Name = dt.Rows[0]["workflowname"].ToString();
                wi.RowID = keyValue;
                // The state column is unboxed straight into the enum, so it must hold a non-null
                // integer.
                wi.WorkflowState = (WorkflowState)dt.Rows[0]["WorkflowState"];
                //加入审批过程
                sSQL = "select *,c.username as operatorname,d.username as accreditusername from wf_workflowinstancedetail a left join wf_workflowaction b on a.workflowactionid=b.id  left join base_user c on a.operatorid=c.userid left join base_user d on a.accredituser=d.userid  where workflowinstanceid='" + wi.ID + "'  order by a.id ";
                // The detail query joins the action for actionname and base_user twice, once for
                // the operator and once for the delegating user. CreateWorkflowInstanceDetail
                // reads these through the aliases operatorname and accreditusername.
                dt = DbAccess.Query(sSQL).Tables[0];
                List<WorkflowInstanceDetail> details = new List<WorkflowInstanceDetail>();

                for (int i = 0; i < dt.Rows.Count; i++)
                {

                    // Every detail row also triggers a WorkflowActionManager lookup inside
                    // CreateWorkflowInstanceDetail.
                    WorkflowInstanceDetail wid = CreateWorkflowInstanceDetail(dt, i);
                    details.Add(wid);
                }
                wi.WorkflowInstanceDetail = details;
                return wi;
            }
        }

        /// <summary>
        /// Same mapping as the record overload, keyed by instance id. BizEntityID, RowID and
        /// WorkflowID are read from the row instead of being taken from arguments, and
        /// ProcessAction calls this to test for a stopped instance.
        /// </summary>
        public WorkflowInstance GetWorkflowInstance(string id)
        {
            string sSQL = "select a.id as workflowinstanceid,* from wf_workflowinstance a left join wf_workflow b on a.workflowid=b.id  where a.id=@id order by a.id desc";

            ArrayList arl = new ArrayList();
            arl.Add(SqlCommon.CreateDataParameter("id", id));
            DataTable dt = DbAccess.Query(sSQL, arl).Tables[0];
            if (dt.Rows.Count == 0)
                return null;
            else
            {
                WorkflowInstance wi = new WorkflowInstance();
                wi.BizEntityID = dt.Rows[0]["BizEntityID"].ToString();
                wi.ID = dt.Rows[0]["workflowinstanceid"].ToString();
                wi.Name = dt.Rows[0]["workflowname"].ToString();
                wi.RowID = dt.Rows[0]["RowID"].ToString();
                wi.WorkflowState = (WorkflowState)dt.Rows[0]["WorkflowState"];
                wi.WorkflowID = dt.Rows[0]["workflowid"].ToString();
                //加入审批过程
                sSQL = "select *,c.username as operatorname,d.username as accreditusername from wf_workflowinstancedetail a left join wf_workflowaction b on a.workflowactionid=b.id  left join base_user c on a.operatorid=c.userid left join base_user d on a.accredituser=d.userid  where workflowinstanceid='" + wi.ID + "'  order by a.id ";
                dt = DbAccess.Query(sSQL).Tables[0];
                List<WorkflowInstanceDetail> details = new List<WorkflowInstanceDetail>();

                for (int i = 0; i < dt.Rows.Count; i++)
                {

                    WorkflowInstanceDetail wid = CreateWorkflowInstanceDetail(dt, i);
                    details.Add(wid);
                }
                wi.WorkflowInstanceDetail = details;
                return wi;
            }
        }
        /// <summary>
        /// Returns every instance of the record, oldest first, each with its own details. A record
        /// without instances returns null rather than an empty list. One extra detail query runs
        /// per instance, so the cost grows with the number of resubmissions.
        /// </summary>
        public List<WorkflowInstance> GetWorkflowInstances(string bizEntityID, string keyValue)
        {
            string sSQL = "select a.id as workflowinstanceid,* from wf_workflowinstance a left join wf_workflow b on a.workflowid=b.id  where a.bizentityid=@bizEntityID and rowid=@keyValue order by a.id";

            ArrayList arl = new ArrayList();
            arl.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
            arl.Add(SqlCommon.CreateDataParameter("keyValue", keyValue));
            DataTable dt = DbAccess.Query(sSQL, arl).Tables[0];
            if (dt.Rows.Count == 0)
                return null;
            else
            {
                List<WorkflowInstance> list = new List<WorkflowInstance>();
                for (int j = 0; j < dt.Rows.Count; j++)
                {
                    WorkflowInstance wi = new WorkflowInstance();
                    wi.BizEntityID = bizEntityID;
                    wi.ID = dt.Rows[j]["workflowinstanceid"].ToString();
                    wi.Name = dt.Rows[j]["workflowname"].ToString();
                    wi.RowID = keyValue;
                    wi.WorkflowState = (WorkflowState)dt.Rows[j]["WorkflowState"];
                    //加入审批过程
                    sSQL = "select *,c.username as operatorname,d.username as accreditusername from wf_workflowinstancedetail a left join wf_workflowaction b on a.workflowactionid=b.id  left join base_user c on a.operatorid=c.userid left join base_user d on a.accredituser=d.userid  where workflowinstanceid='" + wi.ID + "' order by a.id ";
                    // A separate detailTable is used because dt is still being walked by the outer
                    // loop. Reusing dt would replace the instance rows mid-iteration.
                    DataTable detailTable = DbAccess.Query(sSQL).Tables[0];
                    List<WorkflowInstanceDetail> details = new List<WorkflowInstanceDetail>();

                    for (int k = 0; k < detailTable.Rows.Count; k++)
                    {

                        WorkflowInstanceDetail wid = CreateWorkflowInstanceDetail(detailTable, k);
                        details.Add(wid);
                    }
                    wi.WorkflowInstanceDetail = details;
                    list.Add(wi);
                }
                return list;
            }
        }
        /// <summary>
        /// 建立WorkflowInstanceDetail的对象
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        private static WorkflowInstanceDetail CreateWorkflowInstanceDetail(DataTable dt, int i)
        {
            // Maps one row of a detail query: the one used by the GetWorkflowInstance methods or
            // the one in GetWorkflowInstanceDetail. Those queries must supply actionname,
            // OperatorName, AccreditUserName, DeliverBy, StartDate and the others by these names.
            // Null columns become empty strings through ToString, but WorkflowActionState is
            // unboxed directly and needs a value.
            WorkflowInstanceDetail wid = new WorkflowInstanceDetail();
            wid.ID = dt.Rows[i]["id"].ToString();
            wid.Name = dt.Rows[i]["actionname"].ToString();
            wid.OperateDate = dt.Rows[i]["OperateDate"].ToString();
            wid.OperatorID = dt.Rows[i]["OperatorID"].ToString();
            wid.Result = dt.Rows[i]["Result"].ToString();
            wid.WorkflowActionState = (WorkflowActionState)dt.Rows[i]["WorkflowActionState"];
            WorkflowActionManager waManager = new WorkflowActionManager();
            // The WorkflowAction object is fetched by id on top of the joined actionname, which
            // adds one lookup per mapped row.
            wid.WorkflowAction = waManager.Get(dt.Rows[i]["workflowactionid"].ToString());
            wid.AccreditUser = dt.Rows[i]["AccreditUser"].ToString();
            wid.AccreditUserName = dt.Rows[i]["AccreditUserName"].ToString();
            wid.OperatorName = dt.Rows[i]["OperatorName"].ToString();
            wid.DeliverBy = dt.Rows[i]["DeliverBy"].ToString();
            wid.StartDate = dt.Rows[i]["StartDate"].ToString();
            wid.WorkflowInstanceID = dt.Rows[i]["workflowinstanceid"].ToString();
            return wid;
        }
        #endregion
        #region 获取角色的待处理的流程
        /// <summary>
        /// 获取用户角色的待处理的流程
        /// </summary>
        /// <returns></returns>
        public IList<ProcessingWorkflow> GetAllProcessingWorkflow(string condition)
        {
            // Builds the current user's to-do list in four passes. (1) Steps for the user's roles
            // or assigned to the user. (2) Steps the users who delegated to this user could
            // handle. (3) Co-sign steps sent to the user. (4) Co-sign steps of the person who
            // delegated to this user. Each pass adds only details not already listed, so the first
            // pass that finds a detail decides its AccreditUser and OperatorID.
            IList<ProcessingWorkflow> pws = new List<ProcessingWorkflow>();
            // Roles become a quoted, comma-separated list for the IN clause. Example: roles R1 and
            // R2 give 'R1','R2'.
            string roles = "";
            foreach (Role r in Context.RoleList)
            {
                if (roles == "")
                    roles = "'" + r.RoleID + "'";
                else
                    roles = roles + ",'" + r.RoleID + "'";
            }
            // An empty list would leave IN () in the query, so the method returns early. This also
            // skips the delegated and co-sign passes for a user without roles.
            if (roles == "")
                return pws;
            string sSQL = "";
            //一般权限
            sSQL = @"select distinct a.workflowid,workflowname,messagedesc,a.bizentityid,a.id as workflowinstanceid,b.id as workflowinstancedetailid,rowid,b.workflowactionid,actionname,b.accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,WorkflowMessage,d.orgsecurity as ActionOrgSecurity,a.createby  ,j.status from wf_workflowinstance a left join wf_workflowinstancedetail b on a.id=b.workflowinstanceid  inner join wf_workflow c on a.workflowid=c.id left join wf_workflowaction d on b.workflowactionid=d.id  left join wf_workflowactionrole e on d.id=e.workflowactionid  left join base_user f on b.accredituser=f.userid  left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid  left join wf_workflowinstancedetail h on b.workflowinstanceid=h.workflowinstanceid and b.workflowactionid=h.workflowactionid and  h.operatorid='" + Context.UserID + "' and (h.workflowactionstate=" + (int)WorkflowActionState.Allow + " or h.workflowactionstate=" + (int)WorkflowActionState.Reject + ") left join Base_BizEntityStatus j on b.ID=j.id and j.BizEntityID='WFID' and j.userid='" + Context.UserID + "' where (e.roleid in (" + roles + ") or b.operatorid<>'') and workflowstate=" + (int)WorkflowState.Running + " and b.workflowactionstate=" + (int)WorkflowActionState.Unprocessed + "  and (b.operatorid is null or b.operatorid='' or b.operatorid='" + Context.UserID + "')  and h.id is null ";
            // Keeps running instances whose step is unprocessed, offered to one of the roles or to
            // a named operator, and either unassigned or assigned to this user. The h join removes
            // steps where this user already allowed or rejected the same action of the same
            // instance. The j join attaches the user's own status mark written by
            // SetProcessingStatus. The caller's condition is appended after "and" as is, so it
            // must be a predicate over these aliases.
            if (!string.IsNullOrEmpty(condition))
                sSQL += " and " + condition;
             
            // Newest step first within this pass. Later passes append their entries after these.
            sSQL += " order by b.startdate desc ";
         
            DataTable dt = DbAccess.Query(sSQL).Tables[0];
            // Fetched once for the whole first pass and keyed by user name. It is matched against
            // createby, which CommitRow fills with the submitter's user name.
            Dictionary<string, string> userManagedUserName = SqlCommon.GetManagedUserName(Context.UserID);
            //加先组织机构权限的权限控制，为了不影响效率，放在这里
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // Org-security filtering happens here in memory rather than in the SQL. Rows
                // repeated by the multi-way join share a detail id and are skipped after the
                // first.
                ProcessingWorkflow pw = CreateProcessingWorkflow(dt, i);
                if (!detailIDHasExist(pws, pw.WorkflowInstanceDetailID))
                {
                    // OrgSecurity comes from the action-level flag set in
                    // CreateProcessingWorkflow. When it is set, only records whose creator is in
                    // the user's managed-user set are kept.
                    if (pw.OrgSecurity)
                    {
                        // A creator name that is not in the dictionary drops the entry.
                        if (userManagedUserName.ContainsKey(SqlCommon.GetString(dt.Rows[i]["createby"])))
                            pws.Add(pw);
                    }
                    else
                        pws.Add(pw);
                }
            }

            //处理代理
            RoleRightManager manager = new RoleRightManager();
         
            // Second pass: for each user who delegated to the current user, the role query is
            // repeated with the delegator's roles and id. The status join still uses the current
            // user, so Status shows the current user's own mark.
            foreach (User u in Context.AccreditFromUser)
            {
                roles = "";
                // The roles used here are the delegator's, not the current user's.
                IList<Role> roles1 = manager.GetUserRole(u.ID);
                foreach (Role r in roles1)
                {
                    if (roles == "")
                        roles = "'" + r.RoleID + "'";
                    else
                        roles = roles + ",'" + r.RoleID + "'";
                }
                // A delegator without roles is skipped instead of producing an empty IN list.
                if (roles == "")
                    continue;
                // In this query the h join hides steps the delegator has already allowed or
                // rejected, and the operator filter accepts steps assigned to the delegator.
                sSQL = @"select distinct a.workflowid,workflowname,messagedesc,a.bizentityid,a.id as workflowinstanceid,b.id as workflowinstancedetailid,rowid,b.workflowactionid,actionname,b.accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,WorkflowMessage,d.orgsecurity as ActionOrgSecurity,a.createby  ,j.status from wf_workflowinstance a left join wf_workflowinstancedetail b on a.id=b.workflowinstanceid  inner join wf_workflow c on a.workflowid=c.id left join wf_workflowaction d on b.workflowactionid=d.id  left join wf_workflowactionrole e on d.id=e.workflowactionid  left join base_user f on b.accredituser=f.userid  left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid  left join wf_workflowinstancedetail h on b.workflowinstanceid=h.workflowinstanceid and b.workflowactionid=h.workflowactionid and  h.operatorid='" + u.ID + "' and (h.workflowactionstate=" + (int)WorkflowActionState.Allow + " or h.workflowactionstate=" + (int)WorkflowActionState.Reject + ") left join Base_BizEntityStatus j on b.ID=j.id and j.BizEntityID='WFID' and j.userid='" + Context.UserID + "' where (e.roleid in (" + roles + ") or b.operatorid<>'') and workflowstate=" + (int)WorkflowState.Running + " and b.workflowactionstate=" + (int)WorkflowActionState.Unprocessed + "  and (b.operatorid is null or b.operatorid='' or b.operatorid='" + u.ID + "')  and h.id is null ";
                if (!string.IsNullOrEmpty(condition))
                    sSQL += " and " + condition;
             
                dt = DbAccess.Query(sSQL).Tables[0];
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    ProcessingWorkflow pw = CreateProcessingWorkflow(dt, i);
                    if (!detailIDHasExist(pws, pw.WorkflowInstanceDetailID))
                    {
                        // The delegator is stored in AccreditUser, and ProcessAction later writes
                        // it into the detail's accredituser column, so handled work records whom
                        // it was done for.
                        pw.AccreditUser = u.ID;
                        pw.AccreditUserName = u.Name;
                        if (pw.OrgSecurity)
                        {
                            // For delegated work, org security is judged by the delegator's
                            // managed users. The record is queried in its business table with the
                            // managed-user predicate, and any returned row keeps the entry.
                            BizInstance bizInstance = new BizInstance();
                            bizInstance.SetContext(Context);
                            // The primary data entity of the business entity supplies the table
                            // code used in the check query.
                            string dataEntityID=bizInstance.GetPrimaryDataEntityID(pw.BizEntityID);
                            
                            string managedUser = "";
                            // The returned text is used as an extra SQL predicate after "and". An
                            // empty result reduces the check to whether the record id exists.
                            managedUser = SqlCommon.GetManagedUserName("createby", pw.AccreditUser, dataEntityID, Context);
                            if (managedUser == "")
                                sSQL = "select id from " + bizInstance.GetDataEntityCode(dataEntityID) + " where id='" + pw.RowID + "' ";
                            else
                                sSQL = "select id from " + bizInstance.GetDataEntityCode(dataEntityID) + " where id='" + pw.RowID + "' and " + managedUser ;
                            DataSet ds = DbAccess.Query(sSQL);
                            if (ds.Tables[0].Rows.Count > 0)
                                pws.Add(pw);
                        }
                        else
                            pws.Add(pw);
                    }
                }
            }
            //获取竟指定操作者的任务，同样参与代理任务
            string toUsers = "'" + Context.UserID + "'";
            // Third pass: unprocessed steps that name the current user as operator and carry a
            // deliverby value. The Communication branch of ProcessAction writes such rows when a
            // step is sent for co-signing. No role or org-security check is applied to them.
            sSQL = @"select distinct a.workflowid,workflowname,messagedesc,a.bizentityid,a.id as workflowinstanceid,b.id as workflowinstancedetailid,rowid,b.workflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,WorkflowMessage,d.orgsecurity as ActionOrgSecurity  ,j.status from wf_workflowinstance a left join wf_workflowinstancedetail b on a.id=b.workflowinstanceid  inner join wf_workflow c on a.workflowid=c.id inner join wf_workflowaction d on b.workflowactionid=d.id  left join wf_workflowactionrole e on d.id=e.workflowactionid  left join base_user f on b.accredituser=f.userid  left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid  left join Base_BizEntityStatus j on b.ID=j.id and j.BizEntityID='WFID' and j.userid='" + Context.UserID + "' where workflowstate=" + (int)WorkflowState.Running + " and workflowactionstate=" + (int)WorkflowActionState.Unprocessed + "  and  operatorid in (" + toUsers + ") and (deliverby<>'' or deliverby is not null)";
            if (!string.IsNullOrEmpty(condition))
                sSQL += " and " + condition;
            // This query has no order by, so co-sign entries follow the database's row order after
            // the earlier entries.
            dt = DbAccess.Query(sSQL).Tables[0];
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                ProcessingWorkflow pw = CreateProcessingWorkflow(dt, i);
                if (!detailIDHasExist(pws, pw.WorkflowInstanceDetailID))
                {
                    pws.Add(pw);
                }
            }

            //获取一个代理也指给你的任务
            string fromUser = manager.GetUserFromAccredit(Context.UserID);
            // GetUserFromAccredit yields one user id whose co-sign steps are also shown, or an
            // empty string when there is none.
            if (fromUser != "")
            {
                toUsers = "'" + fromUser + "'";
                sSQL = @"select distinct a.workflowid,workflowname,messagedesc,a.bizentityid,a.id as workflowinstanceid,b.id as workflowinstancedetailid,rowid,b.workflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,WorkflowMessage,d.orgsecurity as ActionOrgSecurity  ,j.status from wf_workflowinstance a left join wf_workflowinstancedetail b on a.id=b.workflowinstanceid  inner join wf_workflow c on a.workflowid=c.id inner join wf_workflowaction d on b.workflowactionid=d.id  left join wf_workflowactionrole e on d.id=e.workflowactionid  left join base_user f on b.accredituser=f.userid  left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid  left join Base_BizEntityStatus j on b.ID=j.id and j.BizEntityID='WFID' and j.userid='" + Context.UserID + "' where workflowstate=" + (int)WorkflowState.Running + " and workflowactionstate=" + (int)WorkflowActionState.Unprocessed + "  and  operatorid in (" + toUsers + ") and (deliverby<>'' or deliverby is not null)";
                if (!string.IsNullOrEmpty(condition))
                sSQL += " and " + condition;
                dt = DbAccess.Query(sSQL).Tables[0];
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    ProcessingWorkflow pw = CreateProcessingWorkflow(dt, i);
                    if (!detailIDHasExist(pws, pw.WorkflowInstanceDetailID))
                    {
                        // The named operator moves to AccreditUser and the current user becomes
                        // OperatorID. Processing the entry then records the current user as acting
                        // on that operator's behalf.
                        pw.AccreditUser = pw.OperatorID;
                        pw.OperatorID = Context.UserID;
                        pws.Add(pw);
                    }
                }
            }
            return pws;
        }

        /// <summary>
        /// 获取最新的几条任务
        /// </summary>
        /// <param name="count"></param>
        /// <returns></returns>
        public IList<ProcessingWorkflow> GetAllProcessingWorkflow(int count)
        {
            // Runs the same four passes as the condition overload but stops once count entries are
            // collected, and takes no caller condition. In the first pass, org security is checked
            // per row against the business table. The size test runs after every examined row, so
            // a count of zero or less returns after the first row seen.
            IList<ProcessingWorkflow> pws = new List<ProcessingWorkflow>();
            string roles = "";
            foreach (Role r in Context.RoleList)
            {
                if (roles == "")
                    roles = "'" + r.RoleID + "'";
                else
                    roles = roles + ",'" + r.RoleID + "'";
            }
            if (roles == "")
                return pws;
            string sSQL = "";
            //一般权限
            sSQL = @"select distinct a.workflowid,workflowname,messagedesc,a.bizentityid,a.id as workflowinstanceid,b.id as workflowinstancedetailid,rowid,b.workflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,WorkflowMessage,d.orgsecurity as ActionOrgSecurity,a.createby  ,j.status from wf_workflowinstance a left join wf_workflowinstancedetail b on a.id=b.workflowinstanceid  inner join wf_workflow c on a.workflowid=c.id inner join wf_workflowaction d on b.workflowactionid=d.id  left join wf_workflowactionrole e on d.id=e.workflowactionid  left join base_user f on b.accredituser=f.userid  left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid  left join Base_BizEntityStatus j on b.ID=j.id and j.BizEntityID='WFID' and j.userid='" + Context.UserID + "' where (e.roleid in (" + roles + ") or b.operatorid<>'') and workflowstate=" + (int)WorkflowState.Running + " and workflowactionstate=" + (int)WorkflowActionState.Unprocessed + "  and (b.operatorid is null or b.operatorid='' or b.operatorid='" + Context.UserID + "')  and "+
            " b.workflowinstanceid+b.workflowactionid not in " +
            " (select workflowinstanceid+workflowactionid from wf_workflowinstancedetail where operatorid='" + Context.UserID + "' and (workflowactionstate=" + (int)WorkflowActionState.Allow + " or workflowactionstate=" + (int)WorkflowActionState.Reject + "))";

            // Handled steps are excluded with NOT IN on the concatenated instance and action ids.
            // This serves the same purpose as the h join in the other overload.
            sSQL += " order by b.startdate desc ";
           
            DataTable dt = DbAccess.Query(sSQL).Tables[0];
            //加先组织机构权限的权限控制，为了不影响效率，放在这里
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                ProcessingWorkflow pw = CreateProcessingWorkflow(dt, i);
                if (!detailIDHasExist(pws, pw.WorkflowInstanceDetailID))
                {
                    if (pw.OrgSecurity)
                    {
                        // Each org-secured row costs one query against the business table using
                        // the current user's managed-user predicate, instead of the in-memory
                        // dictionary used by the condition overload.
                        BizInstance bizInstance = new BizInstance();
                        bizInstance.SetContext(Context);
                        string dataEntityID = bizInstance.GetPrimaryDataEntityID(pw.BizEntityID);
                        string managedUser = "";
                        managedUser = SqlCommon.GetManagedUserName("createby", Context.UserID, dataEntityID, Context);
                        if (managedUser == "")
                            sSQL = "select id from " + bizInstance.GetDataEntityCode(dataEntityID) + " where id='" + pw.RowID + "' ";
                        else
                            sSQL = "select id from " + bizInstance.GetDataEntityCode(dataEntityID) + " where id='" + pw.RowID + "' and " + managedUser;
                        
                        DataSet ds = DbAccess.Query(sSQL);
                        if (ds.Tables[0].Rows.Count > 0)
                            pws.Add(pw);
                    }
                    else
                        pws.Add(pw);
                }
                // The limit is tested whether or not the row was added, so skipped duplicates and
                // filtered rows still reach the check.
                if (pws.Count >= count)
                    return pws;
            }
             
            //处理代理
            RoleRightManager manager = new RoleRightManager();
          
            foreach (User u in Context.AccreditFromUser)
            {
                roles = "";
                IList<Role> roles1 = manager.GetUserRole(u.ID);
                foreach (Role r in roles1)
                {
                    if (roles == "")
                        roles = "'" + r.RoleID + "'";
                    else
                        roles = roles + ",'" + r.RoleID + "'";
                }
                if (roles == "")
                    continue;
                // In this delegated pass, h is a derived table of the current user's details in
                // any state other than unprocessed. Any recorded handling of the same action by
                // the current user therefore hides the step, not only allow or reject.
                sSQL = @"select distinct a.workflowid,workflowname,messagedesc,a.bizentityid,a.id as workflowinstanceid,b.id as workflowinstancedetailid,rowid,b.workflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,WorkflowMessage,d.orgsecurity as ActionOrgSecurity,a.createby    ,j.status from wf_workflowinstance a left join wf_workflowinstancedetail b on a.id=b.workflowinstanceid  inner join wf_workflow c on a.workflowid=c.id inner join wf_workflowaction d on b.workflowactionid=d.id  left join wf_workflowactionrole e on d.id=e.workflowactionid  left join base_user f on b.accredituser=f.userid  left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid  left join (select workflowinstanceid,workflowactionid from wf_workflowinstancedetail  where operatorid='" + Context.UserID + "' and workflowactionstate<>" + (int)WorkflowActionState.Unprocessed + ") h on b.workflowinstanceid=h.workflowinstanceid and b.workflowactionid=h.workflowactionid  left join Base_BizEntityStatus j on b.ID=j.id and j.BizEntityID='WFID' and j.userid='" + Context.UserID + "' where (e.roleid in (" + roles + ") or b.operatorid<>'') and workflowstate=" + (int)WorkflowState.Running + " and (b.operatorid is null or b.operatorid='' or b.operatorid='" + u.ID + "')  and workflowactionstate=" + (int)WorkflowActionState.Unprocessed + "  and h.workflowinstanceid is null ";
                dt = DbAccess.Query(sSQL).Tables[0];
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    ProcessingWorkflow pw = CreateProcessingWorkflow(dt, i);
                    if (!detailIDHasExist(pws, pw.WorkflowInstanceDetailID))
                    {
                        pw.AccreditUser = u.ID;
                        pw.AccreditUserName = u.Name;
                        if (pw.OrgSecurity)
                        {
                            BizInstance bizInstance = new BizInstance();
                            bizInstance.SetContext(Context);
                            string dataEntityID = bizInstance.GetPrimaryDataEntityID(pw.BizEntityID);
                            string managedUser = "";
                            managedUser = SqlCommon.GetManagedUserName("createby",  pw.AccreditUser, dataEntityID, Context);
                            if (managedUser == "")
                                sSQL = "select id from " + bizInstance.GetDataEntityCode(dataEntityID) + " where id='" + pw.RowID + "' ";
                            else
                                sSQL = "select id from " + bizInstance.GetDataEntityCode(dataEntityID) + " where id='" + pw.RowID + "' and " + managedUser;
                            DataSet ds = DbAccess.Query(sSQL);
                            if (ds.Tables[0].Rows.Count > 0)
                                pws.Add(pw);
                        }
                        else
                            pws.Add(pw);
                    }
                    if (pws.Count >= count)
                        return pws;
                }
            }

            //获取竟指定操作者的任务，同样参与代理任务
            string toUsers = "'" + Context.UserID + "'";
            // Unlike the condition overload, this co-sign query inner-joins wf_workflowactionrole,
            // so a step whose action has no role rows is not listed.
            sSQL = @"select distinct a.workflowid,workflowname,messagedesc,a.bizentityid,a.id as workflowinstanceid,b.id as workflowinstancedetailid,rowid,b.workflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,WorkflowMessage,d.orgsecurity as ActionOrgSecurity  ,j.status from wf_workflowinstance a inner join wf_workflowinstancedetail b on a.id=b.workflowinstanceid  inner join wf_workflow c on a.workflowid=c.id inner join wf_workflowaction d on b.workflowactionid=d.id  inner join wf_workflowactionrole e on d.id=e.workflowactionid  left join base_user f on b.accredituser=f.userid  left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid  left join Base_BizEntityStatus j on b.ID=j.id and j.BizEntityID='WFID' and j.userid='" + Context.UserID + "' where workflowstate=" + (int)WorkflowState.Running + " and workflowactionstate=" + (int)WorkflowActionState.Unprocessed + "  and  operatorid in (" + toUsers + ") and (deliverby<>'' or deliverby is not null)";
            dt = DbAccess.Query(sSQL).Tables[0];
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                ProcessingWorkflow pw = CreateProcessingWorkflow(dt, i);
                if (!detailIDHasExist(pws, pw.WorkflowInstanceDetailID))
                {
                    pws.Add(pw);
                }
                // Reaching the limit returns at once, so the later passes are not queried at all.
                if (pws.Count >= count)
                    return pws;
            }

            //获取一个代理也指给你的任务
            string fromUser = manager.GetUserFromAccredit(Context.UserID);
            if (fromUser != "")
            {
                toUsers = "'" + fromUser + "'";
                sSQL = @"select distinct a.workflowid,workflowname,messagedesc,a.bizentityid,a.id as workflowinstanceid,b.id as workflowinstancedetailid,rowid,b.workflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,WorkflowMessage,d.orgsecurity as ActionOrgSecurity  ,j.status from wf_workflowinstance a inner join wf_workflowinstancedetail b on a.id=b.workflowinstanceid  inner join wf_workflow c on a.workflowid=c.id inner join wf_workflowaction d on b.workflowactionid=d.id  inner join wf_workflowactionrole e on d.id=e.workflowactionid  left join base_user f on b.accredituser=f.userid  left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid  left join Base_BizEntityStatus j on b.ID=j.id and j.BizEntityID='WFID' and j.userid='" + Context.UserID + "' where workflowstate=" + (int)WorkflowState.Running + " and workflowactionstate=" + (int)WorkflowActionState.Unprocessed + "  and  operatorid in (" + toUsers + ") and (deliverby<>'' or deliverby is not null)";
                dt = DbAccess.Query(sSQL).Tables[0];
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    ProcessingWorkflow pw = CreateProcessingWorkflow(dt, i);
                    if (!detailIDHasExist(pws, pw.WorkflowInstanceDetailID))
                    {
                        pw.AccreditUser = pw.OperatorID;
                        pw.OperatorID = Context.UserID;
                        pws.Add(pw);
                    }
                    if (pws.Count >= count)
                        return pws;
                }
            }
            return pws;
        }

         

        
        /// <summary>
        /// Loads one to-do entry by detail id with the same columns as the to-do queries. An
        /// unknown id gives an empty ProcessingWorkflow, not null. An action with several roles
        /// yields several joined rows; only row 0 is mapped, so RoleID is one of them.
        /// </summary>
        public ProcessingWorkflow GetProcessingWorkflow(string id)
        {
            string sSQL = @"select distinct a.workflowid,workflowname,messagedesc,a.bizentityid,a.id as workflowinstanceid,b.id as workflowinstancedetailid,rowid,b.workflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,WorkflowMessage,d.orgsecurity as ActionOrgSecurity  ,j.status from wf_workflowinstance a inner join wf_workflowinstancedetail b on a.id=b.workflowinstanceid  inner join wf_workflow c on a.workflowid=c.id inner join wf_workflowaction d on b.workflowactionid=d.id  left join wf_workflowactionrole e on d.id=e.workflowactionid  left join base_user f on b.accredituser=f.userid  left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid  left join Base_BizEntityStatus j on b.ID=j.id and j.BizEntityID='WFID' and j.userid='" + Context.UserID + "' where b.id=@id";

            ArrayList arl = new ArrayList();
            arl.Add(SqlCommon.CreateDataParameter("id", id));
            DataTable dt = DbAccess.Query(sSQL, arl).Tables[0];
            return CreateProcessingWorkflow(dt, 0);
        }
        #endregion
        /// <summary>
        /// 检查待办事项中流程待办事项中是否需要发送催办消息
        /// </summary>
        public void CheckProcessingWorkflow()
        {
            // Walks every user's to-do list and, for each step whose reminder is unsent, sends a
            // due-soon notice once StartDate plus (ActionTimeLimit − AlertTimeLimit) hours is
            // past. Example: a start at 08:00 with limit 24 and alert 4 gives 20 hours, so the
            // notice goes out from 04:00 the next day. Messages are inserted per step, but the
            // sent flags are written in one batch at the end.
            List<MessageSend> messageSends = new List<MessageSend>();
            WorkflowActionManager manager = new WorkflowActionManager();
            UserManager uManager = new UserManager();
            // Every user is loaded and each to-do list costs several queries, so the run time
            // grows with users times tasks.
            IList<User> users = uManager.GetAll();
            string sql = "";
            MessageSendManager mManager = new MessageSendManager();
            ArrayList sqls = new ArrayList();
            //获取每个用户的待办，比较催办时间，需要时发送
            foreach (User u in users)
            {

                // GetAllProcessingWorkflowByUser works for any user id, unlike
                // GetAllProcessingWorkflow, which always uses the context user.
                IList<ProcessingWorkflow> pws = GetAllProcessingWorkflowByUser(u.ID);
                foreach (ProcessingWorkflow pw in pws)
                {
                    // Steps already flagged are skipped before the action lookup.
                    if (!pw.TimeLimitMessageSent)
                    {
                        // The action supplies the time limits and the channels. A role step
                        // appears in every eligible user's list, and because the flag update is
                        // deferred, each of those users receives the notice in the same run.
                        WorkflowAction wa = manager.Get(pw.WorkflowActionID);
                        //流程开始时间+提示前的时间小于当前时间。由于如果设置了有效期，启动流程时已经做了处理，不会出现生效前发送的情况
                        if ((DateTime.Parse(pw.StartDate).AddHours((double)wa.ActionTimeLimit - (double)wa.AlertTimeLimit)).CompareTo(DateTime.Now) < 0)
                        {
                            //即时消息
                            if (wa.TimeLimitSendIM)
                            {
                                // IM notice: a system MessageSend addressed by user name. A
                                // base_message row is also inserted for the user, the business
                                // entity and the record.
                                MessageSend messageSend = new MessageSend();
                                messageSend.MessageType = MessageType.IM;
                                messageSend.PlanSendDate = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                messageSend.Content = pw.MessageDesc;
                                messageSend.Title = "审批任务将超期通知";
                                messageSend.FromAddress = "";
                                messageSend.SendBy = "System";
                                messageSend.UserName = "System";
                                messageSend.SystemMessage = true;
                                messageSend.MessageSendDetail = new List<MessageSendDetail>();
                                MessageSendDetail messageDetail = new MessageSendDetail();
                                messageDetail.ReceiveBy = u.Name;
                                messageSend.MessageSendDetail.Add(messageDetail);
                                messageSends.Add(messageSend);

                                // The description has its quotes doubled because it is spliced
                                // into the INSERT literal. The message id comes from
                                // SqlCommon.NewFieldID for base_message.messageid.
                                sql = "insert into base_message(messageid,messagecode,description,messagedate,bizentityid,keyvalue,userid,haveread) values ( '" +
                            SqlCommon.NewFieldID("base_message", "messageid") + "'," + (int)EnumMessageCode.即将超期的消息 + ",'审批任务将超期通知：" + pw.MessageDesc.Replace("'", "''") + "', '" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + pw.BizEntityID + "','" + pw.RowID + "','" + u.ID + "',0)";
                                DbAccess.Execute(sql);
                            }
                            if (wa.TimeLimitSendMail)
                            {
                                // Mail and SMS carry the same content but are addressed to the
                                // user's Email and Mobile fields, and they are not flagged as
                                // system messages.
                                MessageSend messageSend = new MessageSend();
                                messageSend.MessageType = MessageType.Email;
                                messageSend.PlanSendDate = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                messageSend.Content = pw.MessageDesc;
                                messageSend.Title = "审批任务将超期通知";
                                messageSend.FromAddress = "";
                                messageSend.SendBy = "System";
                                messageSend.UserName = "System";
                                messageSend.SystemMessage = false;
                                messageSend.MessageSendDetail = new List<MessageSendDetail>();
                                MessageSendDetail messageDetail = new MessageSendDetail();
                                messageDetail.ReceiveBy = u.Email;
                                messageSend.MessageSendDetail.Add(messageDetail);
                                messageSends.Add(messageSend);
                            }
                            if (wa.TimeLimitSendSMS)
                            {
                                MessageSend messageSend = new MessageSend();
                                messageSend.MessageType = MessageType.SMS;
                                messageSend.PlanSendDate = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                messageSend.Content = pw.MessageDesc;
                                messageSend.Title = "审批任务将超期通知";
                                messageSend.FromAddress = "";
                                messageSend.SendBy = "System";
                                messageSend.UserName = "System";
                                messageSend.SystemMessage = false;
                                messageSend.MessageSendDetail = new List<MessageSendDetail>();
                                MessageSendDetail messageDetail = new MessageSendDetail();
                                messageDetail.ReceiveBy = u.Mobile;
                                messageSend.MessageSendDetail.Add(messageDetail);
                                messageSends.Add(messageSend);
                            }
                            // InsertMessage runs once per qualifying step, even when no channel is
                            // enabled. The list is then replaced, so the next step starts empty.
                            mManager.InsertMessage(messageSends);
                            messageSends = new List<MessageSend>();
                            // The flag belongs to the detail, so after this batch runs, the
                            // reminder for the step is not sent again in later runs.
                            sqls.Add("update WF_WorkflowInstanceDetail set TimeLimitMessageSent=1 where id='" + pw.WorkflowInstanceDetailID + "'");
                        }
                    }
                }
            }
            // All flag updates run together after every user has been processed.
            if (sqls.Count > 0)
            {
                string[] sqlList =GetArray(sqls);
                DbAccess.Execute(sqlList);
            }
        }

        /// <summary>
        /// 获取用户的待处理的流程
        /// </summary>
        /// <returns></returns>
        public IList<ProcessingWorkflow> GetAllProcessingWorkflowByUser(string userID)
        {
            // Builds the to-do list for the given user id rather than the context user, as the
            // reminder job needs. The passes are: role tasks; timed role tasks credited to a
            // delegator; co-sign tasks; and co-sign tasks of the user's delegator. The status join
            // still filters on Context.UserID, so Status reflects the caller.
            IList<ProcessingWorkflow> pws = new List<ProcessingWorkflow>();
            string roles = "";
            RoleRightManager manager = new RoleRightManager();
            IList<Role> userRoles = manager.GetUserRole(userID);
            foreach (Role r in userRoles)
            {
                if (roles == "")
                    roles = "'" + r.RoleID + "'";
                else
                    roles = roles + ",'" + r.RoleID + "'";
            }
            if (roles == "")
                return pws;
            string sSQL = "";
            sSQL = "select a.id from base_org a left join base_user b on a.orgid=b.orgid where b.userid='" + userID + "'";
            DataSet ds = DbAccess.Query(sSQL);
            string orgID = ds.Tables[0].Rows.Count > 0 ? ds.Tables[0].Rows[0][0].ToString() : "";
            


            //优化执行效率，将待办事项的查询验证单据组织权限的方式由先SQL验证单据组织结构权限再处理任务的方式，改为处理任务，最后统一验证单据组织结构权限
            sSQL = @"select distinct a.workflowid,workflowname,messagedesc,a.bizentityid,a.id as workflowinstanceid,b.id as workflowinstancedetailid,rowid,b.workflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,WorkflowMessage,d.orgsecurity as ActionOrgSecurity,a.createby  ,j.status from wf_workflowinstance a inner join wf_workflowinstancedetail b on a.id=b.workflowinstanceid  inner join wf_workflow c on a.workflowid=c.id inner join wf_workflowaction d on b.workflowactionid=d.id  inner join wf_workflowactionrole e on d.id=e.workflowactionid  left join base_user f on b.accredituser=f.userid  left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid  left join Base_BizEntityStatus j on b.ID=j.id and j.BizEntityID='WFID' and j.userid='" + Context.UserID + "' where (e.roleid in (" + roles + ") or b.operatorid<>'') and workflowstate=" + (int)WorkflowState.Running + " and workflowactionstate=" + (int)WorkflowActionState.Unprocessed + "  and (b.operatorid is null or b.operatorid='' or b.operatorid='" + userID + "')  and "+
            " b.workflowinstanceid+b.workflowactionid not in " +
            " (select workflowinstanceid+workflowactionid from wf_workflowinstancedetail where operatorid='" + userID + "' and (workflowactionstate=" + (int)WorkflowActionState.Allow + " or workflowactionstate=" + (int)WorkflowActionState.Reject + "))"+
            " order by b.startdate desc ";
            // First pass: unprocessed role steps for userID, newest first, with actions already
            // handled by userID excluded through the concatenated-id NOT IN.
            DataTable dt = DbAccess.Query(sSQL).Tables[0];
            //加先组织机构权限的权限控制，为了不影响效率，放在这里
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                ProcessingWorkflow pw = CreateProcessingWorkflow(dt, i);
                // Org-secured steps are kept only when the business row passes userID's
                // managed-user predicate, checked with one query per row.
                if (pw.OrgSecurity)
                {
                    BizInstance bizInstance = new BizInstance();
                    bizInstance.SetContext(Context);
                    string dataEntityID = bizInstance.GetPrimaryDataEntityID(pw.BizEntityID);
                    string managedUser = "";
                    managedUser = SqlCommon.GetManagedUserName("createby", userID, dataEntityID, Context);
                    if (managedUser == "")
                        sSQL = "select id from " + bizInstance.GetDataEntityCode(dataEntityID) + " where id='" + pw.RowID + "' ";
                    else
                        sSQL = "select id from " + bizInstance.GetDataEntityCode(dataEntityID) + " where id='" + pw.RowID + "' and " + managedUser ;
                    ds = DbAccess.Query(sSQL);
                    if (ds.Tables[0].Rows.Count > 0)
                        pws.Add(pw);
                }
                else
                    pws.Add(pw);
            }

            #region 获取设置了时限的角色任务
            // Second pass: the same roles, but only actions with both ActionTimeLimit and
            // AlertTimeLimit above zero. Entries are added only when someone has delegated to
            // userID, and that delegator becomes AccreditUser.
            roles = "";
            foreach (Role r in userRoles)
            {
                if (roles == "")
                    roles = "'" + r.RoleID + "'";
                else
                    roles = roles + ",'" + r.RoleID + "'";
            }
            if (roles != "")
            {
                sSQL = @"select distinct a.workflowid,workflowname,messagedesc,a.bizentityid,a.id as workflowinstanceid,b.id as workflowinstancedetailid,rowid,b.workflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,WorkflowMessage,d.orgsecurity as ActionOrgSecurity,a.createby    ,j.status from wf_workflowinstance a inner join wf_workflowinstancedetail b on a.id=b.workflowinstanceid  inner join wf_workflow c on a.workflowid=c.id inner join wf_workflowaction d on b.workflowactionid=d.id  inner join wf_workflowactionrole e on d.id=e.workflowactionid  left join base_user f on b.accredituser=f.userid  left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid  left join Base_BizEntityStatus j on b.ID=j.id and j.BizEntityID='WFID' and j.userid='" + Context.UserID + "' where d.ActionTimeLimit>0 and d.AlertTimeLimit>0 and e.roleid in (" + roles + ") and workflowstate=" + (int)WorkflowState.Running + " and workflowactionstate=" + (int)WorkflowActionState.Unprocessed + "  and b.workflowinstanceid+b.workflowactionid not in  (select workflowinstanceid+workflowactionid from wf_workflowinstancedetail where operatorid='" + userID + "' and workflowactionstate<>" + (int)WorkflowActionState.Unprocessed + ")";
                dt = DbAccess.Query(sSQL).Tables[0];
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    ProcessingWorkflow pw = CreateProcessingWorkflow(dt, i);
                    if (!detailIDHasExist(pws, pw.WorkflowInstanceDetailID))
                    {
                        // The delegator lookup depends only on userID but is repeated for each
                        // row. A null result skips the row.
                        User accreditUser=GetAccreditUser(userID);
                        if (accreditUser == null) continue;
                        pw.AccreditUser = accreditUser.ID;
                        pw.AccreditUserName = accreditUser.Name;
                        if (pw.OrgSecurity)
                        {
                            BizInstance bizInstance = new BizInstance();
                            bizInstance.SetContext(Context);
                            string dataEntityID = bizInstance.GetPrimaryDataEntityID(pw.BizEntityID);
                            string managedUser = "";
                            managedUser = SqlCommon.GetManagedUserName("createby", pw.AccreditUser, dataEntityID, Context);
                            if (managedUser == "")
                                sSQL = "select id from " + bizInstance.GetDataEntityCode(dataEntityID) + " where id='" + pw.RowID + "' ";
                            else
                                sSQL = "select id from " + bizInstance.GetDataEntityCode(dataEntityID) + " where id='" + pw.RowID + "' and " + managedUser;
                            ds = DbAccess.Query(sSQL);
                            if (ds.Tables[0].Rows.Count > 0)
                                pws.Add(pw);
                        }
                        else
                            pws.Add(pw);
                         
                    }
                }
            }
            //获取竟指定操作者的任务，同样参与代理任务
            string toUsers = "'" + userID + "'";
            // Third pass: co-sign steps naming userID as operator, added without role or
            // org-security checks.
            sSQL = @"select distinct a.workflowid,workflowname,messagedesc,a.bizentityid,a.id as workflowinstanceid,b.id as workflowinstancedetailid,rowid,b.workflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,WorkflowMessage,d.orgsecurity as ActionOrgSecurity  ,j.status from wf_workflowinstance a inner join wf_workflowinstancedetail b on a.id=b.workflowinstanceid  inner join wf_workflow c on a.workflowid=c.id inner join wf_workflowaction d on b.workflowactionid=d.id  inner join wf_workflowactionrole e on d.id=e.workflowactionid  left join base_user f on b.accredituser=f.userid  left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid  left join Base_BizEntityStatus j on b.ID=j.id and j.BizEntityID='WFID' and j.userid='" + Context.UserID + "' where workflowstate=" + (int)WorkflowState.Running + " and workflowactionstate=" + (int)WorkflowActionState.Unprocessed + "  and  operatorid in (" + toUsers + ") and (deliverby<>'' or deliverby is not null)";
            dt = DbAccess.Query(sSQL).Tables[0];
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                ProcessingWorkflow pw = CreateProcessingWorkflow(dt, i);
                if (!detailIDHasExist(pws, pw.WorkflowInstanceDetailID))
                {
                    pws.Add(pw);
                }
            }


            //获取一个代理也指给你的任务
            string fromUser = manager.GetUserFromAccredit(userID);
            // Fourth pass: co-sign steps of the user who delegated to userID. They are reassigned
            // to userID, with the original operator kept in AccreditUser.
            if (fromUser != "")
            {
                toUsers = "'" + fromUser + "'";
                sSQL = @"select distinct a.workflowid,workflowname,messagedesc,a.bizentityid,a.id as workflowinstanceid,b.id as workflowinstancedetailid,rowid,b.workflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,WorkflowMessage,d.orgsecurity as ActionOrgSecurity  ,j.status from wf_workflowinstance a inner join wf_workflowinstancedetail b on a.id=b.workflowinstanceid  inner join wf_workflow c on a.workflowid=c.id inner join wf_workflowaction d on b.workflowactionid=d.id  inner join wf_workflowactionrole e on d.id=e.workflowactionid  left join base_user f on b.accredituser=f.userid  left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid  left join Base_BizEntityStatus j on b.ID=j.id and j.BizEntityID='WFID' and j.userid='" + Context.UserID + "' where workflowstate=" + (int)WorkflowState.Running + " and workflowactionstate=" + (int)WorkflowActionState.Unprocessed + "  and  operatorid in (" + toUsers + ") and (deliverby<>'' or deliverby is not null)";
                dt = DbAccess.Query(sSQL).Tables[0];
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    ProcessingWorkflow pw = CreateProcessingWorkflow(dt, i);
                    if (!detailIDHasExist(pws, pw.WorkflowInstanceDetailID))
                    {
                        pw.AccreditUser = pw.OperatorID;
                        pw.OperatorID = userID;
                        pws.Add(pw);
                    }
                }
            }
            #endregion
            return pws;
        }




        /// <summary>
        /// 获取将任务委托给指定用户的委托人
        /// </summary>
        /// <param name="toUserID"></param>
        /// <returns></returns>
        private User GetAccreditUser(string toUserID)
        {
            // Returns the first delegation to toUserID that is active and starts at or before now,
            // comparing start dates as yyyy-MM-dd HH:mm:ss text. The User built carries only the
            // id and name. Returns null when there is no such delegation.
            string sSQL = "select b.userid,b.username from base_roleaccredit a left join base_user b on a.fromuserid=b.userid " +
                " where touserid=@toUserID and isactivity=1 and startdate<='" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'";
            ArrayList arl = new ArrayList();
            arl.Add(SqlCommon.CreateDataParameter("toUserID", toUserID));
            DataSet ds = DbAccess.Query(sSQL, arl);
            if (ds.Tables[0].Rows.Count > 0)
                return new User(ds.Tables[0].Rows[0][0].ToString(), ds.Tables[0].Rows[0][1].ToString(), "", "", false, "", "", true, "", "", "", 0, "");
            else
                return null;
        }

        /// <summary>
        /// 列表中是否已经有该节点实例
        /// </summary>
        private bool detailIDHasExist(IList<ProcessingWorkflow> pws, string id)
        {
            // Linear scan comparing detail ids as strings. Deduplicating a pass of n entries
            // therefore costs O(n²) comparisons.
            for (int i = 0; i < pws.Count; i++)
            {
                if (pws[i].WorkflowInstanceDetailID == id)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 建立ProcessingWorkflow的对象
        /// </summary>
        private ProcessingWorkflow CreateProcessingWorkflow(DataTable dt, int i)
        {
            // Maps one row of any to-do query into a ProcessingWorkflow and, as a side effect,
            // stores a missing instance summary. An empty table returns a blank object, which is
            // why GetProcessingWorkflow does not return null. Columns are read by name, so every
            // calling query must select them. ActionOrgSecurity and Status are optional and tested
            // with Columns.Contains.
            BizInstance bizInstance = new BizInstance();
            bizInstance.SetContext(Context);
            ProcessingWorkflow pw = new ProcessingWorkflow();
            if (dt.Rows.Count == 0)
                return pw;
            pw.BizEntityID = dt.Rows[i]["BizEntityID"].ToString();
            // ID and WorkflowID both receive the workflow id.
            pw.ID = dt.Rows[i]["workflowid"].ToString();
            pw.RowID = dt.Rows[i]["rowid"].ToString();
            // messagedesc is the workflow's summary template. It is kept only until the stored
            // WorkflowMessage or its evaluated value replaces it.
            pw.MessageDesc = dt.Rows[i]["MessageDesc"].ToString();
            pw.WorkflowID = dt.Rows[i]["WorkflowID"].ToString();
            pw.WorkflowActionName = dt.Rows[i]["ActionName"].ToString();
            pw.WorkflowInstanceID = dt.Rows[i]["WorkflowInstanceID"].ToString();
            //摘要未生成时，按摘要定义取值并保存
            if (dt.Rows[i]["WorkflowMessage"] == null || dt.Rows[i]["WorkflowMessage"].ToString() == "")
            {
                // With no stored summary, the template is evaluated against the business record
                // and the result is saved to the instance, so later reads take the stored text. A
                // null evaluation leaves the template text itself as the summary, and that text is
                // saved.
                object o = bizInstance.GetDataField(pw.BizEntityID, pw.RowID, pw.MessageDesc);
                if (o != null)
                    pw.MessageDesc = o.ToString();
                // GetLength counts non-ASCII characters as two. At 8000 or more, the text is cut
                // to its first 8000 characters before saving.
                if (GetLength(pw.MessageDesc) >= 8000)
                    pw.MessageDesc = pw.MessageDesc.Substring(0, 8000);
                // Quotes are doubled for the SQL literal. The update repeats on every read until
                // the stored column is non-empty.
                string sql = "update wf_workflowinstance set WorkflowMessage='" + pw.MessageDesc.Replace("'", "''") + "' where id='" + pw.WorkflowInstanceID + "' ";
                DbAccess.Execute(sql);
            }
            else
                pw.MessageDesc = dt.Rows[i]["WorkflowMessage"].ToString();
            pw.Name = dt.Rows[i]["workflowname"].ToString();
            pw.WorkflowActionID = dt.Rows[i]["WorkflowActionID"].ToString();
            pw.WorkflowInstanceDetailID = dt.Rows[i]["WorkflowInstanceDetailID"].ToString();
            pw.AccreditUser = dt.Rows[i]["AccreditUser"].ToString();
            pw.AccreditUserName = dt.Rows[i]["AccreditUserName"].ToString();
            pw.RoleID = dt.Rows[i]["RoleID"].ToString();
            pw.DeliverBy = dt.Rows[i]["DeliverBy"].ToString();
            pw.OperatorID = dt.Rows[i]["operatorid"].ToString();
            pw.StartDate = dt.Rows[i]["StartDate"].ToString();
            // Bit columns print as "True" or "False", hence the text comparison without regard to
            // case. A null prints empty and gives false.
            pw.TimeLimitMessageSent = dt.Rows[i]["TimeLimitMessageSent"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase);
            // OrgSecurity is taken only from the action-level flag. Queries without an
            // ActionOrgSecurity column leave it false.
            if (dt.Columns.Contains("ActionOrgSecurity"))
            {
                if (dt.Rows[i]["ActionOrgSecurity"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase))
                    pw.OrgSecurity = true;
            }
            // Status is the current user's own mark for this detail from Base_BizEntityStatus
            // through the j join. Queries without that column leave it unset.
            if (dt.Columns.Contains("Status"))
                pw.Status = SqlCommon.GetString(dt.Rows[i]["Status"]);
            return pw;
        }

        /// <summary>
        /// 获取字符串长度，非ASCII字符按两个计算
        /// </summary>
        public static int GetLength(string str)
        {
            // ASCIIEncoding turns every character outside 0–127 into '?', byte 63. Those
            // characters count 2 and all others count 1. Example: "ab" followed by two Chinese
            // characters gives 1+1+2+2 = 6. A literal '?' also encodes to 63 and counts 2.
            if (str.Length == 0)
                return 0;
            ASCIIEncoding ascii = new ASCIIEncoding();
            int length = 0;
            byte[] bytes = ascii.GetBytes(str);
            for (int i = 0; i < bytes.Length; i++)
            {
                if (bytes[i] == 63)
                    length += 2;
                else
                    length++;
            }
            return length;
        }

        /// <summary>
        /// 单据是否已经提交过流程
        /// </summary>
        public bool RowHasCommitted(string bizEntityID, string keyValue)
        {
            // True when any instance of the record has a state numerically greater than
            // WorkflowState.Stop, so the result depends on the enum's numeric order.
            string sSQL = "select a.id as workflowinstanceid,* from wf_workflowinstance a left join wf_workflow b on a.workflowid=b.id  where a.bizentityid=@bizEntityID and rowid=@keyValue and workflowstate>" + (int)WorkflowState.Stop;
            ArrayList arl = new ArrayList();
            arl.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
            arl.Add(SqlCommon.CreateDataParameter("keyValue", keyValue));
            DataTable dt = DbAccess.Query(sSQL, arl).Tables[0];
            if (dt.Rows.Count > 0)
                return true;
            else
                return false;
        }

        /// <summary>
        /// 由流程定义生成流程对象
        /// </summary>
        public SequentialWorkflowActivity CreateWorkflow(string xoml)
        {
            // Deserializes the XOML text with WorkflowMarkupSerializer and casts the root to
            // SequentialWorkflowActivity, so a different root type fails the cast. The instance
            // created on this line is overwritten by the deserialized tree.
            SequentialWorkflowActivity workflow = new SequentialWorkflowActivity();
            // The using block disposes the XmlReader after deserialization. The StringReader
            // beneath it is not disposed by the using block.
            using (XmlReader reader = XmlReader.Create(new StringReader(xoml)))
            {
                WorkflowMarkupSerializer serializer = new WorkflowMarkupSerializer();
                workflow = (SequentialWorkflowActivity)serializer.Deserialize(reader);
            }
            return workflow;
        }

        /// <summary>
        /// Copies the ArrayList of SQL strings, in order, into the string array that
        /// DbAccess.Execute takes for a batch.
        /// </summary>
        private string[] GetArray(ArrayList listSQL)
        {
            string[] sqls = new string[listSQL.Count];
            for (int i = 0; i < listSQL.Count; i++)
            {
                sqls[i] = listSQL[i].ToString();
            }
            return sqls;
        }

        /// <summary>
        /// 提交单据，启动流程
        /// </summary>
        public string CommitRow(string bizEntityID, string keyValue, string workflowFileName)
        {
            // Starts a workflow for a business record. It loads the workflow bound to bizEntityID,
            // resolves the first processable step, and inserts the instance and that step in one
            // batch. Then it auto-allows the step when the submitter would handle it, or notifies
            // the step's handlers. When no step applies, it approves the record outright and marks
            // the instance complete. Returns an empty string on success or an error text.
            bool accredited = false;
            string toUser = "";
            List<string> actionRoleIDs = new List<string>();
            WorkflowManager wManager = new WorkflowManager();
            Workflow workflow = wManager.GetWorkflowFromBizEntity(bizEntityID);
            // A missing workflow or definition returns 流程不存在 before anything is written.
            if (workflow == null || workflow.Xoml == null)
                return "流程不存在";
            SequentialWorkflowActivity wa = CreateWorkflow(workflow.Xoml);
            // Two slots: the instance insert and the first-step insert.
            string[] sqlList = new string[2];
            string workflowInstanceID = "";
            string workflowInstanceDetailID = "";
            if (wa.Activities.Count > 0)
            {
                // The instance id and summary are prepared only when the definition has at least
                // one top-level activity.
                workflowInstanceID = SqlCommon.NewID("wf_workflowinstance");
                BizInstance bizInstance = new BizInstance();
                bizInstance.SetContext(Context);
                // The workflow's MessageDesc template is evaluated once and stored as
                // WorkflowMessage with its quotes doubled, so CreateProcessingWorkflow can read it
                // instead of rebuilding it.
                object o = bizInstance.GetDataField(bizEntityID, keyValue, workflow.MessageDesc);
                string message = "";
                if (o != null)
                    message = o.ToString().Replace("'", "''");
                // createby stores Context.UserName. GetProcessingDoc and related queries compare
                // it with user names, and GetCreator lookups map it back to a user.
                sqlList[0] = "insert into wf_workflowinstance (id,workflowid,bizentityid,rowid,workflowstate,createby,WorkflowMessage) values  ('" + workflowInstanceID + "','" + workflow.ID + "','" + workflow.BizEntityID + "','" + keyValue + "'," + (int)WorkflowState.Running + ",'" + Context.UserName + "','" + message + "') ";
                // Resolves the first activity to a real node, evaluating IfElse branch conditions
                // against the record, so a leading condition can choose which step comes first or
                // skip steps.
                Activity firstAction = GetProcessableAction(wa.Activities[0], workflow.ID, bizEntityID, keyValue);
                if (firstAction != null)
                {
                    WorkflowActionManager aManager = new WorkflowActionManager();
                    // The activity name links the XOML node to its WorkflowAction row for this
                    // workflow. If no row exists, the method returns before anything is written.
                    WorkflowAction action = aManager.Get(workflow.ID, firstAction.Name);
                    if (action == null)
                        return firstAction.Name + " 节点不存在";
                    workflowInstanceDetailID = SqlCommon.NewID("wf_workflowinstancedetail");
                    // An action with an OperatorVar names one operator taken from the record.
                    // Otherwise operatorid is empty and the step is open to the action's roles.
                    string operatorID = GetOperatorID(action, bizEntityID, keyValue);
                    // The step is inserted unprocessed with the current time as StartDate, which
                    // CheckProcessingWorkflow later uses as the start of the reminder clock.
                    sqlList[1] = "insert into wf_workflowinstancedetail ( id,workflowinstanceid,workflowactionid,workflowactionstate,startdate ,operatorid) values ('" + workflowInstanceDetailID + "','" + workflowInstanceID + "','" + action.ID + "'," + (int)WorkflowActionState.Unprocessed + ",'" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + operatorID + "')";
                    accredited = true;
                    toUser = operatorID;
                    // The action's roles are kept for the auto-allow check after the batch.
                    actionRoleIDs = action.RoleID;
                }
            }
            // Both inserts run before any follow-up, so GetProcessingWorkflow and ProcessAction
            // below can read the new detail.
            DbAccess.Execute(sqlList);
            // If the submitter is the named operator, or the step is unassigned and one of the
            // submitter's roles is on the action, the step is allowed at once through
            // ProcessAction with the result 同意.
            if (accredited)
            {
                //第一个节点由提交人处理时自动通过
                if (Context.UserID == toUser || (toUser == "" && RoleInAction(Context.RoleList, actionRoleIDs)))
                    ProcessAction(GetProcessingWorkflow(workflowInstanceDetailID), WorkflowActionState.Allow, "同意");
                else
                {
                    // Otherwise, the handlers of the new step are told through
                    // ProcessingTaskMessage.
                    ProcessingWorkflow pw = GetProcessingWorkflow(workflowInstanceDetailID);
                    UserMessageManager userMessageManager = new UserMessageManager();
                    userMessageManager.SetContext(Context);
                    userMessageManager.ProcessingTaskMessage(pw);
                }
            }
            else
            {
                // With no processable step, the record is approved directly. An empty
                // ApproveRecord result returns 审核出错 and leaves the instance in Running.
                BizInstance bizInstance = new BizInstance();
                bizInstance.SetContext(Context);
                string approveResult = bizInstance.ApproveRecord(bizEntityID, keyValue);
                if (approveResult == "")
                    return "审核出错";
                // Completion is written only after ApproveRecord succeeds.
                bizInstance.Execute("update wf_workflowinstance set workflowstate=" + (int)WorkflowState.Complete + " where id='" + workflowInstanceID + "'");
            }
            return "";
        }

        /// <summary>
        /// 获取节点指定的操作者
        /// </summary>
        public string GetOperatorID(WorkflowAction wa, string bizEntityID, string keyValue)
        {
            // No action, or no OperatorVar, gives an empty operator. The step is then role-based.
            if (wa == null || wa.OperatorVar == "")
                return "";
            return GetOperatorID(wa.OperatorVar, bizEntityID, keyValue);
        }

        /// <summary>
        /// 由单据变量获取操作者
        /// </summary>
        public string GetOperatorID(string operatorVar, string bizEntityID, string keyValue)
        {
            // Resolves an operator id from a variable of the form [Entity].[Column]. The entity is
            // the text between the first character and the first ']'. The column runs from three
            // characters after that ']' up to the last character. Example: "[E].[C]": the first
            // ']' is at index 2, so the entity is Substring(1,1) = "E", and Substring(5) = "C]"
            // loses its last character to give "C".
            DataColumnManager dcManager = new DataColumnManager();
            string entityName = operatorVar.Substring(1, operatorVar.IndexOf(']') - 1);
            string columnName = operatorVar.Substring(operatorVar.IndexOf(']') + 3);
            columnName = columnName.Substring(0, columnName.Length - 1);
            // An entity part with an underscore, E_R, means column R of entity E refers to another
            // entity. The operator is then read from the referenced row instead of the business
            // row.
            string[] names = entityName.Split('_');
            if (names.Length > 1)
            {
                // This column supplies RsEntityName and RsColumn, which identify the referenced
                // entity and its key column.
                Pelleren.DataAccess.DataColumn column = dcManager.GetByName(names[0], names[1]);
                BizInstance bizInstance = new BizInstance();
                bizInstance.SetContext(Context);
                BizDataManager bdManager = new BizDataManager();
                BizData bd = bdManager.GetPrimaryEntity(bizEntityID);
                // First, the reference value is read from the primary business table row whose ID
                // is keyValue.
                object value = bizInstance.GetColumnValueByCode(bd.DataEntityCode, column.Code, "ID", keyValue);
                // Then the column named columnName is found in the referenced entity. If that
                // entity has no such column, the result is an empty operator.
                Pelleren.DataAccess.DataColumn rsColumn = dcManager.GetByName(column.RsEntityName, columnName);
                if (rsColumn != null)
                {
                    // The operator is read from the referenced row whose RsColumn equals the
                    // reference value's text.
                    object operatorID = bizInstance.GetColumnValue(rsColumn.DataEntityID, rsColumn.ID, column.RsColumn, value.ToString());
                    return operatorID.ToString();
                }
                else
                    return "";
            }
            else
            {
                // In the plain form, the operator is the column value itself on the primary
                // business row.
                Pelleren.DataAccess.DataColumn column = dcManager.GetByName(entityName, columnName);
                BizInstance bizInstance = new BizInstance();
                bizInstance.SetContext(Context);
                BizDataManager bdManager = new BizDataManager();
                BizData bd = bdManager.GetPrimaryEntity(bizEntityID);
                object value = bizInstance.GetColumnValueByCode(bd.DataEntityCode, column.Code, "ID", keyValue);
                return value.ToString();
            }
        }
        /// <summary>
        /// 当前的用户是不是已经审批过
        /// </summary>
        /// <param name="id"></param>
        /// <param name="userID"></param>
        /// <returns></returns>
        private bool UserHasApproved(string id, string userID)
        {
            // True when userID has a detail on this instance with workflowactionstate 1.
            // ProcessAction uses it to auto-handle a new step whose operator already has such a
            // row.
            string sSQL = "select operatorid from wf_workflowinstancedetail  where workflowinstanceid=@id and workflowactionstate=1 and operatorid=@userID";

            ArrayList arl = new ArrayList();
            arl.Add(SqlCommon.CreateDataParameter("id", id));
            arl.Add(SqlCommon.CreateDataParameter("userID", userID));

            DataSet ds = DbAccess.Query(sSQL, arl);
            if (ds.Tables[0].Rows.Count > 0)
                return true;
            else
                return false;
        }
        /// <summary>
        /// 对流程进行一个动作
        /// 首先要判断当前流程instance的状态，若不是running状态，则抛出异常
        /// 然后取得审批实例，更新当前节点，并记录审批日志
        /// 最后跳到下一个节点
        /// 如果流程已经处理过，则返回true  否则返回false
        /// </summary>
        /// <param name="processingWorkflow"></param>
        /// <param name="workflowActionState"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public bool ProcessAction(ProcessingWorkflow processingWorkflow, WorkflowActionState workflowActionState, string result)
        {
            // Applies allow, reject or co-sign to one pending step. It records the handler on the
            // current detail, then by state inserts a follow-up detail, moves to the next node, or
            // completes or stops the instance. It queues output writes into the business record
            // and runs everything as one batch, then may recurse to auto-handle the next step and
            // sends notices. Returns false only when the step was already handled, otherwise true.
            bool flag = false;
            // Prevents double handling: a step that is no longer unprocessed is left alone, unless
            // the result is the administrator forced-return text 系统管理员强制退回.
            if (GetWorkflowInstanceDetail(processingWorkflow.WorkflowInstanceDetailID).WorkflowActionState != WorkflowActionState.Unprocessed && result != "系统管理员强制退回")
                return false;
            WorkflowInstance wi = GetWorkflowInstance(processingWorkflow.WorkflowInstanceID);
            // A stopped instance means the submitter withdrew it, so the action is refused with an
            // exception asking the user to refresh.
            if (wi != null && wi.WorkflowState==WorkflowState.Stop)
            {
                throw new Exception("该单据已经被提交人撤回，请取消此操作，并刷新待办事项！");
            }
            
            bool accredited = false;
            string nextWorkflowInstanceDetailID = "";
            string toUser = "";
            List<string> actionRoleIDs = new List<string>();
            WorkflowManager wManager = new WorkflowManager();
            WorkflowActionManager aManager = new WorkflowActionManager();
            Workflow workflow = wManager.GetWorkflowFromBizEntity(processingWorkflow.BizEntityID);
            // The definition tree is rebuilt from XOML on every call so the next node can be
            // located by name.
            SequentialWorkflowActivity wa = CreateWorkflow(workflow.Xoml);
            BizInstance bizInstance = new BizInstance();
            bizInstance.SetContext(Context);
            ArrayList sqlList = new ArrayList();
            // Automatic self-submit steps are recorded under the record's creator, found by user
            // name, instead of the context user.
            if (result == "自己提交的单据，系统自动跳转")
            {
                string creator = bizInstance.GetCreator(processingWorkflow.BizEntityID, processingWorkflow.RowID);

                UserManager uManager = new UserManager();

                User u = uManager.GetByName(creator);
                // AccreditUser from the to-do entry is written too, so delegated work keeps its
                // delegator. The result text has its quotes doubled.
                sqlList.Add("update wf_workflowinstancedetail set operatorid='" + u.ID + "', result='" + result.Replace("'", "''") + "',operatedate='" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "', workflowactionstate=" + (int)(workflowActionState) + ",accredituser='" + processingWorkflow.AccreditUser + "'  where id='" + processingWorkflow.WorkflowInstanceDetailID + "'");
            }
            else
                sqlList.Add("update wf_workflowinstancedetail set operatorid='" + Context.UserID + "', result='" + result.Replace("'", "''") + "',operatedate='" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "', workflowactionstate=" + (int)(workflowActionState) + ",accredituser='" + processingWorkflow.AccreditUser + "'  where id='" + processingWorkflow.WorkflowInstanceDetailID + "'");
            // Only Reject, Allow and Communication have branches. Any other state only updates the
            // current detail before notices are sent.
            switch (workflowActionState)
            {
                //退回，
                case WorkflowActionState.Reject:
                    // A reject must carry a reason. This throws before anything has been executed.
                    if (result == "")
                        throw new Exception("必须填入拒绝原因");
                    //还有签呈单人未处理完,应该
                    if (!string.IsNullOrEmpty(processingWorkflow.DeliverBy))
                    {
                        // A non-empty DeliverBy marks a co-sign request. Rejecting it returns the
                        // step to its action as a new unprocessed detail, with the OperatorVar
                        // operator resolved again, instead of stopping the instance.
                        nextWorkflowInstanceDetailID = SqlCommon.NewID("wf_workflowinstancedetail");
                        string operatorID = GetOperatorID(aManager.Get(processingWorkflow.WorkflowActionID), processingWorkflow.BizEntityID, processingWorkflow.RowID);
                        sqlList.Add("insert into wf_workflowinstancedetail ( id,workflowinstanceid,workflowactionid,workflowactionstate,StartDate,operatorid ) values ('" + nextWorkflowInstanceDetailID + "','" + processingWorkflow.WorkflowInstanceID + "','" + processingWorkflow.WorkflowActionID + "'," + (int)WorkflowActionState.Unprocessed + ",'" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + operatorID + "')");
                    }
                    //否则退回整个流程
                    else
                    {
                        // A regular reject stops the whole instance. In the administrator
                        // forced-return case with an empty detail id, a rejected detail attributed
                        // to admin is also inserted so the history shows it.
                        sqlList.Add("update wf_workflowinstance set workflowstate=" + (int)WorkflowState.Stop + " where id='" + processingWorkflow.WorkflowInstanceID + "'");
                        if (processingWorkflow.WorkflowInstanceDetailID == "" && result == "系统管理员强制退回")
                        {
                            nextWorkflowInstanceDetailID = SqlCommon.NewID("wf_workflowinstancedetail");
                            sqlList.Add("insert into wf_workflowinstancedetail ( id,workflowinstanceid,workflowactionid,workflowactionstate,StartDate,operatorid,operatedate,result ) values ('" + nextWorkflowInstanceDetailID + "','" + processingWorkflow.WorkflowInstanceID + "','" + processingWorkflow.WorkflowActionID + "'," + (int)WorkflowActionState.Reject + ",'" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','admin','" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + result.Replace("'", "''") + "')");
                        }
                    }
                    break;
                //通过
                case WorkflowActionState.Allow:
                    
                    //还有签呈单人未处理完,应该
                    if (!string.IsNullOrEmpty(processingWorkflow.DeliverBy))
                    {
                        // Allowing a co-sign request likewise hands the step back to its action as
                        // a new unprocessed detail.
                        nextWorkflowInstanceDetailID = SqlCommon.NewID("wf_workflowinstancedetail");
                        string operatorID = GetOperatorID(aManager.Get(processingWorkflow.WorkflowActionID), processingWorkflow.BizEntityID, processingWorkflow.RowID);
                        sqlList.Add("insert into wf_workflowinstancedetail ( id,workflowinstanceid,workflowactionid,workflowactionstate,StartDate,operatorid ) values ('" + nextWorkflowInstanceDetailID + "','" + processingWorkflow.WorkflowInstanceID + "','" + processingWorkflow.WorkflowActionID + "'," + (int)WorkflowActionState.Unprocessed + ",'" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + operatorID + "')");
                    }
                    else
                    {
                        // CurrentActionComplete decides whether the action is finished. Normal
                        // actions are finished at once, while role-wide actions wait for their
                        // members.
                        flag = CurrentActionComplete(processingWorkflow);
                        //如果当前节点完成
                        if (flag)
                        {
                            // The next node is found by walking the XOML tree from the current
                            // action's name, with IfElse conditions evaluated on the record. Null
                            // means this was the last node.
                            Activity toActivity = FindNextAction(processingWorkflow, wa);
                            //后面还有节点，则生成下一节点
                            if (toActivity != null)
                            {
                                if (workflowActionState == WorkflowActionState.Allow)
                                {
                                    nextWorkflowInstanceDetailID = SqlCommon.NewID("wf_workflowinstancedetail");
                                    // The new detail targets the next node's action with its
                                    // OperatorVar operator, if any. accredited, toUser and
                                    // actionRoleIDs drive the auto-handle check after the batch.
                                    WorkflowAction targetWA = aManager.Get(processingWorkflow.WorkflowID, toActivity.Name);
                                    string operatorID = GetOperatorID(targetWA, processingWorkflow.BizEntityID, processingWorkflow.RowID);
                                    sqlList.Add("insert into wf_workflowinstancedetail ( id,workflowinstanceid,workflowactionid,workflowactionstate,StartDate,operatorid ) values ('" + nextWorkflowInstanceDetailID + "','" + processingWorkflow.WorkflowInstanceID + "','" + targetWA.ID + "'," + (int)WorkflowActionState.Unprocessed + ",'" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + operatorID + "')");
                                    accredited = true;
                                    toUser = operatorID;
                                    actionRoleIDs = targetWA.RoleID;
                                }
                            }
                            else if (workflowActionState == WorkflowActionState.Allow)
                            {
                                // Last node: the instance is marked complete and the record
                                // approved. ApproveRecord runs before the batch, so an empty
                                // result throws and none of the queued statements execute.
                                sqlList.Add("update wf_workflowinstance set workflowstate=" + (int)WorkflowState.Complete + " where id='" + processingWorkflow.WorkflowInstanceID + "'");
                                if (bizInstance.ApproveRecord(processingWorkflow.BizEntityID, processingWorkflow.RowID)=="")
                                    throw new Exception("系统错误，请重试");
                            }
                        }
                        else
                        {
                            // Not all role members have acted yet. Another unprocessed detail
                            // without an operator is added for the same action so the remaining
                            // members still see it.
                            nextWorkflowInstanceDetailID = SqlCommon.NewID("wf_workflowinstancedetail");
                            sqlList.Add("insert into wf_workflowinstancedetail ( id,workflowinstanceid,workflowactionid,workflowactionstate,startdate ) values ('" + nextWorkflowInstanceDetailID + "','" + processingWorkflow.WorkflowInstanceID + "','" + processingWorkflow.WorkflowActionID + "'," + (int)WorkflowActionState.Unprocessed + ",'" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')");
                        }
                    }
                    break;
                //加签
                case WorkflowActionState.Communication:
                    // Co-sign: a new unprocessed detail on the same action, with deliverby set to
                    // the current user and the operator taken from processingWorkflow.OperatorID.
                    // Callers therefore set OperatorID to the co-signer before calling.
                    nextWorkflowInstanceDetailID = SqlCommon.NewID("wf_workflowinstancedetail");
                    sqlList.Add("insert into wf_workflowinstancedetail ( id,workflowinstanceid,workflowactionid,workflowactionstate,deliverby,operatorid,StartDate ) values ('" + nextWorkflowInstanceDetailID + "','" + processingWorkflow.WorkflowInstanceID + "','" + processingWorkflow.WorkflowActionID + "'," + (int)WorkflowActionState.Unprocessed + ",'" + Context.UserID + "','" + processingWorkflow.OperatorID + "','" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')");
                    break;
            }
             
            // Outputs are written only when a step that is not a co-sign request is allowed. They
            // join the same batch as the state changes.
            if (processingWorkflow.DeliverBy == "" && workflowActionState == WorkflowActionState.Allow)
            {
                // The output list comes from the action found by workflow id and action name,
                // while wai is the action fetched by id.
                WorkflowAction workflowAction = aManager.Get(processingWorkflow.WorkflowID, processingWorkflow.WorkflowActionName);

                BizEntityManager beManager = new BizEntityManager();
                BizDataManager bdManager = new BizDataManager();
                BizData bd = bdManager.GetPrimaryEntity(processingWorkflow.BizEntityID);
                WorkflowAction wai = aManager.Get(processingWorkflow.WorkflowActionID);
                if (wai != null)
                {
                    // Each output may assign a fixed Value to its mapped column, and may also
                    // resolve a ContextValue into text for that column.
                    foreach (WorkflowOutput wo in workflowAction.WorkflowOutput)
                    {
                        // A fixed Value overwrites the column on this record with that value as
                        // text.
                        if (wo.Value != null && wo.Value.ToString() != "")
                            sqlList.Add("update " + bd.DataEntityCode + " set " + bizInstance.GetDataColumnCode(wo.DataColumnID) + "= '" + wo.Value + "' where id='" + processingWorkflow.RowID + "'");
                        if (wo.ContextValue != "")
                        {
                            // Context tokens are resolved with the date format yyyy-MM-dd. The
                            // checks below replace four approval tokens with the current time, the
                            // opinion, the opinion plus login name, or the opinion, login name and
                            // time.
                            string strValue = SqlCommon.GetContextValue(wo.ContextValue, "yyyy-MM-dd");
                            if (strValue == "审批时间")
                                strValue = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            if (strValue == "审批意见")
                                strValue = result;
                            if (strValue == "审批意见+审批人")
                                strValue = result + " " + Context.LoginName;
                            if (strValue == "审批意见+审批人+审批时间")
                                strValue = result + " " + Context.LoginName + " " + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            // For sign-opinion actions, the text is appended to the column's
                            // current value after a CR LF, so each signer adds a line. Other
                            // actions overwrite the column.
                            if (wai.ActionClassID == WorkflowActionClass.SignOpinion && strValue != "审批时间")
                                sqlList.Add("update " + bd.DataEntityCode + " set " + bizInstance.GetDataColumnCode(wo.DataColumnID) + "= " + bizInstance.GetDataColumnCode(wo.DataColumnID) + "+ CHAR(13)+CHAR(10)+ '  " + strValue.Replace("'", "''") + "' where id='" + processingWorkflow.RowID + "'");
                            else
                                sqlList.Add("update " + bd.DataEntityCode + " set " + bizInstance.GetDataColumnCode(wo.DataColumnID) + "= '" + strValue.Replace("'", "''") + "' where id='" + processingWorkflow.RowID + "'");
                        }
                    }
                }
            }

            // Everything queued above runs here as one DbAccess.Execute batch, in the order it was
            // added.
            string[] sqlLists = GetArray(sqlList);
            DbAccess.Execute(sqlLists);
            // Auto-handle the new step when its operator is the current user or the record's
            // creator, when it is unassigned and the current user's or creator's roles match, or
            // when its operator already has a state-1 detail. ProcessAction then recurses with the
            // same state. Creator steps use the self-submit text, which makes the recursion record
            // the creator as operator. The call returns true before this step's notices go out.
            if (accredited)
            {
                // The creator is stored as a user name and is mapped to a user so ids and roles
                // can be compared.
                string creator = bizInstance.GetCreator(processingWorkflow.BizEntityID, processingWorkflow.RowID);

                UserManager uManager = new UserManager();

                User u = uManager.GetByName(creator);
                RoleRightManager manager = new RoleRightManager();
                IList<Role> roles1 = manager.GetUserRole(u.ID);
                if (Context.UserID == toUser || toUser == u.ID ||
                    (toUser == "" && RoleInAction(Context.RoleList, actionRoleIDs))
                || (toUser == "" && RoleInAction(roles1, actionRoleIDs))
                    ||
                    UserHasApproved(processingWorkflow.WorkflowInstanceID, toUser)
                    )
                {
                    //自己提交，处理完最后一个节点自动跳转到下一个节点
                    if (toUser == u.ID || RoleInAction(roles1, actionRoleIDs))
                        ProcessAction(GetProcessingWorkflow(nextWorkflowInstanceDetailID), workflowActionState, "自己提交的单据，系统自动跳转");
                    else
                        ProcessAction(GetProcessingWorkflow(nextWorkflowInstanceDetailID), workflowActionState, "同一人审批，系统自动跳转");
                    return true;
                }
            }
            // Notices follow: the outcome of this step, the to-do notice for any new step, and on
            // a completing allow the action's configured notice list.
            UserMessageManager userMessageManager = new UserMessageManager();
            
            userMessageManager.SetContext(Context);
            // The outcome notice goes out only when no recursion took over above, so the processed
            // notice is sent only for the last step of an auto-handle chain.
            userMessageManager.ProcessedTaskMessage(processingWorkflow, result, workflowActionState);
            if (accredited)
                userMessageManager.ProcessingTaskMessage(GetProcessingWorkflow(nextWorkflowInstanceDetailID));
            // flag is true only when an allow finished the current action, so configured notices
            // are sent once per finished action rather than for every role member.
            if (workflowActionState == WorkflowActionState.Allow && flag)
            {
                WorkflowAction workflowAction = aManager.Get(processingWorkflow.WorkflowActionID);
                // Each notice entry may name a role (all of its users), a user id, and a record
                // variable. A recipient reached through several of these receives a notice for
                // each.
                foreach (WorkflowActionNotice an in workflowAction.WorkflowActionNotice)
                {
                    if (an.RoleID != "")
                    {
                        UserManager userManager = new UserManager();
                        userManager.SetContext(Context);
                        IList<User> ul = userManager.GetAllByRole(an.RoleID);
                        foreach (User u in ul)
                        {
                            // The body is the summary plus the result and the approver's login
                            // name on separate lines.
                            Send(u.ID, processingWorkflow.MessageDesc+" \r\n审批结果："+result+" \r\n审批人："+ Context.LoginName, workflowAction.NoticeSendIM, workflowAction.NoticeSendMail, workflowAction.NoticeSendSMS,workflowAction.NoticeSendWeixin, processingWorkflow.BizEntityID, processingWorkflow.RowID);

                        }
                    }
                    if (an.UserID != "")
                    {
                        Send(an.UserID, processingWorkflow.MessageDesc + " \r\n审批结果：" + result + " \r\n审批人：" + Context.LoginName, workflowAction.NoticeSendIM, workflowAction.NoticeSendMail, workflowAction.NoticeSendSMS, workflowAction.NoticeSendWeixin, processingWorkflow.BizEntityID, processingWorkflow.RowID);
                    }
                    if (an.FromDocVar != "")
                    {
                        // FromDocVar uses the same [Entity].[Column] form as OperatorVar. An empty
                        // resolution sends nothing.
                        string id = GetOperatorID(an.FromDocVar, processingWorkflow.BizEntityID, processingWorkflow.RowID);
                        if (id != "")
                            Send(id, processingWorkflow.MessageDesc + " \r\n审批结果：" + result + " \r\n审批人：" + Context.LoginName, workflowAction.NoticeSendIM, workflowAction.NoticeSendMail, workflowAction.NoticeSendSMS, workflowAction.NoticeSendWeixin, processingWorkflow.BizEntityID, processingWorkflow.RowID);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 驳回工作流
        /// </summary>
        /// <param name="bizEntityID"></param>
        /// <param name="keyValue"></param>
        public void ProcessReturn(string bizEntityID, string keyValue,string reason)
        {
            // Rejects a record's newest instance outside the step flow. It stops the instance,
            // appends a rejected detail with the current user and the reason, and cancels the
            // record's approval. The instance must exist. The two statements are executed
            // separately, not as one batch.
            WorkflowInstanceManager manager = new WorkflowInstanceManager();
           
            WorkflowInstance wi = manager.GetWorkflowInstance(bizEntityID, keyValue);
            // wi is the newest instance, because GetWorkflowInstance orders by id descending.
            string sql = "update wf_workflowinstance set workflowstate=" + (int)WorkflowState.Stop + " where id='" + wi.ID + "'";
            BizInstance bizInstance = new BizInstance();
            bizInstance.SetContext(Context);
            bizInstance.Execute(sql);
            string nextWorkflowInstanceDetailID = SqlCommon.NewID("wf_workflowinstancedetail");
            // workflowactionid is written empty because this rejection is not tied to any node.
            sql = "insert into wf_workflowinstancedetail ( id,workflowinstanceid,workflowactionid,workflowactionstate,startdate,operatorid,operatedate,result ) values ('" + nextWorkflowInstanceDetailID + "','" + wi.ID + "','" + "" + "'," + (int)WorkflowActionState.Reject + ",'" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + Context.UserID + "','" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + reason.Replace("'", "''") + "')";
            bizInstance.Execute(sql);

            //删除单据状态
            bizInstance.CancelApproveRecord(bizEntityID, keyValue);
           
        }

        /// <summary>
        /// 按设置的方式向用户发送通知
        /// </summary>
        private void Send(string userid, string content, bool isIM, bool isMail, bool isSMS, bool isWeixin, string bizEntityID, string keyValue)
        {
            // Sends one notice through each enabled channel and ignores an empty user id. SMS
            // receives the content as both of its first two arguments.
            if (userid == "")
                return;
            UserMessageManager userMessageManager = new UserMessageManager();
            userMessageManager.SetContext(Context);
            if (isIM)
                userMessageManager.SendMessage(userid, content, bizEntityID, keyValue, Context);
            if (isMail)
                userMessageManager.SendMail(userid, content);
            if (isSMS)
                userMessageManager.SendSMS(content, content, userid);
            if (isWeixin)
                userMessageManager.SendWeixin(userid, content);
        }

        /// <summary>
        /// 角色列表中是否有节点的处理角色
        /// </summary>
        private bool RoleInAction(IList<Role> roles, List<string> actionRoleIDs)
        {
            // True when any role in the list has a RoleID equal to any of the action's role ids.
            // Either list empty gives false.
            for (int i = 0; i < actionRoleIDs.Count; i++)
            {
                for (int j = 0; j < roles.Count; j++)
                {
                    if (roles[j].RoleID == actionRoleIDs[i])
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 检查当前处理节点的角色下的所有用户是否对当前的流转实例都操作过
        /// 如果没有则返回false 如果是，则返回true
        /// </summary>
        /// <param name="pw"></param>
        /// <returns></returns>
        private bool CurrentActionComplete(ProcessingWorkflow pw)
        {
            // Decides whether a role-wide action is finished; Normal actions always are. Otherwise
            // it lists users in the action's roles who have no detail as operator on this
            // instance. Exactly one such row returns true, and any other count returns false.
            // ProcessAction calls this before its batch runs, so the acting user's own operator
            // update is not yet in the table.
            WorkflowActionManager manager = new WorkflowActionManager();
            WorkflowAction action = manager.Get(pw.WorkflowActionID);

            if (action.ActionClassID == WorkflowActionClass.Normal)
                return true;
            string roles = "";
            for (int i = 0; i < action.RoleID.Count; i++)
            {
                if (roles == "")
                    roles = "'" + action.RoleID[i] + "'";
                else
                    roles = roles + ",'" + action.RoleID[i] + "'";
            }
            string sSQL = "select username,workflowactionstate from base_user a left join base_userrole b on a.userid=b.userid left join wf_workflowinstancedetail c on a.userid=c.operatorid   and workflowinstanceid='" + pw.WorkflowInstanceID + "'  where b.roleid in (" + roles + ") and workflowactionstate is null";
            DataSet ds = DbAccess.Query(sSQL);
            if (ds.Tables[0].Rows.Count == 1)
                return true;
            return false;
        }
        /// <summary>
        /// 不采用角色方式处理工作流
        /// </summary>
        /// <param name="pw"></param>
        /// <param name="workflow"></param>
        /// <returns></returns>
        private Activity FindNextAction(ProcessingWorkflow pw, SequentialWorkflowActivity workflow)
        {
            // Locates the current action by name, takes what follows it through GetParentAction,
            // and resolves that into a processable node. Null means the action is last or is not
            // found in the tree.
            Activity nextAction = new Activity();
            Activity a = GetAction(workflow, pw.WorkflowActionName);
            Activity parentAction = GetParentAction(a);
            if (parentAction != null)
                return GetProcessableAction(parentAction, pw.WorkflowID, pw.BizEntityID, pw.RowID);
            else
                return null;
        }
        /// <summary>
        /// Searches top-level activities in order, descending through IfElse branches by way of
        /// FindAction. The first name match wins.
        /// </summary>
        private Activity GetAction(SequentialWorkflowActivity workflow, string actionName)
        {
            for (int i = 0; i < workflow.Activities.Count; i++)
            {
                Activity a = FindAction(workflow.Activities[i], actionName);
                if (a != null) return a;
            }
            return null;
        }
        /// <summary>
        /// Returns the activity that runs after the given one. If the parent is a composite other
        /// than IfElse with more than one child, and the activity is not its last child, the next
        /// sibling is returned. Otherwise the search climbs to the parent. Example: root [A,
        /// IfElse{branch:[B, C]}, D], starting from C: C is last in the branch, the IfElse is
        /// climbed past, and the root gives D.
        /// </summary>
        private Activity GetParentAction(Activity activity)
        {
            // A null input ends the climb. The root's Parent is null, so climbing past the root
            // returns null.
            if (activity == null) return null;
            CompositeActivity parentActivity = activity.Parent;
            IfElseActivity ifElseActivity = parentActivity as IfElseActivity;
            if (parentActivity != null && parentActivity.Activities.Count > 1 && ifElseActivity == null)
            {
                for (int i = 0; i < parentActivity.Activities.Count; i++)
                {
                    if (parentActivity.Activities[i].Name == activity.Name)
                    {
                        if (i != parentActivity.Activities.Count - 1)
                        {
                            Activity a = parentActivity.Activities[i + 1];
                            return a;
                        }

                    }
                }
            }
            else
                return GetParentAction(parentActivity);
            return GetParentAction(parentActivity);
            
        }
        /// <summary>
        /// Turns an activity into the step that should run. Activities whose class is named 流程节点 or
        /// 审批节点 are steps. For an IfElse, branches are tried in order. A branch with no action row
        /// or an empty TransferCondition is taken unconditionally; otherwise its condition is
        /// tested on the record. The first taken branch that has children continues from its first
        /// child. Any other activity type yields null.
        /// </summary>
        private Activity GetProcessableAction(Activity activity, string workflowID,string bizEntityID,string keyValue)
        {
            // The test uses the runtime type name, so the node classes must keep these exact
            // names.
            if (activity.GetType().Name == "流程节点" || activity.GetType().Name == "审批节点") return activity;
            else
            {
                IfElseActivity si = activity as IfElseActivity;
                if (si != null)
                {
                    foreach (IfElseBranchActivity iea in si.Activities)
                    {
                        WorkflowActionManager manager = new WorkflowActionManager();
                        // Each branch's own action row, found by the branch's name, holds its
                        // TransferCondition.
                        WorkflowAction wa = manager.Get(workflowID, iea.Name);
                        if (wa == null || wa.TransferCondition == "")
                        {
                            // An unconditional branch with no children falls through to the next
                            // branch.
                            if (iea.Activities.Count > 0)
                                return GetProcessableAction(iea.Activities[0], workflowID,bizEntityID,keyValue);
                        }
                        else
                        {
                            BizInstance bizInstance = new BizInstance();
                            bizInstance.SetContext(Context);
                            DataEntityManager deManager = new DataEntityManager();
                            string deName = deManager.Get(bizInstance.GetPrimaryDataEntityID(bizEntityID)).Name;
                            // The condition is ANDed with an id filter on the primary entity, for
                            // example (amount>1000) and [E].id='K'. The branch matches when any
                            // row comes back.
                            DataSet ds = bizInstance.GetDataByConditionIgnoreFilter(bizEntityID, "(" + wa.TransferCondition + ") and [" + deName + "].id='" + keyValue + "'","");
                            if (ds.Tables[0].Rows.Count > 0)
                            {
                                if (iea.Activities.Count > 0)
                                    return GetProcessableAction(iea.Activities[0], workflowID, bizEntityID, keyValue);
                            }

                        }
                    }
                    // When no branch applies, the step after the whole IfElse is used.
                    Activity parentAction = GetParentAction(si);
                    if (parentAction != null)
                    {
                        return GetProcessableAction(parentAction, workflowID,bizEntityID,keyValue);
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// Depth-first search by Name that looks inside IfElse branches only. Children of other
        /// composite activities are not searched.
        /// </summary>
        private Activity FindAction(Activity activity, string actionName)
        {
            if (activity.Name == actionName) return activity;
            else
            {
                Activity a;
                IfElseActivity si = activity as IfElseActivity;
                if (si != null)
                {
                    foreach (IfElseBranchActivity iea in si.Activities)
                    {
                        foreach (Activity childActivity in iea.Activities)
                        {
                            a = FindAction(childActivity, actionName);
                            if (a != null) return a;
                        }
                    }
                }
                return null;
            }
        }

        #region 工作流实例操作
        /// <summary>
        /// Sets the instance to Pend whatever its current state. Any database error is swallowed
        /// and reported as false.
        /// </summary>
        public bool SuspendWorkflow(string workflowInstanceID)
        {
            string sSQL = "update wf_workflowinstance set workflowstate=" + (int)WorkflowState.Pend + "  where id=@workflowInstanceID";
            try
            {
                ArrayList arl = new ArrayList();
                arl.Add(SqlCommon.CreateDataParameter("workflowInstanceID", workflowInstanceID));
                DbAccess.Execute(sSQL, arl);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Sets the instance back to Running whatever its current state. Any error gives false.
        /// </summary>
        public bool UnSuspendWorkflow(string workflowInstanceID)
        {
            string sSQL = "update wf_workflowinstance set workflowstate=" + (int)WorkflowState.Running + "  where id=@workflowInstanceID";
            try
            {
                ArrayList arl = new ArrayList();
                arl.Add(SqlCommon.CreateDataParameter("workflowInstanceID", workflowInstanceID));
                DbAccess.Execute(sSQL, arl);
                return true;
            }
            catch
            {
                return false;
            }
        }
        #endregion
        #region 获取用户已处理的流程
        /// <summary>
        /// 获取用户已处理的流程
        /// </summary>
        /// <returns></returns>
        public IList<ProcessingWorkflow> GetAllProcessedWorkflow()
        {
            // Lists every step the current user handled or was credited for, newest detail first.
            // Empty literals are selected as actionname, orgsecurity and roleid so
            // CreateProcessingWorkflow finds those columns. ActionOrgSecurity and Status are
            // absent, so those fields keep their defaults.
            string sSQL = "select distinct a.workflowid,workflowname,messagedesc,a.bizentityid,a.id as workflowinstanceid,b.id as workflowinstancedetailid,rowid,b.workflowactionid,'' as actionname,accredituser,username as accreditusername ,'' as orgsecurity,'' as roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,WorkflowMessage  from wf_workflowinstance a inner join wf_workflowinstancedetail b on a.id=b.workflowinstanceid  inner join wf_workflow c on a.workflowid=c.id  left join base_user f on b.accredituser=f.userid  where (b.operatorid ='" + Context.UserID + "' or b.accredituser='" + Context.UserID + "')  and workflowactionstate<>" + (int)WorkflowActionState.Unprocessed + " order by b.id desc";
            DataTable dt = DbAccess.Query(sSQL).Tables[0];
            IList<ProcessingWorkflow> pws = new List<ProcessingWorkflow>();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                ProcessingWorkflow pw = CreateProcessingWorkflow(dt, i);
                pws.Add(pw);
            }
            return pws;
        }


        /// <summary>
        /// 获取用户已处理的流程
        /// </summary>
        /// <returns></returns>
        public DataSet GetProccessing(string bizEntityID, string condition, string orderby, int pageSize, int currentPage, out int totalRecord, out int realRecord)
        {
            // Pages the user's handled steps through the dbo.p_show procedure. The query text is
            // embedded in an N'...' literal, so every quote in it is doubled, and the same is done
            // for the order clause. totalRecord comes from a separate count over the same query,
            // and realRecord stays 0. Any exception returns null, possibly after totalRecord has
            // been set.
            totalRecord = 0;
            realRecord = 0;
            string sql = "";
            // Display captions: 审批流 is the workflow, 摘要 the summary, 开始时间 the start time, 处理时间 the
            // handled time, and 处理结果 the result. [~ID~] carries the detail id.
            string queryString = "select distinct b.id as [~ID~],workflowname as 审批流,WorkflowMessage as 摘要, b.StartDate as 开始时间,b.OperateDate as 处理时间,b.result as 处理结果  from wf_workflowinstance a inner join wf_workflowinstancedetail b on a.id=b.workflowinstanceid  inner join wf_workflow c on a.workflowid=c.id  left join base_user f on b.accredituser=f.userid  where (b.operatorid ='" + Context.UserID + "' or b.accredituser='" + Context.UserID + "')  and workflowactionstate<>" + (int)WorkflowActionState.Unprocessed + "";
            if (!string.IsNullOrEmpty(orderby))
                orderby = orderby.Replace("'", "''");
            if (!string.IsNullOrEmpty(condition))
                queryString += " and " + condition;
                
            if (!string.IsNullOrEmpty(orderby))
            {
                sql = "EXEC dbo.p_show @QueryStr = N' " + queryString.Replace("'", "''") + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = '" + orderby + "'";
                 
            }
            else
            {
                // Without an order, the procedure sorts by [~ID~] descending, newest detail first.
                sql = "EXEC dbo.p_show @QueryStr = N' " + queryString.Replace("'", "''") + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = '[~ID~] desc'";
            }
            try
            {
                // The count wraps the same query as a derived table, so it honours the appended
                // condition.
                DataSet tempDs = DbAccess.Query("select count(*) from ( " + queryString + " ) as CurrentCount");
                totalRecord = int.Parse(tempDs.Tables[0].Rows[0][0].ToString());
                DataSet helpDs = DbAccess.Query(sql);
                if (helpDs.Tables[0].Columns[0].Caption.Substring(0, 3) == "ID_")
                    helpDs.Tables[0].Columns.RemoveAt(0);
                return helpDs;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// 获取已经过滤的实体
        /// </summary>
        /// <param name="bizEntityID"></param>
        /// <param name="condition"></param>
        /// <param name="orderby"></param>
        /// <param name="pageSize"></param>
        /// <param name="currentPage"></param>
        /// <param name="totalRecord"></param>
        /// <param name="realRecord"></param>
        /// <returns></returns>
        public DataSet GetProccessed(string bizEntityID, string condition, string orderby, int pageSize, int currentPage, out int totalRecord, out int realRecord)
        {

            // Same paging as GetProccessing. It adds the node name and a CASE that labels states 1
            // to 4 as agree, reject, co-sign and suspend; other values give null. Without an
            // order, an empty @FdOrder is passed.
            totalRecord = 0;
            realRecord = 0;
            string sql = "";
            string queryString = "select distinct b.id as [~ID~],workflowname as 审批流,actionname as 节点名称,WorkflowMessage as 摘要, b.StartDate as 开始时间,b.OperateDate as 处理时间,case b.workflowactionstate when 1 then '同意' when 2 then '拒绝' when 3 then '加签' when 4 then '挂起' end as 结果, b.result as 处理意见  from wf_workflowinstance a inner join wf_workflowinstancedetail b on a.id=b.workflowinstanceid  inner join wf_workflow c on a.workflowid=c.id  left join base_user f on b.accredituser=f.userid  left join wf_workflowaction g on b.workflowactionid=g.id  where (b.operatorid ='" + Context.UserID + "' or b.accredituser='" + Context.UserID + "')  and workflowactionstate<>" + (int)WorkflowActionState.Unprocessed + "" ;
            if (!string.IsNullOrEmpty(orderby))
                orderby = orderby.Replace("'", "''");
            if (!string.IsNullOrEmpty(condition))
                queryString += " and " + condition;
            if (!string.IsNullOrEmpty(orderby))
            {
                sql = "EXEC dbo.p_show @QueryStr = N' " + queryString.Replace("'", "''") + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = '" + orderby + "'";
                
            }
            else
            {
                sql = "EXEC dbo.p_show @QueryStr = N' " + queryString.Replace("'", "''") + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = ''";
            }
            try
            {
                DataSet tempDs = DbAccess.Query("select count(*) from ( " + queryString + " ) as CurrentCount");
                totalRecord = int.Parse(tempDs.Tables[0].Rows[0][0].ToString());
                DataSet helpDs = DbAccess.Query(sql);
                if (helpDs.Tables[0].Columns[0].Caption.Substring(0, 3) == "ID_")
                    helpDs.Tables[0].Columns.RemoveAt(0);
                return helpDs;
            }
            catch
            {
                return null;
            }
        }
        #endregion
        #region 获取实例
        /// <summary>
        /// Returns a fresh, empty WorkflowInstanceDetail rather than null when the id is unknown.
        /// ProcessAction therefore reads a default state for a missing step.
        /// </summary>
        public WorkflowInstanceDetail GetWorkflowInstanceDetail(string id)
        {
            string sSQL = "select *,c.username as operatorname,d.username as accreditusername from wf_workflowinstancedetail a left join wf_workflowaction b on a.workflowactionid=b.id  left join base_user c on a.operatorid=c.userid left join base_user d on a.accredituser=d.userid  where a.id=@id";
            ArrayList arl = new ArrayList();
            arl.Add(SqlCommon.CreateDataParameter("id", id));
            DataTable dt = DbAccess.Query(sSQL, arl).Tables[0];
            WorkflowInstanceDetail wIedetails = new WorkflowInstanceDetail();
            if (dt.Rows.Count > 0)
            {
                wIedetails = CreateWorkflowInstanceDetail(dt, 0);
            }
            return wIedetails;
        }
        /// <summary>
        /// Withdraws the current action on a step. It refuses when the record's newest instance is
        /// neither running nor complete, or when another handled detail has a later OperateDate. If
        /// a next node exists and the instance is not complete, the step is reset and the pending
        /// detail of that node is deleted. Otherwise the step is reset, the record's approval
        /// columns are cleared, and the instance state is set to 1.
        /// </summary>
        public bool UnProcessAction(ProcessingWorkflow processingWorkflow)
        {
            // Uses the newest instance of the record, which must exist.
            WorkflowInstance wi = GetWorkflowInstance(processingWorkflow.BizEntityID, processingWorkflow.RowID);
            if (wi.WorkflowState != WorkflowState.Running && wi.WorkflowState != WorkflowState.Complete) 

            {
                throw new Exception("流程不在运行中，不可撤消!");
            }
            WorkflowManager wManager = new WorkflowManager();
            Workflow workflow = wManager.GetWorkflowFromBizEntity(processingWorkflow.BizEntityID);
            SequentialWorkflowActivity wsa = CreateWorkflow(workflow.Xoml);
            
            BizInstance bizInstance = new BizInstance();
            bizInstance.SetContext(Context);
            WorkflowInstanceDetail wise = GetWorkflowInstanceDetail(processingWorkflow.WorkflowInstanceDetailID);
            foreach (WorkflowInstanceDetail wid in wi.WorkflowInstanceDetail)
            {
                // OperateDate values are compared as strings. With the yyyy-MM-dd HH:mm:ss text
                // written by this class, string order matches time order.
                if (wise.OperateDate.CompareTo(wid.OperateDate) < 0 && wid.WorkflowActionState!=WorkflowActionState.Unprocessed)
                    throw new Exception("流程已经有后续处理，不可撤消!");
            }
            
            //寻找下一节点
            Activity a = FindNextAction(processingWorkflow, wsa);
            //存在下一节点,删除记录
            if (a != null && wi.WorkflowState != WorkflowState.Complete)
            {
                // wid.Name holds the joined actionname, so it is compared with the next activity's
                // name.
                foreach (WorkflowInstanceDetail wid in wi.WorkflowInstanceDetail)
                {
                    if (wid.Name == a.Name)
                    {
                        // An id comes back only when the next action has exactly one detail and
                        // that detail is still unprocessed. Otherwise the id is empty and the
                        // delete matches only rows with an empty id.
                        string id = GetProcessingDetailID(wi.ID, wid.WorkflowAction.ID);
                        string[] sqlSentences = new string[2];
                        WorkflowActionManager waManager = new WorkflowActionManager();
                        string operatorID = GetOperatorID(waManager.Get(processingWorkflow.WorkflowActionID), processingWorkflow.BizEntityID, processingWorkflow.RowID);
                        // The reset step gets its OperatorVar operator again, or an empty operator
                        // for role-based actions, and its result and OperateDate are cleared.
                        sqlSentences[0] = "update wf_workflowinstancedetail set  workflowactionstate=" + (int)WorkflowActionState.Unprocessed + ",operatorid='" + operatorID+"',result='',OperateDate='' where id='" + processingWorkflow.WorkflowInstanceDetailID + "'";
                        sqlSentences[1] = "delete from wf_workflowinstancedetail where id='" + id + "'";
                        DbAccess.Execute(sqlSentences);
                    }
                }
            }
            else
            {
                // Three statements in one batch: reset the step, clear the record's approval
                // columns, and reopen the instance.
                string[] sqlSentences = new string[3];
                WorkflowActionManager waManager = new WorkflowActionManager();
                string operatorID = GetOperatorID(waManager.Get(processingWorkflow.WorkflowActionID), processingWorkflow.BizEntityID, processingWorkflow.RowID);
                sqlSentences[0] = "update wf_workflowinstancedetail set  workflowactionstate=" + (int)WorkflowActionState.Unprocessed + ",operatorid='" + operatorID+"',result='',OperateDate='' where id='" + processingWorkflow.WorkflowInstanceDetailID + "'";
                BizEntityManager beManager = new BizEntityManager();
                BizEntity be = beManager.Get(processingWorkflow.BizEntityID);
                BizData bd = bizInstance.GetPrimaryBizData(processingWorkflow.BizEntityID);
                // approveby and approveon are cleared on the primary business table row with this
                // id.
                sqlSentences[1] = "update " + bd.DataEntityCode + " set approveby='',approveon='' where id='" + processingWorkflow.RowID + "'";
                sqlSentences[2] = "update wf_workflowinstance set workflowstate=1 where id='" + processingWorkflow.WorkflowInstanceID + "'";
                DbAccess.Execute(sqlSentences);
            }
            return true;
        }
        /// <summary>
        /// 获取节点ID
        /// </summary>
        private string GetProcessingDetailID(string workflowinstanceid, string workflowactionid)
        {
            // Returns the detail id only when the instance has exactly one detail for the action
            // and that detail is still unprocessed. Zero rows, several rows, or a handled detail
            // give an empty string.
            string sSQL = "select * from wf_workflowinstancedetail  where workflowinstanceid=@workflowinstanceid and workflowactionid=@workflowactionid";
            ArrayList arl = new ArrayList();
            arl.Add(SqlCommon.CreateDataParameter("workflowinstanceid", workflowinstanceid));
            arl.Add(SqlCommon.CreateDataParameter("workflowactionid", workflowactionid));
            DataSet ds = DbAccess.Query(sSQL, arl);
            if (ds.Tables[0].Rows.Count != 1)
            {
                return "";
            }
            else
            {
                if ((WorkflowActionState)ds.Tables[0].Rows[0]["workflowactionstate"] == WorkflowActionState.Unprocessed)
                    return ds.Tables[0].Rows[0]["id"].ToString();
                else
                    return "";
            }

        }
        #endregion
        #region 催办流程
        /// <summary>
        /// The record's createby holds a user name. It is mapped to a user id, or to an empty
        /// string when no user has that name.
        /// </summary>
        public string GetWorkflowInitiator(ProcessingWorkflow pw)
        {
            BizInstance bizInstance = new BizInstance();
            bizInstance.SetContext(Context);
            string creator = bizInstance.GetData(pw.BizEntityID, pw.RowID, "createby").ToString();
            string sSQL = "select userid from base_user where username='" + creator + "'";
            DataSet ds = DbAccess.Query(sSQL);
            if (ds.Tables[0].Rows.Count > 0)
                return ds.Tables[0].Rows[0][0].ToString();
            else
                return "";
        }
        /// <summary>
        /// 发送催办信息
        /// </summary>
        /// <param name="workflowHurryInfo"></param>
        public void SendHurryInfo(WorkflowHurryInfo workflowHurryInfo)
        {

            // Sends a reminder for an instance's pending step, and does nothing when no detail has
            // state 0. Only the first pending row is used: its operator if one is set, otherwise
            // every user of the action's roles. One MessageSend is queued per chosen channel and
            // later given the matching address list. The reminder is logged in
            // WF_WorkFlowInstanceHurryInfo.
            string sSQL = "select username,WorkflowActionID,email,mobile,WeixinUserID,d.bizentityid,c.rowid from WF_WorkflowInstanceDetail a left join base_user b on a.operatorid=b.userid  left join wf_workflowInstance c on a.workflowinstanceid=c.id  left join wf_workflow d on c.workflowid=d.id where a.WorkflowInstanceID='" + workflowHurryInfo.WorkFlowInstanceID + "' and WorkflowActionState=0";
             
            DataSet ds = DbAccess.Query(sSQL);
            string receiveUser = "";
            if (ds.Tables[0].Rows.Count > 0)
            {
                
                MessageSendManager msgManager = new MessageSendManager();
                List<MessageSend> messageSends = new List<MessageSend>();
                WorkflowInstance wi = new WorkflowInstance();
                List<MessageSendDetail> details = new List<MessageSendDetail>();
                List<MessageSendDetail> emails = new List<MessageSendDetail>();
                List<MessageSendDetail> mobiles = new List<MessageSendDetail>();
                List<MessageSendDetail> weixinReceivers = new List<MessageSendDetail>();
                // The content is the instance summary evaluated from the template, prefixed with
                // the sender's login name.
                string content = GetWorkflowMessageDesc(workflowHurryInfo.WorkFlowInstanceID);
                content = "催办信息：由【" + Context.LoginName+ "】发送 "+content;
                // The business entity and row id come from the first pending row and are used for
                // the base_message entries.
                string bizentityid = ds.Tables[0].Rows[0]["bizentityid"].ToString();
                string rowid=ds.Tables[0].Rows[0]["rowid"].ToString();
                
                //添加发送即时消息
                if (workflowHurryInfo.IsIM)
                {
                    MessageSend messageSend = new MessageSend();
                    messageSend.MessageType = MessageType.IM;
                    messageSend.PlanSendDate = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    messageSend.Content = content;
                    messageSend.Title = "审批任务催办通知";
                    messageSend.FromAddress = "";
                    messageSend.SendBy = Context.LoginName;
                    messageSend.UserName = Context.LoginName;
                    messageSend.SystemMessage = true;
                    messageSend.MessageSendDetail = new List<MessageSendDetail>();
                    messageSends.Add(messageSend);
                }
                if (workflowHurryInfo.IsMail)
                {
                    MessageSend messageSend = new MessageSend();
                    messageSend.MessageType = MessageType.Email;
                    messageSend.PlanSendDate = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    messageSend.Content = content;
                    messageSend.Title = "审批任务催办通知";
                    messageSend.FromAddress = "";
                    messageSend.SendBy = Context.LoginName;
                    messageSend.UserName = Context.LoginName;
                    messageSend.SystemMessage = false;
                    messageSend.MessageSendDetail = new List<MessageSendDetail>();
                    messageSends.Add(messageSend);
                }
                if (workflowHurryInfo.IsSMS)
                {

                    MessageSend messageSend = new MessageSend();
                    messageSend.MessageType = MessageType.SMS;
                    messageSend.PlanSendDate = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    messageSend.Content = content;
                    messageSend.Title = "审批任务催办通知";
                    messageSend.FromAddress = "";
                    messageSend.SendBy = Context.LoginName;
                    messageSend.UserName = Context.LoginName;
                    messageSend.SystemMessage = false;
                    messageSend.MessageSendDetail = new List<MessageSendDetail>();
                    messageSends.Add(messageSend);
                }
                if (workflowHurryInfo.IsWeixin)
                {

                    MessageSend messageSend = new MessageSend();
                    messageSend.MessageType = MessageType.Weixin;
                    messageSend.PlanSendDate = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    messageSend.Content = content;
                    messageSend.Title = "审批任务催办通知";
                    messageSend.FromAddress = "";
                    messageSend.SendBy = Context.LoginName;
                    messageSend.UserName = Context.LoginName;
                    messageSend.SystemMessage = false;
                    messageSend.MessageSendDetail = new List<MessageSendDetail>();
                    messageSends.Add(messageSend);
                }
                //补充接收人
                if (ds.Tables[0].Rows[0][0] != null && ds.Tables[0].Rows[0][0].ToString()!="")
                {
                    // A named operator gives one recipient, addressed by user name, email, mobile
                    // and WeixinUserID from the same row.
                    receiveUser = ds.Tables[0].Rows[0][0].ToString();
                    MessageSendDetail detail = new MessageSendDetail();
                    detail.ReceiveBy = receiveUser;
                    details.Add(detail);
                    MessageSendDetail detail1 = new MessageSendDetail();
                    detail1.ReceiveBy = ds.Tables[0].Rows[0]["email"].ToString();
                    emails.Add(detail1);
                    MessageSendDetail detail2 = new MessageSendDetail();
                    detail2.ReceiveBy = ds.Tables[0].Rows[0]["mobile"].ToString();
                    mobiles.Add(detail2);
                    MessageSendDetail detail3 = new MessageSendDetail();
                    detail3.ReceiveBy = ds.Tables[0].Rows[0]["WeixinUserID"].ToString();
                    weixinReceivers.Add(detail3);
                }
                else//为指定操作人的
                {
                    // For a role-based step, receiveUser collects the role names separated by
                    // spaces for the log, and every member of every role becomes a recipient. A
                    // user in two roles is listed twice.
                    sSQL = "select rolename,a.roleid from WF_WorkflowActionRole a left join base_role b on a.roleid=b.roleid where WorkflowActionID='" + ds.Tables[0].Rows[0][1].ToString() + "'";
                    DataSet ds1 = DbAccess.Query(sSQL);
                    for (int i = 0; i < ds1.Tables[0].Rows.Count; i++)
                    {
                        receiveUser = receiveUser + " " + ds1.Tables[0].Rows[i][0].ToString();
                        sSQL = "select * from base_userrole a left join base_user b on a.userid=b.userid where roleid='" + ds1.Tables[0].Rows[i][1].ToString() + "'";
                        DataSet ds2 = DbAccess.Query(sSQL);
                        for (int j = 0; j < ds2.Tables[0].Rows.Count; j++)
                        {
                            
                            MessageSendDetail detail = new MessageSendDetail();
                            detail.ReceiveBy = ds2.Tables[0].Rows[j]["username"].ToString();
                            details.Add(detail);
                            MessageSendDetail detail1 = new MessageSendDetail();
                            detail1.ReceiveBy = ds2.Tables[0].Rows[j]["email"].ToString();
                            emails.Add(detail1);
                            MessageSendDetail detail2 = new MessageSendDetail();
                            detail2.ReceiveBy = ds2.Tables[0].Rows[j]["mobile"].ToString();
                            mobiles.Add(detail2);
                            MessageSendDetail detail3 = new MessageSendDetail();
                            detail3.ReceiveBy = ds2.Tables[0].Rows[j]["WeixinUserID"].ToString();
                            weixinReceivers.Add(detail3);
                        }
                    }

                }
                // The log row stores each channel flag as 1 or 0, with the SendBy and SendOn
                // values supplied by the caller.
                string hurryId = SqlCommon.NewID("WF_WorkFlowInstanceHurryInfo");
                sSQL = "insert into WF_WorkFlowInstanceHurryInfo (id,WorkFlowInstanceID,sendby,receiveby,sendon,isim,ismail,issms,isweixin) values  ('" + hurryId + "','" + workflowHurryInfo.WorkFlowInstanceID + "','" + workflowHurryInfo.SendBy + "','" + receiveUser + "','" + workflowHurryInfo.SendOn + "'," + (workflowHurryInfo.IsIM ? 1 : 0) + "," + (workflowHurryInfo.IsMail ? 1 : 0) + "," + (workflowHurryInfo.IsSMS ? 1 : 0) + ","+(workflowHurryInfo.IsWeixin ? 1 : 0) +")";
                DbAccess.Execute(sSQL);
                for (int i = 0; i < messageSends.Count; i++)
                {
                    if (messageSends[i].MessageType == MessageType.IM)
                    {
                        // IM recipients are user names. Each one also gets a base_message row for
                        // the user id found by name, with message code 3.
                        messageSends[i].MessageSendDetail = details;
                        foreach (MessageSendDetail detail in details)
                        {
                            UserManager uManager = new UserManager();
                            User u = uManager.GetByName(detail.ReceiveBy);
                            sSQL = @"insert into base_message(messageid,messagecode,description,messagedate,bizentityid,keyvalue,userid,haveread) values ( '" +
                        SqlCommon.NewFieldID("base_message", "messageid") + "',3,'" + content.Replace("'", "''") + "', '" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + bizentityid + "','" + rowid + "','" + u.ID + "',0)";
                            DbAccess.Execute(sSQL);
                        }
                    }
                    if (messageSends[i].MessageType == MessageType.Email)
                        messageSends[i].MessageSendDetail = emails;
                    if (messageSends[i].MessageType == MessageType.SMS)
                        messageSends[i].MessageSendDetail = mobiles;
                    if (messageSends[i].MessageType == MessageType.Weixin)
                        messageSends[i].MessageSendDetail = weixinReceivers;
                }
                // All channel messages are inserted together at the end.
                msgManager.InsertMessage(messageSends);
            }
        }
        /// <summary>
        /// 获取最近的催办信息
        /// </summary>
        /// <param name="WorkFlowInstanceID"></param>
        public List<WorkflowHurryInfo> GetHurryInfo(string WorkFlowInstanceID)
        {
            // Maps every logged reminder for the instance, in the order the database returns them.
            // Bit flags are read by comparing their text with "true", except IsWeixin, which goes
            // through SqlCommon.GetBool.
            List<WorkflowHurryInfo> hurryInfos = new List<WorkflowHurryInfo>();

            string sSQL = "select * from WF_WorkFlowInstanceHurryInfo  where WorkFlowInstanceID=@WorkFlowInstanceID";

            ArrayList arl = new ArrayList();
            arl.Add(SqlCommon.CreateDataParameter("WorkFlowInstanceID", WorkFlowInstanceID));
            DataSet ds = DbAccess.Query(sSQL, arl);
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow row = ds.Tables[0].Rows[i];
                WorkflowHurryInfo workflowHurryInfo = new WorkflowHurryInfo();
                workflowHurryInfo.WorkFlowInstanceID = row["WorkFlowInstanceID"].ToString();
                workflowHurryInfo.SendBy = row["SendBy"].ToString();
                workflowHurryInfo.ReceiveBy = row["ReceiveBy"].ToString();
                workflowHurryInfo.SendOn = row["SendOn"].ToString();
                workflowHurryInfo.IsIM = (row["IsIM"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase) ? 1 : 0) == 1;
                workflowHurryInfo.IsMail = (row["IsMail"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase) ? 1 : 0) == 1;
                workflowHurryInfo.IsSMS = (row["IsSMS"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase) ? 1 : 0) == 1;
                workflowHurryInfo.IsWeixin = SqlCommon.GetBool(row["IsWeixin"]); 
                hurryInfos.Add(workflowHurryInfo);

            }
            return hurryInfos;
        }
        private string GetWorkflowMessageDesc(string workflowInstanceID)
        {
            // Evaluates the workflow's MessageDesc template against the instance's record. An
            // unknown instance id fails at Rows[0], and a null evaluation gives an empty string.
            string sSQL = "select MessageDesc,a.bizentityid,rowid from WF_WorkflowInstance a left join WF_Workflow b on a.workflowid=b.id  where a.id=@workflowInstanceID";
            ArrayList arl = new ArrayList();
            arl.Add(SqlCommon.CreateDataParameter("workflowInstanceID", workflowInstanceID));
            DataSet ds = DbAccess.Query(sSQL, arl);

            BizInstance bizInstance = new BizInstance();
            bizInstance.SetContext(Context);
            object o = bizInstance.GetDataField(ds.Tables[0].Rows[0]["BizEntityID"].ToString(), ds.Tables[0].Rows[0]["RowID"].ToString(), ds.Tables[0].Rows[0]["MessageDesc"].ToString());
            if (o != null)
                return o.ToString();
            else
                return "";
        }
        #endregion
        /// <summary>
        /// 获取待办事项
        /// </summary>
        /// <param name="bizEntityID"></param>
        /// <param name="condition"></param>
        /// <param name="orderby"></param>
        /// <param name="pageSize"></param>
        /// <param name="currentPage"></param>
        /// <param name="totalRecord"></param>
        /// <param name="realRecord"></param>
        /// <returns></returns>
        public DataSet GetProcessingDoc(string bizEntityID, string condition, string orderby, int pageSize, int currentPage, out int totalRecord, out int realRecord)
        {
            // Pages the user's own submissions that are still running, one row per instance. The
            // submission date is the earliest detail StartDate. The current node is the
            // alphabetically smallest name among the unprocessed steps. createby is matched with
            // Context.UserName because CommitRow stores the user name there.
            totalRecord = 0;
            realRecord = 0;
            string sql = "";
            string queryString = "select a.id as [~ID~],a.BizEntityID,workflowname as 审批流,workflowmessage as 摘要,min(c.startdate) 提交日期,min(actionname) as 当前节点  from wf_workflowinstance a left join wf_workflow b on a.workflowid=b.id left join wf_workflowinstancedetail c on a.id=c.workflowinstanceid left join  wf_workflowinstancedetail d on a.id=d.workflowinstanceid and d.WorkflowActionState=0  left join wf_workflowaction e on d.workflowactionid=e.id   where WorkflowState=" + (int)WorkflowState.Running + " and createby='" + Context.UserName + "' ";
            if (!string.IsNullOrEmpty(orderby))
                orderby = orderby.Replace("'", "''");

            if (!string.IsNullOrEmpty(condition))
                queryString += " and " + condition;
            queryString += "group by a.id,workflowname,workflowmessage,a.BizEntityID" ; 
            if (!string.IsNullOrEmpty(orderby ) )
         {
                sql = "EXEC dbo.p_show @QueryStr = N' " + queryString.Replace("'", "''") + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = '" + orderby + "'";
                
            }
            else
            {
                sql = "EXEC dbo.p_show @QueryStr = N' " + queryString.Replace("'", "''") + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = ''";
            }
            try
            {
                DataSet tempDs = DbAccess.Query("select count(*) from ( " + queryString + " ) as CurrentCount");
                totalRecord = int.Parse(tempDs.Tables[0].Rows[0][0].ToString());
                DataSet helpDs = DbAccess.Query(sql);
                if (helpDs.Tables[0].Columns[0].Caption.Substring(0, 3) == "ID_")
                    helpDs.Tables[0].Columns.RemoveAt(0);
                return helpDs;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// 获取已办事项
        /// </summary>
        /// <param name="bizEntityID"></param>
        /// <param name="condition"></param>
        /// <param name="orderby"></param>
        /// <param name="pageSize"></param>
        /// <param name="currentPage"></param>
        /// <param name="totalRecord"></param>
        /// <param name="realRecord"></param>
        /// <returns></returns>
        public DataSet GetProcessedDoc(string bizEntityID, string condition, string orderby, int pageSize, int currentPage, out int totalRecord, out int realRecord)
        {
            // Pages the user's completed submissions. max(c.id) is selected twice to carry the
            // greatest detail id. Each row's 审批人 and 审批意见 cells are then replaced with that
            // detail's operator name and result, at one query per row.
            totalRecord = 0;
            realRecord = 0;
            string sql = "";
            string queryString = "select a.id as [~ID~],a.BizEntityID,workflowname as 审批流,workflowmessage as 摘要,min(c.startdate) 提交日期,max(operatedate) as 审批完成时间,max(c.id) as 审批人,max(c.id) as 审批意见 from wf_workflowinstance a left join wf_workflow b on a.workflowid=b.id left join wf_workflowinstancedetail c on a.id=c.workflowinstanceid  where WorkflowState=" + (int)WorkflowState.Complete + " and createby='" + Context.UserName + "' ";
            if (!string.IsNullOrEmpty(orderby))
                orderby = orderby.Replace("'", "''");

            if (!string.IsNullOrEmpty(condition))
                queryString += " and " + condition;
            queryString += "group by a.id,workflowname,workflowmessage,a.BizEntityID" ;
            if (!string.IsNullOrEmpty(orderby))
         {
                sql = "EXEC dbo.p_show @QueryStr = N' " + queryString.Replace("'", "''") + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = '" + orderby + "'";
                
            }
            else
            {
                sql = "EXEC dbo.p_show @QueryStr = N' " + queryString.Replace("'", "''") + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = ''";
            }
            try
            {
                DataSet tempDs = DbAccess.Query("select count(*) from ( " + queryString + " ) as CurrentCount");
                totalRecord = int.Parse(tempDs.Tables[0].Rows[0][0].ToString());
                DataSet helpDs = DbAccess.Query(sql);
                for (int i = 0; i < helpDs.Tables[0].Rows.Count; i++)
                {
                    // At this point the 审批人 cell still holds the detail id from the query.
                    string pwdId = helpDs.Tables[0].Rows[i]["审批人"].ToString();
                    WorkflowInstanceDetail pw = GetWorkflowInstanceDetail(pwdId);
                    helpDs.Tables[0].Rows[i]["审批人"] = pw.OperatorName;
                    helpDs.Tables[0].Rows[i]["审批意见"] = pw.Result;
                }
                if (helpDs.Tables[0].Columns[0].Caption.Substring(0, 3) == "ID_")
                    helpDs.Tables[0].Columns.RemoveAt(0);
                return helpDs;
            }
            catch
            {
                return null;
            }
        }
        public DataSet GetRefusedDoc(string bizEntityID, string condition, string orderby, int pageSize, int currentPage, out int totalRecord, out int realRecord)
        {
            // Pages the user's stopped submissions that have dated detail history. The d join
            // excludes records that also have an instance in state 1 or 2. max(c.id) carries the
            // greatest detail id, which is then replaced by the rejecting user, the time and the
            // reason.
            totalRecord = 0;
            realRecord = 0;
            string sql = "";
            // The d derived table lists other instances of the same record; d.id is null exactly
            // when none is in state 1 or 2.
            string queryString = "select a.id as [~ID~],a.BizEntityID,workflowname as 审批流,a.workflowmessage as 摘要,min(c.startdate) 提交日期,max(c.id) as 拒绝人,max(c.id) as 拒绝时间,max(c.id) as 拒绝原因 from wf_workflowinstance a left join wf_workflow b on a.workflowid=b.id left join wf_workflowinstancedetail c on a.id=c.workflowinstanceid left join (select id,BizEntityID,rowid from wf_workflowinstance where (workflowstate=2 or workflowstate=1)) as d on a.BizEntityID=d.BizEntityID and a.RowID=d.RowID   where a.WorkflowState=" + (int)WorkflowState.Stop + " and a.createby='" + Context.UserName + "'  and c.StartDate<>'' and d.id is null ";
            if (!string.IsNullOrEmpty(orderby))
                orderby = orderby.Replace("'", "''");

            if (!string.IsNullOrEmpty(condition))
                queryString += " and " + condition;
            queryString += "group by a.id,workflowname,a.workflowmessage,a.BizEntityID" ;
            if (!string.IsNullOrEmpty(orderby))
            {
                sql = "EXEC dbo.p_show @QueryStr = N' " + queryString.Replace("'", "''") + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = '" + orderby + "'";

            }
            else
            {
                sql = "EXEC dbo.p_show @QueryStr = N' " + queryString.Replace("'", "''") + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = ''";
            }
            try
            {
                DataSet tempDs = DbAccess.Query("select count(*) from ( " + queryString + " ) as CurrentCount");
                totalRecord = int.Parse(tempDs.Tables[0].Rows[0][0].ToString());
                DataSet helpDs = DbAccess.Query(sql);
                for (int i = 0; i < helpDs.Tables[0].Rows.Count; i++)
                {
                    string pwdId = helpDs.Tables[0].Rows[i]["拒绝人"].ToString();
                    WorkflowInstanceDetail pw = GetWorkflowInstanceDetail(pwdId);
                    helpDs.Tables[0].Rows[i]["拒绝人"] = pw.OperatorName;
                    helpDs.Tables[0].Rows[i]["拒绝时间"] = pw.OperateDate;
                    // A reason of 18 characters or more is cut to 18 characters plus "...".
                    // Example: a 20-character reason shows its first 18 characters and the
                    // ellipsis, while a 17-character reason shows unchanged.
                    if (pw.Result.Length < 18)
                        helpDs.Tables[0].Rows[i]["拒绝原因"] = pw.Result;
                    else
                        helpDs.Tables[0].Rows[i]["拒绝原因"] = pw.Result.Substring(0, 18)+"...";
                }
                if (helpDs.Tables[0].Columns[0].Caption.Substring(0, 3) == "ID_")
                    helpDs.Tables[0].Columns.RemoveAt(0);
                return helpDs;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// 取得工作流统计
        /// </summary>
        public DataSet GetWorkflowStatistics(string condition)
        {
            // Summarises completed workflow instances and completed business-flow instances in one
            // UNION. Each instance's duration is the seconds from its earliest StartDate to its
            // latest OperateDate, using the current time for open steps. Count, average, minimum
            // and maximum are then computed per name. Example: a first start at 09:00:00 and a
            // last operation at 10:30:00 give 5400. The condition is appended to both halves, so
            // it may use only columns valid in both.
            string sSQL = "select '审批流程' as 类型,workflowname as 流程名称,count(a.id) as 调用次数,avg(Cast(operatetime as decimal(18,2))) as 平均处理时长,min(operatetime) as 最小处理时长,max(operatetime) as 最大处理时长 from " +
 " (select a.id,workflowname,datediff(ss,min(startdate),max(isnull(operatedate,getdate()))) as operatetime " +
 " from wf_workflowinstance a left join wf_workflowinstancedetail b on a.id=b.workflowinstanceid " +
 " left join wf_workflow c on a.workflowid=c.id where workflowstate=" + (int)WorkflowState.Complete + " ";
            if (!string.IsNullOrEmpty(condition))
                sSQL += " and " + condition;
            sSQL += " group by a.id,workflowname) a group by workflowname "+
            " union select '业务流程' as 类型,bizflowname as 流程名称,count(a.id) as 调用次数,avg(Cast(operatetime as decimal(18,2))) as 平均处理时长,min(operatetime) as 最小处理时长,max(operatetime) as 最大处理时长 from " +
" (select a.id,bizflowname,datediff(ss,min(startdate),max(isnull(operatedate,getdate()))) as operatetime " +
" from wf_bizflowinstance a WITH(NOLOCK) left join wf_bizflowinstancedetail b WITH(NOLOCK) on a.id=b.bizflowinstanceid " +
" left join wf_bizflow c on a.bizflowid=c.id  where bizflowstate=" + (int)WorkflowState.Complete + " ";
            if (!string.IsNullOrEmpty(condition))
                sSQL += " and " + condition;
            sSQL += " group by a.id,bizflowname) a group by bizflowname "; 
            
            return DbAccess.Query(sSQL);
        }
        /// <summary>
        /// 取得工作流统计
        /// </summary>
        public DataSet GetActionStatistics(string bizflowName)
        {

            // Gives per-node and per-user step durations, in seconds from StartDate to
            // OperateDate, over completed instances. The parameter is inserted after "and" as a
            // SQL predicate, so callers pass a full condition over these aliases. Node rows come
            // first through UNION ALL, followed by user rows, both in the shared first column.
            string sSQL = "select actionname as [节点名称/用户],avg(operatetime) as 平均处理时长,min(operatetime) as 最小处理时长,max(operatetime) as 最大处理时长 " +
 " from  " +
"  (select c.id as actionid,actionname,datediff(ss,startdate,operatedate) as operatetime from wf_workflowinstancedetail a  " +
"  left join wf_workflowinstance b on a.workflowinstanceid=b.id " +
"  left join wf_workflowaction c on a.workflowactionid=c.id " +
"  left join wf_workflow d on b.workflowid=d.id " +
"  where b.workflowstate=" + (int)WorkflowState.Complete + " and " + bizflowName +
 " and actionname<>'') a " +
 "  group by actionid,actionname " +
" union all select username as [节点名称/用户],avg(operatetime) as 平均处理时长,min(operatetime) as 最小处理时长,max(operatetime) as 最大处理时长 " +
 " from  " +
"  (select c.id as userid,username,datediff(ss,startdate,operatedate) as operatetime from wf_workflowinstancedetail a  " +
"  left join wf_workflowinstance b on a.workflowinstanceid=b.id " +
"  left join base_user c on a.operatorid=c.userid " +
"  left join wf_workflow d on b.workflowid=d.id " +
"  where b.workflowstate=" + (int)WorkflowState.Complete + " and  " + bizflowName +
 " and username<>'') a " +
 "  group by userid,username ";
             
            return DbAccess.Query(sSQL);
        }
        /// <summary>
        /// 取得工作流统计
        /// </summary>
        public DataSet GetWorkflowInstance(string bizEntityID, string condition, string orderby, int pageSize, int currentPage, out int totalRecord, out int realRecord)
        {


            // Pages completed instances with their total duration in seconds. 运行时间 is then filled
            // with SqlCommon.GetTime of the floored seconds, and the last column, 处理时长, is
            // removed, so only the formatted time remains.
            totalRecord = 0;
            realRecord = 0;
            string sql = "";
            string queryString = "select a.id as [~ID~],workflowname as 流程名称,WorkflowMessage as 流程实例,a.createby as 创建者,'' as 运行时间,datediff(ss,min(startdate),max(isnull(operatedate,getdate()))) as 处理时长 " +
  " from wf_workflowinstance a left join wf_workflowinstancedetail b on a.id=b.workflowinstanceid  " +
 " left join wf_workflow c on a.workflowid=c.id  where workflowstate=" + (int)WorkflowState.Complete + " ";
            if (!string.IsNullOrEmpty(condition))
                queryString += " and " + condition;
            queryString += " group by a.id,workflowname,WorkflowMessage,a.createby";
            if (!string.IsNullOrEmpty(orderby))
                orderby = orderby.Replace("'", "''");
            if (!string.IsNullOrEmpty(orderby))
            {
                sql = "EXEC dbo.p_show @QueryStr = N' " + queryString.Replace("'", "''") + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = '" + orderby + "'";

            }
            else
            {
                sql = "EXEC dbo.p_show @QueryStr = N' " + queryString.Replace("'", "''") + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = ''";
            }
            try
            {
                DataSet tempDs = DbAccess.Query("select count(*) from ( " + queryString + " ) as CurrentCount");
                totalRecord = int.Parse(tempDs.Tables[0].Rows[0][0].ToString());
                DataSet helpDs = DbAccess.Query(sql);
                if (helpDs.Tables[0].Columns[0].Caption.Substring(0, 3) == "ID_")
                    helpDs.Tables[0].Columns.RemoveAt(0);
                for (int i=0;i<helpDs.Tables[0].Rows.Count;i++)
                {
                	try 
	                {
                		// Per-row errors are ignored. A row whose duration cannot be parsed keeps
                		// an empty 运行时间.
                		helpDs.Tables[0].Rows[i]["运行时间"]=SqlCommon.GetTime((long)Math.Floor(double.Parse(helpDs.Tables[0].Rows[i]["处理时长"].ToString())));
	                }
	                catch
	                {
	                }
                }
                helpDs.Tables[0].Columns.RemoveAt(helpDs.Tables[0].Columns.Count-1);
                return helpDs;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Adds a comment to an instance with a new id and the current time as text, all through
        /// parameters. Any database error gives false.
        /// </summary>
        public bool InsertWorkflowMessage(string workflowInstanceID,string content,string userid)
        {
            string strSQL = "insert into wf_workflowinstancemessage ( id,workflowinstanceid ,userid,createon,messagecontent) values (@id,@workflowinstanceid,@userid,@createon,@messagecontent) ";
            ArrayList arl = new ArrayList();
            arl.Add(SqlCommon.CreateDataParameter("id", SqlCommon.NewID("wf_workflowinstancemessage")));
            arl.Add(SqlCommon.CreateDataParameter("workflowinstanceid", workflowInstanceID));
            arl.Add(SqlCommon.CreateDataParameter("userid", userid));
            // createon is stored as yyyy-MM-dd HH:mm:ss text, which GetMessage concatenates
            // directly.
            arl.Add(SqlCommon.CreateDataParameter("createon", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
            arl.Add(SqlCommon.CreateDataParameter("messagecontent", content));
            try
            {
                DbAccess.Execute(strSQL, arl);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes one comment by id. The result is true even when no row matched; only an
        /// exception gives false.
        /// </summary>
        public bool DeleteWorkflowMessage(string id)
        {
            string strSQL = "delete from wf_workflowinstancemessage where id=@id";
            try
            {
                ArrayList arl = new ArrayList();
                arl.Add(SqlCommon.CreateDataParameter("id", id));
                DbAccess.Execute(strSQL, arl);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Collects the comments for every instance with the same workflow and record as the given
        /// instance, newest first, so earlier submissions' comments stay visible. For an unknown
        /// id, the where 1=2 query returns an empty table with the same columns.
        /// </summary>
        public DataSet GetWorkflowMessage(string workflowInstanceID)
        {
            string sSQL = "select b.id from wf_workflowinstance a left join wf_workflowinstance b on a.WorkFlowID =b.WorkFlowID and a.BizEntityID =b.BizEntityID and a.RowID =b.RowID  where a.ID =@workflowInstanceID";
            ArrayList arl = new ArrayList();
            arl.Add(SqlCommon.CreateDataParameter("workflowInstanceID", workflowInstanceID));
            DataSet DS = DbAccess.Query(sSQL, arl);
            // Instance ids are quoted into an IN list built from the first query's rows.
            string wkids = "";
            for (int i = 0; i < DS.Tables[0].Rows.Count; i++)
            {
                if (wkids == "")
                    wkids = "'" + DS.Tables[0].Rows[i][0].ToString() + "'";
                else
                    wkids = wkids + ",'" + DS.Tables[0].Rows[i][0].ToString() + "'";
            }
            if (wkids != "")
                sSQL = "select a.id as id,a.userid as userid,messagecontent as 留言内容, username as 留言人,a.createon as 留言时间 from wf_workflowinstancemessage a left join base_user b on a.userid=b.userid where a.workflowinstanceid in (" + wkids + ") order by a.createon desc ";
            else
                sSQL = "select a.id as id,a.userid as userid,messagecontent as 留言内容, username as 留言人,a.createon as 留言时间 from wf_workflowinstancemessage a left join base_user b on a.userid=b.userid where 1=2 order by a.createon desc ";
            return DbAccess.Query(sSQL);
        }

        /// <summary>
        /// 以情感的方式返回结果
        /// </summary>
        /// <param name="bizEntityID"></param>
        /// <param name="keyValue"></param>
        /// <returns></returns>
        public string GetWorkflowResult(string bizEntityID,string keyValue)
        {
            // Joins each detail of every instance of the record into one line of OperateDate, user
            // name and result, with lines separated by CR LF. With SQL Server's default string
            // concatenation, a null part makes the whole line null, which ToString turns into an
            // empty string.
            string sSQL = "select OperateDate + ' '+UserName+' 审批：'+Result " +
 " from WF_WorkflowInstanceDetail a left join   WF_WorkflowInstance b on a.WorkflowInstanceID=b.ID left join Base_User c on a.OperatorID=c.UserID " +
 " where BizEntityID =@bizEntityID and RowID =@keyValue ";
             
            ArrayList arl = new ArrayList();
            arl.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
            arl.Add(SqlCommon.CreateDataParameter("keyValue", keyValue));
            DataSet ds = DbAccess.Query(sSQL, arl);
            string str = "";
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                if (str == "")
                    str = ds.Tables[0].Rows[i][0].ToString();
                else
                    str = str + "\r\n" + ds.Tables[0].Rows[i][0].ToString(); 
            }
            return str;
        }

         
        /// <summary>
        /// 退回工作流,只是退回当前节点该提交人处理其他人还没有处理到的项目
        /// </summary>
        /// <param name="bizEntityID"></param>
        /// <param name="keyValue"></param>
        public void AbortInstance(string bizEntityID, string keyValue) 
        {
            // Stops every instance of the record, not only the newest, and leaves their details
            // untouched.
            string sSQL = "update wf_workflowinstance set workflowstate=" + (int)WorkflowState.Stop + "  where bizentityid=@bizEntityID and rowid=@keyValue";
            ArrayList arl = new ArrayList();
            arl.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
            arl.Add(SqlCommon.CreateDataParameter("keyValue", keyValue));
            DbAccess.Execute(sSQL, arl);
        }
        /// <summary>
        /// 拉回工作流，用于状态与流程状态不一致的情况
        /// </summary>
        public void PullInstance(string bizEntityID, string keyValue)
        {
            // Stops the newest instance and deletes all of its details in one batch. The instance
            // must exist.
            WorkflowInstance wi = GetWorkflowInstance(bizEntityID, keyValue);
            ArrayList arl = new ArrayList();
            // wi.ID is the newest instance only, so older instances keep their details.
            arl.Add("update wf_workflowinstance set workflowstate=" + (int)WorkflowState.Stop + " where id='" + wi.ID + "'");
            arl.Add("delete from wf_workflowinstanceDetail where workflowinstanceid='" + wi.ID + "'");
             
            DbAccess.Execute(GetArray(arl));

        }

        /// <summary>
        /// 以情感的方式返回流程留言记录
        /// </summary>
        /// <param name="bizEntityID"></param>
        /// <param name="keyValue"></param>
        /// <returns></returns>
        public string GetMessage(string bizEntityID, string keyValue)
        {
            // Same layout as GetWorkflowResult, but for comments: creation time, user name and
            // text, one per line, across all instances of the record.
            string sSQL = "select a.createon + ' '+ UserName+' 留言：'+messagecontent  " +
 " from wf_workflowinstancemessage a left join   WF_WorkflowInstance b on a.WorkflowInstanceID=b.ID left join Base_User c on a.userid=c.UserID " +
 " where BizEntityID =@bizEntityID and RowID =@keyValue ";

            ArrayList arl = new ArrayList();
            arl.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
            arl.Add(SqlCommon.CreateDataParameter("keyValue", keyValue));
            DataSet ds = DbAccess.Query(sSQL, arl);
            string str = "";
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                if (str == "")
                    str = ds.Tables[0].Rows[i][0].ToString();
                else
                    str = str + "\r\n" + ds.Tables[0].Rows[i][0].ToString();
            }
            return str;
        }
        /// <summary>
        /// Marks a to-do detail with a status for the current user in Base_BizEntityStatus under
        /// the fixed entity id WFID; the j join in the to-do queries reads it back as Status. The
        /// insert is skipped when the same detail, user and status already exist, so a different
        /// status adds another row. Null inputs become empty strings, and quotes are doubled.
        /// </summary>
        public void SetProcessingStatus(string detailID, string status)
        {
            BizInstance bizInstance = new BizInstance();
            bizInstance.SetContext(Context);
            string detailValue = (detailID ?? "").Replace("'", "''");
            string statusValue = (status ?? "").Replace("'", "''");
            DataSet ds = bizInstance.Query("select id from Base_BizEntityStatus where BizEntityID='WFID' and id='" + detailValue + "' and userid='" + Context.UserID + "' and status='" + statusValue + "'");
            if (ds.Tables[0].Rows.Count == 0)
                bizInstance.Execute("insert into Base_BizEntityStatus(BizEntityID,id,userid,status,operatedate) values ('WFID','" + detailValue + "','" + Context.UserID + "','" + statusValue + "','" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')");
        }
    }
}
