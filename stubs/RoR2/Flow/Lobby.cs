// Stand-in for the game's (RoR2) lobby: the pre-game controller with its rule book, network users and local users.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class PreGameController : NetworkBehaviour
    {
        public enum PregameState
        {
            Idle,
            Launching,
            Launched
        }

        public static PreGameController instance { get; private set; }
        public const float launchDelay = 0.5f;
        public GameModeIndex gameModeIndex = 0;
        public RuleBook ruleBook { get; } = new RuleBook();
        public RuleBook readOnlyRuleBook => ruleBook;
        public int NetworkpregameStateInternal { get; private set; }
        public PregameState pregameState => (PregameState)NetworkpregameStateInternal;
        private float launchAt;
        // The host's choices carry over to the next lobby of the session, as the game keeps them.
        private static RuleBook kept;

        private void Awake()
        {
            instance = this;
            if (kept != null) ruleBook.Copy(kept);
            EngineLoop.onReset -= Forget;
            EngineLoop.onReset += Forget;
        }

        private static void Forget() => kept = null;
        private void OnDestroy() { if (instance == this) instance = null; }

        public bool IsCharacterSwitchingCurrentlyAllowed() => pregameState == PregameState.Idle;

        // Server: locks the lobby; the run begins launchDelay seconds later.
        public void StartLaunch()
        {
            if (!NetworkServer.active || pregameState != PregameState.Idle) return;
            NetworkpregameStateInternal = (int)PregameState.Launching;
            launchAt = Time.unscaledTime + launchDelay;
        }

        private void Update()
        {
            if (pregameState != PregameState.Launching || Time.unscaledTime < launchAt || !NetworkServer.active) return;
            NetworkpregameStateInternal = (int)PregameState.Launched;
            var prefab = GameModeCatalog.GetGameModePrefabComponent(gameModeIndex);
            if (NetworkSession.instance && prefab) NetworkSession.instance.BeginRun(prefab, ruleBook, prefab.GenerateSeedForNewRun());
        }

        // Server: sets one rule of the lobby's rule book.
        public void ApplyChoice(RuleChoiceDef choice)
        {
            if (!NetworkServer.active || !IsCharacterSwitchingCurrentlyAllowed()) return;
            ruleBook.ApplyChoice(choice);
            (kept = kept ?? new RuleBook()).Copy(ruleBook);
        }

        // Picks the lobby's difficulty. // host control
        public bool SetDifficulty(DifficultyIndex difficulty) // host control
        {
            var choice = RuleCatalog.difficultyRuleDef.choices.FirstOrDefault(c => c.difficultyIndex == difficulty);
            ApplyChoice(choice);
            return choice != null && ruleBook.IsChoiceActive(choice);
        }
    }

    public partial struct NetworkUserId : IEquatable<NetworkUserId>
    {
        public readonly ulong value;
        public readonly byte subId;

        public NetworkUserId(ulong value, byte subId)
        {
            this.value = value;
            this.subId = subId;
        }

        public bool Equals(NetworkUserId other) => value == other.value && subId == other.subId;
        public override bool Equals(object other) => other is NetworkUserId id && Equals(id);
        public override int GetHashCode() => value.GetHashCode() * 31 + subId;
        public override string ToString() => value + "." + subId;
    }

    // A player in the session (host's or client's), networked and kept across scenes.
    public partial class NetworkUser : NetworkBehaviour
    {
        private static readonly List<NetworkUser> instances = new List<NetworkUser>();
        private static readonly List<NetworkUser> localPlayers = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instances.AsReadOnly();
        private static ulong nextId = 76561190000000000UL;
        private static readonly Dictionary<string, ulong> idsByName = new Dictionary<string, ulong>();

        public new NetworkUserId id;
        public string userName = "";
        public LocalUser localUser;
        public GameObject masterObject;
        public BodyIndex bodyIndexPreference = BodyIndex.None;

        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
        public bool isParticipating => !Run.instance || Run.instance.userMasters.ContainsKey(id);

        public CharacterBody GetCurrentBody() => master ? master.GetBody() : null;

        // The preferred body, else the first survivor's.
        public GameObject GetBodyPrefab()
        {
            var body = bodyIndexPreference != BodyIndex.None ? BodyCatalog.GetBodyPrefab(bodyIndexPreference) : null;
            var first = SurvivorCatalog.GetSurvivorDef(0);
            return body ? body : first ? first.bodyPrefab : null;
        }

        private void OnEnable()
        {
            instances.Add(this);
            if (localUser != null) localPlayers.Add(this);
        }

        private void OnDisable()
        {
            instances.Remove(this);
            localPlayers.Remove(this);
        }

        private void Start()
        {
            if (!NetworkServer.active) return;
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "PLAYER_CONNECTED", paramTokens = new[] { userName } });
            if (Run.instance) Run.instance.OnUserAdded(this);
        }

        private void OnDestroy()
        {
            if (localUser != null && localUser.currentNetworkUser == this) localUser.currentNetworkUser = null;
            if (NetworkServer.active) Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "PLAYER_DISCONNECTED", paramTokens = new[] { userName } });
        }

        // Server: the user object for a player on a connection (the host's own users sit on its local connection).
        public static NetworkUser Create(NetworkConnection connection, string name, LocalUser localUser)
        {
            if (!NetworkServer.active) return null;
            var go = new GameObject("NetworkUser");
            go.SetActive(false);
            var user = go.AddComponent<NetworkUser>();
            user.userName = name;
            user.localUser = localUser;
            // A player's id is their own: the same name joining again gets the same id.
            user.id = new NetworkUserId(idsByName.TryGetValue(name, out var known) ? known : idsByName[name] = ++nextId, 0);
            if (localUser != null) localUser.currentNetworkUser = user;
            DontDestroyOnLoad(go);
            go.SetActive(true);
            NetworkServer.AddPlayerForConnection(connection, go, 0);
            return user;
        }

        // Adds a local player on the host (server must be running). // host control
        public static NetworkUser CreateLocalPlayer(string name) // host control
        {
            return Create(NetworkServer.localConnection, name, LocalUserManager.AddUser(name));
        }

        // A player joining from another (in-process) client connection. // host control
        public static NetworkUser CreateClientPlayer(string name) // host control
        {
            var client = NetworkServer.AddLocalConnection();
            return client != null ? Create(client.connection.peer, name, null) : null;
        }

        // The player leaves: the user object goes and the local user is released. // host control
        public void Leave() // host control
        {
            if (localUser != null) LocalUserManager.RemoveUser(localUser);
            if (NetworkServer.active) NetworkServer.Destroy(gameObject);
            else Destroy(gameObject);
        }
    }

    // A player at this machine, with its UI event system and camera.
    public partial class LocalUser
    {
        public int id;
        public string name;
        public NetworkUser currentNetworkUser;
        public MPEventSystem eventSystem;
        public CameraRigController cameraRigController;

        public CharacterBody cachedBody => currentNetworkUser ? currentNetworkUser.GetCurrentBody() : null;
    }

    // A local player's camera; it carries the player's HUD while the player has a body.
    public partial class CameraRigController : MonoBehaviour
    {
        public LocalUser localUserViewer;
        public HUD hud;
        public GameObject target;

        public bool isHudAllowed => target && hud;

        // A rig with its HUD for a local player (on each stage).
        public static CameraRigController Create(LocalUser user)
        {
            var rig = new GameObject("CameraRig").AddComponent<CameraRigController>();
            rig.localUserViewer = user;
            rig.hud = new GameObject("HUD").AddComponent<HUD>();
            user.cameraRigController = rig;
            return rig;
        }

        private void Update()
        {
            var body = localUserViewer?.cachedBody;
            target = body ? body.gameObject : null;
            if (target) transform.position = target.transform.position + new Vector3(0f, 3f, -8f);
        }
    }

    public static partial class LocalUserManager
    {
        private static readonly List<LocalUser> users = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = users.AsReadOnly();
        public static event Action<LocalUser> onUserSignIn, onUserSignOut;

        public static LocalUser GetFirstLocalUser() => users.FirstOrDefault();

        // Signs in a local player with its own event system.
        public static LocalUser AddUser(string name)
        {
            var user = new LocalUser { id = users.Count, name = name };
            var events = new GameObject("MPEventSystem Player" + user.id);
            UnityEngine.Object.DontDestroyOnLoad(events);
            user.eventSystem = events.AddComponent<MPEventSystem>();
            users.Add(user);
            EngineLoop.onReset -= Clear;
            EngineLoop.onReset += Clear;
            onUserSignIn?.Invoke(user);
            return user;
        }

        private static void Clear() => users.Clear();

        public static void RemoveUser(LocalUser user)
        {
            if (!users.Remove(user)) return;
            if (user.eventSystem) UnityEngine.Object.Destroy(user.eventSystem.gameObject);
            if (user.cameraRigController) UnityEngine.Object.Destroy(user.cameraRigController.gameObject);
            onUserSignOut?.Invoke(user);
        }
    }
}
