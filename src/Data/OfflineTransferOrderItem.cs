/*
 * A sqlite-net row that stores one transfer order line for offline use: item, quantity and unit of
 * measure, warehouse and location, allocated and picked quantities, and an optional lot, expiry
 * and serial flag.
 */
using SQLite;
using System;

namespace Core.Data
{
    [Table("offlinetransferorderitem")]
    public class OfflineTransferOrderItem
    {
        /// <summary>
        /// In this table the local auto-increment key column is named offlineorderid;
        /// TransferOrderItemId holds the line's own id.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int offlineorderid { get; set; }
        public int TransferOrderItemId { get; set; }
        public int TransferOrderId { get; set; }
        public int CompanyId { get; set; }
        public int IMasterId { get; set; }
        public string SKU { get; set; }
        public string UPC { get; set; }
        public string Description { get; set; }
        public double Quantity { get; set; }
        public string UOM { get; set; }
        public int ColorIndex { get; set; }
        public int WarehouseId { get; set; }
        public string WarehouseName { get; set; }
        public int LocationId { get; set; }
        public string LocationName { get; set; }
        public double AllocatedQuantity { get; set; }
        public double PickedQuantity { get; set; }
        public string LotNumber { get; set; }
        /// <summary>
        /// Null when no expiration date is stored.
        /// </summary>
        public DateTime? ExpirationDate { get; set; }
        public bool Serialized { get; set; }

        public OfflineTransferOrderItem()
        {

        }

    }
}
