using Core.Views.Barcodes;
using Core.Data;
using Core.Views;
using System.Reflection;

namespace Core.Classes
{
    /// <summary>
    /// An MVVMComboBox over the item masters (App.ItemMasters unless the page gives its own
    /// list), shown by SKU, searched by SKU, UPC and description, and matched exactly by SKU,
    /// UPC or the barcode of one of the item's units. A typed barcode of any type selects the
    /// item with that id.
    ///
    /// Scans (the camera, or a code submitted by a hardware scanner) go to the page when it
    /// takes them: through BarcodeScanned when it subscribed, else through the page's own
    /// OnBarcodeScanned(object, BarcodeResult) handler. An unmatched code no page took raises
    /// RequestAlert, or shows the alert on the page when nobody listens to RequestAlert.
    /// </summary>
    public class ItemMasterComboBox : MVVMComboBox
    {
        private Page _handlerPage;
        private EventHandler<BarcodeResult> _pageHandler;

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

        protected override bool HasScanHandler => base.HasScanHandler || FindPageHandler() != null;

        /// <summary>
        /// After the SKU/UPC match, a unit barcode (a case or a box of the item) names its item.
        /// </summary>
        protected override object FindExactMatch(string text)
        {
            var match = base.FindExactMatch(text);
            if (match != null || string.IsNullOrWhiteSpace(text))
            {
                return match;
            }

            var uom = ItemMasterUOMDataAccess.GetItemMasterUOMByAltBarcode(text.Trim());
            if (uom == null)
            {
                return null;
            }
            return AllItems().OfType<ItemMaster>().FirstOrDefault(im => im.imasterid == uom.imasterid);
        }

        protected override void RaiseBarcodeScanned(BarcodeResult result)
        {
            if (base.HasScanHandler)
            {
                base.RaiseBarcodeScanned(result);
            }
            else
            {
                FindPageHandler()?.Invoke(this, result);
            }
        }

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

        /// <summary>
        /// The page's OnBarcodeScanned(object, BarcodeResult) handler, when the page that holds
        /// this box has one.
        /// </summary>
        private EventHandler<BarcodeResult> FindPageHandler()
        {
            var page = CameraScanner.FindPage(this);
            if (page == null)
            {
                return null;
            }
            if (ReferenceEquals(page, _handlerPage))
            {
                return _pageHandler;
            }

            _handlerPage = page;
            _pageHandler = null;
            var method = page.GetType().GetMethod("OnBarcodeScanned",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new[] { typeof(object), typeof(BarcodeResult) }, null);
            if (method != null && method.ReturnType == typeof(void))
            {
                _pageHandler = (EventHandler<BarcodeResult>)Delegate.CreateDelegate(typeof(EventHandler<BarcodeResult>), page, method);
            }
            return _pageHandler;
        }
    }
}
