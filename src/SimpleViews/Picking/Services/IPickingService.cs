/*
 * Service contract for listing orders to pick, finding an order's claimer, checking full or
 * partial completion, and loading customer or transfer order allocations.
 */
using Core.Rest;
using Core.SimpleViews.Picking.Models;

namespace Core.SimpleViews.Picking.Services;
public interface IPickingService
{
    Task<List<OrderModel>> GetOrdersAsync();
    Task<UserMini> GetClaimerAsync(Order order);
    Task<bool> IsOrderCompletedAsync(Order order, List<OrderProgress> progress);
    Task<bool> IsPartialOrderCompletedAsync(Order order);
    Task<List<CustomerOrderItemAllocation>> GetCOItemsAsync(int customerOrderId);
    Task<List<TransferOrderItemAllocation>> GetTOItemsAsync(int transferOrderId);
}
