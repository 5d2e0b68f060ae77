namespace Core.Elements
{
	/// <summary>
	/// One line of a receipt without a purchase order as shown by ReceiveNoPODataListCell. The
	/// line is flagged while a required detail (lot or expiry) is still missing.
	/// </summary>
	public class ReceiveNoPOViewModel
	{
		public ImageSource ItemImageSource { get; set; }
		public string polocation { get; set; }
		public string polvitemno { get; set; }
		public string poldesc { get; set; }
		public string QtyString { get; set; }
		public string UomLabel { get; set; }
		/// <summary>
		/// "EXP." followed by the expiry date; just "EXP." when there is none.
		/// </summary>
		public string DateString { get; set; } = "EXP.";
		public string LotNumber { get; set; }
		public bool DetailMissing { get; set; }
	}
}
