using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Serialization;
using System.Xml;
using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;
using Pelleren.SqlServer;
using DataColumn = Pelleren.DataAccess.DataColumn;

namespace Pelleren.SqlServer
{

    public class BizflowInstanceManager : IBizflowInstanceManager
    {
        /// <summary>
        /// Identity of the caller. UserID, UserName, LoginName, RoleList and AccreditRole are read
        /// from it at each call to build to-do queries, stamp operators and label messages. It
        /// starts as a blank CurrentContext and is replaced by SetContext.
        /// </summary>
        private CurrentContext Context = new CurrentContext();
        /// <summary>
        /// Shared helper that creates parameters and new ids and reads values. SetContext hands it
        /// the same context, so helper calls that consult the user see the same user as this class.
        /// </summary>
        SqlCommon SqlCommon = new SqlCommon();

        #region IBizflowInstanceManager 成员

        /// <summary>
        /// Must run before any method that reads Context. The same object is passed on to the
        /// SqlCommon helper so that both work for one user.
        /// </summary>
        public void SetContext(CurrentContext Context)
        {
            this.Context = Context;
            this.SqlCommon.SetContext(Context);
        }

        /// <summary>
        /// Answers whether any of the caller's roles has owner or viewer rights on a flow action of
        /// this business entity. One query runs per role, and the loop stops at the first role that
        /// qualifies. An empty role list returns false without querying.
        /// </summary>
        public bool BizIsUseBizflow(string bizEntityID)
        {
            for (int i = 0; i < Context.RoleList.Count; i++)
            {
                // Actions of the entity are joined to wf_Bizflowright by flow id, so any right row
                // for a flow that has an action on this entity counts for that role.
                string sql = "select owner,viewer from wf_Bizflowaction a left join wf_Bizflowright b on a.Bizflowid=b.Bizflowid " +
                    " where bizentityid=@bizEntityID and roleid=@roleid";
                ArrayList parameters = new ArrayList();
                parameters.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
                parameters.Add(SqlCommon.CreateDataParameter("roleid", Context.RoleList[i].RoleID));

                DataSet ds = DbAccess.Query(sql, parameters);
                // Only the first returned row is inspected. A boolean value prints as "True", so
                // the comparison ignores case. A NULL comes back as DBNull, prints as an empty
                // string and counts as no right.
                if (ds.Tables[0].Rows.Count > 0 && (ds.Tables[0].Rows[0][0].ToString().Equals("true", StringComparison.OrdinalIgnoreCase) 
                    || ds.Tables[0].Rows[0][1].ToString().Equals("true", StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the newest instance of bizflowID that touched this record and reports a step state
        /// from it; when no instance matches, the result is Suspended. The answer comes from the
        /// newest detail row: a running instance reports Undefined (still waiting) unless that row
        /// is a rejection.
        /// </summary>
        public BizflowActionState GetBizflowState(string bizflowID, string bizEntityID, string keyValue)
        {
            // The record is matched through detail rows (c.bizentityid, c.rowid), not through the
            // instance's own columns, so an instance counts only once one of its details carries
            // this record. Sorting by a.id descending puts the instance the code treats as newest
            // first.
            string sql = "select a.id as Bizflowinstanceid,BizflowState from wf_Bizflowinstance a WITH(NOLOCK) left join wf_Bizflow b on a.Bizflowid=b.id " +
                " left join wf_bizflowinstancedetail c WITH(NOLOCK) on a.id=c.bizflowinstanceid" +
                " where c.bizentityid=@bizEntityID and c.rowid=@keyValue and b.id=@bizflowID order by a.id desc";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("bizflowID", bizflowID));
            parameters.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
            parameters.Add(SqlCommon.CreateDataParameter("keyValue", keyValue));

            DataTable dt = DbAccess.Query(sql, parameters).Tables[0];
            if (dt.Rows.Count == 0)
                return BizflowActionState.Suspended;

            BizflowInstance bizflowInstance = new BizflowInstance();
            bizflowInstance.BizEntityID = bizEntityID;
            bizflowInstance.ID = dt.Rows[0]["Bizflowinstanceid"].ToString();
            // Unboxing straight to the enum requires the column value to arrive as the enum's
            // underlying integer type. Any other numeric type, or DBNull, throws
            // InvalidCastException.
            BizflowState bizflowState = (BizflowState)dt.Rows[0]["BizflowState"];

            BizflowActionState currentState = BizflowActionState.Suspended;
            if (bizflowState == BizflowState.Complete) currentState = BizflowActionState.Successful;
            if (bizflowState == BizflowState.Terminate) currentState = BizflowActionState.Terminated;
            if (bizflowState == BizflowState.Running) currentState = BizflowActionState.Undefined;

            // Details come back oldest first (startdate, then id to break ties), so the last row
            // is the most recent step. The first query matched only through a detail row of this
            // instance, so this table has at least one row.
            sql = "select BizflowActionState from wf_Bizflowinstancedetail a WITH(NOLOCK) left join wf_Bizflowaction b on a.Bizflowactionid=b.id" +
                " left join base_user c on a.operatorid=c.userid left join base_user d on a.accredituser=d.userid" +
                " where Bizflowinstanceid='" + bizflowInstance.ID + "' order by a.startdate,a.id";
            dt = DbAccess.Query(sql).Tables[0];
            // The value returned is the newest detail's own state.
            currentState = (BizflowActionState)dt.Rows[dt.Rows.Count - 1]["BizflowActionState"];
            // For a running instance, any newest state other than a rejection is reported as
            // Undefined, meaning still in progress. A rejection stays Unsuccessful so callers can
            // show that the step was sent back. Example: a running instance whose newest detail is
            // Successful returns Undefined.
            if (bizflowState == BizflowState.Running)
                if (currentState != BizflowActionState.Unsuccessful)
                    currentState = BizflowActionState.Undefined;

            return currentState;
        }

        /// <summary>
        /// Returns raw rows (rowid, instance state, operator) for several records of one flow at
        /// once, ordered by instance and then by step start, for callers that combine the states
        /// themselves.
        /// </summary>
        public DataSet GetBizflowStates(string bizflowID, string bizEntityID, string keyValues)
        {
            string sql = "select c.rowid,BizflowState,c.operatorid from wf_Bizflowinstance a WITH(NOLOCK) left join wf_Bizflow b on a.Bizflowid=b.id " +
    " left join wf_bizflowinstancedetail c WITH(NOLOCK) on a.id=c.bizflowinstanceid" +
                " where c.bizentityid=@bizEntityID and c.rowid in ({0}) and b.id=@bizflowID order by a.id,c.startdate ";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("bizflowID", bizflowID));
            parameters.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
            // The {0} placeholder is replaced as text by one generated parameter name per key, so
            // the key values never enter the SQL text. Example: "'A','B'" becomes
            // "@keyValue0,@keyValue1" with the values A and B.
            sql = sql.Replace("{0}", AddKeyValueParameters(keyValues, parameters));
            return DbAccess.Query(sql, parameters);

        }

        /// <summary>
        /// 返回当前节点状态，如果有当前结点，则 processBySelf 返回是否是当前用户处理，如果当前节点为空，返回所有节点状态的汇总结果。
        /// 
        /// </summary>
        /// <param name="bizflowID"></param>
        /// <param name="bizEntityID"></param>
        /// <param name="keyValue"></param>
        /// <param name="processBySelf"></param>
        /// <returns></returns>
        public BizflowActionState GetBizflowState(string bizflowID, string bizEntityID, string keyValue, out bool processBySelf)
        {
            // processBySelf stays false on every path except one: the newest step is on this same
            // entity, the instance is running and the step is not rejected. In that case it
            // becomes true when the step is assigned to the caller, or when it is unassigned and
            // one of the caller's roles is among the action's roles.
            processBySelf = false;
            // Uses the same newest-instance lookup as the three-argument overload, here without
            // NOLOCK hints on the first query.
            string sql = "select a.id as Bizflowinstanceid,BizflowState from wf_Bizflowinstance a left join wf_Bizflow b on a.Bizflowid=b.id " +
                " left join wf_bizflowinstancedetail c on a.id=c.bizflowinstanceid" +
                " where c.bizentityid=@bizEntityID and c.rowid=@keyValue and b.id=@bizflowID order by a.id desc";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("bizflowID", bizflowID));
            parameters.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
            parameters.Add(SqlCommon.CreateDataParameter("keyValue", keyValue));

            DataTable dt = DbAccess.Query(sql, parameters).Tables[0];
            // With no instance for the record, the result is Suspended and processBySelf stays
            // false.
            if (dt.Rows.Count == 0)
                return BizflowActionState.Suspended;

            BizflowInstance bizflowInstance = new BizflowInstance();
            bizflowInstance.BizEntityID = bizEntityID;
            bizflowInstance.ID = dt.Rows[0]["Bizflowinstanceid"].ToString();
            BizflowState bizflowState = (BizflowState)dt.Rows[0]["BizflowState"];

            BizflowActionState currentState = BizflowActionState.Suspended;
            if (bizflowState == BizflowState.Complete) currentState = BizflowActionState.Successful;
            if (bizflowState == BizflowState.Terminate) currentState = BizflowActionState.Terminated;
            if (bizflowState == BizflowState.Running) currentState = BizflowActionState.Undefined;

            // Here the details are sorted newest first (startdate desc, id desc), so Rows[0] is
            // the current step. b.bizentityid is the entity the action belongs to, which can
            // differ from the entity asked about when a flow spans several documents.
            sql = "select BizflowActionState,a.operatorid,a.Bizflowactionid,b.bizentityid from wf_Bizflowinstancedetail a WITH(NOLOCK) left join wf_Bizflowaction b on a.Bizflowactionid=b.id" +
                " left join base_user c on a.operatorid=c.userid left join base_user d on a.accredituser=d.userid" +
                " where Bizflowinstanceid='" + bizflowInstance.ID + "' order by a.startdate desc ,a.id desc";
            dt = DbAccess.Query(sql).Tables[0];
            // The step's own state is returned unless the checks below turn it into Undefined.
            currentState = (BizflowActionState)dt.Rows[0]["BizflowActionState"];
            // When the newest step belongs to another entity, its raw state is returned unchanged
            // and processBySelf stays false, even for a running instance.
            if (bizEntityID == SqlCommon.GetString(dt.Rows[0]["bizentityid"]))
                if (bizflowState == BizflowState.Running)
                    if (currentState != BizflowActionState.Unsuccessful)
                    {
                        currentState = BizflowActionState.Undefined;

                        // A step explicitly assigned to the caller's user id counts as the
                        // caller's own.
                        if (SqlCommon.GetString(dt.Rows[0]["operatorid"]) == Context.UserID)
                            processBySelf = true;

                        // An empty operator means the step waits for anyone holding one of the
                        // action's roles, so role membership decides.
                        if (SqlCommon.GetString(dt.Rows[0]["operatorid"]) == "")
                        {
                            // The action is loaded by id only to read its RoleID list.
                            BizflowActionManager bwa = new BizflowActionManager();
                            BizflowAction wa = bwa.GetSimple(SqlCommon.GetString(dt.Rows[0]["Bizflowactionid"]));
                            // Role ids are compared as strings. The inner break stops scanning the
                            // action's roles, and the check after it stops the outer loop at the
                            // first match.
                            foreach (Role role in Context.RoleList)
                            {
                                foreach (string roleid in wa.RoleID)
                                {
                                    if (role.RoleID == roleid)
                                    {
                                        processBySelf = true;
                                        break;
                                    }
                                }
                                if (processBySelf)
                                {
                                    break;
                                }
                            }
                        }
                    }

            return currentState;
        }

        /// <summary>
        /// Builds a full instance view, with every step in time order, for the newest instance of
        /// bizflowID that touched this record; returns null when there is none.
        /// </summary>
        public BizflowInstance GetBizflowInstance(string bizflowID, string bizEntityID, string keyValue)
        {
            // select * over three joined tables yields repeated column names such as id, rowid and
            // bizentityid. When they are read by name below, the first occurrence is used, and
            // that one comes from the instance table a because its columns are listed before those
            // of b and c.
            string sql = "select a.id as Bizflowinstanceid,* from wf_Bizflowinstance a WITH(NOLOCK) left join wf_Bizflow b on a.Bizflowid=b.id " +
" left join wf_bizflowinstancedetail c WITH(NOLOCK) on a.id=c.bizflowinstanceid" +
                " where c.bizentityid=@bizEntityID and c.rowid=@keyValue and b.id=@bizflowID order by a.id desc";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("bizflowID", bizflowID));
            parameters.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
            parameters.Add(SqlCommon.CreateDataParameter("keyValue", keyValue));

            DataTable dt = DbAccess.Query(sql, parameters).Tables[0];
            if (dt.Rows.Count == 0)
                return null;

            BizflowInstance bizflowInstance = new BizflowInstance();
            bizflowInstance.BizEntityID = bizEntityID;
            bizflowInstance.ID = dt.Rows[0]["Bizflowinstanceid"].ToString();
            bizflowInstance.Name = dt.Rows[0]["Bizflowname"].ToString();
            bizflowInstance.RowID = keyValue;
            bizflowInstance.BizflowState = (BizflowState)dt.Rows[0]["BizflowState"];
            // A terminated instance is kept only if it is also the newest instance recorded on
            // wf_Bizflowinstance for the same bizentityid and rowid; otherwise the method returns
            // null.
            if (bizflowInstance.BizflowState == BizflowState.Terminate)
            {
                // This query uses the instance table's own bizentityid and rowid columns, not the
                // detail-based match above. The instance just found matches it, so dt2 has at
                // least one row.
                sql = "select a.id from wf_Bizflowinstance a WITH(NOLOCK)  where bizentityid=@bizEntityID and rowid=@rowid order by a.id desc";
                parameters = new ArrayList();
                parameters.Add(SqlCommon.CreateDataParameter("rowid", dt.Rows[0]["rowid"]));
                parameters.Add(SqlCommon.CreateDataParameter("bizEntityID", dt.Rows[0]["bizentityid"]));
                DataTable dt2 = DbAccess.Query(sql, parameters).Tables[0];
                // The ids are compared as strings: the instance found must be the one with the
                // highest id for the record.
                if (dt2.Rows[0]["id"].ToString() != dt.Rows[0]["id"].ToString())
                    return null;
            }
            // BizflowMessage holds the cached summary text that CreateProcessingBizflow and
            // UpdateBizflowMessage write.
            bizflowInstance.Description = dt.Rows[0]["BizflowMessage"].ToString();

            // Loads the details in chronological order, with operator and delegate user names
            // joined from base_user; each row becomes a BizflowInstanceDetail through
            // CreateBizflowInstanceDetail.
            sql = "select *,c.username as operatorname,d.username as accreditusername from wf_Bizflowinstancedetail a WITH(NOLOCK) left join wf_Bizflowaction b on a.Bizflowactionid=b.id" +
                " left join base_user c on a.operatorid=c.userid left join base_user d on a.accredituser=d.userid" +
                " where Bizflowinstanceid='" + bizflowInstance.ID + "' order by a.startdate,a.id";
            dt = DbAccess.Query(sql).Tables[0];
            List<BizflowInstanceDetail> bizflowDetails = new List<BizflowInstanceDetail>();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                BizflowInstanceDetail bizflowDetail = CreateBizflowInstanceDetail(dt, i);
                bizflowDetails.Add(bizflowDetail);
            }
            bizflowInstance.BizflowInstanceDetail = bizflowDetails;

            return bizflowInstance;
        }

        /// <summary>
        /// Reads only the instance's overall state. A missing id reports Terminate, so a deleted
        /// instance looks like one that ended.
        /// </summary>
        public BizflowState GetBizflowState(string bizflowInstanceID)
        {
            string sql = "select BizflowState from wf_Bizflowinstance  where id=@bizflowInstanceID";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("bizflowInstanceID", bizflowInstanceID));
            DataSet ds = DbAccess.Query(sql, parameters);
            DataTable dt = DbAccess.Query(sql, parameters).Tables[0];
            if (dt.Rows.Count == 0)
                return BizflowState.Terminate;
            // Unboxing cast: the value must arrive as the enum's underlying integer type.
            return (BizflowState)dt.Rows[0]["BizflowState"];

        }

        /// <summary>
        /// Loads an instance by id together with its steps. The left join to details repeats the
        /// instance columns on every detail row and still returns one row when there are no
        /// details, so Rows[0] is enough for the header fields.
        /// </summary>
        public BizflowInstance GetBizflowInstance(string bizflowInstanceID)
        {
            string sql = "select a.id as Bizflowinstanceid,* from wf_Bizflowinstance a WITH(NOLOCK) left join wf_Bizflow b on a.Bizflowid=b.id " +
                " left join wf_bizflowinstancedetail c WITH(NOLOCK) on a.id=c.bizflowinstanceid" +
                " where a.id=@bizflowInstanceID order by a.id desc";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("bizflowInstanceID", bizflowInstanceID));

            DataTable dt = DbAccess.Query(sql, parameters).Tables[0];
            if (dt.Rows.Count == 0)
                return null;

            BizflowInstance bizflowInstance = new BizflowInstance();
            // bizentityid and rowid are read from the first column with that name in the select *
            // list, which belongs to the instance table.
            bizflowInstance.BizEntityID = dt.Rows[0]["bizentityid"].ToString();
            bizflowInstance.ID = dt.Rows[0]["Bizflowinstanceid"].ToString();
            bizflowInstance.Name = dt.Rows[0]["Bizflowname"].ToString();
            bizflowInstance.BizflowID = dt.Rows[0]["BizflowID"].ToString();
            bizflowInstance.RowID = dt.Rows[0]["rowid"].ToString();
            bizflowInstance.BizflowState = (BizflowState)dt.Rows[0]["BizflowState"];
            bizflowInstance.Description = dt.Rows[0]["BizflowMessage"].ToString();

            // The step list has the same shape and order as in the record-based overload.
            sql = "select *,c.username as operatorname,d.username as accreditusername from wf_Bizflowinstancedetail a WITH(NOLOCK) left join wf_Bizflowaction b on a.Bizflowactionid=b.id" +
                " left join base_user c on a.operatorid=c.userid left join base_user d on a.accredituser=d.userid" +
                " where Bizflowinstanceid='" + bizflowInstance.ID + "' order by a.startdate,a.id";
            dt = DbAccess.Query(sql).Tables[0];
            List<BizflowInstanceDetail> bizflowDetails = new List<BizflowInstanceDetail>();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                BizflowInstanceDetail bizflowDetail = CreateBizflowInstanceDetail(dt, i);
                bizflowDetails.Add(bizflowDetail);
            }
            bizflowInstance.BizflowInstanceDetail = bizflowDetails;

            return bizflowInstance;
        }

        /// <summary>
        /// Copies one row of a detail query into a BizflowInstanceDetail. The table must carry
        /// every column named here, which the callers' "select *, operatorname, accreditusername"
        /// queries provide; "id" resolves to the detail table's id because that table comes first
        /// in those queries. Each call loads the action definition again through GetSimple, so a
        /// list of n steps costs n extra lookups.
        /// </summary>
        static BizflowInstanceDetail CreateBizflowInstanceDetail(DataTable dt, int i)
        {
            BizflowInstanceDetail bizflowDetail = new BizflowInstanceDetail();
            bizflowDetail.ID = dt.Rows[i]["id"].ToString();
            bizflowDetail.Name = dt.Rows[i]["actionname"].ToString();
            bizflowDetail.OperateDate = dt.Rows[i]["OperateDate"].ToString();
            bizflowDetail.OperatorID = dt.Rows[i]["OperatorID"].ToString();
            bizflowDetail.Result = dt.Rows[i]["Result"].ToString();
            // Unboxing cast: Bizflowactionstate must arrive as the enum's underlying integer type.
            bizflowDetail.BizflowActionState = (BizflowActionState)dt.Rows[i]["BizflowActionState"];
            BizflowActionManager bwam = new BizflowActionManager();
            bizflowDetail.BizflowAction = bwam.GetSimple(dt.Rows[i]["Bizflowactionid"].ToString());
            bizflowDetail.AccreditUser = dt.Rows[i]["AccreditUser"].ToString();
            bizflowDetail.AccreditUserName = dt.Rows[i]["AccreditUserName"].ToString();
            bizflowDetail.OperatorName = dt.Rows[i]["OperatorName"].ToString();
            bizflowDetail.DeliverBy = dt.Rows[i]["DeliverBy"].ToString();
            bizflowDetail.StartDate = dt.Rows[i]["StartDate"].ToString();
            bizflowDetail.BizEntityID = dt.Rows[i]["BizEntityID"].ToString();
            bizflowDetail.RowID = dt.Rows[i]["RowID"].ToString();
            bizflowDetail.BizflowInstanceID = dt.Rows[i]["BizflowInstanceID"].ToString();
            return bizflowDetail;
        }

        /// <summary>
        /// Builds the caller's to-do list in four passes, each adding only detail ids not already
        /// present: tasks for the caller's roles, tasks of roles delegated to the caller, tasks
        /// handed to the caller, and tasks handed to whoever delegated to the caller. The count
        /// limit is checked only in the last three passes, so the first pass adds all of its rows.
        /// A caller with no roles gets an empty list at once, before any pass runs.
        /// </summary>
        public IList<ProcessingBizflow> GetAllProcessingBizflow(int count)
        {
            IList<ProcessingBizflow> pws = new List<ProcessingBizflow>();
            // The roles become a quoted, comma-separated list for an IN clause; roles R1 and R2
            // give 'R1','R2'.
            string roleString = "";
            foreach (Role role in Context.RoleList)
            {
                if (roleString == "") roleString = "'" + role.RoleID + "'";
                else roleString = roleString + ",'" + role.RoleID + "'";
            }
            if (roleString == "") return pws;
            // Pass one selects pending details of running instances whose action lists one of the
            // caller's roles and that are unassigned or assigned to the caller. The NOT IN
            // subquery keys a step by instance id concatenated with action id (instance I1 and
            // action A3 give I1A3) and drops unassigned steps the caller has already approved.
            // This hides a multi-person step from someone who has already signed it. The h join
            // brings in the caller's read status set by SetProcessingStatus.
            string sql = "select distinct a.Bizflowid,Bizflowname,messagedesc,a.bizentityid,a.id as Bizflowinstanceid,b.id as Bizflowinstancedetailid,a.rowid,b.Bizflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,BizflowMessage  ,h.status" +
                " from wf_Bizflowinstance a WITH(NOLOCK) " +
                " inner join wf_Bizflowinstancedetail b WITH(NOLOCK) on a.id=b.Bizflowinstanceid" +
                " inner join wf_Bizflow c on a.Bizflowid=c.id" +
                " inner join wf_Bizflowaction d on b.Bizflowactionid=d.id" +
                " inner join wf_Bizflowactionrole e on d.id=e.Bizflowactionid" +
                " left join base_user f on b.accredituser=f.userid" +
                " left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid" +
                " left join Base_BizEntityStatus h on b.ID=h.id and h.BizEntityID='BFID' and h.userid='" + Context.UserID + "'" +
                " where e.roleid in (" + roleString + ") and Bizflowstate=" + (int)(BizflowState.Running) + " and Bizflowactionstate=" + (int)BizflowActionState.Undefined +
                "  and (b.operatorid is null or b.operatorid='' or b.operatorid='" + Context.UserID + "') and " +
                " b.Bizflowinstanceid+b.Bizflowactionid not in " +
                " (select Bizflowinstanceid+Bizflowactionid from wf_Bizflowinstancedetail WITH(NOLOCK) where operatorid='" + Context.UserID +
                "' and Bizflowactionstate=" + (int)BizflowActionState.Successful + " and (b.operatorid is null or b.operatorid=''))";
            // Newest pending steps come first, so the rows kept are the most recent ones.
            sql += " order by b.startdate desc ";
            DataTable dt = DbAccess.Query(sql).Tables[0];
            // One BizInstance serves every organisation-security lookup in this call.
            BizInstance bi = new BizInstance();
            // For each business entity, holds the ids of records the caller may see under
            // organisation security. It is filled on first need, so each entity costs one query
            // per call.
            Dictionary<string, DataTable> dts = new Dictionary<string, DataTable>();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                ProcessingBizflow pw = CreateProcessingBizflow(dt, i);
                // roleid is in the select list, so a step reachable through several roles comes
                // back once per role; only the first of these is kept.
                if (detailIDHasExist(pws, pw.BizflowInstanceDetailID))
                    continue;

                // OrgSecurity comes from base_roleright for the record's entity and the matching
                // role. When it is set, the record must be among those the caller manages.
                if (pw.OrgSecurity)
                {
                    string managedUserName = "";
                    DataTable dtOrg;
                    if (dts.ContainsKey(pw.BizEntityID))
                        dtOrg = dts[pw.BizEntityID];
                    else
                    {
                        string dataEntityID = bi.GetPrimaryDataEntityID(pw.BizEntityID);
                        // An empty result from GetManagedUserName means no createby restriction,
                        // so every id of the table is loaded. Otherwise the returned text is used
                        // as the where clause.
                        managedUserName = SqlCommon.GetManagedUserName("createby", Context.UserID, dataEntityID, Context);
                        if (managedUserName == "")
                            sql = "select distinct id from " + bi.GetDataEntityCode(dataEntityID) + " ";
                        else
                            sql = "select distinct id from " + bi.GetDataEntityCode(dataEntityID) + " where " + managedUserName;

                        dtOrg = DbAccess.Query(sql).Tables[0];
                        dts.Add(pw.BizEntityID, dtOrg);
                    }

                    // DataTable.Select filters the cached ids in memory instead of running a query
                    // per row.
                    if (dtOrg.Select("id='" + pw.RowID + "'").Length > 0)
                        pws.Add(pw);
                }
                else
                {
                    pws.Add(pw);
                }
            }

            //代理他人的任务//

            roleString = "";
            // Pass two collects the roles other users have delegated to the caller.
            foreach (Role role in Context.AccreditRole)
            {
                if (roleString == "") roleString = "'" + role.RoleID + "'";
                else roleString = roleString + ",'" + role.RoleID + "'";
            }


            if (roleString != "")
            {
                // For delegated roles there is no operator filter. The NOT IN subquery drops any
                // step where the caller already has a detail that is not pending, whatever its
                // state.
                sql = "select distinct a.Bizflowid,Bizflowname,messagedesc,a.bizentityid,a.id as Bizflowinstanceid,b.id as Bizflowinstancedetailid,a.rowid,b.Bizflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,BizflowMessage    ,h.status" +
                " from wf_Bizflowinstance a WITH(NOLOCK) " +
                " inner join wf_Bizflowinstancedetail b WITH(NOLOCK) on a.id=b.Bizflowinstanceid" +
                " inner join wf_Bizflow c on a.Bizflowid=c.id" +
                " inner join wf_Bizflowaction d on b.Bizflowactionid=d.id" +
                " inner join wf_Bizflowactionrole e on d.id=e.Bizflowactionid" +
                " left join base_user f on b.accredituser=f.userid" +
                " left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid" +
                " left join Base_BizEntityStatus h on b.ID=h.id and h.BizEntityID='BFID' and h.userid='" + Context.UserID + "'" +
                " where e.roleid in (" + roleString + ") and Bizflowstate=" + (int)(BizflowState.Running) + " and Bizflowactionstate=" + (int)BizflowActionState.Undefined +
                "  and " +
                " b.Bizflowinstanceid+b.Bizflowactionid not in " +
                " (select Bizflowinstanceid+Bizflowactionid from wf_Bizflowinstancedetail WITH(NOLOCK) where operatorid='" + Context.UserID +
                "' and Bizflowactionstate<>" + (int)(BizflowActionState.Undefined) + ")";

                dt = DbAccess.Query(sql).Tables[0];
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    ProcessingBizflow pw = CreateProcessingBizflow(dt, i);
                    if (!detailIDHasExist(pws, pw.BizflowInstanceDetailID))
                    {
                        // GetAccreditUser runs once for each new row and records the user who
                        // delegated to the caller, so the list shows on whose behalf the step is
                        // done.
                        string userid = GetAccreditUser(Context.UserID);
                        pw.AccreditUser = userid;
                        pws.Add(pw);
                    }
                    // In this pass the limit is checked after every row, duplicates included.
                    // Reaching count returns at once and skips the later passes.
                    if (pws.Count >= count)
                        return pws;
                }
            }

            //有给你的任务//
            string toUserid = "'" + Context.UserID + "'";
            // Pass three selects steps handed directly to the caller. ProcessAction's Suspended
            // case writes these rows, setting operatorid to the receiver and deliverby to the
            // sender.
            sql = "select distinct a.Bizflowid,Bizflowname,messagedesc,a.bizentityid,a.id as Bizflowinstanceid,b.id as Bizflowinstancedetailid,a.rowid,b.Bizflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,BizflowMessage  " +
                ",h.status from wf_Bizflowinstance a WITH(NOLOCK) " +
                " inner join wf_Bizflowinstancedetail b WITH(NOLOCK) on a.id=b.Bizflowinstanceid" +
                " inner join wf_Bizflow c on a.Bizflowid=c.id" +
                " inner join wf_Bizflowaction d on b.Bizflowactionid=d.id" +
                " inner join wf_Bizflowactionrole e on d.id=e.Bizflowactionid" +
                " left join base_user f on b.accredituser=f.userid" +
                " left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid" +
                " left join Base_BizEntityStatus h on b.ID=h.id and h.BizEntityID='BFID' and h.userid='" + Context.UserID + "'" +
                " where Bizflowstate=" + (int)(BizflowState.Running) + " and Bizflowactionstate=" + (int)BizflowActionState.Undefined +
                "  and " +
                " operatorid in (" + toUserid + ")" +
                " and (deliverby<>'' or deliverby is not null)";

            dt = DbAccess.Query(sql).Tables[0];
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                ProcessingBizflow pw = CreateProcessingBizflow(dt, i);
                if (!detailIDHasExist(pws, pw.BizflowInstanceDetailID))
                {
                    pws.Add(pw);
                    if (pws.Count >= count)
                        return pws;
                }
            }

            //处理代理授权的任务//

            RoleRightManager roleRightManager = new RoleRightManager();
            // An empty string means nobody has delegated to the caller, and pass four is skipped.
            string FromUserID = roleRightManager.GetUserFromAccredit(Context.UserID);
            if (FromUserID != "")
            {

                // Pass four repeats pass three for the user who delegated to the caller.
                toUserid = "'" + FromUserID + "'";
                sql = "select distinct a.Bizflowid,Bizflowname,messagedesc,a.bizentityid,a.id as Bizflowinstanceid,b.id as Bizflowinstancedetailid,a.rowid,b.Bizflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,BizflowMessage  " +
                    ",h.status from wf_Bizflowinstance a WITH(NOLOCK) " +
                    " inner join wf_Bizflowinstancedetail b WITH(NOLOCK) on a.id=b.Bizflowinstanceid" +
                    " inner join wf_Bizflow c on a.Bizflowid=c.id" +
                    " inner join wf_Bizflowaction d on b.Bizflowactionid=d.id" +
                    " inner join wf_Bizflowactionrole e on d.id=e.Bizflowactionid" +
                    " left join base_user f on b.accredituser=f.userid" +
                    " left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid" +
                    " left join Base_BizEntityStatus h on b.ID=h.id and h.BizEntityID='BFID' and h.userid='" + Context.UserID + "'" +
                    " where Bizflowstate=" + (int)(BizflowState.Running) + " and Bizflowactionstate=" + (int)BizflowActionState.Undefined +
                    "  and " +
                    " operatorid in (" + toUserid + ")" +
                    " and (deliverby<>'' or deliverby is not null)";

                dt = DbAccess.Query(sql).Tables[0];
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    ProcessingBizflow pw = CreateProcessingBizflow(dt, i);
                    if (!detailIDHasExist(pws, pw.BizflowInstanceDetailID))
                    {
                        // The step is shown as the caller's: the original assignee moves into
                        // AccreditUser and the caller becomes the operator.
                        pw.AccreditUser = pw.OperatorID;
                        pw.OperatorID = Context.UserID;
                        pws.Add(pw);
                        if (pws.Count >= count)
                            return pws;
                    }
                }



            }
            // Reached when all four passes together stay below count.
            return pws;
        }

        /// <summary>
        /// Lists pending step ids with the entity and filter of their action, for callers that must
        /// check which records each step applies to. Unlike the to-do lists, there is no
        /// organisation check and no duplicate removal. Actions whose roles come from record data
        /// (RoleFromBizEntity not empty) are left out. A caller with no roles gets an empty list.
        /// </summary>
        public IList<ProcessingBizflowAction> GetAllProcessingBizflowAction()
        {
            IList<ProcessingBizflowAction> pwas = new List<ProcessingBizflowAction>();
            string roleString = "";
            foreach (Role role in Context.RoleList)
            {
                if (roleString == "") roleString = "'" + role.RoleID + "'";
                else roleString = roleString + ",'" + role.RoleID + "'";
            }
            if (roleString == "") return pwas;
            // wf_Bizflowactionrole is left-joined, and the where clause accepts either a role
            // match or a direct assignment to the caller, so an assigned step shows even when its
            // action has no role rows. roleid is not selected, so distinct removes rows that
            // differ only by role.
            string sql =
                "select distinct b.id,d.bizentityid,a.id as Bizflowinstanceid,d.bizfilter,b.StartDate " +
                " from wf_Bizflowinstance a WITH(NOLOCK) left join wf_Bizflowinstancedetail b WITH(NOLOCK) on a.id=b.Bizflowinstanceid" +
                " inner join wf_Bizflow c on a.Bizflowid=c.id" +
                " inner join wf_Bizflowaction d on b.Bizflowactionid=d.id" +
                " left join wf_Bizflowactionrole e on d.id=e.Bizflowactionid" +
                " left join base_user f on b.accredituser=f.userid" +
                " left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid" +
                " where (e.roleid in (" + roleString + ") or b.operatorid='" + Context.UserID + "') " +
                "and Bizflowstate=" + (int)(BizflowState.Running) + " and Bizflowactionstate=" + (int)BizflowActionState.Undefined +
                "  and (b.operatorid is null or b.operatorid='' or b.operatorid='" + Context.UserID + "') and " +
                " b.Bizflowinstanceid+b.Bizflowactionid not in " +
                " (select Bizflowinstanceid+Bizflowactionid from wf_Bizflowinstancedetail WITH(NOLOCK) where operatorid='" + Context.UserID +
                "' and Bizflowactionstate=" + (int)BizflowActionState.Successful + " and (b.operatorid is null or b.operatorid='')) and RoleFromBizEntity=''";
            // Newest steps come first.
            sql += " order by b.startdate desc";
            DataTable dt = DbAccess.Query(sql).Tables[0];
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                ProcessingBizflowAction pwa = CreateProcessingBizflowAction(dt, i);
                pwas.Add(pwa);
            }
            return pwas;
        }

        /// <summary>
        /// Unbounded to-do list built with the same four passes as the count overload. Here the
        /// organisation check runs one query per task, restricted to that task's record id, instead
        /// of caching the entity's list of ids.
        /// </summary>
        public IList<ProcessingBizflow> GetAllProcessingBizflow()
        {
            IList<ProcessingBizflow> pws = new List<ProcessingBizflow>();
            string roleString = "";
            foreach (Role role in Context.RoleList)
            {
                if (roleString == "") roleString = "'" + role.RoleID + "'";
                else roleString = roleString + ",'" + role.RoleID + "'";
            }
            if (roleString == "") return pws;
            string sql = "select distinct a.Bizflowid,Bizflowname,messagedesc,a.bizentityid,a.id as Bizflowinstanceid,b.id as Bizflowinstancedetailid,a.rowid,b.Bizflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,BizflowMessage  ,h.status" +
                " from wf_Bizflowinstance a WITH(NOLOCK) " +
                " inner join wf_Bizflowinstancedetail b WITH(NOLOCK) on a.id=b.Bizflowinstanceid" +
                " inner join wf_Bizflow c on a.Bizflowid=c.id" +
                " inner join wf_Bizflowaction d on b.Bizflowactionid=d.id" +
                " inner join wf_Bizflowactionrole e on d.id=e.Bizflowactionid" +
                " left join base_user f on b.accredituser=f.userid" +
                " left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid" +
                " left join Base_BizEntityStatus h on b.ID=h.id and h.BizEntityID='BFID' and h.userid='" + Context.UserID + "'" +
                " where e.roleid in (" + roleString + ") and Bizflowstate=" + (int)(BizflowState.Running) + " and Bizflowactionstate=" + (int)BizflowActionState.Undefined +
                 "  and (b.operatorid is null or b.operatorid='' or b.operatorid='" + Context.UserID + "') and " +
                " b.Bizflowinstanceid+b.Bizflowactionid not in " +
                " (select Bizflowinstanceid+Bizflowactionid from wf_Bizflowinstancedetail WITH(NOLOCK) " +
                " where operatorid='" + Context.UserID +
                "' and Bizflowactionstate=" + (int)BizflowActionState.Successful + " and (b.operatorid is null or b.operatorid=''))";
            sql += " order by b.startdate desc ";
            DataTable dt = DbAccess.Query(sql).Tables[0];
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                ProcessingBizflow pw = CreateProcessingBizflow(dt, i);
                if (pw.OrgSecurity)
                {
                    // A new BizInstance is created for each protected task. The query returns a
                    // row only if the record exists and, when a createby restriction applies,
                    // passes it.
                    BizInstance bi = new BizInstance();
                    string dataEntityID = bi.GetPrimaryDataEntityID(pw.BizEntityID);
                    string managedUserName = SqlCommon.GetManagedUserName("createby", Context.UserID, dataEntityID, Context);
                    if (managedUserName == "")
                        sql = "select id from " + bi.GetDataEntityCode(dataEntityID) + " where id='" + pw.RowID + "'  ";
                    else
                        sql = "select id from " + bi.GetDataEntityCode(dataEntityID) + " where id='" + pw.RowID + "' and " + managedUserName;

                    DataSet ds = DbAccess.Query(sql);
                    if (ds.Tables[0].Rows.Count > 0) pws.Add(pw);
                }
                else pws.Add(pw);
            }

            // Pass two over delegated roles, with the same query as in the count overload.
            roleString = "";
            foreach (Role role in Context.AccreditRole)
            {
                if (roleString == "") roleString = "'" + role.RoleID + "'";
                else roleString = roleString + ",'" + role.RoleID + "'";
            }

            if (roleString != "")
            {
                sql = "select distinct a.Bizflowid,Bizflowname,messagedesc,a.bizentityid,a.id as Bizflowinstanceid,b.id as Bizflowinstancedetailid,a.rowid,b.Bizflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,BizflowMessage    ,h.status" +
                " from wf_Bizflowinstance a WITH(NOLOCK) " +
                " inner join wf_Bizflowinstancedetail b WITH(NOLOCK) on a.id=b.Bizflowinstanceid" +
                " inner join wf_Bizflow c on a.Bizflowid=c.id" +
                " inner join wf_Bizflowaction d on b.Bizflowactionid=d.id" +
                " inner join wf_Bizflowactionrole e on d.id=e.Bizflowactionid" +
                " left join base_user f on b.accredituser=f.userid" +
                " left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid" +
                " left join Base_BizEntityStatus h on b.ID=h.id and h.BizEntityID='BFID' and h.userid='" + Context.UserID + "'" +
                " where e.roleid in (" + roleString + ") and Bizflowstate=" + (int)(BizflowState.Running) + " and Bizflowactionstate=" + (int)BizflowActionState.Undefined +
                "  and " +
            " b.Bizflowinstanceid+b.Bizflowactionid not in " +
            " (select Bizflowinstanceid+Bizflowactionid from wf_Bizflowinstancedetail WITH(NOLOCK) where operatorid='" + Context.UserID +
                "' and Bizflowactionstate<>" + (int)(BizflowActionState.Undefined) + ")";


                dt = DbAccess.Query(sql).Tables[0];
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    ProcessingBizflow pw = CreateProcessingBizflow(dt, i);
                    if (!detailIDHasExist(pws, pw.BizflowInstanceDetailID))
                    {
                        string userid = GetAccreditUser(Context.UserID);
                        pw.AccreditUser = userid;
                        pws.Add(pw);
                    }
                }
            }


            // Pass three: steps handed to the caller.
            string toUserid = "'" + Context.UserID + "'";
            sql = "select distinct a.Bizflowid,Bizflowname,messagedesc,a.bizentityid,a.id as Bizflowinstanceid,b.id as Bizflowinstancedetailid,a.rowid,b.Bizflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,BizflowMessage  " +
                ",h.status from wf_Bizflowinstance a WITH(NOLOCK) " +
                " inner join wf_Bizflowinstancedetail b WITH(NOLOCK) on a.id=b.Bizflowinstanceid" +
                " inner join wf_Bizflow c on a.Bizflowid=c.id" +
                " inner join wf_Bizflowaction d on b.Bizflowactionid=d.id" +
                " inner join wf_Bizflowactionrole e on d.id=e.Bizflowactionid" +
                " left join base_user f on b.accredituser=f.userid" +
                " left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid" +
                " left join Base_BizEntityStatus h on b.ID=h.id and h.BizEntityID='BFID' and h.userid='" + Context.UserID + "'" +
                " where Bizflowstate=" + (int)(BizflowState.Running) + " and Bizflowactionstate=" + (int)BizflowActionState.Undefined +
                "  and " +
                " operatorid in (" + toUserid + ")" +
                " and (deliverby<>'' or deliverby is not null)";

            dt = DbAccess.Query(sql).Tables[0];
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                ProcessingBizflow pw = CreateProcessingBizflow(dt, i);
                if (!detailIDHasExist(pws, pw.BizflowInstanceDetailID))
                {
                    pws.Add(pw);
                }
            }

            //处理代理授权的任务//

            RoleRightManager roleRightManager = new RoleRightManager();
            // Pass four: steps handed to the user who delegated to the caller.
            string FromUserID = roleRightManager.GetUserFromAccredit(Context.UserID);
            if (FromUserID != "")
            {

                toUserid = "'" + FromUserID + "'";
                sql = "select distinct a.Bizflowid,Bizflowname,messagedesc,a.bizentityid,a.id as Bizflowinstanceid,b.id as Bizflowinstancedetailid,a.rowid,b.Bizflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,BizflowMessage  " +
                    ",h.status from wf_Bizflowinstance a WITH(NOLOCK) " +
                    " inner join wf_Bizflowinstancedetail b WITH(NOLOCK) on a.id=b.Bizflowinstanceid" +
                    " inner join wf_Bizflow c on a.Bizflowid=c.id" +
                    " inner join wf_Bizflowaction d on b.Bizflowactionid=d.id" +
                    " inner join wf_Bizflowactionrole e on d.id=e.Bizflowactionid" +
                    " left join base_user f on b.accredituser=f.userid" +
                    " left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid" +
                    " left join Base_BizEntityStatus h on b.ID=h.id and h.BizEntityID='BFID' and h.userid='" + Context.UserID + "'" +
                    " where Bizflowstate=" + (int)(BizflowState.Running) + " and Bizflowactionstate=" + (int)BizflowActionState.Undefined +
                    "  and " +
                    " operatorid in (" + toUserid + ")" +
                    " and (deliverby<>'' or deliverby is not null)";

                dt = DbAccess.Query(sql).Tables[0];
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    ProcessingBizflow pw = CreateProcessingBizflow(dt, i);
                    if (!detailIDHasExist(pws, pw.BizflowInstanceDetailID))
                    {
                        // Swapped as in the count overload: the original operator becomes
                        // AccreditUser and the caller becomes the operator.
                        pw.AccreditUser = pw.OperatorID;
                        pw.OperatorID = Context.UserID;
                        pws.Add(pw);
                    }
                }



            }
            return pws;
        }

        /// <summary>
        /// Fullest to-do list. condition is appended verbatim to each query, so it must be a SQL
        /// predicate that is valid against the aliases a to h used there. Besides the four passes
        /// of the other overloads, it adds steps whose handlers are named in business data: the
        /// action names another entity (RoleFromBizEntity), a condition that picks rows there, and
        /// a column whose value is a role name or a user. A caller with no roles gets an empty
        /// list, and none of the later passes run.
        /// </summary>
        public IList<ProcessingBizflow> GetAllProcessingBizflow(string condition)
        {
            BizInstance bi = new BizInstance();
            // This overload gives its BizInstance the context, which the data lookups below then
            // use.
            bi.SetContext(Context);
            IList<ProcessingBizflow> pws = new List<ProcessingBizflow>();
            string roleString = "";
            foreach (Role role in Context.RoleList)
            {
                if (roleString == "") roleString = "'" + role.RoleID + "'";
                else roleString = roleString + ",'" + role.RoleID + "'";
            }
            if (roleString == "") return pws;
            // The role and operator checks are combined with OR, and the role join is a left join,
            // so a step assigned to the caller shows even if its action has no role rows.
            // RoleFromBizEntity='' leaves data-driven actions to the last region.
            string sql = "select distinct a.Bizflowid,Bizflowname,messagedesc,a.bizentityid,a.id as Bizflowinstanceid,b.id as Bizflowinstancedetailid,a.rowid,b.Bizflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,BizflowMessage  ,h.status " +
                " from wf_Bizflowinstance a WITH(NOLOCK) left join wf_Bizflowinstancedetail b WITH(NOLOCK) on a.id=b.Bizflowinstanceid" +
                " inner join wf_Bizflow c on a.Bizflowid=c.id" +
                " inner join wf_Bizflowaction d on b.Bizflowactionid=d.id" +
                " left join wf_Bizflowactionrole e on d.id=e.Bizflowactionid" +
                " left join base_user f on b.accredituser=f.userid" +
                " left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid" +
                " left join Base_BizEntityStatus h on b.ID=h.id and h.BizEntityID='BFID' and h.userid='" + Context.UserID + "'" +
                " where (e.roleid in (" + roleString + ") or b.operatorid='" + Context.UserID + "') and Bizflowstate=" + (int)(BizflowState.Running) + " and Bizflowactionstate=" + (int)BizflowActionState.Undefined +
                 "  and (b.operatorid is null or b.operatorid='' or b.operatorid='" + Context.UserID + "') and " +
                " b.Bizflowinstanceid+b.Bizflowactionid not in " +
                " (select Bizflowinstanceid+Bizflowactionid from wf_Bizflowinstancedetail WITH(NOLOCK)" +
                " where operatorid='" + Context.UserID +
                "' and Bizflowactionstate=" + (int)BizflowActionState.Successful + " and (b.operatorid is null or b.operatorid='')) and RoleFromBizEntity=''";
            if (!string.IsNullOrEmpty(condition))
                sql += " and " + condition;
            sql += " order by b.startdate desc";
            DataTable dt = DbAccess.Query(sql).Tables[0];
            // Same per-entity cache of visible record ids as in the count overload, shared by the
            // first two passes.
            Dictionary<string, DataTable> dts = new Dictionary<string, DataTable>();

            #region 解析流程
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                ProcessingBizflow pw = CreateProcessingBizflow(dt, i);
                if (detailIDHasExist(pws, pw.BizflowInstanceDetailID))
                    continue;
                if (pw.OrgSecurity)
                {
                    string managedUserName = "";
                    DataTable dtOrg;
                    if (dts.ContainsKey(pw.BizEntityID))
                        dtOrg = dts[pw.BizEntityID];
                    else
                    {
                        string dataEntityID = bi.GetPrimaryDataEntityID(pw.BizEntityID);
                        managedUserName = SqlCommon.GetManagedUserName("createby", Context.UserID, dataEntityID, Context);
                        if (managedUserName == "")
                            sql = "select distinct id from " + bi.GetDataEntityCode(dataEntityID) + " ";
                        else
                            sql = "select distinct id from " + bi.GetDataEntityCode(dataEntityID) + " where " + managedUserName;

                        dtOrg = DbAccess.Query(sql).Tables[0];
                        dts.Add(pw.BizEntityID, dtOrg);
                    }

                    if (dtOrg.Select("id='" + pw.RowID + "'").Length > 0)
                        pws.Add(pw);
                }
                else
                {
                    pws.Add(pw);
                }
            }

            #endregion

            #region 代理他人的任务//

            roleString = "";
            // userid is the delegating user. The delegated pass applies the operator filters and
            // organisation checks as that user and stamps the tasks with AccreditUser = userid.
            string userid = "";
            foreach (Role role in Context.AccreditRole)
            {
                if (roleString == "") roleString = "'" + role.RoleID + "'";
                else roleString = roleString + ",'" + role.RoleID + "'";
            }

            if (roleString != "")
            {
                // The delegating user is looked up once per call, not once per row as in the other
                // overloads.
                userid = GetAccreditUser(Context.UserID);
                sql = "select distinct a.Bizflowid,Bizflowname,messagedesc,a.bizentityid,a.id as Bizflowinstanceid,b.id as Bizflowinstancedetailid,a.rowid,b.Bizflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,BizflowMessage    ,h.status" +
 " from wf_Bizflowinstance a WITH(NOLOCK) left join wf_Bizflowinstancedetail b WITH(NOLOCK) on a.id=b.Bizflowinstanceid" +
 " inner join wf_Bizflow c on a.Bizflowid=c.id" +
 " inner join wf_Bizflowaction d on b.Bizflowactionid=d.id" +
 " left join wf_Bizflowactionrole e on d.id=e.Bizflowactionid" +
 " left join base_user f on b.accredituser=f.userid" +
 " left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid" +
 " left join Base_BizEntityStatus h on b.ID=h.id and h.BizEntityID='BFID' and h.userid='" + Context.UserID + "'" +
                 " where (e.roleid in (" + roleString + ") or b.operatorid='" + userid + "') and Bizflowstate=" + (int)(BizflowState.Running) + " and Bizflowactionstate=" + (int)BizflowActionState.Undefined +
                 "  and (b.operatorid is null or b.operatorid='' or b.operatorid='" + userid + "') " +
                 " and b.Bizflowinstanceid+b.Bizflowactionid not in" + " (select Bizflowinstanceid+Bizflowactionid from wf_Bizflowinstancedetail WITH(NOLOCK) where operatorid='" + userid +
                 "' and Bizflowactionstate=" + (int)BizflowActionState.Successful + " and (b.operatorid is null or b.operatorid='')) and RoleFromBizEntity=''";

                if (!string.IsNullOrEmpty(condition))
                    sql += " and " + condition;

                dt = DbAccess.Query(sql).Tables[0];
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    ProcessingBizflow pw = CreateProcessingBizflow(dt, i);
                    if (!detailIDHasExist(pws, pw.BizflowInstanceDetailID))
                    {
                        if (pw.OrgSecurity)
                        {
                            string managedUserName = "";
                            DataTable dtOrg;
                            if (dts.ContainsKey(pw.BizEntityID))
                                dtOrg = dts[pw.BizEntityID];
                            else
                            {
                                string dataEntityID = bi.GetPrimaryDataEntityID(pw.BizEntityID);
                                // The managed-user restriction is built for the delegating user,
                                // since the tasks belong to that user.
                                managedUserName = SqlCommon.GetManagedUserName("createby", userid, dataEntityID, Context);
                                if (managedUserName == "")
                                    sql = "select distinct id from " + bi.GetDataEntityCode(dataEntityID) + " ";
                                else
                                    sql = "select distinct id from " + bi.GetDataEntityCode(dataEntityID) + " where " + managedUserName;

                                dtOrg = DbAccess.Query(sql).Tables[0];
                                dts.Add(pw.BizEntityID, dtOrg);
                            }

                            if (dtOrg.Select("id='" + pw.RowID + "'").Length > 0)
                            {
                                pw.AccreditUser = userid;
                                pws.Add(pw);
                            }
                        }
                        else
                        {
                            pw.AccreditUser = userid;
                            pws.Add(pw);
                        }
                    }
                }
            }
            #endregion

            #region 有给你的任务//
            // Pass three, with condition and the RoleFromBizEntity='' filter.
            string toUserid = "'" + Context.UserID + "'";
            sql = "select distinct a.Bizflowid,Bizflowname,messagedesc,a.bizentityid,a.id as Bizflowinstanceid,b.id as Bizflowinstancedetailid,a.rowid,b.Bizflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,BizflowMessage  " +
                ",h.status from wf_Bizflowinstance a WITH(NOLOCK) left join wf_Bizflowinstancedetail b WITH(NOLOCK) on a.id=b.Bizflowinstanceid" +
                " inner join wf_Bizflow c on a.Bizflowid=c.id" +
                " inner join wf_Bizflowaction d on b.Bizflowactionid=d.id" +
                " left join wf_Bizflowactionrole e on d.id=e.Bizflowactionid" +
                " left join base_user f on b.accredituser=f.userid" +
                " left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid" +
                " left join Base_BizEntityStatus h on b.ID=h.id and h.BizEntityID='BFID' and h.userid='" + Context.UserID + "'" +
                " where Bizflowstate=" + (int)(BizflowState.Running) + " and Bizflowactionstate=" + (int)BizflowActionState.Undefined +
                "  and " +
                " operatorid in (" + toUserid + ")" +
                " and (deliverby<>'' or deliverby is not null) and RoleFromBizEntity=''";
            if (!string.IsNullOrEmpty(condition))
                sql += " and " + condition;

            dt = DbAccess.Query(sql).Tables[0];
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                ProcessingBizflow pw = CreateProcessingBizflow(dt, i);
                if (!detailIDHasExist(pws, pw.BizflowInstanceDetailID))
                {
                    pws.Add(pw);
                }
            }

            //处理代理授权的任务//

            RoleRightManager roleRightManager = new RoleRightManager();
            // Pass four as in the other overloads, also restricted by condition.
            string FromUserID = roleRightManager.GetUserFromAccredit(Context.UserID);
            if (FromUserID != "")
            {

                toUserid = "'" + FromUserID + "'";
                sql = "select distinct a.Bizflowid,Bizflowname,messagedesc,a.bizentityid,a.id as Bizflowinstanceid,b.id as Bizflowinstancedetailid,a.rowid,b.Bizflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,BizflowMessage  " +
                    ",h.status from wf_Bizflowinstance a WITH(NOLOCK) left join wf_Bizflowinstancedetail b WITH(NOLOCK) on a.id=b.Bizflowinstanceid" +
                    " inner join wf_Bizflow c on a.Bizflowid=c.id" +
                    " inner join wf_Bizflowaction d on b.Bizflowactionid=d.id" +
                    " left join wf_Bizflowactionrole e on d.id=e.Bizflowactionid" +
                    " left join base_user f on b.accredituser=f.userid" +
                    " left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid" +
                    " left join Base_BizEntityStatus h on b.ID=h.id and h.BizEntityID='BFID' and h.userid='" + Context.UserID + "'" +
                    " where Bizflowstate=" + (int)(BizflowState.Running) + " and Bizflowactionstate=" + (int)BizflowActionState.Undefined +
                    "  and " +
                    " operatorid in (" + toUserid + ")" +
                    " and (deliverby<>'' or deliverby is not null) and RoleFromBizEntity=''";
                if (!string.IsNullOrEmpty(condition))
                    sql += " and " + condition;

                dt = DbAccess.Query(sql).Tables[0];
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    ProcessingBizflow pw = CreateProcessingBizflow(dt, i);
                    if (!detailIDHasExist(pws, pw.BizflowInstanceDetailID))
                    {
                        pw.AccreditUser = pw.OperatorID;
                        pw.OperatorID = Context.UserID;
                        pws.Add(pw);
                    }
                }



            }
            #endregion

            #region 根据角色取任务
            // Data-driven roles, role-name form (roleFormIsUser=0). For each pending step, the
            // action's RoleFromCondition is filled with values from the flow's record and run
            // against RoleFromBizEntity. The step is kept when the RoleFromColumn value of any
            // returned row equals the name of one of the caller's roles.
            sql = "select distinct a.Bizflowid,Bizflowname,messagedesc,a.bizentityid,a.id as Bizflowinstanceid,b.id as Bizflowinstancedetailid,a.rowid,b.Bizflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,BizflowMessage" +
" , d.RoleFromBizEntity,d.RoleFromColumn,d.RoleFromCondition  " +
" ,h.status from wf_Bizflowinstance a WITH(NOLOCK) left join wf_Bizflowinstancedetail b WITH(NOLOCK) on a.id=b.Bizflowinstanceid" +
" inner join wf_Bizflow c on a.Bizflowid=c.id" +
" inner join wf_Bizflowaction d on b.Bizflowactionid=d.id" +
" left join wf_Bizflowactionrole e on d.id=e.Bizflowactionid" +
" left join base_user f on b.accredituser=f.userid" +
" left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid" +
" left join Base_BizEntityStatus h on b.ID=h.id and h.BizEntityID='BFID' and h.userid='" + Context.UserID + "'" +
                " where Bizflowstate=" + (int)(BizflowState.Running) + " and Bizflowactionstate=" + (int)BizflowActionState.Undefined +
               " and RoleFromBizEntity<>'' and roleFormIsUser=0";
            if (!string.IsNullOrEmpty(condition))
                sql += " and " + condition;

            dt = DbAccess.Query(sql).Tables[0];
            BizDataManager bdm = new BizDataManager();
            DataColumnManager dcm = new DataColumnManager();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                ProcessingBizflow pw = CreateProcessingBizflow(dt, i);
                string RoleFromBizEntity = dt.Rows[i]["RoleFromBizEntity"].ToString();
                // The primary data of the flow's entity supplies the name used in condition
                // tokens.
                BizData bizData = bdm.GetPrimaryEntity(dt.Rows[i]["bizentityid"].ToString());
                string RoleFromCondition = dt.Rows[i]["RoleFromCondition"].ToString();

                // Reads the flow's own record. If the record is missing, the tokens stay
                // unreplaced and the condition is used as written.
                DataSet ds = bi.GetDataByID(dt.Rows[i]["bizentityid"].ToString(), dt.Rows[i]["rowid"].ToString());
                if (ds.Tables[0].Rows.Count > 0)
                {
                    foreach (System.Data.DataColumn dc in ds.Tables[0].Columns)
                    {
                        // Each token [DataName].[Caption] is replaced by the record's value in
                        // quotes. Example: with data name Order and a Dept column holding D01,
                        // "[Dept].[Code]=[Order].[Dept]" becomes "[Dept].[Code]='D01'". Only the
                        // first row of the record query is used.
                        RoleFromCondition = RoleFromCondition.Replace("[" + bizData.Name + "].[" + dc.Caption + "]", "'" + ds.Tables[0].Rows[0][dc.Caption].ToString() + "'");
                    }
                }

                // The remaining names are rewritten through GetColumnCodesByNames for
                // RoleFromBizEntity before the condition runs against that entity.
                RoleFromCondition = bi.GetColumnCodesByNames(RoleFromBizEntity, RoleFromCondition);

                DataSet ds2 = bi.GetDataAllColumnByCondition(RoleFromBizEntity, RoleFromCondition, "");
                // The column definition supplies the column name to read from each returned row.
                DataColumn dcl = dcm.Get(dt.Rows[i]["RoleFromColumn"].ToString());
                foreach (DataRow dr in ds2.Tables[0].Rows)
                {
                    foreach (Role role in Context.RoleList)
                    {
                        // Roles match by Name here, not by RoleID, because the data column holds
                        // role names. The duplicate check keeps one entry per step even when
                        // several rows or roles match.
                        if (role.Name == dr[dcl.Name].ToString())
                        {
                            if (!detailIDHasExist(pws, pw.BizflowInstanceDetailID))
                            {
                                pws.Add(pw);
                            }
                        }
                    }
                }
            }
            // RoleList is known to be non-empty at this point, so the IN list below is never
            // empty.
            roleString =  "";
            foreach (Role role in Context.RoleList)
            {
                if (roleString == "") roleString = "'" + role.RoleID + "'";
                else roleString = roleString + ",'" + role.RoleID + "'";
            }
            // Data-driven users (roleFormIsUser=1). The same token replacement is used, but the
            // step must also be linked to one of the caller's roles, and a returned row must name
            // the caller.
            sql = "select distinct a.Bizflowid,Bizflowname,messagedesc,a.bizentityid,a.id as Bizflowinstanceid,b.id as Bizflowinstancedetailid,a.rowid,b.Bizflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,BizflowMessage" +
" , d.RoleFromBizEntity,d.RoleFromColumn,d.RoleFromCondition  " +
" ,h.status  from wf_Bizflowinstance a WITH(NOLOCK) left join wf_Bizflowinstancedetail b WITH(NOLOCK) on a.id=b.Bizflowinstanceid" +
" inner join wf_Bizflow c on a.Bizflowid=c.id" +
" inner join wf_Bizflowaction d on b.Bizflowactionid=d.id" +
" left join wf_Bizflowactionrole e on d.id=e.Bizflowactionid" +
" left join base_user f on b.accredituser=f.userid" +
" left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid" +
" left join Base_BizEntityStatus h on b.ID=h.id and h.BizEntityID='BFID' and h.userid='" + Context.UserID + "'" +
                " where Bizflowstate=" + (int)(BizflowState.Running) + " and Bizflowactionstate=" + (int)BizflowActionState.Undefined +
               " and RoleFromBizEntity<>'' and roleFormIsUser=1  and e.roleid in (" + roleString+ ") ";
            if (!string.IsNullOrEmpty(condition))
                sql += " and " + condition;

            dt = DbAccess.Query(sql).Tables[0];
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                ProcessingBizflow pw = CreateProcessingBizflow(dt, i);
                string RoleFromBizEntity = dt.Rows[i]["RoleFromBizEntity"].ToString();
                BizData bizData = bdm.GetPrimaryEntity(dt.Rows[i]["bizentityid"].ToString());
                string RoleFromCondition = dt.Rows[i]["RoleFromCondition"].ToString();

                // The record is read through GetDataAllColumnName with the primary data
                // definition, not through GetDataByID, and the column captions serve as token
                // names.
                DataSet ds = bi.GetDataAllColumnName(bizData, dt.Rows[i]["rowid"].ToString());
                if (ds.Tables[0].Rows.Count > 0)
                {
                    foreach (System.Data.DataColumn dc in ds.Tables[0].Columns)
                    {
                        RoleFromCondition = RoleFromCondition.Replace("[" + bizData.Name + "].[" + dc.Caption + "]", "'" + ds.Tables[0].Rows[0][dc.Caption].ToString() + "'");
                    }
                }

                RoleFromCondition = bi.GetColumnCodesByNames(RoleFromBizEntity, RoleFromCondition);

                DataSet ds2 = bi.GetDataAllColumnByCondition(RoleFromBizEntity, RoleFromCondition, "");
                DataColumn dcl = dcm.Get(dt.Rows[i]["RoleFromColumn"].ToString());
                foreach (DataRow dr in ds2.Tables[0].Rows)
                {
                    // The column may hold either the user name or the user id; a match on either
                    // keeps the step.
                    if (Context.UserName == dr[dcl.Name].ToString() || Context.UserID == dr[dcl.Name].ToString())
                    {
                        if (!detailIDHasExist(pws, pw.BizflowInstanceDetailID))
                        {
                            pws.Add(pw);
                        }
                    }
                }
            }
            #endregion

            return pws;
        }

        /// <summary>
        /// Sends time-limit alerts for every user. Each user's pending steps from
        /// GetAllProcessingBizflowByUser are checked. A step not yet flagged whose alert time has
        /// passed sends messages on the channels its action enables and is queued for flagging.
        /// Flags are written only after every user has been scanned, so a step visible to several
        /// users alerts each of them in the same run.
        /// </summary>
        public void CheckProcessingBizflow()
        {
            List<MessageSend> message = new List<MessageSend>();

            BizflowActionManager bwam = new BizflowActionManager();

            UserManager um = new UserManager();
            // All users are loaded and scanned one by one; each user costs the several queries of
            // GetAllProcessingBizflowByUser.
            IList<User> users = um.GetAll();
            string sql = "";
            MessageSendManager mm = new MessageSendManager();
            ArrayList listSql = new ArrayList();
            foreach (User user in users)
            {
                IList<ProcessingBizflow> pws = GetAllProcessingBizflowByUser(user.ID);
                foreach (ProcessingBizflow pw in pws)
                {
                    if (!pw.TimeLimitMessageSent)
                    {
                        BizflowAction wa = bwam.GetSimple(pw.BizflowActionID);
                        // The alert time is StartDate plus (ActionTimeLimit minus AlertTimeLimit)
                        // hours. Example: with limit 48 and alert 8, a step started at 09:00
                        // alerts from 01:00 two days later. DateTime.Parse uses the current
                        // culture and throws on a StartDate it cannot read.
                        if (DateTime.Parse(pw.StartDate).AddHours((double)(wa.ActionTimeLimit - wa.AlertTimeLimit)).CompareTo(DateTime.Now) < 0)
                        {
                            if (wa.TimeLimitSendIM)
                            {
                                // In-app message addressed to the user's name. Besides the queued
                                // message, a base_message row is written immediately below, so the
                                // alert also appears among the user's system messages.
                                MessageSend m = new MessageSend();
                                m.MessageType = MessageType.SysMessage;
                                m.PlanSendDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                m.Content = pw.MessageDesc;
                                m.Title = "待处理任务将超期通知";
                                m.FromAddress = "";
                                m.SendBy = "System";
                                m.UserName = "System";
                                m.SystemMessage = true;
                                m.MessageSendDetail = new List<MessageSendDetail>();
                                MessageSendDetail r = new MessageSendDetail();
                                r.ReceiveBy = user.Name;
                                m.MessageSendDetail.Add(r);
                                message.Add(m);

                                // The new message id comes from NewFieldID on base_message. The
                                // description goes in as a parameter; the other values are placed
                                // into the SQL text.
                                sql = "insert into base_message(messageid,messagecode,description,messagedate,bizentityid,keyvalue,userid,haveread) values ( '" + SqlCommon.NewFieldID("base_message", "messageid") + "'" +
                       "," + (int)EnumMessageCode.即将超期的消息 + ",@description" +
                       ", '" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'" +
                          ",'" + pw.BizEntityID + "','" + pw.RowID + "','" + user.ID + "',0)";
                                ArrayList messageParameters = new ArrayList();
                                messageParameters.Add(SqlCommon.CreateDataParameter("description", "审批任务将超期通知：" + pw.MessageDesc));
                                DbAccess.Execute(sql, messageParameters);
                            }
                            if (wa.TimeLimitSendMail)
                            {
                                // Mail channel, addressed to the user's Email.
                                MessageSend m = new MessageSend();
                                m.MessageType = MessageType.Email;
                                m.PlanSendDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                m.Content = pw.MessageDesc;
                                m.Title = "待处理任务将超期通知";
                                m.FromAddress = "";
                                m.SendBy = "System";
                                m.UserName = "System";
                                m.SystemMessage = false;
                                m.MessageSendDetail = new List<MessageSendDetail>();
                                MessageSendDetail r = new MessageSendDetail();
                                r.ReceiveBy = user.Email;
                                m.MessageSendDetail.Add(r);
                                message.Add(m);
                            }
                            if (wa.TimeLimitSendSMS)
                            {
                                // SMS channel, addressed to the user's Mobile.
                                MessageSend m = new MessageSend();
                                m.MessageType = MessageType.SMS;
                                m.PlanSendDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                m.Content = pw.MessageDesc;
                                m.Title = "待处理任务将超期通知";
                                m.FromAddress = "";
                                m.SendBy = "System";
                                m.UserName = "System";
                                m.SystemMessage = false;
                                m.MessageSendDetail = new List<MessageSendDetail>();
                                MessageSendDetail r = new MessageSendDetail();
                                r.ReceiveBy = user.Mobile;
                                m.MessageSendDetail.Add(r);
                                message.Add(m);
                            }
                            if (wa.TimeLimitSendWeixin)
                            {
                                // Weixin channel, addressed to the user's WeixinUserID.
                                MessageSend m = new MessageSend();
                                m.MessageType = MessageType.Weixin;
                                m.PlanSendDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                m.Content = pw.MessageDesc;
                                m.Title = "待处理任务将超期通知";
                                m.FromAddress = "";
                                m.SendBy = "System";
                                m.UserName = "System";
                                m.SystemMessage = false;
                                m.MessageSendDetail = new List<MessageSendDetail>();
                                MessageSendDetail r = new MessageSendDetail();
                                r.ReceiveBy = user.WeixinUserID;
                                m.MessageSendDetail.Add(r);
                                message.Add(m);
                            }
                            // The messages for one step are inserted immediately and the list is
                            // reset, so the next step does not send them again.
                            mm.InsertMessage(message);
                            message = new List<MessageSend>();
                            // Marks the step so the next run skips it. These updates are collected
                            // and run as one batch at the end.
                            listSql.Add("update WF_BizflowInstanceDetail set TimeLimitMessageSent=1 where id='" + pw.BizflowInstanceDetailID + "'");
                        }
                    }
                }
            }
            if (listSql.Count > 0)
            {
                // The queued updates are passed to DbAccess.Execute as a string array.
                string[] sqls = GetArray(listSql);
                DbAccess.Execute(sqls);
            }
        }

        /// <summary>
        /// Returns the pending steps of any given user, for deadline alerts. In the two role-based
        /// passes, only actions with both ActionTimeLimit and AlertTimeLimit above zero count.
        /// Roles come from RoleRightManager for that user, not from the context. A user with no
        /// roles gets an empty list.
        /// </summary>
        IList<ProcessingBizflow> GetAllProcessingBizflowByUser(string userID)
        {
            IList<ProcessingBizflow> pws = new List<ProcessingBizflow>();
            string roleString = "";
            RoleRightManager rm = new RoleRightManager();
            IList<Role> roles = rm.GetUserRole(userID);
            foreach (Role role in roles)
            {
                if (roleString == "") roleString = "'" + role.RoleID + "'";
                else roleString = roleString + ",'" + role.RoleID + "'";
            }
            if (roleString == "") return pws;
            // Reads the user's organisation id. The user must have a base_org row; otherwise
            // reading Rows[0] throws.
            string sql = "select a.id from base_org a left join base_user b on a.orgid=b.orgid " +
                " where b.userid=@userID";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("userID", userID));
            DataSet ds = DbAccess.Query(sql, parameters);
            string orgParent = ds.Tables[0].Rows[0][0].ToString();

            // Only unassigned steps here. The NOT IN subquery drops steps the user has already
            // approved.
            sql = "select distinct a.Bizflowid,Bizflowname,messagedesc,a.bizentityid,a.id as Bizflowinstanceid,b.id as Bizflowinstancedetailid,a.rowid,b.Bizflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,BizflowMessage  ,h.status" +
                " from wf_Bizflowinstance a WITH(NOLOCK) inner join wf_Bizflowinstancedetail b WITH(NOLOCK) on a.id=b.Bizflowinstanceid" +
                " inner join wf_Bizflow c on a.Bizflowid=c.id" +
                " inner join wf_Bizflowaction d on b.Bizflowactionid=d.id" +
                " inner join wf_Bizflowactionrole e on d.id=e.Bizflowactionid" +
                " left join base_user f on b.accredituser=f.userid" +
                " left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid" +
                " left join Base_BizEntityStatus h on b.ID=h.id and h.BizEntityID='BFID' and h.userid='" + Context.UserID + "'" +
                " where d.ActionTimeLimit>0 and d.AlertTimeLimit>0 and e.roleid in (" + roleString + ") and Bizflowstate=" + (int)(BizflowState.Running) + " and Bizflowactionstate=" + (int)BizflowActionState.Undefined +
                "  and (b.operatorid is null or b.operatorid='') and " +
                " b.Bizflowinstanceid+b.Bizflowactionid not in " +
                " (select Bizflowinstanceid+Bizflowactionid from wf_Bizflowinstancedetail WITH(NOLOCK) where operatorid='" + userID +
                "' and Bizflowactionstate=" + (int)BizflowActionState.Successful + ")";
            DataTable dt = DbAccess.Query(sql).Tables[0];
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                ProcessingBizflow pw = CreateProcessingBizflow(dt, i);
                if (pw.OrgSecurity)
                {
                    BizInstance bi = new BizInstance();
                    string dataEntityID = bi.GetPrimaryDataEntityID(pw.BizEntityID);
                    // Organisation security by id prefix: the record must be created by a user
                    // whose organisation id starts with this user's. For example, a user at 0102
                    // covers records from 0102 and from 010203. EscapeQuote doubles any quotes in
                    // RowID.
                    sql = "select id from " + bi.GetDataEntityCode(dataEntityID) + " where createby in (select username from base_user a inner join base_org b on a.orgid=b.orgid " +
                        " where b.id like '" + orgParent + "%') and id='" + EscapeQuote(pw.RowID) + "'";
                    ds = DbAccess.Query(sql);
                    if (ds.Tables[0].Rows.Count > 0) pws.Add(pw);
                }
                else pws.Add(pw);
            }

            // The second pass again uses the user's own roles, this time without the operator
            // filter, and drops steps where the user has any detail that is not pending.
            roleString = "";
            foreach (Role role in roles)
            {
                if (roleString == "") roleString = "'" + role.RoleID + "'";
                else roleString = roleString + ",'" + role.RoleID + "'";
            }

            if (roleString != "")
            {
                sql = "select distinct a.Bizflowid,Bizflowname,messagedesc,a.bizentityid,a.id as Bizflowinstanceid,b.id as Bizflowinstancedetailid,a.rowid,b.Bizflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,BizflowMessage    ,h.status" +
                " from wf_Bizflowinstance a WITH(NOLOCK) inner join wf_Bizflowinstancedetail b WITH(NOLOCK) on a.id=b.Bizflowinstanceid" +
                " inner join wf_Bizflow c on a.Bizflowid=c.id" +
                " inner join wf_Bizflowaction d on b.Bizflowactionid=d.id" +
                " inner join wf_Bizflowactionrole e on d.id=e.Bizflowactionid" +
                " left join base_user f on b.accredituser=f.userid" +
                " left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid" +
                " left join Base_BizEntityStatus h on b.ID=h.id and h.BizEntityID='BFID' and h.userid='" + Context.UserID + "'" +
                " where d.ActionTimeLimit>0 and d.AlertTimeLimit>0 and e.roleid in (" + roleString + ") and Bizflowstate=" + (int)(BizflowState.Running) + " and Bizflowactionstate=" + (int)BizflowActionState.Undefined +
                "  and " +
            " b.Bizflowinstanceid+b.Bizflowactionid not in " +
            " (select Bizflowinstanceid+Bizflowactionid from wf_Bizflowinstancedetail WITH(NOLOCK) where operatorid='" + userID +
                "' and Bizflowactionstate<>" + (int)(BizflowActionState.Undefined) + ")";


                dt = DbAccess.Query(sql).Tables[0];
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    ProcessingBizflow pw = CreateProcessingBizflow(dt, i);
                    // A task under organisation security is taken only above, where its record's organisation is checked.
                    if (!detailIDHasExist(pws, pw.BizflowInstanceDetailID) && !pw.OrgSecurity)
                    {
                        // AccreditUser is set to whoever delegated to this user, or to an empty
                        // string when nobody did.
                        string accUser = GetAccreditUser(userID);
                        pw.AccreditUser = accUser;
                        pws.Add(pw);
                    }
                }
            }

            // Pass three: steps handed to this user.
            string toUserid = "'" + userID + "'";
            sql = "select distinct a.Bizflowid,Bizflowname,messagedesc,a.bizentityid,a.id as Bizflowinstanceid,b.id as Bizflowinstancedetailid,a.rowid,b.Bizflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,BizflowMessage  " +
                ",h.status from wf_Bizflowinstance a WITH(NOLOCK) " +
                " inner join wf_Bizflowinstancedetail b WITH(NOLOCK) on a.id=b.Bizflowinstanceid" +
                " inner join wf_Bizflow c on a.Bizflowid=c.id" +
                " inner join wf_Bizflowaction d on b.Bizflowactionid=d.id" +
                " inner join wf_Bizflowactionrole e on d.id=e.Bizflowactionid" +
                " left join base_user f on b.accredituser=f.userid" +
                " left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid" +
                " left join Base_BizEntityStatus h on b.ID=h.id and h.BizEntityID='BFID' and h.userid='" + Context.UserID + "'" +
                " where Bizflowstate=" + (int)(BizflowState.Running) + " and Bizflowactionstate=" + (int)BizflowActionState.Undefined +
                "  and " +
                " operatorid in (" + toUserid + ")" +
                " and (deliverby<>'' or deliverby is not null)";

            dt = DbAccess.Query(sql).Tables[0];
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                ProcessingBizflow pw = CreateProcessingBizflow(dt, i);
                if (!detailIDHasExist(pws, pw.BizflowInstanceDetailID))
                {
                    pws.Add(pw);
                }
            }

            //处理代理授权的任务//

            string FromUserID = rm.GetUserFromAccredit(userID);
            // Pass four: steps handed to the user who delegated to this one.
            if (FromUserID != "")
            {

                toUserid = "'" + FromUserID + "'";
                sql = "select distinct a.Bizflowid,Bizflowname,messagedesc,a.bizentityid,a.id as Bizflowinstanceid,b.id as Bizflowinstancedetailid,a.rowid,b.Bizflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,BizflowMessage  " +
                    ",h.status from wf_Bizflowinstance a WITH(NOLOCK) inner join wf_Bizflowinstancedetail b WITH(NOLOCK) on a.id=b.Bizflowinstanceid" +
                    " inner join wf_Bizflow c on a.Bizflowid=c.id" +
                    " inner join wf_Bizflowaction d on b.Bizflowactionid=d.id" +
                    " inner join wf_Bizflowactionrole e on d.id=e.Bizflowactionid" +
                    " left join base_user f on b.accredituser=f.userid" +
                    " left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid" +
                    " left join Base_BizEntityStatus h on b.ID=h.id and h.BizEntityID='BFID' and h.userid='" + Context.UserID + "'" +
                    " where Bizflowstate=" + (int)(BizflowState.Running) + " and Bizflowactionstate=" + (int)BizflowActionState.Undefined +
                    "  and " +
                    " operatorid in (" + toUserid + ")" +
                    " and (deliverby<>'' or deliverby is not null)";

                dt = DbAccess.Query(sql).Tables[0];
                for (int i = 0; i < dt.Rows.Count; i++)
                {
                    ProcessingBizflow pw = CreateProcessingBizflow(dt, i);
                    if (!detailIDHasExist(pws, pw.BizflowInstanceDetailID))
                    {
                        // The original assignee becomes AccreditUser and this user becomes the
                        // operator.
                        pw.AccreditUser = pw.OperatorID;
                        pw.OperatorID = userID;
                        pws.Add(pw);
                    }
                }

            }

            return pws;
        }

        /// <summary>
        /// Returns the first user with an active delegation to toUserID that has already started,
        /// or an empty string. There is no ORDER BY, so the database decides which of several
        /// delegators comes first. No end date is checked.
        /// </summary>
        string GetAccreditUser(string toUserID)
        {
            // The start date is compared with the current time written as "yyyy-MM-dd HH:mm:ss";
            // in that format, string order and time order agree.
            string sql = "select distinct fromuserid from base_roleaccredit " +
                " where touserid=@toUserID and isactivity=1 and startdate<='" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("toUserID", toUserID));
            DataSet ds = DbAccess.Query(sql, parameters);
            if (ds.Tables[0].Rows.Count > 0)
                return ds.Tables[0].Rows[0][0].ToString();
            else return "";
        }

        /// <summary>
        /// Linear scan by detail id, used to merge the passes. Building a list of n tasks this way
        /// costs on the order of n squared comparisons.
        /// </summary>
        bool detailIDHasExist(IList<ProcessingBizflow> pws, string id)
        {
            for (int i = 0; i < pws.Count; i++)
            {
                if (pws[i].BizflowInstanceDetailID == id) return true;
            }
            return false;
        }

        /// <summary>
        /// Doubles single quotes for values placed inside quoted SQL literals, and maps null to an
        /// empty string. Example: O'Neil becomes O''Neil.
        /// </summary>
        static string EscapeQuote(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Turns a comma-separated key list into parameters named keyValue0, keyValue1 and so on,
        /// and returns their placeholders joined by commas. Each part is trimmed; a part wrapped in
        /// single quotes loses them and has doubled quotes undone, so " 'a''b', 7" gives the values
        /// a'b and 7. A comma inside a quoted value still splits it, an empty string gives one
        /// empty value, and null throws.
        /// </summary>
        private string AddKeyValueParameters(string keyValues, ArrayList parameters)
        {
            List<string> names = new List<string>();
            foreach (string part in keyValues.Split(','))
            {
                string value = part.Trim();
                if (value.Length >= 2 && value.StartsWith("'") && value.EndsWith("'"))
                    value = value.Substring(1, value.Length - 2).Replace("''", "'");
                // Numbering by names.Count keeps the names unique within the call and distinct
                // from the other parameters, which have different names.
                string name = "keyValue" + names.Count;
                parameters.Add(SqlCommon.CreateDataParameter(name, value));
                names.Add("@" + name);
            }
            return string.Join(",", names.ToArray());
        }

        /// <summary>
        /// Maps a row of GetAllProcessingBizflowAction; id is the detail id.
        /// </summary>
        static ProcessingBizflowAction CreateProcessingBizflowAction(DataTable dt, int i)
        {
            ProcessingBizflowAction pwa = new ProcessingBizflowAction();
            pwa.BizEntityID = dt.Rows[i]["BizEntityID"].ToString();
            pwa.BizFilter = dt.Rows[i]["BizFilter"].ToString();
            pwa.BizflowInstanceID = dt.Rows[i]["BizflowInstanceID"].ToString();
            pwa.ID = dt.Rows[i]["id"].ToString();
            return pwa;
        }

        /// <summary>
        /// Maps one to-do row. The summary comes from the instance's cached BizflowMessage. When
        /// none is stored, the flow's MessageDesc template is filled from record data; if every
        /// [Entity].[Column] token is resolved, the result is stored on the instance so later reads
        /// use the cache. Reading a to-do list can therefore write to wf_Bizflowinstance. The row
        /// must carry every column named here, including Status from the h join.
        /// </summary>
        static ProcessingBizflow CreateProcessingBizflow(DataTable dt, int i)
        {
            BizInstance bi = new BizInstance();
            ProcessingBizflow pw = new ProcessingBizflow();
            pw.BizEntityID = dt.Rows[i]["BizEntityID"].ToString();
            pw.ID = dt.Rows[i]["Bizflowid"].ToString();
            pw.RowID = dt.Rows[i]["rowid"].ToString();

            
            
            pw.MessageDesc = dt.Rows[i]["MessageDesc"].ToString();


            pw.BizflowID = dt.Rows[i]["BizflowID"].ToString();
            pw.BizflowActionName = dt.Rows[i]["ActionName"].ToString();
            pw.BizflowInstanceID = dt.Rows[i]["BizflowInstanceID"].ToString();

            // A DataRow indexer returns DBNull rather than null, and DBNull prints as an empty
            // string, so the second test is the one that catches a missing value.
            if (dt.Rows[i]["BizflowMessage"] == null || dt.Rows[i]["BizflowMessage"].ToString() == "")//还没有记录STATIC的信息，需要重新查找.
            {
                // Fills the template with this record's fields; the returned object replaces
                // MessageDesc.
                object obj = bi.GetDataFieldForBizflow(pw.BizEntityID, pw.RowID, pw.MessageDesc);
                if (obj != null) pw.MessageDesc = obj.ToString();

                // A remaining ".[" marks a token this record could not fill. GetTaskDesc then
                // tries the other records of the instance and finally removes known tokens.
                if (obj.ToString().Contains(".["))
                {
                    obj = GetTaskDesc(pw.BizflowInstanceID, pw.MessageDesc, pw.BizflowID);
                }
                // Only fully resolved text is cached. Otherwise the summary is shown empty, and
                // resolution is tried again on the next read.
                if (obj != null && !obj.ToString().Contains(".["))
                {
                    string sql = "update wf_Bizflowinstance set BizflowMessage=@BizflowMessage where id=@bizflowInstanceID ";
                    ArrayList parameters = new ArrayList();
                    parameters.Add(SqlCommon.CreateDataParameter("BizflowMessage", obj.ToString()));
                    parameters.Add(SqlCommon.CreateDataParameter("bizflowInstanceID", pw.BizflowInstanceID));
                    DbAccess.Execute(sql, parameters);
                    pw.MessageDesc = obj.ToString();
                }
                else pw.MessageDesc = "";
            }
            else pw.MessageDesc = dt.Rows[i]["BizflowMessage"].ToString();


            pw.Name = dt.Rows[i]["Bizflowname"].ToString();
            pw.BizflowActionID = dt.Rows[i]["BizflowActionID"].ToString();
            pw.BizflowInstanceDetailID = dt.Rows[i]["BizflowInstanceDetailID"].ToString();
            // AccreditUser as stored on the detail; the to-do passes may overwrite it for
            // delegated or handed-over tasks.
            pw.AccreditUser = dt.Rows[i]["AccreditUser"].ToString();
            pw.AccreditUserName = dt.Rows[i]["AccreditUserName"].ToString();
            // The role through which this row matched; when several roles match, it is the role of
            // the row that was kept.
            pw.RoleID = dt.Rows[i]["RoleID"].ToString();
            // A boolean prints as "True", so the comparison ignores case. NULL from the left join
            // counts as false.
            pw.OrgSecurity = dt.Rows[i]["OrgSecurity"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase);
            pw.DeliverBy = dt.Rows[i]["DeliverBy"].ToString();
            pw.OperatorID = dt.Rows[i]["operatorid"].ToString();
            pw.StartDate = dt.Rows[i]["StartDate"].ToString();

            pw.TimeLimitMessageSent = dt.Rows[i]["TimeLimitMessageSent"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase);
            // Per-user read status from Base_BizEntityStatus, set through SetProcessingStatus.
            pw.Status = SqlCommon.GetString(dt.Rows[i]["Status"]);
            return pw;
        }

        /// <summary>
        /// Same mapping as CreateProcessingBizflow, plus the outcome fields of a handled step:
        /// result, OperateDate and the action state. It reads no Status column, because
        /// GetAllProcessedBizflow's select has none.
        /// </summary>
        static ProcessingBizflow CreateProcessedBizflow(DataTable dt, int i)
        {
            BizInstance bi = new BizInstance();
            ProcessingBizflow pw = new ProcessingBizflow();
            pw.BizEntityID = dt.Rows[i]["BizEntityID"].ToString();
            pw.ID = dt.Rows[i]["Bizflowid"].ToString();
            pw.RowID = dt.Rows[i]["rowid"].ToString();
            pw.MessageDesc = dt.Rows[i]["MessageDesc"].ToString();
            pw.BizflowID = dt.Rows[i]["BizflowID"].ToString();
            pw.BizflowActionName = dt.Rows[i]["ActionName"].ToString();
            pw.BizflowInstanceID = dt.Rows[i]["BizflowInstanceID"].ToString();

            if (dt.Rows[i]["BizflowMessage"] == null || dt.Rows[i]["BizflowMessage"].ToString() == "")//还没有记录STATIC的信息，需要重新查找.
            {
                object obj = bi.GetDataFieldForBizflow(pw.BizEntityID, pw.RowID, pw.MessageDesc);
                if (obj != null) pw.MessageDesc = obj.ToString();

                if (obj.ToString().Contains(".["))
                {
                    obj = GetTaskDesc(pw.BizflowInstanceID, pw.MessageDesc, pw.BizflowID);
                }
                if (obj != null && !obj.ToString().Contains(".["))
                {
                    string sql = "update wf_Bizflowinstance set BizflowMessage=@BizflowMessage where id=@bizflowInstanceID ";
                    ArrayList parameters = new ArrayList();
                    parameters.Add(SqlCommon.CreateDataParameter("BizflowMessage", obj.ToString()));
                    parameters.Add(SqlCommon.CreateDataParameter("bizflowInstanceID", pw.BizflowInstanceID));
                    DbAccess.Execute(sql, parameters);
                    pw.MessageDesc = obj.ToString();
                }
                else pw.MessageDesc = "";
            }
            else pw.MessageDesc = dt.Rows[i]["BizflowMessage"].ToString();


            pw.Name = dt.Rows[i]["Bizflowname"].ToString();
            pw.BizflowActionID = dt.Rows[i]["BizflowActionID"].ToString();
            pw.BizflowInstanceDetailID = dt.Rows[i]["BizflowInstanceDetailID"].ToString();
            pw.AccreditUser = dt.Rows[i]["AccreditUser"].ToString();
            pw.AccreditUserName = dt.Rows[i]["AccreditUserName"].ToString();
            pw.RoleID = dt.Rows[i]["RoleID"].ToString();
            pw.OrgSecurity = dt.Rows[i]["OrgSecurity"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase);
            pw.DeliverBy = dt.Rows[i]["DeliverBy"].ToString();
            pw.OperatorID = dt.Rows[i]["operatorid"].ToString();
            pw.StartDate = dt.Rows[i]["StartDate"].ToString();

            pw.TimeLimitMessageSent = dt.Rows[i]["TimeLimitMessageSent"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase);

            pw.Result = dt.Rows[i]["result"].ToString();
            pw.OperateDate = dt.Rows[i]["OperateDate"].ToString();
            // Unboxing cast: the state must arrive as the enum's underlying integer type.
            pw.ActionState = (BizflowActionState)dt.Rows[i]["BizflowActionState"];
            return pw;
        }

        /// <summary>
        /// Resolves a summary template against the records linked to an instance. It applies each
        /// detail row's record in turn and stops as soon as no ".[" remains. If tokens still
        /// remain, it removes every [EntityName].[ColumnName] token defined by the flow's entities.
        /// Example: "[Order].[No] / [Invoice].[Sum]" with only an order linked becomes "A100 /
        /// [Invoice].[Sum]" and then "A100 / ". Tokens that name no known column stay in the text.
        /// </summary>
        static object GetTaskDesc(string bizflowInstanceID, string messageDesc, string bizflowID)
        {
            object obj = messageDesc;
            BizInstance bi = new BizInstance();

            //先查找是否有相关的数据
            string sql = "select bizentityid,rowid from wf_bizflowinstancedetail WITH(NOLOCK) where bizflowinstanceid='" + bizflowInstanceID + "'";
            DataSet ds = DbAccess.Query(sql);
            for (int j = 0; j < ds.Tables[0].Rows.Count; j++)
            {
                // DataRow values come back as DBNull, not null, so rows without an entity or row
                // id are still passed on, as empty strings.
                if (ds.Tables[0].Rows[j][0] != null && ds.Tables[0].Rows[j][1] != null)
                    obj = bi.GetDataFieldForBizflow(ds.Tables[0].Rows[j][0].ToString(), ds.Tables[0].Rows[j][1].ToString(), obj.ToString());

                if (obj != null && !obj.ToString().Contains(".["))
                {
                    break;
                }
            }

            if (obj != null && obj.ToString().Contains(".["))//如果未替换,将流程所有的标记替换成空.
            {
                BizflowManager bm = new BizflowManager();
                IList<BizEntity> bizEntitys = bm.GetAllBizEntity(bizflowID);
                foreach (BizEntity bizEntity in bizEntitys)
                {
                    DataColumnManager dcm = new DataColumnManager();
                    // The columns of the entity's primary data entity supply the token names to
                    // strip.
                    IList<DataColumn> dcs = dcm.GetAll(bi.GetPrimaryDataEntityID(bizEntity.ID));
                    foreach (DataColumn dc in dcs)
                    {
                        // Checked before each replacement, so the scan ends as soon as the text is
                        // clean.
                        if (obj != null && !obj.ToString().Contains(".["))
                        {
                            break;
                        }
                        obj = obj.ToString().Replace("[" + bizEntity.Name + "].[" + dc.Name + "]", "");
                    }
                    if (obj != null && !obj.ToString().Contains(".["))
                    {
                        break;
                    }
                }
            }

            return obj;
        }
        /// <summary>
        /// Returns true when any instance linked to this record through a detail row has a
        /// Bizflowstate numerically greater than BizflowState.Terminate.
        /// </summary>
        public bool RowHasCommitted(string bizEntityID, string keyValue)
        {
            string sql = "select a.id as Bizflowinstanceid,* from wf_Bizflowinstance a left join wf_bizflowinstancedetail b on a.id=b.bizflowinstanceid" +
                " where b.bizentityid=@bizEntityID and b.rowid=@keyValue and Bizflowstate>" + (int)BizflowState.Terminate;
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
            parameters.Add(SqlCommon.CreateDataParameter("keyValue", keyValue));
            DataSet ds = DbAccess.Query(sql, parameters);
            DataTable dt = DbAccess.Query(sql, parameters).Tables[0];
            if (dt.Rows.Count > 0)
                return true;
            else return false;
        }
        /// <summary>
        /// Cancels an instance. The instance becomes Terminate, and every still-pending detail
        /// becomes Terminated, stamped with the caller and the current time. The two updates run as
        /// separate statements.
        /// </summary>
        public void AbortBizflowIntance(string id)
        {
            string sql = "update wf_Bizflowinstance " +
                " set Bizflowstate=" + (int)(BizflowState.Terminate) +
                "  where id=@id ";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("id", id));
            DbAccess.Execute(sql, parameters);
            sql = "update wf_Bizflowinstancedetail set operatorid='" + Context.UserID + "',operatedate='" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                "', bizflowactionstate=" + (int)BizflowActionState.Terminated +
                " where bizflowinstanceid='" + id +
                "' and bizflowactionstate=" + (int)BizflowActionState.Undefined;
            DbAccess.Execute(sql); ;
        }

        /// <summary>
        /// Parses XOML text with WorkflowMarkupSerializer. The root element must deserialize to a
        /// SequentialWorkflowActivity, otherwise the cast throws; malformed markup also throws.
        /// </summary>
        public System.Workflow.Activities.SequentialWorkflowActivity CreateBizflow(string xoml)
        {
            // The object created here is replaced by the deserialized one.
            SequentialWorkflowActivity bizflow = new SequentialWorkflowActivity();
            using (XmlReader reader = XmlReader.Create(new StringReader(xoml)))
            {
                WorkflowMarkupSerializer serializer = new WorkflowMarkupSerializer();
                bizflow = (SequentialWorkflowActivity)serializer.Deserialize(reader);
            }
            return bizflow;
        }
        /// <summary>
        /// Converts the queued statements into the string array DbAccess.Execute takes, keeping
        /// their order.
        /// </summary>
        string[] GetArray(ArrayList listSQL)
        {
            string[] SQLs = new string[listSQL.Count];
            for (int i = 0; i < listSQL.Count; i++)
            {
                SQLs[i] = listSQL[i].ToString();
            }
            return SQLs;
        }
        /// <summary>
        /// Starts a flow on a record at its first action and immediately approves that action as
        /// the caller, with the start text "业务流程开始"; ProcessAction recognises this text and skips
        /// the processed-task notice. The first detail is inserted without bizentityid and rowid;
        /// the update ProcessAction queues for that detail fills them in. Returns false when the
        /// flow or its XOML is missing.
        /// </summary>
        public bool CommitRow(string bizEntityID, string keyValue, Bizflow bizflow)
        {
            BizflowManager bm = new BizflowManager();
            Bizflow aBizflow = bizflow;
            if (aBizflow == null || aBizflow.Xoml == null) return false;
            SequentialWorkflowActivity wb = CreateBizflow(aBizflow.Xoml);

            string[] SQLs = new string[2];
            string bizflowinstanceID = "";
            string bizflowinstancedetailID = "";
            // The first action's id comes from BizflowManager; its activity name is looked up
            // later through the detail.
            string bizflowActionID = bm.GetFirstActionID(bizflow);

            // Both inserts are built only when the tree has at least one activity.
            if (wb.Activities.Count > 0)
            {
                bizflowinstanceID = SqlCommon.NewID("wf_Bizflowinstance");
                SQLs[0] = "insert into wf_Bizflowinstance (id,Bizflowid,bizentityid,rowid,Bizflowstate) values  " +
                    "('" + bizflowinstanceID + "','" + aBizflow.ID + "','" + bizEntityID + "','" + keyValue + "'," + (int)(BizflowState.Running) + ") ";
                bizflowinstancedetailID = SqlCommon.NewID("wf_Bizflowinstancedetail");
                SQLs[1] = "insert into wf_Bizflowinstancedetail ( id,Bizflowinstanceid,Bizflowactionid,Bizflowactionstate,startdate ) values " +
                    "('" + bizflowinstancedetailID + "','" + bizflowinstanceID + "','" + bizflowActionID + "'," + (int)(BizflowActionState.Undefined) + ",'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')";
            }
            // The instance and its first detail are written before ProcessAction runs, because
            // ProcessAction reloads the step from the database.
            DbAccess.Execute(SQLs);

            ProcessAction(GetProcessingBizflow(bizflowinstancedetailID), BizflowActionState.Successful, "业务流程开始", bizEntityID, keyValue);
            //修改状态

            return true;

        }
        /// <summary>
        /// Same as the three-argument CommitRow, but it starts at the action named actionName and
        /// records the entity and row on the first detail directly. Returns false when the flow has
        /// no such action.
        /// </summary>
        public bool CommitRow(string bizEntityID, string keyValue, Bizflow bizflow,string actionName)
        {
            BizflowManager bm = new BizflowManager();
            Bizflow aBizflow = bizflow;
            if (aBizflow == null || aBizflow.Xoml == null) return false;
            SequentialWorkflowActivity wb = CreateBizflow(aBizflow.Xoml);

            string[] SQLs = new string[2];
            string bizflowinstanceID = "";
            string bizflowinstancedetailID = "";

            BizflowActionManager bwam = new BizflowActionManager();
            BizflowAction ba = bwam.GetSimple(aBizflow.ID, actionName);
            if (ba == null) return false;
            if (wb.Activities.Count > 0)
            {
                bizflowinstanceID = SqlCommon.NewID("wf_Bizflowinstance");
                SQLs[0] = "insert into wf_Bizflowinstance (id,Bizflowid,bizentityid,rowid,Bizflowstate) values  " +
                    "('" + bizflowinstanceID + "','" + aBizflow.ID + "','" + bizEntityID + "','" + keyValue + "'," + (int)(BizflowState.Running) + ") ";
                bizflowinstancedetailID = SqlCommon.NewID("wf_Bizflowinstancedetail");
                SQLs[1] = "insert into wf_Bizflowinstancedetail ( id,Bizflowinstanceid,Bizflowactionid,Bizflowactionstate,startdate,bizentityid,rowid ) values " +
                    "('" + bizflowinstancedetailID + "','" + bizflowinstanceID + "','" + ba.ID + "'," + (int)(BizflowActionState.Undefined) + ",'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + bizEntityID + "','" + keyValue + "')";
            }
            DbAccess.Execute(SQLs);

            ProcessAction(GetProcessingBizflow(bizflowinstancedetailID), BizflowActionState.Successful, "业务流程开始", bizEntityID, keyValue);
            //修改状态

            return true;

        }
        /// <summary>
        /// Creates the instance and a pending detail at the named action without processing it, so
        /// the step waits in its handlers' to-do lists. Returns false when the flow, its XOML or
        /// the action is missing.
        /// </summary>
        public bool CommitRowToAction(string bizEntityID, string keyValue, Bizflow bizflow, string actionName)
        {
            BizflowManager bm = new BizflowManager();
            Bizflow aBizflow = bizflow;
            if (aBizflow == null || aBizflow.Xoml == null) return false;
            SequentialWorkflowActivity wb = CreateBizflow(aBizflow.Xoml);

            string[] SQLs = new string[2];
            string bizflowinstanceID = "";
            string bizflowinstancedetailID = "";

            BizflowActionManager bwam = new BizflowActionManager();
            BizflowAction ba = bwam.GetSimple(aBizflow.ID, actionName);
            if (ba == null) return false;
            if (wb.Activities.Count > 0)
            {
                bizflowinstanceID = SqlCommon.NewID("wf_Bizflowinstance");
                SQLs[0] = "insert into wf_Bizflowinstance (id,Bizflowid,bizentityid,rowid,Bizflowstate) values  " +
                    "('" + bizflowinstanceID + "','" + aBizflow.ID + "','" + bizEntityID + "','" + keyValue + "'," + (int)(BizflowState.Running) + ") ";
                bizflowinstancedetailID = SqlCommon.NewID("wf_Bizflowinstancedetail");
                SQLs[1] = "insert into wf_Bizflowinstancedetail ( id,Bizflowinstanceid,Bizflowactionid,Bizflowactionstate,startdate,bizentityid,rowid ) values " +
                    "('" + bizflowinstancedetailID + "','" + bizflowinstanceID + "','" + ba.ID + "'," + (int)(BizflowActionState.Undefined) + ",'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + bizEntityID + "','" + keyValue + "')";
            }
            DbAccess.Execute(SQLs);

            return true;

        }

        /// <summary>
        /// Loads one detail as a to-do item, or returns null. Here bizentityid is the action's (d)
        /// and rowid is the detail's (b), unlike the to-do lists, which take both from the
        /// instance; a newly inserted detail therefore has an empty RowID. Because
        /// wf_Bizflowactionrole is inner-joined, an action with no role rows gives null; with
        /// several roles, the first row is used.
        /// </summary>
        public ProcessingBizflow GetProcessingBizflow(string id)
        {
            string sql = "select distinct a.Bizflowid,Bizflowname,messagedesc,d.bizentityid,a.id as Bizflowinstanceid,b.id as Bizflowinstancedetailid,b.rowid,b.Bizflowactionid,actionname,accredituser,f.username as accreditusername ,g.orgsecurity,e.roleid" +
                ",b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,BizflowMessage   ,h.status" +
                " from wf_Bizflowinstance a WITH(NOLOCK) inner join wf_Bizflowinstancedetail b WITH(NOLOCK) on a.id=b.Bizflowinstanceid" +
                " inner join wf_Bizflow c on a.Bizflowid=c.id" +
                " inner join wf_Bizflowaction d on b.Bizflowactionid=d.id" +
                " inner join wf_Bizflowactionrole e on d.id=e.Bizflowactionid" +
                " left join base_user f on b.accredituser=f.userid" +
                " left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid" +
                " left join Base_BizEntityStatus h on b.ID=h.id and h.BizEntityID='BFID' and h.userid='" + Context.UserID + "'" +
                " where b.id=@id";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("id", id));
            DataTable dt = DbAccess.Query(sql, parameters).Tables[0];
            if (dt.Rows.Count > 0)
            {
                ProcessingBizflow pw = CreateProcessingBizflow(dt, 0);
                return pw;
            }
            else return null;
        }

        /// <summary>
        /// Processes a step without a return target for rejections.
        /// </summary>
        public BizflowState ProcessAction(ProcessingBizflow processingBizflow, BizflowActionState BizflowActionState, string result, string bizEntityID, string rowID)
        {
            return ProcessAction(processingBizflow, BizflowActionState, result, bizEntityID, rowID,"");
        }

        /// <summary>
        /// Records one decision on a step and moves the flow on. The decision's writes are queued
        /// in listSQL and run together after the switch, so queries inside the switch still see the
        /// old state. Rejection sends the flow back to returnToAction and termination ends it.
        /// Approval either reopens the same action for the next signer, waits for parallel
        /// branches, creates the next pending steps, or completes the instance. Suspension hands
        /// the step to the user in processingBizflow.OperatorID. Returns Terminate, Complete or
        /// Running.
        /// </summary>
        public BizflowState ProcessAction(ProcessingBizflow processingBizflow, BizflowActionState BizflowActionState, string result, string bizEntityID, string rowID,string returnToAction)
        {
            BizflowState retValue = BizflowState.Running;
            bool genNextAction = false;
            string detailID = "";
            BizflowManager bm = new BizflowManager();
            BizflowActionManager bwam = new BizflowActionManager();
            Bizflow aBizflow = bm.Get(processingBizflow.BizflowID);

            SequentialWorkflowActivity wb = CreateBizflow(aBizflow.Xoml);
            BizInstance bi = new BizInstance();
            string operatorID = "";
            List<string> operatorRole = new List<string>();
            ArrayList listSQL = new ArrayList();
            BizflowAction nextWa = null;
            // Stamps the current detail with the caller, the escaped result, the current time, the
            // new state, the item's AccreditUser, and the record being processed.
            listSQL.Add("update wf_Bizflowinstancedetail set operatorid='" + Context.UserID + "', result='" + EscapeQuote(result) + "'" +
                ",operatedate='" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                "', Bizflowactionstate=" + (int)BizflowActionState + ",accredituser='" + processingBizflow.AccreditUser + "' " +
                 ",  bizentityid='" + bizEntityID + "',rowid='" + rowID + "'  where id='" + processingBizflow.BizflowInstanceDetailID + "'");
            // A fresh manager without context is enough here, since loading an instance by id
            // reads no context.
            BizflowInstanceManager bim = new BizflowInstanceManager();
            // Loaded before any queued write runs, so its step list shows the state before this
            // decision; it supplies return targets and operator sources.
            BizflowInstance bizflowInstance = bim.GetBizflowInstance(processingBizflow.BizflowInstanceID);
            switch (BizflowActionState)
            {
                case BizflowActionState.Unsuccessful:
                    // A rejection must carry a reason. The exception stops the method before any
                    // queued statement runs.
                    if (result == "") throw new Exception("必须填入拒绝原因");
                    string returnOperatorID = "";
                    string returnActionID = "";
                    // Details arrive in time order and the loop keeps overwriting, so the most
                    // recent step named returnToAction supplies the action and its operator; the
                    // step goes back to that person.
                    foreach (BizflowInstanceDetail bizflowInstanceDetail in bizflowInstance.BizflowInstanceDetail)
                    {
                        if (bizflowInstanceDetail.BizflowAction != null && bizflowInstanceDetail.Name == returnToAction)
                        {
                            returnOperatorID = bizflowInstanceDetail.OperatorID;
                            returnActionID = bizflowInstanceDetail.BizflowAction.ID;
                        }
                    }

                    // New detail id for the step that is sent back.
                    detailID = SqlCommon.NewID("wf_Bizflowinstancedetail");
                    // The returned-to step is a new pending detail, not a reopening of the old
                    // row.
                    listSQL.Add("insert into wf_Bizflowinstancedetail ( id,Bizflowinstanceid,Bizflowactionid,Bizflowactionstate,StartDate,operatorid ) values " +
                        "('" + detailID + "','" + processingBizflow.BizflowInstanceID + "','" + returnActionID + "'," + (int)(BizflowActionState.Undefined) + ",'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + returnOperatorID + "')");
                    break;
                case BizflowActionState.Terminated:
                    // Termination also requires a reason and throws before any write when it is
                    // empty.
                    if (result == "") throw new Exception("必须填入中止原因");
                    // Only the instance row changes here; the instance's other pending details
                    // keep their state, unlike in AbortBizflowIntance.
                    listSQL.Add("update wf_Bizflowinstance set Bizflowstate=" + (int)(BizflowState.Terminate) + " where id='" +
                    processingBizflow.BizflowInstanceID + "'");
                    retValue = BizflowState.Terminate;
                    break;
                case BizflowActionState.Successful:
                    // For a multi-person action, the step completes only when
                    // CurrentActionComplete finds the caller is the last role member left.
                    // Otherwise the else branch adds another pending copy of this action for the
                    // next signer.
                    if (CurrentActionComplete(processingBizflow))
                    {
                        // hasActions becomes true when a parallel sibling branch still has open
                        // work. The approval is then recorded, and the flow waits at the join
                        // instead of moving on. This applies only when the current action is the
                        // last activity of an IfElse branch.
                        bool hasActions = false;
                        //检查当前节点
                        Activity currentAction = GetAction(wb, processingBizflow.BizflowActionName);

                        //加一个自条件分支中加分支支持 begin
                        if (currentAction != null
                            && currentAction.Parent != null
                            && currentAction.Parent is IfElseBranchActivity
                            && ((IfElseBranchActivity)(currentAction.Parent)).Activities[((IfElseBranchActivity)(currentAction.Parent)).Activities.Count - 1].Name == currentAction.Name
                            )
                        {
                            // Sibling branches are gathered at up to three nesting levels: this
                            // branch; its outer branch, when this IfElse ends that branch; and one
                            // level above that. Finishing the last node of an inner parallel split
                            // therefore also waits for the outer split's branches.
                            IfElseBranchActivity currentBranch = (IfElseBranchActivity)(currentAction.Parent);
                            List<Activity> brotherActions = new List<Activity>();
                            brotherActions = FindBrothers(processingBizflow, bwam, currentBranch, brotherActions);
                            if (currentBranch.Parent != null && currentBranch.Parent.Parent != null)
                            {
                                IfElseBranchActivity outerBranch = currentBranch.Parent.Parent as IfElseBranchActivity;
                                if (outerBranch != null
                                     && outerBranch.Activities[outerBranch.Activities.Count - 1].Name == currentBranch.Parent.Name)
                                {
                                    brotherActions = FindBrothers(processingBizflow, bwam, outerBranch, brotherActions);
                                }
                                if (outerBranch != null && outerBranch.Parent != null && outerBranch.Parent.Parent != null)
                                {
                                    IfElseBranchActivity topBranch = outerBranch.Parent.Parent as IfElseBranchActivity;
                                    if (topBranch != null
                                         && topBranch.Activities[topBranch.Activities.Count - 1].Name == outerBranch.Parent.Name)
                                    {
                                        brotherActions = FindBrothers(processingBizflow, bwam, topBranch, brotherActions);
                                    }
                                }
                            }
                            // Starting id for the inserts. Each insert takes SqlCommon.NextID of
                            // the previous value, so several rows can be queued with distinct ids
                            // before any is written.
                            detailID = SqlCommon.NewID("wf_Bizflowinstancedetail");
                            foreach (Activity a in brotherActions)
                            {
                                BizflowAction ba = bwam.GetSimple(processingBizflow.BizflowID, a.Name);
                                // All details of the sibling action in this instance, in any
                                // state.
                                List<BizflowInstanceDetail> bizflowInstanceDetails = GetBizflowInstanceDetails(processingBizflow.BizflowInstanceID, ba.ID);
                                foreach (BizflowInstanceDetail bizflowInstanceDetail in bizflowInstanceDetails)
                                {
                                    // Any pending detail of a sibling means that branch is still
                                    // running.
                                    if (bizflowInstanceDetail.BizflowActionState == BizflowActionState.Undefined) hasActions = true;
                                    if (bizflowInstanceDetail.BizflowActionState == BizflowActionState.Unsuccessful)
                                    {
                                        bool hasException = true;
                                        foreach (BizflowInstanceDetail bid in bizflowInstanceDetails)
                                        {
                                            // StartDate strings are compared: the rejection
                                            // reopens the branch only if it is the newest detail
                                            // of that action. Example: details started at 10:00
                                            // (rejected) and 11:00 (pending) leave the rejection
                                            // alone, since a newer row exists.
                                            if (bid.StartDate.CompareTo(bizflowInstanceDetail.StartDate) > 0)
                                            {
                                                hasException = false;
                                            }
                                        }
                                        if (hasException)//创建一个退回节点
                                        {
                                            hasActions = true;
                                            detailID = SqlCommon.NextID(detailID);
                                            // The branch is reopened with the operator who
                                            // rejected it.
                                            listSQL.Add("insert into wf_Bizflowinstancedetail ( id,Bizflowinstanceid,Bizflowactionid,Bizflowactionstate,StartDate,operatorID ) values " +
                                                "('" + detailID + "','" + processingBizflow.BizflowInstanceID + "','" + bizflowInstanceDetail.BizflowAction.ID + "'," + (int)(BizflowActionState.Undefined) + ",'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + bizflowInstanceDetail.OperatorID + "')");
                                        }
                                    }
                                }
                            }
                        }
                        //加一个条件分支中加分支支持 end

                        if (hasActions) break;

                        //检查下一步
                        List<Activity> nextActions = FindNextActions(processingBizflow, wb, bizEntityID, rowID);

                        // nextActions is null when the walk ran off the end of the flow; both null
                        // and empty lead to completion below.
                        if (nextActions != null)
                        {
                            // Starting id for the next-step inserts, advanced with NextID before
                            // each one.
                            detailID = SqlCommon.NewID("wf_Bizflowinstancedetail");

                            foreach (Activity nextAction in nextActions)
                            {
                                if (BizflowActionState == BizflowActionState.Successful)
                                {
                                    // Get is used here because OperatorIDFroms and ProcessType are
                                    // read from its result. An action named in the tree but not
                                    // defined stops processing with an exception before any write.
                                    nextWa = bwam.Get(processingBizflow.BizflowID, nextAction.Name);
                                    if (nextWa == null) throw new Exception("节点未定义：" + nextAction.Name);
                                    // The next handler is read from record data: each configured
                                    // source column is tried in order until one yields a non-empty
                                    // value.
                                    if (nextWa.OperatorIDFroms != null)
                                    {
                                        object obj = null;
                                        foreach (BizflowAction.OperatorIDFrom operatorIDfrom in nextWa.OperatorIDFroms)
                                        {
                                            // For this step's entity, the record being processed
                                            // is used. For another entity, the row id comes from
                                            // the first detail of the instance that carries that
                                            // entity, or is empty when none does.
                                            if (operatorIDfrom.BizEntityID == bizEntityID) obj = GetBizflowActionInputValue(processingBizflow.BizflowInstanceID, operatorIDfrom.BizEntityID, operatorIDfrom.DataColumnID, rowID);
                                            else
                                            {
                                                string sourceRowID = "";
                                                foreach (BizflowInstanceDetail bid in bizflowInstance.BizflowInstanceDetail)
                                                {
                                                    if (bid.BizEntityID == operatorIDfrom.BizEntityID)
                                                    {
                                                        sourceRowID = bid.RowID;
                                                        break;
                                                    }
                                                }
                                                obj = GetBizflowActionInputValue(processingBizflow.BizflowInstanceID, operatorIDfrom.BizEntityID, operatorIDfrom.DataColumnID, sourceRowID);
                                            }
                                            // The first non-empty value ends the search.
                                            if (obj != null && obj.ToString() != "") break;
                                        }

                                        string userId = "";
                                        if (obj != null)
                                        {
                                            // The value may be a user name or a user id: a
                                            // matching base_user name gives its id, otherwise the
                                            // value itself is used as the id.
                                            string sql2 = "select userid from base_user where username=@username";
                                            ArrayList userParameters = new ArrayList();
                                            userParameters.Add(SqlCommon.CreateDataParameter("username", obj.ToString()));
                                            DataSet ds = DbAccess.Query(sql2, userParameters);
                                            if (ds.Tables[0].Rows.Count > 0)
                                                userId = ds.Tables[0].Rows[0][0].ToString();
                                            else userId = obj.ToString();
                                        }

                                        // Looks for a pending detail of the next action already in
                                        // the database; inserts queued in this call are not yet
                                        // visible to it.
                                        DataSet dsTmp = DbAccess.Query("select * from wf_Bizflowinstancedetail WITH(NOLOCK) where Bizflowinstanceid='" + processingBizflow.BizflowInstanceID +
                                                   "' and Bizflowactionid='" + nextWa.ID + "' and Bizflowactionstate=" + (int)BizflowActionState.Undefined);
                                        // A new detail is inserted only when the instance has no
                                        // pending detail for this action yet.
                                        if (dsTmp.Tables[0].Rows.Count == 0)//防止循环回退造成一种业务节点当前处理任务多出的情况。
                                        {
                                            detailID = SqlCommon.NextID(detailID);
                                            listSQL.Add("insert into wf_Bizflowinstancedetail ( id,Bizflowinstanceid,Bizflowactionid,Bizflowactionstate,StartDate,operatorID ) values " +
                                                "('" + detailID + "','" + processingBizflow.BizflowInstanceID + "','" + nextWa.ID + "'," + (int)(BizflowActionState.Undefined) + ",'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + EscapeQuote(userId) + "')");
                                            // Records the assigned operator of the last inserted
                                            // step for the auto-advance check.
                                            operatorID = userId;
                                        }
                                    }
                                    else
                                    {
                                        DataSet dsTmp = DbAccess.Query("select * from wf_Bizflowinstancedetail where Bizflowinstanceid='" + processingBizflow.BizflowInstanceID +
                                                   "' and Bizflowactionid='" + nextWa.ID + "' and Bizflowactionstate=" + (int)BizflowActionState.Undefined);
                                        if (dsTmp.Tables[0].Rows.Count == 0)//防止循环回退造成一种业务节点当前处理任务多出的情况。
                                        {
                                            detailID = SqlCommon.NextID(detailID);
                                            // With no operator, the step waits for any member of
                                            // the action's roles.
                                            listSQL.Add("insert into wf_Bizflowinstancedetail ( id,Bizflowinstanceid,Bizflowactionid,Bizflowactionstate,StartDate ) values " +
                                                "('" + detailID + "','" + processingBizflow.BizflowInstanceID + "','" + nextWa.ID + "'," + (int)(BizflowActionState.Undefined) + ",'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')");

                                        }
                                    }
                                    genNextAction = true;

                                    // The roles of the last next action; together with operatorID
                                    // they drive the auto-advance check.
                                    operatorRole = nextWa.RoleID;
                                }
                            }
                        }
                        if (nextActions == null || nextActions.Count == 0)
                        {

                            if (BizflowActionState == BizflowActionState.Successful)
                            {
                                // With no successor, the instance is finished.
                                listSQL.Add("update wf_Bizflowinstance set Bizflowstate=" + (int)(BizflowState.Complete) + " where id='" +
                                processingBizflow.BizflowInstanceID + "'");
                                retValue = BizflowState.Complete;
                            }
                        }
                    }
                    else
                    {
                        // Another pending copy of the same action for the remaining role members.
                        // The to-do queries hide it from the caller, who now has a Successful
                        // detail for this instance and action.
                        string detailID2 = SqlCommon.NewID("wf_Bizflowinstancedetail");
                        listSQL.Add("insert into wf_Bizflowinstancedetail ( id,Bizflowinstanceid,Bizflowactionid,Bizflowactionstate,startdate ) values " +
                            "('" + detailID2 + "','" + processingBizflow.BizflowInstanceID + "','" + processingBizflow.BizflowActionID + "'," + (int)(BizflowActionState.Undefined) + ",'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')");
                    }
                    break;
                case BizflowActionState.Suspended:
                    // Hands the step over with a new pending detail of the same action. Its
                    // operator is whatever processingBizflow.OperatorID holds, and its deliverby
                    // is the caller; the to-do passes that require deliverby show it to that
                    // operator.
                    string detailID3 = SqlCommon.NewID("wf_Bizflowinstancedetail");
                    listSQL.Add("insert into wf_Bizflowinstancedetail ( id,Bizflowinstanceid,Bizflowactionid,Bizflowactionstate,deliverby,operatorid,StartDate ) values " +
                        "('" + detailID3 + "','" + processingBizflow.BizflowInstanceID + "','" + processingBizflow.BizflowActionID + "'," + (int)(BizflowActionState.Undefined) + ",'" + Context.UserID + "','" + processingBizflow.OperatorID + "','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')");
                    break;
            }

            //以下为处理DeliverBy,以及后续节点的DeliverBy
            if (processingBizflow.DeliverBy == "" && BizflowActionState != BizflowActionState.Unsuccessful &&
                BizflowActionState != BizflowActionState.Terminated)
            {
                // Output mappings run unless the step was rejected or terminated, and only when
                // the step itself was not handed over (DeliverBy empty). Each mapping writes a
                // fixed value or a context value into a column of every record of the mapped
                // entity that is linked to this instance.
                BizflowAction ba = bwam.Get(processingBizflow.BizflowID, processingBizflow.BizflowActionName);
                BizEntityManager bem = new BizEntityManager();
                BizDataManager bdm = new BizDataManager();
                DataColumnManager dcm = new DataColumnManager();
                foreach (BizflowOutput bo in ba.BizflowOutput)
                {
                    BizData bizData = bdm.GetPrimaryEntity(bo.BizEntityID);
                    if (bo.Value != null && bo.Value.ToString() != "")
                    {
                        DataColumn dataColumn = dcm.Get(bo.DataColumnID);
                        // For a single-select column that refers to another entity, GetColumnValue
                        // translates the configured display value into the stored value.
                        if (dataColumn.RsEntity != "" && !dataColumn.RsMultiSelect)
                        {
                            bo.Value = bi.GetColumnValue(dataColumn.RsEntity, dataColumn.RsColumn, dataColumn.RsDisplayColumn, bo.Value.ToString());
                        }
                        // The target rows are found through the instance's details that carry the
                        // mapped entity.
                        listSQL.Add("update " + bizData.DataEntityCode + " set " + dataColumn.Code + "= '" + bo.Value + "' where id in (select rowid from wf_bizflowinstancedetail where bizflowinstanceid='" +
                        processingBizflow.BizflowInstanceID + "' and bizentityid='" + bo.BizEntityID + "')");
                    }
                    if (bo.ContextValue != "")
                    {
                        DataColumn dataColumn = dcm.Get(bo.DataColumnID);
                        // GetContextValue resolves the context expression; the marker strings
                        // checked below are then replaced by data from this processing.
                        string retV = SqlCommon.GetContextValue(bo.ContextValue, "yyyy-MM-dd");
                        // Processing-time marker: the current time in the column's DateFormat, or
                        // in "yyyy-MM-dd HH:mm:ss" when the column has none.
                        if (retV == "处理时间")
                        {
                            if (dataColumn.DateFormat != "")
                                retV = DateTime.Now.ToString(dataColumn.DateFormat);
                            else
                                retV = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        // Opinion markers: the result text, optionally followed by the caller's
                        // LoginName and the current time, separated by spaces.
                        if (retV == "处理意见") retV = result;
                        if (retV == "处理意见+处理人") retV = result + " " + Context.LoginName;
                        if (retV == "处理意见+处理人+处理时间") retV = result + " " + Context.LoginName + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        // The context-derived text is quote-doubled before it goes into the
                        // statement.
                        listSQL.Add("update " + bizData.DataEntityCode + " set " + dataColumn.Code + "= '" + EscapeQuote(retV) + "' where id in (select rowid from wf_bizflowinstancedetail where bizflowinstanceid='" +
                        processingBizflow.BizflowInstanceID + "' and bizentityid='" + bo.BizEntityID + "')");
                    }
                }
            }
            string[] SQLs = GetArray(listSQL);
            // All queued statements run here in queue order: first the stamp on the current
            // detail, then state changes, inserts and output writes.
            DbAccess.Execute(SQLs);

            // Auto-advance: the next step is approved at once, with the text "同一人处理，系统自动跳转", when
            // its action is of type PreOperator, the caller would handle it (assigned to the
            // caller, or unassigned with a shared role), and it is on the same entity. detailID,
            // nextWa, operatorID and operatorRole all refer to the last next step created. The &
            // operator evaluates both operands; neither has side effects.
            if (BizflowActionState == BizflowActionState.Successful & genNextAction)
            {
                if (nextWa.ProcessType == ProcessTypes.PreOperator)
                {
                    if (Context.UserID == operatorID || (operatorID == "" && RoleInAction(Context.RoleList, operatorRole)))
                    {
                        // detailID is the last id generated for a next step.
                        ProcessingBizflow pw = GetProcessingBizflow(detailID);
                        if (processingBizflow.BizEntityID == nextWa.BizEntityID)//如果是同一个单据上的审批
                        {
                            ProcessAction(pw, BizflowActionState.Successful, "同一人处理，系统自动跳转", processingBizflow.BizEntityID, processingBizflow.RowID);
                        }
                    }
                }
            }

            // Refreshes the cached summary from the record just processed.
            UpdateBizflowMessage(processingBizflow.BizflowID, processingBizflow.BizflowInstanceID, bizEntityID, rowID);

            UserMessageManager umm = new UserMessageManager();
            umm.SetContext(Context);
            // The start text from CommitRow and processBizflow suppresses the processed-task
            // notice.
            if (result != "业务流程开始") umm.ProcessedTaskMessage(processingBizflow, result);
            if (genNextAction)
            {
                // The new step is reloaded to notify its handlers. A fresh detail has an empty
                // RowID, because rowid is not set when it is inserted; it is filled with the
                // current record before ProcessingTaskMessage is called.
                processingBizflow = GetProcessingBizflow(detailID);
                if (processingBizflow != null && processingBizflow.RowID == "")
                {
                    processingBizflow.RowID = rowID;
                    umm.ProcessingTaskMessage(processingBizflow);
                }
            }
            return retValue;
        }

        /// <summary>
        /// Returns true when any action role id equals the RoleID of any given role; an empty list
        /// on either side gives false.
        /// </summary>
        bool RoleInAction(IList<Role> roles, List<string> actionRoleIDs)
        {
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
        /// Rebuilds an instance's cached summary from the flow's MessageDesc template, first with
        /// the given record and then through GetTaskDesc if tokens remain. An empty result after
        /// trimming leaves the stored message unchanged.
        /// </summary>
        public void UpdateBizflowMessage(string bizflowID, string bizflowInstanceID, string bizEntityID, string rowID)
        {
            BizInstance bi = new BizInstance();
            string desc = "";
            //获取摘要文字
            BizflowManager bm = new BizflowManager();
            Bizflow aBizflow = bm.Get(bizflowID);
            object obj = bi.GetDataFieldForBizflow(bizEntityID, rowID, aBizflow.MessageDesc);
            if (obj != null) desc = obj.ToString();

            if (obj.ToString().Contains(".["))
            {
                desc = GetTaskDesc(bizflowInstanceID, aBizflow.MessageDesc, bizflowID).ToString();
            }

            desc = desc.Trim();
            if (desc != "")
            {
                string sql = "update wf_Bizflowinstance set BizflowMessage=@BizflowMessage where id=@bizflowInstanceID ";
                ArrayList parameters = new ArrayList();
                parameters.Add(SqlCommon.CreateDataParameter("BizflowMessage", desc));
                parameters.Add(SqlCommon.CreateDataParameter("bizflowInstanceID", bizflowInstanceID));
                DbAccess.Execute(sql, parameters);
            }
        }

        /// <summary>
        /// For a branch of an IfElse whose action is marked ParaBranch, appends every process node
        /// of the other branches to brotherActions and returns the list. For a non-parallel IfElse,
        /// or one without an action definition, the list comes back unchanged. Example: split P has
        /// branch B1 with A1 and A2 and branch B2 with A3; called for B1, it adds A3.
        /// </summary>
        List<Activity> FindBrothers(ProcessingBizflow processingBizflow, BizflowActionManager waManager, IfElseBranchActivity branch, List<Activity> brotherActions)
        {
            BizflowAction ba = waManager.GetSimple(processingBizflow.BizflowID, branch.Parent.Name);
            if (ba != null && ba.ParaBranch)
            {
                for (int j = 0; j < branch.Parent.Activities.Count; j++)
                {
                    if (branch.Parent.Activities[j].Name != branch.Name)
                    {
                        brotherActions = GetAllSub(branch.Parent.Activities[j], brotherActions);
                    }
                }
            }
            return brotherActions;
        }

        /// <summary>
        /// Flattens an activity into its process nodes: a node adds itself, an IfElse recurses into
        /// all its branches, and a branch recurses into its children. Any other activity type
        /// returns null.
        /// </summary>
        List<Activity> GetAllSub(Activity activity, List<Activity> results)
        {
            // Process nodes are recognised by the CLR type name "流程节点" of the custom activity
            // class.
            if (activity.GetType().Name == "流程节点")
            {
                results.Add(activity);
                return results;
            }
            else if (activity is IfElseActivity)
            {
                foreach (IfElseBranchActivity branch in ((IfElseActivity)activity).Activities)
                    for (int i = 0; i < branch.Activities.Count; i++)
                        results = GetAllSub(branch.Activities[i], results);
                return results;
            }
            else if (activity is IfElseBranchActivity)
            {
                for (int i = 0; i < ((IfElseBranchActivity)activity).Activities.Count; i++)
                    results = GetAllSub(((IfElseBranchActivity)activity).Activities[i], results);
                return results;
            }
            else return null;
        }

        /// <summary>
        /// Single-class actions complete on one approval. For other actions, rows are counted for
        /// users in the action's roles who have no detail as operator anywhere in this instance
        /// (the left join leaves the state NULL); a user holding two listed roles counts twice. The
        /// caller's own stamp is still queued, so a count of exactly one means the caller is the
        /// last such user, provided the caller has not acted earlier in this instance.
        /// </summary>
        bool CurrentActionComplete(ProcessingBizflow pw)
        {
            BizflowActionManager bwam = new BizflowActionManager();
            BizflowAction ba = bwam.GetSimple(pw.BizflowActionID);
            if (ba.ActionClassID ==BizflowActionClass.Single) return true;
            else
            {
                string roles = "";
                for (int i = 0; i < ba.RoleID.Count; i++)
                {
                    if (roles == "") roles = "'" + ba.RoleID[i] + "'";
                    else roles = roles + ",'" + ba.RoleID[i] + "'";
                }
                string sql = "select username,Bizflowactionstate from base_user a left join base_userrole b on a.userid=b.userid" +
                " left join wf_Bizflowinstancedetail c on a.userid=c.operatorid " +
                " and Bizflowinstanceid='" + pw.BizflowInstanceID + "' " +
                    " where b.roleid in (" + roles + ") and Bizflowactionstate is null";
                DataSet ds = DbAccess.Query(sql);
                if (ds.Tables[0].Rows.Count == 1) return true;
                else
                {
                    return false;
                }
            }
        }
        /// <summary>
        /// Returns the single next node, or null at the end of the flow; UnProcessAction uses it.
        /// </summary>
        Activity FindNextAction(ProcessingBizflow pw, SequentialWorkflowActivity bizflowActivity, string bizEntityID, string rowID)
        {
            Activity ca = GetAction(bizflowActivity, pw.BizflowActionName);
            Activity pa = GetParentAction(ca);
            if (pa != null)
                return GetProcessableAction(pa, pw.BizflowID, bizEntityID, rowID);
            else return null;
        }
        /// <summary>
        /// Returns all next nodes; null when the step is the last in the flow or no branch applies.
        /// </summary>
        List<Activity> FindNextActions(ProcessingBizflow pw, SequentialWorkflowActivity bizflowActivity, string bizEntityID, string rowID)
        {
            List<Activity> activities = new List<Activity>();
            Activity ca = GetAction(bizflowActivity, pw.BizflowActionName);
            Activity pa = GetParentAction(ca);
            if (pa != null)
                return GetProcessableActions(pa, pw.BizflowID, bizEntityID, rowID, activities);
            else return null;
        }
        /// <summary>
        /// Searches the top-level activities in order and returns the first activity whose name
        /// matches, descending into IfElse branches; null when none matches.
        /// </summary>
        Activity GetAction(SequentialWorkflowActivity bizflowActivity, string actionName)
        {
            for (int i = 0; i < bizflowActivity.Activities.Count; i++)
            {
                Activity ca = FindAction(bizflowActivity.Activities[i], actionName);
                if (ca != null) return ca;
            }
            return null;
        }
        /// <summary>
        /// Despite its name, returns the activity that follows the given one in its sequence. When
        /// the activity is the last child, the only child, or a branch of an IfElse, the search
        /// climbs to the parent; reaching the root returns null. Example: in the sequence A, IfElse
        /// X (B1: B, C; B2: D), E, for C it climbs to B1, then to X, and returns E.
        /// </summary>
        Activity GetParentAction(Activity activity)
        {
            if (activity == null)
            {
                return null;
            }
            else
            {
                CompositeActivity bp = activity.Parent;

                // An IfElse's children are alternative branches, not a sequence, so it is never
                // stepped through.
                if (bp != null && bp.Activities.Count > 1 && !(bp is IfElseActivity))
                {
                    for (int i = 0; i < bp.Activities.Count; i++)
                    {
                        if (bp.Activities[i].Name == activity.Name && i != bp.Activities.Count - 1)
                        {
                            return bp.Activities[i + 1];
                        }
                    }
                }
                else
                    return GetParentAction(bp);
            }
            // Reached when the activity is the last child: the search continues from its parent.
            return GetParentAction(activity.Parent);
        }
        /// <summary>
        /// Resolves an activity into the node that actually runs next. A node returns itself. For
        /// an IfElse, the first branch with no condition, or whose TransferCondition holds for the
        /// record, is entered at its first child; if no branch applies, the activity after the
        /// IfElse is tried. Other activity types give null.
        /// </summary>
        Activity GetProcessableAction(Activity activity, string BizflowID, string bizEntityID, string keyValue)
        {
            if (activity.GetType().Name == "流程节点")
            {
                return activity;
            }
            else
            {
                if (activity is IfElseActivity)
                {
                    foreach (IfElseBranchActivity branchActivity in ((IfElseActivity)activity).Activities)
                    {
                        BizflowActionManager bwam = new BizflowActionManager();
                        BizflowAction wa = bwam.GetSimple(BizflowID, branchActivity.Name);
                        if (wa == null || wa.TransferCondition == "")
                        {
                            if (branchActivity.Activities.Count > 0)  //流程有可用分支
                            {
                                return GetProcessableAction(branchActivity.Activities[0], BizflowID, bizEntityID, keyValue);
                            }
                        }
                        else
                        {
                            BizInstance bi = new BizInstance();
                            DataEntityManager dem = new DataEntityManager();
                            string dataEntityName = dem.Get(bi.GetPrimaryDataEntityID(bizEntityID)).Name;
                            // The condition is rewritten to column codes and combined with the
                            // record id, as in "(cond) and [Order].id='R7'"; any returned row
                            // means the branch applies.
                            DataSet ds = bi.GetDataByConditionIgnoreFilter(bizEntityID, "(" + bi.GetColumnCodesByNames(wa.BizEntityID, wa.TransferCondition) + ") and [" + dataEntityName + "].id='" + keyValue + "'", "");
                            if (ds.Tables[0].Rows.Count > 0 && branchActivity.Activities.Count > 0)
                                return GetProcessableAction(branchActivity.Activities[0], BizflowID, bizEntityID, keyValue);
                        }
                    }
                    Activity pa = GetParentAction(activity);
                    if (pa != null)
                        return GetProcessableAction(pa, BizflowID, bizEntityID, keyValue);
                }
                return null;
            }
        }

        /// <summary>
        /// List version used by ProcessAction. For an IfElse marked ParaBranch, every branch whose
        /// condition holds contributes its next nodes, so several steps open at once; if none
        /// applies, the activity after the IfElse is tried. For a plain IfElse, the first
        /// applicable branch wins. Results accumulate in activities.
        /// </summary>
        List<Activity> GetProcessableActions(Activity activity, string BizflowID, string bizEntityID, string keyValue, List<Activity> activities)
        {
            BizflowActionManager bwam = new BizflowActionManager();
            if (activity.GetType().Name == "流程节点")
            {
                activities.Add(activity);
                return activities;
            }
            else
            {
                if (activity is IfElseActivity)
                {
                    BizflowAction wa2 = bwam.GetSimple(BizflowID, activity.Name);
                    if (wa2 != null && wa2.ParaBranch)//并行分支
                    {
                        foreach (IfElseBranchActivity branchActivity in ((IfElseActivity)activity).Activities)
                        {
                            BizflowAction wa = bwam.GetSimple(BizflowID, branchActivity.Name);
                            if (wa == null || wa.TransferCondition == "")
                            {
                                // Parallel branches without a condition always open, starting from
                                // their first child.
                                activities = GetProcessableActions(branchActivity.Activities[0], BizflowID, bizEntityID, keyValue, activities);
                            }
                            else
                            {
                                BizInstance bi = new BizInstance();
                                DataEntityManager dem = new DataEntityManager();
                                string dataEntityName = dem.Get(bi.GetPrimaryDataEntityID(bizEntityID)).Name;
                                DataSet ds = bi.GetDataByConditionIgnoreFilter(bizEntityID, "(" + bi.GetColumnCodesByNames(wa.BizEntityID, wa.TransferCondition) + " ) and [" + dataEntityName + "].id='" + keyValue + "'", "");
                                if (ds.Tables[0].Rows.Count > 0 && branchActivity.Activities.Count > 0)
                                    activities = GetProcessableActions(branchActivity.Activities[0], BizflowID, bizEntityID, keyValue, activities);
                            }
                        }
                        if (activities.Count == 0)
                        {
                            Activity pa = GetParentAction(activity);
                            if (pa != null)
                                return GetProcessableActions(pa, BizflowID, bizEntityID, keyValue, activities);
                        }
                        else return activities;
                    }
                    else//条件分支
                    {
                        foreach (IfElseBranchActivity branchActivity in ((IfElseActivity)activity).Activities)
                        {
                            BizflowAction wa = bwam.GetSimple(BizflowID, branchActivity.Name);
                            if (wa == null || wa.TransferCondition == "")
                                return GetProcessableActions(branchActivity.Activities[0], BizflowID, bizEntityID, keyValue, activities);
                            else
                            {
                                BizInstance bi = new BizInstance();
                                DataEntityManager dem = new DataEntityManager();
                                string dataEntityName = dem.Get(bi.GetPrimaryDataEntityID(bizEntityID)).Name;
                                DataSet ds = bi.GetDataByConditionIgnoreFilter(bizEntityID, "( " + bi.GetColumnCodesByNames(wa.BizEntityID, wa.TransferCondition) + " ) and [" + dataEntityName + "].id='" + keyValue + "'", "");
                                if (ds.Tables[0].Rows.Count > 0 && branchActivity.Activities.Count > 0)
                                    return GetProcessableActions(branchActivity.Activities[0], BizflowID, bizEntityID, keyValue, activities);
                            }
                        }
                        Activity pa = GetParentAction(activity);
                        if (pa != null)
                            return GetProcessableActions(pa, BizflowID, bizEntityID, keyValue, activities);
                    }
                }
                // Activities that are neither nodes nor IfElse activities, and IfElse activities
                // with nowhere to go, end here with null.
                return null;
            }
        }

        /// <summary>
        /// Depth-first name search that descends only into IfElse branches; other composite
        /// activities are matched by their own name only.
        /// </summary>
        Activity FindAction(Activity activity, string actionName)
        {
            if (activity.Name == actionName) return activity;
            else
            {
                if (activity is IfElseActivity)
                {
                    foreach (IfElseBranchActivity branch in ((IfElseActivity)activity).Activities)
                    {
                        foreach (Activity activity2 in branch.Activities)
                        {
                            Activity na = FindAction(activity2, actionName);
                            if (na != null) return na;
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Sets the instance to Suspend. Any failure is swallowed and reported as false.
        /// </summary>
        public bool SuspendBizflow(string BizflowInstanceID)
        {
            string sql = "update wf_Bizflowinstance set Bizflowstate=" + (int)BizflowState.Suspend +
                            "  where id=@BizflowInstanceID";
            try
            {
                ArrayList parameters = new ArrayList();
                parameters.Add(SqlCommon.CreateDataParameter("BizflowInstanceID", BizflowInstanceID));
                DbAccess.Execute(sql, parameters);

                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Sets the instance back to Running; any failure gives false.
        /// </summary>
        public bool UnSuspendBizflow(string BizflowInstanceID)
        {
            string sql = "update wf_Bizflowinstance set Bizflowstate=" + (int)BizflowState.Running +
                            "  where id=@BizflowInstanceID";
            try
            {
                ArrayList parameters = new ArrayList();
                parameters.Add(SqlCommon.CreateDataParameter("BizflowInstanceID", BizflowInstanceID));
                DbAccess.Execute(sql, parameters);

                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns the steps the caller handled, or that were handled on the caller's behalf, in
        /// running, completed or terminated instances, sorted by detail id descending. Rows repeat
        /// once per action role, so they are reduced to one per detail id.
        /// </summary>
        public IList<ProcessingBizflow> GetAllProcessedBizflow()
        {
            string sql = "select distinct a.Bizflowid,Bizflowname,messagedesc,a.bizentityid,a.id as Bizflowinstanceid,b.id as Bizflowinstancedetailid,a.rowid,b.Bizflowactionid,actionname,accredituser,username as accreditusername " +
                " ,g.orgsecurity,e.roleid,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,BizflowMessage,b.operatedate,b.result,BizflowActionState " +
                " from wf_Bizflowinstance a WITH(NOLOCK) inner join wf_Bizflowinstancedetail b WITH(NOLOCK) on a.id=b.Bizflowinstanceid" +
                " inner join wf_Bizflow c on a.Bizflowid=c.id" +
                " inner join wf_Bizflowaction d on b.Bizflowactionid=d.id" +
                " inner join wf_Bizflowactionrole e on d.id=e.Bizflowactionid" +
                " left join base_user f on b.accredituser=f.userid" +
                " left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid" +
                " where (b.operatorid ='" + Context.UserID +
                "' or b.accredituser='" + Context.UserID +
                "') and (Bizflowstate=" + (int)(BizflowState.Running) + " or Bizflowstate=" +
                (int)(BizflowState.Complete) + " or Bizflowstate=" + (int)(BizflowState.Terminate) + ")" +
                " and Bizflowactionstate<>" + (int)BizflowActionState.Undefined + " order by b.id desc";
            DataTable dt = DbAccess.Query(sql).Tables[0];
            IList<ProcessingBizflow> pws = new List<ProcessingBizflow>();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                ProcessingBizflow pw = CreateProcessedBizflow(dt, i);
                bool hasExist = false;
                foreach (ProcessingBizflow pwTmp in pws)
                {
                    if (pwTmp.BizflowInstanceDetailID == pw.BizflowInstanceDetailID)
                    {
                        hasExist = true;
                        break;
                    }
                }
                if (!hasExist) pws.Add(pw);
            }
            return pws;
        }

        /// <summary>
        /// Paged list of steps the caller handled, produced by the stored procedure dbo.p_show,
        /// which receives the whole query as text. condition is appended as a raw predicate.
        /// totalRecord is counted separately, and realRecord stays 0. Any exception returns null.
        /// </summary>
        public DataSet GetProccessed(string bizEntityID, string condition, string orderby, int pageSize, int currentPage, out int totalRecord, out int realRecord)
        {
            totalRecord = 0;
            realRecord = 0;

            string sqlOrder;

            string sqlCurrent =
            "select distinct b.id as [~ID~],Bizflowname as 业务流,actionname as 节点名称,BizflowMessage as 摘要,  b.StartDate as 开始时间,b.OperateDate as 处理时间,case b.bizflowactionstate when 1 then '同意' when 2 then '拒绝' when 3 then '加签' when 4 then '挂起' when 5 then '中止' end as 结果, b.result as 处理意见  " +
            " from wf_Bizflowinstance a WITH(NOLOCK) inner join wf_Bizflowinstancedetail b WITH(NOLOCK) on a.id=b.Bizflowinstanceid" +
                " inner join wf_Bizflow c on a.Bizflowid=c.id" +
                " inner join wf_Bizflowaction d on b.Bizflowactionid=d.id" +
                " inner join wf_Bizflowactionrole e on d.id=e.Bizflowactionid" +
                " left join base_user f on b.accredituser=f.userid" +
                " left join base_roleright g on a.bizentityid=g.bizentityid and e.roleid=g.roleid" +
                " where (b.operatorid ='" + Context.UserID +
                "' or b.accredituser='" + Context.UserID +
                "') and (Bizflowstate=" + (int)(BizflowState.Running) + " or Bizflowstate=" +
                (int)(BizflowState.Complete) + " or Bizflowstate=" + (int)(BizflowState.Terminate) + ")" +
                " and Bizflowactionstate<>" + (int)BizflowActionState.Undefined + "  ";
            if (!string.IsNullOrEmpty(condition))
                sqlCurrent += " and " + condition;

            // The query is embedded in an N'...' literal, so its own quotes are doubled; orderby
            // is quote-doubled as well.
            if (!string.IsNullOrEmpty(orderby))
            { sqlOrder = "EXEC dbo.p_show @QueryStr = N' " + sqlCurrent.Replace("'", "''") + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = '" + EscapeQuote(orderby) + "'"; }
            else
            {
                sqlOrder = "EXEC dbo.p_show @QueryStr = N' " + sqlCurrent.Replace("'", "''") + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = ''";
            }

            try
            {
                DataSet cds = DbAccess.Query("select count(*) from ( " + sqlCurrent + " ) as CurrentCount");
                totalRecord = int.Parse(cds.Tables[0].Rows[0][0].ToString());
                DataSet ds = DbAccess.Query(sqlOrder);
                // A leading ID_ column in the procedure's output is dropped.
                if (ds.Tables[0].Columns[0].Caption.Substring(0, 3) == "ID_") ds.Tables[0].Columns.RemoveAt(0);
                return ds;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Never returns null: a missing id gives an empty BizflowInstanceDetail.
        /// </summary>
        public BizflowInstanceDetail GetBizflowInstanceDetail(string id)
        {
            string sql = "select *,c.username as operatorname,d.username as accreditusername from wf_Bizflowinstancedetail a WITH(NOLOCK) left join wf_Bizflowaction b on a.Bizflowactionid=b.id" +
                " left join base_user c on a.operatorid=c.userid left join base_user d on a.accredituser=d.userid" +
                " where a.id=@id";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("id", id));
            DataTable dt = DbAccess.Query(sql, parameters).Tables[0];
            BizflowInstanceDetail bizflowDetail = new BizflowInstanceDetail();
            if (dt.Rows.Count > 0)
            {
                bizflowDetail = CreateBizflowInstanceDetail(dt, 0);
            }
            return bizflowDetail;
        }

        /// <summary>
        /// All details of one action in one instance, in any state and in no set order;
        /// ProcessAction uses it to inspect parallel branches.
        /// </summary>
        List<BizflowInstanceDetail> GetBizflowInstanceDetails(string bizflowInstanceID, string bizflowActionID)
        {
            string sql = "select *,c.username as operatorname,d.username as accreditusername from wf_Bizflowinstancedetail a WITH(NOLOCK) left join wf_Bizflowaction b on a.Bizflowactionid=b.id" +
                " left join base_user c on a.operatorid=c.userid left join base_user d on a.accredituser=d.userid" +
                " where a.BizflowInstanceid=@bizflowInstanceID and a.bizflowactionid=@bizflowActionID";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("bizflowInstanceID", bizflowInstanceID));
            parameters.Add(SqlCommon.CreateDataParameter("bizflowActionID", bizflowActionID));
            DataTable dt = DbAccess.Query(sql, parameters).Tables[0];
            List<BizflowInstanceDetail> bizflowDetails = new List<BizflowInstanceDetail>();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                bizflowDetails.Add(CreateBizflowInstanceDetail(dt, i));
            }
            return bizflowDetails;
        }
        /// <summary>
        /// Withdraws the caller's decision on a step. It refuses with a message when any step
        /// handled later than this one is no longer pending. Otherwise, if the flow has a next
        /// node, this step is reset to pending and the next node's pending detail is deleted. If
        /// there is no next node, the step is reset, the instance is set back to Running and
        /// approveby is cleared on the record. If only one detail remains afterwards, the whole
        /// instance is deleted. Returns "" on success.
        /// </summary>
        public string UnProcessAction(ProcessingBizflow processingBizflow, string bizEntityID, string rowID)
        {
            BizflowInstance bizflowInstance = GetBizflowInstance(processingBizflow.BizflowID, processingBizflow.BizEntityID, processingBizflow.RowID);
            BizflowManager bm = new BizflowManager();
            Bizflow aBizflow = bm.Get(processingBizflow.BizflowID);

            SequentialWorkflowActivity wb = CreateBizflow(aBizflow.Xoml);
            BizInstance bi = new BizInstance();

            BizflowInstanceDetail bizflowInstanceDetail = GetBizflowInstanceDetail(processingBizflow.BizflowInstanceDetailID);
            foreach (BizflowInstanceDetail biDetail in bizflowInstance.BizflowInstanceDetail)
            {
                // OperateDate strings in "yyyy-MM-dd HH:mm:ss" sort in time order, so a greater
                // value means the step was handled later.
                if (bizflowInstanceDetail.OperateDate.CompareTo(biDetail.OperateDate) < 0
                    && biDetail.BizflowActionState != BizflowActionState.Undefined)//大于0则表示已经选择继续处理
                    return "流程已经有后续处理，不可撤消!";
            }


            Activity nextAction = FindNextAction(processingBizflow, wb, bizEntityID, rowID);
            if (nextAction != null)
            {
                foreach (BizflowInstanceDetail bidTmp in bizflowInstance.BizflowInstanceDetail)
                {
                    if (bidTmp.Name == nextAction.Name)
                    {
                        // Empty when the next action has no pending detail or has more than one.
                        string detailID = GetProcessingDetailID(bizflowInstance.ID, bidTmp.BizflowAction.ID);
                        string[] SQLs = new string[2];
                        SQLs[0] = "update wf_Bizflowinstancedetail set  Bizflowactionstate=" + (int)(BizflowActionState.Undefined) +
                            ",result='',OperateDate='' where id='" + processingBizflow.BizflowInstanceDetailID + "'";
                        SQLs[1] = "delete from wf_Bizflowinstancedetail where id='" + detailID + "'";
                        DbAccess.Execute(SQLs);
                    }
                }
            }
            else
            {
                string[] SQLs = new string[3];
                SQLs[0] = "update wf_Bizflowinstancedetail set  Bizflowactionstate=" + (int)(BizflowActionState.Undefined) +
                    ",result='',OperateDate='' where id='" + processingBizflow.BizflowInstanceDetailID + "'";
                SQLs[1] = "update wf_Bizflowinstance set bizflowstate=" + (int)(BizflowState.Running) + " where id='" + processingBizflow.BizflowInstanceID + "'";
                BizData bizData = bi.GetPrimaryBizData(bizEntityID);
                // approveby on the record's primary table is cleared, since the flow is no longer
                // complete.
                SQLs[2] = "update " + bizData.DataEntityCode + " set approveby='' where id='" + rowID + "'";
                DbAccess.Execute(SQLs);
            }

            bizflowInstance = GetBizflowInstance(processingBizflow.BizflowID, processingBizflow.BizEntityID, processingBizflow.RowID);
            // When a single detail is left, only the start step existed, so the instance is
            // removed.
            if (bizflowInstance.BizflowInstanceDetail.Count == 1)
            {
                DeleteBizflowInstance(bizflowInstance.ID);
            }
            return "";
        }
        /// <summary>
        /// Returns the id of the one pending detail of an action in an instance, or "" when there
        /// are none or several.
        /// </summary>
        string GetProcessingDetailID(string Bizflowinstanceid, string Bizflowactionid)
        {
            string sql = "select * from wf_Bizflowinstancedetail  where Bizflowinstanceid=@Bizflowinstanceid" +
                " and Bizflowactionid=@Bizflowactionid and bizflowactionstate=" + (int)BizflowActionState.Undefined + "";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("Bizflowinstanceid", Bizflowinstanceid));
            parameters.Add(SqlCommon.CreateDataParameter("Bizflowactionid", Bizflowactionid));
            DataSet dataSet = DbAccess.Query(sql, parameters);
            if (dataSet.Tables[0].Rows.Count > 1)//有多个待处理部门,理论上不会出现.
            {
                return "";
            }
            else if (dataSet.Tables[0].Rows.Count == 1)
            {
                if ((BizflowActionState)dataSet.Tables[0].Rows[0]["Bizflowactionstate"] == BizflowActionState.Undefined) return dataSet.Tables[0].Rows[0]["id"].ToString();
                else return "";
            }
            else return "";
        }

        /// <summary>
        /// Returns the user id of the record's creator, found by looking up the createby user name
        /// in base_user. Any failure, such as a missing record or user, returns "".
        /// </summary>
        public string GetBizflowInitiator(ProcessingBizflow pw)
        {
            try
            {
                BizInstance bi = new BizInstance();
                string createby = bi.GetData(pw.BizEntityID, pw.RowID, "createby").ToString();
                string sql = "select userid from base_user where username=@username";
                ArrayList parameters = new ArrayList();
                parameters.Add(SqlCommon.CreateDataParameter("username", createby));
                DataSet dataSet = DbAccess.Query(sql, parameters);
                return dataSet.Tables[0].Rows[0][0].ToString();
            }
            catch { return ""; }
        }
        /// <summary>
        /// Returns true when any instance of the flow exists, in any state.
        /// </summary>
        public bool BizflowHasInstance(string bizflowid)
        {
            string sqlSelect = "select * from wf_bizflowinstance a  where a.bizflowid=@bizflowid";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("bizflowid", bizflowid));
            DataTable dt = DbAccess.Query(sqlSelect, parameters).Tables[0];
            if (dt.Rows.Count > 0) return true;
            else return false;
        }

        /// <summary>
        /// Sends a reminder for an instance to whoever must act. Only the first pending detail is
        /// used: if it has an operator, that user's name, mail, mobile and Weixin id are the
        /// recipients; otherwise every user of every role of its action is. A row in
        /// WF_BizflowInstanceHurryInfo records the sender and recipients. When in-app messages are
        /// requested, each recipient also gets a base_message row, and the messages go to
        /// MessageSendManager.
        /// </summary>
        public void SendHurryInfo(BizflowHurryInfo BizflowHurryInfo)
        {
            string sql = "select username,BizflowActionID,email,mobile,WeixinUserID,d.bizentityid,c.rowid from WF_BizflowInstanceDetail a left join base_user b on a.operatorid=b.userid " +
                " left join wf_BizflowInstance c on a.Bizflowinstanceid=c.id " +
                " left join wf_Bizflow d on c.Bizflowid=d.id" +
                " where a.BizflowInstanceID='" + BizflowHurryInfo.BizflowInstanceID + "' and BizflowActionState=" + (int)BizflowActionState.Undefined;
            DataSet ds = DbAccess.Query(sql);
            string sendTo = "";
            if (ds.Tables[0].Rows.Count > 0)
            {
                MessageSendManager mm = new MessageSendManager();
                List<MessageSend> messages = new List<MessageSend>();
                BizflowInstance bi = new BizflowInstance();

                List<MessageSendDetail> message = new List<MessageSendDetail>();
                List<MessageSendDetail> messageMail = new List<MessageSendDetail>();
                List<MessageSendDetail> messageSMS = new List<MessageSendDetail>();
                List<MessageSendDetail> messageWeixin = new List<MessageSendDetail>();
                // The instance's summary text, prefixed with a reminder label and the caller's
                // LoginName.
                string desc = GetBizflowMessageDesc(BizflowHurryInfo.BizflowInstanceID);
                desc = "催办信息：由【" + Context.LoginName + "】发送 " + desc;

                string bizEntityID = ds.Tables[0].Rows[0]["bizentityid"].ToString();
                string rowID = ds.Tables[0].Rows[0]["rowid"].ToString();
                if (BizflowHurryInfo.IsIM)
                {
                    MessageSend m = new MessageSend();
                    m.MessageType = MessageType.SysMessage;
                    m.PlanSendDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    m.Content = desc;
                    m.Title = "待处理任务催办通知";
                    m.FromAddress = "";
                    m.SendBy = Context.LoginName;
                    m.UserName = Context.LoginName;
                    m.SystemMessage = true;
                    m.MessageSendDetail = new List<MessageSendDetail>();
                    // Recipient lists are attached after they are built below.
                    messages.Add(m);
                }

                if (BizflowHurryInfo.IsMail)
                {
                    MessageSend m = new MessageSend();
                    m.MessageType = MessageType.Email;
                    m.PlanSendDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    m.Content = desc;
                    m.Title = "待处理任务催办通知";
                    m.FromAddress = "";
                    m.SendBy = Context.LoginName;
                    m.UserName = Context.LoginName;
                    m.SystemMessage = false;
                    m.MessageSendDetail = new List<MessageSendDetail>();
                    messages.Add(m);
                }

                if (BizflowHurryInfo.IsSMS)
                {
                    MessageSend m = new MessageSend();
                    m.MessageType = MessageType.SMS;
                    m.PlanSendDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    m.Content = desc;
                    m.Title = "待处理任务催办通知";
                    m.FromAddress = "";
                    m.SendBy = Context.LoginName;
                    m.UserName = Context.LoginName;
                    m.SystemMessage = false;
                    m.MessageSendDetail = new List<MessageSendDetail>();
                    messages.Add(m);
                }

                if (BizflowHurryInfo.IsWeixin)
                {
                    MessageSend m = new MessageSend();
                    m.MessageType = MessageType.Weixin;
                    m.PlanSendDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    m.Content = desc;
                    m.Title = "待处理任务催办通知";
                    m.FromAddress = "";
                    m.SendBy = Context.LoginName;
                    m.UserName = Context.LoginName;
                    m.SystemMessage = false;
                    m.MessageSendDetail = new List<MessageSendDetail>();
                    messages.Add(m);
                }

                if (ds.Tables[0].Rows[0][0] != null && ds.Tables[0].Rows[0][0].ToString() != "")
                {
                    sendTo = ds.Tables[0].Rows[0][0].ToString();
                    MessageSendDetail m = new MessageSendDetail();
                    m.ReceiveBy = sendTo;
                    message.Add(m);
                    MessageSendDetail a = new MessageSendDetail();
                    a.ReceiveBy = ds.Tables[0].Rows[0]["email"].ToString();
                    messageMail.Add(a);

                    MessageSendDetail b = new MessageSendDetail();
                    b.ReceiveBy = ds.Tables[0].Rows[0]["mobile"].ToString();
                    messageSMS.Add(b);

                    MessageSendDetail c = new MessageSendDetail();
                    c.ReceiveBy = ds.Tables[0].Rows[0]["WeixinUserID"].ToString();
                    messageWeixin.Add(c);
                }
                else
                {
                    // Role case: sendTo collects the role names separated by spaces, and each
                    // role's users become recipients.
                    sql = "select rolename,a.roleid from WF_BizflowActionRole a left join base_role b on a.roleid=b.roleid where BizflowActionID='" + ds.Tables[0].Rows[0][1].ToString() + "'";
                    DataSet ds2 = DbAccess.Query(sql);
                    for (int i = 0; i < ds2.Tables[0].Rows.Count; i++)
                    {
                        sendTo = sendTo + " " + ds2.Tables[0].Rows[i][0].ToString();

                        sql = "select * from base_userrole a left join base_user b on a.userid=b.userid where roleid='" + ds2.Tables[0].Rows[i][1].ToString() + "'";
                        DataSet ds3 = DbAccess.Query(sql);
                        for (int j = 0; j < ds3.Tables[0].Rows.Count; j++)
                        {
                            MessageSendDetail m = new MessageSendDetail();
                            m.ReceiveBy = ds3.Tables[0].Rows[j]["username"].ToString();
                            message.Add(m);
                            MessageSendDetail a = new MessageSendDetail();
                            a.ReceiveBy = ds3.Tables[0].Rows[j]["email"].ToString();
                            messageMail.Add(a);

                            MessageSendDetail b = new MessageSendDetail();
                            b.ReceiveBy = ds3.Tables[0].Rows[j]["mobile"].ToString();
                            messageSMS.Add(b);

                            MessageSendDetail c = new MessageSendDetail();
                            c.ReceiveBy = ds3.Tables[0].Rows[j]["WeixinUserID"].ToString();
                            messageWeixin.Add(c);
                        }
                    }
                }

                string ID = SqlCommon.NewID("WF_BizflowInstanceHurryInfo");

                // This overload stores the IM, mail and SMS flags; the Weixin flag is stored only
                // by the overload that takes a user list.
                sql = "insert into WF_BizflowInstanceHurryInfo (id,BizflowInstanceID,sendby,receiveby,sendon,isim,ismail,issms) values  " +
                    "('" + ID + "','" + BizflowHurryInfo.BizflowInstanceID + "','" + BizflowHurryInfo.SendBy + "'" +
                    ",'" + sendTo + "','" + BizflowHurryInfo.SendOn + "'," + (BizflowHurryInfo.IsIM ? 1 : 0) + "," + (BizflowHurryInfo.IsMail ? 1 : 0) + "," + (BizflowHurryInfo.IsSMS ? 1 : 0) + ")";
                DbAccess.Execute(sql);

                for (int i = 0; i < messages.Count; i++)
                {
                    if (messages[i].MessageType == MessageType.SysMessage)
                    {
                        messages[i].MessageSendDetail = message;
                        foreach (MessageSendDetail m in message)
                        {
                            UserManager um = new UserManager();
                            // Each in-app recipient is resolved by name to a user id for the
                            // base_message row.
                            User u = um.GetByName(m.ReceiveBy);
                            sql = "insert into base_message(messageid,messagecode,description,messagedate,bizentityid,keyvalue,userid,haveread) values ( '" + SqlCommon.NewFieldID("base_message", "messageid") + "'" +
                     "," + (int)(MessageTypeCode.ImmediatelyOperation) + ",@description" +
                     ", '" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'" +
                        ",'" + bizEntityID + "','" + rowID + "','" + u.ID + "',0)";
                            ArrayList messageParameters = new ArrayList();
                            messageParameters.Add(SqlCommon.CreateDataParameter("description", desc));
                            DbAccess.Execute(sql, messageParameters);
                        }
                    }
                    if (messages[i].MessageType == MessageType.Email) messages[i].MessageSendDetail = messageMail;
                    if (messages[i].MessageType == MessageType.SMS) messages[i].MessageSendDetail = messageSMS;
                    if (messages[i].MessageType == MessageType.Weixin) messages[i].MessageSendDetail = messageWeixin;
                }
                mm.InsertMessage(messages);
            }
        }
        /// <summary>
        /// Sends a reminder to an explicit list of users. Returns without writing anything when the
        /// instance has no pending detail. sendTo stores at most the first three names, each
        /// preceded by a space, while every user receives the messages.
        /// </summary>
        public void SendHurryInfo(BizflowHurryInfo BizflowHurryInfo, List<User> users)
        {
            string sql = "select username,BizflowActionID,email,mobile,WeixinUserID,d.bizentityid,c.rowid from WF_BizflowInstanceDetail a left join base_user b on a.operatorid=b.userid " +
        " left join wf_BizflowInstance c on a.Bizflowinstanceid=c.id " +
        " left join wf_Bizflow d on c.Bizflowid=d.id" +
                " where a.BizflowInstanceID='" + BizflowHurryInfo.BizflowInstanceID + "' and BizflowActionState=" + (int)BizflowActionState.Undefined;
            DataSet ds = DbAccess.Query(sql);
            string sendTo = "";
            if (ds.Tables[0].Rows.Count == 0) return;

            MessageSendManager mm = new MessageSendManager();
            List<MessageSend> messages = new List<MessageSend>();
            BizflowInstance bi = new BizflowInstance();

            List<MessageSendDetail> message = new List<MessageSendDetail>();
            List<MessageSendDetail> messageMail = new List<MessageSendDetail>();
            List<MessageSendDetail> messageSMS = new List<MessageSendDetail>();
            List<MessageSendDetail> messageWeixin = new List<MessageSendDetail>();
            string desc = GetBizflowMessageDesc(BizflowHurryInfo.BizflowInstanceID);
            desc = "催办信息：由【" + Context.LoginName + "】发送 " + desc;

            string bizEntityID = ds.Tables[0].Rows[0]["bizentityid"].ToString();
            string rowID = ds.Tables[0].Rows[0]["rowid"].ToString();

            if (BizflowHurryInfo.IsIM)
            {
                MessageSend m = new MessageSend();
                m.MessageType = MessageType.SysMessage;
                m.PlanSendDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                m.Content = desc;
                m.Title = "待处理任务催办通知";
                m.FromAddress = "";
                m.SendBy = Context.LoginName;
                m.UserName = Context.LoginName;
                m.SystemMessage = true;
                m.MessageSendDetail = new List<MessageSendDetail>();
                messages.Add(m);
            }

            if (BizflowHurryInfo.IsMail)
            {
                MessageSend m = new MessageSend();
                m.MessageType = MessageType.Email;
                m.PlanSendDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                m.Content = desc;
                m.Title = "待处理任务催办通知";
                m.FromAddress = "";
                m.SendBy = Context.LoginName;
                m.UserName = Context.LoginName;
                m.SystemMessage = false;
                m.MessageSendDetail = new List<MessageSendDetail>();
                messages.Add(m);
            }

            if (BizflowHurryInfo.IsSMS)
            {
                MessageSend m = new MessageSend();
                m.MessageType = MessageType.SMS;
                m.PlanSendDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                m.Content = desc;
                m.Title = "待处理任务催办通知";
                m.FromAddress = "";
                m.SendBy = Context.LoginName;
                m.UserName = Context.LoginName;
                m.SystemMessage = false;
                m.MessageSendDetail = new List<MessageSendDetail>();
                messages.Add(m);
            }

            if (BizflowHurryInfo.IsWeixin)
            {
                MessageSend m = new MessageSend();
                m.MessageType = MessageType.Weixin;
                m.PlanSendDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                m.Content = desc;
                m.Title = "待处理任务催办通知";
                m.FromAddress = "";
                m.SendBy = Context.LoginName;
                m.UserName = Context.LoginName;
                m.SystemMessage = false;
                m.MessageSendDetail = new List<MessageSendDetail>();
                messages.Add(m);
            }

            // Every user is added to all four recipient lists, so each enabled channel reaches
            // each user.
            for (int i = 0; i < users.Count; i++)
            {
                if (i < 3) sendTo = sendTo + " " + users[i].Name;
                MessageSendDetail m = new MessageSendDetail();
                m.ReceiveBy = users[i].Name;
                message.Add(m);
                MessageSendDetail a = new MessageSendDetail();
                a.ReceiveBy = users[i].Email;
                messageMail.Add(a);

                MessageSendDetail b = new MessageSendDetail();
                b.ReceiveBy = users[i].Mobile;
                messageSMS.Add(b);

                MessageSendDetail c = new MessageSendDetail();
                c.ReceiveBy = users[i].WeixinUserID;
                messageWeixin.Add(c);
            }


            string ID = SqlCommon.NewID("WF_BizflowInstanceHurryInfo");

            sql = "insert into WF_BizflowInstanceHurryInfo (id,BizflowInstanceID,sendby,receiveby,sendon,isim,ismail,issms,isweixin) values  " +
                "('" + ID + "','" + BizflowHurryInfo.BizflowInstanceID + "','" + BizflowHurryInfo.SendBy + "'" +
                ",'" + sendTo + "','" + BizflowHurryInfo.SendOn + "'," + (BizflowHurryInfo.IsIM ? 1 : 0) + "," + (BizflowHurryInfo.IsMail ? 1 : 0) + "," + (BizflowHurryInfo.IsSMS ? 1 : 0) + "," + (BizflowHurryInfo.IsWeixin ? 1 : 0) + ")";
            DbAccess.Execute(sql);

            for (int i = 0; i < messages.Count; i++)
            {
                if (messages[i].MessageType == MessageType.SysMessage)
                {
                    messages[i].MessageSendDetail = message;
                    foreach (MessageSendDetail m in message)
                    {
                        UserManager um = new UserManager();
                        User u = um.GetByName(m.ReceiveBy);
                        sql = "insert into base_message(messageid,messagecode,description,messagedate,bizentityid,keyvalue,userid,haveread) values ( '" + SqlCommon.NewFieldID("base_message", "messageid") + "'" +
                 "," + (int)(MessageTypeCode.ImmediatelyOperation) + ",@description" +
                 ", '" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'" +
                    ",'" + bizEntityID + "','" + rowID + "','" + u.ID + "',0)";
                        ArrayList messageParameters = new ArrayList();
                        messageParameters.Add(SqlCommon.CreateDataParameter("description", desc));
                        DbAccess.Execute(sql, messageParameters);
                    }
                }
                if (messages[i].MessageType == MessageType.Email) messages[i].MessageSendDetail = messageMail;
                if (messages[i].MessageType == MessageType.SMS) messages[i].MessageSendDetail = messageSMS;
                if (messages[i].MessageType == MessageType.Weixin) messages[i].MessageSendDetail = messageWeixin;
            }
            mm.InsertMessage(messages);
        }
        /// <summary>
        /// Returns the reminder history of one instance, in no set order. IsWeixin is read through
        /// SqlCommon.GetBool; the other flags are read by comparing their text with "true".
        /// </summary>
        public List<BizflowHurryInfo> GetHurryInfo(string BizflowInstanceID)
        {
            List<BizflowHurryInfo> all = new List<BizflowHurryInfo>();
            string sql = "select * from WF_BizflowInstanceHurryInfo  where BizflowInstanceID=@BizflowInstanceID";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("BizflowInstanceID", BizflowInstanceID));
            DataSet ds = DbAccess.Query(sql, parameters);
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow dr = ds.Tables[0].Rows[i];
                BizflowHurryInfo b = new BizflowHurryInfo();
                b.BizflowInstanceID = dr["BizflowInstanceID"].ToString();
                b.SendBy = dr["SendBy"].ToString();
                b.ReceiveBy = dr["ReceiveBy"].ToString();
                b.SendOn = dr["SendOn"].ToString();
                b.IsIM = dr["IsIM"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase);
                b.IsMail = dr["IsMail"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase);
                b.IsSMS = dr["IsSMS"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase);
                b.IsWeixin = SqlCommon.GetBool(dr["IsWeixin"]);
                all.Add(b);
            }
            return all;
        }

        /// <summary>
        /// Returns the filled summary of an instance. The instance must exist, otherwise reading
        /// Rows[0] throws.
        /// </summary>
        string GetBizflowMessageDesc(string bizflowInstanceID)
        {
            string sql = "select MessageDesc,a.bizentityid,rowid,b.id as bizflowID from WF_BizflowInstance a left join WF_Bizflow b on a.Bizflowid=b.id where a.id=@bizflowInstanceID";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("bizflowInstanceID", bizflowInstanceID));
            DataSet ds = DbAccess.Query(sql, parameters);
            BizInstance bi = new BizInstance();

            object obj = bi.GetDataFieldForBizflow(ds.Tables[0].Rows[0]["BizEntityID"].ToString(), ds.Tables[0].Rows[0]["RowID"].ToString(), ds.Tables[0].Rows[0]["MessageDesc"].ToString());
            if (obj.ToString().Contains(".["))
            {
                obj = GetTaskDesc(bizflowInstanceID, ds.Tables[0].Rows[0]["MessageDesc"].ToString(), ds.Tables[0].Rows[0]["bizflowID"].ToString());
            }

            if (obj != null) return obj.ToString(); else return "";
        }

        /// <summary>
        /// Tries automatic progress after a record changes, in three stages; the first stage that
        /// fires returns ProcessAction's result, otherwise the result is Running. Stage one
        /// approves the first pending autocomplete step on this record if its completion condition
        /// holds. Stage two checks pending autocomplete steps of this entity whose filter selects
        /// the record. Stage three starts a new instance at a startable autocomplete action of this
        /// entity that has no live detail for the record, and sets instanceID.
        /// </summary>
        public BizflowState processBizflow(string bizEntityID, string rowID,out string instanceID)
        {
            instanceID = "";
            BizInstance bizInstance = new BizInstance();
            bizInstance.SetContext(Context);
            BizDataManager bdm = new BizDataManager();
            BizData bizData = bdm.GetPrimaryEntity(bizEntityID);
            // Business columns per data id, built once and passed to the lookups that accept them.
            Dictionary<string, IList<BizColumn>> bcs = new Dictionary<string, IList<BizColumn>>();
            IList<BizData> bds = bdm.GetAll(bizEntityID);
            for (int i = 0; i < bds.Count; i++)
            {
                BizColumnManager bcm = new BizColumnManager();
                IList<BizColumn> bscs = bcm.GetAll(bds[i].ID);
                bcs.Add(bds[i].ID, bscs);
            }

            string select = "";

            BizData primaryBizData = bdm.GetPrimaryEntity(bizEntityID);
            // Select lists for the primary data, built once and used for all checks.
            bizInstance.makeSelectSQL(primaryBizData, out select);
            string selectAllColumn = bizInstance.makeSelectSQLAllColumn(primaryBizData);
            string sql = "select a.id,completecondition from wf_bizflowinstancedetail a WITH(NOLOCK) ,wf_bizflowaction b WITH(NOLOCK) " +
                " where a.bizflowactionid=b.id and a.bizentityid=@bizEntityID and rowid=@rowID " +
                " and BizflowActionState=" + (int)BizflowActionState.Undefined + " and autocomplete=1 ";


            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
            parameters.Add(SqlCommon.CreateDataParameter("rowID", rowID));
            DataSet ds = DbAccess.Query(sql, parameters);
            // Only the first matching step is tested in this stage.
            if (ds.Tables[0].Rows.Count > 0)
            {
                sql = ds.Tables[0].Rows[0]["completecondition"].ToString();
                // Conditions are narrowed to the record: "" becomes " Order.id='R7'", and
                // "[Status]='Done'" becomes "[Status]='Done' and Order.id='R7' ".
                if (!string.IsNullOrEmpty(sql)) sql += " and " + bizData.Name + ".id='" + rowID + "' ";
                else sql = " " + bizData.Name + ".id='" + rowID + "'";

                DataSet dsData = bizInstance.GetDataIDByConditionIgnoreFilter(bizEntityID, sql, "", bcs, select);
                if (dsData.Tables[0].Rows.Count > 0)
                {
                    return ProcessAction(GetProcessingBizflow(ds.Tables[0].Rows[0][0].ToString()),
                    BizflowActionState.Successful, "业务自动流转", bizEntityID, rowID);
                }
            }

            // Selects the steps whose action belongs to this entity, whatever record they
            // currently carry.
            sql = "select a.id,bizfilter,completecondition,a.bizflowinstanceid from wf_bizflowinstancedetail a WITH(NOLOCK) ,wf_bizflowaction b WITH(NOLOCK) " +
                " where a.bizflowactionid=b.id and b.bizentityid=@bizEntityID " +
                " and BizflowActionState=" + (int)BizflowActionState.Undefined + " and autocomplete=1  ";
            parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
            ds = DbAccess.Query(sql, parameters);
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {

                sql = ds.Tables[0].Rows[i]["bizfilter"].ToString();
                if (!string.IsNullOrEmpty(sql)) sql += " and " + bizData.Name + ".id='" + rowID + "' ";
                else sql = " " + bizData.Name + ".id='" + rowID + "'";

                // Tokens in the filter are filled from the instance's approved records before the
                // filter runs.
                sql = GetBizFilter(bizEntityID, ds.Tables[0].Rows[i]["bizflowinstanceid"].ToString(), sql, bcs, selectAllColumn);

                DataSet ds2 = bizInstance.GetDataIDByConditionIgnoreFilter(bizEntityID, sql, "", bcs, select);
                if (ds2.Tables.Count > 0 && ds2.Tables[0].Rows.Count > 0)
                {
                    sql = ds.Tables[0].Rows[i]["completecondition"].ToString();
                    if (!string.IsNullOrEmpty(sql)) sql += " and " + bizData.Name + ".id='" + rowID + "' ";
                    else sql = " " + bizData.Name + ".id='" + rowID + "'";

                    // Completion is checked separately from the filter; both must return the
                    // record.
                    DataSet ds3 = bizInstance.GetDataByConditionIgnoreFilter(bizEntityID, sql, "");
                    if (ds3.Tables.Count > 0 && ds3.Tables[0].Rows.Count > 0)
                    {
                        // The matched step is processed with this record, which the stamping
                        // update then writes onto the detail.
                        return ProcessAction(GetProcessingBizflow(ds.Tables[0].Rows[i][0].ToString()),
                        BizflowActionState.Successful, "业务自动流转", bizEntityID, rowID);
                    }
                }
            }


            //如果前一环节没有处理
            sql = "select * from wf_bizflowaction b " +
                " where  b.bizentityid=@bizEntityID and actionclassid<=1  and canstart=1 and autocomplete=1 and id not in " +
                " (select bizflowactionid from wf_bizflowinstancedetail a WITH(NOLOCK) left join  wf_bizflowinstance b WITH(NOLOCK) " +
                " on a.bizflowinstanceid=b.id  where b.bizflowstate<>" + (int)BizflowState.Terminate + " and a.bizentityid=@bizEntityID " +
                " and a.rowid=@rowID)";

            parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
            parameters.Add(SqlCommon.CreateDataParameter("rowID", rowID));
            ds = DbAccess.Query(sql, parameters);
            // Stage three: actions of this entity that can start a flow and complete
            // automatically, excluding those that already have a detail for this record in an
            // instance that is not terminated. The first action whose completion condition holds
            // starts a new instance.
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                sql = ds.Tables[0].Rows[i]["completecondition"].ToString();
                if (!string.IsNullOrEmpty(sql)) sql += " and " + bizData.Name + ".id='" + rowID + "' ";
                else sql = " " + bizData.Name + ".id='" + rowID + "'";

                DataSet ds2 = bizInstance.GetDataIDByConditionIgnoreFilter(bizEntityID, sql, "", bcs, select);
                if (ds2.Tables.Count > 0 && ds2.Tables[0].Rows.Count > 0)
                {
                    BizflowManager bm = new BizflowManager();
                    Bizflow aBizflow = bm.Get(ds.Tables[0].Rows[i]["bizflowid"].ToString());

                    // A missing flow skips to the next candidate.
                    if (aBizflow == null || aBizflow.Xoml == null) continue;

                    SequentialWorkflowActivity wb = CreateBizflow(aBizflow.Xoml);

                    string[] SQLs = new string[2];
                    string bizflowinstanceID = "";
                    string bizflowinstancedetailID = "";

                    if (wb.Activities.Count > 0)
                    {
                        bizflowinstanceID = SqlCommon.NewID("wf_Bizflowinstance");
                        SQLs[0] = "insert into wf_Bizflowinstance (id,Bizflowid,bizentityid,rowid,Bizflowstate) values  " +
                            "('" + bizflowinstanceID + "','" + aBizflow.ID + "','" + bizEntityID + "','" + rowID + "'," +
                            (int)(BizflowState.Running) + ") ";
                        bizflowinstancedetailID = SqlCommon.NewID("wf_Bizflowinstancedetail");
                        SQLs[1] = "insert into wf_Bizflowinstancedetail ( id,Bizflowinstanceid,Bizflowactionid,Bizflowactionstate,startdate ) values " +
                            "('" + bizflowinstancedetailID + "','" + bizflowinstanceID + "','" + ds.Tables[0].Rows[i]["id"].ToString() + "'," +
                            (int)(BizflowActionState.Undefined) + ",'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')";
                        instanceID = bizflowinstanceID;
                    }
                    DbAccess.Execute(SQLs);
                    // Approves the first detail as the start, as CommitRow does.
                    return ProcessAction(GetProcessingBizflow(bizflowinstancedetailID),
                    BizflowActionState.Successful, "业务流程开始", bizEntityID, rowID);
                }
            }


            return BizflowState.Running;
        }


        /// <summary>
        /// Returns the records of the entity selected by an action filter, after the filter's
        /// tokens are filled from the instance's approved records.
        /// </summary>
        public DataSet GetData(string bizEntityID, string bizflowInstanceID, string bizFilter)
        {
            BizInstance bizInstance = new BizInstance();
            return bizInstance.GetDataByConditionIgnoreFilter(bizEntityID, GetBizFilter(bizEntityID, bizflowInstanceID, bizFilter), "");
        }

        /// <summary>
        /// Fills tokens of the form {EntityName}.[Caption] in a filter with quoted values from each
        /// record that has an approved detail in the instance. The quoted form '{E}.[C]' is
        /// replaced first so the value is not quoted twice: with Dept holding D01,
        /// "dept='{Order}.[Dept]'" becomes "dept='D01'", and a bare {Order}.[Dept] becomes 'D01'.
        /// The remaining names are then rewritten by GetColumnCodesByNames.
        /// </summary>
        public string GetBizFilter(string bizEntityID, string bizflowInstanceID, string bizFilter)
        {
            BizInstance bizInstance = new BizInstance();
            BizDataManager bdm = new BizDataManager();
            string filter = bizFilter;
            DataSet ds = DbAccess.Query("select * from wf_bizflowinstancedetail WITH(NOLOCK)  where bizflowinstanceid='" + bizflowInstanceID + "' and bizflowactionstate=" + (int)(BizflowActionState.Successful) + " ");
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                BizEntityManager bem = new BizEntityManager();
                BizEntity be = bem.Get(ds.Tables[0].Rows[i]["bizentityid"].ToString());
                BizData bizData = bdm.GetPrimaryEntity(ds.Tables[0].Rows[i]["bizentityid"].ToString());
                if (bizData != null)
                {
                    DataSet ds2 = bizInstance.GetDataAllColumnName(bizData, ds.Tables[0].Rows[i]["rowid"].ToString());
                    // The row check in the loop condition skips the replacement when the record is
                    // missing.
                    for (int j = 0; ds2.Tables[0].Rows.Count > 0 && j < ds2.Tables[0].Columns.Count; j++)
                    {
                        filter = filter.Replace("'{" + be.Name + "}.[" + ds2.Tables[0].Columns[j].Caption + "]'", "'" + ds2.Tables[0].Rows[0][ds2.Tables[0].Columns[j].Caption].ToString() + "'");
                        filter = filter.Replace("{" + be.Name + "}.[" + ds2.Tables[0].Columns[j].Caption + "]", "'" + ds2.Tables[0].Rows[0][ds2.Tables[0].Columns[j].Caption].ToString() + "'");

                    }

                }
            }
            filter = bizInstance.GetColumnCodesByNames(bizEntityID, filter);
            return filter;
        }

        /// <summary>
        /// Same as the three-argument overload, but it uses the business-column cache and a
        /// BizInstance that has the context. It also fills the system-primary-key token under the
        /// data name.
        /// </summary>
        public string GetBizFilter(string bizEntityID, string bizflowInstanceID, string bizFilter, Dictionary<string, IList<BizColumn>> bcs, string select)
        {
            BizInstance bizInstance = new BizInstance();
            bizInstance.SetContext(Context);
            BizDataManager bdm = new BizDataManager();
            string filter = bizFilter;
            DataSet ds = bizInstance.Query("select * from wf_bizflowinstancedetail WITH(NOLOCK) where bizflowinstanceid='" + bizflowInstanceID + "' and bizflowactionstate=" +
                (int)(BizflowActionState.Successful) + " ");
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                BizEntityManager bem = new BizEntityManager();
                BizEntity be = bem.Get(ds.Tables[0].Rows[i]["bizentityid"].ToString());
                BizData bizData = bdm.GetPrimaryEntity(ds.Tables[0].Rows[i]["bizentityid"].ToString());
                if (bizData != null)
                {
                    // The select passed in is replaced by one built for each record's own data
                    // definition.
                    select = bizInstance.makeSelectSQLAllColumn(bizData);
                    DataSet ds2 = bizInstance.GetDataAllColumnName(bizData, ds.Tables[0].Rows[i]["rowid"].ToString(), select);
                    for (int j = 0; ds2.Tables[0].Rows.Count > 0 && j < ds2.Tables[0].Columns.Count; j++)
                    {
                        filter = filter.Replace("'{" + be.Name + "}.[" + ds2.Tables[0].Columns[j].Caption + "]'", "'" + ds2.Tables[0].Rows[0][ds2.Tables[0].Columns[j].Caption].ToString() + "'");
                        filter = filter.Replace("{" + be.Name + "}.[" + ds2.Tables[0].Columns[j].Caption + "]", "'" + ds2.Tables[0].Rows[0][ds2.Tables[0].Columns[j].Caption].ToString() + "'");
                        // The system-primary-key column is also offered under the data name, as
                        // '{DataName}.[系统主键]'.
                        if (ds2.Tables[0].Columns[j].Caption == "系统主键")
                            filter = filter.Replace("'{" + bizData.Name + "}.[系统主键]'", "'" + ds2.Tables[0].Rows[0][ds2.Tables[0].Columns[j].Caption].ToString() + "'");
                    }

                }
            }
            filter = bizInstance.GetColumnCodesByNames(bizEntityID, filter, bcs);
            return filter;
        }

        /// <summary>
        /// Returns the value of one column in the first approved record of the given entity in the
        /// instance. Column captions from GetDataAllColumn are compared with dataColumnID. The
        /// database value is returned as is, DBNull included, and "" is returned when nothing
        /// matches.
        /// </summary>
        public object GetBizflowActionInputValue(string bizflowInstanceId, string bizEntityID, string dataColumnID)
        {
            BizInstance bizInstance = new BizInstance();
            BizDataManager bdm = new BizDataManager();
            DataSet ds = bizInstance.Query("select * from wf_bizflowinstancedetail WITH(NOLOCK) where bizflowinstanceid='" + bizflowInstanceId + "'" +
               " and bizflowactionstate=" + (int)(BizflowActionState.Successful) + "" +
                " and bizentityid='" + bizEntityID + "' ");
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                BizEntityManager bem = new BizEntityManager();
                BizEntity be = bem.Get(bizEntityID);
                BizData bizData = bdm.GetPrimaryEntity(bizEntityID);
                if (bizData != null)
                {
                    DataSet ds2 = bizInstance.GetDataAllColumn(bizData, ds.Tables[0].Rows[i]["rowid"].ToString());
                    if (ds2.Tables[0].Rows.Count > 0)
                    {
                        for (int j = 0; j < ds2.Tables[0].Columns.Count; j++)
                        {
                            if (dataColumnID == ds2.Tables[0].Columns[j].Caption) return ds2.Tables[0].Rows[0][j];
                        }
                    }

                }
            }
            return "";
        }


        /// <summary>
        /// Same lookup for a known row id, without consulting the instance's details.
        /// </summary>
        object GetBizflowActionInputValue(string bizflowInstanceId, string bizEntityID, string dataColumnID, string keyValue)
        {
            BizInstance bizInstance = new BizInstance();
            BizDataManager bdm = new BizDataManager();
            BizEntityManager bem = new BizEntityManager();
            BizEntity be = bem.Get(bizEntityID);
            BizData bizData = bdm.GetPrimaryEntity(bizEntityID);
            if (bizData != null)
            {
                DataSet ds2 = bizInstance.GetDataAllColumn(bizData, keyValue);
                if (ds2.Tables[0].Rows.Count > 0)
                {
                    for (int j = 0; j < ds2.Tables[0].Columns.Count; j++)
                    {
                        if (dataColumnID == ds2.Tables[0].Columns[j].Caption) return ds2.Tables[0].Rows[0][j];
                    }
                }

            }
            return "";
        }
        /// <summary>
        /// Checks whether a record may leave a step: "" means yes, any other text is a message for
        /// the user. With a completion condition, the record must satisfy it. Without one, a
        /// PostOperator or Inform step must find at least one record through its action filter.
        /// </summary>
        public string CheckCompleteCondition(string completeCondition, ProcessingBizflow pb)
        {
            string bizEntityID = pb.BizEntityID;
            string rowID = pb.RowID;

            BizInstance bizInstance = new BizInstance();
            bizInstance.SetContext(Context);
            BizDataManager bdm = new BizDataManager();

            BizData primaryBizData = bdm.GetPrimaryEntity(bizEntityID);

            if (completeCondition != "")
            {
                Dictionary<string, IList<BizColumn>> bcs = new Dictionary<string, IList<BizColumn>>();
                IList<BizData> bds = bdm.GetAll(bizEntityID);
                for (int i = 0; i < bds.Count; i++)
                {
                    BizColumnManager bcm = new BizColumnManager();
                    IList<BizColumn> bscs = bcm.GetAll(bds[i].ID);
                    bcs.Add(bds[i].ID, bscs);
                }

                string select = "";

                bizInstance.makeSelectSQL(primaryBizData, out select);
                // The condition is limited to this record by id under the primary data name.
                string condition = completeCondition + " and " + primaryBizData.Name + ".id='" + rowID + "' ";

                DataSet ds = bizInstance.GetDataByConditionIgnoreFilter(bizEntityID, condition, "");
                if (ds.Tables[0].Rows.Count > 0)//如果满足条件
                {
                    return "";//不需要做进一步处理
                }
                else
                {
                    // The failed condition is turned into readable text: "<>" becomes "不等于" (not
                    // equal), "''" becomes "空" (empty), upper-case AND and OR become words, and
                    // the data-name prefix is removed. Example: "[Order].[Status]<>''" reads
                    // "[Status]不等于空".
                    completeCondition = completeCondition.Replace("<>", "不等于");
                    completeCondition = completeCondition.Replace("''", "空");
                    completeCondition = completeCondition.Replace(" AND ", " 并且 ");
                    completeCondition = completeCondition.Replace(" OR ", " 或者 ");
                    completeCondition = completeCondition.Replace("[" + primaryBizData.Name + "].", "");
                    return "不符合完成条件：" + completeCondition + ",请保存单据后再进行提交！";
                }
            }
            else
            {
                BizflowActionManager bwam = new BizflowActionManager();
                BizflowInstanceManager biz = new BizflowInstanceManager();
                BizflowAction wa = bwam.GetSimple(pb.BizflowActionID);
                if (wa.ProcessType == ProcessTypes.PostOperator || wa.ProcessType == ProcessTypes.Inform)
                {
                    BizEntityManager bem = new BizEntityManager();
                    BizEntity be = bem.Get(wa.BizEntityID);
                    // GetData fills the filter's tokens from the instance's approved records
                    // before running it.
                    DataSet ds = biz.GetData(wa.BizEntityID, pb.BizflowInstanceID, wa.BizFilter);
                    if (ds.Tables[0].Rows.Count == 0)
                    {
                        return "请保存单据后再进行提交";
                    }
                }


            }
            return "";

        }

        /// <summary>
        /// Returns the average, minimum and maximum seconds from start to handling, first per
        /// action and then per user, over completed instances. bizflowName is inserted as a SQL
        /// predicate, not as a name, and must be valid against aliases a to d in both halves; in
        /// the user half, c is base_user.
        /// </summary>
        public DataSet GetActionStatistics(string bizflowName)
        {
            string sql = "select actionname as [节点名称/用户],avg(operatetime) as 平均处理时长,min(operatetime) as 最小处理时长,max(operatetime) as 最大处理时长  from "+
                " (select c.id as actionid,actionname,datediff(ss,startdate,operatedate) as operatetime from wf_bizflowinstancedetail a WITH(NOLOCK) "+
                " left join wf_bizflowinstance b WITH(NOLOCK) on a.bizflowinstanceid=b.id "+
                " left join wf_bizflowaction c on a.bizflowactionid=c.id "+
                " left join wf_bizflow d on b.bizflowid=d.id "+
                " where b.bizflowstate= "+(int)BizflowState.Complete+" and actionname<>'' and "+bizflowName+ ") a"+
                " group by actionid,actionname"+
                " union all"+
                " select username as [节点名称/用户],avg(operatetime) as 平均处理时长,min(operatetime) as 最小处理时长,max(operatetime) as 最大处理时长  from" +
                " (select c.id as userid,username,datediff(ss,startdate,operatedate) as operatetime from wf_bizflowinstancedetail a WITH(NOLOCK) " +
                " left join wf_bizflowinstance b WITH(NOLOCK) on a.bizflowinstanceid=b.id " +
                " left join base_user c on a.operatorid=c.userid " +
                " left join wf_bizflow d on b.bizflowid=d.id " +
                " where b.bizflowstate= " + (int)BizflowState.Complete + " and username<>'' and " + bizflowName + ") a" +
                " group by userid,username";
            return DbAccess.Query(sql);
        }

        /// <summary>
        /// Paged list of completed instances with their handling span, produced by dbo.p_show. The
        /// span is the number of seconds from the earliest start to the latest handling time, with
        /// unhandled steps counted up to now. condition is appended raw, and any exception returns
        /// null.
        /// </summary>
        public DataSet GetBizflowInstance(string bizEntityID, string condition, string orderby, int pageSize, int currentPage, out int totalRecord, out int realRecord)
        {
            totalRecord = 0;
            realRecord = 0;

            string sqlOrder;

            string sqlCurrent =
             "select a.id as [~ID~],Bizflowname as 流程名称,BizflowMessage as 流程实例,'' as 运行时间,datediff(ss,min(startdate),max(isnull(operatedate,getdate()))) as 处理时长  " +
            " from wf_Bizflowinstance a WITH(NOLOCK) left join wf_Bizflowinstancedetail b WITH(NOLOCK) on a.id=b.Bizflowinstanceid" +
            " left join wf_Bizflow c on a.Bizflowid=c.id where Bizflowstate=" + (int)BizflowState.Complete + " ";
            if (!string.IsNullOrEmpty(condition))
                sqlCurrent += " and " + condition;

            sqlCurrent += " group by a.id,Bizflowname,BizflowMessage";

            if (!string.IsNullOrEmpty(orderby))
            { sqlOrder = "EXEC dbo.p_show @QueryStr = N' " + sqlCurrent.Replace("'", "''") + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = '" + EscapeQuote(orderby) + "'"; }
            else
            {
                sqlOrder = "EXEC dbo.p_show @QueryStr = N' " + sqlCurrent.Replace("'", "''") + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = ''";
            }

            try
            {
                DataSet cds = DbAccess.Query("select count(*) from ( " + sqlCurrent + " ) as CurrentCount");
                totalRecord = int.Parse(cds.Tables[0].Rows[0][0].ToString());
                DataSet ds = DbAccess.Query(sqlOrder);
                if (ds.Tables[0].Columns[0].Caption.Substring(0, 3) == "ID_") ds.Tables[0].Columns.RemoveAt(0);
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    // 运行时间 is filled with the span, formatted by SqlCommon.GetTime from whole
                    // seconds.
                    ds.Tables[0].Rows[i]["运行时间"] = SqlCommon.GetTime((long)Math.Floor(double.Parse(ds.Tables[0].Rows[i]["处理时长"].ToString())));
                }
                // The raw seconds column, the last in the select list, is dropped after
                // formatting.
                ds.Tables[0].Columns.RemoveAt(ds.Tables[0].Columns.Count -1);
                return ds;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Adds a comment to an instance with a new id and the current time; returns false on any
        /// failure.
        /// </summary>
        public bool InsertBizflowMessage(string bizflowInstanceID, string content,string userid)
        {
            string sql ="insert into wf_bizflowinstancemessage ( id,bizflowinstanceid ,userid,createon,messagecontent) values (@id,@bizflowinstanceid,@userid,@createon,@messagecontent) " ;
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("id", SqlCommon.NewID("wf_bizflowinstancemessage")));
            parameters.Add(SqlCommon.CreateDataParameter("bizflowinstanceid", bizflowInstanceID));
            parameters.Add(SqlCommon.CreateDataParameter("userid", userid));
            parameters.Add(SqlCommon.CreateDataParameter("createon", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
            parameters.Add(SqlCommon.CreateDataParameter("messagecontent", content));

            try
            {
                DbAccess.Execute(sql, parameters);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes one instance comment; returns false on failure.
        /// </summary>
        public bool DeleteBizflowMessage(string id)
        {
            string sql = "delete from wf_bizflowinstancemessage where id=@id";

            try
            {
                ArrayList parameters = new ArrayList();
                parameters.Add(SqlCommon.CreateDataParameter("id", id));
                DbAccess.Execute(sql, parameters);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns an instance's comments with the author name, newest first.
        /// </summary>
        public DataSet GetBizflowMessage(string bizflowInstanceID)
        {
            string sql = "select a.id as id,a.userid as userid,messagecontent as 留言内容, username as 留言人,a.createon as 留言时间  from wf_bizflowinstancemessage a left join base_user b on a.userid=b.userid " +
                " where a.bizflowinstanceid=@bizflowInstanceID order by a.createon desc ";

            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("bizflowInstanceID", bizflowInstanceID));
            return DbAccess.Query(sql, parameters);
        }

        public bool DeleteBizflowInstance(string id)
        {
            string[] sql = new string[2];
            sql[0] = "DELETE FROM WF_BizflowInstancedetail WHERE BizflowInstanceid  =@id";
            sql[1] = "DELETE FROM WF_BizflowInstance WHERE id =@id";


            try
            {
                ArrayList parameters = new ArrayList();
                parameters.Add(SqlCommon.CreateDataParameter("id", id));
                DbAccess.Execute(sql, parameters);

            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Attaches a detail to a record.
        /// </summary>
        public void UpdateBizflowInstanceDetail(string id,string bizEntityID,string rowID)
        {
            string sql = "Update WF_BizflowInstancedetail set bizentityid=@bizEntityID,rowid=@rowID  WHERE id  =@id" ;

                ArrayList parameters = new ArrayList();
                parameters.Add(SqlCommon.CreateDataParameter("id", id));
                parameters.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
                parameters.Add(SqlCommon.CreateDataParameter("rowID", rowID));
                DbAccess.Execute(sql, parameters);

        }

        /// <summary>
        /// Assigns a detail to another user, who then sees it through the operator filters of the
        /// to-do queries.
        /// </summary>
        public void UpdateBizflowOperator(string id, string operatorID)
        {
            string sql = "Update WF_BizflowInstancedetail set operatorID=@operatorID  WHERE id  =@id";
                ArrayList parameters = new ArrayList();
                parameters.Add(SqlCommon.CreateDataParameter("id", id));
                parameters.Add(SqlCommon.CreateDataParameter("operatorID", operatorID));
                DbAccess.Execute(sql, parameters);

        }

        /// <summary>
        /// Forces every instance of the record to Complete and marks all of their details
        /// Successful, whatever their state. The output mappings of the action that GetLastAction
        /// returns for the entity's flow are then written straight to the record, with "强制完成"
        /// (forced completion) as the opinion text. Each statement runs on its own.
        /// </summary>
        public void SetBizflowComplete(string bizEntityID,string rowID)
        {
            string sql = "Update WF_BizflowInstance set bizflowstate="+(int)BizflowState.Complete+"  where bizentityid=@bizEntityID and rowid=@rowID ";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
            parameters.Add(SqlCommon.CreateDataParameter("rowID", rowID));
            DbAccess.Execute(sql, parameters);

            // An UPDATE with FROM and JOIN, which is SQL Server syntax.
            sql = "Update WF_BizflowInstancedetail set bizflowactionstate=" + (int)BizflowActionState.Successful + " from WF_BizflowInstancedetail a left join " +
                "  WF_BizflowInstance b on a.BizflowInstanceID=b.ID  where b.bizentityid=@bizEntityID and b.rowid=@rowID ";
            parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
            parameters.Add(SqlCommon.CreateDataParameter("rowID", rowID));
            DbAccess.Execute(sql, parameters);

            BizflowManager bm = new BizflowManager();
            Bizflow aBizflow = bm.GetBizflowFromBizEntity(bizEntityID);
            BizflowAction lastWa = bm.GetLastAction(aBizflow);
            BizInstance bi = new BizInstance();
            if (lastWa != null)
            {
                BizflowAction ba = lastWa;
                BizEntityManager bem = new BizEntityManager();
                BizDataManager ddm = new BizDataManager();
                DataColumnManager dcm = new DataColumnManager();
                foreach (BizflowOutput bo in ba.BizflowOutput)
                {
                    BizData bizData = ddm.GetPrimaryEntity(bo.BizEntityID);
                    if (bo.Value != null && bo.Value.ToString() != "")
                    {
                        DataColumn dataColumn = dcm.Get(bo.DataColumnID);
                        if (dataColumn.RsEntity != "" && !dataColumn.RsMultiSelect)
                        {
                            bo.Value = bi.GetColumnValue(dataColumn.RsEntity, dataColumn.RsColumn, dataColumn.RsDisplayColumn, bo.Value.ToString());
                        }
                        DbAccess.Execute("update " + bizData.DataEntityCode + " set " + dataColumn.Code + "= '" + bo.Value + "' where id='" + rowID + "'");
                    }
                    if (bo.ContextValue != "")
                    {
                        DataColumn dataColumn = dcm.Get(bo.DataColumnID);
                        string retV = SqlCommon.GetContextValue(bo.ContextValue, "yyyy-MM-dd");
                        if (retV == "处理时间")
                        {
                            if (dataColumn.DateFormat != "")
                                retV = DateTime.Now.ToString(dataColumn.DateFormat);
                            else
                                retV = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        if (retV == "处理意见") retV = "强制完成";
                        if (retV == "处理意见+处理人") retV = "强制完成 " + Context.LoginName;
                        if (retV == "处理意见+处理人+处理时间") retV = "强制完成 " + Context.LoginName + " " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        DbAccess.Execute("update " + bizData.DataEntityCode + " set " + dataColumn.Code + "= '" + retV + "' where id='" + rowID + "' ");
                    }
                }
            }
        }

        /// <summary>
        /// Records a completed flow without running it: an instance in Complete state and one
        /// Successful detail with an empty action id, both carrying the record.
        /// </summary>
        public void SetBizflowComplete(string bizEntityID, string rowID,string bizflowid)
        {
            string bizflowinstanceID = SqlCommon.NewID("wf_Bizflowinstance");
            string sql2 = "insert into wf_Bizflowinstance (id,Bizflowid,bizentityid,rowid,Bizflowstate) values  " +
                "('" + bizflowinstanceID + "','" + bizflowid + "','" + bizEntityID + "','" + rowID + "'," +
                (int)(BizflowState.Complete) + ") ";

            DbAccess.Execute(sql2);
            string bizflowinstancedetailID = SqlCommon.NewID("wf_Bizflowinstancedetail");
            sql2 = "insert into wf_Bizflowinstancedetail ( id,Bizflowinstanceid,Bizflowactionid,Bizflowactionstate,startdate,bizentityid,rowid ) values " +
                "('" + bizflowinstancedetailID + "','" + bizflowinstanceID + "',''," +(int)(BizflowActionState.Successful) +
                ",'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + bizEntityID + "','" + rowID + "')";
            DbAccess.Execute(sql2);
        }

        /// <summary>
        /// Returns the handling history as text: one line per detail, "OperateDate UserName
        /// 处理：Result", in OperateDate order, joined with CRLF. Under SQL Server's default null
        /// handling, a missing part makes the whole line NULL, which reads back as an empty line.
        /// </summary>
        public string GetBizflowResult(string bizflowInstanceID)
        {
            string sql = "select OperateDate + ' '+UserName+' 处理：'+Result "+
                " from WF_bizflowInstanceDetail a " +
                " left join Base_User c on a.OperatorID=c.UserID " +
                " where bizflowInstanceID =@bizflowInstanceID order by OperateDate ";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("bizflowInstanceID", bizflowInstanceID));
            DataSet ds = DbAccess.Query(sql, parameters);
            string retStr = "";
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                if (retStr == "") retStr = ds.Tables[0].Rows[i][0].ToString();
                else retStr = retStr + "\r\n" + ds.Tables[0].Rows[i][0].ToString();
            }
            return retStr;
        }

        /// <summary>
        /// Returns an instance's comments as lines "createon UserName 留言：content", in no set order.
        /// </summary>
        public string GetMessage(string bizflowInstanceID)
        {
            string sql = "select a.createon + ' '+ UserName+' 留言：'+messagecontent " +
                " from wf_bizflowinstancemessage a " +
                " left join base_user b on a.userid=b.userid " +
                " where bizflowinstanceid=@bizflowInstanceID ";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("bizflowInstanceID", bizflowInstanceID));
            DataSet ds = DbAccess.Query(sql, parameters);
            string retStr = "";
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                if (retStr == "") retStr = ds.Tables[0].Rows[i][0].ToString();
                else retStr = retStr + "\r\n" + ds.Tables[0].Rows[i][0].ToString();
            }
            return retStr;
        }

        /// <summary>
        /// Returns the id of the newest instance of the flow that touched the record, or "".
        /// </summary>
        public string GetBizflowInstanceID(string bizflowID, string bizEntityID, string keyValue)
        {
            string sql = "select a.id  from wf_Bizflowinstance a WITH(NOLOCK) left join wf_Bizflow b on a.Bizflowid=b.id " +
" left join wf_bizflowinstancedetail c WITH(NOLOCK) on a.id=c.bizflowinstanceid" +
                " where c.bizentityid=@bizEntityID and c.rowid=@keyValue and b.id=@bizflowID order by a.id desc";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("bizflowID", bizflowID));
            parameters.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
            parameters.Add(SqlCommon.CreateDataParameter("keyValue", keyValue));

            DataTable dt = DbAccess.Query(sql, parameters).Tables[0];
            if (dt.Rows.Count == 0)
                return "";
            return dt.Rows[0][0].ToString();
        }

        /// <summary>
        /// Reopens a handled step: the detail goes back to pending with its handling time cleared,
        /// and its instance goes back to Running. A log entry records the step and the record.
        /// </summary>
        public void SetProcessing(string detailID)
        {
            BizflowInstanceDetail bid = GetBizflowInstanceDetail(detailID);
            BizInstance bizInstance = new BizInstance();
            bizInstance.SetContext(Context);
            bizInstance.Execute("update wf_bizflowinstancedetail set bizflowactionstate=" + (int)BizflowActionState.Undefined + ",operatedate=''  where id='" + bid.ID + "'");
            bizInstance.Execute("update wf_bizflowinstance set bizflowstate=" + (int)BizflowState.Running + "  where id='" + bid.BizflowInstanceID + "'");

            LogManager lm = new LogManager();
            lm.SetContext(Context);
            BizEntityManager bem = new BizEntityManager();
            bem.SetContext(Context);
            BizEntity be = bem.Get(bid.BizEntityID);
            string bizEntityName = "";
            if (be != null) bizEntityName = be.Name;
            lm.RegisterLog(Context.UserName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "业务流", "置为处理中", "节点：" + bid.BizflowAction.Name + " " + bizEntityName + " 单据ID：" + bid.RowID, "");
        }
        /// <summary>
        /// Deletes one detail row and logs it; a detail without an action logs an empty action
        /// name.
        /// </summary>
        public void DeleteAction(string detailID)
        {
            BizflowInstanceDetail bid = GetBizflowInstanceDetail(detailID);
            BizInstance bizInstance = new BizInstance();
            bizInstance.SetContext(Context);
            bizInstance.Execute("delete from  wf_bizflowinstancedetail where id='" + bid.ID + "'");

            LogManager lm = new LogManager();
            lm.SetContext(Context);
            BizEntityManager bem = new BizEntityManager();
            bem.SetContext(Context);
            BizEntity be = bem.Get(bid.BizEntityID);
            string bizEntityName = "";
            if (be != null) bizEntityName = be.Name;
            string actionName = "";
            if (bid.BizflowAction != null) actionName = bid.BizflowAction.Name;
            lm.RegisterLog(Context.UserName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), "业务流", "删除节点", "节点：" + actionName + " " + bizEntityName + " 单据ID：" + bid.RowID, "");
        }

        /// <summary>
        /// 设置待办的阅读状态
        /// </summary>
        /// <param name="detailID">明细ID</param>
        /// <param name="status">状态</param>
        public void SetProcessingStatus(string detailID, string status)
        {
            BizInstance bizInstance = new BizInstance();
            bizInstance.SetContext(Context);
            // The check includes status, so setting a different status for the same detail adds
            // another row. The to-do queries join these rows, and the lists that check detail ids
            // keep one entry per step.
            DataSet ds = bizInstance.Query("select id from Base_BizEntityStatus where BizEntityID='BFID' and id='" + EscapeQuote(detailID) + "' and userid='" + EscapeQuote(Context.UserID) + "' and status='" + EscapeQuote(status) + "'");
            // A row is inserted only when the same detail, user and status combination is not
            // already stored.
            if (ds.Tables[0].Rows.Count == 0)
                bizInstance.Execute("insert into Base_BizEntityStatus(BizEntityID,id,userid,status,operatedate) values ('BFID','" + EscapeQuote(detailID) + "','" + EscapeQuote(Context.UserID) + "','" + EscapeQuote(status) + "','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')");
        }
        #endregion
    }
}
