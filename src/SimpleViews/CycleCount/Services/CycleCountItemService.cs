using Core.Data;
using Core.Rest;
using Core.SimpleViews.CycleCount.Models;

namespace Core.SimpleViews.CycleCount.Services;

/// <summary>
/// The item lines of one cycle count location: the expected items stored when the count was
/// claimed, draft counts kept on the device, and the final count, sent to the server or queued in
/// cyclecountlocationcomplete when offline.
/// </summary>
public class CycleCountItemService : ICycleCountItemService
{
    public Task<List<CycleCountItemRowVm>> GetItemsForLocationAsync(int cycleCountLocationId, int offlineCycleCountLocationId, int locationId)
    {
        return Task.Run(() =>
        {
            var offlineItems = CycleCountLocationCountDataAccess.GetOfflineItemMastersByLocationId(cycleCountLocationId, offlineCycleCountLocationId);
            var rows = new List<CycleCountItemRowVm>();

            foreach (var item in offlineItems)
            {
                // The same line can be stored twice for a location (once when the counts are
                // saved offline, once when its locations are merged), so repeats are skipped.
                if (rows.Any(r => r.IMasterId == item.IMasterId && r.SameStockAs(new CycleCountItemRowVm
                {
                    IMasterId = item.IMasterId,
                    LotNumber = item.LotNumber,
                    Serial = item.Serial,
                    ExpirationDate = item.ExpirationDate
                })))
                {
                    continue;
                }

                var row = new CycleCountItemRowVm
                {
                    IMasterId = item.IMasterId,
                    Sku = item.SKU,
                    Description = item.Description,
                    UOM = item.UOM,
                    LotNumber = item.LotNumber ?? "",
                    Serial = item.Serial ?? "",
                    ExpirationDate = item.ExpirationDate,
                    Expected = item.Expected,
                    IsUnexpected = false
                };
                FillFromItemMaster(row);
                rows.Add(row);
            }

            return rows.OrderBy(r => r.Sku).ToList();
        });
    }

    public Task<List<CycleCountItemRowVm>> GetDraftCountsAsync(int cycleCountId, int offlineCycleCountId, int cycleCountLocationId, int offlineCycleCountLocationId)
    {
        return Task.Run(() =>
        {
            var location = MakeLocation(cycleCountId, offlineCycleCountId, cycleCountLocationId, offlineCycleCountLocationId, 0);
            var drafts = CycleCountLocationCountDataAccess.GetCycleCountLocationsDraftCounts(location);
            var rows = new List<CycleCountItemRowVm>();

            foreach (var draft in drafts)
            {
                var row = new CycleCountItemRowVm
                {
                    IMasterId = draft.imasterid,
                    LotNumber = draft.lotnumber ?? "",
                    Serial = draft.serial ?? "",
                    ExpirationDate = draft.expirationdate,
                    Expected = draft.expected,
                    Found = draft.found,
                    Damaged = draft.damaged,
                    IsUnexpected = draft.unexpected == 1
                };
                FillFromItemMaster(row);
                rows.Add(row);
            }

            return rows;
        });
    }

    public Task SaveDraftAsync(int cycleCountId, int offlineCycleCountId, int cycleCountLocationId, int offlineCycleCountLocationId, int locationId, List<CycleCountItemRowVm> items)
    {
        return Task.Run(() =>
        {
            var location = MakeLocation(cycleCountId, offlineCycleCountId, cycleCountLocationId, offlineCycleCountLocationId, locationId);
            CycleCountLocationCountDataAccess.SaveCycleCountLocationCountFromRest(location, ToItemCounts(items), true);
        });
    }

    public async Task CompleteCountAsync(int cycleCountId, int offlineCycleCountId, int cycleCountLocationId, int offlineCycleCountLocationId, int locationId, List<CycleCountItemRowVm> items, bool isLastLocation, string notifyEmail)
    {
        var location = MakeLocation(cycleCountId, offlineCycleCountId, cycleCountLocationId, offlineCycleCountLocationId, locationId);
        var counts = ToItemCounts(items);
        var sendEmail = isLastLocation && !string.IsNullOrWhiteSpace(notifyEmail);
        var sentOnline = false;

        // Only a location the server knows can be sent now; one made offline waits for its count
        // to be created on the server.
        if (cycleCountId > 0 && cycleCountLocationId > 0)
        {
            try
            {
                // The email is stored before the last location is processed, so the server
                // already has it when the count completes.
                if (sendEmail)
                    await RestManager.UpdateNotifyEmailAsync(cycleCountId, notifyEmail);

                await RestManager.ProcessCycleCountLocationAsync(cycleCountId, cycleCountLocationId, counts);
                sentOnline = true;
            }
            catch (OfflineException)
            {
                sentOnline = false;
            }
        }

        await Task.Run(() =>
        {
            if (sentOnline)
            {
                CycleCountLocationCountDataAccess.deleteDraftCountsForCycleCountLocation(location);
            }
            else
            {
                // Final counts (draft = 0) replace the drafts and wait in the queue.
                CycleCountLocationCountDataAccess.SaveCycleCountLocationCountFromRest(location, counts, false);
                if (sendEmail)
                    CycleCountLocationCountDataAccess.UpdateNotifyEmail(notifyEmail, offlineCycleCountId);
            }

            MarkLocationCompleted(cycleCountId, offlineCycleCountId, cycleCountLocationId, offlineCycleCountLocationId, isLastLocation);
        });
    }

    /// <summary>
    /// Marks the location counted in the offline copy and moves the count's progress on; the last
    /// location completes the count.
    /// </summary>
    private static void MarkLocationCompleted(int cycleCountId, int offlineCycleCountId, int cycleCountLocationId, int offlineCycleCountLocationId, bool isLastLocation)
    {
        try
        {
            var offlineLocation = CycleCountLocationCountDataAccess.GetOfflineCycleCountLocation(cycleCountLocationId, cycleCountId, offlineCycleCountLocationId, offlineCycleCountId);
            if (!offlineLocation.Completed)
            {
                offlineLocation.Completed = true;
                CycleCountLocationCountDataAccess.UpdateOfflineCycleCountLocation(offlineLocation, null);
            }
        }
        catch (InvalidOperationException)
        {
            // The location is no longer stored offline (a refresh replaced it); nothing to mark.
        }

        var cycleCount = CycleCountLocationCountDataAccess.GetOfflineCycleCount(cycleCountId, offlineCycleCountId);
        if (cycleCount == null)
            return;

        var locations = CycleCountLocationCountDataAccess.GetCycleCountLocationsMVVM(cycleCountId, offlineCycleCountId, includeCompleted: true);
        cycleCount.CompletedLocationCount = Math.Max(cycleCount.CompletedLocationCount + 1, locations.Count(l => l.Completed));
        if (isLastLocation)
        {
            cycleCount.Completed = true;
            cycleCount.InProgress = false;
            cycleCount.CompletedDate = DateTime.Now;
            cycleCount.CompletedByUserId = App.LoggedInUser.userid;
            cycleCount.CompletedByUserName = App.LoggedInUser.userloginname;
        }
        CycleCountLocationCountDataAccess.UpdateOfflineCycleCount(cycleCount);
    }

    private static Core.Rest.CycleCountLocation MakeLocation(int cycleCountId, int offlineCycleCountId, int cycleCountLocationId, int offlineCycleCountLocationId, int locationId)
    {
        return new Core.Rest.CycleCountLocation
        {
            CycleCountId = cycleCountId,
            OfflineCycleCountId = offlineCycleCountId,
            CycleCountLocationId = cycleCountLocationId,
            OfflineCycleCountLocationId = offlineCycleCountLocationId,
            Location = new LocationMini { Id = locationId }
        };
    }

    /// <summary>
    /// Converts the lines through the stored row shape, the same way stored counts are read back
    /// for sending.
    /// </summary>
    private static List<CycleCountItemCount> ToItemCounts(List<CycleCountItemRowVm> items)
    {
        var counts = new List<CycleCountItemCount>();
        foreach (var item in items ?? new List<CycleCountItemRowVm>())
        {
            var row = new CycleCountLocationCount
            {
                imasterid = item.IMasterId,
                lotnumber = item.LotNumber ?? "",
                serial = item.Serial ?? "",
                expirationdate = item.ExpirationDate,
                expected = item.Expected,
                found = item.Found,
                damaged = item.Damaged,
                unexpected = item.IsUnexpected ? 1 : 0
            };
            counts.Add(new CycleCountItemCount(row));
        }
        return counts;
    }

    private static void FillFromItemMaster(CycleCountItemRowVm row)
    {
        Core.Data.ItemMaster itemMaster = null;
        try
        {
            itemMaster = ItemMasterDataAccess.GetItemMasterById(row.IMasterId);
        }
        catch (Exception)
        {
            // The item is missing from the reference data; the stored texts are kept.
        }

        if (itemMaster != null)
        {
            row.Sku = string.IsNullOrEmpty(row.Sku) ? itemMaster.imastersku : row.Sku;
            row.Description = string.IsNullOrEmpty(row.Description) ? itemMaster.imasterdesc : row.Description;
            row.UOM = string.IsNullOrEmpty(row.UOM) ? itemMaster.imasteruom : row.UOM;
            if (!string.IsNullOrEmpty(itemMaster.imasterimage))
                row.ItemImageSource = ImageSource.FromUri(ItemMasterDataAccess.GetItemImageUriById(row.IMasterId));
        }

        row.ParLevel = ItemMasterWarehouseDataAccess.GetItemMasterParLevel(row.IMasterId);
    }
}
