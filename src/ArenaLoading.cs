using System;
using System.Diagnostics;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace ArenaPvP {
    // Observes native scene and button state to warm maps and expose the actual loading handshake.
    internal sealed class ArenaLoading : MonoBehaviour {
        private int candidate = -1;
        private NetworkPreloadManager.ScenePreloadData ownedPreload;
        private string preloadKey;
        // A failed map warm-up is remembered per scene without blocking every other retry.
        private string failedPreloadKey;
        private float stableSince;
        /// <summary>
        /// Wall-clock seconds, unaffected by time scale or frame pauses during loads.
        /// </summary>
        private static double Now { get { return (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency; } }
        // Tracks whether a launch trace is running across lobby and run phases.
        private readonly LaunchTraceState trace = new LaunchTraceState();
        private bool stageReady, bodyReady, sceneReady, preloadStopped;
        private double started, nextWarning;

        private void Awake() {
            SceneManager.sceneLoaded += SceneLoaded;
            Run.onRunStartGlobal += RunStarted;
            Run.onRunDestroyGlobal += RunEnded;
            Stage.onStageStartGlobal += StageStarted;
        }

        private void OnDestroy() {
            SceneManager.sceneLoaded -= SceneLoaded;
            Run.onRunStartGlobal -= RunStarted;
            Run.onRunDestroyGlobal -= RunEnded;
            Stage.onStageStartGlobal -= StageStarted;
            ReleasePreload();
        }

        // The native-lobby phase resets loading diagnostics before preload and readiness checks run.
        private void Update() {
            // Native lobby observation is the earliest place we know a selected Arena lobby has launched.
            var waiting = ArenaLobby.Selected && PreGameController.instance && PreGameController.instance.isActiveAndEnabled
                ? PreGameController.instance : null;
            // A new lobby instance or state change reported as Begin restarts the trace clock.
            if (trace.Observe(waiting ? waiting.GetInstanceID() : 0, waiting ? waiting.NetworkpregameStateInternal : 0,
                    NetworkServer.active || NetworkClient.active, Plugin.Active) == LaunchTraceChange.Begin)
                ResetTrace("native lobby launch observed");
            if (!Plugin.Active && !waiting) {
                // Normal RoR2 must not retain a map accidentally started from a stale lobby vote.
                ReleasePreload();
                candidate = -1;
            }

            if (ArenaLobby.Selected && !Plugin.Active) {
                if (waiting && waiting.IsCharacterSwitchingCurrentlyAllowed()) {
                    // A stopped preload cannot resume, so it is dropped before warming again.
                    if (preloadStopped) {
                        // A preload halted earlier is discarded once character selection is open again.
                        ReleasePreload();
                        candidate = -1;
                    }
                    // Warm only a stable selection. Voting remains independent and never starts a map load.
                    var ballot = ArenaUI.Instance ? ArenaUI.Instance.CurrentBallot : null;
                    int requested = ballot == null ? -1 : ballot.SelectedMap;
                    // Any change restarts the one-second timer. Switching maps twice within a
                    // second starts no load.
                    if (requested != candidate) {
                        ReleasePreload();
                        candidate = requested;
                        stableSince = Time.unscaledTime;
                    }
                    if (requested >= 0 && Time.unscaledTime - stableSince >= 1f) Preload(SceneCatalog.GetSceneDef((SceneIndex) requested));
                } else {
                    // Halt warming once the lobby leaves character selection.
                    StopPreload();
                }
            } else if (!Plugin.Active && PreGameController.instance) {
                // Outside Arena, drop any warm-up and end the trace.
                ReleasePreload();
                candidate = -1;
                trace.Stop();
            }

            if (!trace.Active) return;
            if (!bodyReady && Plugin.Active) {
                // Every local participating user needs an active body before the launch counts as ready.
                bool any = false;
                bool ready = true;
                foreach (NetworkUser user in NetworkUser.readOnlyInstancesList) {
                    if (!user || user.localUser == null || !user.isParticipating) continue;
                    any = true;
                    var body = user.master ? user.master.GetBody() : null;
                    if (!body || !body.isActiveAndEnabled) ready = false;
                }
                if (stageReady && (!any || ready)) {
                    bodyReady = true;
                    Mark("local players ready");
                }
            }
            // Once stage and bodies are ready, tracing stops and no more warnings are logged.
            if (stageReady && bodyReady) { trace.Stop(); return; }
            if (Now >= nextWarning) {
                // Periodic warnings retain coverage for launches that stall after the initial handshake.
                nextWarning = Now + 10;
                int ready = 0, total = 0;
                foreach (NetworkUser user in NetworkUser.readOnlyInstancesList) {
                    // Only server-side connections are counted. A client logs ClientScene.ready
                    // instead.
                    if (!user || user.connectionToClient == null) continue;
                    total++;
                    if (user.connectionToClient.isReady) ready++;
                }
                Mark("waiting: nativeSceneLoading=" + NetworkManager.IsSceneLoadingAsynchronously
                    + ", sceneReady=" + sceneReady + ", stageReady=" + stageReady
                    + (NetworkServer.active ? ", readyConnections=" + ready + "/" + total : ", clientReady=" + ClientScene.ready));
            }
        }

        private void Preload(SceneDef map) {
            // Skips when preloading is off, this map is already warmed, or this map has failed
            // before.
            if (!map || !NetworkPreloadManager.Instance || !NetworkPreloadManager.cvUsePreloading.value
                || preloadKey == map.cachedName || failedPreloadKey == map.cachedName) return;
            ReleasePreload();
            // An entry already present belongs to native RoR2 and is left alone, not adopted.
            if (NetworkPreloadManager.scenePreloadRequestDictionary.ContainsKey(map.cachedName)) return;
            try {
                NetworkPreloadManager.StartNewScenePreload(map, true);
                // Ownership is recorded only if the start call actually created an entry.
                if (NetworkPreloadManager.scenePreloadRequestDictionary.TryGetValue(map.cachedName, out NetworkPreloadManager.ScenePreloadData data)) {
                    ownedPreload = data;
                    preloadKey = map.cachedName;
                    Plugin.Log("Arena background map preload: " + preloadKey + ".");
                }
            } catch (Exception e) {
                // The failure is remembered until the run ends, so this map is not retried every
                // frame.
                failedPreloadKey = map.cachedName;
                Plugin.Warn("Arena map preload could not start: " + e.Message);
            }
        }

        // Preserve a preload created by native RoR2; only disposal of Arena's entry is authorized.
        private void ReleasePreload() {
            // Disposes only if the dictionary still holds this exact object. An entry replaced
            // natively under the same key survives.
            if (preloadKey != null && ownedPreload != null
                && NetworkPreloadManager.scenePreloadRequestDictionary.TryGetValue(preloadKey, out NetworkPreloadManager.ScenePreloadData data)
                && data == ownedPreload) {
                NetworkPreloadManager.scenePreloadRequestDictionary.Remove(preloadKey);
                ownedPreload.Dispose();
            }
            preloadKey = null;
            ownedPreload = null;
            // Clearing the flag lets the next preload be stopped again.
            preloadStopped = false;
        }

        private void StopPreload() {
            // Stopping twice is a no-op. The entry stays registered until ReleasePreload.
            if (ownedPreload == null || preloadStopped) return;
            ownedPreload.StopCoroutine();
            preloadStopped = true;
        }

        private void ResetTrace(string phase) {
            stageReady = bodyReady = sceneReady = false;
            started = Now;
            nextWarning = started + 10;
            Mark(phase);
        }

        private void RunStarted(Run run) {
            if (!Plugin.Active) return;
            StopPreload();
            if (trace.EnterRun()) ResetTrace("Arena run observed");
            Mark("Arena run initialized");
        }

        private void SceneLoaded(Scene scene, LoadSceneMode mode) {
            if (trace.Active && Plugin.Active) {
                sceneReady = true;
                Mark("scene loaded: " + scene.name);
            }
        }

        private void StageStarted(Stage stage) {
            if (!Plugin.Active) return;
            if (trace.EnterRun()) ResetTrace("Arena stage observed");
            stageReady = true;
            Mark("native stage ready");
        }

        private void RunEnded(Run run) {
            trace.Stop();
            candidate = -1;
            // A run ending lets a previously failed map be retried.
            failedPreloadKey = null;
            ReleasePreload();
        }

        private void Mark(string phase) {
            Plugin.Log("Arena loading [" + (NetworkServer.active ? "server" : "client") + "] +"
                + (Now - started).ToString("0.000") + " s: " + phase + ".");
        }
    }

    internal enum LaunchTraceChange { None, Begin }

    // Remembers the last Arena lobby seen and whether a launch trace is running.
    internal sealed class LaunchTraceState {
        private int lobby, state;
        internal bool Active { get; private set; }

        internal LaunchTraceChange Observe(int lobbyInstanceId, int pregameState, bool networkActive, bool arenaActive) {
            if (!networkActive || lobbyInstanceId == 0) {
                // The lobby is gone once the run has started, so only outside a run does its
                // absence end the trace.
                if (!arenaActive) Active = false;
                lobby = state = 0;
                return LaunchTraceChange.None;
            }
            if (lobbyInstanceId == lobby && pregameState == state) return LaunchTraceChange.None;
            lobby = lobbyInstanceId;
            state = pregameState;
            Active = true;
            return LaunchTraceChange.Begin;
        }

        internal void Stop() {
            Active = false;
        }

        internal bool EnterRun() {
            if (Active) return false;
            return Active = true;
        }
    }
}
