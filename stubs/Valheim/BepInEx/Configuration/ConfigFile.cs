// Stand-in for BepInEx 5's BepInEx.Configuration.ConfigFile: reads and writes the .cfg file ([Section]
// headers sorted, "## description", "# Setting type", "# Default value", "Key = value"), keeps keys
// nobody has bound in the non-public OrphanedEntries, saves on every change when SaveOnConfigSet.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly object m_IoLock = new object();
        private readonly BepInPlugin m_OwnerMetadata;

        public ConfigFile(string configPath, bool saveOnInit)
            : this(configPath, saveOnInit, null)
        {
        }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null)
            {
                throw new ArgumentNullException(nameof(configPath));
            }
            ConfigFilePath = Path.GetFullPath(configPath);
            m_OwnerMetadata = ownerMetadata;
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

        public bool SaveOnConfigSet { get; set; } = true;

        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        // Values read from the file for keys that no Bind has claimed yet.
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description, null));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            return Bind(new ConfigDefinition(section, key), defaultValue, configDescription);
        }

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
            {
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system. Supported types: bool, string, numbers, enums");
            }
            lock (m_IoLock)
            {
                ConfigEntryBase existing;
                if (Entries.TryGetValue(configDefinition, out existing))
                {
                    return (ConfigEntry<T>)existing;
                }
                ConfigEntry<T> entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;
                string homeless;
                if (OrphanedEntries.TryGetValue(configDefinition, out homeless))
                {
                    entry.SetSerializedValue(homeless);
                    OrphanedEntries.Remove(configDefinition);
                }
                if (SaveOnConfigSet)
                {
                    Save();
                }
                return entry;
            }
        }

        /// <summary>
        /// Reading ends here with no event: BepInEx's ConfigFile.Reload raises its ConfigReloaded
        /// event after the file is read, and this stub neither declares nor raises that event.
        /// </summary>
        public void Reload()
        {
            lock (m_IoLock)
            {
                OrphanedEntries.Clear();
                string currentSection = string.Empty;
                foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
                {
                    string line = rawLine.Trim();
                    if (line.StartsWith("#"))
                    {
                        continue;
                    }
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        currentSection = line.Substring(1, line.Length - 2);
                        continue;
                    }
                    string[] split = line.Split(new[] { '=' }, 2);
                    if (split.Length != 2)
                    {
                        continue;
                    }
                    ConfigDefinition definition = new ConfigDefinition(currentSection, split[0].Trim(), true);
                    string value = split[1].Trim();
                    ConfigEntryBase entry;
                    if (Entries.TryGetValue(definition, out entry))
                    {
                        entry.SetSerializedValue(value);
                    }
                    else
                    {
                        OrphanedEntries[definition] = value;
                    }
                }
            }
        }

        public void Save()
        {
            lock (m_IoLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (directory != null)
                {
                    Directory.CreateDirectory(directory);
                }
                var all = Entries.Select(x => new { x.Key, entry = x.Value, value = x.Value.GetSerializedValue() })
                    .Concat(OrphanedEntries.Select(x => new { x.Key, entry = (ConfigEntryBase)null, value = x.Value }))
                    .ToList();
                using (StreamWriter writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
                {
                    if (m_OwnerMetadata != null)
                    {
                        writer.WriteLine("## Settings file was created by plugin " + m_OwnerMetadata.Name + " v" + m_OwnerMetadata.Version);
                        writer.WriteLine("## Plugin GUID: " + m_OwnerMetadata.GUID);
                        writer.WriteLine();
                    }
                    foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine("[" + section.Key + "]");
                        foreach (var item in section)
                        {
                            writer.WriteLine();
                            if (item.entry != null)
                            {
                                item.entry.WriteDescription(writer);
                            }
                            writer.WriteLine(item.Key.Key + " = " + item.value);
                        }
                        writer.WriteLine();
                    }
                }
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntryBase)
        {
            if (SaveOnConfigSet)
            {
                Save();
            }
            EventHandler<SettingChangedEventArgs> handler = SettingChanged;
            if (handler == null)
            {
                return;
            }
            SettingChangedEventArgs args = new SettingChangedEventArgs(changedEntryBase);
            foreach (EventHandler<SettingChangedEventArgs> callback in handler.GetInvocationList())
            {
                try
                {
                    callback(sender, args);
                }
                catch (Exception e)
                {
                    Log.Log(LogLevel.Error, e);
                }
            }
        }
    }
}
