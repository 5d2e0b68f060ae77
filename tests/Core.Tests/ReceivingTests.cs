/*
 * Drives the phone app through the Receiving screens with text commands and checks each outcome
 * twice: on the returned screen text, and in the server's in-memory state, which is read under its
 * lock. Each test first walks back to the dashboard or login page, signs in, opens the tile and
 * waits for the list to load. This lets the tests run in any order on the shared fixture. Helpers
 * pull from the screen text the number printed beside an entry or chip, and commands then address
 * that number. Stock and received counts are read before and after, and only the difference is
 * asserted, because other tests change the same rows.
 */
using System.Text.RegularExpressions;
using Core.Data;
using Core.SimpleViews.Dashboard.Views;
using Core.SimpleViews.Receiving.ViewModels;
using Core.SimpleViews.Receiving.Views;
using Server;

namespace Core.Tests;

/// <summary>The Receiving tile, receiving a purchase order and a transfer order, quick receive, receiving
/// without a PO, and the rules they rest on. PO-1001 (WH1, admin), PO-1002 and TO-7002 (WH2, store) and
/// the supplier 'Glue Inc' are this area's own.</summary>
[Collection("app")]
public class ReceivingTests
{
    /// <summary>
    /// Item ids from the server's seed data, used to find stock rows and the detail lines on the
    /// phone.
    /// </summary>
    const int Bolt = 100, Nut = 101, Scanner = 102, Glue = 103;
    /// <summary>
    /// Ids of the two purchase-order lines and the transfer-order line whose Received counters are
    /// compared before and after a receipt.
    /// </summary>
    const int BoltPoLine = 1, ScannerPoLine = 2, ToLine = 72;
    /// <summary>
    /// Location ids passed to StockAt. Each matches the location code a test chooses on its line's
    /// chip.
    /// </summary>
    const int C01 = 15, NorthGoodsIn = 20, North02 = 22;
    readonly AppFixture app;

    public ReceivingTests(AppFixture app) => this.app = app;

    /// <summary>
    /// Each of these three properties casts the current page's binding context. It only works while
    /// the matching page is showing and throws InvalidCastException on any other page.
    /// </summary>
    ReceivablesViewModel List => (ReceivablesViewModel)app.Phone.CurrentPage.BindingContext;
    ReceiveDetailViewModel Detail => (ReceiveDetailViewModel)app.Phone.CurrentPage.BindingContext;
    ReceiveWithoutPOViewModel NoPo => (ReceiveWithoutPOViewModel)app.Phone.CurrentPage.BindingContext;

    /// <summary>
    /// Sums every stock row for the item, location and lot, so split rows count as one total. When
    /// no lot is passed, only rows whose Lot equals the default are counted.
    /// </summary>
    double StockAt(int itemId, int locationId, string lot = "")
    {
        // The lock keeps the server from changing the Stock collection while it is being
        // enumerated.
        lock (app.State.Lock)
            return app.State.Stock.Where(s => s.ItemId == itemId && s.LocationId == locationId && s.Lot == lot).Sum(s => s.Quantity);
    }

    /// <summary>
    /// Returns the server's own line object. Callers read Received at once, and First throws if no
    /// order has a line with that id.
    /// </summary>
    PurchaseLineRow PoLine(int id)
    {
        lock (app.State.Lock)
            return app.State.PurchaseOrders.SelectMany(p => p.Lines).First(l => l.Id == id);
    }

    OrderLineRow To7002Line()
    {
        lock (app.State.Lock)
            return app.State.TransferOrders.First(o => o.Id == 7002).Lines.First(l => l.Id == ToLine);
    }

    /// <summary>Signed in as the user, the Receiving tile with its list loaded.</summary>
    async Task<string> OpenReceiving(string user, string password)
    {
        // Leaving first means the login always starts from the dashboard or login page, whatever
        // the previous test left open.
        await Leave();
        await app.LoginAsync(user, password);
        await app.Do("tap Receiving");
        // Waits until the list page is loaded and has at least one order. An empty list would make
        // this wait run out.
        return await app.WaitFor(() => app.Phone.CurrentPage is ReceivePage && !List.IsBusy && List.Receivables.Count > 0);
    }

    async Task<string> OpenOrder(string number)
    {
        await app.Do("tap " + number);
        // The order counts as open only once its detail page has finished loading and has lines.
        return await app.WaitFor(() => app.Phone.CurrentPage is ReceiveDetailsPage && !Detail.IsBusy && Detail.Items.Count > 0);
    }

    async Task Leave()
    {
        // Both the dashboard and the login page count as home, since a test may end signed out.
        while (app.Phone.CurrentPage is not DashboardPage && app.Phone.CurrentPage is not LoginPage)
            await app.Do("back");
    }

    /// <summary>The number the screen gives the first target whose text follows the pattern.</summary>
    static string Num(string screen, string pattern) => Regex.Match(screen, @"\[(\d+)\] " + pattern).Groups[1].Value;

    /// <summary>Sets a line's own location through its location chip.</summary>
    async Task<string> ChooseLocation(string screen, string current, string location)
    {
        // The current location is escaped so that characters such as '-' or '.' in a code match
        // literally inside the chip text.
        await app.Do("tap " + Num(screen, @"\(📍 " + Regex.Escape(current) + @"\)"));
        return await app.Do("type \"Scan or search location\" " + location);
    }

    [Fact]
    public async Task TheTileListsTheWarehousesOpenOrdersTheFilterNarrowsThemAndAScannedNumberOpensOne()
    {
        // The store user belongs to WH2, so PO-1001, which belongs to WH1, must not be listed.
        var screen = await OpenReceiving("store", "store123");

        Assert.Contains("PO: PO-1002 Glue Inc", screen);
        Assert.Contains("TO: 7002 Main Warehouse", screen);
        Assert.DoesNotContain("PO-1001", screen);

        // The filter is set on the view model directly. A lowercase word still matches the
        // supplier name, and clearing the filter brings back both orders.
        List.FilterText = "glue";
        Assert.Equal(new[] { "PO: PO-1002" }, List.FilteredReceivables.Select(r => r.DisplayId));
        List.FilterText = "";
        Assert.Equal(2, List.FilteredReceivables.Count);

        // Scanning an order number opens its details with no tap on the list.
        await app.Do("scan PO-1002");
        screen = await app.WaitFor(() => app.Phone.CurrentPage is ReceiveDetailsPage && !Detail.IsBusy && Detail.Items.Count > 0);
        Assert.Equal("PO-1002", Detail.Order.PurchaseOrderAltId);
        Assert.Contains("Nut 10 mm", screen);
        await Leave();
    }

    [Fact]
    public async Task ReceivingAPurchaseOrderSendsTheReceiptAndTheServerCountsItAndRefusesAKnownSerial()
    {
        // Before values are taken first so that only this test's receipt is measured.
        var boltBefore = StockAt(Bolt, C01);
        var scannerBefore = StockAt(Scanner, 13);
        var (boltLineBefore, scannerLineBefore) = (PoLine(BoltPoLine).Received, PoLine(ScannerPoLine).Received);
        await OpenReceiving("admin", "admin123");
        await OpenOrder("PO-1001");

        var screen = await app.Do("tap Bolt 10 mm");
        // Moves the bolt line from its default location to C-01, the location the stock assertion
        // reads.
        screen = await ChooseLocation(screen, "A-01", "C-01");
        Assert.Contains("(📍 C-01)", screen);
        // Finds the quantity entry that still shows zero on the opened line, and types 4 into it.
        await app.Do($"type {Num(screen, @"0: ""0""")} 4");
        screen = await app.Do("tap Handheld scanner");
        // The serial entry's number is kept and reused for the second attempt, because the refusal
        // leaves the same entry on screen.
        var serialEntry = Num(screen, @"Serial #1\.\.\.");
        screen = await app.Do($"type {serialEntry} SN-001");
        // SN-001 is already in the server's stock, so the app refuses it with an alert that must
        // be answered before the next command.
        Assert.Contains("already exists in inventory", screen);
        await app.Do("answer OK");
        // Clock ticks modulo 100000 keep reruns from reusing a serial an earlier run stocked. For
        // example, ticks ending in 12345 give SN-R12345.
        var serial = "SN-R" + DateTime.Now.Ticks % 100000;
        screen = await app.Do($"type {serialEntry} {serial}");
        Assert.Contains("SN: " + serial, screen);

        await app.Do("tap Receive");
        // Returning to the list page marks the end of the receipt; the server state is checked
        // only after that.
        await app.WaitFor(() => app.Phone.CurrentPage is ReceivePage);

        Assert.Equal(boltBefore + 4, StockAt(Bolt, C01));
        Assert.Equal(scannerBefore + 1, StockAt(Scanner, 13));
        Assert.Equal(boltLineBefore + 4, PoLine(BoltPoLine).Received);
        Assert.Equal(scannerLineBefore + 1, PoLine(ScannerPoLine).Received);
        // The new serial must be recorded against the scanner item and the same location its stock
        // went to.
        lock (app.State.Lock)
            Assert.Contains(app.State.Serials, s => s.Number == serial && s.ItemId == Scanner && s.LocationId == 13);
        await Leave();
    }

    [Fact]
    public async Task ReceivingATransferOrderIntoAGoodsInLocationIsRecordedByTheServer()
    {
        var stockBefore = StockAt(Nut, NorthGoodsIn);
        var receivedBefore = To7002Line().Received;
        await OpenReceiving("store", "store123");
        var screen = await OpenOrder("7002");
        // A transfer order shows its goods-in location as the suggested place to receive into.
        Assert.Contains("Pick Goods In: \"N-GOODS-IN\"", screen);

        screen = await app.Do("tap Nut 10 mm");
        // Choosing N-GOODS-IN on the line makes the receipt land where NorthGoodsIn is counted.
        screen = await ChooseLocation(screen, "N-01", "N-GOODS-IN");
        await app.Do($"type {Num(screen, @"0: ""0""")} 2");
        await app.Do("tap Receive");
        await app.WaitFor(() => app.Phone.CurrentPage is ReceivePage);

        Assert.Equal(receivedBefore + 2, To7002Line().Received);
        Assert.Equal(stockBefore + 2, StockAt(Nut, NorthGoodsIn));
        await Leave();
    }

    /// <summary>A SKU shaped like a typed barcode opens its line, and no "Not Found" follows.</summary>
    [Fact]
    public async Task AScannedSkuOpensItsLine()
    {
        await OpenReceiving("admin", "admin123");
        await OpenOrder("PO-1001");
        // Focusing the search field makes the following scan go into it.
        await app.Do("focus Scan or search item...");

        var screen = await app.Do("scan BOLT-10");

        Assert.DoesNotContain("Not Found", screen);
        // The row with the bolt's quantity editor on screen shows that the SKU opened its line.
        Assert.Matches(@"Bolt 10 mm \|.*\| Quantity \|", screen);
        await Leave();
    }

    /// <summary>Quick receive fills each line that needs no serial, lot or expiry up to what remains;
    /// the serialized and the lot line stay empty.</summary>
    [Fact]
    public async Task QuickReceiveFillsEveryLineThatNeedsNoDetails()
    {
        await OpenReceiving("admin", "admin123");
        await OpenOrder("PO-1001");

        await app.Do("tap Quick Receive");
        // Quick Receive asks for confirmation before filling any lines.
        await app.Do("answer Yes");

        var bolt = Detail.Items.Single(i => i.ItemId == Bolt);
        // The bolt line needs no details, so its entry equals what remains on the order.
        Assert.Equal(bolt.RemainingQuantity, bolt.TotalEntryQty);
        Assert.True(bolt.TotalEntryQty > 0);
        // The scanner and glue lines need a serial or a lot, so quick receive adds no entry for
        // them.
        Assert.All(Detail.Items.Where(i => i.ItemId is Scanner or Glue), i =>
        {
            Assert.True(i.RequiresTrackedEntry);
            Assert.Empty(i.ReceivedEntries);
        });
        await Leave();
    }

    [Fact]
    public async Task ReceivingWithoutAPurchaseOrderIsStoppedWhileDetailsAreMissingThenChangesTheServersStock()
    {
        // Uses a lot that no other test uses, so the stock row for it is this test's alone.
        var before = StockAt(Glue, North02, "L-NOPO");
        await OpenReceiving("store", "store123");
        await app.Do("tap RECEIVE WITHOUT");
        await app.WaitFor(() => app.Phone.CurrentPage is ReceiveWithoutPOPage);
        await app.Do("type \"Select supplier...\" Glue Inc");
        var screen = await app.Do("type \"Scan or search item to add...\" GLUE-5");
        // Accept Delivery stays disabled while the glue line lacks its lot and expiry.
        Assert.Contains("(Accept Delivery) disabled", screen);

        // The disabled button can't be tapped, so the submit command is run directly on the main
        // thread to bring up the validation alert.
        await PhoneHost.Phone.Main.RunAsync(() => NoPo.SubmitCommand.ExecuteAsync(null));
        // "show" reads the screen again so the alert text can be checked.
        screen = await app.Do("show");
        Assert.Contains("Missing Information", screen);
        Assert.Contains("missing lot number", screen);
        await app.Do("answer OK");

        // Target numbers come from the screen captured before the alert. The quantity entry
        // showing 1 is set to 3, and the lot and date entries are filled.
        await app.Do($"type {Num(screen, @"0: ""1""")} 3");
        await app.Do($"type {Num(screen, @"Lot Number: ")} L-NOPO");
        screen = await app.Do($"type {Num(screen, @"date ")} 2027-06-30");
        Assert.DoesNotContain("(Accept Delivery) disabled", screen);
        await app.Do("tap Accept Delivery");
        await app.WaitFor(() => app.Phone.CurrentPage is ReceivePage);

        // Only the 3 glue units under lot L-NOPO at North02 are added.
        Assert.Equal(before + 3, StockAt(Glue, North02, "L-NOPO"));
        await Leave();
    }

    /// <summary>A box of BOLT-10 (its BOX unit holds 10) received without a PO is stocked as 10 bolts.</summary>
    [Fact]
    public async Task AReceiptInAPackUnitIsStockedAsSingleUnits()
    {
        // Sums bolts over all locations, because the test does not choose where the box lands.
        double Bolts() { lock (app.State.Lock) return app.State.Stock.Where(s => s.ItemId == Bolt).Sum(s => s.Quantity); }
        var before = Bolts();
        await OpenReceiving("store", "store123");
        await app.Do("tap RECEIVE WITHOUT");
        await app.WaitFor(() => app.Phone.CurrentPage is ReceiveWithoutPOPage);
        await app.Do("type \"Select supplier...\" Glue Inc");
        await app.Do("focus Scan or search item to add...");
        await app.Do("scan BOLTBOX");
        // Scanning the box barcode adds the bolt line with BOX as its unit.
        Assert.Equal("BOX", NoPo.Items.Single().DefaultUom);

        await app.Do("tap Accept Delivery");
        await app.WaitFor(() => app.Phone.CurrentPage is ReceivePage);

        // One BOX holding 10 becomes 10 single bolts in stock.
        Assert.Equal(before + 10, Bolts());
        await Leave();
    }

    /// <summary>The serial checks of a serialized purchase-order line: a serial already in stock (in
    /// any case) and a serial entered twice are refused.</summary>
    [Theory]
    [InlineData("sn-002", "already exists in inventory")]
    [InlineData("SN-TWICE", "has already been added")]
    public async Task ASerialThatTheChecksRefuseIsNotAdded(string serial, string refusal)
    {
        await OpenReceiving("admin", "admin123");
        await OpenOrder("PO-1001");
        var screen = await app.Do("tap Handheld scanner");
        var serialEntry = Num(screen, @"Serial #1\.\.\.");
        if (serial == "SN-TWICE")
            await app.Do($"type {serialEntry} {serial}");
        var scanner = Detail.Items.Single(i => i.ItemId == Scanner);
        // The count is taken after any first add, so the assertion shows the refused serial added
        // nothing.
        var entries = scanner.ReceivedEntries.Count;

        screen = await app.Do($"type {serialEntry} {serial}");

        Assert.Contains(refusal, screen);
        Assert.Equal(entries, scanner.ReceivedEntries.Count);
        await app.Do("answer OK");
        await Leave();
    }

    /// <summary>Offline, a transfer-order receipt is kept in the phone's transfer-order tables and the
    /// server is not touched.</summary>
    [Fact]
    public async Task OfflineATransferOrderReceiptIsSavedOnThePhone()
    {
        var receivedBefore = To7002Line().Received;
        await OpenReceiving("store", "store123");
        await OpenOrder("7002");
        // The offline id is what links the open order to the phone's local transfer-order tables.
        var offlineId = Detail.Order.OfflineTransferOrderId;
        // The lambda reads the local table again on each call. Single requires exactly one local
        // receive line for the order.
        var line = () => TransferOrderReceiveDataAccess.GetOfflineTransferOrderItemReceives(App.Settings.lastcompanyid, offlineId).Single();
        var localBefore = line().ReceivedQuantity;
        await app.Do("offline");
        try
        {
            var screen = await app.Do("tap Nut 10 mm");
            await app.Do($"type {Num(screen, @"0: ""0""")} 1");
            await app.Do("tap Receive");
            await app.WaitFor(() => app.Phone.CurrentPage is ReceivePage);

            Assert.Equal(localBefore + 1, line().ReceivedQuantity);
            // The server's Received is unchanged, so nothing was sent while offline.
            Assert.Equal(receivedBefore, To7002Line().Received);
        }
        finally
        {
            // Runs even when an assertion fails, so the shared fixture is online again for later
            // tests. The offline manager call then runs on the main thread.
            await app.Do("online");
            await PhoneHost.Phone.Main.RunAsync(() => OfflineManager.SaveTransferOrderReceivesOffline());
        }
        await Leave();
    }
}
