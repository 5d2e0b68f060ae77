/*
 * Plain data carriers that hold an id and, for users, warehouses and locations, also a name; each
 * NewRest class has the same properties as its counterpart without the suffix.
 */
namespace Core.Rest
{
    public class CompanyMini
    {
        public int CompanyId { get; set; }
    }

    public class UserMini
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
    }

    public class UserMiniNewRest
    {
        public int UserId { get; set; }
        public string UserName { get; set; }
    }

    public class WarehouseMini
    {
        public int WarehouseId { get; set; }
        public string WarehouseName { get; set; }
    }

    public class WarehouseMiniNewRest
    {
        public int WarehouseId { get; set; }
        public string WarehouseName { get; set; }
    }

    /// <summary>
    /// Names its properties Id and Name, without the type prefix the other classes use.
    /// </summary>
    public class LocationMini
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
