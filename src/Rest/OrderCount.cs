namespace Core.Rest
{
    /// <summary>
    /// The line counts of one order, summed over its lines.
    /// </summary>
    public class OrderCount
    {
        public int AllocatedCount { get; set; }
        public int DropShipCount { get; set; }
        public int NonMaterialCount { get; set; }
        public int OrderedCount { get; set; }
        public int PickedCount { get; set; }
        public int ShippedCount { get; set; }
    }

    /// <summary>
    /// Whether an order of the picking list is complete (IsCompleted 1) or not (0).
    /// </summary>
    public class OrderProgress
    {
        public int OrderId { get; set; }
        public int IsCompleted { get; set; }
    }
}
