// Stand-in for the options mod's (RiskOfOptions) option configs: overrides and the greyed-out check.
namespace RiskOfOptions.OptionConfigs
{
    public partial class BaseOptionConfig
    {
        public delegate bool IsDisabledDelegate();

        public string name = "";
        public string description = "";
        public string category = "";
        public IsDisabledDelegate checkIfDisabled;
    }

    public partial class CheckBoxConfig : BaseOptionConfig
    {
    }

    public partial class ChoiceConfig : BaseOptionConfig
    {
    }

    public partial class IntSliderConfig : BaseOptionConfig
    {
        public int min = 0;
        public int max = 100;
        public string formatString = "{0}";
    }

    public partial class StepSliderConfig : BaseOptionConfig
    {
        public float min = 0f;
        public float max = 100f;
        public float increment = 1f;
    }
}
