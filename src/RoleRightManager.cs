/*
 * Reads and writes role permissions in four stores: Base_RoleRight holds rights per business
 * entity, Base_RoleSysRight per system function, Base_RoleDataRight per data column, and
 * base_roleaccredit holds delegations from one user to another; role lists come from Base_Role.
 * Each method builds a SQL string, collects named values from SqlCommon.CreateDataParameter in an
 * ArrayList, and runs it through DbAccess.Query or DbAccess.Execute. Boolean flags and the current
 * local time are written into the SQL text itself, while identifiers go in as parameters. Write
 * methods turn any exception into a false result. Call SetContext before writing so the recorded
 * user name and ID generation use the caller's context.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Collections;
using Pelleren.DatabaseProvider;
using Pelleren.DataAccess;

namespace Pelleren.SqlServer
{
    /// <summary>
    /// Holds no cached data: every call goes to the database, so two calls can see different
    /// results if other writers change the tables in between.
    /// </summary>
    public class RoleRightManager : IRoleRightManager
    {
        /// <summary>
        /// Starts as a fresh CurrentContext so the class works without SetContext, but then
        /// createby and updateby get whatever UserName that default context carries, or "" if it is
        /// null.
        /// </summary>
        private CurrentContext Context = new CurrentContext();
        /// <summary>
        /// Instance helper used only for NewIDByRule; the static SqlCommon.CreateDataParameter
        /// calls do not go through this field.
        /// </summary>
        private SqlCommon sqlCommon = new SqlCommon();

        /// <summary>
        /// 设置当前上下文
        /// </summary>
        /// <param name="context">当前上下文</param>
        public void SetContext(CurrentContext Context)
        {
            // Both assignments are needed: this field supplies UserName for createby and updateby,
            // and the SqlCommon instance gets the same context before it generates IDs, so the two
            // stay in step.
            this.Context = Context;
            sqlCommon.SetContext(Context);
        }

        public bool Insert(RoleRight roleRight)
        {
            // Business-entity rights are kept unique per role and entity, so an existing row for
            // this pair makes Insert a no-op.
            string sql = "select id from Base_RoleRight where roleid=@roleID and bizentityid=@bizEntityID";
            ArrayList args = new ArrayList();
            args.Add(SqlCommon.CreateDataParameter("roleID", roleRight.RoleID ?? ""));
            args.Add(SqlCommon.CreateDataParameter("bizEntityID", roleRight.BizEntityID ?? ""));
            DataSet ds = DbAccess.Query(sql, args);
            // A match returns false without writing. The caller cannot tell this from an insert
            // that failed, because both give false.
            if (ds.Tables[0].Rows.Count > 0)
                return false;
            //summary 插入Insert Base_RoleRight数据库更新.</summary>
            sql = "INSERT INTO Base_RoleRight (ID,roleid,bizentityid,allowAdd,allowread,orgsecurity,rolesecurity,usersecurity,"
                + "createon,createby,updateon,updateby,updateversion,approveby,allowdelete,allowedit,allowapprove,uidesign,allowoutput,updatefromexcel,ImportFromExcel,OutputToExcel) values ("
                + "@id,"
                + "@roleID,"
                + "@bizEntityID,"
                + (roleRight.AllowAdd ? 1 : 0) + ","
                + (roleRight.AllowRead ? 1 : 0) + ","
                + (roleRight.OrgSecurity ? 1 : 0) + ","
                + (roleRight.RoleSecurity ? 1 : 0) + ","
                + (roleRight.UserSecurity ? 1 : 0) + ",'"
                + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "',@createBy,'','',0,'',"
                + (roleRight.AllowDelete ? 1 : 0) + "," + (roleRight.AllowEdit ? 1 : 0) + "," + (roleRight.AllowApprove ? 1 : 0) + "," + (roleRight.UiDesign ? 1 : 0) + "," + (roleRight.AllowOutput ? 1 : 0) + "," + (roleRight.UpdateFromExcel ? 1 : 0) + "," + (roleRight.ImportFromExcel ? 1 : 0) + "," + (roleRight.OutputToExcel ? 1 : 0) + ")";
            // The INSERT above writes each flag as a literal 1 or 0, for example AllowAdd true and
            // AllowRead false give "1,0". createon gets the current time as 'yyyy-MM-dd HH:mm:ss'
            // text, updateon, updateby and approveby get '', and updateversion starts at 0. The
            // value order must match the column list, so a new column needs an edit in both
            // places.
            ArrayList insertArgs = new ArrayList();
            // A fresh ID comes from NewID on every insert. The caller's roleRight.ID is ignored
            // here and is not updated with the new value.
            insertArgs.Add(SqlCommon.CreateDataParameter("id", NewID() ?? ""));
            insertArgs.Add(SqlCommon.CreateDataParameter("roleID", roleRight.RoleID ?? ""));
            insertArgs.Add(SqlCommon.CreateDataParameter("bizEntityID", roleRight.BizEntityID ?? ""));
            insertArgs.Add(SqlCommon.CreateDataParameter("createBy", this.Context.UserName ?? ""));
            // Returns true when Execute raises no exception; any database error, such as a key
            // clash on the generated ID, yields false.
            try
            {
                DbAccess.Execute(sql, insertArgs);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool Update(RoleRight roleRight)
        {
            //删除可能存在的多余记录
            try
            {
                // Removes other rows for the same role and entity before updating this one, so the
                // pair ends with at most one row. If roleRight.ID matches no row, every row for
                // the pair is deleted and the update that follows changes nothing.
                string sqlm = "delete from Base_RoleRight where id<>@id and roleid=@roleID and bizentityid=@bizEntityID";
                ArrayList deleteArgs = new ArrayList();
                deleteArgs.Add(SqlCommon.CreateDataParameter("id", roleRight.ID ?? ""));
                deleteArgs.Add(SqlCommon.CreateDataParameter("roleID", roleRight.RoleID ?? ""));
                deleteArgs.Add(SqlCommon.CreateDataParameter("bizEntityID", roleRight.BizEntityID ?? ""));
                // A failed delete is swallowed, and the update below still runs.
                DbAccess.Execute(sqlm, deleteArgs);
            }
            catch
            {
                //未删除trycatch
            }
            //summary 处理更新 update の Base_RoleRight数据.</summary>
            string sql = "update Base_RoleRight SET  roleid=@roleID,bizentityid=@bizEntityID,allowAdd=" + (roleRight.AllowAdd ? 1 : 0) + ",allowread=" + (roleRight.AllowRead ? 1 : 0) + ",orgsecurity=" + (roleRight.OrgSecurity ? 1 : 0) + ",rolesecurity=" + (roleRight.RoleSecurity ? 1 : 0) + ",usersecurity=" + (roleRight.UserSecurity ? 1 : 0)
                + ",updateon='" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "',updateby=@updateBy,updateversion=updateversion+1 , allowdelete=" + (roleRight.AllowDelete ? 1 : 0) + ", allowedit = " + (roleRight.AllowEdit ? 1 : 0) + ", allowapprove = " +
                (roleRight.AllowApprove ? 1 : 0) + ",  uidesign=" + (roleRight.UiDesign ? 1 : 0) + ", AllowOutput=" + (roleRight.AllowOutput ? 1 : 0) + ", UpdateFromExcel=" + (roleRight.UpdateFromExcel ? 1 : 0) + ", ImportFromExcel=" + (roleRight.ImportFromExcel ? 1 : 0) + ", OutputToExcel=" + (roleRight.OutputToExcel ? 1 : 0) + " where id=@id";
            // The UPDATE above sets updateon to the current time, sets updateby to the context
            // user and raises updateversion by one. createon, createby and approveby are left
            // unchanged.
            ArrayList args = new ArrayList();
            args.Add(SqlCommon.CreateDataParameter("roleID", roleRight.RoleID ?? ""));
            args.Add(SqlCommon.CreateDataParameter("bizEntityID", roleRight.BizEntityID ?? ""));
            args.Add(SqlCommon.CreateDataParameter("updateBy", this.Context.UserName ?? ""));
            // The row is located by id alone; roleid and bizentityid are overwritten with the
            // object's values, so a changed RoleID moves the row to another role.
            args.Add(SqlCommon.CreateDataParameter("id", roleRight.ID ?? ""));
            // Execute's result is not read, so true means only that no exception was raised, even
            // if no row had this id.
            try
            {
                DbAccess.Execute(sql, args);
                return true;
            }
            catch
            {
                return false;
            }

        }
        //删除角色业务对应表的记录
        public void DeleteRoleRight(String roleID)
        {
            // Removes every business-entity right of the role in one statement. Errors are
            // swallowed and nothing is returned, so the caller gets no sign of failure.
            String sql = "delete from Base_RoleRight where roleid=@roleID";
            try
            {
                ArrayList args = new ArrayList();
                args.Add(SqlCommon.CreateDataParameter("roleID", roleID));
                DbAccess.Execute(sql, args);
            }
            catch
            {
                //未删除trycatch
            }
        }
        /// <summary>
        /// Returns one entry per business entity that passes the id filter (ids not starting with
        /// '000', plus the two listed ids), whether or not the role has a stored right. The left
        /// join supplies NULL right columns where it has none.
        /// </summary>
        public IList<RoleRight> GetAll(string roleID)
        {
            //定义用户列表容器
            List<RoleRight> roleRightList = new List<RoleRight>();

            //构建查询字符串
            string sql = "SELECT distinct b.id,a.id as BizEntityID,AllowAdd,allowread,orgsecurity,rolesecurity,usersecurity,allowdelete,allowedit,allowapprove,uidesign,allowoutput,updateFromExcel,importfromexcel,outputtoexcel  FROM Base_bizentity a left join Base_RoleRight b  on a.id=b.bizentityid and roleid=@roleID where a.id not like '000%' or a.id in ('000004','000010') order by a.id";
            ArrayList args = new ArrayList();
            args.Add(SqlCommon.CreateDataParameter("roleID", roleID));

            //执行查询，获得数据集对象
            DataSet ds = DbAccess.Query(sql, args);

            // Any flag that is NULL because no right row matched converts to "" and so reads as
            // false. A stored true converts to "True".
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow dr = ds.Tables[0].Rows[i];
                //权限值
                bool allowAdd = (dr["AllowAdd"].ToString() == "True");
                //权限值
                bool AllowDelete = (dr["AllowDelete"].ToString() == "True");
                //权限值
                bool AllowEdit = (dr["AllowEdit"].ToString() == "True");
                //权限值
                bool AllowApprove = (dr["AllowApprove"].ToString() == "True");
                //权限值
                bool allowRead = (dr["allowread"].ToString() == "True");
                //权限值
                bool OrgSecurity = (dr["orgSecurity"].ToString() == "True");
                //权限值
                bool RoleSecurity = (dr["roleSecurity"].ToString() == "True");
                //权限值
                bool UserSecurity = (dr["userSecurity"].ToString() == "True");
                //权限值
                bool UiDesign = (dr["uiDesign"].ToString() == "True");
                //权限值
                bool AllowOutput = (dr["allowOutput"].ToString() == "True");
                //权限值
                bool UpdateFromExcel = (dr["updateFromExcel"].ToString() == "True");
                //权限值
                bool ImportFromExcel = (dr["importFromExcel"].ToString() == "True");
                //权限值
                bool OutputToExcel = (dr["outputToExcel"].ToString() == "True");
                //实例化对象
                RoleRight roleRight = new RoleRight();
                // A DBNull value is not null, so this branch always runs; DBNull.ToString() gives
                // "", so an entity with no stored right gets an empty ID. That empty ID is how
                // such a row differs from a saved one.
                if (dr["id"] != null)
                {
                    roleRight.ID = dr["id"].ToString();
                }
                roleRight.BizEntityID = dr["BizEntityID"].ToString();
                // RoleID is taken from the argument rather than the query, so rows without a
                // stored right still carry the requested role.
                roleRight.RoleID = roleID;
                roleRight.AllowRead = allowRead;
                roleRight.AllowAdd = allowAdd;
                roleRight.AllowDelete = AllowDelete;
                roleRight.AllowEdit = AllowEdit;
                roleRight.AllowApprove = AllowApprove;
                roleRight.OrgSecurity = OrgSecurity;
                roleRight.RoleSecurity = RoleSecurity;
                roleRight.UserSecurity = UserSecurity;
                roleRight.UiDesign = UiDesign;
                roleRight.AllowOutput = AllowOutput;
                roleRight.UpdateFromExcel = UpdateFromExcel;
                roleRight.ImportFromExcel = ImportFromExcel;
                roleRight.OutputToExcel = OutputToExcel;
                roleRightList.Add(roleRight);
            }
            return roleRightList;
        }

        /// <summary>
        /// Returns the same rows as GetAll as a raw DataSet, adding BizEntityName and pid. pid is
        /// the entity id with its last three characters removed, for example "001002" gives pid
        /// "001".
        /// </summary>
        public DataSet GetRoleRight(String roleID)
        {
            //定义用户列表容器
            List<RoleRight> roleRightList = new List<RoleRight>();

            //构建查询字符串
            string sql = "SELECT distinct b.id,a.id as BizEntityID,a.BizEntityName,AllowAdd,AllowRead,OrgSecurity,RoleSecurity,UserSecurity,AllowDelete,AllowEdit,AllowApprove,UiDesign,AllowOutput,UpdateFromExcel,ImportFromExcel,OutputToExcel,substring(a.id,1,len(a.id)-3) as pid  FROM Base_bizentity a left join Base_RoleRight b  on a.id=b.bizentityid and roleid=@roleID where a.id not like '000%' or a.id in ('000004','000010') order by a.id";
            ArrayList args = new ArrayList();
            args.Add(SqlCommon.CreateDataParameter("roleID", roleID));

            //执行查询，获得数据集对象
            return DbAccess.Query(sql, args);

        }
        /// <summary>
        /// Looks up one entity by id with no '000' filter. It returns no rows if the entity does
        /// not exist, and right columns are NULL if the role has no right for it.
        /// </summary>
        public DataSet GetRoleRight(String roleID, String bizEntityID)
        {
            //构建查询字符串
            string sql = "SELECT distinct b.id,a.id as BizEntityID,a.BizEntityName,AllowAdd,AllowRead,OrgSecurity,RoleSecurity,UserSecurity,AllowDelete,AllowEdit,AllowApprove,UiDesign,AllowOutput,UpdateFromExcel,importfromexcel,outputtoexcel  FROM Base_bizentity a left join Base_RoleRight b  on a.id=b.bizentityid and roleid=@roleID where a.id = @bizEntityID order by a.id";
            ArrayList args = new ArrayList();
            args.Add(SqlCommon.CreateDataParameter("roleID", roleID));
            args.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));

            //执行查询，获得数据集对象
            return DbAccess.Query(sql, args);

        }
        /// <summary>
        /// Lists every Base_Role row; each Role is built from three columns: ID, rolename and
        /// roleid.
        /// </summary>
        public IList<Role> GetAllRole()
        {
            //定义用户列表容器
            List<Role> roleList = new List<Role>();

            //构建查询字符串
            string sql = "SELECT * FROM Base_Role";

            //执行查询，获得数据集对象
            DataSet ds = DbAccess.Query(sql);

            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow dr = ds.Tables[0].Rows[i];

                // The ID and roleid columns are read separately and passed in that order, ID
                // first, rolename second and roleid third.
                Role rl = new Role(dr["ID"].ToString(), dr["rolename"].ToString(), dr["roleid"].ToString());
                roleList.Add(rl);
            }

            return roleList;
        }

        /// <summary>
        /// Asks SqlCommon for the next value of Base_RoleRight.ID under rule
        /// IncreaseRules.日期6位_plus_3位. The two helpers below do the same for their own tables, the
        /// system-right one with a different rule.
        /// </summary>
        private string NewID()
        {
            return this.sqlCommon.NewIDByRule("Base_RoleRight", "ID", IncreaseRules.日期6位_plus_3位, null);
        }

        private string NewRoleSysRightID()
        {
            // Base_RoleSysRight IDs use the IncreaseRules.前缀_plus_6位 rule, unlike the other two
            // tables.
            return this.sqlCommon.NewIDByRule("Base_RoleSysRight", "ID", IncreaseRules.前缀_plus_6位, null);
        }

        private string NewDataRightID()
        {
            return this.sqlCommon.NewIDByRule("Base_roledataright", "ID", IncreaseRules.日期6位_plus_3位, null);
        }

        //添加子系统权限，根据roleid，sysfuncid
        public bool InsertSysRight(RoleSysRight roleSysRight)
        {
            //summary 插入Insert Base_RolesysRight数据库更新.</summary>
            string sql = "INSERT INTO Base_RoleSysRight (ID,roleid,sysfunctionid,allowwrite,allowread,createon,"
                + "createby,updateon,updateby,updateversion,approveby) values (@id,"
                + "@roleID,"
                + "@sysFunctionID,"
                + (roleSysRight.AllowWrite ? 1 : 0) + ","
                + (roleSysRight.AllowRead ? 1 : 0) + ",'"
                + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "',@createBy,'','',0,'')";
            // The INSERT above writes AllowWrite and AllowRead as literal 1 or 0 and sets createon
            // to the current time. Unlike Insert for business-entity rights, nothing checks for an
            // existing row with the same role and function first.
            ArrayList args = new ArrayList();
            // The generated ID goes only into the database; roleSysRight.ID is not changed.
            args.Add(SqlCommon.CreateDataParameter("id", NewRoleSysRightID() ?? ""));
            args.Add(SqlCommon.CreateDataParameter("roleID", roleSysRight.RoleID ?? ""));
            args.Add(SqlCommon.CreateDataParameter("sysFunctionID", roleSysRight.SysFunctionID ?? ""));
            args.Add(SqlCommon.CreateDataParameter("createBy", this.Context.UserName ?? ""));
            try
            {
                DbAccess.Execute(sql, args);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Updates by id only, with no removal of other rows for the same role and function, unlike
        /// Update.
        /// </summary>
        public bool UpdateSysRight(RoleSysRight roleSysRight)
        {
            //summary 处理更新 update の Base_RolesysRight数据.</summary>
            string sql = "update Base_RoleSysRight SET  roleid=@roleID,SysFunctionID=@sysFunctionID,allowwrite=" + (roleSysRight.AllowWrite ? 1 : 0) + ",allowread=" + (roleSysRight.AllowRead ? 1 : 0) + ",updateon='" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "',updateby=@updateBy,updateversion=updateversion+1  where id=@id";
            ArrayList args = new ArrayList();
            args.Add(SqlCommon.CreateDataParameter("roleID", roleSysRight.RoleID ?? ""));
            args.Add(SqlCommon.CreateDataParameter("sysFunctionID", roleSysRight.SysFunctionID ?? ""));
            args.Add(SqlCommon.CreateDataParameter("updateBy", this.Context.UserName ?? ""));
            // True is returned whenever Execute raises no exception, including when no row has
            // this id.
            args.Add(SqlCommon.CreateDataParameter("id", roleSysRight.ID ?? ""));
            try
            {
                DbAccess.Execute(sql, args);
                return true;
            }
            catch
            {
                return false;
            }

        }

        //取得所有系统权限
        public IList<RoleSysRight> GetAllSysRight(String roleID)
        {
            //定义用户列表容器
            List<RoleSysRight> roleRightList = new List<RoleSysRight>();

            //构建查询字符串
            string sql = "SELECT distinct b.id,a.sysfunctionid,AllowWrite,allowread  FROM Base_sysfunction a left join Base_RolesysRight b  on a.sysfunctionid=b.sysfunctionid and roleid=@roleID";
            // Left-joins every Base_sysfunction row to the role's system rights, so each function
            // appears whether or not a right is stored for it.
            ArrayList args = new ArrayList();
            args.Add(SqlCommon.CreateDataParameter("roleID", roleID));

            //执行查询，获得数据集对象
            DataSet ds = DbAccess.Query(sql, args);

            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow dr = ds.Tables[0].Rows[i];
                //权限值
                bool allowWrite = (dr["AllowWrite"].ToString() == "True");
                //权限值
                bool allowRead = (dr["allowread"].ToString() == "True");
                //实例化对象
                RoleSysRight roleRight = new RoleSysRight();
                // As in GetAll, DBNull passes this test and becomes "", so functions without a
                // stored right come back with an empty ID and both flags false.
                if (dr["id"] != null)
                {
                    roleRight.ID = dr["id"].ToString();
                }
                // The query returns the column as sysfunctionid. DataRow name lookup falls back to
                // a case-insensitive match, so "SysFunctionID" still finds it.
                roleRight.SysFunctionID = dr["SysFunctionID"].ToString();
                roleRight.RoleID = roleID;
                roleRight.AllowRead = allowRead;
                roleRight.AllowWrite = allowWrite;
                roleRightList.Add(roleRight);
            }

            return roleRightList;
        }

        //取得所有系统权限
        public DataSet GetSysRight(String roleID)
        {
            //定义用户列表容器
            List<RoleSysRight> roleRightList = new List<RoleSysRight>();

            //构建查询字符串
            string sql = "SELECT distinct b.id,a.SysFunctionID,SysFunctionName,AllowWrite,AllowRead  FROM Base_sysfunction a left join Base_RolesysRight b  on a.sysfunctionid=b.sysfunctionid and roleid=@roleID";
            // Returns the same rows as GetAllSysRight, with SysFunctionName added, as a raw
            // DataSet.
            ArrayList args = new ArrayList();
            args.Add(SqlCommon.CreateDataParameter("roleID", roleID));

            //执行查询，获得数据集对象
            return DbAccess.Query(sql, args);
        }

        /// <summary>
        /// Lists all system functions, reading only sysfunctionid and sysfunctionname from each
        /// row.
        /// </summary>
        public IList<SysFunction> GetAllSysFunction()
        {
            //定义用户列表容器
            List<SysFunction> roleSysFunctionList = new List<SysFunction>();

            //构建查询字符串
            string sql = "SELECT * FROM Base_SysFunction";

            //执行查询，获得数据集对象
            DataSet ds = DbAccess.Query(sql);

            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow dr = ds.Tables[0].Rows[i];
                SysFunction rl = new SysFunction(dr["sysfunctionid"].ToString(), dr["sysfunctionname"].ToString());
                roleSysFunctionList.Add(rl);
            }

            return roleSysFunctionList;
        }

        /// <summary>
        /// The userid test sits in the WHERE clause on the joined table, so only roles with a
        /// Base_UserRole row for this user are returned; other roles are dropped, not listed as
        /// unselected.
        /// </summary>
        public List<Role> GetUserRole(String userID)
        {
            //将所选用户的角色全部列出，包括未选中
            List<Role> roleList = new List<Role>();

            //构建查询字符串
            string sql = "SELECT a.id,rolename,a.roleid FROM Base_Role a left join Base_UserRole b on a.roleid=b.roleid where userid=@userID";
            ArrayList args = new ArrayList();
            args.Add(SqlCommon.CreateDataParameter("userID", userID));

            //执行查询，获得数据集对象
            DataSet ds = DbAccess.Query(sql, args);

            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow dr = ds.Tables[0].Rows[i];

                Role rl = new Role(dr["ID"].ToString(), dr["rolename"].ToString(), dr["roleid"].ToString());
                roleList.Add(rl);
            }
            return roleList;
        }
        //---------------------角色委派--------------------------------------------
        public bool Insert(RoleAccredit roleAccredit)
        {
            // The delegation ID comes from the shared SqlCommon under IncreaseRules.日期6位_plus_3位
            // and is not copied back into roleAccredit.
            string ID = sqlCommon.NewIDByRule("base_roleaccredit", "ID", IncreaseRules.日期6位_plus_3位, null);
            // New delegations are always stored active, with isactivity 1. enddate is not written
            // here; CancelAccredit sets it later.
            string sql = "insert into base_roleaccredit (id,fromuserid,touserid,startdate,isactivity) values (@id,"
                + "@fromUserID,"
                + "@toUserID,"
                + "@startDate,1)";
            ArrayList args = new ArrayList();
            args.Add(SqlCommon.CreateDataParameter("id", ID ?? ""));
            args.Add(SqlCommon.CreateDataParameter("fromUserID", roleAccredit.FromUserID ?? ""));
            args.Add(SqlCommon.CreateDataParameter("toUserID", roleAccredit.ToUserID ?? ""));
            // StartDate goes in as a string. The read methods compare startdate with the current
            // time as 'yyyy-MM-dd HH:mm:ss' text.
            args.Add(SqlCommon.CreateDataParameter("startDate", roleAccredit.StartDate ?? ""));
            try
            {
                DbAccess.Execute(sql, args);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Ends a delegation by setting isactivity to 0 and recording the given end date. The row
        /// is kept, so GetAllRoleAccredit still lists it.
        /// </summary>
        public bool CancelAccredit(String id, String endDate)
        {
            string sql = "update base_roleaccredit set isactivity=0,endDate=@endDate where id=@id";
            try
            {
                ArrayList args = new ArrayList();
                args.Add(SqlCommon.CreateDataParameter("id", id));
                args.Add(SqlCommon.CreateDataParameter("endDate", endDate));

                DbAccess.Execute(sql, args);
                // True whenever Execute raises no exception, even if no row had this id.
                return true;
            }
            catch
            {
                return false;
            }
        }
        //取得某人的全部委托，不过滤状态
        public IList<RoleAccredit> GetAllRoleAccredit(String userID)
        {
            // Lists every delegation given by the user, active or not. The left join to base_user
            // supplies the delegate's UserName, which is "" if no base_user row matches touserid.
            string sql = "select * from base_roleaccredit a left join base_user b on a.touserid=b.userid where fromuserid=@userID";
            ArrayList args = new ArrayList();
            args.Add(SqlCommon.CreateDataParameter("userID", userID));

            DataSet ds = DbAccess.Query(sql, args);
            IList<RoleAccredit> accredits = new List<RoleAccredit>();
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                RoleAccredit accredit = new RoleAccredit();
                accredit.FromUserID = userID;
                accredit.ID = ds.Tables[0].Rows[i]["id"].ToString();
                // An active row reads "True"; a 0 or NULL isactivity reads as false.
                accredit.IsActivity = (ds.Tables[0].Rows[i]["IsActivity"].ToString() == "True");
                accredit.StartDate = ds.Tables[0].Rows[i]["StartDate"].ToString();
                accredit.ToUserID = ds.Tables[0].Rows[i]["ToUserID"].ToString();
                accredit.ToUserName = ds.Tables[0].Rows[i]["UserName"].ToString();
                // enddate is "" for a delegation that CancelAccredit has not ended yet.
                accredit.EndDate = ds.Tables[0].Rows[i]["enddate"].ToString();
                accredits.Add(accredit);
            }
            return accredits;
        }

        //取得所选用户的受委托人
        public List<User> GetAllUserAccredit(String userID)
        {
            // Returns the users this user has delegated to, for delegations that are active and
            // whose startdate is not after now. The now value is written as 'yyyy-MM-dd HH:mm:ss'
            // text. enddate is not checked, so only isactivity ends a delegation.
            string sql = "select userid,username from base_roleaccredit a left join base_user b on a.touserid=b.userid where fromuserid=@userID and isactivity=1 and startdate<='"
                + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'";
            ArrayList args = new ArrayList();
            args.Add(SqlCommon.CreateDataParameter("userID", userID));

            DataSet ds = DbAccess.Query(sql, args);
            List<User> toUsers = new List<User>();
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                User user = new User();
                user.ID = ds.Tables[0].Rows[i]["userid"].ToString();
                user.Name = ds.Tables[0].Rows[i]["username"].ToString();
                toUsers.Add(user);
            }
            return toUsers;
        }

        //取得所选用户的委托人
        public List<User> GetAllFromUserAccredit(String userID)
        {
            // The reverse of GetAllUserAccredit: joins on fromuserid and filters on touserid, so
            // it returns the users who have delegated to this user.
            string sql = "select userid,username from base_roleaccredit a left join base_user b on a.fromuserid=b.userid where touserid=@userID and isactivity=1 and startdate<='"
                + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'";
            ArrayList args = new ArrayList();
            args.Add(SqlCommon.CreateDataParameter("userID", userID));

            DataSet ds = DbAccess.Query(sql, args);
            List<User> fromUsers = new List<User>();
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                User user = new User();
                user.ID = ds.Tables[0].Rows[i]["userid"].ToString();
                user.Name = ds.Tables[0].Rows[i]["username"].ToString();
                fromUsers.Add(user);
            }
            return fromUsers;
        }
        //取得委托人
        public String GetUserFromAccredit(String userID)
        {
            // Returns the first active, already-started delegator of this user. With no ORDER BY,
            // the choice among several delegators is not fixed, and "" means there is none.
            string sql = "SELECT fromuserid FROM base_roleaccredit where touserid=@userID and isactivity=1 and startdate<='"
                + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'";
            ArrayList args = new ArrayList();
            args.Add(SqlCommon.CreateDataParameter("userID", userID));

            DataSet ds = DbAccess.Query(sql, args);
            if (ds.Tables[0].Rows.Count > 0)
                return ds.Tables[0].Rows[0][0].ToString();
            else
                return "";
        }
        //取得委托人的角色
        public List<Role> GetUserRoleFromAccredit(String userID)
        {
            // Collects the roles of every active, started delegator of this user through inner
            // joins of role, user-role and delegation. There is no DISTINCT, so a role held by two
            // delegators appears twice.
            List<Role> roleList = new List<Role>();
            //构建查询字符串
            string sql = "SELECT a.id,rolename,a.roleid FROM Base_Role a ,Base_UserRole b ,base_roleaccredit c where a.roleid=b.roleid and b.userid=c.fromuserid and  touserid=@userID and isactivity=1 and startdate<='"
                + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "'";
            ArrayList args = new ArrayList();
            args.Add(SqlCommon.CreateDataParameter("userID", userID));

            //执行查询，获得数据集对象
            DataSet ds = DbAccess.Query(sql, args);

            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow dr = ds.Tables[0].Rows[i];

                Role rl = new Role(dr["ID"].ToString(), dr["rolename"].ToString(), dr["roleid"].ToString());
                roleList.Add(rl);
            }
            return roleList;
        }
        //---------------------数据列权限--------------------------------------------
        //取得传递数据集的默认列权限：
        public IList<RoleDataRight> GetAllDataRight(String roleID)
        {
            // Builds one entry per data column with useright=1 for each business entity that uses
            // it, through base_bizcolumn and base_bizdata. The role's right is matched on data
            // entity, column and business entity together.
            List<RoleDataRight> roleRightList = new List<RoleDataRight>();

            //构建查询字符串
            string sql = "select a.id as datacolumnid "
                + ",a.dataentityid as dataentityid"                //实体表id
                + ", d.bizentityid as bizentityid"                //业务表id
                + ",allowread,allowwrite "
                + ",datacolumnname,c.id as bizcolumnid "
                + "from base_datacolumn a left join base_bizcolumn c on a.id=c.datacolumnid "
                + "left join base_bizdata d on c.bizdataid=d.id "
                + "left join base_roledataright e  on a.dataentityid=e.dataentityid and a.id=e.columnid and d.bizentityid=e.bizentityid "
                + " and roleid=@roleID "
                + " where useright=1  order  by d.bizentityid,a.dataentityid ";
            // Columns with no stored data right for the role get NULL flags, which read as false
            // below.
            ArrayList args = new ArrayList();
            args.Add(SqlCommon.CreateDataParameter("roleID", roleID));

            //执行查询，获得数据集对象
            DataSet ds = DbAccess.Query(sql, args);

            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow dr = ds.Tables[0].Rows[i];
                //权限值
                bool allowRead = (dr["allowRead"].ToString() == "True");
                //权限值
                bool allowWrite = (dr["allowWrite"].ToString() == "True");
                //实例化对象
                RoleDataRight roleRight = new RoleDataRight();
                // ColumnID is the data column id, while BizColumnID is the business-column id from
                // the join; the latter is "" when the column has no business-column row.
                roleRight.ColumnID = dr["datacolumnid"].ToString();
                roleRight.BizEntityID = dr["BizEntityID"].ToString();
                roleRight.DataEntityID = dr["dataentityid"].ToString();
                roleRight.RoleID = roleID;
                roleRight.AllowRead = allowRead;
                roleRight.AllowWrite = allowWrite;
                roleRight.ColumnName = dr["datacolumnname"].ToString();
                roleRight.BizColumnID = dr["bizcolumnid"].ToString();
                roleRightList.Add(roleRight);
            }
            return roleRightList;
        }

        /// <summary>
        /// Returns the GetAllDataRight rows as a raw DataSet with the business and data entity
        /// names added. It keeps only columns visible in the list or the card.
        /// </summary>
        public DataSet GetDataRight(String roleID)
        {
            //定义用户列表容器
            List<RoleDataRight> roleRightList = new List<RoleDataRight>();

            //构建查询字符串
            string sql = "select a.id as DataColumnID "
                + ",a.DataEntityID as DataEntityID"                //实体表id
                + ",BizEntityName,DataEntityName"
                + ", d.bizentityid as BizEntityID"                //业务表id
                + ",AllowRead,AllowWrite "
                + ",DataColumnName,c.id as BizColumnID "
                + "from base_datacolumn a left join base_bizcolumn c on a.id=c.datacolumnid "
                + "left join base_bizdata d on c.bizdataid=d.id "
                + "left join base_roledataright e  on a.dataentityid=e.dataentityid and a.id=e.columnid and d.bizentityid=e.bizentityid "
                + " and roleid=@roleID "
                + " left join Base_BizEntity f on d.BizEntityID=f.ID left join Base_DataEntity  g on d.DataEntityID =g.ID "
                + " where useright=1 and (visibleinlist=1 or visibleincard=1) order  by d.bizentityid,a.dataentityid ";
            ArrayList args = new ArrayList();
            args.Add(SqlCommon.CreateDataParameter("roleID", roleID));

            //执行查询，获得数据集对象
            return DbAccess.Query(sql, args);

        }
        //保存数据列权限
        public bool SaveDataRight(RoleDataRight roleRight)
        {
            //summary 插入Insert Base_RoleDataRight数据库更新.</summary>
            string sql = "INSERT INTO Base_RoleDataRight (ID,roleid,bizentityid,allowwrite,allowread,createon,"
                + "createby,updateon,updateby,updateversion,columnid,dataentityid) values (@id,"
                + "@roleID,"
                + "@bizEntityID,"
                + (roleRight.AllowWrite ? 1 : 0) + ","
                + (roleRight.AllowRead ? 1 : 0) + ",'"
                + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "',@createBy,'','',0,@columnID,@dataEntityID)";
            // Always inserts a new row with a fresh ID and never updates. Saving the same column
            // twice stores two rows unless DeleteDataRight has first cleared the role.
            ArrayList args = new ArrayList();
            args.Add(SqlCommon.CreateDataParameter("id", NewDataRightID() ?? ""));
            args.Add(SqlCommon.CreateDataParameter("roleID", roleRight.RoleID ?? ""));
            args.Add(SqlCommon.CreateDataParameter("bizEntityID", roleRight.BizEntityID ?? ""));
            args.Add(SqlCommon.CreateDataParameter("createBy", this.Context.UserName ?? ""));
            args.Add(SqlCommon.CreateDataParameter("columnID", roleRight.ColumnID ?? ""));
            // Column and data entity are bound as parameters like the IDs; the two flags and
            // createon are written into the SQL text as literals.
            args.Add(SqlCommon.CreateDataParameter("dataEntityID", roleRight.DataEntityID ?? ""));
            try
            {
                DbAccess.Execute(sql, args);
                return true;
            }
            catch
            {
                return false;
            }
        }
        //删除角色业务对应表的记录
        public bool DeleteDataRight(String roleID)
        {

            // Removes every data-column right of the role. Unlike DeleteRoleRight, it reports
            // failure by returning false.
            String sql = "delete from Base_RoleDataRight where roleid=@roleID";
            try
            {
                ArrayList args = new ArrayList();
                args.Add(SqlCommon.CreateDataParameter("roleID", roleID));
                DbAccess.Execute(sql, args);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads only the first matching Base_Role row. An unknown roleID leaves the table empty,
        /// and Rows[0] then throws IndexOutOfRangeException rather than returning null.
        /// </summary>
        public Role GetRole(string roleID)
        {
            //定义用户列表容器
            List<Role> roleList = new List<Role>();

            //构建查询字符串
            string sql = "SELECT * FROM Base_Role where roleid=@roleID";
            ArrayList args = new ArrayList();
            args.Add(SqlCommon.CreateDataParameter("roleID", roleID));

            //执行查询，获得数据集对象
            DataSet ds = DbAccess.Query(sql, args);

            DataRow dr = ds.Tables[0].Rows[0];

            Role rl = new Role(dr["ID"].ToString(), dr["rolename"].ToString(), dr["roleid"].ToString());

            return rl;
        }
    }
}
