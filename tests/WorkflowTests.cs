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

namespace Backend.Tests
{
    // Approval workflows: definitions, steps, rights, running approvals, task lists, reminders, comments, statistics.
    public class WorkflowTests : IClassFixture<DatabaseFixture>
    {
        readonly DatabaseFixture db;
        public WorkflowTests(DatabaseFixture db) { this.db = db; }

        // The designer's markup: 审核, then 批准 when the branch 大额's condition holds, else 备案.
        const string Xoml = "<SequentialWorkflowActivity x:Name=\"报销流程\" xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/workflow\""
            + " xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\" xmlns:ns0=\"clr-namespace:Pelleren.SqlServer;Assembly=Pelleren.SqlServer\">"
            + "<ns0:审批节点 x:Name=\"审核\" /><IfElseActivity x:Name=\"分支\">"
            + "<IfElseBranchActivity x:Name=\"大额\"><ns0:审批节点 x:Name=\"批准\" /></IfElseBranchActivity>"
            + "<IfElseBranchActivity x:Name=\"其他\"><ns0:审批节点 x:Name=\"备案\" /></IfElseBranchActivity>"
            + "</IfElseActivity></SequentialWorkflowActivity>";

        /// <summary>
        /// The IDs of one scenario and the login contexts of its submitter and of the approvers for
        /// steps 审核, 批准 and 备案.
        /// </summary>
        class Flow
        {
            /// <summary>
            /// Be is the business entity code "BE"+tag, De the data entity ID, Entity its display
            /// name and Wf the workflow ID.
            /// </summary>
            public string Be, De, Entity, Wf;
            public CurrentContext Submitter, A1, A2, A3;
        }

        // A user of org D01 with roles (Base_Role/Base_UserRole rows), and the context a front end builds at login.
        CurrentContext User(string name, params string[] roles)
        {
            UserManager um = new UserManager();
            um.SetContext(db.Context);
            db.AddUser(name, "D01");
            User u = um.GetByName(name);
            u.Email = name + "@example.com";
            um.Update(u);
            foreach (string r in roles) db.AddUserRole(u.ID, r);
            // The roles are passed to Login as well as stored, so the returned context carries
            // them.
            return db.Login(u.ID, name, "", roles);
        }

        // An expense form 报销单<tag> (事由, 金额) as the designer makes it, a workflow on it with the markup above, its
        // steps (审核 by role <tag>1, 批准 by <tag>2, 备案 by <tag>3; branch 大额 when 金额>1000), a submitter and
        // an approver for each role; each step has timeLimit hours, its reminder due alert hours (timeLimit unless given) before the limit.
        Flow Setup(string tag, decimal timeLimit = 0, decimal? alert = null)
        {
            Flow f = new Flow { Be = "BE" + tag, Entity = "报销单" + tag };
            // Inserted only when no org 001 exists, since every Setup call in the fixture runs
            // this line.
            db.Sql("insert into Base_Org (ID,OrgID,OrgName) select @p0,@p1,@p2 where not exists (select * from Base_Org where ID=@p0)", "001", "D01", "财务部");
            foreach (string r in new[] { tag + "1", tag + "2", tag + "3" }) db.AddRole(r, r, r);
            f.Submitter = User("提交" + tag);
            f.A1 = User("审核" + tag, tag + "1");
            f.A2 = User("批准" + tag, tag + "2");
            f.A3 = User("备案" + tag, tag + "3");

            DataEntityManager dem = new DataEntityManager();
            dem.SetContext(db.Context);
            // The table is "T"+tag; ApproveBy rebuilds that name from Be, e.g. tag "B" gives Be
            // "BEB", Substring(2) "B", table "TB".
            f.De = dem.Insert(new DataEntity(null, "T" + tag, f.Entity, true, EntityClasses.BizEntity, false, null, false, false, "", ""), "");
            DataColumnManager dcm = new DataColumnManager();
            dcm.SetContext(db.Context);
            DataColumn reason = new DataColumn { DataEntityID = f.De, Code = "Reason", Name = "事由", DataType = DataTypes.Text, MaxLength = 50 };
            DataColumn amount = new DataColumn { DataEntityID = f.De, Code = "Amount", Name = "金额", DataType = DataTypes.Number, DecimalDigits = 2 };
            DataColumn handler = new DataColumn { DataEntityID = f.De, Code = "Handler", Name = "经办人", DataType = DataTypes.Text, MaxLength = 50 };
            Assert.True(dcm.Insert(reason) && dcm.Insert(amount) && dcm.Insert(handler));
            db.AddBizEntity(f.Be, f.Entity);
            // Links the business entity to the data entity; the BizColumns then make the three
            // fields visible in list and card.
            BizData bd = new BizDataManager().Insert(new BizData(null, f.Be, f.De, true, false, "", "", f.Entity, false, "", false, 0, false, false, 20, "", false, false, false, "", false, false));
            foreach (DataColumn c in new[] { reason, amount, handler })
                new BizColumnManager().Insert(new BizColumn { BizDataID = bd.ID, DataColumnID = c.ID, VisibleInList = true, VisibleInCard = true });

            WorkflowManager wm = Wm();
            // The last argument names the 事由 field; task lists then show the record's reason as
            // MessageDesc, as the first-approver test expects.
            f.Wf = wm.Insert(new Workflow(null, "WF" + tag, "报销审批" + tag, true, "", "", f.Be, f.De, EntityClasses.Client, "", "[" + f.Entity + "].[事由]"), "");
            Assert.True(wm.SaveXoml(Xoml, f.Wf));
            WorkflowActionManager am = new WorkflowActionManager();
            am.SetContext(db.Context);
            // Step names match x:Name in the markup; 大额 is the branch, with a condition and no
            // role, while the others have a role and no condition.
            foreach (var (name, role, cond) in new[] { ("审核", tag + "1", ""), ("大额", null, "[" + f.Entity + "].[金额]>1000"), ("批准", tag + "2", ""), ("备案", tag + "3", "") })
                Assert.True(am.Insert(new WorkflowAction { WorkflowID = f.Wf, Name = name, TransferCondition = cond, ActionTimeLimit = timeLimit,
                    AlertTimeLimit = alert ?? timeLimit, TimeLimitSendIM = timeLimit > 0, TimeLimitSendMail = timeLimit > 0,
                    RoleID = role == null ? new List<string>() : new List<string> { role }, WorkflowOutput = new List<WorkflowOutput>() }));
            return f;
        }

        string Record(Flow f, string reason, decimal amount, string handler = "")
        {
            BizInstance bi = new BizInstance();
            bi.SetContext(f.Submitter);
            // System columns are left out so only the three user fields are written; Text is
            // derived from each Value.
            List<DataColumn> cols = new DataColumnManager().GetAll(f.De).Where(c => !c.SysColumn).ToList();
            cols.Single(c => c.Name == "事由").Value = reason;
            cols.Single(c => c.Name == "金额").Value = amount;
            cols.Single(c => c.Name == "经办人").Value = handler;
            foreach (DataColumn c in cols) c.Text = SqlCommon.GetString(c.Value);
            // Insert returns the new row key, or an empty string on failure.
            string key = bi.Insert(f.De, cols, "", new ArrayList(), new ArrayList());
            Assert.NotEqual("", key);
            return key;
        }

        static WorkflowInstanceManager Wim(CurrentContext c) { WorkflowInstanceManager m = new WorkflowInstanceManager(); m.SetContext(c); return m; }

        WorkflowManager Wm(CurrentContext c = null) { WorkflowManager m = new WorkflowManager(); m.SetContext(c ?? db.Context); return m; }

        /// <summary>
        /// An empty filter lists every pending task visible to the context's user.
        /// </summary>
        static IList<ProcessingWorkflow> ToDo(CurrentContext c) => Wim(c).GetAllProcessingWorkflow("");

        string Commit(Flow f, string reason, decimal amount, string handler = "")
        {
            string key = Record(f, reason, amount, handler);
            // CommitRow returns an empty string on success and a message otherwise, e.g. "流程不存在"
            // for an unknown business entity.
            Assert.Equal("", Wim(f.Submitter).CommitRow(f.Be, key, ""));
            return key;
        }

        /// <summary>
        /// With no key the first pending task is taken; with a key, the task for that record.
        /// </summary>
        static void Approve(CurrentContext c, string key = null, string result = "同意") =>
            Assert.True(Wim(c).ProcessAction(ToDo(c).First(p => key == null || p.RowID == key), WorkflowActionState.Allow, result));

        static string ApproveBy(Flow f, string key) => DatabaseFixture.Query("select approveby from T" + f.Be.Substring(2) + " where id=@p0", key).Rows[0][0].ToString();

        static int Count(string sql, params object[] values) => DatabaseFixture.Query(sql, values).Rows.Count;

        // A column of a returned table, sorted and joined.
        static string Col(DataSet ds, string col) => string.Join(",", ds.Tables[0].Rows.Cast<DataRow>().Select(r => r[col].ToString()).OrderBy(v => v));

        /// <summary>
        /// Counts notices stored for the user in Base_Message, used to check reminders and hurry
        /// messages.
        /// </summary>
        static int Notices(CurrentContext c) => Count("select * from Base_Message where userid=@p0", c.UserID);

        /// <summary>
        /// Builds a workflow with no data entity, for the definition and tree tests.
        /// </summary>
        static Workflow W(string code, string name, string be = "", EntityClasses ec = EntityClasses.Client) => new Workflow(null, code, name, true, "", "", be, "", ec, "", "");

        [Fact]
        public void WorkflowIsDefinedCopiedAndDeletedWithItsSteps()
        {
            Flow f = Setup("C");
            WorkflowManager wm = Wm();
            Workflow w = wm.Get(f.Wf);
            Assert.Equal(("WFC", "报销审批C", Xoml, f.Be, EntityClasses.Client), (w.Code, w.Name, w.Xoml, w.BizEntityID, w.EntityClass));
            // CheckAdd rejects an empty code, a code already used and a second workflow on the
            // same business entity.
            Assert.Equal("审批流编码不可为空！", wm.CheckAdd(W("", "新")));
            Assert.Equal("审批流编码不能重复!", wm.CheckAdd(W("WFC", "新")));
            Assert.Equal("该业务实体下已定义审批流!", wm.CheckAdd(W("WFC2", "新", f.Be)));

            string copy = wm.Insert(W("WFC2", "报销审批C副本"), "");
            // Copy brings the markup and every step, with its roles, into the new workflow.
            Assert.True(wm.Copy(f.Wf, copy));
            Assert.Equal(Xoml, wm.Get(copy).Xoml);
            IList<WorkflowAction> steps = new WorkflowActionManager().GetAll(copy);
            Assert.Equal(new[] { "备案", "大额", "审核", "批准" }.OrderBy(n => n), steps.Select(a => a.Name).OrderBy(n => n));
            Assert.Equal(new[] { "C1" }, steps.Single(a => a.Name == "审核").RoleID);

            w.Name = "报销审批C副本";
            // A name already used by another workflow is refused on update; the update then keeps
            // the markup.
            Assert.Equal("审批流名称不能重复!", wm.CheckUpdate(w));
            w.Name = "差旅审批C";
            Assert.True(wm.CheckUpdate(w) == "" && wm.Update(w));
            Assert.Equal(("差旅审批C", Xoml), (wm.Get(f.Wf).Name, wm.Get(f.Wf).Xoml));

            // CheckDelete warns that steps exist, yet Delete is expected to succeed and remove
            // them.
            Assert.Equal("该审批流已经定义了节点，不能删除，请先删除各个节点！", wm.CheckDelete(copy));
            Assert.True(wm.Delete(copy));
            Assert.Null(wm.Get(copy));
            // The copy's steps are gone, while the three role rows of the original (C1, C2, C3,
            // matched by 'C_') remain.
            Assert.Equal((0, 3), (new WorkflowActionManager().GetAll(copy).Count, Count("select * from WF_WorkflowActionRole where roleid like 'C_'")));
        }

        [Fact]
        public void WorkflowTreeIsBrowsedByParentAndBusinessEntity()
        {
            WorkflowManager wm = Wm();
            string folder = wm.Insert(W("F66", "费用类", "", EntityClasses.Base), "");
            string a = wm.Insert(W("W66a", "差旅66", "BE66"), folder);
            string b = wm.Insert(W("W66b", "会议66"), folder);
            // Children get the parent ID plus a three-digit serial, in insert order.
            Assert.Equal((folder + "001", folder + "002"), (a, b));
            // A workflow that has children is not a bottom node.
            Assert.False(wm.Get(folder).IsBottom);
            Assert.Equal(new[] { a, b }, wm.GetChild(folder).Select(w => w.ID));
            Assert.Equal(new[] { "差旅66", "会议66" }, wm.GetChild(wm.GetAllView(), folder).Select(w => w.Name));
            Assert.Contains(wm.GetChild(""), w => w.ID == folder);
            Assert.True(wm.HasChild(folder));
            Assert.False(wm.HasChild(a));
            Assert.Equal(a, wm.GetWorkflowFromBizEntity("BE66").ID);
            // A business entity with no workflow gives null rather than an exception.
            Assert.Null(wm.GetWorkflowFromBizEntity("BE-none"));
            Assert.Contains(wm.GetAll(), w => w.ID == b);
        }

        [Fact]
        public void PhrasesBelongToTheUserWhoAddedThem()
        {
            WorkflowManager me = Wm(new CurrentContext { UserID = "u67" }), other = Wm(new CurrentContext { UserID = "v67" });
            Assert.Equal("", me.CheckAdd("同意"));
            // Phrases are stored per user, so the same text is a duplicate only for the user who
            // added it.
            Assert.True(me.AddPhrase("同意"));
            Assert.Equal("该常用语已经存在！", me.CheckAdd("同意"));
            Assert.Equal("", other.CheckAdd("同意"));
            Assert.True(other.AddPhrase("请补充发票"));
            Assert.Equal(new[] { "同意" }, me.GetPhrse());
            Assert.True(me.DeletePhrase("同意"));
            Assert.Empty(me.GetPhrse());
            Assert.Equal(new[] { "请补充发票" }, other.GetPhrse());
        }

        [Fact]
        public void StepsAreSavedWithRolesOutputsAndNotices()
        {
            Flow f = Setup("D");
            WorkflowActionManager am = new WorkflowActionManager();
            Assert.Equal(4, am.GetAll(f.Wf).Count);
            Assert.Equal("[报销单D].[金额]>1000", am.Get(f.Wf, "大额").TransferCondition);
            WorkflowAction a = am.Get(f.Wf, "审核");
            Assert.Equal(new[] { "D1" }, a.RoleID);
            // A new step's outputs default to the entity's three user fields.
            Assert.Equal(new[] { "事由", "经办人", "金额" }, a.WorkflowOutput.Select(o => o.Name).OrderBy(n => n));
            a.WorkflowOutput.Single(o => o.Name == "事由").ContextValue = "审批意见";
            a.WorkflowActionNotice = new List<WorkflowActionNotice> { new WorkflowActionNotice { UserID = f.Submitter.UserID } };
            a.ActionTimeLimit = 24;
            // Roles, outputs, notices and the time limit are all saved by one Update and read back
            // by Get.
            a.RoleID.Add("D2");
            Assert.Equal("", am.CheckUpdate(a, "审核"));
            Assert.True(am.Update(a));
            WorkflowAction back = am.Get(a.ID);
            Assert.Equal((24m, "审批意见", f.Submitter.UserID), (back.ActionTimeLimit, back.WorkflowOutput.Single(o => o.Name == "事由").ContextValue, back.WorkflowActionNotice.Single().UserID));
            Assert.Equal(new[] { "D1", "D2" }, back.RoleID.OrderBy(r => r));

            Assert.Equal("审核 已经存在！", am.CheckAdd(new WorkflowAction { WorkflowID = f.Wf, Name = "审核" }));
            // A Send step with no roles and an empty OperatorVar has no participant and is
            // refused.
            Assert.Equal("至少选择一个参与者！", am.CheckAdd(new WorkflowAction { WorkflowID = f.Wf, Name = "复核", ActionClassID = WorkflowActionClass.Send, OperatorVar = "" }));
            a.Name = "备案";
            Assert.Equal("备案 已经存在！", am.CheckUpdate(a, "审核"));

            Commit(f, "办公用品", 100);
            // A step holding an unprocessed record cannot be deleted, while 备案 holds none and can.
            Assert.Equal("该节点下有未处理的单据，不能删除该节点！", am.CheckDelete(f.Wf, "审核"));
            Assert.Equal("", am.CheckDelete(f.Wf, "备案"));
            Assert.True(am.Delete(f.Wf, "备案"));
            Assert.Null(am.Get(f.Wf, "备案"));
        }

        [Fact]
        public void OwnerAndViewerRightsFollowTheUsersRoles()
        {
            Flow f = Setup("E");
            WorkflowRightManager rm = new WorkflowRightManager();
            rm.SetContext(db.Context);
            Assert.True(rm.Insert(new WorkflowRight { WorkflowID = f.Wf, RoleID = "E1", Owner = true }));
            Assert.True(rm.Insert(new WorkflowRight { WorkflowID = f.Wf, RoleID = "E2", Owner = true }));
            // A second insert for the same role changes that role's row rather than adding one, so
            // E2 ends as viewer only.
            Assert.True(rm.Insert(new WorkflowRight { WorkflowID = f.Wf, RoleID = "E2", Viewer = true }));
            Assert.Equal(2, Count("select * from WF_WorkflowRight where workflowid=@p0", f.Wf));
            // GetAll lists every role, including E3 which has no right, with both flags false.
            Assert.Equal(new[] { ("E1", true, false), ("E2", false, true), ("E3", false, false) }, rm.GetAll(f.Wf).Where(r => r.RoleID.StartsWith("E")).Select(r => (r.RoleID, r.Owner, r.Viewer)).OrderBy(r => r));
            Assert.Contains(rm.GetAll(null), r => r.RoleID == "E1" && !r.Owner);

            WorkflowRightManager Rm(CurrentContext c) { WorkflowRightManager m = new(); m.SetContext(c); return m; }
            // IsOwner and IsViewer follow the roles carried in the calling context.
            Assert.Equal((true, false), (Rm(f.A1).IsOwner(f.Wf), Rm(f.A1).IsViewer(f.Wf)));
            Assert.Equal((false, true), (Rm(f.A2).IsOwner(f.Wf), Rm(f.A2).IsViewer(f.Wf)));
            Assert.Equal((false, false), (Rm(f.A3).IsOwner(f.Wf), Rm(f.A3).IsViewer(f.Wf)));
        }

        [Fact]
        public void CommittedRecordShowsUpInTheFirstApproversToDoList()
        {
            Flow f = Setup("A");
            string key = Record(f, "差旅费", 5000);
            Assert.False(Wim(f.Submitter).RowHasCommitted(f.Be, key));
            Assert.Equal("", Wim(f.Submitter).CommitRow(f.Be, key, ""));
            Assert.True(Wim(f.Submitter).RowHasCommitted(f.Be, key));

            // Only the holder of the first step's role sees the task, with the record's reason as
            // its description.
            ProcessingWorkflow pw = Assert.Single(ToDo(f.A1));
            Assert.Equal((key, "审核", "差旅费", f.Wf), (pw.RowID, pw.WorkflowActionName, pw.MessageDesc, pw.WorkflowID));
            Assert.Empty(ToDo(f.A2));
            Assert.Equal("流程不存在", Wim(f.Submitter).CommitRow("BE-none", key, ""));
        }

        [Fact]
        public void ApprovingMovesTheRecordToTheSecondStepAndTheLastApprovalApprovesIt()
        {
            Flow f = Setup("B");
            string key = Commit(f, "设备", 8000);
            Approve(f.A1);
            Assert.Empty(ToDo(f.A1));
            ProcessingWorkflow pw = Assert.Single(ToDo(f.A2));
            Assert.Equal("批准", pw.WorkflowActionName);
            Assert.Equal("", ApproveBy(f, key));

            Assert.True(Wim(f.A2).ProcessAction(pw, WorkflowActionState.Allow, "准"));
            // The same task cannot be processed twice; the second call returns false.
            Assert.False(Wim(f.A2).ProcessAction(pw, WorkflowActionState.Allow, "准"));
            Assert.Empty(ToDo(f.A2));
            Assert.Equal((int)WorkflowState.Complete, Wim(f.A2).GetWorkflowState(f.Be, key));
            // The final approval sets the record's approveby to the last approver's user name.
            Assert.Equal("批准B", ApproveBy(f, key));
        }

        [Fact]
        public void RejectingEndsTheFlowAndLeavesTheRecordUnapproved()
        {
            Flow f = Setup("L");
            string key = Commit(f, "招待", 3000);
            ProcessingWorkflow pw = ToDo(f.A1)[0];
            // Rejecting with an empty result throws, so a reason must be given.
            Assert.Throws<Exception>(() => Wim(f.A1).ProcessAction(pw, WorkflowActionState.Reject, ""));
            Assert.True(Wim(f.A1).ProcessAction(pw, WorkflowActionState.Reject, "缺发票"));
            Assert.Equal((int)WorkflowState.Stop, Wim(f.A1).GetWorkflowState(f.Be, key));
            Assert.Empty(ToDo(f.A1));
            Assert.Equal("", ApproveBy(f, key));
            // A rejected record counts as not committed and can be committed again.
            Assert.False(Wim(f.Submitter).RowHasCommitted(f.Be, key));
        }

        [Fact]
        public void UndoGivesTheStepBackToItsApprover()
        {
            Flow f = Setup("M");
            Commit(f, "打印机", 2000);
            ProcessingWorkflow pw = ToDo(f.A1)[0];
            Approve(f.A1);
            Assert.Single(ToDo(f.A2));
            // Undo takes the task back from the next step and gives step 审核 back to A1.
            Assert.True(Wim(f.A1).UnProcessAction(pw));
            Assert.Empty(ToDo(f.A2));
            Assert.Equal("审核", Assert.Single(ToDo(f.A1)).WorkflowActionName);
        }

        [Fact]
        public void CountersignSendsTheStepToAnotherUserAndBack()
        {
            Flow f = Setup("N");
            Commit(f, "软件", 2000);
            ProcessingWorkflow pw = ToDo(f.A1)[0];
            // The countersign target is the task's OperatorID, which must be set before processing
            // with Communication.
            pw.OperatorID = f.A3.UserID;
            Assert.True(Wim(f.A1).ProcessAction(pw, WorkflowActionState.Communication, "请会签"));
            Assert.Empty(ToDo(f.A1));
            ProcessingWorkflow c = Assert.Single(ToDo(f.A3));
            // The countersign task keeps the step name and records who sent it in DeliverBy.
            Assert.Equal(("审核", f.A1.UserID), (c.WorkflowActionName, c.DeliverBy));
            Assert.True(Wim(f.A3).ProcessAction(c, WorkflowActionState.Allow, "可以"));
            Assert.Empty(ToDo(f.A3));
            // After the countersigner allows it, the step returns to its original approver rather
            // than moving on.
            Assert.Equal("审核", Assert.Single(ToDo(f.A1)).WorkflowActionName);
        }

        [Fact]
        public void BranchIsChosenByItsCondition()
        {
            Flow f = Setup("S");
            // 5000 > 1000 meets the 大额 condition and goes to 批准; 500 does not and goes to 备案.
            string big = Commit(f, "大额", 5000), small = Commit(f, "小额", 500);
            Approve(f.A1, big);
            Approve(f.A1, small);
            Assert.Equal(big, Assert.Single(ToDo(f.A2)).RowID);
            ProcessingWorkflow pw = Assert.Single(ToDo(f.A3));
            Assert.Equal((small, "备案"), (pw.RowID, pw.WorkflowActionName));
        }

        [Fact]
        public void SubmitterWithTheFirstStepsRolePassesItAtOnce()
        {
            Flow f = Setup("P");
            // Commit runs as A1, who holds the first step's role, so 审核 is passed at once.
            f.Submitter = f.A1;
            string key = Commit(f, "文具", 5000);
            Assert.Empty(ToDo(f.A1));
            Assert.Equal(key, Assert.Single(ToDo(f.A2)).RowID);
        }

        [Fact]
        public void StepAssignedByTheRecordsFieldGoesToThatUserOnly()
        {
            Flow f = Setup("T", 2);
            WorkflowActionManager am = new WorkflowActionManager();
            WorkflowAction a = am.Get(f.Wf, "审核");
            // OperatorVar names the record's 经办人 field; the handler passed to Commit is A3's user
            // ID.
            a.OperatorVar = "[报销单T].[经办人]";
            a.WorkflowActionNotice = new List<WorkflowActionNotice>();
            Assert.True(am.Update(a));
            string key = Commit(f, "邮费", 2000, f.A3.UserID);
            Assert.Equal(f.A3.UserID, Wim(f.A1).GetOperatorID(a, f.Be, key));
            Assert.Equal(key, Assert.Single(ToDo(f.A3)).RowID);
            Assert.Empty(ToDo(f.A1));
            // With alert equal to the two-hour limit, the reminder is due at once, and it reaches
            // the assigned user only.
            new WorkflowInstanceManager().CheckProcessingWorkflow();
            Assert.Equal((0, 1), (Notices(f.A1), Notices(f.A3)));
        }

        [Fact]
        public void UserWithoutTheStepsRoleSeesNoTaskUnlessItIsDelegatedToHim()
        {
            Flow f = Setup("Q");
            Commit(f, "快递", 2000);
            Assert.Empty(ToDo(f.A3));
            Assert.Empty(Wim(f.A3).GetAllProcessingWorkflowByUser(f.A3.UserID));
            // Delegation from A1 lets A3 see A1's task, marked with the delegating user and his
            // name.
            f.A3.AccreditFromUser = new List<User> { new UserManager().Get(f.A1.UserID) };
            ProcessingWorkflow pw = Assert.Single(ToDo(f.A3));
            Assert.Equal((f.A1.UserID, "审核Q"), (pw.AccreditUser, pw.AccreditUserName));
        }

        [Fact]
        public void TaskListsShowToDoDoneSubmittedAndRefused()
        {
            Flow f = Setup("F");
            string k1 = Commit(f, "会议", 3000), k2 = Commit(f, "培训", 2000);
            WorkflowInstanceManager a1 = Wim(f.A1), me = Wim(f.Submitter);
            Assert.Single(a1.GetAllProcessingWorkflow(1));
            Assert.Equal(2, a1.GetAllProcessingWorkflowByUser(f.A1.UserID).Count);
            // The string filter is a SQL condition on the task rows, here selecting one record by
            // rowid.
            ProcessingWorkflow p2 = Assert.Single(a1.GetAllProcessingWorkflow("rowid='" + k2 + "'"));
            Assert.Equal("培训", a1.GetProcessingWorkflow(p2.WorkflowInstanceDetailID).MessageDesc);
            // The status text is saved on the task and read back through the list.
            a1.SetProcessingStatus(p2.WorkflowInstanceDetailID, "已阅");
            Assert.Equal("已阅", a1.GetAllProcessingWorkflow("rowid='" + k2 + "'")[0].Status);

            Assert.True(a1.ProcessAction(a1.GetAllProcessingWorkflow("rowid='" + k1 + "'")[0], WorkflowActionState.Allow, "同意"));
            Assert.True(a1.ProcessAction(p2, WorkflowActionState.Reject, "超预算"));
            Assert.Equal(2, a1.GetAllProcessedWorkflow().Count);
            int total, real;
            // Col sorts values, so the approve and reject results appear in sorted order.
            Assert.Equal("同意,拒绝", Col(a1.GetProccessed(f.Be, "", "", 10, 1, out total, out real), "结果"));
            Assert.Equal(2, total);
            Assert.Equal(2, a1.GetProccessing(f.Be, "", "", 10, 1, out total, out real).Tables[0].Rows.Count);
            // The paged pending query takes its condition with the alias a, and shows the
            // rejection reason as 处理结果.
            Assert.Equal("超预算", Col(a1.GetProccessing(f.Be, "a.rowid='" + k2 + "'", "", 10, 1, out total, out real), "处理结果"));

            DataSet running = me.GetProcessingDoc(f.Be, "", "", 10, 1, out total, out real), refused = me.GetRefusedDoc(f.Be, "", "", 10, 1, out total, out real);
            // The running record is at 批准, and the rejected one shows who refused it and why.
            Assert.Equal(("会议", "批准"), (Col(running, "摘要"), Col(running, "当前节点")));
            Assert.Equal(("培训", "审核F", "超预算"), (Col(refused, "摘要"), Col(refused, "拒绝人"), Col(refused, "拒绝原因")));
            Approve(f.A2);
            DataSet completed = me.GetProcessedDoc(f.Be, "", "", 10, 1, out total, out real);
            // After A2's approval the record moves to the submitter's completed list with the last
            // approver and comment.
            Assert.Equal(("会议", "批准F", "同意"), (Col(completed, "摘要"), Col(completed, "审批人"), Col(completed, "审批意见")));
        }

        [Fact]
        public void RecordsApprovalStateAndHistoryAreRead()
        {
            Flow f = Setup("G");
            WorkflowRightManager rm = new WorkflowRightManager();
            rm.SetContext(db.Context);
            rm.Insert(new WorkflowRight { WorkflowID = f.Wf, RoleID = "G1", Owner = true });
            rm.Insert(new WorkflowRight { WorkflowID = f.Wf, RoleID = "G2", Viewer = true });
            // Owners and viewers are treated as using the workflow; a user with neither right is
            // not.
            Assert.Equal((true, true, false), (Wim(f.A1).BizIsUseWorkflow(f.Be), Wim(f.A2).BizIsUseWorkflow(f.Be), Wim(f.A3).BizIsUseWorkflow(f.Be)));
            // Rights give the level: 1 for owner, 2 for viewer, 0 for none.
            Assert.Equal((1, 2, 0), (Wim(f.A1).WorkflowRightLevel(f.Be), Wim(f.A2).WorkflowRightLevel(f.Be), Wim(f.A3).WorkflowRightLevel(f.Be)));

            string key = Record(f, "租车", 4000);
            WorkflowInstanceManager me = Wim(f.Submitter);
            // A record that was never committed has no instance, shown as state -1.
            Assert.Equal(-1, me.GetWorkflowState(f.Be, key));
            Assert.False(me.WorkflowHasInstance(f.Wf));
            me.CommitRow(f.Be, key, "");
            ProcessingWorkflow pw = ToDo(f.A1)[0];
            Approve(f.A1, key, "情况属实");
            Assert.True(me.WorkflowHasInstance(f.Wf));
            bool self;
            // The out flag is true for the user whose step is now current (A2), false for A1 who
            // has finished.
            Assert.Equal(((int)WorkflowState.Running, true), (Wim(f.A2).GetWorkflowState(f.Be, key, out self), self));
            Assert.Equal(((int)WorkflowState.Running, false), (Wim(f.A1).GetWorkflowState(f.Be, key, out self), self));
            Assert.Equal(1, me.GetWorkflowStates(f.Be, "'" + key + "'").Tables[0].Rows[0]["workflowstate"]);

            WorkflowInstance wi = me.GetWorkflowInstance(f.Be, key);
            Assert.Equal(("报销审批G", WorkflowState.Running), (wi.Name, wi.WorkflowState));
            // The details list each step reached, with the action state and the approver's name.
            Assert.Equal(new[] { ("审核", WorkflowActionState.Allow, "审核G"), ("批准", WorkflowActionState.Unprocessed, "") },
                wi.WorkflowInstanceDetail.Select(d => (d.Name, d.WorkflowActionState, d.OperatorName)));
            Assert.Equal(f.Wf, me.GetWorkflowInstance(wi.ID).WorkflowID);
            Assert.Single(me.GetWorkflowInstances(f.Be, key));
            // Results are joined by \r\n; the first line ends with the approver and his comment.
            Assert.EndsWith(" 审核G 审批：情况属实", me.GetWorkflowResult(f.Be, key).Split("\r\n")[0]);
            Assert.Equal(f.Submitter.UserID, me.GetWorkflowInitiator(pw));
        }

        [Fact]
        public void WithdrawAbortPullBackSuspendAndResume()
        {
            Flow f = Setup("H");
            WorkflowInstanceManager me = Wim(f.Submitter);
            string k1 = Commit(f, "差旅", 2000);
            string id = me.GetWorkflowInstance(f.Be, k1).ID;
            ProcessingWorkflow pw = ToDo(f.A1)[0];
            // A suspended instance is in Pend and hides its task until it is resumed.
            Assert.True(me.SuspendWorkflow(id));
            Assert.Equal((int)WorkflowState.Pend, me.GetWorkflowState(f.Be, k1));
            Assert.Empty(ToDo(f.A1));
            Assert.True(me.UnSuspendWorkflow(id));
            Assert.Single(ToDo(f.A1));

            // ProcessReturn by the submitter stops the instance and records the reason as the last
            // detail's result.
            me.ProcessReturn(f.Be, k1, "填错了");
            Assert.Equal((int)WorkflowState.Stop, me.GetWorkflowState(f.Be, k1));
            Assert.Empty(ToDo(f.A1));
            // A task fetched before the return can no longer be processed.
            Assert.Throws<Exception>(() => Wim(f.A1).ProcessAction(pw, WorkflowActionState.Allow, "同意"));
            Assert.Equal("填错了", me.GetWorkflowInstance(f.Be, k1).WorkflowInstanceDetail.Last().Result);

            string k2 = Commit(f, "会务", 2000);
            me.AbortInstance(f.Be, k2);
            Assert.Equal((int)WorkflowState.Stop, me.GetWorkflowState(f.Be, k2));
            string k3 = Commit(f, "餐费", 2000);
            // PullInstance leaves the instance without any details and removes the pending task.
            me.PullInstance(f.Be, k3);
            Assert.Empty(me.GetWorkflowInstance(f.Be, k3).WorkflowInstanceDetail);
            Assert.Empty(ToDo(f.A1));
        }

        [Fact]
        public void OverdueTasksAreRemindedOnceAndHurryMessagesReachTheApprover()
        {
            // Limit 8 hours, alert 2: a reminder is due 8-2 = 6 hours after a step starts.
            Flow f = Setup("I", 8, 2);
            string k1 = Commit(f, "加班餐", 2000);
            Commit(f, "夜班车", 2000);
            // a holder of the step's role who belongs to no organisation does not stop the run
            db.AddUserRole(db.AddUser("无部门I", "无此部门"), "I1");
            // The steps have only just started, so no reminder is due yet.
            new WorkflowInstanceManager().CheckProcessingWorkflow();
            Assert.Equal(0, Notices(f.A1));
            // Backdating the start by 7 hours passes the 6-hour point for both records.
            db.Sql("update WF_WorkflowInstanceDetail set StartDate=@p0 where WorkflowInstanceID in (select ID from WF_WorkflowInstance where WorkflowID=@p1)",
                DateTime.Now.AddHours(-7).ToString("yyyy-MM-dd HH:mm:ss"), f.Wf);
            new WorkflowInstanceManager().CheckProcessingWorkflow();
            Assert.Equal(2, Notices(f.A1));
            string sent = "select * from MSG_MessageSendDetail where receiveby in (@p0,'审核I@example.com')";
            // Two tasks, each sent by IM and by mail, give 4 send records for A1's user name or
            // e-mail.
            Assert.Equal(4, Count(sent, f.A1.UserName));
            // A third run adds nothing, so each overdue task is reminded once.
            new WorkflowInstanceManager().CheckProcessingWorkflow();
            Assert.Equal(2, Notices(f.A1));

            WorkflowInstanceManager me = Wim(f.Submitter);
            string id = me.GetWorkflowInstance(f.Be, k1).ID;
            // A hurry message adds one more notice and one more IM and mail, 6 send records in
            // all.
            me.SendHurryInfo(new WorkflowHurryInfo { WorkFlowInstanceID = id, SendBy = f.Submitter.UserName, SendOn = "2026-01-05 09:00:00", IsIM = true, IsMail = true });
            Assert.Equal(3, Notices(f.A1));
            Assert.Equal(6, Count(sent, f.A1.UserName));
            WorkflowHurryInfo h = Assert.Single(me.GetHurryInfo(id));
            // ReceiveBy holds the step's role with a leading space; SMS was not asked for.
            Assert.Equal((" I1", true, true, false), (h.ReceiveBy, h.IsIM, h.IsMail, h.IsSMS));
        }

        [Fact]
        public void CommentsAreListedForTheRecordAcrossItsInstances()
        {
            Flow f = Setup("J");
            string key = Commit(f, "咨询费", 2000);
            WorkflowInstanceManager a1 = Wim(f.A1), me = Wim(f.Submitter);
            string first = me.GetWorkflowInstance(f.Be, key).ID;
            Assert.True(a1.InsertWorkflowMessage(first, "请补'发票'", f.A1.UserID));
            // Return and recommit start a second instance, yet comments of the first still belong
            // to the record.
            me.ProcessReturn(f.Be, key, "补发票");
            me.CommitRow(f.Be, key, "");
            string second = me.GetWorkflowInstance(f.Be, key).ID;
            Assert.NotEqual(first, second);
            DataSet c = me.GetWorkflowMessage(second);
            Assert.Equal(("请补'发票'", "审核J"), (Col(c, "留言内容"), Col(c, "留言人")));
            Assert.EndsWith(" 审核J 留言：请补'发票'", me.GetMessage(f.Be, key));
            // The id column of the comment list deletes that comment.
            Assert.True(a1.DeleteWorkflowMessage(Col(c, "id")));
            Assert.Empty(me.GetWorkflowMessage(second).Tables[0].Rows);
            // an instance or user ID with a quote is stored as given
            Assert.True(a1.InsertWorkflowMessage("W'J", "看", "u'J"));
            Assert.Equal(1, Count("select * from wf_workflowinstancemessage where workflowinstanceid=@p0 and userid=@p1", "W'J", "u'J"));
        }

        [Fact]
        public void StatisticsCountTheCompletedInstances()
        {
            Flow f = Setup("K");
            // Both records are approved through both steps, so two instances complete; the third
            // stays running.
            foreach (string key in new[] { Commit(f, "甲", 2000), Commit(f, "乙", 3000) }) { Approve(f.A1, key); Approve(f.A2, key); }
            Commit(f, "丙", 4000);
            WorkflowInstanceManager m = Wim(db.Context);
            DataSet s = m.GetWorkflowStatistics("c.id='" + f.Wf + "'");
            // Only completed instances are counted, so 调用次数 is 2 and not 3.
            Assert.Equal(("审批流程", "报销审批K", "2"), (Col(s, "类型"), Col(s, "流程名称"), Col(s, "调用次数")));
            // Step statistics list each step name with its approver's name.
            Assert.Equal("审核,审核K,批准,批准K", Col(m.GetActionStatistics("d.id='" + f.Wf + "'"), "节点名称/用户"));
            int total, real;
            DataSet list = m.GetWorkflowInstance(f.Be, "c.id='" + f.Wf + "'", "", 10, 1, out total, out real);
            Assert.Equal(2, total);
            // The paged instance list holds the two completed records, named by their reasons.
            Assert.Equal("乙,甲", Col(list, "流程实例"));
        }
    }
}
