// Stand-in for UNET's NetworkConnection: frames messages into bytes and hands them to a transport.
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public partial class NetworkConnection
    {
        public int connectionId;
        public string address;
        public bool isReady;
        public bool isConnected = true;
        /// <summary>The other end of an in-process pair (host's own client and local clients).</summary>
        public NetworkConnection peer;
        /// <summary>Handlers for messages arriving here: the server's table or the owning client's.</summary>
        internal Dictionary<short, NetworkMessageDelegate> handlers;

        public virtual bool Send(short msgType, MessageBase msg)
        {
            if (!isConnected) return false;
            var writer = new NetworkWriter();
            writer.StartMessage(msgType);
            msg.Serialize(writer);
            writer.FinishMessage();
            return TransportSend(writer.ToArray());
        }

        /// <summary>Moves framed bytes to the other side. In-process pairs deliver at once; a socket transport overrides this.</summary>
        protected virtual bool TransportSend(byte[] bytes)
        {
            return peer != null && peer.isConnected && peer.TransportReceive(bytes, bytes.Length);
        }

        /// <summary>Reads every frame (16-bit size, 16-bit type, payload) and calls the registered handler.</summary>
        public bool TransportReceive(byte[] bytes, int count)
        {
            var header = new NetworkReader(bytes, 0, count);
            while (header.Remaining >= 4)
            {
                int size = header.ReadUInt16();
                short msgType = header.ReadInt16();
                int offset = count - header.Remaining;
                if (size > header.Remaining) return false;
                header = new NetworkReader(bytes, offset + size, count - offset - size);
                if (handlers == null || !handlers.TryGetValue(msgType, out var handler))
                {
                    Console.WriteLine("[Network] no handler for message type " + msgType + " on connection " + connectionId + ".");
                    continue;
                }
                try
                {
                    handler(new NetworkMessage { msgType = msgType, conn = this, reader = new NetworkReader(bytes, offset, size) });
                }
                catch (Exception e)
                {
                    Console.WriteLine("[Network] handler for message type " + msgType + " failed: " + e);
                }
            }
            return true;
        }

        public virtual void Disconnect()
        {
            if (!isConnected) return;
            isConnected = false;
            isReady = false;
            NetworkServer.RemoveConnection(this);
            NetworkClient.allClients.RemoveAll(c => c.connection == this);
            if (peer != null) peer.Disconnect();
        }
    }
}
