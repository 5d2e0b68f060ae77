using SQLite;

namespace Core.Data
{
    /// <summary>
    /// A serial at a stock location, cached in the base database for offline stock views. The
    /// company, item, location and warehouse ids are stamped on by the caller before saving.
    /// </summary>
    [Table("simpleserialobject")]
    public class SimpleSerialObject
    {
        [PrimaryKey, AutoIncrement]
        public int simpleserialobjectid { get; set; }
        public int companyid { get; set; }
        public int warehouseId { get; set; }
        public int imasterid { get; set; }
        public int invlocationid { get; set; }
        public string serialno { get; set; }

        public SimpleSerialObject()
        {

        }
    }
}
