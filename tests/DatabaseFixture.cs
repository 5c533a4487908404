using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;
using Pelleren.SqlServer;
using Xunit;
using DataColumn = Pelleren.DataAccess.DataColumn;

// DbAccess and the model's caches are process-wide, as in the front end: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    /// <summary>
    /// A fresh database built from db/schema.sql in a temporary folder, a config that names the SQL Server
    /// stand-in, and the context a front end hands the managers (the administrator, with the system parameters).
    /// </summary>
    public class DatabaseFixture : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "backend-" + Guid.NewGuid().ToString("N"));
        public readonly CurrentContext Context = new CurrentContext();

        public DatabaseFixture()
        {
            Directory.CreateDirectory(Folder);
            string config = Path.Combine(Folder, "db.config");
            File.WriteAllText(config, "<configuration><appSettings>"
                + "<add key=\"Server\" value=\"" + Folder + "\"/><add key=\"User\" value=\"sa\"/>"
                + "<add key=\"Database\" value=\"gmis\"/><add key=\"Password\" value=\"\"/>"
                + "<add key=\"Provider\" value=\"Stubs.SqlServer.SqlServerFactory, Stubs\"/>"
                + "</appSettings></configuration>");
            DbAccess.configFileName = config;
            DatabaseProvider.DatabaseContext.Clear();
            DbAccess.ExecuteWithMaster("create database [gmis]");
            string schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql"));
            foreach (string batch in Regex.Split(schema, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                if (batch.Trim() != "") DbAccess.ExecuteNonTransaction(batch);

            Context.UserID = "admin";
            Context.UserName = "admin";
            Context.LoginName = "admin";
            foreach (KeyValuePair<string, object> p in new SysParaManager().GetAll())
                Context.SysPara[p.Key] = p.Value.ToString();
        }

        /// <summary>
        /// Runs a statement with the values as parameters @p0, @p1, ...: the rows the platform's generic screens write.
        /// </summary>
        public void Sql(string sql, params object[] values)
        {
            DbAccess.Execute(sql, Parameters(values));
        }

        /// <summary>
        /// Reads rows with the values as parameters @p0, @p1, ...
        /// </summary>
        public static DataTable Query(string sql, params object[] values)
        {
            return DbAccess.Query(sql, Parameters(values)).Tables[0];
        }

        static ArrayList Parameters(object[] values)
        {
            ArrayList ps = new ArrayList();
            for (int i = 0; i < values.Length; i++) ps.Add(SqlCommon.CreateDataParameter("p" + i, values[i]));
            return ps;
        }

        public void AddOrg(string id, string orgID, string name)
        {
            Sql("insert into Base_Org (ID,OrgID,OrgName) values (@p0,@p1,@p2)", id, orgID, name);
        }

        public void AddRole(string id, string roleID, string name)
        {
            Sql("insert into Base_Role (ID,RoleID,RoleName) values (@p0,@p1,@p2)", id, roleID, name);
        }

        public void AddUserRole(string userID, string roleID)
        {
            Sql("insert into Base_UserRole (UserID,RoleID) values (@p0,@p1)", userID, roleID);
        }

        public void AddBizEntity(string id, string name)
        {
            Sql("insert into Base_BizEntity (ID,BizEntityName,BizClass) values (@p0,@p1,0)", id, name);
        }

        /// <summary>
        /// A table made as the designer makes it (columns "code:name:type[:auto-code rule or formula]") and its Base_BizData
        /// row in entity beid; a detail (master given) relates its column "mid" to the master's ID.
        /// </summary>
        public BizData Entity(string beid, string code, string name, BizData master, params string[] cols)
        {
            DataEntityManager dem = new DataEntityManager();
            dem.SetContext(Context);
            string deid = dem.Insert(new DataEntity(null, code, name, true, EntityClasses.BizEntity, false, null, false, false, "", ""), "");
            DataColumnManager dcm = new DataColumnManager();
            dcm.SetContext(Context);
            foreach (string[] c in cols.Select(c => c.Split(':', 4)))
            {
                IncreaseRules rule = 0;
                bool auto = c.Length > 3 && Enum.TryParse(c[3], out rule);
                Assert.True(dcm.Insert(new DataColumn { DataEntityID = deid, Code = c[0], Name = c[1], DataType = Enum.Parse<DataTypes>(c[2]),
                    MaxLength = 50, DecimalDigits = 2, DateFormat = "yyyy-MM-dd", IsCanSum = c[2] == "Number", AutoIncrease = auto,
                    IncreaseRule = auto ? rule : 0, Formula = c.Length > 3 && !auto ? c[3] : "" }));
            }
            if (master == null)
                AddBizEntity(beid, name);
            string bdid = beid + code;
            Sql("insert into Base_BizData (ID,BizEntityID,DataEntityID,IsPrimary,RelatedColumnID,RelatedMainColumnID) values (@p0,@p1,@p2,@p3,@p4,@p5)",
                bdid, beid, deid, master == null, master == null ? "" : dcm.GetByCode(deid, "mid").ID,
                master == null ? "" : dcm.GetByCode(master.DataEntityID, "ID").ID);
            return new BizDataManager().Get(bdid);
        }

        /// <summary>
        /// The entity's columns as a form hands them in, given values by name.
        /// </summary>
        public List<DataColumn> Row(BizData bd, params (string Name, object Value)[] values)
        {
            List<DataColumn> list = new DataColumnManager().GetAll(bd.DataEntityID).ToList();
            foreach (var v in values)
            {
                DataColumn dc = list.Single(c => c.Name == v.Name);
                dc.Value = v.Value;
                dc.Text = SqlCommon.GetString(v.Value);
            }
            return list;
        }

        /// <summary>
        /// A user added through the user screen (password "pw"); returns its ID.
        /// </summary>
        public string AddUser(string name, string org = "")
        {
            UserManager users = new UserManager();
            users.SetContext(Context);
            Assert.True(users.Insert(new User { Name = name, ORG = org, Password = "pw" }));
            return users.GetByName(name).ID;
        }

        /// <summary>
        /// The context a front end builds when the user logs in: its roles, the system parameters.
        /// </summary>
        public CurrentContext Login(string id, string name, string org = "", params string[] roles)
        {
            CurrentContext c = new CurrentContext { UserID = id, UserName = name, LoginName = name, ORGID = org, SysPara = Context.SysPara };
            foreach (string r in roles)
                c.RoleList.Add(new Role(r, r, r));
            return c;
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
