/*
 * Reads and updates cycle-count records through the shared inventory SQLite connection inherited
 * from InventoryDataAccess. Each database call runs inside the inherited static lock, so it cannot
 * overlap other queries made through that connection. GetCycleCounts turns each offline
 * cycle-count row into a REST-shaped object with ConvertOfflineCycleCountToRest. Which locations
 * belong to a count is read from the cyclecountlocation table, and completion history from
 * cyclecountlocationhistory. Two of the history lookups catch any exception and return false or
 * DateTime.MinValue instead of throwing.
 */
using Core.Rest;
using SQLite;

namespace Core.Data
{
    public class CycleCountDataAccess : InventoryDataAccess
    {
        /// <summary>
        /// Returns every cycle count with no filter, converted one row at a time; an empty table
        /// gives an empty list.
        /// </summary>
        public static List<Rest.CycleCount> GetCycleCounts()
        {
            List<Rest.CycleCount> oCycleCounts = new List<Rest.CycleCount>();
            lock (locker)
            {
                var cycleCounts = InventoryConn.Query<CycleCount>("select * from cyclecount");
                foreach (var cycleCount in cycleCounts)
                {
                    oCycleCounts.Add(ConvertOfflineCycleCountToRest(cycleCount));
                }
                return oCycleCounts;
            }
        }

        public static HashSet<int> GetCycleCountLocations(int ccid)
        {
            lock (locker)
            {
                // Only invlocid is selected, so the other fields of each mapped CycleCountLocation
                // keep their defaults.
                var locations = InventoryConn.Query<CycleCountLocation>("select invlocid from cyclecountlocation where ccid = ?", ccid);

                // A set is used so a location listed twice for the same count appears once.
                HashSet<int> locationIds = new HashSet<int>();
                foreach (var location in locations)
                {
                    locationIds.Add(location.invlocid);
                }
                return locationIds;
            }
        }

        public static DateTime GetLastCompletedDateForLocation(int locid)
        {
            lock (locker)
            {
                try
                {
                    // The column is aliased to completeddate so it maps onto that property; when
                    // no history row exists for the location, the result is DateTime.MinValue.
                    return InventoryConn.Query<CycleCountLocation>("select lastcompleted as completeddate from cyclecountlocationhistory where invlocid = ?", locid).FirstOrDefault()?.completeddate ?? DateTime.MinValue;
                }
                catch (Exception)
                {
                    return DateTime.MinValue;
                }
            }
        }

        /// <summary>
        /// Reads the active flag of the first history row for the location; a missing row gives
        /// false, and so does any exception.
        /// </summary>
        public static bool? LocactionInActiveCycleCount(int locid)
        {
            lock (locker)
            {
                try
                {
                    var cycleCountLocation = InventoryConn.Query<CycleCountLocation>("select active from cyclecountlocationhistory where invlocid = ?", locid).FirstOrDefault();
                    if (cycleCountLocation != null)
                    {
                        return cycleCountLocation.active;
                    }
                    return false;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Unlike LocactionInActiveCycleCount, this checks cyclecountlocation rather than the
        /// history table, and any row for the location counts as true, whatever its contents.
        /// </summary>
        public static bool CheckIfLocationIsInActiveCycleCount(int locid)
        {
            lock (locker)
            {
                var cycleCountLocation = InventoryConn.Query<CycleCountLocation>("select * from cyclecountlocation where invlocid = ?", locid);
                if (cycleCountLocation != null && cycleCountLocation.Count > 0)
                {
                    return true;
                }
                return false;
            }
        }

        public static CycleCount GetCycleCountById(int ccid)
        {
            lock (locker)
            {
                // Get looks the row up by primary key and, in sqlite-net, throws rather than
                // returning null when no row has that key.
                var cycleCount = InventoryConn.Get<CycleCount>(ccid);
                return cycleCount;
            }
        }

        public static void UpdateCycleCount(CycleCount cc)
        {
            lock (locker)
            {
                // Update writes every mapped column of the row whose primary key matches cc.
                InventoryConn.Update(cc);
            }
        }

        /// <summary>
        /// Only copies fields, so no lock is taken.
        /// </summary>
        public static Rest.CycleCount ConvertOfflineCycleCountToRest(CycleCount cycleCount)
        {
            var cc = new Rest.CycleCount
            {
                CycleCountId = cycleCount.ccid
            };
            cc.User = new Rest.UserMini() { UserId = cycleCount.userid };
            cc.Claimer = new Rest.UserMini() { UserId = cycleCount.claimerid };
            cc.DateStarted = cycleCount.datestarted;
            // Claimed is derived from the claimer id: claimerid 0 gives false and 7 gives true.
            cc.Claimed = cc.Claimer.UserId > 0;
            return cc;
        }

        public static List<CycleCount> GetCycleCountsForWarehouse(int whid)
        {
            lock (locker)
            {
                // Returns the raw offline rows, unlike GetCycleCounts, which converts them.
                var cycleCounts = InventoryConn.Query<CycleCount>("select * from cyclecount where whid = ?", whid);
                return cycleCounts;
            }
        }
    }
}
