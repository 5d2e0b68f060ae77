/*
 * Shows the cycle counts a user can still work on, in a three-column list with a themed header.
 * The constructor builds the header and subscribes to orientation messages that hide or show the
 * date column. LoadDataListAsync fetches counts, falling back to offline storage, filters them and
 * fills _CycleCounts. SearchCycleCounts and ClearSearch swap filtered copies of that list in and
 * out of the table, and the two offline methods reconcile whatever the last load left in it.
 */
using Core.AutomationIDs;
using Core.Data;
using Core.Lang;
using Core.Rest;
using Core.SimpleViews.CycleCount;

namespace Core.Elements
{
	public class CycleDataListLoadable : DataListLoadable<CycleCount>
	{
		/// <summary>
		/// Full result of the last load or offline merge; a search shows a filtered copy, so
		/// ClearSearch can put this list back whole.
		/// </summary>
		private List<CycleCount> _CycleCounts;
		/// <summary>
		/// Last search term applied, so repeating the same term does no work; ClearSearch resets it
		/// to an empty string.
		/// </summary>
		private string _PreviousSearch;
		/// <summary>
		/// True only while the table shows a search result instead of _CycleCounts; ClearSearch
		/// does nothing while it is false.
		/// </summary>
		private bool _Modified;

		/// <summary>
		/// The Constructor for the CycleDataListLoadable
		/// </summary>
		public CycleDataListLoadable() : base(ListViewCachingStrategy.RecycleElement, true)
		{
			// Star widths 1:2:3 give the number, start date and location columns one sixth, one
			// third and one half of the width.
			_Header.ColumnDefinitions =
			[
					new ColumnDefinition
					{
						Width = new GridLength(1, GridUnitType.Star)
					},
					new ColumnDefinition
					{
						Width = new GridLength(2, GridUnitType.Star)
					},
					new ColumnDefinition
					{
						Width = new GridLength(3, GridUnitType.Star)
					}
				];

			_Header.HeightRequest = 50;

			DataListCellLabel headerOne = new DataListCellLabel();
			headerOne.SetAppThemeColor(Label.TextColorProperty, ZenColor.ListHeaderText, ZenColor.ListHeaderTextDark);
			headerOne.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.ListHeaderBackground, ZenColor.ListHeaderBackgroundDark);
			DataListCellLabel headerTwo = new DataListCellLabel();
			headerTwo.SetAppThemeColor(Label.TextColorProperty, ZenColor.ListHeaderText, ZenColor.ListHeaderTextDark);
			headerTwo.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.ListHeaderBackground, ZenColor.ListHeaderBackgroundDark);
			DataListCellLabel headerThree = new DataListCellLabel();
			headerThree.SetAppThemeColor(Label.TextColorProperty, ZenColor.ListHeaderText, ZenColor.ListHeaderTextDark);
			headerThree.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.ListHeaderBackground, ZenColor.ListHeaderBackgroundDark);
			headerOne.Text = Lexicon.GetField("CYCLECOUNT", "CCFNUMBER", true);
			headerTwo.Text = Lexicon.GetField("CYCLECOUNT", "CCFDATESTARTED");
			headerThree.Text = Lexicon.GetConcept("LOCATION", false);
			ContentView cc = new ContentView();
			cc.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.ListHeaderBackground, ZenColor.ListHeaderBackgroundDark);
			cc.Content = headerOne;
			cc.Padding = new Thickness(10, 0, 0, 0);
			_Header.Add(cc, 0, 0);
			_Header.Add(headerTwo, 1, 0);
			_Header.Add(headerThree, 2, 0);

			#region MessagingCenter
			MessagingCenter.Subscribe<CycleCountPage>(this,
			"CycleListLandscape", (sender) =>
			{
				headerTwo.IsVisible = true;
				_Header.ColumnDefinitions[1].Width = new GridLength(2, GridUnitType.Star);
			});

			// Portrait collapses the start-date column to zero width and shrinks the header; the
			// landscape handler above restores the width to 2 stars.
			MessagingCenter.Subscribe<CycleCountPage>(this,
			"CycleListPortrait", (sender) =>
			{
				headerTwo.IsVisible = false;
				_Header.ColumnDefinitions[1].Width = new GridLength(0, GridUnitType.Star);
				_Header.HeightRequest = 20;
			});
			#endregion

			_Table.ItemTemplate = new DataTemplate(typeof(CycleCountDataListCell));
			_Table.AutomationId = CycleCountPageIds.CylceCountList;

			_Table.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.ListCellBackgroundEvenDark);
			this.SetAppThemeColor(VisualElement.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

			this.RowDefinitions[0].Height = new GridLength(50, GridUnitType.Absolute);
		}

		public override async Task LoadDataListAsync()
		{
			// The whole load runs inside a main-thread callback, and the returned task completes
			// once that callback has finished loading the data.
			await MainThread.InvokeOnMainThreadAsync(async () =>
			{
				_Table.BeginRefresh();
				_Table.ItemsSource = null;
				_Table.ItemsSource = new List<CycleCount>();

				try
				{
					if (_CycleCounts != null)
						_CycleCounts.Clear();

					_AsyncAction = RestManager.GetCycleCountsAsync(false, false);

					try
					{
						_CycleCounts = await _AsyncAction;
					}
					catch(OfflineException e)
					{
						// Without a server connection the counts stored on the device are shown
						// instead.
						_CycleCounts = OfflineManager.GetCycleCounts();
					}
					catch (Exception e)
					{
						// Any other fetch failure also falls back to the locally stored counts.
						_CycleCounts = OfflineManager.GetCycleCounts();
					}

					try
					{
						// Saving offline is best effort, and any failure is swallowed so the list
						// still loads.
						await OfflineManager.SaveCycleCountsOffline().ConfigureAwait(false);
					}
					catch (Exception e) { }
					if (!UserRoleManager.CheckManageCycleCountClaimRole())
					{
						// Users without the manage-claim role see only counts they claimed or
						// unclaimed ones (claimer id 0); e.g. user 7 with claimers 7, 0 and 12
						// keeps the first two.
						_CycleCounts.RemoveAll(cyclecount => cyclecount.Claimer.UserId != App.LoggedInUser.userid && cyclecount.Claimer.UserId != 0);
					}
					// Drops finished counts: 5 locations with 5 completed is removed, and 5 with 3
					// completed stays.
					_CycleCounts.RemoveAll(cyclecount => cyclecount.LocationCount <= cyclecount.CompletedLocationCount);
					_CycleCounts.ForEach(cyclecount =>
					{
						cyclecount.LocationListString = "";
						// Locations come from offline storage by server id and offline id and are
						// joined with commas, e.g. A, B and C become "A, B, C".
						List<CycleCountLocation> locations = OfflineManager.GetCycleCountLocationsById(cyclecount.CycleCountId, cyclecount.OfflineCycleCountId);
						int i = 0;
						foreach (CycleCountLocation location in locations)
						{
							if(i == 0)
							{
								cyclecount.LocationListString += location.Location.Name;
							}
							else
							{
								cyclecount.LocationListString = cyclecount.LocationListString + ", " + location.Location.Name;
							}
							i++;
						}
					});
					for (int i = 0; i < _CycleCounts.Count; i++)
					{
						_CycleCounts[i].ColorIndex = i;
					}
					// The table update is queued onto the main thread because code after
					// ConfigureAwait(false) may resume on another thread.
					MainThread.BeginInvokeOnMainThread(() =>
					{
						_Table.ItemsSource = _CycleCounts;
					});
				}
				catch (Exception ex)
				{
					await App.ReportException(ex, "Failed to load cycle counts");
				}
				// EndRefresh is queued after both success and failure, so the refresh started
				// above always ends.
				MainThread.BeginInvokeOnMainThread(() =>
				{
					_Table.EndRefresh();
				});
			});
		}
		/// <summary>
		/// Deletes offline claimed counts that are not in _CycleCounts, so it depends on a prior
		/// load; an empty or null list deletes every offline count.
		/// </summary>
		public void RefreshWithOfflineCycleCounts()
		{
			if (_CycleCounts == null)
				_CycleCounts = new List<CycleCount>();

			List<CycleCount> _OfflineCycleCounts = CycleCountLocationCountDataAccess.GetOfflineCycleCounts(false);
			foreach (CycleCount cycleCount in _OfflineCycleCounts)
			{
				bool ccFound = false;
				foreach (CycleCount _cycleCount in _CycleCounts) {
					// A nonzero server id matches on that id; a list entry whose server id is 0 is
					// matched by its offline id instead.
					if ((_cycleCount.CycleCountId != 0 && _cycleCount.CycleCountId == cycleCount.CycleCountId) ||
						(_cycleCount.CycleCountId == 0 && _cycleCount.OfflineCycleCountId == cycleCount.OfflineCycleCountId)) {
						ccFound = true;
					}
				}
				if(!ccFound)
					CycleCountLocationCountDataAccess.DeleteClaimedCycleCountOfflineById(cycleCount.CycleCountId, cycleCount.OfflineCycleCountId);
			}
		}
		/// <summary>
		/// Offline counts that match a nonzero server id copy their claimer and claimed flag onto
		/// the list entry; any other offline count, including every one with server id 0, is
		/// appended.
		/// </summary>
		public void PopulateWithOfflineCycleCounts()
		{
			if (_CycleCounts == null)
				_CycleCounts = new List<CycleCount>();

			List<CycleCount> _OfflineCycleCounts = CycleCountLocationCountDataAccess.GetOfflineCycleCounts(false);
			foreach(CycleCount cycleCount in _OfflineCycleCounts)
			{
				bool ccFound = false;
				int i = 0;
				foreach(CycleCount _cycleCount in _CycleCounts)
				{
					if(_cycleCount.CycleCountId != 0 && _cycleCount.CycleCountId == cycleCount.CycleCountId)
					{
						_CycleCounts[i].Claimer.UserId = cycleCount.Claimer.UserId;
						_CycleCounts[i].Claimer.UserName = cycleCount.Claimer.UserName;
						_CycleCounts[i].Claimed = cycleCount.Claimed;
						ccFound = true;
					}
					i++;
				}
				if (!ccFound)
					_CycleCounts.Add(cycleCount);
			}
		}
		/// <summary>
		/// Shows counts whose server id contains the term, e.g. term 12 over ids 12, 34 and 125
		/// shows 12 and 125 with ColorIndex 0 and 1.
		/// </summary>
		public void SearchCycleCounts(string searchTerm)
		{
			if (searchTerm != "" && searchTerm != _PreviousSearch)
			{
				_PreviousSearch = searchTerm;
				if (_CycleCounts != null)
				{
					List<CycleCount> searchList = _CycleCounts.FindAll(cycleCount => cycleCount.CycleCountId.ToString().Contains(searchTerm));
					// When every count matches, the full list is shown, and the term is stored
					// again because ClearSearch blanks it.
					if (searchList.Count != _CycleCounts.Count)
					{
						for (int i = 0; i < searchList.Count; i++)
						{
							searchList[i].ColorIndex = i;
						}
						_Table.ItemsSource = searchList;

						_Modified = true;
					}
					else
					{
						ClearSearch();
						_PreviousSearch = searchTerm;
					}
				}
			}
		}

		/// <summary>
		/// Clears the search on the DataListLoadable if the user deletes the search term
		/// </summary>
		public void ClearSearch()
		{
			if (_Modified)
			{
				if (_CycleCounts != null)
				{
					// Search renumbered these shared objects, so ColorIndex is reset to positions
					// in the full list.
					for (int i = 0; i < _CycleCounts.Count; i++)
					{
						_CycleCounts[i].ColorIndex = i;
					}
				}
				_Table.ItemsSource = _CycleCounts;
				_Modified = false;
				_PreviousSearch = "";
			}
		}
	}
}
