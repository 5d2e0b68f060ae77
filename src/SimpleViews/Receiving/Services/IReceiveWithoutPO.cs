using Core.Data;

namespace Core.SimpleViews.Receiving.Services;

/// <summary>
/// Interactions with local & remote data repositories for Vendor and Warehouse
/// </summary>
public interface IReceiveWithoutPO
{
    List<Supplier> GetSuppliers();
    List<InvLocation> GetLocations();
    /// <summary>
    /// Used as the preselected location.
    /// </summary>
    InvLocation GetDefaultLocation();
    
    /// <summary>
    /// A receipt is saved with its items and serials in one call, without an order to match
    /// against.
    /// </summary>
    void SaveReceipt(Receipt receipt, List<ReceivedNoPoItem> items, List<ReceivedNoPoSerial> serials);
}
