/*
 * Turns a customer order or a transfer order into the single Order shape the picking list uses.
 * Each converting constructor copies the shared claim and count fields, and fills only its own
 * kind's id and allocation list. It also replaces a missing allocation or serial list with an
 * empty one, so the three lists are not null right after any constructor runs.
 */
using System;
using System.Collections.Generic;

namespace Core.Rest
{
    /// <summary>
    /// A customer or transfer order in the picking list. Exactly one of CustomerOrderId and
    /// TransferOrderId is above 0. COItems / TOItems and AvailableSerials are carried along when
    /// the orders were fetched with their allocations, for saving them offline.
    /// </summary>
    public class Order
    {
        public int CustomerOrderId { get; set; }
        public int TransferOrderId { get; set; }
        public int CustomerId { get; set; }
        public string OrderNumber { get; set; }
        public string CustomerFullName { get; set; }
        public DateTime? OrderedDate { get; set; }
        public int PickClaimerId { get; set; }
        public int ColorIndex { get; set; }
        public bool PartiallyAllocated { get; set; }
        public int PickedCount { get; set; }
        public int DropShipCount { get; set; }
        public int OrderedCount { get; set; }
        /// <summary>
        /// Warehouse the order is picked from; a transfer order with no origin warehouse gets 0.
        /// </summary>
        public int WhId { get; set; }
        /// <summary>
        /// The initializers give every constructor empty lists to start from, so the list belonging
        /// to the other kind of order stays empty rather than null.
        /// </summary>
        public List<CustomerOrderItemAllocation> COItems { get; set; } = new List<CustomerOrderItemAllocation>();
        public List<TransferOrderItemAllocation> TOItems { get; set; } = new List<TransferOrderItemAllocation>();
        public List<AvailableSerials> AvailableSerials { get; set; } = new List<AvailableSerials>();

        public Order()
        {

        }

        /// <summary>
        /// The customer order is dereferenced without a check, so it must not be null; TOItems
        /// keeps its empty initial list.
        /// </summary>
        public Order(CustomerOrder customerOrder)
        {
            CustomerOrderId = customerOrder.CustomerOrderId;
            TransferOrderId = 0;
            CustomerId = customerOrder.CustomerId;
            OrderNumber = customerOrder.OrderNumber;
            CustomerFullName = customerOrder.CustomerFullName;
            OrderedDate = customerOrder.OrderedDate;
            PickClaimerId = customerOrder.PickClaimerId;
            ColorIndex = customerOrder.ColorIndex;
            PartiallyAllocated = customerOrder.PartiallyAllocated;
            PickedCount = customerOrder.PickedCount;
            DropShipCount = customerOrder.DropShipCount;
            OrderedCount = customerOrder.OrderedCount;
            WhId = customerOrder.WhId;
            // An order fetched without allocations ends up with an empty list, so callers can loop
            // over COItems without a null check.
            COItems = customerOrder.Allocations ?? new List<CustomerOrderItemAllocation>();
            AvailableSerials = customerOrder.AvailableSerials ?? new List<AvailableSerials>();
        }

        /// <summary>
        /// A transfer order is picked at its origin warehouse; the destination warehouse stands
        /// where a customer order shows its customer.
        /// </summary>
        public Order(TransferOrder transferOrder)
        {
            // CustomerId is not set here and stays 0 for a transfer order.
            CustomerOrderId = 0;
            TransferOrderId = transferOrder.TransferOrderId;
            OrderNumber = transferOrder.OrderNumber;
            // Null when the transfer order has no destination warehouse.
            CustomerFullName = transferOrder.DestinationWarehouse?.WarehouseName;
            OrderedDate = transferOrder.OrderedDate;
            PickClaimerId = transferOrder.PickClaimerId;
            ColorIndex = transferOrder.ColorIndex;
            PartiallyAllocated = transferOrder.PartiallyAllocated;
            PickedCount = transferOrder.PickedCount;
            DropShipCount = transferOrder.DropShipCount;
            OrderedCount = transferOrder.OrderedCount;
            WhId = transferOrder.OriginWarehouse?.WarehouseId ?? 0;
            TOItems = transferOrder.Allocations ?? new List<TransferOrderItemAllocation>();
            AvailableSerials = transferOrder.AvailableSerials ?? new List<AvailableSerials>();
        }
    }
}
