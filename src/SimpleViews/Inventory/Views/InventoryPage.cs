/*
 * Builds the inventory page in code and binds it to InventoryViewModel. The toolbar toggle, the
 * Load More footer and the list's near-end threshold all call view model commands. Those commands'
 * IsBusy and HasMore guards keep two triggers from loading the same page twice. The list loads on
 * the first appearance once settings and a signed-in user exist; later reloads come from the
 * toggle or from callers of RefreshInventoryAsync.
 */
using Core.AutomationIDs;
using Core.Elements;
using Core.SimpleViews.Inventory.Models;
using Core.SimpleViews.Inventory.ViewModels;
using Core.Views;
using Core.ZenLocalization;
using Microsoft.Maui.Controls.Shapes;

namespace Core.SimpleViews.Inventory.Views;

/// <summary>
/// The warehouse's items with their stock. A toolbar item shows or hides items without stock, the
/// list loads more as it is scrolled (or with the button under it), and a tapped item opens its
/// location breakdown.
/// </summary>
public class InventoryPage : ContentPage
{
    private readonly InventoryViewModel _vm;
    private CollectionView _collectionView;
    private ToolbarItem _zeroStockToolbarItem;
    /// <summary>
    /// Set before the first load starts and never cleared, so returning to the page keeps the
    /// loaded list.
    /// </summary>
    private bool _initialLoadDone;

    public InventoryPage(InventoryViewModel vm)
    {
        _vm = vm;
        BindingContext = _vm;

        Title = ZenStrings.ViewInventory;
        this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

        _zeroStockToolbarItem = new ToolbarItem
        {
            AutomationId = ToolbarIds.InventoryZeroStockToolbar,
            Order = ToolbarItemOrder.Secondary
        };
        // Both bindings resolve against the page's view model; the text switches between show and
        // hide whenever IncludeMissingStock changes.
        _zeroStockToolbarItem.SetBinding(MenuItem.TextProperty, nameof(InventoryViewModel.ZeroStockToggleText));
        _zeroStockToolbarItem.SetBinding(MenuItem.CommandProperty, nameof(InventoryViewModel.ToggleZeroStockCommand));
        ToolbarItems.Add(_zeroStockToolbarItem);

        var tbm = new SettingsToolBarMenu();
        tbm.AddSettingsToolBar(this, false);

        BuildUI();
    }

    private void BuildUI()
    {
        var headerLabel = new Label
        {
            Text = ZenStrings.ViewInventory,
            FontSize = 24,
            FontAttributes = FontAttributes.Bold
        };
        headerLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);

        var header = new VerticalStackLayout
        {
            Padding = new Thickness(20, 20, 20, 10),
            Children = { headerLabel }
        };

        // A footer fallback for loading the next page; it is visible only while HasMore is true.
        var loadMoreButton = new EnhancedButton
        {
            Text = "Load More",
            BackgroundColor = ZenColor.CancelButtonBackground,
            TextColor = Colors.Black,
            CornerRadius = 5,
            HeightRequest = 44,
            Margin = new Thickness(0, 8)
        };
        loadMoreButton.SetBinding(Button.CommandProperty, nameof(InventoryViewModel.LoadMoreCommand));
        loadMoreButton.SetBinding(VisualElement.IsVisibleProperty, nameof(InventoryViewModel.HasMore));

        _collectionView = new CollectionView
        {
            ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical)
            {
                ItemSpacing = 8
            },
            SelectionMode = SelectionMode.None,
            EmptyView = CreateEmptyView(),
            ItemTemplate = new DataTemplate(CreateItemCard),
            Footer = loadMoreButton,
            RemainingItemsThreshold = 10,
            Margin = new Thickness(20, 0)
        };
        _collectionView.SetBinding(ItemsView.ItemsSourceProperty, nameof(InventoryViewModel.Items));
        // The command fires when the list is scrolled to within 10 items of its end; with 50 items
        // loaded, that is around item 40. The footer button shares this command, so a second
        // trigger during a load is dropped by its IsBusy guard.
        _collectionView.SetBinding(ItemsView.RemainingItemsThresholdReachedCommandProperty, nameof(InventoryViewModel.LoadMoreCommand));

        var busy = new ActivityIndicator
        {
            Color = ZenColor.SaveButtonBackground,
            HeightRequest = 48,
            WidthRequest = 48,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        // Running and visible only while IsBusy is true.
        busy.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
        busy.SetBinding(VisualElement.IsVisibleProperty, "IsBusy");

        var grid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star }
            }
        };
        grid.Add(header, 0, 0);
        grid.Add(_collectionView, 0, 1);
        // Added to the list's cell after the list, so the spinner sits over the list while the
        // header stays clear.
        grid.Add(busy, 0, 1);

        Content = grid;
    }

    /// <summary>
    /// Shown by the collection view when Items is empty.
    /// </summary>
    private View CreateEmptyView()
    {
        return new VerticalStackLayout
        {
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            Spacing = 16,
            Padding = 40,
            Children =
            {
                new Label
                {
                    FontFamily = "GoogleIcons",
                    Text = "\uE179",
                    FontSize = 48,
                    HorizontalTextAlignment = TextAlignment.Center,
                    TextColor = Colors.Gray
                },
                new Label
                {
                    Text = "No Items",
                    FontSize = 20,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Center,
                    TextColor = Colors.Gray
                }
            }
        };
    }

    /// <summary>
    /// Built for each card the template creates; the label bindings read the card's InventoryModel.
    /// </summary>
    private View CreateItemCard()
    {
        var border = new Border
        {
            StrokeThickness = 0,
            Padding = new Thickness(16, 12),
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            HorizontalOptions = LayoutOptions.Fill
        };
        border.SetAppThemeColor(Border.BackgroundColorProperty, Colors.White, Color.FromArgb("#2D2D2D"));

        var tapGesture = new TapGestureRecognizer();
        // The command belongs to the page's view model, so the binding names _vm as its source,
        // and "." passes the card's item.
        tapGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(nameof(InventoryViewModel.OpenItemCommand), source: _vm));
        tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
        border.GestureRecognizers.Add(tapGesture);

        var skuLabel = new Label
        {
            FontAttributes = FontAttributes.Bold,
            FontSize = 15,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        skuLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
        skuLabel.SetBinding(Label.TextProperty, nameof(InventoryModel.Sku));

        // One line only, cut with an ellipsis, so a long description keeps the card compact.
        var descLabel = new Label
        {
            FontSize = 12,
            TextColor = Colors.Gray,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        descLabel.SetBinding(Label.TextProperty, nameof(InventoryModel.Description));

        var stockLabel = new Label
        {
            FontSize = 18,
            FontAttributes = FontAttributes.Bold,
            TextColor = ZenColor.SaveButtonBackground,
            VerticalOptions = LayoutOptions.Center,
            HorizontalTextAlignment = TextAlignment.End
        };
        stockLabel.SetBinding(Label.TextProperty, nameof(InventoryModel.InStockDisplay));

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            ColumnSpacing = 12
        };
        // SKU and description take the remaining width; the stock figure gets only the width it
        // needs at the right.
        grid.Add(new VerticalStackLayout { Spacing = 2, Children = { skuLabel, descLabel } }, 0, 0);
        grid.Add(stockLabel, 1, 0);

        border.Content = grid;
        return border;
    }

    /// <summary>
    /// Reloads the list from its first page, keeping the zero-stock choice. Called by the toolbar
    /// sync and when the connection comes back.
    /// </summary>
    public async Task RefreshInventoryAsync()
    {
        // If the view model is already loading, this returns without a second load.
        await _vm.LoadAsync();
    }

    /// <summary>
    /// This is async void, so failures are caught and reported here instead of escaping.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // Loaded once; coming back from a breakdown keeps the list and its scroll position.
        if (_initialLoadDone || App.Settings == null || App.LoggedInUser == null)
            return;
        // Set before awaiting the load, so an appearance during the first load does not start
        // another; while settings or the user are missing, the flag stays false and the next
        // appearance retries.
        _initialLoadDone = true;

        try
        {
            await _vm.LoadAsync();
        }
        catch (Exception ex)
        {
            await App.ReportException(ex);
        }
    }
}
