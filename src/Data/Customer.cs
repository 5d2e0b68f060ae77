/*
 * Defines two sqlite-net table rows for order picking. CustomerOrderPick records a picked quantity
 * of one order item at a location, with an optional lot and expiry. CustomerOrderPickSerial
 * records one picked serial per row. Both get auto-increment keys from SQLite on insert, and both
 * carry companyid and whid columns.
 */
using SQLite;
using System;

namespace Core.Data
{
    [Table("customerorderpick")]
    public class CustomerOrderPick
    {
        [PrimaryKey, AutoIncrement]
        public int customerorderpickid { get; set; }
        public int userid { get; set; }
        public int customerorderid { get; set; }
        public int customerorderitemid { get; set; }
        public int locationid { get; set; }
        public string lotnumber { get; set; }
        /// <summary>
        /// Null when the pick has no expiration date.
        /// </summary>
        public DateTime? expirationdate { get; set; }
        /// <summary>
        /// Starts at 0 so a new pick counts nothing until a quantity is set.
        /// </summary>
        public double quantity { get; set; } = 0;
        public int companyid { get; set; }
        public int whid { get; set; }

        public CustomerOrderPick()
        {

        }

    }
    [Table("customerorderpickserial")]
    public class CustomerOrderPickSerial
    {
        [PrimaryKey, AutoIncrement]
        public int customerorderpickserialid { get; set; }
        public int customerorderid { get; set; }
        public int customerorderitemid { get; set; }
        public int locationid { get; set; }
        public string serial { get; set; }
        public int companyid { get; set; }
        public int whid { get; set; }

        public CustomerOrderPickSerial()
        {

        }

    }
}
