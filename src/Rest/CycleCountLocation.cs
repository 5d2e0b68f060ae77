using Newtonsoft.Json;
using SQLite;

namespace Core.Rest
{
    /// <summary>
    /// One location of a cycle count with the stock lines expected there
    /// (/cyclecounts/{id}/locations). The same class is the row of the cyclecountlocation table in
    /// the inventory database (ccid, invlocid) and the target of the cyclecountlocationhistory
    /// queries (completeddate, active); the REST members are ignored by SQLite.
    /// </summary>
    [Table("cyclecountlocation")]
    public class CycleCountLocation
    {
        #region cyclecountlocation table columns (zen_inventory)

        [JsonIgnore]
        public int ccid { get; set; }
        [JsonIgnore]
        public int invlocid { get; set; }
        [JsonIgnore]
        public DateTime completeddate { get; set; }
        [JsonIgnore]
        public bool? active { get; set; }

        #endregion

        [Ignore]
        public int CycleCountLocationId { get; set; }
        [Ignore]
        public int CycleCountId { get; set; }
        [Ignore]
        public bool Completed { get; set; }
        [Ignore]
        public LocationMini Location { get; set; }
        [Ignore]
        public List<ItemMaster> Items { get; set; }
        [Ignore]
        public int ColorIndex { get; set; }

        /// <summary>
        /// Keys of the offline copies (offlinecyclecount / offlinecyclecountlocation).
        /// </summary>
        [Ignore]
        public int OfflineCycleCountId { get; set; }
        [Ignore]
        public int OfflineCycleCountLocationId { get; set; }

        public CycleCountLocation()
        {

        }
    }
}
