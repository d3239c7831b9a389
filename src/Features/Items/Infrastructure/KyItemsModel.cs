/*
 * Holds item entries in insertion order with a case-insensitive index by prefab, so no two entries
 * share a prefab that differs only in case. Add is the only way entries enter, and ReplaceWith
 * rebuilds both collections through it, so the same rules hold after a swap. Find and ByMod only
 * read; IsUserGuid forwards to the domain rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenriRo.Common;
using FenriRo.Core;
using FenriRo.Features.Items.Contracts;
using FenriRo.Features.Items.Domain;

namespace FenriRo.Features.Items.Infrastructure
{
    // KyItems: pure state and rules - no Unity objects. An entry's prefab is its identity
    // (one entry per prefab); the model knows nothing about prefabs being built.
    internal sealed class KyItemsModel
    {
        internal const string GuidPrefix = "com.kydldev.";

        /// <summary>
        /// Keeps insertion order for All; _byPrefab must hold exactly the same entries.
        /// </summary>
        readonly List<KyEntry> _all = new List<KyEntry>();
        readonly Dictionary<string, KyEntry> _byPrefab = new Dictionary<string, KyEntry>(StringComparer.OrdinalIgnoreCase);

        internal IReadOnlyList<KyEntry> All { get { return _all; } }

        // false: a blank or taken prefab (entry must not be kept)
        internal bool Add(KyEntry entry)
        {
            if (CoreLog.Due("KyItemsModel.Add", 2.0)) ModLog.Every("KyItemsModel.Add", 2.0, $"KyItemsModel.Add(entry={CoreLog.Shown(entry)})");
            // Example: with "Axe" already stored, adding "axe" fails here and nothing is written.
            if (entry == null || string.IsNullOrEmpty(entry.Prefab) || _byPrefab.ContainsKey(entry.Prefab))
            {
                if (CoreLog.Due("KyItemsModel.Add:32", 2.0)) ModLog.Every("KyItemsModel.Add:32", 2.0, $"KyItemsModel.Add: returns false (line 32)");
                return false;
            }
            _byPrefab[entry.Prefab] = entry;
            _all.Add(entry);
            if (CoreLog.Due("KyItemsModel.Add:35", 2.0)) ModLog.Every("KyItemsModel.Add:35", 2.0, $"KyItemsModel.Add: returns true (line 35)");
            return true;
        }

        internal KyEntry Find(string prefab)
        {
            if (CoreLog.Due("KyItemsModel.Find", 2.0)) ModLog.Every("KyItemsModel.Find", 2.0, $"KyItemsModel.Find(prefab={CoreLog.Shown(prefab)})");
            if (prefab == null) { if (CoreLog.Due("KyItemsModel.Find:42", 2.0)) ModLog.Every("KyItemsModel.Find:42", 2.0, $"KyItemsModel.Find: returns null (line 42)"); return null; }
            _byPrefab.TryGetValue(prefab, out KyEntry found);
            if (CoreLog.Due("KyItemsModel.Find:45", 2.0)) ModLog.Every("KyItemsModel.Find:45", 2.0, $"KyItemsModel.Find: returns {CoreLog.Shown(found)} (line 45)");
            return found;
        }

        // a mod's own entries, case-insensitive on its guid
        internal IEnumerable<KyEntry> ByMod(string modGuid)
        {
            if (CoreLog.On) ModLog.Verbose("KyItemsModel.ByMod(modGuid=" + CoreLog.Shown(modGuid) + ")");
            if (string.IsNullOrEmpty(modGuid)) { var none = Enumerable.Empty<KyEntry>(); if (CoreLog.On) ModLog.Verbose("KyItemsModel.ByMod: returns " + CoreLog.Shown(none) + " (line 52)"); return none; }
            // ToList takes a snapshot, so a later Add or ReplaceWith does not change what the
            // caller iterates; the guid match ignores case.
            return _all.Where(e => string.Equals(e.ModGuid, modGuid, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // replaces every entry with those of next; true when the prefab key sets differ
        internal bool ReplaceWith(KyItemsModel next)
        {
            if (CoreLog.Due("KyItemsModel.ReplaceWith", 2.0)) ModLog.Every("KyItemsModel.ReplaceWith", 2.0, $"KyItemsModel.ReplaceWith(next={CoreLog.Shown(next)})");
            // Computed before clearing. SetEquals uses this set's OrdinalIgnoreCase comparer, so
            // {"Axe"} against {"axe"} counts as equal and gives false.
            bool diff = !new HashSet<string>(_byPrefab.Keys, StringComparer.OrdinalIgnoreCase)
                    .SetEquals(next._byPrefab.Keys);
            _all.Clear();
            _byPrefab.Clear();
            // Re-adding through Add keeps the list and index in step and applies the same blank
            // and duplicate checks to next's entries.
            foreach (var e in next._all.ToList()) Add(e);
            if (CoreLog.Due("KyItemsModel.ReplaceWith:66", 2.0)) ModLog.Every("KyItemsModel.ReplaceWith:66", 2.0, $"KyItemsModel.ReplaceWith: returns {CoreLog.Shown(diff)} (line 66)"); return diff;
        }

        // delegation only - the rule lives in Domain.KyItemRules
        internal static bool IsUserGuid(string guid)
        {
            ModLog.Every("KyItemsModel.IsUserGuid:153", 2.0, $"KyItemsModel.IsUserGuid returns");
            return KyItemRules.IsUserGuid(guid);
        }
    }
}
