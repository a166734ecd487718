// Stand-in for the game's (RoR2) run: the session object that picks stages, owns player masters and ends the game.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;
        private static readonly System.Random seedSource = new System.Random();

        public GameModeIndex gameModeIndex = GameModeIndex.Invalid;
        public RuleBook ruleBook = new RuleBook();
        public ulong seed;
        public Xoroshiro128Plus runRNG, nextStageRng, stageRng;
        public SceneDef nextStageScene;
        public int stageClearCount;
        public float fixedTime;
        public readonly HashSet<ItemIndex> availableItems = new HashSet<ItemIndex>();
        public readonly HashSet<EquipmentIndex> availableEquipment = new HashSet<EquipmentIndex>();
        public readonly Dictionary<NetworkUserId, CharacterMaster> userMasters = new Dictionary<NetworkUserId, CharacterMaster>();
        private bool playerSeenAlive;
        private float gameOverAt = -1f;

        public DifficultyIndex selectedDifficulty => ruleBook.FindDifficulty();
        public bool isGameOverServer => gameOverAt >= 0f;
        public virtual bool spawnWithPod => true;

        // The run is the current one from the moment it exists (its rules are already set), before it starts.
        private void Awake() => instance = this;

        public virtual ulong GenerateSeedForNewRun()
        {
            lock (seedSource) return (ulong)seedSource.Next() << 32 | (uint)seedSource.Next();
        }

        public bool IsExpansionEnabled(ExpansionDef expansion) => !expansion || ruleBook.IsChoiceActive(expansion.enabledChoice);

        // Player masters, available content and the first stage's pick; the run-start listeners; then the first stage.
        public void Start()
        {
            instance = this;
            runRNG = new Xoroshiro128Plus(seed);
            nextStageRng = new Xoroshiro128Plus(runRNG.nextUlong);
            stageRng = new Xoroshiro128Plus(runRNG.nextUlong);
            BuildAvailableContent();
            if (NetworkServer.active)
            {
                foreach (var user in NetworkUser.readOnlyInstancesList.ToArray()) SetupUserCharacterMaster(user);
                PickNextStageScene();
            }
            onRunStartGlobal?.Invoke(this);
            if (!NetworkServer.active) return;
            AdvanceStage(nextStageScene);
        }

        private void BuildAvailableContent()
        {
            availableItems.Clear();
            availableEquipment.Clear();
            for (int i = 0; i < ItemCatalog.itemCount; i++)
            {
                var item = ItemCatalog.GetItemDef((ItemIndex)i);
                if (!item.hidden && !item.ContainsTag(ItemTag.WorldUnique) && IsExpansionEnabled(item.requiredExpansion)) availableItems.Add(item.itemIndex);
            }
            for (int i = 0; i < EquipmentCatalog.equipmentCount; i++)
            {
                var equipment = EquipmentCatalog.GetEquipmentDef((EquipmentIndex)i);
                if (equipment.canDrop && IsExpansionEnabled(equipment.requiredExpansion)) availableEquipment.Add(equipment.equipmentIndex);
            }
        }

        // Picks the next ordinary stage (one with a stage order) whose expansion is on.
        public void PickNextStageScene()
        {
            var current = SceneCatalog.GetSceneDefForCurrentScene();
            var choices = new List<SceneDef>();
            for (int i = 0; i < SceneCatalog.sceneDefCount; i++)
            {
                var scene = SceneCatalog.GetSceneDef((SceneIndex)i);
                if (scene.stageOrder > 0 && scene != current && IsExpansionEnabled(scene.requiredExpansion)) choices.Add(scene);
            }
            nextStageScene = choices.Count > 0 ? choices[nextStageRng.RangeInt(0, choices.Count)] : null;
        }

        // Server: loads the stage's scene for everyone.
        public void AdvanceStage(SceneDef scene)
        {
            if (!NetworkServer.active || !scene) return;
            if (Stage.instance) stageClearCount++;
            playerSeenAlive = false;
            stageRng = new Xoroshiro128Plus(runRNG.nextUlong);
            SceneCatalog.ChangeScene(scene.cachedName);
        }

        // Server: a master (with the user's chosen body) for a user taking part in the run.
        public CharacterMaster SetupUserCharacterMaster(NetworkUser user)
        {
            if (!NetworkServer.active || !user) return null;
            if (userMasters.TryGetValue(user.id, out var existing) && existing)
            {
                // A returning player takes back their master.
                existing.playerCharacterMasterController.LinkToNetworkUserServer(user);
                user.masterObject = existing.gameObject;
                return existing;
            }
            var prefab = MasterCatalog.FindMasterPrefab("PlayerMaster");
            if (!prefab) return null;
            var go = Instantiate(prefab);
            go.name = prefab.name;
            var master = go.GetComponent<CharacterMaster>();
            go.GetComponent<PlayerCharacterMasterController>().LinkToNetworkUserServer(user);
            master.bodyPrefab = user.GetBodyPrefab();
            master.teamIndex = TeamIndex.Player;
            DontDestroyOnLoad(go);
            NetworkServer.Spawn(go);
            user.masterObject = go;
            userMasters[user.id] = master;
            if (ruleBook.GetRuleChoice(RuleCatalog.FindRuleDef("Misc.StartingMoney"))?.extraData is uint money) master.money = money;
            return master;
        }

        // Server: a user who joins during the run gets a master and, on a live stage, a body.
        internal void OnUserAdded(NetworkUser user)
        {
            var master = SetupUserCharacterMaster(user);
            if (master && Stage.instance) Stage.instance.RespawnCharacter(master);
        }

        private void FixedUpdate()
        {
            fixedTime += Time.fixedDeltaTime;
            if (!NetworkServer.active) return;
            if (gameOverAt >= 0f)
            {
                if (fixedTime >= gameOverAt && NetworkSession.instance) NetworkSession.instance.EndRun();
                return;
            }
            var masters = userMasters.Values.Where(m => m).ToArray();
            bool anyAlive = masters.Any(m => m.GetBody() && m.GetBody().healthComponent && m.GetBody().healthComponent.alive);
            playerSeenAlive |= anyAlive;
            // Every player is down and none is kept alive by its master: the run is lost.
            if (playerSeenAlive && masters.Length > 0 && !anyAlive && !masters.Any(m => m.preventGameOver || m.hasBody)) BeginGameOver();
        }

        // Server: announces the loss and returns to the lobby three seconds later.
        public void BeginGameOver()
        {
            if (!NetworkServer.active || gameOverAt >= 0f) return;
            gameOverAt = fixedTime + 3f;
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "GAME_OVER" });
        }

        private void OnDestroy()
        {
            if (instance != this) return;
            foreach (var master in userMasters.Values) if (master) Destroy(master.gameObject);
            onRunDestroyGlobal?.Invoke(this);
            instance = null;
        }
    }

    public enum GameModeIndex
    {
        Invalid = -1
    }

    // The game modes: one, the classic run, as an inactive prefab.
    public static partial class GameModeCatalog
    {
        private static Run classic;

        public static Run GetGameModePrefabComponent(GameModeIndex index)
        {
            if (index != 0) return null;
            if (!classic)
            {
                var go = new GameObject("ClassicRun");
                go.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent<NetworkIdentity>();
                classic = go.AddComponent<Run>();
                classic.gameModeIndex = 0;
            }
            return classic;
        }
    }

    // Server session that starts and ends runs.
    public partial class NetworkSession : NetworkBehaviour
    {
        public static NetworkSession instance { get; private set; }

        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }

        // Server: a live run of the prefab's type with the lobby's rules and seed; it starts on the next frame.
        public Run BeginRun(Run runPrefabComponent, RuleBook ruleBook, ulong seed)
        {
            if (!NetworkServer.active || !runPrefabComponent || Run.instance) return null;
            var go = new GameObject(runPrefabComponent.gameObject.name);
            go.SetActive(false);
            go.AddComponent<NetworkIdentity>();
            var run = (Run)go.AddComponent(runPrefabComponent.GetType());
            run.gameModeIndex = runPrefabComponent.gameModeIndex;
            run.ruleBook = new RuleBook();
            run.ruleBook.Copy(ruleBook);
            run.seed = seed;
            DontDestroyOnLoad(go);
            go.SetActive(true);
            NetworkServer.Spawn(go);
            return run;
        }

        // Server: ends the run (gone before the lobby scene replaces the stage) and goes back to the lobby.
        public void EndRun()
        {
            if (!NetworkServer.active) return;
            if (Run.instance) DestroyImmediate(Run.instance.gameObject);
            SceneCatalog.ChangeScene("lobby");
        }
    }

    // xoroshiro128+ random numbers, seeded through splitmix64.
    public partial class Xoroshiro128Plus
    {
        private ulong state0, state1;

        public Xoroshiro128Plus(ulong seed)
        {
            state0 = SplitMix(ref seed);
            state1 = SplitMix(ref seed);
        }

        private static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        public ulong nextUlong
        {
            get
            {
                ulong s0 = state0, s1 = state1, result = s0 + s1;
                s1 ^= s0;
                state0 = (s0 << 55 | s0 >> 9) ^ s1 ^ (s1 << 14);
                state1 = s1 << 36 | s1 >> 28;
                return result;
            }
        }

        public float nextNormalizedFloat => (nextUlong >> 40) / (float)(1 << 24);

        public float RangeFloat(float min, float max) => min + (max - min) * nextNormalizedFloat;

        // An integer in [min, max).
        public int RangeInt(int min, int max) => max <= min ? min : min + (int)(nextUlong % (ulong)(max - min));

        public T NextElementUniform<T>(IList<T> list) => list[RangeInt(0, list.Count)];
    }
}
