/*
 * Shows a modal card for picking and switching the active warehouse, building its layout in code
 * and binding it to a ChangeWarehouseViewModel. The warehouse list is loaded once the page is
 * loaded. The view model never touches navigation or dialogs itself: it raises RequestModalClose
 * and DisplayAlertRequested, which the page handles only while it is on screen. Alert answers go
 * back to the view model through each request's Completion.
 */
using Core.Elements;
using Core.Views;
using Core.Classes;
using Core.Data;
namespace Core.SimpleViews.Modals.ChangeWarehouse;

public class ChangeWarehouseModal : ContentPage
{
    private readonly ChangeWarehouseViewModel _vm;

    public ChangeWarehouseModal(ChangeWarehouseViewModel vm)
    {
        // Bindings in BuildUI that name no source resolve against this context, which the child
        // views inherit.
        BindingContext = vm;
        _vm = vm;

        // Half-transparent black fills the page around the centered card.
        BackgroundColor = Colors.Black.WithAlpha(0.5f);
        BuildUI();

        // Load warehouses when the modal first appears
        Loaded += async (_, _) =>
        {
            // The command takes no parameter, so null is passed.
            await _vm.LoadWarehousesCommand.ExecuteAsync(null);
        };
    }

    // Unsubscribe on close so the handlers don't stay attached to the ViewModel
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        // Pairs with the subscriptions in OnAppearing, so each appearance holds exactly one
        // handler per event and reappearing never doubles them.
        _vm.RequestModalClose -= OnRequestClose;
        _vm.DisplayAlertRequested -= OnDisplayAlertRequested;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        _vm.RequestModalClose += OnRequestClose;
        _vm.DisplayAlertRequested += OnDisplayAlertRequested;
    }

    private async void OnRequestClose()
    {
        // The view model may raise the close request from a background thread, so the pop is
        // marshalled to the UI thread.
        await MainThread.InvokeOnMainThreadAsync(async () =>
            await Navigation.PopModalAsync());
    }

    /// <summary>
    /// Shows an <see cref="AlertRequest"/> — routes to the
    /// <see cref="Page.DisplayAlert(string?, string?, string, string)"/>
    /// variants based on whether the request carries an Accept label, then
    /// sets the Completion TCS with the result.
    /// </summary>
    private async void OnDisplayAlertRequested(AlertRequest request)
    {
        // With no Accept label only a single-button alert can be shown, and it has no answer, so
        // the completion receives null.
        if (request.Accept == null)
        {
            await DisplayAlert(request.Title, request.Message, request.Cancel);
            request.Completion.SetResult(null);
        }
        else
        {
            // Completion is set only after the user dismisses the alert, so code awaiting it
            // resumes after the answer.
            var result = await DisplayAlert(request.Title, request.Message, request.Accept, request.Cancel);
            request.Completion.SetResult(result);
        }
    }

    private void BuildUI()
    {
        // The card is at most 420 wide and centered on both axes, so the backdrop shows around it
        // on larger screens.
        var border = new Border
        {
            StrokeThickness       = 0,
            StrokeShape           = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
            Padding               = new Thickness(24),
            MaximumWidthRequest   = 420,
            HorizontalOptions     = LayoutOptions.Center,
            VerticalOptions       = LayoutOptions.Center,
            Shadow = new Shadow
            {
                Opacity = 0.25f,
                Offset  = new Point(0, 4),
                Radius  = 12,
            },
        };

        // White in the light theme, dark gray in the dark theme.
        border.SetAppThemeColor(Border.BackgroundColorProperty,
            Colors.White,
            Color.FromArgb("#2D2D2D"));

        // ── Header ─────────────────────────────────────────────────────────────────
        var headerRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
            }
        };

        var iconWarehouse = new Label
        {
            Text            = "\uEBB8",
            FontFamily      = "GoogleIcons",
            FontSize        = 22,
            VerticalOptions = LayoutOptions.Center,
        };
        // The same color is passed for both themes, so the icon does not change with the theme.
        iconWarehouse.SetAppThemeColor(Label.TextColorProperty,
            ZenColor.SaveButtonBackground,
            ZenColor.SaveButtonBackground);

        var titleLabel = new Label
        {
            Text            = "Change Warehouse",
            FontSize        = 20,
            FontAttributes  = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center,
        };
        titleLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);

        var titleRow = new HorizontalStackLayout { Spacing = 10, Children = { iconWarehouse, titleLabel } };

        var closeBtn = new Label
        {
            Text            = "\ue5cd",
            FontFamily      = "GoogleIcons",
            FontSize        = 24,
            VerticalOptions = LayoutOptions.Center,
        };
        closeBtn.SetAppThemeColor(Label.TextColorProperty, Colors.Gray, Colors.LightGray);
        var closeTap = new TapGestureRecognizer();
        // Bound with an explicit source, so this tap works without the inherited BindingContext.
        closeTap.SetBinding(TapGestureRecognizer.CommandProperty,
            new Binding(nameof(ChangeWarehouseViewModel.CloseModalCommand), source: _vm));
        closeBtn.GestureRecognizers.Add(closeTap);

        // The star column takes the remaining width and the auto column fits the close icon, which
        // keeps the close icon at the right edge.
        headerRow.Add(titleRow, 0, 0);
        headerRow.Add(closeBtn, 1, 0);

        // ── Description ───────────────────────────────────────────────────────
        var descLabel = new Label
        {
            Text      = "Select a warehouse to switch your active location.",
            FontSize  = 13,
            TextColor = Colors.Gray,
            LineBreakMode = LineBreakMode.WordWrap,
        };

        // ── Divider ───────────────────────────────────────────────────────────
        var divider = new BoxView { HeightRequest = 1, Opacity = 0.15 };
        divider.SetAppThemeColor(BoxView.ColorProperty, Colors.Black, Colors.White);

        // ── Warehouse picker ──────────────────────────────────────────────────
        var pickerLabel = new Label { Text = "Warehouse", FontSize = 14 };
        pickerLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);

        // ItemsSource is assigned once, not bound, so the picker keeps the collection instance
        // that exists at build time.
        var warehousePicker = new MVVMComboBox
        {
            ItemsSource              = _vm.Warehouses,
            DisplayMemberPath        = nameof(Warehouse.whname),
            IdMemberPath             = nameof(Warehouse.whid),
            Placeholder              = "Search or select warehouse...",
            IsEditable               = true,
            IncludeBarcode           = true,
            Margin                   = new Thickness(0),
            BarcodeType              = "WHID",
            ClearTextAfterSelectionOrScan = false,
            FilterFunction           = (item, text) =>
                item is Warehouse wh && wh.whname.Contains(text, StringComparison.InvariantCultureIgnoreCase),
            ExactMatchFunction       = (item, text) =>
            {
                // TryParse leaves id at 0 for non-numeric text. For example, "12" matches whid 12,
                // and "Main" matches a warehouse named "main".
                if (item is not Warehouse wh) return false;
                int.TryParse(text, out int id);
                return wh.whid == id || wh.whname.Equals(text, StringComparison.InvariantCultureIgnoreCase);
            },
        };
        // TwoWay keeps the picker and SelectedWarehouse in step in both directions.
        warehousePicker.SetBinding(MVVMComboBox.SelectedItemProperty, nameof(ChangeWarehouseViewModel.SelectedWarehouse), BindingMode.TwoWay);

        // ── Loading indicator ────────────────────────────────────────────────
        var busyIndicator = new ActivityIndicator
        {
            Color             = ZenColor.SaveButtonBackground,
            HeightRequest     = 24,
            WidthRequest      = 24,
            HorizontalOptions = LayoutOptions.Center,
        };
        busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(ChangeWarehouseViewModel.IsBusy));
        // IsBusy drives both running and visibility, so the spinner takes no space when idle.
        busyIndicator.SetBinding(IsVisibleProperty, nameof(ChangeWarehouseViewModel.IsBusy));

        // ── Actions ───────────────────────────────────────────────────────────
        var buttonGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 12,
            Margin        = new Thickness(0, 4, 0, 0),
        };

        var cancelBtn = new EnhancedButton
        {
            Text            = "Cancel",
            BackgroundColor = ZenColor.CancelButtonBackground,
            TextColor       = Colors.Black,
            CornerRadius    = 10,
            HeightRequest   = 48,
            FontSize        = 15,
        };
        // This button and the header close icon run the same CloseModalCommand.
        cancelBtn.SetBinding(Button.CommandProperty, nameof(ChangeWarehouseViewModel.CloseModalCommand));

        var switchBtn = new EnhancedButton
        {
            Text            = "Switch Warehouse",
            BackgroundColor = ZenColor.SaveButtonBackground,
            TextColor       = Colors.White,
            CornerRadius    = 10,
            HeightRequest   = 48,
            FontSize        = 15,
        };
        switchBtn.SetBinding(Button.CommandProperty, nameof(ChangeWarehouseViewModel.ChangeWarehouseCommand));
        // The selected warehouse travels as the command parameter, so the command acts on whatever
        // the picker currently holds.
        switchBtn.SetBinding(Button.CommandParameterProperty, nameof(ChangeWarehouseViewModel.SelectedWarehouse));

        buttonGrid.Add(cancelBtn, 0, 0);
        buttonGrid.Add(switchBtn, 1, 0);

        // ── Content ───────────────────────────────────────────────────────────
        var content = new VerticalStackLayout
        {
            Spacing  = 20,
            Children = { headerRow, descLabel, divider, pickerLabel, warehousePicker, busyIndicator, buttonGrid },
        };

        border.Content = content;
        Content = border;
    }
}
