using System.Collections.ObjectModel;
using Core.Classes;
using Core.Data;
using Core.Rest;

namespace Core.SimpleViews.Picking.Models;

/// <summary>
/// One allocated line of a customer or transfer order on the pick page: what is allocated at
/// which location, what was picked before, and what is being picked in this session (a quantity,
/// or one entry per serial for serialized items).
/// </summary>
public class PickItemModel : ZenModel, ISerialPickItem
{
    private readonly ObservableCollection<PickEntryModel> _pickEntries = new();
    private ImageSource _itemImageSource;
    private bool _imageResolved;
    private bool _isActive;
    private double _sessionPickQuantity;

    public PickItemModel()
    {
        PickEntries = new ReadOnlyObservableCollection<PickEntryModel>(_pickEntries);
    }

    #region Source

    public int CustomerOrderItemId { get; init; }
    public int TransferOrderItemId { get; init; }
    public int ItemMasterId { get; init; }
    public string SKU { get; init; } = "";
    public string Description { get; init; } = "";
    public string Uom { get; init; } = "";
    public int LocationId { get; init; }
    public string LocationName { get; init; } = "";
    public string LotNumber { get; init; }
    public DateTime? ExpirationDate { get; init; }
    public bool Serialized { get; init; }

    /// <summary>
    /// The whole line: picked before plus still allocated.
    /// </summary>
    public double LineItemQuantity { get; init; }

    /// <summary>
    /// Picked before this session.
    /// </summary>
    public double PickedQuantity { get; init; }

    /// <summary>
    /// Allocated and not yet picked.
    /// </summary>
    public double AllocatedQuantity { get; init; }

    #endregion

    #region Display

    public bool HasLot => !string.IsNullOrWhiteSpace(LotNumber);

    /// <summary>
    /// A missing or minimum date counts as no expiry.
    /// </summary>
    public bool HasExpiry => ExpirationDate.HasValue && ExpirationDate.Value > DateTime.MinValue;

    public string ExpiryDisplay => HasExpiry ? ExpirationDate!.Value.ToString("MM/dd/yyyy") : "";

    /// <summary>
    /// Null when the item has no image, so the page shows its placeholder icon instead.
    /// </summary>
    public ImageSource ItemImageSource
    {
        get
        {
            if (_imageResolved)
                return _itemImageSource;
            _imageResolved = true;
            if (!string.IsNullOrEmpty(ItemMasterDataAccess.GetItemImageById(ItemMasterId)))
                _itemImageSource = ImageSource.FromUri(ItemMasterDataAccess.GetItemImageUriById(ItemMasterId));
            return _itemImageSource;
        }
    }

    /// <summary>
    /// The line last matched by a scan or search.
    /// </summary>
    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (_isActive == value) return;
            _isActive = value;
            OnPropertyChanged();
        }
    }

    public double Progress => LineItemQuantity <= 0
        ? 0
        : Math.Min(1, (PickedQuantity + SessionPickQuantity) / LineItemQuantity);

    public string PickedDisplay => $"{PickedQuantity + SessionPickQuantity:0} / {LineItemQuantity:0}";

    public bool IsComplete => LineItemQuantity > 0 && PickedQuantity + SessionPickQuantity >= LineItemQuantity;

    public string StatusDisplay =>
        IsComplete ? "Picked" :
        SessionPickQuantity > 0 ? "Picking" :
        PickedQuantity > 0 ? "Partial" : "To Pick";

    public Color StatusColor =>
        IsComplete ? Colors.Green :
        SessionPickQuantity > 0 || PickedQuantity > 0 ? Colors.Orange : Colors.Gray;

    #endregion

    #region Session pick

    /// <summary>
    /// At most what is still allocated can be picked in this session.
    /// </summary>
    public double MaxPickable => Math.Max(0, AllocatedQuantity);

    /// <summary>
    /// Quantity picked in this session, kept between 0 and MaxPickable. For serialized items it
    /// follows the serial entries.
    /// </summary>
    public double SessionPickQuantity
    {
        get => _sessionPickQuantity;
        set
        {
            var clamped = Math.Clamp(value, 0, MaxPickable);
            if (Math.Abs(_sessionPickQuantity - clamped) < double.Epsilon) return;
            _sessionPickQuantity = clamped;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Progress));
            OnPropertyChanged(nameof(PickedDisplay));
            OnPropertyChanged(nameof(IsComplete));
            OnPropertyChanged(nameof(StatusDisplay));
            OnPropertyChanged(nameof(StatusColor));
            OnPropertyChanged(nameof(CanAddEntry));
            OnPropertyChanged(nameof(SerialCountDisplay));
        }
    }

    #endregion

    #region Serial entries (ISerialPickItem)

    public IReadOnlyList<PickEntryModel> PickEntries { get; }

    public bool HasEntries => _pickEntries.Count > 0;

    public bool CanAddEntry => Serialized && _pickEntries.Sum(e => e.Quantity) < MaxPickable;

    public string SerialCountDisplay => $"{_pickEntries.Sum(e => e.Serials?.Count ?? 0)} / {MaxPickable:0}";

    /// <summary>
    /// All serials picked in this session, across entries.
    /// </summary>
    public List<string> SessionSerials => _pickEntries.SelectMany(e => e.Serials ?? new List<string>()).ToList();

    public void AddEntry(PickEntryModel entry)
    {
        if (entry == null) return;
        _pickEntries.Add(entry);
        OnEntriesChanged();
    }

    public void RemoveEntry(PickEntryModel entry)
    {
        if (!_pickEntries.Remove(entry)) return;
        OnEntriesChanged();
    }

    /// <summary>
    /// Removes every entry, e.g. after the pick was confirmed.
    /// </summary>
    public void ClearEntries()
    {
        _pickEntries.Clear();
        OnEntriesChanged();
    }

    private void OnEntriesChanged()
    {
        SessionPickQuantity = _pickEntries.Sum(e => e.Quantity);
        OnPropertyChanged(nameof(HasEntries));
        OnPropertyChanged(nameof(CanAddEntry));
        OnPropertyChanged(nameof(SerialCountDisplay));
    }

    #endregion

    #region Factories

    public static PickItemModel FromCustomerOrderItem(CustomerOrderItemAllocation item)
    {
        return new PickItemModel
        {
            CustomerOrderItemId = item.CustomerOrderItemId,
            ItemMasterId = item.ItemMaster?.IMasterId ?? 0,
            SKU = item.ItemMaster?.SKU ?? "",
            Description = item.ItemMaster?.Description ?? "",
            Uom = item.OrderUOM ?? "",
            LocationId = item.Location?.Id ?? 0,
            LocationName = item.Location?.Name ?? "",
            LotNumber = item.LotNumber,
            ExpirationDate = item.ExpirationDate,
            Serialized = item.Serialized,
            PickedQuantity = item.PickedQuantity,
            AllocatedQuantity = item.AllocatedQuantity,
            LineItemQuantity = item.PickedQuantity + item.AllocatedQuantity
        };
    }

    public static PickItemModel FromTransferOrderItem(TransferOrderItemAllocation item)
    {
        return new PickItemModel
        {
            TransferOrderItemId = item.TransferOrderItemId,
            ItemMasterId = item.ItemMaster?.IMasterId ?? 0,
            SKU = item.ItemMaster?.SKU ?? "",
            Description = item.ItemMaster?.Description ?? "",
            Uom = item.UOM ?? "",
            LocationId = item.Location?.Id ?? 0,
            LocationName = item.Location?.Name ?? "",
            LotNumber = item.LotNumber,
            ExpirationDate = item.ExpirationDate,
            Serialized = item.Serialized,
            PickedQuantity = item.PickedQuantity,
            AllocatedQuantity = item.AllocatedQuantity,
            LineItemQuantity = item.PickedQuantity + item.AllocatedQuantity
        };
    }

    #endregion
}
