namespace FenriRo.Common
{
    /// <summary>
    /// The Configuration Manager's per-entry settings, given as a tag of an entry's
    /// ConfigDescription. The Configuration Manager and this mod read the members by name;
    /// null leaves the default.
    /// </summary>
    public sealed class ConfigurationManagerAttributes
    {
        /// <summary>Higher sorts earlier within the mod's list (<see cref="ConfigOrder"/>).</summary>
        public int? Order;

        /// <summary>False hides the entry.</summary>
        public bool? Browsable;

        /// <summary>True shows the entry without letting it be changed.</summary>
        public bool? ReadOnly;

        /// <summary>True lets only an admin change the entry.</summary>
        public bool? IsAdminOnly;
    }
}
