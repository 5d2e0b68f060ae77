/*
 * Holds the automation IDs of the cycle count screens as static strings. Each is built once, when
 * the class is first used, from a shared prefix and the field's own name. Code that sets an ID and
 * code that looks it up read the same field, so the two always match.
 */
namespace Core.AutomationIDs
{
    public static class CycleCountPageIds
    {
        /// <summary>
        /// Changing this prefix changes every ID below it.
        /// </summary>
        private const string Prefix = "CycleCountPage";
        /// <summary>
        /// Every ID here shares the "CycleCountPage" prefix: the list, the new-count modal and the
        /// count modal are one cycle count flow.
        /// </summary>
        public static readonly string CylceCountList = AutomationIdGenerator.GenerateID(Prefix, nameof(CylceCountList));

        /// <summary>
        /// IDs of the new-count modal: the page itself, its location list and search bar, the item
        /// and location search buttons, and the save and cancel buttons. Because nameof supplies
        /// the second part, renaming a field also renames its ID; CylceCountList keeps that
        /// spelling in its ID for as long as the field does.
        /// </summary>
        public static readonly string NewCycleCountPage = AutomationIdGenerator.GenerateID(Prefix, nameof(NewCycleCountPage));
        public static readonly string NewCycleCountLocationList = AutomationIdGenerator.GenerateID(Prefix, nameof(NewCycleCountLocationList));
        public static readonly string NewCycleCountSearchBar = AutomationIdGenerator.GenerateID(Prefix, nameof(NewCycleCountSearchBar));
        public static readonly string SearchByItemButton = AutomationIdGenerator.GenerateID(Prefix, nameof(SearchByItemButton));
        public static readonly string SearchByLocationButton = AutomationIdGenerator.GenerateID(Prefix, nameof(SearchByLocationButton));
        public static readonly string SaveNewCycleCountButton = AutomationIdGenerator.GenerateID(Prefix, nameof(SaveNewCycleCountButton));
        public static readonly string CancelNewCycleCountButton = AutomationIdGenerator.GenerateID(Prefix, nameof(CancelNewCycleCountButton));

        /// <summary>
        /// IDs of the count modal, where one line's details and quantities are entered.
        /// </summary>
        public static readonly string CountModalPage = AutomationIdGenerator.GenerateID(Prefix, nameof(CountModalPage));
        public static readonly string ExpiryDatePicker = AutomationIdGenerator.GenerateID(Prefix, nameof(ExpiryDatePicker));
        public static readonly string LotOrSerialEntry = AutomationIdGenerator.GenerateID(Prefix, nameof(LotOrSerialEntry));
        /// <summary>
        /// The found and damaged steppers each have three IDs: an entry plus increase and decrease
        /// buttons.
        /// </summary>
        public static readonly string FoundStepperEntry = AutomationIdGenerator.GenerateID(Prefix, nameof(FoundStepperEntry));
        public static readonly string FoundStepperIncrease = AutomationIdGenerator.GenerateID(Prefix, nameof(FoundStepperIncrease));
        public static readonly string FoundStepperDecrease = AutomationIdGenerator.GenerateID(Prefix, nameof(FoundStepperDecrease));
        public static readonly string DamagedStepperEntry = AutomationIdGenerator.GenerateID(Prefix, nameof(DamagedStepperEntry));
        public static readonly string DamagedStepperIncrease = AutomationIdGenerator.GenerateID(Prefix, nameof(DamagedStepperIncrease));
        public static readonly string DamagedStepperDecrease = AutomationIdGenerator.GenerateID(Prefix, nameof(DamagedStepperDecrease));
        public static readonly string DetailCountNotes = AutomationIdGenerator.GenerateID(Prefix, nameof(DetailCountNotes));
        public static readonly string DetailCountItemSearchBar = AutomationIdGenerator.GenerateID(Prefix, nameof(DetailCountItemSearchBar));
        public static readonly string DetailCountSaveButton = AutomationIdGenerator.GenerateID(Prefix, nameof(DetailCountSaveButton));
        public static readonly string DetailCountCancelButton = AutomationIdGenerator.GenerateID(Prefix, nameof(DetailCountCancelButton));
    }
}
