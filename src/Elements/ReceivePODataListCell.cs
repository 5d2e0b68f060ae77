/*
 * Shows one purchase-order receive line as an item card built from the bound view model through
 * BindTo.
 */
using Core.AutomationIDs;
using Core.Data;
using Core.ZenLocalization;

namespace Core.Elements
{
	public class ReceivePODataListCell : ViewCell
	{
		private readonly ImprovedItemCard _itemCard;
		private int _itemID;

		public ReceivePODataListCell()
		{
			_itemCard = new ImprovedItemCard(false);
			View = _itemCard;
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();
			if (BindingContext is not ReceivePOViewModel item)
				return;

			// Completed lines get a checkmark and overlay; with nothing shipped the quantity is a
			// fixed one-character string, otherwise delivered plus originally delivered over
			// ordered, e.g. 3 + 2 of 10 gives "5/10".
			_itemCard.BindTo(
				item,
				(vm) => new ItemCardDetailData
				{
					ItemCardImage = !string.IsNullOrEmpty(ItemMasterDataAccess.GetItemImageById(vm.imasterid))
						? ImageSource.FromUri(new Uri($"{App.Settings.webserviceurl}/customer/{App.Settings.lastcompanyid}/images/items/{ItemMasterDataAccess.GetItemImageById(vm.imasterid)}"))
						: null,
					Checkmark = vm.Completed ? ImageSource.FromFile("orangecheck.png") : null,
					Location = vm.polocation,
					Qty = vm.Shipped == 0 ? "\uE576" : $"{vm.delivered + vm.OriginalDelivered}/{vm.polqty}",
					Sku = vm.polvitemno,
					Description = vm.poldesc,
					Uom = vm.UomLabel,
					ShowOpacityOverlay = vm.Completed,
					OverlayOpacity = 0.35
				});
		}
	}
}
