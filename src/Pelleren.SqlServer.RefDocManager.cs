/*
 * Builds and follows links between business entities that are stored in Base_RefDoc, with
 * per-column mappings in Base_RefDocDetail. The lookup methods list the links that lead into an
 * entity or out of it. ExecRefDocFrom turns one source record into prefilled header fields and
 * line rows for a target entity. RefDocQuery walks the links recursively in both directions and
 * returns the documents it finds and the edges between them. Every BizInstance created here gets
 * the Context field, which SetContext replaces.
 */
using System;
using System.Data;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using Pelleren;
using Pelleren.SqlServer;
using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;
using DataColumn = Pelleren.DataAccess.DataColumn;

namespace Pelleren.SqlServer
{
    /// <summary>
    /// Column names in the datasets returned by BizInstance are data-column IDs, while SQL filters
    /// use a column's Code; the methods below switch between the two on purpose.
    /// </summary>
    public class RefDocManager : IRefDocManager
    {
        /// <summary>
        /// Replaces the default context; call this before the instance methods so that each
        /// BizInstance they create uses the caller's context.
        /// </summary>
        public void SetContext(CurrentContext Context)
        {
            this.Context = Context;
        }
        /// <summary>
        /// Returns every link whose target is tobeid, so each entry names a source entity that can
        /// feed the given entity.
        /// </summary>
        public IList<RefDoc> GetRefDocFrom(string tobeid)
        {
            List<RefDoc> refDocs = new List<RefDoc>();
            // On a database without the link table, this returns an empty list instead of failing
            // the query.
            if (!SqlCommon.TableExist("Base_RefDoc"))
                return refDocs;
            // Left joins keep a link row even when an entity row is missing; the name columns then
            // come back null and are passed through SqlCommon.GetString.
            string cmdText = "select a.RefDocID,b.BizEntityName as FromBizEntityName ,FromBizEntityID,ToBizEntityID,c.BizEntityName as ToBizEntityName,condition " +
               " from Base_RefDoc a left join Base_BizEntity b on a.frombizentityid=b.id " +
                " left join Base_BizEntity c on a.tobizentityid=c.id where ToBizEntityID=@tobeid";
            ArrayList list = new ArrayList();
            list.Add(SqlCommon.CreateDataParameter("tobeid", tobeid));
            DataSet ds = DbAccess.Query(cmdText, list);
            // Each result row becomes one RefDoc; the list has as many entries as there are links,
            // and duplicates stay.
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                RefDoc refdoc = new RefDoc();
                refdoc.FromBizEntityName = SqlCommon.GetString(dr["FromBizEntityName"]);
                refdoc.FromBizEntityID = SqlCommon.GetString(dr["FromBizEntityID"]);
                refdoc.ToBizEntityName = SqlCommon.GetString(dr["ToBizEntityName"]);
                refdoc.ToBizEntityID = SqlCommon.GetString(dr["ToBizEntityID"]);
                refdoc.RefDocID = SqlCommon.GetString(dr["RefDocID"]);
                refdoc.Condition = SqlCommon.GetString(dr["Condition"]);
                refDocs.Add(refdoc);
            }
            return refDocs;
        }
        /// <summary>
        /// Returns every link whose source is frombeid, which is the set of targets this entity can
        /// feed.
        /// </summary>
        public IList<RefDoc> GetRefDocTo(string frombeid)
        {
            List<RefDoc> refDocs = new List<RefDoc>();
            if (!SqlCommon.TableExist("Base_RefDoc"))
                return refDocs;
            // The aliases b and c are swapped compared with GetRefDocFrom, but each name is still
            // joined on its own ID column, so the From and To fields match their IDs.
            string cmdText = "select a.RefDocID,b.BizEntityName as ToBizEntityName,ToBizEntityID,c.BizEntityName as FromBizEntityName,FromBizEntityID,Condition " +
              " from Base_RefDoc a left join Base_BizEntity b on a.Tobizentityid=b.id " +
               " left join Base_BizEntity c on a.frombizentityid=c.id where FromBizEntityID=@frombeid";
            ArrayList list = new ArrayList();
            list.Add(SqlCommon.CreateDataParameter("frombeid", frombeid));
            DataSet ds = DbAccess.Query(cmdText, list);
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                RefDoc refdoc = new RefDoc();
                refdoc.FromBizEntityName = SqlCommon.GetString(dr["FromBizEntityName"]);
                refdoc.FromBizEntityID = SqlCommon.GetString(dr["FromBizEntityID"]);
                refdoc.ToBizEntityName = SqlCommon.GetString(dr["ToBizEntityName"]);
                refdoc.ToBizEntityID = SqlCommon.GetString(dr["ToBizEntityID"]);
                refdoc.RefDocID = SqlCommon.GetString(dr["RefDocID"]);
                refdoc.Condition = SqlCommon.GetString(dr["Condition"]);
                refDocs.Add(refdoc);
            }
            return refDocs;
        }
        /// <summary>
        /// Same links as GetRefDocTo(frombeid), but kept only when the source record id meets the
        /// link's Condition, so a caller sees only the targets this record qualifies for.
        /// </summary>
        public IList<RefDoc> GetRefDocTo(string frombeid, string id)
        {
            BizInstance instance=new BizInstance();
            instance.SetContext(Context);
            // The primary data's Name is used as the table qualifier in the id filter below; it is
            // fetched before the table check, so it runs even when the list comes back empty.
            BizData primaryData = instance.GetPrimaryBizData(frombeid);
            List<RefDoc> refDocs = new List<RefDoc>();
            if (!SqlCommon.TableExist("Base_RefDoc"))
                return refDocs;
            string cmdText = "select a.RefDocID,b.BizEntityName as ToBizEntityName,ToBizEntityID,c.BizEntityName as FromBizEntityName,FromBizEntityID,Condition "+
               " from Base_RefDoc a left join Base_BizEntity b on a.Tobizentityid=b.id "+
                " left join Base_BizEntity c on a.frombizentityid=c.id "+
                " where FromBizEntityID=@frombeid";
            ArrayList list = new ArrayList();
            list.Add(SqlCommon.CreateDataParameter("frombeid", frombeid));
            DataSet ds = DbAccess.Query(cmdText, list);
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                string condition=SqlCommon.GetString(dr["Condition"]);
                // A blank condition becomes an always-true clause, so the built filter is still
                // valid SQL and only the id test applies.
                if (condition == "")
                    condition = " 1=1 ";
                // Condition is inserted as raw SQL, and only the id is quote-escaped. Example:
                // condition "Status=1", primary name Order and id 7 give "Status=1 and
                // Order.id='7'".
                DataSet dataSet = instance.GetDataByCondition(frombeid, condition + " and " + primaryData.Name + ".id='"+SqlText(id)+"'", "");
                if (dataSet.Tables[0].Rows.Count>0)
                {
                    RefDoc refdoc = new RefDoc();
                    refdoc.FromBizEntityName = SqlCommon.GetString(dr["FromBizEntityName"]);
                    refdoc.FromBizEntityID = SqlCommon.GetString(dr["FromBizEntityID"]);
                    refdoc.ToBizEntityName = SqlCommon.GetString(dr["ToBizEntityName"]);
                    refdoc.ToBizEntityID = SqlCommon.GetString(dr["ToBizEntityID"]);
                    refdoc.RefDocID = SqlCommon.GetString(dr["RefDocID"]);
                    refdoc.Condition = SqlCommon.GetString(dr["Condition"]);
                    refDocs.Add(refdoc);
                }

            }
            return refDocs;
        }

        /// <summary>
        /// Produces the values used to prefill a new tobeid document from source record id:
        /// PrimaryCols holds the header fields and SubEntityDatas holds one set of rows per target
        /// sub-table. If the link condition rejects the record, the returned object has both lists
        /// unset.
        /// </summary>
        public RefDocData ExecRefDocFrom(string frombeid, string id,string tobeid)
        {
            RefDocData data = new RefDocData();
            BizDataManager manager = new BizDataManager();
            DataColumnManager manager2 = new DataColumnManager();
            BizInstance instance = new BizInstance();
            instance.SetContext(Context);
            IList<BizData> allData = manager.GetAll(frombeid);
            IList<BizData> toAllData = manager.GetAll(tobeid);
            string deIDPrimaryTo = "";
            // If more than one target BizData is marked primary, the last one wins; if none is,
            // the ID stays empty and no header mappings are selected.
            foreach (BizData sub in toAllData)
            {
                if (sub.IsPrimary)
                {
                    deIDPrimaryTo = sub.DataEntityID;
                }
            }
            DataSet primaryDataSet = null;
            Dictionary<string, DataSet> relatedDataSet = new Dictionary<string, DataSet>();
            // Each joined row is one column mapping of a link between the two entities, and the
            // link's own columns, such as condition, are repeated on every row.
            string cmdText = "select * from Base_RefDoc a left join Base_RefDocdetail b on a.RefDocID=b.RefDocID " +
                " where a.FromBizEntityID = @frombeid " +
                " and a.ToBizEntityID = @tobeid ";
            ArrayList list = new ArrayList();
            list.Add(SqlCommon.CreateDataParameter("frombeid", frombeid));
            list.Add(SqlCommon.CreateDataParameter("tobeid", tobeid));
            DataSet query = DbAccess.Query(cmdText, list);
            foreach (BizData data3 in allData)
            {
                if (data3.IsPrimary)
                {
                    // Reads the condition from the first joined row, so at least one link row must
                    // exist for this pair of entities.
                    if (SqlCommon.GetString(query.Tables[0].Rows[0]["condition"]) != "")
                    {
                        primaryDataSet = instance.GetDataByCondition(frombeid, SqlCommon.GetString(query.Tables[0].Rows[0]["condition"])+" and "+data3.Name+".id='"+SqlText(id)+"'", "");                        
                        if (primaryDataSet.Tables[0].Rows.Count == 0)
                            return data;
                    }
                    // The condition check only decides whether to return early; the dataset
                    // actually used is reloaded with every column of the primary record.
                    primaryDataSet = instance.GetDataAllColumn(data3, id);
                }
                else
                {
                    // The dictionary is keyed by DataEntityID; Dictionary.Add throws if two source
                    // sub-tables share an ID.
                    relatedDataSet.Add(data3.DataEntityID, instance.GetSubDataAllColumn(frombeid,data3, id));
                }
            }
            // Keeps only the mappings that target the target's primary table, which become the
            // header fields.
            DataRow[] rowArray = query.Tables[0].Select("ToDataEntityID='" + deIDPrimaryTo + "'");
            data.PrimaryCols = new List<NameValueText>();
            foreach (DataRow row in rowArray)
            {
                NameValueText item = new NameValueText();
                string strCol = SqlCommon.GetString(row["FromDataColumnID"]);
                string strCol2 = SqlCommon.GetString(row["ToDataColumnID"]);
                // Name keeps the target column ID; unlike sub-rows, header names are not
                // translated to column names.
                item.Name = strCol2;           
                if (!String.IsNullOrEmpty(strCol))
                {
                    // The source column ID is looked up first in the primary record, then in the
                    // sub-table datasets, and always on their first row.
                    if (primaryDataSet.Tables[0].Columns.Contains(strCol))
                    {
                        item.Value = SqlCommon.GetString(primaryDataSet.Tables[0].Rows[0][strCol]);
                        // A companion "_text" column carries the display text of a coded value;
                        // without one, the text falls back to the raw value.
                        if (primaryDataSet.Tables[0].Columns.Contains(strCol + "_text"))
                            item.Text = SqlCommon.GetString(primaryDataSet.Tables[0].Rows[0][strCol + "_text"]);
                        else
                            item.Text = item.Value;
                    }
                    else
                    {
                        // Dictionary order decides which sub-table supplies the value when several
                        // have the column; the loop stops at the first match.
                        foreach (var pair in relatedDataSet)
                        {
                            if (pair.Value.Tables[0].Columns.Contains(strCol))
                            {
                                item.Value = SqlCommon.GetString(pair.Value.Tables[0].Rows[0][strCol]);
                                if (pair.Value.Tables[0].Columns.Contains(strCol + "_text"))
                                    item.Text = SqlCommon.GetString(pair.Value.Tables[0].Rows[0][strCol + "_text"]);
                                break;
                            }
                        }
                    }

                }
                // A constant overrides a mapped value, or with the word value in it works as a
                // template around that value.
                if (SqlCommon.GetString(row["Constant"]) != "")
                {
                    string constant = SqlCommon.GetString(row["Constant"]);
                    if (constant.Contains("value"))
                    {
                        // Example: constant "PO-value" and mapped value "17" give "PO-17"; Text
                        // keeps the mapped text.
                        item.Value = constant.Replace("value", item.Value);
                    }
                    else
                    {
                        item.Value = SqlCommon.GetString(row["Constant"]);
                        item.Text = item.Value;
                    }
                   
                }
                data.PrimaryCols.Add(item);
            }
            // Each non-primary target table gets one entry, even when nothing feeds it.
            data.SubEntityDatas = new List<SubEntityData>();
            foreach (BizData data4 in toAllData)
            {
                if (!data4.IsPrimary)
                {
                    SubEntityData item = new SubEntityData();
                    item.ID = data4.ID;
                    IList<BizColumn> dataColumnInList = instance.GetDataColumnInList(data4.ID);
                    DataRow[] rowArray2 = query.Tables[0].Select("ToDataEntityID='" + data4.DataEntityID + "'");
                    item.SubCols = new List<List<NameValue>>();

                    string key = ""; //从DataSet中取数值                    
                    // Picks the first FromDataEntityID among these mappings that names a source
                    // sub-table; that sub-table's rows drive the target rows. If none matches, key
                    // keeps the last row's value.
                    foreach (DataRow row2 in rowArray2)
                    {
                        key = SqlCommon.GetString(row2["FromDataEntityID"]);
                        bool bExist = false;
                        foreach (BizData data6 in allData)
                        {
                            if ((!data6.IsPrimary) && data6.DataEntityID == key)
                            {
                                bExist = true;
                                break;
                            }
                        }
                        if (bExist)
                        {
                            break;
                        }
                    }
                    // An empty key means no mapping feeds this table, so SubCols stays empty.
                    if (key != "")
                    {
                        DataSet tempDs = relatedDataSet[key];
                        // Each source sub-row yields at most one target row.
                        foreach (DataRow dr in tempDs.Tables[0].Rows)
                        {
                            List<NameValue> nvs = new List<NameValue>();
                            string strKeyCol = "";
                            decimal strKeyColValue = 0;
                            foreach (DataRow row3 in rowArray2)
                            {
                                NameValueText nvt = new NameValueText();
                                nvt.Name = SqlCommon.GetString(row3["ToDataColumnID"]);
                                string strCol3 = SqlCommon.GetString(row3["FromDataColumnID"]);
                                // A mapped column found in the sub-row is taken from it, and its
                                // "_text" companion, if present, gives the display text.
                                if (strCol3 != "" && tempDs.Tables[0].Columns.Contains(strCol3))
                                {
                                    nvt.Value= SqlCommon.GetString(dr[strCol3]);
                                    if (tempDs.Tables[0].Columns.Contains(strCol3+ "_text"))
                                        nvt.Text = SqlCommon.GetString(dr[strCol3 + "_text"]);

                                }
                                else
                                {
                                    // A column that is not on the sub-row is copied from the
                                    // source header record, so a header value repeats on every
                                    // line.
                                    if (primaryDataSet.Tables[0].Columns.Contains(strCol3))
                                    {
                                        nvt.Value= SqlCommon.GetString(primaryDataSet.Tables[0].Rows[0][strCol3]);
                                        if (primaryDataSet.Tables[0].Columns.Contains(strCol3 + "_text"))
                                            nvt.Text = SqlCommon.GetString(primaryDataSet.Tables[0].Rows[0][strCol3 + "_text"]);
                                    }
                                }
                                // Same constant rules as the header, except that a plain constant
                                // here does not overwrite Text.
                                if (SqlCommon.GetString(row3["Constant"]) != "")
                                {
                                    string constant = SqlCommon.GetString(row3["Constant"]);
                                    if (constant.Contains("value"))
                                    {
                                        nvt.Value = constant.Replace("value", nvt.Value);
                                    }
                                    else
                                        nvt.Value = SqlCommon.GetString(row3["Constant"]);

                                }
                                // Remembers the key column so the row can be dropped below when
                                // its value is zero.
                                if (SqlCommon.GetBool(row3["KeyCol"]))
                                {
                                    strKeyCol = nvt.Name;
                                    strKeyColValue = SqlCommon.GetDecimal(nvt.Value);
                                }
                                // Replaces the column ID with the target column's Name; booleans
                                // become a check mark or an empty string.
                                foreach (BizColumn column2 in dataColumnInList)
                                {
                                    if (column2.DC.ID == nvt.Name)
                                    {
                                        nvt.Name = column2.DC.Name;
                                        if (column2.DC.DataType== DataTypes.BOOLEAN)
                                            nvt.Value= SqlCommon.GetBool(nvt.Value) ? "√" : "";
                                        break;
                                    }
                                }

                                // A coded column is emitted twice: Name holds the display text and
                                // Name_Value holds the raw value; a plain column is emitted once.
                                if (String.IsNullOrEmpty(nvt.Text))
                                {
                                    NameValue nv = new NameValue();
                                    nv.Name = nvt.Name;
                                    nv.Value = nvt.Value;
                                    nvs.Add(nv);
                                }
                                else
                                {
                                    NameValue nv = new NameValue();
                                    nv.Name = nvt.Name;
                                    nv.Value = nvt.Text;
                                    nvs.Add(nv);
                                    NameValue nv2 = new NameValue();
                                    nv2.Name = nvt.Name + "_Value";
                                    nv2.Value = nvt.Value;
                                    nvs.Add(nv2);
                                }
                            }
                            // An empty "~ID~" entry marks the row as new, with no stored record ID
                            // yet.
                            NameValue item3 = new NameValue();
                            item3.Name = "~ID~";
                            item3.Value = "";
                            nvs.Add(item3);
                            // Fills every target column not yet mapped, so each row carries all
                            // listed columns.
                            foreach (BizColumn column3 in dataColumnInList)
                            {
                                bool exist = false;
                                foreach (NameValue nv in nvs)
                                {
                                    if (nv.Name == column3.DC.Name)
                                    {
                                        exist = true;
                                        break;
                                    }
                                }
                                if (!exist)
                                {
                                    object automaticCode = null;
                                    // A default value is used first; an auto-increase column
                                    // overrides it with a freshly generated document code.
                                    if (column3.DC.DefaultValue.Length != 0)
                                    {
                                        automaticCode = column3.DC.DefaultValue;
                                    }
                                    if (column3.DC.AutoIncrease)
                                    {
                                        automaticCode = instance.GetDocCode(column3.BizDataID, column3.DC.Code, column3.DC.IncreaseRule, null);
                                    }
                                    // A reference column gets Name_Value holding the raw code and
                                    // Name holding what is shown for it.
                                    if (column3.DC.RsEntity != "")
                                    {
                                        NameValue item4 = new NameValue();
                                        item4.Name = column3.DC.Name + "_Value";
                                        item4.Value = SqlCommon.GetString(automaticCode);
                                        nvs.Add(item4);

                                        NameValue item5 = new NameValue();
                                        item5.Name = column3.DC.Name;
                                        if (column3.DC.RsMultiSelect) //多选
                                            item5.Value = SqlCommon.GetString(automaticCode);
                                        else
                                        {
                                            // This marker string is passed through as-is instead
                                            // of being looked up in the referenced entity.
                                            if (SqlCommon.GetString(automaticCode) == "复制上一记录")
                                                item5.Value = SqlCommon.GetString(automaticCode);
                                            else
                                            {
                                                // Looks up the display column of the referenced
                                                // entity for the row whose key column equals the
                                                // code.
                                                object objValue = instance.GetColumnValue(column3.DC.RsEntity, column3.DC.RsDisplayColumn, column3.DC.RsColumn, SqlCommon.GetString(automaticCode));
                                                item5.Value = SqlCommon.GetString(objValue);
                                            }
                                        }
                                        nvs.Add(item5);
                                    }
                                    else
                                    {
                                        NameValue item5 = new NameValue();
                                        item5.Name = column3.DC.Name;
                                        item5.Value = SqlCommon.GetString(automaticCode);
                                        // For the blank-in-line rule the value is the literal
                                        // "LineNo" instead of a generated code.
                                        if (column3.DC.AutoIncrease && column3.DC.IncreaseRule == IncreaseRules.BLANK_IN_LINE)
                                            item5.Value = "LineNo";
                                        nvs.Add(item5);
                                    }

                                }
                            }
                            //计算公式                      
                            foreach (NameValue nva in nvs)
                            {
                                // Only empty values that have a formula are computed, and in list
                                // order, so a formula sees the results of formula columns that
                                // come earlier in the row.
                                foreach (BizColumn column4 in dataColumnInList)
                                {
                                    if (column4.DC.Name == nva.Name && column4.DC.Formula != "" && string.IsNullOrEmpty(nva.Value))
                                    {
                                        string tmpvalue = "";
                                        string tmpformula = column4.DC.Formula;
                                        DataColumnManager dataColumnManager2 = new DataColumnManager();
                                        DataColumn rdc = dataColumnManager2.Get(data4.RelatedColumnID);
                                        foreach(NameValue nv1 in nvs)
                                        {
                                            if (String.IsNullOrEmpty(nv1.Name))
                                                continue;
                                            // Example: with data4.Name Lines,
                                            // "{Lines}.[Qty]*{Lines}.[Price]" with Qty 2 and Price
                                            // 3.5 becomes "2*3.5", which evaluates to 7 rounded to
                                            // the column's decimal digits.
                                            tmpformula = tmpformula.Replace("{" + data4.Name + "}.[" + nv1.Name + "]", nv1.Value);
                                        }
                                        // When no reference was replaced the value stays empty.
                                        // String columns get the substituted text without
                                        // evaluation; numbers (INTEGER is Number) are evaluated
                                        // and rounded.
                                        if (column4.DC.Formula != tmpformula)
                                            if (column4.DC.DataType == DataTypes.STRING)
                                                tmpvalue = tmpformula;
                                            else
                                                tmpvalue = SqlCommon.GetString(ComputeExpress(tmpformula, column4.DC));
                                        nva.Value = tmpvalue;
                                        break;
                                    }
                                }
                            }

                            // Rows are kept when no key column is mapped, or when the key is
                            // nonzero; a line whose key quantity reads 0 is dropped.
                            if (strKeyCol == "" || strKeyColValue != 0)
                                item.SubCols.Add(nvs);
                        }
                    }
                    // The entry is added even when no rows were produced.
                    data.SubEntityDatas.Add(item);
                }
            }
            return data;
        }
        //计算字串表达式，如2+3+12-3*4/2
        public static object ComputeExpress(string formula, DataColumn dc)
        {
            // Evaluates the text with the DataTable expression engine: a computed column with this
            // formula is evaluated when a row is added, and the result is read back from that row.
            // Example: "2+3+12-3*4/2" gives 11.
            formula = formula.Trim();
            try
            {
                System.Data.DataTable table = new System.Data.DataTable();
                // The column type is string, so the result is read as text and parsed by
                // GetDecimal; text that does not parse becomes 0 before rounding.
                System.Data.DataColumn column1 = new System.Data.DataColumn("col1", typeof(string), formula);
                table.Columns.Add(column1);
                table.Rows.Add(new object[] { "" });
                object value1 = table.Rows[0][0];
                decimal val = GetDecimal(value1);
                // The result is a rounded decimal. Math.Round throws for a digit count outside 0
                // to 28, and that error falls to the catch.
                return Math.Round(val, dc.DecimalDigits);
            }
            catch
            {
                // Any error, such as bad syntax or an unknown name, yields the string "0", so the
                // return type is either decimal or string.
                return "0";
            }
        }
        /// <summary>
        /// Null or empty gives 0. decimal.TryParse uses the current culture and leaves 0 on
        /// failure, so "abc" also gives 0.
        /// </summary>
        public static decimal GetDecimal(object value)
        {
            decimal result = 0;
            if (value == null || value.ToString() == "")
                return 0;
            decimal.TryParse(value.ToString(), out result);
            return result;
        }
        /// <summary>
        /// Builds the chain of documents around record id: ancestors come first with type 1, then
        /// the record itself with type 0, then descendants with type 2. Relations holds "entity_id"
        /// edges from source to target.
        /// </summary>
        public Pelleren.DataAccess.RefDocQueryResult RefDocQuery(string beid, string id)
        {
            Pelleren.DataAccess.RefDocQueryResult ret = new RefDocQueryResult();
            BizInstance instance = new BizInstance();
            BizEntityManager entityManager = new BizEntityManager();
            BizEntity be = entityManager.Get(beid);
            // The record must exist, because its first row is read below.
            DataSet ds = instance.GetData(beid, id);            
            List<RefDocQueryList> DocLists = new List<RefDocQueryList>();
            List<RefDocRelation> Relations = new List<RefDocRelation>();
            RefDocFindFrom(beid, id, DocLists,Relations);
            RefDocQueryList q = new RefDocQueryList();
            q.beid = beid;
            q.bename = be.Name;
            q.id = id;
            q.type = 0;
            // The second column of the record is used as its short description.
            q.docInfo = SqlCommon.GetString(ds.Tables[0].Rows[0][1]);
            DocLists.Add(q);
            RefDocFindTo(beid, id, DocLists,Relations);
     
           
            ret.DocLists = DocLists;
            ret.Relations = Relations;
            return ret;
        }

        /// <summary>
        /// Walks upward. For each link into beid, it finds the source document that the current
        /// record was created from, adds it and its edge, and recurses from there while a match is
        /// found.
        /// </summary>
        private void RefDocFindFrom(string beid, string id, List<RefDocQueryList> DocLists, List<RefDocRelation> Relations)
        {
            // query for primary docs
           
            BizInstance instance = new BizInstance();
            instance.SetContext(Context);
            DataColumnManager dataColumnManager = new DataColumnManager();
            IList<RefDoc> listrefDocs = GetRefDocFrom(beid);
            foreach(RefDoc refdoc in listrefDocs)
            {
                string DocID = "";
                string nextbeid = refdoc.FromBizEntityID;
                // Only mappings flagged RefQuery take part in tracing; links without any are
                // skipped.
                string sql = "select * from Base_RefDocDetail where RefDocID='" + SqlText(refdoc.RefDocID)+"'" +"  and RefQuery=1";
                DataSet ds = DbAccess.Query(sql);
                if(ds.Tables[0].Rows.Count==0)
                {
                    continue;
                }
                string pcol = "", childcol = "";
                string constant = "";
                // The mapping with a constant gives the target column that stores the source
                // entity name; the other mapping pairs the target column that holds the source key
                // with the source column. With several of each, the last one wins.
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    if (SqlCommon.GetString(dr["Constant"]) != "")
                        constant = SqlCommon.GetString(dr["ToDataColumnID"]);
                    else
                    {
                        pcol = SqlCommon.GetString(dr["ToDataColumnID"]);
                        childcol = SqlCommon.GetString(dr["FromDataColumnID"]);
                    }
                        
                }
                // Read by column ID, so pcol and constant can index the record directly.
                DataSet primaryDataSet = instance.GetDataAllColumn(instance.GetPrimaryBizData(beid), id);
                // Both the key mapping and the name mapping are required.
                if (pcol=="" ||constant=="")
                {
                    continue;
                }
                // compareData is the source key stored on this record, and comparetext names the
                // entity the record came from.
                string compareData = SqlCommon.GetString(primaryDataSet.Tables[0].Rows[0][pcol]);
                string comparetext = SqlCommon.GetString(primaryDataSet.Tables[0].Rows[0][constant]);
                BizEntityManager entityManager = new BizEntityManager();
                BizEntity be = entityManager.Get(nextbeid);
                // The link is followed only when the stored name equals this source entity's name,
                // so a record made from another kind of source is not matched.
                if (be.Name!= comparetext)
                {
                    continue;
                }
                DataColumn childcols = dataColumnManager.Get(childcol);
                BizData primaryBizData = instance.GetPrimaryBizData(nextbeid);
                // The SQL filter needs the column Code, while the mapping stores the column ID.
                // Example: Code OrderNo and stored key "A'1" give Order.OrderNo='A''1'.
                string filter2 = primaryBizData.Name +"."+childcols.Code + "='" + SqlText(compareData) + "'";
                DataSet dataSet = instance.GetDataByCondition(nextbeid, filter2,"");
                if (dataSet.Tables[0].Rows.Count > 0)
                    DocID = SqlCommon.GetString(dataSet.Tables[0].Rows[0]["~ID~"]);
                RefDocQueryList q = new RefDocQueryList();
                q.beid = nextbeid;
                q.id = DocID;
                q.bename = refdoc.FromBizEntityName;
                q.type = 1;
                // An unmatched link still adds an entry and an edge with an empty id and no
                // description.
                if(dataSet.Tables[0].Rows.Count>0)
                    q.docInfo = SqlCommon.GetString(dataSet.Tables[0].Rows[0][1]);
                DocLists.Add(q);

                RefDocRelation r = new RefDocRelation();
                // Edge IDs join entity ID and record ID with an underscore, for example "E1_42".
                r.fromid = nextbeid + "_" + DocID;
                r.toid = beid + "_" + id;
                Relations.Add(r);
                // Recursion stops at a link that has no matching source document.
                if (DocID != "")
                {
                    RefDocFindFrom(nextbeid, DocID, DocLists,Relations);
                }
                  
            }
        }
        /// <summary>
        /// Walks downward. For each link out of beid, it finds every target document whose key
        /// column holds this record's value and whose name column holds this entity's name, and
        /// recurses into each one.
        /// </summary>
        private void RefDocFindTo(string beid, string id, List<RefDocQueryList> DocLists, List<RefDocRelation> Relations)
        {
            BizInstance instance = new BizInstance();
            instance.SetContext(Context);

            DataColumnManager dataColumnManager = new DataColumnManager();
            IList<RefDoc> listrefDocs = GetRefDocTo(beid);
            foreach (RefDoc refdoc in listrefDocs)
            {
                string DocID = "";
                string nextbeid = refdoc.ToBizEntityID;
                // Same RefQuery filter and mapping parse as the upward walk, with the columns
                // named from the source side.
                string sql = "select * from Base_RefDocDetail where RefDocID='" + SqlText(refdoc.RefDocID) + "'" +"  and RefQuery=1";
                DataSet ds = instance.Query(sql);
                if (ds.Tables[0].Rows.Count == 0)
                {
                    continue;
                }
                string fromcol = "", tocol = "";
                string constant = "";
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    if (SqlCommon.GetString(dr["Constant"]) != "")
                        constant = SqlCommon.GetString(dr["ToDataColumnID"]);
                    else
                    {
                        tocol = SqlCommon.GetString(dr["ToDataColumnID"]);
                        fromcol = SqlCommon.GetString(dr["FromDataColumnID"]);
                    }              
                   
                }
                // The current record is read by column ID to get the value that the targets store.
                DataSet primaryDataSet = instance.GetDataAllColumn(instance.GetPrimaryBizData(beid), id);
                if (fromcol == "" || constant == "")
                {
                    continue;
                }
                // Targets are matched on both key and source entity name, so documents made from
                // another entity type with the same key are excluded.
                string compareData = SqlCommon.GetString(primaryDataSet.Tables[0].Rows[0][fromcol]);
                DataColumn childcol = dataColumnManager.Get(tocol);
                DataColumn textcol = dataColumnManager.Get(constant);
                BizData primaryBizData = instance.GetPrimaryBizData(nextbeid);
 
                string comparetext = "";
                BizEntityManager entityManager = new BizEntityManager();
                BizEntity be = entityManager.Get(beid);
                comparetext = be.Name;

                // Example: key column Code SrcNo and name column Code SrcType on target table Ship
                // give "Ship.SrcNo='17' and Ship.SrcType='Order' ".
                string filter2 = primaryBizData.Name + "." + childcol.Code + "='" + SqlText(compareData) + "'"
                                 + " and " + primaryBizData.Name + "." + textcol.Code + "='" + SqlText(comparetext) +"' ";
                DataSet dataSet = instance.GetDataByCondition(nextbeid, filter2, "");
                if (dataSet.Tables[0].Rows.Count > 0)
                {
                    // Each matching target adds an entry, an edge from the current record and a
                    // recursive walk from it.
                    foreach (DataRow dr in dataSet.Tables[0].Rows)
                    {
                        DocID = SqlCommon.GetString(dr["~ID~"]);
                        RefDocQueryList q = new RefDocQueryList();
                        q.beid = nextbeid;
                        q.id = DocID;
                        q.bename = refdoc.ToBizEntityName;
                        q.type = 2;
                        q.docInfo = SqlCommon.GetString(dr[1]);
                        DocLists.Add(q);

                        RefDocRelation r = new RefDocRelation();
                        r.fromid = beid + "_" + id;
                        r.toid = nextbeid + "_" + DocID;
                        Relations.Add(r);
                        RefDocFindTo(nextbeid, DocID, DocLists,Relations);

                    }
                }
                else
                {
                    // With no match, a placeholder entry with an empty id still shows that the
                    // link exists, and its edge ends in "entity_".
                    RefDocQueryList q = new RefDocQueryList();
                    q.beid = nextbeid;
                    q.id = DocID;
                    q.bename = refdoc.ToBizEntityName;
                    q.type = 2;
                    q.docInfo = "";
                    DocLists.Add(q);

                    RefDocRelation r = new RefDocRelation();
                    r.fromid = beid + "_" + id;
                    r.toid = nextbeid + "_" + DocID;
                    Relations.Add(r);
                }
   
            }

        }

        /// <summary>
        /// Doubles single quotes for use inside a quoted SQL literal, and maps null to empty:
        /// O'Brien becomes O''Brien.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Starts as a fresh context so that BizInstance calls have one even when SetContext is
        /// never called.
        /// </summary>
        private CurrentContext Context = new CurrentContext();
    }


}
