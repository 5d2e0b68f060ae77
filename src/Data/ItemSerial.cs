using SQLite;

namespace Core.Data
{
    /// <summary>
    /// The link of a serial to a stock record of the inventory database (kept only in the full
    /// database; the slim database drops the table).
    /// </summary>
    [Table("itemserial")]
    public class ItemSerial
    {
        [PrimaryKey]
        public int itemserialid { get; set; }
        public int invitemid { get; set; }
        public int imasterid { get; set; }
        public string serialno { get; set; }

        public ItemSerial()
        {

        }
    }
}
