/*
 * Builds, in code, a MAUI page for counting stock at one location: a header with the location
 * name, progress text and an auto-fill button, an item search box that also takes barcodes, a list
 * of row cards, and Save Draft and Complete Count buttons bound to view model commands. A pick in
 * the search box, a scanned barcode or a card tap each lead to one of two modal popups. One is a
 * count editor that writes Found and Damaged back into an existing row. The other is an add form
 * that builds a new unexpected row and hands it to the view model. A single _isEditingItem flag is
 * shared by all three entry points so that one event cannot push a popup while another is being
 * pushed. View model data is loaded at most once, on the first Loaded event.
 */
using Core.Data;
using Core.Elements;
using Core.SimpleViews.CycleCount.Models;
using Core.Views;
using Core.Views.Elements.DataLists.Cells;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace Core.SimpleViews.CycleCount
{
    /// <summary>
    /// Page for counting the rows of one cycle count. It changes CycleCountItemViewModel and its
    /// row objects directly, and binds the rest of its UI to them by property name.
    /// </summary>
    public class CycleCountItemPage : ContentPage
    {
        /// <summary>
        /// View model given by the caller and set as BindingContext. Every page-level binding
        /// outside the row cards resolves its path against it.
        /// </summary>
        private readonly CycleCountItemViewModel _vm;
        /// <summary>
        /// List of row cards. Its ItemsSource is bound to FilteredItems, while the handlers on this
        /// page search and change _vm.Items.
        /// </summary>
        private CollectionView _itemsCollectionView;
        /// <summary>
        /// Search box created in BuildUI. It feeds OnItemMasterSelected and OnBarcodeScanned, and
        /// is emptied after each pick so the next entry starts blank.
        /// </summary>
        private MVVMComboBox _searchComboBox;
        private ZenObservableCollection<ComboBoxListData> _allItems;
        /// <summary>
        /// Makes OnLoaded call LoadAsync at most once per page instance, even though Loaded fires
        /// again when the page is shown after an unload.
        /// </summary>
        private bool _initialLoadDone = false;
        /// <summary>
        /// Shared guard for OnItemMasterSelected, OnBarcodeScanned and OnEditItemRequested. While
        /// it is true, each of them returns at once, so two events arriving together cannot each
        /// push a popup. It is cleared when the modal push finishes, not when the popup closes.
        /// </summary>
        private bool _isEditingItem = false;
        /// <summary>
        /// Holds the header, search box, list and bottom buttons; the busy overlay sits beside it
        /// in a separate root grid.
        /// </summary>
        private Grid _mainGrid;

        /// <summary>
        /// Wires the view model, toolbar, theme colours and layout. BuildUI runs here, before any
        /// lifecycle event, so _searchComboBox already exists when OnAppearing focuses it.
        /// </summary>
        public CycleCountItemPage(CycleCountItemViewModel vm)
        {
            _vm = vm;
            BindingContext = _vm;

            var settingsToolBarMenu = new SettingsToolBarMenu();
            // Adds the shared settings toolbar to this page, with deletion turned off and the gear
            // icon shown.
            settingsToolBarMenu.AddSettingsToolBar(this, isDeleteable: false, showGearIcon: true);

            Title = "Count Items";

            this.SetAppThemeColor(BackgroundColorProperty,
                ZenColor.PageBackground,       // Light
                ZenColor.PageBackgroundDark);  // Dark

            // Subscribed here and removed in OnUnloaded. If the page is loaded again after an
            // unload, OnLoaded subscribes it again.
            _vm.EditItemRequested += OnEditItemRequested;

            BuildUI();

            // The Loaded and Unloaded pair keeps the EditItemRequested subscription in step with
            // the page being in the visual tree.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Removes the handler so the view model no longer calls into this page while it is
        /// unloaded.
        /// </summary>
        private void OnUnloaded(object sender, EventArgs e)
        {
            _vm.EditItemRequested -= OnEditItemRequested;
        }

        private async void OnLoaded(object sender, EventArgs e)
        {
            // Removing before adding leaves exactly one subscription either way. On the first load
            // the constructor has already subscribed, and after an unload none is left.
            _vm.EditItemRequested -= OnEditItemRequested;
            _vm.EditItemRequested += OnEditItemRequested;

            // Loads after the first only re-attach the handler above.
            if (_initialLoadDone)
                return;

            // Set before the settings check, so if App.Settings or App.LoggedInUser is null at the
            // first load, later loads of this instance do not retry LoadAsync.
            _initialLoadDone = true;

            if (App.Settings == null || App.LoggedInUser == null)
                return;

            await _vm.LoadAsync();
        }

        /// <summary>
        /// Puts the cursor in the search box each time the page appears, so the next typed or
        /// scanned value goes straight to it.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            _searchComboBox.SetEntryFocus();
        }

        /// <summary>
        /// Builds the whole view tree once. Most labels and buttons bind by property name against
        /// _vm, so the page keeps no counts of its own. Row cards come from CreateItemCard and the
        /// empty state from CreateEmptyView.
        /// </summary>
        private void BuildUI()
        {
            // ===== TOP SECTION =====
            var locationLabel = new Label
            {
                FontSize = 24,
                FontAttributes = FontAttributes.Bold
            };
            locationLabel.SetAppThemeColor(Label.TextColorProperty,
                                     ZenColor.LabelText,       // Light
                                     ZenColor.LabelTextDark);
            // Bound by a path string, so a renamed view model property leaves the label blank at
            // run time rather than failing to compile.
            locationLabel.SetBinding(Label.TextProperty, "LocationName");

            var autoFillBtn = new EnhancedButton
            {
                Text = "Auto Fill Count",
                BackgroundColor = ZenColor.ZenCharcoalGray,
                TextColor = Colors.White,
                CornerRadius = 8,
                HeightRequest = 44
            };
            // Copies each expected row's Expected value into Found. It asks for confirmation
            // first, but only when some expected row already has a count.
            autoFillBtn.Clicked += async (s, e) =>
            {
                // Rows with IsUnexpected are ignored here and in the fill below; rows added by
                // this page get Expected 0. A Found of 0 counts as not entered. Example: rows
                // Expected 5/Found 0 and Expected 3/Found 2 trigger the prompt because of the
                // second row. If both had Found 0, the fill would run without asking.
                var hasManualEntries = _vm.Items.Any(i => !i.IsUnexpected && i.Found > 0);
                if (hasManualEntries)
                {
                    var result = await DisplayAlert(
                        "Overwrite Counts",
                        "This will overwrite all manually entered counts with the expected values. Continue?",
                        "Yes", "Cancel");
                    // Cancel leaves every count as it was.
                    if (!result) return;
                }

                // Writes straight into the row objects in Items, and the cards show the change
                // through their bindings on those rows. After a confirmed fill, the example rows
                // hold Found 5 and 3, and their Damaged values are untouched.
                foreach (var item in _vm.Items)
                {
                    if (!item.IsUnexpected)
                        item.Found = item.Expected;
                }
            };

            // Two equal star columns give half the header width each to the location name and the
            // button.
            var headerGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star) 
                }
            };

            headerGrid.Add(locationLabel, 0, 0);
            headerGrid.Add(autoFillBtn, 1, 0);

            var progressLabel = new Label
            {
                FontSize = 14,
                TextColor = Colors.Gray
            };
            progressLabel.SetBinding(Label.TextProperty, "ProgressDisplay");

            var topSection = new VerticalStackLayout
            {
                Padding = new Thickness(20, 20, 20, 10),
                Spacing = 8,
                Children =
                {
                    headerGrid,
                    progressLabel
                }
            };

            // ===== ITEM MASTER SEARCH COMBOBOX =====
            _searchComboBox = new Classes.ItemMasterComboBox();
            // A pick from the list arrives through SelectionChanged and barcode text through
            // BarcodeScanned. Both handlers go through the _isEditingItem guard.
            _searchComboBox.SelectionChanged += OnItemMasterSelected;
            _searchComboBox.BarcodeScanned += OnBarcodeScanned;

            // ===== COLLECTION VIEW =====
            _itemsCollectionView = new CollectionView
            {
                ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical)
                {
                    ItemSpacing = 12
                },
                SelectionMode = SelectionMode.None,
                EmptyView = CreateEmptyView(),
                ItemTemplate = new DataTemplate(CreateItemCard),
                Margin = new Thickness(20, 0)
            };

            // Shows FilteredItems, whereas matching and auto-fill on this page work on Items.
            _itemsCollectionView.SetBinding(ItemsView.ItemsSourceProperty, "FilteredItems");

            // ===== BOTTOM BUTTONS =====
            var bottomButtons = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star }
                },
                ColumnSpacing = 12,
                Margin = new Thickness(20, 10, 20, 20)
            };

            var draftBtn = new EnhancedButton
            {
                Text = "Save Draft",
                BackgroundColor = ZenColor.CancelButtonBackground,
                TextColor = Colors.Black,
                CornerRadius = 5,
                HeightRequest = 50
            };
            // Both bottom buttons run view model commands, and IsNotBusy disables them while the
            // view model reports work in progress.
            draftBtn.SetBinding(Button.CommandProperty, "SaveDraftCommand");
            draftBtn.SetBinding(VisualElement.IsEnabledProperty, "IsNotBusy");

            var completeBtn = new EnhancedButton
            {
                Text = "Complete Count",
                BackgroundColor = ZenColor.SaveButtonBackground,
                TextColor = Colors.White,
                CornerRadius = 5,
                HeightRequest = 50
            };
            completeBtn.SetBinding(Button.CommandProperty, "CompleteCountCommand");
            completeBtn.SetBinding(VisualElement.IsEnabledProperty, "IsNotBusy");

            bottomButtons.Add(draftBtn, 0, 0);
            bottomButtons.Add(completeBtn, 1, 0);

            // ===== BUSY INDICATOR =====
            var busyOverlay = new Grid
            {
                IsVisible = false,
                BackgroundColor = Colors.Black.WithAlpha(0.3f)
            };

            var busy = new ActivityIndicator
            {
                IsRunning = true,
                Color = ZenColor.SaveButtonBackground,
                HeightRequest = 48,
                WidthRequest = 48,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            busyOverlay.Children.Add(busy);
            // Becomes visible with IsBusy, showing a dimmed layer with a spinner.
            busyOverlay.SetBinding(VisualElement.IsVisibleProperty, "IsBusy");

            // ===== MAIN GRID =====
            _mainGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = GridLength.Auto }
                },
                RowSpacing = 0
            };

            // Rows 0, 1 and 3 size to their content and row 2 takes what is left, so only the card
            // list grows or shrinks with the screen.
            _mainGrid.Add(topSection, 0, 0);
            _mainGrid.Add(_searchComboBox, 0, 1);
            _mainGrid.Add(_itemsCollectionView, 0, 2);
            _mainGrid.Add(bottomButtons, 0, 3);

            // Both children share rootGrid's single cell; busyOverlay is added second, so it is
            // drawn on top of _mainGrid.
            var rootGrid = new Grid
            {
                Children =
                {
                    _mainGrid,
                    busyOverlay
                }
            };

            Content = rootGrid;
        }

        /// <summary>
        /// Handles a pick from the search box. An item with perishable, tracklot or serialized set
        /// to 1 goes to the add form. Any other item opens the count editor when Items has a row
        /// for it, and goes to the add form as unexpected when it does not.
        /// </summary>
        private async void OnItemMasterSelected(object? sender, object? selectedItem)
        {
            if (_isEditingItem)
                return;

            _isEditingItem = true;

            try
            {
                // A null selection, or any object that is not an ItemMaster, ends here and shows
                // nothing.
                if (selectedItem is not ItemMaster itemMaster)
                {
                    _isEditingItem = false;
                    return;
                }

                // Clears the box before the popup opens, so it is empty when the user returns. If
                // this raises SelectionChanged again, the flag set above makes that call return
                // early.
                _searchComboBox.SelectedItem = null;
                _searchComboBox.Text = string.Empty;

                // Tracked items take the add form even when a row with the same id exists, because
                // only that form collects serial, lot and expiry.
                if (itemMaster.perishable == 1 || itemMaster.tracklot == 1 || itemMaster.serialized == 1)
                {
                    await ShowAddUnexpectedItemDialog(itemMaster);
                    // The finally block still clears the flag on this early return.
                    return;
                }
                    

                // Matches IMasterId against imasterid and takes the first hit. An unexpected row
                // added earlier for the same untracked item is found here and opened in the
                // editor.
                var matchingRow = _vm.Items.FirstOrDefault(i => i.IMasterId == itemMaster.imasterid);
                if (matchingRow != null)
                {
                    await ShowCountEditor(matchingRow);
                }
                else
                {
                    await ShowAddUnexpectedItemDialog(itemMaster);
                }
            }
            finally
            {
                _isEditingItem = false;
            }
        }

        /// <summary>
        /// Handles a barcode from the search box. A typed barcode carries an item id that is looked
        /// up in App.ItemMasterLookup. Any other barcode is matched on its raw text with each
        /// item's MatchesExact. Both paths then route the item the same way as
        /// OnItemMasterSelected.
        /// </summary>
        private async void OnBarcodeScanned(object? sender, BarcodeResult result)
        {
            if (_isEditingItem)
                return;

            _isEditingItem = true;

            // Handle typed barcodes
            if (result.IsTypedBarcode)
            {
                // A null Id is looked up under -1. When nothing matches, itemMaster stays null and
                // the Not Found alert below is shown.
                App.ItemMasterLookup.TryGetValue(result.Id ?? -1, out var itemMaster); 

                if (itemMaster == null)
                {
                    await DisplayAlert("Not Found", $"No item found for barcode: {result.RawValue}", "OK");
                    _searchComboBox.Text = string.Empty;
                    // This early return skips the shared reset at the end of the method, so the
                    // text and flag are reset here.
                    _isEditingItem = false;
                    return;
                }

                // Check if item is in our cycle count list
                var matchingRow = _vm.Items.FirstOrDefault(i => i.IMasterId == itemMaster.imasterid);
                // Here the row check comes before the tracked check, but the outcome matches
                // OnItemMasterSelected. Tracked items reach the add form either way, and untracked
                // ones reach the editor only when a row exists.
                if (matchingRow != null)
                {
                    // Check if this item type needs unexpected item process
                    if (itemMaster.perishable == 1 || itemMaster.tracklot == 1 || itemMaster.serialized == 1)
                    {
                        await ShowAddUnexpectedItemDialog(itemMaster);
                    }
                    else
                    {
                        await ShowCountEditor(matchingRow);
                    }
                }
                else
                {
                    // Not in cycle count list but exists in master - show add unexpected item dialog
                    await ShowAddUnexpectedItemDialog(itemMaster);
                }
            }


            // Handle barcode match
            if (!result.IsTypedBarcode && !string.IsNullOrWhiteSpace(result.RawValue))
            {
                // Walks App.ItemMasters for the first item whose MatchesExact accepts the raw
                // text. Typed barcodes never reach this branch.
                var itemByText = App.ItemMasters
                    .FirstOrDefault(i => i.MatchesExact(result.RawValue));

                if (itemByText != null)
                {
                    // Cleared before any popup, so the box is empty when the user comes back.
                    _searchComboBox.SelectedItem = null;
                    _searchComboBox.Text = string.Empty;

                    if (itemByText.perishable == 1 || itemByText.tracklot == 1 || itemByText.serialized == 1)
                    {
                        await ShowAddUnexpectedItemDialog(itemByText);
                    }
                    else
                    {
                        var matchingRow = _vm.Items.FirstOrDefault(i => i.IMasterId == itemByText.imasterid);
                        if (matchingRow != null)
                        {
                            await ShowCountEditor(matchingRow);
                        }
                        else
                        {
                            await ShowAddUnexpectedItemDialog(itemByText);
                        }
                    }
                }
                else if (_searchComboBox.SelectedItem == null)
                {
                    // Reached only when no item matches and nothing is selected in the box. The
                    // box is then cleared and focused again for another try. If an item is
                    // selected, no alert is shown.
                    await DisplayAlert("Not Found", $"No item found for barcode: {result.RawValue}", "OK");
                    _searchComboBox.Text = string.Empty;
                    _searchComboBox.SetEntryFocus();
                }
            }

            // Shared end of both paths: the box is emptied and the guard cleared once any popup
            // push has finished.
            _searchComboBox.Text = string.Empty;
            _isEditingItem = false;
        }

        /// <summary>
        /// Shown by the CollectionView when its items source has no items: a gray icon above a No
        /// Items label.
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
                        Text = "\ue179", // inventory_2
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
        /// Template factory called for each row card. The card's BindingContext is a
        /// CycleCountItemRowVm, so its plain path bindings resolve against that row, not against
        /// _vm. Layout, left to right: image, text column, count box.
        /// </summary>
        private View CreateItemCard()
        {
            var card = new Border
            {
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 12 },
                Padding = new Thickness(16),
                HorizontalOptions = LayoutOptions.Fill
            };

            card.SetAppThemeColor(
                VisualElement.BackgroundColorProperty,          
                    Colors.White,                                       // light background
                    Color.FromArgb("#2D2D2D"));   

            // Tap gesture for editing
            var tapGesture = new TapGestureRecognizer();
            // EditItemCommand is defined on the page view model, so this binding names _vm as its
            // source. The parameter binding "." passes the tapped row itself.
            tapGesture.SetBinding(TapGestureRecognizer.CommandProperty,
                new Binding("EditItemCommand", source: _vm));
            tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty,
                new Binding("."));
            card.GestureRecognizers.Add(tapGesture);

            // Fixed side columns of 56 and 70 leave all remaining width to the star middle column,
            // whose labels truncate long text.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(56) },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = new GridLength(70) }
                },
                ColumnSpacing = 12
            };

            // Image with background
            var imageBackground = new Border
            {
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 8 },
                HeightRequest = 56,
                WidthRequest = 56,
                VerticalOptions = LayoutOptions.Center
            };
            imageBackground.SetAppThemeColor(
                VisualElement.BackgroundColorProperty,          
                Color.FromArgb("#F5F5F5"),  // Light
                Color.FromArgb("#2D2D2D"));                  // Dark

            var image = new Microsoft.Maui.Controls.Image
            {
                HeightRequest = 48,
                WidthRequest = 48,
                Aspect = Aspect.AspectFit,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };
            image.SetBinding(Microsoft.Maui.Controls.Image.SourceProperty, "ItemImageSource");
            imageBackground.Content = image;

            // Middle content
            var middleStack = new VerticalStackLayout
            {
                Spacing = 2,
                VerticalOptions = LayoutOptions.Center
            };

            var skuLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 15,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            skuLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            skuLabel.SetBinding(Label.TextProperty, "Sku");

            var descLabel = new Label
            {
                FontSize = 12,
                TextColor = Colors.Gray,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1
            };
            descLabel.SetBinding(Label.TextProperty, "Description");

            var expectedLabel = new Label
            {
                FontSize = 12
            };
            expectedLabel.SetAppThemeColor(Label.TextColorProperty, Colors.DimGray, Colors.LightGray);
            expectedLabel.SetBinding(Label.TextProperty, "ExpectedDisplay");

            // Column direction stacks the chips one under another below the expected line.
            var chipsContainer = new FlexLayout
            {
                Wrap = FlexWrap.Wrap,
                Direction = FlexDirection.Column,
                AlignItems = FlexAlignItems.Start,
                JustifyContent = FlexJustify.Start
            };

            // Add all chips into the FlexLayout
            chipsContainer.Add(CreateInfoChip("LotDisplay"));
            chipsContainer.Add(CreateInfoChip("SerialDisplay"));
            chipsContainer.Add(CreateInfoChip("ExpirationDisplay"));
            chipsContainer.Add(CreateInfoChip("ParLevelDisplay"));


            middleStack.Add(skuLabel);
            middleStack.Add(descLabel);
            middleStack.Add(expectedLabel);
            middleStack.Add(chipsContainer);

            // Right count box
            var countStack = new VerticalStackLayout
            {
                Spacing = 4,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };

            var foundBox = new Border
            {
                BackgroundColor = ZenColor.SaveButtonBackground,
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 8 },
                Padding = new Thickness(12, 8),
                HorizontalOptions = LayoutOptions.Center
            };

            var foundLabel = new Label
            {
                FontSize = 18,
                FontAttributes = FontAttributes.Bold,
                TextColor = Colors.White,
                HorizontalTextAlignment = TextAlignment.Center
            };
            foundLabel.SetBinding(Label.TextProperty, "FoundDisplay");
            foundBox.Content = foundLabel;

            var varianceLabel = new Label
            {
                FontSize = 10,
                HorizontalTextAlignment = TextAlignment.Center
            };
            // VarianceDisplay and VarianceColor both come from the row, so the text and its colour
            // follow the row's values.
            varianceLabel.SetBinding(Label.TextProperty, "VarianceDisplay");
            varianceLabel.SetBinding(Label.TextColorProperty, "VarianceColor");

            countStack.Add(foundBox);
            countStack.Add(varianceLabel);

            grid.Add(imageBackground, 0, 0);
            grid.Add(middleStack, 1, 0);
            grid.Add(countStack, 2, 0);

            card.Content = grid;
            return card;
        }

        /// <summary>
        /// Builds a small tag for one row property. The same path sets the tag's text and, through
        /// StringNotEmptyConverter, whether it is visible.
        /// </summary>
        private View CreateInfoChip(string bindingPath)
        {
            var chip = new Border
            {
                StrokeThickness = 0
            };
            chip.StrokeShape = new RoundRectangle { CornerRadius = 4 };
            chip.Padding = new Thickness(6, 2);
            chip.Margin = new Thickness(0, 0, 6, 4);

            chip.SetAppThemeColor(
                VisualElement.BackgroundColorProperty,          
                    Color.FromArgb("#E8E8E8"),  // Light
                    Color.FromArgb("#404040"));                  // Dark

            // Visibility based on value
            chip.SetBinding(VisualElement.IsVisibleProperty, bindingPath, converter: new StringNotEmptyConverter());

            var label = new Label
            {
                FontSize = 10
            };
            label.SetAppThemeColor(Label.TextColorProperty, 
                                    Colors.DimGray,       // Light
                                    Colors.LightGray);
            label.SetBinding(Label.TextProperty, bindingPath);

            chip.Content = label;
            return chip;
        }

        /// <summary>
        /// Runs when the view model raises EditItemRequested with a row, and opens the count editor
        /// under the same guard as the search handlers. Unlike search picks, this path opens the
        /// editor for tracked items too.
        /// </summary>
        private async void OnEditItemRequested(object? sender, CycleCountItemRowVm item)
        {
            if (_isEditingItem)
                return;

            _isEditingItem = true;

            try
            {
                await ShowCountEditor(item);
            }
            finally
            {
                _isEditingItem = false;
            }
        }

        /// <summary>
        /// PushModalAsync completes once the popup is shown, not when it closes. Edited values
        /// reach the row through the popup's Save handler, not through this await.
        /// </summary>
        private async Task ShowCountEditor(CycleCountItemRowVm item)
        {
            var popup = CreateCountEditorPopup(item);
            await Navigation.PushModalAsync(popup);
        }

        /// <summary>
        /// Builds a modal page with a half-transparent black background and a centred card at most
        /// 350 wide. The Found and Damaged steppers start from the row's current values, and only
        /// Save writes them back.
        /// </summary>
        private ContentPage CreateCountEditorPopup(CycleCountItemRowVm item)
        {
            var page = new ContentPage
            {
                BackgroundColor = Colors.Black.WithAlpha(0.5f)
            };

            var container = new Border
            {
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 16 },
                Padding = new Thickness(24),
                MaximumWidthRequest = 350,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };

            container.SetAppThemeColor(
                VisualElement.BackgroundColorProperty,          
                    Colors.White,                                       // light background
                    Color.FromArgb("#2D2D2D"));   

            var stack = new VerticalStackLayout
            {
                Spacing = 16
            };

            var titleLabel = new Label
            {
                Text = "Count Item",
                FontSize = 20,
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Center
            };
            titleLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);

            var skuLabel = new Label
            {
                Text = item.Sku,
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Center
            };
            skuLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);

            // Plain text built when the popup is created, not bound, so it shows Expected as it
            // was at that moment.
            var expectedLabel = new Label
            {
                Text = $"Expected: {item.Expected}",
                FontSize = 14,
                TextColor = Colors.Gray,
                HorizontalTextAlignment = TextAlignment.Center
            };

            // Found stepper
            var foundLabel = new Label
            {
                Text = "Found:",
                FontSize = 14
            };
            foundLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);

            // Whole numbers from 0 to 1,000,000 in steps of 1; Format F0 shows no decimals.
            var foundStepper = new Views.Elements.EntryStepper
            {
                Minimum = 0,
                Maximum = 1000000,
                Step = 1,
                Value = item.Found,
                IsInteger = true,
                Format = "F0",
                ButtonWidth = 50,
                ButtonHeight = 44,
                EntryWidth = 80,
                HorizontalOptions = LayoutOptions.Center
            };

            var damagedLabel = new Label
            {
                Text = "Damaged:",
                FontSize = 14
            };
            damagedLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);

            var damagedStepper = new Views.Elements.EntryStepper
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
            // Buttons
            var doneGrid = new Grid
            {
                ColumnDefinitions =
        {
            new ColumnDefinition { Width = GridLength.Star },
            new ColumnDefinition { Width = GridLength.Star }
        },
                ColumnSpacing = 12
            };

            var cancelBtn = new EnhancedButton
            {
                Text = "Cancel",
                BackgroundColor = ZenColor.CancelButtonBackground,
                TextColor = Colors.Black,
                CornerRadius = 8,
                HeightRequest = 44
            };
            cancelBtn.Clicked += async (s, e) =>
            {
                // Disabling the page first blocks further taps on the popup while the pop runs.
                page.IsEnabled = false;
                await Navigation.PopModalAsync();
            };

            var saveBtn = new EnhancedButton
            {
                Text = "Save",
                BackgroundColor = ZenColor.SaveButtonBackground,
                TextColor = Colors.White,
                CornerRadius = 8,
                HeightRequest = 44
            };
            // Reads both steppers only after they lose focus, writes the values cast to int
            // straight into the row, and closes. Example: a Found stepper showing 7 sets
            // item.Found to 7. Cancel leaves Found and Damaged as they were.
            saveBtn.Clicked += async (s, e) =>
            {
                page.IsEnabled = false;

                // Explicitly unfocus the entry before reading its value
                await Task.WhenAll(foundStepper.UnfocusEntry(), damagedStepper.UnfocusEntry());

                item.Found = (int)foundStepper.Value;
                item.Damaged = (int)damagedStepper.Value;
                await Navigation.PopModalAsync();
            };

            doneGrid.Add(cancelBtn, 0, 0);
            doneGrid.Add(saveBtn, 1, 0);

            stack.Add(titleLabel);
            stack.Add(skuLabel);
            stack.Add(expectedLabel);
            stack.Add(foundLabel);
            stack.Add(foundStepper);
            stack.Add(damagedLabel);
            stack.Add(damagedStepper);
            stack.Add(doneGrid);

            container.Content = stack;

            page.Content = new Grid
            {
                Children = { container }
            };

            return page;
        }

        private async Task ShowAddUnexpectedItemDialog(ItemMaster itemMaster)
        {
            var popup = CreateUnexpectedItemPopup(itemMaster);
            await Navigation.PushModalAsync(popup);
        }

        /// <summary>
        /// Builds the add form for an item outside the expected list, or for a tracked item picked
        /// by search or barcode. Serial, lot and expiry inputs are created only when the matching
        /// flag is 1, and their locals stay null otherwise; the Add handler reads them with ?. for
        /// that reason.
        /// </summary>
        private ContentPage CreateUnexpectedItemPopup(ItemMaster itemMaster)
        {
            var page = new ContentPage
            {
                BackgroundColor = Colors.Black.WithAlpha(0.5f)
            };

            // Lets the form scroll when the optional fields make it taller than the screen.
            var scrollView = new ScrollView
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };

            var container = new Border
            {
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 16 },
                Padding = new Thickness(24),
                MaximumWidthRequest = 380,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            container.SetAppThemeColor(
                VisualElement.BackgroundColorProperty,            
                    Colors.White,
                    Color.FromArgb("#2D2D2D"));

            var stack = new VerticalStackLayout
            {
                Spacing = 12
            };

            var titleLabel = new Label
            {
                Text = "Add Unexpected Item",
                FontSize = 20,
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Center
            };
            titleLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);

            var skuLabel = new Label
            {
                Text = itemMaster.imastersku,
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Center
            };
            skuLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);

            var descLabel = new Label
            {
                Text = itemMaster.imasterdesc,
                FontSize = 12,
                TextColor = Colors.Gray,
                HorizontalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.WordWrap
            };

            stack.Add(titleLabel);
            stack.Add(skuLabel);
            stack.Add(descLabel);

            // Serial number entry - shown only if serialized
            Entry? serialEntry = null;
            // The serial field appears only when serialized is 1; for other items serialEntry
            // stays null.
            if (itemMaster.serialized == 1)
            {
                var serialLabel = new Label
                {
                    Text = "Serial Number:",
                    FontSize = 14
                };
                serialLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);

                serialEntry = new Entry
                {
                    Placeholder = "Enter serial number...",
                    HeightRequest = 44
                };
                serialEntry.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);
                serialEntry.SetAppThemeColor(
                    VisualElement.BackgroundColorProperty,            
                    ZenColor.EntryBackground,
                    ZenColor.EntryBackgroundDark);

                stack.Add(serialLabel);
                stack.Add(serialEntry);
            }

            // Lot number entry - shown only if tracked
            Entry? lotEntry = null;
            // The lot field appears only when tracklot is 1; otherwise lotEntry stays null and the
            // new row's LotNumber becomes an empty string.
            if (itemMaster.tracklot == 1)
            {
                var lotLabel = new Label
                {
                    Text = "Lot Number:",
                    FontSize = 14
                };
                lotLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);

                lotEntry = new Entry
                {
                    Placeholder = "Enter lot number...",
                    HeightRequest = 44
                };
                lotEntry.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);
                lotEntry.SetAppThemeColor(
                    VisualElement.BackgroundColorProperty,            
                    ZenColor.EntryBackground,
                    ZenColor.EntryBackgroundDark);

                stack.Add(lotLabel);
                stack.Add(lotEntry);
            }

            // Expiration date - shown only if perishable
            DatePicker? expiryPicker = null;
            // The expiry picker appears only when perishable is 1; otherwise the new row gets a
            // null ExpirationDate.
            if (itemMaster.perishable == 1)
            {
                var expiryLabel = new Label
                {
                    Text = "Expiration Date:",
                    FontSize = 14
                };
                expiryLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);

                // Dates before today cannot be picked, and the picker starts one month ahead.
                // Format d shows the current culture's short date pattern.
                expiryPicker = new DatePicker
                {
                    MinimumDate = DateTime.Today,
                    Date = DateTime.Today.AddMonths(1),
                    Format = "d",
                    HeightRequest = 44
                };
                expiryPicker.SetAppThemeColor(DatePicker.TextColorProperty, Colors.Black, Colors.White);
                expiryPicker.SetAppThemeColor(
                    VisualElement.BackgroundColorProperty,            
                    ZenColor.EntryBackground,
                    ZenColor.EntryBackgroundDark);

                stack.Add(expiryLabel);
                stack.Add(expiryPicker);
            }

            // Found count stepper
            var foundLabel = new Label
            {
                Text = "Found Count:",
                FontSize = 14
            };
            foundLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);

            // For serialized items the minimum and maximum are both 1, so one serial always counts
            // as exactly 1. Other items allow 0 to 1,000,000 and start at 1.
            var foundStepper = new Views.Elements.EntryStepper
            {
                Minimum = itemMaster.serialized == 1 ? 1 : 0,
                Maximum = itemMaster.serialized == 1 ? 1 : 1000000,
                Step = 1,
                Value = 1,
                IsInteger = true,
                Format = "F0",
                ButtonWidth = 50,
                ButtonHeight = 44,
                EntryWidth = 80,
                HorizontalOptions = LayoutOptions.Center
            };

            stack.Add(foundLabel);
            stack.Add(foundStepper);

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

            var cancelBtn = new EnhancedButton
            {
                Text = "Cancel",
                BackgroundColor = ZenColor.CancelButtonBackground,
                TextColor = Colors.Black,
                CornerRadius = 8,
                HeightRequest = 44
            };
            cancelBtn.Clicked += async (s, e) =>
            {
                page.IsEnabled = false;
                await Navigation.PopModalAsync();
            };

            var addBtn = new EnhancedButton
            {
                Text = "Add",
                BackgroundColor = ZenColor.SaveButtonBackground,
                TextColor = Colors.White,
                CornerRadius = 8,
                HeightRequest = 44
            };
            // Checks the required fields, builds a new unexpected row, hands it to the view model
            // and closes the popup. When a check fails, the page is enabled again so the user can
            // correct the entry.
            addBtn.Clicked += async (s, e) =>
            {
                // Disabled during validation alerts and the pop, so repeated taps do nothing.
                page.IsEnabled = false;

                // Validate serial if required
                if (itemMaster.serialized == 1)
                {
                    // Whitespace-only text counts as missing. serialEntry was created above
                    // whenever serialized is 1.
                    if (string.IsNullOrWhiteSpace(serialEntry?.Text))
                    {
                        await DisplayAlert("Validation", "Please enter a serial number.", "OK");
                        page.IsEnabled = true;
                        return;
                    }
                }

                // Validate lot if required
                if (itemMaster.tracklot == 1)
                {
                    if (string.IsNullOrWhiteSpace(lotEntry?.Text))
                    {
                        await DisplayAlert("Validation", "Please enter a lot number.", "OK");
                        page.IsEnabled = true;
                        return;
                    }
                }

                // Expected 0 and IsUnexpected true make auto-fill and its overwrite check skip
                // this row. Missing inputs give empty Serial and LotNumber and a null
                // ExpirationDate. Example: a lot-tracked, non-perishable item with lot text
                // entered gets that lot, an empty Serial and no expiration date.
                var row = new CycleCountItemRowVm
                {
                    IMasterId = itemMaster.imasterid,
                    Sku = itemMaster.imastersku,
                    Description = itemMaster.imasterdesc,
                    UOM = itemMaster.imasteruom,
                    Expected = 0,
                    Found = (int)foundStepper.Value,
                    Damaged = 0,
                    IsUnexpected = true,
                    Serial = serialEntry?.Text ?? string.Empty,
                    LotNumber = lotEntry?.Text ?? string.Empty,
                    ExpirationDate = expiryPicker?.Date
                };

                // Hands the finished row to the view model, then closes the popup.
                _vm.AddUnexpectedItem(row);
                await Navigation.PopModalAsync();
            };

            buttonGrid.Add(cancelBtn, 0, 0);
            buttonGrid.Add(addBtn, 1, 0);
            stack.Add(buttonGrid);

            container.Content = stack;
            scrollView.Content = container;
            page.Content = scrollView;

            return page;
        }
    }
}
