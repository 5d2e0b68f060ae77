namespace Core.Rest
{
    /// <summary>
    /// A line of a transfer order to receive, as the web service sends it in
    /// TransferOrderReceive.Items.
    /// </summary>
    public class TransferOrderItemReceive
    {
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
        /// Comma-separated serial numbers.
        /// </summary>
        public string SerialNumbers { get; set; }
        public double ShippedCount { get; set; }
        public int LocationId { get; set; }

        /// <summary>
        /// Key of the line's offline copy (transferorderitemreceiveoffline), null or 0 when none.
        /// </summary>
        public int? offlineTransferOrderItemId { get; set; }

        public TransferOrderItemReceive()
        {

        }

        /// <summary>
        /// Copies every field of another line.
        /// </summary>
        public TransferOrderItemReceive(TransferOrderItemReceive other)
        {
            if (other == null)
            {
                return;
            }
            TransferOrderItemId = other.TransferOrderItemId;
            ItemId = other.ItemId;
            Sku = other.Sku;
            Description = other.Description;
            Quantity = other.Quantity;
            UOM = other.UOM;
            AllocatedQuantity = other.AllocatedQuantity;
            PickedQuantity = other.PickedQuantity;
            DeliveredQuantity = other.DeliveredQuantity;
            ReceivedQuantity = other.ReceivedQuantity;
            SerialNumbers = other.SerialNumbers;
            ShippedCount = other.ShippedCount;
            LocationId = other.LocationId;
            offlineTransferOrderItemId = other.offlineTransferOrderItemId;
        }
    }

    /// <summary>
    /// A transfer order line with the keys of its offline copy, used while receiving: each
    /// received entry (location, quantity, serials) is one of these.
    /// </summary>
    public class TransferOrderItemReceiveExtra : TransferOrderItemReceive
    {
        /// <summary>
        /// Key of the line in transferorderitemreceiveoffline.
        /// </summary>
        public int OfflineTransferOrderItemId { get; set; }

        /// <summary>
        /// Key of the order in transferorderreceiveoffline.
        /// </summary>
        public int OfflineTransferOrderId { get; set; }

        public TransferOrderItemReceiveExtra()
        {

        }

        /// <summary>
        /// Copies a line (a null line gives an empty one); the offline keys are copied too when
        /// the line is itself an extended one.
        /// </summary>
        public TransferOrderItemReceiveExtra(TransferOrderItemReceive item) : base(item)
        {
            if (item is TransferOrderItemReceiveExtra extra)
            {
                OfflineTransferOrderItemId = extra.OfflineTransferOrderItemId;
                OfflineTransferOrderId = extra.OfflineTransferOrderId;
            }
            else if (item?.offlineTransferOrderItemId != null)
            {
                OfflineTransferOrderItemId = item.offlineTransferOrderItemId.Value;
            }
        }
    }

    /// <summary>
    /// One received line in the body of PUT /transfer-orders/{id}/receive.
    /// </summary>
    public class TransferOrderReceiveItem
    {
        public int? transferOrderItemId { get; set; }
        public int itemId { get; set; }
        public string sku { get; set; }
        public double quantity { get; set; }
        public string[] serialNumbers { get; set; }

        public TransferOrderReceiveItem()
        {

        }

        /// <summary>
        /// Takes the line's ids, its received quantity and its comma-separated serials.
        /// </summary>
        public TransferOrderReceiveItem(TransferOrderItemReceiveExtra item)
        {
            transferOrderItemId = item.TransferOrderItemId;
            itemId = item.ItemId;
            sku = item.Sku;
            quantity = item.ReceivedQuantity;
            serialNumbers = string.IsNullOrEmpty(item.SerialNumbers)
                ? new string[0]
                : item.SerialNumbers.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
    }
}
