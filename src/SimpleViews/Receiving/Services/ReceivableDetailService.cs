/*
 * Loads receivable lines for purchase orders and transfer orders and records what was received
 * against them. Both loaders wrap synchronous data access in Task.Run and map rows into
 * ReceivableDetailsModel. Purchase order receipts are saved line by line, with OfflineException
 * swallowed so later saves still run, and then inventory processing and a sync are attempted.
 * Transfer order receipts go through the REST layer. When the order comes back completed, the
 * local receive data is deleted; otherwise, or when offline, UpdateToItems merges the sent entries
 * back into the stored offline rows.
 */
using Core.Data;
using Core.Rest;
using Core.SimpleViews.Receiving.Models;

namespace Core.SimpleViews.Receiving.Services;

public class ReceivableDetailService : IReceivableDetailService
{
    public async Task<IReadOnlyList<ReceivableDetailsModel>> GetReceiveItemsAsync(int purchasedOrderId)
    {
        return await Task.Run(() =>
        {
            var result = PurchaseOrderDataAccess.GetPurchaseOrder(purchasedOrderId)
                .Items.Select(ReceivableDetailsModel.FromPurchaseOrderLine)
                .ToList();

            // Lines with a missing or non-positive line id are skipped. For the rest, quantity
            // delivered but not yet saved is added to both totals: with AlreadyReceivedQuantity 3
            // and 2 unsaved, it becomes 5, and ReceivedQuantity rises by the same 2.
            foreach (var item in result)
            {
                int lineId;
                if (!item.PurchaseOrderLineId.HasValue) continue;
                lineId = (int) item.PurchaseOrderLineId;
                if (lineId <= 0) continue;
                var alreadyReceivedQty = PurchaseOrderDataAccess.GetUnSavedDeliveredForPurchaseOrderItem(lineId);
                if (alreadyReceivedQty <= 0) continue;
                item.AlreadyReceivedQuantity += alreadyReceivedQty;
                item.ReceivedQuantity += alreadyReceivedQty;
            }

            return result;
        });
    }

    public Task<IReadOnlyList<ReceivableDetailsModel>> GetTransferOrderItemsAsync(int offlineTransferOrderId)
    {
        return Task.Run<IReadOnlyList<ReceivableDetailsModel>>(() =>
            TransferOrderReceiveDataAccess.GetExtendedTransferOrderItemReceives(
                    App.Settings.lastcompanyid, offlineTransferOrderId)
                .Select(ReceivableDetailsModel.FromTransferOrderItemExtra)
                .ToList());
    }

    /// <summary>
    /// Lines without received entries are skipped. The null line id check throws in the middle of
    /// the loop, so lines earlier in the list have already been saved by then.
    /// </summary>
    public async Task ReceivePurchaseOrderAsync(int purchaseOrderId, List<ReceivableDetailsModel> items)
    {
        foreach (var item in items)
        {
            if (item.PurchaseOrderLineId == null)
                throw new InvalidDataException("Purchase order line identifier is null");
            if (item.ReceivedEntries.Count > 0)
            {
                // A serialized line is saved once, followed by one serial record per entry. A
                // non-serialized line is saved once per entry instead.
                if (item.IsSerialized)
                {
                    // An OfflineException from any save is swallowed so the remaining lines and
                    // serials are still processed.
                    try
                    {
                        await PurchaseOrderDataAccess.SaveReceivedItemAsync(item);
                    }
                    catch (OfflineException) { }

                    foreach (var entry in item.ReceivedEntries)
                    {
                        if (entry.SerialNumbers == null)
                            throw new InvalidDataException("Serial number cannot be null");
                        try
                        {
                            await SerialDataAccess.SaveReceivedSerialAsync(
                                entry.SerialNumber ?? "",
                                item.PurchaseOrderLineId.GetValueOrDefault(),
                                item.ItemId,
                                item.LocationId);
                        }
                        catch (OfflineException) { }
                    }
                    continue;
                }
                foreach (var entry in item.ReceivedEntries)
                {
                    try
                    {
                        await PurchaseOrderDataAccess.SaveReceivedItemAsync(item, entry);
                    }
                    catch (OfflineException) { }
                }
                
            }
        }

        // Inventory processing and the sync run after all saves. Any failure here is swallowed, so
        // the caller sees success once the saves have finished.
        try
        {
            await SyncManager.ProcessInventoryData();
            await SyncManager.ForceSync(false);
        }
        catch (Exception) { /* intentionally blank */ }
    }

    public async Task ReceiveTransferOrderAsync(int offlineTransferOrderId, List<ReceivableDetailsModel> items)
    {
        var originalReceive =
            OfflineManager.GetTransferOrderReceive(0, App.Settings.lastcompanyid, offlineTransferOrderId);

        var offlineItems = TransferOrderReceiveDataAccess
            .GetOfflineTransferOrderItemReceives(App.Settings.lastcompanyid, offlineTransferOrderId);
        
        // ToDictionary throws if two offline rows share an OfflineTransferOrderItemId. offlineMap
        // keeps the offline rows for UpdateToItems, and restMap holds their REST copies, which
        // serve as templates.
        var offlineMap = offlineItems.ToDictionary(x => x.OfflineTransferOrderItemId);

        var restItems = offlineItems.Select(i => 
                TransferOrderReceiveDataAccess.ConvertOfflineTransferOrderItemReceiveToRest(i))
            .ToList();
        
        var restMap = restItems.ToDictionary(x => x.OfflineTransferOrderItemId);
        
        var payloadItems = new List<TransferOrderItemReceiveExtra>();

        foreach (var deliverItem in items)
        {
            // Items with no entries, or whose offline item id has no REST template, add nothing to
            // the payload.
            if (deliverItem.ReceivedEntries is not { Count: > 0 }) continue;
            if (!restMap.TryGetValue(deliverItem.OfflineTransferOrderItemId!.Value, out var restTemplate)) continue;

            foreach (var entry in deliverItem.ReceivedEntries)
            {
                // Each entry becomes its own copy of the template. ReceivedQuantity is the entry's
                // quantity alone, DeliveredQuantity adds that quantity to the template's value,
                // and the entry's serials are joined with commas.
                var item = new TransferOrderItemReceiveExtra(restTemplate);
                var quantity = (float)entry.Quantity;
                item.LocationId = entry.LocationId;
                item.ReceivedQuantity = quantity;
                item.DeliveredQuantity += quantity;
                item.SerialNumbers = string.Join(",", entry.SerialNumbers);
                payloadItems.Add(item);
            }
        }

        try
        {
            var to = await RestManager.ReceiveTransferOrderMVVM(
                payloadItems, originalReceive.TransferOrderId, App.LoggedInUser.specifyputaway == 1);
            // A null response throws InvalidDataException, which falls through to the general
            // catch below, so nothing is deleted or updated locally.
            if (to == null) throw new InvalidDataException();

            // A completed order drops all local receive data for it; otherwise the entries just
            // sent are written back to the offline rows.
            if (to.Completed)
            {
                TransferOrderReceiveDataAccess.DeleteTransferOrderReceiveData(
                    App.Settings.lastcompanyid, offlineTransferOrderId);
            }
            else
            {
                UpdateToItems(offlineMap, payloadItems, offlineTransferOrderId);
            }
        }
        catch (OfflineException)
        {
            // When offline, the same write-back keeps the entries stored locally.
            UpdateToItems(offlineMap, payloadItems, offlineTransferOrderId);
        }
        catch (Exception) { /* intentionally blank */ }
    }

    /// <summary>
    /// Collapses the payload to one entry per OfflineTransferOrderItemId. Location and the other
    /// fields come from the group's first entry, and ReceivedQuantity and DeliveredQuantity are
    /// summed. Serials are merged case-insensitively with blanks and duplicates dropped, so "A,b"
    /// and "B, c" give the three serials A, b and c. An empty set gives null SerialNumbers.
    /// </summary>
    private void UpdateToItems(Dictionary<int, TransferOrderItemReceiveOffline> map,  List<TransferOrderItemReceiveExtra> payloadItems, int offlineToId)
    {
        var items = payloadItems
            .GroupBy(x => x.OfflineTransferOrderItemId)
            .Select(g =>
            {
                var first = g.First();
                var merged = new TransferOrderItemReceiveExtra(first);
                merged.LocationId = first.LocationId;
                merged.ReceivedQuantity = g.Sum(x => x.ReceivedQuantity);
                merged.DeliveredQuantity = g.Sum(x => x.DeliveredQuantity);

                var serialSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in g)
                {
                    if (string.IsNullOrWhiteSpace(item.SerialNumbers)) continue;
                    foreach (var s in item.SerialNumbers.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        serialSet.Add(s);
                }
                merged.SerialNumbers = serialSet.Count == 0 ? null : string.Join(",", serialSet);
                merged.OfflineTransferOrderItemId = first.OfflineTransferOrderItemId;
                return merged;
            })
            .ToList();

        // Convert to offline rows and overwrite
        var updated = items
            .Select(i => TransferOrderReceiveDataAccess
                .ConvertTransferOrderItemReceiveToOffline(i, offlineToId, map.GetValueOrDefault(i.OfflineTransferOrderItemId)))
            .ToList();

        // Each converted row is built from its merged entry plus the stored offline row for that
        // id, or null when the map has no such row.
        TransferOrderReceiveDataAccess.UpdateTransferOrderItemReceives(updated);
    }
}
