// Stand-in for the mod loader's (BepInEx) config entries: a typed value bound to a section and key.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public abstract partial class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        /// <summary>
        /// No null checks run here; BepInEx throws ArgumentNullException for a null config file or
        /// definition.
        /// </summary>
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? ConfigDescription.Empty;
        }

        public string GetSerializedValue()
        {
            return ConfigText.Serialize(BoxedValue, SettingType);
        }

        // Text that does not parse as the entry's type leaves the value unchanged.
        public void SetSerializedValue(string value)
        {
            // A failed parse is dropped silently in this stub, where BepInEx logs a warning.
            if (ConfigText.TryParse(value, SettingType, out object parsed)) BoxedValue = parsed;
        }

        protected T ClampValue<T>(T value)
        {
            return Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        protected void OnSettingChanged(object sender)
        {
            ConfigFile.OnSettingChanged(this);
        }
    }

    public sealed partial class ConfigEntry<T> : ConfigEntryBase
    {
        T typedValue;

        public event EventHandler SettingChanged;

        public T Value
        {
            get { return typedValue; }
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(typedValue, value)) return;
                typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            typedValue = ClampValue(defaultValue);
        }
    }
}
