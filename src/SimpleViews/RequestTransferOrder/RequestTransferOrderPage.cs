/*
 * Builds a page in code that lists transfer orders from RequestTransferOrderViewModel and reloads
 * them from several entry points. The page's BindingContext is the view model, so the list source,
 * the load-more command and the new-request button all bind to it by name. Each list row is a
 * swipeable card: its labels bind to the order item, while its edit, delete and tap commands bind
 * explicitly back to the view model and receive the item as the parameter. Loading always goes
 * through _vm.LoadAsync with the last company id from App.Settings and the warehouse id from
 * App.LoggedInUser, and every path skips the call when either object is null.
 */
using System;
using System.Threading.Tasks;
using Core.Elements;
using Core.Lang;
using Core.Views;
using Core.ZenLocalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Core.SimpleViews.RequestTransferOrder
{
    /// <summary>
    /// The page owns no order data itself; it only builds controls, wires bindings and decides when
    /// to ask the view model to reload.
    /// </summary>
    public class RequestTransferOrderPage : ContentPage
    {
        /// <summary>
        /// Used both as the page BindingContext and as the explicit binding source inside item
        /// templates, where the inherited context is the order item instead.
        /// </summary>
        private readonly RequestTransferOrderViewModel _vm;
        private CollectionView _transferOrderCollectionView;
        private EnhancedButton _requestNewTransferOrderButton;
        private RefreshView _refreshView;

        /// <summary>
        /// Set on the first Loaded event, before the null checks, so OnLoaded runs its body at most
        /// once and OnAppearing can use it to know that the first load has been attempted.
        /// </summary>
        private bool _initialLoadDone;
        /// <summary>
        /// Guards RefreshAsync only; the pull-to-refresh handler and the lifecycle handlers do not
        /// check or set it.
        /// </summary>
        private bool _isRefreshing;

        public RequestTransferOrderPage(RequestTransferOrderViewModel vm)
        {
            _vm = vm;
            // Controls created in BuildUI inherit this context, which is what lets their
            // string-based binding paths such as Orders and LoadMoreCommand resolve.
            BindingContext = _vm;

            var settingsToolBarMenu = new SettingsToolBarMenu();
            settingsToolBarMenu.AddSettingsToolBar(this, true, false);

            Title = "Transfer Orders";
            this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

            BuildUI();

            // Loaded can fire again when the page re-enters the visual tree, so OnLoaded relies on
            // _initialLoadDone to ignore repeats.
            Loaded += OnLoaded;
        }

        /// <summary>
        /// async void because it overrides a lifecycle method; the awaited load runs after
        /// base.OnAppearing returns and its exceptions are not caught here.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // Reloads only once OnLoaded has set the flag, so this path refreshes the list on
            // later returns to the page while OnLoaded handles the first load.
            if (_initialLoadDone && App.Settings != null && App.LoggedInUser != null)
            {
                await _vm.LoadAsync(App.Settings.lastcompanyid, App.LoggedInUser.whid);
            }
        }

        private async void OnLoaded(object sender, EventArgs e)
        {
            if (_initialLoadDone) return;
            // The flag is set before the null check, so if settings or user are missing on first
            // load this handler will not retry; later loads come from OnAppearing, pull-to-refresh
            // or RefreshAsync.
            _initialLoadDone = true;

            if (App.Settings == null || App.LoggedInUser == null)
                return;

            await _vm.LoadAsync(App.Settings.lastcompanyid, App.LoggedInUser.whid);
        }

        private void BuildUI()
        {
            // The localized format string receives the lexicon term for the warehouse transfer
            // concept as its argument, so the displayed wording follows the lexicon rather than a
            // fixed literal.
            var titleLabel = new Label
            {
                Text = string.Format(
                    ZenStrings.RequestWarehouseTransfer,
                    Lexicon.GetConcept("WAREHOUSETRANSFER")),
                FontSize = 28,
                FontAttributes = FontAttributes.Bold
            };
            titleLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);

            var headerStack = new VerticalStackLayout
            {
                Padding = new Thickness(20, 20, 20, 10),
                Spacing = 4,
                Children =
                {
                    titleLabel,
                    new Label
                    {
                        Text = $"Manage your {Lexicon.GetConcept("TRANSFERORDER")} requests",
                        FontSize = 14,
                        TextColor = Colors.Gray
                    }
                }
            };

            // RemainingItemsThreshold of 5 makes the collection raise its threshold-reached
            // command when scrolling comes within five items of the end of the bound source, which
            // drives paging through LoadMoreCommand.
            _transferOrderCollectionView = new CollectionView
            {
                ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical)
                {
                    ItemSpacing = 16
                },
                SelectionMode = SelectionMode.None,
                EmptyView = CreateEmptyView(),
                ItemTemplate = new DataTemplate(CreateSwipeItemTemplate),
                HorizontalOptions = LayoutOptions.Fill,
                RemainingItemsThreshold = 5
            };

            _transferOrderCollectionView.SetBinding(ItemsView.ItemsSourceProperty, nameof(RequestTransferOrderViewModel.Orders));
            _transferOrderCollectionView.SetBinding(ItemsView.RemainingItemsThresholdReachedCommandProperty, nameof(RequestTransferOrderViewModel.LoadMoreCommand));

            _refreshView = new RefreshView
            {
                Padding = new Thickness(20, 10),
                Content = _transferOrderCollectionView,
                RefreshColor = ZenColor.SaveButtonBackground,
                HorizontalOptions = LayoutOptions.Fill
            };

            // The handler swallows load errors and writes them to debug output so the refresh
            // spinner can still be cleared.
            _refreshView.Refreshing += async (s, e) =>
            {
                try
                {
                    if (App.Settings != null && App.LoggedInUser != null)
                    {
                        await _vm.LoadAsync(App.Settings.lastcompanyid, App.LoggedInUser.whid);
                    }
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine(ex);
                }
                finally
                {
                    // Runs in finally so the refresh indicator is turned off whether the load
                    // succeeds, throws or is skipped because settings or user are null.
                    _refreshView.IsRefreshing = false;
                }
            };

            var buttonShadow = new Shadow
            {
                Opacity = 0.3f,
                Offset = new Point(0, 4),
                Radius = 8
            };
            // The shadow brush flips with the app theme, black in light mode and white in dark
            // mode, so it stays visible on both backgrounds.
            buttonShadow.SetAppThemeColor(Shadow.BrushProperty, Colors.Black, Colors.White);

            _requestNewTransferOrderButton = new EnhancedButton
            {
                Text = "+ New Transfer Request",
                FontAttributes = FontAttributes.Bold,
                FontSize = 16,
                BackgroundColor = ZenColor.SaveButtonBackground,
                TextColor = Colors.White,
                CornerRadius = 5,
                HeightRequest = 50,
                Margin = new Thickness(20, 10, 20, 20),
                Shadow = buttonShadow
            };

            // The command comes from the page-level BindingContext, so the button's enabled state
            // follows the view model command's CanExecute.
            _requestNewTransferOrderButton.SetBinding(Button.CommandProperty,
                nameof(RequestTransferOrderViewModel.RequestNewTransferOrderCommand));

            // The header and button rows size to their content and the middle star row takes all
            // remaining height, so the list scrolls between a fixed header and a fixed button.
            var grid = new Grid
            {
                HorizontalOptions = LayoutOptions.Fill,
                RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = GridLength.Auto }
                },
                RowSpacing = 0
            };

            grid.Add(headerStack, 0, 0);
            grid.Add(_refreshView, 0, 1);
            grid.Add(_requestNewTransferOrderButton, 0, 2);

            Content = grid;
        }

        /// <summary>
        /// Shown by the CollectionView whenever the bound Orders source has no items.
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
                        Text = "\uf1d5",
                        FontSize = 48,
                        HorizontalTextAlignment = TextAlignment.Center,
                        TextColor = Colors.Gray
                    },
                    new Label
                    {
                        Text = "No Transfer Orders",
                        FontSize = 20,
                        FontAttributes = FontAttributes.Bold,
                        HorizontalTextAlignment = TextAlignment.Center,
                        TextColor = Colors.Gray
                    },
                    new Label
                    {
                        Text = "Tap the button below to create your first transfer order request",
                        FontSize = 14,
                        HorizontalTextAlignment = TextAlignment.Center,
                        TextColor = Colors.LightGray,
                        MaxLines = 2
                    }
                }
            };
        }

        /// <summary>
        /// Called once per realized row; the returned SwipeView's BindingContext becomes the order
        /// item, so any binding here without an explicit source resolves against that item.
        /// </summary>
        private object CreateSwipeItemTemplate()
        {
            var swipeView = new SwipeView
            {
                HorizontalOptions = LayoutOptions.Fill
            };

            var editSwipeItem = new SwipeItemView
            {
                Content = CreateSwipeActionContent("\ue3c9", "Edit", ZenColor.SaveButtonBackground)
            };
            // source: _vm is required because the row's context is the order item; without it the
            // command path would be looked up on the item and fail to bind.
            editSwipeItem.SetBinding(SwipeItemView.CommandProperty,
                new Binding("EditOrderCommand", source: _vm));
            // The path "." passes the row's own order item to the view model command as its
            // parameter.
            editSwipeItem.SetBinding(SwipeItemView.CommandParameterProperty, ".");

            // Left items are revealed by swiping toward the right; Reveal keeps the action visible
            // until it is tapped or the swipe is closed, and Close shuts the row after the command
            // runs.
            swipeView.LeftItems = new SwipeItems { editSwipeItem };
            swipeView.LeftItems.Mode = SwipeMode.Reveal;
            swipeView.LeftItems.SwipeBehaviorOnInvoked = SwipeBehaviorOnInvoked.Close;

            var deleteSwipeItem = new SwipeItemView
            {
                Content = CreateSwipeActionContent("\ue872", "Delete", Colors.Red)
            };
            deleteSwipeItem.SetBinding(SwipeItemView.CommandProperty,
                new Binding("DeleteOrderCommand", source: _vm));
            deleteSwipeItem.SetBinding(SwipeItemView.CommandParameterProperty, ".");

            // Delete sits on the opposite side from edit, so the two actions need swipes in
            // opposite directions.
            swipeView.RightItems = new SwipeItems { deleteSwipeItem };
            swipeView.RightItems.Mode = SwipeMode.Reveal;
            swipeView.RightItems.SwipeBehaviorOnInvoked = SwipeBehaviorOnInvoked.Close;

            swipeView.Content = CreateCardContent();

            return swipeView;
        }

        /// <summary>
        /// Builds the coloured 80-wide tile for one swipe action with an icon glyph over a caption,
        /// both in white, so the text colour assumes a dark enough backgroundColor.
        /// </summary>
        private View CreateSwipeActionContent(string icon, string text, Color backgroundColor)
        {
            var container = new Border
            {
                BackgroundColor = backgroundColor,
                WidthRequest = 80,
                StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 12 }
            };

            var content = new VerticalStackLayout
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Spacing = 4,
                Children =
                {
                    new Label
                    {
                        FontFamily = "GoogleIcons",
                        Text = icon,
                        FontSize = 24,
                        TextColor = Colors.White,
                        HorizontalOptions = LayoutOptions.Center
                    },
                    new Label
                    {
                        Text = text,
                        FontSize = 12,
                        TextColor = Colors.White,
                        HorizontalOptions = LayoutOptions.Center
                    }
                }
            };

            container.Content = content;
            return container;
        }

        /// <summary>
        /// Builds the visible card of one row; its text bindings use item property names as
        /// strings, so renaming those properties on the order model breaks them silently at runtime
        /// instead of at compile time.
        /// </summary>
        private View CreateCardContent()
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
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
                {
                    CornerRadius = 12
                },
                Shadow = cardShadow,
                Padding = new Thickness(16),
                Margin = new Thickness(20, 0),
                HorizontalOptions = LayoutOptions.Fill
            };

            // Background and stroke colours switch between light and dark theme values, giving a
            // white card with a light grey edge or a dark card with a darker grey edge.
            border.SetAppThemeColor(Border.BackgroundColorProperty, Colors.White, Color.FromArgb("#2D2D2D"));
            border.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("#E0E0E0"), Color.FromArgb("#404040"));

            var tapGesture = new TapGestureRecognizer();
            // Tapping anywhere on the card runs the view model's ViewOrderCommand with the tapped
            // order item, using the same explicit-source pattern as the swipe items.
            tapGesture.SetBinding(TapGestureRecognizer.CommandProperty,
                new Binding("ViewOrderCommand", source: _vm));
            tapGesture.SetBinding(TapGestureRecognizer.CommandParameterProperty, ".");
            border.GestureRecognizers.Add(tapGesture);

            // Columns are 52 for the icon, the rest for text and 44 for the swipe hint, plus 12
            // spacing between columns; with the 16 padding on each side, the text column gets the
            // card width minus 160.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(52) },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = new GridLength(44) }
                },
                ColumnSpacing = 12,
                VerticalOptions = LayoutOptions.Center
            };

            var iconContainer = new Border
            {
                HeightRequest = 44,
                WidthRequest = 44,
                StrokeThickness = 0,
                VerticalOptions = LayoutOptions.Center,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
                Content = new Label
                {
                    FontFamily = "GoogleIcons",
                    Text = "\ue558",
                    FontSize = 22,
                    TextColor = ZenColor.SaveButtonBackground,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                }
            };
            // The tint uses the accent colour at 15% opacity in light theme and 25% in dark theme
            // so the icon background stays faint in both.
            iconContainer.SetAppThemeColor(Border.BackgroundColorProperty,
                ZenColor.SaveButtonBackground.WithAlpha(0.15f),
                ZenColor.SaveButtonBackground.WithAlpha(0.25f));

            var contentStack = new VerticalStackLayout
            {
                Spacing = 3,
                VerticalOptions = LayoutOptions.Center
            };

            var transferNoLabel = new Label
            {
                FontAttributes = FontAttributes.Bold,
                FontSize = 15,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            transferNoLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
            transferNoLabel.SetBinding(Label.TextProperty, "TransferOrderNumber");

            var warehouseLabel = new Label
            {
                FontSize = 13,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            warehouseLabel.SetAppThemeColor(Label.TextColorProperty, Colors.DimGray, Colors.LightGray);
            // stringFormat prefixes the bound warehouse name, so an origin named Central displays
            // as From: Central.
            warehouseLabel.SetBinding(Label.TextProperty, "OriginWarehouseName", stringFormat: "From: {0}");

            var dateLabel = new Label
            {
                FontSize = 12,
                TextColor = ZenColor.SaveButtonBackground,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            // Binds a string property directly, so any date formatting happens in the item model
            // rather than here.
            dateLabel.SetBinding(Label.TextProperty, "RequiredByStr");

            contentStack.Add(transferNoLabel);
            contentStack.Add(warehouseLabel);
            contentStack.Add(dateLabel);

            // Decorative only, drawn at half opacity; it has no gesture or binding and the swipe
            // itself is handled by the enclosing SwipeView.
            var swipeHint = new VerticalStackLayout
            {
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                Spacing = 2,
                Opacity = 0.5,
                Children =
                {
                    new Label
                    {
                        FontFamily = "GoogleIcons",
                        Text = "\ueb59",
                        FontSize = 18,
                        HorizontalOptions = LayoutOptions.Center
                    },
                    new Label
                    {
                        Text = "Swipe",
                        FontSize = 9,
                        HorizontalOptions = LayoutOptions.Center
                    }
                }
            };

            grid.Add(iconContainer, 0, 0);
            grid.Add(contentStack, 1, 0);
            grid.Add(swipeHint, 2, 0);

            border.Content = grid;
            return border;
        }

        /// <summary>
        /// Public entry point for reloading the list; it returns early without loading when
        /// settings or user are null or a previous RefreshAsync call is still awaiting its load.
        /// </summary>
        public async Task RefreshAsync()
        {
            if (App.Settings == null || App.LoggedInUser == null)
                return;
            // Prevents overlapping RefreshAsync calls: a second call made while the first awaits
            // LoadAsync returns immediately instead of starting another load.
            if (_isRefreshing)
            {
                return;
            }

            _isRefreshing = true;

            await _vm.LoadAsync(App.Settings.lastcompanyid, App.LoggedInUser.whid);

            // Cleared only after LoadAsync completes, so the next RefreshAsync call can load
            // again.
            _isRefreshing = false;
        }
    }
}
