using SQLite;

namespace Core.Data
{
    /// <summary>
    /// One role of a user (core database), e.g. ADMIN, PICK, STOCK, RECEIVE.
    /// </summary>
    [Table("userroles")]
    public class Roles
    {
        public int userid { get; set; }
        public string rolecode { get; set; }
    }
}
