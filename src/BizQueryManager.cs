/*
 * Stores and reads business query settings (output columns, joins between data entities, join
 * column pairs and query parameters) in the Base_BizQuery tables, and turns them into report SQL.
 * The CRUD methods build SQL text from quote-doubled literals or SqlParameter objects, and they
 * report failure as an empty string or false instead of throwing. GetQueryData assembles and runs
 * the report query, then adds subtotal, tree and grand-total rows through a per-user temporary
 * table. GetCondition and GetColumnCodesByNames build its WHERE text. SetContext should be called
 * first so that login placeholders and the temp table name use the current user.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text;
using Pelleren.DatabaseProvider;
using System.Data;
using System.Data.SqlClient;
using Pelleren.DataAccess;
using DataColumn = Pelleren.DataAccess.DataColumn;

namespace Pelleren.SqlServer
{
	public class BizQueryManager:IBizQueryManager
	{
		/// <summary>
		/// Starts as an empty context; SetContext replaces it. It supplies the user ID for the temp
		/// table name in GetQueryData, the login placeholders in GetColumnCodesByNames, and the
		/// context handed to BizInstance in GetCondition.
		/// </summary>
		private CurrentContext Context = new CurrentContext();
		/// <summary>
		/// Generates new IDs through NewIDByRule. It receives the same context as this class, so it
		/// must be updated together with Context.
		/// </summary>
		private SqlCommon sqlCommon = new SqlCommon();
         /// <summary>
        /// 设置当前上下文信息
        /// </summary>
        /// <param name="Context">当前上下文信息</param>
        public void SetContext(CurrentContext Context)
        {
            // Both assignments are needed: this object and its SqlCommon helper must see the same
            // user. Otherwise IDs and condition placeholders would come from different contexts.
            this.Context = Context;
            sqlCommon.SetContext(Context);

        }

        /// <summary>
        /// Makes a value fit inside a single-quoted SQL literal by doubling each quote, so O'Brien
        /// becomes O''Brien. Null becomes an empty string, which makes a null property store as ''
        /// rather than NULL.
        /// </summary>
        private static string SqlEscape(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Inserts a query column and returns its new ID, or "" if any statement throws. If a
        /// column with the same entity and business column already exists, the first statement
        /// deletes it, so a repeated insert replaces the row instead of duplicating it.
        /// </summary>
        public string InsertBizQueryColumn(BizQueryColumn bizQueryColumn)                  //插入一条记录
        {
            // The ID is generated before the insert runs, so a failed insert still uses up a value
            // from the ID rule.
            string ID = NewID("Base_BizQueryColumn");
            string[] sqls=new string[2];
            // A null BizColumnID also passes this test. SqlEscape then turns it into '', so the
            // delete targets rows with an empty bizcolumnid.
            if (bizQueryColumn.BizColumnID != "")
                sqls[0] = "delete from Base_BizQueryColumn where bizentityid='" + SqlEscape(bizQueryColumn.BizEntityID) + "' and  bizcolumnid='" + SqlEscape(bizQueryColumn.BizColumnID) + "'";
            else
                sqls[0] = "";
            // The expression is escaped in place on the caller's object, which is why it is
            // concatenated below without SqlEscape. After the call, the object holds the
            // quote-doubled text.
            if (bizQueryColumn.ComputeExpression != null)
                bizQueryColumn.ComputeExpression = bizQueryColumn.ComputeExpression.Replace("'", "''");

            // Booleans are stored as 1 or 0, and ListDrill as its enum integer. OrderNo is written
            // unquoted, as a number.
            sqls[1] = "INSERT INTO Base_BizQueryColumn (ID,bizcolumnid,BizEntityid,outname,func,orderoption,orderno,computecolumn,computeexpression,displaytype,usedrill,mergerow,subtotal,treedisplay,listdrill,drillbizentityid) values ('" + ID + "','" + SqlEscape(bizQueryColumn.BizColumnID) + "','" + SqlEscape(bizQueryColumn.BizEntityID) + "','" + SqlEscape(bizQueryColumn.Name) + "','" + SqlEscape(bizQueryColumn.Func) + "','" + SqlEscape(bizQueryColumn.OrderOption) + "'," + bizQueryColumn.OrderNo
                   + "," + (bizQueryColumn.ComputeColumn ? 1 : 0) + ",'" + bizQueryColumn.ComputeExpression + "','" + SqlEscape(bizQueryColumn.DisplayType) + "'," + (bizQueryColumn.UseDrill ? 1 : 0) + "," + (bizQueryColumn.MergeRow ? 1 : 0) + "," + (bizQueryColumn.SubTotal ? 1 : 0) + "," + (bizQueryColumn.TreeDisplay ? 1 : 0) + "," + (int)bizQueryColumn.ListDrill + ",'" + SqlEscape(bizQueryColumn.DrillBizEntityID) + "')";
            try
            {
                // Both statements go to Execute together, with the delete first.
                DbAccess.Execute(sqls);
                return ID;
            }
            catch
            {
                return "";
            }

        }

        /// <summary>
        /// Rewrites every editable field of the row with the given ID and returns false if the
        /// statement throws. The caller's ComputeExpression is escaped in place here too. The
        /// update does not check that a row exists, so an unknown ID still returns true.
        /// </summary>
        public bool UpdateBizQueryColumn(BizQueryColumn bizQueryColumn)
        {
            if (bizQueryColumn.ComputeExpression != null)
                bizQueryColumn.ComputeExpression = bizQueryColumn.ComputeExpression.Replace("'", "''");

            string sql = "UPDATE Base_BizQueryColumn set  outname='" + SqlEscape(bizQueryColumn.Name) + "',func='" + SqlEscape(bizQueryColumn.Func) + "',orderoption='" + SqlEscape(bizQueryColumn.OrderOption) + "',orderno="+bizQueryColumn.OrderNo
                + ",ComputeColumn=" + (bizQueryColumn.ComputeColumn ? 1 : 0) + ",ComputeExpression='" + bizQueryColumn.ComputeExpression + "',DisplayType='" + SqlEscape(bizQueryColumn.DisplayType) + "',usedrill=" + (bizQueryColumn.UseDrill ? 1 : 0) + ",mergerow=" + (bizQueryColumn.MergeRow ? 1 : 0) + ",SubTotal=" + (bizQueryColumn.SubTotal ? 1 : 0) + ",TreeDisplay=" + (bizQueryColumn.TreeDisplay ? 1 : 0) + ",listdrill=" + (int)bizQueryColumn.ListDrill+",drillbizentityid='"+SqlEscape(bizQueryColumn.DrillBizEntityID)+"' where id='" + SqlEscape(bizQueryColumn.ID) + "'";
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
        /// Returns the columns shown in the report list for an entity, ordered by orderno, with
        /// each row mapped through CreateBizQueryColumn. A row is kept if it is visible in the list
        /// or is a computed column. String2 and String3 columns are dropped unless they are
        /// computed.
        /// </summary>
        public IList<BizQueryColumn> GetAllBizQueryColumn(string bizEntityID)                                //得到所有记录
        {
            List<BizQueryColumn> list = new List<BizQueryColumn>();
            // When outname is null, the SQL falls back to the data column name. The left joins
            // keep computed columns that have no business column; for them e.datatype is NULL, so
            // only the computecolumn=1 branch keeps them.
            string sql = "SELECT a.id,dataentityname,datacolumnname,b.id as bizcolumnid,(case when outname is null then datacolumnname else outname end) as outname,func,a.orderoption ,c.bizentityid,a.orderno,computecolumn,computeexpression,displaytype,usedrill,b.listwidth,mergerow,subtotal,treedisplay,listdrill,drillbizentityid,e.DataType FROM Base_BizQueryColumn a left join Base_bizcolumn b on b.id=a.bizcolumnid  left join base_bizdata c on b.bizdataid=c.id left join base_dataentity d on c.dataentityid=d.id  left join base_datacolumn e on b.datacolumnid=e.id where a.bizentityid='" + SqlEscape(bizEntityID) + "'  and (visibleinlist=1 or computecolumn=1) and ((e.datatype<>"
                + ((int)DataTypes.String2).ToString()+" and e.datatype<>"+((int)DataTypes.String3).ToString()+  ") or computecolumn=1) order by a.orderno " ;
            DataSet ds = DbAccess.Query(sql);
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow dr = ds.Tables[0].Rows[i];
                list.Add(CreateBizQueryColumn(dr));

            }
            return list;
        }

        /// <summary>
        /// Tells whether any query column refers to the given business column. This uses a
        /// SqlParameter rather than an escaped literal.
        /// </summary>
        public bool hasDefineBizColumn(string bizColumnID)
        {
             string sql = "SELECT * from Base_BizQueryColumn where bizcolumnid=@id ";
            SqlParameter parameter = SqlCommon.CreateDataParameter("@id", bizColumnID);
            ArrayList parameters = new ArrayList();
            parameters.Add(parameter);

            DataSet ds = DbAccess.Query(sql, parameters);
            if (ds.Tables[0].Rows.Count > 0)
                return true;
            else
                return false;
                     
        }

        /// <summary>
        /// Maps one row from the joined column query into a BizQueryColumn. The row must contain
        /// every column named here, including listWidth and DataType, or the indexer throws.
        /// </summary>
        private BizQueryColumn CreateBizQueryColumn(DataRow dr)
        {
            BizQueryColumn bizQueryColumn = new BizQueryColumn();

            // bizcolumnid is aliased from b.id in the query, so it is empty when the left join
            // found no business column.
            bizQueryColumn.BizColumnID = dr["bizcolumnid"].ToString();
            bizQueryColumn.BizEntityID = dr["bizentityid"].ToString();
            bizQueryColumn.DataColumnName = dr["datacolumnname"].ToString();
            bizQueryColumn.DataEntityName = dr["dataentityname"].ToString();
            bizQueryColumn.Func = dr["func"].ToString();
            bizQueryColumn.ID = dr["id"].ToString();
            bizQueryColumn.Name = dr["outname"].ToString();
            bizQueryColumn.OrderOption = dr["OrderOption"].ToString();
            int orderNo = 0;
            // DBNull prints as "", so a missing order number becomes 0. Any other value is unboxed
            // as int, so the column must be a SQL int; a bigint or decimal would throw
            // InvalidCastException.
            if (dr["orderno"].ToString() != "") orderNo = (int)dr["orderno"];
            bizQueryColumn.OrderNo = orderNo;

            // Bit columns print as "True" or "False", so comparing the text with "True" gives the
            // flag. DBNull prints as "" and therefore reads as false.
            bizQueryColumn.ComputeColumn = dr["computecolumn"].ToString() == "True" ? true : false;
            bizQueryColumn.ComputeExpression = dr["ComputeExpression"].ToString();
            bizQueryColumn.DisplayType = dr["displaytype"].ToString();
            bizQueryColumn.UseDrill = dr["UseDrill"].ToString() == "True" ? true : false;
            bizQueryColumn.MergeRow = dr["MergeRow"].ToString() == "True" ? true : false;
            bizQueryColumn.SubTotal = dr["SubTotal"].ToString() == "True" ? true : false;
            bizQueryColumn.TreeDisplay = dr["TreeDisplay"].ToString() == "True" ? true : false;
            // The ListDrill cast is skipped for NULL, so the property keeps its default value.
            if (dr["ListDrill"] != DBNull.Value)
            bizQueryColumn.ListDrill = (ListDrillOption)dr["ListDrill"];
            bizQueryColumn.DrillBizEntityID = dr["DrillBizEntityID"].ToString();

            
            // A computed column is not tied to a stored business column, so its business column ID
            // is cleared even when the join returned one.
            if (bizQueryColumn.ComputeColumn) bizQueryColumn.BizColumnID = "";
            int listWidth = 0;
            // Same pattern as orderno: an empty value means 0, and anything else must be a boxed
            // int.
            if (dr["listWidth"].ToString() != "")  listWidth = (int)dr["listWidth"];
                bizQueryColumn.ListWidth = listWidth;
            // DataType comes from the data column join and is NULL for computed columns, so it is
            // left at its default in that case.
            if (dr["DataType"] != DBNull.Value)
                bizQueryColumn.DataType = (DataTypes)dr["DataType"];
            return bizQueryColumn;
        }

        /// <summary>
        /// Loads one query column by its own ID with the same join as GetAllBizQueryColumn, but
        /// without the visibility and type filters. An unknown ID gives no row, and Rows[0] throws.
        /// </summary>
        public BizQueryColumn GetBizQueryColumn(string id)
        {
            string sql = "SELECT a.id,dataentityname,datacolumnname,b.id as bizcolumnid,(case when outname is null then datacolumnname else outname end) as outname,func,a.orderoption ,c.bizentityid,a.orderno,computecolumn,computeexpression,displaytype,usedrill,b.listwidth,mergerow,subtotal,treedisplay,listdrill,drillbizentityid,e.DataType FROM Base_BizQueryColumn a left join Base_bizcolumn b on b.id=a.bizcolumnid  left join base_bizdata c on b.bizdataid=c.id left join base_dataentity d on c.dataentityid=d.id  left join base_datacolumn e on b.datacolumnid=e.id where a.id='" + SqlEscape(id) + "'";
            DataSet ds = DbAccess.Query(sql);
            DataRow dr = ds.Tables[0].Rows[0];
            return CreateBizQueryColumn(dr);
        }

        

        /// <summary>
        /// Deletes one query column by ID. It returns true even when no row matched, and false only
        /// when the statement throws.
        /// </summary>
        public bool DeleteBizQueryColumn(string id)
        {
            string sql = "DELETE FROM Base_BizQueryColumn WHERE id='" + SqlEscape(id) + "'";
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
        /// Deletes every query column of an entity and reports only whether the statement threw.
        /// </summary>
        public bool DeleteAllBizQueryColumn(string bizEntityID)
        {
            string sql = "DELETE FROM Base_BizQueryColumn WHERE bizEntityID='" + SqlEscape(bizEntityID) + "'";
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
        /// All IDs come from the shared rule in SqlCommon, using the table name and its ID column.
        /// The insert methods call this before they build their SQL.
        /// </summary>
        private string NewID(string tableName)                                                     //从数据序列中更新并得到一个新的ID
        {
            return sqlCommon.NewIDByRule(tableName, "ID");
        }

        /// <summary>
        /// Stores a join between a main and a related data entity and returns the new ID, or "" on
        /// failure. CheckDataRelation is the separate validation step and is not called here.
        /// </summary>
        public string InsertDataRelation(BizQueryDataRelation bizQueryDataRelation)                  //插入一条记录
        {
            string ID = NewID("Base_BizQueryDataRelation");
            string sql = "INSERT INTO Base_BizQueryDataRelation (ID,maindata,relationdata,joinrelation,bizentityid) values ('" + ID + "','" + SqlEscape(bizQueryDataRelation.MainData) + "','" + SqlEscape(bizQueryDataRelation.RelationData) + "','" + SqlEscape(bizQueryDataRelation.JoinRelation) + "','" + SqlEscape(bizQueryDataRelation.BizEntityID) + "')";
            try
            {
                DbAccess.Execute(sql);
                return ID;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Rewrites the join fields of an existing relation and returns the ID taken from the
        /// input, or "" if the update throws.
        /// </summary>
        public string UpdateDataRelation(BizQueryDataRelation bizQueryDataRelation)
        {
            string ID = bizQueryDataRelation.ID;
            string sql = "update Base_BizQueryDataRelation set  maindata='" + SqlEscape(bizQueryDataRelation.MainData) + "',relationdata='" + SqlEscape(bizQueryDataRelation.RelationData) + "',joinrelation='" + SqlEscape(bizQueryDataRelation.JoinRelation) + "',bizentityid='" + SqlEscape(bizQueryDataRelation.BizEntityID) + "' where id='" + SqlEscape(ID) + "'";
            try
            {
                DbAccess.Execute(sql);
                return ID;
            }
            catch
            {
                return "";
            }

        }

        /// <summary>
        /// Validates a data relation and returns an error message, or "" when it can be saved. Both
        /// entities must be set and must differ. The pair must also be new in either direction: if
        /// A→B exists, B→A is rejected as well.
        /// </summary>
        public string CheckDataRelation(BizQueryDataRelation bizQueryDataRelation)
        {
            if (string.IsNullOrEmpty(bizQueryDataRelation.MainData))
            {
                return "主实体不能空！";
            }
            else if (string.IsNullOrEmpty(bizQueryDataRelation.RelationData))
            {
                return "从实体不能空！";
            }
            else if (bizQueryDataRelation.MainData == bizQueryDataRelation.RelationData )
            {
                return "主实体与从实体不能相同！";
            }
            string sql = "SELECT * from base_bizquerydatarelation where maindata='" + SqlEscape(bizQueryDataRelation.MainData) + "' and relationdata='" + SqlEscape(bizQueryDataRelation.RelationData) + "' and bizentityid='" + SqlEscape(bizQueryDataRelation.BizEntityID) + "'";
            DataSet ds = DbAccess.Query(sql);
            if (ds.Tables[0].Rows.Count > 0)
                return "该主从关系已经定义过!";
            else
            {
                // Second lookup with the entities swapped, so the reverse join counts as a
                // duplicate.
                sql = "SELECT * from base_bizquerydatarelation where maindata='" + SqlEscape(bizQueryDataRelation.RelationData) + "' and relationdata='" + SqlEscape(bizQueryDataRelation.MainData) + "' and bizentityid='" + SqlEscape(bizQueryDataRelation.BizEntityID) + "'";
                ds = DbAccess.Query(sql);
                if (ds.Tables[0].Rows.Count > 0)
                    return "该主从关系已经定义过!";
                else
                    return "";
            }
           
        }

        /// <summary>
        /// Lists an entity's data relations in ID order, with the display names of both entities
        /// taken from Base_DataEntity. Only the fields assigned below are filled on each item.
        /// </summary>
        public IList<BizQueryDataRelation> GetAllBizQueryDataRelation(string bizEntityID)                                //得到所有记录
        {
            List<BizQueryDataRelation> list = new List<BizQueryDataRelation>();
            string sql = "SELECT a.*,b.dataentityname as maindataname,c.dataentityname as relationdataname FROM Base_BizQueryDataRelation a left join Base_DataEntity b on a.maindata=b.id  left join Base_DataEntity c on a.relationdata=c.id   where bizentityid='" + SqlEscape(bizEntityID) + "' order by a.id ";
            DataSet ds = DbAccess.Query(sql);
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {

                DataRow dr = ds.Tables[0].Rows[i];
                BizQueryDataRelation config = new BizQueryDataRelation();
                config.ID = dr["id"].ToString();
                config.JoinRelation = dr["JoinRelation"].ToString();
                config.MainData = dr["MainData"].ToString();
                config.MainDataName = dr["maindataname"].ToString();
                config.RelationData = dr["relationdata"].ToString();
                config.RelationDataName = dr["RelationDataName"].ToString();

                
                list.Add(config);

            }
            return list;
        }

        /// <summary>
        /// Loads one data relation with entity names. An unknown ID gives an empty table, and
        /// Rows[0] throws.
        /// </summary>
        public BizQueryDataRelation GetBizQueryDataRelation(string id)
        {
            string sql = "SELECT a.*,b.dataentityname as maindataname,c.dataentityname as relationdataname FROM Base_BizQueryDataRelation a left join Base_DataEntity b on a.maindata=b.id  left join Base_DataEntity c on a.relationdata=c.id   where a.id='" + SqlEscape(id) + "'";

            DataSet ds = DbAccess.Query(sql);
            DataRow dr = ds.Tables[0].Rows[0];

                BizQueryDataRelation config = new BizQueryDataRelation();
                config.ID = dr["id"].ToString();
                config.JoinRelation = dr["JoinRelation"].ToString();
                config.MainData = dr["MainData"].ToString();
                config.MainDataName = dr["maindataname"].ToString();
                config.RelationData = dr["relationdata"].ToString();
                config.RelationDataName = dr["RelationDataName"].ToString();

                return config;
                
        }

        /// <summary>
        /// Deletes a data relation and, in the second statement, the column pairs that belong to
        /// it, so no pairs are left pointing at a missing relation.
        /// </summary>
        public bool DeleteBizDataRelation(string id)
        {
            string[] sqls = new string[2];
            sqls[0] = "DELETE FROM Base_BizQueryDataRelation WHERE id='" + SqlEscape(id) + "'";
            sqls[1] = "DELETE FROM Base_BizQueryColumnRelation WHERE bizquerydatarelationid='" + SqlEscape(id)+"'";
            try
            {
                DbAccess.Execute(sqls);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears all data relations and all column pairs of an entity, in the same two-statement
        /// form as DeleteBizDataRelation.
        /// </summary>
        public bool DeleteAllBizDataRelation(string bizEntityID)
        {
            string[] sqls = new string[2];
            sqls[0] = "DELETE FROM Base_BizQueryDataRelation  WHERE bizEntityID='" + SqlEscape(bizEntityID) + "'";
            sqls[1] = "DELETE FROM Base_BizQueryColumnRelation WHERE bizEntityID='" + SqlEscape(bizEntityID) + "'";
            try
            {
                DbAccess.Execute(sqls);
                return true;
            }
            catch
            {
                return false;
            }

        }



        /// <summary>
        /// Stores one pair of join columns under a data relation and returns the new ID, or "" if
        /// the insert throws.
        /// </summary>
        public string InsertColumnRelation(BizQueryColumnRelation bizQueryColumnRelation)                  //插入一条记录
        {
            string ID = NewID("Base_BizQueryColumnRelation");
            string sql = "INSERT INTO Base_BizQueryColumnRelation (ID,maincolumn,relationcolumn,relation,bizquerydatarelationid,bizentityid) values ('" + ID + "','" + SqlEscape(bizQueryColumnRelation.MainColumn) + "','" + SqlEscape(bizQueryColumnRelation.RelationColumn) + "','" + SqlEscape(bizQueryColumnRelation.Relation) + "','" + SqlEscape(bizQueryColumnRelation.BizQueryDataRelationID) + "','" + SqlEscape(bizQueryColumnRelation.BizEntityID) + "')";
            try
            {
                DbAccess.Execute(sql);
                return ID;
            }
            catch
            {
                return "";
            }

           
        }

        /// <summary>
        /// Validates a column pair and returns a message, or "" when it can be saved. Main column,
        /// related column and relation operator are required. Duplicates are looked up only in the
        /// given order and across the whole entity, not per data relation.
        /// </summary>
        public string CheckColumnRelation(BizQueryColumnRelation bizQueryColumnRelation)
        {
            if (string.IsNullOrEmpty(bizQueryColumnRelation.MainColumn))
            {
                return "主实体列不能空！";
            }
            else if (string.IsNullOrEmpty(bizQueryColumnRelation.RelationColumn))
            {
                return "从实体列不能空！";
            }
            else if (string.IsNullOrEmpty(bizQueryColumnRelation.Relation))
            {
                return "关联关系不能空！";
            }
           


            string sql = "SELECT * from base_bizquerycolumnrelation where maincolumn='" + SqlEscape(bizQueryColumnRelation.MainColumn) + "' and relationColumn='" + SqlEscape(bizQueryColumnRelation.RelationColumn) + "' and bizentityid='" + SqlEscape(bizQueryColumnRelation.BizEntityID) + "'";
            DataSet ds = DbAccess.Query(sql);
            if (ds.Tables[0].Rows.Count > 0)
                return "该列关系已经定义过!";
            else
                return "";

        }


        /// <summary>
        /// Lists the column pairs of one data relation, with the data column names joined in. The
        /// relation ID is copied from the argument rather than read from the row. No ORDER BY is
        /// given, so the row order is up to the database.
        /// </summary>
        public IList<BizQueryColumnRelation> GetAllBizQueryColumnRelation( string bizQueryDataRelationID)                                //得到所有记录
        {
            List<BizQueryColumnRelation> list = new List<BizQueryColumnRelation>();
            string sql = "SELECT a.*,b.dataColumnname as mainColumnname,c.dataColumnname as relationColumnname FROM Base_BizQueryColumnRelation a left join Base_DataColumn b on a.mainColumn=b.id  left join Base_DataColumn c on a.relationColumn=c.id   where bizquerydatarelationid='" + SqlEscape(bizQueryDataRelationID) + "'";
            DataSet ds = DbAccess.Query(sql);
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {

                DataRow dr = ds.Tables[0].Rows[i];
                 BizQueryColumnRelation config = new BizQueryColumnRelation();
                 config.ID = dr["id"].ToString();
                 config.Relation = dr["Relation"].ToString();
                 config.MainColumn = dr["MainColumn"].ToString();
                 config.MainColumnName = dr["mainColumnname"].ToString();
                 config.RelationColumn = dr["relationColumn"].ToString();
                 config.RelationColumnName = dr["RelationColumnName"].ToString();
                 config.BizQueryDataRelationID = bizQueryDataRelationID;
               
                list.Add(config);

            }
            return list;
        }
      
        /// <summary>
        /// Deletes one column pair by ID and returns false only when the statement throws.
        /// </summary>
        public bool DeleteBizColumnRelation(string id)
        {
            string sql = "DELETE FROM Base_BizQueryColumnRelation  WHERE id='" + SqlEscape(id) + "'";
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
        /// Deletes every column pair of an entity, whichever data relation they belong to.
        /// </summary>
        public bool DeleteAllBizColumnRelation(string bizEntityID)
        {
            string sql = "DELETE FROM Base_BizQueryColumnRelation WHERE bizEntityID='" + SqlEscape(bizEntityID) + "'";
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
        /// Stores a query parameter and returns its new ID, or "" on failure. ParaNo is written as
        /// an unquoted number.
        /// </summary>
        public string InsertPara(BizQueryPara bizQueryPara)                  //插入一条记录
        {
            string ID = NewID("Base_BizQueryPara");
            string sql = "INSERT INTO Base_BizQueryPara (ID,bizentityid,dataentityid,datacolumnid,paraclass,parano,paraname,defaultvalue) values ('" + ID + "','" + SqlEscape(bizQueryPara.BizEntityID) + "','" + SqlEscape(bizQueryPara.DataEntityID) + "','" + SqlEscape(bizQueryPara.DataColumnID) + "','" + SqlEscape(bizQueryPara.ParaClass) + "'" + "," + bizQueryPara.ParaNo + ",'" + SqlEscape(bizQueryPara.ParaName) + "','" + SqlEscape(bizQueryPara.DefaultValue) + "')";
            try
            {
                DbAccess.Execute(sql);
                return ID;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Validates a query parameter and returns a message, or "" when it can be saved. Entity,
        /// column and value class are required, and the same entity and column may appear only once
        /// per business entity.
        /// </summary>
        public string CheckPara(BizQueryPara bizQueryPara)
        {
            if (string.IsNullOrEmpty(bizQueryPara.DataEntityID))
            {
                return "实体不能空！";
            }
            else if (string.IsNullOrEmpty(bizQueryPara.DataColumnID))
            {
                return "列不能空！";
            }
            else if (string.IsNullOrEmpty(bizQueryPara.ParaClass))
            {
                return "值类型不能空！";
            }
            string sql = "SELECT * from base_bizquerypara where dataentityid='" + SqlEscape(bizQueryPara.DataEntityID) + "' and datacolumnid='" + SqlEscape(bizQueryPara.DataColumnID) + "' and bizentityid='" + SqlEscape(bizQueryPara.BizEntityID) + "'";
            DataSet ds = DbAccess.Query(sql);
            if (ds.Tables[0].Rows.Count > 0)
                return "该查询参数已经定义过!";
            else
                return "";

        }
        /// <summary>
        /// Lists an entity's query parameters in parano order, with entity and column names joined
        /// in.
        /// </summary>
        public IList<BizQueryPara> GetAllPara(string bizEntityID)                                //得到所有记录
        {
            List<BizQueryPara> list = new List<BizQueryPara>();
            string sql = "SELECT a.*,b.dataentityname,c.dataColumnname FROM Base_BizQuerypara a left join Base_Dataentity b on a.dataentityid=b.id  left join Base_DataColumn c on a.dataColumnid=c.id   where bizentityid='" + SqlEscape(bizEntityID) + "' order by parano ";
            DataSet ds = DbAccess.Query(sql);

           

            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {

                DataRow dr = ds.Tables[0].Rows[i];
                BizQueryPara config = new BizQueryPara();
                config.ID = dr["id"].ToString();
                config.DataEntityID = dr["DataEntityID"].ToString();
                config.DataEntityName = dr["DataEntityName"].ToString();
                config.DataColumnName = dr["DataColumnName"].ToString();
                config.DataColumnID = dr["DataColumnID"].ToString();
                config.BizEntityID = bizEntityID;
                config.ParaClass = dr["paraclass"].ToString();
                config.ParaName = dr["ParaName"].ToString();
                config.DefaultValue = dr["DefaultValue"].ToString();
                int paraNo = 0;
                // If parano is NULL or not numeric, TryParse fails and ParaNo stays 0.
                int.TryParse(dr["parano"].ToString(), out paraNo);
                config.ParaNo =paraNo;
                list.Add(config);

            }
            return list;
        }

        public bool DeletePara(string id)
        {
            string sql = "DELETE FROM Base_BizQuerypara  WHERE id='" + SqlEscape(id) + "'";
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

        public bool DeleteAllPara(string bizEntityID)
        {
            string sql = "DELETE FROM Base_BizQuerypara  WHERE bizentityid='" + SqlEscape(bizEntityID) + "'";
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
        /// Loads one parameter by ID. Unlike the other single-row getters, it returns null when
        /// nothing matches.
        /// </summary>
        public BizQueryPara  GetPara(string id)
        {
            List<BizQueryPara> list = new List<BizQueryPara>();
            string sql = "SELECT a.*,b.dataentityname,c.dataColumnname FROM Base_BizQuerypara a left join Base_Dataentity b on a.dataentityid=b.id  left join Base_DataColumn c on a.dataColumnid=c.id   where a.id='" + SqlEscape(id) + "' ";            
            DataSet ds = DbAccess.Query(sql);
            if (ds.Tables[0].Rows.Count > 0)
            {
                DataRow dr = ds.Tables[0].Rows[0];
                BizQueryPara config = new BizQueryPara();
                config.ID = dr["id"].ToString();
                config.DataEntityID = dr["DataEntityID"].ToString();
                config.DataEntityName = dr["DataEntityName"].ToString();
                config.DataColumnName = dr["DataColumnName"].ToString();
                config.DataColumnID = dr["DataColumnID"].ToString();
                config.BizEntityID = dr["BizEntityID"].ToString();
                config.ParaClass = dr["paraclass"].ToString();
                config.ParaName = dr["ParaName"].ToString();
                config.DefaultValue = dr["DefaultValue"].ToString();
                int paraNo = 0;
                int.TryParse(dr["parano"].ToString(), out paraNo);
                config.ParaNo = paraNo;
                return config;
            }
            else
                return null;

        }

        /// <summary>
        /// Builds and runs the report query for an entity and returns a DataSet whose "Table" holds
        /// detail rows plus any subtotal, tree and total rows. With tree columns it also holds a
        /// "detail" copy of the plain rows. condition is extra WHERE text; dataColumns carries the
        /// user's parameter values. It returns null only when the DataSet has no tables.
        /// </summary>
        public DataSet GetQueryData(string bizEntityID,string condition, IList<DataColumn> dataColumns)
        {
			// Maps display references such as [data name].[column name] to [entity code].[column
			// code], so computed expressions written with display names can run as SQL.
			Dictionary<string,string> dic = CreateColumnDictionary(bizEntityID);
            // Reads the column settings in display order. The filter on String2 and String3
            // matches GetAllBizQueryColumn, so the same columns appear in both.
            string sql = "select dataentitycode,datacolumncode,outname ,func,a.OrderOption,iscansum,computecolumn,computeexpression,displaytype,subtotal,treedisplay,datatype,mergerow " +
                            " from base_bizquerycolumn a left join base_bizcolumn b on a.bizcolumnid=b.id  left join base_datacolumn c on b.datacolumnid=c.id  " +
                            " left join base_bizdata d on b.bizdataid=d.id  left join base_dataentity e on d.dataentityid=e.id " +
                            " WHERE a.bizentityid=@bizentityid and ((c.datatype<> "+((int)DataTypes.String2).ToString()+" and c.datatype<>"+((int)DataTypes.String3).ToString()+")"
                            +" or computecolumn=1) order by a.orderno";

            SqlParameter parameter = SqlCommon.CreateDataParameter("@bizentityid", bizEntityID);
            ArrayList parameters = new ArrayList();
            parameters.Add(parameter);

            DataSet ds = DbAccess.Query(sql,parameters);


            // select, group and order hold the main query text. orderOption, sortExpress and
            // ltotalsb work on the output aliases: sortExpress re-sorts the final table, and
            // ltotalsb is the select list of the grand-total row.
            StringBuilder selectsb = new StringBuilder();
            StringBuilder groupsb = new StringBuilder();
            StringBuilder ordersb = new StringBuilder();
            StringBuilder orderOption = new StringBuilder();
            StringBuilder sortExpress = new StringBuilder();
            StringBuilder ltotalsb = new StringBuilder();

            // summary holds one GROUP BY list per subtotal or tree level. summaryExpress holds the
            // select list for that level, built so it has the same number of columns as the main
            // select.
            ArrayList summary = new ArrayList();
            ArrayList summaryExpress = new ArrayList();

            string subSummary = "";
            bool hasTree = false;
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                string dataEntityCode = ds.Tables[0].Rows[i]["dataEntityCode"].ToString();
                string dataColumnCode = ds.Tables[0].Rows[i]["dataColumnCode"].ToString();
                string outName = ds.Tables[0].Rows[i]["outName"].ToString();
                string func = ds.Tables[0].Rows[i]["func"].ToString();
                string orderOpt = ds.Tables[0].Rows[i]["OrderOption"].ToString();
                bool isCanSum = ds.Tables[0].Rows[i]["isCanSum"].ToString() == "True" ? true : false;
                bool mergerow = ds.Tables[0].Rows[i]["mergerow"].ToString() == "True" ? true : false;
                // Count and sum results can always be totalled, whatever the column's iscansum
                // setting says.
                if (func == "计数" || func == "求和")
                    isCanSum = true;
                // Merged-row columns and, below, Bool columns are never summed. This overrides the
                // rule above.
                if (mergerow) isCanSum = false;

                bool computeColumn = ds.Tables[0].Rows[i]["computecolumn"].ToString() == "True" ? true : false;
                string computeExpression = ds.Tables[0].Rows[i]["computeExpression"].ToString();
                string displayType = ds.Tables[0].Rows[i]["displayType"].ToString();

                bool subTotal = ds.Tables[0].Rows[i]["subTotal"].ToString() == "True" ? true : false;
                bool treeDisplay = ds.Tables[0].Rows[i]["treeDisplay"].ToString() == "True" ? true : false;

                DataTypes dataType = DataTypes.String;
                if (ds.Tables[0].Rows[i]["datatype"] != DBNull.Value)
                dataType = (DataTypes)ds.Tables[0].Rows[i]["datatype"];
                if (dataType == DataTypes.Bool)
                    isCanSum = false;
                if (treeDisplay) hasTree = true;
                // Function and order names stored in Chinese are turned into SQL keywords here,
                // before they are used in SELECT or ORDER BY.
                func = translateFunction(func);
                orderOpt = translateOrder(orderOpt);
               
                string select = GetSelect(dataEntityCode, dataColumnCode, outName, func, computeExpression, dic,false,displayType,dataType);
                if (string.IsNullOrEmpty(selectsb.ToString()))
                {
                    selectsb.Append(select);
                }
                else
                {
                    selectsb.Append("," + select);
                }
                // Strips the alias from the select text so a computed column can be ordered by its
                // expression. GetOrderString switches to that text when both codes are empty and
                // the field reads ".".
                string orderString = GetOrderString(func, dataEntityCode + "." + dataColumnCode,select.Replace(" as [" + outName+ "]",""));
                if (string.IsNullOrEmpty(ordersb.ToString()))
                {

                    if (orderOpt.Length != 0)
                    {
                        ordersb.Append(orderString + " " + orderOpt);
                        // Summable or computed numeric columns are sorted by their SUM; others by
                        // their alias. This list is built, but the two uses below are identical.
                        if ((isCanSum||computeColumn) && displayType == "")
                            orderOption.Append("SUM(["+outName+"]) " + orderOpt);
                        else
                            orderOption.Append("["+outName+"] " + orderOpt);
                        sortExpress.Append("[" + outName + "] " + orderOpt);
                    }
                }
                else
                {
                    if (orderOpt.Length != 0)
                    {
                        ordersb.Append("," + orderString + " " + orderOpt);
                        if ((isCanSum||computeColumn) && displayType == "")
                            orderOption.Append(",SUM([" + outName + "]) " + orderOpt);
                        else
                            orderOption.Append(",[" + outName + "] " + orderOpt);
                        sortExpress.Append(",[" + outName + "] " + orderOpt);

                    }
                }
                
                // Puts codes in place of display names so the expression can be used in GROUP BY
                // and in the total row.
                foreach (KeyValuePair<string, string> pair in dic)
                {
                    if (computeExpression .Contains(pair.Key))
                    computeExpression = computeExpression.Replace(pair.Key, pair.Value);
                }

                 if (string.IsNullOrEmpty(groupsb.ToString()))
                 {
                     // Only plain, unaggregated stored columns are grouped. A computed column with
                     // display type "文本" is grouped by its expression, unless the expression is
                     // the empty literal ''.
                     if (func.Length == 0 && !computeColumn)
                         groupsb.Append(dataEntityCode + "." + dataColumnCode);
                     if (displayType == "文本" && computeColumn && computeExpression !="''")
                         groupsb.Append(computeExpression);
                            
                 }
                 else
                 {
                     if (func.Length == 0 && !computeColumn)
                         groupsb.Append("," + dataEntityCode + "." + dataColumnCode);
                     if (displayType == "文本" && computeColumn && computeExpression != "''")
                         groupsb.Append("," + computeExpression);
                 }

                // The first output column of the total row carries the label '合计' unless it is
                // itself summable. Later, that label is how the total row is found and moved to
                // the end.
                if (string.IsNullOrEmpty(ltotalsb.ToString()))
                {
                    if ((isCanSum||computeColumn) && displayType == "")

                            ltotalsb.Append("SUM([" + outName + "])");
                    else
                        ltotalsb.Append("'合计'");
    
                }
                else
                {
                    if ((isCanSum||computeColumn ) && displayType == "")
                        ltotalsb.Append(",SUM([" + outName + "])");
                    else if (computeColumn && displayType == "百分号")
                    {
                        // Replaces each [entity].[column] reference with its output alias, because
                        // the total row is selected from the temp table, whose columns carry those
                        // aliases. Example: [T].[A]/[T].[B] with aliases X and Y becomes X/Y.
                        for (int j = 0; j < ds.Tables[0].Rows.Count; j++)
                        {
                            computeExpression = computeExpression.Replace("[" + SqlCommon.GetString(ds.Tables[0].Rows[j]["dataentitycode"]) + "].[" + SqlCommon.GetString(ds.Tables[0].Rows[j]["datacolumncode"]) + "]", SqlCommon.GetString(ds.Tables[0].Rows[j]["outname"]));
                        }
                        // A remaining "." means some reference had no matching alias, so the total
                        // cell is left as ''.
                        if (!computeExpression.Contains("."))
                            ltotalsb.Append(", cast(cast((" + computeExpression + ")*100 as decimal(18,2)) as varchar) +'%'");
                        else
                            ltotalsb.Append(",''");
                    }
                    else if (computeColumn && displayType == "百分号(不乘100)")
                    {
                         for (int j = 0; j < ds.Tables[0].Rows.Count; j++)
                        {
                            computeExpression = computeExpression.Replace("[" + SqlCommon.GetString(ds.Tables[0].Rows[j]["dataentitycode"]) + "].[" + SqlCommon.GetString(ds.Tables[0].Rows[j]["datacolumncode"]) + "]", SqlCommon.GetString(ds.Tables[0].Rows[j]["outname"]));
                        }
                        if (!computeExpression.Contains("."))
                            ltotalsb.Append(", cast(cast((" + computeExpression + ")*1 as decimal(18,2)) as varchar) +'%'");
                        else
                            ltotalsb.Append(",''");
                    }
                 else
                    ltotalsb.Append(",''"); 
                }

                // Each subtotal or tree column adds a level whose grouping repeats all earlier
                // levels. With Region and then City, the levels are "[Region]" and
                // "[Region],[City]".
                if (subTotal || treeDisplay)
                {
                    if (summary.Count == 0) summary.Add("[" + outName + "]");
                    else summary.Add(summary[summary.Count - 1] + ",[" + outName + "]");
                }
                // Builds the select text of each level. For Region (subtotal), City (subtotal) and
                // Amount (summable), level 0 ends as isnull([Region],'') +' 小计','',SUM([Amount]),
                // and level 1 as [Region],isnull([City],'') +' 小计',SUM([Amount]).
                if (string.IsNullOrEmpty(subSummary))
                {
                    if (((isCanSum && !mergerow) || computeColumn) && displayType == "")
                        subSummary = "SUM([" + outName + "])";
                    else if (subTotal){
                        subSummary = "[" + outName + "]";
                        summaryExpress.Add("isnull([" + outName + "],'') +' 小计'");
                    }
                    else if (treeDisplay)
                    {
                        subSummary = "[" + outName + "]";
                        summaryExpress.Add(" [" + outName + "]");
                    }
                    else
                        subSummary = "[" + outName + "]";
                }
                else
                {
                    // A summable column adds its SUM to every level already started and to the
                    // running list used to start later levels.
                    if (((isCanSum && !mergerow) || computeColumn) && displayType == "")
                    {
                        subSummary = subSummary + ",SUM([" + outName + "])";
                        for (int j = 0; j < summaryExpress.Count; j++)
                        {
                            summaryExpress[j] = summaryExpress[j].ToString() + ",SUM([" + outName + "])";
                        }
                    }
                    else if (isCanSum && mergerow && displayType == "")
                    {
                        subSummary = subSummary + ",min([" + outName + "])";
                        for (int j = 0; j < summaryExpress.Count; j++)
                        {
                            summaryExpress[j] = summaryExpress[j].ToString() + ",min([" + outName + "])";
                        }
                    }
                    else if (subTotal)
                    {
                        for (int j = 0; j < summaryExpress.Count; j++)
                        {
                            summaryExpress[j] = summaryExpress[j].ToString() + ",''";
                        }
                        summaryExpress.Add(subSummary + ",isnull([" + outName + "],'') +' 小计'");
                        subSummary = subSummary + ",[" + outName + "]";
                    }
                    else if (treeDisplay)
                    {
                        for (int j = 0; j < summaryExpress.Count; j++)
                        {
                            summaryExpress[j] = summaryExpress[j].ToString() + ",''";
                        }
                        summaryExpress.Add(subSummary + ",' '+[" + outName + "]");
                        subSummary = subSummary + ",[" + outName + "]";
                    }
                    else
                    {
                        subSummary = subSummary + ",[" + outName + "]";
                        for (int j = 0; j < summaryExpress.Count; j++)
                        {
                            summaryExpress[j] = summaryExpress[j].ToString() + ",''";
                        }
                    }
                } 
            }
           
            // Builds the FROM clause: a join chain from the stored relations when the entity has
            // several data parts, the entity code when it has one, and nothing when it has none.
            StringBuilder fromsb = new StringBuilder();
            BizDataManager bizDataManager = new BizDataManager();
            IList<BizData> bizDataList = bizDataManager.GetAll(bizEntityID);
            if (bizDataList.Count > 1)
            {
                // Rows are ordered by relation ID, so all column pairs of one relation arrive
                // together. The loop below relies on this to tell a new join from an extra ON
                // condition.
                sql = "select b.dataentitycode as maindata,c.dataentitycode as relationdata ,joinrelation, e.datacolumncode as maincolumn,f.datacolumncode as relationcolumn,relation  from Base_BizQueryDataRelation a left join base_dataentity b on a.maindata=b.id  left join base_dataentity c on a.relationdata=c.id  left join Base_BizQueryColumnRelation d on a.id=d.BizQueryDataRelationID  left join base_DataColumn e on d.maincolumn=e.id  left join base_DataColumn f on d.relationcolumn=f.id  where a.bizentityid=@bizentityid order by a.id";
                parameter = SqlCommon.CreateDataParameter("@bizentityid", bizEntityID);
                parameters = new ArrayList();
                parameters.Add(parameter);
                ds = DbAccess.Query(sql, parameters);

                string mainData = "";
                string relationData = "";
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    // A new main/related pair starts another join; a repeated pair only adds "and"
                    // conditions to the previous ON. The first join also names the main entity.
                    if (mainData != ds.Tables[0].Rows[i]["maindata"].ToString() || relationData != ds.Tables[0].Rows[i]["relationdata"].ToString())
                    {
                        mainData = ds.Tables[0].Rows[i]["maindata"].ToString();
                        relationData = ds.Tables[0].Rows[i]["relationdata"].ToString();
                        string mainColumn = ds.Tables[0].Rows[i]["maincolumn"].ToString();
                        string relationColumn = ds.Tables[0].Rows[i]["relationcolumn"].ToString();
                        string joinRelation = ds.Tables[0].Rows[i]["joinRelation"].ToString();
                        string relation = ds.Tables[0].Rows[i]["relation"].ToString();
                        relation = translateRelation(relation);
                        // For a "包含" relation the related column is wrapped in '%' wildcards, so
                        // main LIKE '%' + related + '%'. This wrapping is done only on the first
                        // pair of a relation.
                        if (relation.Contains("like"))
                        {
                            relation = mainData + "." + mainColumn + relation + "'%'+" + relationData + "." + relationColumn+"+'%'";
                        }
                        else
                            relation = mainData + "." + mainColumn + relation + relationData + "." + relationColumn;
                      
                        if (string.IsNullOrEmpty(fromsb.ToString()))
                        {
                            fromsb.Append(mainData + " with(nolock) " + joinRelation + " join " + relationData + " with(nolock) on " + relation);
                        }
                        else
                        {
                            fromsb.Append(" " + joinRelation + " join " + relationData + " with(nolock) on " + relation);
                        }
                    }
                    else
                    {
                        string mainColumn = ds.Tables[0].Rows[i]["maincolumn"].ToString();
                        string relationColumn = ds.Tables[0].Rows[i]["relationcolumn"].ToString();
                        string joinRelation = ds.Tables[0].Rows[i]["joinRelation"].ToString();
                        string relation = ds.Tables[0].Rows[i]["relation"].ToString();
                        relation = translateRelation(relation);
                        fromsb.Append("  and " + mainData + "." + mainColumn + relation + relationData + "." + relationColumn);

                    }
                }
            }
            else if (bizDataList.Count == 1)
                fromsb.Append(bizDataList[0].DataEntityCode);

            // Adds the parameter, entity, personal and security conditions from GetCondition to
            // the caller's condition with AND.
            string tempCondition = GetCondition(bizEntityID, dataColumns);
            if (!string.IsNullOrEmpty(tempCondition))
            {
                if (string.IsNullOrEmpty(condition))
                    condition =tempCondition;
                else
                {
                    condition=condition+" and " + tempCondition; 
                }
            }
            
            sql = "SELECT " + selectsb.ToString() + " FROM " + fromsb.ToString();		
            if (!string.IsNullOrEmpty(condition))
                sql = sql + " WHERE " + condition;
             if (!string.IsNullOrEmpty(groupsb.ToString()))
                sql = sql + " GROUP BY " + groupsb.ToString();
            if (!string.IsNullOrEmpty(ordersb.ToString()))
                sql = sql + " ORDER BY " + ordersb.ToString();

            ds = DbAccess.Query(sql);
            if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                // The temp table name includes the user ID so that users running reports at the
                // same time use different tables. Any old copy is dropped first so SELECT INTO can
                // create it.
                string tempTable = "#temp" + Context.UserID;
               
                DbAccess.Execute("IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'tempdb.." + tempTable + "') AND type in (N'U')) DROP TABLE " + tempTable + "");

                
                // In tree mode the plain rows are kept in a "detail" copy and "Table" is emptied,
                // so "Table" ends up with only the level rows.
                if (hasTree)
                {
                    DataTable tempTab = ds.Tables[0].Copy();
                    tempTab.TableName = "detail";
                    ds.Tables.Add(tempTab);
                    ds.Tables["Table"].Rows.Clear();
                }

                for (int i = 0; i < summary.Count; i++)
                {
                    // Each level's batch first fills the temp table with the grouped main result.
                    // In the same batch it then selects the level rows from that table, since a #
                    // table belongs to the session that created it.
                    sql = "SELECT " + selectsb.ToString() + " INTO " + tempTable + " FROM " + fromsb.ToString();
                    if (!string.IsNullOrEmpty(condition))
                        sql = sql + " WHERE " + condition;
                    if (!string.IsNullOrEmpty(groupsb.ToString()))
                        sql = sql + " GROUP BY " + groupsb.ToString();
                    if (!string.IsNullOrEmpty(ordersb.ToString()))
                        sql = sql + " ORDER BY " + ordersb.ToString();

                    if (orderOption.Length == 0)
                        sql = sql + "; SELECT " + summaryExpress[i].ToString() + " FROM " + tempTable + " group by "+ summary[i];
                    else
                        sql = sql + "; SELECT " + summaryExpress[i].ToString() + " FROM " + tempTable + " group by "+ summary[i];

                    
                    DataSet tempDS = DbAccess.Query(sql);
                    // If no result set comes back, the batch is run once more after a one-second
                    // pause. If it fails again, Tables[0] below throws.
                    if (tempDS.Tables.Count == 0)
                    {

                        System.Threading.Thread.Sleep(new TimeSpan(0, 0, 0, 1, 0));
                        tempDS = DbAccess.Query(sql);
                    }
                    for (int k = 0; k < tempDS.Tables[0].Rows.Count; k++)
                    {
                        DataRow dr = tempDS.Tables[0].Rows[k];
                        SqlCommon.AddRow(ds.Tables["Table"], dr);
                    }
                    // Sorting by the level's columns places its rows beside the rows of the same
                    // group. ToTable keeps the name "Table", so the next lookup by that name still
                    // works.
                    DataView tempDV = ds.Tables["Table"].DefaultView;
                    tempDV.Sort = summary[i].ToString();

                    ds.Tables.Remove("Table");
                    ds.Tables.Add( tempDV.ToTable());
                }
                
                // Rebuilds the temp table from the main query and selects the grand-total row from
                // it with the ltotalsb list.
                DbAccess.Execute("IF  EXISTS (SELECT * FROM sys.objects WHERE object_id = OBJECT_ID(N'tempdb.." + tempTable + "') AND type in (N'U')) DROP TABLE " + tempTable + "");
                sql = "SELECT " + selectsb.ToString() + " INTO " + tempTable + " FROM " + fromsb.ToString();
                if (!string.IsNullOrEmpty(condition))
                    sql = sql + " WHERE " + condition;
                if (!string.IsNullOrEmpty(groupsb.ToString()))
                    sql = sql + " GROUP BY " + groupsb.ToString();
                if (!string.IsNullOrEmpty(ordersb.ToString()))
                    sql = sql + " ORDER BY " + ordersb.ToString();

                DbAccess.Execute(sql);
                sql = sql + "; SELECT " + ltotalsb.ToString() + " FROM " + tempTable;
                DataSet tds = DbAccess.Query(sql);
                // Only the first row is added. Any failure to read it is ignored, so the report is
                // returned without a total row.
                try
                {
                    DataRow drow = tds.Tables[0].Rows[0];
                    SqlCommon.AddRow(ds.Tables["Table"], drow);
                }
                catch
                {
                }
            }
            // Re-sorts by the user's order options. Because sorting would move the '合计' row, the
            // first row whose first column holds that label is copied, removed and added again at
            // the end.
            if (ds.Tables.Contains("Table") && sortExpress.Length >0)
            {
                ds.Tables["Table"].DefaultView.Sort = sortExpress.ToString();
                DataTable dtc= ds.Tables["Table"].DefaultView.ToTable();
                DataRow  ldr=null;
                for (int i=0 ; i<dtc.Rows.Count ; i++)
                {
                    if (dtc.Rows[i][0].ToString() == "合计")
                    {
                        ldr = dtc.NewRow();
                        RowCopy(dtc.Rows[i], ldr);
                        dtc.Rows.RemoveAt(i);
                        break;
                    }
                }
                if (ldr != null)
                {
                    dtc.Rows.Add(ldr);
                }
                ds.Tables.Remove("Table");
                ds.Tables.Add(dtc);
            }
            
            if (ds.Tables.Count > 0)
                return ds;
            return null;
        }

        /// <summary>
        /// Copies values by column index for each column of the source row, so the target row needs
        /// at least as many columns.
        /// </summary>
        public void RowCopy(DataRow rowSource,DataRow rowDist)
        {
            
            for (int i = 0; i < rowSource.Table.Columns.Count; i++)
            {
                rowDist[i] = rowSource[i];
            }
        }

        /// <summary>
        /// Wraps the field in its aggregate function. Example: "SUM" and "T.Amt" give "SUM(T.Amt)".
        /// A field of "." comes from empty entity and column codes and is replaced by the given
        /// expression.
        /// </summary>
        private string GetOrderString(string func,string fieldCode,string computeExpression)
        {
            if (fieldCode == ".")
                fieldCode = computeExpression ;
            if (func == "")
                return fieldCode;
            else
                return func + "(" + fieldCode + ")";
        }

       
        /// <summary>
        /// The business entity's stored filter, with display names turned into codes and login
        /// placeholders filled in.
        /// </summary>
        private string GetDataFilter(string bizEntityID)
        {
            BizEntityManager bizEntityManager = new BizEntityManager();
            return GetColumnCodesByNames(bizEntityID, bizEntityManager.GetFilter(bizEntityID));
            
        }

        /// <summary>
        /// Combines the user's parameter conditions, the entity filter and either the user's
        /// personal filters or the role security filters into one WHERE text. When personal filters
        /// exist, they are ANDed with the rest and the security filters are not applied. The result
        /// has display names mapped to codes.
        /// </summary>
        public string GetCondition(string bizEntityID, IList<DataColumn> dataColumns)//得到一个表单实例的完整查询语句（包括了系统根据权限自动加入的查询条件与系统评出）
        {              
            StringBuilder conditionsb = new StringBuilder();
            BizInstance bizInstance = new BizInstance();
            bizInstance.SetContext(Context);
           
             if (dataColumns != null)
            {
               
                foreach (DataColumn dc in dataColumns)
                {
                    // Each parameter column is qualified by its own entity code, found through
                    // BizInstance.
                    string dataEntityCode = bizInstance.GetDataEntityCode(dc.DataEntityID);
                    string where =GetWhere(bizEntityID,dc,dataEntityCode);
                    if (!string.IsNullOrEmpty(where))
                    {
                        if (string.IsNullOrEmpty(conditionsb.ToString()))
                            conditionsb.Append(where);
                        else
                            conditionsb.Append(" and " + where);
                    }
                }
                
            }

            //3.根据业务实体附加的条件进行查询。
            string dataFilter = GetDataFilter(bizEntityID);
            // With no parameter conditions the filter is used as it is; otherwise it is added in
            // parentheses.
            if (dataFilter != "")
            {
                if (string.IsNullOrEmpty(conditionsb.ToString()))
                    conditionsb.Append(dataFilter);
                else
                    conditionsb.Append(" AND (" + dataFilter + ")");           
            }

            
            //4. 当前用户的前置过滤条件 (Personal Filter)
            BizEntityManager bizEntityManager = new BizEntityManager();
            IList<PersonalFilter> personalFilters = bizEntityManager.GetCurrentPersonalFilter(bizEntityID);
            string personalFilter = "";
            // Several personal filters are ORed, so a row passes if it meets any one of them.
            if (personalFilters.Count > 0)
            {
                foreach (PersonalFilter filter in personalFilters)
                {
                    if (personalFilter == "")
                        personalFilter = "(" + filter.Condition + ")";
                    else
                        personalFilter = personalFilter + " or (" + filter.Condition + ")";
                }
            }
            if (personalFilter != "")
            {
              
                if (dataFilter != "")
                {
                    // dataFilter was already added to conditionsb above. Here it is joined again
                    // in front of the personal filter, so this result repeats the entity filter.
                    dataFilter = dataFilter + " and (" + personalFilter + ")";
                }
                else
                {
                    dataFilter = "(" + personalFilter + ")";
                }
               
                if (conditionsb.ToString() != "")
                    dataFilter = dataFilter + " and " + conditionsb.ToString();

                return GetColumnCodesByNames(bizEntityID,dataFilter);

            }
            else
            {
                //5.根据安全策略制定，系统自动加查询条件 
                //获得当前用户登录环境中不同的角色。
                //根据不同的角色得到不同的过滤策略。并且，该过滤是角色过滤策略和用户人员过滤策略的和。

                string condition = conditionsb.ToString();

                BizDataManager bizDataManager = new BizDataManager();
                IList<BizData> bizDataList = bizDataManager.GetAll(bizEntityID);
                // Each data part that needs security lets BizInstance add its filter to condition
                // by ref.
                for (int i = 0; i < bizDataList.Count; i++)
                {
                    if (!bizDataList[i].NotNeedSecurity)
                    bizInstance.GetSecurityFilter(bizDataList[i].BizEntityID,bizDataList[i].DataEntityCode, ref condition);
                }

                return GetColumnCodesByNames(bizEntityID,condition);
            }
        }

        

        /// <summary>
        /// Turns one parameter value into a condition, based on the parameter class stored for that
        /// column. It returns "" for an unknown class or an empty value. Static, so it uses a new
        /// BizQueryManager to look up the class.
        /// </summary>
        private static string GetWhere(string bizEntityID,DataColumn dc,string dataEntityCode)
        {
            BizInstance bizInstance = new BizInstance();
            DataEntityManager dataEntityManager = new DataEntityManager();
            string dataEntityName = "[" + dataEntityManager.Get(dc.DataEntityID).Name + "]";

            BizQueryManager bizQueryManager = new BizQueryManager();
            string paraClass = bizQueryManager.GetParaClass(bizEntityID, dc.ID);
            // An exact-value parameter needs both a value and display text. Non-strings and
            // single-select references are compared exactly; other strings are matched with LIKE
            // '%value%'.
            if (paraClass == "单一精确值" && dc.Value != null && !string.IsNullOrEmpty(dc.Text))
            {
                if (dc.DataType != DataTypes.String || (dc.RsEntity != "" && !dc.RsMultiSelect))
                    if (dc.DataType == DataTypes.Bool)
                    {
                        // A false flag also matches NULL, so unset rows count as "no".
                        if (bizInstance.GetColumnFormatValue(dc, dc.Value) == "0")
                            return " (" + dataEntityCode + "." + dc.Code + "=0 or " + dataEntityCode + "." + dc.Code + " is null)";
                        else
                            return " " + dataEntityCode + "." + dc.Code + "=1 ";
                    }
                    else
                    {
                        if (dc.RsEntity != "" && !dc.RsMultiSelect)
                        {
                            DataColumnManager dataColumnManager = new DataColumnManager();

                            // Several names separated by commas match on the reference display
                            // column. Example: text "A, B" gives in ('A','B') after trimming.
                            if (dc.Text.Contains(","))
                            {
                                string[] nameStrs = dc.Text.Split(',');
                                string valueStr = "";
                                foreach (string str in nameStrs)
                                {
                                    if (valueStr == "")
                                        valueStr = "'" + SqlEscape(str.Trim()) + "'";
                                    else
                                        valueStr = valueStr + ",'" + SqlEscape(str.Trim()) + "'";
                                }

                                return "[" + dc.RsEntityCode + "].[" + dc.RsDisplayColumnCode + "] in (" + valueStr + ")";
                            }
                            else
                            {
                                // When the selected key differs from its text, the key column is
                                // compared exactly; otherwise the typed text is matched with LIKE
                                // on the display column.
                                if (SqlCommon.GetString(dc.Value) != "" && dc.Text != "" && SqlCommon.GetString(dc.Value) != dc.Text)
                                    return "[" + dc.RsEntityCode + "].[" + dc.RsColumnCode + "] = '" + SqlEscape(dc.Value.ToString()) + "'";
                                else
                                    return "[" + dc.RsEntityCode + "].[" + dc.RsDisplayColumnCode + "] like '%" + SqlEscape(dc.Text) + "%'";
                            }
                        }
                        else
                            return " " + dataEntityCode + "." + dc.Code + "=" + bizInstance.GetColumnFormatValue(dc, dc.Value);
                    }
                else
                {
                    if (dc.Value == null)
                        dc.Value = "";
                    return " " + dataEntityCode + "." + dc.Code + " like '%" + SqlEscape(dc.Value.ToString()) + "%'";
                }
            }
            else if (paraClass == "取值范围")
            {
                string where = "";
                if (dc.Value != null && !string.IsNullOrEmpty(dc.Text))
                    where = dataEntityCode + "." + dc.Code + ">=" + bizInstance.GetColumnFormatValue(dc, dc.Value);
                if (dc.Value2 != null && !string.IsNullOrEmpty(dc.Text2))
                {
                    if (where == "")
                        where = dataEntityCode + "." + dc.Code + "<=" + bizInstance.GetColumnFormatValue(dc, dc.Value2);
                    else
                        where = where + " and " + dataEntityCode + "." + dc.Code + "<=" + bizInstance.GetColumnFormatValue(dc, dc.Value2);
                }

                return where;
            }
            else
                return "";
        }

		/// <summary>
		/// Returns the parameter class of the first matching parameter row, or "" when the column
		/// has no parameter. GetWhere treats "" as "no condition".
		/// </summary>
		public string GetParaClass(string bizEntityID,string dataColumnID)
			{
		string sql = "SELECT paraclass FROM Base_bizQuerypara where bizentityid='" + SqlEscape(bizEntityID)+"' and datacolumnid='"+SqlEscape(dataColumnID)+"'";            DataSet ds = DbAccess.Query(sql);
            if (ds.Tables[0].Rows.Count > 0)
            {
                DataRow dr = ds.Tables[0].Rows[0];
                return ds.Tables[0].Rows[0][0].ToString();
            }
            else
                return "";

}

        /// <summary>
        /// Builds one SELECT item with its alias. Examples: "SUM" on T.Amt gives "SUM(T.Amt)  as
        /// [Amt]", and a Bool column gives a case expression returning '是' or '否'. A computed
        /// column uses its expression with display names replaced by codes. Percent display types
        /// wrap the result in a cast to decimal(18,2) and then to text with '%' added.
        /// </summary>
        private static string GetSelect(string dataEntityCode, string dataColumnCode, string outName, string func,string computeExpression,Dictionary<string,string> dic,bool needSum,string displayType,DataTypes dataType) //追加函数名称和别名
        {
            string select = "";
            if (computeExpression.Length == 0)
            {
                if (func.Length == 0)
                {
                    if (dataType == DataTypes.Bool)
                        select = " case when " + dataEntityCode + "." + dataColumnCode + "=1 then '是' else '否' end ";
                    else
                        select = dataEntityCode + "." + dataColumnCode;
                }
                else
                {
                    select = func + "(" + dataEntityCode + "." + dataColumnCode + ") ";
                }
                
            }
            else
            {
                foreach (KeyValuePair<string, string> pair in dic)
                {
                    if (computeExpression.Contains(pair.Key))
                    computeExpression = computeExpression.Replace(pair.Key, pair.Value);
                }
                select = computeExpression;
            }
            // needSum adds SUM only to a plain stored column that is not already aggregated.
            // GetQueryData passes false, so this wrap is not applied there.
            if (needSum && func.Length == 0 && !hasAggregation(select) && computeExpression.Length == 0)
                select = "SUM(" + select + ")";
            if (displayType == "百分号")
            {
                // "百分号" multiplies by 100 before formatting, so 0.125 shows as 12.50%.
                // "百分号(不乘100)" below uses the value as it is.
                select = "cast(cast((" + select + ")*100 as decimal(18,2)) as varchar) +'%'";
            }
            if (displayType == "百分号(不乘100)")
            {
                select = "cast(cast((" + select + ")*1 as decimal(18,2)) as varchar) +'%'";
            }
            return select + " as [" + outName + "]";
        }

        /// <summary>
        /// Reports whether an expression already contains an aggregate call. Spaces are removed
        /// first, so "SUM (x)" counts. The check is case-sensitive, so "sum(x)" does not.
        /// </summary>
        private static bool hasAggregation(string expression)
        {
            do
            {
                expression = expression.Replace(" ", "");
            }
            while (expression.Contains(" "));
            if (expression.Contains("SUM("))
                return true;
            else if (expression.Contains("AVG("))
                return true;            
            else if (expression.Contains("MIN("))
                return true;
            else if (expression.Contains("MAX("))
                return true;
            else if (expression.Contains("COUNT("))
                    return true;
            else
                return false;
        }

        

        /// <summary>
        /// Builds the map from [data name].[column name] to [entity code].[column code] for every
        /// data part of the entity. Dictionary.Add throws if two parts produce the same display
        /// pair.
        /// </summary>
        private Dictionary<string, string> CreateColumnDictionary(string bizEntityID)
        {
            Dictionary<string, string> dic = new Dictionary<string, string>();
            BizDataManager bizDataManager = new BizDataManager();
            IList<BizData> dataList = bizDataManager.GetAll( bizEntityID);
            for (int i = 0 ; i<dataList.Count;i++)
            {
                BizColumnManager bizColumnManager = new BizColumnManager();
                IList<BizColumn> columnList = bizColumnManager.GetAll(dataList[i].ID);
                for (int j=0 ; j< columnList.Count; j ++)
                {
                    dic.Add("[" + dataList[i].Name + "].[" + columnList[j].Name + "]", "[" + dataList[i].DataEntityCode + "].[" + columnList[j].Code + "]");
                }
            }

            return dic;
        }
        
        /// <summary>
        /// Replaces the Chinese function names with SQL aggregates. English names and an empty
        /// string pass through unchanged.
        /// </summary>
        private string translateFunction(string func)
        {
            func = func.Replace("求和","SUM");
            func = func.Replace("最大值","MAX");
            func = func.Replace("最小值","MIN");
            func = func.Replace("平均值","AVG");
            func = func.Replace("计数","COUNT");

            return func;
        }

        /// <summary>
        /// The order of replacement matters. "不等于" must become "&lt;&gt;" before "等于" is replaced,
        /// or it would end as "不=". "大于等于" first becomes "&gt;等于" and then "&gt;=".
        /// </summary>
        private string translateRelation(string relation)
        {
            relation = relation.Replace("大于", ">");
            relation = relation.Replace("小于" , "<");
            relation = relation.Replace("不等于" , "<>");
            relation = relation.Replace("等于" , "=");
            relation = relation.Replace("包含" , " like ");

            return relation;
        }

        /// <summary>
        /// Turns the stored ascending and descending labels into ASC and DESC; an empty option
        /// stays empty.
        /// </summary>
        private string translateOrder(string orderOption)
        {
            orderOption = orderOption.Replace("升序","ASC");
            orderOption = orderOption.Replace("降序","DESC");

            return orderOption;
        }

        /// <summary>
        /// Maps [data name].[column name] references to entity and column codes, then fills the
        /// login placeholders with values from Context. Quoted forms like '[登录人ID]' are replaced
        /// first so they do not get a second pair of quotes. Only the first role's name is used for
        /// [角色].
        /// </summary>
        public string GetColumnCodesByNames(string bizEntityID,string condition)//将形如 人员表.姓名的条件 转化为人员表.Nome的格式
        {
            //转换过程比较复杂，由于表名与列名可能存在部分相同的情况，可能使得名称相同的替换会导致其他列名或者表明变为无效。
            if (condition.Contains("].["))
            {
                BizDataManager bizDataManager = new BizDataManager();
                IList<BizData> dataList = bizDataManager.GetAll(bizEntityID);
                for (int i = 0; i < dataList.Count; i++)
                {
                    BizColumnManager bizColumnManager = new BizColumnManager();
                    IList<BizColumn> columnList = bizColumnManager.GetAll(dataList[i].ID);
                    for (int j = 0; j < columnList.Count; j++)
                    {
                        condition = condition.Replace("[" + dataList[i].Name + "].[" + columnList[j].Name + "]", "[" + dataList[i].DataEntityCode + "].[" + columnList[j].Code + "]");
                    }
                }
                
            }
            condition = condition.Replace("'[登录人ID]'", "'" + Context.UserID + "'");
            condition = condition.Replace("'[登录人名称]'", "'" + SqlEscape(Context.UserName) + "'");
            condition = condition.Replace("'[登录日期]'", "'" + Context.LoginDate.ToString("yyyy-MM-dd") + "'");
            condition = condition.Replace("'[组织机构]'", "'" + Context.ORGID + "'");
            if (Context.RoleList != null && Context.RoleList.Count > 0)
                condition = condition.Replace("'[角色]'", "'" + SqlEscape(Context.RoleList[0].Name) + "'");

            condition = condition.Replace("[登录人ID]", "'" + Context.UserID + "'");
            condition = condition.Replace("[登录人名称]", "'" + SqlEscape(Context.UserName) + "'");
            condition = condition.Replace("[登录日期]", "'" + Context.LoginDate.ToString("yyyy-MM-dd") + "'");
            // Protects a table reference like [组织机构].[x] from the organization placeholder.
            // "[组织机构]." is changed to "[组织机构.]" for the bare replacement and changed back
            // afterwards.
            condition = condition.Replace("[组织机构].", "[组织机构.]");
            condition = condition.Replace("[组织机构]", "'" + Context.ORGID + "'");
            condition = condition.Replace("[组织机构.]","[组织机构].");
            if (Context.RoleList != null && Context.RoleList.Count>0)
                condition = condition.Replace("[角色]", "'" + SqlEscape(Context.RoleList[0].Name) + "'");
            condition = condition.Replace("[日期差]", "datediff");
            return condition;
        }

        /// <summary>
        /// Builds, but does not run, a query that selects the ID column of the drill entity, using
        /// the same joins and combined conditions as the report. The joins here have no nolock hint
        /// and no wildcard wrapping for LIKE.
        /// </summary>
        public string GetDrillCondition(string bizEntityID,string dataEntityName,string condition,IList<DataColumn> dataColumns)
        {
            string sql = "";
            StringBuilder fromsb = new StringBuilder();

            BizDataManager bizDataManager = new BizDataManager();
            IList<BizData> bizDataList = bizDataManager.GetAll(bizEntityID);
            if (bizDataList.Count > 1)
            {
                sql = "select b.dataentitycode as maindata,c.dataentitycode as relationdata ,joinrelation, e.datacolumncode as maincolumn,f.datacolumncode as relationcolumn,relation  from Base_BizQueryDataRelation a left join base_dataentity b on a.maindata=b.id  left join base_dataentity c on a.relationdata=c.id  left join Base_BizQueryColumnRelation d on a.id=d.BizQueryDataRelationID  left join base_DataColumn e on d.maincolumn=e.id  left join base_DataColumn f on d.relationcolumn=f.id  where a.bizentityid=@bizentityid";
                SqlParameter parameter = SqlCommon.CreateDataParameter("@bizentityid", bizEntityID);
                ArrayList parameters = new ArrayList();
                parameters.Add(parameter);
                DataSet ds = DbAccess.Query(sql, parameters);

                string mainData = "";
                string relationData = "";
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    if (mainData != ds.Tables[0].Rows[i]["maindata"].ToString() || relationData != ds.Tables[0].Rows[i]["relationdata"].ToString())
                    {
                        mainData = ds.Tables[0].Rows[i]["maindata"].ToString();
                        relationData = ds.Tables[0].Rows[i]["relationdata"].ToString();
                        string mainColumn = ds.Tables[0].Rows[i]["maincolumn"].ToString();
                        string relationColumn = ds.Tables[0].Rows[i]["relationcolumn"].ToString();
                        string joinRelation = ds.Tables[0].Rows[i]["joinRelation"].ToString();
                        string relation = ds.Tables[0].Rows[i]["relation"].ToString();
                        relation = translateRelation(relation);
                        if (string.IsNullOrEmpty(fromsb.ToString()))
                        {
                            fromsb.Append(mainData + " " + joinRelation + " join " + relationData + " on " + mainData + "." + mainColumn + relation + relationData + "." + relationColumn);
                        }
                        else
                        {
                            fromsb.Append(" " + joinRelation + " join " + relationData + " on " + mainData + "." + mainColumn + relation + relationData + "." + relationColumn);
                        }
                    }
                    else
                    {
                        string mainColumn = ds.Tables[0].Rows[i]["maincolumn"].ToString();
                        string relationColumn = ds.Tables[0].Rows[i]["relationcolumn"].ToString();
                        string joinRelation = ds.Tables[0].Rows[i]["joinRelation"].ToString();
                        string relation = ds.Tables[0].Rows[i]["relation"].ToString();
                        relation = translateRelation(relation);
                        fromsb.Append("  and " + mainData + "." + mainColumn + relation + relationData + "." + relationColumn);

                    }
                }
            }
            else if (bizDataList.Count == 1)
                fromsb.Append(bizDataList[0].DataEntityCode);

            string tempCondition = GetCondition(bizEntityID, dataColumns);
            if (!string.IsNullOrEmpty(tempCondition))
            {
                if (string.IsNullOrEmpty(condition))
                    condition = tempCondition;
                else
                {
                    condition = condition + " and " + tempCondition;
                }
            }

            //追加下钻数据实体的ID字段
            DataEntityManager dataEntityManager = new DataEntityManager();
            // The drill entity is found by name, and its code qualifies the ID column.
            sql = "SELECT " + dataEntityManager.GetByName(dataEntityName).Code + ".ID FROM " + fromsb.ToString();
            if (!string.IsNullOrEmpty(condition))
                sql = sql + " WHERE " + condition;

            return sql;
        }
       
	}
}
