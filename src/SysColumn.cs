/*
 * Supplies default values for the system columns of a data entity, chosen by the column code:
 * generated IDs, the current user name, the current time in the column's date format, or fixed
 * strings. GetValue reads the user name from the context last passed to SetContext, and that
 * context is also handed to the SqlCommon helper that generates IDs.
 */
using System;
using System.Data;
using Pelleren.DataAccess;
using DataColumn = Pelleren.DataAccess.DataColumn;
using Pelleren.DatabaseProvider;
using System.Data.SqlClient;

namespace Pelleren.SqlServer
{
    public class SysColumn : ISysColumn
    {
        private CurrentContext Context = new CurrentContext();
        private SqlCommon sqlCommon = new SqlCommon();


        /// <summary>
        /// Replaces the context and forwards it to sqlCommon, so user-name lookups and ID
        /// generation work from the same context. Until this is called, the class uses a freshly
        /// created CurrentContext.
        /// </summary>
        public void SetContext(CurrentContext Context)
        {
            this.Context = Context;
            this.sqlCommon.SetContext(Context);
        }

        /// <summary>
        /// 根据列编码把相应的默认值计算出来
        /// </summary>
        /// <param name="dc"></param>
        /// <returns></returns>
        public string GetValue(DataColumn dc)
        {
            string code = dc.Code;
            string dataEntityId = dc.DataEntityID;
            string oldValue = "";
            string newValue = "";
            if (dc.OldValue != null)
            {
                oldValue = dc.OldValue.ToString();
            }
            if (dc.Value != null)
            {
                newValue = dc.Value.ToString();
            }


            // Matching ignores case, so "CreateBy" and "createby" give the same value. Code must
            // not be null, because ToLower is called on it. Any code not listed falls to the
            // default and yields an empty string.
            switch (code.ToLower())
            {
                case "id":
                    DataEntityManager sde = new DataEntityManager();
                    DataEntity de = sde.Get(dc.DataEntityID);
                    // For tree entities a new ID is always generated, and the column's old value
                    // is passed along with the entity code.
                    if (de.IsTree)
                    {//树型结构的ID 需要考虑到PID 
                        var tm = new BizInstance();
                        tm.SetContext(this.Context);

                        return sqlCommon.NewID(de.Code, oldValue);
                    }
                    else
                    {
                        // For flat entities an ID already set on the column is kept: a Value of
                        // "A01" returns "A01". Only an empty or null value gets a new ID.
                        if (newValue.Length != 0) return newValue;
                        var tm = new BizInstance();
                        tm.SetContext(this.Context);
                        return sqlCommon.NewID(de.Code);
                    }
                case "createby":
                    return this.Context.UserName;
                case "updateby":
                    return this.Context.UserName;
                case "createon":
                    // The format string comes from the column, so each column's create and update
                    // times follow that column's own DateFormat.
                    return DateTime.Now.ToString(dc.DateFormat);
                case "updateon":
                    return DateTime.Now.ToString(dc.DateFormat);
                case "updateversion":
                    return "0";
                case "approveby":
                    return "";
                default:
                    return "";
            }
        }
    }

}
