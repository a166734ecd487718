// Stand-in for UNET's NetworkInstanceId, NetworkIdentity and NetworkBehaviour.
using System;

namespace UnityEngine.Networking
{
    public partial struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        /// <summary>Not spawned; spawned objects get ids from 1 upward.</summary>
        public static readonly NetworkInstanceId Invalid = new NetworkInstanceId(0);

        public NetworkInstanceId(uint value) { Value = value; }

        public uint Value { get; }

        public bool Equals(NetworkInstanceId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is NetworkInstanceId other && Equals(other);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.Value == b.Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.Value != b.Value;
    }

    public partial class NetworkIdentity : MonoBehaviour
    {
        /// <summary>Not copied by Instantiate, so a clone starts unspawned.</summary>
        [NonSerialized]
        internal NetworkInstanceId rawId;

        /// <summary>A live object on an active server is spawned on first use if nothing spawned it yet.</summary>
        public NetworkInstanceId netId
        {
            get
            {
                if (rawId.Value == 0 && NetworkServer.active && this) NetworkServer.AssignId(this);
                return rawId;
            }
        }

        /// <summary>Server side of the connection that owns this object (set by AddPlayerForConnection).</summary>
        public NetworkConnection connectionToClient { get; set; }
        public bool isServer => NetworkServer.active && rawId.Value != 0;
        public bool isLocalPlayer => connectionToClient != null && connectionToClient == NetworkServer.localConnection;
        public bool hasAuthority => connectionToClient == null ? isServer : isLocalPlayer;

        internal static NetworkIdentity Of(GameObject obj)
        {
            var identity = obj.GetComponent<NetworkIdentity>();
            return identity ? identity : obj.AddComponent<NetworkIdentity>();
        }

        private void OnDestroy() => NetworkServer.Forget(this);
    }

    public partial class NetworkBehaviour : MonoBehaviour
    {
        private NetworkIdentity identity;

        private NetworkIdentity networkIdentity =>
            identity && identity.gameObject == gameObject ? identity : identity = NetworkIdentity.Of(gameObject);
        public NetworkInstanceId netId => networkIdentity.netId;
        public NetworkConnection connectionToClient => networkIdentity.connectionToClient;
    }
}
