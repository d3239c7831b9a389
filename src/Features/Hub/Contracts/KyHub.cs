/*
 * Static registry through which mods put tabs and group panels into the hub and open or close it.
 * AddTab and AddPage store a page builder in Builders, register the tab with the shared HubModel
 * and hand back a reusable KyTab handle. SetGroupPanel and SetGroupPage store a GroupPanel under
 * the same kind of mod-and-name key. The hub side later reads these back through BuildPage,
 * PanelOf, TitleOf and RaiseTabShown. Builders, Tabs and GroupPanels are keyed by Key, which joins
 * the mod GUID and the id with a newline, while Titles is keyed by the GUID alone.
 */
using System;
using System.Collections.Generic;
using FenriRo.Common;
using FenriRo.Features.Hub.Infrastructure;
using FenriRo.Presentation.Hub.Pages;
using FenriRo.Ui;

namespace FenriRo.Features.Hub.Contracts
{
    public static class KyHub
    {
        /// <summary>
        /// Pass-through to HubHost; nothing is cached here.
        /// </summary>
        public static bool IsOpen => HubHost.IsOpen;

        /// <summary>
        /// Fired only through RaiseTabShown with the mod GUID and tab id of the tab shown.
        /// </summary>
        public static event Action<string, string> TabShown;

        /// <summary>
        /// Registering the same GUID and id again replaces the builder and updates the model, but
        /// returns the same KyTab object, so a handle a mod kept from the first call stays valid.
        /// </summary>
        public static KyTab AddTab(string modGuid, string id, string title, Func<UnityEngine.UIElements.VisualElement> build, int order = 0)
        {
            // All three are required; on failure nothing is stored and null is returned, so
            // callers must check the handle before using it.
            if (string.IsNullOrEmpty(modGuid) || string.IsNullOrEmpty(id) || build == null)
            {
                ModLog.Warn("KyHub.AddTab: needs a mod GUID, a tab id and a page builder (got '" + modGuid + "', '" + id + "', " + (build == null ? "no builder" : "a builder") + ")");
                return null;
            }
            string key = Key(modGuid, id);
            // Overwrites any earlier builder for this key.
            Builders[key] = build;
            Model.AddTab(modGuid, id, title, order);
            KyTab tab;
            if (!Tabs.TryGetValue(key, out tab))
            {
                tab = new KyTab { ModGuid = modGuid, Id = id };
                Tabs[key] = tab;
            }
            // Read back from Model.TabTitle, so the handle shows the title the model keeps rather
            // than the raw argument.
            tab.Title = Model.TabTitle(modGuid, id);
            tab.Order = order;
            ModLog.Verbose(string.Format("KyHub: tab {0} / {1} '{2}' order {3}", modGuid, id, tab.Title, order));
            return tab;
        }

        /// <summary>
        /// Wraps a KyPage builder into an element builder and registers it like any tab. Only the
        /// builder is checked here; the GUID and id are checked by AddTab. refreshSeconds is
        /// multiplied by 1000 before it reaches KyPageView.Host, so the default 2 passes 2000.
        /// </summary>
        public static KyTab AddPage(string modGuid, string id, string title, Func<KyPage> build, int order = 0, int refreshSeconds = 2)
        {
            if (build == null)
            {
                ModLog.Warn("KyHub.AddPage: needs a page builder (mod '" + modGuid + "', tab '" + id + "')");
                return null;
            }
            // The lambda defers KyPageView.Host until BuildPage runs the builder, so nothing is
            // built at registration.
            return AddTab(modGuid, id, title, () => KyPageView.Host(build, refreshSeconds * 1000), order);
        }

        /// <summary>
        /// Short form that places the panel at the end of the group tab (atTop false); the extra
        /// logging runs only while CoreLog.On is set.
        /// </summary>
        public static bool SetGroupPanel(string modGuid, string group, Func<UnityEngine.UIElements.VisualElement> build, Func<string, bool> replaces = null)
        {
            if (global::FenriRo.Core.CoreLog.On)
            {
                ModLog.Verbose("GroupPanel.SetGroupPanel(modGuid=" + global::FenriRo.Core.CoreLog.Shown(modGuid) + ", group=" + global::FenriRo.Core.CoreLog.Shown(group) + ", build=" + global::FenriRo.Core.CoreLog.Shown(build) + ", replaces=" + global::FenriRo.Core.CoreLog.Shown(replaces) + ")");
            }
            bool result = SetGroupPanel(modGuid, group, build, replaces, false);
            if (global::FenriRo.Core.CoreLog.On)
            {
                ModLog.Verbose("GroupPanel.SetGroupPanel: returns " + global::FenriRo.Core.CoreLog.Shown(result) + " (line 108)");
            }
            return result;
        }

        /// <summary>
        /// Stores or replaces the panel for this mod and group name; replaces is stored as given,
        /// null included. Returns false only for a missing GUID, group or builder, since after a
        /// successful store the ContainsKey check yields true.
        /// </summary>
        public static bool SetGroupPanel(string modGuid, string group, Func<UnityEngine.UIElements.VisualElement> build, Func<string, bool> replaces, bool atTop)
        {
            if (string.IsNullOrEmpty(modGuid) || string.IsNullOrEmpty(group) || build == null)
            {
                ModLog.Warn("KyHub.SetGroupPanel: needs a mod GUID, a tab name and a panel builder (got '" + modGuid + "', '" + group + "', " + (build == null ? "no builder" : "a builder") + ")");
                return false;
            }
            GroupPanels[Key(modGuid, group)] = new GroupPanel { Build = build, Replaces = replaces, AtTop = atTop };
            ModLog.Verbose("KyHub: panel at the " + (atTop ? "top" : "end") + " of the '" + group + "' tab of " + modGuid);
            return GroupPanels.ContainsKey(Key(modGuid, group));
        }

        /// <summary>
        /// Page form of SetGroupPanel: unlike the short SetGroupPanel it defaults to the top of the
        /// tab, and it always stores a null replaces predicate. refreshSeconds is scaled by 1000 as
        /// in AddPage.
        /// </summary>
        public static bool SetGroupPage(string modGuid, string group, Func<KyPage> build, bool atTop = true, int refreshSeconds = 2)
        {
            if (build == null)
            {
                ModLog.Warn("KyHub.SetGroupPage: needs a page builder (mod '" + modGuid + "', tab '" + group + "')");
                return false;
            }
            return SetGroupPanel(modGuid, group, () => KyPageView.Host(build, refreshSeconds * 1000), null, atTop);
        }

        public static bool RemoveGroupPanel(string modGuid, string group)
        {
            // Empty arguments short-circuit to false without touching the table; otherwise the
            // result says whether an entry was actually removed.
            bool removed = !string.IsNullOrEmpty(modGuid) && !string.IsNullOrEmpty(group) && GroupPanels.Remove(Key(modGuid, group));
            ModLog.Verbose("KyHub: RemoveGroupPanel " + modGuid + " / " + group + (removed ? "" : " (was not there)"));
            return removed;
        }

        /// <summary>
        /// Record of one registered panel: its builder, the optional replaces predicate and whether
        /// it goes at the top of the tab.
        /// </summary>
        internal sealed class GroupPanel
        {
            internal Func<UnityEngine.UIElements.VisualElement> Build;
            internal Func<string, bool> Replaces;
            internal bool AtTop;
        }

        /// <summary>
        /// Returns the registered panel or null. Null arguments do not throw here, because Key only
        /// concatenates them.
        /// </summary>
        internal static GroupPanel PanelOf(string modGuid, string group)
        {
            if (global::FenriRo.Core.CoreLog.On)
            {
                ModLog.Verbose("GroupPanel.PanelOf(modGuid=" + global::FenriRo.Core.CoreLog.Shown(modGuid) + ", group=" + global::FenriRo.Core.CoreLog.Shown(group) + ")");
            }
            GroupPanel found;
            GroupPanel p = GroupPanels.TryGetValue(Key(modGuid, group), out found) ? found : null;
            if (global::FenriRo.Core.CoreLog.On)
            {
                ModLog.Verbose("GroupPanel.PanelOf: returns " + global::FenriRo.Core.CoreLog.Shown(p) + " (line 153)");
            }
            return p;
        }

        /// <summary>
        /// The builder and the KyTab handle are removed even when the model had no such tab, and
        /// the return value is only the model's answer. After this, a new AddTab for the same id
        /// creates a fresh KyTab object.
        /// </summary>
        public static bool RemoveTab(string modGuid, string id)
        {
            bool removed = Model.RemoveTab(modGuid, id);
            string key = Key(modGuid, id);
            Builders.Remove(key);
            Tabs.Remove(key);
            ModLog.Verbose("KyHub: RemoveTab " + modGuid + " / " + id + (removed ? "" : " (was not there)"));
            return removed;
        }

        public static bool HasTab(string modGuid, string id)
        {
            if (global::FenriRo.Core.CoreLog.On)
            {
                ModLog.Verbose("GroupPanel.HasTab(modGuid=" + global::FenriRo.Core.CoreLog.Shown(modGuid) + ", id=" + global::FenriRo.Core.CoreLog.Shown(id) + ")");
            }
            // An empty GUID or id gives false before the model is asked.
            bool result = !string.IsNullOrEmpty(modGuid) && !string.IsNullOrEmpty(id) && Model.HasTab(modGuid, id);
            if (global::FenriRo.Core.CoreLog.On)
            {
                ModLog.Verbose("GroupPanel.HasTab: returns " + global::FenriRo.Core.CoreLog.Shown(result) + " (line 172)");
            }
            return result;
        }

        /// <summary>
        /// Only GUIDs accepted by HubModel.IsHubGuid are taken. The title always goes into Titles,
        /// which TitleOf serves. The model is updated through AddMod only when it already returns a
        /// title for this mod, so a mod the model does not yet know is not added here.
        /// </summary>
        public static void SetModTitle(string modGuid, string title, UnityEngine.Sprite icon = null)
        {
            if (!HubModel.IsHubGuid(modGuid))
            {
                ModLog.Warn("KyHub.SetModTitle: '" + modGuid + "' is not a FensaroDev mod GUID (com.kydldev.*)");
                return;
            }
            Titles[modGuid] = title;
            if (Model.ModTitle(modGuid) != null)
            {
                Model.AddMod(modGuid, title);
            }
            ModLog.Verbose("KyHub: title of " + modGuid + " is '" + title + "'");
        }

        public static void Open(string modGuid = null, string tabId = null)
        {
            ModLog.Verbose("KyHub: Open " + (modGuid ?? "(last)") + " / " + (tabId ?? "(last)"));
            // Null arguments reach HubHost.Open unchanged.
            HubHost.Open(modGuid, tabId);
        }

        public static void Close()
        {
            ModLog.Verbose("KyHub: Close");
            HubHost.Close("KyHub.Close");
        }

        /// <summary>
        /// Builds a ConfigPage over the given BepInEx config file and returns its root element, or
        /// null when no file is given; sections is passed to ConfigPage unchanged.
        /// </summary>
        public static UnityEngine.UIElements.VisualElement ConfigEntries(BepInEx.Configuration.ConfigFile file, params string[] sections)
        {
            ModLog.Verbose("KyHub: ConfigEntries for " + (file == null ? "(no file)" : file.ConfigFilePath) + ", " + (sections == null || sections.Length == 0 ? "all sections" : string.Join(", ", sections)));
            if (file == null)
            {
                ModLog.Every("KyHub.ConfigEntries:282", 2d, "KyHub.ConfigEntries returns");
                return null;
            }
            ConfigPage page = new ConfigPage(file, sections);
            // Ties the page's lifetime to its element: the page is disposed once its root is
            // detached from the panel it was shown in.
            page.Root.RegisterCallback<UnityEngine.UIElements.DetachFromPanelEvent>(delegate(UnityEngine.UIElements.DetachFromPanelEvent e) { page.Dispose(); });
            UnityEngine.UIElements.VisualElement result = page.Root;
            if (global::FenriRo.Core.CoreLog.Due("GroupPanel.ConfigEntries:213", 2d))
            {
                ModLog.Every("GroupPanel.ConfigEntries:213", 2d, "GroupPanel.ConfigEntries: returns " + global::FenriRo.Core.CoreLog.Shown(result) + " (line 213)");
            }
            return result;
        }

        /// <summary>
        /// Returns the title set by SetModTitle, or null. modGuid must not be null, because
        /// Dictionary.TryGetValue throws on a null key.
        /// </summary>
        internal static string TitleOf(string modGuid)
        {
            if (global::FenriRo.Core.CoreLog.Due("GroupPanel.TitleOf", 2d))
            {
                ModLog.Every("GroupPanel.TitleOf", 2d, "GroupPanel.TitleOf(modGuid=" + global::FenriRo.Core.CoreLog.Shown(modGuid) + ")");
            }
            string t;
            string result = Titles.TryGetValue(modGuid, out t) ? t : null;
            if (global::FenriRo.Core.CoreLog.Due("GroupPanel.TitleOf:221", 2d))
            {
                ModLog.Every("GroupPanel.TitleOf:221", 2d, "GroupPanel.TitleOf: returns " + global::FenriRo.Core.CoreLog.Shown(result) + " (line 221)");
            }
            return result;
        }

        /// <summary>
        /// Builds a tab's page by running the builder stored by AddTab through UiLog.Within with
        /// the mod GUID. An unknown tab gives null. Any exception from the builder is logged as an
        /// error and also gives null, so a failing page does not escape to the caller.
        /// </summary>
        internal static UnityEngine.UIElements.VisualElement BuildPage(string modGuid, string id)
        {
            Func<UnityEngine.UIElements.VisualElement> build;
            if (!Builders.TryGetValue(Key(modGuid, id), out build))
            {
                if (global::FenriRo.Core.CoreLog.On)
                {
                    ModLog.Verbose("GroupPanel.BuildPage: returns null (line 228)");
                }
                return null;
            }
            try
            {
                return UiLog.Within<UnityEngine.UIElements.VisualElement>(modGuid, build);
            }
            catch (Exception e)
            {
                ModLog.Error(string.Format("KyHub: the page of {0} / {1} failed: {2}", modGuid, id, e));
                return null;
            }
        }

        internal static void RaiseTabShown(string modGuid, string id)
        {
            // Copying the event into a local gives this call a fixed subscriber list, even if
            // handlers are added or removed meanwhile.
            Action<string, string> h = TabShown;
            if (h == null)
            {
                if (global::FenriRo.Core.CoreLog.On)
                {
                    ModLog.Verbose("GroupPanel.RaiseTabShown: returns (line 237)");
                }
                return;
            }
            // Each delegate of the invocation list is called on its own, so handlers later in the
            // list still run after one of them throws.
            foreach (Action<string, string> handler in h.GetInvocationList())
            {
                try { handler(modGuid, id); }
                catch (Exception e) { ModLog.Error(string.Format("KyHub: a TabShown handler failed: {0}", e)); }
            }
        }

        /// <summary>
        /// For GUID modA and id stats the key is modA, a newline, then stats. A null part becomes
        /// empty instead of throwing.
        /// </summary>
        private static string Key(string modGuid, string id)
        {
            ModLog.Every("KyHub.Key:380", 2d, "KyHub.Key returns");
            return modGuid + "\n" + id;
        }

        /// <summary>
        /// Holds the tab and mod entries; it is internal, so other hub code in the assembly reads
        /// it directly.
        /// </summary>
        internal static readonly FenriRo.Ui.HubModel Model = new FenriRo.Ui.HubModel();

        /// <summary>
        /// Page builders per Key, filled by AddTab, read by BuildPage and dropped by RemoveTab.
        /// </summary>
        private static readonly Dictionary<string, Func<UnityEngine.UIElements.VisualElement>> Builders =
            new Dictionary<string, Func<UnityEngine.UIElements.VisualElement>>();
        /// <summary>
        /// Keyed by the mod GUID alone, not by Key.
        /// </summary>
        private static readonly Dictionary<string, string> Titles = new Dictionary<string, string>();
        /// <summary>
        /// KyTab handles per Key, kept so that repeated AddTab calls return the same object.
        /// </summary>
        private static readonly Dictionary<string, KyTab> Tabs = new Dictionary<string, KyTab>();
        /// <summary>
        /// Filled by SetGroupPanel, read by PanelOf and emptied one entry at a time by
        /// RemoveGroupPanel.
        /// </summary>
        private static readonly Dictionary<string, GroupPanel> GroupPanels = new Dictionary<string, GroupPanel>();
    }
}
