// Stand-in for the game's (RoR2) directors: spawn cards and requests, placement on ground nodes, stage and combat directors.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class DirectorPlacementRule
    {
        public enum PlacementMode
        {
            Direct,
            Approximate,
            Random,
            NearestNode
        }

        public PlacementMode placementMode;
        public Vector3 position;
        public float minDistance, maxDistance;
    }

    public partial class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;
        public Xoroshiro128Plus rng;
        public GameObject summonerBodyObject;
        public TeamIndex? teamIndexOverride;
        public Action<SpawnCard.SpawnResult> onSpawnedServer;

        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Xoroshiro128Plus rng)
        {
            this.spawnCard = spawnCard;
            this.placementRule = placementRule;
            this.rng = rng;
        }
    }

    // What to spawn: a copy of the prefab (an inactive template) at the chosen spot.
    public partial class SpawnCard : ScriptableObject
    {
        public GameObject prefab;
        public int directorCreditCost = 10;

        public partial struct SpawnResult
        {
            public GameObject spawnedInstance;
            public DirectorSpawnRequest spawnRequest;
            public Vector3 position;
            public bool success;
        }

        public SpawnResult DoSpawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest directorSpawnRequest)
        {
            var result = Spawn(position, rotation, directorSpawnRequest);
            result.spawnRequest = directorSpawnRequest;
            result.position = position;
            result.success = result.spawnedInstance;
            directorSpawnRequest?.onSpawnedServer?.Invoke(result);
            return result;
        }

        protected virtual SpawnResult Spawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest request)
        {
            if (!prefab) return default;
            var go = Instantiate(prefab, position, rotation);
            go.name = prefab.name;
            go.SetActive(true);
            if (NetworkServer.active) NetworkServer.Spawn(go);
            return new SpawnResult { spawnedInstance = go };
        }
    }

    public partial class InteractableSpawnCard : SpawnCard
    {
    }

    // Spawns a master (prefab) on the request's team, with its body at the spot.
    public partial class CharacterSpawnCard : SpawnCard
    {
        protected override SpawnResult Spawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest request)
        {
            var result = base.Spawn(position, rotation, request);
            var master = result.spawnedInstance ? result.spawnedInstance.GetComponent<CharacterMaster>() : null;
            if (!master) return result;
            master.teamIndex = request?.teamIndexOverride ?? TeamIndex.Monster;
            var body = master.SpawnBody(position, rotation);
            // This makes the body's object the spawnedInstance that onSpawnedServer and
            // TrySpawnObject's caller receive; in the game, a character card's spawnedInstance is
            // the master's object.
            result.spawnedInstance = body ? body.gameObject : null;
            return result;
        }
    }

    // Places spawn requests on the scene's ground nodes.
    public partial class DirectorCore : MonoBehaviour
    {
        public static DirectorCore instance { get; private set; }
        private readonly HashSet<int> occupiedNodes = new HashSet<int>();

        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }

        public GameObject TrySpawnObject(DirectorSpawnRequest directorSpawnRequest)
        {
            var card = directorSpawnRequest?.spawnCard;
            var rule = directorSpawnRequest?.placementRule;
            if (!card || rule == null) return null;
            var rng = directorSpawnRequest.rng ?? (Run.instance ? Run.instance.stageRng : new Xoroshiro128Plus(0UL));
            var position = rule.position;
            if (rule.placementMode != DirectorPlacementRule.PlacementMode.Direct)
            {
                var graph = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
                if (!graph) return null;
                var forbidden = card is InteractableSpawnCard ? NodeFlags.NoChestSpawn : NodeFlags.NoCharacterSpawn;
                var nodes = graph.GetActiveNodesForHullMaskWithFlagConditions(HullMask.Human, NodeFlags.None, forbidden)
                    .Where(node => !occupiedNodes.Contains(node.nodeIndex) && InRange(graph, node, rule)).ToList();
                if (nodes.Count == 0) return null;
                var chosen = rule.placementMode == DirectorPlacementRule.PlacementMode.NearestNode
                    ? nodes.OrderBy(n => graph.GetNodePosition(n, out var p) ? (p - rule.position).sqrMagnitude : 0f).First()
                    : rng.NextElementUniform(nodes);
                graph.GetNodePosition(chosen, out position);
                if (card is InteractableSpawnCard) occupiedNodes.Add(chosen.nodeIndex);
            }
            return card.DoSpawn(position, Quaternion.Euler(0f, rng.RangeFloat(0f, 360f), 0f), directorSpawnRequest).spawnedInstance;
        }

        // host control: a summon next to the summoner (none: a spawn from the world), asked of the director as summoning
        // skills and items ask; the minion joins the summoner's team and is owned by its master. The body, or null.
        public static GameObject Summon(CharacterBody summoner, string masterName)
        {
            var prefab = MasterCatalog.FindMasterPrefab(masterName);
            if (!instance || !prefab) return null;
            var card = ScriptableObject.CreateInstance<CharacterSpawnCard>();
            card.name = "csc" + masterName;
            card.prefab = prefab;
            var rule = new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Approximate, position = summoner ? summoner.footPosition : Vector3.zero, maxDistance = 30f };
            var request = new DirectorSpawnRequest(card, rule, null) { summonerBodyObject = summoner ? summoner.gameObject : null };
            if (summoner && summoner.master)
            {
                request.teamIndexOverride = summoner.teamComponent ? summoner.teamComponent.teamIndex : TeamIndex.None;
                request.onSpawnedServer = result =>
                {
                    var minion = result.spawnedInstance ? result.spawnedInstance.GetComponent<CharacterBody>() : null;
                    if (minion && minion.master && minion.master.minionOwnership) minion.master.minionOwnership.SetOwner(summoner.master);
                };
            }
            return instance.TrySpawnObject(request);
        }

        private static bool InRange(NodeGraph graph, NodeGraph.NodeIndex node, DirectorPlacementRule rule)
        {
            if (rule.placementMode != DirectorPlacementRule.PlacementMode.Approximate) return true;
            graph.GetNodePosition(node, out var position);
            float distance = (position - rule.position).magnitude;
            return distance >= rule.minDistance && distance <= rule.maxDistance;
        }
    }

    // The stage's spawn cards and director budgets.
    public partial class ClassicStageInfo : MonoBehaviour
    {
        public static ClassicStageInfo instance { get; private set; }
        public List<InteractableSpawnCard> interactableCards = new List<InteractableSpawnCard>();
        public List<CharacterSpawnCard> monsterCards = new List<CharacterSpawnCard>();
        public int sceneDirectorInteractibleCredits = 30;

        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }
    }

    // Server: fills a new stage with interactables once, from the stage info's cards and credits.
    public partial class SceneDirector : MonoBehaviour
    {
        public InteractableSpawnCard teleporterSpawnCard;

        private void Start()
        {
            if (!NetworkServer.active || !DirectorCore.instance) return;
            var info = ClassicStageInfo.instance;
            var rng = Run.instance ? new Xoroshiro128Plus(Run.instance.stageRng.nextUlong) : new Xoroshiro128Plus(1UL);
            var random = new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Random };
            if (teleporterSpawnCard) DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(teleporterSpawnCard, random, rng));
            if (!info || info.interactableCards.Count == 0) return;
            int credits = info.sceneDirectorInteractibleCredits;
            for (int tries = 0; tries < 20 && credits > 0; tries++)
            {
                var card = rng.NextElementUniform(info.interactableCards);
                if (card.directorCreditCost > credits) continue;
                credits -= card.directorCreditCost;
                DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card, random, rng));
            }
        }
    }

    // Server: earns credits over time and spends them on monsters from the stage info.
    public partial class CombatDirector : MonoBehaviour
    {
        public float creditMultiplier = 1f;
        public float monsterCredit;
        private Xoroshiro128Plus rng;

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !Run.instance || !DirectorCore.instance || !ClassicStageInfo.instance) return;
            var cards = ClassicStageInfo.instance.monsterCards;
            if (cards.Count == 0) return;
            rng ??= new Xoroshiro128Plus(Run.instance.stageRng.nextUlong);
            float difficulty = DifficultyCatalog.GetDifficultyDef(Run.instance.selectedDifficulty)?.scalingValue ?? 1f;
            monsterCredit += Time.fixedDeltaTime * creditMultiplier * (0.5f + 0.25f * difficulty);
            var card = rng.NextElementUniform(cards);
            if (monsterCredit < card.directorCreditCost) return;
            monsterCredit -= card.directorCreditCost;
            DirectorCore.instance.TrySpawnObject(new DirectorSpawnRequest(card,
                new DirectorPlacementRule { placementMode = DirectorPlacementRule.PlacementMode.Random }, rng) { teamIndexOverride = TeamIndex.Monster });
        }
    }
}
