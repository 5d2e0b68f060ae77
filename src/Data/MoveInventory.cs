/*
 * Models a move of inventory from one origin location to one or more destinations as sqlite-net
 * tables linked by id. Destination rows point to a model through moveInventoryModelId, item rows
 * point to a destination through moveInventoryDestinationId, and serial rows point to an item
 * through moveInventoryItemId. Members marked [Ignore] are not stored; they hold in-memory lists
 * and display text. The model, destinations and items raise PropertyChanged so bound views refresh
 * when collections, quantities or flags are replaced. MoveInventoryItem is built from an inventory
 * record and fills its lot, expiry and serial fields only for items flagged to track them.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Core.Data;
using Core.Elements;
using Core.ZenLocalization;
using SQLite;

namespace Core.Data
{
    [Table("moveinventorymodel")]
    public class MoveInventoryModel : INotifyPropertyChanged
    {
        private ZenObservableCollection<InvItemsRestObject> _inventoryItems;
        private ZenObservableCollection<InvItemsRestObject> _filteredInventoryItems;

        [PrimaryKey, AutoIncrement]
        public int moveInventoryModelId { get; set; }
        public int warehouseId { get; set; }
        public string warehouseName { get; set; }
        public int originLocationId { get; set; }
        public string originLocationName { get; set; }
        public string note { get; set; }
        [Ignore]
        public List<MoveInventoryDestination> destinations { get; set; }
        [Ignore]
        public ZenObservableCollection<InvItemsRestObject> inventoryItems 
        {
            get => _inventoryItems;
            // Replacing the collection notifies bindings; changes made inside the existing
            // collection are not reported by this setter.
            set
            {
                _inventoryItems = value;
                OnPropertyChanged(nameof(inventoryItems));
            }
        }
        [Ignore]
        public ZenObservableCollection<InvItemsRestObject> filteredInventoryItems 
        { 
            get => _filteredInventoryItems; 
            set
            {
                    _filteredInventoryItems = value;
                OnPropertyChanged(nameof(filteredInventoryItems));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public MoveInventoryModel()
        {
            // A new model takes the logged-in user's warehouse, so App.LoggedInUser must be set
            // before one is constructed.
            warehouseId = App.LoggedInUser.whid;
            destinations = new List<MoveInventoryDestination>();
            _inventoryItems = new ZenObservableCollection<InvItemsRestObject>();
            _filteredInventoryItems = new ZenObservableCollection<InvItemsRestObject>();
        }
    }



    /// <summary>
    /// This class declares PropertyChanged and implements INotifyPropertyChanged, so
    /// bindings are subscribed to its notifications.
    /// </summary>
    [Table("moveinventorydestination")]
    public class MoveInventoryDestination : INotifyPropertyChanged
    {
        private List<InvItemsRestObject> _restInvItems;


        [PrimaryKey, AutoIncrement]
        public int moveInventoryDestinationId { get; set; }
        public int moveInventoryModelId { get; set; }
        /// <summary>
        /// locationId and locationName are init-only, so they can be set only by the constructor or
        /// an object initializer.
        /// </summary>
        public int locationId { get; init; }
        public string locationName { get; init; }
        [Ignore]
        public List<MoveInventoryItem> items { get; set; }
        [Ignore]
        public List<InvItemsRestObject> restInvItems
        {
            get => _restInvItems;
            // Setting this clears items and rebuilds it, in order, from each entry's moveItemObj,
            // then notifies for both properties; items must already be non-null, which the
            // constructor ensures.
            set
            {
                _restInvItems = value;
                OnPropertyChanged(nameof(restInvItems));
                items.Clear();
                foreach (var restInv in restInvItems)
                {
                    items.Add(restInv.moveItemObj);
                }
                OnPropertyChanged(nameof(items));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public MoveInventoryDestination(int locationId, string locationName)
        {
            this.locationId = locationId;
            this.locationName = locationName;
            items = new List<MoveInventoryItem>();
            _restInvItems = new List<InvItemsRestObject>();
        }
    }



    [Table("moveinventoryitem")]
    public class MoveInventoryItem : INotifyPropertyChanged
    {
        private int _quantity;
        private bool _detailMissing;

        public event PropertyChangedEventHandler PropertyChanged;


        [PrimaryKey, AutoIncrement]
        public int moveInventoryItemId { get; set; }
        public int moveInventoryDestinationId {  get; set; }
        public int itemId { get; init; }
        public string sku { get; init; }
        public int quantity
        {
            get => _quantity;
            // Also notifies qtyToMoveOutOfStock because that text is derived from quantity.
            set
            {
                _quantity = value;
                OnPropertyChanged(nameof(quantity));
                OnPropertyChanged(nameof(qtyToMoveOutOfStock));
            }
        }
        public bool moveAll { get; set; }
        public string lotNumber { get; set; }
        /// <summary>
        /// Stored as text, filled from invItem.expirationDate.ToString() in the constructor.
        /// </summary>
        public string expirationDate { get; set; }
        [Ignore]
        public List<string> serialNumbers { get; set; }
        [Ignore]
        public ZenObservableCollection<SerialViewModelContainer> serials { get; set; }
        [Ignore]
        public double stock { get; set; }
        [Ignore]
        public string qtyToMoveOutOfStock
        {
            // Example: quantity 3 and stock 12.5 give "QTY: 3/12.5". stock raises no notification,
            // so this text refreshes only when quantity changes.
            get
            {
                return $"QTY: {quantity}/{stock}";
            }
        }
        [Ignore]
        public string expiryString { get; set; }
        [Ignore]
        public string imgSource { get; set; }
        [Ignore]
        public string description { get; set; }
        [Ignore]
        public string lotNumberString { get; set; }
        [Ignore]
        public bool detailMissing 
        { 
            get => _detailMissing; 
            set
            {
                _detailMissing = value;
                OnPropertyChanged(nameof(detailMissing));
            }
        }
        [Ignore]
        public ItemMaster itemMaster { get; set; }

        /// <summary>
        /// Loads the item master for the record's imasterid and takes the sku, image and
        /// description from it. Only flags equal to 1 switch on the expiry, lot and serial fields;
        /// for other items those stay null.
        /// </summary>
        public MoveInventoryItem(InvItemsRestObject invItem)
        {
            itemMaster = ItemMasterDataAccess.GetItemMasterById(invItem.imasterid);
            itemId = invItem.imasterid;
            sku = itemMaster.imastersku;

            if (itemMaster.perishable == 1)
            {
                expirationDate = invItem.expirationDate.ToString();
                expiryString = $"{ZenStrings.Exp} {expirationDate}";
            }

            if (itemMaster.tracklot == 1)
            {
                lotNumber = invItem.lotNumber;
                lotNumberString = $"{ZenStrings.LotNumber} {lotNumber}";
            }

            if (itemMaster.serialized == 1)
            {
                // serialNumbers and serials exist only for serialized items; AddSerialsForRest
                // checks the same flag so it never touches them when they are null.
                serialNumbers = new List<string>();
                serials = new ZenObservableCollection<SerialViewModelContainer>();
            }

            stock = invItem.inStock;

            // The image URL is built from the configured web service URL, the last company id and
            // the item's image file name.
            imgSource = $"{App.Settings.webserviceurl}/customer/{App.Settings.lastcompanyid}/images/items/{itemMaster.imasterimage}";
            description = itemMaster.imasterdesc;
        }

        /// <summary>
        /// CallerMemberName supplies the calling property's name when none is passed.
        /// </summary>
        public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Replaces serialNumbers with each container's serial number, in collection order; does
        /// nothing for non-serialized items.
        /// </summary>
        public void AddSerialsForRest()
        {
            if (itemMaster.serialized != 1)
            {
                return;
            }
            serialNumbers.Clear();
            foreach (var serialVmc in serials)
            {
                serialNumbers.Add(serialVmc.SVM.SerialNumber);
            }
        }
    }



    [Table("moveinventoryserial")]
    public class MoveInventorySerial
    {

        [PrimaryKey, AutoIncrement]
        public int moveInventorySerialId { get; set; }
        public int moveInventoryItemId { get; set; }
        public string serialNo { get; set; }

        /// <summary>
        /// Copies only the serial text; moveInventoryItemId stays 0 until the caller sets it.
        /// </summary>
        public MoveInventorySerial(SerialViewModelContainer serial)
        {
            serialNo = serial.SVM.SerialNumber;
        }
    }
}
