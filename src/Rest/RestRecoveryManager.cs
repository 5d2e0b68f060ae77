using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Core.Data;
using Microsoft.Maui.Networking;

namespace Core.Rest
{
    /// <summary>
    /// Sends the work that was queued on the device while the web service could not be reached:
    /// cycle counts made offline, picks, completed and removed cycle count locations, stock
    /// adjustments, transfer-order requests and cancels. Each queued row is removed once the
    /// server has taken it (or refused it for good); while offline everything stays queued.
    /// </summary>
    public class RestRecoveryManager : BaseDataAccess
    {
        /// <summary>
        /// One replay at a time, so a reconnect and a sync cannot send the same rows twice.
        /// </summary>
        private static readonly System.Threading.SemaphoreSlim replayGate = new System.Threading.SemaphoreSlim(1, 1);

        /// <summary>
        /// Creates on the server each cycle count that was made offline, moves the counts already
        /// completed for it onto the new server ids (they are then sent by ProcessSavedRequests)
        /// and removes the offline copy.
        /// </summary>
        public static async Task ProcessNewCycleCountsRequestAsync()
        {
            if (App.LoggedInUser == null || Connectivity.NetworkAccess != NetworkAccess.Internet)
                return;

            await replayGate.WaitAsync().ConfigureAwait(false);
            try
            {
                var newCycleCounts = CycleCountLocationCountDataAccess.GetOfflineCycleCounts(getNewOfflineCycleCounts: true);
                foreach (var offlineCycleCount in newCycleCounts)
                {
                    var offlineLocations = CycleCountLocationCountDataAccess.GetOfflineCycleCountLocations(0, offlineCycleCount.OfflineCycleCountId, includeCompleted: true);
                    var locationIds = offlineLocations.Where(l => l.Location != null).Select(l => l.Location.Id).Distinct().ToList();
                    if (locationIds.Count == 0)
                    {
                        CycleCountLocationCountDataAccess.DeleteClaimedCycleCountOfflineById(0, offlineCycleCount.OfflineCycleCountId);
                        continue;
                    }

                    CycleCount created;
                    try
                    {
                        var claimerId = offlineCycleCount.Claimed && offlineCycleCount.Claimer != null ? offlineCycleCount.Claimer.UserId : 0;
                        created = await RestManager.CreateCycleCount(locationIds, claimerId).ConfigureAwait(false);
                    }
                    catch (OfflineException)
                    {
                        return;
                    }
                    catch (ApiException ex) when (!string.IsNullOrEmpty(ex.StatusCode))
                    {
                        // Refused: the server would refuse it again, so the count goes with its
                        // completed location counts, which nothing else could send.
                        await App.ReportException(ex, "Failed to send offline cycle count").ConfigureAwait(false);
                        var countedLocations = CycleCountLocationCountDataAccess.GetCompletedLocationsByOfflineCycleCountId(offlineCycleCount.OfflineCycleCountId)
                            .Select(c => c.offlinecyclecountlocationid).Distinct();
                        foreach (var offlineLocationId in countedLocations)
                            CycleCountLocationCountDataAccess.RemoveCycleCountLocationCountsByIds(0, 0, offlineCycleCount.OfflineCycleCountId, offlineLocationId);
                        CycleCountLocationCountDataAccess.DeleteClaimedCycleCountOfflineById(0, offlineCycleCount.OfflineCycleCountId);
                        continue;
                    }
                    catch (Exception ex)
                    {
                        // No answer: kept for the next attempt.
                        await App.ReportException(ex, "Failed to send offline cycle count").ConfigureAwait(false);
                        continue;
                    }
                    if (created == null || created.CycleCountId <= 0)
                        continue;

                    var serverLocations = created.CycleCountLocations;
                    if (serverLocations == null || serverLocations.Count == 0)
                    {
                        try
                        {
                            serverLocations = await RestManager.GetCycleCountLocationsByIdAsync(created.CycleCountId).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            await App.ReportException(ex, "Failed to read locations of sent cycle count").ConfigureAwait(false);
                            serverLocations = new List<CycleCountLocation>();
                        }
                    }

                    // The completed counts keep their offline ids and get the server ones, matched
                    // by location.
                    var completedCounts = CycleCountLocationCountDataAccess.GetCompletedLocationsByOfflineCycleCountId(offlineCycleCount.OfflineCycleCountId);
                    foreach (var count in completedCounts)
                    {
                        var serverLocation = serverLocations.Find(l => l.Location != null && l.Location.Id == count.locationid);
                        count.cyclecountid = created.CycleCountId;
                        count.cyclecountlocationid = serverLocation?.CycleCountLocationId ?? 0;
                    }
                    CycleCountLocationCountDataAccess.updateCompletedCycleCountLocations(completedCounts);

                    var notifyEmail = CycleCountLocationCountDataAccess.GetOfflineCycleCount(0, offlineCycleCount.OfflineCycleCountId)?.NotifyEmail;
                    if (!string.IsNullOrWhiteSpace(notifyEmail))
                    {
                        try
                        {
                            await RestManager.UpdateNotifyEmailAsync(created.CycleCountId, notifyEmail).ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            await App.ReportException(ex, "Failed to send cycle count notify email").ConfigureAwait(false);
                        }
                    }

                    CycleCountLocationCountDataAccess.DeleteClaimedCycleCountOfflineById(0, offlineCycleCount.OfflineCycleCountId);
                }
            }
            catch (Exception ex)
            {
                await App.ReportException(ex, "Failed to process offline cycle counts").ConfigureAwait(false);
            }
            finally
            {
                replayGate.Release();
            }
        }

        /// <summary>
        /// Sends every queued request and waits until they are done. It runs on a pool thread, so
        /// a caller on the UI thread cannot deadlock it.
        /// </summary>
        public static void ProcessSavedRequests()
        {
            if (App.LoggedInUser == null || Connectivity.NetworkAccess != NetworkAccess.Internet)
                return;

            Task.Run(ProcessSavedRequestsAsync).GetAwaiter().GetResult();
        }

        private static async Task ProcessSavedRequestsAsync()
        {
            await replayGate.WaitAsync().ConfigureAwait(false);
            try
            {
                await SendCustomerOrderPicks().ConfigureAwait(false);
                await SendTransferOrderPicks().ConfigureAwait(false);
                await SendCycleCountLocationCounts().ConfigureAwait(false);
                await SendRemovedCycleCountLocations().ConfigureAwait(false);
                await SendStockAdjustments().ConfigureAwait(false);
                await SendTransferOrderRequests().ConfigureAwait(false);
                await SendTransferOrderCancels().ConfigureAwait(false);
            }
            catch (OfflineException)
            {
                // The connection went away: what is left stays queued for the next attempt.
            }
            catch (Exception ex)
            {
                await App.ReportException(ex, "Failed to process saved requests").ConfigureAwait(false);
            }
            finally
            {
                replayGate.Release();
            }
        }

        /// <summary>
        /// Sends one queued request. True when the queued row can go: the server took it, or
        /// answered with an error status (it would refuse it again). False keeps the row, e.g.
        /// when the request failed without an answer. Offline stops the whole replay.
        /// </summary>
        private static async Task<bool> Send(Func<Task> request, string title)
        {
            try
            {
                await request().ConfigureAwait(false);
                return true;
            }
            catch (OfflineException)
            {
                throw;
            }
            catch (ApiException ex) when (!string.IsNullOrEmpty(ex.StatusCode))
            {
                await App.ReportException(ex, title).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                await App.ReportException(ex, title).ConfigureAwait(false);
                return false;
            }
        }

        private static async Task SendCustomerOrderPicks()
        {
            foreach (var picks in CustomerOrderPickDataAccess.GetCustomerOrderPicksForRest())
            {
                if (await Send(() => RestManager.PickCustomerOrderByIdAsync(picks.Key, picks.Value), "Failed to send offline customer order pick").ConfigureAwait(false))
                    CustomerOrderPickDataAccess.RemoveCustomerOrderPickById(picks.Key);
            }
        }

        private static async Task SendTransferOrderPicks()
        {
            var picksByOrder = new Dictionary<int, List<TransferOrderItemPick>>();
            lock (locker)
            {
                var picks = BaseConn.Query<TransferOrderPick>("select * from transferorderpick where userid = ? and companyid = ? order by transferorderid",
                                                              App.LoggedInUser.userid, App.Settings.lastcompanyid);
                foreach (var pick in picks)
                {
                    if (!picksByOrder.ContainsKey(pick.transferorderid))
                        picksByOrder.Add(pick.transferorderid, new List<TransferOrderItemPick>());

                    var serials = BaseConn.Query<TransferOrderPickSerial>("select * from transferorderpickserial where transferorderitemid = ? and locationid = ? and companyid = ?",
                                                                          pick.transferorderitemid, pick.locationid, App.Settings.lastcompanyid);
                    picksByOrder[pick.transferorderid].Add(new TransferOrderItemPick
                    {
                        TransferOrderItemId = pick.transferorderitemid,
                        LocationId = pick.locationid,
                        LotNumber = pick.lotnumber,
                        ExpirationDate = pick.expirationdate,
                        Quantity = pick.quantity,
                        Serials = serials.Select(s => s.serial).ToList()
                    });
                }
            }

            foreach (var picks in picksByOrder)
            {
                if (await Send(() => RestManager.PickTransferOrderByIdAsync(picks.Key, picks.Value), "Failed to send offline transfer order pick").ConfigureAwait(false))
                {
                    lock (locker)
                    {
                        BaseConn.Execute("delete from transferorderpick where transferorderid = ? and userid = ? and companyid = ?",
                                         picks.Key, App.LoggedInUser.userid, App.Settings.lastcompanyid);
                        BaseConn.Execute("delete from transferorderpickserial where transferorderid = ? and companyid = ?",
                                         picks.Key, App.Settings.lastcompanyid);
                    }
                }
            }
        }

        /// <summary>
        /// Completed counts of locations the server knows; counts of cycle counts made offline
        /// wait until ProcessNewCycleCountsRequestAsync has given them server ids.
        /// </summary>
        private static async Task SendCycleCountLocationCounts()
        {
            foreach (var counts in CycleCountLocationCountDataAccess.GetCycleCountLocationCountsForRest())
            {
                int cycleCountId = counts.Key.Item1;
                int cycleCountLocationId = counts.Key.Item2;
                if (cycleCountId <= 0 || cycleCountLocationId <= 0)
                    continue;

                await SendNotifyEmail(cycleCountId).ConfigureAwait(false);
                if (await Send(() => RestManager.ProcessCycleCountLocationAsync(cycleCountId, cycleCountLocationId, counts.Value), "Failed to send offline cycle count location").ConfigureAwait(false))
                    CycleCountLocationCountDataAccess.RemoveCycleCountLocationCountsByIds(cycleCountId, cycleCountLocationId);
            }
        }

        /// <summary>
        /// The notify email kept with a server-known count whose last location was completed or
        /// removed offline; it goes before that location, so the server has it when the count
        /// completes.
        /// </summary>
        private static async Task SendNotifyEmail(int cycleCountId)
        {
            var notifyEmail = CycleCountLocationCountDataAccess.GetOfflineCycleCount(cycleCountId)?.NotifyEmail;
            if (!string.IsNullOrWhiteSpace(notifyEmail))
                await Send(() => RestManager.UpdateNotifyEmailAsync(cycleCountId, notifyEmail), "Failed to send cycle count notify email").ConfigureAwait(false);
        }

        private static async Task SendRemovedCycleCountLocations()
        {
            var removedLocations = CycleCountLocationCountDataAccess.GetRemoveCycleCountLocations();
            if (removedLocations.Count == 0)
                return;

            var allSent = true;
            foreach (var removed in removedLocations)
            {
                if (removed.cycleCountId <= 0 || removed.cycleCountLocationId <= 0)
                    continue;

                await SendNotifyEmail(removed.cycleCountId).ConfigureAwait(false);
                allSent &= await Send(() => RestManager.RemoveCycleCountLocationAsync(removed.cycleCountId, removed.cycleCountLocationId), "Failed to send offline removed cycle count location").ConfigureAwait(false);
            }

            // The queue is cleared as a whole; a removal the server already made is refused and
            // then dropped, so sending one twice does no harm.
            if (allSent)
                CycleCountLocationCountDataAccess.DeleteRemovedCycleCountLocations();
        }

        private static async Task SendStockAdjustments()
        {
            foreach (var stockAdjustment in CycleCountLocationCountDataAccess.GetStockAdjustments())
            {
                if (await Send(() => RestManager.UpdateStockLevelsAsync(stockAdjustment), "Failed to send offline stock adjustment").ConfigureAwait(false))
                    CycleCountLocationCountDataAccess.DeleteStockAdjustmentById(stockAdjustment.offlinestockadjustmentid);
            }
        }

        /// <summary>
        /// New requests kept offline (order number "--"). CreateTransferOrderRequest keeps a
        /// request again itself when it finds itself offline, so the stored copy is replaced
        /// rather than doubled.
        /// </summary>
        private static async Task SendTransferOrderRequests()
        {
            foreach (var request in TransferOrderRequestDataAccess.GetTransferOrderRequests().Where(r => r.TransferOrderId == "--"))
            {
                var storedId = request.OfflineRequestId;
                var response = await RestManager.CreateTransferOrderRequest(request).ConfigureAwait(false);
                if (response != null || request.OfflineRequestId != storedId)
                    TransferOrderRequestDataAccess.DeleteTransferOrderRequestById(storedId);
            }
        }

        private static async Task SendTransferOrderCancels()
        {
            List<EditedOfflineTransferOrderRequest> edits;
            lock (locker)
            {
                edits = BaseConn.Query<EditedOfflineTransferOrderRequest>("select * from editedofflinetransferorderrequest where companyId = ? and isCancelEdit = 1",
                                                                          App.Settings.lastcompanyid);
            }

            foreach (var edit in edits)
            {
                var order = TransferOrderReceiveDataAccess.GetOfflineTransferOrderReceive(0, edit.companyId, edit.offlineTransferOrderId);
                var sent = order == null || order.TransferOrderId <= 0
                    || await Send(() => RestManager.CancelTransferOrders(order.TransferOrderId, edit), "Failed to send offline transfer order cancel").ConfigureAwait(false);
                if (sent)
                {
                    lock (locker)
                    {
                        BaseConn.Delete(edit);
                    }
                }
            }
        }
    }
}
