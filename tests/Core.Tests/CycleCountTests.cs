/*
 * Drives the phone app through its cycle count screens against the server state held by the shared
 * app fixture, then checks both the screen text and the server rows. The constructor snapshots the
 * stock rows of the four locations with their quantities and resets count 1. Dispose removes rows
 * added there, restores the quantities and resets again, all under the state lock. The navigation
 * helpers must run in order, each expecting the page the previous one leaves: OpenListAsync logs
 * in and reaches the list, OpenCountAsync opens count 1, and OpenLocationAsync opens one
 * location's items. Server rows are read only through Server, and view-model changes are made only
 * through OnMain.
 */
using System.Text.RegularExpressions;
using Core.Data;
using Core.SimpleViews.CycleCount;
using Core.SimpleViews.Dashboard.Views;
using Server;

namespace Core.Tests;

/// <summary>Cycle counts: the list, claiming a count, counting and removing a location, new counts online and
/// offline, and the rules they rest on. Cycle count 1 (A-01, A-02) and the locations B-01-1 and C-01 are this
/// area's own: each test starts with count 1 open and unclaimed, and afterwards their stock and count 1 are as
/// before, so the other areas find them as seeded.</summary>
[Collection("app")]
public class CycleCountTests : IDisposable
{
    /// <summary>
    /// CounterId must be the user the helpers log in as, since the claim tests expect it as the
    /// claimer. AdminId stands for some other user.
    /// </summary>
    const int CountId = 1, A01 = 11, A02 = 12, B011 = 14, C01 = 15, AdminId = 1, CounterId = 4;
    /// <summary>
    /// Item ids as the phone's item rows carry them in IMasterId.
    /// </summary>
    const int BoltId = 100, NutId = 101, WireId = 104;
    /// <summary>
    /// These are the locations whose stock the constructor snapshots and Dispose restores.
    /// </summary>
    static readonly int[] Locations = { A01, A02, B011, C01 };
    readonly AppFixture app;
    /// <summary>
    /// Each entry pairs the row object with its quantity. Dispose matches rows by reference, so a
    /// row added during a test is removed, and a row changed in place gets its old quantity back.
    /// </summary>
    readonly List<(StockRow Row, double Quantity)> stock;

    public CycleCountTests(AppFixture app)
    {
        this.app = app;
        // The server may be serving phone requests at the same moment, and its handlers change
        // stock under this same lock.
        lock (app.State.Lock)
        {
            stock = app.State.Stock.Where(s => Locations.Contains(s.LocationId)).Select(s => (s, s.Quantity)).ToList();
            ResetCounts();
        }
    }

    public void Dispose()
    {
        lock (app.State.Lock)
        {
            // Drops rows a test created, for example the WIRE-2 row that counting A-01 adds there
            // with quantity 1.
            app.State.Stock.RemoveAll(s => Locations.Contains(s.LocationId) && !stock.Any(k => k.Row == s));
            foreach (var (row, quantity) in stock)
                row.Quantity = quantity;
            ResetCounts();
            app.State.InventoryChanged();
        }
    }

    /// <summary>Count 1 open and unclaimed over A-01 and A-02 (new location ids, so no draft of an earlier test
    /// matches), and no other count over B-01-1 or C-01.</summary>
    void ResetCounts()
    {
        var s = app.State;
        // Also removes counts made by the new-count tests and by CountOnServer, since they cover
        // B-01-1 or C-01. This leaves NewCount at most one match.
        s.CycleCounts.RemoveAll(c => c.Id == CountId || c.Locations.Any(l => l.LocationId == B011 || l.LocationId == C01));
        s.CycleCounts.Add(new CycleCountRow
        {
            Id = CountId, WarehouseId = 1, CreatedBy = AdminId, DateStarted = new DateTime(2026, 12, 12, 8, 0, 0),
            Locations = new[] { A01, A02 }.Select(id => new CycleCountLocationRow
            {
                Id = s.NewId(), LocationId = id,
                Expected = s.Stock.Where(k => k.LocationId == id && k.Quantity != 0)
                    .Select(k => new CountLineRow { ItemId = k.ItemId, Lot = k.Lot, Expiry = k.Expiry, Expected = k.Quantity }).ToList(),
            }).ToList(),
        });
        s.InventoryVersion++;
    }

    /// <summary>
    /// C# locks are reentrant on one thread, so a read that itself uses Count or StockAt inside
    /// Server, as several assertions do, does not deadlock.
    /// </summary>
    T Server<T>(Func<State, T> read)
    {
        lock (app.State.Lock)
            return read(app.State);
    }

    /// <summary>
    /// Returns the row itself, so properties read from it afterwards are read outside the lock.
    /// First throws if count 1 is gone, which ResetCounts prevents.
    /// </summary>
    CycleCountRow Count => Server(s => s.CycleCounts.First(c => c.Id == CountId));

    /// <summary>
    /// Sums over every lot and expiry at the location, and gives 0 when the item has no row there.
    /// </summary>
    double StockAt(int itemId, int locationId) => Server(s => s.Stock.Where(k => k.ItemId == itemId && k.LocationId == locationId).Sum(k => k.Quantity));

    /// <summary>
    /// Returns a finished task only because RunAsync is handed a task-returning function. The await
    /// waits for the action to run.
    /// </summary>
    static Task OnMain(Action action) => PhoneHost.Phone.Main.RunAsync(() => { action(); return Task.FromResult(0); });

    /// <summary>
    /// These casts throw if another page is showing. The WaitFor conditions test the page type
    /// first, and &amp;&amp; skips the cast when it does not match.
    /// </summary>
    CycleCountViewModel List => (CycleCountViewModel)app.Phone.CurrentPage.BindingContext;
    CycleCountLocationViewModel LocationList => (CycleCountLocationViewModel)app.Phone.CurrentPage.BindingContext;
    CycleCountItemViewModel Items => (CycleCountItemViewModel)app.Phone.CurrentPage.BindingContext;

    /// <summary>The counter's cycle count list, pulled fresh from the server.</summary>
    async Task<string> OpenListAsync()
    {
        await app.LoginAsync("counter", "count123");
        while (app.Phone.CurrentPage is not DashboardPage)
            await app.Do("back");
        var dashboard = await app.Do("show");
        // The regex takes the tap number in brackets before the Cycle Count label: a line "[3]
        // (Cycle Count)" gives "3".
        await app.Do("tap " + Regex.Match(dashboard, @"\[(\d+)\] \(Cycle Count\)").Groups[1].Value);
        await app.WaitFor(() => app.Phone.CurrentPage is CycleCountPage && !List.IsBusy);
        await app.Do("pull");
        // ResetCounts gives count 1 new location ids each test. Waiting for the phone's offline
        // store to hold this id therefore ensures the pull brought this test's copy and not an
        // earlier one.
        var started = Server(s => s.CycleCounts.First(c => c.Id == CountId).Locations[0].Id);
        return await app.WaitFor(() => app.Phone.CurrentPage is CycleCountPage && !List.IsBusy && List.CycleCounts.Any(r => r.CycleCountId == CountId
            && CycleCountLocationCountDataAccess.GetOfflineCycleCountLocations(CountId).Any(l => l.CycleCountLocationId == started)));
    }

    async Task<string> OpenCountAsync()
    {
        await app.Do($"tap Cycle Count #{CountId}");
        return await app.WaitFor(() => app.Phone.CurrentPage is CycleCountLocationPage && !LocationList.IsBusy && LocationList.Locations.Count > 0);
    }

    /// <summary>The item count of one location of count 1, from the list.</summary>
    async Task<CycleCountItemViewModel> OpenLocationAsync(string location, bool fromList = true)
    {
        // Pass false when the count's location page is already showing, as after OpenCountAsync or
        // a Back from an item page.
        if (fromList)
        {
            await OpenListAsync();
            await OpenCountAsync();
        }
        await app.Do($"tap {location}");
        await app.WaitFor(() => app.Phone.CurrentPage is CycleCountItemPage && !Items.IsBusy && Items.Items.Count > 0);
        return Items;
    }

    /// <summary>The Remove button of a location, confirmed.</summary>
    async Task RemoveAsync(string location)
    {
        // Single throws if the location is missing or listed twice.
        var row = LocationList.Locations.Single(l => l.LocationName == location);
        await OnMain(() => LocationList.RemoveLocationCommand.Execute(row));
        await app.Do("answer Remove");
        // Waits until the row is gone from the list, not just until the page is idle.
        await app.WaitFor(() => app.Phone.CurrentPage is CycleCountLocationPage && !LocationList.IsBusy && LocationList.Locations.All(l => l.LocationName != location));
    }

    async Task<string> CompleteAsync(string email = null)
    {
        await app.Do("tap Complete Count");
        await app.Do("answer Complete");
        // Only the offline replay test expects a prompt for an email to notify. Other callers pass
        // none and answer nothing.
        if (email != null)
            await app.Do($"answer {email}");
        // The returned screen is whatever page follows the item page, which the callers expect to
        // be the location list.
        return await app.WaitFor(() => app.Phone.CurrentPage is not CycleCountItemPage);
    }

    [Fact]
    public async Task TheListShowsTheOpenCountsWithTheirProgressAndPullingRefreshesIt()
    {
        var screen = await OpenListAsync();

        Assert.Contains("Cycle Count #1", screen);
        Assert.Contains("0 of 2 locations counted", screen);
        Assert.Equal("Unclaimed", List.CycleCounts.Single(r => r.CycleCountId == CountId).StatusDisplay);
        Assert.Equal(new[] { "A-01", "A-02" }, List.CycleCounts.Single(r => r.CycleCountId == CountId).LocationNames);
        // Marks A-01 counted directly on the server. Only a fresh pull can make the phone show it.
        lock (app.State.Lock)
            Count.Locations[0].Completed = true;
        await app.Do("pull");
        screen = await app.WaitFor(() => app.Phone.CurrentPage is CycleCountPage && List.CycleCounts.Any(r => r.CycleCountId == CountId && r.CompletedLocationCount == 1));

        Assert.Contains("1 of 2 locations counted", screen);
        // Progress is a fraction, so 1 of 2 locations gives 0.5.
        Assert.Equal(1, List.CycleCounts.Single(r => r.CycleCountId == CountId).Progress * 2);
    }

    [Fact]
    public async Task OpeningACountClaimsItAndListsItsLocations()
    {
        await OpenListAsync();

        var screen = await OpenCountAsync();

        // The claim is recorded on the server as soon as the count is opened, before any location
        // is counted.
        Assert.Equal(CounterId, Count.ClaimerId);
        Assert.Contains("0 of 2 locations counted", screen);
        Assert.Equal(new[] { "A-01", "A-02" }, LocationList.Locations.Select(l => l.LocationName));
        Assert.Equal(new[] { 2, 3 }, LocationList.Locations.Select(l => l.ItemCount));   // A-02 also lists WIRE-2, whose default location it is
    }

    [Fact]
    public async Task ACountClaimedByAnotherUserIsRefused()
    {
        await OpenListAsync();
        // The claim changes after the list was pulled, so the phone's copy still shows count 1
        // unclaimed.
        lock (app.State.Lock)
            Count.ClaimerId = AdminId;

        var screen = await app.Do($"tap Cycle Count #{CountId}");

        Assert.Contains("Cycle count 1 is claimed by another user", screen);
        await app.Do("answer OK");
        Assert.IsType<CycleCountPage>(app.Phone.CurrentPage);
        // The refused tap leaves the other user's claim in place.
        Assert.Equal(AdminId, Count.ClaimerId);
    }

    [Fact]
    public async Task CountingALocationSetsTheCountedStockAndMovesTheCountOn()
    {
        var vm = await OpenLocationAsync("A-01");
        var bolt = vm.Items.Single(i => i.IMasterId == BoltId);
        var nut = vm.Items.Single(i => i.IMasterId == NutId);
        // Wrong values are set first so the assertion below proves Auto Fill replaced them with
        // the expected quantities.
        await OnMain(() => { bolt.Found = 1; nut.Found = 2; });

        await app.Do("tap Auto Fill Count");
        await app.Do("answer Yes");
        Assert.Equal((bolt.Expected, nut.Expected), (bolt.Found, nut.Found));
        await OnMain(() => bolt.Damaged = 2);
        await app.Do("scan 0001040");                                   // WIRE-2 is not expected at A-01
        await app.Do("tap Add");
        Assert.True(vm.Items.Single(i => i.IMasterId == WireId).IsUnexpected);

        // Saving a draft keeps the values on the phone only, so the server location stays
        // uncompleted until Complete.
        await app.Do("tap Save Draft");
        await app.Do("answer OK");
        await app.Do("back");
        await app.WaitFor(() => app.Phone.CurrentPage is CycleCountLocationPage && !LocationList.IsBusy);
        Assert.Equal("Draft saved", LocationList.Locations.Single(l => l.LocationName == "A-01").StatusDisplay);
        vm = await OpenLocationAsync("A-01", fromList: false);
        // Each tuple is item, found, damaged. The nut shows 0 damaged because none was entered,
        // and the scanned WIRE-2 counts 1 found.
        Assert.Equal(new[] { (BoltId, bolt.Expected, 2), (NutId, nut.Expected, 0), (WireId, 1, 0) },
            vm.Items.Select(i => (i.IMasterId, i.Found, i.Damaged)).OrderBy(i => i.IMasterId));
        Assert.False(Count.Locations[0].Completed);

        var screen = await CompleteAsync();

        Assert.Contains("1 of 2 locations counted", screen);
        Assert.Equal("Counted", LocationList.Locations.Single(l => l.LocationName == "A-01").StatusDisplay);
        Assert.True(Count.Locations[0].Completed);
        // Stock becomes found less damaged: BOLT-10 loses the 2 damaged, and WIRE-2 gets a new row
        // of 1 at A-01, which Dispose removes again.
        Assert.Equal((bolt.Expected - 2, nut.Expected, 1), (StockAt(BoltId, A01), StockAt(NutId, A01), StockAt(WireId, A01)));
        await app.Do("back");
        await app.WaitFor(() => app.Phone.CurrentPage is CycleCountPage && !List.IsBusy);
        Assert.Equal("1 of 2 locations counted", List.CycleCounts.Single(r => r.CycleCountId == CountId).ProgressDisplay);
    }

    [Fact]
    public async Task AFoundQuantityLeftEmptyIsCountedAsNoneAndEmptiesTheStock()
    {
        var vm = await OpenLocationAsync("A-01");
        var bolt = vm.Items.Single(i => i.IMasterId == BoltId);
        // Every other item is set to its expected quantity so that only the bolt's result is in
        // question.
        await OnMain(() => { bolt.Found = 7; foreach (var other in vm.Items.Where(i => i != bolt)) other.Found = other.Expected; });

        var editor = await app.Do("tap BOLT-10");
        // The regex picks the tap number of the field on the second line after "Found:", and the
        // next command types only a space into it, leaving it blank.
        var found = Regex.Match(editor, @"Found:\s*\n.*\n\s*\[(\d+)\]").Groups[1].Value;
        await app.Do($"type {found} ");
        await app.Do("tap Save");
        Assert.Equal(0, bolt.Found);
        await CompleteAsync();

        Assert.Equal(0, StockAt(BoltId, A01));
        Assert.Equal(0, Server(s => Count.Locations[0].Results.Single(r => r.ItemId == BoltId).Found));
    }

    [Fact]
    public async Task RemovingALocationTakesItOutOfTheCount()
    {
        await OpenListAsync();
        await OpenCountAsync();

        await RemoveAsync("A-02");

        Assert.Contains("0 of 1 locations counted", await app.Do("show"));
        // The removed location is gone from the server's count 1, not merely hidden on the phone.
        Assert.Equal(new[] { A01 }, Count.Locations.Select(l => l.LocationId));
        // With A-02 removed, the single remaining location is still uncounted, so the count stays
        // open.
        Assert.False(Count.Completed);
    }

    /// <summary>The new count's page: ticks B-01-1 and C-01 and saves; first taps Save with nothing ticked, if asked.</summary>
    async Task SaveNewCountAsync(bool saveNothingFirst = false)
    {
        await app.Do("tap Add New Cycle Counts");
        var screen = await app.WaitFor(() => app.Phone.CurrentPage is CreateNewCycleCountPage);
        if (saveNothingFirst)
        {
            await app.Do("tap Save");
            // Saving with no location ticked is expected to keep the new count page open.
            Assert.IsType<CreateNewCycleCountPage>(app.Phone.CurrentPage);
        }
        foreach (var name in new[] { "B-01-1", "C-01" })
            await app.Do("tap " + Regex.Match(screen, $@"\b{name} [^\n]*?\[(\d+)\] \(\+\)").Groups[1].Value);
        await app.Do("tap Save");
        await app.WaitFor(() => app.Phone.CurrentPage is CycleCountPage);
    }

    /// <summary>
    /// Finds any count other than count 1 that covers C-01. It gives null before one is made and
    /// throws if two exist, which the reset before each test rules out.
    /// </summary>
    CycleCountRow NewCount => Server(s => s.CycleCounts.SingleOrDefault(c => c.Id != CountId && c.Locations.Any(l => l.LocationId == C01)));

    [Fact]
    public async Task ANewCountForTwoLocationsIsCreatedAndListed()
    {
        await OpenListAsync();

        await SaveNewCountAsync(saveNothingFirst: true);

        var count = NewCount;
        Assert.Equal(new[] { B011, C01 }, count.Locations.Select(l => l.LocationId).OrderBy(id => id));
        // The expected quantities of the new count come from the server's stock at C-01 at
        // creation time.
        Assert.Equal(StockAt(BoltId, C01), count.Locations.Single(l => l.LocationId == C01).Expected.Where(e => e.ItemId == BoltId).Sum(e => e.Expected));
        var screen = await app.WaitFor(() => app.Phone.CurrentPage is CycleCountPage && List.CycleCounts.Any(r => r.CycleCountId == count.Id));
        Assert.Contains($"Cycle Count #{count.Id}", screen);
        Assert.Equal(new[] { "B-01-1", "C-01" }, List.CycleCounts.Single(r => r.CycleCountId == count.Id).LocationNames);
    }

    /// <summary>The new count's page dims A-01, still to count in count 1, and gives it no add button; A-02, counted,
    /// comes first with its date once a sync has brought it.</summary>
    [Fact]
    public async Task TheNewCountPageDimsLocationsAlreadyInACountAndShowsWhenEachWasLastCounted()
    {
        var vm = await OpenLocationAsync("A-02");
        await OnMain(() => { foreach (var item in vm.Items) item.Found = item.Expected; });
        await CompleteAsync();
        await app.Do("back");
        // A Quick Sync is needed before the new count page can show A-02's completed date.
        await app.Do("tap Quick Sync");
        await app.WaitFor(() => app.Phone.CurrentPage is CycleCountPage && !SyncManager.IsSyncing);

        await app.Do("tap Add New Cycle Counts");
        var screen = await app.WaitFor(() => app.Phone.CurrentPage is CreateNewCycleCountPage);

        var counted = Server(s => Count.Locations.Single(l => l.LocationId == A02).CompletedDate.Value);
        // A-02 must be row 1 and show the server's completed date to the second.
        Assert.Matches($@"row 1: A-02 \| Last Completed: {counted:yyyy-MM-dd HH:mm:ss} \| \[\d+\] \(\+\)", screen);
        // A-01 is still in open count 1, so its row is dimmed, carries no add button, and has no
        // completed date.
        Assert.Matches(@"row \d+: \(dimmed\) \| A-01 \| Last Completed: Never\n", screen);
        await app.Do("tap Cancel");
    }

    /// <summary>Offline, a new count of B-01-1 and C-01 with B-01-1 counted.</summary>
    async Task CountB011InANewCountOfflineAsync()
    {
        await SaveNewCountAsync();
        await app.Do("tap Cycle Count (offline)");
        // The count made offline has no server id, so it is opened through its offline entry and
        // shows both locations.
        await app.WaitFor(() => app.Phone.CurrentPage is CycleCountLocationPage && !LocationList.IsBusy && LocationList.Locations.Count == 2);
        var vm = await OpenLocationAsync("B-01-1", fromList: false);
        await OnMain(() => { foreach (var item in vm.Items) item.Found = item.Expected; });
        await CompleteAsync();
    }

    /// <summary>Offline, a new count whose other location is removed once one is counted has nothing left to count
    /// and leaves the list at once.</summary>
    [Fact]
    public async Task OfflineACountWithNothingLeftToCountLeavesTheList()
    {
        await OpenListAsync();
        await app.Do("offline");
        try
        {
            await CountB011InANewCountOfflineAsync();
            await RemoveAsync("C-01");
            // Removing C-01 leaves nothing to count, which is expected to bring up a message to
            // dismiss.
            await app.Do("answer OK");
            while (app.Phone.CurrentPage is not CycleCountPage)
                await app.Do("back");

            var screen = await app.WaitFor(() => !List.IsBusy);

            Assert.DoesNotContain("Cycle Count (offline)", screen);
        }
        finally
        {
            await app.Do("online");
        }
        // After going back online, both the offline count and its counted location must be gone
        // from the phone's queues.
        await app.WaitFor(() => CycleCountLocationCountDataAccess.GetOfflineCycleCounts(getNewOfflineCycleCounts: true).Count == 0
            && CycleCountLocationCountDataAccess.GetCycleCountLocationCountsForRest().Count == 0);
    }

    [Fact]
    public async Task OfflineANewCountIsMadeFromLocalStockAndSentWhenBackOnline()
    {
        await OpenListAsync();
        await app.Do("offline");
        try
        {
            await SaveNewCountAsync();
            var screen = await app.WaitFor(() => app.Phone.CurrentPage is CycleCountPage && List.CycleCounts.Any(r => r.MadeOffline));

            Assert.Contains("Cycle Count (offline)", screen);
            // Offline, the server has not yet received the new count.
            Assert.Null(NewCount);
            var offline = CycleCountLocationCountDataAccess.GetOfflineCycleCounts(getNewOfflineCycleCounts: true).Single();
            var c01 = CycleCountLocationCountDataAccess.GetOfflineCycleCountLocations(0, offline.OfflineCycleCountId).Single(l => l.Location.Id == C01);
            // Offline, the expected quantity is built from the phone's local stock, which is
            // expected to agree with the server's stock at C-01.
            Assert.Equal(StockAt(BoltId, C01), c01.Items.Where(i => i.IMasterId == BoltId).Sum(i => i.Expected));
        }
        finally
        {
            await app.Do("online");
        }

        // Back online, the count must reach the server and leave the offline queue empty.
        await app.WaitFor(() => NewCount != null && CycleCountLocationCountDataAccess.GetOfflineCycleCounts(getNewOfflineCycleCounts: true).Count == 0);
        Assert.Equal(new[] { B011, C01 }, NewCount.Locations.Select(l => l.LocationId).OrderBy(id => id));
    }

    /// <summary>A count made by another user, straight on the server.</summary>
    void CountOnServer(int locationId) => Server(s =>
    {
        // Both the count and its location take fresh ids from the state.
        s.CycleCounts.Add(new CycleCountRow { Id = s.NewId(), WarehouseId = 1, CreatedBy = AdminId, DateStarted = DateTime.Now,
            Locations = { new CycleCountLocationRow { Id = s.NewId(), LocationId = locationId } } });
        // Server needs a function that returns a value, so the raised version is returned and then
        // discarded.
        return ++s.InventoryVersion;
    });

    /// <summary>Back online, an offline count that the server refuses (C-01 was taken by another count meanwhile) is
    /// dropped with its counted location, so nothing stays queued and pulling the list reloads it again.</summary>
    [Fact]
    public async Task OfflineACountTheServerRefusesIsDroppedWithItsCountsAndTheListRefreshesAgain()
    {
        await OpenListAsync();
        await app.Do("offline");
        try
        {
            await CountB011InANewCountOfflineAsync();
            // C-01 is taken on the server while the phone is offline, so the replayed new count
            // meets a count that already covers C-01.
            CountOnServer(C01);
        }
        finally
        {
            await app.Do("online");
        }
        await app.WaitFor(() => CycleCountLocationCountDataAccess.GetOfflineCycleCounts(getNewOfflineCycleCounts: true).Count == 0
            && CycleCountLocationCountDataAccess.GetCycleCountLocationCountsForRest().Count == 0);
        Assert.Empty(CycleCountLocationCountDataAccess.GetCycleCountLocationCountsForRest());
        // The counted B-01-1 was not sent on its own either: no server count covers it after the
        // drop.
        Assert.DoesNotContain(Server(s => s.CycleCounts), c => c.Locations.Any(l => l.LocationId == B011));

        // A fresh server count over B-01-1 must show up on the next pull, proving the list still
        // reloads after the drop.
        CountOnServer(B011);
        while (app.Phone.CurrentPage is not CycleCountPage)
            await app.Do("back");
        await app.Do("pull");

        var screen = await app.WaitFor(() => !List.IsBusy && List.CycleCounts.Any(r => r.LocationNames.Contains("B-01-1")));

        Assert.Contains("B-01-1", screen);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ADraftStaysOnThePhoneAndOnlyACompletedCountSetsTheStock(bool complete)
    {
        var vm = await OpenLocationAsync("A-02");
        var bolt = vm.Items.Single(i => i.IMasterId == BoltId);
        var before = StockAt(BoltId, A02);
        // Four more than expected and no damage, so a completed count sets the stock to exactly
        // this found value.
        await OnMain(() => bolt.Found = bolt.Expected + 4);
        var location = Server(s => Count.Locations.Single(l => l.LocationId == A02).Id);

        if (complete)
            await CompleteAsync();
        else
        {
            await app.Do("tap Save Draft");
            await app.Do("answer OK");
        }

        Assert.Equal(complete, Server(s => Count.Locations.Single(l => l.LocationId == A02).Completed));
        Assert.Equal(complete ? bolt.Expected + 4 : before, StockAt(BoltId, A02));
        var drafts = CycleCountLocationCountDataAccess.GetCycleCountLocationsDraftCounts(new Core.Rest.CycleCountLocation { CycleCountId = CountId, CycleCountLocationId = location });
        // A draft keeps one saved row per listed item on the phone, and completing clears them.
        Assert.Equal(complete ? 0 : vm.Items.Count, drafts.Count);
    }

    /// <summary>The variance is found less expected (damaged units are part of what was found); the stock left is
    /// what was found less what was damaged.</summary>
    [Theory]
    [InlineData(3, 0, "+3")]
    [InlineData(-5, 2, "-5")]
    [InlineData(0, 4, "0")]
    public async Task TheVarianceIsFoundLessExpectedAndTheStockFoundLessDamaged(int difference, int damaged, string variance)
    {
        var vm = await OpenLocationAsync("A-01");
        var bolt = vm.Items.Single(i => i.IMasterId == BoltId);
        var expected = bolt.Expected;

        // Other items match their expected quantities so that only the bolt varies. For example,
        // with an expected 10, the case -5 and 2 gives 5 found and leaves 3 in stock.
        await OnMain(() => { foreach (var item in vm.Items) item.Found = item.Expected; bolt.Found = expected + difference; bolt.Damaged = damaged; });
        Assert.Equal(variance, bolt.VarianceDisplay);
        await CompleteAsync();

        Assert.Equal(expected + difference - damaged, StockAt(BoltId, A01));
    }

    /// <summary>Offline, claiming, removing a location and completing the last one (with the email to notify) wait
    /// on the phone; back online they reach the server, which then completes the count.</summary>
    [Fact]
    public async Task OfflineWorkOnACountIsQueuedAndReplayedWhenBackOnline()
    {
        await OpenListAsync();
        await app.Do("offline");
        try
        {
            await OpenCountAsync();
            await RemoveAsync("A-02");
            var vm = await OpenLocationAsync("A-01", fromList: false);
            var bolt = vm.Items.Single(i => i.IMasterId == BoltId);
            await OnMain(() => { foreach (var item in vm.Items) item.Found = item.Expected; bolt.Found = bolt.Expected - 1; });
            await CompleteAsync("boss@example.com");

            // While offline the server has seen none of it: the count is unclaimed, both locations
            // remain, and it is not completed.
            Assert.Equal((0, 2, false), Server(s => (Count.ClaimerId, Count.Locations.Count, Count.Completed)));
        }
        finally
        {
            await app.Do("online");
        }

        await app.WaitFor(() => Server(s => Count.Completed));
        // After the replay the server holds the counter's claim, the removal of A-02 and the email
        // to notify.
        Assert.Equal((CounterId, 1, "boss@example.com"), Server(s => (Count.ClaimerId, Count.Locations.Count, Count.NotifyEmail)));
        // The replayed A-01 count sets the bolt's stock to one less than expected.
        Assert.Equal(Count.Locations[0].Expected.Single(e => e.ItemId == BoltId).Expected - 1, StockAt(BoltId, A01));
        // Nothing remains queued on the phone once the server has completed the count.
        Assert.Empty(CycleCountLocationCountDataAccess.GetCycleCountLocationCountsForRest());
    }
}
