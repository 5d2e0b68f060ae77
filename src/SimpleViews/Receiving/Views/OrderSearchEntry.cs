/*
 * Builds a rounded, theme-aware search bar for order numbers that reports searches through
 * OrderSearched from three sources: pressing Enter in the entry, tapping the clear button, and
 * barcodes delivered by the static scanner while the view is loaded. Tapping the scan icon only
 * starts a scan, and the result arrives later through BarcodeReceived rather than from the awaited
 * call. The clear button's visibility tracks the entry text, and clearing raises Cleared before an
 * empty OrderSearched.
 */
using Core.Helpers;
using Core.Views;
using Microsoft.Maui;

namespace Core.SimpleViews.Receiving.Views;

/// <summary>
/// Search entry with icon, clear button, and Enter key support for order search
/// </summary>
public class OrderSearchEntry : ContentView
{
    private readonly Entry _entry;
    private readonly Label _scanIcon;
    private readonly Label _clearButton;
    /// <summary>
    /// Guards OnScanTapped so repeated taps during a running scan start no second scan.
    /// </summary>
    private bool _isExecuting;

    public event EventHandler<string>? OrderSearched;
    public event EventHandler? Cleared;

    public string Text
    {
        get => _entry.Text;
        // Refreshes the clear button here as well as in the TextChanged handler, so assigning
        // through this property always leaves visibility consistent with the new value.
        set
        {
            _entry.Text = value;
            UpdateClearButtonVisibility();
        }
    }

    public string Placeholder
    {
        get => _entry.Placeholder;
        set => _entry.Placeholder = value;
    }

    public OrderSearchEntry()
    {
        // Outer border with rounded corners
        var frame = new Border
        {
            StrokeThickness = 1,
            Padding = new Thickness(12, 8),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 }
        };
        frame.SetAppThemeColor(Border.BackgroundColorProperty, Colors.White, Color.FromArgb("#2D2D2D"));
        frame.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("#E0E0E0"), Color.FromArgb("#404040"));

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),  // Search icon
                new ColumnDefinition(GridLength.Star),  // Entry
                new ColumnDefinition(GridLength.Auto),  // Clear button
                new ColumnDefinition(GridLength.Auto)   // Scan icon
            },
            ColumnSpacing = 8
        };

        // Search icon (left)
        var searchIcon = new Label
        {
            Text = "\uE8B6",
            FontFamily = "GoogleIcons",
            FontSize = 20,
            VerticalOptions = LayoutOptions.Center,
            Opacity = 0.6
        };
        searchIcon.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);

        // Entry
        _entry = new Entry
        {
            Placeholder = "Scan or enter order number...",
            VerticalOptions = LayoutOptions.Center,
            BackgroundColor = Colors.Transparent,
            HeightRequest = 44
        };
        _entry.SetAppThemeColor(Entry.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
        _entry.SetAppThemeColor(Entry.PlaceholderColorProperty, Colors.Gray, Colors.LightGray);
        _entry.Completed += OnEntryCompleted;
        // Handles both typing and programmatic changes, including the reset in OnClearTapped,
        // which hides the button again.
        _entry.TextChanged += (s, e) => UpdateClearButtonVisibility();

        // Clear button (X) - visible while the entry has text
        _clearButton = new Label
        {
            Text = "\uE5CD",
            FontFamily = "GoogleIcons",
            FontSize = 18,
            VerticalOptions = LayoutOptions.Center,
            TextColor = Colors.Gray,
            IsVisible = false
        };
        var clearTapGesture = new TapGestureRecognizer();
        clearTapGesture.Tapped += OnClearTapped;
        _clearButton.GestureRecognizers.Add(clearTapGesture);

        // Scan icon (right)
        _scanIcon = new Label
        {
            Text = "\uF206",
            FontFamily = "GoogleIcons",
            FontSize = 20,
            VerticalOptions = LayoutOptions.Center
        };
        _scanIcon.SetAppThemeColor(Label.TextColorProperty, ZenColor.SaveButtonBackground, ZenColor.SaveButtonBackground);
        
        var scanTapGesture = new TapGestureRecognizer();
        scanTapGesture.Tapped += OnScanTapped;
        _scanIcon.GestureRecognizers.Add(scanTapGesture);

        // Column indices match the four column definitions above: icon, entry, clear, scan.
        grid.Add(searchIcon, 0, 0);
        grid.Add(_entry, 1, 0);
        grid.Add(_clearButton, 2, 0);
        grid.Add(_scanIcon, 3, 0);

        frame.Content = grid;
        Content = frame;
        
        // The scanner event is static, so every loaded OrderSearchEntry instance raises OrderSearched
        // for each barcode, whether or not its entry has focus.
        Loaded += (s, e) =>
        {
            // Removing before adding keeps a single subscription if Loaded fires more than once,
            // so each barcode is reported once per instance.
            BarcodeHelperScanner.BarcodeReceived -= OnBarcodeReceived;
            BarcodeHelperScanner.BarcodeReceived += OnBarcodeReceived;
        };
        // Without this, the static event would keep referencing the view after it leaves the page.
        Unloaded += (s, e) => BarcodeHelperScanner.BarcodeReceived -= OnBarcodeReceived;
    }

    private void UpdateClearButtonVisibility()
    {
        _clearButton.IsVisible = !string.IsNullOrEmpty(_entry.Text);
    }

    /// <summary>
    /// Subscribers see Cleared first, then an empty-string search, which only this path produces
    /// because OnEntryCompleted skips blank text.
    /// </summary>
    private void OnClearTapped(object? sender, TappedEventArgs e)
    {
        _entry.Text = string.Empty;
        Cleared?.Invoke(this, EventArgs.Empty);
        OrderSearched?.Invoke(this, string.Empty);
    }

    private void OnEntryCompleted(object? sender, EventArgs e)
    {
        // Whitespace-only input such as "   " raises nothing.
        if (!string.IsNullOrWhiteSpace(_entry.Text))
        {
            OrderSearched?.Invoke(this, _entry.Text);
        }
    }

    private async void OnScanTapped(object? sender, TappedEventArgs e)
    {
        if (_isExecuting) return;
        _isExecuting = true;
        
        // Completion of this call only resets the guard; the barcode value reaches the view
        // through OnBarcodeReceived.
        await BarcodeHelperScanner.StartScanningAsync();
        
        _isExecuting = false;
    }

    /// <summary>
    /// A scanned value is raised directly and is not written into the entry, so the entry keeps
    /// whatever text it had.
    /// </summary>
    private void OnBarcodeReceived(object? sender, BarcodeResult result)
    {
        if (!string.IsNullOrWhiteSpace(result.RawValue))
        {
            // Runs subscribers on the UI thread whichever thread raised the scanner event.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                OrderSearched?.Invoke(this, result.RawValue);
            });
        }
    }
}
