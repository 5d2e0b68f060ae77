using Core.Data;
using Core.Rest;
using Core.SimpleViews.CycleCount.Models;

namespace Core.SimpleViews.CycleCount.Services;

/// <summary>
/// Cycle counts of the current warehouse. The list is read from the offline copy, which
/// RefreshAsync replaces with the server's counts when online.
/// </summary>
public class CycleCountService : ICycleCountService
{
    public Task<List<CycleCountRowVm>> GetCycleCountsAsync()
    {
        return Task.Run(() =>
        {
            var rows = CycleCountLocationCountDataAccess.GetOfflineCycleCountsMVVM();

            // Without the manage-claim role a user sees only unclaimed counts and their own.
            if (!UserRoleManager.CheckManageCycleCountClaimRole())
            {
                rows.RemoveAll(cc => cc.Claimed && cc.ClaimerUserId != 0 && cc.ClaimerUserId != App.LoggedInUser.userid);
            }

            foreach (var row in rows)
            {
                var locations = CycleCountLocationCountDataAccess.GetCycleCountLocationsMVVM(row.CycleCountId, row.OfflineCycleCountId, includeCompleted: true);
                if (locations.Count > 0)
                {
                    row.LocationCount = Math.Max(row.LocationCount, locations.Count);
                    row.CompletedLocationCount = Math.Max(row.CompletedLocationCount, locations.Count(l => l.Completed));
                }
                row.LocationNames = locations.Select(l => l.LocationName).Where(n => !string.IsNullOrEmpty(n)).ToList();
                // Every location counted or removed: nothing is left to count on the phone.
                if (locations.Count > 0 && locations.All(l => l.Completed))
                    row.Completed = true;
            }

            // Finished counts (every location counted) are not offered any more.
            rows.RemoveAll(cc => cc.Completed || (cc.LocationCount > 0 && cc.LocationCount <= cc.CompletedLocationCount));

            return rows.OrderByDescending(cc => cc.DateStarted).ToList();
        });
    }

    public async Task ClaimCycleCountAsync(int cycleCountId, int offlineCycleCountId)
    {
        var userId = App.LoggedInUser.userid;

        // A count made offline has no server record to claim; the claim stays on the device.
        if (cycleCountId <= 0)
        {
            SetClaimOffline(cycleCountId, offlineCycleCountId);
            return;
        }

        try
        {
            var claimer = await RestManager.ClaimCycleCountAsync(cycleCountId, userId);
            SetClaimOffline(cycleCountId, offlineCycleCountId, claimer?.UserName);
        }
        catch (OfflineException)
        {
            // Stores the claim and queues it to be sent when the connection is back.
            OfflineManager.UpdateCycleCountClaim(cycleCountId, userId, offlineCycleCountId);
        }
    }

    /// <summary>
    /// Replaces the offline counts with the server's. Offline, the stored counts are kept.
    /// Work done offline and not yet sent would be lost or undone by the replacement, so while
    /// any is waiting the stored counts are kept.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (await Task.Run(HasUnsentWork))
            return;

        await OfflineManager.SaveCycleCountsOffline();
    }

    /// <summary>
    /// True while a count made offline, a final location count or a location removal is waiting
    /// to be sent.
    /// </summary>
    internal static bool HasUnsentWork()
    {
        return CycleCountLocationCountDataAccess.GetOfflineCycleCounts(getNewOfflineCycleCounts: true).Count > 0
            || CycleCountLocationCountDataAccess.GetCycleCountLocationCountsForRest().Count > 0
            || CycleCountLocationCountDataAccess.GetRemoveCycleCountLocations().Count > 0;
    }

    private static void SetClaimOffline(int cycleCountId, int offlineCycleCountId, string claimerName = null)
    {
        var cc = CycleCountLocationCountDataAccess.GetOfflineCycleCount(cycleCountId, offlineCycleCountId);
        if (cc == null)
            return;

        cc.Claimed = true;
        cc.ClaimerUserId = App.LoggedInUser.userid;
        cc.ClaimerUserName = string.IsNullOrEmpty(claimerName) ? App.LoggedInUser.userloginname : claimerName;
        CycleCountLocationCountDataAccess.UpdateOfflineCycleCount(cc);
    }
}
