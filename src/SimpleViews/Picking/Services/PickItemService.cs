using Core.Data;
using Core.Rest;
using Core.SimpleViews.Picking.Models;

namespace Core.SimpleViews.Picking.Services;

/// <summary>
/// Claims, lists and picks the allocated lines of one customer order (customerOrderId > 0) or
/// transfer order. Claims fall back to the offline store (replayed later by
/// OfflineManager.ProcessClaims); picks made offline are saved and replayed by RestRecoveryManager.
/// </summary>
public class PickItemService : IPickItemService
{
    private readonly IPickingService _pickingService;

    public PickItemService(IPickingService pickingService)
    {
        _pickingService = pickingService;
    }

    public async Task<List<PickItemModel>> GetItemsAsync(int customerOrderId, int transferOrderId)
    {
        if (customerOrderId > 0)
        {
            var items = await _pickingService.GetCOItemsAsync(customerOrderId);
            return items.Select(PickItemModel.FromCustomerOrderItem).ToList();
        }

        var toItems = await _pickingService.GetTOItemsAsync(transferOrderId);
        return toItems.Select(PickItemModel.FromTransferOrderItem).ToList();
    }

    /// <summary>
    /// Claims the order for the signed-in user and returns the claimer's user id as the server (or
    /// the offline store) now has it.
    /// </summary>
    public async Task<int> ClaimAsync(int customerOrderId, int transferOrderId)
    {
        var userId = App.LoggedInUser.userid;
        try
        {
            var claimer = customerOrderId > 0
                ? await RestManager.ClaimCustomerOrderByIdAsync(customerOrderId, userId)
                : await RestManager.ClaimTransferOrderByIdAsync(transferOrderId, userId);
            return claimer?.UserId ?? 0;
        }
        catch (OfflineException)
        {
            var order = FindOfflineOrder(customerOrderId, transferOrderId);
            if (order == null)
                throw;
            return OfflineManager.UpdateClaimOnOfflineOrder(order, userId)?.UserId ?? 0;
        }
    }

    /// <summary>
    /// Releases the claim and returns the claimer id left on the order (0 when unclaimed).
    /// </summary>
    public async Task<int> RemoveClaimAsync(int customerOrderId, int transferOrderId)
    {
        try
        {
            var claimer = customerOrderId > 0
                ? await RestManager.UnClaimCustomerOrderByIdAysnc(customerOrderId)
                : await RestManager.UnClaimTransferorderByIdAsync(transferOrderId);
            return claimer?.UserId ?? 0;
        }
        catch (OfflineException)
        {
            var order = FindOfflineOrder(customerOrderId, transferOrderId);
            if (order == null)
                throw;
            return OfflineManager.UpdateClaimOnOfflineOrder(order, 0)?.UserId ?? 0;
        }
    }

    /// <summary>
    /// Sends every line picked in this session (quantity, location, lot, expiry and serials) in one
    /// pick request, or saves it for replay when offline. Lines with nothing picked are left out.
    /// </summary>
    public async Task ConfirmPick(int customerOrderId, int transferOrderId, List<PickItemModel> items)
    {
        var picked = items.Where(i => i.SessionPickQuantity > 0).ToList();
        if (picked.Count == 0)
            return;

        if (customerOrderId > 0)
        {
            var picks = picked.Select(i => new CustomerOrderItemPick
            {
                CustomerOrderItemId = i.CustomerOrderItemId,
                LocationId = i.LocationId,
                LotNumber = i.LotNumber,
                ExpirationDate = i.ExpirationDate,
                Quantity = i.SessionPickQuantity,
                Serials = i.SessionSerials
            }).ToList();

            try
            {
                await RestManager.PickCustomerOrderByIdAsync(customerOrderId, picks);
            }
            catch (OfflineException)
            {
                // Kept in customerorderpick and sent by RestRecoveryManager once back online.
                CustomerOrderPickDataAccess.SaveCustomerOrderPickFromRest(customerOrderId, picks);
            }
        }
        else
        {
            var picks = picked.Select(i => new TransferOrderItemPick
            {
                TransferOrderItemId = i.TransferOrderItemId,
                LocationId = i.LocationId,
                LotNumber = i.LotNumber,
                ExpirationDate = i.ExpirationDate,
                Quantity = i.SessionPickQuantity,
                Serials = i.SessionSerials
            }).ToList();

            try
            {
                await RestManager.PickTransferOrderByIdAsync(transferOrderId, picks);
            }
            catch (OfflineException)
            {
                CustomerOrderPickDataAccess.SaveTransferOrderPickOffline(transferOrderId, picks);
            }
        }
    }

    private static Order FindOfflineOrder(int customerOrderId, int transferOrderId)
    {
        return OfflineManager.GetOfflineOrders(false).FirstOrDefault(o => customerOrderId > 0
            ? o.CustomerOrderId == customerOrderId
            : o.TransferOrderId == transferOrderId);
    }
}
