/*
 * Exercises the collaboration-flow managers against the shared database in DatabaseFixture, one
 * scenario per test. The constructor binds the flow and step managers to the fixture's context.
 * Small helpers build designer markup, create a flow for given users, and process one user's
 * pending task. A flow is committed before tasks show up in a user's pending list, and each
 * processed task hands the flow on to the next step. Each test adds its own users with distinct
 * name suffixes and looks data up by those names and the returned IDs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DataRow = System.Data.DataRow;
using System.Linq;
using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;
using Pelleren.SqlServer;
using Xunit;

namespace Backend.Tests
{
    // Collaboration flows, a document routed to named users.
    public class OfficeflowTests : IClassFixture<DatabaseFixture>
    {
        readonly DatabaseFixture db;
        /// <summary>
        /// xUnit builds a new instance of this class for each test, so these managers are fresh per
        /// test but all share the one fixture context.
        /// </summary>
        readonly OfficeflowManager flows = new OfficeflowManager();
        readonly OfficeflowActionManager steps = new OfficeflowActionManager();

        public OfficeflowTests(DatabaseFixture db)
        {
            this.db = db;
            // Both managers are bound to the fixture's context before any test calls them.
            flows.SetContext(db.Context);
            steps.SetContext(db.Context);
        }

        // The designer's XOML: one ns0:流程节点 per step, named as the step.
        static string Xoml(string body) => "<SequentialWorkflowActivity x:Name=\"协同\" xmlns:ns0=\"clr-namespace:Pelleren.SqlServer;Assembly=Pelleren.SqlServer\""
            + " xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/workflow\">" + body + "</SequentialWorkflowActivity>";
        /// <summary>
        /// The x:Name given here is what CreateWorkflow later reports as an activity's Name, and
        /// what steps are matched on.
        /// </summary>
        static string Node(string name) => "\r\n\t<ns0:流程节点 x:Name=\"" + name + "\" />";
        /// <summary>
        /// Used only inside an IfElseActivity, where each branch holds one node, to build the
        /// parallel flow in the branch test.
        /// </summary>
        static string Branch(string name, string body) => "<IfElseBranchActivity x:Name=\"" + name + "\">" + body + "</IfElseBranchActivity>";

        /// <summary>
        /// Builds a separate manager per call so that reads and actions run as the user of the
        /// given context rather than as the fixture's user.
        /// </summary>
        OfficeflowInstanceManager Run(CurrentContext c)
        {
            OfficeflowInstanceManager m = new OfficeflowInstanceManager();
            m.SetContext(c);
            return m;
        }

        /// <summary>
        /// Returns the ID from Insert. The Content value holds a single quote so that later reads
        /// can check that it survives storage, and the limits 24 and 2 feed the overdue check in
        /// the hurry test.
        /// </summary>
        string NewFlow(string title, string xoml, params string[] users) => flows.Insert(new Officeflow
        {
            Title = title, Content = "请审阅'合同'", Grade = "普通", CreateBy = "admin", CreateOn = "2024-05-06 09:00:00",
            Xoml = xoml, Users = users.ToList(), OfficeflowType = OfficeflowType.并发, ActionTimeLimit = 24, AlertTimeLimit = 2
        });

        // Processes the user's pending task of the flow with the given state and result.
        bool Process(CurrentContext c, string flowID, EnumOfficeflowActionState state, string result = "同意", string returnTo = "")
        {
            OfficeflowInstanceManager m = Run(c);
            // Single fails the test if the user has no pending task for this flow, or more than
            // one.
            ProcessingOfficeflow pw = m.GetAllProcessingOfficeflow().Single(p => p.OfficeflowID == flowID);
            OfficeflowInstanceDetail d = m.GetOfficeflowInstanceDetail(pw.OfficeflowInstanceDetailID);
            d.OfficeflowActionState = state;
            d.Result = result;
            // returnTo names the step that a refusal sends the task back to; it is empty for
            // normal processing.
            return m.ProcessAction(d, returnTo);
        }

        static bool Pending(OfficeflowInstanceManager m, string flowID) => m.GetAllProcessingOfficeflow().Any(p => p.OfficeflowID == flowID);

        [Fact]
        public void FlowForTwoUsersHasAStepEachAndAnAddedSignerBecomesAStepAfterTheCurrentOne()
        {
            string a = db.AddUser("甲90"), b = db.AddUser("乙90"), c = db.AddUser("丙90");
            string id = NewFlow("合同会签", Xoml(Node("甲90") + Node("乙90")), a, b);
            Assert.NotEqual("", id);
            // Expects one step per node, each named after the node and holding that node's user.
            // Both sides are sorted so that step order does not matter.
            Assert.Equal(new[] { "甲90:" + a, "乙90:" + b }.OrderBy(s => s), steps.GetAll(id).Select(s => s.Name + ":" + string.Join(",", s.UserID)).OrderBy(s => s));

            Officeflow f = Run(db.Context).GetOfficeflowInstance(id);
            Assert.Equal(("合同会签", "请审阅'合同'", EnumOfficeflowState.默认), (f.Title, f.Content, f.OfficeflowState));
            // Adding 丙90 as a signer at step 甲90 is expected to put 丙90 directly after 甲90 in the
            // markup and to create a matching step for user c.
            Assert.True(flows.AddSign("甲90", f, new List<string> { c }, true));
            f = Run(db.Context).GetOfficeflowInstance(id);
            Assert.Equal(new[] { "甲90", "丙90", "乙90" }, Run(db.Context).CreateWorkflow(f.Xoml).Activities.Select(x => x.Name));
            Assert.Equal(new[] { c }, steps.Get(id, "丙90").UserID);
            // names with XML's special characters, in serial and in parallel; a step not in the markup adds nothing
            string d = db.AddUser("丁\"&<90"), e = db.AddUser("戊&90");
            Assert.True(flows.AddSign("丙90", f, new List<string> { d }, true));
            Assert.True(flows.AddSign("丁\"&<90", Run(db.Context).GetOfficeflowInstance(id), new List<string> { e }, false));
            // f is reloaded inside the call, so the activity check below reads the markup after
            // the failed add on an unknown step, which is expected to change nothing.
            Assert.False(flows.AddSign("无此步", f = Run(db.Context).GetOfficeflowInstance(id), new List<string> { c }, true));
            Assert.Equal(new[] { "甲90", "丙90", "丁\"&<90", "戊&90", "乙90" }, Run(db.Context).CreateWorkflow(f.Xoml).Activities.Select(x => x.Name));
            // Five steps, matching the five activities: 甲, 丙, 丁, 戊, 乙.
            Assert.Equal(5, steps.GetAll(id).Count);

            f.Users = new List<string> { a, b };
            // With Xoml left null, the stored markup is expected to stay as it was; the check
            // further down still finds 5 activities.
            f.Xoml = null;
            f.ContentFile = new byte[] { 1, 2, 3 };
            Assert.True(flows.Update(f));
            // Updating a second time must still leave exactly one step, checked next.
            Assert.True(flows.Update(f));
            OfficeflowAction shared = steps.GetAll(id).Single();
            // The single step for the updated users is expected to be named after the first user
            // plus the count, here 2 users.
            Assert.Equal(("甲90等...(2)人", 2), (shared.Name, shared.UserID.Count));
            f = Run(db.Context).GetOfficeflowInstance(id);
            Assert.Equal(new byte[] { 1, 2, 3 }, f.ContentFile);
            Assert.Equal("请审阅'合同'", f.Content);
            Assert.Equal(5, Run(db.Context).CreateWorkflow(f.Xoml).Activities.Count);

            // Deleting the flow is expected to remove its steps too.
            Assert.True(flows.Delete(id));
            Assert.Null(Run(db.Context).GetOfficeflowInstance(id));
            Assert.Empty(steps.GetAll(id));
        }

        [Fact]
        public void StepsAreAddedCheckedUpdatedAndDeletedByName()
        {
            string a = db.AddUser("甲91"), b = db.AddUser("乙91");
            OfficeflowAction s = new OfficeflowAction { Name = "审核", OfficeflowID = "F91", UserID = new List<string> { a }, ActionTimeLimit = 8, TimeLimitSendIM = true };
            // CheckAdd returns an empty string when the name is free in the flow, and a message
            // naming the step when it is already taken.
            Assert.Equal("", steps.CheckAdd(s));
            Assert.True(steps.Insert(s));
            Assert.Equal("审核 已经存在！", steps.CheckAdd(s));

            OfficeflowAction back = steps.Get("F91", "审核");
            // TimeLimitSendMail was never set, so it is expected to come back false.
            Assert.Equal((8m, true, false, a), (back.ActionTimeLimit, back.TimeLimitSendIM, back.TimeLimitSendMail, back.UserID.Single()));
            back.Name = "复核";
            back.UserID = new List<string> { a, b };
            // Renaming to a name not yet used in the flow passes the check.
            Assert.Equal("", steps.CheckUpdate(back));
            Assert.True(steps.Update(back));
            Assert.Equal(2, steps.Get(back.ID).UserID.Count);
            // a copy of the step (it carries the step's ID) into another flow leaves the step its users
            OfficeflowAction copy = steps.Get(back.ID);
            copy.OfficeflowID = "F91C";
            Assert.True(steps.Insert(copy));
            Assert.Equal((2, 2), (steps.Get(back.ID).UserID.Count, steps.Get("F91C", "复核").UserID.Count));
            // "审核" is free again after the rename, so a second step of that name can be inserted
            // into F91.
            Assert.True(steps.Insert(new OfficeflowAction { Name = "审核", OfficeflowID = "F91" }));
            back = steps.Get(back.ID);
            back.Name = "审核";
            // Renaming the first step back to "审核" now clashes with the step inserted just above.
            Assert.Equal("审核 已经存在！", steps.CheckUpdate(back));

            Assert.True(steps.Delete("F91", "复核"));
            // Deleting by flow and name removes only "复核" and leaves the other step.
            Assert.Equal(new[] { "审核" }, steps.GetAll("F91").Select(x => x.Name));
        }

        [Fact]
        public void SerialFlowIsCommittedProcessedStepByStepAndCompletes()
        {
            string a = db.AddUser("甲92"), b = db.AddUser("乙92");
            string id = NewFlow("出差申请", Xoml(Node("甲92") + Node("乙92")), a, b);
            OfficeflowInstanceManager admin = Run(db.Context);
            // Commit moves the flow from 默认 to 处理中 and creates the first pending task.
            Assert.True(admin.Commit(id));
            Assert.Equal(EnumOfficeflowState.处理中, admin.GetOfficeflowInstance(id).OfficeflowState);

            OfficeflowInstanceManager ma = Run(db.Login(a, "甲92"));
            ProcessingOfficeflow pw = ma.GetAllProcessingOfficeflow().Single();
            OfficeflowInstanceDetail d = ma.GetOfficeflowInstanceDetail(pw.OfficeflowInstanceDetailID);
            // The first pending task belongs to the first node in the markup and has not been
            // acted on yet.
            Assert.Equal(("甲92", a, EnumOfficeflowActionState.默认), (d.Name, d.OperatorID, d.OfficeflowActionState));
            d.Result = "草稿意见"; d.OfficeflowActionAdvice = "同意"; d.IsPrivateResult = true;
            // Save stores the draft result, advice and privacy flag on the task without passing
            // the flow on.
            Assert.True(ma.Save(d));
            ma.SetProcessingStatus(d.ID, "已读");
            Assert.Equal("已读", ma.GetProcessingOfficeflow(d.ID).Status);
            d.OfficeflowActionState = EnumOfficeflowActionState.正常;
            // b's message setting is saved before processing; the base_message row checked below
            // is expected once the task reaches b.
            new UserMessageManager().SaveUserMessageSet(new UserMessageSet(b, MessageCode.待办消息, true, false, false, false));
            Assert.True(ma.ProcessAction(d, ""));
            string next = Run(db.Login(b, "乙92")).GetAllProcessingOfficeflow().Single().OfficeflowInstanceDetailID;
            // The message's keyvalue is expected to be the ID of b's new pending task, and its
            // description is built from the flow title.
            Assert.Equal(next, DatabaseFixture.Query("select keyvalue from base_message where userid=@p0 and description='待处理协同：出差申请'", b).Rows[0][0]);

            Assert.True(Process(db.Login(b, "乙92"), id, EnumOfficeflowActionState.正常));
            Officeflow f = admin.GetOfficeflowInstance(id);
            Assert.Equal(EnumOfficeflowState.完成, f.OfficeflowState);
            // Details are expected in step order. Each line shows operator, result, advice and the
            // privacy flag, so the draft values saved by 甲92 are the ones kept.
            Assert.Equal(new[] { "甲92:草稿意见:同意:True", "乙92:同意::False" },
                f.InstanceDetail.Select(x => x.OperatorName + ":" + x.Result + ":" + x.OfficeflowActionAdvice + ":" + x.IsPrivateResult));
            Assert.All(f.InstanceDetail, x => Assert.Equal(EnumOfficeflowActionState.正常, x.OfficeflowActionState));
        }

        [Fact]
        public void FlowSentToTwoUsersIsInTheFirstUsersListThenTheSecondsAfterProcessing()
        {
            string a = db.AddUser("甲93"), b = db.AddUser("乙93");
            string id = NewFlow("采购审批", Xoml(Node("甲93") + Node("乙93")), a, b);
            int total, real;
            // Before commit, the flow appears once among uncommitted flows matching the condition
            // built from "采购".
            Assert.Equal(1, Run(db.Context).GetUnCommited("", Run(db.Context).GetCondition("采购"), "", 10, 1, out total, out real).Tables[0].Rows.Count);
            Run(db.Context).Commit(id);
            CurrentContext ca = db.Login(a, "甲93"), cb = db.Login(b, "乙93");

            Assert.Equal("采购审批", Run(ca).GetAllProcessingOfficeflow().Single().Title);
            // Only the first step's user has a task at first; b gets one only after a processes.
            Assert.False(Pending(Run(cb), id));
            Assert.True(Process(ca, id, EnumOfficeflowActionState.正常));
            Assert.False(Pending(Run(ca), id));
            // The admin context can list b's pending tasks by user ID.
            Assert.Equal(("乙93", b), Run(db.Context).GetUserProcessingOfficeflow(b).Select(p => (p.OfficeflowActionName, p.OperatorID)).Single());
            Assert.Single(Run(cb).GetAllProcessingOfficeflow("title like '采购%'"));

            // After processing, a sees the flow once in the processed list, with total set to 1.
            DataSet done = Run(ca).GetProccessed("", "", "", 10, 1, out total, out real);
            Assert.Equal((1, "采购审批"), (total, done.Tables[0].Rows[0]["主题"]));
            Assert.Equal("采购审批", Run(ca).GetProccessing("", "", "", 10, 1, out total, out real).Tables[0].Rows[0]["主题"]);
            DataTable all = Run(db.Context).GetAllProccessing("", "", "", 10, 1, out total, out real).Tables[0];
            Assert.Equal("处理中", all.Rows.Cast<DataRow>().Single(r => (string)r["主题"] == "采购审批")["状态"]);
            // After commit, the flow leaves the uncommitted list and appears among committed ones.
            Assert.Equal(0, Run(db.Context).GetUnCommited("", Run(db.Context).GetCondition("采购"), "", 10, 1, out total, out real).Tables[0].Rows.Count);
            Assert.Equal(1, Run(db.Context).GetCommited("", Run(db.Context).GetCondition("采购"), "", 10, 1, out total, out real).Tables[0].Rows.Count);
            Assert.Equal("并发", Run(db.Context).GetAll("", Run(db.Context).GetCondition(id), "", 10, 1, out total, out real).Tables[0].Rows[0]["发送方式"]);

            // A flow with a single node for a checks the same in-progress list after a's only step
            // is processed.
            string id2 = NewFlow("用车申请", Xoml(Node("甲93")), a);
            Run(db.Context).Commit(id2);
            Assert.True(Process(ca, id2, EnumOfficeflowActionState.正常));
            Assert.Equal("用车申请", Run(ca).GetProccessing("", Run(ca).GetCondition("用车"), "", 10, 1, out total, out real).Tables[0].Rows.Cast<DataRow>().Single()["主题"]);
        }

        [Fact]
        public void AttachmentIsListedReadAndDeleted()
        {
            OfficeflowInstanceManager m = Run(db.Context);
            // OfficeflowID and OfficeflowDetailID are plain strings here; the flow itself is never
            // created.
            Assert.True(m.InsertAttach(new OfficeflowAttach { OfficeflowID = "F94", OfficeflowDetailID = "D1", AttachName = "报价单", FileName = "quote.pdf", CreateBy = "admin", CreateOn = "2024-05-06" }));
            OfficeflowAttach at = m.GetAllAttach("F94").Single();
            Assert.Equal(("报价单", "quote.pdf", "D1"), (at.AttachName, at.FileName, at.OfficeflowDetailID));
            Assert.Equal("quote.pdf", m.GetAttach(at.ID).FileName);
            Assert.True(m.DeleteAttach(at.ID));
            Assert.Empty(m.GetAllAttach("F94"));
        }

        [Fact]
        public void HurryInfoReachesThePendingUserAndOverdueTasksAreNoticedOnce()
        {
            string a = db.AddUser("甲95");
            string id = NewFlow("报销", Xoml(Node("甲95")), a);
            OfficeflowInstanceManager m = Run(db.Context);
            m.Commit(id);
            // The hurry message is addressed to whoever holds the pending task; the expected
            // ReceiveBy below is 甲95.
            m.SendHurryInfo(new OfficeflowHurryInfo { OfficeflowID = id, SendBy = "admin", SendOn = "2024-05-06", IsIM = true, IsMail = true, HurryInfo = "请尽快" });
            OfficeflowHurryInfo h = m.GetHurryInfo(id).Single();
            Assert.Equal(("甲95", true, true, false, "请尽快"), (h.ReceiveBy, h.IsIM, h.IsMail, h.IsSMS, h.HurryInfo));
            // The hurry info is expected to leave exactly one base_message row for the pending
            // user, with the given text at the end of its description.
            Assert.Equal(1, DatabaseFixture.Query("select count(*) from base_message where userid=@p0 and description like '协同催办%请尽快'", a).Rows[0][0]);
            // Two send rows are expected for the flow's hurry title, and their message types are
            // compared in sorted order.
            Assert.Equal("0,2", string.Join(",", DbAccess.Query("select messagetype from MSG_MessageSend where title='协同催办报销' order by messagetype").Tables[0].Rows.Cast<DataRow>().Select(r => r[0])));

            // Turns on the time-limit notice for the flow's steps directly in the table, because
            // NewFlow does not set it.
            db.Sql("update wf_officeflowaction set TimeLimitSendIM=1 where officeflowid=@p0", id);
            string overdue = "select count(*) from base_message where userid=@p0 and messagecode=3";
            m.CheckProcessingOfficeflow();
            // The task has only just started, so the check sends no notice.
            Assert.Equal(0, DatabaseFixture.Query(overdue, a).Rows[0][0]);
            // Moves the task's start 23 hours back against the flow's 24-hour limit, which leaves
            // one hour.
            db.Sql("update wf_officeflowdetail set StartDate=@p0 where officeflowid=@p1", DateTime.Now.AddHours(-23).ToString("yyyy-MM-dd HH:mm:ss"), id);
            m.CheckProcessingOfficeflow();
            // The check runs twice, but only one notice is expected, and the task is marked as
            // sent.
            m.CheckProcessingOfficeflow();
            Assert.Equal(1, DatabaseFixture.Query(overdue, a).Rows[0][0]);
            Assert.True(Run(db.Login(a, "甲95")).GetAllProcessingOfficeflow().Single().TimeLimitMessageSent);
        }

        [Fact] // parallel branches
        public void ConcurrentBranchesAreBothPendingAndTheNextStepWaitsForBoth()
        {
            string a = db.AddUser("甲C"), b = db.AddUser("乙C"), c = db.AddUser("丙C");
            string id = NewFlow("并行会签", Xoml("<IfElseActivity x:Name=\"并行\">" + Branch("分支1", Node("甲C")) + Branch("分支2", Node("乙C"))
                + "</IfElseActivity>" + Node("丙C")), a, b, c);
            Run(db.Context).Commit(id);
            CurrentContext ca = db.Login(a, "甲C"), cb = db.Login(b, "乙C"), cc = db.Login(c, "丙C");
            // Both branch users are expected to have a task at the same time once the flow is
            // committed.
            Assert.True(Pending(Run(ca), id) && Pending(Run(cb), id));

            Process(ca, id, EnumOfficeflowActionState.正常);
            // After only one branch is done, the step after the branches must not yet be pending.
            Assert.False(Pending(Run(cc), id));
            Process(cb, id, EnumOfficeflowActionState.正常);
            Assert.True(Pending(Run(cc), id));
            Process(cc, id, EnumOfficeflowActionState.正常);
            // Processing the last step completes the flow.
            Assert.Equal(EnumOfficeflowState.完成, Run(db.Context).GetOfficeflowInstance(id).OfficeflowState);
        }

        [Fact] // refusal
        public void RefusalNeedsAReasonAndReturnsTheTaskToTheNamedUser()
        {
            string a = db.AddUser("甲R"), b = db.AddUser("乙R");
            string id = NewFlow("用印", Xoml(Node("甲R") + Node("乙R")), a, b);
            Run(db.Context).Commit(id);
            CurrentContext ca = db.Login(a, "甲R"), cb = db.Login(b, "乙R");
            Process(ca, id, EnumOfficeflowActionState.正常);

            // A refusal with an empty result is expected to throw with this exact message and to
            // move nothing.
            Assert.Equal("必须填入回退原因", Assert.Throws<Exception>(() => Process(cb, id, EnumOfficeflowActionState.拒绝, "")).Message);
            new UserMessageManager().SaveUserMessageSet(new UserMessageSet(a, MessageCode.待办消息, true, false, false, false));
            // The refusal names 甲R as the step to return to, so the task goes back to a and a's
            // message setting above yields one new message.
            Assert.True(Process(cb, id, EnumOfficeflowActionState.拒绝, "缺附件", "甲R"));
            Assert.Single(DatabaseFixture.Query("select * from base_message where userid=@p0 and description='待处理协同：用印'", a).Rows);
            Assert.False(Pending(Run(cb), id));
            Assert.Equal("甲R", Run(ca).GetAllProcessingOfficeflow().Single().OfficeflowActionName);
            // b's own detail keeps the 拒绝 state after the return.
            Assert.Equal(EnumOfficeflowActionState.拒绝, Run(db.Context).GetOfficeflowInstance(id).InstanceDetail.Single(x => x.OperatorID == b).OfficeflowActionState);
        }
    }
}
