// Pelleren.DataAccess: business flows, workflows, office flows and their instances.
using System.Collections.Generic;

namespace Pelleren.DataAccess
{
    /// <summary>
    /// Holds one business flow definition. The constructor takes eleven values and sets every
    /// property except Xoml, which stays null until assigned. With no parameterless constructor,
    /// every creation must supply all eleven. No property in the flow classes here has an
    /// initializer.
    /// </summary>
    public class Bizflow
    {
        public Bizflow(string id, string code, string name, bool isBottom, string beginDate, string endDate,
            string bizEntityID, string dataEntityID, EntityClasses entityClass, string description, string messageDesc)
        {
            ID = id;
            Code = code;
            Name = name;
            IsBottom = isBottom;
            BeginDate = beginDate;
            EndDate = endDate;
            BizEntityID = bizEntityID;
            DataEntityID = dataEntityID;
            EntityClass = entityClass;
            Description = description;
            MessageDesc = messageDesc;
        }

        /// <summary>
        /// The dates are plain strings. Nothing here parses them or checks their order, so a
        /// BeginDate later than EndDate is kept as given.
        /// </summary>
        public string BeginDate { get; set; }
        public string BizEntityID { get; set; }
        public string Code { get; set; }
        public string DataEntityID { get; set; }
        public string Description { get; set; }
        public string EndDate { get; set; }
        public string ID { get; set; }
        public string MessageDesc { get; set; }
        public string Name { get; set; }
        public string Xoml { get; set; }
        /// <summary>
        /// An int cast to EntityClasses outside 0 to 5 is stored without complaint.
        /// </summary>
        public EntityClasses EntityClass { get; set; }
        public bool IsBottom { get; set; }
    }

    /// <summary>
    /// None of the list properties is initialised, unlike those in CurrentContext. Each is null on
    /// a new object and must be assigned before items are added. The decimals start at 0,
    /// ActionClassID at Head and ProcessType at PreOperator, the zero members of their enums.
    /// </summary>
    public class BizflowAction
    {
        public BizflowActionClass ActionClassID { get; set; }
        /// <summary>
        /// Both limits are plain decimals with no unit or range enforced here, and 0 is their
        /// default.
        /// </summary>
        public decimal ActionTimeLimit { get; set; }
        public decimal AlertTimeLimit { get; set; }
        public bool AllowAbort { get; set; }
        public bool AllowReturn { get; set; }
        public bool AutoComplete { get; set; }
        public bool CanStart { get; set; }
        public bool ParaBranch { get; set; }
        public bool RoleFormIsUser { get; set; }
        public bool TimeLimitSendIM { get; set; }
        public bool TimeLimitSendMail { get; set; }
        public bool TimeLimitSendSMS { get; set; }
        public bool TimeLimitSendWeixin { get; set; }
        public List<string> AllowReturns { get; set; }
        public List<string> RoleID { get; set; }
        public string BizEntityID { get; set; }
        public string BizFilter { get; set; }
        public string BizflowID { get; set; }
        public string CompleteCondition { get; set; }
        public string DataEntityID { get; set; }
        public string Description { get; set; }
        public string ID { get; set; }
        public string Name { get; set; }
        public string RoleFromBizEntity { get; set; }
        public string RoleFromColumn { get; set; }
        public string RoleFromCondition { get; set; }
        public string TransferCondition { get; set; }
        public List<BizflowActionRight> BizflowActionRights { get; set; }
        /// <summary>
        /// The property name is spelled BizflowActoinInputs, and any code that binds to it by name
        /// must use that spelling.
        /// </summary>
        public List<BizflowActionInput> BizflowActoinInputs { get; set; }
        /// <summary>
        /// This one is typed IList while its siblings are List. Any IList can be assigned, but
        /// List-only methods such as AddRange need a cast.
        /// </summary>
        public IList<BizflowOutput> BizflowOutput { get; set; }
        public List<BizflowAction.OperatorIDFrom> OperatorIDFroms { get; set; }
        public ProcessTypes ProcessType { get; set; }

        /// <summary>
        /// Nested inside BizflowAction, so code outside refers to it as
        /// BizflowAction.OperatorIDFrom. Each instance pairs a BizEntityID with a DataColumnID.
        /// </summary>
        public class OperatorIDFrom
        {
            public string BizEntityID { get; set; }
            public string DataColumnID { get; set; }
        }
    }

    /// <summary>
    /// Nothing here decides which of the three From properties applies. All of them may be null or
    /// set together, and reading code must choose.
    /// </summary>
    public class BizflowActionInput
    {
        public string BizflowActionID { get; set; }
        public string DataColumnID { get; set; }
        public string FromBizEntityID { get; set; }
        public string FromConstant { get; set; }
        public string FromDataColumnID { get; set; }
    }

    /// <summary>
    /// The IDs and their display names are independent strings, and nothing keeps a name in step
    /// with its ID. AllowRead, AllowWrite and InheritanceFromBE all start false.
    /// </summary>
    public class BizflowActionRight
    {
        public bool AllowRead { get; set; }
        public bool AllowWrite { get; set; }
        public bool InheritanceFromBE { get; set; }
        public string BizflowActionID { get; set; }
        public string DataColumnID { get; set; }
        public string DataColumnName { get; set; }
        public string DataEntityID { get; set; }
        public string DataEntityName { get; set; }
    }

    /// <summary>
    /// The four channel flags are independent, so any mix can be set, including none. SendOn is
    /// text, not a DateTime.
    /// </summary>
    public class BizflowHurryInfo
    {
        public string BizflowInstanceID { get; set; }
        public string ReceiveBy { get; set; }
        public string SendBy { get; set; }
        public string SendOn { get; set; }
        public bool IsIM { get; set; }
        public bool IsMail { get; set; }
        public bool IsSMS { get; set; }
        public bool IsWeixin { get; set; }
    }

    /// <summary>
    /// A new object's BizflowState is Terminate, the enum's 0 value, until it is set.
    /// BizflowInstanceDetail starts null.
    /// </summary>
    public class BizflowInstance
    {
        public string BizEntityID { get; set; }
        public string BizflowID { get; set; }
        public string Description { get; set; }
        public string ID { get; set; }
        public string Name { get; set; }
        public string RowID { get; set; }
        public IList<BizflowInstanceDetail> BizflowInstanceDetail { get; set; }
        public BizflowState BizflowState { get; set; }
    }

    /// <summary>
    /// BizflowActionState starts as Undefined (0). BizflowAction holds a whole action object rather
    /// than its ID, and is null until assigned.
    /// </summary>
    public class BizflowInstanceDetail
    {
        public string AccreditUser { get; set; }
        public string AccreditUserName { get; set; }
        public string BizEntityID { get; set; }
        public string BizflowInstanceID { get; set; }
        public string DeliverBy { get; set; }
        public string ID { get; set; }
        public string Name { get; set; }
        public string OperateDate { get; set; }
        public string OperatorID { get; set; }
        public string OperatorName { get; set; }
        public string Result { get; set; }
        public string RowID { get; set; }
        public string StartDate { get; set; }
        public BizflowAction BizflowAction { get; set; }
        public BizflowActionState BizflowActionState { get; set; }
    }

    /// <summary>
    /// Value is typed object, so numbers and other value types are boxed and must be cast back when
    /// read. ContextValue is a separate string.
    /// </summary>
    public class BizflowOutput
    {
        public string BizEntityID { get; set; }
        public string BizEntityName { get; set; }
        public string ContextValue { get; set; }
        public string DataColumnID { get; set; }
        public string Name { get; set; }
        public object Value { get; set; }
    }

    /// <summary>
    /// Owner and Viewer are independent flags, both false on a new object.
    /// </summary>
    public class BizflowRight
    {
        public string BizflowID { get; set; }
        public string RoleID { get; set; }
        public string RoleName { get; set; }
        public bool Owner { get; set; }
        public bool Viewer { get; set; }
    }

    /// <summary>
    /// SingleValue is typed object, which has the same boxing and casting needs as
    /// BizflowOutput.Value.
    /// </summary>
    public class BizflowVar
    {
        public string BizEntityID { get; set; }
        public string BizflowID { get; set; }
        public string DataColumnID { get; set; }
        public string DataEntityID { get; set; }
        public object SingleValue { get; set; }
    }

    /// <summary>
    /// Three strings only. Officeflow.BizInfo holds a list of these.
    /// </summary>
    public class BizInfo
    {
        public string BizEntityID { get; set; }
        public string BizEntityName { get; set; }
        public string KeyValue { get; set; }
    }

    /// <summary>
    /// OfficeflowType names only 并发 = 1, so a new Officeflow's OfficeflowType is 0, a value no
    /// member names, until assigned. OfficeflowState starts at 默认. Users and UserNames are separate
    /// properties that nothing here keeps consistent.
    /// </summary>
    public class Officeflow
    {
        public decimal ActionTimeLimit { get; set; }
        public decimal AlertTimeLimit { get; set; }
        public bool AllowAbort { get; set; }
        public bool Mix { get; set; }
        public bool Serial { get; set; }
        public bool TimeLimitSendIM { get; set; }
        public bool TimeLimitSendMail { get; set; }
        public bool TimeLimitSendSMS { get; set; }
        public bool TimeLimitSendWeixin { get; set; }
        public List<BizInfo> BizInfo { get; set; }
        public string Content { get; set; }
        public string CreateBy { get; set; }
        public string CreateOn { get; set; }
        public string Grade { get; set; }
        public string ID { get; set; }
        public string Title { get; set; }
        public string UserNames { get; set; }
        public string Xoml { get; set; }
        /// <summary>
        /// The auto-property stores the array reference it is given, so changes to that array
        /// through another reference show here.
        /// </summary>
        public byte[] ContentFile { get; set; }
        public List<OfficeflowInstanceDetail> InstanceDetail { get; set; }
        public EnumOfficeflowState OfficeflowState { get; set; }
        public OfficeflowType OfficeflowType { get; set; }
        public List<string> Users { get; set; }
    }

    /// <summary>
    /// ActionClassID uses WorkflowActionClass, the same enum as WorkflowAction, and starts at
    /// Normal (0). OriginalData has this same type, so objects can chain, and nothing here limits
    /// the depth or prevents a cycle.
    /// </summary>
    public class OfficeflowAction
    {
        public WorkflowActionClass ActionClassID { get; set; }
        public decimal ActionTimeLimit { get; set; }
        public decimal AlertTimeLimit { get; set; }
        public bool AllowAbort { get; set; }
        public bool ParaBranch { get; set; }
        public bool TimeLimitSendIM { get; set; }
        public bool TimeLimitSendMail { get; set; }
        public bool TimeLimitSendSMS { get; set; }
        public bool TimeLimitSendWeixin { get; set; }
        public string Description { get; set; }
        public string ID { get; set; }
        public string Name { get; set; }
        public string OfficeflowID { get; set; }
        public string TransferCondition { get; set; }
        public OfficeflowAction OriginalData { get; set; }
        public IList<string> UserID { get; set; }
    }

    /// <summary>
    /// The attachment carries both OfficeflowID and OfficeflowDetailID. Nothing here checks that
    /// the detail belongs to that flow.
    /// </summary>
    public class OfficeflowAttach
    {
        public string AttachName { get; set; }
        public string CreateBy { get; set; }
        public string CreateOn { get; set; }
        public string FileName { get; set; }
        public string ID { get; set; }
        public string OfficeflowDetailID { get; set; }
        public string OfficeflowID { get; set; }
    }

    /// <summary>
    /// Unlike BizflowHurryInfo and WorkflowHurryInfo, this class also carries a HurryInfo text;
    /// otherwise it has the same recipient, sender, time and four channel flags.
    /// </summary>
    public class OfficeflowHurryInfo
    {
        public string HurryInfo { get; set; }
        public string OfficeflowID { get; set; }
        public string ReceiveBy { get; set; }
        public string SendBy { get; set; }
        public string SendOn { get; set; }
        public bool IsIM { get; set; }
        public bool IsMail { get; set; }
        public bool IsSMS { get; set; }
        public bool IsWeixin { get; set; }
    }

    /// <summary>
    /// OfficeflowActionState starts at 默认 (0) and IsPrivateResult starts false. OfficeflowAction
    /// holds a whole action object and is null until assigned.
    /// </summary>
    public class OfficeflowInstanceDetail
    {
        public string AccreditUser { get; set; }
        public string AccreditUserName { get; set; }
        public string DeliverBy { get; set; }
        public string ID { get; set; }
        public string Name { get; set; }
        public string OfficeflowActionAdvice { get; set; }
        public string OfficeflowID { get; set; }
        public string OperateDate { get; set; }
        public string OperatorID { get; set; }
        public string OperatorName { get; set; }
        public string Result { get; set; }
        public string StartDate { get; set; }
        public bool IsPrivateResult { get; set; }
        public OfficeflowAction OfficeflowAction { get; set; }
        public EnumOfficeflowActionState OfficeflowActionState { get; set; }
    }

    /// <summary>
    /// One flat object combines IDs and names from the flow, the action, the instance and its
    /// detail. Status is free text while ActionState is typed, and nothing here keeps them
    /// consistent. ActionState starts as Undefined.
    /// </summary>
    public class ProcessingBizflow
    {
        public string AccreditUser { get; set; }
        public string AccreditUserName { get; set; }
        public string BizEntityID { get; set; }
        public string BizflowActionID { get; set; }
        public string BizflowActionName { get; set; }
        public string BizflowID { get; set; }
        public string BizflowInstanceDetailID { get; set; }
        public string BizflowInstanceID { get; set; }
        public string DeliverBy { get; set; }
        public string ID { get; set; }
        public string MessageDesc { get; set; }
        public string Name { get; set; }
        public string OperateDate { get; set; }
        public string OperatorID { get; set; }
        public string Result { get; set; }
        public string RoleID { get; set; }
        public string RowID { get; set; }
        public string StartDate { get; set; }
        public string Status { get; set; }
        public BizflowActionState ActionState { get; set; }
        public bool OrgSecurity { get; set; }
        public bool TimeLimitMessageSent { get; set; }
    }

    /// <summary>
    /// Four strings with no enum or collection. Each starts null.
    /// </summary>
    public class ProcessingBizflowAction
    {
        public string BizEntityID { get; set; }
        public string BizFilter { get; set; }
        public string BizflowInstanceID { get; set; }
        public string ID { get; set; }
    }

    /// <summary>
    /// This is the office-flow counterpart of ProcessingBizflow. It has no action-state enum and no
    /// RoleID, but adds Title, Content, Grade and the creator fields.
    /// </summary>
    public class ProcessingOfficeflow
    {
        public string AccreditUser { get; set; }
        public string AccreditUserName { get; set; }
        public string Content { get; set; }
        public string CreateBy { get; set; }
        public string CreateOn { get; set; }
        public string DeliverBy { get; set; }
        public string Grade { get; set; }
        public string ID { get; set; }
        public string OfficeflowActionID { get; set; }
        public string OfficeflowActionName { get; set; }
        public string OfficeflowID { get; set; }
        public string OfficeflowInstanceDetailID { get; set; }
        public string OperatorID { get; set; }
        public string StartDate { get; set; }
        public string Status { get; set; }
        public string Title { get; set; }
        public bool TimeLimitMessageSent { get; set; }
    }

    /// <summary>
    /// Mirrors ProcessingBizflow with workflow IDs in place of business-flow ones. It has no typed
    /// action state, OperateDate or Result.
    /// </summary>
    public class ProcessingWorkflow
    {
        public string AccreditUser { get; set; }
        public string AccreditUserName { get; set; }
        public string BizEntityID { get; set; }
        public string DeliverBy { get; set; }
        public string ID { get; set; }
        public string MessageDesc { get; set; }
        public string Name { get; set; }
        public string OperatorID { get; set; }
        public string RoleID { get; set; }
        public string RowID { get; set; }
        public string StartDate { get; set; }
        public string Status { get; set; }
        public string WorkflowActionID { get; set; }
        public string WorkflowActionName { get; set; }
        public string WorkflowID { get; set; }
        public string WorkflowInstanceDetailID { get; set; }
        public string WorkflowInstanceID { get; set; }
        public bool OrgSecurity { get; set; }
        public bool TimeLimitMessageSent { get; set; }
    }

    /// <summary>
    /// Same shape and constructor as Bizflow, again leaving Xoml null. The two classes share no
    /// base type or interface, so code handling both must treat them separately.
    /// </summary>
    public class Workflow
    {
        public Workflow(string id, string code, string name, bool isBottom, string beginDate, string endDate,
            string bizEntityID, string dataEntityID, EntityClasses entityClass, string description, string messageDesc)
        {
            ID = id;
            Code = code;
            Name = name;
            IsBottom = isBottom;
            BeginDate = beginDate;
            EndDate = endDate;
            BizEntityID = bizEntityID;
            DataEntityID = dataEntityID;
            EntityClass = entityClass;
            Description = description;
            MessageDesc = messageDesc;
        }

        public string BeginDate { get; set; }
        public string BizEntityID { get; set; }
        public string Code { get; set; }
        public string DataEntityID { get; set; }
        public string Description { get; set; }
        public string EndDate { get; set; }
        public string ID { get; set; }
        public string MessageDesc { get; set; }
        public string Name { get; set; }
        public string Xoml { get; set; }
        public EntityClasses EntityClass { get; set; }
        public bool IsBottom { get; set; }
    }

    /// <summary>
    /// The four Notice flags and the four TimeLimitSend flags are separate sets, and all eight
    /// start false. The two lists start null, and ActionClassID starts at Normal.
    /// </summary>
    public class WorkflowAction
    {
        public WorkflowActionClass ActionClassID { get; set; }
        public decimal ActionTimeLimit { get; set; }
        public decimal AlertTimeLimit { get; set; }
        public string Description { get; set; }
        public string ID { get; set; }
        public string Name { get; set; }
        public string OperatorVar { get; set; }
        public string TransferCondition { get; set; }
        public string WorkflowID { get; set; }
        public bool NoticeSendIM { get; set; }
        public bool NoticeSendMail { get; set; }
        public bool NoticeSendSMS { get; set; }
        public bool NoticeSendWeixin { get; set; }
        public bool OrgSecurity { get; set; }
        public bool RequestOfficeflow { get; set; }
        public bool TimeLimitSendIM { get; set; }
        public bool TimeLimitSendMail { get; set; }
        public bool TimeLimitSendSMS { get; set; }
        public bool TimeLimitSendWeixin { get; set; }
        public List<string> RoleID { get; set; }
        public List<WorkflowActionNotice> WorkflowActionNotice { get; set; }
        public List<WorkflowOutput> WorkflowOutput { get; set; }
    }

    /// <summary>
    /// Three strings with no rule here on which must be set. Any may be null.
    /// </summary>
    public class WorkflowActionNotice
    {
        public string FromDocVar { get; set; }
        public string RoleID { get; set; }
        public string UserID { get; set; }
    }

    /// <summary>
    /// The ID property is spelled WorkFlowInstanceID with a capital F, unlike WorkflowInstanceID in
    /// WorkflowInstance and WorkflowInstanceDetail. Binding by name must follow that difference.
    /// </summary>
    public class WorkflowHurryInfo
    {
        public bool IsIM { get; set; }
        public bool IsMail { get; set; }
        public bool IsSMS { get; set; }
        public bool IsWeixin { get; set; }
        public string ReceiveBy { get; set; }
        public string SendBy { get; set; }
        public string SendOn { get; set; }
        public string WorkFlowInstanceID { get; set; }
    }

    /// <summary>
    /// WorkflowState starts at Stop (0) on a new object. WorkflowInstanceDetail starts null.
    /// </summary>
    public class WorkflowInstance
    {
        public string BizEntityID { get; set; }
        public string ID { get; set; }
        public string Name { get; set; }
        public string RowID { get; set; }
        public string WorkflowID { get; set; }
        public List<WorkflowInstanceDetail> WorkflowInstanceDetail { get; set; }
        public WorkflowState WorkflowState { get; set; }
    }

    /// <summary>
    /// WorkflowActionState starts at Unprocessed (0), and WorkflowAction is null until assigned.
    /// </summary>
    public class WorkflowInstanceDetail
    {
        public string AccreditUser { get; set; }
        public string AccreditUserName { get; set; }
        public string DeliverBy { get; set; }
        public string ID { get; set; }
        public string Name { get; set; }
        public string OperateDate { get; set; }
        public string OperatorID { get; set; }
        public string OperatorName { get; set; }
        public string Result { get; set; }
        public string StartDate { get; set; }
        public string WorkflowInstanceID { get; set; }
        public WorkflowAction WorkflowAction { get; set; }
        public WorkflowActionState WorkflowActionState { get; set; }
    }

    /// <summary>
    /// Like BizflowOutput without the business-entity fields. Value is typed object, so stored
    /// numbers are boxed.
    /// </summary>
    public class WorkflowOutput
    {
        public string ContextValue { get; set; }
        public string DataColumnID { get; set; }
        public string Name { get; set; }
        public object Value { get; set; }
    }

    /// <summary>
    /// Owner and Viewer are independent and both start false. RoleName is kept beside RoleID with
    /// nothing tying the two together.
    /// </summary>
    public class WorkflowRight
    {
        public bool Owner { get; set; }
        public bool Viewer { get; set; }
        public string RoleID { get; set; }
        public string RoleName { get; set; }
        public string WorkflowID { get; set; }
    }
}
