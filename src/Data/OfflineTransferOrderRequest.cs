using Newtonsoft.Json;
using SQLite;

namespace Core.Data
{
    /// <summary>
    /// A transfer-order request saved on the device while offline (offlinetransferorderrequest);
    /// its lines are in offlinetransferorderrequestitems.
    /// </summary>
    [Table("offlinetransferorderrequest")]
    public class OfflineTransferOrderRequest
    {
        [PrimaryKey, AutoIncrement]
        public int offlineTransferOrderRequestId { get; set; }
        /// <summary>
        /// The server's order number, 0 while the request has none.
        /// </summary>
        public int transferOrderId { get; set; }
        public int originWarehouseId { get; set; }
        public string originWarehouseName { get; set; }
        public int destinationWarehouseId { get; set; }
        public string destinationWarehouseName { get; set; }
        public DateTime requiredBy { get; set; }
        [NotNull]
        public string note { get; set; } = "";
        public int companyId { get; set; }

        public OfflineTransferOrderRequest()
        {

        }
    }

    /// <summary>
    /// A line of a transfer-order request (offlinetransferorderrequestitems). The same class is the
    /// row of the par-level queries on the reference database, whose columns are aliased to these
    /// names, and is sent as offlineItems of a new request.
    /// </summary>
    [Table("offlinetransferorderrequestitems")]
    public class OfflineTransferOrderRequestItems
    {
        [PrimaryKey, AutoIncrement]
        public int? offlineTransferOrderRequestItemId { get; set; }
        public int offlineTransferOrderRequestId { get; set; }
        public int? transferOrderItemId { get; set; }
        public int imasterid { get; set; }
        public string sku { get; set; }
        public string description { get; set; }
        /// <summary>
        /// Stock at the requesting (destination) warehouse.
        /// </summary>
        public double stock { get; set; }
        public double requestCount { get; set; }
        public double parLevel { get; set; }
        /// <summary>
        /// Stock at the warehouse the items are requested from.
        /// </summary>
        public double stockAtRequestedWarehouse { get; set; }
        public string iMasterImage { get; set; }

        /// <summary>
        /// The stock at the requesting warehouse (same value as stock).
        /// </summary>
        [Ignore, JsonIgnore]
        public double instock => stock;

        public OfflineTransferOrderRequestItems()
        {

        }
    }

    /// <summary>
    /// A change to a server transfer order made while offline (for now: a cancel), replayed when
    /// the connection comes back.
    /// </summary>
    [Table("editedofflinetransferorderrequest")]
    public class EditedOfflineTransferOrderRequest
    {
        [PrimaryKey, AutoIncrement]
        public int editedOfflineTransferOrderRequestId { get; set; }
        public int companyId { get; set; }
        public int offlineTransferOrderId { get; set; }
        public bool isCancelEdit { get; set; }
        public int userId { get; set; }
        public string userName { get; set; }

        public EditedOfflineTransferOrderRequest()
        {

        }
    }
}
