using SQLite;

namespace Core.Data
{
    /// <summary>
    /// A counted line of a cycle-count location kept on the device (cyclecountlocationcomplete):
    /// a draft (draft = 1) while the location is being counted, a final count (draft = 0) waiting
    /// to be sent. Both the server ids and the offline ids of the count and location are kept.
    /// </summary>
    [Table("cyclecountlocationcomplete")]
    public class CycleCountLocationCount
    {
        [PrimaryKey, AutoIncrement]
        public int cyclecountlocationcompleteid { get; set; }
        public int userid { get; set; }
        public int companyid { get; set; }
        public int cyclecountid { get; set; }
        public int cyclecountlocationid { get; set; }
        public int offlinecyclecountid { get; set; }
        public int offlinecyclecountlocationid { get; set; }
        public int locationid { get; set; }
        public int imasterid { get; set; }
        public string lotnumber { get; set; }
        public DateTime? expirationdate { get; set; }
        public string serial { get; set; }
        public int expected { get; set; }
        public int found { get; set; }
        public int damaged { get; set; }
        public int draft { get; set; }
        public int unexpected { get; set; }

        public CycleCountLocationCount()
        {

        }
    }
}
