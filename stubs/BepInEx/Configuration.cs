// Plain stand-in of BepInEx for building and running TortaVel here, not its code.
// Config files: a plain INI with a commented description above each "Key = Value" line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// No checks happen here. BepInEx's ConfigDefinition throws on a null section or key, and
        /// on characters such as '=', '[', ']' or a line break. This stub accepts all of them.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section ?? "").GetHashCode() * 31 + (Key ?? "").GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }

        /// <summary>
        /// The tags argument is ignored here. BepInEx keeps the tags on the description in a Tags
        /// property, which this stub does not have.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be bigger than minValue!");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString()
        {
            return "# Acceptable value range: From " + ConfigText.ToText(MinValue) + " to " + ConfigText.ToText(MaxValue);
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
        }

        public string GetSerializedValue() => ConfigText.ToText(BoxedValue);

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = ConfigText.FromText(value, SettingType);
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " + ex.Message + "; Value: " + value);
            }
        }

        protected T ClampValue<T>(T value)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        /// <summary>The commented lines written above the value.</summary>
        internal void WriteDescription(StringBuilder writer)
        {
            if (!string.IsNullOrEmpty(Description.Description)) writer.AppendLine("## " + Description.Description.Replace("\n", "\n## "));
            writer.AppendLine("# Setting type: " + SettingType.Name);
            writer.AppendLine("# Default value: " + ConfigText.ToText(DefaultValue));
            if (Description.AcceptableValues != null) writer.AppendLine(Description.AcceptableValues.ToDescriptionString());
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        /// <summary>Raised after the value changed (and the file was saved).</summary>
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = ClampValue(defaultValue);
        }

        public T Value
        {
            get => _typedValue;
            set
            {
                value = ClampValue(value);
                if (Equals(_typedValue, value)) return;
                _typedValue = value;
                ConfigFile.OnSettingChanged();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    /// <summary>A plugin's settings, kept in one .cfg file.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Values read from the file whose settings are not bound yet.</summary>
        private readonly Dictionary<ConfigDefinition, string> m_orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin m_owner;
        private bool m_reloading;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            m_owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>
        /// The setting under section / key: a value already in the file wins over the default.
        /// Binding the same setting again returns the same entry. Every bind saves the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            if (m_entries.TryGetValue(definition, out ConfigEntryBase existing))
            {
                if (existing is ConfigEntry<T> same) return same;
                throw new InvalidOperationException("The setting " + definition + " is already bound with type " + existing.SettingType.Name + ".");
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            m_entries[definition] = entry;
            if (m_orphans.TryGetValue(definition, out string text))
            {
                m_orphans.Remove(definition);
                bool saving = SaveOnConfigSet;
                SaveOnConfigSet = false;
                entry.SetSerializedValue(text);
                SaveOnConfigSet = saving;
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Reads the file again; bound settings take its values (raising SettingChanged).</summary>
        public void Reload()
        {
            Dictionary<ConfigDefinition, string> values = new Dictionary<ConfigDefinition, string>();
            string section = "";
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int split = line.IndexOf('=');
                if (split < 0) continue;
                values[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
            m_reloading = true;
            try
            {
                m_orphans.Clear();
                foreach (KeyValuePair<ConfigDefinition, string> pair in values)
                {
                    if (m_entries.TryGetValue(pair.Key, out ConfigEntryBase entry)) entry.SetSerializedValue(pair.Value);
                    else m_orphans[pair.Key] = pair.Value;
                }
            }
            finally
            {
                m_reloading = false;
            }
        }

        /// <summary>Writes every setting (and the values of settings not bound yet), sections in name order.</summary>
        public void Save()
        {
            StringBuilder writer = new StringBuilder();
            if (m_owner != null)
            {
                writer.AppendLine("## Settings file was created by plugin " + m_owner.Name + " v" + m_owner.Version);
                writer.AppendLine("## Plugin GUID: " + m_owner.GUID);
                writer.AppendLine();
            }
            var lines = m_entries.Select(pair => new { pair.Key, Entry = pair.Value, Text = pair.Value.GetSerializedValue() })
                .Concat(m_orphans.Select(pair => new { pair.Key, Entry = (ConfigEntryBase)null, Text = pair.Value }));
            foreach (var section in lines.GroupBy(x => x.Key.Section).OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                writer.AppendLine("[" + section.Key + "]");
                foreach (var line in section)
                {
                    writer.AppendLine();
                    if (line.Entry != null) line.Entry.WriteDescription(writer);
                    writer.AppendLine(line.Key.Key + " = " + line.Text);
                }
                writer.AppendLine();
            }
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(ConfigFilePath, writer.ToString());
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet && !m_reloading) Save();
        }
    }

    /// <summary>Values as text in the file: invariant culture, bools as true / false.</summary>
    internal static class ConfigText
    {
        internal static string ToText(object value)
        {
            switch (value)
            {
                case null: return "";
                case bool b: return b ? "true" : "false";
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
                case IFormattable formattable: return formattable.ToString(null, CultureInfo.InvariantCulture);
                default: return value.ToString();
            }
        }

        internal static object FromText(string text, Type type)
        {
            if (type == typeof(string))
            {
                StringBuilder result = new StringBuilder();
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    if (c == '\\' && i + 1 < text.Length)
                    {
                        char next = text[++i];
                        result.Append(next == 'n' ? '\n' : next == 'r' ? '\r' : next == 't' ? '\t' : next);
                    }
                    else result.Append(c);
                }
                return result.ToString();
            }
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            // Any other type goes through Convert.ChangeType in this stub. Values such as Vector3
            // or Color, which BepInEx's TOML converter can read, throw here instead, and
            // SetSerializedValue then logs them and skips them.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
