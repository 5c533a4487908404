-- The database of the SQL Server data layer (src/): every table and column the code uses, the view View_OrgUser,
-- the procedures p_show, p_shownew, NewDocCode, GetDocCode, the function fun_getPY, and the rows the code assumes.
-- On SQL Server it runs as it is (sqlcmd -i schema.sql: GO-separated batches) in a database created with
-- COLLATE Chinese_PRC_CI_AS (the code sends Chinese literals without N and spells names in mixed case).
-- The SQLite stand-in (stubs/SqlServer) runs the tables, the view and the rows, and carries C# equivalents of the
-- procedures and the function in place of their CREATE statements. Dates are stored as text (nvarchar(50)); no foreign keys:
-- the code renames keys in place and deletes parents and children in either order.
-- Metadata: data entities and columns, business entities, their data sets, columns, layouts and per-user settings
CREATE TABLE Base_DataEntity (ID nvarchar(50) NOT NULL PRIMARY KEY, DataEntityCode nvarchar(50) NULL, DataEntityName nvarchar(100) NULL,
  IsBottom bit NULL, EntityClass int NOT NULL, IsTree bit NULL, IsView bit NULL, ViewCondition nvarchar(max) NULL,
  ViewFromDataEntityID nvarchar(50) NULL, SystemEntity bit NULL);
CREATE TABLE Base_DataColumn (ID nvarchar(50) NOT NULL PRIMARY KEY, DataEntityID nvarchar(50) NULL, DataColumnCode nvarchar(50) NULL,
  DataColumnName nvarchar(100) NULL, DataType int NOT NULL, MaxLength int NOT NULL, DefaultValue nvarchar(500) NULL, DecimalDigits int NOT NULL,
  MinValue float NOT NULL, MaxValue float NOT NULL, AllowNull bit NULL, OnlyDigit bit NULL, IsUnique bit NULL, AutoIncrease bit NULL,
  IncreaseRule int NOT NULL, HyperLink bit NULL, Mail bit NULL, Formula nvarchar(max) NULL, RsEntity nvarchar(50) NULL, RsColumn nvarchar(50) NULL,
  RsDisplayColumn nvarchar(50) NULL, RsDisplayType int NOT NULL, SysColumn bit NULL, DateFormat nvarchar(50) NULL, IsCanSum bit NULL,
  ToolTip nvarchar(500) NULL, RSFilter nvarchar(max) NULL, DisplayName nvarchar(100) NULL, UseRight bit NULL, RsMultiSelect bit NULL,
  RegexExp nvarchar(500) NULL, RegexDesc nvarchar(500) NULL, IsRefFile bit NULL, DisplayNo int NULL, RsMultiRow bit NULL,
  RsBizEntityID nvarchar(50) NULL, OnlySelectLeaf bit NULL, ColorTable bit NULL, IsFastFind bit NULL, IsRichText bit NULL, PostCorp bit NULL,
  PostBillNo bit NULL, PostBillStatus bit NULL, UpdateMark bit NULL, DeleteMark bit NULL, IsAttach bit NULL, HtmlEditor bit NULL, BizKey bit NULL,
  NeverChange bit NULL, UserValidate bit NULL, OperateRule nvarchar(200) NULL);
CREATE TABLE Base_DataColumnCodeRule (DataColumnID nvarchar(50) NULL, SegNo int NOT NULL, SegType int NOT NULL, SegValue nvarchar(200) NULL,
  SegLength int NOT NULL, FillType int NOT NULL, FillChar nvarchar(10) NULL, DateFormat nvarchar(50) NULL, SerialNoBy bit NULL,
  Separator nvarchar(10) NULL, IsDisplay bit NULL);
CREATE TABLE Base_DocCodeRule (TableName nvarchar(50) NOT NULL, ColumnName nvarchar(50) NOT NULL, FixPre nvarchar(200) NOT NULL,
  LastSerial int NOT NULL, UpdateOn datetime NULL, PRIMARY KEY (TableName, ColumnName, FixPre));
CREATE TABLE Base_BizEntity (ID nvarchar(50) NOT NULL PRIMARY KEY, BizEntityName nvarchar(100) NULL, SystemEntity bit NULL, IgnoreSecurity bit NULL,
  OnlyOwnerChange bit NULL, OnlyOwnerDelete bit NULL, ListWithSubData bit NULL, BizClass int NULL, Filter nvarchar(max) NULL);
CREATE TABLE Base_BizData (ID nvarchar(50) NOT NULL PRIMARY KEY, BizEntityID nvarchar(50) NULL, DataEntityID nvarchar(50) NULL, IsPrimary bit NULL,
  IsApprove bit NULL, RelatedColumnID nvarchar(50) NULL, RelatedMainColumnID nvarchar(50) NULL, ReadOnly bit NULL, NotNeedSecurity bit NULL,
  OrderNo int NULL, CardInput bit NULL, BatchUpdate bit NULL, PageSize int NULL, RefBizEntityID nvarchar(50) NULL, NotAllowNull bit NULL,
  DisplayInList bit NULL, NotCascadeDelete bit NULL, RowFilter nvarchar(max) NULL, NotAllowAdd bit NULL, NotAllowDelete bit NULL);
CREATE TABLE Base_BizColumn (ID nvarchar(50) NOT NULL PRIMARY KEY, BizDataID nvarchar(50) NULL, DataColumnID nvarchar(50) NULL,
  Height decimal(18,2) NULL, Width decimal(18,2) NULL, ReadOnly bit NULL, OrderNo int NULL, VisibleInList bit NULL, VisibleInCard bit NULL,
  OrderColumn bit NULL, OrderOption nvarchar(20) NULL, OrderNumber int NULL, ListWidth int NULL, PageGroup nvarchar(100) NULL,
  SumToColumn nvarchar(100) NULL, NavigateColumn bit NULL, OrderNoInList int NULL, BizDefaultValue nvarchar(500) NULL, ScanCodeInput bit NULL);
CREATE TABLE Base_BizColumnCustom (ID nvarchar(50) NOT NULL PRIMARY KEY, BizDataID nvarchar(50) NULL, DataColumnID nvarchar(50) NULL,
  OrderNo int NULL, VisibleInList bit NOT NULL, UserID nvarchar(50) NULL, BizEntityID nvarchar(50) NULL);
CREATE TABLE Base_BizEntityCustom (BizEntityID nvarchar(50) NOT NULL, UserID nvarchar(50) NOT NULL, PropertyName nvarchar(100) NOT NULL,
  PropertyValue nvarchar(max) NULL, PRIMARY KEY (BizEntityID, UserID, PropertyName));
CREATE TABLE Base_PersonalFilter (ID nvarchar(50) NOT NULL PRIMARY KEY, BizEntityID nvarchar(50) NULL, UserID nvarchar(50) NULL,
  Condition nvarchar(max) NULL);
CREATE TABLE Base_BizEntityUI (ID nvarchar(50) NOT NULL PRIMARY KEY, ControlName nvarchar(100) NULL, ControlID nvarchar(100) NULL,
  ControlLeft decimal(18,2) NOT NULL, ControlTop decimal(18,2) NOT NULL, ControlHeight decimal(18,2) NOT NULL, ControlWidth decimal(18,2) NOT NULL,
  FromDataEntity bit NULL, ControlType nvarchar(100) NULL, BizEntityID nvarchar(50) NULL, BackColor int NULL, ForeColor int NULL,
  BizDataID nvarchar(50) NULL, ParentControl nvarchar(100) NULL, FontFamily nvarchar(100) NULL, FontSize float NULL, FontStyle nvarchar(100) NULL,
  ControlFormat image NULL);
CREATE TABLE Base_ExtendComponent (ID nvarchar(50) NOT NULL PRIMARY KEY, ExtendComponentName nvarchar(100) NULL, BizEntityID nvarchar(50) NULL,
  AssemblyName nvarchar(200) NULL, ClassName nvarchar(200) NULL);
-- Query designer, saved queries, rules, triggers, reference documents, focus, marks
CREATE TABLE Base_BizQueryColumn (ID nvarchar(50) NOT NULL PRIMARY KEY, BizColumnID nvarchar(50) NULL, BizEntityID nvarchar(50) NULL,
  OutName nvarchar(100) NULL, Func nvarchar(20) NULL, OrderOption nvarchar(20) NULL, OrderNo int NULL, ComputeColumn bit NULL,
  ComputeExpression nvarchar(max) NULL, DisplayType nvarchar(50) NULL, UseDrill bit NULL, MergeRow bit NULL, SubTotal bit NULL, TreeDisplay bit NULL,
  ListDrill int NULL, DrillBizEntityID nvarchar(50) NULL);
CREATE TABLE Base_BizQueryDataRelation (ID nvarchar(50) NOT NULL PRIMARY KEY, MainData nvarchar(50) NULL, RelationData nvarchar(50) NULL,
  JoinRelation nvarchar(20) NULL, BizEntityID nvarchar(50) NULL);
CREATE TABLE Base_BizQueryColumnRelation (ID nvarchar(50) NOT NULL PRIMARY KEY, MainColumn nvarchar(50) NULL, RelationColumn nvarchar(50) NULL,
  Relation nvarchar(20) NULL, BizQueryDataRelationID nvarchar(50) NULL, BizEntityID nvarchar(50) NULL);
CREATE TABLE Base_BizQueryPara (ID nvarchar(50) NOT NULL PRIMARY KEY, BizEntityID nvarchar(50) NULL, DataEntityID nvarchar(50) NULL,
  DataColumnID nvarchar(50) NULL, ParaClass nvarchar(50) NULL, ParaNo int NULL, ParaName nvarchar(100) NULL, DefaultValue nvarchar(500) NULL);
CREATE TABLE Base_QuerySolution (QuerySolutionID nvarchar(50) NOT NULL PRIMARY KEY, QuerySolutionName nvarchar(100) NULL,
  BizEntityID nvarchar(50) NULL, IsDefault bit NULL, IsPrivate bit NULL, Condition nvarchar(max) NULL, OrderCondition nvarchar(max) NULL,
  UserID nvarchar(50) NULL);
CREATE TABLE Base_BizRule (ID nvarchar(50) NOT NULL PRIMARY KEY, BizEntityID nvarchar(50) NULL, DataEntityID nvarchar(50) NULL,
  RuleName nvarchar(200) NULL);
CREATE TABLE Base_BizRuleDetail (RuleID nvarchar(50) NULL, DataColumnID nvarchar(50) NULL, DataEntityID nvarchar(50) NULL);
CREATE TABLE Base_ColumnEvent (ID nvarchar(50) NOT NULL PRIMARY KEY, ColumnEventID nvarchar(50) NULL, BizEntityID nvarchar(50) NULL,
  DataColumnID nvarchar(50) NULL, EventClass nvarchar(50) NULL, Condition nvarchar(max) NULL, InUse bit NULL);
CREATE TABLE Base_ColumnEventDetail (ColumnEventID nvarchar(50) NULL, AffectedColumn nvarchar(50) NULL, IsShow bit NULL, IsEdit bit NULL);
CREATE TABLE Base_Trigger (ID nvarchar(50) NOT NULL PRIMARY KEY, BizEntityID nvarchar(50) NULL, TriggerName nvarchar(100) NULL,
  TriggerTiming nvarchar(50) NULL, SQLExpression nvarchar(max) NULL, NeedConfirm bit NULL, CheckRuleName nvarchar(50) NULL, InUse bit NULL,
  CloseCard bit NULL);
CREATE TABLE Base_CheckRules (ID nvarchar(50) NOT NULL PRIMARY KEY, Condition nvarchar(max) NULL, CheckRuleExpression nvarchar(max) NULL,
  Message nvarchar(500) NULL, DataEntityID nvarchar(50) NULL);
CREATE TABLE Base_TriggerRight (TriggerName nvarchar(50) NULL, RoleID nvarchar(50) NULL);
CREATE TABLE Base_RefDoc (RefDocID nvarchar(50) NOT NULL PRIMARY KEY, FromBizEntityID nvarchar(50) NULL, ToBizEntityID nvarchar(50) NULL,
  Condition nvarchar(max) NULL);
CREATE TABLE Base_RefDocDetail (RefDocID nvarchar(50) NULL, FromDataEntityID nvarchar(50) NULL, FromDataColumnID nvarchar(50) NULL,
  ToDataEntityID nvarchar(50) NULL, ToDataColumnID nvarchar(50) NULL, Constant nvarchar(500) NULL, KeyCol bit NULL, RefQuery bit NULL);
CREATE TABLE Base_BizAttach (ID nvarchar(50) NOT NULL PRIMARY KEY, FileName nvarchar(260) NULL, AttachFile image NULL);
CREATE TABLE Base_BizEntityFocus (BizEntityID nvarchar(50) NULL, KeyValue nvarchar(50) NULL, UserID nvarchar(50) NULL, FocusDate nvarchar(50) NULL);
CREATE TABLE Base_AutoFocusRule (UserID nvarchar(50) NULL, BizEntityID nvarchar(50) NULL, FocusCondition nvarchar(max) NULL, FocusType int NULL);
CREATE TABLE Base_BizEntityStatus (BizEntityID nvarchar(50) NULL, ID nvarchar(50) NULL, UserID nvarchar(50) NULL, Status nvarchar(50) NULL,
  OperateDate nvarchar(50) NULL);
CREATE TABLE Base_DataEntityMark (DataEntityID nvarchar(50) NULL, KeyValue nvarchar(50) NULL, MarkBy nvarchar(50) NULL, MarkOn nvarchar(50) NULL,
  MarkInfo nvarchar(max) NULL, MarkType nvarchar(20) NULL, BizKey nvarchar(500) NULL);
-- Organisation, users, roles and rights
CREATE TABLE Base_Org (ID nvarchar(50) NOT NULL PRIMARY KEY, OrgID nvarchar(50) NULL, OrgName nvarchar(100) NULL);
CREATE TABLE Base_User (UserID nvarchar(50) NOT NULL PRIMARY KEY, ID nvarchar(50) NOT NULL DEFAULT '', UserName nvarchar(50) NULL,
  OrgID nvarchar(50) NULL, Password nvarchar(200) NULL, IsDirector bit NULL, Email nvarchar(100) NULL, Mobile nvarchar(50) NULL,
  WeixinUserID nvarchar(100) NULL, IsDisabled bit NULL DEFAULT 0, LastPCIP nvarchar(100) NULL, PwdUpdateOn nvarchar(50) NULL, PwdErrorCount int NULL,
  PwdErrorTime nvarchar(50) NULL, NoteBook nvarchar(max) NULL);
CREATE TABLE Base_Role (ID nvarchar(50) NOT NULL PRIMARY KEY, RoleID nvarchar(50) NULL, RoleName nvarchar(100) NULL);
CREATE TABLE Base_UserRole (UserID nvarchar(50) NULL, RoleID nvarchar(50) NULL);
CREATE TABLE Base_UserManagingOrg (UserID nvarchar(50) NULL, OrgID nvarchar(50) NULL, FlowOrgSecurity bit NULL, DataSecurity bit NULL);
CREATE TABLE Base_RoleRight (ID nvarchar(50) NOT NULL PRIMARY KEY, RoleID nvarchar(50) NULL, BizEntityID nvarchar(50) NULL, AllowAdd bit NULL,
  AllowRead bit NULL, OrgSecurity bit NULL, RoleSecurity bit NULL, UserSecurity bit NULL, AllowDelete bit NULL, AllowEdit bit NULL,
  AllowApprove bit NULL, UiDesign bit NULL, AllowOutput bit NULL, UpdateFromExcel bit NULL, ImportFromExcel bit NULL, OutputToExcel bit NULL,
  CreateOn nvarchar(50) NULL, CreateBy nvarchar(50) NULL, UpdateOn nvarchar(50) NULL, UpdateBy nvarchar(50) NULL, UpdateVersion int NULL,
  ApproveBy nvarchar(50) NULL);
CREATE TABLE Base_SysFunction (SysFunctionID nvarchar(50) NOT NULL PRIMARY KEY, SysFunctionName nvarchar(100) NULL);
CREATE TABLE Base_RoleSysRight (ID nvarchar(50) NOT NULL PRIMARY KEY, RoleID nvarchar(50) NULL, SysFunctionID nvarchar(50) NULL, AllowWrite bit NULL,
  AllowRead bit NULL, CreateOn nvarchar(50) NULL, CreateBy nvarchar(50) NULL, UpdateOn nvarchar(50) NULL, UpdateBy nvarchar(50) NULL,
  UpdateVersion int NULL, ApproveBy nvarchar(50) NULL);
CREATE TABLE Base_RoleDataRight (ID nvarchar(50) NOT NULL PRIMARY KEY, RoleID nvarchar(50) NULL, BizEntityID nvarchar(50) NULL,
  DataEntityID nvarchar(50) NULL, ColumnID nvarchar(50) NULL, AllowRead bit NULL, AllowWrite bit NULL, CreateOn nvarchar(50) NULL,
  CreateBy nvarchar(50) NULL, UpdateOn nvarchar(50) NULL, UpdateBy nvarchar(50) NULL, UpdateVersion int NULL);
CREATE TABLE Base_RoleAccredit (ID nvarchar(50) NOT NULL PRIMARY KEY, FromUserID nvarchar(50) NULL, ToUserID nvarchar(50) NULL,
  StartDate nvarchar(50) NULL, EndDate nvarchar(50) NULL, IsActivity bit NULL);
-- System parameters, licence row, log, phrases, messages
CREATE TABLE Base_SysPara (ParaCode nvarchar(50) NOT NULL PRIMARY KEY, ParaName nvarchar(100) NULL, ParaValue nvarchar(500) NULL,
  DataType nvarchar(20) NULL, ParaGroup nvarchar(50) NULL);
CREATE TABLE Base_Register (RegisterNo nvarchar(200) NULL, UserQty int NULL, EffectDate nvarchar(50) NULL, DBVersion nvarchar(50) NULL);
CREATE TABLE Base_Log (ID nvarchar(50) NOT NULL PRIMARY KEY, UserName nvarchar(50) NULL, LogDate nvarchar(50) NULL, ModuleName nvarchar(100) NULL,
  OperateType nvarchar(50) NULL, Remark nvarchar(max) NULL, IPAddress nvarchar(100) NULL);
CREATE TABLE Base_FlowPhrasebook (UserID nvarchar(50) NULL, Phrase nvarchar(500) NULL);
CREATE TABLE Base_Message (MessageID nvarchar(50) NOT NULL PRIMARY KEY, MessageCode int NOT NULL, Description nvarchar(max) NULL,
  MessageDate nvarchar(50) NULL, BizEntityID nvarchar(50) NULL, KeyValue nvarchar(50) NULL, UserID nvarchar(50) NULL, HaveRead bit NOT NULL);
CREATE TABLE Base_UserMessageSet (UserID nvarchar(50) NULL, MessageCode int NOT NULL, IsIM bit NOT NULL, IsEmail bit NOT NULL, IsMobile bit NOT NULL,
  IsWeixin bit NULL);
CREATE TABLE Base_MessageServerPara (ServiceName nvarchar(100) NULL, ServicePort nvarchar(20) NULL, MailAddress nvarchar(100) NULL,
  MailPassword nvarchar(100) NULL, IMServer nvarchar(100) NULL, IMPort nvarchar(20) NULL, SMSUserName nvarchar(100) NULL,
  SMSPassword nvarchar(100) NULL, MessageRetryTimes int NULL, SmsNumber nvarchar(50) NULL, SmsReceiveAddress nvarchar(200) NULL,
  SMSUserName2 nvarchar(100) NULL, SMSPassword2 nvarchar(100) NULL, SmsNumber2 nvarchar(50) NULL, SmsReceiveAddress2 nvarchar(200) NULL,
  SMSSign nvarchar(50) NULL);
CREATE TABLE MSG_MessageSend (ID nvarchar(50) NOT NULL PRIMARY KEY, MessageType int NOT NULL, SendBy nvarchar(50) NULL, Content nvarchar(max) NULL,
  Attach nvarchar(max) NULL, Title nvarchar(200) NULL, FromAddress nvarchar(200) NULL, PlanSendDate nvarchar(50) NULL, SystemMessage bit NULL,
  UserID nvarchar(50) NULL, MessageCode int NOT NULL);
CREATE TABLE MSG_MessageSendDetail (ID nvarchar(50) NOT NULL PRIMARY KEY, MessageSendID nvarchar(50) NULL, ReceiveBy nvarchar(200) NULL);
CREATE TABLE MSG_MessageSent (ID nvarchar(50) NOT NULL PRIMARY KEY, MessageType int NOT NULL, SendBy nvarchar(50) NULL, Content nvarchar(max) NULL,
  Attach nvarchar(max) NULL, Title nvarchar(200) NULL, FromAddress nvarchar(200) NULL, PlanSendDate nvarchar(50) NULL,
  RealSendDate nvarchar(50) NULL, SystemMessage bit NULL, UserID nvarchar(50) NULL, MessageCode int NOT NULL);
CREATE TABLE MSG_MessageSentDetail (ID nvarchar(50) NOT NULL PRIMARY KEY, MessageSentID nvarchar(50) NULL, ReceiveBy nvarchar(200) NULL);
CREATE TABLE MSG_MessageSendError (ID nvarchar(50) NOT NULL PRIMARY KEY, MessageType int NOT NULL, SendBy nvarchar(50) NULL,
  Content nvarchar(max) NULL, Attach nvarchar(max) NULL, Title nvarchar(200) NULL, FromAddress nvarchar(200) NULL, PlanSendDate nvarchar(50) NULL,
  SendErrorDate nvarchar(50) NULL, SystemMessage bit NULL, UserID nvarchar(50) NULL, MessageCode int NOT NULL);
CREATE TABLE MSG_MessageSendErrorDetail (ID nvarchar(50) NOT NULL PRIMARY KEY, MessageSendErrorID nvarchar(50) NULL, ReceiveBy nvarchar(200) NULL);
-- Approval flows
CREATE TABLE WF_Workflow (ID nvarchar(50) NOT NULL PRIMARY KEY, WorkflowCode nvarchar(50) NULL, WorkflowName nvarchar(100) NULL, IsBottom bit NULL,
  EntityClass int NOT NULL, BizEntityID nvarchar(50) NULL, DataEntityID nvarchar(50) NULL, BeginDate nvarchar(50) NULL, EndDate nvarchar(50) NULL,
  Description nvarchar(500) NULL, MessageDesc nvarchar(2000) NULL, Xoml nvarchar(max) NULL);
CREATE TABLE WF_WorkflowAction (ID nvarchar(50) NOT NULL PRIMARY KEY, ActionName nvarchar(100) NULL, ActionClassID int NOT NULL,
  WorkflowID nvarchar(50) NULL, Description nvarchar(500) NULL, TransferCondition nvarchar(max) NULL, ActionTimeLimit decimal(18,2) NULL,
  AlertTimeLimit decimal(18,2) NULL, TimeLimitSendMail bit NULL, TimeLimitSendSMS bit NULL, TimeLimitSendIM bit NULL, TimeLimitSendWeixin bit NULL,
  OrgSecurity bit NULL, OperatorVar nvarchar(200) NULL, RequestOfficeflow bit NULL, NoticeSendMail bit NULL, NoticeSendSMS bit NULL,
  NoticeSendIM bit NULL, NoticeSendWeixin bit NULL);
CREATE TABLE WF_WorkflowActionRole (WorkflowActionID nvarchar(50) NULL, RoleID nvarchar(50) NULL);
CREATE TABLE WF_WorkflowActionNotice (WorkflowActionID nvarchar(50) NULL, RoleID nvarchar(50) NULL, UserID nvarchar(50) NULL,
  FromDocVar nvarchar(200) NULL);
CREATE TABLE WF_WorkflowOutput (WorkflowID nvarchar(50) NULL, WorkflowActionID nvarchar(50) NULL, DataColumnID nvarchar(50) NULL,
  OutputValue nvarchar(max) NULL, ContextValue nvarchar(500) NULL);
CREATE TABLE WF_WorkflowRight (ID nvarchar(50) NOT NULL PRIMARY KEY, WorkflowID nvarchar(50) NULL, RoleID nvarchar(50) NULL, Owner bit NULL,
  Viewer bit NULL);
CREATE TABLE WF_WorkflowInstance (ID nvarchar(50) NOT NULL PRIMARY KEY, WorkflowID nvarchar(50) NULL, BizEntityID nvarchar(50) NULL,
  RowID nvarchar(50) NULL, WorkflowState int NOT NULL, CreateBy nvarchar(50) NULL, WorkflowMessage nvarchar(max) NULL);
CREATE TABLE WF_WorkflowInstanceDetail (ID nvarchar(50) NOT NULL PRIMARY KEY, WorkflowInstanceID nvarchar(50) NULL,
  WorkflowActionID nvarchar(50) NULL, WorkflowActionState int NOT NULL, StartDate nvarchar(50) NULL, OperatorID nvarchar(50) NULL,
  OperateDate nvarchar(50) NULL, Result nvarchar(max) NULL, AccreditUser nvarchar(50) NULL, DeliverBy nvarchar(50) NULL,
  TimeLimitMessageSent bit NULL);
CREATE TABLE WF_WorkflowInstanceHurryInfo (ID nvarchar(50) NOT NULL PRIMARY KEY, WorkFlowInstanceID nvarchar(50) NULL, SendBy nvarchar(50) NULL,
  ReceiveBy nvarchar(max) NULL, SendOn nvarchar(50) NULL, IsIM bit NULL, IsMail bit NULL, IsSMS bit NULL, IsWeixin bit NULL);
CREATE TABLE WF_WorkflowInstanceMessage (ID nvarchar(50) NOT NULL PRIMARY KEY, WorkflowInstanceID nvarchar(50) NULL, UserID nvarchar(50) NULL,
  CreateOn nvarchar(50) NULL, MessageContent nvarchar(max) NULL);
-- Business flows
CREATE TABLE WF_Bizflow (ID nvarchar(50) NOT NULL PRIMARY KEY, BizflowCode nvarchar(50) NULL, BizflowName nvarchar(100) NULL, IsBottom bit NULL,
  EntityClass int NOT NULL, BizEntityID nvarchar(50) NULL, DataEntityID nvarchar(50) NULL, BeginDate nvarchar(50) NULL, EndDate nvarchar(50) NULL,
  Description nvarchar(500) NULL, MessageDesc nvarchar(2000) NULL, Xoml nvarchar(max) NULL);
CREATE TABLE WF_BizflowVar (BizflowID nvarchar(50) NULL, BizEntityID nvarchar(50) NULL, DataEntityID nvarchar(50) NULL,
  DataColumnID nvarchar(50) NULL, SingleValue nvarchar(500) NULL);
CREATE TABLE WF_BizflowAction (ID nvarchar(50) NOT NULL PRIMARY KEY, ActionName nvarchar(100) NULL, ActionClassID int NOT NULL,
  BizflowID nvarchar(50) NULL, Description nvarchar(500) NULL, TransferCondition nvarchar(max) NULL, ActionTimeLimit decimal(18,2) NULL,
  AlertTimeLimit decimal(18,2) NULL, TimeLimitSendMail bit NULL, TimeLimitSendSMS bit NULL, TimeLimitSendIM bit NULL, TimeLimitSendWeixin bit NULL,
  BizEntityID nvarchar(50) NULL, DataEntityID nvarchar(50) NULL, ProcessType int NOT NULL, BizFilter nvarchar(max) NULL, AutoComplete bit NULL,
  CompleteCondition nvarchar(max) NULL, ParaBranch bit NULL, AllowAbort bit NULL, AllowReturn bit NULL, CanStart bit NULL,
  RoleFromBizEntity nvarchar(50) NULL, RoleFromColumn nvarchar(50) NULL, RoleFromCondition nvarchar(max) NULL, RoleFormIsUser bit NULL);
CREATE TABLE WF_BizflowActionRole (BizflowActionID nvarchar(50) NULL, RoleID nvarchar(50) NULL);
CREATE TABLE WF_BizflowOutput (BizflowID nvarchar(50) NULL, BizflowActionID nvarchar(50) NULL, DataColumnID nvarchar(50) NULL,
  OutputValue nvarchar(max) NULL, ContextValue nvarchar(500) NULL, BizEntityID nvarchar(50) NULL);
CREATE TABLE WF_BizflowActionInput (BizflowActionID nvarchar(50) NULL, DataColumnID nvarchar(50) NULL, FromBizEntityID nvarchar(50) NULL,
  FromDataColumnID nvarchar(50) NULL, FromConstant nvarchar(500) NULL);
CREATE TABLE WF_BizflowActionRight (BizflowActionID nvarchar(50) NULL, DataEntityID nvarchar(50) NULL, DataColumnID nvarchar(50) NULL,
  AllowRead bit NULL, AllowWrite bit NULL, InheritanceFromBE bit NULL);
CREATE TABLE WF_BizflowActionOperator (BizflowActionID nvarchar(50) NULL, BizEntityID nvarchar(50) NULL, DataColumnID nvarchar(50) NULL);
CREATE TABLE WF_BizflowActionAllowReturn (BizflowActionID nvarchar(50) NULL, ActionName nvarchar(100) NULL);
CREATE TABLE WF_BizflowRight (ID nvarchar(50) NOT NULL PRIMARY KEY, BizflowID nvarchar(50) NULL, RoleID nvarchar(50) NULL, Owner bit NULL,
  Viewer bit NULL);
CREATE TABLE WF_BizflowInstance (ID nvarchar(50) NOT NULL PRIMARY KEY, BizflowID nvarchar(50) NULL, BizEntityID nvarchar(50) NULL,
  RowID nvarchar(50) NULL, BizflowState int NOT NULL, BizflowMessage nvarchar(max) NULL);
CREATE TABLE WF_BizflowInstanceDetail (ID nvarchar(50) NOT NULL PRIMARY KEY, BizflowInstanceID nvarchar(50) NULL, BizflowActionID nvarchar(50) NULL,
  BizflowActionState int NOT NULL, StartDate nvarchar(50) NULL, OperatorID nvarchar(50) NULL, OperateDate nvarchar(50) NULL,
  Result nvarchar(max) NULL, AccreditUser nvarchar(50) NULL, DeliverBy nvarchar(50) NULL, TimeLimitMessageSent bit NULL,
  BizEntityID nvarchar(50) NULL, RowID nvarchar(50) NULL);
CREATE TABLE WF_BizflowInstanceHurryInfo (ID nvarchar(50) NOT NULL PRIMARY KEY, BizflowInstanceID nvarchar(50) NULL, SendBy nvarchar(50) NULL,
  ReceiveBy nvarchar(max) NULL, SendOn nvarchar(50) NULL, IsIM bit NULL, IsMail bit NULL, IsSMS bit NULL, IsWeixin bit NULL);
CREATE TABLE WF_BizflowInstanceMessage (ID nvarchar(50) NOT NULL PRIMARY KEY, BizflowInstanceID nvarchar(50) NULL, UserID nvarchar(50) NULL,
  CreateOn nvarchar(50) NULL, MessageContent nvarchar(max) NULL);
-- Office flows
CREATE TABLE WF_Officeflow (ID nvarchar(50) NOT NULL PRIMARY KEY, Xoml nvarchar(max) NULL, Title nvarchar(200) NULL, Grade nvarchar(50) NULL,
  ContentFile image NULL, CreateOn nvarchar(50) NULL, CreateBy nvarchar(50) NULL, OfficeflowState int NOT NULL, Content nvarchar(max) NULL,
  OfficeflowType int NULL);
CREATE TABLE WF_OfficeflowAction (ID nvarchar(50) NOT NULL PRIMARY KEY, ActionName nvarchar(200) NULL, ActionClassID int NOT NULL,
  OfficeflowID nvarchar(50) NULL, Description nvarchar(500) NULL, TransferCondition nvarchar(max) NULL, ActionTimeLimit decimal(18,2) NULL,
  AlertTimeLimit decimal(18,2) NULL, TimeLimitSendMail bit NULL, TimeLimitSendSMS bit NULL, TimeLimitSendIM bit NULL, TimeLimitSendWeixin bit NULL,
  ParaBranch bit NULL, AllowAbort bit NULL);
CREATE TABLE WF_OfficeflowActionUser (OfficeflowActionID nvarchar(50) NULL, UserID nvarchar(50) NULL);
CREATE TABLE WF_OfficeflowBizInfo (OfficeflowID nvarchar(50) NULL, BizEntityID nvarchar(50) NULL, KeyValue nvarchar(50) NULL);
CREATE TABLE WF_OfficeflowDetail (ID nvarchar(50) NOT NULL PRIMARY KEY, OfficeflowID nvarchar(50) NULL, OfficeflowActionID nvarchar(50) NULL,
  OfficeflowActionState int NOT NULL, StartDate nvarchar(50) NULL, OperatorID nvarchar(50) NULL, OperateDate nvarchar(50) NULL,
  Result nvarchar(max) NULL, AccreditUser nvarchar(50) NULL, DeliverBy nvarchar(50) NULL, TimeLimitMessageSent bit NULL,
  OfficeflowActionAdvice nvarchar(500) NULL, IsPrivateResult bit NULL);
CREATE TABLE WF_OfficeflowHurryInfo (ID nvarchar(50) NOT NULL PRIMARY KEY, OfficeflowID nvarchar(50) NULL, SendBy nvarchar(50) NULL,
  ReceiveBy nvarchar(max) NULL, SendOn nvarchar(50) NULL, IsIM bit NULL, IsMail bit NULL, IsSMS bit NULL, IsWeixin bit NULL,
  HurryInfo nvarchar(max) NULL);
CREATE TABLE WF_OfficeflowAttach (ID nvarchar(50) NOT NULL PRIMARY KEY, OfficeflowDetailID nvarchar(50) NULL, AttachName nvarchar(200) NULL,
  FileName nvarchar(260) NULL, CreateBy nvarchar(50) NULL, CreateOn nvarchar(50) NULL, OfficeflowID nvarchar(50) NULL);
GO
-- P_orgID is the org itself or any ancestor (Base_Org.ID is a tree path, 3 characters a level).
CREATE VIEW View_OrgUser AS
SELECT o.OrgID, p.OrgID AS P_orgID, u.UserID, u.UserName
FROM Base_Org o INNER JOIN Base_Org p ON o.ID LIKE p.ID + '%'
LEFT JOIN Base_User u ON u.OrgID = o.OrgID;
GO
-- One page (1-based) of @QueryStr ordered by @FdOrder, its output column names; callers count the rows themselves.
CREATE PROCEDURE dbo.p_show
    @QueryStr nvarchar(max), @PageSize int, @PageCurrent int, @FdShow nvarchar(max) = N'', @FdOrder nvarchar(max) = N''
AS
BEGIN
    SET NOCOUNT ON;
    IF ISNULL(@PageSize, 0) < 1 SET @PageSize = 20;
    IF ISNULL(@PageCurrent, 0) < 1 SET @PageCurrent = 1;
    DECLARE @skip int = (@PageCurrent - 1) * @PageSize;
    DECLARE @sql nvarchar(max) = N'SELECT ' + CASE WHEN LTRIM(RTRIM(ISNULL(@FdShow, N''))) = N'' THEN N'*' ELSE @FdShow END
        + N' FROM (' + @QueryStr + N') AS p_show_q ORDER BY '
        + CASE WHEN LTRIM(RTRIM(ISNULL(@FdOrder, N''))) = N'' THEN N'(SELECT NULL)' ELSE @FdOrder END
        + N' OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY';
    EXEC sp_executesql @sql, N'@skip int, @take int', @skip = @skip, @take = @PageSize;
END
GO
-- Pages the distinct [~ID~] of @OnlyID (ordered by @FdOrder, else by [~ID~]) and returns the rows of @QueryStr with those IDs.
CREATE PROCEDURE dbo.p_shownew
    @QueryStr nvarchar(max), @PageSize int, @PageCurrent int, @FdShow nvarchar(max) = N'', @FdOrder nvarchar(max) = N'',
    @OnlyID nvarchar(max) = N''
AS
BEGIN
    SET NOCOUNT ON;
    IF ISNULL(@PageSize, 0) < 1 SET @PageSize = 20;
    IF ISNULL(@PageCurrent, 0) < 1 SET @PageCurrent = 1;
    IF LTRIM(RTRIM(ISNULL(@OnlyID, N''))) = N'' SET @OnlyID = @QueryStr;
    DECLARE @first int = (@PageCurrent - 1) * @PageSize + 1, @last int = @PageCurrent * @PageSize;
    DECLARE @sql nvarchar(max) = N'SELECT p_show_q.* FROM (' + @QueryStr + N') AS p_show_q INNER JOIN '
        + N'(SELECT p_show_id, ROW_NUMBER() OVER (ORDER BY MIN(p_show_rn)) AS p_show_pos FROM '
        + N'(SELECT [~ID~] AS p_show_id, ROW_NUMBER() OVER (ORDER BY '
        + CASE WHEN LTRIM(RTRIM(ISNULL(@FdOrder, N''))) = N'' THEN N'[~ID~]' ELSE @FdOrder END
        + N') AS p_show_rn FROM (' + @OnlyID + N') AS p_show_i) AS p_show_n GROUP BY p_show_id) AS p_show_k'
        + N' ON p_show_q.[~ID~] = p_show_k.p_show_id WHERE p_show_k.p_show_pos BETWEEN @first AND @last ORDER BY p_show_k.p_show_pos';
    EXEC sp_executesql @sql, N'@first int, @last int', @first = @first, @last = @last;
END
GO
-- Takes the next code @FixPre + serial (zero-padded to @SerialLength) for a column. A missing counter row is seeded
-- from the highest all-digit serial (@SerialLength to 9 digits) already stored under that prefix.
CREATE PROCEDURE dbo.NewDocCode
    @TableName nvarchar(128), @ColumnName nvarchar(128), @FixPre nvarchar(200), @SerialLength int, @DocCode nvarchar(200) OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    SET XACT_ABORT ON;
    DECLARE @serial int, @s nvarchar(20), @sql nvarchar(max), @col nvarchar(300) = QUOTENAME(@ColumnName);
    SET @FixPre = ISNULL(@FixPre, N'');
    IF ISNULL(@SerialLength, 0) < 1 SET @SerialLength = 4;
    BEGIN TRANSACTION;
    SELECT @serial = LastSerial FROM Base_DocCodeRule WITH (UPDLOCK, HOLDLOCK)
    WHERE TableName = @TableName AND ColumnName = @ColumnName AND FixPre = @FixPre;
    IF @serial IS NULL
    BEGIN
        SET @sql = N'SELECT @n = MAX(CASE WHEN LEN(' + @col + N') BETWEEN LEN(@pre) + @len AND LEN(@pre) + 9 AND SUBSTRING(' + @col
            + N', LEN(@pre) + 1, 9) NOT LIKE N''%[^0-9]%'' THEN CAST(SUBSTRING(' + @col + N', LEN(@pre) + 1, 9) AS int) END) FROM '
            + QUOTENAME(@TableName) + N' WHERE LEFT(' + @col + N', LEN(@pre)) = @pre';
        EXEC sp_executesql @sql, N'@pre nvarchar(200), @len int, @n int OUTPUT', @pre = @FixPre, @len = @SerialLength, @n = @serial OUTPUT;
        SET @serial = ISNULL(@serial, 0) + 1;
        INSERT INTO Base_DocCodeRule (TableName, ColumnName, FixPre, LastSerial, UpdateOn) VALUES (@TableName, @ColumnName, @FixPre, @serial, GETDATE());
    END
    ELSE
    BEGIN
        SET @serial = @serial + 1;
        UPDATE Base_DocCodeRule SET LastSerial = @serial, UpdateOn = GETDATE()
        WHERE TableName = @TableName AND ColumnName = @ColumnName AND FixPre = @FixPre;
    END
    COMMIT TRANSACTION;
    SET @s = CAST(@serial AS nvarchar(20));
    SET @DocCode = @FixPre + CASE WHEN LEN(@s) < @SerialLength THEN REPLICATE(N'0', @SerialLength - LEN(@s)) ELSE N'' END + @s;
END
GO
-- The code NewDocCode would take next, without taking it.
CREATE PROCEDURE dbo.GetDocCode
    @TableName nvarchar(128), @ColumnName nvarchar(128), @FixPre nvarchar(200), @SerialLength int, @DocCode nvarchar(200) OUTPUT
AS
BEGIN
    SET NOCOUNT ON;
    DECLARE @serial int, @s nvarchar(20), @sql nvarchar(max), @col nvarchar(300) = QUOTENAME(@ColumnName);
    SET @FixPre = ISNULL(@FixPre, N'');
    IF ISNULL(@SerialLength, 0) < 1 SET @SerialLength = 4;
    SELECT @serial = LastSerial FROM Base_DocCodeRule WHERE TableName = @TableName AND ColumnName = @ColumnName AND FixPre = @FixPre;
    IF @serial IS NULL
    BEGIN
        SET @sql = N'SELECT @n = MAX(CASE WHEN LEN(' + @col + N') BETWEEN LEN(@pre) + @len AND LEN(@pre) + 9 AND SUBSTRING(' + @col
            + N', LEN(@pre) + 1, 9) NOT LIKE N''%[^0-9]%'' THEN CAST(SUBSTRING(' + @col + N', LEN(@pre) + 1, 9) AS int) END) FROM '
            + QUOTENAME(@TableName) + N' WHERE LEFT(' + @col + N', LEN(@pre)) = @pre';
        EXEC sp_executesql @sql, N'@pre nvarchar(200), @len int, @n int OUTPUT', @pre = @FixPre, @len = @SerialLength, @n = @serial OUTPUT;
    END
    SET @serial = ISNULL(@serial, 0) + 1;
    SET @s = CAST(@serial AS nvarchar(20));
    SET @DocCode = @FixPre + CASE WHEN LEN(@s) < @SerialLength THEN REPLICATE(N'0', @SerialLength - LEN(@s)) ELSE N'' END + @s;
END
GO
-- Pinyin initial of each GB2312 level-1 character (by its code range); any other character is kept as it is.
CREATE FUNCTION dbo.fun_getPY (@s nvarchar(4000))
RETURNS nvarchar(4000)
AS
BEGIN
    DECLARE @r nvarchar(4000) = N'', @i int = 1, @n int = DATALENGTH(@s) / 2, @c nchar(1), @code int;
    WHILE @i <= @n
    BEGIN
        SET @c = SUBSTRING(@s, @i, 1);
        SET @code = CAST(CAST(CONVERT(varchar(2), @c COLLATE Chinese_PRC_CI_AS) AS varbinary(2)) AS int);
        SET @r = @r + CASE
            WHEN @code < 45217 OR @code > 55289 THEN @c
            WHEN @code < 45253 THEN N'A' WHEN @code < 45761 THEN N'B' WHEN @code < 46318 THEN N'C' WHEN @code < 46826 THEN N'D'
            WHEN @code < 47010 THEN N'E' WHEN @code < 47297 THEN N'F' WHEN @code < 47614 THEN N'G' WHEN @code < 48119 THEN N'H'
            WHEN @code < 49062 THEN N'J' WHEN @code < 49324 THEN N'K' WHEN @code < 49896 THEN N'L' WHEN @code < 50371 THEN N'M'
            WHEN @code < 50614 THEN N'N' WHEN @code < 50622 THEN N'O' WHEN @code < 50906 THEN N'P' WHEN @code < 51387 THEN N'Q'
            WHEN @code < 51446 THEN N'R' WHEN @code < 52218 THEN N'S' WHEN @code < 52698 THEN N'T' WHEN @code < 52980 THEN N'W'
            WHEN @code < 53689 THEN N'X' WHEN @code < 54481 THEN N'Y' ELSE N'Z' END;
        SET @i = @i + 1;
    END
    RETURN @r;
END
GO
-- Licence row (empty: the licence check is the front end's) and the system parameters the code reads.
INSERT INTO Base_Register (RegisterNo, UserQty, EffectDate) VALUES (N'', 0, N'');
INSERT INTO Base_SysPara (ParaCode, ParaName, ParaValue, DataType, ParaGroup) VALUES (N'TryPwdTimes', N'密码允许错误次数', N'5', N'数值', N'安全');
INSERT INTO Base_SysPara (ParaCode, ParaName, ParaValue, DataType, ParaGroup) VALUES (N'UseMessage', N'消息同时发送', N'是', N'是否', N'消息');
INSERT INTO Base_SysPara (ParaCode, ParaName, ParaValue, DataType, ParaGroup) VALUES (N'CheckSubOnDelete', N'删除前检查子表数据', N'否', N'是否', N'数据');
GO
