namespace Core.Rest
{
    /// <summary>
    /// A received purchase order line joined with one of its received serials (serialno blank and
    /// serialinvlocationid 0 when it has none), as sent to the web service.
    /// </summary>
    public class ReceivedItemForRest
    {
        public int receiveditemid { get; set; }
        public int receiptid { get; set; }
        public int? polid { get; set; }
        public int? pohid { get; set; }
        public int invlocationid { get; set; }
        public string delivereduom { get; set; }
        public double deliveredquantity { get; set; }
        public decimal purchasedprice { get; set; }
        public string datedelivered { get; set; }
        public string lotnumber { get; set; }
        public string expirydate { get; set; }
        public string serialno { get; set; }
        public int serialinvlocationid { get; set; }
    }

    /// <summary>
    /// A received line of a receipt joined with one of its serials, as sent to the web service.
    /// </summary>
    public class ReceivedNoPoItemForRest
    {
        public int receiveditemid { get; set; }
        public int receiptid { get; set; }
        public int? polid { get; set; }
        public int? pohid { get; set; }
        public int invlocationid { get; set; }
        public string delivereduom { get; set; }
        public double deliveredquantity { get; set; }
        public decimal purchasedprice { get; set; }
        public string datedelivered { get; set; }
        public string lotnumber { get; set; }
        public string expirydate { get; set; }
        public string serialno { get; set; }
        public int serialinvlocationid { get; set; }
    }
}
