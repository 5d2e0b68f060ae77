/*
 * Opens View Inventory as admin and checks the item list, an item's location breakdown, stock
 * adjustments and unexpected stock against the server state in app.State. Screen text is driven
 * through app.Do commands; After pulls a control's number from a screen dump so a test can type
 * into or tap a field by index. Two tests call IInventoryService directly to check paging by SKU
 * and the zero-stock filter. Offline cases switch back online in finally.
 */
using Core.Data;
using Core.SimpleViews.Dashboard.Views;
using Core.SimpleViews.Inventory.Services;
using Core.SimpleViews.Inventory.ViewModels;
using Core.SimpleViews.Inventory.Views;
using Microsoft.Extensions.DependencyInjection;
using Server;
using System.Text.RegularExpressions;

namespace Core.Tests;

/// <summary>View Inventory: the item list, an item's stock by location, stock adjustments and unexpected stock.
/// Adjustments are made at B-01 (13) and unexpected stock at GOODS-IN (10), the locations kept for these tests.</summary>
[Collection("app")]
public class InventoryTests
{
    /// <summary>
    /// Item and location ids: bolt, glue, B-01 and GOODS-IN.
    /// </summary>
    const int BoltId = 100, GlueId = 103, B01 = 13, GoodsIn = 10;
    readonly AppFixture app;

    public InventoryTests(AppFixture app) => this.app = app;

    InventoryViewModel List => (InventoryViewModel)app.Phone.CurrentPage.BindingContext;
    LocationBreakdownViewModel Breakdown => (LocationBreakdownViewModel)app.Phone.CurrentPage.BindingContext;

    /// <summary>The admin's View Inventory page, opened from the dashboard.</summary>
    async Task OpenInventoryAsync()
    {
        // Goes back up to five times while admin is logged in, until the dashboard shows, so the
        // tap below starts from the dashboard.
        for (var i = 0; i < 5 && App.LoggedInUser?.userloginname == "admin" && app.Phone.CurrentPage is not DashboardPage; i++)
            await app.Do("back");
        await app.LoginAsync("admin", "admin123");
        await app.Do("tap View Inventory");
        // Waits until the first page of items has loaded.
        await app.WaitFor(() => app.Phone.CurrentPage is InventoryPage && !List.IsBusy && List.Items.Count > 0);
    }

    /// <summary>Opens an item's location breakdown from the list.</summary>
    async Task<string> OpenBreakdownAsync(string sku)
    {
        await OpenInventoryAsync();
        await app.Do($"tap {sku}");
        return await app.WaitFor(() => app.Phone.CurrentPage is InventoryLocationBreakdownPage && !Breakdown.IsBusy && Breakdown.Inventory.Count > 0);
    }

    /// <summary>The number the screen gives the first control matching the pattern after the heading.</summary>
    static string After(string screen, string heading, string pattern) =>
        Regex.Match(screen[screen.IndexOf(heading, StringComparison.Ordinal)..], @"\[(\d+)\] " + pattern).Groups[1].Value;

    /// <summary>
    /// A null lot counts as the empty lot, so the default "" sums the lotless rows.
    /// </summary>
    double StockAt(int itemId, int locationId, string lot = "")
    {
        lock (app.State.Lock)
            return app.State.Stock.Where(s => s.ItemId == itemId && s.LocationId == locationId && (s.Lot ?? "") == lot).Sum(s => s.Quantity);
    }

    [Fact]
    public async Task TheListShowsTheItemsWithStockPagesOnAndShowsZeroStockWhenToggled()
    {
        await OpenInventoryAsync();
        var first = List.Items.Select(i => i.Sku).ToList();

        Assert.Contains("BOLT-10", first);
        Assert.DoesNotContain("WIRE-2", first);
        await app.Do("more");
        // Asking for more gives no new items and HasMore turns false, so the first page held every
        // item with stock.
        Assert.Equal(first, List.Items.Select(i => i.Sku));
        Assert.False(List.HasMore);

        await app.Do("tap Show Zero Stock");
        var screen = await app.WaitFor(() => !List.IsBusy && List.Items.Any(i => i.Sku == "WIRE-2"));
        Assert.Contains("WIRE-2 Wire 2 m 0", screen);
        Assert.Contains("Hide Zero Stock", screen);
    }

    [Fact]
    public async Task ABreakdownShowsTheItemsStockAtEachLocationWithLotsAndSerials()
    {
        var screen = await OpenBreakdownAsync("GLUE-5");
        List<(string, string, int)> lots;
        lock (app.State.Lock)
            lots = app.State.Stock.Where(s => s.ItemId == GlueId && s.Quantity != 0 && app.State.WarehouseOf(s.LocationId) == 1)
                .Select(s => (app.State.Location(s.LocationId).Name, s.Lot, (int)s.Quantity)).OrderBy(r => r.Name).ToList();
        Assert.Equal(lots, Breakdown.Inventory.Select(r => (r.LocationName, r.LotNumber, r.InStock)));
        Assert.Contains("A-02 Lot: L-2027A Exp: 06/30/2027", screen);

        await app.Do("back");
        await app.Do("tap SCANNER-X");
        await app.WaitFor(() => app.Phone.CurrentPage is InventoryLocationBreakdownPage && Breakdown.ItemSku == "SCANNER-X" && !Breakdown.IsBusy);
        List<string> serials;
        lock (app.State.Lock)
            serials = app.State.Serials.Where(s => s.ItemId == 102 && !s.Picked && app.State.WarehouseOf(s.LocationId) == 1).Select(s => s.Number).OrderBy(n => n).ToList();
        Assert.Equal(serials, Breakdown.Inventory.Select(r => r.SerialNumber).OrderBy(n => n));
        Assert.All(Breakdown.Inventory, r => Assert.Equal(1, r.InStock));
    }

    [Fact]
    public async Task AnAdjustmentSetsTheServersStockAtTheLocation()
    {
        await OpenBreakdownAsync("BOLT-10");
        var before = StockAt(BoltId, B01);

        var screen = await app.Do("tap B-01");
        Assert.Contains("Stock Adjustment", screen);
        // Types the old quantity plus 3 into the Found field, then marks one unit damaged; the
        // server must end at the old quantity plus 2.
        await app.Do($"type {After(screen, "Found:", "0:")} {before + 3}");
        screen = await app.Do("show");
        await app.Do($"tap {After(screen, "Damaged:", @"\(\+\)")}");
        await app.Do("type \"Optional notes...\" two boxes behind the shelf");
        await app.Do("tap Save");
        await app.WaitFor(() => app.Phone.CurrentPage is InventoryLocationBreakdownPage && !Breakdown.IsBusy);

        Assert.Equal(before + 2, StockAt(BoltId, B01));
        lock (app.State.Lock)
            Assert.Equal("adjustment two boxes behind the shelf", app.State.Movements.Last(m => m.ItemId == BoltId && m.ToLocationId == B01).Reason);
        Assert.Equal((int)before + 2, Breakdown.Inventory.Single(r => r.LocationId == B01).InStock);
    }

    [Fact]
    public async Task UnexpectedStockIsRecordedAtAnotherLocationOnlyOnceALocationIsChosen()
    {
        await OpenBreakdownAsync("GLUE-5");
        await app.Do("tap Unexpected");

        var screen = await app.Do("tap Add");
        // Adding without a location raises an alert and records nothing at GOODS-IN.
        Assert.Contains("Please select or enter a location.", screen);
        await app.Do("answer OK");
        Assert.Equal(0, StockAt(GlueId, GoodsIn, "L-FOUND"));

        await app.Do("scan GOODS-IN");
        screen = await app.Do("type \"Enter lot number...\" L-FOUND");
        // The expiry typed into the date field must be stored on the new stock row.
        await app.Do($"type {After(screen, "Expiration Date:", "date")} 2027-03-31");
        screen = await app.Do("show");
        await app.Do($"type {After(screen, "Quantity Found:", "0:")} 4");
        await app.Do("tap Add");
        await app.WaitFor(() => app.Phone.CurrentPage is InventoryLocationBreakdownPage && !Breakdown.IsBusy);

        Assert.Equal(4, StockAt(GlueId, GoodsIn, "L-FOUND"));
        lock (app.State.Lock)
            Assert.Equal(new DateTime(2027, 3, 31), app.State.Stock.Single(s => s.ItemId == GlueId && s.LocationId == GoodsIn && s.Lot == "L-FOUND").Expiry);
        Assert.Contains(Breakdown.Inventory, r => r.LocationName == "GOODS-IN" && r.LotNumber == "L-FOUND" && r.InStock == 4);
    }

    [Theory]
    [InlineData("")]
    [InlineData("BOLT-10")]
    [InlineData("NUT-10")]
    public async Task APageHoldsTheItemsAfterTheLastSkuInSkuOrder(string lastSku)
    {
        await app.LoginAsync("admin", "admin123");
        var service = ServiceHelper.Services.GetRequiredService<IInventoryService>();

        var all = await service.GetInventoryAsync("", true);
        var page = await service.GetInventoryAsync(lastSku, true);

        // A page is every item whose SKU sorts ordinally after lastSku; with "" that is every
        // item, since any non-empty SKU sorts after it. With "BOLT-10" the page starts at the next
        // SKU.
        Assert.Equal(all.Select(i => i.Sku).Where(s => string.CompareOrdinal(s, lastSku) > 0), page.Select(i => i.Sku));
        // The page must already be in ordinal SKU order.
        Assert.Equal(page.Select(i => i.Sku).OrderBy(s => s, StringComparer.Ordinal), page.Select(i => i.Sku));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ItemsWithoutStockAreListedOnlyWhenAskedFor(bool includeMissingStock)
    {
        await app.LoginAsync("admin", "admin123");
        var service = ServiceHelper.Services.GetRequiredService<IInventoryService>();

        var items = await service.GetInventoryAsync("", includeMissingStock);

        Assert.Equal(includeMissingStock, items.Any(i => i.Sku == "WIRE-2" && i.InStock == 0));
        // Without the flag no listed item has zero or negative stock; with it, WIRE-2 appears with
        // zero.
        Assert.Equal(includeMissingStock, items.Any(i => i.InStock <= 0));
    }

    [Theory]
    [InlineData(false, "Invalid Selction: The selected location is undergoing a cycle count")]
    [InlineData(true, "No Internet: An internet connection is required")]
    public async Task AnAdjustmentIsRefusedInAnActiveCycleCountAndOffline(bool offline, string alert)
    {
        int counted;
        // A location in an open count at warehouse 1 whose own count is not completed and that
        // holds BOLT-10; 0 means none.
        lock (app.State.Lock)
            counted = app.State.CycleCounts.Where(c => !c.Completed && c.WarehouseId == 1).SelectMany(c => c.Locations)
                .Where(l => !l.Completed && app.State.Stock.Any(s => s.ItemId == BoltId && s.LocationId == l.LocationId && s.Quantity > 0))
                .Select(l => l.LocationId).FirstOrDefault();
        Assert.True(counted != 0, "no location with BOLT-10 is in an open cycle count");
        // The offline case uses B-01, so the refusal comes from the missing connection and not
        // from a count.
        var location = offline ? B01 : counted;
        await OpenInventoryAsync();
        await app.Do("tap Quick Sync");                      // the phone learns the open cycle counts
        await app.WaitFor(() => !SyncManager.IsSyncing && !List.IsBusy);
        await app.Do("tap BOLT-10");
        await app.WaitFor(() => app.Phone.CurrentPage is InventoryLocationBreakdownPage && !Breakdown.IsBusy && Breakdown.Inventory.Count > 0);
        var before = StockAt(BoltId, location);

        if (offline)
            await app.Do("offline");
        try
        {
            var screen = await app.Do($"tap {Breakdown.Inventory.First(r => r.LocationId == location).LocationName}");

            Assert.Contains(alert, screen);
            // The two alerts spell their button differently, so the answer must match each.
            await app.Do("answer " + (offline ? "OK" : "Ok"));
            Assert.IsType<InventoryLocationBreakdownPage>(app.Phone.CurrentPage);
            // Refused adjustments leave the server's stock unchanged.
            Assert.Equal(before, StockAt(BoltId, location));
        }
        finally
        {
            if (offline)
                await app.Do("online");
        }
    }
}
