using SQLite;

namespace Core.Data
{
    /// <summary>
    /// A tag of a transfer order kept on the device (tagoffline).
    /// </summary>
    [Table("tagoffline")]
    public class TagOffline
    {
        [PrimaryKey, AutoIncrement]
        public int OfflineTagId { get; set; }
        public int TagId { get; set; }
        public int CompanyId { get; set; }
        public int OfflineTransferOrderReceiveId { get; set; }
        public string Name { get; set; }
        public string Note { get; set; }

        public TagOffline()
        {

        }
    }
}
