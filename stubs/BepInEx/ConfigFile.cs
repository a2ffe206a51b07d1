// Stand-in for BepInEx's ConfigFile: a .cfg file of [Section] / Key = value lines, read when made,
// written on Bind of a new setting, on a change of a value and on Save, in BepInEx's format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        internal static string ConfigDir => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");

        static ConfigFile _core;

        /// <summary>BepInEx's own settings, BepInEx/config/BepInEx.cfg.</summary>
        internal static ConfigFile CoreConfig => _core ??= new ConfigFile(Path.Combine(ConfigDir, "BepInEx.cfg"), true);

        readonly BepInPlugin _owner;

        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        /// <summary>Lines read from the file that no Bind has claimed; written back on save.</summary>
        Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        // The comment lines above each orphan in the file, written back with it, so that a file
        // saved again before all its settings are bound comes out the same.
        readonly Dictionary<ConfigDefinition, List<string>> _orphanComments = new Dictionary<ConfigDefinition, List<string>>();

        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            _owner = ownerMetadata;
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ConfigEntryBase this[ConfigDefinition key] => Entries[key];
        public bool ContainsKey(ConfigDefinition key) => Entries.ContainsKey(key);

        public void Reload()
        {
            OrphanedEntries.Clear();
            _orphanComments.Clear();
            string section = string.Empty;
            var comments = new List<string>();
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("#")) { comments.Add(line); continue; }
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    comments = new List<string>();
                    continue;
                }
                string[] split = line.Split(new[] { '=' }, 2);
                if (split.Length != 2) { comments = new List<string>(); continue; }
                var def = new ConfigDefinition(section, split[0].Trim());
                string value = split[1].Trim();
                if (Entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(value);
                else
                {
                    OrphanedEntries[def] = value;
                    // Unlike BepInEx, which drops comment lines on reading and writes orphans back
                    // bare, the comments above each unclaimed line are kept for Save.
                    _orphanComments[def] = comments;
                }
                comments = new List<string>();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            if (Entries.TryGetValue(configDefinition, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            Entries[configDefinition] = entry;
            // A line for this key read from the file gives its value; it is no orphan any more.
            if (OrphanedEntries.TryGetValue(configDefinition, out string homeless))
            {
                OrphanedEntries.Remove(configDefinition);
                entry.SetSerializedValue(homeless);
            }
            // Bind saves here every time, whereas BepInEx saves on Bind only while
            // ConfigFile.SaveOnConfigSet is true.
            Save();
            return entry;
        }

        /// <summary>Writes the file, only when its text would change.</summary>
        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
            {
                sb.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).Append('\n');
                sb.Append("## Plugin GUID: ").Append(_owner.GUID).Append('\n');
                sb.Append('\n');
            }
            var all = Entries.Select(e => (def: e.Key, entry: e.Value, value: e.Value.GetSerializedValue()))
                .Concat(OrphanedEntries.Select(o => (def: o.Key, entry: (ConfigEntryBase)null, value: o.Value)));
            foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section.Key).Append("]\n");
                foreach (var x in section)
                {
                    sb.Append('\n');
                    if (x.entry != null) x.entry.WriteDescription(sb);
                    else if (_orphanComments.TryGetValue(x.def, out var comments))
                        foreach (string c in comments) sb.Append(c).Append('\n');
                    sb.Append(x.def.Key).Append(" = ").Append(x.value).Append('\n');
                }
                sb.Append('\n');
            }
            string text = sb.ToString();
            // BepInEx writes the file on every Save, with the platform's line ending; here an
            // unchanged text skips the write, and lines always end in '\n'.
            if (File.Exists(ConfigFilePath) && File.ReadAllText(ConfigFilePath) == text) return;
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text, new UTF8Encoding(false));
        }

        internal void OnSettingChanged()
        {
            // Every change of a value saves here; BepInEx has a SaveOnConfigSet switch, true by
            // default, that can turn this off.
            Save();
        }
    }
}
