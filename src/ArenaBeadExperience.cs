/*
 * Adapts bead level-up stats for arena teams. On the server, LevelsGained records gained levels in
 * the player's BeadExperience, together with whether the master holds ExtraStatsOnLevelUp, and
 * Flush drains that record into the master's TrackBeadExperience. A transpiler on RecalculateStats
 * redirects four team checks that guard bead-applied inventory fields to TeamForBeadStats. That
 * method reports arena combatants and arena players' bodies as TeamIndex.Player. If exactly four
 * checks are not found, patching throws.
 */
using HarmonyLib;
using RoR2;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.Networking;

namespace ArenaPvP
{
    internal static class ArenaBeadExperience
    {
        internal static void LevelsGained(ArenaPlayer player, int previous, int current)
        {
            // Runs only on the server, with the plugin active and a master that has an inventory.
            if (!Plugin.Active || !NetworkServer.active || !player.Master || !player.Master.inventory)
                return;
            player.BeadExperience.Record(previous, current,
                player.Master.inventory.GetItemCountEffective(DLC2Content.Items.ExtraStatsOnLevelUp) > 0, TeamManager.GetExperienceForLevel);
            Flush(player);
        }

        internal static void Flush(ArenaPlayer player)
        {
            if (!Plugin.Active || !NetworkServer.active || !player.Master || !TeamManager.instance)
                return;
            var body = player.Master.GetBody();
            // A missing or dead body passes false for the alive state.
            player.BeadExperience.Drain(body && body.healthComponent && body.healthComponent.alive, player.Master.TrackBeadExperience);
        }
    }

    [HarmonyPatch(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats))]
    internal static class ArenaBeadStats
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Copied into a list so that instructions can be edited by index.
            var code = instructions.ToList();
            var teamInfo = AccessTools.PropertyGetter(typeof(TeamComponent), nameof(TeamComponent.teamIndex));
            var replacement = AccessTools.Method(typeof(ArenaBeadStats), nameof(TeamForBeadStats));
            // Each field can confirm only one check: it is removed once matched, so two checks
            // cannot count the same field.
            var missing = new HashSet<string>
            {
                "beadAppliedHealth", "beadAppliedShield", "beadAppliedRegen", "beadAppliedDamage"
            };
            int replaced = 0;
            for (int index = 0; index + 2 < code.Count; index++)
            {
                // Pattern: the teamIndex getter, a push of constant 1, then a conditional branch.
                if (!code[index].Calls(teamInfo) || code[index + 1].opcode != OpCodes.Ldc_I4_1 ||
                    code[index + 2].opcode.FlowControl != FlowControl.Cond_Branch)
                    continue;
                bool applicationCheck = false;
                // Looks at most 27 instructions past the branch and stops at the next team read,
                // so a field belongs to this check: a match at 100 scans 103 to 129.
                for (int scan = index + 3; scan < Mathf.Min(code.Count, index + 30); scan++)
                {
                    if (code[scan].Calls(teamInfo))
                        break;
                    var field = code[scan].operand as FieldInfo;
                    if (field != null && field.DeclaringType == typeof(Inventory) && missing.Contains(field.Name))
                    {
                        missing.Remove(field.Name);
                        applicationCheck = true;
                        break;
                    }
                }
                if (!applicationCheck)
                    continue;
                // The getter and the static method both take the TeamComponent from the stack and
                // return a team, so the stack stays the same.
                code[index].opcode = OpCodes.Call;
                code[index].operand = replacement;
                replaced++;
            }
            // Fewer or more matches throw instead of patching only some of the clauses.
            if (replaced != 4)
                throw new System.InvalidOperationException("Native Prayer Beads stat clauses changed; expected four isolated team checks.");
            return code;
        }

        internal static TeamIndex TeamForBeadStats(TeamComponent component)
        {
            var team = component.teamIndex;
            // Non-arena teams, and every team while the plugin is inactive, pass through
            // unchanged.
            if (!Plugin.Active || !ArenaTeams.IsArenaTeam(team))
                return team;
            var body = component.GetComponent<CharacterBody>();
            // Bodies that are neither combatants nor owned by an arena player through their master
            // keep their real team.
            if (!body || !ArenaTeams.IsCombatantBody(body) && !ArenaMatch.PlayerOwner(body.master))
                return team;
            return TeamIndex.Player;
        }
    }
}
