/*
 * Reads purchase order headers and lines from the inventory database and records what is received
 * against them, each database call made under the shared locker. GetPurchaseOrder builds a
 * PurchaseOrder from a header and its lines, copying user fields from matching item masters. The
 * three SaveReceivedItem overloads insert receiveditem rows stamped with the current UTC time as a
 * "yyyy-MM-dd HH:mm:ss" string; they return 0 instead of throwing when the insert fails. The read
 * methods join receiveditem with receivedserial on polid into the ForRest models.
 * GetReceivableCounts adds purchase orders and transfer receipts for the user's warehouse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core.Rest;
using System.Threading.Tasks;
using Core.SimpleViews.Receiving.Models;

namespace Core.Data
{
    public class PurchaseOrderDataAccess : InventoryDataAccess
    {
        public static List<PurchaseOrderHeader> GetPurchaseOrderHeaders()
        {
            lock (locker)
            {
                // Every header, with no warehouse filter.
                return InventoryConn.Query<PurchaseOrderHeader>($"select * from poheader");
            }
        }

        public static List<PurchaseOrderHeader> GetPurchaseOrderHeadersForWarehouse(int whid)
        {
            lock (locker)
            {
                return InventoryConn.Query<PurchaseOrderHeader>("select * from poheader where whid = ?", whid);
            }
        }
        
        public static PurchaseOrder GetPurchaseOrder(int pohid)
        {
            lock (locker)
            {
                var purchaseOrder = new PurchaseOrder();
                // Get throws when no header has this pohid, so a missing order is not returned as
                // empty.
                var headerModel = InventoryConn.Get<PurchaseOrderHeader>(pohid);

                purchaseOrder.MapHeaderFields(headerModel);
            
                var items = InventoryConn.Query<PurchaseOrderLine>($"select * from poline where pohid = ?", pohid);
                // GetItemMasters returns only active items, limited to the user's categories when
                // restricted. Lines whose item falls outside that set keep their own user fields.
                // Each line is matched with a linear Find over that list.
                var itemMasters = ItemMasterDataAccess.GetItemMasters();
                foreach (var item in items)
                {
                    var itemMasterMatch = itemMasters.Find(x => x.imasterid == item.polimasterid);
                    if (itemMasterMatch != null)
                    {
                        item.userfield1 = itemMasterMatch.userfield1;
                        item.userfield2 = itemMasterMatch.userfield2;
                        item.userfield3 = itemMasterMatch.userfield3;
                        item.userfield4 = itemMasterMatch.userfield4;
                        item.userfield5 = itemMasterMatch.userfield5;
                    }
                }

                purchaseOrder.Items = items;

                return purchaseOrder;
            }
        }
        
        public static double GetUnSavedDeliveredForPurchaseOrderItem(int polid)
        {
            lock (locker)
            {
                // An aggregate without GROUP BY always returns exactly one row, so result[0]
                // exists even when no receiveditem row has this polid; in that case the SQL sum is
                // NULL.
                var result = InventoryConn.Query<ReceivedItem>("select sum(deliveredquantity) as deliveredquantity from receiveditem where polid = ?", polid);

                return result[0].deliveredquantity;
            }
        }
        
        public static int SaveReceivedItem(PurchaseOrderLine item, double deliveredQuantity, decimal unitCost, int locationId, string lotNumber = "")
        {
            lock (locker)
            {
                // The UOM comes from the order line, and the expiry is fixed at "0001-01-01
                // 00:00:00", the same text DateTime.MinValue gives in the other overload.
                var newItem = new ReceivedItem
                {
                    polid = item.polid,
                    pohid = item.pohid,
                    invlocationid = locationId,
                    delivereduom = item.poluom,
                    deliveredquantity = deliveredQuantity,
                    purchasedprice = unitCost,
                    datedelivered = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}",
                    lotnumber = lotNumber,
                    expirydate = "0001-01-01 00:00:00"
                };

                try
                {
                    // sqlite-net's Insert returns the number of rows added, so success gives 1;
                    // any exception is written to the console and 0 is returned.
                    return InventoryConn.Insert(newItem);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return 0;
                }
            }
        }

        public static int SaveReceivedItem(ReceivableDetailsModel item, ReceivedEntryModel itemDetails = null)
        {
            lock (locker)
            {
                // The two .Value reads throw when the ids are null; they run before the try, so
                // that exception reaches the caller. When itemDetails is given, its location,
                // quantity, lot and expiry replace the item's. For example, Quantity 5 and
                // LocationId 3 override ReceivedQuantity and LocationId. Without itemDetails the
                // lot is "" and the expiry is DateTime.MinValue's text.
                var newItem = new ReceivedItem
                {
                    polid = item.PurchaseOrderLineId.Value,
                    pohid = item.PurchaseOrderHeaderId.Value,
                    invlocationid = itemDetails?.LocationId ?? item.LocationId,
                    delivereduom = item.Uom,
                    deliveredquantity = itemDetails?.Quantity ?? item.ReceivedQuantity,
                    purchasedprice = item.UnitPrice,
                    datedelivered = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}",
                    lotnumber = itemDetails?.LotNumber ?? "",
                    expirydate = itemDetails?.ExpirationDate.HasValue == true ? $"{itemDetails.ExpirationDate:yyyy-MM-dd HH:mm:ss}" : $"{DateTime.MinValue:yyyy-MM-dd HH:mm:ss}"
                };

                try
                {
                    return InventoryConn.Insert(newItem);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return 0;
                }
            }
        }

        /// <summary>
        /// Runs the insert synchronously on the caller's thread and returns an already-completed
        /// task. The insert count is discarded, so a failed insert (0) is not reported.
        /// </summary>
        public static Task SaveReceivedItemAsync(ReceivableDetailsModel item, ReceivedEntryModel itemDetails = null)
        {
            SaveReceivedItem(item, itemDetails);
            return Task.CompletedTask;
        }

        
        /// <summary>
        /// Like the overload above, the location comes from the locationId argument.
        /// </summary>
        public static int SaveReceivedItem(PurchaseOrderLine item, double deliveredQuantity, decimal unitCost, int locationId, DateTime expiryDate, string lotNumber)
        {
            lock (locker)
            {
                // Here the expiry is formatted from the argument and the lot has no default.
                var newItem = new ReceivedItem
                {
                    polid = item.polid,
                    pohid = item.pohid,
                    invlocationid = locationId,
                    delivereduom = item.poluom,
                    deliveredquantity = deliveredQuantity,
                    purchasedprice = unitCost,
                    datedelivered = $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}",
                    expirydate = $"{expiryDate:yyyy-MM-dd HH:mm:ss}",
                    lotnumber = lotNumber
                };
                try
                {
                    return InventoryConn.Insert(newItem);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                    return 0;
                }
            }
        }


        public static int SaveReceivedNoPoItem(ReceivedNoPoItem receivedItem)
        {
            lock (locker)
            {
                // Unlike the receiveditem overloads, no try surrounds this insert, so exceptions
                // reach the caller.
                return InventoryConn.Insert(receivedItem);
            }
        }


        public static int SaveReceivedReceiptNoPo(Receipt receipt)
        {
            lock (locker)
            {
                return InventoryConn.Insert(receipt);
            }
        }
        
        /// <summary>
        /// Each source is read on its own. A failure in either counts as zero rather than failing
        /// the whole count, so four headers and a failing transfer query give "4". The called
        /// methods take their own locks.
        /// </summary>
        public static string GetReceivableCounts()
        {
            List<PurchaseOrderHeader> purchaseOrderHeaders;
            try
            {  
                purchaseOrderHeaders = GetPurchaseOrderHeadersForWarehouse(App.LoggedInUser.whid);
            }
            catch (Exception)
            {
                purchaseOrderHeaders = new();
            }
            
            List<TransferOrderReceive> transferOrderReceives;
            try
            {
                transferOrderReceives = TransferOrderReceiveDataAccess.GetTransferOrderReceives(App.Settings.lastcompanyid, App.LoggedInUser.whid);
            }
            catch (Exception)
            {
                transferOrderReceives = new();
            }

            return (purchaseOrderHeaders.Count + transferOrderReceives.Count).ToString();
        }
        
        public static List<ReceivedItemForRest> GetReceivedItems()
        {
            lock (locker)
            {
                try
                {
                    // The left join keeps items without a serial, filling serialno with '' and
                    // serialinvlocationid with 0. An item with several serials on its polid
                    // appears once per serial.
                    var query =
                        $"select ri.*, ifnull(rs.serialno, '') as serialno, ifnull(rs.invlocationid, 0) as serialinvlocationid " +
                        $"from receiveditem ri left join receivedserial rs on  ri.polid = rs.polid";
                    return InventoryConn.Query<ReceivedItemForRest>(query);
                }
                catch (Exception)
                {
                    // A failed query yields null rather than an empty list.
                    return null;
                }
            }
        }
        
        public static List<Receipt> GetReceipts()
        {
            lock (locker)
            {
                return InventoryConn.Query<Receipt>($"select * from receipt");
            }
        }
        
        public static List<ReceivedNoPoItemForRest> GetReceivedNoPoItemsForReceipt(int receiptId)
        {
            lock (locker)
            {
                // Reads from receiveditem filtered by receiptid. There is no ifnull here, so rows
                // without a serial come back with NULL serial columns.
                var query =
                    $"select rnpi.*, rnps.serialno, rnps.invlocationid as serialinvlocationid " +
                    $"from receiveditem rnpi left join receivedserial rnps on rnpi.polid = rnps.polid " +
                    $"where rnpi.receiptid = ?";
                return InventoryConn.Query<ReceivedNoPoItemForRest>(query, receiptId);
            }
        }
        
    }
}
