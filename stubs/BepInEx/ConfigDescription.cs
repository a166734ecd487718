// Stand-in for the mod loader's (BepInEx) config definition, description and acceptable-value checks.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    public partial class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            // Null section or key becomes empty here; BepInEx throws ArgumentNullException.
            Section = section ?? "";
            Key = key ?? "";
        }

        public bool Equals(ConfigDefinition other)
        {
            return other is not null && Section == other.Section && Key == other.Key;
        }

        public override bool Equals(object obj) { return Equals(obj as ConfigDefinition); }
        public override int GetHashCode() { return HashCode.Combine(Section, Key); }
        public override string ToString() { return Section + "." + Key; }
    }

    public partial class ConfigDescription
    {
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }
    }

    public abstract partial class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    // Values outside MinValue..MaxValue are clamped to the nearer bound.
    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Equal bounds are accepted here; BepInEx requires MinValue strictly below MaxValue.
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue.");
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
            return string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
        }
    }
}
