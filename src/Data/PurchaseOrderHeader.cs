using SQLite;
using System;

namespace Core.Data
{
    /// <summary>
    /// An open purchase order header of the inventory database. PurchaseOrder extends it with the
    /// lines and copies these fields in MapHeaderFields.
    /// </summary>
    [Table("poheader")]
    public class PurchaseOrderHeader
    {
        [PrimaryKey]
        public int pohid { get; set; }
        public string pohaltid { get; set; }
        public int whid { get; set; }
        public DateTime? pohrequiredby { get; set; }
        public string pohshipmethod { get; set; }
        public string pohterms { get; set; }
        public string pohpreparedby { get; set; }
        public DateTime? pohprepareddate { get; set; }
        public int pohsupplierid { get; set; }
        public int clientid { get; set; }
        public DateTime? pohcreateddate { get; set; }
        public int purchasedforclient { get; set; }
        public string notes { get; set; }
        public string suppliername { get; set; }
        public int colorIndex { get; set; }

        public PurchaseOrderHeader()
        {

        }
    }
}
