/*
 * Maintains the Base_DataEntity registry of entities on SQL Server, which is a tree keyed by ID
 * strings in which a child's ID is its parent's ID plus three characters. Most write methods build
 * a list of SQL statements, with the registry change first and follow-up changes to referencing
 * tables after it, and run them through DbAccess.Execute. For a business entity, insert, rename
 * and delete also create, rename or drop the physical table or view and its Base_DataColumn rows.
 * CheckAdd, CheckUpdate and CheckDelete return a message, or "" when the action may go ahead, and
 * are separate from the matching write methods. SetContext should be called before use so that
 * this class and its SqlCommon helper share the caller's context.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;

namespace Pelleren.SqlServer
{
	/// <summary>
	/// Manager for data entity records and the tree operations over them, including paste and child
	/// lookup.
	/// </summary>
	public class DataEntityManager : IDataEntityManager, ITreeManager<DataEntity>
	{
		/// <summary>
		/// Starts as a default context; AddSysColumn reads LoginDate and UserName from it, so
		/// SetContext should run first.
		/// </summary>
		CurrentContext Context=new CurrentContext();
		/// <summary>
		/// Helper for ID generation, parameters and statement arrays; SetContext keeps its context
		/// in step with this class.
		/// </summary>
		SqlCommon SqlCommon=new SqlCommon();
		/// <summary>
		/// Replaces the context here and in SqlCommon, so both work with the same user and login
		/// date.
		/// </summary>
		public void SetContext(CurrentContext Context)
		{
			this.Context=Context;
			this.SqlCommon.SetContext(Context);
		}
		
		/// <summary>
		/// Registers a new entity under parentID and returns the new ID, or "" on failure or for an
		/// unhandled entity class; dataEntity.ID is set only after the first batch succeeds.
		/// </summary>
		public string Insert(DataEntity dataEntity, string parentID)
		{
			// Holds the two statements every class needs: the registry insert at index 0 and the
			// parent update at index 1.
			ArrayList arrayList=new ArrayList();
			string id=NewID(parentID);

			string[] strSQL = new string[2];
			// A null ViewCondition is stored as "" so the Replace call below and the view checks
			// further down can run.
			if (dataEntity.ViewCondition==null)
				dataEntity.ViewCondition="";
			strSQL[0]="INSERT INTO Base_DataEntity (ID,DataEntityCode,DataEntityName,IsBottom,EntityClass,istree,isview,viewcondition,viewfromdataentityid) VALUES ('"+id+"','"+dataEntity.Code.Replace("'","''")+"','"+dataEntity.Name.Replace("'","''")+"',"+(dataEntity.IsBottom?1:0)+","+(int)dataEntity.EntityClass+","+(dataEntity.IsTree?1:0)+","+(dataEntity.IsView?1:0)+",'"+dataEntity.ViewCondition.Replace("'","''")+"','"+dataEntity.ViewFromDataEntityID+"')";
			arrayList.Add(strSQL[0]);
			// The parent gains a child, so it can no longer be a bottom (leaf) node.
			strSQL[1]="UPDATE Base_DataEntity SET Isbottom=0 WHERE id='"+parentID+"'";
			arrayList.Add(strSQL[1]);
			if (dataEntity.EntityClass==EntityClasses.BizEntity)
			{
				if (!dataEntity.IsView)
				{
					// Eleven slots: the two registry statements, the CREATE TABLE, and one
					// metadata row for each of the eight system columns.
					strSQL = new string[11];
					strSQL[0]=arrayList[0].ToString();
					strSQL[1]=arrayList[1].ToString();
					// The physical table starts with the eight system columns only; user columns
					// are added later through their own metadata.
					strSQL[2]="CREATE TABLE " + dataEntity.Code + " (id nvarchar(50) primary key,createby nvarchar(50),createon nvarchar(50),updateby nvarchar(50),updateon nvarchar(50),approveby nvarchar(50),approveon nvarchar(50),updateversion int )";
					// For an existing table, the CREATE is blanked and any missing system columns
					// are added at once by AddSysColumn, ahead of the batch executed below.
					if (TableHasExist(dataEntity.Code))
					{
						strSQL[2]="";
						AddSysColumn(dataEntity.Code);
					}

					// The first system column takes a fresh ID from DataColumnManager, and each
					// later one takes SqlCommon.NextID of the one before it, so the eight rows get
					// a chain of IDs.
					DataColumnManager manager=new DataColumnManager();
					string newColumnID=manager.NewID();
					strSQL[3]="insert into Base_DataColumn (id,datacolumncode,datacolumnname,datatype,maxlength,dataentityid,syscolumn,IncreaseRule,rsdisplaytype,maxvalue,minvalue,decimaldigits,isunique,displayname) values ('"+newColumnID+"','ID','系统主键',"+(int)DataType.Varchar+",50,'"+id+"',1,0,0,0,0,0,1,'系统主键')";
					newColumnID=SqlCommon.NextID(newColumnID);
					strSQL[4]="insert into Base_DataColumn (id,datacolumncode,datacolumnname,datatype,maxlength,dataentityid,syscolumn,IncreaseRule,rsdisplaytype,maxvalue,minvalue,decimaldigits,displayname) values ('"+newColumnID+"','UpdateVersion','修改版本',"+(int)DataType.Varchar+",50,'"+id+"',1,0,0,0,0,0,'修改版本')";
					newColumnID=SqlCommon.NextID(newColumnID);
					strSQL[5]="insert into Base_DataColumn (id,datacolumncode,datacolumnname,datatype,maxlength,dataentityid,syscolumn,IncreaseRule,rsdisplaytype,maxvalue,minvalue,decimaldigits,displayname) values ('"+newColumnID+"','Createby','创建者',"+(int)DataType.Varchar+",50,'"+id+"',1,0,0,0,0,0,'创建者')";
					newColumnID=SqlCommon.NextID(newColumnID);
					strSQL[6]="insert into Base_DataColumn (id,datacolumncode,datacolumnname,datatype,maxlength,dataentityid,syscolumn,IncreaseRule,rsdisplaytype,maxvalue,minvalue,decimaldigits,dateformat,displayname) values ('"+newColumnID+"','CreateOn','创建时间',"+(int)DataType.DateTime+",50,'"+id+"',1,0,0,0,0,0,'yyyy-MM-dd HH:mm:ss','创建时间')";
					newColumnID=SqlCommon.NextID(newColumnID);
					strSQL[7]="insert into Base_DataColumn (id,datacolumncode,datacolumnname,datatype,maxlength,dataentityid,syscolumn,IncreaseRule,rsdisplaytype,maxvalue,minvalue,decimaldigits,displayname) values ('"+newColumnID+"','Updateby','修改者',"+(int)DataType.Varchar+",50,'"+id+"',1,0,0,0,0,0,'修改者')";
					newColumnID=SqlCommon.NextID(newColumnID);
					strSQL[8]="insert into Base_DataColumn (id,datacolumncode,datacolumnname,datatype,maxlength,dataentityid,syscolumn,IncreaseRule,rsdisplaytype,maxvalue,minvalue,decimaldigits,dateformat,displayname) values ('"+newColumnID+"','UpdateOn','修改时间',"+(int)DataType.DateTime+",50,'"+id+"',1,0,0,0,0,0,'yyyy-MM-dd HH:mm:ss','修改时间')";
					newColumnID=SqlCommon.NextID(newColumnID);
					strSQL[9]="insert into Base_DataColumn (id,datacolumncode,datacolumnname,datatype,maxlength,dataentityid,syscolumn,IncreaseRule,rsdisplaytype,maxvalue,minvalue,decimaldigits,displayname) values ('"+newColumnID+"','ApproveBy','审核者',"+(int)DataType.Varchar+",50,'"+id+"',1,0,0,0,0,0,'审核者')";
					newColumnID=SqlCommon.NextID(newColumnID);
					strSQL[10]="insert into Base_DataColumn (id,datacolumncode,datacolumnname,datatype,maxlength,dataentityid,syscolumn,IncreaseRule,rsdisplaytype,maxvalue,minvalue,decimaldigits,dateformat,displayname) values ('"+newColumnID+"','ApproveOn','审核时间',"+(int)DataType.DateTime+",50,'"+id+"',1,0,0,0,0,0,'yyyy-MM-dd HH:mm:ss','审核时间')";

				}
				else 
				{
					ArrayList viewArrayList=new ArrayList();
					viewArrayList.Add(arrayList[0]);
					viewArrayList.Add(arrayList[1]);
					// A view built on another entity selects all columns of that entity's table,
					// optionally filtered, and copies its column metadata.
					if (!string.IsNullOrEmpty(dataEntity.ViewFromDataEntityID))
					{
						DataColumnManager manager=new DataColumnManager();
						// Column definitions of the source entity, copied one by one below under
						// new IDs.
						IList<Pelleren.DataAccess.DataColumn> columnList=manager.GetAll(dataEntity.ViewFromDataEntityID);
						DataEntity b=Get(dataEntity.ViewFromDataEntityID);
						if (dataEntity.ViewCondition!="")
							viewArrayList.Add("create view "+dataEntity.Code+" as select * from "+b.Code+" where "+dataEntity.ViewCondition);
						else viewArrayList.Add("create view "+dataEntity.Code+" as select * from "+b.Code);

						// Each copied column gets an ID from this starting value, advanced with
						// NextID after every column so its code-rule rows share the same new ID.
						string toColumnID=SqlCommon.NewIDByRule("base_DataColumn", "ID", Pelleren.DataAccess.IncreaseRules.New, null);
						for (int i=0;i<columnList.Count;i++)
						{
							viewArrayList.Add("insert into base_datacolumn ([ID],[DataEntityID],[DataColumnName],[DataColumnCode],[DataType],[maxlength],[defaultvalue],[allownull],[isunique],[autoincrease],[rsEntity],[RsColumn],[RSDisplayColumn],[RSDisplayType],[decimaldigits],[OnlyDigit],[MinValue],[MaxValue],[OperateRule],[HyperLink],[mail],[IncreaseRule],[Formula],[SysColumn],[DateFormat],[IsCanSum],[ToolTip],[DisplayName],[RSFilter],[useright],[rsMultiSelect],[RegexExp],[RegexDesc],[IsRefFile],[DisplayNo],[rsMultiRow])  select '"+toColumnID+"','"+id+"',[DataColumnName],[DataColumnCode],[DataType],[maxlength],[defaultvalue],[allownull],[isunique],[autoincrease],[rsEntity],[RsColumn],[RSDisplayColumn],[RSDisplayType],[decimaldigits],[OnlyDigit],[MinValue],[MaxValue],[OperateRule],[HyperLink],[mail],[IncreaseRule],[Formula],[SysColumn],[DateFormat],[IsCanSum],[ToolTip],[DisplayName],[RSFilter],[useright],[rsMultiSelect],[RegexExp],[RegexDesc],[IsRefFile],[DisplayNo],[rsMultiRow] from base_datacolumn where id='"+columnList[i].ID+"'");
							viewArrayList.Add("insert into base_DataColumnCodeRule (datacolumnid, SegNo, SegType, SegValue ,SegLength ,FillType ,FillChar,[DateFormat],SerialNoBy,Separator,IsDisplay) select '"+toColumnID+"', SegNo, SegType, SegValue ,SegLength ,FillType ,FillChar,[DateFormat],SerialNoBy,Separator,IsDisplay from base_DataColumnCodeRule where datacolumnid='"+columnList[i].ID+"'");
							toColumnID=SqlCommon.NextID(toColumnID);
						}
					}
					else 
					{
						// With no source entity, ViewCondition holds the whole SELECT text that
						// defines the view.
						viewArrayList.Add("create view "+dataEntity.Code+" as  "+dataEntity.ViewCondition);
					}
					
					// Turns the collected statements into the array that DbAccess.Execute takes.
					strSQL=SqlCommon.GetArray(viewArrayList);
				}
				try
				{
					DbAccess.Execute(strSQL);
					dataEntity.ID=id;
					
					// Column metadata for a view defined by raw SQL is read from the system
					// catalog, so it can only be built in a second batch after the view exists.
					if (dataEntity.IsView && string.IsNullOrEmpty(dataEntity.ViewFromDataEntityID))
					{
						ArrayList list=new ArrayList();
						InsertViewColumn(list,dataEntity);
						strSQL=SqlCommon.GetArray(list);
						DbAccess.Execute(strSQL);
					}
					return id;
				}
				catch
				{
					return "";
				}
			}
			else if (dataEntity.EntityClass==EntityClasses.DataEntity)
			{
				// A plain data entity has no physical table, so only the registry row and the
				// parent update are run.
				strSQL = new string[2];
				strSQL[0]=arrayList[0].ToString();
				strSQL[1]=arrayList[1].ToString();
				try
				{
					DbAccess.Execute(strSQL);
					dataEntity.ID=id;
					return id;
				}
				catch
				{
					return "";
				}
			}
			else return "";
			
			
		}

		/// <summary>
		/// Returns true when sys.tables has a table with this exact name.
		/// </summary>
		private bool TableHasExist(string code)
		{
			string strSQL="select * from sys.tables where name=@code";

			ArrayList param=new ArrayList();
			param.Add(SqlCommon.CreateDataParameter("code",code));
			DataTable dt= DbAccess.Query(strSQL,param).Tables[0];

    		if (dt.Rows.Count>0)
		  		return true;
		    else
		    	return false;

		}

		/// <summary>
		/// Adds whichever of the eight system columns the existing table lacks, then fills their
		/// nulls on existing rows.
		/// </summary>
		private void AddSysColumn(string code) 
		{
		  	DataColumnManager manager=new DataColumnManager();
		  	
		  	string[] strSQL = new string[8];
		  	// Prefix for generated IDs: the login date as yyyy-MM-dd followed by "0001"; the
		  	// default below appends a NEWID() value to it.
		  	string guid=Context.LoginDate.ToString("yyyy-MM-dd")+"0001";//-------为了排序调整
		  	// A NOT NULL column with a default gives every existing row a value when the column is
		  	// added.
		  	strSQL[0]="alter table " + code + " add id nvarchar(50) not null default '"+guid+"'+ cast(newid() as varchar(50)) ";
		  	// Each ALTER is blanked when DataColumnManager reports the column already present, so
		  	// running this twice adds nothing new.
		  	if (manager.ColumnHasExist(code,"id"))
		  		strSQL[0]="";
	  		strSQL[1]="alter table " + code + " add createby nvarchar(50)";
		  	if (manager.ColumnHasExist(code,"createby"))
		  		strSQL[1]="";
	  		strSQL[2]="alter table " + code + " add createon nvarchar(50)";
		  	if (manager.ColumnHasExist(code,"createon"))
		  		strSQL[2]="";
	  		strSQL[3]="alter table " + code + " add updateby nvarchar(50)";
		  	if (manager.ColumnHasExist(code,"updateby"))
		  		strSQL[3]="";
	  		strSQL[4]="alter table " + code + " add updateon nvarchar(50)";
		  	if (manager.ColumnHasExist(code,"updateon"))
		  		strSQL[4]="";
	  		strSQL[5]="alter table " + code + " add approveby nvarchar(50)";
		  	if (manager.ColumnHasExist(code,"approveby"))
		  		strSQL[5]="";
	  		strSQL[6]="alter table " + code + " add approveon nvarchar(50)";
		  	if (manager.ColumnHasExist(code,"approveon"))
		  		strSQL[6]="";
	  		strSQL[7]="alter table " + code + " add updateversion int ";
		  	if (manager.ColumnHasExist(code,"updateversion"))
		  		strSQL[7]="";

		  	DbAccess.Execute(strSQL);
		  	
		  	// A null user name becomes "", and single quotes are doubled so the name can sit
		  	// inside a SQL literal.
		  	string userName=(Context.UserName ?? "").Replace("'","''");
		  	// isnull keeps any value a row already has; only nulls take the current user, the
		  	// current time as yyyy-MM-dd HH:mm:ss, or version 0.
		  	string updateSql="update "+code+" set createby=isnull(createby,'"+userName+"'),updateby=isnull(updateby,'"+userName+"'),"+
		  		" createon=isnull(createon,'"+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+"'),updateon=isnull(updateon,'"+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+"'),updateversion=isnull(updateversion,0) ";
		  	DbAccess.Execute(updateSql);
		}
		
		/// <summary>
		/// Saves changes to an entity, including a change of ID or code, and returns false if any
		/// statement fails; statements that ran before the failure are not undone here.
		/// </summary>
		public bool Update(DataEntity dataEntity, DataEntity originalData)
		{
			ArrayList arrayList=new ArrayList();
			// The WHERE uses the old ID, so the same statement can also move the row to the new
			// ID.
			arrayList.Add("UPDATE Base_DataEntity SET id='"+dataEntity.ID.Replace("'","''")+"', DataEntityCode = '"+dataEntity.Code.Replace("'","''")+"',DataEntityName ='"+dataEntity.Name.Replace("'","''")+"',  entityclass="+(int)dataEntity.EntityClass+",istree="+(dataEntity.IsTree?1:0)+
			              ",  viewfromdataentityid='"+dataEntity.ViewFromDataEntityID+"', viewcondition='"+(dataEntity.ViewCondition ?? "").Replace("'","''")+"'  WHERE ID='"+originalData.ID.Replace("'","''")+"'");
			// A view over a source entity is dropped if present and rebuilt from the source
			// table's current code and filter.
			if (dataEntity.IsView && !string.IsNullOrEmpty(dataEntity.ViewFromDataEntityID))
			{
				arrayList.Add("if (exists(select id from sys.sysobjects where xtype='v' and name='"+dataEntity.Code+"')) drop view "+dataEntity.Code);
				DataEntity b=Get(dataEntity.ViewFromDataEntityID);
				if (dataEntity.ViewCondition!="")
					arrayList.Add("create view "+dataEntity.Code+" as select * from "+b.Code+" where "+dataEntity.ViewCondition);
				else arrayList.Add("create view "+dataEntity.Code+" as select * from "+b.Code);
			}

			// A view defined by raw SQL is dropped and recreated from ViewCondition.
			if (dataEntity.IsView && string.IsNullOrEmpty(dataEntity.ViewFromDataEntityID))
			{
				arrayList.Add("if (exists(select id from sys.sysobjects where xtype='v' and name='"+dataEntity.Code+"')) drop view "+dataEntity.Code);
				DataEntity b=Get(dataEntity.ViewFromDataEntityID);
				arrayList.Add("create view "+dataEntity.Code+" as "+dataEntity.ViewCondition);				
			}
			
			// For a non-leaf entity, descendants swap the old ID prefix for the new one; for
			// example, when 001002 becomes 001005, child 001002003 becomes 001005 plus 003, giving
			// 001005003.
			if (!dataEntity.IsBottom)
				arrayList.Add("update Base_DataEntity set id='"+dataEntity.ID.Replace("'","''")+"'+ substring(id,len('"+dataEntity.ID.Replace("'","''")+"')+1,len(id)-len('"+dataEntity.ID.Replace("'","''")+"'))  where id like '"+originalData.ID+"%' and len(id)>len('"+originalData.ID+"')");

			// On an ID change, every table that stores the entity ID is brought up to date in the
			// same batch.
			if (dataEntity.ID!=originalData.ID)
			{
				UpdateDataEntityID(dataEntity,arrayList,"Base_BizData",originalData);
				UpdateDataEntityID(dataEntity,arrayList,"Base_BizQueryPara",originalData);
				UpdateDataEntityID(dataEntity,arrayList,"Base_DataColumn",originalData);
				UpdateDataEntityID(dataEntity,arrayList,"Base_DataColumn","rsEntity",originalData);
				UpdateDataEntityID(dataEntity,arrayList,"WF_Workflow",originalData);
				UpdateDataEntityID(dataEntity,arrayList,"Base_RoleDataRight",originalData);
				UpdateDataEntityID(dataEntity,arrayList,"Base_BizQueryDataRelation","MainData",originalData);
				UpdateDataEntityID(dataEntity,arrayList,"Base_BizQueryDataRelation","RelationData",originalData);
				UpdateDataEntityID(dataEntity,arrayList,"Base_BizRule",originalData);
				UpdateDataEntityID(dataEntity,arrayList,"Base_BizRuleDetail",originalData);
				UpdateDataEntityID(dataEntity,arrayList,"WF_Bizflow",originalData);
				UpdateDataEntityID(dataEntity,arrayList,"WF_BizflowAction",originalData);
				UpdateDataEntityID(dataEntity,arrayList,"WF_BizflowActionRight",originalData);
				// Base_RefDocDetail is updated only when an entity with this particular name is
				// registered.
				if(GetByName("参照生单") !=null)
				{
					UpdateDataEntityID(dataEntity,arrayList,"Base_RefDocDetail","FromDataEntityID",originalData);
					UpdateDataEntityID(dataEntity,arrayList,"Base_RefDocDetail","ToDataEntityID",originalData);
				}
			}
			
			try
			{
				DbAccess.Execute(SqlCommon.GetArray(arrayList));
				// The table rename, view drop and rule cleanup run only after the batch succeeds,
				// each as a separate statement.
				if (dataEntity.EntityClass==EntityClasses.BizEntity && dataEntity.Code!=originalData.Code)
				{
					// A view is not renamed; it was already recreated under the new code by the
					// batch, so only the old view is dropped below.
					if (!dataEntity.IsView)
						DbAccess.Execute("EXEC sp_rename '"+originalData.Code+"', '"+dataEntity.Code+"' ");
					
					DbAccess.Execute("if (exists(select id from sys.sysobjects where xtype='v' and name='"+originalData.Code+"')) drop view "+originalData.Code);

					DbAccess.Execute("DELETE FROM Base_DocCodeRule WHERE TableName='"+originalData.Code+"'");
				}						
				return true;
			}
			catch
			{
				return false;
			}
		}
		
		
		/// <summary>
		/// Deletes an entity and, for a business entity, its table or view and the metadata that
		/// depends on it; it throws if the ID has no row, and returns false if execution fails.
		/// </summary>
		public bool Delete(string id)
		{
			// Reads the entity through a new manager that has its own default context, not this
			// instance's context.
			DataEntityManager manager=new DataEntityManager();
			DataEntity de=manager.Get(id);
			if (de.EntityClass==EntityClasses.BizEntity)
			{
				string[] strSQL = new string[11];
				strSQL[0]="DELETE FROM Base_DataEntity WHERE ID='"+id+"'";
				if (de.IsView)
					strSQL[1]="DROP VIEW "+de.Code;
				else
					strSQL[1]="DROP TABLE "+de.Code;
				// Business column rows are removed while their data columns still exist, because
				// the subquery needs them.
				strSQL[2]="DELETE FROM Base_BizColumn WHERE datacolumnid in (select id from base_datacolumn where dataentityid='"+id+"')";
				strSQL[3]="DELETE FROM Base_DataColumn WHERE DataEntityID='"+id+"'";
				strSQL[4]="DELETE FROM Base_BizData WHERE DataEntityID='"+id+"'";
				strSQL[5]="DELETE FROM Base_BizQueryPara WHERE DataEntityID='"+id+"'";
				strSQL[6]="DELETE FROM Base_BizQueryDataRelation WHERE MainData='"+id+"' or RelationData='"+id+"'";
				// These two run after the column rows are gone, so they remove relations that
				// point at any column that no longer exists.
				strSQL[7]="delete from Base_BizQueryColumnRelation where RelationColumn not  in (select ID from Base_DataColumn)";
				strSQL[8]="delete from Base_BizQueryColumnRelation where MainColumn not  in (select ID from Base_DataColumn)";
				// Other entities' columns that referenced this entity have their reference
				// settings cleared rather than being deleted.
				strSQL[9]="update base_DataColumn set rsentity='',rscolumn='',rsdisplaycolumn='' where rsentity='"+id+"'";
				strSQL[10]="DELETE FROM Base_DocCodeRule WHERE TableName='"+de.Code+"'";

				try
				{
					DbAccess.Execute(strSQL);		
					return true;
				}
				catch
				{
					return false;
				}
			}
			else if (de.EntityClass==EntityClasses.DataEntity)
			{
				string strSQL="DELETE FROM Base_DataEntity WHERE ID='"+id+"'";
				try
				{
					DbAccess.Execute(strSQL);
					return true;
				}
				catch
				{
					return false;
				}
			}
			else return false;
		}
		
		/// <summary>
		/// Loads every registry row as a DataEntity, in no set order.
		/// </summary>
		public IList<DataEntity> GetAll()
		{
			List<DataEntity> dataEntityList=new List<DataEntity>();
			
			string strSQL="SELECT * FROM Base_DataEntity";
			DataSet ds= DbAccess.Query(strSQL);
			
			for (int i=0;i<ds.Tables[0].Rows.Count;i++)
			{
				DataRow dataRow=ds.Tables[0].Rows[i];
				dataEntityList.Add(CreateDataEntity(dataRow));
			}
			return dataEntityList;
		}
		
		/// <summary>
		/// Returns the raw registry rows, for callers such as GetChild(DataTable, string) that
		/// filter in memory.
		/// </summary>
		public DataTable GetAllView()
		{
			string strSQL="SELECT * FROM Base_DataEntity";
			return DbAccess.Query(strSQL).Tables[0];
		}
		
		/// <summary>
		/// Returns the entity with this exact ID, or null when there is none.
		/// </summary>
		public DataEntity Get(string id)
		{
			string strSQL="SELECT * FROM Base_DataEntity WHERE ID=@id";

			ArrayList param=new ArrayList();
			param.Add(SqlCommon.CreateDataParameter("id",id));

			DataSet ds= DbAccess.Query(strSQL,param);
			if (ds.Tables[0].Rows.Count==0)
				return null;
			else
			{
				DataRow dataRow = ds.Tables[0].Rows[0];
				return CreateDataEntity(dataRow);
			}
		}
		
		/// <summary>
		/// Builds a DataEntity from a registry row; bit columns give "True" through ToString, so
		/// false or null values both read as false.
		/// </summary>
		private static DataEntity CreateDataEntity(DataRow dr)
		{
			bool isBottom=(dr["IsBottom"].ToString()=="True"?true:false);
			bool isTree=(dr["IsTree"].ToString()=="True"?true:false);
			bool systemEntity=(dr["SystemEntity"].ToString()=="True"?true:false);
			bool isView=(dr["isView"].ToString()=="True"?true:false);

			// EntityClass is cast straight from the column value, so a null in that column throws
			// here.
			DataEntity dataEntity=new DataEntity(dr["ID"].ToString(),dr["DataEntityCode"].ToString(),
			                                     dr["DataEntityName"].ToString(),isBottom,
			                                     (EntityClasses)dr["EntityClass"],isTree,null,systemEntity,isView,dr["viewcondition"].ToString(),dr["viewfromdataentityid"].ToString());
			return dataEntity;
		}
		
		/// <summary>
		/// Returns the first entity with this name, or null when none matches.
		/// </summary>
		public DataEntity GetByName(string name)
		{
			string strSQL="SELECT * FROM Base_DataEntity WHERE dataentityname=@name";

			ArrayList param=new ArrayList();
			param.Add(SqlCommon.CreateDataParameter("name",name));
			
			DataSet ds= DbAccess.Query(strSQL,param);
			if (ds.Tables[0].Rows.Count==0)
				return null;
			else
			{
				DataRow dataRow = ds.Tables[0].Rows[0];
				DataEntity dataEntity = CreateDataEntity(dataRow);
				return dataEntity;
			}
		}
		/// <summary>
		/// Returns the first entity with this code, or null when none matches.
		/// </summary>
		public DataEntity GetByCode(string code)
		{
			string strSQL="SELECT * FROM Base_DataEntity WHERE dataentityCode=@code";
			ArrayList param=new ArrayList();
			param.Add(SqlCommon.CreateDataParameter("code",code));
			
			DataSet ds= DbAccess.Query(strSQL,param);
			if (ds.Tables[0].Rows.Count==0)
				return null;
			else
			{
				DataRow dataRow = ds.Tables[0].Rows[0];
				DataEntity dataEntity = CreateDataEntity(dataRow);
				return dataEntity;
			}
		}
		/// <summary>
		/// Returns direct children only, sorted by ID: each "_" matches one character, so for 001
		/// this finds 001001 but not 001001001.
		/// </summary>
		public IList<DataEntity> GetChild(string id)
		{
			List<DataEntity> dataEntityList=new List<DataEntity>();
			
			string strSQL="SELECT * FROM Base_DataEntity WHERE ID like @id+'___' order by id";

			ArrayList param=new ArrayList();
			param.Add(SqlCommon.CreateDataParameter("id",id));
			
			DataSet ds= DbAccess.Query(strSQL,param);
			
			for (int i=0;i<ds.Tables[0].Rows.Count;i++)
			{
				DataRow dataRow=ds.Tables[0].Rows[i];
				DataEntity dataEntity=CreateDataEntity(dataRow);
				dataEntityList.Add(dataEntity);
			}
			return dataEntityList;
		}
		
		/// <summary>
		/// Same rule as the query version, applied to an in-memory table: ID starts with id and is
		/// exactly three characters longer.
		/// </summary>
		public IList<DataEntity> GetChild(DataTable dt,string id)
		{
			// Setting RowFilter and Sort changes the DefaultView of the table that was passed in;
			// ToTable then copies the matching rows.
			DataView view=dt.DefaultView;
			List<DataEntity> dataEntityList=new List<DataEntity>();
			
			
			view.RowFilter=" ID like '"+id+"%' and len(ID)=len('"+id+"')+3 ";

			view.Sort="id";
			dt=view.ToTable();
			
			for (int i=0;i<dt.Rows.Count;i++)
			{
				DataRow dataRow=dt.Rows[i];
				DataEntity dataEntity=CreateDataEntity(dataRow);
				dataEntityList.Add(dataEntity);
			}
			return dataEntityList;
		}
		
		/// <summary>
		/// True when any descendant exists at any depth, since any longer ID with this prefix
		/// counts.
		/// </summary>
		public bool HasChild(string id)
		{
			string strSQL="SELECT * FROM Base_DataEntity  WHERE ID like @id+'%' and len(ID)>len(@id)";
			ArrayList param=new ArrayList();
			param.Add(SqlCommon.CreateDataParameter("id",id));
			
			DataSet ds= DbAccess.Query(strSQL,param);
			if (ds.Tables[0].Rows.Count>0)
				return true;
			else return false;
		}
		
		public DataEntity GetParent(DataEntity t)
		{
			throw new Exception("The method or operation is not implemented.");
		}
		
		/// <summary>
		/// Gets the next child ID under the given parent from SqlCommon.
		/// </summary>
		public string NewID(string id)
		{
			return SqlCommon.NewID("Base_DataEntity",id);
		}
		
		/// <summary>
		/// Checks a new entity in a fixed order and returns the first failing message, or "" when
		/// all checks pass.
		/// </summary>
		public string CheckAdd(DataEntity dataEntity)
		{
			// The empty checks on Code and Name come first, so the IsDigit(...,0) tests at the end
			// always have a first character to read.
			if (dataEntity.Code.Length==0)
			{
				return "实体编码不可为空！";
			}
			if (dataEntity.Code.Length>30)
				return "实体编码长度太长，请精简在30个字符之内";
			if (dataEntity.Name.Length==0)
			{
				return "实体描述不可为空！";
			}
			if (dataEntity.IsView && string.IsNullOrEmpty(dataEntity.ViewCondition) && string.IsNullOrEmpty(dataEntity.ViewFromDataEntityID) )
			{
				return "视图型实体，来源实体或SQL不能同时为空!";
			}
			// The three uniqueness checks query the registry for the ID, the code and the name.
			if (SqlCommon.RecordHasExist("Base_dataentity","ID",dataEntity.ID))
				return "实体ID不能重复!";
			if (SqlCommon.RecordHasExist("Base_dataentity","dataentitycode",dataEntity.Code))
				return "实体编码不能重复!";
			if (SqlCommon.RecordHasExist("Base_dataentity","dataentityname",dataEntity.Name))
				return "实体名称不能重复!";
			// Matches code plus a comma anywhere in the list, ignoring case, so a code that equals
			// the end of a reserved word is also refused: "Data" matches inside "BizData,".
			if (("Context,Table,Column,Field,Varchar,Announce,BizData,BizEntity,BizColumn,DataEntity,DataColumn,").IndexOf(dataEntity.Code+",",StringComparison.OrdinalIgnoreCase)>=0)
				return "不可使用系统保留字做实体编码!";
			if (dataEntity.Code.Contains(" ") || (dataEntity.Code.Contains("+") || dataEntity.Code.Contains("-") || dataEntity.Code.Contains("*")) || dataEntity.Code.Contains("/"))
				return "实体编码中不能有特殊字符,如空格或+-*/！";

      // Business entities need an underscore-separated prefix and no Chinese characters; plain
      // data entities are exempt from both.
      if (dataEntity.EntityClass==EntityClasses.BizEntity &&!dataEntity.Code.Contains("_") )
        return "实体编码要有前缀，用下划线区分一下，如 Base_Data";

			if (dataEntity.EntityClass==EntityClasses.BizEntity && SqlCommon.HasChinese(dataEntity.Code))
				return "实体编码中不能有中文";

			if (char.IsDigit(dataEntity.Code,0))
				return "实体编码不能以数字开头";	
			
			if (char.IsDigit(dataEntity.Name,0))
				return "实体描述不能以数字开头";	
			
			return "";
		}
		
		
		/// <summary>
		/// Same rules as CheckAdd, but the ID, code and name are checked for uniqueness only when
		/// they differ from the stored values, so an unchanged entity does not collide with itself.
		/// </summary>
		public string CheckUpdate(DataEntity dataEntity,DataEntity originalData)
		{
			if (dataEntity.Code.Length==0)
			{
				return "实体编码不可为空！";
			}
			if (dataEntity.Code.Length>30)
				return "实体编码长度太长，请精简在30个字符之内";
			if (dataEntity.Name.Length==0)
			{
				return "实体描述不可为空！";
			}
			if (dataEntity.IsView && string.IsNullOrEmpty(dataEntity.ViewCondition) && string.IsNullOrEmpty(dataEntity.ViewFromDataEntityID) )
			{
				return "视图型实体，来源实体或SQL不能同时为空!";
			}
			if (originalData.ID!=dataEntity.ID)
			{
				if (SqlCommon.RecordHasExist("Base_dataentity","id",dataEntity.ID))
					return "实体ID不能重复!";
			}
			if (originalData.Code!=dataEntity.Code)
			{
				if (SqlCommon.RecordHasExist("Base_dataentity","dataentitycode",dataEntity.Code))
					return "实体编码不能重复!";
			}
			if (originalData.Name!=dataEntity.Name)
			{
				if (SqlCommon.RecordHasExist("Base_dataentity","dataentityname",dataEntity.Name))
					return "实体名称不能重复!";
			}
			if (("Context,Table,Column,Field,Varchar,Announce,BizData,BizEntity,BizColumn,DataEntity,DataColumn,").IndexOf(dataEntity.Code+",",StringComparison.OrdinalIgnoreCase)>=0)
				return "不可使用系统保留字做实体编码!";
			if (dataEntity.Code.Contains(" ") || (dataEntity.Code.Contains("+") || dataEntity.Code.Contains("-") || dataEntity.Code.Contains("*")) || dataEntity.Code.Contains("/"))
				return "实体编码中不能有特殊字符,如空格或+-*/！";

      if (dataEntity.EntityClass==EntityClasses.BizEntity &&!dataEntity.Code.Contains("_") )
        return "实体编码要有前缀，用下划线区分一下，如 Base_Data";

			if (dataEntity.EntityClass==EntityClasses.BizEntity && SqlCommon.HasChinese(dataEntity.Code))
				return "实体编码中不能有中文";

			if (char.IsDigit(dataEntity.Code,0))
				return "实体编码不能以数字开头";	
			
			if (char.IsDigit(dataEntity.Name,0))
				return "实体描述不能以数字开头";	
			
			return "";
		}
		
		/// <summary>
		/// Refuses deletion of a non-view entity that has any non-system column; it throws when the
		/// ID has no row.
		/// </summary>
		public string CheckDelete(string id)
		{
			
			DataEntity dataEntity=Get(id);
			if (!dataEntity.IsView)
			{
				string strSQL="select * from Base_DataColumn where dataentityid = @id and syscolumn=0 ";
				try
				{
					ArrayList param=new ArrayList();
					param.Add(SqlCommon.CreateDataParameter("id",id));
					
					DataSet dataSet= DbAccess.Query(strSQL,param);
					
					if (dataSet.Tables[0].Rows.Count>0)
						return "该数据实体下已经定义列信息,不可删除!";
				}
				catch
				{
					return "";
				}				
			}
			return "";
		}
		
		
		/// <summary>
		/// Lists the names of physical tables that have no registry row with a matching code,
		/// sorted by name.
		/// </summary>
		public IList<string> GetAllForImport()
		{			
			string strSQL="select name from sys.tables where name not in (select dataentitycode from base_dataentity) order by name";
			DataTable dt=DbAccess.Query(strSQL).Tables[0];
			List<string> list=new List<string>();
			for (int i=0;i<dt.Rows.Count;i++)
				list.Add(dt.Rows[i][0].ToString());
			return list;
			
		}
		
		/// <summary>
		/// Moves the subtree rooted at fromID under toID, keeping fromID's last three characters as
		/// the new child segment.
		/// </summary>
		public void PasteNode(string fromID, string toID)
		{
			// For example, pasting 001002 under 005 gives 005002; the move is refused if that ID
			// is already taken.
			if (SqlCommon.RecordHasExist("Base_DataEntity","ID",toID+fromID.Substring(fromID.Length-3,3)))
				throw new Exception("这样粘贴会导致实体ID重复，请先修改实体ID!");
			List<string> list=new List<string>();
			// str is fromID without its last segment, so its length marks where the kept suffix
			// starts: 001002 becomes 005002 and 001002007 becomes 005002007.
			string str=fromID.Substring(0,fromID.Length-3);
			list.Add("Update Base_DataEntity SET id='"+toID+"'+substring(id,len('"+str+"')+1,len(id)-len('"+str+"')) where id like '"+fromID+"%'");
			
			// Referencing tables get the same prefix swap; only the length of the prefix matters,
			// and that is fromID.Length-3 here as well.
			PasteDataEntityID(fromID,toID,list,"Base_BizData");
			PasteDataEntityID(fromID,toID,list,"Base_BizQueryPara");
			PasteDataEntityID(fromID,toID,list,"Base_DataColumn");
			PasteDataEntityID(fromID,toID,list,"Base_DataColumn","rsEntity");
			PasteDataEntityID(fromID,toID,list,"WF_Workflow");
			PasteDataEntityID(fromID,toID,list,"Base_RoleDataRight");
			PasteDataEntityID(fromID,toID,list,"Base_BizQueryDataRelation","MainData");
			PasteDataEntityID(fromID,toID,list,"Base_BizQueryDataRelation","RelationData");
			PasteDataEntityID(fromID,toID,list,"Base_BizRule");
			PasteDataEntityID(fromID,toID,list,"Base_BizRuleDetail");
			PasteDataEntityID(fromID,toID,list,"WF_Bizflow");
			PasteDataEntityID(fromID,toID,list,"WF_BizflowAction");
			PasteDataEntityID(fromID,toID,list,"WF_BizflowActionRight");
			if(GetByName("参照生单") !=null)
			{
				PasteDataEntityID(fromID,toID,list,"Base_RefDocDetail","FromDataEntityID");
				PasteDataEntityID(fromID,toID,list,"Base_RefDocDetail","ToDataEntityID");
			}
			
			// toID now has children, so it stops being a bottom node; this is the only
			// parameterized statement in the batch.
			list.Add("UPDATE Base_DataEntity SET Isbottom=0 WHERE id=@toID");
			ArrayList param=new ArrayList();
			param.Add(SqlCommon.CreateDataParameter("toID",toID));
			string[] strSQL=SqlCommon.ToStringArray(list);
			DbAccess.Execute(strSQL,param);
			
		}
		
		/// <summary>
		/// Points rows of tableName's Dataentityid column at the new ID; for a non-leaf entity,
		/// rows belonging to descendants get the same prefix swap as in Update.
		/// </summary>
		private void UpdateDataEntityID(DataEntity dataEntity,ArrayList listSQL,string tableName,DataEntity originalData)
		{
			listSQL.Add("update "+tableName+" set Dataentityid='"+dataEntity.ID.Replace("'","''")+"' where Dataentityid='"+originalData.ID+"'");
			if (!dataEntity.IsBottom)
				listSQL.Add("update "+tableName+" set Dataentityid='"+dataEntity.ID.Replace("'","''")+"'+ substring(Dataentityid,len('"+dataEntity.ID.Replace("'","''")+"')+1,len(Dataentityid)-len('"+dataEntity.ID.Replace("'","''")+"'))  where Dataentityid like '"+originalData.ID+"%' and len(Dataentityid)>len('"+originalData.ID+"')");
		}
		/// <summary>
		/// Same as the overload above, for a table whose entity ID column has another name.
		/// </summary>
		private void UpdateDataEntityID(DataEntity dataEntity,ArrayList listSQL,string tableName,string fieldName,DataEntity originalData)
		{
			listSQL.Add("update "+tableName+" set "+fieldName+"='"+dataEntity.ID.Replace("'","''")+"' where "+fieldName+"='"+originalData.ID+"'");
			if (!dataEntity.IsBottom)
				listSQL.Add("update "+tableName+" set "+fieldName+"='"+dataEntity.ID.Replace("'","''")+"'+ substring("+fieldName+",len('"+dataEntity.ID.Replace("'","''")+"')+1,len("+fieldName+")-len('"+dataEntity.ID.Replace("'","''")+"'))  where "+fieldName+" like '"+originalData.ID+"%' and len("+fieldName+")>len('"+originalData.ID+"')");
		}
		
		/// <summary>
		/// Queues the subtree move for a referencing table's Dataentityid column; str is used only
		/// for its length.
		/// </summary>
		private void PasteDataEntityID(string fromID,string toID, List<string> listSQL, string tableName)
		{
			string str=fromID.Substring(1,fromID.Length-3);
			listSQL.Add("Update "+tableName+" SET Dataentityid='"+toID+"'+substring(Dataentityid,len('"+str+"')+1,len(dataentityid)-len('"+str+"'))  where dataentityid like '"+fromID+"%' ");
		}
		
		/// <summary>
		/// Same as the overload above, for a named entity ID column.
		/// </summary>
		private void PasteDataEntityID(string fromID,string toID, List<string> listSQL, string tableName,string columnName)
		{
			string str=fromID.Substring(1,fromID.Length-3);
			listSQL.Add("Update "+tableName+" SET "+columnName+"='"+toID+"'+substring("+columnName+",len('"+str+"')+1,len("+columnName+")-len('"+str+"'))  where "+columnName+" like '"+fromID+"%' ");
		}
		
		/// <summary>
		/// Returns leaf entities that are not system entities and are not used by any Base_BizData
		/// row.
		/// </summary>
		public IList<DataEntity> GetUnUse()
		{
			List<DataEntity> dataEntityList=new List<DataEntity>();
			
			string strSQL="SELECT * FROM Base_DataEntity where isbottom=1 and (SystemEntity=0 or SystemEntity is null) and  id not in (select dataentityid from base_bizdata)";
			DataSet ds= DbAccess.Query(strSQL);
			
			for (int i=0;i<ds.Tables[0].Rows.Count;i++)
			{
				DataRow dataRow=ds.Tables[0].Rows[i];
				dataEntityList.Add(CreateDataEntity(dataRow));
			}
			return dataEntityList;
		}
		
		/// <summary>
		/// Rebuilds a view entity's column metadata: clears its business columns, data columns and
		/// query parameters, then copies them from the source entity or reads them from the view
		/// itself; any failure is swallowed.
		/// </summary>
		public void UpdateViewColumn(DataEntity dataEntity)
		{
			ArrayList arrayList=new ArrayList();
			arrayList.Add("DELETE FROM Base_BizColumn WHERE datacolumnid in (select id from base_datacolumn where dataentityid='"+dataEntity.ID+"')");
			arrayList.Add("DELETE FROM Base_DataColumn WHERE DataEntityID='"+dataEntity.ID+"'");
			arrayList.Add("DELETE FROM Base_BizQueryPara WHERE DataEntityID='"+dataEntity.ID+"'");
			
			string[] strSQL;
			
			// With a source entity, its columns and code rules are copied under new IDs, as in
			// Insert.
			if (!string.IsNullOrEmpty(dataEntity.ViewFromDataEntityID))
			{
				DataColumnManager manager=new DataColumnManager();
				IList<Pelleren.DataAccess.DataColumn> columnList=manager.GetAll(dataEntity.ViewFromDataEntityID);
				DataEntity b=Get(dataEntity.ViewFromDataEntityID);
				
				string toColumnID=SqlCommon.NewIDByRule("base_DataColumn", "ID", Pelleren.DataAccess.IncreaseRules.New, null);
				for (int i=0;i<columnList.Count;i++)
				{
					arrayList.Add("insert into base_datacolumn ([ID],[DataEntityID],[DataColumnName],[DataColumnCode],[DataType],[maxlength],[defaultvalue],[allownull],[isunique],[autoincrease],[rsEntity],[RsColumn],[RSDisplayColumn],[RSDisplayType],[decimaldigits],[OnlyDigit],[MinValue],[MaxValue],[OperateRule],[HyperLink],[mail],[IncreaseRule],[Formula],[SysColumn],[DateFormat],[IsCanSum],[ToolTip],[DisplayName],[RSFilter],[useright],[rsMultiSelect],[RegexExp],[RegexDesc],[IsRefFile],[DisplayNo],[rsMultiRow])  select '"+toColumnID+"','"+dataEntity.ID+"',[DataColumnName],[DataColumnCode],[DataType],[maxlength],[defaultvalue],[allownull],[isunique],[autoincrease],[rsEntity],[RsColumn],[RSDisplayColumn],[RSDisplayType],[decimaldigits],[OnlyDigit],[MinValue],[MaxValue],[OperateRule],[HyperLink],[mail],[IncreaseRule],[Formula],[SysColumn],[DateFormat],[IsCanSum],[ToolTip],[DisplayName],[RSFilter],[useright],[rsMultiSelect],[RegexExp],[RegexDesc],[IsRefFile],[DisplayNo],[rsMultiRow] from base_datacolumn where id='"+columnList[i].ID+"'");
					arrayList.Add("insert into base_DataColumnCodeRule (datacolumnid, SegNo, SegType, SegValue ,SegLength ,FillType ,FillChar,[DateFormat],SerialNoBy,Separator,IsDisplay) select '"+toColumnID+"', SegNo, SegType, SegValue ,SegLength ,FillType ,FillChar,[DateFormat],SerialNoBy,Separator,IsDisplay from base_DataColumnCodeRule where datacolumnid='"+columnList[i].ID+"'");
					toColumnID=SqlCommon.NextID(toColumnID);
				}
			}
			else 
			{
				// Without a source entity, the columns are read from the catalog; the deletes run
				// first in the same batch.
				InsertViewColumn(arrayList,dataEntity);
			}
			
			strSQL=SqlCommon.GetArray(arrayList);
			try
			{
				DbAccess.Execute(strSQL);
			}
			catch
			{
			}
		}
		
		/// <summary>
		/// Appends one Base_DataColumn insert to arrayList for each column of the table or view
		/// named by the entity code, in column order; it queries the catalog at once but runs
		/// nothing else.
		/// </summary>
		private void InsertViewColumn(ArrayList arrayList, DataEntity dataEntity)
		{
			// Type 'u' is a user table and 'v' is a view; the join on xtype can give more than one
			// type name for a column, and excluding sysname removes one such duplicate.
			string strSQL=@"Select  c.name As ColumnsName , t.name As ColumnsType , c.length As ColumnsLength  From SysObjects As o , SysColumns As c , SysTypes As t  Where o.type in ('u','v') And o.id = c.id And c.xtype = t.xtype  and o.Name=@code  and t.name<>'sysname'  Order By c.colid";
			
			ArrayList param=new ArrayList();
			param.Add(SqlCommon.CreateDataParameter("code",dataEntity.Code));
			DataSet dataSet=DbAccess.Query(strSQL,param);
			string newColumnID=SqlCommon.NewIDByRule("base_DataColumn", "ID", Pelleren.DataAccess.IncreaseRules.New, null);
			for (int i=0;i<dataSet.Tables[0].Rows.Count;i++)
			{
				string dataType="";
				// bit maps to type 2, any name containing a numeric word (int, bigint, money,
				// decimal and others) to 1, and everything else to 0.
				if (dataSet.Tables[0].Rows[i]["ColumnsType"].ToString().Equals("bit",StringComparison.OrdinalIgnoreCase))
					dataType="2";
				else if (  dataSet.Tables[0].Rows[i]["ColumnsType"].ToString().Contains("int") ||
				         dataSet.Tables[0].Rows[i]["ColumnsType"].ToString().Contains("real") ||
				         dataSet.Tables[0].Rows[i]["ColumnsType"].ToString().Contains("money") ||
				         dataSet.Tables[0].Rows[i]["ColumnsType"].ToString().Contains("float") ||
				         dataSet.Tables[0].Rows[i]["ColumnsType"].ToString().Contains("decimal") ||
				         dataSet.Tables[0].Rows[i]["ColumnsType"].ToString().Contains("numeric"))
					dataType="1";
				else 
					dataType="0";
				// Any type name containing datetime gets a date-only display format.
				string dateFormat="";
				if (dataSet.Tables[0].Rows[i]["ColumnsType"].ToString().Contains("datetime"))
					dateFormat="yyyy-MM-dd";
				
				
				//此时取到的名称、代码是原始列信息
				string columnName=dataSet.Tables[0].Rows[i]["columnsname"].ToString();
				string columnCode=columnName;
				// System columns get their fixed label and canonical code; other columns keep
				// their raw name as both name and code.
				ConvertSysCol(ref columnName, ref columnCode);
				
				// UpdateVersion is stored as type 0 whatever its SQL type is.
				if (columnCode.Equals("UpdateVersion",StringComparison.OrdinalIgnoreCase))
					dataType="0";
				
				string isUnique="0";
				if (columnCode=="ID")
					isUnique="1";
				string maxLength="50";
				//以base_datacolumn中有约定过的，认为该列的定义是有意义的
				ArrayList columnParam=new ArrayList();
				// The lookup uses columnName, which is the raw column name except for system
				// columns that ConvertSysCol has relabelled.
				columnParam.Add(SqlCommon.CreateDataParameter("code",columnName));
				DataSet dataSet1=DbAccess.Query(" select top 1 datacolumncode,datacolumnname, rsentity,rscolumn,rsdisplaycolumn,datatype,maxlength,dateformat,decimaldigits  from base_datacolumn where datacolumncode=@code",columnParam);
				
				string rsentity="";
				string rscolumn="";
				string rsdisplaycol="";
				string decimaldigits="0";
				// When another entity already defines a column with this code, its type, length,
				// format, decimals and reference settings replace the defaults.
				if (dataSet1.Tables[0].Rows.Count>0)
				{
					DataRow dr=dataSet1.Tables[0].Rows[0];
					rsentity=SqlCommon.GetString(dr["rsentity"]);
					rscolumn=SqlCommon.GetString(dr["rscolumn"]);
					rsdisplaycol=SqlCommon.GetString(dr["rsdisplaycolumn"]);
					columnCode=SqlCommon.GetString(dr["datacolumncode"]);
					columnName=SqlCommon.GetString(dr["datacolumnname"]);
					dataType=SqlCommon.GetString(dr["datatype"]);
					maxLength=SqlCommon.GetString(dr["maxlength"]);
					dateFormat=SqlCommon.GetString(dr["dateformat"]);
					decimaldigits=SqlCommon.GetString(dr["decimaldigits"]);
				}
				
				// Every row allows nulls and uses increase rule -1; newColumnID advances after
				// each row so the IDs never repeat within a batch.
				arrayList.Add("insert into base_datacolumn ([ID],[DataEntityID],[DataColumnName],[DataColumnCode],[DataType],[DisplayName],[DateFormat],[maxlength],maxvalue,minvalue,[decimaldigits],[RSDisplayType],[IncreaseRule],isunique,rsentity,rscolumn,rsdisplaycolumn,allownull)  values ('"+newColumnID+"','"+dataEntity.ID+"','"+columnName+"','"+columnCode+"',"+
				              dataType+",'"+columnName+"','"+dateFormat+"',"+maxLength+",0,0,"+decimaldigits+",0,-1,"+isUnique+",'"+rsentity+"','"+rscolumn+"','"+rsdisplaycol+"',1)");
				newColumnID=SqlCommon.NextID(newColumnID);
			}
		}
		
		/// <summary>
		/// Matches eight system column names, ignoring case, and sets a fixed display label and
		/// canonical code; any other name leaves both arguments unchanged.
		/// </summary>
		private void ConvertSysCol(ref string name, ref string code)
		{
			if (name.Equals("id",StringComparison.OrdinalIgnoreCase))
			{
				name="系统主键";
				code="ID";
			}
			if (name.Equals("createby",StringComparison.OrdinalIgnoreCase))
			{
				name="创建者";
				code="Createby";
			}
			if (name.Equals("createon",StringComparison.OrdinalIgnoreCase))
			{
				name="创建时间";
				code="CreateOn";
			}
			if (name.Equals("updateby",StringComparison.OrdinalIgnoreCase))
			{
				name="修改者";
				code="Updateby";
			}
			if (name.Equals("updateon",StringComparison.OrdinalIgnoreCase))
			{
				name="修改时间";
				code="UpdateOn";
			}
			if (name.Equals("approveby",StringComparison.OrdinalIgnoreCase))
			{
				name="审核者";
				code="ApproveBy";
			}
			if (name.Equals("approveon",StringComparison.OrdinalIgnoreCase))
			{
				name="审核时间";
				code="ApproveOn";
			}
			if (name.Equals("updateversion",StringComparison.OrdinalIgnoreCase))
			{
				name="修改版本";
				code="UpdateVersion";
			}
			
		}
		

	}
}
