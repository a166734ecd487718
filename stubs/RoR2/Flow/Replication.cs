// Stand-in for the game's (RoR2) client replication: a joined client process gets the scene and the networked objects client code reads.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RoR2
{
    public partial class RoR2Application
    {
        // Also hosts remote clients: accepts them on 127.0.0.1:port (0 picks a free port); returns the port. // host control
        public static int ListenForClients(int port) // host control
        {
            // Lets a host process accept local socket clients. Each frame, after other updates, it
            // sends each connection the active scene name and a byte snapshot of every active
            // spawned user, lobby, run, master and stage. A snapshot is sent only when it changed,
            // and a destroy message goes out when an object vanished. The joined client loads the
            // scene and builds a bare object under the server's net id the first time one appears.
            // It then writes the snapshot into that object, so client code finds these objects as
            // if they had been spawned.
            int bound = SocketTransport.Listen(port);
            NetworkServer.RegisterHandler(Replication.AddPlayerId, Replication.OnAddPlayer);
            if (!Replication.server)
            {
                var go = new GameObject("Replication");
                DontDestroyOnLoad(go);
                Replication.server = go.AddComponent<ReplicationServer>();
            }
            return bound;
        }

        // Joins the host on 127.0.0.1:port as a client whose local player is named name. // host control
        public static NetworkClient JoinLobby(int port, string name) // host control
        {
            Boot();
            LocalUserManager.AddUser(name);
            var client = new NetworkClient();
            client.Connect(SocketTransport.Connect(port));
            client.RegisterHandler(Replication.SceneId, Replication.OnScene);
            client.RegisterHandler(Replication.ObjectId, Replication.OnObject);
            client.RegisterHandler(Replication.DestroyId, Replication.OnDestroyObject);
            EnsureClientHandlers();
            ClientScene.Ready(client.connection);
            client.Send(Replication.AddPlayerId, new Replication.NameMessage { name = name });
            return client;
        }
    }

    // Server: once a frame, sends each remote connection the active scene and what changed in the replicated objects.
    [DefaultExecutionOrder(32000)]
    internal sealed class ReplicationServer : MonoBehaviour
    {
        private void LateUpdate() => Replication.Flush();
    }

    internal static class Replication
    {
        internal const short DestroyId = 1, ObjectId = 3, AddPlayerId = 37, SceneId = 39;
        private const byte User = 1, Lobby = 2, RunKind = 3, Master = 4, StageKind = 5;
        internal static ReplicationServer server;
        private static readonly Dictionary<NetworkConnection, (string scene, Dictionary<uint, byte[]> objects)> sent =
            new Dictionary<NetworkConnection, (string, Dictionary<uint, byte[]>)>();

        internal sealed class NameMessage : MessageBase
        {
            public string name;
            public override void Serialize(NetworkWriter writer) => writer.Write(name);
            public override void Deserialize(NetworkReader reader) => name = reader.ReadString();
        }

        internal sealed class ObjectMessage : MessageBase
        {
            public byte kind;
            public uint netId;
            public byte[] state = new byte[0];
            public override void Serialize(NetworkWriter writer) { writer.Write(kind); writer.Write(netId); writer.WriteBytesFull(state); }
            public override void Deserialize(NetworkReader reader) { kind = reader.ReadByte(); netId = reader.ReadUInt32(); state = reader.ReadBytesAndSize(); }
        }

        // Server: a joining player gets a user on its connection.
        internal static void OnAddPlayer(NetworkMessage message)
        {
            string name = message.ReadMessage<NameMessage>().name.Trim();
            if (name.Length > 0 && name.Length <= 64) NetworkUser.Create(message.conn, name, null);
        }

        internal static void Flush()
        {
            foreach (var user in NetworkUser.readOnlyInstancesList.ToArray())
                if (user.connectionToClient is SocketConnection gone && !gone.isConnected) user.Leave();
            foreach (var conn in sent.Keys.Where(c => !c.isConnected).ToArray()) sent.Remove(conn);
            string scene = SceneManager.GetActiveScene().name;
            foreach (var conn in NetworkServer.connections.OfType<SocketConnection>().ToArray())
            {
                if (!sent.TryGetValue(conn, out var last)) sent[conn] = last = (null, new Dictionary<uint, byte[]>());
                if (last.scene != scene)
                {
                    sent[conn] = last = (scene, last.objects);
                    conn.isReady = false;
                    conn.Send(SceneId, new NameMessage { name = scene });
                }
                // Unlike the game's networking, which spawns registered prefabs and keeps their
                // fields in step, a whole object state is resent here whenever any of its bytes
                // differ from the last one sent on this connection.
                var now = Collect(conn);
                foreach (uint gone in last.objects.Keys.Where(id => !now.Any(o => o.netId == id)).ToArray())
                {
                    last.objects.Remove(gone);
                    conn.Send(DestroyId, new ObjectMessage { netId = gone });
                }
                foreach (var state in now)
                    if (!last.objects.TryGetValue(state.netId, out var before) || !before.SequenceEqual(state.state))
                    {
                        last.objects[state.netId] = state.state;
                        conn.Send(ObjectId, state);
                    }
            }
        }

        // The objects client code reads, users first, each as its state bytes.
        private static List<ObjectMessage> Collect(NetworkConnection conn)
        {
            var states = new List<ObjectMessage>();
            foreach (var identity in NetworkServer.spawned.Where(i => i.gameObject.activeInHierarchy))
            {
                var writer = new NetworkWriter();
                byte kind = 0;
                if (identity.GetComponent<NetworkUser>() is NetworkUser user && user)
                {
                    kind = User;
                    writer.Write((uint)(user.id.value >> 32));
                    writer.Write((uint)user.id.value);
                    writer.Write(user.id.subId);
                    writer.Write(user.userName);
                    writer.Write(user.connectionToClient == conn);
                }
                else if (identity.GetComponent<PreGameController>() is PreGameController lobby && lobby)
                {
                    kind = Lobby;
                    writer.Write(lobby.NetworkpregameStateInternal);
                    lobby.ruleBook.Write(writer);
                }
                else if (identity.GetComponent<Run>() is Run run && run)
                {
                    kind = RunKind;
                    writer.Write(run.gameObject.name);
                    writer.Write((int)run.gameModeIndex);
                    writer.Write((uint)(run.seed >> 32));
                    writer.Write((uint)run.seed);
                    run.ruleBook.Write(writer);
                }
                else if (identity.GetComponent<CharacterMaster>() is CharacterMaster master && master)
                {
                    // A master carries only its name, owning user, team and item counts, unlike
                    // the game, which also keeps its money and body in step.
                    kind = Master;
                    var owner = master.playerCharacterMasterController ? master.playerCharacterMasterController.networkUser : null;
                    writer.Write(master.name);
                    writer.Write(owner ? owner.netId.Value : 0u);
                    writer.Write((int)master.teamIndex);
                    var items = master.inventory ? master.inventory.itemAcquisitionOrder.Where(i => master.inventory.GetItemCountTotal(i) > 0).ToArray() : new ItemIndex[0];
                    writer.Write(items.Length);
                    foreach (var item in items)
                    {
                        writer.Write((int)item);
                        writer.Write(master.inventory.GetItemCountTotal(item));
                    }
                }
                else if (identity.GetComponent<Stage>() is Stage stage && stage)
                {
                    kind = StageKind;
                    writer.Write(stage.sceneDef ? stage.sceneDef.cachedName : "");
                }
                if (kind != 0) states.Add(new ObjectMessage { kind = kind, netId = identity.netId.Value, state = writer.ToArray() });
            }
            return states.OrderBy(s => s.kind).ThenBy(s => s.netId).ToList();
        }

        // Client: the host changed scene; load it and report ready.
        internal static void OnScene(NetworkMessage message)
        {
            string scene = message.ReadMessage<NameMessage>().name;
            SceneCatalog.ChangeScene(scene);
            ClientScene.Ready(message.conn);
        }

        internal static void OnDestroyObject(NetworkMessage message)
        {
            var go = NetworkServer.FindLocalObject(new NetworkInstanceId(message.ReadMessage<ObjectMessage>().netId));
            if (go) Object.Destroy(go);
        }

        // Client: creates the object under the server's id on first sight, then applies its state.
        internal static void OnObject(NetworkMessage message)
        {
            var m = message.ReadMessage<ObjectMessage>();
            var r = new NetworkReader(m.state);
            var go = NetworkServer.FindLocalObject(new NetworkInstanceId(m.netId));
            bool created = !go;
            if (created)
            {
                go = new GameObject(m.kind == User ? "NetworkUser" : m.kind == Lobby ? "PreGameController" : m.kind == StageKind ? "Stage" : "Replica");
                go.SetActive(false);
                NetworkServer.RegisterRemote(go.AddComponent<NetworkIdentity>(), m.netId);
                if (m.kind != Lobby && m.kind != StageKind) Object.DontDestroyOnLoad(go);
            }
            if (m.kind == User)
            {
                var user = created ? go.AddComponent<NetworkUser>() : go.GetComponent<NetworkUser>();
                user.id = new NetworkUserId((ulong)r.ReadUInt32() << 32 | r.ReadUInt32(), r.ReadByte());
                user.userName = r.ReadString();
                var local = r.ReadBoolean() && created ? LocalUserManager.readOnlyLocalUsersList.FirstOrDefault(l => !l.currentNetworkUser) : null;
                if (local != null)
                {
                    user.localUser = local;
                    local.currentNetworkUser = user;
                }
            }
            else if (m.kind == Lobby)
            {
                var lobby = created ? go.AddComponent<PreGameController>() : go.GetComponent<PreGameController>();
                lobby.SetStateFromServer(r.ReadInt32());
                lobby.ruleBook.Read(r);
            }
            else if (m.kind == RunKind)
            {
                var run = created ? go.AddComponent<Run>() : go.GetComponent<Run>();
                go.name = r.ReadString();
                run.gameModeIndex = (GameModeIndex)r.ReadInt32();
                run.seed = (ulong)r.ReadUInt32() << 32 | r.ReadUInt32();
                run.ruleBook.Read(r);
            }
            else if (m.kind == Master)
            {
                if (created)
                {
                    go.AddComponent<Inventory>();
                    go.AddComponent<CharacterMaster>();
                }
                go.name = r.ReadString();
                var owner = NetworkServer.FindLocalObject(new NetworkInstanceId(r.ReadUInt32()));
                var user = owner ? owner.GetComponent<NetworkUser>() : null;
                if (user)
                {
                    var link = go.GetComponent<PlayerCharacterMasterController>() ?? go.AddComponent<PlayerCharacterMasterController>();
                    link.LinkToNetworkUserServer(user);
                    user.masterObject = go;
                }
                go.GetComponent<CharacterMaster>().teamIndex = (TeamIndex)r.ReadInt32();
                var inventory = go.GetComponent<Inventory>();
                var counts = new Dictionary<ItemIndex, int>();
                for (int i = r.ReadInt32(); i > 0; i--) counts[(ItemIndex)r.ReadInt32()] = r.ReadInt32();
                foreach (var item in inventory.itemAcquisitionOrder.Union(counts.Keys).ToArray())
                {
                    int change = (counts.TryGetValue(item, out int count) ? count : 0) - inventory.GetItemCountTotal(item);
                    if (change > 0) inventory.GiveItemPermanent(item, change);
                    else if (change < 0) inventory.RemoveItemPermanent(item, -change);
                }
            }
            else if (m.kind == StageKind)
            {
                var stage = created ? go.AddComponent<Stage>() : go.GetComponent<Stage>();
                stage.sceneDef = SceneCatalog.GetSceneDefFromSceneName(r.ReadString());
            }
            if (!created) return;
            go.SetActive(true);
            SocketTransport.HoldRestUntilNextFrame();
        }
    }

    public partial class NetworkUser
    {
        // Client: this peer's local player takes over another user's copy, so what it sends names that user (a forged client). // host control
        public static bool ForgeLocalPlayer(string name) // host control
        {
            var target = instances.FirstOrDefault(u => u && string.Equals(u.userName, name, System.StringComparison.OrdinalIgnoreCase));
            var local = LocalUserManager.GetFirstLocalUser();
            if (!target || local == null) return false;
            if (local.currentNetworkUser)
            {
                local.currentNetworkUser.localUser = null;
                localPlayers.Remove(local.currentNetworkUser);
            }
            target.localUser = local;
            local.currentNetworkUser = target;
            localPlayers.Add(target);
            return true;
        }
    }

    public partial class RuleBook
    {
        internal void Write(NetworkWriter writer)
        {
            // Every choice goes out as a four-byte int after the count, whereas the game's rule
            // book holds one byte per rule.
            writer.Write(values.Length);
            foreach (int value in values) writer.Write(value);
        }

        internal void Read(NetworkReader reader)
        {
            var read = new int[reader.ReadInt32()];
            for (int i = 0; i < read.Length; i++) read[i] = reader.ReadInt32();
            values = read;
        }
    }

    public partial class PreGameController
    {
        internal void SetStateFromServer(int state) => NetworkpregameStateInternal = state;
    }
}
