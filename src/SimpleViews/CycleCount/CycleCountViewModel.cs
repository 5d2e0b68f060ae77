/*
 * Backs the cycle count list. LoadAsync and RefreshAsync both ask the service to refresh, then
 * read the counts and refill CycleCounts on the main thread. Opening a count checks who holds its
 * claim, claims it for the signed-in user when needed, and pushes the location page with the row.
 */
using CommunityToolkit.Mvvm.Input;
using Core.Classes;
using Core.Lang;
using Core.SimpleViews.CycleCount.Models;
using Core.SimpleViews.CycleCount.Services;
using Core.SimpleViews.Navigation;
using System.Collections.ObjectModel;

namespace Core.SimpleViews.CycleCount;

/// <summary>
/// The list of cycle counts. Opening one claims it for the signed-in user and shows its
/// locations.
/// </summary>
public class CycleCountViewModel : ZenViewModel
{
    private readonly ICycleCountService _service;
    private readonly INavigationService _nav;
    private bool _isNavigating;

    public ObservableCollection<CycleCountRowVm> CycleCounts { get; } = new();

    public IAsyncRelayCommand<CycleCountRowVm> OpenCycleCountCommand { get; }

    public CycleCountViewModel(ICycleCountService service, INavigationService nav)
    {
        _service = service;
        _nav = nav;

        OpenCycleCountCommand = new AsyncRelayCommand<CycleCountRowVm>(OpenCycleCountAsync);
    }

    /// <summary>
    /// Brings the offline copy up to date with the server when online, then shows it.
    /// </summary>
    public async Task LoadAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            await _service.RefreshAsync();
            await ShowCycleCountsAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            await App.ReportException(ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Pull to refresh: the same reload, run even while a load is showing the spinner.
    /// </summary>
    public async Task RefreshAsync()
    {
        // Unlike LoadAsync, this neither checks nor sets IsBusy, so it can overlap a load;
        // whichever finishes last decides the list.
        ErrorMessage = null;
        try
        {
            await _service.RefreshAsync();
            await ShowCycleCountsAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            await App.ReportException(ex);
        }
    }

    private async Task ShowCycleCountsAsync()
    {
        var rows = await _service.GetCycleCountsAsync();
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            CycleCounts.Clear();
            foreach (var row in rows)
                CycleCounts.Add(row);
        });
    }

    private async Task OpenCycleCountAsync(CycleCountRowVm row)
    {
        if (row == null || _isNavigating)
            return;

        _isNavigating = true;
        try
        {
            // A count held by someone else opens only for users with the claim-management role;
            // they fall through and take the claim over.
            if (row.IsClaimedByOther && !UserRoleManager.CheckManageCycleCountClaimRole())
            {
                await _nav.DisplayAlert("", $"This {Lexicon.GetConcept("CYCLECOUNT", false).ToLower()} is claimed by {row.ClaimerUserName}.", "OK");
                return;
            }

            // The claim call is skipped when this user already holds the claim. The row is updated
            // locally, so the list shows the new claimer without a reload.
            if (!row.Claimed || row.ClaimerUserId != App.LoggedInUser.userid)
            {
                // If claiming throws, the page is not pushed and the row keeps its old claim
                // fields.
                await _service.ClaimCycleCountAsync(row.CycleCountId, row.OfflineCycleCountId);
                row.Claimed = true;
                row.ClaimerUserId = App.LoggedInUser.userid;
            }

            await _nav.PushAsync<CycleCountLocationPage, CycleCountRowVm>(row);
        }
        catch (Core.Rest.ApiException ex)
        {
            // An ApiException's message goes to the user as an alert; other failures are reported
            // through App.ReportException.
            await _nav.DisplayAlert("", ex.Message, "OK");
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            await App.ReportException(ex);
        }
        finally
        {
            _isNavigating = false;
        }
    }
}
