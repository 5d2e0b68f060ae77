/*
 * Runs a modal page where the user picks inventory locations and starts a cycle count for them.
 * The constructor builds the controls, then lays them out and fills the search combo box once the
 * page has loaded. Search text is debounced, then either filters item masters in the drop-down or
 * filters the location list. In item mode, leaving the bar with text narrows the list to locations
 * holding that item. Save sends the newly ticked location ids through RestManager; on
 * OfflineException it builds the cycle count locally from stored inventory rows. Two mode flags
 * switch together, and two press flags stop repeated Save and Cancel taps.
 */
using Core.AutomationIDs;
using Core.Classes;
using Core.Data;
using Core.Elements;
using Core.Lang;
using Core.Rest;
using Core.Views;
using Core.Views.Elements.DataLists.Cells;
using Core.ZenLocalization;
using ItemMaster = Core.Data.ItemMaster;

namespace Core;

/// <summary>
/// Lets the user start a cycle count on chosen locations, searching by item or by location. Both
/// mode flags start in item mode, matching the initial button colours.
/// </summary>
public class CreateNewCycleCountPage : ContentPage
{
	private ImprovedComboBox<ComboBoxListData> searchComboBox;
	private ZenObservableCollection<ComboBoxListData> comboData;
	private List<ItemMaster> comboBoxItemMasterData;
	private List<InvLocation> locations;
	private List<InvLocation> comboBoxInventoryData;
	private CollectionView locationListView;
	private Label searchByLabel;
	private Grid progressButtonGrid;
	private StackLayout searchByBtnStack;
	private string mLocation;
	private string mItem;
	private string mSearchBy;
	private string mSave;
	private string mCancel;
	private string mScanOrSearchLocation;
	private string mScanOrSearchItems;
	private string mFailedToScan;
	private string mOk;
	private string mPermissionDenied;
	private string mCameraOptional;
	private string mSelectOneValidLocationForCycleCount;
	private string mCycleCountHadNoLocationsWithItems;
	private EnhancedButton saveButton;
	private EnhancedButton cancelButton;
	private EnhancedButton searchByItem;
	private EnhancedButton searchByLocation;
	/// <summary>
	/// Exactly one of these two flags is true at a time, because Button_Clicked always sets them as
	/// a pair.
	/// </summary>
	private bool itemSearchSelected = true;
	private bool locationSearchSelected = false;
	private bool cancelPressed = false;
	private bool savePressed = false;
	/// <summary>
	/// Holds the pending debounce delay of ItemMasterComboBox_TextChanged so a newer keystroke can
	/// cancel an older one.
	/// </summary>
	private CancellationTokenSource? _textChangedCTS;

	public CreateNewCycleCountPage(List<InvLocation> locations)
	{
		AutomationId = CycleCountPageIds.NewCycleCountPage;
		HideSoftInputOnTapped = true;
		this.locations = locations;
		this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
		// Must run first, because the create methods read the m* strings for button text and
		// placeholders.
		InitLexicon();
		createSearchByButtons();
		createProgressButtons();
		createLocationList();
		createComboBox();
		SetContent();
		// The item-master list is loaded into the combo box only after the page is loaded, and on
		// the dispatcher.
		Loaded += async (sender, e) =>
		{
			await Dispatcher.DispatchAsync(() =>
			{
				searchComboBox.ListItems = ItemMasterDataAccess.GetItemMastersForComboBox(true);
				searchComboBox.SetFinalData();
			});
		};
	}

	void InitLexicon()
	{
		mLocation = Lexicon.GetConcept("LOCATION");
		mItem = Lexicon.GetConcept("ITEMMASTER");
		mSave = ZenStrings.Save;
		mCancel = ZenStrings.Cancel;
		mSearchBy = ZenStrings.SearchBy;
		mScanOrSearchItems = ZenStrings.ScanOrSearchItems;
		mScanOrSearchLocation = ZenStrings.ScanOrSearchLocation;
		mFailedToScan = ZenStrings.FailedToScan;
		mOk = ZenStrings.Ok;
		mPermissionDenied = ZenStrings.PermissionDenied;
		mCameraOptional = ZenStrings.CameraOptional;
		mSelectOneValidLocationForCycleCount = string.Format(ZenStrings.SelectOneValidLocationForCycleCount, Lexicon.GetConcept("LOCATION").ToLower(), Lexicon.GetConcept("CYCLECOUNT").ToLower());
		mCycleCountHadNoLocationsWithItems = string.Format(ZenStrings.CycleCountHadNoLocationsWithItems, Lexicon.GetConcept("CYCLECOUNT").ToLower(), Lexicon.GetConcept("LOCATION", false).ToLower(), Lexicon.GetConcept("ITEMMASTER", false).ToLower());
	}

	void SetContent()
	{
		// Rows from top to bottom hold the search-by buttons, the combo box, the location list
		// (which takes the remaining height) and the Cancel/Save buttons.
		Grid content = new Grid
		{
			RowDefinitions = new RowDefinitionCollection
			{
				new RowDefinition { Height = GridLength.Auto },
				new RowDefinition { Height = GridLength.Auto },
				new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
				new RowDefinition { Height = GridLength.Auto }
			},
			Padding = new Thickness(20),
		};
		content.Add(searchByBtnStack, 0, 0);
		content.Add(searchComboBox, 0, 1);
		content.Add(locationListView, 0, 2);
		content.Add(progressButtonGrid, 0, 3);
		MainThread.BeginInvokeOnMainThread(() =>
		{
			Content = content;
		});
	}


	private void createLocationList()
	{
		locationListView = new CollectionView
		{
			AutomationId = CycleCountPageIds.NewCycleCountLocationList
		};
		// Puts the most recently completed locations first and stores the sorted list back in the
		// field, so the filters and Save work on the same list the user sees.
		locations = locations.OrderByDescending(i => i.LastCompletedDate).ToList();
		locationListView.ItemTemplate = new DataTemplate(typeof(NewCycleCountCell));
		// The cells are bound to the same InvLocation objects that Save later scans for
		// AddedToCycleCount and AlreadyInCycleCount.
		locationListView.ItemsSource = locations;
		locationListView.SelectionMode = SelectionMode.None;

	}

	/// <summary>
	/// Reloads the combo box for the current search mode, then clears the search text so no old
	/// filter text stays across a mode switch.
	/// </summary>
	private async Task changeComboData()
	{
		this.comboBoxItemMasterData = ItemMasterDataAccess.GetItemMasters(true);
		this.comboBoxInventoryData = LocationDataAccess.GetLocationsForWarehouse(App.LoggedInUser.whid);
		await Dispatcher.DispatchAsync(() =>
		{
			return this.comboData = new ZenObservableCollection<ComboBoxListData>();
		});
		if (this.itemSearchSelected)
		{
			await Dispatcher.DispatchAsync(() =>
			{
				this.searchComboBox.OverrideDropDownView = false;
				this.searchComboBox.ListItems = ItemMasterDataAccess.GetItemMastersForComboBox(true);             
				this.searchComboBox.SetFinalData();
				this.searchComboBox.SearchBar.Placeholder = mScanOrSearchItems;
			});
		}
		else
		{
			await Dispatcher.DispatchAsync(() =>
			{
				this.searchComboBox.ListItems.Clear();
				this.searchComboBox.OverrideDropDownView = true;
				this.searchComboBox.DropDown.IsVisible = false;
				foreach (InvLocation ivloc in this.comboBoxInventoryData)
				{
					searchComboBox.ListItems.Add(new ComboBoxListData
					{
						RowText = ivloc.ilname,
						Id = ivloc.ilid
					});
				}
				this.searchComboBox.SearchBar.Placeholder = mScanOrSearchLocation;
			});
		}
		this.searchComboBox.SetFinalData();
		await Dispatcher.DispatchAsync(() =>
		{
			this.searchComboBox.SearchBar.Text = string.Empty;
		});
	}

	void createComboBox()
	{
		// Losing focus runs the same handler as typing, so that handler checks IsFocused to tell
		// the two apart.
		var comboBoxActions = new ComboBoxActions
		{
			TextChanged = ItemMasterComboBox_TextChanged,
			SearchLostFocus = ItemMasterComboBox_TextChanged,
			SearchGainedFocus = ItemMasterComboBox_GainedFocus,
			ItemSelected = ItemMasterComboBox_ItemSelected,
		};
		searchComboBox = new ImprovedComboBox<ComboBoxListData>(comboBoxActions, true);
		searchComboBox.SearchBar.AutomationId = CycleCountPageIds.NewCycleCountSearchBar;
		searchComboBox.VerticalOptions = LayoutOptions.Center;
		searchComboBox.HorizontalOptions = LayoutOptions.Fill;
		searchComboBox.SearchBar.Placeholder = mScanOrSearchItems;
	}

	/// <summary>
	/// Debounces search input, then chooses among four cases: the bar is empty, the text is a
	/// scanned barcode, the user is typing, or the bar has just lost focus in item mode.
	/// </summary>
	private async void ItemMasterComboBox_TextChanged(object sender, EventArgs e)
	{
		var bar = (ZenSearchEntry)sender;
		// Each call cancels the previous delay, so only the last event within 300 ms goes on to
		// filter. For example, typing "ab" quickly filters once, for "ab".
		_textChangedCTS?.Cancel();
		_textChangedCTS = new CancellationTokenSource();
		var token = _textChangedCTS.Token;

		try
		{
			await Task.Delay(300, token); // Debounce period
		}
		catch (TaskCanceledException)
		{
			return; // Exit if the task was cancelled
		}

		// The drop-down only shows while the bar has focus in item mode. Location mode shows its
		// matches in the list below.
		searchComboBox.DropDown.IsVisible = bar.IsFocused && !locationSearchSelected;
		if (string.IsNullOrWhiteSpace(bar.Text))
		{
			// Empty or whitespace text restores the full combo list and the full, unfiltered
			// location list.
			await Dispatcher.DispatchAsync(() =>
			{
				searchComboBox.ListItems = searchComboBox.AllData;
				locationListView.ItemsSource = locations;
			});
		}
		else if ((itemSearchSelected && bar.Text.StartsWith("IM+")) || (!itemSearchSelected && bar.Text.StartsWith("LOC+")))
		{
			// Strips the prefix that matches the mode, 3 characters for "IM+" or 4 for "LOC+". For
			// example, "IM+42" gives "42", and item master 42's SKU then replaces the bar text.
			var newBarcode = bar.Text.Substring(itemSearchSelected ? 3 : 4, bar.Text.Length - (itemSearchSelected ? 3 : 4));
			try
			{
				if (itemSearchSelected)
				{
					var itemMaster = ItemMasterDataAccess.GetItemMasterById(Convert.ToInt32(newBarcode));
					bar.Text = itemMaster.imastersku;
					return;
				}
				else
				{
					var location = LocationDataAccess.GetInvLocation(Convert.ToInt32(newBarcode));
					bar.Text = location.ilname;
				}
			} catch (Exception )
			{
				if(!bar.IsFocused)
                {
                    return;
                }
			}
			
		}
		else
		{
			string textToLower = bar.Text.ToLower();
			//Filter item masters
			if (bar.IsFocused || locationSearchSelected)
			{
				if (locationSearchSelected)
				{
					// Case-insensitive match on either name or description. The filter keeps the
					// newest-completed-first order of locations.
					List<InvLocation> filteredInvList = locations.FindAll(loc => loc.ilname.ToLower().Contains(textToLower) || loc.ildescription.ToLower().Contains(textToLower));
					await Dispatcher.DispatchAsync(() =>
					{
						locationListView.ItemsSource = filteredInvList;
					});
				}
				else
				{
					await Dispatcher.DispatchAsync(() =>
					{
						searchComboBox.ListItems = ItemMasterDataAccess.GetFilteredItems(textToLower);
					});
				}
			}
			else
			{
				// This branch only runs in item mode after the bar loses focus. It shows just the
				// locations that stock the matched item. If no item matches, the list is left
				// unchanged.
				ItemMaster item = ItemMasterDataAccess.GetItemByFilter(textToLower);
				if (item != null)
				{
					List<InventoryItemLocation> itemLoc = InventoryDataAccess.GetInventoryItemLocations(item.imasterid);
					List<InvLocation> filteredInvList = new List<InvLocation>();
					foreach (var loc in itemLoc)
					{
						// LocationId is a string here and is parsed to compare with ilid.
						// Inventory rows for locations not on this page are skipped, and an item
						// with several rows in one location adds that location only once.
						InvLocation locFound = locations.Find(l => l.ilid == int.Parse(loc.LocationId));
						if (locFound != null && filteredInvList.Find(l => l.ilid == locFound.ilid) == null)
						{
							filteredInvList.Add(locFound);
						}
					}
					await Dispatcher.DispatchAsync(() =>
					{
						locationListView.ItemsSource = filteredInvList;
					});
				}
			}
		}
	}
	/// <summary>
	/// Clears any earlier drop-down selection. If the bar is empty, it moves focus off the combo
	/// box and drop-down and back onto the search bar.
	/// </summary>
	private void ItemMasterComboBox_GainedFocus(object sender, EventArgs e)
	{
		if (searchComboBox.DropDown.SelectedItem != null)
		{
			searchComboBox.DropDown.SelectedItem = null;
		}
		ZenSearchEntry bar = (ZenSearchEntry)sender;
		if (string.IsNullOrEmpty(bar.Text) || string.IsNullOrWhiteSpace(bar.Text))
		{
			MainThread.BeginInvokeOnMainThread(async () =>
			{
				searchComboBox.Unfocus();
				searchComboBox.DropDown.Unfocus();
				searchComboBox.SearchBar.Focus();
			});
		}
	}

	/// <summary>
	/// Replaces the bar text with the selected item's SKU. Any failure, such as no selection or a
	/// lookup error, is ignored.
	/// </summary>
	private async void ItemMasterComboBox_ItemSelected(object sender, EventArgs e)
	{
		ItemMaster itemMaster;

		try
		{
			ComboBoxListData item = (ComboBoxListData)searchComboBox.DropDown.SelectedItem;
			itemMaster = ItemMasterDataAccess.GetItemMasterById(item.Id);
			await Dispatcher.DispatchAsync(() =>
			{
				searchComboBox.SearchBar.Text = itemMaster.imastersku;
			});
		} catch (Exception)
		{
			return;
		}
	}

	private void createSearchByButtons()
	{
		// The item button starts in the save colour and the location button in the cancel colour,
		// marking item search as the default mode.
		searchByItem = new EnhancedButton
		{
			AutomationId = CycleCountPageIds.SearchByItemButton,
			Text = mItem,
			BackgroundColor = ZenColor.SaveButtonBackground,
			TextColor = ZenColor.ButtonText,
		};
		searchByItem.Clicked += Button_Clicked;

		searchByLocation = new EnhancedButton
		{
			AutomationId = CycleCountPageIds.SearchByLocationButton,
			Text = mLocation,
			BackgroundColor = ZenColor.CancelButtonBackground,
			TextColor = ZenColor.ButtonText
		};
		searchByLocation.Clicked += Button_Clicked;

		Grid btnGrid = new Grid()
		{
			RowDefinitions = new RowDefinitionCollection { new RowDefinition { Height = new GridLength(50) } },
			ColumnDefinitions = new ColumnDefinitionCollection { new ColumnDefinition(), new ColumnDefinition() },
			Padding = 10,
			ColumnSpacing = 10,
		};
		btnGrid.Add(searchByItem, 0, 0);
		btnGrid.Add(searchByLocation, 1, 0);

		searchByLabel = new Label
		{
			Text = mSearchBy
		};
		searchByLabel.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
		searchByLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
		searchByLabel.FontAttributes = FontAttributes.Bold;
		searchByLabel.FontSize = 24;
		searchByBtnStack = new StackLayout
		{
			Children = { searchByLabel, btnGrid }
		};
	}

	private void createProgressButtons()
	{
		saveButton = new EnhancedButton
		{
			AutomationId = CycleCountPageIds.SaveNewCycleCountButton,
			Text = mSave,
			BackgroundColor = ZenColor.SaveButtonBackground,
			TextColor = ZenColor.ButtonText,
		};
		saveButton.Clicked += Button_Clicked;

		cancelButton = new EnhancedButton
		{
			AutomationId = CycleCountPageIds.CancelNewCycleCountButton,
			Text = mCancel,
			BackgroundColor = ZenColor.CancelButtonBackground,
			TextColor = ZenColor.ButtonText,
		};
		cancelButton.Clicked += Button_Clicked;

		progressButtonGrid = new Grid()
		{
			RowDefinitions = new RowDefinitionCollection { new RowDefinition { Height = new GridLength(50) } },
			ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition() },
			Padding = 10,
			ColumnSpacing = 10,
		};
		progressButtonGrid.Add(cancelButton, 0, 0);
		progressButtonGrid.Add(saveButton, 1, 0);
	}

	/// <summary>
	/// All four buttons share this handler, which tells them apart by AutomationId. Any button that
	/// is not one of the first three is treated as Cancel.
	/// </summary>
	async void Button_Clicked(object sender, EventArgs e)
	{
		var btn = (EnhancedButton)sender;
		if (btn.AutomationId == CycleCountPageIds.SearchByItemButton)
		{
			// Clicking the mode that is already active does nothing. Otherwise the combo box is
			// reloaded first, then the chosen button fades to the save colour over 400 ms and the
			// other to the cancel colour over 250 ms.
			if (itemSearchSelected)
			{
				return;
			}
			itemSearchSelected = true;
			locationSearchSelected = false;
			await changeComboData();
			await Task.WhenAll(ZenAnimation.ChangeButtonBackgroundColorTo(btn, ZenColor.SaveButtonBackground, 400, Easing.SinIn),
			ZenAnimation.ChangeButtonBackgroundColorTo(searchByLocation, ZenColor.CancelButtonBackground, 250));
		} else if (btn.AutomationId == CycleCountPageIds.SearchByLocationButton)
		{
			if (locationSearchSelected)
			{
				return;
			}
			locationSearchSelected = true;
			itemSearchSelected = false;
			await changeComboData();
			await Task.WhenAll(ZenAnimation.ChangeButtonBackgroundColorTo(btn, ZenColor.SaveButtonBackground, 400, Easing.SinIn),
			ZenAnimation.ChangeButtonBackgroundColorTo(searchByItem, ZenColor.CancelButtonBackground, 250));
		}
		else if (btn.AutomationId == CycleCountPageIds.SaveNewCycleCountButton)
		{
			if(savePressed)
			{
				return;
			}
			// The flag stays set after a successful save so the modal cannot be submitted twice
			// while it closes. Every failure path clears it.
			savePressed = true;
			List<int> locationIds = new List<int>();
			List<int> arealdyInCycleCount = new List<int>();
			// Splits the locations into two lists. For example, if A is ticked, B is already in a
			// cycle count and C is neither, then locationIds is [A] and the other list is [B].
			foreach (InvLocation location in this.locations)
			{
				if (!location.AlreadyInCycleCount && location.AddedToCycleCount) // did not find it so we add the item
				{
					locationIds.Add(location.ilid);
				}
				else if(location.AlreadyInCycleCount)
				{
					arealdyInCycleCount.Add(location.ilid);
				}
			}
			// When nothing new was ticked, Save does nothing and shows no message, and savePressed
			// is cleared so Save can be tapped again.
			if (locationIds.Count == 0)
			{
				savePressed = false;
			}
			if (locationIds.Count > 0)
			{
				// The id stays 0, and that same 0 is written into the offline CycleCount and its
				// locations.
				int cycleCountId = 0;
				try
				{
					await RestManager.CreateCycleCount(locationIds, cycleCountId);
					// After the server creates the count, the local copy of cycle counts is
					// refreshed before the modal closes.
					await OfflineManager.SaveCycleCountsOffline();
					MainThread.BeginInvokeOnMainThread(async () =>
					{
						await this.Navigation.PopModalAsync();
					});
				}
				catch (OfflineException)
				{
					//make offline
					CycleCount cycleCount = new CycleCount
					{
						CycleCountId = cycleCountId,
						Company = new CompanyMini()
						{
							CompanyId = App.Settings.lastcompanyid,
						},
						Warehouse = new WarehouseMini()
						{
							WarehouseId = App.LoggedInUser.whid,
							WarehouseName = WarehouseDataAccess.GetWarehouse(App.LoggedInUser.whid).whname
						},
						User = new UserMini()
						{
							UserId = App.LoggedInUser.userid,
							UserName = App.LoggedInUser.userloginname
						},
						Claimed = false,
						DateStarted = DateTime.Now,
						InProgress = true,
						Completed = false,
						Approved = false,
						CompletedLocationCount = 0,
						MadeOffline = true,
					};
					List<CycleCountLocation> countLocations = new List<CycleCountLocation> { };
					// Expands the chosen ids into a location tree, then removes any location
					// already in a cycle count. Find returns null for ids not in the tree, and
					// Remove then changes nothing.
					List<InvLocation> treeInvLoc = LocationDataAccess.GetTreeListForIdList(locationIds);
					foreach (int existingCCLocId in arealdyInCycleCount)
					{
						InvLocation existCCLoc = treeInvLoc.Find(i => i.ilid == existingCCLocId);
						treeInvLoc.Remove(existCCLoc);
					}
					foreach (InvLocation location in treeInvLoc)
					{
						// Expected contents come from the stored split-location inventory rows
						// whose LocationId parses to this location's id.
						List<InventoryStockAdjustItem> items = InventoryDataAccess.GetSplitLocationInvItems().FindAll(row => Convert.ToInt32(row.LocationId) == location.ilid);
						List<Core.Rest.ItemMaster> invItems = new List<Core.Rest.ItemMaster> { };
						foreach (InventoryStockAdjustItem itm in items)
						{
							ItemMaster item = ItemMasterDataAccess.GetItemMasterById(itm.IMasterId);
							Core.Rest.ItemMaster invItem = new Core.Rest.ItemMaster
							{
								IMasterId = itm.IMasterId,
								SKU = item.imastersku,
								Description = item.imasterdesc,
								UOM = item.imasteruom,
								LotNumber = itm.LotNumber,
								Serial = itm.SerialNo,
								Expected = itm.Expected,
								Found = 0,
								Damaged = 0,
								Anomaly = 0,
							};
							// DateTime.MinValue marks a row with no expiry, so ExpirationDate is
							// only set when a real date exists.
							if (itm.ExpiryDate != DateTime.MinValue)
							{
								invItem.ExpirationDate = itm.ExpiryDate;
							}

							invItems.Add(invItem);
						}
						// Locations with no stocked items are left out of the offline cycle count.
						if (invItems.Count > 0)
						{
							CycleCountLocation loc = new CycleCountLocation
							{
								CycleCountId = cycleCount.CycleCountId,
								CycleCountLocationId = 0,
								Completed = false,
								Items = invItems,
								Location = new LocationMini()
								{
									Id = location.ilid,
									Name = location.ilname
								}
							};
							countLocations.Add(loc);
						}
					}
					// If no chosen location holds any items, nothing is saved, a message explains
					// why, and Save can be tried again.
					if (countLocations.Count > 0)
					{
						cycleCount.CycleCountLocations = countLocations;
						cycleCount.LocationCount = countLocations.Count;
						OfflineManager.SaveCycleCountOffline(cycleCount);
						MainThread.BeginInvokeOnMainThread(async () =>
						{
							await this.Navigation.PopModalAsync();
						});
					} else
					{
						await DisplayAlert("", mCycleCountHadNoLocationsWithItems, mOk);
						savePressed = false;
					}
				}
				catch (ApiException apiException)
				{
					// The API status code is used as the alert title and the exception message as
					// the body.
					await DisplayAlert(apiException.StatusCode, apiException.Message, mOk);
					savePressed = false;
				}
				catch (Exception)
				{
					// Any other failure is reported as a request to choose a valid location.
					await DisplayAlert("", mSelectOneValidLocationForCycleCount, mOk);
					savePressed = false;
				}
			}
		}
		else
		{
			// Unlike savePressed, this flag is never cleared, so Cancel closes the modal at most
			// once.
			if(cancelPressed)
			{
				return;
			}	
			cancelPressed = true;
			MainThread.BeginInvokeOnMainThread(async () =>
				{
					await this.Navigation.PopModalAsync();
				});
		}
		
	}
}
