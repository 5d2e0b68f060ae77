/*
 * Holds one editable line of a receipt made without a purchase order and raises change
 * notifications for the values a view binds to. Changes to Quantity, lot number, expiry date or
 * the SelectedSerials collection re-notify HasDetailMissing and the serial displays, because those
 * are computed from them. The required serial count is the whole part of Quantity times UomQty.
 * TryAddSerial enforces that limit and case-insensitive uniqueness before it adds a serial.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Microsoft.Maui.Controls;
using Core.Classes;
using Core.Data;

namespace Core.SimpleViews.Receiving.ViewModels;

public class ReceiveLineItemModel : ZenModel
{
    bool _isExpanded;
    public bool IsExpanded
    {
        get => _isExpanded;
        set { if (_isExpanded == value) return; _isExpanded = value; OnPropertyChanged(); }
    }

    public string Sku { get; init; } = "";
    public string Description { get; init; } = "";
    public string DefaultUom { get; init; } = "Each";
    public int ItemMasterId { get; init; }
    public decimal Price { get; init; }
    public bool IsSerialized { get; init; }
    public bool TrackLot { get; init; }
    public bool IsPerishable { get; init; }
    public int UomQty { get; set; } = 1;


    int _locationId;
    public int LocationId
    {
        get => _locationId;
        set
        {
            if (_locationId == value) return;
            // Zero is ignored, so the line keeps its previous location rather than being cleared.
            if (value == 0) return;
            _locationId = value; OnPropertyChanged();
        }
    }

    InvLocation? _location;
    public InvLocation? Location
    {
        get => _location;
        set
        {
            // Null is ignored. A new location also sets LocationId and LocationName from itself,
            // though LocationId still skips a zero ilid.
            if (value == null) return;
            if (value == _location) return;
            _location = value;
            LocationId = value.ilid;
            LocationName = value.ilname;
            OnPropertyChanged();
        }
    }
    string _locationName = "";
    public string LocationName
    {
        get => _locationName;
        set { if (_locationName == value) return; _locationName = value; OnPropertyChanged(); }
    }

    double _quantity;
    public double Quantity
    {
        get => _quantity;
        set
        {
            if (_quantity == value) return;
            // Negative input is clamped, so -3 stores 0.
            _quantity = Math.Max(0, value);
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasDetailMissing));
            OnPropertyChanged(nameof(SerialCountDisplay));
            OnPropertyChanged(nameof(ShowSerialChip));
            OnPropertyChanged(nameof(CanAddSerial));
        }
    }

    string? _lotNumber;
    public string? LotNumber
    {
        get => _lotNumber;
        set { if (_lotNumber == value) return; _lotNumber = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasDetailMissing)); }
    }

    DateTime? _expiryDate;
    public DateTime? ExpiryDate
    {
        get => _expiryDate;
        set { if (_expiryDate == value) return; _expiryDate = value; OnPropertyChanged(); OnPropertyChanged(nameof(ExpiryDisplay)); OnPropertyChanged(nameof(HasDetailMissing)); }
    }

    public string? ExpiryDisplay => ExpiryDate?.ToString("MM/dd/yyyy") ?? "";

    public ObservableCollection<string> SelectedSerials { get; } = [];

    public ReceiveLineItemModel()
    {
        // Adding or removing serials changes the counts behind these computed properties, so they
        // are re-notified here.
        SelectedSerials.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasDetailMissing));
            OnPropertyChanged(nameof(SerialCountDisplay));
            OnPropertyChanged(nameof(CanAddSerial));
        };
    }

    public bool ShowSerialChip => IsSerialized && Quantity > 0;
    /// <summary>
    /// The required serial count uses the whole part of Quantity times UomQty, so Quantity 2.7 with
    /// UomQty 6 needs 12 serials.
    /// </summary>
    public bool CanAddSerial => SelectedSerials.Count < (int)Quantity * UomQty;
    public string SerialCountDisplay => $"{SelectedSerials.Count} / {(int)Quantity * UomQty} serials";

    /// <summary>
    /// True when the line cannot be submitted: no quantity, a missing lot number or expiry date
    /// where those are tracked, or a serial count that differs from the required count.
    /// </summary>
    public bool HasDetailMissing
    {
        get
        {
            if (Quantity <= 0) return true;
            if (TrackLot && string.IsNullOrWhiteSpace(LotNumber)) return true;
            if (IsPerishable && !ExpiryDate.HasValue) return true;
            if (IsSerialized && SelectedSerials.Count != (int)Quantity * UomQty) return true;
            return false;
        }
    }

    public string StatusDisplay => "UOM: " + DefaultUom;

    public ImageSource ItemImageSource => ImageSource.FromUri(ItemMasterDataAccess.GetItemImageUriById(ItemMasterId));
 
    /// <summary>
    /// Returns an error message for the user, or null once the trimmed serial is added. The
    /// duplicate check ignores case.
    /// </summary>
    public string? TryAddSerial(string serial)
    {
        if (string.IsNullOrWhiteSpace(serial))
            return "Serial number cannot be empty.";

        serial = serial.Trim();

        if (!CanAddSerial)
            return $"Already entered {(int)Quantity} serial(s).";

        if (SelectedSerials.Any(s => s.Equals(serial, StringComparison.OrdinalIgnoreCase)))
            return $"Serial \"{serial}\" is already added.";

        SelectedSerials.Add(serial);
        return null; // success
    }
    
    /// <summary>
    /// Removal matches the exact stored string, so the case must match.
    /// </summary>
    public void RemoveSerial(string serial) => SelectedSerials.Remove(serial);
}
