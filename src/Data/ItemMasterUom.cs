using SQLite;

namespace Core.Data
{
    /// <summary>
    /// An alternate unit of measure of an item: quantity is how many base units one of it holds,
    /// barcode its own scannable code.
    /// </summary>
    [Table("itemmasteruom")]
    public class ItemMasterUom
    {
        [PrimaryKey]
        public int imuomid { get; set; }
        public int imasterid { get; set; }
        public int uomid { get; set; }
        public int quantity { get; set; }
        public string barcode { get; set; }

        public ItemMasterUom()
        {

        }
    }
}
