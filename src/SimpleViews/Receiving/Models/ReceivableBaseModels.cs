/*
 * Models receivable items from purchase order lines, transfer order items and offline transfer
 * order items, plus a header row for the orders they belong to. Each item's ReceivedQuantity is
 * the already-received amount plus the sum of its ReceivedEntries, recomputed whenever that
 * collection or an entry's Quantity changes. The inline quantity fields are synced both ways with
 * a matching entry: setters write into the collection, and collection changes write back into the
 * fields. Guard flags keep that round trip from looping. Factory methods fill items from source
 * records and resolve a default receiving location, and ReceivableOrderModel picks PO or TO values
 * by whether PurchaseOrderId is positive.
 */
#region Using

using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using Core.Classes;
using Core.Data;
using Core.Helpers;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

#endregion

namespace Core.SimpleViews.Receiving.Models;

/// <summary>
///     Unified model for receivable item details
/// </summary>
public class ReceivableDetailsModel : ZenModel
{
    #region Source Reference

    /// <summary>
    /// Source type decides which quantity RemainingQuantity counts against, whether CanReceive
    /// needs picking, and which tracking inputs apply.
    /// </summary>
    public ReceivableSourceType SourceType { get; init; }
    public int? PurchaseOrderLineId { get; init; }
    public int? PurchaseOrderHeaderId { get; init; }
    public int? TransferOrderItemId { get; init; }
    public int? OfflineTransferOrderItemId { get; init; }

    #endregion

    #region Item Info

    public int ItemId { get; init; }
    public string Sku { get; init; } = "";
    public string Description { get; init; } = "";
    public string Uom { get; init; } = "";
    public decimal UnitPrice { get; set; }

    /// <summary>
    /// Each read looks up the image URI again and builds a new ImageSource; nothing is cached.
    /// </summary>
    public ImageSource? ItemImageSource
    {
        get
        {
            var imageUri = ItemMasterDataAccess.GetItemImageUriById(ItemId);
            return ImageSource.FromUri(imageUri);
        }
    }

    #endregion

    #region Quantities

    public double OrderedQuantity { get; init; }
    /// <summary>
    /// Quantity received before this session. ReceivedQuantity starts from it, and StatusDisplay
    /// compares against it to tell Partial from Pending.
    /// </summary>
    public double AlreadyReceivedQuantity { get; set; }
    private double _receivedQuantity;
    /// <summary>
    /// Running total that includes AlreadyReceivedQuantity, so it is cumulative, not just this
    /// session. Every dependent computed property is raised here so bindings refresh.
    /// </summary>
    public double ReceivedQuantity
    {
        get => _receivedQuantity;
        set
        {
            if (_receivedQuantity != value)
            {
                _receivedQuantity = value;
                OnPropertyChanged(nameof(ReceivedQuantity));
                OnPropertyChanged(nameof(RemainingQuantity));
                OnPropertyChanged(nameof(ReceivedDisplay));
                OnPropertyChanged(nameof(ProgressDisplay));
                OnPropertyChanged(nameof(StatusDisplay));
                OnPropertyChanged(nameof(StatusColor));
                OnPropertyChanged(nameof(CanAddEntry));
                OnPropertyChanged(nameof(TrackedEntryMaxQuantity));
                OnPropertyChanged(nameof(InlineTrackedMaxQty));
                OnPropertyChanged(nameof(InlineMaxQty));
            }
        }
    }

    /// <summary>
    /// For offline transfer orders the limit is what was picked, otherwise what was ordered,
    /// floored at 0. Example: picked 4, already received 1 gives 3; ordered 5, already received 7
    /// gives 0.
    /// </summary>
    public double RemainingQuantity => Math.Max(0, SourceType == ReceivableSourceType.OfflineTransferOrder ? PickedCount - AlreadyReceivedQuantity : OrderedQuantity - AlreadyReceivedQuantity);

    /// <summary>
    ///     Max qty receivable via mini receive entry (ordered - already received)
    /// </summary>
    public double TrackedEntryMaxQuantity => Math.Max(0, OrderedQuantity - ReceivedQuantity);

    /// <summary>
    /// Both figures are cumulative and formatted with F0, so fractional quantities display rounded.
    /// </summary>
    public string ProgressDisplay => $"{ReceivedQuantity:F0} / {OrderedQuantity:F0}";

    #endregion

    #region Location

    private int _locationId;
    private string _locationName = "";

    /// <summary>
    /// A location change re-derives both inline quantities from the entries stored for the new
    /// location. The existing entries stay where they are, so switching back shows their quantities
    /// again.
    /// </summary>
    public int LocationId
    {
        get => _locationId;
        set
        {
            if (_locationId == value) return;
            _locationId = value;
            OnPropertyChanged(nameof(LocationId));
            ReverseInlineQtySync();
            ReverseTrackedSync();
        }
    }

    public string LocationName
    {
        get => _locationName;
        set
        {
            if (_locationName == value) return;
            _locationName = value;
            OnPropertyChanged(nameof(LocationName));
        }
    }

    #endregion

    #region Serial Numbers

    public string SerialNumbers { get; set; } = "";
    /// <summary>
    /// Set from the UOM base multiplier for serialized PO lines, so one unit of a pack UOM asks for
    /// that many serials.
    /// </summary>
    public int SerialsPerUnit { get; init; } = 1;
    public bool IsSerialized { get; init; }

    public string SerialEntryPrompt =>
        SerialsPerUnit > 1
            ? $"Enter {SerialsPerUnit} serial numbers ({Uom})"
            : "Enter serial number";

    #endregion

    #region Picked Quantity

    public int PickedCount { get; init; }

    /// <summary>
    /// Picked only when something was picked and the picked count has not fallen below what is
    /// already received. CanReceive relies on this for offline transfer orders.
    /// </summary>
    public bool ItemPicked =>
        PickedCount > 0 && PickedCount >= AlreadyReceivedQuantity;

    /// <summary>
    ///     Unified can-receive check.
    /// </summary>
    public bool CanReceive =>
        SourceType != ReceivableSourceType.OfflineTransferOrder || ItemPicked;

    #endregion

    #region Tracking Flags

    /// <summary>
    /// On transfer orders only serialization counts as tracking, so lot and expiry inputs appear
    /// only on purchase order items. Non-serialized lot or perishable PO items use the inline
    /// tracked quantity, and everything else untracked uses InlineReceiveQty.
    /// </summary>
    public bool IsTrackLot { get; init; }
    public bool IsPerishable { get; init; }

    /// <summary>
    ///     True if item needs mini receive entry (serial, lot, perishable)
    /// </summary>
    public bool RequiresTrackedEntry =>
        SourceType == ReceivableSourceType.TransferOrder || SourceType == ReceivableSourceType.OfflineTransferOrder
            ? IsSerialized
            : IsSerialized || IsTrackLot || IsPerishable;

    /// <summary>
    ///     True if this item shows inline Lot entry in the table
    /// </summary>
    public bool ShowInlineLot => IsTrackLot && SourceType != ReceivableSourceType.TransferOrder &&
                                 SourceType != ReceivableSourceType.OfflineTransferOrder;

    /// <summary>
    ///     True if this item shows inline expiry entry in the table
    /// </summary>
    public bool ShowInlineExpiry => IsPerishable && SourceType != ReceivableSourceType.TransferOrder &&
                                    SourceType != ReceivableSourceType.OfflineTransferOrder;

    /// <summary>
    ///     True if this item needs inline qty entry (tracked items, not serialized)
    /// </summary>
    public bool ShowInlineTrackedQty => !IsSerialized && RequiresTrackedEntry;

    #endregion

    #region UI State

    private bool _isExpanded;

    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value) return;
            _isExpanded = value;
            OnPropertyChanged(nameof(IsExpanded));
        }
    }

    #endregion

    #region Received Entries

    /// <summary>
    /// Entries hold the quantities being received in this session, each with a location and
    /// optional lot, expiry or serials. ReceivedQuantity and the inline fields are derived from
    /// them.
    /// </summary>
    public ObservableCollection<ReceivedEntryModel> ReceivedEntries { get; } = [];

    /// <summary>
    /// Subscribing here keeps ReceivedQuantity in step from the first add, including entries added
    /// by ShallowCopy.
    /// </summary>
    public ReceivableDetailsModel()
    {
        ReceivedEntries.CollectionChanged += OnEntriesChanged;
    }

    #endregion

    #region Inline Receive Quantity

    /// <summary>
    /// _inCollectionChanged is set while the collection's change event is handled, so neither Sync
    /// method edits the collection from inside its own event. The _syncing flags break the loop
    /// between setter, collection and reverse sync.
    /// </summary>
    private double _inlineReceiveQty;
    private bool _inCollectionChanged;
    private bool _syncingEntry;

    /// <summary>
    /// The value is clamped to 0..InlineMaxQty before the comparison, so an over-entry is cut to
    /// the limit. Setting the same value again does nothing and makes no entry change.
    /// </summary>
    public double InlineReceiveQty
    {
        get => _inlineReceiveQty;
        set
        {
            var clamped = Math.Clamp(value, 0, InlineMaxQty);
            if (Math.Abs(_inlineReceiveQty - clamped) < double.Epsilon) return;
            _inlineReceiveQty = clamped;
            OnPropertyChanged(nameof(InlineReceiveQty));
            OnPropertyChanged(nameof(InlineMaxQty));
            SyncPrimaryEntry();
        }
    }

    /// <summary>
    /// Adds the current inline quantity back, so the limit is ordered minus everything else
    /// received. Example: ordered 10, already 2, inline 3 gives received 5, and the limit is 5 + 3
    /// = 8.
    /// </summary>
    public double InlineMaxQty => Math.Max(0, OrderedQuantity - ReceivedQuantity) + _inlineReceiveQty;

    /// <summary>
    /// Tracked items are left to SyncTrackedEntry. Otherwise one untracked entry at the current
    /// location mirrors the inline quantity: it is created, updated or removed to match.
    /// </summary>
    private void SyncPrimaryEntry()
    {
        if (_syncingEntry || _inCollectionChanged || RequiresTrackedEntry) return;
        _syncingEntry = true;
        try
        {
            // The primary entry is the first one at this location with no lot and no serial.
            // Entries added for other locations or with tracking data are never touched here.
            var primaryEntry = ReceivedEntries.FirstOrDefault(e =>
                e.LocationId == LocationId && string.IsNullOrEmpty(e.LotNumber) && string.IsNullOrEmpty(e.SerialNumber));

            // A zero quantity deletes the primary entry instead of keeping a zero-quantity row.
            if (_inlineReceiveQty <= 0)
            {
                if (primaryEntry != null) ReceivedEntries.Remove(primaryEntry);
                return;
            }

            if (primaryEntry != null)
            {
                primaryEntry.Quantity = _inlineReceiveQty;
            }
            else
            {
                ReceivedEntries.Add(new ReceivedEntryModel
                {
                    Quantity = _inlineReceiveQty,
                    LocationId = LocationId,
                    LocationName = LocationName
                });
            }
        }
        finally
        {
            _syncingEntry = false;
        }
    }

    #endregion

    #region Inline Tracked Quantity (Lot / Perishable)

    private double _inlineTrackedQty;
    private string? _inlineLotNumber;
    /// <summary>
    /// Expiry defaults to one month from today, so a perishable entry saved without a chosen date
    /// gets that date.
    /// </summary>
    private DateTime _inlineExpiryDate = DateTime.Today.AddMonths(1);
    private bool _syncingTracked;

    /// <summary>
    ///     Qty for the inline (primary) lot/perishable entry — mirrors the non-tracked InlineReceiveQty pattern.
    /// </summary>
    public double InlineTrackedQty
    {
        get => _inlineTrackedQty;
        set
        {
            // Same clamping as InlineReceiveQty, against the tracked limit that includes the
            // current inline amount.
            var clamped = Math.Clamp(value, 0, InlineTrackedMaxQty);
            if (Math.Abs(_inlineTrackedQty - clamped) < double.Epsilon) return;
            _inlineTrackedQty = clamped;
            OnPropertyChanged(nameof(InlineTrackedQty));
            OnPropertyChanged(nameof(InlineTrackedMaxQty));
            SyncTrackedEntry();
        }
    }

    /// <summary>
    ///     Lot number for the inline tracked entry (only used when ShowInlineLot = true).
    /// </summary>
    public string? InlineLotNumber
    {
        get => _inlineLotNumber;
        set
        {
            if (_inlineLotNumber == value) return;
            _inlineLotNumber = value;
            OnPropertyChanged(nameof(InlineLotNumber));
            ReverseTrackedSync();
        }
    }

    /// <summary>
    ///     Expiry date for the inline tracked entry (only used when ShowInlineExpiry = true).
    /// </summary>
    public DateTime InlineExpiryDate
    {
        get => _inlineExpiryDate;
        set
        {
            // Only the date part counts. A time-only change neither notifies nor re-syncs, and the
            // stored time is kept as given.
            if (_inlineExpiryDate.Date == value.Date) return;
            _inlineExpiryDate = value;
            OnPropertyChanged(nameof(InlineExpiryDate));
            ReverseTrackedSync();
        }
    }

    /// <summary>
    ///     Max qty for the inline tracked entry — total-received – already received + current entry qty.
    /// </summary>
    public double InlineTrackedMaxQty => TrackedEntryMaxQuantity + _inlineTrackedQty;

    /// <summary>
    /// Like SyncPrimaryEntry, but the entry is keyed by location plus the lot and expiry. Each key
    /// gets its own entry, so several lots can be received side by side.
    /// </summary>
    private void SyncTrackedEntry()
    {
        if (_syncingTracked || _inCollectionChanged || !RequiresTrackedEntry || IsSerialized) return;
        _syncingTracked = true;
        try
        {
            // Lot and expiry take part in the key only when their inline input is shown; otherwise
            // the key side is null and matches only entries without that value.
            var lotKey = ShowInlineLot ? _inlineLotNumber?.Trim() : null;
            DateTime? expiryKey = ShowInlineExpiry ? _inlineExpiryDate.Date : null;
            var primaryEntry = ReceivedEntries.FirstOrDefault(e =>
                e.LocationId == LocationId &&
                LotMatch(e.LotNumber, lotKey) &&
                ExpiryMatch(e.ExpirationDate, expiryKey));

            if (_inlineTrackedQty <= 0)
            {
                if (primaryEntry != null) ReceivedEntries.Remove(primaryEntry);
                return;
            }

            if (primaryEntry != null)
            {
                primaryEntry.Quantity = _inlineTrackedQty;
            }
            else
            {
                ReceivedEntries.Add(new ReceivedEntryModel
                {
                    Quantity = _inlineTrackedQty,
                    LotNumber = lotKey,
                    ExpirationDate = expiryKey,
                    LocationId = LocationId,
                    LocationName = LocationName
                });
            }
        }
        finally
        {
            _syncingTracked = false;
        }
    }

    /// <summary>
    /// Called when the location, lot or expiry key changes, and after collection edits. It sets the
    /// inline tracked quantity to the total already stored under the current key, 0 if none,
    /// without creating or deleting entries.
    /// </summary>
    private void ReverseTrackedSync()
    {
        if (_syncingTracked || !RequiresTrackedEntry || IsSerialized) return;
        var lotKey = ShowInlineLot ? _inlineLotNumber?.Trim() : null;
        DateTime? expiryKey = ShowInlineExpiry ? _inlineExpiryDate.Date : null;
        var matchingQty = ReceivedEntries
            .Where(e => e.LocationId == LocationId &&
                         LotMatch(e.LotNumber, lotKey) &&
                         ExpiryMatch(e.ExpirationDate, expiryKey))
            .Sum(e => e.Quantity);

        if (Math.Abs(_inlineTrackedQty - matchingQty) > double.Epsilon)
        {
            _inlineTrackedQty = matchingQty;
            OnPropertyChanged(nameof(InlineTrackedQty));
            OnPropertyChanged(nameof(InlineTrackedMaxQty));
        }
    }

    /// <summary>
    /// An empty stored lot matches only an empty key. Other values are compared trimmed and
    /// case-insensitively, so "ab1 " matches "AB1", but a whitespace-only lot never matches null.
    /// </summary>
    private static bool LotMatch(string? a, string? b)
    {
        return string.IsNullOrEmpty(a)
            ? string.IsNullOrEmpty(b)
            : string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Two missing dates match, a missing and a present date never do, and two dates match when
    /// they fall on the same day.
    /// </summary>
    private static bool ExpiryMatch(DateTime? a, DateTime? b) =>
        a.HasValue == b.HasValue && (!a.HasValue || a.Value.Date == b!.Value.Date);

    #endregion

    #region Computed (receive mode)

    /// <summary>
    ///     Sync inline qty from ReceivedEntries when manually added (location, qty)
    /// </summary>
    private void OnEntriesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // All flags are raised first because setting ReceivedQuantity and the notifications can
        // reach bindings that write the inline setters back during this event.
        _inCollectionChanged = true;
        _syncingEntry = true;
        _syncingTracked = true;
        try
        {
            // Example: already received 2 with entries of 3 and 1 gives ReceivedQuantity 6.
            ReceivedQuantity = AlreadyReceivedQuantity + ReceivedEntries.Sum(x => x.Quantity);
            OnPropertyChanged(nameof(ReceivedEntries));
            OnPropertyChanged(nameof(HasEntries));
            OnPropertyChanged(nameof(TotalEntryQty));

            // Handlers are attached to added entries and detached from removed ones, so later
            // Quantity edits on an entry re-total this item.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Add && e.NewItems != null)
                foreach (ReceivedEntryModel item in e.NewItems)
                    item.PropertyChanged += OnEntryPropertyChanged;
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove && e.OldItems != null)
                foreach (ReceivedEntryModel item in e.OldItems)
                    item.PropertyChanged -= OnEntryPropertyChanged;
        }
        finally
        {
            _syncingEntry = false;
            _syncingTracked = false;
        }
        // The reverse syncs run after the sync flags are cleared so they are not skipped.
        // _inCollectionChanged stays set until both have finished.
        ReverseInlineQtySync();
        ReverseTrackedSync();
        _inCollectionChanged = false;
    }

    /// <summary>
    /// Only Quantity edits matter here. The total is rebuilt from every entry, then both inline
    /// fields are re-read so an edit made in the entry list shows in the inline inputs.
    /// </summary>
    private void OnEntryPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ReceivedEntryModel.Quantity))
        {
            _syncingEntry = true;
            _syncingTracked = true;
            try
            {
                ReceivedQuantity = AlreadyReceivedQuantity + ReceivedEntries.Sum(x => x.Quantity);
                OnPropertyChanged(nameof(TotalEntryQty));
            }
            finally
            {
                _syncingEntry = false;
                _syncingTracked = false;
            }
            ReverseInlineQtySync();
            ReverseTrackedSync();
        }
    }

    /// <summary>
    ///     Set inline qty from existing ReceivedEntries (e.g. resumed partial item)
    /// </summary>
    private void ReverseInlineQtySync()
    {
        // Sums every untracked entry at the current location, so several manually added plain
        // entries appear as one inline figure. Tracked items leave this field alone.
        if (_syncingEntry || RequiresTrackedEntry) return;
        var entryQty = ReceivedEntries
            .Where(entry => entry.LocationId == LocationId && string.IsNullOrEmpty(entry.LotNumber) && string.IsNullOrEmpty(entry.SerialNumber))
            .Sum(entry => entry.Quantity);
        if (Math.Abs(_inlineReceiveQty - entryQty) <= double.Epsilon) return;
        _inlineReceiveQty = entryQty;
        OnPropertyChanged(nameof(InlineReceiveQty));
        OnPropertyChanged(nameof(InlineMaxQty));
    }

    /// <summary>
    /// Only this session's entries, without AlreadyReceivedQuantity.
    /// </summary>
    public double TotalEntryQty => ReceivedEntries.Sum(x => x.Quantity);

    /// <summary>
    ///     Whether any entries have been added (used to show/hide entry form).
    /// </summary>
    public bool HasEntries => ReceivedEntries.Count > 0;

    /// <summary>
    ///     Remove an entry and auto-sync ReceivedQuantity.
    /// </summary>
    public void RemoveEntry(ReceivedEntryModel entry)
    {
        ReceivedEntries.Remove(entry);
    }

    /// <summary>
    ///     Add an entry and auto-sync ReceivedQuantity.
    /// </summary>
    public void AddEntry(ReceivedEntryModel entry)
    {
        ReceivedEntries.Add(entry);
    }

    /// <summary>
    /// Init-only values are copied in the initializer and the settable ones afterwards. The inline
    /// fields are not copied: entry adds re-derive them, and lot and expiry reset to their
    /// defaults.
    /// </summary>
    public ReceivableDetailsModel ShallowCopy()
    {
        var m = new ReceivableDetailsModel
        {
            SourceType = SourceType,
            PurchaseOrderLineId = PurchaseOrderLineId,
            PurchaseOrderHeaderId = PurchaseOrderHeaderId,
            TransferOrderItemId = TransferOrderItemId,
            OfflineTransferOrderItemId = OfflineTransferOrderItemId,
            ItemId = ItemId,
            Sku = Sku,
            Description = Description,
            Uom = Uom,
            OrderedQuantity = OrderedQuantity,
            AlreadyReceivedQuantity = AlreadyReceivedQuantity,
            PickedCount = PickedCount,
            IsSerialized = IsSerialized,
            IsTrackLot = IsTrackLot,
            IsPerishable = IsPerishable,
            SerialsPerUnit = SerialsPerUnit,
            UnitPrice = UnitPrice,
            ReceivedQuantity = ReceivedQuantity
        };
        m.LocationId = LocationId;
        m.LocationName = LocationName;
        m.SerialNumbers = SerialNumbers;
        // The same entry instances are added, not copies. The copy also subscribes to them, so a
        // Quantity change on a shared entry re-totals both models.
        foreach (var en in ReceivedEntries) m.ReceivedEntries.Add(en);
        return m;
    }

    /// <summary>
    /// Checks each entry's single serial and its serial list, case-insensitively, so "sn01" counts
    /// as a duplicate of "SN01".
    /// </summary>
    public bool IsSerialDuplicate(string serial)
    {
        return ReceivedEntries.Any(e =>
            (e.SerialNumber?.Equals(serial, StringComparison.OrdinalIgnoreCase) ?? false) ||
            e.SerialNumbers.Any(s => s.Equals(serial, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    ///     Display strings for UI
    /// </summary>
    public string OrderedDisplay => $"Ordered: {OrderedQuantity} {Uom}";

    /// <summary>
    /// Zero shows as "-". The figure is cumulative, so an item with earlier receipts shows a number
    /// before any entry is added.
    /// </summary>
    public string ReceivedDisplay => ReceivedQuantity > 0 ? ReceivedQuantity.ToString("F0") : "-";

    /// <summary>
    /// Example: ordered 10, already 2. Received 10 or more is Complete, 5 is Partial, and 2 is
    /// Pending. An ordered quantity of 0 is always Complete.
    /// </summary>
    public string StatusDisplay => ReceivedQuantity >= OrderedQuantity ? "Complete" :
        ReceivedQuantity > AlreadyReceivedQuantity ? "Partial" : "Pending";

    public Color StatusColor => ReceivedQuantity >= OrderedQuantity ? Colors.Green :
        ReceivedQuantity > AlreadyReceivedQuantity ? Colors.Orange : Colors.Gray;

    /// <summary>
    /// Blocks further entries once the cumulative total reaches the ordered quantity.
    /// </summary>
    public bool CanAddEntry => ReceivedQuantity < OrderedQuantity;

    public string? SerialDisplay =>
        string.IsNullOrEmpty(SerialNumbers) ? "" : "SN: " + SerialNumbers;

    /// <summary>
    ///     Static factory methods to create from different sources
    /// </summary>
    public static ReceivableDetailsModel FromPurchaseOrderLine(PurchaseOrderLine pol)
    {
        // A missing item master leaves every tracking flag false, because null compared with 1 is
        // false.
        App.ItemMasterLookup.TryGetValue(pol.polimasterid, out var itemMaster);
        var isSerialized = itemMaster?.serialized == 1;
        var (defaultLocationId, defaultLocationName) = ResolveDefaultLocation(pol.polimasterid);

        // Ordered is raised to the delivered amount when more was delivered, so over-delivered
        // lines show as Complete with 0 remaining. Example: delivered 12 against 10 ordered gives
        // ordered 12.
        return new ReceivableDetailsModel
        {
            SourceType = ReceivableSourceType.PurchaseOrder,
            PurchaseOrderLineId = pol.polid,
            PurchaseOrderHeaderId = pol.pohid,
            ItemId = pol.polimasterid,
            Sku = pol.polvitemno ?? "",
            Description = pol.poldesc ?? "",
            Uom = pol.poluom ?? "",
            OrderedQuantity = pol.delivered > pol.polqty ? pol.delivered : pol.polqty,
            AlreadyReceivedQuantity = pol.delivered,
            ReceivedQuantity = pol.delivered,
            LocationId = defaultLocationId,
            LocationName = defaultLocationName,
            IsSerialized = isSerialized,
            IsPerishable = itemMaster?.perishable == 1,
            IsTrackLot = itemMaster?.tracklot == 1,
            SerialsPerUnit = isSerialized ? ItemMasterUOMDataAccess.GetMultiplerForBaseUOM(pol.polimasterid, pol.poluom ?? "") : 1,
            UnitPrice = pol.polunitcost
        };
    }

    /// <summary>
    /// Lot and perishable flags are left false, which matches the rule that transfer orders track
    /// serials only. An offline id of 0 is stored as null.
    /// </summary>
    public static ReceivableDetailsModel FromTransferOrderItem(Rest.TransferOrderItemReceive item)
    {
        App.ItemMasterLookup.TryGetValue(item.ItemId, out var itemMaster);
        var (defaultLocationId, defaultLocationName) = ResolveDefaultLocation(item.ItemId);

        return new ReceivableDetailsModel
        {
            SourceType = ReceivableSourceType.TransferOrder,
            TransferOrderItemId = item.TransferOrderItemId,
            OfflineTransferOrderItemId = item.offlineTransferOrderItemId != 0 ? item.offlineTransferOrderItemId : null,
            ItemId = item.ItemId,
            Sku = item.Sku ?? "",
            Description = item.Description ?? "",
            Uom = item.UOM ?? "",
            OrderedQuantity = item.Quantity,
            AlreadyReceivedQuantity = item.DeliveredQuantity,
            ReceivedQuantity = item.DeliveredQuantity,
            LocationId = defaultLocationId,
            LocationName = defaultLocationName,
            IsSerialized = itemMaster?.serialized == 1
        };
    }

    public static ReceivableDetailsModel FromTransferOrderItemExtra(Rest.TransferOrderItemReceiveExtra item)
    {
        App.ItemMasterLookup.TryGetValue(item.ItemId, out var itemMaster);
        var isSerialized = itemMaster?.serialized == 1;

        int defaultLocationId;
        string defaultLocationName;
        // A location carried on the record is used when it is positive. Otherwise the same default
        // resolution as the other sources applies, and the name is "" when the lookup finds
        // nothing.
        if (item.LocationId <= 0)
        {
            (defaultLocationId, defaultLocationName) = ResolveDefaultLocation(item.ItemId);
        }
        else
        {
            defaultLocationId = item.LocationId;
            defaultLocationName = LocationDataAccess.GetInvLocation(item.LocationId)?.ilname ?? "";
        }

        return new ReceivableDetailsModel
        {
            SourceType = ReceivableSourceType.OfflineTransferOrder,
            TransferOrderItemId = item.TransferOrderItemId,
            OfflineTransferOrderItemId = item.OfflineTransferOrderItemId,
            ItemId = item.ItemId,
            Sku = item.Sku ?? "",
            Description = item.Description ?? "",
            Uom = item.UOM ?? "",
            PickedCount = (int)item.PickedQuantity,
            OrderedQuantity = item.Quantity,
            AlreadyReceivedQuantity = item.DeliveredQuantity,
            ReceivedQuantity = item.DeliveredQuantity,
            LocationId = defaultLocationId,
            LocationName = defaultLocationName,
            IsSerialized = isSerialized,
            SerialNumbers = item.SerialNumbers ?? ""
        };
    }

    /// <summary>
    /// Resolve default location for an item:
    ///   1. Item's warehouse location
    ///   2. Warehouse default location
    ///   3. First warehouse location (DB fallback)
    /// </summary>
    private static (int id, string name) ResolveDefaultLocation(int itemId)
    {
        // The warehouse default is read before the item check, so it is fetched even when the
        // item's own location wins.
        var defaultLocation = LocationDataAccess.GetDefaultLocation(App.LoggedInUser.whid);
        var itemWarehouseLocationId = ItemMasterWarehouseDataAccess.GetItemsWarehouseLocationID(itemId, App.LoggedInUser.whid);

        // A location id of 0 means the item has no location in this warehouse.
        if (itemWarehouseLocationId != 0)
        {
            var location = LocationDataAccess.GetInvLocation(itemWarehouseLocationId);
            return (itemWarehouseLocationId, location?.ilname ?? "");
        }

        // With no default and no locations for the warehouse, the result is (0, "").
        if (defaultLocation == null)
        {
            var location = LocationDataAccess.GetLocationsForWarehouse(App.LoggedInUser.whid).FirstOrDefault();
            return (location?.ilid ?? 0, location?.ilname ?? "");
        }
        else
        {
            return (defaultLocation?.ilid ?? 0, defaultLocation?.ilname ?? "");
        }
    }

    #endregion
}

/// <summary>
///     Unified model for receivable orders (received page header list)
/// </summary>
public class ReceivableOrderModel
{
    /// <summary>
    ///     For PO displayed as PO number. For TO displayed as TO number.
    /// </summary>
    public int PurchaseOrderId { get; init; }

    /// <summary>
    /// Transfer order ids are used only when PurchaseOrderId is 0 or negative.
    /// </summary>
    public int TransferOrderId { get; init; }
    public int OfflineTransferOrderId { get; init; }

    public string PurchaseOrderAltId { get; init; } = "";

    /// <summary>
    /// Example: PurchaseOrderId 0 and TransferOrderId 57 give "TO: 57". A positive PurchaseOrderId
    /// shows the alternate PO id, not the numeric one.
    /// </summary>
    public string DisplayId =>
        PurchaseOrderId <= 0 ? $"TO: {TransferOrderId}" :
        $"PO: {PurchaseOrderAltId}";

    public int SupplierId { get; init; }
    public int PurchaseOrderWarehouseId { get; init; }
    public string SupplierName { get; init; } = "";
    public int OriginWarehouseId { get; init; }
    public string OriginWarehouseName { get; init; } = "";
    public bool Shipped { get; init; }

    public string DisplayDetail =>
        PurchaseOrderId <= 0 ? OriginWarehouseName : SupplierName;

    /// <summary>
    /// Same branch as DisplayId and DisplayDetail, so the id always matches the kind shown.
    /// </summary>
    public int Id => PurchaseOrderId <= 0 ? TransferOrderId : PurchaseOrderId;
}
