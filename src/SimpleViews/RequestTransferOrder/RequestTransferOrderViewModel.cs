/*
 * Keeps a paged list of transfer orders for one company and destination warehouse. LoadAsync
 * refreshes through the service and refills Orders with the first page, and LoadMoreCommand
 * appends later pages while the last page came back full. A version counter, bumped only by
 * LoadAsync, lets a stale load drop its rows and leave IsBusy to the newer one. The new, edit and
 * view commands build a details view model on the shared details service and push its page, one at
 * a time through _isNavigating. The delete command works on the local stores and the REST layer,
 * then reloads.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Core.Classes;
using Core.Data;
using Core.Lang;
using Core.SimpleViews.Navigation;
using Core.SimpleViews.RequestTransferOrder.Services;
using Core.ZenLocalization;
using ApiException = Core.Rest.ApiException;
using RestManager = Core.Rest.RestManager;

namespace Core.SimpleViews.RequestTransferOrder;

/// <summary>
/// Drives RequestTransferOrderPage: the open transfer orders coming to this warehouse and the
/// requests kept on the device, paged from the local database; opening one, starting a new
/// request (origin warehouse and replenishment choice), and cancelling.
/// </summary>
public class RequestTransferOrderViewModel : ZenViewModel
{
    /// <summary>
    /// A page that returns exactly this many rows is taken to mean more may follow, so a total of
    /// 40 costs a third fetch that returns nothing.
    /// </summary>
    private const int PageSize = 20;

    private readonly IRequestTransferOrderService _service;
    private readonly IRequestTransferOrderDetialsService _detailsService;
    private readonly INavigationService _nav;

    /// <summary>
    /// Remembered by LoadAsync so LoadMoreAsync and the reload after a cancel query the same
    /// company and warehouse.
    /// </summary>
    private int _companyId;
    private int _destinationWarehouseId;
    /// <summary>
    /// Zero-based index of the last page appended to Orders; LoadAsync resets it to 0.
    /// </summary>
    private int _page;
    private bool _hasMore;
    /// <summary>Bumped by every LoadAsync, so a slower earlier load does not overwrite a newer one.</summary>
    private int _loadVersion;
    /// <summary>
    /// Set while a navigation command runs; the new, edit and view commands return early while it
    /// is set, so repeated taps push a single details page.
    /// </summary>
    private bool _isNavigating;

    /// <summary>
    /// LoadAsync clears and refills it, LoadMoreAsync appends to it, and the delete command removes
    /// rows from it directly.
    /// </summary>
    public ObservableCollection<RequestTransferOrderRowVm> Orders { get; } = new();

    public IAsyncRelayCommand LoadMoreCommand { get; }
    public IAsyncRelayCommand RequestNewTransferOrderCommand { get; }
    public IAsyncRelayCommand<RequestTransferOrderRowVm> EditOrderCommand { get; }
    public IAsyncRelayCommand<RequestTransferOrderRowVm> DeleteOrderCommand { get; }
    public IAsyncRelayCommand<RequestTransferOrderRowVm> ViewOrderCommand { get; }

    public RequestTransferOrderViewModel(
        IRequestTransferOrderService service,
        IRequestTransferOrderDetialsService detailsService,
        INavigationService nav)
    {
        _service = service;
        _detailsService = detailsService;
        _nav = nav;
        LoadMoreCommand = new AsyncRelayCommand(LoadMoreAsync);
        RequestNewTransferOrderCommand = new AsyncRelayCommand(RequestNewTransferOrderAsync);
        // Edit and View run the same method, so both open the same details page in the same way.
        EditOrderCommand = new AsyncRelayCommand<RequestTransferOrderRowVm>(OpenOrderAsync);
        DeleteOrderCommand = new AsyncRelayCommand<RequestTransferOrderRowVm>(DeleteOrderAsync);
        ViewOrderCommand = new AsyncRelayCommand<RequestTransferOrderRowVm>(OpenOrderAsync);
    }

    /// <summary>Loads the first page for the company and this (destination) warehouse.</summary>
    public async Task LoadAsync(int companyId, int destinationWarehouseId)
    {
        _companyId = companyId;
        _destinationWarehouseId = destinationWarehouseId;
        // The new version is taken before any await; a later LoadAsync bumps the counter again,
        // and this call then drops its rows and leaves IsBusy alone.
        var version = ++_loadVersion;

        IsBusy = true;
        try
        {
            // The refresh runs only here, before the first page; LoadMoreAsync reads further pages
            // without refreshing.
            await _service.RefreshAsync();
            var rows = await _service.GetTransferOrdersAsync(companyId, destinationWarehouseId, 0, PageSize);
            // A newer load has started meanwhile, so these rows are stale and the list is left to
            // it.
            if (version != _loadVersion) return;

            Orders.Clear();
            foreach (var row in rows)
                Orders.Add(row);
            _page = 0;
            // Example: 20 rows sets _hasMore to true, 7 rows sets it to false.
            _hasMore = rows.Count == PageSize;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            await App.ReportException(ex, "Failed to load transfer orders");
        }
        finally
        {
            // Only the newest load clears IsBusy, so an older load that finishes first does not
            // hide the busy state of the one still running.
            if (version == _loadVersion)
                IsBusy = false;
        }
    }

    private async Task LoadMoreAsync()
    {
        // The IsBusy check also keeps a page load from starting during LoadAsync or a cancel, and
        // keeps two page loads from overlapping.
        if (!_hasMore || IsBusy) return;
        // Read without bumping, so a LoadAsync started meanwhile makes this page discard its rows.
        var version = _loadVersion;

        IsBusy = true;
        try
        {
            // Asks for the page after the last one appended: with _page at 0 it requests page
            // index 1.
            var rows = await _service.GetTransferOrdersAsync(_companyId, _destinationWarehouseId, _page + 1, PageSize);
            if (version != _loadVersion) return;

            // Advanced only after a fetch for the current version succeeds.
            _page++;
            foreach (var row in rows)
                Orders.Add(row);
            _hasMore = rows.Count == PageSize;
        }
        catch (Exception ex)
        {
            // On failure _hasMore turns false, so paging stops until the next LoadAsync.
            ErrorMessage = ex.Message;
            _hasMore = false;
        }
        finally
        {
            if (version == _loadVersion)
                IsBusy = false;
        }
    }

    /// <summary>
    /// Asks for the warehouse to request stock from and whether to start from the items below par
    /// (Auto) or from an empty list (Manually), then opens the details page for a new request.
    /// </summary>
    private async Task RequestNewTransferOrderAsync()
    {
        if (_isNavigating) return;
        _isNavigating = true;
        try
        {
            // Every warehouse except the logged-in user's own is offered as the origin to request
            // from.
            var warehouses = WarehouseDataAccess.GetWarehouses()
                .Where(w => w.whid != App.LoggedInUser.whid)
                .ToList();
            if (warehouses.Count == 0)
            {
                await _nav.DisplayAlert(ZenStrings.RequestTransfer,
                    $"There is no other {Lexicon.GetConcept("WAREHOUSE", false).ToLower()} to request stock from.", ZenStrings.Ok);
                return;
            }

            // A warehouse with no name is listed by its id, so every entry has text to match
            // against the answer.
            var names = warehouses.Select(w => w.whname ?? w.whid.ToString()).ToArray();
            var chosenName = await _nav.DisplayActionSheet(
                string.Format(ZenStrings.SelectWarehouse, Lexicon.GetConcept("WAREHOUSE", false)),
                ZenStrings.Cancel, null, names);
            // Maps the chosen text back to its warehouse by position; Cancel, a dismissed sheet or
            // any text not in names gives -1 and ends here, and two warehouses with the same name
            // both resolve to the first.
            var index = Array.IndexOf(names, chosenName);
            if (index < 0) return;
            var origin = warehouses[index];

            var option = await _nav.DisplayActionSheet(ZenStrings.SelectReplenishmentOption,
                ZenStrings.Cancel, null, ZenStrings.Auto, ZenStrings.Manually);
            // Any answer other than the two options, such as Cancel, ends without opening a page.
            if (option != ZenStrings.Auto && option != ZenStrings.Manually) return;

            var vm = new RequestTransferOrderDetailsViewModel(_detailsService, _nav);
            // A null order with the chosen origin's id and name starts a new request; the last
            // argument is true only for Auto.
            vm.Initialize(null, origin.whid, origin.whname, option == ZenStrings.Auto);
            await _nav.PushAsync(new RequestTransferOrderDetailsPage(vm));
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            await App.ReportException(ex, "Failed to start a transfer order request");
        }
        finally
        {
            _isNavigating = false;
        }
    }

    /// <summary>Opens the details page for an existing order or offline request.</summary>
    private async Task OpenOrderAsync(RequestTransferOrderRowVm order)
    {
        if (order == null || _isNavigating) return;
        _isNavigating = true;
        try
        {
            var vm = new RequestTransferOrderDetailsViewModel(_detailsService, _nav);
            // The row is passed with a zero origin id, no name and false, unlike the new-request
            // call, which passes null and an origin.
            vm.Initialize(order, 0, null, false);
            await _nav.PushAsync(new RequestTransferOrderDetailsPage(vm));
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            await App.ReportException(ex, "Failed to open transfer order");
        }
        finally
        {
            _isNavigating = false;
        }
    }

    /// <summary>
    /// After confirmation, a request kept on the device is deleted there; a transfer order is
    /// cancelled on the server, or, when offline, marked cancelled locally with the cancel queued
    /// as an edited request for the next sync.
    /// </summary>
    private async Task DeleteOrderAsync(RequestTransferOrderRowVm order)
    {
        if (order == null) return;

        var header = string.Format(ZenStrings.CancelWarehouseTransferRequestHeader, Lexicon.GetConcept("WAREHOUSETRANSFER"));
        var confirmed = await _nav.DisplayAlert(header, ZenStrings.CancelWarehouseTransferRequestBody, ZenStrings.Yes, ZenStrings.No);
        if (!confirmed) return;

        // A row that is not IsReceive is a request kept on the device, so it is deleted by its
        // offline request id and dropped from the list with no server call and no reload.
        if (!order.IsReceive)
        {
            TransferOrderRequestDataAccess.DeleteTransferOrderRequestById(order.OfflineTransferOrderRequestId);
            Orders.Remove(order);
            return;
        }

        // Looks up the stored receive by its offline id for the last company in the settings; when
        // none is stored, the row is only removed from the list.
        var offlineOrder = TransferOrderReceiveDataAccess.GetOfflineTransferOrderReceive(0, App.Settings.lastcompanyid, order.OfflineTransferOrderReceiveId);
        if (offlineOrder == null)
        {
            Orders.Remove(order);
            return;
        }

        // The cancel fields are set before the server call so the same object can be written
        // locally when the call fails as offline.
        offlineOrder.Cancelled = true;
        offlineOrder.CancelledDate = DateTime.Now;
        offlineOrder.CancelledByUserId = App.LoggedInUser.userid;
        offlineOrder.CancelledByUserName = App.LoggedInUser.userloginname;
        // One edit object serves both paths: it is sent to the server, or saved locally for the
        // next sync when offline.
        var edit = new EditedOfflineTransferOrderRequest
        {
            companyId = offlineOrder.CompanyId,
            offlineTransferOrderId = offlineOrder.OfflineTransferOrderReceiveId,
            isCancelEdit = true,
            userId = App.LoggedInUser.userid,
            userName = App.LoggedInUser.userloginname
        };

        IsBusy = true;
        try
        {
            // After the server accepts the cancel, the transfer order receives are saved offline
            // again before the list reloads below.
            await RestManager.CancelTransferOrders(offlineOrder.TransferOrderId, edit);
            await OfflineManager.SaveTransferOrderReceivesOffline();
        }
        catch (OfflineException)
        {
            // Offline path: the cancelled receive is stored and the edit queued, and execution
            // still falls through to the reload.
            TransferOrderReceiveDataAccess.UpdateTransferOrderReceive(offlineOrder);
            TransferOrderRequestDataAccess.SaveEditedTransferOrderRequest(edit);
        }
        catch (ApiException ex)
        {
            // IsBusy is cleared before the alert so the page is not left busy while it shows; an
            // API error ends without reloading.
            IsBusy = false;
            await _nav.DisplayAlert(ex.Code, ex.Message, ZenStrings.Ok);
            return;
        }
        catch (Exception ex)
        {
            IsBusy = false;
            await _nav.DisplayAlert("Cancel Error", "There was an error cancelling the transfer order", ZenStrings.Ok);
            await App.ReportException(ex, "Failed to cancel transfer order");
            return;
        }
        finally
        {
            IsBusy = false;
        }

        // Reached after a successful cancel and on the offline path; the reload bumps the load
        // version, so any page load still in flight discards its rows.
        await LoadAsync(_companyId, _destinationWarehouseId);
    }
}
