/*
 * Shows one transfer-order pick allocation as an item card and redraws it when the pick page sends
 * an update for that row. OnBindingContextChanged builds the card from the bound allocation, then
 * subscribes to a message keyed by the row's transfer order item id. That message's handler
 * rebuilds the card from the same captured allocation, and OnDisappearing removes the
 * subscription.
 */
using Core.AutomationIDs;
using Core.Data;
using Core.Lang;
using Core.Rest;

namespace Core.Elements
{
	public class PickTransferItemDataListCell : ViewCell
	{
		private readonly ImprovedItemCard _itemCard;
		/// <summary>
		/// Item master id and line quantity of the bound row, read again by the update handler.
		/// </summary>
		private int _itemID;
		private double _itemQTY;
		private bool _initialLoad;

		public PickTransferItemDataListCell()
		{
			_itemCard = new ImprovedItemCard(false);
			View = _itemCard;
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();

			if (BindingContext is not TransferOrderItemAllocation item)
				return;

			_itemID = item.ItemMaster.IMasterId;
			_itemQTY = item.LineItemQuantity;

			string exp = item.ExpirationDate.HasValue
				? "EXP. " + item.ExpirationDate.Value.ToString("MM/dd/yyyy")
				: null;

			string lot = !string.IsNullOrWhiteSpace(item.LotNumber)
				? "LOT # " + item.LotNumber
				: null;

			// The image name is looked up once per binding; a blank name leaves the card without
			// an image.
			var imageFile = ItemMasterDataAccess.GetItemImageById(_itemID);
			ImageSource imgSrc = !string.IsNullOrWhiteSpace(imageFile)
				? ImageSource.FromUri(new Uri($"{App.Settings.webserviceurl}/customer/{App.Settings.lastcompanyid}/images/items/{imageFile}"))
				: null;

			// Serialized rows whose serial count does not match the picked quantity never show the
			// overlay; otherwise it shows once picked reaches the line quantity, e.g. 4 of 4 shows
			// the overlay and checkmark, and 3 of 4 does not.
			bool showOverlay =
				item.Serialized && !item.SerialsQtyMatchPickedQty
					? false
					: (item.PickedQuantity >= _itemQTY && !(item.Serialized && !item.SerialsQtyMatchPickedQty));

			var detail = new ItemCardDetailData
			{
				ItemCardImage   = imgSrc,
				Checkmark       = showOverlay ? ImageSource.FromFile("orangecheck.png") : null,
				Location        = item.Location?.Name,
				Qty             = $"{item.PickedQuantity}/{_itemQTY}",
				Sku             = item.ItemMaster.SKU,
				Description     = item.ItemMaster.Description,
				Expiration      = exp,
				Lot             = lot,
				ShowOpacityOverlay = showOverlay,
				OverlayOpacity     = 0.35
			};

			_itemCard.BuildCard(detail);

			// Per-row update channel to avoid cross-row refresh.
			MessagingCenter.Subscribe<PickTOPage, long[]>(
				this,
				"updatePickItem" + item.TransferOrderItemId.ToString(),
				(sender, arg) =>
				{
					// arg holds the item master id, then the transfer order item id; both must
					// match before the card is rebuilt with the current picked quantity.
					if (_itemID == arg[0] && item.TransferOrderItemId == arg[1])
					{
						bool showOverlay =
							item.Serialized && !item.SerialsQtyMatchPickedQty
								? false
								: (item.PickedQuantity >= _itemQTY && !(item.Serialized && !item.SerialsQtyMatchPickedQty));

						var detail = new ItemCardDetailData
						{
							ItemCardImage   = imgSrc,
							Checkmark       = showOverlay ? ImageSource.FromFile("orangecheck.png") : null,
							Location        = item.Location?.Name,
							Qty             = $"{item.PickedQuantity}/{_itemQTY}",
							Sku             = item.ItemMaster.SKU,
							Description     = item.ItemMaster.Description,
							Expiration      = exp,
							Lot             = lot,
							ShowOpacityOverlay = showOverlay,
							OverlayOpacity     = 0.35
						};

						_itemCard.BuildCard(detail);
					}
				});
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();

			// Only clean up the subscription matching this cell instance.
			if (BindingContext is TransferOrderItemAllocation it)
			{
				MessagingCenter.Unsubscribe<PickTOPage, long[]>(
					this,
					"updatePickItem" + it.TransferOrderItemId.ToString());
			}
		}
	}
}
