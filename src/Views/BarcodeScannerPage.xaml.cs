/*
 * Builds a full-screen camera page that reads barcodes with ZXing.Net.MAUI, draws a dimmed overlay
 * with a framed scan window and a moving line, and reports one value through BarcodeScanned.
 * OnAppearing resets the reader to normal mode, turns detection on and starts a timer that, after
 * EscalationDelay, swaps in options with TryHarder on. A detection or leaving the page cancels
 * that timer. The first non-blank detection sets _isProcessing so later detections are ignored,
 * shows the value, then raises the event after a short pause. Close raises the event with an empty
 * string, and manual entry raises it with the trimmed typed text.
 */
using ZXing.Net.Maui;
using ZXing.Net.Maui.Controls;
using Core.ZenLocalization;

namespace Core.Views;

/// <summary>
/// Barcode scanner page using camera to read barcodes in real-time.
/// Uses ZXing.Net.MAUI.
/// After 5s with no scan, TryHarder is enabled for better code detection.
/// </summary>
public class BarcodeScannerPage : ContentPage
{
    /// <summary>
    /// Camera view that shows the preview and raises BarcodesDetected. Its Options object is
    /// replaced whole, not edited, to switch TryHarder on or off.
    /// </summary>
    private readonly CameraBarcodeReaderView _barcodeReader;
    private readonly Label _instructionLabel;
    private readonly Label _scannedValueLabel;
    private readonly ActivityIndicator _loadingIndicator;
    /// <summary>
    /// Set once a usable barcode is accepted, so repeated detections of the same code raise
    /// BarcodeScanned only once. Only OnAppearing clears it.
    /// </summary>
    private bool _isProcessing;
    /// <summary>
    /// Cancels the scan-line loop. It is created in the constructor and set to null in
    /// OnDisappearing, and nothing here creates a new one.
    /// </summary>
    private CancellationTokenSource? _animationCts;
    /// <summary>
    /// Owned by StartEscalationTimer. Cancelling it stops a pending switch to TryHarder mode.
    /// </summary>
    private CancellationTokenSource? _escalationCts;
    /// <summary>
    /// Time without a detection before the reader is switched to TryHarder options.
    /// </summary>
    private static readonly TimeSpan EscalationDelay = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Raised with the scanned or typed value, or with string.Empty when the close button is
    /// tapped, so subscribers must treat an empty string as "no value".
    /// </summary>
    public event EventHandler<string>? BarcodeScanned;

    public BarcodeScannerPage()
    {
        BackgroundColor = Colors.Black;

        _barcodeReader = new CameraBarcodeReaderView
        {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            Options = new BarcodeReaderOptions
            {
                Formats = BarcodeFormats.All,
                AutoRotate = true,
                Multiple = false,
                TryHarder = false  // Start with normal mode, escalate to TryHarder if no scan after 5s
            }
        };

        // Detection is hooked here but only turned on in OnAppearing.
        _barcodeReader.BarcodesDetected += OnBarcodesDetected;

        // Scan area - 280px square
        var panelColor = Colors.Black.WithAlpha(0.75f);
        // Side of the square scan window in device-independent units. The SizeChanged handler, the
        // frame, the corner grid and the scan line (scanSize - 40 wide) all derive from it.
        var scanSize = 280;
        
        // Create overlay with scan frame cutout using AbsoluteLayout
        // AbsoluteLayout allows independent positioning of each child
        var overlay = new AbsoluteLayout
        {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        };
        
        // Top panel - fills above scan area
        var topPanel = new Border
        {
            StrokeThickness = 0,
            BackgroundColor = panelColor
        };
        
        // Bottom panel - fills below scan area  
        var bottomPanel = new Border
        {
            StrokeThickness = 0,
            BackgroundColor = panelColor
        };
        
        // Left panel - fills left of scan area
        var leftPanel = new Border
        {
            StrokeThickness = 0,
            BackgroundColor = panelColor
        };
        
        // Right panel - fills right of scan area
        var rightPanel = new Border
        {
            StrokeThickness = 0,
            BackgroundColor = panelColor
        };
        
        // The four dimming panels are added before the frame and corners so those draw on top.
        // Their bounds are set later, in SizeChanged.
        overlay.Children.Add(topPanel);
        overlay.Children.Add(bottomPanel);
        overlay.Children.Add(leftPanel);
        overlay.Children.Add(rightPanel);
        
        // Scan frame border with orange ZEN color
        var scanFrame = new Border
        {
            StrokeThickness = 3,
            Stroke = ZenColor.SaveButtonBackground, // Orange ZEN color
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
            BackgroundColor = Colors.Transparent,
            WidthRequest = scanSize,
            HeightRequest = scanSize
        };
        
        overlay.Children.Add(scanFrame);
        
        // Corner markers using Grid for precise positioning
        var cornersGrid = new Grid
        {
            WidthRequest = scanSize,
            HeightRequest = scanSize
        };
        
        var cornerSize = 40;
        var cornerThickness = 4;
        
        // Top-left corner
        cornersGrid.Children.Add(CreateCorner(cornerSize, cornerThickness, ZenColor.SaveButtonBackground, true, true));
        
        // Top-right corner
        cornersGrid.Children.Add(CreateCorner(cornerSize, cornerThickness, ZenColor.SaveButtonBackground, true, false));
        
        // Bottom-left corner
        cornersGrid.Children.Add(CreateCorner(cornerSize, cornerThickness, ZenColor.SaveButtonBackground, false, true));
        
        // Bottom-right corner
        cornersGrid.Children.Add(CreateCorner(cornerSize, cornerThickness, ZenColor.SaveButtonBackground, false, false));
        
        overlay.Children.Add(cornersGrid);
        
        // Animated scan line - orange with transparency
        var scanLine = new BoxView
        {
            Color = ZenColor.SaveButtonBackground.WithAlpha(0.8f),
            HeightRequest = 2,
            WidthRequest = scanSize - 40
        };
        
        overlay.Children.Add(scanLine);
        
        // Now position everything using absolute values based on actual screen
        overlay.SizeChanged += (s, e) =>
        {
            // All positions are recomputed from the overlay's real size each time that size
            // changes, such as on rotation.
            var screenWidth = overlay.Width;
            var screenHeight = overlay.Height;
            
            // Before the first layout pass the size is not yet known, so nothing is placed until a
            // positive width and height arrive.
            if (screenWidth <= 0 || screenHeight <= 0)
                return;
            
            // Centres the window. Example: a 400 x 800 overlay gives leftMargin 60 and topMargin
            // 260. The top panel is then 0,0,400,260, the bottom 0,540,400,260, the left
            // 0,260,60,280 and the right 340,260,60,280, and the scan line starts at 80,280 with
            // width 240.
            var leftMargin = (screenWidth - scanSize) / 2;
            var topMargin = (screenHeight - scanSize) / 2;
            
            // Top panel - covers full width above scan area
            AbsoluteLayout.SetLayoutBounds(topPanel, new Rect(0, 0, screenWidth, topMargin));
            
            // Bottom panel - covers full width below scan area
            AbsoluteLayout.SetLayoutBounds(bottomPanel, new Rect(0, topMargin + scanSize, screenWidth, screenHeight - topMargin - scanSize));
            
            // Left panel - covers left side of scan area
            AbsoluteLayout.SetLayoutBounds(leftPanel, new Rect(0, topMargin, leftMargin, scanSize));
            
            // Right panel - covers right side of scan area
            AbsoluteLayout.SetLayoutBounds(rightPanel, new Rect(leftMargin + scanSize, topMargin, screenWidth - leftMargin - scanSize, scanSize));
            
            // Scan frame - centered
            AbsoluteLayout.SetLayoutBounds(scanFrame, new Rect(leftMargin, topMargin, scanSize, scanSize));
            
            // Corners
            AbsoluteLayout.SetLayoutBounds(cornersGrid, new Rect(leftMargin, topMargin, scanSize, scanSize));
            
            // Scan line - positioned at top with padding
            AbsoluteLayout.SetLayoutBounds(scanLine, new Rect(leftMargin + 20, topMargin + 20, scanSize - 40, 2));
        };
        
        // Top bar with close button
        var topBar = new Grid
        {
            Padding = new Thickness(16, 50, 16, 16),
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            BackgroundColor = Colors.Transparent,
            VerticalOptions = LayoutOptions.Start
        };

        var closeButton = new Border
        {
            StrokeThickness = 0,
            BackgroundColor = Colors.Black.WithAlpha(0.5f),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 20 },
            Padding = new Thickness(12),
            Content = new Label
            {
                FontFamily = "GoogleIcons",
                Text = "\ue5cd", // close outline
                FontSize = 24,
                TextColor = Colors.White,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            }
        };
        // The close button is a Border, so its taps come from a gesture recognizer rather than a
        // Clicked event.
        var closeTap = new TapGestureRecognizer();
        closeTap.Tapped += OnCloseTapped;
        closeButton.GestureRecognizers.Add(closeTap);
        Grid.SetColumn(closeButton, 0);
        topBar.Children.Add(closeButton);

        var titleLabel = new Label
        {
            Text = "Scan Barcode",
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            TextColor = Colors.White,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(titleLabel, 1);
        topBar.Children.Add(titleLabel);

        // Torch toggle uses Google Symbols icon font - flashlight on (F00A) and off (F00B)
            var torchButton = new Border
        {
            StrokeThickness = 0,
            BackgroundColor = Colors.Black.WithAlpha(0.5f),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 20 },
            Padding = new Thickness(12),
            Content = new Label
            {
                FontFamily = "GoogleIcons",
                Text = "\uf00b", // flashlight off
                FontSize = 24,
                TextColor = Colors.White,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            }
        };
        
        // Torch state lives in this local, captured by the tap handler. It is never read back from
        // the reader.
        bool torchOn = false;
        var torchTap = new TapGestureRecognizer();
        torchTap.Tapped += (s, e) =>
        {
            // Each tap flips the flag, pushes it to the camera and swaps the icon glyph to match.
            torchOn = !torchOn;
            _barcodeReader.IsTorchOn = torchOn;
            if (torchButton.Content is Label torchLabel)
            {
                torchLabel.Text = torchOn ? "\uf00a" : "\uf00b"; // flashlight on : off
            }
        };
        torchButton.GestureRecognizers.Add(torchTap);
        Grid.SetColumn(torchButton, 2);
        topBar.Children.Add(torchButton);

        // Bottom bar
        _instructionLabel = new Label
        {
            Text = "Position barcode within the frame",
            FontSize = 14,
            TextColor = Colors.White,
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            Margin = new Thickness(20, 0, 20, 20)
        };

        // Hidden until a barcode is accepted. It then shows the normalized value in place of the
        // instruction text.
        _scannedValueLabel = new Label
        {
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            TextColor = Colors.White,
            BackgroundColor = ZenColor.SaveButtonBackground,
            Padding = new Thickness(16, 8),
            HorizontalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.Center,
            IsVisible = false
        };

        // Configured as hidden and not running.
        _loadingIndicator = new ActivityIndicator
        {
            Color = Colors.White,
            IsRunning = false,
            IsVisible = false,
            HeightRequest = 40,
            WidthRequest = 40,
            HorizontalOptions = LayoutOptions.Center
        };

        // Manual entry button
        var manualEntryButton = new Border
        {
            StrokeThickness = 1,
            Stroke = Colors.White,
            BackgroundColor = Colors.Transparent,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 8 },
            Padding = new Thickness(20, 12),
            HorizontalOptions = LayoutOptions.Center,
            Content = new HorizontalStackLayout
            {
                Spacing = 8,
                Children =
                {
                    new Label
                    {
                        FontFamily = "GoogleIcons",
                        Text = "\ue3c9",
                        FontSize = 18,
                        TextColor = Colors.White,
                        VerticalOptions = LayoutOptions.Center
                    },
                    new Label
                    {
                        Text = "Enter Manually",
                        FontSize = 14,
                        TextColor = Colors.White,
                        VerticalOptions = LayoutOptions.Center
                    }
                }
            }
        };
        var manualTap = new TapGestureRecognizer();
        manualTap.Tapped += OnManualEntryTapped;
        manualEntryButton.GestureRecognizers.Add(manualTap);

        // Holds, top to bottom, the value badge, the instructions, the spinner and the
        // manual-entry button. End alignment keeps the stack at the screen bottom, above 40 units
        // of padding.
        var bottomBar = new VerticalStackLayout
        {
            Spacing = 12,
            Padding = new Thickness(20, 0, 20, 40),
            VerticalOptions = LayoutOptions.End,
            Children =
            {
                _scannedValueLabel,
                _instructionLabel,
                _loadingIndicator,
                manualEntryButton
            }
        };

        // Main content
        var mainLayout = new Grid
        {
            Children =
            {
                _barcodeReader,
                overlay,
                topBar,
                bottomBar
            }
        };

        // All four children share the Grid's single cell, so later ones draw over earlier ones:
        // camera, dim overlay, top bar, bottom bar.
        Content = mainLayout;

        // Start animation
        _animationCts = new CancellationTokenSource();
        // Fire-and-forget: AnimateScanLine is async void and runs until this token is cancelled.
        AnimateScanLine(scanLine, _animationCts.Token);
    }

    /// <summary>
    /// Cancels and disposes any earlier timer first, so only one escalation can be pending. Each
    /// run gets its own token.
    /// </summary>
    private void StartEscalationTimer()
    {
        _escalationCts?.Cancel();
        _escalationCts?.Dispose();
        _escalationCts = new CancellationTokenSource();
        var token = _escalationCts.Token;

        // The wait runs on a thread-pool task so the page is not blocked. The UI changes are
        // queued back onto the main thread below.
        _ = Task.Run(async () =>
        {
            try
            {
                // Throws TaskCanceledException if the token is cancelled during the wait, and the
                // catch below absorbs it.
                await Task.Delay(EscalationDelay, token);
                // Covers a cancellation that lands just after the delay completes.
                if (token.IsCancellationRequested)
                    return;

                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // A new options object with only TryHarder changed from the constructor's
                    // settings.
                    _barcodeReader.Options = new BarcodeReaderOptions
                    {
                        Formats = BarcodeFormats.All,
                        AutoRotate = true,
                        Multiple = false,
                        TryHarder = true
                    };
                    // This text stays until OnAppearing resets it.
                    _instructionLabel.Text = "Trying harder — hold steady...";
                });
            }
            catch (TaskCanceledException)
            {
                // Escalation cancelled (barcode scanned or page closed)
            }
        });
    }

    /// <summary>
    /// Does nothing when no timer exists, because of the null-conditional calls. The field is set
    /// to null so a later Start or Stop does not touch the disposed source.
    /// </summary>
    private void StopEscalationTimer()
    {
        _escalationCts?.Cancel();
        _escalationCts?.Dispose();
        _escalationCts = null;
    }

    /// <summary>
    /// Builds one L-shaped corner marker inside a size x size grid that is aligned to the chosen
    /// corner of the scan window and inset by 8 on each side. The L is a size x thickness bar on
    /// the top or bottom edge and a thickness x size bar on the left or right edge. isTop picks top
    /// or bottom and isLeft picks left or right.
    /// </summary>
    private View CreateCorner(int size, int thickness, Color color, bool isTop, bool isLeft)
    {
        var container = new Grid
        {
            WidthRequest = size,
            HeightRequest = size,
            HorizontalOptions = isLeft ? LayoutOptions.Start : LayoutOptions.End,
            VerticalOptions = isTop ? LayoutOptions.Start : LayoutOptions.End,
            Margin = new Thickness(8)
        };

        // Horizontal arm of the L, on the top or bottom edge.
        container.Children.Add(new BoxView
        {
            Color = color,
            HeightRequest = thickness,
            WidthRequest = size,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = isTop ? LayoutOptions.Start : LayoutOptions.End
        });

        // Vertical arm of the L, on the left or right edge.
        container.Children.Add(new BoxView
        {
            Color = color,
            WidthRequest = thickness,
            HeightRequest = size,
            HorizontalOptions = isLeft ? LayoutOptions.Start : LayoutOptions.End,
            VerticalOptions = LayoutOptions.Fill
        });

        return container;
    }

    private async void AnimateScanLine(BoxView scanLine, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                await scanLine.TranslateTo(0, 220, 2000, Easing.SinInOut);
                if (token.IsCancellationRequested) break;
                await scanLine.TranslateTo(0, 0, 2000, Easing.SinInOut);
            }
        }
        catch (TaskCanceledException)
        {
            // Expected when cancelled
        }
    }

    private void OnBarcodesDetected(object? sender, BarcodeDetectionEventArgs e)
    {
        // Drops every detection after the first accepted one until OnAppearing clears the flag.
        if (_isProcessing)
            return;

        // Only the first result is used. A null list or a blank value is ignored and scanning
        // continues.
        var result = e.Results?.FirstOrDefault();
        if (result == null || string.IsNullOrWhiteSpace(result.Value))
            return;

        // Barcode found — cancel escalation timer
        StopEscalationTimer();

        // Normalize barcode value: replace encoded characters with actual + and - characters
        var normalizedValue = result.Value;
        // In Code 39 Full ASCII, "+" is encoded as "/K" and "-" as "/M". Both cases are replaced,
        // so "LOC/K123" becomes "LOC+123". Other pairs are left as read, and other formats pass
        // through unchanged.
        if (result.Format == BarcodeFormat.Code39)
        {
            // Replace Code 39 full ASCII encoded forms with actual characters
            normalizedValue = result.Value
                .Replace("/K", "+")
                .Replace("/k", "+")
                .Replace("/M", "-")
                .Replace("/m", "-");
        }

        // Set before the main-thread work is queued, so detections arriving in the meantime are
        // dropped by the check above.
        _isProcessing = true;

        // Label updates and the event are queued onto the main thread rather than run in the
        // detection callback.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            _scannedValueLabel.Text = normalizedValue;
            _scannedValueLabel.IsVisible = true;
            _instructionLabel.IsVisible = false;

            // Haptic feedback
            try
            {
                // Any exception from haptics is swallowed so feedback can never stop the result
                // from being delivered.
                HapticFeedback.Default.Perform(HapticFeedbackType.Click);
            }
            catch { }

            // Leaves the value visible for half a second before handing it to subscribers.
            await Task.Delay(500);
            BarcodeScanned?.Invoke(this, normalizedValue);
        });
    }

    private void OnCloseTapped(object? sender, TappedEventArgs e)
    {
        // Close reports string.Empty rather than raising a separate cancel event.
        BarcodeScanned?.Invoke(this, string.Empty);
    }

    private async void OnManualEntryTapped(object? sender, TappedEventArgs e)
    {
        // Falls back to English button text when the localized strings are null.
        var result = await DisplayPromptAsync(
            "Enter Barcode",
            "Enter the barcode value manually:",
            ZenStrings.Ok ?? "OK",
            ZenStrings.Cancel ?? "Cancel",
            "e.g., LOC+123 or ABC123");

        // Cancel or blank input raises no event, and the page stays open.
        if (!string.IsNullOrWhiteSpace(result))
        {
            // Return the manually entered barcode
            BarcodeScanned?.Invoke(this, result.Trim());
        }
    }

    /// <summary>
    /// Runs each time the page is shown, so a page reused after a scan starts again in normal mode
    /// with detection re-armed.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Re-arms detection handling after an earlier accepted scan.
        _isProcessing = false;
        
        // Reset to normal mode when page appears (in case it was in TryHarder mode)
        _barcodeReader.Options = new BarcodeReaderOptions
        {
            Formats = BarcodeFormats.All,
            AutoRotate = true,
            Multiple = false,
            TryHarder = false
        };
        
        // Reset instruction label
        _instructionLabel.Text = "Position barcode within the frame";
        
        // Start fresh on main thread
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Detection is turned on through the main-thread queue, after this method returns.
            _barcodeReader.IsDetecting = true;
        });

        // Start escalation timer
        StartEscalationTimer();
    }

    /// <summary>
    /// Stops camera detection and the escalation timer, and ends the scan-line animation, which
    /// OnAppearing does not restart.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        
        // Stop detecting when page disappears
        _barcodeReader.IsDetecting = false;

        // Cancel escalation timer
        StopEscalationTimer();
        
        // Cancel animation
        _animationCts?.Cancel();
        // Set to null so a second OnDisappearing does nothing more to the animation.
        _animationCts?.Dispose();
        _animationCts = null;
    }
}
