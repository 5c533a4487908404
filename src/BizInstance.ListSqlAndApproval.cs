/*
 * Builds SQL Server SELECT text for a business data's rows from its column metadata, and reads and
 * writes approval state, row versions, images and stored attachments. Each SELECT builder starts
 * with the row ID aliased [~ID~] and appends one projection per column. A single-select reference
 * column becomes a LEFT JOIN to the referenced table under the alias [ColumnName_RsEntityName],
 * and that alias's display column is projected in place of the raw key. The approval methods work
 * on the primary data entity's table, found through GetPrimaryDataEntityID and GetDataEntityCode.
 * They read approveby, or write approveby, approveon and updateversion together. Key values go
 * into SQL literals with single quotes doubled.
 */
using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Pelleren.DatabaseProvider;
using Pelleren.DataAccess;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;
using DataColumn = Pelleren.DataAccess.DataColumn;

namespace Pelleren.SqlServer
{
    public partial class BizInstance : IBizInstance
    {
        /// <summary>
        /// Builds the list query for a business data: master columns sorted by OrderNo, then merged
        /// with sub business data columns sorted by OrderNoInList, all in one ascending order.
        /// </summary>
        private string makeSelectSQL(BizData bd,List<string> columnNames)
        {
            BizColumnManager bcm = new BizColumnManager();
            // If the user has custom columns for this entity, the master and sub column lists both
            // come from the per-user GetAll overload.
            bool bHasCustomColumn = bcm.HasCustomColumn(bd.BizEntityID, Context.UserID);
            IList<BizColumn> cl;
            if (bHasCustomColumn)
                cl = bcm.GetAll(bd.ID, Context.UserID); 
            else
                cl = bcm.GetAll(bd.ID);
            DataColumnManager dcm = new DataColumnManager();
            DataEntityManager dem = new DataEntityManager();
            if (bd == null) return null;

            string deID = bd.DataEntityID;
            string bdName = bd.Name;

            string fromSql = "";

            // Keyed by DataColumn Name; a duplicate name keeps the first column. The lookup below
            // throws KeyNotFoundException when a BizColumn has no DataColumn with the same Name.
            Dictionary<string, DataColumn> dicColumns = new Dictionary<string, DataColumn>();

            IList<DataColumn> cl2 = dcm.GetAll(deID);
            foreach (DataColumn de in cl2)
            {
                if (!dicColumns.ContainsKey(de.Name))
                    dicColumns.Add(de.Name, de);
            }

            // The ID column always comes first; every later fragment is appended with a leading
            // comma.
            StringBuilder sb = new StringBuilder("SELECT DISTINCT " + bdName + ".ID as [~ID~] ");

            // 构建视图 按 OrderNo排序
            DataTable dt = new DataTable();
            // The table is only a sort buffer: "order" holds the sort number and "name" holds the
            // finished SQL fragment. Decimal typing makes the sort numeric, so 10 sorts after 9.
            dt.Columns.Add("order", System.Type.GetType("System.Decimal"));
            dt.Columns.Add("name");

            for (int i = 0; i < cl.Count; i++)
            {
                DataColumn col = dicColumns[cl[i].Name];

                // Long text and binary columns never appear in the list query, not even as a join.
                if (col.DataType == DataTypes.LongString || col.DataType == DataTypes.BlobBinary)
                {
                    // 不要列的操作
                    continue;
                }

                // For a reference column the join is always added, even when the column is hidden
                // or ColumnHasRight denies it; only the projection depends on those checks.
                // Example: column Dept referring to entity Department gives
                // "[Dept_Department].<display code> AS [Dept]", joined on bdName.<Code> =
                // [Dept_Department].<RsColumnCode>.
                if (col.RsEntity != "" && !col.RsMultiSelect)
                    //编码的中文转换
                {
                    if ((cl[i].VisibleInList || cl[i].VisibleInCard || cl[i].OrderColumn) && ColumnHasRight(cl[i].ID, cl[i].DataColumnID))
                    {
                        string n_sql = "[" + cl[i].Name + "_" + col.RsEntityName + "]." + col.RsDisplayColumnCode + " AS [" + cl[i].Name + "]";
                        // 一一加入 view
                        DataRow dr = dt.NewRow();
                        dr[0] = cl[i].OrderNo;
                        dr[1] = n_sql;
                        dt.Rows.Add(dr);
                    }
                    fromSql = fromSql + " LEFT JOIN " + col.RsEntityCode + " [" + cl[i].Name + "_" + col.RsEntityName + "] WITH(NOLOCK) ON " + bdName + "." + cl[i].Code + " = [" + cl[i].Name + "_" + col.RsEntityName + "]." + col.RsColumnCode;
                }
                else
                {
                    // A plain column needs list, card or order visibility and a passing
                    // ColumnHasRight; otherwise it contributes nothing.
                    if (cl[i].VisibleInList || cl[i].VisibleInCard || cl[i].OrderColumn)
                    {
                        if(!ColumnHasRight(cl[i].ID,cl[i].DataColumnID))
                            continue;
                        if (col.DataType == DataTypes.Bool)
                        {

                            // Only the value 1 shows as a check mark; 0 and NULL both show as an
                            // empty string.
                            string n_sql = "(case " + bdName + ".[" + cl[i].Code + "] when 1 then '√' else '' end) AS [" + cl[i].Name + "]";
                            // 一一加入 view
                            DataRow dr = dt.NewRow();
                            dr[0] = cl[i].OrderNo;
                            dr[1] = n_sql;
                            dt.Rows.Add(dr);
                        }
                        else
                        {
                            string n_sql = bdName + ".[" + cl[i].Code + "] AS [" + cl[i].Name + "]";
                            // 一一加入 view
                            DataRow dr = dt.NewRow();
                            dr[0] = cl[i].OrderNo;
                            dr[1] = n_sql;
                            dt.Rows.Add(dr);
                        }
                    }
                }
            }

            // Sub business data belong to the same biz entity as bd and are added as extra list
            // columns.
            BizDataManager bdm = new BizDataManager();
            IList<BizData> bdl = bdm.GetAll(bd.BizEntityID);

            // 列出查询界面的从表列
            foreach (BizData subBd in bdl)
            {
                // A sub business data contributes only when it is not primary and DisplayInList is
                // set. Its columns are not passed through ColumnHasRight.
                if (!subBd.IsPrimary && subBd.DisplayInList)
                {
                    string subBdName = subBd.Name;

                    IList<BizColumn> subcl;
                    if (bHasCustomColumn)
                        subcl = bcm.GetAll(subBd.ID, Context.UserID);
                    else
                        subcl = bcm.GetAll(subBd.ID);

                    foreach (BizColumn subbc in subcl)
                    {
                        if (subbc.DC.DataType == DataTypes.LongString || subbc.DC.DataType == DataTypes.BlobBinary)
                        {
                            // 不要列的操作
                            continue;
                        }

                        // OrderNoInList is both the filter and the sort key: 0 or below hides the
                        // column, and a positive value places it among the master columns' OrderNo
                        // values.
                        if (subbc.OrderNoInList > 0)
                        {

                            // Uses the same [Name_RsEntityName] alias scheme as the master
                            // reference columns, but qualified by the sub column's own Name.
                            if (subbc.DC.RsEntity != "" && !subbc.DC.RsMultiSelect)
                            {
                                //编码的中文转换
                                string n_sql = "[" + subbc.Name + "_" + subbc.DC.RsEntityName + "]." + subbc.DC.RsDisplayColumnCode + " AS [" + subbc.Name + "]";
                                // 一一加入 view
                                DataRow dr = dt.NewRow();
                                dr[0] = subbc.OrderNoInList;
                                dr[1] = n_sql;
                                dt.Rows.Add(dr);
                            }
                            else
                            {
                                if (subbc.DC.DataType == DataTypes.Bool)
                                {

                                    string n_sql = "(case " + subBd.Name + ".[" + subbc.Code + "] when 1 then '√' else '' end) AS [" + subbc.Name + "]";
                                    // 一一加入 view
                                    DataRow dr = dt.NewRow();
                                    dr[0] = subbc.OrderNoInList;
                                    dr[1] = n_sql;
                                    dt.Rows.Add(dr);
                                }
                                else
                                {
                                    string n_sql = subBd.Name + ".[" + subbc.Code + "] AS [" + subbc.Name + "]";
                                    // 一一加入 view
                                    DataRow dr = dt.NewRow();
                                    dr[0] = subbc.OrderNoInList;
                                    dr[1] = n_sql;
                                    dt.Rows.Add(dr);
                                }
                            }
                        }
                    }
                }
            }
            // An empty filter keeps every row, and the sort puts fragments from master and sub
            // columns in one ascending order. Example: master OrderNo 1 and 3 with a sub
            // OrderNoInList of 2 gives master, sub, master.
            DataRow[] rows = dt.Select("", "order asc");
            foreach (DataRow dr in rows)
                sb.Append("," + dr[1]);

            // The physical table from GetDataEntityCode is aliased with the biz data name, so
            // every "bdName." prefix in the fragments and joins resolves to it.
            return sb.ToString() + " FROM " + GetDataEntityCode(deID) + " " + bdName + " WITH(NOLOCK) " + fromSql;
        }

        /// <summary>
        /// Returns only the LEFT JOIN text for bd's single-select reference columns, using the same
        /// aliases as makeSelectSQL, so it can be appended to a FROM clause built elsewhere.
        /// </summary>
        private string getRefTables(BizData bd)
        {
            BizColumnManager bcm = new BizColumnManager();
            IList<BizColumn> cl = bcm.GetAll(bd.ID);
            DataColumnManager dcm = new DataColumnManager();
            DataEntityManager dem = new DataEntityManager();
            if (bd == null) return null;

            string deID = bd.DataEntityID;
            string bdName = bd.Name;

            string fromSql = "";

            Dictionary<string, DataColumn> dicColumns = new Dictionary<string, DataColumn>();

            IList<DataColumn> cl2 = dcm.GetAll(deID);
            // Unlike makeSelectSQL, there is no ContainsKey check, so two DataColumns with the
            // same Name throw ArgumentException.
            foreach (DataColumn de in cl2)
                dicColumns.Add(de.Name, de);

            for (int i = 0; i < cl.Count; i++)
            {
                DataColumn col = dicColumns[cl[i].Name];

                if (col.DataType == DataTypes.LongString || col.DataType == DataTypes.BlobBinary)
                {
                    // 不要列的操作
                    continue;
                }

                if (col.RsEntity != "" && !col.RsMultiSelect)
                    //编码的中文转换
                    fromSql = fromSql + " LEFT JOIN " + col.RsEntityCode + " [" + cl[i].Name + "_" + col.RsEntityName + "] WITH(NOLOCK) ON " + bdName + "." + cl[i].Code + " = [" + cl[i].Name + "_" + col.RsEntityName + "]." + col.RsColumnCode;
            }

            return fromSql;
        }


        /// <summary>
        /// Builds a query over bd's data entity plus one sub business data. Which columns appear is
        /// decided by columnNames: plain names for master columns and "[SubName].Column" for sub
        /// columns.
        /// </summary>
        private string makeSelectSQL(BizData bd, string subBizDataID, List<string> columnNames)
        {
            DataColumnManager dcm = new DataColumnManager();
            DataEntityManager dem = new DataEntityManager();
            BizDataManager bdm = new BizDataManager();

            if (bd == null) return null;

            string deID = bd.DataEntityID;
            string bdName = bd.Name;

            string fromSql = "";

            BizData subBd = bdm.Get(subBizDataID);

            // Iterates raw DataColumns rather than BizColumns, so visibility flags and rights
            // checks do not apply here.
            IList<DataColumn> cl = dcm.GetAll(deID);

            BizColumnManager bcm = new BizColumnManager();

            StringBuilder sb = new StringBuilder("SELECT DISTINCT " + bdName + ".ID as [~ID~] ");
            for (int i = 0; i < cl.Count; i++)
            {
                DataColumn dc = cl[i];

                if (dc.DataType == DataTypes.LongString || dc.DataType == DataTypes.BlobBinary)
                {
                    // 不要列的操作
                    continue;
                }

                // A master column not named in columnNames is still kept when some BizColumn of bd
                // points to it with OrderColumn set.
                if(!columnNames.Contains(dc.Name))
                {
                    bool hasColumn = false;
                    IList<BizColumn> bcl = bcm.GetAll(bd.ID);
                    foreach (BizColumn bc in bcl)
                    {
                        if (bc.DataColumnID == dc.ID && bc.OrderColumn)
                        {
                            hasColumn=true;
                        }
                    }

                    if (!hasColumn)
                        continue;
                }

                // The join is added only for columns that passed the filter above; the loop
                // further down adds joins for the remaining reference columns.
                if (dc.RsEntity != "" && !dc.RsMultiSelect)
                {
                    //编码的中文转换
                    sb.Append(",[" + cl[i].Name + "_" + dc.RsEntityName + "]." + dc.RsDisplayColumnCode + " AS [" + cl[i].Name + "]");
                    fromSql = fromSql + " LEFT JOIN " + dc.RsEntityCode + " [" + cl[i].Name + "_" + dc.RsEntityName + "] WITH(NOLOCK) ON " + bdName + "." + cl[i].Code + " = [" + cl[i].Name + "_" + dc.RsEntityName + "]." + dc.RsColumnCode;
                }
                else
                {
                    if (dc.DataType == DataTypes.Bool)
                    {
                        sb.Append(",(case " + bdName + ".[" + cl[i].Code + "] when 1 then '√' else '' end) AS [" + cl[i].Name + "]");
                    }
                    else
                    {
                        sb.Append("," + bdName + ".[" + cl[i].Code + "] AS [" + cl[i].Name + "]");
                    }
                }
            }

            // 自动加入查询视图里的表连接
            fromSql += GetTableConnection(bd.BizEntityID);

            // Adds joins for reference columns from the user's column list that are not yet
            // joined. The Contains test matches the "LEFT JOIN code [alias]" prefix, so an alias
            // joined by the first loop or by GetTableConnection is skipped, while a new alias gets
            // a full join.
            IList<BizColumn> cl2 = bcm.GetAll(bd.ID, Context.UserID);
            for (int j = 0; j < cl2.Count; j++)
            {
                DataColumn dc = cl2[j].DC;

                if (dc.DataType == DataTypes.LongString || dc.DataType == DataTypes.BlobBinary)
                {
                    continue;
                }

                if (dc.RsEntity != "" && !dc.RsMultiSelect && !fromSql.Contains("LEFT JOIN " + dc.RsEntityCode + " [" + cl2[j].Name + "_" + dc.RsEntityName + "]"))
                {
                    fromSql = fromSql + " LEFT JOIN " + dc.RsEntityCode + " [" + cl2[j].Name + "_" + dc.RsEntityName + "] WITH(NOLOCK) ON " + bdName + "." + cl2[j].Code + " = [" + cl2[j].Name + "_" + dc.RsEntityName + "]." + dc.RsColumnCode;
                }
            }

            // Sub columns are read from the sub business data's own data entity and selected only
            // when columnNames holds "[SubName].Name". Example: "[Lines].Qty" selects Lines.[<Qty
            // code>] AS [Qty].
            cl = dcm.GetAll(subBd.DataEntityID);
            for (int i = 0; i < cl.Count; i++)
            {
                DataColumn dc = cl[i];

                if (dc.DataType == DataTypes.LongString || dc.DataType == DataTypes.BlobBinary)
                {
                    // 不要列的操作
                    continue;
                }

                if (!columnNames.Contains("[" + subBd.Name + "]." + dc.Name))
                    continue;

                // Sub reference aliases get the sub name in front, e.g. [Lines_Product_Goods], so
                // they cannot clash with master aliases. They join on SubName.<Code>.
                if (dc.RsEntity != "" && !dc.RsMultiSelect)
                {
                    //编码的中文转换
                    sb.Append(",[" + subBd.Name + "_" + cl[i].Name + "_" + dc.RsEntityName + "]." + dc.RsDisplayColumnCode + " AS [" + cl[i].Name + "]");
                    fromSql = fromSql + " LEFT JOIN " + dc.RsEntityCode + " [" + subBd.Name + "_" + cl[i].Name + "_" + dc.RsEntityName + "] WITH(NOLOCK) ON " + subBd.Name + "." + cl[i].Code + " = [" + subBd.Name + "_" + cl[i].Name + "_" + dc.RsEntityName + "]." + dc.RsColumnCode;
                }
                else
                {
                    if (dc.DataType == DataTypes.Bool)
                    {
                        sb.Append(",(case " + subBd.Name + ".[" + cl[i].Code + "] when 1 then '√' else '' end) AS [" + cl[i].Name + "]");
                    }
                    else
                    {
                        sb.Append("," + subBd.Name + ".[" + cl[i].Code + "] AS [" + cl[i].Name + "]");
                    }
                }
            }

            return sb.ToString() + " FROM " + GetDataEntityCode(deID) + " " + bdName + " WITH(NOLOCK) " + fromSql;
        }

        /// <summary>
        /// Selects every BizColumn of bd without DISTINCT and without skipping long text or binary
        /// types. Each result column is aliased by its DataColumnID, and dicColumn maps that ID to
        /// its DataColumn, so a caller can pair result columns with their metadata.
        /// </summary>
        private string makeSelectSQLAllColumn(BizData bd, out Dictionary<string, DataColumn> dicColumn)
        {
            dicColumn = new Dictionary<string, DataColumn>();
            
            BizColumnManager bcm = new BizColumnManager();
            IList<BizColumn> cl = bcm.GetAll(bd.ID);
            DataColumnManager dcm = new DataColumnManager();
            DataEntityManager dem = new DataEntityManager();
            if (bd == null) return null;

            string deID = bd.DataEntityID;
            string bdName = bd.Name;
            
            string fromSql = "";

            IList<DataColumn> cl2 = dcm.GetAll(deID);
            foreach (DataColumn de in cl2)
                dicColumn.Add(de.ID, de);

            StringBuilder sb = new StringBuilder("SELECT " + bdName + ".ID as [~ID~] ");
            for (int i = 0; i < cl.Count; i++)
            {
                // The lookup is by DataColumnID, so a BizColumn whose DataColumnID is missing from
                // the entity throws KeyNotFoundException.
                DataColumn col = dicColumn[cl[i].DataColumnID];

                if (col.RsEntity != "" && !col.RsMultiSelect)
                {
                    //编码的中文转换
                    sb.Append(",[" + cl[i].Name + "_" + col.RsEntityName + "]." + col.RsDisplayColumnCode + " AS [" + cl[i].DataColumnID + "]");
                    fromSql = fromSql + " LEFT JOIN " + col.RsEntityCode + " [" + cl[i].Name + "_" + col.RsEntityName + "] WITH(NOLOCK) ON " + bdName + "." + cl[i].Code + " = [" + cl[i].Name + "_" + col.RsEntityName + "]." + col.RsColumnCode;
                }
                else
                {
                    sb.Append("," + bdName + ".[" + cl[i].Code + "] AS [" + cl[i].DataColumnID + "]");
                }
            }

            return sb.ToString() + " FROM " + GetDataEntityCode(deID) + " " + bdName + " WITH(NOLOCK) " + fromSql;
        }

        /// <summary>
        /// Selects every DataColumn of the data entity, aliased by Name, ignoring BizColumn
        /// settings. bd must not be null, because it is dereferenced at once.
        /// </summary>
        public string makeSelectSQLAllColumn(BizData bd)
        {
            BizColumnManager bcm = new BizColumnManager();
            DataColumnManager dcm = new DataColumnManager();
            DataEntityManager dem = new DataEntityManager();

            string deID = bd.DataEntityID;
            string bdName = bd.Name;

            string fromSql = "";

            IList<DataColumn> cl2 = dcm.GetAll(deID);

            StringBuilder sb = new StringBuilder("SELECT " + bdName + ".ID as [~ID~] ");
            for (int i = 0; i < cl2.Count; i++)
            {
                DataColumn col = cl2[i];

                if (col.RsEntity !="" && !col.RsMultiSelect)
                {
                    //编码的中文转换
                    sb.Append(",[" + col.Name + "_" + col.RsEntityName + "]." + col.RsDisplayColumnCode + " AS [" + col.Name +"]");
                    fromSql = fromSql + " LEFT JOIN " + col.RsEntityCode + " [" + col.Name + "_" + col.RsEntityName + "] WITH(NOLOCK) ON " + bdName + "." + col.Code + " = [" + col.Name + "_" + col.RsEntityName + "]." + col.RsColumnCode;
                }
                else
                {
                    sb.Append("," + bdName + ".[" + col.Code + "] AS [" + col.Name + "]");
                }
            }

            return sb.ToString() + " FROM " + GetDataEntityCode(deID) + " " + bdName + " WITH(NOLOCK) " + fromSql;
        }

        /// <summary>
        /// Returns a query that counts distinct master IDs. It uses the same reference join aliases
        /// as the list query, plus the entity's table connections, so conditions written against
        /// those aliases also work here.
        /// </summary>
        public string makeSelectSQLAllColumnForAlert(BizData bd)
        {
            BizColumnManager bcm = new BizColumnManager();
            DataColumnManager dcm = new DataColumnManager();
            DataEntityManager dem = new DataEntityManager();
            
            string deID = bd.DataEntityID;
            string bdName = bd.Name;

            string fromSql = "";

            IList<DataColumn> cl2 = dcm.GetAll(deID);

            // Only the count is selected; the loop below adds joins and no projections.
            StringBuilder sb = new StringBuilder("SELECT count(distinct " + bdName + ".ID)  ");
            for (int i = 0; i < cl2.Count; i++)
            {
                DataColumn col = cl2[i];

                if (col.DataType == DataTypes.LongString || col.DataType == DataTypes.BlobBinary)
                {
                    // 不要列的操作
                    continue;
                }

                // Non-reference columns add nothing; only single-select reference columns produce
                // a join.
                if (col.RsEntity != "" && !col.RsMultiSelect)
                {
                    //编码的中文转换
                    fromSql = fromSql + " LEFT JOIN " + col.RsEntityCode + " [" + col.Name + "_" + col.RsEntityName + "] WITH(NOLOCK) ON " + bdName + "." + col.Code + " = [" + col.Name + "_" + col.RsEntityName + "]." + col.RsColumnCode;
                }
                else
                {
                }
            }

            // 自动加入查询视图里的表连接
            fromSql += GetTableConnection(bd.BizEntityID);

            return sb.ToString() + " FROM " + GetDataEntityCode(deID) + " " + bdName + " WITH(NOLOCK) " + fromSql;
        }

        /// <summary>
        /// 生成查询SQL，可输出列ID与DataColumn的映射
        /// </summary>
        /// <param name="dicColumn">输出的字典是以（列ID，列实例） 保存</param>
        private string makeSelectSQLForValue(BizData bd, out Dictionary<string,DataColumn> dicColumn)
        {
            dicColumn = new Dictionary<string, DataColumn>();
            
            BizColumnManager bcm = new BizColumnManager();
            IList<BizColumn> cl = bcm.GetAll(bd.ID);
            DataColumnManager dcm = new DataColumnManager();
            DataEntityManager dem = new DataEntityManager();
            if (bd == null) return null;

            string deID = bd.DataEntityID;
            string bdName = bd.Name;
            
            string fromSql = "";

            IList<DataColumn> cl2 = dcm.GetAll(deID);
            foreach (DataColumn de in cl2)
                dicColumn.Add(de.ID, de);

            StringBuilder sb = new StringBuilder("SELECT " + bdName + ".ID as [~ID~] ");
            for (int i = 0; i < cl.Count; i++)
            {
                DataColumn col = dicColumn[cl[i].DataColumnID];

                if (col.RsEntity != "" && !col.RsMultiSelect)
                {
                    //编码的中文转换
                    sb.Append(",[" + cl[i].Name + "_" + col.RsEntityName + "]." + col.RsDisplayColumnCode + " AS [" + cl[i].DataColumnID + "_text]");
                    fromSql = fromSql + " LEFT JOIN " + col.RsEntityCode + " [" + cl[i].Name + "_" + col.RsEntityName + "] ON " + bdName + "." + cl[i].Code + " = [" + cl[i].Name + "_" + col.RsEntityName + "]." + col.RsColumnCode;
                }
                // The raw value is appended for reference columns too, after the _text column, so
                // both the key and its display text come back.
                sb.Append("," + bdName + ".[" + cl[i].Code + "] AS [" + cl[i].DataColumnID + "]");
            }

            return sb.ToString() + " FROM " + GetDataEntityCode(deID) + " " + bdName + " WITH(NOLOCK) " + fromSql;
        }

        /// <summary>
        /// For printing, a reference column yields two columns: [Name_Value] with the key read from
        /// the joined table, and [Name] with its display text. [Name_Value] is NULL when the join
        /// finds no match, even if the master row holds a key.
        /// </summary>
        private string makeSelectForPrint(BizData bd)
        {
            Dictionary<string, DataColumn> dicColumn = new Dictionary<string, DataColumn>();

            BizColumnManager bcm = new BizColumnManager();
            IList<BizColumn> cl = bcm.GetAll(bd.ID);
            DataColumnManager dcm = new DataColumnManager();
            DataEntityManager dem = new DataEntityManager();
            if (bd == null) return null;

            string deID = bd.DataEntityID;
            string bdName = bd.Name;

            string fromSql = "";

            IList<DataColumn> cl2 = dcm.GetAll(deID);
            foreach (DataColumn de in cl2)
                dicColumn.Add(de.ID, de);

            StringBuilder sb = new StringBuilder("SELECT " + bdName + ".ID as [~ID~] ");
            for (int i = 0; i < cl.Count; i++)
            {
                DataColumn col = dicColumn[cl[i].DataColumnID];

                if (col.RsEntity != "" && !col.RsMultiSelect)
                {
                    //编码的中文转换
                    sb.Append(",[" + cl[i].Name + "_" + col.RsEntityName + "]." + col.RsColumnCode + " AS [" + cl[i].Name + "_Value]");
                    sb.Append(",[" + cl[i].Name + "_" + col.RsEntityName + "]." + col.RsDisplayColumnCode + " AS [" + cl[i].Name + "]");
                    fromSql = fromSql + " LEFT JOIN " + col.RsEntityCode + " [" + cl[i].Name + "_" + col.RsEntityName + "] WITH(NOLOCK) ON " + bdName + "." + cl[i].Code + " = [" + cl[i].Name + "_" + col.RsEntityName + "]." + col.RsColumnCode;
                }
                else
                {
                    sb.Append("," + bdName + ".[" + cl[i].Code + "] AS [" + cl[i].Name + "]");
                }
            }

            return sb.ToString() + " FROM " + GetDataEntityCode(deID) + " " + bdName + " WITH(NOLOCK) " + fromSql;
        }
        
        /// <summary>
        /// Finds the data entity's column whose code is "ID".
        /// </summary>
        public DataColumn GetIDColumn(string dataEntityID)
        {
            DataColumnManager dcm = new DataColumnManager();

            return dcm.GetByCode(dataEntityID, "ID");
        }

        /// <summary>
        /// Returns the row's updateversion, or -1 on any failure. That includes no matching row, a
        /// NULL value (a DBNull cast to int throws) and a non-int column type.
        /// </summary>
        public int GetRowUpdateVersion(string dataEntityID, string keyValue)
        {
            string sql = "SELECT updateversion FROM " + GetDataEntityCode(dataEntityID) + "  WITH(NOLOCK) where id='" + (keyValue ?? "").Replace("'", "''") + "'";
            try
            {
                DataSet dsR = DbAccess.Query(sql);

                return (int)dsR.Tables[0].Rows[0][0];
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Empty IDs give false without a query; a null keyValue is queried as an empty key. A
        /// missing row or any query error also gives false.
        /// </summary>
        public bool RecordHasApproved(string bizEntityID, string keyValue)
        {
            if (bizEntityID == "" || keyValue == "")
                return false;

            string primaryDataEntityID = GetPrimaryDataEntityID(bizEntityID);

            string sql = "SELECT approveby FROM " + GetDataEntityCode(primaryDataEntityID) + "  WITH(NOLOCK) where id='" + (keyValue ?? "").Replace("'", "''") + "'";
            try
            {
                DataSet dsR = DbAccess.Query(sql);

                // A NULL cell comes back as DBNull, whose ToString is "". So NULL and an empty
                // approveby both count as not approved.
                if (dsR.Tables[0].Rows[0][0] == null || dsR.Tables[0].Rows[0][0].ToString() == "")
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns a DataSet of (id, approveby) for a comma-separated key list. It returns null for
        /// empty arguments or when no non-empty key remains. Query errors are not caught.
        /// </summary>
        public DataSet GetApprover(string bizEntityID, string keyValues)
        {
            if (bizEntityID == "" || keyValues == "")
                return null;

            string primaryDataEntityID = GetPrimaryDataEntityID(bizEntityID);

            string idList = quoteKeyList(keyValues);
            if (idList == "")
                return null;

            string sql = "SELECT id,approveby FROM " + GetDataEntityCode(primaryDataEntityID) + "  WITH(NOLOCK) where id in (" + idList + ")";

            return DbAccess.Query(sql);
        }

        /// <summary>
        /// Normalizes each comma-separated key to one quoted SQL literal. Example: "a, 'b''c' ,,"
        /// trims to a and 'b''c'. The outer quotes of the second are stripped and '' unescaped to
        /// b'c, then it is requoted as 'b''c'. Empty parts are dropped, giving "'a','b''c'".
        /// </summary>
        private static string quoteKeyList(string keyValues)
        {
            List<string> items = new List<string>();
            foreach (string part in (keyValues ?? "").Split(','))
            {
                string key = part.Trim();
                // A part of exactly "''" strips to an empty key and is dropped. A lone "'" is too
                // short to strip and becomes the literal ''''.
                if (key.Length >= 2 && key.StartsWith("'") && key.EndsWith("'"))
                    key = key.Substring(1, key.Length - 2).Replace("''", "'");
                if (key == "")
                    continue;
                items.Add("'" + key.Replace("'", "''") + "'");
            }
            return string.Join(",", items);
        }

        public string ApproveRecord(string bizEntityID, string keyValue)
        {
            string primaryDataEntityID = GetPrimaryDataEntityID(bizEntityID);
            // Local server time in a fixed sortable format. It is stored in approveon and returned
            // to the caller.
            String approveOn = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Approving also increments updateversion, so a version read earlier with
            // GetRowUpdateVersion no longer matches.
            string sql = "UPDATE " + GetDataEntityCode(primaryDataEntityID) + " set approveby='" + (Context.LoginName ?? "").Replace("'", "''") + "',approveon='" + approveOn + "',updateversion=updateversion+1 where id='" + (keyValue ?? "").Replace("'", "''") + "'";
            try
            {
                // Bizflow processing runs only after the update has executed. If it throws, the
                // method returns "" even though the row is already marked approved.
                DbAccess.Execute(sql);

                BizflowInstanceManager bim = new BizflowInstanceManager();
                bim.SetContext(Context);
                string errString = "";
                // Only an exception changes the result; errString is not examined.
                bim.processBizflow(bizEntityID, keyValue, out errString);

                return approveOn;
            }
            catch
            {
                return "";
            }
        }

        public bool CancelApproveRecord(string bizEntityID, string keyValue)
        {
            string primaryDataEntityID = GetPrimaryDataEntityID(bizEntityID);
            // Clears both approval fields to empty strings, which RecordHasApproved treats as not
            // approved, and increments updateversion. No bizflow processing runs on cancel.
            string sql = "UPDATE " + GetDataEntityCode(primaryDataEntityID) + " set approveby='',approveon='',updateversion=updateversion+1 where id='" + (keyValue ?? "").Replace("'", "''") + "'";
            try
            {
                DbAccess.Execute(sql);

                return true;
            }
            catch
            {
                return false;
            }
        }
 

        /// <summary>
        /// A null image gives an empty array. Otherwise the image is re-encoded in its own format
        /// when that is JPEG, GIF, PNG or BMP, and as JPEG otherwise. Example: a TIFF image comes
        /// back as JPEG bytes.
        /// </summary>
        public byte[] imageToByteArray(System.Drawing.Image imageIn)
        {
            byte[] byteArray = new byte[0];

            if (imageIn == null)
                return byteArray;

            MemoryStream ms = new MemoryStream();
            System.Drawing.Imaging.ImageFormat imgf = GetImageFormat(imageIn);
            if (imgf == null)
                imgf = System.Drawing.Imaging.ImageFormat.Jpeg;
            imageIn.Save(ms, imgf);

            return ms.ToArray();
        }

        /// <summary>
        /// Compares RawFormat with the four supported formats and returns null for any other, which
        /// the caller treats as JPEG.
        /// </summary>
        private static ImageFormat GetImageFormat(Image _img)
        {
            if (_img.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Jpeg))
            {
                return System.Drawing.Imaging.ImageFormat.Jpeg;
            }
            else if (_img.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Gif))
            {
                return System.Drawing.Imaging.ImageFormat.Gif;
            }
            else if (_img.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Png))
            {
                return System.Drawing.Imaging.ImageFormat.Png;
            }
            else if (_img.RawFormat.Equals(System.Drawing.Imaging.ImageFormat.Bmp))
            {
                return System.Drawing.Imaging.ImageFormat.Bmp;
            }
            return null;
        }

        public System.Drawing.Image byteArrayToImage(byte[] byteArrayIn)
        {
            // The stream is left open, because GDI+ requires the source stream to stay open for
            // the lifetime of an image loaded with FromStream.
            MemoryStream ms = new MemoryStream(byteArrayIn);
            System.Drawing.Image returnImage = System.Drawing.Image.FromStream(ms);

            return returnImage;
        }

        private Bitmap GetImageFromBase64(string base64)
        {
            // Invalid base64 throws FormatException. Data that decodes to a metafile rather than a
            // raster image makes the Bitmap cast throw.
            return (Bitmap)byteArrayToImage(Convert.FromBase64String(base64));
        }

        private byte[] Bitmap2Byte(Bitmap bitmap)
        {
            return imageToByteArray(bitmap);
        }

        /// <summary>
        /// Returns null when the primary business data cannot be resolved or no row has that ID;
        /// otherwise returns createby as text.
        /// </summary>
        public string GetCreator(string bizEntityID, string keyValue)
        {
            BizDataManager bdm = new BizDataManager();
            BizData bd = bdm.Get(GetPrimaryBizDataID(bizEntityID));
            if (bd == null)
                return null;

            string dataEntityID = bd.DataEntityID;
            string sql = "";

            sql = "SELECT createby FROM " + GetDataEntityCode(dataEntityID) + "  WITH(NOLOCK) WHERE ID='" + (keyValue ?? "").Replace("'", "''") + "'";

            DataSet ds = DbAccess.Query(sql);
            if (ds.Tables[0].Rows.Count>0)
                return ds.Tables[0].Rows[0][0].ToString();
            else
                return null;
        }

        /// <summary>
        /// Returns "" for a NULL approveby. With no matching row, the Rows[0] access throws instead
        /// of returning null.
        /// </summary>
        public string GetApproveBy(string bizEntityID, string keyValue)
        {
            BizDataManager bdm = new BizDataManager();
            BizData bd = bdm.Get(GetPrimaryBizDataID(bizEntityID));
            if (bd == null)
                return null;

            string dataEntityID = bd.DataEntityID;
            string sql = "";

            sql = "SELECT approveby FROM " + GetDataEntityCode(dataEntityID) + "  WITH(NOLOCK) WHERE ID='" + (keyValue ?? "").Replace("'", "''") + "'";

            DataSet ds = DbAccess.Query(sql);

            return ds.Tables[0].Rows[0][0].ToString();
        }

        /// <summary>
        /// Writes the stored attachment bytes to path/filename and returns that full path. It
        /// returns "" when no row matches or attachfile is not a byte array, such as a NULL value.
        /// </summary>
        public string OutputAttachFile(string id, string path)
        {
            string sql = "select * from base_bizattach where id='" + (id ?? "").Replace("'", "''") + "'";

            DataSet ds = DbAccess.Query(sql);
            if (ds.Tables[0].Rows.Count > 0)
            {
                string fileName = Path.Combine(path, ds.Tables[0].Rows[0]["filename"].ToString());
                byte[] bFile = ds.Tables[0].Rows[0]["attachfile"] as byte[];
                if (bFile != null)
                {
                    // FileMode.Create overwrites an existing file of the same name. SetLength
                    // sizes the file before the bytes are written.
                    FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                    fs.SetLength(bFile.Length);
                    fs.Write(bFile, 0, bFile.Length);
                    fs.Close();

                    return fileName;
                }
            }
            return "";
        }
    }
}
