/*
 * Lays out a ZenSearchEntry in a star column and a camera icon in an auto column. Text, Focus and
 * Unfocus pass through to the entry. A tap on the icon runs CameraScanner.ScanAsync, and a
 * non-blank result is written to the entry before Completed is raised on it. An AutomationId set
 * on the bar is passed on, with a suffix, to the icon.
 */
using Core.Views.Barcodes;
using Core.Helpers;

namespace Core.Views
{
    /// <summary>
    /// A search entry with, when includeBarcode is set, a camera button beside it. A barcode read
    /// by the camera is written into the entry and submitted, exactly as a hardware scanner
    /// types a code and presses enter, so one Completed handler serves typing, scanners and the
    /// camera.
    /// </summary>
    public class ZenSearchBar : ContentView
    {
        private readonly Label _cameraButton;
        private bool _isScanning;

        public ZenSearchEntry Entry { get; }

        public string Text
        {
            get => Entry.Text;
            set => Entry.Text = value;
        }

        /// <summary>
        /// Focuses the entry (the bar itself takes no focus).
        /// </summary>
        public new bool Focus()
        {
            // This hides the base member rather than overriding it, so only a call made through a
            // ZenSearchBar reference reaches the entry; a call through a View reference runs the
            // base Focus.
            return Entry.Focus();
        }

        public new void Unfocus()
        {
            Entry.Unfocus();
        }

        public ZenSearchBar(string placeholder, bool includeBarcode)
        {
            Entry = new ZenSearchEntry
            {
                Placeholder = placeholder
            };
            Entry.SetAppThemeColor(Microsoft.Maui.Controls.Entry.TextColorProperty, ZenColor.SearchBarText, ZenColor.SearchBarTextDark);
            Entry.SetAppThemeColor(Microsoft.Maui.Controls.Entry.PlaceholderColorProperty, ZenColor.SearchBarPlaceholder, ZenColor.SearchBarPlaceholderDark);

            var grid = new Grid
            {
                ColumnSpacing = 4,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Auto }
                }
            };
            grid.Add(Entry, 0, 0);

            // The icon is always created and added and only hidden without includeBarcode, so
            // OnPropertyChanged can name it either way.
            _cameraButton = new Label
            {
                Text = "\ue412", // photo_camera
                FontFamily = "GoogleIcons",
                FontSize = 26,
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(6, 0),
                IsVisible = includeBarcode,
                AutomationId = "SearchBarCameraButton"
            };
            // Same colour in light and dark themes.
            _cameraButton.SetAppThemeColor(Label.TextColorProperty, ZenColor.SaveButtonBackground, ZenColor.SaveButtonBackground);
            var tap = new TapGestureRecognizer();
            tap.Tapped += OnCameraTapped;
            _cameraButton.GestureRecognizers.Add(tap);
            grid.Add(_cameraButton, 1, 0);

            Content = grid;
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            // Property changes raised before the icon exists are ignored; with a bar id of Search
            // the icon gets Search_Camera.
            if (propertyName == AutomationIdProperty.PropertyName && _cameraButton != null && !string.IsNullOrEmpty(AutomationId))
            {
                _cameraButton.AutomationId = AutomationId + "_Camera";
            }
        }

        private async void OnCameraTapped(object sender, TappedEventArgs e)
        {
            // A second tap while a scan is open returns at once.
            if (_isScanning)
            {
                return;
            }
            _isScanning = true;
            try
            {
                var code = await CameraScanner.ScanAsync(this);
                if (!string.IsNullOrWhiteSpace(code))
                {
                    // SendCompleted raises the entry's Completed event as though enter had been
                    // pressed, so search handlers need no camera-specific path.
                    Entry.Text = code;
                    ((IEntryController)Entry).SendCompleted();
                }
            }
            finally
            {
                // Cleared in finally so the icon works again even after a failed scan.
                _isScanning = false;
            }
        }
    }
}
