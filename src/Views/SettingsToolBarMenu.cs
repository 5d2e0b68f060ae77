/*
 * Adds toolbar items to a content page and handles what they do. On iOS the page gets only an
 * admin icon that opens AdminPage. On other platforms, depending on the flags and the user's
 * roles, it gets a one-to-one scanning toggle, a change-warehouse entry and a quick-sync entry,
 * placed in the secondary menu. Each toggle flips a flag in App.Settings, saves it through
 * DeviceSettingsDataAccess and swaps the item text between localized enable and disable labels, so
 * the text shows the current state. Quick sync runs the full data pipeline on a background thread,
 * guarded by SyncManager.IsSyncing, and then refreshes whatever page is current.
 */
using Core.Lang;
using Core.Helpers;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using static Core.ZenLocalization.ZenStrings;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Networking;
using Core.AutomationIDs;

namespace Core.Views;

public class SettingsToolBarMenu
{
    /// <summary>
    /// Set from the logged-in user's roles on each non-iOS call to AddSettingsToolBar.
    /// </summary>
    bool UserHasChangeWarehouseRole;
    /// <summary>
    /// Localized labels filled by InitLexicon. The toggle handlers compare the item text against
    /// these labels to decide which way to flip, so they must be set before any toggle item is
    /// built.
    /// </summary>
    private string mEnableOneToOne;
    private string mEnableBarcodeScanner;
    private string mSyncDatabase;
    private string mDisableOneToOne;
    private string mDisableBarcodeScanner;
    /// <summary>
    /// includeOneToOne and excludeChangeWarehouse only affect the non-iOS branch; on iOS only the
    /// admin item is added.
    /// </summary>
    public void AddSettingsToolBar(ContentPage contentPage, bool includeOneToOne = true, bool excludeChangeWarehouse = false, bool isDeleteable = false, bool showGearIcon = false, bool canRefresh = false)
    {
        if (DeviceInfo.Platform == DevicePlatform.iOS)
        {
            var admin = new ToolbarItem
            {
                ClassId = "admin",
                IconImageSource = "adminwhite.png",
                AutomationId = ToolbarIds.SettingsToolbar,
            };
            admin.Clicked += async (sender, e) =>
            {
                await contentPage.Navigation.PushAsync(new AdminPage(contentPage));
            };
            contentPage.ToolbarItems.Add(admin);
        }
        else
        {
            // Must run before OneToOneItem, which reads the label fields to set the initial text.
            InitLexicon();
            if (includeOneToOne){
                contentPage.ToolbarItems.Add(OneToOneItem(contentPage));
            }
            // Roles are looked up for App.LoggedInUser, so a user must be logged in before this
            // page builds its toolbar.
            List<Data.Roles> roles = Data.UserDataAccess.GetAllUserRoles(App.LoggedInUser.userid);
            UserHasChangeWarehouseRole = UserRoleManager.CheckChangeWarehouse(roles);
            if (UserHasChangeWarehouseRole && !excludeChangeWarehouse)
            {
                contentPage.ToolbarItems.Add(ChangeWarehouse(contentPage));
            }

            // Quick sync is added on every non-iOS page, regardless of the flags.
            contentPage.ToolbarItems.Add(SyncItem(contentPage));
        }
    }
    ToolbarItem ChangeWarehouse(ContentPage page = null)
    {
        ToolbarItem changeWarehouse = new ToolbarItem
        {
            AutomationId = ToolbarIds.ChangeWarehouseToolbar,
            Order = ToolbarItemOrder.Secondary,
            Text = "Change Warehouse"
        };
        changeWarehouse.Clicked += (sender, e) =>
        {
            Warehouse_Clicked(sender, e, page);
        };
        return changeWarehouse;
    }
    /// <summary>
    /// Requires internet access. When offline, it shows an alert if a page was given and then
    /// returns. When online, it resolves the change-warehouse modal from the service container and
    /// pushes it on the main thread, but only when a page is provided.
    /// </summary>
    internal async void Warehouse_Clicked(object sender, EventArgs e, ContentPage page = null)
    {
        if (Connectivity.NetworkAccess != NetworkAccess.Internet)
        {
            if(page !=null)
                await page.DisplayAlert("No Connection", "Please change warehouse when you have a network connection", "Ok");
            return;
        } 
        var modal = ServiceHelper.Services.GetRequiredService<Core.SimpleViews.Modals.ChangeWarehouse.ChangeWarehouseModal>();
        if (page != null)
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await page.Navigation.PushModalAsync(modal);
            });
        }
    }
    ToolbarItem OneToOneItem(ContentPage page = null)
    {
        ToolbarItem oneToOne = new ToolbarItem
        {
            AutomationId = ToolbarIds.OneToOneToolbar,
        };
        // A stored value of 1 means one-to-one scanning is on, so the item offers the disable
        // label; any other value offers the enable label.
        if (App.Settings.enableonetoonescanning == 1)
        {
            oneToOne.Text = mDisableOneToOne;

        }
        else
        {
            oneToOne.Text = mEnableOneToOne;
        }
        oneToOne.Order = ToolbarItemOrder.Secondary;
        oneToOne.Clicked += (sender, e) =>
        {
            OneToOne_Clicked(sender, e, page);
        };
        return oneToOne;
    }
    ToolbarItem BarcodeItem()
    {
        ToolbarItem barcode = new ToolbarItem();

        // Same labelling rule as the one-to-one item, driven by enablebarcodeapplication.
        if (App.Settings.enablebarcodeapplication == 1)
        {
            barcode.Text = this.mDisableBarcodeScanner;
        }
        else
        {
            barcode.Text = this.mEnableBarcodeScanner;
        }
        barcode.Order = ToolbarItemOrder.Secondary;
        barcode.Clicked += BarcodeScanning_Clicked;
        return barcode;
    }
    ToolbarItem SyncItem(ContentPage page = null)
    {
        ToolbarItem syncItem = new ToolbarItem
        {
            AutomationId = ToolbarIds.QuickSyncToolbar,
            Text = ZenLocalization.ZenStrings.QuickSync,
            Order = ToolbarItemOrder.Secondary
        };
        syncItem.Clicked += (sender, e) => { 
            SyncSetting_Clicked(sender, e, page); 
        };
        return syncItem;
    }
    /// <summary>
    /// The direction of the toggle comes from the item's current text rather than from the stored
    /// setting. Example: with the setting at 1, the item reads mDisableOneToOne, so a click stores
    /// 0, saves the settings and relabels the item mEnableOneToOne.
    /// </summary>
    void OneToOne_Clicked(object sender, EventArgs e, ContentPage page = null)
    {
        var item = (ToolbarItem)sender;
        var contentView = new ContentView();
        var al = new AbsoluteLayout();
        al.BackgroundColor = ZenColor.MenuBackground;
        al.Opacity = .9;
        AbsoluteLayout.SetLayoutBounds(al, new Microsoft.Maui.Graphics.Rect(50, 50, 100, 100));

        contentView.Content = al;
        if (item.Text == this.mDisableOneToOne)
        {
            App.Settings.enableonetoonescanning = 0;
            Core.Data.DeviceSettingsDataAccess.UpdateSettings(App.Settings);
            item.Text = this.mEnableOneToOne;
        }
        else
        {
            App.Settings.enableonetoonescanning = 1;
            Core.Data.DeviceSettingsDataAccess.UpdateSettings(App.Settings);
            item.Text = this.mDisableOneToOne;
            // Handle cross-platform related Device focus change
            if (typeof(ReceivePOPage) == page.GetType())
            {
                // When scanning is switched on, the page's static search bar is unfocused and then
                // focused again 150 ms later on the main thread.
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    ReceivePOPage.itemSearchBar.SearchBar.Unfocus();
                    await Task.Delay(150);
                    ReceivePOPage.itemSearchBar.SearchBar.Focus();
                });
            }
            else if (typeof(ReceiveWithoutPOItemsPage) == page.GetType())
            {
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    ReceiveWithoutPOItemsPage.itemSearchBar.SearchBar.Unfocus();
                    await Task.Delay(150);
                    ReceiveWithoutPOItemsPage.itemSearchBar.SearchBar.Focus();
                });
            }
            else if (typeof(PickCOPage) == page.GetType())
            {
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    PickCOPage.orderSearchBar.SearchBar.Unfocus();

                    await Task.Delay(150);
                    //Note: Disabling then Enabling devscan will attach
                    //Items from lastest searchbar bindings into the new devscan model
                    //As a result, it scans in the searchbues without searching it
                    //thus allow user to scan in several items before manually clicking into
                    //the searchbar and pressing enter.
                    PickCOPage.orderSearchBar.SearchBar.Focus();
                });
            }
            else if (typeof(PickTOPage) == page.GetType())
            {
                MainThread.BeginInvokeOnMainThread(async () =>
                {
                    PickTOPage.orderSearchBar.SearchBar.Unfocus();

                    await Task.Delay(150);
                    //Note: Disabling then Enabling devscan will attach
                    //Items from lastest searchbar bindings into the new devscan model
                    //As a result, it scans in the searchbues without searching it
                    //thus allow user to scan in several items before manually clicking into
                    //the searchbar and pressing enter.
                    PickTOPage.orderSearchBar.SearchBar.Focus();
                });
            }
        }
    }
    /// <summary>
    /// Toggles barcode scanning with the same text-driven rule: the disable label stores 0, any
    /// other text stores 1, and each change is saved at once.
    /// </summary>
    void BarcodeScanning_Clicked(object sender, EventArgs e)
    {
        var item = (ToolbarItem)sender;
        if (item.Text == this.mDisableBarcodeScanner)
        {
            App.Settings.enablebarcodeapplication = 0;
            Core.Data.DeviceSettingsDataAccess.UpdateSettings(App.Settings);
            item.Text = this.mEnableBarcodeScanner;
        }
        else
        {
            App.Settings.enablebarcodeapplication = 1;
            Core.Data.DeviceSettingsDataAccess.UpdateSettings(App.Settings);
            item.Text = this.mDisableBarcodeScanner;
        }
    }
    /// <summary>
    /// Acts on App.GetCurrentPage() on the main thread. Inventory, cycle-count and transfer-order
    /// pages are handled by type in a single if/else chain, either refreshed or popped. Picking and
    /// receiving pages are checked separately and told to refresh through messenger messages. Each
    /// branch catches its own exceptions, so the sync that calls this method is not affected by a
    /// failed refresh.
    /// </summary>
    public void RefreshCurrentPage()
    {
        var currentPage = App.GetCurrentPage();
        if (currentPage == null) return;
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            // Handle InventoryPages
            if (currentPage is Core.SimpleViews.Inventory.Views.InventoryPage invPage)
            {
                try
                {
                    await invPage.RefreshInventoryAsync();
                }
                catch (Exception)
                {

                }
            }
            // Handle CycleCount Page
            else if (currentPage is Core.SimpleViews.CycleCount.CycleCountItemPage ccItemPage)
            {
                try
                {
                    // Get the navigation stack
                    var navigationStack = ccItemPage.Navigation.NavigationStack;

                    // Find the index of the CycleCountListPage
                    int cycleCountListPageIndex = -1;

                    // Searches from the top of the stack down, so the CycleCountPage nearest the
                    // current page is found first.
                    for (int i = navigationStack.Count - 1; i >= 0; i--)
                    {
                        if (navigationStack[i] is Core.SimpleViews.CycleCount.CycleCountPage)
                        {
                            cycleCountListPageIndex = i;
                            break;
                        }
                    }

                    // If we found the page, remove all pages after it except for the last one
                    if (cycleCountListPageIndex >= 0)
                    {
                        var pagesToRemove = new List<Page>();

                        // Start after the CycleCountListPage and end before the last page
                        for (int i = cycleCountListPageIndex + 1; i < navigationStack.Count - 1; i++)
                        {
                            pagesToRemove.Add(navigationStack[i]);
                        }

                        // Remove the pages
                        foreach (var page in pagesToRemove)
                        {
                            ccItemPage.Navigation.RemovePage(page);
                        }

                        // pop to cc page
                        await ccItemPage.Navigation.PopAsync();
                    }
                    else
                    {
                        // If we can't find the specific page, just pop back to the previous page
                        await ccItemPage.Navigation.PopAsync();
                    }
                }
                catch (Exception)
                {

                }
            }
            else if (currentPage is Core.SimpleViews.CycleCount.CycleCountLocationPage ccLocationPage)
            {
                try
                {
                    // Pops without animation back to the page beneath the location page.
                    await ccLocationPage.Navigation.PopAsync(false);
                }
                catch (Exception)
                {

                }
            }
            else if (currentPage is Core.SimpleViews.CycleCount.CycleCountPage ccPage)
            {
                try
                {
                    await ccPage.RefreshDataAsync();
                }
                catch (Exception)
                {

                }
            }
            // RTO Page
            else if (currentPage is Core.SimpleViews.RequestTransferOrder.RequestTransferOrderPage rtoPage)
            {
                try
                {
                    await rtoPage.RefreshAsync();
                }
                catch (Exception)
                {

                }
            }

            // Handle PickingPage
            if (currentPage is Core.SimpleViews.Picking.Views.PickingPage)
            {
                try
                {
                    WeakReferenceMessenger.Default.Send(new MessageHelper<SimpleMessage>(new SimpleMessage("RefreshPickPage")));
                }
                catch (Exception)
                {

                }
            }

            // Handle ReceivePage
            if (currentPage is Core.SimpleViews.Receiving.Views.ReceivePage)
            {
                try
                {
                    WeakReferenceMessenger.Default.Send(new MessageHelper<SimpleMessage>(new SimpleMessage("RefreshReceivePage")));
                }
                catch (Exception)
                {

                }
            }
        });
    }
    /// <summary>
    /// Returns at once if a sync is already running or there is no internet. IsSyncing is set
    /// before the work starts and cleared in finally, so clicks during a sync are ignored and the
    /// flag is reset even when the sync fails.
    /// </summary>
    internal async void SyncSetting_Clicked(object sender, EventArgs e, ContentPage page = null)
    {
        if(SyncManager.IsSyncing){
            // already syncing return to calling page
            return;
        }
        if(Connectivity.NetworkAccess != NetworkAccess.Internet)
        {
            if(page != null)
                await page.DisplayAlert("No Connection", "Please sync when you have a network connection", "Ok");
            return;
        }
        SyncManager.IsSyncing = true;
        try
        {
            // The pipeline runs on a thread-pool thread in this order: process inventory data,
            // save offline table data, fetch the database list, then download those databases.
            await Task.Run(async () =>
            {
                await SyncManager.ProcessInventoryData(false).ConfigureAwait(false);
                await OfflineManager.SaveOfflineTableData(false).ConfigureAwait(false);
                var dbs = await SyncManager.GetZenDatabasesAsync(false);
                await SyncManager.DownloadDatabases(dbs, false);
                // When CheckValidWarehouse returns true, the sync ends here, so lastsync, the
                // lexicon rebuild, the settings save and the page refresh are all skipped.
                if (await SyncManager.CheckValidWarehouse()) return;
                // lastsync is stored in UTC and saved by the UpdateSettings call two lines below.
                App.Settings.lastsync = DateTime.UtcNow;
                Lexicon.Build();
                Core.Data.DeviceSettingsDataAccess.UpdateSettings(App.Settings);
                // Safe to call from the background thread because RefreshCurrentPage moves its own
                // work onto the main thread.
                RefreshCurrentPage();
            }).ConfigureAwait(false);
        }
        catch (OfflineException)
        {
            // this code is called if the offline exception popped up outside
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                // Because of ConfigureAwait(false), this catch may run on a thread-pool thread, so
                // the alert is sent to the main thread.
                if (page != null)
                    await page.DisplayAlert("Connection Lost", "Sync was interrupted. Please try again when you have a stable connection.", "Ok");
            });
        }
        catch (Exception)
        {
            // Any other exception ends the handler without an alert, and finally still clears
            // IsSyncing.
            return;
        }
        finally
        {
            SyncManager.IsSyncing = false;
        }
    }
    /// <summary>
    /// Copies the localized labels from ZenStrings, imported with a static using, into the fields
    /// the toggle handlers compare against.
    /// </summary>
    private void InitLexicon()
    {
        this.mEnableBarcodeScanner = EnableBarcodeScanner;
        this.mEnableOneToOne =  EnableOneToOneScanning;
        this.mSyncDatabase = SyncDatabase;
        this.mDisableBarcodeScanner = DisableBarcodeScanner;
        this.mDisableOneToOne = DisableOneToOneScanning;
    }
}
