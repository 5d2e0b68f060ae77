using SQLite;

namespace Core.Data
{
    /// <summary>
    /// A cycle count kept on the device (offlinecyclecount): a claimed server count
    /// (CycleCountId > 0) or one made offline (MadeOffline, CycleCountId 0). It is the flat form of
    /// Rest.CycleCount, with the users as id/name columns.
    /// </summary>
    [Table("offlinecyclecount")]
    public class OfflineCycleCount
    {
        [PrimaryKey, AutoIncrement]
        public int offlinecyclecountid { get; set; }
        public int CycleCountId { get; set; }
        public int CompanyId { get; set; }
        public int WarehouseId { get; set; }
        public string WarehouseName { get; set; }
        public int UserId { get; set; }
        public string UserName { get; set; }
        public int CounterUserId { get; set; }
        public string CounterUserName { get; set; }
        public bool Claimed { get; set; }
        public int ClaimerUserId { get; set; }
        public string ClaimerUserName { get; set; }
        public DateTime DateStarted { get; set; }
        public bool InProgress { get; set; }
        public bool Completed { get; set; }
        public int CompletedByUserId { get; set; }
        public string CompletedByUserName { get; set; }
        public DateTime? CompletedDate { get; set; }
        public bool Approved { get; set; }
        public int ApprovedByUserId { get; set; }
        public string ApprovedByUserName { get; set; }
        public DateTime? ApprovedDate { get; set; }
        public double Accuracy { get; set; }
        public int LocationCount { get; set; }
        public int CompletedLocationCount { get; set; }
        public int ColorIndex { get; set; }
        public bool MadeOffline { get; set; }
        [MaxLength(80)]
        public string NotifyEmail { get; set; }

        public OfflineCycleCount()
        {

        }
    }
}
