// Stand-in for the company's web service: its state, held in memory and seeded from a JSON file.
using Newtonsoft.Json;

namespace Server
{
    public class Company { public int Id; public string Name; }
    public class WarehouseRow { public int Id; public string Name; }
    public class LocationRow { public int Id; public int WarehouseId; public int ParentId; public string Name; public string Description; public bool GoodsIn; public bool IsDefault; }
    public class CategoryRow { public int Id; public string Name; }
    public class UomRow { public int Id; public string Name; }
    public class SupplierRow { public int Id; public string Name; }

    public class UserRow
    {
        public int Id; public string Login; public string Name; public string Password; public string SecureKey; public string MobileToken;
        public int WarehouseId; public int ClientId; public string Avatar; public bool SpecifyPutaway;
        public List<string> Roles = new();
        public List<int> AllowedWarehouses = new(); public List<int> AllowedCategories = new(); public List<int> AllowedSuppliers = new();
        public bool RestrictWarehouses => AllowedWarehouses.Count > 0;
        public bool RestrictCategories => AllowedCategories.Count > 0;
        public bool RestrictSuppliers => AllowedSuppliers.Count > 0;
    }

    public class ItemRow
    {
        public int Id; public string Sku; public string Upc; public string Description; public string Uom = "EA"; public int CategoryId;
        public bool Serialized; public bool Lot; public bool Perishable; public bool Kit; public bool NonInventory; public bool Active = true;
        public double Price; public string Image; public string Userfield1;
    }

    public class ItemUomRow { public int Id; public int ItemId; public int UomId; public double Quantity; public string Barcode; }
    public class ItemWarehouseRow { public int Id; public int ItemId; public int WarehouseId; public double ParLevel; public double ReorderLevel; public int DefaultLocationId; }

    /// <summary>Stock of one item at one location, for one lot and expiry.</summary>
    public class StockRow { public int Id; public int ItemId; public int LocationId; public string Lot = ""; public DateTime? Expiry; public double Quantity; public double Allocated; }

    public class SerialRow { public int Id; public int ItemId; public int LocationId; public string Number; public int ReservedForOrderLine; public int ReservedForTransferLine; public bool Picked; public bool Damaged;
        /// <summary>Serial numbers match as the app matches them, ignoring case.</summary>
        public bool Is(string number) => string.Equals(Number, number, StringComparison.OrdinalIgnoreCase); }

    public class PurchaseOrderRow
    {
        public int Id; public string Number; public int WarehouseId; public int SupplierId; public DateTime RequiredBy; public bool Closed;
        public List<PurchaseLineRow> Lines = new();
    }

    public class PurchaseLineRow { public int Id; public int ItemId; public double Quantity; public double Received; public double UnitCost; public int LocationId; }

    /// <summary>Stock set aside at one location (lot, expiry) for an order line.</summary>
    public class AllocationRow { public int Id; public int LocationId; public string Lot = ""; public DateTime? Expiry; public double Quantity; public double Picked; }

    public class OrderLineRow
    {
        public int Id; public int ItemId; public double Quantity; public double Picked; public double Received; public double Shipped; public double Price;
        public List<AllocationRow> Allocations = new();
        /// <summary>Transfer orders: what was picked (shipped) and not yet received, with its lot, expiry and serials.</summary>
        public List<ShipmentRow> InTransit = new();
    }

    public class ShipmentRow { public string Lot = ""; public DateTime? Expiry; public double Quantity; public string Serial; }

    public class CustomerOrderRow
    {
        public int Id; public string Number; public string Customer; public int WarehouseId; public DateTime OrderedDate; public int ClaimerId;
        public List<OrderLineRow> Lines = new();
    }

    public class TransferOrderRow
    {
        public int Id; public int OriginId; public int DestinationId; public DateTime? RequiredBy; public DateTime CreatedDate; public int CreatedBy;
        public string Notes = ""; public int ClaimerId; public int Shipped; public bool Completed; public bool Cancelled; public int CancelledBy; public DateTime? CancelledDate;
        public List<OrderLineRow> Lines = new();
    }

    public class CycleCountRow
    {
        public int Id; public int WarehouseId; public int CreatedBy; public int ClaimerId; public DateTime DateStarted; public string NotifyEmail;
        public bool Completed; public DateTime? CompletedDate; public int CompletedBy; public double Accuracy;
        public List<CycleCountLocationRow> Locations = new();
    }

    public class CycleCountLocationRow
    {
        public int Id; public int LocationId; public bool Completed; public DateTime? CompletedDate;
        public List<CountLineRow> Expected = new();
        public List<CountLineRow> Results = new();
    }

    public class CountLineRow { public int ItemId; public string Lot = ""; public DateTime? Expiry; public string Serial = ""; public double Expected; public double Found; public double Damaged; public bool Unexpected; }

    public class MovementRow { public DateTime Date; public int UserId; public int ItemId; public int FromLocationId; public int ToLocationId; public double Quantity; public string Reason; }

    public class Session { public string Id; public int UserId; public DateTime Created; }

    /// <summary>Everything the web service knows. One lock guards it; every change bumps the versions of
    /// the device databases that show it.</summary>
    public class State
    {
        public Company Company = new() { Id = 1, Name = "Company" };
        public List<WarehouseRow> Warehouses = new();
        public List<LocationRow> Locations = new();
        public List<CategoryRow> Categories = new();
        public List<UomRow> Uoms = new();
        public List<SupplierRow> Suppliers = new();
        public List<UserRow> Users = new();
        public List<ItemRow> Items = new();
        public List<ItemUomRow> ItemUoms = new();
        public List<ItemWarehouseRow> ItemWarehouses = new();
        public List<StockRow> Stock = new();
        public List<SerialRow> Serials = new();
        public List<PurchaseOrderRow> PurchaseOrders = new();
        public List<CustomerOrderRow> CustomerOrders = new();
        public List<TransferOrderRow> TransferOrders = new();
        public List<CycleCountRow> CycleCounts = new();
        public List<MovementRow> Movements = new();
        public List<Session> Sessions = new();
        public HashSet<string> ProcessedUploads = new();
        public int ReferenceVersion = 1, CoreVersion = 1, InventoryVersion = 1;
        int nextId = 100000;

        [JsonIgnore] public readonly object Lock = new();

        public static State Load(string path) => JsonConvert.DeserializeObject<State>(File.ReadAllText(path));

        public int NewId() => ++nextId;

        public void InventoryChanged() { InventoryVersion++; ReferenceVersion++; }

        public UserRow User(int id) => Users.FirstOrDefault(u => u.Id == id);
        public ItemRow Item(int id) => Items.FirstOrDefault(i => i.Id == id);
        public LocationRow Location(int id) => Locations.FirstOrDefault(l => l.Id == id);
        public WarehouseRow Warehouse(int id) => Warehouses.FirstOrDefault(w => w.Id == id);
        public int WarehouseOf(int locationId) => Location(locationId)?.WarehouseId ?? 0;

        public double OnHand(int itemId, int warehouseId) =>
            Stock.Where(s => s.ItemId == itemId && WarehouseOf(s.LocationId) == warehouseId).Sum(s => s.Quantity);

        public StockRow StockAt(int itemId, int locationId, string lot, DateTime? expiry, bool create)
        {
            lot ??= "";
            var row = Stock.FirstOrDefault(s => s.ItemId == itemId && s.LocationId == locationId && (s.Lot ?? "") == lot && SameDay(s.Expiry, expiry));
            if (row == null && create)
            {
                row = new StockRow { Id = NewId(), ItemId = itemId, LocationId = locationId, Lot = lot, Expiry = expiry };
                Stock.Add(row);
            }
            return row;
        }

        public static bool SameDay(DateTime? a, DateTime? b) => (a?.Date ?? DateTime.MinValue) == (b?.Date ?? DateTime.MinValue);

        /// <summary>Moves a quantity of stock (or the given serials) from one location to another.</summary>
        public void Move(int userId, int itemId, int from, int to, string lot, DateTime? expiry, double quantity, IEnumerable<string> serials, string reason)
        {
            var item = Item(itemId) ?? throw new ApiError(404, "ITEM_NOT_FOUND", $"Item {itemId} not found", itemId.ToString());
            var serialList = serials?.Where(s => !string.IsNullOrWhiteSpace(s)).ToList() ?? new List<string>();
            if (item.Serialized && serialList.Count > 0)
            {
                foreach (var number in serialList)
                {
                    var serial = Serials.FirstOrDefault(s => s.ItemId == itemId && s.Is(number) && s.LocationId == from && !s.Picked)
                        ?? throw new ApiError(409, "SERIAL_NOT_AT_LOCATION", $"Serial {number} is not at {Location(from)?.Name}", number);
                    serial.LocationId = to;
                }
                quantity = serialList.Count;
            }
            var source = StockAt(itemId, from, lot, expiry, false);
            if (source == null || source.Quantity - source.Allocated < quantity - 1e-9)
                throw new ApiError(409, "NOT_ENOUGH_STOCK", $"Only {(source == null ? 0 : source.Quantity - source.Allocated)} of {item.Sku} can be moved from {Location(from)?.Name}", item.Sku);
            source.Quantity -= quantity;
            StockAt(itemId, to, lot, expiry, true).Quantity += quantity;
            Movements.Add(new MovementRow { Date = DateTime.Now, UserId = userId, ItemId = itemId, FromLocationId = from, ToLocationId = to, Quantity = quantity, Reason = reason });
            InventoryChanged();
        }

        /// <summary>Adds received stock (and serials) at a location.</summary>
        public void Receive(int userId, int itemId, int locationId, string lot, DateTime? expiry, double quantity, IEnumerable<string> serials, string reason)
        {
            StockAt(itemId, locationId, lot, expiry, true).Quantity += quantity;
            foreach (var number in serials ?? Enumerable.Empty<string>())
            {
                if (string.IsNullOrWhiteSpace(number))
                    continue;
                var serial = Serials.FirstOrDefault(s => s.ItemId == itemId && s.Is(number));
                if (serial == null)
                    Serials.Add(serial = new SerialRow { Id = NewId(), ItemId = itemId, Number = number });
                serial.LocationId = locationId;
                serial.Picked = false;
                serial.ReservedForOrderLine = serial.ReservedForTransferLine = 0;
            }
            Movements.Add(new MovementRow { Date = DateTime.Now, UserId = userId, ItemId = itemId, ToLocationId = locationId, Quantity = quantity, Reason = reason });
            InventoryChanged();
        }

        /// <summary>Sets the stock of an item at a location (lot, expiry) to a counted quantity.</summary>
        public void SetStock(int userId, int itemId, int locationId, string lot, DateTime? expiry, double quantity, string reason)
        {
            var row = StockAt(itemId, locationId, lot, expiry, true);
            Movements.Add(new MovementRow { Date = DateTime.Now, UserId = userId, ItemId = itemId, ToLocationId = locationId, Quantity = quantity - row.Quantity, Reason = reason });
            row.Quantity = quantity;
            InventoryChanged();
        }

        public bool InOpenCycleCount(int locationId) =>
            CycleCounts.Any(c => !c.Completed && c.Locations.Any(l => l.LocationId == locationId && !l.Completed));
    }

    /// <summary>An error answered as JSON {"code","message","parameter"} with its HTTP status.</summary>
    public class ApiError : Exception
    {
        public ApiError(int status, string code, string message, string parameter = null) : base(message)
        {
            Status = status;
            Code = code;
            Parameter = parameter;
        }

        public int Status { get; }
        public string Code { get; }
        public string Parameter { get; }
    }
}
