using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;
using Pelleren.SqlServer;
using Xunit;

namespace Backend.Tests
{
    // A business entity made of a sales order (master) and its lines (detail), as the designer defines it.
    public class BizEntityDefinitionTests : IClassFixture<DatabaseFixture>
    {
        readonly CurrentContext ctx;
        /// <summary>
        /// These IDs are read again on every constructor run, so they match the database rows
        /// whether this run created them or not.
        /// </summary>
        readonly string master, detail, billNo, orderDate, amount, orderID, qty;
        /// <summary>
        /// These are BE01's master and detail compositions as stored; tests may change these
        /// objects in memory without saving them.
        /// </summary>
        readonly BizData head, line;

        public BizEntityDefinitionTests(DatabaseFixture db)
        {
            ctx = db.Context;
            // The managers' caches are process-wide and never cleared by them: start each test from the database.
            DatabaseProvider.DatabaseContext.Clear();
            DataEntityManager dem = new DataEntityManager();
            dem.SetContext(ctx);
            DataColumnManager dcm = new DataColumnManager();
            dcm.SetContext(ctx);
            // Sale_Order alone marks the whole setup as done: if it exists, the other entity, its
            // columns and the BE01 rows are taken to exist as well.
            if (dem.GetByCode("Sale_Order") == null)
            {
                string m = Entity("Sale_Order", "销售订单", ("BillNo", "单号", DataTypes.Text), ("OrderDate", "订单日期", DataTypes.Date), ("Amount", "金额", DataTypes.Number));
                string d = Entity("Sale_OrderLine", "销售订单明细", ("Qty", "数量", DataTypes.Number));
                // OrderID is a reference from the line to the order: RsEntity names the master
                // entity and RsDisplayColumn its BillNo column, which is why sorts on the line
                // later read [订单ID_销售订单].[BillNo].
                dcm.Insert(new DataColumn { DataEntityID = d, Code = "OrderID", Name = "订单ID", DataType = DataTypes.Text, MaxLength = 50,
                    RsEntity = m, RsDisplayColumn = dcm.GetByCode(m, "BillNo").ID });
                BizEntityRow("BE01", "销售订单", "");
                Bdm().Insert(Data("BE01", m, true, 1));
                Bdm().Insert(Data("BE01", d, false, 2));
            }
            master = dem.GetByCode("Sale_Order").ID;
            detail = dem.GetByCode("Sale_OrderLine").ID;
            billNo = dcm.GetByCode(master, "BillNo").ID;
            orderDate = dcm.GetByCode(master, "OrderDate").ID;
            amount = dcm.GetByCode(master, "Amount").ID;
            orderID = dcm.GetByCode(detail, "OrderID").ID;
            qty = dcm.GetByCode(detail, "Qty").ID;
            head = Bdm().Get("BE01", master);
            line = Bdm().Get("BE01", detail);
        }

        /// <summary>
        /// Inserts a business-class data entity and its columns, asserting that each column insert
        /// succeeds, and returns the new entity ID; every column gets length 50 and 2 decimal
        /// digits whatever its type.
        /// </summary>
        string Entity(string code, string name, params (string code, string name, DataTypes type)[] columns)
        {
            DataEntityManager dem = new DataEntityManager();
            dem.SetContext(ctx);
            string id = dem.Insert(new DataEntity(null, code, name, true, EntityClasses.BizEntity, false, null, false, false, "", ""), "");
            DataColumnManager dcm = new DataColumnManager();
            dcm.SetContext(ctx);
            foreach (var c in columns)
                Assert.True(dcm.Insert(new DataColumn { DataEntityID = id, Code = c.code, Name = c.name, DataType = c.type, MaxLength = 50, DecimalDigits = 2 }));
            return id;
        }

        // Base_BizEntity rows are written by the platform's generic screens, not by this library.
        static void BizEntityRow(string id, string name, string filter)
        {
            DbAccess.Execute("INSERT INTO Base_BizEntity (ID,BizEntityName,BizClass,Filter) VALUES (@id,@name,1,@filter)", new ArrayList {
                SqlCommon.CreateDataParameter("id", id), SqlCommon.CreateDataParameter("name", name), SqlCommon.CreateDataParameter("filter", filter) });
        }

        /// <summary>
        /// Builds a composition row with a null ID, which Insert fills in. The other flags are
        /// fixed, so tests vary only the business entity, data entity, primary flag, order number
        /// and the related pair that links a detail column to a master column.
        /// </summary>
        static BizData Data(string bizEntityID, string dataEntityID, bool primary, int orderNo, string relatedColumnID = "", string relatedMainColumnID = "")
        {
            return new BizData(null, bizEntityID, dataEntityID, primary, false, relatedColumnID, relatedMainColumnID, "", false, "", false, orderNo,
                false, false, 20, "", false, true, false, "", false, false);
        }

        /// <summary>
        /// Each call gives a new manager with the fixture context; since the caches are
        /// process-wide, a new instance still sees what an earlier one cached.
        /// </summary>
        BizDataManager Bdm() { BizDataManager m = new BizDataManager(); m.SetContext(ctx); return m; }
        BizColumnManager Bcm() { BizColumnManager m = new BizColumnManager(); m.SetContext(ctx); return m; }

        [Fact]
        public void BusinessEntityOfMasterAndDetailIsReadBackWithBoth()
        {
            // BE32's filter names the master by its entity name, and GetFilter must hand it back
            // unchanged.
            BizEntityRow("BE32", "退货单", "[销售订单].[Amount]>0");
            BizDataManager bdm = Bdm();
            BizData h = bdm.Insert(Data("BE32", master, true, 1));
            // The detail links its OrderID column to the master's BillNo column, the pair that
            // GetAll reads back as RelatedColumnID and RelatedMainColumnID.
            BizData l = bdm.Insert(Data("BE32", detail, false, 2, orderID, billNo));
            Assert.NotEqual(h.ID, l.ID);

            IList<BizData> all = bdm.GetAll("BE32");
            // GetAll reports each composition under its data entity's name and code, with the
            // master (order number 1) first.
            Assert.Equal(new[] { "销售订单", "销售订单明细" }, all.Select(d => d.Name));
            Assert.Equal(new[] { "Sale_Order", "Sale_OrderLine" }, all.Select(d => d.DataEntityCode));
            Assert.Equal(orderID, all[1].RelatedColumnID);
            Assert.Equal(billNo, all[1].RelatedMainColumnID);
            Assert.Equal(h.ID, bdm.GetPrimaryEntity("BE32").ID);
            Assert.Equal(l.ID, bdm.GetByName("BE32", "销售订单明细").ID);
            BizEntityManager bem = new BizEntityManager();
            Assert.Equal("退货单", bem.Get("BE32").Name);
            // BizEntityRow wrote BizClass as 1, which reads back as BizClasses.Data.
            Assert.Equal(BizClasses.Data, bem.Get("BE32").BizClass);
            Assert.Equal("[销售订单].[Amount]>0", bem.GetFilter("BE32"));

            l.ReadOnly = true;
            l.RowFilter = "[Qty]>0";
            Assert.True(bdm.Update(l));
            Assert.True(bdm.Get(l.ID).ReadOnly);
            Assert.Equal("[Qty]>0", bdm.Get(l.ID).RowFilter);
            Assert.True(bdm.Delete(l.ID));
            // The cache is cleared so that the list is read from the database after the delete;
            // only the master is left.
            DatabaseProvider.DatabaseContext.Clear();
            Assert.Equal(new[] { h.ID }, bdm.GetAll("BE32").Select(d => d.ID));
        }

        [Fact]
        public void CompositionChecksRejectEmptyDuplicateAndSecondPrimary()
        {
            BizDataManager bdm = Bdm();
            // CheckAdd returns an empty string when a row may be added and a message otherwise.
            // The three failing cases are an empty data entity code, a data entity BE01 already
            // holds, and a second primary.
            Assert.Equal("数据实体编码不可为空！", bdm.CheckAdd(Data("BE01", "", false, 3)));
            Assert.Equal("数据实体不能重复!", bdm.CheckAdd(Data("BE01", detail, false, 3)));
            Assert.Equal("该业务实体下已经有主数据实体！", bdm.CheckAdd(Data("BE01", "NEW", true, 3)));
            // NEW is no data entity of the database; here it only has to be non-empty and not yet
            // in BE01.
            Assert.Equal("", bdm.CheckAdd(Data("BE01", "NEW", false, 3)));

            // Left unchanged, the detail is not counted as a duplicate of itself.
            Assert.Equal("", bdm.CheckUpdate(line));
            // These edits stay in memory: xUnit builds a new instance per test, and line is never
            // saved.
            line.DataEntityID = master;
            Assert.Equal("数据实体不能重复!", bdm.CheckUpdate(line));
            line.DataEntityID = detail;
            line.IsPrimary = true;
            Assert.Equal("该业务实体下已经有主数据实体！", bdm.CheckUpdate(line));
            // head is already the primary, so it does not clash with itself.
            Assert.Equal("", bdm.CheckUpdate(head));
        }

        [Fact]
        public void OrderByListsFollowTheSortColumns()
        {
            BizColumnManager bcm = Bcm();
            // Sort columns are placed by OrderNumber, not by insertion: OrderDate (1) comes before
            // BillNo (2) in every expected string, and 升序 and 降序 become ASC and DESC.
            bcm.Insert(new BizColumn { BizDataID = head.ID, DataColumnID = billNo, VisibleInList = true, OrderColumn = true, OrderOption = "升序", OrderNumber = 2 });
            bcm.Insert(new BizColumn { BizDataID = head.ID, DataColumnID = orderDate, VisibleInList = true, OrderColumn = true, OrderOption = "降序", OrderNumber = 1 });
            // hidden from the list: Insert drops its option, so only the sub-data order uses it (ascending)
            bcm.Insert(new BizColumn { BizDataID = head.ID, DataColumnID = amount, VisibleInList = false, OrderColumn = true, OrderOption = "降序", OrderNumber = 3 });
            bcm.Insert(new BizColumn { BizDataID = line.ID, DataColumnID = orderID, VisibleInList = true, OrderColumn = true, OrderOption = "升序" });

            BizDataManager bdm = Bdm();
            // GetOrderBy names the table by the data entity's name and the column by its code.
            // GetOrderByForSelect uses display names without direction, while
            // GetOrderByUseColumnName uses display names with it.
            Assert.Equal("[销售订单].[OrderDate] DESC,[销售订单].[BillNo] ASC", bdm.GetOrderBy(head));
            Assert.Equal("[订单日期], [单号]", bdm.GetOrderByForSelect(head));
            Assert.Equal("[订单日期] DESC,[单号] ASC", bdm.GetOrderByUseColumnName(head));
            // Only the sub-data order keeps the hidden Amount, placed last by its OrderNumber 3.
            Assert.Equal("[销售订单].[OrderDate] DESC,[销售订单].[BillNo] ASC,[销售订单].[Amount] ASC", bdm.GetOrderByForSubData(head));
            // a reference column sorts on the display column of its joined table
            Assert.Equal("[订单ID_销售订单].[BillNo] ASC", bdm.GetOrderBy(line));
            Assert.Equal("[订单ID_销售订单].[BillNo] ASC", bdm.GetOrderByForSub(line));
        }

        [Fact]
        public void FieldSettingsRoundTripAndReplaceTheFieldsRow()
        {
            BizColumnManager bcm = Bcm();
            // Qty gets a first settings row and then a second one. Insert gives the second a new
            // ID, and GetAll below lists only that one for Qty.
            string first = bcm.Insert(new BizColumn { BizDataID = line.ID, DataColumnID = qty, Width = 80, VisibleInList = true });
            string id = bcm.Insert(new BizColumn { BizDataID = line.ID, DataColumnID = qty, Height = 22, Width = 120.5m, ReadOnly = true,
                VisibleInList = true, VisibleInCard = true, OrderNo = 3, ListWidth = 90, PageGroup = "数量", SumToColumn = "Amount", OrderNoInList = 2 });
            Assert.NotEqual("", id);
            Assert.NotEqual(first, id);

            BizColumn got = bcm.Get(id);
            // Name and Code come from the data column (数量, Qty), as the settings row was inserted
            // without them.
            Assert.Equal((line.ID, qty, "数量", "Qty"), (got.BizDataID, got.DataColumnID, got.Name, got.Code));
            Assert.Equal((22m, 120.5m, 3, 90, 2), (got.Height, got.Width, got.OrderNo, got.ListWidth, got.OrderNoInList));
            Assert.True(got.ReadOnly && got.VisibleInList && got.VisibleInCard);
            Assert.Equal(("数量", "Amount"), (got.PageGroup, got.SumToColumn));
            got.Width = 60;
            got.ReadOnly = false;
            Assert.True(bcm.Update(got));
            Assert.Equal(60m, bcm.Get(id).Width);
            Assert.False(bcm.Get(id).ReadOnly);
            // ColumnInList reports the field by display name in 实体列 and its width in 宽度, so the
            // saved width must show there.
            Assert.Contains(Bdm().ColumnInList("BE01").Tables[0].Rows.Cast<System.Data.DataRow>(), r => r["实体列"].ToString() == "数量" && (decimal)r["宽度"] == 60m);

            // every field of the data entity is listed; one without settings has no settings ID, a system field sorts last
            DataColumnManager dcm = new DataColumnManager();
            IList<BizColumn> all = bcm.GetAll(line.ID);
            // GetAll has one entry per column of the data entity, whether it has settings or not,
            // system columns included.
            Assert.Equal(dcm.GetAll(detail).Count, all.Count);
            Assert.Equal(new[] { id }, all.Where(c => c.DataColumnID == qty).Select(c => c.ID));
            // A system column without settings gets OrderNo 1000, above the small numbers the
            // settings here use.
            Assert.Equal(1000, all.Single(c => c.Code == "CreateOn").OrderNo);
            // GetPrimaryEntityColumn lists every column of BE01's primary entity, Sale_Order.
            Assert.Equal(dcm.GetAll(master).Count, bcm.GetPrimaryEntityColumn("BE01").Count);

            Assert.True(bcm.Delete(id));
            // After the delete and a cache clear, Qty is listed with an empty ID, which also shows
            // that the first settings row was replaced rather than kept.
            DatabaseProvider.DatabaseContext.Clear();
            Assert.Equal("", bcm.GetAll(line.ID).Single(c => c.DataColumnID == qty).ID);
        }

        [Fact]
        public void UsersListLayoutRoundTrips()
        {
            // BE35 holds its own composition, with the detail entity as primary, so its layout
            // leaves BE01 untouched.
            BizData d = Bdm().Insert(Data("BE35", detail, true, 1));
            BizColumnManager bcm = Bcm();
            bcm.Insert(new BizColumn { BizDataID = d.ID, DataColumnID = orderID, VisibleInList = true });
            bcm.Insert(new BizColumn { BizDataID = d.ID, DataColumnID = qty, VisibleInList = true });
            // Layout order comes from OrderNo: Qty is first, and OrderID is second and hidden.
            List<BizColumn> layout = new List<BizColumn> {
                new BizColumn { BizDataID = d.ID, DataColumnID = qty, OrderNo = 1, VisibleInList = true },
                new BizColumn { BizDataID = d.ID, DataColumnID = orderID, OrderNo = 2, VisibleInList = false } };
            // Layouts are stored per user and business entity: u35's layout is read back in its
            // order, while admin has none.
            Assert.True(bcm.SaveCustom(d.ID, layout, "u35", "BE35"));

            IList<BizColumn> custom = bcm.GetCustom("BE35", "u35");
            Assert.Equal(new[] { qty, orderID }, custom.Select(c => c.DataColumnID));
            Assert.Equal(new[] { true, false }, custom.Select(c => c.VisibleInList));
            Assert.True(bcm.HasCustomColumn("BE35", "u35"));
            Assert.False(bcm.HasCustomColumn("BE35", "admin"));

            // GetAll with a user merges that user's layout into the field list. A shown field gets
            // its layout OrderNo as OrderNoInList (Qty, 1), and a hidden one gets 0.
            IList<BizColumn> mine = bcm.GetAll(d.ID, "u35");
            Assert.Equal(qty, mine[0].DataColumnID);
            Assert.Equal((true, 1), (mine[0].VisibleInList, mine[0].OrderNoInList));
            BizColumn hidden = mine.Single(c => c.DataColumnID == orderID);
            Assert.Equal((false, 0), (hidden.VisibleInList, hidden.OrderNoInList));

            Assert.True(bcm.DeleteCustom("BE35", "u35"));
            Assert.False(bcm.HasCustomColumn("BE35", "u35"));
        }

        [Fact]
        public void FieldDefaultIsFoundByEntityAndField()
        {
            BizData d = Bdm().Insert(Data("BE36", master, true, 1));
            BizColumnManager bcm = Bcm();
            bcm.Insert(new BizColumn { BizDataID = d.ID, DataColumnID = billNo, VisibleInList = true, BizDefaultValue = "SO-" });
            bcm.Insert(new BizColumn { BizDataID = d.ID, DataColumnID = amount, VisibleInList = true });

            // Defaults are looked up by business entity and data column, so BillNo under BE01,
            // which has no default, gives an empty string.
            Assert.Equal("SO-", bcm.GetBizDefaultValue("BE36", billNo));
            Assert.Equal("", bcm.GetBizDefaultValue("BE01", billNo));
            // GetBizDefaultValues names each default as business entity ID, underscore, data
            // column ID.
            NameValue nv = bcm.GetBizDefaultValues().Single(v => v.Name.StartsWith("BE36_"));
            Assert.Equal(("BE36_" + billNo, "SO-"), (nv.Name, nv.Value));
        }

        // A data saved as primary hands its controls to the shared layout
        [Fact]
        public void FormLayoutControlsRoundTrip()
        {
            BizDataManager bdm = Bdm();
            BizData d = bdm.Insert(Data("BE37", master, false, 1));
            BizEntityUIManager ui = new BizEntityUIManager();
            ui.SetContext(ctx);
            // txtBillNo belongs to data d's own layout; lblTitle, with an empty BizDataID, belongs
            // to the business entity's shared layout.
            Assert.True(ui.Insert(new BizEntityUI { BizEntityID = "BE37", BizDataID = d.ID, Name = "txtBillNo", ControlID = "BillNo",
                ControlType = "TextBox", ControlLeft = 10.5m, ControlTop = 20, ControlHeight = 22, ControlWidth = 150, FromDataEntity = true,
                BackColor = -1, ForeColor = 255, ParentControl = "panel1", FontFamily = "宋体", FontSize = 9.5f, FontStyle = "Bold",
                ControlFormat = new byte[] { 1, 2, 3 } }));
            Assert.True(ui.Insert(new BizEntityUI { BizEntityID = "BE37", BizDataID = "", Name = "lblTitle", ControlType = "Label", ControlWidth = 300 }));

            Assert.True(ui.HasCustom("BE37", d.ID));
            // The control is found by its Name, txtBillNo, not by its ControlID, BillNo.
            BizEntityUI c = ui.GetByControlID("BE37", d.ID, "txtBillNo");
            Assert.Equal(("BillNo", "TextBox", "panel1", "宋体", "Bold"), (c.ControlID, c.ControlType, c.ParentControl, c.FontFamily, c.FontStyle));
            Assert.Equal((10.5m, 20m, 22m, 150m), (c.ControlLeft, c.ControlTop, c.ControlHeight, c.ControlWidth));
            Assert.Equal((-1, 255, 9.5f), (c.BackColor, c.ForeColor, c.FontSize));
            Assert.True(c.FromDataEntity);
            // The lookup with two arguments searches only the shared layout, which does not hold
            // txtBillNo.
            Assert.Null(ui.GetByControlID("BE37", "txtBillNo"));
            Assert.Equal(300m, ui.GetByControlID("BE37", "lblTitle").ControlWidth);
            // GetAllControl leaves ControlFormat out; only the design read returns the stored
            // bytes.
            Assert.Null(ui.GetAllControl("BE37", d.ID).Single().ControlFormat);
            Assert.Equal(new byte[] { 1, 2, 3 }, ui.GetAllControlForDesign("BE37", d.ID).Single().ControlFormat);

            d.IsPrimary = true;
            // Saving d as primary moves its control into the shared layout: d has none of its own
            // left, and the shared layout holds both controls.
            Assert.True(bdm.Update(d));
            Assert.False(ui.HasCustom("BE37", d.ID));
            Assert.Equal(2, ui.GetAllControl("BE37", "").Count);
            // Delete with an empty BizDataID removes the shared layout.
            Assert.True(ui.Delete("BE37", ""));
            Assert.Empty(ui.GetAllControlForDesign("BE37", ""));

            ui.Insert(new BizEntityUI { BizEntityID = "BE37", BizDataID = d.ID, Name = "txtAmount" });
            // DeleteAll also removes the control newly placed in d's own layout.
            Assert.True(ui.DeleteAll("BE37"));
            Assert.False(ui.HasCustom("BE37", d.ID));
        }

        [Fact]
        public void ExtensionComponentIsOnePerEntity()
        {
            ExtendComponentManager ecm = new ExtendComponentManager();
            ecm.SetContext(ctx);
            Assert.True(ecm.Insert(new ExtentComponent(null, "打印插件", "Print.Plugin", "Print.dll", "BE38")));
            // This is a second component for the same business entity; Get then returns this one,
            // not the first.
            Assert.True(ecm.Insert(new ExtentComponent(null, "导出插件", "Export.Plugin", "Export.dll", "BE38")));

            ExtentComponent got = ecm.Get("BE38");
            Assert.NotEqual("", got.ID);
            Assert.Equal(("导出插件", "Export.Plugin", "Export.dll", "BE38"), (got.Name, got.ClassName, got.AssemblyName, got.BizEntityID));
            got.ClassName = "Export.Plugin2";
            Assert.True(ecm.Update(got));
            Assert.Equal("Export.Plugin2", ecm.Get("BE38").ClassName);
            Assert.True(ecm.Delete("BE38"));
            // After Delete, Get still returns an object, with a null ID, rather than null.
            Assert.Null(ecm.Get("BE38").ID);
        }

        [Fact]
        public void DefaultSavedFilterIsReturnedAsDefault()
        {
            QuerySolutionManager qsm = new QuerySolutionManager();
            qsm.SetContext(ctx);
            // pub comes back as the entity's default and among the public solutions; mine comes
            // back among admin's private ones.
            string pub = qsm.Insert(new QuerySolution(null, "本月订单", "BE39", true, false, "[订单日期]>='2026-01-01'", "[单号]", null));
            string mine = qsm.Insert(new QuerySolution(null, "我的大单", "BE39", false, true, "[金额]>1000", "", null));
            Assert.NotEqual("", pub);
            Assert.NotEqual(pub, mine);

            QuerySolution def = qsm.GetDefaultSolution("BE39");
            // UserID is taken from the inserting context, admin.
            Assert.Equal((pub, "本月订单", "[订单日期]>='2026-01-01'", "[单号]", "admin"), (def.ID, def.Name, def.Condition, def.OrderCondition, def.UserID));
            Assert.Equal(new[] { pub }, qsm.GetPubQuerySolution("BE39").Select(q => q.ID));
            Assert.Equal(new[] { mine }, qsm.GetPrivateQuerySolution("BE39", "admin").Select(q => q.ID));
            Assert.Empty(qsm.GetPrivateQuerySolution("BE39", "u2"));

            // Making mine the default clears pub's flag.
            Assert.True(qsm.SetDefault("BE39", mine));
            Assert.Equal(mine, qsm.GetDefaultSolution("BE39").ID);
            Assert.False(qsm.Get(pub).IsDefault);
            Assert.True(qsm.CancelDefault("BE39", mine));
            // Once the only default is cancelled, GetDefaultSolution returns null, and pub does
            // not take its place.
            Assert.Null(qsm.GetDefaultSolution("BE39"));

            QuerySolution m = qsm.Get(mine);
            m.Name = "大单";
            m.IsDefault = true;
            // Update can set the default flag as well; deleting the default leaves none.
            Assert.True(qsm.Update(m));
            Assert.Equal("大单", qsm.GetDefaultSolution("BE39").Name);
            Assert.True(qsm.Delete(mine));
            Assert.Null(qsm.GetDefaultSolution("BE39"));
        }

        [Fact]
        public void AnotherUsersPrivateDefaultIsNotReturned()
        {
            QuerySolutionManager other = new QuerySolutionManager();
            // This context carries only u2's UserID, under which Insert records the solution.
            other.SetContext(new CurrentContext { UserID = "u2" });
            // u2's solution is both default and private, so only u2 gets it as the default.
            string id = other.Insert(new QuerySolution(null, "u2 的方案", "BE40", true, true, "[Qty]>5", "", null));
            Assert.Equal(id, other.GetDefaultSolution("BE40").ID);

            QuerySolutionManager qsm = new QuerySolutionManager();
            qsm.SetContext(ctx);
            Assert.Null(qsm.GetDefaultSolution("BE40"));
        }
    }
}
