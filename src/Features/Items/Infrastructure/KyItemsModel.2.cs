using System;
using System.Collections.Generic;
using System.Linq;
using FenriRo.Features.Items.Contracts;

namespace FenriRo.Features.Items.Infrastructure
{
    /// <summary>
    /// The registry's own structure: the entries in the order they were
    /// added, and the index by prefab name over them. One owner for both,
    /// so they cannot drift apart.
    ///
    /// Not thread-safe: the registry is filled and read on Unity's main
    /// thread, which is the only place a GameObject may be anyway.
    /// </summary>
    internal sealed class KyItemsModel
    {
        // the mod-GUID prefix of VelveMex mods.
        internal const string GuidPrefix = "com.velvemex.";

        private readonly List<KyEntry> _all = new List<KyEntry>();
        private readonly Dictionary<string, KyEntry> _byPrefab =
            new Dictionary<string, KyEntry>(StringComparer.OrdinalIgnoreCase);

        internal IReadOnlyList<KyEntry> All
        {
            get { return _all; }
        }

        // false when the prefab is already known (sources overlap, and
        // the first one to name a prefab keeps it).
        internal bool Add(KyEntry entry)
        {
            // A null entry, an empty prefab name or a prefab that is already listed is turned
            // away; the check ignores case, so "Tent" and "tent" are one prefab.
            if (entry == null || string.IsNullOrEmpty(entry.Prefab) || _byPrefab.ContainsKey(entry.Prefab))
            {
                return false;
            }
            // Index and list are written together, only after every check has passed, so both
            // always hold the same entries.
            _byPrefab[entry.Prefab] = entry;
            _all.Add(entry);
            return true;
        }

        internal KyEntry Find(string prefab)
        {
            if (prefab == null)
            {
                return null;
            }
            KyEntry e;
            _byPrefab.TryGetValue(prefab, out e);
            return e;
        }

        internal IEnumerable<KyEntry> ByMod(string modGuid)
        {
            if (string.IsNullOrEmpty(modGuid))
            {
                return Enumerable.Empty<KyEntry>();
            }
            // The result is copied into a list, so later adds do not change a result the caller
            // already has.
            return _all.Where(e => string.Equals(e.ModGuid, modGuid, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // Rebuild from another model. True when the known prefab set changed.
        internal bool ReplaceWith(KyItemsModel next)
        {
            // The change check runs before the clear, because it compares the old keys with the
            // new ones; it looks only at prefab names, so new entries under the same names count
            // as no change.
            bool changed = !new HashSet<string>(_byPrefab.Keys, StringComparer.OrdinalIgnoreCase).SetEquals(next._byPrefab.Keys);
            _all.Clear();
            _byPrefab.Clear();
            // Re-adding through Add keeps the first entry for each prefab and the order of the
            // other model.
            foreach (KyEntry e in next._all.ToList())
            {
                Add(e);
            }
            return changed;
        }

        internal static bool IsUserGuid(string guid)
        {
            return Domain.KyItemRules.IsUserGuid(guid);
        }
    }
}
