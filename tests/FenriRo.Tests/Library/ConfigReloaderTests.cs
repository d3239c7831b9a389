/*
 * Checks ConfigReloader against a real .cfg file. A test edits the file, waits for the watcher
 * thread, then advances game time with EngineLoop and calls Tick; Tick returns true only on the
 * call that reloads. Each test gets its own file from LibMod.CfgPath and a float entry that starts
 * at 1. Dispose stops the reloader and deletes the file's folder.
 */
using System;
using System.IO;
using System.Threading;
using BepInEx.Configuration;
using FenriRo.Common;
using UnityEngine;
using Xunit;

namespace FenriRo.Tests.Library
{
    /// <summary>
    /// Job 23: another mod's .cfg edited by hand while the game runs; the mod calls Tick every
    /// frame. Game time moves only through EngineLoop, the file watcher runs on its own thread.
    /// </summary>
    public sealed class ConfigReloaderTests : IDisposable
    {
        private readonly string _path = LibMod.CfgPath();
        private readonly ConfigEntry<float> _speed;
        private readonly ConfigReloader _reloader;

        public ConfigReloaderTests()
        {
            LibMod.Init();
            // true saves the file at once, so EditSpeed finds a "Speed = 1" line to replace.
            var cfg = new ConfigFile(_path, true);
            _speed = cfg.Bind("Move", "Speed", 1f, "speed");
            _reloader = new ConfigReloader(cfg);
        }

        public void Dispose()
        {
            _reloader.Dispose();
            Directory.Delete(Path.GetDirectoryName(_path), true);
        }

        /// <summary>A user's edit; the watcher's thread is given time to see it.</summary>
        private void EditSpeed()
        {
            File.WriteAllText(_path, File.ReadAllText(_path).Replace("Speed = 1", "Speed = 2.5"));
            // Half a second of real time for the watcher thread; game time does not move here.
            Thread.Sleep(500);
        }

        /// <summary>Game time passes, then the mod's per-frame Tick.</summary>
        private bool TickAfter(float seconds)
        {
            EngineLoop.RunSeconds(seconds);
            return _reloader.Tick();
        }

        [Fact]
        public void A_hand_edit_is_applied_half_a_second_after_it_is_seen()
        {
            EditSpeed();
            string log = ModLogTests.Plain(LibMod.LogOf(() =>
            {
                Assert.False(_reloader.Tick());
                // Game time of 0.45 s falls short of the half-second delay; another 0.1 s brings
                // it to 0.55 s, past the delay, so that Tick reloads.
                Assert.False(TickAfter(0.45f));
                Assert.True(TickAfter(0.1f));
            }));
            Assert.Equal(2.5f, _speed.Value);
            Assert.Equal("[Info] Config: [Move] Speed = 2.5 (applied live)\n[Info] Config file changed on disk - reloaded.", log);
        }

        [Theory]
        [InlineData(1, true)]
        [InlineData(4, false)]
        public void A_locked_file_is_tried_again_three_times_a_second_apart(int lockedTries, bool applied)
        {
            EditSpeed();
            _reloader.Tick();
            string log = LibMod.LogOf(() =>
            {
                // FileShare.None keeps the reloader from reading the file while this stream is
                // open.
                using (new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    Assert.False(TickAfter(0.55f));
                    // With 1 locked try, the first retry finds the file free and applies the edit.
                    // With 4, the three retries a second apart all fail and the reload gives up,
                    // logging one failure.
                    for (int i = 1; i < lockedTries; i++) Assert.False(TickAfter(1.05f));
                }
                Assert.Equal(applied, TickAfter(1.05f));
            });
            Assert.Equal(applied ? 2.5f : 1f, _speed.Value);
            // Splitting on the failure text yields one more piece than the number of times it
            // occurs.
            Assert.Equal(applied ? 0 : 1, log.Split("Config reload failed").Length - 1);
        }

        [Fact]
        public void After_Dispose_an_edit_waits_for_a_restart()
        {
            // Disposed before the edit, so the change is never picked up, even after the delay.
            _reloader.Dispose();
            EditSpeed();
            Assert.False(TickAfter(0.6f));
            Assert.Equal(1f, _speed.Value);
        }
    }
}
