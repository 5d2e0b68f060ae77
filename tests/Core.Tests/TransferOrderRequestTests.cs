/*
 * Drives the Warehouse Transfer screens as the store user and checks the results in the server's
 * in-memory state. The tests also call the server's REST endpoints directly with the store's
 * credentials, to create requests as another phone would. The same calls cancel, in a finally
 * block, every request a test made, so the shared state stays as it was. The list is always opened
 * through a quick sync, so it shows the server's current open orders. Notes carry a random suffix
 * so a test can find its own request among the others.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using Core.Data;
using Core.SimpleViews.Dashboard.Views;
using Core.SimpleViews.RequestTransferOrder;
using Core.SimpleViews.RequestTransferOrder.Services;
using Microsoft.Extensions.DependencyInjection;
using Server;

namespace Core.Tests;

/// <summary>Warehouse Transfer as 'store' (WH2 North Store) asking Main Warehouse (WH1) for stock: the list of open
/// requests, a new request, editing, viewing and cancelling, and requests made offline. Each test works on requests
/// it makes itself and cancels them on the server afterwards; TO-7001/7002 are left alone.</summary>
[Collection("app")]
public class TransferOrderRequestTests
{
    /// <summary>
    /// StoreId is the store user's id, compared with CreatedBy and CancelledBy. Main and North are
    /// the warehouse ids sent in requests.
    /// </summary>
    const int StoreId = 3, Main = 1, North = 2, BoltId = 100, NutId = 101, GlueId = 103, WireId = 104;
    readonly AppFixture app;

    public TransferOrderRequestTests(AppFixture app) => this.app = app;

    RequestTransferOrderViewModel List => (RequestTransferOrderViewModel)app.Phone.CurrentPage.BindingContext;
    RequestTransferOrderDetailsViewModel Details => (RequestTransferOrderDetailsViewModel)app.Phone.CurrentPage.BindingContext;

    /// <summary>The Warehouse Transfer list of 'store', after a quick sync has fetched the server's open orders.</summary>
    async Task<string> OpenListAsync()
    {
        // Goes back at most six times, and only while the store user is signed in. The bound stops
        // a page that never leaves from looping forever, and ?. covers the case where no one is
        // signed in.
        for (var i = 0; i < 6 && App.LoggedInUser?.userloginname == "store" && app.Phone.CurrentPage is not DashboardPage; i++)
            await app.Do("back");
        await app.LoginAsync("store", "store123");
        await app.Do("tap Warehouse Transfer");
        await app.Do("tap Quick Sync");
        // Waits for the sync to finish as well as the page, so the list holds the server's orders.
        return await app.WaitFor(() => app.Phone.CurrentPage is RequestTransferOrderPage && !SyncManager.IsSyncing && !List.IsBusy);
    }

    /// <summary>Opens the details page of a new request from Main Warehouse.</summary>
    async Task<string> NewRequestAsync(string replenishment)
    {
        await app.Do("tap + New Transfer Request");
        // The two prompts ask for the origin warehouse and then the replenishment mode, "Auto" or
        // "Manually".
        await app.Do("answer Main Warehouse");
        await app.Do($"answer {replenishment}");
        return await app.WaitFor(() => app.Phone.CurrentPage is RequestTransferOrderDetailsPage && !Details.IsBusy);
    }

    /// <summary>Sets the quantity of a line through its editor (opened by a tap or a scan).</summary>
    async Task SetQuantityAsync(int quantity)
    {
        // A tap or scan opens the quantity editor in place of the details page, so this waits for
        // that switch.
        await app.WaitFor(() => app.Phone.CurrentPage is not RequestTransferOrderDetailsPage);
        await app.Do($"type 3 {quantity}");   // the editor's stepper entry
        await app.Do("tap Save");
    }

    /// <summary>Taps a row's swiped action (Edit or Delete) in the list.</summary>
    async Task<string> SwipeAsync(int transferOrderId, string action)
    {
        var screen = await app.Do("show");
        // Single throws unless exactly one screen line carries "(#id ", which ties the swipe to
        // that one order.
        var row = screen.Split('\n').Single(l => l.Contains($"(#{transferOrderId} "));
        // Takes the target number printed before the requested action on that row.
        return await app.Do("tap " + Regex.Match(row, $@"\[(\d+)\] <{action}>").Groups[1].Value);
    }

    async Task<string> SavedAsync() =>
        await app.WaitFor(() => app.Phone.CurrentPage is RequestTransferOrderPage && !List.IsBusy);

    HttpClient StoreClient()
    {
        // Trimming the slash keeps a base URL that already ends in '/' from producing "//rest/".
        var client = new HttpClient { BaseAddress = new Uri(app.Url.TrimEnd('/') + "/rest/") };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("key-store:token-store")));
        client.DefaultRequestHeaders.Add("X-ZenMobileAuth", "1");
        return client;
    }

    /// <summary>A request of 'store' made on the server, as another phone would make it.</summary>
    async Task<int> RequestOnServerAsync(params (int itemId, int quantity)[] lines)
    {
        using var client = StoreClient();
        var body = Newtonsoft.Json.JsonConvert.SerializeObject(new
        {
            originWarehouseId = Main, destinationWarehouseId = North, requiredBy = DateTime.Today.AddDays(3), notes = "tor test",
            offlineItems = lines.Select(l => new { imasterid = l.itemId, requestCount = l.quantity }),
        });
        // The body lists the lines as offline items. The id is read from TransferOrderId, so a
        // response without it throws.
        var response = await client.PostAsync("transfer-orders/", new StringContent(body, Encoding.UTF8, "application/json"));
        return (int)Newtonsoft.Json.Linq.JObject.Parse(await response.Content.ReadAsStringAsync())["TransferOrderId"];
    }

    /// <summary>Cancels requests on the server (releasing what they set aside); one already cancelled is left as it is.</summary>
    async Task CancelOnServerAsync(IEnumerable<int> ids)
    {
        using var client = StoreClient();
        foreach (var id in ids)
            await client.PutAsync($"transfer-orders/{id}/cancel", new StringContent("{}", Encoding.UTF8, "application/json"));
    }

    TransferOrderRow Order(int id)
    {
        lock (app.State.Lock)
            return app.State.TransferOrders.Single(o => o.Id == id);
    }

    /// <summary>
    /// Maps item id to requested quantity. ToDictionary throws if an order has two lines for one
    /// item.
    /// </summary>
    Dictionary<int, double> Lines(int id)
    {
        lock (app.State.Lock)
            return Order(id).Lines.ToDictionary(l => l.ItemId, l => l.Quantity);
    }

    /// <summary>
    /// Null when no order has the note. Two orders with the same note would throw, which the random
    /// suffixes avoid.
    /// </summary>
    TransferOrderRow RequestWithNote(string note)
    {
        lock (app.State.Lock)
            return app.State.TransferOrders.SingleOrDefault(o => o.Notes == note);
    }

    [Fact]
    public async Task TheListShowsTheOpenRequestsToThisWarehouseAndLoadsMoreAsItScrolls()
    {
        var mine = new List<int>();
        try
        {
            // Twenty-one requests make sure the list has more than one page of 20.
            for (var i = 0; i < 21; i++)
                mine.Add(await RequestOnServerAsync((WireId, 1)));
            await OpenListAsync();
            List<int> open;
            lock (app.State.Lock)
                open = app.State.TransferOrders.Where(o => !o.Cancelled && !o.Completed && o.DestinationId == North).Select(o => o.Id).ToList();

            // The first page holds 20 orders.
            Assert.Equal(20, List.Orders.Count);
            await app.Do("more");
            var screen = await app.WaitFor(() => !List.IsBusy);

            // After "more" the list holds up to 40. For example, 25 open orders give 25 and 60
            // give 40.
            Assert.Equal(Math.Min(open.Count, 40), List.Orders.Count);
            Assert.All(List.Orders, o => Assert.Contains(o.TransferOrderId, open));
            // Index 20 is the first order of the second page, and it must appear on the returned
            // screen.
            Assert.Contains($"#{List.Orders[20].TransferOrderId} From: Main Warehouse", screen);
        }
        finally
        {
            await CancelOnServerAsync(mine);
        }
    }

    [Fact]
    public async Task ANewRequestWithTheItemsBelowParAndAScannedItemIsHeldByTheServerAndListed()
    {
        var note = "tor new " + Guid.NewGuid().ToString("N")[..6];
        await OpenListAsync();
        await NewRequestAsync("Auto");
        await app.Do("scan 0001030");                        // GLUE-5's UPC
        await SetQuantityAsync(4);
        await app.Do($"type \"Optional notes...\" {note}");
        // Captures the quantities shown before saving: the auto rows plus the glue line.
        var shown = Details.FilteredItems.ToDictionary(r => r.ItemId, r => (double)r.RequestedQuantity);

        await app.Do("tap Save Changes");
        var screen = await SavedAsync();

        var order = RequestWithNote(note);
        try
        {
            Assert.NotNull(order);
            Assert.Equal((Main, North, StoreId), (order.OriginId, order.DestinationId, order.CreatedBy));
            Assert.Equal(4, shown[GlueId]);
            // The server's lines must match exactly what the screen showed, compared in item-id
            // order.
            Assert.Equal(shown.OrderBy(l => l.Key), Lines(order.Id).OrderBy(l => l.Key));
            Assert.Contains($"#{order.Id} From: Main Warehouse", screen);
        }
        finally
        {
            // If no order was found, id 0 is sent and its response ignored.
            await CancelOnServerAsync(new[] { order?.Id ?? 0 });
        }
    }

    [Fact]
    public async Task ARequestWithoutItemsIsNotSentAndTheUserIsToldToAddOne()
    {
        int before;
        lock (app.State.Lock)
            before = app.State.TransferOrders.Count;
        await OpenListAsync();
        await NewRequestAsync("Manually");

        var screen = await app.Do("tap Save Changes");

        // An empty request is refused on the phone, and the order count on the server stays the
        // same.
        Assert.Contains("Add at least one item with a quantity above 0.", screen);
        await app.Do("answer OK");
        Assert.IsType<RequestTransferOrderDetailsPage>(app.Phone.CurrentPage);
        lock (app.State.Lock)
            Assert.Equal(before, app.State.TransferOrders.Count);
        // Leaves the unsaved details page so the next test starts from the list.
        await app.Do("back");
    }

    /// <summary>A SKU shaped like a typed barcode and a unit's barcode open their item's editor; a code that names
    /// nothing is not found.</summary>
    [Fact]
    public async Task AScannedSkuOrUnitBarcodeAddsItsItemAndAnUnknownCodeIsNotFound()
    {
        await OpenListAsync();
        await NewRequestAsync("Manually");

        Assert.Contains("Adjust Quantity", await app.Do("scan BOLT-10"));
        await app.Do("back");
        Assert.Contains("Adjust Quantity", await app.Do("scan BOLTBOX"));    // BOLT-10's box
        await app.Do("back");
        // Both scans opened the same bolt, so the request holds only that one item.
        Assert.Equal(new[] { BoltId }, Details.FilteredItems.Select(r => r.ItemId));
        Assert.Contains("Not Found: No item found for barcode: NOPE-7", await app.Do("scan NOPE-7"));
        await app.Do("answer OK");
        await app.Do("back");
    }

    [Fact]
    public async Task EditingARequestsQuantityChangesTheServersRequest()
    {
        var id = await RequestOnServerAsync((BoltId, 3), (NutId, 2));
        try
        {
            await OpenListAsync();
            await SwipeAsync(id, "Edit");
            // Waits until both server lines have loaded before editing.
            await app.WaitFor(() => app.Phone.CurrentPage is RequestTransferOrderDetailsPage && !Details.IsBusy && Details.FilteredItems.Count == 2);
            await app.Do("tap BOLT-10");
            await SetQuantityAsync(7);

            await app.Do("tap Save Changes");
            await SavedAsync();

            // Only the bolt quantity changes; the nut line keeps its 2.
            Assert.Equal(new Dictionary<int, double> { [BoltId] = 7, [NutId] = 2 }, Lines(id));
        }
        finally
        {
            await CancelOnServerAsync(new[] { id });
        }
    }

    [Fact]
    public async Task TappingARequestShowsItsItems()
    {
        var id = await RequestOnServerAsync((BoltId, 3), (GlueId, 2));
        try
        {
            await OpenListAsync();
            await app.Do($"tap #{id}");
            var screen = await app.WaitFor(() => app.Phone.CurrentPage is RequestTransferOrderDetailsPage && !Details.IsBusy && Details.FilteredItems.Count > 0);

            Assert.Equal(Lines(id).OrderBy(l => l.Key), Details.FilteredItems.Select(r => KeyValuePair.Create(r.ItemId, (double)r.RequestedQuantity)).OrderBy(l => l.Key));
            Assert.Contains("BOLT-10 Bolt 10 mm", screen);
            Assert.Contains("GLUE-5 Glue 5 ml", screen);
            await app.Do("back");
        }
        finally
        {
            await CancelOnServerAsync(new[] { id });
        }
    }

    [Fact]
    public async Task CancellingARequestTakesItOffTheListAndTheServerMarksItCancelled()
    {
        var id = await RequestOnServerAsync((BoltId, 2));
        try
        {
            await OpenListAsync();
            var screen = await SwipeAsync(id, "Delete");
            Assert.Contains("Are you sure you want to cancel this request?", screen);

            await app.Do("answer Yes");
            // Waits until the list no longer holds the cancelled id before the screen is checked.
            screen = await app.WaitFor(() => !List.IsBusy && List.Orders.All(o => o.TransferOrderId != id));

            Assert.DoesNotContain($"#{id} ", screen);
            Assert.True(Order(id).Cancelled);
            Assert.Equal(StoreId, Order(id).CancelledBy);
        }
        finally
        {
            await CancelOnServerAsync(new[] { id });
        }
    }

    // ---------------------------------------------------------------- the rules

    /// <summary>Auto-replenish asks for every item of this warehouse that is below its par level, as much as brings it up to par.</summary>
    [Fact]
    public async Task AutoReplenishAsksForTheShortfallOfEveryItemBelowPar()
    {
        await OpenListAsync();
        Dictionary<int, int> expected;
        lock (app.State.Lock)
        {
            var s = app.State;
            // For each North item with a positive par level, the shortfall is par minus its stock
            // summed over North's locations. Only positive shortfalls are kept, and the cast
            // truncates. For example, par 50 and stock 32.5 give 17.
            expected = s.ItemWarehouses.Where(w => w.WarehouseId == North && w.ParLevel > 0)
                .Select(w => (w.ItemId, Short: w.ParLevel - s.Stock.Where(k => k.ItemId == w.ItemId && s.WarehouseOf(k.LocationId) == North).Sum(k => k.Quantity)))
                .Where(w => w.Short > 0).ToDictionary(w => w.ItemId, w => (int)w.Short);
        }
        // The service is resolved from the app's container and called directly, without the
        // screens.
        var service = ServiceHelper.Services.GetRequiredService<IRequestTransferOrderDetialsService>();

        var rows = await service.AutoReplenishItems(North, Main);

        Assert.Equal(expected.OrderBy(e => e.Key), rows.Select(r => KeyValuePair.Create(r.ItemId, r.RequestedQuantity)).OrderBy(e => e.Key));
        // The seed data has the bolt below par, so at least one row is compared.
        Assert.Contains(BoltId, expected.Keys);
    }

    /// <summary>Offline a new request is kept on the phone with no number; back online it is sent and listed with the server's number.</summary>
    [Fact]
    public async Task ARequestMadeOfflineIsKeptWithoutNumberAndSentWhenBackOnline()
    {
        var note = "tor offline " + Guid.NewGuid().ToString("N")[..6];
        await OpenListAsync();
        await app.Do("offline");
        TransferOrderRow order = null;
        try
        {
            await NewRequestAsync("Auto");
            await app.Do($"type \"Optional notes...\" {note}");
            var screen = await app.Do("tap Save Changes");
            Assert.Contains("You are offline. The request was saved on this device.", screen);
            await app.Do("answer OK");
            screen = await SavedAsync();

            // The unsent request is listed with a placeholder in place of a number.
            Assert.Contains("-- (not sent yet) From: Main Warehouse", screen);
            var kept = TransferOrderRequestDataAccess.GetTransferOrderRequests().Single(r => r.notes == note);
            // The local copy keeps "--" as its id until it is sent.
            Assert.Equal("--", kept.TransferOrderId);
            Assert.Null(RequestWithNote(note));

            await app.Do("online");
            // Going online is what sends the request. The wait ends when the server holds it and
            // the list shows the server's number.
            screen = await app.WaitFor(() => RequestWithNote(note) is TransferOrderRow sent && List.Orders.Any(o => o.TransferOrderId == sent.Id));
            order = RequestWithNote(note);

            Assert.Equal(kept.offlineItems.ToDictionary(i => i.imasterid, i => i.requestCount).OrderBy(l => l.Key), Lines(order.Id).OrderBy(l => l.Key));
            // Once sent, the local copy is removed.
            Assert.DoesNotContain(TransferOrderRequestDataAccess.GetTransferOrderRequests(), r => r.notes == note);
            Assert.Contains($"#{order.Id} From: Main Warehouse", screen);
        }
        finally
        {
            await app.Do("online");
            // Cleanup tries the order found earlier, then a fresh lookup by note, then 0.
            await CancelOnServerAsync(new[] { order?.Id ?? RequestWithNote(note)?.Id ?? 0 });
        }
    }

    [Fact]
    public async Task DeletingARequestMadeOfflineRemovesTheLocalCopy()
    {
        var note = "tor deleted " + Guid.NewGuid().ToString("N")[..6];
        await OpenListAsync();
        await app.Do("offline");
        try
        {
            await NewRequestAsync("Auto");
            await app.Do($"type \"Optional notes...\" {note}");
            await app.Do("tap Save Changes");
            await app.Do("answer OK");
            var screen = await SavedAsync();
            // The unsent row is found by its placeholder, since it has no number to search for.
            var row = screen.Split('\n').Single(l => l.Contains("(-- (not sent yet)"));

            await app.Do("tap " + Regex.Match(row, @"\[(\d+)\] <Delete>").Groups[1].Value);
            await app.Do("answer Yes");
            screen = await app.WaitFor(() => !List.IsBusy);

            Assert.DoesNotContain("-- (not sent yet)", screen);
            Assert.DoesNotContain(TransferOrderRequestDataAccess.GetTransferOrderRequests(), r => r.notes == note);
        }
        finally
        {
            await app.Do("online");
        }
        // Checked after going back online: a request deleted while offline never reaches the
        // server.
        Assert.Null(RequestWithNote(note));
    }

    /// <summary>When the server refuses a cancel, the user reads the server's own reason.</summary>
    [Fact]
    public async Task TheServersReasonForRefusingACancelIsShownToTheUser()
    {
        var id = await RequestOnServerAsync((BoltId, 1));
        try
        {
            await OpenListAsync();
            lock (app.State.Lock)
                Order(id).Shipped = 1;                       // the warehouse ships it meanwhile

            await SwipeAsync(id, "Delete");
            await app.Do("answer Yes");
            var screen = await app.WaitFor(() => !List.IsBusy);

            // The screen shows the server's code and message unchanged.
            Assert.Contains($"TRANSFER_ORDER_SHIPPED: Transfer order {id} has been shipped and can't be cancelled", screen);
            Assert.False(Order(id).Cancelled);
            await app.Do("answer OK");
        }
        finally
        {
            // Shipped is reset so the cleanup cancel can succeed.
            lock (app.State.Lock)
                Order(id).Shipped = 0;
            await CancelOnServerAsync(new[] { id });
        }
    }
}
