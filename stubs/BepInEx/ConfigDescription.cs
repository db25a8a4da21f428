// Stand-in for BepInEx.Configuration's setting metadata: ConfigDefinition, ConfigDescription, acceptable values, change event args.
using System;
using System.Linq;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        private static readonly char[] ForbiddenInKey = { '=', '\n', '\r', '\t', '[', ']' };
        private static readonly char[] ForbiddenInSection = { '\n', '\r', '\t', '[', ']' };

        public ConfigDefinition(string section, string key)
        {
            Check(section, ForbiddenInSection, nameof(section));
            Check(key, ForbiddenInKey, nameof(key));
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;

        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);

        public override int GetHashCode() => HashCode.Combine(Section, Key);

        public override string ToString() => Section + "." + Key;

        private static void Check(string text, char[] forbidden, string name)
        {
            // A null section or key gives ArgumentException here, where BepInEx's ConfigDefinition
            // throws ArgumentNullException.
            if (string.IsNullOrWhiteSpace(text) || text.Trim() != text || text.StartsWith('#') || text.IndexOfAny(forbidden) >= 0)
            {
                throw new ArgumentException($"\"{text}\" can't be used as a setting {name}.", name);
            }
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");

        public string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }

        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }

        public abstract object Clamp(object value);

        public abstract bool IsValid(object value);

        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Equal minimum and maximum pass this check in the stub, while BepInEx's
            // AcceptableValueRange throws unless the minimum is strictly lower than the maximum.
            if (maxValue.CompareTo(minValue) < 0)
            {
                throw new ArgumentException("The maximum is below the minimum.", nameof(maxValue));
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }

        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() =>
            $"# Acceptable value range: From {TomlTypeConverter.ConvertToString(MinValue, typeof(T))} to {TomlTypeConverter.ConvertToString(MaxValue, typeof(T))}";
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }
}
