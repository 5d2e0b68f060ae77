/*
 * Drives the phone app through the shared fixture, mostly as the user 'store', and checks the
 * dashboard against the server state held in app.State. Helpers read or change that state under
 * its lock: they compute the expected figures, open or close cycle counts, and reload the
 * dashboard view model on the phone's main thread. Tests that change settings, server data,
 * connectivity or the logged-in user put them back in finally blocks, because every class in the
 * "app" collection shares the one fixture. Restart builds a second App so a test can see what a
 * fresh start reads back from storage.
 */
using Core.Data;
using Core.SimpleViews.CycleCount;
using Core.SimpleViews.Dashboard.ViewModels;
using Core.SimpleViews.Dashboard.Views;
using Core.SimpleViews.Modals.ChangeWarehouse;
using Server;

namespace Core.Tests;

/// <summary>The dashboard, the settings page, quick sync, change warehouse, log out and the replay of
/// offline work on reconnect. The user 'store' (WH2, may use WH1) is this area's own.</summary>
[Collection("app")]
public class DashboardTests
{
    /// <summary>
    /// Server user id of 'store', used both for app.State.User and for the phone's own
    /// UserDataAccess.GetUser.
    /// </summary>
    const int StoreId = 3;
    readonly AppFixture app;

    public DashboardTests(AppFixture app) => this.app = app;

    /// <summary>
    /// Builds a new App on the phone's main thread, as a fresh start would, then puts back the
    /// running Application.Current so later steps keep talking to the running app; callers inspect
    /// the returned instance.
    /// </summary>
    static Task<App> Restart() => PhoneHost.Phone.Main.RunAsync(() =>
    {
        var running = Application.Current;
        var restarted = new App();
        Application.Current = running;
        return Task.FromResult(restarted);
    });

    /// <summary>
    /// The cast throws if the current page's binding context is not a DashboardViewModel, so call
    /// it only while the dashboard shows.
    /// </summary>
    DashboardViewModel Dashboard => (DashboardViewModel)app.Phone.CurrentPage.BindingContext;

    /// <summary>The three figures as the dashboard shows them, after a reload.</summary>
    async Task<int[]> Figures()
    {
        var vm = Dashboard;
        // LoadAsync runs on the main thread, as the page would run it, and is awaited so Stats
        // hold the reloaded values before they are read.
        await PhoneHost.Phone.Main.RunAsync(() => vm.LoadAsync());
        // Stats values are strings and int.Parse throws on anything else; their order must match
        // the three figures Expected returns.
        return vm.Stats.Select(s => int.Parse(s.Value)).ToArray();
    }

    /// <summary>Deliveries to receive, open cycle counts and orders to pick at the user's warehouse, from the server's state.</summary>
    int[] Expected(int userId)
    {
        // The lock gives a consistent snapshot of the state the server also changes while it
        // handles the phone's requests.
        lock (app.State.Lock)
        {
            var s = app.State;
            var wh = s.User(userId).WarehouseId;
            // Which orders count as still to pick follows the phone's partial-orders setting: with
            // 1, any line with Picked below Quantity counts; otherwise only a line with an
            // allocation not fully picked. A line of Quantity 5, Picked 3 and no allocations
            // counts with 1 and not with 0.
            bool ToPick(List<OrderLineRow> lines) => App.Settings.enablepartialorders == 1
                ? lines.Any(l => l.Picked < l.Quantity)
                : lines.Any(l => l.Allocations.Any(a => a.Quantity - a.Picked > 0));
            // First figure is open purchase orders plus live transfers coming in; third is
            // customer orders plus live transfers going out that still have something to pick. A
            // transfer from WH1 to WH2 with lines left to pick counts for WH2 as a delivery and
            // for WH1 as a pick.
            return new[]
            {
                s.PurchaseOrders.Count(p => !p.Closed && p.WarehouseId == wh) + s.TransferOrders.Count(t => !t.Cancelled && !t.Completed && t.DestinationId == wh),
                s.CycleCounts.Count(c => !c.Completed && c.WarehouseId == wh),
                s.CustomerOrders.Count(o => o.WarehouseId == wh && ToPick(o.Lines)) + s.TransferOrders.Count(t => !t.Cancelled && !t.Completed && t.OriginId == wh && ToPick(t.Lines)),
            };
        }
    }

    /// <summary>
    /// Waits out any sync already running before the tap, and the tapped sync before returning, so
    /// callers read state after a finished sync.
    /// </summary>
    async Task QuickSync()
    {
        await app.WaitFor(() => !SyncManager.IsSyncing);
        await app.Do("tap Quick Sync");
        await app.WaitFor(() => !SyncManager.IsSyncing);
    }

    /// <summary>An open cycle count at the user's warehouse, over one of its locations, as the office starts one.</summary>
    CycleCountRow AddCount(int userId)
    {
        lock (app.State.Lock)
        {
            var s = app.State;
            // Uses the last location of the user's warehouse; the count expects every positive
            // stock row there, keeping lot and expiry.
            var location = s.Locations.Last(l => l.WarehouseId == s.User(userId).WarehouseId);
            var count = new CycleCountRow { Id = s.NewId(), WarehouseId = location.WarehouseId, CreatedBy = 1, DateStarted = DateTime.Now };
            count.Locations.Add(new CycleCountLocationRow
            {
                Id = s.NewId(), LocationId = location.Id,
                Expected = s.Stock.Where(k => k.LocationId == location.Id && k.Quantity > 0)
                    .Select(k => new CountLineRow { ItemId = k.ItemId, Lot = k.Lot, Expiry = k.Expiry, Expected = k.Quantity }).ToList(),
            });
            s.CycleCounts.Add(count);
            return count;
        }
    }

    /// <summary>
    /// Only sets Completed, so calling it twice is harmless; the test below relies on that.
    /// </summary>
    void Close(CycleCountRow count)
    {
        lock (app.State.Lock)
            count.Completed = true;
    }

    [Fact]
    public async Task TheFiguresMatchTheServerAndFollowItsWork()
    {
        await app.LoginAsync("store", "store123");
        await QuickSync();
        Assert.Equal(Expected(StoreId), await Figures());

        var count = AddCount(StoreId);
        try
        {
            var figures = await Figures();
            Assert.Equal(Expected(StoreId), figures);
            Close(count);
            // After the close, only the cycle count figure is checked, and it must drop by exactly
            // one.
            Assert.Equal(figures[1] - 1, (await Figures())[1]);
        }
        finally
        {
            // Closing again in finally keeps an open count from changing other tests' figures when
            // an assertion fails.
            Close(count);
        }
    }

    [Theory]
    [InlineData("admin", "admin123", "Receiving|Orders|Cycle Count|Move Inventory|View Inventory|Warehouse Transfer")]
    [InlineData("picker", "pick123", "Orders|View Inventory")]
    [InlineData("counter", "count123", "Cycle Count|Move Inventory|View Inventory")]
    [InlineData("store", "store123", "Receiving|Cycle Count|Move Inventory|View Inventory|Warehouse Transfer")]
    public async Task EachUserSeesTheTilesItsRolesAllow(string user, string password, string tiles)
    {
        await app.LoginAsync(user, password);

        // Titles are joined in display order, so both the set of tiles and their order must match.
        Assert.Equal(tiles, string.Join("|", Dashboard.QuickActions.Select(a => a.Title)));
    }

    [Fact]
    public async Task TheSettingsSwitchesAreKeptAfterARestart()
    {
        await app.LoginAsync("store", "store123");
        // The three settings are 0 or 1; the check after the restart expects each flipped, since 1
        // - v maps 0 to 1 and 1 to 0.
        var before = new[] { App.Settings.enablebarcodeapplication, App.Settings.enableonetoonescanning, App.Settings.enablepartialorders };
        await app.Do("tap Settings");
        Assert.IsType<AdminPage>(app.Phone.CurrentPage);
        try
        {
            foreach (var id in new[] { "SettingsPage_CameraScannerSwitch", "SettingsPage_OneToOneSwitch", "SettingsPage_PartiallyAllocatedSwitch" })
                await app.Do("toggle " + id);
            // The settings are read back after the restart, so the toggles must have reached
            // storage and not only memory.
            await Restart();

            Assert.Equal(before.Select(v => 1 - v), new[] { App.Settings.enablebarcodeapplication, App.Settings.enableonetoonescanning, App.Settings.enablepartialorders });
        }
        finally
        {
            // Puts back the original values and writes them to the settings row, then leaves the
            // settings page for the next test.
            App.Settings.enablebarcodeapplication = before[0];
            App.Settings.enableonetoonescanning = before[1];
            App.Settings.enablepartialorders = before[2];
            DeviceSettingsDataAccess.UpdateSettings(App.Settings);
            await app.Do("back");
        }
    }

    [Fact]
    public async Task QuickSyncUploadsLocalChangesAndDownloadsTheDatabasesAgain()
    {
        await app.LoginAsync("store", "store123");
        StockRow stock;
        int uploads;
        string name;
        lock (app.State.Lock)
        {
            var store = app.State.User(StoreId);
            // A lotless stock row of a non-serialized item at store's warehouse, so a receipt by
            // plain quantity applies to it.
            stock = app.State.Stock.First(k => app.State.Location(k.LocationId).WarehouseId == store.WarehouseId && k.Lot == "" && !app.State.Item(k.ItemId).Serialized);
            uploads = app.State.ProcessedUploads.Count;
            name = store.Name;
            store.Name = "Sam Synced";
            // Renaming the user and bumping CoreVersion gives the download something new to bring,
            // checked through the local user record.
            app.State.CoreVersion++;
        }
        double Total() { lock (app.State.Lock) return app.State.Stock.Where(k => k.ItemId == stock.ItemId && k.LocationId == stock.LocationId).Sum(k => k.Quantity); }
        var quantity = Total();
        // A local no-PO receipt of 2 units; the six-character suffix keeps the PO number unique
        // across runs.
        PurchaseOrderDataAccess.SaveReceivedNoPoItem(new ReceivedNoPoItem
        {
            receiptid = 1, imasterid = stock.ItemId, invlocationid = stock.LocationId, deliveredquantity = 2, ponumber = "QS-" + Guid.NewGuid().ToString("N")[..6],
            delivereduom = "EA", datedelivered = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}", lotnumber = "",
        });
        try
        {
            await QuickSync();

            // Exactly one more upload is processed, the server's total rises by the 2 received,
            // local changes are purged, and the new name has reached the core database.
            Assert.Equal(uploads + 1, app.State.ProcessedUploads.Count);
            Assert.Equal(quantity + 2, Total());
            Assert.Equal(0, Data.InventoryDataAccess.GetChangesCount());
            Assert.Equal("Sam Synced", UserDataAccess.GetUser(StoreId).username);
        }
        finally
        {
            lock (app.State.Lock)
            {
                // Restores the name and bumps CoreVersion again, so a later sync brings the
                // original name back.
                app.State.User(StoreId).Name = name;
                app.State.CoreVersion++;
            }
        }
    }

    [Fact]
    public async Task ChangeWarehouseMovesTheUserAndTheDashboardFollowsAndCancelKeepsIt()
    {
        await app.LoginAsync("store", "store123");
        int from, to;
        string toName;
        lock (app.State.Lock)
        {
            from = app.State.User(StoreId).WarehouseId;
            // First throws if the user has no allowed warehouse other than the current one.
            to = app.State.User(StoreId).AllowedWarehouses.First(w => w != from);
            toName = app.State.Warehouses.First(w => w.Id == to).Name;
        }

        await app.Do("tap Change Warehouse");
        Assert.IsType<ChangeWarehouseModal>(app.Phone.CurrentPage);
        // Cancel must return to the dashboard and leave the logged-in warehouse unchanged.
        await app.Do("tap Cancel");
        Assert.IsType<DashboardPage>(app.Phone.CurrentPage);
        Assert.Equal(from, App.LoggedInUser.whid);

        await app.Do("tap Change Warehouse");
        await app.Do("scan " + toName);
        await app.Do("tap Switch Warehouse");
        // WaitFor returns the screen text once the dashboard shows the new warehouse name.
        var screen = await app.WaitFor(() => app.Phone.CurrentPage is DashboardPage && Dashboard.WarehouseName == toName);

        Assert.Contains(toName, screen);
        Assert.Equal(to, App.LoggedInUser.whid);
        lock (app.State.Lock)
            Assert.Equal(to, app.State.User(StoreId).WarehouseId);
        // Compares only the cycle count and pick figures, after the server has moved the user too.
        Assert.Equal(Expected(StoreId)[1..], (await Figures())[1..]);
    }

    [Fact]
    public async Task AChangeOfWarehouseThatFailsIsReportedAndTheUserStaysWhereHeWas()
    {
        await app.LoginAsync("store", "store123");
        int from;
        string toName;
        lock (app.State.Lock)
        {
            from = app.State.User(StoreId).WarehouseId;
            toName = app.State.Warehouses.First(w => w.Id == app.State.User(StoreId).AllowedWarehouses.First(id => id != from)).Name;
        }
        await app.Do("tap Change Warehouse");
        await app.Do("scan " + toName);

        // Going offline before the switch makes the switch request fail.
        await app.Do("offline");
        try
        {
            var screen = await app.Do("tap Switch Warehouse");

            Assert.Contains($"Failed switch to {toName}?", screen);
            await app.Do("answer Ok");
            Assert.IsType<ChangeWarehouseModal>(app.Phone.CurrentPage);
            Assert.Equal(from, App.LoggedInUser.whid);
        }
        finally
        {
            await app.Do("online");
            // Cancels every change warehouse modal still open, so the next test starts from the
            // dashboard.
            while (app.Phone.CurrentPage is ChangeWarehouseModal)
                await app.Do("tap Cancel");
        }
    }

    [Fact]
    public async Task LogoutAsksFirstAndTheNextStartShowsTheLoginPage()
    {
        await app.LoginAsync("store", "store123");

        await app.Do("tap Logout");
        // Answering No keeps the dashboard and the session.
        await app.Do("answer No");
        Assert.IsType<DashboardPage>(app.Phone.CurrentPage);
        Assert.NotNull(App.LoggedInUser);

        await app.Do("tap Logout");
        await app.Do("answer Yes");
        Assert.IsType<LoginPage>(app.Phone.CurrentPage);
        Assert.Null(App.LoggedInUser);
        // A fresh start after a logout must show the login page as the root of its navigation
        // page.
        var restarted = await Restart();
        Assert.IsType<LoginPage>(((NavigationPage)restarted.MainPage).RootPage);
    }

    [Fact]
    public async Task OfflineTheFiguresComeFromWhatTheLastSyncKept()
    {
        await app.LoginAsync("store", "store123");
        await QuickSync();
        var online = await Figures();

        await app.Do("offline");
        try
        {
            // Offline, the reload must give the same figures as the last online reload after the
            // sync.
            Assert.Equal(online, await Figures());
        }
        finally
        {
            await app.Do("online");
        }
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public async Task ASyncLogsOutAUserRestrictedToNoWarehouse(bool restricted, bool loggedOut)
    {
        await app.LoginAsync("store", "store123");
        var user = App.LoggedInUser;
        // Stands in a user id 999 at the same warehouse; only the restricted flag differs between
        // the two cases.
        App.LoggedInUser = new User { userid = 999, userloginname = "nobody", whid = user.whid, restrictwarehouses = restricted };
        try
        {
            Assert.Equal(loggedOut, await SyncManager.CheckValidWarehouse());
            // Waits for the login page when a logout is expected; otherwise a short wait only
            // confirms the page is not the login page.
            await app.WaitFor(() => app.Phone.CurrentPage is LoginPage == loggedOut, loggedOut ? 30 : 1);

            Assert.Equal(loggedOut, App.LoggedInUser == null);
        }
        finally
        {
            // Puts the real user back only if the check left someone logged in; after a logout,
            // only the alert is dismissed.
            if (App.LoggedInUser != null)
                App.LoggedInUser = user;
            if (loggedOut)
                await app.Do("answer Ok");
        }
    }

    [Fact]
    public async Task ASyncMovesARestrictedUserOutOfAWarehouseNoLongerAllowed()
    {
        await app.LoginAsync("store", "store123");
        int allowed;
        lock (app.State.Lock)
            allowed = app.State.User(StoreId).AllowedWarehouses[0];
        // With the user at warehouse 99, the check returns false and moves the user, on the phone
        // and on the server, to the first allowed warehouse.
        App.LoggedInUser.whid = 99;

        Assert.False(await SyncManager.CheckValidWarehouse());

        Assert.Equal(allowed, App.LoggedInUser.whid);
        lock (app.State.Lock)
            Assert.Equal(allowed, app.State.User(StoreId).WarehouseId);
    }
}
