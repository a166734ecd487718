// Stand-in for the game's (RoR2) localisation: token lookup with built-in English strings.
using System;
using System.Collections.Generic;
using System.Text;

namespace RoR2
{
    public partial class Language
    {
        /// <summary>
        /// This stub keeps one English table, whereas the game loads strings for each language from
        /// its language files.
        /// </summary>
        private static readonly Dictionary<string, string> strings = new Dictionary<string, string>
        {
            ["PLAYER_PICKUP"] = "{0} picked up {1}{2}",
            ["PLAYER_CONNECTED"] = "{0} connected.",
            ["PLAYER_DISCONNECTED"] = "{0} disconnected.",
            ["PLAYER_DEATH_QUOTE"] = "{0} was killed by {1}.",
            ["LEMURIAN_BODY_NAME"] = "Lemurian",
            ["RULE_ON"] = "On",
            ["RULE_OFF"] = "Off",
            ["RULE_HEADER_DIFFICULTY"] = "Difficulty",
            ["RULE_HEADER_EXPANSIONS"] = "Expansions",
            ["RULE_HEADER_ARTIFACTS"] = "Artifacts",
            ["RULE_HEADER_KARMA"] = "Karma",
            ["RULE_MISC_STARTING_MONEY"] = "Starting money",
            ["RULE_STARTINGMONEY_15"] = "$15",
            ["RULE_STARTINGMONEY_50"] = "$50",
            ["DIFFICULTY_EASY_NAME"] = "Drizzle",
            ["DIFFICULTY_NORMAL_NAME"] = "Rainstorm",
            ["DIFFICULTY_HARD_NAME"] = "Monsoon",
            ["GAME_OVER"] = "Every survivor has fallen. The run is over.",
            ["TELEPORTER_ACTIVATED"] = "{0} activated the teleporter.",
        };

        public static event Action onCurrentLanguageChanged;

        public static string GetString(string token)
        {
            if (string.IsNullOrEmpty(token)) return token ?? "";
            return strings.TryGetValue(token, out var text) ? text : token;
        }

        public static string GetStringFormatted(string token, params object[] args)
        {
            var format = GetString(token);
            try { return string.Format(format, args); }
            catch (FormatException) { return format; }
        }

        // Adds or replaces a string (used by the content catalogs and the R2API stand-in).
        public static void SetString(string token, string text)
        {
            strings[token] = text;
        }

        public static bool HasString(string token) => token != null && strings.ContainsKey(token);

        // "BleedOnHitVoid" -> "Bleed On Hit Void": display names for built-in content.
        internal static string Spaced(string name)
        {
            var text = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1])) text.Append(' ');
                text.Append(name[i]);
            }
            return text.ToString();
        }
    }
}
