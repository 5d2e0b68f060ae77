namespace Core.Elements
{
    /// <summary>
    /// A text of an item card: one line, cut with an ellipsis, themed text colour.
    /// </summary>
    public class ItemCardLabel : Label
    {
        public ItemCardLabel()
        {
            FontSize = 14;
            LineBreakMode = LineBreakMode.TailTruncation;
            MaxLines = 1;
            VerticalTextAlignment = TextAlignment.Center;
            this.SetAppThemeColor(TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
        }
    }
}
