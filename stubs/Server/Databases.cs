// Stand-in for the company's web service: builds the three device databases (reference, core,
// inventory) from its state with the app's own table classes, gzipped, with a version
// (PRAGMA user_version) and an MD5, and reads the receipts out of an uploaded inventory database.
using System.IO.Compression;
using System.Security.Cryptography;
using Core.Data;
using Core.Rest.RequestModels;
using SQLite;
using RestCycleCount = Core.Rest.CycleCount;
using RestCycleCountLocation = Core.Rest.CycleCountLocation;

namespace Server
{
    public class Databases
    {
        readonly State state;
        readonly string folder;
        readonly Dictionary<string, (int Version, string File, string Md5)> built = new();

        public Databases(State state, string folder)
        {
            this.state = state;
            this.folder = Directory.CreateDirectory(folder).FullName;
        }

        public string FilePath(string name) => Path.Combine(folder, Path.GetFileName(name));

        /// <summary>The gzipped file of a database at its current version: (version, file name, MD5 of the gzip bytes).</summary>
        public (int Version, string File, string Md5) Get(string kind)
        {
            lock (state.Lock)
            {
                var version = kind switch { "reference" => state.ReferenceVersion, "core" => state.CoreVersion, _ => state.InventoryVersion };
                if (built.TryGetValue(kind, out var current) && current.Version == version)
                    return current;
                var sqlite = Path.Combine(folder, $"zen_{kind}_{version}_{Guid.NewGuid():N}.sqlite");
                using (var conn = new SQLiteConnection(sqlite, true))
                {
                    switch (kind)
                    {
                        case "reference": BuildReference(conn); break;
                        case "core": BuildCore(conn); break;
                        default: BuildInventory(conn); break;
                    }
                    conn.Execute($"PRAGMA user_version = {version}");
                }
                var gz = sqlite + ".gz";
                using (var input = File.OpenRead(sqlite))
                using (var output = new GZipStream(File.Create(gz), CompressionLevel.Optimal))
                    input.CopyTo(output);
                File.Delete(sqlite);
                var md5 = Convert.ToHexString(MD5.HashData(File.ReadAllBytes(gz))).ToLowerInvariant();
                return built[kind] = (version, Path.GetFileName(gz), md5);
            }
        }

        void BuildReference(SQLiteConnection conn)
        {
            conn.CreateTable<ItemMaster>();
            conn.CreateTable<ItemMasterUom>();
            conn.CreateTable<Core.ItemMasterWh>();
            conn.CreateTable<UserRestrictCategories>();
            conn.InsertAll(state.Items.Select(i => new ItemMaster
            {
                imasterid = i.Id, imastersku = i.Sku, imasterupc = i.Upc, imasterdesc = i.Description, imasteruom = i.Uom,
                imastercategory = state.Categories.FirstOrDefault(c => c.Id == i.CategoryId)?.Name, categoryid = i.CategoryId,
                imasterprice = (decimal)i.Price, imasterimage = i.Image, imasterkit = i.Kit ? 1 : 0, noninventory = i.NonInventory ? 1 : 0,
                active = i.Active ? 1 : 0, serialized = i.Serialized ? 1 : 0, tracklot = i.Lot ? 1 : 0, perishable = i.Perishable ? 1 : 0,
                userfield1 = i.Userfield1,
            }));
            conn.InsertAll(state.ItemUoms.Select(u => new ItemMasterUom { imuomid = u.Id, imasterid = u.ItemId, uomid = u.UomId, quantity = (int)u.Quantity, barcode = u.Barcode }));
            conn.InsertAll(state.ItemWarehouses.Select(w =>
            {
                var item = state.Item(w.ItemId);
                var inStock = state.OnHand(w.ItemId, w.WarehouseId);
                return new Core.ItemMasterWh
                {
                    imasterwhid = w.Id, imasterid = w.ItemId, warehouseid = w.WarehouseId, reorderlvl = w.ReorderLevel, parlevel = w.ParLevel,
                    defaultloc = state.Location(w.DefaultLocationId)?.Name, imasterwhilid = w.DefaultLocationId, instock = (int)inStock,
                    requestqty = (int)Math.Max(w.ParLevel - inStock, 0), availableqty = (int)inStock, imasterimage = item?.Image,
                    imastersku = item?.Sku, imasterdesc = item?.Description,
                };
            }));
            conn.InsertAll(state.Users.SelectMany(u => u.AllowedCategories.Select(c => new UserRestrictCategories { userid = u.Id, categoryid = c })));
        }

        void BuildCore(SQLiteConnection conn)
        {
            conn.CreateTable<User>();
            conn.CreateTable<Roles>();
            conn.CreateTable<UserRestrictWarehouses>();
            conn.CreateTable<UserRestrictSuppliers>();
            conn.CreateTable<Warehouse>();
            conn.CreateTable<InvLocation>();
            conn.CreateTable<Supplier>();
            conn.CreateTable<UnitOfMeasurement>();
            conn.InsertAll(state.Users.Select(u => new User
            {
                userid = u.Id, userloginname = u.Login, username = u.Name, useravatar = u.Avatar,
                userpasswordhash = Convert.ToHexString(SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(u.Password ?? ""))).ToLowerInvariant(),
                securekey = u.SecureKey, mobiletoken = u.MobileToken, whid = u.WarehouseId, clientid = u.ClientId,
                restrictwarehouses = u.RestrictWarehouses, restrictcategories = u.RestrictCategories, restrictsuppliers = u.RestrictSuppliers,
                specifyputaway = u.SpecifyPutaway ? 1 : 0,
            }));
            conn.InsertAll(state.Users.SelectMany(u => u.Roles.Select(r => new Roles { userid = u.Id, rolecode = r })));
            conn.InsertAll(state.Users.SelectMany(u => u.AllowedWarehouses.Select(w => new UserRestrictWarehouses { userid = u.Id, whid = w })));
            conn.InsertAll(state.Users.SelectMany(u => u.AllowedSuppliers.Select(s => new UserRestrictSuppliers { userid = u.Id, supplierid = s })));
            conn.InsertAll(state.Warehouses.Select(w => new Warehouse { whid = w.Id, whname = w.Name }));
            conn.InsertAll(state.Locations.Select(l => new InvLocation
            {
                ilid = l.Id, whid = l.WarehouseId, ilparentid = l.ParentId, ilname = l.Name, ildescription = l.Description,
                ildefault = l.IsDefault ? 1 : 0, ilgoodsin = l.GoodsIn ? 1 : 0,
            }));
            conn.InsertAll(state.Suppliers.Select(s => new Supplier { supplierid = s.Id, suppliername = s.Name }));
            conn.InsertAll(state.Uoms.Select(u => new UnitOfMeasurement { uomid = u.Id, uomname = u.Name, defaultqty = 1 }));
        }

        void BuildInventory(SQLiteConnection conn)
        {
            conn.CreateTable<Core.Rest.CustomerOrder>();
            conn.CreateTable<CustomerOrderItems>();
            conn.CreateTable<CustomerOrderStatus>();
            conn.CreateTable<RestCycleCount>();
            conn.CreateTable<CycleCountItem>();
            conn.CreateTable<RestCycleCountLocation>();
            conn.CreateTable<InvItem>();
            conn.CreateTable<ItemMovement>();
            conn.CreateTable<ItemSerial>();
            conn.CreateTable<ItemStockChange>();
            conn.CreateTable<PickedItem>();
            conn.CreateTable<PurchaseOrderHeader>();
            conn.CreateTable<PurchaseOrderLine>();
            conn.CreateTable<ReceivedItem>();
            conn.CreateTable<ReceivedSerial>();
            conn.CreateTable<Serial>();
            conn.CreateTable<ReceivedNoPoItem>();
            conn.CreateTable<ReceivedNoPoSerial>();
            conn.CreateTable<Receipt>();
            conn.CreateTable<SyncItem>();
            conn.Execute("create table if not exists cyclecountlocationhistory (invlocid integer, lastcompleted bigint, active integer)");

            // Records whose stock ran out stay, as in the real database: the app's show-zero-stock list reads them.
            conn.InsertAll(state.Stock.Select(s =>
            {
                var item = state.Item(s.ItemId);
                return new InvItem
                {
                    invitemid = s.Id, whid = state.WarehouseOf(s.LocationId), imasterid = s.ItemId, imastersku = item?.Sku, imasterdesc = item?.Description,
                    imasterupc = item?.Upc, imasteruom = item?.Uom, category = state.Categories.FirstOrDefault(c => c.Id == item?.CategoryId)?.Name,
                    userfield1 = item?.Userfield1, stockquantity = s.Quantity, invlocationid = s.LocationId, lotnumber = s.Lot ?? "",
                    expirydate = s.Expiry ?? DateTime.MinValue, putaway = 1, accepted = 1,
                };
            }));
            conn.InsertAll(state.Serials.Where(s => !s.Picked).Select(s => new Serial
            {
                SerialId = s.Id, serialno = s.Number, imasterid = s.ItemId, invlocationid = s.LocationId, damaged = s.Damaged ? 1 : 0,
                ReserveForOrderId = s.ReservedForOrderLine, ReserveForTransferId = s.ReservedForTransferLine,
                reserved = s.ReservedForOrderLine != 0 || s.ReservedForTransferLine != 0 ? 1 : 0,
            }));
            foreach (var po in state.PurchaseOrders.Where(p => !p.Closed))
            {
                conn.Insert(new PurchaseOrderHeader
                {
                    pohid = po.Id, pohaltid = po.Number, whid = po.WarehouseId, pohrequiredby = po.RequiredBy, pohsupplierid = po.SupplierId,
                    suppliername = state.Suppliers.FirstOrDefault(s => s.Id == po.SupplierId)?.Name, pohcreateddate = po.RequiredBy.AddDays(-7),
                });
                conn.InsertAll(po.Lines.Select(l => new PurchaseOrderLine
                {
                    polid = l.Id, pohid = po.Id, polimasterid = l.ItemId, poldesc = state.Item(l.ItemId)?.Description, poluom = state.Item(l.ItemId)?.Uom,
                    polqty = l.Quantity, delivered = l.Received, polunitcost = (decimal)l.UnitCost, locationid = l.LocationId,
                }));
            }
            foreach (var count in state.CycleCounts.Where(c => !c.Completed))
            {
                conn.Insert(new RestCycleCount { ccid = count.Id, whid = count.WarehouseId, userid = count.CreatedBy, claimerid = count.ClaimerId, datestarted = count.DateStarted });
                conn.InsertAll(count.Locations.Select(l => new RestCycleCountLocation { ccid = count.Id, invlocid = l.LocationId, active = true }));
            }
            foreach (var last in state.CycleCounts.SelectMany(c => c.Locations).Where(l => l.CompletedDate != null).GroupBy(l => l.LocationId))
                conn.Execute("insert into cyclecountlocationhistory (invlocid, lastcompleted, active) values (?, ?, 1)", last.Key, last.Max(l => l.CompletedDate.Value).Ticks);
        }

        /// <summary>What an uploaded inventory database holds to be applied: its receipts.</summary>
        public static (List<Receipt> Receipts, List<ReceivedItem> Items, List<ReceivedSerial> Serials, List<ReceivedNoPoItem> NoPoItems, List<ReceivedNoPoSerial> NoPoSerials) ReadUpload(string sqlite)
        {
            using var conn = new SQLiteConnection(sqlite, true);
            List<T> Rows<T>() where T : new()
            {
                try { return conn.Table<T>().ToList(); }
                catch (SQLiteException) { return new List<T>(); }
            }
            return (Rows<Receipt>(), Rows<ReceivedItem>(), Rows<ReceivedSerial>(), Rows<ReceivedNoPoItem>(), Rows<ReceivedNoPoSerial>());
        }
    }
}
