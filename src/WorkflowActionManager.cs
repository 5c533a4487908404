/*
 * Stores and loads workflow steps (rows of wf_workflowaction) in SQL Server, together with three
 * child tables: participant roles, per-column output values and notice recipients. Insert and
 * Update each build one list of SQL commands and one shared parameter list, then pass both to
 * DbAccess.Execute in a single call, returning false if it throws. Reads go through
 * CreateWorkflowAction, which maps the step row and then runs further queries to fill the child
 * lists. The Check methods return an empty string when an operation may proceed and a message
 * otherwise; the write methods do not repeat these checks. SetContext should be called first so
 * this object and its SqlCommon share one context.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;

namespace Pelleren.SqlServer
{
	public class WorkflowActionManager:IWorkflowActionManager
	{
		/// <summary>
		/// Default context until SetContext supplies the caller's.
		/// </summary>
		CurrentContext Context = new CurrentContext();
		/// <summary>
		/// Builds the data parameters, generates new IDs and turns the command list into an array.
		/// It must work with the same context as this class, which SetContext arranges.
		/// </summary>
		SqlCommon SqlCommon = new SqlCommon();


        #region IWorkflowActionManager 成员
        /// <summary>
        /// Passes the context on to SqlCommon as well, so IDs and parameters created afterwards
        /// follow the caller's context. Call it before Insert or Update.
        /// </summary>
        public void SetContext(CurrentContext Context)
        {
            this.Context = Context;
            SqlCommon.SetContext(Context);
        }
        public bool Insert(WorkflowAction workflowAction)
        {
            ArrayList cmds = new ArrayList();
            // Every command in the batch resolves its @names from this one list, so each name
            // added must be unique across the whole batch. That is why the child loops below
            // number their parameters.
            ArrayList parameter = new ArrayList();
            // Insert always stores the step under a freshly generated id; any ID on the incoming
            // object is not used.
            string id = SqlCommon.NewID("wf_workflowaction");
            parameter.Add(SqlCommon.CreateDataParameter("id", id));
            // Null strings become empty strings so every parameter has a value. The same holds for
            // every ?? "" below.
            parameter.Add(SqlCommon.CreateDataParameter("actionName", workflowAction.Name ?? ""));
            parameter.Add(SqlCommon.CreateDataParameter("workflowID", workflowAction.WorkflowID ?? ""));
            parameter.Add(SqlCommon.CreateDataParameter("description", workflowAction.Description ?? ""));
            parameter.Add(SqlCommon.CreateDataParameter("transferCondition", workflowAction.TransferCondition ?? ""));
            parameter.Add(SqlCommon.CreateDataParameter("operatorVar", workflowAction.OperatorVar ?? ""));
            // The enum, the numbers and the flags are written straight into the SQL text, with
            // each flag as 1 or 0. Only the string fields travel as parameters. The column list
            // and the values list must stay in the same order, with 19 items each.
            cmds.Add("insert into wf_workflowaction (id,actionname,actionclassid,workflowid,description,transferCondition,actiontimelimit,alerttimelimit,TimeLimitSendMail,TimeLimitSendSMS,TimeLimitSendIM,TimeLimitSendWeixin,orgsecurity,OperatorVar,requestOfficeflow,noticeSendMail,noticeSendSMS,noticeSendIM,noticeSendWeixin)  values (@id,@actionName,"+(int)workflowAction.ActionClassID+",@workflowID,@description,@transferCondition,"+workflowAction.ActionTimeLimit+","+workflowAction.AlertTimeLimit+","+(workflowAction.TimeLimitSendMail?1:0)+","+(workflowAction.TimeLimitSendSMS?1:0)+","+(workflowAction.TimeLimitSendIM?1:0)+","+(workflowAction.TimeLimitSendWeixin?1:0)+","+(workflowAction.OrgSecurity?1:0)+",@operatorVar,"+(workflowAction.RequestOfficeflow?1:0)+","+(workflowAction.NoticeSendMail?1:0)+","+(workflowAction.NoticeSendSMS?1:0)+","+(workflowAction.NoticeSendIM?1:0)+","+(workflowAction.NoticeSendWeixin?1:0)+")");
            // Clears any output rows keyed by the newly generated step ID in this workflow, not
            // those of a step whose ID the incoming object carries.
            cmds.Add("delete from wf_workflowoutput where workflowid=@workflowID and workflowactionid=@id");

            // RoleID must be a non-null list. Each role gets its own numbered parameter. With two
            // roles the batch gains @roleID0 and @roleID1 and two insert commands, all pointing at
            // the same @id.
            for(int i = 0;i<workflowAction.RoleID.Count;i++)
            {
                parameter.Add(SqlCommon.CreateDataParameter("roleID" + i, workflowAction.RoleID[i] ?? ""));
                cmds.Add("insert into wf_workflowactionrole (workflowactionid,roleid) values (@id,@roleID"+i+" )");
            }
            // WorkflowOutput must be non-null and each entry's Value must be non-null.
            // Value.ToString() runs before the try block, so a null there throws out of Insert
            // instead of returning false. A DBNull Value, as loaded by CreateWorkflowAction for
            // columns with no saved output, is stored as an empty string.
            for (int i = 0; i < workflowAction.WorkflowOutput.Count; i++)
            {
                parameter.Add(SqlCommon.CreateDataParameter("dataColumnID" + i, workflowAction.WorkflowOutput[i].DataColumnID ?? ""));
                parameter.Add(SqlCommon.CreateDataParameter("outputValue" + i, workflowAction.WorkflowOutput[i].Value.ToString()));
                parameter.Add(SqlCommon.CreateDataParameter("contextValue" + i, workflowAction.WorkflowOutput[i].ContextValue ?? ""));
                cmds.Add("insert into wf_workflowoutput (workflowid,workflowactionid,datacolumnid,outputvalue,contextvalue) values (@workflowID,@id,@dataColumnID" + i + ",@outputValue" + i + ",@contextValue" + i + ")");
            }
            // Notices are the one child list allowed to be null here. A null list adds no rows.
            if (workflowAction.WorkflowActionNotice != null)
            {
                for (int i = 0; i < workflowAction.WorkflowActionNotice.Count; i++)
                {
                    parameter.Add(SqlCommon.CreateDataParameter("noticeRoleID" + i, workflowAction.WorkflowActionNotice[i].RoleID ?? ""));
                    parameter.Add(SqlCommon.CreateDataParameter("noticeUserID" + i, workflowAction.WorkflowActionNotice[i].UserID ?? ""));
                    parameter.Add(SqlCommon.CreateDataParameter("fromDocVar" + i, workflowAction.WorkflowActionNotice[i].FromDocVar ?? ""));
                    cmds.Add("insert into wf_workflowactionnotice (workflowactionid,roleid,userid,fromdocvar) values (@id,@noticeRoleID" + i + ",@noticeUserID" + i + ",@fromDocVar" + i + " )");
                }
            }
            try
            {
                // All commands run in one Execute call with the shared parameter list. Any
                // exception is swallowed and reported only as false, so callers get no error
                // details.
                DbAccess.Execute(SqlCommon.GetArray(cmds), parameter);
                return true;
            }
            catch
            {
                return false;
            }
        }
        public bool Update(WorkflowAction workflowAction)
        {
            ArrayList cmds = new ArrayList();
            ArrayList parameter = new ArrayList();
            // Unlike Insert, the incoming ID selects the row. A null ID becomes an empty string
            // and then matches only a row whose id is empty.
            parameter.Add(SqlCommon.CreateDataParameter("id", workflowAction.ID ?? ""));
            parameter.Add(SqlCommon.CreateDataParameter("actionName", workflowAction.Name ?? ""));
            parameter.Add(SqlCommon.CreateDataParameter("workflowID", workflowAction.WorkflowID ?? ""));
            parameter.Add(SqlCommon.CreateDataParameter("description", workflowAction.Description ?? ""));
            parameter.Add(SqlCommon.CreateDataParameter("transferCondition", workflowAction.TransferCondition ?? ""));
            parameter.Add(SqlCommon.CreateDataParameter("operatorVar", workflowAction.OperatorVar ?? ""));
            // WorkflowID is not in the SET list, so Update cannot move a step to another workflow.
            // @workflowID is still needed by the output delete and the output inserts.
            cmds.Add("update wf_workflowaction  set actionname=@actionName,actionclassid=" + (int)workflowAction.ActionClassID + ",description=@description,transferCondition=@transferCondition ,actiontimelimit=" + workflowAction.ActionTimeLimit + ",alerttimelimit="+workflowAction.AlertTimeLimit+",  TimeLimitSendMail="+(workflowAction.TimeLimitSendMail?1:0)+", TimeLimitSendSMS="+(workflowAction.TimeLimitSendSMS?1:0)+", TimeLimitSendIM="+(workflowAction.TimeLimitSendIM?1:0)+", TimeLimitSendWeixin="+(workflowAction.TimeLimitSendWeixin?1:0)+", OrgSecurity="+(workflowAction.OrgSecurity?1:0)+", OperatorVar=@operatorVar, RequestOfficeflow="+(workflowAction.RequestOfficeflow?1:0)+", noticeSendMail="+(workflowAction.NoticeSendMail?1:0)+", noticeSendSMS="+(workflowAction.NoticeSendSMS?1:0)+", noticeSendIM="+(workflowAction.NoticeSendIM?1:0)+", NoticeSendWeixin="+(workflowAction.NoticeSendWeixin?1:0)+" where id=@id");
            // Child rows are replaced wholesale. The three deletes come before the inserts below;
            // reversing that order would wipe the rows just written.
            cmds.Add("delete from wf_workflowactionrole where workflowactionid=@id");
            // Output rows are matched on both step and workflow, while role and notice rows are
            // matched on the step ID alone.
            cmds.Add("delete from wf_workflowoutput where workflowactionid=@id and workflowid=@workflowID");
            cmds.Add("delete from wf_workflowactionnotice where workflowactionid=@id ");

            for(int i = 0;i<workflowAction.RoleID.Count;i++)
            {
                parameter.Add(SqlCommon.CreateDataParameter("roleID" + i, workflowAction.RoleID[i] ?? ""));
                cmds.Add("insert into wf_workflowactionrole (workflowactionid,roleid) values (@id,@roleID"+i+" )");
            }
            for (int i = 0; i < workflowAction.WorkflowOutput.Count; i++)
            {
                parameter.Add(SqlCommon.CreateDataParameter("dataColumnID" + i, workflowAction.WorkflowOutput[i].DataColumnID ?? ""));
                parameter.Add(SqlCommon.CreateDataParameter("outputValue" + i, workflowAction.WorkflowOutput[i].Value.ToString()));
                parameter.Add(SqlCommon.CreateDataParameter("contextValue" + i, workflowAction.WorkflowOutput[i].ContextValue ?? ""));
                cmds.Add("insert into wf_workflowoutput (workflowid,workflowactionid,datacolumnid,outputvalue,contextvalue) values (@workflowID,@id,@dataColumnID" + i + ",@outputValue" + i + ",@contextValue" + i + ")");
            }
            // Unlike Insert, there is no null check here, so WorkflowActionNotice must be a list
            // (possibly empty) when Update is called.
            for (int i = 0; i < workflowAction.WorkflowActionNotice.Count; i++)
            {
                parameter.Add(SqlCommon.CreateDataParameter("noticeRoleID" + i, workflowAction.WorkflowActionNotice[i].RoleID ?? ""));
                parameter.Add(SqlCommon.CreateDataParameter("noticeUserID" + i, workflowAction.WorkflowActionNotice[i].UserID ?? ""));
                parameter.Add(SqlCommon.CreateDataParameter("fromDocVar" + i, workflowAction.WorkflowActionNotice[i].FromDocVar ?? ""));
                cmds.Add("insert into wf_workflowactionnotice (workflowactionid,roleid,userid,fromdocvar) values (@id,@noticeRoleID" + i + ",@noticeUserID" + i + ",@fromDocVar" + i + " )");
            }
            try
            {
                DbAccess.Execute(SqlCommon.GetArray(cmds), parameter);
                return true;
            }
            catch
            {
                return false;
            }
        }
        public bool Delete(string id)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Returns an empty list when the workflow has no steps. Each step found costs three
        /// further queries in CreateWorkflowAction, plus its workflow and data-entity lookups.
        /// </summary>
        public IList<WorkflowAction> GetAll(string workflowID)
        {
            string sql = "select * from wf_workflowaction where workflowid=@workflowID";
            ArrayList parameter = new ArrayList();
            parameter.Add(SqlCommon.CreateDataParameter("workflowID", workflowID));
            DataTable dt = DbAccess.Query(sql, parameter).Tables[0];
            List<WorkflowAction> workflowActions = new List<WorkflowAction>();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                WorkflowAction workflowAction = CreateWorkflowAction(dt.Rows[i]);
                workflowActions.Add(workflowAction);
            }
            return workflowActions;
        }

        /// <summary>
        /// Returns null when no row has this ID.
        /// </summary>
        public WorkflowAction Get(string id)
        {
            string sql = "select * from wf_workflowaction where id=@id ";
            ArrayList parameter = new ArrayList();
            parameter.Add(SqlCommon.CreateDataParameter("id", id));
            DataTable dt = DbAccess.Query(sql, parameter).Tables[0];
            if (dt.Rows.Count > 0)
                return CreateWorkflowAction(dt.Rows[0]);
            else return null;
        }

        /// <summary>
        /// Finds a step by its name within one workflow. If several rows share the name, the first
        /// returned row is used.
        /// </summary>
        public WorkflowAction Get(string workflowID, string actionName)
        {
            string sql = "select * from wf_workflowaction  where workflowid=@workflowID and actionname=@actionName";
            ArrayList parameter = new ArrayList();
            parameter.Add(SqlCommon.CreateDataParameter("workflowID", workflowID));
            parameter.Add(SqlCommon.CreateDataParameter("actionName", actionName));
            DataTable dt = DbAccess.Query(sql, parameter).Tables[0];
            if (dt.Rows.Count > 0)
                return CreateWorkflowAction(dt.Rows[0]);
            else return null;
        }
        /// <summary>
        /// Maps one wf_workflowaction row, then loads the step's roles, output values and notices
        /// with separate queries. The returned object therefore has three non-null child lists,
        /// each possibly empty.
        /// </summary>
        private WorkflowAction CreateWorkflowAction(DataRow dr)
        {
            WorkflowAction workflowAction = new WorkflowAction();
            // This is an unboxing cast. The column value must come back as the enum's exact
            // underlying type, or the cast throws InvalidCastException; a DBNull value also
            // throws.
            workflowAction.ActionClassID = (WorkflowActionClass)dr["ActionClassID"];
            workflowAction.Description = dr["Description"].ToString();
            workflowAction.ID = dr["id"].ToString();
            workflowAction.Name = dr["actionname"].ToString();
            workflowAction.TransferCondition = dr["transferCondition"].ToString();
            workflowAction.WorkflowID = dr["WorkflowID"].ToString();

            decimal actionTimeLimit = 0;
            // TryParse leaves 0 on failure, so a NULL column (whose ToString() is empty) yields 0
            // rather than an error.
            decimal.TryParse(dr["ActionTimeLimit"].ToString(), out actionTimeLimit);
            workflowAction.ActionTimeLimit = actionTimeLimit;

            decimal alertTimeLimit = 0;
            decimal.TryParse(dr["AlertTimeLimit"].ToString(), out alertTimeLimit);
            workflowAction.AlertTimeLimit = alertTimeLimit;
            // A flag is set only when the column text equals "true", ignoring case. A bit column
            // read as bool gives "True" and matches, while NULL gives "" and leaves the property
            // untouched.
            if (dr["TimeLimitSendMail"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase)) workflowAction.TimeLimitSendMail = true;
            if (dr["TimeLimitSendSMS"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase)) workflowAction.TimeLimitSendSMS = true;
            if (dr["TimeLimitSendIM"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase)) workflowAction.TimeLimitSendIM = true;
            if (dr["TimeLimitSendWeixin"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase)) workflowAction.TimeLimitSendWeixin = true;
            if (dr["OrgSecurity"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase)) workflowAction.OrgSecurity = true;
            workflowAction.OperatorVar = dr["OperatorVar"].ToString();
            if (dr["RequestOfficeflow"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase)) workflowAction.RequestOfficeflow = true;

            if (dr["NoticeSendMail"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase)) workflowAction.NoticeSendMail = true;
            if (dr["NoticeSendSMS"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase)) workflowAction.NoticeSendSMS = true;
            if (dr["NoticeSendIM"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase)) workflowAction.NoticeSendIM = true;
            if (dr["NoticeSendWeixin"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase)) workflowAction.NoticeSendWeixin = true;

            string sql = "select roleid from wf_workflowactionrole where workflowactionid=@workflowActionID";
            ArrayList parameter = new ArrayList();
            // Uses the ID just read from the row, so the child lookups depend on ID having been
            // set above.
            parameter.Add(SqlCommon.CreateDataParameter("workflowActionID", workflowAction.ID));
            DataSet ds = DbAccess.Query(sql, parameter);
            workflowAction.RoleID = new List<string>();
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                workflowAction.RoleID.Add(ds.Tables[0].Rows[i][0].ToString());
            }
            BizInstance biz = new BizInstance();
            WorkflowManager workflowManager = new WorkflowManager();
            // The workflow found here supplies BizEntityID, which picks the primary data entity
            // and so the candidate output columns. The result is dereferenced without a check, so
            // a workflow must be found for this ID.
            Workflow w = workflowManager.Get(workflowAction.WorkflowID);

            // The left join starts from the column table. Every non-system column (syscolumn=0) of
            // that data entity appears once, and outputvalue and contextvalue are DBNull for
            // columns where this step has no saved output.
            sql = "select a.id,a.datacolumnname,b.outputvalue,b.contextvalue from base_datacolumn a left join wf_workflowoutput b on a.id=b.datacolumnid and workflowid=@workflowID and b.workflowactionid=@workflowActionID where a.dataentityid=@dataEntityID and a.syscolumn=0 ";
            parameter = new ArrayList();
            parameter.Add(SqlCommon.CreateDataParameter("workflowID", workflowAction.WorkflowID));
            parameter.Add(SqlCommon.CreateDataParameter("workflowActionID", workflowAction.ID));
            // A null data-entity ID becomes "" and then matches only columns whose dataentityid is
            // empty.
            parameter.Add(SqlCommon.CreateDataParameter("dataEntityID", biz.GetPrimaryDataEntityID(w.BizEntityID) ?? ""));
            ds = DbAccess.Query(sql, parameter);
            workflowAction.WorkflowOutput = new List<WorkflowOutput>();
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                WorkflowOutput workflowOutput = new WorkflowOutput();
                workflowOutput.DataColumnID = ds.Tables[0].Rows[i][0].ToString();
                workflowOutput.Name = ds.Tables[0].Rows[i][1].ToString();
                // Value keeps the raw database object, DBNull included, while the other fields are
                // converted to strings.
                workflowOutput.Value = ds.Tables[0].Rows[i][2];
                workflowOutput.ContextValue = ds.Tables[0].Rows[i][3].ToString();
                workflowAction.WorkflowOutput.Add(workflowOutput);
            }

            sql = "select * from wf_workflowactionnotice where workflowactionid=@workflowActionID";
            parameter = new ArrayList();
            parameter.Add(SqlCommon.CreateDataParameter("workflowActionID", workflowAction.ID));
            ds = DbAccess.Query(sql, parameter);
            workflowAction.WorkflowActionNotice = new List<WorkflowActionNotice>();
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                WorkflowActionNotice item = new WorkflowActionNotice();
                item.RoleID = ds.Tables[0].Rows[i]["roleid"].ToString();
                // Columns are read by name, so the notice table must provide roleid, UserID and
                // FromDocVar. DataTable falls back to a case-insensitive match on these names.
                item.UserID = ds.Tables[0].Rows[i]["UserID"].ToString();
                item.FromDocVar = ds.Tables[0].Rows[i]["FromDocVar"].ToString();
                workflowAction.WorkflowActionNotice.Add(item);
            }
            return workflowAction;
        }

        /// <summary>
        /// Returns "" when the step may be added, otherwise a message. The participant check runs
        /// first and, if it fails, the name query is skipped.
        /// </summary>
        public string CheckAdd(WorkflowAction workflowAction)
        {
            // The participant rule applies only to Send and Review steps, which need at least one
            // role or a non-empty OperatorVar. A null OperatorVar does not equal "", so a step
            // with no roles and a null OperatorVar passes this test.
            if (workflowAction.ActionClassID == WorkflowActionClass.Send || workflowAction.ActionClassID== WorkflowActionClass.Review)
            {
                if ((workflowAction.RoleID==null||workflowAction.RoleID.Count==0)&&workflowAction.OperatorVar=="") return "至少选择一个参与者！";
            }
            // Any existing step with the same name in the same workflow makes the add fail. The
            // returned message begins with the clashing name.
            string sql = "select * from wf_workflowaction where workflowid=@workflowID and actionname=@actionName";
            ArrayList parameter = new ArrayList();
            parameter.Add(SqlCommon.CreateDataParameter("workflowID", workflowAction.WorkflowID ?? ""));
            parameter.Add(SqlCommon.CreateDataParameter("actionName", workflowAction.Name ?? ""));
            DataTable dt = DbAccess.Query(sql, parameter).Tables[0];
            if (dt.Rows.Count > 0) 
                return workflowAction.Name + " 已经存在！";
            else 
                return "";

        }

        public string CheckUpdate(WorkflowAction workflowAction,string originalName)
        {
            if (workflowAction.ActionClassID == WorkflowActionClass.Send || workflowAction.ActionClassID == WorkflowActionClass.Review)
            {
                if ((workflowAction.RoleID == null || workflowAction.RoleID.Count == 0) && workflowAction.OperatorVar == "") 
                    return "至少选择一个参与者！";
            }
            // The name query runs only when the name has changed, so a step keeping its own name
            // is not reported as a duplicate of itself. For this to hold, originalName must be the
            // name currently stored for the step.
            if (workflowAction.Name != originalName)
            {
                string sql = "select * from wf_workflowaction where workflowid=@workflowID and actionname=@actionName";
                ArrayList parameter = new ArrayList();
                parameter.Add(SqlCommon.CreateDataParameter("workflowID", workflowAction.WorkflowID ?? ""));
                parameter.Add(SqlCommon.CreateDataParameter("actionName", workflowAction.Name ?? ""));
                DataTable dt = DbAccess.Query(sql, parameter).Tables[0];
                if (dt.Rows.Count > 0)
                    return workflowAction.Name + " 已经存在！";
            }
            return "";
        }

        public string CheckDelete(string id)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Removes every step with this name in the workflow, along with its children. Returns
        /// false if the batch throws.
        /// </summary>
        public bool Delete(string workflowID,string actionName)
        {
            string[] cmds = new string[4];
            // Each child delete finds its rows through a subquery on wf_workflowaction, so it must
            // run before cmds[3]. Deleting the step first would leave the subqueries empty and the
            // child rows behind.
            cmds[0] = "delete from wf_workflowactionrole where workflowactionid in (select id from wf_workflowaction  where workflowid=@workflowID and actionname=@actionName)";
            cmds[1] = "delete from wf_workflowoutput where workflowactionid in (select id from wf_workflowaction  where workflowid=@workflowID and actionname=@actionName)";
            cmds[2] = "delete from wf_workflowactionnotice where workflowactionid in (select id from wf_workflowaction  where workflowid=@workflowID and actionname=@actionName)";
            cmds[3] = "delete from wf_workflowaction  where workflowid=@workflowID and actionname=@actionName";
            try
            {
                ArrayList parameter = new ArrayList();
                parameter.Add(SqlCommon.CreateDataParameter("workflowID", workflowID));
                parameter.Add(SqlCommon.CreateDataParameter("actionName", actionName));
                DbAccess.Execute(cmds, parameter);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a message if any wf_workflowinstancedetail row of the named step still has
        /// workflowactionstate 0, and "" otherwise. Delete itself does not run this check.
        /// </summary>
        public string CheckDelete(string workflowID, string actionName)
        {
            string sql = "select id from wf_workflowinstancedetail where workflowactionid in ( select id from wf_workflowaction  where workflowid=@workflowID and actionname=@actionName) and workflowactionstate=0";
            ArrayList parameter = new ArrayList();
            parameter.Add(SqlCommon.CreateDataParameter("workflowID", workflowID));
            parameter.Add(SqlCommon.CreateDataParameter("actionName", actionName));
            DataSet ds = DbAccess.Query(sql, parameter);
            if (ds.Tables[0].Rows.Count > 0)
                return "该节点下有未处理的单据，不能删除该节点！";
            else return "";
        }
        #endregion
    }
}
