/*
 * Shows the transfer-order requests and receives held offline as one swipeable list, and lets the
 * user open a popup to start a new warehouse transfer request or edit an existing one. The
 * constructor builds the page, and Setup creates the buttons, header and collection view in a
 * fixed order. ReloadList cancels any load still running through the shared
 * CancellationTokenSource, then LoadDataList clears ExistingRequests and refills it on the UI
 * thread, with receives first and then requests. RequestTransfer_Clicked serves both the main
 * button and the Edit swipe action. Its submit handler closes the popup and pushes
 * TransferOrderRequestDetailPage with the chosen warehouse, the replenishment option and the
 * required-by date and time.
 */
using System.ComponentModel;
using System.Globalization;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Core.Views;
using Core.Views.Elements;
using Core.Elements;
using Core.Data;
using Core.Rest;
using Core.Lang;
using Microsoft.Maui.Dispatching;
using System.Threading;
using Core.ZenLocalization;
using Sentry;

namespace Core;

/// <summary>
/// The interface is declared again together with a new PropertyChanged event. OnPropertyChanged
/// raises both the base notification and this event, so a listener attached through either one sees
/// ExistingRequests being replaced.
/// </summary>
public class TransferOrderRequestPage : ContentPage, INotifyPropertyChanged
{
    /// <summary>
    /// The list of active rows. SetupCollectionView creates it, and the constructor then wraps it
    /// in a RefreshView. Setup must run before that wrapping.
    /// </summary>
    CollectionView requests;
    CollectionView warehousesView;
    /// <summary>
    /// Both this button and requestTransferInEmptyList are wired to RequestTransfer_Clicked. Only
    /// this one is placed in the page grid here.
    /// </summary>
    EnhancedButton requestTransfer;
    EnhancedButton requestTransferInEmptyList;
    Label headerLabel;
    StackLayout headerStack;
    ZenSearchBar warehouseSearchBar;
    /// <summary>
    /// The warehouse passed to the detail page. Each popup resets it to 0. On submit it is read
    /// from the combo box, or taken from the edited order's origin warehouse.
    /// </summary>
    int selectedWarehouseId;
    List<Warehouse> warehouseListData;
    /// <summary>
    /// Each popup creates these pickers again. The submit handler reads the fields when it is
    /// clicked, so it always sees the pickers of the popup that is currently open.
    /// </summary>
    DatePicker datePicker;
    TimePicker timePicker;
            
    Grid content;
    /// <summary>
    /// Stops RequestTransfer_Clicked from building a second popup while one is being pushed. It is
    /// cleared after the modal push and whenever the page content fires Loaded.
    /// </summary>
    bool buttonPressed;

    /// <summary>
    /// These captions are filled by InitLexicon. The constructor calls InitLexicon before Setup
    /// because the Setup methods copy the captions into controls.
    /// </summary>
    string mNoTransfersInProgress;
    string mRequestWarehouseTransfer;
    string mAuto;
    string mManually;
    string mRequestTransfer;
    string mSelecteWarehouse;
    string mSelectReplenishmentOption;
    string mOk;
    string mCancel;
    string mSubmit;
    string mYes;
    string mNo;
    string mRequiredBy;
    string mOrigin;
    string mActiveRequests;
    string mEdit;
    string mCancelWarehouseTransferRequestHeader;
    string mCancelWarehouseTransferRequestBody;
    string mTransferOrderRequestErrorHeader;
    string mTransferOrderRequestErrorBody;

    ActivityIndicator activityIndicator;
    /// <summary>
    /// Only ReloadList creates this source, and each reload replaces the previous one. The Unloaded
    /// handler cancels it so that a load in progress stops adding rows.
    /// </summary>
    CancellationTokenSource? _cts;
    /// <summary>
    /// The backing list for the collection view. It holds requests as they are, plus receives
    /// converted into TransferOrderRequest rows, and RequestOrReceive.isRequest tells the two
    /// apart.
    /// </summary>
    ZenObservableCollection<TransferOrderRequest> existingRequests = new ZenObservableCollection<TransferOrderRequest>();
    public ZenObservableCollection<TransferOrderRequest> ExistingRequests
    {
        get => existingRequests;
        // Replacing the whole collection raises ExistingRequests so that the ItemsSource binding
        // attaches to the new instance.
        set
        {
            existingRequests = value;
            OnPropertyChanged(nameof(ExistingRequests));
        }
    }

    /// <summary>
    /// Replenishment choice passed to the detail page. It is set back to true each time the popup
    /// opens, and stays true until the Manually button is pressed.
    /// </summary>
    bool autoSelected = true;
    bool initialLandingOnPage = true;
    /// <summary>
    /// The item template appends every SwipeView it creates here, and each one's AutomationId is
    /// bound to its row's offlineId. Requests_SelectionChanged finds rows by that id. The shown
    /// code only ever adds entries.
    /// </summary>
    ZenObservableCollection<SwipeView> swipeViewList = new ZenObservableCollection<SwipeView>();

    public new event PropertyChangedEventHandler PropertyChanged;
    protected override void OnPropertyChanged(string propertyName)
    {
        base.OnPropertyChanged(propertyName);
        // The base call notifies the bindings through BindableObject. The second line raises the
        // redeclared event for anyone subscribed to it.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public TransferOrderRequestPage()
    {
        HideSoftInputOnTapped = true;
        // these enable the selected order to alway show selected
        Setter backgroundSetter = new Setter()
        {
            Property = VisualElement.BackgroundColorProperty,
            Value = Colors.Transparent
        };
        // The Selected state only sets a transparent background, so the platform's selection color
        // does not tint the row. Normal has no setters, so a row returns to its default look.
        VisualState selectedVisualState = new VisualState()
        {
            Name = "Selected",
            Setters = { backgroundSetter }
        };
        VisualState normalVisualState = new VisualState()
        {
            Name = "Normal"
        };
        // The group is named CommonStates because the collection view switches items among the
        // states of that group. The states need these exact names for the setters to apply.
        VisualStateGroup commonStatesGroup = new VisualStateGroup()
        {
            Name = "CommonStates",
            States = { selectedVisualState, normalVisualState }
        };
        VisualStateGroupList visualStateGroupList = new VisualStateGroupList();
        visualStateGroupList.Add(commonStatesGroup);

        Setter visualStateGroupsSetter = new Setter()
        {
            Property = VisualStateManager.VisualStateGroupsProperty,
            Value = visualStateGroupList
        };

        // The style has no key, so it becomes an implicit style for every SwipeView on the page,
        // including those made by the item template.
        Style swipeViewStyle = new Style(typeof(SwipeView))
        {
            Setters = { visualStateGroupsSetter }
        };
        activityIndicator = new ActivityIndicator()
        {
            Color = ZenColor.SaveButtonBackground,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
        // The style must be in the page resources before the collection view builds any rows, so
        // that the template's SwipeViews pick it up.
        this.Resources.Add(swipeViewStyle);

        // Must run before the Title is set and before Setup, because both read the m-prefixed
        // captions.
        InitLexicon();
        this.Title = mRequestWarehouseTransfer;
        Views.SettingsToolBarMenu stbm = new Views.SettingsToolBarMenu();
        stbm.AddSettingsToolBar(this, true, false);
        this.SetAppThemeColor(Page.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
        // Row 0 is a star row that holds the refreshable list. Row 1 is a fixed 50-unit row that
        // holds the Request Transfer button.
        content = new Grid()
        {
            VerticalOptions = LayoutOptions.Fill,
            HorizontalOptions = LayoutOptions.Fill,
            RowDefinitions = new RowDefinitionCollection()
            {
                new RowDefinition {
                    Height = GridLength.Star,
                },
                new RowDefinition {
                    Height = 50,
                },
            },
            RowSpacing = 0,
        };
        Setup();

        RefreshView refreshView = new RefreshView()
        {
            Content = requests,
            RefreshColor = ZenColor.SaveButtonBackground,
            IsRefreshing = false
        };
        // The command awaits the full reload and then clears IsRefreshing, so the pull-to-refresh
        // spinner stops only after the list has been refilled.
        refreshView.Command = new Command(async () =>
        {
            await ReloadList();
            refreshView.IsRefreshing = false;
        });
        content.Add(refreshView, 0, 0);
        content.Add(requestTransfer, 0, 1);
        // Spans both rows so that the indicator is centered over the whole page, not only over the
        // list.
        content.AddWithSpan(activityIndicator, 0, 0, 2, 1);


        Content = content;

        // Each time Loaded fires, for example on the first display and when the content is
        // attached again after another page, the guard flag is cleared and the list is reloaded so
        // that edits and cancellations show up.
        content.Loaded += async (s, e) =>
        {
            buttonPressed = false;
            await ReloadList();
        };

        // Cancel onging task
        content.Unloaded += (s, e) =>
        {
            // Loaded may not have started a load yet, so the source can still be null here.
            if (_cts != null)
            {
                _cts.Cancel();
                _cts.Dispose();
            }
        };
    }

    /// <summary>
    /// The order matters. SetupLabels creates headerLabel, SetupStacks places it in headerStack,
    /// and SetupCollectionView uses headerStack as the list header.
    /// </summary>
    private void Setup()
    {
        SetupButtons();
        SetupLabels();
        SetupStacks();
        SetupCollectionView();
    }

    private void InitLexicon()
    {
        mOk = ZenStrings.Ok;
        mSubmit = ZenStrings.Submit;
        mCancel = ZenStrings.Cancel;
        mYes = ZenStrings.Yes;
        mNo = ZenStrings.No;
        // Some captions insert a concept name from Lexicon into a localized template. The error
        // body uses a lowercase concept because the concept falls inside a sentence there.
        mRequestWarehouseTransfer = string.Format(ZenStrings.RequestWarehouseTransfer, Lexicon.GetConcept("WAREHOUSETRANSFER"));
        mAuto = ZenStrings.Auto;
        mManually = ZenStrings.Manually;
        mNoTransfersInProgress = ZenStrings.NoTransfersInProgress;
        mRequestTransfer = ZenStrings.RequestTransfer;
        mRequiredBy = ZenStrings.RequiredBy;
        mOrigin = ZenStrings.Origin;
        mSelecteWarehouse = string.Format(ZenStrings.SelectWarehouse, Lexicon.GetConcept("WAREHOUSE"));
        mSelectReplenishmentOption = ZenStrings.SelectReplenishmentOption;
        mActiveRequests = ZenStrings.ActiveRequests;
        mEdit = ZenStrings.Edit;
        mCancelWarehouseTransferRequestHeader = string.Format(ZenStrings.CancelWarehouseTransferRequestHeader, Lexicon.GetConcept("WAREHOUSETRANSFER"));
        mCancelWarehouseTransferRequestBody = ZenStrings.CancelWarehouseTransferRequestBody;
        mTransferOrderRequestErrorHeader = string.Format(ZenStrings.TransferOrderRequestErrorHeader, Lexicon.GetConcept("TRANSFERORDER"));
        mTransferOrderRequestErrorBody = string.Format(ZenStrings.TransferOrderRequestErrorBody, Lexicon.GetConcept("TRANSFERORDER").ToLower());
    }

    private void SetupButtons()
    {
        requestTransferInEmptyList = new EnhancedButton()
        {
            TextColor = Colors.White,
            Text = mRequestTransfer,
            BackgroundColor = ZenColor.SaveButtonBackground,
        };

        requestTransfer = new EnhancedButton()
        {
            TextColor = Colors.White,
            Text = mRequestTransfer,
            BackgroundColor = ZenColor.SaveButtonBackground,
        };

        requestTransfer.Clicked += RequestTransfer_Clicked;
        requestTransferInEmptyList.Clicked += RequestTransfer_Clicked;
    }

    /// <summary>
    /// A new button is made for each popup. The AutomationId "auto" is how AdjustmentType_Clicked
    /// tells the two options apart and finds the other one. It starts in the save color, which
    /// matches autoSelected being reset to true.
    /// </summary>
    private EnhancedButton CreateAutoAdjustButton()
    {
        EnhancedButton autoAdjustButton = new EnhancedButton()
        {
            AutomationId = "auto",
            Text = mAuto,
            TextColor = Colors.White,
            BackgroundColor = ZenColor.SaveButtonBackground
        };
        autoAdjustButton.Clicked += AdjustmentType_Clicked;
        return autoAdjustButton;
    }

    /// <summary>
    /// The manual option starts in the cancel color, which marks it as not chosen while
    /// autoSelected is true.
    /// </summary>
    private EnhancedButton CreateManualAdjustButton()
    {
        EnhancedButton manualAdjustButton = new EnhancedButton()
        {
            AutomationId = "manual",
            Text = mManually,
            TextColor = Colors.White,
            BackgroundColor = ZenColor.CancelButtonBackground,
        };
        manualAdjustButton.Clicked += AdjustmentType_Clicked;
        return manualAdjustButton;
    }

    /// <summary>
    /// Switches autoSelected and the colors of the two options. The other button is found by its
    /// AutomationId among the children of the clicked button's parent Grid, so both buttons must
    /// stay in the same Grid. For example, pressing Manually sets autoSelected to false, paints
    /// Manually in the save color and paints Auto in the cancel color.
    /// </summary>
    async void AdjustmentType_Clicked(object sender, EventArgs e)
    {
        EnhancedButton currentButton = (EnhancedButton)sender;
        if (currentButton.AutomationId == "manual")
        {
            autoSelected = false;
            currentButton.BackgroundColor = ZenColor.SaveButtonBackground;
            EnhancedButton autoAdjustButton = ((Grid)currentButton.Parent).Children.FirstOrDefault(b => b is EnhancedButton && ((EnhancedButton)b).AutomationId == "auto") as EnhancedButton;
            if (autoAdjustButton != null)
            {
                autoAdjustButton.BackgroundColor = ZenColor.CancelButtonBackground;
            }
        }
        else
        {
            autoSelected = true;
            currentButton.BackgroundColor = ZenColor.SaveButtonBackground;
            EnhancedButton manualAdjustButton = ((Grid)currentButton.Parent).Children.FirstOrDefault(b => b is EnhancedButton && ((EnhancedButton)b).AutomationId == "manual") as EnhancedButton;
            if (manualAdjustButton != null) {
                manualAdjustButton.BackgroundColor = ZenColor.CancelButtonBackground;
            }
        }   
    }

    /// <summary>
    /// Handles a new request when the sender is a button, and an edit when the sender is the Edit
    /// SwipeItemView. In edit mode the popup leaves out the warehouse and replenishment choices and
    /// keeps only the required-by date and time.
    /// </summary>
    private async void RequestTransfer_Clicked(object sender, EventArgs e)
    {
        Grid transferContainer;
        Label selectWarehouseHeaderLabel;
        BoxView replenishmentTopLineSeparator;
        Label replenishmentOpitonHeaderLabel;
        Grid replenishmentOptionStack;

        BoxView replenishmentBottomLineSeparator;

        WarehouseComboBox warehouseComboBox;
        bool cancelPressed = false;
        EnhancedButton cancelButton;
        EnhancedButton submitButton;
        Grid transferButtonsHolder;

        Label requiredByLabel;
        StackLayout requiredByStack;

        BoxView requiredByTopLineSeparator;
        BoxView requiredByBottomLineSeparator;

        bool isEdit = false;
        TransferOrderReceive toReceive = null;
        TransferOrderRequest toRequest = null;
        // The CommandParameter is bound to the row's RequestOrReceive. Requests are looked up in
        // the local request store by OfflineRequestId, and receives through OfflineManager using
        // the last company id. If the lookup fails or finds nothing, both orders stay null and the
        // popup opens as a new request.
        if (sender is SwipeItemView)
        {
            try
            {
                SwipeItemView svi = (SwipeItemView)sender;
                TransferOrderRequestOrReceive item = (TransferOrderRequestOrReceive)(svi.CommandParameter);
                if (item.isRequest)
                {
                    toRequest = TransferOrderRequestDataAccess.GetTransferOrderRequests()?.Find(o => o.OfflineRequestId == item.offlineId);
                }
                else
                {
                    toReceive = OfflineManager.GetTransferOrderReceive(0, App.Settings.lastcompanyid, item.offlineId);
                }
            }
            catch (Exception ex)
            {
                await App.ReportException(ex, "Failed to get order for edit");
            }
        }

        isEdit = toReceive != null || toRequest != null;

        // The check comes after the edit lookup, so a second tap while the popup is being built or
        // pushed returns here without opening another popup.
        if (buttonPressed)
        {
            return;
        }
        buttonPressed = true;
        // A new request uses eight rows: header 50, separator 2, replenishment 100, separator 2,
        // required-by 50, separator 2, warehouse 200, and a star row for the buttons. An edit uses
        // five rows: header, separator, required-by, separator and buttons.
        transferContainer = new Grid()
        {
            RowDefinitions = isEdit ? new RowDefinitionCollection()
            {
                new RowDefinition {
                    Height = 50,
                },
                new RowDefinition {
                    Height = 2,
                },
                new RowDefinition {
                    Height = 50,
                },
                new RowDefinition {
                    Height = 2,
                },
                new RowDefinition {
                    Height = GridLength.Star
                },
            } : new RowDefinitionCollection()
            {
                new RowDefinition {
                    Height = 50,
                },
                new RowDefinition {
                    Height = 2,
                },
                new RowDefinition {
                    Height = 100,
                },
                new RowDefinition {
                    Height = 2,
                },
                new RowDefinition {
                    Height = 50,
                },
                new RowDefinition {
                    Height = 2,
                },
                new RowDefinition {
                    Height = 200,
                },
                new RowDefinition {
                    Height = GridLength.Star
                },
            }
        };

        selectWarehouseHeaderLabel = new Label()
        {
            Text = mSelecteWarehouse,
            FontSize = 25,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Start,
        };
        selectWarehouseHeaderLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);

        replenishmentTopLineSeparator = new BoxView()
        {
            Color = ZenColor.PopupLineSeperator,
            HeightRequest = 1,
            WidthRequest = 800
        };

        replenishmentOpitonHeaderLabel = new Label()
        {
            Text = mSelectReplenishmentOption,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Start,
            Padding = new Thickness(0,0,0,10)
        };
        replenishmentOpitonHeaderLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
        replenishmentOpitonHeaderLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);

        // The header spans both columns of row 0. Auto sits in column 0 and Manually in column 1
        // of row 1.
        replenishmentOptionStack = new Grid()
        {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Center
        };

        replenishmentOptionStack.AddWithSpan(replenishmentOpitonHeaderLabel, 0, 0, 1, 2);
        replenishmentOptionStack.Add(CreateAutoAdjustButton(), 0, 1);
        replenishmentOptionStack.Add(CreateManualAdjustButton(), 1, 1);

        replenishmentBottomLineSeparator = new BoxView()
        {
            Color = ZenColor.PopupLineSeperator,
            HeightRequest = 1,
            WidthRequest = 800
        };

        requiredByTopLineSeparator = new BoxView()
        {
            Color = ZenColor.PopupLineSeperator,
            HeightRequest = 1,
            WidthRequest = 800
        };

        // SelectedWhid is read when Submit is clicked. A value of 0 means no warehouse was chosen.
        warehouseComboBox = new WarehouseComboBox(true);

        cancelButton = new EnhancedButton()
        {
            BackgroundColor = ZenColor.CancelButtonBackground,
            TextColor = Colors.White,
            Text = mCancel,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.End
        };

        // cancelPressed is shared with Submit. After either button has started to close the popup,
        // further clicks on both buttons return early, so the modal is popped only once.
        cancelButton.Clicked += async (s, e) =>
        {
            if (cancelPressed)
                return;
            cancelPressed = true;
            await this.Navigation.PopModalAsync();
        };

        submitButton = new EnhancedButton()
        {
            BackgroundColor = ZenColor.SaveButtonBackground,
            TextColor = Colors.White,
            Text = mSubmit,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.End
        };

        submitButton.Clicked += async (s, e) =>
        {
            // The combo box entry is unfocused and the spinner started on the UI thread before the
            // selection is read.
            await this.Dispatcher.DispatchAsync(() =>
            {
                warehouseComboBox.UnfocusEntry();
                activityIndicator.IsRunning = true;
            });
            selectedWarehouseId = warehouseComboBox.SelectedWhid;
            // A new request with no warehouse selected returns and leaves the popup open. An edit
            // does not need a selection.
            if(cancelPressed || (selectedWarehouseId == 0 && !isEdit))
            {
                return;
            }
            
            // When editing, the warehouse always comes from the existing order's origin and not
            // from the combo box, which is not shown in that layout. A receive takes precedence
            // over a request.
            if(isEdit)
            {
                selectedWarehouseId = toReceive != null ? toReceive.OriginWarehouse.WarehouseId : toRequest.OriginWarehouse.WarehouseId;
            }
            
            // Set before the awaits that follow, so repeated Submit taps during navigation return
            // at the check above.
            cancelPressed = true;
            // The date is formatted with the invariant culture and the TimeSpan is appended, for
            // example a picked time of 2:30 PM adds "14:30:00". The string is then parsed with the
            // invariant culture, so the result does not depend on the device culture.
            string datetimeString = string.Format("{0} {1}", this.datePicker.Date.Value.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), timePicker.Time.ToString());
            DateTime dateTime = DateTime.Parse(datetimeString, CultureInfo.InvariantCulture);
            // The popup is closed first, and then the detail page is pushed onto this page's own
            // navigation stack.
            await this.Navigation.PopModalAsync();
            // The detail page gets the warehouse, the replenishment choice, the required-by value
            // and the edited order. The order not being edited stays null, and both are null for a
            // new request.
            TransferOrderRequestDetailPage detailPage = new TransferOrderRequestDetailPage(selectedWarehouseId, autoSelected, dateTime, toReceive, toRequest);
            await this.Dispatcher.DispatchAsync(() => {
                activityIndicator.IsRunning = false;
            });
            
            await this.Navigation.PushAsync(detailPage);
        };

        // In the edit layout the buttons sit at the top of the last star row. In the new layout
        // they sit at its bottom.
        transferButtonsHolder = new Grid()
        {
            VerticalOptions = isEdit ? LayoutOptions.Start : LayoutOptions.End,
            HorizontalOptions = LayoutOptions.Fill,
        };

        transferButtonsHolder.Add(cancelButton, 0, 0);
        transferButtonsHolder.Add(submitButton, 1, 0);

        requiredByLabel = new Label()
        {
            Text = mRequiredBy,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Fill,
        };

        requiredByLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
        requiredByLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);

        // A new request starts at today. An edited request uses its RequiredBy. An edited receive
        // parses the DateTime of its RequiredBy back from its string form, and uses today when
        // RequiredBy is absent.
        datePicker = new DatePicker()
        {
            Date = !isEdit ? DateTime.Today : (toRequest != null ? toRequest.RequiredBy : (toReceive.RequiredBy != null ? DateTime.Parse(toReceive.RequiredBy?.DateTime.ToString()) : DateTime.Today)),
            Format = "MM/dd/yyyy",
            HorizontalOptions = LayoutOptions.Fill,
        };
        datePicker.SetAppThemeColor(DatePicker.TextColorProperty, Colors.Black, Colors.White);
        timePicker = new TimePicker()
        {
            Format = "h:mm tt",
            HorizontalOptions = LayoutOptions.Fill,
        };
        timePicker.SetAppThemeColor(DatePicker.TextColorProperty, Colors.Black, Colors.White);
        // The time is copied from the edited order by formatting HH:mm:ss and parsing that text as
        // a TimeSpan. For example, 14:05 becomes "14:05:00", which is 14 hours and 5 minutes. A
        // receive without RequiredBy falls back to Today, which gives 00:00:00.
        if(isEdit)
        {
            DateTime dateTime = DateTime.Today;
            if (toReceive?.RequiredBy != null)
            {
                dateTime = DateTime.Parse(toReceive.RequiredBy?.DateTime.ToString());
            }
            timePicker.Time = toRequest != null ? TimeSpan.Parse(toRequest.RequiredBy.ToString("HH:mm:ss")) : TimeSpan.Parse(dateTime.ToString("HH:mm:ss"));
        }


        requiredByStack = new StackLayout()
        {
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.Fill,
            Children =
            {
                requiredByLabel,
                datePicker,
                timePicker
            }
        };

        requiredByBottomLineSeparator = new BoxView()
        {
            Color = ZenColor.PopupLineSeperator,
            HeightRequest = 1,
            WidthRequest = 800
        };

        // The edit layout places the replenishment bottom separator in row 1 and the required-by
        // top separator in row 3. It does not use the replenishment options or the combo box.
        if(!isEdit)
        {
            transferContainer.Add(selectWarehouseHeaderLabel, 0, 0);
            transferContainer.Add(replenishmentTopLineSeparator, 0, 1);
            transferContainer.Add(replenishmentOptionStack, 0, 2);
            transferContainer.Add(replenishmentBottomLineSeparator, 0, 3);
            transferContainer.Add(requiredByStack, 0, 4);
            transferContainer.Add(requiredByTopLineSeparator, 0, 5);
            transferContainer.Add(warehouseComboBox, 0, 6);
            transferContainer.Add(transferButtonsHolder, 0, 7);
        }
        else
        {
            transferContainer.Add(selectWarehouseHeaderLabel, 0, 0);
            transferContainer.Add(replenishmentBottomLineSeparator, 0, 1);
            transferContainer.Add(requiredByStack, 0, 2);
            transferContainer.Add(requiredByTopLineSeparator, 0, 3);
            transferContainer.Add(transferButtonsHolder, 0, 4);
        }

        // Resets the choices for each popup so that a warehouse or manual option from an earlier
        // popup does not carry over. This matches the starting colors of the two option buttons.
        selectedWarehouseId = 0;
        autoSelected = true;

        transferContainer.RowSpacing = 10;
        // The ScrollView lets the fixed rows scroll on short screens. In the new layout they add
        // up to 406 units, plus 70 units of row spacing across the 7 gaps.
        var popup = new PopupElement(new ScrollView
        {
            Content = transferContainer
        });
        popup.HideSoftInputOnTapped = true;
        // The finally block clears the guard whether the push succeeds or throws, so the button
        // stays usable either way.
        try
        { 
            await this.Navigation.PushModalAsync(popup);
        }
        finally
        {
            buttonPressed = false;
        }
    }

    private void SetupLabels()
    {
        headerLabel = new Label
        {
            Text = mActiveRequests,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            FontAttributes = FontAttributes.Bold,
            FontSize = 20
        };

        headerLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.ListHeaderBackground, ZenColor.ListHeaderBackgroundDark);
        headerLabel.SetAppThemeColor(Label.TextColorProperty, ZenColor.ListHeaderText, ZenColor.ListHeaderTextDark);
    }

    private void SetupStacks()
    {
        headerStack = new StackLayout()
        {
            Children =
            {
                headerLabel,
            },
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Fill
        };

        // Label.BackgroundColorProperty is the inherited VisualElement property, so it also sets
        // the StackLayout's background for each theme.
        headerStack.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.ListHeaderBackground, ZenColor.ListHeaderBackgroundDark);
    }

    /// <summary>
    /// Builds the Cancel and Edit swipe actions for a row. Each action is a 75 by 75 cell holding
    /// an icon glyph and an uppercase caption. Both CommandParameters are bound to bindingPath on
    /// the row's item, so the handlers receive its TransferOrderRequestOrReceive.
    /// </summary>
    private SwipeItems SetupSwipeItems(string bindingPath)
    {
        Border editAction = new Border
        {
            Content = new Grid
            {
                RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition { Height = 75 },
                },
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition { Width = 75 }
                },
                Children =
                {
                    new Label
                    {
                        FontFamily = "GoogleIcons",
                        Text = "\uE3C9",
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center,
                        FontSize = 30,
                        BackgroundColor = ZenColor.SaveButtonBackground,
                        TextColor = Colors.White

                    },
                    new Label { 
                        Text = mEdit.ToUpper(),
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.End,
                        FontAttributes = FontAttributes.Bold,
                        FontSize = 15 ,
                        BackgroundColor = ZenColor.SaveButtonBackground,
                        TextColor = Colors.White
                    },
                },
                BackgroundColor = ZenColor.SaveButtonBackground,
            },
            StrokeThickness = 2,
            Padding = new Thickness(5,5),
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            BackgroundColor = ZenColor.SaveButtonBackground,
        };
        // The stroke follows the page background, so the border around each action blends into the
        // page in both themes.
        editAction.SetAppThemeColor(Border.StrokeProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

        Border deleteAction = new Border
        {
            Content = new Grid
            {
                RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition { Height = 75 },
                },
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition { Width = 75 }
                },
                Children =
                {
                    new Label
                    {
                        FontFamily = "GoogleIcons",
                        Text = "\uE5C9",
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center,
                        FontSize = 30,
                        BackgroundColor = ZenColor.CancelButtonBackground,
                        TextColor = Colors.White

                    },
                    new Label {
                        Text = mCancel.ToUpper(),
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.End,
                        FontAttributes = FontAttributes.Bold,
                        FontSize = 15 ,
                        BackgroundColor = ZenColor.CancelButtonBackground,
                        TextColor = Colors.White
                    },
                },
                BackgroundColor = ZenColor.CancelButtonBackground,
            },
            StrokeThickness = 2,
            Padding = new Thickness(5, 5),
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            BackgroundColor = ZenColor.CancelButtonBackground,
        };
        deleteAction.SetAppThemeColor(Border.StrokeProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

        SwipeItemView editItem = new SwipeItemView
        {
            Content = editAction
        };

        SwipeItemView deleteItem = new SwipeItemView
        {
            Content = deleteAction
        };

        // RequestTransfer_Clicked treats a SwipeItemView sender as an edit, which is why the Edit
        // action reuses the button handler.
        editItem.Invoked += RequestTransfer_Clicked;
        deleteItem.Invoked += Delete_Invoked;

        editItem.SetBinding(SwipeItemView.CommandParameterProperty, bindingPath);
        deleteItem.SetBinding(SwipeItemView.CommandParameterProperty, bindingPath);
        // Create a SwipeItems object
        SwipeItems swipeItems = new SwipeItems();
        // Cancel is added before Edit, so it comes first in the revealed items.
        swipeItems.Add(deleteItem);
        swipeItems.Add(editItem);
        return swipeItems;
    }

    /// <summary>
    /// After the user confirms with Yes, the row is cancelled. A request is deleted from local
    /// storage. A receive is marked as cancelled and sent to the server, or stored locally when the
    /// server call raises OfflineException. Answering No does nothing.
    /// </summary>
    async void Delete_Invoked(object sender, EventArgs e)
    {
        SwipeItemView svi = (SwipeItemView)sender;
        TransferOrderRequestOrReceive item = (TransferOrderRequestOrReceive)(svi.CommandParameter);
        ZenAlert cancelRequestAlert = new ZenAlert(mCancelWarehouseTransferRequestHeader, mCancelWarehouseTransferRequestBody, mYes, mNo);
        await cancelRequestAlert.DisplayZenAlert();
        if (cancelRequestAlert.Result)
        {
            TransferOrderReceiveOffline order = null;
            if (item.isRequest)
            {
                // A request row is removed locally, then the list is reloaded.
                TransferOrderRequestDataAccess.DeleteTransferOrderRequestById(item.offlineId);
                await ReloadList();
            }
            else
            {
                // If the receive cannot be loaded from offline storage, the handler stops without
                // cancelling anything.
                order = TransferOrderReceiveDataAccess.GetOfflineTransferOrderReceive(0, App.Settings.lastcompanyid, item.offlineId);
                if (order == null)
                {
                    return;
                }
                // The cancellation fields are set on the local record first, so the offline branch
                // below can save the same record.
                order.Cancelled = true;
                order.CancelledDate = DateTime.Now;
                order.CancelledByUserId = App.LoggedInUser.userid;
                order.CancelledByUserName = App.LoggedInUser.userloginname;
                // The edit record carries the company, the offline receive id and the current
                // user, and isCancelEdit marks it as a cancellation.
                EditedOfflineTransferOrderRequest edit = new EditedOfflineTransferOrderRequest()
                {
                    companyId = order.CompanyId,
                    offlineTransferOrderId = order.OfflineTransferOrderReceiveId,
                    isCancelEdit = true,
                    userId = App.LoggedInUser.userid,
                    userName = App.LoggedInUser.userloginname
                };
                try
                {
                    if (order != null)
                    {
                        await this.Dispatcher.DispatchAsync(() => activityIndicator.IsRunning = true);
                        // The server cancel is tried first. After it succeeds, the offline receive
                        // cache is saved again and the list reloaded, so the cancelled order drops
                        // out of the list.
                        await RestManager.CancelTransferOrders(order.TransferOrderId, edit);
                        await OfflineManager.SaveTransferOrderReceivesOffline();
                        await ReloadList();
                    }
                }
                catch (OfflineException)
                {
                    // When offline, both the updated receive and the edit record are stored
                    // locally before the reload. The reload's finally block stops the spinner
                    // started here.
                    await this.Dispatcher.DispatchAsync(() => activityIndicator.IsRunning = true);
                    TransferOrderReceiveDataAccess.UpdateTransferOrderReceive(order);
                    TransferOrderRequestDataAccess.SaveEditedTransferOrderRequest(edit);
                    await ReloadList();
                }
                catch (ApiException ex)
                {
                    // An API error shows its own code and message. Other failures show a fixed
                    // message and are also reported.
                    await new ZenAlert(ex.Code, ex.Message, mOk, "").DisplayZenAlert();
                }
                catch (Exception ex)
                {
                    await new ZenAlert("Cancel Error", "There was an error cancelling the transfer order", mOk, "").DisplayZenAlert();
                    await App.ReportException(ex, "Failed to cancel transfer order");
                }
            }
        }
    }

    /// <summary>
    /// Configures the list with the Active Requests header, a message shown when the list is empty,
    /// the row template and single selection. ItemsSource is bound to ExistingRequests with this
    /// page as the binding context.
    /// </summary>
    private void SetupCollectionView()
    {
        Label noTransfersInProgressLabel = new Label
        {
            Text = mNoTransfersInProgress
        };
        noTransfersInProgressLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
        requests = new CollectionView()
        {
            Header = headerStack,
            EmptyView = new ContentView()
            {
                Content = new StackLayout()
                {
                    Children =
                    {
                        noTransfersInProgressLabel
                    },
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    Spacing = 10
                }
            }
        };

        requests.ItemTemplate = new DataTemplate(() =>
        {
                // One SwipeView per row. Its AutomationId is bound to the item's offlineId, which
                // is the key Requests_SelectionChanged uses to open or close this row.
                SwipeView swInner = new SwipeView()
                {
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill,
                };

                swInner.SetBinding(SwipeView.AutomationIdProperty, "RequestOrReceive.offlineId");
                swipeViewList.Add(swInner);

                // Reveal mode keeps the row content in place while the actions show beside it.
                // Close shuts the row after an action is invoked.
                var swipeItem = SetupSwipeItems("RequestOrReceive");
                swipeItem.Mode = SwipeMode.Reveal;
                swipeItem.SwipeBehaviorOnInvoked = SwipeBehaviorOnInvoked.Close;
                swInner.LeftItems = swipeItem;

                // Three 25-unit rows hold the transfer number, the required-by value and the
                // origin warehouse. The columns are a half-star caption column, a star value
                // column and a 30-unit column for the arrow.
                Grid rowGrid = new Grid
                {
                    RowDefinitions = new RowDefinitionCollection
                    {
                        new RowDefinition { Height = 25 },
                        new RowDefinition { Height = 25 },
                        new RowDefinition { Height = 25 },
                    },
                    ColumnDefinitions = new ColumnDefinitionCollection
                    {
                        new ColumnDefinition { Width = new GridLength(.5, GridUnitType.Star) },
                        new ColumnDefinition { Width = GridLength.Star },
                        new ColumnDefinition { Width = 30 },
                    },
                    Padding = 5,
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill,
                };

                Label requiredByLeftLabel = new Label()
                {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    MaxLines = 1
                };
                requiredByLeftLabel.Text = mRequiredBy;
                requiredByLeftLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
                requiredByLeftLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

                Label requiredByLabel = new Label()
                {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    
                };
                // Bound to the item's RequiredBy property. For receives, a missing date was left
                // at the default value when the row was built.
                requiredByLabel.SetBinding(Label.TextProperty, "RequiredBy");
                requiredByLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
                requiredByLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

                Label originLabel = new Label()
                {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    Text = mOrigin
                };
                originLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
                originLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

                Label originWarehouseNameLabel = new Label()
                {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    LineBreakMode = LineBreakMode.TailTruncation,
                    MaxLines = 1
                };
                originWarehouseNameLabel.SetBinding(Label.TextProperty, "OriginWarehouse.WarehouseName");
                originWarehouseNameLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
                originWarehouseNameLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);


                // The caption comes from a Lexicon field, followed by a colon.
                Label transferOrderNoLabel = new Label()
                {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                    Text = $"{Lexicon.GetField("TRANSFERORDER", "COFTRANSFERNO")}:"
                };
                transferOrderNoLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
                transferOrderNoLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

                Label transferOrderIdLabel = new Label()
                {
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center,
                };
                transferOrderIdLabel.SetBinding(Label.TextProperty, "TransferOrderId");
                transferOrderIdLabel.SetAppThemeColor(Label.TextColorProperty, Colors.Black, Colors.White);
                transferOrderIdLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

                Label rightArrowLabel = new Label
                {
                    FontFamily = "GoogleIcons",
                    Text = "\uE315",
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.Center,
                    FontSize = 40,
                    TextColor = ZenColor.SaveButtonBackground,
                };

                rightArrowLabel.SetAppThemeColor(Label.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

                rowGrid.Add(transferOrderNoLabel, 0, 0);
                rowGrid.Add(transferOrderIdLabel, 1, 0);

                rowGrid.Add(requiredByLeftLabel, 0, 1);
                rowGrid.Add(requiredByLabel, 1, 1);

                rowGrid.Add(originLabel, 0, 2);
                rowGrid.Add(originWarehouseNameLabel, 1, 2);

                // The arrow takes column 2 and spans all three rows, so it is centered vertically
                // on the row.
                rowGrid.AddWithSpan(rightArrowLabel, 0, 2, 3, 1);
                rowGrid.SetAppThemeColor(Grid.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);

                Border holder = new Border
                {
                    StrokeThickness = 2,
                    Padding = new Thickness(5, 5),
                    HorizontalOptions = LayoutOptions.Fill,
                    VerticalOptions = LayoutOptions.Fill,
                    Stroke = ZenColor.CancelButtonBackground,
                    BackgroundColor = ZenColor.SaveButtonBackground,
                    Content = rowGrid
                };
                // These theme-aware values replace the fixed Stroke and BackgroundColor given in
                // the initializer.
                holder.SetAppThemeColor(Border.StrokeProperty, ZenColor.GridCellBackground, ZenColor.GridCellBackgroundDark);
                holder.SetAppThemeColor(Border.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
                rightArrowLabel.BindingContext = swInner;

                swInner.Content = holder;
                return swInner;
        });

        requests.SetAppThemeColor(ContentView.BackgroundColorProperty, ZenColor.PageBackground, ZenColor.PageBackgroundDark);
        requests.BindingContext = this;
        requests.SetBinding(ItemsView.ItemsSourceProperty, "ExistingRequests");

        requests.SelectionMode = SelectionMode.Single;
        requests.SelectionChanged += Requests_SelectionChanged;
    }

    /// <summary>
    /// Selecting a row opens its swipe actions, and the previously selected row's actions are
    /// closed. Rows are found by matching offlineId as text against the SwipeView AutomationId, so
    /// selecting the item with offlineId 7 opens the SwipeView whose AutomationId is "7". A row
    /// that cannot be found is skipped. Any exception is reported, not thrown.
    /// </summary>
    async void Requests_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // get the selected & previous selected Inventory
        TransferOrderRequest oldSelection = e.PreviousSelection.FirstOrDefault() as TransferOrderRequest;
        TransferOrderRequest currentSelection = e.CurrentSelection.FirstOrDefault() as TransferOrderRequest;

        try
        {
            if (oldSelection != null)
            {
                SwipeView? foundOldSv = swipeViewList.Find((sv) => sv.AutomationId == oldSelection.RequestOrReceive.offlineId.ToString());
                if (foundOldSv != null)
                {
                    await this.Dispatcher.DispatchAsync(() => foundOldSv.Close());
                }
            }

            if (currentSelection != null)
            {
                SwipeView? foundNewSv = swipeViewList.Find((sv) => sv.AutomationId == currentSelection.RequestOrReceive.offlineId.ToString());
                if (foundNewSv != null)
                {
                    await this.Dispatcher.DispatchAsync(() => foundNewSv.Open(OpenSwipeItem.LeftItems));
                }
            }
        }
        catch (Exception ex)
        {
            await App.ReportException(ex, "SwipeView Not Found");
        }
    }

    /// <summary>
    /// Refills ExistingRequests on the UI thread. Receives are read on a background thread and
    /// requests are read directly. If either read fails, the failure is reported and that source
    /// stays empty, so the other source still shows. A token that is already cancelled when this
    /// starts throws out to the caller before anything is cleared.
    /// </summary>
    private async Task LoadDataList(CancellationToken token)
    {
        List<TransferOrderReceive> offlineReceives = new List<TransferOrderReceive>();
        List<TransferOrderRequest> offlineRequests = new List<TransferOrderRequest>();
        token.ThrowIfCancellationRequested();
        await this.Dispatcher.DispatchAsync(() => activityIndicator.IsRunning = true);
        if (ExistingRequests.Count > 0)
        {
            // The clear runs on the UI thread because the collection is bound to the visible list.
            await this.Dispatcher.DispatchAsync(ExistingRequests.Clear);
        }
        try
        {
            // Task.Run keeps the receive lookup off the UI thread. The result replaces the empty
            // default only when the lookup succeeds.
            offlineReceives = (await Task.Run(() => OfflineManager.GetTransferOrderReceives()));
        }
        catch (Exception ex)
        {
            await App.ReportException(ex, "Failed To Get Transfer Order Receives Initially");
        }

        try
        {
            offlineRequests = TransferOrderRequestDataAccess.GetTransferOrderRequests();
        }
        catch (Exception ex)
        {
            await App.ReportException(ex, "Failed To Get Transfer Order Requests Initially");
        }

        try
        {
            await this.Dispatcher.DispatchAsync(() =>
            {
                // Each receive is shown as a TransferOrderRequest row marked isRequest = false. A
                // receive without RequiredBy keeps the default requiredBy value.
                foreach (TransferOrderReceive toReceive in offlineReceives)
                {
                    // A cancellation stops this loop at its next check. The catch below stops the
                    // spinner, and the requests stage then stops at its own first check because
                    // the token stays cancelled.
                    token.ThrowIfCancellationRequested();
                    // For example, a receive with TransferOrderId 12 becomes a row showing "12",
                    // whose offlineId is the receive's OfflineTransferOrderReceiveId.
                    this.ExistingRequests.Add(new TransferOrderRequest()
                    {
                        originWarehouseId = toReceive.OriginWarehouse.WarehouseId,
                        originWarehouseName = toReceive.OriginWarehouse.WarehouseName,
                        destinationWarehouseId = toReceive.DestinationWarehouse.WarehouseId,
                        destinationWarehouseName = toReceive.DestinationWarehouse.WarehouseName,
                        requiredBy = toReceive.RequiredBy != null ? DateTime.Parse(toReceive.RequiredBy?.DateTime.ToString()) : default,
                        TransferOrderId = toReceive.TransferOrderId.ToString(),
                        RequestOrReceive = new TransferOrderRequestOrReceive()
                        {
                            offlineId = toReceive.OfflineTransferOrderReceiveId,
                            isRequest = false
                        }
                    });
                }
            });
        }
        catch (OperationCanceledException)
        {
            await this.Dispatcher.DispatchAsync(() => activityIndicator.IsRunning = false);
        }
        catch (Exception ex)
        {
            await App.ReportException(ex, "Failed To Add Offline Receives");
        }

        try
        {
            try
            {
                foreach (TransferOrderRequest request in offlineRequests)
                {
                    token.ThrowIfCancellationRequested();
                    // Each request is tagged here because the swipe bindings and the selection
                    // handler read RequestOrReceive from every row.
                    request.RequestOrReceive = new TransferOrderRequestOrReceive()
                    {
                        offlineId = request.OfflineRequestId,
                        isRequest = true
                    };
                }

                await this.Dispatcher.DispatchAsync(() =>
                {
                    // All requests are added in a single call after the tagging loop has finished.
                    // A cancellation during tagging adds none of them.
                    this.ExistingRequests.AddRange(offlineRequests);
                });
            }
            catch (OperationCanceledException)
            {
                await this.Dispatcher.DispatchAsync(() => activityIndicator.IsRunning = false);
            }
            catch(Exception ex)
            {
                await App.ReportException(ex, "Failed To Add Offline Requests");
            }
        }
        finally
        {
            // Stops the spinner once the requests stage ends, whatever happened there. The
            // receives stage handles its own exceptions above.
            await this.Dispatcher.DispatchAsync(() => activityIndicator.IsRunning = false);
        }
    }

    /// <summary>
    /// Cancels the previous load before starting a new one. For example, a pull-to-refresh during
    /// the Loaded reload cancels the first load's token, so that load stops adding rows, while the
    /// second load clears the list and fills it again. Nothing is loaded when ExistingRequests is
    /// null.
    /// </summary>
    public async Task ReloadList()
    {
        if (ExistingRequests != null)
        {
            // Cancel any existing load task
            if (_cts != null)
            {
                // The check avoids cancelling again a source that Unloaded has already cancelled.
                if (!_cts.IsCancellationRequested)
                {
                    _cts.Cancel();
                }
                _cts.Dispose();
            }

            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            await LoadDataList(token);
        }
    }
}
