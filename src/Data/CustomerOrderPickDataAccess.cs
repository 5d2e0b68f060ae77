/*
 * Keeps warehouse picking data in the local database through the shared BaseConn connection. It
 * stores the picks a user records against customer and transfer orders. It also stores flat copies
 * of claimed orders, their allocated items and their serials, so that work can continue while
 * offline. Most methods take the shared locker around their BaseConn calls; GetOfflineOrder and
 * InsertAllBatched do not, and are only called from methods that already hold it. Nearly every
 * query is scoped to App.Settings.lastcompanyid, and several are also scoped to the logged-in
 * user's userid or whid. The Convert methods flatten nested Company, ItemMaster, Warehouse and
 * Location objects into Offline* columns, and rebuild them as Mini objects when reading back. Each
 * Update method loads the stored row, overwrites it through the matching Convert method, and then
 * writes it back.
 */
using Core.Rest;

namespace Core.Data;

/// <summary>
/// Holds only static members and inherits locker and BaseConn from BaseDataAccess, so every caller
/// shares one lock and one connection.
/// </summary>
public class CustomerOrderPickDataAccess : BaseDataAccess
{
    public CustomerOrderPickDataAccess()
    {
    }

    /// <summary>
    /// Reads all customerorderpick rows for the logged-in user and current company, sorted by
    /// customerorderid, and groups them by order id. Each row becomes a CustomerOrderItemPick with
    /// its serials attached. For example, rows for order 5 (items a and b) and order 7 (item c)
    /// give {5: [a, b], 7: [c]}. Within each list, items keep the query order.
    /// </summary>
    public static Dictionary<int, List<CustomerOrderItemPick>> GetCustomerOrderPicksForRest()
    {
        // This empty list is only a placeholder; the query result inside the lock replaces it.
        var customerOrderPicks = new List<CustomerOrderPick>();

        // The lock covers only the main query. Each serial lookup below takes the lock again on
        // its own.
        lock (locker)
        {
            customerOrderPicks = BaseConn.Query<CustomerOrderPick>("select * from customerorderpick " +
                                                                   "where userid = ? and companyid = ? " +
                                                                   "order by customerorderid",
                                                                   App.LoggedInUser.userid, App.Settings.lastcompanyid);
        }

        var customerOrderPicksForRest = new Dictionary<int, List<CustomerOrderItemPick>>();

        foreach (var customerOrderPick in customerOrderPicks)
        {
            // The first row seen for an order creates that order's list, so every key in the
            // result has at least one item.
            if (!customerOrderPicksForRest.ContainsKey(customerOrderPick.customerorderid))
            {
                customerOrderPicksForRest.Add(customerOrderPick.customerorderid, new List<CustomerOrderItemPick>());
            }

            var customerOrderItemPick = new CustomerOrderItemPick(customerOrderPick);

            // Runs one extra query per pick row. The lookup matches on item, location and company
            // only, not on the order id or the user.
            var serials = GetSerialsForCustomerOrderPickItem(customerOrderItemPick.CustomerOrderItemId, customerOrderItemPick.LocationId);

            if (serials != null)
            {
                customerOrderItemPick.Serials = serials;
            }

            customerOrderPicksForRest[customerOrderPick.customerorderid].Add(customerOrderItemPick);
        }

        return customerOrderPicksForRest;
    }

    /// <summary>
    /// Returns the serial strings recorded for one order item at one location in the current
    /// company. Returns an empty list, not null, when none are found.
    /// </summary>
    public static List<string> GetSerialsForCustomerOrderPickItem(int customerOrderItemId, int locationId)
    {
        lock (locker)
        {
            // Only the serial column is selected, so the other fields of the returned
            // CustomerOrderPickSerial objects are not filled from the row.
            var customerOrderSerialPick = BaseConn.Query<CustomerOrderPickSerial>("select serial from customerorderpickserial " +
                                 "where customerorderitemid = ? and locationid = ? and companyid = ?",
                                 customerOrderItemId, locationId, App.Settings.lastcompanyid);

            var serials = new List<string>();

            foreach (var serial in customerOrderSerialPick)
            {
                serials.Add(serial.serial);
            }

            return serials;
        }
    }

    /// <summary>
    /// Used to save a customer order pick from the Customer Order Pick List - After it posted to the server
    /// </summary>
    /// <param name="customerOrderId"></param>
    /// <param name="items"></param>
    public static void SaveCustomerOrderPickFromRest(int customerOrderId, List<CustomerOrderItemPick> items)
    {
        // For each item, writes one customerorderpick row stamped with the logged-in user and
        // company, then one customerorderpickserial row per serial. These are the rows that
        // GetCustomerOrderPicksForRest and GetSerialsForCustomerOrderPickItem read back.
        lock (locker)
        {
            foreach (var item in items)
            {
                var customerOrderPick = new CustomerOrderPick();
                customerOrderPick.userid = App.LoggedInUser.userid;
                customerOrderPick.customerorderid = customerOrderId;
                customerOrderPick.customerorderitemid = item.CustomerOrderItemId;
                customerOrderPick.locationid = item.LocationId;
                customerOrderPick.lotnumber = item.LotNumber;
                customerOrderPick.expirationdate = item.ExpirationDate;
                customerOrderPick.quantity = item.Quantity;
                customerOrderPick.companyid = App.Settings.lastcompanyid;
                BaseConn.Insert(customerOrderPick);


                // item.Serials must not be null, because Count is read directly.
                // SaveTransferOrderPickOffline, by contrast, treats a null list as empty.
                if (item.Serials.Count > 0)
                {
                    foreach (var serial in item.Serials)
                    {
                        // Serial rows carry no userid, which is why RemoveCustomerOrderPickById
                        // deletes them by order and company only.
                        var customerOrderPickSerial = new CustomerOrderPickSerial();
                        customerOrderPickSerial.customerorderid = customerOrderId;
                        customerOrderPickSerial.customerorderitemid = item.CustomerOrderItemId;
                        customerOrderPickSerial.locationid = item.LocationId;
                        customerOrderPickSerial.serial = serial;
                        // Taken from the pick row just inserted, so a pick and its serials always
                        // share the same company.
                        customerOrderPickSerial.companyid = customerOrderPick.companyid;
                        BaseConn.Insert(customerOrderPickSerial);
                    }
                }
            }
        }
    }


    /// <summary>
    /// Saves a transfer order pick made offline (transferorderpick / transferorderpickserial), for
    /// RestRecoveryManager to send once back online.
    /// </summary>
    public static void SaveTransferOrderPickOffline(int transferOrderId, List<TransferOrderItemPick> items)
    {
        // Follows the same pattern as SaveCustomerOrderPickFromRest, but also stamps the warehouse
        // id on every pick and serial row.
        lock (locker)
        {
            foreach (var item in items)
            {
                BaseConn.Insert(new TransferOrderPick
                {
                    userid = App.LoggedInUser.userid,
                    transferorderid = transferOrderId,
                    transferorderitemid = item.TransferOrderItemId,
                    locationid = item.LocationId,
                    lotnumber = item.LotNumber,
                    expirationdate = item.ExpirationDate,
                    quantity = item.Quantity,
                    companyid = App.Settings.lastcompanyid,
                    whid = App.LoggedInUser.whid
                });
                // A null Serials list is treated as having no serials, so only the pick row is
                // written.
                foreach (var serial in item.Serials ?? new List<string>())
                {
                    BaseConn.Insert(new TransferOrderPickSerial
                    {
                        transferorderid = transferOrderId,
                        transferorderitemid = item.TransferOrderItemId,
                        locationid = item.LocationId,
                        serial = serial,
                        companyid = App.Settings.lastcompanyid,
                        whid = App.LoggedInUser.whid
                    });
                }
            }
        }
    }

    #region Save batch offline orders

    /// <summary>
    /// Save batch offline orders
    /// </summary>
    /// <param name="orders"></param>
    /// <param name="coItems"></param>
    /// <param name="toItems"></param>
    /// <param name="serials"></param>
    public static void SaveOrdersOffline(List<OfflineOrder> orders, List<OfflineCustomerOrderItem> coItems, List<OfflineTransferOrderItem> toItems, List<OfflineSerial> serials)
    {
        // Each null argument becomes an empty list, so InsertAllBatched can read Count; an empty
        // list inserts nothing.
        if (serials == null)
        {
            serials = new List<OfflineSerial>();
        }

        if (orders == null)
        {
            orders = new List<OfflineOrder>();
        }
        if (coItems == null)
        {
            coItems = new List<OfflineCustomerOrderItem>();
        }
        if (toItems == null)
        {
            toItems = new List<OfflineTransferOrderItem>();
        }

        // The lock keeps other locked methods from using BaseConn while the four batched inserts
        // run.
        lock (locker)
        {
            // All four tables are written inside one RunInTransaction call, in the order orders,
            // customer order items, transfer order items, serials.
            BaseConn.RunInTransaction(() =>
            {
                InsertAllBatched(orders);
                InsertAllBatched(coItems);
                InsertAllBatched(toItems);
                InsertAllBatched(serials);
            });
        }
    }

    // Inserts all objects in the list in batches of 100
    private static void InsertAllBatched<T>(List<T> list, int batchSize = 100)
    {
        for (int i = 0; i < list.Count; i += batchSize)
        {
            // This is the size of the current slice. Example with 250 items and the default 100: i
            // = 0 gives 100, i = 100 gives 100, and i = 200 gives Math.Min(100, 50) = 50.
            int remainingItemsCount = Math.Min(batchSize, list.Count - i);
            List<T> batch = list.GetRange(i, remainingItemsCount);

            BaseConn.InsertAll(batch, runInTransaction: true);
        }
    }

    #endregion

    #region Save batch claimed customer orders offline

    /// <summary>
    /// Converts and inserts the items, then any serials, in slices of 100 inside one
    /// RunInTransaction. Unlike SaveClaimedCustomerOrderOffline, it writes no OfflineOrder row. It
    /// also leaves the serials' AvailableFor ids unset, so they keep whatever the new OfflineSerial
    /// holds by default. items must not be null.
    /// </summary>
    public static void SaveCustomerOrderItemsAndSerialsOffline(List<CustomerOrderItemAllocation> items, List<Serial>? serials = null)
    {
        // Save items in batches of 100
        lock (locker)
        {
            BaseConn.RunInTransaction(() =>
            {
                for (int i = 0; i < items.Count; i += 100)
                {
                    // Skip and Take pick out the slice starting at i. For 230 items the slices
                    // have 100, 100 and 30 entries.
                    var batch = items.Skip(i).Take(100).ToList();
                    var offlineItems = batch.Select(i => ConvertCustomerOrderItemToOffline(i)).ToList();
                    BaseConn.InsertAll(offlineItems, runInTransaction: true);
                }

                if (serials != null)
                {
                    for (int i = 0; i < serials.Count; i += 100)
                    {
                        var batch = serials.Skip(i).Take(100).ToList();
                        var offlineSerials = batch.Select(s => ConvertSerialToOfflineSerial(s)).ToList();
                        BaseConn.InsertAll(offlineSerials, runInTransaction: true);
                    }
                }
            });
        }
    }

    /// <summary>
    /// This function saves the claimed customer order offline
    /// Saves OfflineOrder, OfflineCustomerOrderItem, OfflineSerial to database
    /// </summary>
    /// <param name="order"></param>
    /// <param name="items"></param>
    /// <param name="serials"></param>
    public static void SaveClaimedCustomerOrderOffline(Order order, List<CustomerOrderItemAllocation> items, List<Serial>? serials = null)
    {
        // The conversion reads no database rows, so it runs before the lock is taken. The Insert
        // calls below are separate and are not wrapped in a transaction.
        var offlineOrder = ConvertOrderToOffline(order);

        lock (locker)
        {
            BaseConn.Insert(offlineOrder);

            // A null items list is skipped, so the order row is still saved without any items.
            if (items != null)
            {
                foreach (var item in items)
                {
                    var offlineItem = ConvertCustomerOrderItemToOffline(item);
                    BaseConn.Insert(offlineItem);
                }
            }


            if (serials != null)
            {
                foreach (var serial in serials)
                {
                    var offlineSerial = ConvertSerialToOfflineSerial(serial);
                    // Tagging each serial with this customer order id and a transfer id of 0 is
                    // what lets GetAvailableOfflineCustomerOrderSerials and
                    // DeleteClaimedCustomerOrderOfflineById find it.
                    offlineSerial.AvailableForCustomerOrderId = order.CustomerOrderId;
                    offlineSerial.AvailableForTransferOrderId = 0;
                    BaseConn.Insert(offlineSerial);
                }
            }
        }
    }


    /// <summary>
    /// Transfer order counterpart of SaveClaimedCustomerOrderOffline: it writes OfflineOrder,
    /// OfflineTransferOrderItem and OfflineSerial rows.
    /// </summary>
    public static void SaveClaimedTransferOrderOffline(Order order, List<TransferOrderItemAllocation> items, List<Serial>? serials = null)
    {
        OfflineOrder offlineOrder = ConvertOrderToOffline(order);

        lock (locker)
        {
            BaseConn.Insert(offlineOrder);

            if (items != null)
            {
                foreach (var item in items)
                {
                    var offlineItem = ConvertTransferOrderItemToOffline(item);
                    BaseConn.Insert(offlineItem);
                }
            }

            if (serials != null)
            {
                foreach (var serial in serials)
                {
                    var offlineSerial = ConvertSerialToOfflineSerial(serial);
                    // Serials are tagged for the transfer order only, with a customer order id of
                    // 0, which GetAvailableOfflineTransferOrderSerials and
                    // DeleteClaimedTransferOrderOfflineById rely on.
                    offlineSerial.AvailableForCustomerOrderId = 0;
                    offlineSerial.AvailableForTransferOrderId = order.TransferOrderId;
                    BaseConn.Insert(offlineSerial);
                }
            }
        }
    }

    #endregion

    #region Delete claimed orders offline

    /// <summary>
    /// This function deletes the claimed customer order offline
    /// Deletes OfflineOrder, OfflineCustomerOrderItem from database
    /// </summary>
    /// <param name="order"></param>
    /// <param name="items"></param>
    public static void DeleteClaimedCustomerOrderOffline(Order order, List<CustomerOrderItemAllocation> items)
    {
        // Rebuilds the offline objects from the given order and items and passes them to Delete.
        // The stored rows are matched from the values that the conversions copy in. Serials are
        // left in place, unlike DeleteClaimedCustomerOrderOfflineById. items must not be null.
        var offlineOrder = ConvertOrderToOffline(order);

        lock (locker)
        {
            BaseConn.Delete(offlineOrder);

            foreach (var item in items)
            {
                var offlineItem = ConvertCustomerOrderItemToOffline(item);
                BaseConn.Delete(offlineItem);
            }
        }
    }

    /// <summary>
    /// Deletes the claimed transfer order offline
    /// Deletes OfflineOrder, OfflineTransferOrderItem from database
    /// </summary>
    /// <param name="order"></param>
    /// <param name="items"></param>
    public static void DeleteClaimedTransferOrderOffline(Order order, List<TransferOrderItemAllocation> items)
    {
        // Transfer order counterpart of DeleteClaimedCustomerOrderOffline; it also leaves serials
        // in place.
        var offlineOrder = ConvertOrderToOffline(order);

        lock (locker)
        {
            BaseConn.Delete(offlineOrder);

            foreach (var item in items)
            {
                var offlineItem = ConvertTransferOrderItemToOffline(item);
                BaseConn.Delete(offlineItem);
            }
        }
    }

    /// <summary>
    /// Removes the order row, its items and its serials for one customer order in the current
    /// company, using raw delete statements.
    /// </summary>
    public static void DeleteClaimedCustomerOrderOfflineById(int customerOrderId)
    {
        lock (locker)
        {
            //Verify that the customer order id is valid
            if (customerOrderId > 0)
            {
                // The id guard above matters here. Transfer order serials are saved with
                // AvailableForCustomerOrderId = 0, so running these deletes with an id of 0 would
                // also remove transfer order data.
                BaseConn.Query<OfflineOrder>("delete from offlineorder where CustomerOrderId = ? and CompanyId = ?", customerOrderId, App.Settings.lastcompanyid);

                BaseConn.Query<OfflineCustomerOrderItem>("delete from offlinecustomerorderitem where CustomerOrderId = ? and CompanyId = ?", customerOrderId, App.Settings.lastcompanyid);

                BaseConn.Query<OfflineSerial>("delete from offlineserial where AvailableForCustomerOrderId = ? and CompanyId = ?", customerOrderId, App.Settings.lastcompanyid);
            }
        }
    }

    /// <summary>
    /// Transfer order counterpart of DeleteClaimedCustomerOrderOfflineById. Ids of 0 or less are
    /// ignored, because customer order serials carry AvailableForTransferOrderId = 0.
    /// </summary>
    public static void DeleteClaimedTransferOrderOfflineById(int transferOrderId)
    {
        lock (locker)
        {
            //Verify that the transfer order id is valid
            if (transferOrderId > 0)
            {
                BaseConn.Query<OfflineOrder>("delete from offlineorder where TransferOrderId = ? and CompanyId = ?", transferOrderId, App.Settings.lastcompanyid);

                BaseConn.Query<OfflineTransferOrderItem>("delete from offlinetransferorderitem where TransferOrderId = ? and CompanyId = ?", transferOrderId, App.Settings.lastcompanyid);

                BaseConn.Query<OfflineSerial>("delete from offlineserial where AvailableForTransferOrderId = ? and CompanyId = ?", transferOrderId, App.Settings.lastcompanyid);
            }
        }
    }

    /// <summary>
    /// Deletes all offline orders **Used for testing**
    /// </summary>
    public static void DeleteAllOfflineOrders()
    {
        // Clears all four offline tables for every company and warehouse, with no filter.
        lock (locker)
        {
            BaseConn.DeleteAll<OfflineOrder>();
            BaseConn.DeleteAll<OfflineCustomerOrderItem>();
            BaseConn.DeleteAll<OfflineTransferOrderItem>();
            BaseConn.DeleteAll<OfflineSerial>();
        }
    }
    #endregion

    #region Offline order retrieval

    /// <summary>
    /// Gets all offline orders based on Co, Wh, and if allocated only
    /// </summary>
    /// <param name="fullyAllocatedOnly"></param>
    /// <returns></returns>
    public static List<Order> GetOfflineOrders(bool fullyAllocatedOnly = true)
    {
        // Returns orders for the current company and the logged-in user's warehouse, converted
        // back to Order and sorted by customerorderid. With the default of true, rows flagged
        // PartiallyAllocated are left out.
        var offlineOrders = new List<OfflineOrder>();
        var orders = new List<Order>();

        lock (locker)
        {
            var statement = "";
            if (fullyAllocatedOnly)
            {
                statement = "select * from offlineorder where CompanyId = ? and WhId = ? and PartiallyAllocated = 0 order by customerorderid";
            }
            else
            {
                statement = "select * from offlineorder where CompanyId = ? and WhId = ? order by customerorderid";
            }
            offlineOrders = BaseConn.Query<OfflineOrder>(statement, App.Settings.lastcompanyid, App.LoggedInUser.whid);
        }
        // If the query yields null, the method returns an empty list rather than null.
        if (offlineOrders != null)
        {
            foreach (var offlineOrder in offlineOrders)
            {
                var order = ConvertOfflineToOrder(offlineOrder);
                orders.Add(order);
            }  
        }
        return orders;
    }

    /// <summary>
    /// Gets an offline order from the order.CustomerOrderId
    /// </summary>
    /// <param name="order"></param>
    /// <returns></returns>
    public static OfflineOrder GetOfflineOrder(Order order)
    {
        // Takes no lock of its own; the callers in this file call it while holding locker. An
        // order with CustomerOrderId of 0 or less is looked up by TransferOrderId instead. First
        // throws InvalidOperationException when no row matches.
        if (order.CustomerOrderId <= 0)
        {
            return BaseConn.Query<OfflineOrder>("select * from offlineorder where transferorderid = ? and CompanyId = ?", order.TransferOrderId, App.Settings.lastcompanyid).First();
        }
        return BaseConn.Query<OfflineOrder>("select * from offlineorder where customerorderid = ? and CompanyId = ?", order.CustomerOrderId, App.Settings.lastcompanyid).First();
    }

    #endregion
    #region Offline orders modifications

    /// <summary>
    /// Updates the PickClaimerId on an offline order
    /// Used for when someone claims an order offline
    /// </summary>
    /// <param name="order"></param>
    /// <param name="claimerId"></param>
    public static void UpdateClaimOnOrder(Order order, int claimerId)
    {
        // The read, change and write all happen under one lock, so no other locked method can
        // change the row in between. It throws if the order has no offline row.
        lock (locker)
        {
            var offlineOrder = GetOfflineOrder(order);

            offlineOrder.PickClaimerId = claimerId;

            BaseConn.Update(offlineOrder);
        }
    }

    /// <summary>
    /// Updates a offline customer order on the OfflineOrder table
    /// </summary>
    /// <param name="order"></param>
    /// <returns></returns>
    public static void UpdateOfflineOrder(Order order)
    {
        // The stored row is passed into the conversion, so columns that ConvertOrderToOffline does
        // not assign keep their stored values.
        lock (locker)
        {
            var offlineOrder = GetOfflineOrder(order);

            offlineOrder = ConvertOrderToOffline(order, offlineOrder);

            BaseConn.Update(offlineOrder);
        }
    }
    #endregion
    #region Offline serials modifications

    /// <summary>
    /// Adds a serial to be allocated against a customer order in the OfflineSerial table
    /// </summary>
    /// <param name="serial"></param>
    /// <param name="coId"></param>
    /// <returns></returns>
    public static void AddOfflineCustomerOrderSerial(Serial serial, int coId)
    {
        // Inserts a new row that is available only to customer order coId;
        // ConvertSerialToOfflineSerial leaves both AvailableFor ids unset, so they are set here.
        lock (locker)
        {
            var offlineSerial = ConvertSerialToOfflineSerial(serial);

            offlineSerial.AvailableForCustomerOrderId = coId;
            offlineSerial.AvailableForTransferOrderId = 0;

            BaseConn.Insert(offlineSerial);
        }
    }

    /// <summary>
    /// Gets OfflineSerial by the SerialId
    /// </summary>
    /// <param name="serialId"></param>
    /// <returns></returns>
    public static OfflineSerial GetOfflineSerial(int serialId)
    {
        // First throws when no serial with this id exists in the current company.
        lock (locker)
        {
            return BaseConn.Query<OfflineSerial>("select * from offlineserial where SerialId = ? and CompanyId = ?", serialId, App.Settings.lastcompanyid).First();
        }
    }

    /// <summary>
    /// Updates an offline serial on the OfflineSerial Table
    /// </summary>
    /// <param name="serial"></param>
    /// <param name="coId"></param>
    /// <param name="toId"></param>
    /// <returns></returns>
    public static void UpdateOfflineOrderSerial(Serial serial, int coId = 0, int toId = 0)
    {
        // Both order ids are overwritten. Calling with only a serial leaves the defaults of 0 and
        // 0, so the serial is available to neither kind of order. Calling GetOfflineSerial while
        // already holding locker is fine, because C# lock is reentrant on the same thread.
        lock (locker)
        {
            var offlineSerial = GetOfflineSerial(serial.SerialId);

            offlineSerial = ConvertSerialToOfflineSerial(serial, offlineSerial);

            offlineSerial.AvailableForCustomerOrderId = coId;
            offlineSerial.AvailableForTransferOrderId = toId;

            BaseConn.Update(offlineSerial);
        }
    }

    /// <summary>
    /// Adds a serial to be allocated against a transfer order in the OfflineSerial table
    /// </summary>
    /// <param name="serial"></param>
    /// <param name="toId"></param>
    /// <returns></returns>
    public static void AddOfflineTransferOrderSerial(Serial serial, int toId)
    {
        // Inserts a new row that is available only to transfer order toId, with its customer order
        // id set to 0.
        lock (locker)
        {
            var offlineSerial = ConvertSerialToOfflineSerial(serial);

            offlineSerial.AvailableForCustomerOrderId = 0;
            offlineSerial.AvailableForTransferOrderId = toId;

            BaseConn.Insert(offlineSerial);
        }
    }

    #endregion
    #region Offline order items modifications

    /// <summary>
    /// Adds an item to the OfflineCustomerOrderItem table
    /// </summary>
    /// <param name="item"></param>
    /// <returns></returns>
    public static void AddOfflineCustomerOrderItem(CustomerOrderItemAllocation item)
    {
        // The item's nested CustomerOrder, Company, ItemMaster, Warehouse and Location must all be
        // set, because the conversion reads fields from each of them.
        lock (locker)
        {
            var offlineItem = ConvertCustomerOrderItemToOffline(item);
            BaseConn.Insert(offlineItem);
        }
    }

    /// <summary>
    /// GetOfflineOrderItem
    /// </summary>
    /// <param name="customerOrderItemId"></param>
    public static OfflineCustomerOrderItem GetOfflineCustomerOrderItemById(int customerOrderItemId)
    {
        // Matches on item id and company only. First throws when no such item is stored.
        lock (locker)
        {
            return BaseConn.Query<OfflineCustomerOrderItem>("select * from offlinecustomerorderitem where CustomerOrderItemId = ? and CompanyId = ?", customerOrderItemId, App.Settings.lastcompanyid).First();
        }
    }

    /// <summary>
    /// Matches on item id and company only. First throws when no such item is stored.
    /// </summary>
    public static OfflineTransferOrderItem GetOfflineTransferOrderItemById(int transferOrderItemId)
    {
        lock (locker)
        {
            return BaseConn.Query<OfflineTransferOrderItem>("select * from offlinetransferorderitem where TransferOrderItemId = ? and CompanyId = ?", transferOrderItemId, App.Settings.lastcompanyid).First();
        }
    }

    /// <summary>
    /// Updates an item on the OfflineCustomerOrderItem Table
    /// Used to update all items including quantity
    /// </summary>
    /// <param name="item"></param>
    /// <returns></returns>
    public static void UpdateOfflineCustomerOrderItem(CustomerOrderItemAllocation item)
    {
        // Loads the stored row, overwrites all the columns the conversion sets (quantities
        // included), and writes it back. It throws if the item has no offline row.
        lock (locker)
        {
            var offlineItem = GetOfflineCustomerOrderItemById(item.CustomerOrderItemId);

            offlineItem = ConvertCustomerOrderItemToOffline(item, offlineItem);

            BaseConn.Update(offlineItem);
        }
    }

    /// <summary>
    /// Inserts a new OfflineTransferOrderItem converted from the allocation; the nested Company,
    /// ItemMaster, Warehouse and Location must be set.
    /// </summary>
    public static void AddOfflineTransferOrderItem(TransferOrderItemAllocation item)
    {
        lock (locker)
        {
            var offlineItem = ConvertTransferOrderItemToOffline(item);
            BaseConn.Insert(offlineItem);
        }
    }

    /// <summary>
    /// Same read, convert, update sequence as UpdateOfflineCustomerOrderItem, applied to transfer
    /// order items.
    /// </summary>
    public static void UpdateOfflineTransferOrderItem(TransferOrderItemAllocation item)
    {
        lock (locker)
        {
            var offlineItem = GetOfflineTransferOrderItemById(item.TransferOrderItemId);

            offlineItem = ConvertTransferOrderItemToOffline(item, offlineItem);

            BaseConn.Update(offlineItem);
        }
    }
    #endregion
    #region General information retrieval about offline orders

    /// <summary>
    /// Determines if an customer order was claimed offline
    /// </summary>
    /// <param name="CustomerOrderId"></param>
    /// <returns></returns>
    public static bool IsCustomerOrderSavedOffline(int CustomerOrderId)
    {
        // True when at least one offlineorder row in the current company carries this customer
        // order id.
        var offlineOrders = new List<OfflineOrder>();

        lock (locker)
        {
            offlineOrders = BaseConn.Query<OfflineOrder>("select * from offlineorder where CustomerOrderId = ? and CompanyId = ?", CustomerOrderId, App.Settings.lastcompanyid);
        }

        if (offlineOrders != null && offlineOrders.Count > 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Determines if a transfer order was claimed offline
    /// </summary>
    /// <param name="TransferOrderId"></param>
    /// <returns></returns>
    public static bool IsTransferOrderSavedOffline(int TransferOrderId)
    {
        // True when at least one offlineorder row in the current company carries this transfer
        // order id.
        var offlineOrders = new List<OfflineOrder>();

        lock (locker)
        {
            offlineOrders = BaseConn.Query<OfflineOrder>("select * from offlineorder where TransferOrderId = ? and CompanyId = ?", TransferOrderId, App.Settings.lastcompanyid);
        }

        if (offlineOrders != null && offlineOrders.Count > 0)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// FirstOrDefault makes a missing row return false instead of throwing. A stored row counts as
    /// claimed when PickClaimerId is not 0.
    /// </summary>
    public static bool TransferOrderIsClaimed(int transferOrderId)
    {
        lock (locker)
        {
            var offlineTransferOrder = BaseConn.Query<OfflineOrder>("select * from offlineorder where CompanyId = ? and TransferOrderId = ?", App.Settings.lastcompanyid, transferOrderId).FirstOrDefault();
            if (offlineTransferOrder != null)
                return offlineTransferOrder.PickClaimerId != 0;
            else
                return false;
        }
    }

    /// <summary>
    /// Gets Orders that were claimed by the owner, regardless if they are picked anything or not
    /// </summary>
    /// <returns></returns>
    public static List<Order> GetOfflineClaimedOrders()
    {
        // Selects rows whose PickClaimerId is the logged-in user's id. Unlike GetOfflineOrders, it
        // applies no warehouse or PartiallyAllocated filter.
        var offlineOrders = new List<OfflineOrder>();
        var orders = new List<Order>();

        lock (locker)
        {
            offlineOrders = BaseConn.Query<OfflineOrder>("select * from offlineorder where PickClaimerId = ? and CompanyId = ? order by customerorderid", App.LoggedInUser.userid, App.Settings.lastcompanyid);
        }

        if (offlineOrders != null)
        {
            foreach (var offlineOrder in offlineOrders)
            {
                var order = ConvertOfflineToOrder(offlineOrder);

                orders.Add(order);
            }
        }

        return orders;
    }

    /// <summary>
    /// Gets the offline CustomerOrderItems from the CustomerOrder that is stored locally
    /// </summary>
    /// <param name="customerOrderId"></param>
    /// <returns></returns>
    public static List<CustomerOrderItemAllocation> GetOfflineCustomerOrderItems(int customerOrderId)
    {

        // Filters by the logged-in user's warehouse and sorts by location name. Each item is then
        // converted back to an allocation.
        var offlineCustomerOrderItems = new List<OfflineCustomerOrderItem>();
        var customerOrderItems = new List<CustomerOrderItemAllocation>();


        lock (locker)
        {
            offlineCustomerOrderItems = BaseConn.Query<OfflineCustomerOrderItem>("select * from offlinecustomerorderitem where CustomerOrderId = ? and CompanyId = ? and WarehouseId = ? order by LocationName ASC", customerOrderId, App.Settings.lastcompanyid, App.LoggedInUser.whid);
        }

        if (offlineCustomerOrderItems != null)
        {
            foreach (var i in offlineCustomerOrderItems)
            {
                var customerOrderItem = ConvertOfflineItemToCustomerOrderItem(i);
                // LineItemQuantity is not stored, so it is rebuilt here. For example, 3 allocated
                // and 2 picked gives 5.
                customerOrderItem.LineItemQuantity = customerOrderItem.AllocatedQuantity + customerOrderItem.PickedQuantity;
                customerOrderItems.Add(customerOrderItem);
            }
        }

        return customerOrderItems;
    }

    /// <summary>
    /// Gets the offline TransferOrderItems from the TransferOrder that is stored locally
    /// </summary>
    /// <param name="transferOrderId"></param>
    /// <returns></returns>
    public static List<TransferOrderItemAllocation> GetOfflineTransferOrderItems(int transferOrderId)
    {

        // Unlike the customer order version, this query has no warehouse filter.
        var offlineTransferOrderItems = new List<OfflineTransferOrderItem>();
        var transferOrderItems = new List<TransferOrderItemAllocation>();


        lock (locker)
        {
            offlineTransferOrderItems = BaseConn.Query<OfflineTransferOrderItem>("select * from offlinetransferorderitem where TransferOrderId = ? and CompanyId = ? order by LocationName ASC", transferOrderId, App.Settings.lastcompanyid);
        }

        if (offlineTransferOrderItems != null)
        {
            foreach (var i in offlineTransferOrderItems)
            {
                var transferOrderItem = ConvertOfflineItemToTransferOrderItem(i);
                // Rebuilt the same way as for customer order items, for example 4 allocated and 1
                // picked gives 5.
                transferOrderItem.LineItemQuantity = transferOrderItem.AllocatedQuantity + transferOrderItem.PickedQuantity;
                transferOrderItems.Add(transferOrderItem);
            }
        }

        return transferOrderItems;
    }

    /// <summary>
    /// Using this to optimize the loading processes so that they don't have to check every serial against every customer order item, instead gets all customer order serials and
    /// maps them so that customer order items can reference them when needed
    /// </summary>
    /// <param name="customerOrderId"></param>
    /// <returns></returns>
    public static Dictionary<Tuple<int, int>, List<Serial>> GetAvailableOfflineCustomerOrderSerials(int customerOrderId)
    {
        // Groups the serials available to one customer order by (IMasterId, LocationId). For
        // example, serials A and B for item 10 at location 4, plus C for item 10 at location 5,
        // give {(10,4): [A, B], (10,5): [C]}. Tuple compares by value, so equal pairs share one
        // key.
        var offlineSerials = new List<OfflineSerial>();
        var serials = new List<Serial>();
        var serialsByItemLoc = new Dictionary<Tuple<int, int>, List<Serial>>();

        lock (locker)
        {
            // Limited to the logged-in user's warehouse as well as the company.
            offlineSerials = BaseConn.Query<OfflineSerial>("select * from offlineserial where AvailableForCustomerOrderId = ? and CompanyId = ? and WarehouseId = ?", customerOrderId, App.Settings.lastcompanyid, App.LoggedInUser.whid);
        }

        if (offlineSerials != null)
        {
            foreach (var serial in offlineSerials)
            {
                var s = ConvertOfflineSerialToSerial(serial);
                serials.Add(s);
            }

            foreach (var serial in serials)
            {
                var key = new Tuple<int, int>(serial.Item.IMasterId, serial.Location.Id);

                // A one-element list is built on every pass but is only stored when the key is
                // new; otherwise the serial is appended to the existing list.
                var serialList = new List<Serial>();
                serialList.Add(serial);

                if (serialsByItemLoc.ContainsKey(key))
                {
                    serialsByItemLoc[key].Add(serial);
                }
                else
                {
                    serialsByItemLoc.Add(key, serialList);
                }
            }
        }

        return serialsByItemLoc;
    }

    /// <summary>
    /// Same as GetAvailableOfflineCustomerOrderSerials but for transfer orders
    /// </summary>
    /// <param name="transferOrderId"></param>
    /// <returns></returns>
    public static Dictionary<Tuple<int, int>, List<Serial>> GetAvailableOfflineTransferOrderSerials(int transferOrderId)
    {
        // Same grouping as the customer order version, but the query has no warehouse filter.
        var offlineTransferSerials = new List<OfflineSerial>();
        var serials = new List<Serial>();
        var serialsByItemLoc = new Dictionary<Tuple<int, int>, List<Serial>>();

        lock (locker)
        {
            offlineTransferSerials = BaseConn.Query<OfflineSerial>("select * from offlineserial where AvailableForTransferOrderId = ? and CompanyId = ?", transferOrderId, App.Settings.lastcompanyid);
        }

        if (offlineTransferSerials != null)
        {
            foreach (var serial in offlineTransferSerials)
            {
                var s = ConvertOfflineSerialToSerial(serial);
                serials.Add(s);
            }

            foreach (var serial in serials)
            {
                var key = new Tuple<int, int>(serial.Item.IMasterId, serial.Location.Id);

                var serialList = new List<Serial>();
                serialList.Add(serial);

                if (serialsByItemLoc.ContainsKey(key))
                {
                    serialsByItemLoc[key].Add(serial);
                }
                else
                {
                    serialsByItemLoc.Add(key, serialList);
                }
            }
        }

        return serialsByItemLoc;
    }

    #endregion
    #region Conversion Functions
    /// <summary>
    /// When an existing row is passed in, that same object is filled and returned; otherwise a new
    /// one is created. CompanyId comes from App.Settings, not from the order.
    /// </summary>
    public static OfflineOrder ConvertOrderToOffline(Order order, OfflineOrder? offlineOrder = null)
    {
        if (offlineOrder == null)
        {
            offlineOrder = new OfflineOrder();
        }

        offlineOrder.CustomerOrderId = order.CustomerOrderId;
        offlineOrder.TransferOrderId = order.TransferOrderId;
        offlineOrder.OrderNumber = order.OrderNumber;
        offlineOrder.CustomerFullName = order.CustomerFullName;
        offlineOrder.OrderedDate = order.OrderedDate;
        offlineOrder.PickClaimerId = order.PickClaimerId;
        offlineOrder.ColorIndex = order.ColorIndex;
        offlineOrder.PartiallyAllocated = order.PartiallyAllocated;
        offlineOrder.CompanyId = App.Settings.lastcompanyid;
        offlineOrder.PickedCount = order.PickedCount;
        offlineOrder.DropShipCount = order.DropShipCount;
        offlineOrder.OrderedCount = order.OrderedCount;
        offlineOrder.WhId = order.WhId;
        return offlineOrder;
    }

    /// <summary>
    /// Copies the same fields back except CompanyId, which the Order built here does not receive.
    /// </summary>
    public static Order ConvertOfflineToOrder(OfflineOrder offlineOrder)
    {
        var order = new Order
        {
            CustomerOrderId = offlineOrder.CustomerOrderId,
            TransferOrderId = offlineOrder.TransferOrderId,
            OrderNumber = offlineOrder.OrderNumber,
            CustomerFullName = offlineOrder.CustomerFullName,
            OrderedDate = offlineOrder.OrderedDate,
            PickClaimerId = offlineOrder.PickClaimerId,
            ColorIndex = offlineOrder.ColorIndex,
            PartiallyAllocated = offlineOrder.PartiallyAllocated,
            PickedCount = offlineOrder.PickedCount,
            DropShipCount = offlineOrder.DropShipCount,
            OrderedCount = offlineOrder.OrderedCount,
            WhId = offlineOrder.WhId
        };

        return order;
    }

    /// <summary>
    /// Flattens an allocation into one row. A null CustomerOrder, Company, ItemMaster, Warehouse or
    /// Location on the item throws, because each one is dereferenced.
    /// </summary>
    public static OfflineCustomerOrderItem ConvertCustomerOrderItemToOffline(CustomerOrderItemAllocation item, OfflineCustomerOrderItem? offlineitem = null)
    {
        if (offlineitem == null)
        {
            offlineitem = new OfflineCustomerOrderItem();
        }

        offlineitem.CustomerOrderItemId = item.CustomerOrderItemId;
        offlineitem.CustomerOrderId = item.CustomerOrder.CustomerOrderId;

        //Account for internal too
        offlineitem.CompanyId = item.Company.CompanyId;

        offlineitem.IMasterId = item.ItemMaster.IMasterId;
        offlineitem.SKU = item.ItemMaster.SKU;
        offlineitem.UPC = item.ItemMaster.UPC;
        offlineitem.Description = item.ItemMaster.Description;

        offlineitem.OrderQuantity = item.OrderQuantity;
        offlineitem.OrderUOM = item.OrderUOM;
        offlineitem.Quantity = item.Quantity;
        offlineitem.CustomerPrice = item.CustomerPrice;
        offlineitem.DiscountPercentage = item.DiscountPercentage;
        offlineitem.PartOfKit = item.PartOfKit;
        offlineitem.ColorIndex = item.ColorIndex;
        offlineitem.WarehouseId = item.Warehouse.WarehouseId;
        offlineitem.WarehouseName = item.Warehouse.WarehouseName;
        offlineitem.LocationId = item.Location.Id;
        offlineitem.LocationName = item.Location.Name;
        offlineitem.AllocatedQuantity = item.AllocatedQuantity;
        offlineitem.PickedQuantity = item.PickedQuantity;
        offlineitem.ShippedQuantity = item.ShippedQuantity;
        offlineitem.LotNumber = item.LotNumber;
        offlineitem.ExpirationDate = item.ExpirationDate;
        offlineitem.Serialized = item.Serialized;

        return offlineitem;
    }

    /// <summary>
    /// Rebuilds the nested objects as Mini instances holding only the stored columns.
    /// LineItemQuantity is left for callers such as GetOfflineCustomerOrderItems to compute.
    /// </summary>
    public static CustomerOrderItemAllocation ConvertOfflineItemToCustomerOrderItem(OfflineCustomerOrderItem offlineItem)
    {
        var coi = new CustomerOrderItemAllocation();
        var co = new CustomerOrderMini();

        co.CustomerOrderId = offlineItem.CustomerOrderId;

        var c = new CompanyMini();
        c.CompanyId = offlineItem.CompanyId;

        var im = new ItemMasterMini();
        im.IMasterId = offlineItem.IMasterId;
        im.Description = offlineItem.Description;
        im.SKU = offlineItem.SKU;
        im.UPC = offlineItem.UPC;

        var w = new WarehouseMini();
        w.WarehouseId = offlineItem.WarehouseId;
        w.WarehouseName = offlineItem.WarehouseName;

        // The location is created here but filled only after the quantity fields; it is assigned
        // to the allocation further down.
        var l = new LocationMini();

        coi.CustomerOrderItemId = offlineItem.CustomerOrderItemId;
        coi.CustomerOrder = co;
        coi.Company = c;
        coi.ItemMaster = im;

        coi.OrderQuantity = offlineItem.OrderQuantity;
        coi.OrderUOM = offlineItem.OrderUOM;
        coi.Quantity = offlineItem.Quantity;
        coi.CustomerPrice = offlineItem.CustomerPrice;
        coi.DiscountPercentage = offlineItem.DiscountPercentage;
        coi.PartOfKit = offlineItem.PartOfKit;
        coi.ColorIndex = offlineItem.ColorIndex;

        l.Id = offlineItem.LocationId;
        l.Name = offlineItem.LocationName;

        coi.Warehouse = w;
        coi.Location = l;

        coi.AllocatedQuantity = offlineItem.AllocatedQuantity;
        coi.PickedQuantity = offlineItem.PickedQuantity;
        coi.ShippedQuantity = offlineItem.ShippedQuantity;
        coi.LotNumber = offlineItem.LotNumber;
        coi.ExpirationDate = offlineItem.ExpirationDate;
        coi.Serialized = offlineItem.Serialized;

        return coi;
    }

    /// <summary>
    /// Transfer items store UOM instead of OrderUOM and carry no price, discount, kit flag or
    /// shipped quantity.
    /// </summary>
    public static OfflineTransferOrderItem ConvertTransferOrderItemToOffline(TransferOrderItemAllocation item, OfflineTransferOrderItem? offlineitem = null)
    {
        if (offlineitem == null)
        {
            offlineitem = new OfflineTransferOrderItem();
        }

        offlineitem.TransferOrderItemId = item.TransferOrderItemId;
        offlineitem.TransferOrderId = item.TransferOrder.TransferOrderId;

        offlineitem.CompanyId = item.Company.CompanyId;

        offlineitem.IMasterId = item.ItemMaster.IMasterId;
        offlineitem.SKU = item.ItemMaster.SKU;
        offlineitem.UPC = item.ItemMaster.UPC;
        offlineitem.Description = item.ItemMaster.Description;

        offlineitem.Quantity = item.Quantity;
        offlineitem.UOM = item.UOM;
        offlineitem.ColorIndex = item.ColorIndex;
        offlineitem.WarehouseId = item.Warehouse.WarehouseId;
        offlineitem.WarehouseName = item.Warehouse.WarehouseName;
        offlineitem.LocationId = item.Location.Id;
        offlineitem.LocationName = item.Location.Name;
        offlineitem.AllocatedQuantity = item.AllocatedQuantity;
        offlineitem.PickedQuantity = item.PickedQuantity;
        offlineitem.LotNumber = item.LotNumber;
        offlineitem.ExpirationDate = item.ExpirationDate;
        offlineitem.Serialized = item.Serialized;

        return offlineitem;
    }

    /// <summary>
    /// Mirrors ConvertOfflineItemToCustomerOrderItem for transfer items. LineItemQuantity is again
    /// left to the caller.
    /// </summary>
    public static TransferOrderItemAllocation ConvertOfflineItemToTransferOrderItem(OfflineTransferOrderItem offlineItem)
    {
        var toi = new TransferOrderItemAllocation();
        var to = new TransferOrderMini();

        to.TransferOrderId = offlineItem.TransferOrderId;

        var c = new CompanyMini();
        c.CompanyId = offlineItem.CompanyId;

        var im = new ItemMasterMini();
        im.IMasterId = offlineItem.IMasterId;
        im.Description = offlineItem.Description;
        im.SKU = offlineItem.SKU;
        im.UPC = offlineItem.UPC;

        var w = new WarehouseMini();
        w.WarehouseId = offlineItem.WarehouseId;
        w.WarehouseName = offlineItem.WarehouseName;

        var l = new LocationMini();
        l.Id = offlineItem.LocationId;
        l.Name = offlineItem.LocationName;

        toi.TransferOrderItemId = offlineItem.TransferOrderItemId;
        toi.TransferOrder = to;
        toi.Company = c;
        toi.ItemMaster = im;

        toi.UOM = offlineItem.UOM;
        toi.Quantity = offlineItem.Quantity;
        toi.ColorIndex = offlineItem.ColorIndex;
        toi.Warehouse = w;
        toi.Location = l;
        toi.AllocatedQuantity = offlineItem.AllocatedQuantity;
        toi.PickedQuantity = offlineItem.PickedQuantity;
        toi.LotNumber = offlineItem.LotNumber;
        toi.ExpirationDate = offlineItem.ExpirationDate;
        toi.Serialized = offlineItem.Serialized;

        return toi;
    }

    /// <summary>
    /// Copies identity, reservation, company, item, warehouse and location fields. It never sets
    /// AvailableForCustomerOrderId or AvailableForTransferOrderId, so each caller assigns those.
    /// </summary>
    public static OfflineSerial ConvertSerialToOfflineSerial(Serial serial, OfflineSerial? offlineSerial = null)
    {
        if (offlineSerial == null)
        {
            offlineSerial = new OfflineSerial();
        }

        offlineSerial.SerialId = serial.SerialId;
        offlineSerial.SerialNumber = serial.SerialNumber;
        offlineSerial.ClientId = serial.ClientId;
        offlineSerial.ReserveForOrderId = serial.ReserveForOrderId;
        offlineSerial.ReserveForTransferId = serial.ReserveForTransferId;
        
        offlineSerial.CompanyId = serial.Company.CompanyId;

        offlineSerial.IMasterId = serial.Item.IMasterId;
        offlineSerial.SKU = serial.Item.SKU;
        offlineSerial.UPC = serial.Item.UPC;
        offlineSerial.Description = serial.Item.Description;

        offlineSerial.WarehouseId = serial.Warehouse.WarehouseId;
        offlineSerial.WarehouseName = serial.Warehouse.WarehouseName;
        offlineSerial.LocationId = serial.Location.Id;
        offlineSerial.LocationName = serial.Location.Name;

        return offlineSerial;
    }

    /// <summary>
    /// Rebuilds the Serial and its nested Mini objects from the flat columns; AvailableFor ids are
    /// not carried over.
    /// </summary>
    public static Serial ConvertOfflineSerialToSerial(OfflineSerial offlineSerial)
    {

        var serial = new Serial();

        var c = new CompanyMini();
        var im = new ItemMasterMini();
        var w = new WarehouseMini();
        var l = new LocationMini();

        serial.SerialId = offlineSerial.SerialId;
        serial.SerialNumber = offlineSerial.SerialNumber;
        serial.ClientId = offlineSerial.ClientId;
        serial.ReserveForOrderId = offlineSerial.ReserveForOrderId;
        serial.ReserveForTransferId = offlineSerial.ReserveForTransferId;

        c.CompanyId = offlineSerial.CompanyId;
        serial.Company = c;

        im.IMasterId = offlineSerial.IMasterId;
        im.SKU = offlineSerial.SKU;
        im.UPC = offlineSerial.UPC;
        serial.Item = im;
        // Description is set through serial.Item, which is the same ItemMasterMini as im.
        serial.Item.Description = offlineSerial.Description;

        w.WarehouseId = offlineSerial.WarehouseId;
        w.WarehouseName = offlineSerial.WarehouseName;
        serial.Warehouse = w;

        l.Id = offlineSerial.LocationId;
        l.Name = offlineSerial.LocationName;
        serial.Location = l;

        return serial;
    }
    #endregion
    #region Exception Handling

    /// <summary>
    /// Gets the ids of the customer orders the logged in user has picked
    /// </summary>
    /// <returns></returns>
    public static HashSet<int> GetPickedCustomerOrderIds()
    {
        // Returns each customer order id that has at least one pick row for the logged-in user and
        // current company. Only customerorderid is selected, so it is the only field read from
        // each result.
        lock (locker)
        {
            var customerOrderPicked = BaseConn.Query<CustomerOrderPick>("select distinct customerorderid from customerorderpick " +
                                                                        "where userid = ? and companyid = ?",
                                                                        App.LoggedInUser.userid, App.Settings.lastcompanyid);

            var customerOrderIdListPicked = new HashSet<int>();

            foreach (var picked in customerOrderPicked)
            {
                customerOrderIdListPicked.Add(picked.customerorderid);
            }       
            return customerOrderIdListPicked;
        }
    }

    /// <summary>
    /// Checks every customerorderpickserial row in the current company, across all orders and
    /// users. A serial is reported as scanned if any row matches.
    /// </summary>
    public static bool IsSerialScanned(string serial)
    {
        lock (locker)
        {
            var customerOrderSerialPicked = BaseConn.Query<CustomerOrderPickSerial>("select * from customerorderpickserial " +
                                                                             "where serial = ? and companyid = ?",
                                                                             serial, App.Settings.lastcompanyid);
            if (customerOrderSerialPicked.Count == 0)
            {
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Pick rows are limited to the logged-in user, but the serial delete matches on order and
    /// company only, since those rows carry no userid.
    /// </summary>
    public static void RemoveCustomerOrderPickById(int customerOrderId)
    {
        lock (locker)
        {
            BaseConn.Execute("delete from customerorderpick where customerorderid = ? and userid = ? and companyid = ?",
                             customerOrderId, App.LoggedInUser.userid, App.Settings.lastcompanyid);

            BaseConn.Execute("delete from customerorderpickserial where customerorderid = ? and companyid = ?",
                             customerOrderId, App.Settings.lastcompanyid);
        }
    }
    #endregion
}
