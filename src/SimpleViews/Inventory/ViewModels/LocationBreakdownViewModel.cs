/*
 * Backs the location breakdown of one item. ApplyParameterAsync takes the tapped inventory row,
 * keeps its id and SKU, and reads the item's serial, lot and perishable flags from the item
 * master. LoadAsync then reads the per-location stock and, while Locations is still empty, the
 * warehouse's locations. The adjustment command checks the user's role, sends the adjustment and
 * falls back to saving it offline. Messages meant for the user go out through ShowAlert for the
 * page to display.
 */
using CommunityToolkit.Mvvm.Input;
using Core.Classes;
using Core.Data;
using Core.SimpleViews.GeneralServices;
using Core.SimpleViews.Inventory.Models;
using Core.SimpleViews.Inventory.Services;
using System.Collections.ObjectModel;

namespace Core.SimpleViews.Inventory.ViewModels;

/// <summary>
/// One item's stock per location, opened from the inventory list, and its stock adjustments.
/// </summary>
public class LocationBreakdownViewModel : ZenViewModel, IAcceptParameter<InventoryModel>
{
    private readonly ILocationBreakdownService _service;

    /// <summary>
    /// 0 when no item was passed; LoadAsync does nothing then.
    /// </summary>
    public int ItemId { get; private set; }

    private string _itemSku = "";
    public string ItemSku
    {
        get => _itemSku;
        private set { _itemSku = value; OnPropertyChanged(nameof(ItemSku)); }
    }

    public bool IsSerialized { get; private set; }
    public bool TrackLot { get; private set; }
    public bool IsPerishable { get; private set; }

    public ObservableCollection<LocationBreakdownModel> Inventory { get; } = new();

    /// <summary>
    /// The warehouse's locations, offered when stock is found somewhere unexpected.
    /// </summary>
    public ObservableCollection<InvLocation> Locations { get; } = new();

    public IAsyncRelayCommand<LocationBreakdownModel> CreateStockAdjustment { get; }

    /// <summary>
    /// Raised with title, message and button text for the page to show.
    /// </summary>
    public event Action<string, string, string> ShowAlert;

    public LocationBreakdownViewModel(ILocationBreakdownService service)
    {
        _service = service;
        CreateStockAdjustment = new AsyncRelayCommand<LocationBreakdownModel>(CreateStockAdjustmentAsync);
    }

    public Task ApplyParameterAsync(InventoryModel parameter)
    {
        ItemId = parameter?.ItemId ?? 0;
        ItemSku = parameter?.Sku ?? "";

        Core.Data.ItemMaster itemMaster = null;
        try
        {
            itemMaster = ItemMasterDataAccess.GetItemMasterById(ItemId);
        }
        catch (Exception)
        {
            // Not in the reference data: treated as an untracked item.
        }
        // The item master stores these flags as numbers; only 1 counts as set, and a missing item
        // master leaves all three false.
        IsSerialized = itemMaster?.serialized == 1;
        TrackLot = itemMaster?.tracklot == 1;
        IsPerishable = itemMaster?.perishable == 1;
        // The item master's SKU is used only when the inventory row brought none.
        if (itemMaster != null && string.IsNullOrEmpty(ItemSku))
            ItemSku = itemMaster.imastersku;

        return Task.CompletedTask;
    }

    public async Task LoadAsync()
    {
        if (ItemId == 0 || IsBusy) return;
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var rows = await _service.GetLocationBreakdownAsync(ItemId);
            // Locations are read only while the collection is empty, so later loads keep the first
            // list.
            var locations = Locations.Count == 0 ? await _service.GetLocationsAsync() : null;

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                Inventory.Clear();
                foreach (var row in rows)
                    Inventory.Add(row);

                if (locations != null)
                {
                    foreach (var location in locations)
                        Locations.Add(location);
                }
            });
        }
        catch (Core.Rest.ApiException ex)
        {
            // An ApiException is shown to the user; any other failure is reported through
            // App.ReportException.
            ErrorMessage = ex.Message;
            // Raised with ?.Invoke, so nothing is shown when the page has not subscribed.
            ShowAlert?.Invoke("Error", ex.Message, "OK");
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
    /// Sends the counts entered for a location as a stock adjustment. Without a connection the
    /// adjustment is kept on the device and sent later.
    /// </summary>
    private async Task CreateStockAdjustmentAsync(LocationBreakdownModel model)
    {
        if (model == null || IsBusy) return;

        // The role check runs before IsBusy is set, so a refused user never blocks other commands.
        if (!UserRoleManager.CheckStockAdjustmentRole())
        {
            ShowAlert?.Invoke("Not Allowed", "You do not have permission to adjust stock.", "OK");
            return;
        }

        IsBusy = true;
        try
        {
            try
            {
                await _service.CreateStockAdjustmentAsync(model, ItemId, ItemSku);
            }
            catch (OfflineException)
            {
                // Only an OfflineException from the send reaches this fallback. An ApiException
                // from the send is shown and not saved, and a failing local save goes to the outer
                // handlers.
                await _service.CreateStockAdjustmentOfflineAsync(model, ItemId, ItemSku);
                ShowAlert?.Invoke("Saved Offline", "The adjustment will be sent when the connection is back.", "OK");
            }
        }
        catch (Core.Rest.ApiException ex)
        {
            ErrorMessage = ex.Message;
            ShowAlert?.Invoke("Error", ex.Message, "OK");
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
}
