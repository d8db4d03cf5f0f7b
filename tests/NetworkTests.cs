/*
 * Drives Mirror networking through the project's button and event components: host, server, client
 * and single-player start and stop, address and port entry, LAN discovery with a generated server
 * list, and local player join and leave events. Each test takes free ports from FreePort, builds a
 * NetworkManager with Rig and waits on real socket traffic with Until, whose result is asserted
 * true. NetworkServer and NetworkClient are static, so each test stops what it started before it
 * ends.
 */
using System.Linq;
using System.Net.Sockets;
using Mirror;
using Mirror.Discovery;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class NetworkTests : Scene
{
    [Fact]
    public void Buttons_start_and_stop_host_server_client_and_set_address_and_port()
    {
        // A free port keeps the KCP server from colliding with other listeners.
        int port = FreePort();
        var nm = Rig(port);
        var buttons = Add<NetworkManagerButtons>("Buttons");

        // Host mode runs server and client in one process: one connection and a local player
        // spawned for it.
        buttons.StartHost();
        Run(0.1f);
        Assert.True(NetworkServer.active && NetworkClient.isConnected);
        Assert.True(NetworkClient.localPlayer != null && NetworkClient.localPlayer.isLocalPlayer);
        Assert.Single(NetworkServer.connections);
        buttons.StopHost();
        Assert.False(NetworkServer.active || NetworkClient.active);

        // 70000 is above the highest port, 65535, and "port" is not a number; both must leave the
        // transport port unchanged.
        buttons.SetPort("70000");
        buttons.SetPort("port");
        Assert.Equal(port, ((kcp2k.KcpTransport)Transport.active).port);
        buttons.SetPort(port.ToString());
        buttons.SetNetworkAddress("127.0.0.1");
        Assert.Equal("127.0.0.1", nm.networkAddress);

        // a server, and a client that reaches it over the socket
        buttons.StartServer();
        // With autoCreatePlayer off the client connects without a player, so localPlayer stays
        // null until ClientReady asks for one.
        nm.autoCreatePlayer = false;
        buttons.StartClient("127.0.0.1");
        Assert.True(Until(() => NetworkClient.isConnected && NetworkServer.connections.Count == 1));
        Assert.Null(NetworkClient.localPlayer);
        buttons.ClientReady();
        Assert.True(Until(() => NetworkClient.localPlayer != null));
        Assert.True(NetworkClient.localPlayer.isLocalPlayer && NetworkClient.ready);
        buttons.ClientReady();                                  // a second press adds no one
        Run(0.2f);
        // Server and client share this process, so the count covers both copies of the single
        // player.
        Assert.Equal(2, Object.FindObjectsByType<NetworkIdentity>(FindObjectsSortMode.None).Length);   // server copy + local copy
        buttons.StopClient();
        // The server's connection must be gone before the server itself is stopped.
        Assert.True(Until(() => NetworkServer.connections.Count == 0));
        buttons.StopServer();

        // single player: a host that does not listen
        nm.autoCreatePlayer = true;
        buttons.StartSinglePlayer();
        Run(0.1f);
        Assert.True(NetworkClient.localPlayer != null);
        using (var probe = new TcpClient())
            Assert.ThrowsAny<SocketException>(() => probe.Connect("127.0.0.1", port));
        buttons.StopHost();
    }

    [Fact]
    public void Discovery_lists_found_servers_as_buttons_and_connects_to_them()
    {
        // Two free ports: one for the KCP game server and one UDP port both discovery sides share
        // for requests.
        int port = FreePort(), udp = FreePort();
        var nm = Rig(port);
        // Side builds the object inactive so the discovery port is set before the components'
        // Awake and OnEnable run, which Unity delays until activation.
        NetworkDiscoveryButtons Side(string name)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.AddComponent<NetworkDiscovery>().serverBroadcastListenPort = udp;
            go.AddComponent<NetworkDiscoveryHUD>();
            var b = go.AddComponent<NetworkDiscoveryButtons>();
            go.SetActive(true);
            return b;
        }
        var server = Side("ServerSide");
        var client = Side("ClientSide");
        // An inactive button prefab with a TextMeshPro label child; the list code is expected to
        // clone it under serverListContent and write the server address into the label.
        var buttonPrefab = new GameObject("ServerButton");
        buttonPrefab.SetActive(false);
        buttonPrefab.AddComponent<Button>();
        new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI)).transform.SetParent(buttonPrefab.transform);
        client.serverButtonPrefab = buttonPrefab;
        client.serverListContent = new GameObject("Content").transform;

        server.StartServer();
        client.FindServers();
        Assert.True(Until(() => client.DiscoveredCount == 1));
        var info = client.DiscoveredServers[0];
        Assert.Equal($"kcp://localhost:{port}/", info.uri.ToString());
        Run(0.1f);
        var listed = client.serverListContent.GetComponentsInChildren<Button>();
        Assert.Single(listed);
        Assert.Equal("127.0.0.1", listed[0].GetComponentInChildren<TMP_Text>().text);

        // Clicking the listed server connects and yields a local player.
        listed[0].onClick.Invoke();
        Assert.True(Until(() => NetworkServer.connections.Count == 1 && NetworkClient.localPlayer != null));
        client.StopClient();
        Assert.True(Until(() => NetworkServer.connections.Count == 0));

        // The same server is reached three more ways: by its server id, by an address that is
        // among the discovered servers, and as the first discovered entry.
        client.ConnectById(info.serverId);
        Assert.True(Until(() => NetworkServer.connections.Count == 1));
        client.StopClient();
        Assert.True(Until(() => NetworkServer.connections.Count == 0));
        client.ConnectByAddress("10.1.2.3");                    // not discovered: nothing happens
        client.ConnectByAddress("127.0.0.1");
        Assert.True(Until(() => NetworkServer.connections.Count == 1));
        client.StopClient();
        Assert.True(Until(() => NetworkServer.connections.Count == 0));
        client.ConnectToFirstDiscovered();
        Assert.True(Until(() => NetworkServer.connections.Count == 1));
        client.StopClient();
        client.ConnectToFirstDiscovered();
        // Stopping a connect that has not finished must leave NetworkClient inactive at once;
        // server.Stop does the same for the server.
        client.Stop();                                          // while still connecting
        Assert.False(NetworkClient.active);
        server.Stop();
        Assert.False(NetworkServer.active);

        // a host advertises too
        server.StartHost();
        client.FindServers();
        Assert.True(Until(() => client.DiscoveredCount == 1));
        server.StopHost();
    }

    [Fact]
    public void Local_player_events_fire_on_join_and_leave()
    {
        Rig(FreePort());
        int joined = 0, left = 0;
        // The events and listeners are set in the setup callback so they exist before the
        // component is first enabled.
        var events = Add<LocalPlayerJoinedEvents>("Events", e =>
        {
            e.OnLocalPlayerJoined = new UnityEngine.Events.UnityEvent();
            e.OnLocalPlayerLeft = new UnityEngine.Events.UnityEvent();
            e.OnLocalPlayerJoined.AddListener(() => joined++);
            e.OnLocalPlayerLeft.AddListener(() => left++);
        });
        NetworkManager.singleton.StartHost();
        Run(0.1f);
        // The join event fires once when the host's local player spawns.
        Assert.Equal(1, joined);

        events.gameObject.SetActive(false);
        events.gameObject.SetActive(true);                      // enabled after the spawn: joins at once
        Assert.Equal(2, joined);

        NetworkManager.singleton.StopHost();
        // Stopping the host fires the leave event once; the component is then disabled, so
        // starting a host again must not fire join.
        Assert.Equal(1, left);
        events.gameObject.SetActive(false);
        NetworkManager.singleton.StartHost();
        Run(0.1f);
        Assert.Equal(2, joined);                                // unsubscribed while disabled
        NetworkManager.singleton.StopHost();
    }
}
