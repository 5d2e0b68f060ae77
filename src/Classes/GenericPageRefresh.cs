/*
 * Refreshes or leaves whichever page is on screen, judged by the page's type and whether the
 * device has internet access. RefreshPage looks up the current page and queues the work on the
 * main thread. The first matching branch decides the action: reload the page's data, step back
 * through the cycle count pages, or, when offline, show an alert and return home.
 * NavigateToHomePageFromCurrentPage handles that return home by first showing the alert, then
 * closing every modal, and then popping to the root page.
 */
using Core.Elements;
using Core.Rest;
using Core.SimpleViews.CycleCount;
using Core.SimpleViews.Inventory.Views;
using Core.SimpleViews.MoveInventory;
using Core.SimpleViews.Picking.Views;
using Core.SimpleViews.Receiving.Views;
using Core.SimpleViews.RequestTransferOrder;
using Core.ZenLocalization;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Networking;
using System;
using System.Collections.Generic;

namespace Core.Classes;

public static class GenericPageRefresh
{

    /// <summary>
    /// Because this is async void, callers cannot await it, so RefreshPage's branches finish
    /// without waiting for the alert or the navigation.
    /// </summary>
    public static async void NavigateToHomePageFromCurrentPage(Page currentPage, string alertTitle, string alertMessage, string alertAccept, string alertCancel = "")
    {
        // A null or empty cancel text gives a one-button alert, and any other text gives two
        // buttons. The choice is not read, so the navigation below runs however the alert is
        // dismissed.
        if (String.IsNullOrEmpty(alertCancel))
        {
            await currentPage.DisplayAlert(alertTitle, alertMessage, alertAccept);
        }
        else
        {
            await currentPage.DisplayAlert(alertTitle, alertMessage, alertAccept, alertCancel);
        }

        // Modals are popped one at a time, and the loop stops only when PopModalAsync throws, for
        // example when no modal is left to pop.
        bool modalsOpen = true;
        while (modalsOpen)
        {
            try
            {
                await Application.Current.MainPage.Navigation.PopModalAsync();
            }
            catch (Exception ex)
            {
                modalsOpen = false;
            }
        }
        // Popping to the root runs only after the modals are gone, so the home page ends up
        // visible.
        await Application.Current.MainPage.Navigation.PopToRootAsync();
    }
    public static void RefreshPage(bool fromReconnect = false, bool changedWarehouse = false)
    {
        var currentPage = App.GetCurrentPage();

        // With no current page there is nothing to refresh or navigate away from.
        if (currentPage == null) return;

        // The localized texts are read here, before dispatching, and the main-thread lambda
        // captures them.
        string offlineToRootTitle = ZenStrings.OfflineCurrentPageToRootHeader;
        string offlineToRootMessage = ZenStrings.OfflineCurrentPageToRootBody;
        string offlineToRootAccept = ZenStrings.Ok;

        // The work is only queued, so RefreshPage returns before any refresh or navigation has
        // run.
        MainThread.BeginInvokeOnMainThread(async () =>
        {

            // Each branch also tests network access, so a page whose own condition fails matches
            // no other branch and nothing happens. For example, an InventoryPage while offline is
            // left as it is.
            if (currentPage is InventoryPage inventoryPage &&
               Connectivity.Current.NetworkAccess == NetworkAccess.Internet)
            {
                await inventoryPage.RefreshInventoryAsync();
            }
            else if (currentPage is CycleCountItemPage
                     && Connectivity.Current.NetworkAccess == NetworkAccess.Internet)
            {
                try
                {

                    var stack = currentPage.Navigation.NavigationStack;
                    int counterPageIndex = -1;
                    // The stack is searched from the top down, so the nearest CycleCountPage below
                    // the item page is found.
                    for (int i = stack.Count - 1; i >= 0; i--)
                    {
                        if (stack[i] is CycleCountPage)
                        {
                            counterPageIndex = i;
                            break;
                        }
                    }

                    if (counterPageIndex >= 0)
                    {
                        var pagesToRemove = new List<Page>();
                        // This removes the pages strictly between the CycleCountPage and the top
                        // page, then pops the top page. Example: [Home, CycleCountPage, Location,
                        // Item] drops Location, then pops Item, which leaves CycleCountPage
                        // showing.
                        for (int i = counterPageIndex + 1; i < stack.Count - 1; i++)
                        {
                            pagesToRemove.Add(stack[i]);
                        }

                        foreach (var p in pagesToRemove)
                        {
                            currentPage.Navigation.RemovePage(p);
                        }

                        await currentPage.Navigation.PopAsync(true);
                    }
                    else
                    {
                        // Without a CycleCountPage in the stack, the app only goes back one page.
                        await currentPage.Navigation.PopAsync(true);
                    }
                }
                catch (Exception ex)
                {
                }
            }
            else if (currentPage is CycleCountLocationPage cycleCountLocationsPage
                     && Connectivity.Current.NetworkAccess == NetworkAccess.Internet)
            {
                try
                {
                    // This goes back one page without animation.
                    await cycleCountLocationsPage.Navigation.PopAsync(false);
                }
                catch (Exception ex)
                {
                }
            }
            else if (currentPage is CycleCountPage cycleCountPage
                     && Connectivity.Current.NetworkAccess == NetworkAccess.Internet)
            {
                try
                {
                    await cycleCountPage.RefreshDataAsync();
                }
                catch (Exception ex)
                {
                }
            }
            else if (currentPage is RequestTransferOrderPage requestTransferOrderPage
                     && Connectivity.Current.NetworkAccess == NetworkAccess.Internet)
            {
                try
                {
                    await requestTransferOrderPage.RefreshAsync();
                }
                catch (Exception ex)
                {
                }
            }
            else if (currentPage is PickingPage pickingPage)
            {

                // Online, the page reloads and returns early, so the offline return home below
                // runs only without internet access.
                if (Connectivity.Current.NetworkAccess == NetworkAccess.Internet)
                {
                    try
                    {
                        await pickingPage.RefreshAsync();
                    }
                    catch (Exception ex)
                    {
                    }
                    return;
                }

                NavigateToHomePageFromCurrentPage(currentPage, offlineToRootTitle, offlineToRootMessage, offlineToRootAccept, "");
            }
            else if ((currentPage is PickItemPage ||
                        currentPage is SerialPickSheet)
                        && Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
            {

                // Item picking and serial sheets are acted on only when offline. Online, no branch
                // matches and the page stays as it is.
                NavigateToHomePageFromCurrentPage(currentPage, offlineToRootTitle, offlineToRootMessage, offlineToRootAccept, "");
            }
            else if (currentPage is MoveInventoryPage
                        && Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
            {
                NavigateToHomePageFromCurrentPage(currentPage, offlineToRootTitle, offlineToRootMessage, offlineToRootAccept, "");
            }
            else if (currentPage is ReceivePage receivePage &&
               Connectivity.Current.NetworkAccess == NetworkAccess.Internet)
            {
                try
                {
                    // The receive page is reloaded only when the device has internet access.
                    await receivePage.RefreshAsync();
                }
                catch (Exception ex)
                {
                }
            }
        });
    }
}
