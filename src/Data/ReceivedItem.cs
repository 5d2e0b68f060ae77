using SQLite;

namespace Core.Data
{
    /// <summary>
    /// A received quantity of a purchase order line, waiting to be uploaded. Dates are stored as
    /// text (yyyy-MM-dd HH:mm:ss; 0001-01-01 00:00:00 = none).
    /// </summary>
    [Table("receiveditem")]
    public class ReceivedItem
    {
        [PrimaryKey, AutoIncrement]
        public int receiveditemid { get; set; }
        public int receiptid { get; set; }
        public int? polid { get; set; }
        public int? pohid { get; set; }
        public int invlocationid { get; set; }
        public string delivereduom { get; set; }
        public double deliveredquantity { get; set; }
        public decimal purchasedprice { get; set; }
        public string datedelivered { get; set; }
        public string lotnumber { get; set; }
        public string expirydate { get; set; }

        public ReceivedItem()
        {

        }
    }
}
