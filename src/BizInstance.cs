/*
 * Builds T-SQL text by string concatenation for business entities, runs it through DbAccess.Query,
 * and returns DataSets or single values. Most list readers follow the same path. They resolve the
 * entity's primary BizData and build a SELECT plus the text from GetTableConnection. They then
 * merge the entity's configured filter, the caller's condition and the row-level clause from
 * GetSecurityFilter, and GetColumnCodesByNames rewrites column names into codes. GetSecurityFilter
 * reads the Context stored by SetContext, so SetContext has to run first; with no Context or no
 * rights list, no creator, role or organization clause is added. Values placed inside quoted
 * literals go through EscapeSqlValue, and several readers turn any query exception into a null
 * result.
 */
using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System;
using DataColumn = Pelleren.DataAccess.DataColumn;

namespace Pelleren.SqlServer
{
    /// <summary>
    /// T-SQL产业实例
    /// </summary>
    public partial class BizInstance : IBizInstance
    {
        /// <summary>
        /// 设置上下文环境
        /// </summary>
        /// <param name="Context"></param>
        public void SetContext(CurrentContext Context)
        {
            // Stores the caller context that GetSecurityFilter reads for user name, user and org
            // IDs, roles and rights. The same context object is then handed to the sqlCommon and
            // sysColumn helpers, so SQL built through them sees the same caller.
            this.Context = Context;
            this.sqlCommon.SetContext(this.Context);
            this.sysColumn.SetContext(this.Context);
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string EscapeSqlValue(object value)
        {
            // Doubles every single quote so the value can sit inside a T-SQL string literal, e.g.
            // O'Neil becomes O''Neil. Null stays null, which the string concatenation at the call
            // sites turns into empty text.
            return value == null ? null : value.ToString().Replace("'", "''");
        }

        /// <summary>
        /// 将逗号分隔的ID列表转换为IN子句中的字符串常量列表
        /// </summary>
        private static string MakeInList(string values)
        {
            // Null input yields an empty list text. An empty string instead splits into one empty
            // item and yields ''.
            if (values == null) return string.Empty;
            List<string> items = new List<string>();
            foreach (string part in values.Split(','))
            {
                string item = part.Trim();
                // Items already wrapped in quotes are unwrapped and their doubled quotes
                // collapsed, so the escaping below does not double them a second time; e.g. 'b''c'
                // becomes b'c and is then written back as 'b''c'.
                if (item.Length >= 2 && item.StartsWith("'") && item.EndsWith("'"))
                    item = item.Substring(1, item.Length - 2).Replace("''", "'");
                items.Add("'" + EscapeSqlValue(item) + "'");
            }
            // Example: a, 'b''c' ,d gives 'a','b''c','d', ready to be placed inside an IN (...)
            // list.
            return string.Join(",", items);
        }

        /// <summary>
        /// 根据业务实体ID获取数据集，为业务数据及相关业务数据
        /// </summary>
        /// <param name="bizEntityID">业务实体ID</param>
        /// <returns>数据集</returns>
        public DataSet GetData(string bizEntityID)
        {
            //先找到业务实体对应主业务数据和数据实体

            BizDataManager BizDataManager = new BizDataManager();
            // The primary BizData supplies the table alias bd.Name used by the filter and
            // ordering. An entity with no primary data returns null rather than an empty set.
            BizData bd = BizDataManager.GetPrimaryEntity(bizEntityID);
            if (bd == null) return null;

            //生成SELECT SQL
            string tsql = this.MakeSelectSQL(bd);

            // The filter joins the entity's configured filter, already translated to column codes,
            // with the security clause for the current caller. An empty result means no WHERE is
            // added.
            string newFilter = GetDataFilter(bizEntityID, bd.Name);
            if (!string.IsNullOrEmpty(newFilter))
                tsql = tsql + " WHERE " + newFilter;

            // Ordering comes from the BizData's own configured sort and is appended only when
            // non-empty.
            string order = BizDataManager.GetOrderBy(bd);
            if (!string.IsNullOrEmpty(order))
                tsql = tsql + " order by " + order;
            return DbAccess.Query(tsql);
        }

        /// <summary>
        /// 根据业务实体ID和条件获取一行指定列的数据
        /// </summary>
        /// <param name="bizEntityID">业务实体ID</param>
        /// <param name="valueField">数据列编码</param>
        /// <param name="displayField">显示字段</param>
        /// <returns>数据集</returns>
        public DataSet GetDataForTree(string bizEntityID, string valueField, string displayField)
        {

            // Same flow as GetData(bizEntityID), except that the SELECT list is built from the
            // given value and display fields for tree binding.
            BizDataManager BizDataManager = new BizDataManager();
            BizData bd = BizDataManager.GetPrimaryEntity(bizEntityID);
            if (bd == null) return null;

            string tsql = this.MakeSelectSQL(bd, valueField, displayField);

            string newFilter = GetDataFilter(bizEntityID, bd.Name);
            if (!string.IsNullOrEmpty(newFilter))
                tsql = tsql + " WHERE " + newFilter;

            string order = BizDataManager.GetOrderBy(bd);
            if (!string.IsNullOrEmpty(order))
                tsql = tsql + " order by " + order;
            return DbAccess.Query(tsql);

        }
        /// <summary>
        /// Returns the rows whose id has the same length as the id of the first row in id order,
        /// after applying the same filter as GetData. For example, if that first id is 001, only
        /// rows with three-character ids come back.
        /// </summary>
        public DataSet GetDataRoot(string bizEntityID)
        {
            //先找到业务实体对应主业务数据和数据实体

            BizDataManager BizDataManager = new BizDataManager();
            BizData bd = BizDataManager.GetPrimaryEntity(bizEntityID);
            if (bd == null) return null;

            //生成SELECT SQL
            string tsql = this.MakeSelectSQL(bd);

            string newFilter = GetDataFilter(bizEntityID, bd.Name);
            if (!string.IsNullOrEmpty(newFilter))
                tsql = tsql + " WHERE " + newFilter;

            // This first query sorts only by id so that row 0 holds the lowest id. The configured
            // ordering is applied later, to the second query only.
            string tsql2 = tsql + " order by " + bd.Name + ".id ";
            DataSet dataSetRoot = DbAccess.Query(tsql2);
            // With no visible rows, the id-ordered result is returned as is, an empty table, and
            // no second query is run.
            if (dataSetRoot.Tables[0].Rows.Count > 0)
            {
                // Whether a WHERE already exists decides between and and where, so the length test
                // joins the filter instead of producing a second WHERE. The ~ID~ column is read
                // from the first query's result.
                if (!string.IsNullOrEmpty(newFilter))
                    tsql = tsql + " and len(" + bd.Name + ".id)= len('" + EscapeSqlValue(dataSetRoot.Tables[0].Rows[0]["~ID~"].ToString()) + "') ";
                else
                    tsql = tsql + " where len(" + bd.Name + ".id)= len('" + EscapeSqlValue(dataSetRoot.Tables[0].Rows[0]["~ID~"].ToString()) + "') ";
                string order = BizDataManager.GetOrderBy(bd);
                if (!string.IsNullOrEmpty(order))
                    tsql = tsql + " order by " + order;
                return DbAccess.Query(tsql);
            }
            else
                return dataSetRoot;



        }

        /// <summary>
        /// Translates the configured entity filter from names to codes before calling
        /// GetSecurityFilter, so the clause that GetSecurityFilter appends is left untranslated.
        /// </summary>
        public string GetDataFilter(string bizEntityID, string dataEntityName)
        {
            BizEntityManager BizEntityManager = new BizEntityManager();
            //先取系统前台过虑服务
            string newFilter = GetColumnCodesByNames(bizEntityID, BizEntityManager.GetFilter(bizEntityID));

            return GetSecurityFilter(bizEntityID, dataEntityName, ref newFilter);


        }

        /// <summary>
        /// Same as the two-argument overload, but the supplied bcs dictionary is passed on to
        /// GetColumnCodesByNames for the translation.
        /// </summary>
        public string GetDataFilter(string bizEntityID, string dataEntityName, Dictionary<string, IList<Pelleren.DataAccess.BizColumn>> bcs)
        {
            BizEntityManager BizEntityManager = new BizEntityManager();
            //先取系统前台过虑服务
            string newFilter = GetColumnCodesByNames(bizEntityID, BizEntityManager.GetFilter(bizEntityID), bcs);

            return GetSecurityFilter(bizEntityID, dataEntityName, ref newFilter);
        }

        /// <summary>
        /// Appends a row-level restriction to filter, changing it in place through ref and also
        /// returning it, in a fixed precedence. Personal filters win outright. After them,
        /// IgnoreSecurity, 000-prefixed entities and a missing context or rights list leave the
        /// filter unchanged. Otherwise the role rights choose one of the creator, role-member or
        /// organization clauses.
        /// </summary>
        public string GetSecurityFilter(string bizEntityID, string dataEntityName, ref string filter)
        {
            BizEntityManager BizEntityManager = new BizEntityManager();
            BizEntityManager.SetContext(Context);
            // Personal filters are OR-ed together, so conditions A and B give (A) or (B).
            IList<PersonalFilter> personalfilter = BizEntityManager.GetCurrentPersonalFilter(bizEntityID);
            string filtermy = ""; 
            if (personalfilter.Count > 0)
            {
                foreach (PersonalFilter pft in personalfilter)
                {
                    if (filtermy == "")
                        filtermy = "(" + pft.Condition + ")";
                    else
                        filtermy = filtermy + " or (" + pft.Condition + ")";
                }
              
            }

                

            // When any personal filter exists, it is AND-ed onto filter, e.g. F and ((A) or (B)),
            // and returned at once. No user, role or organization clause is added after it.
            if (!string.IsNullOrEmpty(filtermy))
            {
                if (!string.IsNullOrEmpty(filter))
                    filter = filter + " and (" + filtermy + ")";
                else
                    filter = "(" + filtermy + ")";
                return filter;
            }


            // The entity record is read only after the personal filters, so an entity with
            // IgnoreSecurity still gets its personal filters.
            BizEntity be = BizEntityManager.Get(bizEntityID);
            //如果实体忽略了数据权限
            if( be.IgnoreSecurity )
            {
                return filter;
            }

            // All three flags start true and are cleared only by a RoleRight for this entity that
            // has the matching flag off. Several rights for the same entity therefore combine as
            // AND: one right with UserSecurity false clears it for all.
            bool userSecurity = true;//本人
            bool orgSecurity = true;//本组织
            bool roleSecurity = true;//授权

            //内置实体
            if (bizEntityID.Substring(0, 3) == "000")
                return filter;
            // As with the 000-prefixed entities just above, a missing context or rights list
            // leaves the filter unchanged.
            if (Context == null)
                return filter;
            if (Context.Right == null)
                return filter;
            // If no right names this entity, no restriction is applied. The flags are weighed only
            // for entities the caller has rights on.
            bool isCanRight = false;
            foreach (RoleRight rr in Context.Right)
            {

                if (rr.BizEntityID == bizEntityID)
                    isCanRight = true;
            }
            if (!isCanRight)
                return filter;
            foreach (RoleRight rr in Context.Right)
            {
                if (bizEntityID == rr.BizEntityID && !rr.UserSecurity)
                {
                    userSecurity = false;
                }
                if (bizEntityID == rr.BizEntityID && !rr.OrgSecurity)
                {
                    orgSecurity = false;
                }
                if (bizEntityID == rr.BizEntityID && !rr.RoleSecurity)
                {
                    roleSecurity = false;
                }
            }
            //如果本组织权限，则忽略本人权限
            if (orgSecurity)
                userSecurity = false;
            // An org right clears userSecurity, so the branches are tried in the order creator,
            // role, organization. With all three flags true, the role branch wins. The
            // organization branch runs only when roleSecurity is false and orgSecurity is true.
            if (userSecurity)
            {
                // Creator restriction: only rows whose createby equals the current user name.
                if (!string.IsNullOrEmpty(filter))
                    filter = filter + " and " + "[" + dataEntityName + "].createby='" + EscapeSqlValue(Context.UserName) + "'";
                else
                    filter = " [" + dataEntityName + "].createby='" + EscapeSqlValue(Context.UserName) + "'";
            }
            else if (roleSecurity)
            {
                // Role restriction: rows created by any user who holds the first role in
                // Context.RoleList.
                string roleUsersFilter = " ([" + dataEntityName + "].createby in (select username from base_user a inner join base_userrole b on a.userid=b.userid  where b.roleid = '" + EscapeSqlValue(Context.RoleList[0].RoleID) + "'))";
                if (filter != "")
                    filter = filter + " and " + roleUsersFilter;
                else
                    filter = roleUsersFilter;
            }
            else if (orgSecurity)
            {
                // Organization restriction. If the data entity has a column coded Org, rows are
                // matched on that org column. Otherwise they are matched on createby against users
                // found through the caller's organization.
                string orgUsers = "";
                // The Org column is looked up through the primary BizData's data entity when one
                // exists, else by the data entity code passed in.
                BizData bdmy = GetPrimaryBizData(bizEntityID);
                DataColumnManager dcManager = new DataColumnManager();
                Pelleren.DataAccess.DataColumn dcorg = null;
                if(bdmy!=null)
                 dcorg = dcManager.GetByCode(bdmy.DataEntityID, "Org");
               else
                {
                    dcorg = dcManager.GetByDataEntityCode(dataEntityName, "Org");
                }
                if(dcorg!=null)
                {
                    // First set: organizations listed in View_OrgUser under the caller's ORGID,
                    // each becoming an org = '...' term joined by or.
                    string newsql = "select distinct orgid from View_OrgUser  where p_orgid='" + EscapeSqlValue(Context.ORGID) + "' ";
                    DataSet newmy = DbAccess.Query(newsql);
                    for (int n = 0; n < newmy.Tables[0].Rows.Count; n++)
                    {
                        if (orgUsers == "")
                        {
                            orgUsers = " [" + dataEntityName + "].org ='" + EscapeSqlValue(newmy.Tables[0].Rows[n][0].ToString()) + "' ";
                        }
                        else
                        {
                            orgUsers = orgUsers + " or [" + dataEntityName + "].org ='" + EscapeSqlValue(newmy.Tables[0].Rows[n][0].ToString()) + "' ";

                        }
                    }
                    // Second set: organizations under any organization the user manages with
                    // datasecurity = 1. They are appended with or to the same list, so an
                    // organization returned by both queries appears twice.
                    newsql = "select distinct orgid from View_OrgUser   where p_orgid in (select orgid from base_usermanagingorg  where datasecurity=1 and userid='" + EscapeSqlValue(Context.UserID) + "' ) ";
                    newmy = DbAccess.Query(newsql);
                    for (int n = 0; n < newmy.Tables[0].Rows.Count; n++)
                    {
                        if (orgUsers == "")
                        {
                            orgUsers = " [" + dataEntityName + "].org ='" + EscapeSqlValue(newmy.Tables[0].Rows[n][0].ToString()) + "' ";
                        }
                        else
                        {
                            orgUsers = orgUsers + " or [" + dataEntityName + "].org ='" + EscapeSqlValue(newmy.Tables[0].Rows[n][0].ToString()) + "' ";

                        }
                    }
               
                }
                else
                {
                    // Without an Org column, the users taken are those whose organization id
                    // begins with OrgFullID, united with users of organizations the caller manages
                    // with datasecurity = 1. Each user becomes a createby term.
                    string orgUsersSql = "select username from base_user a inner join base_org b on a.orgid=b.orgid  where b.id like '" + EscapeSqlValue(Context.OrgFullID) + "%'  union select d.username from base_user a  left join base_usermanagingorg c on a.userid=c.userid  left join View_OrgUser d on c.orgid=d.p_orgid where a.userid='" + EscapeSqlValue(Context.UserID) + "' and c.datasecurity=1 ";
                    DataSet ds = DbAccess.Query(orgUsersSql);
                    for (int n = 0; n < ds.Tables[0].Rows.Count; n++)
                    {
                        if (orgUsers == "")
                        {
                            orgUsers = " [" + dataEntityName + "].createby ='" + EscapeSqlValue(ds.Tables[0].Rows[n][0].ToString()) + "' ";
                        }
                        else
                        {
                            orgUsers = orgUsers + " or [" + dataEntityName + "].createby ='" + EscapeSqlValue(ds.Tables[0].Rows[n][0].ToString()) + "' ";

                        }
                    }
                    
                }
                // The OR list is parenthesised so it binds as one term after and. An empty list
                // becomes (1=0), which matches no rows rather than leaving the data unrestricted.
                if (orgUsers != "")
                    orgUsers = "(" + orgUsers + ")";
                else
                    orgUsers = "(1=0)";
                if (!string.IsNullOrEmpty(filter))
                    filter = filter + " and " + orgUsers;
                else
                    filter = orgUsers;
            }
            return filter;
        }

        /// <summary>
        /// 根据业务实体ID和条件获取数据
        /// </summary>
        /// <param name="bizEntityID">业务实体ID</param>
        /// <param name="condition">条件</param>
        ///<param name="orderby">排序</param>
        /// <returns>数据集</returns>
        public DataSet GetDataByCondition(string bizEntityID, string condition, string orderby)
        {
            BizDataManager BizDataManager = new BizDataManager();
            BizData bd = BizDataManager.GetPrimaryEntity(bizEntityID);
            if (bd == null) return null;

            BizEntityManager BizEntityManager = new BizEntityManager();
            // Here the raw configured filter goes to GetSecurityFilter first, and the merged
            // condition is translated to column codes in one pass afterwards.
            string condition2 = BizEntityManager.GetFilter(bizEntityID);
            condition2 = GetSecurityFilter(bizEntityID, bd.Name, ref condition2);
            if (condition2 != "")
            {
                if (!string.IsNullOrEmpty(condition))
                    condition = "(" + condition2 + ") AND (" + condition + ")";
                else
                    condition = condition2;
            }
            // The whole merged condition, including the caller's own text, goes through
            // name-to-code translation.
            condition = GetColumnCodesByNames(bizEntityID, condition);
            string tsql = "";
            // GetTableConnection's text is placed after the SELECT list and before WHERE.
            if (!string.IsNullOrEmpty(condition))
                tsql = MakeSelectSQL(bd) + this.GetTableConnection(bizEntityID) + " WHERE " + condition;
            else
                tsql = MakeSelectSQL(bd) + this.GetTableConnection(bizEntityID);

            if (!string.IsNullOrEmpty(orderby))
            {
                // Order names are first redirected to related display columns by GetOrderString,
                // then translated to codes.
                orderby = GetOrderString(bd, orderby);
                tsql = tsql + " order by " + GetColumnCodesByNames(bizEntityID, orderby);
            }

            // Any query error is swallowed and reported as null, the same result as a missing
            // primary BizData.
            try
            {
                return DbAccess.Query(tsql);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Selects every column of the primary data and uses GetDataFilter for the filter. It also
        /// passes the final condition to GetTableConnection.
        /// </summary>
        public DataSet GetDataAllColumnByCondition(string bizEntityID, string condition, string orderby)
        {
            BizDataManager BizDataManager = new BizDataManager();
            BizData bd = BizDataManager.GetPrimaryEntity(bizEntityID);
            if (bd == null) return null;

            string condition2 = GetDataFilter(bizEntityID, bd.Name);
            if (!string.IsNullOrEmpty(condition2))
            {
                if (!string.IsNullOrEmpty(condition))
                    condition = "(" + condition2 + ") AND (" + condition + ")";
                else
                    condition = condition2;
            }
            condition = GetColumnCodesByNames(bizEntityID, condition);
            string tsql = "";
            if (!string.IsNullOrEmpty(condition))
                tsql = makeSelectSQLAllColumn(bd) + this.GetTableConnection(bizEntityID, condition) + " WHERE " + condition;
            else
                tsql = makeSelectSQLAllColumn(bd) + this.GetTableConnection(bizEntityID, condition);

            if (!string.IsNullOrEmpty(orderby))
            {
                orderby = GetOrderString(bd, orderby);
                tsql = tsql + " order by " + GetColumnCodesByNames(bizEntityID, orderby);
            }

            try
            {
                return DbAccess.Query(tsql);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 根据业务实体ID和条件获取数据的记录数
        /// </summary>
        /// <param name="bizEntityID">业务实体ID</param>
        /// <param name="condition">条件</param>
        /// <returns>记录数</returns>
        public DataSet GetRecordCountByCondition(string bizEntityID, string condition)
        {
            // Builds the count SELECT with the same filter merging as the list readers, but with
            // no ordering and without catching query errors.
            BizDataManager BizDataManager = new BizDataManager();
            BizData bd = BizDataManager.GetPrimaryEntity(bizEntityID);
            if (bd == null) return null;

            string condition2 = GetDataFilter(bizEntityID, bd.Name);
            if (!string.IsNullOrEmpty(condition2))
            {
                if (!string.IsNullOrEmpty(condition))
                    condition = "(" + condition2 + ") AND (" + condition + ")";
                else
                    condition = condition2;
            }
            condition = GetColumnCodesByNames(bizEntityID, condition);
            string tsql = "";
            if (!string.IsNullOrEmpty(condition))
                tsql = MakeSelectSQLForCount(bd) + this.GetTableConnection(bizEntityID) + " WHERE " + condition;
            else
                tsql = MakeSelectSQLForCount(bd) + this.GetTableConnection(bizEntityID);
            return DbAccess.Query(tsql);
        }



        /// <summary>
        /// 根据业务实体ID和条件获取数据
        /// </summary>
        /// <param name="bizEntityID">业务实体ID</param>
        /// <param name="condition">条件</param>
        ///<param name="orderby">排序</param>
        /// <returns>数据集</returns>
        public DataSet GetDataIDByCondition(string bizEntityID, string condition, string orderby, Dictionary<string, IList<Pelleren.DataAccess.BizColumn>> bcs, string select)
        {
            // The caller supplies both the SELECT text in select and the column dictionary bcs,
            // which is used to translate the filter and condition. The order clause is still
            // translated without bcs.
            BizDataManager BizDataManager = new BizDataManager();
            BizData bd = BizDataManager.GetPrimaryEntity(bizEntityID);
            if (bd == null) return null;

            string condition2 = GetDataFilter(bizEntityID, bd.Name, bcs);
            if (!string.IsNullOrEmpty(condition2))
            {
                if (!string.IsNullOrEmpty(condition))
                    condition = "(" + condition2 + ") AND (" + condition + ")";
                else
                    condition = condition2;
            }
            condition = GetColumnCodesByNames(bizEntityID, condition, bcs);
            string tsql = "";
            if (!string.IsNullOrEmpty(condition))
                tsql = select + this.GetTableConnection(bizEntityID) + " WHERE " + condition;
            else
                tsql = select + this.GetTableConnection(bizEntityID);

            if (!string.IsNullOrEmpty(orderby))
            {
                orderby = GetOrderString(bd, orderby);
                tsql = tsql + " order by " + GetColumnCodesByNames(bizEntityID, orderby);
            }

            try
            {
                return DbAccess.Query(tsql);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same as GetDataIDByCondition but without the configured and security filters: only the
        /// caller's condition is applied.
        /// </summary>
        public DataSet GetDataIDByConditionIgnoreFilter(string bizEntityID, string condition, string orderby, Dictionary<string, IList<Pelleren.DataAccess.BizColumn>> bcs, string select)
        {
            BizDataManager BizDataManager = new BizDataManager();
            BizData bd = BizDataManager.GetPrimaryEntity(bizEntityID);
            if (bd == null) return null;

            condition = GetColumnCodesByNames(bizEntityID, condition, bcs);
            string tsql = "";
            if (!string.IsNullOrEmpty(condition))
                tsql = select + this.GetTableConnection(bizEntityID) + " WHERE " + condition;
            else
                tsql = select + this.GetTableConnection(bizEntityID);

            if (!string.IsNullOrEmpty(orderby))
            {
                orderby = GetOrderString(bd, orderby);
                tsql = tsql + " order by " + GetColumnCodesByNames(bizEntityID, orderby);
            }

            try
            {
                return DbAccess.Query(tsql);
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// 根据业务实体ID和数据ID获取数据
        /// </summary>
        /// <param name="bizEntityID">业务实体ID</param>
        /// <param name="id">数据ID</param>
        /// <returns>数据集</returns>
        public DataSet GetDataByID(string bizEntityID, string id)
        {
            // Reads one row by id from the primary data with no configured or security filter.
            // Query errors give null.
            BizDataManager BizDataManager = new BizDataManager();
            BizData bd = BizDataManager.GetPrimaryEntity(bizEntityID);
            if (bd == null) return null;
            string tsql = MakeSelectSQL(bd) + this.GetTableConnection(bizEntityID) + " WHERE " + bd.Name + ".ID='" + EscapeSqlValue(id) + "'";
            try
            {
                return DbAccess.Query(tsql);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 根据查询语句获取数据
        /// </summary>
        /// <param name="Select">Select子句</param>
        /// <param name="From">From子句</param>
        /// <param name="condition">Where子句</param>
        /// <param name="orderby">Order子句</param>
        /// <returns>数据集</returns>
        public DataSet GetDataByCondition(string Select, string From, string condition, string orderby)
        {
            // Joins the given clauses verbatim, with no translation or filtering. Select and From
            // are concatenated with no separator, so one of them has to carry the space and the
            // FROM keyword.
            string tsql = "";
            if (!string.IsNullOrEmpty(condition))
                tsql = Select + From + " WHERE " + condition;
            else
                tsql = Select + From;
            if (!string.IsNullOrEmpty(orderby))
                tsql = tsql + " order by " + orderby;

            try
            {
                return DbAccess.Query(tsql);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Runs a grouped query and a totals query built from the same merged condition, then
        /// appends the first totals row to the grouped result table named Table.
        /// </summary>
        public DataSet GetDataForGroup(string bizEntityID, string condition, List<DataColumn> columns)
        {
            BizDataManager BizDataManager = new BizDataManager();
            BizData bd = BizDataManager.GetPrimaryEntity(bizEntityID);
            if (bd == null) return null;
            BizEntityManager BizEntityManager = new BizEntityManager();

            string filterCondition = BizEntityManager.GetFilter(bizEntityID);
            filterCondition = GetSecurityFilter(bizEntityID, bd.Name, ref filterCondition);
            if (!string.IsNullOrEmpty(filterCondition))
            {
                if (!string.IsNullOrEmpty(condition))
                    condition = "(" + filterCondition + ") AND (" + condition + ")";
                else
                    condition = filterCondition;
            }
            condition = GetColumnCodesByNames(bizEntityID, condition);
            string tsql = "";
            string sumsql = "";
            // makeSelectSQL returns the grouped SELECT and fills sumsql through its out parameter;
            // that text is run as the second query.
            tsql = this.makeSelectSQL(bd, columns, condition,out sumsql);

            try
            {

                DataSet newmy = DbAccess.Query(tsql);
                if (condition == "")
                    condition = " 1=1 ";
                DataSet newmys = DbAccess.Query(sumsql);

                // Rows[0] on an empty totals result throws, and the catch turns that into null.
                DataRow dr = newmys.Tables[0].Rows[0];
                SqlCommon.AddRow(newmy.Tables["Table"], dr);
                return newmy;

            }
            catch
            {
                return null;
            }


        }



        /// <summary>
        /// Applies only the caller's condition, with no configured or security filter. The SELECT
        /// is the text makeSelectSQL writes to its out parameter; its return value is not used.
        /// </summary>
        public DataSet GetDataByConditionIgnoreFilter(string bizEntityID, string condition, string orderby)
        {
            BizDataManager BizDataManager = new BizDataManager();
            BizData bd = BizDataManager.GetPrimaryEntity(bizEntityID);
            if (bd == null) return null;

            condition = GetColumnCodesByNames(bizEntityID, condition);
            string tsql = "";
            string onlyIDSelect = "";
            this.makeSelectSQL(bd,out onlyIDSelect);
            if (!string.IsNullOrEmpty(condition))
                tsql = onlyIDSelect + this.GetTableConnection(bizEntityID) + " WHERE " + condition;
            else
                tsql = onlyIDSelect + this.GetTableConnection(bizEntityID);

            try
            {

                DataSet newmy = DbAccess.Query(tsql);


                return newmy;
            }
            catch
            {
                return null;
            }


        }

        /// <summary>
        /// 根据业务实体ID和条件获取单个指定列的数据
        /// </summary>
        /// <param name="bizEntityID">业务实体ID</param>
        /// <param name="condition">条件</param>
        ///<param name="orderby">排序</param>
        /// <param name="columnNames">指定数据列编码</param>
        /// <returns>DataSet</returns>
        public DataSet GetDataByCondition(string bizEntityID, string condition, string orderby, List<string> columnNames)
        {
            // Selects only the named columns. When no orderby is given, the BizData's configured
            // order is used instead, also translated to column codes.
            BizDataManager BizDataManager = new BizDataManager();
            BizData bd = BizDataManager.GetPrimaryEntity(bizEntityID);
            if (bd == null) return null;

            BizEntityManager BizEntityManager = new BizEntityManager();
            string condition2 = BizEntityManager.GetFilter(bizEntityID);
            condition2 = GetSecurityFilter(bizEntityID, bd.Name, ref condition2);
            if (!string.IsNullOrEmpty(condition2))
            {
                if (!string.IsNullOrEmpty(condition))
                    condition = "(" + condition2 + ") AND (" + condition + ")";
                else
                    condition = condition2;
            }
            condition = GetColumnCodesByNames(bizEntityID, condition);
            string sql = "";
            BizEntity be = BizEntityManager.Get(bizEntityID);
            string tableConnection = "";
            // The final merged condition is passed to GetTableConnection, as in
            // GetDataAllColumnByCondition.
            tableConnection = GetTableConnection(bizEntityID, condition);
            if (condition != "")
            {
                sql = makeSelectSQL(bd, columnNames) + tableConnection + " WHERE " + condition;
            }
            else
            {
                sql = makeSelectSQL(bd, columnNames) + tableConnection;
            }
            string order = BizDataManager.GetOrderBy(bd);
            if (!string.IsNullOrEmpty(orderby))
            {
                orderby = GetOrderString(bd, orderby);
                sql = sql + " order by " + GetColumnCodesByNames(bizEntityID, orderby);
            }
            else
            {
                if (order != "")
                    sql = sql + " order by " + GetColumnCodesByNames(bizEntityID, order);
            }
            try
            {
                return DbAccess.Query(sql);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// For each column that refers to a related entity, rewrites [table].[column] in the order
        /// text to [column_RelatedEntityName].[DisplayColumnCode]; all other text is left as is.
        /// For example, [Order].[Customer] with RsEntityName Cust and display code Name becomes
        /// [Customer_Cust].[Name].
        /// </summary>
        private string GetOrderString(BizData bd, string order)
        {
            DataColumnManager dcMan = new DataColumnManager();
            DataEntityManager deMan = new DataEntityManager();
            IList<DataColumn> dcs = dcMan.GetAll(bd.DataEntityID);
            for (int n = 0; n < dcs.Count; n++)
            {
                if (dcs[n].RsEntity != "")
                {
                    order = order.Replace("[" + bd.Name + "]." + "[" + dcs[n].Name + "]", "[" + dcs[n].Name + "_" + dcs[n].RsEntityName + "]" + "." + "[" + dcs[n].RsDisplayColumnCode + "]");
                }
            }
            return order;
        }
        /// <summary>
        /// 根据业务实体ID和数据实体ID获取数据信息
        /// </summary>
        /// <param name="bizEntityID">业务实体ID</param>
        /// <param name="keyValue">数据实体ID</param>
        /// <returns>数据集</returns>
        public DataSet GetData(string bizEntityID, string keyValue)
        {
            // An empty primary BizData ID returns null. This reader applies no configured or
            // security filter.
            string bizDataID = GetPrimaryBizDataID(bizEntityID);
            if (bizDataID == "") return null;

            BizDataManager BizDataManager = new BizDataManager();
            BizData bizData = BizDataManager.Get(bizDataID);

            string tsql = MakeSelectSQL(bizData) + " where " + bizData.Name + ".id='" + EscapeSqlValue(keyValue) + "'";


            return DbAccess.Query(tsql);

        }
        /// <summary>
        /// Same id lookup as GetData(bizEntityID, keyValue), but with the print SELECT list.
        /// </summary>
        public DataSet GetDataForPrint(string bizEntityID, string keyValue)
        {
            string bizDataID = GetPrimaryBizDataID(bizEntityID);
            if (bizDataID == "") return null;

            BizDataManager BizDataManager = new BizDataManager();
            BizData bizData = BizDataManager.Get(bizDataID);
            string tsql = makeSelectForPrint(bizData) + " where " + bizData.Name + ".id='" + EscapeSqlValue(keyValue) + "'";
            return DbAccess.Query(tsql);
        }
        public DataSet GetDatasForPrint(string bizEntityID, string keyValue)
        {
            string bizDataID = GetPrimaryBizDataID(bizEntityID);
            if (bizDataID == "") return null;

            BizDataManager BizDataManager = new BizDataManager();
            BizData bizData = BizDataManager.Get(bizDataID);
            // keyValue is a comma-separated id list, which MakeInList turns into quoted IN items.
            string tsql = makeSelectForPrint(bizData) + " where [" + bizData.Name + "].id in (" + MakeInList(keyValue) + ")";



            return DbAccess.Query(tsql);
        }
        /// <summary>
        /// 根据主数据得到该主数据的所有字段
        /// </summary>
        /// <param name="bizData">主数据</param>
        /// <param name="keyValue"></param>
        /// <returns>数据集</returns>
        public DataSet GetDataAllColumn(BizData bizData, string keyValue)
        {
            if (bizData == null) return null;
            Dictionary<string, DataColumn> dcs = new Dictionary<string, DataColumn>();
            // The dictionary filled by makeSelectSQLForValue is not used here; only the query text
            // is.
            string tsql = makeSelectSQLForValue(bizData, out dcs) + " where " + bizData.Name + ".id='" + EscapeSqlValue(keyValue) + "'";


            return DbAccess.Query(tsql);
        }
        public DataSet GetDataAllColumnName(BizData bizData, string keyValue, string select)
        {

            // select has to contain the FROM part already; only the id condition on bizData.Name
            // is appended.
            string tsql = select + " where " + bizData.Name + ".id='" + EscapeSqlValue(keyValue) + "'";


            return DbAccess.Query(tsql);

        }
        public DataSet GetDataAllColumnName(BizData bizData, string keyValue)
        {

            string tsql = makeSelectSQLAllColumn(bizData) + " where " + bizData.Name + ".id='" + EscapeSqlValue(keyValue) + "'";


            return DbAccess.Query(tsql);

        }
        public DataSet GetDataAllColumnNameByCondition(BizData bizData, string condition)
        {
            // An empty condition becomes 1=1 so the WHERE clause stays valid.
            if (condition == "") condition = " 1=1 ";
            condition = GetColumnCodesByNames(bizData.BizEntityID, condition);
            string tsql = makeSelectSQLAllColumn(bizData) + " where " + condition;


            return DbAccess.Query(tsql);
        }
        public DataSet GetDataAllColumnNameByConditionForAlert(BizData bizData, string condition)
        {
            if (condition == "") condition = " 1=1 ";
            condition = GetColumnCodesByNames(bizData.BizEntityID, condition);
            // The caller's translated condition is wrapped in parentheses so the filters ANDed on
            // below bind to all of it.
            condition = " ( "+condition+" ) ";
            string tsql = makeSelectSQLAllColumnForAlert(bizData) + " where " + condition;
            BizEntityManager BizEntityManager = new BizEntityManager();
            //先取系统前台过虑服务
            string newFilter = BizEntityManager.GetFilter(bizData.BizEntityID);
            //再取业务实体相关服务方法
       
            GetSecurityFilter(bizData.BizEntityID, bizData.Name, ref newFilter);
            // Here the security clause is translated as well, since translation runs after
            // GetSecurityFilter.
            newFilter = GetColumnCodesByNames(bizData.BizEntityID, newFilter);
            if (!string.IsNullOrEmpty(newFilter))
                tsql = tsql + " and " + newFilter;
            return DbAccess.Query(tsql);
        }
        public DataSet GetDataForExport(string bizDataID, string keyValue)
        {
            if (bizDataID == "") return null;
            BizDataManager BizDataManager = new BizDataManager();
            BizData bizData = BizDataManager.Get(bizDataID);
            // Reads all columns of the table named by the data entity code directly, with NOLOCK,
            // by id. An empty bizDataID returns null.
            string tsql = "select * from " + bizData.DataEntityCode + " WITH(NOLOCK) where id='" + EscapeSqlValue(keyValue) + "'";
            return DbAccess.Query(tsql);
        }



        /// <summary>
        /// 根据业务实体ID和数据实体ID获取指定字段的数据信息
        /// </summary>
        /// <param name="bizEntityID">业务实体ID</param>
        /// <param name="keyValue">数据实体ID</param>
        /// <param name="fieldName">指定资料字段</param>
        /// <returns>数据集</returns>
        public object GetDataField(string bizEntityID, string keyValue, string fieldName)
        {
            // Fills a text template. Each [Primary].[Column] reference is replaced by that
            // column's value in the row with id keyValue, with booleans shown as 是 or 否, and
            // {{...}} blocks are expanded once per detail row. With no primary data, the template
            // comes back unchanged.
            BizDataManager BizDataManager = new BizDataManager();
            BizData bd = BizDataManager.GetPrimaryEntity(bizEntityID);
            if (bd == null) return fieldName;
            Dictionary<string, DataColumn> dcs = new Dictionary<string, DataColumn>();

            string tsql = makeSelectSQLAllColumn(bd, out dcs) + " where " + bd.Name + ".id='" + EscapeSqlValue(keyValue) + "'";


            DataSet ds = DbAccess.Query(tsql);
            for (int n = 0; n < ds.Tables[0].Columns.Count; n++)
            {
                // dcs maps result column names to DataColumn entries. Only mapped columns are
                // substituted, and only when the row exists.
                if (dcs.ContainsKey(ds.Tables[0].Columns[n].ColumnName)
                    && ds.Tables[0].Rows.Count > 0)
                {
                    string newvalue = ds.Tables[0].Rows[0][n].ToString();
                    if (dcs[ds.Tables[0].Columns[n].ColumnName].DataType == DataTypes.Boolean)
                    {
                        // A boolean reading true becomes 是; anything else, including an empty
                        // value, becomes 否.
                        if (newvalue.ToLower() == "true")
                            newvalue = "是";
                        else
                            newvalue = "否";
                    }
                    fieldName = fieldName.Replace("[" + bd.Name + "].[" + dcs[ds.Tables[0].Columns[n].ColumnName].Name + "]", newvalue);
                }
            }

            // Each non-primary BizData, in the order GetAll returns them, takes the first
            // remaining {{...}} block. So the n-th detail entity fills the n-th block, and the
            // loop stops once no block is left.
            if (fieldName.Contains("{{"))
            {
                IList<BizData> bds = BizDataManager.GetAll(bizEntityID);
                foreach (BizData bdlowlevel in bds)
                {
                    if (!bdlowlevel.IsPrimary)
                    {
                        string dataModel = "";
                        int nIndex = fieldName.IndexOf("{{");
                        if (nIndex < 0) break;
                        dataModel = fieldName.Substring(nIndex + 2);
                        nIndex = dataModel.IndexOf("}}");
                        // If }} is missing, nIndex is -1 and Math.Max makes the model empty. An
                        // empty model causes no replacement below, so the same block is found
                        // again by the next detail entity.
                        dataModel = dataModel.Substring(0, Math.Max(nIndex, 0));

                        DataSet dsSub = GetSubDataForDisplay(bizEntityID, bdlowlevel, keyValue);
                        string dataDisplay = "";
                        // The model is copied per detail row and its [Detail].[Caption] references
                        // are filled from that row's cells. The filled copies are concatenated, so
                        // two rows give the model text twice, each with its own values.
                        for (int n = 0; n < dsSub.Tables[0].Rows.Count; n++)
                        {
                            string dataModel1 = dataModel;
                            for (int k = 0; k < dsSub.Tables[0].Columns.Count; k++)
                            {
                                string dataDisplaySub = dsSub.Tables[0].Rows[n][k].ToString();
                                // Cell text true or false, in any case, becomes 是 or 否; other
                                // values are used as they are.
                                if (dataDisplaySub.ToLower() == "true")
                                    dataDisplaySub = "是";
                                if (dataDisplaySub.ToLower() == "false")
                                    dataDisplaySub = "否";
                                dataModel1 = dataModel1.Replace("[" + bdlowlevel.Name + "].[" + dsSub.Tables[0].Columns[k].Caption + "]", dataDisplaySub);
                            }
                            dataDisplay = dataDisplay + dataModel1;
                        }
                        if (dataModel != "")
                            fieldName = fieldName.Replace("{{" + dataModel + "}}", dataDisplay);
                    }
                }
            }
            return fieldName;
        }

        /// <summary>
        /// Like GetDataField, but references use the business entity name as [EntityName].[Column],
        /// values are inserted without boolean translation, and no {{...}} blocks are expanded.
        /// </summary>
        public object GetDataFieldForBizflow(string bizEntityID, string keyValue, string fieldName)
        {
            BizDataManager BizDataManager = new BizDataManager();
            BizData bd = BizDataManager.GetPrimaryEntity(bizEntityID);
            if (bd == null) return fieldName;
            BizEntityManager BizEntityManager = new BizEntityManager();
            BizEntity be = BizEntityManager.Get(bizEntityID);

            Dictionary<string, DataColumn> dcs = new Dictionary<string, DataColumn>();
            string tsql = makeSelectSQLAllColumn(bd, out dcs) + " where " + bd.Name + ".id='" + EscapeSqlValue(keyValue) + "'";


            DataSet ds = DbAccess.Query(tsql);
            for (int n = 0; n < ds.Tables[0].Columns.Count; n++)
            {
                if (dcs.ContainsKey(ds.Tables[0].Columns[n].ColumnName)
                    && ds.Tables[0].Rows.Count > 0)
                    fieldName = fieldName.Replace("[" + be.Name + "].[" + dcs[ds.Tables[0].Columns[n].ColumnName].Name + "]", ds.Tables[0].Rows[0][n].ToString());
            }
            return fieldName;
        }
        /// <summary>
        /// Returns one cell: the card column whose Name matches dc.Name, read by id from the
        /// primary data entity's table. It returns null when there is no primary data or keyValue
        /// is empty, and an empty string when no row has that id.
        /// </summary>
        public object GetData(string bizEntityID, string keyValue, DataColumn dc)
        {
            //查找出业务实体的所有主数据字段在cardList中
            IList<BizColumn> bizColumnsInCardList = GetPrimaryDataColumnInCard(bizEntityID);
            BizDataManager BizDataManager = new BizDataManager();
            BizData bizData = BizDataManager.Get(GetPrimaryBizDataID(bizEntityID));
            if (bizData == null || string.IsNullOrEmpty(keyValue)) return null;
            string dataEntityID = bizData.DataEntityID;
            string select = "";
            for (int n = 0; n < bizColumnsInCardList.Count; n++)
            {
                if (bizColumnsInCardList[n].Name == dc.Name)
                {
                    // The column is selected by its code and aliased to its display name. Only the
                    // first match is used.
                    select = "SELECT [" + bizColumnsInCardList[n].Code + "] AS [" + bizColumnsInCardList[n].Name + "]";
                    break;
                }
            }
            select = select + " FROM " + GetDataEntityCode(dataEntityID) + "  WITH(NOLOCK) WHERE ID='" + EscapeSqlValue(keyValue) + "'";
            DataSet ds = DbAccess.Query(select);
            if (ds.Tables[0].Rows.Count > 0)
                return ds.Tables[0].Rows[0][0];
            else
                return "";
        }

        //根据一个字段名，取出该表中一行的值
        public object GetData(string bizEntityID, string keyValue, string columnCode)
        {
            IList<BizColumn> bizColumnsInCardList = GetPrimaryDataColumnInCard(bizEntityID);
            BizDataManager BizDataManager = new BizDataManager();
            BizData bizData = BizDataManager.Get(GetPrimaryBizDataID(bizEntityID));
            if (bizData == null) return null;
            string dataEntityID = bizData.DataEntityID;
            // columnCode is inserted into the SELECT as given, so it is not translated or quoted.
            string select = "SELECT " + columnCode;
            select = select + " FROM " + GetDataEntityCode(dataEntityID) + "  WITH(NOLOCK) WHERE ID='" + EscapeSqlValue(keyValue) + "'";
            DataSet ds = DbAccess.Query(select);
            if (ds.Tables[0].Rows.Count > 0)
            {
                // Binary cell values are decoded as UTF-8 text, other values are returned as
                // stored, and a missing row gives an empty string.
                if (ds.Tables[0].Rows[0][0] is byte[])
                {
                    return System.Text.Encoding.UTF8.GetString((byte[])ds.Tables[0].Rows[0][0]);
                }
                else
                    return ds.Tables[0].Rows[0][0];
            }
            else
                return "";
        }
    }
}
