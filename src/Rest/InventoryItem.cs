using System;
using System.Collections.Generic;
using Core.Data;

namespace Core.Rest
{
    /// <summary>
    /// A stock line of a warehouse: an item at one location with its lot, expiry and quantity on
    /// hand. The web service nests the item and location; when built from the local inventory
    /// database the flat members and ItemMaster are filled instead.
    /// </summary>
    public class InventoryItem
    {
        public int IMasterId { get; set; }
        public string SKU { get; set; }
        public string UPC { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string UOM { get; set; }
        public string Userfield1 { get; set; }
        public string Userfield2 { get; set; }
        public string Userfield3 { get; set; }
        public string Userfield4 { get; set; }
        public string Userfield5 { get; set; }
        public int LocationId { get; set; }
        public int TargetLocationId { get; set; }
        public double InStock { get; set; }
        public double Allocated { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public string LotNumber { get; set; }
        public InventoryItemMaster Item { get; set; }
        public LocationMini Location { get; set; }
        public Data.ItemMaster ItemMaster { get; set; }
    }

    /// <summary>
    /// The item nested in a stock line of the web service.
    /// </summary>
    public class InventoryItemMaster
    {
        public int IMasterId { get; set; }
        public string SKU { get; set; }
        public string Description { get; set; }
        public InventoryItemCategory Category { get; set; }
    }

    /// <summary>
    /// The category of an item nested in a stock line.
    /// </summary>
    public class InventoryItemCategory
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// The quantity of an item at one location. LocationId is the location id as text.
    /// </summary>
    public class InventoryItemLocation
    {
        public string LocationId { get; set; }
        public string Location { get; set; }
        public int Quantity { get; set; }
        public DateTime? ExpiryDate { get; set; }
    }

    /// <summary>
    /// One stock record of an item at one location as a line to count or adjust; serialized
    /// stock comes as one line per unit. LocationId, TargetLocationId and ClientId are ids as
    /// text; ExpiryDate is DateTime.MinValue when there is none. OfflineInvItemId is the local
    /// invitems row of the record.
    /// </summary>
    public class InventoryStockAdjustItem
    {
        public int InvItemId { get; set; }
        public int OfflineInvItemId { get; set; }
        public int IMasterId { get; set; }
        public string LocationId { get; set; }
        public string Location { get; set; }
        public string TargetLocationId { get; set; }
        public int Expected { get; set; }
        public string LotNumber { get; set; }
        public DateTime ExpiryDate { get; set; }
        public bool Serialized { get; set; }
        public string SerialNo { get; set; }
        public string ClientId { get; set; }
        public string ClientName { get; set; }
    }

    /// <summary>
    /// The stock lines (with their serials) of one location, as the serial inventory call sends
    /// them.
    /// </summary>
    public class InvItemsRestObjectList
    {
        public List<InvItemsRestObject> inventory { get; set; }
    }
}
