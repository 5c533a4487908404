/*
 * Stores workflow definitions in WF_Bizflow as a tree whose child IDs extend the parent ID, and
 * answers questions about a flow's actions. Rows pass through CreateBizflow to become Bizflow
 * objects, and ToText turns null values into empty strings before they become parameters. Writes
 * return an empty ID or false when the database call throws, and the Check methods return an empty
 * string when validation passes. The flow's stored Xoml is parsed into a sequential workflow to
 * find the first and last action. Each action is then matched by its activity name to an action
 * row.
 */
using System;
using System.Data;
using System.Collections;
using Pelleren.DataAccess;
using System.Workflow.Activities;
using Pelleren.DatabaseProvider;
using System.Collections.Generic;
using System.Text;
 
namespace Pelleren.SqlServer
{
    public class BizflowManager : IBizflowManager, ITreeManager<Bizflow>
    {
        
        /// <summary>
        /// Creates the ID under parentID and sends the insert together with an update of the parent
        /// in one Execute call. Returns the new ID, or an empty string if the call throws.
        /// </summary>
        public string Insert(Bizflow Bizflow,string parentID)
        {
            string id = NewID(parentID);
            string[] sql = new string[2];
            // IsBottom and EntityClass are written into the SQL as literal numbers, because they
            // come from a bool and an enum. Every other value is passed as a parameter.
            sql[0] = "INSERT INTO WF_Bizflow (ID,Bizflowcode,BizflowName,IsBottom,EntityClass,bizentityid,dataentityid,begindate,enddate,description,messagedesc)"
                                            + " VALUES (@id,@code,@name," + (Bizflow.IsBottom ? 1 : 0) + "," + (int)Bizflow.EntityClass + ",@bizEntityID,@dataEntityID,@beginDate,@endDate,@description,@messageDesc)";
            // Once a node has a child it is no longer a leaf, so the parent's IsBottom flag is
            // cleared. For a root insert the WHERE matches whatever ID parentID converts to, which
            // may be no row.
            sql[1] = "UPDATE WF_Bizflow SET Isbottom=0 WHERE id=@parentID";
            try
            {
                // The parameter names must match the @ names in both statements; parentID is used
                // only by the second statement.
                ArrayList commandParameters = new ArrayList();
                commandParameters.Add(SqlCommon.CreateDataParameter("id", ToText(id)));
                commandParameters.Add(SqlCommon.CreateDataParameter("code", ToText(Bizflow.Code)));
                commandParameters.Add(SqlCommon.CreateDataParameter("name", ToText(Bizflow.Name)));
                commandParameters.Add(SqlCommon.CreateDataParameter("bizEntityID", ToText(Bizflow.BizEntityID)));
                commandParameters.Add(SqlCommon.CreateDataParameter("dataEntityID", ToText(Bizflow.DataEntityID)));
                commandParameters.Add(SqlCommon.CreateDataParameter("beginDate", ToText(Bizflow.BeginDate)));
                commandParameters.Add(SqlCommon.CreateDataParameter("endDate", ToText(Bizflow.EndDate)));
                commandParameters.Add(SqlCommon.CreateDataParameter("description", ToText(Bizflow.Description)));
                commandParameters.Add(SqlCommon.CreateDataParameter("messageDesc", ToText(Bizflow.MessageDesc)));
                commandParameters.Add(SqlCommon.CreateDataParameter("parentID", ToText(parentID)));

                DbAccess.Execute(sql, commandParameters);
                return id;
            }
            catch 
            {
                return "";
            }
        }

        /// <summary>
        /// Overwrites every descriptive column of the row with the given ID, taking IsBottom from
        /// the object rather than from the tree. Xoml is not touched; SaveXoml writes it
        /// separately.
        /// </summary>
        public bool Update(Bizflow Bizflow)
        {
            string sql = "UPDATE WF_Bizflow SET Bizflowcode=@code,Bizflowname=@name,isbottom=" + (Bizflow.IsBottom ? 1 : 0)
                                           + ",entityclass=" + (int)Bizflow.EntityClass + ",bizentityid=@bizEntityID,dataentityid=@dataEntityID"
                                           +",begindate=@beginDate,enddate=@endDate,description=@description,messagedesc=@messageDesc" 
                                           +"  where id=@id";
            try
            {
                ArrayList commandParameters = new ArrayList();
                commandParameters.Add(SqlCommon.CreateDataParameter("code", ToText(Bizflow.Code)));
                commandParameters.Add(SqlCommon.CreateDataParameter("name", ToText(Bizflow.Name)));
                commandParameters.Add(SqlCommon.CreateDataParameter("bizEntityID", ToText(Bizflow.BizEntityID)));
                commandParameters.Add(SqlCommon.CreateDataParameter("dataEntityID", ToText(Bizflow.DataEntityID)));
                commandParameters.Add(SqlCommon.CreateDataParameter("beginDate", ToText(Bizflow.BeginDate)));
                commandParameters.Add(SqlCommon.CreateDataParameter("endDate", ToText(Bizflow.EndDate)));
                commandParameters.Add(SqlCommon.CreateDataParameter("description", ToText(Bizflow.Description)));
                commandParameters.Add(SqlCommon.CreateDataParameter("messageDesc", ToText(Bizflow.MessageDesc)));
                commandParameters.Add(SqlCommon.CreateDataParameter("id", ToText(Bizflow.ID)));

                DbAccess.Execute(sql, commandParameters);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Stores the workflow markup for one flow. Returns false only when Execute throws; an ID
        /// that matches no row still returns true.
        /// </summary>
        public bool SaveXoml(string xoml,string id)
        {
            string sql = "UPDATE WF_Bizflow SET xoml=@xoml" 
                                           + " where id=@id";
            try
            {
                ArrayList commandParameters = new ArrayList();
                commandParameters.Add(SqlCommon.CreateDataParameter("xoml", ToText(xoml)));
                commandParameters.Add(SqlCommon.CreateDataParameter("id", ToText(id)));

                DbAccess.Execute(sql, commandParameters);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the row first so that EntityClass can decide how much to delete. A model removes
        /// its actions and instances too, an instance removes only its own row, and any other class
        /// deletes nothing and returns false.
        /// </summary>
        public bool Delete(string id)
        {
            BizflowManager manager = new BizflowManager();
            Bizflow bizflow = manager.Get(id);
            if (bizflow.EntityClass == EntityClasses.BizflowModel)
            {
                // The role rows and instance details are found through subqueries on
                // WF_BizflowAction and WF_BizflowInstance. They must be deleted before those
                // parent rows, or the subqueries would match nothing and leave them behind.
                string[] sql ={ "DELETE FROM WF_Bizflow WHERE ID=@id",
                               " DELETE FROM WF_Bizflowactionrole where Bizflowactionid in (select id FROM WF_BizflowAction WHERE Bizflowid =@id)",
                               "DELETE FROM WF_BizflowAction WHERE Bizflowid =@id",
                               "DELETE FROM WF_BizflowInstancedetail WHERE BizflowInstanceid in (select id FROM WF_BizflowInstance WHERE Bizflowid =@id)",
                               "DELETE FROM WF_BizflowInstance WHERE Bizflowid =@id"
                              };
                try
                {
                    ArrayList commandParameters = new ArrayList();
                    // The id is passed as given here, not through ToText as in the other methods.
                    commandParameters.Add(SqlCommon.CreateDataParameter("id", id));

                    DbAccess.Execute(sql,commandParameters);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            else if (bizflow.EntityClass == EntityClasses.BizflowInstance)
            {
                string sql =  "DELETE FROM WF_Bizflow WHERE ID=@id";
                try
                {
                    ArrayList commandParameters = new ArrayList();
                    commandParameters.Add(SqlCommon.CreateDataParameter("id", id));
                    
                    DbAccess.Execute(sql, commandParameters);
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            return false;
           
        }
        /// <summary>
        /// Makes distID's definition match originalID's by copying the Xoml and then replacing
        /// distID's actions with clones of the original's actions. Results of the individual
        /// deletes and inserts are not checked, so the method returns true unless an exception
        /// escapes.
        /// </summary>
        public bool Copy(string originalID, string distID)
        { 
            Bizflow originalBizflow= Get(originalID);
            Bizflow distBizflow = Get(distID);
            this.SaveXoml(originalBizflow.Xoml,distID);
            BizflowActionManager manager = new BizflowActionManager();
            // The target's existing actions are deleted by flow ID and action name before the
            // clones are inserted. Without this, an action name found in both flows would exist
            // twice on the target.
            IList<BizflowAction> actions = manager.GetAll(distID);
            foreach(BizflowAction action in actions)
               manager.Delete( action.BizflowID,action.Name);
            IList<BizflowAction> originalactions = manager.GetAll(originalID);
            foreach(BizflowAction originalAction in originalactions)
            {
                BizflowAction newaction = new BizflowAction();
                newaction.ActionClassID = originalAction.ActionClassID;
                newaction.ActionTimeLimit=originalAction.ActionTimeLimit;
                newaction.AlertTimeLimit=originalAction.AlertTimeLimit;
                newaction.Description=originalAction.Description;
                newaction.Name=originalAction.Name;
                newaction.OperatorIDFroms=originalAction.OperatorIDFroms;
                newaction.RoleID=originalAction.RoleID;
                newaction.TimeLimitSendIM=originalAction.TimeLimitSendIM;
                newaction.TimeLimitSendMail=originalAction.TimeLimitSendMail;
                newaction.TimeLimitSendSMS=originalAction.TimeLimitSendSMS;
                newaction.TimeLimitSendWeixin=originalAction.TimeLimitSendWeixin;
                newaction.TransferCondition = originalAction.TransferCondition;
                newaction.BizflowOutput = originalAction.BizflowOutput;
                // Only the owning flow ID changes. Every other copied property keeps the
                // original's value, so rights, inputs and conditions carry over unchanged.
                newaction.BizflowID = distID;
                newaction.CanStart = originalAction.CanStart;
                newaction.BizflowActionRights = originalAction.BizflowActionRights;
                newaction.BizflowActoinInputs = originalAction.BizflowActoinInputs;
                newaction.CompleteCondition = originalAction.CompleteCondition;
                newaction.AutoComplete = originalAction.AutoComplete;
                newaction.BizFilter = originalAction.BizFilter;
                newaction.RoleFromBizEntity = originalAction.RoleFromBizEntity;
                newaction.RoleFromColumn = originalAction.RoleFromColumn;
                newaction.RoleFromCondition = originalAction.RoleFromCondition;
                manager.Insert(newaction);                
            }
            return true;
        }

        /// <summary>
        /// Loads every flow row with all columns, Xoml included, with no ordering.
        /// </summary>
        public IList<Bizflow> GetAll()
        {
            List<Bizflow> bizflows = new List<Bizflow>();
            string sql = "SELECT *" + " FROM wf_Bizflow";
            DataSet ds = DbAccess.Query(sql);
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow dr = ds.Tables[0].Rows[i];
                bizflows.Add(
                    CreateBizflow(dr));
            }
            return bizflows;
        }

        /// <summary>
        /// Returns the same rows as GetAll as a raw DataTable. This table can be passed to
        /// GetChild(DataTable, string) to build a tree without one query per node.
        /// </summary>
        public DataTable GetAllView()
        {
            string sql = "SELECT *" + " FROM wf_Bizflow";
            return DbAccess.Query(sql).Tables[0];
        }


        /// <summary>
        /// Returns null when no row has this ID; callers that dereference the result must check for
        /// that.
        /// </summary>
        public Bizflow Get(string id)
        {
            List<Bizflow> bizflows = new List<Bizflow>();
            string sql = "SELECT * FROM wf_Bizflow"
                                    + " WHERE id=@id";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("id", ToText(id)));

            DataSet ds = DbAccess.Query(sql, parameters);
            if (ds.Tables[0].Rows.Count > 0)
            {
                DataRow dr = ds.Tables[0].Rows[0];
                return CreateBizflow(dr);   
            }
            return null;
            
        }

        /// <summary>
        /// The WHERE on b.bizentityid drops the unmatched rows of the left join, so only flows with
        /// an action on that entity come back. A flow appears once per matching action, and without
        /// an ORDER BY the row returned is whichever comes first.
        /// </summary>
        public Bizflow GetBizflowFromBizEntity(string bizEntityID)
        {
            string sql = "SELECT a.* FROM wf_Bizflow a left join wf_bizflowaction b on a.id=b.bizflowid "
                                  + " WHERE b.bizentityid=@bizEntityID";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));

            DataSet ds = DbAccess.Query(sql, parameters);
            if (ds.Tables[0].Rows.Count > 0)
            {
                DataRow dr = ds.Tables[0].Rows[0];
                return CreateBizflow(dr);

            }
            return null;
        }

        /// <summary>
        /// Returns every flow that has at least one action bound to the given business entity, each
        /// once. The returned objects carry no Xoml, so the first/last action methods cannot be
        /// used on them directly.
        /// </summary>
        public List<Bizflow> GetBizflowsFromBizEntity(string bizEntityID)
        {
            // The column list leaves out Xoml, so DISTINCT can collapse duplicate flows;
            // CreateBizflow then leaves Xoml unset.
            string sql = "SELECT distinct a.ID,\tBizflowCode,\tIsBottom,\tBizFlowName,\ta.[Description],\tBeginDate,\tEndDate,\ta.BizEntityID,\ta.DataEntityID,\tEntityClass,\tMessageDesc FROM wf_Bizflow a left join wf_bizflowaction b on a.id=b.bizflowid "
                                  + " WHERE b.bizentityid=@bizEntityID";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));

            DataSet ds = DbAccess.Query(sql, parameters);
            List<Bizflow> bizflows = new List<Bizflow>();
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow dr = ds.Tables[0].Rows[i];
                bizflows.Add(
                    CreateBizflow(dr));
            }
            return bizflows;
        }



        /// <summary>
        /// Returns only the direct children, sorted by ID. The rule is that a child's ID starts
        /// with the parent ID and is exactly 3 characters longer; for parent "001" it matches
        /// "001002" but not "001002003".
        /// </summary>
        public IList<Bizflow> GetChild(string id)
        {
            List<Bizflow> bizflows = new List<Bizflow>();
            string sql = "SELECT * FROM wf_Bizflow"
                                    + " WHERE id like @id+'%' and len(id)=len(@id)+3 order by id ";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("id", id));

            DataSet ds = DbAccess.Query(sql, parameters);
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow dr = ds.Tables[0].Rows[i];
                Bizflow bizflow = CreateBizflow(dr);
                bizflows.Add(bizflow);
            }
            return bizflows;
        }

        /// <summary>
        /// Applies the same direct-child rule as the query-based overload, but to an already loaded
        /// table in memory.
        /// </summary>
        public IList<Bizflow> GetChild(DataTable dt,string id)
        {
            DataView original = dt.DefaultView; //以一个DataTable数据创建DataView
            List<Bizflow> bizflows = new List<Bizflow>();
            // The filter and sort are set on the table's DefaultView, so they remain set on the
            // caller's table after this method returns.
            original.RowFilter = " id like '" + id + "%' and len(id)=len('" + id + "')+3 ";
            original.Sort = "id";
            // ToTable copies only the rows that pass the filter, in the sorted order, so the loop
            // below sees just the children.
            dt = original.ToTable();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                DataRow dr = dt.Rows[i];
                Bizflow bizflow = CreateBizflow(dr);
                bizflows.Add(bizflow);
            }
            return bizflows;
        }
        /// <summary>
        /// Maps one WF_Bizflow row to a Bizflow. Every column except Xoml must exist in the row's
        /// table.
        /// </summary>
        private static Bizflow CreateBizflow(DataRow dr)
        {
            // A bit column converts to the string "True" or "False", so any other value, including
            // NULL, becomes false.
            bool isBottom = dr["IsBottom"].ToString() == "True" ? true : false;
            // The entityclass cast unboxes the value. The column must therefore come back as the
            // enum's underlying integer type and must not be NULL.
            Bizflow bizflow = new Bizflow(dr["id"].ToString(),
                                   dr["BizflowCode"].ToString(),
                                   dr["BizflowName"].ToString(),
                                   isBottom,
                                    dr["BeginDate"].ToString(),
                                   dr["EndDate"].ToString(),
                                   dr["bizentityid"].ToString(),
                                   dr["dataentityid"].ToString(),
                                   (EntityClasses)dr["entityclass"],
                                   dr["description"].ToString(),
                                   dr["messagedesc"].ToString());
            // Queries that select a column list without Xoml still map; Xoml just stays unset.
            if (dr.Table.Columns.Contains("Xoml"))
                bizflow.Xoml = dr["Xoml"].ToString();
            return bizflow;
        }

        /// <summary>
        /// Null becomes an empty string, so parameters never carry null; any other object is passed
        /// as its ToString text.
        /// </summary>
        private static string ToText(object value)
        {
            return value == null ? "" : value.ToString();
        }

        /// <summary>
        /// Unlike GetChild, this matches descendants at any depth. For "001", a row "001002003"
        /// alone is enough to return true.
        /// </summary>
        public bool HasChild(string id)
        {
            string sql = "SELECT * FROM wf_Bizflow"
                        + " WHERE id like @id+'%' and len(id)>len(@id)";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("id", id));

            DataSet ds = DbAccess.Query(sql, parameters);
            if (ds.Tables[0].Rows.Count > 0)
                return true;
            return false;
        }
        public Bizflow GetParent(Bizflow t)
        {
            throw new Exception("The method or operation is not implemented.");
        }
        /// <summary>
        /// Delegates ID generation for a node under the given parent to SqlCommon.NewID on the
        /// WF_Bizflow table.
        /// </summary>
        public string NewID(string id)
        {
            SqlCommon sqlCommon = new SqlCommon();
            return sqlCommon.NewID("WF_Bizflow", id);
        }

        /// <summary>
        /// Validates in a fixed order and returns the message of the first rule that fails, or an
        /// empty string when all pass. The rules are: code present, name present, code unique, name
        /// unique, and no other flow already on the same non-empty business entity.
        /// </summary>
        public string CheckAdd(Bizflow Bizflow)
        {
            if (Bizflow.Code.Length==0)
            {
                return "业务流编码不可为空！";
            }
            if (Bizflow.Name.Length==0)
            {
                return "业务流名称不可为空！";
            }
            if (SqlCommon.RecordHasExist("WF_Bizflow", "Bizflowcode", Bizflow.Code))
                return "业务流编码不能重复!";
            if (SqlCommon.RecordHasExist("WF_Bizflow", "Bizflowname", Bizflow.Name))
                return "业务流名称不能重复!";
            // An empty BizEntityID skips this check, so any number of flows may have no business
            // entity.
            if (Bizflow.BizEntityID != "" && SqlCommon.RecordHasExist("WF_Bizflow", "bizentityid", Bizflow.BizEntityID))
                return "该业务实体下已定义业务流!";
            return "";
        }

        /// <summary>
        /// Applies the same rules as CheckAdd, but checks code, name and business entity for
        /// uniqueness only when they differ from the stored row. Otherwise the row being edited
        /// would collide with itself.
        /// </summary>
        public string CheckUpdate(Bizflow Bizflow)
        {
            if (Bizflow.Code.Length == 0)
            {
                return "业务流编码不可为空！";
            }
            if (Bizflow.Name.Length == 0)
            {
                return "业务流名称不可为空！";
            }

            BizflowManager manager = new BizflowManager();
            // The stored row is loaded by ID to compare old and new values; an ID with no row
            // makes Get return null.
            Bizflow old = manager.Get(Bizflow.ID);
            
            if (old.Code != Bizflow.Code)
            {
                if (SqlCommon.RecordHasExist("WF_Bizflow", "Bizflowcode", Bizflow.Code))
                    return "业务流编码不能重复!";
            }
            if (old.Name != Bizflow.Name)
            {
                if (SqlCommon.RecordHasExist("WF_Bizflow", "Bizflowname", Bizflow.Name))
                    return "业务流名称不能重复!";
            }
            if (old.BizEntityID != Bizflow.BizEntityID)
            {
                if (Bizflow.BizEntityID != "" && SqlCommon.RecordHasExist("WF_Bizflow", "bizentityid", Bizflow.BizEntityID))
                    return "该业务实体下已定义业务流!";
            }
            return "";
        }

        /// <summary>
        /// Blocks deletion while the flow still has actions, by returning a message; an empty
        /// string means deletion may proceed.
        /// </summary>
        public string CheckDelete(string id)
        {
            BizflowActionManager manager = new BizflowActionManager();
            IList<BizflowAction> actions = manager.GetAll(id);
            if (actions.Count>0)
                return "该业务流已经定义了节点，不能删除，请先删除各个节点！";
            return "";
        }

        /// <summary>
        /// Replaces a flow's variable set with the given list in one Execute batch. An empty list
        /// leaves only the delete, which clears all of the flow's variables.
        /// </summary>
        public bool SaveBizflowVar(string bizflowID, List<BizflowVar> vars)
        {
            ArrayList sqlList = new ArrayList();
            ArrayList commandParameters = new ArrayList();
            // The delete is keyed on the bizflowID argument, while the inserted rows take their
            // flow ID from each item's BizflowID. The two must agree for the new rows to belong to
            // the cleared flow.
            sqlList.Add("delete from WF_BizflowVar where bizflowID=@bizflowID");
            commandParameters.Add(SqlCommon.CreateDataParameter("bizflowID", ToText(bizflowID)));

            for (int i = 0; i < vars.Count; i++)
            {
                // Each parameter name gets the item index as a suffix so that names stay unique
                // within the single shared parameter list. For example, item 0 uses @varBizflowID0
                // and item 1 uses @varBizflowID1.
                sqlList.Add("insert into WF_BizflowVar (bizflowid,bizentityid,dataentityid,datacolumnid,singlevalue) "
                                    + " values (@varBizflowID" + i + ",@varBizEntityID" + i + ",@varDataEntityID" + i + ",@varDataColumnID" + i
                                    + ",@varSingleValue" + i + ")");
                commandParameters.Add(SqlCommon.CreateDataParameter("varBizflowID" + i, ToText(vars[i].BizflowID)));
                commandParameters.Add(SqlCommon.CreateDataParameter("varBizEntityID" + i, ToText(vars[i].BizEntityID)));
                commandParameters.Add(SqlCommon.CreateDataParameter("varDataEntityID" + i, ToText(vars[i].DataEntityID)));
                commandParameters.Add(SqlCommon.CreateDataParameter("varDataColumnID" + i, ToText(vars[i].DataColumnID)));
                // SingleValue goes through its own ToString rather than ToText, so a null
                // SingleValue would throw here.
                commandParameters.Add(SqlCommon.CreateDataParameter("varSingleValue" + i, vars[i].SingleValue.ToString()));
            }
            try
            {
                DbAccess.Execute(SqlCommon.GetArray(sqlList), commandParameters);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the business entities that at least one action of the flow is bound to. The IN
        /// subquery lists each entity once, however many actions share it.
        /// </summary>
        public IList<BizEntity> GetAllBizEntity(string bizflowID)
        {
            List<BizEntity> bizEntities = new List<BizEntity>();
            string sql = "select * from base_bizentity where id in (select bizentityid from wf_bizflowaction where bizflowid=@bizflowID)";
            ArrayList parameters = new ArrayList();
            parameters.Add(SqlCommon.CreateDataParameter("bizflowID", ToText(bizflowID)));

            DataSet ds = DbAccess.Query(sql, parameters);
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow dr = ds.Tables[0].Rows[i];
                BizEntity bizEntity = BizEntityManager.CreateBizEntity(dr);
                bizEntities.Add(bizEntity);
            }
            return bizEntities;
        }

        /// <summary>
        /// Parses the flow's Xoml into a sequential workflow and takes its first top-level
        /// activity. That activity's name is then looked up as an action of this flow. Returns null
        /// when the workflow has no activities, so Xoml must be loaded on the passed object.
        /// </summary>
        public BizflowAction GetFirstAction(Bizflow bizflow)
        {
            BizflowInstanceManager bizflowInstanceManager = new BizflowInstanceManager();
            SequentialWorkflowActivity mainActivity = bizflowInstanceManager.CreateBizflow(bizflow.Xoml);
            BizflowActionManager actionManager = new BizflowActionManager();
            if (mainActivity.Activities.Count > 0)
                return actionManager.Get(bizflow.ID, mainActivity.Activities[0].Name);
            return null;
        }
        /// <summary>
        /// Returns the AutoComplete flag of the flow's first action for the given business entity.
        /// When the workflow has no activities, or no action row matches flow, activity name and
        /// entity, it returns true.
        /// </summary>
        public bool FirstActionAutoComplete(Bizflow bizflow,string bizEntityID)
        {
            BizflowInstanceManager bizflowInstanceManager = new BizflowInstanceManager();
            SequentialWorkflowActivity mainActivity = bizflowInstanceManager.CreateBizflow(bizflow.Xoml);
            BizflowActionManager actionManager = new BizflowActionManager();
            if (mainActivity.Activities.Count > 0)
            {
                // Actions are matched on the activity name from the parsed Xoml, so the actionname
                // column must equal the activity names in the markup.
                string sql = "select AutoComplete from wf_Bizflowaction where Bizflowid=@bizflowID and actionname=@actionName and bizentityid=@bizEntityID";
                ArrayList parameters = new ArrayList();
                parameters.Add(SqlCommon.CreateDataParameter("bizflowID", ToText(bizflow.ID)));
                parameters.Add(SqlCommon.CreateDataParameter("actionName", ToText(mainActivity.Activities[0].Name)));
                parameters.Add(SqlCommon.CreateDataParameter("bizEntityID", ToText(bizEntityID)));
                DataTable actionData = DbAccess.Query(sql, parameters).Tables[0];
                if (actionData.Rows.Count > 0)
                    return SqlCommon.GetBool(actionData.Rows[0][0]);
                else
                    return true;
            }
            else
                return true;
        }

        /// <summary>
        /// Finds the row ID of the action named after the first top-level activity. Returns an
        /// empty string when there are no activities or no such action row.
        /// </summary>
        public string GetFirstActionID(Bizflow bizflow)
        {
            BizflowInstanceManager bizflowInstanceManager = new BizflowInstanceManager();
            SequentialWorkflowActivity mainActivity = bizflowInstanceManager.CreateBizflow(bizflow.Xoml);
            BizflowActionManager actionManager = new BizflowActionManager();
            if (mainActivity.Activities.Count > 0)
            {
                string sql = "select ID from wf_Bizflowaction where Bizflowid=@bizflowID and actionname=@actionName  ";
                ArrayList parameters = new ArrayList();
                parameters.Add(SqlCommon.CreateDataParameter("bizflowID", ToText(bizflow.ID)));
                parameters.Add(SqlCommon.CreateDataParameter("actionName", ToText(mainActivity.Activities[0].Name)));
                DataTable actionData = DbAccess.Query(sql, parameters).Tables[0];
                if (actionData.Rows.Count > 0)
                    return SqlCommon.GetString(actionData.Rows[0][0]);
                else
                    return "";
            }
            else
                return "";
        }

        /// <summary>
        /// Does the same as GetFirstAction but uses the last top-level activity. When the workflow
        /// has one activity, first and last are the same action.
        /// </summary>
        public BizflowAction GetLastAction(Bizflow bizflow)
        {
            BizflowInstanceManager bizflowInstanceManager = new BizflowInstanceManager();
            SequentialWorkflowActivity mainActivity = bizflowInstanceManager.CreateBizflow(bizflow.Xoml);
            BizflowActionManager actionManager = new BizflowActionManager();
            if (mainActivity.Activities.Count>0)
                return actionManager.Get(bizflow.ID, mainActivity.Activities[mainActivity.Activities.Count-1].Name);
            return null;
        }

        public void PasteNode(string fromID, string toID)
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }
}
