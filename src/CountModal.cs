/*
 * Modal page for entering a cycle count for one item at one location: found and damaged
 * quantities, and for unexpected items also the item itself, its lot or serial number and its
 * expiry date. The constructor snapshots the passed record's values and builds the controls
 * through the setup methods. The Loaded event then calls AddChildrenSafely, which places the
 * controls into grids and sets the page Content on its first successful run. For unexpected items,
 * a debounced item search rewrites the record's identity fields and runs AddChildrenSafely again
 * to rebuild the labels and steppers. Submit validates the input, writes the counts back and, for
 * unexpected items, adds the record to the shared list before popping the modal; Cancel restores
 * the snapshot and pops.
 */
using System.ComponentModel;
using Core.Data;
using Core.Elements;
using Core.Helpers;
using Core.Lang;
using Core.Rest;
using Core.Views;
using Core.Views.Elements;
using Core.Views.Elements.DataLists.Cells;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Layouts;
using ZXing.Net.Maui;
using ZenColor = Core.ZenColor;
using BoxView = Microsoft.Maui.Controls.BoxView;

namespace Core;

internal class CountModal : ContentPage, INotifyPropertyChanged
{
    /// <summary>
    /// Hides the inherited event. Because the class lists INotifyPropertyChanged again,
    /// interface-based listeners subscribe to this event rather than the base one, including the
    /// bindings set up with BindingContext = this.
    /// </summary>
    public new event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Raises only this class's event. The names passed in must match the binding paths used in the
    /// setup methods, such as "ExpectedLotOrSerial" or "SaveBtnEnabled", or the bound controls will
    /// not update.
    /// </summary>
    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Returns the existing status when it is already Granted. Otherwise it prompts and returns
    /// whatever the prompt yields, which may still be a refusal.
    /// </summary>
    public async Task<PermissionStatus> CameraPermissionAtRuntime()
    {
        var status = await Permissions.CheckStatusAsync<Permissions.Camera>();

        if (status != PermissionStatus.Granted) status = await Permissions.RequestAsync<Permissions.Camera>();

        return status;
    }

    #region Fields

    private Grid detailContent;
    private Grid editorContent;
    private Grid SAYTGrid;
    private Grid lotOrSerialGrid;
    private Grid dateGrid;
    private Grid locationLabelGrid;

    /// <summary>
    /// Input for a new lot or serial number. Its enabled state is driven by the LotOrSerialStr
    /// setter, so it must exist before that property is first assigned.
    /// </summary>
    private ZenSearchBar lotOrSerialEntry;
    private Label skuLabel;
    private Label expectedLabel;
    private Label foundLabel;
    private Label damagedLabel;
    private Label lotLabel;
    private Label expiryLabel;
    private Label editorLabel;
    private Label header;
    private Label locationLabel;

    private EnhancedButton saveBtn;
    private EnhancedButton cancelBtn;

    private Editor noteEditor;

    /// <summary>
    /// Localized label texts, filled by InitLexicon before LabelSetup reads them.
    /// </summary>
    private string mDamaged;
    private string mSku;
    private string mFound;
    private string mNotes;
    private string mOk;
    private string mFailedToScan;
    private string lotOrSerialStr;
    private string mEnterCount;

    /// <summary>
    /// Set once in the constructor from the caller's flags. Either one switches the page into
    /// unexpected-item mode, with the item search, the tracking fields and a validated save.
    /// </summary>
    private bool unexpectedFromSearch;
    private bool saytVisibility;
    private bool unexpectedFromButton;

    /// <summary>
    /// Shared list that SaveBtn_Pressed appends to, only in unexpected-item mode.
    /// </summary>
    private CycleItemListLoadable ccItemsLoadable;
    private List<Core.Data.ItemMaster> comboBoxItemMasterData;
    private List<ComboBoxListData> comboData;
    private ImprovedComboBox<ComboBoxListData> itemSearchBar;
    private PermissionStatus camAccess;

    #endregion

    #region Properties

    /// <summary>
    /// Item master record for the counted item. Its perishable, serialized and tracklot flags
    /// decide which fields show and which are required. Assign it through DataItemMaster to keep
    /// SaveBtnEnabled in step.
    /// </summary>
    private Core.Data.ItemMaster itemMaster;

    public Core.Data.ItemMaster DataItemMaster
    {
        get => itemMaster;

        set
        {
            itemMaster = value;
            // The Submit button's IsEnabled is bound to SaveBtnEnabled, so its enabled state
            // tracks whether a record was found.
            SaveBtnEnabled = itemMaster != null;
            OnPropertyChanged("DataItemMaster");
        }
    }

    /// <summary>
    /// Count record whose fields the modal writes, and which Cancel restores from the old*
    /// snapshot.
    /// </summary>
    private Core.Rest.ItemMaster ccItemMaster;

    //Format and store the label text
    private string expiryString = "";

    public string ExpectedLotOrSerial
    {
        get => expectedLotOrSerialString;

        set
        {
            // Looks the record up again by ccItemMaster.IMasterId on every assignment, so the
            // prefix follows whichever item is currently selected. ccItemMaster must be set before
            // this setter runs.
            var itemMaster = ItemMasterDataAccess.GetItemMasterById(ItemMaster.IMasterId);
            // Lot tracking is tested before serialization. Example: tracklot 1 and value L7 give
            // the lot field name, a colon and L7; an empty value still yields the name and the
            // colon.
            if (itemMaster.tracklot == 1)
            {
                expectedLotOrSerialString = $"{Lexicon.GetField("ITEMMASTER", "IMFLOTNO", true)}: {value}";
            }
            else if (itemMaster.serialized == 1)
            {
                expectedLotOrSerialString = $"{Lexicon.GetField("ITEMMASTER", "IMFSERIALNO", true)}: {value}";
            }
            else
            {
                // Untracked items show nothing, whatever value was passed.
                expectedLotOrSerialString = "";
            }

            OnPropertyChanged("ExpectedLotOrSerial");
        }
    }

    private string expectedLotOrSerialString = "";

    public string ExpiryString
    {
        get => expiryString;

        set
        {
            // Only non-blank text gets the perish-date prefix. Empty or null input is stored
            // unchanged, which blanks the bound expiry label.
            expiryString = StringHelper.StringContainsText(value)
                ? $"{Lexicon.GetField("ITEMMASTER", "IMFPERISHDATE", true)}: {value}"
                : value;
            OnPropertyChanged("ExpiryString");
        }
    }

    public string LotOrSerialStr
    {
        get => lotOrSerialStr;

        set
        {
            lotOrSerialStr = value;
            // The value counts as empty when it is exactly the field name, a colon and a space. In
            // that case the entry is open for input and the remove icon is hidden; any captured
            // number locks the entry and shows the icon. The value must not be null, and
            // lotOrSerialEntry must already exist.
            if (lotOrSerialStr.Equals($"{Lexicon.GetField("ITEMMASTER", "IMFLOTNO", true)}: ") ||
                lotOrSerialStr.Equals($"{Lexicon.GetField("ITEMMASTER", "IMFSERIALNO", true)}: "))
            {
                lotOrSerialEntry.IsEnabled = true;
                removeLotOrSerial.IsVisible = false;
            }
            else
            {
                lotOrSerialEntry.IsEnabled = false;
                removeLotOrSerial.IsVisible = true;
            }

            OnPropertyChanged("LotOrSerialStr");
        }
    }

    private Image barcode;
    private Image ItemImage;
    private DatePicker datePicker;

    private string mLotOrSerialPlaceholder = "";

    /// <summary>
    /// Location loaded in LabelSetup from locationId; its ilname is shown beside the location icon.
    /// </summary>
    private InvLocation selectedLocation;

    /// <summary>
    /// Location id given to the constructor, used only to load Location.
    /// </summary>
    private int locationId;

    public InvLocation Location
    {
        get => selectedLocation;

        set
        {
            selectedLocation = value;
            OnPropertyChanged("Location");
        }
    }

    public bool SAYTVisibility
    {
        get => saytVisibility;
        set
        {
            saytVisibility = value;
            // A true value gives row 1 of SAYTGrid a fixed height of 110; false lets that row take
            // the remaining space.
            SAYTGrid.RowDefinitions[1].Height =
                value ? new GridLength(110) : new GridLength(1, GridUnitType.Star);
            OnPropertyChanged("SAYTVisibility");
        }
    }

    public List<InvLocation> SaytLocs
    {
        get => saytLocs;
        set
        {
            saytLocs = value;
            OnPropertyChanged("SaytLocs");
        }
    }

    private List<InvLocation> saytLocs;

    public Core.Rest.ItemMaster ItemMaster => ccItemMaster;

    /// <summary>
    /// Builds a fresh Command on each read. LotOrSerialSetup reads it once, for the tap gesture on
    /// the remove icon.
    /// </summary>
    public Command RemoveLotOrSerial
    {
        get
        {
            return new Command(() =>
            {
                lotOrSerialEntry.IsEnabled = true;
                // Resetting to the empty form makes the LotOrSerialStr setter reopen the entry and
                // hide the icon.
                LotOrSerialStr =
                    $"{Lexicon.GetField("ITEMMASTER", itemMaster.serialized == 1 ? "IMFSERIALNO" : "IMFLOTNO", true)}: ";
                lotOrSerialEntry.Entry.Text = string.Empty;
                // Passing an empty value leaves only the field name and colon, or nothing for
                // untracked items.
                ExpectedLotOrSerial = string.Empty;
                // Only the number matching the item's tracking type is cleared; the other one
                // stays as it was.
                if (itemMaster.serialized == 1)
                {
                    ccItemMaster.Serial = "";
                }
                else
                {
                    ccItemMaster.LotNumber = "";
                }
            });
        }
    }

    /// <summary>
    /// Created by its field initializer, so it exists before the constructor body runs and before
    /// LotOrSerialStr can toggle it.
    /// </summary>
    private Image removeLotOrSerial = new Image
    {
        Source = "redx.png",
    };

    private bool saveBtnEnabled;

    public bool SaveBtnEnabled
    {
        get => saveBtnEnabled;
        set
        {
            saveBtnEnabled = value;
            OnPropertyChanged("SaveBtnEnabled");
        }
    }

    /// <summary>
    /// Replaced on each search text change, and cancelling it ends the previous handler's debounce
    /// wait. It is also cancelled when the modal closes.
    /// </summary>
    private CancellationTokenSource _textChangedCTS;

    private EntryStepper foundEntryStepper;
    private EntryStepper damagedEntryStepper;

    /// <summary>
    /// Set by Submit and Cancel just before the modal pops, so late search results no longer
    /// rebuild the layout.
    /// </summary>
    private bool _isClosing;

    /// <summary>
    /// True between the page's Loaded and Unloaded events; AddChildrenSafely builds nothing outside
    /// that window.
    /// </summary>
    private bool _isActive;

    #endregion

    #region Constructor

    /// <summary>
    /// Constructor to set the initial data for the returned item and to setup the UI
    /// </summary>
    /// <param name="im">
    /// Done as a reference to set the return data for the calling function
    /// </param>
    /// <param name="locationId">
    /// Id of the location the item is counted at
    /// </param>
    /// <param name="ccItemsLoadable">
    /// Done as a reference for ease of adding and entries in the case of them being returned as New
    /// </param>
    public CountModal(ref Core.Rest.ItemMaster im, int locationId, ref CycleItemListLoadable ccItemsLoadable,
        bool unexpectedFromSearch = false, bool unexpectedFromButton = false)
    {
        AutomationId = AutomationIDs.CycleCountPageIds.CountModalPage;
        HideSoftInputOnTapped = true;

        // Stores the caller's record; neither ref parameter is ever reassigned.
        ccItemMaster = im;

        // If the lookup throws, or returns nothing so that reading its flags throws, the exception
        // is swallowed. itemMaster then stays null and both labels stay empty.
        try
        {
            DataItemMaster = ItemMasterDataAccess.GetItemMasterById(ccItemMaster.IMasterId);

            //Setup date string
            if (itemMaster.perishable == 1)
            {
                // A null date becomes an empty string, so the label stays blank. Otherwise the
                // text before the first space of the culture-formatted value is kept, which is the
                // date part in formats that separate date and time with a space.
                ExpiryString = ccItemMaster.ExpirationDate.ToString().Split(" ")[0];
            }

            //Find the tracking data for the item (UNEXPECTED ITEMS CANNOT PRE-EXIST TRACKING DATA)
            if (itemMaster.serialized == 1)
            {
                // Serialization is checked before lot tracking here, while the ExpectedLotOrSerial
                // setter checks lot tracking first when it picks the prefix.
                ExpectedLotOrSerial = ccItemMaster.Serial;
            }
            else if (itemMaster.tracklot == 1)
            {
                ExpectedLotOrSerial = ccItemMaster.LotNumber;
            }
        }
        catch (Exception) { }

        //Check for why this was generated
        this.unexpectedFromSearch = unexpectedFromSearch;
        this.unexpectedFromButton = unexpectedFromButton;

        //This is just for other UI pieces not the mail use of the item
        this.ccItemsLoadable = ccItemsLoadable;

        //Store the location id
        this.locationId = locationId;

        //Store old values
        oldFound = im.Found;
        // Snapshot of the editable fields. CancelBtn_Pressed writes these back, so backing out
        // leaves these values as they came in.
        oldDamaged = im.Damaged;
        oldDate = im.ExpirationDate;

        oldSerial = im.Serial;
        oldLotNo = im.LotNumber;

        //Setup the data for the item, image,...,lot,serial
        ItemImage = new Image
        {
            HorizontalOptions = LayoutOptions.End, WidthRequest = 60, HeightRequest = 60,
        };

        // Order matters here. InitLexicon fills the texts that LabelSetup uses, GridSetup reads
        // the unexpected flags stored above, and LotOrSerialSetup must create the entry before
        // anything assigns LotOrSerialStr.
        InitLexicon();
        GridSetup();

        LabelSetup();
        LotOrSerialSetup();
        PerishableSetup();

        EntrySetup();

        try
        {
            // Reads itemMaster.serialized, so it throws when no record was found. The catch lets
            // construction finish without steppers.
            EntryStepperSetup();
        }
        catch (Exception ex)
        {
        }

        ButtonSetup();

        // Controls are placed into the page only after it has loaded, because AddChildrenSafely
        // does nothing while IsLoaded is false or no handler exists.
        Loaded += (sender, e) =>
        {
            _isActive = true;
            AddChildrenSafely();
        };
        // Clearing the flag stops late search results from rebuilding a page that has left the
        // screen.
        Unloaded += (sender, _) =>
        {
            _isActive = false;
        };
    }

    #endregion

    #region UI Construction

    #region Event Handlers

    private async void ItemMasterComboBox_TextChanged(object sender, EventArgs e)
    {
        // Also wired as the search box's lost-focus handler, so this runs on every text change and
        // again when the box loses focus.
        var searchbar = (ZenSearchEntry)sender;

        // Debounce: if two characters are typed within 300 ms, the first wait is cancelled and
        // only the last call goes on to filter.
        _textChangedCTS?.Cancel();
        _textChangedCTS = new CancellationTokenSource();
        var token = _textChangedCTS.Token;

        try
        {
            await Task.Delay(300, token); // Debounce period
        }
        catch (TaskCanceledException)
        {
            return; // Ignore if a new text change happens quickly
        }

        await Dispatcher.DispatchAsync(() =>
        {
            // The dropdown is shown only while the search box has focus.
            itemSearchBar.DropDown.IsVisible = searchbar.IsFocused ? true : false;
        });

        // Blank text restores the full list that EntrySetup loaded.
        if (string.IsNullOrWhiteSpace(searchbar.Text))
        {
            await Dispatcher.DispatchAsync(() => itemSearchBar.ListItems = itemSearchBar.AllData);
        }
        else if (searchbar.Text.StartsWith("IM+"))
        {
            // The prefix IM+ marks an item id: IM+42 leaves 42 after the first three characters
            // are skipped, and that record's SKU replaces the text. A non-numeric or unknown id
            // throws, and the text is left as typed.
            var code = searchbar.Text.Substring(3, searchbar.Text.Length - 3);
            try
            {
                var itemMaster = ItemMasterDataAccess.GetItemMasterById(Convert.ToInt32(code));
                searchbar.Text = itemMaster.imastersku;
            }
            catch (Exception ex)
            {
                if (!searchbar.IsFocused) return;
            }
        }
        else
        {
            var textToLower = searchbar.Text.ToLower();

            // While the box is focused, text only filters the dropdown list. After focus is lost,
            // the text is matched to a single item, which is adopted directly.
            if (searchbar.IsFocused)
            {
                await Dispatcher.DispatchAsync(() =>
                    itemSearchBar.ListItems = ItemMasterDataAccess.GetFilteredItems(textToLower, false));
            }
            else
            {
                var item = ItemMasterDataAccess.GetItemByFilter(textToLower, true);

                if (item != null)
                {
                    // Assigns the field, not DataItemMaster. SaveBtnEnabled is refreshed when
                    // AddChildren reloads the record by the new IMasterId.
                    itemMaster = item;
                    ccItemMaster.Description = item.imasterdesc;
                    ccItemMaster.IMasterId = item.imasterid;
                    ccItemMaster.UOM = item.imasteruom;
                    ccItemMaster.SKU = item.imastersku;
                    // A newly picked item starts with zero expected and one found.
                    ccItemMaster.Expected = 0;
                    ccItemMaster.Found = 1;

                    // Rebuilds the labels and steppers for the new item on the UI thread, subject
                    // to the guards in AddChildrenSafely.
                    await MainThread.InvokeOnMainThreadAsync(() => { AddChildrenSafely(); });
                }
            }
        }
    }

    private void ItemMasterComboBox_GainedFocus(object sender, EventArgs e)
    {
        // Clears any previous dropdown selection each time the box gains focus.
        if (itemSearchBar.DropDown.SelectedItem != null)
        {
            itemSearchBar.DropDown.SelectedItem = null;
        }

        var searchBar = (ZenSearchEntry)sender;

        // With no text, focus is taken off the combo and its dropdown and moved back onto the
        // inner search bar.
        if (string.IsNullOrEmpty(searchBar.Text) || string.IsNullOrWhiteSpace(searchBar.Text))
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                itemSearchBar.Unfocus();
                itemSearchBar.DropDown.Unfocus();
                itemSearchBar.SearchBar.Focus();
            });
        }
    }

    private async void ItemMasterComboBox_ItemSelected(object sender, EventArgs e)
    {
        try
        {
            // A null SelectedItem makes the next line throw, and the catch then ignores the event.
            var dataItem = (ComboBoxListData)itemSearchBar.DropDown.SelectedItem;
            itemMaster = ItemMasterDataAccess.GetItemMasterById(dataItem.Id);
            ccItemMaster.Description = itemMaster.imasterdesc;
            ccItemMaster.IMasterId = itemMaster.imasterid;
            ccItemMaster.UOM = itemMaster.imasteruom;
            ccItemMaster.SKU = itemMaster.imastersku;
            // Same defaults as an item matched by typed text: zero expected, one found.
            ccItemMaster.Expected = 0;
            ccItemMaster.Found = 1;

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                AddChildrenSafely();

                // After the rebuild, the search text is cleared and the dropdown hidden, ready for
                // the next item.
                itemSearchBar.SearchBar.Text = string.Empty;
                itemSearchBar.SearchBar.Unfocus();
                itemSearchBar.DropDown.IsVisible = false;
            });
        }
        catch (Exception ex) { }
    }

    #endregion

    /// <summary>
    /// Field labels end in a colon, and the SKU label also ends in a space, because LabelSetup
    /// appends values directly to them.
    /// </summary>
    private void InitLexicon()
    {
        mDamaged = $"{Lexicon.GetField("CYCLECOUNT", "CCFDAMAGED")}:";
        mFound = $"{Lexicon.GetField("CYCLECOUNT", "CCFFOUND")}:";
        mSku = $"{Lexicon.GetField("ITEMMASTER", "IMFSKU")}: ";
        mNotes = ZenLocalization.ZenStrings.NotesWithColon;
        mOk = ZenLocalization.ZenStrings.Ok;
        mEnterCount = ZenLocalization.ZenStrings.CycleCountEnterCount;
        mFailedToScan = ZenLocalization.ZenStrings.FailedToScan;
    }

    private void GridSetup()
    {
        // Both layouts have the same ten rows, 0 to 9, which AddChildren fills by index. The
        // unexpected layout uses a shorter lot/expiry row and no row spacing.
        if (unexpectedFromSearch || unexpectedFromButton)
        {
            detailContent = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(),
                    new ColumnDefinition(),
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(40, GridUnitType.Absolute) }, // Header
                    new RowDefinition { Height = new GridLength(20, GridUnitType.Absolute) }, // SKU
                    new RowDefinition { Height = new GridLength(40, GridUnitType.Absolute) }, // Location / Expected
                    new RowDefinition { Height = new GridLength(20, GridUnitType.Absolute) }, // Lot / Expiry
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Absolute) }, // Divider
                    new RowDefinition { Height = new GridLength(30, GridUnitType.Absolute) }, // [ ]Found
                    new RowDefinition { Height = new GridLength(100, GridUnitType.Absolute) }, // Found Stepper
                    new RowDefinition { Height = new GridLength(30, GridUnitType.Absolute) }, // [ ]Damaged
                    new RowDefinition { Height = new GridLength(100, GridUnitType.Absolute) }, // Damaged Stepper
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Absolute) }, // Divider
                },
            };
            detailContent.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
        }
        else
        {
            detailContent = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(),
                    new ColumnDefinition(),
                },
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(40, GridUnitType.Absolute) }, // Header
                    new RowDefinition { Height = new GridLength(20, GridUnitType.Absolute) }, // SKU
                    new RowDefinition { Height = new GridLength(40, GridUnitType.Absolute) }, // Location / Expected
                    new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) }, // Lot / Expiry
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Absolute) }, // Divider
                    new RowDefinition { Height = new GridLength(30, GridUnitType.Absolute) }, // [ ]Found
                    new RowDefinition { Height = new GridLength(100, GridUnitType.Absolute) }, // Found Stepper
                    new RowDefinition { Height = new GridLength(30, GridUnitType.Absolute) }, // [ ]Damaged
                    new RowDefinition { Height = new GridLength(100, GridUnitType.Absolute) }, // Damaged Stepper
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Absolute) }, // End Spacer
                },
                RowSpacing = 10,
            };
            detailContent.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
        }

        // The buttons go in row 2 of this grid, one per column; rows 0 and 1 only take up space.
        editorContent = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(),
                new ColumnDefinition(),
            },
            RowDefinitions =
            {
                new RowDefinition { Height = new GridLength(0.3, GridUnitType.Star) },
                new RowDefinition { Height = new GridLength(0.5, GridUnitType.Star) },
                new RowDefinition { Height = new GridLength(0.5, GridUnitType.Star) },
            },
            RowSpacing = 10,
        };
        editorContent.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
    }

    /// <summary>
    /// Method to setup the non grid and non bindable labels and what their place holders will be
    /// </summary>
    private void LabelSetup()
    {
        header = new Label
        {
            Text = mEnterCount,
            FontSize = 25,
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalTextAlignment = TextAlignment.Start,
            FontAttributes = FontAttributes.Bold,
        };
        header.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);

        // AddChildren runs LabelSetup again, so this label picks up a SKU chosen in the search.
        skuLabel = new Label
        {
            Text = mSku + ccItemMaster.SKU,
        };
        skuLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
        skuLabel.FontSize = 16;
        skuLabel.FontAttributes = FontAttributes.Bold;
        // Long SKUs lose their middle characters, so both ends stay visible.
        skuLabel.LineBreakMode = LineBreakMode.MiddleTruncation;

        skuLabel.HorizontalOptions = LayoutOptions.Fill;

        // The text is fixed when the label is built. Because AddChildren runs LabelSetup again, a
        // newly picked item shows its expected count of zero.
        expectedLabel = new Label
        {
            Text = $"{Lexicon.GetField("CYCLECOUNT", "CCFEXPECTED")}: {ccItemMaster.Expected}",
        };
        expectedLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
        expectedLabel.FontSize = 16;
        expectedLabel.FontAttributes = FontAttributes.Bold;
        expectedLabel.HorizontalOptions = LayoutOptions.End;

        //Location Info
        locationLabelGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(25, GridUnitType.Absolute) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
            },
        };
        Image locationIcon = new Image
        {
            Source = "locationicon.png",
        };

        locationIcon.Scale = .5;
        locationIcon.VerticalOptions = LayoutOptions.Start;

        locationLabel = new Label();

        // The location is reloaded on every run, and it must resolve because its name is read
        // directly on the next line.
        Location = LocationDataAccess.GetInvLocation(locationId);
        locationLabel.Text = Location.ilname;
        locationLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
        locationLabel.FontSize = 16;
        locationLabel.MaxLines = 1;
        // Head truncation drops the start of a long name so that its end stays visible.
        locationLabel.LineBreakMode = LineBreakMode.HeadTruncation;
        locationLabel.FontAttributes = FontAttributes.Bold;

        locationLabelGrid.Add(locationIcon, 0, 0);
        locationLabelGrid.Add(locationLabel, 1, 0);

        lotLabel = new Label();
        // These two labels follow the ExpectedLotOrSerial and ExpiryString properties through
        // bindings to this page.
        lotLabel.BindingContext = this;
        lotLabel.SetBinding(Label.TextProperty, "ExpectedLotOrSerial");
        lotLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
        lotLabel.FontSize = 16;
        lotLabel.FontAttributes = FontAttributes.Bold;

        expiryLabel = new Label();
        expiryLabel.BindingContext = this;
        expiryLabel.SetBinding(Label.TextProperty, "ExpiryString");
        expiryLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
        expiryLabel.FontSize = 16;
        expiryLabel.FontAttributes = FontAttributes.Bold;
        expiryLabel.HorizontalOptions = LayoutOptions.End;

        foundLabel = new Label
        {
            Text = mFound,
        };
        foundLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
        foundLabel.FontSize = 20;
        damagedLabel = new Label
        {
            Text = mDamaged,
        };
        damagedLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
        damagedLabel.FontSize = 20;
        editorLabel = new Label
        {
            Text = mNotes,
        };
        editorLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);
        editorLabel.FontSize = 20;
    }

    private void PerishableSetup()
    {
        // Only row 0, with the label and picker, and row 4, with the separator, are filled.
        dateGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition(),
            },
            RowDefinitions =
            {
                new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                new RowDefinition(),
                new RowDefinition { Height = new GridLength(15, GridUnitType.Absolute) },
                new RowDefinition { Height = new GridLength(0.1, GridUnitType.Absolute) },
            },
        };
        dateGrid.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

        datePicker = new DatePicker();
        datePicker.AutomationId = AutomationIDs.CycleCountPageIds.ExpiryDatePicker;
        datePicker.SetAppThemeColor(DatePicker.TextColorProperty, Colors.Black, Colors.White);
        datePicker.SetAppThemeColor(BackgroundColorProperty, ZenColor.EntryBackground, ZenColor.EntryBackgroundDark);

        Label dateLabel = new Label()
        {
            Text = $"{Lexicon.GetField("ITEMMASTER", "IMFPERISHDATE")}: ",
            HorizontalTextAlignment = TextAlignment.Start,
            VerticalTextAlignment = TextAlignment.Center,
            FontSize = 20,
        };
        dateLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.LabelText, ZenColor.LabelTextDark);

        BoxView separator = new BoxView()
        {
            Color = ZenColor.PopupLineSeperator,
            HeightRequest = 1,
            WidthRequest = 800,
            VerticalOptions = LayoutOptions.Start,
        };
        dateGrid.Add(dateLabel, 0, 0);
        dateGrid.Add(datePicker, 1, 0);
        dateGrid.Add(separator, 0, 4);
        Grid.SetColumnSpan(separator, 2);

        //value changed evebt
        datePicker.DateSelected += DatePicker_DateSelected;

        // The date handler above is attached before this early return, so picked dates reach the
        // record even when it had no item id at setup. Without an id there is nothing to pre-fill.
        if (ccItemMaster == null || ccItemMaster.IMasterId == 0)
        {
            return;
        }

        var item = ItemMasterDataAccess.GetItemMasterById(ccItemMaster.IMasterId);

        if (item.perishable == 1)
        {
            // A perishable record that already has a date opens the picker on that date; otherwise
            // the picker keeps its default.
            if (ccItemMaster.ExpirationDate != null)
            {
                datePicker.Date = (DateTime)ccItemMaster.ExpirationDate;
            }
        }
    }

    /// <summary>
    /// Writes the picked date to the record and shows it as year-month-day. The universal sortable
    /// "u" format puts a space between the date and the time, and only the part before that space
    /// is kept.
    /// </summary>
    private void DatePicker_DateSelected(object sender, DateChangedEventArgs e)
    {
        ccItemMaster.ExpirationDate = datePicker.Date;
        ExpiryString = datePicker.Date.Value.ToString("u").Split(" ")[0];
    }

    private void LotOrSerialSetup()
    {
        lotOrSerialGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(),
                new ColumnDefinition(),
            },
            RowDefinitions =
            {
                new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) },
                new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) },
                new RowDefinition { Height = new GridLength(15, GridUnitType.Absolute) },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Absolute) },
            },
        };
        lotOrSerialGrid.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

        lotOrSerialEntry = new ZenSearchBar("", true);
        lotOrSerialEntry.Entry.AutomationId = AutomationIDs.CycleCountPageIds.LotOrSerialEntry;
        lotOrSerialEntry.Entry.SetAppThemeColor(Entry.TextColorProperty, ZenColor.SearchBarText,
            ZenColor.SearchBarTextDark);
        lotOrSerialEntry.Entry.SetAppThemeColor(BackgroundColorProperty, ZenColor.EntryBackground,
            ZenColor.EntryBackgroundDark);
        lotOrSerialEntry.Entry.SetAppThemeColor(Entry.PlaceholderColorProperty, ZenColor.SearchBarPlaceholder,
            ZenColor.SearchBarPlaceholderDark);
        //unfocused event
        lotOrSerialEntry.Entry.Unfocused += UnfocusEvents;

        Label lotOrSerial = new Label();

        // Bound to LotOrSerialStr, which shows the captured number and drives the entry and the
        // remove icon. The entry's Unfocused event, wired above, captures typed or scanned numbers
        // through UnfocusEvents.
        lotOrSerial.BindingContext = this;
        lotOrSerial.SetBinding(Label.TextProperty, "LotOrSerialStr");
        lotOrSerial.HorizontalTextAlignment = TextAlignment.Start;
        lotOrSerial.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
        lotOrSerial.VerticalTextAlignment = TextAlignment.Center;

        BoxView separator = new BoxView()
        {
            Color = ZenColor.PopupLineSeperator,
            HeightRequest = 1,
            WidthRequest = 800,
            VerticalOptions = LayoutOptions.Start,
        };
        removeLotOrSerial.HeightRequest = 25;
        removeLotOrSerial.WidthRequest = 25;
        removeLotOrSerial.HorizontalOptions = LayoutOptions.End;
        removeLotOrSerial.VerticalOptions = LayoutOptions.Center;
        removeLotOrSerial.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = RemoveLotOrSerial,
        });
        // The label and remove icon share row 0, the entry spans row 1, row 2 is spacing, and the
        // separator sits in row 3.
        lotOrSerialGrid.Add(lotOrSerial, 0, 0);
        lotOrSerialGrid.Add(removeLotOrSerial, 1, 0);
        lotOrSerialGrid.Add(lotOrSerialEntry, 0, 1);
        lotOrSerialGrid.Add(separator, 0, 3);

        Grid.SetColumnSpan(lotOrSerialEntry, 2);
        Grid.SetColumnSpan(separator, 2);
    }

    /// <summary>
    /// Method to deal with unfocus events of entries, causes differing actions depending on what the field was.
    /// Serial and Lot Number entries move data -> labels and leave combobox
    /// </summary>
    private void UnfocusEvents(object sender, FocusEventArgs e)
    {
        // Acts only for the element whose AutomationId equals this literal; other entries pass
        // through unchanged.
        if (e.VisualElement.AutomationId == "CycleCountPage_LotOrSerialEntry")
        {
            // Blank input is reduced to an empty string and nothing is captured.
            if (string.IsNullOrEmpty(lotOrSerialEntry.Entry.Text) ||
                string.IsNullOrWhiteSpace(lotOrSerialEntry.Entry.Text))
            {
                lotOrSerialEntry.Entry.Text = string.Empty;
            }
            else
            {
                // Example for a serialized item with input S9: the label becomes the serial field
                // name, a colon and S9, which locks the entry. The record's Serial becomes S9, and
                // the entry is cleared for the next number.
                LotOrSerialStr =
                    $"{Lexicon.GetField("ITEMMASTER", itemMaster.serialized == 1 ? "IMFSERIALNO" : "IMFLOTNO", true)}: {lotOrSerialEntry.Entry.Text}";
                if (itemMaster.serialized == 1)
                {
                    ccItemMaster.Serial = lotOrSerialEntry.Entry.Text;
                    ExpectedLotOrSerial = ccItemMaster.Serial;
                }
                else
                {
                    ccItemMaster.LotNumber = lotOrSerialEntry.Entry.Text;
                    ExpectedLotOrSerial = ccItemMaster.LotNumber;
                }

                lotOrSerialEntry.Entry.Text = string.Empty;
            }
        }
    }

    private void EntryStepperSetup()
    {
        // Unexpected items start at one found. Otherwise a saved count wins over the expectation:
        // Found 5 shows 5, while Found 0 with Expected 12 shows 12.
        int foundValue = unexpectedFromButton || unexpectedFromSearch
            ? 1
            : (ccItemMaster.Found > 0 ? ccItemMaster.Found : ccItemMaster.Expected);

        // Serialized items can be counted as at most one; all others allow up to 10000000, in
        // whole steps of one.
        foundEntryStepper = new EntryStepper()
        {
            Minimum = 0,
            Maximum = itemMaster.serialized == 1 ? 1 : 10000000,
            Step = 1,
            IsInteger = true,
            Format = "F0",
            Value = foundValue,
            ButtonWidth = 75,
            EntryWidth = 100,
            ButtonHeight = 75,
            HorizontalOptions = LayoutOptions.Center,
        };

        // Damaged can never exceed found. With found at 0, the damaged stepper starts disabled
        // with a maximum of 0.
        damagedEntryStepper = new EntryStepper()
        {
            Minimum = 0,
            Maximum = (foundEntryStepper.Value > 0) ? foundEntryStepper.Value : 0,
            Step = 1,
            IsInteger = true,
            Format = "F0",
            Value = ccItemMaster.Damaged,
            ButtonWidth = 75,
            EntryWidth = 100,
            ButtonHeight = 75,
            IsEnabled = foundEntryStepper.Value > 0,
            HorizontalOptions = LayoutOptions.Center,
        };

        foundEntryStepper.SetAutomationIds(AutomationIDs.CycleCountPageIds.FoundStepperEntry,
            AutomationIDs.CycleCountPageIds.FoundStepperIncrease, AutomationIDs.CycleCountPageIds.FoundStepperDecrease);
        damagedEntryStepper.SetAutomationIds(AutomationIDs.CycleCountPageIds.DamagedStepperEntry,
            AutomationIDs.CycleCountPageIds.DamagedStepperIncrease,
            AutomationIDs.CycleCountPageIds.DamagedStepperDecrease);

        // Keeps damaged within 0..found as found changes. Example: when found drops from 8 to 3
        // with damaged at 5, damaged's maximum becomes 3 and its value is clamped to 3. When found
        // reaches 0, damaged is reset to 0 and disabled.
        foundEntryStepper.PropertyChanged += (s, e) =>
        {
            if (e.PropertyName == "Value") // Check if the Value property changed
            {
                double newFound = foundEntryStepper.Value;

                if (newFound <= 0)
                {
                    damagedEntryStepper.Maximum = 0;
                    damagedEntryStepper.Value = 0;
                    damagedEntryStepper.Enabled = false;
                }
                else
                {
                    damagedEntryStepper.Maximum = newFound;
                    damagedEntryStepper.Enabled = true;

                    if (damagedEntryStepper.Value > newFound)
                    {
                        damagedEntryStepper.Value = newFound;
                    }
                }
            }
        };
    }

    private void EntrySetup()
    {
        // Notes are limited to 500 characters.
        noteEditor = new Editor
        {
            MaxLength = 500,
            AutomationId = AutomationIDs.CycleCountPageIds.DetailCountNotes,
        };

        noteEditor.SetAppThemeColor(Editor.TextColorProperty, Colors.Black, Colors.White);
        noteEditor.SetAppThemeColor(BackgroundColorProperty, ZenColor.EntryBackground, ZenColor.EntryBackgroundDark);


        // The search combo exists only for unexpected items. The null check keeps the first
        // instance when AddChildren calls this method again.
        if ((unexpectedFromButton || unexpectedFromSearch) && itemSearchBar == null)
        {
            // Losing focus runs the text handler too, which then matches the typed text to a
            // single item.
            var config = new ComboBoxActions
            {
                TextChanged = ItemMasterComboBox_TextChanged,
                SearchLostFocus = ItemMasterComboBox_TextChanged,
                SearchGainedFocus = ItemMasterComboBox_GainedFocus,
                ItemSelected = ItemMasterComboBox_ItemSelected,
            };

            itemSearchBar = new ImprovedComboBox<ComboBoxListData>(config, true);
            itemSearchBar.HorizontalOptions = LayoutOptions.Fill;
            itemSearchBar.VerticalOptions = LayoutOptions.Fill;
            itemSearchBar.SearchBar.Placeholder = ZenLocalization.ZenStrings.ScanOrSearchItems;
            itemSearchBar.SearchBar.AutomationId = AutomationIDs.CycleCountPageIds.DetailCountItemSearchBar;

            // The item list is loaded on a later dispatcher pass, after which SetFinalData is
            // called on the filled combo.
            Dispatcher.Dispatch(() =>
            {
                itemSearchBar.ListItems = ItemMasterDataAccess.GetItemMastersForComboBox(true);
                itemSearchBar.SetFinalData();
            });
        }
    }

    private void ButtonSetup()
    {
        saveBtn = new EnhancedButton
        {
            Text = ZenLocalization.ZenStrings.Submit,
            BackgroundColor = ZenColor.SaveButtonBackground,
            AutomationId = AutomationIDs.CycleCountPageIds.DetailCountSaveButton,
        };
        saveBtn.SetAppThemeColor(Button.TextColorProperty, Colors.Black, Colors.White);
        saveBtn.BindingContext = this;
        // The enabled state follows SaveBtnEnabled, which DataItemMaster sets from whether a
        // record exists.
        saveBtn.SetBinding(IsEnabledProperty, "SaveBtnEnabled");

        cancelBtn = new EnhancedButton
        {
            Text = ZenLocalization.ZenStrings.Cancel,
            AutomationId = AutomationIDs.CycleCountPageIds.DetailCountCancelButton,
        };
        cancelBtn.SetAppThemeColor(Button.TextColorProperty, Colors.Black, Colors.White);
        cancelBtn.SetAppThemeColor(BackgroundColorProperty, ZenColor.PopupCancelBackground,
            ZenColor.PopupCancelBackgroundDark);
        // Both buttons react to Pressed.
        cancelBtn.Pressed += CancelBtn_Pressed;
        saveBtn.Pressed += SaveBtn_Pressed;
    }

    private async void SaveBtn_Pressed(object sender, EventArgs e)
    {
        // Disabled first, so repeated presses do not save twice while the awaits run. Each exit
        // path either re-enables the button or closes the page.
        saveBtn.IsEnabled = false;
        // A stepper whose entry still has focus is unfocused, and that is awaited before its Value
        // is read below.
        if (foundEntryStepper.EntryFocused)
        {
            await foundEntryStepper.UnfocusEntry();
        }

        if (damagedEntryStepper.EntryFocused)
        {
            await damagedEntryStepper.UnfocusEntry();
        }

        // Stepper values are doubles; the casts truncate toward zero.
        ccItemMaster.Found = (int)foundEntryStepper.Value;
        ccItemMaster.Damaged = (int)damagedEntryStepper.Value;

        // An unexpected item must carry every tracking field its record requires.
        if (unexpectedFromButton || unexpectedFromSearch)
        {
            var missingFields = new List<string>();

            if (ccItemMaster.ExpirationDate == null && itemMaster.perishable == 1)
            {
                missingFields.Add("Date");
            }

            if ((string.IsNullOrEmpty(ccItemMaster.Serial) && itemMaster.serialized == 1))
            {
                missingFields.Add("Serial Number");
            }

            if ((string.IsNullOrEmpty(ccItemMaster.LotNumber) && itemMaster.tracklot == 1))
            {
                missingFields.Add("Lot Number");
            }

            if (missingFields.Count > 0)
            {
                string missingBody = ZenLocalization.ZenStrings.MissingFieldsBody;

                // Joins the names with a comma and a space, with none after the last. Example:
                // with Date and Lot Number missing, the body text is followed by "Date, Lot
                // Number".
                for (int i = 0; i < missingFields.Count; i++)
                {
                    if (missingFields.Count - i == 1)
                    {
                        missingBody += missingFields[i];
                    }
                    else
                    {
                        missingBody += $"{missingFields[i]}, ";
                    }
                }

                ZenAlert alert = new(ZenLocalization.ZenStrings.MissingFieldsHeader, missingBody, mOk);
                await alert.DisplayZenAlert();
                // The page stays open and Submit becomes usable again, so the missing fields can
                // be filled in.
                saveBtn.IsEnabled = true;
                return;
            }

            ccItemMaster.Unexpected = 1;
        }

        ccItemMaster.AccountedForInCycleCount = true;
        ccItemMaster.FoundString = ccItemMaster.Found.ToString();
        // Only unexpected items are added to the list; other items keep their results in the
        // fields written on ccItemMaster above.
        if (unexpectedFromButton || unexpectedFromSearch)
        {
            await ccItemsLoadable.AddItem(ccItemMaster);
        }

        // Marks the page as closing and cancels any pending search wait, so nothing is rebuilt
        // after the pop.
        _isClosing = true;
        _textChangedCTS?.Cancel();
        saveBtn.IsEnabled = false;
        await Navigation.PopModalAsync();
    }

    /// <summary>
    /// Values captured in the constructor for Cancel to restore.
    /// </summary>
    private int oldFound;
    private int oldDamaged;
    private DateTime? oldDate;

    private string oldSerial;
    private string oldLotNo;

    private async void CancelBtn_Pressed(object sender, EventArgs e)
    {
        cancelBtn.IsEnabled = false;
        // Only these five fields are restored; identity fields such as SKU and IMasterId, if
        // written by an item search, keep their new values.
        ccItemMaster.Found = oldFound;
        ccItemMaster.Damaged = oldDamaged;
        ccItemMaster.ExpirationDate = oldDate;
        ccItemMaster.Serial = oldSerial;
        ccItemMaster.LotNumber = oldLotNo;
        _isClosing = true;
        _textChangedCTS?.Cancel();
        await Navigation.PopModalAsync();
    }

    private void AddChildrenSafely()
    {
        // Skips the rebuild when the page is closing, not loaded, already unloaded or has no
        // native handler, because item picks and debounced search results arrive asynchronously.
        if (_isClosing)
        {
            return;
        }

        if (!_isActive)
        {
            return;
        }

        if (Handler == null || !IsLoaded)
        {
            return;
        }

        AddChildren();
    }

    private void AddChildren()
    {
        if (unexpectedFromButton || unexpectedFromSearch)
        {
            //This is not safe we need to add in a try catch since if we pull from a place that doesn't have the id this is created from
            //we will have an error. Most easily situated from the SAYT and mixed item setup since that is the expected item only tracking method with MIA
            try
            {
                // In unexpected mode, the record is reloaded from the current IMasterId, which an
                // item search may just have changed, and the labels are refreshed before the grids
                // are refilled.
                DataItemMaster = ItemMasterDataAccess.GetItemMasterById(ccItemMaster.IMasterId);

                //Setup date string
                if (itemMaster.perishable == 1)
                {
                    ExpiryString = ccItemMaster.ExpirationDate.ToString().Split(" ")[0];
                }

                //Find the tracking data for the item (UNEXPECTED ITEMS CANNOT PRE-EXIST TRACKING DATA)
                if (itemMaster.serialized == 1)
                {
                    ExpectedLotOrSerial = ccItemMaster.Serial;
                }
                else if (itemMaster.tracklot == 1)
                {
                    ExpectedLotOrSerial = ccItemMaster.LotNumber;
                }

                // LabelSetup, EntrySetup and EntryStepperSetup create new controls, and the grids
                // below are cleared and refilled with them. EntrySetup keeps the existing
                // itemSearchBar, so the one placed in the page stays in use.
                LabelSetup();
                EntrySetup();
                EntryStepperSetup();
            }
            catch (Exception ex)
            {
            }
        }

        /////
        //Setup the detail content grid
        /////
        detailContent.Children.Clear();
        // Rows follow the layout defined in GridSetup. The header takes only column 0, so the
        // image can sit in column 1.
        detailContent.Add(header, 0, 0); // Count Page Header
        Grid.SetColumnSpan(header, 1);
        detailContent.Add(skuLabel, 0, 1); // SKU
        detailContent.Add(locationLabelGrid, 0, 2); // Location
        detailContent.Add(expectedLabel, 1, 2); // Expected
        detailContent.Add(lotLabel, 0, 3); // Lot / Serial
        detailContent.Add(expiryLabel, 1, 3); // Expiry
        BoxView separator1 = new BoxView()
        {
            Color = ZenColor.PopupLineSeperator,
            HeightRequest = 1,
            WidthRequest = 800,
            VerticalOptions = LayoutOptions.Start,
        };
        // Placed in row 2 with Start alignment, this line runs along the top of the location row
        // across both columns.
        detailContent.Add(separator1, 0, 2);
        BoxView separator2 = new BoxView()
        {
            Color = ZenColor.PopupLineSeperator,
            HeightRequest = 1,
            WidthRequest = 800,
        };
        BoxView separator3 = new BoxView()
        {
            Color = ZenColor.PopupLineSeperator,
            HeightRequest = 1,
            WidthRequest = 800,
        };
        detailContent.Add(separator2, 0, 4); // separator
        detailContent.Add(separator3, 0, 9); // separator
        Grid.SetColumnSpan(separator1, 2);
        Grid.SetColumnSpan(separator2, 2);
        Grid.SetColumnSpan(separator3, 2);

        // With no record there is no image and there are no count steppers, and SaveBtnEnabled is
        // false as well.
        if (itemMaster != null)
        {
            //Add the pictures from the website into the view
            string imageFileName = Core.Data.ItemMasterDataAccess.GetItemImageById(itemMaster.imasterid);
            // The image address is built from the configured web service address, a path
            // containing the company id, and the file name returned for the item.
            string imgPath = App.Settings.webserviceurl + "/customer/" + App.Settings.lastcompanyid.ToString() +
                             "/images/items/" + imageFileName;

            //Add the source to the item image
            ItemImage.Source = imgPath; // Item Image
            // The item image sits in column 1, starting at row 0, beside the header and SKU.
            detailContent.Add(ItemImage, 1, 2, 0, 2); // Item Image

            //Setup the visible entry data
            detailContent.Add(foundLabel, 0, 5);
            // Each stepper spans both columns of its row.
            detailContent.AddWithSpan(foundEntryStepper, 6, 0, 1, 2);

            detailContent.Add(damagedLabel, 0, 7);
            detailContent.AddWithSpan(damagedEntryStepper, 8, 0, 1, 2);
        }

        /////
        //Setup the editor content grid
        /////
        editorContent.Clear();
        // Cancel goes on the left and Submit on the right, in the bottom row.
        editorContent.Add(cancelBtn, 0, 2);
        editorContent.Add(saveBtn, 1, 2);

        var stackLayout = new StackLayout
        {
            Spacing = 10,
        };

        // The search box is placed only for pages opened from the button. Search-started pages
        // build the combo but do not place it here.
        if (unexpectedFromButton)
        {
            ZenGrid searchBarGrid = new()
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                RowDefinitions =
                {
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                },
            };

            searchBarGrid.Add(itemSearchBar);

            stackLayout.Children.Add(searchBarGrid);
        }

        if (unexpectedFromButton || unexpectedFromSearch)
        {
            try {
                //Setup the combo box with lot and serial details
                if (itemMaster.serialized == 1 || itemMaster.tracklot == 1)
                {
                    // Tracked items get a prompt naming serial or lot, and the empty label form,
                    // which reopens the entry.
                    mLotOrSerialPlaceholder = string.Format(ZenLocalization.ZenStrings.EnterOrScan,
                        (itemMaster.serialized == 1)
                            ? Lexicon.GetField("ITEMMASTER", "IMFSERIALNO", true)
                            : Lexicon.GetField("ITEMMASTER", "IMFLOTNO", true));
                    lotOrSerialEntry.Entry.Placeholder = mLotOrSerialPlaceholder;
                    LotOrSerialStr =
                        $"{Lexicon.GetField("ITEMMASTER", itemMaster.serialized == 1 ? "IMFSERIALNO" : "IMFLOTNO", true)}: ";
                    lotOrSerialGrid.IsVisible = true;
                }

                //Setup the date picker grid
                if (itemMaster.perishable == 1)
                {
                    // Shows the picker's current date on the label. ExpirationDate itself is
                    // written only by DatePicker_DateSelected, and that is the value Submit
                    // checks.
                    ExpiryString = datePicker.Date.Value.ToString("u").Split(" ")[0];
                    dateGrid.IsVisible = true;
                }

                // Untracked items have their lot and serial cleared. The label keeps its first
                // word plus a space: with a one-word field name, "Lot: L7" becomes "Lot: ".
                if (itemMaster.serialized != 1 && itemMaster.tracklot != 1)
                {
                    lotOrSerialGrid.IsVisible = false;
                    if (LotOrSerialStr != null)
                    {
                        LotOrSerialStr = LotOrSerialStr.Split(" ")[0] + " ";
                    }

                    ccItemMaster.LotNumber = "";
                    ccItemMaster.Serial = "";
                    ExpectedLotOrSerial = "";
                }

                // Non-perishable items drop any date.
                if (itemMaster.perishable != 1)
                {
                    ExpiryString = "";
                    ccItemMaster.ExpirationDate = null;
                    dateGrid.IsVisible = false;
                }
            } catch (Exception e) {
                // If reading the record fails, both tracking sections are hidden.
                lotOrSerialGrid.IsVisible = false;
                dateGrid.IsVisible = false;
            }
        }
        else
        {
            lotOrSerialGrid.IsVisible = false;
            dateGrid.IsVisible = false;
        }

        // Content is set only on the first successful run. Later runs have already refilled the
        // existing grids and set visibility, and the new stackLayout is discarded.
        if (Content != null)
        {
            return;
        }

        // Sections appear top to bottom: counts, lot or serial, expiry date, buttons.
        stackLayout.Children.Add(detailContent);
        stackLayout.Children.Add(lotOrSerialGrid);
        stackLayout.Children.Add(dateGrid);
        stackLayout.Children.Add(editorContent);

        // The scroll view lets content taller than the screen be reached, with 10 units of padding
        // on every side.
        ScrollView scrollView = new()
        {
            Content = stackLayout,
            Padding = new Thickness(10),
        };


        this.SetAppThemeColor(BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
        Content = scrollView;
        return;
    }

    #endregion
}
