/*
 * Builds and runs SQL Server queries for a business-entity layer: tree lists, reference (lookup)
 * row sources, detail-table rows, and inserts of a main row together with its dependent
 * statements. Trees are encoded in the id column at three characters per level. Roots have a
 * three-character id, and the children of a node are the ids equal to the parent's id plus exactly
 * three more characters. The column lists shown to users are filtered by card or list visibility
 * and by the role rights held in Context. Most SQL is assembled as text from metadata (entity
 * codes, column codes, BizData names, row filters) and sent through DbAccess.
 */
using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Collections;
using DataColumn = Pelleren.DataAccess.DataColumn;

namespace Pelleren.SqlServer
{
    public partial class BizInstance : IBizInstance
    {
        /// <summary>
        ///     根节点
        /// </summary>
        /// <param name="bizEntityID">BIZENTITY_ID</param>
        /// <returns></returns>
        public DataSet GetDataForRoot(string bizEntityID, string condition)
        {
            // Without a primary BizData for the entity, there is nothing to query, so callers
            // receive null rather than an empty DataSet.
            var dataID = GetPrimaryBizDataID(bizEntityID);
            if (string.IsNullOrEmpty(dataID)) return null;
            
            var bizDataManager = new BizDataManager();
            var bd = bizDataManager.Get(dataID);

            //判断当前用户是否有权查看当前节点，无权查看则报错
            var wheresql = GetDataFilter(bizEntityID, bd.Name);
            //将获取出来的RowFilter区分开
            if (!string.IsNullOrEmpty(wheresql))
            {
                // When the current user has a data filter, the whole root query is handed to
                // GetDataRoot. The code below therefore runs only when the filter is null or
                // empty, and then " where " + wheresql reduces to " where  len(id)=3".
                return GetDataRoot(bizEntityID);
            }

            // The configured sub-data ordering wins; otherwise rows are sorted by the BizData's
            // id, which for tree codes also keeps siblings in code order.
            var orderBy = bizDataManager.GetOrderByForSubData(bd);
            if (!string.IsNullOrEmpty(orderBy)) orderBy = @" order by " + orderBy;
            else orderBy = " order by " + bd.Name + ".id";
            // len(id)=3 selects the top level of the tree, for example "001" and "002" but not
            // "001001".
            var sql = MakeSelectSQL(bd) + " where " + wheresql + " len(" + bd.Name + ".id)=3 ";
            // The caller's condition is appended verbatim after "and", so it must already be valid
            // SQL against the columns that MakeSelectSQL exposes.
            if(!string.IsNullOrEmpty(condition))sql=sql+" and "+condition;
            sql = sql + orderBy;
            var ds = DbAccess.Query(sql);
            return ds;
        }

        /// <summary>
        /// Returns the direct children of parentValue. The pattern parentValue + "___" matches
        /// exactly three more characters, because each _ matches one character in LIKE. For
        /// example, parent "001" matches "001001" and "001002" but not "001001001".
        /// </summary>
        public DataSet GetDataForChild(string bizEntityID, string parentValue)
        {
            var dataID = GetPrimaryBizDataID(bizEntityID);
            if (string.IsNullOrEmpty(dataID)) return null;

            var bizDataManager = new BizDataManager();
            var bd = bizDataManager.Get(dataID);

            // Unlike the root query, a non-empty data filter here is kept and joined to the LIKE
            // test with " AND ".
            var condition = GetDataFilter(bizEntityID, bd.Name);
            //将获取出来的RowFilter区分开
            if (!string.IsNullOrEmpty(condition)) condition += " AND ";

            var orderBy = bizDataManager.GetOrderByForSubData(bd);
            if (!string.IsNullOrEmpty(orderBy)) orderBy = " order by " + orderBy;
            else orderBy = "order by " + bd.Name + ".id";
            
            // EscapeSqlLiteral doubles single quotes so the parent value stays inside the quoted
            // literal. A null parentValue concatenates as empty, leaving '___', which matches the
            // three-character root ids.
            var sql = MakeSelectSQL(bd) + " where " + condition + bd.Name + ".id like '" + EscapeSqlLiteral(parentValue) + "___' "
                      + orderBy;
            return DbAccess.Query(sql);
        }

        //手机web版获取数据
        public DataSet GetDataForRootWeb(string bizEntityID)
        {
            // This follows the same flow as GetDataForRoot, but takes no extra condition and
            // selects through makeSelectSQLAllColumn instead of MakeSelectSQL.
            var dataID = GetPrimaryBizDataID(bizEntityID);
            if (string.IsNullOrEmpty(dataID)) return null;

            var bizDataManager = new BizDataManager();
            var bd = bizDataManager.Get(dataID);

            //判断当前用户是否有权查看当前节点，无权查看则报错
            var wheresql = GetDataFilter(bizEntityID, bd.Name);

            //将获取出来的RowFilter区分开
            if (!string.IsNullOrEmpty(wheresql))
            {
                return GetDataRoot(bizEntityID);
            }

            var orderBy = bizDataManager.GetOrderByForSubData(bd);
            if (!string.IsNullOrEmpty(orderBy)) orderBy = " order by " + orderBy;
            else orderBy = "order by " + bd.Name + ".id";

            var sql = makeSelectSQLAllColumn(bd) + " where " + wheresql + " len(" + bd.Name + ".id)=3 " + orderBy;
            var ds = DbAccess.Query(sql);
            return ds;
        }

        /// <summary>
        /// This mirrors GetDataForChild, with makeSelectSQLAllColumn as the select list.
        /// </summary>
        public DataSet GetDataForChildWeb(string bizEntityID, string parentValue)
        {
            var dataID = GetPrimaryBizDataID(bizEntityID);
            if (string.IsNullOrEmpty(dataID)) return null;

            var bizDataManager = new BizDataManager();
            var bd = bizDataManager.Get(dataID);

            var condition = GetDataFilter(bizEntityID, bd.Name);
            //将获取出来的RowFilter区分开
            if (!string.IsNullOrEmpty(condition)) condition += " AND ";

            var orderBy = bizDataManager.GetOrderByForSubData(bd);
            if (!string.IsNullOrEmpty(orderBy)) orderBy = " order by " + orderBy;
            else orderBy = "order by " + bd.Name + ".id";

            var sql = makeSelectSQLAllColumn(bd) + " where " + condition + bd.Name + ".id like '" + EscapeSqlLiteral(parentValue) + "___' " +
                      orderBy;
            return DbAccess.Query(sql);
        }

        /// <summary>
        /// Resolves the entity's primary BizData and returns its card columns after visibility and
        /// rights filtering.
        /// </summary>
        public IList<BizColumn> GetPrimaryDataColumnInCard(string bizEntityID)
        {
            return GetDataColumnInCard(GetPrimaryBizDataID(bizEntityID));
        }

        public IList<BizColumn> GetPrimaryDataColumnInList(string bizEntityID)
        {
            return GetDataColumnInList(GetPrimaryBizDataID(bizEntityID));
        }

        /// <summary>
        /// The loop walks backwards so that RemoveAt does not shift the indexes still to be
        /// visited. A column survives only if it is visible in the card and ColumnHasRight allows
        /// it. The list returned by GetAll is modified in place and returned.
        /// </summary>
        public IList<BizColumn> GetDataColumnInCard(string bizDataID)
        {
            var manager = new BizColumnManager();
            var list = manager.GetAll(bizDataID);
            for (var i = list.Count - 1; i >= 0; i--)
            {
                if (list[i].VisibleInCard == false)
                {
                    list.RemoveAt(i);
                }
                else if (ColumnHasRight(list[i].ID, list[i].DataColumnID) == false) list.RemoveAt(i);
            }
            return list;
        }

        /// <summary>
        ///     返回卡片中要显示的字段
        ///     用在子表数据表格控件中。
        /// </summary>
        /// <param name="bizDataID"> 对应一个数据表</param>
        /// <returns></returns>
        public IList<BizColumn> GetDataColumnInCardForUIDesign(string bizDataID)
        {
            // This keeps only the card-visibility test and applies no role rights, so every
            // card-visible column is returned regardless of the current user.
            var manager = new BizColumnManager();
            var list = manager.GetAll(bizDataID);
            for (var i = list.Count - 1; i >= 0; i--)
            {
                if (list[i].VisibleInCard == false)
                {
                    list.RemoveAt(i);
                }
            }
            return list;
        }

        /// <summary>
        /// With no Context or no role-right list, every column is allowed. A column is refused only
        /// when some right entry for this BizColumn has both AllowRead and AllowWrite false. A
        /// column with no entry at all is allowed.
        /// </summary>
        public bool ColumnHasRight(string bizColumnID, string dataColumnID)
        {
            var dcm = new DataColumnManager();
            if (Context == null || Context.RoleDataRight == null) return true;
            foreach (var rdr in Context.RoleDataRight)
            {
                if (rdr.BizColumnID == bizColumnID)
                {
                    if (rdr.AllowRead == false && rdr.AllowWrite == false) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the primary data entity's columns with system columns removed, again filtering
        /// backwards so removals do not skip items.
        /// </summary>
        public IList<DataColumn> GetPrimaryNonSysColumn(string bizEntityID)
        {
            var dcm = new DataColumnManager();
            var list = dcm.GetAll(GetPrimaryDataEntityID(bizEntityID));
            for (var i = list.Count - 1; i >= 0; i--)
            {
                if (list[i].SysColumn)
                {
                    list.RemoveAt(i);
                }
            }
            return list;
        }

        /// <summary>
        ///     返回列表中要显示的字段
        /// </summary>
        /// <param name="bizDataID"></param>
        /// <returns></returns>
        public IList<BizColumn> GetDataColumnInList(string bizDataID)
        {
            // This is the list-view counterpart of GetDataColumnInCard: it drops columns not
            // visible in the list, then columns the current role may neither read nor write.
            var manager = new BizColumnManager();
            var list = manager.GetAll(bizDataID);
            for (var i = list.Count - 1; i >= 0; i--)
            {
                if (list[i].VisibleInList == false)
                {
                    list.RemoveAt(i);
                }
                else if (ColumnHasRight(list[i].ID, list[i].DataColumnID) == false) list.RemoveAt(i);
            }
            return list;
        }

        // 参照列使用
        public DataTable GetRowSourceForRoot(DataColumn dc, string parentValue)
        {
            // Default lookup query: the row id aliased [~ID~], plus the reference's code column
            // and display column, each aliased by its column name and read from the referenced
            // table without locks.
            var dataColumnManager = new DataColumnManager();
            var ncodeDataColumn = dataColumnManager.Get(dc.RsColumn);
            //全称列
            var nameDataColumn = dataColumnManager.Get(dc.RsDisplayColumn);
            var dataEntityManager = new DataEntityManager();

            var sql = "select id as [~ID~],[" + ncodeDataColumn.Code + "] as [" + ncodeDataColumn.Name + "],[" +
                      nameDataColumn.Code +
                      "] as [" + nameDataColumn.Name + "] from " + dc.RsEntityCode + " as " + dc.RsEntityName + "  WITH(NOLOCK) ";
            var bdTemp = GetBizDataFromDataEntity(dc);
            var strBdTempBeEntityId = "";
            // When a BizData is found and the reference names a business entity, the tree queries
            // of that entity answer the lookup directly. Any non-empty parentValue, including
            // null, goes to GetDataForChild, and only "" goes to GetDataForRoot.
            if (bdTemp != null)
            {
                if (!string.IsNullOrEmpty(dc.RsBizEntityID))
                {
                    if (parentValue != "")
                        return GetDataForChild(dc.RsBizEntityID, parentValue).Tables[0];
                    return GetDataRoot(dc.RsBizEntityID).Tables[0];
                }
                strBdTempBeEntityId = bdTemp.BizEntityID;
                // Otherwise the BizData's own select list replaces the default one. Its entity ID
                // is kept so filter names can be translated to column codes.
                sql = MakeSelectSQL(bdTemp);
            }

            var wheresql = " where 1=1 ";
            // An empty parent means the top of the tree. With a reference filter, the top is taken
            // from the depth of the first matching row ordered by id, not fixed at 3. For example,
            // if the first match is "001002", its length of 6 gives len(id)=6.
            if (parentValue == "")
            {
                if (!string.IsNullOrEmpty(dc.RSFilter))
                {
                    var sqlTop = sql + " where " + GetColumnCodesByNames(strBdTempBeEntityId, dc.RSFilter);
                    if (bdTemp != null) sqlTop = sqlTop + " order by " + bdTemp.Name + ".id";
                    else sqlTop += " order by id";
                    var dataSet2 = DbAccess.Query(sqlTop);
                    if (dataSet2.Tables[0].Rows.Count > 0)
                    {
                        // This reads the [~ID~] column, so the select used for sqlTop must produce
                        // a column of that name. Otherwise the DataRow indexer throws.
                        int lastlev = dataSet2.Tables[0].Rows[0]["~ID~"].ToString().Length;
                        if (bdTemp != null) wheresql = wheresql + " and len(" + bdTemp.Name + ".id)=" + lastlev + " ";
                        else wheresql = wheresql + " and len(id)=" + lastlev + " ";
                    }
                }
                else
                {
                    if (bdTemp != null) wheresql = wheresql + " and len(" + bdTemp.Name + ".id)=3 ";
                    else wheresql += " and len(id)=3 ";
                }
            }
            else
            {
                // A non-empty parent lists its direct children through the parent + "___" pattern,
                // qualified by the BizData name when one is present.
                if (bdTemp != null) wheresql = wheresql + " and " + bdTemp.Name + ".id like '" + EscapeSqlLiteral(parentValue) + "___'";
                else wheresql = wheresql + " and id like '" + EscapeSqlLiteral(parentValue) + "___'";
            }

            // The reference filter is ANDed in for both the root and the child case, after its
            // column names are turned into codes.
            if (!string.IsNullOrEmpty(dc.RSFilter))
            {
                wheresql = wheresql + " and " + GetColumnCodesByNames(strBdTempBeEntityId, dc.RSFilter);

            }

            sql = sql + wheresql;

            var manager = new BizDataManager();
            // With a BizData, its configured ordering (shaped by GetOrderString) is used and may
            // be empty. Without one, rows are sorted by the code column.
            if (bdTemp != null)
            {
                var orderBy = manager.GetOrderBy(bdTemp);
                orderBy = GetOrderString(bdTemp, orderBy);
                if (!string.IsNullOrEmpty(orderBy)) sql = sql + " order by " + orderBy;
            }
            else
            {
                sql = sql + " order by " + ncodeDataColumn.Code;
            }
            
            return DbAccess.Query(sql).Tables[0];
        }

        #region 树形子节点是否存在

        /// <summary>
        /// True when at least one row's id is parentValue followed by exactly three characters,
        /// meaning the node has a direct child. Deeper descendants alone do not count.
        /// </summary>
        public bool TreeHasChild(string entityCode, string parentValue)
        {
            var deManager = new DataEntityManager();
            var sql = "select id from " + entityCode + "  WITH(NOLOCK)  where id like '" + EscapeSqlLiteral(parentValue) + "___'";
            var dt = DbAccess.Query(sql).Tables[0];
            if (dt.Rows.Count > 0) return true;
            return false;
        }

        #endregion

        /// <summary>
        /// Doubles each single quote, for example O'Brien becomes O''Brien, so the value can sit
        /// inside a '...' literal. Null is passed through as null.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        ///     参照的业务数据: that of the business entity the reference names (RsBizEntityID), else the primary
        ///     BizData of RsEntity when one business entity alone has it; null otherwise.
        /// </summary>
        private BizData GetBizDataFromDataEntity(DataColumn dc)
        {
            // A business entity named on the reference restricts the search to that entity's
            // BizData rows over RsEntity. The first one whose data entity matches is returned.
            if (!string.IsNullOrEmpty(dc.RsBizEntityID))
            {
                foreach (var bd in new BizDataManager().GetAll(dc.RsBizEntityID))
                    if (bd.DataEntityID == dc.RsEntity) return bd;
                return null;
            }
            // Without a named entity, a primary BizData is accepted only when exactly one business
            // entity has it, so zero or several matches give null.
            var list = GetPrimaryBizDatasOfDataEntity(dc.RsEntity);
            return list.Count == 1 ? list[0] : null;
        }

        /// <summary>
        ///     Any one business entity's primary BizData over RsEntity (the first by business entity ID), or null.
        /// </summary>
        private BizData GetOneBizDataFromDataEntity(DataColumn dc)
        {
            // Unlike GetBizDataFromDataEntity, this accepts several candidates and takes the first
            // in business-entity-ID order.
            var list = GetPrimaryBizDatasOfDataEntity(dc.RsEntity);
            return list.Count > 0 ? list[0] : null;
        }

        private IList<BizData> GetPrimaryBizDatasOfDataEntity(string dataEntityID)
        {
            var manager = new BizDataManager();
            // Primary BizData rows over the data entity, joined to Base_DataEntity for the
            // entity's name and code. Sorting by bizentityid makes list[0] repeatable across
            // calls.
            var sql = "SELECT a.id,bizentityid,a.dataentityid,isprimary,isapprove,relatedcolumnid,relatedmaincolumnid,dataentityname,a.readonly,dataentitycode,notneedsecurity,a.orderno,cardinput,batchupdate,pagesize,a.refbizentityid,a.notallownull,DisplayInList,NotCascadeDelete,rowfilter,NotAllowAdd,NotAllowDelete " +
                      " FROM Base_BizData a left join Base_DataEntity b on a.dataentityid=b.id where a.dataentityid=@dataEntityID and a.isprimary=1 order by a.bizentityid";
            var ps = new ArrayList();
            // The entity ID goes in as a parameter. A null ID becomes "", which matches no rows
            // and yields an empty list.
            ps.Add(SqlCommon.CreateDataParameter("dataEntityID", dataEntityID ?? ""));
            var list = new List<BizData>();
            foreach (System.Data.DataRow dr in DbAccess.Query(sql, ps).Tables[0].Rows)
                list.Add(manager.CreateBizData(dr));
            return list;
        }

        //非树形
        public DataTable GetRowSource(string dcid, string filter, string condition)
        {
            //代码字段
            var dataColumnManager = new DataColumnManager();
            // The caller's filter replaces the column's stored RSFilter on the DataColumn object
            // returned by Get before any SQL is built.
            var dc = dataColumnManager.Get(dcid);
            dc.RSFilter = filter;
            var ncodeDataColumn = dataColumnManager.Get(dc.RsColumn);
            //全称字段
            var nameDataColumn = dataColumnManager.Get(dc.RsDisplayColumn);
            // Both the code column and the display column must exist, or no query is attempted and
            // null is returned.
            if (ncodeDataColumn == null || nameDataColumn == null) return null;

            var dataEntityManager = new DataEntityManager();

            var sql = "select [" + ncodeDataColumn.Code + "] as [" + ncodeDataColumn.Name + "],[" +
                      nameDataColumn.Code +
                      "] as [" + nameDataColumn.Name + "] from " + dc.RsEntityCode + " as " + dc.RsEntityName + " WITH(NOLOCK) ";

            // When code and display columns share a name, the second alias gets a "1" suffix so
            // the result has two distinct column names. For example, two columns both named 名称
            // become [名称] and [名称1].
            if (ncodeDataColumn.Name == nameDataColumn.Name)
                sql = "select [" + ncodeDataColumn.Code + "] as [" + ncodeDataColumn.Name + "],[" + nameDataColumn.Code +
                      "] as [" + nameDataColumn.Name + "1] from " + dc.RsEntityCode + " as " + dc.RsEntityName + " WITH(NOLOCK) ";
            var getBizDataResult = GetBizDataFromDataEntity(dc);

            var strBdTempBeEntityId = "";

            if (getBizDataResult != null)
            {
                strBdTempBeEntityId = getBizDataResult.BizEntityID;
                // For references shown in a dialog (InputByDlg), the BizData's full select is used
                // so its filters and joins apply. Other display types keep the plain two-column
                // select.
                if (dc.RsDisplayType != RSDisplayTypes.InputByDlg)
                {
                    sql = "select [" + ncodeDataColumn.Code + "] as [" + ncodeDataColumn.Name + "],[" + nameDataColumn.Code +
                          "] as [" +
                          nameDataColumn.Name + "] from " + dc.RsEntityCode + " as " + dc.RsEntityName + " WITH(NOLOCK) ";
                    if (ncodeDataColumn.Name == nameDataColumn.Name)
                        sql = "select [" + ncodeDataColumn.Code + "] as [" + ncodeDataColumn.Name + "],[" +
                              nameDataColumn.Code + "] as [" + nameDataColumn.Name + "1] from " + dc.RsEntityCode +
                              " as " + dc.RsEntityName + " WITH(NOLOCK) ";
                }
                else
                {
                    //加入主BIZDATA中的过滤条件
                    sql = MakeSelectSQL(getBizDataResult);
                }
            }

            var wheresql = " where 1=1 ";
            // " where 1=1 " lets every later clause start with "and" whether or not earlier
            // clauses were added. The leading space it ends with separates "1=1" from "and".
            if (!string.IsNullOrEmpty(condition)) wheresql = wheresql + "and " + GetColumnCodesByNames(strBdTempBeEntityId, condition);
            if (!string.IsNullOrEmpty(dc.RSFilter))
            {
                wheresql = wheresql + " and (" + GetColumnCodesByNames(strBdTempBeEntityId, dc.RSFilter) + ")";
            }

            // With a BizData, the accumulated where clause is passed by ref to GetSecurityFilter.
            // Its returned text, with names mapped to column codes, is what is appended, rather
            // than wheresql directly.
            if (getBizDataResult != null)
                sql = sql + GetColumnCodesByNames(strBdTempBeEntityId,
                                  GetSecurityFilter(strBdTempBeEntityId, getBizDataResult.Name, ref wheresql));
            else
                sql = sql + wheresql;

            var manager = new BizDataManager();
            if (getBizDataResult != null)
            {
                var orderBy = manager.GetOrderBy(getBizDataResult);
                orderBy = GetOrderString(getBizDataResult, orderBy);
                if (!string.IsNullOrEmpty(orderBy)) sql = sql + " order by " + orderBy;
            }
            else
                sql = sql + " order by " + nameDataColumn.Code;
            // Null is returned when the query gives no DataSet or no table, so callers must check
            // for null as well as for empty tables.
            var dataSet = DbAccess.Query(sql);
            if (dataSet != null && dataSet.Tables.Count > 0) return dataSet.Tables[0];
            return null;
        }

        /// <summary>
        /// This mobile variant takes the DataColumn directly and keeps the column's own RSFilter.
        /// It has no handling for a code and display column that share a name.
        /// </summary>
        public DataTable GetRowSourceForMobi(DataColumn dc, string condition)
        {
            //代码字段
            var dataColumnManager = new DataColumnManager();
            var ncodeDataColumn = dataColumnManager.Get(dc.RsColumn);
            //全称字段
            var nameDataColumn = dataColumnManager.Get(dc.RsDisplayColumn);
            if (ncodeDataColumn == null || nameDataColumn == null) return null;

            var dataEntityManager = new DataEntityManager();

            var sql = "select [" + ncodeDataColumn.Code + "] as [" + ncodeDataColumn.Name + "],[" +
                      nameDataColumn.Code +
                      "] as [" + nameDataColumn.Name + "] from " + dc.RsEntityCode + " as " + dc.RsEntityName + " WITH(NOLOCK) ";

            var getBizDataResult = GetBizDataFromDataEntity(dc);

            var strBdTempBeEntityId = "";

            if (getBizDataResult != null)
            {
                strBdTempBeEntityId = getBizDataResult.BizEntityID;
                sql = MakeSelectSQL(getBizDataResult);
                // Keeps the FROM part (joins and security) that MakeSelectSQL builds, but swaps
                // its column list for just the code and display columns, qualified by the BizData
                // name. Split(...)[1] is the text after the first " FROM " (upper case, with
                // spaces) up to any second one. If that text is absent, the index throws.
                sql = "select [" + getBizDataResult.Name + "].[" + ncodeDataColumn.Code + "] as [" + ncodeDataColumn.Name + "],[" +
                      getBizDataResult.Name + "].[" + nameDataColumn.Code +
                      "] as [" + nameDataColumn.Name + "]  FROM " + sql.Split(new []{" FROM "}, StringSplitOptions.None)[1];
            }

            var wheresql = " where 1=1 ";
            if (!string.IsNullOrEmpty(condition)) wheresql = wheresql + "and " + GetColumnCodesByNames(strBdTempBeEntityId, condition);
            if (!string.IsNullOrEmpty(dc.RSFilter))
            {
                wheresql = wheresql + " and (" + GetColumnCodesByNames(strBdTempBeEntityId, dc.RSFilter) + ")";
            }

            if (getBizDataResult != null)
                sql = sql + GetColumnCodesByNames(strBdTempBeEntityId,
                                  GetSecurityFilter(strBdTempBeEntityId, getBizDataResult.Name, ref wheresql));
            else
                sql = sql + wheresql;

            var manager = new BizDataManager();
            if (getBizDataResult != null)
            {
                var orderBy = manager.GetOrderBy(getBizDataResult);
                orderBy = GetOrderString(getBizDataResult, orderBy);
                if (!string.IsNullOrEmpty(orderBy)) sql = sql + " order by " + orderBy;
            }
            else
                sql = sql + " order by " + nameDataColumn.Code;
            var dataSet = DbAccess.Query(sql);
            if (dataSet != null && dataSet.Tables.Count > 0) return dataSet.Tables[0];
            return null;
        }

        /// <summary>
        ///     Rowsource取参照数据
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="condition"></param>
        /// <param name="pageSize"></param>
        /// <param name="currentPage"></param>
        /// <param name="totalRecord"></param>
        /// <returns></returns>
        public DataTable GetRowSource(DataColumn dc, string condition, int pageSize, int currentPage,
            out int totalRecord)
        {
            // IsRsBizEntity becomes true when the strict BizData lookup fails and the fallback
            // lookup is tried. It stays true even if the fallback also finds nothing. While it is
            // true, the current user's data filter is not added.
            var IsRsBizEntity = false;
            totalRecord = 0;
            //代码字段
            var dataColumnManager = new DataColumnManager();
            var ncodeDataColumn = dataColumnManager.Get(dc.RsColumn);
            //全称字段
            var nameDataColumn = dataColumnManager.Get(dc.RsDisplayColumn);
            if (ncodeDataColumn == null || nameDataColumn == null) return null;

            var dataEntityManager = new DataEntityManager();

            var sql = "select [" + ncodeDataColumn.Code + "] as [" + ncodeDataColumn.Name + "],[" +
                      nameDataColumn.Code +
                      "] as [" + nameDataColumn.Name + "] from " + dc.RsEntityCode + " as " + dc.RsEntityName + " WITH(NOLOCK) ";
            if (ncodeDataColumn.Name == nameDataColumn.Name)
                sql = "select [" + ncodeDataColumn.Code + "] as [" + ncodeDataColumn.Name + "],[" +
                      nameDataColumn.Code + "] as [" + nameDataColumn.Name + "1] from " + dc.RsEntityCode + " as " +
                      dc.RsEntityName + " WITH(NOLOCK) ";

            //参照中指定了业务实体
            var bdTemp = GetBizDataFromDataEntity(dc);
            // The fallback accepts the first of several primary BizData rows, where
            // GetBizDataFromDataEntity would have returned null.
            if (bdTemp == null)
            {
                bdTemp = GetOneBizDataFromDataEntity(dc);
                IsRsBizEntity = true;
            }
            var strBdTempBeEntityId = "";
            var strSelectColumn = "";
            //取主表对应的BizDataID
            if (bdTemp != null)
            {
                strBdTempBeEntityId = bdTemp.BizEntityID;
                // Selection-box references (InputByXzb) use the plain two-column query. All other
                // display types go through the BizData's joined select below.
                if (dc.RsDisplayType == RSDisplayTypes.InputByXzb)
                {
                    sql = "select [" + ncodeDataColumn.Code + "] as [" + ncodeDataColumn.Name + "],[" + nameDataColumn.Code +
                          "] as [" +
                          nameDataColumn.Name + "] from " + dc.RsEntityCode + " as " + dc.RsEntityName + " WITH(NOLOCK) ";
                    if (ncodeDataColumn.Name == nameDataColumn.Name)
                        sql = "select [" + ncodeDataColumn.Code + "] as [" + ncodeDataColumn.Name + "],[" +
                              nameDataColumn.Code + "] as [" + nameDataColumn.Name + "1] from " + dc.RsEntityCode +
                              " as " + dc.RsEntityName + " WITH(NOLOCK) ";
                }
                else
                {
                    var newFilter = "";
                    if (!IsRsBizEntity)
                    {
                        var bizEntityManager = new BizEntityManager();
                        var bizEntity = bizEntityManager.Get(strBdTempBeEntityId);

                        newFilter = dc.RSFilter;
                        // The reference filter and the user's data filter are joined with " and "
                        // for GetTableConnection. When RSFilter is empty, the joined text begins
                        // with " and ".
                        newFilter = newFilter + " and " + GetDataFilter(strBdTempBeEntityId, bizEntity.Name);
                    }

                    var sqlTable = GetTableConnection(strBdTempBeEntityId, newFilter + " " + condition);

                    //加入主BIZDATA中的过滤条件
                    sql = makeSelectSQL(strBdTempBeEntityId, bdTemp, out strSelectColumn, dc) + sqlTable;
                    strSelectColumn = strSelectColumn + sqlTable;
                }
            }

            var wheresql = " where 1=1 ";
            if (!string.IsNullOrEmpty(condition)) wheresql = wheresql + "and (" + GetColumnCodesByNames(strBdTempBeEntityId, condition) + ")";
            if (!string.IsNullOrEmpty(dc.RSFilter))
            {
                wheresql = wheresql + " and (" + GetColumnCodesByNames(strBdTempBeEntityId, dc.RSFilter) + ")";
            }

            // The user's data filter is added to the where clause only when the BizData came from
            // the strict lookup. The whole clause is then translated from column names to codes.
            if (bdTemp != null && !IsRsBizEntity)
            {
                var tempFilter = GetDataFilter(strBdTempBeEntityId, bdTemp.Name);
                if (!string.IsNullOrEmpty(tempFilter))
                {
                    if (wheresql != "")
                        wheresql = wheresql + " and (" + tempFilter + ")";
                    else
                        wheresql = tempFilter;
                }

                wheresql = GetColumnCodesByNames(strBdTempBeEntityId, wheresql);
                sql = sql + wheresql;
            }
            else
                sql = sql + wheresql;

            var manager = new BizDataManager();
            string orderBy;
            if (bdTemp != null)
            {
                // Only dialog-style references keep a sort order. For every other display type,
                // orderBy is cleared and the procedure receives an empty @FdOrder.
                orderBy = manager.GetOrderByUseColumnName(bdTemp);

                if (dc.RsDisplayType != RSDisplayTypes.InputByDlg)
                    orderBy = "";
            }
            else
            {
                orderBy = "";
            }
            // Builds the narrower query passed as @OnlyID: the first select item, plus the items
            // that the order columns need, over the same FROM and WHERE. For example, with items
            // "a.ID AS [ID_x], a.C1 AS [编码], a.C2 AS [名称]" and orderBy "[编码] ASC", the result is
            // "a.ID AS [ID_x],a.C1 AS [编码] FROM ...". This relies on " FROM " being present and on
            // select items containing no commas of their own.
            if (strSelectColumn != "")
            {
                var sql2 = sql.Substring(sql.IndexOf(" FROM "));
                strSelectColumn = sql.Substring(0, sql.IndexOf(" FROM "));
                var strSelectColumn2 = strSelectColumn.Substring(strSelectColumn.IndexOf(",") + 1);
                strSelectColumn = strSelectColumn.Substring(0, strSelectColumn.IndexOf(","));
                var SelectColumn2Array = strSelectColumn2.Split(',');
                var arrayList = new ArrayList();

                if (orderBy != "")
                {
                    GetOrderField(SelectColumn2Array, orderBy, arrayList);
                }

                for (var j = 0; j < arrayList.Count; j++)
                {
                    strSelectColumn = strSelectColumn + "," + arrayList[j];
                }
                strSelectColumn = strSelectColumn + " " + sql2;

            }
            var pagedSql = "";
            // The query text is embedded as an N'...' literal with its quotes doubled. Page size
            // and page number are ints, so they need no quoting. orderBy goes to the procedure
            // rather than into sql.
            if (strSelectColumn == "")
                pagedSql = "EXEC dbo.p_show @QueryStr = N' " + sql.Replace("'", "''") +
                " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage +
                ", @FdShow = '',@FdOrder = '" + orderBy + "'";

            else
                pagedSql = "EXEC dbo.p_shownew @QueryStr = N' " + sql.Replace("'", "''") +
                 " ',@PageSize = " + pageSize + ", @PageCurrent = " + currentPage +
                 ", @FdShow = '',@FdOrder = '" + orderBy + "',@OnlyID='" + strSelectColumn.Replace("'", "''") + "'";

            try
            {

                DataSet dataSetCurrentCount = null;
                // The total is counted over the unpaged query used as a derived table. This works
                // because sql carries no ORDER BY, which SQL Server rejects inside a derived table
                // without TOP.
                if (sql.Contains("~ID~")) dataSetCurrentCount = DbAccess.Query("select count([~ID~]) from ( " + sql + " ) as CurrentCount");
                else dataSetCurrentCount = DbAccess.Query("select count(*) from ( " + sql + " ) as CurrentCount");
                // totalRecord is set before the paged query runs, so it can hold a count even when
                // that query later fails and null is returned.
                totalRecord = int.Parse(dataSetCurrentCount.Tables[0].Rows[0][0].ToString());


                var ds = DbAccess.Query(pagedSql);
                // A leading column whose caption starts with "ID_" is dropped, so callers receive
                // only the lookup columns.
                if (ds.Tables[0].Columns[0].Caption.StartsWith("ID_", StringComparison.Ordinal))
                    ds.Tables[0].Columns.RemoveAt(0);
                return ds.Tables[0];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        ///     分页只取ID时排序列也要选出: adds to result the select items (... AS [列名]) that orderBy ([列名] ASC,...) names.
        /// </summary>
        private void GetOrderField(string[] selectColumns, string orderBy, ArrayList result)
        {
            // Each order term's first word is its column name. For example, "[编码] ASC,[名称] DESC"
            // gives [编码] and [名称]. Every select item ending in " AS " plus that name
            // (case-insensitive) is added once, in order-term order.
            foreach (var order in orderBy.Split(','))
            {
                var name = order.Trim().Split(' ')[0];
                foreach (var column in selectColumns)
                    if (column.Trim().EndsWith(" AS " + name, StringComparison.OrdinalIgnoreCase) && !result.Contains(column))
                        result.Add(column);
            }
        }

        /// <summary>
        ///     得到明细表
        /// </summary>
        /// <param name="bizDataID"></param>
        /// <param name="keyValue"></param>
        /// <returns></returns>
        public DataSet GetSubData(string bizEntityID, string bizDataID, string keyValue)
        {
            // Looks up the BizData by ID and reuses the overload that takes a BizData.
            var manager = new BizDataManager();
            var bd = manager.Get(bizDataID);
            return GetSubData(bizEntityID, bd, keyValue);
        }

        /// <summary>
        /// Reads the main row's value for the related main column, then selects the detail rows
        /// whose related column equals it. Only list-visible columns the user may access are
        /// selected, and the row ID is aliased [~ID~].
        /// </summary>
        public DataSet GetSubData(string bizEntityID, BizData bd, string keyValue)
        {
            var manager = new BizDataManager();
            var list = GetDataColumnInList(bd.ID);
            var bdPrimary = manager.GetPrimaryEntity(bizEntityID);
            var dataColumnManager = new DataColumnManager();
            var dcMainCol = dataColumnManager.Get(bd.RelatedMainColumnID);
            var strWhere = "";

            // String and text keys are quoted with doubled quotes. A missing main row gives null,
            // which concatenates as '' and compares with the empty string.
            if (dcMainCol.DataType == DataTypes.String || dcMainCol.DataType == DataTypes.Text)
            {
                var obj = GetCellValue(bdPrimary.DataEntityCode, dcMainCol.Code, "ID", keyValue);
                var value = "";
                if (obj != null)
                {
                    obj = obj.ToString().Replace("'", "''");
                    value = obj.ToString();
                }
                strWhere = GetDataColumnCode(bd.RelatedColumnID) + "='" + obj + "'";
            }

            // Integer keys are written unquoted. A missing value becomes "=null", which matches no
            // row under SQL Server's default ANSI_NULLS ON setting.
            if (dcMainCol.DataType == DataTypes.Int)
            {
                var relatedValue = GetCellValue(bdPrimary.DataEntityCode, dcMainCol.Code, "ID", keyValue);
                var obj = relatedValue == null ? "null" : relatedValue.ToString();
                strWhere = GetDataColumnCode(bd.RelatedColumnID) + "=" + obj;
            }
            // The detail BizData's RowFilter is ANDed onto the relation test.
            strWhere = GetBdFilter(bd, strWhere);



            var sql = "SELECT ID as [~ID~] ";
            for (var i = 0; i < list.Count; i++)
            {
                sql = sql + ",[" + list[i].Code + "] AS [" + list[i].Name + "]";
            }

            var orderBy = manager.GetOrderByForSubData(bd);
            // A null key forces "1=2", which returns the detail columns with no rows and replaces
            // the row filter as well.
            if (keyValue == null) strWhere = " 1=2 ";
            sql = sql + " FROM [" + bd.DataEntityCode + "] AS [" + bd.Name + "]  WITH(NOLOCK)  WHERE " + strWhere;
            if (!string.IsNullOrEmpty(orderBy)) sql = sql + " order by " + orderBy;
            else sql = sql + " order by [" + bd.Name + "].ID";
            return DbAccess.Query(sql);
        }

        /// <summary>
        ///     明细表的全部列, named by DataColumn ID with "_text" for a reference's display text (as GetDataAllColumn).
        /// </summary>
        public DataSet GetSubDataAllColumn(string bizEntityID, BizData bd, string keyValue)
        {
            // The whole query is parameterised through ps. That list is filled by GetSubDataWhere
            // while the SQL text is built, so both must be passed together to Query.
            Dictionary<string, DataColumn> dcs;
            var ps = new ArrayList();
            return DbAccess.Query(makeSelectSQLForValue(bd, out dcs) + GetSubDataWhere(bizEntityID, bd, keyValue, ps), ps);
        }

        /// <summary>
        ///     明细表的全部列, named by column name, for a {{[明细].[列]}} display template.
        /// </summary>
        private DataSet GetSubDataForDisplay(string bizEntityID, BizData bd, string keyValue)
        {
            // This uses the same where clause and ordering as GetSubDataAllColumn, with the
            // column-name select list from makeSelectSQLAllColumn.
            var ps = new ArrayList();
            return DbAccess.Query(makeSelectSQLAllColumn(bd) + GetSubDataWhere(bizEntityID, bd, keyValue, ps), ps);
        }

        /// <summary>
        /// The related value is read from the main row and always sent as an nvarchar parameter,
        /// whatever the column type, leaving any conversion to SQL Server. The relation column is
        /// qualified by the BizData name, then the row filter and ordering follow.
        /// </summary>
        private string GetSubDataWhere(string bizEntityID, BizData bd, string keyValue, ArrayList ps)
        {
            var manager = new BizDataManager();
            var bdPrimary = manager.GetPrimaryEntity(bizEntityID);
            var obj = GetCellValue(bdPrimary.DataEntityCode, GetDataColumnCode(bd.RelatedMainColumnID), "ID", keyValue);
            ps.Add(SqlCommon.CreateDataParameter("@relatedValue", SqlCommon.GetString(obj), SqlDbType.NVarChar));
            var strWhere = GetBdFilter(bd, bd.Name + ".[" + GetDataColumnCode(bd.RelatedColumnID) + "]=@relatedValue");
            var orderBy = manager.GetOrderByForSubData(bd);
            return " WHERE " + strWhere + " order by " + (string.IsNullOrEmpty(orderBy) ? "[" + bd.Name + "].ID" : orderBy);
        }

        /// <summary>
        /// Adds the BizData's row filter to an existing condition, or uses it alone. For example,
        /// "MainID=5" with RowFilter "Status=1" becomes "MainID=5 and ( Status=1 ) ".
        /// </summary>
        private static string GetBdFilter(BizData bd, string subWHERE)
        {
            if (bd.RowFilter != "")
            {
                if (subWHERE != "")
                    subWHERE = subWHERE + " and ( " + bd.RowFilter + " ) ";
                else
                    subWHERE = "( " + bd.RowFilter + " ) ";
            }
            return subWHERE;
        }

        /// <summary>
        /// Builds, but does not run, a query for the IDs of the detail rows. The related value
        /// comes from the first row of ds rather than from the database, so ds must hold at least
        /// one row with the main column.
        /// </summary>
        public string GetSubDataSQL(string bizEntityID, BizData mainBizData, BizData bd, string keyValue, DataSet ds)
        {
            var manager = new BizDataManager();
            var dataColumnManager = new DataColumnManager();
            var dcMainCol = dataColumnManager.Get(bd.RelatedMainColumnID);
            var strWhere = "";

            if (dcMainCol.DataType == DataTypes.String || dcMainCol.DataType == DataTypes.Text)
            {
                // A DataRow gives DBNull rather than null for a missing value. DBNull's ToString
                // is "", so such a value compares with ''.
                var obj = ds.Tables[0].Rows[0][dcMainCol.Code];
                var value = "";
                if (obj != null)
                {
                    obj = obj.ToString().Replace("'", "''");
                    value = obj.ToString();
                }
                strWhere = dataColumnManager.Get(bd.RelatedColumnID).Code + "='" + obj + "'";
            }

            if (dcMainCol.DataType == DataTypes.Int)
            {
                var obj = ds.Tables[0].Rows[0][dcMainCol.Code];
                strWhere = dataColumnManager.Get(bd.RelatedColumnID).Code + "=" + obj;
            }
            strWhere = GetBdFilter(bd, strWhere);
            var sql = "SELECT ID  ";
            if (keyValue == null) strWhere = " 1=2 ";
            sql = sql + " FROM [" + bd.DataEntityCode + "] AS [" + bd.Name + "]  WITH(NOLOCK) WHERE " + strWhere;
            return sql;
        }

        /// <summary>
        /// The export query selects every column of the detail table without ordering. Only String
        /// keys are quoted here, and Text keys fall through to the row filter alone.
        /// </summary>
        public DataSet GetSubDataForExport(string bizEntityID, string bizDataID, string keyValue)
        {
            var bizDataManager = new BizDataManager();
            var bdPrimary = bizDataManager.GetPrimaryEntity(bizEntityID);
            var dataColumnManager = new DataColumnManager();
            var bd = bizDataManager.Get(bizDataID);
            var dcMainCol = dataColumnManager.Get(bd.RelatedMainColumnID);
            var strWhere = "";

            if (dcMainCol.DataType == DataTypes.String)
            {
                // The main table's code is resolved from the primary BizData's data entity ID, not
                // from its DataEntityCode property as GetSubData does.
                var obj = GetCellValue(GetDataEntityCode(bdPrimary.DataEntityID), dcMainCol.Code, "ID", keyValue);
                var value = "";
                if (obj != null)
                {
                    obj = obj.ToString().Replace("'", "''");
                    value = obj.ToString();
                }
                strWhere = GetDataColumnCode(bd.RelatedColumnID) + "='" + obj + "'";
            }

            if (dcMainCol.DataType == DataTypes.Int)
            {
                var relatedValue = GetCellValue(GetDataEntityCode(bdPrimary.DataEntityID), dcMainCol.Code, "ID", keyValue);
                var obj = relatedValue == null ? "null" : relatedValue.ToString();
                strWhere = GetDataColumnCode(bd.RelatedColumnID) + "=" + obj;
            }
            strWhere = GetBdFilter(bd, strWhere);
            var sql = "SELECT * ";

            var dataEntityMgr = new DataEntityManager();
            var dataEntity = dataEntityMgr.Get(bd.DataEntityID);
            sql = sql + " FROM [" + dataEntity.Code + "] AS [" + dataEntity.Name + "]  WITH(NOLOCK) WHERE " + strWhere;
            return DbAccess.Query(sql);
        }

        /// <summary>
        /// The user's data filter is placed before the caller's condition. Both are then mapped
        /// from column names to codes, and the select from makeSelectSQL covers the requested
        /// columns.
        /// </summary>
        public DataSet GetSubDataForExport(string bizEntityID, string bizDataID, string orderby, string condition, List<string> columnNames)
        {
            var manager = new BizDataManager();
            var bdPrimary = manager.GetPrimaryEntity(bizEntityID);
            if (bdPrimary == null) return null;

            var condition2 = GetDataFilter(bizEntityID, bdPrimary.Name);
            if (condition2 != "")
            {
                if (!string.IsNullOrEmpty(condition))
                    condition = condition2 + " AND " + condition;
                else
                    condition = condition2;
            }
            //替换condition中的字段名称为CODE
            condition = GetColumnCodesByNames(bizEntityID, condition);
            var wheresql = "";
            if (!string.IsNullOrEmpty(condition))
                wheresql = makeSelectSQL(bdPrimary, bizDataID, columnNames) + " WHERE " + condition;
            else
                wheresql = makeSelectSQL(bdPrimary, bizDataID, columnNames);
            // A caller-supplied sort, shaped by GetOrderString, takes precedence. Otherwise the
            // primary BizData's default ordering is used when it is not empty.
            var orderBy = manager.GetOrderBy(bdPrimary);
            if (!string.IsNullOrEmpty(orderby))
            {
                orderby = GetOrderString(bdPrimary, orderby);
                wheresql = wheresql + " order by " + GetColumnCodesByNames(bizEntityID, orderby);
            }
            else
            {
                if (orderBy != "") wheresql = wheresql + " order by " + GetColumnCodesByNames(bizEntityID, orderBy);
            }
            // Any query failure is reported as null rather than thrown.
            try
            {
                return DbAccess.Query(wheresql);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        ///     插入数据 包括一对多插入
        /// </summary>
        /// <param name="dataEntityID">前台传来的底层表</param>
        /// <param name="list">前台传来的列信息</param>
        /// <param name="parentValue">父节点</param>
        /// <param name="arrayList">一对多列信息</param>
        /// <param name="paraList">一对多参数列表</param>
        /// <returns>保存的新行主键</returns>
        public string Insert(string dataEntityID, IList<DataColumn> list, string parentValue,
                                    ArrayList arrayList, ArrayList paraList)
        {
            // keyValue receives the new row's key from makeInsertSQL. The main insert is first in
            // the batch, so the statements after it can refer to that key.
            var keyValue = "";

            var bizManager = new BizDataManager();
            var arrayListPara = new ArrayList();
            var arrayListRetPara = new ArrayList();
            var arrayListRet = new ArrayList();
            arrayListRet.Add(makeInsertSQL(dataEntityID, list, out keyValue, parentValue, "", out arrayListPara, false));
            arrayListRetPara.Add(arrayListPara);
            // Each dependent statement gets @KeyValue replaced by the new key and is paired by
            // index with paraList[i]. paraList must therefore have at least as many entries as
            // arrayList.
            for (var i = 0; i < arrayList.Count; i++)
            {
                arrayListRet.Add(ReplaceKeyValue(arrayList[i], keyValue));
                arrayListRetPara.Add(paraList[i]);
            }

            try
            {
                // All statements and their parameter lists go to DbAccess.Execute in a single
                // call. Any exception is reported as an empty key, so "" signals failure to the
                // caller.
                DbAccess.Execute(SqlCommon.GetArray(arrayListRet), arrayListRetPara);
                return keyValue;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        ///     插入数据 包括一对多插入
        /// </summary>
        /// <param name="dataEntityID">前台传来的底层表</param>
        /// <param name="list">前台传来的列信息</param>
        /// <param name="parentValue">父节点</param>
        /// <param name="arrayList">一对多列信息</param>
        /// <param name="paraList">一对多参数列表</param>
        /// <returns>保存的新行主键</returns>
        public string InsertForImport(string dataEntityID, IList<DataColumn> list, string parentValue,
                                    ArrayList arrayList, ArrayList paraList)
        {
            // This follows the same flow as Insert, differing only in the flags passed to
            // makeInsertSQL.
            var keyValue = "";

            var bizManager = new BizDataManager();
            var arrayListPara = new ArrayList();
            var arrayListRetPara = new ArrayList();
            var arrayListRet = new ArrayList();
            arrayListRet.Add(makeInsertSQL(dataEntityID, list, out keyValue, parentValue, "", out arrayListPara,true,false));
            arrayListRetPara.Add(arrayListPara);
            for (var i = 0; i < arrayList.Count; i++)
            {
                arrayListRet.Add(ReplaceKeyValue(arrayList[i], keyValue));
                arrayListRetPara.Add(paraList[i]);
            }

            try
            {
                DbAccess.Execute(SqlCommon.GetArray(arrayListRet), arrayListRetPara);
                return keyValue;
            }
            catch
            {
                return "";
            }
        }

        private string ReplaceKeyValue(object sql, string keyValue)
        {
            return sql.ToString().Replace("@KeyValue", keyValue);
        }
    }
}
