namespace Core.SimpleViews.MoveInventory;

/// <summary>
/// Body of PUT /inventory/move: stock leaves one origin location of the warehouse for the listed
/// destinations.
/// </summary>
public class MoveInventoryRequest
{
    public int WarehouseId { get; set; }
    public int OriginLocationId { get; set; }
    public string OriginLocationName { get; set; } = "";
    public string? Note { get; set; }
    public List<MoveDestination> Destinations { get; set; } = new();
}

/// <summary>
/// One destination location and the lines moved to it.
/// </summary>
public class MoveDestination
{
    public int LocationId { get; set; }
    public string LocationName { get; set; } = "";
    public List<MoveLineItem> Items { get; set; } = new();
}

/// <summary>
/// One line of a move, built by <see cref="MoveInventoryModel.ToLineItem"/>. With MoveAll set,
/// everything on hand for the line at the origin moves; a MoveAll line with neither lot nor
/// expiry covers every lot and expiry of the item there. Serialized lines list the serials moved.
/// </summary>
public class MoveLineItem
{
    public int ItemId { get; set; }
    public string Sku { get; set; } = "";
    public double Quantity { get; set; }
    public bool MoveAll { get; set; }
    public string? LotNumber { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public List<string> SerialNumbers { get; set; } = new();
}
