using Core.Rest;
using SQLite;

namespace Core.Data
{
    /// <summary>
    /// A serial number. The same class is a row of the inventory database's serials table
    /// (lower-case columns) and the serial the web service sends (SerialId, SerialNumber and the
    /// nested item, location, company and warehouse). ReserveForOrderId and ReserveForTransferId
    /// hold the customer or transfer order item the serial is reserved for (0 = free); SQLite
    /// matches them to the reservefororderid and reservefortransferid columns.
    /// </summary>
    [Table("serials")]
    public class Serial
    {
        public int SerialId { get; set; }
        public string serialno { get; set; }
        public int imasterid { get; set; }
        public int invlocationid { get; set; }
        public int reserved { get; set; }
        public int limbo { get; set; }
        public int damaged { get; set; }
        public int ClientId { get; set; }
        public int ReserveForOrderId { get; set; }
        public int ReserveForTransferId { get; set; }

        /// <summary>
        /// The web service's name for serialno.
        /// </summary>
        [Ignore]
        public string SerialNumber
        {
            get => serialno;
            set => serialno = value;
        }

        [Ignore]
        public ItemMasterMini Item { get; set; }
        [Ignore]
        public LocationMini Location { get; set; }
        [Ignore]
        public CompanyMini Company { get; set; }
        [Ignore]
        public WarehouseMini Warehouse { get; set; }

        public Serial()
        {

        }
    }
}
