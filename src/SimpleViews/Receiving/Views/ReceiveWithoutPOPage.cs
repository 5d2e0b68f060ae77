/*
 * Builds a code-only MAUI page for receiving stock without a purchase order, bound to a
 * ReceiveWithoutPOViewModel that holds the supplier, location, receipt number and line items. The
 * header takes the supplier, location and receipt number, then collapses to a one-line summary
 * once a supplier is chosen. The item search is filtered to that supplier's client, and each pick
 * is handed to the view model's AddOrIncrementItem. Each line item gets a card that expands to
 * show quantity, lot, expiry, serial and remove controls. While the page is visible it listens to
 * three view model events (close, alert and serial entry) and answers them with navigation,
 * dialogs and modal popups that edit the line item directly.
 */
using Core.Classes;
using Core.Data;
using Core.Elements;
using Core.SimpleViews.Receiving.ViewModels;
using Core.Views;
using Core.Views.Elements;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Core.SimpleViews.Receiving.Views;

/// <summary>
/// Page shell around ReceiveWithoutPOViewModel: the constructor builds the whole tree once, and the
/// appear and disappear overrides attach and detach the view model's requests.
/// </summary>
public class ReceiveWithoutPOPage : ContentPage
{
    /// <summary>
    /// Shared by every handler and set as BindingContext, so path-only bindings such as "Items" or
    /// "CanSubmit" resolve against it.
    /// </summary>
    private readonly ReceiveWithoutPOViewModel _vm;
    /// <summary>
    /// Holds a LocationComboBox behind the base combo type; its items and selection come only from
    /// bindings to the view model.
    /// </summary>
    private MVVMComboBox _locationCombo;
    private MVVMComboBox _supplierCombo;
    /// <summary>
    /// Receives focus after each added item, after the serial popup closes and whenever the header
    /// collapses, so repeated barcode scans keep landing here.
    /// </summary>
    private ItemMasterComboBox _itemSearch;
    private CollectionView _itemsList;

    public ReceiveWithoutPOPage(ReceiveWithoutPOViewModel vm)
    {
        // The view model is assigned before BuildUI so that bindings created there resolve at
        // once.
        _vm = vm;
        BindingContext = _vm;
        Title = "Receive Without PO";

        this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

        // BuildUI must run in the constructor because OnAppearing uses _supplierCombo, and it must
        // run only once or the controls and their handlers would be duplicated.
        BuildUI();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Handlers are attached on each appearance and detached in OnDisappearing, so the page
        // reacts only while it is on screen.
        _vm.RequestPageClose += OnRequestPageClose;
        _vm.RequestSerialPicker += OnRequestSerialPicker;
        _vm.DisplayAlertRequested += OnDisplayAlertRequested;
        // Data is reloaded each time the page appears, not just on first construction.
        _vm.LoadDataCommand.Execute(null);

        // Focus starts on the supplier, since collapsing the header and item search both depend on
        // a supplier being chosen.
        _supplierCombo.SetEntryFocus();
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Without these removals, every later OnAppearing would add another copy of each handler,
        // and one request would then pop pages or show alerts several times.
        _vm.RequestPageClose -= OnRequestPageClose;
        _vm.RequestSerialPicker -= OnRequestSerialPicker;
        _vm.DisplayAlertRequested -= OnDisplayAlertRequested;
    }

    /// <summary>
    /// The event signature forces async void; the page pops itself from the navigation stack when
    /// the view model asks.
    /// </summary>
    private async void OnRequestPageClose()
    {
        await Navigation.PopAsync();
    }

    private async void OnDisplayAlertRequested(AlertRequest request)
    {
        // A request with an Accept caption becomes a two-button question whose bool answer is
        // passed back; without one it is a single-button notice.
        if (request.Accept != null)
        {
            var result = await DisplayAlert(request.Title, request.Message, request.Accept, request.Cancel);
            // TrySetResult hands the answer to whatever awaits Completion, and unlike SetResult it
            // does not throw if the task was already completed.
            request.Completion.TrySetResult(result);
        }
        else
        {
            await DisplayAlert(request.Title, request.Message, request.Cancel);
            // A single-button alert has no answer, so null tells the awaiting code the notice was
            // dismissed.
            request.Completion.TrySetResult(null);
        }
    }

    private async Task OnRequestSerialPicker(ReceiveLineItemModel item)
    {
        // The popup is built fresh for the given line item on every request.
        var popup = CreateSerialPickerPopup(item);
        // Closing the serial popup returns focus to item search so scanning can continue without a
        // tap.
        popup.Disappearing += (_, _) => _itemSearch.SetEntryFocus();
        await Navigation.PushModalAsync(popup, animated: true);
    }

    // -------------------------------------------------------------------------
    // Build
    // -------------------------------------------------------------------------

    private void BuildUI()
    {
        // ---- Collapsible Supplier + Location header --------
        var supplierLabel = new Label { Text = "Supplier", FontSize = 12, TextColor = Colors.Gray, Margin = new Thickness(16, 6, 16, 2) };
        // Supplier selector; text filtering and exact matching let a scanner or keyboard choose a
        // supplier without opening the list.
        _supplierCombo = new MVVMComboBox
        {
            Placeholder = "Select supplier...",
            Margin = new Thickness(16, 0),
            DisplayMemberPath = "suppliername",
            IdMemberPath = "supplierid",
            IsEditable = true,
            FilterFunction = (item, text) =>
                item is Supplier s && (s.suppliername?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false),
            ExactMatchFunction = (item, text) =>
            {
                // Exact match picks a supplier straight from typed or scanned text, either by its
                // id or by its full name.
                if (item is not Supplier s) return false;
                // Text that parses as a number is compared with the supplier id, e.g. "42" selects
                // the supplier whose supplierid is 42.
                int.TryParse(text, out int id);
                if (id == s.supplierid) return true;
                // Otherwise the whole name must match ignoring case; partial names are left to
                // FilterFunction, which only narrows the list.
                if (s.suppliername.Equals(text, StringComparison.InvariantCultureIgnoreCase)) return true;
                return false;
            },
            ClearTextAfterSelectionOrScan = false,
        };
        // Suppliers are read from the data layer once, when the page is built, rather than from
        // the view model, so they are not refreshed when the page reappears.
        _supplierCombo.ItemsSource = SupplierDataAccess.GetSuppliers();
        // Two-way, so the view model's Supplier and this combo stay in step in both directions.
        _supplierCombo.SetBinding(MVVMComboBox.SelectedItemProperty, new Binding("Supplier", BindingMode.TwoWay));

        var locationLabel = new Label { Text = "Receive Location", FontSize = 12, TextColor = Colors.Gray, Margin = new Thickness(16, 6, 16, 2) };
        // FocusSelfAfterSelection is off so that, after a pick, the header collapse can move focus
        // to item search.
        _locationCombo = new LocationComboBox
        {
            Placeholder = "Select receive location...",
            Margin = new Thickness(16, 0),
            ClearTextAfterSelectionOrScan = false,
            FocusSelfAfterSelection = false,
        };
        // The location list comes from the view model's Locations, which the same list the
        // per-line location popup uses.
        _locationCombo.SetBinding(MVVMComboBox.ItemsSourceProperty, "Locations");
        _locationCombo.SetBinding(MVVMComboBox.SelectedItemProperty, new Binding("Location", BindingMode.TwoWay));

        var receiptNumberLabel = new Label { Text = "Receipt #", FontSize = 12, TextColor = Colors.Gray, Margin = new Thickness(16, 8, 16, 2) };
        var receiptNumberEntry = new Entry
        {
            Placeholder = "Custom receipt # (optional)",
            FontSize = 14,
            Margin = new Thickness(16, 0),
        };
        // Entry.Text binds two-way by default, so a typed receipt number flows straight into
        // ReceiptNumber.
        receiptNumberEntry.SetBinding(Entry.TextProperty, "ReceiptNumber");
        receiptNumberEntry.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);

        // The icon at the foot of the expanded header; tapping it collapses the header (see
        // chevronTap).
        var chevronIcon = new Label
        {
            FontFamily = "GoogleIcons",
            Text = "\uE5CE",
            FontSize = 28,
            TextColor = Colors.Gray,
            HorizontalOptions = LayoutOptions.Fill,
            HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center,
            VerticalTextAlignment = Microsoft.Maui.TextAlignment.Center,
            HeightRequest = 48,
            Margin = new Thickness(0, 6, 0, 0),
        };
        // Expanded header content, top to bottom: receipt number, location, supplier and the
        // collapse icon.
        var expandedHeader = new VerticalStackLayout
        {
            Spacing = 0,
            Children = { receiptNumberLabel, receiptNumberEntry, locationLabel, _locationCombo, supplierLabel, _supplierCombo, chevronIcon }
        };

        // Collapsed view shows the view model's HeaderSummary on one line, truncated at the end.
        var headerSummaryLabel = new Label
        {
            FontSize = 13,
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = Microsoft.Maui.LineBreakMode.TailTruncation,
            MaxLines = 1,
        };
        headerSummaryLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
        headerSummaryLabel.SetBinding(Label.TextProperty, "HeaderSummary");

        var downChevronIcon = new Label
        {
            FontFamily = "GoogleIcons",
            Text = "\uE5CF",
            FontSize = 28,
            TextColor = Colors.Gray,
            VerticalOptions = LayoutOptions.Center
        };

        var collapsedGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };
        collapsedGrid.Add(headerSummaryLabel, 0, 0);
        collapsedGrid.Add(downChevronIcon, 1, 0);

        // Starts hidden; UpdateHeaderVisibility shows it only once a supplier is set.
        var collapsedBorder = new Border
        {
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            Padding = new Thickness(16, 14),
            MinimumHeightRequest = 52,
            Margin = new Thickness(16, 8, 16, 0),
            IsVisible = false,
        };
        collapsedBorder.SetAppThemeColor(BackgroundColorProperty, Color.FromArgb("#F8F8F8"), Color.FromArgb("#2D2D2D"));
        collapsedBorder.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("#E0E0E0"), Color.FromArgb("#404040"));
        collapsedBorder.Content = collapsedGrid;

        // Switches between the full header and the summary; both visibility flags are always set
        // together, so exactly one of the two is shown.
        void UpdateHeaderVisibility(bool expanded)
        {
            // With no supplier the header cannot collapse: focus goes back to the supplier combo
            // and visibility is untouched, e.g. tapping the collapse icon before picking a
            // supplier keeps the header open.
            if (_vm.Supplier == null)
            {
                _supplierCombo.SetEntryFocus();
                return;
            }
            expandedHeader.IsVisible = expanded;
            collapsedBorder.IsVisible = !expanded;
            // After collapsing, focus moves to item search so the next scan adds an item.
            if (!expanded) _itemSearch.SetEntryFocus();
        }

        // Handles both a new supplier and a cleared selection.
        _supplierCombo.SelectionChanged += (_, selected) =>
        {
            // Runs even when the selection is cleared, resetting the item source and emptying the
            // line items in both cases.
            UpdateItemSearchSource(selected as Supplier);
            if (selected is Supplier)
                UpdateHeaderVisibility(false);
        };

        // A location pick collapses the header only once a supplier is already chosen; otherwise
        // focus goes to the supplier combo.
        _locationCombo.SelectionChanged += (_, selected) =>
        {
            // Ignores a cleared or non-location selection so it does not collapse the header.
            if (selected is not InvLocation) 
                return;

            if (_vm.Supplier == null)
            {
                _supplierCombo.SetEntryFocus();
                return;
            }
            UpdateHeaderVisibility(false);
        };

        var headerTap = new TapGestureRecognizer();
        // Tapping the summary reopens the full header for editing.
        headerTap.Tapped += (_, _) => UpdateHeaderVisibility(true);
        collapsedBorder.GestureRecognizers.Add(headerTap);

        var chevronTap = new TapGestureRecognizer();
        // Tapping the collapse icon hides the header; with no supplier it only refocuses the
        // supplier combo.
        chevronTap.Tapped += (_, _) => UpdateHeaderVisibility(false);
        chevronIcon.GestureRecognizers.Add(chevronTap);

        // The expanded and collapsed views share one slot, and UpdateHeaderVisibility decides
        // which is shown.
        var headerSection = new VerticalStackLayout
        {
            Spacing = 0,
            Children = { expandedHeader, collapsedBorder }
        };

        // ---- Item barcode/search field ---------------------
        _itemSearch = new ItemMasterComboBox
        {
            Placeholder = "Scan or search item to add...",
            Margin = new Thickness(16, 8, 16, 0),
        };
        // Each pick in item search becomes a line item through OnItemSelected.
        _itemSearch.SelectionChanged += OnItemSelected;
        // Focusing item search collapses the header; with no supplier focus is pulled back to the
        // supplier combo instead.
        _itemSearch.Focused += (s, e) => UpdateHeaderVisibility(false);

        // ---- Items list ------------------------------------
        _itemsList = new CollectionView
        {
            ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical) { ItemSpacing = 10 },
            SelectionMode = SelectionMode.None,
            Margin = new Thickness(16, 0),
            EmptyView = CreateEmptyView(),
            ItemTemplate = new DataTemplate(() => CreateItemCard())
        };
        // Each element of Items gets a card from CreateItemCard, and EmptyView shows while the
        // list has no items.
        _itemsList.SetBinding(ItemsView.ItemsSourceProperty, "Items");

        // ---- Submit button ---------------------------------
        var submitButton = new EnhancedButton
        {
            Text = "Accept Delivery",
            FontSize = 16,
            FontAttributes = FontAttributes.Bold,
            TextColor = Colors.White,
            BackgroundColor = ZenColor.SaveButtonBackground,
            CornerRadius = 14,
            HeightRequest = 52,
            HorizontalOptions = LayoutOptions.Fill,
            Margin = new Thickness(20, 8, 20, 24)
        };
        // The command and the enabled state both come from the view model, so CanSubmit decides
        // when the delivery can be accepted.
        submitButton.SetBinding(Button.CommandProperty, "SubmitCommand");
        submitButton.SetBinding(IsEnabledProperty, "CanSubmit");
        // When the button is disabled, the trigger dims it and turns it grey to show it cannot be
        // pressed.
        submitButton.Triggers.Add(new Trigger(typeof(Button))
        {
            Property = IsEnabledProperty,
            Value = false,
            Setters =
            {
                new Setter { Property = OpacityProperty, Value = 0.4 },
                new Setter { Property = BackgroundColorProperty, Value = Colors.Gray }
            }
        });

        var activityIndicator = new ActivityIndicator
        {
            Color = ZenColor.SaveButtonBackground,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        // Shown only while the view model is busy, and it spins at the same time.
        activityIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
        activityIndicator.SetBinding(IsVisibleProperty, "IsBusy");

        // ---- Root Grid -------------------------------------
        var root = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            },
            RowSpacing = 8
        };

        // Grid.Add takes the column before the row, so these place the four sections in rows 0 to
        // 3 of column 0.
        root.Add(headerSection, 0, 0);
        root.Add(_itemSearch, 0, 1);
        root.Add(_itemsList, 0, 2);
        root.Add(submitButton, 0, 3);
        // Spanning all four rows, starting at row 0 and column 0, centres the busy indicator over
        // the whole page as an overlay.
        root.AddWithSpan(activityIndicator, 0, 0, 4, 1);

        Content = root;
    }

    /// <summary>
    /// Filters item search to the supplier's client and empties the current line items, so lines
    /// never mix items from two suppliers.
    /// </summary>
    private void UpdateItemSearchSource(Supplier supplier)
    {
        // A null supplier or a clientid of 0 or less makes the lifted comparison false and shows
        // every item master; clientid 7 keeps only items with clientid 7.
        _itemSearch.ItemsSource = supplier?.clientid > 0
            ? App.ItemMasters.Where(im => im.clientid == supplier.clientid).ToList()
            : App.ItemMasters;
        _itemSearch.SelectedItem = null;
        _itemSearch.Text = string.Empty;
        // Changing or clearing the supplier discards every line already entered.
        _vm.Items.Clear();
    }

    private void OnItemSelected(object sender, object e)
    {
        // Returns early when nothing, or something that is not an item master, is selected, such
        // as after the selection is cleared below.
        if (_itemSearch.SelectedItem is not ItemMaster item) return;

        // Finds the unit of measure whose barcode equals the scanned text ignoring case, skipping
        // empty barcodes; a pick made by name usually finds none and passes null.
        var barcodeMatchUom = item.Uoms
            .Where(uom => uom.barcode.Equals(_itemSearch.Text, StringComparison.InvariantCultureIgnoreCase) && uom.barcode != string.Empty)
            .FirstOrDefault();

        // The view model decides whether to add a new line or increase the quantity of an existing
        // one, using the matched unit when there is one.
        _vm.AddOrIncrementItem(item, barcodeMatchUom);
        // Clearing the selection and text resets the field for the next scan, and the guard above
        // ignores the cleared state.
        _itemSearch.SelectedItem = null;
        _itemSearch.Text = string.Empty;
        _itemSearch.Focus();
    }

    /// <summary>
    /// Placeholder shown by the items list while it has no lines.
    /// </summary>
    private View CreateEmptyView() => new VerticalStackLayout
    {
        VerticalOptions = LayoutOptions.Center,
        HorizontalOptions = LayoutOptions.Center,
        Spacing = 16,
        Padding = 40,
        Children =
        {
            new Label
            {
                FontFamily = "GoogleIcons", Text = "\uE8B0", FontSize = 48,
                HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center,
                TextColor = Colors.Gray
            },
            new Label
            {
                Text = "Scan or search items to receive",
                FontSize = 18,
                HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center,
                TextColor = Colors.Gray
            }
        }
    };

    /// <summary>
    /// Builds the template for one line-item card; the same card is reused for different items, so
    /// every handler reads the item from the tapped element's BindingContext rather than capturing
    /// it.
    /// </summary>
    private View CreateItemCard()
    {
        var card = new Border
        {
            StrokeThickness = 1,
            Padding = new Thickness(12),
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Shadow = new Microsoft.Maui.Controls.Shadow { Opacity = 0.1f, Offset = new Point(0, 2), Radius = 6 }
        };
        card.SetAppThemeColor(BackgroundColorProperty, Colors.White, Color.FromArgb("#2D2D2D"));
        card.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("#E0E0E0"), Color.FromArgb("#404040"));

        // ------ Outer vertical stack: header row + expandable detail ------
        var outerStack = new VerticalStackLayout { Spacing = 6 };

        // ------ Row 0 (always visible): icon | sku › description | location › qty + chevron ------
        var headerGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(44)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10
        };

        var iconImage = new Microsoft.Maui.Controls.Image
        {
            HeightRequest = 36,
            WidthRequest = 36,
            Aspect = Aspect.AspectFit,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        // Bindings here resolve against the ReceiveLineItemModel that the list assigns to each
        // card.
        iconImage.SetBinding(Microsoft.Maui.Controls.Image.SourceProperty, "ItemImageSource");

        var iconStack = new Border
        {
            HeightRequest = 40,
            WidthRequest = 40,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            VerticalOptions = LayoutOptions.Center,
            Content = iconImage,
        };
        // The icon backdrop uses a faint tint of the save colour, somewhat stronger in dark theme.
        iconStack.SetAppThemeColor(BackgroundColorProperty, ZenColor.SaveButtonBackground.WithAlpha(0.12f), ZenColor.SaveButtonBackground.WithAlpha(0.25f));

        var infoStack = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };

        var skuLabel = new Label
        {
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
        };
        skuLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
        skuLabel.SetBinding(Label.TextProperty, "Sku");

        var descLabel = new Label
        {
            FontSize = 12,
            TextColor = Colors.Gray,
            MaxLines = 1,
            LineBreakMode = Microsoft.Maui.LineBreakMode.TailTruncation,
        };
        descLabel.SetBinding(Label.TextProperty, "Description");

        var locationChip = new Border
        {
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            Padding = new Thickness(10, 8),
            MinimumHeightRequest = 40,
            HorizontalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 4, 0, 0),
        };
        locationChip.SetAppThemeColor(BackgroundColorProperty, Color.FromArgb("#F0F0F0"), Color.FromArgb("#383838"));
        locationChip.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("#D0D0D0"), Color.FromArgb("#505050"));

        var locationRow = new HorizontalStackLayout { Spacing = 6 };
        locationRow.Add(new Label
        {
            Text = "📍",
            FontSize = 14,
            VerticalOptions = LayoutOptions.Center
        });

        var locationDisplayLabel = new Label
        {
            FontSize = 14,
            MaxLines = 1,
            LineBreakMode = Microsoft.Maui.LineBreakMode.TailTruncation,
            VerticalOptions = LayoutOptions.Center
        };
        locationDisplayLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
        // Shows the line's own location, which OpenLocationPicker changes per line.
        locationDisplayLabel.SetBinding(Label.TextProperty, "LocationName");

        locationRow.Add(locationDisplayLabel);
        locationRow.Add(new Label
        {
            FontFamily = "GoogleIcons",
            Text = "\uE315",
            FontSize = 16,
            TextColor = Colors.Gray,
            VerticalOptions = LayoutOptions.Center
        });
        locationChip.Content = locationRow;

        var locationTap = new TapGestureRecognizer();
        // The tap handler is async so the location popup can be awaited.
        locationTap.Tapped += async (s, _) =>
            {
                // Skips the tap unless the chip is bound to a line item, e.g. before the list has
                // assigned its context.
                if (s is not VisualElement ve || ve.BindingContext is not ReceiveLineItemModel vm) return;
                await OpenLocationPicker(vm);
            };
        locationChip.GestureRecognizers.Add(locationTap);

        infoStack.Add(skuLabel);
        infoStack.Add(descLabel);
        infoStack.Add(locationChip);

        var chevronColumn = new VerticalStackLayout
        {
            Spacing = 4,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.End
        };

        var statusChip = new Border
        {
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Padding = new Thickness(8, 5),
            HorizontalOptions = LayoutOptions.End,
        };
        // Four converters turn the same HasDetailMissing flag into the chip's background, stroke,
        // stroke width, icon and text colour, so they always change together.
        statusChip.SetBinding(Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty,
            new Binding("HasDetailMissing", BindingMode.Default, new BoolToChipColorConverter()));
        statusChip.SetBinding(Border.StrokeProperty,
            new Binding("HasDetailMissing", BindingMode.Default, new BoolToChipStrokeConverter()));
        statusChip.SetBinding(Border.StrokeThicknessProperty,
            new Binding("HasDetailMissing", BindingMode.Default, new BoolToChipStrokeThicknessConverter()));

        var statusIconLabel = new Label
        {
            FontFamily = "GoogleIcons",
            FontSize = 13,
            VerticalOptions = LayoutOptions.Center
        };
        statusIconLabel.SetBinding(Label.TextProperty,
            new Binding("HasDetailMissing", BindingMode.Default, new BoolToStatusIconConverter()));
        statusIconLabel.SetBinding(Label.TextColorProperty,
            new Binding("HasDetailMissing", BindingMode.Default, new BoolToChipTextColorConverter()));

        var statusTextLabel = new Label
        {
            FontSize = 10,
            FontAttributes = FontAttributes.Bold,
        };
        statusTextLabel.SetBinding(Label.TextProperty, "StatusDisplay");
        statusTextLabel.SetBinding(Label.TextColorProperty,
            new Binding("HasDetailMissing", BindingMode.Default, new BoolToChipTextColorConverter()));

        var statusRow = new HorizontalStackLayout { Spacing = 4 };
        statusRow.Add(statusIconLabel);
        statusRow.Add(statusTextLabel);
        statusChip.Content = statusRow;

        var qtyLabel = new Label
        {
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.End,
        };
        qtyLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
        // The format shows the quantity with no decimal places, e.g. 4 becomes "Qty: 4".
        qtyLabel.SetBinding(Label.TextProperty, "Quantity", stringFormat: "Qty: {0:0}");

        var expandIcon = new Label
        {
            FontFamily = "GoogleIcons",
            FontSize = 18,
            TextColor = Colors.Gray,
            HorizontalOptions = LayoutOptions.End,
        };
        // The converter turns IsExpanded into the icon text, so the glyph follows the card's open
        // or closed state.
        expandIcon.SetBinding(Label.TextProperty, "IsExpanded", converter: new BoolToChevronConverter());

        chevronColumn.Add(statusChip);
        chevronColumn.Add(qtyLabel);
        chevronColumn.Add(expandIcon);

        headerGrid.Add(iconStack, 0, 0);
        headerGrid.Add(infoStack, 1, 0);
        headerGrid.Add(chevronColumn, 2, 0);

        outerStack.Add(headerGrid);

        // Row tap toggles expanded state.
        var rowTapGesture = new TapGestureRecognizer();
        // Tapping the header row toggles the card; the choice of which line is expanded is left to
        // the view model.
        rowTapGesture.Tapped += (s, _) =>
        {
            if (s is not VisualElement ve || ve.BindingContext is not ReceiveLineItemModel vm) return;
            // Passing null closes an expanded card; passing the line asks the view model to expand
            // it.
            _vm.SetExpandedItem(vm.IsExpanded ? null : vm);
        };
        headerGrid.GestureRecognizers.Add(rowTapGesture);

        // ------ Detail section (hidden until expanded) ------
        var detailSection = new VerticalStackLayout
        {
            Spacing = 6,
        };
        // Details render only while IsExpanded is true.
        detailSection.SetBinding(IsVisibleProperty, "IsExpanded");

        // Horizontal divider
        var divider = new BoxView { HeightRequest = 1, HorizontalOptions = LayoutOptions.Fill };
        divider.SetAppThemeColor(BoxView.ColorProperty, Color.FromArgb("#E8E8E8"), Color.FromArgb("#383838"));
        detailSection.Add(divider);

        // Qty row
        var qtyHeaderLabel = new Label
        {
            Text = "Quantity",
            FontSize = 11,
            TextColor = Colors.Gray,
            VerticalOptions = LayoutOptions.Center
        };

        // The stepper keeps quantity to whole numbers of at least 1; removing a line goes through
        // the Remove chip instead.
        var qtyStepper = new EntryStepper
        {
            Minimum = 1,
            Step = 1,
            IsInteger = true,
            ButtonHeight = 38,
            ButtonWidth = 44,
            EntryWidth = 52,
            FontSize = 15,
            CornerRadius = 8,
            VerticalOptions = LayoutOptions.Center
        };
        // Binds Quantity, which the header label above also shows.
        qtyStepper.SetBinding(EntryStepper.ValueProperty, "Quantity");

        var qtyRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 8
        };
        qtyRow.Add(qtyHeaderLabel, 0, 0);
        qtyRow.Add(qtyStepper, 2, 0);
        detailSection.Add(qtyRow);

        // Lot number — only visible when item is lot-tracked
        var lotEntry = new Entry
        {
            Placeholder = "Lot Number",
            FontSize = 13,
        };
        // Two-way so a typed lot number is stored on the line item.
        lotEntry.SetBinding(Entry.TextProperty, "LotNumber", BindingMode.TwoWay);
        lotEntry.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);

        var lotHeaderLabel = new Label { Text = "Lot #", FontSize = 11, TextColor = Colors.Gray };
        var lotSection = new VerticalStackLayout { Spacing = 2 };
        lotSection.Add(lotHeaderLabel);
        lotSection.Add(lotEntry);
        // Shown only for lines whose TrackLot is true.
        lotSection.SetBinding(IsVisibleProperty, "TrackLot");

        // Expiry date
        var expDt = new Microsoft.Maui.Controls.DatePicker
        {
            FontSize = 13,
            MinimumDate = DateTime.Today,
            Opacity = 0.01,
            InputTransparent = false,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        };
        // The binding is one-way through a converter from a nullable date, so picker changes are
        // written back by the two handlers below.
        expDt.SetBinding(Microsoft.Maui.Controls.DatePicker.DateProperty,
            new Binding(nameof(ReceiveLineItemModel.ExpiryDate), BindingMode.OneWay,
                new NullableDateToDateConverter()));
        // Writes a newly chosen date to the line item.
        expDt.DateSelected += (s, e) =>
        {
            if (s is Microsoft.Maui.Controls.DatePicker dp && dp.BindingContext is ReceiveLineItemModel lineVm)
                lineVm.ExpiryDate = e.NewDate;
        };
        // DateSelected fires only when the date changes, so confirming the date already shown
        // would save nothing; writing dp.Date on unfocus stores it as well.
        expDt.Unfocused += (s, e) =>
        {
            if (s is Microsoft.Maui.Controls.DatePicker dp && dp.BindingContext is ReceiveLineItemModel lineVm)
                lineVm.ExpiryDate = dp.Date;
        };

        var expChip = new Border
        {
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            Padding = new Thickness(10, 8),
            MinimumHeightRequest = 40,
        };
        expChip.SetBinding(Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty,
            new Binding(nameof(ReceiveLineItemModel.ExpiryDate), BindingMode.Default,
                new NullableDateChipBgConverter()));
        expChip.SetBinding(Border.StrokeProperty,
            new Binding(nameof(ReceiveLineItemModel.ExpiryDate), BindingMode.Default,
                new NullableDateChipStrokeConverter()));

        var expChipRow = new HorizontalStackLayout { Spacing = 6 };
        var expChipIcon = new Label
        {
            FontFamily = "GoogleIcons",
            FontSize = 14,
            VerticalOptions = LayoutOptions.Center
        };
        expChipIcon.SetBinding(Label.TextProperty,
            new Binding(nameof(ReceiveLineItemModel.ExpiryDate), BindingMode.Default,
                new NullableDateIconConverter()));
        expChipIcon.SetBinding(Label.TextColorProperty,
            new Binding(nameof(ReceiveLineItemModel.ExpiryDate), BindingMode.Default,
                new NullableDateTextColorConverter()));

        var expChipLabel = new Label { FontSize = 13, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center };
        expChipLabel.SetBinding(Label.TextProperty,
            new Binding(nameof(ReceiveLineItemModel.ExpiryDate), BindingMode.Default,
                new NullableDateDisplayConverter()));
        expChipLabel.SetBinding(Label.TextColorProperty,
            new Binding(nameof(ReceiveLineItemModel.ExpiryDate), BindingMode.Default,
                new NullableDateTextColorConverter()));

        expChipRow.Add(expChipIcon);
        expChipRow.Add(expChipLabel);
        expChip.Content = expChipRow;
        // The chip lets taps pass through to the almost invisible date picker laid over it, which
        // opens the picker.
        expChip.InputTransparent = true;

        // Overlay the date picker on top of the chip to intercept the tap
        var expFieldGrid = new Grid();
        // Both go in the same grid cell; the picker is added last so it lies on top of the chip.
        expFieldGrid.Add(expChip);
        expFieldGrid.Add(expDt);

        var expHeaderLabel = new Label { Text = "Expiry", FontSize = 11, TextColor = Colors.Gray };
        var expSection = new VerticalStackLayout { Spacing = 2 };
        expSection.Add(expHeaderLabel);
        expSection.Add(expFieldGrid);
        // Shown only for perishable lines; MinimumDate above keeps expiry from being set before
        // today.
        expSection.SetBinding(IsVisibleProperty, "IsPerishable");

        // Side-by-side row for Lot + Expiry
        var lotExpRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 14,
        };
        // Lot and expiry share the row as two equal star columns, so one stays half width even
        // when the other is hidden.
        lotExpRow.Add(lotSection, 0, 0);
        lotExpRow.Add(expSection, 1, 0);
        detailSection.Add(lotExpRow);

        // Serial picker chip — tapping opens the selector
        detailSection.Add(CreateSerialPickerChip());

        // Remove button
        var removeChip = new Border
        {
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Stroke = Colors.Red.WithAlpha(0.3f),
            BackgroundColor = Colors.Red.WithAlpha(0.08f),
            Padding = new Thickness(12, 8),
            HorizontalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 2, 0, 0),
        };
        var removeChipRow = new HorizontalStackLayout { Spacing = 6 };
        removeChipRow.Add(new Label { FontFamily = "GoogleIcons", Text = "\uE872", FontSize = 14, TextColor = Colors.Red, VerticalOptions = LayoutOptions.Center });
        removeChipRow.Add(new Label { Text = "Remove", FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = Colors.Red, VerticalOptions = LayoutOptions.Center });
        removeChip.Content = removeChipRow;
        var removeChipTap = new TapGestureRecognizer();
        // Reads the line from the tapped chip's BindingContext and asks the view model to remove
        // it.
        removeChipTap.Tapped += (s, _) =>
        {
            if (s is not VisualElement ve || ve.BindingContext is not ReceiveLineItemModel vm) return;
            _vm.RemoveItem(vm);
        };
        removeChip.GestureRecognizers.Add(removeChipTap);
        detailSection.Add(removeChip);

        outerStack.Add(detailSection);

        card.Content = outerStack;
        return card;
    }

    /// <summary>
    /// Shows a modal page with a location list for one line; picking a location saves it to the
    /// line and closes the popup.
    /// </summary>
    private async Task OpenLocationPicker(ReceiveLineItemModel item)
    {
        var popup = new Microsoft.Maui.Controls.ContentPage
        {
            BackgroundColor = Colors.Black.WithAlpha(0.5f)
        };

        var popupBorder = new Border
        {
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 16 },
            Padding = new Thickness(24),
            MaximumWidthRequest = 420,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };
        popupBorder.SetAppThemeColor(BackgroundColorProperty, Colors.White, Color.FromArgb("#2D2D2D"));

        var popupStack = new VerticalStackLayout { Spacing = 14 };

        var popupTitleLabel = new Label
        {
            Text = $"Location — {item.Sku}",
            FontSize = 18,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center
        };
        popupTitleLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);

        // Preselects the line's current location; the selection handler is attached only after
        // construction, so this initial value does not close the popup.
        var locationCombo = new LocationComboBox
        {
            ItemsSource = _vm.Locations,
            ClearTextAfterSelectionOrScan = false,
            SelectedItem = item.Location,
        };
        // Only a real InvLocation is saved, and saving closes the popup at once.
        locationCombo.SelectionChanged += async (_, selected) =>
        {
            if (selected is InvLocation modelLocation)
            {
                item.Location = modelLocation;
                await Navigation.PopModalAsync(animated: true);
            }
        };

        var doneButton = new EnhancedButton
        {
            Text = "Done",
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
            TextColor = Colors.White,
            BackgroundColor = ZenColor.SaveButtonBackground,
            CornerRadius = 10,
            HeightRequest = 48,
            HorizontalOptions = LayoutOptions.Fill,
            Margin = new Thickness(0, 8, 0, 0)
        };
        // Done closes the popup without changing the line's location.
        doneButton.Clicked += async (_, _) => await Navigation.PopModalAsync(animated: true);

        popupStack.Add(popupTitleLabel);
        popupStack.Add(locationCombo);
        popupStack.Add(doneButton);
        popupBorder.Content = popupStack;
        popup.Content = popupBorder;
        await Navigation.PushModalAsync(popup, animated: true);
    }

    /// <summary>
    /// Builds the chip that shows the serial count and opens serial entry; it appears only when the
    /// line's ShowSerialChip is true.
    /// </summary>
    private View CreateSerialPickerChip()
    {
        var chip = new Border
        {
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            Padding = new Thickness(10, 6),
            VerticalOptions = LayoutOptions.Center,
        };
        chip.SetBinding(IsVisibleProperty, "ShowSerialChip");
        chip.SetAppThemeColor(Border.StrokeProperty, ZenColor.SaveButtonBackground.WithAlpha(0.4f), ZenColor.SaveButtonBackground.WithAlpha(0.4f));
        chip.SetAppThemeColor(BackgroundColorProperty, ZenColor.SaveButtonBackground.WithAlpha(0.08f), ZenColor.SaveButtonBackground.WithAlpha(0.2f));

        var row = new HorizontalStackLayout { Spacing = 6 };
        row.Add(new Label
        {
            FontFamily = "GoogleIcons",
            Text = "\uEF6B",
            FontSize = 13,
            TextColor = ZenColor.SaveButtonBackground,
            VerticalOptions = LayoutOptions.Center,
        });

        var countLabel = new Label { FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = ZenColor.SaveButtonBackground, VerticalOptions = LayoutOptions.Center };
        countLabel.SetBinding(Label.TextProperty, "SerialCountDisplay");
        row.Add(countLabel);

        row.Add(new Label
        {
            FontFamily = "GoogleIcons",
            Text = "\uE315",
            FontSize = 14,
            TextColor = ZenColor.SaveButtonBackground,
            VerticalOptions = LayoutOptions.Center,
        });

        chip.Content = row;

        var tap = new TapGestureRecognizer();
        // The tap goes to the view model, which can check the line first; the page builds its
        // popup only when the view model raises RequestSerialPicker.
        tap.Tapped += async (s, _) =>
        {
            if (s is not VisualElement ve || ve.BindingContext is not ReceiveLineItemModel itemModel) return;
            await _vm.OpenSerialPicker(itemModel);
        };
        chip.GestureRecognizers.Add(tap);

        return chip;
    }

    /// <summary>
    /// Builds the serial entry popup for one line: typed or camera-scanned serials are added
    /// through TryAddSerial, and the chip list is rebuilt after each change.
    /// </summary>
    private ContentPage CreateSerialPickerPopup(ReceiveLineItemModel item)
    {
        var popup = new ContentPage { BackgroundColor = Colors.Black.WithAlpha(0.5f) };

        var popupBorder = new Border
        {
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 16 },
            Padding = new Thickness(24),
            MaximumWidthRequest = 420,
            MaximumHeightRequest = 600,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };
        popupBorder.SetAppThemeColor(BackgroundColorProperty, Colors.White, Color.FromArgb("#2D2D2D"));

        var popupStack = new VerticalStackLayout { Spacing = 14 };

        var titleLabel = new Label
        {
            Text = $"Enter Serials — {item.Sku}",
            FontSize = 18,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center,
        };
        titleLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);

        var countLabel = new Label { FontSize = 13, TextColor = Colors.Gray, HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center };
        // The binding names the line item as its source because the popup page has no
        // BindingContext of its own.
        countLabel.SetBinding(Label.TextProperty, new Binding("SerialCountDisplay", source: item));

        // Entry + camera icon in one row
        var entryBorder = new Border
        {
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            HeightRequest = 52,
            Padding = new Thickness(4, 0),
        };
        entryBorder.SetAppThemeColor(Border.StrokeProperty, Colors.LightGray, Colors.DarkGray);
        entryBorder.SetAppThemeColor(BackgroundColorProperty, ZenColor.EntryBackground, ZenColor.EntryBackgroundDark);

        var entryGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(50)),
            }
        };

        var serialEntry = new Entry
        {
            Placeholder = "Scan or type serial number",
            VerticalOptions = LayoutOptions.Center,
            Margin = new Thickness(12, 0, 0, 0),
            BackgroundColor = Colors.Transparent,
            ReturnType = ReturnType.Next,
        };
        serialEntry.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);

        var scanIcon = new Label
        {
            FontFamily = "GoogleIcons",
            Text = "\uF206",
            FontSize = 24,
            TextColor = ZenColor.SaveButtonBackground,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
        };

        entryGrid.Add(serialEntry, 0, 0);
        entryGrid.Add(scanIcon, 1, 0);
        entryBorder.Content = entryGrid;

        // Chips display area
        var chipsLayout = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            Direction = FlexDirection.Column,
            JustifyContent = FlexJustify.Start,
            AlignItems = FlexAlignItems.Start,
        };

        var emptyLabel = new Label
        {
            Text = "No serials entered yet",
            FontSize = 13,
            TextColor = Colors.Gray,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 12),
        };

        // Chips are redrawn from SelectedSerials on each change instead of being bound, so every
        // add or remove must call this.
        void RebuildChips()
        {
            chipsLayout.Children.Clear();
            // The "No serials entered yet" label is visible only while the line has zero serials.
            emptyLabel.IsVisible = item.SelectedSerials.Count == 0;
            foreach (var serial in item.SelectedSerials)
            {
                // Each chip's remove callback captures its own serial, removes it from the line
                // and rebuilds the list.
                chipsLayout.Add(BuildSerialChip(serial, () =>
                {
                    item.RemoveSerial(serial);

                    RebuildChips();
                }));
            }
        }
        // The first build shows any serials the line already holds when the popup opens.
        RebuildChips();

        var scrollContent = new ScrollView
        {
            Content = new VerticalStackLayout { Children = { chipsLayout, emptyLabel } },
            MaximumHeightRequest = 250,
        };

        var doneButton = new EnhancedButton
        {
            Text = "Done",
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
            TextColor = Colors.White,
            BackgroundColor = ZenColor.SaveButtonBackground,
            CornerRadius = 10,
            HeightRequest = 48,
            HorizontalOptions = LayoutOptions.Fill,
            Margin = new Thickness(0, 8, 0, 0),
        };

        popupStack.Add(titleLabel);
        popupStack.Add(countLabel);
        popupStack.Add(entryBorder);
        popupStack.Add(scrollContent);
        popupStack.Add(doneButton);
        popupBorder.Content = popupStack;
        popup.Content = popupBorder;

        // The Return key on the entry commits the typed serial.
        serialEntry.Completed += (_, _) => CommitSerial(item, serialEntry, RebuildChips);

        // Stops a second tap from opening another scanner while the push is still in progress.
        var scanning = false;
        var scanTap = new TapGestureRecognizer();
        scanTap.Tapped += async (_, _) =>
        {
            if (scanning) return;
            // No scanner opens when the line cannot take more serials.
            if (!item.CanAddSerial) return;
            scanning = true;
            var scanPage = new BarcodeScannerPage();
            EventHandler<string> handler = null;
            // The handler removes itself on first use, so one scanner page adds at most one
            // serial.
            handler = async (s, barcode) =>
            {
                scanPage.BarcodeScanned -= handler;
                // Closes the scanner page on the main thread, because the event may arrive from
                // another thread.
                if (s is Page page)
                    await MainThread.InvokeOnMainThreadAsync(() => page.Navigation.PopModalAsync(animated: true));

                // The code is trimmed, and empty scans are ignored.
                var code = barcode?.Trim();
                if (!string.IsNullOrWhiteSpace(code))
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        // TryAddSerial returns null on success, and only then are the chips
                        // rebuilt; a rejected scan is dropped without an alert.
                        if (item.TryAddSerial(code) == null)
                            RebuildChips();
                    });
            };
            scanPage.BarcodeScanned += handler;
            await Navigation.PushModalAsync(scanPage, animated: true);
            // Cleared once the push completes, not when the scanner closes; the handler above then
            // takes care of popping it.
            scanning = false;
        };
        scanIcon.GestureRecognizers.Add(scanTap);

        doneButton.Clicked += async (_, _) =>
        {
            await Navigation.PopModalAsync(animated: true);
        };

        // The popup is returned before it is pushed, so focus is delayed 200 ms until the entry is
        // on screen.
        popup.Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(200), () => serialEntry.Focus());

        return popup;
    }

    /// <summary>
    /// Adds the entry's text as a serial, or shows why the line rejected it.
    /// </summary>
    private async void CommitSerial(ReceiveLineItemModel item, Entry entry, Action rebuildChips)
    {
        var val = entry.Text?.Trim();
        // The field is cleared and refocused before validation so the next scan can start at once,
        // even if this serial is rejected.
        entry.Text = string.Empty;
        entry.Focus();
        // Blank or whitespace-only input is dropped, e.g. "  " adds nothing while "  ABC " adds
        // "ABC".
        if (string.IsNullOrWhiteSpace(val)) return;

        // A non-null result is the reason for rejection and is shown as it is; null means the
        // serial was stored.
        var error = item.TryAddSerial(val);
        if (error != null)
        {
            await DisplayAlert("Invalid Serial", error, "OK");
            return;
        }

        rebuildChips();
    }

    /// <summary>
    /// Builds one serial chip with a remove icon; it keeps no state, and the caller's onRemove does
    /// both the removal and the redraw.
    /// </summary>
    private View BuildSerialChip(string serial, System.Action onRemove)
    {
        var chip = new Border
        {
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Padding = new Thickness(10, 7),
            Margin = new Thickness(0, 0, 8, 8),
        };
        chip.SetAppThemeColor(BackgroundColorProperty, ZenColor.SaveButtonBackground.WithAlpha(0.08f), ZenColor.SaveButtonBackground.WithAlpha(0.2f));
        chip.SetAppThemeColor(Border.StrokeProperty, ZenColor.SaveButtonBackground.WithAlpha(0.35f), ZenColor.SaveButtonBackground.WithAlpha(0.5f));

        var row = new HorizontalStackLayout { Spacing = 8 };
        row.Add(new Label { FontFamily = "GoogleIcons", Text = "\uEF6B", FontSize = 13, TextColor = ZenColor.SaveButtonBackground, VerticalOptions = LayoutOptions.Center });
        var serialLabel = new Label { Text = serial, FontSize = 13, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center };
        serialLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
        row.Add(serialLabel);

        var removeIcon = new Label { FontFamily = "GoogleIcons", Text = "\uE5CD", FontSize = 16, TextColor = Colors.Gray, VerticalOptions = LayoutOptions.Center };
        var removeTap = new TapGestureRecognizer();
        // The icon only runs the callback; updating the line and rebuilding chips is left to the
        // caller.
        removeTap.Tapped += (_, _) => onRemove();
        removeIcon.GestureRecognizers.Add(removeTap);
        row.Add(removeIcon);

        chip.Content = row;
        return chip;
    }
}
