using System;
using System.Collections.Generic;
using FenriRo.Core;

namespace FenriRo.Features.Items.Domain
{
    /// <summary>
    /// The registry's own record book: every accepted contribution, by id
    /// and by prefab.
    ///
    /// Two maps, kept together, so a refused contribution leaves no half-state.
    ///
    /// Pure data: no Unity types, no BepInEx, so the pure tests cover it.
    /// </summary>
    internal sealed class ContributionBook
    {
        // a contribution without a prefab would be 'registered' yet never
        // find anything again.
        internal const string NoPrefab = "no prefab";

        private readonly Dictionary<string, ContributionRecord> _byId =
            new Dictionary<string, ContributionRecord>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _idByPrefab =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal int Count { get { return _byId.Count; } }

        internal bool Contains(string id)
        {
            return id != null && _byId.ContainsKey(id);
        }

        // success carries the new count; a named rejection carries the
        // reason for the registry's warning.
        internal OperationResponse<int> Add(ContributionRecord record)
        {
            // Checked first, so a record with no prefab is refused before any id lookup is made.
            if (string.IsNullOrEmpty(record.Prefab))
            {
                return OperationResponse<int>.Rejected(NoPrefab);
            }
            ContributionRecord prior;
            // Ids and prefabs are both compared ignoring case; the id is expected to be normalized
            // already by KyItemRules.ValidateId.
            if (_byId.TryGetValue(record.Id, out prior))
            {
                return OperationResponse<int>.Rejected("the id '" + record.Id + "' is already registered by " + prior.ModGuid);
            }
            string earlier;
            if (_idByPrefab.TryGetValue(record.Prefab, out earlier))
            {
                return OperationResponse<int>.Rejected("the prefab '" + record.Prefab + "' is already contributed as '" + earlier + "'");
            }
            // Both maps are written only after every check has passed, so a refusal leaves the
            // book unchanged.
            _byId[record.Id] = record;
            _idByPrefab[record.Prefab] = record.Id;
            // Success carries the new count, e.g. 3 after the third accepted record.
            return OperationResponse<int>.Success(_byId.Count, "");
        }

        // Drops the record and its prefab claim. True when the id is no
        // longer found.
        internal bool Remove(string id)
        {
            ContributionRecord rec = default(ContributionRecord);
            if (id != null && _byId.TryGetValue(id, out rec))
            {
                _byId.Remove(id);
                // The prefab claim is released too, so the same prefab can be contributed again
                // later under any id.
                _idByPrefab.Remove(rec.Prefab);
            }
            // True also when the id was never there, and for a null id.
            return !Contains(id);
        }

        internal ContributionRecord Find(string id)
        {
            ContributionRecord e = default(ContributionRecord);
            if (id == null || !_byId.TryGetValue(id, out e))
            {
                // An unknown id gives a record with empty owner and prefab instead of null;
                // callers tell the two apart by the empty Prefab.
                return new ContributionRecord(id, "", "");
            }
            return e;
        }
    }
}
