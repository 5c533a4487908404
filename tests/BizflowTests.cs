/*
 * Drives the business process engine against a database fixture: it seeds one organisation, three
 * roles and four users, builds a purchase-request entity with a process for each test, saves
 * records as the applicant and follows which steps each role sees as they are done, returned,
 * delegated, suspended or ended. The helpers must be called in order: Entity creates the table and
 * columns, Step adds each step, Draw saves the markup that orders the steps, and Record or Start
 * then saves a record and runs the process. Each test uses its own entity code, such as B82 or BP,
 * so records, tasks and messages from different tests stay apart in the shared tables. The user ID
 * table is static and is filled once per fixture.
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
using DataRow = System.Data.DataRow;
using static Pelleren.DataAccess.BizflowActionState;
using static Pelleren.DataAccess.BizflowState;

namespace Backend.Tests
{
    // Business processes: definitions, steps, rights, running a process over records, task lists, reminders.
    public class BizflowTests : IClassFixture<DatabaseFixture>
    {
        /// <summary>
        /// Holds the fixture that was last seeded; xUnit builds a new class instance for every
        /// test, so this check makes the org, roles and users get inserted once per fixture instead
        /// of once per test.
        /// </summary>
        static DatabaseFixture built;
        /// <summary>
        /// Maps each user name to the ID assigned on insert; it is static so tests after the first
        /// still find the IDs filled in during the seeding run.
        /// </summary>
        static readonly Dictionary<string, string> users = new Dictionary<string, string>();
        /// <summary>
        /// Each user has one role: R1 applies, R2 approves, and R3 has two members, which the
        /// countersign and reminder tests rely on.
        /// </summary>
        static readonly Dictionary<string, string> roleOf = new Dictionary<string, string> { ["张三"] = "R1", ["李四"] = "R2", ["王五"] = "R3", ["赵六"] = "R3" };
        readonly DatabaseFixture db;

        // 张三 applies (R1 申请人), 李四 manages (R2 经理), 王五 and 赵六 pay (R3 财务); all of org O1.
        public BizflowTests(DatabaseFixture db)
        {
            this.db = db;
            // Returning here on a fixture seen before skips the inserts, which would otherwise
            // repeat the org, roles and user names.
            if (built == db) return;
            built = db;
            db.AddOrg("001", "O1", "总部");
            foreach (var (role, name) in new[] { ("R1", "申请人"), ("R2", "经理"), ("R3", "财务") })
                db.AddRole(role, role, name);
            foreach (string name in roleOf.Keys)
            {
                // Insert reports only success, so the new user's ID is read back by name on the
                // next line.
                Assert.True(new UserManager().Insert(new User { Name = name, ORG = "O1", Password = "pw" }));
                users[name] = new UserManager().GetByName(name).ID;
                db.AddUserRole(users[name], roleOf[name]);
            }
        }

        static DataTable Query(string sql, params object[] values) => DbAccess.Query(sql, Params(values)).Tables[0];
        static ArrayList Params(object[] values) => new ArrayList(values.Select((v, i) => SqlCommon.CreateDataParameter("p" + i, v)).ToArray());

        /// <summary>
        /// A null name means the fixture's own context, used wherever no particular user matters;
        /// otherwise the named user logs in under O1 with their one role.
        /// </summary>
        CurrentContext User(string name) => name == null ? db.Context : db.Login(users[name], name, "O1", roleOf[name]);

        /// <summary>
        /// A new manager is built on each call, so every call runs with exactly the named user's
        /// context.
        /// </summary>
        BizflowInstanceManager Bim(string user = null) { var m = new BizflowInstanceManager(); m.SetContext(User(user)); return m; }

        // The user wants in-app notices of this kind.
        void Notify(string user, MessageCode code)
        {
            var umm = new UserMessageManager();
            umm.SetContext(db.Context);
            // Only the first delivery flag is set for this code; the start and completion tests
            // then look for the notice in Base_Message.
            Assert.True(umm.SaveUserMessageSet(new UserMessageSet(users[user], code, true, false, false, false)));
        }

        // Business entity be over its table T_be (请购单be: 标题, 金额, 状态), laid out on its form, and a process over it.
        Bizflow Entity(string be)
        {
            var dem = new DataEntityManager();
            dem.SetContext(db.Context);
            // The table is "T_" plus the code and the entity name is "请购单" plus the code, so
            // "[请购单BA].[金额]"-style references in conditions name this entity.
            string de = dem.Insert(new DataEntity(null, "T_" + be, "请购单" + be, true, EntityClasses.BizEntity, false, null, false, false, "", ""), "");
            // Three user columns of up to 50 characters; the tests find their IDs by these display
            // names through Col.
            foreach (var (code, name, type) in new[] { ("Title", "标题", DataTypes.Text), ("Amount", "金额", DataTypes.Number), ("State", "状态", DataTypes.Text) })
                Assert.True(new DataColumnManager().Insert(new DataColumn { DataEntityID = de, Code = code, Name = name, DataType = type, MaxLength = 50, DisplayName = name }));
            // The business entity row is written straight into the table with IgnoreSecurity set
            // to 1.
            db.Sql("insert into Base_BizEntity (ID,BizEntityName,IgnoreSecurity,BizClass) values (@p0,@p1,1,0)", be, "请购单" + be);
            // The primary business data gets ID code + "D"; the columns below attach to it, and
            // GetPrimaryEntity(code) later resolves it.
            db.Sql("insert into Base_BizData (ID,BizEntityID,DataEntityID,IsPrimary) values (@p0,@p1,@p2,1)", be + "D", be, de);
            // Every column returned for the entity is made visible in both list and card; Insert
            // returns the new ID, and an empty string counts as a failure.
            foreach (DataColumn c in new DataColumnManager().GetAll(de))
                Assert.NotEqual("", new BizColumnManager().Insert(new BizColumn { BizDataID = be + "D", DataColumnID = c.ID, VisibleInCard = true, VisibleInList = true }));
            // The last argument names the title column in [entity].[column] form; the state test
            // expects the instance description to equal the record's title.
            var flow = new Bizflow(null, "F" + be, "请购流程" + be, true, "", "", be, de, EntityClasses.BizflowModel, "", "[请购单" + be + "].[标题]");
            // The generated ID is stored back on the object because Step, Draw and all later
            // lookups use flow.ID.
            flow.ID = new BizflowManager().Insert(flow, "");
            return flow;
        }

        /// <summary>
        /// Single throws unless exactly one column of the primary entity has that name.
        /// </summary>
        static string Col(string be, string name) => new DataColumnManager().GetAll(new BizDataManager().GetPrimaryEntity(be).DataEntityID).Single(c => c.Name == name).ID;

        static void Step(Bizflow flow, string name, string role, Action<BizflowAction> more = null)
        {
            // Every collection starts empty rather than null so Insert and the callback can add to
            // it; the class defaults to Single.
            var a = new BizflowAction { BizflowID = flow.ID, Name = name, ActionClassID = BizflowActionClass.Single, BizEntityID = flow.BizEntityID, DataEntityID = flow.DataEntityID,
                RoleID = new List<string>(), BizflowOutput = new List<BizflowOutput>(), BizflowActoinInputs = new List<BizflowActionInput>(),
                BizflowActionRights = new List<BizflowActionRight>(), AllowReturns = new List<string>() };
            // A null role leaves the list empty; the parallel test's branch steps are added this
            // way.
            if (role != null) a.RoleID.Add(role);
            // The callback runs after the defaults, so it can override any of them, such as the
            // action class.
            more?.Invoke(a);
            Assert.True(new BizflowActionManager().Insert(a));
        }

        // The designer's markup: a sequence of steps, branches as IfElseActivity.
        static string Xoml(string body) => "<SequentialWorkflowActivity xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/workflow\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\""
            + " xmlns:ns0=\"clr-namespace:Pelleren.SqlServer;Assembly=Pelleren.SqlServer\">" + body + "</SequentialWorkflowActivity>";
        /// <summary>
        /// Each x:Name is paired with a step inserted under the same Name, so markup and step
        /// definitions must use identical names.
        /// </summary>
        static string Node(string name) => "<ns0:流程节点 x:Name=\"" + name + "\" />";
        /// <summary>
        /// The parallel test pairs names here with steps too: the IfElse named 会审 with a ParaBranch
        /// step and the branch named 大额 with a step holding a TransferCondition.
        /// </summary>
        static string Branches(string name, params (string Name, string Body)[] branches) => "<IfElseActivity x:Name=\"" + name + "\">"
            + string.Concat(branches.Select(b => "<IfElseBranchActivity x:Name=\"" + b.Name + "\">" + b.Body + "</IfElseBranchActivity>")) + "</IfElseActivity>";
        /// <summary>
        /// The markup is also assigned to flow.Xoml, so the copy test can compare the copy's stored
        /// markup against it.
        /// </summary>
        static void Draw(Bizflow flow, string body) => Assert.True(new BizflowManager().SaveXoml(flow.Xoml = Xoml(body), flow.ID));

        // The first step 填单 (R1) starts the process when a record is saved.
        static void Head(Bizflow flow) => Step(flow, "填单", "R1", a => { a.ActionClassID = BizflowActionClass.Head; a.AutoComplete = true; a.CanStart = true; });

        // 填单 → 审批 (R2, sets 状态 to 已批) → 付款 (R3).
        Bizflow Standard(string be, Action<BizflowAction> pay = null)
        {
            Bizflow flow = Entity(be);
            Head(flow);
            // The approval output writes 已批 into 状态, which the completion test reads back from the
            // table's State column.
            Step(flow, "审批", "R2", a => a.BizflowOutput.Add(new BizflowOutput { BizEntityID = be, DataColumnID = Col(be, "状态"), Value = "已批", ContextValue = "" }));
            // A null callback leaves the payment step with Step's defaults.
            Step(flow, "付款", "R3", pay);
            // Markup order decides the step order, so 填单 comes first and 付款 last.
            Draw(flow, Node("填单") + Node("审批") + Node("付款"));
            return flow;
        }

        // 张三 saves a record.
        string Record(string be, string title, decimal amount)
        {
            var bi = new BizInstance();
            // Every record is created by the applicant, the R1 user.
            bi.SetContext(User("张三"));
            BizData bd = new BizDataManager().GetPrimaryEntity(be);
            // System columns are left out, so only the three user columns are filled.
            List<DataColumn> cols = new DataColumnManager().GetAll(bd.DataEntityID).Where(c => !c.SysColumn).ToList();
            // Value is the title for 标题, the amount for 金额 and "" for the rest, and Text is its
            // string form; an amount of 5000 gives Text "5000".
            foreach (DataColumn c in cols) c.Text = (c.Value = c.Name == "标题" ? title : c.Name == "金额" ? amount : "").ToString();
            string key = bi.Insert(bd.DataEntityID, cols, "", new ArrayList(), new ArrayList());
            // An empty key means the insert failed.
            Assert.NotEqual("", key);
            return key;
        }

        /// <summary>
        /// Bundles the entity code, the record key and the process instance ID that the task
        /// helpers filter on.
        /// </summary>
        record Run(string Be, string Key, string Inst);

        // The front end runs the processes over a record once it is saved.
        Run Start(string be, string title = "买电脑", decimal amount = 5000)
        {
            string key = Record(be, title, amount);
            // Starting must report Running; the out value is the instance ID later used to pick
            // out this run's tasks.
            Assert.Equal(Running, Bim("张三").processBizflow(be, key, out string inst));
            return new Run(be, key, inst);
        }

        /// <summary>
        /// Keeps only the run's own instance, so tasks for other records of the same entity don't
        /// leak in.
        /// </summary>
        IEnumerable<ProcessingBizflow> Tasks(string user, Run r) => Bim(user).GetAllProcessingBizflow().Where(t => t.BizflowInstanceID == r.Inst);
        /// <summary>
        /// Pending step names joined by commas; an empty string means the user has nothing pending
        /// on that instance.
        /// </summary>
        string Steps(string user, Run r) => string.Join(",", Tasks(user, r).Select(t => t.BizflowActionName));
        /// <summary>
        /// Single throws unless the user holds exactly one pending task with that step name; by
        /// default the step is completed with 同意 and no return target.
        /// </summary>
        BizflowState Do(string user, string step, Run r, BizflowActionState state = Successful, string result = "同意", string back = "")
            => Bim(user).ProcessAction(Tasks(user, r).Single(t => t.BizflowActionName == step), state, result, r.Be, r.Key, back);

        [Fact]
        public void ProcessDefinitionIsCheckedSavedCopiedAndDeleted()
        {
            var bm = new BizflowManager();
            Bizflow New(string code, string name) => new Bizflow(null, code, name, true, "2026-01-01", "2026-12-31", "", "", EntityClasses.BizflowModel, "", "");
            string folder = bm.Insert(New("G78", "采购类"), "");
            Bizflow flow = New("F78", "采购流程");
            Assert.Equal("", bm.CheckAdd(flow));
            // The flow is inserted under the folder, and the next asserts expect its ID to begin
            // with the folder ID and the folder to stop being a leaf.
            flow.ID = bm.Insert(flow, folder);
            Assert.StartsWith(folder, flow.ID);
            Assert.False(bm.Get(folder).IsBottom);
            // A duplicate code or an empty name is reported as a message string from CheckAdd, not
            // thrown.
            Assert.Equal("业务流编码不能重复!", bm.CheckAdd(New("F78", "别的流程")));
            Assert.Equal("业务流名称不可为空！", bm.CheckAdd(New("F79", "")));
            flow.Name = "采购流程二";
            Assert.Equal("", bm.CheckUpdate(flow));
            Assert.True(bm.Update(flow));
            Assert.Equal("采购流程二", bm.Get(flow.ID).Name);
            Bizflow renamed = bm.Get(folder);
            renamed.Name = "采购流程二";
            // Giving the folder the flow's new name is refused, so names are checked against
            // folders and flows alike.
            Assert.Equal("业务流名称不能重复!", bm.CheckUpdate(renamed));

            Draw(flow, Node("填单"));
            Step(flow, "填单", "R1");
            Assert.True(bm.SaveBizflowVar(flow.ID, new List<BizflowVar> { new BizflowVar { BizflowID = flow.ID, BizEntityID = "E", DataEntityID = "D", DataColumnID = "C", SingleValue = 5 } }));
            // The variable saved with SingleValue 5 reads back from the table as the string "5".
            Assert.Equal("5", Query("select SingleValue from WF_BizflowVar where BizflowID=@p0", flow.ID).Rows[0][0]);
            // CheckDelete only reports; Delete below is called anyway and is expected to remove
            // the flow together with its steps.
            Assert.Equal("该业务流已经定义了节点，不能删除，请先删除各个节点！", bm.CheckDelete(flow.ID));

            string copy = bm.Insert(New("F78C", "采购流程副本"), folder);
            // Copying into an empty definition brings across both the markup and the steps with
            // their roles.
            Assert.True(bm.Copy(flow.ID, copy));
            Assert.Equal(flow.Xoml, bm.Get(copy).Xoml);
            Assert.Equal("R1", new BizflowActionManager().GetAll(copy).Single().RoleID.Single());

            Assert.True(bm.Delete(flow.ID));
            Assert.Null(bm.Get(flow.ID));
            Assert.Empty(new BizflowActionManager().GetAll(flow.ID));
            Assert.NotNull(bm.Get(copy));
        }

        [Fact]
        public void DefinitionsAreFoundByEntityAndTreeAndTheMarkupGivesFirstAndLastStep()
        {
            Bizflow flow = Standard("B79");
            var bm = new BizflowManager();
            // A child is inserted under the standard flow so the tree queries have exactly one
            // child to find.
            string child = bm.Insert(new Bizflow(null, "F79C", "子流程", true, "", "", "", "", EntityClasses.BizflowModel, "", ""), flow.ID);
            Assert.Equal(flow.ID, bm.GetBizflowFromBizEntity("B79").ID);
            Assert.Equal("请购流程B79", bm.GetBizflowsFromBizEntity("B79").Single().Name);
            Assert.Contains(bm.GetAll(), f => f.ID == flow.ID);
            Assert.Equal(child, bm.GetChild(flow.ID).Single().ID);
            Assert.Equal(child, bm.GetChild(bm.GetAllView(), flow.ID).Single().ID);
            Assert.True(bm.HasChild(flow.ID));
            Assert.False(bm.HasChild(child));
            Assert.Equal("请购单B79", bm.GetAllBizEntity(flow.ID).Single().Name);

            Bizflow read = bm.Get(flow.ID);
            Assert.Equal("填单", bm.GetFirstAction(read).Name);
            Assert.Equal("付款", bm.GetLastAction(read).Name);
            Assert.Equal(new BizflowActionManager().Get(flow.ID, "填单").ID, bm.GetFirstActionID(read));
            // True because Head marks the first step AutoComplete.
            Assert.True(bm.FirstActionAutoComplete(read, "B79"));
        }

        [Fact]
        public void StepKeepsRolesOutputsInputsRightsOperatorsAndReturns()
        {
            Bizflow flow = Entity("B80");
            var am = new BizflowActionManager();
            // A step with no role is rejected with a message.
            Assert.Equal("至少选择一个参与者！", am.CheckAdd(new BizflowAction { BizflowID = flow.ID, Name = "审批", ActionClassID = BizflowActionClass.Normal }));
            string title = Col("B80", "标题");
            Step(flow, "审批", "R2", a =>
            {
                a.ActionTimeLimit = 8;
                a.BizflowOutput.Add(new BizflowOutput { BizEntityID = "B80", DataColumnID = Col("B80", "状态"), Value = "已批", ContextValue = "" });
                a.BizflowActoinInputs.Add(new BizflowActionInput { DataColumnID = title, FromConstant = "默认标题" });
                a.BizflowActionRights.Add(new BizflowActionRight { DataEntityID = flow.DataEntityID, DataColumnID = Col("B80", "金额"), AllowRead = true });
                a.OperatorIDFroms = new List<BizflowAction.OperatorIDFrom> { new BizflowAction.OperatorIDFrom { BizEntityID = "B80", DataColumnID = title } };
                a.AllowReturns.Add("填单");
            });
            // A second step with the same name in one flow is rejected.
            Assert.Equal("审批 已经存在！", am.CheckAdd(new BizflowAction { BizflowID = flow.ID, Name = "审批", ActionClassID = BizflowActionClass.Single }));

            BizflowAction got = am.GetAll(flow.ID).Single();
            BizflowActionRight right = got.BizflowActionRights.Single();
            Assert.Equal((8m, "R2", "状态", (object)"已批", "默认标题"), (got.ActionTimeLimit, got.RoleID.Single(), got.BizflowOutput[0].Name, got.BizflowOutput[0].Value, got.BizflowActoinInputs[0].FromConstant));
            Assert.Equal(("金额", true, false, title, "填单"), (right.DataColumnName, right.AllowRead, right.AllowWrite, got.OperatorIDFroms.Single().DataColumnID, got.AllowReturns.Single()));
            // GetSimple leaves outputs null, while GetAll above loads them.
            Assert.Null(am.GetSimple(got.ID).BizflowOutput);

            got.Description = "经理审批";
            got.RoleID.Add("R3");
            got.AllowReturns.Clear();
            Assert.Equal("", am.CheckUpdate(got, "审批"));
            Assert.True(am.Update(got));
            // After the update the description is set, two roles are kept and the return list is
            // empty.
            Assert.Equal(("经理审批", 2, 0), (am.Get(got.ID).Description, am.Get(got.ID).RoleID.Count, am.Get(got.ID).AllowReturns.Count));

            Draw(flow, Node("审批"));
            string key = Record("B80", "买纸", 20);
            // The record is put straight at 审批, leaving an open item there, so the delete check
            // below refuses until the instance is removed.
            Bim().CommitRowToAction("B80", key, flow, "审批");
            Assert.Equal("该节点下有未处理的单据，不能删除该节点！", am.CheckDelete(flow.ID, "审批"));
            Bim().DeleteBizflowInstance(Bim().GetBizflowInstanceID(flow.ID, "B80", key));
            Assert.Equal("", am.CheckDelete(flow.ID, "审批"));
            Assert.True(am.Delete(flow.ID, "审批"));
            Assert.Null(am.Get(got.ID));
            Assert.Empty(Query("select * from WF_BizflowActionRole where BizflowActionID=@p0", got.ID).Rows);
            // the next step takes the freed id and none of the deleted step's operators
            Step(flow, "复核", "R2");
            BizflowAction next = am.GetAll(flow.ID).Single();
            Assert.Equal(got.ID, next.ID);
            Assert.Null(next.OperatorIDFroms);
        }

        [Fact]
        public void OwnerAndViewerRightsFollowTheUsersRoles()
        {
            // BizIsUseBizflow
            Bizflow flow = Entity("B81");
            Step(flow, "审批", "R2");
            var rm = new BizflowRightManager();
            rm.SetContext(db.Context);
            Assert.True(rm.Insert(new BizflowRight { BizflowID = flow.ID, RoleID = "R2", Owner = true }));
            Assert.True(rm.Insert(new BizflowRight { BizflowID = flow.ID, RoleID = "R3", Owner = true }));
            Assert.True(rm.Insert(new BizflowRight { BizflowID = flow.ID, RoleID = "R3", Viewer = true }));
            // R3 was inserted as owner and then as viewer, yet is listed as viewer only; R1, never
            // inserted, is listed with both flags false.
            Assert.Equal(new[] { "R1:False:False", "R2:True:False", "R3:False:True" }, rm.GetAll(flow.ID).Select(r => r.RoleID + ":" + r.Owner + ":" + r.Viewer).OrderBy(s => s));

            BizflowRightManager As(string user) { var m = new BizflowRightManager(); m.SetContext(User(user)); return m; }
            Assert.Equal((true, false), (As("李四").IsOwner(flow.ID), As("李四").IsViewer(flow.ID)));
            Assert.Equal((false, true), (As("王五").IsOwner(flow.ID), As("王五").IsViewer(flow.ID)));
            // The owning R2 user sees the entity as using a process, and the applicant, with no
            // right row, does not.
            Assert.True(Bim("李四").BizIsUseBizflow("B81"));
            Assert.False(Bim("张三").BizIsUseBizflow("B81"));
        }

        [Fact]
        public void SavedRecordStartsTheProcessAtTheNextStepOfItsRole()
        {
            Bizflow flow = Standard("B82");
            // Only the manager asks for task notices, so the notice row is looked up for that
            // user.
            Notify("李四", MessageCode.待办消息);
            Run r = Start("B82");
            // The head step completes itself on start, so the record lands at 审批, which only the
            // R2 user sees.
            Assert.Equal("审批", Steps("李四", r));
            Assert.Equal("", Steps("王五", r));
            Assert.Equal("任务待处理：买电脑", Query("select Description from Base_Message where BizEntityID='B82' and KeyValue=@p0 and UserID=@p1", r.Key, users["李四"]).Rows[0][0]);
            Assert.True(Bim().RowHasCommitted("B82", r.Key));
            Bim("张三").processBizflow("B82", r.Key, out string again);
            // Starting again for the same record gives an empty instance ID, so a record is not
            // started twice.
            Assert.Equal("", again);

            string second = Record("B82", "买桌子", 300), third = Record("B82", "买椅子", 200);
            Assert.False(Bim().RowHasCommitted("B82", second));
            // CommitRow starts an unstarted record at the step after the head; CommitRowToAction
            // below puts another straight at 付款.
            Assert.True(Bim("张三").CommitRow("B82", second, flow));
            Assert.True(Bim("李四").CommitRowToAction("B82", third, flow, "付款"));
            // Lists "description:step" for every pending task of the user on one record key.
            string Pending(string user, string key) => string.Join(",", Bim(user).GetAllProcessingBizflow().Where(t => t.BizEntityID == "B82" && t.RowID == key).Select(t => t.MessageDesc + ":" + t.BizflowActionName));
            Assert.Equal("买桌子:审批", Pending("李四", second));
            Assert.Equal("买椅子:付款", Pending("王五", third));
        }

        [Fact]
        public void CompletedStepsWriteTheirOutputUndoAndEndTheProcess()
        {
            Standard("B83");
            Notify("张三", MessageCode.流程消息);
            Run r = Start("B83");
            Assert.Equal(Running, Do("李四", "审批", r));
            // Completing 审批 writes its output into the record's State column.
            Assert.Equal("已批", Query("select State from T_B83 where id=@p0", r.Key).Rows[0][0]);
            Assert.StartsWith("流程消息：买电脑 \r\n任务摘要：同意", (string)Query("select Description from Base_Message where BizEntityID='B83' and UserID=@p0", users["张三"]).Rows[0][0]);
            Assert.Equal("", Steps("李四", r));
            Assert.Equal("付款", Steps("王五", r));

            ProcessingBizflow Handled() => Bim("李四").GetAllProcessedBizflow().First(t => t.BizflowInstanceID == r.Inst);
            // An empty result means the undo worked: the task returns to the manager and leaves
            // the payers' lists.
            Assert.Equal("", Bim("李四").UnProcessAction(Handled(), "B83", r.Key));
            Assert.Equal("审批", Steps("李四", r));
            Assert.Equal("", Steps("王五", r));

            Do("李四", "审批", r);
            System.Threading.Thread.Sleep(1000);
            Assert.Equal(Complete, Do("王五", "付款", r));
            Assert.Equal(Complete, Bim().GetBizflowState(r.Inst));
            // Once the process has completed, undoing the earlier approval is refused with a
            // message.
            Assert.Equal("流程已经有后续处理，不可撤消!", Bim("李四").UnProcessAction(Handled(), "B83", r.Key));
        }

        [Fact]
        public void TaskListsShowPendingDeliveredAndHandledSteps()
        {
            Standard("B84");
            Run r = Start("B84"), r2 = Start("B84", "买键盘");
            Assert.Equal(2, Bim("李四").GetAllProcessingBizflow(10).Count(t => t.BizEntityID == "B84"));
            // This overload takes a SQL condition written against alias a.
            Assert.Equal("买键盘", Bim("李四").GetAllProcessingBizflow("a.bizentityid='B84' and a.rowid='" + r2.Key + "'").Single().MessageDesc);
            ProcessingBizflowAction action = Bim("李四").GetAllProcessingBizflowAction().Single(a => a.BizflowInstanceID == r.Inst);
            Assert.Equal("审批", Bim().GetProcessingBizflow(action.ID).BizflowActionName);

            ProcessingBizflow pw = Tasks("李四", r2).Single();
            // A status set on a task shows up in the next listing.
            Bim("李四").SetProcessingStatus(pw.BizflowInstanceDetailID, "已读");
            Assert.Equal("已读", Tasks("李四", r2).Single().Status);
            pw.OperatorID = users["王五"];
            // Suspended with OperatorID set to another user hands the task over; DeliverBy then
            // records who passed it on.
            Bim("李四").ProcessAction(pw, Suspended, "请王五代审", "B84", r2.Key);
            Assert.Equal("", Steps("李四", r2));
            ProcessingBizflow delivered = Tasks("王五", r2).Single();
            Assert.Equal(("审批", users["李四"]), (delivered.BizflowActionName, delivered.DeliverBy));

            Assert.Equal(Suspended, Bim("李四").GetAllProcessedBizflow().Single(t => t.BizflowInstanceID == r2.Inst).ActionState);
            // The handled-task page is filtered by instance ID; the total is 1 and 处理意见 carries
            // the note given when handing over.
            DataSet page = Bim("李四").GetProccessed("B84", "a.id='" + r2.Inst + "'", "", 10, 1, out int total, out _);
            Assert.Equal((1, (object)"请王五代审"), (total, page.Tables[0].Rows[0]["处理意见"]));
        }

        [Fact]
        public void StateAndHistoryFollowTheInstance()
        {
            Bizflow flow = Standard("B85");
            Run r = Start("B85");
            var bim = Bim();
            // Expected Undefined, the same state the pending 审批 detail carries below.
            Assert.Equal(Undefined, bim.GetBizflowState(flow.ID, "B85", r.Key));
            // The out flag says whether the calling user holds the pending step: true for the R2
            // user, false for an R3 user.
            Assert.Equal(Undefined, Bim("李四").GetBizflowState(flow.ID, "B85", r.Key, out bool mine));
            Assert.True(mine);
            Bim("王五").GetBizflowState(flow.ID, "B85", r.Key, out mine);
            Assert.False(mine);
            Assert.Equal(r.Key, bim.GetBizflowStates(flow.ID, "B85", "'" + r.Key + "'").Tables[0].Rows[0]["rowid"]);
            Assert.Equal(r.Inst, bim.GetBizflowInstanceID(flow.ID, "B85", r.Key));
            Assert.True(bim.BizflowHasInstance(flow.ID));

            BizflowInstance bi = bim.GetBizflowInstance(flow.ID, "B85", r.Key);
            Assert.Equal(("请购流程B85", "买电脑"), (bi.Name, bi.Description));
            // The head step is listed as done by the applicant and the pending step has no
            // operator yet.
            Assert.Equal(new[] { "填单:张三:Successful", "审批::Undefined" }, bi.BizflowInstanceDetail.Select(d => d.Name + ":" + d.OperatorName + ":" + d.BizflowActionState));
            Assert.Equal(r.Key, bim.GetBizflowInstance(r.Inst).RowID);
            Assert.Equal("审批", bim.GetBizflowInstanceDetail(bi.BizflowInstanceDetail[1].ID).Name);
            Assert.Contains("张三 处理：业务流程开始", bim.GetBizflowResult(r.Inst));
            Assert.Equal(users["张三"], bim.GetBizflowInitiator(Tasks("李四", r).Single()));
        }

        [Fact]
        public void SuspendResumeTerminateAbortAndDeleteInstances()
        {
            Standard("B86");
            Run r = Start("B86");
            // A suspended instance shows no tasks until it is resumed.
            Assert.True(Bim().SuspendBizflow(r.Inst));
            Assert.Equal(Suspend, Bim().GetBizflowState(r.Inst));
            Assert.Equal("", Steps("李四", r));
            Assert.True(Bim().UnSuspendBizflow(r.Inst));
            Assert.Equal("审批", Steps("李四", r));

            Bim().AbortBizflowIntance(r.Inst);
            Assert.Equal(Terminate, Bim().GetBizflowState(r.Inst));
            Assert.Equal("", Steps("李四", r));
            // After the abort the record no longer counts as committed, so Start below can run the
            // process on a new record of the same entity.
            Assert.False(Bim().RowHasCommitted("B86", r.Key));

            Run r2 = Start("B86");
            // Ending a step as Terminated needs a reason; an empty one throws with this message.
            Assert.Equal("必须填入中止原因", Assert.Throws<Exception>(() => Do("李四", "审批", r2, Terminated, "")).Message);
            Assert.Equal(Terminate, Do("李四", "审批", r2, Terminated, "不买了"));
            Assert.Equal(Terminate, Bim().GetBizflowState(r2.Inst));
            Assert.True(Bim().DeleteBizflowInstance(r2.Inst));
            Assert.Empty(Query("select * from WF_BizflowInstanceDetail where BizflowInstanceID=@p0", r2.Inst).Rows);
        }

        [Fact]
        public void OverdueStepQueuesOneReminderEachAndHurryReachesItsRole()
        {
            // With the start moved back 7 hours below, a limit of 8 and an alert window of 2 put
            // the open payment step inside its alert window.
            Standard("B87", a => { a.ActionTimeLimit = 8; a.AlertTimeLimit = 2; a.TimeLimitSendIM = true; a.TimeLimitSendMail = true; });
            Run r = Start("B87");
            Do("李四", "审批", r);
            int Queued(string title) => Query("select * from MSG_MessageSend where Title=@p0", title).Rows.Count;
            // 赵六 also stands in for 张三, so the reminders read delegated tasks too.
            db.Sql("insert into Base_RoleAccredit (ID,FromUserID,ToUserID,StartDate,IsActivity) values ('A87',@p0,@p1,'2000-01-01',1)", users["张三"], users["赵六"]);
            Bim().CheckProcessingBizflow();
            // Nothing is queued before the start time is moved back.
            Assert.Equal(0, Queued("待处理任务将超期通知"));

            // Only open details, state 0, are moved back.
            db.Sql("update WF_BizflowInstanceDetail set StartDate=@p0 where BizflowInstanceID=@p1 and BizflowActionState=0", DateTime.Now.AddHours(-7).ToString("yyyy-MM-dd HH:mm:ss"), r.Inst);
            Bim().CheckProcessingBizflow();
            Bim().CheckProcessingBizflow();
            // Two checks still leave 4 queued sends and 2 in-app notices, so a repeat check does
            // not queue the same reminder again; 4 fits two R3 users times IM and mail.
            Assert.Equal(4, Queued("待处理任务将超期通知"));
            Assert.Equal(2, Query("select * from Base_Message where BizEntityID='B87' and Description like '审批任务将超期通知%'").Rows.Count);

            // under organisation security only a record created in the payer's organisation is reminded of
            Standard("B87O", a => { a.ActionTimeLimit = 8; a.AlertTimeLimit = 2; a.TimeLimitSendIM = true; });
            Run o = Start("B87O"), mine = Start("B87O", "打印机", 900);
            Do("李四", "审批", o);
            Do("李四", "审批", mine);
            db.Sql("update T_B87O set CreateBy='外人' where ID=@p0", o.Key);
            // Changing one record's creator and giving R3 organisation security leaves only the
            // other record reminded, once per R3 user.
            db.Sql("insert into Base_RoleRight (ID,RoleID,BizEntityID,OrgSecurity) values ('RR87','R3','B87O',1)");
            db.Sql("update WF_BizflowInstanceDetail set StartDate=@p0 where BizflowInstanceID in (@p1,@p2) and BizflowActionState=0", DateTime.Now.AddHours(-7).ToString("yyyy-MM-dd HH:mm:ss"), o.Inst, mine.Inst);
            Bim().CheckProcessingBizflow();
            Assert.Equal(new[] { mine.Key, mine.Key }, Query("select KeyValue from Base_Message where BizEntityID='B87O' and Description like '审批任务将超期通知%'").Rows.Cast<DataRow>().Select(r => r[0]));

            var bim = Bim("李四");
            // With no user list the hurry goes to the step's role, listed by role name; the next
            // call sends to the named user by mail only.
            bim.SendHurryInfo(new BizflowHurryInfo { BizflowInstanceID = r.Inst, SendBy = "李四", SendOn = "2026-05-01", IsIM = true, IsSMS = true });
            bim.SendHurryInfo(new BizflowHurryInfo { BizflowInstanceID = r.Inst, SendBy = "李四", SendOn = "2026-05-02", IsMail = true }, new List<User> { new UserManager().GetByName("赵六") });
            // Three sends are expected from the two calls: IM and SMS from the first and mail from
            // the second.
            Assert.Equal(3, Queued("待处理任务催办通知"));
            Assert.Equal(new[] { "财务:True:False", "赵六:False:True" }, bim.GetHurryInfo(r.Inst).OrderBy(h => h.SendOn).Select(h => h.ReceiveBy.Trim() + ":" + h.IsIM + ":" + h.IsMail));
        }

        [Fact]
        public void CommentsAreAddedListedAndDeleted()
        {
            Standard("B88");
            string inst = Start("B88").Inst;
            var bim = Bim("李四");
            Assert.True(bim.InsertBizflowMessage(inst, "请补充报价单", users["李四"]));
            DataRow row = bim.GetBizflowMessage(inst).Tables[0].Rows.Cast<DataRow>().Single();
            Assert.Equal(("请补充报价单", "李四"), (row["留言内容"], row["留言人"]));
            Assert.EndsWith("李四 留言：请补充报价单", bim.GetMessage(inst));
            // Deleting by the row's id empties the instance's message text.
            Assert.True(bim.DeleteBizflowMessage(row["id"].ToString()));
            Assert.Equal("", bim.GetMessage(inst));
            // an instance or user ID with a quote is stored as given
            Assert.True(bim.InsertBizflowMessage("B'88", "看", "u'88"));
            Assert.Single(Query("select * from wf_bizflowinstancemessage where bizflowinstanceid=@p0 and userid=@p1", "B'88", "u'88").Rows);
        }

        [Fact]
        public void StatisticsCoverCompletedInstances()
        {
            Standard("B89");
            Run r = Start("B89");
            Do("李四", "审批", r);
            // This second instance never finishes, and the instance page below counts only 1, the
            // finished one.
            Start("B89", "没走完");
            Do("王五", "付款", r);
            DataTable stats = Bim().GetActionStatistics("d.bizflowname='请购流程B89'").Tables[0];
            // The statistics rows list each step name and each user who handled one.
            Assert.Equal(new[] { "付款", "审批", "填单", "张三", "李四", "王五" }.OrderBy(s => s), stats.Rows.Cast<DataRow>().Select(x => x[0].ToString()).OrderBy(s => s));
            DataSet page = Bim().GetBizflowInstance("B89", "c.bizflowname='请购流程B89'", "", 10, 1, out int total, out _);
            Assert.Equal((1, (object)"买电脑"), (total, page.Tables[0].Rows[0]["流程实例"]));
        }

        [Fact]
        public void BranchesRunInParallelAndJoinOrFollowTheirCondition()
        {
            Bizflow flow = Entity("BP");
            Head(flow);
            // 会审 and 大额 have no role: 会审 marks the parallel branch and 大额 carries the amount
            // condition.
            Step(flow, "会审", null, a => a.ParaBranch = true);
            Step(flow, "大额", null, a => a.TransferCondition = "[请购单BP].[金额]>1000");
            Step(flow, "财务审", "R3");
            Step(flow, "经理审", "R2");
            Step(flow, "总经理审", "R2");
            Step(flow, "归档", "R1");
            // 大额 records go to 总经理审, the others to 财务审 and 经理审 side by side; both lines end at 归档.
            Draw(flow, Node("填单") + Branches("分流", ("大额", Node("总经理审")), ("小额", Branches("会审", ("财务线", Node("财务审")), ("经理线", Node("经理审")))))
                + Node("归档"));
            // 90000 is over 1000 and takes the 大额 branch; 10 takes the parallel branch.
            Run big = Start("BP", "买车", 90000), r = Start("BP", "买笔", 10);
            Assert.Equal("总经理审", Steps("李四", big));
            Assert.Equal("", Steps("王五", big));
            Do("李四", "总经理审", big);
            Assert.Equal("归档", Steps("张三", big));

            Assert.Equal("财务审", Steps("王五", r));
            Assert.Equal("经理审", Steps("李四", r));
            Do("王五", "财务审", r);
            // 归档 stays hidden after one parallel line finishes and appears only once both are
            // done.
            Assert.Equal("", Steps("张三", r));
            Do("李四", "经理审", r);
            Assert.Equal("归档", Steps("张三", r));

            // 财务审 sent back to 填单 comes again to 王五 once 经理审 is done, numbered after the instance's other steps.
            Run back = Start("BP", "买纸", 20);
            // The payer returns the step to 填单 with a reason before the manager finishes the other
            // line.
            Do("王五", "财务审", back, Unsuccessful, "报价不全", "填单");
            Do("李四", "经理审", back);
            Assert.Equal(Query("select max(id) from wf_Bizflowinstancedetail where bizflowinstanceid=@p0", back.Inst).Rows[0][0], Tasks("王五", back).Single().BizflowInstanceDetailID);
        }

        [Fact]
        public void CountersignStepWaitsForEveryMemberAndLeavesHandledOnesOut()
        {
            // As Normal, the payment step needs every R3 member: the first payer's action keeps
            // the process Running and only the other payer's task remains.
            Standard("BS", a => a.ActionClassID = BizflowActionClass.Normal);
            Run r = Start("BS");
            Do("李四", "审批", r);
            Assert.Equal(Running, Do("王五", "付款", r));
            Assert.Equal("", Steps("王五", r));
            Assert.Equal("付款", Steps("赵六", r));
            Assert.Equal(Complete, Do("赵六", "付款", r));
        }

        [Fact]
        public void ApprovalCompletesAStepOnceItsCompleteConditionHolds()
        {
            // Advance after approval, CheckCompleteCondition
            Bizflow flow = Entity("BA");
            Head(flow);
            // The approval step auto-completes once 审核者 is not empty.
            Step(flow, "审批", "R2", a => { a.AutoComplete = true; a.CompleteCondition = "[请购单BA].[审核者]<>''"; });
            Step(flow, "付款", "R3");
            Draw(flow, Node("填单") + Node("审批") + Node("付款"));
            Run r = Start("BA");
            ProcessingBizflow pw = Tasks("李四", r).Single();
            // Before approval the condition fails and the message starts with 不符合完成条件.
            Assert.StartsWith("不符合完成条件：", Bim("李四").CheckCompleteCondition("[请购单BA].[审核者]<>''", pw));

            var bi = new BizInstance();
            bi.SetContext(User("李四"));
            // Approving the record is expected to return a non-empty result, after which the
            // condition holds and the step moves on to 付款.
            Assert.NotEqual("", bi.ApproveRecord("BA", r.Key));
            Assert.Equal("", Bim("李四").CheckCompleteCondition("[请购单BA].[审核者]<>''", pw));
            Assert.Equal("", Steps("李四", r));
            Assert.Equal("付款", Steps("王五", r));

            // A record put straight at 审批 moves on when approved, too.
            string key = Record("BA", "买桌子", 300);
            // A record placed straight at 审批 moves on when approved too.
            Assert.True(Bim("张三").CommitRowToAction("BA", key, flow, "审批"));
            Assert.NotEqual("", bi.ApproveRecord("BA", key));
            Assert.Equal("付款", Bim("王五").GetAllProcessingBizflow().Single(t => t.BizEntityID == "BA" && t.RowID == key).BizflowActionName);
        }

        [Fact]
        public void ReturnedStepGoesBackToItsUserAndComesAgain()
        {
            Standard("BR");
            Run r = Start("BR");
            Do("李四", "审批", r);
            // Returning a step needs a reason; an empty one throws with this message.
            Assert.Equal("必须填入拒绝原因", Assert.Throws<Exception>(() => Do("王五", "付款", r, Unsuccessful, "", "审批")).Message);
            Do("王五", "付款", r, Unsuccessful, "报价不全", "审批");
            Assert.Equal("", Steps("王五", r));
            // The returned step goes back to the manager, and approving it again sends 付款 back to
            // the payer.
            Assert.Equal("审批", Steps("李四", r));
            Do("李四", "审批", r);
            Assert.Equal("付款", Steps("王五", r));
        }
    }
}
