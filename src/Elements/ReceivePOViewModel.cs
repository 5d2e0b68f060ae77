namespace Core.Elements
{
	/// <summary>
	/// One purchase-order line as shown by ReceivePODataListCell: the line's item, location and
	/// quantities, what was delivered before and in this receipt, and whether the line is done.
	/// </summary>
	public class ReceivePOViewModel
	{
		public int imasterid { get; set; }
		public string polocation { get; set; }
		public string polvitemno { get; set; }
		public string poldesc { get; set; }
		public double polqty { get; set; }
		/// <summary>
		/// Delivered in this receipt.
		/// </summary>
		public double delivered { get; set; }
		/// <summary>
		/// Delivered before this receipt.
		/// </summary>
		public double OriginalDelivered { get; set; }
		/// <summary>
		/// 0 while nothing has been shipped for the line.
		/// </summary>
		public int Shipped { get; set; }
		public string UomLabel { get; set; }

		public bool Completed => delivered + OriginalDelivered >= polqty;
	}
}
