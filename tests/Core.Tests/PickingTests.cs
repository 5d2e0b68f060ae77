/*
 * Drives the picking screens end to end: each test sets up rows on the server's State under
 * State.Lock, steers the app through the phone host with text commands, and waits on view-model
 * conditions before it checks server rows or the screen. Claims, added orders, stock values and
 * settings are put back in finally blocks, and each test ends on the dashboard or login page,
 * because every test shares one server and one app. Some tests call the picking services and data
 * access directly, on the main thread when the app's code needs it.
 */
using System.Text.RegularExpressions;
using Core.Data;
using Core.Rest;
using Core.SimpleViews.Dashboard.Views;
using Core.SimpleViews.Picking.Models;
using Core.SimpleViews.Picking.Services;
using Core.SimpleViews.Picking.ViewModels;
using Core.SimpleViews.Picking.Views;
using Microsoft.Extensions.DependencyInjection;
using Server;

namespace Core.Tests;

/// <summary>The Orders tile, picking a customer and a transfer order, serials for a pick line, the
/// partial-orders setting, and the rules they rest on. CO-5001, CO-5002 (claimed by 'counter') and
/// TO-7001 are this area's own; every test signs in as admin (user 1, WH1).</summary>
[Collection("app")]
public class PickingTests
{
    /// <summary>
    /// User ids as stored in ClaimerId; the tests write 0 there to leave an order unclaimed.
    /// </summary>
    const int AdminId = 1, CounterId = 4;
    readonly AppFixture app;

    public PickingTests(AppFixture app) => this.app = app;

    /// <summary>
    /// Both casts throw unless the matching page is showing, so WaitFor conditions test the page
    /// type first and the &amp;&amp; stops before the cast.
    /// </summary>
    PickingViewModel List => (PickingViewModel)app.Phone.CurrentPage.BindingContext;
    PickItemViewModel Pick => (PickItemViewModel)app.Phone.CurrentPage.BindingContext;

    /// <summary>
    /// Resolves from the app's own container, so tests call the same service instances the pages
    /// use.
    /// </summary>
    static T Service<T>() => ServiceHelper.Services.GetRequiredService<T>();

    /// <summary>
    /// First throws when no row matches, so a test that removed a seeded order breaks every later
    /// lookup of it.
    /// </summary>
    CustomerOrderRow Co(string number) => app.State.CustomerOrders.First(o => o.Number == number);
    TransferOrderRow To(int id) => app.State.TransferOrders.First(o => o.Id == id);
    /// <summary>
    /// Only the stock row with no lot text is read, so lotted rows of the same item and location
    /// are ignored.
    /// </summary>
    StockRow Stock(int itemId, int locationId) => app.State.Stock.First(k => k.ItemId == itemId && k.LocationId == locationId && k.Lot == "");

    /// <summary>
    /// ClaimerId is written under State.Lock because the server reads the same rows on its request
    /// threads.
    /// </summary>
    void ClaimCo(string number, int userId) { lock (app.State.Lock) Co(number).ClaimerId = userId; }
    void ClaimTo(int id, int userId) { lock (app.State.Lock) To(id).ClaimerId = userId; }

    /// <summary>Back to the dashboard, signed in as admin, then the Orders tile.</summary>
    async Task<string> OpenOrders()
    {
        // Leaving first lets LoginAsync start from the dashboard or the login page, whatever page
        // the last test ended on.
        await Leave();
        await app.LoginAsync("admin", "admin123");
        await app.Do("tap Orders");
        // The list counts as loaded only once it has stopped being busy and holds at least one
        // order; an empty server list would time out here.
        return await app.WaitFor(() => app.Phone.CurrentPage is PickingPage && !List.IsBusy && List.Orders.Count > 0);
    }

    /// <summary>Taps an order's card and waits for its lines.</summary>
    async Task<string> OpenOrder(string number)
    {
        await app.Do("tap " + number);
        // Waiting for lines, not only the page, means Pick.Items is filled when the test reads it.
        return await app.WaitFor(() => app.Phone.CurrentPage is PickItemPage && !Pick.IsBusy && Pick.Items.Count > 0);
    }

    async Task Leave()
    {
        // Each back pops one page, until the dashboard or the login page is showing.
        while (app.Phone.CurrentPage is not DashboardPage && app.Phone.CurrentPage is not LoginPage)
            await app.Do("back");
    }

    /// <summary>The number of the quantity entry on the row of the given SKU.</summary>
    static string QuantityEntry(string screen, string sku) =>
        Regex.Match(screen, $@"row \d+: {sku} [^\n]*?\[(\d+)\] 0: """).Groups[1].Value;

    [Fact]
    public async Task TheOrdersTileListsOrdersToPickWithProgressAndOpensOneBySearchOrScan()
    {
        // CO-5001 is freed so that it opens on the scan below; CO-5002 stays claimed by counter.
        ClaimCo("CO-5001", 0);
        var screen = await OpenOrders();
        lock (app.State.Lock)
        {
            // The expected "picked / ordered" text is summed from the server lines under the lock,
            // e.g. lines picked 1 and 0 of 3 and 2 give "1 / 5 picked".
            foreach (var (number, lines) in new[] { ("CO-5001", Co("CO-5001").Lines), ("CO-5002", Co("CO-5002").Lines), ("TO-7001", To(7001).Lines) })
                Assert.Matches($@"{number} [^\n]*{lines.Sum(l => l.Picked)} / {lines.Sum(l => l.Quantity)} picked", screen);
        }
        Assert.Matches(@"CO-5002 [^\n]* Claimed\)", screen);

        // Typing part of a number filters the list to one order; typing nothing clears the filter
        // and the list grows again.
        await app.Do("type \"Search or scan Orders\" 5002");
        await app.WaitFor(() => List.Orders.Count == 1);
        Assert.Equal("CO-5002", List.Orders.Single().OrderNumber);
        await app.Do("type \"Search or scan Orders\"");
        await app.WaitFor(() => List.Orders.Count > 1);

        await app.Do("focus Search or scan Orders");
        // The scan is lower case and still opens CO-5001, so the scanned number is matched without
        // regard to case.
        await app.Do("scan co-5001");
        await app.WaitFor(() => app.Phone.CurrentPage is PickItemPage);
        Assert.Equal("CO-5001", Pick.Order.OrderNumber);
        await app.Do("back");

        await app.WaitFor(() => app.Phone.CurrentPage is PickingPage);
        await app.Do("focus Search or scan Orders");
        // Scanning an order claimed by another user shows an alert and keeps the list page open.
        screen = await app.Do("scan CO-5002");
        Assert.Contains("already been claimed", screen);
        Assert.IsType<PickingPage>(app.Phone.CurrentPage);
        await app.Do("answer OK");
    }

    [Fact]
    public async Task PickingACustomerOrderClaimsItChangesTheServerAndReleasingLeavesItFree()
    {
        ClaimCo("CO-5001", 0);
        // Snapshot of the rows a pick changes: the two lines' Picked, the first allocation's
        // Picked, and quantity and allocated stock of items 100 and 101 at location 11.
        double[] Values()
        {
            lock (app.State.Lock)
            {
                var order = Co("CO-5001");
                return new[] { order.Lines[0].Picked, order.Lines[0].Allocations[0].Picked, order.Lines[1].Picked, Stock(100, 11).Quantity, Stock(100, 11).Allocated, Stock(101, 11).Quantity, Stock(101, 11).Allocated };
            }
        }
        var before = Values();
        try
        {
            await OpenOrders();
            await OpenOrder("CO-5001");
            await app.Do("tap Claim");
            await app.WaitFor(() => Pick.CanPick);
            lock (app.State.Lock)
                Assert.Equal(AdminId, Co("CO-5001").ClaimerId);

            await app.Do("focus Scan or search items");
            // One BOLT-10 scan adds one to its line; WIRE-2 is not on the order, so it only raises
            // an alert.
            await app.Do("scan BOLT-10");
            var screen = await app.Do("scan WIRE-2");
            Assert.Contains("WIRE-2 is not on this order", screen);
            // The screen after the alert is closed is the one the NUT-10 entry number is read
            // from.
            screen = await app.Do("answer OK");
            await app.Do($"type {QuantityEntry(screen, "NUT-10")} 2");
            await app.Do("tap Confirm Pick");
            await app.WaitFor(() => app.Phone.CurrentPage is PickingPage);

            var after = Values();
            // With before = {0, 0, 0, 50, 5, 30, 4} the pick gives {1, 1, 2, 49, 4, 28, 2}: one
            // BOLT-10 from item 100's stock and two NUT-10 from item 101's, each taken from
            // quantity and allocated alike.
            Assert.Equal(new[] { before[0] + 1, before[1] + 1, before[2] + 2, before[3] - 1, before[4] - 1, before[5] - 2, before[6] - 2 }, after);

            // Opened again, the order is still claimed by admin, so picking is on at once; Unclaim
            // then sets ClaimerId back to 0.
            await OpenOrder("CO-5001");
            Assert.True(Pick.CanPick);
            await app.Do("tap Unclaim");
            await app.WaitFor(() => !Pick.CanPick);
            await app.Do("back");
            lock (app.State.Lock)
                Assert.Equal(0, Co("CO-5001").ClaimerId);
        }
        finally
        {
            // The claim is cleared even when an assert failed, so later tests find CO-5001 free.
            ClaimCo("CO-5001", 0);
            await Leave();
        }
    }

    [Fact]
    public async Task PickingATransferOrderShipsThePickedStock()
    {
        ClaimTo(7001, 0);
        // For a transfer order the pick also shows up as in-transit quantity on the line, taken
        // from item 100's stock at location 13.
        double[] Values()
        {
            lock (app.State.Lock)
            {
                var line = To(7001).Lines[0];
                return new[] { line.Picked, line.InTransit.Sum(s => s.Quantity), Stock(100, 13).Quantity, Stock(100, 13).Allocated };
            }
        }
        var before = Values();
        try
        {
            await OpenOrders();
            await OpenOrder("TO-7001");
            await app.Do("tap Claim");
            await app.WaitFor(() => Pick.CanPick);
            await app.Do("focus Scan or search items");
            await app.Do("scan BOLT-10");
            await app.Do("scan BOLT-10");
            await app.Do("tap Confirm Pick");
            await app.WaitFor(() => app.Phone.CurrentPage is PickingPage);

            // Two scans of BOLT-10 move 2 in every value, e.g. Picked 0 to 2, in transit 0 to 2,
            // stock 20/4 to 18/2; the claim stays with admin after the confirm.
            Assert.Equal(new[] { before[0] + 2, before[1] + 2, before[2] - 2, before[3] - 2 }, Values());
            lock (app.State.Lock)
                Assert.Equal(AdminId, To(7001).ClaimerId);
        }
        finally
        {
            ClaimTo(7001, 0);
            await Leave();
        }
    }

    [Fact]
    public async Task TheSerialSheetTakesTypedAndCameraSerialsAndRefusesOthers()
    {
        // Claimed by admin beforehand, the order opens ready to pick, so the scan goes straight to
        // the serial sheet.
        ClaimCo("CO-5001", AdminId);
        try
        {
            await OpenOrders();
            await OpenOrder("CO-5001");
            // The line is kept so its SessionSerials can be read while the sheet is open.
            var line = Pick.Items.Single(i => i.SKU == "SCANNER-X");
            await app.Do("focus Scan or search items");
            await app.Do("scan SCANNER-X");
            await app.WaitFor(() => app.Phone.CurrentPage is SerialPickSheet);
            var sheet = app.Phone.CurrentPage;

            // Each refused serial raises an alert that must be answered before the next entry.
            foreach (var refused in new[] { "SN-004", "SN-099" })
            {
                Assert.Contains($"Serial \"{refused}\" is not available", await app.Do("type Serial " + refused));
                await app.Do("answer OK");
            }
            await app.Do("type Serial SN-002");
            Assert.Equal(new[] { "SN-002" }, line.SessionSerials);

            // The entry's remove icon, then the camera icon, then the camera reads a serial.
            var screen = await app.Do("show");
            // The index of the icon beside the SN-002 entry is read from the screen text; tapping
            // it removes the serial.
            await app.Do("tap " + Regex.Match(screen, @"SN-002\s+\[(\d+)\] \(icon\)").Groups[1].Value);
            screen = await app.WaitFor(() => line.SessionSerials.Count == 0);
            // Once the entry is gone, the first icon on the screen is tapped to open the camera
            // page.
            await app.Do("tap " + Regex.Match(screen, @"\[(\d+)\] \(icon\)").Groups[1].Value);
            await app.WaitFor(() => app.Phone.CurrentPage is Core.Views.BarcodeScannerPage);
            // The phone host hands the camera read to the scanner page, and the serial lands in
            // the same SessionSerials list as typed ones.
            await app.Do("camera SN-001");
            await app.WaitFor(() => line.SessionSerials.Count == 1);
            Assert.Equal(new[] { "SN-001" }, line.SessionSerials);

            await app.Do("tap Done");
            await app.WaitFor(() => app.Phone.CurrentPage is PickItemPage);
            // After Done the pick page is showing, not the sheet that was kept above.
            Assert.NotSame(sheet, app.Phone.CurrentPage);
        }
        finally
        {
            ClaimCo("CO-5001", 0);
            await Leave();
        }
    }

    /// <summary>A serial typed in lower case is picked: the server matches serial numbers as the app does.</summary>
    [Fact]
    public async Task ASerialTypedInLowerCaseIsPicked()
    {
        // Declared outside the lock so the finally block can remove exactly these rows.
        CustomerOrderRow order;
        SerialRow serial;
        double quantity, allocated;
        lock (app.State.Lock)
        {
            var s = app.State;
            // The order is created already claimed by admin, with one line for item 102 allocated
            // at location 13, and a serial of that item at that location.
            order = new CustomerOrderRow { Id = s.NewId(), Number = "CO-SERIAL", Customer = "Case Co", WarehouseId = 1, OrderedDate = DateTime.Today, ClaimerId = AdminId };
            order.Lines.Add(new OrderLineRow { Id = s.NewId(), ItemId = 102, Quantity = 1, Allocations = { new AllocationRow { Id = s.NewId(), LocationId = 13, Quantity = 1 } } });
            s.CustomerOrders.Add(order);
            s.Serials.Add(serial = new SerialRow { Id = s.NewId(), ItemId = 102, LocationId = 13, Number = "SN-CASE" });
            (quantity, allocated) = (Stock(102, 13).Quantity, Stock(102, 13).Allocated);
            // InventoryChanged is called after each change to stock and serial rows, here and
            // again in the finally block.
            s.InventoryChanged();
        }
        try
        {
            await Leave();
            await app.LoginAsync("admin", "admin123");
            // Quick Sync brings the new order and serial onto the phone before the Orders tile is
            // opened.
            await app.Do("tap Quick Sync");
            await app.WaitFor(() => !SyncManager.IsSyncing);
            await OpenOrders();
            await OpenOrder("CO-SERIAL");
            await app.Do("focus Scan or search items");
            await app.Do("scan SCANNER-X");
            await app.WaitFor(() => app.Phone.CurrentPage is SerialPickSheet);
            // The serial was stored as "SN-CASE"; the lower-case entry has to be accepted by the
            // sheet and again by the server on Confirm Pick.
            await app.Do("type Serial sn-case");
            await app.Do("tap Done");
            await app.WaitFor(() => app.Phone.CurrentPage is PickItemPage);

            var screen = await app.Do("tap Confirm Pick");

            Assert.DoesNotContain("Pick Failed", screen);
            await app.WaitFor(() => app.Phone.CurrentPage is PickingPage);
            lock (app.State.Lock)
                Assert.Equal((true, 1.0), (serial.Picked, order.Lines[0].Picked));
        }
        finally
        {
            lock (app.State.Lock)
            {
                app.State.CustomerOrders.Remove(order);
                app.State.Serials.Remove(serial);
                (Stock(102, 13).Quantity, Stock(102, 13).Allocated) = (quantity, allocated);
                app.State.InventoryChanged();
            }
            await Leave();
        }
    }

    [Fact]
    public async Task WithPartialOrdersOnTheListAddsPartiallyAllocatedOrders()
    {
        CustomerOrderRow partial;
        lock (app.State.Lock)
        {
            var s = app.State;
            // Four ordered but two allocated makes this order partially allocated, and so it is
            // hidden while the setting is 0.
            partial = new CustomerOrderRow { Id = s.NewId(), Number = "CO-PARTIAL", Customer = "Part Co", WarehouseId = 1, OrderedDate = DateTime.Today };
            partial.Lines.Add(new OrderLineRow { Id = s.NewId(), ItemId = 104, Quantity = 4, Allocations = { new AllocationRow { Id = s.NewId(), LocationId = 12, Quantity = 2 } } });
            s.CustomerOrders.Add(partial);
        }
        var setting = App.Settings.enablepartialorders;
        try
        {
            App.Settings.enablepartialorders = 0;
            await OpenOrders();
            Assert.DoesNotContain(List.Orders, o => o.OrderNumber == "CO-PARTIAL");

            await app.Do("back");
            await app.Do("tap Settings");
            // The switch on the Settings page is what turns the setting to 1; the assert checks
            // that it did.
            await app.Do("toggle SettingsPage_PartiallyAllocatedSwitch");
            Assert.Equal(1, App.Settings.enablepartialorders);
            await app.Do("back");
            await app.Do("tap Orders");
            // Opening the Orders tile again loads the list with the new setting applied.
            await app.WaitFor(() => app.Phone.CurrentPage is PickingPage && List.Orders.Any(o => o.OrderNumber == "CO-PARTIAL"));

            var row = List.Orders.Single(o => o.OrderNumber == "CO-PARTIAL");
            Assert.Equal("Partially allocated", row.StatusDisplay);
            Assert.Contains(List.Orders, o => o.OrderNumber == "CO-5001");
        }
        finally
        {
            App.Settings.enablepartialorders = setting;
            // The old value is restored in memory and also written back through the settings data
            // access, since the switch changed it.
            DeviceSettingsDataAccess.UpdateSettings(App.Settings);
            lock (app.State.Lock)
                app.State.CustomerOrders.Remove(partial);
            await Leave();
        }
    }

    /// <summary>Free: it opens, to be claimed; claimed by me: it opens ready to pick; claimed by another: refused.</summary>
    [Theory]
    [InlineData(0, true, false)]
    [InlineData(AdminId, true, true)]
    [InlineData(CounterId, false, false)]
    public async Task AnOrderOpensOnlyWhenFreeOrClaimedByTheUser(int claimerId, bool opens, bool canPick)
    {
        // Sets the claimer before the list loads: 0 for free, AdminId for the signed-in user,
        // CounterId for someone else.
        ClaimTo(7001, claimerId);
        try
        {
            await OpenOrders();
            await app.Do("tap TO-7001");
            // Either outcome ends the wait: the pick page opening or an alert appearing.
            var screen = await app.WaitFor(() => app.Phone.CurrentPage is PickItemPage || app.Phone.Alerts.Any());

            Assert.Equal(opens, app.Phone.CurrentPage is PickItemPage);
            if (opens)
                Assert.Equal(canPick, Pick.CanPick);
            else
                Assert.Contains("already been claimed", screen);
        }
        finally
        {
            ClaimTo(7001, 0);
            // By now the claim is already reset; if the pick page is not showing, the refusal
            // alert is still open and is dismissed.
            if (!(app.Phone.CurrentPage is PickItemPage))
                await app.Do("answer OK");
            await Leave();
        }
    }

    /// <summary>The claim on the pick page is refused when another user took the order meanwhile.</summary>
    [Fact]
    public async Task ClaimingAnOrderAnotherUserTookMeanwhileIsRefused()
    {
        ClaimTo(7001, 0);
        try
        {
            await OpenOrders();
            await OpenOrder("TO-7001");
            // The claim is changed on the server after the page opened free, so the page still
            // offers Claim when it is tapped.
            ClaimTo(7001, CounterId);
            await app.Do("tap Claim");
            await app.WaitFor(() => !Pick.IsBusy);

            Assert.Contains("claimed by another user", await app.Do("show"));
            Assert.False(Pick.CanPick);
            // The refused claim leaves counter as the claimer on the server.
            lock (app.State.Lock)
                Assert.Equal(CounterId, To(7001).ClaimerId);
            await app.Do("answer OK");
        }
        finally
        {
            ClaimTo(7001, 0);
            await Leave();
        }
    }

    [Theory]
    [InlineData(16, 0, 16, false, true)]
    [InlineData(3, 1, 4, false, true)]
    [InlineData(0, 2, 4, false, false)]
    [InlineData(5, 0, 16, false, false)]
    [InlineData(5, 0, 16, true, true)]
    public async Task AnOrderIsCompletedWhenAllIsPickedOrDropshippedOrTheProgressSaysSo(int picked, int dropShipped, int ordered, bool progressCompleted, bool completed)
    {
        // Traced rows: 16 picked of 16 completes; 3 picked plus 1 drop-shipped of 4 completes; 0
        // plus 2 of 4 does not; 5 of 16 completes only when the progress row for order 1 says
        // IsCompleted = 1.
        var order = new Order { CustomerOrderId = 1, PickedCount = picked, DropShipCount = dropShipped, OrderedCount = ordered };
        var progress = new List<OrderProgress> { new() { OrderId = 1, IsCompleted = progressCompleted ? 1 : 0 } };

        Assert.Equal(completed, await Service<IPickingService>().IsOrderCompletedAsync(order, progress));
    }

    /// <summary>With partial orders on, a partially allocated order whose allocated stock is all picked
    /// has nothing to pick, and opening it is refused; a fully allocated order never is.</summary>
    [Theory]
    [InlineData(1, 2, true)]
    [InlineData(1, 1, false)]
    [InlineData(0, 2, false)]
    public async Task APartiallyAllocatedOrderWithEverythingAllocatedPickedIsPartiallyCompleted(int partialOrders, double picked, bool partiallyCompleted)
    {
        CustomerOrderRow partial;
        lock (app.State.Lock)
        {
            var s = app.State;
            // The number gets a fresh id so each theory row adds its own order.
            partial = new CustomerOrderRow { Id = s.NewId(), Number = "CO-PART-" + s.NewId(), Customer = "Part Co", WarehouseId = 1, OrderedDate = DateTime.Today };
            // Two of four are allocated; picked 2 means all allocated stock is picked, picked 1
            // leaves some to pick.
            partial.Lines.Add(new OrderLineRow { Id = s.NewId(), ItemId = 104, Quantity = 4, Picked = picked, Allocations = { new AllocationRow { Id = s.NewId(), LocationId = 12, Quantity = 2, Picked = picked } } });
            s.CustomerOrders.Add(partial);
        }
        var setting = App.Settings.enablepartialorders;
        // Only the in-memory setting is changed here, and it is restored in the finally block.
        App.Settings.enablepartialorders = partialOrders;
        try
        {
            var order = new Order { CustomerOrderId = partial.Id, OrderNumber = partial.Number, PartiallyAllocated = true };

            Assert.Equal(partiallyCompleted, await Service<IPickingService>().IsPartialOrderCompletedAsync(order));
            // CO-5001 is fully allocated and is never reported as partially completed.
            Assert.False(await Service<IPickingService>().IsPartialOrderCompletedAsync(new Order { CustomerOrderId = Co("CO-5001").Id }));
        }
        finally
        {
            App.Settings.enablepartialorders = setting;
            lock (app.State.Lock)
                app.State.CustomerOrders.Remove(partial);
        }
    }

    /// <summary>The serial sheet's check: only a serial of that item at that location and reserved for no order.</summary>
    [Theory]
    [InlineData("SN-003", 13, 102, true)]
    [InlineData("sn-005", 13, 102, true)]
    [InlineData("SN-004", 13, 102, false)]
    [InlineData("SN-003", 11, 102, false)]
    [InlineData("SN-003", 13, 100, false)]
    [InlineData("SN-099", 13, 102, false)]
    public async Task ASerialIsValidOnlyAtItsLocationForItsItemAndUnreserved(string serial, int locationId, int itemId, bool valid)
    {
        // Signs in as admin before the check is made.
        await app.LoginAsync("admin", "admin123");

        // sn-005 is accepted in lower case; SN-003 is refused at location 11 or for item 100;
        // SN-004 and SN-099 are refused at its own location and item.
        Assert.Equal(valid, SerialDataAccess.CheckValidSerialNotReserved(serial, locationId, itemId));
    }

    /// <summary>A pick confirmed without a connection is kept on the phone and sent when it is back.</summary>
    [Theory]
    [InlineData(1, 0)]
    [InlineData(0, 7001)]
    public async Task APickMadeOfflineIsSavedAndReplayedOnReconnect(int customerOrderId, int transferOrderId)
    {
        await Leave();
        await app.LoginAsync("admin", "admin123");
        var line = customerOrderId > 0
            ? new PickItemModel { CustomerOrderItemId = 11, ItemMasterId = 100, SKU = "BOLT-10", LocationId = 11, AllocatedQuantity = 1 }
            : new PickItemModel { TransferOrderItemId = 71, ItemMasterId = 100, SKU = "BOLT-10", LocationId = 13, AllocatedQuantity = 1 };
        line.SessionPickQuantity = 1;
        double Picked()
        {
            lock (app.State.Lock)
                return customerOrderId > 0 ? Co("CO-5001").Lines[0].Picked : To(7001).Lines[0].Picked;
        }
        // Customer order picks are read per order id, with 0 when the order has no entry; transfer
        // order picks are counted straight from the phone's table.
        int Saved() => customerOrderId > 0
            ? CustomerOrderPickDataAccess.GetCustomerOrderPicksForRest().GetValueOrDefault(customerOrderId)?.Count ?? 0
            : SavedPicks.TransferOrderPicks(transferOrderId);
        var before = Picked();

        await app.Do("offline");
        try
        {
            // ConfirmPick runs on the main thread, as it does when the page calls it.
            await PhoneHost.Phone.Main.RunAsync(() => Service<IPickItemService>().ConfirmPick(customerOrderId, transferOrderId, new List<PickItemModel> { line }));
            Assert.Equal(1, Saved());
            // While offline the server line is unchanged; the pick exists only in the phone's
            // store.
            Assert.Equal(before, Picked());
        }
        finally
        {
            // Going back online happens even when an assert failed, so later tests have a
            // connection.
            await app.Do("online");
        }

        // Nothing more is done by the test; the app sends the saved pick on its own. WaitFor
        // returns even on timeout, so the asserts below are what fail.
        await app.WaitFor(() => Picked() == before + 1 && Saved() == 0);
        Assert.Equal(before + 1, Picked());
        Assert.Equal(0, Saved());
        await Leave();
    }

    /// <summary>Offline, an order's lines are read back from the phone's store under that order alone.</summary>
    [Fact]
    public async Task OfflineAnOrderListsItsOwnStoredLines()
    {
        await Leave();
        await app.LoginAsync("admin", "admin123");
        // The orders are stored on the phone while online, so the offline read below has data.
        await PhoneHost.Phone.Main.RunAsync(() => OfflineManager.SaveOfflineTableData(ordersOnly: true));

        await app.Do("offline");
        try
        {
            var lines = await PhoneHost.Phone.Main.RunAsync(() => Service<IPickItemService>().GetItemsAsync(Co("CO-5002").Id, 0));
            Assert.Equal(new[] { 21 }, lines.Select(l => l.CustomerOrderItemId));
        }
        finally
        {
            await app.Do("online");
        }
    }

    /// <summary>Reads the phone's saved transfer-order picks (the data layer has no reader of its own).</summary>
    class SavedPicks : BaseDataAccess
    {
        /// <summary>
        /// Deriving from BaseDataAccess gives access to its connection and lock; rows are counted
        /// under the same locker the data layer holds.
        /// </summary>
        public static int TransferOrderPicks(int transferOrderId)
        {
            lock (locker)
                return BaseConn.Table<TransferOrderPick>().Count(p => p.transferorderid == transferOrderId);
        }
    }
}
