/*
 * Lists the locations of a cycle count by its id pair, removes one given both id pairs and an
 * email, and refreshes.
 */
using Core.SimpleViews.CycleCount.Models;

namespace Core.SimpleViews.CycleCount.Services;

public interface ICycleCountLocationService
{
    Task<List<CycleCountLocationRowVm>> GetCycleCountLocationsAsync(
        int cycleCountId,
        int offlineCycleCountId);

    Task RemoveLocationAsync(
        int cycleCountId,
        int offlineCycleCountId,
        int cycleCountLocationId,
        int offlineCycleCountLocationId,
        string notifyEmail);

    Task RefreshAsync();


}
