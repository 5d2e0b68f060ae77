namespace Core.Rest
{
    /// <summary>
    /// An open transfer order as the receiving (destination) warehouse sees it
    /// (GET /transfer-orders/?open=true). Kept on the device as transferorderreceiveoffline with
    /// its tags and lines.
    /// </summary>
    public class TransferOrderReceive
    {
        public int TransferOrderId { get; set; }
        public WarehouseMiniNewRest OriginWarehouse { get; set; }
        public WarehouseMiniNewRest DestinationWarehouse { get; set; }
        public bool Draft { get; set; }
        public bool Completed { get; set; }
        public DateTimeOffset? RequiredBy { get; set; }
        public DateTime? CreatedDate { get; set; }
        public UserMiniNewRest PreparedBy { get; set; }
        public DateTime? PreparedDate { get; set; }
        public string ShipVia { get; set; }
        public bool Deleted { get; set; }
        public UserMiniNewRest DeletedBy { get; set; }
        public DateTime? DeletedDate { get; set; }
        public bool Cancelled { get; set; }
        public UserMiniNewRest CancelledBy { get; set; }
        public DateTime? CancelledDate { get; set; }
        public string CancelledReason { get; set; }
        public string Notes { get; set; }
        /// <summary>
        /// Number of shipments made so far (0 while nothing has been shipped).
        /// </summary>
        public int Shipped { get; set; }
        public List<Tag> Tags { get; set; } = new List<Tag>();
        public List<TransferOrderItemReceive> Items { get; set; } = new List<TransferOrderItemReceive>();

        /// <summary>
        /// Key of the offline copy on the device; not sent by the web service.
        /// </summary>
        public int OfflineTransferOrderReceiveId { get; set; }
    }

    /// <summary>
    /// One page of open transfer orders.
    /// </summary>
    public class TransferOrderReceiveList
    {
        public List<TransferOrderReceive> TransferOrderReceives { get; set; }
    }

    /// <summary>
    /// A tag on a transfer order.
    /// </summary>
    public class Tag
    {
        public int TagId { get; set; }
        public string Name { get; set; }
        public string Note { get; set; }
    }
}
