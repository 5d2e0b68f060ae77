using CommunityToolkit.Mvvm.ComponentModel;
using Core.Data;

namespace Core.SimpleViews.MoveInventory;

/// <summary>
/// One stock record (item, lot, expiry) at the origin location, as a row of the Move Inventory
/// list. The operator chooses a quantity, ticks Move All, or scans serials; the row then turns
/// into one line of the move request.
/// </summary>
public class MoveInventoryModel : ObservableObject
{
    private double _quantity;
    private bool _moveAll;
    private bool _isGroupedChild;
    private double _savedQuantity;
    private List<string> _savedSerials = new();

    public int ItemMasterId { get; init; }
    public string Sku { get; init; } = "";
    public string Description { get; init; } = "";
    public string LotNumber { get; init; }
    public DateTime? ExpirationDate { get; init; }
    public bool HasLot { get; init; }
    public bool HasExpiry { get; init; }
    public bool IsSerialized { get; init; }
    public double InStock { get; init; }
    public double Allocated { get; init; }
    public string ImageName { get; init; } = "";

    /// <summary>Serials chosen for this row, in scan order.</summary>
    public List<string> SelectedSerials { get; } = new();

    /// <summary>
    /// Other records of the same item at this location (other lots or expiries) that move with
    /// this row while its Move All is on. They stay out of the visible list meanwhile.
    /// </summary>
    public List<MoveInventoryModel> GroupedSiblings { get; } = new();

    /// <summary>What may leave the origin: on hand less what is allocated to orders.</summary>
    public int Available => (int)Math.Max(0, Math.Floor(InStock - Allocated));

    /// <summary>Available of this row plus every grouped sibling.</summary>
    public int TotalAvailable => Available + GroupedSiblings.Sum(s => s.Available);

    public string DisplayAvailable => GroupedSiblings.Count > 0
        ? $"{TotalAvailable} ({GroupedSiblings.Count + 1} records)"
        : Available.ToString();

    public string ExpiryDisplay => ExpirationDate.HasValue ? ExpirationDate.Value.ToString("d") : "";

    public ImageSource ItemImageSource => string.IsNullOrWhiteSpace(ImageName)
        ? null
        : ImageSource.FromUri(new Uri($"{App.Settings.webserviceurl}/customer/{App.Settings.lastcompanyid}/images/items/{ImageName}"));

    public double Quantity
    {
        get => _quantity;
        set
        {
            var clamped = Math.Max(0, Math.Min(value, Available));
            if (_quantity == clamped) return;
            _quantity = clamped;
            OnPropertyChanged();
            RaiseStateChanged();
        }
    }

    /// <summary>
    /// Moves everything available on this row. The chosen quantity and serials are kept, so
    /// turning it off again shows them as they were.
    /// </summary>
    public bool MoveAll
    {
        get => _moveAll;
        set
        {
            if (_moveAll == value) return;
            _moveAll = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ShowQuantityControls));
            OnPropertyChanged(nameof(CanAddSerial));
            RaiseStateChanged();
        }
    }

    /// <summary>True while this row is nested under another row's Move All.</summary>
    public bool IsGroupedChild
    {
        get => _isGroupedChild;
        set
        {
            if (_isGroupedChild == value) return;
            _isGroupedChild = value;
            OnPropertyChanged();
        }
    }

    /// <summary>The row takes part in the move.</summary>
    public bool IsIncluded => MoveAll ? TotalAvailable > 0 : Quantity > 0;

    /// <summary>
    /// A serialized row moving a quantity needs exactly that many serials.
    /// </summary>
    public bool HasDetailMissing => IsSerialized && !MoveAll && SelectedSerials.Count != (int)Quantity;

    public string StatusDisplay
    {
        get
        {
            if (HasDetailMissing)
                return $"Serials {SelectedSerials.Count}/{(int)Quantity}";
            if (MoveAll)
                return GroupedSiblings.Count > 0 ? $"All {TotalAvailable} ({GroupedSiblings.Count + 1} records)" : $"All {Available}";
            return Quantity > 0 ? $"Move {Quantity}" : "Not moving";
        }
    }

    public bool ShowQuantityControls => !MoveAll;
    public bool ShowTrackingTags => HasLot || HasExpiry || IsSerialized;
    public bool ShowSerialChip => IsSerialized;
    public string SerialCountDisplay => $"{SelectedSerials.Count} / {(int)Quantity} serials";

    /// <summary>Another serial may be scanned: every available unit is not yet covered.</summary>
    public bool CanAddSerial => IsSerialized && !MoveAll && SelectedSerials.Count < Available;

    /// <summary>
    /// Builds a row from one record of GET inventory/{location}. The item master read by the
    /// REST layer (moveItemObj) supplies the tracking flags, SKU, description and image.
    /// </summary>
    public static MoveInventoryModel FromInventory(InvItemsRestObject item)
    {
        var master = item.moveItemObj?.itemMaster ?? ItemMasterDataAccess.GetItemMasterById(item.imasterid);
        return new MoveInventoryModel
        {
            ItemMasterId = item.imasterid,
            Sku = master?.imastersku ?? item.sku ?? "",
            Description = master?.imasterdesc ?? item.description ?? "",
            LotNumber = item.lotNumber,
            ExpirationDate = item.expirationDate,
            HasLot = master?.tracklot == 1,
            HasExpiry = master?.perishable == 1,
            IsSerialized = master?.serialized == 1,
            InStock = item.inStock,
            Allocated = item.allocated,
            ImageName = master?.imasterimage ?? "",
        };
    }

    /// <summary>
    /// Checks a serial for this row and adds it. Returns null when added, otherwise the reason it
    /// was refused. The serial must be in the local serials table for this item at the origin
    /// location and not reserved for an order or a transfer.
    /// </summary>
    public string TryAddSerial(string serial, int locationId)
    {
        var code = serial?.Trim();
        if (string.IsNullOrWhiteSpace(code))
            return "No serial number was entered.";
        if (!IsSerialized)
            return $"{Sku} is not a serialized item.";
        if (MoveAll)
            return $"Move All is on for {Sku}; every serial at this location moves.";
        if (SelectedSerials.Any(s => string.Equals(s, code, StringComparison.OrdinalIgnoreCase)))
            return $"Serial {code} has already been added.";
        if (SelectedSerials.Count >= Available)
            return $"Only {Available} of {Sku} can be moved from this location.";
        if (locationId <= 0)
            return "Select an origin location first.";
        if (!SerialDataAccess.CheckValidSerialNotReserved(code, locationId, ItemMasterId))
            return $"Serial {code} is not available for {Sku} at this location.";

        SelectedSerials.Add(code);
        if (SelectedSerials.Count > Quantity)
            Quantity = SelectedSerials.Count;
        RaiseSerialsChanged();
        return null;
    }

    public void RemoveSerial(string serial)
    {
        var index = SelectedSerials.FindIndex(s => string.Equals(s, serial, StringComparison.OrdinalIgnoreCase));
        if (index < 0) return;
        SelectedSerials.RemoveAt(index);
        RaiseSerialsChanged();
    }

    /// <summary>Backs up the quantity and serials before the row is swept into a Move All.</summary>
    public void SaveQuantity()
    {
        _savedQuantity = _quantity;
        _savedSerials = SelectedSerials.ToList();
    }

    /// <summary>Puts back what <see cref="SaveQuantity"/> backed up.</summary>
    public void RestoreQuantity()
    {
        SelectedSerials.Clear();
        SelectedSerials.AddRange(_savedSerials);
        _quantity = -1;
        Quantity = _savedQuantity;
        RaiseSerialsChanged();
    }

    /// <summary>Raises the displays that depend on the grouped siblings.</summary>
    public void RefreshGroupedDisplay()
    {
        OnPropertyChanged(nameof(TotalAvailable));
        OnPropertyChanged(nameof(DisplayAvailable));
        RaiseStateChanged();
    }

    /// <summary>
    /// The request line for this row. A Move All row with grouped siblings sends neither lot nor
    /// expiry, so every record of the item at the origin moves.
    /// </summary>
    public MoveLineItem ToLineItem()
    {
        var grouped = MoveAll && GroupedSiblings.Count > 0;
        return new MoveLineItem
        {
            ItemId = ItemMasterId,
            Sku = Sku,
            MoveAll = MoveAll,
            Quantity = MoveAll ? TotalAvailable : Quantity,
            LotNumber = grouped ? null : LotNumber,
            ExpirationDate = grouped ? null : ExpirationDate,
            SerialNumbers = IsSerialized && !MoveAll ? SelectedSerials.ToList() : new List<string>(),
        };
    }

    private void RaiseSerialsChanged()
    {
        OnPropertyChanged(nameof(SelectedSerials));
        OnPropertyChanged(nameof(SerialCountDisplay));
        OnPropertyChanged(nameof(CanAddSerial));
        RaiseStateChanged();
    }

    private void RaiseStateChanged()
    {
        OnPropertyChanged(nameof(IsIncluded));
        OnPropertyChanged(nameof(HasDetailMissing));
        OnPropertyChanged(nameof(StatusDisplay));
        OnPropertyChanged(nameof(SerialCountDisplay));
    }
}
