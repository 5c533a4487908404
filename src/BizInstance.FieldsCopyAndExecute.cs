/*
 * Copies business-entity data between records and rebuilds tree path columns. BizEntityCopy copies
 * one source row's matching column values onto a target row through Update. CopyNode walks a
 * source subtree in ID order and re-inserts each node under its copied parent, using a stack of
 * source-to-new ID pairs to map parents. Throughout, the code treats rows whose ID starts with a
 * node's ID as that node's subtree. UpdateFullName rebuilds FullName formula columns top-down over
 * such a range, and Query, Execute and CheckExpression pass SQL text to DbAccess.
 */
using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using DataColumn = Pelleren.DataAccess.DataColumn;

namespace Pelleren.SqlServer
{
	public partial class BizInstance : IBizInstance
	{
		#region 私有变量
		/// <summary>
		/// 上下文 
		/// </summary> 
		private CurrentContext Context = new CurrentContext();
		private SqlCommon sqlCommon = new SqlCommon();
		private SysColumn sysColumn = new SysColumn();
		#endregion

		#region 构造函数
		/// <summary>
		/// 初始化<see cref="BizInstance"/>类的新实例
		/// </summary>
		public BizInstance()
		{
		}
		#endregion

		#region 公有方法
		/// <summary>
		/// 业务实体复制
		/// </summary>
		/// <param name="fromBEID">源业务实体ID</param>
		/// <param name="fromRowID">源记录ID</param>
		/// <param name="toBEID">目标业务实体ID</param>
		/// <param name="toRowID">目标记录ID</param>
		/// <param name="excludeCols">排除复制的字段</param>
		/// <returns></returns>
		public Boolean BizEntityCopy(string fromBEID, String fromRowID, String toBEID, String toRowID, List<string> excludeCols)
		{
			// Only the first returned row is used; when no row has fromRowID nothing is updated,
			// yet the method still returns true.
			DataSet dsFrom = DbAccess.Query("select * from " + this.GetPrimaryBizData(fromBEID).DataEntityCode + " where id='" + (fromRowID ?? "").Replace("'", "''") + "'");
			if (dsFrom.Tables[0].Rows.Count > 0)
			{
				DataColumnManager dataColumnManager = new DataColumnManager();
				BizData toBizData = this.GetPrimaryBizData(toBEID);
				IList<DataColumn> toColumns = dataColumnManager.GetAll(toBizData.DataEntityID);
				List<DataColumn> copyColumns = new List<DataColumn>();
				foreach (DataColumn eachColumn in toColumns)
				{
					// System columns and columns whose Name is in excludeCols are skipped;
					// exclusion compares Name while the source lookup below compares Code.
					if (eachColumn.SysColumn == true)
						continue;
					if (excludeCols.Contains(eachColumn.Name))
						continue;
					// A target column goes into copyColumns only if the source table has a column
					// with the same Code, so columns unique to the target are not passed to
					// Update.
					if (dsFrom.Tables[0].Columns.Contains(eachColumn.Code))
					{
						eachColumn.Value = dsFrom.Tables[0].Rows[0][eachColumn.Code];
						copyColumns.Add(eachColumn);
					}
				}
				this.Update(toBizData, copyColumns, toRowID, new ArrayList(), new ArrayList());
			}
			return true;
		}

		/// <summary>
		/// 复制业务实体的各字段数据
		/// </summary>
		public void CopyNode(string bizEntityID, string fromID, string toID)
		{
			BizData BD = GetPrimaryBizData(bizEntityID);
			DataEntityManager dataEntityManager = new DataEntityManager();
			DataEntity dataEntity = dataEntityManager.Get(BD.DataEntityID);
			BizEntityManager bizEntityManager = new BizEntityManager();
			BizEntity bizEntity = bizEntityManager.Get(bizEntityID);
			string mainTable = BD.DataEntityCode;

			//获取该业务实体有哪些列           
			DataColumnManager dataColumnManager = new DataColumnManager();
			BizDataManager bizDataManager = new BizDataManager();
			// Selects the source node and every row whose ID begins with fromID; ordering by ID
			// lists a parent before the IDs that extend it, which the stack below relies on.
			string sql = "select id from " + dataEntity.Code + " where id like '" + (fromID ?? "").Replace("'", "''") + "%' order by id";
			DataSet ds = Query(sql);
			int i = 0;
			string sourceID = "";
			string parentID = toID;
			string toParentID = ds.Tables[0].Rows[0][0].ToString();
			string newID = "";
			Stack<KeyValuePair<string, string>> copiedNodes = new Stack<KeyValuePair<string, string>>();
			// foreach evaluates ds.Tables[0].Rows once, so reassigning ds inside the loop does not
			// change which rows are walked.
			foreach (DataRow dr in ds.Tables[0].Rows)
			{
				// The stack holds (source ID, new ID) of copied ancestors; entries whose source ID
				// is not a prefix of this row are popped, leaving the nearest copied ancestor on
				// top. Example: after 001 and 001002 are pushed, row 001003 pops 001002 and is
				// inserted under the new ID made for 001.
				sourceID = dr[0].ToString();
				//前台是拖到节点上的
				while (copiedNodes.Count > 0 && !sourceID.StartsWith(copiedNodes.Peek().Key, StringComparison.Ordinal))
					copiedNodes.Pop();
				// A row with no copied ancestor, such as fromID itself, is placed under toID.
				parentID = copiedNodes.Count > 0 ? copiedNodes.Peek().Value : toID;
				toParentID = dr[0].ToString();

				//基本型要复制主表数据
				if (bizEntity.BizClass == BizClasses.Default)
				{
					// For the default class only the primary table is copied; other classes also
					// copy child tables below.
					IList<DataColumn> dataColumns = dataColumnManager.GetAll(BD.DataEntityID);
					//复制主表数据
					ds = GetDataAllColumn(BD, sourceID);
					foreach (DataColumn dc in dataColumns)
					{
						foreach (System.Data.DataColumn ddc in ds.Tables[0].Columns)
						{
							// Result columns are matched to column definitions by dc.ID, not by
							// Code.
							if (ddc.ColumnName == dc.ID)
								dc.Value = ds.Tables[0].Rows[0][ddc];
						}

						// The referenced column name is recovered by stripping the formula's
						// wrapper, e.g. FullName({Dept}.[Name]) on entity Dept leaves Name.
						if (dc.Formula.Contains("FullName("))
						{
							string refName = dc.Formula.Replace("FullName(", "");
							refName = refName.Replace(")", "");
							refName = refName.Replace("{" + dataEntity.Name + "}", "");
							refName = refName.Replace("[", "");
							refName = refName.Replace("]", "");
							refName = refName.Replace(".", "");
							DataColumn refColumn = dataColumnManager.GetByName(dataEntity.Name, refName);
							// FullName is rebuilt relative to the new parent: the parent's value
							// for this column, looked up by parentID, joined with "-" to the
							// node's own referenced value, e.g. Sales and East give Sales-East; an
							// empty parent value leaves only the node's value.
							string refParentID = GetColumnValue(dataEntity.ID, dc.ID, "ID", parentID).ToString();
							if (refParentID != "")
								dc.Value = refParentID + "-" + ds.Tables[0].Rows[0][refColumn.ID].ToString();
							else
								dc.Value = ds.Tables[0].Rows[0][refColumn.ID].ToString();
						}
					}
					// The ID returned by Insert is pushed below so descendants of this node can
					// find their new parent.
					newID = this.Insert(BD.DataEntityID, dataColumns, parentID, new ArrayList(), new ArrayList());
				}
				else
				{
					IList<DataColumn> dataColumns = dataColumnManager.GetAll(BD.DataEntityID);
					//复制主表数据
					ds = GetDataAllColumn(BD, sourceID);
					foreach (DataColumn dc in dataColumns)
					{
						foreach (System.Data.DataColumn ddc in ds.Tables[0].Columns)
						{
							if (ddc.ColumnName == dc.ID)
								dc.Value = ds.Tables[0].Rows[0][ddc];
						}

						if (dc.Formula.Contains("FullName("))
						{
							string refName = dc.Formula.Replace("FullName(", "");
							refName = refName.Replace(")", "");
							refName = refName.Replace("{" + dataEntity.Name + "}", "");
							refName = refName.Replace("[", "");
							refName = refName.Replace("]", "");
							refName = refName.Replace(".", "");
							DataColumn refColumn = dataColumnManager.GetByName(dataEntity.Name, refName);
							string refParentID = GetColumnValue(dataEntity.ID, dc.ID, "ID", parentID).ToString();
							if (refParentID != "")
								dc.Value = refParentID + "-" + ds.Tables[0].Rows[0][refColumn.ID].ToString();
							else
								dc.Value = ds.Tables[0].Rows[0][refColumn.ID].ToString();
						}
					}
					// One entry per non-primary BizData, each a list of rows, each row a list of
					// columns; all are passed to InsertMultiTable together with the primary
					// columns.
					List<List<List<DataColumn>>> dataColumnss = new List<List<List<DataColumn>>> { };
					IList<BizData> subBD = bizDataManager.GetAll(bizEntityID);
					foreach (BizData subBDdata in subBD)
					{
						if (subBDdata.IsPrimary == true)
						{
							continue;
						}
						List<List<DataColumn>> dd = new List<List<DataColumn>>();

						IList<DataColumn> subDataColumn = dataColumnManager.GetAll(subBDdata.DataEntityID);
						// GetSubData supplies the child rows tied to sourceID; the first column of
						// each is the ID used to fetch that row's full columns.
						DataSet subds = GetSubData(bizEntityID, subBDdata, sourceID);
						foreach (DataRow dr1 in subds.Tables[0].Rows)
						{
							DataSet subds2 = GetDataAllColumn(subBDdata, dr1[0].ToString());
							foreach (DataColumn dc in subDataColumn)
							{
								foreach (System.Data.DataColumn dc2 in subds2.Tables[0].Columns)
								{
									if (dc2.ColumnName == dc.ID)
										dc.Value = subds2.Tables[0].Rows[0][dc2];
								}
							}

							// The same subDataColumn objects are reassigned for every child row,
							// so each row is added as a list of clones taken at that point.
							dd.Add(((List<DataColumn>)subDataColumn).ConvertAll(c => (DataColumn)c.Clone()));
						}
						dataColumnss.Add(dd);
					}
					newID = this.InsertMultiTable(bizEntityID, dataColumns, dataColumnss, parentID, new ArrayList(), new ArrayList());
				}
				copiedNodes.Push(new KeyValuePair<string, string>(sourceID, newID));


				i++;
			}
		}

		/// <summary>
		/// 更新FullName
		/// </summary>
		/// <param name="bizEntityID">业务实体ID</param>
		/// <param name="id">记录ID</param>
		public void UpdateFullName(string bizEntityID, string id)
		{
			BizData BD = GetPrimaryBizData(bizEntityID);
			DataEntityManager dataEntityManager = new DataEntityManager();
			DataEntity dataEntity = dataEntityManager.Get(BD.DataEntityID);
			if (dataEntity.IsTree == false)
				return;

			//获取该业务实体有哪些列           
			DataColumnManager dataColumnManager = new DataColumnManager();
			IList<DataColumn> dataColumns = dataColumnManager.GetAll(BD.DataEntityID);
			foreach (DataColumn dc in dataColumns)
			{
				if (dc.Formula.Contains("FullName("))
				{
					string refName = dc.Formula.Replace("FullName(", "");
					refName = refName.Replace(")", "");
					refName = refName.Replace("{" + dataEntity.Name + "}", "");
					refName = refName.Replace("[", "");
					refName = refName.Replace("]", "");
					refName = refName.Replace(".", "");
					DataColumn refColumn = dataColumnManager.GetByName(dataEntity.Name, refName);
					//修改所有行时，应该遍历所有下级节点
					string sql = "select id from " + dataEntity.Code + "  WITH(NOLOCK) where id like '" + (id ?? "").Replace("'", "''") + "%' order by id ";
					// Rows come back in ID order, so a parent inside the range is updated before
					// its children read its value.
					DataSet ds = Query(sql);
					foreach (DataRow dr in ds.Tables[0].Rows)
					{
						string refParentID = "";
						string rowID = dr[0].ToString();
						// IDs of three characters or fewer are treated as top-level; otherwise the
						// parent ID is the row ID minus its last three characters, e.g. 001002
						// gives 001, whose FullName column is read.
						if (dr[0].ToString().Length <= 3)
							refParentID = "";
						else
						{
							sql = "select " + dc.Code + " from " + dataEntity.Code + "  WITH(NOLOCK)  where id ='" + rowID.Substring(0, rowID.Length - 3).Replace("'", "''") + "'";
							ds = Query(sql);
							refParentID = ds.Tables[0].Rows[0][0].ToString();
						}
						string refValue = "";
						string newValue = "";
						// The row's own referenced value becomes the new FullName alone at top
						// level, or is appended to the parent's value after "-".
						sql = "select " + refColumn.Code + " from " + dataEntity.Code + "  WITH(NOLOCK) where id ='" + rowID.Replace("'", "''") + "'";
						ds = Query(sql);
						refValue = ds.Tables[0].Rows[0][0].ToString();
						if (refParentID == "")
							newValue = refValue;
						else
							newValue = refParentID + "-" + refValue;
						sql = "update " + dataEntity.Code + " set " + dc.Code + "='" + newValue.Replace("'", "''") + "' where id='" + rowID.Replace("'", "''") + "' ";
						// Execute returns false instead of throwing, and the loop continues with
						// the next row either way.
						Execute(sql);
					}

				}
			}
		}

		/// <summary>
		/// 清空单据编码规则表
		/// </summary>
		public void ClearDocRule()
		{
			// Deletes every row of Base_DocCodeRule, with no filter.
			DbAccess.Execute("delete from Base_DocCodeRule");
		}

		/// <summary>
		/// 执行查询
		/// </summary>
		public DataSet Query(string sql)
		{
			return DbAccess.Query(sql);
		}

		/// <summary>
		/// 执行SQL语句
		/// </summary>
		/// <returns>成功为true</returns>
		public bool Execute(string sql)
		{
			// Any exception from DbAccess.Execute is caught and reported only as false.
			try
			{
				DbAccess.Execute(sql);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// 检查表达式
		/// </summary>
		/// <param name="condition">表达式</param>
		/// <returns>结果</returns>
		public bool CheckExpression(string condition)
		{
			// The keyword check is case-insensitive through ToLower; a condition containing any
			// listed phrase returns false without running a query.
			if ((condition.ToLower().Contains("drop table") || condition.ToLower().Contains("drop database")) || condition.ToLower().Contains("truncate "))
				return false;
			// The condition becomes the WHERE clause; the result is true only when at least one
			// Base_Register row matches, and false for a null or empty result.
			DataSet ds = DbAccess.Query("select '1' from Base_Register  where " + condition);
			if (ds == null || ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
				return false;
			return true;
		}
		#endregion
	}
}
