using System.Collections.ObjectModel;
using Core.Classes;
using Core.Data;
using Core.Rest;
using CommunityToolkit.Maui.Core.Extensions;
using CommunityToolkit.Mvvm.Input;
using Core.Helpers;
using ItemMaster = Core.Data.ItemMaster;

namespace Core.SimpleViews.MoveInventory;

/// <summary>
/// Drives the Move Inventory page.
/// </summary>
public class MoveInventoryViewModel : ZenViewModel
{
    private readonly IMoveInventory _service;
    /// <summary>
    /// Set only while PropagateMoveAll runs, so the MoveAll changes it makes on siblings do not
    /// propagate again from their own handlers.
    /// </summary>
    private bool _propagatingMoveAll;
    /// <summary>All locations for the logged-in warehouse.</summary>
    public ObservableCollection<InvLocation> Locations { get; set; } = new();

    /// <summary>Destination locations (all locations except the selected origin).</summary>
    public ObservableCollection<InvLocation> ToLocations =>
        Locations.Where(l => l.ilid != FromLocation?.ilid).ToObservableCollection();

    /// <summary><see cref="ItemMaster"/> objects for all items at the selected origin location.</summary>
    public List<ItemMaster> LocationItemMasters { get; private set; } = new();

    /// <summary>
    /// All items fetched for the selected origin location, including grouped children.
    /// The list shows only the non-child rows; grouped children are nested inside
    /// their primary row's <c>GroupedSiblings</c>.
    /// </summary>
    private List<MoveInventoryModel> _allItems = new();
    /// <summary>
    /// Holds only non-child rows that pass the current search; _allItems stays the full source of
    /// truth.
    /// </summary>
    public ObservableCollection<MoveInventoryModel> Items { get; set; } = new();

    private InvLocation? _fromLocation;
    /// <summary>Selected origin location. Clears the destination when changed.</summary>
    public InvLocation? FromLocation
    {
        get => _fromLocation;
        set
        {
            // Reference equality, so reselecting the same location does not reload its items.
            if (_fromLocation == value) return;
            _fromLocation = value;
            OnPropertyChanged(nameof(FromLocation));
            OnPropertyChanged(nameof(ToLocations));
            OnPropertyChanged(nameof(CanMove));
            // Changing the origin invalidates the previously chosen destination.
            ToLocation = null;
            // Auto-expand the card so the operator can see the new origin context.
            IsLocationExpanded = true;
            // Clear any items loaded for the old location and fetch fresh for the new one.
            _allItems.Clear();
            Items.Clear();
            OnPropertyChanged(nameof(CanMove));
            LocationItemMasters = new List<ItemMaster>();
            OnPropertyChanged(nameof(LocationItemMasters));
            OnPropertyChanged(nameof(EmptyMessage));
            OnPropertyChanged(nameof(EmptyIcon));
            // Fire-and-forget: an exception here is unobserved; a load that finishes after the
            // origin has changed discards its rows.
            if (value != null) _ = LoadItemsAsync(value.ilid);
        }
    }

    private InvLocation? _toLocation;
    /// <summary>Selected destination location.</summary>
    public InvLocation? ToLocation
    {
        get => _toLocation;
        set
        {
            // Without this, the collapse below would re-run on every rebind of the same value.
            if (_toLocation == value) return;
            _toLocation = value;
            OnPropertyChanged(nameof(ToLocation));
            OnPropertyChanged(nameof(CanMove));
            // Auto-collapse once both locations are selected so the item list gets visual priority.
            if (_fromLocation != null && _toLocation != null)
                IsLocationExpanded = false;
        }
    }

    private bool _isLocationExpanded = true;
    /// <summary>
    /// When true, shows the expanded location-selector card. When false, shows the
    /// collapsed row.
    /// </summary>
    public bool IsLocationExpanded
    {
        get => _isLocationExpanded;
        set
        {
            if (_isLocationExpanded == value) return;
            _isLocationExpanded = value;
            OnPropertyChanged(nameof(IsLocationExpanded));
            OnPropertyChanged(nameof(IsLocationCollapsed));
        }
    }

    /// <summary>
    /// Raised alongside IsLocationExpanded by its setter, so bindings to either stay in step.
    /// </summary>
    public bool IsLocationCollapsed => !IsLocationExpanded;

    private string? _note;
    /// <summary>Optional free-text note sent with the move.</summary>
    public string? Note
    {
        get => _note;
        set { _note = value; OnPropertyChanged(nameof(Note)); }
    }

    private string? _searchText;
    /// <summary>
    /// Filters <see cref="Items"/> by SKU or description (case-insensitive).
    /// </summary>
    public string? SearchText
    {
        get => _searchText;
        set
        {
            // Equal text skips refiltering, which would otherwise rebuild Items and drop row
            // positions.
            if (_searchText == value) return;
            _searchText = value;
            OnPropertyChanged(nameof(SearchText));
            FilterItems(value);
            OnPropertyChanged(nameof(EmptyMessage));
            OnPropertyChanged(nameof(EmptyIcon));
        }
    }

    /// <summary>Contextual message shown in the empty-state overlay.</summary>
    public string EmptyMessage
    {
        get
        {
            if (FromLocation != null)
                return string.IsNullOrWhiteSpace(SearchText) ? "No items at this location" : "No items match your search";
            return "Select an origin location";
        }
    }

    /// <summary>Icon shown in the empty-state overlay.</summary>
    public string EmptyIcon => FromLocation != null ? "\uEA76" : "\uE179";

    /// <summary>
    /// Rebuilds Items from _allItems on every call; grouped children are left out even when they
    /// match, since they show inside their primary row.
    /// </summary>
    private void FilterItems(string? filter)
    {
        Items.Clear();
        var source = !string.IsNullOrWhiteSpace(filter)
            ? _allItems.Where(i => i.Sku.Contains(filter, StringComparison.OrdinalIgnoreCase)
                                   || i.Description.Contains(filter, StringComparison.OrdinalIgnoreCase))
            : (IEnumerable<MoveInventoryModel>)_allItems;

        // Only show primary rows in the list; children are accessed via expand button
        foreach (var item in source.Where(i => !i.IsGroupedChild))
            Items.Add(item);

        // CanMove reads _allItems, not Items, so a row hidden by the filter still counts and still
        // blocks a move if detail is missing.
        OnPropertyChanged(nameof(CanMove));
    }

    /// <summary>True when the form is ready to submit — locations chosen, at least one item flagged, and no missing required fields.</summary>
    public bool CanMove => FromLocation != null
        && ToLocation != null
        && _allItems.Any(i => i.IsIncluded)
        && !_allItems.Any(i => i.HasDetailMissing)
        && !IsBusy;

    public IAsyncRelayCommand LoadDataCommand { get; }
    public IAsyncRelayCommand MoveCommand { get; }

    /// <summary>
    /// Raised when the operator asks for the serial/lot/expiry picker on a row.
    /// The ViewModel does not navigate directly; the page handles the modal push.
    /// </summary>
    public event Func<MoveInventoryModel, Task>? RequestSerialPicker;

    public MoveInventoryViewModel(IMoveInventory service)
    {
        _service = service;
        LoadDataCommand = new AsyncRelayCommand(LoadLocationsAsync);
        MoveCommand = new AsyncRelayCommand(ExecuteMoveAsync);
    }

    private async Task LoadLocationsAsync()
    {
        // Guard against overlapping loads; a second tap while any load or move is running is
        // ignored.
        if (IsBusy) return;
        IsBusy = true;

        try
        {
            // GetLocationsAsync excludes cycle-counted locations at the service layer so
            // no client-side filtering is required here.
            var locations = await _service.GetLocationsAsync();
            Locations.Clear();
            foreach (var loc in locations) Locations.Add(loc);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadItemsAsync(int locationId)
    {
        // No IsBusy guard here, unlike LoadLocationsAsync, so this runs even if another operation
        // is in flight.
        IsBusy = true;
        try
        {
            var apiItems = await _service.GetItemsForLocationAsync(locationId);
            if (_fromLocation?.ilid != locationId) return;

            _allItems.Clear();
            Items.Clear();

            foreach (var item in apiItems)
            {
                var row = MoveInventoryModel.FromInventory(item);
                // Each row gets its own handler capturing that row; rows are replaced on reload,
                // so handlers die with them.
                row.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(MoveInventoryModel.Quantity)
                        || e.PropertyName == nameof(MoveInventoryModel.MoveAll)
                        || e.PropertyName == nameof(MoveInventoryModel.HasDetailMissing))
                        OnPropertyChanged(nameof(CanMove));

                    // Propagate MoveAll to the sibling rows of the same item at this location.
                    // Uses the _propagatingMoveAll guard to prevent re-entrance.
                    if (e.PropertyName == nameof(MoveInventoryModel.MoveAll) && !_propagatingMoveAll)
                        PropagateMoveAll(row);
                };
                _allItems.Add(row);
                Items.Add(row);
            }

            // Build the deduplicated ItemMaster list for the items at this location.
            var seenMasterIds = new HashSet<int>();
            // HashSet.Add returns false on repeats, so each ItemMasterId is kept once in
            // first-seen order; ids absent from App.ItemMasters are dropped.
            LocationItemMasters = _allItems
                .Where(i => seenMasterIds.Add(i.ItemMasterId))
                .Select(i => App.ItemMasters.FirstOrDefault(im => im.imasterid == i.ItemMasterId))
                .Where(im => im != null)
                .ToList();
            OnPropertyChanged(nameof(LocationItemMasters));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// When the source row's Move All flips, find every other row with the same
    /// ItemMasterId that tracks lot or expiry and toggle it to match. When enabled, the
    /// sibling's quantity is backed up and the sibling is grouped under the source row.
    /// When disabled, the siblings are ungrouped and their quantities restored from backup.
    /// </summary>
    private void PropagateMoveAll(MoveInventoryModel source)
    {
        // Guard: MoveAll shouldn't trigger sibling propagation for items that don't track
        // lot or expiry.
        if (!source.HasLot && !source.HasExpiry) return;

        // Raised before any sibling is touched; setting dup.MoveAll below would otherwise recurse
        // into this method.
        _propagatingMoveAll = true;
        try
        {
            var siblings = _allItems
                .Where(i => i != source
                            && i.ItemMasterId == source.ItemMasterId
                            && (i.HasLot || i.HasExpiry))
                .ToList();

            if (source.MoveAll)
            {
                // The source is backed up too, so unticking restores it as well as its siblings.
                source.SaveQuantity();

                foreach (var dup in siblings)
                {
                    dup.SaveQuantity();
                    dup.MoveAll = true;
                    dup.IsGroupedChild = true;
                    source.GroupedSiblings.Add(dup);
                    // The child stays in _allItems, so it still counts for CanMove but is skipped
                    // when building the request.
                    Items.Remove(dup);
                }

                source.RefreshGroupedDisplay();
            }
            else
            {
                // Copied first because GroupedSiblings is cleared below.
                var children = source.GroupedSiblings.ToList();

                foreach (var dup in children)
                {
                    // Runs with the guard set, so it does not start a propagation from the child.
                    dup.MoveAll = false;
                    dup.IsGroupedChild = false;
                    dup.RestoreQuantity();
                }
                source.GroupedSiblings.Clear();
                source.RestoreQuantity();

                source.RefreshGroupedDisplay();

                foreach (var dup in children)
                {
                    // Children hidden by the current search stay out of Items until the filter
                    // changes.
                    if (!MatchesFilter(dup)) continue;
                    var idx = _allItems.IndexOf(dup);
                    var insertAt = Items.Count;
                    for (int i = 0; i < Items.Count; i++)
                    {
                        // Inserts before the first shown row that is later in _allItems, keeping
                        // fetch order. Example: shown rows at indexes 0, 4 and a child at 2 is
                        // inserted between them.
                        if (_allItems.IndexOf(Items[i]) > idx) { insertAt = i; break; }
                    }
                    Items.Insert(insertAt, dup);
                }
            }

            OnPropertyChanged(nameof(CanMove));
        }
        finally
        {
            _propagatingMoveAll = false;
        }
    }

    /// <summary>
    /// Evaluates whether an item matches the current search filter.
    /// Returns true when there is no active filter.
    /// </summary>
    private bool MatchesFilter(MoveInventoryModel item)
    {
        if (string.IsNullOrWhiteSpace(_searchText)) return true;
        return item.Sku.Contains(_searchText, StringComparison.OrdinalIgnoreCase)
            || item.Description.Contains(_searchText, StringComparison.OrdinalIgnoreCase);
    }

    // ── Serial / Lot / Expiry picker ────────────────────────────────────────────────────

    /// <summary>
    /// Delegates to the view, which owns the modal push.
    /// </summary>
    public async Task OpenSerialPicker(MoveInventoryModel item)
    {
        if (RequestSerialPicker != null)
            await RequestSerialPicker(item);
    }

    // ── Move submission ────────────────────────────────────────────────────────────────────
    //
    // Posts the MoveInventoryRequest via MoveInventoryService, then calls
    // SyncManager.ForceSync to pull the current state back down.

    private async Task ExecuteMoveAsync()
    {
        // Re-checked because the command can fire even when the button state is stale.
        if (!CanMove) return;

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var request = new MoveInventoryRequest
            {
                WarehouseId        = App.LoggedInUser.whid,
                OriginLocationId   = FromLocation!.ilid,
                OriginLocationName = FromLocation.ilname ?? "",
                Note               = Note,
                Destinations       = new List<MoveDestination>
                {
                    new MoveDestination
                    {
                        // Only one destination is ever sent, though the request holds a list.
                        LocationId   = ToLocation!.ilid,
                        LocationName = ToLocation.ilname ?? "",
                        Items        = _allItems
                                        .Where(i => i.IsIncluded && !i.IsGroupedChild)
                                        .Select(i => i.ToLineItem())
                                        .ToList(),
                    },
                },
            };

            // A failure here skips the sync and page close; the error is shown and the page stays
            // open for retry.
            await _service.MoveInventoryAsync(request);

            // Force sync after a successful move so the app reflects the authoritative state
            // from the server.
            await SyncManager.ForceSync(false, false);

            RaisePageClose();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            RaiseDisplayAlert(new AlertRequest("Move Failed", ex.Message, "OK", null));
        }
        finally
        {
            IsBusy = false;
        }
    }
}
