/*
 * Drives the Move Inventory page through the shared phone fixture and checks the server's stock
 * and serial rows afterwards. Most tests follow the same path: go to the dashboard, open the page,
 * scan B-01 as the origin, edit rows on the main thread, choose GOODS-IN and tap Move. The page
 * closing back to the dashboard is the sign that the move has finished. Server state is read only
 * under app.State.Lock. Values are captured before the move, so each assertion works by difference
 * rather than on fixed stock. The last tests call the row model directly and need only a signed-in
 * admin.
 */
using System.Text.RegularExpressions;
using Core.Data;
using Core.SimpleViews.Dashboard.Views;
using Core.SimpleViews.MoveInventory;
using Core.Views;
using MoveInventoryModel = Core.SimpleViews.MoveInventory.MoveInventoryModel;

namespace Core.Tests;

/// <summary>Move Inventory: moving stock, serials and lots of a move line, the camera scanner page, and the rules they
/// rest on. Moves go from B-01 (13) into GOODS-IN (10), the stock kept for these tests (A-01 and A-02 are in the open
/// cycle count 1, which the page leaves out of its locations).</summary>
[Collection("app")]
public class MoveInventoryTests
{
    /// <summary>
    /// Ids of locations and items in the fixture's server data; A01 serves only as a location where
    /// a serial is expected to be refused.
    /// </summary>
    const int GoodsIn = 10, A01 = 11, B01 = 13, NutId = 101, ScannerId = 102, GlueId = 103;
    readonly AppFixture app;

    public MoveInventoryTests(AppFixture app) => this.app = app;

    /// <summary>
    /// The cast holds only while the current page binds a MoveInventoryViewModel; reading it while
    /// another page with another binding context is shown throws.
    /// </summary>
    MoveInventoryViewModel Move => (MoveInventoryViewModel)app.Phone.CurrentPage.BindingContext;

    /// <summary>
    /// Wraps a synchronous edit in a task for the main dispatcher and awaits it, so row changes and
    /// the view model's reactions to them have run before the test reads anything.
    /// </summary>
    static Task OnMain(Action action) => PhoneHost.Phone.Main.RunAsync(() => { action(); return Task.CompletedTask; });

    /// <summary>The admin's dashboard, whatever was left open.</summary>
    async Task DashboardAsync()
    {
        // Backs out at most five times, and only while admin is signed in, so a page left open by
        // an earlier test is closed; the cap bounds the loop when back never reaches the
        // dashboard, and LoginAsync runs in every case.
        for (var i = 0; i < 5 && App.LoggedInUser?.userloginname == "admin" && app.Phone.CurrentPage is not DashboardPage; i++)
            await app.Do("back");
        await app.LoginAsync("admin", "admin123");
    }

    /// <summary>The Move Inventory page, opened from the dashboard, with its locations loaded.</summary>
    async Task<string> OpenAsync()
    {
        await DashboardAsync();
        await app.Do("tap Move Inventory");
        // All three conditions are awaited together, so callers never see the page before its
        // locations are loaded or while it is still busy.
        return await app.WaitFor(() => app.Phone.CurrentPage is MoveInventoryPage && Move.Locations.Count > 0 && !Move.IsBusy);
    }

    /// <summary>Opens the page and scans B-01 into the origin (it has the focus), then waits for its stock.</summary>
    async Task<MoveInventoryViewModel> FromB01Async()
    {
        await OpenAsync();
        await app.Do("scan B-01");
        // The origin id, the end of the busy state and at least one row are awaited together, so
        // the returned view model already holds B-01's stock.
        await app.WaitFor(() => Move.FromLocation?.ilid == B01 && !Move.IsBusy && Move.Items.Count > 0);
        return Move;
    }

    /// <summary>Chooses GOODS-IN as the destination, taps Move and waits for the page to close.</summary>
    async Task MoveToGoodsInAsync()
    {
        await app.Do("type \"Select Destination Location\" GOODS-IN");
        await app.Do("tap Move Selected Items");
        // The return to the dashboard is the only completion signal the tests use; every stock
        // assertion after this call reads the server state left by the move.
        await app.WaitFor(() => app.Phone.CurrentPage is DashboardPage);
    }

    /// <summary>
    /// First throws when no row matches, so a missing SKU or lot fails the test at once; a null lot
    /// matches any lot, so pass one for items that have several lot rows.
    /// </summary>
    static MoveInventoryModel Row(MoveInventoryViewModel vm, string sku, string lot = null) =>
        vm.Items.First(r => r.Sku == sku && (lot == null || r.LotNumber == lot));

    /// <summary>
    /// Sums every matching stock row and treats a null lot like an empty one, so the default
    /// selects only rows without a lot; for example, StockAt(GlueId, B01, "L-2027A") counts that
    /// lot alone.
    /// </summary>
    double StockAt(int itemId, int locationId, string lot = "")
    {
        lock (app.State.Lock)
            return app.State.Stock.Where(s => s.ItemId == itemId && s.LocationId == locationId && (s.Lot ?? "") == lot).Sum(s => s.Quantity);
    }

    /// <summary>Serials of the scanner free to move from B-01, as the server holds them.</summary>
    List<string> FreeSerials()
    {
        // Free means at B-01, not picked, and reserved for neither an order line nor a transfer
        // line.
        lock (app.State.Lock)
            return app.State.Serials.Where(s => s.ItemId == ScannerId && s.LocationId == B01 && !s.Picked && s.ReservedForOrderLine == 0 && s.ReservedForTransferLine == 0)
                .Select(s => s.Number).ToList();
    }

    [Fact]
    public async Task MovingTwoItemsTakesTheirStockFromTheOriginToTheDestinationAndClosesThePage()
    {
        await DashboardAsync();
        // Going offline first shows that the tile refuses to open without a connection and leaves
        // the dashboard showing; the finally block restores the connection even when an assertion
        // throws, so later tests do not start offline.
        await app.Do("offline");
        try
        {
            Assert.Contains("This page requires a connection", await app.Do("tap Move Inventory"));
            Assert.IsType<DashboardPage>(app.Phone.CurrentPage);
            await app.Do("answer OK");
        }
        finally
        {
            await app.Do("online");
        }
        var vm = await FromB01Async();
        double nut, nutAllocated;
        // Single requires exactly one nut row at B-01; its allocated part is kept because MoveAll
        // is expected to leave that part behind.
        lock (app.State.Lock)
            (nut, nutAllocated) = app.State.Stock.Where(s => s.ItemId == NutId && s.LocationId == B01).Select(s => (s.Quantity, s.Allocated)).Single();
        var (glue, nutIn, glueIn) = (StockAt(GlueId, B01, "L-2027A"), StockAt(NutId, GoodsIn), StockAt(GlueId, GoodsIn, "L-2027A"));

        // Sets MoveAll on the nut row and a quantity of 3 on one glue lot, with no destination
        // chosen yet.
        await OnMain(() =>
        {
            Row(vm, "NUT-10").MoveAll = true;
            Row(vm, "GLUE-5", "L-2027A").Quantity = 3;
        });
        // Without a destination the button is disabled, and running the command directly also does
        // nothing: the page stays open and the glue stock is unchanged.
        Assert.Contains("'Move Selected Items' is disabled", await app.Do("tap Move Selected Items"));
        await PhoneHost.Phone.Main.RunAsync(() => vm.MoveCommand.ExecuteAsync(null));
        Assert.IsType<MoveInventoryPage>(app.Phone.CurrentPage);
        Assert.Equal(glue, StockAt(GlueId, B01, "L-2027A"));

        await MoveToGoodsInAsync();

        // Worked example: if B-01 held 20 nuts with 5 allocated, then 15 move, B-01 keeps 5 and
        // GOODS-IN gains 15.
        Assert.Equal(nutAllocated, StockAt(NutId, B01));
        Assert.Equal(nutIn + nut - nutAllocated, StockAt(NutId, GoodsIn));
        Assert.Equal(glue - 3, StockAt(GlueId, B01, "L-2027A"));
        Assert.Equal(glueIn + 3, StockAt(GlueId, GoodsIn, "L-2027A"));
    }

    [Fact]
    public async Task SerialsForALineAreTypedOrReadByTheCameraAndMoveWithIt()
    {
        var vm = await FromB01Async();
        var row = Row(vm, "SCANNER-X");
        // The serials are taken from the server's current free list rather than fixed numbers,
        // because this test moves serials away from B-01.
        var serials = FreeSerials().Take(2).ToList();
        var (before, beforeIn) = (StockAt(ScannerId, B01), StockAt(ScannerId, GoodsIn));

        // Opens the picker through the view model instead of a tap; typed serials then go to its
        // entry.
        await PhoneHost.Phone.Main.RunAsync(() => vm.OpenSerialPicker(row));
        await app.Do($"type \"Scan or type serial number\" {serials[0]}");
        // An unavailable serial raises an alert and is not added; the alert must be answered
        // before the next action.
        Assert.Contains("Serial SN-999 is not available for SCANNER-X at this location", await app.Do("type \"Scan or type serial number\" SN-999"));
        await app.Do("answer OK");
        // The icon glyph opens the camera scanner; the camera read adds the second serial and the
        // scanner closes.
        await app.Do("tap \uF206");
        await app.WaitFor(() => app.Phone.CurrentPage is BarcodeScannerPage);
        await app.Do($"camera {serials[1]}");
        // The typed serial comes first and the camera one second, and the row's quantity follows
        // the number of selected serials.
        await app.WaitFor(() => row.SelectedSerials.Count == 2 && app.Phone.CurrentPage is not BarcodeScannerPage);
        Assert.Equal(serials, row.SelectedSerials);
        Assert.Equal(2, row.Quantity);
        await app.Do("tap Done");

        await MoveToGoodsInAsync();

        Assert.Equal(before - 2, StockAt(ScannerId, B01));
        Assert.Equal(beforeIn + 2, StockAt(ScannerId, GoodsIn));
        lock (app.State.Lock)
            Assert.All(serials, s => Assert.Equal(GoodsIn, app.State.Serials.Single(x => x.Number == s).LocationId));
    }

    [Fact]
    public async Task TheCameraReadOfAnItemShowsItsLotsAndTheChosenLotMovesWithItsExpiry()
    {
        var vm = await FromB01Async();
        var (before, beforeIn) = (StockAt(GlueId, B01, "L-2028B"), StockAt(GlueId, GoodsIn, "L-2028B"));

        var screen = await app.Do("show");
        // Takes the last ComboBoxCamera on screen, the item picker's camera, and captures the
        // element number the driver taps.
        var itemCamera = Regex.Matches(screen, @"\[(\d+)\] \(ComboBoxCamera\)").Last().Groups[1].Value;
        await app.Do($"tap {itemCamera}");
        await app.WaitFor(() => app.Phone.CurrentPage is BarcodeScannerPage);
        // This read leaves only GLUE-5 rows, as the wait checks, and the item's two lots at B-01
        // show as separate rows.
        await app.Do("camera 0001030");
        await app.WaitFor(() => app.Phone.CurrentPage is MoveInventoryPage && vm.Items.All(i => i.Sku == "GLUE-5"));
        Assert.Equal(new[] { "L-2027A", "L-2028B" }, vm.Items.Select(i => i.LotNumber).OrderBy(l => l));
        await OnMain(() => Row(vm, "GLUE-5", "L-2028B").Quantity = 1);

        await MoveToGoodsInAsync();

        Assert.Equal(before - 1, StockAt(GlueId, B01, "L-2028B"));
        Assert.Equal(beforeIn + 1, StockAt(GlueId, GoodsIn, "L-2028B"));
        lock (app.State.Lock)
            Assert.Equal(new DateTime(2028, 1, 31), app.State.Stock.Single(s => s.ItemId == GlueId && s.LocationId == GoodsIn && s.Lot == "L-2028B").Expiry);
    }

    [Fact]
    public async Task TheScannerPageReturnsACameraReadOrATypedCodeAndNothingWhenClosedOrLeft()
    {
        await OpenAsync();

        // The first open is followed by back; the second tap is checked without any wait, so
        // backing out must not delay the next open of the scanner.
        await app.Do("tap ComboBoxCamera");
        await app.WaitFor(() => app.Phone.CurrentPage is BarcodeScannerPage);
        await app.Do("back");
        await app.Do("tap ComboBoxCamera");
        Assert.IsType<BarcodeScannerPage>(app.Phone.CurrentPage);
        await app.Do("back");

        await app.Do("tap ComboBoxCamera");
        var screen = await app.WaitFor(() => app.Phone.CurrentPage is BarcodeScannerPage);
        // Taps the first Border element on the scanner, which closes it without a code, so the
        // origin stays unset.
        await app.Do("tap " + Regex.Match(screen, @"\[(\d+)\] \(Border\)").Groups[1].Value);
        await app.WaitFor(() => app.Phone.CurrentPage is MoveInventoryPage);
        Assert.Null(Move.FromLocation);

        await app.Do("tap ComboBoxCamera");
        await app.WaitFor(() => app.Phone.CurrentPage is BarcodeScannerPage);
        // Enter Manually asks for a barcode, and the answered text is taken as a scan, so GOODS-IN
        // becomes the origin.
        Assert.Contains("Enter Barcode", await app.Do("tap Enter Manually"));
        await app.Do("answer GOODS-IN");
        await app.WaitFor(() => app.Phone.CurrentPage is MoveInventoryPage && Move.FromLocation != null);
        Assert.Equal(GoodsIn, Move.FromLocation.ilid);

        await app.Do("tap ComboBoxCamera");
        await app.WaitFor(() => app.Phone.CurrentPage is BarcodeScannerPage);
        // The Code39 read is rewritten by the full-ASCII rule that the next test checks before it
        // is looked up, and it resolves to B-01.
        await app.Do("camera LOC/K13 Code39");
        await app.WaitFor(() => app.Phone.CurrentPage is MoveInventoryPage && Move.FromLocation?.ilid == B01);
        Assert.Equal(B01, Move.FromLocation.ilid);
    }

    [Theory]
    [InlineData("AB/K12", "Code39", "AB+12")]
    [InlineData("ab/m12", "Code39", "ab-12")]
    [InlineData("AB/K12", "Code128", "AB/K12")]
    public async Task TheScannerPageRewritesCode39FullAsciiPairsOnly(string read, string format, string expected)
    {
        await OpenAsync();
        // Pushes a bare scanner page and listens to its BarcodeScanned event, so the test sees the
        // rewritten code itself and not what some page does with it; TrySetResult ignores any
        // later event.
        var scanned = new TaskCompletionSource<string>();
        BarcodeScannerPage scanner = null;
        await PhoneHost.Phone.Main.RunAsync(async () =>
        {
            scanner = new BarcodeScannerPage();
            scanner.BarcodeScanned += (_, code) => scanned.TrySetResult(code);
            await app.Phone.CurrentPage.Navigation.PushModalAsync(scanner);
        });
        await app.WaitFor(() => app.Phone.CurrentPage == scanner);

        await app.Do($"camera {read} {format}");

        // WaitAsync fails the test after ten seconds instead of hanging when no code arrives; the
        // rows show /K becoming + and /m becoming - in Code39, while a Code128 read stays as it
        // was.
        Assert.Equal(expected, await scanned.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        await PhoneHost.Phone.Main.RunAsync(() => scanner.Navigation.PopModalAsync());
    }

    [Fact]
    public async Task MoveAllOnALotRowTakesTheOtherLotsOfTheItemAlongAndGivesThemBackWhenTurnedOff()
    {
        var vm = await FromB01Async();
        var (first, second) = (Row(vm, "GLUE-5", "L-2027A"), Row(vm, "GLUE-5", "L-2028B"));
        // The second lot's index is kept to check that the lot comes back to the same place.
        var place = vm.Items.IndexOf(second);

        await OnMain(() =>
        {
            // The second lot's quantity is set before MoveAll, so the test can see that the
            // quantity is restored later.
            second.Quantity = 2;
            first.MoveAll = true;
        });

        // MoveAll on one lot row folds the item's other lots into GroupedSiblings and out of
        // Items; the line built from it carries no lot and the summed available quantity.
        Assert.DoesNotContain(second, vm.Items);
        Assert.Equal(new[] { second }, first.GroupedSiblings);
        Assert.True(second.MoveAll);
        var line = first.ToLineItem();
        Assert.True(line.MoveAll);
        Assert.Null(line.LotNumber);
        Assert.Equal(first.Available + second.Available, line.Quantity);

        await OnMain(() => first.MoveAll = false);

        // Turning MoveAll off puts the sibling back at its old index, clears its MoveAll and keeps
        // its own quantity of 2.
        Assert.Equal(place, vm.Items.IndexOf(second));
        Assert.Empty(first.GroupedSiblings);
        Assert.False(second.MoveAll);
        Assert.Equal(2, second.Quantity);
    }

    [Theory]
    [InlineData("glue", "GLUE-5 GLUE-5")]
    [InlineData("Handheld", "SCANNER-X")]
    [InlineData("zzz", "")]
    public async Task TheSearchKeepsTheRowsWhoseSkuOrDescriptionHoldsTheText(string text, string skus)
    {
        var vm = await FromB01Async();

        await OnMain(() => vm.SearchText = text);

        // Matching ignores case: "glue" finds both GLUE-5 lot rows by SKU, "Handheld" finds
        // SCANNER-X, and no match leaves Items empty and sets the empty message.
        Assert.Equal(skus, string.Join(" ", vm.Items.Select(i => i.Sku)));
        if (skus == "")
            Assert.Equal("No items match your search", vm.EmptyMessage);
    }

    [Theory]
    [InlineData("SN-004", B01)]
    [InlineData("SN-999", B01)]
    [InlineData("SN-001", A01)]
    [InlineData(" ", B01)]
    public async Task ASerialIsRefusedUnlessItIsFreeAtTheOrigin(string serial, int locationId)
    {
        await DashboardAsync();
        // DashboardAsync only makes sure admin is signed in; the row is built from a minimal
        // inventory object holding five in stock.
        var row = MoveInventoryModel.FromInventory(new InvItemsRestObject { imasterid = ScannerId, inStock = 5 });

        // TryAddSerial returns null on success and a message on refusal; each row here expects a
        // refusal and no selected serial.
        Assert.NotNull(row.TryAddSerial(serial, locationId));
        Assert.Empty(row.SelectedSerials);
    }

    [Fact]
    public async Task AFreeSerialAtTheOriginIsTakenOnceInAnyCaseAndTheQuantityFollowsTheSerials()
    {
        await DashboardAsync();
        var serial = FreeSerials().First();
        var row = MoveInventoryModel.FromInventory(new InvItemsRestObject { imasterid = ScannerId, inStock = 5 });

        // The lower-cased serial is accepted, so matching ignores case; adding it again in its own
        // case counts as a duplicate, and the message shows the serial as it was passed.
        Assert.Null(row.TryAddSerial(serial.ToLowerInvariant(), B01));
        Assert.Equal(1, row.Quantity);
        Assert.False(row.HasDetailMissing);
        Assert.Equal($"Serial {serial} has already been added.", row.TryAddSerial(serial, B01));
        // One serial with a quantity of 2 leaves detail missing, because the quantity must match
        // the number of serials.
        row.Quantity = 2;
        Assert.True(row.HasDetailMissing);
    }
}
