/*
 * Builds a searchable drop-down: a search bar whose entry shows a list of items while focused,
 * placed in a grid with the list above, below or left out. The constructor stores the caller's
 * list. CreateComboBox then builds both views, wires focus, text and selection events to built-in
 * handlers and to those in ComboBoxActions, and picks one of three grid layouts. ItemsSource is
 * assigned directly rather than bound. The list's height is capped at three rows.
 */
using Core.ZenLocalization;
using Core.Elements;
using Core.Views.Elements.DataLists.Cells;
using System.ComponentModel;

namespace Core.Views
{
	public class ComboBox<T> : ContentView, INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		private ContentPage page;
		private ListView pickerView;
		private ZenSearchBar searchView;
		private List<T> list;
		private Grid comboBox;
		private string mScanOrSearchLocation;
		private string mLocationNotFound;
		private string mOk;
		private bool disabledDropDown;
		private bool overrideView;

		public List<T> ListItems
		{
			// Creates an empty list on first read, so readers never get null. The setter can still
			// store null, and the height then becomes zero through the ?? 0 fallback.
			get { return list ?? (list = new List<T>()); }
			set
			{
				list = value;
				// ItemsSource is assigned directly rather than bound, and HeightRequest is
				// recomputed here with the same three-row cap used at construction.
				pickerView.ItemsSource = list;
				pickerView.HeightRequest = pickerView.RowHeight * Math.Min(list?.Count ?? 0, 3);
				OnPropertyChanged(nameof(ListItems));
			}
		}

		/// <summary>
		/// When true, focusing or unfocusing the search entry leaves the list's visibility as it
		/// was, so outside code decides when it shows.
		/// </summary>
		public bool OverrideDropDownView { set { overrideView = value; } }

		public ListView DropDown
		{
			get { return pickerView; }
		}

		public ZenSearchEntry SearchBar
		{
			get { return searchView.Entry; }
		}

		public ContentPage Page
		{
			get
			{
				return page;
			}
			set
			{
				page = value;
			}
		}

		/// <summary>
		/// comboList must not be null, because CreateComboBox reads list.Count. SearchBar only
		/// works after CreateComboBox has created searchView, hence the order here.
		/// </summary>
		public ComboBox(List<T> comboList, ComboBoxActions actions, bool includeBarcode = false)
		{
			disabledDropDown = actions.DisabledDropDown;

			list = comboList;

			Content = CreateComboBox(actions, includeBarcode);

			SearchBar.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);
			SearchBar.SetAppThemeColor(BackgroundColorProperty, ZenColor.EntryBackground, ZenColor.EntryBackgroundDark);
			if (!disabledDropDown)
			{
				DropDown.SetAppThemeColor(BackgroundColorProperty, ZenColor.EntryBackground, ZenColor.EntryBackgroundDark);
			}
		}

		#region Initializers
		private void InitLexicon()
		{
			mLocationNotFound = ZenStrings.LocationNotFound;
			mScanOrSearchLocation = ZenStrings.ScanOrSearchLocation;
			mOk = ZenStrings.Ok;
		}

		private Grid CreateComboBox(ComboBoxActions actions, bool includeBarcode)
		{
			InitLexicon();

			searchView = new ZenSearchBar("Search", includeBarcode);
			pickerView = new ListView
			{
				IsVisible = false,
				Margin = new Thickness(0),
				ItemsSource = list
			};

			var dataTemplate = new DataTemplate(typeof(ComboBoxListCell));
			pickerView.ItemTemplate = dataTemplate;

			pickerView.RowHeight = 50;
			// With RowHeight 50, two items give a height of 100 and five give 150.
			pickerView.HeightRequest = (list.Count < 3 ? pickerView.RowHeight * list.Count
						: pickerView.RowHeight * 3);
			pickerView.SeparatorColor = Colors.Black;
			// Attached before actions.ItemSelected, so the entry is cleared and unfocused before
			// the caller's handler runs. Clearing the text also raises TextChanged, and unfocusing
			// hides the list unless overrideView is set.
			pickerView.ItemSelected += delegate
			{
				searchView.Entry.Text = String.Empty;
				searchView.Entry.Unfocus();
			};
			pickerView.ItemSelected += actions.ItemSelected;

			searchView.Entry.Focused += delegate
			{
				// Without the override, focus shows the list; with it, the current visibility is
				// kept.
				pickerView.IsVisible = !overrideView || pickerView.IsVisible == true;
			};

			searchView.Entry.Unfocused += delegate
			{
				pickerView.IsVisible = overrideView && pickerView.IsVisible == true;
			};

			searchView.Entry.TextChanged += actions.TextChanged;
			searchView.Entry.Unfocused += actions.SearchLostFocus;
			searchView.Entry.Focused += actions.SearchGainedFocus;

			pickerView.VerticalOptions = LayoutOptions.Start;

			comboBox = new Grid
			{
				RowSpacing = 0
			};

			// The disabled layout has only the 50-unit search row, so the list is never placed in
			// the grid.
			if (disabledDropDown)
			{
				comboBox.RowDefinitions =
					new RowDefinitionCollection
					{
						new RowDefinition
						{
							Height = new GridLength(50, GridUnitType.Absolute)
						},
					};

				comboBox.Add(searchView, 0, 0);
			}
			else if (actions.ListAboveSearch)
			{
				comboBox.RowDefinitions =
					new RowDefinitionCollection
					{
						new RowDefinition
						{
							Height = new GridLength(1, GridUnitType.Auto)
						},
						new RowDefinition
						{
							Height = new GridLength(50, GridUnitType.Absolute)
						},
				};

				comboBox.Add(pickerView, 0, 0);
				comboBox.Add(searchView, 0, 1);
			}
			else
			{
				comboBox.RowDefinitions =
					new RowDefinitionCollection
					{
						new RowDefinition
						{
							Height = new GridLength(50, GridUnitType.Absolute)
						},
						new RowDefinition
						{
							Height = new GridLength(1, GridUnitType.Auto)
						},
				};

				comboBox.Add(searchView, 0, 0);
				comboBox.Add(pickerView, 0, 1);
			}
			return comboBox;
		}
		#endregion
	}
}
