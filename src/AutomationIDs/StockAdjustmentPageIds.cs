/*
 * Provides the StockAdjustmentPage control ids. Each is computed once, on first use of the class,
 * by AutomationIdGenerator.GenerateID from the shared prefix and the field's own name via nameof.
 * Renaming a field changes the name passed in, which can change the id any lookup expects.
 */
namespace Core.AutomationIDs
{
    public static class StockAdjustmentPageIds
    {
        private const string Prefix = "StockAdjustmentPage";
        public static readonly string Root = AutomationIdGenerator.GenerateID(Prefix, nameof(Root));

        public static readonly string LocationSAYT = AutomationIdGenerator.GenerateID(Prefix, nameof(LocationSAYT));
        public static readonly string LotOrSerialEntry = AutomationIdGenerator.GenerateID(Prefix, nameof(LotOrSerialEntry));
        public static readonly string ExpiryDatePicker = AutomationIdGenerator.GenerateID(Prefix, nameof(ExpiryDatePicker));
        public static readonly string NoteEntry = AutomationIdGenerator.GenerateID(Prefix, nameof(NoteEntry));

        /// <summary>
        /// Each stepper has an entry, an increase and a decrease id. The Found and Damaged sets
        /// differ only in their leading word, which keeps the names passed to the generator
        /// distinct.
        /// </summary>
        public static readonly string FoundStepperEntry = AutomationIdGenerator.GenerateID(Prefix, nameof(FoundStepperEntry));
        public static readonly string FoundStepperIncrease = AutomationIdGenerator.GenerateID(Prefix, nameof(FoundStepperIncrease));
        public static readonly string FoundStepperDecrease = AutomationIdGenerator.GenerateID(Prefix, nameof(FoundStepperDecrease));

        public static readonly string DamagedStepperEntry = AutomationIdGenerator.GenerateID(Prefix, nameof(DamagedStepperEntry));
        public static readonly string DamagedStepperIncrease = AutomationIdGenerator.GenerateID(Prefix, nameof(DamagedStepperIncrease));
        public static readonly string DamagedStepperDecrease = AutomationIdGenerator.GenerateID(Prefix, nameof(DamagedStepperDecrease));

        /// <summary>
        /// These are static readonly, not const, so they cannot appear in attributes or switch case
        /// labels.
        /// </summary>
        public static readonly string SaveButton = AutomationIdGenerator.GenerateID(Prefix, nameof(SaveButton));
        public static readonly string CancelButton = AutomationIdGenerator.GenerateID(Prefix, nameof(CancelButton));
    }
}
