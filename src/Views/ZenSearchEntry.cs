namespace Core.Views
{
    /// <summary>
    /// The text entry of a search bar: no spell check or auto-correct (codes and SKUs are typed
    /// and scanned here), a search return key and a clear button while it holds text.
    /// </summary>
    public class ZenSearchEntry : Entry
    {
        public ZenSearchEntry()
        {
            IsSpellCheckEnabled = false;
            IsTextPredictionEnabled = false;
            ReturnType = ReturnType.Search;
            ClearButtonVisibility = ClearButtonVisibility.WhileEditing;
            VerticalOptions = LayoutOptions.Center;
            FontSize = 16;
        }
    }
}
