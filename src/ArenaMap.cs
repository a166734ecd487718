/*
 * Strips a loaded combat scene of non-arena content a little at a time: Update queues the active
 * scene's root objects, walks their hierarchies through a work queue under a per-frame step and
 * time budget, and hands each node to Sanitize. Sanitize leaves player-owned characters, their
 * projectiles and preserved vehicle seats alone, and registers scrappers with ArenaScrapper. It
 * disables mission and void raid controllers, turns off void fog where NoVoidFog holds, and
 * removes interactables as whole networked objects. Roots already scanned are skipped until a
 * ten-second full rescan clears that set, and InitialSweepComplete reports when both queues have
 * drained. On a server, a scene load also adds spawn points when the scene has none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
namespace ArenaPvP
{
    internal sealed class ArenaMap : MonoBehaviour
    {
        /// <summary>
        /// Unscaled time after which new roots may be queued again; batches are queued at least
        /// 0.75 s apart.
        /// </summary>
        private float nextSweep;
        /// <summary>
        /// Unscaled time of the next full rescan; zero forces one on the next sweep.
        /// </summary>
        private float nextFullSweep;
        /// <summary>
        /// Scene whose roots the queues currently hold; a different active scene resets all sweep
        /// state.
        /// </summary>
        private Scene scannedScene;
        /// <summary>
        /// Snapshot of NoVoidFog taken once per Update, so every node visited in that frame gets
        /// the same answer.
        /// </summary>
        private bool clearVoidFog;
        /// <summary>
        /// Cached delegate for Sanitize, so each Step call reuses one delegate instead of
        /// converting the method group again.
        /// </summary>
        private Func<Transform, int, int> visit;
        /// <summary>
        /// Set once both queues are empty after a pass; cleared whenever the scene changes or the
        /// plugin is inactive.
        /// </summary>
        internal static bool InitialSweepComplete { get; private set; }
        private void Awake()
        {
            visit = Sanitize;
            // Subscribed for the component's lifetime and removed in OnDestroy, so a destroyed
            // instance is not called.
            SceneManager.sceneLoaded += SceneLoaded;
        }
        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= SceneLoaded;
        }
        private void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (!Plugin.Active) return;
            // Drops all progress from the previous scene; the zeroed timers make the next Update
            // queue roots and run a full rescan at once.
            InitialSweepComplete = false;
            scannedScene = scene;
            scannedRoots.Clear();
            pendingRoots.Clear();
            work.Clear();
            removed.Clear();
            nextSweep = nextFullSweep = 0f;
            // Only the server adds spawn points.
            if (NetworkServer.active) EnsureSpawnPoints();
        }
        private void Update()
        {
            // While inactive, the queues are emptied every frame, so reactivation starts a fresh
            // sweep.
            if (!Plugin.Active)
            {
                InitialSweepComplete = false;
                scannedRoots.Clear();
                pendingRoots.Clear();
                work.Clear();
                removed.Clear();
                return;
            }
            var active = SceneManager.GetActiveScene();
            // Waits until the active scene is fully loaded and its SceneInfo belongs to that
            // scene, so roots of a half-loaded scene are not scanned.
            if (NetworkManager.IsSceneLoadingAsynchronously || !active.isLoaded || !SceneInfo.instance ||
                SceneInfo.instance.gameObject.scene != active)
                return;
            var def = SceneInfo.instance.sceneDef;
            // Menus and invalid scenes are not combat worlds.
            if (def && def.sceneType <= SceneType.Menu) return;
            // Catches scene changes SceneLoaded did not record, such as a load that happened while
            // the plugin was inactive.
            if (active != scannedScene)
            {
                InitialSweepComplete = false;
                scannedScene = active;
                scannedRoots.Clear();
                pendingRoots.Clear();
                work.Clear();
                removed.Clear();
                nextFullSweep = 0f;
            }
            // New roots are queued only when the previous batch is fully processed and 0.75 s have
            // passed, so two sweeps never interleave.
            if (Time.unscaledTime >= nextSweep && pendingRoots.Count == 0 && !work.Pending)
            {
                nextSweep = Time.unscaledTime + 0.75f;
                if (Time.unscaledTime >= nextFullSweep)
                {
                    // A low-rate full rescan catches objects that change after their root was first
                    // scanned, without rescanning every frame.
                    scannedRoots.Clear();
                    nextFullSweep = Time.unscaledTime + 10f;
                }
                // Destroyed roots are dropped from the set, so it does not hold dead references.
                scannedRoots.RemoveWhere(root => !root);
                roots.Clear();
                active.GetRootGameObjects(roots);
                // HashSet.Add returns false for roots already scanned, so only new roots are
                // queued.
                foreach (var root in roots)
                    if (scannedRoots.Add(root))
                        pendingRoots.Enqueue(root);
            }
            clearVoidFog = NoVoidFog;
            budget.Restart();
            const int nodesPerFrame = 384;
            const double frameBudgetMilliseconds = 2.0;
            int visited = 0;
            // Stops at 384 Step calls or 2 ms, whichever comes first, and the rest continues next
            // frame. Example: 1,000 steps that stay under the time limit take three frames, 384 +
            // 384 + 232.
            while (visited++ < nodesPerFrame && budget.Elapsed.TotalMilliseconds < frameBudgetMilliseconds)
            {
                if (!work.Pending)
                {
                    if (pendingRoots.Count == 0) break;
                    var root = pendingRoots.Dequeue();
                    // A root destroyed while it waited in the queue is skipped.
                    if (!root) continue;
                    work.Begin(root.transform);
                }
                work.Step(visit, childCount, child);
            }
            // removed is cleared only after a whole pass, so an object already removed in this
            // pass is not removed a second time.
            if (!work.Pending && pendingRoots.Count == 0)
            {
                InitialSweepComplete = true;
                removed.Clear();
            }
        }
        // Void fog is cleared on the arena scene and on both void stages.
        internal static bool NoVoidFog
        {
            get
            {
                if (!Plugin.Active) return false;
                var sceneDef = SceneCatalog.GetSceneDefForCurrentScene();
                // Falls back to the active scene's name when no SceneDef is registered for the
                // current scene.
                var sceneName = sceneDef ? sceneDef.baseSceneName : SceneManager.GetActiveScene().name;
                return sceneName == "arena" || sceneName == "voidstage"
                    || sceneName == "voidraid";
            }
        }
        /// <summary>
        /// Handles one hierarchy node and returns either -1 or the context, which becomes 1 when a
        /// mission or void raid controller is found on the node; the value goes back to work.Step.
        /// </summary>
        private int Sanitize(Transform node, int context)
        {
            // Nodes without a valid, loaded scene, such as objects already unloaded, are left
            // alone.
            if (!node || !node.gameObject.scene.IsValid() || !node.gameObject.scene.isLoaded) return -1;
            var master = node.GetComponent<CharacterMaster>();
            var body = node.GetComponent<CharacterBody>();
            // Player characters, and anything PlayerOwner traces back to a player or an active
            // arena bot, are kept.
            if (ArenaMatch.IsPlayerOrOwned(master) || (body && ArenaMatch.IsPlayerOrOwned(body.master))) return -1;

            if (node.GetComponent<VehicleSeat>() && ArenaWorldObjects.PreserveVehicle(node)) return -1;

            var projectile = node.GetComponent<ProjectileController>();
            // Projectiles fired by player-owned bodies are kept; ownerless projectiles fall
            // through to the checks below.
            if (projectile && projectile.owner)
            {
                var owner = projectile.owner.GetComponent<CharacterBody>();
                if (owner && ArenaMatch.IsPlayerOrOwned(owner.master)) return -1;
            }

            var scrapper = node.GetComponent<ScrapperController>();
            if (scrapper)
            {
                // Scrappers are kept and handed to ArenaScrapper instead of being removed as
                // interactables.
                ArenaScrapper.Track(scrapper);
                return -1;
            }

            // A reused list avoids allocating a new one for every node.
            components.Clear();
            node.GetComponents(components);
            // This first pass sets context before the second pass runs, so state machines on the
            // same node are disabled even when they come before the controller in component order.
            for (int index = 0; index < components.Count; ++index)
            {
                var component = components[index];
                if (!component) continue;
                if (component.GetType().Name.Contains("MissionController") || component.GetType().Name == "VoidRaidGauntletController")
                {
                    component.enabled = false;
                    context = 1;
                }
            }
            for (int index = 0; index < components.Count; ++index)
            {
                var component = components[index];
                if (!component) continue;
                // Any nonzero context, incoming or set above, disables state machines on this
                // node.
                if (context != 0 && component is EntityStateMachine)
                    component.enabled = false;
                var typeName = component.GetType().Name;

                // Only the void fog is neutralized; FogDamageController.SetActive(false) switches its
                // effects off before the component itself is disabled.
                if (clearVoidFog)
                {
                    if (component is FogDamageController || typeName == "FogBuffController")
                    {
                        if (component is FogDamageController fog) fog.SetActive(false);
                        component.enabled = false;
                    }
                }
                var volume = component as PostProcessVolume;
                // Spaces are stripped before the case-insensitive match, so a volume named "Void
                // Fog" matches as well as "VoidFog".
                if (clearVoidFog && volume && volume.name.Replace(" ", "").IndexOf("voidfog", StringComparison.OrdinalIgnoreCase) >= 0)
                    volume.enabled = false;

                // Interactables are removed as a whole networked object, whichever component names them.
                if (component is IInteractable)
                {
                    // The nearest NetworkIdentity at or above the component decides what is
                    // removed, so the whole networked object goes, not just the child that holds
                    // the interactable.
                    var identity = component.GetComponentInParent<NetworkIdentity>();
                    var disposable = identity ? identity.gameObject : component.gameObject;
                    if (removed.Add(disposable))
                    {
                        // Hide locally first, then send the authoritative destroy.
                        disposable.SetActive(false);
                        // Networked objects are destroyed only on the server; on a client they are
                        // only hidden here. Objects without a valid network id are destroyed
                        // locally.
                        if (identity && identity.netId != NetworkInstanceId.Invalid)
                        {
                            if (NetworkServer.active) NetworkServer.Destroy(disposable);
                        }
                        else UnityEngine.Object.Destroy(disposable);
                        // Stops at the first interactable it removes; an interactable already in
                        // removed lets the loop continue.
                        return -1;
                    }
                }
            }
            return context;
        }

        /// <summary>
        /// Adds up to 16 spawn points spread over the ground graph when the scene has none, using
        /// Golem-hull nodes that allow character spawns and are not inhibited.
        /// </summary>
        private static void EnsureSpawnPoints()
        {
            if (RoR2.SpawnPoint.readOnlyInstancesList.Count > 0 || !SceneInfo.instance || !SceneInfo.instance.groundNodes) return;
            var graph = SceneInfo.instance.groundNodes;
            var active = graph.GetActiveNodesForHullMaskWithFlagConditions(
                RoR2.HullMask.Golem, RoR2.Navigation.NodeFlags.None, RoR2.Navigation.NodeFlags.NoCharacterSpawn);
            if (active.Count == 0) return;
            var sampled = new List<Vector3>();
            // Samples about 100 nodes. With 2,350 active nodes the step is 23, which gives 103
            // samples; with fewer than 200 nodes the step is 1 and every node is used.
            int step = Math.Max(1, active.Count / 100);
            for (int index = 0; index < active.Count; index += step)
            {
                if (graph.GetNodePosition(active[index], out var point) && !RoR2.PlayerSpawnInhibitor.readOnlyInstancesList.Any(x => x && x.IsInhibiting(graph, active[index]))) sampled.Add(point);
            }
            var chosen = new List<Vector3>();
            // Seed with the median sampled node, then keep adding the node farthest from those chosen.
            int seedCount = Math.Min(16, sampled.Count);
            while (chosen.Count < seedCount)
            {
                var next = chosen.Count == 0 ? sampled[sampled.Count / 2] : sampled.OrderByDescending(
                    point => chosen.Min(existing => (point - existing).sqrMagnitude)).First();
                chosen.Add(next);
                // Removing the chosen sample keeps it from being picked again, where its distance
                // of zero would otherwise matter.
                sampled.Remove(next);
                RoR2.SpawnPoint.AddSpawnPoint(next, Quaternion.identity);
            }
        }
        private readonly HashSet<GameObject> scannedRoots = new HashSet<GameObject>();
        private readonly Queue<GameObject> pendingRoots = new Queue<GameObject>();
        private readonly HierarchyWorkQueue<Transform> work = new HierarchyWorkQueue<Transform>();
        private static readonly Func<Transform, int> childCount = node => node ? node.childCount : 0;
        private static readonly Func<Transform, int, Transform> child = (node, index) => node.GetChild(index);
        private readonly List<MonoBehaviour> components = new List<MonoBehaviour>();
        private readonly List<GameObject> roots = new List<GameObject>();
        private readonly HashSet<GameObject> removed = new HashSet<GameObject>();
        private readonly System.Diagnostics.Stopwatch budget = new System.Diagnostics.Stopwatch();
    }
}
