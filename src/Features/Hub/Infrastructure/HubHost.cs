using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using FenriRo.Common;
using FenriRo.Configuration;
using FenriRo.Core;
using FenriRo.Features.Hub.Domain;
using FenriRo.Features.Hub.Contracts;
using FenriRo.Presentation.Hub.Pages;
using FenriRo.Ui;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenriRo.Features.Hub.Infrastructure
{
    /// <summary>
    /// The hub window host. The hub key opens or closes the one hub window; the window
    /// is added under the UI Toolkit root and registered on the shared window stack.
    /// </summary>
    internal static class HubHost
    {
        /// <summary>
        /// The config groups of every hub mod, by plugin GUID, as split by the last sync.
        /// </summary>
        private static readonly Dictionary<string, List<ConfigGroups.Group>> Groups =
            new Dictionary<string, List<ConfigGroups.Group>>();

        private static WindowStack Stack => KyWindows.Stack;

        private const string WindowId = "hub";

        /// <summary>How often (ms) a shown page's text size is enforced again.</summary>
        private const long EnforceTextMs = 200L;

        private static HubView _view;
        private static float _openedAt;

        /// <summary>Whether the hub window is open.</summary>
        internal static bool IsOpen
        {
            get { return _view != null; }
        }

        /// <summary>The hub view's root element, or null while the hub is closed.</summary>
        internal static VisualElement ViewRoot
        {
            get { return _view == null ? null : _view.Root; }
        }

        /// <summary>
        /// Checks the hub key. While the game's keys are captured nothing happens.
        /// </summary>
        /// <returns>Whether the window is open after the check.</returns>
        internal static bool Tick()
        {
            // While keys are captured, the hub key is never read, so typing the key into a field
            // cannot open or close the hub.
            if (KeyCapture.Blocks)
            {
                bool open = IsOpen;
                if (CoreLog.Due("HubHost.Tick:36", 2))
                {
                    ModLog.Every("HubHost.Tick:39", 2, "HubHost.Tick: returns " + CoreLog.Shown(open) + " (line 39)");
                }

                return open;
            }

            // A missing HubKey setting becomes 0, which is KeyCode.None. With None the key never
            // opens or closes the hub.
            KeyCode key = (KeyCode)(ModSettings.HubKey != null ? ModSettings.HubKey.Value : 0);

            if (!IsOpen)
            {
                if (CoreLog.On)
                {
                    ModLog.Verbose("HubHost.Tick: the hub is closed, the key decides");
                }
                return OpenOnKey(key);
            }

            if (key != KeyCode.None && ZInput.GetKeyDown(key)) Close("key");

            bool isOpen = IsOpen;
            if (CoreLog.Due("HubHost.Tick:50", 2))
            {
                ModLog.Every("HubHost.Tick:53", 2, "HubHost.Tick: returns " + CoreLog.Shown(isOpen) + " (line 53)");
            }

            return isOpen;
        }

        /// <summary>
        /// Opens the hub on the key press, unless chat, console or the game menu is open.
        /// </summary>
        private static bool OpenOnKey(KeyCode key)
        {
            // The key press is checked before the chat, console and menu guard, so the guard's
            // message is logged only on an actual press.
            if (key == KeyCode.None || !ZInput.GetKeyDown(key))
            {
                if (CoreLog.Due("HubHost.Tick:40", 2))
                {
                    ModLog.Every("HubHost.Tick:43", 2, "HubHost.Tick: returns false (line 43)");
                }
                return false;
            }

            if ((Chat.instance != null && Chat.instance.HasFocus())
                || Console.IsVisible() || Menu.IsVisible())
            {
                ModLog.Verbose("HubHost: key pressed while chat / console / game menu is open - not opened");
                return false;
            }

            Open(null, null);

            bool isOpen = IsOpen;
            if (CoreLog.Due("HubHost.Tick:47", 2))
            {
                ModLog.Every("HubHost.Tick:50", 2, "HubHost.Tick: returns " + CoreLog.Shown(isOpen) + " (line 50)");
            }

            return isOpen;
        }

        /// <summary>
        /// Closes the hub if it is open, otherwise opens it (with the same guards as the key).
        /// </summary>
        internal static bool Toggle(string why)
        {
            if (IsOpen)
            {
                Close(why);
                bool isOpen = IsOpen;
                if (CoreLog.On)
                {
                    ModLog.Every("HubHost.Toggle:59", 2, $"HubHost.Toggle: returns {isOpen} (line 59)");
                }
                return isOpen;
            }

            // Only opening is guarded. Closing works even while chat, console or the game menu has
            // focus.
            if ((Chat.instance != null && Chat.instance.HasFocus())
                || Console.IsVisible() || Menu.IsVisible())
            {
                ModLog.Verbose("HubHost.Toggle(" + why + "): chat / console / game menu is open - not opened");
                return IsOpen;
            }

            Open(null, null);
            ModLog.Verbose($"HubHost.Toggle({why}): open {IsOpen}");
            return IsOpen;
        }

        /// <summary>
        /// Open the window, optionally on the given mod and tab. An open window is brought
        /// to the front with the new selection.
        /// </summary>
        internal static void Open(string mod, string tab)
        {
            // Mods are listed and split before the selection. This way a mod or config group that
            // appeared since the last open can be selected.
            SyncMods();

            // A failed selection is only logged. The window still opens on whatever page the model
            // already had selected.
            if (mod != null && !KyHub.Model.Select(mod, tab))
            {
                ModLog.Warn("HubHost: no mod '" + mod + "' / tab '" + tab + "' in the hub - showing the last page");
            }

            // An open window is not rebuilt here. The changed selection is left to the view, and
            // the window is only raised on the stack.
            if (IsOpen)
            {
                Stack.BringToFront(WindowId);
                ModLog.Verbose("HubHost: already open, selection changed");
                return;
            }

            VisualElement root = UiKit.Root;
            // Without a UI Toolkit root nothing is created, _view stays null, and IsOpen stays
            // false.
            if (root == null)
            {
                ModLog.Warn("HubHost: UI Toolkit is not available, the hub cannot open");
                return;
            }

            KyWindows.EnsureWired();

            _view = new HubView(
                KyHub.Model,
                k => Loc.T(k),
                Page,
                () => Close("X"));

            root.Add(_view.Root);
            Stack.Open(WindowId);
            // OpenFor measures from this time when the window is closed.
            _openedAt = Time.time;

            ModLog.Verbose($"HubHost: opened, {KyHub.Model.ModCount} mod(s), page {KyHub.Model.SelectedMod} "
                + "/ " + KyHub.Model.SelectedTab);
        }

        /// <summary>Seconds the window has been open, formatted with one decimal.</summary>
        private static string OpenFor()
        {
            ModLog.Every("HubHost.OpenFor:194", 2, "HubHost.OpenFor returns");
            return (Time.time - _openedAt).ToString("F1");
        }

        /// <summary>
        /// Close the window. Safe to call when the hub is shut.
        /// </summary>
        internal static void Close(string why)
        {
            if (_view == null)
            {
                if (CoreLog.Due("HubHost.Close:74", 2))
                {
                    ModLog.Every("HubHost.Close:91", 2, "HubHost.Close: returns (line 91)");
                }
                return;
            }

            // The steps run in this order: detach, dispose the view, then null _view so IsOpen
            // turns false. After that the current editor is disposed and the window is taken off
            // the stack.
            _view.Root.RemoveFromHierarchy();
            _view.Dispose();
            _view = null;
            DisposeConfig();
            Stack.Close(WindowId);
            ModLog.Verbose("HubHost: closed (" + why + ") after " + OpenFor() + " s open");
        }

        /// <summary>
        /// Re-render the current page, only if the given mod and tab are the ones on screen.
        /// </summary>
        internal static void Refresh(string mod, string tab)
        {
            if (CoreLog.Due("HubHost.Refresh", 2))
            {
                ModLog.Every(
                    "HubHost.Refresh",
                    2,
                    "HubHost.Refresh(mod=" + CoreLog.Shown(mod) + ", tab=" + CoreLog.Shown(tab) + ")");
            }

            // A refresh for a mod or tab that is not on screen is dropped. The page is built fresh
            // when that tab is next shown.
            if (_view != null && KyHub.Model.SelectedMod == mod && KyHub.Model.SelectedTab == tab)
            {
                _view.Refresh();
            }
        }

        /// <summary>
        /// Lists every loaded hub plugin in the hub model, then splits their settings.
        /// </summary>
        private static void SyncMods()
        {
            int before = KyHub.Model.ModCount;
            // AddMod runs for every hub plugin on each open, not only for new ones. The before
            // count is kept to log how many were added.
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                string guid = info.Metadata.GUID;
                if (HubModel.IsHubGuid(guid))
                {
                    // The registered title wins; the plugin's metadata name is used only when
                    // TitleOf gives null.
                    KyHub.Model.AddMod(guid, KyHub.TitleOf(guid) ?? info.Metadata.Name);
                }
            }

            ModLog.Verbose($"HubHost: mods listed {before} -> {KyHub.Model.ModCount}");
            SplitSettings();
        }

        /// <summary>
        /// Splits the settings tab of every loaded hub plugin into one tab per config group.
        /// </summary>
        private static void SplitSettings()
        {
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                string guid = info.Metadata.GUID;
                if (!HubModel.IsHubGuid(guid) || info.Instance == null || info.Instance.Config == null) continue;

                // Sections are collected once each, in the order they first appear among the
                // config keys.
                var sectionsOfMod = new List<string>();
                foreach (ConfigDefinition def in info.Instance.Config.Keys)
                {
                    if (!sectionsOfMod.Contains(def.Section)) sectionsOfMod.Add(def.Section);
                }

                List<ConfigGroups.Group> forMod = ConfigGroups.Of(sectionsOfMod);
                // Each sync replaces the mod's earlier groups.
                Groups[guid] = forMod;

                List<string> parts = new List<string>();
                foreach (ConfigGroups.Group part in forMod) parts.Add(part.Name);
                KyHub.Model.SplitTab(guid, "settings", parts);

                // With fewer than two groups the settings stay one tab, which the log reports as
                // such.
                ModLog.Verbose($"HubHost: Settings of {guid} shown as "
                    + (parts.Count < 2 ? "one tab" : $"{parts.Count} tabs ({string.Join(", ", parts.ToArray())})"));
            }
        }

        /// <summary>
        /// One page of a config group: a config editor of the group's shown sections and,
        /// when the mod registered one, the group's panel. Null when there is nothing to build.
        /// </summary>
        private static VisualElement GroupPage(string mod, string part)
        {
            PluginInfo info;
            List<ConfigGroups.Group> forMod;
            if (!Chainloader.PluginInfos.TryGetValue(mod, out info) || info.Instance == null
                || !Groups.TryGetValue(mod, out forMod))
            {
                if (CoreLog.On)
                {
                    ModLog.Verbose("HubHost.GroupPage: returns null (line 149)");
                }
                return null;
            }

            ConfigGroups.Group group = forMod.Find(g => g.Name == part);
            if (group == null)
            {
                if (CoreLog.On)
                {
                    ModLog.Verbose("HubHost.GroupPage: returns null (line 151)");
                }
                return null;
            }

            // Sections added to the plugin's config after the split join their group.
            AddNewSections(info, group, part);

            // An exception while building the editor or the panel is logged, and the page comes
            // back as null. It does not reach the view.
            try
            {
                KyHub.GroupPanel panel = KyHub.PanelOf(mod, part);
                // When this leaves no sections, _config is not assigned here. It keeps the null
                // that Page's DisposeConfig left in it.
                List<string> shown = ConfigGroups.Shown(group.Sections, panel == null ? null : panel.Replaces);
                if (shown.Count > 0)
                {
                    _config = new ConfigPage(info.Instance.Config, shown.ToArray());
                }
                if (panel == null)
                {
                    VisualElement configRoot = _config.Root;
                    if (CoreLog.On)
                    {
                        ModLog.Verbose($"HubHost.GroupPage: returns {CoreLog.Shown(configRoot)} (line 162)");
                    }
                    return configRoot;
                }

                VisualElement page = PanelPage(panel);
                if (CoreLog.On)
                {
                    ModLog.Verbose($"HubHost.GroupPage: returns {CoreLog.Shown(page)} (line 170)");
                }

                return page;
            }
            catch (Exception ex)
            {
                ModLog.Error($"HubHost: the '{part}' settings page of {mod} failed: {ex}");
                return null;
            }
        }

        /// <summary>Adds the sections a mod has gained since its groups were split.</summary>
        private static void AddNewSections(PluginInfo info, ConfigGroups.Group group, string part)
        {
            if (CoreLog.On)
            {
                ModLog.Verbose($"HubHost.AddNewSections(part={part})");
            }
            foreach (ConfigDefinition def in info.Instance.Config.Keys)
            {
                // Only sections that NameOf assigns to this part and that the group does not list
                // yet are added, so repeated rebuilds add nothing twice.
                if (ConfigGroups.NameOf(def.Section) == part && !group.Sections.Contains(def.Section))
                    group.Sections.Add(def.Section);
            }
        }

        /// <summary>
        /// A group page with a mod panel: the panel above or below the group's config editor,
        /// as the panel asks.
        /// </summary>
        private static VisualElement PanelPage(KyHub.GroupPanel panel)
        {
            var root = new VisualElement { name = "fensaro-group-page" };
            // A flexShrink of 0 keeps the page at its content size instead of letting the parent
            // squeeze it.
            root.style.flexShrink = 0f;

            VisualElement own = panel.Build();
            if (panel.AtTop && own != null) root.Add(own);

            // The editor is optional here, so a panel whose group shows no sections still gets a
            // page.
            if (_config != null) root.Add(_config.Root);
            if (!panel.AtTop && own != null) root.Add(own);

            if (CoreLog.On)
            {
                ModLog.Verbose($"HubHost.PanelPage: returns {CoreLog.Shown(root)}");
            }
            return root;
        }

        private static VisualElement Page(string mod, string tab)
        {
            // _config holds only one editor. The old editor must be disposed before GroupPage or
            // AutoPage assigns the new one, or the old one would never be disposed.
            DisposeConfig();

            VisualElement page = null;
            // A tab that maps to a config group gets a group page. A mod with an auto tab gets a
            // whole-config editor. Any other tab is built by the mod's own page builder.
            string part = HubModel.PartOf(tab);
            if (part != null)
            {
                page = UiLog.Within(mod, () => GroupPage(mod, part));
            }
            else if (KyHub.Model.IsAutoTab(mod))
            {
                page = UiLog.Within(mod, () => AutoPage(mod));
            }
            else
            {
                page = KyHub.BuildPage(mod, tab);
            }

            if (page != null)
            {
                VisualElement shown = page;
                // Text size is applied once right away, so the first frame already shows it. After
                // that it is applied again every EnforceTextMs (200 ms, five times a second). The
                // lambda captures this page, so each rebuilt page carries its own repeat.
                ConfigPage.EnforceText(shown);
                shown.schedule.Execute(() => ConfigPage.EnforceText(shown)).Every(EnforceTextMs);
            }

            // This is raised even when the page is null, so listeners see every tab switch.
            KyHub.RaiseTabShown(mod, tab);

            if (CoreLog.On)
            {
                ModLog.Verbose($"HubHost.Page: returns {CoreLog.Shown(page)} (line 197)");
            }

            return page;
        }

        /// <summary>
        /// The settings page of a mod without its own tabs: an editor of the plugin's whole
        /// config. Null when the plugin is not loaded or the page fails.
        /// </summary>
        private static VisualElement AutoPage(string mod)
        {
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(mod, out info) || info.Instance == null)
            {
                ModLog.Warn("HubHost: no loaded plugin '" + mod + "' for its Settings page");
                return null;
            }

            try
            {
                // The null section list gives an editor of the plugin's whole config.
                _config = new ConfigPage(info.Instance.Config, null);
                VisualElement page = _config.Root;
                if (CoreLog.On)
                {
                    ModLog.Verbose($"HubHost.AutoPage: returns {CoreLog.Shown(page)} (line 213)");
                }

                return page;
            }
            catch (Exception ex)
            {
                ModLog.Error($"HubHost: the Settings page of {mod} failed: {ex}");
                return null;
            }
        }

        /// <summary>
        /// The current page's config editor, disposed before another page is built.
        /// </summary>
        private static ConfigPage _config;

        /// <summary>Disposes the current config editor, if any.</summary>
        private static void DisposeConfig()
        {
            if (CoreLog.Due("HubHost.DisposeConfig", 2))
            {
                ModLog.Every(
                    "HubHost.DisposeConfig",
                    2,
                    "HubHost.DisposeConfig()");
            }

            if (_config == null)
            {
                if (CoreLog.Due("HubHost.DisposeConfig:208", 2))
                {
                    ModLog.Every("HubHost.DisposeConfig:225", 2, "HubHost.DisposeConfig: returns (line 225)");
                }
                return;
            }

            _config.Dispose();
            _config = null;
        }
    }
}
