using SQLite;

namespace Core.Data
{
    /// <summary>
    /// A serial received against a purchase order line, waiting to be uploaded.
    /// </summary>
    [Table("receivedserial")]
    public class ReceivedSerial
    {
        [PrimaryKey, AutoIncrement]
        public int receivedserialid { get; set; }
        public string serialno { get; set; }
        public int polid { get; set; }
        public int imasterid { get; set; }
        public int invlocationid { get; set; }

        public ReceivedSerial()
        {

        }
    }
}
