// Stand-in for the game's (RoR2) scenes: scene definitions and catalog, the scene info and the stage.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RoR2
{
    public enum SceneType
    {
        Invalid = -1,
        Menu,
        Stage,
        Cutscene,
        Intermission,
        Intro,
        UI
    }

    public enum SceneIndex
    {
        Invalid = -1
    }

    public partial class SceneDef : ScriptableObject
    {
        public SceneIndex sceneDefIndex = SceneIndex.Invalid;
        public string cachedName, baseSceneName, nameToken;
        public SceneType sceneType;
        public int stageOrder;
        public bool isOfflineScene, suppressPlayerEntry, blockOrbitalSkills;
        public ExpansionDef requiredExpansion;
        public Texture previewTexture;
        public AssetReference previewTextureReference;
    }

    public static partial class SceneCatalog
    {
        // name:type:stageOrder[:expansion]:display name
        private static readonly string[] content =
        {
            "title:Menu:0::Title", "lobby:Menu:0::Lobby",
            "golemplains:Stage:1::Titanic Plains", "blackbeach:Stage:1::Distant Roost", "foggyswamp:Stage:2::Wetland Aspect",
            "frozenwall:Stage:3::Rallypoint Delta", "snowyforest:Stage:1:DLC1:Siphoned Forest", "lakes:Stage:1:DLC2:Verdant Falls",
            "arena:Intermission:0::Void Fields", "bazaar:Intermission:0::Bazaar Between Time",
            "voidstage:Stage:0:DLC1:Void Locus", "voidraid:Stage:0:DLC1:The Planetarium", "moon2:Stage:0::Commencement",
        };
        private static SceneDef[] defs;

        private static SceneDef[] Defs
        {
            get
            {
                // This stub builds the scene list from the fixed table above the first time it is
                // needed, while the game fills its scene catalog from SceneDef assets when content
                // loads.
                if (defs != null) return defs;
                defs = new SceneDef[content.Length];
                for (int i = 0; i < content.Length; i++)
                {
                    var parts = content[i].Split(':');
                    var def = ScriptableObject.CreateInstance<SceneDef>();
                    def.name = def.cachedName = def.baseSceneName = parts[0];
                    def.sceneDefIndex = (SceneIndex)i;
                    def.sceneType = (SceneType)Enum.Parse(typeof(SceneType), parts[1]);
                    def.stageOrder = int.Parse(parts[2]);
                    def.requiredExpansion = parts[3] != "" ? ExpansionCatalog.Find(parts[3]) : null;
                    // The game reads blockOrbitalSkills from each scene's own asset; this stub
                    // instead sets it true for every scene with stage order 0 and false for all
                    // the others.
                    def.blockOrbitalSkills = def.stageOrder == 0;
                    def.previewTextureReference = new AssetReferenceTexture("RoR2/Base/" + parts[0] + "/texScenePreview" + parts[0] + ".png");
                    def.nameToken = "MAP_" + parts[0].ToUpperInvariant() + "_TITLE";
                    Language.SetString(def.nameToken, parts[4]);
                    defs[i] = def;
                }
                EngineLoop.onReset -= Clear;
                EngineLoop.onReset += Clear;
                return defs;
            }
        }

        private static void Clear() => defs = null;

        public static int sceneDefCount => Defs.Length;
        public static SceneDef mostRecentSceneDef { get; private set; }

        public static SceneDef GetSceneDef(SceneIndex index) => index >= 0 && (int)index < Defs.Length ? Defs[(int)index] : null;
        public static SceneDef GetSceneDefFromSceneName(string name) => Defs.FirstOrDefault(d => d.cachedName == name);
        public static SceneIndex FindSceneIndex(string name) => GetSceneDefFromSceneName(name)?.sceneDefIndex ?? SceneIndex.Invalid;
        public static SceneDef GetSceneDefForCurrentScene() => GetSceneDefFromSceneName(SceneManager.GetActiveScene().name);

        // Loads a scene by name; the scene-load hook fills its content. // host control
        public static void ChangeScene(string sceneName) // host control
        {
            NetworkManager.IsSceneLoadingAsynchronously = true;
            try { SceneManager.LoadScene(sceneName); }
            finally { NetworkManager.IsSceneLoadingAsynchronously = false; }
        }

        internal static void OnSceneLoaded(Scene scene)
        {
            mostRecentSceneDef = GetSceneDefFromSceneName(scene.name);
        }
    }

    // The loaded scene's definition and ground navigation.
    public partial class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        public SceneDef sceneDef;
        public NodeGraph groundNodes;

        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }
    }

    // The live stage: announces itself and brings the players' bodies in.
    public partial class Stage : NetworkBehaviour
    {
        public static Stage instance { get; private set; }
        public static event Action<Stage> onStageStartGlobal;
        public static event Action<Stage> onServerStageBegin;
        public SceneDef sceneDef;
        public float entryTime;

        private void Awake() => instance = this;
        private void OnDestroy() { if (instance == this) instance = null; }

        private void Start()
        {
            entryTime = Run.instance ? Run.instance.fixedTime : 0f;
            foreach (var user in LocalUserManager.readOnlyLocalUsersList)
                if (!user.cameraRigController) CameraRigController.Create(user);
            onStageStartGlobal?.Invoke(this);
            if (!NetworkServer.active) return;
            onServerStageBegin?.Invoke(this);
            if (!Run.instance || (sceneDef && sceneDef.suppressPlayerEntry)) return;
            foreach (var master in Run.instance.userMasters.Values.ToArray())
                if (master) RespawnCharacter(master);
        }

        // Server: a body for the master at a free spawn point, else a random open ground node.
        public void RespawnCharacter(CharacterMaster master)
        {
            if (!NetworkServer.active || !master) return;
            Vector3 position = Vector3.zero;
            var point = SpawnPoint.readOnlyInstancesList.FirstOrDefault(p => p && !p.consumed);
            var graph = SceneInfo.instance ? SceneInfo.instance.groundNodes : null;
            var nodes = graph ? graph.GetActiveNodesForHullMaskWithFlagConditions(HullMask.Human, NodeFlags.None, NodeFlags.NoCharacterSpawn) : new List<NodeGraph.NodeIndex>();
            if (point)
            {
                point.consumed = true;
                position = point.transform.position;
            }
            else if (nodes.Count > 0) graph.GetNodePosition(Run.instance.stageRng.NextElementUniform(nodes), out position);
            var rotation = Quaternion.Euler(0f, Run.instance ? Run.instance.stageRng.RangeFloat(0f, 360f) : 0f, 0f);
            var body = master.Respawn(position, rotation);
            if (body && Run.instance.spawnWithPod) SurvivorPodController.Create(body, position);
        }
    }

    // The drop pod a body arrives in; it opens after a moment and is left behind.
    public partial class SurvivorPodController : MonoBehaviour
    {
        public CharacterBody passenger;
        public float openAt;
        public bool isOpen;

        public static SurvivorPodController Create(CharacterBody body, Vector3 position)
        {
            var go = new GameObject("SurvivorPod");
            go.transform.position = position;
            var pod = go.AddComponent<SurvivorPodController>();
            pod.passenger = body;
            // This stub's pod only sets isOpen one second after it is created, whereas the game's
            // pod goes through descent and release entity states.
            pod.openAt = Time.time + 1f;
            return pod;
        }

        private void FixedUpdate()
        {
            if (!isOpen && Time.time >= openAt) isOpen = true;
        }
    }
}
