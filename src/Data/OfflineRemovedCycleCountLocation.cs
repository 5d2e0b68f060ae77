using SQLite;

namespace Core.Data
{
    /// <summary>
    /// A location removed from a cycle count while offline, replayed to the web service later.
    /// </summary>
    [Table("offlineremovedcyclecountlocation")]
    public class OfflineRemovedCycleCountLocation
    {
        [PrimaryKey, AutoIncrement]
        public int offlineRemovedCycleCountLocationId { get; set; }
        public int cycleCountId { get; set; }
        public int cycleCountLocationId { get; set; }
        public int offlineCycleCountId { get; set; }
        public int offlineCycleCountLocationId { get; set; }
        public int companyId { get; set; }

        public OfflineRemovedCycleCountLocation()
        {

        }
    }
}
