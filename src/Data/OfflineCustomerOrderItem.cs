/*
 * A sqlite-net row that stores one customer order line for offline use. Its own auto-increment
 * key, offlinecustomerorderitemid, is separate from CustomerOrderItemId. The row keeps item,
 * warehouse and location names next to their ids, together with ordered, allocated, picked and
 * shipped quantities and optional lot and expiry data.
 */
using SQLite;
using System;

namespace Core.Data
{
    [Table("offlinecustomerorderitem")]
    public class OfflineCustomerOrderItem
    {
        /// <summary>
        /// Assigned by SQLite on insert, so a new object starts at 0.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int offlinecustomerorderitemid { get; set; }
        public int CustomerOrderItemId { get; set; }
        public int CustomerOrderId { get; set; }
        public int CompanyId { get; set; }
        public int IMasterId { get; set; }
        public string SKU { get; set; }
        public string UPC { get; set; }
        public string Description { get; set; }
        public double OrderQuantity { get; set; }
        public string OrderUOM { get; set; }
        public double Quantity { get; set; }
        public double CustomerPrice { get; set; }
        public double DiscountPercentage { get; set; }
        public bool PartOfKit { get; set; }
        public int ColorIndex { get; set; }
        public int WarehouseId { get; set; }
        public string WarehouseName { get; set; }
        public int LocationId { get; set; }
        public string LocationName { get; set; }
        public double AllocatedQuantity { get; set; }
        public double PickedQuantity { get; set; }
        public double ShippedQuantity { get; set; }
        public string LotNumber { get; set; }
        /// <summary>
        /// Null when no expiration date is stored.
        /// </summary>
        public DateTime? ExpirationDate { get; set; }
        public bool Serialized { get; set; }

        public OfflineCustomerOrderItem()
        {

        }

    }
}
