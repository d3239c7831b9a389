/*
 * Pairs a FileSystemWatcher with a per-frame poll. Watcher events, which may arrive on other
 * threads, only set a volatile flag. Tick runs on the game's frame loop: it turns that flag into a
 * deadline, reloads the ConfigFile once the deadline passes, and reports the reload to its caller.
 * A SettingChanged handler attached in the constructor logs each changed entry it is told about.
 * Dispose stops the watcher; without a watcher, Tick simply finds nothing to do.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using FenriRo.Core;
using UnityEngine;

namespace FenriRo.Common
{
    // Makes a config/*.cfg value typed by hand take effect without a game restart.
    //
    // A file watcher marks the file as changed; Tick reloads it half a second later, retrying up
    // to three times while the file is locked. Every changed setting is logged as applied live.
    public sealed class ConfigReloader : IDisposable
    {
        private readonly BepInEx.Configuration.ConfigFile _config;
        private readonly ModContext _ctx;
        /// <summary>
        /// Set from watcher callbacks and cleared by Tick, hence volatile; several events before
        /// the next Tick collapse into one reload.
        /// </summary>
        private volatile bool _changed;
        /// <summary>
        /// Zero or less means no reload is pending; otherwise it is the realtimeSinceStartup value
        /// at which Tick reloads.
        /// </summary>
        private float _reloadAt;
        /// <summary>
        /// Counts failed reloads since the last file change; a new change resets it to zero.
        /// </summary>
        private int _retries;
        private FileSystemWatcher _watcher;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConfigReloader(BepInEx.Configuration.ConfigFile config)
        {
            _ctx = ModContexts.For(Assembly.GetCallingAssembly());
            _config = config;
            _config.SettingChanged += (s, e) =>
            {
                var ce = e?.ChangedSetting;
                // An event without a changed setting is ignored, so nothing is logged as applied.
                if (ReferenceEquals(ce, null))
                {
                    if (CoreLog.On)
                    {
                        ModLog.Verbose("ConfigReloader.ConfigReloader: returns (line 112)");
                    }

                    return;
                }

                ModLog.Info(_ctx, $"Config: [{ce.Definition.Section}] {ce.Definition.Key} = {ce.BoxedValue} (applied live)");
            };

            try
            {
                var path = config.ConfigFilePath;
                // Watches only this file name inside the config's directory. A directory that does
                // not exist throws here, leaving _watcher null, so Watching reports false.
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path))
                {
                    NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size
                };
                _watcher.Changed += (s, e) => _changed = true;
                // Created and Renamed count too, so a save that replaces the file instead of
                // writing into it still triggers a reload.
                _watcher.Created += (s, e) => _changed = true;
                _watcher.Renamed += (s, e) => _changed = true;
                _watcher.EnableRaisingEvents = true;
                ModLog.Verbose(_ctx, "ConfigReloader: watching " + path);
            }
            catch (ArgumentException ex)
            {
                ModLog.Warn(_ctx, "Config file watcher not started (bad path; edits to the .cfg need a restart): " + ex.Message);
            }
            catch (IOException ex)
            {
                ModLog.Warn(_ctx, "Config file watcher not started (edits to the .cfg need a restart): " + ex.Message);
            }
        }

        public bool Watching => _watcher != null && _watcher.EnableRaisingEvents;

        public void Dispose()
        {
            if (_watcher == null)
            {
                if (CoreLog.Due("ConfigReloader.Dispose:157", 2))
                {
                    ModLog.Every("ConfigReloader.Dispose:157", 2, "ConfigReloader.Dispose: returns (line 157)");
                }

                return;
            }

            // New callbacks are stopped before the watcher is released; clearing the field makes a
            // second Dispose take the early return.
            _watcher.EnableRaisingEvents = false;
            _watcher.Dispose();
            _watcher = null;
            ModLog.Verbose(_ctx, "ConfigReloader: stopped");
        }

        // Call once per frame. Returns true on the frame a reload happened, so the caller knows
        // to re-apply the values whose work should repeat.
        public bool Tick()
        {
            if (_changed)
            {
                _changed = false;
                // Each change seen pushes the deadline to half a second from now, so a burst of
                // writes produces one reload after Tick stops seeing new events.
                _reloadAt = Time.realtimeSinceStartup + 0.5f;
                _retries = 0;
            }

            if (_reloadAt <= 0f || Time.realtimeSinceStartup < _reloadAt)
            {
                if (CoreLog.Due("ConfigReloader.Tick:138", 2))
                {
                    ModLog.Every("ConfigReloader.Tick:138", 2, "ConfigReloader.Tick: returns false (line 138)");
                }

                return false;
            }

            // Cleared before trying, so a failed reload is not repeated every frame; only the
            // retry path below schedules another attempt.
            _reloadAt = 0f;
            try
            {
                if (!File.Exists(_config.ConfigFilePath))
                {
                    ModLog.Verbose(_ctx, "ConfigReloader: the file is gone, nothing reloaded");
                    // A missing file is not retried; the next watcher event starts over.
                    return false;
                }

                _config.Reload();
                ModLog.Info(_ctx, "Config file changed on disk - reloaded.");
                return true;
            }
            catch (IOException ex)
            {
                // Example: the reload at +0.5 s throws, giving retry 1, due one second later. Two
                // more failures give retries 2 and 3. The fourth failure logs a warning and leaves
                // nothing pending until the file changes again.
                if (++_retries <= 3)
                {
                    _reloadAt = Time.realtimeSinceStartup + 1f;
                    ModLog.Verbose(_ctx, $"ConfigReloader: file locked, retry {_retries}: {ex.Message}");
                }
                else
                {
                    ModLog.Warn(_ctx, "Config reload failed: " + ex.Message);
                }

                return false;
            }
        }
    }
}
