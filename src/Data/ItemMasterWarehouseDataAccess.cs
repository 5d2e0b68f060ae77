/*
 * Reads and updates per-warehouse item rows in the itemmasterwh table of the reference database,
 * joined to itemmaster for SKU, description and image. Every method runs its query inside the lock
 * on the shared locker and uses the static ReferenceConn, both inherited from ReferenceDataAccess,
 * so that connection must be open first. Transfer-order queries join the destination warehouse's
 * rows to an origin-warehouse subquery that supplies availableqty. When the logged-in user has
 * restrictcategories set, they also join userrestrictcategories. Read methods turn any exception
 * into null, 0 or an empty list, while the stock update logs and rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Core.Data
{
    public class ItemMasterWarehouseDataAccess : ReferenceDataAccess
    {
        /// <summary>
        /// Looks up the item's row in the logged-in user's warehouse; FirstOrDefault gives null
        /// when there is no row, and a query failure also gives null.
        /// </summary>
        public static ItemMasterWh GetItemMasterWhByImasterId(int imasterid)
        {
            lock (locker)
            {
                try
                {
                    return ReferenceConn.Query<ItemMasterWh>("select * from itemmasterwh where imasterid = ? and warehouseid = ?", imasterid, App.LoggedInUser.whid).FirstOrDefault();
                }
                catch (Exception)
                {
                    return null;
                }
                
            }
        }

        public static int GetItemsWarehouseLocationID(int itemmasterid, int whid)
        {
            lock (locker)
            {
                try
                {
                    // Indexing [0] throws on an empty result; the catch turns that into 0, the
                    // same value returned for any query error.
                    var itemMasterWh = ReferenceConn.Query<ItemMasterWh>("select * from itemmasterwh where imasterid = ? and warehouseid = ?", itemmasterid, whid)[0];

                    // This imasterwhilid is the value GetItemMastersFromDefaultLocation matches
                    // against a location id.
                    return itemMasterWh.imasterwhilid;
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        /// <summary>
        /// Writes instock and requestqty back for one row; the caller sets instock on the object
        /// first, and requestqty is overwritten from it. Example: parlevel 10 and instock 4 give
        /// requestqty 6; instock 12 gives -2, clamped to 0. The value is computed before the lock
        /// is taken, and only the write is guarded.
        /// </summary>
        public static void UpdateItemMasterWarehouseStockQuantity(ItemMasterWh itemMasterWh)
        {
            // Recalculate the requested qty if the user manually updates the instock qty
            itemMasterWh.requestqty = (int)Math.Max(itemMasterWh.parlevel - itemMasterWh.instock, 0);

            lock (locker)
            {
                try
                {
                    // Matches on imasterwhid, the row's own key, so only that one warehouse row
                    // changes. Errors are logged and then passed on to the caller, so a failed
                    // write is not mistaken for a saved one.
                    ReferenceConn.Execute("UPDATE itemmasterwh SET instock = ?, requestqty = ? WHERE imasterwhid = ?",
                        itemMasterWh.instock, itemMasterWh.requestqty, itemMasterWh.imasterwhid);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Fetches itemmasterwh records for the specified destination warehouse, and 
        /// collects the itemmasterwh records of the itemmasters and puts them into
        /// the "availableqty" of those items along with getting those itemmasters.
        /// </summary>
        public static List<ItemMasterWh> GetItemMasterWhByWarehouseId(int destinationWhid, int originWhid)
        {
            // restrictcategories is read once, so the SQL text and the argument list below are
            // both built from the same value.
            lock (locker)
            {
                var restrictCategories = App.LoggedInUser.restrictcategories;
                // The restricted variant joins userrestrictcategories and opens the WHERE with its
                // own userid placeholder, so the warehouse filter that follows is appended after
                // 'and'.
                var restrictString = restrictCategories
                        ? "inner join userrestrictcategories urc on urc.categoryid = im.categoryid \n where urc.userid = ? and "
                        : " where ";

                // Arguments must follow placeholder order in the final SQL: the origin warehouse
                // in the subquery comes first, then the userid only when restricted, then the
                // destination warehouse. Example: restricted user 7, origin 2, destination 5 gives
                // [2, 7, 5]; unrestricted gives [2, 5].
                var args = new List<object> { originWhid };
                if (restrictCategories)
                {
                    args.Add(App.LoggedInUser.userid);
                }
                args.Add(destinationWhid);

                // The left join keeps destination items that have no origin row; their
                // availableqty comes back null. Inactive items and kits are excluded. The extra
                // selected columns are mapped by column name onto ItemMasterWh.
                var query = $@"select imwh.*, origin.availableqty, im.imasterimage, im.imastersku, im.imasterdesc from itemmasterwh imwh
inner join itemmaster im on im.imasterid = imwh.imasterid 
left join (select imwh2.instock as availableqty, imwh2.imasterid from itemmasterwh imwh2 where imwh2.warehouseid = ? ) as origin on origin.imasterid = imwh.imasterid 
{restrictString} imwh.warehouseid = ? and im.active = 1 and im.imasterkit = 0";
                try
                {
                    // Any query failure yields an empty list instead of an exception.
                    return ReferenceConn.Query<ItemMasterWh>(query, args.ToArray());
                }
                catch (Exception)
                {
                    return new List<ItemMasterWh>();
                }
            }
        }

        /// <summary>
        /// Fetches the itemmasterwh record for the specified warehouse and item, 
        /// and returns the itemmasterwh record of the itemmaster and puts that
        /// into the "availableqty" of that item along with getting that itemmaster.
        /// </summary>
        public static ItemMasterWh GetItemMasterWhForTransferOrderRequest(int destinationWhid, int originWhid, int itemId)
        {
            lock (locker)
            {
                var restrictCategories = App.LoggedInUser.restrictcategories;
                var restrictString = restrictCategories
                        ? "inner join userrestrictcategories urc on urc.categoryid = im.categoryid \n where urc.userid = ? and "
                        : " where ";

                var args = new List<object> { originWhid };
                if (restrictCategories)
                {
                    args.Add(App.LoggedInUser.userid);
                }
                args.Add(destinationWhid);
                // The item id is added last because its placeholder ends the query.
                args.Add(itemId);

                var query = $@"select imwh.*, origin.availableqty, im.imasterimage, im.imastersku, im.imasterdesc from itemmasterwh imwh
inner join itemmaster im on im.imasterid = imwh.imasterid 
left join (select imwh2.instock as availableqty, imwh2.imasterid from itemmasterwh imwh2 where imwh2.warehouseid = ? ) as origin on origin.imasterid = imwh.imasterid 
{restrictString} imwh.warehouseid = ? and im.active = 1 and im.imasterkit = 0 and im.imasterid = ?";
                try
                {
                    // Null when the item is missing in the destination, inactive, a kit, or
                    // outside the user's categories.
                    return ReferenceConn.Query<ItemMasterWh>(query, args.ToArray()).FirstOrDefault();
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Uses the same joins and argument order as above; the column aliases are the names
        /// sqlite-net matches to OfflineTransferOrderRequestItems properties.
        /// </summary>
        public static List<OfflineTransferOrderRequestItems> GetUnderParItems(int destinationWhid, int originWhid)
        {
            lock (locker)
            {
                var restrictCategories = App.LoggedInUser.restrictcategories;
                var restrictString = restrictCategories
                        ? "inner join userrestrictcategories urc on urc.categoryid = im.categoryid \n where urc.userid = ? and "
                        : " where ";

                var args = new List<object> { originWhid };
                if (restrictCategories)
                {
                    args.Add(App.LoggedInUser.userid);
                }
                args.Add(destinationWhid);

                // Only destination rows strictly under par are kept. Example: parlevel 10 with
                // instock 3 is returned; instock 10 is not.
                var query = $@"select imwh.imasterid as imasterid, im.imastersku as sku, im.imasterdesc as description, imwh.instock as stock, imwh.requestqty as requestCount, imwh.parlevel as parLevel, origin.availableqty as stockAtRequestedWarehouse, im.imasterimage as iMasterImage from itemmasterwh imwh
inner join itemmaster im on im.imasterid = imwh.imasterid 
left join (select imwh2.instock as availableqty, imwh2.imasterid from itemmasterwh imwh2 where imwh2.warehouseid = ? ) as origin on origin.imasterid = imwh.imasterid 
{restrictString} imwh.warehouseid = ? and im.active = 1 and im.imasterkit = 0 and imwh.instock < imwh.parlevel";
                try
                {
                    return ReferenceConn.Query<OfflineTransferOrderRequestItems>(query, args.ToArray());
                }
                catch (Exception)
                {
                    return new List<OfflineTransferOrderRequestItems>();
                }
            }
        }


        /// <summary>
        /// Like GetUnderParItems, but keeps every item with a positive parlevel, whether or not it
        /// is under par.
        /// </summary>
        public static List<OfflineTransferOrderRequestItems> GetItemsWithParLevel(int destinationWhid, int originWhid)
        {
            lock (locker)
            {
                var restrictCategories = App.LoggedInUser.restrictcategories;
                var restrictString = restrictCategories
                        ? "inner join userrestrictcategories urc on urc.categoryid = im.categoryid \n where urc.userid = ? and "
                        : " where ";

                var args = new List<object> { originWhid };
                if (restrictCategories)
                {
                    args.Add(App.LoggedInUser.userid);
                }
                args.Add(destinationWhid);

                var query = $@"select imwh.imasterid as imasterid, im.imastersku as sku, im.imasterdesc as description, imwh.instock as stock, imwh.requestqty as requestCount, imwh.parlevel as parLevel, origin.availableqty as stockAtRequestedWarehouse, im.imasterimage as iMasterImage from itemmasterwh imwh
inner join itemmaster im on im.imasterid = imwh.imasterid 
left join (select imwh2.instock as availableqty, imwh2.imasterid from itemmasterwh imwh2 where imwh2.warehouseid = ? ) as origin on origin.imasterid = imwh.imasterid 
{restrictString} imwh.warehouseid = ? and im.active = 1 and im.imasterkit = 0 and imwh.parlevel > 0";
                try
                {
                    return ReferenceConn.Query<OfflineTransferOrderRequestItems>(query, args.ToArray());
                }
                catch (Exception)
                {
                    return new List<OfflineTransferOrderRequestItems>();
                }
            }
        }

        public static List<OfflineTransferOrderRequestItems> GetItemMasterWhBatchForTransferOrder(int destinationWhId, int originWhId, List<int> itemIds)
        {
            // Do not attempt to fetch items if no items are provided
            if (itemIds.Count == 0)
            {
                // An IN () list with no values would not be valid SQL, so the query is never built
                // for zero ids; a null itemIds throws at the Count check, before any lock.
                return new List<OfflineTransferOrderRequestItems>();
            }
            lock (locker)
            {
                var restrictCategories = App.LoggedInUser.restrictcategories;
                var restrictString = restrictCategories
                        ? "inner join userrestrictcategories urc on urc.categoryid = im.categoryid \n where urc.userid = ? and "
                        : " where ";

                // One '?' per id, e.g. ids [4, 9, 12] give '?,?,?'; the values themselves are
                // passed as parameters.
                var itemIdString = string.Join(",", itemIds.Select(_ => "?"));

                var args = new List<object> { originWhId };
                if (restrictCategories)
                {
                    args.Add(App.LoggedInUser.userid);
                }
                args.Add(destinationWhId);
                // Ids go last, in list order, to fill the IN placeholders at the end of the query.
                // A duplicate id adds a placeholder, but each matching row is still returned once.
                args.AddRange(itemIds.Cast<object>());

                var query = $@"select imwh.imasterid as imasterid, im.imastersku as sku, im.imasterdesc as description, imwh.instock as stock, imwh.requestqty as requestCount, imwh.parlevel as parLevel, origin.availableqty as stockAtRequestedWarehouse, im.imasterimage as iMasterImage from itemmasterwh imwh
inner join itemmaster im on im.imasterid = imwh.imasterid 
left join (select imwh2.instock as availableqty, imwh2.imasterid from itemmasterwh imwh2 where imwh2.warehouseid = ?) as origin on origin.imasterid = imwh.imasterid 
{restrictString} imwh.warehouseid = ? and im.active = 1 and im.imasterkit = 0 and imwh.imasterid IN ({itemIdString})";

                try
                {
                    return ReferenceConn.Query<OfflineTransferOrderRequestItems>(query, args.ToArray());
                }
                catch (Exception)
                {
                    return new List<OfflineTransferOrderRequestItems>();
                }
            }
        }

        /// <summary>
        /// Gets the parlevel for the specified item in the current warehouse (set while logging in).
        /// </summary>
        public static double GetItemMasterParLevel(int itemmasterid)
        {
            lock (locker)
            {
                try
                {
                    // Uses the warehouse from App.LoggedInUser; a missing row and a failed query
                    // both yield 0, the same as a stored par level of zero.
                    var itemMasterWh = ReferenceConn.Query<ItemMasterWh>("select * from itemmasterwh where imasterid = ? and warehouseid = ?", itemmasterid, App.LoggedInUser.whid).FirstOrDefault();

                    if (itemMasterWh != null)
                    {
                        return itemMasterWh.parlevel;
                    }
                    else
                    {
                        return 0;
                    }
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }


        /// <summary>
        /// Fetches the itemmaster index which has the specified location as its default location
        /// </summary>
        public static List<ItemMaster> GetItemMastersFromDefaultLocation(int locationId)
        {
            // There is no warehouse filter here, so a row comes back for each itemmasterwh row in
            // any warehouse whose imasterwhilid equals locationId, and an item can appear more
            // than once.
            lock (locker)
            {
                var restrictCategories = App.LoggedInUser.restrictcategories;
                var restrictString = restrictCategories
                        ? "inner join userrestrictcategories urc on urc.categoryid = im.categoryid \n where urc.userid = ? and "
                        : " where ";

                // There is no origin subquery, so the list starts empty and the optional userid
                // comes before the location id.
                var args = new List<object>();
                if (restrictCategories)
                {
                    args.Add(App.LoggedInUser.userid);
                }
                args.Add(locationId);

                var query = $@"select im.* from itemmaster im 
inner join itemmasterwh imwh on imwh.imasterid = im.imasterid 
{restrictString} imwh.imasterwhilid = ? and im.active = 1 and im.imasterkit = 0";
                try
                {
                    return ReferenceConn.Query<ItemMaster>(query, args.ToArray());
                }
                catch (Exception)
                {
                    return new List<ItemMaster>();
                }
            }
        }
    }
}
