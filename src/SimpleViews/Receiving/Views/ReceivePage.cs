/*
 * Receiving screen built in code: several binding converters and a page listing orders that can be
 * received, with a search box, a card list and a button for receiving without an order. The page
 * uses the view model passed in as its binding context, so every string binding path resolves
 * against it. The view model loads on the first Loaded event and reloads on each later appearance.
 * Picking a match in the search box or tapping a card runs the view model's OrderSelectedCommand
 * with that order. OnOrderSearched resolves typed barcodes, display IDs or numeric IDs to an order
 * and falls back to filtering the list.
 */
using System.Globalization;
using Core.Elements;
using Core.Lang;
using Core.SimpleViews.Receiving.Models;
using Core.SimpleViews.Receiving.ViewModels;
using Core.Views;
using Core.ZenLocalization;

namespace Core.SimpleViews.Receiving.Views;

#region Converters

public class StringNotEmptyConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null, non-string values and whitespace-only strings all give false.
        return value is string str && !string.IsNullOrWhiteSpace(str);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public class InvertBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Anything that is not a bool gives true, so an unset or null source counts as false
        // before inversion.
        return value is not bool b || !b;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a bool false maps back to true; true and non-bool values give false.
        return value is bool b && !b;
    }
}

public class AndBooleanConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // All on an empty array returns true, so a binding with no values yields true; null or
        // non-bool entries count as false.
        return values.All(v => v is bool b && b);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public class BoolToOpacityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a bool true gives full opacity; false, null or any other type dims to half.
        return value is bool b && b ? 1.0 : 0.5;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

public class AllTrueBooleanConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        // Same rule as AndBooleanConverter: true only if every value is a bool true, and also true
        // for an empty array.
        return values.All(v => v is bool b && b);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}

#endregion

public class ReceivePage : ContentPage
{
    private readonly ReceivablesViewModel _vm;
    private CollectionView _collectionView = null!;
    private MVVMComboBox _searchEntry = null!;
    /// <summary>
    /// Set once by the first Loaded event; OnAppearing reloads only after this is set, which keeps
    /// the first appearance from loading twice.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Guards OnOrderSearched against a second search while one is still being handled, including
    /// while its alert is open.
    /// </summary>
    private bool _isProcessing;

    public ReceivePage(ReceivablesViewModel vm)
    {
        Title = "Receive";
        _vm = vm;
        // Must be set for the bindings built later, such as "OrderSelectedCommand" and
        // "FilteredReceivables", to resolve.
        BindingContext = vm;

        var toolBar = new SettingsToolBarMenu();
        toolBar.AddSettingsToolBar(this, true, false);

        // Background theme-aware
        this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

        BuildUI();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object? sender, EventArgs e)
    {
        if (_loaded) return;
        // Set before the await so a second Loaded event arriving while loading does not start
        // another load.
        _loaded = true;
        await _vm.LoadDataAsync();
    }

    private void BuildUI()
    {
        // Search entry for barcode/PO lookup
        _searchEntry = new MVVMComboBox
        {
            Placeholder = "Scan or enter PO/TO number...",
            Margin = new Thickness(16, 12, 16, 8),
            DisplayMemberPath = nameof(ReceivableOrderModel.DisplayId),
            IncludeBarcode = true,
            ItemsSource = _vm.Receivables,
            IdMemberPath = nameof(ReceivableOrderModel.Id),
            FilterFunction = (item, text) =>
                item is ReceivableOrderModel r && r.DisplayId.Contains(text),
            ExactMatchFunction = (item, text) =>
            {
                // Text is lowercased and compared against the lowercased DisplayId and
                // PurchaseOrderAltId, so "po-12" matches "PO-12"; the Id check needs a positive
                // number.
                if (item is ReceivableOrderModel r)
                {
                    text = text.ToLowerInvariant();
                    // A failed parse leaves intVal at 0, which the positive check below rejects;
                    // "0" or negative input can never match by Id.
                    _ = int.TryParse(text, out int intVal);
                    if (intVal > 0 && intVal == r.Id)
                        return true;

                    if (r.DisplayId.ToLowerInvariant().Equals(text))
                        return true;

                    if (r.PurchaseOrderAltId.ToLowerInvariant().Equals(text))
                        return true;
                }

                return false;
            },
        };
        // The combo box searches the full Receivables list, not the filtered one, and invokes this
        // command with the chosen order.
        _searchEntry.SetBinding(MVVMComboBox.ItemSelectedCommandProperty, "OrderSelectedCommand");

        // CollectionView for receivables
        _collectionView = new CollectionView
        {
            SelectionMode = SelectionMode.None,
            ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical)
            {
                ItemSpacing = 12
            },
            Margin = new Thickness(16, 0, 16, 16),
            ItemTemplate = new DataTemplate(() =>
            {
                // One card per order; each card carries its own tap gesture, since the list's
                // SelectionMode is None.
                var border = new Border
                {
                    StrokeThickness = 1,
                    Padding = new Thickness(12)
                };
                border.StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
                {
                    CornerRadius = 12
                };
                border.SetAppThemeColor(BackgroundColorProperty, Colors.White, Color.FromArgb("#1E1E1E"));
                border.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("#E6E6E6"), Color.FromArgb("#2A2A2A"));
                
                var tapGesture = new TapGestureRecognizer();
                // The card's binding context is the order, so the command is read from the page's
                // BindingContext through source: this.
                tapGesture.SetBinding(
                    TapGestureRecognizer.CommandProperty,
                    new Binding("BindingContext.OrderSelectedCommand", source: this));
                // Path "." passes the order itself as the command parameter.
                tapGesture.SetBinding(
                    TapGestureRecognizer.CommandParameterProperty,
                    new Binding("."));
                border.GestureRecognizers.Add(tapGesture);

                // Left column holds the ID over the detail line; the Auto column holds the arrow,
                // which spans both rows.
                var grid = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto)
                    },
                    RowDefinitions =
                    {
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(GridLength.Auto)
                    },
                    RowSpacing = 4
                };

                var orderIdLabel = new Label
                {
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 16
                };
                orderIdLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
                orderIdLabel.SetBinding(Label.TextProperty, "DisplayId");

                var detailLabel = new Label
                {
                    FontSize = 14,
                    Opacity = 0.7
                };
                detailLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
                detailLabel.SetBinding(Label.TextProperty, "DisplayDetail");

                var arrow = new Label
                {
                    Text = "\ue5cc",  // chevron_right
                    FontFamily = "GoogleIcons",
                    FontSize = 24,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.End,
                    Opacity = 0.5
                };
                arrow.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);

                grid.Add(orderIdLabel, 0, 0);
                grid.Add(detailLabel, 0, 1);
                grid.Add(arrow, 1, 0);
                Grid.SetRowSpan(arrow, 2);

                border.Content = grid;
                return border;
            })
        };
        // The list shows the filtered collection, so setting FilterText on the view model changes
        // what appears here.
        _collectionView.SetBinding(ItemsView.ItemsSourceProperty, "FilteredReceivables");

        #region No data layout

        VerticalStackLayout? noContentView = new()
        {
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            Spacing = 12,
            Padding = 40,
            Children =
            {
                new Label()
                {
                    Text = "\ue156", // inbox
                    FontFamily = "GoogleIcons",
                    FontSize = 48,
                    HorizontalTextAlignment = TextAlignment.Center,
                    TextColor = Colors.Gray
                },
                new Label
                {
                    Text = "No orders to receive",
                    FontSize = 18,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Center,
                    TextColor = Colors.Gray
                },
            }
        };
        // Shown whenever FilteredReceivables is empty, including after a filter that matches
        // nothing.
        _collectionView.EmptyView = noContentView;

        #endregion

        // Main grid with search and list
        var mainGrid = new Grid();
        // Rows: search box at its natural height, list taking the remaining space, button pinned
        // at the bottom.
        mainGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        mainGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        mainGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        
        var purchaseOrder = Lexicon.GetConcept("PURCHASEORDER", true, true);
        // The two localized strings are joined into one format string and the localized purchase
        // order concept is passed as its argument; the result is uppercased.
        var receiveWithoutText = string.Format(ZenStrings.Receive + " " + ZenStrings.WithoutPO, purchaseOrder)
            .ToUpper();

        
        var receiveWithoutPOButton = new EnhancedButton
        {
            Text = receiveWithoutText,
            Margin = new Thickness(16, 0, 16, 16),
            BackgroundColor = ZenColor.SaveButtonBackground,
            TextColor = Colors.White,
            FontAttributes = FontAttributes.Bold,
            CornerRadius = 8,
        };
        // The button only runs the view model command; it has no logic of its own.
        receiveWithoutPOButton.SetBinding(Button.CommandProperty, "ReceiveWithoutPOCommand");
        
        mainGrid.Add(_searchEntry, 0, 0);
        mainGrid.Add(_collectionView, 0, 1);
        mainGrid.Add(receiveWithoutPOButton, 0, 2);

        Content = mainGrid;
    }

    private async void OnOrderSearched(object? sender, string searchText)
    {
        // Prevent re-entrancy - search can still fire while processing via timer
        if (_isProcessing) return;

        // Blank input clears the filter before the busy flag is set, so clearing is never blocked
        // by this step.
        if (string.IsNullOrWhiteSpace(searchText))
        {
            _vm.FilterText = string.Empty;
            return;
        }

        // Reset in finally so an exception or a dismissed alert cannot leave searching disabled.
        _isProcessing = true;
        try
        {
            // Try parsing as typed barcode (PO:123, TO:456)
            var barcodeResult = BarcodeResult.Parse(searchText);

            // Typed barcodes match only their own ID field; untyped text first tries DisplayId,
            // then a numeric transfer order ID.
            ReceivableOrderModel? match = null;

            // Try to find a matching order by barcode type
            if (barcodeResult.IsTypedBarcode && barcodeResult.Id.HasValue)
            {
                // A PO barcode compares against PurchaseOrderId, a TO barcode against
                // TransferOrderId; a typed barcode with no match skips the display ID check and
                // goes straight to filtering.
                if (barcodeResult.IsType("PO"))
                {
                    match = _vm.Receivables.FirstOrDefault(r =>
                        r.PurchaseOrderId == barcodeResult.Id.Value);
                }
                else if (barcodeResult.IsType("TO"))
                {
                    match = _vm.Receivables.FirstOrDefault(r =>
                        r.TransferOrderId == barcodeResult.Id.Value);
                }
            }
            else
            {
                // Try matching by display ID or as raw ID
                string normalized = searchText.Trim().Replace(" ", "").ToUpperInvariant();

                // Match by display ID
                match = _vm.Receivables.FirstOrDefault(r =>
                    r.DisplayId?.Replace(" ", "").Equals(normalized, StringComparison.OrdinalIgnoreCase) == true);

                // Try as raw numeric transfer order ID
                if (match == null && int.TryParse(normalized, out int numericId))
                {
                    // Runs only when no display ID matched; " 456 " normalizes to "456" and
                    // matches an order with TransferOrderId 456, never a purchase order ID.
                    match = _vm.Receivables.FirstOrDefault(r =>
                        r.TransferOrderId == numericId);
                }
            }

            // On a match the list is not filtered; the search text is cleared before navigating.
            if (match != null)
            {
                // Navigate immediately
                _searchEntry.Text = string.Empty;
                // If the command is null or refuses the order, nothing else happens and the filter
                // stays unchanged.
                if (_vm.OrderSelectedCommand?.CanExecute(match) == true)
                {
                    _vm.OrderSelectedCommand.Execute(match);
                }
            }
            else
            {
                // Filter the list
                _vm.FilterText = searchText;

                // If filtered list is empty, show alert
                if (!_vm.FilteredReceivables.Any())
                {
                    // Awaited while _isProcessing is still true, so searches fired during the
                    // alert are dropped.
                    await DisplayAlert("No Results", $"No orders found matching: {searchText}", "OK");
                    // After the alert, clearing both the text and the filter restores the full
                    // list.
                    _searchEntry.Text = string.Empty;
                    _vm.FilterText = string.Empty;
                }
            }
        }
        finally
        {
            _isProcessing = false;
        }
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // On the first appearance _loaded is still false, so loading is left to OnLoaded; each
        // later return to the page reloads.
        if (_loaded)
            await _vm.LoadDataAsync();

        // Focus goes back to the search box on every appearance so the next scan or typed entry
        // lands there.
        _searchEntry.SetEntryFocus();
    }

    /// <summary>
    /// Reloads regardless of _loaded, unlike OnAppearing.
    /// </summary>
    public async Task RefreshAsync()
    {
        await _vm.LoadDataAsync();
    }
}
