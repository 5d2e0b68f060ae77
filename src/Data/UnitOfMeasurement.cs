using SQLite;

namespace Core.Data
{
    /// <summary>
    /// A unit of measure (core database); defaultqty is how many base units it holds.
    /// </summary>
    [Table("unitofmeasurement")]
    public class UnitOfMeasurement
    {
        [PrimaryKey]
        public int uomid { get; set; }
        public string uomname { get; set; }
        public int defaultqty { get; set; }
    }
}
