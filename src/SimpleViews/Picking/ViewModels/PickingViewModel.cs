/*
 * Backs the picking order list: it fetches orders from the picking service, keeps a full copy in
 * AllOrders and shows a filtered subset in Orders. Setting SearchText starts a debounced filter
 * that rebuilds Orders on the main thread after a pause in typing. Opening an order first asks the
 * service whether it is partially completed or claimed by another user. In either case it shows an
 * alert and stops; otherwise it pushes the pick item page with the underlying order.
 */
using CommunityToolkit.Mvvm.Input;
using Core.Classes;
using Core.Lang;
using Core.Rest;
using Core.SimpleViews.Navigation;
using Core.SimpleViews.Picking.Models;
using Core.SimpleViews.Picking.Services;
using Core.SimpleViews.Picking.ViewModels;
using Core.SimpleViews.Picking.Views;
using Core.ZenLocalization;
using System.Collections.ObjectModel;

namespace Core.SimpleViews.Picking.ViewModels
{
    public class PickingViewModel : ZenViewModel
    {
        private readonly IPickingService _service;
        private readonly INavigationService _nav;

        private List<OrderModel> _allOrders;
        private bool _isNavigating;
        /// <summary>
        /// Cancelled and replaced on each change of SearchText, so only the last text within the
        /// debounce window reaches FilterOrders.
        /// </summary>
        private CancellationTokenSource? _filterCts;
        private const int FilterDebounceMs = 200;
        private bool _isEmpty;

        private string _searchText = "";
        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                DebounceFilterAsync(value);
            }
        }
        public bool IsEmpty
        {
            get => _isEmpty;
            private set { _isEmpty = value; OnPropertyChanged(nameof(IsEmpty)); }
        }
        public IAsyncRelayCommand LoadCommand { get; }
        public IAsyncRelayCommand RefreshCommand { get; }
        public IAsyncRelayCommand<OrderModel> OpenOrderCommand { get; }

        /// <summary>
        /// Full list that FilterOrders reads from; Orders holds only the entries that match the
        /// current search.
        /// </summary>
        public ObservableList<OrderModel> AllOrders { get; set; } = [];
        public ObservableCollection<OrderModel> Orders { get; } = [];

        public PickingViewModel(IPickingService service, INavigationService nav)
        {
            _service = service;
            _nav = nav;

            LoadCommand = new AsyncRelayCommand(LoadAsync);
            RefreshCommand = new AsyncRelayCommand(LoadAsync);
            OpenOrderCommand = new AsyncRelayCommand<OrderModel>(OnOpenOrderAsync);
        }

        /// <summary>
        /// LoadCommand and RefreshCommand both run this. The IsBusy guard drops a call made while a
        /// load is still running. On failure the lists keep their previous contents and the
        /// exception message goes to ErrorMessage.
        /// </summary>
        public async Task LoadAsync()
        {
            if (IsBusy) return;
            IsBusy = true;
            ErrorMessage = null;


            try
            {
                _allOrders = await _service.GetOrdersAsync();
                // Both lists are cleared and refilled from the same fetch, so later filtering
                // starts from the new data.
                AllOrders.Clear(); Orders.Clear();
                foreach (var o in _allOrders) { Orders.Add(o); AllOrders.Add(o); }
                IsEmpty = Orders.Count == 0;
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }
        /// <summary>
        /// The SearchText setter calls this without awaiting it. Typing "ab" quickly cancels the
        /// delay for "a", whose TaskCanceledException is swallowed, so only "ab" is filtered 200 ms
        /// later.
        /// </summary>
        private async Task DebounceFilterAsync(string filter)
        {
            _filterCts?.Cancel();
            _filterCts = new();
            var token = _filterCts.Token;

            try
            {
                await Task.Delay(FilterDebounceMs, token);
                if (!token.IsCancellationRequested)
                    MainThread.BeginInvokeOnMainThread(() => FilterOrders(filter));
            }
            catch (TaskCanceledException)
            {
            }
        }
        private void FilterOrders(string filter)
        {
            // Null becomes an empty term, which shows every order.
            var term = filter?.Trim().ToLowerInvariant() ?? "";
            Orders.Clear();
            var source = string.IsNullOrEmpty(term)
                ? (IEnumerable<OrderModel>)AllOrders
                : AllOrders.Where(o =>
                    o.OrderNumber.Contains(term, StringComparison.OrdinalIgnoreCase)
                    || o.CustomerName.Contains(term, StringComparison.OrdinalIgnoreCase));
            foreach (var o in source)
                Orders.Add(o);
            IsEmpty = Orders.Count == 0;
        }
        /// <summary>
        /// _isNavigating drops repeated taps while an open is in progress, and finally resets it
        /// even when a call throws.
        /// </summary>
        private async Task OnOpenOrderAsync(OrderModel vm)
        {
            if (vm == null || _isNavigating)
                return;

            _isNavigating = true;
            try
            {
                var order = vm.OriginalOrder;

                // 1. Already claimed?
                var claimer = await _service.GetClaimerAsync(order);

                //check if order is not partial completed already
                var isPartialOrderCompleted = await _service.IsPartialOrderCompletedAsync(order);
                // Both service calls have already run, but the partial-completion alert is shown
                // before any claim alert.
                if (isPartialOrderCompleted)
                {
                    await _nav.DisplayAlert("", ZenStrings.PartialOrderCompletedMessage, ZenStrings.Ok);
                    return;
                }

                // A claimer with UserId 0 counts as unclaimed, so only a claim held by a different
                // user blocks opening.
                if (claimer != null && claimer.UserId != 0 && claimer.UserId != App.LoggedInUser.userid)
                {
                    var orderType = vm.IsCustomerOrder? Lexicon.GetConcept( "CUSTOMERORDER" ) : ZenStrings.TransferOrder;
                    var msg = string.Format(ZenStrings.AlreadyClaimedMessageCO, orderType);
                    await _nav.DisplayAlert("", msg, ZenStrings.Ok);
                    return;
                }

                // 3. Navigate
                await _nav.PushAsync<PickItemPage, Order>(order);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
            finally
            {
                _isNavigating = false;
            }
        }
    }
}
