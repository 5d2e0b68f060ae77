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
    /// The order reference nested in a customer order allocation.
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
