namespace Core.Elements
{
    /// <summary>
    /// A column text of a data-list row or header: vertically centred, one line, cut with an
    /// ellipsis.
    /// </summary>
    public class DataListCellLabel : Label
    {
        public DataListCellLabel()
        {
            FontSize = 14;
            LineBreakMode = LineBreakMode.TailTruncation;
            MaxLines = 1;
            VerticalTextAlignment = TextAlignment.Center;
            VerticalOptions = LayoutOptions.Fill;
            Padding = new Thickness(4, 0);
        }
    }
}
