namespace Core.Views.Elements.DataLists.Cells
{
    /// <summary>
    /// A text in a grid cell: themed text colour, vertically centred, wrapping by words.
    /// </summary>
    public class ZenLabel : Label
    {
        public ZenLabel()
        {
            FontSize = 14;
            LineBreakMode = LineBreakMode.WordWrap;
            VerticalTextAlignment = TextAlignment.Center;
            this.SetAppThemeColor(TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
        }
    }
}
