namespace Core.Elements
{
    /// <summary>
    /// The app's standard button: white bold text on rounded corners. Pages set its colours,
    /// text and size.
    /// </summary>
    public class EnhancedButton : Button
    {
        public EnhancedButton()
        {
            TextColor = ZenColor.ButtonText;
            FontAttributes = FontAttributes.Bold;
            CornerRadius = 8;
        }
    }
}
