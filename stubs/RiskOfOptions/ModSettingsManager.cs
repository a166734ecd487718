// Stand-in for the options mod's (RiskOfOptions) registry: each mod's options kept in the order they were added.
using System.Collections.Generic;
using RiskOfOptions.Options;

namespace RiskOfOptions
{
    public static partial class ModSettingsManager
    {
        static readonly Dictionary<string, List<BaseOption>> options = new Dictionary<string, List<BaseOption>>();

        static ModSettingsManager()
        {
            UnityEngine.EngineLoop.onReset += Reset;
        }

        public static void AddOption(BaseOption option, string modGuid, string modName)
        {
            option.ModGuid = modGuid;
            option.ModName = modName;
            if (!options.TryGetValue(modGuid, out List<BaseOption> list)) options.Add(modGuid, list = new List<BaseOption>());
            list.Add(option);
        }

        // The description shows only in the options menu, which nothing in the stand-in reads.
        public static void SetModDescription(string description, string modGuid, string modName)
        {
        }

        // host control: the mod's options in the order they were added (empty when the mod added none).
        public static IReadOnlyList<BaseOption> OptionsOf(string modGuid)
        {
            return options.TryGetValue(modGuid, out List<BaseOption> list) ? list : new List<BaseOption>();
        }

        // host control: forgets every mod's options, as a fresh game start would (also on EngineLoop.Reset).
        public static void Reset()
        {
            options.Clear();
        }
    }
}
