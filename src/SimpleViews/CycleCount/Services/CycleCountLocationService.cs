using Core.Data;
using Core.Rest;
using Core.SimpleViews.CycleCount.Models;

namespace Core.SimpleViews.CycleCount.Services;

/// <summary>
/// The locations of one cycle count. Online, the server's locations are merged into the offline
/// copy first; the list itself always comes from the offline copy.
/// </summary>
public class CycleCountLocationService : ICycleCountLocationService
{
    public async Task<List<CycleCountLocationRowVm>> GetCycleCountLocationsAsync(int cycleCountId, int offlineCycleCountId)
    {
        // Merging would undo a location counted offline whose count is still waiting to be sent.
        if (cycleCountId > 0 && !await Task.Run(CycleCountService.HasUnsentWork))
        {
            try
            {
                await RestManager.GetCycleCountLocationsByIdAsync(cycleCountId);
            }
            catch (OfflineException)
            {
                // Offline: the stored locations are used as they are.
            }
        }

        return await Task.Run(() =>
        {
            var rows = CycleCountLocationCountDataAccess.GetCycleCountLocationsMVVM(cycleCountId, offlineCycleCountId, includeCompleted: true);
            foreach (var row in rows)
            {
                var location = new Core.Rest.CycleCountLocation
                {
                    CycleCountId = cycleCountId,
                    OfflineCycleCountId = offlineCycleCountId,
                    CycleCountLocationId = row.CycleCountLocationId,
                    OfflineCycleCountLocationId = row.OfflineCycleCountLocationId
                };
                row.HasDraft = !row.Completed && CycleCountLocationCountDataAccess.GetCycleCountLocationsDraftCounts(location).Count > 0;

                var items = CycleCountLocationCountDataAccess.GetOfflineItemMastersByLocationId(row.CycleCountLocationId, row.OfflineCycleCountLocationId);
                if (items.Count > 0)
                {
                    // Counted once per item line; a line can be stored twice for a location.
                    row.ItemCount = items
                        .Select(i => (i.IMasterId, Lot: i.LotNumber ?? "", Serial: i.Serial ?? "",
                            Expiry: i.ExpirationDate.HasValue && i.ExpirationDate.Value != DateTime.MinValue ? i.ExpirationDate.Value.Date : (DateTime?)null))
                        .Distinct()
                        .Count();
                }
            }

            // Locations still to count come first.
            return rows.OrderBy(r => r.Completed).ThenBy(r => r.LocationName).ToList();
        });
    }

    public async Task RemoveLocationAsync(int cycleCountId, int offlineCycleCountId, int cycleCountLocationId, int offlineCycleCountLocationId, string notifyEmail)
    {
        // Removing the last location still to count finishes the count, so the notify email goes
        // with it.
        var isLastLocation = CycleCountLocationCountDataAccess.LastLocationInCycleCount(cycleCountId, offlineCycleCountId);
        var sendEmail = isLastLocation && !string.IsNullOrWhiteSpace(notifyEmail);

        // A location made offline exists only on the device, so there is nothing to tell the server.
        if (cycleCountId > 0 && cycleCountLocationId > 0)
        {
            try
            {
                if (sendEmail)
                    await RestManager.UpdateNotifyEmailAsync(cycleCountId, notifyEmail);

                await RestManager.RemoveCycleCountLocationAsync(cycleCountId, cycleCountLocationId);
            }
            catch (OfflineException)
            {
                // Queued and sent when the connection is back.
                CycleCountLocationCountDataAccess.AddRemoveCycleCountLocation(cycleCountId, cycleCountLocationId, offlineCycleCountId, offlineCycleCountLocationId);
                if (sendEmail)
                    CycleCountLocationCountDataAccess.UpdateNotifyEmail(notifyEmail, offlineCycleCountId);
            }
        }
        else if (sendEmail)
        {
            CycleCountLocationCountDataAccess.UpdateNotifyEmail(notifyEmail, offlineCycleCountId);
        }

        await Task.Run(() =>
        {
            CycleCountLocationCountDataAccess.RemoveCycleCountLocationCountsByIds(cycleCountId, cycleCountLocationId, offlineCycleCountId, offlineCycleCountLocationId);
            CycleCountLocationCountDataAccess.DeleteClaimedCycleCountLocationOfflineById(cycleCountId, cycleCountLocationId, offlineCycleCountId, offlineCycleCountLocationId);
        });
    }

    /// <summary>
    /// Replaces the offline counts and their locations with the server's. Offline, nothing
    /// changes.
    /// Offline work not yet sent is kept the same way as for the count list.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (await Task.Run(CycleCountService.HasUnsentWork))
            return;

        await OfflineManager.SaveCycleCountsOffline();
    }
}
