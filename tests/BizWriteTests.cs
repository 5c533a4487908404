/*
 * Tests for writing business records through BizInstance and TriggerManager against the shared
 * DatabaseFixture database. Entities come from db.Entity specs of the form "Code:Label:Type" with
 * an optional fourth part that is an auto-code or formula, and rows from db.Row pairs keyed by
 * label. Results are read back by label through Read, or by physical column through raw queries.
 * Each test uses its own entity IDs and table names (BE50/T50 and so on) on the one fixture
 * database. State set on db.Context, such as SysPara, stays on that shared context for the rest of
 * the class.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;
using Pelleren.SqlServer;
using Xunit;
using DataColumn = Pelleren.DataAccess.DataColumn;

namespace Backend.Tests
{
    // Writing business records, checks, approval, owner, images, triggers.
    public class BizWriteTests : IClassFixture<DatabaseFixture>
    {
        readonly DatabaseFixture db;
        /// <summary>
        /// xUnit builds a new class instance for every test, so bi and tm are fresh each time. Both
        /// are bound in the constructor to the fixture's context, whose user is recorded as "admin"
        /// in the assertions below.
        /// </summary>
        readonly BizInstance bi = new BizInstance();
        readonly TriggerManager tm = new TriggerManager();

        public BizWriteTests(DatabaseFixture db)
        {
            this.db = db;
            bi.SetContext(db.Context);
            tm.SetContext(db.Context);
        }

        /// <summary>
        /// Returns the first row of the first table and throws if the key matched nothing, so tests
        /// that expect a deleted row read the Rows collection directly instead.
        /// </summary>
        System.Data.DataRow Read(BizData bd, string key) => bi.GetDataAllColumnName(bd, key).Tables[0].Rows[0];

        [Fact]
        public void InsertedRecordReadsBackEveryColumnKind()
        {
            // Marks every column as shown in the forms before inserting, using a non-tree entity
            // of class 0.
            BizData bd = Shown(db.Entity("BE50", "T50", "样品", null, "Name:名称:Text", "Qty:数量:Number", "Day:日期:Date", "Ok:合格:YesOrNo",
                "Pic:照片:Image", "Doc:文件:Binary"), false, 0);
            // A 3x2 bitmap with one red pixel at (1,1) goes in as base64 PNG text and comes back
            // as byte[]. Decoding it and checking that pixel proves the image round-trips.
            Bitmap bmp = new Bitmap(3, 2);
            bmp.SetPixel(1, 1, Color.Red);
            MemoryStream png = new MemoryStream();
            bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            string pic = Convert.ToBase64String(png.ToArray());
            // Arguments: entity ID, the column values, the parent key ("" for a top-level record),
            // and two empty lists. The returned key is "" when the insert is refused, as the next
            // test shows.
            string key = bi.Insert(bd.DataEntityID, db.Row(bd, ("名称", "螺丝"), ("数量", "12.5"), ("日期", "2026-03-01"), ("合格", "√"),
                ("照片", pic), ("文件", new byte[] { 1, 2, 3 })), "", new ArrayList(), new ArrayList());

            Assert.NotEqual("", key);
            System.Data.DataRow r = Read(bd, key);
            Assert.Equal("螺丝", r["名称"]);
            Assert.Equal(12.5m, r["数量"]);
            Assert.Equal("2026-03-01", r["日期"]);
            // The raw read gives the YesOrNo column as a boolean true for "√", while GetData below
            // turns it back into "√".
            Assert.Equal(true, r["合格"]);
            Image img = bi.byteArrayToImage((byte[])r["照片"]);
            Assert.Equal(Color.Red.ToArgb(), ((Bitmap)img).GetPixel(1, 1).ToArgb());
            Assert.Equal(new byte[] { 1, 2, 3 }, r["文件"]);
            // System columns are filled without being passed: the creator comes from the context
            // user and the edit version starts at 0.
            Assert.Equal("admin", r["创建者"]);
            Assert.Equal(0, r["修改版本"]);
            r = bi.GetData("BE50", key).Tables[0].Rows[0];
            Assert.Equal(("螺丝", 12.5m, "2026-03-01", "√"), ((string)r["名称"], (decimal)r["数量"], (string)r["日期"], (string)r["合格"]));
        }

        [Fact]
        public void TextThatIsNotANumberIsRefusedByANumberColumn()
        {
            BizData bd = db.Entity("BE50N", "T50N", "报价", null, "Name:名称:Text", "Amt:金额:Number");
            Assert.NotEqual("", bi.Insert(bd.DataEntityID, db.Row(bd, ("名称", "甲"), ("金额", "12")), "", new ArrayList(), new ArrayList()));
            // "abc" in a Number column makes Insert return "" and writes nothing. The raw query
            // then holds only 甲's row, read by the physical names Name and Amt.
            Assert.Equal("", bi.Insert(bd.DataEntityID, db.Row(bd, ("名称", "乙"), ("金额", "abc")), "", new ArrayList(), new ArrayList()));
            System.Data.DataRow r = Assert.Single(DatabaseFixture.Query("select * from T50N").Rows.Cast<System.Data.DataRow>());
            Assert.Equal(("甲", 12m), ((string)r["Name"], (decimal)r["Amt"]));
        }

        [Fact]
        public void MasterWithTwoDetailsReadsBackWhole()
        {
            BizData m = db.Entity("BE51", "T51M", "订单", null, "Cust:客户:Text");
            BizData d = db.Entity("BE51", "T51D", "明细", m, "mid:主单:Text", "Item:品名:Text", "Qty:数量:Number");
            // Shape is one list per detail entity, holding one row per line, each row a list of
            // columns. The rows leave 主单 unset; the last assertion shows it is filled with the
            // master key.
            List<List<List<DataColumn>>> details = new List<List<List<DataColumn>>> {
                new List<List<DataColumn>> { db.Row(d, ("品名", "钉"), ("数量", 3)), db.Row(d, ("品名", "锤"), ("数量", 1)) } };
            List<List<Pelleren.DataAccess.DataRow>> subKeys;
            // subKeys mirrors the details shape, so subKeys[0][j].KeyValue is the key of line j of
            // the first detail entity, in insertion order.
            string key = bi.InsertMultiTable("BE51", db.Row(m, ("客户", "甲厂")), details, "", new ArrayList(), new ArrayList(), out subKeys);

            Assert.NotEqual("", key);
            Assert.Equal("甲厂", Read(m, key)["客户"]);
            var rows = subKeys.Single().Select(k => Read(d, k.KeyValue)).ToList();
            Assert.Equal(new object[] { "钉", "锤" }, rows.Select(r => r["品名"]));
            Assert.Equal(new object[] { 3m, 1m }, rows.Select(r => r["数量"]));
            Assert.All(rows, r => Assert.Equal(key, r["主单"]));
        }

        [Fact]
        public void ImportFillsFormulasAndAutoCodes()
        {
            // "Number4" gives a four-digit running code. The other fourth parts are formulas over
            // this entity's {物料}.[column] values, e.g. 金额 12.5 gives 双倍 25 and 壹拾贰元伍角.
            BizData bd = db.Entity("BE52", "T52", "物料", null, "No:编号:Text:Number4", "Name:名称:Text", "Amt:金额:Number",
                "PY:简拼:Text:GetChineseSpell({物料}.[名称])", "WB:五笔:Text:GetWBCode({物料}.[名称])",
                "QP:全拼:Text:GetChineseFullSpell({物料}.[名称])", "Cap:大写:Text:GetChineseCapital({物料}.[金额])",
                "Dbl:双倍:Number:{物料}.[金额]*2");
            string k1 = bi.InsertForImport(bd.DataEntityID, db.Row(bd, ("名称", "中国"), ("金额", "12.5")), "", new ArrayList(), new ArrayList());
            // A plain Insert on the same entity continues the same counter, giving 0002 after the
            // import's 0001.
            string k2 = bi.Insert(bd.DataEntityID, db.Row(bd, ("名称", "钢板")), "", new ArrayList(), new ArrayList());

            System.Data.DataRow r = Read(bd, k1);
            Assert.Equal("0001", r["编号"]);
            Assert.Equal("ZG", r["简拼"]);
            Assert.Equal("KL", r["五笔"]);
            Assert.Equal("ZHONGGUO", r["全拼"]);
            Assert.Equal("壹拾贰元伍角", r["大写"]);
            Assert.Equal(25m, r["双倍"]);
            Assert.Equal("0002", Read(bd, k2)["编号"]);
        }

        [Fact]
        public void UpdateChangesValuesAndVersion()
        {
            BizData bd = db.Entity("BE53", "T53", "库存", null, "Name:名称:Text", "Qty:数量:Number");
            BizData copy = db.Entity("BE53C", "T53C", "库存副本", null, "Name:名称:Text", "Qty:数量:Number");
            string key = bi.Insert(bd.DataEntityID, db.Row(bd, ("名称", "甲"), ("数量", 5)), "", new ArrayList(), new ArrayList());
            string copyKey = bi.Insert(copy.DataEntityID, db.Row(copy, ("数量", 1)), "", new ArrayList(), new ArrayList());

            // Each successful update raises 修改版本 by one: Update brings it to 1 here, and the next
            // two calls bring it to 3.
            Assert.True(bi.Update(bd, db.Row(bd, ("名称", "乙"), ("数量", 5)), key, new ArrayList(), new ArrayList()));
            System.Data.DataRow r = Read(bd, key);
            Assert.Equal("乙", r["名称"]);
            Assert.Equal(1, r["修改版本"]);
            // UpdateForAdding adds the given quantity to the stored one (5 + 3 = 8).
            // UpdateForBatch then changes only 名称 and leaves 数量 at 8.
            Assert.True(bi.UpdateForAdding(bd, db.Row(bd, ("数量", 3)), key, new ArrayList(), new ArrayList()));
            Assert.True(bi.UpdateForBatch(bd, db.Row(bd, ("名称", "丙")), key, new ArrayList(), new ArrayList()));
            r = Read(bd, key);
            Assert.Equal(("丙", 8m, 3), ((string)r["名称"], (decimal)r["数量"], (int)r["修改版本"]));
            // Copies the source record onto an existing target record. Columns named in the list
            // keep the target's own value, so 名称 becomes 丙 while 数量 stays 1.
            Assert.True(bi.BizEntityCopy("BE53", key, "BE53C", copyKey, new List<string> { "数量" }));
            r = Read(copy, copyKey);
            Assert.Equal(("丙", 1m), ((string)r["名称"], (decimal)r["数量"]));
        }

        [Fact]
        public void MasterDetailUpdateEditsDeletesAndAddsRows()
        {
            BizData m = db.Entity("BE58", "T58M", "采购单", null, "Cust:供应商:Text");
            BizData d = db.Entity("BE58", "T58D", "采购明细", m, "mid:主单:Text", "Item:品名:Text");
            var details = new List<List<List<DataColumn>>> { new List<List<DataColumn>> { db.Row(d, ("品名", "钉")), db.Row(d, ("品名", "锤")) } };
            List<List<Pelleren.DataAccess.DataRow>> keys;
            string key = bi.InsertMultiTable("BE58", db.Row(m, ("供应商", "甲")), details, "", new ArrayList(), new ArrayList(), out keys);
            string k1 = keys[0][0].KeyValue, k2 = keys[0][1].KeyValue;

            // The line carrying 系统主键 k1 is edited in place, and the line without a key is added.
            // The list passed next names the line to delete (k2).
            details = new List<List<List<DataColumn>>> { new List<List<DataColumn>> {
                db.Row(d, ("系统主键", k1), ("主单", key), ("品名", "螺钉")), db.Row(d, ("品名", "锯")) } };
            Assert.True(bi.UpdateMultiTable("BE58", db.Row(m, ("系统主键", key), ("供应商", "乙")), key, details,
                new List<Pelleren.DataAccess.DataRow> { keys[0][1] }, new ArrayList(), new ArrayList(), out keys));
            Assert.Equal("乙", Read(m, key)["供应商"]);
            Assert.Equal("螺钉", Read(d, k1)["品名"]);
            Assert.Empty(bi.GetDataAllColumnName(d, k2).Tables[0].Rows);
            // After the update, the out keys hold exactly one entry, the newly added line, which
            // gets the master key in 主单.
            System.Data.DataRow added = Read(d, keys[0].Single().KeyValue);
            Assert.Equal(("锯", key), ((string)added["品名"], (string)added["主单"]));
        }

        [Fact]
        public void ChecksRejectStaleVersionMissingRecordDuplicateOtherOwnerAndLinkedDetails()
        {
            BizData m = db.Entity("BE54", "T54M", "客户", null, "Name:名称:Text");
            BizData d = db.Entity("BE54", "T54D", "联系人", m, "mid:客户:Text", "Who:姓名:Text");
            var details = new List<List<List<DataColumn>>> { new List<List<DataColumn>> { db.Row(d, ("姓名", "王")) } };
            // Overloads without the out parameter; the second record has no detail lines, which
            // CheckDelete relies on at the end.
            string key = bi.InsertMultiTable("BE54", db.Row(m, ("名称", "甲厂")), details, "", new ArrayList(), new ArrayList());
            string single = bi.InsertMultiTable("BE54", db.Row(m, ("名称", "乙厂")), new List<List<List<DataColumn>>>(), "", new ArrayList(), new ArrayList());
            // A rule whose detail is the Name column makes CheckBizRule refuse a second record
            // with the same 名称.
            db.Sql("insert into Base_BizRule (ID,BizEntityID,DataEntityID,RuleName) values ('R54','BE54',@p0,'客户名称不能重复')", m.DataEntityID);
            db.Sql("insert into Base_BizRuleDetail (RuleID,DataColumnID,DataEntityID) values ('R54',@p0,@p1)",
                new DataColumnManager().GetByCode(m.DataEntityID, "Name").ID, m.DataEntityID);
            // Saving again with the same value still raises the version to 1. That is why
            // CheckUpdate treats version 0 as stale and accepts 1.
            bi.Update(m, db.Row(m, ("名称", "甲厂")), key, new ArrayList(), new ArrayList());

            Assert.Equal("该主记录已经被修改过，本次修改无效！", bi.CheckUpdate("BE54", key, 0));
            Assert.Equal("", bi.CheckUpdate("BE54", key, 1));
            // A key that matches no record gives the deleted message; -1 is passed as the version
            // in that case.
            Assert.Equal("该主记录已经被删除！，本次修改无效！", bi.CheckUpdate("BE54", "nokey", -1));
            // The rule message is prefixed "不符合规则：" and ends with a trailing space.
            Assert.Equal("不符合规则：客户名称不能重复 ", bi.CheckBizRule(m.ID, db.Row(m, ("名称", "甲厂")), EditModes.Append, ""));
            Assert.Equal("", bi.CheckBizRule(m.ID, db.Row(m, ("名称", "丙厂")), EditModes.Append, ""));
            List<DataColumn> edit = db.Row(m, ("名称", "乙厂"));
            DataColumn name = edit.Single(c => c.Name == "名称");
            name.OldValue = "甲厂";
            // In Edit mode on record single (乙厂), keeping its own name 乙厂 passes. Changing it to
            // 甲厂, which another record holds, fails, and a null value passes.
            Assert.Equal("", bi.CheckBizRule(m.ID, edit, EditModes.Edit, single));
            name.Value = "甲厂";
            name.OldValue = "乙厂";
            Assert.Equal("不符合规则：客户名称不能重复 ", bi.CheckBizRule(m.ID, edit, EditModes.Edit, single));
            name.Value = null;
            Assert.Equal("", bi.CheckBizRule(m.ID, edit, EditModes.Edit, single));
            // With both owner flags on, a context whose user is u2 may neither edit nor delete the
            // record created by admin.
            db.Sql("update Base_BizEntity set OnlyOwnerChange=1,OnlyOwnerDelete=1 where ID='BE54'");
            BizInstance clerk = new BizInstance();
            clerk.SetContext(new CurrentContext { UserID = "u2", LoginName = "u2" });
            Assert.Equal("只能由记录创建者 admin 修改！", clerk.CheckUpdate("BE54", key, 1));
            Assert.Equal("只能由记录创建者 admin 删除！", clerk.CheckDelete("BE54", key));
            // This parameter makes CheckDelete look at detail tables. key has the contact 王 and is
            // refused, while single has no lines and passes.
            db.Context.SysPara["CheckSubOnDelete"] = "是";
            Assert.Equal("子表 联系人 中已经存在数据,不可删除,请先删除子表数据!", bi.CheckDelete("BE54", key));
            Assert.Equal("", bi.CheckDelete("BE54", single));
        }

        // The entity's columns shown in its forms (Base_BizColumn), as CopyNode reads them back; a tree if asked.
        BizData Shown(BizData bd, bool tree, int bizClass)
        {
            // Sets the tree flag and business class on the entity, then adds a BizColumn visible
            // in list and card for each data column. CopyNode reads those columns back.
            db.Sql("update Base_DataEntity set IsTree=@p0 where ID=@p1", tree, bd.DataEntityID);
            db.Sql("update Base_BizEntity set BizClass=@p0 where ID=@p1", bizClass, bd.BizEntityID);
            foreach (DataColumn dc in new DataColumnManager().GetAll(bd.DataEntityID))
                new BizColumnManager().Insert(new BizColumn { BizDataID = bd.ID, DataColumnID = dc.ID, VisibleInList = true, VisibleInCard = true });
            return bd;
        }

        [Fact]
        public void CopyNodeCopiesBranchWithItsDetailLines()
        {
            // A branch copied under another node, once plain, once with detail lines.
            BizData plain = Shown(db.Entity("BE46", "T46", "地区", null, "Name:名称:Text"), true, 0);
            string root = bi.Insert(plain.DataEntityID, db.Row(plain, ("名称", "华东")), "", new ArrayList(), new ArrayList());
            string city = bi.Insert(plain.DataEntityID, db.Row(plain, ("名称", "上海")), root, new ArrayList(), new ArrayList());
            bi.Insert(plain.DataEntityID, db.Row(plain, ("名称", "浦东")), city, new ArrayList(), new ArrayList());
            bi.Insert(plain.DataEntityID, db.Row(plain, ("名称", "江苏")), root, new ArrayList(), new ArrayList());
            string to = bi.Insert(plain.DataEntityID, db.Row(plain, ("名称", "华南")), "", new ArrayList(), new ArrayList());
            // Tree keys are the parent key plus a three-digit segment per level. The copy of 华东
            // under to is to+"001", its child 上海 is to+"001001", and so on.
            bi.CopyNode("BE46", root, to);
            // 江苏 follows 上海's child 浦东 and still goes under the copy of 华东
            Assert.Equal(new object[] { "华东", "上海", "浦东", "江苏" },
                new[] { to + "001", to + "001001", to + "001001001", to + "001002" }.Select(k => Read(plain, k)["名称"]));

            // Class 1 on both master and detail makes CopyNode also copy the detail lines. The
            // detail is not a tree.
            BizData m = Shown(db.Entity("BE47", "T47M", "部门", null, "Name:名称:Text"), true, 1);
            BizData d = Shown(db.Entity("BE47", "T47D", "岗位", m, "mid:部门:Text", "Post:岗位:Text"), false, 1);
            var lines = new List<List<List<DataColumn>>> { new List<List<DataColumn>> { db.Row(d, ("岗位", "经理")), db.Row(d, ("岗位", "文员")) } };
            root = bi.InsertMultiTable("BE47", db.Row(m, ("名称", "财务")), lines, "", new ArrayList(), new ArrayList());
            to = bi.InsertMultiTable("BE47", db.Row(m, ("名称", "总部")), new List<List<List<DataColumn>>>(), "", new ArrayList(), new ArrayList());
            bi.CopyNode("BE47", root, to);
            Assert.Equal("财务", Read(m, to + "001")["名称"]);
            // GetSubData fetches the detail lines of the copied node, which keep their order 经理,
            // 文员.
            var posts = bi.GetSubData("BE47", d, to + "001").Tables[0].Rows.Cast<System.Data.DataRow>();
            Assert.Equal(new object[] { "经理", "文员" }, posts.Select(r => r["岗位"]));
        }

        [Fact]
        public void ApprovalSetsApproverAndCancelClearsIt()
        {
            BizData bd = db.Entity("BE55", "T55", "报销", null, "Amt:金额:Number");
            string key = bi.Insert(bd.DataEntityID, db.Row(bd, ("金额", 9)), "", new ArrayList(), new ArrayList());

            // Returns the approval time string that is stored in 审核时间. The assertion treats "" as
            // failure.
            string on = bi.ApproveRecord("BE55", key);
            Assert.NotEqual("", on);
            System.Data.DataRow r = Read(bd, key);
            // Approval writes approver and time and raises the version to 1. Cancelling clears
            // both to "" and raises it to 2.
            Assert.Equal(("admin", on, 1), ((string)r["审核者"], (string)r["审核时间"], (int)r["修改版本"]));
            Assert.True(bi.RecordHasApproved("BE55", key));
            // GetApprover returns the physical column name approveby, not the label.
            Assert.Equal("admin", bi.GetApprover("BE55", key).Tables[0].Rows[0]["approveby"]);
            Assert.True(bi.CancelApproveRecord("BE55", key));
            r = Read(bd, key);
            Assert.Equal(("", "", 2), ((string)r["审核者"], (string)r["审核时间"], (int)r["修改版本"]));
            Assert.False(bi.RecordHasApproved("BE55", key));
        }

        [Fact]
        public void OwnerChangeMovesChosenOrAllOwnRecords()
        {
            BizData bd = db.Entity("BE56", "T56", "合同", null, "Name:名称:Text");
            string k1 = bi.Insert(bd.DataEntityID, db.Row(bd, ("名称", "一")), "", new ArrayList(), new ArrayList());
            string k2 = bi.Insert(bd.DataEntityID, db.Row(bd, ("名称", "二")), "", new ArrayList(), new ArrayList());

            // With a key list, only those records change owner. Without one, every record of the
            // current user moves. By then k1 already belongs to tom, so only k2 goes to jerry. ""
            // means success.
            Assert.Equal("", bi.ChangeCreateBy("BE56", new List<string> { k1 }, "tom"));
            Assert.Equal("", bi.ChangeCreateBy("BE56", "jerry"));
            Assert.Equal("tom", Read(bd, k1)["创建者"]);
            Assert.Equal("jerry", Read(bd, k2)["创建者"]);
        }

        [Fact]
        public void AttachmentIsExportedIntoTheFolder()
        {
            db.Sql("insert into Base_BizAttach (ID,FileName,AttachFile) values ('A57','合同.txt',@p0)", new byte[] { 7, 8, 9 });
            // Writes the stored bytes to the folder under the stored file name and returns the
            // full path. An unknown ID returns "".
            string path = bi.OutputAttachFile("A57", db.Folder);

            Assert.Equal(Path.Combine(db.Folder, "合同.txt"), path);
            Assert.Equal(new byte[] { 7, 8, 9 }, File.ReadAllBytes(path));
            Assert.Equal("", bi.OutputAttachFile("none", db.Folder));
        }

        [Fact]
        public void ClearDocRuleMakesNumbersFollowTheTable()
        {
            BizData bd = db.Entity("BE57", "T57", "入库单", null, "No:单号:Text:Number4");
            string key = bi.Insert(bd.DataEntityID, db.Row(bd), "", new ArrayList(), new ArrayList());
            // The auto-coded 单号 is overwritten by hand with 0007, so the table now holds a higher
            // number than the stored rule.
            Assert.True(bi.Update(bd, db.Row(bd, ("单号", "0007")), key, new ArrayList(), new ArrayList()));

            // After the code rule table is emptied, the next insert gets 0008, one past the
            // highest number in the table rather than the old counter.
            bi.ClearDocRule();
            Assert.Equal(0, DbAccess.Query("select count(*) from Base_DocCodeRule").Tables[0].Rows[0][0]);
            key = bi.Insert(bd.DataEntityID, db.Row(bd), "", new ArrayList(), new ArrayList());
            Assert.Equal("0008", Read(bd, key)["单号"]);
        }

        void Trigger(string id, string beid, string timing, string sql, string rule, string message, bool inUse = true)
        {
            // TriggerName reuses the ID (@p0). With a rule, CheckRuleName is "C"+id and a
            // Base_CheckRules row of that ID holds the expression and message. With a null rule,
            // CheckRuleName is "" and no rule row is written. The later DataEntityID update
            // depends on that "C"+id naming.
            db.Sql("insert into Base_Trigger (ID,BizEntityID,TriggerName,TriggerTiming,SQLExpression,NeedConfirm,CheckRuleName,InUse,CloseCard) values (@p0,@p1,@p0,@p2,@p3,0,@p4,@p5,0)",
                id, beid, timing, sql, rule == null ? "" : "C" + id, inUse);
            if (rule != null) db.Sql("insert into Base_CheckRules (ID,Condition,CheckRuleExpression,Message,DataEntityID) values (@p0,'',@p1,@p2,'')", "C" + id, rule, message);
        }

        [Fact]
        public void TriggersAreListedInUseAndButtonsByRole()
        {
            Trigger("T59a", "BE59", "BeforeSave", "", "1=1", "总是通过");
            Trigger("T59b", "BE59", "AfterSave", "select 1", null, null, false);
            Trigger("T59c", "BE59", "ButtonOnCard", "select 1", null, null);
            db.Sql("insert into Base_TriggerRight (TriggerName,RoleID) values ('T59c','R1')");

            // The one-argument GetTriggers leaves out T59b, which is not in use, and includes the
            // button trigger.
            Assert.Equal(new[] { "T59a", "T59c" }, tm.GetTriggers("BE59").Select(t => t.ID).OrderBy(x => x));
            Trigger t59 = tm.Get("T59a");
            Assert.Equal(("BeforeSave", "1=1", "总是通过"), (t59.TriggerTiming, t59.CheckRuleExpression, t59.Message));
            // Asked by timing, the button trigger is withheld from the fixture's context. It is
            // granted in Base_TriggerRight only to R1, which the clerk holds through its role.
            Assert.Empty(tm.GetTriggers("BE59", "ButtonOnCard"));
            TriggerManager clerk = new TriggerManager();
            clerk.SetContext(new CurrentContext { UserID = "u1", RoleList = new List<Role> { new Role("1", "出纳", "R1") } });
            Assert.Equal("T59c", clerk.GetTriggers("BE59", "ButtonOnCard").Single().ID);
        }

        [Fact]
        public void SaveRulesRejectEmptyRequiredFieldAndBadValueWithTheirMessages()
        {
            BizData bd = db.Entity("BE60", "T60", "产品", null, "Name:名称:Text", "Qty:数量:Number");
            Trigger("T60a", "BE60", "BeforeSave", "", "[产品].[名称]<>''", "名称不能为空");
            Trigger("T60b", "BE60", "BeforeSave", "", "[产品].[数量]<=100", "数量不能超过100");
            var none = new List<List<List<DataColumn>>>();

            // A failed rule returns its message, then "，验证结果：" and the expression with the row's
            // values filled in quoted, e.g. '150'<=100 for a number.
            Assert.Equal("名称不能为空，验证结果：''<>''", tm.BeforeSave("BE60", "", db.Row(bd, ("名称", ""), ("数量", 5)), none));
            Assert.Equal("", tm.BeforeSave("BE60", "", db.Row(bd, ("名称", "钉"), ("数量", 5)), none));
            Assert.Equal("数量不能超过100，验证结果：'150'<=100", tm.BeforeSave("BE60", "", db.Row(bd, ("名称", "钉"), ("数量", 150)), none));
            // BeforeImport with 名称 absent fills it as '' and fails the same rule.
            Assert.Equal("名称不能为空，验证结果：''<>''", tm.BeforeImport("BE60", db.Row(bd, ("数量", 5))));
        }

        [Fact]
        public void EventTriggerSqlRunsAfterSaveAndRuleStopsDelete()
        {
            BizData bd = db.Entity("BE61", "T61", "工单", null, "Qty:数量:Number");
            string key = bi.Insert(bd.DataEntityID, db.Row(bd, ("数量", 1)), "", new ArrayList(), new ArrayList());
            // The trigger SQL runs with @id bound to the record key and works on physical columns
            // (Qty, id, approveby).
            Trigger("T61a", "BE61", "AfterSave", "update T61 set Qty=Qty+10 where id=@id", null, null);
            Trigger("T61b", "BE61", "BeforeDelete", "", "not exists (select 1 from T61 where id=@id and approveby<>'')", "已审核，不能删除");

            Assert.Equal("", tm.AfterSave("BE61", key));
            // AfterSave ran the update once: 1 + 10 = 11.
            Assert.Equal(11m, Read(bd, key)["数量"]);
            Assert.Equal("", tm.BeforeDelete("BE61", key));
            bi.ApproveRecord("BE61", key);
            // After approval, approveby is no longer empty, so the rule fails and its message is
            // returned.
            Assert.Equal("已审核，不能删除", tm.BeforeDelete("BE61", key));
            // One AfterCommit trigger uses a column that does not exist. AfterCommit then returns
            // a non-empty error; the test only checks that it is not "".
            Trigger("T61c", "BE61", "AfterCommit", "update T61 set NoSuchColumn=1 where id=@id", null, null);
            Trigger("T61d", "BE61", "AfterCommit", "update T61 set Qty=Qty+1 where id=@id", null, null);
            Assert.NotEqual("", tm.AfterCommit("BE61", key));
        }

        [Fact]
        public void DeleteRuleOnTheMastersFieldRefusesRemovingItsDetailLine()
        {
            BizData m = db.Entity("BE62", "T62M", "订单", null, "Cust:客户:Text");
            BizData d = db.Entity("BE62", "T62D", "订单明细", m, "mid:主单:Text", "Item:品名:Text");
            var lines = new List<List<List<DataColumn>>> { new List<List<DataColumn>> { db.Row(d, ("品名", "钉")) } };
            List<List<Pelleren.DataAccess.DataRow>> subKeys;
            string key = bi.InsertMultiTable("BE62", db.Row(m, ("客户", "丙厂")), lines, "", new ArrayList(), new ArrayList(), out subKeys);
            // This rule reads the master's field, while T62b always passes and appends "*" to the
            // master's Cust.
            Trigger("T62", "BE62", "BeforeDelete", "", "[订单].[客户]<>'丙厂'", "丙厂的订单不能删明细");
            Trigger("T62b", "BE62", "BeforeDelete", "update T62M set Cust=Cust+'*' where id=@id", "1=1", "");
            // Moving both check rules onto the detail entity makes them apply when a detail line
            // is deleted, through the overload taking the detail entity and line key.
            db.Sql("update Base_CheckRules set DataEntityID=@p0 where ID in ('CT62','CT62b')", d.DataEntityID);

            // Order 丙厂 fails T62's rule, and the message shows the master value filled in.
            Assert.Equal("丙厂的订单不能删明细，验证结果：'丙厂'<>'丙厂'", tm.BeforeDelete("BE62", key, d.DataEntityID, subKeys[0][0].KeyValue));
            // another order's line passes the rule, and the trigger's SQL runs on its order (@id)
            lines = new List<List<List<DataColumn>>> { new List<List<DataColumn>> { db.Row(d, ("品名", "钉")) } };
            key = bi.InsertMultiTable("BE62", db.Row(m, ("客户", "丁厂")), lines, "", new ArrayList(), new ArrayList(), out subKeys);
            Assert.Equal("", tm.BeforeDelete("BE62", key, d.DataEntityID, subKeys[0][0].KeyValue));
            Assert.Equal("丁厂*", Read(m, key)["客户"]);
        }
    }
}
