using SQLite;
using System;

namespace Core.Data
{
    /// <summary>
    /// A receipt of goods without a purchase order. receiptid is assigned on insert and then
    /// stamped on the receipt's items and serials.
    /// </summary>
    [Table("receipt")]
    public class Receipt
    {
        [PrimaryKey, AutoIncrement]
        public int receiptid { get; set; }
        public DateTime datedelivered { get; set; }
        public int invlocationid { get; set; }
        public int supplierid { get; set; }
        public int warehouseid { get; set; }
        public string ponumber { get; set; }

        public Receipt()
        {

        }
    }
}
