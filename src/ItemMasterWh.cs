/*
 * Maps one row of the SQLite table "itemmasterwh": a record that pairs an imasterid with a
 * warehouseid and holds reorder and par levels, a default location of at most 30 characters, stock
 * quantities and item display text.
 */
using SQLite;

namespace Core
{
    [Table("itemmasterwh")]
    public class ItemMasterWh
    {
        /// <summary>
        /// sqlite-net assigns this key when the row is inserted, so a new object leaves it at 0.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int imasterwhid { get; set; }

        public int imasterid { get; set; }

        public int warehouseid { get; set; }

        public double reorderlvl { get; set; }

        public double parlevel { get; set; }

        [MaxLength(30)]
        public string defaultloc { get; set; }

        public int imasterwhilid { get; set; }

        public int instock { get; set; }

        public int requestqty { get; set; }

        public int availableqty { get; set; }

        public string imasterimage { get; set; }

        public string imastersku { get; set; }

        public string imasterdesc { get; set; }

    }
}
