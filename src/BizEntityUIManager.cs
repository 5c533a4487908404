/*
 * Stores and reads control layout records (position, size, colors, font and raw format bytes) in
 * the Base_BizEntityUI table, keyed by a business entity ID and a data ID. Writes build a
 * parameter list and pass it to DbAccess.Execute; they report any failure as false instead of
 * throwing. Reads run parameterized SELECTs through DbAccess.Query and turn each returned row into
 * a BizEntityUI through the shared CreateBizEntityUI mapper. SetContext hands the caller's context
 * to the SqlCommon instance that NewID uses to generate keys, while the static DbAccess calls take
 * no context.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;  
using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;

namespace Pelleren.SqlServer
{           
      public class BizEntityUIManager : IBizEntityUIManager
      {
      		#region 构造函数

            /// <summary>
            /// Default context, used until SetContext replaces it.
            /// </summary>
            private CurrentContext Context = new CurrentContext();
            /// <summary>
            /// Instance helper used only by NewID; the other helpers are called statically.
            /// </summary>
            SqlCommon  sqlCommon = new SqlCommon();
       		public  BizEntityUIManager()
       		{
       		}
		    public void SetContext(CurrentContext Context)
            {
                // Both this field and the helper's context are updated together, so later NewID
                // calls see the same context the caller set.
                this.Context = Context;
                sqlCommon.SetContext(Context);
            }


	    #endregion
	    #region 成员方法
            /// <summary>
            /// The generated ID is not written back to bizEntityUI, so this method gives the caller
            /// no way to learn the new row's key.
            /// </summary>
            public bool Insert(BizEntityUI bizEntityUI)
            {

                string strSQL = "INSERT INTO Base_BizEntityUI (ID,controlname,controlid,controlleft,controltop,controlheight,controlwidth,fromdataentity,controltype,bizentityid,backcolor,forecolor,bizdataid,parentcontrol,fontfamily,fontsize,fontstyle,controlformat)"
                    + " values (@ID,@controlname,@controlid,@controlleft,@controltop,@controlheight,@controlwidth,@fromdataentity,@controltype,@bizentityid,@backcolor,@forecolor,@bizdataid,@parentcontrol,@fontfamily,@fontsize,@fontstyle,@controlformat)";
                // NewID runs outside the try block, so an error while generating the key reaches
                // the caller instead of becoming false.
                string id = this.NewID();

                try
                {
                    ArrayList parameters = new ArrayList();
                    parameters.Add(SqlCommon.CreateDataParameter("ID", id));
                    parameters.Add(SqlCommon.CreateDataParameter("controlname", SqlCommon.GetString(bizEntityUI.Name)));
                    parameters.Add(SqlCommon.CreateDataParameter("controlid", SqlCommon.GetString(bizEntityUI.ControlID)));
                    parameters.Add(SqlCommon.CreateDataParameter("controlleft", bizEntityUI.ControlLeft));
                    parameters.Add(SqlCommon.CreateDataParameter("controltop", bizEntityUI.ControlTop));
                    parameters.Add(SqlCommon.CreateDataParameter("controlheight", bizEntityUI.ControlHeight));
                    parameters.Add(SqlCommon.CreateDataParameter("controlwidth", bizEntityUI.ControlWidth));
                    // Stored as 1 or 0; CreateBizEntityUI reads it back by comparing the value's
                    // text with "True", which matches when the column comes back as a bool.
                    parameters.Add(SqlCommon.CreateDataParameter("fromdataentity", bizEntityUI.FromDataEntity ? 1 : 0));
                    parameters.Add(SqlCommon.CreateDataParameter("controltype", SqlCommon.GetString(bizEntityUI.ControlType)));
                    parameters.Add(SqlCommon.CreateDataParameter("bizentityid", SqlCommon.GetString(bizEntityUI.BizEntityID)));
                    // The value is boxed before the null test; if the property holds no value,
                    // DBNull.Value is sent instead, so the column gets SQL NULL.
                    parameters.Add(SqlCommon.CreateDataParameter("backcolor", (object)bizEntityUI.BackColor ?? DBNull.Value));
                    parameters.Add(SqlCommon.CreateDataParameter("forecolor", (object)bizEntityUI.ForeColor ?? DBNull.Value));
                    parameters.Add(SqlCommon.CreateDataParameter("bizdataid", SqlCommon.GetString(bizEntityUI.BizDataID)));
                    parameters.Add(SqlCommon.CreateDataParameter("parentcontrol", SqlCommon.GetString(bizEntityUI.ParentControl)));
                    parameters.Add(SqlCommon.CreateDataParameter("fontfamily", SqlCommon.GetString(bizEntityUI.FontFamily)));
                    parameters.Add(SqlCommon.CreateDataParameter("fontsize", (object)bizEntityUI.FontSize ?? DBNull.Value));
                    parameters.Add(SqlCommon.CreateDataParameter("fontstyle", SqlCommon.GetString(bizEntityUI.FontStyle)));
                    // The format bytes are given an explicit Image type so the blob parameter is
                    // typed as binary even when DBNull is sent.
                    parameters.Add(SqlCommon.CreateDataParameter("controlformat", (object)bizEntityUI.ControlFormat ?? DBNull.Value, SqlDbType.Image));
                    DbAccess.Execute(strSQL, parameters);
                    return true;
                }
                catch
                {
                    // Every exception is swallowed here, so a constraint or connection error looks
                    // the same to the caller as any other failure.
                    return false;
                }
            }

		    public string NewID()
            {
        
                // Asks SqlCommon for the next value of the ID column of Base_BizEntityUI under the
                // Increase rule.
                return sqlCommon.NewIDByRule("Base_BizEntityUI", "ID", Pelleren.DataAccess.IncreaseRules.Increase, null);
            }


            public bool Delete(string bizEntityID,string bizDataID)
            {
                // Removes only the controls that belong to one entity and one data ID; DeleteAll
                // removes the controls for every data ID.
                string strSQL = "DELETE FROM Base_BizEntityUI  WHERE bizEntityID=@bizEntityID and bizDataID = @bizDataID";
                try
                {
                    ArrayList parameters = new ArrayList();
                    parameters.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
                    parameters.Add(SqlCommon.CreateDataParameter("bizDataID", SqlCommon.GetString(bizDataID)));
                    DbAccess.Execute(strSQL, parameters);
                    return true;
                }
                catch
                {
                    return false;
                }
            }



            #region put your code  here...

            /// <summary>
            /// 删除控件
            /// </summary>
            /// <param name="bizEntityID"></param>
            /// <returns></returns>
            public bool DeleteAll(string bizEntityID)
            {
                // No data ID filter, so every control row of the entity is removed, including the
                // entity-level rows with an empty bizdataid.
                string strSQL = "DELETE FROM Base_BizEntityUI  WHERE bizEntityID=@bizEntityID ";
                try
                {
                    ArrayList parameters = new ArrayList();
                    parameters.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
                    DbAccess.Execute(strSQL, parameters);
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            #endregion

            public BizEntityUI GetByControlID(string bizEntityID, string controlID)
            {
                // The controlID argument is matched against the controlName column, not controlid,
                // and only rows with an empty bizdataid qualify, which are the entity-level rows.
                string strSQL = "SELECT * FROM Base_BizEntityUI  where bizentityid=@bizEntityID  and  controlName=@controlID and bizdataid=''";
                ArrayList parameters = new ArrayList();
                parameters.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
                parameters.Add(SqlCommon.CreateDataParameter("controlID", controlID));
                DataSet ds = DbAccess.Query(strSQL, parameters);
                // Without an ORDER BY, the row returned when several rows match is not defined; no
                // match returns null.
                if (ds.Tables[0].Rows.Count > 0)
                {
                    DataRow dr = ds.Tables[0].Rows[0];
                    return BizEntityUIManager.CreateBizEntityUI(dr);
                }
                return null;
            }



            #region put your code  here...

            public BizEntityUI GetByControlID(string bizEntityID, string bizDataID, string controlID)
            {
                // Same lookup as the two-argument overload, but restricted to the given data ID
                // instead of the empty one.
                string strSQL = "SELECT * FROM Base_BizEntityUI  where bizentityid=@bizEntityID  and  controlName=@controlID and bizdataid=@bizDataID ";
                ArrayList parameters = new ArrayList();
                parameters.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
                parameters.Add(SqlCommon.CreateDataParameter("controlID", controlID));
                parameters.Add(SqlCommon.CreateDataParameter("bizDataID", SqlCommon.GetString(bizDataID)));
                DataSet ds = DbAccess.Query(strSQL, parameters);
                if (ds.Tables[0].Rows.Count > 0)
                {
                    DataRow dr = ds.Tables[0].Rows[0];
                    return BizEntityUIManager.CreateBizEntityUI(dr);
                }
                return null;
            }




        #endregion




		    /// <summary>
		    /// Every column read here without a Contains check must be present in the row, or the
		    /// indexer throws; only ControlFormat is guarded, because GetAllControl leaves that
		    /// column out.
		    /// </summary>
		    private static BizEntityUI CreateBizEntityUI(DataRow dr)
            {
		        BizEntityUI item = new BizEntityUI();
                item.BizEntityID = dr["BizEntityID"].ToString();

                item.BizDataID = dr["BizDataID"].ToString();

                // These unboxing casts require non-null decimal values; a NULL column arrives as
                // DBNull and the cast throws.
                item.ControlHeight = (decimal)dr["ControlHeight"];

                item.ControlLeft = (decimal)dr["ControlLeft"];

                item.ControlTop = (decimal)dr["ControlTop"];

                item.ControlWidth = (decimal)dr["ControlWidth"];

                item.ControlType = dr["ControlType"].ToString();
                item.Name = dr["controlname"].ToString();
                item.ControlID = dr["controlid"].ToString();
                item.FromDataEntity = dr["FromDataEntity"].ToString() == "True" ? true : false;
                // The DataRow indexer returns DBNull.Value, not null, for SQL NULL, and its text
                // is empty, so the second test is the one that skips NULL colors.
                if (dr["BackColor"] != null && dr["BackColor"].ToString() != "")
                {
                    item.BackColor = (int)dr["BackColor"];
                }
                if (dr["ForeColor"] != null && dr["ForeColor"].ToString() != "")
                {
                    item.ForeColor = (int)dr["ForeColor"];
                }

                // When the column is present but NULL, `as byte[]` turns DBNull into null rather
                // than throwing.
                if (dr.Table.Columns.Contains("ControlFormat") && dr["ControlFormat"] != null)
                {
                    item.ControlFormat = dr["ControlFormat"] as byte[];
                }

                // This null test never fails for a present column, so a NULL ParentControl becomes
                // "" through DBNull's empty text.
                if (dr["ParentControl"] != null)
                {
                    item.ParentControl = dr["ParentControl"].ToString();
                }
                if (dr["FontFamily"] != null)
                {
                    item.FontFamily = dr["FontFamily"].ToString();
                }

                // Parsed through text rather than cast: a stored 9.75 becomes "9.75" and then
                // 9.75f, while NULL leaves FontSize untouched.
                if (dr["FontSize"] != null && dr["FontSize"].ToString() != "")
                {
                    item.FontSize = float.Parse(dr["FontSize"].ToString());
                }

                // A NULL FontStyle becomes an empty string here.
                item.FontStyle = dr["FontStyle"].ToString();

                return item;
		    }


		    #endregion

            /// <summary>
            /// Unlike GetByControlID, an unknown id does not give null; indexing an empty row
            /// collection throws.
            /// </summary>
            public BizEntityUI GetByID(string id)
            {
                string strSQL = "SELECT * FROM Base_BizEntityUI  where id=@id";
                ArrayList parameters = new ArrayList();
                parameters.Add(SqlCommon.CreateDataParameter("id", id));
                DataSet ds = DbAccess.Query(strSQL, parameters);
                // When several rows share the id, the first one returned by the query is used.
                DataRow dr = ds.Tables[0].Rows[0];
                return BizEntityUIManager.CreateBizEntityUI(dr);
            }

            public IList<BizEntityUI> GetAllControl(string bizEntityID, string bizDataID)
            {
                // The explicit column list leaves out controlformat, so the returned items carry
                // no format bytes and the mapper's Contains check skips that column.
                string strSQL = "SELECT id,controlid,controlleft,controltop,controlheight,controlwidth,bizentityid,fromdataentity,controlname,controltype,backcolor,forecolor,bizdataid,parentcontrol,fontfamily,fontsize,fontstyle FROM Base_BizEntityUI where bizEntityID=@bizEntityID and BizDataID=@bizDataID";
                ArrayList parameters = new ArrayList();
                parameters.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
                parameters.Add(SqlCommon.CreateDataParameter("bizDataID", SqlCommon.GetString(bizDataID)));
                DataSet ds = DbAccess.Query(strSQL, parameters);

                // No match gives an empty list, not null; the order follows the query, which has
                // no ORDER BY.
                List<BizEntityUI> list = new List<BizEntityUI>();
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    DataRow dr = ds.Tables[0].Rows[i];
                    BizEntityUI item = BizEntityUIManager.CreateBizEntityUI(dr);
                    list.Add(item);
                }
                return list;
            }
            /// <summary>
            /// 取在设计时需要的控件
            /// </summary>
            /// <param name="bizEntityID"></param>
            /// <param name="bizDataID"></param>
            /// <returns></returns>
            public IList<BizEntityUI> GetAllControlForDesign(string bizEntityID, string bizDataID)
            {
                // Selects every column, so unlike GetAllControl the items also carry their
                // ControlFormat bytes.
                string strSQL = "SELECT * FROM Base_BizEntityUI   where bizEntityID=@bizEntityID and BizDataID=@bizDataID";
                ArrayList parameters = new ArrayList();
                parameters.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
                parameters.Add(SqlCommon.CreateDataParameter("bizDataID", SqlCommon.GetString(bizDataID)));
                DataSet ds = DbAccess.Query(strSQL, parameters);

                List<BizEntityUI> list = new List<BizEntityUI>();
                for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                {
                    DataRow dr = ds.Tables[0].Rows[i];
                    BizEntityUI item = BizEntityUIManager.CreateBizEntityUI(dr);
                    list.Add(item);
                }
                return list;
            }


            public bool HasCustom(string bizEntityID, string bizDataID)
            {
                // The selected fromdataentity value is never inspected; any matching row, whatever
                // its flag, makes the result true.
                string strSQL = "SELECT top 1 fromdataentity FROM Base_BizEntityUI  where bizEntityID=@bizEntityID and bizdataid=@bizDataID ";
                ArrayList parameters = new ArrayList();
                parameters.Add(SqlCommon.CreateDataParameter("bizEntityID", bizEntityID));
                parameters.Add(SqlCommon.CreateDataParameter("bizDataID", SqlCommon.GetString(bizDataID)));
                DataSet ds = DbAccess.Query(strSQL, parameters);
                if (ds.Tables[0].Rows.Count > 0)
                    return true;
                else return false;
            }

	}

}
