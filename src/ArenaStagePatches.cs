/*
 * Harmony patches that shape the run while the arena is active. The next stage comes from a replay
 * or the lobby's locked map vote, launch is refused when no map is allowed, and drop pods are
 * turned off. Void fog ticks, stage exits and mission controller methods are stopped by prefixes
 * that skip the original method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RoR2;
using RoR2.Artifacts;
using RoR2.Navigation;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
namespace ArenaPvP
{
    [HarmonyPatch(typeof(RoR2.Run), "PickNextStageScene")]
    internal static class ApplyMapVote
    {
        private static void Postfix(RoR2.Run __instance)
        {
            if (!Plugin.Active || !NetworkServer.active) return;
            var scene = ArenaReplay.MapFor(__instance);
            // A replay's map wins over the lobby vote; with neither, the game's own pick stays.
            if (!scene && ArenaLobby.Instance) scene = ArenaLobby.Instance.LockWinner();
            if (scene) __instance.nextStageScene = scene;
        }
    }
    [HarmonyPatch(typeof(PreGameController), "StartLaunch")]
    internal static class RequireAnAllowedMap
    {
        // Runs before the original method, where a blocked launch simply never changes scene.
        private static bool Prefix()
        {
            if (!ArenaLobby.Selected || !NetworkServer.active || !ArenaLobby.Instance) return true;
            if (ArenaLobby.Instance.HasMaps())
            {
                // The mode is locked only when the launch will go ahead.
                ArenaLobby.Instance.LockMode();
                return true;
            }
            RoR2.Chat.AddMessage("Arena: every playable map is blacklisted. Allow a map in Mod Options before starting.");
            return false;
        }
    }
    [HarmonyPatch(typeof(RoR2.Run), "get_spawnWithPod")]
    internal static class NoArenaPods
    {
        private static void Postfix(ref bool __result)
        {
            if (Plugin.Active) __result = false;
        }
    }
    [HarmonyPatch(typeof(RoR2.FogDamageController), "FixedUpdate")]
    internal static class DisableArenaVoidFog
    {
        /// <summary>
        /// Returning false skips the fog tick whenever NoVoidFog holds.
        /// </summary>
        private static bool Prefix() => !ArenaMap.NoVoidFog;
    }
    // Stage exits never begin while the arena is active.
    [HarmonyPatch(typeof(SceneExitController), "Begin")]
    internal static class PreventArenaSceneExits
    {
        private static bool Prefix() => !Plugin.Active;
    }

    // Mission and void raid controllers stay idle while the arena is active.
    [HarmonyPatch]
    internal static class DisableArenaMissions
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Finds every MonoBehaviour in the game assembly whose name matches the same mission
            // rule ArenaMap uses, and patches its parameterless lifecycle methods.
            return typeof(Run).Assembly.GetTypes()
                .Where(t => typeof(UnityEngine.MonoBehaviour).IsAssignableFrom(t)
                    && (t.Name.Contains("MissionController") || t.Name == "VoidRaidGauntletController"))
                .SelectMany(t => t.GetMethods(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                .Where(m => !m.IsAbstract && !m.ContainsGenericParameters && m.GetParameters().Length == 0
                    && (m.Name == "OnStartServer" || m.Name == "Start" || m.Name == "FixedUpdate" || m.Name == "Update"))
                .Cast<System.Reflection.MethodBase>();
        }
        private static bool Prefix() => !Plugin.Active;
    }
}
