using System;
using System.Collections.Generic;
using SQLite;

namespace Core.Rest
{
    /// <summary>
    /// A customer order as the web service lists it for picking, with its allocations and the
    /// serials available for them when they were asked for. The inventory database keeps the
    /// header fields in its customerorder table; the lists are not stored.
    /// </summary>
    [Table("customerorder")]
    public class CustomerOrder
    {
        [PrimaryKey]
        public int CustomerOrderId { get; set; }
        public string OrderNumber { get; set; }
        public int CustomerId { get; set; }
        public string CustomerFullName { get; set; }
        public DateTime? OrderedDate { get; set; }
        public int PickClaimerId { get; set; }
        public int ColorIndex { get; set; }
        public bool PartiallyAllocated { get; set; }
        public int PickedCount { get; set; }
        public int DropShipCount { get; set; }
        public int OrderedCount { get; set; }
        public int WhId { get; set; }
        [Ignore]
        public List<CustomerOrderItemAllocation> Allocations { get; set; }
        [Ignore]
        public List<AvailableSerials> AvailableSerials { get; set; }

        public CustomerOrder()
        {

        }
    }

    /// <summary>
    /// A customer order line without its allocations.
    /// </summary>
    public class CustomerOrderItem
    {
        public int CustomerOrderItemId { get; set; }
        public CustomerOrderMini CustomerOrder { get; set; }
        public ItemMasterMini ItemMaster { get; set; }
        public double OrderQuantity { get; set; }
        public string OrderUOM { get; set; }
        public double Quantity { get; set; }
        public double PickedQuantity { get; set; }
        public double ShippedQuantity { get; set; }
    }
}
