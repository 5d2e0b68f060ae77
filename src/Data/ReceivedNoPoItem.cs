using SQLite;

namespace Core.Data
{
    /// <summary>
    /// A line of a receipt without a purchase order, waiting to be uploaded. Dates are stored as
    /// text (yyyy-MM-dd HH:mm:ss; 0001-01-01 00:00:00 = none).
    /// </summary>
    [Table("receivednopoitem")]
    public class ReceivedNoPoItem
    {
        [PrimaryKey, AutoIncrement]
        public int receivednopoitemid { get; set; }
        public int receiptid { get; set; }
        public int imasterid { get; set; }
        public string ponumber { get; set; }
        public int invlocationid { get; set; }
        public int invtargetlocationid { get; set; }
        public double deliveredquantity { get; set; }
        public string delivereduom { get; set; }
        public decimal purchasedprice { get; set; }
        public string datedelivered { get; set; }
        public string lotnumber { get; set; }
        public string expirydate { get; set; }

        public ReceivedNoPoItem()
        {

        }
    }
}
