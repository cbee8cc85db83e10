// Stand-in for BepInEx.Configuration: a real config file ([Section], "Key = value", the description as
// a comment). Bind reads or adds an entry, setting Value raises SettingChanged and saves, Reload re-reads
// the file and raises ConfigReloaded.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// This stub does not check section or key; BepInEx's ConfigDefinition throws on null and
        /// on characters such as '=', '[' or ']' in either.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section + "\n" + Key).GetHashCode();
    }

    /// <summary>
    /// Empty in this stub; BepInEx's SettingChangedEventArgs carries the changed entry as
    /// ChangedSetting.
    /// </summary>
    public sealed class SettingChangedEventArgs : EventArgs
    {
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public string Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; }

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, object defaultValue, string description)
        {
            ConfigFile = file;
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description;
        }

        internal string GetSerializedValue() => ConfigFile.Serialize(BoxedValue);
        /// <summary>Takes the value read from the file, without raising SettingChanged.</summary>
        internal void SetSerializedValue(string text)
        {
            object value;
            // Only a FormatException is swallowed here, and silently. BepInEx catches any parse
            // failure and logs a warning, so an overflowing number in the file throws in this stub
            // but is ignored by BepInEx.
            try { value = ConfigFile.Deserialize(text, DefaultValue.GetType()); }
            catch (FormatException) { return; }
            SetSilently(value);
        }
        internal abstract void SetSilently(object value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                if (Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue => Value;
        internal override void SetSilently(object value) => _value = (T)value;
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        public string ConfigFilePath { get; }

        public event EventHandler<SettingChangedEventArgs> SettingChanged;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) ReadFile();
            else if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, def, defaultValue, description);
            _entries[def] = entry;
            if (_orphans.TryGetValue(def, out var text))
            {
                entry.SetSerializedValue(text);
                _orphans.Remove(def);
            }
            Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key)
        {
            bool removed = _entries.Remove(key) | _orphans.Remove(key);
            if (removed) Save();
            return removed;
        }

        public void Reload()
        {
            ReadFile();
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        public void Save()
        {
            var dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var sections = new SortedDictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var entry in _entries.Values)
            {
                var lines = Section(sections, entry.Definition.Section);
                if (!string.IsNullOrEmpty(entry.Description))
                    foreach (var line in entry.Description.Split('\n'))
                        lines.Add("## " + line.TrimEnd('\r'));
                lines.Add("# Default value: " + Serialize(entry.DefaultValue));
                lines.Add(entry.Definition.Key + " = " + entry.GetSerializedValue());
                lines.Add("");
            }
            foreach (var orphan in _orphans)
            {
                var lines = Section(sections, orphan.Key.Section);
                lines.Add(orphan.Key.Key + " = " + orphan.Value);
                lines.Add("");
            }
            var sb = new StringBuilder();
            foreach (var s in sections)
            {
                sb.Append('[').Append(s.Key).Append("]\n\n");
                foreach (var line in s.Value) sb.Append(line).Append('\n');
            }
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        private static List<string> Section(SortedDictionary<string, List<string>> sections, string name)
        {
            if (!sections.TryGetValue(name, out var lines)) sections[name] = lines = new List<string>();
            return lines;
        }

        private void ReadFile()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                var text = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(def, out var entry)) entry.SetSerializedValue(text);
                else _orphans[def] = text;
            }
        }

        internal void OnSettingChanged()
        {
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs());
        }

        internal static string Serialize(object value) =>
            value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "";

        /// <summary>
        /// Handles only strings, bools, enums and types that Convert.ChangeType knows; BepInEx's
        /// TomlTypeConverter also reads types such as Vector3, Color and KeyboardShortcut.
        /// </summary>
        internal static object Deserialize(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
