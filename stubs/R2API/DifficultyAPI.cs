// Stand-in for R2API's difficulty and language modules: new difficulties in the game's catalog, new localised strings.
using RoR2;

namespace R2API
{
    public static partial class DifficultyAPI
    {
        // Adds the difficulty to the game's DifficultyCatalog (and the lobby's difficulty choices).
        public static DifficultyIndex AddDifficulty(DifficultyDef difficultyDef)
        {
            return DifficultyCatalog.AddDifficulty(difficultyDef);
        }
    }

    public static partial class LanguageAPI
    {
        // Language.GetString(key) returns value from now on.
        public static void Add(string key, string value)
        {
            Language.SetString(key, value);
        }
    }
}
