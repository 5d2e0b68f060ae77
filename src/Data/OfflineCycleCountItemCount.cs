using SQLite;

namespace Core.Data
{
    /// <summary>
    /// A counted row (location, lot, expiry, serial, found, damaged) of an offline stock
    /// adjustment (offlinecyclecountitemcount).
    /// </summary>
    [Table("offlinecyclecountitemcount")]
    public class OfflineCycleCountItemCount
    {
        [PrimaryKey, AutoIncrement]
        public int offlinecyclecountitemcountid { get; set; }
        public int OfflineStockAdjustmentId { get; set; }
        public int CompanyId { get; set; }
        public int LocationId { get; set; }
        public string LocationName { get; set; }
        public string LotNumber { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public string Serial { get; set; }
        public double Found { get; set; }
        public double Damaged { get; set; }

        public OfflineCycleCountItemCount()
        {

        }
    }
}
