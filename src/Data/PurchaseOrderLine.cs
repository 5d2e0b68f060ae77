using SQLite;

namespace Core.Data
{
    /// <summary>
    /// A purchase order line: polqty ordered, delivered received so far, locationid the line's
    /// receiving location. The user fields are copied from the item master when the order is
    /// loaded.
    /// </summary>
    [Table("poline")]
    public class PurchaseOrderLine
    {
        [PrimaryKey]
        public int polid { get; set; }
        public int pohid { get; set; }
        public int polimasterid { get; set; }
        public string polvitemno { get; set; }
        public string poldesc { get; set; }
        public string poluom { get; set; }
        public double polqty { get; set; }
        public double delivered { get; set; }
        public decimal polunitcost { get; set; }
        public int locationid { get; set; }
        public string userfield1 { get; set; }
        public string userfield2 { get; set; }
        public string userfield3 { get; set; }
        public string userfield4 { get; set; }
        public string userfield5 { get; set; }

        public PurchaseOrderLine()
        {

        }
    }
}
