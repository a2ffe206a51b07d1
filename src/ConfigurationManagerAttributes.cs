namespace CraftFromContainerGroups
{
    /// <summary>
    /// These values define how setting are displayed in the ConfigurationManager.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Null leaves the manager's default visibility; false hides the setting.
        /// </summary>
        public bool? Browsable;
    }
}
