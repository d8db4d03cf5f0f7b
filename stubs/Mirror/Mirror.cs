// Small working replacement of Mirror (NetworkManager, NetworkServer, NetworkClient,
// NetworkIdentity, NetworkBehaviour, Transport) and kcp2k.KcpTransport, over loopback TCP. A server
// listens on its transport's port; clients connect, get ready and add a player, which the server
// spawns and the owning client gets as its local player. No state synchronisation.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using UnityEngine;

namespace Mirror
{
    /// <summary>
    /// Socket reads and accepts run on background tasks, which only queue actions. The two Pump
    /// methods run those queues once per Host.EarlyUpdate, hooked up by NetworkManager.Awake, so
    /// every server and client effect happens on the player loop. A counter that
    /// NetworkServer.Shutdown increments makes accepts queued by an earlier Listen close instead of
    /// joining.
    /// </summary>
    public interface PortTransport { ushort Port { get; set; } }

    public abstract class Transport : MonoBehaviour
    {
        public static Transport active;
        public abstract ushort ServerPort { get; set; }
        public Uri ServerUri(string host) => new UriBuilder("kcp", host, ServerPort).Uri;
    }

    public class NetworkConnectionToClient
    {
        public int connectionId;
        public bool isReady;
        public NetworkIdentity identity;
        internal StreamWriter writer;
        internal TcpClient tcp;
        internal void Send(string line) { try { writer?.WriteLine(line); } catch (Exception) { } }
    }

    public class NetworkIdentity : MonoBehaviour
    {
        static uint nextId = 1;
        /// <summary>
        /// netId comes from a static counter as soon as the component is created, on clients too,
        /// whereas Mirror has the server assign it at spawn.
        /// </summary>
        public uint netId { get; internal set; } = nextId++;
        public bool isLocalPlayer { get; internal set; }
        /// <summary>
        /// This is true for every identity while a server is running; in Mirror it is true only for
        /// objects the server has spawned.
        /// </summary>
        public bool isServer => NetworkServer.active;
        public bool isClient => NetworkClient.active;
        public NetworkConnectionToClient connectionToClient { get; internal set; }
        internal void StartLocal() { isLocalPlayer = true; foreach (var b in GetComponents<NetworkBehaviour>()) b.OnStartLocalPlayer(); }
        internal void StopLocal() { foreach (var b in GetComponents<NetworkBehaviour>()) b.OnStopLocalPlayer(); isLocalPlayer = false; }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkIdentity netIdentity => GetComponent<NetworkIdentity>();
        public bool isLocalPlayer => netIdentity != null && netIdentity.isLocalPlayer;
        public bool isServer => NetworkServer.active;
        public bool isClient => NetworkClient.active;
        public virtual void OnStartLocalPlayer() { }
        public virtual void OnStopLocalPlayer() { }
    }

    public static class NetworkServer
    {
        public static bool active { get; private set; }
        public static bool listen = true;
        public static int maxConnections = 100;
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();
        static TcpListener listener;
        static int nextId = 1, generation;
        internal static readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();

        public static void Listen(int max)
        {
            maxConnections = max; active = true;
            if (!listen) return;
            // This binds loopback TCP and frames messages as text lines, while KcpTransport in
            // Mirror listens over UDP.
            listener = new TcpListener(IPAddress.Loopback, Transport.active.ServerPort);
            listener.Start();
            var l = listener; int gen = generation;
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient c;
                    try { c = await l.AcceptTcpClientAsync(); } catch (Exception) { return; }
                    inbox.Enqueue(() => { if (gen == generation) Accept(c); else c.Close(); });
                }
            });
        }

        static void Accept(TcpClient tcp)
        {
            if (!active || connections.Count >= maxConnections) { tcp.Close(); return; }
            var conn = new NetworkConnectionToClient { connectionId = nextId++, tcp = tcp, writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true } };
            connections[conn.connectionId] = conn;
            var reader = new StreamReader(tcp.GetStream());
            Task.Run(async () =>
            {
                string line;
                try { while ((line = await reader.ReadLineAsync()) != null) { var l = line; inbox.Enqueue(() => Receive(conn, l)); } } catch (Exception) { }
                inbox.Enqueue(() => Disconnect(conn));
            });
        }

        internal static void AddLocalConnection(NetworkConnectionToClient conn) => connections[0] = conn;

        internal static void Receive(NetworkConnectionToClient conn, string msg)
        {
            if (!connections.ContainsKey(conn.connectionId)) return;
            if (msg == "READY") conn.isReady = true;
            if (msg == "ADD" && conn.identity == null)
            {
                var prefab = NetworkManager.singleton?.playerPrefab;
                if (prefab == null) { Debug.LogError("Mirror: no playerPrefab to spawn."); return; }
                var go = UnityEngine.Object.Instantiate(prefab);
                // A prefab without a NetworkIdentity gets one added here, where Mirror reports an
                // error. The player is created only on the server and its owner, never on other
                // clients.
                conn.identity = go.GetComponent<NetworkIdentity>() ?? go.AddComponent<NetworkIdentity>();
                conn.identity.connectionToClient = conn;
                if (conn.connectionId == 0) NetworkClient.OwnPlayer(conn.identity);
                else conn.Send("OWNER");
            }
        }

        static void Disconnect(NetworkConnectionToClient conn)
        {
            if (!connections.Remove(conn.connectionId)) return;
            if (conn.identity != null) UnityEngine.Object.Destroy(conn.identity.gameObject);
            conn.tcp?.Close();
        }

        public static void Shutdown()
        {
            listener?.Stop(); listener = null;
            foreach (var c in connections.Values.ToList()) Disconnect(c);
            connections.Clear();
            active = false; listen = true; generation++;
        }

        internal static void Pump() { while (inbox.TryDequeue(out var a)) a(); }
    }

    public static class NetworkClient
    {
        public static bool active { get; private set; }
        public static bool isConnected { get; private set; }
        public static bool ready { get; private set; }
        public static NetworkIdentity localPlayer { get; private set; }
        static TcpClient tcp; static StreamWriter writer;
        static NetworkConnectionToClient hostConnection;
        static readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();

        internal static void ConnectHost()
        {
            active = true; isConnected = true;
            hostConnection = new NetworkConnectionToClient { connectionId = 0 };
            NetworkServer.AddLocalConnection(hostConnection);
            NetworkManager.singleton?.OnClientConnect();
        }

        internal static void Connect(string host, int port)
        {
            active = true;
            var c = new TcpClient();
            tcp = c;
            Task.Run(async () =>
            {
                try
                {
                    await c.ConnectAsync(host == "localhost" ? "127.0.0.1" : host, port);
                    var w = new StreamWriter(c.GetStream()) { AutoFlush = true };
                    inbox.Enqueue(() => { if (tcp != c) return; writer = w; isConnected = true; NetworkManager.singleton?.OnClientConnect(); });
                    var r = new StreamReader(c.GetStream());
                    string line;
                    while ((line = await r.ReadLineAsync()) != null) { var l = line; inbox.Enqueue(() => { if (tcp == c) Receive(l); }); }
                }
                catch (Exception e) { Debug.LogWarning("Mirror: client connection failed: " + e.Message); }
                inbox.Enqueue(() => { if (tcp == c) Disconnect(); });
            });
        }

        static void Send(string msg)
        {
            if (hostConnection != null) NetworkServer.Receive(hostConnection, msg);
            else try { writer?.WriteLine(msg); } catch (Exception) { }
        }

        static void Receive(string msg)
        {
            if (msg == "OWNER" && localPlayer == null)
            {
                var prefab = NetworkManager.singleton?.playerPrefab;
                if (prefab == null) return;
                var go = UnityEngine.Object.Instantiate(prefab);
                OwnPlayer(go.GetComponent<NetworkIdentity>() ?? go.AddComponent<NetworkIdentity>());
            }
        }

        internal static void OwnPlayer(NetworkIdentity id) { localPlayer = id; id.StartLocal(); }

        public static void Ready() { if (!isConnected || ready) return; ready = true; Send("READY"); }
        public static void AddPlayer() { if (!ready) { Debug.LogError("AddPlayer requires a ready client."); return; } Send("ADD"); }

        static void Disconnect()
        {
            if (localPlayer != null) { localPlayer.StopLocal(); if (hostConnection == null) UnityEngine.Object.Destroy(localPlayer.gameObject); }
            localPlayer = null;
            tcp?.Close(); tcp = null; writer = null; hostConnection = null;
            active = isConnected = ready = false;
        }

        public static void Shutdown() => Disconnect();
        internal static void Pump() { while (inbox.TryDequeue(out var a)) a(); }
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton { get; private set; }
        public string networkAddress = "localhost";
        public int maxConnections = 100;
        public GameObject playerPrefab;
        public bool autoCreatePlayer = true;
        public Transport transport;

        public virtual void Awake()
        {
            singleton = this;
            if (transport == null) transport = GetComponent<Transport>();
            Transport.active = transport;
            Host.EarlyUpdate += Pump;
        }
        public virtual void OnDestroy() { Host.EarlyUpdate -= Pump; if (singleton == this) singleton = null; }
        static void Pump() { NetworkServer.Pump(); NetworkClient.Pump(); }

        public void StartServer() { NetworkServer.Listen(maxConnections); }
        public void StartHost() { NetworkServer.Listen(maxConnections); NetworkClient.ConnectHost(); }
        public void StartClient() => NetworkClient.Connect(networkAddress, Transport.active.ServerPort);
        public void StartClient(Uri uri) { networkAddress = uri.Host; NetworkClient.Connect(uri.Host, uri.Port); }
        public void StopHost() { StopClient(); StopServer(); }
        public void StopServer() => NetworkServer.Shutdown();
        public void StopClient() => NetworkClient.Shutdown();

        public virtual void OnClientConnect()
        {
            // With autoCreatePlayer off this returns before Ready, so the client stays unready;
            // Mirror's NetworkManager readies the client either way and only skips AddPlayer.
            if (!autoCreatePlayer) return;
            NetworkClient.Ready();
            if (NetworkClient.localPlayer == null) NetworkClient.AddPlayer();
        }
    }
}

namespace kcp2k
{
    public class KcpTransport : Mirror.Transport, Mirror.PortTransport
    {
        public ushort port = 7777;
        public ushort Port { get => port; set => port = value; }
        public override ushort ServerPort { get => port; set => port = value; }
    }
}
