/*
 * Reads and writes workflow rows in WF_workflow, which form a tree in which each child's ID is its
 * parent's ID plus three more characters, together with a per-user list of phrases in
 * Base_FlowPhrasebook. Insert, Update, SaveXoml and the Delete paths send parameterised SQL
 * through DbAccess and turn any exception into an empty string or false. The Check methods return
 * the first failing message, or "" when everything passes, for callers to run before the matching
 * write. Every read goes through CreateWorkflow to map a row to a Workflow. The phrase methods
 * filter by Context.UserID, so SetContext must be called first or the default CurrentContext's
 * user is used.
 */
using System;
using Pelleren.DataAccess;
using System.Data;
using System.Collections;
using Pelleren.DatabaseProvider;
using System.Collections.Generic;
namespace Pelleren.SqlServer
{
	public class WorkflowManager: IWorkFlowManager, ITreeManager<Workflow>
	{
		/// <summary>
		/// Holds the user identity for the phrase queries; SetContext replaces it.
		/// </summary>
		private CurrentContext Context=new CurrentContext();
		public void SetContext(CurrentContext Context)
		{
			this.Context=Context;
		}
		
		/// <summary>
		/// Returns the new ID, or "" if any exception is thrown. Both statements run in one Execute
		/// call with one shared parameter list. The second clears IsBottom on the parent, because
		/// the parent now has a child and is no longer a leaf.
		/// </summary>
		public string Insert(Workflow workflow, string parentID)
		{
			// The ID is derived from the parent before any SQL runs, so the tree's prefix rule
			// holds for the new row.
			string id = NewID(parentID);
			string [] sqls = new string[2];
			sqls[0]="INSERT INTO WF_workflow (ID,workflowcode,workflowName,IsBottom,EntityClass,bizentityid,dataentityid,begindate,enddate,description,messagedesc) VALUES (@id,@code,@name,@isBottom,@entityClass,@bizEntityID,@dataEntityID,@beginDate,@endDate,@description,@messageDesc)";
			sqls[1]="UPDATE WF_workflow SET Isbottom=0 WHERE id=@parentID";
			try
			{
				ArrayList paras=new ArrayList();
				paras.Add(SqlCommon.CreateDataParameter("id",id));
				paras.Add(SqlCommon.CreateDataParameter("code",workflow.Code));
				paras.Add(SqlCommon.CreateDataParameter("name",workflow.Name));
				paras.Add(SqlCommon.CreateDataParameter("isBottom",workflow.IsBottom?1:0));
				paras.Add(SqlCommon.CreateDataParameter("entityClass",(int)workflow.EntityClass));
				paras.Add(SqlCommon.CreateDataParameter("bizEntityID",workflow.BizEntityID));
				paras.Add(SqlCommon.CreateDataParameter("dataEntityID",workflow.DataEntityID));
				paras.Add(SqlCommon.CreateDataParameter("beginDate",workflow.BeginDate));
				paras.Add(SqlCommon.CreateDataParameter("endDate",workflow.EndDate));
				paras.Add(SqlCommon.CreateDataParameter("description",workflow.Description));
				paras.Add(SqlCommon.CreateDataParameter("messageDesc",workflow.MessageDesc));
				paras.Add(SqlCommon.CreateDataParameter("parentID",parentID));
				DbAccess.Execute(sqls,paras);
				return id;
			}
			catch(Exception ex)
			{
				return "";
			}
		}

		/// <summary>
		/// Writes every column except xoml and the ID itself; the workflow's layout is stored
		/// separately by SaveXoml.
		/// </summary>
		public bool Update(Workflow workflow)
		{
			
			string sql="UPDATE WF_workflow SET workflowcode=@code,workflowname=@name,isbottom=@isBottom,entityclass=@entityClass,bizentityid=@bizEntityID,dataentityid=@dataEntityID,begindate=@beginDate,enddate=@endDate,description=@description,messagedesc=@messageDesc  where id=@id";
			try
			{
				ArrayList paras=new ArrayList();
				paras.Add(SqlCommon.CreateDataParameter("code",workflow.Code));
				paras.Add(SqlCommon.CreateDataParameter("name",workflow.Name));
				paras.Add(SqlCommon.CreateDataParameter("isBottom",workflow.IsBottom?1:0));
				paras.Add(SqlCommon.CreateDataParameter("entityClass",(int)workflow.EntityClass));
				paras.Add(SqlCommon.CreateDataParameter("bizEntityID",workflow.BizEntityID));
				paras.Add(SqlCommon.CreateDataParameter("dataEntityID",workflow.DataEntityID));
				paras.Add(SqlCommon.CreateDataParameter("beginDate",workflow.BeginDate));
				paras.Add(SqlCommon.CreateDataParameter("endDate",workflow.EndDate));
				paras.Add(SqlCommon.CreateDataParameter("description",workflow.Description));
				paras.Add(SqlCommon.CreateDataParameter("messageDesc",workflow.MessageDesc));
				paras.Add(SqlCommon.CreateDataParameter("id",workflow.ID));
				DbAccess.Execute(sql,paras);
				return true;
			}
			catch
			{
				return false;
			}
		}

		public bool SaveXoml(string xoml,string id)
		{
			string sql="UPDATE WF_workflow SET xoml=@xoml where id=@id ";
			try
			{
				ArrayList paras=new ArrayList();
				paras.Add(SqlCommon.CreateDataParameter("id",id));
				paras.Add(SqlCommon.CreateDataParameter("xoml",xoml));
				DbAccess.Execute(sql,paras);
				return true;
			}
			catch
			{
				return false;
			}

		}
		/// <summary>
		/// Makes distID a copy of originalID's layout and actions. The target's old actions are
		/// deleted first, so the copy replaces them instead of being merged with them. Returns true
		/// whenever no exception is thrown.
		/// </summary>
		public bool Copy(string originalID, string distID)
		{
			Workflow originalWf=Get(originalID);
			Workflow distWf=Get(distID);
			this.SaveXoml(originalWf.Xoml,distID);
			WorkflowActionManager wfActionManager= new WorkflowActionManager();
			IList<WorkflowAction> oldActions=wfActionManager.GetAll(distID);
			foreach(WorkflowAction action in oldActions)
			{
				wfActionManager.Delete(action.WorkflowID,action.Name);
			}
			IList <WorkflowAction> actions=wfActionManager.GetAll(originalID);
			foreach(WorkflowAction action in actions)
			{
				// Only the fields set below are carried over; WorkflowID is pointed at the target
				// so each copy belongs to distID.
				WorkflowAction tmpAction=new WorkflowAction();
				tmpAction.ActionClassID=action.ActionClassID;
				tmpAction.ActionTimeLimit=action.ActionTimeLimit;
				tmpAction.AlertTimeLimit=action.AlertTimeLimit;
				tmpAction.Description=action.Description;
				tmpAction.Name=action.Name;
				tmpAction.OperatorVar=action.OperatorVar;
				tmpAction.OrgSecurity=action.OrgSecurity;
				tmpAction.RoleID=action.RoleID;
				tmpAction.TimeLimitSendIM=action.TimeLimitSendIM;
				tmpAction.TimeLimitSendMail=action.TimeLimitSendMail;
				tmpAction.TimeLimitSendSMS=action.TimeLimitSendSMS;
				tmpAction.TransferCondition=action.TransferCondition;
				tmpAction.WorkflowOutput=action.WorkflowOutput;
				tmpAction.WorkflowID=distID;
				wfActionManager.Insert(tmpAction);
			}
			return true;

		}

		/// <summary>
		/// 删除工作流
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public bool Delete(string id)
		{
			WorkflowManager wfManager=new WorkflowManager();
			Workflow workflow=wfManager.Get(id);
			// Client workflows also lose their actions and action roles; Base workflows lose only
			// their own row; any other class returns false and deletes nothing.
			if(workflow.EntityClass==EntityClasses.Client)
			{
				string [] sqls=new string[3];
				sqls[0]="DELETE FROM WF_workflow WHERE ID=@id";
				// Must run before the actions are deleted, because its subquery finds the action
				// IDs in WF_workflowAction; reversed, it would match nothing and leave role rows
				// behind.
				sqls[1]=" DELETE FROM WF_workflowactionrole where workflowactionid in (select id FROM WF_workflowAction  WHERE workflowid =@id)";
				sqls[2]="DELETE FROM WF_workflowAction WHERE workflowid =@id";
				try
				{
					ArrayList paras=new ArrayList();
					paras.Add(SqlCommon.CreateDataParameter("id",id));
					DbAccess.Execute(sqls,paras);
					return true;
				}
				catch
				{
					return false;
				}
			}
			else if(workflow.EntityClass==EntityClasses.Base)
			{
				string sql="DELETE FROM WF_workflow WHERE ID=@id";
				try
				{
					ArrayList paras=new ArrayList();
					paras.Add(SqlCommon.CreateDataParameter("id",id));
					DbAccess.Execute(sql,paras);
					return true;
				}
				catch
				{
					return false;
				}
			}
			else
				return false;
			
		}
		public IList<Workflow> GetAll()
		{
			List<Workflow> list=new List<Workflow> ();
			string sql="SELECT * FROM wf_Workflow";
			DataSet ds= DbAccess.Query(sql);
			for(int i=0;i<ds.Tables[0].Rows.Count;i++)
			{
				DataRow dr=ds.Tables[0].Rows[i];
				list.Add(CreateWorkflow(dr));
			}
			return list;

		}

		/// <summary>
		/// Returns the raw table, so it can be passed to GetChild(DataTable, id) to walk the tree
		/// in memory instead of querying once per node.
		/// </summary>
		public DataTable GetAllView()
		{
			List<Workflow> list=new List<Workflow> ();
			string sql="SELECT * FROM wf_Workflow";
			DataSet ds= DbAccess.Query(sql);
			return ds.Tables[0];
		}
		public Workflow Get(string id)
		{
			List<Workflow> list=new List<Workflow> ();
			string sql="SELECT * FROM wf_Workflow WHERE id=@id";
			ArrayList paras=new ArrayList();
			paras.Add(SqlCommon.CreateDataParameter("id",id));
			DataSet ds= DbAccess.Query(sql,paras);
			// Returns the first matching row, or null if the ID is not found.
			if(ds.Tables[0].Rows.Count>0)
			{
				DataRow dr=ds.Tables[0].Rows[0];
				return CreateWorkflow(dr);
			}
			else
				return null;
		}

		/// <summary>
		/// If several workflows share a business entity, only the first row returned is used;
		/// CheckAdd and CheckUpdate try to keep it to one.
		/// </summary>
		public Workflow GetWorkflowFromBizEntity(string bizEntityID)
		{
			string sql="SELECT * FROM wf_Workflow WHERE bizentityid=@bizEntityID";
			ArrayList paras=new ArrayList();
			paras.Add(SqlCommon.CreateDataParameter("bizEntityID",bizEntityID));
			DataSet ds= DbAccess.Query(sql,paras);
			if(ds.Tables[0].Rows.Count>0)
			{
				DataRow dr=ds.Tables[0].Rows[0];
				return CreateWorkflow(dr);
			}
			else
				return null;
		}	


		/// <summary>
		/// 获得树形子节点
		/// </summary>
		/// <param name="id">当为"0"时，获得根节点</param>		
		/// <returns></returns>
		public IList<Workflow> GetChild(string id)
		{
			List<Workflow>  list=new List<Workflow> ();
			// Matches direct children only: for id "001", "001002" fits (prefix "001", length 6),
			// but "001002003" is a grandchild and fails the length check.
			string sql="SELECT * FROM wf_Workflow WHERE id like @id+'%' and len(id)=len(@id)+3 order by id ";
			ArrayList paras=new ArrayList();
			paras.Add(SqlCommon.CreateDataParameter("id",id));
			DataSet ds= DbAccess.Query(sql,paras);
			for(int i=0;i<ds.Tables[0].Rows.Count;i++)
			{
				DataRow dr=ds.Tables[0].Rows[i];
				Workflow workflow =CreateWorkflow(dr);
				list.Add(workflow);
			}
			return list;
		}

		/// <summary>
		/// Applies the same prefix-and-length rule as the query version, but to an already loaded
		/// table. RowFilter and Sort stay set on that table's DefaultView after the call; ToTable
		/// copies out just the filtered rows, sorted by id.
		/// </summary>
		public IList<Workflow> GetChild(DataTable  dt,string id)
		{
			DataView dv=dt.DefaultView;
			List<Workflow>  list=new List<Workflow> ();
			dv.RowFilter=" id like '"+id+"%' and len(id)=len('"+id+"')+3 ";
			dv.Sort="id";
			dt=dv.ToTable ();
			for(int i=0;i<dt.Rows.Count;i++)
			{
				DataRow dr=dt.Rows[i];
				Workflow workflow =CreateWorkflow(dr);
				list.Add(workflow);
			}
			return list;
		}
		private static Workflow CreateWorkflow(DataRow dr)
		{
			// A bit column's ToString gives "True" or "False"; any other text, including "" from a
			// DBNull, becomes false.
			bool isBottom=dr["IsBottom"].ToString()=="True"? true:false;
			// The explicit enum cast unboxes the cell directly, so entityclass must come back with
			// the enum's underlying integer type.
			Workflow workflow = new Workflow(dr["id"].ToString(),dr["WorkflowCode"].ToString(),dr["WorkflowName"].ToString(),isBottom,dr["BeginDate"].ToString(),dr["EndDate"].ToString(),dr["bizentityid"].ToString(),dr["dataentityid"].ToString(),(EntityClasses)dr["entityclass"],dr["description"].ToString(),dr["messagedesc"].ToString());
			workflow.Xoml=dr["Xoml"].ToString();
			return workflow;
		}
		public bool HasChild(string id)
		{
			// Matches any longer ID with this prefix, so it is true when any descendant exists,
			// not only a direct child.
			string sql="SELECT * FROM wf_Workflow WHERE id like @id+'%' and len(id)>len(@id)";
			ArrayList paras=new ArrayList();
			paras.Add(SqlCommon.CreateDataParameter("id",id));
			DataSet ds= DbAccess.Query(sql,paras);
			if(ds.Tables[0].Rows.Count>0)
				return true;
			else
				return false;

		}
		//获得父节点
		public Workflow GetParent(Workflow t)
		{
			throw new Exception("The method or operation is not implemented.");
		}
		/// <summary>
		/// 生成新的ID
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public string NewID(string id)
		{
			SqlCommon sqlCommon=new SqlCommon();
			return sqlCommon.NewID("WF_Workflow",id);
		}

		public string CheckAdd(Workflow workflow)
		{
			// Checks stop at the first failure, so the caller gets one message at a time: empty
			// code, empty name, duplicate code, duplicate name, and then a taken business entity.
			if(workflow.Code.Length==0)
			{
				return "审批流编码不可为空！";
			}
			if(workflow.Name.Length==0)
			{
				return "审批流名称不可为空！";
			}
			//判断是否唯一
			if(SqlCommon.RecordHasExist("WF_workflow","workflowcode",workflow.Code))
				return "审批流编码不能重复!";
			if(SqlCommon.RecordHasExist("WF_workflow","workflowname",workflow.Name))
				return "审批流名称不能重复!";
			// An empty BizEntityID skips the check, so many workflows may have no business entity.
			if(workflow.BizEntityID!=""&&SqlCommon.RecordHasExist("WF_workflow","bizentityid",workflow.BizEntityID))
				return "该业务实体下已定义审批流!";
			
			return "";
		}
		public string CheckUpdate(Workflow workflow)
		{
			if(workflow.Code.Length==0)
			{
				return "审批流编码不可为空！";
			}
			if(workflow.Name.Length==0)
			{
				return "审批流名称不可为空！";
			}
			// The uniqueness checks run only for values that changed; otherwise the workflow would
			// clash with its own stored row.
			WorkflowManager wfManager=new WorkflowManager();
			Workflow oldWorkflow=wfManager.Get(workflow.ID);
			if(oldWorkflow.Code!=workflow.Code)
			{
				if(SqlCommon.RecordHasExist("WF_Workflow","Workflowcode",workflow.Code))
					return "审批流编码不能重复!";
			}
			if(oldWorkflow.Name!=workflow.Name)
			{
				if(SqlCommon.RecordHasExist("WF_Workflow","Workflowname",workflow.Name))
					return "审批流名称不能重复!";
			}
			if(oldWorkflow.BizEntityID!=workflow.BizEntityID)
			{
				if(workflow.BizEntityID!=""&&SqlCommon.RecordHasExist("WF_Workflow","bizentityid",workflow.BizEntityID))
					return "该业务实体下已定义审批流!";
			}
			return "";
		}

		public string CheckDelete(string id)
		{
			WorkflowActionManager manager=new WorkflowActionManager();
			IList<WorkflowAction> actions=manager.GetAll(id);
			// Deletion is refused while any action exists, so actions have to be removed first.
			if(actions.Count>0)
				return "该审批流已经定义了节点，不能删除，请先删除各个节点！";
			return "";
		}

		public void PasteNode(string fromID,string toID)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// Checks for duplicates only within the current user's phrases; two users may store the
		/// same text.
		/// </summary>
		public string CheckAdd(string phrase)
		{
			string sql="SELECT * FROM Base_FlowPhrasebook  WHERE Phrase=@phrase and userid=@userID";
			ArrayList paras=new ArrayList();
			paras.Add(SqlCommon.CreateDataParameter("phrase",phrase));
			paras.Add(SqlCommon.CreateDataParameter("userID",Context.UserID));
			DataSet ds=DbAccess.Query(sql,paras);
			if(ds.Tables[0].Rows.Count>0)
				return "该常用语已经存在！";
			else
				return "";
		}

		public bool AddPhrase(string phrase)
		{
			string sql="insert into Base_FlowPhrasebook (userid,phrase) values (@userID,@phrase)";
			try
			{
				ArrayList paras=new ArrayList();
				paras.Add(SqlCommon.CreateDataParameter("userID",Context.UserID));
				paras.Add(SqlCommon.CreateDataParameter("phrase",phrase));
				DbAccess.Execute(sql,paras);
				return true;
			}
			catch
			{
				return false;
			}
		}

		public bool DeletePhrase(string phrase)
		{
			// Removes every row with this text for the current user, so duplicates are removed
			// together.
			string sql="delete from Base_FlowPhrasebook  where userid=@userID and phrase=@phrase";
			try
			{
				ArrayList paras=new ArrayList();
				paras.Add(SqlCommon.CreateDataParameter("userID",Context.UserID));
				paras.Add(SqlCommon.CreateDataParameter("phrase",phrase));
				DbAccess.Execute(sql,paras);
				return true;
			}
			catch
			{
				return false;
			}
		}
		public List<string> GetPhrse( )
		{
			List<string> list=new List<string> ();
			string sql="SELECT phrase FROM Base_FlowPhrasebook WHERE userid=@userID";
			ArrayList paras=new ArrayList();
			paras.Add(SqlCommon.CreateDataParameter("userID",Context.UserID));
			DataSet ds= DbAccess.Query(sql,paras);
			for(int i=0;i<ds.Tables[0].Rows.Count;i++)
			{
				// Column 0 is the only selected column, phrase.
				list.Add(ds.Tables[0].Rows[i][0].ToString());
			}
			return list;
		
		}
		
	}
}
