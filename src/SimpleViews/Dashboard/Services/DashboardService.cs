/*
 * Gathers three dashboard counts concurrently: receivable deliveries from a local query on a
 * thread-pool task, and cycle counts and ready orders from REST calls, then combines them into one
 * stats object.
 */
using Core.Data;
using Core.Rest;
using System.Threading.Tasks;

namespace Core.SimpleViews.Dashboard.Services;

public class DashboardService : IDashboardService
{
    /// <summary>
    /// Fires all three stat requests in parallel.
    /// </summary>
    public async Task<DashboardStats> GetStatsAsync()
    {
        // Deliveries — offline query (SQLite)
        var deliveriesTask = Task.Run(() =>
        {
            // A query failure or non-numeric result yields 0 deliveries instead of failing the
            // whole call.
            try { return int.Parse(PurchaseOrderDataAccess.GetReceivableCounts()); }
            catch { return 0; }
        });

        // Cycle counts — REST
        var cycleCountsTask = RestManager.GetCycleCountsCountAsync();

        // Orders — REST
        var ordersTask = RestManager.GetOrdersCountAsync(
            App.Settings.enablepartialorders == 1 ? "open" : "pick");

        // Once all three finish, Result below cannot block; a faulted REST call rethrows here.
        await Task.WhenAll(deliveriesTask, cycleCountsTask, ordersTask);

        return new DashboardStats
        {
            DeliveriesCount = deliveriesTask.Result,
            CycleCountsCount = cycleCountsTask.Result,
            OrdersReadyCount = ordersTask.Result
        };
    }
}
