/*
 * A .NET MAUI page, built entirely in code, for receiving the lines of an order. At the top is a
 * scan and search box, then a receive-location picker shown for transfer orders, then a list of
 * expandable line cards, and at the bottom quick-receive and receive buttons bound to the view
 * model. A scan or a search pick is resolved to one order line by UOM barcode, UPC or SKU, or item
 * id, with a chooser when several lines share the item. That line is expanded and scrolled to, and
 * then either gets a one-unit entry directly or has its serial boxes focused. Each card rebuilds
 * its serial boxes when it is bound to a line and records them in a per-line map, so later scans
 * can focus them. One shared flag keeps scan and selection handlers from overlapping, and the view
 * model's alert event is handled only while the page is showing.
 */
using CommunityToolkit.Mvvm.Input;
using Core.Classes;
using Core.Data;
using Core.Elements;
using Core.Lang;
using Core.SimpleViews.Receiving.Models;
using Core.SimpleViews.Receiving.ViewModels;
using Core.Views;
using Core.Views.Elements;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;

using ZenLoc = Core.ZenLocalization.ZenStrings;

namespace Core.SimpleViews.Receiving.Views;

/// <summary>
/// Page that owns all the widgets and event wiring, while line data, totals and commands live in
/// the view model and the line models.
/// </summary>
public class ReceiveDetailsPage : ContentPage
{
	/// <summary>
	/// Serves as the page's binding context and also provides Items, the order-level location and
	/// the receive commands used below.
	/// </summary>
	private readonly ReceiveDetailViewModel _vm;
	/// <summary>
	/// Receives both typed searches and scanner input, and gets focus back after most scan outcomes
	/// so the next scan lands here.
	/// </summary>
	private ItemMasterComboBox _searchComboBox;
	/// <summary>
	/// Picker for the order-level receive location. Its selection is written into the view model,
	/// which GetEffectiveLocation falls back to for lines without their own location.
	/// </summary>
	private LocationComboBox _orderLocationComboBox;
	private CollectionView _itemList;
	/// <summary>
	/// Re-entrancy guard shared by OnItemSelected and OnBarcodeScanned. While one of them is
	/// awaiting alerts or line handling, any further selection or scan event returns early instead
	/// of starting a second pass.
	/// </summary>
	private bool _isProcessingItem;
	/// <summary>
	/// Maps each line model to the serial boxes of the card currently bound to it. Cards fill it
	/// when they bind, and FocusSerialOrSearch reads it to focus the first box after a scan.
	/// </summary>
	private readonly Dictionary<ReceivableDetailsModel, List<MVVMComboBox>> _serialEntryMap = new Dictionary<ReceivableDetailsModel, List<MVVMComboBox>>();

	public ReceiveDetailsPage(ReceiveDetailViewModel vm)
	{
		Title = "Receive Details";
		// _vm must be assigned before BuildUI runs, because BuildUI writes the default order
		// location into it.
		_vm = vm;
		BindingContext = vm;

		this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

		BuildUI();

		Loaded += async (s, e) =>
		{
			
		};
	}

	/// <summary>
	/// Subscribes the alert handler only while visible; OnDisappearing removes it, so a hidden page
	/// does not show alerts or stay referenced by the view model through the event.
	/// </summary>
	protected override void OnAppearing()
	{
		base.OnAppearing();
		_vm.DisplayAlertRequested += OnDisplayAlertRequested;
		// Puts the cursor in the search box on every appearance, so scanner input goes there
		// first.
		_searchComboBox.SetEntryFocus();
	}

	protected override void OnDisappearing()
	{
		base.OnDisappearing();
		_vm.DisplayAlertRequested -= OnDisplayAlertRequested;
	}

	/// <summary>
	/// Shows an alert requested by the view model and completes the request's Completion so the
	/// awaiting caller can continue. When Accept is set, a two-button alert is shown and true or
	/// false is passed back. Otherwise, a single button labelled with Cancel is shown and null is
	/// passed back. TrySetResult does nothing if the completion was already set.
	/// </summary>
	private async void OnDisplayAlertRequested(AlertRequest request)
	{
		if (request.Accept != null)
		{
			var result = await DisplayAlert(request.Title, request.Message, request.Accept, request.Cancel);
			request.Completion.TrySetResult(result);
		}
		else
		{
			await DisplayAlert(request.Title, request.Message, request.Cancel);
			request.Completion.TrySetResult(null);
		}
	}

	/// <summary>
	/// Lays the page out as a four-row grid (search, transfer location, star-sized list, buttons).
	/// The busy indicator is placed over all four rows.
	/// </summary>
	private void BuildUI()
	{
		_searchComboBox = new ItemMasterComboBox
		{
			Placeholder = "Scan or search item...",
			Margin = new Thickness(16, 8, 16, 0)
		};
		_searchComboBox.SelectionChanged += OnItemSelected;
		_searchComboBox.BarcodeScanned += OnBarcodeScanned;

		var transferLocationSection = new VerticalStackLayout
		{
			Spacing = 4,
			Padding = new Thickness(16, 8),
		};
		// The whole receive-location section shows only when the view model reports a transfer
		// order.
		transferLocationSection.SetBinding(IsVisibleProperty, "IsTransferOrder");

		var receiveLocationLabel = new Label
		{
			Text = "Receive Location",
			FontSize = 12,
			TextColor = Colors.Gray,
			Margin = new Thickness(0, 0, 0, 2)
		};

		// Goods-in locations of the user's warehouse; the fallback below uses the same warehouse id.
		var goodsInLocations = LocationDataAccess.GetGoodsInLocationsForWarehouse(App.LoggedInUser.whid);
		if (goodsInLocations.Count == 0)
		{
			// fallback to all locations
			goodsInLocations = LocationDataAccess.GetLocationsForWarehouse(App.LoggedInUser.whid);
		}
		// Picks the location flagged ildefault == 1, otherwise the first one in the list, or null
		// when the list is empty. For example, for [A (ildefault 0), B (ildefault 1)] the result
		// is B; for [A, C] with neither flagged, it is A.
		var defaultLocation = goodsInLocations.Count > 0
							  ? goodsInLocations.Find(l => l.ildefault == 1) ?? goodsInLocations[0]
							  : null;

		// Selection-only picker: no typing, no barcode button, no clear button, and the chosen
		// text stays visible.
		_orderLocationComboBox = new LocationComboBox
		{
			Placeholder = ZenLoc.Pick + " " + Lexicon.GetField("LOCATION", "LFGOODSIN"),
			IncludeBarcode = false,
			IsEditable = false,
			ClearTextAfterSelectionOrScan = false,
			IncludeClearButton = false,
			ItemsSource = goodsInLocations
		};

		// The default is written into the view model directly as well as into the combo box, so
		// the order has a location without depending on the selection event.
		if (defaultLocation != null)
		{
			_orderLocationComboBox.SelectedItem = defaultLocation;
			_vm.OrderLocationId = defaultLocation.ilid;
			_vm.OrderLocationName = defaultLocation.ilname ?? "";
		}

		_orderLocationComboBox.SelectionChanged += (s, selected) =>
		{
			// Non-location selections such as null are ignored, so the view model keeps the last
			// valid location.
			if (selected is InvLocation loc)
			{
				_vm.OrderLocationId = loc.ilid;
				_vm.OrderLocationName = loc.ilname ?? "";
			}
		};

		transferLocationSection.Add(receiveLocationLabel);
		transferLocationSection.Add(_orderLocationComboBox);

		_itemList = new CollectionView
		{
			SelectionMode = SelectionMode.None,
			ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical) { ItemSpacing = 10 },
			Margin = new Thickness(16, 0)
		};
		// The cards come from the view model's Items, and CreateItemCard builds the visual for
		// each one.
		_itemList.SetBinding(ItemsView.ItemsSourceProperty, "Items");
		_itemList.ItemTemplate = new DataTemplate(CreateItemCard);

		var quickReceiveBtn = new EnhancedButton
		{
			Text = ZenLoc.QuickReceiveHeader,
			FontSize = 14,
			TextColor = Colors.White,
			BackgroundColor = ZenColor.ZenCharcoalGray,
			CornerRadius = 14,
			HeightRequest = 48,
			HorizontalOptions = LayoutOptions.Fill
		};
		// Quick receive asks for confirmation before running the command, because it changes every
		// qualifying line at once.
		quickReceiveBtn.Clicked += async (s, e) =>
		{
			if (await DisplayAlert("Quick Receive", "This will set all items that require no extra details to fully received. Continue?", "Yes", "Cancel"))
			{
				_vm.QuickReceiveCommand.Execute(null);
			}
		};
		// Both action buttons are disabled while the view model is busy, which blocks double
		// submission during a save.
		quickReceiveBtn.SetBinding(IsEnabledProperty, "IsNotBusy");

		var receiveBtn = new EnhancedButton
		{
			Text = ZenLoc.Receive,
			FontSize = 16,
			FontAttributes = FontAttributes.Bold,
			BackgroundColor = ZenColor.SaveButtonBackground,
			TextColor = Colors.White,
			CornerRadius = 14,
			HeightRequest = 52,
			HorizontalOptions = LayoutOptions.Fill
		};
		receiveBtn.SetBinding(IsEnabledProperty, "IsNotBusy");
		// Receive runs the command straight from the button, with no confirmation step, unlike
		// quick receive.
		receiveBtn.SetBinding(Button.CommandProperty, "ReceiveCommand");

		var actionRow = new VerticalStackLayout
		{
			Spacing = 8,
			Margin = new Thickness(20, 8, 20, 24),
			Children = { quickReceiveBtn, receiveBtn }
		};

		var busyOverlay = new ActivityIndicator
		{
			Color = ZenColor.SaveButtonBackground,
			HorizontalOptions = LayoutOptions.Center,
			VerticalOptions = LayoutOptions.Center
		};
		busyOverlay.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
		busyOverlay.SetBinding(IsVisibleProperty, "IsBusy");

		var content = new Grid
		{
			RowDefinitions =
			{
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Star),
				new RowDefinition(GridLength.Auto)
			},
			RowSpacing = 8
		};

		content.Add(_searchComboBox, 0, 0);
		content.Add(transferLocationSection, 0, 1);
		content.Add(_itemList, 0, 2);
		content.Add(actionRow, 0, 3);
		// Row 0, column 0, spanning 4 rows and 1 column covers the whole grid. Because it is added
		// last, the spinner draws over the other rows.
		content.AddWithSpan(busyOverlay, 0, 0, 4, 1);

		Content = content;
	}

	/// <summary>
	/// Handles a pick from the search drop-down. Picks that are not item masters, and picks
	/// arriving while another scan is being handled, are ignored.
	/// </summary>
	private async void OnItemSelected(object sender, object selectedItem)
	{
		if (_isProcessingItem)
			return;

		if (selectedItem is not ItemMaster itemMaster)
			return;

		_isProcessingItem = true;
		try
		{
			// The box is cleared before awaiting, so it is empty for the next scan even while
			// alerts from HandleScannedItem are open.
			_searchComboBox.SelectedItem = null;
			_searchComboBox.Text = string.Empty;
			await HandleScannedItem(itemMaster);
		}
		finally
		{
			// Reset in finally, so an exception from line handling does not leave every later scan
			// ignored.
			_isProcessingItem = false;
		}
	}

	/// <summary>
	/// Resolves a scan in a fixed order. A typed value with no selected match reports not found. A
	/// scanned value is tried first as a line's UOM barcode, then as an item UPC or SKU, and only
	/// then reported as not found. A typed value with a selected item does nothing here, and
	/// neither does a blank scanned value.
	/// </summary>
	private async void OnBarcodeScanned(object sender, BarcodeResult result)
	{
		if (_isProcessingItem)
			return;

		_isProcessingItem = true;
		try
		{
			if (result.IsTypedBarcode && _searchComboBox.SelectedItem == null)
			{
				await DisplayAlert("Not Found", "No item found for barcode: " + result.RawValue, "OK");
				_searchComboBox.Text = string.Empty;
				return;
			}

			if (!result.IsTypedBarcode && !string.IsNullOrWhiteSpace(result.RawValue))
			{
				// The UOM barcode is checked first, so a barcode that belongs to one pack size
				// opens that exact line without the multi-line chooser.
				var lineMatch = TryMatchByUomBarcode(result.RawValue);
				if (lineMatch is not null)
				{
					_searchComboBox.SelectedItem = null;
					_searchComboBox.Text = string.Empty;
					await HandleScannedLine(lineMatch);
					return;
				}

				// Matches UPC or SKU ignoring case. If App.ItemMasters is null, found is null and
				// the code falls through to the not-found check.
				var found = App.ItemMasters?.FirstOrDefault(im =>
					(im.imasterupc?.Equals(result.RawValue, StringComparison.OrdinalIgnoreCase) == true) ||
					(im.imastersku?.Equals(result.RawValue, StringComparison.OrdinalIgnoreCase) == true));

				if (found is not null)
				{
					_searchComboBox.SelectedItem = null;
					_searchComboBox.Text = string.Empty;
					await HandleScannedItem(found);
					return;
				}

				// The not-found alert is skipped when the box already holds a selection.
				if (_searchComboBox.SelectedItem == null)
				{
					await DisplayAlert("Not Found", "No item found for: " + result.RawValue, "OK");
					_searchComboBox.Text = string.Empty;
				}
			}
		}
		finally
		{
			_isProcessingItem = false;
		}
	}

	/// <summary>
	/// Returns the first line in Items order whose UOM carries this barcode. For each line whose
	/// item is in App.ItemMasterLookup, the item's UOMs are loaded and the one with a matching
	/// barcode (ignoring case) is found. Its name is looked up, and the line matches only if its
	/// Uom has that name. For example, if an item has lines for EACH and CASE and the scanned value
	/// is the CASE barcode, the CASE line is returned. Null means no line matched.
	/// </summary>
	private ReceivableDetailsModel TryMatchByUomBarcode(string barcode)
	{
		foreach (var detail in _vm.Items)
		{
			// The lookup result is used only as a presence check, so lines whose item is not in
			// the lookup are skipped.
			if (!App.ItemMasterLookup.TryGetValue(detail.ItemId, out var itemMaster))
				continue;

			var uoms = ItemMasterUOMDataAccess.GetUomsForItemMasterId(detail.ItemId);
			var matchedUom = uoms.FirstOrDefault(u => u.barcode?.Equals(barcode, StringComparison.OrdinalIgnoreCase) == true);
			if (matchedUom == null)
				continue;

			var uomName = UnitOfMeasurementDataAccess.GetById(matchedUom.uomid).uomname;
			if (detail.Uom.Equals(uomName, StringComparison.OrdinalIgnoreCase))
				return detail;
		}

		return null;
	}

	/// <summary>
	/// Adds a scanned entry to a line, merging where possible. An existing entry with the same lot,
	/// expiry, serial and location gets its quantity increased; otherwise the entry is appended.
	/// For example, an entry of quantity 3 at location 5 with no lot or serial, followed by a plain
	/// one-unit scan at location 5, becomes quantity 4 rather than a second row.
	/// </summary>
	private void IncreaseQuantity(ReceivableDetailsModel item, ReceivedEntryModel newEntry)
	{
		if (item.HasEntries)
		{
			var existing = item.ReceivedEntries.FirstOrDefault(i =>
				i.LotNumber == newEntry.LotNumber &&
				i.ExpirationDate == newEntry.ExpirationDate &&
				i.SerialNumber == newEntry.SerialNumber &&
				i.LocationId == newEntry.LocationId);

			if (existing != null)
			{
				existing.Quantity += newEntry.Quantity;
				return;
			}
			else
			{
				item.AddEntry(newEntry);
				return;
			}
		}

		item.AddEntry(newEntry);
	}

	/// <summary>
	/// Handles a line matched directly by its UOM barcode: expands that line instead of going
	/// through the cross-line picker.
	/// </summary>
	private async Task HandleScannedLine(ReceivableDetailsModel existing)
	{
		// The line is expanded and scrolled to before the completion check, so the user sees the
		// line even when it is already full.
		_vm.SetExpandedItem(existing);
		_itemList.ScrollTo(existing, position: ScrollToPosition.Start, animate: true);

		if (!existing.CanAddEntry)
		{
			await DisplayAlert("Complete", existing.Sku + " (" + existing.Uom + ") has already been fully received.", "OK");
			return;
		}

		// One-to-one scanning applies only when the setting is 1 and the line needs no lot, serial
		// or expiry. In that case each scan adds one unit at the effective location, and other
		// lines wait for manual input.
		if (App.Settings.enableonetoonescanning == 1 && !existing.RequiresTrackedEntry)
		{
			var (defaultLocationId, defaultLocationName) = GetEffectiveLocation(existing);
			// A location id of 0 or less means neither the line nor the order has a location.
			if (defaultLocationId > 0)
			{
				var quickEntry = new ReceivedEntryModel
				{
					Quantity = 1,
					LocationId = defaultLocationId,
					LocationName = defaultLocationName
				};
				IncreaseQuantity(existing, quickEntry);
			}
			else
			{
				await DisplayAlert("No Location", existing.Sku + " does not have a default location. Please use the + button to specify one.", "OK");
			}
		}
		else
		{
			// For tracked lines, or when one-to-one scanning is off, focus moves to the line's
			// first serial box if it has one, otherwise back to search.
			FocusSerialOrSearch(existing);
		}
	}

	/// <summary>
	/// Finds the order lines for a scanned or picked item and applies the same expand,
	/// completion-check and one-to-one rules as HandleScannedLine. Unlike that method, it returns
	/// focus to the search box after each alert and each one-unit add.
	/// </summary>
	private async Task HandleScannedItem(ItemMaster itemMaster)
	{
		// The same item can appear on several lines, for example with different UOMs or locations,
		// so all matches are collected.
		var matches = _vm.Items.Where(i => i.ItemId == itemMaster.imasterid).ToList();
		if (matches.Count == 0)
		{
			await DisplayAlert("Not Found", itemMaster.imastersku + " is not on this order.", "OK");
			return;
		}

		ReceivableDetailsModel item;
		if (matches.Count == 1)
		{
			item = matches[0];
		}
		else
		{
			// With two or more matching lines, the user chooses. Cancelling returns null, and the
			// scan is dropped with focus back on search.
			item = await PromptLineSelection(matches);
			if (item is null)
			{
				_searchComboBox.SetEntryFocus();
				return;
			}
		}

		//auto expand, but scroll to make sure it is before the c2c of focusing the serial entry
		_vm.SetExpandedItem(item);
		_itemList.ScrollTo(item, position: ScrollToPosition.Start, animate: true);

		if (!item.CanAddEntry)
		{
			await DisplayAlert("Complete", item.Sku + " (" + item.Uom + ") has already been fully received.", "OK");
			_searchComboBox.SetEntryFocus();
			return;
		}

		// The one-to-one path is the same as in HandleScannedLine: one unit at the line's
		// location, or the order location when the line has none.
		if (App.Settings.enableonetoonescanning == 1 && !item.RequiresTrackedEntry)
		{
			var (defaultLocationId, defaultLocationName) = GetEffectiveLocation(item);
			if (defaultLocationId > 0)
			{
				var quickEntry = new ReceivedEntryModel
				{
					Quantity = 1,
					LocationId = defaultLocationId,
					LocationName = defaultLocationName
				};
				IncreaseQuantity(item, quickEntry);
				_searchComboBox.SetEntryFocus();
			}
			else
			{
				await DisplayAlert("No Location", item.Sku + " does not have a default location. Please use the + button to specify one.", "OK");
				_searchComboBox.SetEntryFocus();
			}
		}
		else
		{
			FocusSerialOrSearch(item);
		}
	}

	/// <summary>
	/// Summary-rich action sheet so the warehouser sees, at a glance, which line differs (UOM / location /
	/// remaining qty) before committing to open it.
	/// </summary>
	private async Task<ReceivableDetailsModel> PromptLineSelection(List<ReceivableDetailsModel> matches)
	{
		var options = matches.Select(m =>
		{
			// Remaining quantity is Ordered − Received for purchase-order lines and PickedCount −
			// RemainingQuantity for other sources, floored at 0. For example, a PO line with 10
			// ordered and 4 received shows "6 remaining", and a negative difference shows "0
			// remaining".
			double remaining = Math.Max(0, m.SourceType == ReceivableSourceType.PurchaseOrder ? m.OrderedQuantity - m.ReceivedQuantity : m.PickedCount - m.RemainingQuantity);
			var parts = new List<string> { m.Uom };
			if (!string.IsNullOrEmpty(m.LocationName)) parts.Add(m.LocationName);
			parts.Add($"{remaining:F0} remaining");
			// Produces labels such as "CASE · Bay 3 · 6 remaining". The location part is left out
			// when the line has no location name.
			return string.Join(" · ", parts);
		}).ToArray();

		var chosen = await DisplayActionSheet("Select line for " + matches[0].Sku, "Cancel", null, options);
		// Both dismissing the sheet (null) and pressing Cancel return null to the caller.
		if (chosen is null || chosen == "Cancel")
			return null;

		// Options were built in the same order as matches, so the chosen label's index selects the
		// line. If two lines have identical labels, IndexOf resolves to the first.
		var chosenIndex = Array.IndexOf(options, chosen);
		return chosenIndex >= 0 ? matches[chosenIndex] : null;
	}

/// <summary>
/// Builds one line card for the CollectionView template; all bindings resolve against a
/// ReceivableDetailsModel. Locals such as serialEntries and serialExecuting are captured by this
/// card's handlers, so each card instance keeps its own serial boxes and guard.
/// </summary>
private View CreateItemCard()
    {
        var card = new Border
        {
            StrokeThickness = 1,
            Padding = new Thickness(12),
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Shadow = new Shadow
            {
                Opacity = 0.1f,
                Offset = new Point(0, 2),
                Radius = 6
            }
        };
        card.SetAppThemeColor(BackgroundColorProperty, Colors.White, Color.FromArgb("#2D2D2D"));
        card.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("#E0E0E0"), Color.FromArgb("#404040"));

        var inner = new VerticalStackLayout { Spacing = 6 };

        // Cannot-receive banner
        var cantReceiveBanner = new Border
        {
            StrokeThickness = 0,
            BackgroundColor = Colors.Orange.WithAlpha(0.2f),
            Padding = new Thickness(12, 8),
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Margin = new Thickness(0, 0, 0, 4)
        };
        // The orange banner shows only when the line cannot be received.
        cantReceiveBanner.SetBinding(IsVisibleProperty, "CanReceive", converter: new InvertBoolConverter());
        var bannerContent = new HorizontalStackLayout { Spacing = 8 };
        bannerContent.Add(new Label
        {
            Text = "\ue002",
            FontFamily = "GoogleIcons",
            FontSize = 20,
            TextColor = Colors.Orange,
            VerticalOptions = LayoutOptions.Center
        });
        bannerContent.Add(new Label
        {
            Text = "This item has not been picked yet and cannot be received.",
            FontSize = 12,
            TextColor = Colors.Orange,
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.WordWrap
        });
        cantReceiveBanner.Content = bannerContent;
        inner.Add(cantReceiveBanner);

        // Header row
        var headerRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(44)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10
        };

        var thumbnailCircle = new Border
        {
            HeightRequest = 40,
            WidthRequest = 40,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            VerticalOptions = LayoutOptions.Center
        };
        thumbnailCircle.SetAppThemeColor(BackgroundColorProperty, ZenColor.SaveButtonBackground.WithAlpha(0.12f), ZenColor.SaveButtonBackground.WithAlpha(0.25f));

        var image = new Image
        {
            HeightRequest = 36,
            WidthRequest = 36,
            Aspect = Aspect.AspectFit,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        image.SetBinding(Image.SourceProperty, "ItemImageSource");
        thumbnailCircle.Content = image;

        var detailStack = new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center
        };
        var skuLabel = new Label
        {
            FontSize = 15,
            FontAttributes = FontAttributes.Bold,
        };
        skuLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
        skuLabel.SetBinding(Label.TextProperty, "Sku");
        var descLabel = new Label
        {
            FontSize = 12,
            TextColor = Colors.Gray,
            MaxLines = 1,
            LineBreakMode = LineBreakMode.TailTruncation
        };
        descLabel.SetBinding(Label.TextProperty, "Description");

        var locationChipContainer = new Border
        {
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Padding = new Thickness(8, 4),
            HorizontalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 2, 0, 0)
        };
        locationChipContainer.SetAppThemeColor(BackgroundColorProperty, Color.FromArgb("#F0F0F0"), Color.FromArgb("#383838"));
        locationChipContainer.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("#D0D0D0"), Color.FromArgb("#505050"));

        var locationContent = new HorizontalStackLayout { Spacing = 4 };
        locationContent.Add(new Label
        {
            Text = "\ud83d\udccd",
            FontSize = 11,
            VerticalOptions = LayoutOptions.Center
        });
        var locationLabel = new Label
        {
            FontSize = 12,
            MaxLines = 1,
            LineBreakMode = LineBreakMode.TailTruncation,
            VerticalOptions = LayoutOptions.Center
        };
        locationLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
        locationLabel.SetBinding(Label.TextProperty, "LocationName");
        locationContent.Add(locationLabel);

        locationContent.Add(new Label { FontFamily = "GoogleIcons", Text = "\ue315", FontSize = 12, TextColor = Colors.Gray, VerticalOptions = LayoutOptions.Center });
        locationChipContainer.Content = locationContent;

        var locationChipTap = new TapGestureRecognizer();
        // Tapping the location chip opens the picker for the line bound to that card. Taps without
        // a line context are ignored.
        locationChipTap.Tapped += async (sender, _) =>
        {
            if (sender is not VisualElement el || el.BindingContext is not ReceivableDetailsModel detail)
                return;
            await OpenLocationPicker(detail);
        };
        locationChipContainer.GestureRecognizers.Add(locationChipTap);

        detailStack.Add(skuLabel);
        detailStack.Add(descLabel);
        detailStack.Add(locationChipContainer);

        var summaryStack = new VerticalStackLayout { Spacing = 4, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.End };

        var statusChip = new Border
        {
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Padding = new Thickness(6, 3),
            HorizontalOptions = LayoutOptions.End
        };
        statusChip.SetBinding(BackgroundColorProperty, "StatusColor");
        var statusLbl = new Label
        {
            FontSize = 10,
            FontAttributes = FontAttributes.Bold,
            TextColor = Colors.White
        };
        statusLbl.SetBinding(Label.TextProperty, "StatusDisplay");
        statusChip.Content = statusLbl;

        var qtyLabel = new Label
        {
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.End
        };
        qtyLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
        qtyLabel.SetBinding(Label.TextProperty, "ProgressDisplay");
        var chevron = new Label
        {
            FontFamily = "GoogleIcons",
            FontSize = 18,
            TextColor = Colors.Gray,
            HorizontalOptions = LayoutOptions.End
        };
        // The chevron glyph is derived from IsExpanded through the converter, so it flips when the
        // card opens or closes.
        chevron.SetBinding(Label.TextProperty, new Binding("IsExpanded", converter: new BoolToChevronConverter()));

        summaryStack.Add(statusChip);
        summaryStack.Add(qtyLabel);
        summaryStack.Add(chevron);

        headerRow.Add(thumbnailCircle, 0, 0);
        headerRow.Add(detailStack, 1, 0);
        headerRow.Add(summaryStack, 2, 0);

        inner.Add(headerRow);

        var cardTapGesture = new TapGestureRecognizer();
        // Header taps toggle the card. Expanding sets this line as the view model's expanded item,
        // and collapsing passes null; scrolling happens only on expand.
        cardTapGesture.Tapped += (sender, _) =>
        {
            if (sender is not VisualElement e || e.BindingContext is not ReceivableDetailsModel wrapper)
                return;

            var willExpand = !wrapper.IsExpanded;

            _vm.SetExpandedItem(willExpand ? wrapper : null);

			if (willExpand)
			{
				//auto expand, but scroll to make sure it is before the c2c of focusing the serial entry
				_itemList.ScrollTo(wrapper, position: ScrollToPosition.Start, animate: true);
			}
		};
        headerRow.GestureRecognizers.Add(cardTapGesture);

        // Expandable section with underline
        var expandableSection = new VerticalStackLayout { Spacing = 6 };
        // The detail section shows only when expanded, and is disabled and dimmed through the
        // opacity converter when the line cannot be received.
        expandableSection.SetBinding(IsVisibleProperty, "IsExpanded");
        expandableSection.SetBinding(IsEnabledProperty, "CanReceive");
        expandableSection.SetBinding(OpacityProperty, "CanReceive", converter: new BoolToOpacityConverter());

        var underlineBox = new BoxView { HeightRequest = 1, HorizontalOptions = LayoutOptions.Fill };
        underlineBox.SetAppThemeColor(BoxView.ColorProperty, Color.FromArgb("#E8E8E8"), Color.FromArgb("#383838"));
        expandableSection.Add(underlineBox);

        // Non-serialized: quantity stepper row
        var quantityRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 8
        };
        // The plain quantity stepper shows only for lines that need no tracked entry. Its value
        // binds two-way to InlineReceiveQty, capped at InlineMaxQty, with a minimum of 0.
        quantityRow.SetBinding(IsVisibleProperty, "RequiresTrackedEntry", converter: new InvertBoolConverter());

        var inlineQtyLabel = new Label
        {
            Text = "Quantity",
            FontSize = 11,
            TextColor = Colors.Gray,
            VerticalOptions = LayoutOptions.Center
        };

        var inlineQtyStepper = new EntryStepper
        {
            Minimum = 0,
            Step = 1,
            IsInteger = true,
            ButtonHeight = 38,
            ButtonWidth = 44,
            EntryWidth = 52,
            FontSize = 15,
            CornerRadius = 8,
            VerticalOptions = LayoutOptions.Center
        };
        inlineQtyStepper.SetBinding(EntryStepper.ValueProperty, new Binding("InlineReceiveQty", BindingMode.TwoWay));
        inlineQtyStepper.SetBinding(EntryStepper.MaximumProperty, "InlineMaxQty");

        quantityRow.Add(inlineQtyLabel, 0, 0);
        quantityRow.Add(inlineQtyStepper, 2, 0);
        expandableSection.Add(quantityRow);

        // Serialized: dynamic serial entries + add button
        var serialStack = new VerticalStackLayout { Spacing = 8 };
        // The tracked section holds the serial boxes (shown only when serialized), lot, expiry,
        // tracked quantity and Add Entry, each with its own visibility flag.
        serialStack.SetBinding(IsVisibleProperty, "RequiresTrackedEntry");

        var serialContainer = new VerticalStackLayout { Spacing = 6 };
        serialContainer.SetBinding(IsVisibleProperty, "IsSerialized");

        var serialEntries = new List<MVVMComboBox>();

        // Clear and rebuild when BindingContext changes (new item expanded)
		bool serialExecuting = false;
        // A card can be rebound to a different line, so its serial boxes are rebuilt to match the
        // new line's SerialsPerUnit. Old boxes and their handlers go away with the cleared
        // children. A context that is not a line leaves the container empty.
        serialContainer.BindingContextChanged += (s, e) =>
        {
            serialContainer.Children.Clear();
            serialEntries.Clear();
            if (serialContainer.BindingContext is not ReceivableDetailsModel item)
                return;

            var label = new Label
            {
                Text = item.SerialEntryPrompt,
                FontSize = 12,
                TextColor = Colors.Gray
            };
            serialContainer.Add(label);

            // One box is created per serial in a unit. For example, SerialsPerUnit 3 gives three
            // boxes with the placeholders Serial #1, #2 and #3.
            for (int i = 0; i < item.SerialsPerUnit; i++)
            {
                var perBoxEntry = new MVVMComboBox
                {
                    Placeholder = $"Serial #{i + 1}...",
                    DisableDropdown = true,
                    ClearTextAfterSelectionOrScan = false,
                    IncludeBarcode = true
                };
                serialEntries.Add(perBoxEntry);
                serialContainer.Add(perBoxEntry);
            }

			// A copy is stored because serialEntries is cleared on the next rebind. The map entry
			// for this line is replaced each time a card binds to it.
			this._serialEntryMap[item] = new List<MVVMComboBox>(serialEntries);

            if (item.SerialsPerUnit > 1)
            {
                var hint = new Label
                {
                    Text = $"This item ships as \"{item.Uom}\" — enter all {item.SerialsPerUnit} serials per unit",
                    FontSize = 11,
                    TextColor = Colors.Gray
                };
                serialContainer.Add(hint);
            }

            for (int i = 0; i < serialEntries.Count; i++)
            {
                // Copied per iteration because a C# for-loop variable is shared across iterations;
                // without the copy, every handler would see the final value of i.
                var currentIndex = i;
                serialEntries[i].Completed += async (cs, ce) =>
                {
					if(serialExecuting){
						return;
					}

					// Empty submits are ignored, so pressing enter on a blank box neither moves
					// focus nor validates.
					if(string.IsNullOrWhiteSpace(serialEntries[currentIndex].Text)){
						return;
					}

					serialExecuting = true;

                    // In a multi-serial unit, every box except the last moves focus forward, and
                    // the last box submits. For example, with two serials per unit, completing box
                    // 1 focuses box 2, and completing box 2 submits both. A single-serial line
                    // submits straight away.
                    if (item.SerialsPerUnit > 1 && currentIndex < serialEntries.Count - 1)
                        serialEntries[currentIndex + 1].SetEntryFocus();
                    else
                        await TryAddInlineSerialEntry(item, serialEntries);

					serialExecuting = false;
                };
                // A scanner read follows the same path as pressing enter, including the shared
                // guard and the blank check.
                serialEntries[i].BarcodeScanned += async (cs, ce) =>
                {

					if(serialExecuting){
						return;
					}

					if(string.IsNullOrWhiteSpace(serialEntries[currentIndex].Text)){
						return;
					}

					serialExecuting = true;

                    if (item.SerialsPerUnit > 1 && currentIndex < serialEntries.Count - 1)
                        serialEntries[currentIndex + 1].SetEntryFocus();
                    else
                        await TryAddInlineSerialEntry(item, serialEntries);

					serialExecuting = false;                };
            }
        };

        serialStack.Add(serialContainer);

        // Lot number entry
        var lotExpiryContainer = new VerticalStackLayout { Spacing = 4 };
        lotExpiryContainer.SetBinding(IsVisibleProperty, "ShowInlineLot");
        var lotLabel = new Label
        {
            Text = "Lot Number",
            FontSize = 12,
            TextColor = Colors.Gray
        };
        var lotEntry = CreateFieldEntry("Enter lot number...");
        // The lot number binds two-way to the line's inline lot field, which the line model uses
        // when it builds its entry.
        lotEntry.SetBinding(Entry.TextProperty, new Binding("InlineLotNumber", BindingMode.TwoWay));
        lotExpiryContainer.Add(lotLabel);
        lotExpiryContainer.Add(lotEntry);

        serialStack.Add(lotExpiryContainer);

        var expiryRow = new VerticalStackLayout { Spacing = 4 };
        expiryRow.SetBinding(IsVisibleProperty, "ShowInlineExpiry");
        var expiryLabel = new Label
        {
            Text = "Expiration Date",
            FontSize = 12,
            TextColor = Colors.Gray
        };

        // Expiry dates before today cannot be picked; "d" is the short date pattern of the current
        // culture.
        var expiryPicker = new DatePicker
        {
            MinimumDate = DateTime.Today,
            Format = "d",
            HeightRequest = 44
        };
        expiryPicker.SetBinding(DatePicker.DateProperty, new Binding("InlineExpiryDate", BindingMode.TwoWay));
        expiryPicker.SetAppThemeColor(DatePicker.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
        expiryPicker.SetAppThemeColor(BackgroundColorProperty, ZenColor.EntryBackground, ZenColor.EntryBackgroundDark);

        expiryRow.Add(expiryLabel);
        expiryRow.Add(expiryPicker);
        serialStack.Add(expiryRow);

        // Quantity-only for serialized/lot items (no UOM conversion)
        var trackedQtyRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 8
        };
        trackedQtyRow.SetBinding(IsVisibleProperty, "ShowInlineTrackedQty");

        var trackedQtyLabel = new Label
        {
            Text = "Quantity",
            FontSize = 11,
            TextColor = Colors.Gray,
            VerticalOptions = LayoutOptions.Center
        };
        var trackedQtyStepper = new EntryStepper
        {
            Minimum = 0,
            Step = 1,
            IsInteger = true,
            ButtonHeight = 38,
            ButtonWidth = 44,
            EntryWidth = 52,
            FontSize = 15,
            CornerRadius = 8,
            VerticalOptions = LayoutOptions.Center
        };
        // The tracked quantity stepper binds two-way to InlineTrackedQty, capped at
        // InlineTrackedMaxQty and never below 0.
        trackedQtyStepper.SetBinding(EntryStepper.ValueProperty, new Binding("InlineTrackedQty", BindingMode.TwoWay));
        trackedQtyStepper.SetBinding(EntryStepper.MaximumProperty, "InlineTrackedMaxQty");

        trackedQtyRow.Add(trackedQtyLabel, 0, 0);
        trackedQtyRow.Add(trackedQtyStepper, 2, 0);
        serialStack.Add(trackedQtyRow);

        var addEntryBtn = new EnhancedButton
        {
            Text = "+ Add Entry",
            BackgroundColor = ZenColor.SaveButtonBackground,
            TextColor = Colors.White,
            CornerRadius = 8,
            HeightRequest = 44,
            FontSize = 13,
            HorizontalOptions = LayoutOptions.Start,
            Padding = new Thickness(16, 0)
        };
        // Add Entry is shown only for serialized lines and is disabled once the line can take no
        // more entries.
        addEntryBtn.SetBinding(IsEnabledProperty, "CanAddEntry");
        addEntryBtn.SetBinding(IsVisibleProperty, "IsSerialized");
        addEntryBtn.Clicked += async (s, e) =>
        {
            if (s is not View v)
                return;
            // The line is found by walking up from the button, so the button works with whichever
            // line the card is currently bound to. The captured serialEntries list holds that
            // card's current boxes.
            var item = FindParentBindingContext<ReceivableDetailsModel>(v);
            if (item is null)
                return;
            await TryAddInlineSerialEntry(item, serialEntries);
        };
        serialStack.Add(addEntryBtn);
        expandableSection.Add(serialStack);

        var totalLabel = new Label
        {
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            TextColor = Colors.Gray,
            Margin = new Thickness(0, 4, 0, 0)
        };
        // The running total is shown without decimals and only once the line has entries.
        totalLabel.SetBinding(Label.TextProperty, "TotalEntryQty", stringFormat: "Total Qty: {0:F0}");
        totalLabel.SetBinding(IsVisibleProperty, "HasEntries");
        expandableSection.Add(totalLabel);

        // Added entries list
        var addedList = new VerticalStackLayout { Spacing = 6 };
        // Entry rows are generated from the line's ReceivedEntries, so adding or removing entries
        // in the model updates this list.
        addedList.SetBinding(BindableLayout.ItemsSourceProperty, "ReceivedEntries");
        BindableLayout.SetItemTemplate(addedList, new DataTemplate(CreateEntryRow));
        expandableSection.Add(addedList);

        inner.Add(expandableSection);
        card.Content = inner;
        return card;
    }

	/// <summary>
	/// Builds one row for a received entry, showing its DisplayText and a red remove glyph that
	/// deletes the entry when tapped.
	/// </summary>
	private View CreateEntryRow()
	{
		var border = new Border
		{
			StrokeThickness = 1,
			StrokeShape = new RoundRectangle { CornerRadius = 8 },
			Padding = new Thickness(10, 8)
		};
		border.SetAppThemeColor(BackgroundColorProperty, Color.FromArgb("#F9F9F9"), Color.FromArgb("#252525"));
		border.SetAppThemeColor(Border.StrokeProperty, Color.FromArgb("#E0E0E0"), Color.FromArgb("#333333"));

		var grid = new Grid
		{
			ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
			ColumnSpacing = 8
		};

		var label = new Label
		{
			FontSize = 13,
			VerticalOptions = LayoutOptions.Center,
			LineBreakMode = LineBreakMode.TailTruncation
		};
		label.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
		label.SetBinding(Label.TextProperty, "DisplayText");

		var removeBtn = new Label
		{
			Text = "\ue5cd",
			FontFamily = "GoogleIcons",
			FontSize = 20,
			TextColor = Colors.Red,
			VerticalOptions = LayoutOptions.Center,
			HorizontalOptions = LayoutOptions.End
		};
		var tap = new TapGestureRecognizer();
		tap.Tapped += OnRemoveEntry;
		removeBtn.GestureRecognizers.Add(tap);

		grid.Add(label, 0, 0);
		grid.Add(removeBtn, 1, 0);
		border.Content = grid;

		return border;
	}

	/// <summary>
	/// Validates and adds a serial entry from the item's inline serial boxes, then clears the boxes
	/// so the warehouser can immediately keep going.
	/// </summary>
	private async Task TryAddInlineSerialEntry(ReceivableDetailsModel item, List<MVVMComboBox> serialEntries)
	{
		// The completion check runs first, so a full line reports completion rather than
		// validation errors for its boxes.
		if (!item.CanAddEntry)
		{
			await DisplayAlert("Complete", item.Sku + " has already been fully received.", "OK");
			return;
		}

		// The line's own location is used if set, otherwise the order's. A non-positive id stops
		// the submit before any serial is checked.
		var (defaultLocationId, defaultLocationName) = GetEffectiveLocation(item);
		int locationId = defaultLocationId;
		string locationName = defaultLocationName;

		if (locationId <= 0)
		{
			await DisplayAlert("Validation", "Please set a location for this item first.", "OK");
			return;
		}

        var serials = new List<string>();
        for (int i = 0; i < serialEntries.Count; i++)
        {
            // Serials are trimmed and upper-cased before every comparison, so "abc " and "ABC"
            // count as the same serial.
            var serial = serialEntries[i].Text?.Trim().ToUpper();
            if (string.IsNullOrWhiteSpace(serial))
            {
                // A blank box on a single-serial line returns silently, for example when Add Entry
                // is pressed with nothing typed. On multi-serial lines, the blank box is named and
                // focused.
                if (item.SerialsPerUnit == 1)
                    return;

                await DisplayAlert("Validation", $"Please enter serial #{i + 1}.", "OK");
                serialEntries[i].SetEntryFocus();
                return;
            }

            // The checks run in order: duplicate within this submission, duplicate already on the
            // line, then a data check. The first failure alerts, focuses the offending box and
            // abandons the whole unit.
            if (serials.Contains(serial))
            {
                await DisplayAlert("Duplicate", "Serial \"" + serial + "\" is entered more than once.", "OK");
                serialEntries[i].SetEntryFocus();
                return;
            }

            if (item.IsSerialDuplicate(serial))
            {
                await DisplayAlert("Duplicate", "Serial \"" + serial + "\" has already been added.", "OK");
                serialEntries[i].SetEntryFocus();
                return;
            }

            // TransferOrderItemId is nullable; when it is null, the > 0 comparison is false and
            // the existing-inventory check runs instead.
            if (item.TransferOrderItemId > 0)
            {
                // On transfer lines, each serial must be one expected for that transfer item,
                // rather than merely unused.
                if (!SerialDataAccess.CheckValidSerialForTransferOrderItem(serial, item.TransferOrderItemId.Value))
                {
                    await DisplayAlert("Validation", $"Serial #{i + 1} is not the expected serial for this item.", "OK");
                    serialEntries[i].SetEntryFocus();
                    return;
                }
            }
            else
            {
                if (SerialDataAccess.CheckSerialNumberExists(serial))
                {
                    await DisplayAlert("Duplicate", "Serial \"" + serial + "\" already exists in inventory.", "OK");
                    serialEntries[i].SetEntryFocus();
                    return;
                }
            }

            serials.Add(serial);
        }

        // Each submission is one unit, however many boxes it has. For example, the serials
        // ["A1","B2"] become one entry with SerialNumber "A1, B2" and quantity 1.
        var qty = 1;

        var newEntry = new ReceivedEntryModel
        {
            SerialNumbers = serials,
            SerialNumber = string.Join(", ", serials),
            Quantity = qty,
            LocationId = locationId,
            LocationName = locationName
        };

        item.AddEntry(newEntry);

        // All boxes are cleared after a successful add, so the next unit starts empty.
        foreach (var box in serialEntries)
        {
            box.Text = string.Empty;
        }

        // Focus returns to the first box while the line can take more, otherwise to the search box
        // for the next item.
        if (item.CanAddEntry && serialEntries.Count > 0)
            serialEntries[0].SetEntryFocus();
        else
            _searchComboBox.SetEntryFocus();
    }

	/// <summary>
	/// Focuses the line's first serial box, or the search box when the line is not serialized or no
	/// card has recorded boxes for it yet. The focus is dispatched 400 ms later, after the expand
	/// and scroll requested by the caller.
	/// </summary>
	private void FocusSerialOrSearch(ReceivableDetailsModel item)
	{
		if (item.IsSerialized && _serialEntryMap.TryGetValue(item, out var entries) && entries.Count > 0)
			Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(400), () => entries[0].SetEntryFocus());
		else
			_searchComboBox.SetEntryFocus();
	}

	/// <summary>
	/// The sender is the remove glyph, whose context is the entry. The search starts at its parent
	/// and climbs past the entry-bound row elements to the card's line, which removes the entry. If
	/// no line is found, nothing happens.
	/// </summary>
	private void OnRemoveEntry(object sender, TappedEventArgs e)
	{
		if (sender is not View view)
			return;

		if (view.BindingContext is not ReceivedEntryModel entry)
			return;

		var wrapper = FindParentBindingContext<ReceivableDetailsModel>(view.Parent);
		wrapper?.RemoveEntry(entry);
	}

	/// <summary>
	/// Returns the first binding context of type T found on the element or any ancestor, or null
	/// once the root is passed.
	/// </summary>
	private T FindParentBindingContext<T>(Element element) where T : class
	{
		while (element != null)
		{
			if (element.BindingContext is T item)
				return item;
			element = element.Parent;
		}
		return null;
	}

	/// <summary>
	/// A line's own location (id &gt; 0) wins. Otherwise the order-level location is used. For
	/// example, a line with LocationId 0 while the order has location 7 resolves to 7. If both ids
	/// are 0, callers report a missing location.
	/// </summary>
	private (int locationId, string locationName) GetEffectiveLocation(ReceivableDetailsModel item)
	{
		if (item.LocationId > 0)
			return (item.LocationId, item.LocationName);
		return (_vm.OrderLocationId, _vm.OrderLocationName);
	}

	/// <summary>
	/// Shows a modal card listing all locations of the user's warehouse, not only goods-in ones,
	/// with the line's current location preselected (null when it has none). Choosing a location
	/// writes it to the line and closes the modal; Done closes it without changes.
	/// </summary>
	private async Task OpenLocationPicker(ReceivableDetailsModel item)
	{
		var page = new ContentPage();
		// The half-transparent black background dims the page underneath, so the card reads as an
		// overlay.
		page.BackgroundColor = Colors.Black.WithAlpha(0.5f);

		var card = new Border
		{
			StrokeThickness = 0,
			StrokeShape = new RoundRectangle { CornerRadius = 16 },
			Padding = new Thickness(24),
			MaximumWidthRequest = 420,
			HorizontalOptions = LayoutOptions.Center,
			VerticalOptions = LayoutOptions.Center
		};
		card.SetAppThemeColor(BackgroundColorProperty, Colors.White, Color.FromArgb("#2D2D2D"));

		var stack = new VerticalStackLayout { Spacing = 14 };

		var titleLabel = new Label
		{
			Text = $"Location — {item.Sku}",
			FontSize = 18,
			FontAttributes = FontAttributes.Bold,
			HorizontalTextAlignment = TextAlignment.Center
		};
		titleLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
		stack.Add(titleLabel);

		var locations = LocationDataAccess.GetLocationsForWarehouse(App.LoggedInUser.whid);
		var locationCombo = new LocationComboBox
		{
			ItemsSource = locations,
			ClearTextAfterSelectionOrScan = false,
			SelectedItem = locations.Find(l => l.ilid == item.LocationId)
		};
		stack.Add(locationCombo);

		// Only real location selections update the line. Closing happens after the assignment, so
		// the card already shows the new location when the modal disappears.
		locationCombo.SelectionChanged += async (_, selected) =>
		{
			if (selected is InvLocation loc)
			{
				item.LocationId = loc.ilid;
				item.LocationName = loc.ilname ?? "";
				await Navigation.PopModalAsync();
			}
		};

		var doneBtn = new EnhancedButton
		{
			Text = "Done",
			FontSize = 15,
			FontAttributes = FontAttributes.Bold,
			TextColor = Colors.White,
			BackgroundColor = ZenColor.SaveButtonBackground,
			CornerRadius = 10,
			HeightRequest = 48,
			HorizontalOptions = LayoutOptions.Fill,
			Margin = new Thickness(0, 8, 0, 0)
		};
		doneBtn.Clicked += async (_, _) => await Navigation.PopModalAsync();
		stack.Add(doneBtn);

		card.Content = stack;
		page.Content = card;
		await Navigation.PushModalAsync(page);
	}

	private Label CreateFieldLabel(string text)
	{
		var label = new Label { Text = text, FontSize = 14 };
		label.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
		return label;
	}

	/// <summary>
	/// Creates a themed text entry of standard height; the lot number field is built with it.
	/// </summary>
	private Entry CreateFieldEntry(string placeholder)
	{
		var entry = new Entry { Placeholder = placeholder, HeightRequest = 44 };
		entry.SetAppThemeColor(Entry.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
		entry.SetAppThemeColor(BackgroundColorProperty, ZenColor.EntryBackground, ZenColor.EntryBackgroundDark);
		return entry;
	}

}
