using SQLite;

namespace Core.Data
{
    /// <summary>
    /// One picked quantity for a transfer order line, from one location and lot. The row is stored
    /// per company and warehouse.
    /// </summary>
    [Table("transferorderpick")]
    public class TransferOrderPick
    {
        [PrimaryKey, AutoIncrement]
        public int transferorderpickid { get; set; }
        public int userid { get; set; }
        public int transferorderid { get; set; }
        public int transferorderitemid { get; set; }
        public int locationid { get; set; }
        public string lotnumber { get; set; }
        public DateTime? expirationdate { get; set; }
        public double quantity { get; set; } = 0;
        public int companyid { get; set; }
        public int whid { get; set; }

        public TransferOrderPick()
        {

        }

    }
    /// <summary>
    /// One serial picked for a transfer order line at one location.
    /// </summary>
    [Table("transferorderpickserial")]
    public class TransferOrderPickSerial
    {
        [PrimaryKey, AutoIncrement]
        public int transferorderpickserialid { get; set; }
        public int transferorderid { get; set; }
        public int transferorderitemid { get; set; }
        public int locationid { get; set; }
        public string serial { get; set; }
        public int companyid { get; set; }
        public int whid { get; set; }

        public TransferOrderPickSerial()
        {

        }

    }
}
