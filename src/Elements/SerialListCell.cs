/*
 * Shows one serial number beside an X button that runs the row's remove command with that serial
 * number as its parameter. The layout is built once in the constructor, and each new binding
 * context fills in the text and command later on the main thread.
 */
namespace Core.Elements
{
	/// <summary>
	/// Serial Number List Cell
	/// </summary>
	public class SerialListCell : ViewCell
	{
		private DataListCellLabel serialCol;
		private DialogButton removeBtn;

		public SerialListCell()
		{
			var listGrid = new DataListCellGrid();
			listGrid.RowDefinitions =
			[
				new RowDefinition
				{
					Height = 50
				}
			];

			// Star widths 1 and .2 give the serial about 83% of the row and the button about 17%.
			listGrid.ColumnDefinitions =
			[
					new ColumnDefinition
					{
						Width = new GridLength(1, GridUnitType.Star)
					},
					new ColumnDefinition
					{
						Width = new GridLength(.2, GridUnitType.Star)
					}
				];

			serialCol = new DataListCellLabel();
			serialCol.VerticalOptions = LayoutOptions.Fill;
			serialCol.HorizontalOptions = LayoutOptions.Fill;
			serialCol.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
			serialCol.SetBinding(Element.ClassIdProperty, "SVM.SerialNumber");
			serialCol.Padding = new Thickness(10, 0, 0, 0);
			listGrid.Add(serialCol, 0, 0);

			removeBtn = new DialogButton("X");
			removeBtn.VerticalOptions   = LayoutOptions.Fill;
			removeBtn.HorizontalOptions = LayoutOptions.Fill;
			removeBtn.CornerRadius      = 0;
			removeBtn.BackgroundColor   = ZenColor.ZenBlueGray;
			removeBtn.TextColor         = ZenColor.ButtonText;
			removeBtn.SetBinding(Element.AutomationIdProperty, "SVM.AutomationId");
			listGrid.Add(removeBtn, 1, 0);

			View = listGrid;
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();

			// The cast throws if the context is not a SerialViewModelContainer; a null context is
			// skipped inside the callback, leaving the previous text and command in place.
			SerialViewModelContainer svm = (SerialViewModelContainer)BindingContext;
			MainThread.BeginInvokeOnMainThread(() => {
				if (svm != null)
				{
					serialCol.Text = svm.SVM.SerialNumber;
					removeBtn.CommandParameter = svm.SVM.SerialNumber;
					removeBtn.Command = svm.SVM.RemoveSerialCommand;
				}
			});
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
		}
	}
}
