/*
 * Loads the Arena mode into the game. It registers an Arena difficulty and its strings, and
 * applies the Harmony patch classes one at a time. It subscribes to run, death and body events and
 * adds the Arena components to the plug-in's object. The static fields are shared with the other
 * Arena classes. Active is true only in a run on the registered difficulty. The handlers forward
 * to ArenaMatch and ArenaLobby only on the server. OnDestroy undoes the subscriptions and patches.
 */
using System;
using BepInEx;
using HarmonyLib;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ArenaPvP
{
    /// <summary>
    /// The mod loader's entry and the only place that starts the plug-in's parts.
    /// </summary>
    [BepInPlugin("com.alvalor.arenapvp", "RiskOfArena", "1.0.0")]
    [BepInDependency("com.rune580.riskofoptions")]
    [BepInDependency("com.bepis.r2api")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this plug-in; Log
        /// and Warn drop messages while it is null.
        /// </summary>
        private static Plugin instance;
        private Harmony harmony;
        internal static ArenaConfig Settings;
        /// <summary>
        /// Invalid until Awake registers the difficulty, so Active stays false before then.
        /// </summary>
        internal static DifficultyIndex ArenaDifficulty = DifficultyIndex.Invalid;

        /// <summary>
        /// An Arena run exists, on the host and on clients, from Run.Start on.
        /// </summary>
        internal static bool Active => ArenaDifficulty != DifficultyIndex.Invalid && Run.instance && Run.instance.selectedDifficulty == ArenaDifficulty;

        internal static void Log(string message) { if (instance) instance.Logger.LogInfo(message); }
        internal static void Warn(string message) { if (instance) instance.Logger.LogWarning(message); }

        private void Awake()
        {
            instance = this;
            Settings = new ArenaConfig(Config);
            // The name token resolves to "Arena" through the string added just below.
            ArenaDifficulty = DifficultyAPI.AddDifficulty(new DifficultyDef(1f, "ARENA_PVP_DIFFICULTY_NAME", null, "ARENA_PVP_DIFFICULTY_DESCRIPTION", new Color(.9f, .3f, .25f), "arena", false));
            LanguageAPI.Add("ARENA_PVP_DIFFICULTY_NAME", "Arena");
            LanguageAPI.Add("ARENA_PVP_DIFFICULTY_DESCRIPTION", "Player versus player. Vote on a mode and a map, then fight other players for kills and rewards.");
            LanguageAPI.Add("ARENA_PVP_NAME", "Arena");
            LanguageAPI.Add("ARENA_PVP_DIED", "{0} died.");
            // The victim fills {0} and the winner {1}, so arguments go victim first.
            LanguageAPI.Add("ARENA_PVP_DEFEATED", "{1} defeated {0}.");
            LanguageAPI.Add("ARENA_PVP_BOT_SPAWNED", "{0} joined the arena.");
            LanguageAPI.Add("ARENA_PVP_SCRAPPER_BLOCKED", "{0} cannot scrap: the Arena scrapper has no reward to give now.");
            LanguageAPI.Add("ARENA_PVP_SCRAPPER_NAME", "Arena Scrapper");
            LanguageAPI.Add("ARENA_PVP_SCRAPPER_CONTEXT", "Scrap for rewards");
            ArenaTeams.Register();
            // One class at a time, so a class whose transpiler refuses changed IL only warns.
            harmony = new Harmony("com.alvalor.arenapvp");
            // Counts for the summary line logged at the end of Awake.
            int applied = 0, failed = 0;
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                // Only classes carrying [HarmonyPatch] directly are processed; others in the
                // assembly are skipped.
                if (!type.IsDefined(typeof(HarmonyPatch), false)) continue;
                try { harmony.CreateClassProcessor(type).Patch(); applied++; }
                catch (Exception error) { failed++; Warn("Patch " + type.Name + " was not applied: " + (error.InnerException ?? error).Message); }
            }
            // Subscribed before ArenaReplay, so a Play Again mode is read before it clears.
            Run.onRunStartGlobal += RunStarted;
            // Every handler added here is removed in OnDestroy.
            Run.onRunDestroyGlobal += RunDestroyed;
            GlobalEventManager.onCharacterDeathGlobal += CharacterDied;
            CharacterBody.onBodyStartGlobal += BodyStarted;
            gameObject.AddComponent<ArenaMatch>();
            gameObject.AddComponent<ArenaLobby>();
            gameObject.AddComponent<ArenaUI>();
            gameObject.AddComponent<ArenaMap>();
            gameObject.AddComponent<ArenaLoading>();
            gameObject.AddComponent<ArenaReplay>();
            gameObject.AddComponent<ArenaBots>();
            gameObject.AddComponent<ArenaBotMenu>();
            gameObject.AddComponent<ArenaTeams>();
            gameObject.AddComponent<ArenaScrapper>();
            gameObject.AddComponent<ArenaIndicatorAssets>();
            gameObject.AddComponent<ArenaLobbyPanel>();
            gameObject.AddComponent<ArenaAeroltCompatibility>();
            gameObject.AddComponent<ArenaDropInCompatibility>();
            Log("RiskOfArena loaded: config " + Config.ConfigFilePath + ", Arena difficulty " + (int)ArenaDifficulty + " and strings registered, " + applied + " patch classes applied" + (failed > 0 ? ", " + failed + " refused" : "") + ", components running.");
        }

        /// <summary>
        /// Called every frame, so handler setup is retried for as long as the plug-in runs.
        /// </summary>
        private void Update() { ArenaNetwork.EnsureHandlers(); }

        private void OnDestroy()
        {
            ArenaNetwork.Shutdown();
            ArenaStyle.Dispose();
            Run.onRunStartGlobal -= RunStarted;
            Run.onRunDestroyGlobal -= RunDestroyed;
            GlobalEventManager.onCharacterDeathGlobal -= CharacterDied;
            CharacterBody.onBodyStartGlobal -= BodyStarted;
            if (harmony != null) harmony.UnpatchSelf();
            if (instance == this) instance = null;
        }

        private static void RunStarted(Run run)
        {
            // Cleared at every run start, Arena or not, before the Active check.
            ArenaNetwork.ClearViews();
            if (!Active || !NetworkServer.active || !ArenaMatch.Instance) return;
            // A Play Again mode for this run wins; ?? calls LockMode only when ArenaReplay has
            // none.
            ArenaMode mode = ArenaReplay.ModeFor(run) ?? ArenaLobby.Instance.LockMode();
            ArenaMatch.Instance.Begin(new MatchSettings(Settings, mode));
        }

        private static void RunDestroyed(Run run)
        {
            ArenaNetwork.ClearViews();
            // Not gated on Active, so on the server any run's end closes the match and resets the
            // lobby.
            if (!NetworkServer.active) return;
            if (ArenaMatch.Instance) ArenaMatch.Instance.End();
            if (ArenaLobby.Instance) ArenaLobby.Instance.ResetAfterRun();
        }

        private static void CharacterDied(DamageReport report)
        {
            // Deaths and body spawns reach the match only in an Arena run, on the server, while a
            // match component exists.
            if (Active && NetworkServer.active && ArenaMatch.Instance) ArenaMatch.Instance.PlayerDied(report);
        }

        private static void BodyStarted(CharacterBody body)
        {
            if (Active && NetworkServer.active && ArenaMatch.Instance) ArenaMatch.Instance.BodySpawned(body);
        }
    }
}
