using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using UnityEngine;

namespace FenriRo.Common
{
    /// <summary>
    /// Picks up manual edits to the BepInEx config file while the game runs -
    /// a filewatcher on the .cfg, polled from Update().
    /// <para>
    /// On any change the whole file is reloaded with
    /// <see cref="ConfigFile.Reload"/>, and every setting whose value changed
    /// is logged through <c>SettingChanged</c>.
    /// </para>
    /// </summary>
    public sealed class ConfigReloader : System.IDisposable
    {
        private readonly ConfigFile _config;
        private readonly ModContext _ctx;
        private System.IO.FileSystemWatcher _watcher;
        private volatile bool _changed;
        private float _reloadAt;
        private int _retries;

        /// <summary>
        /// Watches <paramref name="config"/>'s file. A watcher that can't be
        /// started (invalid path, folder missing) leaves the reloader harmless:
        /// <see cref="Tick"/> never finds anything.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConfigReloader(ConfigFile config)
        {
            _ctx = ModContexts.For(Assembly.GetCallingAssembly());
            _config = config;
            // This handler also fires for values changed by Reload, so each value an edit changes
            // appears once in the log.
            _config.SettingChanged += (s, e) =>
            {
                var def = e?.ChangedSetting;
                if (def == null) return;
                ModLog.Info(_ctx, "Config: [" + def.Definition.Section + "] " + def.Definition.Key +
                    " = " + def.BoxedValue + " (applied live)");
            };
            try
            {
                var path = config.ConfigFilePath;
                _watcher = new System.IO.FileSystemWatcher(
                    Path.GetDirectoryName(path), Path.GetFileName(path))
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
                };
                // The watcher raises events on a pool thread, so it only sets the volatile flag;
                // the reload itself runs on the thread that calls Tick.
                _watcher.Changed += (s, e) => { _changed = true; };
                _watcher.Created += (s, e) => { _changed = true; };   // write-rename-save pattern
                _watcher.Renamed += (s, e) => { _changed = true; };   // same saver's final step
                _watcher.EnableRaisingEvents = true;
                ModLog.Verbose(_ctx, "ConfigReloader: watching " + path);
            }
            catch (System.ArgumentException ex)
            {
                ModLog.Warn(_ctx, "Config file watcher not started (bad path; edits to the .cfg need a restart): " + ex.Message);
            }
            catch (IOException ex)
            {
                ModLog.Warn(_ctx, "Config file watcher not started (edits to the .cfg need a restart): " + ex.Message);
            }
        }

        /// <summary>True while the file watcher runs.</summary>
        public bool Watching { get { return _watcher != null && _watcher.EnableRaisingEvents; } }

        /// <summary>
        /// Polls for a finished edit (quiet for 0.5s) and reloads the whole
        /// file once. Returns true when it reloaded, so the mod can re-apply
        /// anything it derives from the settings. Call once per tick of a
        /// running MonoBehaviour; tolerates the file not being there (yet).
        /// </summary>
        public bool Tick()
        {
            if (_changed)
            {
                _changed = false;
                // Each new change pushes the reload back, so a burst of saves leads to one reload
                // 0.5s after the last one.
                _reloadAt = Time.realtimeSinceStartup + 0.5f; // let the edit finish
                _retries = 0;
            }
            // A _reloadAt of zero means no reload is pending.
            if (_reloadAt <= 0f || Time.realtimeSinceStartup < _reloadAt) return false;
            _reloadAt = 0f;
            try
            {
                if (!System.IO.File.Exists(_config.ConfigFilePath))
                {
                    ModLog.Verbose(_ctx, "ConfigReloader: the file is gone, nothing reloaded");
                    return false;
                }
                _config.Reload();
                ModLog.Info(_ctx, "Config file changed on disk - reloaded.");
                return true;
            }
            catch (IOException ex)
            {
                // Editor still holds the file - try again a moment later
                if (++_retries <= 3) { _reloadAt = Time.realtimeSinceStartup + 1f; ModLog.Verbose(_ctx, "ConfigReloader: file locked, retry " + _retries + ": " + ex.Message); }
                else ModLog.Warn(_ctx, "Config reload failed: " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Stops watching. Safe to call more than once and when construction
        /// already failed.
        /// </summary>
        public void Dispose()
        {
            // A null watcher covers both a second Dispose and a constructor that never started the
            // watcher.
            if (_watcher == null) return;
            _watcher.EnableRaisingEvents = false;
            _watcher.Dispose();
            _watcher = null;
            ModLog.Verbose(_ctx, "ConfigReloader: stopped");
        }
    }
}
