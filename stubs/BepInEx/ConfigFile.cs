// Stand-in for the mod loader's (BepInEx) config file: entries bound by section and key, kept in a .cfg text file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public partial class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly BepInPlugin owner;
        bool reloading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        // Values read from the file that no Bind has taken yet; they are written back on Save.
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>
        /// This stub takes no lock and accepts any T, while BepInEx locks the file and throws
        /// ArgumentException for a type its converter cannot handle.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries.Add(configDefinition, entry);
            if (OrphanedEntries.TryGetValue(configDefinition, out string text))
            {
                OrphanedEntries.Remove(configDefinition);
                entry.SetSerializedValue(text);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        }

        // Drops a bound entry (its line disappears on the next Save); an unbound orphan of that key is dropped too.
        public bool Remove(ConfigDefinition key)
        {
            bool removed = entries.Remove(key) | OrphanedEntries.Remove(key);
            if (removed && SaveOnConfigSet) Save();
            return removed;
        }

        // Reads the file: bound entries take their values, the rest wait as orphans.
        public void Reload()
        {
            // No reload event is raised here, unlike BepInEx, which fires ConfigReloaded once the
            // file has been read.
            reloading = true;
            try
            {
                OrphanedEntries.Clear();
                string section = "";
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int split = line.IndexOf('=');
                    if (split < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                    string value = line.Substring(split + 1).Trim();
                    if (entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[definition] = value;
                }
            }
            finally
            {
                reloading = false;
            }
        }

        // Writes every section in name order: bound entries with their comment lines, then kept orphans.
        public void Save()
        {
            var text = new StringBuilder();
            if (owner != null)
                text.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version)
                    .Append("\n## Plugin GUID: ").Append(owner.GUID).Append("\n\n");
            var sections = entries.Keys.Concat(OrphanedEntries.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n");
                foreach (var entry in entries.Values.Where(e => e.Definition.Section == section).OrderBy(e => e.Definition.Key, StringComparer.Ordinal))
                {
                    text.Append('\n');
                    foreach (string line in entry.Description.Description.Split('\n'))
                        if (line.Trim().Length > 0) text.Append("## ").Append(line.Trim()).Append('\n');
                    text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(ConfigText.Serialize(entry.DefaultValue, entry.SettingType)).Append('\n');
                    if (entry.Description.AcceptableValues != null)
                        text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    else if (entry.SettingType.IsEnum)
                        text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).Append('\n');
                    text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append('\n');
                }
                foreach (var orphan in OrphanedEntries.Where(o => o.Key.Section == section).OrderBy(o => o.Key.Key, StringComparer.Ordinal))
                    text.Append('\n').Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append('\n');
                text.Append('\n');
            }
            string folder = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase changed)
        {
            // Handlers run before the save here, and an exception from one escapes to the setter;
            // BepInEx saves first, then calls each handler and logs any exception it throws.
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(changed));
            if (SaveOnConfigSet && !reloading) Save();
        }
    }

    public partial class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }

        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }
    }
}
