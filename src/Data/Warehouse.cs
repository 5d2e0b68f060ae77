using SQLite;

namespace Core.Data
{
    /// <summary>
    /// A warehouse of the company (core database).
    /// </summary>
    [Table("warehouse")]
    public class Warehouse
    {
        [PrimaryKey]
        public int whid { get; set; }
        public string whname { get; set; }
    }
}
