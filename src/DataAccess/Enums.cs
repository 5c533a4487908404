// Pelleren.DataAccess: the enums. Each is stored as its int value; where the code names one value in
// several ways, the extra names are aliases of the same value.
namespace Pelleren.DataAccess
{
    // One member per kind of column; the other names are aliases. Text is the ordinary character column
    // (nvarchar, formatted as String); LongString, BlobBinary, String2 and String3 are the kinds the lists
    // and query reports leave out; Int and Double are numbers. Text 0, Number 1, YesOrNo 2: the values
    // DataEntityManager.InsertViewColumn writes.
    public enum DataTypes
    {
        Text = 0,
        String = Text,
        STRING = Text,
        String2 = 4,
        String3 = 6,
        LongString = 3,
        YesOrNo = 2,
        Bool = YesOrNo,
        Boolean = YesOrNo,
        BOOLEAN = YesOrNo,
        Date = 5,
        DateTime = Date,
        DateTimeType = Date,
        Number = 1,
        Numeric = Number,
        Decimal = Number,
        Double = Number,
        Int = Number,
        Int32 = Number,
        INTEGER = Number,
        Image = 7,
        Binary = 8,
        BlobBinary = 9,
        ENUM = 10,
        相关文件 = 11
    }

    public enum DataType
    {
        Varchar = (int)DataTypes.Text,
        DateTime = (int)DataTypes.Date
    }

    // 0 is "no rule": the value comes from a business event, so inserts generate none. The names from FixedID
    // on are the other names callers give the same rules (a date-and-serial, a serial, a new ID).
    public enum IncreaseRules
    {
        业务事件规则 = 0,
        BLANK_IN_LINE,
        GUID,
        ManualCode,
        New,
        Number3,
        Number4,
        Number6,
        NumericOnly,
        YyMmDDSortNo,
        YyMmSortNo,
        YyMmSortNoX12F,
        YyMmSortNoXDDD,
        FixedID = New,
        Day = YyMmSortNo,
        日期6位_plus_3位 = YyMmSortNoXDDD,
        前缀_plus_6位 = Number6,
        TableNameSerial = Number6,
        NumberTokyo = Number6,
        Increase = NumericOnly,
        Max = NumericOnly,
        Time17String = YyMmDDSortNo,
        Date17_Mask123 = YyMmDDSortNo
    }

    public enum RSDisplayTypes
    {
        InputByDlg = 0,
        InputByXzb = 1,
        List_Box = 2
    }

    public enum BizClasses
    {
        Default = 0,
        Data = 1
    }

    public enum BizflowActionClass
    {
        Head = 0,
        Normal = 1,
        Single = 2,
        会签 = 3
    }

    public enum BizflowActionState
    {
        Undefined = 0,
        Successful = 1,
        Unsuccessful = 2,
        Suspended = 3,
        Terminated = 5
    }

    public enum BizflowState
    {
        Terminate = 0,
        Running = 1,
        Complete = 2,
        Suspend = 3
    }

    public enum CodeFillType
    {
        Left = 0,
        Right = 1
    }

    public enum CodeSegType
    {
        Context = 0,
        FormValue = 1
    }

    public enum EditModes
    {
        Append = 0,
        Edit = 1
    }

    public enum EntityClasses
    {
        Base = 0,
        Client = 1,
        BizEntity = 2,
        DataEntity = 3,
        BizflowModel = 4,
        BizflowInstance = 5
    }

    public enum EnumMessageCode
    {
        一般消息 = (int)MessageCode.系统消息,
        即将超期的消息 = (int)MessageCode.待办消息
    }

    public enum EnumOfficeflowActionState
    {
        默认 = 0,
        正常 = 1,
        拒绝 = 2,
        加签 = 3,
        挂起 = 4
    }

    public enum EnumOfficeflowState
    {
        默认 = 0,
        处理中 = 2,
        完成 = 3,
        中止 = 4
    }

    public enum EnumWorkflowActionState
    {
        默认 = 0
    }

    public enum ListDrillOption
    { }

    // base_message.messagecode is read as MessageCode; the flows write 3 for overdue and hurry notices on a waiting task.
    public enum MessageCode
    {
        任务反馈 = 0,
        协同待办 = 1,
        协同消息 = 2,
        待办消息 = 3,
        工作任务 = 4,
        流程消息 = 5,
        系统消息 = 6
    }

    // 工作提醒 is the in-app message of the message centre, read back with the instant messages.
    public enum MessageType
    {
        邮件 = 0,
        Email = 邮件,
        电子邮件 = 邮件,
        短信 = 1,
        SMS = 短信,
        即时消息 = 2,
        IM = 即时消息,
        SysMessage = 即时消息,
        内部消息 = 即时消息,
        工作提醒 = 即时消息,
        微信 = 3,
        Weixin = 微信
    }

    public enum MessageTypeCode
    {
        ImmediatelyOperation = (int)MessageCode.待办消息
    }

    public enum OfficeflowType
    {
        并发 = 1
    }

    public enum ProcessTypes
    {
        PreOperator = 0,
        PostOperator = 1,
        Inform = 2
    }

    public enum WorkflowActionClass
    {
        Normal = 0,
        会签 = 1,
        Review = 2,
        Send = 3,
        SignOpinion = 4,
        子流程 = 5
    }

    public enum WorkflowActionState
    {
        Unprocessed = 0,
        Allow = 1,
        Reject = 2,
        Communication = 3
    }

    public enum WorkflowState
    {
        Stop = 0,
        Running = 1,
        Complete = 2,
        Pend = 3
    }
}
