/*
 * Switches DbAccess transaction support: turning TransationSupport on also calls
 * DbAccess.CreateConnection, and CloseConnection closes the connection before turning it back off.
 */
using Pelleren.DataAccess;
using System.Data.SqlClient;
using Pelleren.DatabaseProvider;


namespace Pelleren.SqlServer
{
    public class BizContext:IBizContext 
    {
        public void CloseConnection()
        {
            DbAccess.CloseConnection();
            this.TransationSupport=false;
        }

        public bool TransationSupport
        {
            get
            {
                return DbAccess.TransactionSupport;
            }
            set
            {
                DbAccess.TransactionSupport = value;
                if (value ) DbAccess.CreateConnection();
                    
            }
        }
     
    }
}
