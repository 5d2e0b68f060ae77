namespace Core.Rest
{
    /// <summary>
    /// The item reference nested in allocations and serials.
    /// </summary>
    public class ItemMasterMini
    {
        public int IMasterId { get; set; }
        public string SKU { get; set; }
        public string UPC { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// The order reference nested in a customer order allocation. The app keeps the line's
    /// customer order id in CompanyId when it stores the line offline and reads it back from
    /// there, so the web service sends the order id in both members.
    /// </summary>
    public class CustomerOrderMini
    {
        public int CustomerOrderId { get; set; }
        public int CompanyId { get; set; }
    }

    /// <summary>
    /// The order reference nested in a transfer order allocation.
    /// </summary>
    public class TransferOrderMini
    {
        public int TransferOrderId { get; set; }
    }
}
