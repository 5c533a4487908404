/*
 * Reads run joined SELECTs over Base_DataColumn and turn each row into a BizColumn, filling in
 * defaults wherever a settings column comes back null. Writes go through the static DbAccess
 * helper, either as SQL text with quotes doubled by EscapeSql or as SqlParameter lists.
 * GetAll(bizDataID) and GetBizDefaultValue reuse results held in Pelleren.DataAccess.Context. The
 * per-user reads and Get query the database on every call. SetContext hands the caller's context
 * to sqlCommon, which NewID and SaveCustom use to make ids, and to the BizInstance used by
 * ColumnHasRight.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Collections;
using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;
using System.Collections.Generic;
using DataColumn = Pelleren.DataAccess.DataColumn;

namespace Pelleren.SqlServer
{
	/// <summary>
	/// Stores per-form field settings in Base_BizColumn and per-user list layouts in
	/// Base_BizColumnCustom, and caches loaded rows in the shared Pelleren.DataAccess.Context.
	/// </summary>
	public class BizColumnManager:IBizColumnManager
	{
		/// <summary>
		/// Makes ids for new rows. It receives the same context as this object in SetContext.
		/// </summary>
		private  SqlCommon sqlCommon = new SqlCommon();

		public BizColumnManager()
		{
		}
		/// <summary>
		/// Starts as a fresh CurrentContext and is replaced by SetContext; ColumnHasRight passes it
		/// on to BizInstance.
		/// </summary>
		CurrentContext Context = new CurrentContext();

		/// <summary>
		/// Replaces the context and forwards it to sqlCommon, so id generation and rights checks
		/// both use the caller's context.
		/// </summary>
		public void SetContext(CurrentContext Context)
		{
			this.Context=Context;
			this.sqlCommon.SetContext(Context);
		}

		/// <summary>
		/// Doubles single quotes, so it's becomes it''s and stays inside one quoted SQL literal. A
		/// null value gives an empty string, which is written as ''.
		/// </summary>
		private static string EscapeSql(string value)
		{
			return value == null ? "" : value.Replace("'", "''");
		}

		#region ??????
		/// <summary>
		/// Replaces any settings row for the same form and data column with a new one and returns
		/// the new id, or an empty string if DbAccess.Execute throws. A column hidden from the list
		/// loses its OrderOption, and this also changes the passed object. Booleans are written as
		/// 1 or 0, and numbers are appended as their string form. The lists held in
		/// Pelleren.DataAccess.Context.Bcs are not touched here.
		/// </summary>
		public string Insert(BizColumn bizColumn)
		{
			if (!bizColumn.VisibleInList) bizColumn.OrderOption="";
			string[] sql= new string[2];
			
			// Deleting the old pair first leaves one row per form and data column once the insert
			// runs.
			sql[0]="Delete from Base_BizColumn where bizdataid='"+EscapeSql(bizColumn.BizDataID)+"' and datacolumnid='"+EscapeSql(bizColumn.DataColumnID)+"'";
			// The id is taken before execution so it can be returned on success.
			string newID=NewID();


			sql[1]="INSERT INTO Base_BizColumn (ID,BizDataID,DataColumnID,Height,width,readonly,orderno,visibleInList,visibleInCard,OrderColumn,orderoption,ordernumber,listwidth,pagegroup,sumtocolumn,navigatecolumn,ordernoinlist,bizdefaultvalue,scancodeinput) values ('"+EscapeSql(newID)+"','"+EscapeSql(bizColumn.BizDataID)+"','"+EscapeSql(bizColumn.DataColumnID)+"',"+bizColumn.Height+","+bizColumn.Width+","+(bizColumn.ReadOnly?1:0)+","+bizColumn.OrderNo+","+(bizColumn.VisibleInList?1:0)+","+(bizColumn.VisibleInCard?1:0)+","+(bizColumn.OrderColumn?1:0)+",'"+EscapeSql(bizColumn.OrderOption)+"',"+bizColumn.OrderNumber+
				","+bizColumn.ListWidth+",'"+EscapeSql(bizColumn.PageGroup)+"','"+EscapeSql(bizColumn.SumToColumn)+"',"+(bizColumn.NavigateColumn?1:0)+","+bizColumn.OrderNoInList+",'"+EscapeSql(bizColumn.BizDefaultValue)+"',"+(bizColumn.ScanCodeInput?1:0)+")";
			try
			{
				// Both statements are passed together in array order: the delete, then the insert.
				DbAccess.Execute(sql);
				return newID;
			}
			catch
			{
				return "";
			}
		}
        /// <summary>
        /// Delegates to a BizInstance that is given this manager's context, and returns its answer
        /// unchanged.
        /// </summary>
        public bool ColumnHasRight(string bizColumnID,string dataColumnID)
        {
            BizInstance bizInstance = new BizInstance();
            bizInstance.SetContext(Context);
            return bizInstance.ColumnHasRight(bizColumnID,dataColumnID);
            
        }
		/// <summary>
		/// Writes every editable setting to the row whose id is bizColumn.ID, and returns false
		/// only if execution throws. An id that matches no row updates nothing and still returns
		/// true. When the column is hidden from the list, OrderOption is blanked on the passed
		/// object and the second statement removes the column's base_bizquerycolumn rows. Otherwise
		/// the second slot holds an empty string.
		/// </summary>
		public bool Update(BizColumn bizColumn)
		{
			string[] sql= new string[2];
			if (!bizColumn.VisibleInList) bizColumn.OrderOption="";
			sql[0]="UPDATE Base_BizColumn SET  height="+bizColumn.Height+", Width="+bizColumn.Width+",readonly="+(bizColumn.ReadOnly?1:0)+",VisibleInList="+(bizColumn.VisibleInList?1:0)+", VisibleInCard="+(bizColumn.VisibleInCard?1:0)+",orderno= "+bizColumn.OrderNo+",OrderColumn="+(bizColumn.OrderColumn?1:0)+",orderoption='"+EscapeSql(bizColumn.OrderOption)+"',ordernumber="+bizColumn.OrderNumber+",listwidth="+bizColumn.ListWidth+",pagegroup='"+EscapeSql(bizColumn.PageGroup)+"',sumtocolumn='"+EscapeSql(bizColumn.SumToColumn)+"',navigatecolumn="+(bizColumn.NavigateColumn?1:0)+",ordernoinlist="+bizColumn.OrderNoInList+",bizdefaultvalue='"+EscapeSql(bizColumn.BizDefaultValue)+"',scancodeinput="+(bizColumn.ScanCodeInput?1:0)+"  WHERE id='"+EscapeSql(bizColumn.ID)+"'";
			if (!bizColumn.VisibleInList) sql[1]="DELETE from base_bizquerycolumn where bizcolumnid ='"+EscapeSql(bizColumn.ID)+"'";
			else  sql[1]="";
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

        #region ??????
        /// <summary>
        /// Returns the settings of every data column of the form's entity, read once per bizDataID
        /// and then served from Pelleren.DataAccess.Context.Bcs. The query starts from all columns
        /// of the entity and left-joins Base_BizColumn for this form, so a column with no settings
        /// row still appears, with null settings that get the defaults below. Insert, Update and
        /// Delete do not refresh these stored lists.
        /// </summary>
        public IList<BizColumn> GetAll(string bizDataID)
        {
            // The shared dictionary is created on first use.
            if (Pelleren.DataAccess.Context.Bcs == null) Pelleren.DataAccess.Context.Bcs = new Dictionary<string, List<BizColumn>>();

            if (!Pelleren.DataAccess.Context.Bcs.ContainsKey(bizDataID))
            {
                List<BizColumn> bcs = new List<BizColumn>();

                // @id is used twice: to pick this form's settings in the join and to limit the
                // rows to the form's entity. Rows follow e.orderno, then DisplayNo, then the
                // column id.
                string queryString = "SELECT a.*,b.dataentitycode,b.dataentityname,c.datacolumncode as rscolumncode,d.datacolumncode as rsdisplaycolumncode,e.id,  e.readonly,visibleInList,visibleInCard,orderColumn,height,width,e.orderno,orderNumber,listWidth,orderoption,pagegroup,sumtocolumn,navigatecolumn,e.ordernoinlist,e.bizdefaultvalue,scancodeinput  FROM Base_DataColumn a left join base_dataentity b on a.rsentity=b.id left join base_datacolumn c on a.rscolumn=c.id left join base_datacolumn d on a.rsdisplaycolumn=d.id left join Base_BizColumn e on a.id=e.datacolumnid and bizDataID=@id  left join base_bizdata f on a.dataentityid=f.dataentityid where f.id=@id order by e.orderno,a.DisplayNo,a.id";
                ArrayList parameterList = new ArrayList();
                SqlParameter parameter;

                parameter = SqlCommon.CreateDataParameter("@id", bizDataID);

                parameterList.Add(parameter);

                DataSet dataSet = DbAccess.Query(queryString, parameterList);
                DataColumnManager dataColumnManager = new DataColumnManager();

                for (int i = 0; i < dataSet.Tables[0].Rows.Count; i++)
                {
                    DataRow myrow = dataSet.Tables[0].Rows[i];

                    // The data column part is built from the a.* and joined code columns of the
                    // same row.
                    DataColumn dataColumn = dataColumnManager.createDataColumn(myrow);
                    // A bit value renders as True or False, while a null from a missing settings
                    // row renders as an empty string and so reads as false.
                    bool readOnly = (myrow["readonly"].ToString() == "True");

                    // The true starting values are always overwritten inside the block, so a
                    // column with no settings row ends up hidden in both the list and the card.
                    bool visibleInList = true;
                    bool visibleInCard = true;
                    {
                        visibleInList = (myrow["visibleInList"].ToString() == "True");
                        visibleInCard = (myrow["visibleInCard"].ToString() == "True");
                    }
                    bool orderColumn = (myrow["orderColumn"].ToString() == "True");

                    // Each numeric setting keeps its default when the value is null (empty text).
                    // Otherwise the value is unboxed, so the stored type must match the cast
                    // exactly.
                    decimal height = decimal.Zero;
                    if (myrow["height"].ToString() != "") height = (decimal)myrow["height"];
                    decimal width = decimal.Zero;
                    if (myrow["width"].ToString() != "") width = (decimal)myrow["width"];
                    int orderNo = 0;
                    // A system column without a stored order gets 1000; a stored order, even 0,
                    // replaces it.
                    if (dataColumn.SysColumn) orderNo = 1000;
                    if (myrow["orderno"].ToString() != "") orderNo = (int)myrow["orderno"];
                    int orderNumber = 0;
                    if (myrow["orderNumber"].ToString() != "") orderNumber = (int)myrow["orderNumber"];
                    int listWidth = 0;
                    // List width defaults are layered: attachment columns start at 300, the two
                    // named columns at 60, and a stored width overrides both. Example: an
                    // attachment column with no settings row gets 300; with a stored 120 it gets
                    // 120.
                    if (dataColumn.IsAttach) listWidth = 300;
                    if (dataColumn.Name == "序号" || dataColumn.Name == "行号") listWidth = 60;
                    if (myrow["listWidth"].ToString() != "") listWidth = (int)myrow["listWidth"];
                    bool navigateColumn = (myrow["navigateColumn"].ToString() == "True");

                    int orderNoInList = 0;

                    if (myrow["orderNoInList"].ToString() != "") orderNoInList = (int)myrow["orderNoInList"];

                    // ID1 reads e.id, the settings-row id that follows a.id in the select list
                    // under a numbered name. ID reads the data column id from a.*.
                    BizColumn bizColumn = new BizColumn(myrow["ID1"].ToString(),
                                                                                        bizDataID,
                                                                                        myrow["ID"].ToString(),
                                                                                        height,
                                                                                        width,
                                                                                        orderNo,
                                                                                        readOnly,
                                                                                        visibleInList,
                                                                                        visibleInCard,
                                                                                        myrow["datacolumnname"].ToString(),
                                                                                        myrow["datacolumncode"].ToString(),
                                                                                        orderColumn,
                                                                                        myrow["orderoption"].ToString(),
                                                                                        orderNumber,
                                                                                        listWidth,
                                                                                        myrow["pagegroup"].ToString(),
                                                                                        dataColumn,
                                                                                        myrow["sumtocolumn"].ToString(),
                                                                                        navigateColumn,
                                                                                        orderNoInList,
                                                                                        SqlCommon.GetString(myrow["bizdefaultvalue"]),
                                SqlCommon.GetBool(myrow["scancodeinput"])
                                                                                        );
                    bcs.Add(bizColumn);
                }
                // Add throws on a key that is already present, so the key is checked again. If the
                // key exists, the list just built is discarded and the stored one is returned.
                if (!Pelleren.DataAccess.Context.Bcs.ContainsKey(bizDataID)) Pelleren.DataAccess.Context.Bcs.Add(bizDataID, bcs);
            }
            // A new list of Clone() results is returned, so adding, removing or reordering items
            // leaves the stored list unchanged.
            List<BizColumn> res = new List<BizColumn>();
            for (int i = 0; i < Pelleren.DataAccess.Context.Bcs[bizDataID].Count; i++) res.Add((BizColumn)Pelleren.DataAccess.Context.Bcs[bizDataID][i].Clone());


            return res;
        }
        #endregion
        #endregion

        #region ???????
        /// <summary>
        /// Loads one settings row by its Base_BizColumn id. Rows[0] throws when nothing matches.
        /// bizdataid is the form that owns the settings row.
        /// </summary>
        public BizColumn Get(string id)
        {
            // Unlike GetAll, this filters on e.id, takes the form from the settings row itself
            // (f.id as bizdataid) and does not restrict to one form's entity in the join.
            string queryString = "SELECT a.*,b.dataentitycode,b.dataentityname,c.datacolumncode as rscolumncode,d.datacolumncode as rsdisplaycolumncode,e.id,  e.readonly,visibleInList,visibleInCard,orderColumn,height,width,e.orderno,orderNumber,listWidth,orderoption,pagegroup,sumtocolumn,navigatecolumn,f.id as bizdataid,e.ordernoinlist,e.bizdefaultvalue,scancodeinput  FROM Base_DataColumn a left join base_dataentity b on a.rsentity=b.id left join base_datacolumn c on a.rscolumn=c.id left join base_datacolumn d on a.rsdisplaycolumn=d.id left join Base_BizColumn e on a.id=e.datacolumnid   left join base_bizdata f on e.bizdataid=f.id where e.id=@id order by e.orderno,a.DisplayNo,a.id";
            ArrayList parameterList = new ArrayList();
            SqlParameter parameter;

            parameter = SqlCommon.CreateDataParameter("@id", id);
            parameterList.Add(parameter);

            DataSet dataSet = DbAccess.Query(queryString, parameterList);
            DataColumnManager dataColumnManager = new DataColumnManager();
            DataRow myrow = dataSet.Tables[0].Rows[0];
            DataColumn dataColumn = dataColumnManager.createDataColumn(myrow);
            bool readOnly = (myrow["readonly"].ToString() == "True");

            bool visibleInList = true;
            bool visibleInCard = true;

            {
                visibleInList = (myrow["visibleInList"].ToString() == "True");
                visibleInCard = (myrow["visibleInCard"].ToString() == "True");
            }

            bool orderColumn = (myrow["orderColumn"].ToString() == "True");

            decimal height = decimal.Zero;
            if (myrow["height"].ToString() != "") height = (decimal)myrow["height"];
            decimal width = decimal.Zero;
            if (myrow["width"].ToString() != "") width = (decimal)myrow["width"];
            int orderNo = 0;
            // Order defaults match GetAll: 1000 for a system column unless a stored order exists.
            if (dataColumn.SysColumn) orderNo = 1000;
            if (myrow["orderno"].ToString() != "") orderNo = (int)myrow["orderno"];
            int orderNumber = 0;
            if (myrow["orderNumber"].ToString() != "") orderNumber = (int)myrow["orderNumber"];
            // Here list width has no attachment or named-column default, so a missing width stays
            // 0.
            int listWidth = 0;
            if (myrow["listWidth"].ToString() != "") listWidth = (int)myrow["listWidth"];
            bool navigateColumn = (myrow["navigateColumn"].ToString() == "True");
            int orderNoInList = 0;
            if (myrow["orderNoInList"].ToString() != "") orderNoInList = (int)myrow["orderNoInList"];
            BizColumn res = new BizColumn(myrow["ID1"].ToString(),
                                                                                  myrow["bizdataid"].ToString(),
                                                                                  myrow["ID"].ToString(),
                                                                                height,
                                                                                  width,
                                                                                  orderNo,
                                                                                  readOnly,
                                                                                  visibleInList,
                                                                                  visibleInCard,
                                                                                  myrow["datacolumnname"].ToString(),
                                                                                  myrow["datacolumncode"].ToString(),
                                                                                  orderColumn,
                                                                                    myrow["orderoption"].ToString(),
                                                                                  orderNumber,
                                                                                  listWidth,
                                                                                  myrow["pagegroup"].ToString(),
                                                                                  dataColumn,
                                                                                  myrow["sumtocolumn"].ToString(),
                                                                                  navigateColumn,
                                                                                  orderNoInList,
                                SqlCommon.GetString(myrow["bizdefaultvalue"]),
                                SqlCommon.GetBool(myrow["scancodeinput"])
                                );

            return res;
        }
        #endregion
        /// <summary>
        /// This check and the two below return an empty string for every argument.
        /// </summary>
        public string CheckAdd(BizColumn bizColumn)
        {
            return "";
        }
        public string CheckUpdate(BizColumn bizColumn)
        {
            return "";
        }
        public string CheckDelete(string id)
        {
            return "";
        }

        /// <summary>
        /// Asks sqlCommon for the next Base_BizColumn.ID under the TableNameSerial rule, passing
        /// null as the last argument.
        /// </summary>
        private  string NewID()
        {
            return sqlCommon.NewIDByRule("Base_BizColumn",
                "ID",
                IncreaseRules.TableNameSerial,
                null);
        }
        /// <summary>
        /// Deletes one settings row by id and returns false only when execution throws, so an id
        /// that matches nothing still gives true. Related base_bizquerycolumn rows and the Bcs
        /// lists are left as they are.
        /// </summary>
        public bool Delete(string id)
        {
            string queryString = "DELETE FROM Base_BizColumn WHERE id=@id";

            try
            {
                ArrayList parameterList = new ArrayList();

                parameterList.Add(SqlCommon.CreateDataParameter("id", id));
                DbAccess.Execute(queryString, parameterList);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes every settings row of one form, with the same true/false rule as Delete.
        /// </summary>
        public bool DeleteAll(string bizDataID)
        {
            string queryString = "DELETE FROM Base_BizColumn WHERE bizdataid=@bizDataID";

            try
            {
                ArrayList parameterList = new ArrayList();

                parameterList.Add(SqlCommon.CreateDataParameter("bizDataID", bizDataID));
                DbAccess.Execute(queryString, parameterList);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Finds the forms of an entity and returns the columns of one of them. With a single form,
        /// that form is used. With several, the last one marked IsPrimary wins, because the loop
        /// does not stop at the first match. With no forms, or several forms and none primary, the
        /// result is an empty list.
        /// </summary>
        public IList<BizColumn> GetPrimaryEntityColumn(string bizEntityID)
        {
            BizDataManager bizDataManager = new BizDataManager();
            IList<BizData> bizDatas = bizDataManager.GetAll(bizEntityID);
            IList<BizColumn> bizColumns = new List<BizColumn>();
            BizColumnManager bizColumnManager = new BizColumnManager();
            if (bizDatas.Count == 1)
            {
                bizColumns = bizColumnManager.GetAll(bizDatas[0].ID);
            }
            if (bizDatas.Count > 1)
            {
                for (int xx = 0; xx < bizDatas.Count; xx++)
                {
                    if (bizDatas[xx].IsPrimary)
                    {
                        bizColumns = bizColumnManager.GetAll(bizDatas[xx].ID);
                    }
                }
            }

            return bizColumns;
        }

   

        #region ??????
        /// <summary>
        /// Builds one user's list layout for a form, with no caching. Visibility and order come
        /// from that user's Base_BizColumnCustom row. Card settings, sizes and options are fixed at
        /// zero, false or empty. Visible columns sort first because of g.visibleinlist desc.
        /// </summary>
        public IList<BizColumn> GetAll(string bizDataID,string userID)
        {
            List<BizColumn> bcs = new List<BizColumn>();
            string queryString = "SELECT a.*,b.dataentitycode,b.dataentityname,c.datacolumncode as rscolumncode,d.datacolumncode as rsdisplaycolumncode,e.id,  g.visibleInList,g.orderno,e.ordernoinlist,e.ordercolumn,e.ordernumber,e.bizdefaultvalue,scancodeinput  FROM Base_DataColumn a left join base_dataentity b on a.rsentity=b.id left join base_datacolumn c on a.rscolumn=c.id left join base_datacolumn d on a.rsdisplaycolumn=d.id left join Base_BizColumn e on a.id=e.datacolumnid and bizDataID=@id   left join base_bizdata f on a.dataentityid=f.dataentityid left join base_bizcolumncustom g on e.bizdataid=g.bizdataid and e.datacolumnid=g.datacolumnid and g.userid=@userID where f.id=@id   order by g.visibleinlist desc,g.orderno,e.orderno,a.DisplayNo,a.id";
            ArrayList parameterList = new ArrayList();

            parameterList.Add(SqlCommon.CreateDataParameter("@id", bizDataID));
            parameterList.Add(SqlCommon.CreateDataParameter("@userID", userID));


            DataSet dataSet = DbAccess.Query(queryString, parameterList);
            DataColumnManager dataColumnManager = new DataColumnManager();

            for (int i = 0; i < dataSet.Tables[0].Rows.Count; i++)
            {
                DataRow myrow = dataSet.Tables[0].Rows[i];

                DataColumn dataColumn = dataColumnManager.createDataColumn(myrow);

                bool visibleInList = true;

                {
                    // A column with no custom row for the user gives a null here, so it counts as
                    // hidden.
                    visibleInList = (myrow["visibleInList"].ToString() == "True");

                }

                // Order defaults to 50, or 1000 for a system column, and a custom order replaces
                // either.
                int orderNo = 50;
                if (dataColumn.SysColumn) orderNo = 1000;
                if (myrow["orderno"].ToString() != "") orderNo = (int)myrow["orderno"];

                int orderNoInList = 0;

                if (myrow["orderNoInList"].ToString() != "") orderNoInList = (int)myrow["orderNoInList"];
                // The value read above is always replaced: a visible column takes its order as its
                // list position, and a hidden one gets 0. Example: a visible column with custom
                // order 3 gets OrderNo 3 and OrderNoInList 3; a column without a custom row gets
                // OrderNo 50 and OrderNoInList 0.
                if (visibleInList) orderNoInList = orderNo;
                else orderNoInList = 0;
                bool orderColumn = (myrow["orderColumn"].ToString() == "True");
                BizColumn bizColumn = new BizColumn(myrow["ID1"].ToString(),
                                                                                    bizDataID,
                                                                                    myrow["ID"].ToString(),
                                                                                decimal.Zero,
                                                                                  decimal.Zero,
                                                                                  orderNo,
                                                                                  false,
                                                                                  visibleInList,
                                                                                  false,
                                                                                  myrow["datacolumnname"].ToString(),
                                                                                  myrow["datacolumncode"].ToString(),
                                                                                  orderColumn,
                                                                                    "",
                                                                                  0,
                                                                                  0,
                                                                                  "",
                                                                                  dataColumn,
                                                                                  "",
                                                                                  false,
                                                                                  orderNoInList,
                                SqlCommon.GetString(myrow["bizdefaultvalue"]),
                                SqlCommon.GetBool(myrow["scancodeinput"])
                            );

                bcs.Add(bizColumn);
            }

            return bcs;
        }
        #endregion


        /// <summary>
        /// Replaces a user's saved layout. The delete is keyed by the bizDataID argument, while
        /// each inserted row takes BizDataID from its own BizColumn. Statements run one by one
        /// without a catch, so an exception propagates to the caller; otherwise the result is true.
        /// An empty list just clears the layout.
        /// </summary>
        public bool SaveCustom(String bizDataID, List<BizColumn> bizColumns, String userID, String bizEntityID)
        {
            DbAccess.Execute(
                "Delete from Base_BizColumnCustom where bizdataid='"+EscapeSql(bizDataID)+"' and userid='"+EscapeSql(userID)+"' and bizentityid='"+EscapeSql(bizEntityID)+"'"
            );
            // The first id comes from sqlCommon.NewID, and each later row advances it with NextID.
            string newID =sqlCommon.NewID("Base_BizColumnCustom");
            foreach( BizColumn bizColumn in bizColumns)
            {
                DbAccess.Execute(
                    "INSERT INTO Base_BizColumnCustom (ID,BizDataID,DataColumnID,orderno,visibleInList,userid,bizentityid) values ('"+
                    EscapeSql(newID)  + "','" +
                    EscapeSql(bizColumn.BizDataID)  + "','" +
                    EscapeSql(bizColumn.DataColumnID)  + "'," +
                    bizColumn.OrderNo + "," +
                    (bizColumn.VisibleInList ? 1 : 0) + ",'" +
                    EscapeSql(userID) +"','"+
                    EscapeSql(bizEntityID)+ "')"
                );
                // Each row needs its own id, so the next one is derived from the one just used.
                newID=sqlCommon.NextID(newID);
            }
            return true;
        }

        
        /// <summary>
        /// True when the user has at least one custom row for the entity, on any of its forms.
        /// </summary>
        public bool HasCustomColumn(string BizEntityID, string userID)
        {
            string queryString = "SELECT id from Base_BizColumnCustom a  where bizentityid=@BizEntityID and  userid=@userID";

            ArrayList parameterList = new ArrayList();

            parameterList.Add(SqlCommon.CreateDataParameter("userID", userID));
            parameterList.Add(SqlCommon.CreateDataParameter("BizEntityID", BizEntityID));


            DataSet dataSet = DbAccess.Query(queryString, parameterList);
            if (dataSet.Tables[0].Rows.Count > 0) return true;
            else return false;
        }

        /// <summary>
        /// Clears the user's custom rows on every form whose Base_BizData row belongs to the
        /// entity. The match goes through BizDataID, not the bizentityid column that SaveCustom
        /// stores. Returns true, and any exception from execution propagates.
        /// </summary>
        public bool DeleteCustom(String bizEntityID, String userID)
        {
            string queryString = "delete from Base_BizColumnCustom where BizDataID in (select id from Base_BizData where BizEntityID=@bizEntityID) and userid=@userID";

            ArrayList parameterList = new ArrayList();

            parameterList.Add(SqlCommon.CreateDataParameter("userID", userID));
            parameterList.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));

            DbAccess.Execute(queryString, parameterList);
            return true;
        }

        /// <summary>
        /// Returns the user's custom rows for an entity as bare BizColumn objects that carry only
        /// DataColumnID, VisibleInList, ID and a position. OrderNo is renumbered from 0 in stored
        /// order, so stored orders 5, 9 and 12 become 0, 1 and 2.
        /// </summary>
        public IList<BizColumn> GetCustom(string bizEntityID, string userID)
        {
            List<BizColumn> bizColumns=new List<BizColumn>();
            string queryString = "SELECT * from Base_BizColumnCustom  where bizentityid=@bizEntityID and  userid=@userID order by orderno";

            ArrayList parameterList = new ArrayList();

            parameterList.Add(SqlCommon.CreateDataParameter("userID", userID));
            parameterList.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));

            DataSet dataSet = DbAccess.Query(queryString, parameterList);
            int orderNoInList = 0;
            foreach (DataRow row in dataSet.Tables[0].Rows)
            {
                BizColumn bizColumn = new BizColumn();
                bizColumn.DataColumnID = row["DataColumnID"].ToString();
                bizColumn.OrderNo = orderNoInList;
                // The unboxing cast needs the value to be a non-null bit.
                bizColumn.VisibleInList = (bool)row["VisibleInList"];
                bizColumn.ID =row["id"].ToString();
                bizColumns.Add(bizColumn);
                orderNoInList++;
            }


            return bizColumns;
        }


        /// <summary>
        /// On first call this loads all non-empty defaults into the shared Context, keyed as
        /// "BizEntityID_DataColumnID". Later changes are not seen. For a duplicate key the last
        /// row read wins.
        /// </summary>
        public string GetBizDefaultValue(string beid,string dcid)
        {
            if (Pelleren.DataAccess.Context.BizDefaultValue == null)
            {
                Pelleren.DataAccess.Context.BizDefaultValue = new Dictionary<string, string>();
            // Keys are built in SQL from the entity and column ids, so the lookup below needs only
            // one string.
            string queryString = "select BizEntityID +  '_'+ DataColumnID , bizdefaultvalue  from Base_BizColumn a left join Base_BizData b on a.BizDataID=b.ID  where bizdefaultvalue<>''";

            DataSet dataSet = DbAccess.Query(queryString);
            // The indexer overwrites an existing key instead of throwing.
            foreach (DataRow row in dataSet.Tables[0].Rows)  Pelleren.DataAccess.Context.BizDefaultValue[SqlCommon.GetString(row[0])] = SqlCommon.GetString(row[1]);
            }
            if (Pelleren.DataAccess.Context.BizDefaultValue.ContainsKey(beid + "_" + dcid)) return Pelleren.DataAccess.Context.BizDefaultValue[beid + "_" + dcid];
            else return "";
        }
        /// <summary>
        /// Runs the same query as GetBizDefaultValue on every call and returns each row as a
        /// NameValue, keeping duplicate keys as separate items in query order. Nothing is kept
        /// between calls.
        /// </summary>
        public List<NameValue> GetBizDefaultValues()
        {
            string queryString = "select BizEntityID +  '_'+ DataColumnID , bizdefaultvalue  from Base_BizColumn a left join Base_BizData b on a.BizDataID=b.ID  where bizdefaultvalue<>''";

            DataSet dataSet = DbAccess.Query(queryString);
            List<NameValue> nvs = new List<NameValue>();
            foreach (DataRow row in dataSet.Tables[0].Rows)
            {
                NameValue nv = new NameValue();
                nv.Name = SqlCommon.GetString(row[0]);
                nv.Value = SqlCommon.GetString(row[1]);
                nvs.Add(nv);
            }
            return nvs;
        }
    }
}
