/*
 * Contract for a pick line that collects serial-numbered pick entries and reports its progress. It
 * carries both a customer order item id and a transfer order item id.
 */
namespace Core.SimpleViews.Picking.Models;

public interface ISerialPickItem
{
    string SKU { get; }
    string Description { get; }
    int CustomerOrderItemId { get; }
    int TransferOrderItemId { get; }
    
    bool HasEntries { get; }
    bool CanAddEntry { get; }
    
    double Progress { get; }
    string SerialCountDisplay { get; }

    int ItemMasterId { get; }
    int LocationId { get; }

    /// <summary>
    /// Exposed read-only, so callers add or remove entries through the two methods below.
    /// </summary>
    IReadOnlyList<PickEntryModel> PickEntries { get; }
    void AddEntry(PickEntryModel entry);
    void RemoveEntry(PickEntryModel entry);
}
