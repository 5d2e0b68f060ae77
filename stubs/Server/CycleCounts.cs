// Stand-in for the company's web service: cycle counts (list, create, claim, count a location, remove a
// location, notify e-mail) and stock adjustments. A completed location sets the counted stock at once.
using Core.Rest;
using Newtonsoft.Json.Linq;
using RestItemMaster = Core.Rest.ItemMaster;

namespace Server
{
    public static partial class WebService
    {
        static void MapCycleCounts(WebApplication app, State state)
        {
            app.MapGet("/services/rest/cyclecounts/", (HttpContext c) => Locked(state, () =>
                OpenCounts(state, CurrentUser(c)).Select(cc => ToCycleCount(state, cc, Flag(c.Request, "includeLocations"))).ToList()));
            app.MapGet("/services/rest/cyclecounts/count", (HttpContext c) => Locked(state, () => new RestCount { Count = OpenCounts(state, CurrentUser(c)).Count() }));
            app.MapGet("/services/rest/cyclecounts/{id:int}", (int id) => Locked(state, () => ToCycleCount(state, Count(state, id), true)));
            app.MapPost("/services/rest/cyclecounts/", async (HttpContext c) =>
            {
                var body = await Body(c.Request);
                lock (state.Lock)
                {
                    var user = CurrentUser(c);
                    var asked = (Get(body, "locations") as JArray)?.Select(l => (int)l).ToList() ?? new List<int>();
                    var locations = asked.SelectMany(id => SubTree(state, id)).Distinct()
                        .Where(id => state.WarehouseOf(id) == user.WarehouseId).ToList();
                    var busy = locations.FirstOrDefault(state.InOpenCycleCount);
                    if (busy != 0)
                        throw new ApiError(409, "LOCATION_IN_CYCLE_COUNT", $"{state.Location(busy)?.Name} is already in an open cycle count", busy.ToString());
                    if (locations.Count == 0)
                        throw new ApiError(400, "NO_LOCATIONS", "None of the locations is in your warehouse");
                    var count = new CycleCountRow { Id = state.NewId(), WarehouseId = user.WarehouseId, CreatedBy = user.Id, ClaimerId = (int?)Get(body, "claimerId") ?? 0, DateStarted = DateTime.Now };
                    count.Locations = locations.Select(id => new CycleCountLocationRow { Id = state.NewId(), LocationId = id, Expected = Snapshot(state, id) }).ToList();
                    state.CycleCounts.Add(count);
                    state.InventoryVersion++;
                    return Json(ToCycleCount(state, count, true));
                }
            });
            app.MapPut("/services/rest/cyclecounts/{id:int}/claim", async (HttpContext c, int id) =>
            {
                var userId = (int?)Get(await Body(c.Request), "userid") ?? CurrentUser(c).Id;
                return Locked(state, () => Claimer(state, Count(state, id).ClaimerId = Claim(Count(state, id).ClaimerId, userId, "Cycle count " + id)));
            });
            app.MapDelete("/services/rest/cyclecounts/{id:int}/claim", (int id) => Locked(state, () => Claimer(state, Count(state, id).ClaimerId = 0)));
            app.MapGet("/services/rest/cyclecounts/{id:int}/locations", (int id) => Locked(state, () =>
                Count(state, id).Locations.Select(l => ToCycleCountLocation(state, id, l)).ToList()));
            app.MapGet("/services/rest/cyclecounts/{id:int}/locations/{locationId:int}", (int id, int locationId) => Locked(state, () =>
                ToCycleCountLocation(state, id, CountLocation(state, id, locationId))));
            app.MapPut("/services/rest/cyclecounts/{id:int}/locations/{locationId:int}", async (HttpContext c, int id, int locationId) =>
            {
                var body = await Body(c.Request);
                var results = (Get(body, "items") as JArray)?.ToObject<List<CycleCountItemCount>>() ?? new();
                lock (state.Lock)
                {
                    var count = Count(state, id);
                    CompleteLocation(state, CurrentUser(c).Id, count, CountLocation(state, id, locationId), results);
                    return Json(new { success = true });
                }
            });
            app.MapPut("/services/rest/cyclecounts/{id:int}/notifyemail", async (HttpContext c, int id) =>
            {
                var email = (string)Get(await Body(c.Request), "notifyEmail");
                return Locked(state, () =>
                {
                    Count(state, id).NotifyEmail = email;
                    return ToCycleCount(state, Count(state, id), false);
                });
            });
            app.MapDelete("/services/rest/cyclecounts/{id:int}/locations/{locationId:int}", (HttpContext c, int id, int locationId) => Locked(state, () =>
            {
                var count = Count(state, id);
                count.Locations.Remove(CountLocation(state, id, locationId));
                if (count.Locations.Count == 0)
                    state.CycleCounts.Remove(count);
                else
                    FinishIfCounted(count, CurrentUser(c).Id);
                state.InventoryVersion++;
                return new { success = true };
            }));

            app.MapGet("/rest/cycle-counts/", (HttpContext c) => Locked(state, () => new CCList
            {
                CycleCounts = OpenCounts(state, CurrentUser(c)).Select(cc => new CycleCountNewRest
                {
                    CycleCountId = cc.Id, DateStarted = cc.DateStarted, Completed = cc.Completed, LocationCount = cc.Locations.Count,
                    CompletedLocationCount = cc.Locations.Count(l => l.Completed),
                }).ToList(),
            }));

            app.MapPost("/rest/cycle-counts/adjustments/", async (HttpContext c) =>
            {
                var adjustment = await Body<StockAdjustment>(c.Request) ?? throw new ApiError(400, "NO_ADJUSTMENT", "The adjustment is empty");
                lock (state.Lock)
                {
                    var user = CurrentUser(c);
                    if (!user.Roles.Contains("ADMIN") && !user.Roles.Contains("APPROVER"))
                        throw new ApiError(403, "NOT_ALLOWED", "Only an administrator or approver can adjust stock");
                    var item = state.Item(adjustment.itemId) ?? throw new ApiError(404, "ITEM_NOT_FOUND", $"Item {adjustment.itemId} not found", adjustment.itemId.ToString());
                    foreach (var row in adjustment.inventory ?? new())
                    {
                        if (state.Location(row.locationId) == null)
                            throw new ApiError(404, "LOCATION_NOT_FOUND", $"Location {row.locationId} not found", row.locationId.ToString());
                        if (state.InOpenCycleCount(row.locationId))
                            throw new ApiError(409, "LOCATION_IN_CYCLE_COUNT", $"{state.Location(row.locationId).Name} is in an open cycle count", row.locationId.ToString());
                        var counted = Math.Max(0, row.found - row.damaged);
                        if (item.Serialized && !string.IsNullOrWhiteSpace(row.serialNumber))
                        {
                            var serial = state.Serials.FirstOrDefault(s => s.ItemId == item.Id && s.Is(row.serialNumber));
                            if (serial == null && counted > 0)
                                state.Serials.Add(serial = new SerialRow { Id = state.NewId(), ItemId = item.Id, Number = row.serialNumber });
                            if (serial != null)
                            {
                                var previous = serial.LocationId;
                                serial.LocationId = counted > 0 ? row.locationId : 0;
                                serial.Damaged = row.damaged > 0;
                                foreach (var location in new[] { previous, row.locationId }.Where(l => l != 0).Distinct())
                                    state.SetStock(user.Id, item.Id, location, row.lotNumber, row.expirationDate, state.Serials.Count(s => s.ItemId == item.Id && s.LocationId == location && !s.Picked), "adjustment " + adjustment.note);
                            }
                        }
                        else
                        {
                            state.SetStock(user.Id, item.Id, row.locationId, row.lotNumber, row.expirationDate, counted, "adjustment " + adjustment.note);
                        }
                    }
                    return Json(new { success = true });
                }
            });
        }

        static CycleCountRow Count(State state, int id) =>
            state.CycleCounts.FirstOrDefault(c => c.Id == id) ?? throw new ApiError(404, "CYCLE_COUNT_NOT_FOUND", $"Cycle count {id} not found", id.ToString());

        static CycleCountLocationRow CountLocation(State state, int id, int locationId) =>
            Count(state, id).Locations.FirstOrDefault(l => l.Id == locationId) ?? throw new ApiError(404, "CYCLE_COUNT_LOCATION_NOT_FOUND", $"Location {locationId} is not in cycle count {id}", locationId.ToString());

        static IEnumerable<CycleCountRow> OpenCounts(State state, UserRow user) =>
            state.CycleCounts.Where(c => !c.Completed && c.WarehouseId == user.WarehouseId);

        static IEnumerable<int> SubTree(State state, int locationId) =>
            new[] { locationId }.Concat(state.Locations.Where(l => l.ParentId == locationId && l.Id != locationId).SelectMany(l => SubTree(state, l.Id)));

        /// <summary>What a location is expected to hold: a row per item, lot and expiry, and a row per serial.</summary>
        static List<CountLineRow> Snapshot(State state, int locationId) =>
            state.Stock.Where(s => s.LocationId == locationId && s.Quantity != 0 && state.Item(s.ItemId)?.Serialized != true)
                .Select(s => new CountLineRow { ItemId = s.ItemId, Lot = s.Lot, Expiry = s.Expiry, Expected = s.Quantity })
                .Concat(state.Serials.Where(s => s.LocationId == locationId && !s.Picked)
                    .Select(s => new CountLineRow { ItemId = s.ItemId, Serial = s.Number, Expected = 1 }))
                .ToList();

        /// <summary>Stores a location's counted rows and sets its stock to what was found less what was damaged.</summary>
        static void CompleteLocation(State state, int userId, CycleCountRow count, CycleCountLocationRow location, List<CycleCountItemCount> results)
        {
            location.Results = results.Select(r => new CountLineRow
            {
                ItemId = r.IMasterId, Lot = r.LotNumber ?? "", Expiry = r.ExpirationDate, Serial = r.Serial ?? "", Expected = r.Expected,
                Found = r.Found, Damaged = r.Damaged, Unexpected = r.Unexpected != 0,
            }).ToList();
            foreach (var group in location.Results.GroupBy(r => (r.ItemId, r.Lot, Expiry: r.Expiry?.Date)))
            {
                var serialized = state.Item(group.Key.ItemId)?.Serialized == true;
                foreach (var row in group.Where(r => serialized && r.Serial != ""))
                {
                    var serial = state.Serials.FirstOrDefault(s => s.ItemId == row.ItemId && s.Is(row.Serial));
                    if (serial == null && row.Found > 0)
                        state.Serials.Add(serial = new SerialRow { Id = state.NewId(), ItemId = row.ItemId, Number = row.Serial });
                    if (serial != null)
                    {
                        serial.LocationId = row.Found > 0 ? location.LocationId : 0;
                        serial.Damaged = row.Damaged > 0;
                    }
                }
                state.SetStock(userId, group.Key.ItemId, location.LocationId, group.Key.Lot, group.Key.Expiry, Math.Max(0, group.Sum(r => r.Found - r.Damaged)), "cycle count " + count.Id);
            }
            location.Completed = true;
            location.CompletedDate = DateTime.Now;
            state.InventoryVersion++;   // the location's history in the inventory database
            FinishIfCounted(count, userId);
        }

        /// <summary>The count is complete when every location is (the last one counted or the others removed), with
        /// the share of rows found as expected.</summary>
        static void FinishIfCounted(CycleCountRow count, int userId)
        {
            if (count.Locations.All(l => l.Completed))
            {
                var rows = count.Locations.SelectMany(l => l.Results).ToList();
                count.Completed = true;
                count.CompletedBy = userId;
                count.CompletedDate = DateTime.Now;
                count.Accuracy = rows.Count == 0 ? 100 : Math.Round(100.0 * rows.Count(r => r.Found == r.Expected) / rows.Count, 1);
            }
        }

        static CycleCount ToCycleCount(State state, CycleCountRow count, bool withLocations) => new()
        {
            CycleCountId = count.Id, Company = new CompanyMini { CompanyId = state.Company.Id }, Warehouse = WarehouseMini(state, count.WarehouseId),
            User = Claimer(state, count.CreatedBy), Counter = Claimer(state, count.ClaimerId), Claimed = count.ClaimerId != 0, Claimer = Claimer(state, count.ClaimerId),
            DateStarted = count.DateStarted, InProgress = count.Locations.Any(l => l.Completed), Completed = count.Completed,
            CompletedBy = Claimer(state, count.CompletedBy), CompletedDate = count.CompletedDate, Approved = count.Completed,
            Accuracy = count.Accuracy, LocationCount = count.Locations.Count, CompletedLocationCount = count.Locations.Count(l => l.Completed),
            CycleCountLocations = withLocations ? count.Locations.Select(l => ToCycleCountLocation(state, count.Id, l)).ToList() : new(),
        };

        static CycleCountLocation ToCycleCountLocation(State state, int countId, CycleCountLocationRow location) => new()
        {
            CycleCountLocationId = location.Id, CycleCountId = countId, Completed = location.Completed, Location = LocationMini(state, location.LocationId),
            Items = location.Expected.Select(e => new RestItemMaster
            {
                IMasterId = e.ItemId, SKU = state.Item(e.ItemId)?.Sku, Description = state.Item(e.ItemId)?.Description, UOM = state.Item(e.ItemId)?.Uom,
                LotNumber = e.Lot, ExpirationDate = e.Expiry, Serial = e.Serial, Expected = (int)e.Expected,
            }).ToList(),
        };
    }
}
