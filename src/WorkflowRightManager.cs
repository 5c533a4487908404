/*
 * Stores per-role owner and viewer flags for each workflow in WF_workflowright, and answers
 * whether the current user holds either flag through any of their roles. SetContext passes the
 * same context to the shared SqlCommon, so NewID and the user checks see the same user. GetAll
 * builds one WorkflowRight per role for editing, and Insert writes one role's flags back.
 */
using System;
using System.Data;
using System.Collections;
using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;
using System.Collections.Generic;
namespace Pelleren.SqlServer
{
	public class WorkflowRightManager:IWorkflowRightManager
	{	
		private CurrentContext Context=new CurrentContext();
		private SqlCommon sqlCommon=new SqlCommon();
		public void SetContext(CurrentContext Context)
		{
			this.Context=Context;
			sqlCommon.SetContext(Context);
		}
		/// <summary>
		/// The delete runs before the insert with the same parameters, so writing a role's flags
		/// replaces its earlier row for that workflow and leaves at most one row per pair.
		/// </summary>
		public bool Insert(WorkflowRight workflowRight)
		{
			string id = NewID();
			string [] sqls = new string[2];
			sqls[0]="DELETE FROM WF_workflowright WHERE workflowid=@workflowID and roleid=@roleID";
			sqls[1]="INSERT INTO WF_workflowright (id,workflowid,roleid,owner,viewer) values (@id,@workflowID,@roleID,@owner,@viewer)";
			try
			{
				ArrayList paras=new ArrayList();
				paras.Add(SqlCommon.CreateDataParameter("id",id));
				paras.Add(SqlCommon.CreateDataParameter("workflowID",workflowRight.WorkflowID));
				paras.Add(SqlCommon.CreateDataParameter("roleID",workflowRight.RoleID));
				paras.Add(SqlCommon.CreateDataParameter("owner",workflowRight.Owner?1:0));
				paras.Add(SqlCommon.CreateDataParameter("viewer",workflowRight.Viewer?1:0));
				DbAccess.Execute(sqls,paras);
				return true;
			}
			catch(Exception ex)
			{
				return false;
			}
		}

		public bool Update(WorkflowRight workflowRight)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public bool Delete(string id)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public IList<WorkflowRight> GetAll(string workflowID)
		{
			List<WorkflowRight> list=new List<WorkflowRight> ();
			string sql="";
			DataSet ds=null;
			// A null workflowID yields every role with empty flags, for a workflow that does not
			// exist yet.
			if(workflowID!=null)
			{
				// Every role is paired with the workflow through the always-true join. A role with
				// no matching rights row gets null owner and viewer, and these map to false. The
				// id column is the workflow's ID.
				sql="select a.id,b.roleid,rolename,owner,viewer from wf_workflow a  left join base_role b on 1=1   left join wf_workflowright c on (a.id=c.workflowid) and (b.roleid=c.roleid) where a.id=@workflowID";
				ArrayList paras=new ArrayList();
				paras.Add(SqlCommon.CreateDataParameter("workflowID",workflowID));
				ds= DbAccess.Query(sql,paras);
			}
			else
			{
				// Constant 0 flags read back as "0", which is not "True", so both come out false.
				sql="select '' as id,roleid,rolename,0 as owner,0 as viewer from base_role";
				ds= DbAccess.Query(sql);
			}
			for(int i=0;i<ds.Tables[0].Rows.Count;i++)
			{
				DataRow dr=ds.Tables[0].Rows[i];
				list.Add(CreateWorkflowRight(dr));
			}
			return list;
		}

		private static WorkflowRight CreateWorkflowRight(DataRow dr)
		{
			// Only "True" counts, so the text of a null cell or of a 0 becomes false.
			bool owner=dr["owner"].ToString()=="True"? true:false;
			bool viewer=dr["viewer"].ToString()=="True"? true:false;
			WorkflowRight workflowRight = new WorkflowRight();
			workflowRight.Owner=owner;
			workflowRight.RoleID=dr["roleid"].ToString();
			workflowRight.RoleName=dr["rolename"].ToString();
			workflowRight.Viewer=viewer;
			workflowRight.WorkflowID=dr["id"].ToString();
			return workflowRight;
		}

		public WorkflowRight Get(string id)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public string CheckAdd(WorkflowRight workflowRight)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public string CheckUpdate(WorkflowRight workflowRight)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public string CheckDelete(string id)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public bool IsOwner(string id)
		{
			// The userid condition in WHERE drops rows where the left join found nothing, so the
			// join acts as an inner join: true if any of the user's roles has owner=1.
			string sql="select * from wf_workflowright a  left join base_userrole b on a.roleid=b.roleid   where a.workflowid=@id and b.userid=@userID and owner=1";
			ArrayList paras=new ArrayList();
			paras.Add(SqlCommon.CreateDataParameter("id",id));
			paras.Add(SqlCommon.CreateDataParameter("userID",Context.UserID));
			DataSet ds= DbAccess.Query(sql,paras);
			if(ds.Tables[0].Rows.Count>0)
				return true;
			else
				return false;

		}

		public bool IsViewer(string id)
		{
			string sql="select a.id from wf_workflowright a  left join base_userrole b on a.roleid=b.roleid   where a.workflowid=@id and b.userid=@userID and viewer=1";
			ArrayList paras=new ArrayList();
			paras.Add(SqlCommon.CreateDataParameter("id",id));
			paras.Add(SqlCommon.CreateDataParameter("userID",Context.UserID));
			DataSet ds= DbAccess.Query(sql,paras);
			if(ds.Tables[0].Rows.Count>0)
				return true;
			else
				return false;

		}

		private string NewID()
		{
			return sqlCommon.NewIDByRule("WF_WorkflowRight","ID",IncreaseRules.FixedID,null);
		}
	}
}
