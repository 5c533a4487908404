/*
 * Builds SQL Server SELECT text for a business data set from its column metadata, without running
 * it. Each method loads the business columns for the set and the entity's data columns, matching
 * them by name. It then walks the business columns in order. Image and long-text columns are
 * skipped, except that one variant keeps images. A single-choice lookup column gets a LEFT JOIN
 * aliased "[column name]_[lookup entity name]" and selects its display column. Other columns are
 * selected directly, and a Bool column becomes a mark or text. The variants differ in which
 * columns they keep, whether they check the user's column rights, and whether they also return an
 * ID-only query, a totals query or a grouped count.
 */
#region Using namespace

using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using ChnCharInfo;
using Pelleren.DataAccess;
using DataColumn = Pelleren.DataAccess.DataColumn;

#endregion

namespace Pelleren.SqlServer
{
    public partial class BizInstance : IBizInstance
    {
        #region IBizInstance 成员

        /// <summary>
        /// 生成查询内容的sql语句
        /// </summary>
        /// <param name="bd">BizData对象</param>
        /// <returns>Sql语句</returns>
        public string MakeSelectSQL(BizData bd, string valueField, string displayField)
        {
            // A null BizData yields null instead of SQL, so callers must test the result before
            // concatenating onto it.
            if (bd == null) return null;

            BizColumnManager bcm = new BizColumnManager();

            // The order of this list fixes the order of the select items and of the LEFT JOINs in
            // the result.
            IList<BizColumn> bcs = bcm.GetAll(bd.ID);

            DataColumnManager dcm = new DataColumnManager();
            DataEntityManager dem = new DataEntityManager();

            string deID = bd.DataEntityID;

            string tabname = bd.Name;

            string others = "";

            Dictionary<string, DataColumn> dcDic = new Dictionary<string, DataColumn>();

            //加载DataColumn信息
            IList<DataColumn> dcs = dcm.GetAll(deID);
            // Dictionary.Add throws on a second data column with the same Name; the makeSelectSQL
            // overloads below instead keep the first one.
            foreach (DataColumn dc in dcs)
                dcDic.Add(dc.Name, dc);


            // DISTINCT collapses duplicate rows that the lookup joins could produce, and the row
            // key is always returned under the fixed alias [~ID~].
            StringBuilder selectString = new StringBuilder("SELECT DISTINCT " + tabname + ".ID as [~ID~] ");
            for (int i = 0; i < bcs.Count; i++)
            {
                // The indexer throws KeyNotFoundException when a business column has no data
                // column of the same name, so both lists must agree on names.
                DataColumn dc = dcDic[bcs[i].Name];

                // Image and long-text values are never selected, and they get no join either.
                if (dc.DataType == DataTypes.Image || dc.DataType == DataTypes.LongString) continue;

                // Only single-choice lookups are joined; a multi-select lookup falls through to
                // the plain branch and is read as its raw stored value.
                if (dc.RsEntity != "" && !dc.RsMultiSelect)
                {
                    if (bcs[i].VisibleInList) selectString.Append(",[" + bcs[i].Name + "_" + dc.RsEntityName + "]." + dc.RsDisplayColumnCode + " AS [" + bcs[i].Name + "]");
                    // The join is added even when the display column is not selected. A hidden
                    // lookup column still joins its entity, and its alias stays usable in anything
                    // appended after the returned text.
                    others = others + " LEFT JOIN " + dc.RsEntityCode + " [" + bcs[i].Name + "_" + dc.RsEntityName + "] WITH(NOLOCK) ON " + tabname + "." + bcs[i].Code + " = [" + bcs[i].Name + "_" + dc.RsEntityName + "]." + dc.RsColumnCode;
                }
                else if (bcs[i].Name == valueField || bcs[i].Name == displayField)
                {
                    // In this branch a plain column is selected only when its name is the
                    // requested value field or display field. Every other plain column is left
                    // out.
                    if (dc.DataType == DataTypes.Bool)
                    {
                        // A true Bool (1) shows as '√'; 0 and NULL both show as an empty string.
                        selectString.Append(",(case " + tabname + ".[" + bcs[i].Code + "] when 1 then '√' else '' end) AS [" + bcs[i].Name + "]");
                    }
                    else
                    {
                        selectString.Append("," + tabname + ".[" + bcs[i].Code + "] AS [" + bcs[i].Name + "]");
                    }
                }
            }
            // The main table is aliased by the BizData name, so every "tabname." prefix above
            // resolves against it. The joins follow in the order the columns were visited.
            return selectString.ToString() + " FROM " + GetDataEntityCode(deID) + " " + tabname + " WITH(NOLOCK) " + others;
        }

        /// <summary>
        /// 生成build深度信息搜索用的sql语句
        /// </summary>
        /// <param name="de">DataEntity对象</param>
        /// <param name="Columns">要搜索的字段</param>        
        /// <returns>Sql语句</returns>
        public string MakeSelectSQL(DataEntity de, Dictionary<string, DataColumn> cols)
        {
            // This variant works from a DataEntity and its data columns directly, without business
            // columns or visibility flags.
            DataColumnManager dcm = new DataColumnManager();
            DataEntityManager dem = new DataEntityManager();

            string deID = de.ID;

            string tabname = de.Name;

            string others = "";

            IList<DataColumn> bcs = dcm.GetAll(deID);


            StringBuilder selectString = new StringBuilder("SELECT DISTINCT " + tabname + ".ID as [~ID~] ");
            for (int i = 0; i < bcs.Count; i++)
            {
                DataColumn dc = bcs[i];

                if (dc.DataType == DataTypes.Image || dc.DataType == DataTypes.LongString) continue;                

                // cols is tested by data column ID, not name; only its keys matter here.
                if (!cols.ContainsKey(dc.ID)) continue;
                
                if (dc.RsEntity != "" && !dc.RsMultiSelect)
                {
                    // Unlike the BizData variant, a chosen lookup column is always selected,
                    // whatever its list visibility.
                    selectString.Append(",[" + bcs[i].Name + "_" + dc.RsEntityName + "]." + dc.RsDisplayColumnCode + " AS [" + bcs[i].Name + "]");
                    others = others + " LEFT JOIN " + dc.RsEntityCode + " [" + bcs[i].Name + "_" + dc.RsEntityName + "] WITH(NOLOCK) ON " + tabname + "." + bcs[i].Code + " = [" + bcs[i].Name + "_" + dc.RsEntityName + "]." + dc.RsColumnCode;
                }
                else
                {
                    // Every chosen non-lookup column is selected, with the same '√' rendering for
                    // Bool.
                    if (dc.DataType == DataTypes.Bool)
                    {
                        selectString.Append(",(case " + tabname + ".[" + bcs[i].Code + "] when 1 then '√' else '' end) AS [" + bcs[i].Name + "]");
                    }
                    else
                    {
                        selectString.Append("," + tabname + ".[" + bcs[i].Code + "] AS [" + bcs[i].Name + "]");
                    }
                }
            }
            // Same FROM and join assembly as the first overload, using the entity ID for the table
            // code.
            return selectString.ToString() + " FROM " + GetDataEntityCode(deID) + " " + tabname + " WITH(NOLOCK) " + others;
        }

        /// <summary>
        /// 生成查询内容加入关注的sql语句
        /// </summary>
        /// <param name="bd">BizData对象</param>
        /// <returns>Sql语句</returns>
        public string MakeSelectSQLForFocus(BizData bd)
        {
            // Builds a one-row-per-record "focus" listing: an ID, the module name, a short text
            // summary, and update and focus times.
            if (bd == null) return null;

            BizColumnManager bcm = new BizColumnManager();

            IList<BizColumn> bcs = bcm.GetAll(bd.ID);

            DataColumnManager dcm = new DataColumnManager();
            DataEntityManager dem = new DataEntityManager();


            string deID = bd.DataEntityID;

            string tabname = bd.Name;

            string others = "";

            Dictionary<string, DataColumn> dcDic = new Dictionary<string, DataColumn>();

            //加载DataColumn信息
            IList<DataColumn> dcs = dcm.GetAll(deID);
            foreach (DataColumn dc in dcs)
                dcDic.Add(dc.Name, dc);


            // The ID is prefixed with the BizEntityID and an underscore, and the module name is a
            // literal column. The trailing '' opens the summary expression, which each column
            // extends with +' '+.
            StringBuilder selectString = new StringBuilder("SELECT '" + bd.BizEntityID + "_'+" + tabname + ".ID as [~ID~],'" + bd.Name + "' as [模块名称],'' ");//加入关注模块名称

            // Counts columns charged against the summary limit, including some that add no text
            // (see below).
            int columnsNum = 0;//摘要中已计入的字段数量
            for (int i = 0; i < bcs.Count; i++)
            {
                DataColumn dc = dcDic[bcs[i].Name];

                if (dc.DataType == DataTypes.Image || dc.DataType == DataTypes.LongString) continue;

                if (dc.RsEntity != "" && !dc.RsMultiSelect)
                {
                    // A visible lookup column adds its display value to the summary and counts
                    // toward the limit.
                    if (bcs[i].VisibleInList) { selectString.Append("+' '+ [" + bcs[i].Name + "_" + dc.RsEntityName + "]." + dc.RsDisplayColumnCode + " ");
                        columnsNum++;
                    }
                    // This join has no WITH(NOLOCK), unlike the joins in the other methods.
                    others = others + " LEFT JOIN " + dc.RsEntityCode + " [" + bcs[i].Name + "_" + dc.RsEntityName + "] ON " + tabname + "." + bcs[i].Code + " = [" + bcs[i].Name + "_" + dc.RsEntityName + "]." + dc.RsColumnCode;
                }
                else
                {
                    if (bcs[i].VisibleInList) {
                        // Only String and Int values are added, cast to nvarchar(max). A visible
                        // column of another type is still counted on the next line, so it uses up
                        // a summary slot without adding text.
                        if (dc.DataType == DataTypes.String || dc.DataType == DataTypes.Int)
                        {
                            selectString.Append("+' '+ cast(" + tabname + ".[" + bcs[i].Code + "] as nvarchar(max)) ");
                        }
                        columnsNum++;
                    }                    
                }
                // The loop stops once four columns have been counted. For example, after visible
                // columns 1 to 4 columnsNum is 4, and 4 > 3 breaks. Columns after that point add
                // neither text nor joins.
                if (columnsNum > 3)
                {
                    break;//摘要中的列数达到上限
                }
            }
            // Closes the summary as [摘要] and adds the main table's updateby and updateon.
            // focusdate is left unqualified, so it must resolve against one of the tables in the
            // FROM clause.
            return selectString.ToString() + " as [摘要]," + tabname + ".updateby as [更新人]," + tabname + ".updateon as [数据更新时间],focusdate as [加入关注时间] FROM " + GetDataEntityCode(deID) + " " + tabname + " WITH(NOLOCK) " + others;//加入关注模块名称
        }

        /// <summary>
        /// 生成查询内容的sql语句
        /// </summary>
        /// <param name="bd">BizData对象</param>
        /// <returns>Sql语句</returns>
        public string MakeSelectSQLForCount(BizData bd)
        {
            // Produces just the distinct IDs, for counting rows with the same joins the listing
            // query uses.
            if (bd == null) return null;

            BizColumnManager bcm = new BizColumnManager();
            IList<BizColumn> bcs = bcm.GetAll(bd.ID);

            DataColumnManager dcm = new DataColumnManager();
            DataEntityManager dem = new DataEntityManager();

            string deID = bd.DataEntityID;

            string tabname = bd.Name;

            string others = "";

            Dictionary<string, DataColumn> dcDic = new Dictionary<string, DataColumn>();

            //加载DataColumn信息
            IList<DataColumn> dcs = dcm.GetAll(deID);
            foreach (DataColumn dc in dcs)
                dcDic.Add(dc.Name, dc);


            // No [~ID~] alias here; the column keeps the name ID.
            StringBuilder selectString = new StringBuilder("SELECT DISTINCT " + tabname + ".ID ");
            for (int i = 0; i < bcs.Count; i++)
            {
                DataColumn dc = dcDic[bcs[i].Name];

                if (dc.DataType == DataTypes.Image || dc.DataType == DataTypes.LongString) continue;

                if (dc.RsEntity != "" && !dc.RsMultiSelect)
                {
                    // Every single-choice lookup is still joined, though nothing is selected from
                    // it, so the table set matches the listing query.
                    others = others + " LEFT JOIN " + dc.RsEntityCode + " [" + bcs[i].Name + "_" + dc.RsEntityName + "] WITH(NOLOCK) ON " + tabname + "." + bcs[i].Code + " = [" + bcs[i].Name + "_" + dc.RsEntityName + "]." + dc.RsColumnCode;
                }
            }
            // Same FROM and join assembly as the listing variants.
            return selectString.ToString() + " FROM " + GetDataEntityCode(deID) + " " + tabname + " WITH(NOLOCK) " + others;
        }

        /// <summary>
        /// 生成查询内容的sql语句
        /// </summary>
        /// <param name="bd">BizData对象</param>
        /// <returns>Sql语句</returns>
        public string MakeSelectSQLForWebSub(BizData bd)
        {
            #region BizData部分
            // Builds the sub-list query for the web view; it also covers card-visible columns and
            // lookup raw keys.
            if (bd == null) return null;

            BizColumnManager bcm = new BizColumnManager();

            IList<BizColumn> bcs = bcm.GetAll(bd.ID);

            DataColumnManager dcm = new DataColumnManager();
            DataEntityManager dem = new DataEntityManager();

            string deID = bd.DataEntityID;

            string tabname = bd.Name;

            string others = "";

            Dictionary<string, DataColumn> dcDic = new Dictionary<string, DataColumn>();

            //加载DataColumn信息
            IList<DataColumn> dcs = dcm.GetAll(deID);
            foreach (DataColumn dc in dcs)
                dcDic.Add(dc.Name, dc);

            #endregion

            // No DISTINCT here, so a join that matches several rows repeats the record.
            StringBuilder selectString = new StringBuilder("SELECT " + tabname + ".ID as [~ID~] ");
            for (int i = 0; i < bcs.Count; i++)
            {
                DataColumn dc = dcDic[bcs[i].Name];

                // Only long text is skipped; Image columns are selected like any other plain
                // column.
                if (dc.DataType == DataTypes.LongString) continue;

                if (dc.RsEntity != "" && !dc.RsMultiSelect)
                {
                    if (bcs[i].VisibleInList)
                    {
                        // A visible lookup column returns its key value from the lookup table as
                        // "[name]_Value".
                        selectString.Append(",[" + bcs[i].Name + "_" + dc.RsEntityName + "]." + dc.RsColumnCode + " AS [" + bcs[i].Name + "_Value]");
                        // The display value falls back to the main table's raw value cast to
                        // varchar(200) when the join finds no row, so an unmatched key still shows
                        // something.
                        selectString.Append(",case when [" + bcs[i].Name + "_" + dc.RsEntityName + "]." + dc.RsDisplayColumnCode + " is not null then [" + bcs[i].Name + "_" + dc.RsEntityName + "]." + dc.RsDisplayColumnCode + " else cast(" + tabname + ".[" + bcs[i].Code + "] as varchar(200)) end  AS [" + bcs[i].Name + "]");

                        
                    }

                    // As elsewhere, the join is added whether or not the column is visible.
                    others = others + " LEFT JOIN " + dc.RsEntityCode + " [" + bcs[i].Name + "_" + dc.RsEntityName + "] WITH(NOLOCK) ON " + tabname + "." + bcs[i].Code + " = [" + bcs[i].Name + "_" + dc.RsEntityName + "]." + dc.RsColumnCode;
                }
                else if (bcs[i].VisibleInList || bcs[i].VisibleInCard)
                {
                    if (dc.DataType == DataTypes.Bool)
                    {
                        // Plain columns are kept when visible in either the list or the card.
                        selectString.Append(",(case " + tabname + ".[" + bcs[i].Code + "] when 1 then '√' else '' end) AS [" + bcs[i].Name + "]");
                    }

                    else
                    {
                        selectString.Append("," + tabname + ".[" + bcs[i].Code + "] AS [" + bcs[i].Name + "]");
                    }
                }
            }
            // Returns the assembled query with the same FROM tail as the other variants.
            return selectString.ToString() + " FROM " + GetDataEntityCode(deID) + " " + tabname + " WITH(NOLOCK) " + others;
        }

        /// <summary>
        /// 生成查询内容的sql语句
        /// </summary>
        /// <param name="bd">BizData对象</param>
        /// <returns>Sql语句</returns>
        public string makeSelectSQL(string BizEntityID, BizData bd, out string onlyIDSelect, DataColumn rsDC)
        {
            // The out parameter is set first so it is assigned even on the null-BizData return.
            onlyIDSelect = "";
            if (bd == null) return null;
            BizColumnManager bcm = new BizColumnManager();
            // If the user has a custom column layout for this entity, that user's business columns
            // replace the default list, here and for the secondary data sets below.
            bool hasCustomColumn = bcm.HasCustomColumn(BizEntityID, Context.UserID);

            IList<BizColumn> bcs;
            if (hasCustomColumn) bcs = bcm.GetAll(bd.ID, Context.UserID);
            else
                bcs = bcm.GetAll(bd.ID);
            DataColumnManager dcm = new DataColumnManager();
            DataEntityManager dem = new DataEntityManager();

            string deID = bd.DataEntityID;

            string tabname = bd.Name;

            string others = "";

            Dictionary<string, DataColumn> dcDic = new Dictionary<string, DataColumn>();

            //加载DataColumn信息
            IList<DataColumn> dcs = dcm.GetAll(deID);
            // Only the first data column of each name is kept, so a duplicate name does not throw.
            foreach (DataColumn dc in dcs) {
                if (!dcDic.ContainsKey(dc.Name))
                    dcDic.Add(dc.Name, dc);
            }


            StringBuilder selectString = new StringBuilder("SELECT DISTINCT " + tabname + ".ID as [~ID~] ");
            DataTable dtMain = new DataTable();
            // The sort key column is Decimal so ordering is numeric. Orders 10 and 2 sort as 2, 10
            // rather than as text, where "10" would come first.
            dtMain.Columns.Add("order", Type.GetType("System.Decimal"));
            dtMain.Columns.Add("name");

            // onlyIDSelect shares the head and, below, the exact FROM and joins of the main query,
            // but selects no display columns.
            onlyIDSelect = "SELECT DISTINCT " + tabname + ".ID as [~ID~] ";
            for (int i = 0; i < bcs.Count; i++)
            {
                DataColumn dc = dcDic[bcs[i].Name];

                if (dc.DataType == DataTypes.Image || dc.DataType == DataTypes.LongString) continue;
                if (dc.RsEntity != "" && !dc.RsMultiSelect)
                {
                    // A lookup column is kept if it is list-visible or an order column and the
                    // current user has the right to it. Its select item is queued with its OrderNo
                    // for sorting.
                    if ((bcs[i].VisibleInList || bcs[i].OrderColumn) && ColumnHasRight(bcs[i].ID, bcs[i].DataColumnID))
                    {
                        string showItem = "[" + bcs[i].Name + "_" + dc.RsEntityName + "]." + dc.RsDisplayColumnCode + " AS [" + bcs[i].Name + "]";
                        DataRow dtRow = dtMain.NewRow();
                        dtRow[0] = bcs[i].OrderNo;
                        dtRow[1] = showItem;
                        dtMain.Rows.Add(dtRow);
                    }
                    // The join is added even when the column was dropped for visibility or rights,
                    // so the FROM clause does not depend on permissions.
                    others = others + " LEFT JOIN " + dc.RsEntityCode + " [" + bcs[i].Name + "_" + dc.RsEntityName + "] WITH(NOLOCK) ON " + tabname + "." + bcs[i].Code + " = [" + bcs[i].Name + "_" + dc.RsEntityName + "]." + dc.RsColumnCode;
                }
                else if (bcs[i].VisibleInList || bcs[i].OrderColumn || (rsDC != null && (bcs[i].DataColumnID == rsDC.RsColumn || bcs[i].DataColumnID == rsDC.RsDisplayColumn)))
                {
                    // Columns the current user has no right to are left out of the select list, as
                    // lookup columns are above.
                    if (!ColumnHasRight(bcs[i].ID, bcs[i].DataColumnID)) continue;
                    // This branch also keeps columns that match rsDC's RsColumn or
                    // RsDisplayColumn, even if hidden, when a reference column was passed.
                    if (dc.DataType == DataTypes.Bool)
                    {
                        string showItem = "(case " + tabname + ".[" + bcs[i].Code + "] when 1 then '√' else '' end) AS [" + bcs[i].Name + "]";
                        DataRow dtRow = dtMain.NewRow();
                        dtRow[0] = bcs[i].OrderNo;
                        dtRow[1] = showItem;
                        dtMain.Rows.Add(dtRow);
                    }
                    else
                    {
                        string showItem = tabname + ".[" + bcs[i].Code + "] AS [" + bcs[i].Name + "]";
                        DataRow dtRow = dtMain.NewRow();
                        dtRow[0] = bcs[i].OrderNo;
                        dtRow[1] = showItem;
                        dtMain.Rows.Add(dtRow);
                    }
                }
            }
            //处理主表显示字段
            BizDataManager bdm = new BizDataManager();
            // Adds list columns from the entity's other BizData sets: those that are not primary
            // and are marked DisplayInList.
            IList<BizData> bizDataList = bdm.GetAll(BizEntityID);
            foreach (BizData bdObj in bizDataList)
            {
                if (!bdObj.IsPrimary && bdObj.DisplayInList)
                {
                    IList<BizColumn> bizColumnsInList;
                    if (hasCustomColumn) bizColumnsInList = bcm.GetAll(bdObj.ID, Context.UserID);
                    else
                        bizColumnsInList = bcm.GetAll(bdObj.ID);
                    foreach (BizColumn bcObj in bizColumnsInList)
                    {
                        // bcObj.DC is read directly here, rather than looked up by name in dcDic.
                        if (bcObj.DC.DataType == DataTypes.Image || bcObj.DC.DataType == DataTypes.LongString) continue;
                        // Only columns with a positive OrderNoInList take part, and that number
                        // becomes their sort key in the merged list.
                        if (bcObj.OrderNoInList <= 0) continue;

                        // The select item uses the "[name]_[lookup entity]" alias. No join is
                        // added for it here, so that alias must already be in the FROM clause.
                        if (bcObj.DC.RsEntity != "" && !bcObj.DC.RsMultiSelect)
                        {
                            string showItem = "[" + bcObj.Name + "_" + bcObj.DC.RsEntityName + "]." + bcObj.DC.RsDisplayColumnCode + " AS [" + bcObj.Name + "]";
                            DataRow dtRow = dtMain.NewRow();
                            dtRow[0] = bcObj.OrderNoInList;
                            dtRow[1] = showItem;
                            dtMain.Rows.Add(dtRow);
                        }
                        else if (bcObj.DC.DataType == DataTypes.Bool)
                        {
                            // Columns from a secondary set are qualified with that set's Name, not
                            // with the main table alias. These columns are not passed through
                            // ColumnHasRight.
                            string showItem = ("(case " + bdObj.Name + ".[" + bcObj.Code + "] when 1 then '√' else '' end) AS [" + bcObj.Name + "]");
                            DataRow dtRow = dtMain.NewRow();
                            dtRow[0] = bcObj.OrderNoInList;
                            dtRow[1] = showItem;
                            dtMain.Rows.Add(dtRow);
                        }
                        else
                        {
                            string showItem = (bdObj.Name + ".[" + bcObj.Code + "] AS [" + bcObj.Name + "]");
                            DataRow dtRow = dtMain.NewRow();
                            dtRow[0] = bcObj.OrderNoInList;
                            dtRow[1] = showItem;
                            dtMain.Rows.Add(dtRow);
                        }
                    }
                }
            }
            // All queued items, from the main and secondary sets, are merged in ascending order.
            // For example, main-set items with OrderNo 1 and 3 and a secondary item with
            // OrderNoInList 2 come out 1, 2, 3.
            DataRow[] sortedRows = dtMain.Select("", "order asc");
            foreach (DataRow dtRow1 in sortedRows)
                selectString.Append("" + "," + dtRow1[1] + "");

            // The FROM tail is built from the main table and the joins collected above only.
            onlyIDSelect = onlyIDSelect + " FROM " + GetDataEntityCode(deID) + " " + tabname + " WITH(NOLOCK) " + others;
            return selectString.ToString() + " FROM " + GetDataEntityCode(deID) + " " + tabname + " WITH(NOLOCK) " + others;
        }

        /// <summary>
        /// 生成查询内容的sql语句
        /// </summary>
        /// <param name="bd">BizData对象</param>
        /// <returns>Sql语句</returns>
        public string makeSelectSQL(BizData bd, out string onlyIDSelect)
        {
            onlyIDSelect = "";
            if (bd == null) return null;
            BizColumnManager bcm = new BizColumnManager();
            IList<BizColumn> bcs;
            // Custom columns are looked up only when a Context exists. The entity comes from
            // bd.BizEntityID rather than a separate parameter.
            if (Context != null && bcm.HasCustomColumn(bd.BizEntityID, Context.UserID)) bcs = bcm.GetAll(bd.ID, Context.UserID);
            else
                bcs = bcm.GetAll(bd.ID);
            DataColumnManager dcm = new DataColumnManager();
            DataEntityManager dem = new DataEntityManager();

            string deID = bd.DataEntityID;

            string tabname = bd.Name;

            string others = "";

            Dictionary<string, DataColumn> dcDic = new Dictionary<string, DataColumn>();

            //加载DataColumn信息
            IList<DataColumn> dcs = dcm.GetAll(deID);
            // First column of each name wins, as in the overload above.
            foreach (DataColumn dc in dcs)
            {
                if (!dcDic.ContainsKey(dc.Name))
                    dcDic.Add(dc.Name, dc);
            }


            StringBuilder selectString = new StringBuilder("SELECT DISTINCT " + tabname + ".ID as [~ID~] ");

            onlyIDSelect = "SELECT DISTINCT " + tabname + ".ID as [~ID~] ";
            for (int i = 0; i < bcs.Count; i++)
            {
                DataColumn dc = dcDic[bcs[i].Name];

                if (dc.DataType == DataTypes.Image || dc.DataType == DataTypes.LongString) continue;

                // The rights check runs before the lookup branch, so a column the user may not see
                // loses both its select item and its join here. The overload above keeps the join
                // in that case.
                if (!ColumnHasRight(bcs[i].ID, bcs[i].DataColumnID)) continue;

                if (dc.RsEntity != "" && !dc.RsMultiSelect)
                {
                    // A permitted lookup column is selected only when list-visible; being an order
                    // column does not select it in this branch.
                    if (bcs[i].VisibleInList) selectString.Append(",[" + bcs[i].Name + "_" + dc.RsEntityName + "]." + dc.RsDisplayColumnCode + " AS [" + bcs[i].Name + "]");
                    others = others + " LEFT JOIN " + dc.RsEntityCode + " [" + bcs[i].Name + "_" + dc.RsEntityName + "] WITH(NOLOCK) ON " + tabname + "." + bcs[i].Code + " = [" + bcs[i].Name + "_" + dc.RsEntityName + "]." + dc.RsColumnCode;
                }
                else if (bcs[i].VisibleInList || bcs[i].OrderColumn)
                {
                    if (dc.DataType == DataTypes.Bool)
                    {
                        // Same '√' rendering as the other list queries.
                        selectString.Append(",(case " + tabname + ".[" + bcs[i].Code + "] when 1 then '√' else '' end) AS [" + bcs[i].Name + "]");

                    }
                    else
                    {
                        selectString.Append("," + tabname + ".[" + bcs[i].Code + "] AS [" + bcs[i].Name + "]");
                    }
                }
            }
            // onlyIDSelect and the returned query end with the same FROM and join text, so the two
            // count and page over the same rows.
            onlyIDSelect = onlyIDSelect + " FROM " + GetDataEntityCode(deID) + " " + tabname + " WITH(NOLOCK) " + others;
            return selectString.ToString() + " FROM " + GetDataEntityCode(deID) + " " + tabname + " WITH(NOLOCK) " + others;
        }

        /// <summary>
        /// condition 如果为空白，则检索全部
        /// 生成查询内容的sql语句
        /// </summary>
        /// <param name="bd">BizData对象</param>
        /// <returns>Sql语句</returns>
        public string makeSelectSQL(BizData bd, IList<DataColumn> columns, string condition, out string sumString)
        {
            // bd is dereferenced at once, so a null BizData throws here; unlike the other
            // overloads there is no null return.
            string deID = bd.DataEntityID;
            string tabname = bd.Name;

            StringBuilder selectString = new StringBuilder("SELECT ");

            string columnCodes = "";

            // Each listed column becomes one grouping key. Its select item ends with a comma,
            // which the count expression appended at the end absorbs.
            for (int i = 0; i < columns.Count; i++)
            {
                DataColumn dc = columns[i];
                // Null entries and image or long-text columns are skipped, and they are left out
                // of the group by as well.
                if (dc == null) continue;
                if (dc.DataType == DataTypes.Image || dc.DataType == DataTypes.LongString) continue;

                if (dc.RsEntity != "" && !dc.RsMultiSelect)
                {
                    string ss = "[" + dc.Name + "_" + dc.RsEntityName + "]." + dc.RsDisplayColumnCode;
                    // For a lookup column, a null or empty display value shows as '<未填>', and the
                    // group by uses the same display expression.
                    selectString.Append("case isnull(" + ss + ",'') when  '' then '<未填>' else " + ss + " end AS [" + dc.Name + "],");
                    // The grouping keys are collected comma-separated, in the same order as the
                    // select items.
                    if(columnCodes=="")
                        columnCodes = "[" + dc.Name + "_" + dc.RsEntityName + "]." + dc.RsDisplayColumnCode;
                    else
                        columnCodes =columnCodes + ",[" + dc.Name + "_" + dc.RsEntityName + "]." + dc.RsDisplayColumnCode;

                }
                else
                {
                    if (dc.DataType == DataTypes.Bool)
                    {
                        // Bool groups show 1 as '是' and 0 as '否', and anything else (NULL) as
                        // '<未填>'.
                        selectString.Append(" (case " + tabname + ".[" + dc.Code + "] when 1 then '是' when 0 then '否' else '<未填>' end) AS [" + dc.Name + "],");
                    }

                    else
                    {
                        // Null and empty values are grouped together as '<未填>'; the group by still
                        // lists the raw column, so null and '' stay separate groups that both
                        // carry this label. The value is read as text, so a number or date column
                        // takes the text label too.
                        selectString.Append("case isnull(cast(" + tabname + ".[" + dc.Code + "] as nvarchar(max)),'') when  '' then '<未填>' else cast(" + tabname + ".[" + dc.Code + "] as nvarchar(max)) end AS [" + dc.Name + "],");
                    }

                    // The group by lists the raw main-table column, while the select shows its
                    // formatted text.
                    if (columnCodes == "")
                        columnCodes = tabname + ".[" + dc.Code + "]";
                    else
                        columnCodes = columnCodes + "," + tabname + ".[" + dc.Code + "]";

                }
            }


            // Only an exactly empty condition becomes " 1=1 ", which selects all rows.
            if (condition == "") condition = " 1=1 ";
            // The totals query counts distinct IDs over the same tables and condition, under a
            // literal '合计' label, to give the grand total next to the grouped rows.
            sumString = "select '合计' as 合计,count(distinct " + tabname + ".id) FROM " + GetDataEntityCode(deID) + " " + tabname + " WITH(NOLOCK) " + getRefTables(bd) + GetTableConnection(bd.BizEntityID) + " where " + condition;

            // The result groups by the keys and counts distinct IDs per group as 数量, largest
            // groups first. With one lookup column A and one text column B it reads "SELECT
            // case…AS [A],case…AS [B], count(distinct t.id) as 数量 FROM … group by [A_X].disp,t.[b]
            // order by count(t.id) desc".
            return selectString.ToString() + " count(distinct " + tabname + ".id) as 数量" + " FROM " + GetDataEntityCode(deID) + " " + tabname + " WITH(NOLOCK) " + getRefTables(bd) + GetTableConnection(bd.BizEntityID) + " where " + condition + " group by " + columnCodes+" order by count("+tabname + ".id) desc" ;

        }



        #endregion
    }
}
