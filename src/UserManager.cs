/*
 * Stores and reads user records in the base_user table. Each call runs SQL through DbAccess, with
 * named parameters built by SqlCommon.CreateDataParameter, and CreateUser maps rows from base_user
 * joined with base_org into User objects. The context passed to SetContext is shared with the
 * sqlCommon instance, which issues the new IDs used by Insert and CopyCustom; UpdatePwdCount reads
 * its failure limit from Context.SysPara. Insert, Update, Delete and the password writers catch
 * every exception and return false, while most readers let database errors reach the caller.
 * Password failures are tracked in PwdErrorCount and PwdErrorTime: UpdatePwdCount counts them
 * within a one-hour window, and LoginSuccess clears both.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;
using System.Data.SqlClient;
using System.Data;

namespace Pelleren.SqlServer
{
    public class UserManager : IUserManager
    {
        /// <summary>
        /// Holds a default CurrentContext until SetContext replaces it; UpdatePwdCount reads
        /// SysPara["TryPwdTimes"] from whichever instance is held here when it runs.
        /// </summary>
        CurrentContext Context = new CurrentContext();
        /// <summary>
        /// Instance helper used for ID generation (NewIDByRule, NewID, NextID); parameter building
        /// and RecordHasExist go through SqlCommon's static members instead.
        /// </summary>
        SqlCommon sqlCommon = new SqlCommon();

        #region IUserManager 成员

        /// <summary>
        /// Sets this class's context and passes the same object to sqlCommon, so reads of SysPara
        /// and ID generation work from one context.
        /// </summary>
        public void SetContext(CurrentContext Context)
        {
            this.Context = Context;
            sqlCommon.SetContext(Context);
        }

        public bool Insert(User user)
        {
            // The ID is generated outside the try block, so a failure in NewID reaches the caller
            // instead of turning into a false result.
            string newID = NewID();
            string sql = "INSERT INTO base_user (userid,username,orgid,isdirector,password,email,mobile,WeixinUserID) values (@userid,@username,@orgid,@isdirector,@password,@email,@mobile,@weixinUserID)";
            try
            {
                ArrayList arrParams = new ArrayList();
                // Null fields are stored as empty strings, not NULL; for example, a user with no
                // Email gets '' in the email column.
                arrParams.Add(SqlCommon.CreateDataParameter("userid", newID ?? ""));
                arrParams.Add(SqlCommon.CreateDataParameter("username", user.Name ?? ""));
                arrParams.Add(SqlCommon.CreateDataParameter("orgid", user.ORG ?? ""));
                // The boolean is sent as 1 or 0 for the isdirector column, which CreateUser reads
                // back by comparing the value's text with "True".
                arrParams.Add(SqlCommon.CreateDataParameter("isdirector", user.IsDirector ? 1 : 0));
                arrParams.Add(SqlCommon.CreateDataParameter("password", user.Password ?? ""));
                arrParams.Add(SqlCommon.CreateDataParameter("email", user.Email ?? ""));
                arrParams.Add(SqlCommon.CreateDataParameter("mobile", user.Mobile ?? ""));
                arrParams.Add(SqlCommon.CreateDataParameter("weixinUserID", user.WeixinUserID ?? ""));
                // True means only that Execute returned without throwing; any exception, whatever
                // its cause, is swallowed and reported as false.
                DbAccess.Execute(sql, arrParams);
                return true;
            }
            catch
            { return false; }
        }

        public string GetLastPCIP(string userID)
        {
            // Returns "" when the user has no row (Rows[0] throws and is caught), on any other
            // error, and when the column is NULL, because DBNull.ToString() is empty.
            string sql = "select lastpcip from  base_user   where userid=@userID";
            try
            {
                ArrayList arrParams = new ArrayList();
                arrParams.Add(SqlCommon.CreateDataParameter("userID", userID));
                DataSet set = DbAccess.Query(sql, arrParams);
                return set.Tables[0].Rows[0][0].ToString();
            }
            catch
            { return ""; }
        }
        public void SaveLastPCIP(string userID, string ip)
        {
            // Errors are swallowed, so callers get no signal if the IP was not saved.
            string sql = "update base_user set lastpcip=@ip  where userid=@userID";
            try
            {
                ArrayList arrParams = new ArrayList();
                arrParams.Add(SqlCommon.CreateDataParameter("userID", userID));
                arrParams.Add(SqlCommon.CreateDataParameter("ip", ip));
                DbAccess.Execute(sql, arrParams);
            }
            catch
            { }
        }
        public bool Update(User user)
        {
            // Parameters are matched by name, so their order in the list does not matter; user.ID
            // selects the row, and every other column is overwritten, with nulls saved as ''.
            string sql = "UPDATE base_user set  username=@username,orgid=@orgid,isdirector=@isdirector,password=@password,email=@email,mobile=@mobile,WeixinUserID=@weixinUserID where userid=@userid";
            try
            {
                ArrayList arrParams = new ArrayList();
                arrParams.Add(SqlCommon.CreateDataParameter("username", user.Name ?? ""));
                arrParams.Add(SqlCommon.CreateDataParameter("orgid", user.ORG ?? ""));
                arrParams.Add(SqlCommon.CreateDataParameter("isdirector", user.IsDirector ? 1 : 0));
                arrParams.Add(SqlCommon.CreateDataParameter("password", user.Password ?? ""));
                arrParams.Add(SqlCommon.CreateDataParameter("email", user.Email ?? ""));
                arrParams.Add(SqlCommon.CreateDataParameter("mobile", user.Mobile ?? ""));
                arrParams.Add(SqlCommon.CreateDataParameter("weixinUserID", user.WeixinUserID ?? ""));
                arrParams.Add(SqlCommon.CreateDataParameter("userid", user.ID ?? ""));
                DbAccess.Execute(sql, arrParams);
                return true;
            }
            catch
            { return false; }
        }

        public bool Delete(string id)
        {
            // As with Update, true means no exception occurred, not that a row with this id
            // existed.
            string sql = "DELETE FROM  base_user   where userid=@id";
            try
            {
                ArrayList arrParams = new ArrayList();
                arrParams.Add(SqlCommon.CreateDataParameter("id", id));
                DbAccess.Execute(sql, arrParams);
                return true;
            }
            catch
            { return false; }
        }

        public IList<User> GetAll()
        {
            // The left join keeps users who have no matching org, so their orgname is NULL. A NULL
            // isdisabled counts as enabled. Rows are sorted by org and then by user name.
            string sql = "SELECT * FROM  base_user a left join base_org b on a.orgid=b.orgid where isdisabled=0 or isdisabled is null order by a.orgid,a.username";
            IList<User> ret = new List<User>();
            DataSet set = DbAccess.Query(sql);
            for (int i = 0; i < set.Tables[0].Rows.Count; i++)
            {
                DataRow dr = set.Tables[0].Rows[i];
                // CreateUser needs the base_org columns that the join supplies (orgname), so every
                // query that feeds it must keep this join.
                User user = CreateUser(dr);
                ret.Add(user);
            }
            return ret;
        }
        public IList<User> GetAllByRole(string roleID)
        {
            // Because the WHERE clause tests roleid, users with no matching base_userrole row are
            // excluded even though the join is a left join. The parentheses keep the disabled test
            // from being OR-ed past the role filter.
            string sql = "SELECT * FROM  base_user a left join base_userrole b on a.userid=b.userid left join base_org c on a.orgid=c.orgid  where (isdisabled=0 or isdisabled is null) and roleid=@roleID order by username";
            IList<User> ret = new List<User>();
            ArrayList arrParams = new ArrayList();
            arrParams.Add(SqlCommon.CreateDataParameter("roleID", roleID));
            DataSet set = DbAccess.Query(sql, arrParams);
            for (int i = 0; i < set.Tables[0].Rows.Count; i++)
            {
                DataRow dr = set.Tables[0].Rows[i];
                User user = CreateUser(dr);
                ret.Add(user);
            }
            return ret;
        }
        /// <summary>
        /// 查询所有用户，并按照名字排序
        /// </summary>
        /// <returns></returns>
        public IList<User> GetAllOrderName()
        {
            // Uses the same filter as GetAll(); only the ORDER BY differs.
            string sql = "SELECT * FROM  base_user a left join base_org b on a.orgid=b.orgid where isdisabled=0 or isdisabled is null order by a.username";
            IList<User> ret = new List<User>();
            DataSet set = DbAccess.Query(sql);
            for (int i = 0; i < set.Tables[0].Rows.Count; i++)
            {
                DataRow dr = set.Tables[0].Rows[i];
                User user = CreateUser(dr);
                ret.Add(user);
            }
            return ret;
        }

        public IList<User> GetAll(string org)
        {
            // Unlike the other list methods, this one has no isdisabled filter, so disabled users
            // in the org are included, and it has no ORDER BY, so row order is whatever the
            // database returns.
            string sql = "SELECT * FROM  base_user a left join base_org b on a.orgid=b.orgid  WHERE a.orgid=@org ";
            IList<User> ret = new List<User>();
            ArrayList arrParams = new ArrayList();
            arrParams.Add(SqlCommon.CreateDataParameter("org", org));
            DataSet set = DbAccess.Query(sql, arrParams);
            for (int i = 0; i < set.Tables[0].Rows.Count; i++)
            {
                DataRow dr = set.Tables[0].Rows[i];
                User user = CreateUser(dr);
                ret.Add(user);
            }
            return ret;
        }

        public IList<User> GetByCondition(string condition)
        {
            // The condition is inserted as raw SQL text after WHERE. The user table is aliased
            // [用户], so callers must refer to its columns through that alias, for example
            // [用户].username, while org columns use b.
            string sql = "SELECT * FROM  base_user [用户] left join base_org b on [用户].orgid=b.orgid  WHERE " + condition + " order by [用户].username";
            IList<User> ret = new List<User>();
            DataSet set = DbAccess.Query(sql);
            for (int i = 0; i < set.Tables[0].Rows.Count; i++)
            {
                DataRow dr = set.Tables[0].Rows[i];
                User user = CreateUser(dr);
                ret.Add(user);
            }
            return ret;
        }

        public User Get(string id)
        {
            string sql = "SELECT * FROM  base_user a left join base_org b on a.orgid=b.orgid WHERE userid=@id";
            ArrayList arrParams = new ArrayList();
            arrParams.Add(SqlCommon.CreateDataParameter("id", id));
            DataSet set = DbAccess.Query(sql, arrParams);
            // Returns null when nothing matches; if several rows match, only the first is used.
            if (set.Tables.Count == 0 || set.Tables[0].Rows.Count == 0) return null;
            DataRow dr = set.Tables[0].Rows[0];
            return CreateUser(dr);
        }
        public User GetManager()
        {
            // There is no ORDER BY, so when several users have IsDirector=1, which one is returned
            // is not fixed. Tables[0] is assumed to exist, unlike in Get.
            string sql = "SELECT * FROM  base_user a left join base_org b on a.orgid=b.orgid  WHERE IsDirector=1";
            DataSet set = DbAccess.Query(sql);
            if (set.Tables[0].Rows.Count == 0) return null;
            DataRow dr = set.Tables[0].Rows[0];
            return CreateUser(dr);
        }

        private User CreateUser(DataRow dr)
        {
            // A flag counts as true only when its text is exactly "True", as a bit value true
            // gives; NULL gives "" and therefore false.
            bool isDirector = dr["isDirector"].ToString() == "True" ? true : false;
            bool isDisabled = dr["isDisabled"].ToString() == "True" ? true : false;
            string weixinUserID = "";
            // WeixinUserID and PwdUpdateOn are read only if the result set has those columns.
            // PwdErrorCount, PwdErrorTime, orgname and the rest are read unconditionally, so every
            // query passed in must return them.
            if (dr.Table.Columns.Contains("WeixinUserID"))
                weixinUserID = dr["WeixinUserID"].ToString();
            string pwdUpdateOn = "";
            if (dr.Table.Columns.Contains("PwdUpdateOn"))
                pwdUpdateOn = dr["PwdUpdateOn"].ToString();
            int pwdErrorCount = 0;
            // A NULL or non-numeric count leaves pwdErrorCount at 0, because TryParse writes 0 to
            // the out value when it fails.
            int.TryParse(SqlCommon.GetString(dr["PwdErrorCount"]),out pwdErrorCount );
            // The User constructor is positional, so the order of these arguments must match its
            // parameter list exactly.
            return new Pelleren.DataAccess.User(dr["userid"].ToString(), dr["username"].ToString(), dr["orgid"].ToString(),
                  dr["password"].ToString(), isDirector, dr["email"].ToString(), dr["mobile"].ToString(), isDisabled, dr["orgname"].ToString(), 
                  pwdUpdateOn,weixinUserID,
                  pwdErrorCount,
                  SqlCommon.GetString(dr["PwdErrorTime"]));
        }

        public User GetByName(string name)
        {
            // Returns the first user with this exact name, or null. Names are kept unique only by
            // the CheckAdd and CheckUpdate checks, not by this query.
            string sql = "SELECT * FROM  base_user a left join base_org b on a.orgid=b.orgid  WHERE a.username=@username";
            ArrayList arrParams = new ArrayList();
            arrParams.Add(SqlCommon.CreateDataParameter("username", name));
            DataSet set = DbAccess.Query(sql, arrParams);
            if (set.Tables.Count == 0 || set.Tables[0].Rows.Count == 0) return null;
            DataRow dr = set.Tables[0].Rows[0];
            return CreateUser(dr);
        }
        public User GetByEmail(string email)
        {
            // Returns the first match, or null; nothing here makes email unique.
            string sql = "SELECT * FROM  base_user a left join base_org b on a.orgid=b.orgid  WHERE a.email=@email";
            ArrayList arrParams = new ArrayList();
            arrParams.Add(SqlCommon.CreateDataParameter("email", email));
            DataSet set = DbAccess.Query(sql, arrParams);
            if (set.Tables.Count == 0 || set.Tables[0].Rows.Count == 0) return null;
            DataRow dr = set.Tables[0].Rows[0];
            return CreateUser(dr);
        }
        public User GetByMobile(string mobile)
        {
            // Returns the first match, or null; nothing here makes mobile unique.
            string sql = "SELECT * FROM  base_user a left join base_org b on a.orgid=b.orgid  WHERE a.mobile=@mobile";
            ArrayList arrParams = new ArrayList();
            arrParams.Add(SqlCommon.CreateDataParameter("mobile", mobile));
            DataSet set = DbAccess.Query(sql, arrParams);
            if (set.Tables.Count == 0 || set.Tables[0].Rows.Count == 0) return null;
            DataRow dr = set.Tables[0].Rows[0];
            return CreateUser(dr);
        }
        public User GetByWeixinUserID(string weixinUserID)
        {
            // Returns the first match, or null; BindWxUser does not stop two users from holding
            // the same value.
            string sql = "SELECT * FROM  base_user a left join base_org b on a.orgid=b.orgid  WHERE a.weixinUserID=@weixinUserID";
            ArrayList arrParams = new ArrayList();
            arrParams.Add(SqlCommon.CreateDataParameter("weixinUserID", weixinUserID));
            DataSet set = DbAccess.Query(sql, arrParams);
            if (set.Tables.Count == 0 || set.Tables[0].Rows.Count == 0) return null;
            DataRow dr = set.Tables[0].Rows[0];
            return CreateUser(dr);
        }
        public string CheckAdd(User user)
        {
            // Returns "" when the user can be added, otherwise a message for display. user.Name
            // must be non-null, because .Length is read directly.
            if (user.Name.Length == 0)
            {
                return "用户名不可为空！";
            }
            // The uniqueness check is a separate query run before Insert, not a database
            // constraint.
            if (SqlCommon.RecordHasExist("base_user", "username", user.Name)) return "用户名称不能重复!";
            return "";
        }

        public string CheckUpdate(User user)
        {
            if (user.Name.Length == 0)
            {
                return "用户名不可为空！";
            }
            UserManager userAccess = new UserManager();
            // The stored record is loaded so that its name can be compared. user.ID must belong to
            // an existing user, because userOri is dereferenced without a null check.
            User userOri = userAccess.Get(user.ID);
            // The duplicate test runs only when the name changes, so a user who keeps their own
            // name does not match their own row.
            if (userOri.Name != user.Name)
            {
                if (SqlCommon.RecordHasExist("base_user", "username", user.Name)) return "用户名不能重复!";
            }
            return "";
        }

        public string CheckDelete(string id)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public string NewID()
        {
            // The ID format comes from rule Date17_Mask123 applied to Base_User.UserID inside
            // SqlCommon.NewIDByRule.
            return sqlCommon.NewIDByRule("Base_User", "UserID", IncreaseRules.Date17_Mask123, null);
        }

        public IList<User> GetAllOnline()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public bool IsManager(string userID)
        {
            // Rows[0] throws when the user does not exist; the same "True" text rule as CreateUser
            // decides the result.
            string sql = "SELECT isdirector FROM  base_user  WHERE userid=@userID";
            ArrayList arrParams = new ArrayList();
            arrParams.Add(SqlCommon.CreateDataParameter("userID", userID));
            DataSet set = DbAccess.Query(sql, arrParams);
            DataRow dr = set.Tables[0].Rows[0];
            return dr["isDirector"].ToString() == "True" ? true : false;

        }
        public bool UpdatePassword(string id, string password)
        {
            // PwdUpdateOn is stamped with today's local date as yyyy-MM-dd text; only the id and
            // the password are passed as parameters.
            string sql = "UPDATE base_user set  password=@password,PwdUpdateOn='"+DateTime.Now.ToString("yyyy-MM-dd")+"'  where userid=@id";
            try
            {
                ArrayList arrParams = new ArrayList();
                arrParams.Add(SqlCommon.CreateDataParameter("id", id));
                arrParams.Add(SqlCommon.CreateDataParameter("password", password));
                DbAccess.Execute(sql, arrParams);
                return true;
            }
            catch
            { return false; }
        }
        public bool ResetPassword(string id, string password)
        {
            // Unlike UpdatePassword, this clears PwdUpdateOn to '' and sets PwdErrorCount to 0,
            // but it leaves PwdErrorTime as it was.
            string sql = "UPDATE base_user set  password=@password,PwdUpdateOn='',PwdErrorCount=0  where userid=@id";
            try
            {
                ArrayList arrParams = new ArrayList();
                arrParams.Add(SqlCommon.CreateDataParameter("id", id));
                arrParams.Add(SqlCommon.CreateDataParameter("password", password));
                DbAccess.Execute(sql, arrParams);
                return true;
            }
            catch
            { return false; }
        }
        public string GetNoteBook(string userID)
        {
            // This method has no try block: a missing user makes Rows[0] throw to the caller, and
            // a NULL notebook comes back as "".
            string sql = "select notebook from base_user where userid=@userID ";
            ArrayList arrParams = new ArrayList();
            arrParams.Add(SqlCommon.CreateDataParameter("userID", userID));
            DataSet set = DbAccess.Query(sql, arrParams);
            return set.Tables[0].Rows[0][0].ToString();
        }
        public void UpdateNoteBook(string userID, string notebook)
        {
            // Errors propagate to the caller, and an unknown userID simply matches no row.
            string sql = "update base_user set notebook=@notebook where userid=@userID ";
            ArrayList arrParams = new ArrayList();
            arrParams.Add(SqlCommon.CreateDataParameter("userID", userID));
            arrParams.Add(SqlCommon.CreateDataParameter("notebook", notebook));
            DbAccess.Execute(sql, arrParams);
        }
        public int GetUserQty()
        {
            // COUNT(id) counts only rows with a non-null id, and it uses the same disabled filter
            // as GetAll; the checks below fall back to 0 for an empty or unparsable value.
            string sql = "SELECT count(id) FROM  base_user where isdisabled=0 or isdisabled is null";
            DataSet set = DbAccess.Query(sql);
            int ret = 0;
            if (set.Tables[0].Rows[0][0] == null || set.Tables[0].Rows[0][0].ToString() == "") return 0;
            int.TryParse(set.Tables[0].Rows[0][0].ToString(), out ret);
            return ret;
        }
        public void CopyCustom(string fromUserID, string toUserID)
        {
            // The source column customizations are read before the target's rows are deleted, so
            // the copy uses the data as it was when the method started.
            string sql = "select * from Base_BizColumnCustom where userid=@fromUserID";
            ArrayList arrParams = new ArrayList();
            arrParams.Add(SqlCommon.CreateDataParameter("fromUserID", fromUserID));
            DataSet set = DbAccess.Query(sql, arrParams);
            // One ID is fetched up front and then advanced with NextID after each insert; for
            // example, with two source rows the first gets id and the second gets NextID(id).
            string id = sqlCommon.NewID("Base_BizColumnCustom");
            //删除toUser所有定制
            arrParams = new ArrayList();
            arrParams.Add(SqlCommon.CreateDataParameter("toUserID", toUserID ?? ""));
            // All existing column customizations of the target user are removed first, so the copy
            // replaces them rather than merging with them.
            DbAccess.Execute("delete from Base_BizColumnCustom where userid=@toUserID", arrParams);
            //创建新的定制
            foreach (DataRow dr in set.Tables[0].Rows)
            {
                ArrayList insertParams = new ArrayList();
                insertParams.Add(SqlCommon.CreateDataParameter("id", id ?? ""));
                insertParams.Add(SqlCommon.CreateDataParameter("bizDataID", dr["BizDataID"].ToString()));
                insertParams.Add(SqlCommon.CreateDataParameter("dataColumnID", dr["DataColumnID"].ToString()));
                // OrderNo is passed as the raw cell value, so a NULL source value stays NULL.
                insertParams.Add(SqlCommon.CreateDataParameter("orderNo", dr["OrderNo"]));
                // Any value whose text equals "true", ignoring case, becomes 1 and everything else
                // 0; a bit value true therefore maps to 1.
                insertParams.Add(SqlCommon.CreateDataParameter("visibleInList",
                    dr["VisibleInList"].ToString().Equals("true",StringComparison.OrdinalIgnoreCase)==true?1:0));
                insertParams.Add(SqlCommon.CreateDataParameter("toUserID", toUserID ?? ""));
                insertParams.Add(SqlCommon.CreateDataParameter("bizEntityID", dr["bizentityid"].ToString()));
                DbAccess.Execute("INSERT INTO Base_BizColumnCustom (ID,BizDataID,DataColumnID,orderno,visibleInList,userid,bizentityid) values (@id,@bizDataID,@dataColumnID,@orderNo,@visibleInList,@toUserID,@bizEntityID)", insertParams);
                id = sqlCommon.NextID(id);
            }

            //再复制模块定制,先删除toUser对应的模块定制，再创建
            arrParams = new ArrayList();
            arrParams.Add(SqlCommon.CreateDataParameter("toUserID", toUserID ?? ""));
            // The target's entity customizations are deleted before the source rows are read;
            // these rows have no generated ID, so no ID sequence is needed here.
            DbAccess.Execute("delete from Base_BizentityCustom where userid=@toUserID", arrParams);
            sql = "select * from Base_BizentityCustom where userid=@fromUserID";
            arrParams = new ArrayList();
            arrParams.Add(SqlCommon.CreateDataParameter("fromUserID", fromUserID));
            set = DbAccess.Query(sql, arrParams);
            foreach (DataRow dr in set.Tables[0].Rows)
            {
                ArrayList insertParams = new ArrayList();
                insertParams.Add(SqlCommon.CreateDataParameter("bizEntityID", dr["BizEntityID"].ToString()));
                insertParams.Add(SqlCommon.CreateDataParameter("toUserID", toUserID ?? ""));
                insertParams.Add(SqlCommon.CreateDataParameter("propertyName", dr["PropertyName"].ToString()));
                insertParams.Add(SqlCommon.CreateDataParameter("propertyValue", dr["PropertyValue"].ToString()));
                DbAccess.Execute("INSERT INTO Base_BizentityCustom (BizEntityID,UserID,PropertyName,PropertyValue) values (@bizEntityID,@toUserID,@propertyName,@propertyValue)", insertParams);
            }
        }
        /// <summary>
        /// 用户登录时，密码输入错误，需要更新错误次数，与错误时间
        /// </summary>
        /// <param name="userID"></param>
        public void UpdatePwdCount(string userID)
        {
            // The user's row must exist, because Rows[0][0] is read without a check. PwdErrorTime
            // marks the start of the current failure window.
            string sql = "select PwdErrorTime from base_user where UserID=@userID ";
            ArrayList arrParams = new ArrayList();
            arrParams.Add(SqlCommon.CreateDataParameter("userID", userID));
            DataSet set = DbAccess.Query(sql, arrParams);
            string beginDate=SqlCommon.GetString(set.Tables[0].Rows[0][0]);
            bool isInPeriod;
            if (beginDate != "")
            {
                // DateTime.Parse uses the current culture on the yyyy-MM-dd HH:mm:ss text that
                // this class writes.
                DateTime dt = DateTime.Parse(beginDate);
                dt=dt.AddHours(1);
                // The failure counts toward the current window only when it comes within one hour
                // of PwdErrorTime. With a window starting at 10:00, a failure at 10:40 adds one,
                // but a failure at 11:05 starts a new window.
                isInPeriod = dt.CompareTo(DateTime.Now)>0;//在1小时内
            }
            else
                isInPeriod = false;
            if (isInPeriod)
            {//在时段内
                sql = "update base_user set PwdErrorCount=isnull(PwdErrorCount,0)+1 where UserID=@userID ";
            }
            else
            {
                // Outside the window, the count restarts at 1 and the window begins now.
                sql = "update base_user set PwdErrorCount=1,PwdErrorTime='" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "' where UserID=@userID ";
            }
            //更新时间
            DbAccess.Execute(sql, arrParams);
            //查询密码错误次数
            sql = "select PwdErrorCount from base_user where UserID=@userID ";
            set = DbAccess.Query(sql, arrParams);
            // After the update above the count is never NULL, so int.Parse has a number to read.
            int pwdErrorCount = int.Parse(SqlCommon.GetString(set.Tables[0].Rows[0][0]));
            //系统允许的密码错误次数
            int sysTryCount=int.Parse(Context.SysPara["TryPwdTimes"].ToString());
            //如果账户错误已达到系统限制的次数，更新时间
            if (pwdErrorCount >= sysTryCount)
            {
                // When the limit is reached, the window start moves to this failure. With a limit
                // of 3 and failures at 10:00, 10:20 and 10:30, the start becomes 10:30, so a
                // failure at 11:10 still counts as a fourth.
                sql = "update base_user set PwdErrorTime='" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "' where UserID=@userID ";
                DbAccess.Execute(sql, arrParams);
            }

        }
        /// <summary>
        /// 用户登录成功,用户的错误密码次数设置为0
        /// </summary>
        /// <param name="userID"></param>
        public void LoginSuccess(string userID)
        {
            ArrayList arrParams = new ArrayList();
            arrParams.Add(SqlCommon.CreateDataParameter("userID", userID));
            // Leaves PwdErrorTime empty, which UpdatePwdCount treats as having no open window, so
            // the next failure starts again at 1.
            string sql = "update base_user set PwdErrorCount=0,PwdErrorTime='' where UserID=@userID ";
            DbAccess.Execute(sql, arrParams);
        }
        /// <summary>
        /// 登录用户绑定微信帐户，就是将openID写入到weixinUserID
        /// </summary>
        /// <param name="userID"></param>
        /// <param name="weixinUserID"></param>
        public void BindWxUser(string userID, string weixinUserID)
        {
            ArrayList arrParams = new ArrayList();
            arrParams.Add(SqlCommon.CreateDataParameter("userID", userID));
            arrParams.Add(SqlCommon.CreateDataParameter("weixinUserID", weixinUserID));
            // Overwrites any earlier binding for this user and does not check whether another user
            // already holds the same value.
            string sql = "update base_user set weixinUserID=@weixinUserID where UserID=@userID ";
            DbAccess.Execute(sql, arrParams);
        }
        /// <summary>
        /// 登录用户取消绑定微信帐户
        /// </summary>
        /// <param name="userID"></param>
        public void UnBindWxUser(string userID)
        {
            ArrayList arrParams = new ArrayList();
            arrParams.Add(SqlCommon.CreateDataParameter("userID", userID));
            // Unbinding stores '' rather than NULL, the same empty value Insert writes when
            // WeixinUserID is null.
            string sql = "update base_user set weixinUserID='' where UserID=@userID ";
            DbAccess.Execute(sql, arrParams);
        }
        #endregion
    }
}
