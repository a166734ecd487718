// Stand-in for UNET's NetworkServer: handler table, connections, spawned objects; the host process is server and local client.
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public static partial class NetworkServer
    {
        /// <summary>
        /// Only marks the connection ready, whereas UNET's ready handling also spawns the server's
        /// objects on that client.
        /// </summary>
        private static readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>
        {
            { ReadyMessage.Id, message => message.conn.isReady = true },
        };
        private static readonly List<NetworkConnection> connectionList = new List<NetworkConnection>();
        private static readonly Dictionary<uint, NetworkIdentity> objects = new Dictionary<uint, NetworkIdentity>();
        private static int nextConnectionId;
        private static uint nextNetId = 1;

        public static bool active { get; private set; }
        public static IReadOnlyList<NetworkConnection> connections => connectionList;
        /// <summary>Server side of the host's own client connection.</summary>
        public static NetworkConnection localConnection { get; private set; }
        public static NetworkClient localClient { get; private set; }

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public static void UnregisterHandler(short msgType) => handlers.Remove(msgType);

        public static bool SendToAll(short msgType, MessageBase msg)
        {
            bool sent = true;
            foreach (var connection in connectionList.ToArray()) sent &= connection.Send(msgType, msg);
            return sent;
        }

        /// <summary>
        /// Only assigns a netId locally, and no spawn message reaches any client, unlike UNET.
        /// </summary>
        public static void Spawn(GameObject obj)
        {
            if (active && obj) AssignId(NetworkIdentity.Of(obj));
        }

        /// <summary>Spawns a player object and ties it to the connection that owns it.</summary>
        public static bool AddPlayerForConnection(NetworkConnection conn, GameObject player, short playerControllerId)
        {
            // playerControllerId is ignored, and no player object is sent to the client, unlike
            // UNET.
            if (!active || !player) return false;
            var identity = NetworkIdentity.Of(player);
            identity.connectionToClient = conn;
            AssignId(identity);
            return true;
        }

        public static void Destroy(GameObject obj)
        {
            // Removes the object from the table and destroys it here only, whereas UNET also tells
            // clients to destroy it.
            if (!obj) return;
            var identity = obj.GetComponent<NetworkIdentity>();
            if (identity) Forget(identity);
            Object.Destroy(obj);
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId) =>
            objects.TryGetValue(netId.Value, out var identity) && identity ? identity.gameObject : null;

        internal static void AssignId(NetworkIdentity identity)
        {
            if (identity.rawId.Value != 0) return;
            identity.rawId = new NetworkInstanceId(nextNetId++);
            objects[identity.rawId.Value] = identity;
        }

        internal static void Forget(NetworkIdentity identity) => objects.Remove(identity.rawId.Value);

        /// <summary>Starts hosting: the server becomes active with the host's own in-process client. // host control</summary>
        public static NetworkClient StartHost()
        {
            if (active) return localClient;
            active = true;
            localClient = AddLocalConnection();
            localConnection = localClient.connection.peer;
            return localClient;
        }

        /// <summary>Adds an in-process client and its server-side connection (one per joined player). // host control</summary>
        public static NetworkClient AddLocalConnection()
        {
            if (!active) return null;
            var client = new NetworkClient();
            var serverSide = new NetworkConnection { connectionId = nextConnectionId++, address = "localClient", handlers = handlers };
            var clientSide = new NetworkConnection { connectionId = serverSide.connectionId, address = "localServer" };
            serverSide.peer = clientSide;
            clientSide.peer = serverSide;
            AddConnection(serverSide);
            client.Connect(clientSide);
            ClientScene.Ready(clientSide);
            return client;
        }

        /// <summary>Accepts a server-side connection from any transport. // host control</summary>
        public static void AddConnection(NetworkConnection conn)
        {
            conn.handlers = handlers;
            if (!connectionList.Contains(conn)) connectionList.Add(conn);
        }

        internal static void RemoveConnection(NetworkConnection conn)
        {
            connectionList.Remove(conn);
            if (conn == localConnection) localConnection = null;
        }
    }
}
