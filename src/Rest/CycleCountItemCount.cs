using Core.Data;

namespace Core.Rest
{
    /// <summary>
    /// The counted result of one line, sent in the items of
    /// PUT /cyclecounts/{ccid}/locations/{id}.
    /// </summary>
    public class CycleCountItemCount
    {
        public int IMasterId { get; set; }
        public string LotNumber { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public string Serial { get; set; }
        public int Expected { get; set; }
        public int Found { get; set; }
        public int Damaged { get; set; }
        public int Unexpected { get; set; }

        public CycleCountItemCount()
        {

        }

        /// <summary>
        /// Builds the line to send from a count stored on the device (cyclecountlocationcomplete).
        /// </summary>
        public CycleCountItemCount(CycleCountLocationCount count)
        {
            IMasterId = count.imasterid;
            LotNumber = count.lotnumber;
            ExpirationDate = count.expirationdate;
            Serial = count.serial;
            Expected = count.expected;
            Found = count.found;
            Damaged = count.damaged;
            Unexpected = count.unexpected;
        }
    }
}
