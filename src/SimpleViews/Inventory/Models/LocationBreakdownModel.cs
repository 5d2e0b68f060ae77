using CommunityToolkit.Mvvm.ComponentModel;

namespace Core.SimpleViews.Inventory.Models;

/// <summary>
/// One stock record of an item at a location (one per serial for serialized items), and the
/// found/damaged counts entered when it is adjusted.
/// </summary>
public class LocationBreakdownModel : ObservableObject
{
    public int LocationId { get; set; }
    public string LocationName { get; set; }
    public string SerialNumber { get; set; }
    public string LotNumber { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public int InStock { get; set; }
    public int Found { get; set; }
    public int Damaged { get; set; }
    public string Notes { get; set; }
    public bool IsUnexpected { get; set; }
}
