// Stand-in for the company's web service: transfer-order requests (list, create, edit, cancel) and
// receiving a shipped transfer order at its destination.
using Core.Rest;
using Newtonsoft.Json.Linq;

namespace Server
{
    public static partial class WebService
    {
        const int TransferOrdersPerPage = 100;

        static void MapTransferOrders(WebApplication app, State state)
        {
            app.MapGet("/rest/transfer-orders/", (HttpRequest request) => Locked(state, () =>
            {
                var perPage = int.TryParse(request.Query["perPage"], out var p) && p > 0 ? p : TransferOrdersPerPage;
                var open = state.TransferOrders.Where(o => !o.Cancelled && !o.Completed).OrderBy(o => o.Id).ToList();
                var page = int.TryParse(request.Query["page"], out var n) && n > 0 ? n : 1;
                return new
                {
                    transferOrderReceives = open.Skip((page - 1) * perPage).Take(perPage).Select(o => ToReceive(state, o)).ToList(),
                    meta = new { totalPages = (open.Count + perPage - 1) / perPage },
                };
            }));

            app.MapPost("/rest/transfer-orders/", async (HttpContext c) =>
            {
                var body = await Body(c.Request);
                lock (state.Lock)
                {
                    var order = new TransferOrderRow
                    {
                        Id = state.NewId(), OriginId = (int?)Get(body, "originWarehouseId") ?? 0, DestinationId = (int?)Get(body, "destinationWarehouseId") ?? 0,
                        RequiredBy = (DateTime?)Get(body, "requiredBy"), Notes = (string)Get(body, "notes") ?? "", CreatedDate = DateTime.Now, CreatedBy = CurrentUser(c).Id,
                    };
                    if (state.Warehouse(order.OriginId) == null || state.Warehouse(order.DestinationId) == null || order.OriginId == order.DestinationId)
                        throw new ApiError(400, "INVALID_WAREHOUSE", "Choose a source warehouse other than the destination", order.OriginId.ToString());
                    SetRequestLines(state, order, body);
                    if (order.Lines.Count == 0)
                        throw new ApiError(400, "NO_ITEMS", "A transfer order needs at least one item");
                    state.TransferOrders.Add(order);
                    return Json(new TransferOrderResponse { TransferOrderId = order.Id });
                }
            });

            app.MapPut("/rest/transfer-orders/{id:int}", async (HttpContext c, int id) =>
            {
                var body = await Body(c.Request);
                lock (state.Lock)
                {
                    var order = TransferOrder(state, id);
                    if (order.Cancelled || order.Completed || order.Shipped > 0)
                        throw new ApiError(409, "TRANSFER_ORDER_LOCKED", $"Transfer order {id} can no longer be changed", id.ToString());
                    if (Get(body, "requiredBy") is JToken requiredBy && requiredBy.Type != JTokenType.Null)
                        order.RequiredBy = (DateTime?)requiredBy;
                    order.Notes = (string)Get(body, "notes") ?? order.Notes;
                    SetRequestLines(state, order, body);
                    return Json(new TransferOrderResponse { TransferOrderId = order.Id });
                }
            });

            app.MapPut("/rest/transfer-orders/{id:int}/cancel", async (HttpContext c, int id) =>
            {
                var body = await Body(c.Request);
                lock (state.Lock)
                {
                    var order = TransferOrder(state, id);
                    if (order.Cancelled || order.Completed || order.Shipped > 0)
                        throw new ApiError(409, "TRANSFER_ORDER_SHIPPED", $"Transfer order {id} has been shipped and can't be cancelled", id.ToString());
                    order.Cancelled = true;
                    order.CancelledDate = DateTime.Now;
                    order.CancelledBy = (int?)Get(Get(body, "user"), "userId") ?? CurrentUser(c).Id;
                    ReleaseAllocations(state, order);
                    state.InventoryChanged();
                    return Json(new TransferOrderResponse { TransferOrderId = order.Id });
                }
            });

            app.MapPut("/rest/transfer-orders/{id:int}/receive", async (HttpContext c, int id) =>
            {
                var body = await Body(c.Request);
                lock (state.Lock)
                {
                    var order = TransferOrder(state, id);
                    var locationId = (int?)Get(body, "locationId") ?? 0;
                    if (state.WarehouseOf(locationId) != order.DestinationId)
                        throw new ApiError(400, "WRONG_LOCATION", $"Location {locationId} is not in the destination warehouse", locationId.ToString());
                    foreach (var entry in (Get(body, "transferOrderItems") as JArray) ?? new JArray())
                    {
                        var lineId = (int?)Get(entry, "transferOrderItemId") ?? 0;
                        var line = order.Lines.FirstOrDefault(l => l.Id == lineId)
                            ?? order.Lines.FirstOrDefault(l => l.ItemId == ((int?)Get(entry, "itemId") ?? 0))
                            ?? throw new ApiError(404, "LINE_NOT_FOUND", $"Line {lineId} is not on transfer order {id}", lineId.ToString());
                        var quantity = (double?)Get(entry, "quantity") ?? 0;
                        var serials = (Get(entry, "serialNumbers") as JArray)?.Select(s => (string)s).ToList() ?? new List<string>();
                        if (quantity > line.Shipped - line.Received + 1e-9)
                            throw new ApiError(409, "OVER_RECEIVE", $"Only {line.Shipped - line.Received} of {state.Item(line.ItemId)?.Sku} are in transit", state.Item(line.ItemId)?.Sku);
                        ReceiveInTransit(state, CurrentUser(c).Id, line, locationId, quantity, serials, "TO-" + id);
                    }
                    order.Completed = order.Lines.All(l => l.Received >= l.Quantity - 1e-9 || (l.Received >= l.Shipped - 1e-9 && l.Allocations.All(a => a.Picked >= a.Quantity)));
                    return Json(ToTransferOrder(state, order, false));
                }
            });
        }

        /// <summary>Lines of a request: from items[] (id, itemId, quantity) or offlineItems[] (imasterid, requestCount);
        /// an existing line is kept by its id, a listed item gets a line, and lines not listed go if nothing was picked.
        /// New quantity is allocated from the origin's stock.</summary>
        static void SetRequestLines(State state, TransferOrderRow order, JToken body)
        {
            var items = (Get(body, "items") as JArray)?.Where(i => ((double?)Get(i, "quantity") ?? 0) > 0)
                .Select(i => (Id: (int?)Get(i, "id"), ItemId: (int?)Get(i, "itemId") ?? 0, Quantity: (double?)Get(i, "quantity") ?? 0)).ToList();
            if (items == null || items.Count == 0)
                items = (Get(body, "offlineItems") as JArray)?.Where(i => ((double?)Get(i, "requestCount") ?? 0) > 0)
                    .Select(i => (Id: (int?)Get(i, "transferOrderItemId") is int t && t > 0 ? t : (int?)null, ItemId: (int?)Get(i, "imasterid") ?? 0, Quantity: (double?)Get(i, "requestCount") ?? 0)).ToList();
            if (items == null)
                return;
            ReleaseAllocations(state, order);
            var kept = new List<OrderLineRow>();
            foreach (var (lineId, itemId, quantity) in items)
            {
                if (state.Item(itemId) == null)
                    throw new ApiError(404, "ITEM_NOT_FOUND", $"Item {itemId} not found", itemId.ToString());
                var line = order.Lines.FirstOrDefault(l => l.Id == lineId) ?? order.Lines.FirstOrDefault(l => l.ItemId == itemId && !kept.Contains(l));
                if (line == null)
                    line = new OrderLineRow { Id = state.NewId(), ItemId = itemId };
                line.Quantity = quantity;
                kept.Add(line);
            }
            kept.AddRange(order.Lines.Where(l => !kept.Contains(l) && l.Picked > 0));
            order.Lines = kept;
            foreach (var line in order.Lines)
                Allocate(state, line, order.OriginId);
            state.InventoryChanged();
        }

        /// <summary>Sets aside what is left to pick of a line from the warehouse's free stock, earliest expiry first.</summary>
        static void Allocate(State state, OrderLineRow line, int warehouseId)
        {
            var needed = line.Quantity - line.Picked;
            foreach (var stock in state.Stock.Where(s => s.ItemId == line.ItemId && state.WarehouseOf(s.LocationId) == warehouseId && s.Quantity - s.Allocated > 0)
                         .OrderBy(s => s.Expiry ?? DateTime.MaxValue).ThenBy(s => state.Location(s.LocationId)?.Name))
            {
                if (needed <= 0)
                    break;
                var take = Math.Min(needed, stock.Quantity - stock.Allocated);
                stock.Allocated += take;
                line.Allocations.Add(new AllocationRow { Id = state.NewId(), LocationId = stock.LocationId, Lot = stock.Lot, Expiry = stock.Expiry, Quantity = take });
                needed -= take;
            }
        }

        static void ReleaseAllocations(State state, TransferOrderRow order)
        {
            foreach (var line in order.Lines)
            {
                foreach (var allocation in line.Allocations)
                {
                    var open = allocation.Quantity - allocation.Picked;
                    var stock = state.StockAt(line.ItemId, allocation.LocationId, allocation.Lot, allocation.Expiry, false);
                    if (stock != null)
                        stock.Allocated = Math.Max(0, stock.Allocated - open);
                    allocation.Quantity = allocation.Picked;
                }
                line.Allocations.RemoveAll(a => a.Quantity <= 0);
            }
        }

        /// <summary>Puts received stock at the destination location with the lot, expiry and serials it was shipped with.</summary>
        static void ReceiveInTransit(State state, int userId, OrderLineRow line, int locationId, double quantity, List<string> serials, string order)
        {
            var left = quantity;
            foreach (var shipment in line.InTransit.Where(s => s.Serial == null || serials.Contains(s.Serial)).ToList())
            {
                if (left <= 0)
                    break;
                var take = Math.Min(left, shipment.Quantity);
                state.Receive(userId, line.ItemId, locationId, shipment.Lot, shipment.Expiry, take, shipment.Serial == null ? null : new[] { shipment.Serial }, "receive " + order);
                shipment.Quantity -= take;
                left -= take;
            }
            line.InTransit.RemoveAll(s => s.Quantity <= 0);
            if (left > 0)
                state.Receive(userId, line.ItemId, locationId, "", null, left, serials, "receive " + order);
            line.Received += quantity;
        }

        static TransferOrderReceive ToReceive(State state, TransferOrderRow order) => new()
        {
            TransferOrderId = order.Id,
            OriginWarehouse = new WarehouseMiniNewRest { WarehouseId = order.OriginId, WarehouseName = state.Warehouse(order.OriginId)?.Name },
            DestinationWarehouse = new WarehouseMiniNewRest { WarehouseId = order.DestinationId, WarehouseName = state.Warehouse(order.DestinationId)?.Name },
            Draft = false, Completed = order.Completed, RequiredBy = order.RequiredBy, CreatedDate = order.CreatedDate,
            PreparedBy = new UserMiniNewRest { UserId = order.CreatedBy, UserName = state.User(order.CreatedBy)?.Name }, PreparedDate = order.CreatedDate,
            Cancelled = order.Cancelled, CancelledDate = order.CancelledDate,
            CancelledBy = order.Cancelled ? new UserMiniNewRest { UserId = order.CancelledBy, UserName = state.User(order.CancelledBy)?.Name } : null,
            Notes = order.Notes, Shipped = order.Shipped, Tags = new(),
            Items = order.Lines.Select(l => new TransferOrderItemReceive
            {
                TransferOrderItemId = l.Id, ItemId = l.ItemId, Sku = state.Item(l.ItemId)?.Sku, Description = state.Item(l.ItemId)?.Description,
                Quantity = l.Quantity, UOM = state.Item(l.ItemId)?.Uom, AllocatedQuantity = l.Allocations.Sum(a => a.Quantity - a.Picked),
                PickedQuantity = l.Shipped, DeliveredQuantity = l.Received, ReceivedQuantity = l.Received, ShippedCount = l.Shipped,
                SerialNumbers = string.Join(",", l.InTransit.Where(s => s.Serial != null).Select(s => s.Serial)),
            }).ToList(),
        };
    }
}
