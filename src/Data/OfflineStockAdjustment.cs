using SQLite;

namespace Core.Data
{
    /// <summary>
    /// A stock adjustment made while offline (offlinestockadjustment); its counted rows are in
    /// offlinecyclecountitemcount under OfflineStockAdjustmentId.
    /// </summary>
    [Table("offlinestockadjustment")]
    public class OfflineStockAdjustment
    {
        [PrimaryKey, AutoIncrement]
        public int offlinestockadjustmentid { get; set; }
        public int CompanyId { get; set; }
        public int OfflineInvItemId { get; set; }
        public int IMasterId { get; set; }
        public string IMasterSku { get; set; }
        public int WarehouseId { get; set; }
        public string WarehouseName { get; set; }
        public int ClientId { get; set; }
        public string ClientName { get; set; }
        public string Note { get; set; }

        public OfflineStockAdjustment()
        {

        }
    }
}
