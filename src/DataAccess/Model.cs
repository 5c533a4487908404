// Pelleren.DataAccess: the model of entities, columns, queries and documents that the managers read and write.
using System.Collections.Generic;

namespace Pelleren.DataAccess
{
    /// <summary>
    /// One column as a business entity presents it: BizDataID and DataColumnID link it to its data,
    /// Height, Width and ListWidth size it, several order fields rank it, and flags set visibility
    /// and editing; DC can hold a DataColumn object beside the DataColumnID string, and nothing
    /// here checks that the two agree.
    /// </summary>
    public class BizColumn
    {
        /// <summary>
        /// Leaves every string and DC null, every number zero and every flag false, so a caller
        /// filling properties one by one must set the IDs itself.
        /// </summary>
        public BizColumn()
        { }

        /// <summary>
        /// Copies all 22 arguments into the same-named properties with no checks; many neighbours
        /// share a type (name and code are both strings, readOnly, visibleInList and visibleInCard
        /// are all bools), so swapped arguments compile without complaint.
        /// </summary>
        public BizColumn(string id, string bizDataID, string dataColumnID, decimal height, decimal width, int orderNo,
            bool readOnly, bool visibleInList, bool visibleInCard, string name, string code, bool orderColumn,
            string orderOption, int orderNumber, int listWidth, string pageGroup, DataColumn dc, string sumToColumn,
            bool navigateColumn, int orderNoInList, string bizDefaultValue, bool scanCodeInput)
        {
            ID = id;
            BizDataID = bizDataID;
            DataColumnID = dataColumnID;
            Height = height;
            Width = width;
            OrderNo = orderNo;
            ReadOnly = readOnly;
            VisibleInList = visibleInList;
            VisibleInCard = visibleInCard;
            Name = name;
            Code = code;
            OrderColumn = orderColumn;
            OrderOption = orderOption;
            OrderNumber = orderNumber;
            ListWidth = listWidth;
            PageGroup = pageGroup;
            // dc is stored by reference, so this column and any other holder of that DataColumn
            // see the same object.
            DC = dc;
            SumToColumn = sumToColumn;
            NavigateColumn = navigateColumn;
            OrderNoInList = orderNoInList;
            BizDefaultValue = bizDefaultValue;
            ScanCodeInput = scanCodeInput;
        }

        public string BizDataID { get; set; }
        public string BizDefaultValue { get; set; }
        public string Code { get; set; }
        public string DataColumnID { get; set; }
        public string ID { get; set; }
        public string Name { get; set; }
        public string OrderOption { get; set; }
        public string PageGroup { get; set; }
        public string SumToColumn { get; set; }
        public DataColumn DC { get; set; }
        public decimal Height { get; set; }
        public decimal Width { get; set; }
        public int ListWidth { get; set; }
        public int OrderNo { get; set; }
        public int OrderNoInList { get; set; }
        public int OrderNumber { get; set; }
        public bool NavigateColumn { get; set; }
        public bool OrderColumn { get; set; }
        public bool ReadOnly { get; set; }
        public bool ScanCodeInput { get; set; }
        public bool VisibleInCard { get; set; }
        public bool VisibleInList { get; set; }

        /// <summary>
        /// Shallow copy through MemberwiseClone: numbers, flags and strings are independent
        /// afterwards, but DC still points at the original's DataColumn, so setting clone.DC.Value
        /// also changes what the original sees; the result is typed object and must be cast back to
        /// BizColumn.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    /// <summary>
    /// One data entity's place inside a business entity: IsPrimary marks the main one,
    /// RelatedColumnID and RelatedMainColumnID name the linking columns, and the remaining flags,
    /// RowFilter and PageSize are held as plain values that this class never enforces.
    /// </summary>
    public class BizData
    {
        /// <summary>
        /// The only constructor, so every instance needs all 22 arguments; BizClass is not among
        /// them and keeps the default value of BizClasses until a caller assigns it.
        /// </summary>
        public BizData(string id, string bizEntityID, string dataEntityID, bool isPrimary, bool isApproveControl,
            string relatedColumnID, string relatedMainColumnID, string name, bool readOnly, string dataEntityCode,
            bool notNeedSecurity, int orderNo, bool cardInput, bool batchUpdate, int pageSize, string refBizEntityID,
            bool notAllowNull, bool displayInList, bool notCascadeDelete, string rowFilter, bool notAllowAdd,
            bool notAllowDelete)
        {
            ID = id;
            BizEntityID = bizEntityID;
            DataEntityID = dataEntityID;
            IsPrimary = isPrimary;
            IsApproveControl = isApproveControl;
            RelatedColumnID = relatedColumnID;
            RelatedMainColumnID = relatedMainColumnID;
            Name = name;
            ReadOnly = readOnly;
            DataEntityCode = dataEntityCode;
            NotNeedSecurity = notNeedSecurity;
            OrderNo = orderNo;
            CardInput = cardInput;
            BatchUpdate = batchUpdate;
            PageSize = pageSize;
            RefBizEntityID = refBizEntityID;
            NotAllowNull = notAllowNull;
            DisplayInList = displayInList;
            NotCascadeDelete = notCascadeDelete;
            RowFilter = rowFilter;
            NotAllowAdd = notAllowAdd;
            NotAllowDelete = notAllowDelete;
        }

        public bool BatchUpdate { get; set; }
        public bool CardInput { get; set; }
        public bool DisplayInList { get; set; }
        public bool IsApproveControl { get; set; }
        public bool IsPrimary { get; set; }
        public bool NotAllowAdd { get; set; }
        public bool NotAllowDelete { get; set; }
        public bool NotAllowNull { get; set; }
        public bool NotCascadeDelete { get; set; }
        public bool NotNeedSecurity { get; set; }
        public bool ReadOnly { get; set; }
        public BizClasses BizClass { get; set; }
        public string BizEntityID { get; set; }
        public string DataEntityCode { get; set; }
        public string DataEntityID { get; set; }
        public string ID { get; set; }
        public string Name { get; set; }
        public string RefBizEntityID { get; set; }
        public string RelatedColumnID { get; set; }
        public string RelatedMainColumnID { get; set; }
        public string RowFilter { get; set; }
        public int OrderNo { get; set; }
        public int PageSize { get; set; }
    }

    /// <summary>
    /// Header of a business entity; with no declared constructor it is built through property
    /// setters, and every member starts null or false.
    /// </summary>
    public class BizEntity
    {
        public BizClasses BizClass { get; set; }
        public string Code { get; set; }
        public string ID { get; set; }
        public string Name { get; set; }
        public bool IgnoreSecurity { get; set; }
        public bool ListWithSubData { get; set; }
        public bool OnlyOwnerChange { get; set; }
        public bool OnlyOwnerDelete { get; set; }
    }

    public class BizEntityCustom
    {
        public string PropertyValue { get; set; }
    }

    /// <summary>
    /// Placement and styling of one control on an entity's form: position and size are decimals,
    /// FontSize a float, colors ints, and ControlFormat a byte array stored by reference that this
    /// class never reads.
    /// </summary>
    public class BizEntityUI
    {
        public int BackColor { get; set; }
        public int ForeColor { get; set; }
        public string BizDataID { get; set; }
        public string BizEntityID { get; set; }
        public string ControlID { get; set; }
        public string ControlType { get; set; }
        public string FontFamily { get; set; }
        public string FontStyle { get; set; }
        public string Name { get; set; }
        public string ParentControl { get; set; }
        public byte[] ControlFormat { get; set; }
        public decimal ControlHeight { get; set; }
        public decimal ControlLeft { get; set; }
        public decimal ControlTop { get; set; }
        public decimal ControlWidth { get; set; }
        public float FontSize { get; set; }
        public bool FromDataEntity { get; set; }
    }

    /// <summary>
    /// One output column of a business query: it names its source by BizColumnID and by
    /// DataEntityName and DataColumnName, carries ComputeColumn with ComputeExpression, and holds
    /// order, display and drill options such as DrillBizEntityID as plain values.
    /// </summary>
    public class BizQueryColumn
    {
        public string BizColumnID { get; set; }
        public string BizEntityID { get; set; }
        public string ComputeExpression { get; set; }
        public string DataColumnName { get; set; }
        public string DataEntityName { get; set; }
        public string DisplayType { get; set; }
        public string DrillBizEntityID { get; set; }
        public string Func { get; set; }
        public string ID { get; set; }
        public string Name { get; set; }
        public string OrderOption { get; set; }
        public bool ComputeColumn { get; set; }
        public bool MergeRow { get; set; }
        public bool SubTotal { get; set; }
        public bool TreeDisplay { get; set; }
        public bool UseDrill { get; set; }
        public DataTypes DataType { get; set; }
        public ListDrillOption ListDrill { get; set; }
        public int ListWidth { get; set; }
        public int OrderNo { get; set; }
    }

    /// <summary>
    /// One column pair inside a query relation: MainColumn and RelationColumn sit beside the
    /// Relation string, each with its own display name, and BizQueryDataRelationID holds the ID of
    /// the BizQueryDataRelation it belongs to.
    /// </summary>
    public class BizQueryColumnRelation
    {
        public string BizEntityID { get; set; }
        public string BizQueryDataRelationID { get; set; }
        public string ID { get; set; }
        public string MainColumn { get; set; }
        public string MainColumnName { get; set; }
        public string Relation { get; set; }
        public string RelationColumn { get; set; }
        public string RelationColumnName { get; set; }
    }

    /// <summary>
    /// Pairs MainData with RelationData under the JoinRelation string; column pairs point back to
    /// it only through a matching ID string, with no object link.
    /// </summary>
    public class BizQueryDataRelation
    {
        public string BizEntityID { get; set; }
        public string ID { get; set; }
        public string JoinRelation { get; set; }
        public string MainData { get; set; }
        public string MainDataName { get; set; }
        public string RelationData { get; set; }
        public string RelationDataName { get; set; }
    }

    /// <summary>
    /// One query parameter tied to a data entity and column by ID and by name; ParaNo is the only
    /// numeric member, and DefaultValue is kept as a string whatever the column's type.
    /// </summary>
    public class BizQueryPara
    {
        public string BizEntityID { get; set; }
        public string DataColumnID { get; set; }
        public string DataColumnName { get; set; }
        public string DataEntityID { get; set; }
        public string DataEntityName { get; set; }
        public string DefaultValue { get; set; }
        public string ID { get; set; }
        public string ParaClass { get; set; }
        public string ParaName { get; set; }
        public int ParaNo { get; set; }
    }

    public class ColumnEvent
    {
        public string AffectedColumn { get; set; }
        public string BizEntityID { get; set; }
        public string Condition { get; set; }
        public string DataColumnID { get; set; }
        public string EventClass { get; set; }
        public bool InUse { get; set; }
        public bool IsEdit { get; set; }
        public bool IsShow { get; set; }
    }

    /// <summary>
    /// Definition of a stored column plus room for a value in use: the 54 constructor arguments are
    /// metadata (type, length, range, the Rs* fields, many flags), while Text, Text2, RowIndex,
    /// OldValue, Value, Value2 and CodeRules are not constructor parameters.
    /// </summary>
    public class DataColumn
    {
        /// <summary>
        /// Leaves all metadata at null, zero or false and DataType, IncreaseRule and RsDisplayType
        /// at their enums' default values.
        /// </summary>
        public DataColumn()
        { }

        /// <summary>
        /// Each argument goes to its property unchanged; nothing checks that minValue is at most
        /// maxValue, that maxLength is positive or that regexExp is a valid pattern, and long runs
        /// of adjacent bools make positional calls easy to misorder.
        /// </summary>
        public DataColumn(string dataEntityID, string id, string name, string code, DataTypes dataType, int maxLength,
            string defaultValue, int decimalDigits, double minValue, double maxValue, bool allowNull, bool onlyDigit,
            bool isUnique, bool autoIncrease, IncreaseRules increaseRule, bool hyperLink, bool mail, string formula,
            string rsEntity, string rsColumn, string rsDisplayColumn, RSDisplayTypes rsDisplayType, bool sysColumn,
            string dateFormat, bool isCanSum, string toolTip, string rsFilter, string displayName, bool useRight,
            bool rsMultiSelect, string regexExp, string regexDesc, bool isRefFile, int displayNo, bool rsMultiRow,
            string rsBizEntityID, string rsEntityCode, string rsEntityName, string rsColumnCode,
            string rsDisplayColumnCode, bool onlySelectLeaf, bool colorTable, bool isFastFind, bool isRichText,
            bool postCorp, bool postBillNo, bool postBillStatus, bool updateMark, bool deleteMark, bool isAttach,
            bool htmlEditor, bool bizKey, bool neverChange, bool userValidate)
        {
            DataEntityID = dataEntityID;
            ID = id;
            Name = name;
            Code = code;
            DataType = dataType;
            MaxLength = maxLength;
            DefaultValue = defaultValue;
            DecimalDigits = decimalDigits;
            MinValue = minValue;
            MaxValue = maxValue;
            AllowNull = allowNull;
            OnlyDigit = onlyDigit;
            IsUnique = isUnique;
            AutoIncrease = autoIncrease;
            IncreaseRule = increaseRule;
            HyperLink = hyperLink;
            Mail = mail;
            Formula = formula;
            RsEntity = rsEntity;
            RsColumn = rsColumn;
            RsDisplayColumn = rsDisplayColumn;
            RsDisplayType = rsDisplayType;
            SysColumn = sysColumn;
            DateFormat = dateFormat;
            IsCanSum = isCanSum;
            ToolTip = toolTip;
            // rsFilter lands in RSFilter, capitalised differently from the other Rs* properties.
            RSFilter = rsFilter;
            DisplayName = displayName;
            UseRight = useRight;
            RsMultiSelect = rsMultiSelect;
            RegexExp = regexExp;
            RegexDesc = regexDesc;
            IsRefFile = isRefFile;
            DisplayNo = displayNo;
            RsMultiRow = rsMultiRow;
            RsBizEntityID = rsBizEntityID;
            RsEntityCode = rsEntityCode;
            RsEntityName = rsEntityName;
            RsColumnCode = rsColumnCode;
            RsDisplayColumnCode = rsDisplayColumnCode;
            OnlySelectLeaf = onlySelectLeaf;
            ColorTable = colorTable;
            IsFastFind = isFastFind;
            IsRichText = isRichText;
            PostCorp = postCorp;
            PostBillNo = postBillNo;
            PostBillStatus = postBillStatus;
            UpdateMark = updateMark;
            DeleteMark = deleteMark;
            IsAttach = isAttach;
            HtmlEditor = htmlEditor;
            BizKey = bizKey;
            NeverChange = neverChange;
            UserValidate = userValidate;
        }

        public bool AllowNull { get; set; }
        public bool AutoIncrease { get; set; }
        public bool BizKey { get; set; }
        public bool ColorTable { get; set; }
        public bool DeleteMark { get; set; }
        public bool HtmlEditor { get; set; }
        public bool HyperLink { get; set; }
        public bool IsAttach { get; set; }
        public bool IsCanSum { get; set; }
        public bool IsFastFind { get; set; }
        public bool IsRefFile { get; set; }
        public bool IsRichText { get; set; }
        public bool IsUnique { get; set; }
        public bool Mail { get; set; }
        public bool NeverChange { get; set; }
        public bool OnlyDigit { get; set; }
        public bool OnlySelectLeaf { get; set; }
        public bool PostBillNo { get; set; }
        public bool PostBillStatus { get; set; }
        public bool PostCorp { get; set; }
        public bool RsMultiRow { get; set; }
        public bool RsMultiSelect { get; set; }
        public bool SysColumn { get; set; }
        public bool UpdateMark { get; set; }
        public bool UseRight { get; set; }
        public bool UserValidate { get; set; }
        public string Code { get; set; }
        public string DataEntityID { get; set; }
        public string DateFormat { get; set; }
        public string DefaultValue { get; set; }
        public string DisplayName { get; set; }
        public string Formula { get; set; }
        public string ID { get; set; }
        public string Name { get; set; }
        public string RegexDesc { get; set; }
        public string RegexExp { get; set; }
        public string RsBizEntityID { get; set; }
        public string RsColumn { get; set; }
        public string RsColumnCode { get; set; }
        public string RsDisplayColumn { get; set; }
        public string RsDisplayColumnCode { get; set; }
        public string RsEntity { get; set; }
        public string RsEntityCode { get; set; }
        public string RsEntityName { get; set; }
        public string RSFilter { get; set; }
        public string Text { get; set; }
        public string Text2 { get; set; }
        public string ToolTip { get; set; }
        /// <summary>
        /// Not set by either constructor, so it stays null until assigned; code iterating it has to
        /// allow for null.
        /// </summary>
        public IList<DataColumnCodeRule> CodeRules { get; set; }
        public DataTypes DataType { get; set; }
        public int DecimalDigits { get; set; }
        public int DisplayNo { get; set; }
        public int MaxLength { get; set; }
        public int RowIndex { get; set; }
        public IncreaseRules IncreaseRule { get; set; }
        public double MaxValue { get; set; }
        public double MinValue { get; set; }
        /// <summary>
        /// OldValue, Value and Value2 are typed object, so readers must cast or convert according
        /// to DataType themselves.
        /// </summary>
        public object OldValue { get; set; }
        public object Value { get; set; }
        public object Value2 { get; set; }
        public RSDisplayTypes RsDisplayType { get; set; }

        /// <summary>
        /// Shallow copy: the clone shares the CodeRules list and any mutable object held in Value,
        /// Value2 or OldValue, so adding a rule through either instance shows in both, while
        /// reassigning a property on one leaves the other untouched.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
    }

    /// <summary>
    /// One segment of a column's code rule, tied to its column by DataColumnID; SegNo, SegLength
    /// and the enum fields are stored as given and the class formats nothing.
    /// </summary>
    public class DataColumnCodeRule
    {
        public string DataColumnID { get; set; }
        public string DateFormat { get; set; }
        public string FillChar { get; set; }
        public string SegValue { get; set; }
        public string Separator { get; set; }
        public CodeFillType FillType { get; set; }
        public bool IsDisplay { get; set; }
        public bool SerialNoBy { get; set; }
        public int SegLength { get; set; }
        public int SegNo { get; set; }
        public CodeSegType SegType { get; set; }
    }

    /// <summary>
    /// A table or view definition; when IsView is set, ViewCondition and ViewFromDataEntityID are
    /// carried as plain strings with no check here that the source entity exists.
    /// </summary>
    public class DataEntity
    {
        /// <summary>
        /// The only constructor, so every DataEntity must be built with all eleven arguments.
        /// </summary>
        public DataEntity(string id, string code, string name, bool isBottom, EntityClasses entityClass, bool isTree,
            object unused, bool systemEntity, bool isView, string viewCondition, string viewFromDataEntityID)
        {
            ID = id;
            Code = code;
            Name = name;
            IsBottom = isBottom;
            EntityClass = entityClass;
            IsTree = isTree;
            SystemEntity = systemEntity;
            IsView = isView;
            ViewCondition = viewCondition;
            ViewFromDataEntityID = viewFromDataEntityID;
        }

        public string Code { get; set; }
        public string ID { get; set; }
        public string Name { get; set; }
        public string ViewCondition { get; set; }
        public string ViewFromDataEntityID { get; set; }
        public EntityClasses EntityClass { get; set; }
        public bool IsBottom { get; set; }
        public bool IsTree { get; set; }
        public bool IsView { get; set; }
        public bool SystemEntity { get; set; }
    }

    /// <summary>
    /// Locates one record by entity ID and a single string key; inside the Pelleren.DataAccess
    /// namespace this name, like DataColumn, binds to this class ahead of System.Data's type of the
    /// same name, even when a file has using System.Data at its top.
    /// </summary>
    public class DataRow
    {
        public DataRow(string dataEntityID, string keyValue)
        {
            DataEntityID = dataEntityID;
            KeyValue = keyValue;
        }

        public string DataEntityID { get; set; }
        public string KeyValue { get; set; }
    }

    /// <summary>
    /// Pairs ClassName with AssemblyName and the BizEntityID it serves; all are plain strings and
    /// nothing here checks that they resolve to a loadable type.
    /// </summary>
    public class ExtentComponent
    {
        public ExtentComponent()
        { }

        public ExtentComponent(string id, string name, string className, string assemblyName, string bizEntityID)
        {
            ID = id;
            Name = name;
            ClassName = className;
            AssemblyName = assemblyName;
            BizEntityID = bizEntityID;
        }

        public string AssemblyName { get; set; }
        public string BizEntityID { get; set; }
        public string ClassName { get; set; }
        public string Name { get; set; }
        public string ID { get; set; }
    }

    public class NameValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// NameValue plus a Text string, so a display text can travel beside the stored value.
    /// </summary>
    public class NameValueText
    {
        public string Name { get; set; }
        public string Text { get; set; }
        public string Value { get; set; }
    }

    public class PersonalFilter
    {
        public string Condition { get; set; }
    }

    /// <summary>
    /// A saved condition and order for one business entity, with IsDefault, IsPrivate and UserID
    /// kept as given; the constructor copies its eight arguments unchanged.
    /// </summary>
    public class QuerySolution
    {
        public QuerySolution(string id, string name, string bizEntityID, bool isDefault, bool isPrivate, string condition,
            string orderCondition, string userID)
        {
            ID = id;
            Name = name;
            BizEntityID = bizEntityID;
            IsDefault = isDefault;
            IsPrivate = isPrivate;
            Condition = condition;
            OrderCondition = orderCondition;
            UserID = userID;
        }

        public string BizEntityID { get; set; }
        public string Condition { get; set; }
        public string ID { get; set; }
        public string Name { get; set; }
        public string OrderCondition { get; set; }
        public string UserID { get; set; }
        public bool IsDefault { get; set; }
        public bool IsPrivate { get; set; }
    }

    public class RefDoc
    {
        public string Condition { get; set; }
        public string FromBizEntityID { get; set; }
        public string FromBizEntityName { get; set; }
        public string RefDocID { get; set; }
        public string ToBizEntityID { get; set; }
        public string ToBizEntityName { get; set; }
    }

    /// <summary>
    /// Both lists are null until assigned; PrimaryCols holds name, value and text triples,
    /// SubEntityDatas one entry per sub-entity.
    /// </summary>
    public class RefDocData
    {
        public List<NameValueText> PrimaryCols { get; set; }
        public List<SubEntityData> SubEntityDatas { get; set; }
    }

    /// <summary>
    /// Property names here are lower-case, unlike the rest of the model, so any serializer that
    /// uses member names writes them exactly as spelled.
    /// </summary>
    public class RefDocQueryList
    {
        public string beid { get; set; }
        public string bename { get; set; }
        public string docInfo { get; set; }
        public string id { get; set; }
        public int type { get; set; }
    }

    /// <summary>
    /// DocLists and Relations are separate lists; fromid and toid are plain strings and nothing
    /// here ties them to an id in DocLists.
    /// </summary>
    public class RefDocQueryResult
    {
        public List<RefDocQueryList> DocLists { get; set; }
        public List<RefDocRelation> Relations { get; set; }
    }

    public class RefDocRelation
    {
        public string fromid { get; set; }
        public string toid { get; set; }
    }

    public class SubEntityData
    {
        public string ID { get; set; }
        /// <summary>
        /// A list of lists of NameValue pairs, so one sub-entity carries several groups of
        /// name/value entries.
        /// </summary>
        public List<List<NameValue>> SubCols { get; set; }
    }

    /// <summary>
    /// EffectDate is a string and UserQty an int; the class neither parses nor checks either.
    /// </summary>
    public class Register
    {
        public string EffectDate { get; set; }
        public string RegisterNo { get; set; }
        public int UserQty { get; set; }
    }

    /// <summary>
    /// DataType is a string here, not the DataTypes enum used by DataColumn, and Value is likewise
    /// stored as text whatever that type says.
    /// </summary>
    public class SysPara
    {
        public string Code { get; set; }
        public string DataType { get; set; }
        public string Name { get; set; }
        public string ParaGroup { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Expressions, condition and timing are stored as strings; the flags InUse, NeedConfirm and
    /// CloseCard are values only, with no behaviour in this class.
    /// </summary>
    public class Trigger
    {
        public string BizEntityID { get; set; }
        public string CheckRuleExpression { get; set; }
        public string Condition { get; set; }
        public string DataEntityID { get; set; }
        public string ID { get; set; }
        public string Message { get; set; }
        public string SQLExpression { get; set; }
        public string TriggerName { get; set; }
        public string TriggerTiming { get; set; }
        public bool CloseCard { get; set; }
        public bool InUse { get; set; }
        public bool NeedConfirm { get; set; }
    }
}
