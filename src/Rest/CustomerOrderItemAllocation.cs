using System;
using Newtonsoft.Json;

namespace Core.Rest
{
    /// <summary>
    /// One allocation of a customer order line: the line at one location (and lot/expiry) with
    /// the quantities allocated, picked and shipped there. LineItemQuantity (picked + allocated),
    /// the user fields and SerialsQtyMatchPickedQty are filled on the device.
    /// </summary>
    public class CustomerOrderItemAllocation
    {
        public int CustomerOrderItemId { get; set; }
        public CustomerOrderMini CustomerOrder { get; set; }
        public CompanyMini Company { get; set; }
        public ItemMasterMini ItemMaster { get; set; }
        public double OrderQuantity { get; set; }
        public string OrderUOM { get; set; }
        public double Quantity { get; set; }
        public double CustomerPrice { get; set; }
        public double DiscountPercentage { get; set; }
        public bool PartOfKit { get; set; }
        public int ColorIndex { get; set; }
        public WarehouseMini Warehouse { get; set; }
        public LocationMini Location { get; set; }
        public double AllocatedQuantity { get; set; }
        public double PickedQuantity { get; set; }
        public double ShippedQuantity { get; set; }
        public string LotNumber { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public bool Serialized { get; set; }

        [JsonIgnore]
        public double LineItemQuantity { get; set; }
        [JsonIgnore]
        public bool SerialsQtyMatchPickedQty { get; set; }
        [JsonIgnore]
        public string Userfield1 { get; set; }
        [JsonIgnore]
        public string Userfield2 { get; set; }
        [JsonIgnore]
        public string Userfield3 { get; set; }
        [JsonIgnore]
        public string Userfield4 { get; set; }
        [JsonIgnore]
        public string Userfield5 { get; set; }

        public CustomerOrderItemAllocation()
        {

        }
    }
}
