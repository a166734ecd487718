/*
 * Hooks DropInMultiplayer's static GiveCatchUpItems(NetworkUser) when that plugin is loaded, once
 * the game finishes loading. The hook is a Harmony prefix. During an active server-side Arena
 * match that has rules, it registers the user with ArenaMatch and skips DropIn's own catch-up.
 * Otherwise DropIn behaves as usual.
 */
using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ArenaPvP {
    sealed class ArenaDropInCompatibility : MonoBehaviour {
        Harmony patches;
        void Awake() { RoR2Application.onLoad += Install; }
        void Install() {
            if (!Chainloader.PluginInfos.TryGetValue("com.niwith.DropInMultiplayer", out var dropIn) || !dropIn.Instance) return;
            try {
                Type type = dropIn.Instance.GetType().Assembly.GetType("DropInMultiplayer.DropInMultiplayer", false);
                MethodInfo original = type == null ? null : AccessTools.Method(type, "GiveCatchUpItems", new Type[] { typeof(NetworkUser) });
                // The lookup requires a single NetworkUser parameter, a static method and a void
                // return. Anything else is treated as an unsupported DropIn build.
                if (original == null || !original.IsStatic || original.ReturnType != typeof(void)) throw new InvalidOperationException("Unverified DropIn catch-up method.");
                patches = new Harmony("com.alvalor.arenapvp.optional-dropin");
                patches.Patch(original, prefix: new HarmonyMethod(typeof(ArenaDropInCompatibility), nameof(ReplaceCatchup)));
                Plugin.Log("Optional DropIn catch-up compatibility enabled; admission/spawning remain owned by DropIn.");
            } catch (Exception error) {
                // Undoes any patch applied before the failure, so no half-installed hook remains.
                if (patches != null) patches.UnpatchSelf();
                Plugin.Warn("Optional DropIn integration unavailable: " + error.Message);
            }
        }
        static bool ReplaceCatchup(NetworkUser __0) {
            // Returning true lets DropIn run its original catch-up when no Arena match is running
            // here.
            if (!Plugin.Active || !NetworkServer.active || !ArenaMatch.Instance || ArenaMatch.Instance.Rules == null) return true;
            ArenaMatch.Instance.RegisterDropInUser(__0);
            return false;
        }
        void OnDestroy() { RoR2Application.onLoad -= Install; if (patches != null) patches.UnpatchSelf(); }
    }
}
