using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using FenriRo.Common;
using FenriRo.Features.Hub.Contracts;
using FenriRo.Features.Hub.Infrastructure;
using FenriRo.Presentation.Hub.Pages;
using FenriRo.Ui;
using UnityEngine.UIElements;

namespace FenriRo.Features.Hub.Contracts
{
    // The hub: a mod registers its tabs and the hub draws the window - the
    // mod's tabs, plus its own Settings page.
    //
    //   KyHub.AddTab(MyGuid, "map", "Map", () => coordsRoot, order: 0);
    //
    // The tab builds its page while it is shown and reads its state however it
    // likes; KyTab.Refresh redraws an open page.
    //
    // Error-isolated: a tab whose page fails to build names ONLY its mod
    // in the log; its neighbours keep their tabs.
    public static class KyHub
    {
        internal static readonly HubModel Model = new HubModel();

        /// <summary>
        /// The three tables share the key from Key, so a tab's builder, model entry and KyTab
        /// handle are added and removed together.
        /// </summary>
        static readonly Dictionary<string, Func<VisualElement>> Builders = new Dictionary<string, Func<VisualElement>>();
        static readonly Dictionary<string, string> Titles = new Dictionary<string, string>();
        static readonly Dictionary<string, KyTab> Tabs = new Dictionary<string, KyTab>();

        // Raised after a page renders, as (modGuid, tabId) - custom tabs and
        // the Settings page alike. Consumers MUST no-op outside their own mod's
        // pages.
        public static event Action<string, string> TabShown;

        // Whether the hub window is open right now.
        public static bool IsOpen { get { return HubHost.IsOpen; } }

        // Registers (or replaces) one tab of a mod: `order` places it among
        // the mod's tabs. `build` runs while the tab is shown and returns its
        // content root.
        public static KyTab AddTab(string modGuid, string id, string title, Func<VisualElement> build, int order = 0)
        {
            if (string.IsNullOrEmpty(modGuid) || string.IsNullOrEmpty(id) || build == null)
            {
                ModLog.Warn("KyHub.AddTab: needs a mod GUID, a tab id and a page builder (got '" + modGuid + "', '" + id + "', " + (build == null ? "no builder" : "a builder") + ")");
                return null;
            }

            string key = Key(modGuid, id);
            // Registering the same mod and id again replaces the builder and keeps the existing
            // KyTab instance, so a mod's earlier reference stays live.
            Builders[key] = build;
            Model.AddTab(modGuid, id, title, order);

            KyTab tab;
            if (!Tabs.TryGetValue(key, out tab)) { tab = new KyTab { ModGuid = modGuid, Id = id }; Tabs[key] = tab; }
            // The title is read back from the model, which may differ from the given title, for
            // example a fallback for a null title.
            tab.Title = Model.TabTitle(modGuid, id);
            tab.Order = order;

            ModLog.Verbose("KyHub: tab " + modGuid + " / " + id + " '" + tab.Title + "' order " + order);
            return tab;
        }

        // A tab whose page is built from the shared row vocabulary (KyPage,
        // drawn by KyPageView). `refreshSeconds` is how often the shown page
        // rebuilds itself.
        public static KyTab AddPage(string modGuid, string id, string title, Func<KyPage> build, int order = 0, int refreshSeconds = 2)
        {
            // Only build is checked here; AddTab checks the GUID and the id.
            if (build == null)
            {
                ModLog.Warn("KyHub.AddPage: needs a page builder (mod '" + modGuid + "', tab '" + id + "')");
                return null;
            }

            return AddTab(modGuid, id, title, delegate ()
            {
                // Seconds become milliseconds here: the default 2 gives 2000.
                return KyPageView.Host(build, refreshSeconds * 1000);
            }, order);
        }

        // Removes one tab (a disable): the hub falls back to the last page
        // still there. Returns true when there was such a tab.
        public static bool RemoveTab(string modGuid, string id)
        {
            bool had = Model.RemoveTab(modGuid, id);
            string key = Key(modGuid, id);
            Builders.Remove(key);
            Tabs.Remove(key);
            ModLog.Verbose("KyHub: RemoveTab " + modGuid + " / " + id + (had ? "" : " (was not there)"));
            return had;
        }

        // Whether the mod registers that tab id right now.
        public static bool HasTab(string modGuid, string id)
        {
            return !string.IsNullOrEmpty(modGuid) && !string.IsNullOrEmpty(id)
                && Array.IndexOf(Model.TabIds(modGuid), id) >= 0;
        }

        // Sets a mod's section title; a label already shown is updated.
        public static void SetModTitle(string modGuid, string title, UnityEngine.Sprite icon = null)
        {
            // Only GUIDs that pass IsHubGuid are listed in the hub, so a title for any other GUID
            // is refused.
            if (!HubModel.IsHubGuid(modGuid)) { ModLog.Warn("KyHub.SetModTitle: '" + modGuid + "' is not a FensaroDev mod GUID (com.kydldev.*)"); return; }

            Titles[modGuid] = title;
            // The model is only touched for a mod already listed; otherwise the title waits in
            // Titles for SyncMods.
            if (Model.ModTitle(modGuid) != null) Model.AddMod(modGuid, title);   // refresh a shown label
            ModLog.Verbose("KyHub: title of " + modGuid + " is '" + title + "'");
        }

        // Opens the hub window; mod and tab name the selection when they are one
        // of its mods and pages, otherwise the page the player left off on.
        public static void Open(string modGuid = null, string tabId = null)
        {
            ModLog.Verbose("KyHub: Open " + (modGuid ?? "(last)") + " / " + (tabId ?? "(last)"));
            HubHost.Open(modGuid, tabId);
        }

        // Closes the hub window.
        public static void Close()
        {
            ModLog.Verbose("KyHub: Close");
            HubHost.Close("KyHub.Close");
        }

        // A config FILE as a settings page, for a custom tab that wants to
        // carry its own settings: the same widgets as the auto Settings page,
        // limited to `sections` (empty = every section). The page disposes
        // itself when its element leaves the panel.
        public static VisualElement ConfigEntries(ConfigFile file, params string[] sections)
        {
            ModLog.Verbose("KyHub: ConfigEntries for " + (file == null ? "(no file)" : file.ConfigFilePath) + ", " + (sections == null || sections.Length == 0 ? "all sections" : string.Join(", ", sections)));
            // The log line runs before the null check, so a missing file is still traced.
            if (file == null) return null;

            ConfigPage page = new ConfigPage(file, sections);
            // This page is not tracked by HubHost, so it disposes itself when its element leaves
            // the panel.
            page.Root.RegisterCallback<DetachFromPanelEvent>(delegate (DetachFromPanelEvent e) { page.Dispose(); });
            return page.Root;
        }

        // The GUID's title for the overlay host: the explicit title, or null.
        internal static string TitleOf(string modGuid)
        {
            string title;
            return Titles.TryGetValue(modGuid, out title) ? title : null;
        }

        // The page for one tab, isolated: null + a named log line when its
        // builder is gone or throws (the neighbours keep theirs).
        internal static VisualElement BuildPage(string modGuid, string id)
        {
            Func<VisualElement> build;
            if (!Builders.TryGetValue(Key(modGuid, id), out build)) return null;

            // Exceptions from the builder are caught, so one mod's failure leaves the hub and the
            // other tabs running.
            try { return UiLog.Within(modGuid, build); }
            catch (Exception e)
            {
                ModLog.Error("KyHub: the page of " + modGuid + " / " + id + " failed: " + e);
                return null;
            }
        }

        // Called by the overlay host after each rendered page (isolated,
        // like the page build: a failing handler is logged, not thrown).
        internal static void RaiseTabShown(string modGuid, string id)
        {
            Action<string, string> handlers = TabShown;
            if (handlers == null) return;

            // Each handler is called on its own, so one that throws does not stop the rest.
            foreach (Action<string, string> handler in handlers.GetInvocationList())
            {
                try { handler(modGuid, id); }
                catch (Exception e) { ModLog.Error("KyHub: a TabShown handler failed: " + e); }
            }
        }

        /// <summary>
        /// A newline separator keeps "a"+"b:c" and "a:b"+"c" apart, since GUIDs and ids do not
        /// contain newlines.
        /// </summary>
        static string Key(string modGuid, string id) { return modGuid + "\n" + id; }
    }

    // A registered tab.
    public sealed class KyTab
    {
        public string ModGuid { get; internal set; }
        public string Id { get; internal set; }
        public string Title { get; internal set; }
        public int Order { get; internal set; }

        // Redraws the hub page when THIS tab is the shown one (the page builds
        // while it is shown - only a redraw picks the new state up). A tab not
        // shown is built anew when it is shown next anyway.
        public void Refresh()
        {
            ModLog.Verbose("KyHub: Refresh " + ModGuid + " / " + Id);
            HubHost.Refresh(ModGuid, Id);
        }
    }
}
