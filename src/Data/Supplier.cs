using SQLite;

namespace Core.Data
{
    /// <summary>
    /// A supplier (core database); clientid &gt; 0 ties it to one client's items.
    /// </summary>
    [Table("supplier")]
    public class Supplier
    {
        [PrimaryKey]
        public int supplierid { get; set; }
        public string suppliername { get; set; }
        public int clientid { get; set; }
    }
}
