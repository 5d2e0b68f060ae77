using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Core.Classes;
using Core.Rest;
using Core.SimpleViews.GeneralServices;
using Core.SimpleViews.Picking.Models;
using Core.SimpleViews.Picking.Services;

namespace Core.SimpleViews.Picking.ViewModels
{
    /// <summary>
    /// Picking of one order: the order arrives through navigation (IAcceptParameter), its allocated
    /// lines are loaded, the order is claimed or released, scans select lines, and the lines picked
    /// in this session are confirmed in one request. The page acts on the Request* events.
    /// </summary>
    public class PickItemViewModel : ZenViewModel, IAcceptParameter<Order>
    {
        private readonly IPickItemService _service;

        private Order _order;
        private bool _canPick;
        private string _searchText = "";

        public event Action RequestUnfocus;
        public event Action RequestEntryFocus;
        public event Func<string, string[], Task<string>> RequestSelection;
        public event Action<PickItemModel> RequestScrollToItem;
        public event Action<string, string, string> RequestShowAlert;
        public event Action<PickItemModel> RequestOpenSerialPicker;

        public PickItemViewModel(IPickItemService service)
        {
            _service = service;
            HandleClaimCommand = new AsyncRelayCommand(HandleClaimAsync);
            ConfirmPickCommand = new AsyncRelayCommand(ConfirmPickAsync);
            HandleItemScannedCommand = new AsyncRelayCommand<(object selectedItem, string text)>(HandleItemScannedAsync);
        }

        public Order Order
        {
            get => _order;
            private set
            {
                _order = value;
                OnPropertyChanged();
            }
        }

        public ObservableCollection<PickItemModel> Items { get; } = [];

        /// <summary>
        /// True while the order is claimed by the signed-in user; only then can lines be picked.
        /// </summary>
        public bool CanPick
        {
            get => _canPick;
            private set
            {
                if (_canPick == value) return;
                _canPick = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Mirrors the scan/search entry text.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value ?? "";
                OnPropertyChanged();
            }
        }

        public IAsyncRelayCommand HandleClaimCommand { get; }
        public IAsyncRelayCommand ConfirmPickCommand { get; }
        public IAsyncRelayCommand<(object selectedItem, string text)> HandleItemScannedCommand { get; }

        private int CustomerOrderId => Order?.CustomerOrderId > 0 ? Order.CustomerOrderId : 0;
        private int TransferOrderId => Order?.CustomerOrderId > 0 ? 0 : Order?.TransferOrderId ?? 0;

        public Task ApplyParameterAsync(Order parameter)
        {
            Order = parameter;
            CanPick = parameter != null && parameter.PickClaimerId != 0 && parameter.PickClaimerId == App.LoggedInUser?.userid;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Loads the order's allocated lines; lines picked in an earlier session are replaced by
        /// the server's state.
        /// </summary>
        public async Task LoadAsync()
        {
            if (Order == null || IsBusy) return;
            IsBusy = true;
            ErrorMessage = null;
            try
            {
                var items = await _service.GetItemsAsync(CustomerOrderId, TransferOrderId);
                Items.Clear();
                foreach (var item in items)
                    Items.Add(item);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                RequestShowAlert?.Invoke("Error", ex.Message, "OK");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Claims an unclaimed order, or releases this user's claim. Another user's claim is
        /// reported rather than taken over.
        /// </summary>
        private async Task HandleClaimAsync()
        {
            if (Order == null || IsBusy) return;
            IsBusy = true;
            ErrorMessage = null;
            var userId = App.LoggedInUser.userid;
            try
            {
                int claimerId = CanPick
                    ? await _service.RemoveClaimAsync(CustomerOrderId, TransferOrderId)
                    : await _service.ClaimAsync(CustomerOrderId, TransferOrderId);

                Order.PickClaimerId = claimerId;
                CanPick = claimerId != 0 && claimerId == userId;
                if (claimerId != 0 && claimerId != userId)
                    RequestShowAlert?.Invoke("", "This order is claimed by another user.", "OK");
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                RequestShowAlert?.Invoke("Error", ex.Message, "OK");
            }
            finally
            {
                IsBusy = false;
            }

            if (CanPick)
                RequestEntryFocus?.Invoke();
            else
                RequestUnfocus?.Invoke();
        }

        /// <summary>
        /// Sends the lines picked in this session. Serialized lines must carry one serial per
        /// picked unit. On success the page closes, so the order list reloads with new progress.
        /// </summary>
        private async Task ConfirmPickAsync()
        {
            if (Order == null || IsBusy || !CanPick) return;

            var picked = Items.Where(i => i.SessionPickQuantity > 0).ToList();
            if (picked.Count == 0)
            {
                RequestShowAlert?.Invoke("Nothing Picked", "Scan or enter a quantity for at least one line before confirming.", "OK");
                return;
            }

            var serialMismatch = picked.FirstOrDefault(i => i.Serialized && i.SessionSerials.Count != (int)i.SessionPickQuantity);
            if (serialMismatch != null)
            {
                RequestScrollToItem?.Invoke(serialMismatch);
                RequestShowAlert?.Invoke("Missing Serials",
                    $"{serialMismatch.SKU} needs one serial for each picked unit.", "OK");
                return;
            }

            IsBusy = true;
            ErrorMessage = null;
            try
            {
                await _service.ConfirmPick(CustomerOrderId, TransferOrderId, picked);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                IsBusy = false;
                RequestShowAlert?.Invoke("Pick Failed", ex.Message, "OK");
                return;
            }
            IsBusy = false;
            RaisePageClose();
        }

        /// <summary>
        /// Resolves a scan or search to a line of this order: by the selected item master, else by
        /// SKU text. Several lines (e.g. one item at two locations) are offered in a selection. The
        /// chosen line is activated and scrolled to; a serialized line opens the serial picker, any
        /// other line gets one more unit.
        /// </summary>
        private async Task HandleItemScannedAsync((object selectedItem, string text) args)
        {
            if (!CanPick) return;

            var text = args.text?.Trim() ?? "";
            List<PickItemModel> matches;
            if (args.selectedItem is Core.Data.ItemMaster itemMaster)
                matches = Items.Where(i => i.ItemMasterId == itemMaster.imasterid).ToList();
            else
                matches = Items.Where(i => string.Equals(i.SKU, text, StringComparison.OrdinalIgnoreCase)).ToList();

            if (matches.Count == 0)
            {
                var name = args.selectedItem is Core.Data.ItemMaster im ? im.imastersku : text;
                RequestShowAlert?.Invoke("Not Found", $"{name} is not on this order.", "OK");
                RequestEntryFocus?.Invoke();
                return;
            }

            var item = matches[0];
            if (matches.Count > 1)
            {
                // Each option names the line's location, progress and lot, so lines of one item
                // can be told apart.
                var options = matches.Select(m => $"{m.LocationName} · {m.PickedDisplay}" + (m.HasLot ? $" · Lot {m.LotNumber}" : "")).ToArray();
                string chosen = null;
                if (RequestSelection != null)
                    chosen = await RequestSelection.Invoke("Select line for " + matches[0].SKU, options);
                if (chosen == null)
                {
                    RequestEntryFocus?.Invoke();
                    return;
                }
                var index = Array.IndexOf(options, chosen);
                if (index < 0)
                {
                    RequestEntryFocus?.Invoke();
                    return;
                }
                item = matches[index];
            }

            foreach (var other in Items)
                other.IsActive = ReferenceEquals(other, item);
            RequestScrollToItem?.Invoke(item);

            if (item.Serialized)
            {
                if (!item.CanAddEntry)
                {
                    RequestShowAlert?.Invoke("Complete", $"{item.SKU} has all its serials picked.", "OK");
                    RequestEntryFocus?.Invoke();
                    return;
                }
                RequestUnfocus?.Invoke();
                RequestOpenSerialPicker?.Invoke(item);
                return;
            }

            if (item.SessionPickQuantity >= item.MaxPickable)
            {
                RequestShowAlert?.Invoke("Complete", $"{item.SKU} is already fully picked.", "OK");
            }
            else
            {
                item.SessionPickQuantity += 1;
            }
            RequestEntryFocus?.Invoke();
        }
    }
}
