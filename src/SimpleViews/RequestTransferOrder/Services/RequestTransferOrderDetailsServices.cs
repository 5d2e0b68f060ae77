using Core.Data;

namespace Core.SimpleViews.RequestTransferOrder.Services;

/// <summary>
/// Provides access to transfer order details for the receive and request flows.
/// </summary>
public class RequestTransferOrderDetailsServices : IRequestTransferOrderDetialsService
{
    /// <summary>
    /// Retrieves the transfer order details for the provided transfer order.
    /// </summary>
    /// <param name="isReceive">Indicates whether the item is for a receive transfer order</param>
    /// <param name="offlineTransferOrderReceiveId">The unique identifier used to look up the local transfer order receive</param>
    /// <param name="offlineTransferOrderRequestId">The unique identifier used to look up the local transfer order request</param>
    /// <returns>An awaitable task that resolves to the transfer order item details</returns>
    public Task<IReadOnlyList<RequestTransferOrderDetailsRowVm>> GetTransferOrderDetailsAsync(
        bool isReceive,
        int offlineTransferOrderReceiveId = 0,
        int offlineTransferOrderRequestId = 0)
    {
        // The lookup and stock refresh run synchronous SQLite calls, so the whole body runs on a
        // pool thread to keep the UI thread free.
        return Task.Run<IReadOnlyList<RequestTransferOrderDetailsRowVm>>(() =>
        {
            // Get all detail rows linked to the active transfer order receive
            var rows = TransferOrderReceiveDataAccess.GetItemsForTransferOrder(
                isReceive ? offlineTransferOrderReceiveId : offlineTransferOrderRequestId,
                isReceive);

            // With no rows there is no origin or destination to read, so the empty list is
            // returned before indexing the first row.
            if (rows.Count == 0)
            {
                return rows;
            }

            // Cache the first occurance of origin and destination ids
            var originId = rows[0].OriginId;
            // Every row is taken to share the origin and destination of the first row; the stock
            // batch and refresh use only these two ids.
            var destinationId = rows[0].DestinationId;

            // Collect all item ids from the transfer order
            var itemIds = rows.Select(i => i.ItemId).ToList();

            // Query warehouse-specific stock for all items in one batch
            var warehouseDataMap = ItemMasterWarehouseDataAccess
                .GetItemMasterWhBatchForTransferOrder(destinationId, originId, itemIds)
                .ToDictionary(w => w.imasterid);

            // Hydrate cached stock fields on each row
            foreach (var row in rows)
            {
                // Rows with no warehouse record keep whatever cached values the lookup gave them.
                if (warehouseDataMap.TryGetValue(row.ItemId, out var warehouseData))
                {
                    // Fractional stock is truncated toward zero, so 4.7 on hand shows as 4.
                    row.CachedInStock = (int)warehouseData.stock;
                    row.CachedParLevel = warehouseData.parLevel;
                    row.CachedStockAvailable = (int)warehouseData.stockAtRequestedWarehouse;
                }
            }

            // Refresh live stock from the local inventory for the relevant warehouses
            RefreshStockFromInventory(rows, destinationId, false);

            return rows;
        });
    }

    /// <summary>
    /// Retrieves items that need to be replenished in a warehouse based on their par levels.
    /// Returns items where current stock is below their configured par level.
    /// </summary>
    /// <param name="destinationWarehouseId">The warehouse ID that needs replenishment</param>
    /// <param name="originWarehouseId">The warehouse ID to request stock from</param>
    /// <returns>An awaitable task that resolves to a list of items needing replenishment</returns>
    public Task<IReadOnlyList<RequestTransferOrderDetailsRowVm>> AutoReplenishItems(
        int destinationWarehouseId, 
        int originWarehouseId)
    {
        // Same threading reason as the details lookup: the data access calls block.
        return Task.Run<IReadOnlyList<RequestTransferOrderDetailsRowVm>>(() =>
        {
            // Get items that have par levels set for the destination warehouse
            var itemsWithParLevels = ItemMasterWarehouseDataAccess.GetItemsWithParLevel(destinationWarehouseId, originWarehouseId);
            // Get item IDs
            var itemIds = itemsWithParLevels.Select(i => i.imasterid).ToList();

            // Get warehouse data for these items
            var warehouseDataMap = ItemMasterWarehouseDataAccess
                .GetItemMasterWhBatchForTransferOrder(destinationWarehouseId, originWarehouseId, itemIds)
                .ToDictionary(w => w.imasterid);

            // Convert to row view models with warehouse data
            var itemsNeedingReplenishment = itemsWithParLevels
                .Select(item => ConvertOfflineItemToRowWithData(item, warehouseDataMap, originWarehouseId, destinationWarehouseId))
                .ToList();

            // Refresh stock from inventory for the items we're returning
            RefreshStockFromInventory(itemsNeedingReplenishment, destinationWarehouseId, true);

            // Filter to only items where stock is below par level
            return itemsNeedingReplenishment
                .Where(r => r.CachedInStock < r.CachedParLevel)
                .ToList();
        });
    }

    private RequestTransferOrderDetailsRowVm ConvertOfflineItemToRowWithData(
        OfflineTransferOrderRequestItems item,
        Dictionary<int, OfflineTransferOrderRequestItems> warehouseDataMap,
        int originId,
        int destinationId)
    {
        return new RequestTransferOrderDetailsRowVm
        {
            ItemId = item.imasterid,
            Sku = item.sku,
            Description = item.description,
            RequestedQuantity = (int)item.requestCount,
            OriginId = originId,
            DestinationId = destinationId,
            CachedInStock = (int)item.instock,
            CachedParLevel = item.parLevel,
            CachedStockAvailable = (int)item.stockAtRequestedWarehouse,
        };
    }

    /// <summary>
    /// Live figures are only read for the warehouse the logged-in user is in, since local inventory
    /// reflects that warehouse; stock for any other warehouse keeps its cached value.
    /// </summary>
    private static void RefreshStockFromInventory(IList<RequestTransferOrderDetailsRowVm> items, int destinationWarehouseId, bool recalculateRequestQty)
    {
        // Get current warehouse ID for comparison
        int currentWarehouseId = App.LoggedInUser.whid;

        // Update destination stock if it's the current warehouse and recalculate quantity needed
        // This ensures the quantity is based on the current inventory state
        foreach (var row in items)
        {
            if (destinationWarehouseId == currentWarehouseId)
            {
                // The inventory quantity is truncated to an int before it is compared with the
                // cached stock.
                var onHand = (int)InventoryDataAccess
                    .GetInventoryFromWarehouse(destinationWarehouseId, row.ItemId);

                // When live stock matches the cached stock, the requested quantity is left as
                // loaded even when recalculation is requested.
                if (onHand != row.CachedInStock)
                {
                    row.CachedInStock = onHand;
                    
                    // Recalculate requested quantity only when flagged (auto-replenish flows)
                    if (recalculateRequestQty)
                    {
                        // Request only the shortfall up to par, never a negative amount: par 10
                        // with 7 on hand requests 3, and par 10 with 12 on hand requests 0.
                        row.RequestedQuantity = (int)Math.Max(0d, row.CachedParLevel - onHand);
                    }
                }
            }

            // Update available stock if origin is the current warehouse
            if (row.OriginId == currentWarehouseId)
            {
                // The origin is read per row here, unlike the destination, which is one id for the
                // whole list.
                var avail = (int)InventoryDataAccess
                    .GetInventoryFromWarehouse(row.OriginId, row.ItemId);

                if (avail != row.CachedStockAvailable)
                    row.CachedStockAvailable = avail;
            }
        }
    }

    /// <summary>
    /// Refresh flow for prebuilt transfer order details views.
    /// </summary>
    /// <returns>A completed task.</returns>
    public Task RefreshAsync()
    {
        // Nothing is cached here, so there is nothing to refresh and the task completes at once.
        return Task.CompletedTask;
    }
}
