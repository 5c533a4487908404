/*
 * Keeps the Base_DataColumn metadata rows of data entities and the matching physical SQL Server
 * table columns in step, and answers lookups about columns, their code rules and the places that
 * refer to them. Insert, Update and Delete each collect a list of SQL statements and hand the
 * whole list to DbAccess.Execute in one call: metadata rows, ALTER TABLE, index statements and
 * dependent-table deletes. An exception from that call makes them return false. Lookups use a join
 * that adds entity and row-source codes, and createDataColumn turns each row into a DataColumn.
 * GetAll, Get and GetByFilter keep results in the static dictionaries of
 * Pelleren.DataAccess.Context, which Insert, Update and Delete neither clear nor refresh. The
 * Check methods return an empty string when the input is valid and a message otherwise, and the
 * write methods do not call them.
 */
namespace Pelleren.SqlServer
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Text;
    using Pelleren.DataAccess;
    using Pelleren.DatabaseProvider;
    using DataColumn = Pelleren.DataAccess.DataColumn;
    using DataRow = System.Data.DataRow;
    
    /// <summary>
    /// Implements IDataColumnManager for SQL Server. Text that the write methods put into SQL goes
    /// through EscapeLiteral, and table or column names go through QuoteIdentifier. Most read
    /// queries instead pass their values as parameters built by SqlCommon.CreateDataParameter.
    /// </summary>
    public class DataColumnManager : IDataColumnManager
    {
        /// <summary>
        /// Set by SetContext and only stored here; the caches the lookups share live in
        /// Pelleren.DataAccess.Context instead.
        /// </summary>
        private CurrentContext Context = new CurrentContext();
        /// <summary>
        /// Used by NewID. SetContext passes the same context to it, so call SetContext before NewID
        /// or Insert when something other than a new CurrentContext is needed.
        /// </summary>
        private SqlCommon sqlCommon = new SqlCommon();
        /// <summary>
        /// Replaces the stored context and forwards it to sqlCommon. The managers created inside
        /// Delete and CheckDelete never get this call and keep a fresh CurrentContext.
        /// </summary>
        public void SetContext(CurrentContext Context)
        {
            this.Context = Context;
            sqlCommon.SetContext(Context);


        }
        #region 插入

        //插入列信息
        public bool Insert(DataColumn dc)
        {

            // Formula, ToolTip and RSFilter are escaped with Replace directly below, so each is
            // first turned from null into an empty string. Every other string goes through
            // EscapeLiteral, which handles null itself.
            if (dc.RSFilter == null) dc.RSFilter = "";
            
            // The ID is made before the statements are built because the code rule rows below use
            // it as their datacolumnid. It is copied to dc.ID only after the batch succeeds.
            string newID =NewID();
            // Statements run in the order they are added: metadata row, physical column, code
            // rules, unique index.
            ArrayList al = new ArrayList();
            if (dc.Formula == null) dc.Formula = "";
            if (dc.ToolTip == null) dc.ToolTip = "";
            // Booleans are written as 1 or 0 and enums as their integer value. sysColumn is always
            // written as 0, so a column added through Insert is never a system column. MaxLength,
            // DecimalDigits, MinValue, MaxValue and DisplayNo are concatenated without quotes.
            al.Add("Insert into Base_DataColumn ( dataEntityID,ID,dataColumnCode,dataColumnName,dataType,maxLength, defaultValue,decimalDigits, minValue, maxValue , allowNull,onlyDigit , isUnique ,autoIncrease ,increaseRule ,hyperLink , mail , formula ,rsEntity,rsColumn, rsDisplayColumn,rsDisplayType,sysColumn,dateformat,iscansum,tooltip,rsfilter, displayname,useright,RsMultiSelect,regexexp,regexdesc,isreffile,displayno,rsmultirow,rsbizentityid,onlyselectleaf,colortable,isfastfind,isrichtext  ,postcorp,postbillno,postbillstatus,updatemark,deletemark,isattach,htmlEditor,bizkey,neverchange,uservalidate) Values  ('"
                    + EscapeLiteral(dc.DataEntityID) + "','" + EscapeLiteral(newID) + "','" + EscapeLiteral(dc.Code) + "','" + EscapeLiteral(dc.Name) + "'," + (int)dc.DataType + ", " +
                    dc.MaxLength + ",'" + EscapeLiteral(dc.DefaultValue) + "',  " + dc.DecimalDigits + "," + dc.MinValue + ",  " + dc.MaxValue + "," +
                    (dc.AllowNull ? 1 : 0) + ",  " + (dc.OnlyDigit ? 1 : 0) + ",  " + (dc.IsUnique ? 1 : 0) + ",  " + (dc.AutoIncrease ? 1 : 0) +
                    ",  " + (int)dc.IncreaseRule + ",  " + (dc.HyperLink ? 1 : 0) + ",  " + (dc.Mail ? 1 : 0) + ",  '" + dc.Formula.Replace("'", "''") + "','" + EscapeLiteral(dc.RsEntity) + "', '" +
                    EscapeLiteral(dc.RsColumn) + "', '" + EscapeLiteral(dc.RsDisplayColumn) + "', " + (int)dc.RsDisplayType + ",0, '" + EscapeLiteral(dc.DateFormat) + "'," +
                    (dc.IsCanSum ? 1 : 0) + ",'" + dc.ToolTip.Replace("'", "''") + "','" + dc.RSFilter.Replace("'", "''") + "','" + EscapeLiteral(dc.DisplayName) + "'," + (dc.UseRight ? 1 : 0) + "," + (dc.RsMultiSelect ? 1 : 0) + ",'" + EscapeLiteral(dc.RegexExp) + "','" + EscapeLiteral(dc.RegexDesc) + "'," + (dc.IsRefFile ? 1 : 0) + "," + dc.DisplayNo + "," + (dc.RsMultiRow ? 1 : 0) + ",'" + EscapeLiteral(dc.RsBizEntityID) + "'," + (dc.OnlySelectLeaf ? 1 : 0) + "," + (dc.ColorTable ? 1 : 0) + "," + (dc.IsFastFind ? 1 : 0) + " ," + (dc.IsRichText ? 1 : 0) + "," + (dc.PostCorp ? 1 : 0) + "," + (dc.PostBillNo ? 1 : 0) + "," + (dc.PostBillStatus ? 1 : 0) + "," + (dc.UpdateMark ? 1 : 0) + ", " + (dc.DeleteMark ? 1 : 0) + ", " + (dc.IsAttach ? 1 : 0) + ", " + (dc.HtmlEditor ? 1 : 0) + ", " + (dc.BizKey ? 1 : 0) + "," + (dc.NeverChange ? 1 : 0) + "," + (dc.UserValidate ? 1 : 0) + ")");


            // The entity is read before the batch runs, so IsView and the table code come from the
            // stored entity row.
            DataEntityManager dem = new DataEntityManager();
            DataEntity de = dem.Get(dc.DataEntityID);
            string newDT = GetDataTypeForPersist(dc);
            // Views have no physical table. A column that already exists in the table
            // (ColumnHasExist ignores case) is only recorded in the metadata. Example: code
            // Amount, DataType Number and DecimalDigits 2 on table Order add a statement of the
            // form alter table [Order] add [Amount] decimal(18,2).
            if (!de.IsView && !ColumnHasExist(de.Code, dc.Code)) al.Add("alter table " + QuoteIdentifier(de.Code) + " add " + QuoteIdentifier(dc.Code) + " " + newDT + " ");

            if (dc.CodeRules != null)
            {
                // Each rule row is tied to newID rather than to codeRule.DataColumnID, since the
                // column has no ID before this call.
                foreach (DataColumnCodeRule codeRule in dc.CodeRules)
                    al.Add("insert into base_datacolumncoderule (datacolumnid, SegNo, SegType, SegValue ,SegLength ,FillType ,FillChar,[DateFormat],SerialNoBy,Separator,IsDisplay ) values ('" +
                        EscapeLiteral(newID) + "'," + codeRule.SegNo + "," + (int)codeRule.SegType + ",'" + EscapeLiteral(codeRule.SegValue) + "',"
                        + codeRule.SegLength + "," + (int)codeRule.FillType + ",'" + EscapeLiteral(codeRule.FillChar) + "','" +
                        EscapeLiteral(codeRule.DateFormat) + "'," + (codeRule.SerialNoBy ? 1 : 0) + ",'" + EscapeLiteral(codeRule.Separator) + "'," + (codeRule.IsDisplay ? 1 : 0) + ")");
            }

            // The unique index is named after the column code itself. Update later looks for an
            // index of exactly that name through sp_helpindex.
            if (dc.IsUnique && !de.IsView)
                al.Add("create UNIQUE NONCLUSTERED index " + QuoteIdentifier(dc.Code) + " on " + QuoteIdentifier(de.Code) + " (" + QuoteIdentifier(dc.Code) + ") ");
            try
            {

                // If Execute throws, the catch returns false and dc.ID keeps whatever value it had
                // before.
                DbAccess.Execute(SqlCommon.GetArray(al));
                dc.ID = newID;
                return true;
            }
            catch
            {
                return false;
            }

        }

        #endregion
        /// <summary>
        /// Maps a column's DataType to the SQL type text used in ADD and ALTER COLUMN. Text up to
        /// 4000 characters becomes nvarchar(n), the largest fixed nvarchar length, and anything
        /// longer becomes nvarchar(max): MaxLength 50 gives nvarchar(50), 5000 gives nvarchar(max).
        /// Date is stored as nvarchar(50) text, Image and Binary as image, Number as decimal(18,
        /// DecimalDigits) and YesOrNo as a nullable bit. Any other DataTypes value yields an empty
        /// string.
        /// </summary>
        private string GetDataTypeForPersist(DataColumn dc)
        {
            string strNewDataType = "";
            switch (dc.DataType)
            {
                case DataTypes.Text:
                    if (dc.MaxLength > 4000)
                        strNewDataType = " nvarchar(max)";
                    else
                        strNewDataType = " nvarchar(" + dc.MaxLength + ")";
                    break;

                case DataTypes.YesOrNo:
                    strNewDataType = " bit null ";
                    break;
                case DataTypes.Date:
                    strNewDataType = " nvarchar(50) ";
                    break;
                case DataTypes.Image:
                case DataTypes.Binary:
                    strNewDataType = " image ";
                    break;
                case DataTypes.Number:
                    strNewDataType = " decimal(18," + dc.DecimalDigits + ") ";
                    break;
            }
            return strNewDataType;
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal, so it's
        /// becomes it''s. Null becomes an empty string. No surrounding quotes are added here;
        /// callers write them.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Wraps a name in square brackets and doubles any closing bracket, so a]b becomes [a]]b].
        /// Null gives [].
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        //判断某表是否已经存在列
        public bool ColumnHasExist(string tableCode, string columnCode)
        {
            // Reads at most one row, only to get the result's column schema, which is filled even
            // when the table has no rows. Names are then compared ignoring case, so AMOUNT matches
            // Amount. A missing table makes the query fail, and nothing in this method catches
            // that.
            string strSQL = "select top 1 * from " + QuoteIdentifier(tableCode) + "";
            DataTable dt = DbAccess.Query(strSQL).Tables[0];
            for (int i = 0; i < dt.Columns.Count; i++)
            {
                if ((dt.Columns[i].ColumnName).Equals(columnCode, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        #region 更新

        //更新列信息
        public bool Update(DataColumn dc, DataColumn dcOriginal)
        {
            // A null dc returns false without touching the database. Otherwise one batch holds, in
            // order: the metadata update, an optional ALTER COLUMN, the code-rule rewrite, the
            // doc-code-rule delete and an optional rename. Index changes follow as separate calls.
            if (dc != null)
            {
                ArrayList al = new ArrayList();
                // Every metadata field is overwritten from dc, datacolumncode included, so the row
                // carries the new code while the physical rename runs last. Insert defaults
                // Formula, ToolTip and RSFilter, but this method does not, so they must be
                // non-null here. The char literals '1' and '0' append the same digit an int would,
                // and dataType is written as quoted text.
                al.Add("Update Base_DataColumn  SET dataColumnName ='" + EscapeLiteral(dc.Name) + "', datacolumncode='" + EscapeLiteral(dc.Code) + "', dataType='" + (int)dc.DataType +
                    "', maxLength =" + dc.MaxLength + ", defaultValue = '" + EscapeLiteral(dc.DefaultValue) + "', decimalDigits = " + dc.DecimalDigits + ", minValue = " + dc.MinValue + ", maxValue = " + dc.MaxValue + ", allowNull = " + (dc.AllowNull ? 1 : 0) + ", onlyDigit = " + (dc.OnlyDigit ? 1 : 0) + ", isUnique = " + (dc.IsUnique ? 1 : 0) + ", autoIncrease = " + (dc.AutoIncrease ? 1 : 0) +
                    ", increaseRule = " + (int)dc.IncreaseRule + ", hyperLink = " + (dc.HyperLink ? '1' : '0') + ", mail = " + (dc.Mail ? '1' : '0') + ", formula = '" + dc.Formula.Replace("'", "''") + "', rsEntity = '" + EscapeLiteral(dc.RsEntity) + "', rsColumn = '" + EscapeLiteral(dc.RsColumn) + "', rsDisplayColumn = '" + EscapeLiteral(dc.RsDisplayColumn) + "', rsDisplayType = " + (int)dc.RsDisplayType + " , dateformat = '" + EscapeLiteral(dc.DateFormat) + "', iscansum = " + (dc.IsCanSum ? '1' : '0') + ", tooltip='" + dc.ToolTip.Replace("'", "''") + "', rsfilter='" + dc.RSFilter.Replace("'", "''") + "', displayname='" + EscapeLiteral(dc.DisplayName) + "', useright=" + (dc.UseRight ? 1 : 0) + ", rsmultiselect=" + (dc.RsMultiSelect ? 1 : 0) + ", regexexp='" + EscapeLiteral(dc.RegexExp) + "', regexdesc='" + EscapeLiteral(dc.RegexDesc) + "',  isreffile=" + (dc.IsRefFile ? 1 : 0) + ", displayno=" + dc.DisplayNo + ", rsmultirow=" + (dc.RsMultiRow ? 1 : 0) + ", rsbizentityid='" + EscapeLiteral(dc.RsBizEntityID) + "',  OnlySelectLeaf=" + (dc.OnlySelectLeaf ? 1 : 0) + ", ColorTable=" + (dc.ColorTable ? 1 : 0) + " , isfastfind=" + (dc.IsFastFind ? 1 : 0) + ", isrichtext=" + (dc.IsRichText ? 1 : 0) + ", PostCorp=" + (dc.PostCorp ? 1 : 0) + ", PostBillNo=" + (dc.PostBillNo ? 1 : 0) + ", PostBillStatus=" + (dc.PostBillStatus ? 1 : 0) + ", UpdateMark=" + (dc.UpdateMark ? 1 : 0) + ", DeleteMark=" + (dc.DeleteMark ? 1 : 0) + ", IsAttach=" + (dc.IsAttach ? 1 : 0) + ", HtmlEditor=" + (dc.HtmlEditor ? 1 : 0) + ", BizKey=" + (dc.BizKey ? 1 : 0) + ", NeverChange=" + (dc.NeverChange ? 1 : 0) + ", UserValidate=" + (dc.UserValidate ? 1 : 0) +
                    " WHERE ID='" + EscapeLiteral(dc.ID) + "'");
                //根据键值信息是否修改决定是否实行actual表列的更新动作

                DataEntityManager dem = new DataEntityManager();
                DataEntity de = dem.Get(dc.DataEntityID);
                // For a view only the metadata changes; no ALTER COLUMN is queued.
                if (!de.IsView)
                {
                    // The ALTER is queued only when the original code is present in the physical
                    // table.
                    if (KeyInfoHasChanged(dc, dcOriginal))
                    {
                        if (ColumnHasExist(de.Code, dcOriginal.Code))
                        {
                            // The type comes from the new settings in dc.
                            string newDT = GetDataTypeForPersist(dc);
                            // The ALTER runs inside the batch, before the rename below, so it
                            // names the column by its original code.
                            al.Add("alter table " + QuoteIdentifier(de.Code) + " alter column " + QuoteIdentifier(dcOriginal.Code) + " " + newDT + " ");
                        }
                    }
                }

                // Code rules are replaced, not merged. All rows for the column are deleted and
                // each rule in dc.CodeRules is inserted again, so a null or empty list leaves the
                // column with no rules.
                al.Add("delete from base_datacolumncoderule where datacolumnid='" + EscapeLiteral(dc.ID) + "'");
                if (dc.CodeRules != null && dc.CodeRules.Count > 0)
                {
                    // Unlike Insert, each row takes codeRule.DataColumnID, so the rules passed in
                    // must already carry this column's ID.
                    foreach (DataColumnCodeRule codeRule in dc.CodeRules)
                        al.Add("insert into base_datacolumncoderule (datacolumnid, SegNo, SegType, SegValue ,SegLength ,FillType ,FillChar,[DateFormat],SerialNoBy,Separator,IsDisplay ) values ('" +
                        EscapeLiteral(codeRule.DataColumnID) + "'," + codeRule.SegNo + "," + (int)codeRule.SegType + ",'" + EscapeLiteral(codeRule.SegValue) + "'," + codeRule.SegLength + "," + (int)codeRule.FillType + ",'" + EscapeLiteral(codeRule.FillChar) + "','" + EscapeLiteral(codeRule.DateFormat) + "'," + (codeRule.SerialNoBy ? 1 : 0) + ",'" + EscapeLiteral(codeRule.Separator) + "'," + (codeRule.IsDisplay ? 1 : 0) + ")");
                }

                //更新实体规则时删除单据规则记录
                al.Add("DELETE FROM Base_DocCodeRule WHERE TableName='" + EscapeLiteral(de.Code) + "' and  ColumnName='" + EscapeLiteral(dcOriginal.Code) + "'");

                try
                {
                    // The rename runs last in the batch, so a rename the table refuses leaves the
                    // column record as it was.
                    if (dc.Code != dcOriginal.Code)
                    {
                        // sp_rename takes the old name as table.column and the new name alone, for
                        // example 'Order.Amt' then 'Amount'. It is queued whenever the code
                        // differs.
                        al.Add("EXEC sp_rename '" + EscapeLiteral(de.Code + "." + dcOriginal.Code) + "', '" + EscapeLiteral(dc.Code) + "', 'COLUMN' "); //修改物理表列的附加动作，没发生为编码修改时则不需要执行
                    }
                    // If the batch throws, the catch returns false and none of the index handling
                    // below runs.
                    DbAccess.Execute(SqlCommon.GetArray(al));

                    //是否修改索引
                    BizInstance b = new BizInstance();
                    // Index work runs after the batch as separate statements through BizInstance.
                    // A failure here still returns false, even though the batch has already run.
                    // sp_helpindex returns one row per index, with the index name in index_name.
                    DataSet indexInfo = b.Query("exec sp_helpindex '" + EscapeLiteral(de.Code) + "'");
                    bool indexHasExist = false;
                    // The Tables.Count test treats a result with no table as no indexes. Names are
                    // compared exactly, with the new code.
                    for (int i = 0; indexInfo.Tables.Count > 0 && i < indexInfo.Tables[0].Rows.Count; i++)
                    {
                        if (indexInfo.Tables[0].Rows[i]["index_name"].ToString() == dc.Code)
                        {
                            indexHasExist = true;
                            break;
                        }
                    }

                    // The index is dropped only when uniqueness goes from on to off and an index
                    // named after the code exists. It is created only when uniqueness goes from
                    // off to on and no such index exists. Any other combination leaves indexes as
                    // they are.
                    if (indexHasExist && !dc.IsUnique && dcOriginal.IsUnique) b.Execute(" drop index " + QuoteIdentifier(de.Code) + "." + QuoteIdentifier(dc.Code) + "");
                    if (!indexHasExist && dc.IsUnique && !dcOriginal.IsUnique) b.Execute("create UNIQUE NONCLUSTERED index " + QuoteIdentifier(dc.Code) + " on " + QuoteIdentifier(de.Code) + " (" + QuoteIdentifier(dc.Code) + ") ");

                    return true;
                }
                catch
                {
                    return false;
                }
            }
            else
                return false;
        }

        /// <summary>
        /// Decides whether the physical column type must be altered. A changed DataType always
        /// counts. With the same type, Text counts only a changed MaxLength, Number counts a
        /// changed DecimalDigits, MaxValue or MinValue, and other types never count. Example: Text
        /// going from 50 to 100 gives true, while a Date whose DateFormat changes gives false.
        /// MaxValue and MinValue do not feed GetDataTypeForPersist, so a change to them re-applies
        /// the same SQL type.
        /// </summary>
        private bool KeyInfoHasChanged(DataColumn dc, DataColumn dcOriginal)
        {
            if (dc.DataType != dcOriginal.DataType)
                return true;
            else if (dc.DataType == DataTypes.Text && dc.MaxLength != dcOriginal.MaxLength)
                return true;
            else if (dc.DataType == DataTypes.Number && (dc.DecimalDigits != dcOriginal.DecimalDigits || dc.MaxValue != dcOriginal.MaxValue || dc.MinValue != dcOriginal.MinValue))
                return true;
            return false;
        }
        #endregion
        #region 删除



        //删除列信息
        public bool Delete(string id)
        {
            // One batch removes the metadata row, the indexes on the column, the physical column
            // and the rows in business tables that refer to it.
            ArrayList al = new ArrayList();
            al.Add("DELETE FROM Base_DataColumn WHERE ID='" + EscapeLiteral(id) + "'");

            DataColumnManager dcm = new DataColumnManager();
            // The column and entity are read before the batch runs, so the queued metadata delete
            // does not affect them. Get returns null for an unknown id, and it is read below
            // outside the try, so an unknown id raises an exception instead of returning false. A
            // fresh manager is enough because Get only uses the static cache and DbAccess.
            DataColumn dc = dcm.Get(id);

            DataEntityManager dem = new DataEntityManager();
            DataEntity de = dem.Get(dc.DataEntityID);

            // sp_helpindex returns each index's keys as one comma-separated string in index_keys,
            // for example Amount, Code(-).
            DataSet indexInfo = DbAccess.Query("exec sp_helpindex '" + EscapeLiteral(de.Code) + "'");
            for (int i = 0; indexInfo.Tables.Count > 0 && i < indexInfo.Tables[0].Rows.Count; i++)
            {
                // Matches each key of the index by name, so code Amt does not match an index on
                // TotalAmt. A descending key is listed with (-) after its name.
                if (Array.Exists(indexInfo.Tables[0].Rows[i]["index_keys"].ToString().Split(','), key => key.Trim().Replace("(-)", "").Equals(dc.Code, StringComparison.OrdinalIgnoreCase)))
                {
                    // Every index that has the column among its keys is dropped, composite indexes
                    // included, because SQL Server refuses to drop a column that an index still
                    // uses. These drops are queued before the drop column below.
                    al.Add(" drop index " + QuoteIdentifier(de.Code) + "." + QuoteIdentifier(indexInfo.Tables[0].Rows[i]["index_name"].ToString()) + "");
                }
            }
            if (!(de.IsView))   //逻辑视图不存在物理表
                al.Add("alter table " + QuoteIdentifier(de.Code) + " drop column " + QuoteIdentifier(dc.Code) + " ");

            // Base_BizQueryColumn goes first because its subquery finds rows through
            // base_bizcolumn, which the next statement empties for this column.
            al.Add("DELETE FROM Base_BizQueryColumn WHERE bizcolumnid in (select id from base_bizcolumn where DataColumnID='" + EscapeLiteral(id) + "')");
            al.Add("DELETE FROM Base_BizColumn WHERE DataColumnID='" + EscapeLiteral(id) + "'");
            al.Add("DELETE FROM Base_BizQueryPara WHERE DataColumnID='" + EscapeLiteral(id) + "'");
            // Doc code rules are matched by table code and column code, not by column ID.
            al.Add("DELETE FROM Base_DocCodeRule WHERE TableName='" + EscapeLiteral(de.Code) + "' and ColumnName='" + EscapeLiteral(dc.Code) + "'");


            try
            {
                DbAccess.Execute(SqlCommon.GetArray(al));

                return true;
            }
            catch
            {
                return false;
            }


        }

        #endregion
        #region 查询
        /// <summary>
        /// Returns clones of one entity's columns, ordered by displayno then id, and queries the
        /// database only on the first call for each entity ID. The list is cached in Context.Dcs
        /// and each column also in Context.AllDataColumn, so a later Get by id needs no query. An
        /// entity with no columns caches an empty list and is not queried again.
        /// </summary>
        public IList<DataColumn> GetAll(string dataEntityID)
        {
            // Both static dictionaries are created on first use by whichever method reads them
            // first.
            if (Pelleren.DataAccess.Context.Dcs == null) Pelleren.DataAccess.Context.Dcs = new Dictionary<string, IList<DataColumn>>();
            if (Pelleren.DataAccess.Context.AllDataColumn == null) Pelleren.DataAccess.Context.AllDataColumn = new Dictionary<string, DataColumn>();
            if (!Pelleren.DataAccess.Context.Dcs.ContainsKey(dataEntityID))
            {
                List<DataColumn> lalldatacolumn = new List<DataColumn>();

                string strSQL = "SELECT a.*,b.dataentitycode,b.dataentityname,c.datacolumncode as rscolumncode,d.datacolumncode as rsdisplaycolumncode FROM Base_DataColumn a left join base_dataentity b on a.rsentity=b.id left join base_datacolumn c on a.rscolumn=c.id left join base_datacolumn d on a.rsdisplaycolumn=d.id WHERE a.dataEntityID=@dataEntityID order by a.displayno,a.id";
                ArrayList al = new ArrayList();
                al.Add(SqlCommon.CreateDataParameter("dataEntityID", dataEntityID));
                DataSet ds = DbAccess.Query(strSQL, al);

                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    DataRow dr = ds.Tables[0].Rows[i];
                    DataColumn dc = createDataColumn(dr);
                    lalldatacolumn.Add(dc);
                    // An ID already in AllDataColumn keeps its earlier object; the new object goes
                    // only into the list.
                    if (!Pelleren.DataAccess.Context.AllDataColumn.ContainsKey(dc.ID)) Pelleren.DataAccess.Context.AllDataColumn.Add(dc.ID, dc);
                }
                if (!Pelleren.DataAccess.Context.Dcs.ContainsKey(dataEntityID))
                    Pelleren.DataAccess.Context.Dcs.Add(dataEntityID, lalldatacolumn);
            }
            List<DataColumn> lalldatacolumn2 = new List<DataColumn>();
            // Each call clones every cached column, so changes a caller makes to the returned
            // objects do not reach the cache.
            for (int i = 0; i < Pelleren.DataAccess.Context.Dcs[dataEntityID].Count; i++)
                lalldatacolumn2.Add((DataColumn)Pelleren.DataAccess.Context.Dcs[dataEntityID][i].Clone());

            return lalldatacolumn2;
        }

        /// <summary>
        /// Runs the same query as GetAll and returns the raw DataSet, with no caching.
        /// </summary>
        public DataSet GetAllColumn(string dataEntityID)
        {
            string strSQL = "SELECT a.*,b.dataentitycode,b.dataentityname,c.datacolumncode as rscolumncode,d.datacolumncode as rsdisplaycolumncode FROM Base_DataColumn a left join base_dataentity b on a.rsentity=b.id left join base_datacolumn c on a.rscolumn=c.id left join base_datacolumn d on a.rsdisplaycolumn=d.id WHERE a.dataEntityID=@dataEntityID order by a.displayno,a.id";

            ArrayList al = new ArrayList();
            al.Add(SqlCommon.CreateDataParameter("dataEntityID", dataEntityID));
            return DbAccess.Query(strSQL, al);
        }

        /// <summary>
        /// Returns a clone of the cached column for id and queries only on a cache miss. No row
        /// gives null, and nothing is cached then, so a missing id queries again on each call.
        /// </summary>
        public DataColumn Get(string id)
        {

            if (Pelleren.DataAccess.Context.AllDataColumn == null) Pelleren.DataAccess.Context.AllDataColumn = new Dictionary<string, DataColumn>();
            if (!Pelleren.DataAccess.Context.AllDataColumn.ContainsKey(id))
            {
                string strSQL = "SELECT a.*,b.dataentitycode,b.dataentityname,c.datacolumncode as rscolumncode,d.datacolumncode as rsdisplaycolumncode FROM Base_DataColumn a left join base_dataentity b on a.rsentity=b.id left join base_datacolumn c on a.rscolumn=c.id left join base_datacolumn d on a.rsdisplaycolumn=d.id WHERE a.ID=@id";

                ArrayList al = new ArrayList();
                al.Add(SqlCommon.CreateDataParameter("id", id));
                DataSet ds = DbAccess.Query(strSQL, al);
                if (ds.Tables[0].Rows.Count == 0) return null;
                DataRow dr = ds.Tables[0].Rows[0];
                try
                {
                    // If createDataColumn throws, the exception is swallowed and nothing is
                    // cached, so the indexer below raises KeyNotFoundException.
                    if (!Pelleren.DataAccess.Context.AllDataColumn.ContainsKey(id)) Pelleren.DataAccess.Context.AllDataColumn.Add(id, createDataColumn(dr));
                }
                catch
                {

                }

            }

            return (DataColumn)Pelleren.DataAccess.Context.AllDataColumn[id].Clone();



        }
        /// <summary>
        /// Finds a column by its own name and its entity's name, not by codes or IDs, joining
        /// base_dataentity a second time as e for the owning entity. With several matches the first
        /// row is used, and no match gives null. Results are not cached.
        /// </summary>
        public DataColumn GetByName(string dataEntityName, string columnName)
        {
            string strSQL = "SELECT a.*,b.dataentitycode,b.dataentityname,c.datacolumncode as rscolumncode,d.datacolumncode as rsdisplaycolumncode FROM Base_DataColumn a left join base_dataentity b on a.rsentity=b.id left join base_datacolumn c on a.rscolumn=c.id left join base_datacolumn d on a.rsdisplaycolumn=d.id  left join base_dataentity e on a.dataentityid=e.id  WHERE a.datacolumnname=@columnName and e.dataentityname=@entityName";

            ArrayList al = new ArrayList();
            al.Add(SqlCommon.CreateDataParameter("columnName", columnName));
            al.Add(SqlCommon.CreateDataParameter("entityName", dataEntityName));
            DataSet ds = DbAccess.Query(strSQL, al);
            if (ds.Tables[0].Rows.Count == 0) return null;
            DataRow dr = ds.Tables[0].Rows[0];
            return createDataColumn(dr);
        }


        /// <summary>
        /// Finds a column by entity ID and column code. Returns null when there is none, and does
        /// not cache.
        /// </summary>
        public DataColumn GetByCode(string dataEntityID, string code)
        {
            string strSQL = "SELECT a.*,b.dataentitycode,b.dataentityname,c.datacolumncode as rscolumncode,d.datacolumncode as rsdisplaycolumncode FROM Base_DataColumn a left join base_dataentity b on a.rsentity=b.id left join base_datacolumn c on a.rscolumn=c.id left join base_datacolumn d on a.rsdisplaycolumn=d.id WHERE a.dataentityID=@dataEntityID and a.DataColumnCode=@code";

            ArrayList al = new ArrayList();
            al.Add(SqlCommon.CreateDataParameter("dataEntityID", dataEntityID));
            al.Add(SqlCommon.CreateDataParameter("code", code));
            DataSet ds = DbAccess.Query(strSQL, al);
            if (ds.Tables[0].Rows.Count == 0) return null;
            DataRow dr = ds.Tables[0].Rows[0];
            return createDataColumn(dr);
        }

        /// <summary>
        /// Same as GetByCode, but the entity is named by its code through the joined entity e.
        /// </summary>
        public DataColumn GetByDataEntityCode(string dataEntityCode, string code)
        {
            string strSQL = "SELECT a.*,b.dataentitycode,b.dataentityname,c.datacolumncode as rscolumncode,d.datacolumncode as rsdisplaycolumncode FROM Base_DataColumn a left join base_dataentity b on a.rsentity=b.id left join base_datacolumn c on a.rscolumn=c.id left join base_datacolumn d on a.rsdisplaycolumn=d.id  left join base_dataentity e on a.dataentityid=e.id  WHERE a.DataColumnCode=@code and e.dataentitycode=@dataEntityCode";

            ArrayList al = new ArrayList();
            al.Add(SqlCommon.CreateDataParameter("code", code));
            al.Add(SqlCommon.CreateDataParameter("dataEntityCode", dataEntityCode));
            DataSet ds = DbAccess.Query(strSQL, al);
            if (ds.Tables[0].Rows.Count == 0) return null;
            DataRow dr = ds.Tables[0].Rows[0];
            return createDataColumn(dr);
        }
        /// <summary>
        /// Asks SqlCommon for a new value of base_DataColumn.ID under the GUID increase rule, using
        /// the context passed in by SetContext.
        /// </summary>
        public string NewID()
        {
            return sqlCommon.NewIDByRule("base_DataColumn", "ID", IncreaseRules.GUID, null);

        }

        /// <summary>
        /// Builds a DataColumn from a row of the joined select, so the row must also carry
        /// dataentitycode, dataentityname, rscolumncode and rsdisplaycolumncode. Each flag is true
        /// only if the value's text is True, which is how a bit read as bool prints; DBNull prints
        /// as empty and gives false. DataType, IncreaseRule, rsDisplayType and decimalDigits are
        /// unboxed directly, so a null there throws, while a null displayno gives 0.
        /// </summary>
        public DataColumn createDataColumn(DataRow dr)
        {
            DataColumn d = new DataColumn(dr["DataEntityID"].ToString(), dr["ID"].ToString(), dr["DataColumnName"].ToString(), dr["DataColumnCode"].ToString(), (DataTypes)dr["DataType"], int.Parse(dr["MaxLength"].ToString()), dr["Defaultvalue"].ToString(), (int)(dr["decimalDigits"]), double.Parse(dr["minValue"].ToString()), double.Parse(dr["maxValue"].ToString()), dr["allowNull"].ToString() == "True", dr["onlyDigit"].ToString() == "True", dr["isunique"].ToString() == "True", dr["autoIncrease"].ToString() == "True", (IncreaseRules)dr["IncreaseRule"], dr["hyperlink"].ToString() == "True", dr["mail"].ToString() == "True", dr["formula"].ToString(), dr["rsEntity"].ToString(), dr["rsColumn"].ToString(), dr["rsDisplayColumn"].ToString(), (RSDisplayTypes)dr["rsDisplayType"], dr["SysColumn"].ToString() == "True", dr["dateformat"].ToString(), dr["iscansum"].ToString() == "True", dr["ToolTip"].ToString(), dr["rsfilter"].ToString(), dr["displayname"].ToString(), dr["useright"].ToString() == "True", dr["rsmultiselect"].ToString() == "True", dr["regexexp"].ToString(), dr["regexdesc"].ToString(), dr["isreffile"].ToString() == "True", (dr["displayno"] == DBNull.Value ? 0 : int.Parse(dr["displayno"].ToString())), dr["rsmultirow"].ToString() == "True", dr["rsbizentityid"].ToString(), dr["dataentitycode"].ToString(), dr["dataentityName"].ToString(), dr["rscolumncode"].ToString(), dr["rsdisplaycolumncode"].ToString(), dr["onlyselectleaf"].ToString() == "True", dr["colortable"].ToString() == "True", dr["isfastfind"].ToString() == "True", dr["isrichtext"].ToString() == "True", dr["postcorp"].ToString() == "True", dr["postbillno"].ToString() == "True", dr["postbillstatus"].ToString() == "True", dr["updatemark"].ToString() == "True", dr["deletemark"].ToString() == "True", dr["isattach"].ToString() == "True", dr["htmlEditor"].ToString() == "True", dr["bizkey"].ToString() == "True", dr["neverchange"].ToString() == "True", dr["uservalidate"].ToString() == "True");

            return d;
        }
        /// <summary>
        /// 新增时检查
        /// </summary>
        /// <param name="dataColumn"></param>
        /// <returns></returns>
        public string CheckAdd(DataColumn dataColumn)
        {

            // Runs the checks in order and returns the first failing message, or an empty string
            // when all pass. Code and Name must not be null. The empty-code and empty-name checks
            // must stay ahead of char.IsDigit(…, 0), which needs at least one character. Code and
            // name uniqueness are checked only within the column's own entity.
            if (dataColumn.Code.Length == 0)
            {
                return "列编码不可为空！";
            }
            else if (dataColumn.Code.Length > 30) return "列编码长度太长，请精简在30个字符之内";
            else if (dataColumn.Name.Length == 0)
            {
                return "列描述不可为空！";
            }
            else if (dataColumn.DataType < 0) return "数据类型不可空!";
            else if (SqlCommon.RecordHasExist("(select * from Base_dataColumn where dataentityid='" + EscapeLiteral(dataColumn.DataEntityID) + "') c", "dataColumncode", dataColumn.Code))
                return dataColumn.Code + " 列编码不能重复!";
            else if (SqlCommon.RecordHasExist("(select * from Base_dataColumn where dataentityid='" + EscapeLiteral(dataColumn.DataEntityID) + "') c", "dataColumnname", dataColumn.Name))
                return dataColumn.Name + " 列名称不能重复!";
            else if ((",Context,Table,Column,Field,Varchar,CreateBy,CreateOn,UpdateBy,UpdateOn,UpdateVersion,").IndexOf("," + dataColumn.Code + ",",StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The reserved-word list is wrapped in commas and searched, ignoring case, for the
                // code wrapped in commas, so only whole entries match. createby matches CreateBy,
                // while Create matches nothing.
                return "不可使用系统保留字做列编码!";
            }
            else if (dataColumn.DataType == DataTypes.Text && dataColumn.MaxLength < 1)
            {
                // The checks that follow reject a Date column with an empty format, spaces in the
                // code, a leading digit in the code or name, and ASCII or full-width parentheses
                // in the name.
                return "如果是字符型,最大数据长度至少为1 !";
            }
            else if (dataColumn.DataType == DataTypes.Date && dataColumn.DateFormat == "")
                return "如果是日期型,必须指定日期格式 !";
            else if (dataColumn.Code.Contains(" "))
                return "列编码中不能有空格！";
            else if (char.IsDigit(dataColumn.Code, 0))
                return "列编码不能以数字开头";
            else if (char.IsDigit(dataColumn.Name, 0))
                return "列名称不能以数字开头";
            else if ((dataColumn.Name.Contains("(") || dataColumn.Name.Contains(")")) || (dataColumn.Name.Contains("（") || dataColumn.Name.Contains("）")))
                return "列名称不能包含扩号";
            else
                return "";

        }
        /// <summary>
        /// 修改时检查
        /// </summary>
        /// <param name="dataColumn"></param>
        /// <param name="dcOriginal"></param>
        /// <returns></returns>
        public string CheckUpdate(DataColumn dataColumn, DataColumn dcOriginal)
        {
            // Works like CheckAdd, but code and name uniqueness are checked only when they differ
            // from dcOriginal, since unchanged values would match this column's own row. Changing
            // the code and the data type together is rejected. CheckAdd's reserved-word and
            // negative DataType checks are not repeated here.
            if (dataColumn.Code.Length == 0)
            {
                return "列编码不可为空！";
            }
            else if (dataColumn.Code.Length > 30) return "列编码长度太长，请精简在30个字符之内";
            else if (dataColumn.Name.Length == 0)
            {
                return "列描述不可为空！";
            }
            else if (dataColumn.Code != dcOriginal.Code && dataColumn.DataType != dcOriginal.DataType)
                return "列编码和数据类型不能同时修改！";
            else
            {

                if (dataColumn.Code != dcOriginal.Code)
                {
                    {
                        // Like CheckAdd, this searches only within the column's own entity.
                        if (SqlCommon.RecordHasExist("(select * from base_dataColumn where dataentityid='" + EscapeLiteral(dataColumn.DataEntityID) + "') c", "dataColumncode", dataColumn.Code))
                            return "实体编码不能重复!";

                    }
                }
                if (dataColumn.Name != dcOriginal.Name)
                {
                    if (SqlCommon.RecordHasExist("(select * from base_dataColumn where dataentityid='" + EscapeLiteral(dataColumn.DataEntityID) + "') c", "dataColumnname", dataColumn.Name))
                        return "实体名称不能重复!";
                }
                if (dataColumn.DataType == DataTypes.Text && dataColumn.MaxLength < 1)
                {
                    return "如果是字符型,最大数据长度至少为1 !";
                }
                else if (dataColumn.DataType == DataTypes.Date && dataColumn.DateFormat == "")
                    return "如果是日期型,必须指定日期格式 !";
                else if (dataColumn.Code.Contains(" "))
                    return "列编码中不能有空格！";
                else if (char.IsDigit(dataColumn.Code, 0))
                    return "列编码不能以数字开头";
                else if (char.IsDigit(dataColumn.Name, 0))
                    return "列名称不能以数字开头";
                else if ((dataColumn.Name.Contains("(") || dataColumn.Name.Contains(")")) || (dataColumn.Name.Contains("（") || dataColumn.Name.Contains("）")))
                    return "列名称不能包含扩号";
                else
                    return "";

            }
        }
        /// <summary>
        /// 删除时检查
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public string CheckDelete(string id)
        {
            // System columns cannot be deleted, and neither can columns used on either side of a
            // main-sub link in base_bizdata; the message names the first business entity found. An
            // unknown id makes Get return null, and reading SysColumn then throws.
            DataColumnManager dcm = new DataColumnManager();
            DataColumn dc = dcm.Get(id);
            if (dc.SysColumn)
                return "系统列不可删除!";

            string strSQL = "select bizentityname from base_bizdata a left join base_bizentity b on a.bizentityid=b.id  where RelatedColumnID=@id or RelatedMainColumnID=@id";

            ArrayList al = new ArrayList();
            al.Add(SqlCommon.CreateDataParameter("id", id));
            DataSet ds = DbAccess.Query(strSQL, al);
            if (ds.Tables[0].Rows.Count > 0)
                return "该列用在业务实体：" + ds.Tables[0].Rows[0][0].ToString() + " 中作为主子联接的列，不可删除";
            return "";



        }

        /// <summary>
        /// Returns the code of a column found by entity name and column name. With no match,
        /// Rows[0] throws, so callers need a column that exists.
        /// </summary>
        public string GetColumnCodeByName(string dataEntityName, string columnName)
        {
            string strSQL = "SELECT datacolumncode FROM Base_DataColumn a left join Base_DataEntity b on a.dataentityid=b.id  WHERE dataEntityname=@dataEntityName and datacolumnname=@columnName";

            ArrayList al = new ArrayList();
            al.Add(SqlCommon.CreateDataParameter("dataEntityName", dataEntityName));
            al.Add(SqlCommon.CreateDataParameter("columnName", columnName));
            DataSet ds = DbAccess.Query(strSQL, al);

            return ds.Tables[0].Rows[0][0].ToString();
        }

        /// <summary>
        /// When nothing matches, the column name passed in is returned unchanged, unlike
        /// GetColumnIDByCode, which returns an empty string.
        /// </summary>
        public string GetColumnIDByName(string dataEntityName, string columnName)
        {
            string strSQL = "SELECT a.id FROM Base_DataColumn a left join Base_DataEntity b on a.dataentityid=b.id  WHERE dataEntityname=@dataEntityName and datacolumnname=@columnName ";

            ArrayList al = new ArrayList();
            al.Add(SqlCommon.CreateDataParameter("dataEntityName", dataEntityName));
            al.Add(SqlCommon.CreateDataParameter("columnName", columnName));
            DataSet ds = DbAccess.Query(strSQL, al);
            if (ds.Tables[0].Rows.Count == 0) return columnName;
            return ds.Tables[0].Rows[0][0].ToString();
        }


        /// <summary>
        /// Finds the ID by entity name and column code, and returns an empty string when there is
        /// none.
        /// </summary>
        public string GetColumnIDByCode(string dataEntityName, string columnCode)
        {
            string strSQL = "SELECT a.id FROM Base_DataColumn a left join Base_DataEntity b on a.dataentityid=b.id  WHERE dataEntityname=@dataEntityName and datacolumncode=@columnCode";

            ArrayList al = new ArrayList();
            al.Add(SqlCommon.CreateDataParameter("dataEntityName", dataEntityName));
            al.Add(SqlCommon.CreateDataParameter("columnCode", columnCode));
            DataSet ds = DbAccess.Query(strSQL, al);
            if (ds.Tables[0].Rows.Count == 0) return "";
            return ds.Tables[0].Rows[0][0].ToString();
        }


        /// <summary>
        /// Builds unsaved DataColumn objects, one per column, from a physical table's definition in
        /// the SQL Server catalog views. Code and Name are both set to the physical column name,
        /// and Value holds the SQL type name. ID and DataEntityID stay unset. A table name that is
        /// not found gives an empty list.
        /// </summary>
        public IList<DataColumn> GetAllForImport(string code)
        {
            List<DataColumn> a = new List<DataColumn>();
            string strSQL = "select c.name as columnname,d.name as typename,c.max_length,c.precision,c.scale,c.is_nullable,c.is_identity  from sys.tables t left join sys.columns c on t.object_id=c.object_id left join sys.types d on c.user_type_id=d.user_type_id  where t.name=@code";

            ArrayList al = new ArrayList();
            al.Add(SqlCommon.CreateDataParameter("code", code));
            DataTable dt = DbAccess.Query(strSQL, al).Tables[0];

            for (int i = 0; i < dt.Rows.Count; i++)
            {
                DataColumn dc = new DataColumn();
                dc.AllowNull = (bool)dt.Rows[i]["is_nullable"];
                dc.Code = dt.Rows[i]["columnname"].ToString();
                dc.Name = dt.Rows[i]["columnname"].ToString();
                // sys.columns reports max_length in bytes, and -1 for a (max) column, which holds
                // up to 2^31-1 bytes. A unicode character takes two bytes, so nvarchar(50) gives 50.
                dc.MaxLength = int.Parse(dt.Rows[i]["max_length"].ToString());
                // For nvarchar(max), the -1 becomes int.MaxValue and halving then gives
                // 1073741823. varchar(max) keeps int.MaxValue, since only nvarchar and nchar are
                // halved.
                if (dc.MaxLength == -1) dc.MaxLength = int.MaxValue;
                if (dt.Rows[i]["typename"].ToString() == "nvarchar" || dt.Rows[i]["typename"].ToString() == "nchar") dc.MaxLength = dc.MaxLength / 2;
                // The catalog scale becomes DecimalDigits, so decimal(18,2) gives 2.
                dc.DecimalDigits = int.Parse(dt.Rows[i]["scale"].ToString());
                dc.Value = dt.Rows[i]["typename"].ToString();
                dc.DataType = GetDataType(dt.Rows[i]["typename"].ToString());
                // Numbers are marked summable. Dates get the format yyyy-MM-dd, which CheckAdd
                // requires for a Date column, and every other type gets an empty format.
                if (dc.DataType == DataTypes.Number) dc.IsCanSum = true;
                if (dc.DataType == DataTypes.Date) dc.DateFormat = "yyyy-MM-dd";
                else dc.DateFormat = "";
                dc.IsUnique = false;
                a.Add(dc);
            }
            return a;
        }

        /// <summary>
        /// sys数据类型到DataAccess.DataType转化
        /// </summary>
        /// <param name="originalDataType"></param>
        /// <returns></returns>
        private DataTypes GetDataType(string originalDataType)
        {
            // Maps a catalog type name to DataTypes. Matching is exact and case-sensitive. Names
            // not listed, such as date, datetime2, tinyint, varbinary or uniqueidentifier, fall to
            // the default and become Text.
            switch (originalDataType)
            {
                case "image":
                    return DataTypes.Image;
                case "bit":
                    return DataTypes.YesOrNo;
                case "varchar":
                case "nvarchar":
                case "text":
                case "ntext":
                case "char":
                case "nchar":
                    return DataTypes.Text;
                case "int":
                case "smallint":
                case "real":
                case "money":
                case "float":
                case "decimal":
                case "numeric":
                case "smallmoney":
                case "bigint":
                    return DataTypes.Number;
                case "datetime":
                case "smalldatetime":
                    return DataTypes.Date;
                default:
                    return DataTypes.Text;
            }
        }

        #region 属性列

        /// <summary>
        /// Lists the entities that hold a column whose row-source column is columnID, then appends
        /// the sub entities from GetSubDataEntityFromMultiTableBiz. Appended rows bring two values
        /// into a three-column table, so their isview is left at the column default, DBNull.
        /// </summary>
        public DataSet GetRalatedSubDataEntity(string columnID)
        {
            string strSQL = "select dataentitycode,datacolumncode,b.isview from Base_DataColumn a left join base_dataentity b on a.dataentityid=b.id  where rscolumn=@columnID";

            ArrayList al = new ArrayList();
            al.Add(SqlCommon.CreateDataParameter("columnID", columnID));
            DataSet ds = DbAccess.Query(strSQL, al);
            DataSet additional = GetSubDataEntityFromMultiTableBiz(columnID);
            for (int t = 0; t < additional.Tables[0].Rows.Count; t++)
            {
                ds.Tables[0].Rows.Add(additional.Tables[0].Rows[t].ItemArray);
            }
            return ds;
        }

        /// <summary>
        /// Finds sub entities linked through base_bizdata with columnID as their main column.
        /// Primary rows are skipped, and so are rows with NotCascadeDelete set; a null
        /// NotCascadeDelete counts as 0.
        /// </summary>
        public DataSet GetSubDataEntityFromMultiTableBiz(string columnID)
        {
            string strSQL = "select dataentitycode,datacolumncode from Base_BizData a  left join base_dataentity b on a.dataentityid=b.id  left join base_datacolumn c on a.RelatedColumnID=c.id  where RelatedMainColumnID=@columnID and IsPrimary=0 and (NotCascadeDelete is null or NotCascadeDelete=0)";

            ArrayList al = new ArrayList();
            al.Add(SqlCommon.CreateDataParameter("columnID", columnID));
            DataSet ds = DbAccess.Query(strSQL, al);

            return ds;
        }

        /// <summary>
        /// Finds columns in the same entity whose formula refers to dc by name in the form
        /// {Entity}.[Column]; in LIKE, [[] stands for a literal [. Example: entity Order and column
        /// name Amount match a formula containing {Order}.[Amount]. When dc has a row source,
        /// {Order_Amount} matches too, where the _ is LIKE's single-character wildcard. Matching
        /// uses dc.Name, not dc.Code.
        /// </summary>
        public IList<DataColumn> GetByFormula(string dataEntityName, DataColumn dc)
        {

            string strSQL;
            if (dc.RsEntity == "")
                strSQL = "SELECT a.*,b.dataentitycode,b.dataentityname,c.datacolumncode as rscolumncode,d.datacolumncode as rsdisplaycolumncode FROM Base_DataColumn a left join base_dataentity b on a.rsentity=b.id left join base_datacolumn c on a.rscolumn=c.id left join base_datacolumn d on a.rsdisplaycolumn=d.id left join base_dataentity e on a.dataentityid=e.id  where e.dataentityname = @entityName and  a.formula like '%{' + @entityName + '}.[[]' + @columnName + ']%' order by a.displayno";
            else
            {
                strSQL = "SELECT a.*,b.dataentitycode,b.dataentityname,c.datacolumncode as rscolumncode,d.datacolumncode as rsdisplaycolumncode FROM Base_DataColumn a left join base_dataentity b on a.rsentity=b.id left join base_datacolumn c on a.rscolumn=c.id left join base_datacolumn d on a.rsdisplaycolumn=d.id left join base_dataentity e on a.dataentityid=e.id  where e.dataentityname = @entityName and  (a.formula like '%{' + @entityName + '}.[[]' + @columnName + ']%' or a.formula like '%{' + @entityName + '_' + @columnName + '}%') order by a.displayno";

            }
            ArrayList al = new ArrayList();
            al.Add(SqlCommon.CreateDataParameter("entityName", dataEntityName));
            al.Add(SqlCommon.CreateDataParameter("columnName", dc.Name));
            DataSet ds = DbAccess.Query(strSQL, al);
            List<DataColumn> dmList = new List<DataColumn>();
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow dr = ds.Tables[0].Rows[i];
                DataColumn dc1 = createDataColumn(dr);
                dmList.Add(dc1);
            }
            return dmList;
        }
        public bool GetBySubFormula(string dataEntityName,DataColumn dataColumn)
        {
            string strSQL;
            
                // The pattern has no leading or trailing %, so the whole formula must be one
                // reference. It allows exactly one character after the entity name, then anything
                // up to the closing brace: {Order_Detail}.[Amount] matches for Order and Amount.
                // The joined entity b does not filter anything, so columns of every entity are
                // searched.
                strSQL = "SELECT a.* from base_datacolumn a left join base_dataentity b on a.dataentityid=b.id  where a.formula like '{' + @entityName + '_%}.[[]' + @columnName + ']' ";

            ArrayList al = new ArrayList();
            al.Add(SqlCommon.CreateDataParameter("entityName", dataEntityName));
            al.Add(SqlCommon.CreateDataParameter("columnName", dataColumn.Name));
            DataSet ds = DbAccess.Query(strSQL, al);
            if (ds.Tables[0].Rows.Count > 0) return true ;
            return false;

        }

        /// <summary>
        /// Reports whether anything refers to dc, checking in order and stopping at the first hit.
        /// It checks the formulas and row-source filters of columns in the same entity, then code
        /// rule segments through GetByCodeRule, then Base_ColumnEvent rows for dc.ID when that
        /// table exists. Filters match [Entity].[Column], plus [Entity_Column] when dc has a row
        /// source. Names used are dc.Name and the entity's Name.
        /// </summary>
        public bool UsedByFormula(DataColumn dc)
        {
            DataEntityManager dem = new DataEntityManager();
            string dataEntityName = dem.Get(dc.DataEntityID).Name;
            string strSQL;

            if (dc.RsEntity == "")
                strSQL = "SELECT a.*,b.dataentitycode,b.dataentityname,c.datacolumncode as rscolumncode,d.datacolumncode as rsdisplaycolumncode FROM Base_DataColumn a left join base_dataentity b on a.rsentity=b.id left join base_datacolumn c on a.rscolumn=c.id left join base_datacolumn d on a.rsdisplaycolumn=d.id left join base_dataentity e on a.dataentityid=e.id  where e.dataentityname = @entityName and  (a.formula like '%{' + @entityName + '}.[[]' + @columnName + ']%' or a.rsfilter like '%[[]' + @entityName + '].[[]' + @columnName + ']%')  order by a.displayno";
            else
            {
                strSQL = "SELECT a.*,b.dataentitycode,b.dataentityname,c.datacolumncode as rscolumncode,d.datacolumncode as rsdisplaycolumncode FROM Base_DataColumn a left join base_dataentity b on a.rsentity=b.id left join base_datacolumn c on a.rscolumn=c.id left join base_datacolumn d on a.rsdisplaycolumn=d.id left join base_dataentity e on a.dataentityid=e.id  where e.dataentityname = @entityName and  (a.formula like '%{' + @entityName + '}.[[]' + @columnName + ']%' or a.formula like '%{' + @entityName + '_' + @columnName + '}%' or a.rsfilter like '%[[]' + @entityName + '].[[]' + @columnName + ']%' or a.rsfilter like '%[[]' + @entityName + '_' + @columnName + ']%') order by a.displayno";

            }
            ArrayList al = new ArrayList();
            al.Add(SqlCommon.CreateDataParameter("entityName", dataEntityName));
            al.Add(SqlCommon.CreateDataParameter("columnName", dc.Name));
            DataSet ds = DbAccess.Query(strSQL, al);
            if (ds.Tables[0].Rows.Count > 0) return true;
            //判断编号生成规则是否使用此列
            if (GetByCodeRule(dataEntityName, dc.Name).Count > 0) return true;
            //判断列事件
            if (!SqlCommon.TableExist("Base_ColumnEvent")) return false;
            strSQL = "select id from Base_ColumnEvent where DataColumnID=@dataColumnID";
            ArrayList eventParas = new ArrayList();
            eventParas.Add(SqlCommon.CreateDataParameter("dataColumnID", dc.ID));
            ds = DbAccess.Query(strSQL, eventParas);

            if (ds.Tables[0].Rows.Count > 0) return true;

            return false;
        }

        /// <summary>
        /// 获取引用指定实体的所有列
        /// </summary>
        /// <param name="dataEntityName"></param>
        /// <param name="refDataEntityName"></param>
        /// <returns></returns>
        public IList<DataColumn> GetByFormulaRef(string dataEntityName, string refDataEntityName)
         {
            // Returns the columns of dataEntityName whose formula contains {refEntity} anywhere,
            // for example {Customer} inside {Customer}.[Code]. Results are not cached.
            string strSQL;

           
                strSQL = "SELECT a.*,b.dataentitycode,b.dataentityname,c.datacolumncode as rscolumncode,d.datacolumncode as rsdisplaycolumncode FROM Base_DataColumn a left join base_dataentity b on a.rsentity=b.id left join base_datacolumn c on a.rscolumn=c.id left join base_datacolumn d on a.rsdisplaycolumn=d.id left join base_dataentity e on a.dataentityid=e.id  where e.dataentityname = @entityName and  a.formula like '%{' + @refEntityName + '}%'";
 
            ArrayList al = new ArrayList();
            al.Add(SqlCommon.CreateDataParameter("entityName", dataEntityName));
            al.Add(SqlCommon.CreateDataParameter("refEntityName", refDataEntityName));
            DataSet ds = DbAccess.Query(strSQL, al);
            List<DataColumn> dmList = new List<DataColumn>();
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow dr = ds.Tables[0].Rows[i];
                DataColumn dc1 = createDataColumn(dr);
                dmList.Add(dc1);
            }
            return dmList;
        }


        /// <summary>
        /// Finds columns of the entity whose row-source filter contains .[Column], with any
        /// qualifier before the dot. Results are cached in Context.ColsByFilter under the entity
        /// name, an underscore and the column name, so entity A_B with column C and entity A with
        /// column B_C share the key A_B_C. An empty result is cached too. The cached list itself is
        /// returned, so all callers share the same list.
        /// </summary>
        public IList<DataColumn> GetByFilter(string dataEntityName, string columnName)
        {
            if (Pelleren.DataAccess.Context.ColsByFilter == null) Pelleren.DataAccess.Context.ColsByFilter = new Dictionary<string, IList<DataColumn>>();
            if (!Pelleren.DataAccess.Context.ColsByFilter.ContainsKey(dataEntityName + "_" + columnName))
            {
                string strSQL = "SELECT a.*,b.dataentitycode,b.dataentityname,c.datacolumncode as rscolumncode,d.datacolumncode as rsdisplaycolumncode FROM Base_DataColumn a left join base_dataentity b on a.rsentity=b.id left join base_datacolumn c on a.rscolumn=c.id left join base_datacolumn d on a.rsdisplaycolumn=d.id left join base_dataentity e on a.dataentityid=e.id  where e.dataentityname = @entityName and  a.rsfilter like '%.[[]' + @columnName + ']%'";
                ArrayList al = new ArrayList();
                al.Add(SqlCommon.CreateDataParameter("entityName", dataEntityName));
                al.Add(SqlCommon.CreateDataParameter("columnName", columnName));
                DataSet ds = DbAccess.Query(strSQL, al);
                List<DataColumn> lc = new List<DataColumn>();
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    DataRow dr = ds.Tables[0].Rows[i];
                    DataColumn dc1 = createDataColumn(dr);
                    lc.Add(dc1);
                }
                Pelleren.DataAccess.Context.ColsByFilter.Add(dataEntityName + "_" + columnName, lc);
            }
            return Pelleren.DataAccess.Context.ColsByFilter[dataEntityName + "_" + columnName];
        }


        public IList<DataColumn> GetByCodeRule(string dataEntityName, string columnName)
        {

            // Finds columns of the entity that have a code rule segment whose value equals the
            // column name or starts with it followed by a dot; segment Customer.Code matches
            // column Customer. A column with several matching segments joins once per segment, and
            // distinct collapses those repeats.
            string strSQL = "SELECT distinct a.*,b.dataentitycode,b.dataentityname,c.datacolumncode as rscolumncode,d.datacolumncode as rsdisplaycolumncode FROM Base_DataColumn a left join base_dataentity b on a.rsentity=b.id left join base_datacolumn c on a.rscolumn=c.id left join base_datacolumn d on a.rsdisplaycolumn=d.id left join base_dataentity e on a.dataentityid=e.id  left join base_DataColumnCodeRule f on a.id=f.datacolumnid where e.dataentityname = @entityName and  (f.segvalue = @columnName or f.segvalue like @columnName + '.%')";

            ArrayList al = new ArrayList();
            al.Add(SqlCommon.CreateDataParameter("entityName", dataEntityName));
            al.Add(SqlCommon.CreateDataParameter("columnName", columnName));
            DataSet ds = DbAccess.Query(strSQL, al);
            List<DataColumn> lc = new List<DataColumn>();
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow dr = ds.Tables[0].Rows[i];
                DataColumn dc1 = createDataColumn(dr);
                lc.Add(dc1);
            }

            return lc;

        }


        /// <summary>
        /// Returns one column's code rules ordered by SegNo. The given id is set on each rule
        /// rather than read from the row.
        /// </summary>
        public IList<DataColumnCodeRule> GetCodeRule(string id)
        {
            string strSQL = "select * from base_datacolumncoderule  where datacolumnid = @id order by segno";

            ArrayList al = new ArrayList();
            al.Add(SqlCommon.CreateDataParameter("id", id));
            DataSet ds = DbAccess.Query(strSQL, al);
            List<DataColumnCodeRule> dmList = new List<DataColumnCodeRule>();
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow dr = ds.Tables[0].Rows[i];
                dmList.Add(CreateCodeRule(id, dr));
            }
            return dmList;
        }

        /// <summary>
        /// Returns every code rule row of every column in one entity as a raw DataSet, unordered.
        /// </summary>
        public DataSet GetAllCodeRule(string dataEntityID)
        {
            string strSQL = "select * from base_DataColumnCodeRule where datacolumnid in (select id from base_datacolumn  where dataentityid=@dataEntityID)";

            ArrayList al = new ArrayList();
            al.Add(SqlCommon.CreateDataParameter("dataEntityID", dataEntityID));
            return DbAccess.Query(strSQL,al);
        }



        public IList<DataColumnCodeRule> GetCodeRule(string tableName, string columnCode)
        {
            // The subquery is compared with =, so it must yield at most one column ID; if several
            // columns share this column code and table code, SQL Server raises an error. Each rule
            // takes its DataColumnID from its row.
            string strSQL = "select * from base_datacolumncoderule  where datacolumnid = (select a.id from base_datacolumn a left join base_dataentity b on a.dataentityid=b.id  where datacolumncode=@columnCode and dataentitycode=@tableName) order by segno";

            ArrayList al = new ArrayList();
            al.Add(SqlCommon.CreateDataParameter("tableName", tableName));
            al.Add(SqlCommon.CreateDataParameter("columnCode", columnCode));
            DataSet ds = DbAccess.Query(strSQL, al);
            List<DataColumnCodeRule> dmList = new List<DataColumnCodeRule>();
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow dr = ds.Tables[0].Rows[i];
                dmList.Add(CreateCodeRule(ds.Tables[0].Rows[i]["datacolumnid"].ToString(), dr));
            }
            return dmList;
        }

        /// <summary>
        /// IsDisplay and SerialNoBy are set only when the row holds a value, and otherwise keep the
        /// new object's defaults. Their text is compared with true ignoring case, matching a bit
        /// that prints as True. FillType and SegType are unboxed directly from the row.
        /// </summary>
        private DataColumnCodeRule CreateCodeRule(string id, DataRow dr)
        {
            DataColumnCodeRule d = new DataColumnCodeRule();
            d.DataColumnID = id;
            d.DateFormat = dr["DateFormat"].ToString();
            d.FillChar = dr["FillChar"].ToString();
            d.FillType = (CodeFillType)dr["FillType"];
            if (dr["IsDisplay"] != System.DBNull.Value)
                d.IsDisplay = string.Equals(dr["IsDisplay"].ToString(), "true", StringComparison.OrdinalIgnoreCase);
            d.SegNo = int.Parse(dr["SegNo"].ToString());
            d.SegLength = int.Parse(dr["SegLength"].ToString());
            d.SegType = (CodeSegType)dr["SegType"];
            d.SegValue = dr["SegValue"].ToString();
            d.Separator = dr["Separator"].ToString();
            if(dr["SerialNoBy"]!=System.DBNull.Value)
                d.SerialNoBy = string.Equals(dr["SerialNoBy"].ToString(), "true", StringComparison.OrdinalIgnoreCase);
            return d;

        }

        /// <summary>
        /// 插入编码规则
        /// </summary>
        /// <param name="codeRule"></param>
        /// <returns></returns>
        public bool InsertCodeRule(DataColumnCodeRule codeRule)
        {

            // Writes one rule row for codeRule.DataColumnID, which the caller must already have
            // set, using the same column list as Insert and Update. Any exception gives false.
            string strSQL = "insert into base_datacolumncoderule (datacolumnid, SegNo, SegType, SegValue ,SegLength ,FillType ,FillChar,[DateFormat],SerialNoBy,Separator,IsDisplay ) values ('" +
                        EscapeLiteral(codeRule.DataColumnID) + "'," + codeRule.SegNo + "," + (int)codeRule.SegType + ",'" + EscapeLiteral(codeRule.SegValue) + "'," + codeRule.SegLength + "," + (int)codeRule.FillType + ",'" + EscapeLiteral(codeRule.FillChar) + "','" + EscapeLiteral(codeRule.DateFormat) + "'," + (codeRule.SerialNoBy ? 1 : 0) + ",'" + EscapeLiteral(codeRule.Separator) + "'," + (codeRule.IsDisplay ? 1 : 0) + ")";
            try
            {
                DbAccess.Execute(strSQL);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 删除某列的编码规则
        /// </summary>
        /// <param name="dataColumnID"></param>
        /// <returns></returns>
        public bool DeleteCodeRule(string dataColumnID)
        {
            // Removes all rules of the column; deleting zero rows still returns true.
            string strSQL = "delete from base_datacolumncoderule  where datacolumnid=@dataColumnID ";
            try
            {
                ArrayList al = new ArrayList();
                al.Add(SqlCommon.CreateDataParameter("dataColumnID", dataColumnID));
                DbAccess.Execute(strSQL, al);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a multi-line summary, lines separated by \n\r: code and name, the formula if
        /// there is one, and row-source details when RsEntity is set. Formula and RSFilter longer
        /// than 50 characters are cut to their first 50 plus an ellipsis, so an 80-character
        /// formula shows 50. A List_Box display type is labelled as a drop-down and any other as a
        /// pop-up. An unknown id makes Get return null, and reading Code then throws.
        /// </summary>
        public string GetColumnInfo(string id)
        {
            string strInfo = "";
            DataEntityManager dem = new DataEntityManager();
            DataColumn dc = Get(id);

            strInfo = "列编码：" + dc.Code;
            strInfo = strInfo + "\n\r列名称：" + dc.Name;
            if (dc.Formula != "")
            {
                if (dc.Formula.Length > 50)
                    strInfo = strInfo + "\n\r公式：" + dc.Formula.Substring(0, 50) + " ...";
                else
                    strInfo = strInfo + "\n\r公式：" + dc.Formula;
            }
            if (dc.RsEntity != "")
            {
                strInfo = strInfo + "\n\r行来源：" + dc.RsEntityName;

                string showType = (dc.RsDisplayType == RSDisplayTypes.List_Box) ? "下拉框式" : "弹出式";

                strInfo = strInfo + "\n\r    行来源展示方式：" + showType;

                if (dc.RSFilter.Length > 50)
                    strInfo = strInfo + "\n\r    行来源过滤条件：" + dc.RSFilter.Substring(0, 50) + " ... ";
                else
                    strInfo = strInfo + "\n\r    行来源过滤条件：" + dc.RSFilter;
                if (dc.RsMultiSelect) strInfo += "\n\r    行来源多选返回一行";
                if (dc.RsMultiRow) strInfo += "\n\r    行来源多选回多行";


            }
            return strInfo;
        }


        /// <summary>
        /// Returns one entity's columns that are not system columns, are not shown in a list or
        /// card of any business column, and belong to an entity that is not a system entity. A null
        /// syscolumn or systementity counts as 0. Ordered like GetAll, and not cached.
        /// </summary>
        public IList<DataColumn> GetUnUse(string dataEntityID)
        {
            List<DataColumn> lc = new List<DataColumn>();
            string strSQL = "SELECT a.*,b.dataentitycode,b.dataentityname,c.datacolumncode as rscolumncode,d.datacolumncode as rsdisplaycolumncode FROM Base_DataColumn a left join base_dataentity b on a.rsentity=b.id left join base_datacolumn c on a.rscolumn=c.id left join base_datacolumn d on a.rsdisplaycolumn=d.id  WHERE (a.syscolumn=0 or a.syscolumn is null) and a.dataEntityID=@dataEntityID and a.id not in (select datacolumnid from base_bizcolumn where visibleinlist=1 or visibleincard=1) and a.dataentityid in (select id from base_dataentity where systementity=0 or systementity is null) order by a.displayno,a.id";
            ArrayList al = new ArrayList();
            al.Add(SqlCommon.CreateDataParameter("dataEntityID", dataEntityID));
            DataSet ds = DbAccess.Query(strSQL, al);

            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow dr = ds.Tables[0].Rows[i];
                DataColumn dc = createDataColumn(dr);
                lc.Add(dc);
            }
            return lc;
        }




        public DataColumn GetForMainSubJoin(string MainDataEntityID, string SubDataEntityID)
        {
           



                // Returns the sub entity's column whose row source is the main entity, to serve as
                // the join column. With several such columns, the lack of an ORDER BY means which
                // one comes first is not fixed. No match gives null.
                string strSQL = "SELECT a.*,b.dataentitycode,b.dataentityname,c.datacolumncode as rscolumncode,d.datacolumncode as rsdisplaycolumncode FROM Base_DataColumn a left join base_dataentity b on a.rsentity=b.id left join base_datacolumn c on a.rscolumn=c.id left join base_datacolumn d on a.rsdisplaycolumn=d.id  where a.rsentity=@MainDataEntityID and a.dataentityid=@SubDataEntityID";

                ArrayList al = new ArrayList();
                al.Add(SqlCommon.CreateDataParameter("MainDataEntityID", MainDataEntityID));
                al.Add(SqlCommon.CreateDataParameter("SubDataEntityID", SubDataEntityID));
                DataSet ds = DbAccess.Query(strSQL, al);
                if (ds.Tables[0].Rows.Count == 0) return null;
                DataRow dr = ds.Tables[0].Rows[0];
                return createDataColumn(dr);
            
           
        }

        /// <summary>
        /// Returns an empty list when Base_ColumnEvent does not exist. Only events with InUse = 1
        /// for the business entity are read. The left join to the detail table gives one
        /// ColumnEvent per detail row, so an event with three affected columns yields three objects
        /// with the same event fields.
        /// </summary>
        public IList<ColumnEvent> GetColumnEvent(string beid)
        {
            List<ColumnEvent> lce = new List<ColumnEvent>();
            if (!SqlCommon.TableExist("Base_ColumnEvent")) return lce;
            string strSQL = "select a.BizEntityID,a.DataColumnID,a.EventClass,a.Condition,b.AffectedColumn,IsShow,IsEdit,a.InUse  from Base_ColumnEvent a left join Base_ColumnEventDetail b on a.ColumnEventID=b.ColumnEventID  where a.BizEntityID=@beid and a.InUse=1" ;
            
            ArrayList al = new ArrayList();
            al.Add(SqlCommon.CreateDataParameter("beid", beid));
            DataSet ds = DbAccess.Query(strSQL, al);
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                ColumnEvent ce = new ColumnEvent();
                ce.BizEntityID = SqlCommon.GetString(dr["BizEntityID"]);
                ce.DataColumnID = SqlCommon.GetString(dr["DataColumnID"]);
                ce.EventClass = SqlCommon.GetString(dr["EventClass"]);
                ce.Condition = SqlCommon.GetString(dr["Condition"]);
                ce.AffectedColumn = SqlCommon.GetString(dr["AffectedColumn"]);
                ce.IsShow = SqlCommon.GetBool(dr["IsShow"]);
                ce.IsEdit = SqlCommon.GetBool(dr["IsEdit"]);
                ce.InUse = SqlCommon.GetBool(dr["InUse"]);
                lce.Add(ce);
            }

            return lce;
        }


           #endregion
        #endregion
    }
}
