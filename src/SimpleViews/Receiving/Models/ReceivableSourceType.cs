/*
 * Names the three kinds of order a receipt can come from.
 */
namespace Core.SimpleViews.Receiving.Models;

public enum ReceivableSourceType
{
    PurchaseOrder,
    TransferOrder,
    OfflineTransferOrder
}
