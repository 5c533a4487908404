/*
 * Drives the messaging and logging managers against the shared fixture database.
 * MessageSendManager covers the outgoing queue and its success and error archives.
 * UserMessageManager covers the inbox, notification preferences, mail, SMS and WeChat sending, and
 * to-do notices. LogManager covers the operation log, change marks and usage statistics. Queue,
 * Inbox and Log each build a fresh manager bound to a context, either the administrator's or a
 * test user's. Each test marks its rows with a prefix such as j97 in titles and user names,
 * because all tests write into one database and earlier rows stay. Pending relies on that prefix.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Pelleren.DataAccess;
using Pelleren.SqlServer;
using Xunit;
using DataRow = System.Data.DataRow;

namespace Backend.Tests
{
    // The outgoing queue and its archive, the inbox, notification settings and notices, the operation log.
    public class MessageLogTests : IClassFixture<DatabaseFixture>
    {
        readonly DatabaseFixture db;

        public MessageLogTests(DatabaseFixture db) { this.db = db; }

        MessageSendManager Queue()
        {
            // Each call returns a new manager bound to the fixture's administrator context.
            MessageSendManager m = new MessageSendManager();
            m.SetContext(db.Context);
            return m;
        }

        UserMessageManager Inbox(CurrentContext ctx)
        {
            // Binds the inbox manager to the given context, which may belong to a test user rather
            // than the administrator.
            UserMessageManager m = new UserMessageManager();
            m.SetContext(ctx);
            return m;
        }

        LogManager Log()
        {
            LogManager m = new LogManager();
            m.SetContext(db.Context);
            return m;
        }

        static MessageSend Message(MessageType type, string title, string plan, params string[] to)
        {
            // Builds one MessageSendDetail per recipient. With no recipients the detail list is
            // empty, the case that j96 nobody tests.
            return new MessageSend
            {
                MessageType = type, Title = title, Content = "text of " + title, PlanSendDate = plan, SendBy = "admin",
                UserName = "admin", MessageSendDetail = to.Select(t => new MessageSendDetail { ReceiveBy = t }).ToList()
            };
        }

        List<MessageSend> Pending(MessageType type, string title)
        {
            // Lists all queued messages of the type with empty date bounds. It keeps only non-null
            // entries whose title starts with the prefix, so rows from other tests drop out.
            return Queue().GetMessage(type, "", "").Where(x => x != null && x.Title.StartsWith(title)).ToList();
        }

        // A user row as the user screens leave it, and the context a front end gives that user.
        CurrentContext AddUser(string name, string email, string mobile, string weixin)
        {
            // Writes the user row directly with IsDirector and IsDisabled at 0 and an ID of U-
            // plus the name. The context copies the administrator's system parameters into a new
            // dictionary, so a test can change UseMessage there without touching db.Context.
            db.Sql("insert into Base_User (UserID, UserName, Email, Mobile, WeixinUserID, IsDirector, IsDisabled) values (@p0, @p1, @p2, @p3, @p4, 0, 0)",
                "U-" + name, name, email, mobile, weixin);
            return new CurrentContext
            {
                UserID = "U-" + name, UserName = name, LoginName = name, SysPara = new Dictionary<string, string>(db.Context.SysPara)
            };
        }

        [Fact]
        public void QueuedMessagesAreListedByTypeWithTheirRecipients()
        {
            MessageSendManager m = Queue();
            // Both messages are queued, yet Pending returns only j96 mail, so a mail with no
            // recipients is not listed.
            Assert.True(m.InsertMessage(new List<MessageSend> {
                Message(MessageType.邮件, "j96 mail", "2026-03-01 09:00:00", "a@x.cn", "b@x.cn"),
                Message(MessageType.邮件, "j96 nobody", "2026-03-01 09:00:00") }));
            // The single-message overload returns the new ID, which is compared below with the
            // listed SMS's ID.
            string id = m.InsertMessage(Message(MessageType.短信, "j96 sms", "2026-03-01 09:00:00", "13800000000"));

            MessageSend mail = Assert.Single(Pending(MessageType.邮件, "j96"));
            Assert.Equal("j96 mail", mail.Title);
            Assert.Equal(new[] { "a@x.cn", "b@x.cn" }, mail.MessageSendDetail.Select(d => d.ReceiveBy).OrderBy(r => r));
            MessageSend sms = Assert.Single(Pending(MessageType.短信, "j96"));
            Assert.Equal(id, sms.ID);
            Assert.Equal("13800000000", sms.MessageSendDetail[0].ReceiveBy);
            // The second argument is a lower bound on the planned date. From 2026-03-02 on, the
            // mail planned for 2026-03-01 is no longer listed.
            Assert.DoesNotContain(m.GetMessage(MessageType.邮件, "2026-03-02", ""), x => x != null && x.Title == "j96 mail");
        }

        [Fact]
        public void PendingMailHandedToSenderIsArchivedAfterSendComplete()
        {
            MessageSendManager m = Queue();
            m.InsertMessage(Message(MessageType.邮件, "j97 ok", "2026-02-01 08:00:00", "ok@x.cn"));
            m.InsertMessage(Message(MessageType.邮件, "j97 bad", "2026-02-02 08:00:00", "bad@x.cn"));

            // The first range covers both j97 mails and yields j97 ok, the one planned earlier.
            // The second range covers only j97 bad.
            MessageSend ok = m.GetOneMessage(MessageType.邮件, "2026-02-01", "2026-02-02 23:59:59");
            Assert.Equal("j97 ok", ok.Title);
            MessageSend bad = m.GetOneMessage(MessageType.邮件, "2026-02-02", "2026-02-02 23:59:59");
            // SendComplete takes the sent list and the failed list. RealSendDate marks a success
            // and SendErrorDate a failure, and after the call neither message remains in the
            // queue.
            ok.RealSendDate = "2026-02-01 08:00:05";
            bad.SendErrorDate = "2026-02-02 08:00:05";
            Assert.True(m.SendComplete(new List<MessageSend> { ok }, new List<MessageSend> { bad }));

            Assert.Empty(Pending(MessageType.邮件, "j97"));
            MessageSend sent = Assert.Single(m.GetSuccessSendMessage("2026-02-01", "2026-02-01 23:59:59"));
            Assert.Equal("j97 ok", sent.Title);
            Assert.Equal("ok@x.cn", sent.MessageSendDetail.Single().ReceiveBy);
            // The date-range lookup gives the failed message; its ID then fetches it again
            // together with its recipient details.
            MessageSend failed = Assert.Single(m.GetErrorSendMessage("2026-02-02", "2026-02-02 23:59:59"));
            Assert.Equal("bad@x.cn", m.GetErrorSendMessage(failed.ID).MessageSendDetail.Single().ReceiveBy);
        }

        [Fact]
        public void ArchiveIsPagedWithTypeNamesResentAndPurged()
        {
            MessageSendManager m = Queue();
            m.InsertMessage(Message(MessageType.邮件, "j98 mail", "2026-01-05 10:00:00", "m@x.cn"));
            m.InsertMessage(Message(MessageType.微信, "j98 weixin", "2026-01-05 10:00:00", "wx-98"));
            m.InsertMessage(Message(MessageType.短信, "j98 sms", "2026-01-05 10:00:00", "13900000000"));
            // Mail and WeChat go to the sent list and SMS to the failed list. That leaves two rows
            // in the success archive and one in the error archive.
            List<MessageSend> done = Pending(MessageType.邮件, "j98").Concat(Pending(MessageType.微信, "j98")).ToList();
            done.ForEach(x => x.RealSendDate = "2026-01-05 10:00:01");
            List<MessageSend> failed = Pending(MessageType.短信, "j98");
            failed[0].SendErrorDate = "2026-01-05 10:00:01";
            Assert.True(m.SendComplete(done, failed));

            int total, real;
            // The paged overload takes a where clause on the title, page size 10 and page 1, and
            // returns its counts through out parameters. Types come back under 消息类型 as names, not
            // numbers.
            DataSet page = m.GetSuccessSendMessage("", "title like 'j98%'", "标题", 10, 1, out total, out real);
            Assert.Equal(2, total);
            Assert.Equal(new[] { "邮件", "微信" }, page.Tables[0].Rows.Cast<DataRow>().Select(r => r["消息类型"].ToString()));
            DataSet errors = m.GetErrorSendMessage("", "title like 'j98%'", "", 10, 1, out total, out real);
            Assert.Equal("短信", errors.Tables[0].Rows.Cast<DataRow>().Single()["消息类型"].ToString());

            // ReSendMessage puts the failed SMS back in the queue with its recipient and empties
            // that day's error archive. The success archive for the day is then purged.
            Assert.True(m.ReSendMessage(m.GetErrorSendMessage("2026-01-05", "2026-01-05 23:59:59")));
            Assert.Equal("13900000000", Assert.Single(Pending(MessageType.短信, "j98")).MessageSendDetail[0].ReceiveBy);
            Assert.Empty(m.GetErrorSendMessage("2026-01-05", "2026-01-05 23:59:59"));
            Assert.True(m.DeleteSuccessSendMessage("2026-01-05", "2026-01-05 23:59:59"));
            Assert.Empty(m.GetSuccessSendMessage("2026-01-05", "2026-01-05 23:59:59"));
        }

        [Fact]
        public void InAppMessageIsUnreadThenReadAndQueuedForTheImSenderOnlyWhenUseMessageIsOn()
        {
            // The message-centre copy is queued as an instant message for the user's name.
            CurrentContext ctx = AddUser("j99", "j99@x.cn", "", "");
            // The manager is bound to the user's own context, whose UseMessage value decides later
            // whether an instant message is queued.
            UserMessageManager inbox = Inbox(ctx);
            inbox.SendMessage(ctx.UserID, "请审核报销单 j99", "B99", "K99", ctx);
            // The queued content joins the description and the third and fourth arguments with |,
            // giving 请审核报销单 j99|B99|K99.
            MessageSend im = Assert.Single(Queue().GetSystemMessage("", "", "j99"));
            Assert.Equal(("消息中心通知", "请审核报销单 j99|B99|K99"), (im.Title, im.Content));

            // The same call adds an inbox entry coded 系统消息 with K99 as KeyValue. SetMessageRead
            // removes it from the unread list, but it can still be read by its ID.
            UserMessageInstance unread = Assert.Single(inbox.GetUnReadMessage(ctx.UserID));
            Assert.False(unread.HaveRead);
            Assert.Equal(MessageCode.系统消息, unread.MessageCode);
            Assert.Equal("K99", unread.KeyValue);
            inbox.SetMessageRead(unread.ID);
            Assert.Empty(inbox.GetUnReadMessage(ctx.UserID));
            Assert.True(inbox.GetMessage(unread.ID).HaveRead);
            Assert.Equal("请审核报销单 j99", Assert.Single(inbox.GetUserMessage(10)).Description);
            int total, real;
            DataSet page = inbox.GetUserMessage("", "", "消息日期", 10, 1, out total, out real);
            Assert.Equal(1, total);
            // The paged inbox listing shows a read entry as √ under 已读.
            Assert.Equal("√", page.Tables[0].Rows[0]["已读"].ToString());

            // With UseMessage at 否 in the user's own context, the second send adds an inbox entry
            // but queues nothing. The queue still holds one message and the inbox two.
            ctx.SysPara["UseMessage"] = "否";
            inbox.SendMessage(ctx.UserID, "j99 第二条", "B99", "K99", ctx);
            Assert.Single(Queue().GetSystemMessage("", "", "j99"));
            Assert.Equal(2, inbox.GetMessageInstance(ctx.UserID).Count);
        }

        [Fact]
        public void InboxIsPurgedByDateRangeAndCleared()
        {
            // DeleteUserMessage keeps messages outside the range; ClearUserMessage empties the inbox.
            CurrentContext ctx = AddUser("j99d", "", "", "");
            UserMessageManager inbox = Inbox(ctx);
            // The entries are dated 10 and 20 January, so the 1 to 15 January purge removes only
            // the first.
            foreach (string day in new[] { "2026-01-10", "2026-01-20" })
                inbox.InsertUserMessage(new UserMessageInstance {
                    UserID = ctx.UserID, MessageCode = MessageCode.流程消息, Description = day, MessageDate = day + " 09:00:00" });

            Assert.True(inbox.DeleteUserMessage("2026-01-01", "2026-01-15"));
            Assert.Equal("2026-01-20", Assert.Single(inbox.GetUserMessage("2026-01-01", "2026-12-31")).Description);
            Assert.True(inbox.ClearUserMessage(ctx.UserID));
            Assert.Empty(inbox.GetMessageInstance(ctx.UserID));
        }

        [Fact]
        public void NotificationPreferenceIsSavedReplacedAndAbsentPerCode()
        {
            UserMessageManager m = Inbox(db.Context);
            // The second save for the same user and code replaces the first instead of adding a
            // row. The read-back follows the second call, and a code with no saved set reads as
            // null.
            Assert.True(m.SaveUserMessageSet(new UserMessageSet("u100", MessageCode.待办消息, true, false, false, true)));
            Assert.True(m.SaveUserMessageSet(new UserMessageSet("u100", MessageCode.待办消息, false, true, false, false)));

            UserMessageSet set = m.GetUserMessageSet("u100", MessageCode.待办消息);
            Assert.False(set.IsIM);
            Assert.True(set.IsEmail);
            Assert.False(set.IsWeixin);
            Assert.Null(m.GetUserMessageSet("u100", MessageCode.流程消息));
        }

        [Fact]
        public void MailSmsAndWeixinAreQueuedToTheUsersAddresses()
        {
            CurrentContext ctx = AddUser("j101", "j101@x.cn", "13700000101", "wx-101");
            UserMessageManager m = Inbox(ctx);
            // The line break in the title comes back as two spaces: j101 合同\r\n已到期 is queued as
            // j101 合同  已到期.
            m.SendMail(ctx.UserID, "j101 合同\r\n已到期");
            // SendSMS takes the user ID last, unlike SendMail and SendWeixin.
            m.SendSMS("j101 短信内容", "j101 sms", ctx.UserID);
            m.SendWeixin(ctx.UserID, "j101 weixin");

            // Each channel takes its address from the user row: Email, Mobile and WeixinUserID.
            MessageSend mail = Assert.Single(Pending(MessageType.邮件, "j101"));
            Assert.Equal("j101 合同  已到期", mail.Title);
            Assert.Equal("j101@x.cn", mail.MessageSendDetail[0].ReceiveBy);
            Assert.Equal("13700000101", Assert.Single(Pending(MessageType.短信, "j101")).MessageSendDetail[0].ReceiveBy);
            Assert.Equal("wx-101", Assert.Single(Pending(MessageType.微信, "j101")).MessageSendDetail[0].ReceiveBy);
        }

        [Fact]
        public void NothingIsQueuedForAMissingUserOrAddress()
        {
            // No user, no mobile, no WeChat id: nothing to queue.
            CurrentContext ctx = AddUser("j101n", "", "", "");
            // None of the three calls throws, even with an unknown user ID or an empty address.
            UserMessageManager m = Inbox(ctx);
            m.SendMail("no-such-user", "j101n mail");
            m.SendSMS("j101n", "j101n sms", ctx.UserID);
            m.SendWeixin(ctx.UserID, "j101n weixin");

            Assert.Empty(Pending(MessageType.邮件, "j101n"));
            Assert.Empty(Pending(MessageType.短信, "j101n"));
            Assert.Empty(Pending(MessageType.微信, "j101n"));
        }

        [Fact]
        public void ToDoPreferenceDecidesWhetherAWorkflowToDoNoticeIsQueued()
        {
            // The step's role holders get the to-do notice as their 待办消息 preference says.
            CurrentContext ctx = AddUser("j102", "j102@x.cn", "", "");
            // Both users hold R102, the role of step 部门审核, but only j102 saves a 待办消息 preference
            // below.
            CurrentContext other = AddUser("j102b", "j102b@x.cn", "", "");
            foreach (string u in new[] { ctx.UserID, other.UserID })
                db.AddUserRole(u, "R102");
            WorkflowManager wm = new WorkflowManager();
            wm.SetContext(db.Context);
            string wfID = wm.Insert(new Workflow("", "WF102", "报销审批", true, "2026-01-01", "2030-12-31", "B102", "",
                EntityClasses.Base, "", ""), "");
            WorkflowActionManager am = new WorkflowActionManager();
            am.SetContext(db.Context);
            am.Insert(new WorkflowAction { WorkflowID = wfID, Name = "部门审核", RoleID = new List<string> { "R102" },
                WorkflowOutput = new List<WorkflowOutput>() });
            UserMessageManager m = Inbox(db.Context);
            m.SaveUserMessageSet(new UserMessageSet(ctx.UserID, MessageCode.待办消息, true, true, false, false));

            // The step is found by its action ID. j102, with the first two flags on, gets an
            // unread 待办消息 notice carrying MessageDesc and a mail titled from 待处理 j102. j102b, with
            // no saved preference, gets nothing.
            m.ProcessingTaskMessage(new ProcessingWorkflow { WorkflowActionID = am.Get(wfID, "部门审核").ID, OperatorID = "",
                BizEntityID = "B102", RowID = "R-1", MessageDesc = "j102 报销单 100元" });

            UserMessageInstance notice = Assert.Single(m.GetUnReadMessage(ctx.UserID));
            Assert.Equal(MessageCode.待办消息, notice.MessageCode);
            Assert.Equal("j102 报销单 100元", notice.Description);
            Assert.Equal("j102@x.cn", Assert.Single(Pending(MessageType.邮件, "待处理 j102")).MessageSendDetail[0].ReceiveBy);
            Assert.Empty(m.GetUnReadMessage(other.UserID));
        }

        [Fact]
        public void OfficeflowToDoNoticeNeedsTheToDoPreference()
        {
            // The collaboration to-do goes to the operator's inbox only with an IM preference.
            UserMessageManager m = Inbox(db.Context);
            // The same call is made twice. Before any preference the inbox stays empty; after an
            // IM-only 待办消息 set it holds one 协同待办 notice whose description prefixes the title with
            // 待处理协同：.
            CurrentContext ctx = AddUser("j102o", "", "", "");
            ProcessingOfficeflow pw = new ProcessingOfficeflow { OperatorID = ctx.UserID, Title = "j102o 会议纪要", OfficeflowInstanceDetailID = "D1" };
            m.ProcessingTaskMessage(pw);
            Assert.Empty(m.GetMessageInstance(ctx.UserID));

            m.SaveUserMessageSet(new UserMessageSet(ctx.UserID, MessageCode.待办消息, true, false, false, false));
            m.ProcessingTaskMessage(pw);
            UserMessageInstance notice = Assert.Single(m.GetMessageInstance(ctx.UserID));
            Assert.Equal(MessageCode.协同待办, notice.MessageCode);
            Assert.Equal("待处理协同：j102o 会议纪要", notice.Description);
        }

        [Fact]
        public void MessageServerSettingsReplaceThePreviousOnes()
        {
            UserMessageManager m = Inbox(db.Context);
            // The second save replaces this one, so only smtp.x.cn with five retries is read back.
            m.SaveMessageServicePara(new MessageServerPara { ServiceName = "smtp.old.cn", MessageRetryTimes = 1 });
            Assert.True(m.SaveMessageServicePara(new MessageServerPara { ServiceName = "smtp.x.cn", ServicePort = "25",
                MailAddress = "sys@x.cn", MailPassword = "p'w", SmsUserName = "sms1", SMSSign = "【X】", MessageRetryTimes = 5 }));

            MessageServerPara p = m.GetMessageServicePara();
            Assert.Equal("smtp.x.cn", p.ServiceName);
            // The quote in the password and the full-width brackets in the sign come back
            // unchanged.
            Assert.Equal("p'w", p.MailPassword);
            Assert.Equal("【X】", p.SMSSign);
            Assert.Equal(5, p.MessageRetryTimes);
        }

        [Fact]
        public void LogEntryIsListedAndPurged()
        {
            LogManager log = Log();
            // The arguments run user, time, module, operation type, remark and IP address. The IP
            // from getIPAddress is listed in a form that holds a parenthesis.
            log.RegisterLog("j104", "2026-04-01 09:30:00", "报销单", "新增", "单号 BX-1", LogManager.getIPAddress());
            log.RegisterLog("", "2026-04-01 09:31:00", "报销单", "新增", "no user", "");

            // The user argument j10 finds j104's entry, so it matches part of a name. The entry
            // written with an empty user is not listed.
            DataRow row = log.GetLog(new System.DateTime(2026, 4, 1), new System.DateTime(2026, 4, 1, 23, 59, 59), "j10").Rows.Cast<DataRow>().Single();
            Assert.Equal("新增", row["操作类型"]);
            Assert.Contains("(", row["IP地址"].ToString());
            int total, real;
            DataSet page = log.GetLog("", "username='j104'", "时间", 10, 1, out total, out real);
            Assert.Equal(1, total);
            Assert.Equal("单号 BX-1", page.Tables[0].Rows[0]["备注"]);

            // DeleteLog takes a where clause; the lookup afterwards finds no j104 entry.
            log.DeleteLog("username='j104'");
            Assert.Empty(log.GetLog(System.DateTime.MinValue, System.DateTime.MinValue, "j104").Rows);
        }

        [Fact]
        public void ChangeMarksAreListedAndPurged()
        {
            // A mark as a record's deletion leaves it.
            db.Sql("insert into Base_DataEntityMark (DataEntityID, KeyValue, MarkBy, MarkOn, MarkInfo, MarkType, BizKey) values (@p0, @p1, @p2, @p3, @p4, @p5, @p6)",
                "DE105", "K105", "j105", "2026-05-01 10:00:00", "金额 100→200", "Update", "BX-105");
            // The mark's MarkType Update is listed under 操作类型 as 更新数据.
            LogManager log = Log();

            // A MinValue end date sets no upper bound here, since the mark at 10:00 on 1 May is
            // still found.
            DataRow row = log.GetMark(new System.DateTime(2026, 5, 1), System.DateTime.MinValue, "j105").Rows.Cast<DataRow>().Single();
            Assert.Equal("更新数据", row["操作类型"]);
            Assert.Equal("BX-105", row["业务主键"]);
            int total, real;
            DataSet page = log.GetMark("", "markby='j105'", "", 10, 1, out total, out real);
            Assert.Equal(1, total);
            Assert.Equal("金额 100→200", page.Tables[0].Rows[0]["操作内容"]);

            log.DeleteMark("markby='j105'");
            Assert.Empty(log.GetMark(System.DateTime.MinValue, System.DateTime.MinValue, "j105").Rows);
        }

        [Fact]
        public void UsageStatisticsCountEntriesAndTheLastEntryDecidesOnline()
        {
            // The entity's name matches the module text of the log entries, which is how hits are
            // tied to BE106.
            db.Sql("insert into Base_BizEntity (ID, BizEntityName, SystemEntity) values (@p0, @p1, 0)", "BE106", "j106 报销单");
            LogManager log = Log();
            // The 系统 entry at 08:00 matches no entity. j106 报销单 gets three entries: 进入 at 08:05
            // and 08:10, then 退出 at 08:20.
            log.RegisterLog("j106", "2026-06-01 08:00:00", "系统", "进入", "", "");
            log.RegisterLog("j106", "2026-06-01 08:05:00", "j106 报销单", "进入", "", "");
            log.RegisterLog("j106", "2026-06-01 08:10:00", "j106 报销单", "进入", "", "");
            log.RegisterLog("j106", "2026-06-01 08:20:00", "j106 报销单", "退出", "", "");

            // The hit count comes back in Code as text: 3 for the three entries on j106 报销单.
            BizEntity hit = Assert.Single(log.GetLogByCount("j106"));
            Assert.Equal("BE106", hit.ID);
            Assert.Equal("3", hit.Code);
            Assert.Equal("3", Assert.Single(log.GetRecentlyLogByCount("j106")).Code);
            Assert.Equal("BE106", log.GetRecentlyLogByDate("j106")[0].ID);
            // The user's last entry on the module before the given time decides the result. At
            // 08:15 that is the 08:10 进入, so online; at 08:30 it is the 08:20 退出, so not.
            Assert.True(log.IsOnline("j106 报销单", "j106", "2026-06-01 08:15:00"));
            Assert.False(log.IsOnline("j106 报销单", "j106", "2026-06-01 08:30:00"));
            // The entries at 08:05, 08:10 and 08:20 fall between 08:01 and 09:00, giving three
            // rows.
            Assert.Equal(3, log.GetLogForOnline("j106 报销单", "2026-06-01 08:01:00", "2026-06-01 09:00:00").Tables[0].Rows.Count);
            Assert.Contains(log.GetActiveUser().Tables[0].Rows.Cast<DataRow>(), r => r["username"].ToString() == "j106");
            // GetActiveModule reports HitCount 2 for the module, while GetLogByCount gave 3 for
            // it.
            Assert.Equal(2, log.GetActiveModule().Tables[0].Rows.Cast<DataRow>().Single(r => r["modulename"].ToString() == "j106 报销单")["HitCount"]);
        }
    }
}
