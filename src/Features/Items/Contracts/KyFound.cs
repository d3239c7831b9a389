using UnityEngine;

namespace FenriRo.Features.Items.Contracts
{
    /// <summary>One prefab the game side's legacy scan found, with the mod it came from.</summary>
    internal readonly struct KyFound
    {
        internal GameObject Prefab { get; }
        internal string ModGuid { get; }
        internal string ModName { get; }
        internal KyKind Kind { get; }

        internal KyFound(GameObject prefab, string guid, string name, KyKind kind)
        {
            Prefab = prefab;
            // Null names become empty strings; the scan result is then filtered by
            // KyItemRules.IsUserGuid.
            ModGuid = guid ?? "";
            ModName = name ?? "";
            Kind = kind;
        }
    }
}
