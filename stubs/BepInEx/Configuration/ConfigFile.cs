// Stand-in for BepInEx's ConfigFile (a small working replacement); not the real BepInEx.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A .cfg file: "[Section]" headers, each setting's "## description" and "# ..." comments,
    /// then "Key = value". Values in the file that no Bind has claimed yet stay in
    /// OrphanedEntries and are written back on Save.
    /// </summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>True while a value from the file is applied: such a change is not saved.</summary>
        private bool _loading;

        /// <summary>Reads the file when it exists; otherwise writes it when saveOnInit.</summary>
        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }
        /// <summary>Whether a changed value saves the file at once.</summary>
        public bool SaveOnConfigSet { get; set; } = true;
        /// <summary>Values read from the file for settings not bound (yet).</summary>
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        /// <summary>The bound settings, in the order they were bound.</summary>
        public ICollection<ConfigDefinition> Keys => _entries.Keys;
        public ICollection<ConfigEntryBase> Values => _entries.Values;
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);

        /// <summary>Raised for every setting of this file whose value changed.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>
        /// The setting at section/key; a second Bind returns the first one's entry. A value for it
        /// in the file is applied (through the acceptable values); a value that does not parse
        /// leaves the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var existing))
            {
                return (ConfigEntry<T>)existing;
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (OrphanedEntries.Remove(definition, out var text))
            {
                Load(entry, text);
            }
            if (SaveOnConfigSet)
            {
                Save();
            }
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue(new ConfigDefinition(section, key), out var found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        /// <summary>Reads the file again: bound settings take its values (raising SettingChanged when they change), the rest become OrphanedEntries.</summary>
        public void Reload()
        {
            var lines = File.ReadAllLines(ConfigFilePath);
            OrphanedEntries.Clear();
            var section = "";
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                var eq = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    section = line[1..^1].Trim();
                }
                else if (!line.StartsWith('#') && eq > 0)
                {
                    var definition = new ConfigDefinition(section, line[..eq].Trim());
                    var value = line[(eq + 1)..].Trim();
                    if (_entries.TryGetValue(definition, out var entry))
                    {
                        Load(entry, value);
                    }
                    else
                    {
                        OrphanedEntries[definition] = value;
                    }
                }
            }
        }

        /// <summary>Writes every setting with its comments, and the orphaned values, section by section.</summary>
        public void Save()
        {
            var sb = new StringBuilder();
            foreach (var section in _entries.Keys.Concat(OrphanedEntries.Keys).Select(d => d.Section).Distinct())
            {
                sb.Append('[').Append(section).Append("]\n");
                foreach (var entry in _entries.Values.Where(e => e.Definition.Section == section))
                {
                    sb.Append('\n');
                    entry.Write(sb);
                }
                foreach (var orphan in OrphanedEntries.Where(o => o.Key.Section == section))
                {
                    sb.Append('\n').Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append('\n');
                }
                sb.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private void Load(ConfigEntryBase entry, string text)
        {
            _loading = true;
            try
            {
                entry.SetSerializedValue(text);
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>Called by an entry whose value changed: saves (unless the value came from the file) and raises SettingChanged.</summary>
        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet && !_loading)
            {
                Save();
            }
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }
    }
}
