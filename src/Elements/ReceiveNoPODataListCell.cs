/*
 * Shows one receive-without-PO line as an item card, mapping the bound view model's fields onto
 * card data through BindTo.
 */
using Core.AutomationIDs;
using Core.Helpers;
using Core.ZenLocalization;

namespace Core.Elements
{
	public class ReceiveNoPODataListCell : ViewCell
	{
		private readonly ImprovedItemCard _itemCard;

		public ReceiveNoPODataListCell()
		{
			_itemCard = new ImprovedItemCard(false);
			View = _itemCard;
		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();
			if (BindingContext is not ReceiveNoPOViewModel item) return;

			// Expiration is dropped when DateString trims to just "EXP.", lot gets a localized
			// label prefix only when it has text, and rows with missing detail get a red overlay
			// at 0.35 opacity.
			_itemCard.BindTo(
				item,
				(x) => new ItemCardDetailData
				{
					ItemCardImage       = x.ItemImageSource,
					Location            = x.polocation,
					Sku                 = x.polvitemno,
					Qty                 = x.QtyString,
					Description         = x.poldesc,
					Uom                 = x.UomLabel,
					Expiration          = x.DateString.Trim().Equals("EXP.") ? null : x.DateString,
					Lot                 = StringHelper.StringContainsText(x.LotNumber) ? ZenStrings.LotNumber + ": " + x.LotNumber : null,
					ShowOpacityOverlay  = x.DetailMissing,
					OverlayColor        = Colors.Red,
					OverlayOpacity      = 0.35
				});
		}
	}
}
