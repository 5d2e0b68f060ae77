using SQLite;

namespace Core.Data
{
    /// <summary>
    /// A location of a cycle count kept on the device (offlinecyclecountlocation); its expected
    /// lines are in offlineitemmaster.
    /// </summary>
    [Table("offlinecyclecountlocation")]
    public class OfflineCycleCountLocation
    {
        [PrimaryKey, AutoIncrement]
        public int offlinecyclecountlocationid { get; set; }
        public int CycleCountLocationId { get; set; }
        public int CycleCountId { get; set; }
        public int OfflineCycleCountId { get; set; }
        public int CompanyId { get; set; }
        public int LocationId { get; set; }
        public string LocationName { get; set; }
        public bool Completed { get; set; }
        /// <summary>
        /// Comma-separated ids of the items expected at the location, e.g. "12,40,7".
        /// </summary>
        public string ItemMasterIds { get; set; }
        public int ColorIndex { get; set; }

        public OfflineCycleCountLocation()
        {

        }
    }
}
