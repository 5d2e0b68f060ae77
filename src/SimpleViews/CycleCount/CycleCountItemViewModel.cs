using CommunityToolkit.Mvvm.Input;
using Core.Classes;
using Core.SimpleViews.CycleCount.Models;
using Core.SimpleViews.CycleCount.Services;
using Core.SimpleViews.GeneralServices;
using Core.SimpleViews.Navigation;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Specialized;

namespace Core.SimpleViews.CycleCount;

/// <summary>
/// The item count of one location: the expected lines with any saved draft counts applied, plus
/// unexpected items added on the page. The count can be kept as a draft or completed.
/// </summary>
public class CycleCountItemViewModel : ZenViewModel, IAcceptParameter<CycleCountLocationRowVm>
{
    private readonly ICycleCountItemService _service;
    private readonly INavigationService _nav;
    private CycleCountLocationRowVm _location;
    private bool _loaded;

    /// <summary>
    /// Every line of the location. The page lists FilteredItems, which is this same collection: the
    /// page has no filter of its own.
    /// </summary>
    public ObservableCollection<CycleCountItemRowVm> Items { get; } = new();
    public ObservableCollection<CycleCountItemRowVm> FilteredItems => Items;

    private string _locationName = "";
    public string LocationName
    {
        get => _locationName;
        private set { _locationName = value; OnPropertyChanged(nameof(LocationName)); }
    }

    private string _progressDisplay = "";
    public string ProgressDisplay
    {
        get => _progressDisplay;
        private set { _progressDisplay = value; OnPropertyChanged(nameof(ProgressDisplay)); }
    }

    public IAsyncRelayCommand SaveDraftCommand { get; }
    public IAsyncRelayCommand CompleteCountCommand { get; }
    public IRelayCommand<CycleCountItemRowVm> EditItemCommand { get; }

    /// <summary>
    /// Raised when a line is tapped; the page opens its count editor.
    /// </summary>
    public event EventHandler<CycleCountItemRowVm> EditItemRequested;

    public CycleCountItemViewModel(ICycleCountItemService service, INavigationService nav)
    {
        _service = service;
        _nav = nav;

        SaveDraftCommand = new AsyncRelayCommand(SaveDraftAsync);
        CompleteCountCommand = new AsyncRelayCommand(CompleteCountAsync);
        EditItemCommand = new RelayCommand<CycleCountItemRowVm>(item =>
        {
            if (item != null)
                EditItemRequested?.Invoke(this, item);
        });

        Items.CollectionChanged += OnItemsChanged;
    }

    public Task ApplyParameterAsync(CycleCountLocationRowVm parameter)
    {
        _location = parameter;
        _loaded = false;
        LocationName = parameter?.LocationName ?? "";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Loads the expected lines and applies the saved draft: a draft line for an expected line
    /// sets its counts, any other draft line comes back as an unexpected line. Runs once per
    /// location, so counts entered on the page are not overwritten.
    /// </summary>
    public async Task LoadAsync()
    {
        if (_location == null || _loaded || IsBusy) return;
        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var rows = await _service.GetItemsForLocationAsync(_location.CycleCountLocationId, _location.OfflineCycleCountLocationId, _location.LocationId);
            var drafts = await _service.GetDraftCountsAsync(_location.CycleCountId, _location.OfflineCycleCountId,
                _location.CycleCountLocationId, _location.OfflineCycleCountLocationId);

            foreach (var draft in drafts)
            {
                var match = draft.IsUnexpected ? null : rows.FirstOrDefault(r => !r.IsUnexpected && r.SameStockAs(draft));
                if (match != null)
                {
                    match.Found = draft.Found;
                    match.Damaged = draft.Damaged;
                }
                else
                {
                    draft.IsUnexpected = true;
                    rows.Add(draft);
                }
            }

            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                Items.Clear();
                foreach (var row in rows)
                    Items.Add(row);
                UpdateProgress();
            });
            _loaded = true;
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
    /// Adds a line for an item found at the location that was not expected there.
    /// </summary>
    public void AddUnexpectedItem(CycleCountItemRowVm row)
    {
        if (row == null) return;
        row.IsUnexpected = true;
        Items.Add(row);
    }

    private async Task SaveDraftAsync()
    {
        if (_location == null || IsBusy) return;
        IsBusy = true;

        try
        {
            await _service.SaveDraftAsync(_location.CycleCountId, _location.OfflineCycleCountId,
                _location.CycleCountLocationId, _location.OfflineCycleCountLocationId,
                _location.LocationId, Items.ToList());
            _location.HasDraft = true;
            IsBusy = false;
            await _nav.DisplayAlert("Draft Saved", $"The counts for {LocationName} were saved as a draft.", "OK");
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            IsBusy = false;
            await _nav.DisplayAlert("Error", ex.Message, "OK");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Completes the location after a confirmation; for the count's last location it also asks for
    /// the email to notify. The page closes when done.
    /// </summary>
    private async Task CompleteCountAsync()
    {
        if (_location == null || IsBusy) return;

        var counted = Items.Count(i => i.IsCounted);
        var confirmed = await _nav.DisplayAlert("Complete Count",
            $"{counted} of {Items.Count} lines have counts. Complete the count for {LocationName}?",
            "Complete", "Cancel");
        if (!confirmed) return;

        var notifyEmail = "";
        if (_location.IsLastLocation)
        {
            notifyEmail = await _nav.DisplayPrompt("Notify",
                "Email address to notify when the count is complete (optional)",
                "OK", "Cancel", "name@example.com", 80, Keyboard.Email, _location.NotifyEmail ?? "");
            if (notifyEmail == null) return;
        }

        IsBusy = true;
        try
        {
            await _service.CompleteCountAsync(_location.CycleCountId, _location.OfflineCycleCountId,
                _location.CycleCountLocationId, _location.OfflineCycleCountLocationId,
                _location.LocationId, Items.ToList(), _location.IsLastLocation, notifyEmail.Trim());
        }
        catch (Core.Rest.ApiException ex)
        {
            IsBusy = false;
            await _nav.DisplayAlert("Error", ex.Message, "OK");
            return;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            IsBusy = false;
            await App.ReportException(ex);
            return;
        }
        finally
        {
            IsBusy = false;
        }

        await _nav.PopAsync();
    }

    private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
        {
            foreach (CycleCountItemRowVm item in e.OldItems)
                item.PropertyChanged -= OnItemPropertyChanged;
        }
        if (e.NewItems != null)
        {
            foreach (CycleCountItemRowVm item in e.NewItems)
                item.PropertyChanged += OnItemPropertyChanged;
        }
        UpdateProgress();
    }

    private void OnItemPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CycleCountItemRowVm.IsCounted))
            UpdateProgress();
    }

    private void UpdateProgress()
    {
        ProgressDisplay = $"{Items.Count(i => i.IsCounted)} of {Items.Count} items counted";
    }
}
