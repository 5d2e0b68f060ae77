/*
 * Builds in code a page for creating or editing a transfer order: a search box and barcode scans
 * add items, and a card list shows each requested row with its stock chips, tap-to-edit quantity
 * and swipe-to-delete. The page's binding context is the view model, so the list, item count,
 * required-by date and time, note, save command and busy overlay all bind to it, while each card
 * binds to its own row. The view model's EditQuantityRequested event opens a modal quantity popup
 * that writes the new value back to the row. Loaded runs the view model's one-time load and sets
 * the first layout, and later size changes switch between one-column and two-column layouts.
 */
using Core.Classes;
using Core.Data;
using Core.Elements;
using Core.Views;
using Core.Views.Elements;
using Core.Views.Elements.DataLists.Cells;
using Microsoft.Maui.Controls.Shapes;

namespace Core.SimpleViews.RequestTransferOrder;

public class RequestTransferOrderDetailsPage : ContentPage
{
    /// <summary>
    /// The one view model for the page, also set as BindingContext, so every page-level binding
    /// without an explicit source resolves against it. Card templates get a row as context and name
    /// _vm as their source when they need its commands.
    /// </summary>
    private readonly RequestTransferOrderDetailsViewModel _vm;

    private CollectionView _itemsCollectionView;
    private EnhancedButton _saveButton;
    private ItemMasterComboBox _searchComboBox;
    /// <summary>
    /// Set on the first Loaded so LoadAsync runs at most once per page instance, even if the page
    /// is unloaded and loaded again.
    /// </summary>
    private bool _initialLoadDone;
    private ZenObservableCollection<ComboBoxListData> _allItems;
    private Grid _mainGrid;
    private VerticalStackLayout _headerStack;
    private Entry _note;
    private DatePicker _requiredByDatePicker;

    /// <summary>
    /// BindingContext and the edit-event subscription are set before BuildUI, and BuildUI reads
    /// _vm.OfflineId, so the view model must already carry that value when the page is constructed.
    /// </summary>
    public RequestTransferOrderDetailsPage(RequestTransferOrderDetailsViewModel vm)
    {

        _vm = vm;
        BindingContext = _vm;

        var menu = new SettingsToolBarMenu();
        menu.AddSettingsToolBar(this, true, false);
        Title = "Transfer Order Items";

        this.SetAppThemeColor(BackgroundColorProperty,
            ZenColor.PageBackground, ZenColor.PageBackgroundDark);

        // Attached here for the first display. OnUnloaded removes it, and OnLoaded removes and
        // re-adds it, so the handler stays attached exactly once.
        _vm.EditQuantityRequested += OnEditQuantityRequested;

        BuildUI();

        // Loaded and Unloaded are never detached, so they stay paired with the page for its whole
        // lifetime and re-wire the other handlers on every show and hide.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        SizeChanged += OnSizeChanged;
    }

    private void OnUnloaded(object sender, EventArgs e)
    {
        // Loaded and Unloaded stay attached, but the edit event and size handler are removed here
        // and attached again in OnLoaded when the page is shown again.
        _vm.EditQuantityRequested -= OnEditQuantityRequested;
        SizeChanged -= OnSizeChanged;
    }

    /// <summary>
    /// Re-runs the whole layout choice on every size change, so rotating the device or resizing a
    /// window switches column count, margins and header visibility at once.
    /// </summary>
    private void OnSizeChanged(object sender, EventArgs e)
    {
        UpdateLayoutForOrientation();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Runs each time the page appears, so focus goes back to the search entry and a scanner or
        // keyboard can add the next item straight away.
        _searchComboBox.SetEntryFocus();
    }

    /// <summary>
    /// Chooses among three layouts from the current Width and Height, then centres the content on
    /// wide, tall screens. Every branch sets the same set of properties, so switching from one
    /// branch to another never leaves values behind from an earlier layout.
    /// </summary>
    private void UpdateLayoutForOrientation()
    {
        var isLandscape = Width > Height;
        // Only the width is tested, so a portrait device 800 wide counts as a tablet here, but it
        // still takes the last branch because isLandscape is false.
        var isTablet = Width > 600;
        // A landscape phone is usually under 500 high, so it takes the first branch.
        var isTall = Height > 500;

        // For example, 844×390: landscape and not tall, so the list gets two columns with 8-unit
        // spacing, the header is hidden and the save button shrinks to 40 high to free vertical
        // space.
        if (isLandscape && !isTall)
        {
            _itemsCollectionView.ItemsLayout = new GridItemsLayout(2, ItemsLayoutOrientation.Vertical)
            {
                HorizontalItemSpacing = 8,
                VerticalItemSpacing = 8
            };
            _itemsCollectionView.Margin = new Thickness(12, 0);
            _headerStack.IsVisible = false;
            _searchComboBox.Margin = new Thickness(12, 8, 12, 4);
            _saveButton.Margin = new Thickness(12, 4, 12, 8);
            _saveButton.HeightRequest = 40;
        }
        else if (isLandscape && isTablet && isTall)
        {
            _itemsCollectionView.ItemsLayout = new GridItemsLayout(2, ItemsLayoutOrientation.Vertical)
            {
                HorizontalItemSpacing = 12,
                VerticalItemSpacing = 12
            };
            _itemsCollectionView.Margin = new Thickness(20, 0);
            _headerStack.IsVisible = true;
            _headerStack.Padding = new Thickness(20, 10, 20, 5);
            _searchComboBox.Margin = new Thickness(20, 0, 20, 10);
            _saveButton.Margin = new Thickness(20, 8, 20, 12);
            _saveButton.HeightRequest = 50;
        }
        else
        {
            _itemsCollectionView.ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical)
            {
                ItemSpacing = 12
            };
            _itemsCollectionView.Margin = new Thickness(20, 0);
            _headerStack.IsVisible = true;
            _headerStack.Padding = new Thickness(20, 20, 20, 10);
            _searchComboBox.Margin = new Thickness(20, 0, 20, 10);
            _saveButton.Margin = new Thickness(20, 10, 20, 20);
            _saveButton.HeightRequest = 50;
        }

        // Keeps the content at most 860 wide. For example, at width 1200 the padding is (1200 −
        // 860) / 2 = 170 on each side. A short landscape screen never gets this padding because
        // isTall is false.
        if (Width > 900 && isTall)
        {
            var horizontalPadding = (Width - 860) / 2;
            _mainGrid.Padding = new Thickness(horizontalPadding, 0);
        }
        else
        {
            _mainGrid.Padding = new Thickness(0);
        }
    }

    /// <summary>
    /// async void because it is an event handler, so an exception thrown by LoadAsync cannot be
    /// caught by whoever raised Loaded.
    /// </summary>
    private async void OnLoaded(object sender, EventArgs e)
    {
        // Removing before adding keeps each handler attached exactly once, whether this is the
        // first load (already attached in the constructor) or a reload after OnUnloaded detached
        // them.
        _vm.EditQuantityRequested -= OnEditQuantityRequested;
        _vm.EditQuantityRequested += OnEditQuantityRequested;
        SizeChanged -= OnSizeChanged;
        SizeChanged += OnSizeChanged;
        if (_initialLoadDone)
            return;
        // The flag is set before the settings and user check, so when that check returns early, a
        // later Loaded also returns at the flag and does not call LoadAsync.
        _initialLoadDone = true;
        if (App.Settings == null || App.LoggedInUser == null)
        {
            return;
        }

        await _vm.LoadAsync();
        // The layout is applied only after the load finishes, so the first orientation-specific
        // layout waits for the data. Until then the page shows the single-column defaults from
        // BuildUI.
        UpdateLayoutForOrientation();
    }

    private void BuildUI()
    {
        // Read once when the page is built: an OfflineId above zero gives an "Edit" header, and
        // zero or below gives "Create". A later change to OfflineId does not update the text.
        var headerText = _vm.OfflineId > 0
            ? $"Edit {Lang.Lexicon.GetConcept("TRANSFERORDER")}"
            : $"Create {Lang.Lexicon.GetConcept("TRANSFERORDER")}";

        var headerLabel = new Label
        {
            Text = headerText,
            FontSize = 24,
            FontAttributes = FontAttributes.Bold
        };
        headerLabel.SetAppThemeColor(Label.TextColorProperty,
            ZenColor.LabelText, ZenColor.LabelTextDark);

        _headerStack = new VerticalStackLayout
        {
            Padding = new Thickness(20, 20, 20, 10),
            Spacing = 4,
            Children =
            {
                headerLabel,
                new Label
                {
                    Text = "Add items and adjust quantities",
                    FontSize = 14,
                    TextColor = Colors.Gray
                }
            }
        };

        // Two input paths: choosing an entry in the combo box raises SelectionChanged, and a scan
        // or typed code raises BarcodeScanned. Both end in AddItemCommand.
        _searchComboBox = new ItemMasterComboBox();

        _searchComboBox.SelectionChanged += OnItemSelected;
        _searchComboBox.BarcodeScanned += OnBarcodeScanned;

        var searchContainer = new Grid
        {
            HorizontalOptions = LayoutOptions.Fill,
            Children = { _searchComboBox }
        };

        var countLabel = new Label
        {
            FontSize = 12,
            TextColor = Colors.Gray,
            Margin = new Thickness(20, 0, 20, 5)
        };
        // Binds through the view model's FilteredItems to its Count, so 3 rows show as "3 items".
        countLabel.SetBinding(Label.TextProperty, new Binding("FilteredItems.Count", stringFormat: "{0} items"));

        // The template factory is called for each card the list creates. SelectionMode None leaves
        // taps to each card's own gesture recognizer, and when 10 or fewer items remain below the
        // visible area, RemainingItemsThresholdReachedCommand is invoked.
        _itemsCollectionView = new CollectionView
        {
            ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical)
            {
                ItemSpacing = 12
            },
            SelectionMode = SelectionMode.None,
            EmptyView = CreateEmptyView(),
            ItemTemplate = new DataTemplate(CreateItemCard),
            Margin = new Thickness(20, 0, 20, 0),
            RemainingItemsThreshold = 10
        };

        // The list shows FilteredItems rather than a full item set, and the view model's
        // LoadMoreCommand handles requests for more rows.
        _itemsCollectionView.SetBinding(ItemsView.ItemsSourceProperty, "FilteredItems");
        _itemsCollectionView.SetBinding(ItemsView.RemainingItemsThresholdReachedCommandProperty, "LoadMoreCommand");

        var requiredByLabel = new Label
        {
            Text = "Required By:",
            FontSize = 14,
            VerticalOptions = LayoutOptions.Center
        };
        requiredByLabel.SetAppThemeColor(Label.TextColorProperty,
            ZenColor.LabelText, ZenColor.LabelTextDark);

        // MinimumDate is fixed to the date on which the page was built, so earlier dates cannot be
        // picked in the picker.
        _requiredByDatePicker = new DatePicker
        {
            MinimumDate = DateTime.Today,
            FontSize = 14,
            VerticalOptions = LayoutOptions.Center
        };
        _requiredByDatePicker.SetBinding(DatePicker.DateProperty, "RequiredByDate");
        _requiredByDatePicker.SetAppThemeColor(DatePicker.TextColorProperty,
            ZenColor.LabelText, ZenColor.LabelTextDark);

        // The time is bound to a separate RequiredByTime property, so the view model holds the
        // date and time of day apart.
        var timePicker = new TimePicker
        {
            FontSize = 14,
            VerticalOptions = LayoutOptions.Center
        };
        timePicker.SetBinding(TimePicker.TimeProperty, "RequiredByTime");
        timePicker.SetAppThemeColor(TimePicker.TextColorProperty,
            ZenColor.LabelText, ZenColor.LabelTextDark);

        var dateTimeStack = new HorizontalStackLayout
        {
            Spacing = 12,
            Margin = new Thickness(20, 0, 20, 10),
            Children =
            {
                requiredByLabel,
                _requiredByDatePicker,
                new Label
                {
                    Text = "at",
                    FontSize = 14,
                    VerticalOptions = LayoutOptions.Center,
                    TextColor = Colors.Gray
                },
                timePicker
            }
        };

        // Two-way by default for Entry.Text, so typed text goes straight into the view model's
        // Note.
        _note = new Entry
        {
            Placeholder = "Optional notes...",
            FontSize = 14,
            Margin = new Thickness(20, 0, 20, 10),
            HorizontalOptions = LayoutOptions.Fill
        };
        _note.SetBinding(Entry.TextProperty, "Note");
        _note.SetAppThemeColor(Entry.TextColorProperty,
            Colors.Black, Colors.White);

        var shadow = new Shadow
        {
            Opacity = 0.3f,
            Offset = new Point(0, 4),
            Radius = 8
        };
        shadow.SetAppThemeColor(Shadow.BrushProperty,
            Colors.Black, Colors.White);

        // MaximumWidthRequest with Center alignment keeps the button at most 400 wide on wide
        // screens. UpdateLayoutForOrientation later overwrites its margin and height.
        _saveButton = new EnhancedButton
        {
            Text = "Save Changes",
            FontAttributes = FontAttributes.Bold,
            FontSize = 16,
            BackgroundColor = ZenColor.SaveButtonBackground,
            TextColor = Colors.White,
            CornerRadius = 5,
            HeightRequest = 50,
            Margin = new Thickness(20, 10, 20, 20),
            MaximumWidthRequest = 400,
            HorizontalOptions = LayoutOptions.Center,
            Shadow = shadow
        };
        // IsEnabled is bound to IsNotBusy, so the button cannot be pressed while the view model
        // reports it is busy.
        _saveButton.SetBinding(Button.CommandProperty, "SaveOrderCommand");
        _saveButton.SetBinding(VisualElement.IsEnabledProperty, "IsNotBusy");

        // A dimmed layer with a spinner, placed above _mainGrid in rootGrid and shown only while
        // IsBusy is true.
        var loadingIndicator = new Grid
        {
            IsVisible = false,
            BackgroundColor = Colors.Black.WithAlpha(0.3f),
            Children =
            {
                new ActivityIndicator
                {
                    IsRunning = true,
                    Color = ZenColor.SaveButtonBackground,
                    HeightRequest = 48,
                    WidthRequest = 48,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                }
            }
        };
        loadingIndicator.SetBinding(VisualElement.IsVisibleProperty, "IsBusy");

        // Seven rows, one per child: header, search, count, list, date and time, note, save. Only
        // the list row is Star, so it takes the leftover height and scrolls while the other rows
        // keep their natural size.
        _mainGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto }
            },
            RowSpacing = 0
        };

        _mainGrid.Add(_headerStack, 0, 0);
        _mainGrid.Add(searchContainer, 0, 1);
        _mainGrid.Add(countLabel, 0, 2);
        _mainGrid.Add(_itemsCollectionView, 0, 3);
        _mainGrid.Add(dateTimeStack, 0, 4);
        _mainGrid.Add(_note, 0, 5);
        _mainGrid.Add(_saveButton, 0, 6);

        // Both children share the single cell, and the later child is drawn on top, so the loading
        // layer covers the whole form when visible.
        var rootGrid = new Grid
        {
            Children =
            {
                _mainGrid,
                loadingIndicator
            }
        };

        Content = rootGrid;
    }

    /// <summary>
    /// Shown by the list when FilteredItems has no rows: an icon label, a title and a hint that
    /// points to the search bar.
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
                    Text = "\ue179",
                    FontSize = 64,
                    HorizontalTextAlignment = TextAlignment.Center,
                    TextColor = Colors.Gray
                },
                new Label
                {
                    Text = "No Items Added",
                    FontSize = 20,
                    FontAttributes = FontAttributes.Bold,
                    HorizontalTextAlignment = TextAlignment.Center,
                    TextColor = Colors.Gray
                },
                new Label
                {
                    Text = "Use the search bar above to find and add items to this transfer order",
                    FontSize = 14,
                    HorizontalTextAlignment = TextAlignment.Center,
                    TextColor = Colors.LightGray,
                    MaxLines = 2
                }
            }
        };
    }

    /// <summary>
    /// Builds one card: a swipe view with a delete action, a bordered three-column grid showing
    /// image, text with stock chips, and the quantity badge. It also sets a tap recognizer that
    /// asks the view model to edit the quantity. All unsourced bindings inside resolve against the
    /// row.
    /// </summary>
    private View CreateItemCard()
    {
        var swipeView = new SwipeView();

        var deleteSwipeItem = new SwipeItemView
        {
            Content = new VerticalStackLayout
            {
                BackgroundColor = Colors.Red,
                VerticalOptions = LayoutOptions.Fill,
                HorizontalOptions = LayoutOptions.Fill,
                Padding = new Thickness(20, 20),
                Spacing = 4,
                Children =
                {
                    new Label
                    {
                        FontFamily = "GoogleIcons",
                        Text = "\ue872",
                        FontSize = 24,
                        TextColor = Colors.White,
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center
                    },
                    new Label
                    {
                        Text = "Delete",
                        FontSize = 12,
                        TextColor = Colors.White,
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center
                    }
                }
            }
        };

        // The card's context is a row, so the command must be taken from _vm explicitly, while the
        // parameter "." passes the row itself to RemoveItemCommand.
        deleteSwipeItem.SetBinding(SwipeItemView.CommandProperty,
            new Binding("RemoveItemCommand", source: _vm));
        deleteSwipeItem.SetBinding(SwipeItemView.CommandParameterProperty, ".");

        // The delete item is placed in RightItems, so it is revealed from the card's right edge.
        swipeView.RightItems = new SwipeItems { deleteSwipeItem };

        var shadow = new Shadow
        {
            Opacity = 0.15f,
            Offset = new Point(0, 2),
            Radius = 6
        };
        shadow.SetAppThemeColor(Shadow.BrushProperty,
            Colors.Black, Colors.White);

        // Background and stroke switch between light and dark values with the app theme, matching
        // the rest of the page.
        var border = new Border
        {
            StrokeThickness = 1,
            Padding = new Thickness(16),
            HorizontalOptions = LayoutOptions.Fill,
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Shadow = shadow
        };
        border.SetAppThemeColor(VisualElement.BackgroundColorProperty,
            Colors.White, Color.FromArgb("#1E1E1E"));
        border.SetAppThemeColor(Border.StrokeProperty,
            Color.FromArgb("#E0E0E0"), Color.FromArgb("#404040"));

        var tapGesture = new TapGestureRecognizer();
        // Taps anywhere on the card run the view model's EditQuantityCommand with the row. The
        // popup itself is opened by this page's OnEditQuantityRequested when the view model raises
        // EditQuantityRequested.
        tapGesture.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("EditQuantityCommand", source: _vm));
        tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");

        border.GestureRecognizers.Add(tapGesture);

        // Fixed 56-unit columns for the image and the quantity badge leave the middle Star column
        // for the text, which tail-truncates instead of pushing the badge off the card.
        var mainGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(56) },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = new GridLength(56) }
            },
            ColumnSpacing = 16,
            RowSpacing = 0
        };

        var imageBorder = new Border
        {
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            HeightRequest = 56,
            WidthRequest = 56,
            VerticalOptions = LayoutOptions.Center,
            Content = new Image
            {
                HeightRequest = 48,
                WidthRequest = 48,
                Aspect = Aspect.AspectFit,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            }
        };
        imageBorder.SetAppThemeColor(VisualElement.BackgroundColorProperty,
            Color.FromArgb("#F5F5F5"), Color.FromArgb("#2D2D2D"));

        ((Image)imageBorder.Content).SetBinding(Image.SourceProperty, "ItemImageSource");

        var skuLabel = new Label
        {
            FontAttributes = FontAttributes.Bold,
            FontSize = 16,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        skuLabel.SetAppThemeColor(Label.TextColorProperty,
            Color.FromArgb("#1A1A1A"), Colors.White);
        skuLabel.SetBinding(Label.TextProperty, "Sku");

        var descriptionLabel = new Label
        {
            FontSize = 13,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        descriptionLabel.SetAppThemeColor(Label.TextColorProperty,
            Color.FromArgb("#666666"), Color.FromArgb("#AAAAAA"));
        descriptionLabel.SetBinding(Label.TextProperty, "Description");

        // Two chips bound to the row's InStockDisplay and AvailableDisplay texts.
        var chipsStack = new HorizontalStackLayout
        {
            Spacing = 8,
            Children =
            {
                CreateStockChip("InStockDisplay"),
                CreateStockChip("AvailableDisplay")
            }
        };

        var infoStack = new VerticalStackLayout
        {
            Spacing = 4,
            VerticalOptions = LayoutOptions.Center,
            Children =
            {
                skuLabel,
                descriptionLabel,
                chipsStack
            }
        };

        // White on the save-button colour, bound to RequestedQuantity, so the badge updates when
        // the popup writes a new value to the row.
        var quantityLabel = new Label
        {
            FontSize = 18,
            FontAttributes = FontAttributes.Bold,
            TextColor = Colors.White,
            HorizontalTextAlignment = TextAlignment.Center
        };
        quantityLabel.SetBinding(Label.TextProperty, "RequestedQuantity");

        var tapToEditLabel = new Label
        {
            Text = "tap to edit",
            FontSize = 9,
            HorizontalTextAlignment = TextAlignment.Center
        };
        tapToEditLabel.SetAppThemeColor(Label.TextColorProperty,
            Color.FromArgb("#999999"), Color.FromArgb("#666666"));

        var quantityStack = new VerticalStackLayout
        {
            Spacing = 4,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            Children =
            {
                new Border
                {
                    BackgroundColor = ZenColor.SaveButtonBackground,
                    StrokeThickness = 0,
                    StrokeShape = new RoundRectangle { CornerRadius = 5 },
                    Padding = new Thickness(12, 8),
                    HorizontalOptions = LayoutOptions.Center,
                    Content = quantityLabel
                },

                tapToEditLabel
            }
        };

        mainGrid.Add(imageBorder, 0, 0);
        mainGrid.Add(infoStack, 1, 0);
        mainGrid.Add(quantityStack, 2, 0);

        border.Content = mainGrid;
        swipeView.Content = border;

        return swipeView;
    }

    /// <summary>
    /// Small truncating chip whose text is bound to the given property path on the row;
    /// MaximumWidthRequest caps it at 120 wide so two chips fit beside each other.
    /// </summary>
    private View CreateStockChip(string bindingPath)
    {
        var border = new Border
        {
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 4 },
            Padding = new Thickness(6, 2),
            MaximumWidthRequest = 120
        };
        border.SetAppThemeColor(VisualElement.BackgroundColorProperty,
            Color.FromArgb("#F0F0F0"), Color.FromArgb("#333333"));

        var label = new Label
        {
            FontSize = 10,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        label.SetAppThemeColor(Label.TextColorProperty,
            Color.FromArgb("#666666"), Color.FromArgb("#AAAAAA"));
        label.SetBinding(Label.TextProperty, bindingPath);

        border.Content = label;
        return border;
    }

    /// <summary>
    /// Only ItemMaster values reach AddItemCommand. Any other selection type, including null,
    /// returns at the pattern check.
    /// </summary>
    private void OnItemSelected(object sender, object item)
    {
        if (item is not ItemMaster master)
            return;
        if (item is null)
            return;
        _vm.AddItemCommand.Execute(master);
    }

    /// <summary>
    /// async void event handler. Typed barcodes resolve by their Id through App.ItemMasterLookup;
    /// other scans with non-blank raw text search App.ItemMasters by exact match. A blank,
    /// non-typed scan does nothing. When no item is found, an alert shows the raw value and the
    /// search text is cleared.
    /// </summary>
    private async void OnBarcodeScanned(object sender, BarcodeResult result)
    {
        if (result.IsTypedBarcode)
        {
            // When the combo box already holds a selection, the typed code is ignored here and
            // nothing is added by this handler.
            if (_searchComboBox.SelectedItem != null)
                return;

            // TryGetValue leaves item null on a missing key, which leads to the not-found alert
            // below.
            App.ItemMasterLookup.TryGetValue(result.Id!.Value, out var item);

            if (item == null)
            {
                await this.DisplayAlert("Not Found",
                    $"No item found for barcode: {result.RawValue}", "OK");
                _searchComboBox.Text = string.Empty;
                return;
            }

            _vm.AddItemCommand.Execute(item);
            return;
        }

        if (!string.IsNullOrWhiteSpace(result.RawValue))
        {
            // If App.ItemMasters is null, the null-conditional yields null, so that case also
            // shows the not-found alert. FirstOrDefault takes the first exact match in list order.
            var item = App.ItemMasters?.FirstOrDefault(im => im.MatchesExact(result.RawValue));
            if (item != null)
            {
                _vm.AddItemCommand.Execute(item);
            }
            else
            {
                await this.DisplayAlert("Not Found",
                    $"No item found for barcode: {result.RawValue}", "OK");
                _searchComboBox.Text = string.Empty;
            }
        }
    }

    /// <summary>
    /// async void so it can await the popup from an event handler. The row is the one passed as
    /// EditQuantityCommand's parameter.
    /// </summary>
    private async void OnEditQuantityRequested(object sender, RequestTransferOrderDetailsRowVm item)
    {
        await ShowQuantityEditor(item);
    }

    private async Task ShowQuantityEditor(RequestTransferOrderDetailsRowVm item)
    {
        var modalPage = CreateQuantityEditorPopup(item);

        // PushModalAsync completes once the popup is shown, not when it closes, so the page is
        // disabled only during the push. This blocks a second tap from stacking another popup, and
        // finally re-enables the page even if the push throws.
        IsEnabled = false;
        try
        {
            await Navigation.PushModalAsync(modalPage);
        }
        finally
        {
            IsEnabled = true;
        }
    }

    /// <summary>
    /// Builds a full-screen modal with a half-transparent backdrop and a centred card. Cancel, Save
    /// and tapping the backdrop each disable the page before popping, so repeated taps do not queue
    /// more than one PopModalAsync. Only Save changes the row.
    /// </summary>
    private ContentPage CreateQuantityEditorPopup(RequestTransferOrderDetailsRowVm item)
    {
        var page = new ContentPage
        {
            BackgroundColor = Colors.Black.WithAlpha(0.5f)
        };

        var shadow = new Shadow
        {
            Opacity = 0.3f,
            Offset = new Point(0, 8),
            Radius = 16
        };
        shadow.SetAppThemeColor(Shadow.BrushProperty,
            Colors.Black, Colors.White);

        var border = new Border
        {
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 16 },
            Padding = new Thickness(24),
            MaximumWidthRequest = 320,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Shadow = shadow
        };
        border.SetAppThemeColor(VisualElement.BackgroundColorProperty,
            Colors.White, Color.FromArgb("#2D2D2D"));

        var titleLabel = new Label
        {
            Text = "Adjust Quantity",
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            HorizontalTextAlignment = TextAlignment.Center
        };
        titleLabel.SetAppThemeColor(Label.TextColorProperty,
            Colors.Black, Colors.White);

        // Starts at the row's current quantity and allows whole numbers from 0 to 1000000; F0
        // shows the value without decimals.
        var stepper = new EntryStepper
        {
            Minimum = 0,
            Maximum = 1000000,
            Step = 1,
            Value = item.RequestedQuantity,
            IsInteger = true,
            Format = "F0",
            ButtonWidth = 60,
            ButtonHeight = 50,
            EntryWidth =100,
            HorizontalOptions = LayoutOptions.Center
        };

        var cancelButton = new EnhancedButton
        {
            Text = "Cancel",
            BackgroundColor = ZenColor.CancelButtonBackground,
            TextColor = Colors.Black,
            CornerRadius = 8,
            HeightRequest = 44
        };
        // Closes without touching the row, so the previous quantity stays.
        cancelButton.Clicked += async (s, e) =>
        {
            page.IsEnabled = false;
            await Navigation.PopModalAsync();
        };

        var saveButton = new EnhancedButton
        {
            Text = "Save",
            BackgroundColor = ZenColor.SaveButtonBackground,
            TextColor = Colors.White,
            CornerRadius = 8,
            HeightRequest = 44
        };
        saveButton.Clicked += async (s, e) =>
        {
            page.IsEnabled = false;
            // The stepper's double value is cast to int before the pop, so the row already holds
            // the new quantity when the list is seen again.
            item.RequestedQuantity = (int)stepper.Value;
            await Navigation.PopModalAsync();
            // Called after the modal is gone so the view model can rebuild FilteredItems with the
            // changed row.
            _vm.FilterItems();
        };

        var buttonsGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star }
            },
            ColumnSpacing = 12
        };
        buttonsGrid.Add(cancelButton, 0, 0);
        buttonsGrid.Add(saveButton, 1, 0);

        var stack = new VerticalStackLayout
        {
            Spacing = 16,
            Children =
            {
                titleLabel,

                new Label
                {
                    Text = item.Sku ?? "",
                    FontSize = 14,
                    TextColor = Colors.Gray,
                    HorizontalTextAlignment = TextAlignment.Center
                },

                stepper,

                new Label
                {
                    Text = $"Available at origin: {item.StockAvailableAtWarehouse}",
                    FontSize = 12,
                    TextColor = Colors.Gray,
                    HorizontalTextAlignment = TextAlignment.Center
                },

                buttonsGrid
            }
        };

        border.Content = stack;
        // The card is the overlay's only child, so the overlay fills the page and its tap
        // recognizer acts as tap-outside-to-dismiss.
        var overlay = new Grid
        {
            Children = { border }
        };

        var tapGesture = new TapGestureRecognizer();
        // Dismisses like Cancel, without saving. Disabling the page and the overlay first stops a
        // second tap from calling PopModalAsync again.
        tapGesture.Tapped += async (s, e) =>
        {
            page.IsEnabled = false;
            overlay.IsEnabled = false;
            await Navigation.PopModalAsync();
        };
        overlay.GestureRecognizers.Add(tapGesture);

        page.Content = overlay;
        return page;
    }
}
