/*
 * Chooses build plans, item picks and targets for arena bots. ForBody maps a body name and an
 * identity number to one of four build kinds. Choose scores each offered item against the shared
 * goals and that kind's plan and returns the best pickup. WantsLevel says when a pick should go to
 * leveling, and TargetScore ranks enemies.
 */
namespace ArenaPvP;
using System;

public enum BotBuildKind { OnHit, Critical, SkillCaster, Bulwark }

public sealed class BotBuildItem {
    public int Pickup;
    public int Owned;
    public string Name;
    public bool Equipment;
    public bool Rare;
    public bool AiAllowed = true;
}

/// <summary>
/// A wanted item. Count is how many copies still score, Weight is the score for the first copy, and
/// After is the earned-pick count below which command drafts cut the score to 1%.
/// </summary>
public sealed class BotBuildGoal {
    public readonly string Item;
    public readonly int Count;
    public readonly int After;
    public readonly float Weight;
    public BotBuildGoal(string item, int count, float weight, int after = 0) {
        Item = item;
        Count = count;
        Weight = weight;
        After = after;
    }
}

public static class BotBuildRules {
    static BotBuildGoal G(string item, int count, float weight, int after = 0) {
        return new BotBuildGoal(item, count, weight, after);
    }

    public static readonly BotBuildGoal[] Shared = {
        G("Hoof", 2, 105), G("Bear", 2, 100), G("Medkit", 1, 94),
        G("SprintBonus", 1, 48), G("ArmorPlate", 2, 46), G("OutOfCombatArmor", 1, 64),
        G("BearVoid", 1, 98), G("Knurl", 2, 64), G("Pearl", 2, 45), G("ShinyPearl", 1, 70),
        G("Fruit", 1, 60, 6), G("GainArmor", 1, 42, 6)
    };
    /// <summary>
    /// Indexed by (int)BotBuildKind, so the row order must follow the enum order OnHit, Critical,
    /// SkillCaster, Bulwark.
    /// </summary>
    public static readonly BotBuildGoal[][] Plans = {
        new[] { G("Syringe", 6, 100), G("BleedOnHit", 8, 89), G("Missile", 2, 105), G("ChainLightning", 1, 88), G("Seed", 2, 65), G("StickyBomb", 3, 58), G("PersonalShield", 1, 55), G("MissileVoid", 2, 115), G("ChainLightningVoid", 2, 118), G("BleedOnHitVoid", 3, 92), G("FireballsOnHit", 1, 110), G("LightningStrikeOnHit", 1, 105), G("Clover", 1, 110, 14), G("Behemoth", 1, 90, 12), G("ArmorReductionOnHit", 1, 95, 12), G("LunarDagger", 1, 30, 24) },
        new[] { G("CritGlasses", 9, 110), G("Syringe", 4, 85), G("AttackSpeedOnCrit", 2, 108), G("HealOnCrit", 2, 105), G("BleedOnHit", 4, 56), G("BleedOnHitAndExplode", 1, 125), G("CritDamage", 1, 115, 12), G("Clover", 1, 90, 16), G("MissileVoid", 1, 88), G("ChainLightningVoid", 1, 84), G("LunarDagger", 1, 30, 24) },
        new[] { G("SecondarySkillMagazine", 3, 112), G("CritGlasses", 5, 65), G("Crowbar", 4, 72), G("SlowOnHit", 1, 55), G("Feather", 1, 70), G("FireRing", 2, 112), G("IceRing", 2, 108), G("AlienHead", 2, 120, 10), G("UtilitySkillMagazine", 1, 110, 10), G("EquipmentMagazineVoid", 2, 125), G("ElementalRingVoid", 1, 105), G("ChainLightningVoid", 1, 90), G("LunarBadLuck", 1, 105), G("Behemoth", 1, 80, 14) },
        new[] { G("Bear", 5, 130), G("ArmorPlate", 4, 100), G("Medkit", 3, 100), G("Syringe", 3, 78), G("Seed", 3, 110), G("Infusion", 2, 74), G("Thorns", 2, 100), G("OutOfCombatArmor", 2, 115), G("MushroomVoid", 2, 105), G("BearVoid", 2, 130), G("Knurl", 3, 120), G("IncreaseHealing", 1, 115, 10), G("BarrierOnOverHeal", 1, 75, 16), G("ShockNearby", 1, 80, 14), G("LunarBadLuck", 1, 40) }
    };

    public static BotBuildKind ForBody(string body, int identity, bool hill) {
        // On hill maps, remainder 2 of identity % 3 forces Bulwark for any body. Listed bodies
        // then split on identity % 3, and unlisted bodies cycle through all four kinds by identity
        // % 4, so identity 6 gives SkillCaster.
        if (hill && identity % 3 == 2) return BotBuildKind.Bulwark;
        if (body == "MageBody" || body == "MercBody" || body == "LoaderBody" || body == "SeekerBody" || body == "FalseSonBody" || body == "CrocoBody") return identity % 3 == 1 ? BotBuildKind.Bulwark : BotBuildKind.SkillCaster;
        if (body == "HuntressBody" || body == "RailgunnerBody" || body == "Bandit2Body") return identity % 3 == 1 ? BotBuildKind.OnHit : BotBuildKind.Critical;
        if (body == "EngiBody") return identity % 3 == 1 ? BotBuildKind.OnHit : BotBuildKind.Bulwark;
        if (body == "CommandoBody" || body == "CaptainBody" || body == "ToolbotBody" || body == "TreebotBody" || body == "ChefBody") return identity % 3 == 1 ? BotBuildKind.Critical : BotBuildKind.OnHit;
        return (BotBuildKind)(identity % 4);
    }
    public static string Name(BotBuildKind kind) { return kind == BotBuildKind.SkillCaster ? "Skill caster" : kind == BotBuildKind.OnHit ? "On-hit" : kind.ToString(); }
    /// <summary>
    /// True on every fifth spent pick starting at the fourth (spent 4, 9, 14 and so on), only while
    /// enabled and below the cap.
    /// </summary>
    public static bool WantsLevel(int spent, int level, int cap, bool enabled) { return enabled && level < cap && spent >= 4 && spent % 5 == 4; }
    /// <summary>
    /// Returns the highest-scoring pickup, with ties going to the lower pickup index, or -1 when
    /// nothing is offered.
    /// </summary>
    public static int Choose(BotBuildKind kind, BotBuildItem[] offered, int earned, bool command) {
        int best = -1;
        float bestScore = float.NegativeInfinity;
        foreach (var item in offered) {
            // The baseline falls with copies owned (4 for none, 2 for one), and a matching goal
            // from the shared list or the kind's plan replaces it when higher.
            float score = item.AiAllowed ? 4f / (1 + item.Owned) : 0.001f;
            foreach (var goal in Shared) score = Math.Max(score, Score(goal, item, earned, command));
            foreach (var goal in Plans[(int)kind]) score = Math.Max(score, Score(goal, item, earned, command));
            // Penalties multiply. Rares in command drafts drop to 2% before eight earned picks,
            // and equipment drops to 0.1% before six earned picks or once one is owned. AI-blocked
            // items lose another 0.1% on top of their tiny baseline.
            if (command && item.Rare && earned < 8) score *= .02f;
            if (item.Equipment && (earned < 6 || item.Owned > 0)) score *= .001f;
            if (!item.AiAllowed) score *= .001f;
            if (score > bestScore || (score == bestScore && item.Pickup < best)) { bestScore = score; best = item.Pickup; }
        }
        return best;
    }
    static float Score(BotBuildGoal goal, BotBuildItem item, int earned, bool command) {
        // Example: Hoof (weight 105, count 2) with one copy owned scores 105 / 1.55 ≈ 67.7. At two
        // copies it scores 0, and the baseline in Choose takes over.
        return item.Name != goal.Item || item.Owned >= goal.Count ? 0 : goal.Weight / (1 + item.Owned * .55f) * (command && earned < goal.After ? .01f : 1);
    }
    public static float TargetScore(float distance, float healthFraction, bool current, bool onObjective, bool protectedTarget) {
        // Protected targets can never win. Otherwise a target 50 units away at half health that
        // stands on the objective scores 100 - 30 + 11 + 24 = 105, plus 9 if it is already the
        // current target.
        return protectedTarget ? float.NegativeInfinity : 100 - distance * .6f + (1 - healthFraction) * 22 + (current ? 9 : 0) + (onObjective ? 24 : 0);
    }
}
