/*
 * Supplies the SettingsPage control ids. Each is computed once, when the class is first used, by
 * AutomationIdGenerator.GenerateID from the shared prefix and the field's nameof name.
 */
namespace Core.AutomationIDs
{
    public static class SettingIds
    {
        /// <summary>
        /// This string differs from the class name, and the ids depend only on it, so editing it
        /// changes every id below at once.
        /// </summary>
        private const string Prefix = "SettingsPage";

        public static readonly string Root =
            AutomationIdGenerator.GenerateID(Prefix, nameof(Root));

        public static readonly string ChangeWarehouseButton =
            AutomationIdGenerator.GenerateID(Prefix, nameof(ChangeWarehouseButton));

        public static readonly string CameraScannerSwitch =
            AutomationIdGenerator.GenerateID(Prefix, nameof(CameraScannerSwitch));

        public static readonly string OneToOneSwitch =
            AutomationIdGenerator.GenerateID(Prefix, nameof(OneToOneSwitch));

        public static readonly string PartiallyAllocatedSwitch =
            AutomationIdGenerator.GenerateID(Prefix, nameof(PartiallyAllocatedSwitch));

        public static readonly string SyncButton =
            AutomationIdGenerator.GenerateID(Prefix, nameof(SyncButton));

        public static readonly string EmailSupportButton =
            AutomationIdGenerator.GenerateID(Prefix, nameof(EmailSupportButton));
    }
}
