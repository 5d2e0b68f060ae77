namespace Core.Elements
{
    /// <summary>
    /// The grid of one data-list row: no spacing between cells, at least a finger's height.
    /// Callers set the columns.
    /// </summary>
    public class DataListCellGrid : Grid
    {
        public DataListCellGrid()
        {
            RowSpacing = 0;
            ColumnSpacing = 0;
            MinimumHeightRequest = 44;
            VerticalOptions = LayoutOptions.Fill;
            HorizontalOptions = LayoutOptions.Fill;
        }
    }
}
