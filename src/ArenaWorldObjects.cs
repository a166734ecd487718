/*
 * Looks up the vehicle seat above a component and lets WorldCleanupRules decide whether it stays,
 * given its interaction lock, any SojournVehicleBase, and whether a player or owned body rides it.
 */
namespace ArenaPvP;
using RoR2;
using UnityEngine;

internal static class ArenaWorldObjects {
    internal static bool PreserveVehicle(Component member) {
        VehicleSeat seat = member ? member.GetComponentInParent<VehicleSeat>() : null;
        return WorldCleanupRules.PreserveVehicle(
            seat,
            seat && seat.disableInteraction,
            seat && seat.GetComponent<SojournVehicleBase>(),
            seat && seat.currentPassengerBody && ArenaMatch.IsPlayerOrOwned(seat.currentPassengerBody.master));
    }
}
