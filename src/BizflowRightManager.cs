/*
 * Keeps the role-based owner and viewer rights on workflows in WF_BizflowRight and checks them for
 * the current user. The CurrentContext set through SetContext is shared with the SqlCommon
 * instance that generates new IDs. IsOwner and IsViewer read the user ID from that context, so
 * SetContext has to come first for the checks to reflect the real user.
 */
using System;
using System.Data;
using System.Collections;

using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;
using System.Collections.Generic;
 
namespace Pelleren.SqlServer
{
    public class BizflowRightManager : IBizflowRightManager
    {


        /// <summary>
        /// Starts as a fresh context and is replaced by SetContext; the user checks read UserID
        /// from it.
        /// </summary>
        CurrentContext Context = new CurrentContext();
        SqlCommon sqlCommon = new SqlCommon();

        /// <summary>
        /// Passes the same context to sqlCommon so that ID generation works with the caller's
        /// context too.
        /// </summary>
        public void SetContext(CurrentContext Context)
        {
            this.Context = Context;
            sqlCommon.SetContext(Context);
        }

       

        #region IBizflowRightManager 成员

        /// <summary>
        /// The delete followed by the insert keeps at most one row per flow and role, so saving a
        /// right again replaces it. Returns false if Execute throws.
        /// </summary>
        public bool Insert(BizflowRight BizflowRight)
        {
            string  ID = NewID();
            string[] sql = new string[2];
            sql[0] = "DELETE FROM WF_Bizflowright WHERE Bizflowid=@BizflowID and roleid=@RoleID";
            sql[1] = "INSERT INTO WF_Bizflowright (id,Bizflowid,roleid,owner,viewer) values ("
                     + "@ID,@BizflowID,@RoleID," + (BizflowRight.Owner ? 1 : 0) + "," + (BizflowRight.Viewer ? 1 : 0) + ")";
            try
            {
                ArrayList commandParameters = new ArrayList();
                commandParameters.Add(SqlCommon.CreateDataParameter("ID", ID ?? ""));
                commandParameters.Add(SqlCommon.CreateDataParameter("BizflowID", BizflowRight.BizflowID ?? ""));
                commandParameters.Add(SqlCommon.CreateDataParameter("RoleID", BizflowRight.RoleID ?? ""));
                DbAccess.Execute(sql, commandParameters);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool Update(BizflowRight BizflowRight)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public bool Delete(string id)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Lists one right per role for the flow. With a flow ID every role is joined to the flow
        /// through the always-true condition, and then to any stored right.
        /// </summary>
        public IList<BizflowRight> GetAll(string BizflowID)
        {
            List<BizflowRight> lr = new List<BizflowRight>();
            string sql = "";
            DataSet ds = null;
            // A null BizflowID yields every role with an empty flow ID and both flags false.
            if (BizflowID != null)
            {
                // Roles with no stored right get NULL owner and viewer, which CreateBizflowRight
                // turns into false. The id column here is the flow ID, not a right's ID.
                sql = "select a.id,b.roleid,rolename,owner,viewer from wf_Bizflow a "
                             + " left join base_role b on 1=1 "
                             + "  left join wf_Bizflowright c on (a.id=c.Bizflowid) and (b.roleid=c.roleid) "
                             + "where a.id=@BizflowID";
                ArrayList commandParameters = new ArrayList();
                commandParameters.Add(SqlCommon.CreateDataParameter("BizflowID", BizflowID));
                ds = DbAccess.Query(sql, commandParameters);
            }
            else
            {
                sql = "select '' as id,roleid,rolename,0 as owner,0 as viewer from base_role";
                ds = DbAccess.Query(sql);
            }
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow dr = ds.Tables[0].Rows[i];
                lr.Add(CreateBizflowRight(dr));
            }
            return lr;
        }
        /// <summary>
        /// Owner and Viewer are true only when the column converts to "True", so NULL or 0 both
        /// give false. BizflowID is filled from the row's id column.
        /// </summary>
        private static BizflowRight CreateBizflowRight( DataRow dr)
        {
            bool owner = dr["owner"].ToString() == "True" ? true : false;
            bool viewer = dr["viewer"].ToString() == "True" ? true : false;
            BizflowRight BizflowRight = new BizflowRight();
            BizflowRight.Owner = owner;
            BizflowRight.RoleID = dr["roleid"].ToString();
            BizflowRight.RoleName = dr["rolename"].ToString();
            BizflowRight.Viewer = viewer ;
            BizflowRight.BizflowID = dr["id"].ToString();
            return BizflowRight;
        }
        public BizflowRight Get(string id)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public string CheckAdd(BizflowRight BizflowRight)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public string CheckUpdate(BizflowRight BizflowRight)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public string CheckDelete(string id)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// The WHERE on b.userid drops the unmatched join rows. The result is true when any role of
        /// the current user has owner set on this flow.
        /// </summary>
        public bool IsOwner(string id)
        {
            string sql = "select a.id from wf_Bizflowright a "
                        + " left join base_userrole b on a.roleid=b.roleid "
                        +" where a.Bizflowid=@id and b.userid=@userid and owner=1";
            ArrayList commandParameters = new ArrayList();
            commandParameters.Add(SqlCommon.CreateDataParameter("id", id));
            commandParameters.Add(SqlCommon.CreateDataParameter("userid", Context.UserID));
            DataSet ds = DbAccess.Query(sql,commandParameters);
            if (ds.Tables[0].Rows.Count > 0)
                return true;
            return false;
        }
        /// <summary>
        /// Checks the viewer flag in the same way as IsOwner.
        /// </summary>
        public bool IsViewer(string id)
        {
            string sql = "select a.id from wf_Bizflowright a "
                        + " left join base_userrole b on a.roleid=b.roleid "
                        + " where a.Bizflowid=@id and b.userid=@userid and viewer=1";
            ArrayList commandParameters = new ArrayList();
            commandParameters.Add(SqlCommon.CreateDataParameter("id", id));
            commandParameters.Add(SqlCommon.CreateDataParameter("userid", Context.UserID));
            DataSet ds = DbAccess.Query(sql, commandParameters);
            if (ds.Tables[0].Rows.Count > 0)
                return true;
            return false;
        }

        #endregion

        #region private members
        /// <summary>
        /// The ID comes from a time-based string rule on WF_BizflowRight's ID column, produced
        /// through the shared sqlCommon.
        /// </summary>
        private string NewID()
        {
            return sqlCommon.NewIDByRule("WF_BizflowRight", "ID", IncreaseRules.Time17String, null);
        }
        #endregion


       
    }
}
