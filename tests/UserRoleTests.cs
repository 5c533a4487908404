/*
 * Tests the user and role-right managers against the shared fixture database. Users, roles and
 * organisations are seeded through fixture helpers or raw SQL. They are then read back through
 * UserManager and RoleRightManager, which the constructor sets to the fixture's context. Tests
 * cover lookups, name checks, filtering by organisation and role, and password counters. They also
 * cover copying custom layouts, entity, function and column rights, and delegation. Most
 * assertions filter to the test's own IDs or names.
 */
using System;
using System.Data;
using DataRow = System.Data.DataRow;
using System.Linq;
using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;
using Pelleren.SqlServer;
using Xunit;

namespace Backend.Tests
{
    // Users, roles, rights, delegation.
    public class UserRoleTests : IClassFixture<DatabaseFixture>
    {
        readonly DatabaseFixture db;
        readonly UserManager users = new UserManager();
        readonly RoleRightManager rights = new RoleRightManager();

        public UserRoleTests(DatabaseFixture db)
        {
            this.db = db;
            users.SetContext(db.Context);
            rights.SetContext(db.Context);
        }

        [Fact]
        public void InsertedUserIsReadBackByIdNameEmailAndMobileThenDeleted()
        {
            // AddUser returns a new non-empty ID, and the user's password reads back as pw.
            string id1 = db.AddUser("张三"), id2 = db.AddUser("李四");
            Assert.NotEqual("", id1);
            Assert.NotEqual(id1, id2);

            User u = users.Get(id1);
            u.Email = "zs@example.com"; u.Mobile = "13800000001";
            Assert.True(users.Update(u));
            User back = users.Get(id1);
            // Update kept the password, which the user object didn't change.
            Assert.Equal(("张三", "zs@example.com", "13800000001", "pw"), (back.Name, back.Email, back.Mobile, back.Password));
            Assert.Equal(id1, users.GetByEmail("zs@example.com").ID);
            Assert.Equal(id1, users.GetByMobile("13800000001").ID);
            Assert.Equal(id1, users.GetByName("张三").ID);
            // Insert returns a bool rather than an ID, so the new user is found again by email and
            // name.
            Assert.True(users.Insert(new User { Name = "王二", Password = "pw", Email = "we@example.com", Mobile = "13800000002" }));
            Assert.Equal(("王二", "13800000002"), (users.GetByEmail("we@example.com").Name, users.GetByName("王二").Mobile));

            Assert.True(users.Delete(id2));
            Assert.Null(users.Get(id2));
        }

        [Fact]
        public void CheckAddAndCheckUpdateRejectEmptyAndDuplicateNames()
        {
            string id = db.AddUser("王五");
            db.AddUser("赵六");
            // CheckAdd refuses an empty name, then any name a user already has; CheckUpdate
            // refuses another user's name but accepts the user's own current one. The two
            // duplicate messages differ in wording.
            Assert.Equal("用户名不可为空！", users.CheckAdd(new User { Name = "" }));
            Assert.Equal("用户名称不能重复!", users.CheckAdd(new User { Name = "王五" }));
            Assert.Equal("", users.CheckAdd(new User { Name = "孙七" }));
            Assert.Equal("用户名不可为空！", users.CheckUpdate(new User { ID = id, Name = "" }));
            Assert.Equal("用户名不能重复!", users.CheckUpdate(new User { ID = id, Name = "赵六" }));
            Assert.Equal("", users.CheckUpdate(new User { ID = id, Name = "王五" }));
        }

        [Fact]
        public void UsersAreFoundByOrgRoleConditionAndManager()
        {
            db.AddOrg("001", "D01", "销售部");
            string a = db.AddUser("L11乙", "D01"), b = db.AddUser("L11甲", "D01"), gone = db.AddUser("L11丙", "D01");
            db.Sql("update Base_User set IsDisabled=1 where UserID=@p0", gone);
            db.AddUserRole(b, "R11");
            db.AddUserRole(gone, "R11");
            // Setting IsDirector makes a the manager that GetManager returns below.
            User boss = users.Get(a); boss.IsDirector = true; users.Update(boss);

            // GetAll with an organisation code includes the disabled user, but GetAll with no code
            // leaves disabled users out; each user carries the organisation's name.
            Assert.Equal(new[] { a, b, gone }.OrderBy(x => x), users.GetAll("D01").Select(u => u.ID).OrderBy(x => x));
            Assert.All(users.GetAll("D01"), u => Assert.Equal("销售部", u.ORGName));
            Assert.True(users.Get(gone).IsDisabled);
            Assert.DoesNotContain(users.GetAll(), u => u.ID == gone);
            // GetAllByRole leaves out R11's disabled member.
            Assert.Equal(new[] { b }, users.GetAllByRole("R11").Select(u => u.ID));
            // GetByCondition takes a condition naming the user entity in brackets.
            Assert.Equal(new[] { b }, users.GetByCondition("[用户].username='L11甲'").Select(u => u.ID));
            Assert.Equal(a, users.GetManager().ID);
            // IsManager holds only for the director.
            Assert.True(users.IsManager(a));
            Assert.False(users.IsManager(b));
            // GetUserQty counts the same users as GetAll(), so disabled users aren't counted.
            Assert.Equal(users.GetAll().Count, users.GetUserQty());
            Assert.Contains(users.GetAllOrderName(), u => u.ID == b && u.ORGName == "销售部");
        }

        [Fact]
        public void UsersOrderedByNameComeInPinyinOrder()
        {
            string[] ids = { db.AddUser("张伟"), db.AddUser("李娜"), db.AddUser("赵敏"), db.AddUser("孙丽") };
            // Filtered to this test's users, GetAllOrderName sorts the names in pinyin order.
            Assert.Equal(new[] { "李娜", "孙丽", "张伟", "赵敏" }, users.GetAllOrderName().Where(u => ids.Contains(u.ID)).Select(u => u.Name));
        }

        [Fact]
        public void WrongPasswordCountReachesTheLimitAndLoginClearsIt()
        {
            string id = db.AddUser("登录者");
            // The limit is read from the TryPwdTimes system parameter; each UpdatePwdCount adds
            // one to the count and stamps the time.
            int limit = int.Parse(db.Context.SysPara["TryPwdTimes"]);
            for (int i = 0; i < limit; i++) users.UpdatePwdCount(id);
            User u = users.GetByName("登录者");
            Assert.Equal(limit, u.PwdErrorCount);
            // The error time must lie within the last five minutes.
            Assert.True(DateTime.Parse(u.PwdErrorTime) > DateTime.Now.AddMinutes(-5));

            // LoginSuccess resets the count to 0 and the time to an empty string.
            users.LoginSuccess(id);
            u = users.Get(id);
            Assert.Equal((0, ""), (u.PwdErrorCount, u.PwdErrorTime));

            // GetLastPCIP returns the stored client address unchanged.
            users.SaveLastPCIP(id, "10.0.0.7");
            Assert.Equal("10.0.0.7", users.GetLastPCIP(id));
        }

        [Fact]
        public void PasswordChangeStampsTheDateAndResetClearsErrors()
        {
            string id = db.AddUser("改密者");
            // UpdatePassword stamps PwdUpdateOn with today's date as yyyy-MM-dd.
            Assert.True(users.UpdatePassword(id, "new1"));
            User u = users.Get(id);
            Assert.Equal(("new1", DateTime.Now.ToString("yyyy-MM-dd")), (u.Password, u.PwdUpdateOn));

            users.UpdatePwdCount(id);
            // ResetPassword sets the new password and clears both the change date and the error
            // count added just before.
            Assert.True(users.ResetPassword(id, "init"));
            u = users.Get(id);
            Assert.Equal(("init", "", 0), (u.Password, u.PwdUpdateOn, u.PwdErrorCount));
        }

        [Fact]
        public void WeChatBindingAndNotebook()
        {
            string id = db.AddUser("微信用户");
            // The lookup by external ID finds the user while bound and returns null after
            // unbinding.
            users.BindWxUser(id, "openid-123");
            Assert.Equal(id, users.GetByWeixinUserID("openid-123").ID);
            users.UnBindWxUser(id);
            Assert.Null(users.GetByWeixinUserID("openid-123"));

            users.UpdateNoteBook(id, "周一开会");
            Assert.Equal("周一开会", users.GetNoteBook(id));
        }

        [Fact]
        public void CopyCustomReplacesTheTargetsCustomisations()
        {
            // Seeds two custom columns for the source user, one for the target, and one entity
            // property for the source.
            string insertCol = "insert into Base_BizColumnCustom (ID,BizDataID,DataColumnID,OrderNo,VisibleInList,UserID,BizEntityID) values (@p0,@p1,@p2,@p3,@p4,@p5,@p6)";
            db.Sql(insertCol, "c1", "BD1", "DC1", 1, true, "fromU", "BE1");
            db.Sql(insertCol, "c2", "BD1", "DC2", 2, false, "fromU", "BE1");
            db.Sql(insertCol, "c3", "BD1", "DC9", 9, true, "toU", "BE1");
            db.Sql("insert into Base_BizEntityCustom (BizEntityID,UserID,PropertyName,PropertyValue) values (@p0,@p1,@p2,@p3)", "BE1", "fromU", "PageSize", "50");

            // CopyCustom replaces rather than merges: the target's own DC9 row is gone and only
            // the source's two rows remain, with their order and visibility.
            users.CopyCustom("fromU", "toU");

            DataTable cols = DbAccess.Query("select * from Base_BizColumnCustom where UserID='toU' order by OrderNo").Tables[0];
            Assert.Equal(new[] { "DC1|1|True", "DC2|2|False" },
                cols.Rows.Cast<DataRow>().Select(r => r["DataColumnID"] + "|" + r["OrderNo"] + "|" + r["VisibleInList"]));
            // The two copied rows have distinct IDs.
            Assert.Equal(2, cols.Rows.Cast<DataRow>().Select(r => r["ID"]).Distinct().Count());
            DataTable ents = DbAccess.Query("select PropertyName,PropertyValue from Base_BizEntityCustom where UserID='toU'").Tables[0];
            // The entity property is copied too; only the first row is checked.
            Assert.Equal("PageSize=50", ents.Rows[0][0] + "=" + ents.Rows[0][1]);
        }

        [Fact]
        public void RolesAndTheUsersMembershipAreRead()
        {
            db.AddRole("1", "R17a", "会计");
            db.AddRole("2", "R17b", "出纳");
            db.AddUserRole("u17", "R17b");

            // Contains is used because GetAllRole can hold roles seeded by other tests.
            Assert.Contains(rights.GetAllRole(), r => r.RoleID == "R17a" && r.Name == "会计");
            Assert.Equal("出纳", rights.GetRole("R17b").Name);
            // GetUserRole lists only the roles given to that user.
            Assert.Equal(new[] { "R17b" }, rights.GetUserRole("u17").Select(r => r.RoleID));
        }

        [Fact]
        public void EntityRightSavedForARoleIsReturnedForThatRole()
        {
            // Both entity IDs start with 1000, the prefix the filter below uses to ignore other
            // entities.
            db.Sql("insert into Base_BizEntity (ID,BizEntityName) values (@p0,@p1)", "100001", "订单");
            db.Sql("insert into Base_BizEntity (ID,BizEntityName) values (@p0,@p1)", "100002", "客户");
            Assert.True(rights.Insert(new RoleRight { RoleID = "R18", BizEntityID = "100001", AllowRead = true, AllowAdd = true }));
            Assert.True(rights.Insert(new RoleRight { RoleID = "R18", BizEntityID = "100002", AllowRead = true }));
            // A second right for the same role and entity is refused.
            Assert.False(rights.Insert(new RoleRight { RoleID = "R18", BizEntityID = "100001" }));

            // The assertions take all[0] to be the right on 100001 and all[1] the one on 100002.
            RoleRight[] all = rights.GetAll("R18").Where(r => r.BizEntityID.StartsWith("1000")).ToArray();
            Assert.NotEqual("", all[0].ID);
            Assert.NotEqual(all[0].ID, all[1].ID);
            Assert.Equal((true, true, false), (all[0].AllowRead, all[0].AllowAdd, all[0].AllowDelete));
            // For a role with no saved right, GetAll still lists the entity, with AllowRead false.
            Assert.False(rights.GetAll("R18other").Single(r => r.BizEntityID == "100001").AllowRead);

            all[0].AllowDelete = true; all[0].AllowAdd = false;
            Assert.True(rights.Update(all[0]));
            DataRow row = rights.GetRoleRight("R18", "100001").Tables[0].Rows[0];
            // GetRoleRight reads the update back with the entity's name joined.
            Assert.Equal((false, true, "订单"), ((bool)row["AllowAdd"], (bool)row["AllowDelete"], row["BizEntityName"]));
            DataRow child = rights.GetRoleRight("R18").Tables[0].Select("BizEntityID='100002'")[0];
            // Listing all the role's rights gives each row a pid; for 100002 it is 100, the ID's
            // first three characters.
            Assert.Equal("100", child["pid"]);

            // After DeleteRoleRight, GetAll still lists entities, but none with read right.
            rights.DeleteRoleRight("R18");
            Assert.DoesNotContain(rights.GetAll("R18"), r => r.AllowRead);
        }

        [Fact]
        public void FunctionRightSavedForARoleIsReturnedForThatRole()
        {
            db.Sql("insert into Base_SysFunction (SysFunctionID,SysFunctionName) values (@p0,@p1)", "F1", "报表");
            db.Sql("insert into Base_SysFunction (SysFunctionID,SysFunctionName) values (@p0,@p1)", "F2", "流程");
            Assert.True(rights.InsertSysRight(new RoleSysRight { RoleID = "R19", SysFunctionID = "F1", AllowRead = true }));
            Assert.True(rights.InsertSysRight(new RoleSysRight { RoleID = "R19", SysFunctionID = "F2", AllowWrite = true }));

            RoleSysRight[] all = rights.GetAllSysRight("R19").OrderBy(r => r.SysFunctionID).ToArray();
            Assert.NotEqual(all[0].ID, all[1].ID);
            Assert.Equal((true, false, false, true), (all[0].AllowRead, all[0].AllowWrite, all[1].AllowRead, all[1].AllowWrite));
            all[0].AllowWrite = true;
            // UpdateSysRight saves the changed write flag, and GetSysRight reads it back with the
            // function's name.
            Assert.True(rights.UpdateSysRight(all[0]));
            DataRow row = rights.GetSysRight("R19").Tables[0].Select("SysFunctionID='F1'")[0];
            Assert.Equal((true, "报表"), ((bool)row["AllowWrite"], row["SysFunctionName"]));
            // GetAllSysFunction is expected to hold exactly the two seeded functions.
            Assert.Equal(new[] { "F1", "F2" }, rights.GetAllSysFunction().Select(f => f.ID).OrderBy(x => x));
        }

        [Fact]
        public void ColumnRightSavedForARoleIsReturnedForThatRole()
        {
            db.Sql("insert into Base_BizEntity (ID,BizEntityName) values (@p0,@p1)", "200001", "合同");
            // Seeds a business entity, a data entity and their link; of the two columns only
            // Amount has UseRight set and a list column.
            db.Sql("insert into Base_DataEntity (ID,DataEntityCode,DataEntityName,EntityClass) values (@p0,@p1,@p2,0)", "DE20", "T_Contract", "合同表");
            db.Sql("insert into Base_BizData (ID,BizEntityID,DataEntityID) values (@p0,@p1,@p2)", "BD20", "200001", "DE20");
            string col = "insert into Base_DataColumn (ID,DataEntityID,DataColumnCode,DataColumnName,DataType,MaxLength,DecimalDigits,MinValue,MaxValue,IncreaseRule,RsDisplayType,UseRight) values (@p0,'DE20',@p1,@p2,0,50,0,0,0,0,0,@p3)";
            db.Sql(col, "DC20a", "Amount", "金额", true);
            db.Sql(col, "DC20b", "Memo", "备注", false);
            db.Sql("insert into Base_BizColumn (ID,BizDataID,DataColumnID,VisibleInList) values (@p0,'BD20',@p1,1)", "BC20a", "DC20a");

            Assert.True(rights.SaveDataRight(new RoleDataRight { RoleID = "R20", BizEntityID = "200001", DataEntityID = "DE20", ColumnID = "DC20a", AllowRead = true }));
            // Only the UseRight column is listed, so Single succeeds; the right carries its list
            // column ID and the column's name.
            RoleDataRight r = rights.GetAllDataRight("R20").Single();
            Assert.Equal(("DC20a", "200001", "BC20a", "金额", true, false), (r.ColumnID, r.BizEntityID, r.BizColumnID, r.ColumnName, r.AllowRead, r.AllowWrite));
            // A role with no saved right gets the same column with AllowRead false.
            Assert.False(rights.GetAllDataRight("R20other").Single().AllowRead);
            DataRow row = rights.GetDataRight("R20").Tables[0].Rows[0];
            Assert.Equal(("合同", "合同表", true), (row["BizEntityName"], row["DataEntityName"], (bool)row["AllowRead"]));

            // After DeleteDataRight the column is still listed, with AllowRead false.
            Assert.True(rights.DeleteDataRight("R20"));
            Assert.False(rights.GetAllDataRight("R20").Single().AllowRead);
        }

        [Fact]
        public void DelegationIsListedForTheUserItWasGivenTo()
        {
            string from = db.AddUser("委托人"), to = db.AddUser("受托人"), other = db.AddUser("另一受托人");
            db.AddRole("21", "R21", "经理");
            db.AddUserRole(from, "R21");
            // A start a day ago makes both delegations active now.
            string start = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss");
            Assert.True(rights.Insert(new RoleAccredit { FromUserID = from, ToUserID = to, StartDate = start }));
            Assert.True(rights.Insert(new RoleAccredit { FromUserID = from, ToUserID = other, StartDate = start }));

            var given = rights.GetAllRoleAccredit(from);
            Assert.Equal(2, given.Select(g => g.ID).Distinct().Count());
            Assert.Contains(given, g => g.ToUserID == to && g.ToUserName == "受托人" && g.IsActivity);
            Assert.Equal(new[] { "受托人", "另一受托人" }.OrderBy(n => n), rights.GetAllUserAccredit(from).Select(u => u.Name).OrderBy(n => n));
            // GetAllFromUserAccredit goes the other way, from receiver to giver.
            Assert.Equal(new[] { "委托人" }, rights.GetAllFromUserAccredit(to).Select(u => u.Name));
            Assert.Equal(from, rights.GetUserFromAccredit(to));
            // Through the delegation the receiver gets the giver's role R21.
            Assert.Equal(new[] { "R21" }, rights.GetUserRoleFromAccredit(to).Select(r => r.RoleID));

            // Cancelling with today's date ends the delegation: the receiver has no giver any
            // more, and the record stays, marked inactive.
            Assert.True(rights.CancelAccredit(given.Single(g => g.ToUserID == to).ID, DateTime.Now.ToString("yyyy-MM-dd")));
            Assert.Equal("", rights.GetUserFromAccredit(to));
            Assert.False(rights.GetAllRoleAccredit(from).Single(g => g.ToUserID == to).IsActivity);
        }
    }
}
