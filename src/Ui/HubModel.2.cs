using System;
using System.Collections.Generic;
using System.Linq;

namespace FenriRo.Ui
{
    // The whole state of the hub: which mods have registered, which tabs each of them has,
    // and which tab of which mod is selected.
    //
    // Kept apart from the view so it can be driven with no engine object behind it.
    internal sealed class HubModel
    {
        // Every mod in the group has a GUID under this prefix, so a mod is recognised by it.
        public const string ModPrefix = "com.velvemex.";

        // The tab a mod gets when it registers none of its own.
        public const string AutoTabId = "settings";
        public const string AutoTabTitle = "Settings";

        // Registered mods, keyed by full GUID, with their titles. The GUID, not the title, is
        // the key, so two mods may share a label without sharing an entry.
        private readonly Dictionary<string, string> _mods = new Dictionary<string, string>();

        // Tabs in registration order, kept per mod so each mod's own order survives no matter
        // what anybody else registered. Registration order is also the fallback: a mod that
        // never names an order gets the same result it always had.
        private readonly Dictionary<string, List<Tab>> _tabs = new Dictionary<string, List<Tab>>();
        /// <summary>
        /// Shared empty list returned for unknown mods. Its removals always find nothing, so it
        /// never gets filled.
        /// </summary>
        private static readonly List<Tab> NoTabs = new List<Tab>();

        // Last tab picked in each mod, so switching away and back lands where you left.
        private readonly Dictionary<string, string> _lastTab = new Dictionary<string, string>();

        // Set by every registration or selection that changes something. Cleared once the
        // change is sent: a change is one event, not a state.
        private int _seq;
        private bool _dirty;

        // Raised whenever anyone could be looking at something different: a selection move and
        // any registration that is new or renames. Not raised when nothing observable changed.
        //
        // Fired only from Settle, after SelectedMod and SelectedTab are final, so subscribers
        // read the settled value.
        public event Action Changed;

        // The current selection; null mod means no mod is registered.
        public string SelectedMod { get; private set; }
        public string SelectedTab { get; private set; }

        public int ModCount { get { return _mods.Count; } }

        // True when a full GUID starts with the group prefix and carries at least one more
        // character of mod name. A bare "com.velvemex." is the namespace itself and is not a mod.
        public static bool IsHubGuid(string guid)
        {
            return !string.IsNullOrEmpty(guid)
                && guid.Length > ModPrefix.Length
                && guid.StartsWith(ModPrefix, StringComparison.OrdinalIgnoreCase);
        }

        // Registers a mod. Returns false for anything this check rejects, so a bad
        // GUID is a silent no-op: this can run inside another mod's constructor and
        // must never be able to take it down.
        public bool AddMod(string guid, string title)
        {
            if (!IsHubGuid(guid)) return false;

            // A blank or whitespace title falls back to the GUID, so every mod has a visible
            // label.
            string label = string.IsNullOrWhiteSpace(title) ? guid : title;
            string prev;
            // Re-adding with the same label leaves the model clean, so no change is raised.
            if (!_mods.TryGetValue(guid, out prev) || prev != label)
            {
                _mods[guid] = label;
                _dirty = true;
            }
            Settle();
            // Read back rather than returning true, so the answer reflects the settled state.
            return _mods.ContainsKey(guid);
        }

        public bool RemoveMod(string guid)
        {
            // A null or empty GUID, or one never registered, returns false and raises nothing.
            if (string.IsNullOrEmpty(guid) || !_mods.Remove(guid)) return false;
            _dirty = true;
            Settle();
            return !_mods.ContainsKey(guid);
        }

        public string[] ModGuids()
        {
            // Ordinal compare on purpose: CurrentCulture can differ between machines,
            // so the same registrations would not yield the same grid.
            return _mods.OrderBy(m => m.Value, StringComparer.OrdinalIgnoreCase)
                        .ThenBy(m => m.Key, StringComparer.Ordinal)
                        .Select(m => m.Key)
                        .ToArray();
        }

        public string ModTitle(string guid)
        {
            string t = null;
            if (!string.IsNullOrEmpty(guid)) _mods.TryGetValue(guid, out t);
            return t;
        }

        // One registered tab: its handle, its title, its place in the order, and the order it
        // arrived in, which is the last resort and keeps the registration order of every call
        // that does not name positions. A tab never changes mod, so it lives on the mod's own
        // list and needs no guid pointing back.
        private sealed class Tab
        {
            public string Id;
            public string Title;
            public int Order;
            public int Seq;
        }

        // Registers a tab for a mod and returns true when that tab ends up registered. Re-registering
        // the same id updates the title rather than adding a second tab, which is how a mod renames
        // one and how a re-added mod comes back without a duplicate. `order` is where the tab sits
        // among the mod's tabs: smaller comes first, and the tab that does not name one keeps 0 and
        // slots in by registration. Negative is therefore how a tab forces itself to the front.
        public bool AddTab(string modGuid, string id, string title, int order)
        {
            if (string.IsNullOrEmpty(modGuid) || string.IsNullOrEmpty(id)) return false;

            string label = string.IsNullOrWhiteSpace(title) ? id : title;

            List<Tab> list;
            // A tab may be registered before its mod; the list is created anyway and is shown once
            // the mod arrives.
            if (!_tabs.TryGetValue(modGuid, out list)) _tabs[modGuid] = list = new List<Tab>();

            Tab existing = list.FirstOrDefault(t => t.Id == id);
            if (existing == null)
            {
                // Seq increments only for new tabs, so renaming or reordering an existing tab
                // keeps its registration place.
                list.Add(new Tab { Id = id, Title = label, Order = order, Seq = _seq++ });
                _dirty = true;
            }
            else if (existing.Title != label || existing.Order != order)
            {
                existing.Title = label;
                existing.Order = order;
                _dirty = true;
            }
            Settle();
            return list.Any(t => t.Id == id);
        }

        public bool RemoveTab(string modGuid, string id)
        {
            List<Tab> list = Registered(modGuid);
            // For an unknown mod this runs on the shared empty list and returns false.
            if (list.RemoveAll(t => t.Id == id) == 0) return false;
            _dirty = true;
            Settle();
            return list.All(t => t.Id != id);
        }

        // The tab ids a mod shows, sorted the way the mod asked for them: by order, and by
        // registration where the order is the same. With nothing registered a mod still has
        // exactly one tab, the automatic settings tab.
        public string[] TabIds(string modGuid)
        {
            List<Tab> list = Registered(modGuid);
            // The automatic tab is never stored, so it disappears by itself once the mod registers
            // its first real tab.
            if (list.Count == 0) return new[] { AutoTabId };

            return list.OrderBy(t => t.Order)
                       .ThenBy(t => t.Seq)
                       .Select(t => t.Id)
                       .ToArray();
        }

        public string TabTitle(string modGuid, string id)
        {
            if (string.IsNullOrEmpty(id)) return null;

            List<Tab> list = Registered(modGuid);
            // With no tabs registered, only the automatic tab id has a title. Any other id yields
            // null.
            if (list.Count == 0) return id == AutoTabId ? AutoTabTitle : null;

            Tab t = list.FirstOrDefault(x => x.Id == id);
            return t == null ? null : t.Title;
        }

        // True when the mod is showing the one tab it did not ask for: it registered none at all.
        public bool IsAutoTab(string modGuid)
        {
            return Registered(modGuid).Count == 0;
        }

        // Selects a mod by GUID and its last tab. Returns false if the GUID is not registered,
        // in which case the current selection is kept.
        public bool SelectMod(string guid)
        {
            return Select(guid, null);
        }

        // Selects a tab of the currently selected mod by id. Returns false when no mod is
        // selected or the id is not one the mod registered.
        public bool SelectTab(string id)
        {
            // Passing a non-null id means Select checks it against the shown tabs instead of
            // falling back to the last one.
            return SelectedMod != null && !string.IsNullOrEmpty(id) && Select(SelectedMod, id);
        }

        // One move, the way the user sees it. Picking a mod lands on its last tab, and asking
        // for a tab by an id the mod never registered is refused whole rather than half applied.
        public bool Select(string guid, string tabId)
        {
            if (string.IsNullOrEmpty(guid) || !_mods.ContainsKey(guid)) return false;

            // The caller asked for a tab, or for the last one the mod left open if it asked for
            // none. A requested tab is validated against what the mod is showing right now.
            string tab = tabId == null ? Pick(guid) : TabIds(guid).Contains(tabId) ? tabId : null;
            if (tab == null) return false;

            if (SelectedMod != guid || SelectedTab != tab)
            {
                SelectedMod = guid;
                SelectedTab = tab;
                _dirty = true;
            }
            // Remembered even when nothing moved, so re-picking the current tab also pins it for
            // next time.
            _lastTab[guid] = tab;
            Settle();
            // Settled, not echoed: the caller learns whether the pair it asked for is the one
            // that ended up selected.
            return SelectedMod == guid && SelectedTab == tab;
        }

        private List<Tab> Registered(string modGuid)
        {
            List<Tab> list = null;
            if (!string.IsNullOrEmpty(modGuid)) _tabs.TryGetValue(modGuid, out list);
            return list ?? NoTabs;
        }

        // Which tab a mod lands on when no tab is asked for: the last one it had open, falling
        // back to its first if that one is gone.
        private string Pick(string mod)
        {
            string[] ids = TabIds(mod);
            string last = null;
            _lastTab.TryGetValue(mod, out last);
            // TabIds never returns an empty array, so ids[0] always exists.
            return last != null && ids.Contains(last) ? last : ids[0];
        }

        // Keeps the selection on a registered mod, falling back to the first one, or to nothing
        // once every mod is gone, and on a tab that mod still shows. Then raises the change if
        // anything observable moved.
        private void Settle()
        {
            string[] mods = ModGuids();
            // The current mod is kept while it is registered. Otherwise selection goes to the
            // first in display order, or to null when none remain.
            string mod = SelectedMod != null && _mods.ContainsKey(SelectedMod) ? SelectedMod
                       : mods.Length == 0 ? null : mods[0];

            string tab = null;
            if (mod != null)
            {
                tab = Pick(mod);
                // Storing the picked tab keeps the memory valid after the last tab was removed and
                // replaced by the first.
                _lastTab[mod] = tab;
            }

            if (mod != SelectedMod || tab != SelectedTab)
            {
                SelectedMod = mod;
                SelectedTab = tab;
                _dirty = true;
            }

            // Every public mutator ends here, so Changed fires at most once per call and only for
            // observable changes.
            if (!_dirty) return;
            _dirty = false;

            // Observers are handed the settled state: subscribers reading SelectedMod or
            // SelectedTab during the call observe the post-move value.
            if (Changed != null) Changed();
        }
    }
}
