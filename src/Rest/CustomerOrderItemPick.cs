using System;
using System.Collections.Generic;
using Core.Data;

namespace Core.Rest
{
    /// <summary>
    /// One pick sent to the web service: a quantity of a customer order line taken from one
    /// location (and lot/expiry), with the serials scanned for it.
    /// </summary>
    public class CustomerOrderItemPick
    {
        public int CustomerOrderItemId { get; set; }
        public int LocationId { get; set; }
        public string LotNumber { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public double Quantity { get; set; }
        public List<string> Serials { get; set; } = new List<string>();

        public CustomerOrderItemPick()
        {

        }

        /// <summary>
        /// Builds the pick from a pick saved on the device; its serials are added by the caller.
        /// </summary>
        public CustomerOrderItemPick(CustomerOrderPick customerOrderPick)
        {
            CustomerOrderItemId = customerOrderPick.customerorderitemid;
            LocationId = customerOrderPick.locationid;
            LotNumber = customerOrderPick.lotnumber;
            ExpirationDate = customerOrderPick.expirationdate;
            Quantity = customerOrderPick.quantity;
        }
    }

    /// <summary>
    /// One pick of a transfer order line sent to the web service: a quantity taken from one
    /// location (and lot/expiry), with the serials scanned for it.
    /// </summary>
    public class TransferOrderItemPick
    {
        public int TransferOrderItemId { get; set; }
        public int LocationId { get; set; }
        public string LotNumber { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public double Quantity { get; set; }
        public List<string> Serials { get; set; } = new List<string>();

        public TransferOrderItemPick()
        {

        }
    }
}
