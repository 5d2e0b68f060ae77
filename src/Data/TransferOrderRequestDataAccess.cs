/*
 * Moves transfer-order requests between the Rest model and the device tables.
 * SaveTransferOrderRequest flattens a request into a header row and line rows,
 * GetTransferOrderRequests rebuilds the requests for the last company, and
 * DeleteTransferOrderRequestById removes both. The rows are tied together by
 * offlineTransferOrderRequestId, which SQLite assigns when the header is inserted. Requests are
 * scoped by App.Settings.lastcompanyid on both save and read, while edits are stored as they
 * arrive.
 */
using Core.Rest;

namespace Core.Data
{
    /// <summary>
    /// Transfer-order requests kept on the device while offline (offlinetransferorderrequest and
    /// its items), and offline edits of server transfer orders (editedofflinetransferorderrequest).
    /// Every method holds the shared locker inherited from BaseDataAccess.
    /// </summary>
    public class TransferOrderRequestDataAccess : BaseDataAccess
    {
        /// <summary>
        /// The text shown as the order number of a request that has no server number yet.
        /// </summary>
        private const string NoTransferOrderNumber = "--";

        public TransferOrderRequestDataAccess()
        {

        }

        /// <summary>
        /// Stores a request and its lines for the last company. The lines are the offline items
        /// when there are any, otherwise the request's items.
        /// </summary>
        public static void SaveTransferOrderRequest(Rest.TransferOrderRequest request)
        {
            // TryParse leaves 0 when TransferOrderId is null or not a number. The "--"
            // placeholder, for example, becomes 0, which the read path turns back into "--".
            int.TryParse(request.TransferOrderId, out int transferOrderId);
            // companyId is stamped from the current lastcompanyid, the same value the read path
            // filters on, so a request saved under one company stays hidden under another. A null
            // note is stored as an empty string.
            var offlineRequest = new OfflineTransferOrderRequest
            {
                transferOrderId = transferOrderId,
                originWarehouseId = request.originWarehouseId,
                originWarehouseName = request.originWarehouseName,
                destinationWarehouseId = request.destinationWarehouseId,
                destinationWarehouseName = request.destinationWarehouseName,
                requiredBy = request.requiredBy,
                note = request.notes ?? "",
                companyId = App.Settings.lastcompanyid
            };

            var items = new List<OfflineTransferOrderRequestItems>();
            // An empty offlineItems list counts as none, so the request's items are used instead;
            // lines built from those carry no description or image.
            if (request.offlineItems != null && request.offlineItems.Count > 0)
            {
                foreach (var offlineItem in request.offlineItems)
                {
                    items.Add(new OfflineTransferOrderRequestItems
                    {
                        transferOrderItemId = offlineItem.transferOrderItemId,
                        imasterid = offlineItem.imasterid,
                        sku = offlineItem.sku,
                        description = offlineItem.description,
                        stock = offlineItem.stock,
                        requestCount = offlineItem.requestCount,
                        parLevel = offlineItem.parLevel,
                        stockAtRequestedWarehouse = offlineItem.stockAtRequestedWarehouse,
                        iMasterImage = offlineItem.iMasterImage
                    });
                }
            }
            else if (request.items != null)
            {
                foreach (var item in request.items)
                {
                    items.Add(new OfflineTransferOrderRequestItems
                    {
                        transferOrderItemId = item.id,
                        imasterid = item.itemId,
                        sku = item.sku,
                        stock = item.instock,
                        requestCount = item.quantity,
                        parLevel = item.parlevel,
                        stockAtRequestedWarehouse = item.originwarehousestock
                    });
                }
            }

            // The rows are built before taking the lock, so the lock is held only for the database
            // work. The transaction makes the header and its lines land together or not at all.
            lock (locker)
            {
                BaseConn.RunInTransaction(() =>
                {
                    // sqlite-net sets the auto-increment key on offlineRequest during Insert,
                    // which is what lets the lines be linked to it; the loop must come after this
                    // call.
                    BaseConn.Insert(offlineRequest);
                    foreach (var item in items)
                    {
                        item.offlineTransferOrderRequestId = offlineRequest.offlineTransferOrderRequestId;
                    }
                    // false stops InsertAll from opening its own transaction inside the one
                    // already running.
                    BaseConn.InsertAll(items, false);
                });
            }
            // Writes the new key back onto the caller's request, so it can later be passed to
            // DeleteTransferOrderRequestById.
            request.OfflineRequestId = offlineRequest.offlineTransferOrderRequestId;
        }

        /// <summary>
        /// The requests stored for the last company, with their lines as offline items.
        /// </summary>
        public static List<Rest.TransferOrderRequest> GetTransferOrderRequests()
        {
            var requests = new List<Rest.TransferOrderRequest>();
            lock (locker)
            {
                // Ordering by the key returns requests in the order they were saved.
                var offlineRequests = BaseConn.Query<OfflineTransferOrderRequest>(
                    "select * from offlinetransferorderrequest where companyId = ? order by offlineTransferOrderRequestId",
                    App.Settings.lastcompanyid);
                foreach (var offlineRequest in offlineRequests)
                {
                    // The nested GetOfflineTransferOrderRequestItems call takes locker again on
                    // the same thread, which a C# lock allows.
                    requests.Add(new Rest.TransferOrderRequest
                    {
                        originWarehouseId = offlineRequest.originWarehouseId,
                        originWarehouseName = offlineRequest.originWarehouseName,
                        destinationWarehouseId = offlineRequest.destinationWarehouseId,
                        destinationWarehouseName = offlineRequest.destinationWarehouseName,
                        requiredBy = offlineRequest.requiredBy,
                        notes = offlineRequest.note,
                        offlineItems = GetOfflineTransferOrderRequestItems(offlineRequest.offlineTransferOrderRequestId),
                        TransferOrderId = offlineRequest.transferOrderId > 0 ? offlineRequest.transferOrderId.ToString() : NoTransferOrderNumber,
                        OfflineRequestId = offlineRequest.offlineTransferOrderRequestId
                    });
                }
            }
            return requests;
        }

        public static List<OfflineTransferOrderRequestItems> GetOfflineTransferOrderRequestItems(int offlineTransferOrderRequestId)
        {
            lock (locker)
            {
                return BaseConn.Query<OfflineTransferOrderRequestItems>(
                    "select * from offlinetransferorderrequestitems where offlineTransferOrderRequestId = ?",
                    offlineTransferOrderRequestId);
            }
        }

        /// <summary>
        /// Deletes a stored request and its lines.
        /// </summary>
        public static void DeleteTransferOrderRequestById(int offlineTransferOrderRequestId)
        {
            lock (locker)
            {
                BaseConn.RunInTransaction(() =>
                {
                    // Lines are deleted before their header, both in one transaction, so no line
                    // is left pointing at a missing header.
                    BaseConn.Execute("delete from offlinetransferorderrequestitems where offlineTransferOrderRequestId = ?", offlineTransferOrderRequestId);
                    BaseConn.Execute("delete from offlinetransferorderrequest where offlineTransferOrderRequestId = ?", offlineTransferOrderRequestId);
                });
            }
        }

        /// <summary>
        /// Stores an offline edit (e.g. a cancel) of a transfer order, to be sent later.
        /// </summary>
        public static void SaveEditedTransferOrderRequest(EditedOfflineTransferOrderRequest edit)
        {
            lock (locker)
            {
                // Each call adds a new row; nothing here replaces an earlier edit of the same
                // order or stamps a company.
                BaseConn.Insert(edit);
            }
        }
    }
}
