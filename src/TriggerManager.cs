/*
 * Loads trigger definitions for a business entity from Base_Trigger, left-joined to
 * Base_CheckRules, and runs them around record events such as save, delete, commit, approve,
 * print, import, flow and module load. Each event method fetches the in-use triggers for its
 * timing code, optionally tests a condition and a check rule after substituting values into the
 * expression text, and then executes the trigger's SQL. The Context field supplies the user,
 * organisation, login date and roles used for role filtering and placeholder substitution, so
 * SetContext should run before any event method. A non-empty returned string is a message that
 * stops the caller's operation; an empty string lets it continue.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Collections;
using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;
using DataColumn = Pelleren.DataAccess.DataColumn;
namespace Pelleren.SqlServer
{
    /// <summary>
    /// 触发器管理
    /// </summary>
    public class TriggerManager : ITriggerManager
    {
        /// <summary>
        /// Session state used by GetTriggers for button role checks and by ProcessSql and
        /// TranslateExpression for user, organisation, date and role placeholders; until SetContext
        /// runs it holds a default-constructed CurrentContext.
        /// </summary>
        CurrentContext Context = new CurrentContext();
        #region ITriggerManager 成员
        public void SetContext(CurrentContext Context)
        {
            this.Context = Context;
        }

        /// <summary>
        /// Loads one trigger by primary key whatever its InUse flag. Returns null when no row
        /// matches; the rule columns come from the left join and may be DB null when no check rule
        /// is linked.
        /// </summary>
        public Trigger Get(string id)
        {
            //触发器
            #region 触发器
            string s = "select a.ID,a.BizEntityID,TriggerName,TriggerTiming,SQLExpression,NeedConfirm, b.Condition,b.CheckRuleExpression,b.Message,b.DataEntityID,a.InUse,a.CloseCard   from Base_Trigger a left join Base_CheckRules b on a.CheckRuleName=b.id  where a.id=@id ";
            ArrayList al = new ArrayList();
            // The id travels as a named query parameter, not as text spliced into the statement.
            al.Add(SqlCommon.CreateDataParameter("id", id));
            DataSet ds = DbAccess.Query(s, al);
            // Only the first matching row is mapped to a Trigger.
            if (ds.Tables[0].Rows.Count > 0)
                return CreateTrigger(ds.Tables[0].Rows[0]);
            else
                return null;
            #endregion
        }
        /// <summary>
        /// Returns the in-use triggers of the entity across all timings, with no role filtering.
        /// When Base_Trigger does not exist, an empty list comes back instead of a failed query, so
        /// every event then does nothing.
        /// </summary>
        public IList<Trigger> GetTriggers(string beid)
        {
            List<Trigger> list = new List<Trigger>();
            if (!SqlCommon.TableExist("Base_Trigger"))
                return list;

            //触发器
            #region 触发器
            string s = "select a.ID,a.BizEntityID,TriggerName,TriggerTiming,SQLExpression,NeedConfirm, b.Condition,b.CheckRuleExpression,b.Message,b.DataEntityID,a.InUse,a.CloseCard   from Base_Trigger a left join Base_CheckRules b on a.CheckRuleName=b.id  where a.BizEntityID=@beid and a.InUse=1 ";
            ArrayList al = new ArrayList();
            al.Add(SqlCommon.CreateDataParameter("beid", beid));
            DataSet ds = DbAccess.Query(s, al);
            foreach (DataRow r in ds.Tables[0].Rows)
            {
                Trigger t = CreateTrigger(r);
                list.Add(t);
            }
            return list;
            #endregion
        }
        /// <summary>
        /// Same query narrowed to one timing code. Every event method below goes through this
        /// overload, so an entity with no rows for a timing makes that event return "" at once.
        /// Only button timings are filtered further by the current user's roles.
        /// </summary>
        public IList<Trigger> GetTriggers(string beid, string TriggerTiming)
        {
            List<Trigger> list = new List<Trigger>();
            if (!SqlCommon.TableExist("Base_Trigger"))
                return list;

            //触发器
            #region 触发器
            string s = "select a.ID,a.BizEntityID,TriggerName,TriggerTiming,SQLExpression,NeedConfirm, b.Condition,b.CheckRuleExpression,b.Message,b.DataEntityID,a.InUse,a.CloseCard   from Base_Trigger a left join Base_CheckRules b on a.CheckRuleName=b.id  where a.BizEntityID=@beid and TriggerTiming=@TriggerTiming and a.InUse=1 ";
            ArrayList al = new ArrayList();
            al.Add(SqlCommon.CreateDataParameter("beid", beid));
            al.Add(SqlCommon.CreateDataParameter("TriggerTiming", TriggerTiming));
            DataSet ds = DbAccess.Query(s, al);
            foreach (DataRow r in ds.Tables[0].Rows)
            {
                // Reset for each trigger row so a role match on one button does not carry over to
                // the next.
                bool inRole = false;
                if (TriggerTiming == "ButtonOnList" || TriggerTiming == "ButtonOnCard")//只有按钮类的判断操作员角色权限
                {
                    s = "select RoleID from Base_TriggerRight where TriggerName=@TriggerName ";
                    ArrayList al2 = new ArrayList();
                    // Base_TriggerRight.TriggerName is matched against the trigger's ID column,
                    // not against its TriggerName column.
                    al2.Add(SqlCommon.CreateDataParameter("TriggerName", SqlCommon.GetString(r["ID"])));
                    DataSet ds2 = DbAccess.Query(s, al2);
                    // Stops at the first right whose RoleID equals the RoleID of any role in
                    // Context.RoleList. Example: rights R1 and R2 with user roles R2 and R5 set
                    // inRole on R2. A button trigger with no rights rows is never returned.
                    foreach (DataRow r2 in ds2.Tables[0].Rows)
                    {
                        foreach (Role ro in this.Context.RoleList)
                        {
                            if (ro.RoleID == SqlCommon.GetString(r2["RoleID"]))
                            {
                                inRole = true;
                                break;
                            }
                        }
                        if (inRole)
                            break;
                    }
                    if (inRole)
                    {
                        Trigger t = CreateTrigger(r);
                        list.Add(t);
                    }
                }
                else
                {
                    Trigger t = CreateTrigger(r);
                    list.Add(t);
                }
            }
            return list;
            #endregion
        }

        /// <summary>
        /// Maps one joined row to a Trigger, with each column converted through SqlCommon's
        /// GetString or GetBool. Condition, CheckRuleExpression, Message and DataEntityID come from
        /// Base_CheckRules.
        /// </summary>
        private Trigger CreateTrigger(DataRow r)
        {
            Trigger t = new Trigger();
            t.ID = SqlCommon.GetString(r["ID"]);
            t.BizEntityID = SqlCommon.GetString(r["BizEntityID"]);
            t.TriggerName = SqlCommon.GetString(r["TriggerName"]);
            t.TriggerTiming = SqlCommon.GetString(r["TriggerTiming"]);
            t.SQLExpression = SqlCommon.GetString(r["SQLExpression"]);
            t.NeedConfirm = SqlCommon.GetBool(r["NeedConfirm"]);
            t.Condition = SqlCommon.GetString(r["Condition"]);
            t.CheckRuleExpression = SqlCommon.GetString(r["CheckRuleExpression"]);
            t.Message = SqlCommon.GetString(r["Message"]);
            t.DataEntityID = SqlCommon.GetString(r["DataEntityID"]);
            t.InUse = SqlCommon.GetBool(r["InUse"]);
            t.CloseCard = SqlCommon.GetBool(r["CloseCard"]);
            return t;
        }
        /// <summary>
        /// 保存前执行触发器
        /// </summary>
        /// <param name="beid">业务实体ID</param>
        /// <param name="id">业务ID</param>
        /// <param name="list">主表字段集合</param>
        /// <param name="listMultiTable">子表数据集合</param>
        /// <returns>返回""时，保存正常，返回其他内容时显示给用户并终止保存</returns>
        public string BeforeSave(string beid, string id, IList<Pelleren.DataAccess.DataColumn> list, List<List<List<DataColumn>>> listMultiTable)
        {
            //保存前触发器始终走检查规则，这一点需要特别注意
            string err = "";
            // Runs the BeforeSave triggers against the unsaved values passed in, not against
            // stored rows. For each trigger, a false condition skips it; a rule on main-table
            // fields is evaluated once, and a rule that still refers to sub-tables is checked per
            // sub-table row. The first failing rule returns its message, and later triggers do not
            // run.
            IList<Trigger> listTri = this.GetTriggers(beid, "BeforeSave");
            if (listTri.Count == 0)
                return err;

            string strCondition = "";//条件
            BizInstance bi = new BizInstance();
            bi.SetContext(Context);
            // Caches lookup-field row sources by column ID for the whole call, so each lookup hits
            // the database at most once per save, even when several triggers use it.
            Dictionary<string, DataTable> dicRowSource = new Dictionary<string, DataTable>();
            BizDataManager bdm = new BizDataManager();
            IList<BizData> bizDataList = bdm.GetAll(beid);
            Pelleren.DataAccess.BizData primaryBizData = null;
            // Picks the primary table of the entity, and the last one flagged IsPrimary if there
            // are several. TranslateExpression uses its Name to build [Table].[Field] tokens.
            foreach (BizData bd in bizDataList)
            {
                if (bd.IsPrimary)
                    primaryBizData = bd;
            }
            foreach (Trigger t in listTri)
            {
                // The query already filters on a.InUse=1, and this check repeats that test on the
                // mapped flag.
                if (!t.InUse)
                    continue;
                // Cleared for each trigger so that a condition from an earlier trigger is not
                // passed to TranslateSubExpression for this one.
                strCondition = "";
                if (!string.IsNullOrEmpty(t.CheckRuleExpression))
                {
                    if (!string.IsNullOrEmpty(t.Condition))
                    {
                        // The condition gets main-table values first. If a '[' remains, it refers
                        // to sub-table fields and is deferred to the per-row check; otherwise a
                        // false result skips this trigger completely, including its SQL.
                        strCondition = TranslateExpression(list, t.Condition, dicRowSource, primaryBizData);
                        if (!strCondition.Contains("[") && !bi.CheckExpression(strCondition))
                            continue;
                    }

                    string rule = TranslateExpression(list, t.CheckRuleExpression, dicRowSource, primaryBizData);
                    bool blnCheck = false;
                    // With no '[' left, the rule refers only to main-table fields and session
                    // values, so it is evaluated once. Example: rule [Order].[Qty]>0 with a
                    // non-enum Qty whose text is 5 becomes '5'>0 before CheckExpression.
                    if (!rule.Contains("["))
                    {
                        blnCheck = bi.CheckExpression(rule);
                        if (!blnCheck)
                            return t.Message + "，验证结果：" + rule;
                    }
                    else
                    {
                        //子表检查规则，需要特殊处理
                        string errBD = "";
                        int errRow = 0;
                        // The rule is checked once per sub-table row. On failure, errBD names the
                        // sub-table, errRow gives the 1-based row, and rule is replaced by that
                        // row's substituted text for the message.
                        blnCheck = TranslateSubExpression(t, ref rule, strCondition, listMultiTable, bizDataList, out errBD, out errRow);
                        if (!blnCheck)
                            return errBD + "第" + errRow.ToString() + "行，" + t.Message + "，验证结果：" + rule;

                        // A sub-table rule that passes still skips the trigger's SQL. Only
                        // main-table rules that pass, and triggers with no rule, reach
                        // SQLExpression.
                        continue;
                    }
                }
                if (!string.IsNullOrEmpty(t.SQLExpression))
                {
                    // Id and login-user placeholders are filled in first. ExecuteSql's boolean
                    // result is not read, so a statement that does not run leaves the save going
                    // on.
                    this.ExecuteSql(ProcessSql(id, t.SQLExpression));
                }
            }
            // Reached only when every rule passed, so the result is "".
            return err;

        }
        /// <summary>
        /// 保存后执行触发器
        /// </summary>
        /// <param name="beid">业务实体ID</param>
        /// <param name="id">业务ID</param>
        /// <returns>返回""时，保存正常，返回其他内容时终止保存</returns>
        public string AfterSave(string beid, string id)
        {
            // AfterSave and the other id-only events share ProcessEvent, which works from the
            // stored record id instead of in-memory field values.
            return this.ProcessEvent("AfterSave", "保存后", beid, id);
        }

        public string BeforeDelete(string beid, string id)
        {
            return this.ProcessEvent("BeforeDelete", "删除前", beid, id);
        }

        public string AfterDelete(string beid, string id)
        {
            return this.ProcessEvent("AfterDelete", "删除后", beid, id);
        }

        private string ProcessEvent(string eventCode, string eventName, string beid, string id)
        {
            BizInstance bi = new BizInstance();
            string err = "";
            IList<Trigger> listTri = this.GetTriggers(beid, eventCode);
            if (listTri.Count == 0)
                return err;

            foreach (Trigger t in listTri)
            {
                if (!t.InUse)
                    continue;

                // For whole-record deletes, a trigger bound to a data entity applies only when
                // that entity is the primary one. Row-level deletes of other entities go through
                // the four-argument BeforeDelete.
                if (eventCode == "BeforeDelete")
                {
                    if (t.DataEntityID != "")
                    {
                        if (bi.GetPrimaryDataEntityID(beid) != t.DataEntityID)//如果不在范围则返回
                            continue;
                    }
                }
                if (!string.IsNullOrEmpty(t.CheckRuleExpression))
                {
                    // Example: with id 42, a rule such as (select count(*) from T where PID=@id)=0
                    // becomes ...PID='42'... and is evaluated directly by CheckExpression.
                    string rule = ProcessSql(id, t.CheckRuleExpression);
                    if (!bi.CheckExpression(rule))
                        return t.Message;
                }
                if (!string.IsNullOrEmpty(t.SQLExpression))
                {
                    string s = ProcessSql(id, t.SQLExpression);
                    // The error text is passed on unchanged; "" means the statement ran and the
                    // loop goes on.
                    err = ExecuteWithException(s);
                    if (!string.IsNullOrEmpty(err))
                        return err;
                }
            }
            return err;
        }

        /// <summary>
        /// 提交前执行触发器
        /// </summary>
        /// <param name="beid">业务实体ID</param>
        /// <param name="id">业务ID</param>
        /// <returns>返回""时，保存正常，返回其他内容时终止保存</returns>
        public string BeforeCommit(string beid, string id)
        {
            return this.ProcessEvent("BeforeCommit", "提交前", beid, id);
        }
        /// <summary>
        /// 提交后执行触发器
        /// </summary>
        /// <param name="beid">业务实体ID</param>
        /// <param name="id">业务ID</param>
        /// <returns>返回""时，保存正常，返回其他内容时终止保存</returns>
        public string AfterCommit(string beid, string id)
        {
            return this.ProcessEvent("AfterCommit", "提交后", beid, id);
        }
        /// <summary>
        /// 审核前执行触发器
        /// </summary>
        /// <param name="beid">业务实体ID</param>
        /// <param name="id">业务ID</param>
        /// <returns>返回""时，保存正常，返回其他内容时终止保存</returns>
        public string BeforeApprove(string beid, string id)
        {
            return this.ProcessEvent("BeforeApprove", "审核前", beid, id);
        }
        /// <summary>
        /// 审核后执行触发器
        /// </summary>
        /// <param name="beid">业务实体ID</param>
        /// <param name="id">业务ID</param>
        /// <returns>返回""时，保存正常，返回其他内容时终止保存</returns>
        public string AfterApprove(string beid, string id)
        {
            return this.ProcessEvent("AfterApprove", "审核后", beid, id);
        }
        /// <summary>
        /// 取消审核前执行触发器
        /// </summary>
        /// <param name="beid">业务实体ID</param>
        /// <param name="id">业务ID</param>
        /// <returns>返回""时，保存正常，返回其他内容时终止保存</returns>
        public string BeforeCancelApprove(string beid, string id)
        {
            return this.ProcessEvent("BeforeCancelApprove", "取消审核前", beid, id);
        }
        /// <summary>
        /// 取消审核后执行触发器
        /// </summary>
        /// <param name="beid">业务实体ID</param>
        /// <param name="id">业务ID</param>
        /// <returns>返回""时，保存正常，返回其他内容时终止保存</returns>
        public string AfterCancelApprove(string beid, string id)
        {
            return this.ProcessEvent("AfterCancelApprove", "取消审核后", beid, id);
        }
        /// <summary>
        /// 打印前执行触发器
        /// </summary>
        /// <param name="beid">业务实体ID</param>
        /// <param name="id">业务ID</param>
        /// <returns>返回""时，保存正常，返回其他内容时终止保存</returns>
        public string BeforePrint(string beid, string id)
        {
            return this.ProcessEvent("BeforePrint", "打印前", beid, id);
        }
        /// <summary>
        /// 打印后执行触发器
        /// </summary>
        /// <param name="beid">业务实体ID</param>
        /// <param name="id">业务ID</param>
        /// <returns>返回""时，保存正常，返回其他内容时终止保存</returns>
        public string AfterPrint(string beid, string id)
        {
            return this.ProcessEvent("AfterPrint", "打印后", beid, id);
        }
        /// <summary>
        /// 导入前执行保存前触发器
        /// </summary>
        /// <param name="beid">业务实体ID</param>
        /// <param name="list">主表字段集合</param>
        /// <returns>返回""时，保存正常，返回其他内容时终止保存</returns>
        public string BeforeImport(string beid, List<DataColumn> list)
        {
            //保存前触发器始终走检查规则，这一点需要特别注意
            string err = "";
            // Import reuses the BeforeSave triggers but has no record id and no sub-table rows.
            // Rules that still contain '[' after main-table substitution are not evaluated and do
            // not block the import, and SQLExpression runs as stored, with no ProcessSql
            // substitution.
            IList<Trigger> listTri = this.GetTriggers(beid, "BeforeSave");
            if (listTri.Count == 0)
                return err;

            string strCondition = "";//条件
            BizInstance bi = new BizInstance();
            bi.SetContext(Context);
            Dictionary<string, DataTable> dicRowSource = new Dictionary<string, DataTable>();
            BizDataManager bdm = new BizDataManager();
            IList<BizData> bizDataList = bdm.GetAll(beid);
            Pelleren.DataAccess.BizData primaryBizData = null;
            foreach (BizData bd in bizDataList)
            {
                if (bd.IsPrimary)
                    primaryBizData = bd;
            }
            foreach (Trigger t in listTri)
            {
                if (!t.InUse)
                    continue;

                if (!string.IsNullOrEmpty(t.CheckRuleExpression))
                {
                    if (!string.IsNullOrEmpty(t.Condition))
                    {
                        strCondition = TranslateExpression(list, t.Condition, dicRowSource, primaryBizData);
                        // Unlike BeforeSave, strCondition is not cleared for each trigger here.
                        if (!strCondition.Contains("[") && !bi.CheckExpression(strCondition))
                            continue;
                    }

                    string rule = TranslateExpression(list, t.CheckRuleExpression, dicRowSource, primaryBizData);
                    bool blnCheck = false;
                    if (!rule.Contains("["))
                    {
                        blnCheck = bi.CheckExpression(rule);
                        if (!blnCheck)
                            return t.Message + "，验证结果：" + rule;
                    }
                }
                if (!string.IsNullOrEmpty(t.SQLExpression))
                {
                    // The SQL runs only when the trigger has no rule or its rule passed or was
                    // left unevaluated. The boolean result is not read.
                    this.ExecuteSql(t.SQLExpression);
                }
            }
            return err;

        }
        /// <summary>
        /// 导入后执行触发器
        /// </summary>
        /// <param name="beid">业务实体ID</param>
        /// <param name="id">业务ID</param>
        /// <returns>返回""时，保存正常，返回其他内容时终止保存</returns>
        public string AfterImport(string beid, string id)
        {
            return this.ProcessEvent("AfterImport", "导入后", beid, id);
        }
        /// <summary>
        /// 流程结束后执行触发器
        /// </summary>
        /// <param name="beid">业务实体ID</param>
        /// <param name="id">业务ID</param>
        /// <returns>返回""时，保存正常，返回其他内容时显示</returns>
        public string AfterFlow(string beid, string id)
        {
            return this.ProcessEvent("AfterFlow", "流程结束后", beid, id);
        }
        /// <summary>
        /// 流程中止后执行触发器
        /// </summary>
        /// <param name="beid">业务实体ID</param>
        /// <param name="id">业务ID</param>
        /// <returns>返回""时，保存正常，返回其他内容时显示</returns>
        public string AfterAbortFlow(string beid, string id)
        {
            // Looks up timing code "AbortFlow", not "AfterAbortFlow", so trigger rows for this
            // event must use that code.
            return this.ProcessEvent("AbortFlow", "流程中止后", beid, id);
        }
        /// <summary>
        /// 流程退回后执行触发器
        /// </summary>
        /// <param name="beid">业务实体ID</param>
        /// <param name="id">业务ID</param>
        /// <returns>返回""时，保存正常，返回其他内容时显示</returns>
        public string AfterReturnFlow(string beid, string id)
        {
            // Looks up timing code "ReturnFlow", not "AfterReturnFlow".
            return this.ProcessEvent("ReturnFlow", "流程退回后", beid, id);
        }
        /// <summary>
        /// 进入模块执行Load触发器
        /// </summary>
        /// <param name="beid">业务实体ID</param>
        /// <returns>返回""时，保存正常，返回其他内容时终止保存</returns>
        public string BeforeLoad(string beid)
        {
            // No record exists yet, so the id is "", and any @id placeholder becomes a quoted
            // empty string.
            return this.ProcessEvent("BeforeLoad", "进入模块前", beid, "");
        }

        /// <summary>
        /// 进入模块执行刷新触发器
        /// </summary>
        /// <param name="beid">业务实体ID</param>
        /// <returns>返回""时，保存正常，返回其他内容时终止保存</returns>
        public string BeforeRefresh(string beid)
        {
            return this.ProcessEvent("BeforeRefresh", "数据加载前", beid, "");
        }

        /// <summary>
        /// Turns any value into text with SqlCommon.GetString and doubles single quotes so it can
        /// sit inside a '...' literal. Example: O'Brien becomes O''Brien.
        /// </summary>
        private static string Escape(object value)
        {
            return SqlCommon.GetString(value).Replace("'", "''");
        }

        private string ProcessSql(string id, string sql)
        {
            string safeId = Escape(id);
            string safeUser = Escape(Context.UserID);
            sql = sql.Replace("'@id'", "'" + safeId + "'");
            sql = sql.Replace("@id", "'" + safeId + "'");
            sql = sql.Replace("'@ID'", "'" + safeId + "'");
            sql = sql.Replace("@ID", "'" + safeId + "'");
            sql = sql.Replace("'@Id'", "'" + safeId + "'");
            sql = sql.Replace("@Id", "'" + safeId + "'");
            sql = sql.Replace("'[登录人]'", "'" + safeUser + "'");
            sql = sql.Replace("[登录人]", "'" + safeUser + "'");
            return sql;
        }
        /// <summary>
        /// Evaluates a rule that still holds sub-table tokens once per sub-table row. Only
        /// non-primary tables whose DataEntityID equals the trigger's and whose name appears as
        /// [Name_ or [Name]. are used. The first row that fails sets rule, errBD and errRow and
        /// returns false. If every row passes, or nothing matches, the out values are cleared and
        /// true is returned.
        /// </summary>
        private bool TranslateSubExpression(Trigger t, ref string rule, string condition, List<List<List<DataColumn>>> listMultiTable, IList<Pelleren.DataAccess.BizData> bds, out string errBD, out int errRow)
        {
            BizInstance bi = new BizInstance();
            if (rule.Contains("["))
            {
                foreach (Pelleren.DataAccess.BizData bd in bds)
                {
                    if (bd.IsPrimary)//为主表继续
                        continue;

                    if (t.DataEntityID != bd.DataEntityID)
                        continue;

                    if (!rule.Contains("[" + bd.Name + "_") && !rule.Contains("[" + bd.Name + "]."))
                        continue;

                    // Each element of listMultiTable is one sub-table given as a list of rows. A
                    // table whose first column belongs to another data entity is skipped, while an
                    // empty table passes but has no rows to check.
                    foreach (List<List<DataColumn>> la in listMultiTable)//枚举该子表中的所有行
                    {
                        if (la.Count > 0)//空表时
                        {
                            if (la[0].Count > 0)
                            {
                                if (la[0][0].DataEntityID != t.DataEntityID)//当子表数据实体ID不相同时继续
                                    continue;
                            }
                        }
                        int row = 1;
                        foreach (List<DataColumn> l in la)//枚举某一行中的列
                        {
                            bool blnCheck = true;
                            // Fresh copies for each row, so substitutions from one row never carry
                            // into the next.
                            string rule2 = rule;
                            string condition2 = condition;
                            foreach (DataColumn dc in l)
                            {
                                string strReplace = SqlCommon.GetString(dc.Value);
                                // Non-enum values are escaped and quoted, booleans are then
                                // replaced by a bare 1 or 0, and enum values go in unquoted.
                                // Example: a true boolean becomes 1, and the text AB becomes 'AB'.
                                if (dc.DataType != DataTypes.ENUM)
                                    strReplace = "'" + Escape(strReplace) + "'";

                                if (dc.DataType == DataTypes.BOOLEAN)
                                    strReplace = SqlCommon.GetBool(dc.Value) ? "1" : "0";

                                // The quoted token is replaced first, so '[Line].[Qty]' in the
                                // rule does not end up with doubled quotes around the value.
                                rule2 = rule2.Replace("'[" + bd.Name + "].[" + dc.Name + "]'", strReplace);
                                rule2 = rule2.Replace("[" + bd.Name + "].[" + dc.Name + "]", strReplace);
                                condition2 = condition2.Replace("'[" + bd.Name + "].[" + dc.Name + "]'", strReplace);
                                condition2 = condition2.Replace("[" + bd.Name + "].[" + dc.Name + "]", strReplace);
                                // When the rule reaches into the record that a single-select
                                // lookup points to, that record is fetched by matching the
                                // lookup's code column to this value. Unlike TranslateExpression,
                                // this fetch is not cached and runs for every row.
                                if (rule2.Contains("[" + bd.Name + "_" + dc.Name + "].") && dc.RsEntity != "" && !dc.RsMultiSelect)
                                {
                                    DataTable dtRow = bi.GetRowSource(dc.ID, dc.RSFilter, dc.RsEntityName + "." + dc.RsColumnCode + "='" + Escape(dc.Value) + "'");
                                    if (dtRow.Rows.Count > 0)
                                    {
                                        DataRow r = dtRow.Rows[0];
                                        foreach (System.Data.DataColumn d in dtRow.Columns)
                                        {
                                            rule2 = rule2.Replace("'[" + bd.Name + "_" + dc.Name + "].[" + d.ColumnName + "]'", "'" + Escape(r[d.ColumnName]) + "'");
                                            rule2 = rule2.Replace("[" + bd.Name + "_" + dc.Name + "].[" + d.ColumnName + "]", "'" + Escape(r[d.ColumnName]) + "'");
                                            // Stops scanning lookup columns once no token remains.
                                            if (!rule2.Contains("["))
                                                break;
                                        }
                                    }
                                }
                            }
                            if (!string.IsNullOrEmpty(condition2))
                            {
                                // A row whose condition is false is skipped and its rule is not
                                // checked.
                                if (!bi.CheckExpression(condition2))
                                    continue;
                            }
                            blnCheck = bi.CheckExpression(rule2);
                            if (!blnCheck)
                            {
                                rule = rule2;
                                errBD = bd.Name;
                                // The reported row comes from the first column's RowIndex plus
                                // one, giving a 1-based number, not from the local row counter.
                                errRow = l[0].RowIndex + 1;
                                return blnCheck;
                            }
                            row += 1;
                        }
                    }

                }
            }
            errBD = "";
            errRow = 0;
            return true;
        }
        /// <summary>
        /// Fills main-table field values and session values into expression text. Any bracketed
        /// token still left afterwards tells callers that the expression refers to sub-table
        /// fields.
        /// </summary>
        private string TranslateExpression(IList<Pelleren.DataAccess.DataColumn> list, string condition, Dictionary<string, DataTable> dicRowSource, Pelleren.DataAccess.BizData bizData)
        {
            BizInstance bi = new BizInstance();
            for (int i = 0; i < list.Count; i++)
            {

                // Uses the display Text for ordinary fields. Booleans use Value, and lookups
                // filter on Value.
                string strReplace = list[i].Text;
                if (list[i].DataType != DataTypes.ENUM)
                    strReplace = "'" + Escape(strReplace) + "'";

                if (list[i].DataType == DataTypes.BOOLEAN)
                    strReplace = SqlCommon.GetBool(list[i].Value) ? "1" : "0";

                condition = condition.Replace("'[" + bizData.Name + "].[" + list[i].Name + "]'", strReplace);
                condition = condition.Replace("[" + bizData.Name + "].[" + list[i].Name + "]", strReplace);
                // Lookup tokens have the form [Table_Field].[Column] and are resolved only for
                // single-select lookups that the expression actually mentions.
                if (list[i].RsEntity != "" && !list[i].RsMultiSelect)
                {
                    if (condition.Contains("[") && condition.Contains("[" + bizData.Name + "_" + list[i].Name + "]"))
                    {
                        DataTable dt;
                        // The first lookup for a column ID stores its table in dicRowSource, and
                        // later triggers in the same call reuse it.
                        if (dicRowSource.ContainsKey(list[i].ID))
                            dt = dicRowSource[list[i].ID];
                        else
                        {
                            dt = bi.GetRowSource(list[i].ID, list[i].RSFilter, list[i].RsEntityName + "." + list[i].RsColumnCode + "='" + Escape(list[i].Value) + "'");
                            dicRowSource.Add(list[i].ID, dt);
                        }
                        if (dt.Rows.Count > 0)
                        {
                            DataRow r = dt.Rows[0];
                            foreach (System.Data.DataColumn d in dt.Columns)
                            {
                                condition = condition.Replace("'[" + bizData.Name + "_" + list[i].Name + "].[" + d.ColumnName + "]'", "'" + Escape(r[d.ColumnName]) + "'");
                                condition = condition.Replace("[" + bizData.Name + "_" + list[i].Name + "].[" + d.ColumnName + "]", "'" + Escape(r[d.ColumnName]) + "'");
                                if (!condition.Contains("["))
                                    break;
                            }
                        }
                        else
                        {
                            // The lookup found nothing, so every column token becomes ''. The
                            // expression then compares against an empty string instead of keeping
                            // a bracket that callers would treat as a sub-table reference.
                            foreach (System.Data.DataColumn d in dt.Columns)
                            {
                                condition = condition.Replace("'[" + bizData.Name + "_" + list[i].Name + "].[" + d.ColumnName + "]'", "''");
                                condition = condition.Replace("[" + bizData.Name + "_" + list[i].Name + "].[" + d.ColumnName + "]", "''");
                                if (!condition.Contains("["))
                                    break;
                            }
                        }
                    }
                }
                // Stops walking fields once every token has been replaced.
                if (!condition.Contains("["))
                    break;
            }
            // Session placeholders, with quoted forms first for the same reason as in ProcessSql.
            // The login date is written as yyyy-MM-dd text.
            condition = condition.Replace("'[登录人ID]'", "'" + Escape(Context.UserID) + "'");
            condition = condition.Replace("'[登录人名称]'", "'" + Escape(Context.UserName) + "'");
            condition = condition.Replace("'[登录日期]'", "'" + Context.LoginDate.ToString("yyyy-MM-dd") + "'");
            condition = condition.Replace("'[组织机构]'", "'" + Escape(Context.ORGID) + "'");
            // [角色] takes the Name of the first role only. With no roles the token stays in place
            // and is still seen as a bracket by callers.
            if (Context.RoleList != null)
            {
                if (Context.RoleList.Count > 0)
                    condition = condition.Replace("'[角色]'", "'" + Escape(Context.RoleList[0].Name) + "'");
            }

            condition = condition.Replace("[登录人ID]", "'" + Escape(Context.UserID) + "'");
            condition = condition.Replace("[登录人名称]", "'" + Escape(Context.UserName) + "'");
            condition = condition.Replace("[登录日期]", "'" + Context.LoginDate.ToString("yyyy-MM-dd") + "'");
            // [组织机构]. is masked as [组织机构.] before the bare replacement and restored afterwards, so
            // a field reference such as [组织机构].[Code] keeps its brackets while a standalone [组织机构]
            // becomes the organisation id.
            condition = condition.Replace("[组织机构].", "[组织机构.]");
            condition = condition.Replace("[组织机构]", "'" + Escape(Context.ORGID) + "'");
            condition = condition.Replace("[组织机构.]", "[组织机构].");
            if (Context.RoleList != null)
            {
                if (Context.RoleList.Count > 0)
                    condition = condition.Replace("[角色]", "'" + Escape(Context.RoleList[0].Name) + "'");
            }
            return condition;
        }

        /// <summary>
        /// Returns false without running anything when the lowercased text contains " drop " or "
        /// truncate " with a space on each side. Otherwise it returns BizInstance.Execute's result.
        /// </summary>
        public bool ExecuteSql(string sql)
        {
            if (sql.ToLower().Contains(" drop ") || sql.ToLower().Contains(" truncate "))
                return false;
            BizInstance bi = new BizInstance();
            return bi.Execute(sql);
        }

        /// <summary>
        /// Runs the BeforeDelete triggers for deleting one row (rowid) of data entity deid inside
        /// record id. Only triggers bound to deid apply. Main-table tokens are filled from the
        /// stored primary record. If sub-table tokens remain, a one-table, one-row listMultiTable
        /// is built from deid's columns holding the stored row's values.
        /// </summary>
        public string BeforeDelete(string beid, string id, string deid, string rowid)
        {
            string err = "";
            IList<Trigger> listTri = this.GetTriggers(beid, "BeforeDelete");
            if (listTri.Count == 0)
                return err;

            string strCondition = "";//条件
            BizInstance bi = new BizInstance();
            bi.SetContext(Context);
            Dictionary<string, DataTable> dicRowSource = new Dictionary<string, DataTable>();
            BizDataManager bdm = new BizDataManager();
            IList<BizData> bizDataList = bdm.GetAll(beid);
            Pelleren.DataAccess.BizData primaryBizData = null;
            foreach (BizData bd in bizDataList)
            {
                if (bd.IsPrimary)
                    primaryBizData = bd;
            }
            foreach (Trigger t in listTri)
            {
                if (!t.InUse)
                    continue;
                if (t.DataEntityID != deid)
                    continue;

                strCondition = "";
                if (!string.IsNullOrEmpty(t.CheckRuleExpression))
                {
                    // The substituted rule is written back into this Trigger, which GetTriggers
                    // created fresh for this call.
                    t.CheckRuleExpression = ProcessSql(id, t.CheckRuleExpression);
                    if (!string.IsNullOrEmpty(t.Condition))
                    {
                        // The condition is used as stored, with no token translation, unlike in
                        // BeforeSave.
                        strCondition = t.Condition;
                        if (!strCondition.Contains("[") && !bi.CheckExpression(strCondition))
                            continue;
                    }

                    // Loads the primary record by id, so that record must exist because Rows[0] is
                    // read. Each column's stored value goes into Value and Text, keyed by column
                    // ID, so TranslateExpression can treat it like form input.
                    DataSet ds = bi.GetDataAllColumn(primaryBizData, id);
                    DataColumnManager dcm = new DataColumnManager();

                    IList<Pelleren.DataAccess.DataColumn> list = dcm.GetAll(primaryBizData.DataEntityID);
                    foreach (Pelleren.DataAccess.DataColumn dc in list)
                    {
                        dc.Value = ds.Tables[0].Rows[0][dc.ID];
                        dc.Text = SqlCommon.GetString(dc.Value);
                    }

                    string rule = TranslateExpression(list, t.CheckRuleExpression, dicRowSource, primaryBizData);
                    bool blnCheck = false;
                    if (!rule.Contains("["))
                    {
                        blnCheck = bi.CheckExpression(rule);
                        if (!blnCheck)
                            return t.Message + "，验证结果：" + rule;
                    }
                    else
                    {
                        //子表检查规则，需要特殊处理
                        string errBD = "";
                        int errRow = 0;
                        List<List<List<DataColumn>>> listMultiTable = new List<List<List<DataColumn>>>();
                        List<List<DataColumn>> la = new List<List<DataColumn>>();
                        // The single row holds deid's column definitions, and their Values are
                        // filled from the stored row below. Text is left unset because
                        // TranslateSubExpression reads only Value.
                        List<DataColumn> l = dcm.GetAll(deid) as List<DataColumn>;
                        la.Add(l);
                        listMultiTable.Add(la);

                        Pelleren.DataAccess.BizData bd = null;
                        // The last BizData whose DataEntityID equals deid supplies the table for
                        // loading the row.
                        foreach (Pelleren.DataAccess.BizData b in bizDataList)
                        {
                            if (b.DataEntityID == deid)
                                bd = b;
                        }
                        ds = bi.GetDataAllColumn(bd, rowid);
                        foreach (Pelleren.DataAccess.DataColumn dc in l)
                        {
                            dc.Value = ds.Tables[0].Rows[0][dc.ID];
                        }
                        blnCheck = TranslateSubExpression(t, ref rule, strCondition, listMultiTable, bizDataList, out errBD, out errRow);
                        if (!blnCheck)
                            return t.Message;

                        continue;
                    }
                }
                if (!string.IsNullOrEmpty(t.SQLExpression))
                {
                    // SQL errors end the loop and are returned as the message.
                    err = this.ExecuteWithException(ProcessSql(id, t.SQLExpression));
                    if (!string.IsNullOrEmpty(err))
                        return err;
                }
            }
            return err;

        }
        /// <summary>
        /// 执行SQL并捕获异常
        /// </summary>
        /// <param name="sql"></param> 
        /// <returns></returns>
        public string ExecuteWithException(string sql)
        {
            // Returns "", the same result as success, when the drop/truncate check stops the
            // statement, so callers carry on. Otherwise it returns DbAccess's message, and callers
            // treat any non-empty text as an error.
            if (sql.ToLower().Contains(" drop ") || sql.ToLower().Contains(" truncate "))
            {
                return "";
            }
            return DbAccess.ExecuteWithException(sql);
        }
        /// <summary>
        /// 执行SQL并捕获异常
        /// </summary>
        /// <param name="sql"></param>
        /// <param name="ret">返回的信息</param>
        /// <returns></returns>
        public string ExecuteWithException(string sql, out string ret)
        {
            if (sql.ToLower().Contains(" drop ") || sql.ToLower().Contains(" truncate "))
            {
                // ret is set on this path too, so the out parameter is always assigned.
                ret = "";
                return "";
            }
            return DbAccess.ExecuteWithException(sql, out ret);
        }
        #endregion ITriggerManager 成员
    }
}
