/*
 * Stops opponent burst damage from killing Arena players outright. A transpiler rewrites the
 * native damage path so each write to HealthComponent.Networkhealth goes through SetHealth, where
 * the player's Burst state can clamp the new value. Before rejects a hit outright while Burst
 * reports protection; otherwise it records the health fraction before damage. Both depend on
 * Victim, which returns the hit player only when AntiOneShot is on, the server is active and an
 * opponent dealt the damage. Victim traces attacker and inflictor through projectile owners with
 * Owner.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ArenaPvP
{
    internal static class ArenaBurstProtection
    {
        // Unity overrides equality for destroyed objects; avoid null-conditional operators so
        // destroyed parent references stop the walk exactly like null references.
        static CharacterMaster Owner(GameObject source)
        {
            // Follows at most eight projectile owner links. A longer chain, or one ending at an
            // object with no body, master or owner, yields null.
            for (int depth = 0; source && depth < 8; depth++)
            {
                var body = source.GetComponent<CharacterBody>();
                if (body) return ArenaMatch.PlayerOwner(body.master);
                var master = source.GetComponent<CharacterMaster>();
                if (master) return ArenaMatch.PlayerOwner(master);
                var projectile = source.GetComponent<ProjectileController>();
                source = projectile && projectile.owner ? projectile.owner : null;
            }
            return null;
        }

        // Only hits from opponents are protected. Damage carrying the excluded flag is ignored, and
        // self-inflicted or allied damage remains unprotected.
        internal static ArenaPlayer Victim(HealthComponent health, DamageInfo info)
        {
            var match = ArenaMatch.Instance;
            if (!Plugin.Active || !NetworkServer.active || !match || match.Rules == null ||
                !match.Rules.AntiOneShot || !health.body || !health.body.master ||
                (ulong)(info.damageType & unchecked((DamageType)int.MinValue)) != 0) return null;
            var player = match.Find(health.body.master);
            // A player marked dead, or whose entry points to another master, isn't protected.
            if (player == null || player.Dead || player.Master != health.body.master) return null;
            // The attacker is tried first, and the inflictor only when the attacker traces to no
            // owner.
            var owner = Owner(info.attacker) ?? Owner(info.inflictor);
            var attacker = match.Find(owner);
            if (owner)
            {
                if (!match.AreOpponents(player, attacker)) return null;
                return player;
            }
            // Damage over time without an owner counts within ten seconds of the last hit when that
            // last attacker is an opponent.
            if (info.dotIndex != DotController.DotIndex.None && match.Clock - player.LastHitTime <= 10)
                foreach (var potential in match.AllPlayers)
                    if (potential.UserId == player.LastAttacker && match.AreOpponents(player, potential))
                        return player;
            return null;
        }
        internal static bool Before(HealthComponent health, DamageInfo info)
        {
            var player = Victim(health, info);
            if (player == null) return true;
            double now = ArenaMatch.Instance.Clock;
            // A protected player's hit is rejected and false is returned. Otherwise the observed
            // fraction is combined over full combined health, or 0 when that is zero.
            if (player.Burst.Protected(now)) { info.rejected = true; return false; }
            player.Burst.Observe(now,
                health.fullCombinedHealth > 0 ? health.combinedHealth / health.fullCombinedHealth : 0);
            return true;
        }
        // Replaces the native health writes during damage so protected players have the new value clamped.
        internal static void SetHealth(HealthComponent health, float proposed, DamageInfo info)
        {
            var player = Victim(health, info);
            if (player != null)
            {
                proposed = player.Burst.Clamp(ArenaMatch.Instance.Clock, proposed, health.health, health.fullHealth,
                    ArenaMatch.Instance.Rules.AntiBurstSeconds, out bool clip);
                // ClearDots is set only when Clamp reports that it cut the value.
                if (clip) player.ClearDots = true;
            }
            // The write happens on every call, so unprotected damage keeps the native result.
            health.Networkhealth = proposed;
        }
        internal static IEnumerable<CodeInstruction> ProtectHealthWrites(IEnumerable<CodeInstruction> instructions)
        {
            var setter = AccessTools.PropertySetter(typeof(HealthComponent), "Networkhealth");
            var replacement = AccessTools.Method(typeof(ArenaBurstProtection), "SetHealth");
            int count = 0;
            foreach (var instruction in instructions)
            {
                if (!instruction.Calls(setter)) { yield return instruction; continue; }
                count++;
                // Before the setter call the stack holds the HealthComponent and the new value.
                // Loading argument 1 adds the DamageInfo, matching SetHealth's parameters, so the
                // patched method must take its DamageInfo as its first argument after the
                // instance.
                var argument = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_1);
                // Labels and exception blocks move to the first inserted instruction, so branches
                // that targeted the setter call now reach the load.
                argument.labels.AddRange(instruction.labels);
                instruction.labels.Clear();
                argument.blocks.AddRange(instruction.blocks);
                instruction.blocks.Clear();
                yield return argument;
                yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, replacement);
            }
            // Fail setup loudly if fewer than two native health writes were found.
            if (count < 2)
                throw new InvalidOperationException("Native damage health/execute writes changed; cannot install Arena anti-one-shot protection safely.");
        }
    }
}
