/*
 * Reads an item's location breakdown and lists locations. Creates stock adjustments through two
 * methods with identical parameters, one named Offline, each taking the breakdown row, item id and
 * SKU.
 */
using Core.Data;
using Core.SimpleViews.Inventory.Models;

namespace Core.SimpleViews.Inventory.Services;

public interface ILocationBreakdownService
{
    Task<IReadOnlyList<LocationBreakdownModel>> GetLocationBreakdownAsync(int itemId);
    Task CreateStockAdjustmentAsync(LocationBreakdownModel model, int itemId, string itemSku);
    Task CreateStockAdjustmentOfflineAsync(LocationBreakdownModel model, int itemId, string itemSku);
    Task<IReadOnlyList<InvLocation>> GetLocationsAsync();
}
