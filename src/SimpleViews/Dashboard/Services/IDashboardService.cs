/*
 * Contract for fetching the dashboard's three counts in one asynchronous call.
 */
using System.Threading.Tasks;

namespace Core.SimpleViews.Dashboard.Services;

public class DashboardStats
{
    public int DeliveriesCount { get; set; }
    public int CycleCountsCount { get; set; }
    public int OrdersReadyCount { get; set; }
}

public interface IDashboardService
{
    Task<DashboardStats> GetStatsAsync();
}
