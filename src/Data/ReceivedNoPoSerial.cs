using SQLite;

namespace Core.Data
{
    /// <summary>
    /// A serial of a receipt without a purchase order, waiting to be uploaded.
    /// </summary>
    [Table("receivednoposerial")]
    public class ReceivedNoPoSerial
    {
        [PrimaryKey, AutoIncrement]
        public int receivednoposerialid { get; set; }
        public int receiptid { get; set; }
        public int imasterid { get; set; }
        public string ponumber { get; set; }
        public int invlocationid { get; set; }
        public string serialno { get; set; }

        public ReceivedNoPoSerial()
        {

        }
    }
}
