/*
 * Builds the location list page in code and binds it to CycleCountLocationViewModel: a header with
 * the count's title and progress text, a pull-to-refresh list of location cards, and a dimmed busy
 * overlay driven by IsBusy. The page holds no list state of its own. It forwards appearing and
 * pull-to-refresh to the view model's LoadAsync and RefreshAsync, and each card calls the view
 * model's open and remove commands with its own row. The view model's LoadAsync may pop this page
 * once no location is left to count.
 */
using Core.Elements;
using Core.SimpleViews.CycleCount.Models;
using Core.Views;
using Microsoft.Maui.Controls.Shapes;

namespace Core.SimpleViews.CycleCount;

/// <summary>
/// Lists the locations of one cycle count, between the count list and the item count of a
/// location. The list is reloaded each time the page appears, so a location just counted shows as
/// done.
/// </summary>
public class CycleCountLocationPage : ContentPage
{
    /// <summary>
    /// Shared by the page-level bindings and by every card, whose command bindings name it as their
    /// source.
    /// </summary>
    private readonly CycleCountLocationViewModel _vm;
    private CollectionView _locationCollectionView;
    /// <summary>
    /// Kept in a field so the Refreshing handler can switch its spinner off.
    /// </summary>
    private RefreshView _refreshView;

    public CycleCountLocationPage(CycleCountLocationViewModel vm)
    {
        _vm = vm;
        // The header, list and overlay bindings below resolve against the view model through this
        // inherited context; inside the cards the context becomes the row instead.
        BindingContext = _vm;

        var tbm = new SettingsToolBarMenu();
        tbm.AddSettingsToolBar(this, false, true);
        Title = "Locations";
        this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
        BuildUI();
    }

    private void BuildUI()
    {
        var headerLabel = new Label
        {
            FontSize = 24,
            FontAttributes = FontAttributes.Bold
        };
        headerLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
        headerLabel.SetBinding(Label.TextProperty, nameof(CycleCountLocationViewModel.Title));

        var progressLabel = new Label
        {
            FontSize = 14,
            TextColor = Colors.Gray
        };
        progressLabel.SetBinding(Label.TextProperty, nameof(CycleCountLocationViewModel.ProgressDisplay));

        var header = new VerticalStackLayout
        {
            Padding = new Thickness(20, 20, 20, 10),
            Spacing = 4,
            Children = { headerLabel, progressLabel }
        };

        // Selection is off because the gesture recognizer on each card handles the tap and passes
        // the row to the open command.
        _locationCollectionView = new CollectionView
        {
            ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical)
            {
                ItemSpacing = 12
            },
            SelectionMode = SelectionMode.None,
            EmptyView = CreateEmptyView(),
            ItemTemplate = new DataTemplate(CreateLocationCard),
            HorizontalOptions = LayoutOptions.Fill
        };
        // The view model clears and refills this ObservableCollection on the main thread, so the
        // list updates without rebinding.
        _locationCollectionView.SetBinding(ItemsView.ItemsSourceProperty, nameof(CycleCountLocationViewModel.Locations));

        _refreshView = new RefreshView
        {
            Padding = new Thickness(20, 10),
            Content = _locationCollectionView,
            RefreshColor = ZenColor.SaveButtonBackground
        };
        // The finally turns the spinner off even when RefreshAsync throws. If a load is already
        // running, the view model's LoadAsync returns at once, and the pull only refreshes the
        // service data.
        _refreshView.Refreshing += async (s, e) =>
        {
            try
            {
                await _vm.RefreshAsync();
            }
            finally
            {
                _refreshView.IsRefreshing = false;
            }
        };

        // Hidden at first and shown through the IsBusy binding; the dimmed background covers the
        // whole page while a load or a removal runs.
        var busyOverlay = new Grid
        {
            IsVisible = false,
            BackgroundColor = Colors.Black.WithAlpha(0.3f)
        };
        busyOverlay.Children.Add(new ActivityIndicator
        {
            IsRunning = true,
            Color = ZenColor.SaveButtonBackground,
            HeightRequest = 48,
            WidthRequest = 48,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        });
        busyOverlay.SetBinding(VisualElement.IsVisibleProperty, "IsBusy");

        // The header takes its natural height and the list fills the rest, so only the list
        // scrolls.
        var mainGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star }
            },
            RowSpacing = 0
        };
        mainGrid.Add(header, 0, 0);
        mainGrid.Add(_refreshView, 0, 1);

        // Both children share the single cell; the overlay is added last, so it draws over the
        // header and the list.
        Content = new Grid
        {
            Children = { mainGrid, busyOverlay }
        };
    }

    /// <summary>
    /// Shown by the collection view when Locations holds no rows.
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
                    Text = "\ue0c8",
                    FontSize = 48,
                    HorizontalTextAlignment = TextAlignment.Center,
                    TextColor = Colors.Gray
                },
                new Label
                {
                    Text = "No Locations",
                    FontSize = 20,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Center,
                    TextColor = Colors.Gray
                }
            }
        };
    }

    /// <summary>
    /// One card per location: a tap opens its item count, and the Remove button takes a location
    /// that is not yet counted out of the count.
    /// </summary>
    private View CreateLocationCard()
    {
        // Called for each card the DataTemplate creates; each card's binding context is a
        // CycleCountLocationRowVm.
        var border = new Border
        {
            StrokeThickness = 1,
            Padding = new Thickness(16),
            HorizontalOptions = LayoutOptions.Fill,
            StrokeShape = new RoundRectangle { CornerRadius = 12 }
        };
        border.SetAppThemeColor(Border.BackgroundColorProperty, Colors.White, Color.FromArgb("#2D2D2D"));
        border.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("#E0E0E0"), Color.FromArgb("#404040"));

        var tapGesture = new TapGestureRecognizer();
        // The command lives on the page's view model, not on the row, hence the explicit source;
        // the "." path passes the row itself as the parameter.
        tapGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding(nameof(CycleCountLocationViewModel.OpenLocationCommand), source: _vm));
        tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
        border.GestureRecognizers.Add(tapGesture);

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            ColumnSpacing = 12
        };

        var nameLabel = new Label
        {
            FontAttributes = FontAttributes.Bold,
            FontSize = 16
        };
        nameLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
        nameLabel.SetBinding(Label.TextProperty, nameof(CycleCountLocationRowVm.LocationName));

        var statusLabel = new Label
        {
            FontSize = 13,
            TextColor = ZenColor.SaveButtonBackground
        };
        statusLabel.SetBinding(Label.TextProperty, nameof(CycleCountLocationRowVm.StatusDisplay));

        var itemsLabel = new Label
        {
            FontSize = 12,
            TextColor = Colors.Gray
        };
        itemsLabel.SetBinding(Label.TextProperty, nameof(CycleCountLocationRowVm.ItemCountDisplay));

        var infoStack = new VerticalStackLayout
        {
            Spacing = 3,
            VerticalOptions = LayoutOptions.Center,
            Children = { nameLabel, statusLabel, itemsLabel }
        };

        var removeButton = new EnhancedButton
        {
            Text = "Remove",
            FontSize = 12,
            BackgroundColor = ZenColor.CancelButtonBackground,
            TextColor = Colors.Black,
            CornerRadius = 8,
            HeightRequest = 36,
            VerticalOptions = LayoutOptions.Center
        };
        removeButton.SetBinding(Button.CommandProperty, new Binding(nameof(CycleCountLocationViewModel.RemoveLocationCommand), source: _vm));
        removeButton.SetBinding(Button.CommandParameterProperty, ".");
        // The button appears only while the row's CanRemove is true; the view model also ignores
        // completed rows.
        removeButton.SetBinding(VisualElement.IsVisibleProperty, nameof(CycleCountLocationRowVm.CanRemove));

        grid.Add(infoStack, 0, 0);
        grid.Add(removeButton, 1, 0);

        border.Content = grid;
        return border;
    }

    /// <summary>
    /// This is async void, so failures are caught and reported here rather than thrown. The load is
    /// skipped while settings or the signed-in user are missing, and the next appearance tries
    /// again.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();

        if (App.Settings == null || App.LoggedInUser == null)
            return;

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
