/*
 * A transparent modal page that lists warehouse names in a Picker, opens the Picker as soon as
 * possible, and pops itself off the modal stack when a name is chosen or when the Picker loses
 * focus. PopupExited stops the Unfocused handler from queuing a second pop after a selection.
 */
using Core.Data;
using Microsoft.Maui.ApplicationModel;

namespace Core.Views {
    public class WarehousePopupPage : ContentPage {
        private bool PopupExited = false;
        public WarehousePopupPage() {
            BackgroundColor = Colors.Transparent;
            Padding = new Thickness(40, 40, 40, 40);

            Picker warehousePicker = new Picker {
                Title = "Select Warehouse to Change to",
                TextColor = ZenColor.CancelButtonBackground
            };

            foreach (var warehouse in WarehouseDataAccess.GetWarehouses()) {
                warehousePicker.Items.Add(warehouse.whname);
            }

            Content = warehousePicker;

            // Posted to the main thread so Focus runs after the constructor returns and the Picker
            // is in place.
            MainThread.BeginInvokeOnMainThread(() => {
                warehousePicker.Focus(); // Immediately open the Picker
            });

            warehousePicker.SelectedIndexChanged += (sender, e) => {
                // Set before the pop is queued, so the Unfocused event raised while the page
                // closes finds it true.
                PopupExited = true;
                MainThread.BeginInvokeOnMainThread(async () => {
                    await Navigation.PopModalAsync();
                });
            };

            warehousePicker.Unfocused += (sender, e) => {
                if (!PopupExited)
                    MainThread.BeginInvokeOnMainThread(async () => {
                        await Navigation.PopModalAsync();
                    });
            };
        }
    }
}
