/*
 * Reads business-entity metadata: the Base_BizEntity row and its filter, plus the current user's
 * personal filters and custom property values. Each read runs one parameterised query through
 * DbAccess.Query, and any null argument is sent as an empty string. The per-user reads key on
 * Context.UserID. Until SetContext is called, they use the default context, whose UserID is empty,
 * so they match only rows stored with an empty user.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;

namespace Pelleren.SqlServer
{
    /// <summary>
    /// 业务实体: the Base_BizEntity row, its data filter, per-user custom properties and personal filters.
    /// </summary>
    public class BizEntityManager
    {
        /// <summary>
        /// SetContext replaces this object rather than copying it, so later changes the caller
        /// makes to that context are seen here.
        /// </summary>
        private CurrentContext Context = new CurrentContext();

        public void SetContext(CurrentContext Context)
        {
            this.Context = Context;
        }

        public BizEntity Get(string bizEntityID)
        {
            string sql = "SELECT * FROM Base_BizEntity WHERE ID=@id";
            ArrayList ps = new ArrayList();
            ps.Add(SqlCommon.CreateDataParameter("id", bizEntityID ?? ""));
            DataSet ds = DbAccess.Query(sql, ps);
            if (ds.Tables[0].Rows.Count == 0)
                return null;
            return CreateBizEntity(ds.Tables[0].Rows[0]);
        }

        /// <summary>
        /// 系统过滤条件: the entity's own filter, written as [表].[列]; "" when none.
        /// </summary>
        public string GetFilter(string bizEntityID)
        {
            string sql = "SELECT Filter FROM Base_BizEntity WHERE ID=@id";
            ArrayList ps = new ArrayList();
            ps.Add(SqlCommon.CreateDataParameter("id", bizEntityID ?? ""));
            DataSet ds = DbAccess.Query(sql, ps);
            if (ds.Tables[0].Rows.Count == 0)
                return "";
            // This returns the first column of the first row as text. A NULL Filter comes back as
            // DBNull, whose ToString gives "", the same result as a missing row.
            return ds.Tables[0].Rows[0][0].ToString();
        }

        /// <summary>
        /// 当前用户的前置过滤条件
        /// </summary>
        public IList<PersonalFilter> GetCurrentPersonalFilter(string bizEntityID)
        {
            List<PersonalFilter> list = new List<PersonalFilter>();
            // Rows come back ordered by ID. Only Condition is read, so the other PersonalFilter
            // members keep their defaults.
            string sql = "SELECT Condition FROM Base_PersonalFilter WHERE BizEntityID=@bizEntityID and UserID=@userID order by ID";
            ArrayList ps = new ArrayList();
            ps.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID ?? ""));
            ps.Add(SqlCommon.CreateDataParameter("userID", Context.UserID ?? ""));
            DataSet ds = DbAccess.Query(sql, ps);
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                PersonalFilter filter = new PersonalFilter();
                filter.Condition = dr["Condition"].ToString();
                list.Add(filter);
            }
            return list;
        }

        /// <summary>
        /// 用户对业务实体的定制属性 (Base_BizEntityCustom, per user as UserManager.CopyCustom copies it); null when not set.
        /// </summary>
        public BizEntityCustom GetBizEntityCustom(string bizEntityID, string propertyName)
        {
            string sql = "SELECT PropertyValue FROM Base_BizEntityCustom WHERE BizEntityID=@bizEntityID and UserID=@userID and PropertyName=@propertyName";
            ArrayList ps = new ArrayList();
            ps.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID ?? ""));
            ps.Add(SqlCommon.CreateDataParameter("userID", Context.UserID ?? ""));
            ps.Add(SqlCommon.CreateDataParameter("propertyName", propertyName ?? ""));
            DataSet ds = DbAccess.Query(sql, ps);
            if (ds.Tables[0].Rows.Count == 0)
                return null;
            BizEntityCustom custom = new BizEntityCustom();
            custom.PropertyValue = ds.Tables[0].Rows[0][0].ToString();
            return custom;
        }

        /// <summary>
        /// The method is static and needs no context, so it can build an entity from any row
        /// carrying these columns. A row without one of them throws from the DataRow indexer.
        /// </summary>
        public static BizEntity CreateBizEntity(DataRow dr)
        {
            BizEntity bizEntity = new BizEntity();
            bizEntity.ID = dr["ID"].ToString();
            bizEntity.Name = dr["BizEntityName"].ToString();
            // A bit column arrives as a bool whose ToString is "True" or "False", and DBNull gives
            // "". So only a stored true sets a flag.
            bizEntity.IgnoreSecurity = dr["IgnoreSecurity"].ToString() == "True";
            bizEntity.OnlyOwnerChange = dr["OnlyOwnerChange"].ToString() == "True";
            bizEntity.OnlyOwnerDelete = dr["OnlyOwnerDelete"].ToString() == "True";
            bizEntity.ListWithSubData = dr["ListWithSubData"].ToString() == "True";
            int bizClass;
            // If TryParse fails, bizClass stays 0 and the result is BizClasses.Default; for
            // example, "1" gives Data. The cast does not check range, so 7 becomes an unnamed enum
            // value.
            int.TryParse(dr["BizClass"].ToString(), out bizClass);
            bizEntity.BizClass = (BizClasses)bizClass;
            return bizEntity;
        }
    }
}
