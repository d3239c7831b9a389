/*
 * Runs in-game checks that each return a line starting with PASS, FAIL or SKIP plus the numbers
 * behind the verdict, and write the details to the verbose log. The kc.selftest hook runs the
 * whole suite through TestLabSupport.RunInGameTests with this type. The checks read live global
 * state: the bound config, loaded fonts, UIDocuments in the scene, the hub model, the KY-Items
 * registry, the KyUi window set and the local player. The hub checks skip until the hub has been
 * opened once, because its mod list is empty before then. KC-05 opens and closes its own test
 * window and checks that the any-open state ends where it began.
 */
using BepInEx.Bootstrap;
using FenriRo;
using FenriRo.Common;
using FenriRo.Configuration;
using FenriRo.Features.Hub.Contracts;
using FenriRo.Features.Items.Contracts;
using FenriRo.Ui;
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenriRo.Testing
{
    internal static class InGameTests
    {
        // config bound, hub key from the config; FenriRo is always on, so there is no OFF test
        private static string Startup_ConfigBound()
        {
            if (ModSettings.HubKey == null)
                return "FAIL: ModSettings.Bind did not run (HubKey is null)";
            // A null DebugLog entry is reported as "off" rather than failing the check.
            return "PASS: config bound (no EnableAll: FenriRo is always on), hub key " + ModSettings.HubKey.Value + ", debug log " + (ModSettings.DebugLog != null && ModSettings.DebugLog.Value ? "on" : "off");
        }

        // Both checks read the loaded Font objects: NotoSansSC-Regular must be present, the Noto / Norse fonts are listed with their dynamic flag
        private static string Startup_FontsLoaded()
        {
            return CheckFonts();
        }

        /// <summary>
        /// Runs the same check again once the world exists, so its result can be set beside the
        /// startup one.
        /// </summary>
        private static string World_FontsLoaded()
        {
            return CheckFonts();
        }

        private static string CheckFonts()
        {
            // A set lets same-named Font objects count once in lookups, while count still counts
            // every object.
            HashSet<string> names = new HashSet<string>();
            List<string> noto = new List<string>();
            int count = 0;
            // Resources.FindObjectsOfTypeAll also returns loaded assets that no scene object uses,
            // so fonts are found even before any text shows them.
            foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
            {
                if (f == null)
                    continue;
                count++;
                names.Add(f.name);
                // This is a case-insensitive substring match, so "Norsebold" and
                // "NotoEmoji-Regular" both land in this list; Has() below uses exact,
                // case-sensitive names instead.
                if (f.name.IndexOf("Noto", StringComparison.OrdinalIgnoreCase) >= 0 || f.name.IndexOf("Norse", StringComparison.OrdinalIgnoreCase) >= 0)
                    noto.Add(f.name + (f.dynamic ? " (dynamic)" : " (static)"));
            }
            string detail =
                count + " Font objects loaded; " +
                "NotoSansSC-Regular " + Has(names, "NotoSansSC-Regular") + ", " +
                "NotoSansSC-Thin " + Has(names, "NotoSansSC-Thin") + ", " +
                "Norse " + Has(names, "Norse") + ", " +
                "Norsebold " + Has(names, "Norsebold") + ", " +
                "NotoEmoji-Regular " + Has(names, "NotoEmoji-Regular") + "; " +
                "Noto / Norse fonts by name: " + (noto.Count == 0 ? "none" : string.Join(", ", noto.ToArray()));
            ModLog.Verbose("InGameTests: " + detail);
            // Only NotoSansSC-Regular decides the verdict; a missing Thin, Norse, Norsebold or
            // Emoji font only shows as "NO" in the detail.
            if (!names.Contains("NotoSansSC-Regular"))
                return "FAIL: NotoSansSC-Regular is not a loaded Font: " + detail;
            return "PASS: " + detail;
        }

        private static string Has(HashSet<string> names, string name)
        {
            return names.Contains(name) ? "yes" : "NO";
        }

        // At most one shared Fensaro_UI_Root UIDocument per scene
        private static string Startup_KC01_OneUiRoot()
        {
            return CheckUiRoot();
        }

        private static string CheckUiRoot()
        {
            // Without a FindObjectsInactive argument, only active objects are returned, in no
            // particular order.
            UIDocument[] docs = UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None);
            int roots = 0;
            for (int i = 0; i < docs.Length; i++)
            {
                // Roots are matched by the exact GameObject name, not by which code created them.
                if (docs[i] != null && docs[i].gameObject.name == "Fensaro_UI_Root")
                    roots++;
            }
            ModLog.Verbose("InGameTests: KC-01 " + roots + " Fensaro_UI_Root UIDocument(s)");
            // Zero roots still passes; only duplicates fail.
            if (roots > 1)
                return "FAIL: " + roots + " Fensaro_UI_Root UIDocuments, expected at most 1";
            return "PASS: " + roots + " Fensaro_UI_Root UIDocument(s)";
        }

        // The hub shows one tab per installed mod; compare row 1 with the loaded com.kydldev.* plugins
        private static string World_KC02_HubRowOne()
        {
            // A mod count of zero is taken to mean the hub has not read its mod list yet.
            int tabs = KyHub.Model.ModCount;
            if (tabs == 0)
                return "SKIP: the hub was not opened yet (its mod list is read when it opens): press F6 once, then PageDown";
            int loaded = 0;
            // Counts loaded BepInEx plugins whose GUID HubModel.IsHubGuid accepts, skipping
            // entries without metadata; for example, 3 tabs against 2 such plugins fails.
            foreach (KeyValuePair<string, PluginInfo> kv in Chainloader.PluginInfos)
            {
                if (kv.Value != null && kv.Value.Metadata != null && HubModel.IsHubGuid(kv.Value.Metadata.GUID))
                    loaded++;
            }
            ModLog.Check("KC-02 row-1 tabs", tabs, loaded, 0, "mods");
            if (tabs != loaded)
                return "FAIL: " + tabs + " mod(s) in row 1, " + loaded + " loaded com.kydldev.* plugin(s)";
            return "PASS: " + tabs + " mod(s) in row 1 = " + loaded + " loaded com.kydldev.* plugin(s)";
        }

        // Every mod has at least one tab; FenriRo has a 'settings' tab, and a ky-items tab exactly when the registry has entries
        private static string World_KC03_HubTabs()
        {
            HubModel model = KyHub.Model;
            if (model.ModCount == 0)
                return "SKIP: the hub was not opened yet: press F6 once, then PageDown";
            // The first mod with an empty tab list ends the check with FAIL.
            foreach (string guid in model.ModGuids())
            {
                if (model.TabIds(guid).Length == 0)
                    return "FAIL: " + guid + " has no tab in row 2";
            }
            List<string> fensaroTabs = new List<string>(model.TabIds("com.kydldev.FenriRo"));
            bool hasItemsTab = fensaroTabs.Contains("ky-items");
            bool hasEntries = KyItems.All.Count > 0;
            ModLog.Verbose("InGameTests: KC-03 FenriRo tabs " + string.Join(", ", fensaroTabs.ToArray()) + ", registry " + KyItems.All.Count);
            if (!fensaroTabs.Contains("settings"))
                return "FAIL: FenriRo has no 'settings' tab (" + string.Join(", ", fensaroTabs.ToArray()) + ")";
            // This fails in both directions: a ky-items tab over an empty registry, or, for
            // example, 4 registry entries with no ky-items tab.
            if (hasItemsTab != hasEntries)
                return "FAIL: ky-items tab " + (hasItemsTab ? "shown" : "missing") + " but the registry has " + KyItems.All.Count + " entr" + (KyItems.All.Count == 1 ? "y" : "ies");
            return "PASS: all " + model.ModCount + " mod(s) have a tab; FenriRo tabs " + string.Join(", ", fensaroTabs.ToArray());
        }

        // Every prefab a com.kydldev.* mod registered through Jotunn must also be in the registry
        private static string World_KC04_KyItemsCount()
        {
            // The set is case-insensitive, so a name registered as both an item and a piece, or in
            // different casing, is counted once.
            HashSet<string> jotunn = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (CustomItem ci in ModRegistry.GetItems())
            {
                // Only prefabs whose source mod KyItems.IsUserGuid accepts are expected in the
                // registry; null prefabs or sources are skipped.
                if (ci != null && ci.ItemPrefab != null && ci.SourceMod != null && KyItems.IsUserGuid(ci.SourceMod.GUID))
                    jotunn.Add(ci.ItemPrefab.name);
            }
            foreach (CustomPiece cp in ModRegistry.GetPieces())
            {
                if (cp != null && cp.PiecePrefab != null && cp.SourceMod != null && KyItems.IsUserGuid(cp.SourceMod.GUID))
                    jotunn.Add(cp.PiecePrefab.name);
            }
            int total = KyItems.All.Count;
            // The counts are logged before the Ready check, so they appear even when the check
            // fails.
            ModLog.Check("KC-04 KY-Items entries (at least the Jotunn ones)", total, jotunn.Count, 0, "prefabs");
            if (!KyItems.Ready)
                return "FAIL: the registry is not Ready 5 s after the world loaded";
            foreach (string name in jotunn)
            {
                // The registry may hold more entries than Jotunn knows of; only a Jotunn prefab
                // that Find cannot locate by name fails.
                if (KyItems.Find(name) == null)
                    return "FAIL: '" + name + "' is registered by Jotunn for a com.kydldev.* mod but is not in the registry";
            }
            return "PASS: " + total + " entr" + (total == 1 ? "y" : "ies") + " (" + jotunn.Count + " from Jotunn); " + CountNoIcon() + " without an icon";
        }

        // The KyUi API (KC-05): a window opens, opening the same id again closes the old one, closing twice runs onClosed once, a blank id is refused.
        // Needs the UI root: open the hub with F6 once in the world before running the suite
        private static string World_KC05_KyUiWindow()
        {
            if (KyUi.Root == null)
                return "SKIP: the UI root does not exist yet (open the hub once with F6, then PageDown)";
            // The starting any-open state is saved so that windows already open before the test
            // are not read as a leak at the end.
            bool anyBefore = KyUi.AnyOpen;
            int closed = 0;
            // Both callbacks add to one counter, so a clean run ends with 2: one from the
            // replacement and one from the final Close.
            KyWindow first = KyUi.Open("com.kydldev.fenriro.test", "kc05", new VisualElement(), () => { closed++; });
            if (first == null)
                return "FAIL: KyUi.Open returned null";
            bool openAfter = KyUi.IsOpen("com.kydldev.fenriro.test", "kc05") && KyUi.AnyOpen;
            KyWindow replacement = KyUi.Open("com.kydldev.fenriro.test", "kc05", new VisualElement(), () => { closed++; });
            // A count of 1 here shows that reopening the same id closed the first window and ran
            // its onClosed.
            bool replaced = closed == 1 && KyUi.IsOpen("com.kydldev.fenriro.test", "kc05");
            // A whitespace-only id must give null; no onClosed is passed, so a wrongly opened
            // window would not change the counter.
            bool blankIdOk = KyUi.Open("com.kydldev.fenriro.test", " ", new VisualElement(), null) == null;
            // The second Close must leave the counter at 2, proving onClosed fires once per
            // window.
            replacement.Close();
            replacement.Close(); // no double onClosed
            bool closedClean = !KyUi.IsOpen("com.kydldev.fenriro.test", "kc05") && closed == 2 && KyUi.AnyOpen == anyBefore;
            ModLog.Check("KC-05 KyUi window", closed, 2, 0, "onClosed calls");
            if (openAfter && replaced && blankIdOk && closedClean)
                return "PASS: window opened, replaced by the same id, closed once; onClosed ran " + closed + " times, any-open back to " + anyBefore;
            return "FAIL: openAfter " + openAfter + ", replaced " + replaced + ", blankIdRefused " + blankIdOk + ", closedClean " + closedClean + " (onClosed " + closed + ")";
        }

        private static string CountNoIcon()
        {
            int n = 0;
            foreach (KyEntry e in KyItems.All)
            {
                // Entries without an icon are only counted for the PASS line; they never fail the
                // check.
                if (e.Icon == null)
                    n++;
            }
            return n.ToString();
        }

        private static string World_PlayerPresent()
        {
            // Player.m_localPlayer stays null until the local player has spawned.
            Player p = Player.m_localPlayer;
            ModLog.Verbose("InGameTests: World_PlayerPresent player " + (p != null ? p.GetPlayerName() : "null"));
            if (p == null)
                return "FAIL: no local player 5 s after the world loaded";
            return "PASS: " + p.GetPlayerName() + " at " + p.transform.position.ToString("F1");
        }
    }
}
