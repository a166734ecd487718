/*
 * Repeats the same game mode with a copied rule book after a run ends, on the server only. Prepare
 * takes a snapshot of the run's prefab, rule book, current scene and the next mode, and marks the
 * replay pending. Update then waits each frame until the old run is gone, the pregame controller
 * exists, no scene is loading and every present user's connection is ready, then calls BeginRun
 * once. While that run is being built, MapFor and ModeFor hand its map and mode to other code
 * through the static Instance. The onRunStartGlobal subscription clears the state when the run
 * starts.
 */
using System;
using BepInEx;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
namespace ArenaPvP {
	/// Starts one replacement Run once the old run has ended, applying
	/// the expected scene map and mode metadata only to that construction.
	internal sealed class ArenaReplay : MonoBehaviour {
		internal static ArenaReplay Instance;
		private Run oldRun, prefab, expectedRun;
		private RuleBook book;
		private SceneDef map;
		private ArenaMode mode;
		private bool pending, launching;
		private void Awake() {
			Instance = this;
			Run.onRunStartGlobal += RunStarted;
		}
		private void OnDestroy() {
			Run.onRunStartGlobal -= RunStarted;
			Clear();
			Instance = null;
		}
		internal bool Prepare(Run run, ArenaMode nextMode) {
			// Refuses a second request while one is pending, so an earlier snapshot is never
			// overwritten.
			if (!Plugin.Active || !NetworkServer.active || pending || !run || !NetworkSession.instance)
				return false;
			var runPrefab = GameModeCatalog.GetGameModePrefabComponent(run.gameModeIndex);
			var currentMap = SceneCatalog.GetSceneDefForCurrentScene();
			if (!runPrefab || !currentMap) return false;
			// The copy keeps the rules stable even after the old run and its rule book are
			// destroyed.
			book = new RuleBook(); book.Copy(run.ruleBook);
			oldRun = run; prefab = runPrefab; map = currentMap;
			mode = nextMode; pending = true; launching = false;
			return true;
		}
		private void Update() {
			if (!pending) return;
			if (!NetworkServer.active || !NetworkSession.instance) { Clear(); return; }
			if (launching) return;
			if (oldRun) return;
			// If some other run started while this one waited, the replay is dropped rather than
			// launching a second run.
			if (Run.instance) { Clear(); return; }
			var controller = PreGameController.instance;
			if (!controller || NetworkManager.IsSceneLoadingAsynchronously) return;
			// The replay is cancelled if the lobby no longer allows character switching.
			if (!controller.IsCharacterSwitchingCurrentlyAllowed()) { Clear(); return; }
			foreach (var user in NetworkUser.readOnlyInstancesList)
				if (ArenaNetwork.IsUserPresent(user) && user.connectionToClient != null && !user.connectionToClient.isReady)
					return;
			launching = true;
			try {
				expectedRun = NetworkSession.instance.BeginRun(prefab, book, prefab.GenerateSeedForNewRun());
			} catch (Exception error) { Clear(); Plugin.Warn("Play Again could not initialize the native run: " + error); return; }
			if (!expectedRun) { Clear(); Plugin.Warn("Play Again could not create a new run; the native lobby remains available."); }
		}
		/// <summary>
		/// expectedRun is still null while BeginRun is executing, so the run constructed inside
		/// that call already matches. After BeginRun returns, only that exact run matches.
		/// </summary>
		private bool Applies(Run run) { return pending && launching && (!expectedRun || expectedRun == run); }
		internal static SceneDef MapFor(Run run) { return Instance && Instance.Applies(run) ? Instance.map : null; }
		internal static ArenaMode? ModeFor(Run run) { return Instance && Instance.Applies(run) ? Instance.mode : (ArenaMode?)null; }
		private void RunStarted(Run run) { if (pending && Applies(run)) Clear(); }
		private void Clear() {
			pending = launching = false;
			oldRun = prefab = expectedRun = null;
			map = null;
			book = null;
		}
	}
}
