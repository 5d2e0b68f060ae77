using Core.Views.Barcodes;

namespace Core.Helpers
{
    /// <summary>
    /// Opens the camera scanner over the current page and hands each read barcode to every
    /// subscriber of BarcodeReceived, parsed into a BarcodeResult. A closed scanner (no barcode)
    /// raises nothing.
    /// </summary>
    public static class BarcodeHelperScanner
    {
        private static bool _isScanning;

        public static event EventHandler<BarcodeResult> BarcodeReceived;

        public static async Task StartScanningAsync()
        {
            if (_isScanning)
            {
                return;
            }

            var currentPage = App.GetCurrentPage();
            if (currentPage == null)
            {
                return;
            }

            _isScanning = true;
            try
            {
                var code = await CameraScanner.ScanAsync(currentPage);
                if (!string.IsNullOrWhiteSpace(code))
                {
                    BarcodeReceived?.Invoke(null, BarcodeResult.Parse(code));
                }
            }
            finally
            {
                _isScanning = false;
            }
        }
    }
}
