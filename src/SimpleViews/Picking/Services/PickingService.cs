using Core.Data;
using Core.Rest;
using Core.SimpleViews.Picking.Models;

namespace Core.SimpleViews.Picking.Services;

/// <summary>
/// Reads the orders to pick and their claim and allocation state from the web service, falling
/// back to the orders stored offline (OfflineManager) when there is no connection.
/// </summary>
public class PickingService : IPickingService
{
    /// <summary>
    /// With partial orders enabled every open order that has something allocated is listed;
    /// otherwise only orders ready to pick (the same statuses the dashboard counts).
    /// </summary>
    public async Task<List<OrderModel>> GetOrdersAsync()
    {
        List<Order> orders;
        try
        {
            if (App.Settings.enablepartialorders == 1)
                orders = await PartialOrderManagement.RemoveUnallocatedOrders(true, true);
            else
                orders = await RestManager.GetOrdersAysnc("pick");
        }
        catch (OfflineException)
        {
            orders = OfflineManager.GetOfflineOrders(fullyAllocated: App.Settings.enablepartialorders == 0);
        }

        return (orders ?? new List<Order>()).Select(o => new OrderModel(o)).ToList();
    }

    public async Task<UserMini> GetClaimerAsync(Order order)
    {
        try
        {
            return order.CustomerOrderId > 0
                ? await RestManager.GetPickClaimCustomerOrderByIdAsync(order.CustomerOrderId)
                : await RestManager.GetPickClaimTransferOrderByIdAsync(order.TransferOrderId);
        }
        catch (OfflineException)
        {
            // Null when the order was never stored offline, the same as "not claimed".
            return OfflineManager.GetClaimer(order);
        }
    }

    /// <summary>
    /// An order is complete when the progress list marks it so, or when everything ordered is
    /// picked or dropshipped.
    /// </summary>
    public Task<bool> IsOrderCompletedAsync(Order order, List<OrderProgress> progress)
    {
        var orderId = order.CustomerOrderId > 0 ? order.CustomerOrderId : order.TransferOrderId;
        if (progress != null && progress.Any(p => p.OrderId == orderId && p.IsCompleted == 1))
            return Task.FromResult(true);

        var completed = order.OrderedCount > 0 && order.PickedCount + order.DropShipCount >= order.OrderedCount;
        return Task.FromResult(completed);
    }

    /// <summary>
    /// A partially allocated order is "partially completed" when something was picked and nothing
    /// allocated is left to pick: there is no work on it until more stock is allocated.
    /// </summary>
    public async Task<bool> IsPartialOrderCompletedAsync(Order order)
    {
        if (App.Settings.enablepartialorders != 1 || !order.PartiallyAllocated)
            return false;

        if (order.CustomerOrderId > 0)
        {
            var items = await GetCOItemsAsync(order.CustomerOrderId);
            return items.Any(i => i.PickedQuantity > 0) && items.All(i => i.AllocatedQuantity <= 0);
        }
        else
        {
            var items = await GetTOItemsAsync(order.TransferOrderId);
            return items.Any(i => i.PickedQuantity > 0) && items.All(i => i.AllocatedQuantity <= 0);
        }
    }

    public async Task<List<CustomerOrderItemAllocation>> GetCOItemsAsync(int customerOrderId)
    {
        try
        {
            return await RestManager.GetCustomerOrderAllocationByIdAsync(customerOrderId) ?? new List<CustomerOrderItemAllocation>();
        }
        catch (OfflineException)
        {
            return OfflineManager.GetCustomerOrderItemsAllocationById(customerOrderId);
        }
    }

    public async Task<List<TransferOrderItemAllocation>> GetTOItemsAsync(int transferOrderId)
    {
        try
        {
            return await RestManager.GetTransferOrderAllocationByIdAsync(transferOrderId) ?? new List<TransferOrderItemAllocation>();
        }
        catch (OfflineException)
        {
            return OfflineManager.GetTransferOrderItemsAllocationById(transferOrderId);
        }
    }
}
