/*
 * Exercises report definitions and reference-document mappings against the shared fixture
 * database. Each test builds its own entities under a distinct entity ID with the Entity and
 * Orders or Docs helpers. It then drives the three manager fields, which the constructor points at
 * the fixture's context. Report tests define columns, joins and parameters through BizQueryManager
 * and check the rows GetQueryData returns. Mapping tests write Base_RefDoc rows straight to the
 * database and read them back through RefDocManager. Restricted users come from Own and get
 * managers of their own.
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

namespace Backend.Tests
{
    // Report definitions and running reports; reference documents.
    public class ReportRefDocTests : IClassFixture<DatabaseFixture>
    {
        readonly DatabaseFixture db;
        readonly BizInstance bi = new BizInstance();
        readonly BizQueryManager bq = new BizQueryManager();
        readonly RefDocManager rd = new RefDocManager();

        /// <summary>
        /// Every manager field must get the fixture's context before use; managers made later for
        /// restricted users get an Own context instead.
        /// </summary>
        public ReportRefDocTests(DatabaseFixture db)
        {
            this.db = db;
            bi.SetContext(db.Context);
            bq.SetContext(db.Context);
            rd.SetContext(db.Context);
        }

        // db.Entity with a list column (Base_BizColumn) for each column.
        BizData Entity(string beid, string code, string name, BizData master, params string[] cols)
        {
            // Column specs have the form Code:Name:Type, with an optional formula as a fourth
            // part; only the code, before the first colon, is used here to find the data column.
            BizData bd = db.Entity(beid, code, name, master, cols);
            BizColumnManager bcm = new BizColumnManager();
            bcm.SetContext(db.Context);
            foreach (string[] c in cols.Select(c => c.Split(':')))
                Assert.NotEqual("", bcm.Insert(new BizColumn { BizDataID = bd.ID, DataColumnID = Col(bd, c[0]), VisibleInList = true }));
            return bd;
        }

        // A record of bd, given values by column name (by the administrator, or through the BizInstance given).
        string Add(BizData bd, params (string Name, object Value)[] values) => Add(bi, bd, values);
        string Add(BizInstance by, BizData bd, params (string Name, object Value)[] values)
        {
            // The insert must return a non-empty key; callers use it as the record's ID, for
            // example as a detail line's master key.
            string key = by.Insert(bd.DataEntityID, db.Row(bd, values), "", new ArrayList(), new ArrayList());
            Assert.NotEqual("", key);
            return key;
        }

        /// <summary>
        /// Col finds a data column's ID by code in bd's data entity; BizCol finds the list column
        /// that Entity made for that code, and Single fails unless exactly one matches.
        /// </summary>
        static string Col(BizData bd, string code) => new DataColumnManager().GetByCode(bd.DataEntityID, code).ID;
        static string BizCol(BizData bd, string code) => new BizColumnManager().GetAll(bd.ID).Single(c => c.Code == code).ID;

        // Orders (region, customer) with lines (item, amount) in report entity beid, the join defined: East/Ann 10+20,
        // East/Bob 5, North/Cid 7.
        (BizData m, BizData d, string[] keys) Orders(string beid)
        {
            BizData m = Entity(beid, beid + "M", "订单" + beid, null, "Region:地区:Text", "Cust:客户:Text");
            BizData d = Entity(beid, beid + "D", "明细" + beid, m, "mid:主单:Text", "Item:品名:Text", "Amt:金额:Number");
            // East has two customers and North one, so the sums are 30 and 5 for East (region 35),
            // 7 for North, and 42 in total; the report tests rely on these numbers.
            string a = Add(m, ("地区", "East"), ("客户", "Ann")), b = Add(m, ("地区", "East"), ("客户", "Bob")), c = Add(m, ("地区", "North"), ("客户", "Cid"));
            foreach (var (k, item, amt) in new[] { (a, "nail", 10m), (a, "saw", 20m), (b, "nail", 5m), (c, "saw", 7m) })
                Add(d, ("主单", k), ("品名", item), ("金额", amt));
            // An inner join from master to detail; the column relation below matches the master's
            // ID to the detail's mid column, which lets one report mix master and detail columns.
            string rel = bq.InsertDataRelation(new BizQueryDataRelation { BizEntityID = beid, MainData = m.DataEntityID, RelationData = d.DataEntityID, JoinRelation = "inner" });
            Assert.NotEqual("", bq.InsertColumnRelation(new BizQueryColumnRelation { BizEntityID = beid, BizQueryDataRelationID = rel,
                MainColumn = Col(m, "ID"), RelationColumn = Col(d, "mid"), Relation = "等于" }));
            return (m, d, new[] { a, b, c });
        }

        [Fact]
        public void ReportGroupsSubTotalsAndTotalsInsertedRecords()
        {
            // Grouped by region and customer, sub-totals by region, a percent column, the total row last.
            var (m, d, _) = Orders("Q43");
            // Region sorts ascending and has SubTotal set, so a region sub-total row follows each
            // region's customers.
            bq.InsertBizQueryColumn(new BizQueryColumn { BizEntityID = "Q43", BizColumnID = BizCol(m, "Region"), Name = "地区", OrderOption = "升序", OrderNo = 1, SubTotal = true });
            bq.InsertBizQueryColumn(new BizQueryColumn { BizEntityID = "Q43", BizColumnID = BizCol(m, "Cust"), Name = "客户", OrderOption = "升序", OrderNo = 2 });
            bq.InsertBizQueryColumn(new BizQueryColumn { BizEntityID = "Q43", BizColumnID = BizCol(d, "Amt"), Name = "金额", Func = "求和", OrderNo = 3 });
            // A computed column with no biz column divides each group's amount by the fixed total
            // 42 and shows it as a percent: 30/42 = 71.43%, 5/42 = 11.90%, 7/42 = 16.67%.
            bq.InsertBizQueryColumn(new BizQueryColumn { BizEntityID = "Q43", BizColumnID = "", Name = "占比", OrderNo = 4, ComputeColumn = true,
                ComputeExpression = "SUM([明细Q43].[金额])/42", DisplayType = "百分号" });

            DataTable t = bq.GetQueryData("Q43", "", null).Tables["Table"];
            // Sub-total rows have the region name with a suffix, an empty customer and an empty
            // percent; the total row comes last at 42/42 = 100.00%. Amounts are formatted 0.# so
            // 30.00 reads 30.
            Assert.Equal(new[] { "East|Ann|30|71.43%", "East|Bob|5|11.90%", "East 小计||35|", "North|Cid|7|16.67%", "North 小计||7|", "合计||42|100.00%" },
                t.Rows.Cast<System.Data.DataRow>().Select(r => r[0] + "|" + r[1] + "|" + SqlCommon.GetDecimal(r[2]).ToString("0.#") + "|" + r[3]));

            // shown as a tree of region and customer: both levels' rows are in the report's table
            (m, d, _) = Orders("Q43T");
            // With TreeDisplay on both grouping columns there are no sub-total rows; each region
            // row carries its sum with an empty customer, and its customers follow with a leading
            // space in their names.
            bq.InsertBizQueryColumn(new BizQueryColumn { BizEntityID = "Q43T", BizColumnID = BizCol(m, "Region"), Name = "地区", OrderOption = "升序", OrderNo = 1, TreeDisplay = true });
            bq.InsertBizQueryColumn(new BizQueryColumn { BizEntityID = "Q43T", BizColumnID = BizCol(m, "Cust"), Name = "客户", OrderOption = "升序", OrderNo = 2, TreeDisplay = true });
            bq.InsertBizQueryColumn(new BizQueryColumn { BizEntityID = "Q43T", BizColumnID = BizCol(d, "Amt"), Name = "金额", Func = "求和", OrderNo = 3 });
            DataSet tree = bq.GetQueryData("Q43T", "", null);
            Assert.Equal(new[] { "East||35", "East| Ann|30", "East| Bob|5", "North||7", "North| Cid|7", "合计||42" },
                tree.Tables["Table"].Rows.Cast<System.Data.DataRow>().Select(r => r[0] + "|" + r[1] + "|" + SqlCommon.GetDecimal(r[2]).ToString("0.#")));
            // The detail table holds three rows, as many as there are customers.
            Assert.Equal(3, tree.Tables["detail"].Rows.Count);
        }

        [Fact]
        public void ReportColumnsAreDefinedReadUpdatedAndRemoved()
        {
            BizData m = Entity("Q40", "Q40M", "订单Q40", null, "Region:地区:Text", "Amt:金额:Number");
            string region = BizCol(m, "Region"), amt = BizCol(m, "Amt");
            // Listing follows OrderNo, not insert order, so amount (1) comes before region (2).
            string c1 = bq.InsertBizQueryColumn(new BizQueryColumn { BizEntityID = "Q40", BizColumnID = region, Name = "区域", OrderNo = 2, SubTotal = true });
            string c2 = bq.InsertBizQueryColumn(new BizQueryColumn { BizEntityID = "Q40", BizColumnID = amt, Name = "金额", Func = "求和", OrderNo = 1 });
            string c3 = bq.InsertBizQueryColumn(new BizQueryColumn { BizEntityID = "Q40", BizColumnID = "", Name = "双倍", OrderNo = 3,
                ComputeColumn = true, ComputeExpression = "[订单Q40].[金额]*2" });
            // Each insert returns a non-empty ID distinct from the others.
            Assert.Equal(3, new[] { c1, c2, c3 }.Where(c => c != "").Distinct().Count());
            // Defining a column again replaces its definition.
            string c4 = bq.InsertBizQueryColumn(new BizQueryColumn { BizEntityID = "Q40", BizColumnID = amt, Name = "总金额", Func = "求和", OrderNo = 1 });

            // Only three columns remain, so c4 replaced c2 rather than adding a fourth; each
            // listed column carries its joined entity and column names and its data type.
            IList<BizQueryColumn> all = bq.GetAllBizQueryColumn("Q40");
            Assert.Equal(new[] { "总金额", "区域", "双倍" }, all.Select(c => c.Name));
            Assert.Equal(("订单Q40", "地区", true, DataTypes.Text, "Q40"), (all[1].DataEntityName, all[1].DataColumnName, all[1].SubTotal, all[1].DataType, all[1].BizEntityID));
            Assert.Equal(("", true, "[订单Q40].[金额]*2"), (all[2].BizColumnID, all[2].ComputeColumn, all[2].ComputeExpression));
            // hasDefineBizColumn tells whether any report column uses the given biz column.
            Assert.True(bq.hasDefineBizColumn(amt));

            BizQueryColumn q = bq.GetBizQueryColumn(c1);
            q.Name = "大区";
            q.OrderOption = "降序";
            // The update keeps fields it wasn't given new values for, as the unchanged SubTotal
            // shows below.
            Assert.True(bq.UpdateBizQueryColumn(q));
            Assert.Equal(("大区", "降序", true), (bq.GetBizQueryColumn(c1).Name, bq.GetBizQueryColumn(c1).OrderOption, bq.GetBizQueryColumn(c1).SubTotal));
            // Deleting c4 leaves no column on amount, which shows that c2 was gone after the
            // redefinition.
            Assert.True(bq.DeleteBizQueryColumn(c4));
            Assert.False(bq.hasDefineBizColumn(amt));
            Assert.True(bq.DeleteAllBizQueryColumn("Q40"));
            Assert.Empty(bq.GetAllBizQueryColumn("Q40"));
        }

        [Fact]
        public void ReportJoinsAreCheckedForMissingSameAndRepeatedEntitiesAndColumns()
        {
            // Orders defined exactly one join; its names come from the entities, and the master
            // column name is that of the system key column.
            var (m, d, _) = Orders("Q41");
            BizQueryDataRelation r = bq.GetAllBizQueryDataRelation("Q41").Single();
            Assert.Equal(("订单Q41", "明细Q41", "inner"), (r.MainDataName, r.RelationDataName, r.JoinRelation));
            BizQueryColumnRelation c = bq.GetAllBizQueryColumnRelation(r.ID).Single();
            Assert.Equal(("系统主键", "主单", "等于"), (c.MainColumnName, c.RelationColumnName, c.Relation));

            // The check returns an error message or an empty string, testing in turn for an empty
            // main entity, a missing related entity, the same entity on both sides, and a pair
            // already defined.
            string Check(string main, string rel) => bq.CheckDataRelation(new BizQueryDataRelation { BizEntityID = "Q41", MainData = main, RelationData = rel });
            Assert.Equal("主实体不能空！", Check("", d.DataEntityID));
            Assert.Equal("从实体不能空！", Check(m.DataEntityID, null));
            Assert.Equal("主实体与从实体不能相同！", Check(m.DataEntityID, m.DataEntityID));
            Assert.Equal("该主从关系已经定义过!", Check(m.DataEntityID, d.DataEntityID));
            // The reversed pair also counts as already defined.
            Assert.Equal("该主从关系已经定义过!", Check(d.DataEntityID, m.DataEntityID));
            // A pair with an entity that has no relation yet passes, even though other names no
            // entity created here.
            Assert.Equal("", Check(m.DataEntityID, "other"));
            string CheckCol(string main, string rel, string how) => bq.CheckColumnRelation(new BizQueryColumnRelation { BizEntityID = "Q41", MainColumn = main, RelationColumn = rel, Relation = how });
            Assert.Equal("主实体列不能空！", CheckCol("", c.RelationColumn, "等于"));
            Assert.Equal("从实体列不能空！", CheckCol(c.MainColumn, "", "等于"));
            Assert.Equal("关联关系不能空！", CheckCol(c.MainColumn, c.RelationColumn, ""));
            // A column pair that is already related is refused even with a different operator.
            Assert.Equal("该列关系已经定义过!", CheckCol(c.MainColumn, c.RelationColumn, "大于"));
            Assert.Equal("", CheckCol(c.MainColumn, Col(d, "Item"), "等于"));

            r.BizEntityID = "Q41";
            r.JoinRelation = "left";
            // UpdateDataRelation returns the relation's ID on success.
            Assert.Equal(r.ID, bq.UpdateDataRelation(r));
            Assert.Equal("left", bq.GetBizQueryDataRelation(r.ID).JoinRelation);
            // Deleting a relation also removes its column relations, as the last assertion shows.
            Assert.True(bq.DeleteBizDataRelation(r.ID));
            Assert.Empty(bq.GetAllBizQueryDataRelation("Q41"));
            Assert.Empty(bq.GetAllBizQueryColumnRelation(r.ID));
        }

        [Fact]
        public void ReportParametersAreCheckedAndListedInTheirOrder()
        {
            BizData m = Entity("Q42", "Q42M", "订单Q42", null, "Region:地区:Text", "Amt:金额:Number");
            // P builds a parameter of entity Q42; an empty code leaves the column ID empty, and
            // ParaName takes the column code.
            BizQueryPara P(string entity, string code, string cls, int no) =>
                new BizQueryPara { BizEntityID = "Q42", DataEntityID = entity, DataColumnID = code == "" ? "" : Col(m, code), ParaClass = cls, ParaNo = no, ParaName = code };
            Assert.Equal("实体不能空！", bq.CheckPara(P("", "Amt", "取值范围", 1)));
            Assert.Equal("列不能空！", bq.CheckPara(P(m.DataEntityID, "", "取值范围", 1)));
            Assert.Equal("值类型不能空！", bq.CheckPara(P(m.DataEntityID, "Amt", "", 1)));
            // A complete parameter not yet defined passes the check.
            Assert.Equal("", bq.CheckPara(P(m.DataEntityID, "Amt", "取值范围", 2)));
            string amt = bq.InsertPara(P(m.DataEntityID, "Amt", "取值范围", 2)), region = bq.InsertPara(P(m.DataEntityID, "Region", "单一精确值", 1));
            Assert.NotEqual(amt, region);
            // A second parameter on an entity column already in use is refused whatever its class.
            Assert.Equal("该查询参数已经定义过!", bq.CheckPara(P(m.DataEntityID, "Amt", "单一精确值", 3)));

            // GetAllPara orders by ParaNo, so region (1) comes before amount (2) although it was
            // inserted second.
            Assert.Equal(new[] { "地区", "金额" }, bq.GetAllPara("Q42").Select(p => p.DataColumnName));
            BizQueryPara back = bq.GetPara(amt);
            Assert.Equal(("订单Q42", "取值范围", 2, "Amt"), (back.DataEntityName, back.ParaClass, back.ParaNo, back.ParaName));
            // GetParaClass gives a column's parameter class, and an empty string once the
            // parameter is deleted.
            Assert.Equal("单一精确值", bq.GetParaClass("Q42", Col(m, "Region")));
            Assert.True(bq.DeletePara(region));
            Assert.Equal("", bq.GetParaClass("Q42", Col(m, "Region")));
            Assert.True(bq.DeleteAllPara("Q42"));
            Assert.Empty(bq.GetAllPara("Q42"));
            Assert.Null(bq.GetPara(amt));
        }

        // A user who may see only the records he created in entity beid.
        CurrentContext Own(string beid) => new CurrentContext { UserID = "u1", UserName = "u1", SysPara = db.Context.SysPara,
            Right = new List<RoleRight> { new RoleRight { BizEntityID = beid, AllowRead = true, UserSecurity = true } } };

        /// <summary>
        /// Fills a data column definition as a parameter: Value and Text hold a single value or a
        /// range's lower bound, Value2 and Text2 the upper bound, which stay null when none is
        /// given.
        /// </summary>
        static DataColumn Param(BizData bd, string code, object value, object value2 = null)
        {
            DataColumn dc = new DataColumnManager().GetByCode(bd.DataEntityID, code);
            dc.Value = value;
            dc.Text = value.ToString();
            dc.Value2 = value2;
            dc.Text2 = value2?.ToString();
            return dc;
        }

        /// <summary>
        /// Each report row becomes its first column and its amount, the amount formatted 0.# so
        /// 30.00 reads 30.
        /// </summary>
        static string[] Lines(DataSet ds) => ds.Tables["Table"].Rows.Cast<System.Data.DataRow>().Select(r => r[0] + "|" + SqlCommon.GetDecimal(r[1]).ToString("0.#")).ToArray();

        [Fact]
        public void ReportParametersEntityFilterAndDrillDownNarrowTheRecords()
        {
            var (m, d, keys) = Orders("Q44");
            bq.InsertBizQueryColumn(new BizQueryColumn { BizEntityID = "Q44", BizColumnID = BizCol(m, "Cust"), Name = "客户", OrderOption = "升序", OrderNo = 1 });
            bq.InsertBizQueryColumn(new BizQueryColumn { BizEntityID = "Q44", BizColumnID = BizCol(d, "Amt"), Name = "金额", Func = "求和", OrderNo = 2 });
            // Region is an exact-value parameter on the master, amount a range parameter on the
            // detail.
            bq.InsertPara(new BizQueryPara { BizEntityID = "Q44", DataEntityID = m.DataEntityID, DataColumnID = Col(m, "Region"), ParaClass = "单一精确值" });
            bq.InsertPara(new BizQueryPara { BizEntityID = "Q44", DataEntityID = d.DataEntityID, DataColumnID = Col(d, "Amt"), ParaClass = "取值范围" });
            List<DataColumn> paras = new List<DataColumn> { Param(m, "Region", "East"), Param(d, "Amt", 6m, 100m) };

            Assert.Equal(" Q44M.Region like '%East%' and Q44D.Amt>=6 and Q44D.Amt<=100", bq.GetCondition("Q44", paras));
            Assert.Equal(new[] { "Ann|30", "合计|30" }, Lines(bq.GetQueryData("Q44", "", paras)));
            // The drill condition is a query whose first column holds the master keys of matching
            // records; only the first order matches.
            string drill = bq.GetDrillCondition("Q44", "订单Q44", "", paras);
            Assert.Equal(new[] { keys[0] }, DbAccess.Query(drill).Tables[0].Rows.Cast<System.Data.DataRow>().Select(r => r[0].ToString()).Distinct());

            // The entity's own filter, written with names, narrows every run.
            Assert.Equal("[Q44M].[Cust]<>'admin'", bq.GetColumnCodesByNames("Q44", "[订单Q44].[客户]<>'[登录人名称]'"));
            // GetColumnCodesByNames turns bracketed names into codes and fills the login-name
            // placeholder with the context's user name, here admin. The entity's filter, set
            // directly in Base_BizEntity, excludes the first customer, leaving 5 and 7, total 12.
            db.Sql("update Base_BizEntity set Filter=@p0 where ID='Q44'", "[订单Q44].[客户]<>'Ann'");
            Assert.Equal(new[] { "Bob|5", "Cid|7", "合计|12" }, Lines(bq.GetQueryData("Q44", "", null)));
            // Filter and parameters combine; with only the region parameter no amount range
            // applies, so the line of 5 stays in.
            Assert.Equal(new[] { "Bob|5", "合计|5" }, Lines(bq.GetQueryData("Q44", "", paras.Take(1).ToList())));

            // A user who may see only his own records reports only those.
            BizInstance his = new BizInstance();
            his.SetContext(Own("Q44"));
            // The inner Add creates the master under u1 and passes its key to the detail line of
            // 4.
            Add(his, d, ("主单", Add(his, m, ("地区", "East"), ("客户", "Dan"))), ("金额", 4m));
            BizQueryManager mine = new BizQueryManager();
            mine.SetContext(Own("Q44"));
            // The restricted manager reports only u1's record, though the fixture's records are
            // still there and the filter doesn't exclude this customer.
            Assert.Equal(new[] { "Dan|4", "合计|4" }, Lines(mine.GetQueryData("Q44", "", null)));
        }

        // An order (customer, status; lines of item, quantity, price) mapped onto a delivery note that records the source order's ID
        // and type name; a line's quantity is its key, its amount a formula. Order a (Ann, OK: nail 3 x 2.5, saw 0 x 9), b (Bob, NEW).
        (string S, string T, BizData tm, string a, string b) Docs(string p)
        {
            // Source and target each have a master and a detail; the target detail's last spec
            // gives amount a formula, quantity times price.
            BizData sm = Entity("S" + p, "S" + p + "M", "订单" + p, null, "Cust:客户:Text", "Status:状态:Text");
            BizData sd = Entity("S" + p, "S" + p + "D", "明细" + p, sm, "mid:主单:Text", "Item:品名:Text", "Qty:数量:Number", "Price:单价:Number");
            BizData tm = Entity("T" + p, "T" + p + "M", "发货" + p, null, "Cust:客户:Text", "SrcID:来源单号:Text", "SrcType:来源类型:Text", "Note:备注:Text");
            BizData td = Entity("T" + p, "T" + p + "D", "发货明细" + p, tm, "mid:主单:Text", "Item:品名:Text", "Qty:数量:Number", "Price:单价:Number",
                "Amt:金额:Number:{发货明细" + p + "}.[数量]*{发货明细" + p + "}.[单价]");
            // Order a has status OK and b does not, so only a meets the mapping condition written
            // below.
            string a = Add(sm, ("客户", "Ann"), ("状态", "OK")), b = Add(sm, ("客户", "Bob"), ("状态", "NEW"));
            Add(sd, ("主单", a), ("品名", "nail"), ("数量", 3m), ("单价", 2.5m));
            Add(sd, ("主单", a), ("品名", "saw"), ("数量", 0m), ("单价", 9m));
            db.Sql("insert into Base_RefDoc (RefDocID,FromBizEntityID,ToBizEntityID,Condition) values (@p0,@p1,@p2,@p3)", "RD" + p, "S" + p, "T" + p, "[订单" + p + "].[状态]='OK'");
            // Each tuple is one mapping row: source entity and column (null for a constant),
            // target entity and column, constant, key flag and RefQuery flag. The source-ID and
            // type-name targets have RefQuery 1, and quantity is the detail key.
            foreach (var (f, fc, t, tc, constant, key, trace) in new[] {
                (sm, "Cust", tm, "Cust", "", 0, 0), (sm, "ID", tm, "SrcID", "", 0, 1), (null, "", tm, "SrcType", "订单" + p, 0, 1), (sm, "Cust", tm, "Note", "for value", 0, 0),
                (sd, "Item", td, "Item", "", 0, 0), (sd, "Qty", td, "Qty", "", 1, 0), (sd, "Price", td, "Price", "", 0, 0) })
                db.Sql("insert into Base_RefDocDetail (RefDocID,FromDataEntityID,FromDataColumnID,ToDataEntityID,ToDataColumnID,Constant,KeyCol,RefQuery) values (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7)",
                    "RD" + p, f?.DataEntityID ?? "", f == null ? "" : Col(f, fc), t.DataEntityID, Col(t, tc), constant, key, trace);
            return ("S" + p, "T" + p, tm, a, b);
        }

        [Fact]
        public void MappingsListSourcesAndTargetsAndTargetsOnlyForRecordsMeetingTheCondition()
        {
            var (s, t, _, a, b) = Docs("62");
            // GetRefDocFrom lists mappings into a target and GetRefDocTo those out of a source;
            // the target has no outgoing mapping.
            RefDoc from = rd.GetRefDocFrom(t).Single();
            Assert.Equal(("RD62", s, "订单62", t, "发货62"), (from.RefDocID, from.FromBizEntityID, from.FromBizEntityName, from.ToBizEntityID, from.ToBizEntityName));
            Assert.Equal(t, rd.GetRefDocTo(s).Single().ToBizEntityID);
            Assert.Empty(rd.GetRefDocTo(t));
            // Given a record ID, GetRefDocTo lists only mappings whose condition that record
            // meets: a does, b doesn't.
            Assert.Equal("发货62", rd.GetRefDocTo(s, a).Single().ToBizEntityName);
            Assert.Empty(rd.GetRefDocTo(s, b));
            RefDocManager mine = new RefDocManager();
            // A user limited to own records gets nothing for a, which the fixture's context
            // created.
            mine.SetContext(Own(s));
            Assert.Empty(mine.GetRefDocTo(s, a));
        }

        [Fact]
        public void TargetDocumentCarriesMappedValuesConstantsAndKeyedLinesWithFormulas()
        {
            var (s, t, tm, a, b) = Docs("63");
            RefDocData data = rd.ExecRefDocFrom(s, a, t);
            // Head values are keyed by target column ID.
            Dictionary<string, string> head = data.PrimaryCols.ToDictionary(c => c.Name, c => c.Value);
            // The constant paired with a source column is expected with its word value replaced by
            // the source customer, while the unpaired constant stays as written.
            Assert.Equal(new[] { "Ann", a, "订单63", "for Ann" }, new[] { "Cust", "SrcID", "SrcType", "Note" }.Select(c => head[Col(tm, c)]));
            // Exactly one line comes across; the second source line, whose key quantity is 0, does
            // not appear. The line is keyed by column name, its amount follows the formula, 3 ×
            // 2.5 = 7.5, and ~ID~ is empty.
            List<NameValue> line = data.SubEntityDatas.Single().SubCols.Single();
            Dictionary<string, string> v = line.ToDictionary(n => n.Name, n => n.Value);
            Assert.Equal(("nail", 3m, 2.5m, 7.5m, ""), (v["品名"], SqlCommon.GetDecimal(v["数量"]), SqlCommon.GetDecimal(v["单价"]), SqlCommon.GetDecimal(v["金额"]), v["~ID~"]));

            // A source outside the mapping's condition gives nothing to copy.
            RefDocData none = rd.ExecRefDocFrom(s, b, t);
            // b fails the condition, so PrimaryCols stays null; the restricted user gets null too
            // for a.
            Assert.Null(none.PrimaryCols);
            RefDocManager mine = new RefDocManager();
            mine.SetContext(Own(s));
            Assert.Null(mine.ExecRefDocFrom(s, a, t).PrimaryCols);
            // ComputeExpress gives 0 for an incomplete expression.
            Assert.Equal("0", RefDocManager.ComputeExpress("2*", new DataColumn()));
        }

        [Fact]
        public void LineageListsTheSourceOfADocumentAndTheDocumentsMadeFromIt()
        {
            var (s, t, tm, a, _) = Docs("64");
            // The document records a's ID and the type name in the columns mapped with RefQuery
            // set.
            string doc = Add(tm, ("客户", "Ann"), ("来源单号", a), ("来源类型", "订单64"));

            RefDocQueryResult up = rd.RefDocQuery(t, doc);
            // Seen from the target, the source is listed with type 1 and the document itself with
            // type 0; relation ends are the entity ID and the record ID joined by an underscore.
            Assert.Equal(new[] { (1, s, a, "订单64"), (0, t, doc, "发货64") }, up.DocLists.Select(q => (q.type, q.beid, q.id, q.bename)));
            Assert.Equal((s + "_" + a, t + "_" + doc), (up.Relations.Single().fromid, up.Relations.Single().toid));
            RefDocQueryResult down = rd.RefDocQuery(s, a);
            // Seen from the source, documents made from it get type 2, and the relation still runs
            // from source to target.
            Assert.Equal(new[] { (0, s, a, "订单64"), (2, t, doc, "发货64") }, down.DocLists.Select(q => (q.type, q.beid, q.id, q.bename)));
            Assert.Equal((s + "_" + a, t + "_" + doc), (down.Relations.Single().fromid, down.Relations.Single().toid));
        }
    }
}
