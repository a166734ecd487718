// Stand-in for UNET's socket transport: connections over TCP on loopback (127.0.0.1), received bytes pumped in the frame loop.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace UnityEngine.Networking
{
    /// <summary>One end of a loopback socket. A socket thread only queues the bytes; the main thread frames and handles them.</summary>
    public partial class SocketConnection : NetworkConnection
    {
        private readonly Socket socket;
        private readonly ConcurrentQueue<byte[]> inbox = new ConcurrentQueue<byte[]>();
        private readonly AutoResetEvent arrived = new AutoResetEvent(false);
        private byte[] pending = new byte[0];
        private long received;
        private volatile bool closed;

        /// <summary>Bytes written to and read from the socket so far (for keeping two peers in step). // host control</summary>
        public long bytesSent { get; private set; }
        public long bytesReceived => Interlocked.Read(ref received);
        public int localPort { get; }
        public int remotePort { get; }

        internal SocketConnection(Socket socket, int id)
        {
            this.socket = socket;
            socket.NoDelay = true;
            connectionId = id;
            localPort = ((IPEndPoint)socket.LocalEndPoint).Port;
            remotePort = ((IPEndPoint)socket.RemoteEndPoint).Port;
            address = socket.RemoteEndPoint.ToString();
            new Thread(Read) { IsBackground = true, Name = "socket " + address }.Start();
        }

        private void Read()
        {
            var buffer = new byte[16384];
            try
            {
                int count;
                while ((count = socket.Receive(buffer)) > 0)
                {
                    inbox.Enqueue(buffer.Take(count).ToArray());
                    Interlocked.Add(ref received, count);
                    arrived.Set();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            closed = true;
            arrived.Set();
        }

        protected override bool TransportSend(byte[] bytes)
        {
            if (closed) return false;
            try
            {
                socket.Send(bytes);
                bytesSent += bytes.Length;
                return true;
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                closed = true;
                return false;
            }
        }

        /// <summary>Main thread: hands the complete frames that have arrived to the handlers, one by one, until a handler
        /// holds the rest for the next frame; a closed socket disconnects once all is handled.</summary>
        internal void Pump()
        {
            bool wasClosed = closed;
            while (inbox.TryDequeue(out var chunk)) pending = pending.Concat(chunk).ToArray();
            int used = 0;
            SocketTransport.holding = false;
            while (!SocketTransport.holding && pending.Length - used >= 4)
            {
                int size = 4 + (pending[used] | pending[used + 1] << 8);
                if (used + size > pending.Length) break;
                TransportReceive(pending.Skip(used).Take(size).ToArray(), size);
                used += size;
            }
            pending = pending.Skip(used).ToArray();
            if (wasClosed && inbox.IsEmpty && !SocketTransport.holding) Disconnect();
        }

        /// <summary>Waits until at least count bytes have arrived; false on timeout or a closed socket. // host control</summary>
        public bool WaitReceived(long count, int timeoutMilliseconds)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            while (bytesReceived < count)
            {
                var left = until - DateTime.UtcNow;
                if (closed || left <= TimeSpan.Zero) return false;
                arrived.WaitOne(left);
            }
            return true;
        }

        public override void Disconnect()
        {
            base.Disconnect();
            closed = true;
            SocketTransport.open.Remove(this);
            try { socket.Shutdown(SocketShutdown.Both); }
            catch (Exception) { }
            socket.Close();
        }
    }

    /// <summary>The host's listener and every open socket connection; pumped once a frame.</summary>
    public static partial class SocketTransport
    {
        internal static readonly List<SocketConnection> open = new List<SocketConnection>();
        internal static bool holding;
        private static TcpListener listener;
        private static GameObject pump;
        private static int nextConnectionId = 1000;

        /// <summary>Server: accepts clients on 127.0.0.1:port (0 picks a free port); returns the port. // host control</summary>
        public static int Listen(int port)
        {
            Hook();
            if (listener == null)
            {
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
            }
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>Client: connects to a host on 127.0.0.1:port. // host control</summary>
        public static SocketConnection Connect(int port)
        {
            Hook();
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(IPAddress.Loopback, port);
            var connection = new SocketConnection(socket, 0);
            open.Add(connection);
            return connection;
        }

        /// <summary>Server: the connection of the client whose socket has the given local port, waiting for it to connect. // host control</summary>
        public static SocketConnection Accept(int clientPort, int timeoutMilliseconds)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            while (true)
            {
                AcceptPending();
                var found = open.FirstOrDefault(c => c.remotePort == clientPort && c.isConnected);
                if (found != null || DateTime.UtcNow > until) return found;
                Thread.Sleep(5);
            }
        }

        /// <summary>A handler keeps the messages after the current one for the next frame (so an object it spawned starts first).</summary>
        public static void HoldRestUntilNextFrame() => holding = true;

        private static void AcceptPending()
        {
            while (listener != null && listener.Pending())
            {
                var connection = new SocketConnection(listener.AcceptSocket(), nextConnectionId++);
                open.Add(connection);
                NetworkServer.AddConnection(connection);
            }
        }

        internal static void Pump()
        {
            AcceptPending();
            foreach (var connection in open.ToArray()) connection.Pump();
        }

        private static void Hook()
        {
            if (pump) return;
            EngineLoop.onReset -= Close;
            EngineLoop.onReset += Close;
            pump = new GameObject("SocketTransport");
            Object.DontDestroyOnLoad(pump);
            pump.AddComponent<SocketPump>();
        }

        private static void Close()
        {
            foreach (var connection in open.ToArray()) connection.Disconnect();
            listener?.Stop();
            listener = null;
        }
    }

    [DefaultExecutionOrder(-32000)]
    internal sealed class SocketPump : MonoBehaviour
    {
        private void Update() => SocketTransport.Pump();
    }

    public static partial class NetworkServer
    {
        internal static IEnumerable<NetworkIdentity> spawned => objects.Values.Where(i => i).ToArray();

        /// <summary>Client: an object the server spawned, under the server's id.</summary>
        internal static void RegisterRemote(NetworkIdentity identity, uint netId)
        {
            identity.rawId = new NetworkInstanceId(netId);
            objects[netId] = identity;
        }
    }
}
