/*
 * Drives the location list of one claimed cycle count, whose row arrives through
 * ApplyParameterAsync. LoadAsync reads the locations and stamps each row with the count's ids and
 * notify email. It also marks the single remaining uncounted location and refills Locations on the
 * main thread. Opening a location pushes the item count page with its row, while removing one asks
 * for confirmation, calls the service and reloads. IsBusy keeps loads and removals from
 * overlapping, and _isNavigating keeps a double tap from pushing two pages.
 */
using CommunityToolkit.Mvvm.Input;
using Core.Classes;
using Core.Lang;
using Core.SimpleViews.CycleCount.Models;
using Core.SimpleViews.CycleCount.Services;
using Core.SimpleViews.GeneralServices;
using Core.SimpleViews.Navigation;
using System.Collections.ObjectModel;

namespace Core.SimpleViews.CycleCount;

/// <summary>
/// The locations of one claimed cycle count. A location still to count opens its item count; one
/// can also be taken out of the count.
/// </summary>
public class CycleCountLocationViewModel : ZenViewModel, IAcceptParameter<CycleCountRowVm>
{
    private readonly ICycleCountLocationService _service;
    private readonly INavigationService _nav;
    /// <summary>
    /// Null until ApplyParameterAsync runs; LoadAsync does nothing while it is null.
    /// </summary>
    private CycleCountRowVm _cycleCount;
    private bool _isNavigating;

    public ObservableCollection<CycleCountLocationRowVm> Locations { get; } = new();

    private string _title = "";
    public string Title
    {
        get => _title;
        private set { _title = value; OnPropertyChanged(nameof(Title)); }
    }

    private string _progressDisplay = "";
    public string ProgressDisplay
    {
        get => _progressDisplay;
        private set { _progressDisplay = value; OnPropertyChanged(nameof(ProgressDisplay)); }
    }

    public IAsyncRelayCommand<CycleCountLocationRowVm> OpenLocationCommand { get; }
    public IAsyncRelayCommand<CycleCountLocationRowVm> RemoveLocationCommand { get; }

    public CycleCountLocationViewModel(ICycleCountLocationService service, INavigationService nav)
    {
        _service = service;
        _nav = nav;

        OpenLocationCommand = new AsyncRelayCommand<CycleCountLocationRowVm>(OpenLocationAsync);
        RemoveLocationCommand = new AsyncRelayCommand<CycleCountLocationRowVm>(RemoveLocationAsync);
    }

    public Task ApplyParameterAsync(CycleCountRowVm parameter)
    {
        _cycleCount = parameter;
        Title = parameter?.CycleCountIdDispaly ?? "";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Shows the count's locations. When none is left to count, the page closes.
    /// </summary>
    public async Task LoadAsync()
    {
        // A load requested while another load or a removal is running is dropped, not queued.
        if (_cycleCount == null || IsBusy) return;
        IsBusy = true;
        ErrorMessage = null;
        var allCounted = false;

        try
        {
            var rows = await _service.GetCycleCountLocationsAsync(_cycleCount.CycleCountId, _cycleCount.OfflineCycleCountId);
            var remaining = rows.Count(r => !r.Completed);
            foreach (var row in rows)
            {
                // The rows carry the count's ids and email, so the item page, which receives only
                // the row, and the removal call both have them.
                row.CycleCountId = _cycleCount.CycleCountId;
                row.OfflineCycleCountId = _cycleCount.OfflineCycleCountId;
                row.NotifyEmail = _cycleCount.NotifyEmail;
                // For example, with four rows of which three are completed, remaining is 1 and the
                // one open row is marked last; with two open rows, neither is.
                row.IsLastLocation = !row.Completed && remaining == 1;
            }

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                Locations.Clear();
                foreach (var row in rows)
                    Locations.Add(row);
                // With five rows and two remaining, this reads "3 of 5 ... counted", using the
                // lower-cased term for location.
                ProgressDisplay = $"{rows.Count - remaining} of {rows.Count} {Lexicon.GetConcept("LOCATION").ToLower()} counted";
            });

            // Set only after a successful read, so a failed load leaves the page open.
            allCounted = remaining == 0;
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

        // The pop runs after the finally, once IsBusy is cleared; a count with no rows also has
        // remaining 0 and closes the page.
        if (allCounted)
        {
            await _nav.PopAsync();
        }
    }

    /// <summary>
    /// Pull to refresh: reloads the counts from the server (when online), then this count's
    /// locations.
    /// </summary>
    public async Task RefreshAsync()
    {
        try
        {
            // A refresh failure is only noted in ErrorMessage; the locations are loaded anyway.
            await _service.RefreshAsync();
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        await LoadAsync();
    }

    private async Task OpenLocationAsync(CycleCountLocationRowVm row)
    {
        if (row == null || _isNavigating)
            return;

        if (row.Completed)
        {
            await _nav.DisplayAlert("", $"{row.LocationName} has already been counted.", "OK");
            return;
        }

        _isNavigating = true;
        try
        {
            await _nav.PushAsync<CycleCountItemPage, CycleCountLocationRowVm>(row);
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

    private async Task RemoveLocationAsync(CycleCountLocationRowVm row)
    {
        // Completed rows are ignored even if the button is shown, and nothing runs while a load or
        // another removal is busy.
        if (row == null || row.Completed || IsBusy)
            return;

        var confirmed = await _nav.DisplayAlert("Remove Location",
            $"Remove {row.LocationName} from this {Lexicon.GetConcept("CYCLECOUNT", false).ToLower()}? Counts entered for it are discarded.",
            "Remove", "Cancel");
        if (!confirmed)
            return;

        var notifyEmail = "";
        if (row.IsLastLocation)
        {
            // The last location to count finishes the count, so the notify email is asked for here.
            notifyEmail = await _nav.DisplayPrompt("Notify",
                "Email address to notify when the count is complete (optional)",
                "OK", "Cancel", "name@example.com", 80, Keyboard.Email, row.NotifyEmail ?? "");
            // Cancel returns null and leaves the location in place; OK with an empty box goes on
            // with no email.
            if (notifyEmail == null)
                return;
        }

        IsBusy = true;
        try
        {
            await _service.RemoveLocationAsync(row.CycleCountId, row.OfflineCycleCountId,
                row.CycleCountLocationId, row.OfflineCycleCountLocationId, notifyEmail.Trim());
        }
        catch (Core.Rest.ApiException ex)
        {
            // An ApiException's message is shown to the user; other failures are reported.
            await _nav.DisplayAlert("", ex.Message, "OK");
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

        // Reloads whether or not the removal succeeded; removing the last open location leaves
        // none to count, and LoadAsync then closes the page.
        await LoadAsync();
    }
}
