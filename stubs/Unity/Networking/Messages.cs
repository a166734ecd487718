// Stand-in for UNET's message types: MessageBase, NetworkMessage and the handler delegate.
namespace UnityEngine.Networking
{
    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public abstract partial class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) { }
        public virtual void Deserialize(NetworkReader reader) { }
    }

    /// <summary>A received message: its type, the connection it arrived on and a reader over its payload bytes.</summary>
    public partial class NetworkMessage
    {
        public short msgType;
        public NetworkConnection conn;
        public NetworkReader reader;

        public T ReadMessage<T>() where T : MessageBase, new()
        {
            var message = new T();
            message.Deserialize(reader);
            return message;
        }
    }

    /// <summary>System message a client sends when its scene is ready.</summary>
    internal sealed class ReadyMessage : MessageBase
    {
        internal const short Id = 35;
    }
}
