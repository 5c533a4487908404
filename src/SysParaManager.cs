/*
 * Reads and writes system parameters in the base_syspara table and registration data in the
 * base_register table through DbAccess queries. Parameters can be read as a code-to-value
 * dictionary or as full SysPara objects. They are saved one value at a time by code. The register
 * table holds the database version string along with the registration number, user quantity and
 * effective date.
 */
using System;
using System.Collections.Generic;
using Pelleren.DataAccess;
using System.Data;
using System.Collections;
using Pelleren.DatabaseProvider;

namespace Pelleren.SqlServer
{
    public class SysParaManager : ISysParaManager
    {
        public Dictionary<string, object> GetAll()
        {
            Dictionary<string, object> list = new Dictionary<string, object>();
            string sqlText = "select * from base_syspara order by paragroup";
            DataTable dt = DbAccess.Query(sqlText).Tables[0];
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                // Values stay as raw objects, so a NULL paravalue is stored as DBNull. A repeated
                // paracode makes Dictionary.Add throw, so codes are expected to be unique.
                list.Add(dt.Rows[i]["paracode"].ToString(), dt.Rows[i]["paravalue"]);
            }

            return list;

        }

        public void Save(SysPara sysPara)
        {
            // Only the value changes; name, type and group are left as they are. A code with no
            // matching row updates nothing.
            string sql = "update base_syspara set paravalue=@paravalue where paracode=@paracode";
            ArrayList lstPara = new ArrayList();
            lstPara.Add(SqlCommon.CreateDataParameter("paravalue", sysPara.Value));
            lstPara.Add(SqlCommon.CreateDataParameter("paracode", sysPara.Code));
            DbAccess.Execute(sql, lstPara);
        }

        public IList<SysPara> GetAllPara()
        {
            List<SysPara> list = new List<SysPara>();
            string sqlText = "select * from base_syspara order by paragroup,paracode";
            System.Data.DataTable dt = DbAccess.Query(sqlText).Tables[0];
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                SysPara sp = new SysPara();
                sp.Name = dt.Rows[i]["paraname"].ToString();
                sp.Code =dt.Rows[i]["paraCode"].ToString();
                sp.DataType = dt.Rows[i]["datatype"].ToString();
                // Every column goes through ToString, so NULL fields become empty strings rather
                // than DBNull.
                sp.Value = dt.Rows[i]["paravalue"].ToString();
                sp.ParaGroup = dt.Rows[i]["ParaGroup"].ToString();
                list.Add(sp);
            }
            return list;
        }

        public string GetLastUpdateSqlDate()
        {
            string sql = "select dbversion from base_register";
            DataSet ds = DbAccess.Query(sql);
                if (ds.Tables.Count > 0)
                {
                    DataTable dt = ds.Tables[0];

                    if(dt.Rows.Count>0)
                    {//上次更新的时间
                        // Returns "" when there is no result table, no row or a NULL version, so
                        // callers get an empty string instead of an exception.
                        if (dt.Rows[0][0] != DBNull.Value) 
                            return dt.Rows[0][0].ToString();
                    }
                
                }
                return "";
        }

        public void SetLastUpdateSqlDate(string value)
        {
            // There is no WHERE clause, so every row of base_register receives the value.
            string sql = "update base_register set dbversion=@value";
            ArrayList lstPara = new ArrayList();
            lstPara.Add(SqlCommon.CreateDataParameter("value", value));
            DbAccess.Execute(sql, lstPara);
        }

        public void Register(Register reg)
        {
            // The registration number and effective date are passed as parameters, while the user
            // quantity is concatenated into the SQL text. As with the version update, every row is
            // changed.
            string sqlText = "update base_register set registerno=@registerno" +
                ",userqty=" + reg.UserQty + ",effectdate=@effectdate ";
            ArrayList lstPara = new ArrayList();
            lstPara.Add(SqlCommon.CreateDataParameter("registerno", reg.RegisterNo));
            lstPara.Add(SqlCommon.CreateDataParameter("effectdate", reg.EffectDate));
            DbAccess.Execute(sqlText, lstPara);
        }

        public Register GetRegister()
        {
            Register reg = new Register();
            //EffectDate 到期限时间
            string sqlText = "select registerno,userqty,effectdate from base_register ";
            DataSet ds = DbAccess.Query(sqlText);
            // When the table has no row, the Register is returned with its default property
            // values.
            if (ds.Tables[0].Rows.Count > 0)
            {
                reg.RegisterNo = ds.Tables[0].Rows[0][0].ToString();
                int i = 0;
                // A NULL or non-numeric userqty leaves i at 0, so "abc" gives a UserQty of 0.
                int.TryParse(ds.Tables[0].Rows[0][1].ToString(), out i);
                reg.UserQty = i;
                reg.EffectDate = ds.Tables[0].Rows[0]["effectdate"].ToString();
            }
            return reg;
        }
    }
}
