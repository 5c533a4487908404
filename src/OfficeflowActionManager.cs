/*
 * Stores workflow steps as rows of wf_officeflowaction, and the users assigned to each step as
 * rows of wf_officeflowactionuser, by running SQL through DbAccess. SqlCommon supplies new IDs,
 * builds parameters and turns statement lists into arrays. Each write sends several statements and
 * one shared parameter list in a single DbAccess.Execute call, and reports any exception as false.
 * Each read maps a step row through CreateOfficeflowAction, which runs a second query for the
 * step's users and keeps the loaded name so CheckUpdate can tell whether the step was renamed.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;
using System.Data;
using System.Data.SqlClient;

namespace Pelleren.SqlServer
{
    /// <summary>
    /// OfficeflowActionManager 的摘要说明
    /// </summary>
    public class OfficeflowActionManager : IOfficeflowActionManager
    {
        /// <summary>
        /// Starts as a default context until SetContext replaces it.
        /// </summary>
        private CurrentContext Context = new CurrentContext();
        /// <summary>
        /// Generates IDs and parameter objects, so it has to run under the same context as this
        /// manager.
        /// </summary>
        private SqlCommon SqlCommon = new SqlCommon();

        public OfficeflowActionManager()
        { }

       

        public void SetContext(CurrentContext Context)
        {
            this.Context = Context;
            // SqlCommon gets the same context here; setting only this.Context would leave
            // SqlCommon on its default one.
            this.SqlCommon.SetContext(Context);
        }

        #region 添加、更新、删除
        public bool Insert(OfficeflowAction officeflowAction)
        {

            string newActionId = "";

            // The step always gets a freshly generated ID, so any ID already on officeflowAction
            // is ignored. The new ID is not written back to the object either.
            newActionId = SqlCommon.NewID("wf_officeflowaction");

            

            ArrayList list0 = new ArrayList();
            // Text fields go in as parameters, while the enum, the two time limits and the flags
            // are written straight into the SQL. Each flag becomes 1 or 0, so Mail=true and
            // SMS=false give "...,1,0,...".
            list0.Add("insert into wf_officeflowaction (id,actionname,actionclassid,officeflowid,description,transferCondition,actiontimelimit,alerttimelimit,TimeLimitSendMail,TimeLimitSendSMS,TimeLimitSendIM,TimeLimitSendWeixin,parabranch,allowabort)  values (@id,@actionName," + (int)officeflowAction.ActionClassID + ",@officeflowID,@description,@transferCondition," + officeflowAction.ActionTimeLimit + "," + officeflowAction.AlertTimeLimit + "," + (officeflowAction.TimeLimitSendMail ? 1 : 0) + "," + (officeflowAction.TimeLimitSendSMS ? 1 : 0) + "," + (officeflowAction.TimeLimitSendIM ? 1 : 0) + "," + (officeflowAction.TimeLimitSendWeixin ? 1 : 0) + "," + (officeflowAction.ParaBranch ? 1 : 0) + "," + (officeflowAction.AllowAbort ? 1 : 0) + ")");
            

            // This clears any user links keyed by the newly generated step ID.
            list0.Add("delete from wf_officeflowactionUser where officeflowActionid=@id ");

            // Every statement in the batch reads from this one list, and each statement picks out
            // the names it uses. A null string becomes "" rather than DBNull.
            ArrayList arrParameter = new ArrayList();
            arrParameter.Add(SqlCommon.CreateDataParameter("id", newActionId));
            arrParameter.Add(SqlCommon.CreateDataParameter("actionName", officeflowAction.Name ?? ""));
            arrParameter.Add(SqlCommon.CreateDataParameter("officeflowID", officeflowAction.OfficeflowID ?? ""));
            arrParameter.Add(SqlCommon.CreateDataParameter("description", officeflowAction.Description ?? ""));
            arrParameter.Add(SqlCommon.CreateDataParameter("transferCondition", officeflowAction.TransferCondition ?? ""));

            // A null UserID simply inserts no user links. Each user i gets its own parameter, so
            // two users produce @userID0 and @userID1.
            if (officeflowAction.UserID != null)
            {
                for (int i = 0; i < officeflowAction.UserID.Count; i++)
                {
                    list0.Add("insert into wf_officeflowactionUser (officeflowactionid,userid) values (@id,@userID" + i + " )");
                    arrParameter.Add(SqlCommon.CreateDataParameter("userID" + i, officeflowAction.UserID[i] ?? ""));
                }
            }


            // Any exception thrown while the batch runs is swallowed, so callers only see false
            // and never the cause.
            try
            {
                DbAccess.Execute(SqlCommon.GetArray(list0), arrParameter);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rewrites every column except officeflowid, then replaces all of the step's user links.
        /// An empty UserID list leaves the step with no users.
        /// </summary>
        public bool Update(OfficeflowAction officeflowAction)
        {

            ArrayList list = new ArrayList();
            list.Add("update wf_officeflowaction  set actionname=@actionName,actionclassid=" + (int)officeflowAction.ActionClassID + ",description=@description,transferCondition=@transferCondition ,actiontimelimit=" + officeflowAction.ActionTimeLimit + ",alerttimelimit=" + officeflowAction.AlertTimeLimit + ",  TimeLimitSendMail=" + (officeflowAction.TimeLimitSendMail ? 1 : 0) + ", TimeLimitSendSMS=" + (officeflowAction.TimeLimitSendSMS ? 1 : 0) + ", TimeLimitSendIM=" + (officeflowAction.TimeLimitSendIM ? 1 : 0) + ", TimeLimitSendWeixin=" + (officeflowAction.TimeLimitSendWeixin ? 1 : 0) + ", ParaBranch=" + (officeflowAction.ParaBranch ? 1 : 0) + ", AllowAbort=" + (officeflowAction.AllowAbort ? 1 : 0) + " where id=@id");
            // This delete must come before the inserts below; otherwise the old links would remain
            // next to the new ones.
            list.Add("delete from wf_officeflowactionuser where officeflowactionid=@id");

            ArrayList arrParameter = new ArrayList();
            arrParameter.Add(SqlCommon.CreateDataParameter("id", officeflowAction.ID ?? ""));
            arrParameter.Add(SqlCommon.CreateDataParameter("actionName", officeflowAction.Name ?? ""));
            arrParameter.Add(SqlCommon.CreateDataParameter("description", officeflowAction.Description ?? ""));
            arrParameter.Add(SqlCommon.CreateDataParameter("transferCondition", officeflowAction.TransferCondition ?? ""));

            // UserID is read here without a null check and outside the try block. A null list
            // therefore throws instead of returning false.
            for (int i = 0; i < officeflowAction.UserID.Count; i++)
            {
                list.Add("insert into wf_officeflowactionuser (officeflowactionid,userid) values (@id,@userID" + i + " )");
                arrParameter.Add(SqlCommon.CreateDataParameter("userID" + i, officeflowAction.UserID[i] ?? ""));
            }

            try
            {
                DbAccess.Execute(SqlCommon.GetArray(list), arrParameter);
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

        #endregion

        #region 查询
        /// <summary>
        /// Returns an empty list when the flow has no steps. Each row costs one extra query for its
        /// users, made inside CreateOfficeflowAction.
        /// </summary>
        public IList<OfficeflowAction> GetAll(string officeflowID)
        {
            string strSql="select * from wf_officeflowaction where officeflowid=@officeflowID";
            ArrayList arrParameter = new ArrayList();
            arrParameter.Add(SqlCommon.CreateDataParameter("officeflowID", officeflowID));
            DataTable dt = DbAccess.Query(strSql,arrParameter).Tables[0];
            List<OfficeflowAction> actions = new List<OfficeflowAction>();
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                OfficeflowAction OfficeflowAction = CreateOfficeflowAction(dt.Rows[i]);
                actions.Add(OfficeflowAction);
            }
            return actions;
        }

        /// <summary>
        /// Returns null when no row has this ID.
        /// </summary>
        public OfficeflowAction Get(string id)
        {
            string strSql ="select * from wf_officeflowaction where id=@id ";
            ArrayList arrParameter = new ArrayList();
            arrParameter.Add(SqlCommon.CreateDataParameter("id", id));
            DataTable dt = DbAccess.Query(strSql, arrParameter).Tables[0];
            if (dt.Rows.Count > 0)
                return CreateOfficeflowAction(dt.Rows[0]);
            else
                return null;
        }

        /// <summary>
        /// If several steps in the flow share this name, only the first row the query returns is
        /// used.
        /// </summary>
        public OfficeflowAction Get(string officeflowID,string actionName)
        {
           
            string strSql = "select * from wf_officeflowaction  where officeflowid=@officeflowID and actionname=@actionName";
            ArrayList arrParameter = new ArrayList();
            arrParameter.Add(SqlCommon.CreateDataParameter("officeflowID", officeflowID));
            arrParameter.Add(SqlCommon.CreateDataParameter("actionName", actionName));
            DataTable dt = DbAccess.Query(strSql,arrParameter).Tables[0];
            if (dt.Rows.Count > 0)
                return CreateOfficeflowAction(dt.Rows[0]);
            else
                return null;
        }


        private OfficeflowAction CreateOfficeflowAction(DataRow dr)
        {
            OfficeflowAction OfficeflowAction = new OfficeflowAction();
            // This is a direct unboxing cast. It only succeeds when the column's stored type
            // matches the enum's underlying type; otherwise it throws InvalidCastException.
            OfficeflowAction.ActionClassID = (WorkflowActionClass)dr["ActionClassID"];
            OfficeflowAction.Description = dr["Description"].ToString();
            OfficeflowAction.ID = dr["id"].ToString();
            OfficeflowAction.Name = dr["actionname"].ToString();
            OfficeflowAction.TransferCondition = dr["transferCondition"].ToString();
            OfficeflowAction.OfficeflowID = dr["OfficeflowID"].ToString();
            decimal actiontimelimit;
            actiontimelimit = 0M;
            // A DBNull value becomes "" here, TryParse fails, and the limit stays 0.
            decimal.TryParse(dr["ActionTimeLimit"].ToString(), out actiontimelimit);
            OfficeflowAction.ActionTimeLimit = actiontimelimit;
            decimal alerttimelimit;
            alerttimelimit = 0M;
            decimal.TryParse(dr["AlertTimeLimit"].ToString(), out alerttimelimit);
            OfficeflowAction.AlertTimeLimit = alerttimelimit;
            // A SQL bit column comes back as a boolean whose ToString is "True", so the comparison
            // ignores case. Any other value, including DBNull, leaves the flag at its default.
            if (dr["TimeLimitSendMail"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase)) OfficeflowAction.TimeLimitSendMail = true;
            if (dr["TimeLimitSendSMS"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase)) OfficeflowAction.TimeLimitSendSMS = true;
            if (dr["TimeLimitSendIM"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase)) OfficeflowAction.TimeLimitSendIM = true;
            if (dr["TimeLimitSendWeixin"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase)) OfficeflowAction.TimeLimitSendWeixin = true;
            if (dr["ParaBranch"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase)) OfficeflowAction.ParaBranch = true;
            if (dr["AllowAbort"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase)) OfficeflowAction.AllowAbort = true;

        

            // Loads the step's users in the order the database returns them, which may differ from
            // the order they were inserted.
            string sql = "select userid from wf_officeflowactionuser where officeflowactionid=@officeflowActionID";
            ArrayList arrParameter = new ArrayList();
            arrParameter.Add(SqlCommon.CreateDataParameter("officeflowActionID", OfficeflowAction.ID));
            DataSet ds = DbAccess.Query(sql, arrParameter);
            OfficeflowAction.UserID = new List<string>();
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                OfficeflowAction.UserID.Add(ds.Tables[0].Rows[i][0].ToString());
            }
            // OriginalData carries only Name. It is the baseline that CheckUpdate compares
            // against, so other properties on it stay at their defaults.
            OfficeflowAction.OriginalData = new OfficeflowAction();
            OfficeflowAction.OriginalData.Name = OfficeflowAction.Name;
            return OfficeflowAction;

        }

        #endregion

        #region 校验

        /// <summary>
        /// Returns "" when no step in the same flow already has this name. Otherwise it returns a
        /// message built from the name. Both checks match names as the database collation compares
        /// them.
        /// </summary>
        public string CheckAdd(OfficeflowAction officeflowAction)
        {
            string sql = "select * from wf_officeflowaction where officeflowid=@officeflowID and actionname=@actionName";
            ArrayList arrParameter = new ArrayList();
            arrParameter.Add(SqlCommon.CreateDataParameter("officeflowID", officeflowAction.OfficeflowID ?? ""));
            arrParameter.Add(SqlCommon.CreateDataParameter("actionName", officeflowAction.Name ?? ""));
            DataTable dt = DbAccess.Query(sql, arrParameter).Tables[0];
            if (dt.Rows.Count > 0)
            {
                return officeflowAction.Name + " 已经存在！";
            }
            return "";
        }

        public string CheckUpdate(OfficeflowAction officeflowAction)
        {

            // OriginalData must be set, as CreateOfficeflowAction does; a step built by hand
            // leaves it null, and this line throws. An unchanged name skips the query, so a step
            // does not clash with its own row.
            if (officeflowAction.Name != officeflowAction.OriginalData.Name)
            {
                string sql = "select * from wf_officeflowaction where officeflowid=@officeflowID and actionname=@actionName";
                ArrayList arrParameter = new ArrayList();
                arrParameter.Add(SqlCommon.CreateDataParameter("officeflowID", officeflowAction.OfficeflowID ?? ""));
                arrParameter.Add(SqlCommon.CreateDataParameter("actionName", officeflowAction.Name ?? ""));
                DataTable dt = DbAccess.Query(sql, arrParameter).Tables[0];
                if (dt.Rows.Count > 0)
                {
                    return officeflowAction.Name + " 已经存在！";
                }
            }
            return "";
        }



        public string CheckDelete(string id)
        {
            throw new Exception("The method or operation is not implemented.");
        }


        #endregion

        #region IOfficeflowActionManager 成员



        public bool Delete(string officeflowID, string actionName)
        {

            string[] list = new string[3];
            // User links are removed first, while the step rows still exist for the subquery to
            // find their IDs.
            list[0] = "delete from wf_officeflowactionuser where officeflowactionid in (select id from wf_officeflowaction  where officeflowid=@officeflowID and actionname=@actionName)";
         
            // Removes every step in the flow with this name, not just one.
            list[2] = "delete from wf_officeflowaction  where officeflowid=@officeflowID and actionname=@actionName";



            try
            {
                ArrayList arrParameter = new ArrayList();
                arrParameter.Add( SqlCommon.CreateDataParameter("officeflowID",officeflowID)   );
                arrParameter.Add( SqlCommon.CreateDataParameter("actionName", actionName));
                // Both statements share the two parameters, and any exception comes back as false.
                DbAccess.Execute(list,arrParameter );
                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion


    }
}
