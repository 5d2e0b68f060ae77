using Core.Data;
using Newtonsoft.Json;

namespace Core.Rest
{
    /// <summary>
    /// A request for stock from another warehouse: sent to POST /transfer-orders/ (new) or
    /// PUT /transfer-orders/{id} (edit), kept offline in offlinetransferorderrequest while there is
    /// no connection, and shown as a row of the transfer-order request list.
    /// </summary>
    public class TransferOrderRequest
    {
        public int originWarehouseId { get; set; }
        public string originWarehouseName { get; set; }
        public int destinationWarehouseId { get; set; }
        public string destinationWarehouseName { get; set; }
        public DateTime requiredBy { get; set; }
        public List<TransferOrderRequestItem> items { get; set; }
        public List<OfflineTransferOrderRequestItems> offlineItems { get; set; }
        public string notes { get; set; }

        #region Shown in the request list (not sent)

        /// <summary>
        /// The server's order number as text; "--" for a request kept offline that has no number yet.
        /// </summary>
        [JsonIgnore]
        public string TransferOrderId { get; set; }

        /// <summary>
        /// Key of the offline copy (offlinetransferorderrequest), 0 when not stored on the device.
        /// </summary>
        [JsonIgnore]
        public int OfflineRequestId { get; set; }

        [JsonIgnore]
        public TransferOrderRequestOrReceive RequestOrReceive { get; set; }

        [JsonIgnore]
        public DateTime RequiredBy => requiredBy;

        [JsonIgnore]
        public WarehouseMini OriginWarehouse => new WarehouseMini
        {
            WarehouseId = originWarehouseId,
            WarehouseName = originWarehouseName
        };

        [JsonIgnore]
        public WarehouseMini DestinationWarehouse => new WarehouseMini
        {
            WarehouseId = destinationWarehouseId,
            WarehouseName = destinationWarehouseName
        };

        #endregion
    }

    /// <summary>
    /// A line of a transfer-order request; id is the server line id of an existing line and is
    /// left out for a new one.
    /// </summary>
    public class TransferOrderRequestItem
    {
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? id { get; set; }
        public int itemId { get; set; }
        public string sku { get; set; }
        public double quantity { get; set; }
        public double instock { get; set; }
        public double originwarehousestock { get; set; }
        public double parlevel { get; set; }
    }

    /// <summary>
    /// Tells a row of the request list whether it is an offline request (isRequest) or an open
    /// transfer order to receive, with the offline key of either.
    /// </summary>
    public class TransferOrderRequestOrReceive
    {
        public int offlineId { get; set; }
        public bool isRequest { get; set; }
    }

    /// <summary>
    /// Answer of the transfer-order create / edit / cancel calls; a TransferOrderId of 0 or less
    /// means the body is an error.
    /// </summary>
    public class TransferOrderResponse
    {
        public int TransferOrderId { get; set; }
    }
}
