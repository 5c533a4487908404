/*
 * Creates one set of orders, customers, departments, users and organisations per database fixture
 * and reads it back through BizInstance under different callers. The constructor runs Setup only
 * when the fixture differs from the one last built for. The IDs Setup makes live in static fields,
 * so every test instance reads the same rows, and tests that change shared settings such as the
 * entity filter restore them in finally blocks. User makes 张三's context with one right on orders,
 * and Biz wraps a context (the fixture's by default) in a BizInstance. Values and Add turn column
 * names and values into data column lists to insert.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;
using Pelleren.SqlServer;
using Xunit;
using DataColumn = Pelleren.DataAccess.DataColumn;

namespace Backend.Tests
{
    // Reading business records: lists under data security, paging, trees, one record with its
    // detail rows, look-ups, field sets, the watch list and the change history.
    public class BizReadTests : IClassFixture<DatabaseFixture>
    {
        /// <summary>
        /// Business entity IDs of the three Base_BizEntity rows that Setup writes.
        /// </summary>
        const string Order = "101", Dept = "102", Customer = "103";
        /// <summary>
        /// This is the fixture Setup last ran for; xUnit builds a new instance per test, so this
        /// static is what keeps Setup to once per fixture.
        /// </summary>
        static DatabaseFixture built;
        static string deOrder, deLine, deDept, lineBizData;
        /// <summary>
        /// Data column IDs, keyed as table name, dot, column name, for example 订单.金额.
        /// </summary>
        static readonly Dictionary<string, string> col = new Dictionary<string, string>();
        /// <summary>
        /// Keys of orders A001 to A005 in that order, so orders[0] is A001, the only order with
        /// detail lines.
        /// </summary>
        static readonly List<string> orders = new List<string>();
        readonly DatabaseFixture db;

        public BizReadTests(DatabaseFixture db)
        {
            this.db = db;
            if (built != db) { Setup(); built = db; }
        }

        // 张三 of the sales office (S, under 总部): a user of role R1 whose right on orders is given by the test.
        static CurrentContext User(RoleRight right, string role = "R1")
        {
            // ORGID S and OrgFullID 001001 match the sales office that Setup adds.
            var c = new CurrentContext { UserID = "u1", UserName = "张三", LoginName = "zs", ORGID = "S", OrgFullID = "001001" };
            c.RoleList.Add(new Role(role, role == "R1" ? "业务员" : "经理", role));
            // The right passed in is changed and added to the context: it is tied to the order
            // entity and the role and always allows reading, while its security flags come from
            // the caller.
            right.BizEntityID = Order; right.RoleID = role; right.AllowRead = true;
            c.Right.Add(right);
            return c;
        }

        BizInstance Biz(CurrentContext c = null)
        {
            var b = new BizInstance();
            b.SetContext(c ?? db.Context);
            return b;
        }

        // Tables 客户 / 订单 / 订单明细 / 部门 (tree); business entities 订单 (with its detail), 部门 and 客户; five orders
        // (two by 张三, the first with two lines), three departments; organisations HQ > S, F; 张三 in role R1, admin in R2.
        void Setup()
        {
            // Clears the static lists so that a new fixture starts them afresh.
            orders.Clear(); col.Clear();
            var dem = new DataEntityManager();
            dem.SetContext(db.Context);
            // The tree flag is set for T_Dept only, which the tree reads use by parent key.
            string Table(string code, string name, bool tree) =>
                dem.Insert(new DataEntity(null, code, name, true, EntityClasses.BizEntity, tree, null, false, false, "", ""), "");
            string deCustomer = Table("T_Customer", "客户", false);
            deOrder = Table("T_Order", "订单", false);
            deLine = Table("T_OrderLine", "订单明细", false);
            deDept = Table("T_Dept", "部门", true);
            void Col(string de, string table, string code, string name, DataTypes type, string rs = "")
            {
                // A column with rs set is a reference to 客户 that stores the customer's 编码 and
                // displays its 名称. Only the column named 品名 gets the delete mark and business key,
                // which the history reads as 品名:螺母.
                var dc = new DataColumn { DataEntityID = de, Code = code, Name = name, DataType = type, MaxLength = 50, DecimalDigits = 2, DisplayName = name,
                    RsEntity = rs == "" ? "" : deCustomer, RsColumn = rs == "" ? "" : col["客户.编码"], RsDisplayColumn = rs == "" ? "" : col["客户.名称"],
                    DeleteMark = name == "品名", BizKey = name == "品名" };
                Assert.True(new DataColumnManager().Insert(dc));
                col[table + "." + name] = dc.ID;
            }
            // The customer columns go first, because a reference column reads their IDs from col.
            Col(deCustomer, "客户", "Code", "编码", DataTypes.Text);
            Col(deCustomer, "客户", "Name", "名称", DataTypes.Text);
            Col(deOrder, "订单", "OrderNo", "单号", DataTypes.Text);
            Col(deOrder, "订单", "Customer", "客户", DataTypes.Text, "ref");
            Col(deOrder, "订单", "Amount", "金额", DataTypes.Number);
            Col(deOrder, "订单", "Org", "组织", DataTypes.Text);
            Col(deLine, "订单明细", "OrderNo", "单号", DataTypes.Text);
            Col(deLine, "订单明细", "Item", "品名", DataTypes.Text);
            Col(deLine, "订单明细", "Qty", "数量", DataTypes.Number);
            Col(deDept, "部门", "Name", "名称", DataTypes.Text);

            // All three entities start with security honoured, no sub data in lists and no filter.
            foreach (var (id, name) in new[] { (Order, "订单"), (Dept, "部门"), (Customer, "客户") })
                db.Sql("insert into Base_BizEntity (ID,BizEntityName,IgnoreSecurity,ListWithSubData,BizClass,Filter) values (@p0,@p1,0,0,0,'')", id, name);
            var bdm = new BizDataManager();
            var bcm = new BizColumnManager();
            string Data(string be, string de, string name, bool primary, string table, params string[] shown)
            {
                // A detail composition relates its own 单号 to the order's 单号. A primary composition
                // has no relation and order number 0.
                BizData bd = bdm.Insert(new BizData(null, be, de, primary, false, primary ? "" : col[table + ".单号"], primary ? "" : col["订单.单号"],
                    name, false, "", false, primary ? 0 : 1, false, false, 20, "", false, false, false, "", false, false));
                // Shown columns get OrderNo in the order given, and the first becomes the
                // ascending sort column, so orders list by 单号 and lines by 品名.
                for (int i = 0; i < shown.Length; i++)
                    bcm.Insert(new BizColumn { BizDataID = bd.ID, DataColumnID = col[table + "." + shown[i]], OrderNo = i + 1, VisibleInList = true,
                        VisibleInCard = true, OrderColumn = i == 0, OrderOption = i == 0 ? "升序" : "", OrderNumber = 1 });
                return bd.ID;
            }
            Data(Order, deOrder, "订单", true, "订单", "单号", "客户", "金额", "组织");
            lineBizData = Data(Order, deLine, "订单明细", false, "订单明细", "品名", "数量", "单号");
            Data(Dept, deDept, "部门", true, "部门", "名称");
            Data(Customer, deCustomer, "客户", true, "客户", "编码", "名称");

            // Organisation full IDs nest by three characters: 001 is HQ, and 001001 and 001002 are
            // S and F beneath it.
            foreach (var (id, org, name) in new[] { ("001", "HQ", "总部"), ("001001", "S", "销售部"), ("001002", "F", "财务部") })
                db.AddOrg(id, org, name);
            DbAccess.Execute(new[] { "insert into Base_User (UserID,UserName,OrgID) values ('u1','张三','S')",
                "insert into Base_User (UserID,UserName,OrgID) values ('admin','admin','HQ')",
                "insert into Base_UserRole (UserID,RoleID) values ('u1','R1')", "insert into Base_UserRole (UserID,RoleID) values ('admin','R2')" });

            Add(db.Context, deCustomer, "", ("编码", "C1"), ("名称", "甲公司"));
            Add(db.Context, deCustomer, "", ("编码", "C2"), ("名称", "乙公司"));
            // Orders are inserted either as admin or as 张三, which makes 张三 the creator of A002 and
            // A004.
            var zs = User(new RoleRight { UserSecurity = true });
            foreach (var (no, cust, amount, org, by) in new[] { ("A001", "C1", 100, "S", db.Context), ("A002", "C2", 200, "S", zs),
                ("A003", "C1", 300, "F", db.Context), ("A004", "C2", 400, "S", zs), ("A005", "C1", 500, "F", db.Context) })
            {
                var main = Values(deOrder, ("单号", no), ("客户", cust), ("金额", amount), ("组织", org));
                var lines = no != "A001" ? new List<List<DataColumn>>()
                    : new List<List<DataColumn>> { Values(deLine, ("品名", "螺丝"), ("数量", 10)), Values(deLine, ("品名", "螺母"), ("数量", 20)) };
                // The lines go in as the single inner list, matching the order's single detail
                // composition.
                string key = Biz(by).InsertMultiTable(Order, main, new List<List<List<DataColumn>>> { lines }, "", new ArrayList(), new ArrayList());
                Assert.NotEqual("", key);
                orders.Add(key);
            }
            // Both departments are added with the root's key as parent.
            string root = Add(db.Context, deDept, "", ("名称", "总部"));
            Add(db.Context, deDept, root, ("名称", "销售部"));
            Add(db.Context, deDept, root, ("名称", "财务部"));
        }

        static List<DataColumn> Values(string de, params (string name, object value)[] values)
        {
            // Keeps only the entity's columns named in values, in the entity's column order, and
            // sets each one's Value; a name that matches no column is silently dropped.
            var list = new DataColumnManager().GetAll(de).Where(c => values.Any(v => v.name == c.Name)).ToList();
            foreach (DataColumn c in list) c.Value = values.First(v => v.name == c.Name).value;
            return list;
        }

        string Add(CurrentContext by, string de, string parent, params (string name, object value)[] values)
        {
            // The parent key is empty for a top-level or non-tree record.
            string key = Biz(by).Insert(de, Values(de, values), parent, new ArrayList(), new ArrayList());
            Assert.NotEqual("", key);
            return key;
        }

        /// <summary>
        /// Reads one column of the first table as strings; Nos reads 单号.
        /// </summary>
        static List<string> Column(DataSet ds, string name) => ds.Tables[0].Rows.Cast<System.Data.DataRow>().Select(r => r[name].ToString()).ToList();

        static List<string> Nos(DataSet ds) => Column(ds, "单号");

        [Fact]
        public void ListReadsRecordsByConditionAndOrderUnderCallersDataSecurity()
        {
            BizInstance admin = Biz();
            // 金额 of at least 300 gives A003 to A005, which the order argument lists in descending
            // order.
            Assert.Equal(new[] { "A005", "A004", "A003" }, Nos(admin.GetDataByCondition(Order, "[订单].[金额] >= 300", "[订单].[金额] DESC")));
            Assert.Equal(new[] { "A001", "A002", "A003", "A004", "A005" }, Nos(admin.GetData(Order)));
            // The count call returns rows rather than a number: one row per matching order, three
            // here.
            Assert.Equal(3, admin.GetRecordCountByCondition(Order, "[订单].[金额] >= 300").Tables[0].Rows.Count);

            BizInstance own = Biz(User(new RoleRight { UserSecurity = true }));
            // With user security, 张三 sees only the orders created as him, A002 and A004; the
            // condition narrows that to A004.
            Assert.Equal(new[] { "A002", "A004" }, Nos(own.GetData(Order)));
            Assert.Equal(new[] { "A004" }, Nos(own.GetDataByCondition(Order, "[订单].[金额] >= 300", "")));
            Assert.Equal("张三", own.GetDataAllColumnByCondition(Order, "", "").Tables[0].Rows[0]["创建者"]);
        }

        [Fact] // conditions and filters are written with table and column names, references and context tokens
        public void ConditionsNamingTablesColumnsReferencesAndTokensSelectTheRightRows()
        {
            BizInstance b = Biz();
            // 金额 becomes Amount, and the alias 订单_客户 (table, column) becomes 客户_客户 (column,
            // referenced entity), with 名称 becoming Name.
            Assert.Equal("[订单].[Amount] > 1 and [客户_客户].[Name] = '甲公司'", b.GetColumnCodesByNames(Order, "[订单].[金额] > 1 and [订单_客户].[名称] = '甲公司'"));
            Assert.Equal(new[] { "A002", "A004" }, Nos(b.GetDataByCondition(Order, "[订单_客户].[名称] = '乙公司'", "[订单].[单号]")));
            // [组织机构] stands for the caller's organisation, S for 张三, which matches A001, A002 and
            // A004; [登录人名称] called as admin matches admin's own orders.
            Assert.Equal(new[] { "A001", "A002", "A004" }, Nos(Biz(User(new RoleRight())).GetDataByCondition(Order, "[订单].[组织] = [组织机构]", "")));
            Assert.Equal(new[] { "A001", "A003", "A005" }, Nos(b.GetDataByCondition(Order, "[订单].createby = [登录人名称]", "")));
            // a search form's number range left open at one end
            DataColumn amount = new DataColumnManager().Get(col["订单.金额"]);
            // The trailing dash leaves the range open above, and the lower bound is included, so
            // A003 at 300 matches.
            amount.Value = amount.Text = "300-";
            Assert.Equal(new[] { "A003", "A004", "A005" }, Nos(b.GetDataByCondition(Order, b.GetCondition(Order, new List<DataColumn> { amount }), "")));
            try
            {
                // The entity filter applies to every list read and is ANDed with the condition:
                // below 400 and above 100 leaves A002 and A003.
                db.Sql("update Base_BizEntity set Filter=@p1 where ID=@p0", Order, "[订单].[金额] < 400");
                Assert.Equal(new[] { "A001", "A002", "A003" }, Nos(b.GetData(Order)));
                Assert.Equal(new[] { "A002", "A003" }, Nos(b.GetDataByCondition(Order, "[订单].[金额] > 100", "")));
            }
            finally
            {
                db.Sql("update Base_BizEntity set Filter='' where ID=@p0", Order);
            }
        }

        [Fact] // the organisation's records (over own ones), the role's, a personal filter; no right, no limit
        public void RecordsOutsideTheCallersRightsAreNotReturned()
        {
            // With both flags, 张三 gets all three orders of S, including A001, which admin created.
            Assert.Equal(new[] { "A001", "A002", "A004" }, Nos(Biz(User(new RoleRight { OrgSecurity = true, UserSecurity = true })).GetData(Order)));
            var outside = User(new RoleRight { OrgSecurity = true });
            // A caller in an organisation that holds no orders gets none.
            outside.ORGID = "X";
            Assert.Empty(Biz(outside).GetData(Order).Tables[0].Rows);
            // Role security with R2 gives the orders created by admin, the user in R2.
            Assert.Equal(new[] { "A001", "A003", "A005" }, Nos(Biz(User(new RoleRight { RoleSecurity = true }, "R2")).GetData(Order)));
            // A right without security flags, or a right on another entity, puts no limit on the
            // order list.
            Assert.Equal(5, Biz(User(new RoleRight())).GetData(Order).Tables[0].Rows.Count);
            var other = User(new RoleRight { UserSecurity = true });
            other.Right[0].BizEntityID = Dept;
            Assert.Equal(5, Biz(other).GetData(Order).Tables[0].Rows.Count);

            var li = User(new RoleRight { UserSecurity = true });
            li.UserID = "u2";
            db.Sql("insert into Base_PersonalFilter (ID,BizEntityID,UserID,Condition) values ('P1',@p0,'u2',@p1)", Order, "[订单].[Org] = 'F'");
            // u2 created no order yet gets both F orders, so the personal filter, not the
            // user-security right, decides the rows.
            Assert.Equal(new[] { "A003", "A005" }, Nos(Biz(li).GetData(Order)));
        }

        [Fact] // the whole-record list of 销售单 (master with detail lines) gives an order with two lines once
        public void WholeRecordListGivesAnOrderWithTwoLinesOnce()
        {
            BizData m = db.Entity("S44", "T44M", "销售单", null, "No:单号:Text");
            BizData d = db.Entity("S44", "T44D", "销售明细", m, "mid:主单:Text", "Item:产品:Text");
            var lines = new List<List<List<DataColumn>>> { new List<List<DataColumn>> { db.Row(d, ("产品", "螺栓")), db.Row(d, ("产品", "垫圈")) } };
            Assert.NotEqual("", Biz().InsertMultiTable("S44", db.Row(m, ("单号", "S004")), lines, "", new ArrayList(), new ArrayList()));
            // The master number appears once, even though two detail lines were saved under it.
            Assert.Equal(new[] { "S004" }, Nos(Biz().GetDataAllColumnByCondition("S44", "", "")));
        }

        [Fact]
        public void PagedGroupedAndFrequencyListsCountTheirRows()
        {
            BizInstance b = Biz();
            int total, real;
            // After the order come page size and then page number. Size 2, page 2 of the amounts
            // in descending order (A005, A004, A003, A002, A001) gives A003 and A002, while total
            // counts all five.
            DataSet page = b.GetDataForListDrill(Order, "select id from T_Order", "[金额] DESC", 2, 2, out total, out real);
            // The page holds the key column ~ID~ followed by the list columns in their OrderNo
            // order.
            Assert.Equal(new[] { "~ID~", "单号", "客户", "金额", "组织" }, page.Tables[0].Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new[] { "A003", "A002" }, Nos(page));
            Assert.Equal(5, total);
            Assert.Equal(new[] { "A001", "A002" }, Nos(b.GetDataForListDrill(Order, "select id from T_Order", "", 2, 1, out total, out real)));
            // The key query and user security both apply: above 300 leaves A004 and A005, only
            // A004 is 张三's, and total counts that one.
            Assert.Equal(new[] { "A004" }, Nos(Biz(User(new RoleRight { UserSecurity = true }))
                .GetDataForListDrill(Order, "select id from T_Order where Amount > 300", "", 10, 1, out total, out real)));
            Assert.Equal(1, total);

            DataSet groups = b.GetDataForGroup(Order, "", new List<DataColumn> { new DataColumnManager().Get(col["订单.客户"]) });
            // One row per customer display name with its count, 甲公司 3 (A001, A003, A005), followed
            // by a 合计 row with all five.
            Assert.Equal(new[] { "甲公司:3", "乙公司:2", "合计:5" }, groups.Tables[0].Rows.Cast<System.Data.DataRow>().Select(r => r[0] + ":" + r[1]));
            // Counts each organisation value over the rows with Amount above 100. A001 drops out,
            // leaving F at 2 and S at 2; total is the number of values, and the pairs are sorted
            // because both counts tie.
            DataSet counts = b.GetFieldRecord(col["订单.组织"], "Amount > 100", "[次数] DESC", 10, 1, out total, out real);
            Assert.Equal(new[] { "F:2", "S:2" }, counts.Tables[0].Rows.Cast<System.Data.DataRow>().Select(r => r["组织"] + ":" + r["次数"]).OrderBy(x => x));
            Assert.Equal(2, total);
        }

        [Fact]
        public void TreeChildNodesAreFoundUnderTheirParent()
        {
            BizInstance b = Biz();
            DataSet root = b.GetDataForRoot(Dept, "");
            Assert.Equal(new[] { "总部" }, Column(root, "名称"));
            // ~ID~ holds the tree key, and each child's key is its parent's key plus three
            // characters.
            string rootKey = root.Tables[0].Rows[0]["~ID~"].ToString();
            DataSet children = b.GetDataForChild(Dept, rootKey);
            Assert.Equal(new[] { "财务部", "销售部" }, Column(children, "名称").OrderBy(x => x));
            Assert.All(Column(children, "~ID~"), id => Assert.True(id.StartsWith(rootKey) && id.Length == rootKey.Length + 3));
            Assert.Equal(new[] { "总部" }, Column(b.GetDataRoot(Dept), "名称"));
            Assert.Equal(2, b.GetDataForChildWeb(Dept, rootKey).Tables[0].Rows.Count);
            // TreeHasChild takes the table code rather than the business entity ID; a leaf
            // department has no child.
            Assert.True(b.TreeHasChild("T_Dept", rootKey));
            Assert.False(b.TreeHasChild("T_Dept", Column(children, "~ID~")[0]));
        }

        [Fact]
        public void OneRecordComesWithItsDetailRowsAndPrintViews()
        {
            BizInstance b = Biz();
            DataSet master = b.GetData(Order, orders[0]);
            Assert.Equal(new[] { "A001" }, Nos(master));
            // The reference column shows the customer's name rather than its stored code.
            Assert.Equal("甲公司", master.Tables[0].Rows[0]["客户"]);
            DataSet lines = b.GetSubData(Order, lineBizData, orders[0]);
            Assert.Equal(new[] { "螺母:20", "螺丝:10" }, lines.Tables[0].Rows.Cast<System.Data.DataRow>().Select(r => r["品名"] + ":" + (int)(decimal)r["数量"]));
            // The lines were inserted without 单号, yet they carry A001, taken from the master
            // through the detail's relation.
            Assert.Equal(new[] { "A001", "A001" }, Column(lines, "单号"));
            Assert.Empty(b.GetSubData(Order, lineBizData, orders[1]).Tables[0].Rows);
            Assert.Equal(2, b.GetSubDataForExport(Order, lineBizData, orders[0]).Tables[0].Rows.Count);

            System.Data.DataRow print = b.GetDataForPrint(Order, orders[0]).Tables[0].Rows[0];
            // The print read gives both the stored code under 客户_Value and the display name under
            // 客户.
            Assert.Equal("C1", print["客户_Value"]);
            Assert.Equal("甲公司", print["客户"]);
            Assert.Equal(2, b.GetDatasForPrint(Order, orders[0] + "," + orders[1]).Tables[0].Rows.Count);
            // [table].[column] tokens take the record's values, and the {{ }} part repeats for
            // each line; numbers print with the column's two decimal digits, so 10 becomes 10.00.
            string text = b.GetDataField(Order, orders[0], "[订单].[单号]/[订单].[客户] {{[订单明细].[品名]x[订单明细].[数量];}}").ToString();
            Assert.StartsWith("A001/甲公司 ", text);
            Assert.Contains("螺丝x10.00;", text);
            Assert.Contains("螺母x20.00;", text);
            // This overload reads one column by its code and returns the raw value.
            Assert.Equal(100m, b.GetData(Order, orders[0], "Amount"));
            Assert.Equal("张三", b.GetCreator(Order, orders[1]));
            // A record that was never updated has version 0; the call takes the data entity ID,
            // not the business entity ID.
            Assert.Equal(0, b.GetRowUpdateVersion(deOrder, orders[1]));
        }

        [Fact] // a {{...}} line template is replaced, braces and all, by one text a detail line
        public void FieldTemplateRepeatsItsLinePartForEachDetailLine()
        {
            BizData m = db.Entity("S47", "T47M", "销售单", null, "No:单号:Text", "Org:组织:Text");
            BizData d = db.Entity("S47", "T47D", "销售明细", m, "mid:主单:Text", "Item:产品:Text", "Qty:数量:Number");
            var lines = new List<List<List<DataColumn>>> { new List<List<DataColumn>> { db.Row(d, ("产品", "垫圈"), ("数量", 8)), db.Row(d, ("产品", "螺栓"), ("数量", 4)) } };
            string key = Biz().InsertMultiTable("S47", db.Row(m, ("单号", "S001"), ("组织", "S1")), lines, "", new ArrayList(), new ArrayList());
            Assert.Equal("S001:S1 垫圈*8.00;螺栓*4.00;", Biz().GetDataField("S47", key, "[销售单].[单号]:[销售单].[组织] {{[销售明细].[产品]*[销售明细].[数量];}}"));
        }

        [Fact]
        public void LookUpReturnsCodeAndNamePairs()
        {
            BizInstance b = Biz();
            DataColumn customer = new DataColumnManager().Get(col["订单.客户"]);
            // Takes the reference column's ID and returns the referenced table's rows with 编码 and
            // 名称; the third argument filters them.
            DataTable all = b.GetRowSource(customer.ID, "", "");
            Assert.Equal(new[] { "C1:甲公司", "C2:乙公司" }, all.Rows.Cast<System.Data.DataRow>().Select(r => r["编码"] + ":" + r["名称"]));
            Assert.Equal(new[] { "C2" }, b.GetRowSource(customer.ID, "", "[客户].[名称] = '乙公司'").Rows.Cast<System.Data.DataRow>().Select(r => r["编码"]));
            int total;
            // Page size 1, page 2 gives the second customer, C2, with total 2.
            DataTable page = b.GetRowSource(customer, "", 1, 2, out total);
            Assert.Equal(new[] { "C2:乙公司" }, page.Rows.Cast<System.Data.DataRow>().Select(r => r["编码"] + ":" + r["名称"]));
            Assert.Equal(2, total);
            Assert.Equal(2, b.GetRowSourceForMobi(customer, "").Rows.Count);
        }

        [Fact]
        public void FieldSetsLeaveOutColumnsTheRoleMayNotSee()
        {
            BizInstance b = Biz();
            Assert.Equal(new[] { "单号", "客户", "金额", "组织" }, b.GetPrimaryDataColumnInList(Order).Select(c => c.Name));
            // Compared unordered, so only the set of non-system columns is checked.
            Assert.Equal(new[] { "单号", "客户", "组织", "金额" }.OrderBy(x => x), b.GetPrimaryNonSysColumn(Order).Select(c => c.Name).OrderBy(x => x));
            Assert.Equal("T_Order", b.GetDataEntityCode(b.GetPrimaryDataEntityID(Order)));
            Assert.Equal("Amount", b.GetDataColumnCode(col["订单.金额"]));

            var clerk = User(new RoleRight());
            // A role data right names a field the role may not see: 金额 then drops out of the list,
            // the card and the list page, while all five rows stay.
            clerk.RoleDataRight.Add(new RoleDataRight { RoleID = "R1", BizEntityID = Order, BizColumnID = b.GetPrimaryDataColumnInList(Order).Single(c => c.Name == "金额").ID });
            BizInstance limited = Biz(clerk);
            Assert.Equal(new[] { "单号", "客户", "组织" }, limited.GetPrimaryDataColumnInList(Order).Select(c => c.Name));
            Assert.Equal(new[] { "单号", "客户", "组织" }, limited.GetPrimaryDataColumnInCard(Order).Select(c => c.Name));
            int total, real;
            DataSet page = limited.GetDataForListDrill(Order, "select id from T_Order", "", 10, 1, out total, out real);
            Assert.False(page.Tables[0].Columns.Contains("金额"));
            Assert.Equal(5, page.Tables[0].Rows.Count);

            // a reference column the role may not see is left out as a plain one is, in the list and with detail lines
            clerk.RoleDataRight.Add(new RoleDataRight { RoleID = "R1", BizEntityID = Order, BizColumnID = b.GetPrimaryDataColumnInList(Order).Single(c => c.Name == "客户").ID });
            Assert.False(limited.GetDataByCondition(Order, "", "", new List<string>()).Tables[0].Columns.Contains("客户"));
            try
            {
                // With ListWithSubData set, the page is read with detail lines, and the hidden 客户
                // must stay out there too; finally turns the setting back off.
                db.Sql("update Base_BizEntity set ListWithSubData=1 where ID=@p0", Order);
                page = limited.GetDataForListDrill(Order, "select id from T_Order", "", 10, 1, out total, out real);
                Assert.Equal((true, false), (page.Tables[0].Columns.Contains("单号"), page.Tables[0].Columns.Contains("客户")));
            }
            finally
            {
                db.Sql("update Base_BizEntity set ListWithSubData=0 where ID=@p0", Order);
            }
        }

        [Fact]
        public void WatchListHoldsTheRecordsTheUserFollows()
        {
            BizInstance b = Biz();
            Assert.True(b.AddFocus(Order, new List<string> { orders[0], orders[2] }));
            // Following A001 again adds no second follow, so its follower count stays at 1.
            Assert.True(b.AddFocus(Order, new List<string> { orders[0] }));
            Assert.Equal(1, b.GetFocusUserQty(Order, orders[0]));
            int total, real;
            DataSet mine = b.GetMyFocus(Order, "", "", 10, 1, out total, out real);
            Assert.Equal(2, total);
            // Watch-list keys join the business entity ID and the record key with an underscore.
            Assert.Equal(new[] { Order + "_" + orders[0], Order + "_" + orders[2] }, Column(mine, "~ID~").OrderBy(x => x));
            Assert.Contains("A001 甲公司", Column(mine, "摘要").OrderBy(x => x).First());
            Assert.True(b.CancelFocus(Order, new List<string> { orders[0], orders[2] }));
            Assert.Equal(0, b.GetFocusUserQty(Order, orders[0]));
        }

        [Fact]
        public void HistoryShowsTheMarkOfADeletedDetailRowUnderItsMaster()
        {
            BizInstance b = Biz();
            // The first line in 品名 order is 螺母.
            string line = b.GetSubData(Order, lineBizData, orders[0]).Tables[0].Rows[0]["~ID~"].ToString();
            // Records a delete mark for the line, whose text names the delete-marked column 品名 and
            // its value.
            b.AddMarkOnDeleting("T_OrderLine", "ID", line, "", "");
            // Marks of a detail row are listed under its master's key; A002 has none.
            DataSet marks = b.GetUpdateMark(Order, orders[0]);
            Assert.Equal("删除记录  品名:螺母", Assert.Single(Column(marks, "操作内容")));
            Assert.Equal("admin", marks.Tables[0].Rows[0]["操作人"]);
            // The third argument filters the marks by their content.
            Assert.Single(b.GetUpdateMark(Order, orders[0], "螺母").Tables[0].Rows);
            Assert.Empty(b.GetUpdateMark(Order, orders[0], "螺丝").Tables[0].Rows);
            Assert.Empty(b.GetUpdateMark(Order, orders[1]).Tables[0].Rows);
        }

        [Fact] // an update of a column marked for updates is noted with its old and new value, beside a delete mark
        public void HistoryListsAnUpdateOfAMarkedColumnBesideADeleteMark()
        {
            BizData m = db.Entity("S55", "T55", "销售单", null, "No:单号:Text", "Note:备注:Text", "Org:组织:Text");
            // Only 备注 is marked for updates, so the 组织 change from S1 to S2 leaves no mark.
            db.Sql("update Base_DataColumn set UpdateMark=1 where DataEntityID=@p0 and DataColumnCode='Note'", m.DataEntityID);
            db.Sql("update Base_DataColumn set DeleteMark=1,BizKey=1 where DataEntityID=@p0 and DataColumnCode='No'", m.DataEntityID);
            BizInstance b = Biz();
            string key = b.Insert(m.DataEntityID, db.Row(m, ("单号", "S001"), ("备注", "普通"), ("组织", "S1")), "", new ArrayList(), new ArrayList());
            List<DataColumn> edit = db.Row(m, ("单号", "S001"), ("备注", "加急"), ("组织", "S2"));
            // The update mark takes its old value from OldValue, 普通, and its new value from Value,
            // 加急.
            edit.Single(c => c.Name == "备注").OldValue = "普通";
            edit.Single(c => c.Name == "组织").OldValue = "S1";
            Assert.True(b.Update(m, edit, key, new ArrayList(), new ArrayList()));
            b.AddMarkOnDeleting("T55", "ID", key, "", "");
            // An ordinal sort fixes the order of the two marks for the comparison.
            Assert.Equal(new[] { "删除记录  单号:S001", "更新记录  备注:普通->加急" }, Column(b.GetUpdateMark("S55", key), "操作内容").OrderBy(x => x, StringComparer.Ordinal));
            // The update also reaches the general log, with 单号, the business key, as 业务主键.
            Assert.Contains(new LogManager().GetMark(DateTime.MinValue, DateTime.MinValue, "admin").Rows.Cast<System.Data.DataRow>(),
                r => (string)r["操作类型"] == "更新数据" && (string)r["业务主键"] == "S001");
        }
    }
}
