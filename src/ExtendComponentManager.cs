/*
 * Reads and writes extension-component records in the Base_ExtendComponent table, keyed by
 * business entity ID, using parameterized SQL. SetContext hands the context to the shared
 * SqlCommon helper, which builds the parameters and generates new IDs. Queries and commands then
 * run through DbAccess. Insert deletes any row with the same business entity ID before adding its
 * own, so it acts as a replace. Insert, Update and Delete catch every exception and return false
 * instead of throwing.
 */
using System.Data;
using DatabaseProvider;
using Pelleren.DatabaseProvider;
 
 
using System.Collections;


namespace Pelleren.SqlServer
{
    /// <summary>
    /// 扩展组件管理器
    /// </summary>
    public class ExtendComponentManager : DataAccess.IExtendComponentManager
    {
        /// <summary>
        /// Starts as a fresh context and is replaced by SetContext.
        /// </summary>
        private Pelleren.DataAccess.CurrentContext Context = new Pelleren.DataAccess.CurrentContext();

        SqlCommon SqlCommon = new SqlCommon();

        public void SetContext(DataAccess.CurrentContext Context)
        {
            this.Context = Context;
            // Keeps the helper's context in step with this class's context.
            SqlCommon.SetContext(Context);
        }

        /// <summary>
        /// 按业务对象ID取扩展组件信息
        /// </summary>
        /// <param name="bizEntityID"></param>
        public Pelleren.DataAccess.ExtentComponent Get(string bizEntityID)
        {
            // When no row matches, this default-constructed object is returned rather than null,
            // so callers cannot detect absence by a null check.
            Pelleren.DataAccess.ExtentComponent extentComponent = new Pelleren.DataAccess.ExtentComponent();

            string sql = "SELECT * FROM Base_ExtendComponent WHERE BizEntityID=@bizEntityID";

            ArrayList sqlParmList = new ArrayList();
            sqlParmList.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));

            DataSet ds = DbAccess.Query(sql, sqlParmList);
            
            // If several rows share the ID, only the first one returned is used.
            if (ds.Tables[0].Rows.Count > 0)
            {
                DataRow dr = ds.Tables[0].Rows[0];

                // Values are read with ToString, so a database null becomes an empty string.
                extentComponent = new Pelleren.DataAccess.ExtentComponent(dr["id"].ToString(), dr["ExtendComponentName"].ToString(), dr["ClassName"].ToString(), dr["AssemblyName"].ToString(), dr["bizentityid"].ToString());
            }

            return extentComponent;
        }

        /// <summary>
        /// 插入扩展组件
        /// </summary>
        /// <param name="extendComponent"></param>
        /// <returns></returns>
        public bool Insert(Pelleren.DataAccess.ExtentComponent extendComponent)
        {
            // Removes any earlier row for this business entity ID so the insert replaces it; the
            // result of Delete is ignored.
            Delete(extendComponent.BizEntityID);

            string sql = "INSERT INTO Base_ExtendComponent (" +
                "id," +
                "extendcomponentname," +
                "bizentityid," +
                "assemblyname," +
                "classname" +
                ") values (" +
                "@id," +
                "@name," +
                "@bizEntityID," +
                "@assemblyName," +
                "@className)";

            ArrayList sqlParmList = new ArrayList();
            // The stored id always comes from NewID, so any ID already set on the passed object is
            // not saved.
            sqlParmList.Add(SqlCommon.CreateDataParameter("id", this.SqlCommon.NewID("Base_ExtendComponent")));
            // Null properties are stored as empty strings, here and in Update.
            sqlParmList.Add(SqlCommon.CreateDataParameter("name", extendComponent.Name ?? ""));
            sqlParmList.Add(SqlCommon.CreateDataParameter("bizEntityID", extendComponent.BizEntityID ?? ""));
            sqlParmList.Add(SqlCommon.CreateDataParameter("assemblyName", extendComponent.AssemblyName ?? ""));
            sqlParmList.Add(SqlCommon.CreateDataParameter("className", extendComponent.ClassName ?? ""));
            try
            {
                DbAccess.Execute(sql, sqlParmList);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 更新扩展组件信息
        /// </summary>
        /// <param name="extendComponent"></param>
        public bool Update(Pelleren.DataAccess.ExtentComponent extendComponent)
        {
            // Rows are matched by bizentityid, not by id. True means only that no exception was
            // raised, not that a row changed.
            string sql = "UPDATE Base_ExtendComponent " +
                " SET " +
                "extendcomponentname=@name, " +
                "assemblyname=@assemblyName," +
                "classname=@className" +
                 " WHERE bizentityid=@bizEntityID";

            ArrayList sqlParmList = new ArrayList();
            sqlParmList.Add(SqlCommon.CreateDataParameter("name", extendComponent.Name ?? ""));
            sqlParmList.Add(SqlCommon.CreateDataParameter("assemblyName", extendComponent.AssemblyName ?? ""));
            sqlParmList.Add(SqlCommon.CreateDataParameter("className", extendComponent.ClassName ?? ""));
            // A null BizEntityID becomes "", so it targets rows stored with an empty business
            // entity ID.
            sqlParmList.Add(SqlCommon.CreateDataParameter("bizEntityID", extendComponent.BizEntityID ?? ""));
            try
            {
                DbAccess.Execute(sql, sqlParmList);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 删除扩展组件信息
        /// </summary>
        /// <param name="bizEntityID"></param>
        public bool Delete(string bizEntityID)
        {
            string strSql = "DELETE FROM Base_ExtendComponent WHERE BizEntityID=@bizEntityID";
            try
            {
                // Parameter creation sits inside the try, so a failure here also yields false.
                ArrayList parameters = new ArrayList();
                parameters.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));

                // Deleting an ID with no matching row still returns true.
                DbAccess.Execute(strSql, parameters);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
