namespace Core.Views.Elements.DataLists.Cells
{
    /// <summary>
    /// A header or total text in a grid row: bold, one line, vertically centred, themed colour.
    /// </summary>
    public class ZenGridLabel : Label
    {
        public ZenGridLabel()
        {
            FontSize = 16;
            FontAttributes = FontAttributes.Bold;
            MaxLines = 1;
            LineBreakMode = LineBreakMode.TailTruncation;
            VerticalTextAlignment = TextAlignment.Center;
            Padding = new Thickness(10, 0);
            this.SetAppThemeColor(TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
        }
    }
}
