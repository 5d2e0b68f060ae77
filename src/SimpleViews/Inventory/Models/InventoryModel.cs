namespace Core.SimpleViews.Inventory.Models;

/// <summary>
/// One item of the inventory list: its stock summed over every location of the current
/// warehouse.
/// </summary>
public class InventoryModel
{
    public int ItemId { get; set; }
    public string Sku { get; set; }
    public string Description { get; set; }
    public double InStock { get; set; }

    public string InStockDisplay => $"{InStock:0.##}";
}
