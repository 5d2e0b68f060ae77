/*
 * Pages through the warehouse's inventory, using the last shown SKU as the cursor. LoadAsync
 * replaces Items with the first page, and LoadMoreAsync appends the page after the last SKU in
 * Items. HasMore stays true while pages come back non-empty, so reaching the end of the list costs
 * one extra, empty request. IsBusy stops loads from overlapping, and the zero-stock toggle flips
 * the filter and reloads from the start.
 */
using CommunityToolkit.Mvvm.Input;
using Core.Classes;
using Core.SimpleViews.Inventory.Models;
using Core.SimpleViews.Inventory.Services;
using Core.SimpleViews.Inventory.Views;
using Core.SimpleViews.Navigation;
using System.Collections.ObjectModel;

namespace Core.SimpleViews.Inventory.ViewModels;

/// <summary>
/// The warehouse's items with their stock, read a page at a time. Items without stock are hidden
/// unless asked for; a tapped item opens its breakdown by location.
/// </summary>
public class InventoryViewModel : ZenViewModel
{
    private readonly IInventoryService _service;
    private readonly INavigationService _nav;
    private bool _isNavigating;

    public ObservableCollection<InventoryModel> Items { get; } = new();

    private bool _includeMissingStock;
    /// <summary>
    /// When true, items whose stock is zero or less are listed too.
    /// </summary>
    public bool IncludeMissingStock
    {
        get => _includeMissingStock;
        private set
        {
            _includeMissingStock = value;
            OnPropertyChanged(nameof(IncludeMissingStock));
            // ZeroStockToggleText is computed from this flag, so its change is raised here too.
            OnPropertyChanged(nameof(ZeroStockToggleText));
        }
    }

    public string ZeroStockToggleText => IncludeMissingStock ? "Hide Zero Stock" : "Show Zero Stock";

    private bool _hasMore;
    public bool HasMore
    {
        get => _hasMore;
        private set { _hasMore = value; OnPropertyChanged(nameof(HasMore)); }
    }

    /// <summary>
    /// Set only by LoadAsync; appended pages never change it.
    /// </summary>
    private bool _isEmpty;
    public bool IsEmpty
    {
        get => _isEmpty;
        private set { _isEmpty = value; OnPropertyChanged(nameof(IsEmpty)); }
    }

    public IAsyncRelayCommand LoadMoreCommand { get; }
    public IAsyncRelayCommand ToggleZeroStockCommand { get; }
    public IAsyncRelayCommand<InventoryModel> OpenItemCommand { get; }

    public InventoryViewModel(IInventoryService service, INavigationService nav)
    {
        _service = service;
        _nav = nav;

        LoadMoreCommand = new AsyncRelayCommand(LoadMoreAsync);
        ToggleZeroStockCommand = new AsyncRelayCommand(ToggleZeroStockAsync);
        OpenItemCommand = new AsyncRelayCommand<InventoryModel>(OpenItemAsync);
    }

    /// <summary>
    /// Reads the list again from its first page.
    /// </summary>
    public async Task LoadAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var page = await _service.GetInventoryAsync("", IncludeMissingStock);
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                Items.Clear();
                foreach (var item in page)
                    Items.Add(item);
                // A first page of 50 items sets HasMore to true; an empty one sets HasMore to
                // false and IsEmpty to true.
                HasMore = page.Count > 0;
                IsEmpty = Items.Count == 0;
            });
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            await App.ReportException(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Appends the next page, the items after the last SKU shown.
    /// </summary>
    private async Task LoadMoreAsync()
    {
        // No paging while a load runs, after an empty page, or with no items to take a cursor
        // from.
        if (IsBusy || !HasMore || Items.Count == 0) return;
        IsBusy = true;

        try
        {
            // If the last shown item has SKU B-200, the next request asks for the items after
            // B-200.
            var lastSku = Items[Items.Count - 1].Sku;
            var page = await _service.GetInventoryAsync(lastSku, IncludeMissingStock);
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                foreach (var item in page)
                    Items.Add(item);
                HasMore = page.Count > 0;
            });
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            await App.ReportException(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ToggleZeroStockAsync()
    {
        // Checked before flipping, because a flip during a load would make LoadAsync return at
        // once and leave a list that does not match the toggle.
        if (IsBusy) return;
        IncludeMissingStock = !IncludeMissingStock;
        // Reloading from the first page also resets HasMore and IsEmpty for the new filter.
        await LoadAsync();
    }

    private async Task OpenItemAsync(InventoryModel item)
    {
        // _isNavigating drops a second tap while a push is still running.
        if (item == null || _isNavigating) return;

        _isNavigating = true;
        try
        {
            await _nav.PushAsync<InventoryLocationBreakdownPage, InventoryModel>(item);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            await App.ReportException(ex);
        }
        finally
        {
            _isNavigating = false;
        }
    }
}
