namespace Core.SimpleViews.RequestTransferOrder;

/// <summary>
/// One row of the transfer-order list: either an open transfer order coming to this warehouse
/// (transferorderreceiveoffline) or a request saved on the device while offline
/// (offlinetransferorderrequest). Exactly one of the two offline ids is non-zero. The settable
/// properties are filled by name from the columns of TransferOrderReceiveDataAccess's query.
/// </summary>
public class RequestTransferOrderRowVm
{
    public int OfflineTransferOrderReceiveId { get; set; }
    public int OfflineTransferOrderRequestId { get; set; }
    public int TransferOrderId { get; set; }
    public int OriginWarehouseId { get; set; }
    public string OriginWarehouseName { get; set; }
    public DateTime? RequiredBy { get; set; }
    public string Note { get; set; }

    /// <summary>The row is a transfer order known to the server, not a request waiting on the device.</summary>
    public bool IsReceive => OfflineTransferOrderReceiveId > 0;

    public string TransferOrderNumber => IsReceive && TransferOrderId > 0
        ? $"#{TransferOrderId}"
        : "-- (not sent yet)";

    public string RequiredByStr => RequiredBy.HasValue && RequiredBy.Value > DateTime.MinValue
        ? $"Required by {RequiredBy.Value:g}"
        : "No required-by date";
}
