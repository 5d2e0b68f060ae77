using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Core.Classes;
using Core.Data;
using Core.Lang;
using Core.SimpleViews.Navigation;
using Core.SimpleViews.RequestTransferOrder.Services;
using Core.ZenLocalization;
using RestManager = Core.Rest.RestManager;
using TransferOrderRequest = Core.Rest.TransferOrderRequest;
using TransferOrderRequestItem = Core.Rest.TransferOrderRequestItem;

namespace Core.SimpleViews.RequestTransferOrder;

/// <summary>
/// Drives RequestTransferOrderDetailsPage: the item lines of a new request, of a request saved on
/// the device while offline, or of an open transfer order coming to this warehouse, with the
/// required-by date and a note. Saving creates the request on the server (kept on the device when
/// offline), rewrites the offline request, or edits the transfer order on the server.
/// </summary>
public class RequestTransferOrderDetailsViewModel : ZenViewModel
{
    private const int PageSize = 30;

    private readonly IRequestTransferOrderDetialsService _service;
    private readonly INavigationService _nav;

    /// <summary>Every line of the order; FilteredItems shows the first pages of it.</summary>
    private readonly List<RequestTransferOrderDetailsRowVm> _allItems = new();
    private int _visibleCount = PageSize;

    private DateTime _requiredByDate = DateTime.Today;
    private TimeSpan _requiredByTime = new TimeSpan(DateTime.Now.Hour + 1 < 24 ? DateTime.Now.Hour + 1 : 23, 0, 0);
    private string _note;

    /// <summary>
    /// Local id of the order being edited: OfflineTransferOrderReceiveId when <see cref="IsReceive"/>,
    /// else OfflineTransferOrderRequestId. 0 for a new request.
    /// </summary>
    public int OfflineId { get; set; }

    /// <summary>The order is a transfer order known to the server, not a request kept on the device.</summary>
    public bool IsReceive { get; set; }

    /// <summary>Warehouse asked to send the stock.</summary>
    public int OriginWarehouseId { get; set; }
    public string OriginWarehouseName { get; set; }

    /// <summary>A new request starts from the items below their par level at this warehouse.</summary>
    public bool AutoReplenish { get; set; }

    public ObservableCollection<RequestTransferOrderDetailsRowVm> FilteredItems { get; } = new();

    public DateTime RequiredByDate
    {
        get => _requiredByDate;
        set
        {
            if (_requiredByDate == value) return;
            _requiredByDate = value;
            OnPropertyChanged(nameof(RequiredByDate));
        }
    }

    public TimeSpan RequiredByTime
    {
        get => _requiredByTime;
        set
        {
            if (_requiredByTime == value) return;
            _requiredByTime = value;
            OnPropertyChanged(nameof(RequiredByTime));
        }
    }

    public string Note
    {
        get => _note;
        set
        {
            if (_note == value) return;
            _note = value;
            OnPropertyChanged(nameof(Note));
        }
    }

    public IRelayCommand<ItemMaster> AddItemCommand { get; }
    public IRelayCommand<RequestTransferOrderDetailsRowVm> RemoveItemCommand { get; }
    public IRelayCommand<RequestTransferOrderDetailsRowVm> EditQuantityCommand { get; }
    public IAsyncRelayCommand SaveOrderCommand { get; }
    public IAsyncRelayCommand LoadMoreCommand { get; }

    /// <summary>Raised when a line's quantity should be edited; the page shows the editor.</summary>
    public event EventHandler<RequestTransferOrderDetailsRowVm> EditQuantityRequested;

    public RequestTransferOrderDetailsViewModel(IRequestTransferOrderDetialsService service, INavigationService nav)
    {
        _service = service;
        _nav = nav;
        AddItemCommand = new RelayCommand<ItemMaster>(AddItem);
        RemoveItemCommand = new RelayCommand<RequestTransferOrderDetailsRowVm>(RemoveItem);
        EditQuantityCommand = new RelayCommand<RequestTransferOrderDetailsRowVm>(EditQuantity);
        SaveOrderCommand = new AsyncRelayCommand(SaveOrderAsync);
        LoadMoreCommand = new AsyncRelayCommand(LoadMoreAsync);
    }

    /// <summary>
    /// Sets what the page edits: a list row (existing order) or, for a new request, the origin
    /// warehouse and the replenishment choice. Called before the page is built.
    /// </summary>
    public void Initialize(RequestTransferOrderRowVm order, int originWarehouseId, string originWarehouseName, bool autoReplenish)
    {
        if (order != null)
        {
            IsReceive = order.IsReceive;
            OfflineId = order.IsReceive ? order.OfflineTransferOrderReceiveId : order.OfflineTransferOrderRequestId;
            OriginWarehouseId = order.OriginWarehouseId;
            OriginWarehouseName = order.OriginWarehouseName;
            Note = order.Note;
            if (order.RequiredBy.HasValue && order.RequiredBy.Value > DateTime.MinValue)
            {
                var requiredBy = order.RequiredBy.Value;
                RequiredByDate = requiredBy.Date < DateTime.Today ? DateTime.Today : requiredBy.Date;
                RequiredByTime = requiredBy.TimeOfDay;
            }
        }
        else
        {
            OfflineId = 0;
            IsReceive = false;
            OriginWarehouseId = originWarehouseId;
            OriginWarehouseName = originWarehouseName;
            AutoReplenish = autoReplenish;
        }
    }

    /// <summary>
    /// Loads the lines: the stored lines of an existing order, the under-par items for an
    /// auto-replenish request, or nothing for a manual one.
    /// </summary>
    public async Task LoadAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            IReadOnlyList<RequestTransferOrderDetailsRowVm> rows;
            if (OfflineId > 0)
            {
                rows = IsReceive
                    ? await _service.GetTransferOrderDetailsAsync(true, offlineTransferOrderReceiveId: OfflineId)
                    : await _service.GetTransferOrderDetailsAsync(false, offlineTransferOrderRequestId: OfflineId);
            }
            else if (AutoReplenish)
            {
                rows = await _service.AutoReplenishItems(App.LoggedInUser.whid, OriginWarehouseId);
            }
            else
            {
                rows = Array.Empty<RequestTransferOrderDetailsRowVm>();
            }

            _allItems.Clear();
            _allItems.AddRange(rows);
            _visibleCount = PageSize;
            FilterItems();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            await _nav.DisplayAlert("Load Failed", ex.Message, ZenStrings.Ok);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Rebuilds FilteredItems from every line, up to the pages shown so far, so the list and its
    /// count follow adds, removals and quantity edits.
    /// </summary>
    public void FilterItems()
    {
        FilteredItems.Clear();
        foreach (var row in _allItems.Take(Math.Max(_visibleCount, PageSize)))
            FilteredItems.Add(row);
    }

    private Task LoadMoreAsync()
    {
        if (FilteredItems.Count >= _allItems.Count)
            return Task.CompletedTask;

        var next = _allItems.Skip(FilteredItems.Count).Take(PageSize).ToList();
        foreach (var row in next)
            FilteredItems.Add(row);
        _visibleCount = FilteredItems.Count;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Adds an item as a new line at the top, with its stock at both warehouses, and asks for its
    /// quantity. An item already on the order is not added twice; its quantity editor opens.
    /// </summary>
    private void AddItem(ItemMaster master)
    {
        if (master == null) return;

        var existing = _allItems.FirstOrDefault(r => r.ItemId == master.imasterid);
        if (existing != null)
        {
            EditQuantityRequested?.Invoke(this, existing);
            return;
        }

        var destinationId = App.LoggedInUser.whid;
        var row = new RequestTransferOrderDetailsRowVm
        {
            ItemId = master.imasterid,
            Sku = master.imastersku,
            Description = master.imasterdesc,
            OriginId = OriginWarehouseId,
            DestinationId = destinationId,
            RequestedQuantity = 0,
        };

        var warehouseData = ItemMasterWarehouseDataAccess
            .GetItemMasterWhBatchForTransferOrder(destinationId, OriginWarehouseId, new List<int> { master.imasterid })
            .FirstOrDefault();
        if (warehouseData != null)
        {
            row.CachedInStock = (int)warehouseData.stock;
            row.CachedParLevel = warehouseData.parLevel;
            row.CachedStockAvailable = (int)warehouseData.stockAtRequestedWarehouse;
        }

        // Live stock from the local inventory replaces the cached figures for this warehouse.
        row.CachedInStock = (int)InventoryDataAccess.GetInventoryFromWarehouse(destinationId, master.imasterid);
        if (OriginWarehouseId == destinationId)
            row.CachedStockAvailable = row.CachedInStock;

        _allItems.Insert(0, row);
        _visibleCount++;
        FilterItems();
        EditQuantityRequested?.Invoke(this, row);
    }

    private void RemoveItem(RequestTransferOrderDetailsRowVm row)
    {
        if (row == null) return;
        if (_allItems.Remove(row) && _visibleCount > PageSize)
            _visibleCount--;
        FilteredItems.Remove(row);
        FilterItems();
    }

    private void EditQuantity(RequestTransferOrderDetailsRowVm row)
    {
        if (row == null) return;
        EditQuantityRequested?.Invoke(this, row);
    }

    private DateTime RequiredBy => RequiredByDate.Date + RequiredByTime;

    /// <summary>
    /// Saves by the kind of order: a new request is posted (RestManager keeps it on the device when
    /// offline), a request kept on the device is rewritten there, and a transfer order is edited on
    /// the server, which needs a connection. The page closes when the save went through.
    /// </summary>
    private async Task SaveOrderAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = null;
        var saved = false;
        try
        {
            if (OfflineId == 0)
                saved = await CreateRequestAsync();
            else if (IsReceive)
                saved = await EditTransferOrderAsync();
            else
                saved = await RewriteOfflineRequestAsync();
        }
        catch (OfflineException)
        {
            ErrorMessage = "No connection";
            await _nav.DisplayAlert(ErrorHeader, "Editing a transfer order needs an internet connection. Try again when online.", ZenStrings.Ok);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            await _nav.DisplayAlert(ErrorHeader, ex.Message, ZenStrings.Ok);
            await App.ReportException(ex, "Failed to save transfer order request");
        }
        finally
        {
            IsBusy = false;
        }

        if (saved)
            await _nav.PopAsync();
    }

    private static string ErrorHeader => string.Format(ZenStrings.TransferOrderRequestErrorHeader, Lexicon.GetConcept("TRANSFERORDER"));

    private async Task<bool> CreateRequestAsync()
    {
        var lines = _allItems.Where(r => r.RequestedQuantity > 0).ToList();
        if (lines.Count == 0)
        {
            await _nav.DisplayAlert(ErrorHeader, "Add at least one item with a quantity above 0.", ZenStrings.Ok);
            return false;
        }

        var origin = WarehouseDataAccess.GetWarehouse(OriginWarehouseId);
        var destination = WarehouseDataAccess.GetWarehouse(App.LoggedInUser.whid);
        var request = new TransferOrderRequest
        {
            originWarehouseId = OriginWarehouseId,
            originWarehouseName = origin?.whname ?? OriginWarehouseName ?? "",
            destinationWarehouseId = App.LoggedInUser.whid,
            destinationWarehouseName = destination?.whname ?? "",
            requiredBy = RequiredBy,
            offlineItems = lines.Select(ToOfflineItem).ToList(),
            notes = Note ?? string.Empty,
        };

        var response = await RestManager.CreateTransferOrderRequest(request);
        if (response != null && response.TransferOrderId > 0)
        {
            // The new transfer order is fetched into the local list.
            await OfflineManager.SaveTransferOrderReceivesOffline();
            return true;
        }

        if (request.TransferOrderId == "--")
        {
            // Offline: RestManager kept the request on the device.
            await _nav.DisplayAlert(Lexicon.GetConcept("TRANSFERORDER"),
                "You are offline. The request was saved on this device.", ZenStrings.Ok);
            return true;
        }

        await _nav.DisplayAlert(ErrorHeader,
            string.Format(ZenStrings.TransferOrderRequestErrorBody, Lexicon.GetConcept("TRANSFERORDER").ToLower()), ZenStrings.Ok);
        return false;
    }

    private async Task<bool> EditTransferOrderAsync()
    {
        var order = TransferOrderReceiveDataAccess.GetOfflineTransferOrderReceive(0, App.Settings.lastcompanyid, OfflineId);
        if (order == null)
        {
            await _nav.DisplayAlert(ErrorHeader, "This transfer order is no longer on the device.", ZenStrings.Ok);
            return false;
        }

        // A line not yet on the server with no quantity is left out; a server line is sent even
        // at 0 so its quantity is cleared.
        var lines = _allItems.Where(r => r.RequestedQuantity > 0 || (r.TransferOrderItemId ?? 0) > 0).ToList();
        var items = lines.Select(r => new TransferOrderRequestItem
        {
            id = (r.TransferOrderItemId ?? 0) > 0 ? r.TransferOrderItemId : null,
            itemId = r.ItemId,
            sku = r.Sku,
            quantity = r.RequestedQuantity,
            instock = r.CachedInStock,
            originwarehousestock = r.CachedStockAvailable,
            parlevel = r.CachedParLevel,
        }).ToList();

        order.Notes = Note ?? string.Empty;
        order.RequiredBy = RequiredBy;

        var response = await RestManager.EditTransferOrderRequest(order, items, lines.Select(ToOfflineItem).ToList());
        if (response == null || response.TransferOrderId <= 0)
        {
            await _nav.DisplayAlert(ErrorHeader,
                string.Format(ZenStrings.TransferOrderRequestErrorBody, Lexicon.GetConcept("TRANSFERORDER").ToLower()), ZenStrings.Ok);
            return false;
        }

        await OfflineManager.SaveTransferOrderReceivesOffline();
        return true;
    }

    /// <summary>
    /// A request kept on the device is replaced: the old one is deleted and the edited one saved
    /// with the "--" id of a request that has no server number yet.
    /// </summary>
    private async Task<bool> RewriteOfflineRequestAsync()
    {
        var lines = _allItems.Where(r => r.RequestedQuantity > 0).ToList();
        if (lines.Count == 0)
        {
            await _nav.DisplayAlert(ErrorHeader, "Add at least one item with a quantity above 0.", ZenStrings.Ok);
            return false;
        }

        var origin = WarehouseDataAccess.GetWarehouse(OriginWarehouseId);
        var destination = WarehouseDataAccess.GetWarehouse(App.LoggedInUser.whid);
        var request = new TransferOrderRequest
        {
            TransferOrderId = "--",
            originWarehouseId = OriginWarehouseId,
            originWarehouseName = origin?.whname ?? OriginWarehouseName ?? "",
            destinationWarehouseId = App.LoggedInUser.whid,
            destinationWarehouseName = destination?.whname ?? "",
            requiredBy = RequiredBy,
            offlineItems = lines.Select(ToOfflineItem).ToList(),
            notes = Note ?? string.Empty,
        };

        TransferOrderRequestDataAccess.DeleteTransferOrderRequestById(OfflineId);
        TransferOrderRequestDataAccess.SaveTransferOrderRequest(request);
        return true;
    }

    private static OfflineTransferOrderRequestItems ToOfflineItem(RequestTransferOrderDetailsRowVm row)
    {
        return new OfflineTransferOrderRequestItems
        {
            imasterid = row.ItemId,
            sku = row.Sku,
            description = row.Description,
            requestCount = row.RequestedQuantity,
            stock = row.CachedInStock,
            parLevel = row.CachedParLevel,
            stockAtRequestedWarehouse = row.CachedStockAvailable,
            iMasterImage = ItemMasterDataAccess.GetItemImageById(row.ItemId),
            transferOrderItemId = row.TransferOrderItemId,
        };
    }
}
