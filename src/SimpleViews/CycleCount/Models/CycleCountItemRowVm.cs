using CommunityToolkit.Mvvm.ComponentModel;

namespace Core.SimpleViews.CycleCount.Models;

/// <summary>
/// One item line of a location count. The count page edits Found and Damaged in place, so the
/// counted and variance texts follow those two values.
/// </summary>
public class CycleCountItemRowVm : ObservableObject
{
    public int IMasterId { get; set; }
    public string Sku { get; set; }
    public string Description { get; set; }
    public string UOM { get; set; }
    public bool IsUnexpected { get; set; }
    public string Serial { get; set; }
    public string LotNumber { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public double ParLevel { get; set; }
    public ImageSource ItemImageSource { get; set; }

    private int _expected;
    public int Expected
    {
        get => _expected;
        set
        {
            if (SetProperty(ref _expected, value))
            {
                OnPropertyChanged(nameof(ExpectedDisplay));
                OnCountChanged();
            }
        }
    }

    private int _found;
    public int Found
    {
        get => _found;
        set
        {
            if (SetProperty(ref _found, value))
            {
                OnPropertyChanged(nameof(FoundDisplay));
                OnCountChanged();
            }
        }
    }

    private int _damaged;
    public int Damaged
    {
        get => _damaged;
        set
        {
            if (SetProperty(ref _damaged, value))
            {
                OnPropertyChanged(nameof(FoundDisplay));
                OnCountChanged();
            }
        }
    }

    /// <summary>
    /// Found minus expected; damaged units are part of what was found.
    /// </summary>
    public int Variance => Found - Expected;

    /// <summary>
    /// True once something was entered for the line.
    /// </summary>
    public bool IsCounted => Found > 0 || Damaged > 0;

    public string ExpectedDisplay => IsUnexpected ? "Unexpected item" : $"Expected: {Expected}";

    public string FoundDisplay => Damaged > 0 ? $"{Found} ({Damaged} dmg)" : Found.ToString();

    public string VarianceDisplay => Variance > 0 ? $"+{Variance}" : Variance.ToString();

    public Color VarianceColor => Variance == 0 ? Colors.Green : Variance < 0 ? Colors.Red : Colors.Orange;

    public string LotDisplay => string.IsNullOrEmpty(LotNumber) ? "" : $"Lot: {LotNumber}";

    public string SerialDisplay => string.IsNullOrEmpty(Serial) ? "" : $"SN: {Serial}";

    /// <summary>
    /// DateTime.MinValue stands for "no expiry", so it shows nothing.
    /// </summary>
    public string ExpirationDisplay => ExpirationDate.HasValue && ExpirationDate.Value != DateTime.MinValue
        ? $"Exp: {ExpirationDate.Value:d}"
        : "";

    public string ParLevelDisplay => ParLevel > 0 ? $"Par: {ParLevel:0.##}" : "";

    private void OnCountChanged()
    {
        OnPropertyChanged(nameof(Variance));
        OnPropertyChanged(nameof(IsCounted));
        OnPropertyChanged(nameof(VarianceDisplay));
        OnPropertyChanged(nameof(VarianceColor));
    }

    /// <summary>
    /// Lines match when they are the same item with the same lot, serial and expiry.
    /// </summary>
    public bool SameStockAs(CycleCountItemRowVm other)
    {
        return other != null
            && IMasterId == other.IMasterId
            && string.Equals(LotNumber ?? "", other.LotNumber ?? "", StringComparison.OrdinalIgnoreCase)
            && string.Equals(Serial ?? "", other.Serial ?? "", StringComparison.OrdinalIgnoreCase)
            && NormalDate(ExpirationDate) == NormalDate(other.ExpirationDate);
    }

    private static DateTime? NormalDate(DateTime? date)
    {
        return date.HasValue && date.Value != DateTime.MinValue ? date.Value.Date : null;
    }
}
