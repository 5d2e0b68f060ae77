using Core.Data;
using Core.Rest;
using Core.SimpleViews.Receiving.Models;

namespace Core.SimpleViews.Receiving.Services;

/// <summary>
/// Reads POs & TOs for RCV view
/// </summary>
public interface IReceivableService
{
    /// <summary>
    /// Returns purchase orders and transfer orders together in one list.
    /// </summary>
    Task<IReadOnlyList<ReceivableOrderModel>> LoadDataAsync();
}
