using Core.Data;
using Core.Rest;
using Core.SimpleViews.Inventory.Models;

namespace Core.SimpleViews.Inventory.Services;

/// <summary>
/// One item's stock per location of the current warehouse, and stock adjustments of it: sent to
/// the server, or queued on the device when offline.
/// </summary>
public class LocationBreakdownService : ILocationBreakdownService
{
    public async Task<IReadOnlyList<LocationBreakdownModel>> GetLocationBreakdownAsync(int itemId)
    {
        List<InventoryStockAdjustItem> stock;
        try
        {
            stock = await RestManager.GetItemLocationsSplitAsync(itemId);
        }
        catch (OfflineException)
        {
            stock = await Task.Run(() => InventoryDataAccess.GetSplitLocationInvItems(itemId));
        }

        return stock
            .Select(ToModel)
            .OrderBy(m => m.LocationName)
            .ThenBy(m => m.LotNumber)
            .ThenBy(m => m.SerialNumber)
            .ToList();
    }

    public async Task CreateStockAdjustmentAsync(LocationBreakdownModel model, int itemId, string itemSku)
    {
        var adjustment = MakeAdjustment(model, itemId, itemSku);
        await RestManager.UpdateStockLevelsAsync(adjustment);
    }

    public Task CreateStockAdjustmentOfflineAsync(LocationBreakdownModel model, int itemId, string itemSku)
    {
        return Task.Run(() =>
        {
            var adjustment = MakeAdjustment(model, itemId, itemSku);
            OfflineManager.SaveStockAdjustmentOffline(adjustment);

            // The local stock follows the adjustment, so the offline breakdown shows the new
            // quantity until the next sync. A serial line is one unit of a shared stock record,
            // so only lot/expiry records are set directly.
            if (string.IsNullOrEmpty(model.SerialNumber))
            {
                var invItem = InventoryDataAccess.GetInvItemByLocationItemMaster(model.LocationId, itemId, model.LotNumber ?? "", model.ExpirationDate);
                if (invItem != null)
                {
                    InventoryDataAccess.UpdateInvItem(invItem.offlineinvitemid, Math.Max(0, model.Found - model.Damaged));
                }
            }
        });
    }

    public Task<IReadOnlyList<InvLocation>> GetLocationsAsync()
    {
        return Task.Run<IReadOnlyList<InvLocation>>(() =>
            LocationDataAccess.GetLocationsForWarehouse(App.LoggedInUser.whid)
                .OrderBy(l => l.ilname)
                .ToList());
    }

    private static LocationBreakdownModel ToModel(InventoryStockAdjustItem item)
    {
        int.TryParse(item.LocationId, out var locationId);
        var locationName = item.Location;
        if (string.IsNullOrEmpty(locationName) && locationId > 0)
        {
            locationName = LocationDataAccess.GetInvLocation(locationId)?.ilname ?? "";
        }

        return new LocationBreakdownModel
        {
            LocationId = locationId,
            LocationName = locationName,
            SerialNumber = item.SerialNo ?? "",
            LotNumber = item.LotNumber ?? "",
            ExpirationDate = item.ExpiryDate == DateTime.MinValue ? null : item.ExpiryDate,
            InStock = item.Expected,
            Found = item.Expected,
            Damaged = 0,
            Notes = "",
            IsUnexpected = false
        };
    }

    /// <summary>
    /// One adjustment of the item with a single line: the location's found and damaged counts.
    /// </summary>
    private static StockAdjustment MakeAdjustment(LocationBreakdownModel model, int itemId, string itemSku)
    {
        var warehouseId = App.LoggedInUser.whid;
        var clientId = 0;
        try
        {
            clientId = ItemMasterDataAccess.GetItemMasterById(itemId)?.clientid ?? 0;
        }
        catch (Exception)
        {
            // Item missing from the reference data: no client.
        }

        return new StockAdjustment
        {
            itemId = itemId,
            itemSku = itemSku,
            warehouseId = warehouseId,
            warehouseName = WarehouseDataAccess.GetWarehouse(warehouseId)?.whname ?? "",
            clientId = clientId,
            clientName = "",
            note = model.Notes ?? "",
            inventory = new List<InventoryItemNewRest>
            {
                new InventoryItemNewRest
                {
                    locationId = model.LocationId,
                    locationName = model.LocationName,
                    found = model.Found,
                    damaged = model.Damaged,
                    serialNumber = model.SerialNumber ?? "",
                    lotNumber = model.LotNumber ?? "",
                    expirationDate = model.ExpirationDate
                }
            }
        };
    }
}
