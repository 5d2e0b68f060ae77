/*
 * View model for a popup where the user picks a warehouse from a list or by scanning a barcode,
 * then switches to it through IChangeWarehouseService. LoadWarehousesCommand fills Warehouses, and
 * the scan and change paths only search or use what is loaded there. OnSaveChangeWarehouse and
 * OnScanBarcode share the IsBusy flag, so neither starts while the other is still running. Alerts
 * are sent as AlertRequest objects, and each method waits on Completion before it continues. After
 * a successful switch the modal closes and the current page is refreshed.
 */
using Core.Data;
using Core.Classes;
using Core.Views;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Microsoft.Maui.Controls;
using CommunityToolkit.Mvvm.Input;

namespace Core.SimpleViews.Modals.ChangeWarehouse
{
    public class ChangeWarehouseViewModel : ZenViewModel
    {
        // Collections
        private IChangeWarehouseService _service;
        /// <summary>
        /// Refilled in place rather than replaced, so bindings keep the same instance.
        /// </summary>
        public ObservableCollection<Warehouse> Warehouses { get; } = new ObservableCollection<Warehouse>();

        /// <summary>
        /// The warehouse chosen to switch to, either picked from the list or found by a scanned barcode
        /// </summary>
        private Warehouse _selectedWarehouse;
        public Warehouse SelectedWarehouse
        {
            get => _selectedWarehouse;
            set
            {
                _selectedWarehouse = value;
                OnPropertyChanged(nameof(SelectedWarehouse));
            }
        }

        // Commands
        public IAsyncRelayCommand ChangeWarehouseCommand { get; }           // Switch to selected warehouse
        public IAsyncRelayCommand LoadWarehousesCommand { get; }            // Populate warehouse list
        public IAsyncRelayCommand CloseModalCommand { get; }                // Close Popup
        public ICommand ScanBarcode { get; }                                // Scan barcode

        // Constructor
        public ChangeWarehouseViewModel(IChangeWarehouseService service)
        {
            _service = service;
            LoadWarehousesCommand = new AsyncRelayCommand(LoadWarehousesAsync);
            ChangeWarehouseCommand = new AsyncRelayCommand(OnSaveChangeWarehouse);
            CloseModalCommand = new AsyncRelayCommand(OnClose);
            ScanBarcode = new Command<BarcodeResult>(OnScanBarcode);
        }

        // Load and populate list of warehouses
        private async Task LoadWarehousesAsync()
        {
            var warehouses = await _service.GetWarehouses();
            // Cleared only after the await, so if GetWarehouses throws, the old items stay.
            Warehouses.Clear();
            foreach (var warehouse in warehouses)
                Warehouses.Add(warehouse);
        }

        private async Task OnSaveChangeWarehouse()
        {
            if (IsBusy)
                return;
            
            IsBusy = true;
            
            if (SelectedWarehouse == null)
            {
                // Reset by hand here because this early return is outside the try, so the finally
                // block would not clear the flag.
                IsBusy = false;
                var alertRequest = new AlertRequest("Select Warehouse", "Please select a warehouse first.", "OK");
                RaiseDisplayAlert(alertRequest);
                await alertRequest.Completion.Task;
                return;
            }
            
            try
            {
                await _service.ChangeWarehouseAsync(SelectedWarehouse.whid);
                // Reached only when ChangeWarehouseAsync did not throw.
                RaiseModalClose();
                new SettingsToolBarMenu().RefreshCurrentPage();
            }
            catch (Exception ex)
            {
                // By this point the service has already put back the user's previous warehouse id.
                var alertRequest = new AlertRequest("Error", $"Failed switch to {SelectedWarehouse.whname}?", "Ok");
                RaiseDisplayAlert(alertRequest);
                await alertRequest.Completion.Task;
            }
            finally
            {
                IsBusy = false;
            }
        }

        private Task OnClose()
        {
            RaiseModalClose();
            return Task.CompletedTask;
        }

        /// <summary>
        /// async void because Command&lt;T&gt; takes a delegate that returns nothing.
        /// </summary>
        private async void OnScanBarcode(BarcodeResult result)
        {
            if (IsBusy)
                return;

            IsBusy = true;

            Warehouse foundWarehouse = null;

            // A typed barcode with an id is matched on whid. Any other barcode compares RawValue
            // to whname with exact, case-sensitive equality, so "main" does not find "Main". The
            // current warehouse is never in the list, so scanning it reports not found.
            if (result.IsTypedBarcode && result.Id.HasValue)
            {
                foundWarehouse = Warehouses.Where(w => w.whid == result.Id.Value).FirstOrDefault();
            }
            else
            {
                foundWarehouse = Warehouses.Where(w => w.whname == result.RawValue).FirstOrDefault();
            }

            // Set even when null, which clears any earlier pick.
            SelectedWarehouse = foundWarehouse;

            if (SelectedWarehouse == null)
            {
                var alertRequest = new AlertRequest("Error", $"Failed to find warehouse {result.RawValue}?", "Ok");
                RaiseDisplayAlert(alertRequest);
                await alertRequest.Completion.Task;
            }

            // Released only after any alert is dismissed, so scans during the alert are ignored.
            IsBusy = false;
        }
    }
}
