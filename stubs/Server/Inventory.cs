// Stand-in for the company's web service: stock by warehouse, location and item, the item list, serial
// inventory, and moving stock between locations.
using Core.Data;
using Core.Rest;
using Core.SimpleViews.MoveInventory;

namespace Server
{
    public static partial class WebService
    {
        static void MapInventory(WebApplication app, State state)
        {
            app.MapGet("/services/rest/inventory", (HttpRequest request) => Locked(state, () =>
            {
                var warehouseId = int.TryParse(request.Query["warehouse_id"], out var w) ? w : 0;
                return state.Stock.Where(s => s.Quantity != 0 && state.WarehouseOf(s.LocationId) == warehouseId).Select(s =>
                {
                    var item = state.Item(s.ItemId);
                    return new InventoryItem
                    {
                        IMasterId = s.ItemId, SKU = item?.Sku, UPC = item?.Upc, Description = item?.Description, UOM = item?.Uom,
                        Category = state.Categories.FirstOrDefault(c => c.Id == item?.CategoryId)?.Name, LocationId = s.LocationId, InStock = s.Quantity,
                        Allocated = s.Allocated, ExpirationDate = s.Expiry, LotNumber = s.Lot,
                        Item = new InventoryItemMaster { IMasterId = s.ItemId, SKU = item?.Sku, Description = item?.Description, Category = new InventoryItemCategory { Id = item?.CategoryId ?? 0, Name = state.Categories.FirstOrDefault(c => c.Id == item?.CategoryId)?.Name } },
                        Location = LocationMini(state, s.LocationId),
                    };
                }).ToList();
            }));

            app.MapGet("/services/rest/inventory/{locationId:int}", (int locationId) => Locked(state, () =>
                state.Stock.Where(s => s.LocationId == locationId && s.Quantity != 0).Select(s => ToRestObject(state, s)).ToList()));

            app.MapGet("/services/rest/inventory/{itemId:int}/locations", (HttpContext c, int itemId) => Locked(state, () =>
                state.Stock.Where(s => s.ItemId == itemId && s.Quantity != 0 && state.WarehouseOf(s.LocationId) == CurrentUser(c).WarehouseId)
                    .Select(s => new InventoryItemLocation { LocationId = s.LocationId.ToString(), Location = state.Location(s.LocationId)?.Name, Quantity = (int)s.Quantity, ExpiryDate = s.Expiry })
                    .ToList()));

            app.MapGet("/services/rest/inventory/{itemId:int}/locations/split", (HttpContext c, int itemId) => Locked(state, () =>
            {
                var item = state.Item(itemId);
                var rows = state.Stock.Where(s => s.ItemId == itemId && s.Quantity != 0 && state.WarehouseOf(s.LocationId) == CurrentUser(c).WarehouseId).ToList();
                return rows.SelectMany(s => item?.Serialized == true
                    ? state.Serials.Where(x => x.ItemId == itemId && x.LocationId == s.LocationId && !x.Picked)
                        .Select(x => Split(state, s, 1, true, x.Number))
                    : new[] { Split(state, s, (int)s.Quantity, false, null) }).ToList();
            }));

            app.MapGet("/services/rest/items", (HttpRequest request) => Locked(state, () =>
            {
                var page = int.TryParse(request.Query["page"], out var p) ? p : 0;
                var perPage = int.TryParse(request.Query["perpage"], out var n) && n > 0 ? n : 15;
                return state.Stock.Where(s => s.Quantity != 0).OrderBy(s => state.Item(s.ItemId)?.Sku).Skip(page * perPage).Take(perPage).Select(s => ToRestObject(state, s)).ToList();
            }));

            app.MapGet("/rest/inventory/items", (HttpRequest request) => Locked(state, () =>
            {
                var locationId = int.TryParse(request.Query["locationId"], out var l) ? l : 0;
                var perPage = int.TryParse(request.Query["perPage"], out var n) && n > 0 ? n : 100;
                var rows = state.Stock.Count(s => s.LocationId == locationId && s.Quantity != 0);
                return new { meta = new { totalPages = (rows + perPage - 1) / perPage } };
            }));

            app.MapGet("/rest/inventory/serials", (HttpRequest request) => Locked(state, () =>
            {
                var locationId = int.TryParse(request.Query["locationId"], out var l) ? l : 0;
                return new InvItemsRestObjectList
                {
                    inventory = state.Stock.Where(s => s.LocationId == locationId && s.Quantity != 0 && state.Item(s.ItemId)?.Serialized == true)
                        .Select(s => ToRestObject(state, s)).ToList(),
                };
            }));

            app.MapPut("/rest/inventory/move", async (HttpContext c) =>
            {
                var move = await Body<MoveInventoryRequest>(c.Request) ?? throw new ApiError(400, "NO_MOVE", "The move is empty");
                lock (state.Lock)
                {
                    var user = CurrentUser(c);
                    if (state.Location(move.OriginLocationId) == null)
                        throw new ApiError(404, "LOCATION_NOT_FOUND", $"Location {move.OriginLocationId} not found", move.OriginLocationId.ToString());
                    foreach (var destination in move.Destinations ?? new())
                    {
                        if (state.Location(destination.LocationId) == null)
                            throw new ApiError(404, "LOCATION_NOT_FOUND", $"Location {destination.LocationId} not found", destination.LocationId.ToString());
                        foreach (var line in destination.Items ?? new())
                        {
                            // Move All without a lot takes every lot and expiry of the item at the origin.
                            var rows = line.MoveAll && line.LotNumber == null && line.ExpirationDate == null
                                ? state.Stock.Where(s => s.ItemId == line.ItemId && s.LocationId == move.OriginLocationId && s.Quantity - s.Allocated > 0).ToList()
                                : new List<StockRow> { state.StockAt(line.ItemId, move.OriginLocationId, line.LotNumber, line.ExpirationDate, false) };
                            foreach (var row in rows)
                            {
                                var quantity = line.MoveAll ? (row?.Quantity ?? 0) - (row?.Allocated ?? 0) : line.Quantity;
                                var serials = line.MoveAll && state.Item(line.ItemId)?.Serialized == true
                                    ? state.Serials.Where(s => s.ItemId == line.ItemId && s.LocationId == move.OriginLocationId && !s.Picked && s.ReservedForOrderLine == 0 && s.ReservedForTransferLine == 0).Select(s => s.Number).ToList()
                                    : line.SerialNumbers;
                                state.Move(user.Id, line.ItemId, move.OriginLocationId, destination.LocationId, row?.Lot ?? line.LotNumber, row?.Expiry ?? line.ExpirationDate, quantity, serials, "move " + move.Note);
                            }
                        }
                    }
                    return Json(new { success = true });
                }
            });
        }

        static InventoryStockAdjustItem Split(State state, StockRow s, int expected, bool serialized, string serial) => new()
        {
            InvItemId = s.Id, IMasterId = s.ItemId, LocationId = s.LocationId.ToString(), Location = state.Location(s.LocationId)?.Name, TargetLocationId = s.LocationId.ToString(),
            Expected = expected, LotNumber = s.Lot, ExpiryDate = s.Expiry ?? DateTime.MinValue, Serialized = serialized, SerialNo = serial, ClientId = "0",
        };

        static InvItemsRestObject ToRestObject(State state, StockRow s)
        {
            var item = state.Item(s.ItemId);
            var warehouseId = state.WarehouseOf(s.LocationId);
            return new InvItemsRestObject
            {
                companyid = state.Company.Id, warehouseId = warehouseId, imasterid = s.ItemId, invLocationId = s.LocationId, sku = item?.Sku, upc = item?.Upc,
                description = item?.Description, category = state.Categories.FirstOrDefault(c => c.Id == item?.CategoryId)?.Name, lotNumber = s.Lot,
                expirationDate = s.Expiry, inStock = s.Quantity, allocated = (int)s.Allocated, UOM = item?.Uom, Userfield1 = item?.Userfield1,
                item = new InvItemsRestObjectItem { id = s.ItemId },
                serials = state.Serials.Where(x => x.ItemId == s.ItemId && x.LocationId == s.LocationId && !x.Picked)
                    .Select(x => new SimpleSerialObject { companyid = state.Company.Id, warehouseId = warehouseId, imasterid = x.ItemId, invlocationid = x.LocationId, serialno = x.Number })
                    .ToList(),
            };
        }
    }
}
