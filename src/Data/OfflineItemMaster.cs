/*
 * Maps a row of offlineitemmaster through sqlite-net. Each row is one item line of a cycle-count
 * location, with its expected and counted quantities.
 */
using SQLite;

namespace Core.Data
{
    /// <summary>
    /// An expected stock line of a cycle-count location kept on the device (offlineitemmaster),
    /// the offline copy of Rest.ItemMaster.
    /// </summary>
    [Table("offlineitemmaster")]
    public class OfflineItemMaster
    {
        /// <summary>
        /// Local key set by SQLite on insert; IMasterId is a separate column.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int offlineitemmasterid { get; set; }
        public int IMasterId { get; set; }
        /// <summary>
        /// Each row holds both the CycleCount ids and the Offline ids of its count and its
        /// location, so queries can match on either.
        /// </summary>
        public int CycleCountId { get; set; }
        public int CycleCountLocationId { get; set; }
        public int OfflineCycleCountId { get; set; }
        public int OfflineCycleCountLocationId { get; set; }
        public int CompanyId { get; set; }
        public string SKU { get; set; }
        public string Description { get; set; }
        public string UOM { get; set; }
        public string LotNumber { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public string Serial { get; set; }
        /// <summary>
        /// Expected, Found and Damaged are whole-number counts.
        /// </summary>
        public int Expected { get; set; }
        public int Found { get; set; }
        public int Damaged { get; set; }
        public int Anomaly { get; set; }

        public OfflineItemMaster()
        {

        }
    }
}
