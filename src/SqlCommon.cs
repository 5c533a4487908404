/*
 * Generates new key and document codes for SQL Server tables and also holds a set of small
 * conversion helpers. The key generators read the current maximum of a column through DbAccess MAX
 * queries and increment its serial part. NewDocCode and GetDocCode instead pass a prefix and a
 * serial length to stored procedures of the same names and return their @DocCode output.
 * ManualCode rules build codes from DataColumnCodeRule segments, form column values and the
 * per-instance CurrentContext, so SetContext should run before any method that reads the user,
 * organisation or role. The static members escape quoted literals, build user and organisation
 * filters, format durations, produce pinyin and coerce objects to strings, numbers, booleans and
 * dates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;
using System.Text.RegularExpressions;
using DataColumn = Pelleren.DataAccess.DataColumn;
 

namespace Pelleren.SqlServer
{
	/// <summary>
	/// Each instance holds one CurrentContext, so a caller creates an instance, calls SetContext
	/// and then asks for codes. The static helpers need no instance and don't touch Context.
	/// </summary>
	public class SqlCommon
	{
		public SqlCommon()
		{

		}
		/// <summary>
		/// 用于获取五笔编码的dll函数
		/// </summary>
		/// <param name="hypy"></param>
		/// <param name="count">编码长度</param>
		/// <returns></returns>
		[System.Runtime.InteropServices.DllImport("SIGetCode.dll", EntryPoint="GetWBCode")]
		public static extern string GetWBCode(string hypy,int count);

		/// <summary>
		/// Starts as a fresh CurrentContext until SetContext replaces it. NewID, NewIDWithConn,
		/// NewFieldID, NextID and GetContextValue read UserID, UserName, ORGName, ORGID and
		/// RoleList from it, so a default context without those values changes their output or
		/// makes them throw.
		/// </summary>
		CurrentContext Context=new CurrentContext();
		public void  SetContext(CurrentContext Context)
		{
			this.Context =Context;
		}

		//数据库配置文件由dbaccess 统一管理
		public static string configFileName = DbAccess.configFileName;

        #region 创建参数
        /// <summary>
        /// 创建参数
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static SqlParameter CreateDataParameter(string name, object value)
		{
            // Every parameter made through this overload is typed VarChar whatever the value's
            // runtime type. Numbers and dates that must reach the server with their own type need
            // the three-argument overload.
            return CreateDataParameter(name,value,SqlDbType.VarChar);
		}

        /// <summary>
        /// 创建参数
        /// </summary>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static SqlParameter CreateDataParameter(string name, object value, SqlDbType type)
        {
            SqlParameter parameter = new SqlParameter(name, value);
            // Setting SqlDbType after construction overrides the type SqlParameter inferred from
            // the value. The NewDocCode and GetDocCode calls rely on this to send @SerialLength as
            // Int.
            parameter.SqlDbType = type;
            return parameter;
        }
        #endregion

		/// <summary>
		/// Prepares text for placement between single quotes in the SQL this class builds by
		/// concatenation: each quote is doubled, so O'Neil becomes O''Neil. Null becomes an empty
		/// string, so the resulting condition compares against an empty literal.
		/// </summary>
		private static string SafeSqlValue(string value)
		{
			if (value == null) return "";
			return value.Replace("'", "''");
		}

        #region 年月日+HH:mm:ss生成主键ID
        /// <summary>
        /// 年月日+HH:mm:ss生成主键ID
        /// </summary>
        /// <param name="dataEntityCode">表名</param>
        /// <returns></returns>
        public string NewID(string dataEntityCode)
		{
			DateTime dt=DateTime.Now;
			// The month prefix is (Year - 2000) * 20 + Month, which never collides between months
			// of different years. A year offset of 12 and month 5 give 12 * 20 + 5 = 245. The
			// prefix has exactly three digits only while the offset stays between 5 and 49, and
			// the Substring(3, 6) below relies on that width.
			string yymm= ((dt.Year-2000)*20+dt.Month).ToString();	
			// IDs are compared as strings between prefix000000 and prefix999999, so only keys that
			// carry this month's prefix take part. The len filter keeps shorter codes that would
			// also sort inside that range out of MAX.
			string sql="SELECT MAX(ID) FROM "+dataEntityCode+" WHERE id>='"+yymm+"000000' and id<='"+yymm+"999999' and len(id)>=9  ";
			DataSet ds=DbAccess.Query(sql);
			DataRow dr=ds.Tables[0].Rows[0];
			// MAX over no rows yields NULL, and its DBNull text is empty, so the first key of a
			// month starts at serial 000001.
			if(dr[0].ToString()=="")
			{
				// The user ID with its leading zeros removed is appended as a suffix, so keys made
				// by different users in the same month differ. Without a user the key is just the
				// prefix and the serial.
				if(Context.UserID!=null)
					return yymm+"000001"+Context.UserID.TrimStart(new char[]{'0'});
				else
					return yymm+"000001";
			}
			else
			{
                try {
                    // Characters 3 to 8 hold the serial. A stored maximum of 2450000177 (serial
                    // 000017, user 7) gives 17, so the next key for user 7 is 245, then 000018,
                    // then 7, which is 2450000187.
                    int id=int.Parse(dr[0].ToString().Substring(3,6))+1;
                    if(Context.UserID!=null)
                         return yymm+id.ToString("000000")+Context.UserID.TrimStart(new char[]{'0'});
                    else
                        return yymm+id.ToString("000000");
                } catch {
                   
                  // Any parse or substring failure falls back to 200 followed by a hexadecimal
                  // value from GenGUID instead of a month-based key.
                  return "200" +  GenGUID();
                }
				       
			}


		}

        /// <summary>
        /// Produces a hexadecimal token from a new GUID and the clock. The shared fallback key
        /// format for NextID and NewID is 200 plus this token, and the GUID rule returns the token
        /// on its own.
        /// </summary>
        public static string GenGUID() {
            long i = 1;
            // Each of the 16 GUID bytes contributes a factor between 1 and 256. The product soon
            // exceeds the range of a long and, in the default unchecked context, wraps around
            // instead of throwing.
            foreach (byte b in Guid.NewGuid().ToByteArray())
                i *= ((int)b + 1);
            // Subtracting the current tick count and formatting with x gives lowercase
            // hexadecimal. Negative differences print as their 16-digit two's complement form.
            return string.Format("{0:x}", i - System.DateTime.Now.Ticks);
        }

        /// <summary>
        /// 年月日+HH:mm:ss生成主键ID
        /// </summary>
        /// <param name="dataEntityCode">表名</param>
        /// <returns></returns>
        public string NewIDWithConn(string dataEntityCode, string connectString)
        {
            // Uses the same month-prefixed scheme as NewID but runs its query through
            // connectString. Here Context.UserID is read without a null test and parse errors are
            // not caught, so both reach the caller.
            DateTime dt = DateTime.Now;
            string yymm = ((dt.Year - 2000) * 20 + dt.Month).ToString();
            string sql = "SELECT MAX(ID) FROM " + dataEntityCode + " WHERE id>='" + yymm + "000000' and id<='" + yymm + "999999' and len(id)>=9";
            DataSet ds = DbAccess.Query(sql, connectString);
            DataRow dr = ds.Tables[0].Rows[0];
            if (dr[0].ToString() == "")
            {
                return yymm + "000001" + Context.UserID.TrimStart(new char[] { '0' });
            }
            else
            {
                // The stored key must be at least nine characters, which the len filter
                // guarantees, so Substring(3, 6) always has enough text to read.
                int id = int.Parse(dr[0].ToString().Substring(3, 6)) + 1;
                return yymm + id.ToString("000000") + Context.UserID.TrimStart(new char[] { '0' });
            }
        }
        /// <summary>
        /// 年月日+HH:mm:ss生成主键ID
        /// </summary>
        /// <param name="dataEntityCode">表名</param>
        /// <param name="fieldcode">字段名</param>
        /// <returns></returns>
        public string NewFieldID(string dataEntityCode, string fieldcode)
        {
            // Applies NewID's month-prefixed scheme to an arbitrary column fieldcode instead of
            // ID. The column name is placed into the SQL as given.
            DateTime dt = DateTime.Now;
            string yymm = ((dt.Year - 2000) * 20 + dt.Month).ToString();
            string sql = "SELECT MAX(" + fieldcode + ") FROM " + dataEntityCode + " WHERE " + fieldcode + ">='" + yymm + "000000' and " + fieldcode + "<='" + yymm + "999999' and len(" + fieldcode + ")>=9";
            DataSet ds = DbAccess.Query(sql);
            DataRow dr = ds.Tables[0].Rows[0];
            if (dr[0].ToString() == "")
            {
                return yymm + "000001" + Context.UserID.TrimStart(new char[] { '0' });
            }
            else
            {

                int id = 0;
                // TryParse leaves id at 0 when the six characters aren't a number, so an
                // unreadable maximum restarts the serial at 000001 instead of throwing. The len
                // filter ensures the substring itself is always in range.
                int.TryParse(dr[0].ToString().Substring(3, 6),out id)  ;
                id = id + 1;
                // Context.UserID is read without a null check, so this method needs a context with
                // a user ID.
                return yymm + id.ToString("000000") + Context.UserID.TrimStart(new char[] { '0' });
            }
        }
        #endregion

		/// <summary>
		/// 根据已有ID获取下一个最大ID
		/// </summary>
		/// <param name="columnID"></param>
		/// <returns></returns>
		public string NextID(string columnID)
		{
			int id;
            try {
                // Length decides the layout. Four or six characters are read as a bare number. Any
                // other length is treated as a three-character prefix, a six-digit serial and a
                // user suffix, as produced by NewID.
                if(columnID.Length==4)
                {
                    id=int.Parse(columnID.Substring(0,4))+1;
                    // Both short forms come back as six digits, so 0012 becomes 000013 and the
                    // width grows from four to six.
                    return id.ToString("000000");
                }
                else if(columnID.Length==6)
                {
                    id=int.Parse(columnID.Substring(0,6))+1;
                    return id.ToString("000000");
                }
                else
                {
                    // For 2450000177 this reads 000017 and returns 245, 000018 and the current
                    // user's ID without leading zeros. The stored suffix is replaced, not kept.
                    id=int.Parse(columnID.Substring(3,6))+1;
                    return columnID.Substring(0,3)+id.ToString("000000")+Context.UserID.TrimStart(new char[]{'0'});
                }
            } catch {
                // Any failure falls back to a GUID-based key. That includes a null columnID, a
                // non-numeric serial or a string too short for Substring.
                return "200" + GenGUID();
            }			
		}
		/// <summary>
		/// 根据编码规则，以新增id为基础生成下一个编码
		/// </summary>
		/// <param name="columnID"></param>
		/// <param name="rule"></param>
		/// <returns></returns>
		public string NextID(string columnID,IncreaseRules rule)
		{
            // Increments an existing code locally, without a database query, following the rule's
            // layout. It is the in-memory counterpart of NewIDByRule.
            try {
                int id;
                switch (rule) {
                    case IncreaseRules.Number3:
                        id=int.Parse(columnID)+1;
                        // Number3 keeps two digits, as NewIDByRule does, so 09 becomes 10, while
                        // 99 becomes the three-character 100.
                        return id.ToString("00");
                    case IncreaseRules.Number4:
                        id=int.Parse(columnID)+1;
                        return id.ToString("0000");
                    case IncreaseRules.Number6:
                        id=int.Parse(columnID)+1;
                        return id.ToString("000000");
                    case IncreaseRules.NumericOnly:
                        id=int.Parse(columnID)+1;
                        return id.ToString();
                    // The date-based rules keep a fixed-length prefix of 4, 6 or 8 characters and
                    // increment the digits that follow. For example, ABCD0041 under YyMmSortNoX12F
                    // becomes ABCD0042.
                    case IncreaseRules.YyMmSortNoX12F:
                        id=int.Parse(columnID.Substring(4,4))+1;
                        return columnID.Substring(0,4)+id.ToString("0000");
                    case IncreaseRules.YyMmSortNoXDDD:
                        id=int.Parse(columnID.Substring(6,4))+1;
                        return columnID.Substring(0,6)+id.ToString("0000");
                    case IncreaseRules.YyMmSortNo:
                        id=int.Parse(columnID.Substring(8,4))+1;
                        return columnID.Substring(0,8)+id.ToString("0000");
                    case IncreaseRules.YyMmDDSortNo:
                        // YyMmDDSortNo reads a six-digit serial after the eight-character prefix,
                        // so the code must be at least 14 characters long. A shorter code throws
                        // and takes the GUID fallback.
                        id=int.Parse(columnID.Substring(8,6))+1;
                        return columnID.Substring(0,8)+id.ToString("000000");
                        //任意编码，由用户自己维护
                    case IncreaseRules.ManualCode:
                        // Only the last four characters are treated as the serial. If they aren't
                        // digits, TryParse gives 0 and the result ends in 0001. A non-empty code
                        // shorter than four characters throws and takes the GUID fallback.
                        if(columnID!="")
                        {
                            int.TryParse(columnID.Substring(columnID.Length-4,4),out id);
                            id=id+1;
                            return columnID.Substring(0,columnID.Length-4) + id.ToString("0000");
                        }
                        // An empty code falls through and is returned unchanged, as is any rule
                        // without a case here, such as GUID or New.
                        break;

                }
            } catch {
                return "200" +  GenGUID();
            }
            return columnID;
		}


		/// <summary>
		/// 获取当前记录下的子记录最大ID
		/// </summary>
		/// <param name="tableName">表名</param>
		/// <param name="parentID">父记录ID，当前是要新增数据的父id</param>
		/// <returns>返回ID，若ParentID为空 返回3位编码，若ParentID非空，则返回当前节点下的编码</returns>
		public string NewID(string tableName,string parentID)
		{
			string sql="";
            // A hierarchical code is a chain of three-character segments. A missing parent asks
            // for the largest top-level code of exactly three characters.
            if (string.IsNullOrEmpty(parentID))
            {
                sql = "SELECT MAX(ID) FROM " + tableName + " WHERE len(id)=3";
            }
            else
            {
                // SQL substring is 1-based, so starting at parentID.Length + 1 reads the three
                // characters right after the parent prefix.
                int rootlength = parentID.Length + 1;
                // LIKE with the parent prefix plus the exact length check keeps only direct
                // children. Grandchildren are three characters longer and are excluded.
                sql = "SELECT MAX(substring(ID," + rootlength + ",3)) FROM " + tableName + " WHERE id like '" + SafeSqlValue(parentID) + "%' and len(id)=len('" + SafeSqlValue(parentID) + "')+3";
            }
			DataSet ds=DbAccess.Query(sql);
			DataRow dr=ds.Tables[0].Rows[0];
			if(dr[0].ToString()=="")
			{
				// With no children the first child is parent plus 001. A null parentID
				// concatenates as empty, giving the top-level code 001.
				return parentID +"001";
			}
			else
			{
				// Parent 001002 with a child maximum of 005 returns 001002006. Past 999 the number
				// grows to four digits and no longer fits a three-character segment.
				int id=int.Parse(dr[0].ToString())+1;
				return parentID+id.ToString("000");
			}


		}

		/// <summary>
		/// 从数据序列中取新编码: the next six-digit number of the column (Number6), so order by id follows insertion
		/// </summary>
		public string NewIDByRule(string tableName,string columnCode)
		{
			// Passes a null column list; Number6 reads no form values.
			return NewIDByRule(tableName,columnCode,IncreaseRules.Number6,null);
		}

		/// <summary>
		/// 根据编码规则生成新编码
		/// </summary>
		/// <param name="tableName"></param>
		/// <param name="columnCode"></param>
		/// <param name="rule"></param>
		/// <returns></returns>
		public string NewIDByRule(string tableName,string columnCode,IncreaseRules rule,IList<DataColumn> list)
		{
			string sql="";
            string id = "";
			DataSet ds=null;
			DataRow dr=null;
			// Dispatches on rule. Numeric rules read a MAX from the table and increment it. Date
			// rules build a prefix from today's date and let genID supply a four-digit serial.
			// ManualCode assembles a code from stored segment rules.
			switch(rule)
			{
				case IncreaseRules.Number4:
					//数据表名 列名
					sql="SELECT MAX(" + columnCode + ") FROM "+tableName +" WHERE isnumeric(" + columnCode + ")=1 and len(" + columnCode + ")=4";
					ds=DbAccess.Query(sql);
					dr=ds.Tables[0].Rows[0];
					if(dr[0].ToString()=="")
					{
						return "0001";
					}
					else
					{
						return (int.Parse(dr[0].ToString())+1).ToString("0000");
					}
                // Number3 works on two-character codes, 01 to 99, matching NextID.
                case IncreaseRules.Number3:
					//数据表名 列名
                    sql = "SELECT MAX(" + columnCode + ") FROM " + tableName + " WHERE isnumeric(" + columnCode + ")=1 and len(" + columnCode + ")=2";
					ds=DbAccess.Query(sql);
					dr=ds.Tables[0].Rows[0];
					if(dr[0].ToString()=="")
					{
						return "01";
					}
					else
					{
						return (int.Parse(dr[0].ToString())+1).ToString("00");
					}
                case IncreaseRules.Number6:
					//数据表名 列名
                    sql = "SELECT MAX(" + columnCode + ") FROM " + tableName + " WHERE isnumeric(" + columnCode + ")=1 and len(" + columnCode + ")=6";
					ds=DbAccess.Query(sql);
					dr=ds.Tables[0].Rows[0];
					if(dr[0].ToString()=="")
					{
						return "000001";
					}
					else
					{
						return (int.Parse(dr[0].ToString())+1).ToString("000000");
					}
                case IncreaseRules.NumericOnly:
                    // The cast makes MAX numeric rather than textual, so 10 beats 9. int.Parse
                    // then needs the result to print as a plain integer within int range.
                    sql = "SELECT MAX(cast(" + columnCode + " as numeric)) FROM " + tableName + " WHERE isnumeric(" + columnCode + ")=1 ";
					ds=DbAccess.Query(sql);
					dr=ds.Tables[0].Rows[0];
					if(dr[0].ToString()=="")
					{
						return "1";
					}
					else
					{
						return (int.Parse(dr[0].ToString())+1).ToString();
					}

				case IncreaseRules.YyMmSortNo:
					DateTime dt=DateTime.Now; 
					// The prefix is the year, a two-digit month and a two-digit day, eight
					// characters in all. genID's condition limits MAX to this prefix followed by
					// 0000 through 9999, so the first code of a day is the prefix plus 0001.
					string yymm= dt.Year.ToString()+dt.Month.ToString("00")+dt.Day.ToString("00") ;
					return yymm + genID(tableName,columnCode,columnCode+">='" + yymm +  "0000' and " + columnCode + "<='" + yymm  +  "9999'");
                case IncreaseRules.YyMmDDSortNo:
					DateTime dt1=DateTime.Now; 
					string ddd= dt1.Year.ToString()+dt1.Month.ToString("00")+dt1.Day.ToString("00") ;
					// genID returns four digits, so PadLeft(6) adds two zeros and the code ends in
					// a six-digit serial. The range filter admits six digits after the prefix, but
					// genID reads only the last four of the maximum.
					return  ddd + genID(tableName,columnCode,columnCode+">='" + ddd +  "000000' and " + columnCode + "<='" + ddd  +  "999999'").PadLeft(6,'0');
				case IncreaseRules.YyMmSortNoXDDD:
					DateTime dt2=DateTime.Now ;
					// YyMmSortNoXDDD uses a six-character year-and-month prefix and a four-digit
					// serial.
					string yymm2= dt2.Year.ToString()+dt2.Month.ToString("00");
					return yymm2 + genID(tableName,columnCode,columnCode+">='" + yymm2 +  "0000' and " + columnCode + "<='" + yymm2  +  "9999'");
				case IncreaseRules.YyMmSortNoX12F:
					DateTime dt3=DateTime.Now ;
					// YyMmSortNoX12F uses the year alone as the prefix, so the serial runs across
					// the whole year.
					string yymm3= dt3.Year.ToString();
					return yymm3 + genID(tableName,columnCode,columnCode+">='" + yymm3 +  "0000' and " + columnCode + "<='" + yymm3  +  "9999'");
				// GUID and New ignore columnCode. New goes through NewID on the table's ID column
				// and therefore depends on Context.
				case IncreaseRules.GUID:
					return GenGUID();
				case IncreaseRules.New:
					return NewID(tableName);
				case IncreaseRules.ManualCode:
					 
					// Loads the segment rules stored for this table and column. An empty or
					// missing rule list returns a fixed message string in place of a code, so
					// callers receive text that isn't a code.
					DataColumnManager dcm=new DataColumnManager();
					IList<DataColumnCodeRule> rulelist=dcm.GetCodeRule(tableName,columnCode);
					if(rulelist==null || rulelist.Count==0)
						return "自动编号规则未设置";
					string allID="";
					DataColumnCodeRule RuleLastNum=null; //rule definition,identify the latest number
					string newID="";
					foreach(DataColumnCodeRule rule1 in rulelist)
					{
						// For a FormValue segment, SegValue names a column in list, and the
						// matching column's value replaces it. This overwrites SegValue on the
						// rule object returned by GetCodeRule.
						if(rule1.SegType==CodeSegType.FormValue && list!=null)
						{
							foreach( DataColumn col1 in list)
							{
								if(col1.Name==rule1.SegValue)
								{
									// Date columns are reformatted with the rule's DateFormat. An
									// unparsable date leaves DateTime.MinValue, and that value is
									// formatted instead.
									if(col1.DataType==DataTypes.DateTimeType && col1.Value!=null && col1.Value.ToString()!="")
									{
										DateTime dt5;
										DateTime.TryParse(col1.Value.ToString(),out dt5);
										rule1.SegValue=dt5.ToString(rule1.DateFormat);
									}
                                    else if (col1.Value != null) rule1.SegValue = col1.Value.ToString();
									// Shorter values are padded to SegLength with the first
									// character of FillChar, on the side FillType names. Longer
									// values are kept whole, not cut.
									if(rule1.SegLength>rule1.SegValue.Length)//need padding
									{
										if(rule1.FillType==CodeFillType.Left && rule1.FillChar!="")
										{
											rule1.SegValue =rule1.SegValue.PadLeft(rule1.SegLength,rule1.FillChar.ToCharArray()[0]);
										}

										if(rule1.FillType==CodeFillType.Right && rule1.FillChar!="")
										{
											rule1.SegValue =rule1.SegValue.PadRight(rule1.SegLength,rule1.FillChar.ToCharArray()[0]);
										}
									}
								}
							}
						
						}
						// Context segments swap placeholder words for the current date, user,
						// organisation or role through GetContextValue.
						if(rule1.SegType==CodeSegType.Context)
						{
							rule1.SegValue=GetContextValue(rule1.SegValue,rule1.DateFormat);
						}
						// The separator is added to SegValue before the branch, but a serial
						// segment contributes only underscores to allID, so its separator is not
						// part of the pattern.
						rule1.SegValue += rule1.Separator;
						// Segments with SerialNoBy true are added as literal text. The others
						// become SegLength underscores, which LIKE treats as one-character
						// wildcards, and the last such segment is the one that gets incremented.
						if(rule1.SerialNoBy==true) //是否流水号，流水号放后面单独处理
						{
							allID+=rule1.SegValue;
						}
						else
						{
							allID+=RepeatString("_",rule1.SegLength);
							RuleLastNum=rule1; //isolate the latest rule definition  
						}

					}
                    // The pattern matches existing codes with the same literal parts and any
                    // characters in the serial places. For example, AB-____ matches AB-0012.
                    sql = "SELECT MAX(" + columnCode + ") FROM " + tableName + " WHERE " + columnCode + " like '" + SafeSqlValue(allID) + "'";
					ds=DbAccess.Query(sql);
					dr = ds.Tables[0].Rows[0];
					if(RuleLastNum!=null)
					{
						// No match starts the serial at 1, left-padded with zeros to SegLength, so
						// a length of 4 gives 0001.
						if(dr[0].ToString()=="" && RuleLastNum.SegLength>0)
						{
							newID = RepeatString("0",RuleLastNum.SegLength-1) + "1";
						}
						else
						{
                            try
                            {
                                // The last SegLength characters of the maximum are incremented and
                                // zero-padded, so AB-0012 gives 0013. A parse failure is swallowed
                                // and leaves newID empty.
                                newID = (int.Parse(dr[0].ToString().Substring(dr[0].ToString().Length - RuleLastNum.SegLength)) + 1).ToString(RepeatString("0", RuleLastNum.SegLength));
                            }
                            catch
                            {
                            }
						}
						
					}
                // Without any serial segment, the literal parts form the whole code and the query
                // result is not used.
                if (RuleLastNum == null) return allID;
                    // The last SegLength characters of allID are cut and replaced by newID, so the
                    // serial placeholder has to be the final part of allID. AB-____ with 0013
                    // returns AB-0013.
                    return allID.Substring(0,allID.Length-RuleLastNum.SegLength)+ newID;

			}

			// Rules without a case here return an empty string.
			return id;
		}

        public string NewDocCode(string tableName, string columnCode, IncreaseRules rule, IList<DataColumn> list)
		{
			string sql="";
            string id = "";
			DataSet ds=null;
			DataRow dr=null;
            switch (rule)
            {
				case IncreaseRules.Number4:
                        // plis carries only the output parameter and is passed to ExecSP by ref,
                        // so its first element holds @DocCode after the call. The inputs travel
                        // separately in parameters.
                        List<IDbDataParameter> plis = new List<IDbDataParameter>();
                        IDbDataParameter param = new SqlParameter("@DocCode", SqlDbType.VarChar, 200);
                        param.Direction = ParameterDirection.Output;
                        plis.Add(param);

                        List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                        param  = CreateDataParameter("@TableName", tableName);
                        parameters.Add(param);
                        param = CreateDataParameter("@ColumnName", columnCode);
                        parameters.Add(param);
                        param = CreateDataParameter("@FixPre", "");
                        parameters.Add(param);
                        // Number4 sends no prefix and a four-digit serial length. @SerialLength
                        // goes as Int, while table, column and prefix go as VarChar.
                        param = CreateDataParameter("@SerialLength", 4,SqlDbType.Int);
                        parameters.Add(param);
                       
                        DbAccess.ExecSP("NewDocCode", parameters,ref plis);
                        return plis[0].Value.ToString();
                case IncreaseRules.Number3:
					//数据表名 列名
                        List<IDbDataParameter> plis3 = new List<IDbDataParameter>();
                        IDbDataParameter param3 = new SqlParameter("@DocCode", SqlDbType.VarChar, 200);
                        param3.Direction = ParameterDirection.Output;
                        plis3.Add(param3);
                        
                        List<IDbDataParameter> parameters3 = new List<IDbDataParameter>();
                        param3 = CreateDataParameter("@TableName", tableName);
                        parameters3.Add(param3);
                        param3 = CreateDataParameter("@ColumnName", columnCode);
                        parameters3.Add(param3);
                        param3 = CreateDataParameter("@FixPre", "");
                        parameters3.Add(param3);
                        // Number3 asks the procedure for a two-digit serial, matching the
                        // two-character codes of NewIDByRule.
                        param3 = CreateDataParameter("@SerialLength", 2,SqlDbType.Int);
                        parameters3.Add(param3);
                       
                        DbAccess.ExecSP("NewDocCode", parameters3,ref plis3);
                        return plis3[0].Value.ToString();
                case IncreaseRules.Number6:
                    //数据表名 列名
                        List<IDbDataParameter> plis4 = new List<IDbDataParameter>();
                        IDbDataParameter param4 = new SqlParameter("@DocCode", SqlDbType.VarChar, 200);
                        param4.Direction = ParameterDirection.Output;
                        plis4.Add(param4);

                        List<IDbDataParameter> parameters4 = new List<IDbDataParameter>();
                        param4 = CreateDataParameter("@TableName", tableName);
                        parameters4.Add(param4);
                        param4 = CreateDataParameter("@ColumnName", columnCode);
                        parameters4.Add(param4);
                        param4 = CreateDataParameter("@FixPre", "");
                        parameters4.Add(param4);
                        // Number6 asks for a six-digit serial with no prefix.
                        param4 = CreateDataParameter("@SerialLength", 6,SqlDbType.Int);
                        parameters4.Add(param4);
                       
                        DbAccess.ExecSP("NewDocCode", parameters4,ref plis4);
                        return plis4[0].Value.ToString();
                case IncreaseRules.NumericOnly:
                    // NumericOnly still reads MAX directly instead of calling the procedure, so it
                    // behaves exactly as in NewIDByRule.
                    sql = "SELECT MAX(cast(" + columnCode + " as numeric)) FROM " + tableName + " WHERE isnumeric(" + columnCode + ")=1 ";
					ds=DbAccess.Query(sql);
					dr=ds.Tables[0].Rows[0];
					if(dr[0].ToString()=="")
					{
						return "1";
					}
					else
					{
						return (int.Parse(dr[0].ToString())+1).ToString();
					}

				case IncreaseRules.YyMmSortNo:
					DateTime dt=DateTime.Now; 
					// The prefix is the year, a two-digit month and a two-digit day; the procedure
					// adds a four-digit serial.
					string yymm= dt.Year.ToString()+dt.Month.ToString("00")+dt.Day.ToString("00") ;
                    List<IDbDataParameter> plis5 = new List<IDbDataParameter>();
                    IDbDataParameter param5 = new SqlParameter("@DocCode", SqlDbType.VarChar, 200);
                    param5.Direction = ParameterDirection.Output;
                    plis5.Add(param5);

                    List<IDbDataParameter> parameters5 = new List<IDbDataParameter>();
                    param5 = CreateDataParameter("@TableName", tableName);
                    parameters5.Add(param5);
                    param5 = CreateDataParameter("@ColumnName", columnCode);
                    parameters5.Add(param5);
                    param5 = CreateDataParameter("@FixPre", yymm);
                    parameters5.Add(param5);
                    param5 = CreateDataParameter("@SerialLength", 4,SqlDbType.Int);
                    parameters5.Add(param5);

                    DbAccess.ExecSP("NewDocCode", parameters5, ref plis5);
                    return plis5[0].Value.ToString();
				case IncreaseRules.YyMmDDSortNo:
					DateTime dt1=DateTime.Now; 
					string ddd= dt1.Year.ToString()+dt1.Month.ToString("00")+dt1.Day.ToString("00") ;
                    List<IDbDataParameter> plis6 = new List<IDbDataParameter>();
                    IDbDataParameter param6 = new SqlParameter("@DocCode", SqlDbType.VarChar, 200);
                    param6.Direction = ParameterDirection.Output;
                    plis6.Add(param6);

                    List<IDbDataParameter> parameters6 = new List<IDbDataParameter>();
                    param6 = CreateDataParameter("@TableName", tableName);
                    parameters6.Add(param6);
                    param6 = CreateDataParameter("@ColumnName", columnCode);
                    parameters6.Add(param6);
                    param6 = CreateDataParameter("@FixPre", ddd);
                    parameters6.Add(param6);
                    // Uses the same eight-character date prefix as YyMmSortNo, with a six-digit
                    // serial.
                    param6 = CreateDataParameter("@SerialLength", 6,SqlDbType.Int);
                    parameters6.Add(param6);

                    DbAccess.ExecSP("NewDocCode", parameters6, ref plis6);
                    return plis6[0].Value.ToString();
				case IncreaseRules.YyMmSortNoXDDD:
					DateTime dt2=DateTime.Now ;
					// The prefix is the year and a two-digit month, with a four-digit serial.
					string yymm2= dt2.Year.ToString()+dt2.Month.ToString("00");
                    List<IDbDataParameter> plis7 = new List<IDbDataParameter>();
                    IDbDataParameter param7 = new SqlParameter("@DocCode", SqlDbType.VarChar, 200);
                    param7.Direction = ParameterDirection.Output;
                    plis7.Add(param7);

                    List<IDbDataParameter> parameters7 = new List<IDbDataParameter>();
                    param7 = CreateDataParameter("@TableName", tableName);
                    parameters7.Add(param7);
                    param7 = CreateDataParameter("@ColumnName", columnCode);
                    parameters7.Add(param7);
                    param7 = CreateDataParameter("@FixPre", yymm2);
                    parameters7.Add(param7);
                    param7 = CreateDataParameter("@SerialLength", 4,SqlDbType.Int);
                    parameters7.Add(param7);

                    DbAccess.ExecSP("NewDocCode", parameters7, ref plis7);
                    return plis7[0].Value.ToString();
				case IncreaseRules.YyMmSortNoX12F:
					DateTime dt3=DateTime.Now ;
					// The prefix is the year alone, with a four-digit serial.
					string yymm3= dt3.Year.ToString();
                    List<IDbDataParameter> plis8 = new List<IDbDataParameter>();
                    IDbDataParameter param8 = new SqlParameter("@DocCode", SqlDbType.VarChar, 200);
                    param8.Direction = ParameterDirection.Output;
                    plis8.Add(param8);

                    List<IDbDataParameter> parameters8 = new List<IDbDataParameter>();
                    param8 = CreateDataParameter("@TableName", tableName);
                    parameters8.Add(param8);
                    param8 = CreateDataParameter("@ColumnName", columnCode);
                    parameters8.Add(param8);
                    param8 = CreateDataParameter("@FixPre", yymm3);
                    parameters8.Add(param8);
                    param8 = CreateDataParameter("@SerialLength", 4,SqlDbType.Int);
                    parameters8.Add(param8);

                    DbAccess.ExecSP("NewDocCode", parameters8, ref plis8);
                    return plis8[0].Value.ToString();
				case IncreaseRules.ManualCode:
					 
					// Segments are resolved as in NewIDByRule. An empty rule list again returns
					// the message string instead of calling the procedure.
					DataColumnManager dcm=new DataColumnManager();
					IList<DataColumnCodeRule> rulelist1=dcm.GetCodeRule(tableName,columnCode);
                    if (rulelist1 == null || rulelist1.Count == 0)
						return "自动编号规则未设置";
					string allID="";
					DataColumnCodeRule RuleLastNum=null; //rule definition,identify the latest number
					foreach(DataColumnCodeRule rule1 in rulelist1)
					{
						if(rule1.SegType==CodeSegType.FormValue && list!=null)
						{
							foreach( DataColumn col1 in list)
							{
								if(col1.Name==rule1.SegValue)
								{
									if(col1.DataType==DataTypes.DateTimeType && col1.Value!=null && col1.Value.ToString()!="")
									{
										DateTime dt5;
										DateTime.TryParse(col1.Value.ToString(),out dt5);
										rule1.SegValue=dt5.ToString(rule1.DateFormat);
									}
                                    else if (col1.Value != null) rule1.SegValue = col1.Value.ToString();
                                    if (rule1.SegLength > rule1.SegValue.Length && rule1.FillChar != "")//need padding
									{
										if(rule1.FillType==CodeFillType.Left)
										{
											rule1.SegValue =rule1.SegValue.PadLeft(rule1.SegLength,rule1.FillChar.ToCharArray()[0]);
										}

										if(rule1.FillType==CodeFillType.Right)
										{
											rule1.SegValue =rule1.SegValue.PadRight(rule1.SegLength,rule1.FillChar.ToCharArray()[0]);
										}
									}
								}
							}
						
						}
						if(rule1.SegType==CodeSegType.Context)
						{
							rule1.SegValue=GetContextValue(rule1.SegValue,rule1.DateFormat);
						}
						rule1.SegValue += rule1.Separator;
						// Unlike NewIDByRule, serial segments add no underscores here. allID holds
						// only the literal segments, joined in order, and becomes @FixPre for the
						// procedure.
						if(rule1.SerialNoBy==true) //是否流水号，流水号放后面单独处理
						{
							allID+=rule1.SegValue;
						}
						else
						{
							RuleLastNum=rule1; 
						}

					}
                    List<IDbDataParameter> plis9 = new List<IDbDataParameter>();
                    IDbDataParameter param9 = new SqlParameter("@DocCode", SqlDbType.VarChar, 200);
                    param9.Direction = ParameterDirection.Output;
                    plis9.Add(param9);

                    List<IDbDataParameter> parameters9 = new List<IDbDataParameter>();
                    param9 = CreateDataParameter("@TableName", tableName);
                    parameters9.Add(param9);
                    param9 = CreateDataParameter("@ColumnName", columnCode);
                    parameters9.Add(param9);
                    param9 = CreateDataParameter("@FixPre", allID);
                    parameters9.Add(param9);
                    // The serial length comes from the last serial segment, or defaults to 4 when
                    // every segment is literal.
                    if(RuleLastNum != null)
                        param9 = CreateDataParameter("@SerialLength", RuleLastNum.SegLength,SqlDbType.Int);
                    else
                        param9 = CreateDataParameter("@SerialLength", 4,SqlDbType.Int);
                    parameters9.Add(param9);

                    DbAccess.ExecSP("NewDocCode", parameters9, ref plis9);
                    return plis9[0].Value.ToString();

			}

			// GUID and New have no case here and yield an empty string.
			return id;
		}

        /// <summary>
        /// Mirrors NewDocCode rule by rule but calls the GetDocCode stored procedure with the same
        /// four inputs. In ManualCode it can also replace a segment with a value fetched through a
        /// column's related entity.
        /// </summary>
        public string GetDocCode(string tableName, string columnCode, IncreaseRules rule, IList<DataColumn> list)
        {
            string sql = "";
            string id = "";
            DataSet ds = null;
            DataRow dr = null;
            switch (rule)
            {
                case IncreaseRules.Number4:
                    List<IDbDataParameter> plis = new List<IDbDataParameter>();
                    IDbDataParameter param = new SqlParameter("@DocCode", SqlDbType.VarChar, 200);
                    param.Direction = ParameterDirection.Output;
                    plis.Add(param);

                    List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                    param = CreateDataParameter("@TableName", tableName);
                    parameters.Add(param);
                    param = CreateDataParameter("@ColumnName", columnCode);
                    parameters.Add(param);
                    param = CreateDataParameter("@FixPre", "");
                    parameters.Add(param);
                    param = CreateDataParameter("@SerialLength", 4, SqlDbType.Int);
                    parameters.Add(param);

                    // Same prefix and length as NewDocCode's Number4 case; only the procedure name
                    // differs.
                    DbAccess.ExecSP("GetDocCode", parameters, ref plis);
                    return plis[0].Value.ToString();
                case IncreaseRules.Number3:
                    //数据表名 列名
                    List<IDbDataParameter> plis3 = new List<IDbDataParameter>();
                    IDbDataParameter param3 = new SqlParameter("@DocCode", SqlDbType.VarChar, 200);
                    param3.Direction = ParameterDirection.Output;
                    plis3.Add(param3);
                    
                    List<IDbDataParameter> parameters3 = new List<IDbDataParameter>();
                    param3 = CreateDataParameter("@TableName", tableName);
                    parameters3.Add(param3);
                    param3 = CreateDataParameter("@ColumnName", columnCode);
                    parameters3.Add(param3);
                    param3 = CreateDataParameter("@FixPre", "");
                    parameters3.Add(param3);
                    param3 = CreateDataParameter("@SerialLength", 2,SqlDbType.Int);
                    parameters3.Add(param3);
                       
                    DbAccess.ExecSP("GetDocCode", parameters3,ref plis3);
                    return plis3[0].Value.ToString();
                case IncreaseRules.Number6:
                    //数据表名 列名
                    List<IDbDataParameter> plis4 = new List<IDbDataParameter>();
                    IDbDataParameter param4 = new SqlParameter("@DocCode", SqlDbType.VarChar, 200);
                    param4.Direction = ParameterDirection.Output;
                    plis4.Add(param4);

                    List<IDbDataParameter> parameters4 = new List<IDbDataParameter>();
                    param4 = CreateDataParameter("@TableName", tableName);
                    parameters4.Add(param4);
                    param4 = CreateDataParameter("@ColumnName", columnCode);
                    parameters4.Add(param4);
                    param4 = CreateDataParameter("@FixPre", "");
                    parameters4.Add(param4);
                    param4 = CreateDataParameter("@SerialLength", 6,SqlDbType.Int);
                    parameters4.Add(param4);
                       
                    DbAccess.ExecSP("GetDocCode", parameters4,ref plis4);
                    return plis4[0].Value.ToString();
                // NumericOnly doesn't use the procedure, so this branch matches NewDocCode and
                // NewIDByRule.
                case IncreaseRules.NumericOnly:
                    sql = "SELECT MAX(cast(" + columnCode + " as numeric)) FROM " + tableName + " WHERE isnumeric(" + columnCode + ")=1 ";
                    ds = DbAccess.Query(sql);
                    dr = ds.Tables[0].Rows[0];
                    if (dr[0].ToString() == "")
                    {
                        return "1";
                    }
                    else
                    {
                        return (int.Parse(dr[0].ToString()) + 1).ToString();
                    }

                case IncreaseRules.YyMmSortNo:
                    DateTime dt = DateTime.Now;
                    string yymm = dt.Year.ToString() + dt.Month.ToString("00") + dt.Day.ToString("00");
                    List<IDbDataParameter> plis5 = new List<IDbDataParameter>();
                    IDbDataParameter param5 = new SqlParameter("@DocCode", SqlDbType.VarChar, 200);
                    param5.Direction = ParameterDirection.Output;
                    plis5.Add(param5);

                    List<IDbDataParameter> parameters5 = new List<IDbDataParameter>();
                    param5 = CreateDataParameter("@TableName", tableName);
                    parameters5.Add(param5);
                    param5 = CreateDataParameter("@ColumnName", columnCode);
                    parameters5.Add(param5);
                    param5 = CreateDataParameter("@FixPre", yymm);
                    parameters5.Add(param5);
                    param5 = CreateDataParameter("@SerialLength", 4, SqlDbType.Int);
                    parameters5.Add(param5);

                    DbAccess.ExecSP("GetDocCode", parameters5, ref plis5);
                    return plis5[0].Value.ToString();
                case IncreaseRules.YyMmDDSortNo:
                    DateTime dt1 = DateTime.Now;
                    string ddd = dt1.Year.ToString() + dt1.Month.ToString("00") + dt1.Day.ToString("00");
                    List<IDbDataParameter> plis6 = new List<IDbDataParameter>();
                    IDbDataParameter param6 = new SqlParameter("@DocCode", SqlDbType.VarChar, 200);
                    param6.Direction = ParameterDirection.Output;
                    plis6.Add(param6);

                    List<IDbDataParameter> parameters6 = new List<IDbDataParameter>();
                    param6 = CreateDataParameter("@TableName", tableName);
                    parameters6.Add(param6);
                    param6 = CreateDataParameter("@ColumnName", columnCode);
                    parameters6.Add(param6);
                    param6 = CreateDataParameter("@FixPre", ddd);
                    parameters6.Add(param6);
                    param6 = CreateDataParameter("@SerialLength", 6, SqlDbType.Int);
                    parameters6.Add(param6);

                    DbAccess.ExecSP("GetDocCode", parameters6, ref plis6);
                    return plis6[0].Value.ToString();
                case IncreaseRules.YyMmSortNoXDDD:
                    DateTime dt2 = DateTime.Now;
                    string yymm2 = dt2.Year.ToString() + dt2.Month.ToString("00");
                    List<IDbDataParameter> plis7 = new List<IDbDataParameter>();
                    IDbDataParameter param7 = new SqlParameter("@DocCode", SqlDbType.VarChar, 200);
                    param7.Direction = ParameterDirection.Output;
                    plis7.Add(param7);

                    List<IDbDataParameter> parameters7 = new List<IDbDataParameter>();
                    param7 = CreateDataParameter("@TableName", tableName);
                    parameters7.Add(param7);
                    param7 = CreateDataParameter("@ColumnName", columnCode);
                    parameters7.Add(param7);
                    param7 = CreateDataParameter("@FixPre", yymm2);
                    parameters7.Add(param7);
                    param7 = CreateDataParameter("@SerialLength", 4, SqlDbType.Int);
                    parameters7.Add(param7);

                    DbAccess.ExecSP("GetDocCode", parameters7, ref plis7);
                    return plis7[0].Value.ToString();
                case IncreaseRules.YyMmSortNoX12F:
                    DateTime dt3 = DateTime.Now;
                    string yymm3 = dt3.Year.ToString();
                    List<IDbDataParameter> plis8 = new List<IDbDataParameter>();
                    IDbDataParameter param8 = new SqlParameter("@DocCode", SqlDbType.VarChar, 200);
                    param8.Direction = ParameterDirection.Output;
                    plis8.Add(param8);

                    List<IDbDataParameter> parameters8 = new List<IDbDataParameter>();
                    param8 = CreateDataParameter("@TableName", tableName);
                    parameters8.Add(param8);
                    param8 = CreateDataParameter("@ColumnName", columnCode);
                    parameters8.Add(param8);
                    param8 = CreateDataParameter("@FixPre", yymm3);
                    parameters8.Add(param8);
                    param8 = CreateDataParameter("@SerialLength", 4, SqlDbType.Int);
                    parameters8.Add(param8);

                    DbAccess.ExecSP("GetDocCode", parameters8, ref plis8);
                    return plis8[0].Value.ToString();
                case IncreaseRules.ManualCode:
                    // Loads the rules and builds the literal prefix as NewDocCode does, with one
                    // extra lookup step per column.
                    DataColumnManager dcm = new DataColumnManager();
                    IList<DataColumnCodeRule> rulelist1 = dcm.GetCodeRule(tableName, columnCode);
                    if (rulelist1 == null || rulelist1.Count == 0)
                        return "自动编号规则未设置";
                    string allID = "";
                    DataColumnCodeRule RuleLastNum = null; //rule definition,identify the latest number
                    foreach (DataColumnCodeRule rule1 in rulelist1)
                    {
                        if (rule1.SegType == CodeSegType.FormValue && list != null)
                        {
                            foreach (DataColumn col1 in list)
                            {
                                if (col1.Name == rule1.SegValue)
                                {
                                    if (col1.DataType == DataTypes.DateTimeType && col1.Value != null && col1.Value.ToString() != "")
                                    {
                                        DateTime dt5;
                                        DateTime.TryParse(col1.Value.ToString(), out dt5);
                                        rule1.SegValue = dt5.ToString(rule1.DateFormat);
                                    }
                                    else if (col1.Value != null) rule1.SegValue = col1.Value.ToString();
                                    if (rule1.SegLength > rule1.SegValue.Length && rule1.FillChar != "")//need padding
                                    {
                                        if (rule1.FillType == CodeFillType.Left)
                                        {
                                            rule1.SegValue = rule1.SegValue.PadLeft(rule1.SegLength, rule1.FillChar.ToCharArray()[0]);
                                        }

                                        if (rule1.FillType == CodeFillType.Right)
                                        {
                                            rule1.SegValue = rule1.SegValue.PadRight(rule1.SegLength, rule1.FillChar.ToCharArray()[0]);
                                        }
                                    }
                                }
                                // This check runs for every column in list, not only the one
                                // matched by name. A SegValue containing the column name followed
                                // by a dot has the text after that dot looked up as a column of
                                // col1.RsEntityName. The segment then becomes GetColumnValue's
                                // result for col1's value, or empty when that result is null.
                                if (rule1.SegValue.Contains(col1.Name + "."))
                                {
                                    BizInstance bi = new BizInstance();
                                    DataColumn dcFormColumn = dcm.GetByName(col1.RsEntityName, rule1.SegValue.Replace(col1.Name + ".", ""));
                                    rule1.SegValue = SqlCommon.GetString(bi.GetColumnValue(col1.RsEntity, dcFormColumn.ID, col1.RsColumn, SqlCommon.GetString(col1.Value)));
                                }
                            }

                        }
                        if (rule1.SegType == CodeSegType.Context)
                        {
                            rule1.SegValue = GetContextValue(rule1.SegValue, rule1.DateFormat);
                        }
                        rule1.SegValue += rule1.Separator;
                        if (rule1.SerialNoBy == true) //是否流水号，流水号放后面单独处理
                        {
                            allID += rule1.SegValue;
                        }
                        else
                        {
                            RuleLastNum = rule1;
                        }

                    }
                    List<IDbDataParameter> plis9 = new List<IDbDataParameter>();
                    IDbDataParameter param9 = new SqlParameter("@DocCode", SqlDbType.VarChar, 200);
                    param9.Direction = ParameterDirection.Output;
                    plis9.Add(param9);

                    List<IDbDataParameter> parameters9 = new List<IDbDataParameter>();
                    param9 = CreateDataParameter("@TableName", tableName);
                    parameters9.Add(param9);
                    param9 = CreateDataParameter("@ColumnName", columnCode);
                    parameters9.Add(param9);
                    param9 = CreateDataParameter("@FixPre", allID);
                    parameters9.Add(param9);
                    // The serial length comes from the last serial segment, or is 4 if there is
                    // none.
                    if (RuleLastNum != null)
                        param9 = CreateDataParameter("@SerialLength", RuleLastNum.SegLength, SqlDbType.Int);
                    else
                        param9 = CreateDataParameter("@SerialLength", 4, SqlDbType.Int);
                    parameters9.Add(param9);

                    DbAccess.ExecSP("GetDocCode", parameters9, ref plis9);
                    return plis9[0].Value.ToString();

            }

            return id;
        }

        /// <summary>
        /// 根据编码规则生成新编码
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="columnCode"></param>
        /// <param name="preFix"></param>
        /// <param name="serialLength"></param>
        /// <returns></returns>
        public string NewDocCode(string tableName, string columnCode, string preFix, int serialLength)
        {
                        //数据表名 列名
                        List<IDbDataParameter> plis = new List<IDbDataParameter>();
                        // Calls the NewDocCode procedure directly with a prefix and serial length
                        // chosen by the caller. No rule lookup or Context is involved.
                        IDbDataParameter param = new SqlParameter("@DocCode", SqlDbType.VarChar, 200);
                        param.Direction = ParameterDirection.Output;
                        plis.Add(param);

                        List<IDbDataParameter> parameters = new List<IDbDataParameter>();
                        param = CreateDataParameter("@TableName", tableName);
                        parameters.Add(param);
                        param = CreateDataParameter("@ColumnName", columnCode);
                        parameters.Add(param);
                        param = CreateDataParameter("@FixPre", preFix);
                        parameters.Add(param);
                        param = CreateDataParameter("@SerialLength", serialLength, SqlDbType.Int);
                        parameters.Add(param);

                        DbAccess.ExecSP("NewDocCode", parameters, ref plis);
                        // The first element of plis is the @DocCode output parameter, filled by
                        // ExecSP.
                        return plis[0].Value.ToString();
        }


      
      
        /// <summary>
        /// 根据编码规则生成新编码
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="columnCode"></param>
        /// <param name="rule"></param>
        /// <returns></returns>
        public string NewIDByRule(string tableName, string columnCode, IncreaseRules rule, IList<DataColumn> list, string connectString)
        {
            // Same as the four-argument NewIDByRule, except that every query runs against
            // connectString. GUID and New are not handled and return an empty string.
            string sql = "";
            string id = "";
            DataSet ds=null;
            DataRow dr = null;
            switch (rule)
            {
                case IncreaseRules.Number4:
                    //数据表名 列名
                    sql = "SELECT MAX(" + columnCode + ") FROM " + tableName + " WHERE isnumeric(" + columnCode + ")=1 and len(" + columnCode + ")=4";
                    ds=DbAccess.Query(sql, connectString);
					dr = ds.Tables[0].Rows[0];
					if(dr[0].ToString()=="")
					{
						return "0001";
					}
					else
					{
						return (int.Parse(dr[0].ToString())+1).ToString("0000");
					}

                case IncreaseRules.Number3:
                    //数据表名 列名
                    sql = "SELECT MAX(" + columnCode + ") FROM " + tableName + " WHERE isnumeric(" + columnCode + ")=1 and len(" + columnCode + ")=2";
                    ds=DbAccess.Query(sql, connectString);
					dr = ds.Tables[0].Rows[0];
					if(dr[0].ToString()=="")
					{
						return "01";
					}
					else
					{
						return (int.Parse(dr[0].ToString())+1).ToString("00");
					}
                case IncreaseRules.Number6:
                    //数据表名 列名
                    sql = "SELECT MAX(" + columnCode + ") FROM " + tableName + " WHERE isnumeric(" + columnCode + ")=1 and len(" + columnCode + ")=6";
                    ds=DbAccess.Query(sql, connectString);
					dr=ds.Tables[0].Rows[0];
					if(dr[0].ToString()=="")
					{
						return "000001";
					}
					else
					{
						return (int.Parse(dr[0].ToString())+1).ToString("000000");
					}
                case IncreaseRules.NumericOnly:
                    sql = "SELECT MAX(cast(" + columnCode + " as numeric)) FROM " + tableName + " WHERE isnumeric(" + columnCode + ")=1 ";
                    ds=DbAccess.Query(sql, connectString);
					dr=ds.Tables[0].Rows[0];
					if(dr[0].ToString()=="")
					{
						return "1";
					}
					else
					{
						return (int.Parse(dr[0].ToString())+1).ToString();
					}

                case IncreaseRules.YyMmSortNo:
					DateTime dt=DateTime.Now; 
					string yymm= dt.Year.ToString()+dt.Month.ToString("00")+ dt.Day.ToString("00") ;
                    // Uses the genID overload that takes a connection string. That overload has no
                    // fallback parse, so a maximum whose last four characters aren't digits
                    // throws.
                    return yymm + genID(tableName, columnCode, columnCode + ">='" + yymm + "0000' and " + columnCode + "<='" + yymm + "9999'", connectString);

                case IncreaseRules.YyMmDDSortNo:
					DateTime dt1=DateTime.Now; 
					string ddd= dt1.Year.ToString()+dt1.Month.ToString("00")+dt1.Day.ToString("00") ;
                    // As in the other overload, a four-digit serial is left-padded to six.
                    return ddd + genID(tableName, columnCode, columnCode + ">='" + ddd + "000000' and " + columnCode + "<='" + ddd + "999999'", connectString).PadLeft(6, '0');
                

                case IncreaseRules.YyMmSortNoXDDD:
					DateTime dt2=DateTime.Now ;
					string yymm2= dt2.Year.ToString()+dt2.Month.ToString("00");
                    return yymm2 + genID(tableName, columnCode, columnCode + ">='" + yymm2 + "0000' and " + columnCode + "<='" + yymm2 + "9999'", connectString);
                

                case IncreaseRules.YyMmSortNoX12F:
					DateTime dt3=DateTime.Now ;
                    string yymm3 = dt3.Year.ToString();
                    return yymm3 + genID(tableName, columnCode, columnCode + ">='" + yymm3 + "0000' and " + columnCode + "<='" + yymm3 + "9999'", connectString);
                

                case IncreaseRules.ManualCode:
					DataColumnManager dcm=new DataColumnManager();
					IList<DataColumnCodeRule> rulelist=dcm.GetCodeRule(tableName,columnCode);
					if(rulelist==null || rulelist.Count==0)
						return "自动编号规则未设置";
					string allID="";
					DataColumnCodeRule RuleLastNum=null; //rule definition,identify the latest number
					string newID="";
					foreach(DataColumnCodeRule rule1 in rulelist)
					{
						if(rule1.SegType==CodeSegType.FormValue && list!=null)
						{
							foreach( DataColumn col1 in list)
							{
								if(col1.Name==rule1.SegValue)
								{
									if(col1.DataType==DataTypes.DateTimeType && col1.Value!=null && col1.Value.ToString()!="")
									{
										DateTime dt5;
										DateTime.TryParse(col1.Value.ToString(),out dt5);
										rule1.SegValue=dt5.ToString(rule1.DateFormat);
									}
                                    else if (col1.Value != null) rule1.SegValue = col1.Value.ToString();
									if(rule1.SegLength>rule1.SegValue.Length)//need padding
									{
										if(rule1.FillType==CodeFillType.Left && rule1.FillChar!="")
										{
											rule1.SegValue =rule1.SegValue.PadLeft(rule1.SegLength,rule1.FillChar.ToCharArray()[0]);
										}

										if(rule1.FillType==CodeFillType.Right && rule1.FillChar!="")
										{
											rule1.SegValue =rule1.SegValue.PadRight(rule1.SegLength,rule1.FillChar.ToCharArray()[0]);
										}
									}
								}
							}
						
						}
						if(rule1.SegType==CodeSegType.Context)
						{
							rule1.SegValue=GetContextValue(rule1.SegValue,rule1.DateFormat);
						}
						rule1.SegValue += rule1.Separator;
						if(rule1.SerialNoBy==true) //是否流水号，流水号放后面单独处理
						{
							allID+=rule1.SegValue;
						}
						else
						{
							// Serial segments become SegLength underscores in the LIKE pattern, as
							// in the four-argument overload.
							allID+=RepeatString("_",rule1.SegLength);
							RuleLastNum=rule1; //isolate the latest rule definition  
						}

					}
                    // Runs the same LIKE lookup for the highest matching code, on the given
                    // connection.
                    sql = "SELECT MAX(" + columnCode + ") FROM " + tableName + " WHERE " + columnCode + " like '" + SafeSqlValue(allID) + "'";
                    ds = DbAccess.Query(sql, connectString);
					dr = ds.Tables[0].Rows[0];
					if(RuleLastNum!=null)
					{
						if(dr[0].ToString()=="" && RuleLastNum.SegLength>0)
						{
							newID = RepeatString("0",RuleLastNum.SegLength-1) + "1";
						}
						else
						{
							// The increment is not wrapped in a try here, so a maximum whose tail
							// isn't numeric throws to the caller instead of leaving newID empty.
							newID = (int.Parse(dr[0].ToString().Substring(dr[0].ToString().Length-RuleLastNum.SegLength))+1).ToString(RepeatString("0",RuleLastNum.SegLength));
						}
						
					}
                    if(RuleLastNum==null) return allID;
                    return allID.Substring(0, allID.Length - RuleLastNum.SegLength) + newID;
			}

			return id;
		}

		/// <summary>
		/// Replaces fixed placeholder words in s with live values: the current time in dateFormat,
		/// the user ID, the user name, the organisation name, the organisation ID and the first
		/// role ID.
		/// </summary>
		public string GetContextValue(string s,string dateFormat)
		{
			// A null or empty dateFormat makes DateTime use its general default format.
			s = s.Replace("登录日期", DateTime.Now.ToString(dateFormat));
			s = s.Replace("登录人ID", Context.UserID );
			s = s.Replace("登录人名称", Context.UserName);
			// The organisation name placeholder is replaced before the organisation ID placeholder
			// because the latter is a prefix of the former. Swapping these lines would consume
			// part of the name placeholder and leave a stray suffix.
			s = s.Replace("组织机构名称", Context.ORGName );
			s = s.Replace("组织机构", Context.ORGID);
			// RoleList[0] is read on every call, even when s has no role placeholder, so the
			// context needs at least one role. A null replacement value makes String.Replace
			// remove the placeholder.
			s = s.Replace("角色", Context.RoleList[0].RoleID );
			return s;
		}

		#region 字符串生成函数
		/// <summary>
		/// Returns str repeated n times, so ("_", 4) gives ____. n must not be negative, because
		/// the array size would then be negative; n = 0 gives an empty string.
		/// </summary>
		private static string RepeatString(string str, int n)   
		{   
			char[] str_c = str.ToCharArray();   
			char[] str_c1 = new char[str_c.Length*n];   
			for (int i = 0;i < n;i++)   
			{   
				// Buffer.BlockCopy works in bytes and a char is two bytes, hence the factor of 2
				// in both the offset and the count.
				Buffer.BlockCopy(str_c,0,str_c1,i*str_c.Length*2,str_c.Length*2);   
			}   
			return new string(str_c1);   
		}   
		#endregion
		#region 获取按年月的当月新编码最大值
		/// <summary>
		/// 获取按年月的当月新编码最大值
		/// </summary>
		/// <param name="tableName">表名</param>
		/// <param name="columnCode">列名</param>
		/// <param name="condition">查询条件</param>
		/// <returns>字符串</returns>
		private static string genID(string tableName,string columnCode,string condition)
		{
			// Returns the next four-digit serial for the codes matching condition, which callers
			// build from a date prefix and a 0000 to 9999 range.
			string sql="SELECT MAX("+columnCode+") FROM "+tableName+" WHERE "+condition??"";
			DataSet ds=DbAccess.Query(sql);
			DataRow dr=ds.Tables[0].Rows[0];
			// No matching code starts the serial at 0001.
			if(dr[0].ToString()=="")
			{
				return "0001";
			}
			else
			{
                int id = 0;
                try
                {
                    // The serial is read from the last four characters, whatever the length of the
                    // prefix before them.
                    id = int.Parse(dr[0].ToString().Substring(dr[0].ToString().Length - 4))+1;
                }
                catch
                {
                    string value = dr[0].ToString();
                    // Fallback for a code ending in one extra character: it drops that character
                    // and takes the four before it. For ABCD0012X, the shortened ABCD0012 yields
                    // 0012, so the result is 0013.
                    id = int.Parse(value.Substring(0, value.Length - 1).Substring(value.Length - 5)) + 1;
                }
				// Past 9999 the result has five digits, which lengthens the code.
				return id.ToString("0000");
			}
		}
        private static string genID(string tableName, string columnCode, string condition,string connectString)
        {
            // Same query as the three-argument genID but on connectString, and without the
            // fallback parse.
            string sql = "SELECT MAX(" + columnCode + ") FROM " + tableName + " WHERE " + condition ?? "";
            DataSet ds = DbAccess.Query(sql,connectString);
            DataRow dr = ds.Tables[0].Rows[0];
            if (dr[0].ToString() == "")
            {
                return "0001";
            }
            else
            {
                return (int.Parse(dr[0].ToString().Substring(dr[0].ToString().Length - 4)) + 1).ToString("0000");
            }
        }
		#endregion
		#region 判断值是否已经存在
		/// <summary>
		/// 判断值是否已经存在
		/// </summary>
		/// <param name="tableName">要检索的表名</param>
		/// <param name="fieldName">字段名</param>
		/// <param name="fieldValue">要检查的字段值</param>
		/// <returns>布尔值 true 存在</returns>
		public static bool RecordHasExist(string tableName,string fieldName,string fieldValue)
		{
			// Selects rows where the field equals the quoted, quote-escaped value. The table and
			// field names are placed into the SQL as given.
			string sql="select "+fieldName+" from "+tableName+" where "+fieldName+"='"+SafeSqlValue(fieldValue)+"'";
            DataSet ds = DbAccess.Query(sql);
			// Any row at all means the value exists, so duplicates also count as true.
			if(ds.Tables[0].Rows.Count>0) return true;
			else return false;
		} 
		#endregion

		/// <summary>
		/// List<string> 类型转换为字符串数组
		/// </summary>
		/// <param name="listSQL"></param>
		/// <returns></returns>
		public static string[] ToStringArray(List<string> listSQL)
		{
			// Copies the list element by element; an empty list gives an empty array.
			string []str=new string[listSQL.Count];
			for(int i=0;i<listSQL.Count;i++)
			{
				str[i]=listSQL[i];
			}
			return str;
		}

		public static string[] GetArray(ArrayList listSQL)
		{
			string []str=new string[listSQL.Count];
			for(int i=0;i<listSQL.Count;i++)
			{
				// Each element is converted with ToString, so a null element throws.
				str[i]=listSQL[i].ToString();
			}
			return str;
		}

		//新内容添加到dataTable中有冗余新增ID
		public static void AddRow(DataTable dt,DataRow newRow)
		{
			try
			{
				// Builds the new row from dt's schema and copies values by column position, so
				// newRow needs at least as many columns as dt.
				DataRow dr=dt.NewRow();
				for(int i=0;i<dt.Columns.Count;i++)
				{
					// Null values and values whose text is empty, which includes DBNull, are
					// skipped and keep the defaults of the new row.
					if (newRow[i] != null && newRow[i].ToString() != "")
						dr[i]=newRow[i];
				}
				// Any exception, including a constraint violation raised by Add, is swallowed, and
				// in that case no row is added.
				dt.Rows.Add(dr);
			}
			catch 
			{
				
			}
		}

		//传入用户ID，返回当前登录人的下级人员过滤条件
		public static string GetManagedUserName(string fieldName, string userid, string dataEntityID, CurrentContext Context)
		{
			// Returns an OR filter over what the user manages. If the entity has a column coded
			// Org, the filter covers organisation IDs; otherwise it covers user names in
			// fieldName.
			DataColumnManager dcm=new DataColumnManager();
			DataColumn colOrg=dcm.GetByCode(dataEntityID,"Org");
			string filter = "";
			if (colOrg != null)
			{
				//按照组织机构查询
				//查询当前用户下属组织机构(包括直属下级和管理机构下级)
				string sql = "select distinct b.OrgID from View_OrgUser a left join View_OrgUser b on a.OrgID=b.P_orgID  where a.userid='" + SafeSqlValue(userid) + "' "; //父级组织机构包括 自己属下和管理下属的组织机构
				// First set: the child organisations of each organisation the user belongs to.
				// With the left join, a user whose organisation has no children yields a NULL row,
				// which adds an org = '' term.
				DataSet dsOrg = DbAccess.Query(sql);
				for (int i = 0; i < dsOrg.Tables[0].Rows.Count; i++)
				{
					if (filter == "")
					{
						// The first term starts the filter and later terms are joined with or.
						// With organisations A and B the result becomes ( org ='A'  or org ='B' ).
						filter = " org ='" + SafeSqlValue(dsOrg.Tables[0].Rows[i][0].ToString()) + "' ";
					}
					else
					{
						filter = filter + " or org ='" + SafeSqlValue(dsOrg.Tables[0].Rows[i][0].ToString()) + "' ";
					}
				}
				//查询当前报表中组织机构包括管理组织机构的下级组织机构
				sql = "select distinct orgid from View_OrgUser   where p_orgid in (select orgid from base_usermanagingorg  where FlowOrgSecurity=1 and userid='" + SafeSqlValue(userid) + "' ) ";
				// Second set: the children of organisations the user manages with FlowOrgSecurity
				// set. Their terms are appended to the same filter, so an organisation found in
				// both sets appears twice.
				dsOrg = DbAccess.Query(sql);
				for (int i = 0; i < dsOrg.Tables[0].Rows.Count; i++)
				{
					if (filter == "")
					{
						filter = " org ='" + SafeSqlValue(dsOrg.Tables[0].Rows[i][0].ToString()) + "' ";
					}
					else
					{
						filter = filter + " or org ='" + SafeSqlValue(dsOrg.Tables[0].Rows[i][0].ToString()) + "' ";
					}
				}
			}
			else
			{
				//普通自然人过滤条件
				string sql = "select d.username from base_user a   left join base_usermanagingorg c on a.userid=c.userid   left join View_OrgUser d on c.orgid=d.p_orgid  where a.userid='" + SafeSqlValue(userid) + "'  and c.floworgsecurity=1 union  select d.username from base_user a   left join View_OrgUser d on a.orgid=d.p_orgid  where a.userid='" + SafeSqlValue(userid) + "'  ";
				// The user-name filter unions the users under managed organisations with the users
				// under the user's own organisation.
				DataSet ds = DbAccess.Query(sql);
				for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
				{
					if (filter == "")
					{
						// The field name is wrapped in square brackets, so names containing spaces
						// or reserved words still work as column references.
						filter = " [" + fieldName + "] ='" + SafeSqlValue(ds.Tables[0].Rows[i][0].ToString()) + "' ";
					}
					else
					{
						filter = filter + " or [" + fieldName + "] ='" + SafeSqlValue(ds.Tables[0].Rows[i][0].ToString()) + "' ";
					}
				}
			}
			// The filter is parenthesised so it can be ANDed with other conditions. No matches
			// return an empty string, which callers must handle before appending.
			if (filter != "") filter = "(" + filter + ")";
			return filter;

		}

		public static Dictionary<string,string> GetManagedUserName(string userid)
		{
			// Returns the same user names as the non-Org branch above, each stored as both key and
			// value.
			Dictionary<string,string> result=new Dictionary<string,string>();
			string sql = "select d.username from base_user a   left join base_usermanagingorg c on a.userid=c.userid   left join View_OrgUser d on c.orgid=d.p_orgid  where a.userid='" + SafeSqlValue(userid) + "'  and c.floworgsecurity=1 union  select d.username from base_user a   left join View_OrgUser d on a.orgid=d.p_orgid  where a.userid='" + SafeSqlValue(userid) + "'  ";
			DataSet ds = DbAccess.Query(sql);
			for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
			{
				// UNION removes duplicate names, so Dictionary.Add doesn't meet a key twice.
				result.Add(ds.Tables[0].Rows[i][0].ToString(),ds.Tables[0].Rows[i][0].ToString());
			}
			return result;
		}

		//获取日期格式"x天x小时x分x秒"
		public static string GetTime(long t)
		{
			// t is in seconds and a TimeSpan tick is 100 nanoseconds, hence the factor of
			// 10,000,000.
			TimeSpan ts=new TimeSpan(t*10000000); //日期格式 100-纳秒级
			string days="";
			string hours="";
			string minutes="";
            string seconds = "";
            // Zero parts are left out, so 90061 seconds gives 1 day, 1 hour, 1 minute and 1
            // second, each with its unit suffix. An input of 0 gives an empty string.
            if (ts.Days != 0) days = ts.Days.ToString() + "天";
            if (ts.Hours != 0) hours = ts.Hours.ToString() + "小时";
            if (ts.Minutes != 0) minutes = ts.Minutes.ToString() + "分";
            if (ts.Seconds != 0) seconds = ts.Seconds.ToString() + "秒";
            return days + hours + minutes + seconds;
		}


		//获取汉字拼音（去掉声调），非汉字原样保留
		public static string GetPinyin(string str)
		{ 
			// Builds the result character by character, with no separator between syllables.
			string result = string.Empty; 
			string strs = str; 
			for (int i = 0; i < strs.Length; i++)
			{ 
				char c = strs[i];
				try{
					// ChineseChar throws for characters it doesn't recognise; the catch keeps such
					// characters unchanged.
					Microsoft.International.Converters.PinYinConverter.ChineseChar cc = new Microsoft.International.Converters.PinYinConverter.ChineseChar(c);
					string upper=cc.Pinyins[0].ToString();
					// Takes the first reading of a character with several, and drops its last
					// character, which is the tone digit in the strings this converter returns.
					result += upper.Substring(0, upper.Length-1);
				}
				catch{
					result+=c.ToString();
				}
			}
			return result;
		}

		public static string GetPYCode(string x,int count)
		{
			// Returns GetPinyin(x), so the result depends only on x.
			return GetPinyin(x);
		}

		public static string GetString(object value)
		{
			// Null, DBNull and values whose text is empty all become an empty string, so the
			// numeric and boolean helpers below see a single empty case.
			if (value == null || value.ToString()=="") return "";
			else
			{
				return value.ToString();
			}
		}

		public static int GetInt(object value)
		{
			int result = -1;
			// TryParse sets result to 0 on failure, so null, empty or non-numeric input returns 0,
			// not the initial -1.
			int.TryParse(GetString(value),out result);
			return result;
		}

		public static decimal GetDecimal(object value)
		{
			decimal result=0;
			// Null, empty or non-numeric input returns 0. Parsing follows the current culture's
			// number format.
			decimal.TryParse(GetString(value),out result);
			return result;
		}

		public static bool GetBool(object value)
		{
			if (value == null || value.ToString()=="") return false;
			else
			{
				// Only true in any letter case and 1 count as true. Values such as yes or -1
				// return false.
				if(value.ToString().Equals("true",StringComparison.OrdinalIgnoreCase) || value.ToString().Equals("1",StringComparison.OrdinalIgnoreCase))
					return true;
				else
					return false;
			}
		}

		//判断是否含有汉字
		public static bool HasChinese(string str)
		{
			// Matches any character in the CJK Unified Ideographs range U+4E00 to U+9FA5. A null
			// argument makes Regex.IsMatch throw.
			return System.Text.RegularExpressions.Regex.IsMatch(str,@"[\u4e00-\u9fa5]");
		}

		public static bool TableExist(string tableCode)
		{
			// object_id resolves the name, and xtype 'U' limits the match to user tables, so views
			// and procedures with the same name return false.
			DataSet ds =DbAccess.Query("select id from sysObjects where id = object_id(N'" + SafeSqlValue(tableCode) + "') and xtype = 'U'");
			if (ds.Tables[0].Rows.Count == 0)
				return false;
			else
				return true;
		}
        /// <summary>
        /// Blank or whitespace input returns false without parsing.
        /// </summary>
        public static bool IsDate(string s)
        {
            if (s == null || s.Trim() == "")
            {
                return false;
            }
            else
            {
                try
                {
                    DateTime dt=DateTime.MinValue;
                    DateTime.TryParse(s,out dt);
                    // TryParse leaves MinValue on failure, so only a later date counts. A string
                    // that parses to exactly DateTime.MinValue is also reported as not a date.
                    // Parsing uses the current culture.
                    if(dt>DateTime.MinValue)
                        return true;
                    else
                        return false;
                }
                catch
                {
                    return false;
                }
            }
        }
	}
}
