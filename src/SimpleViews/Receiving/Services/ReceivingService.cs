/*
 * Builds the list of orders a user can receive: purchase orders for the user's warehouse plus
 * transfer orders from the offline store. The work runs on a background thread and returns an
 * empty list when nobody is logged in. Purchase orders are filtered by the user's allowed
 * suppliers when supplier restriction is on. All purchase orders come first in the result,
 * followed by the transfer orders.
 */
using Core.Data;
using Core.SimpleViews.Receiving.Models;
using Core.Rest;

namespace Core.SimpleViews.Receiving.Services
{
    public class ReceivingService : IReceivableService
    {
        public Task<IReadOnlyList<ReceivableOrderModel>> LoadDataAsync()
        {
            // Task.Run moves the blocking data-access calls onto the thread pool, so awaiting this
            // does not stall the caller.
            return Task.Run(() =>
            {
                if (App.LoggedInUser == null)
                    return (IReadOnlyList<ReceivableOrderModel>)new List<ReceivableOrderModel>();
                // The 256 is only an initial capacity, and the list grows past it as needed.
                List<ReceivableOrderModel> results = new List<ReceivableOrderModel>(256);

                List<PurchaseOrderHeader> allPurchaseOrders = PurchaseOrderDataAccess.GetPurchaseOrderHeadersForWarehouse(App.LoggedInUser.whid);

                if (App.LoggedInUser.restrictsuppliers)
                {
                    List<int> restrictedSupplierIds = UserDataAccess.GetUserRestrictSupplierIds(App.LoggedInUser.userid);
                    // Putting the ids into a HashSet makes each per-order membership check a hash
                    // lookup and drops duplicate supplier ids.
                    HashSet<int> restrictedSuppliers = new HashSet<int>(restrictedSupplierIds);
                    results.AddRange(allPurchaseOrders.Where(po => restrictedSuppliers.Contains(po.pohsupplierid)).Select(po => new ReceivableOrderModel
                    {
                        PurchaseOrderId = po.pohid,
                        SupplierId = po.pohsupplierid,
                        SupplierName = po.suppliername,
                        PurchaseOrderAltId = po.pohaltid,
                        PurchaseOrderWarehouseId = po.whid
                    }));
                }
                else
                {
                    results.AddRange(allPurchaseOrders.Select(po => new ReceivableOrderModel
                    {
                        PurchaseOrderId = po.pohid,
                        SupplierId = po.pohsupplierid,
                        SupplierName = po.suppliername,
                        PurchaseOrderAltId = po.pohaltid,
                        PurchaseOrderWarehouseId = po.whid
                    }));
                }

                var transferOrders = OfflineManager.GetTransferOrderReceives();
                // Only transfer orders with Shipped of at least 1 are kept, so Shipped is true for
                // every included entry; an order with Shipped 0 is left out. A missing
                // OriginWarehouse gives an id of 0 and an empty name.
                results.AddRange(transferOrders.Where(to => to.Shipped >= 1).Select(to => new ReceivableOrderModel
                {
                    TransferOrderId = to.TransferOrderId,
                    OfflineTransferOrderId = to.OfflineTransferOrderReceiveId,
                    OriginWarehouseId = to.OriginWarehouse?.WarehouseId ?? 0,
                    OriginWarehouseName = to.OriginWarehouse?.WarehouseName ?? "",
                    Shipped = to.Shipped > 0
                }));

                return (IReadOnlyList<ReceivableOrderModel>)results;
            });
        }
    }
}
