/*
 * Exposes FenriRo features to an outside test runner as kc.* hooks that TestHook attributes name.
 * Each hook forwards to one feature, such as TestArena, the in-game suite, KyHub, KyItems or
 * FlightRecorder, and returns a bool, int or string the runner can compare. Hooks that change
 * state return the state afterwards rather than a success flag, so kc.hubClose reports false when
 * closing worked. Missing results become empty strings instead of null.
 */
using System;
using System.IO;
using System.Linq;
using Jotunn;
using FenriRo.Common;
using FenriRo.Features.Diagnostics.Contracts;
using FenriRo.Features.Hub.Contracts;
using FenriRo.Features.Items.Contracts;
using UnityEngine;

namespace FenriRo.Testing.TestHooks
{
    // The test hooks FenriRo provides, each under its kc.* name
    internal static class TestHooks
    {
        [TestHook("kc.arena")]
        private static string Arena()
        {
            return TestArena.MovePlayer();
        }

        // The whole in-game suite (Testing/InGameTests.cs) as one hook
        [TestHook("kc.selftest")]
        private static string SelfTest()
        {
            return TestLabSupport.RunInGameTests(typeof(InGameTests), true);
        }

        // --- Hub hooks ---

        [TestHook("kc.hubOpen")]
        private static bool HubOpen(string mod = null, string tab = null)
        {
            // Empty strings become null, so a runner that sends "" for an omitted argument gets
            // the default hub view.
            KyHub.Open(string.IsNullOrEmpty(mod) ? null : mod, string.IsNullOrEmpty(tab) ? null : tab);
            return KyHub.IsOpen;
        }

        [TestHook("kc.hubIsOpen")]
        private static bool HubIsOpen()
        {
            return KyHub.IsOpen;
        }

        [TestHook("kc.hubClose")]
        private static bool HubClose()
        {
            KyHub.Close();
            return KyHub.IsOpen;
        }

        [TestHook("kc.hubMods")]
        private static string HubMods()
        {
            // This gives an empty string when the hub has no mods, such as before it was first
            // opened.
            return string.Join(",", KyHub.Model.ModGuids().ToArray());
        }

        [TestHook("kc.hubTabCount")]
        private static int HubTabCount(string mod)
        {
            return KyHub.Model.TabIds(mod).Length;
        }

        [TestHook("kc.hubTabs")]
        private static string HubTabs(string mod)
        {
            return string.Join(",", KyHub.Model.TabIds(mod));
        }

        // --- KY-Items hooks ---

        [TestHook("kc.itemsCount")]
        private static int ItemsCount(string mod = null)
        {
            // A null or empty mod counts the whole registry; otherwise only that mod's entries are
            // counted.
            return string.IsNullOrEmpty(mod) ? KyItems.All.Count : KyItems.ByMod(mod).Count();
        }

        [TestHook("kc.itemsReady")]
        private static bool ItemsReady()
        {
            return KyItems.Ready;
        }

        // params: id, prefab (the prefab's object name; the hook resolves it against the live scene), owner (the mod GUID)
        [TestHook("kc.itemsContribute")]
        private static string ItemsContribute(string id, string prefab, string owner)
        {
            // The name is looked up first among the scene's prefabs, then among ObjectDB item
            // prefabs; if neither finds it, Contribute gets a null Prefab and its result is still
            // returned as text.
            GameObject prefabObject = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (prefabObject == null && ObjectDB.instance != null)
                prefabObject = ObjectDB.instance.GetItemPrefab(prefab);
            return KyItems.Contribute(new KyContribution { Id = id, ModGuid = owner, Prefab = prefabObject, Kind = KyKind.Item }).ToString();
        }

        // Returns the matching entry's prefab, or the empty string when no entry has the id
        [TestHook("kc.itemsById")]
        private static string ItemsById(string id)
        {
            KyEntry entry = KyItems.FindById(id);
            return entry != null ? entry.Prefab : "";
        }

        [TestHook("kc.itemsWithdraw")]
        private static bool ItemsWithdraw(string id)
        {
            return KyItems.Withdraw(id);
        }

        // --- Flight recorder hooks ---
        // kc.flightTrackPlayer tracks the local player with a fixed fact

        [TestHook("kc.flightTrackPlayer")]
        private static bool FlightTrackPlayer(string label)
        {
            // The fact provider always returns the same text, so dumps can be searched for it with
            // kc.flightDumpHas.
            return FenriRo.Features.Diagnostics.Contracts.FlightRecorder.Track(Player.m_localPlayer, label, () => "lab fact");
        }

        [TestHook("kc.flightUntrack")]
        private static bool FlightUntrack()
        {
            return FenriRo.Features.Diagnostics.Contracts.FlightRecorder.Untrack(Player.m_localPlayer);
        }

        [TestHook("kc.flightNote")]
        private static bool FlightNote(string text)
        {
            return FenriRo.Features.Diagnostics.Contracts.FlightRecorder.Note(text);
        }

        // Returns the dump path, or the empty string
        [TestHook("kc.flightDump")]
        private static string FlightDump(string reason)
        {
            return FenriRo.Features.Diagnostics.Contracts.FlightRecorder.Dump(reason) ?? "";
        }

        // True when the last dump is a readable file containing the text
        [TestHook("kc.flightDumpHas")]
        private static bool FlightDumpHas(string text)
        {
            string path = FenriRo.Features.Diagnostics.Contracts.FlightRecorder.LastDumpPath;
            // If no dump has been written or its file is gone, this returns false without reading
            // anything.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return false;
            try
            {
                // The match is ordinal and case-sensitive; read and access errors give false
                // instead of ending the hook with an exception.
                return File.ReadAllText(path).Contains(text);
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
