using Newtonsoft.Json;
using SQLite;
using System;
using System.Collections.Generic;

namespace Core.Data
{
    /// <summary>
    /// An item of the reference database. Flags (active, serialized, tracklot, perishable,
    /// imasterkit, noninventory) are 0/1 ints.
    /// </summary>
    [Table("itemmaster")]
    public class ItemMaster
    {
        private List<ItemMasterUom> _uoms;

        [PrimaryKey]
        public int imasterid { get; set; }
        public string imastersku { get; set; }
        public string imasterupc { get; set; }
        public string imasterdesc { get; set; }
        public string imasteruom { get; set; }
        public string imastercategory { get; set; }
        public int categoryid { get; set; }
        public decimal imasterprice { get; set; }
        public string imasterimage { get; set; }
        public int imasterkit { get; set; }
        public int noninventory { get; set; }
        public int active { get; set; }
        public int serialized { get; set; }
        public int tracklot { get; set; }
        public int perishable { get; set; }
        public int clientid { get; set; }
        public int imastereconorder { get; set; }
        public int imasterleadtime { get; set; }
        public double imasterweight { get; set; }
        public int leakageriskid { get; set; }
        public int minccfrequencyid { get; set; }
        public string userfield1 { get; set; }
        public string userfield2 { get; set; }
        public string userfield3 { get; set; }
        public string userfield4 { get; set; }
        public string userfield5 { get; set; }
        public string userfield6 { get; set; }

        /// <summary>
        /// The item's alternate units (with their barcodes), read from the reference database the
        /// first time they are asked for.
        /// </summary>
        [Ignore]
        [JsonIgnore]
        public List<ItemMasterUom> Uoms
        {
            get => _uoms ??= ItemMasterUOMDataAccess.GetUomsForItemMasterId(imasterid) ?? new List<ItemMasterUom>();
            set => _uoms = value;
        }

        public ItemMaster()
        {

        }

        /// <summary>
        /// True when the scanned or typed value is exactly this item's SKU, UPC or the barcode of
        /// one of its units, ignoring case and surrounding blanks.
        /// </summary>
        public bool MatchesExact(string rawValue)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return false;
            }

            var value = rawValue.Trim();
            return string.Equals(imastersku?.Trim(), value, StringComparison.OrdinalIgnoreCase)
                || string.Equals(imasterupc?.Trim(), value, StringComparison.OrdinalIgnoreCase)
                || Uoms.Any(u => string.Equals(u.barcode?.Trim(), value, StringComparison.OrdinalIgnoreCase));
        }
    }
}
