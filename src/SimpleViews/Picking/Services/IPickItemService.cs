/*
 * Service contract for loading an order's pick items, claiming or releasing the order, and
 * confirming the picked items; every call takes both order ids.
 */
using Core.SimpleViews.Picking.Models;

namespace Core.SimpleViews.Picking.Services;
public interface IPickItemService
{
    Task<List<PickItemModel>> GetItemsAsync(int customerOrderId, int transferOrderId);
    Task<int> ClaimAsync(int customerOrderId, int transferOrderId);
    Task<int> RemoveClaimAsync(int customerOrderId, int transferOrderId);
    Task ConfirmPick(int customerOrderId, int transferOrderId, List<PickItemModel> items);
}
