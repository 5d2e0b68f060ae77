namespace Core.SimpleViews.Picking.Models;

/// <summary>
/// One pick made in this session for a pick line: a quantity and the serials that back it (one
/// serial per unit for serialized items).
/// </summary>
public class PickEntryModel
{
    public int Quantity { get; set; }

    public List<string> Serials { get; set; } = new();

    /// <summary>
    /// Chip text: the serials joined with commas, or the quantity when the entry carries none.
    /// </summary>
    public string SerialDisplay =>
        Serials is { Count: > 0 } ? string.Join(", ", Serials) : $"Qty: {Quantity}";
}
