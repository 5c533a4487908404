/*
 * Tests the shared key, document-number and helper routines of SqlCommon and SysColumn against a
 * live database from DatabaseFixture. Each test seeds rows through Insert or the managers, then
 * checks the values generated against the current date, month key and table contents. The fields
 * yymm and day are computed once, from the clock, when the test instance is built. Sequences
 * depend on the rows inserted earlier in the same test, so the order of inserts and generation
 * calls inside each test matters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;
using Pelleren.SqlServer;
using Xunit;
using DataColumn = Pelleren.DataAccess.DataColumn;

namespace Backend.Tests
{
    // Keys and document numbers, helpers, org scope, Chinese input codes, system-column defaults.
    public class SharedPlumbingTests : IClassFixture<DatabaseFixture>
    {
        readonly DatabaseFixture db;
        /// <summary>
        /// Bound to the fixture's context in the constructor, so keys from it carry that context's
        /// user suffix "admin"; fresh SqlCommon instances made without a context give keys with no
        /// suffix.
        /// </summary>
        readonly SqlCommon common = new SqlCommon();
        /// <summary>
        /// Month key that the expected IDs start with: (two-digit year) * 20 + month, so a year
        /// ending in 24 and month 7 give 24*20+7 = 487.
        /// </summary>
        readonly string yymm = ((DateTime.Now.Year - 2000) * 20 + DateTime.Now.Month).ToString();
        readonly string day = DateTime.Now.ToString("yyyyMMdd");

        public SharedPlumbingTests(DatabaseFixture db) { this.db = db; common.SetContext(db.Context); }

        void Insert(string table, string columns, params object[] values)
        {
            string names = "";
            for (int i = 0; i < values.Length; i++)
                names += (i > 0 ? "," : "") + "@p" + i;
            db.Sql("INSERT INTO " + table + " (" + columns + ") VALUES (" + names + ")", values);
        }

        /// <summary>
        /// Returns the first cell of the first table as a string; with a connection string the
        /// query runs on that connection instead of the default one.
        /// </summary>
        static string Scalar(string sql, string connection = null)
        {
            DataSet ds = connection == null ? DbAccess.Query(sql) : DbAccess.Query(sql, connection);
            return ds.Tables[0].Rows[0][0].ToString();
        }

        [Fact]
        public void TransactionModeKeepsWorkUnseenUntilTheConnectionCloses()
        {
            // other is a plain connection string, so reads through it show what is visible outside
            // the BizContext transaction.
            string sql = "select ParaValue from Base_SysPara where ParaCode='TryPwdTimes'", other = DbAccess.GetConnectionString();
            BizContext bc = new BizContext();
            // Switching TransationSupport on is expected to hold the parameter save and the
            // document number below in one unit of work until CloseConnection.
            bc.TransationSupport = true;
            new SysParaManager().Save(new SysPara { Code = "TryPwdTimes", Value = "9" });
            Assert.Equal("000001", common.NewDocCode("Base_Log", "ID", IncreaseRules.Number6, null));
            // Inside the unit of work the default path already reads the new value 9, while the
            // separate connection below still reads the old 5.
            Assert.Equal("9", Scalar(sql));
            Assert.Equal("5", Scalar(sql, other));
            // Closing ends the unit of work and is expected to reset TransationSupport to false.
            bc.CloseConnection();
            Assert.False(bc.TransationSupport);
            Assert.Equal("9", Scalar(sql, other));
            // The preview after closing shows 000002, so the number taken inside the transaction
            // was kept.
            Assert.Equal("000002", common.GetDocCode("Base_Log", "ID", IncreaseRules.Number6, null));
        }

        [Fact]
        public void KeysCountUpPerTableAndTreeLevel()
        {
            // NewID, the tree NewID, NextID, GenGUID; a context without a user gets keys without a suffix.
            string first = common.NewID("Base_Role");
            // Key is month key, six-digit serial, then the context user's code, e.g.
            // 487000001admin.
            Assert.Equal(yymm + "000001admin", first);
            Insert("Base_Role", "ID", first);
            Assert.Equal(yymm + "000002admin", common.NewID("Base_Role"));
            // NextID on the stored key gives the same result as asking the table again after the
            // insert.
            Assert.Equal(yymm + "000002admin", common.NextID(first));
            Assert.Equal(yymm + "000001", new SqlCommon().NewFieldID("Base_Message", "MessageID"));
            // Serial 000002 because the row inserted above already holds 000001.
            Assert.Equal(yymm + "000002", new SqlCommon().NewIDWithConn("Base_Role", DbAccess.GetConnectionString()));

            // Tree keys use three digits per level; an empty parent and a null parent both mean
            // the top level.
            Assert.Equal("001", common.NewID("Base_BizEntity", ""));
            Insert("Base_BizEntity", "ID", "001");
            Assert.Equal("002", common.NewID("Base_BizEntity", null));
            // A child key is the parent key plus its own three-digit serial, counted only among
            // that parent's children.
            Assert.Equal("001001", common.NewID("Base_BizEntity", "001"));
            Insert("Base_BizEntity", "ID", "001001");
            Assert.Equal("001002", common.NewID("Base_BizEntity", "001"));

            // NextID pads the incremented number to six digits, so "0009" becomes "000010" and not
            // "0010".
            Assert.Equal("000010", common.NextID("0009"));
            Assert.Equal("000124", common.NextID("000123"));
            // An empty seed gives a key starting with "200"; two calls in a row must still differ.
            string a = common.NextID(""), b = common.NextID("");
            Assert.StartsWith("200", a);
            Assert.NotEqual(a, b);
            Assert.NotEqual(SqlCommon.GenGUID(), SqlCommon.GenGUID());
            // Keys from GenGUID are lower-case hex with no dashes.
            Assert.Matches("^[0-9a-f]+$", SqlCommon.GenGUID());
        }

        [Fact]
        public void EveryRuleTheCallersNameGivesDistinctNonEmptyKeys()
        {
            // Each rule name a caller passes to NewIDByRule, two keys in a row.
            var cases = new (string table, string column, IncreaseRules rule)[] {
                ("Base_BizColumn", "ID", IncreaseRules.TableNameSerial), ("Base_ExtendComponent", "ID", IncreaseRules.Increase),
                ("WF_BizflowRight", "ID", IncreaseRules.Time17String), ("Base_QuerySolution", "QuerySolutionID", IncreaseRules.Day),
                ("Base_RoleRight", "ID", IncreaseRules.日期6位_plus_3位), ("Base_PersonalFilter", "ID", IncreaseRules.GUID),
                ("WF_WorkflowRight", "ID", IncreaseRules.FixedID) };
            // Each key is inserted before the next is asked for, so rules that count existing rows
            // must move on rather than repeat.
            foreach (var c in cases)
            {
                string first = common.NewIDByRule(c.table, c.column, c.rule, null);
                Insert(c.table, c.column, first);
                string second = common.NewIDByRule(c.table, c.column, c.rule, null);
                Insert(c.table, c.column, second);
                Assert.NotEqual("", first);
                Assert.NotEqual(first, second);
            }
        }

        [Fact]
        public void DateKeysKeepTheirRulesWidthAndCountPastASuffixedKey()
        {
            // YyMmDDSortNo is the date and six digits wherever it is counted; genID's fallback reads
            // the four digits before a one-character suffix.
            string key = common.NewIDByRule("Base_RoleAccredit", "ID", IncreaseRules.YyMmDDSortNo, null);
            // The rule gives today's yyyyMMdd followed by a six-digit serial.
            Assert.Equal(day + "000001", key);
            Insert("Base_RoleAccredit", "ID", key);
            // NextID with the rule, the connection-string overload and NewDocCode must all agree
            // on the next serial.
            Assert.Equal(day + "000002", common.NextID(key, IncreaseRules.YyMmDDSortNo));
            Assert.Equal(day + "000002", common.NewIDByRule("Base_RoleAccredit", "ID", IncreaseRules.YyMmDDSortNo, null, DbAccess.GetConnectionString()));
            Assert.Equal(day + "000002", common.NewDocCode("Base_RoleAccredit", "ID", IncreaseRules.YyMmDDSortNo, null));

            // Seeds a key of date, four digits 1234 and the suffix A; the Day rule is expected to
            // read 1234 and continue at 1235.
            Insert("Base_Trigger", "ID", day + "1234A");
            string next = common.NewIDByRule("Base_Trigger", "ID", IncreaseRules.Day, null);
            Assert.Equal(day + "1235", next);
            Insert("Base_Trigger", "ID", next);
            Assert.Equal(day + "1236", common.NewIDByRule("Base_Trigger", "ID", IncreaseRules.Day, null));
        }

        [Fact]
        public void DocumentNumberCountsUpAndAPreviewTakesNone()
        {
            // NewDocCode / GetDocCode through the procedures.
            Assert.Equal("0001", common.GetDocCode("Base_CheckRules", "ID", IncreaseRules.Number4, null));
            Assert.Equal("0001", common.GetDocCode("Base_CheckRules", "ID", IncreaseRules.Number4, null));
            Assert.Equal("0001", common.NewDocCode("Base_CheckRules", "ID", IncreaseRules.Number4, null));
            Assert.Equal("0002", common.NewDocCode("Base_CheckRules", "ID", IncreaseRules.Number4, null));
            // Two numbers taken, so the preview shows the third.
            Assert.Equal("0003", common.GetDocCode("Base_CheckRules", "ID", IncreaseRules.Number4, null));
            string month = DateTime.Now.ToString("yyyyMM");
            // This rule gives yyyyMM followed by a four-digit serial.
            Assert.Equal(month + "0001", common.NewDocCode("Base_CheckRules", "ID", IncreaseRules.YyMmSortNoXDDD, null));

            // a manual rule of fixed parts only: four digits, in the preview as in the number taken
            DataEntityManager dem = new DataEntityManager();
            dem.SetContext(db.Context);
            // Registers the data entity so the manual code rule below can be found by table and
            // column.
            string de = dem.Insert(new DataEntity("", "T_Voucher", "凭证", true, EntityClasses.BizEntity, false, null, false, false, "", ""), "");
            Assert.True(new DataColumnManager().Insert(new DataColumn { DataEntityID = de, Code = "No", Name = "编号", DataType = DataTypes.Text, MaxLength = 50, DateFormat = "",
                IncreaseRule = IncreaseRules.ManualCode, CodeRules = new List<DataColumnCodeRule> { new DataColumnCodeRule { SegNo = 1, SegType = CodeSegType.FormValue,
                SegValue = "PZ", SegLength = 2, FillChar = "", DateFormat = "", Separator = "-", SerialNoBy = true } } }));
            // The fixed segment PZ joined by the separator to a four-digit serial; preview and
            // taken number must match.
            Assert.Equal("PZ-0001", common.GetDocCode("T_Voucher", "No", IncreaseRules.ManualCode, null));
            Assert.Equal("PZ-0001", common.NewDocCode("T_Voucher", "No", IncreaseRules.ManualCode, null));
        }

        [Fact]
        public void ConversionHelpersApplyTheirRules()
        {
            Assert.Equal(42, SqlCommon.GetInt("42"));
            // Any text that is not a whole number, and null, give 0 rather than an exception.
            Assert.Equal(0, SqlCommon.GetInt("4x2"));
            Assert.Equal(0, SqlCommon.GetInt(null));
            Assert.Equal(1.5m, SqlCommon.GetDecimal("1.5"));
            // GetBool accepts "TRUE" and 1; "yes" and DBNull give false.
            Assert.True(SqlCommon.GetBool("TRUE") && SqlCommon.GetBool(1));
            Assert.False(SqlCommon.GetBool("yes") || SqlCommon.GetBool(DBNull.Value));
            Assert.True(SqlCommon.IsDate("2026-02-28"));
            // An impossible day such as February 30 and null are not dates.
            Assert.False(SqlCommon.IsDate("2026-02-30") || SqlCommon.IsDate(null));
            Assert.True(SqlCommon.HasChinese("abc中"));
            Assert.False(SqlCommon.HasChinese("abc"));
            // 90061 seconds = 86400 (1天) + 3600 (1小时) + 60 (1分) + 1 (1秒).
            Assert.Equal("1天1小时1分1秒", SqlCommon.GetTime(90061));
            Assert.True(SqlCommon.RecordHasExist("Base_SysPara", "ParaCode", "UseMessage"));
            // The value with quotes and an or-clause is matched as a whole and finds no row.
            Assert.False(SqlCommon.RecordHasExist("Base_SysPara", "ParaCode", "x' or '1'='1"));
            Assert.True(SqlCommon.TableExist("Base_User"));
            Assert.False(SqlCommon.TableExist("No_Such_Table"));
        }

        [Fact]
        public void ManagedUsersAreThoseOfOwnAndFlowManagedOrgs()
        {
            // Boss sits in HQ (001, with SALES 001001 below), manages PLANT for flows and STORE only for data.
            db.AddOrg("001", "HQ", "总部");
            db.AddOrg("001001", "SALES", "销售部");
            db.AddOrg("002", "PLANT", "工厂");
            db.AddOrg("003", "STORE", "门店");
            foreach (string[] u in new[] { new[] { "boss", "HQ" }, new[] { "alice", "SALES" }, new[] { "carol", "PLANT" }, new[] { "dave", "STORE" } })
                Insert("Base_User", "UserID,UserName,OrgID", u[0], u[0], u[1]);
            // FlowOrgSecurity 1 makes PLANT count for boss's managed users; STORE with 0 does not.
            Insert("Base_UserManagingOrg", "UserID,OrgID,FlowOrgSecurity", "boss", "PLANT", 1);
            Insert("Base_UserManagingOrg", "UserID,OrgID,FlowOrgSecurity", "boss", "STORE", 0);

            Dictionary<string, string> names = SqlCommon.GetManagedUserName("boss");
            // Boss sees his own org with the orgs below it (alice) and the flow-managed PLANT
            // (carol), but not dave in STORE.
            Assert.Equal(new[] { "alice", "boss", "carol" }, new SortedSet<string>(names.Keys));
            // With an entity ID that matches no data entity, the filter is built from user names
            // on the given column.
            string filter = SqlCommon.GetManagedUserName("CreateBy", "boss", "no-entity", db.Context);
            Assert.Contains("[CreateBy] ='carol'", filter);
            Assert.DoesNotContain("dave", filter);
            // A user who manages no orgs gets a filter on his own name only, in exactly this form.
            Assert.Equal("( [CreateBy] ='alice' )", SqlCommon.GetManagedUserName("CreateBy", "alice", "no-entity", db.Context));

            DataEntityManager dem = new DataEntityManager();
            dem.SetContext(db.Context);
            string de = dem.Insert(new DataEntity("", "T_Expense", "报销单", true, EntityClasses.BizEntity, false, null, false, false, "", ""), "");
            Assert.True(new DataColumnManager().Insert(new DataColumn { DataEntityID = de, Code = "Org", Name = "部门", DataType = DataTypes.Text, MaxLength = 50 }));
            // Once the entity has an Org column, the filter names org codes instead of users,
            // still without STORE.
            filter = SqlCommon.GetManagedUserName("CreateBy", "boss", de, db.Context);
            foreach (string org in new[] { "HQ", "SALES", "PLANT" }) Assert.Contains("org ='" + org + "'", filter);
            Assert.DoesNotContain("STORE", filter);
        }

        [Fact]
        public void ChineseInputCodes()
        {
            // Chinese characters become upper-case pinyin; Latin letters and digits are kept as
            // given.
            Assert.Equal("ZHONGGUOren2", SqlCommon.GetPinyin("中国ren2"));
            Assert.Equal("BEIJING", SqlCommon.GetPYCode("北京", 0));
            // Upper-cased before comparing, so the case that GetWBCode returns does not matter.
            Assert.Equal("KL", SqlCommon.GetWBCode("中国", 0).ToUpper());
        }

        [Fact]
        public void CommonCharactersGetTheirMainlandReading()
        {
            // Expected readings for common characters with more than one reading.
            Assert.Equal(new[] { "JIAGE", "CHANGJIA", "YE", "SHENTI", "GUITAI" },
                Array.ConvertAll(new[] { "价格", "厂家", "叶", "身体", "柜台" }, SqlCommon.GetPinyin));
        }

        [Fact]
        public void SystemColumnsGetTheirDefaults()
        {
            DataEntityManager dem = new DataEntityManager();
            dem.SetContext(db.Context);
            string plain = dem.Insert(new DataEntity("", "T_Order", "订单", true, EntityClasses.BizEntity, false, null, false, false, "", ""), "");
            // The second DataEntity has its tree flag set, so its ID column gets level keys.
            string tree = dem.Insert(new DataEntity("", "T_Area", "地区", true, EntityClasses.BizEntity, true, null, false, false, "", ""), "");
            SysColumn sc = new SysColumn();
            sc.SetContext(db.Context);

            // An ID column with no value gets a NewID-style key with the context user suffix.
            string id1 = sc.GetValue(new DataColumn { Code = "ID", DataEntityID = plain });
            Assert.Equal(yymm + "000001admin", id1);
            Insert("T_Order", "id", id1);
            // The column code is matched without regard to case ("id" as well as "ID").
            Assert.Equal(yymm + "000002admin", sc.GetValue(new DataColumn { Code = "id", DataEntityID = plain }));
            // A value already set on the column is returned unchanged.
            Assert.Equal("SO-1", sc.GetValue(new DataColumn { Code = "ID", DataEntityID = plain, Value = "SO-1" }));
            Assert.Equal("001", sc.GetValue(new DataColumn { Code = "ID", DataEntityID = tree }));
            Insert("T_Area", "id", "001");
            // With OldValue "001" the tree key is expected at the level below it, 001001, even
            // though Value is set.
            Assert.Equal("001001", sc.GetValue(new DataColumn { Code = "ID", DataEntityID = tree, OldValue = "001", Value = "x" }));

            // CreateBy gets the context user; UpdateOn is formatted with the column's DateFormat.
            Assert.Equal("admin", sc.GetValue(new DataColumn { Code = "CreateBy" }));
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), sc.GetValue(new DataColumn { Code = "UpdateOn", DateFormat = "yyyy-MM-dd" }));
            Assert.Equal("0", sc.GetValue(new DataColumn { Code = "UpdateVersion" }));
            // ApproveBy and an ordinary column such as Remark get an empty string.
            Assert.Equal("", sc.GetValue(new DataColumn { Code = "ApproveBy" }));
            Assert.Equal("", sc.GetValue(new DataColumn { Code = "Remark" }));
        }
    }
}
