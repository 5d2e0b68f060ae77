using SQLite;

namespace Core.Data
{
    /// <summary>
    /// An open transfer order to receive, kept on the device (transferorderreceiveoffline): the
    /// flat form of Rest.TransferOrderReceive, with the warehouses and users as id/name columns.
    /// Its tags and lines are in tagoffline and transferorderitemreceiveoffline.
    /// </summary>
    [Table("transferorderreceiveoffline")]
    public class TransferOrderReceiveOffline
    {
        [PrimaryKey, AutoIncrement]
        public int OfflineTransferOrderReceiveId { get; set; }
        public int CompanyId { get; set; }
        public int TransferOrderId { get; set; }
        public int OriginWarehouseId { get; set; }
        public string OriginWarehouseName { get; set; }
        public int DestinationWarehouseId { get; set; }
        public string DestinationWarehouseName { get; set; }
        public bool Draft { get; set; }
        public bool Completed { get; set; }
        public DateTime RequiredBy { get; set; }
        public DateTime? CreatedDate { get; set; }
        public int PreparedByUserId { get; set; }
        public string PreparedByUserName { get; set; }
        public DateTime? PreparedDate { get; set; }
        public string ShipVia { get; set; }
        public bool Deleted { get; set; }
        public int DeletedByUserId { get; set; }
        public string DeletedByUserName { get; set; }
        public DateTime? DeletedDate { get; set; }
        public bool Cancelled { get; set; }
        public int CancelledByUserId { get; set; }
        public string CancelledByUserName { get; set; }
        public DateTime? CancelledDate { get; set; }
        public string CancelledReason { get; set; }
        public string Notes { get; set; }
        public int Shipped { get; set; }

        public TransferOrderReceiveOffline()
        {

        }
    }
}
