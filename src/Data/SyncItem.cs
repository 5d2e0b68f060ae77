using System;
using SQLite;

namespace Core.Data
{
    /// <summary>
    /// A pending change of the inventory database, uploaded with the other change tables.
    /// </summary>
    [Table("syncitem")]
    public class SyncItem
    {
        [PrimaryKey, AutoIncrement]
        public int syncitemid { get; set; }
        public string itemtype { get; set; }
        public int itemid { get; set; }
        public DateTime datecreated { get; set; }
    }
}
