/*
 * Holds the string ids for controls under the MoveInventoryPage prefix. Each id comes from
 * AutomationIdGenerator.GenerateID, given the shared Prefix and a name. The fixed ids are static
 * readonly fields, computed once when the class is first used and then reused. StockSerial instead
 * builds an id on every call. The second argument of each fixed id comes from nameof, so renaming
 * a field changes the name passed to the generator and can change the id that lookups expect.
 */
namespace Core.AutomationIDs
{
    public static class MoveInventoryPageIds
    {
        /// <summary>
        /// Being const, Prefix is set before any static readonly initializer below runs, so no id
        /// sees it unset. Every id here, StockSerial included, passes it as the first argument.
        /// </summary>
        private const string Prefix = "MoveInventoryPage";
        public static readonly string Root = AutomationIdGenerator.GenerateID(Prefix, nameof(Root));

        public static readonly string CarouselView = AutomationIdGenerator.GenerateID(Prefix, nameof(CarouselView));
        public static readonly string NextButton = AutomationIdGenerator.GenerateID(Prefix, nameof(NextButton));
        public static readonly string PreviousButton = AutomationIdGenerator.GenerateID(Prefix, nameof(PreviousButton));
        public static readonly string OriginCarousel = AutomationIdGenerator.GenerateID(Prefix, nameof(OriginCarousel));
        public static readonly string OriginLocationSearchBar = AutomationIdGenerator.GenerateID(Prefix, nameof(OriginLocationSearchBar));
        public static readonly string StockCarousel = AutomationIdGenerator.GenerateID(Prefix, nameof(StockCarousel));
        public static readonly string StockItemSearchBar = AutomationIdGenerator.GenerateID(Prefix, nameof(StockItemSearchBar));
        public static readonly string StockItemCollectionView = AutomationIdGenerator.GenerateID(Prefix, nameof(StockItemCollectionView));
        public static readonly string StockSaveButton = AutomationIdGenerator.GenerateID(Prefix, nameof(StockSaveButton));
        public static readonly string StockCancelButton = AutomationIdGenerator.GenerateID(Prefix, nameof(StockCancelButton));
        public static readonly string MoveAllButton = AutomationIdGenerator.GenerateID(Prefix, nameof(MoveAllButton));
        public static readonly string StockPickerEntry = AutomationIdGenerator.GenerateID(Prefix, nameof(StockPickerEntry));

        /// <summary>
        /// The second argument repeats Prefix and embeds the serial, so "A1" gives
        /// "MoveInventoryPage_RemoveStockSerial_A1". A null serial becomes empty in the
        /// interpolation, which leaves the text ending in an underscore. The same serial always
        /// yields the same arguments.
        /// </summary>
        public static string StockSerial(string serialNumber)
            => AutomationIdGenerator.GenerateID(Prefix, $"{Prefix}_RemoveStockSerial_{serialNumber}");

        public static readonly string SerialPopup = AutomationIdGenerator.GenerateID(Prefix, nameof(SerialPopup));
        public static readonly string SerialSearchBar = AutomationIdGenerator.GenerateID(Prefix, nameof(SerialSearchBar));
        public static readonly string SerialListView = AutomationIdGenerator.GenerateID(Prefix, nameof(SerialListView));
        public static readonly string SerialCloseButton = AutomationIdGenerator.GenerateID(Prefix, nameof(SerialCloseButton));

        public static readonly string StockPickerIncreaseLabelButton = AutomationIdGenerator.GenerateID(Prefix, nameof(StockPickerIncreaseLabelButton));
        public static readonly string StockPickerDecreaseLabelButton = AutomationIdGenerator.GenerateID(Prefix, nameof(StockPickerDecreaseLabelButton));

        public static readonly string ConfirmCarousel = AutomationIdGenerator.GenerateID(Prefix, nameof(ConfirmCarousel));
        public static readonly string ConfirmLocationSearchBar = AutomationIdGenerator.GenerateID(Prefix, nameof(ConfirmLocationSearchBar));
        public static readonly string ConfirmCollectionView = AutomationIdGenerator.GenerateID(Prefix, nameof(ConfirmCollectionView));
        public static readonly string ConfirmButton = AutomationIdGenerator.GenerateID(Prefix, nameof(ConfirmButton));
    }

}
