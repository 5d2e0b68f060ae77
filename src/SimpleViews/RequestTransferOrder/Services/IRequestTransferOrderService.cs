// Core/SimpleViews/RequestTransferOrder/Services/IRequestTransferOrderService.cs
using System.Collections.Generic;
using System.Threading.Tasks;
using Core.Rest;


namespace Core.SimpleViews.RequestTransferOrder.Services;

/// <summary>
/// Service contract for listing transfer order rows by company and destination warehouse, one page
/// at a time, plus a refresh call.
/// </summary>
public interface IRequestTransferOrderService
{
    /// <summary>
    /// The page and pageSize arguments select which slice of rows comes back.
    /// </summary>
    Task<List<RequestTransferOrderRowVm>> GetTransferOrdersAsync(
        int companyId,
        int destinationWarehouseId,
        int page,
        int pageSize);
    
    Task RefreshAsync();
}
