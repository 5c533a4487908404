// Stands in for System.Data.SqlClient.SqlClientFactory: the provider factory DbAccess is configured with
// ("Stubs.SqlServer.SqlServerFactory, Stubs"); runs T-SQL on SQLite files (see SqlServerConnection).
using System.Data.Common;

namespace Stubs.SqlServer
{
    public sealed class SqlServerFactory : DbProviderFactory
    {
        public static readonly SqlServerFactory Instance = new SqlServerFactory();

        public override DbConnection CreateConnection() => new SqlServerConnection();
        public override DbCommand CreateCommand() => new SqlServerCommand();
        public override DbParameter CreateParameter() => new SqlServerParameter();
        public override DbDataAdapter CreateDataAdapter() => new SqlServerDataAdapter();
    }
}
