using SQLite;

namespace Core.Data
{
    /// <summary>
    /// A line of a transfer order to receive, kept on the device
    /// (transferorderitemreceiveoffline), with what has been received of it so far.
    /// </summary>
    [Table("transferorderitemreceiveoffline")]
    public class TransferOrderItemReceiveOffline
    {
        [PrimaryKey, AutoIncrement]
        public int OfflineTransferOrderItemId { get; set; }
        public int OfflineTransferOrderReceiveId { get; set; }
        public int CompanyId { get; set; }
        public int? TransferOrderItemId { get; set; }
        public int ItemId { get; set; }
        public string Sku { get; set; }
        public string Description { get; set; }
        public double Quantity { get; set; }
        public string UOM { get; set; }
        public double AllocatedQuantity { get; set; }
        public double PickedQuantity { get; set; }
        public double DeliveredQuantity { get; set; }
        public double ReceivedQuantity { get; set; }
        /// <summary>
        /// Comma-separated serial numbers received.
        /// </summary>
        public string SerialNumbers { get; set; }
        public int LocationId { get; set; }
        public double ShippedCount { get; set; }

        public TransferOrderItemReceiveOffline()
        {

        }
    }
}
