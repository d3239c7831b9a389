/*
 * Runs against the shared running game to show that FenriRo's own settings and log stay apart from
 * those of a second mod, played by LibMod, that uses the same ModLog and ModSettings code. xUnit
 * builds a fresh instance for each test. The constructor therefore re-inits LibMod, and Dispose
 * restores FenriRo's DebugLog switch and LibMod's name. The "game" collection keeps these tests
 * from running in parallel with others that drive the same game.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using FenriRo.Common;
using FenriRo.Configuration;
using FenriRo.Tests.Game;
using UnityEngine;
using Xunit;

namespace FenriRo.Tests.Library
{
    /// <summary>Jobs 10, 20 and 21 in the running game: FenriRo's config and log beside another mod's.</summary>
    [Collection("game")]
    public sealed class FenriRoLogAndConfigTests : IDisposable
    {
        private readonly TheGame _game = TheGame.Instance;
        /// <summary>
        /// Captured before any test changes it, so Dispose can put FenriRo's debug switch back as
        /// it found it.
        /// </summary>
        private readonly bool _debugWas = ModSettings.DebugLog.Value;

        public FenriRoLogAndConfigTests() => LibMod.Init();

        public void Dispose()
        {
            ModSettings.DebugLog.Value = _debugWas;
            // Re-inits LibMod after each test, which matters when a test such as the flight dump
            // one gave it another name.
            LibMod.Init();
        }

        [Fact]
        public void Each_mod_writes_to_its_own_source_under_its_own_switch()
        {
            // FenriRo's switch is turned on on purpose. The Verbose line must still stay out,
            // because only LibMod's own switch counts for its lines, as DebugOn being false shows.
            ModSettings.DebugLog.Value = true;
            string log = _game.LogOf(() =>
            {
                ModLog.Info("lib line");
                ModLog.Verbose("lib detail");
                Assert.False(ModLog.DebugOn);
            });
            Assert.Contains("[Info:LibMod] ", log);
            Assert.Contains(" - lib line", log);
            Assert.DoesNotContain("lib detail", log);
            Assert.DoesNotContain("[Info:FenriRo]", log);
        }

        [Fact]
        public void A_CHECK_OFF_queues_a_flight_dump_written_on_the_next_frame()
        {
            // A mod name of its own: the dump kind is per mod, and a CHECK OFF of "LibMod" in
            // another test within 60 s would hold this dump back.
            LibMod.Init("LibModChecks");
            string dir = Path.Combine(_game.Folder, "BepInEx", "cache", "FenriRo", "flight");
            // Lets the game run briefly so that any dump queued earlier is written before the
            // snapshot of existing files; otherwise it would count as a second new file.
            _game.Type("wait 0.05");
            // The folder may not exist yet, and GetFiles would throw on a folder that is not
            // there.
            Directory.CreateDirectory(dir);
            string[] before = Directory.GetFiles(dir);
            // 12 is 2 away from 10, more than the 0.5 allowed, so the check fails and queues a
            // dump.
            Assert.False(ModLog.Check("Height", 12, 10, 0.5, "m"));
            _game.Type("wait 0.05");
            // Exactly one new file must appear, and its header carries the mod name given to Init.
            string dump = Assert.Single(Directory.GetFiles(dir).Except(before));
            Assert.StartsWith("FLIGHT RECORDER DUMP - CHECK OFF in LibModChecks: Height = 12 m (expected 10 +- 0.5 m), off by 2 m", File.ReadAllText(dump));
        }

        [Fact]
        public void Bind_reads_FenriRos_file_drops_removed_entries_and_logs_changes()
        {
            string path = LibMod.CfgPath();
            // Besides the real HubKey, the file holds two entries that are not settings, Old
            // Setting and X under Removed, which are the 2 the log line counts.
            File.WriteAllText(path, "[General]\nHubKey = F7\nOld Setting = 2\n\n[Removed]\nX = 1\n");
            // Bind replaces these static entries, so they are saved here and put back in finally
            // for the tests that follow.
            var was = (ModSettings.HubKey, ModSettings.HubPadCombo, ModSettings.KyItemsView, ModSettings.DebugLog);
            try
            {
                var cfg = new ConfigFile(path, true);
                string log = _game.LogOf(() => Assert.True(ModSettings.Bind(cfg)));
                Assert.Equal(KeyCode.F7, ModSettings.HubKey.Value);
                string changes = _game.LogOf(() =>
                {
                    ModSettings.HubKey.Value = KeyCode.F8;
                    ModSettings.HubPadCombo.Value = "None";
                });
                string file = File.ReadAllText(path);

                Assert.Contains("[Info:FenriRo] ", log);
                Assert.Contains("Config: 2 entry(ies) that are no longer settings were removed from the file", log);
                Assert.Contains("HubKey = F8", file);
                Assert.Contains("Enable = false", file);
                Assert.DoesNotContain("Old Setting", file);
                Assert.DoesNotContain("[Removed]", file);
                Assert.Contains("Config: HubKey = F8 (read on every key check, so the change applies at once)", changes);
                Assert.Contains("Config: Hub Gamepad Combo = None (read on every check, applies at once)", changes);
            }
            finally
            {
                (ModSettings.HubKey, ModSettings.HubPadCombo, ModSettings.KyItemsView, ModSettings.DebugLog) = was;
                // Removes the whole folder the config file sits in, not just the file.
                Directory.Delete(Path.GetDirectoryName(path), true);
            }
        }
    }
}
