/*
 * Builds a row of minus button, entry and plus button in auto-sized columns, with a fourth column
 * for All when asked. The buttons only write PickerEntry.Text, and the entry's own text handling
 * then checks and corrects what they write. Their upper limit is PickerEntry.Max, which starts at
 * int.MaxValue until a caller sets it.
 */
using System.Globalization;

namespace Core.Views.Elements
{
    /// <summary>
    /// A quantity chooser: minus button, quantity entry and plus button, and with showAllOption
    /// an "All" button that fills in the entry's Max. showFractionKeyboard lets the entry take
    /// fractions; the buttons always step by one within 0..Max.
    /// </summary>
    public class ItemPicker : ContentView
    {
        private readonly Button _decreaseButton;
        private readonly Button _increaseButton;

        public ItemPickerEntry PickerEntry { get; }

        public ItemPicker(bool showAllOption = false, bool showFractionKeyboard = false)
        {
            PickerEntry = new ItemPickerEntry(showFractionKeyboard)
            {
                WidthRequest = 100
            };
            PickerEntry.SetAppThemeColor(Entry.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
            PickerEntry.SetAppThemeColor(BackgroundColorProperty, ZenColor.EntryBackground, ZenColor.EntryBackgroundDark);

            // The minus button's colour is fixed, the same in light and dark themes, as is the
            // plus button's.
            _decreaseButton = CreateStepButton("−", ZenColor.PopupCancelBackgroundDark);
            _decreaseButton.Clicked += (s, e) => Step(-1);
            _increaseButton = CreateStepButton("+", ZenColor.SaveButtonBackground);
            _increaseButton.Clicked += (s, e) => Step(1);

            var grid = new Grid
            {
                ColumnSpacing = 8,
                HorizontalOptions = LayoutOptions.Center,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto }
                }
            };
            grid.Add(_decreaseButton, 0, 0);
            grid.Add(PickerEntry, 1, 0);
            grid.Add(_increaseButton, 2, 0);

            if (showAllOption)
            {
                var allButton = CreateStepButton("All", ZenColor.ZenBlueGray);
                allButton.WidthRequest = 70;
                // Writes Max in the current culture: with Max 12 the entry reads 12, which passes
                // the entry's check because it is not over Max.
                allButton.Clicked += (s, e) => PickerEntry.Text = PickerEntry.Max.ToString(CultureInfo.CurrentCulture);
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.Add(allButton, 3, 0);
            }

            Content = grid;
        }

        /// <summary>
        /// Gives UI tests stable ids for the entry and both step buttons; the All button gets none.
        /// </summary>
        public void SetAutomationIds(string entryId, string increaseId, string decreaseId)
        {
            PickerEntry.AutomationId = entryId;
            _increaseButton.AutomationId = increaseId;
            _decreaseButton.AutomationId = decreaseId;
        }

        private void Step(int direction)
        {
            // Floors first, so a fraction steps to a whole number: 2.5 minus one gives 1 and plus
            // one gives 3; empty or unreadable text counts as 0.
            var next = Math.Floor(PickerEntry.Value) + direction;
            // Clamped to 0..Max, so minus at 0 stays 0 and plus at Max stays Max.
            next = Math.Clamp(next, 0, PickerEntry.Max);
            // Formatted in the current culture, which the entry's parser also uses, so the text
            // reads back as the same number.
            PickerEntry.Text = next.ToString(CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Gives minus, plus and All the same size and shape; the caller can still change
        /// properties afterwards, as the All button does with its width.
        /// </summary>
        private static Button CreateStepButton(string text, Color background)
        {
            return new Button
            {
                Text = text,
                FontSize = 22,
                FontAttributes = FontAttributes.Bold,
                WidthRequest = 56,
                HeightRequest = 48,
                Padding = new Thickness(0),
                CornerRadius = 8,
                BackgroundColor = background,
                TextColor = ZenColor.ButtonText
            };
        }
    }
}
