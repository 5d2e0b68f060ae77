/*
 * Shows the current user's cycle counts as a pull-to-refresh list of tappable cards, with a button
 * that opens a modal for creating a new cycle count. The view model is both the page's binding
 * context and the source of the list, the card taps and the data loads. The page builds its whole
 * layout in code inside the constructor. Data loads first on Loaded, then again on each later
 * OnAppearing and on pull-to-refresh. The Loaded and OnAppearing loads skip when App.Settings or
 * App.LoggedInUser is null. The add button gathers the warehouse's locations on a worker thread,
 * flags those already being counted, and hands them to the create page.
 */
using Core.SimpleViews.CycleCount.Models;
using Core;
using Core.Data;
using Core.Rest;
using Core.Views;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using Core.ZenLocalization;

namespace Core.SimpleViews.CycleCount;

/// <summary>
/// Cycle Count overview page with progress tracking and add new functionality
/// </summary>
public class CycleCountPage : ContentPage
{
    /// <summary>
    /// Set once in the constructor. It serves as the page's BindingContext, so "CycleCounts" binds
    /// against it, and as the explicit source of each card's tap command.
    /// </summary>
    private readonly CycleCountViewModel _vm;
    private CollectionView _cycleCountCollectionView;
    private RefreshView _refreshView;
    private Elements.EnhancedButton _addCycleCountButton;
    /// <summary>
    /// OnLoaded sets this on its first run so it never loads again, and OnAppearing reloads only
    /// once it is set.
    /// </summary>
    private bool _initialLoadDone = false;
    /// <summary>
    /// Blocks repeat taps on the add button while locations load or the create modal is open. It is
    /// cleared only in OnAppearing.
    /// </summary>
    private bool _addCycleCountOpened;

    public CycleCountPage(CycleCountViewModel vm)
    {
        _vm = vm;
        BindingContext = _vm;

        var tbm = new SettingsToolBarMenu();
        tbm.AddSettingsToolBar(this, false, true);
        Title = "Cycle Counts";
        this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
        // BuildUI runs before Loaded is hooked, so every control and binding exists before any
        // load fills the bound list.
        BuildUI();
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, EventArgs e)
    {
        // Loaded can fire again when the page re-enters the visual tree. Only the first run loads
        // here; later reloads come from OnAppearing.
        if (_initialLoadDone)
            return;

        // The flag is set before the settings check, so a first Loaded without a logged-in user
        // never retries. Loading then waits for a later OnAppearing.
        _initialLoadDone = true;

        if (App.Settings == null || App.LoggedInUser == null)
        {
            return;
        }

        await _vm.LoadAsync();
    }

    private void BuildUI()
    {
        // Header section
        var headerLabel = new Label
        {
            Text = string.Format(ZenStrings.AvailableCycleCounts, Core.Lang.Lexicon.GetConcept("CYCLECOUNT", false)),
            FontSize = 28,
            FontAttributes = FontAttributes.Bold
        };
        headerLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);

        var header = new VerticalStackLayout
        {
            Padding = new Thickness(20, 20, 20, 10),
            Spacing = 4,
            Children =
            {
                headerLabel,
                new Label
                {
                    Text = "Manage inventory cycle counts",
                    FontSize = 14,
                    TextColor = Colors.Gray
                }
            }
        };

        // Cycle count collection view
        _cycleCountCollectionView = new CollectionView
        {
            ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical)
            {
                ItemSpacing = 16
            },
            SelectionMode = SelectionMode.None,
            EmptyView = CreateEmptyView(),
            ItemTemplate = new DataTemplate(CreateCycleCountCard),
            HorizontalOptions = LayoutOptions.Fill
        };

        // Bind to ViewModel property
        _cycleCountCollectionView.SetBinding(ItemsView.ItemsSourceProperty, "CycleCounts");

        // Pull to refresh
        _refreshView = new RefreshView
        {
            Padding = new Thickness(20, 10),
            Content = _cycleCountCollectionView,
            RefreshColor = ZenColor.SaveButtonBackground
        };
        // RefreshView sets IsRefreshing itself when the user pulls down. Clearing it after the
        // await hides the spinner once the view model has reloaded.
        _refreshView.Refreshing += async (s, e) =>
        {
            await _vm.RefreshAsync();
            _refreshView.IsRefreshing = false;
        };

        // Add button
        var buttonShadow = new Shadow
        {
            Opacity = 0.3f,
            Offset = new Point(0, 4),
            Radius = 8
        };
        buttonShadow.SetAppThemeColor(Shadow.BrushProperty, Colors.Black, Colors.White);

        _addCycleCountButton = new Elements.EnhancedButton
        {
            Text = string.Format(ZenStrings.AddNewCycleCount, Core.Lang.Lexicon.GetConcept("CYCLECOUNT")),
            FontAttributes = FontAttributes.Bold,
            FontSize = 16,
            BackgroundColor = ZenColor.SaveButtonBackground,
            TextColor = Colors.White,
            CornerRadius = 5,
            HeightRequest = 50,
            Margin = new Thickness(20, 10, 20, 20),
            Shadow = buttonShadow
        };
        _addCycleCountButton.Clicked += OnAddCycleCountClicked;

        // Main layout
        var mainGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto }, // Header
                new RowDefinition { Height = GridLength.Star },  // List
                new RowDefinition { Height = GridLength.Auto }   // Button
            },
            RowSpacing = 0
        };

        // Row 1 is Star-sized, so the list takes whatever height the auto-sized header and button
        // leave. This keeps the button pinned at the bottom.
        mainGrid.Add(header, 0, 0);
        mainGrid.Add(_refreshView, 0, 1);
        mainGrid.Add(_addCycleCountButton, 0, 2);

        Content = mainGrid;
    }

    private async void OnAddCycleCountClicked(object sender, EventArgs e)
    {
        // A second tap while the first is still gathering locations or showing the modal returns
        // here, so only one create page is pushed.
        if (_addCycleCountOpened)
            return;

        _addCycleCountOpened = true;

        try
        {
            // Load locations with "Already In Cycle Count" marking
            var locations = await Task.Run(() =>
            {
                var warehouseLocations = LocationDataAccess.GetLocationsForWarehouse(App.LoggedInUser.whid);

                // Check for locations already in cycle counts (existing + pending)
                var cycleCountLocations = CycleCountLocationCountDataAccess.GetOfflineCycleCountLocations(0, 0);
                var completedButNotApproved = CycleCountLocationCountDataAccess.GetCompletedButNotApprovedLocations();

                foreach (var location in warehouseLocations)
                {
                    // A location counts as taken if it appears in an offline cycle count or in the
                    // completed-but-not-approved id list.
                    var existingCycleCount = cycleCountLocations.Find(l => l.Location.Id == location.ilid);
                    // Find on the id list returns 0 when nothing matches, which is why the check
                    // below compares against 0. For example, with ids {7, 12}, location 12 yields
                    // 12 and is flagged, while location 9 yields 0.
                    var completedId = completedButNotApproved.Find(locationId => locationId == location.ilid);

                    if (existingCycleCount != null || completedId != 0)
                    {
                        location.AlreadyInCycleCount = true;
                    }
                    // This runs one location at a time, so the loop issues one query per warehouse
                    // location whether or not it was flagged.
                    location.LastCompletedDate = CycleCountDataAccess.GetLastCompletedDateForLocation(location.ilid);
                }

                // ToList gives the create page its own list of the flagged locations.
                return warehouseLocations.ToList();
            });

            // Navigate to modal
            await Navigation.PushModalAsync(new CreateNewCycleCountPage(locations));
        }
        catch (Exception ex)
        {
            // Failures in the queries or the navigation are reported here, since an exception
            // leaving an async void handler would reach no caller.
            await App.ReportException(ex);
        }
    }

    /// <summary>
    /// The CollectionView shows this only while the bound CycleCounts collection has no items.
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
                    Text = "\uE1A1",
                    FontSize = 48,
                    HorizontalTextAlignment = TextAlignment.Center,
                    TextColor = Colors.Gray
                },
                new Label
                {
                    Text = string.Format(ZenStrings.NoCycleCountsInProgress, Core.Lang.Lexicon.GetConcept("CYCLECOUNT", false)),
                    FontSize = 20,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Center,
                    TextColor = Colors.Gray
                },
                new Label
                {
                    Text = "Tap the button below to create a new cycle count",
                    FontSize = 14,
                    HorizontalTextAlignment = TextAlignment.Center,
                    TextColor = Colors.LightGray,
                    MaxLines = 2
                }
            }
        };
    }

    /// <summary>
    /// Item template factory: the CollectionView calls it for each card it creates, and every plain
    /// SetBinding inside resolves against that card's cycle count item.
    /// </summary>
    private View CreateCycleCountCard()
    {
        var cardShadow = new Shadow
        {
            Opacity = 0.15f,
            Offset = new Point(0, 2),
            Radius = 6
        };
        cardShadow.SetAppThemeColor(Shadow.BrushProperty, Colors.Black, Colors.White);

        var border = new Border
        {
            StrokeThickness = 1,
            Padding = new Thickness(16),
            HorizontalOptions = LayoutOptions.Fill,
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Shadow = cardShadow
        };
        border.SetAppThemeColor(Border.BackgroundColorProperty, Colors.White, Color.FromArgb("#2D2D2D"));
        border.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("#E0E0E0"), Color.FromArgb("#404040"));

        // Add tap gesture
        var tapGesture = new TapGestureRecognizer();
        // The item is the card's BindingContext, so the command must name the view model as its
        // source explicitly. The "." parameter passes the tapped cycle count item itself to
        // OpenCycleCountCommand.
        tapGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("OpenCycleCountCommand", source: _vm));
        tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
        border.GestureRecognizers.Add(tapGesture);

        // Card content
        var mainStack = new VerticalStackLayout
        {
            Spacing = 10
        };

        var headerGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(52) }, // Icon
                new ColumnDefinition { Width = GridLength.Star },      // Info
                new ColumnDefinition { Width = new GridLength(70) }  // Date
            },
            ColumnSpacing = 12,
            VerticalOptions = LayoutOptions.Center
        };

        // Icon container
        var iconContainer = new Border
        {
            HeightRequest = 44,
            WidthRequest = 44,
            StrokeThickness = 0,
            VerticalOptions = LayoutOptions.Center,
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            Content = new Label
            {
                FontFamily = "GoogleIcons",
                Text = "\uE1A1", // Inventory icon
                FontSize = 22,
                TextColor = ZenColor.SaveButtonBackground,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            }
        };
        // The background uses the accent color at low alpha, a bit stronger in dark theme, so the
        // icon stands out on a soft tint of its own color.
        iconContainer.SetAppThemeColor(BackgroundColorProperty,
            ZenColor.SaveButtonBackground.WithAlpha(0.15f),
            ZenColor.SaveButtonBackground.WithAlpha(0.25f));

        // Info section
        var infoStack = new VerticalStackLayout
        {
            Spacing = 3,
            VerticalOptions = LayoutOptions.Center
        };

        var idLabel = new Label
        {
            FontAttributes = FontAttributes.Bold,
            FontSize = 15
        };
        idLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
        idLabel.SetBinding(Label.TextProperty, "CycleCountIdDispaly");

        var progressLabel = new Label
        {
            FontSize = 13
        };
        progressLabel.SetAppThemeColor(Label.TextColorProperty, Colors.DimGray, Colors.LightGray);
        progressLabel.SetBinding(Label.TextProperty, "ProgressDisplay");

        var statusLabel = new Label
        {
            FontSize = 12,
            TextColor = ZenColor.SaveButtonBackground
        };
        statusLabel.SetBinding(Label.TextProperty, "StatusDisplay");

        infoStack.Add(idLabel);
        infoStack.Add(progressLabel);
        infoStack.Add(statusLabel);

        // Date
        var dateLabel = new Label
        {
            FontSize = 18,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center
        };
        dateLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.SaveButtonBackground, ZenColor.SaveButtonBackground);
        dateLabel.SetBinding(Label.TextProperty, "DateStartedStr");

        // Add to grid
        headerGrid.Add(iconContainer, 0, 0);
        headerGrid.Add(infoStack, 1, 0);
        headerGrid.Add(dateLabel, 2, 0);

        // Progress bar
        var progressBar = new ProgressBar
        {
            HeightRequest = 6,
            Margin = new Thickness(0, 4, 0, 0)
        };
        progressBar.SetAppThemeColor(ProgressBar.ProgressColorProperty,
            ZenColor.SaveButtonBackground, ZenColor.SaveButtonBackground);
        progressBar.SetAppThemeColor(VisualElement.BackgroundColorProperty,
            ZenColor.SaveButtonBackground.WithAlpha(0.12f),
            ZenColor.SaveButtonBackground.WithAlpha(0.25f));
        // ProgressBar draws Progress on a 0 to 1 scale, so an item value of 0.5 fills half the
        // bar.
        progressBar.SetBinding(ProgressBar.ProgressProperty, "Progress");

        // Divider
        var divider = new BoxView
        {
            HeightRequest = 1,
            Opacity = 0.15,
            Margin = new Thickness(0, 2)
        };
        // Black at 0.15 opacity in light theme and white in dark gives a faint line on either card
        // background.
        divider.SetAppThemeColor(BoxView.ColorProperty, Colors.Black, Colors.White);

        // Location chips
        var locationChips = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            Direction = FlexDirection.Column,
            AlignItems = FlexAlignItems.Center,
            JustifyContent = FlexJustify.Start
        };
        // BindableLayout creates one chip per entry of the item's LocationNames collection.
        locationChips.SetBinding(BindableLayout.ItemsSourceProperty, "LocationNames");
        // With Direction set to Column, the chips are laid out one under another, each centered by
        // AlignItems.
        BindableLayout.SetItemTemplate(locationChips, new DataTemplate(() =>
        {
            // A corner radius far above the chip's height rounds both ends fully into a pill
            // shape.
            var chip = new Border
            {
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = 999 },
                Padding = new Thickness(10, 4),
                Margin = new Thickness(0, 2, 6, 2)
            };
            chip.SetAppThemeColor(Border.BackgroundColorProperty,
                ZenColor.SaveButtonBackground.WithAlpha(0.08f),
                ZenColor.SaveButtonBackground.WithAlpha(0.2f));
            chip.SetAppThemeColor(Border.StrokeProperty,
                ZenColor.SaveButtonBackground.WithAlpha(0.3f),
                ZenColor.SaveButtonBackground.WithAlpha(0.5f));

            var chipLabel = new Label
            {
                FontSize = 11,
                TextColor = ZenColor.SaveButtonBackground,
                VerticalOptions = LayoutOptions.Center
            };
            // Each entry is the name itself, so the label binds to "." rather than to a property.
            chipLabel.SetBinding(Label.TextProperty, ".");

            chip.Content = chipLabel;
            return chip;
        }));

        mainStack.Add(headerGrid);
        mainStack.Add(progressBar);
        mainStack.Add(divider);
        mainStack.Add(locationChips);

        border.Content = mainStack;

        return border;
    }

    /// <summary>
    /// Reloads unconditionally, without the initial-load and user checks used by OnLoaded and
    /// OnAppearing.
    /// </summary>
    public async Task RefreshDataAsync()
    {
        await _vm.LoadAsync();
    }

	protected override async void OnAppearing()
	{
		base.OnAppearing();

        // Clearing the flag here re-enables the add button whenever the page shows again, such as
        // after the create modal is dismissed.
        _addCycleCountOpened = false;
        // Skipped before the first Loaded has run, so the initial load comes only from OnLoaded.
        // After that, every return to the page reloads the list.
        if (_initialLoadDone && App.Settings != null && App.LoggedInUser != null)
        {
            await _vm.LoadAsync();
        }
    }

}
