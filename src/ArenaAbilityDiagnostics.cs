/*
 * Logs one diagnostic line when a vehicle-seat passenger leaves or is thrown from a vehicle within
 * 1.5 seconds of its start. Three Harmony prefixes call EarlyExit: on an eject command, when a
 * seat's passenger is cleared, and when a detonating vehicle collides on its authoritative copy.
 * EarlyExit reads the vehicle's private age and overlapAttack fields by reflection and reports
 * each seat once per run. It then writes the passenger's barrier and health, teams, the last hit
 * target, the collision and a short managed call path.
 */
using HarmonyLib;
using RoR2;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;
using UnityEngine.Networking;

namespace ArenaPvP
{
    internal static class ArenaAbilityDiagnostics
    {
        /// <summary>
        /// Instance IDs of seats already reported; reset when the run changes or when it reaches
        /// 256 entries, so it cannot grow without bound.
        /// </summary>
        private static readonly HashSet<int> logged = new HashSet<int>();
        /// <summary>
        /// Null when the field is not found: a missing age makes EarlyExit return at once, and a
        /// missing overlapAttack logs the attack as "none".
        /// </summary>
        private static readonly System.Reflection.FieldInfo age = AccessTools.Field(typeof(SojournVehicleBase), "age");
        private static readonly System.Reflection.FieldInfo overlap = AccessTools.Field(typeof(SojournVehicleBase), "overlapAttack");
        /// <summary>
        /// The run that the logged set belongs to.
        /// </summary>
        private static Run run;

        /// <summary>
        /// Only the collision prefix passes a collision; the other callers leave it null and the
        /// log shows "none".
        /// </summary>
        internal static void EarlyExit(VehicleSeat seat, Collision collision = null)
        {
            try
            {
                var vehicle = seat ? seat.GetComponent<SojournVehicleBase>() : null;
                var body = seat ? seat.currentPassengerBody : null;
                if (!vehicle || !body || age == null)
                    return;
                // Exits later than this are not logged: an age of 0.8 is reported, an age of 2.0
                // is not.
                float instantExitWindow = 1.5f;
                float elapsed = (float)age.GetValue(vehicle);
                if (elapsed > instantExitWindow)
                    return;
                // A new Run.instance starts an empty set, so each seat can be reported once in
                // every run.
                if (run != Run.instance)
                {
                    logged.Clear();
                    run = Run.instance;
                }
                const int maxTrackedSeats = 256;
                // At the cap the whole set is dropped, so seats seen before may be logged again.
                if (logged.Count >= maxTrackedSeats)
                    logged.Clear();
                // Add returns false for a seat already reported.
                if (!logged.Add(seat.GetInstanceID()))
                    return;
                var attack = overlap == null ? null : overlap.GetValue(vehicle) as OverlapAttack;
                var attackBody = attack != null && attack.lastHitObject ? attack.lastHitObject.GetComponentInParent<CharacterBody>() : null;
                // Frames run innermost first, so the 12 kept frames start with EarlyExit itself
                // and then its callers.
                var nativeStack = new StackTrace(false);
                var path = string.Join(" > ", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(
                    System.Linq.Enumerable.Take(nativeStack.GetFrames(), 12), frame =>
                    {
                        var method = frame.GetMethod();
                        // Methods without a declaring type appear by name alone.
                        return (method.DeclaringType == null ? "" : method.DeclaringType.Name + ".") + method.Name;
                    })));
                var health = body.healthComponent;
                // Teams are written as integer indices, and missing components appear as "none" or
                // "missing".
                Plugin.Log("Ability early exit: " + vehicle.GetType().Name + "; role=" + (NetworkServer.active ? "server" : "client") +
                    "; age=" + elapsed.ToString("0.000", CultureInfo.InvariantCulture) +
                    "; barrier=" + (health ? health.barrier + "/" + health.fullBarrier + "; fullHealth=" + health.fullHealth : "missing") +
                    "; utilityHeld=" + (seat.currentPassengerInputBank != null && seat.currentPassengerInputBank.skill3.down) +
                    "; bodyTeam=" + (body.teamComponent ? ((int)body.teamComponent.teamIndex).ToString() : "none") +
                    "; attackTeam=" + (attack == null ? "none" : ((int)attack.teamIndex).ToString()) +
                    "; lastHit=" + (attackBody ? attackBody.name + "/team=" + (attackBody.teamComponent ? ((int)attackBody.teamComponent.teamIndex).ToString() : "none") : "none") +
                    "; collision=" + (collision != null && collision.collider ? collision.collider.name + "/layer=" + collision.collider.gameObject.layer : "none") +
                    "; nativePath=" + path);
            }
            catch (System.Exception error)
            {
                // Any failure in gathering the trace becomes a warning, and the patched game
                // method still runs.
                Plugin.Warn("Ability exit trace unavailable: " + error.Message);
            }
        }
    }

    [HarmonyPatch(typeof(VehicleSeat), "CallCmdEjectPassenger")]
    internal static class TraceArenaVehicleEjectRequest
    {
        private static void Prefix(VehicleSeat __instance)
        {
            // Runs before the eject command is sent.
            if (Plugin.Active)
                ArenaAbilityDiagnostics.EarlyExit(__instance);
        }
    }

    [HarmonyPatch(typeof(VehicleSeat), "SetPassengerInternal")]
    internal static class TraceArenaVehicleRemoval
    {
        private static void Prefix(VehicleSeat __instance, GameObject newPassengerBodyObject)
        {
            // A null new passenger means the seat is being emptied; seating a passenger is not
            // traced.
            if (Plugin.Active && !newPassengerBodyObject)
                ArenaAbilityDiagnostics.EarlyExit(__instance);
        }
    }

    [HarmonyPatch(typeof(SojournVehicleBase), "OnCollisionEnter")]
    internal static class TraceArenaFlightCollision
    {
        private static void Prefix(SojournVehicleBase __instance, Collision collision)
        {
            // Only vehicles that detonate on collision are traced, and only on the copy with
            // effective authority.
            if (Plugin.Active && __instance.detonateOnCollision && Util.HasEffectiveAuthority(__instance.GetComponent<NetworkIdentity>()))
                ArenaAbilityDiagnostics.EarlyExit(__instance.GetComponent<VehicleSeat>(), collision);
        }
    }
}
