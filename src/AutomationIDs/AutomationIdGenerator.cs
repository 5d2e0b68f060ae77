namespace Core.AutomationIDs
{
    /// <summary>
    /// Builds the AutomationId of a control from its page prefix and its name, as
    /// "Prefix_Name", so that UI tests find every control of a page under one prefix.
    /// </summary>
    public static class AutomationIdGenerator
    {
        public static string GenerateID(string prefix, string name)
        {
            if (string.IsNullOrEmpty(prefix))
            {
                return name ?? string.Empty;
            }
            if (string.IsNullOrEmpty(name))
            {
                return prefix;
            }
            return $"{prefix}_{name}";
        }
    }
}
