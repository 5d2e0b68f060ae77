using SQLite;

namespace Core.Data
{
    /// <summary>
    /// A warehouse a restricted user may work in (core database).
    /// </summary>
    [Table("userrestrictwarehouses")]
    public class UserRestrictWarehouses
    {
        public int userid { get; set; }
        public int whid { get; set; }
    }

    /// <summary>
    /// A supplier a restricted user may receive from (core database).
    /// </summary>
    [Table("userrestrictsuppliers")]
    public class UserRestrictSuppliers
    {
        public int userid { get; set; }
        public int supplierid { get; set; }
    }
}
