using SQLite;

namespace Core.Data
{
    /// <summary>
    /// An item line of a cycle count in the inventory database (cyclecountitem).
    /// </summary>
    [Table("cyclecountitem")]
    public class CycleCountItem
    {
        [PrimaryKey]
        public int cciid { get; set; }
        public int ccid { get; set; }
        public int imasterid { get; set; }

        public CycleCountItem()
        {

        }
    }
}
