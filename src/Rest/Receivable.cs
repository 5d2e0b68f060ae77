namespace Core.Rest
{
    /// <summary>
    /// A row of the receivables list: a purchase order (number and supplier) or a transfer order
    /// (number and origin warehouse), with the icon glyph of its kind.
    /// </summary>
    public class Receivable
    {
        public string AltId { get; set; }
        public string MaterialIcon { get; set; }
        public string SupplierOrWarehouse { get; set; }
    }
}
