/*
 * Service contract that loads receivable lines for a purchase order or offline transfer order and
 * posts received lines back.
 */
using Core.SimpleViews.Receiving.Models;

namespace Core.SimpleViews.Receiving.Services;

/// <summary>
/// Reads items and serials for PO / TO receiving
/// </summary>
public interface IReceivableDetailService
{
    Task<IReadOnlyList<ReceivableDetailsModel>> GetReceiveItemsAsync(int purchaseOrderId);
    /// <summary>
    /// Takes the offline transfer order id, matching the transfer order receive call below.
    /// </summary>
    Task<IReadOnlyList<ReceivableDetailsModel>> GetTransferOrderItemsAsync(int offlineTransferOrderId);
    Task ReceivePurchaseOrderAsync(int purchaseOrderId, List<ReceivableDetailsModel> items);
    Task ReceiveTransferOrderAsync(int offlineTransferOrderId, List<ReceivableDetailsModel> items);
}
