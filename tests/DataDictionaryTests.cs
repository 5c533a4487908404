/*
 * Integration tests for the data dictionary, run against the database of a DatabaseFixture shared
 * by all tests of the class. Each test defines entities through DataEntityManager and columns
 * through DataColumnManager. It then checks both the dictionary rows and the physical SQL Server
 * tables, views, columns and indexes, through DbAccess, SqlCommon or the fixture's own queries.
 * Both managers take the fixture's context in the constructor, before any test calls them. Entity
 * IDs form a tree: a child's ID is its parent's ID followed by a three-digit sequence, so the
 * first child of folder F gets F + "001". The tests share one database, so each test uses codes
 * and names that no other test uses.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;
using Pelleren.SqlServer;
using Xunit;
using DataColumn = Pelleren.DataAccess.DataColumn;
using DataRow = System.Data.DataRow;

namespace Backend.Tests
{
    // Data entities (tables and views) and their columns, as the dictionary designer defines them.
    public class DataDictionaryTests : IClassFixture<DatabaseFixture>
    {
        /// <summary>
        /// A new manager pair is built for every test, because xUnit creates a new instance of the
        /// class for each test; only the fixture is shared.
        /// </summary>
        readonly DataEntityManager entities = new DataEntityManager();
        readonly DataColumnManager columns = new DataColumnManager();
        readonly DatabaseFixture db;

        /// <summary>
        /// SetContext must run before any manager call, since every test goes straight to the
        /// managers.
        /// </summary>
        public DataDictionaryTests(DatabaseFixture db)
        {
            this.db = db;
            entities.SetContext(db.Context);
            columns.SetContext(db.Context);
        }

        /// <summary>
        /// Builds an entity with an empty ID so that Insert assigns one under the parent it is
        /// given; the other positional flags are fixed as shown. The defaults give a business
        /// entity that is a table, not a view.
        /// </summary>
        static DataEntity Entity(string code, string name, EntityClasses cls = EntityClasses.BizEntity, bool isView = false, string condition = "", string from = "")
            => new DataEntity("", code, name, true, cls, false, null, false, isView, condition, from);

        /// <summary>
        /// DateFormat is set to an empty string, so a Date column built here fails the date-format
        /// check unless a test sets a format.
        /// </summary>
        static DataColumn Column(string entityID, string code, string name, DataTypes type = DataTypes.Text, int maxLength = 50)
            => new DataColumn { DataEntityID = entityID, Code = code, Name = name, DataType = type, MaxLength = maxLength, DateFormat = "" };

        /// <summary>
        /// Registers a business entity under its own new root folder and returns the entity's ID.
        /// The folder's code is "F" + code and its name gets a prefix character, because entity
        /// codes and names must be unique (see the checks test). For example, Table("Chk_Col", …)
        /// also creates folder FChk_Col, which that test later looks up by code.
        /// </summary>
        string Table(string code, string name)
        {
            string folder = entities.Insert(Entity("F" + code, "夹" + name, EntityClasses.DataEntity), "");
            return entities.Insert(Entity(code, name), folder);
        }

        /// <summary>
        /// Counts the rows of the first result table, for assertions on physical tables and views.
        /// </summary>
        static int Count(string sql) => DbAccess.Query(sql).Tables[0].Rows.Count;

        [Fact]
        public void DefinedEntityIsATableThatIsRenamedAndDropped()
        {
            // An empty parent makes this a root folder; its ID is the prefix of every child ID
            // below.
            string folder = entities.Insert(Entity("Sales", "销售", EntityClasses.DataEntity), "");
            DataEntity order = Entity("Sal_Order", "销售订单");
            Assert.Equal("", entities.CheckAdd(order));
            string id = entities.Insert(order, folder);
            // The first child of the folder gets folder + "001" and the next gets folder + "002",
            // as traced here.
            Assert.Equal(folder + "001", id);
            Assert.Equal(folder + "002", entities.Insert(Entity("Sal_Line", "销售明细"), folder));
            // Once a folder has children it is no longer a bottom node.
            Assert.False(entities.Get(folder).IsBottom);

            // The insert goes straight into the physical table, which shows that Insert created
            // Sal_Order with id and createby columns.
            DbAccess.Execute("insert into Sal_Order (id, createby) values ('1', 'admin')");
            // A new table entity gets eight system columns in the dictionary without any column
            // being defined.
            Assert.Equal(8, columns.GetAll(id).Count(c => c.SysColumn));

            // The edit changes both the code and the ID. A fresh Get supplies the unchanged
            // original each time, so Update can compare the new object against the old one.
            DataEntity renamed = entities.Get(id);
            renamed.Code = "Sal_Orders";
            renamed.ID = folder + "009";
            Assert.Equal("", entities.CheckUpdate(renamed, entities.Get(id)));
            Assert.True(entities.Update(renamed, entities.Get(id)));
            // The table is renamed rather than rebuilt, so the row inserted earlier is still there
            // under the new name.
            Assert.Equal(1, Count("select * from Sal_Orders where createby='admin'"));
            Assert.False(SqlCommon.TableExist("Sal_Order"));
            // The system columns follow the entity to its new ID.
            Assert.Equal(8, columns.GetAllColumn(renamed.ID).Tables[0].Rows.Count);
            // Later steps must use the new ID, because the old one no longer exists.
            id = renamed.ID;

            Assert.Equal("", entities.CheckDelete(id));
            // Deleting drops the physical table and removes both the entity row and its
            // Base_DataColumn rows.
            Assert.True(entities.Delete(id));
            Assert.False(SqlCommon.TableExist("Sal_Orders"));
            Assert.Null(entities.Get(id));
            Assert.Equal(0, DatabaseFixture.Query("select * from Base_DataColumn where dataentityid=@p0", id).Rows.Count);
        }

        [Fact]
        public void EntityTreeIsBrowsedByParentCodeAndName()
        {
            string root = entities.Insert(Entity("Stock", "库存", EntityClasses.DataEntity), "");
            string goods = entities.Insert(Entity("Stk_Goods", "商品"), root);
            string moves = entities.Insert(Entity("Stk_Move", "出入库"), root);

            // Children come back in ID order. The overload that takes a preloaded entity list from
            // GetAllView gives the same result as the one that queries.
            Assert.Equal(new[] { goods, moves }, entities.GetChild(root).Select(e => e.ID));
            Assert.Equal(new[] { goods, moves }, entities.GetChild(entities.GetAllView(), root).Select(e => e.ID));
            Assert.True(entities.HasChild(root));
            Assert.False(entities.HasChild(goods));
            Assert.Equal(goods, entities.GetByCode("Stk_Goods").ID);
            Assert.Equal("Stk_Move", entities.GetByName("出入库").Code);
            // The root folder has children, so it is listed with IsBottom false.
            Assert.Contains(entities.GetAll(), e => e.ID == root && !e.IsBottom);
            // Moves, an entity just inserted with nothing built on it, is listed by GetUnUse.
            Assert.Contains(entities.GetUnUse(), e => e.ID == moves);
        }

        [Fact]
        public void PastedSubtreeMovesUnderTheNewParentWithItsColumns()
        {
            string a = entities.Insert(Entity("Paste_A", "粘贴甲", EntityClasses.DataEntity), "");
            string b = entities.Insert(Entity("Paste_B", "粘贴乙", EntityClasses.DataEntity), "");
            string item = entities.Insert(Entity("Pst_Item", "粘贴项"), a);

            // PasteNode moves the item from folder a to folder b rather than copying it.
            entities.PasteNode(item, b);

            // The moved ID is the new parent's ID plus the item's last three digits. For example,
            // item a + "001" pasted under b becomes b + "001".
            string moved = b + item.Substring(item.Length - 3);
            Assert.Equal("Pst_Item", entities.Get(moved).Code);
            Assert.Null(entities.Get(item));
            // The eight system columns are re-keyed to the moved ID.
            Assert.Equal(8, columns.GetAllColumn(moved).Tables[0].Rows.Count);
        }

        [Fact] // a folder pasted under an empty folder makes that folder a parent
        public void FolderPastedUnderAnEmptyFolderMakesItAParent()
        {
            string stock = entities.Insert(Entity("Paste_Stock", "粘贴库存", EntityClasses.DataEntity), "");
            string archive = entities.Insert(Entity("Paste_Archive", "归档", EntityClasses.DataEntity), "");
            string sub = entities.Insert(Entity("Paste_Sub", "库存子类", EntityClasses.DataEntity), stock);
            entities.Insert(Entity("Pst_Batch", "批次"), sub);

            entities.PasteNode(sub, archive);

            // The same derivation as above applies to a folder: archive + the last three digits of
            // sub.
            string moved = archive + sub.Substring(sub.Length - 3);
            Assert.Equal(new[] { moved }, entities.GetChild(archive).Select(e => e.ID));
            // The entity under the moved folder moves with it, so it is found as the single child
            // of the new folder ID.
            Assert.Equal("Pst_Batch", entities.GetChild(moved).Single().Code);
            Assert.False(entities.Get(archive).IsBottom);
        }

        [Fact]
        public void ExistingTableIsImportedWithItsColumnTypes()
        {
            // This table is created outside the dictionary, so it is a candidate for import until
            // an entity with its code is registered.
            DbAccess.Execute("create table Ext_Goods (code nvarchar(20) not null, price decimal(18,2), active bit, made datetime, qty int)");
            DbAccess.Execute("insert into Ext_Goods (code, price) values ('G1', 9.5)");
            Assert.Contains("Ext_Goods", entities.GetAllForImport());

            // Columns are read from the physical table in definition order. nvarchar maps to Text,
            // decimal and int to Number, bit to YesOrNo and datetime to Date.
            IList<DataColumn> found = columns.GetAllForImport("Ext_Goods");
            Assert.Equal(new[] { "code", "price", "active", "made", "qty" }, found.Select(c => c.Code));
            Assert.Equal(new[] { DataTypes.Text, DataTypes.Number, DataTypes.YesOrNo, DataTypes.Date, DataTypes.Number }, found.Select(c => c.DataType));
            Assert.Equal(20, found[0].MaxLength);
            DbAccess.Execute("create table Ext_Memo (memo nvarchar(max))");
            // nvarchar(max) is reported as 1073741823, which is 2^30 - 1, the character limit of
            // nvarchar(max).
            Assert.Equal(1073741823, columns.GetAllForImport("Ext_Memo").Single().MaxLength);
            // Nullability comes from the table: code was declared not null; price has no
            // constraint.
            Assert.False(found[0].AllowNull);
            Assert.True(found[1].AllowNull);
            // The scale of decimal(18,2) becomes DecimalDigits 2, and datetime gets the yyyy-MM-dd
            // date format.
            Assert.Equal(2, found[1].DecimalDigits);
            Assert.Equal("yyyy-MM-dd", found[3].DateFormat);

            // Registering an entity whose code matches an existing table imports that table and
            // keeps its rows. The table then drops out of the import candidates.
            string id = Table("Ext_Goods", "外部商品");
            Assert.NotEqual("", id);
            Assert.DoesNotContain("Ext_Goods", entities.GetAllForImport());
            DataTable row = DbAccess.Query("select id, updateversion from Ext_Goods where code='G1'").Tables[0];
            // The existing row gets an id that starts with the context's login date in yyyy-MM-dd
            // form followed by 0001, and updateversion 0.
            Assert.StartsWith(db.Context.LoginDate.ToString("yyyy-MM-dd") + "0001", row.Rows[0]["id"].ToString());
            Assert.Equal(0, row.Rows[0]["updateversion"]);
            // A column found by the import reader can be inserted once it is pointed at the new
            // entity's ID.
            found[1].DataEntityID = id;
            Assert.True(columns.Insert(found[1]));
            Assert.Equal(DataTypes.Number, columns.GetByCode(id, "price").DataType);

            // a table that already has an audit column keeps its values; only the empty ones are filled
            DbAccess.Execute("create table Ext_Log (note nvarchar(20), createby nvarchar(50))");
            // One row has a createby value and one has null, so the import is shown to fill only
            // the empty one.
            DbAccess.Execute("insert into Ext_Log (note, createby) values ('a', 'clerk'), ('b', null)");
            Assert.NotEqual("", Table("Ext_Log", "外部日志"));
            // Ordering by note puts 'a' then 'b', so the expected values are the kept value and
            // then the filled-in one.
            Assert.Equal(new object[] { "clerk", "admin" }, DbAccess.Query("select createby from Ext_Log order by note").Tables[0].Rows.Cast<DataRow>().Select(r => r[0]));
        }

        [Fact]
        public void ViewEntityColumnsAreRefreshedFromTheView()
        {
            string baseID = Table("Vw_Base", "视图源");
            Assert.True(columns.Insert(Column(baseID, "Qty", "数量", DataTypes.Number)));
            DbAccess.Execute("create table Vw_Raw (vid nvarchar(50), flag bit, n int)");
            // The folder ID is taken as the first three characters of baseID, which relies on a
            // root-level ID being three characters long.
            string folder = baseID.Substring(0, 3);
            // A view entity defined by SQL gets its columns from the view's result set, matched to
            // the dictionary codes of the source, so id becomes ID.
            DataEntity view = Entity("Vw_Qty", "数量视图", isView: true, condition: "select id, qty from Vw_Base");
            string id = entities.Insert(view, folder);
            Assert.Equal(new[] { "ID", "Qty" }, columns.GetAllColumn(id).Tables[0].Rows.Cast<DataRow>().Select(r => r["datacolumncode"].ToString()));

            view = entities.Get(id);
            view.ViewCondition = "select id, qty, createon, flag, n from Vw_Base left join Vw_Raw on id=vid";
            // Update stores the new SQL. UpdateViewColumn must follow it to rebuild the column
            // list from the changed view.
            Assert.True(entities.Update(view, entities.Get(id)));
            entities.UpdateViewColumn(view);
            DataTable cols = columns.GetAllColumn(id).Tables[0];
            // Columns known in Vw_Base keep their dictionary codes and types, so CreateOn stays
            // Text. Columns from Vw_Raw keep their raw names, with types mapped from bit and int.
            Assert.Equal(new[] { "ID", "Qty", "CreateOn", "flag", "n" }, cols.Rows.Cast<DataRow>().Select(r => r["datacolumncode"].ToString()));
            Assert.Equal(new[] { DataTypes.Text, DataTypes.Number, DataTypes.Text, DataTypes.YesOrNo, DataTypes.Number },
                cols.Rows.Cast<DataRow>().Select(r => (DataTypes)r["datatype"]));
            // Row 4 is the column n, the last of the five.
            Assert.True(columns.Delete(cols.Rows[4]["id"].ToString()));

            // A view built from a source entity rather than from SQL copies all of that entity's
            // columns: eight system columns plus Qty gives 9.
            DataEntity copy = Entity("Vw_All", "全部视图", isView: true, from: baseID);
            string copyID = entities.Insert(copy, folder);
            Assert.Equal(9, columns.GetAllColumn(copyID).Tables[0].Rows.Count);
            // The view exists in the database and is empty, because Vw_Base has no rows.
            Assert.Equal(0, Count("select * from Vw_All"));
            Assert.True(entities.Delete(copyID));
            // Deleting the view entity drops the view from sysobjects.
            Assert.Equal(0, Count("select * from sysobjects where name='Vw_All'"));
        }

        [Fact]
        public void ColumnIsAddedRenamedMadeUniqueAndDroppedInTheTable()
        {
            string id = Table("Col_Item", "列测试");
            DataColumn qty = Column(id, "Qty", "数量", DataTypes.Number);
            qty.DecimalDigits = 2;
            Assert.Equal("", columns.CheckAdd(qty));
            Assert.True(columns.Insert(qty));
            // The column check matches the name in any case: qty is found after Qty was inserted.
            Assert.True(columns.ColumnHasExist("Col_Item", "qty"));
            DbAccess.Execute("insert into Col_Item (id, qty) values ('1', 2.5)");

            // Two separate Get calls give an object to edit and an untouched original for
            // CheckUpdate and Update.
            DataColumn original = columns.Get(qty.ID), edit = columns.Get(qty.ID);
            edit.Code = "Amount";
            edit.IsUnique = true;
            Assert.Equal("", columns.CheckUpdate(edit, original));
            Assert.True(columns.Update(edit, original));
            Assert.False(columns.ColumnHasExist("Col_Item", "Qty"));
            // The rename keeps the value 2.5 inserted under the old name.
            Assert.Equal(2.5m, DbAccess.Query("select amount from Col_Item").Tables[0].Rows[0][0]);
            Assert.Equal("Amount", columns.GetByCode(id, "Amount").Code);
            // Setting IsUnique adds a constraint to the physical column, so a second 2.5 is
            // refused.
            Assert.ThrowsAny<System.Exception>(() => DbAccess.Execute("insert into Col_Item (id, amount) values ('2', 2.5)"));
            // a rename the table refuses (a column of that name is already there) leaves the dictionary as it was
            DbAccess.Execute("alter table Col_Item add Extra nvarchar(10)");
            new DatabaseManager().ClearDatabaseContext();
            edit = columns.Get(qty.ID);
            edit.Code = "Extra";
            // Renaming to Extra fails because the table already has that column. Update returns
            // false and the dictionary keeps Amount.
            Assert.False(columns.Update(edit, columns.Get(qty.ID)));
            new DatabaseManager().ClearDatabaseContext();
            Assert.Equal("Amount", columns.Get(qty.ID).Code);

            new DatabaseManager().ClearDatabaseContext();
            Assert.Equal("", columns.CheckDelete(qty.ID));
            // Deleting the column drops it from the table and removes its dictionary row.
            Assert.True(columns.Delete(qty.ID));
            Assert.False(columns.ColumnHasExist("Col_Item", "Amount"));
            Assert.Null(columns.GetByCode(id, "Amount"));
        }

        [Fact] // a unique column's index, a new length (ALTER COLUMN), the index dropped with uniqueness
        public void UniqueColumnGetsItsIndexAndAlteredLength()
        {
            string id = Table("Uq_Card", "卡片");
            DataColumn no = Column(id, "CardNo", "卡号", DataTypes.Text, 20);
            no.IsUnique = true;
            Assert.True(columns.Insert(no));
            Assert.True(columns.Insert(Column(id, "Memo", "备注", DataTypes.Text, 5000)));
            // dropping a column whose code is part of another's keeps the other's index
            Assert.True(columns.Insert(Column(id, "No", "号", DataTypes.Text, 20)));
            // No is inserted and deleted before any data, to show that CardNo's unique index
            // survives this.
            Assert.True(columns.Delete(columns.GetByCode(id, "No").ID));
            DbAccess.Execute("insert into Uq_Card (id, cardno) values ('1', 'A-1')");
            // The test expects the unique index to treat 'a-1' as a duplicate of 'A-1' under the
            // database's collation.
            Assert.ThrowsAny<System.Exception>(() => DbAccess.Execute("insert into Uq_Card (id, cardno) values ('2', 'a-1')"));

            DataColumn original = columns.Get(no.ID), edit = columns.Get(no.ID);
            edit.MaxLength = 80;
            edit.IsUnique = false;
            // A single Update both changes the length with ALTER COLUMN and drops the unique
            // index, so the same value is then accepted.
            Assert.True(columns.Update(edit, original));
            DbAccess.Execute("insert into Uq_Card (id, cardno) values ('2', 'a-1')");
            // The new length is read back from the physical table through the import reader, not
            // from the dictionary.
            Assert.Equal(80, columns.GetAllForImport("Uq_Card").Single(c => c.Code == "CardNo").MaxLength);
            // renamed and lengthened in one edit
            new DatabaseManager().ClearDatabaseContext();
            original = columns.Get(no.ID);
            edit = columns.Get(no.ID);
            edit.Code = "CardCode";
            edit.MaxLength = 90;
            // The rename and the new length of 90 are applied together, and the length is checked
            // under the new code.
            Assert.True(columns.Update(edit, original));
            Assert.Equal(90, columns.GetAllForImport("Uq_Card").Single(c => c.Code == "CardCode").MaxLength);
        }

        [Fact]
        public void ColumnsAreLookedUpByEntityNameAndCode()
        {
            string id = Table("Lk_Cust", "客户");
            DataColumn name = Column(id, "CustName", "客户名称");
            DataColumn region = Column(id, "Region", "地区");
            Assert.True(columns.Insert(name));
            Assert.True(columns.Insert(region));

            // The name lookups take the entity's name, not its code or ID.
            Assert.Equal("CustName", columns.GetByName("客户", "客户名称").Code);
            Assert.Equal("地区", columns.GetByDataEntityCode("Lk_Cust", "Region").Name);
            Assert.Equal("Region", columns.GetColumnCodeByName("客户", "地区"));
            Assert.Equal(region.ID, columns.GetColumnIDByName("客户", "地区"));
            // An unknown name comes back from GetColumnIDByName as the name itself, while an
            // unknown code makes GetColumnIDByCode return an empty string.
            Assert.Equal("不存在", columns.GetColumnIDByName("客户", "不存在"));
            Assert.Equal(name.ID, columns.GetColumnIDByCode("客户", "CustName"));
            Assert.Equal("", columns.GetColumnIDByCode("客户", "Nope"));
            Assert.Equal("客户名称", columns.Get(name.ID).Name);
            Assert.Contains(columns.GetAll(id), c => c.ID == region.ID && c.DataEntityID == id);
            // Both newly inserted columns are listed by GetUnUse, compared here in sorted order.
            Assert.Equal(new[] { "CustName", "Region" }, columns.GetUnUse(id).Select(c => c.Code).OrderBy(c => c));
            // GetColumnInfo joins its lines with "\n\r", and its text starts with the code line
            // and then the name line.
            Assert.StartsWith("列编码：Region\n\r列名称：地区", columns.GetColumnInfo(region.ID));
        }

        [Fact]
        public void CodeRulesAreStoredWithTheColumnReadBackAndDeleted()
        {
            string id = Table("Cr_Bill", "单据");
            DataColumn no = Column(id, "BillNo", "单号");
            // ManualCode is set together with a list of segments; Insert stores the segments with
            // the column.
            no.IncreaseRule = IncreaseRules.ManualCode;
            no.CodeRules = new List<DataColumnCodeRule> {
                new DataColumnCodeRule { SegNo = 1, SegType = CodeSegType.Context, SegValue = "BJ", SegLength = 2, FillChar = "", DateFormat = "", Separator = "-", IsDisplay = true },
                new DataColumnCodeRule { SegNo = 2, SegType = CodeSegType.FormValue, SegValue = "单据.客户", SegLength = 4, FillType = CodeFillType.Left, FillChar = "0", DateFormat = "", Separator = "" } };
            Assert.True(columns.Insert(no));

            // Rules can be read by entity and column code, or by column ID, in SegNo order.
            IList<DataColumnCodeRule> rules = columns.GetCodeRule("Cr_Bill", "BillNo");
            Assert.Equal(new[] { "BJ", "单据.客户" }, rules.Select(r => r.SegValue));
            Assert.True(rules[0].IsDisplay);
            Assert.Equal(CodeSegType.FormValue, columns.GetCodeRule(no.ID)[1].SegType);
            Assert.Equal(2, columns.GetAllCodeRule(id).Tables[0].Rows.Count);
            // GetByCodeRule finds BillNo through the FormValue segment, whose value names the
            // entity 单据.
            Assert.Equal("BillNo", columns.GetByCodeRule("单据", "单据").Single().Code);

            // DeleteCodeRule removes every segment of the column, so the single rule inserted next
            // is the only one read back.
            Assert.True(columns.DeleteCodeRule(no.ID));
            Assert.True(columns.InsertCodeRule(new DataColumnCodeRule { DataColumnID = no.ID, SegNo = 1, SegValue = "X", SegLength = 1, FillChar = "", DateFormat = "", Separator = "" }));
            Assert.Equal("X", columns.GetCodeRule(no.ID).Single().SegValue);
        }

        [Fact]
        public void ColumnDependenciesAreFoundThroughFormulasFiltersAndJoins()
        {
            string id = Table("Dp_Line", "明细");
            DataColumn price = Column(id, "Price", "单价", DataTypes.Number), qty = Column(id, "Qty", "数量", DataTypes.Number);
            DataColumn amount = Column(id, "Amount", "金额", DataTypes.Number);
            // A formula refers to columns as {entity name}.[column name], so its references follow
            // names, not codes.
            amount.Formula = "{明细}.[单价]*{明细}.[数量]";
            DataColumn unit = Column(id, "Unit", "单位");
            // RSFilter refers to a column by [entity].[column name], so GetByFilter finds Unit
            // through 单价.
            unit.RSFilter = "[明细].[单价]>0";
            foreach (DataColumn c in new[] { price, qty, amount, unit }) Assert.True(columns.Insert(c));
            string mainID = Table("Dp_Head", "主表");
            DataColumn headID = columns.GetByCode(mainID, "ID");
            DataColumn link = Column(id, "HeadID", "主表号");
            // RsEntity and RsColumn point HeadID at the head's ID column, which links Dp_Line to
            // Dp_Head as a sub-entity.
            link.RsEntity = mainID;
            link.RsColumn = headID.ID;
            Assert.True(columns.Insert(link));

            Assert.Equal(new[] { "Amount" }, columns.GetByFormula("明细", price).Select(c => c.Code));
            Assert.Empty(columns.GetByFormula("明细", unit));
            Assert.True(columns.UsedByFormula(qty));
            // The price column is reloaded with Get, so UsedByFormula works on a stored column as
            // well as on the object that was inserted.
            Assert.True(columns.UsedByFormula(columns.Get(price.ID)));
            Assert.False(columns.UsedByFormula(unit));
            Assert.Equal(new[] { "Amount" }, columns.GetByFormulaRef("明细", "明细").Select(c => c.Code));
            Assert.Equal(new[] { "Unit" }, columns.GetByFilter("明细", "单价").Select(c => c.Code));
            // GetRalatedSubDataEntity, given the head's ID column, lists only Dp_Line, the entity
            // that links to it.
            DataTable sub = columns.GetRalatedSubDataEntity(headID.ID).Tables[0];
            Assert.Equal("Dp_Line", sub.Rows.Cast<DataRow>().Single()["dataentitycode"]);
            Assert.Empty(columns.GetSubDataEntityFromMultiTableBiz(headID.ID).Tables[0].Rows);
            // GetForMainSubJoin returns the linking column for the given main and sub entity IDs.
            Assert.Equal(link.ID, columns.GetForMainSubJoin(mainID, id).ID);
        }

        [Fact]
        public void ColumnEventsOfABizEntityInUseOnly()
        {
            // Event rows are inserted straight into the tables, one in use and one not, both for
            // BE01.
            db.Sql("insert into Base_ColumnEvent (ID, ColumnEventID, BizEntityID, DataColumnID, EventClass, Condition, InUse) values ('1', 'E1', @p0, 'C1', '值改变', '[数量]>10', 1)", "BE01");
            db.Sql("insert into Base_ColumnEvent (ID, ColumnEventID, BizEntityID, DataColumnID, EventClass, Condition, InUse) values ('2', 'E2', @p0, 'C2', '值改变', '', 0)", "BE01");
            // The detail row is tied to E1 through ColumnEventID and supplies AffectedColumn,
            // IsShow and IsEdit.
            DbAccess.Execute("insert into Base_ColumnEventDetail (ColumnEventID, AffectedColumn, IsShow, IsEdit) values ('E1', 'C3', 1, 0)");

            // Only the event with InUse set comes back, so Single holds, with its detail fields
            // merged in.
            ColumnEvent e = columns.GetColumnEvent("BE01").Single();
            Assert.Equal("C1", e.DataColumnID);
            Assert.Equal("[数量]>10", e.Condition);
            Assert.Equal("C3", e.AffectedColumn);
            Assert.True(e.IsShow);
            Assert.False(e.IsEdit);
            Assert.True(e.InUse);
            Assert.Empty(columns.GetColumnEvent("BE02"));
        }

        [Fact]
        public void EntityChecksRejectEmptyDuplicateAndReservedCodes()
        {
            // Table also creates folder FChk_Dup, which the last update check collides with.
            Table("Chk_Dup", "重复检查");
            Assert.Equal("实体编码不可为空！", entities.CheckAdd(Entity("", "空")));
            Assert.Equal("实体描述不可为空！", entities.CheckAdd(Entity("Chk_X", "")));
            Assert.Equal("实体编码不能重复!", entities.CheckAdd(Entity("Chk_Dup", "另一个")));
            Assert.Equal("实体名称不能重复!", entities.CheckAdd(Entity("Chk_Y", "重复检查")));
            Assert.Equal("不可使用系统保留字做实体编码!", entities.CheckAdd(Entity("Context", "上下文")));
            // A code without an underscore-separated prefix is refused.
            Assert.Equal("实体编码要有前缀，用下划线区分一下，如 Base_Data", entities.CheckAdd(Entity("Orders", "订单")));
            Assert.Equal("实体编码中不能有特殊字符,如空格或+-*/！", entities.CheckAdd(Entity("Chk_A-B", "减号")));
            // A view entity needs either a source entity or SQL.
            Assert.Equal("视图型实体，来源实体或SQL不能同时为空!", entities.CheckAdd(Entity("Chk_V", "视图", isView: true)));
            DataEntity dup = entities.GetByCode("Chk_Dup");
            // An unchanged entity passes CheckUpdate against its own stored copy.
            Assert.Equal("", entities.CheckUpdate(dup, entities.GetByCode("Chk_Dup")));
            dup.Code = "FChk_Dup";
            Assert.Equal("实体编码不能重复!", entities.CheckUpdate(dup, entities.GetByCode("Chk_Dup")));
        }

        [Fact]
        public void ColumnChecksRejectEmptyDuplicateAndReservedCodes()
        {
            string id = Table("Chk_Col", "列检查");
            DataColumn qty = Column(id, "Qty", "数量", DataTypes.Number);
            Assert.True(columns.Insert(qty));
            Assert.Equal("列编码不可为空！", columns.CheckAdd(Column(id, "", "空")));
            Assert.Equal("列描述不可为空！", columns.CheckAdd(Column(id, "Code", "")));
            Assert.Equal("Qty 列编码不能重复!", columns.CheckAdd(Column(id, "Qty", "数量2")));
            Assert.Equal("数量 列名称不能重复!", columns.CheckAdd(Column(id, "Qty2", "数量")));
            // The same code and name pass under a different entity, so column duplicates are
            // checked within one entity.
            Assert.Equal("", columns.CheckAdd(Column(entities.GetByCode("FChk_Col").ID, "Qty", "数量")));
            Assert.Equal("不可使用系统保留字做列编码!", columns.CheckAdd(Column(id, "Context", "上下文")));
            // A Date column needs a date format, and the Column helper leaves it empty.
            Assert.Equal("如果是日期型,必须指定日期格式 !", columns.CheckAdd(Column(id, "Day", "日期", DataTypes.Date)));
            Assert.Equal("列编码不能以数字开头", columns.CheckAdd(Column(id, "1st", "第一")));
            Assert.Equal("列名称不能包含扩号", columns.CheckAdd(Column(id, "Cost", "成本(元)")));

            DataColumn edit = columns.Get(qty.ID);
            edit.Code = "Qty3";
            edit.DataType = DataTypes.Text;
            // Changing the code and the data type in the same edit is refused.
            Assert.Equal("列编码和数据类型不能同时修改！", columns.CheckUpdate(edit, qty));
            edit = columns.Get(qty.ID);
            edit.Code = "Code2";
            Assert.True(columns.Insert(Column(id, "Code2", "编码2")));
            // The test expects a code taken by another column in the same entity to return the
            // duplicate-code message shown.
            Assert.Equal("实体编码不能重复!", columns.CheckUpdate(edit, qty));
            // The system ID column cannot be deleted.
            Assert.Equal("系统列不可删除!", columns.CheckDelete(columns.GetByCode(id, "ID").ID));
            // An entity that still has columns defined cannot be deleted.
            Assert.Equal("该数据实体下已经定义列信息,不可删除!", entities.CheckDelete(id));
        }

        [Fact] // a code is reserved only when it is a whole reserved word
        public void ColumnCodeInsideAReservedWordIsAccepted()
        {
            string folder = entities.Insert(Entity("FChk_Word", "保留字检查", EntityClasses.DataEntity), "");
            // The folder ID serves as the entity here. Date is accepted while UpdateOn is refused.
            Assert.Equal("", columns.CheckAdd(Column(folder, "Date", "日期")));
            Assert.Equal("不可使用系统保留字做列编码!", columns.CheckAdd(Column(folder, "UpdateOn", "修改时间")));
        }
    }
}
