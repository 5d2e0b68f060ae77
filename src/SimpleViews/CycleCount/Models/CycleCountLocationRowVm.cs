using CommunityToolkit.Mvvm.ComponentModel;
using Core.Data;

namespace Core.SimpleViews.CycleCount.Models;

/// <summary>
/// One location of a cycle count, made from its offline copy. It is the row of
/// CycleCountLocationPage and the parameter handed to CycleCountItemPage.
/// </summary>
public class CycleCountLocationRowVm : ObservableObject
{
    public CycleCountLocationRowVm(OfflineCycleCountLocation loc)
    {
        CycleCountId = loc.CycleCountId;
        OfflineCycleCountId = loc.OfflineCycleCountId;
        CycleCountLocationId = loc.CycleCountLocationId;
        OfflineCycleCountLocationId = loc.offlinecyclecountlocationid;
        LocationId = loc.LocationId;
        LocationName = loc.LocationName;
        Completed = loc.Completed;
        ItemCount = string.IsNullOrWhiteSpace(loc.ItemMasterIds)
            ? 0
            : loc.ItemMasterIds.Split(',', StringSplitOptions.RemoveEmptyEntries).Length;
    }

    /// <summary>
    /// The count's ids. The location list sets them from the count itself, because a location
    /// merged from the server carries no offline count id.
    /// </summary>
    public int CycleCountId { get; set; }
    public int OfflineCycleCountId { get; set; }
    public int CycleCountLocationId { get; }
    public int OfflineCycleCountLocationId { get; }
    public int LocationId { get; }
    public string LocationName { get; }
    public bool Completed { get; }
    public int ItemCount { get; set; }

    private bool _hasDraft;
    public bool HasDraft
    {
        get => _hasDraft;
        set
        {
            if (SetProperty(ref _hasDraft, value))
                OnPropertyChanged(nameof(StatusDisplay));
        }
    }

    /// <summary>
    /// True when this is the only location of the count still to be counted; completing it then
    /// completes the count.
    /// </summary>
    public bool IsLastLocation { get; set; }

    /// <summary>
    /// The count's notify email, offered again when the last location is completed.
    /// </summary>
    public string NotifyEmail { get; set; }

    public string StatusDisplay => Completed ? "Counted" : HasDraft ? "Draft saved" : "Not counted";

    public string ItemCountDisplay => ItemCount == 1 ? "1 item" : $"{ItemCount} items";

    public bool CanRemove => !Completed;
}
