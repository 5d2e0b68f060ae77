/*
 * A sqlite-net row that holds one serial number for offline use, with its item, warehouse and
 * location ids and names. The ReserveFor and AvailableFor columns store customer order and
 * transfer order ids. offlineserialid is the local auto-increment key, separate from SerialId.
 */
using SQLite;

namespace Core.Data
{
    [Table("offlineserial")]
    public class OfflineSerial
    {
        [PrimaryKey, AutoIncrement]
        public int offlineserialid { get; set; }
        public int SerialId { get; set; }
        public string SerialNumber { get; set; }
        public int CompanyId { get; set; }
        public int IMasterId { get; set; }
        public string SKU { get; set; }
        public string UPC { get; set; }
        public string Description { get; set; }
        public int WarehouseId { get; set; }
        public string WarehouseName { get; set; }
        public int LocationId { get; set; }
        public string LocationName { get; set; }
        public int ClientId { get; set; }
        public int ReserveForOrderId { get; set; }
        public int ReserveForTransferId { get; set; }
        public int AvailableForCustomerOrderId { get; set; }
        public int AvailableForTransferOrderId { get; set; }

        public OfflineSerial()
        {
        }
    }
}
