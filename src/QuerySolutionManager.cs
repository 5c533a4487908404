/*
 * Stores saved query solutions in Base_QuerySolution: a name, business entity, filter and order
 * conditions, default and private flags, and an owner. Every statement uses parameters run through
 * DbAccess. Insert and Update write the row and, when it is marked as default, call SetDefault to
 * clear the flag on other solutions of the same entity. Read methods turn rows into QuerySolution
 * objects through CreateQS. Insert and GetDefaultSolution take the user id from the context given
 * to SetContext. Write methods catch errors and return "" or false, while read methods let them
 * propagate.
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
    public class QuerySolutionManager : IQuerySolutionManager
    {
        /// <summary>
        /// Its UserID becomes the owner in Insert and the user filter in GetDefaultSolution.
        /// Without SetContext, the default instance is used.
        /// </summary>
        private CurrentContext Context = new CurrentContext();
        private SqlCommon sqlCommon = new SqlCommon();

        #region IQuerySolutionManager 成员

        public void SetContext(CurrentContext Context)
        {
            this.Context = Context;
            sqlCommon.SetContext(Context);
        }

        public string Insert(QuerySolution query)
        {
            // The new querysolutionid comes from SqlCommon's rule-based generator, using the Day
            // increase rule and no column list.
            string id = sqlCommon.NewIDByRule("Base_QuerySolution", "querysolutionid", IncreaseRules.Day, (IList<Pelleren.DataAccess.DataColumn>)null);
            string sql = "INSERT INTO Base_QuerySolution (QuerySolutionID,QuerySolutionName,BizEntityID,isdefault,isprivate,condition,ordercondition,userid) values ("
                + "@id,@name,@bizEntityID,@isDefault,@isPrivate,@condition,@orderCondition,@userID)";
            try
            {
                ArrayList sqlParamList = new ArrayList();
                sqlParamList.Add(SqlCommon.CreateDataParameter("id", id));
                // Null strings are stored as empty strings, and the boolean flags as 1 or 0.
                sqlParamList.Add(SqlCommon.CreateDataParameter("name", query.Name ?? ""));
                sqlParamList.Add(SqlCommon.CreateDataParameter("bizEntityID", query.BizEntityID ?? ""));
                sqlParamList.Add(SqlCommon.CreateDataParameter("isDefault", query.IsDefault ? 1 : 0));
                sqlParamList.Add(SqlCommon.CreateDataParameter("isPrivate", query.IsPrivate ? 1 : 0));
                sqlParamList.Add(SqlCommon.CreateDataParameter("condition", query.Condition ?? ""));
                sqlParamList.Add(SqlCommon.CreateDataParameter("orderCondition", query.OrderCondition ?? ""));
                sqlParamList.Add(SqlCommon.CreateDataParameter("userID", Context.UserID ?? ""));
                DbAccess.Execute(sql, sqlParamList);
                // SetDefault runs as a separate execution after the insert. Its false result is
                // not checked, so Insert still returns the id if clearing other defaults fails.
                if (query.IsDefault)
                {
                    SetDefault(query.BizEntityID, id);
                }
                return id;
            }
            catch
            {
                return "";
            }
        }

        public bool Update(QuerySolution query)
        {
            // BizEntityID and userid are not changed by this statement, so a solution keeps its
            // entity and owner.
            string sql = "UPDATE Base_QuerySolution SET " +
            " querysolutionname=@name,isdefault=@isDefault, isprivate=@isPrivate" +
            ",condition=@condition,ordercondition=@orderCondition WHERE querysolutionid=@id";
            try
            {
                ArrayList sqlParamList = new ArrayList();
                sqlParamList.Add(SqlCommon.CreateDataParameter("name", query.Name ?? ""));
                sqlParamList.Add(SqlCommon.CreateDataParameter("isDefault", query.IsDefault ? 1 : 0));
                sqlParamList.Add(SqlCommon.CreateDataParameter("isPrivate", query.IsPrivate ? 1 : 0));
                sqlParamList.Add(SqlCommon.CreateDataParameter("condition", query.Condition ?? ""));
                sqlParamList.Add(SqlCommon.CreateDataParameter("orderCondition", query.OrderCondition ?? ""));
                sqlParamList.Add(SqlCommon.CreateDataParameter("id", query.ID ?? ""));
                DbAccess.Execute(sql, sqlParamList);
                // SetDefault uses query.BizEntityID from the object, which is not written here, so
                // it must match the stored entity of the row.
                if (query.IsDefault)
                {
                    SetDefault(query.BizEntityID, query.ID);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool Delete(string id)
        {
            // Returns true whenever Execute does not throw, without checking how many rows were
            // removed.
            string sql = "DELETE FROM  Base_QuerySolution WHERE QuerySolutionID=@id";
            try
            {
                ArrayList list = new ArrayList();
                list.Add(SqlCommon.CreateDataParameter("id", id));
                DbAccess.Execute(sql, list);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public IList<QuerySolution> GetPubQuerySolution(string bizEntityID)
        {
            List<QuerySolution> list = new List<QuerySolution>();
            // Returns only public solutions of the entity, whatever their owner, ordered by id.
            string sql = "SELECT * FROM Base_querysolution where bizentityid=@bizEntityID and isprivate=0 order by querysolutionid";
            ArrayList sqlParamList=new ArrayList();
            sqlParamList.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
            DataSet ds = DbAccess.Query(sql,sqlParamList);
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow dr = ds.Tables[0].Rows[i];
                QuerySolution q = CreateQS(dr);
                list.Add(q);
            }
            return list;
        }

        private static QuerySolution CreateQS(DataRow dr)
        {
            // A flag is true only when its value prints as "True", as a bit column does. Any other
            // text, including the empty text of DBNull, gives false.
            bool bIsDefault = dr["IsDefault"].ToString() == "True" ? true : false;
            bool bIsPrivate = dr["isPrivate"].ToString() == "True" ? true : false;
            QuerySolution q = new QuerySolution(dr["QuerySolutionID"].ToString(), dr["QuerySolutionName"].ToString(), dr["BizEntityID"].ToString(), bIsDefault, bIsPrivate, dr["condition"].ToString(), dr["ordercondition"].ToString(), dr["userid"].ToString());
            return q;
        }

        public IList<QuerySolution> GetPrivateQuerySolution(string bizEntityID, string userID)
        {
            List<QuerySolution> list = new List<QuerySolution>();
            // Only the given user's private solutions are returned, in no set order.
            string sql = "SELECT * FROM Base_querysolution  where bizentityid=@bizEntityID and isprivate=1 and userid=@userID";
            
            ArrayList sqlParamList=new ArrayList();
            sqlParamList.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
            sqlParamList.Add(SqlCommon.CreateDataParameter("userID", userID));

            DataSet ds = DbAccess.Query(sql, sqlParamList);
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow dr = ds.Tables[0].Rows[i];
                QuerySolution q = CreateQS(dr);
                list.Add(q);
            }
            return list;
        }

        public QuerySolution Get(string id)
        {
            // A null or empty id returns null without querying.
            if (String.IsNullOrEmpty(id))
                return null;
            string sql = "SELECT * FROM Base_querysolution where QuerySolutionid=@id ";

            ArrayList sqlParamList = new ArrayList();
            sqlParamList.Add(SqlCommon.CreateDataParameter("id", id));

            DataSet ds = DbAccess.Query(sql, sqlParamList);
            // An id with no matching row makes Rows[0] throw rather than return null.
            DataRow dr = ds.Tables[0].Rows[0];
            return CreateQS(dr);
        }



        public bool SetDefault(string bizEntityID, string id)
        {


            // The first statement clears the flag on every other solution of the entity, public or
            // private and whoever owns it, and the second sets it on this id. For example, with A
            // marked default and B not, SetDefault(entity, B) leaves A at 0 and B at 1.
            string[] sql = new string[2];
            sql[0] = "" +
            " UPDATE Base_querysolution SET isdefault=0 where bizentityid=@bizEntityID and  QuerySolutionid<>@id ";

            sql[1] = "" +
            " UPDATE Base_querysolution SET isdefault=1 where QuerySolutionid=@id ";

            try
            {
                ArrayList sqlParamList = new ArrayList();
                sqlParamList.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
                sqlParamList.Add(SqlCommon.CreateDataParameter("id", id));

                // Both statements run in one call and share the same two parameters.
                DbAccess.Execute(sql, sqlParamList);
                return true;
            }
            catch
            {
                return false;
            }

        }

        public bool CancelDefault(string bizEntityID, string id)
        {
            // The flag is cleared only when both the entity and the id match. A mismatched entity
            // changes nothing, but the method still returns true.
            string sql = "" +
                " UPDATE Base_querysolution SET isdefault=0  where bizentityid=@bizEntityID and  QuerySolutionid=@id ";

            try
            {
                ArrayList sqlParamList = new ArrayList();
                sqlParamList.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
                sqlParamList.Add(SqlCommon.CreateDataParameter("id", id));

                DbAccess.Execute(sql, sqlParamList);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public QuerySolution GetDefaultSolution(string bizEntityID)
        {
            //自定义的优先,isprivate desc
            string sql = "SELECT * FROM Base_querysolution where bizentityid=@bizEntityID and isdefault=1 and ((isprivate=1 and userid=@userID) or isprivate=0) order by isprivate desc";

            ArrayList sqlParamList = new ArrayList();
            sqlParamList.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
            // Without a context user id, this matches private rows stored with an empty userid,
            // which Insert writes when the context had none.
            sqlParamList.Add(SqlCommon.CreateDataParameter("userID", Context.UserID ?? ""));

            DataSet ds = DbAccess.Query(sql, sqlParamList);
            // Several defaults can match, such as a public one and the user's private one. The
            // first row after sorting, private first, is returned, and null when none match.
            if (ds.Tables[0].Rows.Count > 0)
            {
                DataRow dr = ds.Tables[0].Rows[0];
                QuerySolution q = CreateQS(dr);
                return q;
            }
            return null;
        }

        #endregion
    }
}
