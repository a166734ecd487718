/*
 * Equipment slot helpers for Arena. EnsureCapacity gives a server-side ToolbotBody master a second
 * equipment slot. GrantLocation chooses an empty slot for a new grant, and TryFind searches every
 * slot and set for a given equipment. A Harmony prefix on EntityStateMachine.Start makes sure a
 * combatant Toolbot has that slot, then chooses its opening stance from the active slot.
 */
using System.Collections.Generic;
using EntityStates;
using EntityStates.Toolbot;
using HarmonyLib;
using RoR2;
using UnityEngine.Networking;

namespace ArenaPvP {
    static class ArenaEquipment {
        internal static void EnsureCapacity(CharacterMaster master) {
            if (!Plugin.Active || !NetworkServer.active || !master || !master.inventory || !master.bodyPrefab) return;
            CharacterBody prefab = master.bodyPrefab.GetComponent<CharacterBody>();
            // Only ToolbotBody masters with fewer than two slots are changed, so calling this
            // again does nothing.
            if (!prefab || prefab.bodyIndex != BodyCatalog.FindBodyIndex("ToolbotBody") || master.inventory.equipmentSlotCount >= 2) return;
            EquipmentLocation create = new EquipmentLocation { slot = 1, set = 0 };
            EquipmentState empty = EquipmentState.empty;
            // Writes an empty equipment state at slot 1, set 0, which is the second slot.
            master.inventory.SetEquipment(ref empty, ref create);
        }
        internal static EquipmentLocation GrantLocation(Inventory inventory) {
            Inventory.EquipmentLocationQueryArgs query = new Inventory.EquipmentLocationQueryArgs
            { searchAllSlots = true, allowEmpty = true, allowOccupied = false, allowInaccessible = false };
            EquipmentLocation found;
            // Searches all slots for an empty, accessible one. If none is found, the active
            // location is returned even though it is occupied.
            return inventory.TryFindBestEquipmentLocation(ref query, out found) ? found : inventory.activeEquipmentLocation;
        }
        internal static bool TryFind(Inventory inventory, EquipmentIndex equipment, out EquipmentLocation found) {
            // The active location is checked first. On failure, found is left at the active
            // location and false is returned.
            found = inventory.activeEquipmentLocation;
            if (inventory.GetEquipment(found).equipmentIndex == equipment) return true;
            foreach (EquipmentLocation candidate in Locations(inventory)) {
                if (inventory.GetEquipment(candidate).equipmentIndex == equipment) { found = candidate; return true; }
            }
            return false;
        }
        internal static IEnumerable<EquipmentLocation> Locations(Inventory inventory) {
            // Yields locations slot by slot. For example, 2 slots with 2 sets gives (0,0), (0,1),
            // (1,0), (1,1).
            for (uint slot = 0; slot < inventory.equipmentSlotCount; ++slot) for (uint set = 0; set < inventory.accessibleEquipmentSetCount; ++set)
                yield return new EquipmentLocation { slot = slot, set = set };
        }
    }

    [HarmonyPatch(typeof(EntityStateMachine), "Start")]
    static class PreserveArenaToolbotStance {
        static void Prefix(EntityStateMachine __instance) {
            // Acts only before the machine's first state has been entered, and only when the
            // initial state is one of the two Toolbot stances.
            if (!Plugin.Active || !(__instance.state is EntityStates.Uninitialized)) return;
            System.Type stance = __instance.initialStateType.stateType;
            if (stance != typeof(ToolbotStanceA) && stance != typeof(ToolbotStanceB)) return;
            CharacterBody body = __instance.commonComponents.characterBody;
            if (!body || !body.inventory || !ArenaTeams.IsCombatantBody(body)) return;
            // Slot capacity is added only on the server. Clients just read the active slot.
            if (NetworkServer.active) ArenaEquipment.EnsureCapacity(body.master);
            // Replace only the initial stance value before EntityState.OnEnter runs.
            __instance.initialStateType = new SerializableEntityStateType(
                body.inventory.activeEquipmentSlot == 1 ? typeof(ToolbotStanceB) : typeof(ToolbotStanceA));
        }
    }
}
