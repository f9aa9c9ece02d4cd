// Stand-in for the BepInEx loader's configuration (BepInEx.Configuration): a .cfg file of [Section] / Key = value entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace BepInEx.Configuration
{
    public partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Section and key are taken unchecked in this stub, unlike BepInEx, which throws
        /// ArgumentException for an empty name, for leading or trailing whitespace, and for
        /// characters that would break the file format, such as '=', brackets, quotes or line
        /// breaks.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public abstract partial class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    /// <summary>Values are clamped into [MinValue, MaxValue].</summary>
    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => $"# Acceptable value range: From {TomlTypeConverter.ConvertToString(MinValue, typeof(T))} to {TomlTypeConverter.ConvertToString(MaxValue, typeof(T))}";
    }

    public partial class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    /// <summary>Turns setting values into the text of the file and back (invariant culture).</summary>
    public static partial class TomlTypeConverter
    {
        /// <summary>
        /// This stub writes any type through IFormattable or ToString and reads any type through
        /// Convert.ChangeType, while BepInEx throws InvalidOperationException for a type that has
        /// no registered converter.
        /// </summary>
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType == typeof(string)) return Escape((string)value);
            if (value is IFormattable formattable) return formattable.ToString(null, CultureInfo.InvariantCulture);
            return value?.ToString() ?? "";
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
            return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        }

        private static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t").Replace("\"", "\\\"");

        private static string Unescape(string s)
        {
            var result = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { result.Append(s[i]); continue; }
                char next = s[++i];
                result.Append(next switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => next });
            }
            return result.ToString();
        }
    }

    public abstract partial class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Takes a value read from the file; unreadable text leaves the value as it is.</summary>
        internal void LoadSerializedValue(string text)
        {
            // Only format, cast, overflow and argument exceptions are caught here, and the message
            // goes to the console. BepInEx catches any exception and logs a warning through its
            // own logger, so other exceptions escape in this stub but not in BepInEx.
            try { SetWithoutSave(TomlTypeConverter.ConvertToValue(text.Trim(), SettingType)); }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException)
            {
                Console.WriteLine($"[Config] Could not read value of {Definition} ('{text}'): {e.Message}");
            }
        }

        internal abstract void SetWithoutSave(object value);

        /// <summary>The lines Save writes for this entry, ending with "Key = value".</summary>
        internal void WriteDescription(StringBuilder text)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                text.Append("## ").Append(Description.Description.Replace("\n", "\n## ")).Append('\n');
            text.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            text.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(DefaultValue, SettingType)).Append('\n');
            if (Description.AcceptableValues != null) text.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
        }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            value = (T)ClampValue(defaultValue);
        }

        /// <summary>Setting clamps into the acceptable range and, when SaveOnConfigSet, saves the file.</summary>
        public T Value
        {
            get => value;
            set
            {
                // No SettingChanged event is raised in this stub, unlike BepInEx, which raises it
                // on the entry and on the ConfigFile before saving.
                if (Change(value)) ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        private bool Change(T newValue)
        {
            newValue = (T)ClampValue(newValue);
            if (EqualityComparer<T>.Default.Equals(value, newValue)) return false;
            value = newValue;
            return true;
        }

        internal override void SetWithoutSave(object newValue)
        {
            Change((T)newValue);
        }

        public override string ToString() => $"{Definition} = {GetSerializedValue()}";
    }

    /// <summary>
    /// A .cfg file: "[Section]" headers, "## description" and "# ..." comments, "Key = value"
    /// lines. Values read from the file that no Bind has claimed yet are kept and written back.
    /// </summary>
    public partial class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> orphanedEntries = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin ownerMetadata;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            this.ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description ?? ""));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>Returns the entry, taking its value from the file if the file holds one.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            // Bind accepts any T in this stub, while BepInEx throws ArgumentException when no
            // converter supports the setting type.
            if (entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
            {
                if (existing is ConfigEntry<T> same) return same;
                throw new ArgumentException($"The setting {configDefinition} is already bound with type {existing.SettingType.Name}");
            }
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            entries[configDefinition] = entry;
            if (orphanedEntries.TryGetValue(configDefinition, out string saved))
            {
                entry.LoadSerializedValue(saved);
                orphanedEntries.Remove(configDefinition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Re-reads the file: bound entries take its values, the rest are kept as orphans.</summary>
        public void Reload()
        {
            orphanedEntries.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                int split = line.IndexOf('=');
                if (split < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                string value = line.Substring(split + 1).Trim();
                if (entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.LoadSerializedValue(value);
                else orphanedEntries[definition] = value;
            }
        }

        /// <summary>Writes every bound and orphaned entry, sections in name order.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            var text = new StringBuilder();
            if (ownerMetadata != null)
                text.Append("## Settings file was created by plugin ").Append(ownerMetadata.Name).Append(" v").Append(ownerMetadata.Version)
                    .Append("\n## Plugin GUID: ").Append(ownerMetadata.GUID).Append("\n\n");
            IEnumerable<string> sections = entries.Keys.Select(d => d.Section).Concat(orphanedEntries.Keys.Select(d => d.Section))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                text.Append('[').Append(section).Append("]\n");
                foreach (ConfigEntryBase entry in entries.Values.Where(e => e.Definition.Section == section))
                {
                    text.Append('\n');
                    entry.WriteDescription(text);
                    text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append('\n');
                }
                foreach (KeyValuePair<ConfigDefinition, string> orphan in orphanedEntries.Where(o => o.Key.Section == section))
                    text.Append('\n').Append(orphan.Key.Key).Append(" = ").Append(orphan.Value).Append('\n');
                text.Append('\n');
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) Save();
        }
    }
}
