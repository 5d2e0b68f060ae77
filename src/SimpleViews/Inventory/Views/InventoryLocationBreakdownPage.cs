/*
 * Shows one item's stock split across storage locations, and lets the user record counted and
 * damaged quantities for a location or report the item at a location where it is not listed. The
 * page builds its whole layout in code and binds the header and the card list to
 * LocationBreakdownViewModel. It asks the view model to load on the first Loaded event only.
 * Tapping a card, or swiping to its Adjust action, opens a stock adjustment modal for that row,
 * and the header button opens an unexpected-item modal. Both modals hand a LocationBreakdownModel
 * to the view model's CreateStockAdjustment command, reload the view model and then close.
 */
using Core.Classes;
using Core.Data;
using Core.Elements;
using Core.SimpleViews.Inventory.Models;
using Core.SimpleViews.Inventory.ViewModels;
using Core.Views;
using System.Globalization;

namespace Core.SimpleViews.Inventory.Views;

public class InventoryLocationBreakdownPage : ContentPage
{
    /// <summary>
    /// Used as the page's BindingContext and also directly by the modal pages, which read its flags
    /// and Locations and call its CreateStockAdjustment command and LoadAsync.
    /// </summary>
    private readonly LocationBreakdownViewModel _vm;
    private CollectionView _collectionView;
    /// <summary>
    /// Set by the first Loaded event so that later Loaded events do not load the view model again;
    /// reloads after an edit are made explicitly by the modal Save and Add handlers.
    /// </summary>
    private bool _initialLoadDone = false;
    /// <summary>
    /// Re-entry guard shared by the three handlers that open a modal. It is set before a modal is
    /// built and pushed and cleared as soon as the push has finished, so it stops a second tap from
    /// stacking another modal while the first is still being pushed. It does not stay set while the
    /// modal remains open.
    /// </summary>
    private bool _isEditingItem = false;

    /// <summary>
    /// The constructor only builds the layout and wires events. Data is fetched later, on the
    /// Loaded event, so constructing the page never waits on the view model.
    /// </summary>
    public InventoryLocationBreakdownPage(LocationBreakdownViewModel vm)
    {
        _vm = vm;
        BindingContext = _vm;
        Title = "Location Breakdown";
        this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

        BuildUI();

        this.Loaded += InventoryLocationBreakdown_Loaded;
    }

    /// <summary>
    /// async void because it is an event handler. The flag is set before the await, so a second
    /// Loaded arriving while LoadAsync is still running returns at once instead of starting a
    /// parallel load.
    /// </summary>
    private async void InventoryLocationBreakdown_Loaded(object sender, EventArgs e)
    {
        if (_initialLoadDone) return;
        _initialLoadDone = true;
        await _vm.LoadAsync();
    }

    /// <summary>
    /// Builds a two-row grid holding the header and the list, with a busy overlay layered on top as
    /// a later child of the same outer grid. Bindings here give only a property name, so they
    /// resolve against the page's BindingContext, the view model.
    /// </summary>
    public void BuildUI()
    {
        // Header
        var headerSection = new VerticalStackLayout
        {
            Padding = new Thickness(20, 20, 20, 10),
            Spacing = 8
        };

        // The star column takes whatever width the button leaves, and the Auto column sizes to the
        // button, so a long SKU is given less room instead of pushing the button out of the row.
        var topRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            }
        };

        var skuLabel = new Label
        {
            FontSize = 24,
            FontAttributes = FontAttributes.Bold,
            VerticalOptions = LayoutOptions.Center
        };
        skuLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
        skuLabel.SetBinding(Label.TextProperty, nameof(LocationBreakdownViewModel.ItemSku));

        var unexpectedButton = new EnhancedButton
        {
            Text = "＋ Unexpected",
            FontSize = 12,
            BackgroundColor = ZenColor.SaveButtonBackground,
            TextColor = Colors.White,
            CornerRadius = 8,
            Padding = new Thickness(12, 8),
            HeightRequest = 36,
            VerticalOptions = LayoutOptions.Center
        };
        unexpectedButton.Clicked += OnUnexpectedItemClicked;

        topRow.Add(skuLabel, 0, 0);
        topRow.Add(unexpectedButton, 1, 0);

        var locationsLabel = new Label
        {
            Text = "Inventory by Location",
            FontSize = 14,
            TextColor = Colors.Gray
        };

        headerSection.Add(topRow);
        headerSection.Add(locationsLabel);

        // CollectionView
        _collectionView = new CollectionView
        {
            ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical)
            {
                ItemSpacing = 12
            },
            SelectionMode = SelectionMode.None,
            EmptyView = CreateEmptyView(),
            ItemTemplate = new DataTemplate(CreateLocationCard),
            Margin = new Thickness(20, 0)
        };
        // The list follows whatever collection the view model exposes as Inventory and falls back
        // to the EmptyView when there are no rows. Each card's BindingContext is one
        // LocationBreakdownModel, which the card bindings and the tap and swipe handlers depend
        // on.
        _collectionView.SetBinding(ItemsView.ItemsSourceProperty, nameof(LocationBreakdownViewModel.Inventory));

        // Activity indicator for location loading
        var loadingOverlay = new Grid
        {
            IsVisible = false,
            BackgroundColor = Colors.Black.WithAlpha(0.3f)
        };
        loadingOverlay.Children.Add(new ActivityIndicator
        {
            IsRunning = true,
            Color = ZenColor.SaveButtonBackground,
            HeightRequest = 48,
            WidthRequest = 48,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        });
        // Visible only while the view model's IsBusy is true. It is added after the content in the
        // outer grid, so it is drawn over both the header and the list.
        loadingOverlay.SetBinding(IsVisibleProperty, nameof(LocationBreakdownViewModel.IsBusy));

        // The Auto row sizes to the header, and the star row gives the list all of the remaining
        // height.
        var content = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star }
            },
            RowSpacing = 0
        };

        content.Add(headerSection, 0, 0);
        content.Add(_collectionView, 0, 1);

        // Both children share the grid's single cell, so the overlay, added second, lies on top of
        // the content.
        var grid = new Grid();
        grid.Children.Add(content);
        grid.Children.Add(loadingOverlay);

        Content = grid;
    }

    /// <summary>
    /// Built once and shown by the CollectionView in place of cards when Inventory has no rows. It
    /// is static text with no bindings.
    /// </summary>
    private View CreateEmptyView()
    {
        var stack = new VerticalStackLayout
        {
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            Spacing = 16,
            Padding = 40
        };

        stack.Children.Add(new Label
        {
            FontFamily = "GoogleIcons",
            Text = "\ue0c8",
            FontSize = 48,
            HorizontalTextAlignment = TextAlignment.Center,
            TextColor = Colors.Gray
        });

        stack.Children.Add(new Label
        {
            Text = "No Locations",
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center,
            TextColor = Colors.Gray
        });

        stack.Children.Add(new Label
        {
            Text = "This item is not stored in any locations",
            FontSize = 14,
            HorizontalTextAlignment = TextAlignment.Center,
            TextColor = Colors.LightGray
        });

        return stack;
    }

    /// <summary>
    /// DataTemplate factory, called for each card the list creates, so every call must return new
    /// views. The row's LocationBreakdownModel arrives later as the BindingContext, which is why
    /// every data value on the card is set through a binding rather than read here.
    /// </summary>
    private View CreateLocationCard()
    {
        // Create SwipeView for adjust functionality
        var adjustItem = new SwipeItemView
        {
            Content = new VerticalStackLayout
            {
                BackgroundColor = ZenColor.SaveButtonBackground,
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.Fill,
                Padding = 20,
                Spacing = 4,
                Children =
                {
                    new Label
                    {
                        FontFamily = "GoogleIcons",
                        Text = "\ue3c9",
                        FontSize = 24,
                        TextColor = Colors.White,
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center
                    },
                    new Label
                    {
                        Text = "Adjust",
                        FontSize = 12,
                        TextColor = Colors.White,
                        HorizontalOptions = LayoutOptions.Center
                    }
                }
            }
        };
        // The handler receives the SwipeItemView, not the row, so OnAdjustSwipeInvoked has to
        // climb its parents to find the bound model.
        adjustItem.Invoked += OnAdjustSwipeInvoked;

        var swipeView = new SwipeView
        {
            RightItems = new SwipeItems { adjustItem }
        };
        // Reveal leaves the Adjust action showing after the swipe until it is tapped. Close then
        // returns the card to its resting position once the action is invoked.
        swipeView.RightItems.Mode = SwipeMode.Reveal;
        swipeView.RightItems.SwipeBehaviorOnInvoked = SwipeBehaviorOnInvoked.Close;

        var cardShadow = new Shadow
        {
            Opacity = 0.15f,
            Offset = new Point(0, 2),
            Radius = 6
        };
        cardShadow.SetAppThemeColor(Shadow.BrushProperty, Colors.Black, Colors.White);

        // Main card container
        var cardBorder = new Border
        {
            StrokeThickness = 0,
            Padding = 16,
            HorizontalOptions = LayoutOptions.Fill,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
            {
                CornerRadius = 12
            },
            Shadow = cardShadow
        };
        cardBorder.SetAppThemeColor(VisualElement.BackgroundColorProperty, Colors.White, Microsoft.Maui.Graphics.Color.FromArgb("#2D2D2D"));

        var tapGesture = new TapGestureRecognizer();
        // The tap is attached to the Border rather than the SwipeView, so OnLocationTapped reads
        // the model from the Border's BindingContext, which it inherits from the row.
        tapGesture.Tapped += OnLocationTapped;
        cardBorder.GestureRecognizers.Add(tapGesture);

        // Fixed widths of 44 and 60 for the side columns keep the icon and the quantity lined up
        // from card to card, whatever the length of the location name.
        var cardGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(44) },  // Icon
                new ColumnDefinition { Width = GridLength.Star },      // Info
                new ColumnDefinition { Width = new GridLength(60) }    // Stock
            },
            ColumnSpacing = 12
        };

        // Location icon
        var iconLabel = new Label
        {
            FontFamily = "GoogleIcons",
            Text = "\ue0c8",
            FontSize = 28,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center
        };
        iconLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.SaveButtonBackground, ZenColor.SaveButtonBackground);

        // Info section
        var infoStack = new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center
        };

        var locationLabel = new Label
        {
            FontAttributes = FontAttributes.Bold,
            FontSize = 16
        };
        locationLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
        locationLabel.SetBinding(Label.TextProperty, nameof(LocationBreakdownModel.LocationName));

        // Additional details (Serial, Lot, Expiration)
        var detailsStack = new VerticalStackLayout { Spacing = 2 };

        var serialLabel = new Label
        {
            FontSize = 11,
            TextColor = Colors.Gray
        };
        // Two bindings share the same source property: one formats the text and the other hides
        // the label when the serial is null or empty, so rows without a serial show no bare "SN:"
        // line.
        serialLabel.SetBinding(Label.TextProperty, nameof(LocationBreakdownModel.SerialNumber), stringFormat: "SN: {0}");
        serialLabel.SetBinding(IsVisibleProperty, nameof(LocationBreakdownModel.SerialNumber),
            converter: new StringNotEmptyConverter());

        var lotAndExpRow = new HorizontalStackLayout { Spacing = 8 };

        var lotLabel = new Label
        {
            FontSize = 11,
            TextColor = Colors.Gray
        };
        // Same two-binding pattern as the serial line, with the text formatted as "Lot: {0}" and
        // visibility taken from StringNotEmptyConverter.
        lotLabel.SetBinding(Label.TextProperty, nameof(LocationBreakdownModel.LotNumber), stringFormat: "Lot: {0}");
        lotLabel.SetBinding(IsVisibleProperty, nameof(LocationBreakdownModel.LotNumber),
            converter: new StringNotEmptyConverter());

        var expLabel = new Label
        {
            FontSize = 11,
            TextColor = Colors.Gray
        };
        // "{0:d}" prints the short date pattern of the current culture. DateHasValueConverter
        // hides the label for null and for DateTime.MinValue, so an unset date never shows as the
        // minimum date.
        expLabel.SetBinding(Label.TextProperty, nameof(LocationBreakdownModel.ExpirationDate), stringFormat: "Exp: {0:d}");
        expLabel.SetBinding(IsVisibleProperty, nameof(LocationBreakdownModel.ExpirationDate),
            converter: new DateHasValueConverter());

        lotAndExpRow.Add(lotLabel);
        lotAndExpRow.Add(expLabel);

        detailsStack.Add(serialLabel);
        detailsStack.Add(lotAndExpRow);

        infoStack.Add(locationLabel);
        infoStack.Add(detailsStack);

        // Stock section
        var stockStack = new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center
        };

        var stockValueLabel = new Label
        {
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center,
            TextColor = ZenColor.SaveButtonBackground
        };
        // Bound without a string format, so the quantity appears as the value's default text. The
        // "qty" caption below it is fixed.
        stockValueLabel.SetBinding(Label.TextProperty, nameof(LocationBreakdownModel.InStock));

        var stockLabel = new Label
        {
            Text = "qty",
            FontSize = 9,
            TextColor = Colors.Gray,
            HorizontalTextAlignment = TextAlignment.Center
        };

        stockStack.Add(stockValueLabel);
        stockStack.Add(stockLabel);

        cardGrid.Add(iconLabel, 0, 0);
        cardGrid.Add(infoStack, 1, 0);
        cardGrid.Add(stockStack, 2, 0);

        cardBorder.Content = cardGrid;

        swipeView.Content = cardBorder;

        return swipeView;
    }

    /// <summary>
    /// Opens the adjustment modal for the tapped card. The connectivity check runs before the
    /// busy-flag test, so an offline tap always shows the alert. If the sender is not a Border or
    /// its BindingContext is not a LocationBreakdownModel, nothing happens. The try/finally clears
    /// the flag even if the editor throws.
    /// </summary>
    private async void OnLocationTapped(object sender, TappedEventArgs e)
    {
        if (Microsoft.Maui.Networking.Connectivity.Current.NetworkAccess != Microsoft.Maui.Networking.NetworkAccess.Internet)
        {
            await DisplayAlert("No Internet", "An internet connection is required to add an unexpected item.", "OK");
            return;
        }

        if (_isEditingItem) return;

        if (sender is Border border && border.BindingContext is LocationBreakdownModel item)
        {
            _isEditingItem = true;
            try
            {
                await ShowStockAdjustmentEditor(item);
            }
            finally
            {
                _isEditingItem = false;
            }
        }
    }

    /// <summary>
    /// Same flow as OnLocationTapped, for the swipe action. The model is reached by walking
    /// SwipeItemView, then SwipeItems, then SwipeView, and taking that view's BindingContext. If
    /// any parent in that chain has another type, the swipe does nothing.
    /// </summary>
    private async void OnAdjustSwipeInvoked(object sender, EventArgs e)
    {
        if (Microsoft.Maui.Networking.Connectivity.Current.NetworkAccess != Microsoft.Maui.Networking.NetworkAccess.Internet)
        {
            await DisplayAlert("No Internet", "An internet connection is required to add an unexpected item.", "OK");
            return;
        }

        if (_isEditingItem) return;

        if (sender is SwipeItemView swipeItem &&
            swipeItem.Parent is SwipeItems swipeItems &&
            swipeItems.Parent is SwipeView swipeView &&
            swipeView.BindingContext is LocationBreakdownModel item)
        {
            _isEditingItem = true;
            try
            {
                await ShowStockAdjustmentEditor(item);
            }
            finally
            {
                _isEditingItem = false;
            }
        }
    }

    /// <summary>
    /// Opens the unexpected-item modal. The flag covers only building and pushing the page. Double
    /// submits inside the modal are prevented separately, by its Add and Cancel handlers disabling
    /// the popup page.
    /// </summary>
    private async void OnUnexpectedItemClicked(object sender, EventArgs e)
    {
        if (Microsoft.Maui.Networking.Connectivity.Current.NetworkAccess != Microsoft.Maui.Networking.NetworkAccess.Internet)
        {
            await DisplayAlert("No Internet", "An internet connection is required to add an unexpected item.", "OK");
            return;
        }

        if (_isEditingItem) return;
        _isEditingItem = true;

        try
        {
            // The builder returns the combo box together with the page so that focus can be given
            // to it here, after the modal push has completed.
            var (popup, locationCombo) = CreateUnexpectedItemPopup();
            await Navigation.PushModalAsync(popup, true);
            locationCombo.SetEntryFocus();
        }
        finally
        {
            _isEditingItem = false;
        }
    }

    /// <summary>
    /// Shared by the tap and swipe paths. It checks connectivity again and refuses any location
    /// that CycleCountLocationCountDataAccess reports as being in an active cycle count. It returns
    /// as soon as the modal has been pushed; the save itself happens later, in the popup's own Save
    /// handler.
    /// </summary>
    async Task ShowStockAdjustmentEditor(LocationBreakdownModel item)
    {
        if (Microsoft.Maui.Networking.Connectivity.Current.NetworkAccess != Microsoft.Maui.Networking.NetworkAccess.Internet)
        {
            await DisplayAlert("No Internet", "An internet connection is required to add an unexpected item.", "OK");
            return;
        }

        if(CycleCountLocationCountDataAccess.IsLocationInActiveCycleCount(item.LocationId))
        {
            await DisplayAlert("Invalid Selction", "The selected location is undergoing a cycle count", "Ok");
            return;
        }

        var popup = CreateStockAdjustmentPopup(item);
        await Navigation.PushModalAsync(popup, true);

    }

    /// <summary>
    /// Builds the unexpected-item modal as a half-transparent page with a centred, scrollable card.
    /// Which input fields appear depends on the view model's IsSerialized, TrackLot and
    /// IsPerishable values at the moment the popup is built, and the Add handler closes over these
    /// controls. Returns the page and its location combo box so the caller can push the page and
    /// focus the box.
    /// </summary>
    private (ContentPage, MVVMComboBox) CreateUnexpectedItemPopup()
    {
        var page = new ContentPage
        {
            BackgroundColor = Colors.Black.WithAlpha(0.5f)
        };

        var scrollView = new ScrollView
        {
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center
        };

        var popupBorder = new Border
        {
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
            Padding = 24,
            MaximumWidthRequest = 400,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        popupBorder.SetAppThemeColor(VisualElement.BackgroundColorProperty, Colors.White, Microsoft.Maui.Graphics.Color.FromArgb("#2D2D2D"));

        var popupLayout = new VerticalStackLayout
        {
            Spacing = 16
        };

        var titleLabel = new Label
        {
            Text = "Add Unexpected Item",
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center
        };
        titleLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);

        // The SKU is copied once as plain text rather than bound, because the popup page has no
        // BindingContext of its own.
        var skuLabel = new Label
        {
            Text = _vm.ItemSku,
            FontSize = 14,
            TextColor = Colors.Gray,
            HorizontalTextAlignment = TextAlignment.Center
        };

        popupLayout.Add(titleLabel);
        popupLayout.Add(skuLabel);

        // Location selector
        var locationLabel = new Label { Text = "Location:", FontSize = 14 };
        locationLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);

        // Offers the view model's Locations. The Add handler accepts only an InvLocation taken
        // from SelectedItem, so validation fails whenever no such item is selected.
        var locationCombo = new LocationComboBox
        {
            ItemsSource = _vm.Locations,
            ClearTextAfterSelectionOrScan = false
        };
        popupLayout.Add(locationLabel);
        popupLayout.Add(locationCombo);

        // Left null when the item is not serialized. The Add handler reads it with ?. and then
        // falls back to an empty string.
        Entry serialEntry = null;
        if (_vm.IsSerialized)
        {
            var serialLabel = new Label { Text = "Serial Number:", FontSize = 14 };
            serialLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            serialEntry = new Entry { Placeholder = "Enter serial number..." };
            serialEntry.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);
            popupLayout.Add(serialLabel);
            popupLayout.Add(serialEntry);
        }

        // Left null when lots are not tracked, which makes LotNumber an empty string in the new
        // model.
        Entry lotEntry = null;
        if (_vm.TrackLot)
        {
            var lotLabel = new Label { Text = "Lot Number:", FontSize = 14 };
            lotLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            lotEntry = new Entry { Placeholder = "Enter lot number..." };
            lotEntry.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);
            popupLayout.Add(lotLabel);
            popupLayout.Add(lotEntry);
        }

        // Left null for items that are not perishable, which leaves ExpirationDate null in the new
        // model.
        DatePicker expiryPicker = null;
        if (_vm.IsPerishable)
        {
            var expiryLabel = new Label { Text = "Expiration Date:", FontSize = 14 };
            expiryLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            // Dates before today cannot be picked, and the proposed date is one month from today.
            // This is why the Add handler does not validate the expiry date.
            expiryPicker = new DatePicker
            {
                MinimumDate = DateTime.Today,
                Date = DateTime.Today.AddMonths(1),
                Format = "d"
            };
            expiryPicker.SetAppThemeColor(DatePicker.TextColorProperty, Colors.Black, Colors.White);
            popupLayout.Add(expiryLabel);
            popupLayout.Add(expiryPicker);
        }

        var foundLabel = new Label { Text = "Quantity Found:", FontSize = 14 };
        foundLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
        // For serialized items both bounds are 1, so the found quantity is fixed at one unit per
        // serial number. Other items accept 0 to 1,000,000 and start at 1.
        var foundStepper = new Core.Views.Elements.EntryStepper
        {
            Minimum = _vm.IsSerialized ? 1 : 0,
            Maximum = _vm.IsSerialized ? 1 : 1000000,
            Step = 1,
            Value = 1,
            IsInteger = true,
            Format = "F0",
            ButtonWidth = 50,
            ButtonHeight = 44,
            EntryWidth = 80,
            HorizontalOptions = LayoutOptions.Center
        };
        popupLayout.Add(foundLabel);
        popupLayout.Add(foundStepper);

        var damagedLabel = new Label { Text = "Damaged:", FontSize = 14 };
        damagedLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
        // Damaged starts at 0. For serialized items it can be at most 1, matching the single found
        // unit.
        var damagedStepper = new Core.Views.Elements.EntryStepper
        {
            Minimum = 0,
            Maximum = _vm.IsSerialized ? 1 : 1000000,
            Step = 1,
            Value = 0,
            IsInteger = true,
            Format = "F0",
            ButtonWidth = 50,
            ButtonHeight = 44,
            EntryWidth = 80,
            HorizontalOptions = LayoutOptions.Center
        };
        popupLayout.Add(damagedLabel);
        popupLayout.Add(damagedStepper);

        var notesLabel = new Label { Text = "Notes:", FontSize = 14 };
        notesLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
        var notesEntry = new Entry { Placeholder = "Optional notes..." };
        notesEntry.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);
        popupLayout.Add(notesLabel);
        popupLayout.Add(notesEntry);

        var buttonGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star }
            },
            ColumnSpacing = 12,
            Margin = new Thickness(0, 8, 0, 0)
        };

        var cancelButton = new EnhancedButton
        {
            Text = "Cancel",
            BackgroundColor = ZenColor.CancelButtonBackground,
            TextColor = Colors.Black,
            CornerRadius = 8,
            HeightRequest = 44
        };
        // The page is disabled before the pop starts, so a second tap cannot start another pop
        // while the first one is running.
        cancelButton.Clicked += async (s, e) =>
        {
            page.IsEnabled = false;
            await Navigation.PopModalAsync(true);
        };

        var addButton = new EnhancedButton
        {
            Text = "Add",
            BackgroundColor = ZenColor.SaveButtonBackground,
            TextColor = Colors.White,
            CornerRadius = 8,
            HeightRequest = 44
        };
        // Order of steps: disable the page, unfocus both steppers, validate the location, the
        // cycle count, the serial and the lot in that order, build the model, send it, reload and
        // close. Each failed check shows an alert and re-enables the page so the user can correct
        // the input and try again.
        addButton.Clicked += async (s, e) =>
        {
            page.IsEnabled = false;
            // Both steppers are unfocused, and both tasks awaited, before any Value is read, so a
            // number still being typed in either entry has its chance to be applied first.
            await Task.WhenAll(foundStepper.UnfocusEntry(), damagedStepper.UnfocusEntry());
            // Validate location selection
            var selectedLocation = locationCombo.SelectedItem as InvLocation;
            if (selectedLocation == null)
            {
                await DisplayAlert("Validation", "Please select or enter a location.", "OK");
                page.IsEnabled = true;
                return;
            }

            // Stock in a location under an active cycle count cannot be adjusted.
            if (CycleCountLocationCountDataAccess.IsLocationInActiveCycleCount(selectedLocation.ilid))
            {
                await DisplayAlert("Invalid Selection", "The selected location is undergoing a cycle count", "Ok");
                page.IsEnabled = true;
                return;
            }

            // Validate serial number if serialized
            if (_vm.IsSerialized && string.IsNullOrWhiteSpace(serialEntry?.Text))
            {
                await DisplayAlert("Validation", "Please enter a serial number.", "OK");
                page.IsEnabled = true;
                return;
            }

            // Validate lot number if lot tracked
            if (_vm.TrackLot && string.IsNullOrWhiteSpace(lotEntry?.Text))
            {
                await DisplayAlert("Validation", "Please enter a lot number.", "OK");
                page.IsEnabled = true;
                return;
            }

            // Serial and lot become empty strings when their fields were not shown, and Notes
            // becomes an empty string when nothing was typed. The (int) casts truncate the stepper
            // doubles, which IsInteger keeps whole; for example 5.0 becomes 5.
            var newItem = new LocationBreakdownModel
            {
                LocationId = selectedLocation.ilid,
                LocationName = selectedLocation.ilname,
                SerialNumber = serialEntry?.Text ?? "",
                LotNumber = lotEntry?.Text ?? "",
                ExpirationDate = expiryPicker?.Date,
                Found = (int)foundStepper.Value,
                Damaged = (int)damagedStepper.Value,
                Notes = notesEntry.Text ?? "",
                IsUnexpected = true,
                InStock = 0 // No stock for unexpected items at this location
            };

            // The model is sent first. LoadAsync then refreshes Inventory so the new row appears,
            // and only after that is the modal closed. The popup page stays disabled throughout.
            await _vm.CreateStockAdjustment.ExecuteAsync(newItem);
            await _vm.LoadAsync();
            await Navigation.PopModalAsync(true);
        };

        buttonGrid.Add(cancelButton, 0, 0);
        buttonGrid.Add(addButton, 1, 0);

        popupLayout.Add(buttonGrid);

        popupBorder.Content = popupLayout;

        scrollView.Content = popupBorder;
        page.Content = scrollView;

        return (page, locationCombo);
    }

    /// <summary>
    /// Builds the adjustment modal for one existing row. The steppers start from the row's current
    /// InStock and Damaged values and the notes from its Notes. Save writes the edited values back
    /// into that same model object before sending it. Busy state is shown by an overlay over the
    /// card, bound to the view model's IsBusy.
    /// </summary>
    private ContentPage CreateStockAdjustmentPopup(LocationBreakdownModel item)
    {
        var popup = new ContentPage
        {
            BackgroundColor = Colors.Black.WithAlpha(0.5f)
        };


        var popupBorder = new Border
        {
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
            Padding = 24,
            MaximumWidthRequest = 380,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        popupBorder.SetAppThemeColor(VisualElement.BackgroundColorProperty, Colors.White, Microsoft.Maui.Graphics.Color.FromArgb("#2D2D2D"));

        var popupLayout = new VerticalStackLayout
        {
            Spacing = 16
        };

        var titleLabel = new Label
        {
            Text = "Stock Adjustment",
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center
        };
        titleLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);

        var locationLabel = new Label
        {
            Text = item.LocationName,
            FontSize = 14,
            TextColor = Colors.Gray,
            HorizontalTextAlignment = TextAlignment.Center
        };

        var inStockLabel = new Label
        {
            Text = $"Current Stock: {item.InStock}",
            FontSize = 14,
            HorizontalTextAlignment = TextAlignment.Center
        };
        inStockLabel.SetAppThemeColor(Label.TextColorProperty, Colors.DimGray, Colors.LightGray);

        popupLayout.Add(titleLabel);
        popupLayout.Add(locationLabel);
        popupLayout.Add(inStockLabel);

        // Only one kind of detail line is shown. A serial takes precedence; otherwise the lot and
        // expiry are shown together only when both exist and the date is not DateTime.MinValue;
        // otherwise whichever of the two is present. Example: lot "A7" with no expiry skips the
        // middle branch and shows only "Lot: A7".
        if (!string.IsNullOrEmpty(item.SerialNumber))
        {
            var serialLabel = new Label
            {
                Text = $"SN: {item.SerialNumber}",
                FontSize = 12,
                TextColor = Colors.Gray,
                HorizontalTextAlignment = TextAlignment.Center
            };
            popupLayout.Add(serialLabel);
        }
        else if (!string.IsNullOrEmpty(item.LotNumber)
            && item.ExpirationDate.HasValue
            && item.ExpirationDate.Value != DateTime.MinValue)
        {
            var detailsRow = new HorizontalStackLayout
            {
                HorizontalOptions = LayoutOptions.Center,
                Spacing = 12
            };

            if (!string.IsNullOrEmpty(item.LotNumber))
            {
                detailsRow.Add(new Label
                {
                    Text = $"Lot: {item.LotNumber}",
                    FontSize = 12,
                    TextColor = Colors.Gray
                });
            }

            if (item.ExpirationDate.HasValue)
            {
                detailsRow.Add(new Label
                {
                    Text = $"Exp: {item.ExpirationDate:d}",
                    FontSize = 12,
                    TextColor = Colors.Gray
                });
            }

            popupLayout.Add(detailsRow);
        }
        else
        {
            // Reached when there is no serial and the row does not have both a lot and a real
            // expiry, so at most one of the two is shown, with the lot taking precedence.
            if (!string.IsNullOrEmpty(item.LotNumber))
            {
                var lotLabel = new Label
                {
                    Text = $"Lot: {item.LotNumber}",
                    FontSize = 12,
                    TextColor = Colors.Gray,
                    HorizontalTextAlignment = TextAlignment.Center
                };
                popupLayout.Add(lotLabel);
            }
            else if (item.ExpirationDate.HasValue)
            {
                // DateTime.MinValue is treated as "no expiry", the same as DateHasValueConverter's
                // rule for the list cards, so no date is shown for it.
                if(item.ExpirationDate.Value != DateTime.MinValue)
                {
                    var expiryLabel = new Label
                    {
                        Text = $"Exp: {item.ExpirationDate}",
                        FontSize = 12,
                        TextColor = Colors.Gray,
                        HorizontalTextAlignment = TextAlignment.Center
                    };
                    popupLayout.Add(expiryLabel);
                }
            }
        }

        var foundLabel = new Label { Text = "Found:", FontSize = 14 };
        foundLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
        // Starts at the recorded quantity, so saving without changes sends Found equal to InStock.
        var foundStepper = new Core.Views.Elements.EntryStepper
        {
            Minimum = 0,
            Maximum = 1000000,
            Step = 1,
            Value = item.InStock,
            IsInteger = true,
            Format = "F0",
            ButtonWidth = 50,
            ButtonHeight = 44,
            EntryWidth = 80,
            HorizontalOptions = LayoutOptions.Center
        };

        var damagedLabel = new Label { Text = "Damaged:", FontSize = 14 };
        damagedLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
        var damagedStepper = new Core.Views.Elements.EntryStepper
        {
            Minimum = 0,
            Maximum = 1000000,
            Step = 1,
            Value = item.Damaged,
            IsInteger = true,
            Format = "F0",
            ButtonWidth = 50,
            ButtonHeight = 44,
            EntryWidth = 80,
            HorizontalOptions = LayoutOptions.Center
        };

        var notesLabel = new Label { Text = "Notes:", FontSize = 14 };
        notesLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
        var notesEntry = new Entry
        {
            Placeholder = "Optional notes...",
            Text = item.Notes
        };
        notesEntry.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);

        popupLayout.Add(foundLabel);
        popupLayout.Add(foundStepper);
        popupLayout.Add(damagedLabel);
        popupLayout.Add(damagedStepper);
        popupLayout.Add(notesLabel);
        popupLayout.Add(notesEntry);

        var buttonGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star }
            },
            ColumnSpacing = 12
        };

        var cancelButton = new EnhancedButton
        {
            Text = "Cancel",
            BackgroundColor = ZenColor.CancelButtonBackground,
            TextColor = Colors.Black,
            CornerRadius = 8,
            HeightRequest = 44
        };
        // Cancel closes the popup without touching the item, so the card keeps its previous
        // values.
        cancelButton.Clicked += async (s, e) => await Navigation.PopModalAsync(true);

        var saveButton = new EnhancedButton
        {
            Text = "Save",
            BackgroundColor = ZenColor.SaveButtonBackground,
            TextColor = Colors.White,
            CornerRadius = 8,
            HeightRequest = 44
        };
        // Edits the item in place; it is the same object the tapped card is bound to. Then it
        // sends the item, reloads and closes. The steppers are unfocused and awaited first so that
        // their Value is current when it is copied into Found and Damaged.
        saveButton.Clicked += async (s, e) =>
        {
            await Task.WhenAll(foundStepper.UnfocusEntry(), damagedStepper.UnfocusEntry());
            item.Found = (int)foundStepper.Value;
            item.Damaged = (int)damagedStepper.Value;
            item.Notes = notesEntry.Text ?? "";

            await _vm.CreateStockAdjustment.ExecuteAsync(item);
            await _vm.LoadAsync();
            await Navigation.PopModalAsync();
        };

        buttonGrid.Add(cancelButton, 0, 0);
        buttonGrid.Add(saveButton, 1, 0);

        popupLayout.Add(buttonGrid);

        popupBorder.Content = popupLayout;

        // Loading overlay covering the popup
        var loadingOverlay = new Border
        {
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
            BackgroundColor = Colors.Black.WithAlpha(0.45f),
            MaximumWidthRequest = 380,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Content = new ActivityIndicator
            {
                IsRunning = true,
                Color = Colors.White,
                HeightRequest = 48,
                WidthRequest = 48,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            }
        };
        // The popup page has no BindingContext, so this binding names the view model as its source
        // explicitly. The overlay shows whenever IsBusy is true.
        loadingOverlay.SetBinding(IsVisibleProperty, new Binding(nameof(LocationBreakdownViewModel.IsBusy), source: _vm));

        // Grid overlays the popup and blocks touches when busy
        var popupGrid = new Grid
        {
            Children =
        {
            popupBorder,
            loadingOverlay
        }
        };

        popup.Content = popupGrid;

        return popup;
    }

    /// <summary>
    /// ShowAlert is subscribed on every appearance and removed on every disappearance. Because the
    /// two calls are paired, the handler is attached only once at a time, and only while the page
    /// is showing.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        _vm.ShowAlert += OnShowAlert;
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _vm.ShowAlert -= OnShowAlert;
    }

    /// <summary>
    /// Forwards the view model's alert request to DisplayAlert on this page. It is async void
    /// because it is an event handler and nothing awaits it.
    /// </summary>
    private async void OnShowAlert(string Title, string Message, string Cancel)
    {
        await DisplayAlert(Title, Message, Cancel);
    }

    /// <summary>
    /// Visibility converter that returns true when the value's text is non-empty. Null and empty
    /// text give false, while whitespace-only text still gives true. It works one way only;
    /// ConvertBack throws.
    /// </summary>
    public class StringNotEmptyConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => !string.IsNullOrEmpty(value?.ToString());
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// Returns true only for a DateTime that is not DateTime.MinValue. A null DateTime? arrives as
    /// null, fails the type pattern and gives false. It works one way only; ConvertBack throws.
    /// </summary>
    public class DateHasValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is DateTime dt && dt != DateTime.MinValue;
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
