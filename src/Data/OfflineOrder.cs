/*
 * A sqlite-net row that summarises one order for offline use. It has a local auto-increment key,
 * offlineorderid, and columns for both a customer order id and a transfer order id, plus picked,
 * drop-ship and ordered counts and warehouse and company ids.
 */
using SQLite;
using System;

namespace Core.Data
{
    [Table("offlineorder")]
    public class OfflineOrder
    {
        [PrimaryKey, AutoIncrement]
        public int offlineorderid { get; set; }
        public int CustomerOrderId { get; set; }
        public int TransferOrderId { get; set; }
        public string OrderNumber { get; set; }
        public string CustomerFullName { get; set; }
        /// <summary>
        /// Null when no order date is stored.
        /// </summary>
        public DateTime? OrderedDate { get; set; }
        public int PickClaimerId { get; set; }
        public int ColorIndex { get; set; }
        public bool PartiallyAllocated { get; set; }
        public int PickedCount { get; set; }
        public int DropShipCount { get; set; }
        public int OrderedCount { get; set; }
        public int WhId { get; set; }
        public int CompanyId { get; set; }

        public OfflineOrder()
        {

        }

    }
}
