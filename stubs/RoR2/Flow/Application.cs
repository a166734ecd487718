// Stand-in for the game's (RoR2) application: start-up, the load event, the host's lobby and the game's network handlers.
using System;
using System.Collections.Generic;
using RoR2.Artifacts;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class RoR2Application : MonoBehaviour
    {
        public static RoR2Application instance { get; private set; }
        public static Action onLoad;
        public static bool loadFinished { get; private set; }
        private static bool sceneHooked;
        private static readonly HashSet<NetworkClient> handledClients = new HashSet<NetworkClient>();

        // Starts the game: the application object, content catalogs and the scene-content hook. // host control
        public static void Boot() // host control
        {
            if (!sceneHooked)
            {
                sceneHooked = true;
                // Scene content comes from WorldBuilder.Build when a scene is built, whereas the
                // game's stage scenes already carry their stage info, directors and spawn points.
                UnityEngine.SceneManagement.SceneManager.sceneBuilding += WorldBuilder.Build;
                EngineLoop.onReset += () => { loadFinished = false; handledClients.Clear(); Chat.Clear(); };
            }
            if (instance) return;
            var go = new GameObject("RoR2Application");
            DontDestroyOnLoad(go);
            go.AddComponent<Networking.NetworkPreloadManager>();
            go.AddComponent<UI.PauseManager>();
            instance = go.AddComponent<RoR2Application>();
            CommandArtifactManager.Init();
            WorldBuilder.RegisterAssets();
        }

        // Fires the game's load event (after the plug-ins have loaded). // host control
        public static void FireOnLoad() // host control
        {
            Boot();
            loadFinished = true;
            onLoad?.Invoke();
        }

        // Hosts a session: the server with its own client, the network session and the lobby scene. // host control
        public static NetworkSession HostLobby() // host control
        {
            Boot();
            if (!NetworkServer.active) NetworkServer.StartHost();
            if (!NetworkSession.instance)
            {
                var go = new GameObject("NetworkSession");
                DontDestroyOnLoad(go);
                go.AddComponent<NetworkSession>();
                NetworkServer.Spawn(go);
            }
            EnsureClientHandlers();
            SceneCatalog.ChangeScene("lobby");
            return NetworkSession.instance;
        }

        private void Update() => EnsureClientHandlers();

        // Every client gets the game's own message handlers (chat broadcasts, pickup lines).
        internal static void EnsureClientHandlers()
        {
            handledClients.RemoveWhere(c => !NetworkClient.allClients.Contains(c));
            foreach (var client in NetworkClient.allClients)
            {
                if (client == null || !handledClients.Add(client)) continue;
                client.RegisterHandler(Chat.BroadcastChatId, Chat.HandleBroadcastChat);
                GenericPickupController.RegisterClientHandler(client);
            }
        }
    }

    // Fills a loaded scene with its content: the lobby's controller, or a stage's navigation, directors and interactables.
    internal static class WorldBuilder
    {
        private const string scrapperKey = "RoR2/Base/Scrapper/iscScrapper.asset";
        private static readonly string[] spawnPointScenes = { "golemplains", "frozenwall", "arena", "lakes" };
        private static InteractableSpawnCard chestCard, teleporterCard, scrapperCard;
        private static CharacterSpawnCard lemurianCard;

        // The spawn cards and their prefabs (assets: copied by Instantiate, no messages of their own).
        private static void EnsureCards()
        {
            _ = SurvivorCatalog.survivorCount; // gives the survivor bodies their interactors
            if (chestCard && teleporterCard && scrapperCard && lemurianCard) return;
            var chest = Prefab("Chest1");
            chest.AddComponent<PurchaseInteraction>();
            chest.AddComponent<GenericDisplayNameProvider>().displayToken = "CHEST1_NAME";
            chestCard = Card<InteractableSpawnCard>("iscChest1", chest, 15);
            var teleporter = Prefab("Teleporter1");
            teleporter.AddComponent<TeleporterInteraction>();
            teleporter.AddComponent<SceneExitController>();
            teleporterCard = Card<InteractableSpawnCard>("iscTeleporter", teleporter, 0);
            var scrapper = Prefab("Scrapper");
            scrapper.AddComponent<ScrapperController>();
            var picker = scrapper.AddComponent<PickupPickerController>();
            picker.contextString = "SCRAPPER_CONTEXT";
            CommandArtifactManager.Init();
            picker.panelPrefab = CommandArtifactManager.commandCubePrefab.GetComponent<PickupPickerController>().panelPrefab;
            scrapper.AddComponent<GenericDisplayNameProvider>().displayToken = "SCRAPPER_NAME";
            scrapperCard = Card<InteractableSpawnCard>("iscScrapper", scrapper, 5);
            lemurianCard = Card<CharacterSpawnCard>("cscLemurian", MasterCatalog.FindMasterPrefab("LemurianMaster"), 20);
            Language.SetString("CHEST1_NAME", "Chest");
            Language.SetString("CHEST1_CONTEXT", "Open chest");
            Language.SetString("SCRAPPER_NAME", "Scrapper");
            Language.SetString("SCRAPPER_CONTEXT", "Use scrapper");
        }

        private static GameObject Prefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.isAssetRoot = true;
            prefab.AddComponent<NetworkIdentity>();
            return prefab;
        }

        private static T Card<T>(string name, GameObject prefab, int cost) where T : SpawnCard
        {
            // Card sets only the name, prefab and credit cost; the game's spawn cards also carry
            // settings such as hull size and required node flags.
            var card = ScriptableObject.CreateInstance<T>();
            card.name = name;
            card.prefab = prefab;
            card.directorCreditCost = cost;
            return card;
        }

        // The scrapper's spawn card is an addressable asset.
        internal static void RegisterAssets()
        {
            EnsureCards();
            Addressables.SetAsset(scrapperKey, scrapperCard);
        }

        internal static void Build(UnityEngine.SceneManagement.Scene scene)
        {
            SceneCatalog.OnSceneLoaded(scene);
            var def = SceneCatalog.GetSceneDefFromSceneName(scene.name);
            if (!def) return;
            if (def.cachedName == "lobby")
            {
                new GameObject("CharacterSelect").AddComponent<RoR2.UI.CharacterSelectController>();
                if (!NetworkServer.active) return;
                var lobby = new GameObject("PreGameController");
                lobby.AddComponent<PreGameController>();
                NetworkServer.Spawn(lobby);
                return;
            }
            if (def.sceneType == SceneType.Menu) return;
            EnsureCards();
            var root = new GameObject("SceneInfo");
            var info = root.AddComponent<SceneInfo>();
            info.sceneDef = def;
            // A generated grid here, not a node graph baked for the stage's terrain as the game's
            // stages have.
            info.groundNodes = Navigation.NodeGraph.CreateGrid(15, 10f);
            var stageInfo = root.AddComponent<ClassicStageInfo>();
            if (def.stageOrder > 0)
            {
                // A stage here draws only from chests and Lemurians, far fewer cards than the
                // game's stage pools.
                stageInfo.interactableCards.Add(chestCard);
                stageInfo.monsterCards.Add(lemurianCard);
            }
            root.AddComponent<DirectorCore>();
            root.AddComponent<SceneDirector>().teleporterSpawnCard = def.stageOrder > 0 ? teleporterCard : null;
            root.AddComponent<CombatDirector>();
            // Four spawn points at the corners, (-30, 0, -30) for i = 0 through (30, 0, 30) for i
            // = 3; the game's maps place their own.
            if (Array.IndexOf(spawnPointScenes, def.cachedName) >= 0)
                for (int i = 0; i < 4; i++)
                    SpawnPoint.AddSpawnPoint(new Vector3(i % 2 == 0 ? -30f : 30f, 0f, i < 2 ? -30f : 30f), Quaternion.identity);
            if (def.cachedName == "blackbeach") new GameObject("SpawnInhibitor").AddComponent<PlayerSpawnInhibitor>().radius = 15f;
            if (def.cachedName == "arena" || def.cachedName == "voidstage") new GameObject("FogController").AddComponent<FogDamageController>();
            if (def.cachedName == "voidstage") new GameObject("MissionController").AddComponent<VoidStageMissionController>();
            if (def.cachedName == "moon2") new GameObject("BatteryMissionController").AddComponent<MoonBatteryMissionController>();
            if (def.cachedName == "voidraid") new GameObject("VoidRaidGauntletController").AddComponent<VoidRaidGauntletController>();
            if (!NetworkServer.active) return;
            if (def.cachedName == "voidstage")
            {
                // Placed with the map: a chest, a scrapper and a seat nobody rides.
                chestCard.DoSpawn(new Vector3(20f, 0f, 0f), Quaternion.identity, null);
                scrapperCard.DoSpawn(new Vector3(-20f, 0f, 0f), Quaternion.identity, null);
                new GameObject("Seat", typeof(NetworkIdentity)).AddComponent<VehicleSeat>();
            }
            var stage = new GameObject("Stage");
            stage.AddComponent<Stage>().sceneDef = def;
            NetworkServer.Spawn(stage);
        }
    }
}
