using Core.Data;

namespace Core.SimpleViews.RequestTransferOrder.Services;

/// <summary>
/// Exposes persistence operations for transfer orders.
/// </summary>
public class RequestTransferOrderService : IRequestTransferOrderService
{
    /// <summary>
    /// Retrieves transfer orders filtered by company and destination and scoped to the requested page window.
    /// </summary>
    /// <param name="companyId">The identifier for the company being queried</param>
    /// <param name="destinationWarehouseId">The warehouse being replenished</param>
    /// <param name="page">The requested page number</param>
    /// <param name="pageSize">The number of rows per page</param>
    /// <returns>An awaitable task containing the transfer orders returned by the query</returns>
    public Task<List<RequestTransferOrderRowVm>> GetTransferOrdersAsync(
        int companyId,
        int destinationWarehouseId,
        int page,
        int pageSize)
    {
        // Paging runs in the data layer; this only moves the blocking SQLite query off the calling
        // thread.
        return Task.Run(() =>
        {
            return TransferOrderReceiveDataAccess.GetSimpleOfflineTransferOrdersPaged(companyId, destinationWarehouseId, page, pageSize);
        });
    }

    /// <summary>
    /// Refresh flow for prebuilt transfer order retrieval.
    /// </summary>
    /// <returns>A completed task.</returns>
    public Task RefreshAsync()
    {
        // Each call queries the database afresh, so refresh has no work and completes immediately.
        return Task.CompletedTask;
    }
}
