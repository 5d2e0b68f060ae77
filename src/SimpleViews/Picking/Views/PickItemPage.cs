/*
 * Builds, in code, a page for picking the items of one order. At the top are a search combo box
 * and a claim button. Below them sit a list of item cards and a confirm button, with a busy
 * spinner over everything. The view model given to the constructor is the binding context and
 * holds all state. It drives the page back through seven request events, which are attached in
 * OnAppearing and detached in OnDisappearing. Data loads once, on the first Loaded event. Picking
 * in the combo box hands the item and the typed text to the view model's scanned command, and
 * tapping a card's serial chip opens a modal serial sheet for that card's item.
 */
using Core.Classes;
using Core.SimpleViews.Picking.Models;
using Core.SimpleViews.Picking.ViewModels;
using Core.ZenLocalization;
using Core.Elements;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace Core.SimpleViews.Picking.Views
{
    /// <summary>
    /// Page for picking an order's items; every control binds to paths on the view model or, inside
    /// item cards, on a PickItemModel.
    /// </summary>
    public class PickItemPage : ContentPage
    {
        /// <summary>
        /// Binding context for the whole page and the source of every request event; it is set once
        /// and never replaced.
        /// </summary>
        private readonly PickItemViewModel _vm;

        /// <summary>
        /// Assigned in BuildUI, which the constructor runs, so OnAppearing and the request handlers
        /// can use it without a null check.
        /// </summary>
        private CollectionView _itemsCollection = null!;
        /// <summary>
        /// Also created in BuildUI; OnAppearing, OnRequestEntryFocus and OnItemSelected all depend
        /// on it being set.
        /// </summary>
        private ItemMasterComboBox _searchCombo = null!;
        /// <summary>
        /// Set on the first Loaded event, so LoadAsync runs only once even if Loaded fires again.
        /// </summary>
        private bool _initialLoadDone;

        /// <summary>
        /// The binding context is set before BuildUI, so the bindings created there resolve against
        /// the view model straight away.
        /// </summary>
        public PickItemPage(PickItemViewModel vm)
        {
            _vm = vm;
            BindingContext = _vm;

            // The title follows Order.OrderNumber and is rebuilt when Order changes; stringFormat
            // puts the number at {0}, so order number 1042 gives the pick text, the item concept,
            // then "— #1042".
            SetBinding(TitleProperty, new Binding(nameof(PickItemViewModel.Order) + ".OrderNumber", stringFormat: ZenStrings.Pick + " " + Core.Lang.Lexicon.GetConcept("ITEMMASTER") + " — #{0}"));

            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            // Adds the shared settings toolbar to this page with refresh allowed.
            var settingsMenu = new Core.Views.SettingsToolBarMenu();
            settingsMenu.AddSettingsToolBar(this, canRefresh: true);

            BuildUI();
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Runs on every Loaded event, but the flag is set before the await, so a second Loaded
        /// during a slow load returns at once.
        /// </summary>
        private async void OnLoaded(object? sender, EventArgs e)
        {
            if (_initialLoadDone) return;
            _initialLoadDone = true;
            await _vm.LoadAsync();
        }

        /// <summary>
        /// Attaches one handler per request event each time the page shows; OnDisappearing removes
        /// the same seven, so repeated visits never stack duplicate handlers.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            _vm.RequestPageClose += OnRequestPageClose;
            _vm.RequestUnfocus += OnRequestUnfocus;
            _vm.RequestSelection += OnRequestSelection;
            _vm.RequestScrollToItem += OnRequestScrollToItem;
            _vm.RequestShowAlert += OnRequestShowAlert;
            _vm.RequestEntryFocus += OnRequestEntryFocus;
            _vm.RequestOpenSerialPicker += OnRequestOpenSerialPicker;

            // Puts focus in the search entry on every appearance, so the user can type or scan
            // without tapping it first.
            _searchCombo.SetEntryFocus();
        }

        /// <summary>
        /// Finds the requested item by its position in the bound list and centres it; a null item,
        /// a list of another type or an item not in the list does nothing.
        /// </summary>
        private void OnRequestScrollToItem(PickItemModel obj)
        {
            if (obj is null || _itemsCollection?.ItemsSource is not IEnumerable<PickItemModel> source) return;
            // Copies the source into a list so IndexOf works on any enumerable; for an item third
            // in the list, index is 2 and ScrollTo centres row 2.
            var items = source.ToList();
            var index = items.IndexOf(obj);
            if (index < 0) return;
            try
            {
                _itemsCollection.ScrollTo(index, position: ScrollToPosition.Center, animate: true);
            }
            catch
            {
                // Swallow — the CollectionView may have been disposed if the page was torn
                // down between request and execution, or the index may have shifted.
            }
        }

        /// <summary>
        /// Puts focus back in the search entry when the view model asks for it.
        /// </summary>
        private void OnRequestEntryFocus()
        {
            _searchCombo.SetEntryFocus();
        }

        /// <summary>
        /// Shows the alert; because the handler is async void, the view model does not wait for the
        /// user to dismiss it.
        /// </summary>
        private async void OnRequestShowAlert(string title, string message, string cancel)
        {
            await DisplayAlert(title, message, cancel);
        }

        /// <summary>
        /// Opens the serial sheet for the given item, in the same way as tapping a card's serial
        /// chip.
        /// </summary>
        private async void OnRequestOpenSerialPicker(Models.PickItemModel item)
        {
            await Navigation.PushModalAsync(new SerialPickSheet(item), animated: false);
        }

        /// <summary>
        /// Detaches every handler attached in OnAppearing, so requests raised while the page is
        /// hidden do not reach it.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            _vm.RequestPageClose -= OnRequestPageClose;
            _vm.RequestUnfocus -= OnRequestUnfocus;
            _vm.RequestSelection -= OnRequestSelection;
            _vm.RequestScrollToItem -= OnRequestScrollToItem;
            _vm.RequestShowAlert -= OnRequestShowAlert;
            _vm.RequestEntryFocus -= OnRequestEntryFocus;
            _vm.RequestOpenSerialPicker -= OnRequestOpenSerialPicker;
        }

        /// <summary>
        /// Shows an action sheet and returns the chosen option, or null on Cancel; for options
        /// ["A", "B"], tapping B yields "B" and tapping Cancel yields null. No destructive button
        /// is passed.
        /// </summary>
        private Task<string?> OnRequestSelection(string title, string[] options)
        {
            return DisplayActionSheet(title, ZenStrings.Cancel, null, options)
                .ContinueWith(t => t.Result == ZenStrings.Cancel ? null : t.Result);
        }

        /// <summary>
        /// Removes this page from the navigation stack when the view model asks to close.
        /// </summary>
        private async void OnRequestPageClose()
        {
            await Navigation.PopAsync();
        }

        /// <summary>
        /// Calls Focus on the page itself through the main thread, so the request works even when
        /// raised from a background thread.
        /// </summary>
        private async void OnRequestUnfocus()
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                Focus();
            });
        }

        /// <summary>
        /// Creates the page tree once. The top row has the search combo and claim button, the
        /// middle has the card list with the confirm button under it, and the busy spinner spans
        /// both rows.
        /// </summary>
        private void BuildUI()
        {
            // Dropdown is turned off, so choices come from the combo's own selection and not from
            // a list shown under it.
            _searchCombo = new ItemMasterComboBox
            {
                DisableDropdown = true
            };
            // The search combo is enabled only while CanPick is true.
            _searchCombo.SetBinding(IsEnabledProperty, nameof(_vm.CanPick));
            _searchCombo.SelectionChanged += OnItemSelected;
            // Copies the combo text into SearchText on every change, so the view model always sees
            // the current input.
            _searchCombo.TextChanged += (s, e) =>
            {
                _vm.SearchText = _searchCombo.Text;
            };
            // Alerts raised by the combo box are shown by this page.
            _searchCombo.RequestAlert += async (title, message, cancel) =>
            {
                await DisplayAlert(title, message, cancel);
            };

            var claimButton = new EnhancedButton
            {
                Text = ZenStrings.Claim,
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                TextColor = Colors.White,
                BackgroundColor = ZenColor.SaveButtonBackground,
                CornerRadius = 10,
                Padding = new Thickness(16, 8),
                HeightRequest = 44,
                VerticalOptions = LayoutOptions.Center
            };
            // The claim button is bound only to IsBusy for enabling and not to CanPick, so it
            // stays usable while picking is locked. Its text comes from CanPick through
            // BoolToClaimTextConverter.
            claimButton.SetBinding(Button.CommandProperty, nameof(_vm.HandleClaimCommand));
            claimButton.SetBinding(Button.TextProperty,
                new Binding(nameof(_vm.CanPick), converter: new BoolToClaimTextConverter()));
            claimButton.SetBinding(IsEnabledProperty,
                new Binding(nameof(_vm.IsBusy), converter: new Core.Views.InverseBoolConverter()));

            // The combo takes all remaining width (star) and the claim button takes only what it
            // needs (auto).
            var comboRow = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 8,
                Padding = new Thickness(0, 4, 8, 0),
                Children = { _searchCombo, claimButton }
            };
            Grid.SetColumn(_searchCombo, 0);
            Grid.SetColumn(claimButton, 1);

            // Selection is turned off, so tapping a card selects nothing; the user acts through
            // controls inside each card. The empty view shows when Items has no entries.
            _itemsCollection = new CollectionView
            {
                ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical)
                {
                    ItemSpacing = 12
                },
                SelectionMode = SelectionMode.None,
                EmptyView = CreateEmptyView(),
                ItemTemplate = new DataTemplate(CreateItemCard)
            };
            _itemsCollection.SetBinding(ItemsView.ItemsSourceProperty, nameof(_vm.Items));
            // The whole list, with every stepper and chip in it, is disabled while CanPick is
            // false.
            _itemsCollection.SetBinding(IsEnabledProperty, nameof(_vm.CanPick));

            var confirmButton = new EnhancedButton
            {
                Text = ZenStrings.ConfirmPick,
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                TextColor = Colors.White,
                BackgroundColor = ZenColor.SaveButtonBackground,
                CornerRadius = 14,
                HeightRequest = 52,
                HorizontalOptions = LayoutOptions.Fill,
                Margin = new Thickness(20, 12, 20, 24)
            };
            // The confirm button runs ConfirmPickCommand and is enabled by CanPick, like the list
            // and search box.
            confirmButton.SetBinding(Button.CommandProperty, nameof(_vm.ConfirmPickCommand));
            confirmButton.SetBinding(IsEnabledProperty,
                new Binding(nameof(_vm.CanPick)));

            // The list fills the star row and the confirm button sits in the auto row below it.
            var listGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Star),
                    new RowDefinition(GridLength.Auto)
                }
            };
            listGrid.Add(_itemsCollection);
            Grid.SetRow(confirmButton, 1);
            listGrid.Add(confirmButton);

            // The spinner is visible and running only while IsBusy is true.
            var busyIndicator = new ActivityIndicator
            {
                Color = ZenColor.SaveButtonBackground,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(_vm.IsBusy));
            busyIndicator.SetBinding(IsVisibleProperty, nameof(_vm.IsBusy));

            // The busy indicator spans both rows and is added last, so it draws over the top row
            // and the list.
            Content = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star)
                },
                RowSpacing = 4,
                Children =
                {
                    comboRow,
                    listGrid,
                    busyIndicator
                }
            };
            Grid.SetRow(comboRow, 0);
            Grid.SetRow(listGrid, 1);
            Grid.SetRowSpan(busyIndicator, 2);
        }

        /// <summary>
        /// Content for an empty list: an icon and two grey lines of text, each built from the
        /// localized item concept.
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
                        Text = "\ue1a1",
                        FontSize = 48,
                        HorizontalTextAlignment = TextAlignment.Center,
                        TextColor = Colors.Gray,
                        VerticalOptions = LayoutOptions.Center,
                        HorizontalOptions = LayoutOptions.Center
                    },
                    new Label
                    {
                        Text = "No " + Core.Lang.Lexicon.GetConcept("ITEMMASTER") + " to " + ZenStrings.Pick,
                        FontSize = 20,
                        FontAttributes = FontAttributes.Bold,
                        HorizontalTextAlignment = TextAlignment.Center,
                        TextColor = Colors.Gray,
                        VerticalOptions = LayoutOptions.Center,
                        HorizontalOptions = LayoutOptions.Center
                    },
                    new Label
                    {
                        Text = "Allocated " + Core.Lang.Lexicon.GetConcept("ITEMMASTER") + " will appear here",
                        FontSize = 14,
                        HorizontalTextAlignment = TextAlignment.Center,
                        TextColor = Colors.LightGray,
                        VerticalOptions = LayoutOptions.Center,
                        HorizontalOptions = LayoutOptions.Center
                    }
                }
            };
        }

        /// <summary>
        /// Template factory called for each card the list creates. The card's binding context is
        /// one PickItemModel, so every path below refers to that model.
        /// </summary>
        private View CreateItemCard()
        {
            var card = new Border
            {
                StrokeThickness = 1,
                Padding = new Thickness(16),
                HorizontalOptions = LayoutOptions.Fill
            };

            card.StrokeShape = new RoundRectangle { CornerRadius = 12 };
            card.Shadow = new Shadow
            {
                Opacity = 0.12f,
                Offset = new Point(0, 2),
                Radius = 6
            };

            // The card background and border colour follow the light or dark app theme.
            card.SetAppThemeColor(BackgroundColorProperty, Colors.White, Color.FromArgb("#2D2D2D"));
            card.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("#E0E0E0"), Color.FromArgb("#404040"));

            // While IsActive is true, the trigger replaces the themed stroke colour with
            // QuaralixBlue and the thickness with 2. When it turns false, the themed values come
            // back.
            card.Triggers.Add(new DataTrigger(typeof(Border))
            {
                Binding = new Binding(nameof(PickItemModel.IsActive)),
                Value = true,
                Setters =
                {
                    new Setter { Property = Border.StrokeProperty, Value = ZenColor.QuaralixBlue },
                    new Setter { Property = Border.StrokeThicknessProperty, Value = 2d }
                }
            });

            var content = new VerticalStackLayout
            {
                Spacing = 10
            };

            // Header columns are a fixed 44 for the image, star for the item text and auto for the
            // status pill.
            var headerRow = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(44)),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 12
            };

            // The placeholder tile uses the button colour at 12% alpha in light theme and 25% in
            // dark.
            var imagePlaceholderBg = ZenColor.SaveButtonBackground.WithAlpha(0.12f);
            var imagePlaceholderBgDark = ZenColor.SaveButtonBackground.WithAlpha(0.25f);
            var imageContainer = new Border
            {
                HeightRequest = 40,
                WidthRequest = 40,
                StrokeThickness = 0,
                VerticalOptions = LayoutOptions.Center,
                StrokeShape = new RoundRectangle { CornerRadius = 10 }
            };
            imageContainer.SetAppThemeColor(BackgroundColorProperty,
                imagePlaceholderBg,
                imagePlaceholderBgDark);

            var placeholder = new Label
            {
                FontFamily = "GoogleIcons",
                Text = "\ue1ca",
                FontSize = 20,
                TextColor = ZenColor.SaveButtonBackground,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            // Placeholder visibility comes from ItemImageSource through NullToBoolConverter.
            placeholder.SetBinding(IsVisibleProperty,
                new Binding(nameof(PickItemModel.ItemImageSource), converter: new NullToBoolConverter()));

            var itemImage = new Image
            {
                HeightRequest = 36,
                WidthRequest = 36,
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            itemImage.SetBinding(Image.SourceProperty, nameof(PickItemModel.ItemImageSource));

            // The placeholder and the image share one grid cell, so the image draws over the
            // placeholder when both show.
            imageContainer.Content = new Grid
            {
                Children =
                {
                    placeholder,
                    itemImage
                }
            };
            Grid.SetColumn(imageContainer, 0);
            Grid.SetRow(imageContainer, 0);

            var itemInfo = new VerticalStackLayout
            {
                Spacing = 2,
                VerticalOptions = LayoutOptions.Center
            };

            var skuLabel = new Label
            {
                FontSize = 15,
                FontAttributes = FontAttributes.Bold
            };
            skuLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            skuLabel.SetBinding(Label.TextProperty, nameof(PickItemModel.SKU));

            var descLabel = new Label
            {
                FontSize = 13,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1
            };
            descLabel.SetAppThemeColor(Label.TextColorProperty, Colors.DimGray, Colors.LightGray);
            descLabel.SetBinding(Label.TextProperty, nameof(PickItemModel.Description));

            // The location line is an icon label followed by LocationName.
            var locationRow = new HorizontalStackLayout
            {
                Spacing = 4
            };
            locationRow.Add(new Label
            {
                FontFamily = "GoogleIcons",
                Text = "\ue0c8",
                FontSize = 12,
                TextColor = Colors.Gray,
                VerticalOptions = LayoutOptions.Center
            });
            var locLabel = new Label
            {
                FontSize = 12,
                TextColor = Colors.Gray,
                VerticalOptions = LayoutOptions.Center
            };
            locLabel.SetBinding(Label.TextProperty, nameof(PickItemModel.LocationName));
            locationRow.Add(locLabel);

            itemInfo.Add(skuLabel);
            itemInfo.Add(descLabel);
            itemInfo.Add(locationRow);

            var statusPill = new Border
            {
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 8 },
                Padding = new Thickness(10, 6),
                VerticalOptions = LayoutOptions.Center
            };
            // The pill background is StatusColor passed through ColorAlphaConverter, while the
            // text uses StatusColor unchanged.
            statusPill.SetBinding(BackgroundColorProperty,
                new Binding(nameof(PickItemModel.StatusColor), converter: new ColorAlphaConverter()));

            var statusBadgeLabel = new Label
            {
                FontSize = 13,
                FontAttributes = FontAttributes.Bold
            };
            statusBadgeLabel.SetBinding(Label.TextProperty, nameof(PickItemModel.PickedDisplay));
            statusBadgeLabel.SetBinding(Label.TextColorProperty, nameof(PickItemModel.StatusColor));
            statusPill.Content = statusBadgeLabel;

            headerRow.Add(imageContainer);
            Grid.SetColumn(itemInfo, 1);
            headerRow.Add(itemInfo);
            Grid.SetColumn(statusPill, 2);
            headerRow.Add(statusPill);
            content.Add(headerRow);

            // Progress binds to the model; the ProgressBar draws values from 0 to 1.
            var progressBar = new ProgressBar
            {
                HeightRequest = 6
            };
            progressBar.SetBinding(ProgressBar.ProgressProperty, nameof(PickItemModel.Progress));
            progressBar.SetAppThemeColor(ProgressBar.ProgressColorProperty,
                ZenColor.SaveButtonBackground, ZenColor.SaveButtonBackground);
            progressBar.SetAppThemeColor(BackgroundColorProperty,
                ZenColor.SaveButtonBackground.WithAlpha(0.12f),
                ZenColor.SaveButtonBackground.WithAlpha(0.25f));
            content.Add(progressBar);

            var metadataRow = new HorizontalStackLayout
            {
                Spacing = 8
            };
            // The lot and expiry visibility paths are string literals, so renaming HasLot or
            // HasExpiry on the model is not caught by the compiler.
            metadataRow.Add(CreateMetadataTag("\ue9ef", nameof(PickItemModel.LotNumber), "HasLot"));
            metadataRow.Add(CreateMetadataTag("\uebcc", nameof(PickItemModel.ExpiryDisplay), "HasExpiry"));
            metadataRow.Add(CreateSerialIndicatorTag());
            content.Add(metadataRow);

            var bottomRow = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                VerticalOptions = LayoutOptions.Center
            };

            // The status badge repeats the pill pattern: the background goes through
            // ColorAlphaConverter and the text colour is StatusColor, but the text here is
            // StatusDisplay.
            var binOnly = new Border
            {
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 10 },
                Padding = new Thickness(10, 4),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start
            };
            binOnly.SetBinding(BackgroundColorProperty,
                new Binding(nameof(PickItemModel.StatusColor), converter: new ColorAlphaConverter()));
            var binLabel = new Label
            {
                FontSize = 11,
                FontAttributes = FontAttributes.Bold
            };
            binLabel.SetBinding(Label.TextProperty, nameof(PickItemModel.StatusDisplay));
            binLabel.SetBinding(Label.TextColorProperty, nameof(PickItemModel.StatusColor));
            binOnly.Content = binLabel;

            // The quantity stepper counts whole units from 0 up to MaxPickable, holds
            // SessionPickQuantity and is hidden for serialized items.
            var counterCompact = new Core.Views.Elements.EntryStepper
            {
                Minimum = 0,
                Step = 1,
                IsInteger = true,
                ButtonHeight = 38,
                ButtonWidth = 44,
                EntryWidth = 52,
                FontSize = 15,
                CornerRadius = 8,
                VerticalOptions = LayoutOptions.Center
            };
            counterCompact.SetBinding(Core.Views.Elements.EntryStepper.ValueProperty,
                nameof(PickItemModel.SessionPickQuantity));
            counterCompact.SetBinding(Core.Views.Elements.EntryStepper.MaximumProperty,
                nameof(PickItemModel.MaxPickable));
            counterCompact.SetBinding(IsVisibleProperty,
                new Binding(nameof(PickItemModel.Serialized),
                    converter: new Core.Views.InverseBoolConverter()));

            // Rich control for serialized items. Tapping anywhere opens the serial pick sheet.
            var serialChip = CreateScanSerialsChip();

            // The stepper and the serial chip share one cell; their visibilities are opposite
            // bindings of Serialized, so exactly one of them shows.
            var countSlot = new Grid();
            countSlot.Children.Add(counterCompact);
            countSlot.Children.Add(serialChip);

            bottomRow.Add(binOnly);
            Grid.SetColumn(countSlot, 1);
            bottomRow.Add(countSlot);
            content.Add(bottomRow);

            card.Content = content;
            return card;
        }

        /// <summary>
        /// Rich anchor control for serialized items on the pick page. Shows a
        /// serials icon + serial count badge + a chevron affordance. Tapping
        /// anywhere opens [SerialPickSheet] for the row's binding. Visibility
        /// flips on [PickItemModel.Serialized].
        /// </summary>
        private View CreateScanSerialsChip()
        {
            // The border is tinted with the button colour: the stroke is 40% alpha in both themes,
            // and the background is 8% in light and 20% in dark.
            var chip = new Border
            {
                StrokeThickness = 1,
                Padding = new Thickness(10, 6),
                VerticalOptions = LayoutOptions.Center
            };
            chip.StrokeShape = new RoundRectangle { CornerRadius = 10 };
            // Visible only for serialized items, the mirror of the stepper's InverseBoolConverter
            // binding.
            chip.SetBinding(IsVisibleProperty, nameof(PickItemModel.Serialized));
            chip.SetAppThemeColor(Border.StrokeProperty,
                ZenColor.SaveButtonBackground.WithAlpha(0.40f),
                ZenColor.SaveButtonBackground.WithAlpha(0.40f));
            chip.SetAppThemeColor(BackgroundColorProperty,
                ZenColor.SaveButtonBackground.WithAlpha(0.08f),
                ZenColor.SaveButtonBackground.WithAlpha(0.20f));

            var row = new HorizontalStackLayout
            {
                Spacing = 6
            };

            row.Add(new Label
            {
                FontFamily = "GoogleIcons",
                Text = "\uef6b",
                FontSize = 13,
                TextColor = ZenColor.SaveButtonBackground,
                VerticalOptions = LayoutOptions.Center
            });

            var iconLabel = new Label
            {
                FontSize = 13,
                FontAttributes = FontAttributes.Bold,
                TextColor = ZenColor.SaveButtonBackground,
                VerticalOptions = LayoutOptions.Center
            };
            // The count text comes from SerialCountDisplay on the row's model.
            iconLabel.SetBinding(Label.TextProperty, nameof(PickItemModel.SerialCountDisplay));
            row.Add(iconLabel);

            row.Add(new Label
            {
                FontFamily = "GoogleIcons",
                Text = "\ue315",
                FontSize = 14,
                TextColor = ZenColor.SaveButtonBackground,
                VerticalOptions = LayoutOptions.Center
            });

            chip.Content = row;

            // The tap lands on the chip Border, whose binding context is inherited from the card;
            // the handler reads the item from there.
            var tap = new TapGestureRecognizer();
            tap.Tapped += OnScanSerialsChipTapped;
            chip.GestureRecognizers.Add(tap);

            return chip;
        }

        /// <summary>
        /// Opens the serial sheet for the tapped card's item; a sender that is not a visual
        /// element, or that has no PickItemModel context, is ignored.
        /// </summary>
        private async void OnScanSerialsChipTapped(object? sender, TappedEventArgs e)
        {
            if (sender is not VisualElement ve) return;
            if (ve.BindingContext is not PickItemModel item) return;
            await Navigation.PushModalAsync(new SerialPickSheet(item), animated: false);
        }

        /// <summary>
        /// Builds a small bordered tag: an icon, a label bound to textBinding, and visibility bound
        /// to visibilityBinding, both paths on the row's model.
        /// </summary>
        private View CreateMetadataTag(string icon, string textBinding, string visibilityBinding)
        {
            var tag = new Border
            {
                StrokeThickness = 1,
                Padding = new Thickness(8, 3)
            };
            tag.StrokeShape = new RoundRectangle { CornerRadius = 8 };
            tag.SetAppThemeColor(Border.StrokeProperty,
                Color.FromArgb("#E0E0E0"), Color.FromArgb("#404040"));
            tag.SetAppThemeColor(BackgroundColorProperty,
                Color.FromArgb("#FAFAFA"), Color.FromArgb("#363636"));
            // visibilityBinding is used as a plain path, so the named property must exist on
            // PickItemModel or the tag keeps its default visibility.
            tag.SetBinding(IsVisibleProperty, visibilityBinding);

            var content = new HorizontalStackLayout
            {
                Spacing = 4
            };

            content.Add(new Label
            {
                FontFamily = "GoogleIcons",
                Text = icon,
                FontSize = 11,
                TextColor = Colors.Gray,
                VerticalOptions = LayoutOptions.Center
            });

            var label = new Label
            {
                FontSize = 11,
                TextColor = Colors.Gray,
                VerticalOptions = LayoutOptions.Center
            };
            label.SetBinding(Label.TextProperty, textBinding);
            content.Add(label);

            tag.Content = content;
            return tag;
        }

        /// <summary>
        /// Small read-only tag shown next to Lot/Expiry when the item is
        /// serialized. This is just a visual indicator.
        /// </summary>
        private View CreateSerialIndicatorTag()
        {
            var tag = new Border
            {
                StrokeThickness = 1,
                Padding = new Thickness(8, 3)
            };
            tag.StrokeShape = new RoundRectangle { CornerRadius = 8 };
            tag.SetAppThemeColor(Border.StrokeProperty,
                Color.FromArgb("#E0E0E0"), Color.FromArgb("#404040"));
            tag.SetAppThemeColor(BackgroundColorProperty,
                Color.FromArgb("#FAFAFA"), Color.FromArgb("#363636"));
            // Shown only when the row's item is Serialized, like the serial chip.
            tag.SetBinding(IsVisibleProperty, nameof(PickItemModel.Serialized));

            var content = new HorizontalStackLayout { Spacing = 4 };
            content.Add(new Label
            {
                FontFamily = "GoogleIcons",
                Text = "\uef6b",
                FontSize = 11,
                TextColor = Colors.Orange,
                VerticalOptions = LayoutOptions.Center
            });
            content.Add(new Label
            {
                Text = "Serial",
                FontSize = 11,
                TextColor = Colors.Orange,
                VerticalOptions = LayoutOptions.Center
            });
            tag.Content = content;
            return tag;
        }

        /// <summary>
        /// Handles a pick from the combo box; a null item returns at once, which also covers a
        /// change raised with null by clearing SelectedItem below.
        /// </summary>
        private async void OnItemSelected(object? sender, object? selectedItem)
        {
            if (selectedItem is null) return;
            // Clears the selection so that picking the same item again raises a new change.
            _searchCombo.SelectedItem = null;
            // Passes the item with the trimmed search text; "  ABC-1 " becomes "ABC-1", and null
            // text becomes "".
            await _vm.HandleItemScannedCommand.ExecuteAsync((selectedItem, _searchCombo.Text?.Trim() ?? ""));
        }
    }
}
