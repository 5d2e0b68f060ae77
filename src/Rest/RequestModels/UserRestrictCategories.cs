using SQLite;

namespace Core.Rest.RequestModels
{
    /// <summary>
    /// A category a restricted user may see (reference database).
    /// </summary>
    [Table("userrestrictcategories")]
    public class UserRestrictCategories
    {
        public int userid { get; set; }
        public int categoryid { get; set; }
    }
}
