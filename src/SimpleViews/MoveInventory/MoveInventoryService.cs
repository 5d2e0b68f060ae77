using Core.Data;
using Core.Rest;

namespace Core.SimpleViews.MoveInventory;

/// <summary>
/// Production implementation of <see cref="IMoveInventory"/>.
/// SQLite-backed reads run on a background thread to keep the UI responsive;
/// REST reads/writes are naturally async.
/// </summary>
public class MoveInventoryService : IMoveInventory
{
    /// <summary>
    /// Returns locations for the logged-in warehouse, excluding locations that are
    /// members of an active cycle count.
    /// </summary>
    public async Task<IReadOnlyList<InvLocation>> GetLocationsAsync()
    {
        // The SQLite reads, one location query plus one cycle-count lookup per location, run on a
        // worker thread so the UI thread is not blocked.
        return await Task.Run(() =>
            LocationDataAccess.GetLocationsForWarehouse(App.LoggedInUser.whid)
                .Where(l => !CycleCountLocationCountDataAccess.IsLocationInActiveCycleCount(l.ilid))
                .ToList());
    }

    /// <summary>
    /// REST call that returns every inventory record at a given warehouse location.
    /// </summary>
    public async Task<IReadOnlyList<InvItemsRestObject>> GetItemsForLocationAsync(int locationId)
    {
        // No local filtering or caching: each call goes to the server, so switching origin always
        // refetches.
        return await RestManager.GetInventoryForWarehouseLocationId(locationId);
    }

    /// <summary>
    /// Sends the move request to the server. The ViewModel is responsible for
    /// constructing the request from its observable state.
    /// </summary>
    public async Task MoveInventoryAsync(MoveInventoryRequest request)
    {
        // Exceptions from the REST call propagate unchanged; the caller reports them.
        await RestManager.MoveInventoryAsync(request);
    }
}
