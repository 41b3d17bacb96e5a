// Stand-in for the loader's config file (BepInEx.Configuration): Bind reads <ConfigPath>/<guid>.cfg
// when it holds the key, Save writes every bound entry back, a changed value raises SettingChanged.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description) { Description = description ?? string.Empty; }
        public string Description { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, string description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = new ConfigDescription(description);
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public event EventHandler SettingChanged;

        protected void OnSettingChanged()
        {
            SettingChanged?.Invoke(this, EventArgs.Empty);
            if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
        }

        internal string Serialize() => ToText(BoxedValue);

        internal static string ToText(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal void Deserialize(string text)
        {
            // A value that fails to parse is dropped without any log line in this stub, whereas
            // BepInEx logs a warning naming the setting.
            try
            {
                BoxedValue = SettingType.IsEnum
                    ? Enum.Parse(SettingType, text.Trim(), true)
                    : Convert.ChangeType(text.Trim(), SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                // A value that does not parse keeps the default, as the loader does.
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get { return _value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get { return _value; }
            set { Value = (T)value; }
        }
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _onDisk = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, BepInPlugin owner)
        {
            ConfigFilePath = configPath;
            _owner = owner;
            Reload();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            foreach (ConfigEntryBase existing in _entries)
                if (existing.Definition.Section == section && existing.Definition.Key == key)
                    return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            if (_onDisk.TryGetValue(section + "\n" + key, out string text)) entry.Deserialize(text);
            SaveOnConfigSet = save;
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>
        /// Only the saved text is refreshed, for use by later Bind calls. Entries that are already
        /// bound keep their values, unlike BepInEx, whose Reload also sets each bound entry from
        /// the file.
        /// </summary>
        public void Reload()
        {
            _onDisk.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = string.Empty;
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                _onDisk[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            if (_owner != null)
            {
                sb.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                sb.AppendLine("## Plugin GUID: " + _owner.GUID);
                sb.AppendLine();
            }
            var sections = new List<string>();
            foreach (ConfigEntryBase e in _entries)
                if (!sections.Contains(e.Definition.Section)) sections.Add(e.Definition.Section);
            foreach (string section in sections)
            {
                sb.AppendLine("[" + section + "]");
                sb.AppendLine();
                foreach (ConfigEntryBase e in _entries)
                {
                    if (e.Definition.Section != section) continue;
                    if (e.Description.Description.Length > 0) sb.AppendLine("## " + e.Description.Description);
                    sb.AppendLine("# Setting type: " + e.SettingType.Name);
                    sb.AppendLine("# Default value: " + ConfigEntryBase.ToText(e.DefaultValue));
                    sb.AppendLine(e.Definition.Key + " = " + e.Serialize());
                    sb.AppendLine();
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }
    }
}
