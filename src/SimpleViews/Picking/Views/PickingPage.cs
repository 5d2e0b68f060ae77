/*
 * Builds a code-only MAUI page that lists orders for picking and binds to the PickingViewModel
 * passed to the constructor. The constructor sets the binding context and builds the layout once.
 * The first load runs from the Loaded event, and later loads come from OnAppearing,
 * pull-to-refresh or the public RefreshAsync, all through LoadAsync. A search combo bound to
 * AllOrders pushes typed text into SearchText and opens a chosen OrderModel through
 * OpenOrderCommand, while the card list binds to Orders. Card bindings resolve against each
 * OrderModel, except the tap command, which binds straight to the view model.
 */
using CommunityToolkit.Mvvm.Input;
using Core.Lang;
using Core.Rest;
using Core.SimpleViews.Picking.Models;
using Core.SimpleViews.Picking.ViewModels;
using Core.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using System;
using System.Globalization;
using System.Threading.Tasks;
using ZenColor = Core.ZenColor;
using ZenStrings = Core.ZenLocalization.ZenStrings;

namespace Core.SimpleViews.Picking.Views
{
    public class PickingPage : ContentPage
    {
        /// <summary>
        /// Serves as the page's BindingContext and also as the explicit source for each card's tap
        /// command, because a card's own context is its OrderModel.
        /// </summary>
        private readonly PickingViewModel _vm;
        private RefreshView _refreshView;
        private MVVMComboBox _searchCombo;
        /// <summary>
        /// Decides which handler does the first load. It is set before the await, so another Loaded
        /// event raised while that load runs returns at once instead of starting a second one.
        /// </summary>
        private bool _initialLoadDone;

        public PickingPage(PickingViewModel vm)
        {
            _vm = vm;
            BindingContext = _vm;

            Title = string.Format(ZenStrings.Picking, Lexicon.GetConcept("ORDERS"));
            this.SetAppThemeColor(
                VisualElement.BackgroundColorProperty,
                ZenColor.PageBackground,
                ZenColor.PageBackgroundDark);

            new SettingsToolBarMenu().AddSettingsToolBar(this, true, false);
            BuildUI();
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Only the first Loaded event loads data. Every later one returns at the guard.
        /// </summary>
        private async void OnLoaded(object sender, System.EventArgs e)
        {
            if (_initialLoadDone) return;
            _initialLoadDone = true;
            await _vm.LoadAsync();
        }

        /// <summary>
        /// While the flag is still false, nothing loads here and the first load is left to
        /// OnLoaded. Once the flag is set, every reappearance of the page reloads the lists.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            if (_initialLoadDone)
                await _vm.LoadAsync();
            // Focus goes to the search entry after any reload has finished, so typing or scanning
            // can start at once. _searchCombo is never null here because BuildUI assigns it in the
            // constructor.
            _searchCombo.SetEntryFocus();
        }

        /// <summary>
        /// Lays out three rows: instruction text, the search combo, and the refreshable card list.
        /// A busy indicator sits over all three rows.
        /// </summary>
        private void BuildUI()
        {
            var instructionLabel = CreateLabel(
                $"{ZenStrings.Pick} {Lexicon.GetConcept("CUSTOMERORDER")} and {Lexicon.GetConcept("TRANSFERORDER")}",
                14, FontAttributes.None,
                Colors.Gray, Colors.Gray);
            instructionLabel.Margin = new Thickness(20, 8, 20, 0);

            _searchCombo = new MVVMComboBox
            {
                Placeholder = string.Format(ZenStrings.SearchScanObject, Lexicon.GetConcept("ORDERS")),
                IncludeBarcode = true,
                IsEditable = true,
                Margin = new Thickness(20, 0),
                DisplayMemberPath = "OrderNumber",
                ExactMatchFunction = (order, text) =>
                {
                    // A typed or scanned value is an exact match when it equals the order number
                    // ignoring case, or parses to a non-zero integer equal to CustomerId or
                    // TransferOrderId. For example, "so-100" matches order "SO-100", and "42"
                    // matches an order whose CustomerId or TransferOrderId is 42.
                    if ((order as OrderModel)?.OriginalOrder is not Order ord) return false;
                    if (string.Equals(ord.OrderNumber, text, StringComparison.OrdinalIgnoreCase))
                        return true;
                    // When parsing fails, id stays 0. So non-numeric text and "0" both stop at the
                    // next check, and an id of zero never matches.
                    int.TryParse(text, out var id);
                    if (id == 0) return false;
                    if (id == ord.CustomerId) return true;
                    if (id == ord.TransferOrderId) return true;
                    return false;
                }
            };
            // The combo searches AllOrders, a separate view-model property from the Orders list
            // the cards show.
            _searchCombo.SetBinding(
                MVVMComboBox.ItemsSourceProperty,
                nameof(_vm.AllOrders));
            // A null new text becomes an empty string, so this handler never writes null to
            // SearchText.
            _searchCombo.TextChanged += (s, e) =>
                _vm.SearchText = e.NewTextValue ?? "";
            _searchCombo.SelectionChanged += (s, e) =>
            {
                // The selection is captured before the combo is reset. Clearing the selection and
                // the text lets the same order be picked or scanned again. If clearing raises this
                // event again, selected is null and nothing opens.
                var selected = _searchCombo.SelectedItem;
                _searchCombo.SelectedItem = null;
                _searchCombo.Text = string.Empty; //subsequent ExactMatches should being working
                // Only OrderModel selections open an order. Any other item type is dropped without
                // a message.
                if (selected is OrderModel orderValue)
                    _vm.OpenOrderCommand.Execute(orderValue);
            };

            // Selection is off, so opening an order depends on each card's tap gesture. EmptyView
            // appears whenever Orders has no items.
            var collectionView = new CollectionView
            {
                ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical)
                { ItemSpacing = 12 },
                SelectionMode = SelectionMode.None,
                EmptyView = CreateEmptyView(),
                ItemTemplate = new DataTemplate(CreateOrderCard)
            };
            collectionView.SetBinding(
                ItemsView.ItemsSourceProperty,
                nameof(_vm.Orders));

            _refreshView = new RefreshView
            {
                Padding = new Thickness(20, 10),
                Content = collectionView,
                RefreshColor = ZenColor.SaveButtonBackground
            };
            // The spinner is turned off only after LoadAsync has completed, so it stays up for the
            // whole reload.
            _refreshView.Refreshing += async (s, e) =>
            {
                await _vm.LoadAsync();
                _refreshView.IsRefreshing = false;
            };

            var activityIndicator = new ActivityIndicator
            {
                Color = ZenColor.SaveButtonBackground,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            // IsRunning and IsVisible both follow IsBusy, so the indicator is hidden rather than
            // only stopped while idle.
            activityIndicator.SetBinding(
                ActivityIndicator.IsRunningProperty,
                nameof(_vm.IsBusy));
            activityIndicator.SetBinding(
                VisualElement.IsVisibleProperty,
                nameof(_vm.IsBusy));

            var rootGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star)
                },
                RowSpacing = 5
            };

            rootGrid.Add(instructionLabel, 0, 0);
            rootGrid.Add(_searchCombo, 0, 1);
            rootGrid.Add(_refreshView, 0, 2);
            // The indicator spans all three rows of column 0 and is centred over the whole page.
            // It is added last, so it draws above the list and the search box.
            rootGrid.AddWithSpan(activityIndicator, 0, 0, 3, 1);

            Content = rootGrid;
        }

        /// <summary>
        /// Shown by the CollectionView in place of cards when its Orders source is empty.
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
                    FontFamily = "GoogleIcons",
                    Text = "\ue8cc",
                    FontSize = 48,
                    HorizontalTextAlignment = TextAlignment.Center,
                    TextColor = Colors.Gray
                },
                CreateLabel($"No {Lexicon.GetConcept("ORDERS")} available",
                    20, FontAttributes.Bold, Colors.Gray, Colors.Gray),
                CreateLabel("Orders ready to pick will appear here",
                    14, FontAttributes.None,
                    Colors.LightGray, Colors.LightGray)
            }
        };

        /// <summary>
        /// The DataTemplate calls this factory to build fresh controls for each card. Bindings
        /// without an explicit source resolve against the card's OrderModel.
        /// </summary>
        private View CreateOrderCard()
        {
            var card = new Border
            {
                StrokeThickness = 1,
                Padding = 16,
                HorizontalOptions = LayoutOptions.Fill,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
                {
                    CornerRadius = 12
                },
                Shadow = new Shadow
                {
                    Opacity = 0.12f,
                    Offset = new Point(0, 2),
                    Radius = 6
                }
            };
            card.SetAppThemeColor(
                VisualElement.BackgroundColorProperty,
                Colors.White,
                Color.FromArgb("#2D2D2D"));
            card.SetAppThemeColor(Border.StrokeProperty,
                Color.FromArgb("#E0E0E0"),
                Color.FromArgb("#404040"));

            var tapGesture = new TapGestureRecognizer();
            // This is the same OpenOrderCommand the search combo runs. The "." parameter binding
            // passes the card's OrderModel itself as the argument.
            tapGesture.SetBinding(
                TapGestureRecognizer.CommandProperty,
                new Binding("OpenOrderCommand", source: _vm));
            tapGesture.SetBinding(
                TapGestureRecognizer.CommandParameterProperty, ".");
            card.GestureRecognizers.Add(tapGesture);

            var content = new VerticalStackLayout { Spacing = 8 };

            // The columns hold a 48-unit icon slot, a text block that takes the remaining width,
            // and a date column sized to its text.
            var headerGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(48)),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 12
            };

            var iconBorder = new Border
            {
                HeightRequest = 40,
                WidthRequest = 40,
                VerticalOptions = LayoutOptions.Center,
                StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
                {
                    CornerRadius = 10
                },
                Content = new Label
                {
                    FontFamily = "GoogleIcons",
                    Text = "\ue8cc",
                    FontSize = 20,
                    TextColor = ZenColor.SaveButtonBackground,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                }
            };
            iconBorder.SetAppThemeColor(
                VisualElement.BackgroundColorProperty,
                ZenColor.SaveButtonBackground.WithAlpha(0.12f),
                ZenColor.SaveButtonBackground.WithAlpha(0.25f));

            var numberLabel = new Label { FontAttributes = FontAttributes.Bold, FontSize = 15 };
            numberLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            numberLabel.SetBinding(Label.TextProperty, nameof(OrderModel.OrderNumber));

            var customerLabel = new Label { FontSize = 13 };
            customerLabel.SetAppThemeColor(Label.TextColorProperty, Colors.DimGray, Colors.LightGray);
            customerLabel.SetBinding(Label.TextProperty, nameof(OrderModel.CustomerName));

            var typeLabel = new Label { FontSize = 11, TextColor = Colors.Gray };
            typeLabel.SetBinding(Label.TextProperty, nameof(OrderModel.TypeDisplay));

            var textStack = new VerticalStackLayout
            {
                Spacing = 2,
                VerticalOptions = LayoutOptions.Center,
                Children = { numberLabel, customerLabel, typeLabel }
            };

            var dateLabel = new Label
            {
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center
            };
            dateLabel.SetAppThemeColor(Label.TextColorProperty,
                ZenColor.SaveButtonBackground, ZenColor.SaveButtonBackground);
            dateLabel.SetBinding(Label.TextProperty, nameof(OrderModel.DateDisplay));

            headerGrid.Add(iconBorder, 0, 0);
            headerGrid.Add(textStack, 1, 0);
            headerGrid.Add(dateLabel, 2, 0);
            content.Children.Add(headerGrid);

            var progressBar = new ProgressBar { HeightRequest = 6 };
            progressBar.SetAppThemeColor(ProgressBar.ProgressColorProperty,
                ZenColor.SaveButtonBackground, ZenColor.SaveButtonBackground);
            progressBar.SetAppThemeColor(VisualElement.BackgroundColorProperty,
                ZenColor.SaveButtonBackground.WithAlpha(0.12f),
                ZenColor.SaveButtonBackground.WithAlpha(0.25f));
            // ProgressBar draws values from 0 to 1, so Progress is read as a fraction. For
            // example, 0.25 fills a quarter of the bar.
            progressBar.SetBinding(ProgressBar.ProgressProperty, nameof(OrderModel.Progress));
            content.Children.Add(progressBar);

            var progressGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };

            var progressLabel = new Label { FontSize = 12 };
            progressLabel.SetAppThemeColor(Label.TextColorProperty,
                Colors.DimGray, Colors.LightGray);
            progressLabel.SetBinding(Label.TextProperty, nameof(OrderModel.ProgressDisplay));

            var statusBorder = new Border
            {
                StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
                {
                    CornerRadius = 10
                },
                Padding = new Thickness(10, 3)
            };
            // The badge background is StatusColor passed through ColorAlphaConverter, while the
            // label text uses StatusColor at full strength. A red status therefore shows red text
            // on a faint red fill.
            statusBorder.SetBinding(VisualElement.BackgroundColorProperty,
                new Binding(nameof(OrderModel.StatusColor),
                    converter: new ColorAlphaConverter()));

            var statusLabel = new Label { FontSize = 11 };
            statusLabel.SetBinding(Label.TextProperty, nameof(OrderModel.StatusDisplay));
            statusLabel.SetBinding(Label.TextColorProperty, nameof(OrderModel.StatusColor));

            statusBorder.Content = statusLabel;
            progressGrid.Add(progressLabel, 0, 0);
            progressGrid.Add(statusBorder, 1, 0);
            content.Children.Add(progressGrid);

            card.Content = content;
            return card;
        }

        /// <summary>
        /// Builds a label whose text colour follows the app theme, using the light colour in light
        /// theme and the dark colour in dark theme.
        /// </summary>
        private static Label CreateLabel(string text, double size,
                                         FontAttributes attrs, Color light, Color dark)
        {
            var label = new Label { Text = text, FontSize = size, FontAttributes = attrs };
            label.SetAppThemeColor(Label.TextColorProperty, light, dark);
            return label;
        }

        /// <summary>
        /// Lets code outside the page force a reload. It does not change _initialLoadDone, so the
        /// next OnLoaded or OnAppearing behaves as before.
        /// </summary>
        public async Task RefreshAsync() => await _vm.LoadAsync();
    }

    /// <summary>
    /// Works one way only. Any Color becomes the same colour at alpha 0.15, and any other value,
    /// null included, becomes gray at alpha 0.15. ConvertBack always throws NotSupportedException.
    /// </summary>
    public class ColorAlphaConverter : IValueConverter
    {
        public object Convert(object value, Type t, object p, CultureInfo c)
         => value is Color color ? color.WithAlpha(0.15f) : Colors.Gray.WithAlpha(0.15f);

        public object ConvertBack(object value, Type t, object p, CultureInfo c)
            => throw new NotSupportedException();
    }
}
