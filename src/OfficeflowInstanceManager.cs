/*
 * Reads and advances office workflow instances kept in SQL tables: wf_officeflow headers, their
 * wf_officeflowdetail step rows, action definitions, related users and business-entity links. The
 * shape of each flow comes from its Xoml text, which CreateWorkflow turns into a
 * SequentialWorkflowActivity. Commit and ProcessAction walk that tree with GetAction,
 * GetParentAction and GetProcessableActions to choose the nodes whose operators get new pending
 * detail rows. They queue every SQL statement in one list, run it with a single DbAccess.Execute,
 * and then send task messages through UserMessageManager. The remaining members build to-do lists
 * that include delegated work, paged queries run through dbo.p_show, hurry notices, attachments
 * and overdue reminders, all keyed on the shared Context, which SetContext replaces.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;
using System.Workflow;
using System.Workflow.Activities;
using System.Workflow.ComponentModel;
using System.Workflow.ComponentModel.Serialization;
using System.Xml;
using System.Text;

namespace Pelleren.SqlServer
{
    /// <summary>
    /// Summary description for OfficeflowInstanceManager.
    /// </summary>
    public class OfficeflowInstanceManager : Pelleren.DataAccess.IOfficeflowInstanceManager
    {
        /// <summary>
        /// Supplies UserID, UserName and LoginName to most queries and messages. Until SetContext
        /// is called this is a fresh default CurrentContext.
        /// </summary>
        private CurrentContext Context=new CurrentContext();
        /// <summary>
        /// Builds data parameters, generates row ids (NewID, NextID, NewFieldID) and joins
        /// statement lists for batch execution. SetContext passes the same context on to it.
        /// </summary>
        private SqlCommon SqlCommon =new SqlCommon();
        public OfficeflowInstanceManager()
        {
         
        }
        /// <summary>
        /// Call this before any other member so that the user filters and the id generation in
        /// SqlCommon see the same current user.
        /// </summary>
        public void SetContext(CurrentContext Context)
        {
            this.Context=Context;
            this.SqlCommon.SetContext(Context);
        }

        /// <summary>
        /// Doubles each single quote so a value can sit inside a quoted SQL literal, and maps null
        /// to "". Example: O'Neil becomes O''Neil.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value==null ? "" : value.Replace("'","''");
        }

        #region 业务流程实例
        /// <summary>
        /// Builds a full instance from four queries: the header row, the detail rows with action
        /// and user names, the users attached to the flow's actions, and the business-entity links.
        /// Returns null when no header row matches id.
        /// </summary>
        public Officeflow GetOfficeflowInstance(string id)
        {
            string commandText="select * from wf_officeflow  where id=@id";
            ArrayList alParams=new ArrayList();
            alParams.Add(SqlCommon.CreateDataParameter("id",id));
            DataTable dt=DbAccess.Query(commandText,alParams).Tables[0];
            if(dt.Rows.Count==0) return null;
            Officeflow officeflow = new Officeflow();
            officeflow.ID=dt.Rows[0]["id"].ToString();
            officeflow.Title=dt.Rows[0]["Title"].ToString();
            officeflow.Content=dt.Rows[0]["Content"].ToString();
            // The as-cast gives null when the column holds DBNull or any non-byte[] value, so
            // ContentFile may be null.
            officeflow.ContentFile=dt.Rows[0]["ContentFile"] as byte[];
            officeflow.CreateBy=dt.Rows[0]["CreateBy"].ToString();
            officeflow.CreateOn=dt.Rows[0]["CreateOn"].ToString();
            officeflow.Grade=dt.Rows[0]["Grade"].ToString();
            officeflow.Xoml=dt.Rows[0]["Xoml"].ToString();
            // Unboxing straight to the enum only succeeds when the stored value's type matches the
            // enum's underlying type. Otherwise an InvalidCastException is thrown.
            officeflow.OfficeflowState=(EnumOfficeflowState)dt.Rows[0]["OfficeflowState"];
            // A DBNull value's ToString() is "", so a missing type falls back to 并发.
            if(dt.Rows[0]["OfficeflowType"]!=null && dt.Rows[0]["OfficeflowType"].ToString() != "" )
               officeflow.OfficeflowType=(OfficeflowType)dt.Rows[0]["OfficeflowType"];
            else
                officeflow.OfficeflowType=Pelleren.DataAccess.OfficeflowType.并发;

            // Details are ordered by id, which keeps them in creation order for the rejection
            // lookup in ProcessAction. The operatorname and accreditusername aliases are the
            // columns CreateOfficeflowInstanceDetail reads.
            commandText="select *,c.username as operatorname,d.username as accreditusername from wf_officeflowdetail a left join wf_officeflowaction b on a.officeflowactionid=b.id "
                        +" left join base_user c on a.operatorid=c.userid left join base_user d on a.accredituser=d.userid "
                        +" where a.officeflowid='" + EscapeSql(officeflow.ID) + "'  order by a.id " ;
            // This query and the one below embed the header's id as an escaped literal rather than
            // as a parameter.
            dt=DbAccess.Query(commandText).Tables[0];
            List<OfficeflowInstanceDetail> alInstanceDetail = new List<OfficeflowInstanceDetail>();
            for(int i=0;i<dt.Rows.Count;i++)
            {
                OfficeflowInstanceDetail iid = CreateOfficeflowInstanceDetail(dt,i);
                alInstanceDetail.Add(iid);
            }
            officeflow.InstanceDetail = alInstanceDetail;  

            //查询相关人
            commandText="select a.userid,c.UserName  from wf_officeflowactionuser a left join wf_officeflowaction b on a.officeflowactionid=b.id "
                       +" left join Base_User c on a.userid = c.userid "
                       +" where b.officeflowid='" + EscapeSql(officeflow.ID) + "'";
            dt=DbAccess.Query(commandText).Tables[0];
            List<string> alUser = new List<string>();
            // UserNames joins the user names with "、" while Users keeps the ids in the same row
            // order. Example: rows (u1, Li) and (u2, Wang) give "Li、Wang" and [u1, u2].
            officeflow.UserNames="";
            for(int i=0;i<dt.Rows.Count;i++)
            {
                if(officeflow.UserNames!="") officeflow.UserNames+="、";
                // Column 1 is UserName and column 0 is userid, matching the select list order.
                officeflow.UserNames+=dt.Rows[i][1].ToString();
                alUser.Add(dt.Rows[i][0].ToString());
            }
            officeflow.Users=alUser;
          
            // Links the instance to business entities. BizEntityName comes from a left join, so it
            // is "" when the entity row is missing.
            commandText="select a.*,b.BizEntityName from WF_OfficeflowBizInfo a left join Base_BizEntity b on a.bizentityid=b.ID  where officeflowid=@id";
            alParams=new ArrayList();
            alParams.Add(SqlCommon.CreateDataParameter("id",id));
            dt=DbAccess.Query(commandText,alParams).Tables[0];
            officeflow.BizInfo = new List<BizInfo>();
            for(int i=0;i<dt.Rows.Count;i++)
            {
                BizInfo info = new BizInfo();
                info.BizEntityID=dt.Rows[i]["bizentityid"].ToString();
                info.KeyValue=dt.Rows[i]["keyvalue"].ToString();
                info.BizEntityName=dt.Rows[i]["BizEntityName"].ToString();
                officeflow.BizInfo.Add(info);
            }

            return officeflow;
        }

        /// <summary>
        /// Maps each instance id linked to the given entity and key to its title. A duplicate
        /// officeflowid in the result makes Dictionary.Add throw ArgumentException. A link without
        /// a header row gets an empty title.
        /// </summary>
        public Dictionary<string,string> GetOfficeflow(string bizEntityID,string keyValue)
        {
            string commandText="select a.officeflowid,b.title  from WF_OfficeflowBizInfo a left join wf_officeflow b on a.officeflowid=b.ID "
                              + " where bizentityid=@bizEntityID and keyvalue=@keyValue";
            ArrayList alParams = new ArrayList();
            alParams.Add(SqlCommon.CreateDataParameter("bizEntityID",bizEntityID));
            alParams.Add(SqlCommon.CreateDataParameter("keyValue",keyValue));
            DataSet ds=DbAccess.Query(commandText,alParams);    
            Dictionary<string,string> result=new Dictionary<string,string>();
            foreach (DataRow row in ds.Tables[0].Rows)
	        {
                result.Add(row[0].ToString(),row[1].ToString());
	        }
            return result;
        }

        /// <summary>
        /// Loads one detail row by its id with the same join as GetOfficeflowInstance. Returns null
        /// when the id matches nothing.
        /// </summary>
        public OfficeflowInstanceDetail GetOfficeflowInstanceDetail(string id)
        {
            string commandText="select *,c.username as operatorname,d.username as accreditusername from wf_officeflowdetail a left join wf_officeflowaction b on a.officeflowactionid=b.id "
                +" left join base_user c on a.operatorid=c.userid left join base_user d on a.accredituser=d.userid "
                +" where a.id=@id ";
            ArrayList alParams=new ArrayList();
            alParams.Add(SqlCommon.CreateDataParameter("id",id));
            DataTable dt=DbAccess.Query(commandText,alParams).Tables[0];
            List<OfficeflowInstanceDetail> alInstanceDetail = new List<OfficeflowInstanceDetail>();
            if(dt.Rows.Count>0)
            {
                return CreateOfficeflowInstanceDetail(dt,0);
            }
            else
                return null;
       
        }

        /// <summary>
        /// Maps row i of a detail query into an object, so the table must carry the joined
        /// actionname, operatorname and accreditusername columns. Each row also loads its action
        /// definition through OfficeflowActionManager.Get. IsPrivateResult is true only when the
        /// column text equals "true" in any letter case.
        /// </summary>
        private static OfficeflowInstanceDetail CreateOfficeflowInstanceDetail(DataTable dt,int i)
        {
            OfficeflowInstanceDetail iid = new OfficeflowInstanceDetail();
            iid.ID=dt.Rows[i]["id"].ToString();
            iid.Name=dt.Rows[i]["actionname"].ToString();
            iid.OperateDate=dt.Rows[i]["OperateDate"].ToString();
            iid.OperatorID=dt.Rows[i]["OperatorID"].ToString();
            iid.Result=dt.Rows[i]["Result"].ToString();
            iid.OfficeflowActionState=(EnumOfficeflowActionState)dt.Rows[i]["OfficeflowActionState"];
            OfficeflowActionManager wadm = new OfficeflowActionManager();
            iid.OfficeflowAction=wadm.Get(dt.Rows[i]["officeflowactionid"].ToString());
            iid.AccreditUser=dt.Rows[i]["AccreditUser"].ToString();
            iid.AccreditUserName=dt.Rows[i]["AccreditUserName"].ToString();
            iid.OperatorName=dt.Rows[i]["OperatorName"].ToString();
            iid.DeliverBy=dt.Rows[i]["DeliverBy"].ToString();
            iid.StartDate=dt.Rows[i]["StartDate"].ToString();
            iid.OfficeflowID=dt.Rows[i]["OfficeflowID"].ToString();
            iid.OfficeflowActionAdvice=dt.Rows[i]["OfficeflowActionAdvice"].ToString();
            iid.IsPrivateResult=dt.Rows[i]["IsPrivateResult"].ToString().Equals("true",StringComparison.OrdinalIgnoreCase);
            return iid;
        }
        #endregion

        #region 流程实例列表
        /// <summary>
        /// 获取我所有的未处理的事务
        /// </summary>
        /// <returns></returns>
        public IList<ProcessingOfficeflow> GetAllProcessingOfficeflow()
        {
            // Shortcut for the user held in Context.
            return GetUserProcessingOfficeflow(Context.UserID);
        }
        /// <summary>
        /// Builds one user's to-do list in two passes. First come that user's own pending (默认)
        /// steps in flows that are 处理中 or 完成. Then come pending steps in 处理中 flows whose operators
        /// delegated work to this user, each stamped with the delegating user and skipped if its
        /// detail id is already listed.
        /// </summary>
        public IList<ProcessingOfficeflow> GetUserProcessingOfficeflow(string userID)
        {
            IList<ProcessingOfficeflow> result = new List<ProcessingOfficeflow>();
            // The status join is keyed on Context.UserID, not on userID, so Status reflects the
            // context user even when another user's list is built, as CheckProcessingOfficeflow
            // does.
            string commandText="select distinct grade,a.id as officeflowid,b.id as officeflowinstancedetailid,b.officeflowactionid,actionname,accredituser,f.username as accreditusername "
                +" ,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,a.createby,a.createon,title,a.content  ,h.status from wf_officeflow a inner join wf_officeflowdetail b on a.id=b.officeflowid "
                +" left join wf_officeflowaction d on b.officeflowactionid=d.id "
                +" left join base_user f on b.accredituser=f.userid "
                +" left join Base_BizEntityStatus h on b.ID=h.id and h.BizEntityID='OFID' and h.userid='" + Context.UserID + "'" 
                +" where (officeflowstate=" + (int)EnumOfficeflowState.处理中 + " or officeflowstate=" +(int)EnumOfficeflowState.完成 + ") and officeflowactionstate=" + (int)EnumOfficeflowActionState.默认 
            + "  and OperatorID=@userID";
            commandText=commandText+ " order by a.id desc";
            ArrayList alParams=new ArrayList();
            alParams.Add(SqlCommon.CreateDataParameter("userID",userID));
            DataTable dt=DbAccess.Query(commandText,alParams).Tables[0];
            for(int i=0;i<dt.Rows.Count;i++)
            {
                ProcessingOfficeflow pw = CreateProcessingOfficeflow(dt,i);
                result.Add(pw);
            }

            //查多重授权
            string idCondition="";
            // Each user returned by GetAllUserAccredit becomes a quoted item for the IN list.
            // Example: ids a1 and a2 give 'a1','a2'. An empty result skips the second query.
            RoleRightManager rm=new RoleRightManager();
            foreach (User u in rm.GetAllUserAccredit(userID))
            {
                if(idCondition=="")
                    idCondition="'"+u.ID+"'";
                else
                    idCondition+=",'"+u.ID+"'";
            }

            if(idCondition!="")
            {
                // Unlike the first query, this one inner joins wf_officeflowaction, so delegated
                // steps without a matching action row are left out.
                commandText="select distinct grade,a.id as officeflowid,b.id as officeflowinstancedetailid,b.officeflowactionid,actionname,accredituser,f.username as accreditusername "
                    +" ,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,a.createby,a.createon,title,a.content  ,h.status from wf_officeflow a inner join wf_officeflowdetail b on a.id=b.officeflowid "
                    +" inner join wf_officeflowaction d on b.officeflowactionid=d.id "
                    +" left join base_user f on b.accredituser=f.userid "
                    +" left join Base_BizEntityStatus h on b.ID=h.id and h.BizEntityID='OFID' and h.userid='" + Context.UserID + "'" 
                    +" where officeflowstate=" +(int)EnumOfficeflowState.处理中 + " and officeflowactionstate=" + (int)EnumOfficeflowActionState.默认  
                    + "  and OperatorID in (" + idCondition +")";
                dt=DbAccess.Query(commandText).Tables[0];
                for(int i=0;i<dt.Rows.Count;i++)
                {
                    ProcessingOfficeflow pw = CreateProcessingOfficeflow(dt,i);
                    
                    // A step already present, for example from the user's own query, is not added
                    // a second time.
                    if (!detailIDHasExist(result,pw.OfficeflowInstanceDetailID))
                    {
                        // GetAccreditUser is looked up again for each row and always gives the
                        // same delegating user. When it returns null the row is dropped.
                        User accreditUser = GetAccreditUser(userID);
                        if (accreditUser != null)
                        {
                            pw.AccreditUser=accreditUser.ID;
                            pw.AccreditUserName=accreditUser.Name;
                            result.Add(pw);
                        }
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// 获取加载的流程工作
        /// </summary>
        /// <param name="condition">附加的查询条件</param>
        /// <returns></returns>
        public IList<ProcessingOfficeflow> GetAllProcessingOfficeflow(string condition)
        {
            IList<ProcessingOfficeflow> result = new List<ProcessingOfficeflow>();
            string commandText="select distinct grade,a.id as officeflowid,b.id as officeflowinstancedetailid,b.officeflowactionid,actionname,accredituser,f.username as accreditusername "
                + " ,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,a.createby,a.createon,title,a.content  ,h.status from wf_officeflow a inner join wf_officeflowdetail b on a.id=b.officeflowid "
                +" left join wf_officeflowaction d on b.officeflowactionid=d.id "
                +" left join base_user f on b.accredituser=f.userid "
                +" left join Base_BizEntityStatus h on b.ID=h.id and h.BizEntityID='OFID' and h.userid='" + Context.UserID + "'" 
                +" where (officeflowstate=" +(int)EnumOfficeflowState.处理中 + " or officeflowstate="+ (int)EnumOfficeflowState.完成 +") and officeflowactionstate=" + (int)EnumOfficeflowActionState.默认  
                + "  and OperatorID='" + Context.UserID + "'";
            // The fragment is appended as "and ..." directly after the closing quote of the user
            // id. The condition must therefore be complete SQL that can refer to the aliases a, b,
            // d, f and h.
            if(!string.IsNullOrEmpty(condition))
                commandText=commandText+"and "+condition;
            commandText=commandText+" order by a.id desc";
            DataTable dt=DbAccess.Query(commandText).Tables[0];
            for(int i=0;i<dt.Rows.Count;i++)
            {
                ProcessingOfficeflow pw = CreateProcessingOfficeflow(dt,i);
                result.Add(pw);
            }

            //查多重授权
            string idCondition="";
            RoleRightManager rm=new RoleRightManager();
            // The delegated query built below has no order by, so those rows keep whatever order
            // the database returns.
            foreach (User u in rm.GetAllUserAccredit(Context.UserID))
            {
                if(idCondition=="")
                    idCondition="'"+u.ID+"'";
                else
                    idCondition+=",'"+u.ID+"'";
            }

            if(idCondition!="")
            {
                commandText="select distinct grade,a.id as officeflowid,b.id as officeflowinstancedetailid,b.officeflowactionid,actionname,accredituser,f.username as accreditusername "
                    + " ,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,a.createby,a.createon,title,a.content  ,h.status from wf_officeflow a inner join wf_officeflowdetail b on a.id=b.officeflowid "
                    +" inner join wf_officeflowaction d on b.officeflowactionid=d.id "
                    +" left join base_user f on b.accredituser=f.userid "
                    +" left join Base_BizEntityStatus h on b.ID=h.id and h.BizEntityID='OFID' and h.userid='" + Context.UserID + "'" 
                    +" where officeflowstate=" +(int)EnumOfficeflowState.处理中 + " and officeflowactionstate=" + (int)EnumOfficeflowActionState.默认  
                    + "  and OperatorID in (" + idCondition +")";
                if(!string.IsNullOrEmpty(condition))
                    commandText=commandText+"and "+condition;
                dt=DbAccess.Query(commandText).Tables[0];
                for(int i=0;i<dt.Rows.Count;i++)
                {
                    ProcessingOfficeflow pw = CreateProcessingOfficeflow(dt,i);
                    if (!detailIDHasExist(result,pw.OfficeflowInstanceDetailID))
                    {
                        User accreditUser = GetAccreditUser(Context.UserID);
                        if (accreditUser != null)
                        {
                            pw.AccreditUser=accreditUser.ID;
                            pw.AccreditUserName=accreditUser.Name;
                            result.Add(pw);
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Returns the user who delegated to toUserID, taken from the first active
        /// base_roleaccredit row whose startdate is not later than now. There is no order by, so
        /// with several matches the database's first row wins. The other User constructor arguments
        /// are fixed filler values.
        /// </summary>
        private User GetAccreditUser(string toUserID)
        {
            string commandText="select b.userid,b.username from base_roleaccredit a left join base_user b on a.fromuserid=b.userid "
                +" where touserid=@toUserID and isactivity=1 and startdate<='"+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+"'";
            ArrayList alParams=new ArrayList();
            alParams.Add(SqlCommon.CreateDataParameter("toUserID",toUserID));
            DataSet ds=DbAccess.Query(commandText,alParams);
            if(ds.Tables[0].Rows.Count>0)
                return new User(ds.Tables[0].Rows[0][0].ToString(),ds.Tables[0].Rows[0][1].ToString(),"","",false,"","",true, "", "", "", 0, "");
            else
                return null;
        }
        /// <summary>
        /// Linear scan comparing detail ids by string value. Returns false for an empty list.
        /// </summary>
        private bool detailIDHasExist(IList<ProcessingOfficeflow> pws,string id)
        {
            for (int i = 0; i < pws.Count; i++)
            {
                if(pws[i].OfficeflowInstanceDetailID == id) return true;
            }
            return false;
        }
        /// <summary>
        /// Maps row i of a to-do query. ID and OfficeflowID both read the officeflowid alias,
        /// because DataRow column lookup falls back to a case-insensitive match, so the two always
        /// hold the same value. TimeLimitMessageSent is true only for the text "true". Status goes
        /// through SqlCommon.GetString because the left-joined status may be DBNull.
        /// </summary>
        private static ProcessingOfficeflow CreateProcessingOfficeflow(DataTable dt,int i)
        {
            BizInstance bi = new BizInstance();
            ProcessingOfficeflow pw = new ProcessingOfficeflow();
            pw.ID=dt.Rows[i]["officeflowid"].ToString();
            pw.Title=dt.Rows[i]["Title"].ToString();
            pw.OfficeflowID=dt.Rows[i]["OfficeflowID"].ToString();
            pw.OfficeflowActionName=dt.Rows[i]["ActionName"].ToString();
            pw.OfficeflowActionID=dt.Rows[i]["officeflowActionID"].ToString();
            pw.OfficeflowInstanceDetailID=dt.Rows[i]["OfficeflowInstanceDetailID"].ToString();
            pw.AccreditUser=dt.Rows[i]["AccreditUser"].ToString();
            pw.AccreditUserName=dt.Rows[i]["AccreditUserName"].ToString();
            pw.DeliverBy=dt.Rows[i]["DeliverBy"].ToString();
            pw.OperatorID=dt.Rows[i]["operatorid"].ToString();
            pw.StartDate=dt.Rows[i]["StartDate"].ToString();
            pw.TimeLimitMessageSent=dt.Rows[i]["TimeLimitMessageSent"].ToString().Equals("true",StringComparison.OrdinalIgnoreCase);
            pw.CreateBy=dt.Rows[i]["createby"].ToString();
            pw.CreateOn=dt.Rows[i]["createon"].ToString();
            pw.Grade=dt.Rows[i]["Grade"].ToString();
            pw.Content = dt.Rows[i]["Content"].ToString();
            pw.Status = SqlCommon.GetString(dt.Rows[i]["Status"]);
            return pw;
        }
        /// <summary>
        /// Loads one to-do entry by detail id. The inner join on wf_officeflowaction means a detail
        /// with no matching action row returns null.
        /// </summary>
        public ProcessingOfficeflow GetProcessingOfficeflow(string id)
        {
            string commandText="select distinct a.id as officeflowid,title,b.id as officeflowinstancedetailid,b.officeflowactionid,actionname,accredituser,f.username as accreditusername " 
                +" ,b.deliverby,b.operatorid,b.StartDate,b.TimeLimitMessageSent,a.createby,a.createon,a.grade,content,h.status  from wf_officeflow a inner join wf_officeflowdetail b on a.id=b.officeflowid "
                +" inner join wf_officeflowaction d on b.officeflowactionid=d.id "
                +" left join base_user f on b.accredituser=f.userid " 
                +" left join Base_BizEntityStatus h on b.ID=h.id and h.BizEntityID='OFID' and h.userid='" + Context.UserID + "'" 
                +" where b.id=@id";
            ArrayList alParams=new ArrayList();
            alParams.Add(SqlCommon.CreateDataParameter("id",id));
            DataTable dt=DbAccess.Query(commandText,alParams).Tables[0];
            if (dt.Rows.Count>0)
            {
               return CreateProcessingOfficeflow(dt,0);
            }
            else
                return null;
        }
        #endregion

        #region 业务流程实例处理
        /// <summary>
        /// 加载工作流程
        /// </summary>
        /// <param name="xoml"></param>
        /// <returns></returns>
        public SequentialWorkflowActivity CreateWorkflow(string xoml)
        {
            SequentialWorkflowActivity workflow = new SequentialWorkflowActivity();

            try
            {
                // The StringReader is not disposed here, only the XmlReader built on it.
                using (XmlReader xr = XmlReader.Create(new StringReader(xoml)))
                {
                    WorkflowMarkupSerializer serializer = new WorkflowMarkupSerializer();
                    workflow = (SequentialWorkflowActivity)serializer.Deserialize(xr);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(xoml + " 序列化出错 " + ex.Message);
            }

            return workflow;
        }
        /// <summary>
        /// Starts a flow: queues a state change to 处理中 and pending detail rows for every user of
        /// each node reachable from the first top-level activity, runs the batch, then notifies
        /// each new operator. Returns false, with nothing written, when the instance or any reached
        /// action definition is missing. Otherwise it returns true, even when the flow has no
        /// activities.
        /// </summary>
        public bool Commit(string officeflowID)
        {
            bool isExistProcessableAction = false;
            Officeflow officeflow=GetOfficeflowInstance(officeflowID);
            if (officeflow == null || officeflow.Xoml == null) return false; 
            SequentialWorkflowActivity officeflowActivity=CreateWorkflow(officeflow.Xoml);
            
            List<string> pwIds = new List<string>();
            
            ArrayList alSql=new ArrayList();
            // Queued first, so it runs in the same batch as the inserts below.
            alSql.Add("update wf_officeflow set officeflowstate=" +((int)EnumOfficeflowState.处理中) + " where id='" + EscapeSql(officeflowID) + "'");
            if( officeflowActivity.Activities.Count>0)
            {
                BizInstance bi = new BizInstance();
                //流程第一个节点实例化为待处理
                List<Activity> bfas= new List<Activity> ();
                
                // Starts from Activities[0] only. A leading IfElse fans out into the first node of
                // every branch.
                bfas = GetProcessableActions(officeflowActivity.Activities[0],officeflow.ID,bfas);
                // Ids are allocated before anything is written. After the first NewID, each
                // further row takes NextID of the previous one so the queued inserts get distinct
                // ids.
                string officeflowdetailID=this.SqlCommon.NewID("wf_officeflowdetail");
                foreach (Activity activity in bfas)
                {
                    OfficeflowActionManager oam = new OfficeflowActionManager();
                    OfficeflowAction bfa=oam.Get(officeflow.ID,activity.Name);
                    if (bfa == null) return false;
                    // One pending row per assigned user of the action.
                    for (int i = 0; i < bfa.UserID.Count; i++)
                    {
                        // An existing pending row for the same operator, flow and action means no
                        // new row, so calling Commit twice does not duplicate pending work.
                        DataSet ds = DbAccess.Query("select * from wf_officeflowdetail where operatorid='" + EscapeSql(bfa.UserID[i]) 
                        +"' and officeflowid='" + EscapeSql(officeflowID) +"' and officeflowactionid='" + EscapeSql(bfa.ID) +"' and officeflowactionstate=" +(int)EnumOfficeflowActionState.默认);
                        if(ds.Tables[0].Rows.Count==0)
                        {  
                            alSql.Add("insert into wf_officeflowdetail ( id,officeflowid,officeflowactionid,officeflowactionstate,startdate,operatorid ) values ('" 
                                + officeflowdetailID +"','" +EscapeSql(officeflowID) +"','" +EscapeSql(bfa.ID) +"'," +((int)EnumOfficeflowActionState.默认) +",'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','"+ EscapeSql(bfa.UserID[i]) +"')");
                            pwIds.Add(officeflowdetailID);
                            officeflowdetailID=this.SqlCommon.NextID(officeflowdetailID);
                        }
                     }
                    isExistProcessableAction=true;
                }    
            }
            // All queued statements run together. The messages come after so
            // GetProcessingOfficeflow can read the inserted rows.
            DbAccess.Execute(SqlCommon.GetArray(alSql));
            foreach (string id in pwIds)
            {
                ProcessingOfficeflow pw=GetProcessingOfficeflow(id);
                UserMessageManager mmanager=new UserMessageManager();
                mmanager.SetContext(Context);
                mmanager.ProcessingTaskMessage(pw);
            }
            return true;
        }


        /// <summary>
        /// Collects the process nodes under every sibling of branch inside its parent IfElse,
        /// matching siblings by Name. The results are appended to brotherActions and returned.
        /// detail and waManager are not used.
        /// </summary>
        private List<Activity> FindBrothers(OfficeflowInstanceDetail detail, OfficeflowActionManager waManager, IfElseBranchActivity branch, List<Activity> brotherActions)
        {
            for (int i = 0; i < branch.Parent.Activities.Count; i++)
            {
                if (branch.Parent.Activities[i].Name != branch.Name)
                {
                    brotherActions = GetAllSub(branch.Parent.Activities[i], brotherActions);
                }
            }
            return brotherActions;
        }


        /// <summary>
        /// Recursive gather: a 流程节点 is added itself, an IfElse is searched through every child of
        /// every branch, and a branch through each of its children. Node kind is told by the
        /// runtime type name, not by a type check.
        /// </summary>
        private List<Activity> GetAllSub(Activity activity, List<Activity> results)
        {
            if (activity.GetType().Name == "流程节点")
            {
                 results.Add(activity);
                 return results;
            }
            IfElseActivity subbranch = activity as IfElseActivity;
            if (subbranch != null)
            {
                foreach (IfElseBranchActivity subact in subbranch.Activities)
                {
                    for (int i = 0; i < subact.Activities.Count; i++)
                        results=GetAllSub(subact.Activities[i],results);
                }
                return results;
            }
            IfElseBranchActivity actbranch = activity as IfElseBranchActivity;
            if (actbranch != null)
            {
                for (int k = 0; k < actbranch.Activities.Count; k++)
                    results = GetAllSub(actbranch.Activities[k], results);
                return results;
            }
            return null;
        }

        /// <summary>
        /// 当前记录是否处理完成
        /// 判断依据是是否已经有操作员完成了本节点
        /// 如果没有完成说明流程还未经过当前节点和本节点的发起写为0种子数据
        /// 流程应该等其他人处理完毕，判断是否为一种子，如果是种子则变更流程状态，如果不是则等待
        /// </summary>
        /// <param name="detail"></param>
        /// <returns></returns>
        private bool CurrentActionComplete(OfficeflowInstanceDetail detail)
        {
            OfficeflowActionManager badm = new OfficeflowActionManager();
            OfficeflowAction bwa = detail.OfficeflowAction;

            if (bwa == null || bwa.ActionClassID == WorkflowActionClass.子流程) return true;//子节点直接处理

            string userID = "";
            for (int i = 0; i < bwa.UserID.Count; i++)
            {
                if (userID == "")
                    userID = "'" + EscapeSql(bwa.UserID[i]) + "'";
                else
                    userID = userID + ",'" + EscapeSql(bwa.UserID[i]) + "'";
            }
            // Only rows of operators still assigned to the action are counted, so pending rows of
            // other operators on the same action do not hold it up.
            string commandText="select * from wf_officeflowdetail where OfficeflowActionID='" + EscapeSql(detail.OfficeflowAction.ID) + "' and operatorid in ("+ userID + ") and OfficeflowActionState="
                +(int)EnumOfficeflowActionState.默认 ;           
            DataSet ds=DbAccess.Query(commandText);

            if (ds.Tables[0].Rows.Count==1) return true;
            else
            {
                 return false;
            }
        }

        /// <summary>
        /// Single-node form of FindNextActions: finds the named node and the activity after it, and
        /// returns the first processable node from there, or null.
        /// </summary>
        private Activity FindNextAction(ProcessingOfficeflow pw,SequentialWorkflowActivity officeflowActivity)
        {
            //一.1.1如果在父活动中找得到下级节点则返回
            Activity activity=GetAction(officeflowActivity,pw.OfficeflowActionName);
            Activity parentActivity=GetParentAction(activity);
            if(parentActivity==null) return null;
            return GetProcessableAction(parentActivity,pw.OfficeflowID);
        }

        /// <summary>
        /// 查找后续节点，有可能找不到
        /// </summary>
        /// <param name="detail"></param>
        /// <param name="officeflow"></param>
        /// <returns></returns>
        private List<Activity> FindNextActions(OfficeflowInstanceDetail detail,SequentialWorkflowActivity officeflow)
        {
            List<Activity> nextActivityNames=new List<Activity>();
            //一.1.1如果在父活动中找得到下级节点则返回
            Activity activity=GetAction(officeflow,detail.OfficeflowAction.Name);
            Activity parentActivity=GetParentAction(activity);
            if(parentActivity==null) return null;
            return GetProcessableActions(parentActivity,detail.OfficeflowID,nextActivityNames);
        }

        /// <summary>
        /// Searches each top-level activity in order with FindAction and returns the first match.
        /// Node names are expected to be unique.
        /// </summary>
        private Activity GetAction(SequentialWorkflowActivity officeflowActivity,string actionName)
        {
            for (int i = 0; i < officeflowActivity.Activities.Count; i++)
            {
                Activity activity=FindAction(officeflowActivity.Activities[i],actionName);//顺序判断
                if (activity!=null) return activity;
            }
            return null;
        }

        /// <summary>
        /// Despite its name, returns the activity that follows the given one. Inside a
        /// sequence-like parent with more than one child it returns the next sibling. Otherwise,
        /// including when the parent is an IfElse or the activity is last, it climbs and asks what
        /// follows the parent. Example: a branch [A, B] inside an IfElse inside root [X, IfElse,
        /// Y]: B gives Y and A gives B. At the root, the parent is null and null comes back.
        /// </summary>
        private Activity GetParentAction(Activity activity)
        {
            if(activity==null) return null;
            CompositeActivity parent=activity.Parent;
            IfElseActivity parentIf = parent as IfElseActivity;
            // A single-child parent is also climbed past, since its only child has no next
            // sibling.
            if(parent!=null && parent.Activities.Count>1 && parentIf ==null)//不是if判断且多于两个子节点则找下一个节点
            {
                for (int j = 0; j < parent.Activities.Count; j++)
                {
                    if(parent.Activities[j].Name==activity.Name && j!=parent.Activities.Count-1)
                    {
                        return parent.Activities[j+1];
                    }
                }
            }
            else
                //否则在父级上查找是父级的下个节点
                return GetParentAction(parent);
            // Reached when the activity is the last child, so the search carries on from the
            // parent.
            return GetParentAction(parent);
        }

        /// <summary>
        /// Picks one node to process starting at activity. A node is returned as is. An IfElse
        /// returns the first processable node of its first branch that has children, or of the
        /// first branch whose definition has a TransferCondition, which is not evaluated here. If
        /// no branch yields a node it continues after the IfElse. Any other activity type gives
        /// null.
        /// </summary>
        private Activity GetProcessableAction(Activity activity,string officeflowID)
        {
            if (activity.GetType().Name == "流程节点")
            {
                return activity;
            }
            IfElseActivity ifa = activity as IfElseActivity;
            if(ifa != null )
            {
                foreach (IfElseBranchActivity subact in ifa.Activities)
                {
                    OfficeflowActionManager bam2=new OfficeflowActionManager();
                    OfficeflowAction bfa = bam2.Get(officeflowID,subact.Name);
                    // Branches with no definition or an empty condition are skipped when they have
                    // no children.
                    if (bfa == null || bfa.TransferCondition=="")//没有定义直接遍历第一个节点
                    {
                        if (subact.Activities.Count > 0)
                            return GetProcessableAction(subact.Activities[0],officeflowID);
                    }
                    else
                        return  GetProcessableAction(subact.Activities[0],officeflowID);
                }   
               Activity a= GetParentAction(ifa);
               if(a!=null) return GetProcessableAction(a,officeflowID);
            }
            return null;
        }

        /// <summary>
        /// Fan-out form: appends the activity itself if it is a node, or, for an IfElse, recurses
        /// into the first child of every branch. Example: branches [N1, N2] and [M1] yield N1 and
        /// M1. Other activity types give null. The looked-up BizflowAction is not used.
        /// </summary>
        private List<Activity> GetProcessableActions(Activity activity, string officeflowID,List<Activity> activities)
        {
            BizflowActionManager am = new BizflowActionManager();
            if (activity.GetType().Name == "流程节点")
            {
                activities.Add(activity);
                return activities;
            }
            IfElseActivity ifa = activity as IfElseActivity;
            if(ifa != null )
            {
                BizflowAction bfa = am.Get(officeflowID,activity.Name);
                foreach (IfElseBranchActivity subact in ifa.Activities)
                {
                    activities=GetProcessableActions(subact.Activities[0],officeflowID,activities);
                }   
                return activities;
            }
            return null;
        }

        /// <summary>
        /// Depth-first search by name. Besides the start activity, only the children of IfElse
        /// branches are descended into.
        /// </summary>
        private Activity FindAction(Activity activity, string actionName)
        {
            if (activity.Name == actionName) return activity;
            IfElseActivity ifa = activity as IfElseActivity;
            if (ifa != null )
            {
                foreach (IfElseBranchActivity subact in ifa.Activities)
                {
                    foreach (Activity act in subact.Activities)
                    {
                        Activity a = FindAction(act, actionName);
                        if (a!=null) return a;
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// 执行活动
        /// </summary>
        /// <param name="detail"></param>
        /// <returns>返回是否全部处理完成true则应该推荐用户查看，false则还是用原有流程查看</returns>
        public bool ProcessAction(OfficeflowInstanceDetail detail,string returnToAction)
        {
            OfficeflowActionManager bwaManager = new OfficeflowActionManager();
            bool isExistProcessableAction = false;
            string returnToOfficeflowinstancedetailID="";
            // detail.OfficeflowID must name an existing instance. Its Xoml is parsed up front for
            // every state.
            Officeflow officeflow=GetOfficeflowInstance(detail.OfficeflowID);
            SequentialWorkflowActivity officeflowActivity=CreateWorkflow(officeflow.Xoml);
            BizInstance bi = new BizInstance();
            ArrayList alSql = new ArrayList();
            // Always queued first: stores the result, operate time, new state, accredit user and
            // advice on the current detail.
            alSql.Add("update wf_officeflowdetail set  result='" + EscapeSql(detail.Result) + "',operatedate='" 
                      + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "', officeflowactionstate=" 
                      + (int)detail.OfficeflowActionState + ",accredituser='" + EscapeSql(detail.AccreditUser) 
                      +"' ,OfficeflowActionAdvice='" + EscapeSql(detail.OfficeflowActionAdvice) + "'  where id='" + EscapeSql(detail.ID) + "'");
            List<string> pwIds=new List<string>();

            //第一步如果完成
            if(detail.OfficeflowAction==null && detail.OfficeflowActionState==EnumOfficeflowActionState.正常)
            {
                //第一步完成后提交流程将第一步后边的流程置为待处理
                Commit(detail.OfficeflowID);
            }
            else
            {
                // Reached only when the detail has an action, or when its state is not 正常. Any
                // state outside the four cases only saves the detail update.
                switch(detail.OfficeflowActionState)
                {
                    // Rejection hands the flow back to a person, and returnToAction is compared
                    // with operator names, not action names.
                    case EnumOfficeflowActionState.拒绝:
                        //将流程置为回退处理,在之前（第一步节点之前查找回退处理人将他写入待处理记录（有可能第一步没处理人，则直接找到上级领导给回退处理
                        returnToOfficeflowinstancedetailID=this.SqlCommon.NewID("wf_officeflowdetail");
                        // Thrown before the batch runs, so nothing is written when Result is
                        // empty.
                        if( detail.Result == "")
                            throw new Exception("必须填入回退原因");
                        Officeflow officeflowInstanceReturn=GetOfficeflowInstance(detail.OfficeflowID);
                        
                        bool found=false;
                        UserManager um = new UserManager();
                        // Details are in id order, so the earliest step handled by that operator
                        // is chosen. Its action id is kept, or left empty if it had none.
                        foreach (OfficeflowInstanceDetail subDetail in officeflowInstanceReturn.InstanceDetail)
                        {
                            if (subDetail.OperatorName== returnToAction)
                            {
                                returnToOfficeflowinstancedetailID=this.SqlCommon.NewID("wf_officeflowdetail");
                                string officeflowactionid="";
                                if(subDetail.OfficeflowAction!=null)
                                    officeflowactionid=subDetail.OfficeflowAction.ID;
                                alSql.Add("insert into wf_officeflowdetail ( id,officeflowid,officeflowactionid,officeflowactionstate,StartDate,operatorid ) values ('" 
                                    + returnToOfficeflowinstancedetailID +"','" +EscapeSql(detail.OfficeflowID) +"','" +EscapeSql(officeflowactionid) +"'," +((int)EnumOfficeflowActionState.默认) +",'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" 
                                    + EscapeSql(subDetail.OperatorID) + "')");
                                pwIds.Add(returnToOfficeflowinstancedetailID);
                                found=true;
                                break;
                            }
                        }
                         // No earlier step by that name: the person is looked up by name through
                         // UserManager.GetByName and given a pending row with an empty action id.
                         if(!found)
                         {
                             returnToOfficeflowinstancedetailID=this.SqlCommon.NewID("wf_officeflowdetail");
                             alSql.Add("insert into wf_officeflowdetail ( id,officeflowid,officeflowactionid,officeflowactionstate,StartDate,operatorid ) values ('" 
                                   + returnToOfficeflowinstancedetailID +"','" +EscapeSql(detail.OfficeflowID) +"','" +"" +"'," +((int)EnumOfficeflowActionState.默认) +",'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','" 
                                   + EscapeSql(um.GetByName(returnToAction).ID) + "')");
                             pwIds.Add(returnToOfficeflowinstancedetailID);
                         }
                        isExistProcessableAction=true;
                        break;
                    // Normal completion: once the node is complete, checks any parallel join, then
                    // creates pending rows for the following nodes or marks the flow 完成.
                    case EnumOfficeflowActionState.正常://将下个状态为种子（找出）
                        returnToOfficeflowinstancedetailID=this.SqlCommon.NewID("wf_officeflowdetail");
                       

                        // When other assigned operators still have pending rows, nothing further
                        // is queued and the flow waits.
                        if(CurrentActionComplete(detail) )//如果全部计算节点都完成，则处理
                        {
                            bool waitOtherActionComplete=false;
                            Activity currentActivity=GetAction(officeflowActivity,detail.OfficeflowAction.Name);
                            //判读是否为分支的结尾
                            if(currentActivity.Parent!=null)
                            {
                                IfElseBranchActivity ifa= currentActivity.Parent as  IfElseBranchActivity;
                                // A node that is the last child of an IfElse branch closes that
                                // branch. The nodes in sibling branches must then have no pending
                                // rows before the flow can move past the IfElse.
                                if(ifa!=null && ifa.Activities[ifa.Activities.Count-1].Name==currentActivity.Name)
                                {
                                    List<Activity> brotherActivities=new List<Activity>();
                                    brotherActivities=FindBrothers(detail,bwaManager,ifa,brotherActivities);
                                    // Repeats the last-in-branch test for up to two enclosing
                                    // IfElse levels. ifa.Parent is the IfElse, and its Parent is
                                    // the outer branch.
                                    if(ifa.Parent!=null && ifa.Parent.Parent!=null)
                                    {
                                        IfElseBranchActivity ifa2= ifa.Parent.Parent as  IfElseBranchActivity;
                                        if(ifa2!=null && ifa2.Activities[ifa2.Activities.Count-1].Name==ifa.Parent.Name)
                                        {
                                            brotherActivities=FindBrothers(detail,bwaManager,ifa2,brotherActivities);
                                        }
                                        if(ifa2!=null && ifa2.Parent!=null && ifa2.Parent.Parent!=null)
                                        {
                                            IfElseBranchActivity ifa3= ifa2.Parent.Parent as  IfElseBranchActivity;
                                            if(ifa3!=null && ifa3.Activities[ifa3.Activities.Count-1].Name==ifa2.Parent.Name)
                                            {
                                                brotherActivities=FindBrothers(detail,bwaManager,ifa3,brotherActivities);
                                            }
                                        }
                                    }

                                    foreach (Activity activity in brotherActivities)
                                    {
                                        OfficeflowAction bwaOther = bwaManager.Get(detail.OfficeflowID,activity.Name);
                                        // Every detail row of that sibling node in any state is
                                        // checked, and a single 默认 row is enough to wait.
                                        List<OfficeflowInstanceDetail>  details= GetOfficeflowInstanceDetails(detail.OfficeflowID, bwaOther.ID);
                                        foreach (OfficeflowInstanceDetail odetail in details)//如果所有分叉节点没有处理过则等待处理
                                        {
                                            if(odetail.OfficeflowActionState==EnumOfficeflowActionState.默认)
                                                waitOtherActionComplete=true;
                                        }
                                    }
                                }
                            }
                                
                            // Waiting queues nothing else, but the detail update above still runs.
                            if (waitOtherActionComplete)//等待其他分支流程完成
                            {}
                            else
                            {
                                // A null result means nothing follows the node, and the flow ends
                                // below.
                                List<Activity> nextActivities=FindNextActions(detail,officeflowActivity);
                                if (nextActivities!=null)
                                {
                                    returnToOfficeflowinstancedetailID=this.SqlCommon.NewID("wf_officeflowdetail");
                                    foreach (Activity nextActivity in nextActivities)
                                    {
                                        if(detail.OfficeflowActionState==EnumOfficeflowActionState.正常)
                                        {
                                            OfficeflowAction nextBfa= bwaManager.Get(detail.OfficeflowID,nextActivity.Name);//取出后续流程
                                            if(nextBfa==null) throw new Exception("节点未定义："+nextActivity.Name);
                                            // When any pending row already exists for the next
                                            // action, for example added by another branch reaching
                                            // the same node, no rows are added again.
                                            DataSet ds=DbAccess.Query("select * from wf_officeflowdetail where officeflowid='" + EscapeSql(detail.OfficeflowID) 
                                                + "' and officeflowactionid='" + EscapeSql(nextBfa.ID) +"' and officeflowactionstate=" +(int)EnumOfficeflowActionState.默认) ;
                                            if (ds.Tables[0].Rows.Count==0)
                                            {
                                                // One pending row per assigned user who does not
                                                // already hold one.
                                                foreach (string userId in nextBfa.UserID)
                                                {
                                                    ds=DbAccess.Query("select * from wf_officeflowdetail where operatorid='" + EscapeSql(userId) + "' and officeflowid='" + EscapeSql(detail.OfficeflowID) 
                                                        +"' and officeflowactionid='" + EscapeSql(nextBfa.ID) +"' and officeflowactionstate=" +(int)EnumOfficeflowActionState.默认 );
                                                    if(ds.Tables[0].Rows.Count==0)
                                                    {
                                                        alSql.Add("insert into wf_officeflowdetail ( id,officeflowid,officeflowactionid,officeflowactionstate,StartDate,operatorid ) " +
                                                            "values ('" + returnToOfficeflowinstancedetailID +"','" +EscapeSql(detail.OfficeflowID) +"','" +EscapeSql(nextBfa.ID) +"'," 
                                                            +((int)EnumOfficeflowActionState.默认) +",'" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "','"+ EscapeSql(userId) +"')");

                                                        pwIds.Add(returnToOfficeflowinstancedetailID);
                                                        // Each further insert takes the next id, here
                                                        // through BizInstance.NextID.
                                                        returnToOfficeflowinstancedetailID=bi.NextID(returnToOfficeflowinstancedetailID);
                                                    }
                                                 }
                                            }
                                           isExistProcessableAction=true;
                                        }
                                    }
                                }
                                // No following nodes means the flow is finished.
                                if (nextActivities==null || nextActivities.Count ==0)
                                {
                                    if(detail.OfficeflowActionState==EnumOfficeflowActionState.正常)
                                    {
                                        alSql.Add("update wf_officeflow set officeflowstate=" +((int)EnumOfficeflowState.完成) + " where id='" + EscapeSql(detail.OfficeflowID) + "'");
                                    }
                                }
                            }
                        }
                        break;
                    // 加签 queues an extra pending row on the same action for detail.OperatorID,
                    // recording the current user as deliverby.
                    case EnumOfficeflowActionState.加签://把流程置为二级种子
                        returnToOfficeflowinstancedetailID=this.SqlCommon.NewID("wf_officeflowdetail");
                        alSql.Add("insert into wf_officeflowdetail ( id,officeflowid,officeflowactionid,officeflowactionstate,deliverby,operatorid,StartDate ) "
                        + "values ('" + returnToOfficeflowinstancedetailID + "','" +EscapeSql(detail.OfficeflowID) +"','" + EscapeSql(detail.OfficeflowAction.ID) +"'," + (int)EnumOfficeflowActionState.默认+",'" +  EscapeSql(Context.UserID) + "'"
                        +",'" + EscapeSql(detail.OperatorID) +"','" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')");
                        break;
                   // 挂起 sets the whole flow to 中止 and adds no pending rows.
                   case EnumOfficeflowActionState.挂起:
                       alSql.Add("update wf_officeflow set officeflowstate=" +((int)EnumOfficeflowState.中止) + " where id='" + EscapeSql(detail.OfficeflowID) + "'");
                       break;
                }
            }
            DbAccess.Execute(SqlCommon.GetArray(alSql));
            UserMessageManager messageManager=new UserMessageManager();
            messageManager.SetContext(Context);
            // Sent for every handled state, including 挂起 and a join that is still waiting.
            messageManager.ProcessedTaskMessage(detail,detail.Result);
            // pwIds is only filled in the branches that set this flag, so the loop notifies
            // exactly the rows created above.
            if (isExistProcessableAction)
            {
                foreach (string id in pwIds)
                {
                    messageManager.ProcessingTaskMessage(GetProcessingOfficeflow(id));
                }
            }
            return true;

        }

        /// <summary>
        /// Returns every detail of one flow and action in any state, using the parameterised ids.
        /// The action columns come from wf_Bizflowaction.
        /// </summary>
        private List<OfficeflowInstanceDetail>  GetOfficeflowInstanceDetails(string bizflowInstanceID,string bizflowActionID)
        {
            string commandText="select *,c.username as operatorname,d.username as accreditusername from wf_Officeflowdetail a left join wf_Bizflowaction b on a.Officeflowactionid=b.id " +
                " left join base_user c on a.operatorid=c.userid left join base_user d on a.accredituser=d.userid "+
                " where a.Officeflowid=@bizflowInstanceID and a.officeflowactionid=@bizflowActionID";
            ArrayList alParams = new ArrayList();
            alParams.Add(SqlCommon.CreateDataParameter("bizflowInstanceID",bizflowInstanceID));
            alParams.Add(SqlCommon.CreateDataParameter("bizflowActionID",bizflowActionID));
            DataTable dt=DbAccess.Query(commandText,alParams).Tables[0];
            List<OfficeflowInstanceDetail> alInstanceDetail = new List<OfficeflowInstanceDetail>();
            for(int i=0;i<dt.Rows.Count;i++)
            {
                alInstanceDetail.Add(CreateOfficeflowInstanceDetail(dt,i));
            }
            return alInstanceDetail;
        }

        #endregion

        #region 催办
        /// <summary>
        /// Sends a hurry notice to every operator with a pending step in the flow. It records one
        /// WF_OfficeflowHurryInfo row per pending step, creates one MessageSend per selected
        /// channel, and for internal messages also writes base_message rows. With no pending steps
        /// nothing is recorded or sent.
        /// </summary>
        public void SendHurryInfo(OfficeflowHurryInfo officeflowHurryInfo)
        {
            string commandText="select username,OfficeflowActionID,email,mobile,WeixinUserID,title,a.id from WF_officeflowDetail a left join base_user b on a.operatorid=b.userid "+
                               " left join wf_officeflow c on a.officeflowid=c.id "+
                               "  where a.officeflowid='" + EscapeSql(officeflowHurryInfo.OfficeflowID) + "' and OfficeflowActionState=" + (int)EnumOfficeflowActionState.默认;
            DataSet ds=DbAccess.Query(commandText);
            string sendTo="";

            //发送
            MessageSendManager msm=new MessageSendManager();
            // One message per channel. The four lists below collect, per pending row, the user
            // name, email, mobile and WeixinUserID, so an operator with two pending steps appears
            // twice.
            List<MessageSend> mess=new List<MessageSend>();
            List<MessageSendDetail> mesds=new List<MessageSendDetail>();
            List<MessageSendDetail> mesdms=new List<MessageSendDetail>();
            List<MessageSendDetail> mesdss=new List<MessageSendDetail>();
            List<MessageSendDetail> mesdss2=new List<MessageSendDetail>();
            if (ds.Tables[0].Rows.Count>0)
            {
                string title=ds.Tables[0].Rows[0]["title"].ToString();
                // The title row is taken from the first pending row, and every row has the same
                // flow title because of the join.
                title="协同催办信息：由【" + Context.LoginName + "】发送 " + title + " " + officeflowHurryInfo.HurryInfo;
                if (officeflowHurryInfo.IsIM)
                {
                    MessageSend ms=new MessageSend();
                    ms.MessageType=MessageType.内部消息;
                    ms.PlanSendDate=System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    ms.Content=title;
                    ms.Title="协同催办"+ds.Tables[0].Rows[0]["title"].ToString();
                    ms.FromAddress="";
                    ms.SendBy=Context.LoginName;
                    ms.UserName=Context.LoginName;
                    ms.SystemMessage=true;
                    ms.MessageSendDetail=new List<MessageSendDetail>();
                    mess.Add(ms);

                }
                if (officeflowHurryInfo.IsMail)
                {

                    MessageSend ms=new MessageSend();
                    ms.MessageType=MessageType.电子邮件;
                    ms.PlanSendDate=System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    ms.Content=title;
                    ms.Title="协同催办"+ds.Tables[0].Rows[0]["title"].ToString();
                    ms.FromAddress="";
                    ms.SendBy=Context.LoginName;
                    ms.UserName=Context.LoginName;
                    ms.SystemMessage=false;
                    ms.MessageSendDetail=new List<MessageSendDetail>();
                    mess.Add(ms);

                }
                if (officeflowHurryInfo.IsSMS)
                {
                    MessageSend ms=new MessageSend();
                    ms.MessageType=MessageType.短信;
                    ms.PlanSendDate=System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    ms.Content=title;
                    ms.Title="协同催办"+ds.Tables[0].Rows[0]["title"].ToString();
                    ms.FromAddress="";
                    ms.SendBy=Context.LoginName;
                    ms.UserName=Context.LoginName;
                    ms.SystemMessage=false;
                    ms.MessageSendDetail=new List<MessageSendDetail>();
                    mess.Add(ms);
                }
                if (officeflowHurryInfo.IsWeixin)
                {
                    MessageSend ms=new MessageSend();
                    ms.MessageType=MessageType.微信;
                    ms.PlanSendDate=System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    ms.Content=title;
                    ms.Title="协同催办"+ds.Tables[0].Rows[0]["title"].ToString();
                    ms.FromAddress="";
                    ms.SendBy=Context.LoginName;
                    ms.UserName=Context.LoginName;
                    ms.SystemMessage=false;
                    ms.MessageSendDetail=new List<MessageSendDetail>();
                    mess.Add(ms);
                }

                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    sendTo=ds.Tables[0].Rows[i][0].ToString();
                    MessageSendDetail msd=new MessageSendDetail();
                    msd.ReceiveBy=sendTo;
                    msd.KeyValue = ds.Tables[0].Rows[i]["id"].ToString();
                    mesds.Add(msd);

                    MessageSendDetail msdmail=new MessageSendDetail();
                    msdmail.ReceiveBy=ds.Tables[0].Rows[i]["email"].ToString();
                    mesdms.Add(msdmail);

                    MessageSendDetail msdsms=new MessageSendDetail();
                    msdsms.ReceiveBy=ds.Tables[0].Rows[i]["mobile"].ToString();
                    mesdss.Add(msdsms);

                    MessageSendDetail msdss=new MessageSendDetail();
                    msdss.ReceiveBy=ds.Tables[0].Rows[i]["WeixinUserID"].ToString();
                    mesdss2.Add(msdss);

                    // Each hurry record is written at once, row by row, not batched.
                    string id=this.SqlCommon.NewID("WF_OfficeflowHurryInfo");
                    commandText="insert into WF_OfficeflowHurryInfo (id,officeflowid,sendby,receiveby,sendon,isim,ismail,issms,isweixin,hurryinfo) values " +
                        " ('" + id + "','" + EscapeSql(officeflowHurryInfo.OfficeflowID)+ "','" + EscapeSql(officeflowHurryInfo.SendBy) + "','" + EscapeSql(sendTo) + "','"
                        + EscapeSql(officeflowHurryInfo.SendOn) + "'," + (officeflowHurryInfo.IsIM?1:0) + "," + (officeflowHurryInfo.IsMail?1:0)
                        + "," + (officeflowHurryInfo.IsSMS?1:0) + "," + (officeflowHurryInfo.IsWeixin?1:0) + ",'" + EscapeSql(officeflowHurryInfo.HurryInfo) + "')";
                    DbAccess.Execute(commandText);
                }

                // Attaches each channel's recipient list to its message. Internal messages
                // additionally get one base_message row per recipient, keyed by detail id and
                // resolved to a user id by name.
                for (int k = 0; k < mess.Count; k++)
                {
                    if (mess[k].MessageType==MessageType.内部消息)
                    {
                        mess[k].MessageSendDetail=mesds;

                        //写入消息
                        foreach (MessageSendDetail msd in mesds)
                        {
                            UserManager userManager=new UserManager();
                            User u=userManager.GetByName(msd.ReceiveBy);
                            commandText="insert into base_message(messageid,messagecode,description,messagedate,bizentityid,keyvalue,userid,haveread) values ( '"
                                + this.SqlCommon.NewFieldID("base_message","messageid")+ "',"+(int)Pelleren.DataAccess.EnumMessageCode.一般消息+ ",'"+EscapeSql(title)+"', '" 
                                + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+"','','"+msd.KeyValue+"','" + u.ID + "',0)";
                            DbAccess.Execute(commandText);
                        }
                    }
                    if (mess[k].MessageType==MessageType.电子邮件)
                        mess[k].MessageSendDetail=mesdms;
                    if (mess[k].MessageType==MessageType.短信)
                        mess[k].MessageSendDetail=mesdss;
                    if (mess[k].MessageType==MessageType.微信)
                        mess[k].MessageSendDetail=mesdss2;
                }

                // Hands all channel messages to MessageSendManager in one call.
                msm.InsertMessage(mess);
            }
        }

        /// <summary>
        /// Lists the hurry records of a flow. IsIM, IsMail and IsSMS are true only for the text
        /// "true", while IsWeixin is read through SqlCommon.GetBool. The record id is not mapped.
        /// </summary>
        public List<OfficeflowHurryInfo> GetHurryInfo(string officeflowID)
        {
            List<OfficeflowHurryInfo> result=new List<OfficeflowHurryInfo>();
            string commandText="select * from WF_OfficeflowHurryInfo where officeflowID=@officeflowID";
            ArrayList alParams=new ArrayList();
            alParams.Add(SqlCommon.CreateDataParameter("officeflowID",officeflowID));
            DataSet ds=DbAccess.Query(commandText,alParams);
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow row=ds.Tables[0].Rows[i];
                OfficeflowHurryInfo officeflowHurryInfo=new OfficeflowHurryInfo();
                officeflowHurryInfo.OfficeflowID=row["officeflowID"].ToString();
                officeflowHurryInfo.SendBy=row["SendBy"].ToString();
                officeflowHurryInfo.ReceiveBy=row["ReceiveBy"].ToString();
                officeflowHurryInfo.SendOn=row["SendOn"].ToString();
                officeflowHurryInfo.IsIM=row["IsIM"].ToString().Equals("true",StringComparison.OrdinalIgnoreCase);
                officeflowHurryInfo.IsMail=row["IsMail"].ToString().Equals("true",StringComparison.OrdinalIgnoreCase);
                officeflowHurryInfo.IsSMS=row["IsSMS"].ToString().Equals("true",StringComparison.OrdinalIgnoreCase);
                officeflowHurryInfo.IsWeixin=SqlCommon.GetBool(row["IsWeixin"]);
                officeflowHurryInfo.HurryInfo=row["HurryInfo"].ToString();
                result.Add(officeflowHurryInfo);
            }
            return result;
        }
        #endregion

        #region 查询
        /// <summary>
        /// Pages the current user's already handled steps, where the user is the operator or the
        /// accredit user and the state is not 默认. The total comes from a count(*) wrapper around
        /// the same query. The page comes from dbo.p_show. realRecord is always 0, and any
        /// exception returns null.
        /// </summary>
        public DataSet GetProccessing(string bizEntityID, string condition, string orderby, int pageSize, int currentPage, out int totalRecord, out int realRecord)
        {
            totalRecord=0;
            realRecord=0;
            orderby=EscapeSql(orderby);
            // The [~ID~] alias puts the detail id in the first column for p_show.
            string fields="select distinct b.id as [~ID~],title as 主题,content as 摘要, b.StartDate as 开始时间,b.OperateDate as 处理时间,b.result as 处理结果 "
                +" from wf_officeflow a inner join wf_officeflowdetail b on a.id=b.officeflowid " 
                +" left join base_user f on b.accredituser=f.userid " 
                +" where (b.operatorid ='" + Context.UserID + "' or b.accredituser='" + Context.UserID + "') "
                +" and officeflowactionstate<>" + (int)EnumOfficeflowActionState.默认;
            if(!string.IsNullOrEmpty(condition))
                fields=fields+ " and " + condition;

            string commandText;
            // The query text goes inside N'...', so its quotes are doubled again. Example:
            // h.BizEntityID='OFID' would become ''OFID''. orderby was already escaped above.
            if(!string.IsNullOrEmpty(orderby))
                commandText = "EXEC dbo.p_show @QueryStr = N' "+fields.Replace("'","''")+" ',@PageSize = "+pageSize+", @PageCurrent = "+ currentPage + ", @FdShow = '',@FdOrder = '"+orderby+"'";
            else
                commandText = "EXEC dbo.p_show @QueryStr = N' "+fields.Replace("'","''")+" ',@PageSize = "+pageSize+", @PageCurrent = "+ currentPage + ", @FdShow = '',@FdOrder = ''";
            try
            {
                DataSet count=DbAccess.Query("select count(*) from ( " +fields+" ) as CurrentCount");
                totalRecord=int.Parse(count.Tables[0].Rows[0][0].ToString());
                DataSet ds=DbAccess.Query(commandText);
                // Drops the first result column when its caption starts with ID_. A caption
                // shorter than three characters throws, which is caught and returns null.
                if(ds.Tables[0].Columns[0].Caption.Substring(0,3)=="ID_")
                    ds.Tables[0].Columns.RemoveAt(0);
                return ds;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Same paging pattern as GetProccessing for the user's handled steps. It adds grade, the
        /// initiator, and the flow and step states turned into labels by the CASE expressions.
        /// </summary>
        public DataSet GetProccessed(string bizEntityID, string condition, string orderby, int pageSize, int currentPage, out int totalRecord, out int realRecord)
        {
            totalRecord=0;
            realRecord=0;
            orderby=EscapeSql(orderby);
            string fields="select distinct b.id as [~ID~],grade as 重要程度,title as 主题,a.createby as 发起人,case officeflowstate when 2 then '处理中' when 3 then '完成' when 4 then '中止'  end as 状态, "
                +" b.StartDate as 开始时间,b.OperateDate as 处理时间,case b.officeflowactionstate when 1 then '完成' when 2 then '拒绝' when 3 then '加签' when 4 then '挂起' end as 节点状态,officeflowactionadvice as 处理结果, b.result as 处理意见 "
                +" from wf_officeflow a inner join wf_officeflowdetail b on a.id=b.officeflowid "
                +" left join base_user f on b.accredituser=f.userid  left join wf_officeflowaction g on b.officeflowactionid=g.id "
                +" where (b.operatorid ='" + Context.UserID + "' or b.accredituser='" + Context.UserID + "') "
                +" and officeflowactionstate<>" + (int)EnumOfficeflowActionState.默认+"";
            if(!string.IsNullOrEmpty(condition))
                fields=fields+ " and " + condition;
                
            string commandText;
            if(!string.IsNullOrEmpty(orderby))
                commandText = "EXEC dbo.p_show @QueryStr = N' "+fields.Replace("'","''")+" ',@PageSize = "+pageSize+", @PageCurrent = "+ currentPage + ", @FdShow = '',@FdOrder = '"+orderby+"'";
            else
                commandText = "EXEC dbo.p_show @QueryStr = N' "+fields.Replace("'","''")+" ',@PageSize = "+pageSize+", @PageCurrent = "+ currentPage + ", @FdShow = '',@FdOrder = ''";
            try
            {
                DataSet count=DbAccess.Query("select count(*) from ( " +fields+" ) as CurrentCount");
                totalRecord=int.Parse(count.Tables[0].Rows[0][0].ToString());
                DataSet ds=DbAccess.Query(commandText);
                if(ds.Tables[0].Columns[0].Caption.Substring(0,3)=="ID_")
                    ds.Tables[0].Columns.RemoveAt(0);
                return ds;
            }
            catch
            {
                return null;
            }
        }
    
        /// <summary>
        /// Pages pending steps of every user in flows that are 处理中 or 完成, with no filter on the
        /// current user. The result depends only on the condition passed in.
        /// </summary>
        public DataSet GetAllProccessing(string bizEntityID, string condition, string orderby, int pageSize, int currentPage, out int totalRecord, out int realRecord)
        {
            totalRecord=0;
            realRecord=0;
            orderby=EscapeSql(orderby);
            string fields="select distinct b.id as [~ID~],title as 主题,case officeflowstate when 2 then '处理中' when 3 then '完成' when 4 then '中止'  end as 状态, "
                +" b.StartDate as 开始时间,b.OperateDate as 处理时间,case b.officeflowactionstate when 1 then '完成' when 2 then '拒绝' when 3 then '加签' when 4 then '挂起' end as 节点状态,officeflowactionadvice as 处理结果, b.result as 处理意见 "
                +" from wf_officeflow a inner join wf_officeflowdetail b on a.id=b.officeflowid " 
                +" left join base_user f on b.accredituser=f.userid  left join wf_officeflowaction g on b.officeflowactionid=g.id "
                +" where (officeflowstate=" +(int)EnumOfficeflowState.处理中 + " or officeflowstate=" +(int)EnumOfficeflowState.完成 + ") " 
                +"and officeflowactionstate=" + (int)EnumOfficeflowActionState.默认 + " ";
            if(!string.IsNullOrEmpty(condition))
                fields=fields +"and " + condition;

            string commandText;
            if(!string.IsNullOrEmpty(orderby))
                commandText = "EXEC dbo.p_show @QueryStr = N' "+fields.Replace("'","''")+" ',@PageSize = "+pageSize+", @PageCurrent = "+ currentPage + ", @FdShow = '',@FdOrder = '"+orderby+"'";
            else
                commandText = "EXEC dbo.p_show @QueryStr = N' "+fields.Replace("'","''")+" ',@PageSize = "+pageSize+", @PageCurrent = "+ currentPage + ", @FdShow = '',@FdOrder = ''";
            try
            {
                DataSet count=DbAccess.Query("select count(*) from ( " +fields+" ) as CurrentCount");
                totalRecord=int.Parse(count.Tables[0].Rows[0][0].ToString());
                DataSet ds=DbAccess.Query(commandText);
                if(ds.Tables[0].Columns[0].Caption.Substring(0,3)=="ID_")
                    ds.Tables[0].Columns.RemoveAt(0);
                return ds;
            }
            catch
            {
                return null;
            }
        }
        
        /// <summary>
        /// Builds a search fragment over the a alias: an exact id match or a substring match on
        /// grade, title, content and createby. Example: abc gives (a.id='abc' or grade like '%abc%'
        /// or ...). Quotes are escaped, but % and _ typed by the user still act as LIKE wildcards.
        /// </summary>
        public string GetCondition(string condition)
        {
            string value=EscapeSql(condition);
            return "(a.id='"+value+"' or grade like '%"+value+"%' or title like '%"+value+"%' or content like '%"+value+"%' or a.createby like '%"+value+"%')";
        }

        /// <summary>
        /// Pages the flows created by the current user, matched on Context.UserName rather than
        /// UserID, that are still in state 默认, meaning not yet committed.
        /// </summary>
        public DataSet GetUnCommited(string bizEntityID, string condition, string orderby, int pageSize, int currentPage, out int totalRecord, out int realRecord)
        {
            totalRecord=0;
            realRecord=0;
            orderby=EscapeSql(orderby);
            string fields="select distinct id as [~ID~],grade as 重要程度,title as 主题, createby as 发起人,createon as 创建时间 " 
                + " from wf_officeflow a where createby='" + Context.UserName + "' and (officeflowstate=" + (int)EnumOfficeflowState.默认 + " )";
            if(!string.IsNullOrEmpty(condition))
            {
                fields=fields + " and "+condition;
            }
            
            string commandText;
            if(!string.IsNullOrEmpty(orderby))
                commandText = "EXEC dbo.p_show @QueryStr = N' "+fields.Replace("'","''")+" ',@PageSize = "+pageSize+", @PageCurrent = "+ currentPage + ", @FdShow = '',@FdOrder = '"+orderby+"'";
            else
                commandText = "EXEC dbo.p_show @QueryStr = N' "+fields.Replace("'","''")+" ',@PageSize = "+pageSize+", @PageCurrent = "+ currentPage + ", @FdShow = '',@FdOrder = ''";
            try
            {
                DataSet count=DbAccess.Query("select count(*) from ( " +fields+" ) as CurrentCount");
                totalRecord=int.Parse(count.Tables[0].Rows[0][0].ToString());
                DataSet ds=DbAccess.Query(commandText);
                if(ds.Tables[0].Columns[0].Caption.Substring(0,3)=="ID_")
                    ds.Tables[0].Columns.RemoveAt(0);
                return ds;
            }
            catch
            {
                return null;
            }
        }

       

        /// <summary>
        /// Pages the current user's flows that have left state 默认. The type labels come from the
        /// CASE on officeflowtype, where anything other than 2 or 0 shows as 并发.
        /// </summary>
        public DataSet GetCommited(string bizEntityID, string condition, string orderby, int pageSize, int currentPage, out int totalRecord, out int realRecord)
        {
            totalRecord=0;
            realRecord=0;
            orderby=EscapeSql(orderby);
            string fields="select distinct id as [~ID~],grade as 重要程度,title as 主题, createby as 发起人,createon as 创建时间,"
                +"case officeflowstate when 2 then '处理中' when 3 then '完成' when 4 then '中止'  end as 状态 "
                +",case officeflowtype when 2 then '串并混合' when 0 then '串发' else '并发' end as 发送方式"
                +" from wf_officeflow a where createby='" + Context.UserName + "' and (officeflowstate<>" +(int)EnumOfficeflowState.默认 + ")";
            
            if(!string.IsNullOrEmpty(condition))
            {
                fields=fields  + " and "+condition;
            }
            
            string commandText;
            if(!string.IsNullOrEmpty(orderby))
                commandText = "EXEC dbo.p_show @QueryStr = N' "+fields.Replace("'","''")+" ',@PageSize = "+pageSize+", @PageCurrent = "+ currentPage + ", @FdShow = '',@FdOrder = '"+orderby+"'";
            else
                commandText = "EXEC dbo.p_show @QueryStr = N' "+fields.Replace("'","''")+" ',@PageSize = "+pageSize+", @PageCurrent = "+ currentPage + ", @FdShow = '',@FdOrder = ''";
            try
            {
                DataSet count=DbAccess.Query("select count(*) from ( " +fields+" ) as CurrentCount");
                totalRecord=int.Parse(count.Tables[0].Rows[0][0].ToString());
                DataSet ds=DbAccess.Query(commandText);
                if(ds.Tables[0].Columns[0].Caption.Substring(0,3)=="ID_")
                    ds.Tables[0].Columns.RemoveAt(0);
                return ds;
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Pages all flows. The where 1=1 lets an optional condition be appended with the same "
        /// and " as in the other queries.
        /// </summary>
        public DataSet GetAll(string bizEntityID, string condition, string orderby, int pageSize, int currentPage, out int totalRecord, out int realRecord)
        {
            totalRecord=0;
            realRecord=0;
            orderby=EscapeSql(orderby);
            string fields="select distinct id as [~ID~],grade as 重要程度,title as 主题, case officeflowtype when 2 then '串并混合' when 0 then '串发' else '并发' end as 发送方式"
                +",createby as 发起人,createon as 创建时间,"
                +"case officeflowstate when 2 then '处理中' when 3 then '完成' when 4 then '中止'  end as 状态 "
                +" from wf_officeflow a where  1=1 ";
            if(!string.IsNullOrEmpty(condition))
            {
                fields=fields + " and "+condition;
            }
            
            string commandText;
            if(!string.IsNullOrEmpty(orderby))
                commandText = "EXEC dbo.p_show @QueryStr = N' "+fields.Replace("'","''")+" ',@PageSize = "+pageSize+", @PageCurrent = "+ currentPage + ", @FdShow = '',@FdOrder = '"+orderby+"'";
            else
                commandText = "EXEC dbo.p_show @QueryStr = N' "+fields.Replace("'","''")+" ',@PageSize = "+pageSize+", @PageCurrent = "+ currentPage + ", @FdShow = '',@FdOrder = ''";
            try
            {
                DataSet count=DbAccess.Query("select count(*) from ( " +fields+" ) as CurrentCount");
                totalRecord=int.Parse(count.Tables[0].Rows[0][0].ToString());
                DataSet ds=DbAccess.Query(commandText);
                if(ds.Tables[0].Columns[0].Caption.Substring(0,3)=="ID_")
                    ds.Tables[0].Columns.RemoveAt(0);
                return ds;
            }
            catch
            {
                return null;
            }
        }
        #endregion

        #region 明细处理
        /// <summary>
        /// Saves a draft result, advice and private flag on a detail without changing its state or
        /// advancing the flow. Returns false when the update throws.
        /// </summary>
        public bool Save(OfficeflowInstanceDetail detail)
        {
            string commandText="update wf_officeflowdetail set result='"+EscapeSql(detail.Result)+"',OfficeflowActionAdvice='" + EscapeSql(detail.OfficeflowActionAdvice) + "',IsPrivateResult=" + (detail.IsPrivateResult?1:0) + "  where id='" + EscapeSql(detail.ID) + "'";
            try
            {
                DbAccess.Execute(commandText);
                return true;
            }
            catch
            {
                return false;
            }
        }
        #endregion
        
        #region 附件管理

        /// <summary>
        /// Inserts an attachment row under a new id from SqlCommon.NewID. Returns false on any
        /// failure.
        /// </summary>
        public bool InsertAttach(OfficeflowAttach attach)
        {
            string ID=this.SqlCommon.NewID("WF_OfficeflowAttach");
            string commandText="insert into WF_OfficeflowAttach (id,officeflowdetailid,attachname,filename,createby,createon,officeflowid) values " +
            " ('" + ID + "','" + EscapeSql(attach.OfficeflowDetailID)+ "','" + EscapeSql(attach.AttachName) + "','" + EscapeSql(attach.FileName) + "','" + EscapeSql(attach.CreateBy) + "','" 
                + EscapeSql(attach.CreateOn) + "','" + EscapeSql(attach.OfficeflowID) + "') ";
            try
            {
                DbAccess.Execute(commandText);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes by id. A missing id still returns true, and only an exception gives false.
        /// </summary>
        public bool DeleteAttach(string id)
        {
            string commandText="delete from WF_OfficeflowAttach where id=@id";
            try
            {
                ArrayList alParams=new ArrayList();
                alParams.Add(SqlCommon.CreateDataParameter("id",id));
                DbAccess.Execute(commandText,alParams);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lists an instance's attachments, or an empty list when it has none.
        /// </summary>
        public List<OfficeflowAttach> GetAllAttach(string officeflowID)
        {
            string commandText="select * from WF_OfficeflowAttach where officeflowid=@officeflowID";
            ArrayList alParams=new ArrayList();
            alParams.Add(SqlCommon.CreateDataParameter("officeflowID",officeflowID));
            DataSet ds=DbAccess.Query(commandText,alParams);
            List<OfficeflowAttach> attachs=new List<OfficeflowAttach>();
            for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
            {
                DataRow row=ds.Tables[0].Rows[i];
                OfficeflowAttach attach=new OfficeflowAttach();
                attach.AttachName=row["AttachName"].ToString();
                attach.CreateBy=row["CreateBy"].ToString();
                attach.CreateOn=row["CreateOn"].ToString();
                attach.FileName=row["FileName"].ToString();
                attach.ID=row["id"].ToString();
                attach.OfficeflowDetailID=row["OfficeflowDetailID"].ToString();
                attach.OfficeflowID=row["OfficeflowID"].ToString();
                attachs.Add(attach);
            }
            return attachs;
        }
        /// <summary>
        /// Returns an empty OfficeflowAttach with unset fields, not null, when the id is not found.
        /// </summary>
        public OfficeflowAttach GetAttach(string id)
        {
            string commandText="select * from WF_OfficeflowAttach where id=@id";
            ArrayList alParams=new ArrayList();
            alParams.Add(SqlCommon.CreateDataParameter("id",id));
            DataSet ds=DbAccess.Query(commandText,alParams);
            OfficeflowAttach attach=new OfficeflowAttach();
            if(ds.Tables[0].Rows.Count>0)
            {
                DataRow row=ds.Tables[0].Rows[0];
                attach.AttachName=row["AttachName"].ToString();
                attach.CreateBy=row["CreateBy"].ToString();
                attach.CreateOn=row["CreateOn"].ToString();
                attach.FileName=row["FileName"].ToString();
                attach.ID=row["id"].ToString();
                attach.OfficeflowDetailID=row["OfficeflowDetailID"].ToString();
                attach.OfficeflowID=row["OfficeflowID"].ToString();
            }
            return attach;
        }
        #endregion
        #region 发送提醒
        /// <summary>
        /// Scans every user's to-do list and, for each step not yet flagged, sends an early overdue
        /// warning on the channels its action enables. A step is due when ActionTimeLimit is
        /// positive and StartDate plus ActionTimeLimit minus AlertTimeLimit hours is before now.
        /// Example: start 08:00, limit 24, alert 4 warns from 04:00 the next day.
        /// </summary>
        public void CheckProcessingOfficeflow()
        {
            List<MessageSend> mess=new List<MessageSend>();
            OfficeflowActionManager bwaManager=new OfficeflowActionManager();
            UserManager um=new UserManager();
            IList<User> us=um.GetAll();
            string commandText="";
            MessageSendManager msm = new MessageSendManager();
            ArrayList alSql=new ArrayList();
            foreach (User u in us)
            {
                IList<ProcessingOfficeflow> pws = GetUserProcessingOfficeflow(u.ID);
                foreach (ProcessingOfficeflow pw in pws)
                {
                    if(pw.TimeLimitMessageSent==false)
                    {
                        OfficeflowAction bwa= bwaManager.Get(pw.OfficeflowActionID);

                       // StartDate is a string here and is parsed with the current culture.
                       DateTime dt=DateTime.Parse(pw.StartDate);
                       if (bwa!=null && bwa.ActionTimeLimit>0 && dt.AddHours((double)bwa.ActionTimeLimit-(double)bwa.AlertTimeLimit).CompareTo(System.DateTime.Now)<0)
                        {
                            // The internal message also gets a base_message row, written at once
                            // with an empty key value.
                            if(bwa.TimeLimitSendIM)
                            {
                                MessageSend ms=new MessageSend();
                                ms.MessageType=MessageType.内部消息;
                                ms.PlanSendDate=System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                ms.Content= pw.Title;
                                ms.Title="协同超期:"+ pw.Title;
                                ms.FromAddress="";
                                ms.SendBy="System";
                                ms.UserName="System";
                                ms.SystemMessage=true;
                                ms.MessageSendDetail=new List<MessageSendDetail>();
                                MessageSendDetail msd=new MessageSendDetail();
                                msd.ReceiveBy=u.Name;
                                
                                ms.MessageSendDetail.Add(msd);
                                mess.Add(ms);
                                commandText="insert into base_message(messageid,messagecode,description,messagedate,bizentityid,keyvalue,userid,haveread) values ( '"
                                            + this.SqlCommon.NewFieldID("base_message","messageid")+ "'," +(int)Pelleren.DataAccess.EnumMessageCode.即将超期的消息
                                    + ",'协同任务将超期通知："+EscapeSql(pw.Title)+"', '"+ DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+"','','','" + u.ID + "',0)";
                                DbAccess.Execute(commandText);
                            }
                            if(bwa.TimeLimitSendMail)
                            {
                                MessageSend ms=new MessageSend();
                                ms.MessageType=MessageType.电子邮件;
                                ms.PlanSendDate=System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                ms.Content=pw.Title;
                                ms.Title="协同超期:"+pw.Title;
                                ms.FromAddress="";
                                ms.SendBy="System";
                                ms.UserName="System";
                                ms.SystemMessage=false;
                                ms.MessageSendDetail=new List<MessageSendDetail>();
                                MessageSendDetail msd=new MessageSendDetail();
                                msd.ReceiveBy=u.Email;
                                ms.MessageSendDetail.Add(msd);
                                mess.Add(ms);
                            }
                            if(bwa.TimeLimitSendSMS)
                            {
                                MessageSend ms=new MessageSend();
                                ms.MessageType=MessageType.短信;
                                ms.PlanSendDate=System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                ms.Content=pw.Title;
                                ms.Title="协同超期:"+pw.Title;
                                ms.FromAddress="";
                                ms.SendBy="System";
                                ms.UserName="System";
                                ms.SystemMessage=false;
                                ms.MessageSendDetail=new List<MessageSendDetail>();
                                MessageSendDetail msd=new MessageSendDetail();
                                msd.ReceiveBy=u.Mobile;
                                ms.MessageSendDetail.Add(msd);
                                mess.Add(ms);
                            }

                            // Messages are inserted per step and the list is reset, while the flag
                            // updates wait until every user has been scanned.
                            msm.InsertMessage(mess);
                            mess=new List<MessageSend>();
                            alSql.Add("update WF_OfficeflowDetail set TimeLimitMessageSent=1 where id='" +pw.OfficeflowInstanceDetailID + "'");
                        }
                    }
                }
            }
            // All TimeLimitMessageSent flags are set in one batch, so a flagged step is skipped on
            // later runs.
            if (alSql.Count>0)
            {
                DbAccess.Execute(SqlCommon.GetArray(alSql));
            }
        }
        #endregion
        #region 流程未执行操作状态
        /// <summary>
        /// Records a status marker for a detail and the current user under entity OFID, which the
        /// to-do queries read through their Base_BizEntityStatus join. An identical marker is not
        /// inserted twice, but a different status for the same detail adds another row.
        /// </summary>
        public void SetProcessingStatus(string detailID, string status)
        {
            string commandText="select id from Base_BizEntityStatus where BizEntityID='OFID' and id=@detailID and userid='" + Context.UserID + "' and status=@status";
            ArrayList alParams=new ArrayList();
            alParams.Add(SqlCommon.CreateDataParameter("detailID",detailID));
            alParams.Add(SqlCommon.CreateDataParameter("status",status));
            DataSet ds=DbAccess.Query(commandText,alParams);
            if(ds.Tables[0].Rows.Count==0)
            {
                commandText="insert into Base_BizEntityStatus(BizEntityID,id,userid,status,operatedate) values "
                    +" ('OFID',@detailID,'" + Context.UserID + "',@status,'" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "')";
                // The insert reuses the parameter list from the lookup, so @detailID and @status
                // bind the same values.
                DbAccess.Execute(commandText,alParams);
            }
        }
        #endregion    
    }
}
