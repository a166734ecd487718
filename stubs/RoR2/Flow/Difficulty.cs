// Stand-in for the game's (RoR2) difficulties: index, definition and catalog (R2API adds more).
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public enum DifficultyIndex
    {
        Invalid = -1,
        Easy,
        Normal,
        Hard,
        /// <summary>
        /// Count is 3 here; the game's enum also lists the Eclipse levels between Hard and Count.
        /// </summary>
        Count
    }

    public partial class DifficultyDef
    {
        public readonly float scalingValue;
        public readonly string nameToken, descriptionToken, serverTag;
        public readonly Color color;
        public readonly bool countsAsHardMode;

        /// <summary>
        /// iconPath is ignored here, while the game's DifficultyDef keeps it to load the
        /// difficulty's icon.
        /// </summary>
        public DifficultyDef(float scalingValue, string nameToken, string iconPath, string descriptionToken, Color color, string serverTag, bool countsAsHardMode)
        {
            this.scalingValue = scalingValue;
            this.nameToken = nameToken;
            this.descriptionToken = descriptionToken;
            this.color = color;
            this.serverTag = serverTag;
            this.countsAsHardMode = countsAsHardMode;
        }
    }

    public static partial class DifficultyCatalog
    {
        private static readonly List<DifficultyDef> defs = new List<DifficultyDef>
        {
            new DifficultyDef(1f, "DIFFICULTY_EASY_NAME", null, "DIFFICULTY_EASY_DESCRIPTION", new Color(0.6f, 0.8f, 1f), "dz", false),
            new DifficultyDef(2f, "DIFFICULTY_NORMAL_NAME", null, "DIFFICULTY_NORMAL_DESCRIPTION", new Color(0.9f, 0.8f, 0.4f), "rs", false),
            new DifficultyDef(3f, "DIFFICULTY_HARD_NAME", null, "DIFFICULTY_HARD_DESCRIPTION", new Color(0.9f, 0.3f, 0.3f), "mn", true),
        };

        private static readonly int builtInCount = defs.Count;

        // A fresh world (EngineLoop.Reset) starts with the game's own difficulties only.
        static DifficultyCatalog()
        {
            EngineLoop.onReset += () => defs.RemoveRange(builtInCount, defs.Count - builtInCount);
        }

        public static int difficultyCount => defs.Count;

        public static DifficultyDef GetDifficultyDef(DifficultyIndex index) =>
            index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;

        // Appends a difficulty (called by R2API's DifficultyAPI) and gives it a lobby rule choice.
        public static DifficultyIndex AddDifficulty(DifficultyDef def)
        {
            defs.Add(def);
            var index = (DifficultyIndex)(defs.Count - 1);
            RuleCatalog.AddDifficultyChoice(index);
            return index;
        }
    }
}
