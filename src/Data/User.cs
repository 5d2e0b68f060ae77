using System;
using SQLite;

namespace Core.Data
{
    /// <summary>
    /// A user row of the downloaded core database (zen_core). securekey and mobiletoken are the
    /// credentials the REST calls send; userpasswordhash is the lower-case SHA-1 hex of the
    /// password, used for signing in offline.
    /// </summary>
    [Table("users")]
    public class User
    {
        [PrimaryKey]
        public int userid { get; set; }
        public string userloginname { get; set; }
        public string username { get; set; }
        public string useravatar { get; set; }
        public string userpasswordhash { get; set; }
        public string securekey { get; set; }
        public string mobiletoken { get; set; }
        public int whid { get; set; }
        public int clientid { get; set; }
        public bool restrictwarehouses { get; set; }
        public bool restrictcategories { get; set; }
        public bool restrictsuppliers { get; set; }
        public int specifyputaway { get; set; }
    }
}
