using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FenriRo.Common;
using FenriRo.Configuration;
using FenriRo.Features.Diagnostics.Contracts;
using FenriRo.Features.Hub.Contracts;
using FenriRo.Features.Items.Contracts;
using FenriRo.Presentation.Hub.Registration;
using UnityEngine.UIElements;

namespace FenriRo.Testing.TestHooks
{
    /// <summary>
    /// The game-side test hooks of this mod. They return simple types and
    /// primitives only, so the test console can print them.
    /// </summary>
    static class TestHooks
    {
        // ---- Test arena ----

        /// <summary>Move the player to this mod's test arena and report the result.</summary>
        [TestHook("kc.arena")]
        static string Arena()
        {
            // The arena move's outcome comes back as text so the console can print it as it is.
            return TestArena.MovePlayer();
        }

        /// <summary>Run this mod's live in-game self-tests and print the verdict.</summary>
        [TestHook("kc.selftest")]
        static string SelfTest()
        {
            return TestLabSupport.RunInGameTests(typeof(InGameTests), true);
        }

        /// <summary>ErrorWatch lines since the last mark.</summary>
        [TestHook("kc.errorsThisTest")]
        static string ErrorsThisTest()
        {
            return FenriRo.Features.Diagnostics.Infrastructure.ErrorWatch.SinceMarkText();
        }

        /// <summary>Mark now, drop any pre-mark lines, so kc.errorsThisTest sees exactly what follows.</summary>
        [TestHook("kc.errorMark")]
        static string ErrorMark()
        {
            return "marked, " + FenriRo.Features.Diagnostics.Infrastructure.ErrorWatch.Mark("kc.errorMark hook") + " dropped";
        }

        /// <summary>The key-hint panels as live text.</summary>
        [TestHook("kc.keyHintRows")]
        static string KeyHintRows()
        {
            return FenriRo.Integrations.Valheim.KeyHintPanels.Describe();
        }

        /// <summary>True while the pad's debug combo is held this instant.</summary>
        [TestHook("kc.padCombo")]
        static bool PadCombo()
        {
            return FenriRo.Features.Hub.Infrastructure.HubPad.ComboForTests();
        }

        /// <summary>Register a fake press by combo id on KyPadCombo.</summary>
        [TestHook("kc.padComboPress")]
        static string PadComboPress(string id)
        {
            return FenriRo.Common.KyPadCombo.PressForTests(id);
        }

        /// <summary>All KyPadCombo combos as text.</summary>
        [TestHook("kc.padCombos")]
        static string PadCombos()
        {
            return FenriRo.Common.KyPadCombo.List();
        }

        /// <summary>
        /// Register a test skill, compose its level-up line and read its name back.
        /// Returns "type -> msg | name: ...".
        /// </summary>
        [TestHook("kc.skillLevelupText")]
        static string SkillLevelupText()
        {
            // The skill is registered on each call. Both lookups build their keys from the
            // lowercased SkillType text, so the read-back name shows whether that key resolves.
            Skills.SkillType t = KySkills.Add("GunPowdered.Muskets", "KcTestSkill",
                "A test skill of the FenriRo lab.", null, 1f);
            string msg = Localization.instance.Localize(
                "$msg_skillup $skill_" + t.ToString().ToLower() + ": 1");
            string name = Localization.instance.Localize(
                "$skill_" + t.ToString().ToLower());
            return ((int)t) + " -> " + msg + " | name: " + name;
        }

        /// <summary>How many button combos collide on KyPadCombo (WarnClashes count).</summary>
        [TestHook("kc.padComboClashes")]
        static int PadComboClashes()
        {
            return FenriRo.Common.KyPadCombo.WarnClashes();
        }

        /// <summary>KyPadMask's state as text (diagnostics).</summary>
        [TestHook("kc.padMask")]
        static string PadMask()
        {
            return FenriRo.Common.KyPadMask.Describe();
        }

        /// <summary>True if KyPadMask blocks the given ZInput button this frame.</summary>
        [TestHook("kc.padMaskBlocks")]
        static bool PadMaskBlocks(string name)
        {
            return FenriRo.Common.KyPadMask.Blocks(ZInput.instance, name);
        }

        /// <summary>Drive the hub pad with a pad command; returns the resulting focus.</summary>
        [TestHook("kc.pad")]
        static string Pad(string cmd)
        {
            return FenriRo.Features.Hub.Infrastructure.HubPad.Command(cmd);
        }

        /// <summary>Pad-move until the focused element's text contains the given text (case-insensitive); returns the focus.</summary>
        [TestHook("kc.padFind")]
        static string PadFind(string text, string cmd = "down", int max = 40)
        {
            string focus = FenriRo.Features.Hub.Infrastructure.HubPad.FocusText();
            int n = 0;
            // Focus is checked before any move, so a match already in focus returns after 0 moves.
            // A null text becomes "", which matches any focus at once. A max of zero or less means
            // the pad never moves.
            while (n < max && focus.IndexOf(text ?? "", StringComparison.OrdinalIgnoreCase) < 0)
            {
                // An empty or null command falls back to "down", the same as the default.
                FenriRo.Features.Hub.Infrastructure.HubPad.Command(string.IsNullOrEmpty(cmd) ? "down" : cmd);
                focus = FenriRo.Features.Hub.Infrastructure.HubPad.FocusText();
                n++;
            }
            // This is checked again because the loop also stops when max is reached without a
            // match.
            bool found = focus.IndexOf(text ?? "", StringComparison.OrdinalIgnoreCase) >= 0;
            string r = (found ? "found" : "not found") + " after " + n + ": " + focus;
            ModLog.Verbose("TestHooks.PadFind('" + text + "', " + cmd + ", " + max + "): " + r);
            return r;
        }

        /// <summary>The hub pad's focused element as text.</summary>
        [TestHook("kc.padFocus")]
        static string PadFocus()
        {
            return FenriRo.Features.Hub.Infrastructure.HubPad.FocusText();
        }

        // ---- Valheim hub (API-driven, no UI) ----

        /// <summary>Open the shared Valheim hub via the API, optionally on a page then a tab, and report whether it is open.</summary>
        [TestHook("kc.hubOpen")]
        static bool HubOpen(string mod = null, string tab = null)
        {
            // Empty strings from the console become null, so "" opens the hub without picking a
            // page or tab.
            KyHub.Open(string.IsNullOrEmpty(mod) ? null : mod, string.IsNullOrEmpty(tab) ? null : tab);
            return KyHub.IsOpen;
        }

        // ---- Items page ----

        /// <summary>Set the Items view, rebuild the page as list/grid and count the entry cards.</summary>
        [TestHook("kc.kyItemsView")]
        static string KyItemsView(bool grid)
        {
            // Without the setting nothing is changed and no page is built.
            if (ModSettings.KyItemsView == null) return "no setting";
            ModSettings.KyItemsView.Value = grid ? ItemsView.Grid : ItemsView.List;
            VisualElement page = KyItemsTab.BuildPage("ky-items");
            // Cards are counted by element name, so only elements named "fensaro-item-card" count.
            int cards = page.Query<VisualElement>("fensaro-item-card").ToList().Count;
            Button btn = page.Q<Button>("fensaro-kyitems-view");
            // Materials are left out, so "one card each" is true only when every non-material
            // entry has exactly one card.
            int expected = System.Linq.Enumerable.Count(KyItems.All,
                e => e.Kind != KyKind.Material);
            return (KyItemsTab.Grid ? "grid" : "list") + ", cards " + cards
                + ", entries " + expected + ", one card each " + (cards == expected)
                + ", button " + (btn != null ? btn.text : "none");
        }

        /// <summary>Page state: set the mod filter and return how many non-material entries are listed.</summary>
        [TestHook("kc.kyItemsFilter")]
        static int KyItemsFilter(string mod)
        {
            // A null filter is stored as "", so the page never holds a null filter. The count
            // comes from the registry, not from the built page.
            KyItemsTab.ModFilter = mod ?? "";
            return string.IsNullOrEmpty(mod)
                ? System.Linq.Enumerable.Count(KyItems.All, e => e.Kind != KyKind.Material)
                : KyItems.ByMod(mod).Count(e => e.Kind != KyKind.Material);
        }

        /// <summary>Check a mod's non-material items: entries, how many have an icon, the smallest icon and how many have no icon or one below minPx.</summary>
        [TestHook("kc.itemsIcons")]
        static string ItemsIcons(string mod, int minPx)
        {
            // Entries without an icon count toward "below" as well as icons under minPx. "with"
            // counts only entries that have an icon.
            int entries = 0, with = 0, below = 0;
            // smallest starts at float.MaxValue and is printed only when at least one icon was
            // seen. smallestLong is the long side of that same sprite, so a 24x48 icon prints as
            // "24x48".
            float smallest = float.MaxValue, smallestLong = 0f;
            foreach (KyEntry e in KyItems.ByMod(mod).Where(x => x.Kind != KyKind.Material))
            {
                entries++;
                UnityEngine.Sprite s = e.Icon;
                if (s == null) { below++; continue; }
                with++;
                // The short side decides. A 20x40 icon with minPx 32 counts as below, even though
                // its long side passes.
                float w = s.rect.width, h = s.rect.height, shortSide = w < h ? w : h;
                // A strict less-than keeps the first sprite seen among equally small ones.
                if (shortSide < smallest) { smallest = shortSide; smallestLong = w < h ? h : w; }
                if (shortSide < minPx) below++;
            }
            return "entries " + entries + ", with icon " + with + ", "
                + "smallest " + (with > 0 ? smallest.ToString("0") + "x" + smallestLong.ToString("0") : "none") + ", "
                + "below " + minPx + " " + below;
        }

        /// <summary>Report whether the shared Valheim hub panel is currently open.</summary>
        [TestHook("kc.hubIsOpen")]
        static bool HubIsOpen()
        {
            return KyHub.IsOpen;
        }

        /// <summary>Close the shared Valheim hub panel via the API and report whether it is still open.</summary>
        [TestHook("kc.hubClose")]
        static bool HubClose()
        {
            KyHub.Close();
            return KyHub.IsOpen;
        }

        /// <summary>All mods that have pages, comma separated.</summary>
        [TestHook("kc.hubMods")]
        static string HubMods()
        {
            return string.Join(",", KyHub.Model.ModGuids().ToArray());
        }

        /// <summary>Number of pages this mod registered.</summary>
        [TestHook("kc.hubTabCount")]
        static int HubTabCount(string mod)
        {
            return KyHub.Model.TabIds(mod).Length;
        }

        /// <summary>Whether this mod registered at least min pages.</summary>
        [TestHook("kc.hubTabsAtLeast")]
        static bool HubTabsAtLeast(string mod, int min)
        {
            return KyHub.Model.TabIds(mod).Length >= min;
        }

        /// <summary>Whether this mod registered a page id.</summary>
        [TestHook("kc.hubHasTab")]
        static bool HubHasTab(string mod, string tab)
        {
            return KyHub.Model.HasTab(mod, tab);
        }

        /// <summary>This mod's page ids, comma separated, for the harness to dump which pages were registered.</summary>
        [TestHook("kc.hubTabs")]
        static string HubTabs(string mod)
        {
            return string.Join(",", KyHub.Model.TabIds(mod).ToArray());
        }

        // ---- Items registry ----

        /// <summary>Number of KyItems entries, optionally filtered to one mod.</summary>
        [TestHook("kc.itemsCount")]
        static int ItemsCount(string mod = null)
        {
            // A null or empty mod counts every entry, not just those of one mod.
            return string.IsNullOrEmpty(mod) ? KyItems.All.Count : KyItems.ByMod(mod).Count();
        }

        /// <summary>True when the KyItems entry count, optionally filtered by mod, is at least min.</summary>
        [TestHook("kc.itemsAtLeast")]
        static bool ItemsAtLeast(int min, string mod = null)
        {
            // This uses the same rule as kc.itemsCount, so an empty mod checks the whole registry.
            return ItemsCount(mod) >= min;
        }

        /// <summary>Whether the KyItems registry is ready.</summary>
        [TestHook("kc.itemsReady")]
        static bool ItemsReady()
        {
            return KyItems.Ready;
        }

        /// <summary>
        /// Contribute a prefab (looked up in ZNetScene, else ObjectDB) to KyItems
        /// as an item owned by the given mod; returns the result as text.
        /// </summary>
        [TestHook("kc.itemsContribute")]
        static string ItemsContribute(string id, string prefab, string owner)
        {
            // ZNetScene is tried first and ObjectDB is the fallback. Before a world is loaded both
            // can be absent, and pf is then null.
            UnityEngine.GameObject pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (pf == null && ObjectDB.instance != null) pf = ObjectDB.instance.GetItemPrefab(prefab);
            // The kind is always Item here, whatever the prefab is.
            return KyItems.Contribute(new KyContribution
            {
                Id = id,
                ModGuid = owner,
                Prefab = pf,
                Kind = KyKind.Item,
            }).ToString();
        }

        /// <summary>Read back a KyItems entry's prefab by id. Empty when no such entry.</summary>
        [TestHook("kc.itemsById")]
        static string ItemsById(string id)
        {
            KyEntry e = KyItems.FindById(id);
            // A missing entry gives "" so the console always has a printable value.
            return e == null ? "" : e.Prefab;
        }

        /// <summary>Withdraw a KyItems contribution by id.</summary>
        [TestHook("kc.itemsWithdraw")]
        static bool ItemsWithdraw(string id)
        {
            return KyItems.Withdraw(id);
        }

        /// <summary>FlightRecorder hook: start tracking the local player with a throwaway fact provider.</summary>
        [TestHook("kc.flightTrackPlayer")]
        static bool FlightTrackPlayer(string label)
        {
            // The fact provider always returns the same constant text.
            return FlightRecorder.Track(Player.m_localPlayer, label, () => "lab fact");
        }

        /// <summary>FlightRecorder hook: stop tracking the local player.</summary>
        [TestHook("kc.flightUntrack")]
        static bool FlightUntrack()
        {
            return FlightRecorder.Untrack(Player.m_localPlayer);
        }

        /// <summary>FlightRecorder hook: add a note.</summary>
        [TestHook("kc.flightNote")]
        static bool FlightNote(string text)
        {
            return FlightRecorder.Note(text);
        }

        /// <summary>FlightRecorder hook: write the flight dump right now, returns the path.</summary>
        [TestHook("kc.flightDump")]
        static string FlightDump(string reason)
        {
            // A null path becomes "", so the harness gets a printable value when no dump was
            // written.
            return FlightRecorder.Dump(reason) ?? "";
        }

        /// <summary>True if the last dump file this process wrote exists and contains the given text.</summary>
        [TestHook("kc.flightDumpHas")]
        static bool FlightDumpHas(string text)
        {
            string path = FlightRecorder.LastDumpPath;
            // Only the last dump of this process is checked. Contains is ordinal and
            // case-sensitive.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            { ModLog.Verbose("TestHooks.FlightDumpHas: returns false - no dump file of this game start (path '" + (path ?? "<none>") + "')"); return false; }
            // Read and access failures are logged and reported as false, so the harness sees a
            // plain "not found" rather than an exception.
            try
            {
                bool hit = File.ReadAllText(path).Contains(text);
                ModLog.Verbose("TestHooks.FlightDumpHas: '" + text + "' in " + Path.GetFileName(path) + " = " + hit);
                return hit;
            }
            catch (IOException ex) { ModLog.Warn("TestHooks.FlightDumpHas: reading " + path + " failed (" + ex.GetType().FullName + "): " + ex.Message + " - returns false"); return false; }
            catch (UnauthorizedAccessException ex) { ModLog.Warn("TestHooks.FlightDumpHas: no access to " + path + " (" + ex.GetType().FullName + "): " + ex.Message + " - returns false"); return false; }
        }
    }
}
