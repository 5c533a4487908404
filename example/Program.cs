/*
 * Builds a fresh run folder and config file, then creates the gmis database and runs schema.sql
 * one batch at a time. It then saves one system parameter and copies every stored parameter into a
 * CurrentContext. With that context, a user is checked, inserted, updated and read back by e-mail,
 * and each result is printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Pelleren.DataAccess;
using Pelleren.DatabaseProvider;
using Pelleren.SqlServer;

// Plays the front end's part: writes its config, builds its database, gives the managers a context, and takes a
// short tour of the library, printing what comes back.
class Program
{
    static void Main()
    {
        // The folder is an absolute path under the working directory, and the config below also
        // uses it as the Server value.
        string folder = Path.GetFullPath(Path.Combine("example", "run"));
        // Deleting the folder first means each run starts empty and builds the database again.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        string config = Path.Combine(folder, "db.config");
        File.WriteAllText(config, "<configuration><appSettings>"
            + "<add key=\"Server\" value=\"" + folder + "\"/><add key=\"User\" value=\"sa\"/>"
            + "<add key=\"Database\" value=\"gmis\"/><add key=\"Password\" value=\"\"/>"
            + "<add key=\"Provider\" value=\"Stubs.SqlServer.SqlServerFactory, Stubs\"/>"
            + "</appSettings></configuration>");
        // This is set before the first DbAccess call, so the calls below read the config written
        // above.
        DbAccess.configFileName = config;
        DbAccess.ExecuteWithMaster("create database [gmis]");
        string schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql"));
        // Multiline makes ^ and $ match at each line. Only a line holding GO alone splits the
        // script, in any case and with optional spaces, and blank pieces are skipped.
        foreach (string batch in Regex.Split(schema, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            if (batch.Trim() != "") DbAccess.ExecuteNonTransaction(batch);
        Console.WriteLine("database: " + new DatabaseManager().GetDatabaseName() + " in " + folder);

        SysParaManager sysPara = new SysParaManager();
        sysPara.Save(new SysPara { Code = "TryPwdTimes", Value = "3" });
        CurrentContext context = new CurrentContext { UserID = "admin", UserName = "admin", LoginName = "admin" };
        foreach (KeyValuePair<string, object> p in sysPara.GetAll())
        {
            // Each value becomes text because CurrentContext.SysPara holds strings.
            context.SysPara[p.Key] = p.Value.ToString();
            Console.WriteLine("system parameter " + p.Key + " = " + p.Value);
        }

        UserManager users = new UserManager();
        users.SetContext(context);
        User user = new User { Name = "张三", ORG = "001", Password = "secret", Email = "zhangsan@example.com", Mobile = "13800000000" };
        Console.WriteLine("check before insert: '" + users.CheckAdd(user) + "'");
        Console.WriteLine("insert user: " + users.Insert(user));
        User back = users.GetByName("张三");
        back.Email = user.Email;
        back.Mobile = user.Mobile;
        Console.WriteLine("update e-mail and mobile: " + users.Update(back));
        back = users.GetByEmail("zhangsan@example.com");
        Console.WriteLine("read back by e-mail: " + (back == null ? "(none)" : back.ID + " " + back.Name + " " + back.Mobile));
        Console.WriteLine("users: " + users.GetUserQty());
        Console.WriteLine("pinyin of 张三: " + SqlCommon.GetPinyin("张三") + ", wubi: " + SqlCommon.GetWBCode("张三", 0).ToUpper());
    }
}
