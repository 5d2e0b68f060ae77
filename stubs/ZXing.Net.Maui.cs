// Stand-in for the ZXing.Net.Maui package, which no registry here serves. The camera is the phone's:
// CameraBarcodeReaderView decodes nothing itself; the phone host hands it what the camera read through
// RaiseBarcodesDetected, and it raises BarcodesDetected while IsDetecting is on.
namespace ZXing.Net.Maui
{
    [Flags]
    public enum BarcodeFormat
    {
        None = 0, Aztec = 1, Codabar = 2, Code39 = 4, Code93 = 8, Code128 = 16, DataMatrix = 32, Ean8 = 64, Ean13 = 128,
        Itf = 256, MaxiCode = 512, Pdf417 = 1024, QrCode = 2048, Rss14 = 4096, RssExpanded = 8192, UpcA = 16384, UpcE = 32768,
    }

    public static class BarcodeFormats
    {
        public static BarcodeFormat All => (BarcodeFormat)65535;
    }

    public class BarcodeReaderOptions
    {
        public BarcodeFormat Formats { get; set; }
        public bool AutoRotate { get; set; }
        public bool Multiple { get; set; }
        public bool TryHarder { get; set; }
    }

    public class BarcodeResult
    {
        public BarcodeResult(string value, BarcodeFormat format) { Value = value; Format = format; }
        public string Value { get; }
        public BarcodeFormat Format { get; }
    }

    public class BarcodeDetectionEventArgs : EventArgs
    {
        public BarcodeDetectionEventArgs(BarcodeResult[] results) => Results = results;
        public BarcodeResult[] Results { get; }
    }
}

namespace ZXing.Net.Maui.Controls
{
    public class CameraBarcodeReaderView : View
    {
        public BarcodeReaderOptions Options { get; set; }
        public bool IsDetecting { get; set; }
        public bool IsTorchOn { get; set; }
        public event EventHandler<BarcodeDetectionEventArgs> BarcodesDetected;

        /// <summary>What the phone's camera read; raised only while the view is detecting and the format is asked for.</summary>
        public bool RaiseBarcodesDetected(string value, BarcodeFormat format)
        {
            if (!IsDetecting || (Options != null && (Options.Formats & format) == 0))
                return false;
            BarcodesDetected?.Invoke(this, new BarcodeDetectionEventArgs(new[] { new BarcodeResult(value, format) }));
            return true;
        }
    }
}
