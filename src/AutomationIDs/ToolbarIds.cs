/*
 * Holds toolbar item ids. Each is built once by AutomationIdGenerator.GenerateID from the
 * ToolbarSettings prefix and the field's own name.
 */
namespace Core.AutomationIDs
{
    public static class ToolbarIds
    {
        /// <summary>
        /// Every id in this class uses this one prefix, not only SettingsToolbar. The field name
        /// alone separates the ids, so each name must stay unique.
        /// </summary>
        private const string Prefix = "ToolbarSettings";
        public static readonly string SettingsToolbar = AutomationIdGenerator.GenerateID(Prefix, nameof(SettingsToolbar));

        public static readonly string OneToOneToolbar = AutomationIdGenerator.GenerateID(Prefix, nameof(OneToOneToolbar));

        public static readonly string ChangeWarehouseToolbar = AutomationIdGenerator.GenerateID(Prefix, nameof(ChangeWarehouseToolbar));

        public static readonly string QuickSyncToolbar = AutomationIdGenerator.GenerateID(Prefix, nameof(QuickSyncToolbar));

        public static readonly string QuickReceiveToolbar = AutomationIdGenerator.GenerateID(Prefix, nameof(QuickReceiveToolbar));

        public static readonly string AutoFillFoundCountsToolbar = AutomationIdGenerator.GenerateID(Prefix, nameof(AutoFillFoundCountsToolbar));

        public static readonly string CycleCountMenuToolbar = AutomationIdGenerator.GenerateID(Prefix, nameof(CycleCountMenuToolbar));

        public static readonly string InventoryZeroStockToolbar = AutomationIdGenerator.GenerateID(Prefix, nameof(InventoryZeroStockToolbar));
    }
}
