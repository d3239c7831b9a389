// Stand-in for BepInEx's config entries, definitions, descriptions and acceptable values (a small working replacement); not the real BepInEx.
using System;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>Section and key of a setting; equal when both are equal.</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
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

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            // A null description becomes an empty string in this stub, whereas BepInEx's
            // ConfigDescription throws ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;

        public ConfigEntryBase ChangedSetting { get; }
    }

    /// <summary>The values a setting accepts; Clamp turns any value into an accepted one.</summary>
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) => ValueType = valueType;

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        /// <summary>The comment line written above the setting in the .cfg file.</summary>
        public abstract string ToDescriptionString();
    }

    /// <summary>A value below MinValue becomes MinValue, one above MaxValue becomes MaxValue.</summary>
    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub accepts any pair, whereas BepInEx throws an ArgumentException when minValue is
        /// not below maxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;

        public override bool IsValid(object value) => Equals(Clamp(value), value);

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T)) +
            " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    /// <summary>A value not in AcceptableValues becomes the first of them.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        /// <summary>
        /// A null or empty list is accepted in this stub, whereas BepInEx throws; with an empty
        /// list, Clamp here gives default(T).
        /// </summary>
        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T)) => AcceptableValues = acceptableValues;

        public T[] AcceptableValues { get; }

        public override object Clamp(object value) => IsValid(value) ? value : AcceptableValues.FirstOrDefault();

        public override bool IsValid(object value) => value is T v && AcceptableValues.Contains(v);

        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(v => TomlTypeConverter.ConvertToString(v, typeof(T))));
    }

    /// <summary>One setting of a ConfigFile, untyped.</summary>
    public abstract class ConfigEntryBase
    {
        /// <summary>
        /// This stub does not check that the acceptable values' ValueType fits settingType, whereas
        /// BepInEx throws an ArgumentException on a mismatch.
        /// </summary>
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Sets the value from its file text; text that does not parse leaves the value as it is.</summary>
        public void SetSerializedValue(string value)
        {
            object parsed;
            try
            {
                parsed = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException || e is InvalidCastException)
            {
                // Unparsable text is dropped silently in this stub, whereas BepInEx logs a warning
                // before ignoring it.
                return;
            }
            BoxedValue = parsed;
        }

        /// <summary>The value passed through the acceptable values, if any.</summary>
        protected object ClampValue(object value) => Description.AcceptableValues == null ? value : Description.AcceptableValues.Clamp(value);

        /// <summary>The comment lines and "Key = value" line of this setting in the .cfg file.</summary>
        internal void Write(StringBuilder sb)
        {
            if (Description.Description.Length > 0)
            {
                foreach (var line in Description.Description.Split('\n'))
                {
                    sb.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                }
            }
            sb.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            sb.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(DefaultValue, SettingType)).Append('\n');
            if (Description.AcceptableValues != null)
            {
                sb.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
            }
            else if (SettingType.IsEnum)
            {
                sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(SettingType))).Append('\n');
            }
            sb.Append(Definition.Key).Append(" = ").Append(GetSerializedValue()).Append('\n');
        }
    }

    /// <summary>One typed setting. Setting Value clamps it; a change raises SettingChanged here and on the file (which saves).</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = (T)ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }
}
