// Pelleren.DataAccess: users, roles, rights and messages.
using System.Collections.Generic;

namespace Pelleren.DataAccess
{
    /// <summary>
    /// Account record holding organization, contact details, a disabled flag and password-error
    /// bookkeeping; PwdUpdateOn and PwdErrorTime are strings, so this class does no date parsing or
    /// comparison.
    /// </summary>
    public class User
    {
        /// <summary>
        /// Leaves every string null, both flags false and PwdErrorCount zero.
        /// </summary>
        public User()
        { }

        /// <summary>
        /// Copies the 13 arguments unchanged into the same-named properties; password is stored
        /// exactly as passed, and org and orgName are separate arguments, so ORG and ORGName are
        /// only as consistent as the caller makes them.
        /// </summary>
        public User(string id, string name, string org, string password, bool isDirector, string email, string mobile,
            bool isDisabled, string orgName, string pwdUpdateOn, string weixinUserID, int pwdErrorCount,
            string pwdErrorTime)
        {
            ID = id;
            Name = name;
            ORG = org;
            Password = password;
            IsDirector = isDirector;
            Email = email;
            Mobile = mobile;
            IsDisabled = isDisabled;
            ORGName = orgName;
            PwdUpdateOn = pwdUpdateOn;
            WeixinUserID = weixinUserID;
            PwdErrorCount = pwdErrorCount;
            PwdErrorTime = pwdErrorTime;
        }

        public string Email { get; set; }
        public string ID { get; set; }
        public string Mobile { get; set; }
        public string Name { get; set; }
        public string ORG { get; set; }
        public string Password { get; set; }
        public string WeixinUserID { get; set; }
        public string ORGName { get; set; }
        public string PwdUpdateOn { get; set; }
        public string PwdErrorTime { get; set; }
        public bool IsDirector { get; set; }
        public bool IsDisabled { get; set; }
        public int PwdErrorCount { get; set; }
    }

    /// <summary>
    /// Holds ID and RoleID as two separate strings, both set from the constructor with no check on
    /// either.
    /// </summary>
    public class Role
    {
        public Role(string id, string name, string roleID)
        {
            ID = id;
            Name = name;
            RoleID = roleID;
        }

        public string Name { get; set; }
        public string RoleID { get; set; }
        public string ID { get; set; }
    }

    /// <summary>
    /// A hand-over of rights from one user to another for a period; StartDate and EndDate are
    /// strings, and IsActivity is a stored flag that this class does not derive from those dates.
    /// </summary>
    public class RoleAccredit
    {
        public string EndDate { get; set; }
        public string FromUserID { get; set; }
        public string ID { get; set; }
        public string StartDate { get; set; }
        public string ToUserID { get; set; }
        public string ToUserName { get; set; }
        public bool IsActivity { get; set; }
    }

    /// <summary>
    /// Read and write flags for one role on one column, which is named by both a business column ID
    /// and a data entity and column ID.
    /// </summary>
    public class RoleDataRight
    {
        public bool AllowRead { get; set; }
        public bool AllowWrite { get; set; }
        public string BizColumnID { get; set; }
        public string BizEntityID { get; set; }
        public string ColumnID { get; set; }
        public string ColumnName { get; set; }
        public string DataEntityID { get; set; }
        public string RoleID { get; set; }
    }

    /// <summary>
    /// Per-role, per-business-entity permission flags, all false on a new instance, so a right
    /// exists only once a caller sets it.
    /// </summary>
    public class RoleRight
    {
        public bool AllowAdd { get; set; }
        public bool AllowApprove { get; set; }
        public bool AllowDelete { get; set; }
        public bool AllowEdit { get; set; }
        public bool AllowOutput { get; set; }
        public bool AllowRead { get; set; }
        public bool ImportFromExcel { get; set; }
        public bool OrgSecurity { get; set; }
        public bool OutputToExcel { get; set; }
        public bool RoleSecurity { get; set; }
        public bool UiDesign { get; set; }
        public bool UpdateFromExcel { get; set; }
        public bool UserSecurity { get; set; }
        public string BizEntityID { get; set; }
        public string ID { get; set; }
        public string RoleID { get; set; }
    }

    /// <summary>
    /// Read and write flags for one role on one system function.
    /// </summary>
    public class RoleSysRight
    {
        public bool AllowRead { get; set; }
        public bool AllowWrite { get; set; }
        public string ID { get; set; }
        public string RoleID { get; set; }
        public string SysFunctionID { get; set; }
    }

    public class SysFunction
    {
        public SysFunction(string id, string name)
        {
            ID = id;
            Name = name;
        }

        public string ID { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// One outgoing message; the date fields are strings, and MessageSendDetail stays null until
    /// assigned, holding one entry per receiver and key value.
    /// </summary>
    public class MessageSend
    {
        public string Content { get; set; }
        public string FromAddress { get; set; }
        public string ID { get; set; }
        public string PlanSendDate { get; set; }
        public string RealSendDate { get; set; }
        public string SendBy { get; set; }
        public string SendErrorDate { get; set; }
        public string Title { get; set; }
        public string UserName { get; set; }
        public MessageCode MessageCode { get; set; }
        public List<MessageSendDetail> MessageSendDetail { get; set; }
        public MessageType MessageType { get; set; }
        public bool SystemMessage { get; set; }
    }

    public class MessageSendDetail
    {
        public string ID { get; set; }
        public string KeyValue { get; set; }
        public string ReceiveBy { get; set; }
    }

    /// <summary>
    /// Settings for sending messages: ports are stored as strings, the SMS fields come in two sets
    /// (names without and with the 2 suffix), and MessageRetryTimes is the only numeric member.
    /// </summary>
    public class MessageServerPara
    {
        public string ImPort { get; set; }
        public string ImServer { get; set; }
        public string MailAddress { get; set; }
        public string MailPassword { get; set; }
        public string ServiceName { get; set; }
        public string ServicePort { get; set; }
        public string SmsNumber { get; set; }
        public string SmsNumber2 { get; set; }
        public string SmsPassword { get; set; }
        public string SmsPassword2 { get; set; }
        public string SmsReceiveAddress { get; set; }
        public string SmsReceiveAddress2 { get; set; }
        public string SMSSign { get; set; }
        public string SmsUserName { get; set; }
        public string SmsUserName2 { get; set; }
        public int MessageRetryTimes { get; set; }
    }

    /// <summary>
    /// One message delivered to a user about a record, found by BizEntityID and KeyValue; HaveRead
    /// starts false.
    /// </summary>
    public class UserMessageInstance
    {
        public string BizEntityID { get; set; }
        public string Description { get; set; }
        public string ID { get; set; }
        public string KeyValue { get; set; }
        public string MessageDate { get; set; }
        public string UserID { get; set; }
        public bool HaveRead { get; set; }
        public MessageCode MessageCode { get; set; }
    }

    /// <summary>
    /// Per-user, per-MessageCode choice of channels, one flag each for IM, e-mail, mobile and
    /// WeixinUserID-based delivery, all set through the constructor.
    /// </summary>
    public class UserMessageSet
    {
        public UserMessageSet(string userID, MessageCode messageCode, bool isIM, bool isEmail, bool isMobile,
            bool isWeixin)
        {
            UserID = userID;
            MessageCode = messageCode;
            IsIM = isIM;
            IsEmail = isEmail;
            IsMobile = isMobile;
            IsWeixin = isWeixin;
        }

        public bool IsEmail { get; set; }
        public bool IsIM { get; set; }
        public bool IsMobile { get; set; }
        public bool IsWeixin { get; set; }
        public MessageCode MessageCode { get; set; }
        public string UserID { get; set; }
    }
}
