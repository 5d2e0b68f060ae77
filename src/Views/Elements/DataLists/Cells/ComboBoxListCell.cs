namespace Core.Views.Elements.DataLists.Cells
{
    /// <summary>
    /// A row of a combo box's drop-down: the row text in bold and, when there is one, the
    /// description under it. A row whose item is not a ComboBoxListData shows the item's text.
    /// </summary>
    public class ComboBoxListCell : ViewCell
    {
        private readonly Label _rowText;
        private readonly Label _description;

        public ComboBoxListCell()
        {
            _rowText = new Label
            {
                FontSize = 15,
                FontAttributes = FontAttributes.Bold,
                MaxLines = 1,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            _rowText.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);

            _description = new Label
            {
                FontSize = 12,
                MaxLines = 1,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            _description.SetAppThemeColor(Label.TextColorProperty, ZenColor.SearchBarPlaceholder, ZenColor.SearchBarPlaceholderDark);

            View = new VerticalStackLayout
            {
                Padding = new Thickness(10, 4),
                Spacing = 0,
                VerticalOptions = LayoutOptions.Center,
                Children = { _rowText, _description }
            };
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            if (BindingContext is ComboBoxListData data)
            {
                _rowText.Text = data.RowText;
                _description.Text = data.Description;
            }
            else
            {
                _rowText.Text = BindingContext?.ToString();
                _description.Text = null;
            }
            _description.IsVisible = !string.IsNullOrWhiteSpace(_description.Text);
        }
    }
}
