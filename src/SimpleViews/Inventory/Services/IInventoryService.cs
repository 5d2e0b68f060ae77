using System.Threading.Tasks;
using Core.SimpleViews.Inventory.Models;

namespace Core.SimpleViews.Inventory.Services
{
    public interface IInventoryService
    {
        /// <param name="lastSku">last sku in list</param>
        /// <param name="includeMissingStock">if TRUE then show out-off-stock-items </param>
        Task<List<InventoryModel>> GetInventoryAsync(string lastSku, bool includeMissingStock);
    }
}
