/*
 * Holds small rule helpers. TeamSlots gives out stable slot indices in first-come order up to a
 * capacity. EssenceWeights holds per-kind weights clamped to 0..100, and EssenceRollRules uses
 * them to make a weighted pick among the available kinds. ScrapRewardRules builds the scrap choice
 * list by selection mode.
 */
using System;
using System.Collections.Generic;

namespace ArenaPvP
{
    /// <summary>Assigns each player a stable slot index up to a fixed capacity.</summary>
    public sealed class TeamSlots<T>
    {
        private readonly int capacity;
        private readonly Dictionary<T, int> assigned = new Dictionary<T, int>();

        public TeamSlots(int capacity)
        {
            // A negative capacity becomes 0, and then every new player gets -1.
            this.capacity = Math.Max(0, capacity);
        }

        /// <summary>
        /// The slot equals the number of players already assigned: 0 for the first, 1 for the
        /// second. Repeat calls return the same slot. When full, -1 is returned and nothing is
        /// recorded.
        /// </summary>
        public int GetOrAssign(T player)
        {
            int result;
            if (assigned.TryGetValue(player, out result)) return result;
            if (assigned.Count >= capacity) return -1;
            result = assigned.Count;
            assigned.Add(player, result);
            return result;
        }

        public void Clear()
        {
            assigned.Clear();
        }
    }

    public sealed class EssenceWeights
    {
        public static readonly EssenceWeights Default = new EssenceWeights(55, 25, 10, 3, 2, 5);

        private readonly int white, green, red, @void, lunar, equipment;

        /// <summary>
        /// Each weight is clamped to 0..100, so 150 becomes 100 and -5 becomes 0.
        /// </summary>
        public EssenceWeights(int white, int green, int red, int @void, int lunar, int equipment = 0)
        {
            this.white = Clamp(white);
            this.green = Clamp(green);
            this.red = Clamp(red);
            this.@void = Clamp(@void);
            this.lunar = Clamp(lunar);
            this.equipment = Clamp(equipment);
        }

        private static int Clamp(int value)
        {
            return Math.Max(0, Math.Min(100, value));
        }

        public string Describe()
        {
            return white + "/" + green + "/" + red + "/" + @void + "/" + lunar + "/" + equipment;
        }

        public int Weight(EssenceKind kind)
        {
            switch (kind)
            {
                case EssenceKind.White: return white;
                case EssenceKind.Green: return green;
                case EssenceKind.Red: return red;
                case EssenceKind.Void: return @void;
                case EssenceKind.Lunar: return lunar;
                case EssenceKind.Equipment: return equipment;
                default: return 0;
            }
        }
    }

    public static class EssenceRollRules
    {
        public static EssenceKind? Choose(EssenceKind[] available, Func<int, int> roll)
        {
            return Choose(available, EssenceWeights.Default, roll);
        }

        /// <summary>
        /// Only kinds present in available are summed, each once, in the fixed order. Default
        /// weights with White and Red available give a total of 65: a roll of 0..54 picks White and
        /// 55..64 picks Red. A total of 0 returns null, and a roll outside 0..total-1 throws.
        /// </summary>
        public static EssenceKind? Choose(EssenceKind[] available, EssenceWeights weights, Func<int, int> roll)
        {
            var order = new[] { EssenceKind.White, EssenceKind.Green, EssenceKind.Red, EssenceKind.Void, EssenceKind.Lunar, EssenceKind.Equipment };
            int total = 0;
            foreach (var kind in order) if (Array.IndexOf(available, kind) >= 0) total += weights.Weight(kind);
            if (total == 0) return null;
            int value = roll(total);
            if (value < 0 || value >= total) throw new ArgumentOutOfRangeException("roll");
            foreach (var kind in order)
            {
                if (Array.IndexOf(available, kind) < 0) continue;
                value -= weights.Weight(kind);
                if (value < 0) return kind;
            }
            return null;
        }
    }

    /// <summary>
    /// Resolves the item choices offered for scrap.
    /// </summary>
    public static class ScrapRewardRules
    {
        /// Equipment has no usable item tier; Command continues to ignore source tier.
        public const int EquipmentTier = int.MaxValue, LunarEquipmentTier = int.MaxValue - 1;
        public static bool PreservesTier(ItemSelection mode) { return mode != ItemSelection.Command; }

        /// <summary>
        /// Command returns a copy of eligible with no tier filter, and a negative source tier
        /// yields nothing. Weighted returns every distinct tier match. Random draws one and the other
        /// modes draw draftSize, without replacement. Roll must return an index in 0..count - 1.
        /// </summary>
        public static int[] Choices(ItemSelection mode, int[] eligible, int sourceTier,
            int draftSize, Func<int, int> tierOf, Func<int, int> roll) {
            // Command mode returns a copy of eligible even when sourceTier is negative.
            if (!PreservesTier(mode)) return (int[])eligible.Clone();
            if (sourceTier < 0) return new int[0];
            var tierMatched = new List<int>();
            var distinct = new HashSet<int>();
            foreach (var index in eligible)
                if (tierOf(index) == sourceTier && distinct.Add(index)) tierMatched.Add(index);
            if (mode == ItemSelection.Weighted) return tierMatched.ToArray();
            // Each pick is removed from the pool, so draws never repeat. A draft of 3 with 2
            // matches returns 2.
            int count = mode == ItemSelection.Random ? 1 : Math.Max(0, draftSize);
            var chosen = new List<int>();
            while (chosen.Count < count && tierMatched.Count > 0) {
                int pick = roll(tierMatched.Count);
                if (pick < 0 || pick >= tierMatched.Count) throw new ArgumentOutOfRangeException("roll");
                chosen.Add(tierMatched[pick]);
                tierMatched.RemoveAt(pick);
            }
            return chosen.ToArray();
        }
    }
}
