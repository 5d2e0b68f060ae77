/*
 * Shows one allocated customer-order line as an item card: image, location, picked/ordered
 * quantity, SKU, description, expiry and lot. A checkmark and a dimming overlay appear once the
 * line is complete. Each new binding rebuilds the card and subscribes to a MessagingCenter message
 * keyed by item id and order line id. When a PickCOPage sends that message with matching ids, the
 * card is rebuilt from the same allocation object, picking up its current picked quantity. The
 * subscription is dropped when the cell disappears and restored when it appears.
 */
using Core.Data;
using Core.Rest;
using System;

namespace Core.Elements
{
    public class PickItemDataListCell : ViewCell
    {
        private readonly ImprovedItemCard _itemCard;
        private int _itemID;
        private double _itemQTY;
        private bool _initialLoading;
        private string _locationName;
        private string _messageName;
        private Action<PickCOPage, long[]> _updateHandler;

        public PickItemDataListCell()
        {
            _itemCard = new ImprovedItemCard(false);
            View = _itemCard;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // Any context that is not a CustomerOrderItemAllocation is ignored, leaving the old
            // card and subscription in place.
            if (BindingContext is not CustomerOrderItemAllocation item)
                return;

            
            _itemID = item.ItemMaster.IMasterId;
            _itemQTY = item.LineItemQuantity;
            // A line with no location shows an empty location text.
            _locationName = item.Location?.Name ?? "";

            string exp = item.ExpirationDate.HasValue ? $"EXP. {item.ExpirationDate:MM/dd/yyyy}" : null;
            string lot = !string.IsNullOrWhiteSpace(item.LotNumber) ? $"LOT # {item.LotNumber}" : null;

            string imageName = ItemMasterDataAccess.GetItemImageById(_itemID);
            // The image URL combines the configured web service URL, the last company id and the
            // item's image name. Without an image name the card has no image.
            ImageSource imgSrc = !string.IsNullOrWhiteSpace(imageName)
                ? ImageSource.FromUri(new Uri($"{App.Settings.webserviceurl}/customer/{App.Settings.lastcompanyid}/images/items/{imageName}"))
                : null;

            // A serialized line is complete only when its serial count matches the picked
            // quantity, even if enough units are picked.
            bool completed = CheckCompleted(item.PickedQuantity, _itemQTY, item.Serialized && !item.SerialsQtyMatchPickedQty);

            var card = new ItemCardDetailData
            {
                ItemCardImage = imgSrc,
                Checkmark = completed ? ImageSource.FromFile("orangecheck.png") : null,
                Location = _locationName,
                Qty = $"{item.PickedQuantity}/{_itemQTY}",
                Sku = item.ItemMaster.SKU,
                Description = item.ItemMaster.Description,
                Expiration = exp,
                Lot = lot,
                OverlayOpacity = 0.35,
                ShowOpacityOverlay = completed
            };

            _itemCard.BuildCard(card);

            // Drops the previous line's subscription before the key changes, so a recycled cell
            // stops listening for the line it showed before.
            if (_messageName != null)
                MessagingCenter.Unsubscribe<PickCOPage, long[]>(this, _messageName);
            _messageName = "updatePickItem" + _itemID + item.CustomerOrderItemId;
            // The closure captures this binding's item, image, expiry and lot, and reads
            // PickedQuantity only when a message arrives.
            _updateHandler = (sender, arg) =>
            {
                // arg[0] must be the item id and arg[1] the order line id.
                if (_itemID == arg[0] && item.CustomerOrderItemId == arg[1])
                {
                    var completed = CheckCompleted(item.PickedQuantity, _itemQTY, item.Serialized && !item.SerialsQtyMatchPickedQty);
                    var card = new ItemCardDetailData
                    {
                        ItemCardImage = imgSrc,
                        Checkmark = completed ? ImageSource.FromFile("orangecheck.png") : null,
                        Location = _locationName,
                        Qty = $"{item.PickedQuantity}/{_itemQTY}",
                        Sku = item.ItemMaster.SKU,
                        Description = item.ItemMaster.Description,
                        Expiration = exp,
                        Lot = lot,
                        OverlayOpacity = 0.35,
                        ShowOpacityOverlay = completed
                    };
                    _itemCard.BuildCard(card);
                }
            };
            MessagingCenter.Subscribe<PickCOPage, long[]>(this, _messageName, _updateHandler, null);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Nothing is restored before the first binding has created a key and a handler.
            if (_messageName == null || _updateHandler == null)
                return;
            // Unsubscribing first keeps repeated appearances from registering the handler more
            // than once.
            MessagingCenter.Unsubscribe<PickCOPage, long[]>(this, _messageName);
            MessagingCenter.Subscribe<PickCOPage, long[]>(this, _messageName, _updateHandler, null);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            if (_messageName != null)
                MessagingCenter.Unsubscribe<PickCOPage, long[]>(this, _messageName);
        }


        private bool CheckCompleted(double picked, double qty, bool serialMismatch)
        {
            // For example, picked 5 of 5 with no serial mismatch is complete; 4 of 5, or any
            // serial mismatch, is not.
            return picked >= qty && !serialMismatch;
        }
    }
}
