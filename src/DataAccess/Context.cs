// Pelleren.DataAccess: the signed-in user's context handed to the managers, and the shared metadata caches.
using System;
using System.Collections.Generic;

namespace Pelleren.DataAccess
{
    /// <summary>
    /// Every property starts non-null: the strings are empty, the lists and SysPara are empty, and
    /// LoginDate is the local time of construction. Code can therefore use a fresh context without
    /// null checks.
    /// </summary>
    public class CurrentContext
    {
        public string UserID { get; set; } = "";
        public string UserName { get; set; } = "";
        public string LoginName { get; set; } = "";
        public string ORGID { get; set; } = "";
        public string ORGName { get; set; } = "";
        public string OrgFullID { get; set; } = "";
        public DateTime LoginDate { get; set; } = DateTime.Now;
        public IList<Role> RoleList { get; set; } = new List<Role>();
        public IList<Role> AccreditRole { get; set; } = new List<Role>();
        public IList<User> AccreditFromUser { get; set; } = new List<User>();
        public IList<RoleRight> Right { get; set; } = new List<RoleRight>();
        public IList<RoleDataRight> RoleDataRight { get; set; } = new List<RoleDataRight>();
        public Dictionary<string, string> SysPara { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Being static, these caches are shared by every manager and thread in the process. Assigning
    /// a property replaces the whole dictionary rather than merging into it.
    /// </summary>
    public static class Context
    {
        // Null until a reader creates one; DatabaseProvider.DatabaseContext.Clear() nulls them all.
        public static Dictionary<string, DataColumn> AllDataColumn { get; set; }
        public static Dictionary<string, List<BizColumn>> Bcs { get; set; }
        public static Dictionary<string, IList<BizData>> Bds { get; set; }
        public static Dictionary<string, string> BizDefaultValue { get; set; }
        public static Dictionary<string, string> DcCode { get; set; }
        public static Dictionary<string, string> DeCode { get; set; }
        public static Dictionary<string, IList<DataColumn>> ColsByFilter { get; set; }
        public static Dictionary<string, IList<DataColumn>> Dcs { get; set; }
    }
}
