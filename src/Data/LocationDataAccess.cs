/*
 * Reads inventory locations from the invlocation table. Each query runs on Conn while holding the
 * shared locker inherited from CoreDataAccess, and lists come back sorted by ilname.
 * GetTreeListForIdList loads every location once and then walks the tree in memory without holding
 * the lock.
 */
using System.Collections.Generic;
using System.Linq;

namespace Core.Data
{
    public class LocationDataAccess : CoreDataAccess
    {
        public static InvLocation GetInvLocation(int ilid)
        {
            lock (locker)
            {
                return Conn.Find<InvLocation>(ilid);
            }
        }

        public static List<InvLocation> TotalLocations()
        {
            lock (locker)
            {
                return Conn.Query<InvLocation>("select * from invlocation order by ilname");
            }
        }

        public static List<InvLocation> GetLocationsForWarehouse(int whid)
        {
            lock (locker)
            {
                return Conn.Query<InvLocation>("select * from invlocation where whid = ? order by ilname", whid);
            }
        }

        public static List<InvLocation> GetGoodsInLocationsForWarehouse(int whid)
        {
            lock (locker)
            {
                return Conn.Query<InvLocation>("select * from invlocation where whid = ? and ilgoodsin = 1 order by ilname", whid);
            }
        }

        /// <summary>
        /// The warehouse's default location, or null when it has none.
        /// </summary>
        public static InvLocation GetDefaultLocation(int whid)
        {
            lock (locker)
            {
                // When several locations are flagged default, ordering by ilid picks the lowest
                // ilid; FirstOrDefault turns an empty result into null.
                return Conn.Query<InvLocation>("select * from invlocation where whid = ? and ildefault = 1 order by ilid limit 1", whid).FirstOrDefault();
            }
        }

        /// <summary>
        /// The given locations together with every location below them in the location tree,
        /// each once.
        /// </summary>
        public static List<InvLocation> GetTreeListForIdList(List<int> locationIds)
        {
            List<InvLocation> all;
            lock (locker)
            {
                // Only this load needs the lock; the walk below uses the in-memory copy.
                all = Conn.Query<InvLocation>("select * from invlocation order by ilname");
            }

            var result = new List<InvLocation>();
            var seen = new HashSet<int>();
            // A null list gives an empty result. The queue makes this a breadth-first walk: given
            // [2], where 2 has children 7 and 9, the result is 2, 7, 9 and then their children.
            var pending = new Queue<int>(locationIds ?? new List<int>());
            while (pending.Count > 0)
            {
                var id = pending.Dequeue();
                // seen keeps an id that is given twice, or reached both directly and as a child,
                // from being added or expanded again. It also stops a loop of parents from running
                // forever.
                if (!seen.Add(id))
                    continue;

                // An id with no matching row adds nothing, but rows whose ilparentid equals it are
                // still queued.
                var location = all.Find(l => l.ilid == id);
                if (location != null)
                    result.Add(location);

                // Because all is sorted by ilname, siblings are queued in name order.
                foreach (var child in all.Where(l => l.ilparentid == id))
                    pending.Enqueue(child.ilid);
            }
            return result;
        }
    }
}
