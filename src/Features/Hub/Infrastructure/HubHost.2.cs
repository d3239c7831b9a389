using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using FenriRo.Common;
using FenriRo.Configuration;
using FenriRo.Features.Hub.Contracts;
using FenriRo.Features.Hub.Domain;
using FenriRo.Presentation.Hub.Pages;
using UnityEngine;
using UnityEngine.UIElements;
using FenriRo.Ui;

namespace FenriRo.Features.Hub.Infrastructure
{
    // The FenriRo Tools Hub: one HubView on the overlay, one window on the
    // shared KyWindows stack. The mod list, the page order and the selection
    // are KyHub's model; this class decides WHEN the hub opens, closes and
    // which page element is built.
    //
    // Closed, the hub key opens it, except while the chat, the console or the
    // game menu is open. Open, the hub key closes it (Escape is KyWindows').
    //
    // Refresh only redraws an open hub that shows that very page.
    internal static class HubHost
    {
        const string WindowId = "hub";

        // The shared window stack the hub lives on.
        static WindowStack Stack { get { return KyWindows.Stack; } }
        static HubView _view;
        static float _openedAt;

        // The Settings page host (a config page of a mod), disposed at close / page change.
        static ConfigPage _config;

        internal static bool IsOpen { get { return _view != null; } }

        /// <summary>
        /// Returns whether the hub is open after this frame, so the caller can see a close or an
        /// open that happened here.
        /// </summary>
        internal static bool Tick()
        {
            // While a capture is active or has just ended this frame, the hub
            // leaves the key alone.
            if (KeyCapture.Blocks) return IsOpen;

            // A null HubKey entry counts as no key, so the hub cannot be opened or closed by key
            // at all.
            KeyCode key = ModSettings.HubKey != null ? (KeyCode)ModSettings.HubKey.Value : KeyCode.None;

            if (!IsOpen)
            {
                // With no key configured or no press this frame, a closed hub stays closed.
                if (key == KeyCode.None || !ZInput.GetKeyDown(key)) return false;

                // The chat wants the key when it has focus to type into; the console too;
                // the game's own pause menu as well.
                if ((Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || Menu.IsVisible())
                {
                    ModLog.Verbose("HubHost: key pressed while chat / console / game menu is open - not opened");
                    return false;
                }

                // A null selection keeps the page the player left off on.
                Open(null, null);
                // Open can still fail when the UI Toolkit root is missing, so IsOpen is read again
                // rather than assumed true.
                return IsOpen;
            }

            // The same key that opened the hub closes it; Escape is left to KyWindows.Tick.
            if (key != KeyCode.None && ZInput.GetKeyDown(key))
            {
                Close("key");
                return IsOpen;
            }

            return IsOpen;
        }

        // Opens the hub on the stack: the given selection if it is one of
        // KyHub's mods / pages, otherwise wherever the player left off. An
        // already open hub stays where it is and is brought to the front with
        // the selection applied.
        internal static void Open(string mod, string tab)
        {
            // The mod list is synced first so that a mod loaded since the last open can be
            // selected right away.
            SyncMods();
            if (mod != null && !KyHub.Model.Select(mod, tab))
                ModLog.Warn("HubHost: no mod '" + mod + "' / tab '" + tab + "' in the hub - showing the last page");

            // An open hub keeps its view; only its stack order changes, and the selection change
            // is drawn by the view.
            if (IsOpen)
            {
                Stack.BringToFront(WindowId);
                ModLog.Verbose("HubHost: already open, selection changed");
                return;
            }

            VisualElement overlay = UiKit.Root;
            if (overlay == null)
            {
                ModLog.Warn("HubHost: UI Toolkit is not available, the hub cannot open");
                return;
            }

            // The input-lock rail must be wired before Stack.Open, or the first empty to non-empty
            // edge would go unheard and the lock would never be held.
            KyWindows.EnsureWired();
            // The view builds pages through Page, so each page change disposes the previous
            // Settings page first.
            _view = new HubView(KyHub.Model, delegate (string key) { return Loc.T(key); }, Page, delegate () { Close("X"); });
            overlay.Add(_view.Root);
            // The hub sits on the stack under the plain id "hub", which is the same value as
            // KyWindowId.Hub that KyWindows.Tick compares against.
            Stack.Open(WindowId);

            _openedAt = Time.time;
            ModLog.Verbose("HubHost: opened, " + KyHub.Model.ModCount + " mod(s), page " + KyHub.Model.SelectedMod + " / " + KyHub.Model.SelectedTab);
        }

        // Compact seconds since opening, for the trace.
        static string OpenFor() { return (Time.time - _openedAt).ToString("F1"); }

        internal static void Close(string why)
        {
            // Close is idempotent: a second call, for example Escape after the X button, does
            // nothing.
            if (_view == null) return;

            _view.Root.RemoveFromHierarchy();
            _view.Dispose();
            // _view is cleared before Stack.Close, so IsOpen is already false when AnyOpenChanged
            // fires.
            _view = null;
            DisposeConfig();

            Stack.Close(WindowId);
            ModLog.Verbose("HubHost: closed (" + why + ") after " + OpenFor() + " s open");
        }

        // ONLY an open page is redrawn; a closed hub costs nothing when a mod refreshes.
        internal static void Refresh(string mod, string tab)
        {
            // Both mod and tab must match the current selection; a refresh of any other page is
            // dropped, and that page is built fresh when shown.
            if (_view != null && KyHub.Model.SelectedMod == mod && KyHub.Model.SelectedTab == tab)
                _view.Refresh();
        }

        // The mod list: every loaded plugin with the FensaroDev team GUID
        // prefix, title from KyHub or its [BepInPlugin].
        static void SyncMods()
        {
            // AddMod runs for every matching plugin on each open, so the count before and after
            // only shows what was added.
            int before = KyHub.Model.ModCount;
            foreach (PluginInfo plugin in Chainloader.PluginInfos.Values)
            {
                string guid = plugin.Metadata.GUID;
                if (!HubModel.IsHubGuid(guid)) continue;
                // A title set through SetModTitle wins over the plugin's metadata name.
                KyHub.Model.AddMod(guid, KyHub.TitleOf(guid) ?? plugin.Metadata.Name);
            }
            ModLog.Verbose("HubHost: mods listed " + before + " -> " + KyHub.Model.ModCount);
        }

        // One page: a mod's Settings page or a custom tab's own tree.
        static VisualElement Page(string mod, string tab)
        {
            // The previous Settings page is disposed before any new page is built, custom tabs
            // included, so only one ConfigPage lives at a time.
            DisposeConfig();

            VisualElement element;
            if (KyHub.Model.IsAutoTab(mod))
                element = UiLog.Within(mod, delegate () { return AutoPage(mod); });
            else
                element = KyHub.BuildPage(mod, tab);

            // Raised even when the builder returned null, so handlers also see a failed page.
            KyHub.RaiseTabShown(mod, tab);
            return element;
        }

        // The automatic Settings page: the mod's config, reached through its
        // loaded plugin instance.
        static VisualElement AutoPage(string mod)
        {
            PluginInfo info;
            // The automatic page needs the live plugin instance for its ConfigFile; a GUID listed
            // but not loaded gives no page.
            if (!Chainloader.PluginInfos.TryGetValue(mod, out info) || info.Instance == null)
            {
                ModLog.Warn("HubHost: no loaded plugin '" + mod + "' for its Settings page");
                return null;
            }

            try
            {
                // _config is kept only for a built page; a throwing constructor leaves it null
                // after DisposeConfig.
                _config = new ConfigPage(info.Instance.Config, null);
                return _config.Root;
            }
            catch (Exception e)
            {
                ModLog.Error("HubHost: the Settings page of " + mod + " failed: " + e);
                return null;
            }
        }

        static void DisposeConfig()
        {
            if (_config == null) return;
            _config.Dispose();
            _config = null;
        }
    }
}
