namespace Core.Rest
{
    /// <summary>
    /// A stock adjustment of one item, sent to POST /cycle-counts/adjustments/ (camelCase JSON of
    /// the new API). Kept on the device as offlinestockadjustment while offline.
    /// </summary>
    public class StockAdjustment
    {
        public int itemId { get; set; }
        public string itemSku { get; set; }
        public int warehouseId { get; set; }
        public string warehouseName { get; set; }
        public int clientId { get; set; }
        public string clientName { get; set; }
        public string note { get; set; }
        /// <summary>
        /// Key of the offline copy, 0 when the adjustment was never stored on the device.
        /// </summary>
        public int offlinestockadjustmentid { get; set; }
        public List<InventoryItemNewRest> inventory { get; set; } = new List<InventoryItemNewRest>();
    }

    /// <summary>
    /// The counted stock of the adjusted item at one location (lot, expiry, serial).
    /// </summary>
    public class InventoryItemNewRest
    {
        public int locationId { get; set; }
        public string locationName { get; set; }
        public int found { get; set; }
        public int damaged { get; set; }
        public string serialNumber { get; set; }
        public string lotNumber { get; set; }
        public DateTime? expirationDate { get; set; }
    }
}
