using System;
using System.Collections.Generic;
using System.Linq;

namespace FenriRo.Ui
{
    // Core's tabbed hub window as plain data, with no UI of its own. Mods that register with their own
    // `com.kydldev.*` GUID land here, one tab-row entry per mod, and the selected mod's tabs show in a
    // second row underneath. A mod with no tabs of its own gets the automatic one: Settings.
    //
    // Changed fires once per net change. When the selection points at something gone, it moves to the
    // first mod left, or to that mod's remembered or first tab. A tab registered again under the same
    // id is refreshed in place instead of restacked.
    internal sealed class HubModel
    {
        /// <summary>
        /// A hub GUID needs at least one character after this prefix, and the match ignores case,
        /// so the bare prefix is rejected.
        /// </summary>
        public const string ModPrefix = "com.kydldev.";
        public const string AutoTabId = "settings";
        public const string AutoTabTitle = "Settings";
        /// <summary>
        /// This character joins a split tab's id to one of its parts. Any id containing it is read
        /// as composite, so registered tab ids must not carry it.
        /// </summary>
        public const char PartSeparator = '\u001F';
        /// <summary>
        /// These two titles are matched exactly and case-sensitively, against tab titles and part
        /// names alike. Several General or DebugLog entries all move together and keep their own
        /// order.
        /// </summary>
        public const string FirstTitle = "General";
        public const string LastTitle = "DebugLog";

        /// <summary>
        /// This shared empty result is returned for unknown mods and must stay empty. RemoveTab
        /// reaches it only through a RemoveAll that finds nothing.
        /// </summary>
        private static readonly List<Tab> NoTabs = new List<Tab>();

        // Remembers the tab each mod last showed, so switching mods comes back to the spot.
        private readonly Dictionary<string, string> _lastTab = new Dictionary<string, string>();
        /// <summary>
        /// Mod titles by GUID. Tabs, splits and remembered tabs are kept apart from this and
        /// survive RemoveMod, so adding the mod again restores them.
        /// </summary>
        private readonly Dictionary<string, string> _mods = new Dictionary<string, string>();
        /// <summary>
        /// Split parts are keyed by the mod GUID and tab id joined with a newline. A split may be
        /// registered before its tab exists; it applies once that id is among the mod's own tabs.
        /// </summary>
        private readonly Dictionary<string, string[]> _parts = new Dictionary<string, string[]>();
        // Tabs by mod GUID, one ordered list per mod -- an independent row.
        private readonly Dictionary<string, List<Tab>> _tabs = new Dictionary<string, List<Tab>>();
        private bool _dirty;
        /// <summary>
        /// This counter is shared by all mods and only grows. It breaks ties between tabs of equal
        /// order.
        /// </summary>
        private int _seq;

        public string SelectedMod { get; private set; }
        public string SelectedTab { get; private set; }
        public int ModCount { get { return _mods.Count; } }

        public event Action Changed;

        public static bool IsHubGuid(string guid)
        {
            return !string.IsNullOrEmpty(guid) && guid.Length > ModPrefix.Length
                && guid.StartsWith(ModPrefix, StringComparison.OrdinalIgnoreCase);
        }

        // A renamed title refreshes; the same mod again is a no-op. Returns false for a non-hub GUID.
        public bool AddMod(string guid, string title)
        {
            if (!IsHubGuid(guid)) return false;
            string name = string.IsNullOrWhiteSpace(title) ? guid : title;
            string old;
            if (!_mods.TryGetValue(guid, out old) || old != name)
            {
                _mods[guid] = name;
                _dirty = true;
            }
            // Settle runs even when nothing changed, so the first mod added also becomes the
            // selection here.
            Settle();
            return _mods.ContainsKey(guid);
        }

        // An unknown GUID returns false without touching anything.
        public bool RemoveMod(string guid)
        {
            if (string.IsNullOrEmpty(guid) || !_mods.Remove(guid)) return false;
            _dirty = true;
            Settle();
            return !_mods.ContainsKey(guid);
        }

        public string[] ModGuids()
        {
            // Mods sort by title ignoring case, then by GUID ordinal so equal titles still get a
            // stable order. The first entry is the default selection.
            return _mods.OrderBy(m => m.Value, StringComparer.OrdinalIgnoreCase)
                .ThenBy(m => m.Key, StringComparer.Ordinal).Select(m => m.Key).ToArray();
        }

        public string ModTitle(string guid)
        {
            string title = null;
            if (!string.IsNullOrEmpty(guid)) _mods.TryGetValue(guid, out title);
            return title;
        }

        // A renamed title or changed order refreshes the tab's caption and order in place, not a
        // re-add.
        public bool AddTab(string modGuid, string id, string title, int order)
        {
            if (string.IsNullOrEmpty(modGuid) || string.IsNullOrEmpty(id)) return false;
            string name = string.IsNullOrWhiteSpace(title) ? id : title;
            List<Tab> tabs;
            // Tabs may be registered before AddMod, or under any GUID. They appear only once a
            // matching mod has been added.
            if (!_tabs.TryGetValue(modGuid, out tabs)) { tabs = new List<Tab>(); _tabs[modGuid] = tabs; }
            Tab existing = tabs.FirstOrDefault(t => t.Id == id);
            if (existing == null)
            {
                tabs.Add(new Tab { Id = id, Title = name, Order = order, Seq = _seq++ });
                _dirty = true;
            }
            else if (existing.Title != name || existing.Order != order)
            {
                existing.Title = name; // Seq - the registration slot - never moves, so a refresh in
                existing.Order = order; // place keeps its position too
                _dirty = true;
            }
            Settle();
            return tabs.Any(t => t.Id == id);
        }

        public bool RemoveTab(string modGuid, string id)
        {
            List<Tab> tabs = Registered(modGuid);
            if (tabs.RemoveAll(t => t.Id == id) == 0) return false;
            _dirty = true;
            Settle();
            return tabs.All(t => t.Id != id);
        }

        // The definitive ordering of a mod's tabs (own tabs plus split parts), General first and
        // DebugLog last.
        public string[] TabIds(string modGuid)
        {
            List<string> ids = new List<string>();
            foreach (string tabId in OwnTabIds(modGuid))
            {
                string[] split = PartsOf(modGuid, tabId);
                if (split == null) ids.Add(tabId);
                else foreach (string part in split) ids.Add(PartId(tabId, part));
            }
            return GeneralFirstDebugLogLast(modGuid, ids);
        }

        // Surfaces General first and DebugLog last (whether a whole tab or a split part); the others
        // keep their order. Unaffected when neither named tab exists.
        private string[] GeneralFirstDebugLogLast(string modGuid, List<string> ids)
        {
            List<string> general = new List<string>();
            List<string> middle = new List<string>();
            List<string> debug = new List<string>();
            foreach (string id in ids)
            {
                string title = TitleForOrder(modGuid, id);
                if (title == FirstTitle) general.Add(id);
                else if (title == LastTitle) debug.Add(id);
                else middle.Add(id);
            }
            general.AddRange(middle);
            general.AddRange(debug);
            return general.ToArray();
        }

        private string TitleForOrder(string modGuid, string id)
        {
            string part = PartOf(id);
            // A split part is ordered by its own name, so a part called General or DebugLog moves
            // like a whole tab.
            if (part != null) return part;
            Tab tab = Registered(modGuid).FirstOrDefault(t => t.Id == id);
            // An id with no registered tab can only be the automatic one here.
            return tab == null ? AutoTabTitle : tab.Title;
        }

        // Own tabs by (order, registration slot): equal orders keep registration order. A mod that
        // registered nothing gets the automatic one.
        private string[] OwnTabIds(string modGuid)
        {
            List<Tab> tabs = Registered(modGuid);
            if (tabs.Count == 0) return new[] { AutoTabId };
            return tabs.OrderBy(t => t.Order).ThenBy(t => t.Seq).Select(t => t.Id).ToArray();
        }

        // Composite sub-tab id for one part of a split tab: the parent id, the reserved PartSeparator,
        // then the part.
        public static string PartId(string tabId, string part)
        {
            return tabId + PartSeparator + part;
        }

        // The part of a composite sub-tab id, or null when the id is plain (every non-split tab).
        // Everything after the first separator is the part.
        public static string PartOf(string id)
        {
            int i = string.IsNullOrEmpty(id) ? -1 : id.IndexOf(PartSeparator);
            // Example: for PartId("items", "A") this returns "A". A part that itself contains the
            // separator comes back whole.
            return i < 0 ? null : id.Substring(i + 1);
        }

        // Splits a tab into one sub-tab per part, parts in the given order; empty and repeated parts
        // are dropped. Fewer than two parts dissolves the split back to one plain tab. Returns false
        // only for an empty mod GUID or tab id.
        public bool SplitTab(string modGuid, string tabId, IList<string> parts)
        {
            if (string.IsNullOrEmpty(modGuid) || string.IsNullOrEmpty(tabId)) return false;
            string key = modGuid + "\n" + tabId;
            string[] wanted = parts == null ? new string[0]
                : parts.Where(p => !string.IsNullOrEmpty(p)).Distinct().ToArray();
            string[] old;
            bool had = _parts.TryGetValue(key, out old);
            // A single remaining part would be a lone sub-tab, so it is stored as no split at all.
            if (wanted.Length < 2)
            {
                if (had) { _parts.Remove(key); _dirty = true; }
            }
            else if (!had || !old.SequenceEqual(wanted))
            {
                _parts[key] = wanted;
                _dirty = true;
            }
            Settle();
            return true;
        }

        private string[] PartsOf(string modGuid, string tabId)
        {
            string[] parts = null;
            if (!string.IsNullOrEmpty(modGuid) && !string.IsNullOrEmpty(tabId))
                _parts.TryGetValue(modGuid + "\n" + tabId, out parts);
            return parts;
        }

        public bool HasTab(string modGuid, string id)
        {
            return !string.IsNullOrEmpty(modGuid) && !string.IsNullOrEmpty(id)
                && (OwnTabIds(modGuid).Contains(id) || TabIds(modGuid).Contains(id));
        }

        public string TabTitle(string modGuid, string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            string part = PartOf(id);
            if (part != null)
                return TabIds(modGuid).Contains(id) ? part : null;
            List<Tab> tabs = Registered(modGuid);
            if (tabs.Count == 0) return id == AutoTabId ? AutoTabTitle : null;
            Tab tab = tabs.FirstOrDefault(t => t.Id == id);
            return tab == null ? null : tab.Title;
        }

        public bool IsAutoTab(string modGuid)
        {
            return Registered(modGuid).Count == 0;
        }

        public bool SelectMod(string guid)
        {
            return Select(guid, null);
        }

        public bool SelectTab(string id)
        {
            return SelectedMod != null && !string.IsNullOrEmpty(id) && Select(SelectedMod, id);
        }

        public bool Select(string guid, string tabId)
        {
            if (string.IsNullOrEmpty(guid) || !_mods.ContainsKey(guid)) return false;
            string tab = tabId;
            // A null tab restores the mod's remembered tab, or its first tab.
            if (tab == null) tab = Pick(guid);
            else if (!TabIds(guid).Contains(tab))
            {
                string[] parts = PartsOf(guid, tab); // a parent id of a split tab lands on its first part
                if (parts == null || !OwnTabIds(guid).Contains(tab)) return false;
                tab = PartId(tab, parts[0]);
            }
            if (SelectedMod != guid || SelectedTab != tab)
            {
                SelectedMod = guid;
                SelectedTab = tab;
                _dirty = true;
            }
            // This is written even when nothing changed. Settle's Pick reads this entry, so it
            // must name the tab just chosen or Settle would move the selection away.
            _lastTab[guid] = tab;
            Settle();
            return SelectedMod == guid && SelectedTab == tab;
        }

        private List<Tab> Registered(string modGuid)
        {
            List<Tab> tabs = null;
            if (!string.IsNullOrEmpty(modGuid)) _tabs.TryGetValue(modGuid, out tabs);
            return tabs ?? NoTabs;
        }

        private string Pick(string mod)
        {
            string[] ids = TabIds(mod);
            string last = null;
            _lastTab.TryGetValue(mod, out last);
            // ids is never empty: a mod without tabs lists the automatic one, and a stored split
            // always has at least two parts.
            return last != null && ids.Contains(last) ? last : ids[0];
        }

        // Drops a selection pointing at something gone (or none at all) and announces a net change once.
        private void Settle()
        {
            string[] mods = ModGuids();
            string first = mods.Length == 0 ? null : mods[0];
            // A missing or removed selection falls back to the first mod in ModGuids order, or to
            // null when no mod is left.
            string mod = SelectedMod != null && _mods.ContainsKey(SelectedMod) ? SelectedMod : first;
            string tab = null;
            if (mod != null)
            {
                // A tab no longer listed (removed, or its split dissolved) gives way to the
                // remembered tab when that is still listed, else to the mod's first tab.
                tab = Pick(mod);
                // This keeps _lastTab[SelectedMod] equal to SelectedTab after every public call.
                _lastTab[mod] = tab;
            }
            if (mod != SelectedMod || tab != SelectedTab)
            {
                SelectedMod = mod;
                SelectedTab = tab;
                _dirty = true;
            }
            if (!_dirty) return;
            // The flag is cleared before raising, so a change made inside a handler raises its own
            // Changed instead of being swallowed.
            _dirty = false;
            if (Changed != null) Changed();
        }

        private sealed class Tab
        {
            public string Id;
            public int Order;
            public int Seq;
            public string Title;
        }
    }
}
