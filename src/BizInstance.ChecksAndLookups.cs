/*
 * Validates updates, deletes and business rules for business records, and translates between the
 * metadata IDs, codes and display names used to build SQL against entity tables. The Check methods
 * return an empty string when the action may proceed, or a message otherwise. They resolve the
 * primary biz data of a biz entity and then query its table through GetCellValue and
 * RecordHasExist. Entity and column codes are looked up by ID and cached in the static DeCode and
 * DcCode dictionaries of the DataAccess Context type, which every instance shares. MakeSelectSQL,
 * GetTableConnection and GetColumnCodesByNames emit a SELECT head, JOIN fragments and a rewritten
 * condition that share the [columnName_RefEntityName] alias pattern.
 */
using System;
using System.Data;
using Pelleren.DataAccess;

using Pelleren.DatabaseProvider;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using DataColumn = Pelleren.DataAccess.DataColumn;

namespace Pelleren.SqlServer
{
    public partial class BizInstance : IBizInstance
    {
        /// <summary>
        /// Returns "" when the update may proceed, otherwise the message of the first failing
        /// check. The checks run in this order: owner restriction, empty key, version match, and
        /// whether the record still exists.
        /// </summary>
        public string CheckUpdate(string bizEntityID, string keyValue, int updateVersion)
        {
            BizEntityManager bem = new BizEntityManager();
            BizEntity be = bem.Get(bizEntityID);
            if (be != null && be.OnlyOwnerChange)
            {
                string creator = GetCreator(bizEntityID, keyValue);
                // A user ID of exactly "admin" bypasses the owner rule. Any other user must have a
                // login name equal to the stored creator.
                if (Context.UserID != "admin" && creator != Context.LoginName) return "只能由记录创建者 " + creator + " 修改！";
            }

            if (keyValue == "")
                return "该记录不存在！";

            else
            {
                int version = -1;

                try
                {
                    // When no row has the key, GetCellValue returns null and the int cast throws.
                    // The empty catch swallows that, so version stays -1.
                    version = (int)GetCellValue(GetDataEntityCodeByBizDataID(GetPrimaryBizDataID(bizEntityID)), "updateversion", "ID", keyValue);
                }
                catch { }

                // A negative updateVersion skips the version comparison. Example: the caller
                // passes 3 and the row holds 4, so the "already modified" message is returned.
                if (updateVersion >= 0 && version != updateVersion)
                {
                    return "该主记录已经被修改过，本次修改无效！";
                }
                if (!RecordHasExist(GetPrimaryBizDataID(bizEntityID), "ID", keyValue))
                {
                    return "该主记录已经被删除！，本次修改无效！";
                }

            }

            return "";
        }

        /// <summary>
        /// Behaves like the three-argument overload, except that the owner-only restriction is not
        /// applied when InBizflow is true.
        /// </summary>
        public string CheckUpdate(string bizEntityID, string keyValue, int updateVersion, bool InBizflow)
        {
            BizEntityManager bem = new BizEntityManager();
            BizEntity be = bem.Get(bizEntityID);
            if (!InBizflow && be != null && be.OnlyOwnerChange)
            {
                string creator = GetCreator(bizEntityID, keyValue);
                if (Context.UserID != "admin" && creator != Context.LoginName) return "只能由记录创建者 " + creator + " 修改！";
            }

            if (keyValue == "")
                return "该记录不存在！";

            else
            {
                int version = -1;

                try
                {
                    version = (int)GetCellValue(GetDataEntityCodeByBizDataID(GetPrimaryBizDataID(bizEntityID)), "updateversion", "ID", keyValue);
                }
                catch { }

                if (updateVersion >= 0 && version != updateVersion)
                {
                    return "该主记录已经被修改过，本次修改无效！";
                }

                if (!RecordHasExist(GetPrimaryBizDataID(bizEntityID), "ID", keyValue))
                {
                    return "该主记录已经被删除！，本次修改无效！";
                }

            }

            return "";
        }

        /// <summary>
        /// The checks run in this order: owner restriction, primary record still present, then the
        /// optional child-data check. The first failure returns its message.
        /// </summary>
        public string CheckDelete(string bizEntityID, string keyValue)
        {
            BizEntityManager bem = new BizEntityManager();
            BizEntity be = bem.Get(bizEntityID);
            if (be != null && be.OnlyOwnerDelete)
            {
                string creator = GetCreator(bizEntityID, keyValue);
                if (Context.UserID != "admin" && creator != Context.LoginName) return "只能由记录创建者 " + creator + " 删除！";
            }

            if (!RecordHasExist(GetPrimaryBizDataID(bizEntityID), "ID", keyValue))
            {
                return "该主记录已经被删除！，本次删除无效！";
            }

            string sysPara = "CheckSubOnDelete";

            // The child-data check runs only when the system parameter CheckSubOnDelete exists and
            // its string value equals the literal 是.
            if (Context.SysPara.ContainsKey(sysPara))
            {
                if (Context.SysPara[sysPara].ToString() == "是")
                {
                    BizDataManager bdm = new BizDataManager();
                    BizData bd = bdm.GetPrimaryEntity(bizEntityID);

                    IList<Pelleren.DataAccess.BizData> list = bdm.GetAll(bizEntityID);

                    // For each non-primary biz data, this reads from the primary row (found by its
                    // ID column and keyValue) the value of the child's RelatedMainColumnID. It
                    // then looks for any child row whose RelatedColumnID column holds that value.
                    // Example: the main OrderNo is "A7" and a child row has OrderNo "A7", so the
                    // delete is refused with a message naming that child.
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (!list[i].IsPrimary)
                        {
                            DataColumnManager dcm = new DataColumnManager();

                            string dataEntityID = bd.DataEntityID;
                            string relatedColumnID = list[i].RelatedMainColumnID;
                            string idColumnID = GetIDColumn(bd.DataEntityID).ID;
                            string idColumnValue = keyValue ?? "";
                            // GetColumnValue returns "" when no primary row matches, so the child
                            // lookup then searches for an empty related value.
                            string relatedColumnvalue = GetColumnValue(dataEntityID, relatedColumnID, idColumnID, idColumnValue).ToString();

                            if (RecordHasExist(list[i].ID, GetDataColumnCode(list[i].RelatedColumnID), relatedColumnvalue))
                            {
                                return "子表 " + list[i].Name + " 中已经存在数据,不可删除,请先删除子表数据!";

                            }
                        }
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Checks the business rules defined for this biz data against the database and returns
        /// every violated rule name concatenated, or "" when there are none. Each rule lists
        /// columns, and the submitted values of those columns form an equality filter on the rule's
        /// entity table. Any matching row means a violation. Rules whose columns cannot all be
        /// resolved are skipped rather than reported.
        /// </summary>
        public string CheckBizRule(string bizDataID, IList<DataColumn> list, EditModes EditMode, string keyValue)
        {
            // The dictionary is keyed by column code. Dictionary.Add throws ArgumentException if
            // the list holds two columns with the same code.
            Dictionary<string, DataColumn> dic = new Dictionary<string, DataColumn>();
            foreach (DataColumn dc in list)
                dic.Add(dc.Code, dc);
            string strInfo = "";

            // Each result row holds the rule ID, the entity table code and the rule name, which
            // the code below reads by index 0, 1 and 2.
            string strsql = "select a.id,d.dataentitycode,rulename from base_bizrule a inner join base_bizdata c on a.BizEntityID=c.BizEntityID "
                + " and a.dataentityid= c.dataentityid " +
                " inner join base_dataentity d on c.dataentityid=d.id where c.id=@bizDataID ";

            ArrayList prams = new ArrayList();
            prams.Add(SqlCommon.CreateDataParameter("bizDataID", bizDataID ?? ""));
            DataSet ds = DbAccess.Query(strsql, prams);
            for (int j = 0; j < ds.Tables[0].Rows.Count; j++)
            {
                strsql = "select a.*,b.datacolumncode from base_bizruledetail a " +
                " inner join base_datacolumn b on a.datacolumnid=b.id where ruleid=@ruleid";
                ArrayList detailPrams = new ArrayList();
                detailPrams.Add(SqlCommon.CreateDataParameter("ruleid", ds.Tables[0].Rows[j][0].ToString()));
                DataSet dsDetail = DbAccess.Query(strsql, detailPrams);

                // In Append mode, any existing row with the same values for the rule's columns
                // violates the rule.
                if (EditMode == EditModes.Append)
                {
                    bool breal = false;
                    string filter = " 1=1 ";
                    ArrayList filterPrams = new ArrayList();
                    for (int i = 0; i < dsDetail.Tables[0].Rows.Count; i++)
                    {
                        DataColumn dcDetail = new DataColumn();
                        // A rule column missing from the submitted list is resolved only when it
                        // is createby, which takes the current login name. Otherwise dcDetail
                        // stays the freshly constructed DataColumn.
                        if (!dic.ContainsKey(dsDetail.Tables[0].Rows[i]["datacolumncode"].ToString()))
                        {
                            if (dsDetail.Tables[0].Rows[i]["datacolumncode"].ToString().Equals("createby", StringComparison.OrdinalIgnoreCase))
                            {
                                //主数据集中
                                dcDetail = new DataColumn();
                                dcDetail.Code = "createby";
                                dcDetail.Value = this.Context.LoginName;
                            }
                        }
                        else
                        {
                            dcDetail = dic[dsDetail.Tables[0].Rows[i]["datacolumncode"].ToString()];
                        } 
                        if (dcDetail != null)
                        {
                            // An empty Code means the column could not be resolved. breal then
                            // makes the whole rule be skipped after the loop.
                            if (string.IsNullOrEmpty(dcDetail.Code))
                                breal = true;

                            object vl = dcDetail.Value;
                            // Null or empty values are matched against an empty string literal.
                            // Other values get sequential parameters p0, p1 and so on, numbered by
                            // how many parameters were already added. Example: code "A01" and an
                            // empty name give " 1=1  and code = @p0 and name = ''".
                            if (vl == null || vl.ToString() == "")
                            {
                                filter = filter + " and " + dcDetail.Code + " = ''";
                            }
                            else
                            {
                                string paramName = "p" + filterPrams.Count;
                                filter = filter + " and " + dcDetail.Code + " = @" + paramName;
                                filterPrams.Add(SqlCommon.CreateDataParameter(paramName, vl.ToString()));
                            }
                        }
                    }
                    if (breal)
                        continue;
                    strsql = "select * from " + ds.Tables[0].Rows[j][1].ToString() + " WITH(NOLOCK) where " + filter;
                    if (DbAccess.Query(strsql, filterPrams).Tables[0].Rows.Count > 0)
                    {
                        // The violation is recorded and the loop moves to the next rule. Messages
                        // accumulate, separated by spaces.
                        strInfo += "不符合规则：" + ds.Tables[0].Rows[j][2].ToString() + " ";
                        continue;
                    }

                }
                else
                {
                    // In Edit mode, a rule is queried only when at least one of its columns
                    // changed, and the record being edited is excluded by its id.
                    bool breal = false;
                    string filter = " 1=1 ";
                    bool bChang = false;
                    ArrayList filterPrams = new ArrayList();
                    for (int i = 0; i < dsDetail.Tables[0].Rows.Count; i++)
                    {
                        DataColumn dcDetail = new DataColumn();
                        if (!dic.ContainsKey(dsDetail.Tables[0].Rows[i]["datacolumncode"].ToString()))
                        {
                            if (dsDetail.Tables[0].Rows[i]["datacolumncode"].ToString().Equals("createby", StringComparison.OrdinalIgnoreCase))
                            {
                                //主数据集中
                                dcDetail = new DataColumn();
                                dcDetail.Code = "createby";
                                dcDetail.Value = this.Context.LoginName;
                                // Setting OldValue equal to Value means createby never counts as a
                                // change.
                                dcDetail.OldValue = this.Context.LoginName;
                            }
                        }
                        else dcDetail = dic[dsDetail.Tables[0].Rows[i]["datacolumncode"].ToString()];

                        if (string.IsNullOrEmpty(dcDetail.Code))
                            breal = true;
                        // OldValue and Value are compared as strings, ignoring case. A null
                        // OldValue with a non-null Value counts as a change, while both null does
                        // not. Example: OldValue "abc" and Value "ABC" count as unchanged.
                        if ((dcDetail.OldValue == null && dcDetail.Value != null) || (dcDetail.OldValue != null && !dcDetail.OldValue.ToString().Equals(Convert.ToString(dcDetail.Value), StringComparison.OrdinalIgnoreCase)))
                            bChang = true;
                        object vl = dcDetail.Value;
                        if (dcDetail != null)
                        {
                            if (vl == null || vl.ToString() == "")
                            {
                                filter = filter + " and " + dcDetail.Code + " = ''";
                            }
                            else
                            {
                                string paramName = "p" + filterPrams.Count;
                                filter = filter + " and " + dcDetail.Code + " = @" + paramName;
                                filterPrams.Add(SqlCommon.CreateDataParameter(paramName, vl.ToString()));
                            }
                        }
                    }
                    if (bChang)
                    {
                        // The check on breal is reached only when something changed. When nothing
                        // changed, the rule is not queried anyway.
                        if (breal)
                            continue;
                        // The id<>@keyValue condition excludes the row being edited, so the record
                        // does not conflict with itself.
                        strsql = "select * from " + ds.Tables[0].Rows[j][1].ToString() + " WITH(NOLOCK) where " + filter + " and id<>@keyValue";
                        filterPrams.Add(SqlCommon.CreateDataParameter("keyValue", keyValue ?? ""));
                        if (DbAccess.Query(strsql, filterPrams).Tables[0].Rows.Count > 0)
                        {
                            strInfo += "不符合规则：" + ds.Tables[0].Rows[j][2].ToString() + " ";
                            continue;
                        }
                    }
                }
            }

            return strInfo;
        }

        /// <summary>
        /// This grid variant compares, for every rule, a ~-delimited value signature of the header
        /// list with the signature of each grid row, then falls back to the database check.
        /// Duplicate codes within the list or within a grid row throw from Dictionary.Add.
        /// </summary>
        public string CheckBizRule(string bizDataID, IList<DataColumn> list, List<List<DataColumn>> listGrid)
        {
            Dictionary<string, DataColumn> dic = new Dictionary<string, DataColumn>();
            foreach (DataColumn dc in list)
                dic.Add(dc.Code, dc);
            string strInfo = "";

            string strsql = "select a.id,d.dataentitycode,rulename from base_bizrule a inner join base_bizdata c on a.BizEntityID=c.BizEntityID "
                   + " and a.DataEntityID=c.DataEntityID " +
                   " inner join base_dataentity d on c.dataentityid=d.id where " +
                   "  c.id=@bizDataID  ";
            ArrayList prams = new ArrayList();
            prams.Add(SqlCommon.CreateDataParameter("bizDataID", bizDataID ?? ""));
            DataSet ds = DbAccess.Query(strsql, prams);
            for (int j = 0; j < ds.Tables[0].Rows.Count; j++)
            {
                strsql = "select a.*,b.datacolumncode from base_bizruledetail a " +
                  " inner join base_datacolumn b on a.datacolumnid=b.id where ruleid=@ruleid";
                ArrayList detailPrams = new ArrayList();
                detailPrams.Add(SqlCommon.CreateDataParameter("ruleid", ds.Tables[0].Rows[j][0].ToString()));
                DataSet dsDetail = DbAccess.Query(strsql, detailPrams);

                // The header's signature is built once per rule and reused for every grid row.
                string rulevalue = GetBizRuleFieldValueString(dic, dsDetail);

                for (int i = 0; i < listGrid.Count; i++)
                {
                    Dictionary<string, DataColumn> dicGrid = new Dictionary<string, DataColumn>();
                    foreach (DataColumn dc in listGrid[i])
                        dicGrid.Add(dc.Code, dc);

                    string gridvalue = GetBizRuleFieldValueString(dicGrid, dsDetail);
                    // An empty signature means none of the rule's columns had a non-null value, so
                    // it never counts as a clash. Example: the header and a row that both give
                    // "~A01~" are reported.
                    if (gridvalue != "" && gridvalue == rulevalue)
                        strInfo += "第" + (list[0].RowIndex + 1).ToString() + "行 不符合规则：" + ds.Tables[0].Rows[j][2].ToString() + " ";
                }
            }
            // The database check runs only if no in-memory clash was found. An empty or absent ID
            // value selects Append mode; otherwise Edit mode is used, with that ID as the key to
            // exclude.
            if(strInfo == "")
            {
                string id = "";
                if (dic.ContainsKey("ID"))
                    id = SqlCommon.GetString(dic["ID"].Value);
                strInfo = CheckBizRule(bizDataID,list, id == "" ? EditModes.Append : EditModes.Edit, id);
            }
            return strInfo;
            }

        /// <summary>
        /// Concatenates each rule column's value wrapped in tildes, in detail-row order; a null
        /// value adds nothing. Example: "A01" and "X" give "~A01~~X~", and "A01" and "" give
        /// "~A01~~~".
        /// </summary>
        private string GetBizRuleFieldValueString(Dictionary<string, DataColumn> dicList, DataSet dsDetail)
        {
            string value = "";
            for (int i = 0; i < dsDetail.Tables[0].Rows.Count; i++)
            {
                DataColumn dcDetail = new DataColumn();
                if (!dicList.ContainsKey(dsDetail.Tables[0].Rows[i]["datacolumncode"].ToString()))
                {
                    if (dsDetail.Tables[0].Rows[i]["datacolumncode"].ToString().Equals("createby", StringComparison.OrdinalIgnoreCase))
                    {
                        //主数据集中
                        dcDetail = new DataColumn();
                        dcDetail.Code = "createby";
                        dcDetail.Value = this.Context.LoginName;
                    }
                }
                else
                {
                    dcDetail = dicList[dsDetail.Tables[0].Rows[i]["datacolumncode"].ToString()];
                }

                if (dcDetail != null)
                {
                    object vl = dcDetail.Value;
                    if (vl != null)
                        value = value + "~" + dcDetail.Value + "~";
                }
            }
            return value;
        }
        /// <summary>
        /// Returns the first column of the first row whose keyfield equals value. It returns null
        /// without querying when value is null or empty, and null when no row matches. A matching
        /// SQL NULL comes back as DBNull.Value, not null.
        /// </summary>
        private object GetCellValue(string table, string valuefield, string keyfield, string value)
        {
            if (value == null || value.Length == 0)
                return null;

            string sqlText2 = "select " + valuefield + " from " + table + " WITH(NOLOCK) where " + keyfield + "=@value";
            ArrayList prams = new ArrayList();
            prams.Add(SqlCommon.CreateDataParameter("value", value));

            DataTable dt = DbAccess.Query(sqlText2, prams).Tables[0];
            if (dt.Rows.Count > 0)
                return dt.Rows[0][0];

            return null;
        }

        /// <summary>
        /// 按数据实体和列的ID取值 (the key column may also be the literal "ID"); "" when no row has the key.
        /// </summary>
        public object GetColumnValue(string dataEntityID, string valueColumnID, string keyColumnID, string keyValue)
        {
            // GetDataColumnCode returns an unknown ID unchanged, and that is how a literal column
            // code passes through. A null result is turned into "".
            return GetCellValue(GetDataEntityCode(dataEntityID), GetDataColumnCode(valueColumnID), GetDataColumnCode(keyColumnID), keyValue) ?? "";
        }

        /// <summary>
        /// 按表和列的编码取值; null when no row has the key.
        /// </summary>
        public object GetColumnValueByCode(string dataEntityCode, string valueColumnCode, string keyColumnCode, string keyValue)
        {
            // No ID translation happens here: the codes are placed directly into the SQL text.
            return GetCellValue(dataEntityCode, valueColumnCode, keyColumnCode, keyValue);
        }

        private bool RecordHasExist(string bizDataID, string columnCode, string value)
        {
            // Resolves the entity table through the biz data, then delegates.
            // GetDataEntityCodeByBizDataID throws when the biz data ID has no row.
            return SqlCommon.RecordHasExist(GetDataEntityCodeByBizDataID(bizDataID), columnCode, value);
        }

        /// <summary>
        /// The cache dictionary is created on first use, is shared by all instances and is never
        /// cleared here. Unknown IDs return "" and are not cached, so each call for one queries
        /// again.
        /// </summary>
        public string GetDataEntityCode(string id)
        {
            if (Pelleren.DataAccess.Context.DeCode == null) Pelleren.DataAccess.Context.DeCode = new Dictionary<string, string>();
            if (!Pelleren.DataAccess.Context.DeCode.ContainsKey(id))
            {
                string strsql = "SELECT DataEntityCode FROM Base_DataEntity where id=@id";
                ArrayList prams = new ArrayList();
                prams.Add(SqlCommon.CreateDataParameter("id", id));
                DataSet ds = DbAccess.Query(strsql, prams);
                if (ds.Tables[0].Rows.Count > 0)
                {
                    // Add throws ArgumentException if the key is already present. The empty catch
                    // ignores that, and the value already in the cache is returned below.
                    try
                    {
                        Pelleren.DataAccess.Context.DeCode.Add(id, ds.Tables[0].Rows[0][0].ToString());
                    }
                    catch{
                    }
                }
                else
                    return "";
               
            }
            return Pelleren.DataAccess.Context.DeCode[id];

        }

        /// <summary>
        /// Uses the same cache pattern in DcCode, except that an unknown ID is returned unchanged
        /// and not cached. Example: GetDataColumnCode("ID") yields "ID" when no Base_DataColumn row
        /// has that ID.
        /// </summary>
        public string GetDataColumnCode(string id)
        {
            if (Pelleren.DataAccess.Context.DcCode == null) Pelleren.DataAccess.Context.DcCode = new Dictionary<string, string>();
            if (!Pelleren.DataAccess.Context.DcCode.ContainsKey(id))
            {
                string strsql = "SELECT DataColumnCode FROM Base_DataColumn where id=@id";
                ArrayList prams = new ArrayList();
                prams.Add(SqlCommon.CreateDataParameter("id", id));
                DataSet ds = DbAccess.Query(strsql, prams);
                if (ds.Tables[0].Rows.Count == 0)
                    return id;
                try
                {
                    Pelleren.DataAccess.Context.DcCode.Add(id, ds.Tables[0].Rows[0][0].ToString());
                }
                catch
                {
                }
                
            }
            return Pelleren.DataAccess.Context.DcCode[id];

        }

        /// <summary>
        /// This lookup is not cached. Rows[0] throws IndexOutOfRangeException when the biz data ID
        /// has no row. Because of the left join, a missing entity comes back as DBNull, whose
        /// ToString is "".
        /// </summary>
        private string GetDataEntityCodeByBizDataID(string bizDataID)
        {
            string strsql = "SELECT DataEntityCode FROM Base_BizData a left join Base_DataEntity b on a.dataentityid=b.id where a.id=@id";
            ArrayList prams = new ArrayList();
            prams.Add(SqlCommon.CreateDataParameter("id", bizDataID));
            DataSet ds = DbAccess.Query(strsql, prams);
            return ds.Tables[0].Rows[0][0].ToString();

        }

        public string GetDocCode(string bizDataID, string columnCode, IncreaseRules rule, IList<DataColumn> list)
        {
            // Delegates to sqlCommon with the table code resolved from the biz data.
            return sqlCommon.GetDocCode(GetDataEntityCodeByBizDataID(bizDataID), columnCode, rule, list);
        }

        public string NextID(string id)
        {
            return sqlCommon.NextID(id);
        }

        /// <summary>
        /// A single biz data is returned even if it is not flagged primary. With several, the first
        /// one flagged IsPrimary is returned. With none, or several and none flagged, the result is
        /// "".
        /// </summary>
        public string GetPrimaryBizDataID(string bizEntityID)
        {
            BizDataManager bdm = new BizDataManager();
            IList<BizData> BizDataList = bdm.GetAll(bizEntityID);
            if (BizDataList.Count == 1)
            {
                return BizDataList[0].ID;
            }
            else
            {
                if (BizDataList.Count > 1)
                {
                    for (int i = 0; i < BizDataList.Count; i++)
                    {
                        if (BizDataList[i].IsPrimary)
                        {
                            return BizDataList[i].ID;
                        }
                    }
                }
            }

            return "";
        }

        /// <summary>
        /// Uses the same selection as GetPrimaryBizDataID but returns the BizData object, or null.
        /// </summary>
        public BizData GetPrimaryBizData(string bizEntityID)
        {
            BizDataManager bdm = new BizDataManager();
            IList<BizData> BizDataList = bdm.GetAll(bizEntityID);
            if (BizDataList.Count == 1)
            {
                return BizDataList[0];
            }
            else
            {
                if (BizDataList.Count > 1)
                {
                    for (int i = 0; i < BizDataList.Count; i++)
                    {
                        if (BizDataList[i].IsPrimary)
                        {
                            return BizDataList[i];
                        }
                    }
                }
            }

            return null;
        }
        /// <summary>
        /// Uses the same selection as GetPrimaryBizDataID but returns that biz data's DataEntityID,
        /// or "".
        /// </summary>
        public string GetPrimaryDataEntityID(string bizEntityID)
        {
            BizDataManager bdm = new BizDataManager();
            IList<BizData> BizDataList = bdm.GetAll(bizEntityID);
            if (BizDataList.Count == 1)
            {
                return BizDataList[0].DataEntityID;
            }
            else
            {
                if (BizDataList.Count > 1)
                {
                    for (int i = 0; i < BizDataList.Count; i++)
                    {
                        if (BizDataList[i].IsPrimary)
                        {
                            return BizDataList[i].DataEntityID;
                        }
                    }
                }
            }

            return "";
        }
        /// <summary>
        /// Builds LEFT JOIN clauses that attach every non-primary table to the primary one, and
        /// returns "" when there are zero or one biz data. Each child is aliased by its entity name
        /// in brackets and joined on the primary's RelatedMainColumnID equal to the child's
        /// RelatedColumnID. Example: child entity Items with code T_Item gives " LEFT JOIN T_Item
        /// [Items] ON Main.OrderNo = [Items].OrderNo".
        /// </summary>
        public string GetTableConnection(string bizEntityID)
        {
            string JOINString = "";

            DataEntityManager dem = new DataEntityManager();
            BizDataManager bdm = new BizDataManager();

            IList<BizData> BizDataList = bdm.GetAll(bizEntityID);

            //没有从数据集则没有必要构造后名了
            if (BizDataList.Count > 1)
            {
                // The primary side is referenced by its data entity Name without brackets, so that
                // name has to work as a bare alias in the final SQL.
                DataEntity primaryEntity = dem.Get(bdm.Get(GetPrimaryBizDataID(bizEntityID)).DataEntityID);
                for (int i = 0; i < BizDataList.Count; i++)
                {
                    if (!BizDataList[i].IsPrimary)
                    {

                        DataEntity Entity = dem.Get(BizDataList[i].DataEntityID);

                        JOINString = JOINString + " LEFT JOIN " + Entity.Code + " [" + Entity.Name + "]";

                        JOINString = JOINString + " ON " + primaryEntity.Name + "." + GetDataColumnCode(BizDataList[i].RelatedMainColumnID) + " = [" + Entity.Name + "]." + GetDataColumnCode(BizDataList[i].RelatedColumnID);

                    }
                }
            }

            return JOINString;
        }

        /// <summary>
        /// This variant joins only children that are shown in lists or whose name appears anywhere
        /// in condition, using a plain substring test. It aliases each child by its biz data name
        /// with NOLOCK and also adds joins for reference columns.
        /// </summary>
        public string GetTableConnection(string bizEntityID, string condition)
        {
            string JOINString = "";

            DataEntityManager dem = new DataEntityManager();
            BizColumnManager bcm = new BizColumnManager();

            BizDataManager bdm = new BizDataManager();

            IList<BizData> BizDataList = bdm.GetAll(bizEntityID);

            //没有从数据集则没有必要构造后名了
            if (BizDataList.Count > 1)
            {
                DataEntity primaryEntity = dem.Get(bdm.Get(GetPrimaryBizDataID(bizEntityID)).DataEntityID);
                for (int i = 0; i < BizDataList.Count; i++)
                {
                    if (!BizDataList[i].IsPrimary)
                    {
                        if (BizDataList[i].DisplayInList || condition.Contains(BizDataList[i].Name))
                        {
                            JOINString = JOINString + " LEFT JOIN " + BizDataList[i].DataEntityCode + " [" + BizDataList[i].Name + "] WITH(NOLOCK) ";

                            JOINString = JOINString + " ON " + primaryEntity.Name + "." + GetDataColumnCode(BizDataList[i].RelatedMainColumnID) + " = [" + BizDataList[i].Name + "]." + GetDataColumnCode(BizDataList[i].RelatedColumnID);

                            if (BizDataList[i].DisplayInList)
                            {
                                IList<BizColumn> bcList;

                                // A user who has a custom column set gets those columns; otherwise
                                // the default columns are used.
                                if (bcm.HasCustomColumn(bizEntityID, Context.UserID))
                                    bcList = bcm.GetAll(BizDataList[i].ID, Context.UserID);
                                else
                                    bcList = bcm.GetAll(BizDataList[i].ID);
                                foreach (BizColumn bc in bcList)
                                {
                                    // Only columns placed in the list (OrderNoInList greater than
                                    // 0) whose reference is single-select get a join. The join is
                                    // aliased [columnName_RefEntityName], the same pattern
                                    // MakeSelectSQL uses.
                                    if (bc.OrderNoInList > 0)
                                    {
                                        if (bc.DC.RsEntity != "" && !bc.DC.RsMultiSelect)
                                        {
                                            JOINString = JOINString + " LEFT JOIN " + bc.DC.RsEntityCode + " [" + bc.Name + "_" + bc.DC.RsEntityName + "] WITH(NOLOCK) ON " + BizDataList[i].Name + "." + bc.Code + " = [" + bc.Name + "_" + bc.DC.RsEntityName + "]." + bc.DC.RsColumnCode;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return JOINString;
        }

        /// <summary>
        /// Rewrites a condition written with display names into SQL. [Entity].[Column name] becomes
        /// [Entity].[Column code], primary reference lookups are redirected to join aliases, and
        /// session placeholders are replaced by quoted values. Null or empty input returns "".
        /// </summary>
        public string GetColumnCodesByNames(string bizEntityID, string condition)
        {
            if (string.IsNullOrEmpty(condition)) return "";
            // The name-to-code pass runs only when the condition contains at least one "].[" pair.
            if (condition.Contains("].["))
            {
                string sqlText = "select d.DataColumnCode,d.DataColumnName,c.DataEntityCode,c.DataEntityName,IsPrimary,RsEntity,RsMultiSelect " +
                  "  from Base_BizColumn a left join Base_BizData b on a.BizDataID=b.ID " +
                  " left join Base_DataEntity c on b.DataEntityID=c.ID " +
                  " left join Base_DataColumn d on a.DataColumnID=d.ID " +
                  " where BizEntityID=@bizEntityID";
                ArrayList prams = new ArrayList();
                prams.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID ?? ""));
                DataSet ds = DbAccess.Query(sqlText, prams);
                DataColumnManager dcm = new DataColumnManager();
                DataEntityManager dem = new DataEntityManager();
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    // Example: "[Order].[Amount] > 5" with column code AMT becomes "[Order].[AMT]
                    // > 5".
                    condition = condition.Replace("[" + dr["DataEntityName"].ToString() + "].[" + dr["DataColumnName"].ToString() + "]", "[" + dr["DataEntityName"].ToString() + "].[" + dr["DataColumnCode"].ToString() + "]");
                    // For a primary-table column with a single-select reference that appears as
                    // Entity_Column, references to the referenced entity's columns by name become
                    // [Column_RefEntityName].[code]. Example: "[Order_Customer].[Name]" becomes
                    // "[Customer_Cust].[NAME]" when the referenced entity is named Cust.
                    if (SqlCommon.GetBool(dr["IsPrimary"]) && SqlCommon.GetString(dr["RsEntity"]) != "" && !SqlCommon.GetBool(dr["RsMultiSelect"]))
                    {

                        if (condition.Contains(dr["DataEntityName"].ToString() + "_" + dr["DataColumnName"].ToString()))
                        {
                            IList<DataColumn> lstDC = dcm.GetAll(SqlCommon.GetString(dr["RsEntity"]));
                            DataEntity de = dem.Get(SqlCommon.GetString(dr["RsEntity"]));
                            foreach (DataColumn d in lstDC)
                            {
                                condition = condition.Replace("[" + dr["DataEntityName"].ToString() + "_" + dr["DataColumnName"].ToString() + "].[" + d.Name + "]", "[" + dr["DataColumnName"].ToString() + "_" + de.Name + "].[" + d.Code + "]");
                            }
                        }
                    }
                    if (!condition.Contains("].[")) break;
                }
            }
            // Quoted placeholders are replaced first, so they become a single quoted literal:
            // '[登录人ID]' yields 'u01', not ''u01''. Bare placeholders then get quotes added. The
            // login date is formatted yyyy-MM-dd, and the role placeholder uses the first entry of
            // RoleList.
            if (Context != null)
            {
                condition = condition.Replace("'[登录人ID]'", "'" + Context.UserID + "'");
                condition = condition.Replace("'[登录人名称]'", "'" + Context.UserName + "'");
                condition = condition.Replace("'[登录日期]'", "'" + Context.LoginDate.ToString("yyyy-MM-dd") + "'");
                condition = condition.Replace("'[组织机构]'", "'" + Context.ORGID + "'");
                if (Context.RoleList != null && Context.RoleList.Count > 0)
                    condition = condition.Replace("'[角色]'", "'" + Context.RoleList[0].Name + "'");
                condition = condition.Replace("[登录人ID]", "'" + Context.UserID + "'");
                condition = condition.Replace("[登录人名称]", "'" + Context.UserName + "'");
                condition = condition.Replace("[登录日期]", "'" + Context.LoginDate.ToString("yyyy-MM-dd") + "'");
                // "[组织机构]." is renamed temporarily so that a qualified reference such as
                // [组织机构].[x] survives the organization replacement, and it is then restored.
                condition = condition.Replace("[组织机构].", "[组织机构.]");
                condition = condition.Replace("[组织机构]", "'" + Context.ORGID + "'");
                condition = condition.Replace("[组织机构.]", "[组织机构].");
                // If any "[角色]." qualified reference exists, the role placeholder is left
                // untouched everywhere.
                if (Context.RoleList != null && Context.RoleList.Count > 0 && !condition.Contains("[角色]."))
                    condition = condition.Replace("[角色]", "'" + Context.RoleList[0].Name + "'");
            }
            // [日期差] maps to SQL datediff, and this replacement happens even when Context is null.
            condition = condition.Replace("[日期差]", "datediff");
            return condition;
        }
        /// <summary>
        /// Performs the same rewriting using preloaded biz columns keyed by biz data ID. A missing
        /// key throws KeyNotFoundException. Name-to-code translation covers every biz data, but
        /// reference redirection still applies only to the primary. Context is used without a null
        /// check.
        /// </summary>
        public string GetColumnCodesByNames(string bizEntityID, string condition, Dictionary<string, IList<BizColumn>> bcs)
        {
            if (string.IsNullOrEmpty(condition)) return "";
            if (condition.Contains("].["))
            {
                BizDataManager bdm = new BizDataManager();

                DataColumnManager dcm = new DataColumnManager();
                DataEntityManager dem = new DataEntityManager();
                IList<BizData> BizDataList = bdm.GetAll(bizEntityID);
                for (int i = 0; i < BizDataList.Count; i++)
                {
                    IList<BizColumn> BCList = bcs[BizDataList[i].ID];
                    for (int j = 0; j < BCList.Count; j++)
                    {
                        condition = condition.Replace("[" + BizDataList[i].Name + "].[" + BCList[j].Name + "]", "[" + BizDataList[i].Name + "].[" + BCList[j].Code + "]");
                        if (!condition.Contains("].[")) break;
                        // The alias comes from the column's RsEntityName, with no entity lookup,
                        // unlike the first overload.
                        if (BizDataList[i].IsPrimary && BCList[j].DC.RsEntity != "" && !BCList[j].DC.RsMultiSelect)
                        {
                            if (condition.Contains(BizDataList[i].Name + "_" + BCList[j].Name))
                            {
                                IList<DataColumn> lstDC = dcm.GetAll(BCList[j].DC.RsEntity);
                                foreach (DataColumn d in lstDC)
                                {
                                    condition = condition.Replace("[" + BizDataList[i].Name + "_" + BCList[j].Name + "].[" + d.Name + "]", "[" + BCList[j].Name + "_" + BCList[j].DC.RsEntityName + "].[" + d.Code + "]");
                                }
                            }
                        }
                    }
                    if (!condition.Contains("].[")) break;
                }
            }
            condition = condition.Replace("'[登录人ID]'", "'" + Context.UserID + "'");
            condition = condition.Replace("'[登录人名称]'", "'" + Context.UserName + "'");
            condition = condition.Replace("'[登录日期]'", "'" + Context.LoginDate.ToString("yyyy-MM-dd") + "'");
            condition = condition.Replace("'[组织机构]'", "'" + Context.ORGID + "'");
            if (Context.RoleList != null && Context.RoleList.Count > 0)
                condition = condition.Replace("'[角色]'", "'" + Context.RoleList[0].Name + "'");
            condition = condition.Replace("[登录人ID]", "'" + Context.UserID + "'");
            condition = condition.Replace("[登录人名称]", "'" + Context.UserName + "'");
            condition = condition.Replace("[登录日期]", "'" + Context.LoginDate.ToString("yyyy-MM-dd") + "'");
            condition = condition.Replace("[组织机构].", "[组织机构.]");
            condition = condition.Replace("[组织机构]", "'" + Context.ORGID + "'");
            condition = condition.Replace("[组织机构.]", "[组织机构].");
            if (Context.RoleList != null && Context.RoleList.Count > 0 && !condition.Contains("[角色]."))
                condition = condition.Replace("[角色]", "'" + Context.RoleList[0].Name + "'");
            condition = condition.Replace("[日期差]", "datediff");
            return condition;
        }

        /// <summary>
        /// Builds the list SELECT for one biz data: DISTINCT, the ID first as [~ID~], visible
        /// columns aliased by display name, and FROM the entity table aliased by the biz data name.
        /// A null bd returns null.
        /// </summary>
        public string MakeSelectSQL(Pelleren.DataAccess.BizData bd)
        {
            if (bd == null) return null;

            BizColumnManager bcm = new BizColumnManager();
            IList<BizColumn> bizColumnList = bcm.GetAll(bd.ID);

            DataColumnManager dcm = new DataColumnManager();
            DataEntityManager dem = new DataEntityManager();

            string dataEntityID = bd.DataEntityID;
            string dataEntityName = bd.Name;
            string LeftOuterJoin = "";


            // The dictionary is keyed by data column name, so biz columns are matched to data
            // columns by Name. A biz column whose name has no data column throws
            // KeyNotFoundException below, and duplicate data column names throw on Add.
            Dictionary<string, DataColumn> dicColumn = new Dictionary<string, DataColumn>();
            IList<DataColumn> dcList = dcm.GetAll(dataEntityID);
            foreach (DataColumn dc in dcList)
                dicColumn.Add(dc.Name, dc);

            StringBuilder sql = new StringBuilder("SELECT DISTINCT " + dataEntityName + ".ID as [~ID~] ");
            for (int i = 0; i < bizColumnList.Count; i++)
            {
                DataColumn dc = dicColumn[bizColumnList[i].Name];
                // Long text and file-type columns are never selected or joined.
                if(dc.DataType == DataTypes.LongString || dc.DataType == DataTypes.相关文件)
                {
                    continue;
                }
                 // Single-select reference columns are always joined, even when not visible. When
                 // visible, they show the referenced display column under the biz column's name.
                 // Example: column Customer referencing entity Cust uses the join alias
                 // [Customer_Cust].
                 if (dc.RsEntity != "" && !dc.RsMultiSelect)
                {
                    if (bizColumnList[i].VisibleInList)
                        sql.Append(",[" + bizColumnList[i].Name + "_" + dc.RsEntityName + "]." + dc.RsDisplayColumnCode + " AS [" + bizColumnList[i].Name + "]");


                    LeftOuterJoin += " LEFT JOIN " + dc.RsEntityCode + " [" + bizColumnList[i].Name + "_" + dc.RsEntityName + "] WITH(NOLOCK) ON " + dataEntityName + "." + bizColumnList[i].Code + " = [" + bizColumnList[i].Name + "_" + dc.RsEntityName + "]." + dc.RsColumnCode;
                 }
                 else if (bizColumnList[i].VisibleInList)
                 {
                     // Bool columns render as a check mark when the value is 1 and as an empty
                     // string otherwise.
                     if (dc.DataType == DataTypes.Bool)
                     {
                         sql.Append(",(case " + dataEntityName + ".[" + bizColumnList[i].Code + "] when 1 then '√' else '' end) AS [" + bizColumnList[i].Name + "]");
                     }
                     else
                     {
                         sql.Append("," + dataEntityName + ".[" + bizColumnList[i].Code + "] AS [" + bizColumnList[i].Name + "]");

                     }
                 }
               
            }

            // The joins are appended after FROM and refer to the same dataEntityName alias given
            // to the main table here.
            return sql.ToString() + " FROM " + GetDataEntityCode(dataEntityID) + " " + dataEntityName + " WITH(NOLOCK) " + LeftOuterJoin;
        }
    }
}
