/*
 * Builds the dashboard screen in code, with DashboardViewModel as BindingContext: a header with
 * avatar, greeting and warehouse, wrapping rows of stat cards and quick-action tiles, and settings
 * and logout buttons. The first Loaded event runs Initialize and then LoadAsync, and after that
 * each OnAppearing reloads the stats; _initialLoadDone ties the two together, so an appearance
 * before the first load does nothing. Tapping a tile resolves its page type, with a connectivity
 * check for picking and move-inventory pages, and pushes it. Logout clears the session in App,
 * persists settings, optionally signs out of SSO and swaps MainPage for a fresh login page.
 */
using CommunityToolkit.Maui.Views;
using Core.SimpleViews.Dashboard.ViewModels;

namespace Core.SimpleViews.Dashboard.Views;

public class DashboardPage : ContentPage
{
    /// <summary>
    /// The page only reads this view model; all state changes go through its Initialize and
    /// LoadAsync.
    /// </summary>
    readonly DashboardViewModel _vm;
    /// <summary>
    /// Set by the first Loaded event; it gates both the one-time initialisation and the later
    /// reloads in OnAppearing.
    /// </summary>
    bool _initialLoadDone;
    public DashboardPage(DashboardViewModel vm)
    {
       
        _vm = vm;
        BindingContext = _vm;
        // The page title depends on App.QuaralixMode.
        Title = App.QuaralixMode ? ZenLocalization.ZenStrings.AlloAppName : ZenLocalization.ZenStrings.ZenAppName;
        
        // Light and dark theme backgrounds switch automatically with the system theme.
        this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
        
        // --- settings menu in top right ---
        var settingsmenu = new Core.Views.SettingsToolBarMenu();
        settingsmenu.AddSettingsToolBar(this, true, false);
        
        // The whole view tree is built once here; every binding in it resolves against _vm.
        BuildUI();

       
        // Initialisation and the first data load wait for the page to be loaded rather than
        // running in the constructor.
        Loaded += OnLoaded;

    }
    async void OnLoaded(object? sender, EventArgs e)
    {
        
        // The flag makes Initialize and the first load run once per page instance even if Loaded
        // is raised again.
        if (_initialLoadDone)
            return;
        _initialLoadDone = true;
        _vm.Initialize();
        await _vm.LoadAsync();
    }

    /// <summary>
    /// async void override; exceptions from LoadAsync are already caught inside it.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Skipped before the first load so Loaded does it; afterwards, e.g. on returning from a
        // pushed page, the stats refresh.
        if (_initialLoadDone)
            await _vm.LoadAsync();
    }


    // -------------------------------------------------------------------------
    // UI Construction
    // -------------------------------------------------------------------------
    void BuildUI()
    {
        // Zero spacing because each section sets its own padding or margins.
        var root = new VerticalStackLayout { Spacing = 0 };

        root.Add(CreateHeaderSection());
        root.Add(CreateStatsSection());
        root.Add(CreateQuickActionsSection());
        root.Add(CreateFooterButtons());

        // Wrapped in a ScrollView so all four sections stay reachable on short screens.
        Content = new ScrollView { Content = root };
    }

    // -------------------------------------------------------------------------
    // Header
    // -------------------------------------------------------------------------
    View CreateHeaderSection()
    {
        // The fixed 64-unit column holds the 56-unit avatar, and the star column gives the text
        // the remaining width.
        var grid = new Grid
        {
            Padding = new Thickness(24, 24, 24, 16),
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(64)),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 16
        };

        // Avatar
        var avatar = new AvatarView
        {
            WidthRequest = 56,
            HeightRequest = 56,
            FontSize = 22,
            FontAttributes = FontAttributes.Bold,
            CornerRadius = new CornerRadius(100),
            VerticalOptions = LayoutOptions.Center
        };
        // Avatar background is the save-button colour at 15% alpha in light theme and 30% in dark;
        // the initial keeps the full colour in both.
        avatar.SetAppThemeColor(BackgroundColorProperty, 
            ZenColor.SaveButtonBackground.WithAlpha(0.15f), 
            ZenColor.SaveButtonBackground.WithAlpha(0.3f));
        avatar.SetAppThemeColor(AvatarView.TextColorProperty, 
            ZenColor.SaveButtonBackground, 
            ZenColor.SaveButtonBackground);
        // Text and image bind by property name, so these strings must match the view model's
        // AvatarText and AvatarImage.
        avatar.SetBinding(AvatarView.TextProperty, "AvatarText");
        avatar.SetBinding(AvatarView.ImageSourceProperty, "AvatarImage");
        // Greeting + warehouse
        var textStack = new VerticalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center };

        var greetingLabel = new Label { FontSize = 22, FontAttributes = FontAttributes.Bold };
        greetingLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
        greetingLabel.SetBinding(Label.TextProperty, "Greeting");

        var warehouseRow = new HorizontalStackLayout { Spacing = 6 };
        var whIcon = new Label
        {
            Text = "\uEBB8", // warehouse icon
            FontFamily = "GoogleIcons",
            FontSize = 14,
            TextColor = Colors.Gray,
            VerticalOptions = LayoutOptions.Center
        };
        var whLabel = new Label
        {
            FontSize = 14,
            TextColor = Colors.Gray,
            VerticalOptions = LayoutOptions.Center
        };
        // Empty until LoadAsync finds the warehouse.
        whLabel.SetBinding(Label.TextProperty, "WarehouseName");
        warehouseRow.Add(whIcon);
        warehouseRow.Add(whLabel);

        textStack.Add(greetingLabel);
        textStack.Add(warehouseRow);

        // Avatar goes in the fixed column and the greeting stack in the star column, both on the
        // single row.
        grid.Add(avatar, 0, 0);
        grid.Add(textStack, 1, 0);
        return grid;
    }

    // -------------------------------------------------------------------------
    // Stats Row — FlexLayout so it wraps on small screens instead of overflowing
    // -------------------------------------------------------------------------
    View CreateStatsSection()
    {
        var sectionTitle = new Label
        {
            Text = "Overview",
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            TextColor = Colors.Gray,
            Margin = new Thickness(24, 8, 24, 8)
        };

        // Three stat cards are laid out here; the basis and grow values set on each card decide
        // how many share a row.
        var grid = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            Direction = FlexDirection.Row,
            JustifyContent = FlexJustify.SpaceBetween,
            AlignItems = FlexAlignItems.Stretch,
            Margin = new Thickness(20, 0),
        };

        // BindableLayout creates one card per item in Stats and regenerates them whenever the
        // collection changes, which LoadAsync's clear-and-re-add relies on.
        grid.SetBinding(BindableLayout.ItemsSourceProperty, "Stats");
        BindableLayout.SetItemTemplate(grid, new Microsoft.Maui.Controls.DataTemplate(() =>
        {
            // Fixed 100-unit height keeps cards in the same row level regardless of content.
            var card = new Border
            {
                StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
                Padding = new Thickness(14),
                Margin = new Thickness(4, 4),
                MinimumWidthRequest = 80,
                HeightRequest = 100,
                Shadow = new Shadow
                {
                    Opacity = 0.08f,
                    Offset = new Microsoft.Maui.Graphics.Point(0, 2),
                    Radius = 8
                }
            };
            // White card in light theme, dark grey in dark theme.
            card.SetAppThemeColor(BackgroundColorProperty, Colors.White, Color.FromArgb("#2D2D2D"));
            // Relative units must use ,true for FlexBasis (IsRelative flag).
            Microsoft.Maui.Controls.FlexLayout.SetBasis(card, new Microsoft.Maui.Layouts.FlexBasis(0.44f, true)); // ~2 per row + spacing
            // Basis 44% puts two cards on a row with their margins; Grow 1 lets a card take
            // leftover space, so with three stats the third wraps onto its own row and stretches
            // to full width.
            Microsoft.Maui.Controls.FlexLayout.SetGrow(card, 1);

            var stack = new VerticalStackLayout { Spacing = 6 };

            var iconBg = new Border
            {
                HeightRequest = 32,
                WidthRequest = 32,
                StrokeThickness = 0,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 }
            };
            // The accent colour passes through ColorAlphaConverter, giving a 15%-alpha tint behind
            // the icon.
            iconBg.SetBinding(BackgroundColorProperty, new Binding(
                nameof(DashboardStatVm.AccentColor),
                converter: new ColorAlphaConverter()));

            var icon = new Label
            {
                FontFamily = "GoogleIcons",
                FontSize = 16,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            icon.SetBinding(Label.TextProperty, "Icon");
            // The glyph itself uses the full accent colour, against the tinted circle behind it.
            icon.SetBinding(Label.TextColorProperty, "AccentColor");
            iconBg.Content = icon;

            var valueLabel = new Label { FontSize = 24, FontAttributes = FontAttributes.Bold };
            valueLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
            // Shows "—" until LoadAsync fills in the count.
            valueLabel.SetBinding(Label.TextProperty, "Value");

            var titleLabel = new Label
            {
                FontSize = 11,
                TextColor = Colors.Gray,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1
            };
            // Long titles are cut to one line with a trailing ellipsis so the fixed card height
            // holds.
            titleLabel.SetBinding(Label.TextProperty, "Title");

            stack.Add(iconBg);
            stack.Add(valueLabel);
            stack.Add(titleLabel);

            card.Content = stack;
            return card;
        }));

        var container = new VerticalStackLayout();
        container.Add(sectionTitle);
        container.Add(grid);
        return container;
    }

    // -------------------------------------------------------------------------
    // Quick Actions — wraps to multiple rows on small screens
    // -------------------------------------------------------------------------
    View CreateQuickActionsSection()
    {
        var sectionTitle = new Label
        {
            Text = "Quick Actions",
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            TextColor = Colors.Gray,
            Margin = new Thickness(24, 20, 24, 8)
        };

        var flex = new FlexLayout
        {
            Wrap = FlexWrap.Wrap,
            Direction = FlexDirection.Row,
            JustifyContent = FlexJustify.SpaceBetween,
            AlignItems = FlexAlignItems.Stretch,
            Margin = new Thickness(20, 0),
        };

        // Tiles come from QuickActions, which only Initialize fills, so the set changes only when
        // the user's roles are re-read.
        flex.SetBinding(BindableLayout.ItemsSourceProperty, "QuickActions");
        BindableLayout.SetItemTemplate(flex, new Microsoft.Maui.Controls.DataTemplate(() =>
        {
            var card = new Border
            {
                StrokeThickness = 1,
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 14 },
                Padding = new Thickness(14, 16),
                Margin = new Thickness(4, 4),
                MinimumWidthRequest = 80,
                HeightRequest = 88,
                Shadow = new Shadow
                {
                    Opacity = 0.06f,
                    Offset = new Microsoft.Maui.Graphics.Point(0, 1),
                    Radius = 4
                }
            };
            card.SetAppThemeColor(BackgroundColorProperty, Colors.White, Color.FromArgb("#2D2D2D"));
            // Border stroke is light grey in light theme and darker grey in dark theme.
            card.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("#E8E8E8"), Color.FromArgb("#404040"));
            // Relative units must use ,true for FlexBasis (IsRelative flag).
            Microsoft.Maui.Controls.FlexLayout.SetBasis(card, new Microsoft.Maui.Layouts.FlexBasis(0.44f, true)); // ~2 per row + spacing
            // Same 44% basis with grow as the stat cards; e.g. five tiles fall into rows of two,
            // two and one, with the last tile spanning the row.
            Microsoft.Maui.Controls.FlexLayout.SetGrow(card, 1);

            // Each templated card gets its own recognizer; the shared handler finds which tile was
            // tapped from the card's BindingContext.
            var tapGesture = new TapGestureRecognizer();
            tapGesture.Tapped += OnQuickActionTapped;
            card.GestureRecognizers.Add(tapGesture);

            var stack = new VerticalStackLayout { Spacing = 8, VerticalOptions = LayoutOptions.Center };

            var icon = new Label
            {
                FontFamily = "GoogleIcons",
                FontSize = 24
            };
            icon.SetBinding(Label.TextProperty, "Icon");
            icon.SetBinding(Label.TextColorProperty, "AccentColor");

            var title = new Label
            {
                FontSize = 12,
                FontAttributes = FontAttributes.Bold,
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1
            };
            title.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
            title.SetBinding(Label.TextProperty, "Title");

            stack.Add(icon);
            stack.Add(title);

            card.Content = stack;
            return card;
        }));

        var container = new VerticalStackLayout();
        container.Add(sectionTitle);
        container.Add(flex);
        return container;
    }

    async void OnQuickActionTapped(object? sender, TappedEventArgs e)
    {
        // The sender is the card Border, whose BindingContext is the DashboardNavItemVm it was
        // created for.
        if (sender is not View senderView) return;
        if (senderView.BindingContext is not DashboardNavItemVm item) return;

        // Any network state other than full Internet access counts as offline here.
        if (IsPageOnlineOnly(item.PageType) && Connectivity.NetworkAccess != NetworkAccess.Internet)
        {
            await DisplayAlert("Offline", "This page requires a connection", ZenLocalization.ZenStrings.Ok);
            return;
        }

        try
        {
            // A null page, e.g. a type not registered in the service provider, makes the tap do
            // nothing.
            var page = GetPage(item.PageType);
            if (page != null)
                await Navigation.PushAsync(page);
        }
        catch (Exception)
        {

            // Covers failures both in resolving the page and in pushing it.
            await DisplayAlert("Error", "Unable to open this page. Please try again.", ZenLocalization.ZenStrings.Ok);
        }
    }

    bool IsPageOnlineOnly(Type pageType)
    {
        // Only picking and move-inventory pages need a connection; every other tile opens offline.
        return pageType == typeof(Core.SimpleViews.Picking.Views.PickingPage) ||
               pageType == typeof(Core.SimpleViews.MoveInventory.MoveInventoryPage);
    }

    Page? GetPage(Type pageType)
    {
        // AdminPage is constructed directly with a null argument instead of coming from the
        // service provider.
        if (pageType == typeof(AdminPage))
            return new AdminPage(null);

        // Every other page type must be registered in the service provider; an unregistered type,
        // a null provider or a non-Page result all give null.
        return ServiceHelper.Services?.GetService(pageType) as Page;
    }

    // -------------------------------------------------------------------------
    // Footer Buttons
    // -------------------------------------------------------------------------
    View CreateFooterButtons()
    {
        // The bottom margin is larger than the others to leave room below the last button.
        var root = new VerticalStackLayout
        {
            Spacing = 10,
            Margin = new Thickness(24, 24, 24, 32)
        };

        // The leading spaces in the text set the label off from the button's start.
        var settingsButton = new Core.Elements.EnhancedButton
        {
            Text = $"  {ZenLocalization.ZenStrings.Settings}",
            BackgroundColor = ZenColor.ZenCharcoalGray,
            TextColor = Colors.White,
            CornerRadius = 12,
            HeightRequest = 48,
            FontSize = 15,
            HorizontalOptions = LayoutOptions.Fill
        };

        settingsButton.Clicked += async (s, e) =>
        {
            // Each tap pushes a new AdminPage instance.
            await Navigation.PushAsync(new AdminPage(null));
        };

        var btn = new Core.Elements.EnhancedButton
        {
            Text = $"  {ZenLocalization.ZenStrings.Logout}",
            TextColor = Colors.White,
            CornerRadius = 12,
            HeightRequest = 48,
            FontSize = 15,
            HorizontalOptions = LayoutOptions.Fill,
            BackgroundColor = ZenColor.SaveButtonBackground,
        };
        btn.Clicked += OnLogoutClicked;
        
        
        root.Add(settingsButton);
        root.Add(btn);

        return root;
    }

    async void OnLogoutClicked(object? sender, EventArgs e)
    {
        // Offline means anything other than full Internet access.
        var isOffline = Connectivity.NetworkAccess != NetworkAccess.Internet;
        // The SSO wording is used only when SSO is on and the device is online; e.g. SSO on but
        // offline shows the plain confirm-logout heading with an empty body.
        var isSSOLogout = App.SSOEnabled && isOffline == false;
        var logoutBodyString = isSSOLogout ? ZenLocalization.ZenStrings.LogoutBodySSO : "";
        var logoutHeadingString = isSSOLogout ? ZenLocalization.ZenStrings.AreYouSureHeader : ZenLocalization.ZenStrings.ConfirmLogout;
        
        var result = await DisplayAlert(logoutHeadingString,logoutBodyString, 
            ZenLocalization.ZenStrings.Yes, ZenLocalization.ZenStrings.No);

        // Choosing No leaves the session untouched.
        if (!result)
            return;

        // Clear settings and session
        App.LoggedInUser = null;
        // Session objects and the stored password for reconnecting are dropped before the session
        // is ended.
        App.restfulSession = null;
        App.userPassForReconnectingSession = null;
        App.userSession.EndSession();

        // -1 marks no last session and is written through to the stored device settings.
        App.Settings.LastUserSessionId = -1;
        Core.Data.DeviceSettingsDataAccess.UpdateSettings(App.Settings);

        // SSO logout
        if (App.SSOEnabled)
        {
            // Runs whenever SSOEnabled is set, online or not; the flag is cleared first, and any
            // failure in the remote logout is swallowed so the local logout still completes.
            App.SSOEnabled = false;
            try
            {
                await App._auth0Client.LogoutAsync();
            }
            catch { /* ignore */ }
        }

        // Clear navigation stack to login page
        MainThread.BeginInvokeOnMainThread(() =>
        {
            // Replacing MainPage discards the whole navigation stack, this page included; it is
            // posted to the main thread because it changes the UI after awaited calls.
            Microsoft.Maui.Controls.Application.Current.MainPage = new NavigationPage(new LoginPage
            {
                SSOAvailable = App.CanUseSSO,
                ImageSource = App.Settings.siteskin
            })
            {
                // The new navigation bar takes the app's standard bar colours.
                BarBackgroundColor = ZenColor.NavBarBackground,
                BarTextColor = ZenColor.NavBarText,
            };
        });
    }
}

// -------------------------------------------------------------------------
// Helper converter for color alpha
// -------------------------------------------------------------------------
public class ColorAlphaConverter : IValueConverter
{
    /// <summary>
    /// Returns the colour at 15% alpha, e.g. an opaque green becomes a faint green tint; any
    /// non-Color value, null included, gives grey at 15%.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        return value is Color color ? color.WithAlpha(0.15f) : Colors.Gray.WithAlpha(0.15f);
    }

    /// <summary>
    /// One-way only: any attempt to convert back throws NotSupportedException.
    /// </summary>
    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new NotSupportedException();
}
