/*
 * Builds and runs the SQL that saves business records: inserting a master row with its detail
 * rows, updating one or many rows, and writing image columns. makeInsertSQL and makeUpdateSQL each
 * turn a list of DataColumn into one statement plus its own parameter list. The public methods
 * collect statements in one ArrayList and their parameter lists in a second ArrayList at the same
 * index, then append the caller's arrayList/paraList pairs and pass both lists to DbAccess.Execute
 * in one call. Every update method first calls makeUpdateSQLForSubData and must read the shared
 * field subDataParaList right afterwards, because the next call replaces it.
 */
using System;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using Pelleren.DataAccess;
using System.Data.SqlClient;
using System.Data;
using Pelleren.DatabaseProvider;

using DataColumn = Pelleren.DataAccess.DataColumn;

namespace Pelleren.SqlServer {
    using DataRow = Pelleren.DataAccess.DataRow;
    public partial class BizInstance : IBizInstance {

        #region 保存图片

        #region private SaveImage(IList<DataColumn> list, string keyValue)
        /// <summary>
        /// Writes the changed Image columns of one row in a single UPDATE keyed on ID. Here each
        /// value must be an Image object, unlike makeInsertSQL, which decodes a base64 string.
        /// </summary>
        private void SaveImage(IList<DataColumn> list, string keyValue) {
            ArrayList paraList = new ArrayList();
            StringBuilder updateSql = new StringBuilder();
            // The builder and list above are created before this check, but a null or empty list
            // returns before any lookup or statement.
            if (list == null || list.Count == 0) return;
            // The table comes from the first column's DataEntityID, so every column passed must
            // belong to that entity.
            string tableName = GetDataEntityCode(list[0].DataEntityID);
            string sql = "UPDATE " + tableName + " set ";


            foreach (DataColumn dc in list) {
                if (dc.DataType == DataTypes.Image) {
                    // Empty values are skipped. The `!=` between two object values compares
                    // references, so only a value that is a different object from OldValue counts
                    // as changed.
                    if (dc.Value.ToString() != "" && dc.Value != dc.OldValue) {
                        if (string.IsNullOrEmpty(updateSql.ToString()))
                            updateSql.Append(dc.Code + "=@" + dc.Code);
                        else
                            updateSql.Append("," + dc.Code + "=@" + dc.Code);
                        byte[] bt = imageToByteArray((Image)dc.Value);
                        SqlParameter p = SqlCommon.CreateDataParameter("@" + dc.Code, bt, SqlDbType.VarBinary);
                        paraList.Add(p);
                    }
                }
            }
            // When no image changed, nothing is executed. With changed images A and B the
            // statement reads "UPDATE T set A=@A,B=@B WHERE ID=@KeyValueOfSavedRow".
            if (updateSql.Length != 0) {
                sql = sql + updateSql.ToString() + " WHERE ID=@KeyValueOfSavedRow";
                paraList.Add(SqlCommon.CreateDataParameter("@KeyValueOfSavedRow", keyValue, SqlDbType.NVarChar));
                DbAccess.Execute(sql, paraList);
            }

        }
        #endregion

        #endregion


        #region 插入多表 
        /// <summary>
        /// 增加主子细
        /// </summary>
        /// <param name="bizEntityID">主表ID</param>
        /// <param name="list">主表字段</param>
        /// <param name="listMultiTable">子细表</param>
        /// <param name="parentValue">parentValue</param>
        /// <param name="arrayList">SQL语句</param>
        /// <param name="paraList">参数</param>
        /// <param name="subKeys">new keys</param>
        /// <returns></returns>
        public string InsertMultiTable(string bizEntityID, IList<DataColumn> list, List<List<List<DataColumn>>> listMultiTable, string parentValue, ArrayList arrayList, ArrayList paraList, out List<List<DataRow>> subKeys) {
            // listMultiTable holds, for each detail table, its rows, and each row is a list of
            // columns. The master insert is the first statement in the batch, and keyValue comes
            // back from it as the value of the ID system column.
            subKeys = new List<List<DataRow>>();
            string keyValue = "";
            string keyTmp = "";
            string currentValue = "";
            ArrayList sqlList = new ArrayList();
            ArrayList paraAllList = new ArrayList();
            ArrayList paraSubList = new ArrayList();
            BizDataManager manager = new BizDataManager();
            BizData bd = GetPrimaryBizData(bizEntityID);

            sqlList.Add(makeInsertSQL(bd.DataEntityID, list, out keyValue, parentValue, "", out paraSubList, false));
            paraAllList.Add(paraSubList);
            for (int j = 0; j < listMultiTable.Count; j++) {
                List<DataRow> keysList = new List<DataRow>();
                currentValue = "";
                BizData bizData = null;
                // bizData is looked up only when the table has rows; the inner loop runs only in
                // that case, so it never sees a null bizData.
                if (listMultiTable[j].Count > 0)
                    bizData = manager.Get(bizEntityID, listMultiTable[j][0][0].DataEntityID);
                for (int i = 0; i < listMultiTable[j].Count; i++) {
                    // The first row of each detail table gets a new ID from the table code. Each
                    // later row gets NextID of the previous one (see the end of the loop), and
                    // keysList records these IDs in row order for subKeys.
                    if (currentValue.Length == 0)
                        currentValue = sqlCommon.NewID(bizData.DataEntityCode);
                    keysList.Add(new DataRow(bizData.DataEntityID, currentValue));
                    // The master list must contain the column named by RelatedMainColumnID;
                    // FindDataColumnFromList returns null otherwise. Its value becomes the detail
                    // row's link column, which SetColumnDataToList adds to the row if it is
                    // absent.
                    object relatedValue = FindDataColumnFromList(list, bizData.RelatedMainColumnID).Value;
                    listMultiTable[j][i] = (List<DataColumn>)SetColumnDataToList(listMultiTable[j][i], bizData.RelatedColumnID, relatedValue);
                    if (relatedValue != null)
                        UpdateColumnByFormula(list, listMultiTable[j][i], bizData.RelatedColumnID, bizData.RelatedMainColumnID, relatedValue.ToString(), bizData.Name);
                    // Rows after the first number their auto-increase columns (except rule 业务事件规则)
                    // from the previous row's value at the same index k, so all rows of a table
                    // must list columns in the same order. A delete of the Base_DocCodeRule rows
                    // for that table and column is queued for each such column, and notRecal is
                    // true so makeInsertSQL keeps these values.
                    if (i > 0) {
                        for (int k = 0; k < listMultiTable[j][i].Count; k++) {
                            if (listMultiTable[j][i][k].AutoIncrease && (listMultiTable[j][i][k].IncreaseRule != DataAccess.IncreaseRules.业务事件规则)) {
                                listMultiTable[j][i][k].Value = sqlCommon.NextID(listMultiTable[j][i - 1][k].Value.ToString(), listMultiTable[j][i][k].IncreaseRule);
                                sqlList.Add("delete from Base_DocCodeRule where tablename='" + bizData.DataEntityCode + "' and columnname='" + listMultiTable[j][i][k].Code + "'");
                            }
                        }
                        sqlList.Add(makeInsertSQL(listMultiTable[j][i][0].DataEntityID, listMultiTable[j][i], out keyTmp, "", currentValue, out paraSubList, true));
                    }
                    else sqlList.Add(makeInsertSQL(listMultiTable[j][i][0].DataEntityID, listMultiTable[j][i], out keyTmp, "", currentValue, out paraSubList, false));
                    // One parameter list is added per statement, keeping paraAllList aligned with
                    // sqlList.
                    paraAllList.Add(paraSubList);
                    currentValue = sqlCommon.NextID(currentValue);
                }
                subKeys.Add(keysList);
            }
            // Caller statements go last, after ReplaceKeyValue has applied the new master key;
            // paraList must hold at least arrayList.Count entries, paired by index.
            for (int i = 0; i < arrayList.Count; i++) {
                sqlList.Add(ReplaceKeyValue(arrayList[i], keyValue));
                paraAllList.Add(paraList[i]);
            }
            string[] strList = SqlCommon.GetArray(sqlList);
            // Any exception from the batch makes the method return an empty string instead of the
            // master key.
            try {
                DbAccess.Execute(strList, paraAllList);
                return keyValue;
            }
            catch {
                return "";
            }
        }

        /// <summary>
        /// Same insert as the overload above; the new detail keys are dropped.
        /// </summary>
        public string InsertMultiTable(string bizEntityID, IList<DataColumn> list, List<List<List<DataColumn>>> listMultiTable, string parentValue, ArrayList arrayList, ArrayList paraList) {
            List<List<DataRow>> newKeys = new List<List<DataRow>>();
            return InsertMultiTable(bizEntityID, list, listMultiTable, parentValue, arrayList, paraList, out newKeys);
        }

        /// <summary>
        /// Fills detail columns whose Formula refers to the master through
        /// "{entity_linkColumnName}.[masterColumnName]". For entity "Order", link column "OrderNo"
        /// and master column "No", the formula "{Order_OrderNo}.[No]-{Order}.[Line]" with
        /// relatedValue "A1" and Line "3" becomes "A1-3". The result is stored as text and is not
        /// evaluated.
        /// </summary>
        private void UpdateColumnByFormula(IList<DataColumn> mainList, List<DataColumn> dcs, string RelatedColumnID, string mainRelatedColumnID, string relatedValue, string dataEntityName) {
            string name = "";
            string mainName = "";
            for (int j = 0; j < mainList.Count; j++) {
                if (mainList[j].ID == mainRelatedColumnID) {
                    mainName = mainList[j].Name;
                    break;
                }
            }

            // If either the master column or the link column is not found, its name stays empty,
            // and the placeholder searched for becomes "{entity_}.[]" or a similar form.
            for (int j = 0; j < dcs.Count; j++) {
                if (dcs[j].ID == RelatedColumnID) {
                    name = dcs[j].Name;
                    break;
                }
            }
            for (int i = 0; i < dcs.Count; i++) {

                if (!string.IsNullOrEmpty(dcs[i].Formula) && dcs[i].Formula.Contains("{" + dataEntityName + "_" + name + "}.[" + mainName + "]")) {
                    string strColumn = dcs[i].Formula;
                    strColumn = strColumn.Replace("{" + dataEntityName + "_" + name + "}.[" + mainName + "]", relatedValue);

                    // After the master placeholder is filled, each "{entity}.[name]" is replaced
                    // with that column's current value from the same row; columns with a null
                    // value stay as placeholders.
                    for (int j = 0; j < dcs.Count; j++) {
                        if (dcs[j].Value != null)
                            strColumn = strColumn.Replace("{" + dataEntityName + "}.[" + dcs[j].Name + "]", dcs[j].Value.ToString());
                    }                   
                    dcs[i].Value = strColumn;
                }
            }
        }

        /// <summary>
        /// Returns the first column with the given ID, or null if none has it.
        /// </summary>
        private DataColumn FindDataColumnFromList(IList<DataColumn> list, string id) {
            for (int i = 0; i < list.Count; i++) {
                if (list[i].ID == id) {
                    return (list[i]);

                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first column whose Code matches or whose Name is "系统主键", whichever comes
        /// first in the list. A column with that Name can therefore be returned ahead of a later
        /// Code match.
        /// </summary>
        private DataColumn FindDataColumnFromListByCode(IList<DataColumn> list, string code) {
            for (int i = 0; i < list.Count; i++) {
                if (list[i].Code == code || list[i].Name == "系统主键") {
                    return (list[i]);

                }
            }
            return null;
        }
        /// <summary>
        /// Sets the value on the column with this ID and returns the same list, changed in place.
        /// If no column has the ID, its definition is loaded by DataColumnManager and appended, and
        /// only in that case is Text set. Callers cast the result back to List&lt;DataColumn&gt;,
        /// which works because they pass a List.
        /// </summary>
        private IList<DataColumn> SetColumnDataToList(IList<DataColumn> list, string id, object value) {
            for (int i = 0; i < list.Count; i++) {
                if (list[i].ID == id) {
                    list[i].Value = value;
                    return list;
                }
            }
            DataColumnManager manager = new DataColumnManager();
            DataColumn dc = manager.Get(id);
            dc.Value = value;
            dc.Text = GetFormatValue(value);
            list.Add(dc);
            return list;
        }

        private string GetFormatValue(object value) {
            return SqlCommon.GetString(value);
        }


        /// <summary>
        /// Gives "" both for a missing column and for a null value, so callers can call ToString on
        /// the result directly.
        /// </summary>
        private object GetColumnValueFromList(IList<DataColumn> list, string id) {
            for (int i = 0; i < list.Count; i++) {
                if (list[i].ID == id) {
                    if (list[i].Value == null) return "";
                    return list[i].Value;
                }
            }
            return "";
        }


        /// <summary>
        /// Appends each column of list1 whose ID is absent from list2. Entries already in list2 are
        /// kept, so their values win; the appended entries are the list1 objects themselves.
        /// </summary>
        private void AddToList(IList<DataColumn> list1, IList<DataColumn> list2) {
            for (int i = 0; i < list1.Count; i++) {
                bool find = false;
                for (int j = 0; j < list2.Count; j++) {
                    if (list1[i].ID == list2[j].ID) {
                        find = true;
                        break;
                    }
                }
                if (!find) list2.Add(list1[i]);
            }
        }

        /// <summary>
        /// Unlike SetColumnDataToList, an existing column is filled only when its value is null or
        /// empty, so imported data is kept. An added column gets a Value but no Text.
        /// </summary>
        private IList<DataColumn> SetColumnDataToListForImport(IList<DataColumn> list, string id, object value) {
            for (int i = 0; i < list.Count; i++) {
                if (list[i].ID == id) {
                    if (list[i].Value == null || list[i].Value.ToString() == "")
                        list[i].Value = value;
                    return list;
                }
            }
            DataColumnManager manager = new DataColumnManager();
            DataColumn dc = manager.Get(id);
            dc.Value = value;
            list.Add(dc);
            return list;
        }        

        /// <summary>
        /// The non-import form, used by InsertMultiTable and UpdateMultiTable.
        /// </summary>
        private string makeInsertSQL(string dataEntityID, IList<DataColumn> list, out string keyValue, string parentValue, string currentValue, out ArrayList paraList,bool notRecal) {

            return makeInsertSQL(dataEntityID, list, out keyValue, parentValue, currentValue, out paraList, false,notRecal);
        }

        /// <summary>
        /// Walks the entity's full column definition. For each column it fills system columns,
        /// document codes and formula columns into list, then writes every list column into one
        /// INSERT. keyValue is the ID system column's value, or "" if the entity has none.
        /// </summary>
        private string makeInsertSQL(string dataEntityID, IList<DataColumn> list, out string keyValue, string parentValue, string currentValue, out ArrayList paraList, bool forImport, bool notRecal) {
            string keyFieldValue = "";
            DataEntityManager deManager = new DataEntityManager();
            DataColumnManager dcManager = new DataColumnManager();
            DataAccess.DataEntity de = deManager.Get(dataEntityID);
            string dataEntityCode = de.Code;
            StringBuilder fieldNameBuilder = new StringBuilder();
            StringBuilder valuesBuilder = new StringBuilder();
            IList<DataColumn> sysColumnList = dcManager.GetAll(dataEntityID);
            for (int i = 0; i < sysColumnList.Count; i++) {
                // sysColumn.GetValue receives the column with Value set to currentValue and
                // OldValue set to parentValue; its result then replaces Value. This is how the new
                // row ID and parent value reach the system columns.
                if (sysColumnList[i].SysColumn) {
                    sysColumnList[i].Value = currentValue;
                    sysColumnList[i].OldValue = parentValue;
                    sysColumnList[i].Value = sysColumn.GetValue(sysColumnList[i]);
                    if (sysColumnList[i].Code == "ID") {
                        keyFieldValue = sysColumnList[i].Value.ToString();
                    }
                    // On import, SetColumnDataToListForImport keeps a value already in the row.
                    // The key is taken again from the column only when it is not empty.
                    if (forImport) {
                        list = SetColumnDataToListForImport(list, sysColumnList[i].ID, sysColumnList[i].Value);
                        if (sysColumnList[i].Code == "ID" && sysColumnList[i].Value != null && sysColumnList[i].Value.ToString() != "")
                            keyFieldValue = sysColumnList[i].Value.ToString();
                    }
                    else
                        list = SetColumnDataToList(list, sysColumnList[i].ID, sysColumnList[i].Value);
                }
                // `&&` binds tighter than `||`, so the block runs for auto-increase columns whose
                // rule is not 业务事件规则, and for every column when forImport is true.
                if (sysColumnList[i].AutoIncrease && (sysColumnList[i].IncreaseRule != DataAccess.IncreaseRules.业务事件规则) || forImport) {
                    // Outside import, a new code comes from NewDocCode unless notRecal is set.
                    // With notRecal the value the caller assigned from NextID is kept.
                    if (forImport == false && !notRecal) {
                        sysColumnList[i].Value = sqlCommon.NewDocCode(dataEntityCode, sysColumnList[i].Code, sysColumnList[i].IncreaseRule, list);
                        list = SetColumnDataToList(list, sysColumnList[i].ID, sysColumnList[i].Value); 
                    }
                    else
                        if (!notRecal&&sysColumnList[i].AutoIncrease && (sysColumnList[i].IncreaseRule != DataAccess.IncreaseRules.业务事件规则))
                        {
                            sysColumnList[i].Value = sqlCommon.NewDocCode(dataEntityCode, sysColumnList[i].Code, sysColumnList[i].IncreaseRule, list);
                            list = SetColumnDataToListForImport(list, sysColumnList[i].ID, sysColumnList[i].Value);
                        }
                    // Ensures every column of the definition is in list, so the insert names them
                    // all. Because the added entries are the definition objects, later changes to
                    // sysColumnList[i] show in the list.
                    AddToList(sysColumnList, list);
                    // Each list column's Formula is checked for functions applied to the current
                    // column i, so every Formula must be non-null here. Handling a function clears
                    // strColumn, which skips the general replacement below for that column.
                    for (int j = 0; j < list.Count; j++) {
                        string strColumn = list[j].Formula.Trim();
                        #region 计算拼音代码
                        // The pinyin is computed by the database function dbo.fun_getPY. Single
                        // quotes are doubled inside the literal, and the result is the first cell
                        // of the first table returned.
                        if (strColumn.Contains("GetChineseSpell({" + de.Name + "}.[" + sysColumnList[i].Name + "])")) {
                            for (int k = 0; k < list.Count; k++) {
                                if (list[k].Name == sysColumnList[i].Name && list[k].Value != null) {
                                    string sql = "select dbo.fun_getPY('" + list[k].Value.ToString().Replace("'", "''") + "')";
                                    DataSet ds = Query(sql);
                                    if (ds.Tables.Count > 0)
                                        list[j].Value = ds.Tables[0].Rows[0][0].ToString();
                                    strColumn = "";
                                    break;
                                }
                            }
                        }
                        #endregion
                        #region 根据出生日期,计算年龄
                        // SQL Server's datediff with yy counts year boundaries crossed, not whole
                        // years lived. A birth date late in a year therefore adds one as soon as
                        // the next year begins.
                        if (strColumn.Contains("GetAge({" + de.Name + "}.[" + sysColumnList[i].Name + "])")) {
                            for (int k = 0; k < list.Count; k++) {
                                if (list[k].Name == sysColumnList[i].Name && list[k].Value != null) {
                                    string sql = "select datediff(yy,'" + list[k].Value.ToString().Replace("'", "''") + "','" + DateTime.Now.ToString("yyyy-MM-dd") + "')";
                                    DataSet ds = Query(sql);
                                    if (ds.Tables.Count > 0)
                                        list[j].Value = ds.Tables[0].Rows[0][0].ToString();
                                    strColumn = "";
                                    break;
                                }
                            }
                        }
                        #endregion
                        #region 计算人民币大小写
                        // A value that does not parse as a decimal leaves num at 0, so the
                        // capital-amount text is Money of 0.
                        if (strColumn.Contains("GetChineseCapital({" + de.Name + "}.[" + sysColumnList[i].Name + "])")) {
                            for (int k = 0; k < list.Count; k++) {
                                if (list[k].Name == sysColumnList[i].Name && list[k].Value != null) {
                                    decimal num=0;
                                    decimal.TryParse(list[k].Value.ToString(), out num);
                                    Money m = new Money(num);
                                    list[j].Value = m.ToString();
                                    strColumn = "";
                                    break;
                                }
                            }
                        }
                        #endregion
                        #region 生成物品五笔代码
                        // The WB code is upper-cased with the current culture.
                        if (strColumn.Contains("GetWBCode({" + de.Name + "}.[" + sysColumnList[i].Name + "])")) {
                            for (int k = 0; k < list.Count; k++) {
                                if (list[k].Name == sysColumnList[i].Name && list[k].Value != null) {
                                    list[j].Value = SqlCommon.GetWBCode(list[k].Value.ToString(),0).ToUpper(CultureInfo.CurrentCulture);
                                    strColumn = "";
                                    break;
                                }
                            }

                        }
                        #endregion
                        #region 生成物品拼音代码
                        // The full pinyin code from GetPYCode is upper-cased the same way.
                        if (strColumn.Contains("GetChineseFullSpell({" + de.Name + "}.[" + sysColumnList[i].Name + "])")) {
                            for (int k = 0; k < list.Count; k++) {
                                if (list[k].Name == sysColumnList[i].Name && list[k].Value != null) {
                                    list[j].Value = SqlCommon.GetPYCode(list[k].Value.ToString(), 0).ToUpper(CultureInfo.CurrentCulture);
                                    strColumn = "";
                                    break;
                                }
                            }
                        }
                        #endregion
                        // This is the general case: the formula names column i and no function
                        // above handled it. On import only empty targets are filled. Each
                        // "{entity}.[name]" is replaced with that column's value, so
                        // "{Item}.[Qty]*{Item}.[Price]" with Qty 2 and Price 4 becomes "2*4",
                        // which ComputeExpress turns into 8.
                        if (strColumn != "" && strColumn.Contains("{" + de.Name + "}.[" + sysColumnList[i].Name + "]")) {
                            if (forImport == false || SqlCommon.GetString(list[j].Value) == "") {
                                for (int k = 0; k < list.Count; k++) {
                                    object value = list[k].Value;
                                    if (value != null)
                                        strColumn = strColumn.Replace("{" + de.Name + "}.[" + list[k].Name + "]", value.ToString());
                                }
                                // String targets keep the text with placeholders filled, without
                                // evaluating it. A DateTime target is computed only when its
                                // current value is not already a date.
                                if (list[j].DataType == DataTypes.String)
                                    list[j].Value = strColumn;
                                else if (list[j].DataType == DataTypes.DateTime) {
                                    if (!SqlCommon.IsDate(SqlCommon.GetString( list[j].Value)))
                                        list[j].Value = ComputeExpress(strColumn);
                                }
                                else {
                                    list[j].Value = ComputeExpress(strColumn);
                                    if (list[j].DataType == DataTypes.DateTime && SqlCommon.GetString(list[j].Value) == "0")
                                        list[j].Value = "";
                                }
                            }
                        }
                        // Applies when column i has a related source and the formula reads
                        // "{entity_columnName}.[caption]". The filter matches the source's
                        // RsColumnCode to column i's value, and each caption is replaced with the
                        // field under that caption in the first row returned.
                        if (sysColumnList[i].RsEntity != "" && strColumn != "" && strColumn.Contains("{" + de.Name + "_" + sysColumnList[i].Name + "}")) {
                            DataTable table = GetRowSource(sysColumnList[i].ID, sysColumnList[i].RSFilter, "[" + sysColumnList[i].RsEntityName + "]." + sysColumnList[i].RsColumnCode + "='" + GetColumnValueFromList(list, sysColumnList[i].ID).ToString().Replace("'", "''") + "'");
                            if (table != null && table.Rows.Count > 0)
                                for (int k = 0; k < table.Columns.Count; k++) {
                                    object value = table.Rows[0][k];
                                    if (value != null)
                                        strColumn = strColumn.Replace("{" + de.Name + "_" + sysColumnList[i].Name + "}.[" + table.Columns[k].Caption + "]", table.Rows[0][k].ToString());
                                }
                            // For a String target with a single-select related source, the
                            // composed text is turned into a stored value through
                            // GetColumnValueByCode, and a null result keeps the old value. Other
                            // String targets take the text, except on import, where they are left
                            // as they are.
                            if (list[j].DataType == DataTypes.String)
                                if (list[j].RsEntity != "" && !list[j].RsMultiSelect) {
                                    object value = GetColumnValueByCode(list[j].RsEntityCode, list[j].RsColumnCode, list[j].RsDisplayColumnCode, strColumn);
                                    if (value != null) list[j].Value = value;
                                }
                                else {
                                    if (forImport) {
                                    }
                                    else list[j].Value = strColumn;
                                }
                            else if (list[j].DataType == DataTypes.DateTime) {
                                if (!SqlCommon.IsDate(SqlCommon.GetString(list[j].Value)))
                                    list[j].Value = ComputeExpress(strColumn);
                            }
                            else list[j].Value = ComputeExpress(strColumn);
                        }
                    }


                }
            }
            // Columns are written in list order. Values are inlined through GetColumnFormatValue,
            // while Image and Binary columns appear as "@code" with a matching parameter. Columns
            // ID and Qty="2" give "insert into T([ID],[Qty]) values (N'x',2)".
            ArrayList paraTable = new ArrayList();
            for (int i = 0; i < list.Count; i++) {
                if (fieldNameBuilder.Length == 0)
                    fieldNameBuilder.Append("([" + list[i].Code + "]");
                else fieldNameBuilder.Append(",[" + list[i].Code + "]");
                if (valuesBuilder.Length == 0)
                    valuesBuilder.Append("(" + GetColumnFormatValue(list[i], list[i].Value));
                else valuesBuilder.Append("," + GetColumnFormatValue(list[i], list[i].Value));
                // An Image value here is a base64 string decoded into a bitmap and then into
                // bytes. An empty value is written as a zero-length array, not as NULL.
                if (list[i].DataType == DataTypes.Image) {
                    byte[] bt = null;
                    if (SqlCommon.GetString(list[i].Value) != "") {
                        Bitmap bitmap = GetImageFromBase64(SqlCommon.GetString(list[i].Value));
                        bt = Bitmap2Byte(bitmap);
                    }
                    SqlParameter p = null;
                    if (bt == null) bt = new byte[0];
                    p = SqlCommon.CreateDataParameter("@" + list[i].Code, bt, SqlDbType.VarBinary);
                    paraTable.Add(p);
                }
                // A byte[] value is sent as it is; any other value is sent as the UTF-8 bytes of
                // its text.
                if (list[i].DataType == DataTypes.Binary) {
                    SqlParameter p = null;
                    byte[] bt = list[i].Value as byte[];
                    if (bt != null)
                        p = SqlCommon.CreateDataParameter("@" + list[i].Code, bt, SqlDbType.VarBinary);
                    else
                        p = SqlCommon.CreateDataParameter("@" + list[i].Code, System.Text.Encoding.UTF8.GetBytes(SqlCommon.GetString(list[i].Value)), SqlDbType.VarBinary);
                    paraTable.Add(p);
                }
            }
            fieldNameBuilder.Append(")");
            valuesBuilder.Append(")");
            keyValue = keyFieldValue;
            paraList = paraTable;
            return "insert into " + dataEntityCode + fieldNameBuilder.ToString() + " values " + valuesBuilder.ToString();
        }

        /// <summary>
        /// Writes every column of the list; used by Update and UpdateMultiTable.
        /// </summary>
        private string makeUpdateSQL(string dataEntityID, IList<DataColumn> list, string keyValue, out ArrayList paraList, bool allColumns) {
            return makeUpdateSQL(dataEntityID, list, keyValue, out paraList, allColumns, false);
        }

        /// <summary>
        /// Writes only non-empty values and adds Decimal values to the stored ones.
        /// </summary>
        private string makeUpdateSQLForAdding(string dataEntityID, IList<DataColumn> list, string keyValue, out ArrayList paraList) {
            return makeUpdateSQL(dataEntityID, list, keyValue, out paraList, false, true);
        }

        // allColumns: every column of the list is written (Update); otherwise only those given a value (batch, adding).
        // adding: a number is added to the stored one. Of the system columns only updateby/updateon are set again, and
        // updateversion goes up by one, which CheckUpdate compares. A written column with UpdateMark whose value differs
        // from its OldValue is noted in Base_DataEntityMark by the same statement, as AddMarkOnDeleting notes deletes.
        private string makeUpdateSQL(string dataEntityID, IList<DataColumn> list, string keyValue, out ArrayList paraList, bool allColumns, bool adding) {
            DataColumnManager dcManager = new DataColumnManager();
            StringBuilder setBuilder = new StringBuilder();
            ArrayList paraTable = new ArrayList();
            string sInfo = "", sBizKey = "";
            // System columns come from the entity definition, not from list. Each SET item starts
            // with a comma, and the first comma is cut off when the statement is built.
            foreach (DataColumn dc in dcManager.GetAll(dataEntityID)) {
                if (!dc.SysColumn) continue;
                string code = dc.Code.ToLower();
                if (code == "updateby" || code == "updateon")
                    setBuilder.Append(",[" + dc.Code + "]=" + AddColumnParameter(paraTable, dc, sysColumn.GetValue(dc)));
                else if (code == "updateversion")
                    setBuilder.Append(",[" + dc.Code + "]=" + dc.Code + "+1");
            }
            for (int i = 0; i < list.Count; i++) {
                // The business key text is gathered from every BizKey column, joined by spaces,
                // including columns the next line skips.
                if (list[i].BizKey)
                    sBizKey = sBizKey == "" ? SqlCommon.GetString(list[i].Value) : sBizKey + " " + SqlCommon.GetString(list[i].Value);
                // System columns in list are skipped because they were handled above. Without
                // allColumns, an empty value is skipped, so batch and adding updates cannot clear
                // a column.
                if (list[i].SysColumn || (!allColumns && SqlCommon.GetString(list[i].Value) == "")) continue;
                if (list[i].UpdateMark && SqlCommon.GetString(list[i].OldValue) != SqlCommon.GetString(list[i].Value))
                    sInfo = sInfo + " " + list[i].Name + ":" + SqlCommon.GetString(list[i].OldValue) + "->" + SqlCommon.GetString(list[i].Value);
                string value = AddColumnParameter(paraTable, list[i], list[i].Value);
                // With a stored 5 and a value of 3, the SET item reads "isnull([Qty],0)+@u2",
                // which gives 8; a NULL stored value counts as 0. Only Decimal columns add; other
                // types overwrite.
                if (adding && list[i].DataType == DataTypes.Decimal)
                    value = "isnull([" + list[i].Code + "],0)+" + value;
                setBuilder.Append(",[" + list[i].Code + "]=" + value);
                // AddColumnParameter returned "@code" for Image and Binary columns, so the
                // parameter under that name is added here.
                if (list[i].DataType == DataTypes.Image) {
                    byte[] bt = null;
                    if (SqlCommon.GetString(list[i].Value) != "")
                        bt = Bitmap2Byte(GetImageFromBase64(SqlCommon.GetString(list[i].Value)));
                    if (bt == null) bt = new byte[0];
                    paraTable.Add(SqlCommon.CreateDataParameter("@" + list[i].Code, bt, SqlDbType.VarBinary));
                }
                if (list[i].DataType == DataTypes.Binary) {
                    byte[] bt = list[i].Value as byte[];
                    if (bt == null) bt = System.Text.Encoding.UTF8.GetBytes(SqlCommon.GetString(list[i].Value));
                    paraTable.Add(SqlCommon.CreateDataParameter("@" + list[i].Code, bt, SqlDbType.VarBinary));
                }
            }
            // The key parameter is added after the column parameters, and the mark insert below
            // reuses it as keyvalue.
            paraTable.Add(SqlCommon.CreateDataParameter("@KeyValueOfSavedRow", keyValue, SqlDbType.NVarChar));
            paraList = paraTable;
            string sql = "update " + GetDataEntityCode(dataEntityID) + " set " + setBuilder.ToString(1, setBuilder.Length - 1) + " where ID=@KeyValueOfSavedRow";
            if (sInfo == "") return sql;
            paraTable.Add(SqlCommon.CreateDataParameter("@MarkDataEntityID", dataEntityID, SqlDbType.NVarChar));
            paraTable.Add(SqlCommon.CreateDataParameter("@MarkBy", Context.UserName, SqlDbType.NVarChar));
            paraTable.Add(SqlCommon.CreateDataParameter("@MarkOn", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), SqlDbType.NVarChar));
            paraTable.Add(SqlCommon.CreateDataParameter("@MarkInfo", "更新记录 " + sInfo, SqlDbType.NVarChar));
            paraTable.Add(SqlCommon.CreateDataParameter("@MarkBizKey", sBizKey, SqlDbType.NVarChar));
            return sql + "; insert into Base_DataEntityMark(dataentityid,keyvalue,markby,markon,markinfo,marktype,bizkey) values (@MarkDataEntityID,@KeyValueOfSavedRow,@MarkBy,@MarkOn,@MarkInfo,'Update',@MarkBizKey)";
        }

        // The value GetColumnFormatValue would write, as a parameter added to paraList; gives its name. Image and
        // Binary values are the callers' own "@" + code parameters.
        private string AddColumnParameter(ArrayList paraList, DataColumn dc, object value) {
            // Parameter names are "@u" plus the list's current count, so they stay unique within
            // one list. An empty list gives "@u0", then "@u1", and Image/Binary parameters added
            // in between also raise the count.
            if (dc.DataType == DataTypes.Image || dc.DataType == DataTypes.Binary) return "@" + dc.Code;
            string text = value == null ? "" : value.ToString();
            string name = "@u" + paraList.Count;
            object v = text;
            SqlDbType type = SqlDbType.NVarChar;
            decimal number = 0;
            // Uses the same truth rule as GetColumnFormatValue and sends the result as a bit.
            if (dc.DataType == DataTypes.Boolean) {
                v = GetColumnFormatValue(dc, value) == "1";
                type = SqlDbType.Bit;
            }
            else if (dc.DataType == DataTypes.DateTime) {
                // A DateTime column with the millisecond format always gets the current time;
                // other dates are sent as their text.
                if (dc.DateFormat == "yyyy-MM-dd HH:mm:ss.fff") v = DateTime.Now.ToString(dc.DateFormat);
                type = SqlDbType.VarChar;
            }
            else if (dc.DataType == DataTypes.Decimal && (text == "" || decimal.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number))) {
                v = text == "" ? (object)DBNull.Value : number;
                type = SqlDbType.Decimal;
            }
            paraList.Add(SqlCommon.CreateDataParameter(name, v, type));
            return name;
        }

        // The parameter lists of the statements makeUpdateSQLForSubData gave last, one a statement.
        private ArrayList subDataParaList;

        // A changed master column that sub tables relate to (Base_BizData.relatedmaincolumnid): their rows follow it.
        private ArrayList makeUpdateSQLForSubData(IList<DataColumn> list) {
            // For a master column with a non-empty OldValue that differs from its Value, each sub
            // table linked to it has its link column moved from the old value to the new one. "A1"
            // to "A2" gives "update T set [OrderNo]=@u0 where [OrderNo]=@u1". Every sub row
            // holding the old value changes, whatever master row it belongs to. Each statement has
            // its own list, so names restart at @u0.
            ArrayList sqlList = new ArrayList();
            subDataParaList = new ArrayList();
            foreach (DataColumn dc in list) {
                string oldValue = SqlCommon.GetString(dc.OldValue);
                if (oldValue == "" || oldValue == SqlCommon.GetString(dc.Value)) continue;
                string sql = "SELECT DISTINCT b.dataentitycode,c.datacolumncode FROM Base_BizData a left join Base_DataEntity b on a.dataentityid=b.id left join Base_DataColumn c on a.relatedcolumnid=c.id where a.relatedmaincolumnid=@id";
                ArrayList ps = new ArrayList();
                ps.Add(SqlCommon.CreateDataParameter("id", dc.ID));
                foreach (System.Data.DataRow dr in DbAccess.Query(sql, ps).Tables[0].Rows) {
                    ArrayList values = new ArrayList();
                    sqlList.Add("update " + dr[0] + " set [" + dr[1] + "]=" + AddColumnParameter(values, dc, dc.Value) + " where [" + dr[1] + "]=" + AddColumnParameter(values, dc, oldValue));
                    subDataParaList.Add(values);
                }
            }
            return sqlList;
        }

        /// <summary>
        /// Evaluates the text with a DataTable expression column typed string, so "2*4" yields 8 as
        /// text. Any error in parsing or evaluation gives "0".
        /// </summary>
        private object ComputeExpress(string formula) {
            formula = formula.Trim();
            try {
                DataTable dt = new DataTable();
                System.Data.DataColumn dc = new System.Data.DataColumn("col1", typeof(string), formula);
                dt.Columns.Add(dc);
                dt.Rows.Add(new object[] { "" });
                return dt.Rows[0][0];
            }
            catch {
                return "0";
            }

        }

        /// <summary>
        /// Turns a value into a SQL literal for inline statements; null is treated as "".
        /// </summary>
        public string GetColumnFormatValue(DataColumn dc, object value) {
            if (value == null) value = "";
            switch (dc.DataType) {
                case DataTypes.Boolean:
                    // "√", "是", "1" and "true" in any case give 1; any other value gives 0.
                    if (value.ToString() == "√" || value.ToString() == "是" || value.ToString() == "1" || value.ToString().Equals("True", StringComparison.OrdinalIgnoreCase))
                        return "1";
                    return "0";
                case DataTypes.String:
                    // An updateversion column is written unquoted; every other string becomes an
                    // N'' literal with single quotes doubled.
                    if (dc.Code != null && dc.Code.Equals("updateversion", StringComparison.OrdinalIgnoreCase)) return (value.ToString());
                    return "N'" + value.ToString().Replace("'", "''") + "'";
                case DataTypes.DateTime:
                    // The millisecond format always writes the current time in place of the value.
                    if (dc.DateFormat == "yyyy-MM-dd HH:mm:ss.fff") return "'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "'";
                    return "'" + value.ToString().Replace("'", "''") + "'";
                case DataTypes.Decimal:
                    // An empty Decimal becomes NULL. A parsed one is written in invariant form, so
                    // " 1e3 " becomes 1000, and text that does not parse is quoted as a string.
                    if (value.ToString() == "") return " null ";
                    decimal number;
                    if (decimal.TryParse(value.ToString().Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                        return number.ToString(CultureInfo.InvariantCulture);
                    return "N'" + value.ToString().Replace("'", "''") + "'";
                case DataTypes.Image:
                case DataTypes.Binary:
                    return "@" + dc.Code;
                // Types not listed give an empty string.
                default:
                    return "";
            }
        }
        #endregion


        #region IBizInstance 成员

        /// <summary>
        /// The batch runs in this order: sub-table moves, the full master update, then the caller's
        /// statements. Any exception returns false.
        /// </summary>
        public bool Update(BizData bizData, IList<DataColumn> list, string keyValue, ArrayList arrayList, ArrayList paraList) {
            BizDataManager manager = new BizDataManager();
            ArrayList sqlList = makeUpdateSQLForSubData(list);
            ArrayList paraAllList = new ArrayList();
            ArrayList paraSubList = new ArrayList();
            for (int j = 0; j < sqlList.Count; j++) {
                paraAllList.Add(subDataParaList[j]);
            }
            sqlList.Add(makeUpdateSQL(bizData.DataEntityID, list, keyValue, out paraSubList, true));
            paraAllList.Add(paraSubList);
            for (int i = 0; i < arrayList.Count; i++) {
                sqlList.Add(arrayList[i]);
                paraAllList.Add(paraList[i]);
            }
            try {
                DbAccess.Execute(SqlCommon.GetArray(sqlList), paraAllList);
                return true;
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Same order as Update, but empty values leave their columns unchanged.
        /// </summary>
        public bool UpdateForBatch(BizData bizData, IList<DataColumn> list, string keyValue, ArrayList arrayList, ArrayList paraList) {
            BizDataManager manager = new BizDataManager();
            ArrayList sqlList = makeUpdateSQLForSubData(list);
            ArrayList paraAllList = new ArrayList();
            ArrayList paraSubList = new ArrayList();
            for (int j = 0; j < sqlList.Count; j++) {
                paraAllList.Add(subDataParaList[j]);
            }
            sqlList.Add(makeUpdateSQL(bizData.DataEntityID, list, keyValue, out paraSubList, false));
            paraAllList.Add(paraSubList);
            for (int i = 0; i < arrayList.Count; i++) {
                sqlList.Add(arrayList[i]);
                paraAllList.Add(paraList[i]);
            }
            try {
                DbAccess.Execute(SqlCommon.GetArray(sqlList), paraAllList);
                return true;
            }
            catch {
                return false;
            }
        }

        /// <summary>
        /// Same order as Update, but Decimal values are added to the stored ones.
        /// </summary>
        public bool UpdateForAdding(BizData bizData, IList<DataColumn> list, string keyValue, ArrayList arrayList, ArrayList paraList) {
            BizDataManager manager = new BizDataManager();
            ArrayList sqlList = makeUpdateSQLForSubData(list);
            ArrayList paraAllList = new ArrayList();
            ArrayList paraSubList = new ArrayList();
            for (int j = 0; j < sqlList.Count; j++) {
                paraAllList.Add(subDataParaList[j]);
            }
            sqlList.Add(makeUpdateSQLForAdding(bizData.DataEntityID, list, keyValue, out paraSubList));
            paraAllList.Add(paraSubList);
            for (int i = 0; i < arrayList.Count; i++) {
                sqlList.Add(arrayList[i]);
                paraAllList.Add(paraList[i]);
            }
            try {
                DbAccess.Execute(SqlCommon.GetArray(sqlList), paraAllList);
                return true;
            }
            catch {
                return false;
            }
        }


        /// <summary>
        /// Same as the overload below; the new detail keys are dropped.
        /// </summary>
        public bool UpdateMultiTable(string bizEntityID, IList<DataColumn> list, string keyValue, List<List<List<DataColumn>>> listMultiTable, IList<DataRow> listDeleted, ArrayList arrayList, ArrayList paraList) {
            List<List<DataRow>> newKeys = new List<List<DataRow>>();
            return UpdateMultiTable(bizEntityID, list, keyValue, listMultiTable, listDeleted, arrayList, paraList, out newKeys);
        }

        /// <summary>
        /// 修改主子细: the master row, then the deleted detail rows, then each detail row (a row with an ID is
        /// updated, one without is inserted as in InsertMultiTable), then arrayList; all in one batch.
        /// </summary>
        /// <param name="newKeys">the keys given to the inserted detail rows, one list per detail table</param>
        public bool UpdateMultiTable(string bizEntityID, IList<DataColumn> list, string keyValue, List<List<List<DataColumn>>> listMultiTable, IList<DataRow> listDeleted, ArrayList arrayList, ArrayList paraList, out List<List<DataRow>> newKeys) {
            // Unlike InsertMultiTable, the caller's statements are added without ReplaceKeyValue.
            newKeys = new List<List<DataRow>>();
            string keyTmp = "";
            string currentValue = "";
            BizDataManager manager = new BizDataManager();
            BizData bd = GetPrimaryBizData(bizEntityID);
            ArrayList sqlList = makeUpdateSQLForSubData(list);
            ArrayList paraAllList = new ArrayList();
            ArrayList paraSubList = new ArrayList();
            for (int j = 0; j < sqlList.Count; j++) {
                paraAllList.Add(subDataParaList[j]);
            }
            sqlList.Add(makeUpdateSQL(bd.DataEntityID, list, keyValue, out paraSubList, true));
            paraAllList.Add(paraSubList);
            // Each deleted row gets its own parameter list, so reusing the name
            // @KeyValueOfDeletedRow does not clash.
            for (int i = 0; i < listDeleted.Count; i++) {
                sqlList.Add("delete from " + GetDataEntityCode(listDeleted[i].DataEntityID) + " where ID=@KeyValueOfDeletedRow");
                paraSubList = new ArrayList();
                paraSubList.Add(SqlCommon.CreateDataParameter("@KeyValueOfDeletedRow", listDeleted[i].KeyValue, SqlDbType.NVarChar));
                paraAllList.Add(paraSubList);
            }
            for (int j = 0; j < listMultiTable.Count; j++) {
                List<DataRow> keysList = new List<DataRow>();
                List<DataColumn> lastAdded = null;
                currentValue = "";
                BizData bizData = null;
                if (listMultiTable[j].Count > 0)
                    bizData = manager.Get(bizEntityID, listMultiTable[j][0][0].DataEntityID);
                for (int i = 0; i < listMultiTable[j].Count; i++) {
                    // A detail row with a key is updated in full and takes no part in numbering.
                    // The lookup also matches a column named "系统主键".
                    DataColumn keyColumn = FindDataColumnFromListByCode(listMultiTable[j][i], "ID");
                    if (keyColumn != null && SqlCommon.GetString(keyColumn.Value) != "") {
                        sqlList.Add(makeUpdateSQL(bizData.DataEntityID, listMultiTable[j][i], keyColumn.Value.ToString(), out paraSubList, true));
                        paraAllList.Add(paraSubList);
                        continue;
                    }
                    if (currentValue.Length == 0)
                        currentValue = sqlCommon.NewID(bizData.DataEntityCode);
                    keysList.Add(new DataRow(bizData.DataEntityID, currentValue));
                    DataColumn mainColumn = FindDataColumnFromList(list, bizData.RelatedMainColumnID);
                    // When the master list lacks the related column, its value is read from the
                    // stored master row by ID.
                    object relatedValue = mainColumn != null ? mainColumn.Value : GetColumnValue(bd.DataEntityID, bizData.RelatedMainColumnID, "ID", keyValue);
                    listMultiTable[j][i] = (List<DataColumn>)SetColumnDataToList(listMultiTable[j][i], bizData.RelatedColumnID, relatedValue);
                    if (relatedValue != null)
                        UpdateColumnByFormula(list, listMultiTable[j][i], bizData.RelatedColumnID, bizData.RelatedMainColumnID, relatedValue.ToString(), bizData.Name);
                    // lastAdded is the previous inserted row, not the previous row, so numbering
                    // continues across updated rows. The Base_DocCodeRule delete here is
                    // parameterized.
                    if (lastAdded != null) {
                        for (int k = 0; k < listMultiTable[j][i].Count; k++) {
                            if (listMultiTable[j][i][k].AutoIncrease && (listMultiTable[j][i][k].IncreaseRule != DataAccess.IncreaseRules.业务事件规则)) {
                                listMultiTable[j][i][k].Value = sqlCommon.NextID(lastAdded[k].Value.ToString(), listMultiTable[j][i][k].IncreaseRule);
                                sqlList.Add("delete from Base_DocCodeRule where tablename=@tableName and columnname=@columnName");
                                paraSubList = new ArrayList();
                                paraSubList.Add(SqlCommon.CreateDataParameter("@tableName", bizData.DataEntityCode));
                                paraSubList.Add(SqlCommon.CreateDataParameter("@columnName", listMultiTable[j][i][k].Code));
                                paraAllList.Add(paraSubList);
                            }
                        }
                    }
                    // Only the first inserted row of each table has its codes generated; later
                    // ones keep the NextID values set above.
                    sqlList.Add(makeInsertSQL(bizData.DataEntityID, listMultiTable[j][i], out keyTmp, "", currentValue, out paraSubList, lastAdded != null));
                    paraAllList.Add(paraSubList);
                    lastAdded = listMultiTable[j][i];
                    currentValue = sqlCommon.NextID(currentValue);
                }
                newKeys.Add(keysList);
            }
            for (int i = 0; i < arrayList.Count; i++) {
                sqlList.Add(arrayList[i]);
                paraAllList.Add(paraList[i]);
            }
            try {
                DbAccess.Execute(SqlCommon.GetArray(sqlList), paraAllList);
                return true;
            }
            catch {
                return false;
            }
        }
        #endregion
    }
}
