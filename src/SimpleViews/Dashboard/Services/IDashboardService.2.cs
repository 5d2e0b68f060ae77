/*
 * Returns dashboard statistics asynchronously as one DashboardStats value.
 */
using System.Threading.Tasks;

namespace Core.SimpleViews.Dashboard.Services
{
    public interface IDashboardService
    {
        Task<DashboardStats> GetStatsAsync();
    }
}
