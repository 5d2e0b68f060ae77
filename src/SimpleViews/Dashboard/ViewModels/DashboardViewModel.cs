/*
 * Holds the dashboard's bindable state: greeting, user name, avatar, warehouse name, a list of
 * stat cards and a role-filtered list of quick-action tiles. Initialize reads App.LoggedInUser
 * once, fills the header fields and builds the tiles from the user's roles. LoadAsync, also run by
 * RefreshCommand, rebuilds the three stat cards from IDashboardService and looks up the warehouse
 * name. The page calls Initialize and then LoadAsync on first load, and IsBusy from the base class
 * keeps two loads from overlapping.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Core.Data;
using Core.Helpers;
using Core.Lang;
using Core.SimpleViews.CycleCount;
using Core.SimpleViews.Dashboard.Services;
using Core.SimpleViews.Inventory.Views;
using Core.SimpleViews.MoveInventory;
using Core.SimpleViews.Navigation;
using Core.SimpleViews.Picking.Views;
using Core.SimpleViews.Receiving.Views;
using Core.SimpleViews.RequestTransferOrder;
using Core.ZenLocalization;
using Microsoft.Maui.Graphics;

namespace Core.SimpleViews.Dashboard.ViewModels;

public class DashboardViewModel : Core.Classes.ZenViewModel
{
    /// <summary>
    /// Source of the three counts shown on the stat cards.
    /// </summary>
    private readonly IDashboardService _service;
    private readonly INavigationService _nav;

    private string _greeting = "";
    public string Greeting
    {
        get => _greeting;
        // Each private setter raises the change through the base class so the page's bound labels
        // pick up new values.
        private set { _greeting = value; OnPropertyChanged(nameof(Greeting)); }
    }

    private string _warehouseName = "";
    public string WarehouseName
    {
        get => _warehouseName;
        private set { _warehouseName = value; OnPropertyChanged(nameof(WarehouseName)); }
    }

    private string _userName = "";
    public string UserName
    {
        get => _userName;
        private set { _userName = value; OnPropertyChanged(nameof(UserName)); }
    }

    private string _avatarText = "";
    public string AvatarText
    {
        get => _avatarText;
        private set { _avatarText = value; OnPropertyChanged(nameof(AvatarText)); }
    }

    /// <summary>
    /// Stays null when the user has no avatar file, leaving only AvatarText to show.
    /// </summary>
    private Microsoft.Maui.Controls.ImageSource _avatarImage;
    public Microsoft.Maui.Controls.ImageSource AvatarImage
    {
        get => _avatarImage;
        private set { _avatarImage = value; OnPropertyChanged(nameof(AvatarImage)); }
    }

    /// <summary>
    /// Both collections are get-only and changed in place, so the page's ItemsSource bindings to
    /// them stay attached for the page's lifetime.
    /// </summary>
    public ObservableCollection<DashboardStatVm> Stats { get; } = new();
    public ObservableCollection<DashboardNavItemVm> QuickActions { get; } = new();

    public ICommand RefreshCommand { get; }

    public DashboardViewModel(IDashboardService service, INavigationService nav)
    {
        _service = service;
        _nav = nav;

        // Pull-to-refresh style entry point; a call made while a load is running returns at once
        // because of the IsBusy guard.
        RefreshCommand = new Microsoft.Maui.Controls.Command(async () => await LoadAsync());
    }

    /// <summary>
    /// Call once after construction to populate greeting and role actions.
    /// </summary>
    public void Initialize()
    {
        // With no logged-in user nothing is set, so the header stays blank and no quick actions
        // appear.
        var user = App.LoggedInUser;
        if (user == null) return;

        var hour = DateTime.Now.Hour;
        // Uses device local time, e.g. hour 11 gives "Good morning", 14 gives "Good afternoon",
        // and 17 or later gives "Good evening".
        var greeting = hour < 12 ? "Good morning" : hour < 17 ? "Good afternoon" : "Good evening";
        // Falls back to the login name when the display name has no text.
        var displayName = StringHelper.StringContainsText(user.username) ? user.username : user.userloginname;

        UserName = displayName;
        Greeting = greeting + ", " + displayName;
        // First character, upper-cased, e.g. "warehouse1" gives "W".
        AvatarText = displayName.First().ToString().ToUpper();

        if (StringHelper.StringContainsText(user.useravatar))
            AvatarImage = App.Settings.webserviceurl + "/customer/" + App.Settings.lastcompanyid + "/images/useravatars/" + user.useravatar;

        BuildQuickActions();
    }

    private void BuildQuickActions()
    {
        // Cleared first so calling Initialize again rebuilds rather than duplicates the tiles.
        QuickActions.Clear();

        // Safe to dereference here only because Initialize has already returned on a null user.
        var roles = UserDataAccess.GetAllUserRoles(App.LoggedInUser.userid);

        // Tiles appear in the order of these checks, and each role adds its tiles independently of
        // the others.
        if (UserRoleManager.CheckReceiveRole(roles))
        {
            QuickActions.Add(new()
            {
                Title = ZenStrings.Receiving,
                Icon = "\uE558",
                AccentColor = Color.FromArgb("#4CAF50"),
                PageType = typeof(ReceivePage)
            });
        }

        if (UserRoleManager.CheckPickerRole(roles))
        {
            QuickActions.Add(new()
            {
                Title = ZenStrings.Orders,
                Icon = "\uE8CC",
                AccentColor = Color.FromArgb("#FF9800"),
                PageType = typeof(PickingPage)
            });
        }

        // The stock-taker role grants two tiles, cycle count and move inventory.
        if (UserRoleManager.CheckStockTakerRole(roles))
        {
            QuickActions.Add(new()
            {
                Title = Lexicon.GetConcept("CYCLECOUNT", false),
                Icon = "\uE1A1",
                AccentColor = Color.FromArgb("#2196F3"),
                PageType = typeof(CycleCountPage)
            });

            QuickActions.Add(new()
            {
                Title = "Move Inventory",
                Icon = "\uEB61",
                AccentColor = Color.FromArgb("#9C27B0"),
                PageType = typeof(MoveInventoryPage)
            });
        }

        if (UserRoleManager.CheckViewInventoryRole(roles))
        {
            QuickActions.Add(new()
            {
                Title = ZenStrings.ViewInventory,
                Icon = "\uE179",
                AccentColor = Color.FromArgb("#607D8B"),
                PageType = typeof(InventoryPage)
            });
        }

        if (UserRoleManager.CheckTransferRole(roles))
        {
            QuickActions.Add(new()
            {
                Title = "Warehouse Transfer",
                Icon = "\uEBB8",
                AccentColor = Color.FromArgb("#795548"),
                PageType = typeof(RequestTransferOrderPage)
            });
        }

    }

    public async Task LoadAsync()
    {
        // Re-entrancy guard shared with RefreshCommand and the page's OnAppearing reloads.
        if (IsBusy) return;
        IsBusy = true;

        try
        {
            // Initialize stat placeholders
            Stats.Clear();
            // Placeholders start from the class defaults, Value "—" and IsLoading true, until the
            // service answers.
            var deliveryStat = new DashboardStatVm
            {
                Title = ZenStrings.ExpectedDeliveries,
                Icon = "\uE558",
                AccentColor = Color.FromArgb("#4CAF50")
            };
            var cycleStat = new DashboardStatVm
            {
                Title = Lexicon.GetConcept("CYCLECOUNT", false),
                Icon = "\uE1A1",
                AccentColor = Color.FromArgb("#2196F3")
            };
            var ordersStat = new DashboardStatVm
            {
                Title = ZenStrings.OrdersReadyToPick,
                Icon = "\uE8CC",
                AccentColor = Color.FromArgb("#FF9800")
            };

            Stats.Add(deliveryStat);
            Stats.Add(cycleStat);
            Stats.Add(ordersStat);

            // If this throws, the catch below leaves the three placeholders showing "—" and
            // WarehouseName unchanged.
            var stats = await _service.GetStatsAsync();

            deliveryStat.Value = stats.DeliveriesCount.ToString();
            deliveryStat.IsLoading = false;

            cycleStat.Value = stats.CycleCountsCount.ToString();
            cycleStat.IsLoading = false;

            ordersStat.Value = stats.OrdersReadyCount.ToString();
            ordersStat.IsLoading = false;

            // DashboardStatVm raises no change notifications, so the cards are removed and
            // re-added; the page's bound layout then recreates them with the filled-in values.
            Stats.Clear();
            Stats.Add(deliveryStat);
            Stats.Add(cycleStat);
            Stats.Add(ordersStat);

            // A missing warehouse yields an empty name rather than null.
            var warehouse = WarehouseDataAccess.GetWarehouse(App.LoggedInUser.whid);
            WarehouseName = warehouse?.whname ?? "";
        }
        catch
        {
            // Partial data is fine — show what we have
        }
        finally
        {
            // Reset even after a failure so the next refresh can run.
            IsBusy = false;
        }
    }
}
