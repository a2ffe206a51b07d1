// Stand-in for BepInEx's config entries and their descriptions (ConfigEntryBase, ConfigEntry<T>,
// ConfigDefinition, ConfigDescription, AcceptableValueBase, AcceptableValueRange<T>).
using System;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        /// <summary>
        /// No check is made on section or key here, unlike BepInEx, which throws on null and on
        /// leading or trailing whitespace or characters such as =, newlines, quotes or brackets.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Key, other.Key) && string.Equals(Section, other.Section);

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Key, Section);
        public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => Equals(a, b);
        public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !Equals(a, b);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be bigger than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) +
            " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            // Null configFile, definition or settingType are accepted here, unlike BepInEx, which
            // throws ArgumentNullException for each.
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = configDescription ?? ConfigDescription.Empty;
            if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("configDescription.AcceptableValues is for a different type than the type of this setting");
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                LogOutput.Core.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: " +
                    e.Message + "; Value: " + value);
            }
        }

        protected T ClampValue<T>(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        internal void WriteDescription(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                sb.Append("## ").Append(Description.Description.Replace("\n", "\n## ")).Append('\n');
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(DefaultValue, SettingType)).Append('\n');
            // For a [Flags] enum this writes only the names, whereas BepInEx adds a line saying
            // several values can be set at once, separated by commas.
            if (Description.AcceptableValues != null)
                sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            else if (SettingType.IsEnum)
                sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;

        /// <summary>Raised when Value changes, before the file is saved.</summary>
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = ClampValue(defaultValue);
        }

        public T Value
        {
            get => _value;
            set
            {
                value = ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                try { SettingChanged?.Invoke(this, EventArgs.Empty); }
                catch (Exception e) { LogOutput.Core.LogError(e); }
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }
}
