using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Core.Classes;
using Core.SimpleViews.GeneralServices;
using Core.SimpleViews.Navigation;
using Core.SimpleViews.Receiving.Models;
using Core.SimpleViews.Receiving.Services;

namespace Core.SimpleViews.Receiving.ViewModels;

/// <summary>
/// Receiving of one purchase order or transfer order: the order arrives through navigation
/// (IAcceptParameter), its lines are loaded, quantities are entered per line (or filled by quick
/// receive), and Receive saves them through IReceivableDetailService and closes the page.
/// </summary>
public class ReceiveDetailViewModel : ZenViewModel, IAcceptParameter<ReceivableOrderModel>
{
    readonly IReceivableDetailService _service;
    readonly INavigationService _nav;

    ReceivableOrderModel? _order;
    ReceivableDetailsModel? _expandedItem;
    bool _isTransferOrder;
    int _orderLocationId;
    string _orderLocationName = "";

    public ObservableCollection<ReceivableDetailsModel> Items { get; } = [];

    public ReceivableOrderModel? Order
    {
        get => _order;
        private set { _order = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// A receivable without a purchase order id is a transfer order, which shows the receive
    /// location picker.
    /// </summary>
    public bool IsTransferOrder
    {
        get => _isTransferOrder;
        private set { if (_isTransferOrder == value) return; _isTransferOrder = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Order-level receive location, used for lines that have no location of their own.
    /// </summary>
    public int OrderLocationId
    {
        get => _orderLocationId;
        set { if (_orderLocationId == value) return; _orderLocationId = value; OnPropertyChanged(); }
    }

    public string OrderLocationName
    {
        get => _orderLocationName;
        set { if (_orderLocationName == value) return; _orderLocationName = value ?? ""; OnPropertyChanged(); }
    }

    public IRelayCommand QuickReceiveCommand { get; }
    public IAsyncRelayCommand ReceiveCommand { get; }

    public ReceiveDetailViewModel(IReceivableDetailService service, INavigationService nav)
    {
        _service = service;
        _nav = nav;
        QuickReceiveCommand = new RelayCommand(QuickReceive);
        ReceiveCommand = new AsyncRelayCommand(ReceiveAsync);
    }

    public async Task ApplyParameterAsync(ReceivableOrderModel parameter)
    {
        Order = parameter;
        IsTransferOrder = parameter != null && parameter.PurchaseOrderId <= 0;
        await LoadAsync();
    }

    /// <summary>
    /// Loads the order's lines: purchase orders by their id, transfer orders by their offline id.
    /// </summary>
    public async Task LoadAsync()
    {
        if (Order == null || IsBusy) return;
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            var items = IsTransferOrder
                ? await _service.GetTransferOrderItemsAsync(Order.OfflineTransferOrderId)
                : await _service.GetReceiveItemsAsync(Order.PurchaseOrderId);
            _expandedItem = null;
            Items.Clear();
            foreach (var item in items)
                Items.Add(item);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            RaiseDisplayAlert(new AlertRequest("Error", ex.Message, "OK"));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Keeps at most one line expanded; null collapses the expanded line.
    /// </summary>
    public void SetExpandedItem(ReceivableDetailsModel? item)
    {
        if (_expandedItem == item) return;
        if (_expandedItem is not null) _expandedItem.IsExpanded = false;
        _expandedItem = item;
        if (_expandedItem is not null) _expandedItem.IsExpanded = true;
    }

    /// <summary>
    /// Fills every receivable line that needs no extra details (no serial, lot or expiry) up to
    /// what remains, at the line's location or else the order location.
    /// </summary>
    void QuickReceive()
    {
        foreach (var item in Items)
        {
            if (item.RequiresTrackedEntry || !item.CanReceive) continue;

            if (item.LocationId <= 0)
            {
                if (OrderLocationId <= 0) continue;
                item.LocationId = OrderLocationId;
                item.LocationName = OrderLocationName;
            }

            // Entries at other locations already count against what remains.
            var otherEntries = item.TotalEntryQty - item.InlineReceiveQty;
            var target = Math.Min(item.InlineMaxQty, Math.Max(0, item.RemainingQuantity - otherEntries));
            item.InlineReceiveQty = target;
        }
    }

    /// <summary>
    /// Saves the entered quantities. Nothing entered, or an entry without a location, gives a
    /// notice instead. After saving, the page closes back to the receivables list.
    /// </summary>
    async Task ReceiveAsync()
    {
        if (Order == null || IsBusy) return;

        var toReceive = Items.Where(i => i.ReceivedEntries.Count > 0).ToList();
        if (toReceive.Count == 0)
        {
            RaiseDisplayAlert(new AlertRequest("Nothing to Receive", "Enter a quantity for at least one item before receiving.", "OK"));
            return;
        }

        var missingLocation = toReceive.Where(i => i.ReceivedEntries.Any(e => e.LocationId <= 0)).ToList();
        if (missingLocation.Count > 0)
        {
            RaiseDisplayAlert(new AlertRequest("Missing Information",
                "A receive location is missing for:\n\n" + string.Join("\n", missingLocation.Select(i => "• " + i.Sku)), "OK"));
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            if (IsTransferOrder)
                await _service.ReceiveTransferOrderAsync(Order.OfflineTransferOrderId, toReceive);
            else
                await _service.ReceivePurchaseOrderAsync(Order.PurchaseOrderId, toReceive);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            IsBusy = false;
            RaiseDisplayAlert(new AlertRequest("Receive Failed", ex.Message, "OK"));
            return;
        }
        IsBusy = false;
        await _nav.PopAsync();
    }
}
