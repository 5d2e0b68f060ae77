namespace Core.Views.Elements.DataLists.Cells
{
    /// <summary>
    /// One row of a combo box's list, read by sqlite-net from a query's aliases: RowText is the
    /// shown text (an item's SKU), Id the row's id, Detail1..6 further searchable texts (UPC and
    /// user fields) and Description a second line.
    /// </summary>
    public class ComboBoxListData
    {
        public int Id { get; set; }
        public string RowText { get; set; }
        public string Description { get; set; }
        public string Detail1 { get; set; }
        public string Detail2 { get; set; }
        public string Detail3 { get; set; }
        public string Detail4 { get; set; }
        public string Detail5 { get; set; }
        public string Detail6 { get; set; }

        public ComboBoxListData()
        {
        }

        public override string ToString()
        {
            return RowText ?? string.Empty;
        }
    }
}
