/*
 * Runs in-game self-checks, each a private static method that returns a string starting with
 * "PASS:", "FAIL:" or "SKIP:" and then details. They cover config binding, loaded fonts, the
 * single UI root document, the hub's mod and tab rows, the KY-Items registry, the KyUi window
 * lifecycle and the local player. Several checks also write their findings through ModLog before
 * returning. The checks share no state, but the hub checks report SKIP until the hub model has
 * been filled.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using FenriRo.Common;
using FenriRo.Configuration;
using FenriRo.Features.Hub.Contracts;
using FenriRo.Features.Items.Contracts;
using FenriRo.Ui;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenriRo.Testing
{
    internal static class InGameTests
    {
        private static string Startup_ConfigBound()
        {
            // A null HubKey is the sign that Bind never ran, while DebugLog is null-checked on its
            // own so that a partial bind reports "off" instead of throwing.
            if (ModSettings.HubKey == null) return "FAIL: ModSettings.Bind did not run (HubKey is null)";
            return
                "PASS: config bound (no EnableAll: FenriRo is always on), "
                + "hub key " + ModSettings.HubKey.Value + ", debug " + "log "
                + (ModSettings.DebugLog != null && ModSettings.DebugLog.Value ? "on" : "off");
        }

        private static string Startup_FontsLoaded()
        {
            // Both prefixes run the same font scan, and only the test name differs.
            return CheckFonts();
        }

        private static string World_FontsLoaded()
        {
            return CheckFonts();
        }

        private static string CheckFonts()
        {
            // names holds every loaded font name for exact lookups, and notoLike collects names
            // that contain Noto or Norse in any case, tagged dynamic or static.
            var names = new HashSet<string>();
            var notoLike = new List<string>();
            int count = 0;
            foreach (var f in Resources.FindObjectsOfTypeAll<Font>())
            {
                // Unity's overloaded null test also matches destroyed fonts, so those are neither
                // counted nor named.
                if (f == null) continue;
                count++;
                names.Add(f.name);
                if (f.name.IndexOf("Noto", StringComparison.OrdinalIgnoreCase) >= 0
                    || f.name.IndexOf("Norse", StringComparison.OrdinalIgnoreCase) >= 0)
                    notoLike.Add(f.name + (f.dynamic ? " (dynamic)" : " (static)"));
            }

            // Only NotoSansSC-Regular decides the result, and the other four names are reported
            // for information. For example, with only NotoSansSC-Regular and Norse loaded, the
            // summary shows "NotoSansSC-Regular yes, NotoSansSC-Thin NO, Norse yes" and the check
            // still passes.
            string summary = count + " Font objects loaded; NotoSansSC-Regular " + Has(names, "NotoSansSC-Regular")
                             + ", NotoSansSC-Thin " + Has(names, "NotoSansSC-Thin")
                             + ", Norse " + Has(names, "Norse")
                             + ", Norsebold " + Has(names, "Norsebold")
                             + ", NotoEmoji-Regular " + Has(names, "NotoEmoji-Regular")
                             + "; Noto / Norse fonts by name: " + (notoLike.Count == 0 ? "none" : string.Join(", ", notoLike.ToArray()));
            ModLog.Verbose("InGameTests: " + summary);
            if (!names.Contains("NotoSansSC-Regular")) return "FAIL: NotoSansSC-Regular is not a loaded Font: " + summary;
            return "PASS: " + summary;
        }

        private static string Has(HashSet<string> names, string name)
        {
            return names.Contains(name) ? "yes" : "NO";
        }

        private static string Startup_KC01_OneUiRoot()
        {
            return CheckUiRoot();
        }

        private static string CheckUiRoot()
        {
            int count = 0;
            // With this overload, only objects that are not inactive are found.
            foreach (var d in UnityEngine.Object.FindObjectsByType<UIDocument>(
                FindObjectsSortMode.None))
                if (d != null && d.gameObject.name == "Fensaro_UI_" + "Root") count++;
            ModLog.Verbose("InGameTests: KC-01 " + count + " Fensaro_UI_" + "Root" + " UIDocument(s)");
            // Zero roots still passes, because only duplicates fail.
            if (count > 1) return "FAIL: " + count + " Fensaro_UI_" + "Root" + " UIDocuments, expected at most 1";
            return "PASS: " + count + " Fensaro_UI_" + "Root" + " UIDocument(s)";
        }

        private static string World_KC02_HubRowOne()
        {
            int hub = KyHub.Model.ModCount;
            // A ModCount of zero means the hub model is not filled yet, so the check skips instead
            // of failing.
            if (hub == 0) return "SKIP: the hub was not opened yet (its mod list is read when it opens): press " + "F6 once, then PageDown";
            var loaded = new List<BepInEx.PluginInfo>();
            // Plugins are counted when HubModel.IsHubGuid accepts their GUID, and the
            // com.kydldev.* wording in the messages depends on that rule.
            foreach (var info in Chainloader.PluginInfos.Values)
                if (info != null && info.Metadata != null && HubModel.IsHubGuid(info.Metadata.GUID)) loaded.Add(info);
            // The logged comparison uses zero tolerance, and the returned result is decided
            // separately by the exact test below.
            ModLog.Check("KC-02 row-1 tabs", hub, loaded.Count, 0.0, "mods");
            if (hub != loaded.Count)
                return "FAIL: " + hub + " mod(s) in row 1, " + loaded.Count + " loaded com.kydldev.* plugin(s)";
            return "PASS: " + hub + " mod(s) in row 1 = " + loaded.Count + " loaded com.kydldev.* plugin(s)";
        }

        private static string World_KC03_HubTabs()
        {
            var m = KyHub.Model;
            if (m.ModCount == 0) return "SKIP: the hub was not opened yet: press F6 once, then PageDown";
            // Every listed mod needs at least one row-2 tab, and the first mod without one fails
            // the check.
            foreach (string guid in m.ModGuids())
                if (m.TabIds(guid).Length == 0) return "FAIL: " + guid + " has no tab in row 2";
            var fensaro = new List<string>(m.TabIds("com.kydldev.FenriRo"));
            var hasItems = m.HasTab("com.kydldev.FenriRo", "ky-items");
            // The ky-items tab should appear exactly when the registry is non-empty. A tab shown
            // over an empty registry fails too, with "ky-items tab shown but the registry has 0
            // entries".
            var expected = KyItems.All.Count > 0;
            ModLog.Verbose("InGameTests: KC-03 FenriRo tabs " + string.Join(", ", fensaro.ToArray())
                           + ", registry " + KyItems.All.Count);
            // A missing settings tab is reported before any ky-items mismatch.
            if (!m.HasTab("com.kydldev.FenriRo", "settings"))
                return "FAIL: FenriRo has no 'settings' tab ("
                       + string.Join(", ", fensaro.ToArray()) + ")";
            string rowResult = hasItems ? "shown" : "missing", entryWord = KyItems.All.Count == 1 ? "y" : "ies";
            if (hasItems != expected)
                return "FAIL: ky-items tab " + rowResult + " but the registry has " + KyItems.All.Count + " entr" + entryWord;
            return "PASS: all " + m.ModCount + " mod(s) have a tab; FenriRo tabs "
                   + string.Join(", ", fensaro.ToArray());
        }

        private static string World_KC04_KyItemsCount()
        {
            // The comparer ignores case, so piece names that differ only in case become one
            // expected entry.
            var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var category = KyItems.Category;
            // With no category, expected stays empty, so only Ready and the count are checked.
            if (category != null)
                foreach (var p in KyItems.Game.PiecesIn(category.Value))
                    if (p != null) expected.Add(p.name);

            int count = KyItems.All.Count;
            // The registry may hold more than the build category's pieces but not fewer. This is
            // logged before the Ready test, so it appears even when the check fails.
            ModLog.CheckRange("KC-04 KY-Items entries (at least the KY-Items build category's pieces)", count,
                expected.Count, double.PositiveInfinity, "prefabs");
            if (!KyItems.Ready) return "FAIL: the registry is not Ready 5 s after the world loaded";
            // Each build-category piece must be findable in the registry by its name.
            foreach (string name in expected)
                if (KyItems.Find(name) == null)
                    return "FAIL: '" + name + "' is in the KY-Items build category but not in the registry";

            return "PASS: " + count + " entr" + (count == 1 ? "y" : "ies") + " (" + expected.Count + " in the build category); "
                   + CountNoIcon() + " without an icon";
        }

        private static string World_KC05_KyUiWindow()
        {
            if (KyUi.Root == null) return "SKIP: the UI root does not exist yet (open the hub once with F6, then PageDown)";
            // The earlier any-open state is kept so the end of the check can confirm it was
            // restored.
            bool wasOpen = KyUi.AnyOpen;
            const string mod = "com.kydldev.fenriro.test";
            const string id = "kc05";
            int closed = 0;
            // Each onClosed callback bumps closed, and the later steps read that count.
            var opened = KyUi.Open(mod, id, new VisualElement(), () => closed++);
            if (opened == null) return "FAIL: " + nameof(KyUi) + ".Open returned null";

            bool openAfter = KyUi.IsOpen(mod, id) && KyUi.AnyOpen;
            // Reopening the same mod and id should close the first window and run its callback
            // once, which leaves closed at 1.
            var replaced = KyUi.Open(mod, id, new VisualElement(), () => closed++);
            bool replaceOk = closed == 1 && KyUi.IsOpen(mod, id);

            bool blankRefused;
            // A whitespace-only id should give null and exactly one matching warning, as counted
            // by the expectation scope.
            using (var expect = ModLog.ExpectWarning(nameof(KyUi) + "." + "Open: refused"))
            {
                blankRefused = KyUi.Open(mod, " ", new VisualElement(), null) == null && expect.Count == 1;
            }

            // The expected total of 2 comes from one callback at replacement and one from this
            // close.
            replaced.Close();
            replaced.Close(); // closing twice must not fire onClosed twice
            // The test compares AnyOpen with wasOpen rather than with false, so windows already
            // open before the test do not fail it.
            bool closedClean = !KyUi.IsOpen(mod, id) && closed == 2 && KyUi.AnyOpen == wasOpen;
            ModLog.Check("KC-05 " + nameof(KyUi) + " window", closed, 2, 0.0, "onClosed calls");
            if (openAfter && replaceOk && blankRefused && closedClean)
                return "PASS: window opened, replaced by the same id, closed once; onClosed ran 2 times, any-open back " + $"to {wasOpen}";
            return "FAIL: openAfter " + openAfter + ", replaced " + replaceOk + ", blankIdRefused " +
                   blankRefused + ", closedClean " + closedClean
                   + " (onClosed " + closed + ")";
        }

        /// <summary>
        /// Registry entries with a null Icon are only reported and never fail a check.
        /// </summary>
        private static string CountNoIcon()
        {
            int n = 0;
            foreach (var e in KyItems.All) if (e.Icon == null) n++;
            return n.ToString();
        }

        private static string World_PlayerPresent()
        {
            Player p = Player.m_localPlayer;
            ModLog.Verbose("InGameTests: World_PlayerPresent player " + (p != null ? p.GetPlayerName() : "null"));
            // A missing local player fails the check, and otherwise the position is shown to one
            // decimal place.
            if (p == null) return "FAIL: no local player 5 s after the world loaded";
            return "PASS: " + p.GetPlayerName() + " at " + p.transform.position.ToString("F1");
        }
    }
}
