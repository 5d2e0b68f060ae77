using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Core.Rest
{
    /// <summary>
    /// Order fetching when partial orders are enabled: every open order is asked for, and the
    /// orders that have nothing allocated yet are dropped, since nothing of them can be picked.
    /// </summary>
    public static class PartialOrderManagement
    {
        public static async Task<List<Order>> RemoveUnallocatedOrders(bool includeAllocation, bool includeItems)
        {
            var orders = await RestManager.GetOrdersAysnc("open", includeAllocation, includeItems).ConfigureAwait(false);

            orders.RemoveAll(order => !IsAllocated(order));

            return orders;
        }

        private static bool IsAllocated(Order order)
        {
            if (order.CustomerOrderId > 0)
            {
                return order.COItems != null && order.COItems.Any(item => item.AllocatedQuantity > 0);
            }

            return order.TOItems != null && order.TOItems.Any(item => item.AllocatedQuantity > 0);
        }
    }
}
