using CommunityToolkit.Mvvm.ComponentModel;
using Core.Data;

namespace Core.SimpleViews.RequestTransferOrder;

/// <summary>
/// One item line of a transfer-order request. Filled by name from the columns of
/// TransferOrderReceiveDataAccess.GetItemsForTransferOrder, or built by the details service and
/// view model; the Cached* figures are stock at the destination (this warehouse), its par level,
/// and stock at the origin warehouse.
/// </summary>
public class RequestTransferOrderDetailsRowVm : ObservableObject
{
    private int _requestedQuantity;
    private int _cachedInStock;
    private double _cachedParLevel;
    private int _cachedStockAvailable;

    public int ItemId { get; set; }
    public string Sku { get; set; }
    public string Description { get; set; }
    public int OriginId { get; set; }
    public int DestinationId { get; set; }

    /// <summary>Server line id of an existing transfer order (receive rows only).</summary>
    public int? TransferOrderItemId { get; set; }

    /// <summary>Local line id of an existing transfer order (receive rows only).</summary>
    public int? OfflineTransferOrderReceiveItemId { get; set; }

    public int RequestedQuantity
    {
        get => _requestedQuantity;
        set => SetProperty(ref _requestedQuantity, value);
    }

    public int CachedInStock
    {
        get => _cachedInStock;
        set
        {
            if (SetProperty(ref _cachedInStock, value))
                OnPropertyChanged(nameof(InStockDisplay));
        }
    }

    public double CachedParLevel
    {
        get => _cachedParLevel;
        set
        {
            if (SetProperty(ref _cachedParLevel, value))
                OnPropertyChanged(nameof(InStockDisplay));
        }
    }

    public int CachedStockAvailable
    {
        get => _cachedStockAvailable;
        set
        {
            if (SetProperty(ref _cachedStockAvailable, value))
            {
                OnPropertyChanged(nameof(StockAvailableAtWarehouse));
                OnPropertyChanged(nameof(AvailableDisplay));
            }
        }
    }

    /// <summary>Stock at the origin warehouse.</summary>
    public int StockAvailableAtWarehouse => CachedStockAvailable;

    public string InStockDisplay => CachedParLevel > 0
        ? $"In stock: {CachedInStock} / par {CachedParLevel:0.##}"
        : $"In stock: {CachedInStock}";

    public string AvailableDisplay => $"At origin: {CachedStockAvailable}";

    public ImageSource ItemImageSource => ImageSource.FromUri(ItemMasterDataAccess.GetItemImageUriById(ItemId));
}
