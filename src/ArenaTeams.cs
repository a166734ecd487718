/*
 * Moves arena players onto their own custom combat teams and later puts them back. Register
 * creates the team slots once. Ensure is called every physics tick for players and their owned
 * masters, and after a minion's owner is set. It moves a master and its body onto the slot for its
 * side, bot ordinal or roster entry, and records the first original team. Restore undoes those
 * changes and clears the roster; it runs when the run changes or when the component is destroyed.
 */
using System;
using System.Collections.Generic;
using R2API;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ArenaPvP {
    internal sealed class ArenaTeams : MonoBehaviour {
        private static readonly List<TeamIndex> slots = new List<TeamIndex>();
        private static readonly Dictionary<CharacterMaster, TeamIndex> originals = new Dictionary<CharacterMaster, TeamIndex>();
        private static TeamSlots<NetworkUserId> roster;
        private static Run boundRun;
        private static bool warnedCapacity;

        /// <summary>
        /// A quarter of the slots, capped at 16, is kept for bots at the end of the list: 64 slots
        /// give 16 and 20 slots give 5.
        /// </summary>
        internal static int BotCapacity { get { return Math.Min(16, slots.Count / 4); } }

        internal static void Register() {
            TeamDef player = TeamCatalog.GetTeamDef(TeamIndex.Player);
            // Registration stops early when it returns None. An empty result throws, since no
            // player could then be placed.
            for (int i = 0; i < Math.Min(64, TeamsAPI.ModdedTeamCountLimit); i++) {
                TeamIndex team = TeamsAPI.RegisterTeam(new TeamDef {
                    nameToken = "ARENA_PVP_NAME", softCharacterLimit = int.MaxValue, friendlyFireScaling = 0f,
                    levelUpEffect = player.levelUpEffect, levelUpSound = player.levelUpSound
                }, new TeamsAPI.TeamBehavior("RiskOfArenaPlayer" + i, TeamsAPI.TeamClassification.Particular));
                if (team == TeamIndex.None) break;
                slots.Add(team);
            }
            if (slots.Count == 0) throw new InvalidOperationException("No custom combat-team slots are available.");
            // Human identities can use only the slots that are not reserved for bots.
            roster = new TeamSlots<NetworkUserId>(slots.Count - BotCapacity);
            Plugin.Log("RiskOfArena registered " + slots.Count + " isolated player teams.");
        }

        internal static bool IsArenaTeam(TeamIndex team) { return slots.Contains(team); }

        internal static void ForRun(Run run) {
            // A new run first undoes the previous run's team changes.
            if (boundRun == run) return; Restore(); boundRun = run;
        }

        internal static void Ensure(CharacterMaster master) {
            if (!Plugin.Active || !NetworkServer.active || !master || roster == null) return;
            ForRun(Run.instance);
            CharacterMaster owner = ArenaMatch.PlayerOwner(master);
            ArenaMatch match = ArenaMatch.Instance;
            ArenaPlayer player = match ? match.Find(owner) : null;
            NetworkUser human = owner && owner.playerCharacterMasterController ? owner.playerCharacterMasterController.networkUser : null;
            // Only human-owned masters and bots go on; any other master keeps its team.
            if (!human && (player == null || !player.IsBot)) return;
            // In side modes the side index is used as the slot index, so sides use slots 0 and 1.
            // In FFA, bots count down from the last slot (ordinal 0 takes the last one) and humans
            // get a roster slot. A negative result means no slot is free.
            int team = match && match.Rules != null && match.Rules.Mode != ArenaMode.FFA ? (player != null ? player.Side : match.SideFor(human))
                : player != null && player.IsBot ? slots.Count - 1 - player.BotOrdinal : roster.GetOrAssign(human.id);
            if (team < 0) {
                if (!warnedCapacity) { Plugin.Warn("Arena player-team capacity reached. Return to the lobby before adding more new player identities."); warnedCapacity = true; }
                return;
            }
            // Only the first team seen is stored, so Restore returns the master to its team from
            // before the arena, even after repeated moves.
            if (!originals.ContainsKey(master)) originals.Add(master, master.teamIndex);
            TeamIndex arena = slots[team];
            if (master.teamIndex != arena) master.teamIndex = arena;
            CharacterBody body = master.GetBody();
            if (body && body.teamComponent && body.teamComponent.teamIndex != arena) body.teamComponent.teamIndex = arena;
            // Any arena team level above 1 is set back to 1.
            if (TeamManager.instance && TeamManager.instance.GetTeamLevel(arena) > 1u) TeamManager.instance.SetTeamLevel(arena, 1u);
        }

        private void FixedUpdate() {
            if (!Plugin.Active || !NetworkServer.active) return;
            foreach (CharacterMaster master in CharacterMaster.readOnlyInstancesList) if (master && ArenaMatch.IsPlayerOrOwned(master)) Ensure(master);
        }

        internal static int SideOf(CharacterMaster master) {
            if (!Plugin.Active || !master) return -1;
            MatchView view = ArenaUI.Instance ? ArenaUI.Instance.CurrentMatch : null;
            // The server reads the match rules; clients use the mode from the UI's match view.
            bool usesSides = NetworkServer.active && ArenaMatch.Instance && ArenaMatch.Instance.Rules != null ? ArenaMatch.Instance.Rules.Mode != ArenaMode.FFA
                : view != null && view.Mode != (int)ArenaMode.FFA;
            if (!usesSides) return -1;
            // Only slots 0 and 1 count as sides; any other slot gives -1.
            int index = slots.IndexOf(master.teamIndex); return index == 0 || index == 1 ? index : -1;
        }

        internal static Color SideColor(int side) { return side == 0 ? new Color(.9f,.22f,.28f) : new Color(.22f,.57f,.95f); }
        internal static bool IsCombatantBody(CharacterBody body) {
            // Counts player-controlled masters and arena-team masters that have no owner, so owned
            // minions are left out.
            return body && body.master && (body.master.playerCharacterMasterController || (IsArenaTeam(body.master.teamIndex) && (!body.master.minionOwnership || !body.master.minionOwnership.ownerMaster)));
        }

        internal static void Restore() {
            // Teams are reassigned only on the server, but the local state is cleared on every
            // instance.
            if (NetworkServer.active) foreach (var entry in originals) if (entry.Key) {
                entry.Key.teamIndex = entry.Value;
                CharacterBody body = entry.Key.GetBody();
                if (body && body.teamComponent) body.teamComponent.teamIndex = entry.Value;
            }
            originals.Clear(); if (roster != null) roster.Clear(); boundRun = null; warnedCapacity = false;
        }

        private void OnDestroy() { Restore(); }
    }

    [HarmonyPatch(typeof(MinionOwnership), "SetOwner")]
    internal static class InheritArenaOwnerTeam {
        /// <summary>
        /// Runs after an owner is assigned, so the minion is placed again under its owner's team
        /// rules.
        /// </summary>
        private static void Postfix(MinionOwnership __instance) { if (Plugin.Active && NetworkServer.active) ArenaTeams.Ensure(__instance.GetComponent<CharacterMaster>()); }
    }
}
