using SQLite;

namespace Core.Data
{
    /// <summary>
    /// A customer order line of the inventory database (kept only in the full database; the slim
    /// database drops the table).
    /// </summary>
    [Table("customerorderitems")]
    public class CustomerOrderItems
    {
        [PrimaryKey]
        public int customerorderitemid { get; set; }
        public int customerorderid { get; set; }
        public int imasterid { get; set; }
        public double quantity { get; set; }
        public string uom { get; set; }
        public double pickedquantity { get; set; }
        public double shippedquantity { get; set; }

        public CustomerOrderItems()
        {

        }
    }

    /// <summary>
    /// A customer order status of the inventory database.
    /// </summary>
    [Table("customerorderstatus")]
    public class CustomerOrderStatus
    {
        [PrimaryKey]
        public int customerorderstatusid { get; set; }
        public string statusname { get; set; }

        public CustomerOrderStatus()
        {

        }
    }

    /// <summary>
    /// A pick made on the device against a customer order line, waiting to be uploaded.
    /// </summary>
    [Table("pickeditem")]
    public class PickedItem
    {
        [PrimaryKey, AutoIncrement]
        public int pickeditemid { get; set; }
        public int customerorderid { get; set; }
        public int customerorderitemid { get; set; }
        public int imasterid { get; set; }
        public int invlocationid { get; set; }
        public string lotnumber { get; set; }
        public double quantity { get; set; }
        public int userid { get; set; }
        public string datepicked { get; set; }

        public PickedItem()
        {

        }
    }
}
