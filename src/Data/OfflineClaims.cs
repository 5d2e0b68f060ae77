using SQLite;

namespace Core.Data
{
    /// <summary>
    /// A claim (customer order, transfer order or cycle count) made while offline, replayed to the
    /// web service when the connection comes back.
    /// </summary>
    [Table("offlineclaims")]
    public class OfflineClaims
    {
        [PrimaryKey, AutoIncrement]
        public int offlineclaimid { get; set; }
        public int companyid { get; set; }
        public int userid { get; set; }
        public int customerorderid { get; set; }
        public int transferorderid { get; set; }
        public int cyclecountid { get; set; }
        public int offlinecyclecountid { get; set; }

        public OfflineClaims()
        {

        }
    }
}
