/*
 * Lists cycle-count rows, claims one by its id pair, and refreshes.
 */
using Core.SimpleViews.CycleCount.Models;

namespace Core.SimpleViews.CycleCount.Services;

public interface ICycleCountService
{
    Task<List<CycleCountRowVm>> GetCycleCountsAsync();

    Task ClaimCycleCountAsync(int cycleCountId, int offlineCycleCountId);

    Task RefreshAsync();
}
