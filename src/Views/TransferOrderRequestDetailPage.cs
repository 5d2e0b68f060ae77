/*
 * Builds the page for creating or editing a warehouse transfer order request, where the user adds
 * items through a searchable combo box, sets each item's request count in a popup, and submits.
 * The constructor builds the layout; the Loaded handler then fills the combo box, loads the item
 * master warehouse records, and seeds the working list `toRequestItems` from under-par items, an
 * existing receive, an existing request, or nothing. Search handlers switch the CollectionView's
 * ItemsSource between that working list and one-row filtered lists. Submit branches into new
 * request, receive edit, or offline request replacement, then saves receives offline and pops the
 * page.
 */
#nullable disable
using Core.ZenLocalization;
using Core.Data;
using Core.Helpers;
using Core.Lang;
using Core.Rest;
using ItemMaster = Core.Data.ItemMaster;
using Core.Views.Elements;
using Core.Views.Elements.DataLists.Cells;
using Core.Elements;
using System.Collections;
using System.ComponentModel;
using Core.Views.Barcodes;
using View = Microsoft.Maui.Controls.View;
using LayoutOptions = Microsoft.Maui.Controls.LayoutOptions;

namespace Core.Views;

public partial class TransferOrderRequestDetailPage : ContentPage, INotifyPropertyChanged
{
    /// <summary>
    /// The origin warehouse the items are requested from; the logged-in user's warehouse is the
    /// destination, as the new-request branch of the save handler shows.
    /// </summary>
    private int warehouseId;
    /// <summary>
    /// Only consulted when neither a receive nor a request was passed in; true then seeds the list
    /// with under-par items.
    /// </summary>
    private bool autoReplenish;
    /// <summary>
    /// Declared with new, so it hides the inherited PropertyChanged for callers that reach it
    /// through this type.
    /// </summary>
    public new event PropertyChangedEventHandler PropertyChanged;
    /// <summary>
    /// Shared by Cancel and Submit: once either sets it, later taps on both return at once, so
    /// those buttons pop the page at most once.
    /// </summary>
    private bool pageButtonTapped;

    /// <summary>
    /// Set when a drop-down item is picked, so that the next debounced text-changed pass returns
    /// early once and clears it.
    /// </summary>
    private bool comboBoxItemSelected = false;
    /// <summary>
    /// Per-item warehouse records giving par level, available and in-stock quantities; null until
    /// the Loaded handler fills it, which must happen before GetItems or the search handlers call
    /// Find on it.
    /// </summary>
    private List<ItemMasterWh> itemMasterWhs;

    private ImprovedComboBox<ComboBoxListData> comboBox;
    private Microsoft.Maui.Controls.Image barcode;
    private Grid searchGrid;

    /// <summary>
    /// Its ItemsSource is swapped between TransferRequestItems, the working list, and one-row
    /// filtered lists by the load and search code.
    /// </summary>
    private CollectionView ReplenishItemsView;

    private List<ItemMaster> itemMasters;
    /// <summary>
    /// The working list: rows are added, edited and pruned here, and every save branch reads from
    /// it.
    /// </summary>
    private ZenObservableCollection<OfflineTransferOrderRequestItems> toRequestItems;

    /// <summary>
    /// Filled during loading, then cleared and refilled from toRequestItems at the end of the
    /// Loaded handler, so both hold the same row objects.
    /// </summary>
    public ZenObservableCollection<OfflineTransferOrderRequestItems> TransferRequestItems { get; set; } = new();
    /// <summary>
    /// Together with toReceive this picks the mode: both null means a new request; when both are
    /// set, toReceive wins in loading and saving.
    /// </summary>
    private TransferOrderRequest toRequest;
    private TransferOrderReceive toReceive;

    /// <summary>
    /// Not editable on this page; copied into the request or the receive on save.
    /// </summary>
    private DateTime requiredBy;

    private EnhancedButton pageCancelButton;
    private EnhancedButton pageSaveButton;
    /// <summary>
    /// These captions are cached by InitLexicon and read while the buttons and row template are
    /// built.
    /// </summary>
    private string mSubmit;
    private string mWarehouseTransferOrder;
    private string mOk;
    private string mCancel;
    private string mFailedToScan;
    private string mPermissionDenied;
    private string mDenied;
    private string mTransferOrderRequestErrorHeader;
    private string mTransferOrderRequestErrorBody;
    private string mSave;
    private string mAdjustExpectedValueForSku;
    private string mRequest;
    private ActivityIndicator activityIndicator;
    private Editor notes;
    /// <summary>
    /// Debounce source for text changes; each change cancels the previous delay.
    /// </summary>
    private CancellationTokenSource _textChangedCTS;

    /// <summary>
    /// whid is the origin warehouse; passing a receive or a request opens the page in edit mode for
    /// it.
    /// </summary>
    public TransferOrderRequestDetailPage(int whid, bool autoReplenish, DateTime requiredByDate,
        TransferOrderReceive toReceive = null, TransferOrderRequest toRequest = null)
    {
        // Tapping outside an input dismisses the on-screen keyboard.
        HideSoftInputOnTapped = true;
        activityIndicator = new ActivityIndicator()
        {
            Color = ZenColor.SaveButtonBackground,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        // Must run before Title is set and before the buttons read mSubmit and mCancel, which
        // would otherwise be null.
        InitLexicon();
        Title = mWarehouseTransferOrder;
        this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
        warehouseId = whid;
        this.autoReplenish = autoReplenish;
        this.toRequest = toRequest;
        this.toReceive = toReceive;
        toRequestItems = new ZenObservableCollection<OfflineTransferOrderRequestItems>();
        requiredBy = requiredByDate;

        // Keeps spinning until the Loaded handler has finished loading rows.
        activityIndicator.IsRunning = true;

        itemMasters = ItemMasterDataAccess.GetItemMasters(false);

        ComboBoxActions searchActions = new ComboBoxActions()
        {
            TextChanged = ItemMasterComboBox_TextChanged, SearchLostFocus = ItemMasterComboBox_TextChanged,
            SearchGainedFocus = ItemMasterComboBox_GainedFocus, ItemSelected = ItemMasterComboBox_ItemSelected,
        };

        // Text changes and loss of focus both go to the same handler, so leaving the search box
        // runs its unfocused lookup, which can add a row.
        comboBox = new ImprovedComboBox<ComboBoxListData>(searchActions, true);

        ReplenishItemsView = new CollectionView()
        {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            SelectionMode = SelectionMode.Single
        };

        // Selecting a row opens a popup for editing its request count.
        ReplenishItemsView.SelectionChanged += ReplenishItemsView_SelectionChanged;

        // Each row is a three-column grid: the image in a 100-wide column spanning rows 0 and 1,
        // SKU, description and in-stock text in column 1, and the request caption, count and
        // at-warehouse text in column 2.
        ReplenishItemsView.ItemTemplate = new DataTemplate(() =>
        {
            var skuLabel = new Label();
            skuLabel.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
            skuLabel.SetAppThemeColor(Microsoft.Maui.Controls.Label.TextColorProperty, Microsoft.Maui.Graphics.Colors.Black,
                Microsoft.Maui.Graphics.Colors.White);
            // Bindings use property names as strings, so they must match the properties of
            // OfflineTransferOrderRequestItems or the labels stay blank.
            skuLabel.SetBinding(Microsoft.Maui.Controls.Label.TextProperty, "sku");

            var descLabel = new Label()
            {
                MaxLines = 2, LineBreakMode = LineBreakMode.TailTruncation
            };
            descLabel.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
            descLabel.SetAppThemeColor(Microsoft.Maui.Controls.Label.TextColorProperty, Microsoft.Maui.Graphics.Colors.Black,
                Microsoft.Maui.Graphics.Colors.White);
            descLabel.SetBinding(Microsoft.Maui.Controls.Label.TextProperty, "description");

            var inStockLabel = new Label() {HorizontalOptions = LayoutOptions.Start};
            inStockLabel.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
            inStockLabel.SetAppThemeColor(Microsoft.Maui.Controls.Label.TextColorProperty, Microsoft.Maui.Graphics.Colors.Black,
                Microsoft.Maui.Graphics.Colors.White);
            inStockLabel.SetBinding(Microsoft.Maui.Controls.Label.TextProperty, "inStockString");

            var atWarehouseLabel = new Label() {HorizontalOptions = LayoutOptions.Center};
            atWarehouseLabel.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
            atWarehouseLabel.SetAppThemeColor(Microsoft.Maui.Controls.Label.TextColorProperty, Microsoft.Maui.Graphics.Colors.Black,
                Microsoft.Maui.Graphics.Colors.White);
            atWarehouseLabel.SetBinding(Microsoft.Maui.Controls.Label.TextProperty, "atWarehouseString");

            // A fixed caption rather than a binding, so every row shows the same text.
            var requestLabel = new Label() {HorizontalOptions = LayoutOptions.Center, Text = mRequest};
            requestLabel.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
            requestLabel.SetAppThemeColor(Microsoft.Maui.Controls.Label.TextColorProperty, Microsoft.Maui.Graphics.Colors.Black,
                Microsoft.Maui.Graphics.Colors.White);

            var requestCountLabel = new Label() {HorizontalOptions = LayoutOptions.Center};
            requestCountLabel.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
            requestCountLabel.SetAppThemeColor(Microsoft.Maui.Controls.Label.TextColorProperty, Microsoft.Maui.Graphics.Colors.Black,
                Microsoft.Maui.Graphics.Colors.White);
            requestCountLabel.SetBinding(Microsoft.Maui.Controls.Label.TextProperty, "requestCount");


            var iMasterImage = new Microsoft.Maui.Controls.Image()
            {
                MinimumHeightRequest = 65,
                MinimumWidthRequest = 65,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            iMasterImage.SetBinding(Microsoft.Maui.Controls.Image.SourceProperty, "itemImageSource");
            var iMasterImageStackLayout = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Children = {iMasterImage}
            };
            var iMasterTableLayout = new Grid()
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition() {Width = new GridLength(100)},
                    new ColumnDefinition() {Width = new GridLength(1.0, GridUnitType.Star)},
                    new ColumnDefinition() {Width = new GridLength(1.0, GridUnitType.Star)}
                },
                RowDefinitions =
                {
                    new RowDefinition(), new RowDefinition(), new RowDefinition(),
                },
                Padding = 5,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill
            };
            iMasterTableLayout.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
            iMasterTableLayout.AddWithSpan(iMasterImageStackLayout, row: 0, column: 0, rowSpan: 2);
            iMasterTableLayout.Add(skuLabel, column: 1, row: 0);
            iMasterTableLayout.Add(requestLabel, column: 2, row: 0);
            iMasterTableLayout.Add(descLabel, column: 1, row: 1);
            iMasterTableLayout.Add(requestCountLabel, column: 2, row: 1);
            iMasterTableLayout.Add(inStockLabel, column: 1, row: 2);
            iMasterTableLayout.Add(atWarehouseLabel, column: 2, row: 2);
            // The inner grid uses the page background and the outer stack the cell background, so
            // this 5-unit bottom margin shows as a strip separating rows.
            iMasterTableLayout.Margin = new Thickness(0, 0, 0, 5);

            var iMasterStackLayout = new StackLayout()
            {
                HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.Fill
            };

            iMasterStackLayout.Add(iMasterTableLayout);
            iMasterStackLayout.SetAppThemeColor(BackgroundColorProperty, ZenColor.GridCellBackground, ZenColor.GridCellBackgroundDark);
            return iMasterStackLayout;
        });

        // The Loaded handler and search handlers also assign ItemsSource directly.
        ReplenishItemsView.SetBinding(ItemsView.ItemsSourceProperty, "TransferRequestItems");

        // Its text becomes the request or receive notes on save and is prefilled in edit mode.
        notes = new Editor() {Placeholder = ZenStrings.NotesWithColon};
        notes.SetAppThemeColor(Microsoft.Maui.Controls.Entry.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
        notes.SetAppThemeColor(BackgroundColorProperty, ZenColor.EntryBackground, ZenColor.EntryBackgroundDark);

        pageSaveButton = new EnhancedButton()
        {
            HorizontalOptions = LayoutOptions.Fill,
            Text = mSubmit,
            BackgroundColor = ZenColor.SaveButtonBackground,
            TextColor = Microsoft.Maui.Graphics.Colors.White,
        };
        pageSaveButton.Clicked += PageSaveButton_Clicked;

        pageCancelButton = new EnhancedButton()
        {
            HorizontalOptions = LayoutOptions.Fill,
            Text = mCancel,
            BackgroundColor = ZenColor.CancelButtonBackground
        };
        pageCancelButton.Clicked += async (s, e) =>
        {
            // Also blocked after Submit was tapped, so Cancel cannot pop a second page.
            if (pageButtonTapped)
                return;

            pageButtonTapped = true;
            await Navigation.PopAsync();
        };

        var saveCancelStack = new Grid()
        {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.End,
            ColumnSpacing = 10
        };

        saveCancelStack.Add(pageCancelButton, 0, 0);
        saveCancelStack.Add(pageSaveButton, 1, 0);
        // Rows: combo box sized to content, list taking the remaining height, 75 for notes and 50
        // for the buttons.
        var mainGrid = new Grid
        {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            RowDefinitions =
            {
                new RowDefinition() {Height = new GridLength(1.0, GridUnitType.Auto)},
                new RowDefinition() {Height = new GridLength(1.0, GridUnitType.Star)},
                new RowDefinition() {Height = new GridLength(75)},
                new RowDefinition() {Height = new GridLength(50)},
            },

            RowSpacing = 10,
            Padding = 10,
        };

        mainGrid.Add(comboBox, column: 0, row: 0);
        mainGrid.Add(ReplenishItemsView, column: 0, row: 1);
        mainGrid.Add(notes, column: 0, row: 2);
        mainGrid.Add(saveCancelStack, column: 0, row: 3);
        // Spans all four rows so the spinner sits over the whole page.
        mainGrid.AddWithSpan(activityIndicator, row: 0, column: 0, rowSpan: 4);
        Content = mainGrid;

        // Data loads after the content is laid out, so the page appears first with the spinner
        // running.
        Content.Loaded += async (s, e) =>
        {
            ZenObservableCollection<ComboBoxListData> comboBoxItemMasters = null;
            comboBoxItemMasters = ItemMasterDataAccess.GetItemMastersForComboBox(false);
            comboBox.ListItems = comboBoxItemMasters;
            comboBox.SetFinalData();
            
            // Loaded before the mode branch because GetItems looks rows up in this list.
            itemMasterWhs = ItemMasterWarehouseDataAccess.GetItemMasterWhByWarehouseId(App.LoggedInUser.whid, warehouseId);
            
            // New auto-replenish request: under-par items. Edit: the existing rows. Otherwise the
            // list starts empty.
            if (autoReplenish && toReceive == null && toRequest == null)
            {
                await GetItemsUnderPar();
                activityIndicator.IsRunning = false;
            }
            else if (toReceive != null || toRequest != null)
            {
                // A receive's notes take priority over a request's when both are present.
                notes.Text = toReceive != null ? toReceive.Notes : toRequest.notes;
                await GetItems();
                activityIndicator.IsRunning = false;
            }
            else
            {
                activityIndicator.IsRunning = false;
            }

            // Clearing selection raises SelectionChanged with no items, which the handler ignores,
            // so no popup opens.
            ReplenishItemsView.SelectedItem = null;

            // GetItems and GetItemsUnderPar have already added to TransferRequestItems, so it is
            // cleared before the refill; with 3 under-par items it ends with 3, not 6.
            TransferRequestItems.Clear();
            TransferRequestItems.AddRange(toRequestItems);
            ReplenishItemsView.ItemsSource = TransferRequestItems;
        };
    }

    /// <summary>
    /// Caches localized captions; the error and title strings insert configurable concept terms
    /// through string.Format, with the body using the lower-case form.
    /// </summary>
    public void InitLexicon()
    {
        mFailedToScan = ZenStrings.FailedToScan;
        mOk = ZenStrings.Ok;
        mPermissionDenied = ZenStrings.PermissionDeniedHeader;
        mDenied = ZenStrings.CameraPermissionBody;
        mSubmit = ZenStrings.Submit;
        mCancel = ZenStrings.Cancel;
        mSave = ZenStrings.Save;
        mTransferOrderRequestErrorHeader = string.Format(ZenStrings.TransferOrderRequestErrorHeader,
            Lexicon.GetConcept("TRANSFERORDER"));
        mTransferOrderRequestErrorBody = string.Format(ZenStrings.TransferOrderRequestErrorBody,
            Lexicon.GetConcept("TRANSFERORDER").ToLower());
        mWarehouseTransferOrder = string.Format(ZenStrings.RequestWarehouseTransfer,
            Lexicon.GetConcept("WAREHOUSETRANSFER"));
        mAdjustExpectedValueForSku = ZenStrings.AdjustExpectedValueForSku;
        mRequest = ZenStrings.Request;
    }

    /// <summary>
    /// Runs as an async void event handler, so exceptions not caught below are not returned to any
    /// caller.
    /// </summary>
    private async void PageSaveButton_Clicked(object sender, EventArgs e)
    {
        if (pageButtonTapped)
            return;

        // The spinner is shown before the tap flag is set; later taps return at the guard above.
        await MainThread.InvokeOnMainThreadAsync(() => { activityIndicator.IsRunning = true; });
        pageButtonTapped = true;

        var isEdit = toRequest != null || toReceive != null;
        var itemsToSend = new List<TransferOrderRequestItem>();
        
        if (!isEdit)
        {
            // New requests drop rows left at zero; with counts 5, 0 and 2 only two rows are sent.
            // It runs on the main thread because the list is displayed.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                toRequestItems.RemoveAll(i => i.requestCount == 0);
            });

            // Origin is the warehouse passed to the page, destination is the logged-in user's
            // warehouse.
            var originWarehouse = WarehouseDataAccess.GetWarehouse(warehouseId);
            var destinationWarehouse = WarehouseDataAccess.GetWarehouse(App.LoggedInUser.whid);
            var toReq = new TransferOrderRequest()
            {
                originWarehouseId = originWarehouse.whid,
                originWarehouseName = originWarehouse.whname,
                destinationWarehouseId = destinationWarehouse.whid,
                destinationWarehouseName = destinationWarehouse.whname,
                requiredBy = requiredBy,
                offlineItems = toRequestItems.ToList(),
                notes = notes.Text.StringContainsText() ? notes.Text : string.Empty
            };

            // With no rows left nothing is created, yet the page still closes below.
            if (toReq.offlineItems is {Count: > 0})
            {
                RestManager.CreateTransferOrderRequest(toReq);
            }
        }
        else if (toReceive != null)
        {
            // Receive edit: each row becomes an item carrying the edited count.
            foreach (var item in toRequestItems)
            {
                var toRequestItem = new TransferOrderRequestItem(){itemId = item.imasterid, sku = item.sku, quantity = item.requestCount};
                // Rows loaded from the receive keep their transfer order item id; rows added on
                // this page have 0 and leave id at its default.
                if (item.transferOrderItemId != 0)
                {
                    toRequestItem.id = item.transferOrderItemId;
                }
                itemsToSend.Add(toRequestItem);
            }

            // The offline receive is looked up again by its offline id and the last company id; if
            // it is not found, nothing is sent.
            var offlineReceive = TransferOrderReceiveDataAccess.GetOfflineTransferOrderReceive(0,
                App.Settings.lastcompanyid, toReceive.OfflineTransferOrderReceiveId);
            if (offlineReceive != null)
            {
                offlineReceive.Notes = notes.Text.StringContainsText() ? notes.Text : string.Empty;
                offlineReceive.RequiredBy = requiredBy;
                // Both the built item list and a copy of the working rows are passed on.
                RestManager.EditTransferOrderRequest(offlineReceive, itemsToSend, toRequestItems.ToList());
            }
        }
        else
        {
            // Request edit: items also carry the stock, origin available quantity and par level
            // shown on the rows.
            foreach (var item in toRequestItems)
            {
                itemsToSend.Add(new TransferOrderRequestItem()
                {
                    itemId = item.imasterid,
                    sku = item.sku,
                    quantity = item.requestCount,
                    instock = item.stock,
                    originwarehousestock = item.stockAtRequestedWarehouse,
                    parlevel = item.parLevel,
                });
            }

            var toRequestRequest = new TransferOrderRequest()
            {
                requiredBy = requiredBy
            };
        
            toRequestRequest.TransferOrderId = "--";
            toRequestRequest.originWarehouseId = toRequest.OriginWarehouse.WarehouseId;
            toRequestRequest.originWarehouseName = toRequest.OriginWarehouse.WarehouseName;
            toRequestRequest.destinationWarehouseId = toRequest.DestinationWarehouse.WarehouseId;
            toRequestRequest.destinationWarehouseName = toRequest.DestinationWarehouse.WarehouseName;
            toRequestRequest.items = itemsToSend;
            toRequestRequest.notes = notes.Text.StringContainsText() ? notes.Text : string.Empty;

            // The old offline request is deleted by its offline id and the rebuilt one saved; an
            // exception from either is reported and the page still closes.
            try
            {
                TransferOrderRequestDataAccess.DeleteTransferOrderRequestById(toRequest.OfflineRequestId);
                TransferOrderRequestDataAccess.SaveTransferOrderRequest(toRequestRequest);
            }
            catch (System.Exception ex)
            {
                await App.ReportException(ex, "Failed to delete and save TORequest");
            }
        }

        // Runs after every branch, including the new-request branch that created nothing.
        OfflineManager.SaveTransferOrderReceivesOffline();
       
         // Hides the spinner and pops through the application's main page navigation, which the
         // null checks skip when either is missing.
         await MainThread.InvokeOnMainThreadAsync(() =>
         {
             activityIndicator.IsRunning = false;
             Microsoft.Maui.Controls.Application.Current?.MainPage?.Navigation.PopAsync();
         });
       
    }

    /// <summary>
    /// Opens a modal popup to change the tapped row's request count.
    /// </summary>
    private async void ReplenishItemsView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // An empty selection comes from resetting SelectedItem to null, so those resets do not
        // reopen the popup.
        if (e.CurrentSelection.Count == 0)
            return;

        var item = (OfflineTransferOrderRequestItems)e.CurrentSelection[0];

        // Shared by both popup buttons, so only the first valid tap closes the popup.
        bool buttonPressed = false;
        
        var lbl = new Label()
        {
            Text = String.Format(mAdjustExpectedValueForSku, item.sku), FontSize = 20, HorizontalOptions = LayoutOptions.Center
        };
        lbl.SetAppThemeColor(Microsoft.Maui.Controls.Label.TextColorProperty, Microsoft.Maui.Graphics.Colors.Black, Microsoft.Maui.Graphics.Colors.White);
        var itemPicker = new ItemPicker(false, false);

        // Entries above 1,000,000 are limited by the picker.
        itemPicker.PickerEntry.Max = 1000000;
        itemPicker.PickerEntry.Text = item.requestCount.ToString();


        EnhancedButton cancelButton = new()
        {
            BackgroundColor = ZenColor.CancelButtonBackground,
            Text = mCancel,
            TextColor = Microsoft.Maui.Graphics.Colors.Black,
            HorizontalOptions = LayoutOptions.Fill
        };
        cancelButton.Clicked += async (s, requestCancelEvent) =>
        {
            if (buttonPressed)
                return;

            buttonPressed = true;
            await Navigation.PopModalAsync();
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Clearing selection after close lets the same row be tapped again;
                // single-selection mode raises no change when the already selected item is picked.
                ReplenishItemsView.SelectedItem = null;
            });
        };
        EnhancedButton saveButton = new()
        {
            BackgroundColor = ZenColor.SaveButtonBackground,
            Text = mSave,
            TextColor = Microsoft.Maui.Graphics.Colors.White,
            HorizontalOptions = LayoutOptions.Fill,
        };
        saveButton.Clicked += async (s, requestSaveEvent) =>
        {
            if (buttonPressed)
                return;

            // Non-numeric text such as "abc" returns without setting buttonPressed, so the popup
            // stays open for another try.
            if (!double.TryParse(itemPicker.PickerEntry.Text, out double requestCount))
                return;

            buttonPressed = true;
            // The row object is edited in place; both collections and any filtered list hold the
            // same object.
            item.requestCount = requestCount;
            await Navigation.PopModalAsync();
            MainThread.BeginInvokeOnMainThread(() =>
            {
                ReplenishItemsView.SelectedItem = null;
            });
        };

        var buttonStackLayout = new HorizontalStackLayout()
        {
            Children = {cancelButton, saveButton},
            HorizontalOptions = LayoutOptions.Fill,
        };

        var stackLayout = new VerticalStackLayout
        {
            Children = {lbl, itemPicker, buttonStackLayout},
            HorizontalOptions = LayoutOptions.Center
        };
        var popup = new PopupElement(stackLayout, true, true);
        await Navigation.PushModalAsync(popup);
    }

    /// <summary>
    /// Serves both text changes and loss of focus: while focused it filters the drop-down; once
    /// unfocused it resolves the text to one item and shows or adds its row.
    /// </summary>
    private async void ItemMasterComboBox_TextChanged(object sender, EventArgs e)
    {
        var bar = (ZenSearchEntry)sender;
        // The drop-down is only visible while the search box has focus.
        if (bar.IsFocused is true)
            comboBox.DropDown.IsVisible = true;
        else
            comboBox.DropDown.IsVisible = false;
        // Debounce: each call cancels the pending delay of the previous one, so when "abc" is
        // typed quickly only the last of the three calls gets past the 300 ms wait.
        _textChangedCTS?.Cancel();
        _textChangedCTS = new CancellationTokenSource();
        var token = _textChangedCTS.Token;
        try
        {
            await Task.Delay(300, token);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        // The text change caused by picking a drop-down item is skipped once here.
        if (comboBoxItemSelected == true)
        {
            comboBoxItemSelected = false;
            return;
        }

        // Blank text restores the full drop-down list and shows the whole working list again.
        if (string.IsNullOrWhiteSpace(bar.Text))
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                comboBox.ListItems = comboBox.AllData;
                ReplenishItemsView.ItemsSource = toRequestItems;
            });
            return;
        }
        else if (bar.Text.StartsWith("IM+"))
        {
            // Text after the "IM+" prefix is parsed as an item master id: "IM+42" gives "42", and
            // the item's SKU replaces the text.
            string id = bar.Text.Substring(3, bar.Text.Length - 3);
            try
            {
                var item = ItemMasterDataAccess.GetItemMasterById(Convert.ToInt32(id));
                bar.Text = item.imastersku;
            }
            catch (Exception)
            {
                // A non-numeric id or a failed lookup ends up here; either way the method returns
                // without changing the list.
                if (bar.IsFocused == false)
                    return;
            }
        }
        else
        {
            // Matching is done on the lower-cased text.
            string textToLower = bar.Text.ToLower();
            if (bar.IsFocused == true)
            {
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    comboBox.ListItems = ItemMasterDataAccess.GetFilteredItems(textToLower);
                });
            }
            else
            {
                // Unfocused text is resolved to one item; when nothing matches, the list is left
                // as it is.
                var result = ItemMasterDataAccess.GetItemByFilter(textToLower, true);
                if (result != null)
                {
                    var filteredInvItems = new List<OfflineTransferOrderRequestItems>();
                    var invItem = toRequestItems.Find(im => im.imasterid == result.imasterid);
                    // A row already in the working list is shown alone instead of being added
                    // twice.
                    if (invItem != null)
                    {
                        filteredInvItems.Add(invItem);
                        await MainThread.InvokeOnMainThreadAsync(() => { ReplenishItemsView.ItemsSource = filteredInvItems; });
                    }
                    else
                    {
                        // Stock comes from the user's warehouse inventory, while available
                        // quantity and par level come from itemMasterWhs, falling back to 0 when
                        // the item has no record.
                        double warehouseStock = InventoryDataAccess.GetInventoryFromWarehouse(App.LoggedInUser.whid, result.imasterid);
                        double iMasterStock = InventoryDataAccess.GetInventoryFromWarehouse(warehouseId, result.imasterid);
                        var imw = itemMasterWhs.Find(imwh => imwh.imasterid == result.imasterid);
                        double iParLevel = imw != null ? imw.parlevel : 0;
                        int availableqty = imw != null ? imw.availableqty : 0;
                        //Add the new OfflineTransferOrderRequestItem
                        toRequestItems.Insert(0, new OfflineTransferOrderRequestItems()
                        {
                            imasterid = result.imasterid,
                            description = result.imasterdesc,
                            sku = result.imastersku,
                            parLevel = iParLevel,
                            stock = warehouseStock,
                            stockAtRequestedWarehouse = availableqty,
                            iMasterImage = result.imasterimage
                        });

                        // After the insert the full working list is shown, with the new row at the
                        // top.
                        await MainThread.InvokeOnMainThreadAsync(() => { ReplenishItemsView.ItemsSource = toRequestItems; });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Re-adds items missing from the drop-down at ordinal RowText order, assuming the list is
    /// already sorted that way.
    /// </summary>
    private void AddBack_ItemMasters(IEnumerable<ComboBoxListData> filteredData)
    {
        foreach (ComboBoxListData item in filteredData)
        {
            if (!comboBox.ListItems.Contains(item))
            {
                // Finds the first entry that sorts after the new one; with "A", "C" and a new "B"
                // that is "C" at index 1.
                int insertIndex = comboBox.ListItems.IndexOf(comboBox.ListItems.Find(x =>
                    string.Compare(x.RowText, item.RowText, StringComparison.Ordinal) > 0));
                // The item is appended and then moved to that index, giving "A", "B", "C"; when
                // nothing sorts after it the index is negative and it stays at the end.
                comboBox.ListItems.Add(item);
                int newCbItemsIndex = comboBox.ListItems.IndexOf(item);
                if (insertIndex >= 0)
                {
                    comboBox.ListItems.Move(newCbItemsIndex, insertIndex);
                }
            }
        }
    }

    private async void ItemMasterComboBox_GainedFocus(object sender, EventArgs e)
    {
        // Clearing the drop-down selection lets the same item be picked again and raise
        // ItemSelected.
        if (comboBox.DropDown.SelectedItem != null)
        {
            comboBox.DropDown.SelectedItem = null;
        }

        var searchbar = (ZenSearchEntry)sender;
        // Any null, empty or whitespace text shows the whole working list and moves focus back to
        // the search bar.
        if (searchbar.Text == string.Empty || string.IsNullOrEmpty(searchbar.Text) ||
            string.IsNullOrWhiteSpace(searchbar.Text))
        {
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                ReplenishItemsView.ItemsSource = toRequestItems;
                comboBox.Unfocus();
                comboBox.DropDown.Unfocus();
                comboBox.SearchBar.Focus();
            });
        }
    }

    /// <summary>
    /// Adds the picked drop-down item to the working list, or shows its existing row alone.
    /// </summary>
    private async void ItemMasterComboBox_ItemSelected(object sender, EventArgs e)
    {
        // Set first so that the debounced text-changed pass triggered by the selection returns
        // early.
        comboBoxItemSelected = true;
        try
        {
            // A null selection makes the Id access below throw; the catch swallows it and the
            // selection is still cleared at the end.
            var selectedListData = (ComboBoxListData) comboBox.DropDown.SelectedItem;
            var itemMaster = ItemMasterDataAccess.GetItemMasterById(selectedListData.Id);
            var filteredInvItems = new List<OfflineTransferOrderRequestItems>();
            var invItem = toRequestItems.Find(im => im.imasterid == itemMaster.imasterid);
            if (invItem != null)
            {
                filteredInvItems.Insert(0, invItem);
                await MainThread.InvokeOnMainThreadAsync(() => { ReplenishItemsView.ItemsSource = filteredInvItems; });
            }
            else
            {
                var imw = itemMasterWhs.Find(imwh => imwh.imasterid == itemMaster.imasterid);
                double iParLevel = imw != null ? imw.parlevel : 0;
                int availableqty = imw != null ? imw.availableqty : 0;
                // Unlike the typed-search path, stock here is the in-stock quantity from
                // itemMasterWhs, or 0 without a record.
                int instock = imw != null ? imw.instock : 0;
                //Add the new OfflineTransferOrderRequestItem
                OfflineTransferOrderRequestItems newItem = new OfflineTransferOrderRequestItems()
                {
                    imasterid = itemMaster.imasterid,
                    description = itemMaster.imasterdesc,
                    sku = itemMaster.imastersku,
                    parLevel = iParLevel,
                    stock = instock,
                    stockAtRequestedWarehouse = availableqty,
                    iMasterImage = itemMaster.imasterimage
                };


                // Inserted on the main thread at index 0 so the new row appears at the top.
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    toRequestItems.Insert(0, newItem);
                    ReplenishItemsView.ItemsSource = toRequestItems;
                });
            }

            await MainThread.InvokeOnMainThreadAsync(() => { comboBox.Unfocus(); });
        }
        catch (Exception)
        {
        }

        await MainThread.InvokeOnMainThreadAsync(() => { comboBox.DropDown.SelectedItem = null; });
    }

    /// <summary>
    /// Loads under-par items for the user's warehouse against the origin warehouse into both
    /// collections; the Loaded handler later rebuilds TransferRequestItems from the working list.
    /// </summary>
    private async Task GetItemsUnderPar()
    {
        List<OfflineTransferOrderRequestItems> itemsUnderPar = ItemMasterWarehouseDataAccess.GetUnderParItems(App.LoggedInUser.whid, warehouseId);
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            toRequestItems.AddRange(itemsUnderPar);
            TransferRequestItems.AddRange(itemsUnderPar);
        });
    }

    /// <summary>
    /// Builds the rows for edit mode, from the receive's items when a receive is present and
    /// otherwise from the stored offline request.
    /// </summary>
    private async Task GetItems()
    {
        if (toReceive != null)
        {
            foreach (var item in toReceive.Items)
            {
                var itemMaster = ItemMasterDataAccess.GetItemMasterById(item.ItemId);
                // Stock and par level come from itemMasterWhs, or 0 when the item has no record
                // there.
                var imw = itemMasterWhs.Find(im => im.imasterid == item.ItemId);
                int iMasterInStock = imw != null ? imw.instock : 0;
                int availableqty = imw != null ? imw.availableqty : 0;
                OfflineTransferOrderRequestItems requestItem = new()
                {
                    imasterid = item.ItemId,
                    sku = itemMaster.imastersku,
                    description = itemMaster.imasterdesc,
                    requestCount = item.Quantity,
                    stockAtRequestedWarehouse = availableqty,
                    iMasterImage = itemMaster.imasterimage,
                    transferOrderItemId = item.TransferOrderItemId,
                    offlineTransferOrderRequestItemId = item.offlineTransferOrderItemId
                };
                if (imw != null)
                {
                    requestItem.stock = iMasterInStock;
                    requestItem.parLevel = imw.parlevel;
                }
                else
                {
                    requestItem.stock = iMasterInStock;
                    var parLevelIMW = itemMasterWhs.Find(imwh => imwh.imasterid == item.ItemId);
                    if (parLevelIMW != null)
                    {
                        requestItem.parLevel = parLevelIMW.parlevel;
                    }
                    else
                    {
                        requestItem.parLevel = 0;
                    }
                }
                // Each row is added to both collections on the main thread because they are
                // displayed.
                await MainThread.InvokeOnMainThreadAsync(() =>
                {
                    toRequestItems.Add(requestItem);
                    TransferRequestItems.Add(requestItem);
                });
            }
        }
        else
        {
            // Request edit: rows come from offline storage by the request's offline id.
            List<OfflineTransferOrderRequestItems> requestItems = TransferOrderRequestDataAccess.GetOfflineTransferOrderRequestItems(toRequest.OfflineRequestId);

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                foreach (var requestItem in requestItems)
                {
                    var itemMaster = ItemMasterDataAccess.GetItemMasterById(requestItem.imasterid);
//                INVENTORY AVAILABLE AT WAREHOUSE
                    var imw = itemMasterWhs.Find(im => im.imasterid == requestItem.imasterid);
                    // Available quantity is refreshed from itemMasterWhs when a record exists;
                    // otherwise the stored value is kept.
                    requestItem.stockAtRequestedWarehouse = imw != null ? imw.availableqty : requestItem.stockAtRequestedWarehouse;

                   // Image and description are refreshed from the item master rather than taken
                   // from the stored row.
                   requestItem.iMasterImage = itemMaster.imasterimage;
                    requestItem.description = itemMaster.imasterdesc;
                    toRequestItems.Add(requestItem);
                    TransferRequestItems.Add(requestItem);
                }
            });
        }
    }
}
