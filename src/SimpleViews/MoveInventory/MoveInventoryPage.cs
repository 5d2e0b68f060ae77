/*
 * Lets a user move stock items from an origin location to a destination location. The page builds
 * its whole UI in code and binds it to the MoveInventoryViewModel it receives. The constructor
 * sets the view model as binding context and builds the layout once. OnAppearing subscribes to the
 * view model's close, serial-picker and alert events, awaits the data load, then focuses the first
 * empty step; OnDisappearing detaches those same handlers. Item cards come from a DataTemplate
 * whose bindings resolve against each MoveInventoryModel. Their serial chip leads to a modal popup
 * where serials are typed, scanned or removed through that model's TryAddSerial and RemoveSerial.
 */
using Core.Classes;
using Core.Data;
using Core.Elements;
using Core.Views;
using Core.Views.Elements;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;

namespace Core.SimpleViews.MoveInventory
{
    public class MoveInventoryPage : ContentPage
    {
        /// <summary>
        /// The injected view model. It is also the page's BindingContext, so every path-only
        /// binding in BuildUI except the item-card ones resolves against it.
        /// </summary>
        private readonly MoveInventoryViewModel _vm;
        /// <summary>
        /// The three pickers are kept as fields, not locals, so OnAppearing and the
        /// SelectionChanged handlers can move keyboard focus from one to the next.
        /// </summary>
        private MVVMComboBox _fromCombo;
        private MVVMComboBox _toCombo;
        private ItemMasterComboBox _itemSearch;
        /// <summary>
        /// Its items are rendered by CreateItemCard, and its EmptyView comes from CreateEmptyView.
        /// </summary>
        private CollectionView _itemsList;

        /// <summary>
        /// Sets the binding context before BuildUI, so every binding created there finds its source
        /// as soon as it is attached.
        /// </summary>
        public MoveInventoryPage(MoveInventoryViewModel vm)
        {
            _vm = vm;
            BindingContext = _vm;
            Title = "Move Inventory";
            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            // BuildUI must run here, before OnAppearing, because it assigns _fromCombo, _toCombo
            // and _itemSearch, which OnAppearing dereferences.
            BuildUI();
        }

        /// <summary>
        /// Declared async void because it overrides a lifecycle method that returns void, so the
        /// framework does not await the data load below.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // These three subscriptions are paired one-for-one with the unsubscriptions in
            // OnDisappearing, so the view model keeps no handler pointing at the page while it is
            // off screen.
            _vm.RequestPageClose += OnRequestPageClose;
            _vm.RequestSerialPicker += OnRequestSerialPicker;
            _vm.DisplayAlertRequested += OnDisplayAlertRequested;

            // Awaited before the focus logic, so the focus choice sees any FromLocation or
            // ToLocation that loading wrote back through the two-way SelectedItem bindings.
            await _vm.LoadDataCommand.ExecuteAsync(null);

            // Focus goes to the first empty step. With no origin the From picker gets focus; with
            // an origin but no destination the To picker gets it; with both set the item search
            // gets it.
            if (_fromCombo.SelectedItem == null)
                _fromCombo.SetEntryFocus();
            else if (_toCombo.SelectedItem == null)
                _toCombo.SetEntryFocus();
            else
                _itemSearch.SetEntryFocus();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            // Detaches the handlers added in OnAppearing. If the page appears again they are added
            // fresh, so they are not doubled.
            _vm.RequestPageClose -= OnRequestPageClose;
            _vm.RequestSerialPicker -= OnRequestSerialPicker;
            _vm.DisplayAlertRequested -= OnDisplayAlertRequested;
        }

        /// <summary>
        /// Answers the view model's close request by popping this page off the navigation stack.
        /// </summary>
        private async void OnRequestPageClose()
        {
            await Navigation.PopAsync();
        }

        /// <summary>
        /// Bridges the view model's alert requests to the page's dialogs. When Accept is set, a
        /// two-button dialog runs and its bool answer completes the request. Otherwise a one-button
        /// dialog uses Cancel as its only label and completes the request with null, so the
        /// awaiting code can tell which kind ran.
        /// </summary>
        private async void OnDisplayAlertRequested(AlertRequest request)
        {
            if (request.Accept != null)
            {
                var result = await DisplayAlert(request.Title, request.Message, request.Accept, request.Cancel);
                // TrySetResult is used because it does not throw if the completion has already
                // been set.
                request.Completion.TrySetResult(result);
            }
            else
            {
                await DisplayAlert(request.Title, request.Message, request.Cancel);
                request.Completion.TrySetResult(null);
            }
        }

        /// <summary>
        /// Builds a new popup for the given item on every request and pushes it modally. The
        /// returned task ends once the push finishes, not when the user closes the popup.
        /// </summary>
        private async Task OnRequestSerialPicker(MoveInventoryModel item)
        {
            var popup = CreateSerialPickerPopup(item);
            await Navigation.PushModalAsync(popup, true);
        }

        /// <summary>
        /// Builds the full visual tree and assigns it to Content. Each binding here is a path
        /// string against the view model, except the explicit converters noted below.
        /// </summary>
        private void BuildUI()
        {
            // ── Location From ──
            var fromLabel = new Label
            {
                Text = "From",
                FontSize = 12,
                TextColor = Colors.Gray,
                Margin = new Thickness(20, 12, 20, 2)
            };

            // Text stays after a pick and the box does not re-focus itself. This leaves the
            // SelectionChanged handler below free to move focus to the destination picker.
            _fromCombo = new LocationComboBox
            {
                Placeholder = "Select Origin Location",
                Margin = new Thickness(20, 0),
                ClearTextAfterSelectionOrScan = false,
                FocusSelfAfterSelection = false
            };
            _fromCombo.SetBinding(MVVMComboBox.ItemsSourceProperty, "Locations");
            // Two-way, so a pick updates FromLocation and a FromLocation set by the view model
            // shows up in the box.
            _fromCombo.SetBinding(MVVMComboBox.SelectedItemProperty, new Binding("FromLocation", BindingMode.TwoWay));
            // A non-null event argument is treated as a real selection, and focus then jumps to
            // the destination picker. A null argument leaves focus where it is.
            _fromCombo.SelectionChanged += (s, e) =>
            {
                if (e != null)
                    _toCombo.SetEntryFocus();
            };

            // ── Location To ──
            var toLabel = new Label
            {
                Text = "To",
                FontSize = 12,
                TextColor = Colors.Gray,
                Margin = new Thickness(20, 8, 20, 2)
            };

            _toCombo = new LocationComboBox
            {
                Placeholder = "Select Destination Location",
                Margin = new Thickness(20, 0),
                ClearTextAfterSelectionOrScan = false,
                FocusSelfAfterSelection = false
            };
            // The destination list comes from ToLocations, a separate list from the origin's
            // Locations.
            _toCombo.SetBinding(MVVMComboBox.ItemsSourceProperty, "ToLocations");
            _toCombo.SetBinding(MVVMComboBox.SelectedItemProperty, new Binding("ToLocation", BindingMode.TwoWay));
            // Enabled state follows FromLocation through NotNullToBoolConverter, so the
            // destination picker depends on whether an origin is set.
            _toCombo.SetBinding(VisualElement.IsEnabledProperty, new Binding("FromLocation", converter: new NotNullToBoolConverter()));
            // Choosing a destination moves focus to the item search. Together with the From
            // handler, this gives the order From, then To, then item.
            _toCombo.SelectionChanged += (s, e) =>
            {
                if (e != null)
                    _itemSearch.SetEntryFocus();
            };

            // ── Collapse hint shown when expanded (below To picker) ──
            var collapseHint = new HorizontalStackLayout
            {
                Spacing = 6,
                HorizontalOptions = LayoutOptions.Center,
                Padding = new Thickness(20, 12),
            };
            // The hint's visibility follows ToLocation through the same converter used for the
            // destination picker's enabled state.
            collapseHint.SetBinding(IsVisibleProperty, new Binding("ToLocation", converter: new NotNullToBoolConverter()));
            collapseHint.Add(new Label
            {
                FontFamily = "GoogleIcons",
                Text = "\uE316",
                FontSize = 20,
                TextColor = ZenColor.SaveButtonBackground,
                VerticalOptions = LayoutOptions.Center,
            });
            collapseHint.Add(new Label
            {
                Text = "Collapse",
                FontSize = 13,
                TextColor = ZenColor.SaveButtonBackground,
                VerticalOptions = LayoutOptions.Center,
            });
            var collapseGesture = new TapGestureRecognizer();
            // Tapping the hint only sets IsLocationExpanded to false on the view model. The
            // bindings further down decide which location layout then shows.
            collapseGesture.Tapped += (_, _) => _vm.IsLocationExpanded = false;
            collapseHint.GestureRecognizers.Add(collapseGesture);

            // Toggle between expanded/collapsed location layouts
            var locationExpandedLayout = new VerticalStackLayout
            {
                Spacing = 0,
                Children = { fromLabel, _fromCombo, toLabel, _toCombo, collapseHint },
            };
            // The expanded layout and the collapsed card take their visibility from two separate
            // properties, IsLocationExpanded and IsLocationCollapsed. If both were true, both
            // would show, with the card above the pickers.
            locationExpandedLayout.SetBinding(IsVisibleProperty, "IsLocationExpanded");

            var locationCollapsedCard = new Border
            {
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = 10 },
                Padding = new Thickness(14, 12),
                Margin = new Thickness(20, 8, 20, 0),
            };
            // The same brand color is used at a low alpha as a light tint, with a stronger alpha
            // in the dark theme so the card stays visible on a dark page.
            locationCollapsedCard.SetAppThemeColor(BackgroundColorProperty,
                ZenColor.SaveButtonBackground.WithAlpha(0.06f),
                ZenColor.SaveButtonBackground.WithAlpha(0.15f));
            locationCollapsedCard.SetAppThemeColor(Border.StrokeProperty,
                ZenColor.SaveButtonBackground.WithAlpha(0.3f),
                ZenColor.SaveButtonBackground.WithAlpha(0.4f));
            locationCollapsedCard.SetBinding(IsVisibleProperty, "IsLocationCollapsed");

            // Six columns: icon, origin name, arrow, icon, destination name, edit icon. The two
            // Star columns split the leftover width evenly, so a long location name is cut off at
            // its tail rather than pushing the other name out.
            var collapsedLayout = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                },
                ColumnSpacing = 4,
            };

            var fromIcon = new Label
            {
                FontFamily = "GoogleIcons",
                Text = "\uE0C8",
                FontSize = 14,
                TextColor = ZenColor.SaveButtonBackground,
                VerticalOptions = LayoutOptions.Center,
            };

            var fromNameLabel = new Label
            {
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                MaxLines = 1,
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalOptions = LayoutOptions.Center,
            };
            fromNameLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            // Nested path on the selected origin. When FromLocation is null the label simply shows
            // nothing.
            fromNameLabel.SetBinding(Label.TextProperty, "FromLocation.ilname");

            var arrowIcon = new Label
            {
                FontFamily = "GoogleIcons",
                Text = "\uE941",
                FontSize = 16,
                TextColor = Colors.Gray,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(2, 0),
            };

            var toIcon = new Label
            {
                FontFamily = "GoogleIcons",
                Text = "\uE0C8",
                FontSize = 14,
                TextColor = ZenColor.SaveButtonBackground,
                VerticalOptions = LayoutOptions.Center,
            };

            var toNameLabel = new Label
            {
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                MaxLines = 1,
                LineBreakMode = LineBreakMode.TailTruncation,
                VerticalOptions = LayoutOptions.Center,
            };
            toNameLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            toNameLabel.SetBinding(Label.TextProperty, "ToLocation.ilname");

            var editIcon = new Label
            {
                FontFamily = "GoogleIcons",
                Text = "\uE3C9",
                FontSize = 16,
                TextColor = Colors.Gray,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(4, 0, 0, 0),
            };

            // Each Add takes (view, column, row), so all six parts sit on row 0 in column order.
            collapsedLayout.Add(fromIcon, 0, 0);
            collapsedLayout.Add(fromNameLabel, 1, 0);
            collapsedLayout.Add(arrowIcon, 2, 0);
            collapsedLayout.Add(toIcon, 3, 0);
            collapsedLayout.Add(toNameLabel, 4, 0);
            collapsedLayout.Add(editIcon, 5, 0);

            var collapsedGesture = new TapGestureRecognizer();
            // Tapping anywhere on the collapsed card sets IsLocationExpanded to true, bringing the
            // pickers back.
            collapsedGesture.Tapped += (_, _) => _vm.IsLocationExpanded = true;
            locationCollapsedCard.GestureRecognizers.Add(collapsedGesture);
            locationCollapsedCard.Content = collapsedLayout;

            // Toggle layout
            var locationStack = new VerticalStackLayout { Spacing = 0 };
            // Both layouts are always in the stack. Only their bound IsVisible values decide which
            // one the user sees.
            locationStack.Add(locationCollapsedCard);
            locationStack.Add(locationExpandedLayout);

            // ── Item search, items list and note ──
            _itemSearch = new ItemMasterComboBox
            {
                ClearTextAfterSelectionOrScan = false,
            };
            _itemSearch.SetBinding(MVVMComboBox.ItemsSourceProperty, "LocationItemMasters");
            _itemSearch.SelectionChanged += OnItemSearchSelected;
            // Every keystroke pushes the current text into SearchText, so filtering follows typing
            // directly.
            _itemSearch.TextChanged += (_, e) => _vm.SearchText = e.NewTextValue;

            // Selection is off because each card carries its own controls. Each item gets a fresh
            // card from CreateItemCard, and the empty view replaces the list while Items is empty.
            _itemsList = new CollectionView
            {
                ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical) { ItemSpacing = 10 },
                SelectionMode = SelectionMode.None,
                Margin = new Thickness(16, 0),
                EmptyView = CreateEmptyView(),
                ItemTemplate = new DataTemplate(CreateItemCard),
            };
            _itemsList.SetBinding(ItemsView.ItemsSourceProperty, "Items");

            var noteEntry = new Entry
            {
                Placeholder = "Optional note...",
                FontSize = 14,
                Margin = new Thickness(20, 0, 20, 0),
            };
            // Bound to Note on the view model. An Entry's Text binding is two-way by default, so
            // typed text flows back to Note.
            noteEntry.SetBinding(Entry.TextProperty, "Note");
            noteEntry.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);

            // ── Move Button ──
            var moveButton = new EnhancedButton
            {
                Text = "Move Selected Items",
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                TextColor = Colors.White,
                BackgroundColor = ZenColor.SaveButtonBackground,
                CornerRadius = 14,
                HeightRequest = 52,
                HorizontalOptions = LayoutOptions.Fill,
                Margin = new Thickness(20, 8, 20, 24),
            };
            moveButton.SetBinding(Button.CommandProperty, "MoveCommand");
            // The command is bound and IsEnabled is bound separately to CanMove, so the button's
            // enabled state follows CanMove.
            moveButton.SetBinding(VisualElement.IsEnabledProperty, "CanMove");

            // Whenever IsEnabled is false, the trigger greys the button and drops its opacity to
            // 0.4. The setters are undone when it is enabled again.
            var disabledTrigger = new Trigger(typeof(EnhancedButton))
            {
                Property = VisualElement.IsEnabledProperty,
                Value = false,
                Setters =
                {
                    new Setter { Property = VisualElement.OpacityProperty, Value = 0.4 },
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Gray }
                }
            };
            moveButton.Triggers.Add(disabledTrigger);

            // ── Busy Indicator ──
            var busyIndicator = new ActivityIndicator
            {
                Color = ZenColor.SaveButtonBackground,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
            // The same IsBusy value both spins the indicator and shows it, so it takes no space or
            // taps while idle.
            busyIndicator.SetBinding(IsVisibleProperty, "IsBusy");

            // ── Root Grid: locations → item search → items → note → move button, ActivityIndicator on top ──
            var root = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                },
                RowSpacing = 8,
            };

            root.Add(locationStack, 0, 0);
            root.Add(_itemSearch, 0, 1);
            root.Add(_itemsList, 0, 2);
            root.Add(noteEntry, 0, 3);
            root.Add(moveButton, 0, 4);
            // Arguments are (view, column 0, row 0, column span 5, row span 1) as the call is
            // written. The indicator is added last, so it draws over the content placed in that
            // cell.
            root.AddWithSpan(busyIndicator, 0, 0, 5, 1);

            Content = root;
        }

        /// <summary>
        /// Fires on item search selection. A selection that is not an ItemMaster, null included, is
        /// ignored. Otherwise SearchText becomes that item's imastersku. Later typing overwrites it
        /// through the TextChanged handler.
        /// </summary>
        private void OnItemSearchSelected(object sender, object e)
        {
            if (_itemSearch.SelectedItem is not ItemMaster selected)
                return;

            _vm.SearchText = selected.imastersku;
        }

        /// <summary>
        /// Both the glyph and the message come from bindings, EmptyIcon and EmptyMessage, so the
        /// empty state can change without rebuilding this view.
        /// </summary>
        private View CreateEmptyView()
        {
            var emptyIcon = new Label
            {
                FontFamily = "GoogleIcons",
                FontSize = 48,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Colors.Gray,
            };
            emptyIcon.SetBinding(Label.TextProperty, "EmptyIcon");

            var emptyLabel = new Label
            {
                FontSize = 18,
                HorizontalTextAlignment = TextAlignment.Center,
                TextColor = Colors.Gray,
            };
            emptyLabel.SetBinding(Label.TextProperty, "EmptyMessage");

            return new VerticalStackLayout
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                Spacing = 16,
                Padding = 40,
                Children = { emptyIcon, emptyLabel },
            };
        }

        /// <summary>
        /// Called by the DataTemplate once per card it realizes. Its bindings resolve against that
        /// card's item, which the tap handlers below expect to be a MoveInventoryModel.
        /// </summary>
        private View CreateItemCard()
        {
            var card = new Border
            {
                StrokeThickness = 1,
                Padding = new Thickness(10),
                StrokeShape = new RoundRectangle { CornerRadius = 12 },
                Shadow = new Shadow
                {
                    Opacity = 0.1f,
                    Offset = new Microsoft.Maui.Graphics.Point(0, 2),
                    Radius = 6,
                },
            };

            // White in the light theme and a dark grey in the dark theme; the stroke below follows
            // the same pattern.
            card.SetAppThemeColor(
                BackgroundColorProperty,
                Colors.White,
                Color.FromArgb("#2D2D2D"));

            card.SetAppThemeColor(
                Border.StrokeProperty,
                Color.FromArgb("#E0E0E0"),
                Color.FromArgb("#404040"));

            // ── Header: product image, product info and MoveAll toggle ──
            var headerGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(40)),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                },
                ColumnSpacing = 10,
            };

            // Item image in a tinted rounded square
            var productIconImage = new Image
            {
                HeightRequest = 32,
                WidthRequest = 32,
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            // The image source is bound per item, sized 32 inside a 36 tinted square.
            productIconImage.SetBinding(Image.SourceProperty, "ItemImageSource");

            var productIconBorder = new Border
            {
                HeightRequest = 36,
                WidthRequest = 36,
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 8 },
                VerticalOptions = LayoutOptions.Center,
            };
            productIconBorder.SetAppThemeColor(
                BackgroundColorProperty,
                ZenColor.SaveButtonBackground.WithAlpha(0.12f),
                ZenColor.SaveButtonBackground.WithAlpha(0.25f));
            productIconBorder.Content = productIconImage;

            var nameStack = new VerticalStackLayout
            {
                Spacing = 1,
                VerticalOptions = LayoutOptions.Center,
            };

            var skuLabel = new Label { FontSize = 14, FontAttributes = FontAttributes.Bold };
            skuLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            skuLabel.SetBinding(Label.TextProperty, "Sku");

            var descLabel = new Label { FontSize = 11, TextColor = Colors.Gray, MaxLines = 1, LineBreakMode = LineBreakMode.TailTruncation };
            descLabel.SetBinding(Label.TextProperty, "Description");

            var availableLabel = new Label { FontSize = 10, TextColor = Colors.DimGray };
            // stringFormat wraps the bound value, so a DisplayAvailable of 12 shows as "Available:
            // 12".
            availableLabel.SetBinding(Label.TextProperty, "DisplayAvailable", stringFormat: "Available: {0}");

            nameStack.Add(skuLabel);
            nameStack.Add(descLabel);
            nameStack.Add(availableLabel);

            // Right column: status pill stacked over a compact MoveAll pill.
            var togglesStack = new VerticalStackLayout
            {
                Spacing = 4,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
            };

            var statusPill = new Border
            {
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 8 },
                Padding = new Thickness(8, 3),
                HorizontalOptions = LayoutOptions.End,
            };
            // Background and text color both come from HasDetailMissing, each through its own
            // converter, so the pill's colors change with that flag.
            statusPill.SetBinding(BackgroundColorProperty, new Binding("HasDetailMissing", converter: new DetailMissingToColorConverter()));

            var statusPillLabel = new Label { FontSize = 11, FontAttributes = FontAttributes.Bold };
            statusPillLabel.SetBinding(Label.TextProperty, "StatusDisplay");
            statusPillLabel.SetBinding(Label.TextColorProperty, new Binding("HasDetailMissing", converter: new DetailMissingToTextColorConverter()));
            statusPill.Content = statusPillLabel;

            var moveAllRow = new HorizontalStackLayout
            {
                Spacing = 6,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(8, 6),
            };
            var moveAllLabel = new Label
            {
                Text = "Move All",
                FontSize = 13,
                TextColor = Colors.Gray,
                VerticalOptions = LayoutOptions.Center,
            };
            var moveAllSwitch = new Switch
            {
                VerticalOptions = LayoutOptions.Center,
                ThumbColor = ZenColor.ZenCharcoalGray,
                OnColor = ZenColor.SaveButtonBackground,
            };
            // The switch binds straight to the item's MoveAll, so toggling it changes that model's
            // flag.
            moveAllSwitch.SetBinding(Switch.IsToggledProperty, "MoveAll");

            moveAllRow.Add(moveAllLabel);
            moveAllRow.Add(moveAllSwitch);

            // Tapping the compact pill toggles MoveAll without hitting the Switch.
            var moveAllTap = new TapGestureRecognizer();
            // The sender's BindingContext is the card's item. Anything that is not a
            // MoveInventoryModel is ignored, and the handler only inverts MoveAll.
            moveAllTap.Tapped += (sender, _) =>
            {
                if (sender is not VisualElement row || row.BindingContext is not MoveInventoryModel m) return;
                m.MoveAll = !m.MoveAll;
            };
            moveAllRow.GestureRecognizers.Add(moveAllTap);

            togglesStack.Add(statusPill);
            togglesStack.Add(moveAllRow);

            headerGrid.Add(productIconBorder, 0, 0);
            headerGrid.Add(nameStack, 1, 0);
            headerGrid.Add(togglesStack, 2, 0);

            // ── Columns grid: tags on left, stepper over chip on right ──
            var columnsGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                },
                ColumnSpacing = 8,
            };
            // When ShowQuantityControls is false, the whole lower grid hides: tags, stepper and
            // serial chip.
            columnsGrid.SetBinding(IsVisibleProperty, "ShowQuantityControls");

            // ── Left column: tags ──
            var tagsLayout = new HorizontalStackLayout
            {
                Spacing = 6,
                VerticalOptions = LayoutOptions.Start,
            };
            // The tag row has its own visibility, and each tag inside it also hides on its own
            // flag. A tag shows only when both are true.
            tagsLayout.SetBinding(IsVisibleProperty, "ShowTrackingTags");

            // CreateTag takes the glyph, the text binding path and the visibility binding path.
            // For example, the first tag shows LotNumber and is visible only while HasLot is true.
            tagsLayout.Add(CreateTag("\uE9EF", "LotNumber", "HasLot"));
            tagsLayout.Add(CreateTag("\uEBCC", "ExpiryDisplay", "HasExpiry"));
            tagsLayout.Add(CreateSerialTag());

            // ── Right column: stepper over chip ──
            var rightStack = new VerticalStackLayout
            {
                Spacing = 4,
                HorizontalOptions = LayoutOptions.End,
            };

            // The stepper counts in whole units from 0. Its upper bound is bound to Available, so
            // with Available at 3 the quantity cannot step past 3.
            var entryStepper = new EntryStepper
            {
                Minimum = 0,
                Step = 1,
                IsInteger = true,
                ButtonHeight = 44, ButtonWidth = 48, EntryWidth = 52, FontSize = 15, CornerRadius = 8,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
            };
            entryStepper.SetBinding(EntryStepper.ValueProperty, "Quantity");
            entryStepper.SetBinding(EntryStepper.MaximumProperty, "Available");

            // The serial chip sits under the stepper in the right column and hides itself when
            // ShowSerialChip is false.
            var serialPickerChip = CreateSerialPickerChip();

            rightStack.Add(entryStepper);
            rightStack.Add(serialPickerChip);

            columnsGrid.Add(tagsLayout, 0, 0);
            columnsGrid.Add(rightStack, 1, 0);

            // ── Assemble card ──
            var mainLayout = new VerticalStackLayout { Spacing = 6 };
            mainLayout.Add(headerGrid);
            mainLayout.Add(columnsGrid);

            card.Content = mainLayout;
            return card;
        }

        /// <summary>
        /// Builds one outlined pill of a small glyph plus a bound label. Both the text and the
        /// visibility come from the binding paths passed in, so one method serves several tags.
        /// </summary>
        private View CreateTag(string icon, string textBinding, string visibilityBinding)
        {
            var border = new Border
            {
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = 8 },
                Padding = new Thickness(8, 3),
            };
            border.SetAppThemeColor(
                Border.StrokeProperty,
                Color.FromArgb("#E0E0E0"),
                Color.FromArgb("#404040"));
            border.SetAppThemeColor(
                BackgroundColorProperty,
                Color.FromArgb("#FAFAFA"),
                Color.FromArgb("#363636"));

            var stack = new HorizontalStackLayout { Spacing = 4 };
            stack.Add(new Label
            {
                FontFamily = "GoogleIcons",
                Text = icon,
                FontSize = 11,
                TextColor = Colors.Gray,
                VerticalOptions = LayoutOptions.Center,
            });

            var label = new Label { FontSize = 11, TextColor = Colors.Gray, VerticalOptions = LayoutOptions.Center };
            label.SetBinding(Label.TextProperty, textBinding);
            stack.Add(label);

            border.Content = stack;
            // The visibility binding is set on the border, not the label, so the whole pill,
            // outline included, disappears together.
            border.SetBinding(IsVisibleProperty, visibilityBinding);
            return border;
        }

        /// <summary>
        /// Unlike CreateTag, the text here is fixed, and the pill is visible only while the item's
        /// IsSerialized is true.
        /// </summary>
        private View CreateSerialTag()
        {
            var border = new Border
            {
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = 8 },
                Padding = new Thickness(8, 3),
            };
            border.SetAppThemeColor(
                Border.StrokeProperty,
                Color.FromArgb("#E0E0E0"),
                Color.FromArgb("#404040"));
            border.SetAppThemeColor(
                BackgroundColorProperty,
                Color.FromArgb("#FAFAFA"),
                Color.FromArgb("#363636"));
            border.SetBinding(IsVisibleProperty, "IsSerialized");

            var stack = new HorizontalStackLayout { Spacing = 4 };
            stack.Children.Add(new Label
            {
                FontFamily = "GoogleIcons",
                Text = "\uEF6B",
                FontSize = 11,
                TextColor = Colors.Orange,
                VerticalOptions = LayoutOptions.Center,
            });
            stack.Children.Add(new Label
            {
                Text = "Serial",
                FontSize = 11,
                TextColor = Colors.Orange,
                VerticalOptions = LayoutOptions.Center,
            });

            border.Content = stack;
            return border;
        }

        /// <summary>
        /// Builds the tappable chip that shows SerialCountDisplay and opens the serial popup for
        /// its card's item. Its visibility is bound to ShowSerialChip.
        /// </summary>
        private View CreateSerialPickerChip()
        {
            var chip = new Border
            {
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = 10 },
                Padding = new Thickness(14, 10),
                MinimumHeightRequest = 44,
                VerticalOptions = LayoutOptions.Center,
            };
            chip.SetBinding(IsVisibleProperty, "ShowSerialChip");
            // Both theme values are the same here, so the outline does not change between light
            // and dark.
            chip.SetAppThemeColor(
                Border.StrokeProperty,
                ZenColor.SaveButtonBackground.WithAlpha(0.4f),
                ZenColor.SaveButtonBackground.WithAlpha(0.4f));
            chip.SetAppThemeColor(
                BackgroundColorProperty,
                ZenColor.SaveButtonBackground.WithAlpha(0.08f),
                ZenColor.SaveButtonBackground.WithAlpha(0.2f));

            var row = new HorizontalStackLayout { Spacing = 6 };

            row.Add(new Label
            {
                FontFamily = "GoogleIcons",
                Text = "\uEF6B",
                FontSize = 13,
                TextColor = ZenColor.SaveButtonBackground,
                VerticalOptions = LayoutOptions.Center,
            });

            var countLabel = new Label
            {
                FontSize = 13,
                FontAttributes = FontAttributes.Bold,
                TextColor = ZenColor.SaveButtonBackground,
                VerticalOptions = LayoutOptions.Center,
            };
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
            // The tapped chip's BindingContext gives the card's item. It is handed to the view
            // model's OpenSerialPicker; this page does not push the popup directly. A sender that
            // is not a VisualElement, or a context that is not a MoveInventoryModel, does nothing.
            tap.Tapped += async (sender, _) =>
            {
                if (sender is not VisualElement ve) return;
                if (ve.BindingContext is not MoveInventoryModel m) return;
                await _vm.OpenSerialPicker(m);
            };
            chip.GestureRecognizers.Add(tap);

            return chip;
        }

        /// <summary>
        /// Builds a modal page with a half-transparent black backdrop and a centered card, limited
        /// to 420 by 600. The card holds a scan entry, a camera button, removable serial chips and
        /// a Done button. Every add and remove goes straight to the item, so closing the popup
        /// needs no save step.
        /// </summary>
        private ContentPage CreateSerialPickerPopup(MoveInventoryModel item)
        {
            var popup = new ContentPage
            {
                BackgroundColor = Colors.Black.WithAlpha(0.5f),
            };

            var container = new Border
            {
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 16 },
                Padding = new Thickness(24),
                MaximumWidthRequest = 420,
                MaximumHeightRequest = 600,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };
            container.SetAppThemeColor(
                BackgroundColorProperty,
                Colors.White,
                Color.FromArgb("#2D2D2D"));

            var rootLayout = new VerticalStackLayout { Spacing = 14 };

            // The title text is fixed from item.Sku when the popup is built; it does not follow
            // later changes to Sku.
            var titleLabel = new Label
            {
                Text = $"Scan Serials — {item.Sku}",
                FontSize = 18,
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Center,
            };
            titleLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
            rootLayout.Add(titleLabel);

            var counterLabel = new Label
            {
                FontSize = 13,
                TextColor = Colors.Gray,
                HorizontalTextAlignment = TextAlignment.Center,
            };
            // The source is set to the item explicitly, because the popup has no BindingContext.
            // This lets the counter update on its own as serials are added or removed.
            counterLabel.SetBinding(Label.TextProperty, new Binding("SerialCountDisplay", source: item));
            rootLayout.Add(counterLabel);

            // ── Scan entry bar ──
            var entryBar = new Border
            {
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = 10 },
                HeightRequest = 52,
                Padding = new Thickness(4, 0),
            };
            entryBar.SetAppThemeColor(
                Border.StrokeProperty,
                Colors.LightGray,
                Colors.DarkGray
            );
            entryBar.SetAppThemeColor(
                BackgroundColorProperty,
                ZenColor.EntryBackground,
                ZenColor.EntryBackgroundDark
            );

            // A star column for the entry and a fixed 50-unit column for the camera glyph, so the
            // tap target keeps its width.
            var entryRow = new Grid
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
            serialEntry.SetAppThemeColor(
                Entry.TextColorProperty,
                Colors.Black,
                Colors.White
            );
            serialEntry.SetAppThemeColor(
                Entry.PlaceholderColorProperty,
                Colors.Gray,
                Colors.DarkGray
            );

            var cameraIcon = new Label
            {
                FontFamily = "GoogleIcons",
                Text = "\uF206",
                FontSize = 24,
                TextColor = ZenColor.SaveButtonBackground,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
            };

            entryRow.Add(serialEntry, 0, 0);
            entryRow.Add(cameraIcon, 1, 0);
            entryBar.Content = entryRow;
            rootLayout.Add(entryBar);

            // Chips area
            var chipsLayout = new FlexLayout
            {
                Wrap = Microsoft.Maui.Layouts.FlexWrap.Wrap,
                Direction = Microsoft.Maui.Layouts.FlexDirection.Column,
                JustifyContent = Microsoft.Maui.Layouts.FlexJustify.Start,
                AlignItems = Microsoft.Maui.Layouts.FlexAlignItems.Start,
            };

            var emptyLabel = new Label
            {
                Text = "No serials scanned yet",
                FontSize = 13,
                TextColor = Colors.Gray,
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 12),
            };

            // Rebuilds every chip from item.SelectedSerials rather than patching the list. It also
            // shows the empty label only when there are zero serials. Each chip's remove action
            // captures its own serial. With A, B, C, removing B calls RemoveSerial("B") and the
            // rebuild leaves chips A and C.
            void RebuildChips()
            {
                chipsLayout.Children.Clear();
                emptyLabel.IsVisible = item.SelectedSerials.Count == 0;

                foreach (var serial in item.SelectedSerials)
                {
                    chipsLayout.Add(BuildSerialChip(serial, () =>
                    {
                        item.RemoveSerial(serial);
                        RebuildChips();
                    }));
                }
            }

            // First call fills chips for serials already on the item, so reopening the popup shows
            // earlier picks.
            RebuildChips();

            // The scroll area is capped at 250 tall, so a long serial list scrolls inside the card
            // instead of pushing the Done button off screen.
            var scrollContent = new ScrollView
            {
                Content = new VerticalStackLayout
                {
                    Children = { chipsLayout, emptyLabel }
                },
                MaximumHeightRequest = 250
            };
            rootLayout.Add(scrollContent);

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
            // Done only closes the modal. Serials were already written to the item as they were
            // added.
            doneButton.Clicked += async (_, _) =>
            {
                await Navigation.PopModalAsync(animated: true);
            };
            rootLayout.Add(doneButton);

            container.Content = rootLayout;
            popup.Content = container;

            // ── Commit / scan helpers ──

            serialEntry.Completed += (_, _) => CommitSerial(item, serialEntry, RebuildChips);
            // Losing focus commits text left in the box, but only if it has non-whitespace
            // content. The return key always calls CommitSerial, which ignores blank input itself.
            serialEntry.Unfocused += (_, _) =>
            {
                if (!string.IsNullOrWhiteSpace(serialEntry.Text))
                    CommitSerial(item, serialEntry, RebuildChips);
            };

            // The camera glyph's tap opens the barcode scanner. isExecuting is a flag shared by
            // all taps on this popup, so a second tap is ignored until the first tap's push has
            // finished.
            var tap = new TapGestureRecognizer();
            bool isExecuting = false;
            tap.Tapped += async (_, _) =>
            {
                if (isExecuting) return;
                isExecuting = true;
                // When the item's CanAddSerial is false, the tap does nothing apart from setting
                // and clearing the guard flag.
                if (item.CanAddSerial)
                {
                    var scanPage = new BarcodeScannerPage();
                    // Declared first and assigned second, so the handler can refer to itself and
                    // unsubscribe on its first call. Each scanner page therefore delivers at most
                    // one barcode.
                    EventHandler<string> handler = null!;
                    handler = async (s, barcode) =>
                    {
                        scanPage.BarcodeScanned -= handler;
                        // The scanner page is popped on the main thread only when the sender is a
                        // Page. Otherwise it stays open.
                        if (s is Page page)
                        {
                            await MainThread.InvokeOnMainThreadAsync(() => page.Navigation.PopModalAsync(animated: true));
                        }
                        // A null or blank scan result adds nothing. The scanner has already been
                        // closed by this point.
                        var code = barcode?.Trim();
                        if (string.IsNullOrWhiteSpace(code))
                            return;
                        // Adding happens on the main thread because it may rebuild the chips. A
                        // null result from TryAddSerial means success and triggers the rebuild. A
                        // non-null result from a scan is dropped without an alert, unlike typed
                        // input. The origin's ilid is passed, or 0 when no FromLocation is set.
                        MainThread.BeginInvokeOnMainThread(() =>
                        {
                            if (item.TryAddSerial(code, _vm.FromLocation?.ilid ?? 0) == null)
                                RebuildChips();
                        });
                    };
                    scanPage.BarcodeScanned += handler;
                    await Navigation.PushModalAsync(scanPage, animated: true);
                }
                isExecuting = false;
            };
            cameraIcon.GestureRecognizers.Add(tap);

            // Focus is given to the entry after a 200 ms delay rather than right away, giving the
            // modal push time to complete before focus is requested.
            popup.Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(200), () => serialEntry.Focus());

            return popup;
        }

        /// <summary>
        /// Takes the trimmed text, clears the box and keeps focus there, so the next scan or typed
        /// serial can follow at once. "  SN1 " becomes "SN1". Blank input stops here. A non-null
        /// string from TryAddSerial is shown as an error alert; null means success, and the chips
        /// are rebuilt.
        /// </summary>
        private async void CommitSerial(MoveInventoryModel item, Entry entry, Action rebuildChips)
        {
            var raw = entry.Text?.Trim();
            // Clearing happens before validation, so a rejected serial is not left in the box. A
            // later Unfocused event then sees empty text and does not commit it again.
            entry.Text = string.Empty;
            entry.Focus();

            if (string.IsNullOrWhiteSpace(raw))
                return;

            // The same call as the scanner path: the origin's ilid is used, or 0 when no
            // FromLocation is set.
            var error = item.TryAddSerial(raw, _vm.FromLocation?.ilid ?? 0);
            if (error != null)
            {
                await DisplayAlert("Invalid Serial", error, "OK");
                return;
            }

            rebuildChips?.Invoke();
        }

        /// <summary>
        /// Builds one chip: glyph, the serial in bold, and a close glyph. Only the close glyph has
        /// a tap, which runs onRemove. The right and bottom margins of 8 space the chips apart
        /// inside the wrapping FlexLayout.
        /// </summary>
        private View BuildSerialChip(string serial, Action onRemove)
        {
            var chip = new Border
            {
                StrokeThickness = 1,
                StrokeShape = new RoundRectangle { CornerRadius = 8 },
                Padding = new Thickness(10, 7),
                Margin = new Thickness(0, 0, 8, 8),
            };
            chip.SetAppThemeColor(
                BackgroundColorProperty,
                ZenColor.SaveButtonBackground.WithAlpha(0.08f),
                ZenColor.SaveButtonBackground.WithAlpha(0.2f)
            );
            chip.SetAppThemeColor(
                Border.StrokeProperty,
                ZenColor.SaveButtonBackground.WithAlpha(0.35f),
                ZenColor.SaveButtonBackground.WithAlpha(0.5f)
            );

            var row = new HorizontalStackLayout { Spacing = 8 };

            row.Add(new Label
            {
                FontFamily = "GoogleIcons",
                Text = "\uEF6B",
                FontSize = 13,
                TextColor = ZenColor.SaveButtonBackground,
                VerticalOptions = LayoutOptions.Center,
            });

            var label = new Label
            {
                Text = serial,
                FontSize = 13,
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = LayoutOptions.Center,
            };
            label.SetAppThemeColor(
                Label.TextColorProperty,
                ZenColor.LabelText,
                ZenColor.LabelTextDark
            );
            row.Add(label);

            var removeIcon = new Label
            {
                FontFamily = "GoogleIcons",
                Text = "\uE5CD",
                FontSize = 16,
                TextColor = Colors.Gray,
                VerticalOptions = LayoutOptions.Center,
            };
            var tap = new TapGestureRecognizer();
            // The null-conditional call means a chip built without a remove action does nothing
            // when its close glyph is tapped.
            tap.Tapped += (_, _) => onRemove?.Invoke();
            removeIcon.GestureRecognizers.Add(tap);
            row.Add(removeIcon);

            chip.Content = row;
            return chip;
        }
    }
}
