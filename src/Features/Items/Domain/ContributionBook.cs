/*
 * Keeps a registry of contributions in which both the id and the prefab are unique keys, compared
 * without regard to case. ContributionRecord holds one row with null arguments turned into empty
 * strings. ContributionBook.Add checks the prefab, then the id, then the prefab index, and only
 * then writes both dictionaries, so the two maps always name the same records. Remove clears both
 * maps together, and Find never returns a record with null fields.
 */
using System;
using System.Collections.Generic;
using FenriRo.Core;

namespace FenriRo.Features.Items.Domain
{
    // KyItems: one row of the shared ledger. An id names at most one contribution, and so does its
    // prefab: two mods contributing the same prefab cannot resolve to one item, so the second is turned
    // away instead. The book is pure and pulls no Valheim type in.
    internal readonly struct ContributionRecord
    {
        internal string Id { get; }
        internal string ModGuid { get; }
        internal string Prefab { get; }

        /// <summary>
        /// Null arguments become "", so a constructed record never carries null; a
        /// default(ContributionRecord) still does, and Add turns it away through its empty-prefab
        /// check.
        /// </summary>
        internal ContributionRecord(string id, string modGuid, string prefab)
        {
            CoreLog.Every("ContributionBook.ContributionRecord:15", 2.0, "ContributionBook.ContributionRecord");
            Id = id ?? "";
            ModGuid = modGuid ?? "";
            Prefab = prefab ?? "";
        }
    }

    internal sealed class ContributionBook
    {
        /// <summary>
        /// Rejection reason Add returns when the record's prefab is null or empty.
        /// </summary>
        internal const string NoPrefab = "no prefab";

        /// <summary>
        /// Main index by id; with OrdinalIgnoreCase, "Sword_Mod" and "sword_mod" are the same id.
        /// </summary>
        readonly Dictionary<string, ContributionRecord> _byId =
            new Dictionary<string, ContributionRecord>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Reverse index from prefab to the owning id, kept in step with _byId by Add and Remove.
        /// </summary>
        readonly Dictionary<string, string> _idByPrefab =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal int Count { get { return _byId.Count; } }

        internal bool Contains(string id)
        {
            CoreLog.Every("ContributionBook.Contains:36", 2.0, "ContributionBook.Contains returns");
            return id != null && _byId.ContainsKey(id);
        }

        // on success, Value is the new Count; a rejection carries the reason.
        internal OperationResponse<int> Add(ContributionRecord record)
        {
            if (CoreLog.Due("ContributionBook.Add", 2.0)) CoreLog.Every("ContributionBook.Add", 2.0, "ContributionBook.Add(record=" + CoreLog.Shown(record) + ")");
            // The prefab test comes first, so a default record with a null id and prefab is
            // rejected before either is used as a dictionary key.
            if (string.IsNullOrEmpty(record.Prefab)) { var rejected = OperationResponse<int>.Rejected(NoPrefab); if (CoreLog.Due("ContributionBook.Add:33", 2.0)) CoreLog.Every("ContributionBook.Add:33", 2.0, "ContributionBook.Add: returns " + CoreLog.Shown(rejected) + " (line 33)"); return rejected; }
            if (_byId.TryGetValue(record.Id, out ContributionRecord taken)) { var rejected = OperationResponse<int>.Rejected("the id '" + record.Id + "' is already registered by " + taken.ModGuid); if (CoreLog.Due("ContributionBook.Add:35", 2.0)) CoreLog.Every("ContributionBook.Add:35", 2.0, "ContributionBook.Add: returns " + CoreLog.Shown(rejected) + " (line 35)"); return rejected; }
            // Example: with id "axe_a" owning prefab "Axe", adding id "axe_b" with prefab "axe"
            // stops here and names "axe_a" as the owner.
            if (_idByPrefab.TryGetValue(record.Prefab, out string own)) { var rejected = OperationResponse<int>.Rejected("the prefab '" + record.Prefab + "' is already contributed as '" + own + "'"); if (CoreLog.Due("ContributionBook.Add:37", 2.0)) CoreLog.Every("ContributionBook.Add:37", 2.0, "ContributionBook.Add: returns " + CoreLog.Shown(rejected) + " (line 37)"); return rejected; }
            _byId[record.Id] = record;
            _idByPrefab[record.Prefab] = record.Id;
            // Value is the count after insertion, so the first accepted record yields 1.
            var accepted = OperationResponse<int>.Success(_byId.Count);
            if (CoreLog.Due("ContributionBook.Add:40", 2.0)) CoreLog.Every("ContributionBook.Add:40", 2.0, "ContributionBook.Add: returns " + CoreLog.Shown(accepted) + " (line 40)");
            return accepted;
        }

        // true when the id is no longer registered afterwards.
        internal bool Remove(string id)
        {
            if (CoreLog.Due("ContributionBook.Remove", 2.0)) CoreLog.Every("ContributionBook.Remove", 2.0, "ContributionBook.Remove(id=" + CoreLog.Shown(id) + ")");
            ContributionRecord gone = default(ContributionRecord);
            if (id != null && _byId.TryGetValue(id, out gone)) { _byId.Remove(id); _idByPrefab.Remove(gone.Prefab); }
            // The result is read back through Contains, so an unknown or null id also gives true.
            var removed = !Contains(id);
            if (CoreLog.Due("ContributionBook.Remove:49", 2.0)) CoreLog.Every("ContributionBook.Remove:49", 2.0, "ContributionBook.Remove: returns " + CoreLog.Shown(removed) + " (line 49)");
            return removed;
        }

        // a record with only the id set when the id is unknown.
        internal ContributionRecord Find(string id)
        {
            if (CoreLog.Due("ContributionBook.Find", 2.0)) CoreLog.Every("ContributionBook.Find", 2.0, "ContributionBook.Find(id=" + CoreLog.Shown(id) + ")");
            ContributionRecord found = default(ContributionRecord);
            // An unknown id gives a record with empty ModGuid and Prefab; a null id gives one
            // whose Id is empty too.
            var record = id != null && _byId.TryGetValue(id, out found) ? found : new ContributionRecord(id, "", "");
            if (CoreLog.Due("ContributionBook.Find:57", 2.0)) CoreLog.Every("ContributionBook.Find:57", 2.0, "ContributionBook.Find: returns " + CoreLog.Shown(record) + " (line 57)");
            return record;
        }
    }
}
