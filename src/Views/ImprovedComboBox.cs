/*
 * Builds the same searchable drop-down as ComboBox, but binds the list's ItemsSource to ListItems,
 * with the control as its own binding context. Replacing ListItems therefore updates the list
 * through the property-change notification. Items start in an empty observable collection that the
 * caller fills before calling SetFinalData, which snapshots the full set and resizes the list.
 * Filtering can then change ListItems, and UndoFilter refills it from the snapshot. Focus,
 * selection, layout and the three-row height cap behave as in ComboBox.
 */
using Core.ZenLocalization;
using Core.Elements;
using Core.Views.Elements.DataLists.Cells;
using System.ComponentModel;
using Core.Views.Elements;

namespace Core.Views
{
	public class ImprovedComboBox<T> : ContentView, INotifyPropertyChanged
	{
		/// <summary>
		/// Starts empty, so the height set during construction is zero until data arrives.
		/// </summary>
		private ZenObservableCollection<T> _list = new ZenObservableCollection<T>();

		public ZenObservableCollection<T> ListItems
		{
			get { return _list; }
			set
			{
				_list = value;
				// Only the height is recomputed here. The ItemsSource binding picks up the new
				// collection through the OnPropertyChanged call below.
				pickerView.HeightRequest = _list.Count < 3 ? pickerView.RowHeight * _list.Count
						: pickerView.RowHeight * 3;
				OnPropertyChanged(nameof(ListItems));
			}
		}

		private ContentPage page;
		private ListView pickerView;
		private ZenSearchBar searchView;
		private Grid comboBox;
		private string mScanOrSearchLocation;
		private string mLocationNotFound;
		private string mOk;
		private bool disabledDropDown;
		private bool overrideView;
		private ZenObservableCollection<T> completedListItems;

		/// <summary>
		/// Null until SetFinalData has run.
		/// </summary>
		public ZenObservableCollection<T> AllData
		{
			get { return completedListItems; }
		}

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

		public ImprovedComboBox(ComboBoxActions actions, bool includeBarcode = false)
		{
			disabledDropDown = actions.DisabledDropDown;

			Content = CreateComboBox(actions, includeBarcode);

			SearchBar.SetAppThemeColor(Entry.TextColorProperty, Colors.Black, Colors.White);
			SearchBar.SetAppThemeColor(BackgroundColorProperty, ZenColor.EntryBackground, ZenColor.EntryBackgroundDark);
			if (!disabledDropDown)
			{
				DropDown.SetAppThemeColor(BackgroundColorProperty, ZenColor.EntryBackground, ZenColor.EntryBackgroundDark);
			}
		}

		/// <summary>
		/// Copies the items into a new collection rather than keeping a reference, so UndoFilter's
		/// Clear on ListItems cannot empty the snapshot. With RowHeight 50, four items set the
		/// height to 150.
		/// </summary>
		public void SetFinalData()
		{
			ZenObservableCollection<T> newList = new ZenObservableCollection<T>();

			foreach (var item in _list)
			{
				newList.Add(item);
			}

			completedListItems = newList;

			pickerView.HeightRequest = (_list.Count < 3 ? pickerView.RowHeight * _list.Count
						: pickerView.RowHeight * 3);
		}

		/// <summary>
		/// Refills the current collection in place, so ListItems keeps the same instance.
		/// SetFinalData must have run first so there is a snapshot to copy from.
		/// </summary>
		public void UndoFilter()
		{
			_list.Clear();
			_list.AddRange(completedListItems);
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
				BindingContext = this
			};

			// With BindingContext set to this, the list follows whatever collection ListItems
			// holds.
			pickerView.SetBinding(ListView.ItemsSourceProperty, nameof(ListItems), BindingMode.Default);

			var dataTemplate = new DataTemplate(typeof(ComboBoxListCell));
			pickerView.ItemTemplate = dataTemplate;

			pickerView.RowHeight = 50;
			pickerView.HeightRequest = (_list.Count < 3 ? pickerView.RowHeight * _list.Count
						: pickerView.RowHeight * 3);
			pickerView.SeparatorColor = Colors.Black;
			// Runs before actions.ItemSelected. Clearing the text raises TextChanged, and losing
			// focus hides the list unless overrideView is set.
			pickerView.ItemSelected += delegate
			{
				searchView.Entry.Text = String.Empty;
				searchView.Entry.Unfocus();
			};
			pickerView.ItemSelected += actions.ItemSelected;

			searchView.Entry.Focused += delegate
			{
				pickerView.IsVisible = !overrideView || pickerView.IsVisible == true;
			};

			// Without the override, losing focus hides the list; with it, visibility is left
			// unchanged.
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

			// With the drop-down disabled, only the search row is built and the list is not placed
			// in the grid.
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
