using System;
using System.Collections.Generic;

namespace Core.Rest
{
    /// <summary>
    /// A transfer order as the web service lists it for picking at its origin warehouse (with its
    /// allocations and available serials when asked for), and as it answers a receive.
    /// </summary>
    public class TransferOrder
    {
        public int TransferOrderId { get; set; }
        public string OrderNumber { get; set; }
        public WarehouseMini OriginWarehouse { get; set; }
        public WarehouseMini DestinationWarehouse { get; set; }
        public DateTime? OrderedDate { get; set; }
        public int PickClaimerId { get; set; }
        public int ColorIndex { get; set; }
        public bool PartiallyAllocated { get; set; }
        public int PickedCount { get; set; }
        public int DropShipCount { get; set; }
        public int OrderedCount { get; set; }
        public bool Completed { get; set; }
        public List<TransferOrderItemAllocation> Allocations { get; set; }
        public List<AvailableSerials> AvailableSerials { get; set; }

        public TransferOrder()
        {

        }
    }

    /// <summary>
    /// A transfer order line without its allocations.
    /// </summary>
    public class TransferOrderItem
    {
        public int TransferOrderItemId { get; set; }
        public TransferOrderMini TransferOrder { get; set; }
        public ItemMasterMini ItemMaster { get; set; }
        public double Quantity { get; set; }
        public string UOM { get; set; }
        public double PickedQuantity { get; set; }
    }
}
