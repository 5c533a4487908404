/*
 * Persists workflow action definitions to SQL Server tables and reads them back. A write builds
 * one shared parameter list and an ordered list of SQL statements, with the wf_Bizflowaction row
 * first and then child-table rows for roles, outputs, inputs, column rights, operator columns and
 * return targets, most of them preceded by a delete for the same action, and passes both to
 * DbAccess.Execute in one call. Reads select wf_Bizflowaction rows and map each through
 * CreateBizflowAction, which runs a further query per child table, or through
 * CreateBizflowActionSimple, which loads roles only. The Check methods return an empty string when
 * an operation may go ahead and a message otherwise; the write methods do not call them.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;
using System.Data;

namespace Pelleren.SqlServer
{
    /// <summary>
    /// Implements IBizflowActionManager over DbAccess and SqlCommon. Apart from the context, an
    /// instance keeps no state between calls, so each public method builds its own SQL text and
    /// parameter list.
    /// </summary>
    public class BizflowActionManager : IBizflowActionManager
    {
        /// <summary>
        /// Default-constructed until SetContext replaces it; CreateBizflowAction reads it when
        /// mapping a row.
        /// </summary>
        CurrentContext Context = new CurrentContext();
        /// <summary>
        /// Used only by Insert, to generate the new action ID. SetContext forwards the context to
        /// it so that ID generation sees the same context as this class.
        /// </summary>
        SqlCommon sqlCommon = new SqlCommon();
       

        /// <summary>
        /// Call this before Insert. It replaces the context field and hands the same object to
        /// sqlCommon, which keeps the two in step.
        /// </summary>
        public void SetContext(CurrentContext Context)
        {
            this.Context = Context;
            sqlCommon.SetContext(Context);
        }



        /// <summary>
        /// 插入一个流程动作
        /// </summary>
        /// <param name="bizflowAction">流程动作</param>
        public bool Insert(BizflowAction bizflowAction)
        {
            // The stored ID is always a newly generated one from the "Max" rule on
            // wf_Bizflowaction.ID, never the caller's ID, and every child row below is keyed on
            // the new @ID.
            string id = sqlCommon.NewIDByRule("wf_Bizflowaction", "ID", IncreaseRules.Max, null);
            // Every statement in the batch shares this one list, so each parameter name must be
            // unique across the whole insert. The fixed names here cover the main row, and the
            // loops below add indexed names.
            ArrayList arrPara = new ArrayList();
            AddPara(arrPara, "ID", id);
            AddPara(arrPara, "ActionName", bizflowAction.Name);
            AddPara(arrPara, "BizflowID", bizflowAction.BizflowID);
            AddPara(arrPara, "Description", bizflowAction.Description);
            AddPara(arrPara, "TransferCondition", bizflowAction.TransferCondition);
            AddPara(arrPara, "BizEntityID", bizflowAction.BizEntityID);
            AddPara(arrPara, "DataEntityID", bizflowAction.DataEntityID);
            AddPara(arrPara, "BizFilter", bizflowAction.BizFilter);
            AddPara(arrPara, "CompleteCondition", bizflowAction.CompleteCondition);
            AddPara(arrPara, "RoleFromBizEntity", bizflowAction.RoleFromBizEntity);
            AddPara(arrPara, "RoleFromColumn", bizflowAction.RoleFromColumn);
            AddPara(arrPara, "RoleFromCondition", bizflowAction.RoleFromCondition);
            ArrayList arrSqlCommands = new ArrayList();
            // Only string fields go through parameters. The enums are written as their int values,
            // each bool as the literal 1 or 0, and the two time limits as concatenated decimal
            // text. For example, AllowAbort true and CanStart false put 1 and 0 in those columns.
            arrSqlCommands.Add("insert into wf_Bizflowaction (id,actionname,actionclassid,Bizflowid,description,transferCondition,actiontimelimit,alerttimelimit,TimeLimitSendMail,TimeLimitSendSMS,TimeLimitSendIM,TimeLimitSendWeixin,bizentityid,dataentityid,processtype,bizfilter,autocomplete,completecondition,parabranch,allowabort,allowreturn,canstart,rolefrombizentity,rolefromcolumn,rolefromcondition,roleFormIsUser)  values (@ID,@ActionName," + (int)bizflowAction.ActionClassID + ",@BizflowID,@Description,@TransferCondition," + bizflowAction.ActionTimeLimit + "," + bizflowAction.AlertTimeLimit + "," + (bizflowAction.TimeLimitSendMail ? 1 : 0) + "," + (bizflowAction.TimeLimitSendSMS ? 1 : 0) + "," + (bizflowAction.TimeLimitSendIM ? 1 : 0) +"," + (bizflowAction.TimeLimitSendWeixin  ? 1 : 0)   +",@BizEntityID,@DataEntityID," + (int)(bizflowAction.ProcessType) + ",@BizFilter," + (bizflowAction.AutoComplete ? 1 : 0) + ",@CompleteCondition," + (bizflowAction.ParaBranch ? 1 : 0) + "," + (bizflowAction.AllowAbort ? 1 : 0) + "," + (bizflowAction.AllowReturn ? 1 : 0) + "," + (bizflowAction.CanStart ? 1 : 0) + ",@RoleFromBizEntity,@RoleFromColumn,@RoleFromCondition," + (bizflowAction.RoleFormIsUser ? 1 : 0) + ")");


            // Deletes output rows keyed on the new @ID within this flow before outputs are
            // inserted under it, not those of a step whose ID the incoming object carries.
            arrSqlCommands.Add("delete from wf_Bizflowoutput where Bizflowid=@BizflowID and Bizflowactionid=@ID");//策略一样，先删后插
            // One insert per role, each with a numbered parameter: roles "R1" and "R2" become
            // @RoleID0 and @RoleID1 against the same @ID. RoleID must be non-null; an empty list
            // inserts no role rows.
            for (int i = 0; i < bizflowAction.RoleID.Count; i++)
            {
                AddPara(arrPara, "RoleID" + i, bizflowAction.RoleID[i]);
                arrSqlCommands.Add("insert into wf_Bizflowactionrole (Bizflowactionid,roleid) values (@ID,@RoleID" + i + " )");
            }
            //插入动作和策略
            for (int i = 0; i < bizflowAction.BizflowOutput.Count; i++)
            {
                // Prefixes differ per collection, so @OutputColumn0 and @InputColumn0 can coexist
                // in the shared list. Value is turned to text with ToString, so a null Value
                // throws here, before the try, and the exception reaches the caller instead of a
                // false result.
                AddPara(arrPara, "OutputColumn" + i, bizflowAction.BizflowOutput[i].DataColumnID);
                AddPara(arrPara, "OutputValue" + i, bizflowAction.BizflowOutput[i].Value.ToString());
                AddPara(arrPara, "OutputContext" + i, bizflowAction.BizflowOutput[i].ContextValue);
                AddPara(arrPara, "OutputEntity" + i, bizflowAction.BizflowOutput[i].BizEntityID);
                arrSqlCommands.Add("insert into wf_Bizflowoutput (Bizflowid,Bizflowactionid,datacolumnid,outputvalue,contextvalue,bizentityid) values (@BizflowID,@ID,@OutputColumn" + i + ",@OutputValue" + i + ",@OutputContext" + i + ",@OutputEntity" + i + ")");
            }
            //业务实体的输入变量
            arrSqlCommands.Add("delete from wf_BizflowActionInput where Bizflowactionid=@ID");//先删后插
            // Each input row maps a target column either from another entity's column or from a
            // constant. All four fields are stored, and nulls become empty strings through
            // AddPara.
            for (int i = 0; i < bizflowAction.BizflowActoinInputs.Count; i++)
            {
                AddPara(arrPara, "InputColumn" + i, bizflowAction.BizflowActoinInputs[i].DataColumnID);
                AddPara(arrPara, "InputFromEntity" + i, bizflowAction.BizflowActoinInputs[i].FromBizEntityID);
                AddPara(arrPara, "InputFromColumn" + i, bizflowAction.BizflowActoinInputs[i].FromDataColumnID);
                AddPara(arrPara, "InputConstant" + i, bizflowAction.BizflowActoinInputs[i].FromConstant);
                arrSqlCommands.Add("insert into wf_BizflowActionInput (Bizflowactionid,datacolumnid,frombizentityid,fromdatacolumnid,fromconstant) values (@ID,@InputColumn" + i + ",@InputFromEntity" + i + ",@InputFromColumn" + i + ",@InputConstant" + i + ")");
            }
            arrSqlCommands.Add("delete from wf_BizflowActionRight where Bizflowactionid=@ID");//先删后插
            for (int i = 0; i < bizflowAction.BizflowActionRights.Count; i++)
            {
                // The read, write and inherit flags are concatenated as 1 or 0 per row, like the
                // main-row flags, while the entity and column IDs go in as parameters.
                AddPara(arrPara, "RightEntity" + i, bizflowAction.BizflowActionRights[i].DataEntityID);
                AddPara(arrPara, "RightColumn" + i, bizflowAction.BizflowActionRights[i].DataColumnID);
                arrSqlCommands.Add("insert into wf_BizflowActionRight (Bizflowactionid,dataentityid,datacolumnid,allowread,allowwrite,inheritanceFromBE) values (@ID,@RightEntity" + i + ",@RightColumn" + i + "," + (bizflowAction.BizflowActionRights[i].AllowRead ? 1 : 0) + "," + (bizflowAction.BizflowActionRights[i].AllowWrite ? 1 : 0) + "," + (bizflowAction.BizflowActionRights[i].InheritanceFromBE ? 1 : 0)+")");
            }
            //动作操作员列
            if (bizflowAction.OperatorIDFroms != null)
            {
                // OperatorIDFroms may be null, since CreateBizflowAction assigns it only when
                // operator rows exist. A null or empty list adds no rows.
                for (int i = 0; i < bizflowAction.OperatorIDFroms.Count; i++)
                {
                    AddPara(arrPara, "OperatorEntity" + i, bizflowAction.OperatorIDFroms[i].BizEntityID);
                    AddPara(arrPara, "OperatorColumn" + i, bizflowAction.OperatorIDFroms[i].DataColumnID);
                    arrSqlCommands.Add("insert into wf_BizflowActionOperator(BizflowActionID,BizEntityID,DataColumnID) values (@ID,@OperatorEntity" + i + ",@OperatorColumn" + i + ")");
                }
            }
            //动作允许返回列
            if (bizflowAction.AllowReturns != null && bizflowAction.AllowReturns .Count > 0 )
            {
                // Each allowed return target is stored as an action name string, not as an action
                // ID.
                for (int i = 0; i < bizflowAction.AllowReturns.Count; i++)
                {
                    AddPara(arrPara, "AllowReturn" + i, bizflowAction.AllowReturns[i]);
                    arrSqlCommands.Add("insert into wf_BizflowActionAllowReturn(BizflowActionID,ActionName) values (@ID,@AllowReturn" + i + ")");
                }
            }
           
            // Only the Execute call is guarded: any exception from it is swallowed and reported as
            // false, with no detail. The generated id is never copied back to bizflowAction.ID, so
            // a caller that needs it must read the action again, for example with Get(BizflowID,
            // Name).
            try
            {
                DbAccess.Execute(SqlCommon.GetArray(arrSqlCommands), arrPara);

                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// 修改一个流程动作（参与者暂不要），并修改其下的动作参数
        /// </summary>
        /// <param name="bizflowAction">流程动作</param>
        public bool Update(BizflowAction bizflowAction)
        {
            // Unlike Insert, the row is identified by the caller's own ID. BizflowID is not in the
            // SET list, so here it only scopes the output rows deleted and inserted below.
            ArrayList arrPara = new ArrayList();
            AddPara(arrPara, "ID", bizflowAction.ID);
            AddPara(arrPara, "ActionName", bizflowAction.Name);
            AddPara(arrPara, "BizflowID", bizflowAction.BizflowID);
            AddPara(arrPara, "Description", bizflowAction.Description);
            AddPara(arrPara, "TransferCondition", bizflowAction.TransferCondition);
            AddPara(arrPara, "BizEntityID", bizflowAction.BizEntityID);
            AddPara(arrPara, "DataEntityID", bizflowAction.DataEntityID);
            AddPara(arrPara, "BizFilter", bizflowAction.BizFilter);
            AddPara(arrPara, "CompleteCondition", bizflowAction.CompleteCondition);
            AddPara(arrPara, "RoleFromBizEntity", bizflowAction.RoleFromBizEntity);
            AddPara(arrPara, "RoleFromColumn", bizflowAction.RoleFromColumn);
            AddPara(arrPara, "RoleFromCondition", bizflowAction.RoleFromCondition);

            ArrayList arrSqlCommands = new ArrayList();
            // Rewrites every column of the main row except id and Bizflowid from the object, so a
            // field left at its default overwrites the stored value.
            arrSqlCommands.Add("update wf_Bizflowaction  set actionname=@ActionName,actionclassid=" + (int)bizflowAction.ActionClassID +
                ",description=@Description" +
                ",transferCondition=@TransferCondition" +
                " ,actiontimelimit=" + bizflowAction.ActionTimeLimit +
                ",alerttimelimit=" + bizflowAction.AlertTimeLimit +
                ",  TimeLimitSendMail=" + (bizflowAction.TimeLimitSendMail ? 1 : 0)  +
                ", TimeLimitSendSMS=" + ( bizflowAction.TimeLimitSendSMS ? 1 : 0)  +
                ", TimeLimitSendIM="+ ( bizflowAction.TimeLimitSendIM? 1 : 0) +
                ", TimeLimitSendWeixin=" + (bizflowAction.TimeLimitSendWeixin ? 1 : 0) +
                 ", bizentityid=@BizEntityID" + 
                ", dataentityid=@DataEntityID" + 
                ", ProcessType=" + (int)(bizflowAction.ProcessType) +
                ",  bizfilter=@BizFilter" + 
                ",  AutoComplete=" + ( bizflowAction.AutoComplete ? 1 : 0) +
                ",  CompleteCondition=@CompleteCondition" + 
                ",  parabranch=" + ( bizflowAction.ParaBranch ? 1 : 0)  +
                ", allowabort=" + ( bizflowAction.AllowAbort ? 1 : 0)  +
                ", allowreturn=" + ( bizflowAction.AllowReturn ? 1 : 0)  +
                ", CanStart=" + (bizflowAction.CanStart ? 1 : 0) +
                ", rolefrombizentity=@RoleFromBizEntity" +
                ",  rolefromcolumn=@RoleFromColumn" +
                ",  rolefromcondition=@RoleFromCondition" +
                " , RoleFormIsUser=" + ( bizflowAction.RoleFormIsUser? 1 : 0)  +
                "  where id=@ID");
            //先删后插
            //参与者
            arrSqlCommands.Add("delete from wf_Bizflowactionrole where Bizflowactionid=@ID");//先删后插
            // The six child tables are each cleared for this action before the loops reinsert from
            // the object, so the object must carry complete collections; an empty list clears that
            // table's rows for the action. Output rows are deleted only within @BizflowID.
            arrSqlCommands.Add("delete from wf_Bizflowoutput where Bizflowactionid=@ID and Bizflowid=@BizflowID");
            // RoleID, BizflowOutput, BizflowActoinInputs, BizflowActionRights and AllowReturns are
            // dereferenced without a null check, so each must be non-null. Only OperatorIDFroms
            // may be null.
            for (int i = 0; i < bizflowAction.RoleID.Count; i++)
            {
                AddPara(arrPara, "RoleID" + i, bizflowAction.RoleID[i]);
                arrSqlCommands.Add("insert into wf_Bizflowactionrole (Bizflowactionid,roleid) values (@ID,@RoleID" + i + " )");
            }
            //策略输出变量
            for (int i = 0; i < bizflowAction.BizflowOutput.Count; i++)
            {
                // Uses the same numbered naming and the same ToString of Value as Insert. Output
                // rows are written under both @BizflowID and @ID.
                AddPara(arrPara, "OutputColumn" + i, bizflowAction.BizflowOutput[i].DataColumnID);
                AddPara(arrPara, "OutputValue" + i, bizflowAction.BizflowOutput[i].Value.ToString());
                AddPara(arrPara, "OutputContext" + i, bizflowAction.BizflowOutput[i].ContextValue);
                AddPara(arrPara, "OutputEntity" + i, bizflowAction.BizflowOutput[i].BizEntityID);
                arrSqlCommands.Add("insert into wf_Bizflowoutput (Bizflowid,Bizflowactionid,datacolumnid,outputvalue,contextvalue,bizentityid) values (@BizflowID,@ID,@OutputColumn" + i + ",@OutputValue" + i + ",@OutputContext" + i + ",@OutputEntity" + i + ")");
            }
            //业务实体的输入变量
            arrSqlCommands.Add("delete from wf_BizflowActionInput where Bizflowactionid=@ID");//先删后插
            for (int i = 0; i < bizflowAction.BizflowActoinInputs.Count; i++)
            {
                AddPara(arrPara, "InputColumn" + i, bizflowAction.BizflowActoinInputs[i].DataColumnID);
                AddPara(arrPara, "InputFromEntity" + i, bizflowAction.BizflowActoinInputs[i].FromBizEntityID);
                AddPara(arrPara, "InputFromColumn" + i, bizflowAction.BizflowActoinInputs[i].FromDataColumnID);
                AddPara(arrPara, "InputConstant" + i, bizflowAction.BizflowActoinInputs[i].FromConstant);
                arrSqlCommands.Add("insert into wf_BizflowActionInput (Bizflowactionid,datacolumnid,frombizentityid,fromdatacolumnid,fromconstant) values (@ID,@InputColumn" + i + ",@InputFromEntity" + i + ",@InputFromColumn" + i + ",@InputConstant" + i + ")");
            }
            //权限对话设置变更
            arrSqlCommands.Add("delete from wf_BizflowActionRight where Bizflowactionid=@ID");//先删后插
            for (int i = 0; i < bizflowAction.BizflowActionRights.Count; i++)
            {
                AddPara(arrPara, "RightEntity" + i, bizflowAction.BizflowActionRights[i].DataEntityID);
                AddPara(arrPara, "RightColumn" + i, bizflowAction.BizflowActionRights[i].DataColumnID);
                arrSqlCommands.Add("insert into wf_BizflowActionRight (Bizflowactionid,dataentityid,datacolumnid,allowread,allowwrite,InheritanceFromBE) values (@ID,@RightEntity" + i + ",@RightColumn" + i + "," + (bizflowAction.BizflowActionRights[i].AllowRead ? 1 : 0) + "," + (bizflowAction.BizflowActionRights[i].AllowWrite ? 1 : 0) + "," + (bizflowAction.BizflowActionRights[i].InheritanceFromBE ? 1 : 0) + ")");
            }
            // Operator rows are cleared even when OperatorIDFroms is null, so passing null removes
            // all operator columns for the action.
            arrSqlCommands.Add("delete from wf_BizflowActionOperator where bizflowactionid=@ID");//先删后插
            if (bizflowAction.OperatorIDFroms != null)
            {
                for (int i = 0; i < bizflowAction.OperatorIDFroms.Count; i++)
                {
                    AddPara(arrPara, "OperatorEntity" + i, bizflowAction.OperatorIDFroms[i].BizEntityID);
                    AddPara(arrPara, "OperatorColumn" + i, bizflowAction.OperatorIDFroms[i].DataColumnID);
                    arrSqlCommands.Add("insert into wf_BizflowActionOperator(BizflowActionID,BizEntityID,DataColumnID) values (@ID,@OperatorEntity" + i + ",@OperatorColumn" + i + ")");
                }
            }
            //动作允许返回列
            arrSqlCommands.Add("delete from wf_BizflowActionAllowReturn where Bizflowactionid=@ID");
            // An empty list leaves the table as the delete above left it; the Count check only
            // skips the loop.
            if (bizflowAction.AllowReturns.Count > 0)
            {
                for (int i = 0; i < bizflowAction.AllowReturns.Count; i++)
                {
                    AddPara(arrPara, "AllowReturn" + i, bizflowAction.AllowReturns[i]);
                    arrSqlCommands.Add("insert into wf_BizflowActionAllowReturn(BizflowActionID,ActionName) values (@ID,@AllowReturn" + i + ")");
                }
            }

            // As in Insert, only a failure inside Execute becomes false. The result says whether
            // Execute threw, not how many rows changed.
            try
            {
                DbAccess.Execute(SqlCommon.GetArray(arrSqlCommands), arrPara);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Maps null to an empty string, so every string field is stored as '' rather than database
        /// NULL. After ToString, reads give '' back in either case.
        /// </summary>
        private static void AddPara(ArrayList arrPara, string name, string value)
        {
            arrPara.Add(SqlCommon.CreateDataParameter(name, value ?? ""));
        }

        private static ArrayList CreateActionPara(BizflowAction bizflowAction)
        {
            ArrayList arrPara = new ArrayList();
            AddPara(arrPara, "ActionID", bizflowAction.ID);
            AddPara(arrPara, "BizflowID", bizflowAction.BizflowID);
            return arrPara;
        }

        /// <summary>
        /// 删除一个流程动作
        /// </summary>
        /// <param name="id">动作ID</param>
        public bool Delete(string id)
        {
            throw new Exception("The method or operation is not implemented.");
        }
        /// <summary>
        /// 取得全部的BizflowAction
        /// </summary>
        public IList<BizflowAction> GetAll(string bizflowID)
        {
            // Loads every action of one flow through the full mapper, so N actions cost 1 + 6N
            // queries; for 4 actions that is 25 round trips. Rows come back in database order,
            // since there is no ORDER BY.
            string strSql = "select * from wf_Bizflowaction where Bizflowid=@bizflowID";

            ArrayList arrPara = new ArrayList();
            arrPara.Add(SqlCommon.CreateDataParameter("bizflowID", bizflowID));
            // The first table of the returned DataSet holds the result. An unknown bizflowID gives
            // an empty list, not null.
            DataTable dtResult = DbAccess.Query(strSql, arrPara).Tables[0];
            IList<BizflowAction> lst = new List<BizflowAction>();

            for (int i = 0; i < dtResult.Rows.Count; i++)
            {
                BizflowAction bizflowAction = CreateBizflowAction(dtResult.Rows[i]);
                lst.Add(bizflowAction);
            }

            return lst;
        }

        /// <summary>
        /// 根据ActionID,查找当前的BizflowAction
        /// </summary>
        public BizflowAction Get(string id)
        {
            // Returns the first matching row fully mapped, or null when none match.
            string strSql = "select * from wf_Bizflowaction where id=@id ";
            ArrayList arrPara = new ArrayList();
            arrPara.Add(SqlCommon.CreateDataParameter("id", id));
            DataTable dtResult = DbAccess.Query(strSql, arrPara).Tables[0];
            if (dtResult.Rows.Count > 0)
                return CreateBizflowAction(dtResult.Rows[0]);
            else
                return null;
        }

        public BizflowAction GetSimple(string id)
        {
            // Same lookup as Get, but maps with CreateBizflowActionSimple, so only the main row
            // and roles are filled, at two queries in total.
            string strSql = "select * from wf_Bizflowaction where id=@id ";
            ArrayList arrPara = new ArrayList();
            arrPara.Add(SqlCommon.CreateDataParameter("id", id));
            DataTable dtResult = DbAccess.Query(strSql, arrPara).Tables[0];
            if (dtResult.Rows.Count > 0)
                return CreateBizflowActionSimple(dtResult.Rows[0]);
            else
                return null;
        }

        /// <summary>
        /// 根据流程和动作，查找BizflowAction
        /// </summary>
        public BizflowAction Get(string BizflowID, string actionName)
        {
            // Looks up by flow and name. If several rows share the name, the first one returned is
            // used; CheckAdd and CheckUpdate report duplicate names before a write.
            string strSql = "select * from wf_Bizflowaction  where Bizflowid=@BizflowID and actionname=@actionName";

            ArrayList arrPara = new ArrayList();
            arrPara.Add(SqlCommon.CreateDataParameter("BizflowID", BizflowID));
            arrPara.Add(SqlCommon.CreateDataParameter("actionName", actionName));
            DataTable dtResult = DbAccess.Query(strSql, arrPara).Tables[0];
            if (dtResult.Rows.Count > 0)
                return CreateBizflowAction(dtResult.Rows[0]);
            else
                return null;
        }

        public BizflowAction GetSimple(string BizflowID, string actionName)
        {
            // Name-based counterpart of GetSimple(id): fills the main row and roles only, or
            // returns null.
            string strSql = "select * from wf_Bizflowaction  where Bizflowid=@BizflowID and actionname=@actionName";

            ArrayList arrPara = new ArrayList();
            arrPara.Add(SqlCommon.CreateDataParameter("BizflowID", BizflowID));
            arrPara.Add(SqlCommon.CreateDataParameter("actionName", actionName));
            DataTable dtResult = DbAccess.Query(strSql, arrPara).Tables[0];
            if (dtResult.Rows.Count > 0)
                return CreateBizflowActionSimple(dtResult.Rows[0]);
            else
                return null;
        }

        /// <summary>
        /// 创建BizflowAction
        /// </summary>
        /// <param name="dr"></param>
        /// <returns></returns>
        private BizflowAction CreateBizflowAction(DataRow dr)
        {
            // Maps one wf_Bizflowaction row, then runs six further queries, one per child table,
            // each keyed by the ID taken from the row.
            BizflowAction bizflowAction = new BizflowAction();
            // Unboxes the column straight to the enum, so the stored value must be boxed as the
            // enum's underlying integer type. A NULL (DBNull) or a different numeric type throws
            // InvalidCastException.
            bizflowAction.ActionClassID = (BizflowActionClass)dr["ActionClassID"];
            bizflowAction.Description = dr["Description"].ToString();
            // ID and BizflowID must be set before the first CreateActionPara call below, which
            // reads them for @ActionID and @BizflowID.
            bizflowAction.ID = dr["id"].ToString();
            bizflowAction.Name = dr["actionname"].ToString();
            bizflowAction.TransferCondition = dr["transferCondition"].ToString();
            bizflowAction.BizflowID = dr["BizflowID"].ToString();
            decimal temp = 0;
            // TryParse uses the current culture and yields 0 when the text does not parse, so NULL
            // (empty text) gives 0 and '2.5' gives 2.5. temp is reset to 0 again before the second
            // parse.
            decimal.TryParse(dr["ActionTimeLimit"].ToString(), out temp);
            bizflowAction.ActionTimeLimit = temp;
            temp = 0;
            decimal.TryParse(dr["AlertTimeLimit"].ToString(), out temp);
            bizflowAction.AlertTimeLimit = temp;
            // A bit column reads back as 'True' or 'False', so lowering the text and comparing
            // with 'true' gives the flag. A NULL gives '', and the property is left as
            // constructed.
            if (dr["TimeLimitSendMail"].ToString().ToLower() == "true")
                bizflowAction.TimeLimitSendMail = true;
            if (dr["TimeLimitSendSMS"].ToString().ToLower() == "true")
                bizflowAction.TimeLimitSendSMS = true;
            if (dr["TimeLimitSendIM"].ToString().ToLower() == "true")
                bizflowAction.TimeLimitSendIM = true;
            if (dr["TimeLimitSendWeixin"].ToString().ToLower() == "true")
                bizflowAction.TimeLimitSendWeixin  = true;

            bizflowAction.BizEntityID = dr["BizEntityID"].ToString();
            bizflowAction.DataEntityID = dr["DataEntityID"].ToString();
            // Same direct unboxing as ActionClassID, so a NULL ProcessType throws.
            bizflowAction.ProcessType = (ProcessTypes)dr["ProcessType"];
            bizflowAction.BizFilter = dr["BizFilter"].ToString();
            // Unlike the flags above, AutoComplete is assigned the comparison result directly, so
            // a NULL sets it to false.
            bizflowAction.AutoComplete = dr["AutoComplete"].ToString().ToLower() == "true";
            bizflowAction.CompleteCondition = dr["CompleteCondition"].ToString();
            string sqlDetail = "select * from wf_BizflowactionOperator where Bizflowactionid=@ActionID";
            // Reads the operator columns for this action, matched on @ActionID only.
            DataSet dsDetail = DbAccess.Query(sqlDetail, CreateActionPara(bizflowAction));
            BizInstance bizInstance;
            // OperatorIDFroms is assigned only when rows exist. With no operator rows it stays as
            // the constructor left it, possibly null, which is why Insert and Update check it for
            // null.
            if (dsDetail.Tables[0].Rows.Count > 0)
            {
                bizflowAction.OperatorIDFroms = new List<BizflowAction.OperatorIDFrom>();
                for (int i = 0; i < dsDetail.Tables[0].Rows.Count; i++)
                {
                    BizflowAction.OperatorIDFrom operatorIDFrom = new BizflowAction.OperatorIDFrom();
                    operatorIDFrom.BizEntityID = dsDetail.Tables[0].Rows[i]["BizEntityID"].ToString();
                    operatorIDFrom.DataColumnID = dsDetail.Tables[0].Rows[i]["DataColumnID"].ToString();
                    bizflowAction.OperatorIDFroms.Add(operatorIDFrom);
                }
            }
            if (dr["ParaBranch"].ToString().ToLower() == "true")
                bizflowAction.ParaBranch = true;
            if (dr["AllowAbort"].ToString().ToLower() == "true")
                bizflowAction.AllowAbort = true;
            if (dr["AllowReturn"].ToString().ToLower() == "true")
                bizflowAction.AllowReturn = true;
            if (dr["CanStart"].ToString().ToLower() == "true")
                bizflowAction.CanStart = true;
            bizflowAction.RoleFromBizEntity = dr["RoleFromBizEntity"].ToString();
            bizflowAction.RoleFromColumn = dr["RoleFromColumn"].ToString();
            bizflowAction.RoleFromCondition = dr["RoleFromCondition"].ToString();
            bizflowAction.RoleFormIsUser = dr["RoleFormIsUser"].ToString().ToLower() == "true";
            //角色集合
            sqlDetail = "select roleid from wf_Bizflowactionrole where Bizflowactionid=@ActionID";
            dsDetail = DbAccess.Query(sqlDetail, CreateActionPara(bizflowAction));
            // Always a new list, empty when the action has no roles. CheckAdd and CheckUpdate
            // treat an empty list as having no participants for Head and Normal actions.
            bizflowAction.RoleID = new List<string>();
            for (int i = 0; i < dsDetail.Tables[0].Rows.Count; i++)
            {
                bizflowAction.RoleID.Add(dsDetail.Tables[0].Rows[i][0].ToString());
            }

            //策略输出变量集合
            bizInstance = new BizInstance();
            bizInstance.SetContext(Context);
            // Columns are read by position: 0 is base_datacolumn.id, 1 its name, 2 the raw
            // outputvalue, 3 contextvalue, 4 base_bizentity.id and 5 its name. Because of the left
            // joins, an output whose datacolumnid or bizentityid has no base row is still
            // returned, but positions 0 and 4 then read '' instead of the stored ID.
            sqlDetail = "select a.id,a.datacolumnname,b.outputvalue,b.contextvalue,c.id,c.bizentityname from wf_Bizflowoutput b left join base_datacolumn a on a.id=b.datacolumnid left join base_bizentity c on b.bizentityid=c.id where Bizflowid=@BizflowID and b.Bizflowactionid=@ActionID   ";
            dsDetail = DbAccess.Query(sqlDetail, CreateActionPara(bizflowAction));
            bizflowAction.BizflowOutput = new List<BizflowOutput>();
            for (int i = 0; i < dsDetail.Tables[0].Rows.Count; i++)
            {
                BizflowOutput bizflowOutput = new BizflowOutput();
                bizflowOutput.DataColumnID = dsDetail.Tables[0].Rows[i][0].ToString();
                bizflowOutput.Name = dsDetail.Tables[0].Rows[i][1].ToString();
                // Value keeps the raw database object, DBNull included, and is not converted to
                // text. Insert and Update call ToString on it when writing back.
                bizflowOutput.Value = dsDetail.Tables[0].Rows[i][2];
                bizflowOutput.ContextValue = dsDetail.Tables[0].Rows[i][3].ToString();
                bizflowOutput.BizEntityID = dsDetail.Tables[0].Rows[i][4].ToString();
                bizflowOutput.BizEntityName = dsDetail.Tables[0].Rows[i][5].ToString();
                bizflowAction.BizflowOutput.Add(bizflowOutput);
            }

            //绑定业务实体的基本值和输入参数值
            sqlDetail = "select * from wf_Bizflowactioninput where bizflowactionid=@ActionID ";
            dsDetail = DbAccess.Query(sqlDetail, CreateActionPara(bizflowAction));
            bizflowAction.BizflowActoinInputs = new List<BizflowActionInput>();
            for (int i = 0; i < dsDetail.Tables[0].Rows.Count; i++)
            {
                BizflowActionInput bizflowActionInput = new BizflowActionInput();
                // Input rows are read by column name, so this mapping does not depend on the
                // column order of select *.
                bizflowActionInput.BizflowActionID = dsDetail.Tables[0].Rows[i]["BizflowActionID"].ToString();
                bizflowActionInput.DataColumnID = dsDetail.Tables[0].Rows[i]["DataColumnID"].ToString();
                bizflowActionInput.FromBizEntityID = dsDetail.Tables[0].Rows[i]["FromBizEntityID"].ToString();
                bizflowActionInput.FromDataColumnID = dsDetail.Tables[0].Rows[i]["FromDataColumnID"].ToString();
                bizflowActionInput.FromConstant = dsDetail.Tables[0].Rows[i]["FromConstant"].ToString();
                bizflowAction.BizflowActoinInputs.Add(bizflowActionInput);
            }

            // The left joins add dataentityname and datacolumnname for display. When either base
            // row is missing, that name reads back as ''.
            sqlDetail = "select a.*,b.dataentityname,c.datacolumnname from wf_BizflowactionRight a left join base_dataentity b on a.dataentityid=b.id left join base_datacolumn c on a.datacolumnid=c.id where bizflowactionid=@ActionID ";
            dsDetail = DbAccess.Query(sqlDetail, CreateActionPara(bizflowAction));
            bizflowAction.BizflowActionRights = new List<BizflowActionRight>();
            for (int i = 0; i < dsDetail.Tables[0].Rows.Count; i++)
            {
                BizflowActionRight bizflowActionRight = new BizflowActionRight();
                bizflowActionRight.BizflowActionID = dsDetail.Tables[0].Rows[i]["BizflowActionID"].ToString();
                bizflowActionRight.DataColumnID = dsDetail.Tables[0].Rows[i]["DataColumnID"].ToString();
                bizflowActionRight.DataColumnName = dsDetail.Tables[0].Rows[i]["DataColumnName"].ToString();
                bizflowActionRight.DataEntityID = dsDetail.Tables[0].Rows[i]["DataEntityID"].ToString();
                bizflowActionRight.DataEntityName = dsDetail.Tables[0].Rows[i]["DataEntityName"].ToString();
                // Each permission flag is set only from a 'True' value, the same rule as for the
                // main-row flags.
                if (dsDetail.Tables[0].Rows[i]["AllowRead"].ToString().ToLower() == "true")
                    bizflowActionRight.AllowRead = true;
                if (dsDetail.Tables[0].Rows[i]["AllowWrite"].ToString().ToLower() == "true")
                    bizflowActionRight.AllowWrite = true;
                if (dsDetail.Tables[0].Rows[i]["InheritanceFromBE"].ToString().ToLower() == "true")
                    bizflowActionRight.InheritanceFromBE = true;
                bizflowAction.BizflowActionRights.Add(bizflowActionRight);
            }
            //绑定允许返回的动作列
            sqlDetail = "select actionname from wf_BizflowactionAllowReturn where bizflowactionid=@ActionID ";
            dsDetail = DbAccess.Query(sqlDetail, CreateActionPara(bizflowAction));
            // Always a new list, empty when there are no rows, which meets Update's need for a
            // non-null AllowReturns.
            bizflowAction.AllowReturns = new List<string>();
            for (int i = 0; i < dsDetail.Tables[0].Rows.Count; i++)
            {
                bizflowAction.AllowReturns.Add(dsDetail.Tables[0].Rows[i]["actionname"].ToString());
            }

            return bizflowAction;
        }
        private BizflowAction CreateBizflowActionSimple(DataRow dr)
        {
            // Fills the same main-row fields as CreateBizflowAction, in the same way, but loads
            // only roles. OperatorIDFroms, BizflowOutput, BizflowActoinInputs, BizflowActionRights
            // and AllowReturns are not assigned here, so a caller must fill them before passing
            // such an object to Update.
            BizflowAction bizflowAction = new BizflowAction();
            bizflowAction.ActionClassID = (BizflowActionClass)dr["ActionClassID"];
            bizflowAction.Description = dr["Description"].ToString();
            bizflowAction.ID = dr["id"].ToString();
            bizflowAction.Name = dr["actionname"].ToString();
            bizflowAction.TransferCondition = dr["transferCondition"].ToString();
            bizflowAction.BizflowID = dr["BizflowID"].ToString();
            decimal temp = 0;
            decimal.TryParse(dr["ActionTimeLimit"].ToString(), out temp);
            bizflowAction.ActionTimeLimit = temp;
            temp = 0;
            decimal.TryParse(dr["AlertTimeLimit"].ToString(), out temp);
            bizflowAction.AlertTimeLimit = temp;
            if (dr["TimeLimitSendMail"].ToString().ToLower() == "true")
                bizflowAction.TimeLimitSendMail = true;
            if (dr["TimeLimitSendSMS"].ToString().ToLower() == "true")
                bizflowAction.TimeLimitSendSMS = true;
            if (dr["TimeLimitSendIM"].ToString().ToLower() == "true")
                bizflowAction.TimeLimitSendIM = true;
            if (dr["TimeLimitSendWeixin"].ToString().ToLower() == "true")
                bizflowAction.TimeLimitSendWeixin = true;
            bizflowAction.BizEntityID = dr["BizEntityID"].ToString();
            bizflowAction.DataEntityID = dr["DataEntityID"].ToString();
            bizflowAction.ProcessType = (ProcessTypes)dr["ProcessType"];
            bizflowAction.BizFilter = dr["BizFilter"].ToString();
            bizflowAction.AutoComplete = dr["AutoComplete"].ToString().ToLower() == "true";
            bizflowAction.CompleteCondition = dr["CompleteCondition"].ToString();

            if (dr["ParaBranch"].ToString().ToLower() == "true")
                bizflowAction.ParaBranch = true;
            if (dr["AllowAbort"].ToString().ToLower() == "true")
                bizflowAction.AllowAbort = true;
            if (dr["AllowReturn"].ToString().ToLower() == "true")
                bizflowAction.AllowReturn = true;
            if (dr["CanStart"].ToString().ToLower() == "true")
                bizflowAction.CanStart = true;
            bizflowAction.RoleFromBizEntity = dr["RoleFromBizEntity"].ToString();
            bizflowAction.RoleFromColumn = dr["RoleFromColumn"].ToString();
            bizflowAction.RoleFromCondition = dr["RoleFromCondition"].ToString();
            bizflowAction.RoleFormIsUser = dr["RoleFormIsUser"].ToString().ToLower() == "true";
            //角色集合
            string sqlDetail = "select roleid from wf_Bizflowactionrole where Bizflowactionid=@ActionID";
            // Same roles query as in the full mapper; it needs ID and BizflowID to be set already.
            DataSet dsDetail = DbAccess.Query(sqlDetail, CreateActionPara(bizflowAction));
            bizflowAction.RoleID = new List<string>();
            for (int i = 0; i < dsDetail.Tables[0].Rows.Count; i++)
            {
                bizflowAction.RoleID.Add(dsDetail.Tables[0].Rows[i][0].ToString());
            }


            return bizflowAction;
        }

        /// <summary>
        /// 新增前检查
        /// </summary>
        /// <param name="bizflowAction"></param>
        /// <returns></returns>
        public string CheckAdd(BizflowAction bizflowAction)
        {
            // Head and Normal actions need at least one role; other action classes skip this rule.
            // The method returns '' when the action may be added, or else the message of the first
            // rule that fails.
            if (bizflowAction.ActionClassID == BizflowActionClass.Head || bizflowAction.ActionClassID == BizflowActionClass.Normal)
            {
                if (bizflowAction.RoleID == null || bizflowAction.RoleID.Count == 0)
                    return "至少选择一个参与者！";
            }
            // Names must be unique per flow: the same name under another BizflowID does not
            // conflict. A null BizflowID or Name is queried as ''.
            string strSql = "select * from wf_Bizflowaction where Bizflowid=@BizflowID and actionname=@actionName";

            ArrayList arrPara = new ArrayList();
            arrPara.Add(SqlCommon.CreateDataParameter("BizflowID", bizflowAction.BizflowID ?? ""));
            arrPara.Add(SqlCommon.CreateDataParameter("actionName", bizflowAction.Name ?? ""));
            DataTable dtResult = DbAccess.Query(strSql, arrPara).Tables[0];
            if (dtResult.Rows.Count > 0)
                return bizflowAction.Name + " 已经存在！";
            else
                return "";
        }
        /// <summary>
        /// 更新前检查
        /// </summary>
        /// <param name="bizflowAction"></param>
        /// <param name="originalName"></param>
        /// <returns></returns>
        public string CheckUpdate(BizflowAction bizflowAction, string originalName)
        {
            // Same role rule as in CheckAdd.
            if (bizflowAction.ActionClassID == BizflowActionClass.Head || bizflowAction.ActionClassID == BizflowActionClass.Normal)
            {
                if (bizflowAction.RoleID == null || bizflowAction.RoleID.Count == 0)
                    return "至少选择一个参与者！";
            }
            // The duplicate-name query runs only when the name has changed, since otherwise the
            // action's own row would match its unchanged name. The comparison is ordinal and
            // case-sensitive, so renaming 'Approve' to 'approve' still runs the query, and the
            // result then depends on the database collation.
            if (bizflowAction.Name != originalName)
            {
                string strSql = "select * from wf_Bizflowaction where Bizflowid=@BizflowID and actionname=@actionName";

                ArrayList arrPara = new ArrayList();
                arrPara.Add(SqlCommon.CreateDataParameter("BizflowID", bizflowAction.BizflowID ?? ""));
                arrPara.Add(SqlCommon.CreateDataParameter("actionName", bizflowAction.Name ?? ""));
                DataTable dtResult = DbAccess.Query(strSql, arrPara).Tables[0];
                if (dtResult.Rows.Count > 0)
                    return bizflowAction.Name + " 已经存在！";
            }
            return "";
        }

        /// <summary>
        /// 删除前检查
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public string CheckDelete(string id)
        {
            throw new Exception("The method or operation is not implemented.");
        }
        /// <summary>
        /// 删除一个流程动作
        /// </summary>
        /// <param name="actionName">动作名称</param>
        public bool Delete(string BizflowID, string actionName)
        {
            // Children are deleted first and the main row last, because each child delete finds
            // its action IDs through a subquery on wf_Bizflowaction; deleting the main row earlier
            // would leave those subqueries matching nothing. If several actions in the flow share
            // the name, all of them and their children are removed.
            string[] arrSqlCommands = new string[7];
            arrSqlCommands[0] = "delete from wf_Bizflowactionrole where Bizflowactionid in (select id from wf_Bizflowaction where Bizflowid=@BizflowID and actionname=@actionName)";
            arrSqlCommands[1] = "delete from wf_Bizflowactionright where Bizflowactionid in (select id from wf_Bizflowaction where Bizflowid=@BizflowID and actionname=@actionName)";
            arrSqlCommands[2] = "delete from wf_Bizflowoutput where Bizflowactionid in (select id from wf_Bizflowaction where Bizflowid=@BizflowID and actionname=@actionName)";
            arrSqlCommands[3] = "delete from WF_BizflowActionAllowReturn where Bizflowactionid in (select id from wf_Bizflowaction where Bizflowid=@BizflowID and actionname=@actionName)";

            // Input and operator rows (wf_BizflowActionInput and wf_BizflowActionOperator) are
            // removed here as well, before the main row.
            arrSqlCommands[4] = "delete from wf_BizflowActionInput where Bizflowactionid in (select id from wf_Bizflowaction where Bizflowid=@BizflowID and actionname=@actionName)";
            arrSqlCommands[5] = "delete from wf_BizflowActionOperator where Bizflowactionid in (select id from wf_Bizflowaction where Bizflowid=@BizflowID and actionname=@actionName)";
            arrSqlCommands[6] = "delete from wf_Bizflowaction where Bizflowid=@BizflowID and actionname=@actionName";

            try
            {
                ArrayList arrPara = new ArrayList();
                arrPara.Add(SqlCommon.CreateDataParameter("BizflowID", BizflowID));
                arrPara.Add(SqlCommon.CreateDataParameter("actionName", actionName));
                // The fixed array goes to Execute directly. The method returns false if Execute
                // throws, and true otherwise, even when no action matched.
                DbAccess.Execute(arrSqlCommands, arrPara);

                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns a message when any wf_bizflowinstancedetail row belonging to an action of this
        /// name in the flow has bizflowactionstate 0, and '' otherwise. Delete does not call this,
        /// so callers must run it first.
        /// </summary>
        public string CheckDelete(string BizflowID, string actionName)
        {
            //判断是否还有未处理完的单据
            string strSql = "select id from wf_bizflowinstancedetail where bizflowactionid in  ( select id from wf_bizflowaction where bizflowid=@BizflowID and actionname=@actionName) and bizflowactionstate=0";
            ArrayList arrPara = new ArrayList();
            arrPara.Add(SqlCommon.CreateDataParameter("BizflowID", BizflowID));
            arrPara.Add(SqlCommon.CreateDataParameter("actionName", actionName));
            DataSet ds = DbAccess.Query(strSql, arrPara);
            // A single such row is enough to block the delete.
            if (ds.Tables[0].Rows.Count > 0)
                return "该节点下有未处理的单据，不能删除该节点！";
            else
                return "";
        }
    }
}
