// Stand-in for the options mod's (RiskOfOptions) option types: a row of a mod's settings page wrapping a config entry or a button.
using System;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using UnityEngine;
using UnityEngine.Events;

namespace RiskOfOptions.Options
{
    public abstract partial class BaseOption
    {
        protected readonly BaseOptionConfig config;

        public string ModGuid { get; internal set; }
        public string ModName { get; internal set; }
        public string Name { get; protected set; }
        public string Category { get; protected set; }
        public string Description { get; protected set; }
        public string Identifier { get { return (ModGuid + "." + Category + "." + Name + "." + GetType().Name).Replace(" ", "_").ToUpperInvariant(); } }
        // host control: the config entry the option edits (null for a button).
        public ConfigEntryBase Entry { get; }

        protected BaseOption(string name, string category, string description)
        {
            Name = name;
            Category = category;
            Description = description;
        }

        // Name, category and description come from the entry unless the config overrides them.
        protected BaseOption(ConfigEntryBase entry, BaseOptionConfig config)
        {
            Entry = entry;
            this.config = config;
            Name = string.IsNullOrEmpty(config?.name) ? entry.Definition.Key : config.name;
            Category = string.IsNullOrEmpty(config?.category) ? entry.Definition.Section : config.category;
            Description = string.IsNullOrEmpty(config?.description) ? entry.Description.Description : config.description;
        }

        public string GetNameToken()
        {
            return Identifier + ".NAME";
        }

        // The settings page's row for this option, placed under parent.
        public virtual GameObject CreateOptionGameObject(GameObject prefab, Transform parent)
        {
            var row = new GameObject(Name);
            row.transform.SetParent(parent, false);
            return row;
        }

        // host control: greyed out when the config's checkIfDisabled says so.
        public bool Disabled { get { return config?.checkIfDisabled != null && config.checkIfDisabled(); } }

        // host control: the entry's value as its config-file text ("" for a button).
        public string Value { get { return Entry == null ? "" : Entry.GetSerializedValue(); } }

        // host control: sets the value from text as the page's control would; false if greyed out, a button or unparsable.
        public bool SetValue(string text)
        {
            if (Entry == null || Disabled || !ConfigText.TryParse(text, Entry.SettingType, out object parsed)) return false;
            Entry.BoxedValue = Adjust(parsed);
            return true;
        }

        protected virtual object Adjust(object value)
        {
            return value;
        }
    }

    public partial class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry) : this(configEntry, new CheckBoxConfig()) { }
        public CheckBoxOption(ConfigEntry<bool> configEntry, CheckBoxConfig config) : base(configEntry, config) { }
    }

    public partial class ChoiceOption : BaseOption
    {
        public ChoiceOption(ConfigEntryBase configEntry) : this(configEntry, new ChoiceConfig()) { }
        public ChoiceOption(ConfigEntryBase configEntry, ChoiceConfig config) : base(configEntry, config) { }
    }

    public partial class KeyBindOption : BaseOption
    {
        public KeyBindOption(ConfigEntry<KeyboardShortcut> configEntry) : base(configEntry, new BaseOptionConfig()) { }
    }

    // The slider keeps the value within its min and max.
    public partial class IntSliderOption : BaseOption
    {
        public IntSliderOption(ConfigEntry<int> configEntry, IntSliderConfig config) : base(configEntry, config) { }

        protected override object Adjust(object value)
        {
            var slider = (IntSliderConfig)config;
            return Math.Clamp((int)value, slider.min, slider.max);
        }
    }

    // The slider keeps the value within its min and max, on a step of increment from min.
    public partial class StepSliderOption : BaseOption
    {
        public StepSliderOption(ConfigEntry<float> configEntry, StepSliderConfig config) : base(configEntry, config) { }

        protected override object Adjust(object value)
        {
            var slider = (StepSliderConfig)config;
            float stepped = slider.increment > 0f ? slider.min + MathF.Round(((float)value - slider.min) / slider.increment) * slider.increment : (float)value;
            return Math.Clamp((float)Math.Round(stepped, 4), slider.min, slider.max);
        }
    }

    public partial class GenericButtonOption : BaseOption
    {
        readonly UnityAction onButtonPressed;

        // host control: the text on the option's button.
        public string ButtonText { get; }

        public GenericButtonOption(string name, string category, string description, string buttonText, UnityAction onButtonPressed)
            : base(name, category, description)
        {
            ButtonText = buttonText;
            this.onButtonPressed = onButtonPressed;
        }

        // host control: clicks the option's button.
        public void Press()
        {
            onButtonPressed?.Invoke();
        }
    }
}
