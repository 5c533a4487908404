/*
 * Reads and writes Base_BizData rows, each linking a business entity to a data entity with
 * per-link flags, order number, page size and row filter. Writes run through DbAccess.Execute with
 * named parameters, and reads run through DbAccess.Query. Every read turns its rows into BizData
 * objects through CreateBizData. GetAll keeps each business entity's list in the shared
 * Pelleren.DataAccess.Context.Bds dictionary, and GetPrimaryEntity builds on it. CheckAdd and
 * CheckUpdate return an empty string when a change is valid and a message when it is not. The
 * GetOrderBy family builds ORDER BY text from the sort settings stored in base_bizcolumn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Pelleren.DataAccess;
using System.Data;
using Pelleren.DatabaseProvider;




namespace Pelleren.SqlServer
{
    /// <summary>
    /// Implements IBizDataManager for SQL Server. The instance holds a CurrentContext and a
    /// SqlCommon, and SetContext keeps the two in step.
    /// </summary>
    public class BizDataManager : IBizDataManager
    {
        /// <summary>
        /// Starts as a new CurrentContext, so an instance works without SetContext. This field
        /// shadows the Pelleren.DataAccess.Context type inside this class, which is why GetAll
        /// writes that type's full name.
        /// </summary>
        private CurrentContext Context = new CurrentContext();

        /// <summary>
        /// Passes the same context on to sqlCommon, so NewID runs under the context the caller set.
        /// </summary>
        public void SetContext(CurrentContext Context)
        {
            this.Context = Context;
            sqlCommon.SetContext(Context);
        }

        public BizDataManager()
        { }

        /// <summary>
        /// Created with the instance and used only by NewID. SetContext replaces its context.
        /// </summary>
        SqlCommon sqlCommon = new SqlCommon();

        #region IBizDataManager 成员

        /// <summary>
        /// 插入
        /// </summary>
        /// <param name="bizData"></param>
        public  BizData  Insert(BizData bizData)
        {
            // The ID is taken before the insert runs. If the insert fails, this ID goes unused and
            // bizData keeps its old ID.
            string id = NewID();
            // Boolean flags are written as literal 1 or 0, and OrderNo and PageSize as literal
            // numbers. Every string column goes through a named parameter.
            string sql = "INSERT INTO Base_BizData (ID,BizEntityID,DataEntityID,IsPrimary,IsApprove,relatedcolumnid,relatedmaincolumnid,readonly,notneedsecurity,orderno,cardinput,batchupdate,PageSize,refbizentityid,NotAllowNull,DisplayInList,NotCascadeDelete,rowfilter,NotAllowAdd,NotAllowDelete) values (@id,@bizEntityID,@dataEntityID," + (bizData.IsPrimary ? 1 : 0) + "," + (bizData.IsApproveControl ? 1 : 0) + ",@relatedColumnID,@relatedMainColumnID," + (bizData.ReadOnly ? 1 : 0) + "," + (bizData.NotNeedSecurity ? 1 : 0) + "," +
                              bizData.OrderNo + "," + (bizData.CardInput ? 1 : 0) + "," + (bizData.BatchUpdate ? 1 : 0) + "," + bizData.PageSize + ",@refBizEntityID," + (bizData.NotAllowNull ? 1 : 0) + "," + (bizData.DisplayInList ? 1 : 0) + "," + (bizData.NotCascadeDelete ? 1 : 0) + ",@rowFilter," + (bizData.NotAllowAdd ? 1 : 0) + "," + (bizData.NotAllowDelete ? 1 : 0) + ")";

            ArrayList ps = new ArrayList();
            // A null string property is sent as an empty string, so these columns get "" rather
            // than NULL.
            ps.Add(SqlCommon.CreateDataParameter("id", id ?? ""));
            ps.Add(SqlCommon.CreateDataParameter("bizEntityID", bizData.BizEntityID ?? ""));
            ps.Add(SqlCommon.CreateDataParameter("dataEntityID", bizData.DataEntityID ?? ""));
            ps.Add(SqlCommon.CreateDataParameter("relatedColumnID", bizData.RelatedColumnID ?? ""));
            ps.Add(SqlCommon.CreateDataParameter("relatedMainColumnID", bizData.RelatedMainColumnID ?? ""));
            ps.Add(SqlCommon.CreateDataParameter("refBizEntityID", bizData.RefBizEntityID ?? ""));
            ps.Add(SqlCommon.CreateDataParameter("rowFilter", bizData.RowFilter ?? ""));
            try
            {

                // On success the same bizData object is returned with its new ID set. Any
                // exception is swallowed and the method returns null.
                DbAccess.Execute(new string[] { sql }, ps);
                bizData.ID =id;
                return bizData;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 更新
        /// </summary>
        /// <param name="bizData"></param>
        public  bool Update(BizData  bizData)
        {
            ArrayList sqls = new ArrayList();

            // Writes every column of the row whose id is @id. If no row has that id, the statement
            // still runs and changes nothing.
            sqls.Add("UPDATE Base_BizData SET " +
                " BizEntityID=@bizEntityID,DataEntityId=@dataEntityID" + ",isprimary=" + (bizData.IsPrimary ? 1 : 0) + ",isapprove=" + (bizData.IsApproveControl ? 1 : 0) +
                ",relatedcolumnid=@relatedColumnID,relatedmaincolumnid=@relatedMainColumnID,readonly=" + (bizData.ReadOnly ? 1 : 0) + 
                " ,notneedsecurity=" + (bizData.NotNeedSecurity ? 1 : 0) + ",orderno=" + bizData.OrderNo + ", cardinput=" + (bizData.CardInput ? 1 : 0) + ",batchupdate=" + (bizData.BatchUpdate ? 1 : 0) +
                ", PageSize=" + bizData.PageSize + ",refbizentityid=@refBizEntityID,notallownull=" + (bizData.NotAllowNull ? 1 : 0) + ",DisplayInList=" + (bizData.DisplayInList ? 1 : 0) + ",NotCascadeDelete=" + (bizData.NotCascadeDelete ? 1 : 0) +
                ", rowfilter=@rowFilter,  NotAllowAdd=" + (bizData.NotAllowAdd ? 1 : 0) + ",  NotAllowDelete=" + (bizData.NotAllowDelete ? 1 : 0) + "  WHERE id=@id");


            // When the link is now primary, UI rows of the same business entity that pointed at
            // this link get their bizdataid cleared. Both statements run in one DbAccess.Execute
            // call with the same parameter list.
            if (bizData.IsPrimary)
            {
                sqls.Add("update base_bizentityui set bizdataid='' where bizentityid=@bizEntityID and bizdataid=@id");
            }

            ArrayList ps = new ArrayList();
            // Both statements use these parameters. @id and @bizEntityID serve the UPDATE and the
            // optional second statement.
            ps.Add(SqlCommon.CreateDataParameter("id", bizData.ID ?? ""));
            ps.Add(SqlCommon.CreateDataParameter("bizEntityID", bizData.BizEntityID ?? ""));
            ps.Add(SqlCommon.CreateDataParameter("dataEntityID", bizData.DataEntityID ?? ""));
            ps.Add(SqlCommon.CreateDataParameter("relatedColumnID", bizData.RelatedColumnID ?? ""));
            ps.Add(SqlCommon.CreateDataParameter("relatedMainColumnID", bizData.RelatedMainColumnID ?? ""));
            ps.Add(SqlCommon.CreateDataParameter("refBizEntityID", bizData.RefBizEntityID ?? ""));
            ps.Add(SqlCommon.CreateDataParameter("rowFilter", bizData.RowFilter ?? ""));

            try
            {
                // Returns false on any exception and true otherwise, even when no row matched.
                DbAccess.Execute(SqlCommon.GetArray(sqls), ps);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="id"></param>
        public  bool Delete(string id)
        {
            // Deletes the link row and then all Base_BizColumn rows that belong to it. The id is
            // passed as given, without null coalescing.
            string[] sqls = new string[2];
            sqls[0] = "DELETE FROM Base_BizData WHERE id=@id";
            sqls[1] = "DELETE FROM Base_BizColumn  WHERE BizDataID=@id";
            try
            {


                ArrayList parameters = new ArrayList();
                parameters.Add(SqlCommon.CreateDataParameter("id", id));
                DbAccess.Execute(sqls, parameters);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 获取业务实体的数据实体列表
        /// </summary>
        /// <param name="bizEntityID"></param>
        public IList<BizData> GetAll(string bizEntityID)
        {
         
            // Base_BizData lists are cached per business entity in a static dictionary shared by
            // all instances. The dictionary is created on first use.
            if (Pelleren.DataAccess.Context.Bds == null)
                Pelleren.DataAccess.Context.Bds = new Dictionary<string, IList<BizData>>();

               // On a cache miss the list is loaded once, ordered by orderno and then id. Later
               // calls for the same bizEntityID return the cached rows without querying. No method
               // in this class removes an entry.
               if (!Pelleren.DataAccess.Context.Bds.ContainsKey(bizEntityID))
              {
                  List<BizData> bds = new List<BizData>();
                  string sql = "SELECT a.id,bizentityid,a.dataentityid,isprimary,isapprove,relatedcolumnid,relatedmaincolumnid,dataentityname,a.readonly,b.dataentitycode,notneedsecurity,a.orderno,cardinput,batchupdate,pagesize,a.refbizentityid,a.notallownull,displayinlist,NotCascadeDelete,rowfilter,NotAllowAdd,NotAllowDelete " +
                              " FROM Base_BizData a left join Base_DataEntity b on a.dataentityid=b.id where a.bizentityid=@bizEntityID order by a.orderno,a.id";

                  ArrayList ps = new ArrayList();
                  ps.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
                  // The left join supplies dataentityname and dataentitycode. A link whose data
                  // entity is missing still loads, and those two names come back empty.
                  DataSet ds = DbAccess.Query(sql,ps );

                  for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                  {
                      DataRow dr = ds.Tables[0].Rows[i];
                      bds.Add(CreateBizData(dr));      
                  }
                  // The key was just found absent, so Remove does nothing here. Add would throw if
                  // the key were already present.
                  Pelleren.DataAccess.Context.Bds.Remove(bizEntityID);
                  Pelleren.DataAccess.Context.Bds.Add(bizEntityID, bds);
              }
               // Returns a new list holding the same BizData objects. Callers can add or remove
               // items without changing the cache, but changes to the objects themselves are
               // shared.
               List<BizData> nBds = new List<BizData>();
               for (int i = 0; i < Pelleren.DataAccess.Context.Bds[bizEntityID].Count; i++)
                   nBds.Add(Pelleren.DataAccess.Context.Bds[bizEntityID][i]);
            return nBds;
        }


        /// <summary>
        /// 根据ID获取业务数据
        /// </summary>
        /// <param name="id"></param>
        public  BizData  Get(string id)
        {
            // An empty id returns null without a query. A null id throws, because Length is read
            // first.
            if (id.Length==0)
                return null;

          
            string sql = "SELECT a.id,bizentityid,a.dataentityid,isprimary,isapprove,relatedcolumnid,relatedmaincolumnid,dataentityname,a.readonly,b.dataentitycode,notneedsecurity,a.orderno,cardinput,batchupdate,pagesize,a.refbizentityid,a.notallownull,displayinlist,NotCascadeDelete,rowfilter,NotAllowAdd,NotAllowDelete " +
                        " FROM Base_BizData a left join Base_DataEntity b on a.dataentityid=b.id where a.id=@id";

            ArrayList ps = new ArrayList();
            ps.Add(SqlCommon.CreateDataParameter("id", id));

            DataSet ds = DbAccess.Query(sql, ps);

            // Takes the first row. If no row matches the id, reading Rows[0] throws.
            DataRow dr = ds.Tables[0].Rows[0];

            return CreateBizData(dr);
        }

        /// <summary>
        /// 根据业务实体ID，数据实体名称名称获取业务数据
        /// </summary>
        /// <param name="bizEntityID"></param>
        /// <param name="name"></param>
        public BizData GetByName(string bizEntityID,string name)
        {
            // Matches on the data entity's name, not its id. An empty name returns null, and a
            // missing match throws at Rows[0].
            if (name.Length == 0)
                return null;
          

            string sql = "SELECT a.id,bizentityid,a.dataentityid,isprimary,isapprove,relatedcolumnid,relatedmaincolumnid,dataentityname,a.readonly,b.dataentitycode,notneedsecurity,a.orderno,cardinput,batchupdate,pagesize,a.refbizentityid,a.notallownull,displayinlist,NotCascadeDelete,rowfilter,NotAllowAdd,NotAllowDelete " +
                        " FROM Base_BizData a left join Base_DataEntity b on a.dataentityid=b.id where a.BizEntityID=@bizEntityID and  b.dataentityname=@name";

            ArrayList ps = new ArrayList();
            ps.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
            ps.Add(SqlCommon.CreateDataParameter("name", name));


            DataSet ds = DbAccess.Query(sql, ps);

            DataRow dr = ds.Tables[0].Rows[0];

            return CreateBizData(dr);
        }

        public BizData Get(string bizEntityID, string dataEntityID)
        {
            // Only an empty bizEntityID short-circuits to null. An empty dataEntityID still runs
            // the query, and a missing match throws at Rows[0].
            if (bizEntityID.Length == 0)
                return null;


            string sql = "SELECT a.id,bizentityid,a.dataentityid,isprimary,isapprove,relatedcolumnid,relatedmaincolumnid,dataentityname,a.readonly,dataentitycode,notneedsecurity,a.orderno,cardinput,batchupdate,pagesize,a.refbizentityid,a.notallownull,DisplayInList,NotCascadeDelete,rowfilter,NotAllowAdd,NotAllowDelete " +
                        " FROM Base_BizData a left join Base_DataEntity b on a.dataentityid=b.id where a.bizentityid=@bizEntityID and a.dataentityid=@dataEntityID ";
              

            ArrayList ps = new ArrayList();
            ps.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
            ps.Add(SqlCommon.CreateDataParameter("dataEntityID", dataEntityID));

            DataSet ds = DbAccess.Query(sql,ps);

            DataRow dr = ds.Tables[0].Rows[0];

            return CreateBizData(dr);
        }

        /// <summary>
        /// 获取新ID
        /// </summary>
        private string NewID()
        {

            // Asks SqlCommon for the next ID of Base_BizData.ID under the NumberTokyo rule, using
            // the context given through SetContext.
            return sqlCommon.NewIDByRule("Base_BizData", "ID", IncreaseRules.NumberTokyo, null);
        }

        /// <summary>
        /// 检查增加数据是否有效
        /// </summary>
        /// <param name="bizData"></param>
        public string CheckAdd(BizData bizData)
        {
            // Checks run in order and the first failure wins: a blank data entity, then a
            // duplicate link, then a second primary link. A null DataEntityID throws here.
            if (bizData.DataEntityID.Length == 0)
            {
                return "数据实体编码不可为空！";
            }
            else if (DataEntityExists(bizData.BizEntityID, bizData.DataEntityID))
                return "数据实体不能重复!";
            else if (HasPrimary(bizData.BizEntityID) && bizData.IsPrimary)
                return "该业务实体下已经有主数据实体！";
            else

                return "";           
            
        }

        /// <summary>
        /// True if at least one Base_BizData row has this pair. Null IDs are searched as empty
        /// strings.
        /// </summary>
        private bool DataEntityExists(string bizEntityID, string dataEntityID)
        {
            string sql = "SELECT * FROM Base_BizData where DataEntityID=@dataEntityID and bizentityid=@bizEntityID";

            ArrayList ps = new ArrayList();
            ps.Add(SqlCommon.CreateDataParameter("dataEntityID", dataEntityID ?? ""));
            ps.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID ?? ""));

            DataSet ds = DbAccess.Query(sql, ps);
            return ds.Tables[0].Rows.Count > 0;
        }

        /// <summary>
        /// True if any row of the business entity has isprimary=1.
        /// </summary>
        private bool HasPrimary(string bizEntityID)
        {
            string sql = "SELECT * FROM Base_BizData where bizentityid=@bizEntityID and isprimary=1";

            ArrayList ps = new ArrayList();
            ps.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));

            DataSet ds = DbAccess.Query(sql, ps);
            if (ds.Tables[0].Rows.Count > 0)
                return true;
            else
                return false;
        }

        public string CheckUpdate(BizData bizData)
        {
            if (bizData.DataEntityID.Length == 0)
            {
                return "数据实体编码不可为空！";
            }
            else
            {


                // Loads the stored row by ID through a fresh instance. A missing row makes Get
                // throw.
                BizDataManager bm = new BizDataManager();
                BizData nBizData = bm.Get(bizData.ID);

                // The duplicate check runs only when the data entity changed. Otherwise the row
                // being edited would count as its own duplicate.
                if (nBizData.DataEntityID != bizData.DataEntityID)
                {
                    if (DataEntityExists(bizData.BizEntityID, bizData.DataEntityID))
                        return "数据实体不能重复!";
                }

                // The primary check runs only when the link goes from non-primary to primary.
                // Saving a link that is already primary passes even though HasPrimary would find
                // it.
                if (!nBizData.IsPrimary && bizData.IsPrimary)
                {
                    if (HasPrimary(bizData.BizEntityID))
                        return "该业务实体下已经有主数据实体！";
                }

                return "";
            }
        }

        /// <summary>
        /// Places no limits on deletion and always returns an empty string.
        /// </summary>
        public string CheckDelete(string id)
        {
            return "";
        }

        /// <summary>
        /// 根据业务实体获取列列表
        /// </summary>
        /// <param name="bizEntityID"></param>
        public DataSet ColumnInList(string bizEntityID)
        {
            // Returns one row per visible-in-list column of the business entity, with Chinese
            // column aliases as the result headers, ordered by data entity id.
            string sql = "SELECT dataentityname as 数据实体,datacolumnname as 实体列,width as 宽度,height as 高度,c.readonly as 只读  FROM Base_BizEntity a left join Base_BizData b on a.id=b.bizentityid left join Base_BizColumn c on b.id=c.bizdataid " +
                    " left join Base_DataColumn d on c.datacolumnid=d.id left join Base_DataEntity e on b.dataentityid=e.id " +
                         " where bizentityid=@bizEntityID and visibleInList=1 order by b.dataentityid";

            ArrayList ps = new ArrayList();
            ps.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));

            return DbAccess.Query(sql, ps);
        }

        /// <summary>
        /// 根据业务实体，获取主数据实体
        /// </summary>
        /// <param name="bizEntityID"></param>
        public BizData GetPrimaryEntity(string bizEntityID)
        {
            // 如果业务实体下只有1个数据，直接返回
            IList<BizData> bizDatas = GetAll(bizEntityID);
            // With exactly one link, that link is returned whether or not it is flagged primary,
            // and no query runs.
            if (bizDatas.Count == 1)
            {
                return bizDatas[0];
            }

            string sql = "SELECT a.id,bizentityid,a.dataentityid,isprimary,isapprove, relatedcolumnid,relatedmaincolumnid,dataentityname,a.readonly,dataentitycode,notneedsecurity,a.orderno,cardinput,batchupdate,pagesize,a.refbizentityid,a.notallownull,displayinlist,NotCascadeDelete,rowfilter,NotAllowAdd,NotAllowDelete " +
                 " FROM Base_BizData a left join Base_DataEntity b on a.dataentityid=b.id " +
                 " where bizEntityID=@bizEntityID and isprimary=1 ";

            ArrayList ps = new ArrayList();
            ps.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));

            DataSet ds = DbAccess.Query(sql,ps);

            // If no row is flagged primary, the first link from GetAll is used, meaning lowest
            // orderno and then lowest id. With no links at all the result is null. Example: three
            // links with orderno 2, 1, 3 and none primary gives the link with orderno 1.
            if (ds.Tables[0].Rows.Count == 0)
            {
                if (bizDatas.Count > 0)
                    return bizDatas[0];
                else
                    return null;
            }
            else
            {
                // If several rows are flagged primary, the first row the query returns is used.
                DataRow dr = ds.Tables[0].Rows[0];
                return CreateBizData(dr);
            }

        }

        /// <summary>
        /// 根据datarow创建bizdata
        /// </summary>
        /// <param name="dr"></param>
        public BizData CreateBizData(DataRow dr)
        {
            // A bit column reads as a bool whose text is "True" or "False". A DBNull value gives
            // "", so a NULL flag becomes false.
            bool isPrimary = (dr["isprimary"].ToString() == "True" ? true : false);
            bool isApprove = (dr["isApprove"].ToString() == "True" ? true : false);
            bool readOnly = (dr["readonly"].ToString() == "True" ? true : false);

            bool notNeedsecurity = (dr["notneedsecurity"].ToString() == "True" ? true : false);

            bool notAllowNull = (dr["notAllowNull"].ToString() == "True" ? true : false);
           

            int orderNo = 0;
            // DBNull is not null, but its text is "", so a NULL orderno stays 0. Any other text
            // that is not an integer makes int.Parse throw.
            if (dr["orderno"] != null && dr["orderno"].ToString() != "")
                orderNo = int.Parse(dr["orderno"].ToString());
            bool cardInput = (dr["cardInput"].ToString() == "True" ? true : false);
            bool batchUpdate = (dr["batchUpdate"].ToString() == "True" ? true : false);


            bool displayInList = (dr["DisplayInList"].ToString() == "True" ? true : false);

            bool notCascadeDelete = (dr["NotCascadeDelete"].ToString() == "True" ? true : false);

           

            int pageSize = 0;
            // TryParse leaves pageSize at 0 for NULL or non-numeric text.
            int.TryParse(dr["pagesize"].ToString(), out pageSize);


            bool notAllowAdd = (dr["NotAllowAdd"].ToString() == "True" ? true : false);

            bool notAllowDelete = (dr["NotAllowDelete"].ToString() == "True" ? true : false);

            // String columns use ToString, so NULL values become "". The arguments follow the
            // constructor's positional order, so a new column must be added in the matching
            // position.
            return new BizData(dr["ID"].ToString(), dr["BizEntityID"].ToString(), dr["DataEntityID"].ToString(), isPrimary, isApprove, dr["relatedcolumnid"].ToString(), dr["relatedmaincolumnid"].ToString(), dr["dataentityname"].ToString(), readOnly, dr["dataentitycode"].ToString(), notNeedsecurity, orderNo, cardInput, batchUpdate,pageSize, dr["refbizentityid"].ToString(),notAllowNull,displayInList,notCascadeDelete, dr["rowfilter"].ToString(),notAllowAdd,notAllowDelete);
        }

        public string GetOrderBy(BizData bizData)
        {
            // Column positions used below: 0 is the owning entity name, 1 the column code, 2 the
            // sort option, 3 the referenced entity name, 4 the referenced display column code, 5
            // the column name, and 6 multiselect. Only sortable, list-visible columns with a
            // non-empty option and code are included, in ordernumber order.
            string selectColumn = "select d.dataentityname,b.datacolumncode,a.orderoption,e.dataentityname,f.datacolumncode,b.datacolumnname,b.rsmultiselect as multiselect  from base_bizcolumn a left join base_datacolumn b on a.datacolumnid=b.id " +
                    " left join base_bizdata c on a.bizdataid=c.id " +
                    " left join base_dataentity d on c.dataentityid=d.id " +
                    " left join base_dataentity e on b.rsentity=e.id " +
                    " left join base_datacolumn f on b.RsDisplayColumn=f.id " +
                    " where ordercolumn=1 and orderoption<>'' and VisibleInList=1 and a.bizdataid=@bizDataID and b.datacolumncode<>''  order by ordernumber";
            ArrayList ps = new ArrayList();
            ps.Add(SqlCommon.CreateDataParameter("bizDataID", bizData.ID ?? ""));
            DataSet ds = DbAccess.Query(selectColumn, ps);

            string orderBy = "";
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                string orderOption = "ASC";
                // The query already excludes empty options, and a DBNull cell is never null, so
                // this test always passes. The value 升序 gives ASC and any other value gives DESC.
                if (ds.Tables[0].Rows[i][2] != null)
                    orderOption = (ds.Tables[0].Rows[i][2].ToString() == "升序" ? "ASC" : "DESC");
                // A column without a referenced entity, or a multiselect one, sorts on its own
                // table. Example: entity Order, code Amount, 升序 gives [Order].[Amount] ASC.
                if (ds.Tables[0].Rows[i][3].ToString() == "" || ds.Tables[0].Rows[i]["multiselect"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    if (orderBy == "")
                        orderBy = "[" + ds.Tables[0].Rows[i][0].ToString() + "].[" + ds.Tables[0].Rows[i][1].ToString() + "] " + orderOption;
                    else
                        orderBy = orderBy + ",[" + ds.Tables[0].Rows[i][0].ToString() + "].[" + ds.Tables[0].Rows[i][1].ToString() + "] " + orderOption;                 
                }
                else
                {
                    // A reference column sorts on the alias built from column name and referenced
                    // entity. Example: column Customer, entity Client, display code Name,
                    // descending gives [Customer_Client].[Name] DESC.
                    if (orderBy == "")
                        orderBy = "[" + ds.Tables[0].Rows[i][5].ToString() + "_" + ds.Tables[0].Rows[i][3].ToString() + "].[" + ds.Tables[0].Rows[i][4].ToString() + "] " + orderOption;
                    else
                        orderBy = orderBy + ",[" + ds.Tables[0].Rows[i][5].ToString() + "_" + ds.Tables[0].Rows[i][3].ToString() + "].[" + ds.Tables[0].Rows[i][4].ToString() + "] " + orderOption;
                }
            }

            // Terms are joined by commas with no leading ORDER BY keyword. No matching columns
            // gives "".
            return orderBy;
        }

        public string GetOrderByForSelect(BizData bizData)
        {
            // Uses the same column filter as GetOrderBy but reads only datacolumnname.
            string selectColumn = "select d.dataentityname,b.datacolumncode,a.orderoption,e.dataentityname,f.datacolumncode,b.datacolumnname,b.rsmultiselect as multiselect  from base_bizcolumn a left join base_datacolumn b on a.datacolumnid=b.id " +
                    " left join base_bizdata c on a.bizdataid=c.id " +
                    " left join base_dataentity d on c.dataentityid=d.id " +
                    " left join base_dataentity e on b.rsentity=e.id " +
                    " left join base_datacolumn f on b.RsDisplayColumn=f.id " +
                    " where ordercolumn=1 and orderoption<>'' and VisibleInList=1 and a.bizdataid=@bizDataID and b.datacolumncode<>''  order by ordernumber";
            ArrayList ps = new ArrayList();
            ps.Add(SqlCommon.CreateDataParameter("bizDataID", bizData.ID ?? ""));
            DataSet ds = DbAccess.Query(selectColumn, ps);

            string orderBy = "";
            // Yields bracketed column names separated by ", " with no ASC or DESC. Example: Amount
            // and Date give [Amount], [Date].
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                if (orderBy == "")
                    orderBy = "[" + ds.Tables[0].Rows[i]["datacolumnname"].ToString() + "]";
                else
                    orderBy = orderBy + ", [" + ds.Tables[0].Rows[i]["datacolumnname"].ToString() + "]";
            }

            return orderBy;
        }

        public string GetOrderByForSub(BizData bizData)
        {
            // Same query and same branch rules as GetOrderBy, so for the same bizData both return
            // identical text.
            string selectColumn = "select d.dataentityname,b.datacolumncode,a.orderoption,e.dataentityname,f.datacolumncode,b.datacolumnname,b.rsmultiselect as multiselect  from base_bizcolumn a left join base_datacolumn b on a.datacolumnid=b.id " +
                    " left join base_bizdata c on a.bizdataid=c.id " +
                    " left join base_dataentity d on c.dataentityid=d.id " +
                    " left join base_dataentity e on b.rsentity=e.id " +
                    " left join base_datacolumn f on b.RsDisplayColumn=f.id " +
                    " where ordercolumn=1 and orderoption<>'' and VisibleInList=1 and a.bizdataid=@bizDataID and b.datacolumncode<>''  order by ordernumber";
            ArrayList ps = new ArrayList();
            ps.Add(SqlCommon.CreateDataParameter("bizDataID", bizData.ID ?? ""));
            DataSet ds = DbAccess.Query(selectColumn, ps);

            string orderBy = "";
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                string orderOption = "ASC";
                if (ds.Tables[0].Rows[i][2] != null)
                    orderOption = (ds.Tables[0].Rows[i][2].ToString() == "升序" ? "ASC" : "DESC");
                if (ds.Tables[0].Rows[i][3].ToString() == "" || ds.Tables[0].Rows[i]["multiselect"].ToString().Equals("true", StringComparison.OrdinalIgnoreCase))
                {
                    if (orderBy == "")
                        orderBy = "[" + ds.Tables[0].Rows[i][0].ToString() + "].[" + ds.Tables[0].Rows[i][1].ToString() + "] " + orderOption;
                    else
                        orderBy = orderBy + ",[" + ds.Tables[0].Rows[i][0].ToString() + "].[" + ds.Tables[0].Rows[i][1].ToString() + "] " + orderOption;
                }
                else
                {
                    if (orderBy == "")
                        orderBy = "[" + ds.Tables[0].Rows[i][5].ToString() + "_" + ds.Tables[0].Rows[i][3].ToString() + "].[" + ds.Tables[0].Rows[i][4].ToString() + "] " + orderOption;
                    else
                        orderBy = orderBy + ",[" + ds.Tables[0].Rows[i][5].ToString() + "_" + ds.Tables[0].Rows[i][3].ToString() + "].[" + ds.Tables[0].Rows[i][4].ToString() + "] " + orderOption;
                }
            }
        
            return orderBy;
        }

        public string GetOrderByUseColumnName(BizData bizData)
        {
            // Same filter as GetOrderBy, but each term is the bracketed column name at position 5
            // with its direction, without a table prefix.
            string selectColumn = "select d.dataentityname,b.datacolumncode,a.orderoption,e.dataentityname,f.datacolumncode,b.datacolumnname,b.rsmultiselect as multiselect  from base_bizcolumn a left join base_datacolumn b on a.datacolumnid=b.id " +
                    " left join base_bizdata c on a.bizdataid=c.id " +
                    " left join base_dataentity d on c.dataentityid=d.id " +
                    " left join base_dataentity e on b.rsentity=e.id " +
                    " left join base_datacolumn f on b.RsDisplayColumn=f.id " +
                    " where ordercolumn=1 and orderoption<>'' and VisibleInList=1 and a.bizdataid=@bizDataID and b.datacolumncode<>''  order by ordernumber";
            ArrayList ps = new ArrayList();
            ps.Add(SqlCommon.CreateDataParameter("bizDataID", bizData.ID ?? ""));
            DataSet ds = DbAccess.Query(selectColumn, ps);

            string orderBy = "";
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                string orderOption = "ASC";
                if (ds.Tables[0].Rows[i][2] != null)
                    orderOption = (ds.Tables[0].Rows[i][2].ToString() == "升序" ? "ASC" : "DESC");
               
                // Example: columns Amount 升序 and Date descending give [Amount] ASC,[Date] DESC.
                if (orderBy == "")
                    orderBy = "[" + ds.Tables[0].Rows[i][5].ToString() + "] "+orderOption;
                else
                    orderBy = orderBy + ",[" + ds.Tables[0].Rows[i][5].ToString() + "] " + orderOption;
            }

            return orderBy;
        }

        public string GetOrderByForSubData(BizData bizData)
        {
            // Unlike the other builders, this query does not require VisibleInList=1 or a
            // non-empty orderoption. It selects only the owning entity name, column code and
            // option.
            string selectColumn = "select d.dataentityname,b.datacolumncode,a.orderoption from base_bizcolumn a left join base_datacolumn b on a.datacolumnid=b.id " +
                    " left join base_bizdata c on a.bizdataid=c.id " +
                    " left join base_dataentity d on c.dataentityid=d.id" +
                    " where ordercolumn=1 and a.bizdataid=@bizDataID and b.datacolumncode<>''  order by ordernumber";
            ArrayList ps = new ArrayList();
            ps.Add(SqlCommon.CreateDataParameter("bizDataID", bizData.ID ?? ""));
            DataSet ds = DbAccess.Query(selectColumn, ps);

            string orderBy = "";
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                string orderOption = "ASC";
                // An empty or NULL option falls back to ASC here, since those rows are not
                // filtered out. 升序 gives ASC and any other value gives DESC.
                if (ds.Tables[0].Rows[i][2] != null && ds.Tables[0].Rows[i][2].ToString() != "")
                    orderOption = (ds.Tables[0].Rows[i][2].ToString() == "升序" ? "ASC" : "DESC");
             
                // Every term is qualified by the owning entity, with no reference-column alias.
                // Example: [Order].[Amount] ASC.
                if (orderBy == "")
                    orderBy = "[" + ds.Tables[0].Rows[i][0].ToString() + "].[" + ds.Tables[0].Rows[i][1].ToString() + "] " + orderOption;
                else
                    orderBy = orderBy + ",[" + ds.Tables[0].Rows[i][0].ToString() + "].[" + ds.Tables[0].Rows[i][1].ToString() + "] " + orderOption;
            }

            return orderBy;
        }

        #endregion
    }
}
