using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using RoR2;
using R2API;

namespace ArenaPvP {
    public struct DeathRewardPlan {
        public bool RequiresChoice;
        public int VictimRewards, KillerRewards, CatchupRewards;
    }

    public static class DeathRewardRules {
        public static DeathRewardPlan Create(bool voidDeath, ItemSelection selection, RespawnRule respawn, bool onDeath, bool onKill, bool catchup, int deathAmount, int killAmount) {
            // Void deaths grant nothing.
            if (voidDeath) return default(DeathRewardPlan);
            int victimAmount = onDeath ? Math.Max(0, deathAmount) : 0;
            // A choice is needed only when the victim is rewarded, the selection is not Random
            // and respawn is not Timer. Catch-up adds one reward only when the victim is rewarded.
            bool requiresChoice = victimAmount > 0 && selection != ItemSelection.Random && respawn != RespawnRule.Timer;
            return new DeathRewardPlan {
                RequiresChoice = requiresChoice,
                VictimRewards = victimAmount,
                KillerRewards = onKill ? Math.Max(0, killAmount) : 0,
                CatchupRewards = onDeath && victimAmount > 0 && catchup ? 1 : 0
            };
        }
    }
}
