using Core.Data;
using Core.SimpleViews.Inventory.Models;

namespace Core.SimpleViews.Inventory.Services
{
    /// <summary>
    /// Pages through the current warehouse's stock in the local inventory database, 100 items at a
    /// time in SKU order.
    /// </summary>
    public class InventoryService : IInventoryService
    {
        private const int PageSize = 100;

        public async Task<List<InventoryModel>> GetInventoryAsync(string lastSku, bool includeMissingStock)
        {
            // Users with restricted categories only see items of their own categories.
            var permitted = App.LoggedInUser != null && App.LoggedInUser.restrictcategories
                ? new HashSet<int>(ItemMasterDataAccess.GetRestrictedItemMasterIdsForLoggedInUser(true))
                : null;

            var result = new List<InventoryModel>();
            var after = lastSku ?? "";

            // A page whose items are all outside the permitted categories would look like the end of
            // the list, so pages are read until one gives something to show or the data runs out.
            while (true)
            {
                var page = await InventoryDataAccess.GetInvItemsForCurrentWarehouse(after, includeMissingStock);
                foreach (var item in page)
                {
                    if (permitted != null && !permitted.Contains(item.imasterid))
                        continue;

                    result.Add(new InventoryModel
                    {
                        ItemId = item.imasterid,
                        Sku = item.imastersku,
                        Description = item.imasterdesc,
                        InStock = item.stockquantity
                    });
                }

                if (result.Count > 0 || page.Count < PageSize)
                    break;

                after = page[page.Count - 1].imastersku;
            }

            return result;
        }
    }
}
