/*
 * Owns a single static SQLite connection to the offline inventory database, plus a lock object
 * that this class and its subclasses, such as CycleCountDataAccess, take around queries. The
 * connection is opened from a per-company file path built by GetDatabasePath, either by the
 * constructor or by ResetConnection and GetVersion, and CloseConnection clears it. Most query
 * methods read invitems rows for the logged-in user's warehouse, often summing stockquantity per
 * item master, and map them to list or REST types. GetChangesCount and PurgeChanges count and
 * empty the tables of pending changes. CreateSlimDatabase copies the database file and drops
 * several tables from the copy.
 */
using Core.Data;
using Core.Rest;
using SQLite;

namespace Core.Data
{
    public class InventoryDataAccess
    {

        /// <summary>
        /// Guards use of the shared connection; the query methods here and in subclasses lock on it
        /// so their calls do not interleave.
        /// </summary>
        protected static object locker = new object();

        /// <summary>
        /// Static, so one connection serves the whole process; ResetConnection replaces it and
        /// CloseConnection sets it to null.
        /// </summary>
        private static SQLiteConnection _inventoryConn;

        public static SQLiteConnection InventoryConn
        {
            get
            {
                return _inventoryConn;
            }
            set
            {
                _inventoryConn = value;
            }
        }

        /// <summary>
        /// Instances carry no state of their own; constructing one only opens the shared connection
        /// when none is set, and leaves an existing one in place.
        /// </summary>
        public InventoryDataAccess()
        {
            if (InventoryConn == null)
            {
                InventoryConn = new SQLiteConnection(GetDatabasePath());
            }
        }

        public static string GetDatabasePath(bool isSlim = false)
        {
            var sqliteFilename = !isSlim ? "zen_inventory.sqlite" : "zen_inventory_slim.sqlite"; 
            string lastUserCompanyId = App.Settings.lastcompanyid.ToString();

            var deviceDbPath = FileSystem.AppDataDirectory;
            Directory.CreateDirectory(Path.Combine(deviceDbPath, lastUserCompanyId));
            var path = Path.Combine(deviceDbPath, lastUserCompanyId, sqliteFilename);
            return path;
        }

        /// <summary>
        /// sqlite-net's CreateTable leaves an existing table in place, so this can run against a
        /// database that already holds some of these tables.
        /// </summary>
        public static void CreateTables()
        {
            InventoryConn.CreateTable<CustomerOrder>();
            InventoryConn.CreateTable<CustomerOrderItems>();
            InventoryConn.CreateTable<CustomerOrderStatus>();
            InventoryConn.CreateTable<CycleCount>();
            InventoryConn.CreateTable<CycleCountItem>();
            InventoryConn.CreateTable<CycleCountLocation>();
            InventoryConn.CreateTable<InvItem>();
            InventoryConn.CreateTable<ItemMovement>();
            InventoryConn.CreateTable<ItemSerial>();
            InventoryConn.CreateTable<ItemStockChange>();
            InventoryConn.CreateTable<PickedItem>();
            InventoryConn.CreateTable<PurchaseOrderHeader>();
            InventoryConn.CreateTable<PurchaseOrderLine>();
            InventoryConn.CreateTable<ReceivedItem>();
            InventoryConn.CreateTable<ReceivedSerial>();
            InventoryConn.CreateTable<Serial>();
            InventoryConn.CreateTable<ReceivedNoPoItem>();
            InventoryConn.CreateTable<ReceivedNoPoSerial>();
            InventoryConn.CreateTable<Receipt>();
            InventoryConn.CreateTable<SyncItem>();
            
        }

        /// <summary>
        /// Creates only the receipt and no-PO receiving tables, a subset of what CreateTables
        /// makes.
        /// </summary>
        public static void CreateTablesNew()
        {
            InventoryConn.CreateTable<ReceivedNoPoItem>();
            InventoryConn.CreateTable<ReceivedNoPoSerial>();
            InventoryConn.CreateTable<Receipt>();
        }

        public static int GetVersion()
        {

            try
            {
                if (InventoryConn == null)
                {
                    // Opens a connection when none is set, for example after CloseConnection.
                    ResetConnection();
                }

                lock (locker)
                {
                    return InventoryConn.ExecuteScalar<int>("PRAGMA user_version");
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Re-reads the path, so a changed lastcompanyid switches to that company's file. The new
        /// connection is assigned before the old one is closed, so InventoryConn is not left null,
        /// and errors while closing the old one are ignored.
        /// </summary>
        public static void ResetConnection()
        {
            lock (locker)
            {
                var oldConn = InventoryConn;
                InventoryConn = new SQLiteConnection(GetDatabasePath());
                try
                {
                    oldConn?.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// After this, methods that use InventoryConn directly fail until the constructor,
        /// GetVersion or ResetConnection opens a new connection.
        /// </summary>
        public static void CloseConnection()
        {
            if (InventoryConn != null)
            {
                lock (locker)
                {
                    InventoryConn.Close();
                    InventoryConn = null;
                }
            }
        }


        /// <summary>
        /// One query per item master row. Only groups whose summed stock is below par are
        /// returned. When no stock rows exist but par is positive, a synthetic row requests the
        /// full par level.
        /// </summary>
        public static List<InvItem> GetInventoryBelowParLevelForWarhouse(List<ItemMasterWh> itemMasterWhs)
        {

            List<InvItem> invList = new List<InvItem>();

            lock (locker)
            {
                foreach (var item in itemMasterWhs)
                {
                    // Grouping by imasterid merges all of the item's location rows into one:
                    // instock holds the total, while the row's other columns come from one of the
                    // grouped rows.
                    var stockRows = InventoryConn.Query<InvItem>($"select *, sum(stockquantity) as instock from invitems " +
                    $"where whid = {item.warehouseid} and imasterid = {item.imasterid} " +
                    $"group by imasterid");
                    
                    // When stock already equals or exceeds par, nothing is added for that item.
                    if (stockRows.Count > 0 && stockRows[0].instock < item.parlevel)
                    {
                        stockRows[0].parlevel = item.parlevel;
                        // Example: par 10 with 3 in stock gives a request of 7.
                        stockRows[0].requestCount = stockRows[0].parlevel - stockRows[0].instock;
                        invList.Add(stockRows[0]);
                    }
                    else if (stockRows.Count == 0 && item.parlevel > 0)
                    {
                        // Only the listed fields are set; everything else keeps its default.
                        InvItem i = new InvItem()
                        {
                            whid = item.warehouseid,
                            imasterid = item.imasterid,
                            parlevel = item.parlevel,
                            requestCount = item.parlevel,
                            instock = 0
                        };
                        invList.Add(i);
                    }
                }
                return invList;
            }
        }

      

        public static InvItem GetInvItemByItemMasterId(int imasterid)
        {
            InvItem oInvItem = null;
            lock (locker)
            {
                try
                {
                    // The sum is aliased to stockquantity, so it replaces the single-row value.
                    // Only positive rows in the current warehouse are summed. The result is null
                    // when nothing matches and also when the query throws.
                    oInvItem = InventoryConn.Query<InvItem>("select *, sum(stockquantity) as stockquantity from invitems where whid = ? and imasterid = ? " +
                    " and stockquantity > 0 group by imasterid", App.LoggedInUser.whid, imasterid).FirstOrDefault();
                }
                catch (Exception)
                {

                }
            }
            return oInvItem;
        }

        public static int GetInvItemStockQtyForCurrentWarehouseExcludingLocations(int imasterid, List<int> excludeLocationIds)
        {
            lock(locker)
            {
                try
                {
                    // Example: excludeLocationIds [4, 7] produces "invlocationid not in (4, 7)";
                    // the ids and warehouse are written into the SQL text.
                    var q = $"select sum(stockquantity) as stockquantity from invitems where whid = {App.LoggedInUser.whid}" +
                        $" and imasterid = {imasterid} and invlocationid not in ({string.Join(", ", excludeLocationIds)})";

                    return InventoryConn.ExecuteScalar<int>(q);
                }
                catch (Exception)
                {
                    // -1 lets a caller tell a failed query apart from zero stock.
                    return -1;
                }
            }
        }

        /// <summary>
        /// Pages through items 100 at a time in imastersku order: pass the last SKU of the previous
        /// page to get the next page. The query runs on a thread-pool thread through Task.Run and
        /// holds the lock there.
        /// </summary>
        public static async Task<ZenObservableCollection<InvItem>> GetInvItemsForCurrentWarehouse(string lastSku = "", bool includeMissingStock = true)
        {
            ZenObservableCollection<InvItem> invItems = new ZenObservableCollection<InvItem>();

            invItems = await Task.Run(() =>
            {
                lock (locker)
                {
                    var lastskuClause = string.IsNullOrEmpty(lastSku) ? "" : " and imastersku > ?";
                    // HAVING filters after summing, so with includeMissingStock false an item
                    // whose rows total 0 or less is dropped, even if some of its rows are
                    // positive.
                    var includeMissingStockClause = includeMissingStock ? "" : " having sum(stockquantity) > 0";
                    // The parameter list must match the placeholders in order: whid always comes
                    // first, and lastSku is added only when its clause is present.
                    var listparams = new List<object> { App.LoggedInUser.whid };
                    if (!string.IsNullOrEmpty(lastSku))
                    {
                        listparams.Add(lastSku);
                    }
                    return new ZenObservableCollection<InvItem>(InventoryConn.Query<InvItem>($"select *, sum(stockquantity) as stockquantity from invitems where whid = ? {lastskuClause} " +
                        $"group by imasterid {includeMissingStockClause} order by imastersku asc limit 100", listparams.ToArray()));

                }
            });
            return invItems;
        }

        /// <summary>
        /// The id is compared with imasterid. Unlike the HAVING in GetInvItemsForCurrentWarehouse,
        /// the stockquantity &gt; 0 filter here removes rows before they are summed.
        /// </summary>
        public static ZenObservableCollection<InvItem> GetInvItemsForItemMasterUomId(int itemMasterUomId, bool includeMissingStock = true)
        {
            lock (locker)
            {
                var includeMissingStockClause = includeMissingStock ? "" : " and stockquantity > 0";
                return new ZenObservableCollection<InvItem>(InventoryConn.Query<InvItem>("select *, sum(stockquantity) as stockquantity from invitems where whid = ? and imasterid = ? " + includeMissingStockClause +
                    " group by imasterid", App.LoggedInUser.whid, itemMasterUomId));
            }
        }
        
        public static async Task<ZenObservableCollection<InvItem>> GetFilteredInvItems(string text, string lastSku, bool includeMissingStock = true)
        {
            ZenObservableCollection<InvItem> invItems = new ZenObservableCollection<InvItem>();

            invItems = await Task.Run(() =>
            {
                lock (locker)
                {
                    // Numbered placeholders let one bound value be reused: ?2 is tested by every
                    // LIKE, and ?3 is referenced only when lastSku is given, which is also the
                    // only case where a third value is bound.
                    var lastskuClause = string.IsNullOrEmpty(lastSku) ? "" : " and imastersku > ?3";
                    // This filter is appended even when lastSku is empty; it applies to single
                    // rows, not sums.
                    lastskuClause += includeMissingStock ? "" : " and stockquantity > 0";

                    var whClause = "whid = ?1 ";   
                    var fieldsClause = "imastersku LIKE ?2 " +
                        "OR imasterupc LIKE ?2 " +
                        "OR imasteruom LIKE ?2 " +
                        "OR imasterdesc LIKE ?2 " +
                        "OR userfield1 LIKE ?2 " +
                        "OR userfield2 LIKE ?2 " +
                        "OR userfield3 LIKE ?2 " +
                        "OR userfield4 LIKE ?2 " +
                        "OR userfield5 LIKE ?2 " +
                        "OR invlocationid LIKE ?2 " +
                        "OR category LIKE ?2 ";

                    // The OR group is parenthesised so the warehouse condition applies to every
                    // alternative. With select * and no sum, each item master yields one row whose
                    // stockquantity comes from one of its rows, not a total.
                    var q = $"select * from invitems where {whClause} " +
                        $" AND ({fieldsClause}) {lastskuClause} " +
                        $"GROUP BY imasterid " +
                        $"ORDER BY imastersku asc limit 100";

                    // The text is wrapped in % so it matches anywhere in a field; empty text
                    // matches every non-null field.
                    var listparams = new List<object> { App.LoggedInUser.whid, $"%{text}%" };
                    if (!string.IsNullOrEmpty(lastSku))
                    {
                        listparams.Add(lastSku);
                    }
                    
                    var invList = InventoryConn.Query<InvItem>(q, listparams.ToArray());
                    invItems = new ZenObservableCollection<InvItem>(invList);
                    return invItems;
                }
            });
            return invItems;
        }

        /// <summary>
        /// Sums stock across all locations of the given warehouse, not the user's warehouse. It
        /// returns 0 both when no rows exist and when the query throws.
        /// </summary>
        public static double GetInventoryFromWarehouse(int whid, int imasterid)
        {
            lock (locker)
            {
                try
                {
                    var invItem = InventoryConn.Query<InvItem>($"select *, sum(stockquantity) as instock from invitems " +
                    $"where whid = {whid} and imasterid = {imasterid} " +
                    $"group by imasterid").FirstOrDefault();

                    return invItem?.instock ?? 0;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        public static List<InventoryItemLocation> GetInventoryItemLocations(int imasterid)
        {
            List<InventoryItemLocation> il = new List<InventoryItemLocation>();
            lock (locker)
            {
                // Not grouped, so there is one entry per invitems row, including several rows at
                // the same location.
                var invItems = InventoryConn.Query<InvItem>($"select * from invitems where imasterid = {imasterid} " +
                    $"and whid = {App.LoggedInUser.whid}");
                foreach (var item in invItems)
                {
                    var invItemLocation = new InventoryItemLocation();
                    invItemLocation.LocationId = item.invlocationid.ToString();
                    // The quantity is truncated to int.
                    invItemLocation.Quantity = (int)item.stockquantity;
                    // Looks up the location name once per row, inside the lock.
                    invItemLocation.Location = LocationDataAccess.GetInvLocation(item.invlocationid).ilname;
                    invItemLocation.ExpiryDate = item.expirydate;
                    il.Add(invItemLocation);
                }
            }
            // LocationId is a string, so sorting is textual: "10" comes before "9".
            il = il.OrderBy(items => items.LocationId).ToList();
            return il;
        }

        public static List<Rest.InventoryItem> GetInventoryItems()
        {
            List<Rest.InventoryItem> ii = new List<Rest.InventoryItem>();
            lock (locker)
            {
                // Grouping by item, lot, expiry and location merges rows that share all four and
                // sums their stock.
                var invItems = InventoryConn.Query<InvItem>($"select ii.*, sum(ii.stockquantity) as stockquantity " +
                    $"from invitems ii " +
                    $"where ii.whid = {App.LoggedInUser.whid} " +
                    $"group by ii.imasterid, ii.lotnumber, expirydate, ii.invlocationid");
                foreach (var item in invItems)
                {
                    var invItem = new Rest.InventoryItem();
                    // Issues one item-master lookup per grouped row while the lock is held.
                    ItemMaster itemMaster = ItemMasterDataAccess.GetItemMasterById(item.imasterid);
                    invItem.IMasterId = item.imasterid;
                    invItem.SKU = itemMaster.imastersku;
                    invItem.Description = itemMaster.imasterdesc;
                    invItem.Category = itemMaster.imastercategory;
                    invItem.UOM = item.deliveryuom;
                    invItem.Userfield1 = itemMaster.userfield1;
                    invItem.Userfield2 = itemMaster.userfield2;
                    invItem.Userfield3 = itemMaster.userfield3;
                    invItem.Userfield4 = itemMaster.userfield4;
                    invItem.Userfield5 = itemMaster.userfield5;
                    invItem.LocationId = item.invlocationid;
                    invItem.TargetLocationId = item.targetlocationid;
                    invItem.InStock = item.stockquantity;
                    invItem.ExpirationDate = item.expirydate;
                    invItem.LotNumber = item.lotnumber;
                    invItem.UPC = itemMaster.imasterupc;
                    invItem.ItemMaster = itemMaster;

                    ii.Add(invItem);
                }
            }
            // Sorted by SKU after the lock is released.
            ii = ii.OrderBy(items => items.SKU).ToList();
            return ii;
        }

        public static InvItem GetInvItemByInvItemId(int invItemId)
        {
            InvItem oInvItem = null;
            lock (locker)
            {
                try
                {
                    // First throws when no row matches; the catch leaves the result null.
                    oInvItem = InventoryConn.Query<InvItem>($"select * from invitems where invitemid = {invItemId}").First();
                }
                catch (Exception)
                {

                }
            }
            return oInvItem;
        }

        public static List<InventoryStockAdjustItem> GetSplitLocationInvItems(int imasterid = 0)
        {
            List<InventoryStockAdjustItem> il = new List<InventoryStockAdjustItem>();
            lock (locker)
            {
                // imasterid 0 (the default) drops the item filter and returns every item in the
                // warehouse.
                var imasteridClause = imasterid > 0 ? $"ii.imasterid = {imasterid} and " : "";
               

                // Each unpicked, unshipped row not in limbo or leaked stays separate, and its own
                // stockquantity is the expected count.
                var query = $"select ii.*, ii.stockquantity as instock, ii.expirydate as expirydate " +
                            $"from invitems ii " +
                            $"where {imasteridClause} ii.whid = {App.LoggedInUser.whid} " +
                            $"and ii.picked = 0 and ii.shipped = 0 and ii.limbo = 0 and ii.leaked = 0";
                
                var invItems = InventoryConn.Query<InvItem>(query);

                // Only serials that are not reserved, not in limbo and not damaged can be
                // assigned.
                var ss = InventoryConn.Query<Serial>($"select * from serials s where " +
                             (imasterid > 0 ? $"s.imasterid = {imasterid} and " : "") +
                             "s.reserved = 0 and s.limbo = 0 and s.damaged = 0");

                // Build lookup: "{imasterid}_{locationId}" -> Queue<Serial>
                var serialLookup = ss.GroupBy(s => $"{s.imasterid}_{s.invlocationid}")
                             .ToDictionary(g => g.Key, g => new Queue<Serial>(g.OrderBy(x => x.serialno)));


                foreach (var item in invItems)
                {
                    ItemMaster itemMaster = ItemMasterDataAccess.GetItemMasterById(item.imasterid);
                    if (itemMaster.serialized == 1)
                    {

                        // A serialized row becomes one entry per unit, each with Expected 1.
                        // Example: instock 3 gives three entries. Zero or negative stock still
                        // gives one entry because of Math.Max.
                        var stockQty = Math.Max(1, item.instock);
                        for (int i = 0; i < stockQty; i++)
                        {
                            var key = $"{item.imasterid}_{item.invlocationid}";
                            Serial serial = null;
                            // Once the queue for this item and location runs out, the remaining
                            // entries get Serialized false and an empty SerialNo.
                            if (serialLookup.TryGetValue(key, out var serialQueue) && serialQueue.Count > 0)
                            {
                                serial = serialQueue.Dequeue();
                            }


                            il.Add(new InventoryStockAdjustItem
                            {
                                IMasterId = item.imasterid,
                                LocationId = item.invlocationid.ToString(),
                                Location = LocationDataAccess.GetInvLocation(item.invlocationid).ilname,
                                Expected = 1,
                                LotNumber = (itemMaster.tracklot == 1 ? item.lotnumber : ""),
                                ExpiryDate = (itemMaster.perishable == 1 ? item.expirydate : DateTime.MinValue),
                                Serialized = serial != null,
                                SerialNo = serial?.serialno ?? "",
                                ClientId = itemMaster.clientid.ToString(),
                                ClientName = "",
                                OfflineInvItemId = item.offlineinvitemid
                            });
                        }
                    }
                    else
                    {
                        // A non-serialized row gives a single entry whose expected count is
                        // instock truncated to int.
                        il.Add(new InventoryStockAdjustItem
                        {
                            IMasterId = item.imasterid,
                            LocationId = item.invlocationid.ToString(),
                            Location = LocationDataAccess.GetInvLocation(item.invlocationid).ilname,
                            Expected = (int)item.instock,
                            LotNumber = (itemMaster.tracklot == 1 ? item.lotnumber : ""),
                            ExpiryDate = (itemMaster.perishable == 1 ? item.expirydate : DateTime.MinValue),
                            Serialized = false,
                            SerialNo = "",
                            ClientId = itemMaster.clientid.ToString(),
                            ClientName = "",
                            OfflineInvItemId = item.offlineinvitemid
                        });
                    }
                }
            }
            return il;
        }

        public static InvItem GetInvItemByLocationItemMaster(int locationId,int imasterid, string lotnumber,DateTime? expirationDate)
        {
            lock (locker)
            {
                try
                {
                    // Expiry is bound as a DateTime, so it is compared as the connection stores
                    // dates (ticks); a null date is matched as DateTime.MinValue, and a null lot
                    // as an empty string.
                    var expiry = expirationDate ?? DateTime.MinValue;
                    string query =
                        "select * from invitems where whid = ? and invlocationid = ? and imasterid = ? and lotnumber = ? and expirydate = ?";

                    // Returns the first match; no match, or an exception, gives null.
                    return InventoryConn.Query<InvItem>(
                            query,
                            App.LoggedInUser.whid,
                            locationId,
                            imasterid,
                            lotnumber ?? "",
                            expiry)
                        .FirstOrDefault();
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Sets an absolute quantity rather than adding a change, and updates every row carrying
        /// that offlineinvitemid.
        /// </summary>
        public static void UpdateInvItem(int offlineinvitemid, int stockquantity)
        {
            lock (locker)
            {
                InventoryConn.Execute("update invitems set stockquantity = ? where offlineinvitemid = ?", stockquantity, offlineinvitemid);
            }
        }

        public static int InsertNewInvItem(InvItem item)
        {
            lock (locker)
            {
                try
                {
                    // Values are bound in the order the columns are listed, so any change to one
                    // list must be made to the other.
                    var q = $"insert into invitems " +
                        $"(whid, imasterid, deliveredquantity, datedelivered, expirydate, putaway, " +
                        $"accepted, stockquantity, invlocationid, targetlocationid, purchasedprice, lotnumber, picked, pickedbyuserid, datelost, imastersku, imasterdesc) " +
                        $"values(?, ?, ?, ?, ?, ?, ?, " +
                        $"?, ?, ?, ?, ?, ?, ?, ?, ?, ?" +
                        $")";
                    // Expiry is bound as a DateTime, as the lookup compares it; other dates are
                    // bound as their default string forms and datelost is always
                    // DateTime.MinValue. Columns not listed take their table defaults.
                    InventoryConn.Query<InvItem>(q, item.whid, item.imasterid, item.deliveredquantity, $"{item.datedelivered}", item.expirydate, item.putaway, item.accepted,
                        item.stockquantity, item.invlocationid, item.targetlocationid, item.purchasedprice, item.lotnumber ?? "", item.picked, item.pickedbyuserid, $"{DateTime.MinValue}", item.imastersku ?? "", item.imasterdesc ?? "");
                    // Reads the id of the row with the highest rowid, which is normally the row
                    // just inserted; the lock keeps other locked calls from inserting in between.
                    var lastRow = InventoryConn.Query<InvItem>("select offlineinvitemid from invitems order by rowid desc limit 1");
                    return lastRow.First().offlineinvitemid;
                }
                catch (Exception)
                {

                }
                // 0 is returned when the insert or the read-back throws.
                return 0;
            }
        }

        /// <summary>
        /// Adds up the row counts of the nine pending-change tables. If one count throws, the
        /// totals already added are kept and the remaining tables are skipped, so the result can be
        /// partial.
        /// </summary>
        public static int GetChangesCount()
        {
            lock (locker)
            {
                int count = 0;
                try
                {
                    count += InventoryConn.ExecuteScalar<int>("select count(*) from syncitem");
                    count += InventoryConn.ExecuteScalar<int>("select count(*) from itemmovement");
                    count += InventoryConn.ExecuteScalar<int>("select count(*) from pickeditem");
                    count += InventoryConn.ExecuteScalar<int>("select count(*) from itemstockchanges");
                    count += InventoryConn.ExecuteScalar<int>("select count(*) from receiveditem");
                    count += InventoryConn.ExecuteScalar<int>("select count(*) from receivedserial");
                    count += InventoryConn.ExecuteScalar<int>("select count(*) from receipt");
                    count += InventoryConn.ExecuteScalar<int>("select count(*) from receivednopoitem");
                    count += InventoryConn.ExecuteScalar<int>("select count(*) from receivednoposerial");
                }
                catch (Exception)
                {

                }
                return count;
            }
        }

        /// <summary>
        /// Empties the same nine tables that GetChangesCount counts. The deletes run one by one, so
        /// if one throws, the exception propagates after the earlier tables have already been
        /// emptied.
        /// </summary>
        public static void PurgeChanges()
        {
            lock (locker)
            {
                InventoryConn.Execute("delete from syncitem");
                InventoryConn.Execute("delete from itemmovement");
                InventoryConn.Execute("delete from pickeditem");
                InventoryConn.Execute("delete from itemstockchanges");
                InventoryConn.Execute("delete from receiveditem");
                InventoryConn.Execute("delete from receivedserial");
                InventoryConn.Execute("delete from receipt");
                InventoryConn.Execute("delete from receivednopoitem");
                InventoryConn.Execute("delete from receivednoposerial");
            }
        }

        /// <summary>
        /// First copies the whole database file byte for byte, then opens the copy on its own
        /// connection, drops the listed tables and vacuums. The copy is made without taking the
        /// lock.
        /// </summary>
        public static void CreateSlimDatabase()
        {
            // Step 1: clone entire existing database file

            var slimDb = GetDatabasePath(true);
            FileStream source = new FileStream(GetDatabasePath(false), FileMode.Open, FileAccess.Read);
            FileStream target = new FileStream(slimDb, FileMode.OpenOrCreate, FileAccess.Write);
            ReadWriteStream(source, target);

            // Step 2: Remove tables from database          

            var conn = new SQLiteConnection(slimDb);
            // Each drop is tried separately so a missing table does not stop the rest; only the
            // last SQLiteException is kept and reported.
            SQLiteException sqlex = null;

            try
            {
                conn.Execute("drop table customerorder");
            }
            catch (SQLiteException ex)
            {
                sqlex = ex;
            }
            try
            {

                conn.Execute("drop table customerorderitems");
            }
            catch (SQLiteException ex)
            {
                sqlex = ex;
            }
            try
            {
                conn.Execute("drop table customerorderstatus");
            }
            catch (SQLiteException ex)
            {
                sqlex = ex;
            }
            try
            {
                conn.Execute("drop table invitems");
            }
            catch (SQLiteException ex)
            {
                sqlex = ex;
            }
            try
            {
                conn.Execute("drop table itemserial");
            }
            catch (SQLiteException ex)
            {
                sqlex = ex;
            }
            try
            {
                conn.Execute("drop table poheader");
            }
            catch (SQLiteException ex)
            {
                sqlex = ex;
            }
            try
            {
                conn.Execute("drop table poline");
            }
            catch (SQLiteException ex)
            {
                sqlex = ex;
            }

            //vacuum
            try
            {
                // VACUUM rebuilds the file, so the space freed by the dropped tables is released
                // and the file gets smaller.
                conn.Execute("vacuum");
            }
            catch (SQLiteException ex)
            {
                sqlex = ex;
            }
            if (sqlex != null)
            {
                App.ReportException(sqlex);
            }
            conn.Close();            
        }

        /// <summary>
        /// Copies in 1 KB chunks until Read returns 0. Both streams are then closed, so the caller
        /// cannot use them afterwards.
        /// </summary>
        private static void ReadWriteStream(Stream read, Stream write)
        {
            var bufferSize = 1024;
            var readBuffer = new byte[bufferSize];
            var bytesRead = read.Read(readBuffer, 0, bufferSize);

            while (bytesRead > 0)
            {
                write.Write(readBuffer, 0, bytesRead);

                bytesRead = read.Read(readBuffer, 0, bufferSize);
            }

            read.Close();
            write.Close();
        }
    }
}
