/*
 * Builds SQL Server statements as text for list views, searches and record history, and runs them
 * through DbAccess. The metadata managers supply the table, column and join codes that each
 * statement needs. Per-user "focus" rows live in base_bizentityfocus, keyed by business entity,
 * record key and user. GetMyFocus first applies the user's auto-focus rules through AddFocus and
 * CancelFocus, then reads that table. List queries are paged by the dbo.p_show procedure or by a
 * NOT IN page query. Deletion marks written by AddMarkOnDeleting are read back by GetUpdateMark
 * from base_dataentitymark.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using Pelleren.DataAccess;
using DataColumn = Pelleren.DataAccess.DataColumn;
using Pelleren.DatabaseProvider;

namespace Pelleren.SqlServer
{
    public partial class BizInstance : IBizInstance
    {
        #region IBizInstance 成员

        // 加载关注数据
        public DataSet GetMyFocus(string bizEntityID, string condition, string orderby, int pageSize, int currentPage, out int totalRecord, out int realRecord)
        {
            //加载自动关注数据
            string sql = "select * from base_autofocusrule where userid='" + Context.UserID + "' ";
            // Each rule row supplies a bizentityid, a focusCondition filter and a focustype. These
            // rows decide which records are added to or removed from the user's focus before the
            // list is read.
            DataSet ds  =  DbAccess.Query(sql);

            // The counter is advanced by hand on both the skip path and the normal path. Removing
            // either increment would make the loop spin forever on that row.
            int i = 0;
            while (i < ds.Tables[0].Rows.Count)
            {
                // The bizEntityID parameter is overwritten here and again further down, so the
                // value the caller passed is not used in the statements this method builds.
                bizEntityID = ds.Tables[0].Rows[i]["bizentityid"].ToString();
                string filter = ds.Tables[0].Rows[i]["focusCondition"].ToString();

                // A rule with an empty condition is skipped and changes nothing.
                if (filter=="")
                {
                    i++;
                    continue;
                }
                
                // The rule's filter is run against its entity, and the ~ID~ column of every
                // matching row becomes a key to add or remove.
                DataSet filterData = GetDataByCondition(bizEntityID, filter, "");
                List<string> keyValues = new List<string>();
                for (int j = 0; j < filterData.Tables[0].Rows.Count; j++)
                {
                    DataRow dr = filterData.Tables[0].Rows[j];
                    keyValues.Add(dr["~ID~"].ToString());
                }

                // A focustype of "1" adds focus for the matched keys; any other value removes
                // them. AddFocus inserts only keys not already stored, so running the same rule
                // again adds no second row for a stored key.
                if (ds.Tables[0].Rows[i]["focustype"].ToString() == "1")
                    AddFocus(bizEntityID, keyValues);
                else
                    CancelFocus(bizEntityID, keyValues);

                i++;
            }


            // 所有业务实体
            sql = "select distinct a.bizentityid,bizentityname from base_bizentityfocus a left join base_bizentity b on a.bizentityid=b.id where userid='" + Context.UserID + "'";
            // This lists each distinct entity the user has focus rows for. The left join supplies
            // its name when one exists.
            ds = DbAccess.Query(sql);
            BizDataManager bdManager = new BizDataManager();
            sql = "";

            // One select is built per entity and the selects are combined with UNION, which also
            // drops duplicate rows. Each member gets its own inner join to base_bizentityfocus,
            // restricted to that entity and user, so only focused records appear.
            for (int index = 0; index < ds.Tables[0].Rows.Count; index++)
            {
                bizEntityID = ds.Tables[0].Rows[index][0].ToString();

                // 获得BizData
                BizData bd = bdManager.GetPrimaryEntity(bizEntityID);
                // An entity with no primary BizData contributes no union member.
                if (bd == null)
                    continue;

                IList<BizColumn> bcList = GetPrimaryDataColumnInList(bizEntityID);

                // The first member starts the statement and later ones are prefixed with "union ".
                // Because the join text is appended after each new member, it always binds to the
                // select just added.
                if (sql == "")
                    sql = MakeSelectSQLForFocus(bd);
                else
                    sql = sql + "union " + MakeSelectSQLForFocus(bd);

                sql = sql + " inner join base_bizentityfocus on " + bd.Name + ".id=base_bizentityfocus.keyvalue and base_bizentityfocus.bizentityid='" + bizEntityID + "' and base_bizentityfocus.userid='" + Context.UserID + "'";

                DataSet ds2 = DbAccess.Query(sql);
            }

            // The sort is appended after the last union member, so it orders the combined result
            // and must name columns that every member exposes.
            if (!string.IsNullOrEmpty(orderby))
                sql = sql + " order by " + orderby;

            // Only totalRecord is filled from the result; realRecord stays 0.
            totalRecord = 0;
            realRecord = 0;

            // When no entity contributed a select, the 1 = 2 condition yields an empty table that
            // still carries the display column headers.
            if (sql == "")
                sql = "select '' as 模块名称,'' as 摘要,'' as 更新人,'' as 数据更新时间,'' as 加入关注时间  from Base_Register where 1 = 2";

            try
            {
                // No paging is applied here: every focused row is returned, and the total is
                // simply the row count.
                DataSet dsReturn = DbAccess.Query(sql);
                totalRecord = dsReturn.Tables[0].Rows.Count;

                // A leading column whose caption starts with "ID_" is removed before the data is
                // returned.
                if (dsReturn.Tables[0].Columns[0].Caption.Substring(0, 3) == "ID_")
                    dsReturn.Tables[0].Columns.RemoveAt(0);

                return dsReturn;
            }
            catch
            {
                // Any failure in building or running the query returns null instead of throwing,
                // so callers must check for null.
                return null;
            }
        }

        /// <summary>
        /// 列表过滤/钻取展示的数据
        /// </summary>
        /// <param name="bizEntityID">模块ID</param>
        /// <param name="condition">过滤条件或者钻取结果</param>
        /// <param name="orderby">排序方式</param>
        /// <param name="pageSize">每页记录数</param>
        /// <param name="currentPage">当前页面</param>
        /// <param name="totalRecord">总记录数</param>
        /// <param name="realRecord">实际显示的记录数</param>
        /// <returns></returns>
        public DataSet GetDataForListDrill(string bizEntityID, string condition, string orderby, int pageSize, int currentPage, out int totalRecord, out int realRecord)
        {
            // The out values are set before anything else so they hold 0 on the early null return
            // as well.
            totalRecord = 0;
            realRecord = 0;
            BizDataManager bdManager = new BizDataManager();
            BizEntityManager beManager = new BizEntityManager();
            BizEntity be = beManager.Get(bizEntityID);

            
            // 获得BizData
            BizData bd = bdManager.GetPrimaryEntity(bizEntityID);
            string fastSql="";

            // An entity without primary BizData yields null, with both totals left at 0.
            if (bd == null)
                return null;
            
            // 获得缺省过滤条件
            string filter = beManager.GetFilter(bizEntityID);
            // The entity's default filter is passed by ref into GetSecurityFilter, and the
            // returned text replaces it.
            filter = GetSecurityFilter(bizEntityID, bd.Name, ref filter);

            // When the ListWithSubData custom property is absent, listing with sub data stays on.
            // A value of "1" keeps it on, and any other value turns it off.
            BizEntityCustom bCustom = beManager.GetBizEntityCustom(bizEntityID, "ListWithSubData");
            bool listWithSubData = true;
            if(bCustom!=null)
            {
                if (bCustom.PropertyValue == "1")
                    listWithSubData = true;
                else
                    listWithSubData = false;
            }

            // Column names in the filter are turned into column codes before the filter is used to
            // build joins and the WHERE clause.
            filter = GetColumnCodesByNames(bizEntityID, filter);
            string returnSt = "";
            string onlyIDSelect="";
            // The join text depends on the filter, so tables that only the filter refers to are
            // joined in.
            string tableStr = GetTableConnection(bizEntityID, filter);

            // The two branches differ only in whether the WHERE filter is added, and in which join
            // text the count query reuses.
            if (filter != "")
            {
                //过滤条件进入where条件
                if (be.ListWithSubData & listWithSubData)
                {
                    // The overload with sub data is used only when both the entity flag and the
                    // custom property are true; & evaluates both operands. makeSelectSQL also
                    // returns, through its out parameter, the select that onlyIDSelect is built
                    // from; this is later used for counting.
                    returnSt = makeSelectSQL(bizEntityID, bd, out onlyIDSelect, null) + tableStr + " WHERE " + filter;
                }
                else
                {
                    returnSt = makeSelectSQL(bd, out onlyIDSelect) + tableStr + " WHERE " + filter;
                    
                }

                // The condition must be a query with an id column. Joining on a.[~ID~] = b.id
                // keeps only the listed rows; for example, a condition returning ids 5 and 9
                // limits the list to those two records.
                returnSt = "select a.* from (" + returnSt + ") a ,(" + condition + ") b  where a.[~ID~]=b.id ";

                // The count query gets the same filter and the same id restriction, so the total
                // matches the rows the page query can return.
                onlyIDSelect = onlyIDSelect + tableStr + " WHERE " + filter;
                onlyIDSelect = "select a.* from (" + onlyIDSelect + ") a ,(" + condition + ") b  where a.[~ID~]=b.id ";
            }
            else
            {


                if (be.ListWithSubData & listWithSubData)
                {
                    returnSt = makeSelectSQL(bizEntityID, bd, out onlyIDSelect, null) + tableStr;

                }
                else
                {
                    returnSt = makeSelectSQL(bd, out onlyIDSelect) + tableStr;

                }

                returnSt = "select a.* from (" + returnSt + ") a ,(" + condition + ") b  where a.[~ID~]=b.id ";
                // Without a filter, the count query's join text is built without the filter
                // argument.
                onlyIDSelect = onlyIDSelect + GetTableConnection(bizEntityID);
                onlyIDSelect = "select a.* from (" + onlyIDSelect + ") a ,(" + condition + ") b  where a.[~ID~]=b.id ";
            }
     
            // This default sort from the BizData is used only when the caller gives no orderby.
            string orderByStr = bdManager.GetOrderByUseColumnName(bd);
            string sql = "";

            if (!string.IsNullOrEmpty(orderby))
            {
                // The query is sent to p_show as an N'...' literal, so every single quote inside
                // it is doubled. For example, name='x' becomes name=''x''. The sort text is quoted
                // the same way.
                sql = "EXEC dbo.p_show @QueryStr = N' " + returnSt.Replace("'", "''") + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = '" + orderby.Replace("'", "''") + "'";
            }
            else
            {
                sql = "EXEC dbo.p_show @QueryStr = N' " + returnSt.Replace("'", "''") + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = '" + SqlCommon.GetString(orderByStr).Replace("'", "''") + "'";
            }

            string orderbyString = bdManager.GetOrderBy(bd);

            try
            {
                // The id-only select is counted as a derived table, and the count becomes
                // totalRecord.
                DataSet ds = DbAccess.Query("select count(*) from ( " + onlyIDSelect + " ) as CurrentCount");
                totalRecord = int.Parse(ds.Tables[0].Rows[0][0].ToString());

                //总记录数>20万,并且是TABLE,2000条以内可以快速定位
                if (totalRecord > 200000 && bd.BizClass == BizClasses.Data && currentPage * pageSize <= 2000)
                {
                    // Only the exact text "SELECT DISTINCT " is replaced; a select written any
                    // other way is left as it is.
                    fastSql = returnSt.Replace("SELECT DISTINCT ", "SELECT TOP 100 PERCENT ");
                    // The page is built by skipping the first pageSize*(currentPage-1) ids in sort
                    // order and taking the next pageSize rows. With pageSize 20 and currentPage 3,
                    // the TOP 40 ids are skipped and rows 41 to 60 come back; on page 1 the skip
                    // list is TOP 0 and is empty.
                    sql = "WITH test as( SELECT TOP "+pageSize+" *  FROM (" + fastSql + ")A  WHERE [~ID~] NOT IN(  SELECT TOP " + pageSize*(currentPage-1) + " [~ID~]  FROM (" + fastSql + ")B ";
                    // The same sort is applied to the skipped ids and to the rows taken after
                    // them, so both follow one order. When no sort is given, [~ID~] is used.
                    if (!string.IsNullOrEmpty(orderby))
                        sql = sql + " order by " + orderby;
                    else if (orderByStr!="")
                        sql = sql + " order by " + orderByStr;
                    else
                        sql += " order by [~ID~]";

                    sql += " ) ";

                    if (!string.IsNullOrEmpty(orderby))
                        sql = sql + " order by " + orderby;
                    else if (orderByStr != "")
                        sql = sql + " order by " + orderByStr;
                    else
                        sql += " order by [~ID~]";

                    // The page query becomes a CTE named test, and at most pageSize rows are read
                    // from it.
                    sql = sql + ") select top " + pageSize + " * from test ";

                    
                }

                // This runs either the p_show call or the CTE page query, whichever was left in
                // sql.
                DataSet ds2 = DbAccess.Query(sql);

                // As in the other list methods, a leading column with an "ID_" caption is dropped.
                if (ds2.Tables[0].Columns[0].Caption.Substring(0, 3) == "ID_")
                    ds2.Tables[0].Columns.RemoveAt(0);

                return ds2;
            }
            catch
            {
                // Any failure, including in the count, returns null; totalRecord keeps whatever
                // value it had reached.
                return null;
            }


        }

        #endregion

        /// <summary>
        /// 列表查找条件转换到SQL，多选框不支持
        /// </summary>
        /// <param name="bizEntityID">模块ID</param>
        /// <param name="dataColumns">查找字段列表</param>
        /// <returns></returns>
        public string GetCondition(string bizEntityID, IList<DataColumn> dataColumns)
        {
            // Each column's condition is joined to the earlier ones with " and ", and columns that
            // give no condition are skipped. For example, "[T].c like '%x%'" and " [T].d=1" become
            // "[T].c like '%x%' and  [T].d=1".
            StringBuilder sb = new StringBuilder();

            //只支持一个表的情况下使用
            BizInstance bInstance = new BizInstance();

            foreach (DataColumn dc in dataColumns)
            {
                //dc.Text，界面查找内容,dc.Value数据值
                string dataEntityCode = bInstance.GetDataEntityCode(dc.DataEntityID);//表CODE
                // GetWhere builds its own bracketed table name from the column's DataEntity.
                string where = GetWhere(bizEntityID, dc, dataEntityCode);
                if (!string.IsNullOrEmpty(where))
                {
                    if (string.IsNullOrEmpty(sb.ToString()))
                        sb.Append(where);
                    else
                        sb.Append(" and " + where);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// 界面字段转换到SQL
        /// </summary>
        /// <param name="bizEntityID">模块ID</param>
        /// <param name="dc">字段对象</param>
        /// <param name="dataEntityCode">字段所属表名</param>
        /// <returns></returns>
        private static string GetWhere(string bizEntityID, DataColumn dc, string dataEntityCode)
        {
            //dc.Text,界面查找内容,dc.Value数据值

            //转义单引号
            dc.Text = SqlCommon.GetString(dc.Text).Replace("'", "''");
            dc.Value = SqlCommon.GetString(dc.Value).Replace("'", "''");

            BizInstance bInstance = new BizInstance();
            DataEntityManager deManager = new DataEntityManager();
            DataEntity de = deManager.Get(dc.DataEntityID);

            // The bracketed table name is used as the table prefix in the generated conditions.
            string dataEntityCode2 = "[" + de.Name + "]";

            BizQueryManager bqManager = new BizQueryManager();

            // An empty parameter class falls back to a range for date columns and to a single
            // exact value for every other type.
            string filterClass = bqManager.GetParaClass(bizEntityID, dc.ID);

            if (filterClass == "")
            {
                if (dc.DataType == DataTypes.Date)
                    filterClass = "取值范围";
                else
                    filterClass = "单一精确值";
            }

            // The exact-value branch needs both a Value and a non-empty Text. Without them the
            // method drops to the final return and the column adds no condition.
            if (filterClass == "单一精确值" && dc.Value != null && !string.IsNullOrEmpty(dc.Text))//单一精确值，解析为=，只支持一个值
            {
                // This branch covers string columns that are not single-select references, and it
                // matches substrings. A comma in the value, or a multi-select column, splits Text
                // into alternatives: "a,b" becomes "([T].[code] like '%a%' or [T].[code] like
                // '%b%')".
                if (dc.DataType == DataTypes.String && !(dc.RsEntity != "" && !dc.RsMultiSelect))
                {
                    if (dc.Value == null)
                        dc.Value = "";

                    if (dc.Value.ToString().Contains(",")||dc.RsMultiSelect)
                    {
                        string filter = "";
                        GetMultiCondition("like", dataEntityCode2, dc.Code, dc.Text, ref filter);

                        return filter;
                    }
                    else
                        return " " + dataEntityCode2 + "." + dc.Code + " like '%" + dc.Value + "%'";
                }
                else if (dc.DataType == DataTypes.Boolean)//兼容hostEditView方式下控制是或否查找
                {
                    // A formatted value of "0" also matches NULL, so unset flags are found when
                    // searching for "no"; any other value matches =1.
                    if (bInstance.GetColumnFormatValue(dc, dc.Value) == "0")
                        return " (" + dataEntityCode2 + "." + dc.Code + "=0 or " + dataEntityCode2 + "." + dc.Code + " is null)";
                    else
                        return " " + dataEntityCode2 + "." + dc.Code + "=1 ";
                }
                else if (dc.RsEntity != "" && !dc.RsMultiSelect)
                {
                    // For a reference column on the primary table, the search runs against the
                    // joined reference table, whose alias is the column name, an underscore and
                    // the referenced entity name.
                    if (bInstance.GetPrimaryDataEntityID(bizEntityID) == dc.DataEntityID)
                    {
                        if (dc.Text.Contains(","))
                        {
                            string filter = "";
                            GetMultiCondition("like", dc.Name + "_" + dc.RsEntityName, dc.RsDisplayColumnCode, dc.Text,
                                              ref filter);

                            return filter;
                        }
                        else if (dc.Value != null && dc.Value.ToString() != "")
                        {
                            //把属性框的查找实体改成精确查找
                            DataEntity dataEntity = deManager.Get(dc.RsEntity);
                            // For a tree entity, the referenced row's ID is looked up, and every
                            // id that starts with it is matched. For example, idValue "01" matches
                            // "01" and "0103", so child nodes are included.
                            if (dataEntity.IsTree)
                            {
                                string idValue =
                                    SqlCommon.GetString(bInstance.GetColumnValueByCode(dc.RsEntityCode,
                                        "ID", dc.RsColumnCode, dc.Value.ToString()));
                                return "[" + dc.Name + "_" + dc.RsEntityName + "].[id] like '" +
                                      idValue + "%'";
                            }
                            else
                            {
                                string filter = "";
                                GetMultiCondition("like", dc.Name + "_" + dc.RsEntityName, dc.RsDisplayColumnCode, dc.Text,
                                               ref filter);
                                return filter;
                            }
                        }
                        else
                        {
                            // With no Value, the typed Text is matched as a substring of the
                            // reference's display column.
                            return "[" + dc.Name + "_" + dc.RsEntityName + "].[" + dc.RsDisplayColumnCode +
                                   "] like '%" + dc.Text + "%'";
                        }

                    }
                    else
                    {
                        if (dc.Text.Contains(","))
                        {
                            return GetMultiConditionForSub("like", dataEntityCode2, dc.Code, dc.Text, dc);
                        }
                        else
                        {
                            // For a column on a sub table, the row matches when its stored code is
                            // among the codes of referenced rows whose display text contains Text.
                            return " " + dataEntityCode2 + "." + dc.Code + " in (select " + dc.RsColumnCode +
                                   " from " + dc.RsEntityCode + " WITH(NOLOCK) where " + dc.RsDisplayColumnCode + " like '%" +
                                   dc.Text + "%')";
                        }
                    }

                }
                else
                {

                    // Int32 values containing a comma or a dash are read as lists or ranges; a
                    // plain number falls to the equality at the end.
                    if (dc.DataType == DataTypes.Int32 && dc.Value != null && dc.Value.ToString() != "" && (dc.Value.ToString().Contains(",") || dc.Value.ToString().Contains("-")))
                    {
                        if (dc.Value.ToString().Contains(","))
                        {
                            // Each comma-separated item becomes an equality, and the items are
                            // ORed together. For example, "1, 3" gives "( [T].c='1' or [T].c='3')
                            // ".
                            string[] dctr = dc.Value.ToString().Split(',');
                            string strwhere = "";

                            for (int i = 0; i < dctr.Length; i++)
                            {
                                if (strwhere == "")
                                {
                                    strwhere = " " + dataEntityCode2 + "." + dc.Code + "='" + dctr[i].Trim() + "'";
                                }
                                else
                                {
                                    strwhere = strwhere + " or " + dataEntityCode2 + "." + dc.Code + "='" + dctr[i].Trim() + "'";
                                }
                            }

                            return " (" + strwhere + ") ";
                        }
                        else
                        {
                            string rangeValue = dc.Value.ToString();
                            // The search for '-' starts at index 1, so a leading minus sign is not
                            // taken as the separator. "-5" keeps both bounds at -5, and "10-20"
                            // splits into 10 and 20.
                            int sep = rangeValue.IndexOf('-', 1);
                            string[] dctr = sep < 0 ? new string[] { rangeValue, rangeValue } : new string[] { rangeValue.Substring(0, sep), rangeValue.Substring(sep + 1) };
                            string strwhere = "";

                            for (int i = 0; i <= 1; i++)
                            {
                                // An empty side leaves that bound open: "10-" gives only >= '10',
                                // and "-" alone gives "()".
                                if (dctr[i].Trim() == "")
                                    continue;

                                if (strwhere == "")
                                {
                                    // The first bound written uses >= for the lower side, or <=
                                    // when only the upper side is present. A second bound is
                                    // always the upper one and uses <=.
                                    strwhere = " " + dataEntityCode2 + "." + dc.Code + (i == 0 ? ">=" : "<=") + "'" + dctr[i].Trim() + "'";
                                }
                                else
                                {
                                    strwhere = strwhere + " and " + dataEntityCode2 + "." + dc.Code + "<='" + dctr[i].Trim() + "'";
                                }
                            }

                            return " (" + strwhere + ") ";
                        }
                    }
                    else
                        return " " + dataEntityCode2 + "." + dc.Code + "=" + bInstance.GetColumnFormatValue(dc, dc.Value);
                }

            }
            else if (filterClass == "取值范围")//取值范围，解析为>=或者<=，只支持两个值
            {
                // The lower bound comes from Value/Text and the upper bound from Value2/Text2.
                // Either one can be missing; if both are missing the result is "", so the column
                // adds no condition.
                string filter = "";
                if (dc.Value != null && !string.IsNullOrEmpty(dc.Text))
                    filter = dataEntityCode2 + "." + dc.Code + ">=" + bInstance.GetColumnFormatValue(dc, dc.Value);

                if (dc.Value2 != null && !string.IsNullOrEmpty(dc.Text2))
                {
                    if (filter == "")
                        filter = dataEntityCode2 + "." + dc.Code + "<=" + bInstance.GetColumnFormatValue(dc, dc.Value2);
                    else
                        filter = filter + " and " + dataEntityCode2 + "." + dc.Code + "<=" + bInstance.GetColumnFormatValue(dc, dc.Value2);
                }

                return filter;
            }

            // A parameter class other than these two adds no condition.
            return "";
        }
        /// <summary>
        /// 解析多值的情况
        /// </summary>
        /// <param name="relation"></param>
        /// <param name="dataEntityName"></param>
        /// <param name="columnName"></param>
        /// <param name="findValue"></param>
        /// <param name="filter"></param>
        public static void GetMultiCondition(string relation, string dataEntityName, string columnName, string findValue, ref string filter)
        {
            // The table name is bracketed unless it already starts with "[".
            if (dataEntityName.Substring(0, 1) != "[")
                dataEntityName = "[" + dataEntityName + "]";

            string[] findValueArray = findValue.Split(',');
            findValue = "";

            // Any relation containing "like" produces ORed substring matches on trimmed items,
            // wrapped in parentheses. An empty item, as in "a,,b", becomes like '%%' and matches
            // every non-null value.
            if (relation.Contains("like"))
            {
                foreach (string item in findValueArray)
                {
                    if (findValue == "")
                    {
                        findValue = "'" + item + "'";
                        filter = dataEntityName + ".[" + columnName + "] like '%" + item.Trim() + "%'";
                    }
                    else
                    {
                        findValue = findValue + ",'" + item + "'";
                        filter = filter + " or " + dataEntityName + ".[" + columnName + "] like '%" + item.Trim() + "%'";
                    }
                }

                filter = "(" + filter + ")";
            }
            else
            {
                // Other relations produce an IN list of trimmed, quoted items. For example, "a, b"
                // gives [T].[c] in ('a','b').
                foreach (string item in findValueArray)
                {
                    if (findValue == "")
                        findValue = "'" + item.Trim() + "'";
                    else
                        findValue = findValue + ",'" + item.Trim() + "'";
                }

                filter = dataEntityName + ".[" + columnName + "] in (" + findValue + ")";
            }


        }

        /// <summary>
        /// The relation argument is not examined; the items are always ORed as substring matches
        /// against the referenced table's display column.
        /// </summary>
        private static string GetMultiConditionForSub(string relation, string dataEntityName, string columnName, string findValue, DataColumn dc)
        {

            string filter = "";
            string[] findValueArray = findValue.Split(',');
            findValue = "";

            foreach (string item in findValueArray)
            {
                if (findValue == "")
                {
                    findValue = "'" + item + "'";
                    // Items are used untrimmed here, so spaces around a comma become part of the
                    // pattern.
                    filter = dc.RsDisplayColumnCode + " like '%" + item + "%'";
                }
                else
                {
                    findValue = findValue + ",'" + item + "'";
                    filter = filter + " or " + dc.RsDisplayColumnCode + " like '%" + item + "%'";
                }
            }

            filter = "(" + filter + ")";

            // The column matches when its code is among the codes of referenced rows whose display
            // text matches any of the items.
            return " " + dataEntityName + "." + dc.Code + " in (select " + dc.RsColumnCode +
                                       " from " + dc.RsEntityCode + " WITH(NOLOCK) where " + filter + ")";


        }

        /// <summary>
        /// Reassigns createby to userName for the listed record ids of the entity's primary table.
        /// The return is "" on success or the database error message.
        /// </summary>
        public string ChangeCreateBy(string bizEntityID, IList<string> keys, string userName)
        {
            BizDataManager bdManager = new BizDataManager();
            BizData bd = bdManager.GetPrimaryEntity(bizEntityID);
            string keys2 = "";

            // Each key is quoted and its single quotes are doubled. An empty key list leaves "in
            // ()", which the server rejects, and its message is returned.
            for (int i = 0; i < keys.Count; i++)
            {
                if (keys2 == "")
                    keys2 = "'" + SqlCommon.GetString(keys[i]).Replace("'", "''") + "'";
                else
                    keys2 = keys2 + ",'" + SqlCommon.GetString(keys[i]).Replace("'", "''") + "'";
            }

            string sql = "update " + bd.DataEntityCode + " set createby='" + SqlCommon.GetString(userName).Replace("'", "''") + "' where id in (" + keys2 + ")";
            try
            {
                DbAccess.Execute(sql);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            return "";

        }

        /// <summary>
        /// Hands every row created by the current login name over to userName, and reports the
        /// result the same way as the overload above.
        /// </summary>
        public string ChangeCreateBy(string bizEntityID, string userName)
        {
            BizDataManager bdManager = new BizDataManager();
            BizData bd = bdManager.GetPrimaryEntity(bizEntityID);

            string sql = "update " + bd.DataEntityCode + " set createby='" + SqlCommon.GetString(userName).Replace("'", "''") + "' where createby='" + Context.LoginName + "'";
            try
            {
                DbAccess.Execute(sql);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }

            return "";

        }

        /// <summary>
        /// 版式设计快捷搜索
        /// </summary>
        /// <param name="bd">业务数据</param>
        /// <param name="find">输入的内容</param>
        /// <returns></returns>
        public string GetWHERE(BizData bd, string find)
        {
            // Builds a quick-search condition that matches find as a substring in any searchable
            // column of this BizData.
            if (bd == null)
                return null;

            BizColumnManager bManager = new BizColumnManager();

            IList<BizColumn> bColumns = bManager.GetAll(bd.ID);
            DataColumnManager dcManager = new DataColumnManager();
            DataEntityManager deManager = new DataEntityManager();

            //查找来自于第几张表（支持一张），取出表ID和表Code
            string dataEntityID = bd.DataEntityID;
            string dataEntityCode = bd.Name;

            find = find.Replace("'", "''");

            Dictionary<string, DataColumn> dcs = new Dictionary<string, DataColumn>();

            //获得所有dc
            IList<DataColumn> dClist = dcManager.GetAll(dataEntityID);
            // Columns are indexed by Name: a duplicate name makes Add throw, and a business column
            // without a matching data column makes the lookup below throw.
            foreach (DataColumn dc in dClist)
                dcs.Add(dc.Name, dc);

            //快速搜索
            string where = " 1=2 ";
            for (int i = 0; i < bColumns.Count; i++)
            {
                //找到DataColumn
                DataColumn columnInfo = dcs[bColumns[i].Name];

                //排除系统列
                if (columnInfo.SysColumn)
                    continue;

                // Numeric, double and boolean columns are not searched as text.
                if (columnInfo.DataType == DataTypes.Numeric || columnInfo.DataType == DataTypes.Double || columnInfo.DataType == DataTypes.Boolean)
                    continue;
                    
                // On the primary table, a single-select reference is searched through its joined
                // alias and display column rather than through the stored code.
                if (columnInfo.RsEntity != "" && !columnInfo.RsMultiSelect && bd.IsPrimary)//选择自于另外一个实体,需要解析
                {

                    //具体的查找条件

                    where = where + " or [" + bColumns[i].Name + "_" + columnInfo.RsEntityName + "]." + columnInfo.RsDisplayColumnCode + " like '%" + find + "%'";

                }
                else
                {
                    where = where + " or " + dataEntityCode + ".[" + bColumns[i].Code + "] like '%" + find + "%' ";
                }
    

            }

            return where;
        }

        #region IBizInstance 成员


        public DataSet GetFieldRecord(string dcID, string condition, string orderby, int pageSize, int currentPage, out int totalRecord, out int realRecord)
        {
            DataEntityManager deManager = new DataEntityManager();
            DataColumnManager dcManager = new DataColumnManager();

            DataColumn dc = dcManager.Get(dcID);
            // Counts how often each value occurs in one column, for example a row "Red, 12". The
            // count skips NULLs, so the NULL group shows 0, and TOP 15000 caps the number of
            // groups returned.
            string sql = "select  top 15000 " + dc.Code + " as [" + dc.Name + "],count(" + dc.Code + ") as 次数 from " + deManager.Get(dc.DataEntityID).Code;
            if (!string.IsNullOrEmpty(condition))
                sql = sql + " where " + condition;
            sql = sql + " group by " + dc.Code + " ";


            totalRecord = 0;
            realRecord = 0;
            string pagedSql;
            if (!string.IsNullOrEmpty(orderby))
            {
                pagedSql = "EXEC dbo.p_show @QueryStr = N' " + sql.Replace("'", "''") + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = '" + orderby.Replace("'", "''") + "'";
            }
            else
            {
                pagedSql = "EXEC dbo.p_show @QueryStr = N' " + sql.Replace("'", "''") + " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage + ", @FdShow = '',@FdOrder = ''";
                
            }
            
            try
            {
                // The total is the number of groups, and p_show returns the requested page of
                // them.
                DataSet ds = DbAccess.Query("select count(*) from ( " + sql + " ) as CurrentCount");
                totalRecord = int.Parse(ds.Tables[0].Rows[0][0].ToString());
                DataSet dsReturn = DbAccess.Query(pagedSql);

                // Unlike the list methods, this first checks the caption's length, so a caption
                // shorter than three characters is kept rather than tested.
                if (dsReturn.Tables[0].Columns[0].Caption.Length > 2 && dsReturn.Tables[0].Columns[0].Caption.Substring(0, 3) == "ID_")
                    dsReturn.Tables[0].Columns.RemoveAt(0);

                return dsReturn;
            }
            catch
            {
                return null;
            }


        }

        #endregion

        #region IBizInstance 成员


        public bool AddFocus(string bizEntityID, List<string> keyValues)
        {
            ArrayList alSql = new ArrayList();
            bizEntityID = SqlCommon.GetString(bizEntityID).Replace("'", "''");

            for(int i=0;i<keyValues.Count;i++)
            {
                string keyValue = SqlCommon.GetString(keyValues[i]).Replace("'", "''");
                // A key that is already stored for this user gets no new insert. Because inserts
                // run only after the loop, a key repeated within keyValues passes this check each
                // time and is queued more than once.
                string sql = "select bizentityid from base_bizentityfocus where bizentityid='" + bizEntityID + "' and keyvalue='" + keyValue + "' and userid='" + Context.UserID + "'";
                DataSet ds = DbAccess.Query(sql);
                // The focus date is the local server time in yyyy-MM-dd HH:mm:ss form.
                if(ds.Tables[0].Rows.Count==0)
                    alSql.Add("insert into base_bizentityfocus (bizentityid,keyvalue,userid,focusdate) values ('" + bizEntityID + "' ,'" + keyValue + "' ,'" + Context.UserID + "','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')");
            }

            try
            {
                // All queued inserts run in one Execute call; any exception turns into false.
                DbAccess.Execute(SqlCommon.GetArray(alSql));
            }
            catch
            {
                return false;
            }

            return true;

        }

        public bool CancelFocus(string bizEntityID, List<string> keyValues)
        {
            string[] sqlList = new String[keyValues.Count];
            bizEntityID = SqlCommon.GetString(bizEntityID).Replace("'", "''");

            for (int i = 0; i < keyValues.Count; i++)
            {
                // Each key gets its own delete, limited to the current user's focus rows for this
                // entity.
                sqlList[i] = "delete from base_bizentityfocus where bizentityid='" + bizEntityID + "' and keyvalue='" + SqlCommon.GetString(keyValues[i]).Replace("'", "''") + "' and userid='" + Context.UserID + "'";
            }

            try
            {
                // All deletes are sent in one Execute call; an exception returns false.
                DbAccess.Execute(sqlList);
            }
            catch
            {
                return false;
            }

            return true;
        }

        public int GetFocusUserQty(string bizEntityID, string keyValue)
        {
            // Counts every user who has this record in focus, not only the current user.
            string sql = "select count(*) from base_bizentityfocus where bizentityid='" + SqlCommon.GetString(bizEntityID).Replace("'", "''") + "' and keyvalue='" + SqlCommon.GetString(keyValue).Replace("'", "''") + "'";
            DataSet ds = DbAccess.Query(sql);
            if (ds.Tables[0].Rows[0][0] != null)
                return int.Parse(ds.Tables[0].Rows[0][0].ToString());
            else
                return 0;
        }

        #endregion

        /// <summary>
        /// 得到更新标记信息
        /// </summary>
        /// <param name="bizEntityID">模块ID</param>
        /// <param name="keyValue">记录主键</param>
        /// <returns></returns>
        public DataSet GetUpdateMark(string bizEntityID,string keyValue)
        {

            BizDataManager bdManager = new BizDataManager();
            DataColumnManager dcManager=new DataColumnManager();
            // Gathers the marks of one record together with the marks of its sub-table rows,
            // newest first.
            IList<BizData> bdList = bdManager.GetAll(bizEntityID);
            string sql = "";
            BizData bizDataPrimary=null;
            keyValue = SqlCommon.GetString(keyValue).Replace("'", "''");
            // The first primary BizData is found before the main loop, because every sub-table
            // branch refers to its table.
            for (int i = 0; i < bdList.Count; i++)
            {
                if (bdList[i].IsPrimary)
                {
                    bizDataPrimary = bdList[i];
                    break;
                }
            }

            for (int i = 0; i < bdList.Count; i++)
            {
                string dataEntityID = bdList[i].DataEntityID;

                if (bdList[i].IsPrimary)
                {

                    if (sql == "")
                        sql = "select markon as 操作时间,markby as 操作人,markinfo as 操作内容 from base_dataentitymark where dataentityid='" + dataEntityID + "' and keyvalue='" + keyValue + "' ";
                    else
                        sql = sql + " union select markon as 操作时间,markby as 操作人,markinfo as 操作内容 from base_dataentitymark where dataentityid='" + dataEntityID + "' and keyvalue='" + keyValue + "' ";
                }
                else
                {
                    // A sub-table row belongs to the record when its RelatedColumn value equals
                    // the primary row's RelatedMainColumn value. Marks stored against those rows'
                    // ids are included.
                    DataColumn dcRelatedMain = dcManager.Get(bdList[i].RelatedMainColumnID);
                    DataColumn dcRelated = dcManager.Get(bdList[i].RelatedColumnID);

                    if (sql == "")
                        sql = "select markon as 操作时间,markby as 操作人,markinfo as 操作内容 from base_dataentitymark where dataentityid='" + bdList[i].DataEntityID + "' and  keyvalue in (select id from " +bdList[i].DataEntityCode + "  WITH(NOLOCK) where " + dcRelated.Code + " in (select " + dcRelatedMain.Code + " from " + bizDataPrimary.DataEntityCode + " where id='" + keyValue + "')) ";
                    else
                    {
                        sql = sql + "union select markon as 操作时间,markby as 操作人,markinfo as 操作内容 from base_dataentitymark where dataentityid='" + bdList[i].DataEntityID + "' and  keyvalue in (select id from " + bdList[i].DataEntityCode + "  WITH(NOLOCK) where " + dcRelated.Code + " in (select " + dcRelatedMain.Code + " from " + bizDataPrimary.DataEntityCode + " where id='" + keyValue + "')) ";
                    }
                }

            }

            // Every part is combined with union and sorted by markon, descending.
            return DbAccess.Query(sql + " order by markon desc");
        }

        /// <summary>
        /// 模糊搜索更新标记
        /// </summary>
        /// <param name="bizEntityID"></param>
        /// <param name="keyValue"></param>
        /// <param name="keyWords"></param>
        /// <returns></returns>
        public DataSet GetUpdateMark(string bizEntityID, string keyValue, string keyWords)
        {

            BizDataManager bdManager = new BizDataManager();
            DataColumnManager dcManager = new DataColumnManager();
            IList<BizData> bdList = bdManager.GetAll(bizEntityID);
            string sql = "";
            BizData bizDataPrimary = null;
            keyValue = SqlCommon.GetString(keyValue).Replace("'", "''");
            // The keywords are escaped like the key and then matched as a substring of markinfo in
            // every union part.
            keyWords = SqlCommon.GetString(keyWords).Replace("'", "''");
            for (int i = 0; i < bdList.Count; i++)
            {
                if (bdList[i].IsPrimary)
                {
                    bizDataPrimary = bdList[i];
                    break;
                }
            }

            for (int i = 0; i < bdList.Count; i++)
            {
                string dataEntityID = bdList[i].DataEntityID;

                if (bdList[i].IsPrimary)
                {

                    if (sql == "")
                        sql = "select markon as 操作时间,markby as 操作人,markinfo as 操作内容 from base_dataentitymark where dataentityid='" + dataEntityID + "' and keyvalue='" + keyValue + "' and markinfo like '%" + keyWords + "%' ";
                    else
                        sql = sql + " union select markon as 操作时间,markby as 操作人,markinfo as 操作内容 from base_dataentitymark where dataentityid='" + dataEntityID + "' and keyvalue='" + keyValue + "' and markinfo like '%" + keyWords + "%' ";
                }
                else
                {
                    DataColumn dcRelatedMain = dcManager.Get(bdList[i].RelatedMainColumnID);
                    DataColumn dcRelated = dcManager.Get(bdList[i].RelatedColumnID);

                    if (sql == "")
                        sql = "select markon as 操作时间,markby as 操作人,markinfo as 操作内容 from base_dataentitymark where dataentityid='" + bdList[i].DataEntityID + "' and markinfo like '%" + keyWords + "%' and  keyvalue in (select id from " + bdList[i].DataEntityCode + " where " + dcRelated.Code + " in (select " + dcRelatedMain.Code + " from " + bizDataPrimary.DataEntityCode + " where id='" + keyValue + "')) ";
                    else
                    {
                        sql = sql + "union select markon as 操作时间,markby as 操作人,markinfo as 操作内容 from base_dataentitymark where dataentityid='" + bdList[i].DataEntityID + "' and markinfo like '%" + keyWords + "%' and  keyvalue in (select id from " + bdList[i].DataEntityCode + " where " + dcRelated.Code + " in (select " + dcRelatedMain.Code + " from " + bizDataPrimary.DataEntityCode + " where id='" + keyValue + "')) ";
                    }
                }

            }

            return DbAccess.Query(sql + " order by markon desc");
        }

        #region IBizInstance 成员


        /// <summary>
        /// Writes one 'Delete' mark for each row that matches columnCode = value. The rows are read
        /// here, so this must run before they are deleted.
        /// </summary>
        public void AddMarkOnDeleting(string dataEntityCode, string columnCode, string value, string mainDataEntityID, string mainKeyValue)
        {
            DataEntityManager deManager = new DataEntityManager();
            DataColumnManager dcManager = new DataColumnManager();
            DataEntity de = deManager.GetByCode(dataEntityCode);

            IList<DataColumn> dcList = dcManager.GetAll(de.ID);
            Dictionary<string, DataColumn> dcMarkDeletes = new Dictionary<string, DataColumn>();
            Dictionary<string, DataColumn> dcBizKeys = new Dictionary<string, DataColumn>();

            // DeleteMark columns are recorded in the mark text, and BizKey columns give the
            // business key.
            for (int i = 0; i < dcList.Count; i++)
            {
                if (dcList[i].DeleteMark)
                {
                    dcMarkDeletes.Add(dcList[i].ID, dcList[i]);
                }

                if (dcList[i].BizKey)
                {
                    dcBizKeys.Add(dcList[i].ID, dcList[i]);
                }
            }

            // Entities with no DeleteMark column get no marks at all.
            if (dcMarkDeletes.Count > 0)
            {
                BizDataManager bdManager = new BizDataManager();

                string sql = MakeSelectSQL(de, dcBizKeys) + " where [" + de.Name + "]." + columnCode + "='" + value + "'";
                DataSet ds = DbAccess.Query(sql);

                string sBizKey = "";

                // The business key values of all matched rows are joined with spaces into one
                // string. For two rows keyed A1 and A2 this gives "A1 A2", and every mark below
                // receives that same combined key.
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    foreach (KeyValuePair<string, DataColumn> kvp in dcBizKeys)
                    {
                        if (sBizKey == "")
                        {
                            sBizKey = ds.Tables[0].Rows[i][kvp.Value.Name].ToString();
                        }
                        else
                        {
                            sBizKey = sBizKey + " " + ds.Tables[0].Rows[i][kvp.Value.Name].ToString();
                        }

                    }
                }

                sBizKey = sBizKey.Replace("'", "''");

                sql = MakeSelectSQL(de, dcMarkDeletes) + " where [" + de.Name + "]." + columnCode + "='" + value + "'";

                ds = DbAccess.Query(sql);

                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    DataRow dr = ds.Tables[0].Rows[i];

                    // The mark text lists each DeleteMark column as name:value, for example "删除记录
                    // Name:Box".
                    string sInfo = "删除记录 ";
                    foreach (KeyValuePair<string, DataColumn> kvp in dcMarkDeletes)
                    {
                        sInfo = sInfo + " " + kvp.Value.Name + ":" + dr[kvp.Value.Name].ToString();
                    }
                    sInfo = sInfo.Replace("'", "''");

                    //使用主实例的ID和KEYVALUE进行标记
                    if (mainDataEntityID != "")
                        sql = "insert into Base_DataEntityMark(dataentityid,keyvalue,markby,markon,markinfo,marktype,bizkey) values ('" + mainDataEntityID + "','" + mainKeyValue + "','" + Context.UserName + "','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + sInfo + "','Delete','" + sBizKey + "')";
                    else
                        sql = "insert into Base_DataEntityMark(dataentityid,keyvalue,markby,markon,markinfo,marktype,bizkey) values ('" + de.ID + "','" + dr["~ID~"].ToString() + "','" + Context.UserName + "','" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" + sInfo + "','Delete','" + sBizKey + "')";

                    // Each mark is inserted with its own Execute call, with no surrounding catch,
                    // so a failure stops the remaining marks and reaches the caller.
                    DbAccess.Execute(sql);
                }
            }


        }


        #endregion

        #region IBizInstance 成员


        public void DeleteMark(string beginDate, string endDate, string MarkType)
        {
        }

        #endregion
    }
}
