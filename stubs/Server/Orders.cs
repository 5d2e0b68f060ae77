// Stand-in for the company's web service: customer orders and transfer orders picked at their origin
// (lists, counts, claims, allocations, picks) and the serials available to them.
using Core.Data;
using Core.Rest;

namespace Server
{
    public static partial class WebService
    {
        static void MapOrders(WebApplication app, State state)
        {
            // ---- customer orders
            app.MapGet("/services/rest/customerorders", (HttpContext c) => Locked(state, () =>
                state.CustomerOrders.Where(o => Listed(state, CurrentUser(c), o.WarehouseId, o.Lines, c.Request)).Select(o => ToCustomerOrder(state, o, Flag(c.Request, "includeAllocation") || Flag(c.Request, "includeItems"))).ToList()));
            app.MapGet("/services/rest/customerorders/count", (HttpContext c) => Locked(state, () =>
                new RestCount { Count = state.CustomerOrders.Count(o => Listed(state, CurrentUser(c), o.WarehouseId, o.Lines, c.Request)) }));
            app.MapGet("/services/rest/customerorders/{id:int}", (int id) => Locked(state, () => ToCustomerOrder(state, CustomerOrder(state, id), true)));
            app.MapGet("/services/rest/customerorders/{id:int}/claim", (int id) => Locked(state, () => Claimer(state, CustomerOrder(state, id).ClaimerId)));
            app.MapPut("/services/rest/customerorders/{id:int}/claim", async (HttpContext c, int id) =>
            {
                var userId = (int?)Get(await Body(c.Request), "userid") ?? CurrentUser(c).Id;
                return Locked(state, () => Claimer(state, CustomerOrder(state, id).ClaimerId = Claim(CustomerOrder(state, id).ClaimerId, userId, "Order " + CustomerOrder(state, id).Number)));
            });
            app.MapDelete("/services/rest/customerorders/{id:int}/claim", (int id) => Locked(state, () => Claimer(state, CustomerOrder(state, id).ClaimerId = 0)));
            app.MapGet("/services/rest/customerorders/{id:int}/counts", (int id) => Locked(state, () => Counts(CustomerOrder(state, id).Lines)));
            app.MapGet("/services/rest/customerorders/{id:int}/items", (int id) => Locked(state, () =>
            {
                var order = CustomerOrder(state, id);
                return order.Lines.Select(l => new CustomerOrderItem
                {
                    CustomerOrderItemId = l.Id, CustomerOrder = new CustomerOrderMini { CustomerOrderId = order.Id, CompanyId = state.Company.Id },
                    ItemMaster = ItemMini(state, l.ItemId), OrderQuantity = l.Quantity, OrderUOM = state.Item(l.ItemId)?.Uom, Quantity = l.Quantity,
                    PickedQuantity = l.Picked, ShippedQuantity = l.Shipped,
                }).ToList();
            }));
            app.MapGet("/services/rest/customerorders/{id:int}/items/pick", (int id) => Locked(state, () => CustomerAllocations(state, CustomerOrder(state, id))));
            app.MapPut("/services/rest/customerorders/{id:int}/items/pick", async (HttpContext c, int id) =>
            {
                var picks = await Body<List<CustomerOrderItemPick>>(c.Request) ?? new();
                return Locked(state, () =>
                {
                    var order = CustomerOrder(state, id);
                    foreach (var pick in picks)
                        Pick(state, CurrentUser(c).Id, order.Lines, pick.CustomerOrderItemId, pick.LocationId, pick.LotNumber, pick.ExpirationDate, pick.Quantity, pick.Serials, false, order.Number);
                    return CustomerAllocations(state, order);
                });
            });

            // ---- transfer orders, at their origin
            app.MapGet("/services/rest/transferorders", (HttpContext c) => Locked(state, () =>
                state.TransferOrders.Where(o => !o.Cancelled && !o.Completed && Listed(state, CurrentUser(c), o.OriginId, o.Lines, c.Request))
                    .Select(o => ToTransferOrder(state, o, Flag(c.Request, "includeAllocation") || Flag(c.Request, "includeItems"))).ToList()));
            app.MapGet("/services/rest/transferorders/count", (HttpContext c) => Locked(state, () =>
                new RestCount { Count = state.TransferOrders.Count(o => !o.Cancelled && !o.Completed && Listed(state, CurrentUser(c), o.OriginId, o.Lines, c.Request)) }));
            app.MapGet("/services/rest/transferorders/{id:int}", (int id) => Locked(state, () => ToTransferOrder(state, TransferOrder(state, id), true)));
            app.MapGet("/services/rest/transferorders/{id:int}/claim", (int id) => Locked(state, () => Claimer(state, TransferOrder(state, id).ClaimerId)));
            app.MapPut("/services/rest/transferorders/{id:int}/claim", async (HttpContext c, int id) =>
            {
                var userId = (int?)Get(await Body(c.Request), "userid") ?? CurrentUser(c).Id;
                return Locked(state, () => Claimer(state, TransferOrder(state, id).ClaimerId = Claim(TransferOrder(state, id).ClaimerId, userId, "Transfer order " + id)));
            });
            app.MapDelete("/services/rest/transferorders/{id:int}/claim", (int id) => Locked(state, () => Claimer(state, TransferOrder(state, id).ClaimerId = 0)));
            app.MapGet("/services/rest/transferorders/{id:int}/counts", (int id) => Locked(state, () => Counts(TransferOrder(state, id).Lines)));
            app.MapGet("/services/rest/transferorders/{id:int}/items", (int id) => Locked(state, () => TransferOrder(state, id).Lines.Select(l => new TransferOrderItem
            {
                TransferOrderItemId = l.Id, TransferOrder = new TransferOrderMini { TransferOrderId = id }, ItemMaster = ItemMini(state, l.ItemId),
                Quantity = l.Quantity, UOM = state.Item(l.ItemId)?.Uom, PickedQuantity = l.Picked,
            }).ToList()));
            app.MapGet("/services/rest/transferorders/{id:int}/items/pick", (int id) => Locked(state, () => TransferAllocations(state, TransferOrder(state, id))));
            app.MapPut("/services/rest/transferorders/{id:int}/items/pick", async (HttpContext c, int id) =>
            {
                var picks = await Body<List<TransferOrderItemPick>>(c.Request) ?? new();
                return Locked(state, () =>
                {
                    var order = TransferOrder(state, id);
                    foreach (var pick in picks)
                        Pick(state, CurrentUser(c).Id, order.Lines, pick.TransferOrderItemId, pick.LocationId, pick.LotNumber, pick.ExpirationDate, pick.Quantity, pick.Serials, true, "TO-" + id);
                    if (picks.Any(p => p.Quantity > 0))
                        order.Shipped++;
                    return TransferAllocations(state, order);
                });
            });

            app.MapGet("/services/rest/serials", (HttpRequest request) => Locked(state, () =>
            {
                if (int.TryParse(request.Query["customer_order"], out var coId))
                    return AvailableSerials(state, CustomerOrder(state, coId).Lines, false);
                if (int.TryParse(request.Query["transfer_order"], out var toId))
                    return AvailableSerials(state, TransferOrder(state, toId).Lines, true);
                return new List<AvailableSerials>();
            }));
        }

        static IResult Locked(State state, Func<object> answer)
        {
            lock (state.Lock)
                return Json(answer());
        }

        static CustomerOrderRow CustomerOrder(State state, int id) =>
            state.CustomerOrders.FirstOrDefault(o => o.Id == id) ?? throw new ApiError(404, "ORDER_NOT_FOUND", $"Customer order {id} not found", id.ToString());

        static TransferOrderRow TransferOrder(State state, int id) =>
            state.TransferOrders.FirstOrDefault(o => o.Id == id) ?? throw new ApiError(404, "TRANSFER_ORDER_NOT_FOUND", $"Transfer order {id} not found", id.ToString());

        /// <summary>An order is listed for its warehouse (or all with includeAllWarehouses); "pick" lists the
        /// fully allocated orders with stock still allocated to pick (partially allocated orders are listed
        /// only by "open", which the app asks for when partial orders are on), "open" every order with
        /// something left to pick.</summary>
        static bool Listed(State state, UserRow user, int warehouseId, List<OrderLineRow> lines, HttpRequest request)
        {
            if (!Flag(request, "includeAllWarehouses") && warehouseId != user.WarehouseId)
                return false;
            var status = request.Query["status"].FirstOrDefault() ?? "pick";
            return status == "open"
                ? lines.Any(l => l.Picked < l.Quantity)
                : !PartiallyAllocated(lines) && lines.Any(l => l.Allocations.Any(a => a.Quantity - a.Picked > 0));
        }

        static int Claim(int claimerId, int userId, string what)
        {
            if (claimerId != 0 && userId != 0 && claimerId != userId)
                throw new ApiError(409, "ALREADY_CLAIMED", $"{what} is claimed by another user", claimerId.ToString());
            return userId;
        }

        static UserMini Claimer(State state, int claimerId) => new() { UserId = claimerId, UserName = state.User(claimerId)?.Name };

        static ItemMasterMini ItemMini(State state, int itemId)
        {
            var item = state.Item(itemId);
            return new ItemMasterMini { IMasterId = itemId, SKU = item?.Sku, UPC = item?.Upc, Description = item?.Description };
        }

        static LocationMini LocationMini(State state, int locationId) => new() { Id = locationId, Name = state.Location(locationId)?.Name };

        static WarehouseMini WarehouseMini(State state, int warehouseId) => new() { WarehouseId = warehouseId, WarehouseName = state.Warehouse(warehouseId)?.Name };

        static OrderCount Counts(List<OrderLineRow> lines) => new()
        {
            OrderedCount = (int)lines.Sum(l => l.Quantity),
            AllocatedCount = (int)lines.Sum(l => l.Allocations.Sum(a => a.Quantity - a.Picked)),
            PickedCount = (int)lines.Sum(l => l.Picked),
            ShippedCount = (int)lines.Sum(l => l.Shipped),
        };

        static bool PartiallyAllocated(List<OrderLineRow> lines) => lines.Any(l => l.Allocations.Sum(a => a.Quantity) < l.Quantity);

        static CustomerOrder ToCustomerOrder(State state, CustomerOrderRow order, bool withAllocations) => new()
        {
            CustomerOrderId = order.Id, OrderNumber = order.Number, CustomerFullName = order.Customer, OrderedDate = order.OrderedDate,
            PickClaimerId = order.ClaimerId, PartiallyAllocated = PartiallyAllocated(order.Lines), PickedCount = (int)order.Lines.Sum(l => l.Picked),
            OrderedCount = (int)order.Lines.Sum(l => l.Quantity), WhId = order.WarehouseId,
            Allocations = withAllocations ? CustomerAllocations(state, order) : new(),
            AvailableSerials = withAllocations ? AvailableSerials(state, order.Lines, false) : new(),
        };

        static TransferOrder ToTransferOrder(State state, TransferOrderRow order, bool withAllocations) => new()
        {
            TransferOrderId = order.Id, OrderNumber = "TO-" + order.Id, OriginWarehouse = WarehouseMini(state, order.OriginId),
            DestinationWarehouse = WarehouseMini(state, order.DestinationId), OrderedDate = order.CreatedDate, PickClaimerId = order.ClaimerId,
            PartiallyAllocated = PartiallyAllocated(order.Lines), PickedCount = (int)order.Lines.Sum(l => l.Picked), OrderedCount = (int)order.Lines.Sum(l => l.Quantity),
            Completed = order.Completed,
            Allocations = withAllocations ? TransferAllocations(state, order) : new(),
            AvailableSerials = withAllocations ? AvailableSerials(state, order.Lines, true) : new(),
        };

        static List<CustomerOrderItemAllocation> CustomerAllocations(State state, CustomerOrderRow order) =>
            order.Lines.SelectMany(l => l.Allocations.Select(a => new CustomerOrderItemAllocation
            {
                CustomerOrderItemId = l.Id, CustomerOrder = new CustomerOrderMini { CustomerOrderId = order.Id, CompanyId = state.Company.Id },
                Company = new CompanyMini { CompanyId = state.Company.Id }, ItemMaster = ItemMini(state, l.ItemId), OrderQuantity = l.Quantity,
                OrderUOM = state.Item(l.ItemId)?.Uom, Quantity = l.Quantity, CustomerPrice = l.Price, Warehouse = WarehouseMini(state, order.WarehouseId),
                Location = LocationMini(state, a.LocationId), AllocatedQuantity = a.Quantity - a.Picked, PickedQuantity = a.Picked, ShippedQuantity = l.Shipped,
                LotNumber = a.Lot, ExpirationDate = a.Expiry, Serialized = state.Item(l.ItemId)?.Serialized == true,
            })).OrderBy(a => a.Location.Name).ToList();

        static List<TransferOrderItemAllocation> TransferAllocations(State state, TransferOrderRow order) =>
            order.Lines.SelectMany(l => l.Allocations.Select(a => new TransferOrderItemAllocation
            {
                TransferOrderItemId = l.Id, TransferOrder = new TransferOrderMini { TransferOrderId = order.Id }, Company = new CompanyMini { CompanyId = state.Company.Id },
                ItemMaster = ItemMini(state, l.ItemId), Quantity = l.Quantity, UOM = state.Item(l.ItemId)?.Uom, Warehouse = WarehouseMini(state, order.OriginId),
                Location = LocationMini(state, a.LocationId), AllocatedQuantity = a.Quantity - a.Picked, PickedQuantity = a.Picked, LotNumber = a.Lot,
                ExpirationDate = a.Expiry, Serialized = state.Item(l.ItemId)?.Serialized == true,
            })).OrderBy(a => a.Location.Name).ToList();

        /// <summary>Per item and location of the order's allocations: the serials there that are free or
        /// reserved for one of the order's lines.</summary>
        static List<AvailableSerials> AvailableSerials(State state, List<OrderLineRow> lines, bool transfer) =>
            lines.Where(l => state.Item(l.ItemId)?.Serialized == true)
                .SelectMany(l => l.Allocations.Select(a => (Line: l, a.LocationId))).GroupBy(x => (x.Line.ItemId, x.LocationId))
                .Select(g => new AvailableSerials
                {
                    ItemMasterId = g.Key.ItemId, LocationId = g.Key.LocationId,
                    Serials = state.Serials.Where(s => s.ItemId == g.Key.ItemId && s.LocationId == g.Key.LocationId && !s.Picked &&
                        (transfer ? s.ReservedForOrderLine == 0 && (s.ReservedForTransferLine == 0 || g.Any(x => x.Line.Id == s.ReservedForTransferLine))
                                  : s.ReservedForTransferLine == 0 && (s.ReservedForOrderLine == 0 || g.Any(x => x.Line.Id == s.ReservedForOrderLine))))
                        .Select(s => ToSerial(state, s)).ToList(),
                }).ToList();

        static Serial ToSerial(State state, SerialRow s) => new()
        {
            SerialId = s.Id, SerialNumber = s.Number, imasterid = s.ItemId, invlocationid = s.LocationId, ReserveForOrderId = s.ReservedForOrderLine,
            ReserveForTransferId = s.ReservedForTransferLine, Item = ItemMini(state, s.ItemId), Location = LocationMini(state, s.LocationId),
            Company = new CompanyMini { CompanyId = state.Company.Id }, Warehouse = WarehouseMini(state, state.WarehouseOf(s.LocationId)),
        };

        /// <summary>Picks from an allocation: the allocation and the stock at that location go down, the line's
        /// picked quantity up; picked serials leave the shelf. A transfer order's picked stock travels to its
        /// destination (in transit).</summary>
        static void Pick(State state, int userId, List<OrderLineRow> lines, int lineId, int locationId, string lot, DateTime? expiry, double quantity, List<string> serials, bool transfer, string order)
        {
            if (quantity <= 0)
                return;
            var line = lines.FirstOrDefault(l => l.Id == lineId) ?? throw new ApiError(404, "LINE_NOT_FOUND", $"Line {lineId} is not on {order}", lineId.ToString());
            var item = state.Item(line.ItemId);
            var allocation = line.Allocations.FirstOrDefault(a => a.LocationId == locationId && (string.IsNullOrEmpty(lot) || a.Lot == lot) && a.Quantity - a.Picked > 0)
                ?? throw new ApiError(409, "NOT_ALLOCATED", $"{item?.Sku} has nothing allocated at {state.Location(locationId)?.Name}", item?.Sku);
            if (quantity > allocation.Quantity - allocation.Picked + 1e-9)
                throw new ApiError(409, "OVER_PICK", $"Only {allocation.Quantity - allocation.Picked} of {item?.Sku} are left to pick at {state.Location(locationId)?.Name}", item?.Sku);
            var picked = new List<string>();
            if (item?.Serialized == true)
            {
                foreach (var number in serials ?? new())
                {
                    var serial = state.Serials.FirstOrDefault(s => s.ItemId == line.ItemId && s.Is(number) && s.LocationId == locationId && !s.Picked)
                        ?? throw new ApiError(409, "SERIAL_NOT_AT_LOCATION", $"Serial {number} is not at {state.Location(locationId)?.Name}", number);
                    var reservedElsewhere = transfer
                        ? serial.ReservedForOrderLine != 0 || (serial.ReservedForTransferLine != 0 && serial.ReservedForTransferLine != line.Id)
                        : serial.ReservedForTransferLine != 0 || (serial.ReservedForOrderLine != 0 && serial.ReservedForOrderLine != line.Id);
                    if (reservedElsewhere)
                        throw new ApiError(409, "SERIAL_RESERVED", $"Serial {number} is reserved for another order", number);
                    serial.Picked = true;
                    picked.Add(number);
                }
            }
            var stock = state.StockAt(line.ItemId, locationId, allocation.Lot, allocation.Expiry, true);
            stock.Quantity -= quantity;
            stock.Allocated = Math.Max(0, stock.Allocated - quantity);
            allocation.Picked += quantity;
            line.Picked += quantity;
            if (transfer)
            {
                line.Shipped += quantity;
                if (picked.Count > 0)
                    line.InTransit.AddRange(picked.Select(s => new ShipmentRow { Lot = allocation.Lot, Expiry = allocation.Expiry, Quantity = 1, Serial = s }));
                else
                    line.InTransit.Add(new ShipmentRow { Lot = allocation.Lot, Expiry = allocation.Expiry, Quantity = quantity });
            }
            state.Movements.Add(new MovementRow { Date = DateTime.Now, UserId = userId, ItemId = line.ItemId, FromLocationId = locationId, Quantity = quantity, Reason = "pick " + order });
            state.InventoryChanged();
        }
    }
}
