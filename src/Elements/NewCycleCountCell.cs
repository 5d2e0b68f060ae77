/*
 * Builds a list cell for picking inventory locations for a cycle count. A grid shows an icon, the
 * location name, its last completed date and a button that adds or removes the location. Name,
 * date, opacity and button visibility come from bindings. The button's colour and sign are set in
 * code from the bound InvLocation's AddedToCycleCount. A click flips the sign, animates the
 * colour, then writes the new flag back to the same location object. DateTimeToStringConverter
 * turns the bound date into the caption text.
 */
using Core.Classes;
using Core.Data;
using Microsoft.Maui.Controls;
using System;
using System.Globalization;

namespace Core.Elements
{
	public class NewCycleCountCell : ContentView
	{
		/// <summary>
		/// Two rows (30 and 25) by three columns: a fixed icon column, a Star name/date column and
		/// a fixed 75-wide button column.
		/// </summary>
		Grid cellGrid;
        EnhancedButton addOrRemoveBtn;
        /// <summary>
        /// Location captured when the binding context changes; the click handler writes
        /// AddedToCycleCount back to this object.
        /// </summary>
        InvLocation loc;
        Image locationImage;
        Label cellLabel, dateLabel;

		public NewCycleCountCell()
		{
			//create a borderless cell
			cellGrid = new Grid
			{
				RowDefinitions =
					{
					new RowDefinition { Height = 30 },
					new RowDefinition { Height = 25 }
					},
				ColumnDefinitions =
					{
					new ColumnDefinition { Width = 50 },
					new ColumnDefinition { Width = GridLength.Star },
					new ColumnDefinition { Width = 75 }
					},
				Padding = new Thickness(8, 12)
			};

            // Reads CellOpacity from the cell's binding context, which the grid inherits from this
            // view.
            cellGrid.SetBinding(VisualElement.OpacityProperty, new Binding("CellOpacity"));

            cellLabel = new Label
            {

                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                LineBreakMode = LineBreakMode.WordWrap,
                MaxLines = 1,
            };
            cellLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);

            cellLabel.SetBinding(Label.TextProperty, new Binding("ilname"));

            dateLabel = new Label
            {
                FontSize = 14,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalTextAlignment = TextAlignment.Start,
                LineBreakMode = LineBreakMode.WordWrap,
                MaxLines = 1,
            };
            dateLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);

            dateLabel.SetBinding(Label.TextProperty, new Binding("LastCompletedDate", converter: new DateTimeToStringConverter()));

            locationImage = new Image
            {
                Source = "locationicon.png",
                WidthRequest = 32,
                HeightRequest = 32,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };

            addOrRemoveBtn = new EnhancedButton
            {
                FontAttributes = FontAttributes.Bold,
                TextColor = ZenColor.ButtonText,
                WidthRequest = 60,
                HeightRequest = 40,
                CornerRadius = 8,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
            };

            addOrRemoveBtn.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowAddOrRemoveButton"));

            addOrRemoveBtn.SetBinding(AutomationIdProperty, new Binding("AutomationId"));

            addOrRemoveBtn.Clicked += AddOrRemoveBtn_Clicked;

            cellGrid.Add(locationImage, 0, 0);
            cellGrid.Add(cellLabel, 1, 0);
            // Row 1, column 0, spanning two columns, so the date runs under both the icon and the
            // name.
            cellGrid.AddWithSpan(dateLabel, 1, 0, 1, 2);
            // Row 0, column 2, spanning both rows, so the button fills the right-hand column.
            cellGrid.AddWithSpan(addOrRemoveBtn, 0, 2, 2, 1);

            cellGrid.SetAppThemeColor(BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.GridCellBackgroundDark);

            Content = cellGrid;
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();
            // The context must be an InvLocation or null; a direct cast throws for any other type.
            // On null the button keeps its previous text and colour.
            loc = (InvLocation)BindingContext;
            if (loc is null)
                return;

            // A location not yet added gets the Save colour and "+"; an added one gets the Cancel
            // colour and "-".
            addOrRemoveBtn.BackgroundColor = loc.AddedToCycleCount is false ? ZenColor.SaveButtonBackground : ZenColor.CancelButtonBackground;
            addOrRemoveBtn.Text = loc.AddedToCycleCount is false ? "+" : "-";
		}

        private async void AddOrRemoveBtn_Clicked(object sender, EventArgs e)
        {
            // The displayed sign decides the direction, not loc, so text and flag must be kept in
            // step.
            if (addOrRemoveBtn.Text == "+")
            {
                // The text changes before the await, so a second tap during the 250 ms animation
                // already sees the new sign.
                addOrRemoveBtn.Text = "-";
                await ZenAnimation.ChangeButtonBackgroundColorTo(addOrRemoveBtn, ZenColor.CancelButtonBackground, 250);
                // The flag is written only after the colour animation has finished.
                loc.AddedToCycleCount = true;

            }
            else
            {
                addOrRemoveBtn.Text = "+";
                await ZenAnimation.ChangeButtonBackgroundColorTo(addOrRemoveBtn, ZenColor.SaveButtonBackground, 250);
                loc.AddedToCycleCount = false;
            }

        }
    }

    public class DateTimeToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is DateTime dt)
            {
                // An unset date (default, which is also DateTime.MinValue) reads as never
                // completed.
                if (dt == DateTime.MinValue || dt == default(DateTime))
                {
                    return "Last Completed: Never";
                }
                // Fixed year-month-day, 24-hour pattern. The culture argument is not used.
                return $"Last Completed: {dt.ToString("yyyy-MM-dd HH:mm:ss")}";
            }
            // Any value that is not a DateTime, including null, also reads as never completed.
            return "Last Completed: Never";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only; the date is never written back from the label.
            throw new NotSupportedException();
        }
    }
}
