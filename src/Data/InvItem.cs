/*
 * Maps one row of the invitems table through sqlite-net attributes. The class is a plain property
 * bag with no logic, and every public property except the two marked Ignore is a column.
 */
using SQLite;
using System;

namespace Core.Data
{
    /// <summary>
    /// One stock record (item × location × lot × expiry) in the inventory database. Queries that
    /// sum stock alias their totals into instock; parlevel and requestCount are filled in memory
    /// for the par-level views.
    /// </summary>
    [Table("invitems")]
    public class InvItem
    {
        /// <summary>
        /// The device's own key, assigned by SQLite on insert; it is a separate column from
        /// invitemid.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int offlineinvitemid { get; set; }
        public int invitemid { get; set; }
        public int whid { get; set; }
        public int imasterid { get; set; }
        public string imastersku { get; set; }
        public string imasterdesc { get; set; }
        public string imasterupc { get; set; }
        public string imasteruom { get; set; }
        public string category { get; set; }
        public string userfield1 { get; set; }
        public string userfield2 { get; set; }
        public string userfield3 { get; set; }
        public string userfield4 { get; set; }
        public string userfield5 { get; set; }
        public double deliveredquantity { get; set; }
        public string deliveryuom { get; set; }
        public DateTime datedelivered { get; set; }
        public DateTime expirydate { get; set; }
        /// <summary>
        /// putaway, accepted, picked, shipped, limbo, leaked and temp are int columns rather than
        /// bool.
        /// </summary>
        public int putaway { get; set; }
        public int accepted { get; set; }
        public double stockquantity { get; set; }
        public int invlocationid { get; set; }
        public int targetlocationid { get; set; }
        public decimal purchasedprice { get; set; }
        public string lotnumber { get; set; }
        public int picked { get; set; }
        public int pickedbyuserid { get; set; }
        public DateTime datelost { get; set; }
        public int shipped { get; set; }
        public int limbo { get; set; }
        public int leaked { get; set; }
        public int temp { get; set; }
        /// <summary>
        /// Unlike parlevel and requestCount, instock is a mapped column, so a query can fill it by
        /// aliasing a sum to that name.
        /// </summary>
        public double instock { get; set; }
        /// <summary>
        /// Ignored properties are neither stored nor read back, so they hold 0 after every load
        /// until they are set in memory.
        /// </summary>
        [Ignore]
        public double parlevel { get; set; }
        [Ignore]
        public double requestCount { get; set; }

        /// <summary>
        /// The parameterless constructor lets sqlite-net create instances when it reads rows.
        /// </summary>
        public InvItem()
        {

        }
    }
}
