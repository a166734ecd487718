/*
 * Patches the trigger handler of six minor pickup types and GravitatePickup.StartGravitate so that
 * arena combatants can collect them. When the touching body's master passes
 * ArenaMatch.IsPlayerOrOwned, the prefix asks MinorPickupRules.CanCollect whether this team may
 * take the pickup. If it may, the prefix points the pickup's TeamFilter at the collector's team so
 * the native team check passes. The original team travels in __state to the finalizer, which puts
 * it back after the original method runs, even when that method throws.
 */
using HarmonyLib;
using RoR2;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ArenaPvP
{
    [HarmonyPatch]
    internal static class ArenaMinorPickups
    {
        internal struct FilterState
        {
            internal TeamFilter Filter;
            internal TeamIndex Original;
        }

        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var type in new[]
            {
                typeof(MoneyPickup), typeof(HealthPickup), typeof(ElusiveAntlersPickup),
                typeof(LowHealthOrbPickup), typeof(AmmoPickup), typeof(BuffPickup)
            }) yield return AccessTools.Method(type, "OnTriggerStay");
            yield return AccessTools.Method(typeof(GravitatePickup), "StartGravitate");
        }

        /// <summary>
        /// Returning true runs the original method; false skips it, so a forbidden pickup does
        /// nothing on this call. Early exits leave __state at its default, with a null Filter.
        /// </summary>
        static bool Prefix(Component __instance, Collider other, out FilterState __state)
        {
            __state = default;
            if (!Plugin.Active || !other) return true;
            var body = other.GetComponent<CharacterBody>();
            if (!body || !body.master || !ArenaMatch.IsPlayerOrOwned(body.master)) return true;
            TeamFilter filter = null;
            if (__instance is MoneyPickup money) filter = money.teamFilter;
            if (__instance is HealthPickup health) filter = health.teamFilter;
            var antler = __instance as ElusiveAntlersPickup; if (antler) filter = antler.teamFilter;
            if (__instance is LowHealthOrbPickup orb) filter = orb.teamFilter;
            if (__instance is GravitatePickup gravitate) filter = gravitate.teamFilter;
            if (__instance is AmmoPickup ammo) filter = ammo.teamFilter;
            if (__instance is BuffPickup buff) filter = buff.teamFilter;
            if (!filter) return true;

            // Pickups other than antlers look for an antlers component under the same root to
            // learn the owner's team. Without one, ownerInformation is false and the owner is
            // reported as TeamIndex.None.
            if (!antler) antler = __instance.transform.root.GetComponentInChildren<ElusiveAntlersPickup>();
            bool ownerInformation = antler && antler.ownerBody && antler.ownerBody.teamComponent;
            var owner = ownerInformation ? antler.ownerBody.teamComponent.teamIndex : TeamIndex.None;
            var team = body.teamComponent.teamIndex;
            if (!MinorPickupRules.CanCollect(ownerInformation, (int)owner, (int)filter.teamIndex, (int)team, filter.teamIndex == TeamIndex.Player, ArenaTeams.IsArenaTeam(team))) return false;

            __state = new FilterState { Filter = filter, Original = filter.teamIndex };
            // The team is overwritten only after CanCollect passes, so the finalizer restores only
            // filters that were actually changed.
            filter.teamIndex = team;
            return true;
        }

        /// <summary>
        /// A default state with a null Filter restores nothing. Returning the incoming exception
        /// keeps any exception from the original method propagating unchanged.
        /// </summary>
        static System.Exception Finalizer(System.Exception __exception, FilterState __state)
        {
            if (__state.Filter) __state.Filter.teamIndex = __state.Original;
            return __exception;
        }
    }
}
