// Small working replacement of Mirror.Discovery: NetworkDiscovery answers discovery requests on a
// UDP port of this machine (loopback) and raises OnServerFound for each answer; NetworkDiscoveryHUD
// raises its static OnDiscoverServerAction for each server found.
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;

namespace Mirror.Discovery
{
    public struct ServerRequest { }
    public struct ServerResponse
    {
        public long serverId;
        public Uri uri;
        public IPEndPoint EndPoint { get; set; }
    }
    [Serializable] public class ServerFoundUnityEvent : UnityEvent<ServerResponse> { }

    public class NetworkDiscovery : MonoBehaviour
    {
        public int serverBroadcastListenPort = 47777;
        public float ActiveDiscoveryInterval = 1f;
        public long ServerId { get; private set; }
        public ServerFoundUnityEvent OnServerFound = new ServerFoundUnityEvent();
        UdpClient server, client;
        float nextRequest;
        readonly ConcurrentQueue<ServerResponse> found = new ConcurrentQueue<ServerResponse>();
        const string Request = "mirror-discovery?";

        void Awake() { ServerId = new System.Random().Next() * 10000L + new System.Random().Next(10000); }

        public void AdvertiseServer()
        {
            StopDiscovery();
            // Binds only to loopback, so only this machine can ask. Mirror instead listens on all
            // interfaces and answers requests from the LAN.
            var udp = server = new UdpClient(new IPEndPoint(IPAddress.Loopback, serverBroadcastListenPort));
            var uri = Transport.active.ServerUri(NetworkManager.singleton != null ? NetworkManager.singleton.networkAddress : "localhost");
            string reply = ServerId + "|" + uri;
            Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        var r = await udp.ReceiveAsync();
                        if (Encoding.UTF8.GetString(r.Buffer) == Request) { var b = Encoding.UTF8.GetBytes(reply); await udp.SendAsync(b, b.Length, r.RemoteEndPoint); }
                    }
                    catch (Exception) { return; }
                }
            });
        }

        public void StartDiscovery()
        {
            StopDiscovery();
            var udp = client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            nextRequest = 0f;
            Task.Run(async () =>
            {
                while (true)
                {
                    try
                    {
                        var r = await udp.ReceiveAsync();
                        var parts = Encoding.UTF8.GetString(r.Buffer).Split('|');
                        found.Enqueue(new ServerResponse { serverId = long.Parse(parts[0]), uri = new Uri(parts[1]), EndPoint = r.RemoteEndPoint });
                    }
                    catch (Exception) { return; }
                }
            });
        }

        public void StopDiscovery()
        {
            server?.Close(); server = null;
            client?.Close(); client = null;
        }

        void Update()
        {
            if (client != null && Time.unscaledTime >= nextRequest)
            {
                nextRequest = Time.unscaledTime + ActiveDiscoveryInterval;
                var b = Encoding.UTF8.GetBytes(Request);
                // The request goes to loopback only. Mirror broadcasts it over the LAN, so its
                // servers on other machines are found too.
                try { client.Send(b, b.Length, new IPEndPoint(IPAddress.Loopback, serverBroadcastListenPort)); } catch (Exception) { }
            }
            while (found.TryDequeue(out var resp)) OnServerFound.Invoke(resp);
        }

        void OnDestroy() => StopDiscovery();
    }

    public class NetworkDiscoveryHUD : MonoBehaviour
    {
        public static Action<ServerResponse> OnDiscoverServerAction;
        public NetworkDiscovery networkDiscovery;
        void Awake() { if (networkDiscovery == null) networkDiscovery = GetComponent<NetworkDiscovery>(); }
        void OnEnable() { if (networkDiscovery != null) networkDiscovery.OnServerFound.AddListener(Found); }
        void OnDisable() { if (networkDiscovery != null) networkDiscovery.OnServerFound.RemoveListener(Found); }
        void Found(ServerResponse info) => OnDiscoverServerAction?.Invoke(info);
    }
}
