/*
 * Service contract for loading transfer order detail rows for receiving or requesting, suggesting
 * replenishment rows between two warehouses, and refreshing.
 */
namespace Core.SimpleViews.RequestTransferOrder.Services;

public interface IRequestTransferOrderDetialsService
{
    Task<IReadOnlyList<RequestTransferOrderDetailsRowVm>> GetTransferOrderDetailsAsync(bool isReceive, int offlineTransferOrderReceiveId = 0, int offlineTransferOrderRequestId = 0);
    Task<IReadOnlyList<RequestTransferOrderDetailsRowVm>> AutoReplenishItems(int destinationWarehouseId, int originWarehouseId);
    Task RefreshAsync();
}
