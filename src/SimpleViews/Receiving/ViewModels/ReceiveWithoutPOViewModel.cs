/*
 * Backs a screen for receiving stock without a purchase order. The view sets Supplier, Location
 * and ReceiptNumber and loads locations through LoadDataCommand. It adds scanned items through
 * AddOrIncrementItem, which either raises an existing line's quantity or inserts a new
 * ReceiveLineItemModel at the top and expands it. Quantity and HasDetailMissing changes on each
 * new line re-notify CanSubmit. SubmitCommand validates the lines and builds a Receipt with item
 * and serial rows. It then saves them through the service on a background thread and, on success,
 * closes the page.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Core.Classes;
using Core.Data;
using Core.SimpleViews.Receiving.Services;

namespace Core.SimpleViews.Receiving.ViewModels;

public class ReceiveWithoutPOViewModel : ZenViewModel
{
    readonly IReceiveWithoutPO _service;

    /// <summary>
    /// At most one line is expanded at a time; SetExpandedItem collapses the previous line before
    /// expanding the new one.
    /// </summary>
    ReceiveLineItemModel? _expandedItem;

    /// <summary>
    /// Raised so the view can open its pickers. OpenSerialPicker awaits the handler and does
    /// nothing when none is attached.
    /// </summary>
    public event Func<ReceiveLineItemModel, Task>? RequestSerialPicker;
    public event Func<ReceiveLineItemModel, Task>? RequestItemEditor;

    public void SetExpandedItem(ReceiveLineItemModel item)
    {
        if (_expandedItem == item) return;
        if (_expandedItem is not null) _expandedItem.IsExpanded = false;
        _expandedItem = item;
        if (_expandedItem is not null) _expandedItem.IsExpanded = true;
    }

    // -------------------------------------------------------------------------
    // Bindable properties — header config
    // -------------------------------------------------------------------------

    Supplier? _supplier;
    public Supplier? Supplier
    {
        get => _supplier;
        set
        {
            if (_supplier == value) return;
            _supplier = value;
            // Supplier and Location both feed CanSubmit and HeaderSummary, so both are
            // re-notified.
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanSubmit));
            OnPropertyChanged(nameof(HeaderSummary));
        }
    }

    InvLocation? _location;
    public InvLocation? Location
    {
        get => _location;
        set
        {
            if (_location == value) return;
            _location = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanSubmit));
            OnPropertyChanged(nameof(HeaderSummary));
        }
    }

    string? _receiptNumber;
    public string? ReceiptNumber
    {
        get => _receiptNumber;
        set
        {
            // There is no equality check here, so every assignment notifies.
            _receiptNumber = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HeaderSummary));
        }
    }

    // -------------------------------------------------------------------------
    // Display / state
    // -------------------------------------------------------------------------

    public string HeaderSummary
    {
        get
        {
            // Joins only the parts that are set, so supplier A, location B and receipt 42 give "A
            // ·  B  ·  #42". With none set, it shows the prompt text.
            var parts = new List<string>();
            if (Supplier is not null) parts.Add(Supplier.suppliername);
            if (Location is not null) parts.Add(Location.ilname);
            if (!string.IsNullOrWhiteSpace(ReceiptNumber)) parts.Add($"#{ReceiptNumber}");
            return parts.Count == 0 ? "Tap to configure..." : string.Join("  ·  ", parts);
        }
    }
    /// <summary>
    /// IsBusy blocks a second submit while one is running, and an empty list of lines also blocks
    /// submitting.
    /// </summary>
    public bool CanSubmit =>
        Supplier is not null &&
        Location is not null &&
        Items.Count > 0 &&
        !Items.Any(i => i.HasDetailMissing) &&
        !IsBusy;

    // -------------------------------------------------------------------------
    // Collections
    // -------------------------------------------------------------------------

    public ObservableCollection<InvLocation> Locations { get; set; } = [];
    public ObservableCollection<ReceiveLineItemModel> Items { get; set; } = [];

    // -------------------------------------------------------------------------
    // Commands
    // -------------------------------------------------------------------------

    public IRelayCommand LoadDataCommand { get; }
    public IAsyncRelayCommand SubmitCommand { get; }

    // -------------------------------------------------------------------------
    // Constructor
    // -------------------------------------------------------------------------

    public ReceiveWithoutPOViewModel(IReceiveWithoutPO service)
    {
        _service = service;
        LoadDataCommand = new RelayCommand(LoadData);
        SubmitCommand = new AsyncRelayCommand(ExecuteSubmitAsync);
    }

    // -------------------------------------------------------------------------
    // Data loading
    // -------------------------------------------------------------------------

    void LoadData()
    {
        var locations = _service.GetLocations();
        // Locations is refilled in place, so bindings to the same collection see the new list.
        Locations.Clear();
        foreach (var l in locations) Locations.Add(l);

        var defaultLocation = _service.GetDefaultLocation();
        // A default applies only when no location has been chosen yet. The matching instance is
        // taken from Locations by ilid; if the default is not in the list, Location is set to
        // null.
        if (defaultLocation is not null && Location is null)
        {
            Location = Locations.FirstOrDefault(l => l.ilid == defaultLocation.ilid);
        }
    }

    // -------------------------------------------------------------------------
    // Item management
    // -------------------------------------------------------------------------

    public void AddOrIncrementItem(ItemMaster im, ItemMasterUom imuom)
    {
        // An id of 0 is used when imuom is null. The name falls back to the item's master UOM and
        // then to "Each".
        var uom = UnitOfMeasurementDataAccess.GetById(imuom?.uomid ?? 0);
        var uomName = uom?.uomname ?? im.imasteruom ?? "Each";
        var uomQty = imuom?.quantity ?? 1;

        // Fallback: resolve uom by name if barcode didn't provide an id
        if (uom is null)
        {
            uom = UnitOfMeasurementDataAccess.GetByName(uomName);
            // When the id found no UOM, the quantity per unit comes from the name-matched UOM's
            // default quantity if it is positive, otherwise 1. This replaces any quantity taken
            // from imuom.
            uomQty = uom?.defaultqty > 0 ? uom.defaultqty : 1;
        }

        // The location comes from the item's warehouse mapping and falls back to the header
        // location.
        var locationId = GetLocationForItem(im.imasterid);
        var location = LocationDataAccess.GetInvLocation(locationId)!;

        // Item already in list — increment
        var existing = Items.FirstOrDefault(i =>
            i.ItemMasterId == im.imasterid
            && i.DefaultUom == uomName
            && i.LocationId == locationId);

        // A line matches on item, UOM name and location. Lot-tracked or perishable items always
        // get a new line, so each line can carry its own lot number and expiry date.
        if (existing is not null && !existing.IsPerishable && !existing.TrackLot)
        {
            existing.Quantity += 1;
            return;
        }

        var newItem = new ReceiveLineItemModel
        {
            ItemMasterId = im.imasterid,
            Sku = im.imastersku ?? "",
            Description = im.imasterdesc ?? "",
            DefaultUom = uomName,
            Quantity = 1,
            Price = im.imasterprice,
            IsSerialized = im.serialized == 1,
            TrackLot = im.tracklot == 1,
            IsPerishable = im.perishable == 1,
            LocationId = location?.ilid ?? 0,
            UomQty = uomQty,
            Location = location,
            LocationName = location?.ilname ?? "",

        };
        // Forwarding these changes keeps the submit state current while the line is edited.
        newItem.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(ReceiveLineItemModel.Quantity)
                or nameof(ReceiveLineItemModel.HasDetailMissing))
                OnPropertyChanged(nameof(CanSubmit));
        };
        // New lines go to the top and become the only expanded line.
        Items.Insert(0, newItem);
        SetExpandedItem(newItem);
        OnPropertyChanged(nameof(CanSubmit));
    }

    public void RemoveItem(ReceiveLineItemModel item)
    {
        // Clearing the reference stops a later SetExpandedItem from collapsing a line that was
        // removed.
        if (_expandedItem == item) _expandedItem = null;
        Items.Remove(item);
        OnPropertyChanged(nameof(CanSubmit));
    }

    int GetLocationForItem(int imasterId)
    {
        // For example, a mapping of 0 with header location 5 returns 5; with no header location,
        // it returns 0.
        var defaultLocationId = ItemMasterWarehouseDataAccess.GetItemsWarehouseLocationID(imasterId, App.LoggedInUser.whid);
        return defaultLocationId > 0 ? defaultLocationId : (Location?.ilid ?? 0);
    }

    // -------------------------------------------------------------------------
    // Navigation — dispatched to view via events
    // -------------------------------------------------------------------------

    public async Task OpenSerialPicker(ReceiveLineItemModel item)
    {
        if (RequestSerialPicker is not null)
            await RequestSerialPicker(item);
    }

    // -------------------------------------------------------------------------
    // Submit
    // -------------------------------------------------------------------------

    async Task ExecuteSubmitAsync()
    {
        // Lines missing detail are reported with their reasons in one alert, and nothing is
        // submitted.
        var missing = Items.Where(i => i.HasDetailMissing).ToList();
        if (missing.Count > 0)
        {
            var itemList = string.Join("\n", missing.Select(i =>
            {
                var reasons = new List<string>();
                if (i.Quantity <= 0) reasons.Add("quantity is 0");
                if (i.TrackLot && string.IsNullOrWhiteSpace(i.LotNumber)) reasons.Add("missing lot number");
                if (i.IsSerialized && i.SelectedSerials.Count != (int)i.Quantity * i.UomQty) reasons.Add($"serials ({i.SerialCountDisplay})");
                return $"• {i.Sku} — {string.Join(", ", reasons)}";
            }));
            RaiseDisplayAlert(new AlertRequest("Missing Information",
                $"The following items need attention:\n\n{itemList}", "OK"));
            return;
        }

        // This still stops a submit with no supplier, no location or no lines, or while busy.
        if (!CanSubmit) return;

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            // The delivery date is taken in UTC, and a missing receipt number becomes an empty
            // string.
            var receipt = new Receipt
            {
                datedelivered = DateTime.UtcNow,
                invlocationid = Location!.ilid,
                supplierid = Supplier!.supplierid,
                warehouseid = App.LoggedInUser.whid,
                ponumber = ReceiptNumber ?? ""
            };

            var items = new List<ReceivedNoPoItem>();
            var serials = new List<ReceivedNoPoSerial>();

            foreach (var line in Items)
            {
                // Lines without their own location use the header location for both location
                // fields. The lot number is blank for untracked items, and the expiry uses the
                // DateTime.MinValue text when the item is not perishable or has no date.
                var item = new ReceivedNoPoItem
                {
                    imasterid = line.ItemMasterId,
                    ponumber = ReceiptNumber ?? "",
                    invlocationid = line.LocationId > 0 ? line.LocationId : Location.ilid,
                    invtargetlocationid = line.LocationId > 0 ? line.LocationId : Location.ilid,
                    deliveredquantity = line.Quantity,
                    delivereduom = line.DefaultUom,
                    purchasedprice = line.Price,
                    datedelivered = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}",
                    lotnumber = line.TrackLot ? line.LotNumber : "",
                    expirydate = line.IsPerishable && line.ExpiryDate.HasValue
                        ? $"{line.ExpiryDate.Value:yyyy-MM-dd HH:mm:ss}"
                        : "0001-01-01 00:00:00"
                };
                items.Add(item);

                // One serial row is added per selected serial, sharing the line's item, receipt
                // number and location.
                foreach (var serial in line.SelectedSerials)
                {
                    serials.Add(new ReceivedNoPoSerial
                    {
                        imasterid = line.ItemMasterId,
                        ponumber = ReceiptNumber ?? "",
                        invlocationid = line.LocationId > 0 ? line.LocationId : Location.ilid,
                        serialno = serial
                    });
                }
            }

            // Saving and inventory processing run off the UI thread. Inventory failures are
            // swallowed, so the page still closes. A failing SaveReceipt reaches the outer catch
            // instead, which shows its message and leaves the page open.
            await Task.Run(async () =>
            {
                _service.SaveReceipt(receipt, items, serials);

                try
                {
                    await SyncManager.ProcessInventoryData();
                }
                catch (OfflineException) { }
                catch (Exception) { /* intentionally blank */ }
            });
            RaisePageClose();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            // This runs in finally so the screen is usable again after a failure.
            IsBusy = false;
        }
    }
}
