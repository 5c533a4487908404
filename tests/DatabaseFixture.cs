using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;
using Pelleren.SqlServer;
using Xunit;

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

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }
}
