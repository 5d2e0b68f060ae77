using Newtonsoft.Json;
using SQLite;

namespace Core.Rest
{
    /// <summary>
    /// A cycle count as the web service sends it (/cyclecounts/...). The same class is the row of
    /// the cyclecount table in the inventory database: only the lower-case columns below are
    /// mapped there, every REST member is ignored by SQLite.
    /// </summary>
    [Table("cyclecount")]
    public class CycleCount
    {
        #region cyclecount table columns (zen_inventory)

        [PrimaryKey, JsonIgnore]
        public int ccid { get; set; }
        [JsonIgnore]
        public int whid { get; set; }
        [JsonIgnore]
        public int userid { get; set; }
        [JsonIgnore]
        public int claimerid { get; set; }
        [JsonIgnore]
        public DateTime datestarted { get; set; }

        #endregion

        [Ignore]
        public int CycleCountId { get; set; }
        [Ignore]
        public CompanyMini Company { get; set; }
        [Ignore]
        public WarehouseMini Warehouse { get; set; }
        [Ignore]
        public UserMini User { get; set; }
        [Ignore]
        public UserMini Counter { get; set; }
        [Ignore]
        public bool Claimed { get; set; }
        [Ignore]
        public UserMini Claimer { get; set; }
        [Ignore]
        public DateTime DateStarted { get; set; }
        [Ignore]
        public bool InProgress { get; set; }
        [Ignore]
        public bool Completed { get; set; }
        [Ignore]
        public UserMini CompletedBy { get; set; }
        [Ignore]
        public DateTime? CompletedDate { get; set; }
        [Ignore]
        public bool Approved { get; set; }
        [Ignore]
        public UserMini ApprovedBy { get; set; }
        [Ignore]
        public DateTime? ApprovedDate { get; set; }
        [Ignore]
        public double Accuracy { get; set; }
        [Ignore]
        public int LocationCount { get; set; }
        [Ignore]
        public int CompletedLocationCount { get; set; }
        [Ignore]
        public int ColorIndex { get; set; }
        [Ignore]
        public bool MadeOffline { get; set; }
        [Ignore]
        public List<CycleCountLocation> CycleCountLocations { get; set; }

        /// <summary>
        /// Key of the offline copy (offlinecyclecount), 0 for a count never stored on the device.
        /// </summary>
        [Ignore]
        public int OfflineCycleCountId { get; set; }

        /// <summary>
        /// Comma-separated location names, filled by the list that shows the count.
        /// </summary>
        [Ignore]
        public string LocationListString { get; set; }

        public CycleCount()
        {

        }
    }
}
