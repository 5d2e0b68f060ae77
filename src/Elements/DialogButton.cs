namespace Core.Elements
{
    /// <summary>
    /// A small square-cornered button for dialogs and list rows, made with its text.
    /// </summary>
    public class DialogButton : Button
    {
        public DialogButton(string text)
        {
            Text = text;
            FontAttributes = FontAttributes.Bold;
            TextColor = ZenColor.ButtonText;
            BackgroundColor = ZenColor.SaveButtonBackground;
            CornerRadius = 4;
            Padding = new Thickness(0);
        }
    }
}
