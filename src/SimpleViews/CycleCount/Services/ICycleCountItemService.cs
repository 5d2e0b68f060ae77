/*
 * Operations are keyed by id pairs, one plain and one offline, for the cycle count and for its
 * location, often with a location id as well. Draft methods read or store row lists; completion
 * passes rows with extra flags.
 */
using Core.SimpleViews.CycleCount.Models;

namespace Core.SimpleViews.CycleCount.Services;

public interface ICycleCountItemService
{
    /// <summary>
    /// Only location-level ids are taken here; no cycle count id is passed.
    /// </summary>
    Task<List<CycleCountItemRowVm>> GetItemsForLocationAsync(int cycleCountLocationId,int offlineCycleCountLocationId, int locationId);
    Task<List<CycleCountItemRowVm>> GetDraftCountsAsync(int cycleCountId, int offlineCycleCountId,
        int cycleCountLocationId, int offlineCycleCountLocationId);
    Task SaveDraftAsync(int cycleCountId, int offlineCycleCountId,
        int cycleCountLocationId, int offlineCycleCountLocationId,
        int locationId, List<CycleCountItemRowVm> items);

    /// <summary>
    /// Besides the ids and rows that SaveDraftAsync takes, this also receives a last-location flag
    /// and an email string.
    /// </summary>
    Task CompleteCountAsync(
        int cycleCountId,
        int offlineCycleCountId,
        int cycleCountLocationId,
        int offlineCycleCountLocationId,
        int locationId,
        List<CycleCountItemRowVm> items,
        bool isLastLocation,
        string notifyEmail);
}
