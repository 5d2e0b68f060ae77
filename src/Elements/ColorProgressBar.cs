namespace Core.Elements
{
    /// <summary>
    /// A progress bar for list rows, vertically centred in its cell, in the list progress colour.
    /// </summary>
    public class ColorProgressBar : ProgressBar
    {
        public ColorProgressBar()
        {
            ProgressColor = ZenColor.ListProgressBar;
            VerticalOptions = LayoutOptions.Center;
            Margin = new Thickness(4, 0);
        }
    }
}
