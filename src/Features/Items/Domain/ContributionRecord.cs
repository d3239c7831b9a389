using FenriRo.Core;

namespace FenriRo.Features.Items.Domain
{
    /// <summary>
    /// What the registry remembers about one contributed item: its id, the
    /// contributor's mod GUID and the prefab name.
    ///
    /// Pure data: no Unity types, no BepInEx, so it is usable from the pure
    /// tests as well.
    /// </summary>
    internal readonly struct ContributionRecord
    {
        internal string Id { get; }
        internal string ModGuid { get; }
        internal string Prefab { get; }

        internal ContributionRecord(string id, string modGuid, string prefab)
        {
            // Null fields become empty strings, so the book's dictionary lookups never get a null
            // key.
            Id = id ?? "";
            ModGuid = modGuid ?? "";
            Prefab = prefab ?? "";
        }
    }
}
