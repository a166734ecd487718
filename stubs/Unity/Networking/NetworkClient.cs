// Stand-in for UNET's NetworkClient and ClientScene.
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public partial class NetworkClient
    {
        public static readonly List<NetworkClient> allClients = new List<NetworkClient>();
        public static bool active => allClients.Count > 0;

        private readonly Dictionary<short, NetworkMessageDelegate> handlers = new Dictionary<short, NetworkMessageDelegate>();

        public NetworkConnection connection { get; private set; }
        public bool isConnected => connection != null && connection.isConnected;

        /// <summary>Binds the client to its end of a connection; messages arriving there go to this client's handlers. // host control</summary>
        public void Connect(NetworkConnection clientSide)
        {
            connection = clientSide;
            clientSide.handlers = handlers;
            if (!allClients.Contains(this)) allClients.Add(this);
        }

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public void UnregisterHandler(short msgType) => handlers.Remove(msgType);

        public bool Send(short msgType, MessageBase msg) => isConnected && connection.Send(msgType, msg);

        /// <summary>Leaves the server: both ends of the connection close.</summary>
        public void Disconnect()
        {
            if (connection != null) connection.Disconnect();
            allClients.Remove(this);
        }
    }

    public static partial class ClientScene
    {
        public static NetworkConnection readyConnection { get; private set; }
        public static bool ready => readyConnection != null && readyConnection.isReady && readyConnection.isConnected;

        /// <summary>Marks the client's scene ready and tells the server.</summary>
        public static bool Ready(NetworkConnection conn)
        {
            if (conn == null || !conn.isConnected) return false;
            if (readyConnection == null || !readyConnection.isConnected) readyConnection = conn;
            conn.isReady = true;
            return conn.Send(ReadyMessage.Id, new ReadyMessage());
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId) => NetworkServer.FindLocalObject(netId);
    }
}
