namespace Core.Views.Barcodes
{
    /// <summary>
    /// Opens the camera scanner page over the page that holds a control and returns what it
    /// read, or an empty string when the scanner was closed without a read.
    /// </summary>
    internal static class CameraScanner
    {
        public static async Task<string> ScanAsync(Element origin)
        {
            var host = FindPage(origin) ?? App.GetCurrentPage();
            if (host == null)
            {
                return string.Empty;
            }

            var scanPage = new BarcodeScannerPage();
            var scanned = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler<string> handler = null;
            handler = (_, barcode) =>
            {
                scanPage.BarcodeScanned -= handler;
                scanned.TrySetResult(barcode ?? string.Empty);
            };
            scanPage.BarcodeScanned += handler;

            // A scanner page taken away without a read (the back button) counts as closed.
            EventHandler<ModalPoppedEventArgs> popped = (_, e) =>
            {
                if (e.Modal == scanPage)
                {
                    scanned.TrySetResult(string.Empty);
                }
            };
            Application.Current.ModalPopped += popped;

            await host.Navigation.PushModalAsync(scanPage, true);
            var code = await scanned.Task;
            Application.Current.ModalPopped -= popped;

            // The scanner may report from another thread; the page is closed on the UI thread.
            await host.Dispatcher.DispatchAsync(async () =>
            {
                if (host.Navigation.ModalStack.Contains(scanPage))
                {
                    await host.Navigation.PopModalAsync(true);
                }
            });
            return code.Trim();
        }

        public static Page FindPage(Element element)
        {
            for (var e = element; e != null; e = e.Parent)
            {
                if (e is Page page)
                {
                    return page;
                }
            }
            return null;
        }
    }
}
