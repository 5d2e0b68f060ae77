/*
 * Fetches locations and the items at one location, and submits a MoveInventoryRequest.
 */
using Core.Data;
using System.Threading.Tasks;

namespace Core.SimpleViews.MoveInventory;

public interface IMoveInventory
{
    Task<IReadOnlyList<InvLocation>> GetLocationsAsync();
    Task<IReadOnlyList<InvItemsRestObject>> GetItemsForLocationAsync(int locationId);
    Task MoveInventoryAsync(MoveInventoryRequest request);
}
