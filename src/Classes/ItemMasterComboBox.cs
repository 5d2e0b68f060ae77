using Core.Views.Barcodes;
using Core.Data;
using Core.Views;

namespace Core.Classes
{
    /// <summary>
    /// An MVVMComboBox over the item masters (App.ItemMasters unless the page gives its own
    /// list), shown by SKU, searched by SKU, UPC and description, and matched exactly by SKU,
    /// UPC or the barcode of one of the item's units. A typed barcode of any type selects the
    /// item with that id.
    ///
    /// Scans (the camera, or a code submitted by a hardware scanner) go to the page when it
    /// subscribed to BarcodeScanned. An unmatched code no page took raises RequestAlert, or
    /// shows the alert on the page when nobody listens to RequestAlert.
    /// </summary>
    public class ItemMasterComboBox : MVVMComboBox
    {
        /// <summary>
        /// Asked to show an alert (title, message, cancel).
        /// </summary>
        public event Func<string, string, string, Task> RequestAlert;

        public ItemMasterComboBox()
        {
            DisplayMemberPath = nameof(ItemMaster.imastersku);
            IdMemberPath = nameof(ItemMaster.imasterid);
            Placeholder = ZenLocalization.ZenStrings.ScanOrSearchItems;
            IncludeBarcode = true;
            ItemsSource = App.ItemMasters;
            FilterFunction = (item, text) => item is ItemMaster im
                && ((im.imastersku?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false)
                    || (im.imasterupc?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false)
                    || (im.imasterdesc?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false));
            ExactMatchFunction = (item, text) => item is ItemMaster im && im.MatchesExact(text);
        }

        protected override bool TreatSubmitAsScan => true;

        protected override async void OnNoMatch(BarcodeResult result)
        {
            var title = "Not Found";
            var message = $"No item found for: {result.RawValue}";
            var cancel = ZenLocalization.ZenStrings.Ok;

            if (RequestAlert != null)
            {
                await RequestAlert.Invoke(title, message, cancel);
                return;
            }

            var page = CameraScanner.FindPage(this);
            if (page != null)
            {
                await page.DisplayAlert(title, message, cancel);
            }
        }
    }
}
