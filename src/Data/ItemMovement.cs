using SQLite;

namespace Core.Data
{
    /// <summary>
    /// A stock move made on the device, waiting to be uploaded.
    /// </summary>
    [Table("itemmovement")]
    public class ItemMovement
    {
        [PrimaryKey, AutoIncrement]
        public int itemmovementid { get; set; }
        public int imasterid { get; set; }
        public int fromlocationid { get; set; }
        public int tolocationid { get; set; }
        public double quantity { get; set; }
        public string lotnumber { get; set; }
        public string expirydate { get; set; }
        public int userid { get; set; }
        public string datemoved { get; set; }

        public ItemMovement()
        {

        }
    }

    /// <summary>
    /// A stock quantity change made on the device, waiting to be uploaded.
    /// </summary>
    [Table("itemstockchanges")]
    public class ItemStockChange
    {
        [PrimaryKey, AutoIncrement]
        public int itemstockchangeid { get; set; }
        public int offlineinvitemid { get; set; }
        public int invitemid { get; set; }
        public int imasterid { get; set; }
        public int invlocationid { get; set; }
        public double oldquantity { get; set; }
        public double newquantity { get; set; }
        public int userid { get; set; }
        public string datechanged { get; set; }

        public ItemStockChange()
        {

        }
    }
}
