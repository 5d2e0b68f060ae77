using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SQLite;

namespace Core.Data
{
    /// <summary>
    /// A stock line as the web service sends it (per location or item list), also cached in the
    /// base database's invitemsrest table. The nested item, its serials and the move helper object
    /// are not stored.
    /// </summary>
    [Table("invitemsrest")]
    public class InvItemsRestObject
    {
        [PrimaryKey, AutoIncrement]
        [JsonIgnore]
        public int invitemsrestid { get; set; }
        public int companyid { get; set; }
        public int warehouseId { get; set; }
        public int imasterid { get; set; }
        public int invLocationId { get; set; }
        public string sku { get; set; }
        public string upc { get; set; }
        public string description { get; set; }
        public string category { get; set; }
        public string lotNumber { get; set; }
        public DateTime? expirationDate { get; set; }
        public double inStock { get; set; }
        public int allocated { get; set; }
        public string UOM { get; set; }
        public string Userfield1 { get; set; }
        public string Userfield2 { get; set; }
        public string Userfield3 { get; set; }
        public string Userfield4 { get; set; }
        public string Userfield5 { get; set; }
        public string Userfield6 { get; set; }

        [Ignore]
        public InvItemsRestObjectItem item { get; set; }
        [Ignore]
        public List<SimpleSerialObject> serials { get; set; }
        [Ignore]
        [JsonIgnore]
        public MoveInventoryItem moveItemObj { get; set; }

        public InvItemsRestObject()
        {

        }
    }

    /// <summary>
    /// The item reference nested in a stock line of the web service.
    /// </summary>
    public class InvItemsRestObjectItem
    {
        public int id { get; set; }
    }
}
