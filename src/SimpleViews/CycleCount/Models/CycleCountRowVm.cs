using CommunityToolkit.Mvvm.ComponentModel;
using Core.Lang;
using SQLite;

namespace Core.SimpleViews.CycleCount.Models;

/// <summary>
/// One card of the cycle count list. It is read straight from the offlinecyclecount table
/// (CycleCountLocationCountDataAccess.GetOfflineCycleCountsMVVM), so the settable properties carry
/// that table's column names; the display members are computed from them.
/// </summary>
public class CycleCountRowVm : ObservableObject
{
    public int OfflineCycleCountId { get; set; }
    public int CycleCountId { get; set; }
    public int CompanyId { get; set; }
    public int WarehouseId { get; set; }
    public string WarehouseName { get; set; }
    public bool Claimed { get; set; }
    public int ClaimerUserId { get; set; }
    public string ClaimerUserName { get; set; }
    public DateTime DateStarted { get; set; }
    public bool InProgress { get; set; }
    public bool Completed { get; set; }
    public bool Approved { get; set; }
    public int LocationCount { get; set; }
    public int CompletedLocationCount { get; set; }
    public bool MadeOffline { get; set; }
    public string NotifyEmail { get; set; }

    private List<string> _locationNames = new();
    /// <summary>
    /// Names of the count's locations, shown as chips on the card.
    /// </summary>
    [Ignore]
    public List<string> LocationNames
    {
        get => _locationNames;
        set => SetProperty(ref _locationNames, value ?? new List<string>());
    }

    /// <summary>
    /// A count made offline has no server id yet, so it is shown as pending.
    /// </summary>
    [Ignore]
    public string CycleCountIdDispaly => CycleCountId > 0
        ? $"{Lexicon.GetConcept("CYCLECOUNT", false)} #{CycleCountId}"
        : $"{Lexicon.GetConcept("CYCLECOUNT", false)} (offline)";

    [Ignore]
    public string ProgressDisplay => $"{CompletedLocationCount} of {LocationCount} locations counted";

    [Ignore]
    public string StatusDisplay
    {
        get
        {
            if (Completed)
                return "Completed";
            if (!Claimed || ClaimerUserId == 0)
                return "Unclaimed";
            if (App.LoggedInUser != null && ClaimerUserId == App.LoggedInUser.userid)
                return "Claimed by you";
            return string.IsNullOrEmpty(ClaimerUserName) ? "Claimed" : $"Claimed by {ClaimerUserName}";
        }
    }

    [Ignore]
    public string DateStartedStr => DateStarted == DateTime.MinValue ? "" : DateStarted.ToString("MMM d");

    /// <summary>
    /// Fraction of locations counted, 0 to 1, for the progress bar.
    /// </summary>
    [Ignore]
    public double Progress => LocationCount > 0 ? Math.Min(1.0, (double)CompletedLocationCount / LocationCount) : 0;

    /// <summary>
    /// True when the count is claimed by a user other than the one signed in.
    /// </summary>
    [Ignore]
    public bool IsClaimedByOther => Claimed && ClaimerUserId != 0 && App.LoggedInUser != null && ClaimerUserId != App.LoggedInUser.userid;
}
