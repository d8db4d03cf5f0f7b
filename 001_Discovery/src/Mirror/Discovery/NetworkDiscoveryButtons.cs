using System.Collections.Generic;
using System.Linq;
using Mirror.Discovery;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Mirror.Discovery
{
    [AddComponentMenu("Network/Network Discovery Buttons")]
    public class NetworkDiscoveryButtons : MonoBehaviour
    {
        [Tooltip("NetworkDiscovery to drive. If empty, it is resolved from this GameObject, the NetworkManager, or the scene at Awake.")]
        public NetworkDiscovery networkDiscovery;

        [Header("Server List UI (optional - auto-populates a scroll view)")]
        [Tooltip("Button prefab instantiated once per discovered server. Should contain a Button plus a Text or TMP_Text somewhere in its hierarchy.")]
        public GameObject serverButtonPrefab;
        [Tooltip("Parent transform the server buttons are instantiated under (e.g. your Scroll View's Content).")]
        public Transform serverListContent;

        [Header("Events")]
        [Tooltip("Raised whenever the discovered-server list changes. Hook additional UI refresh logic here if needed.")]
        public UnityEvent OnServersUpdated;

        /// <summary>
        /// Keyed by serverId, so repeated replies from the same server replace its entry rather
        /// than adding a duplicate button.
        /// </summary>
        readonly Dictionary<long, ServerResponse> discoveredServers = new Dictionary<long, ServerResponse>();
        readonly List<GameObject> spawnedServerButtons = new List<GameObject>();

        /// <summary>Snapshot of every server currently discovered on the LAN.</summary>
        public IReadOnlyList<ServerResponse> DiscoveredServers => discoveredServers.Values.ToList();

        /// <summary>Number of currently discovered servers.</summary>
        public int DiscoveredCount => discoveredServers.Count;

        void Awake()
        {
            ResolveDiscovery();
        }

        /// <summary>
        /// Lookup order: the assigned field, then this GameObject, then the NetworkManager's
        /// object, then any in the scene. The first match wins.
        /// </summary>
        void ResolveDiscovery()
        {
            if (networkDiscovery != null) return;

            networkDiscovery = GetComponent<NetworkDiscovery>();
            if (networkDiscovery == null && NetworkManager.singleton != null)
                networkDiscovery = NetworkManager.singleton.GetComponent<NetworkDiscovery>();
            if (networkDiscovery == null)
                networkDiscovery = FindFirstObjectByType<NetworkDiscovery>();
        }

        // ------------------------------------------------------------------
        // Wiring: subscribe to NetworkDiscoveryHUD's discovery event
        // ------------------------------------------------------------------

        void OnEnable()
        {
            // Results arrive through the HUD's static event. Unsubscribing in OnDisable keeps a
            // disabled or destroyed component from receiving callbacks.
            NetworkDiscoveryHUD.OnDiscoverServerAction += OnDiscoveredServer;
        }

        void OnDisable()
        {
            NetworkDiscoveryHUD.OnDiscoverServerAction -= OnDiscoveredServer;
        }

        // ------------------------------------------------------------------
        // Buttons: find
        // ------------------------------------------------------------------

        /// <summary>Clears the server list and starts searching for servers on the LAN (client mode).</summary>
        public void FindServers()
        {
            // Clears before the new search, so servers that have gone away drop off the list.
            if (!Ready()) return;

            discoveredServers.Clear();
            NotifyServersChanged();
            networkDiscovery.StartDiscovery();
        }

        // ------------------------------------------------------------------
        // Buttons: start / stop
        // ------------------------------------------------------------------

        /// <summary>
        /// Starts a host and advertises it. The host does not search for
        /// servers, so it never lists its own advert.
        /// </summary>
        public void StartHost()
        {
            // Clears before hosting, so the list does not offer servers this instance is no longer
            // searching for.
            if (!Ready()) return;

            discoveredServers.Clear();
            NotifyServersChanged();

            // The network session starts before advertising, so a reply never points at a server
            // that is not yet running.
            NetworkManager.singleton.StartHost();
            networkDiscovery.AdvertiseServer();
        }

        /// <summary>
        /// Starts a headless server and advertises it. The server only
        /// advertises, it does not search.
        /// </summary>
        public void StartServer()
        {
            if (!Ready()) return;

            discoveredServers.Clear();
            NotifyServersChanged();

            NetworkManager.singleton.StartServer();
            networkDiscovery.AdvertiseServer();
        }

        /// <summary>Stops a running host (and its discovery responder).</summary>
        public void StopHost()
        {
            if (NetworkManager.singleton != null)
                NetworkManager.singleton.StopHost();

            if (networkDiscovery != null)
                networkDiscovery.StopDiscovery();
        }

        /// <summary>Stops a running headless server (and its discovery responder).</summary>
        public void StopServer()
        {
            if (NetworkManager.singleton != null)
                NetworkManager.singleton.StopServer();

            if (networkDiscovery != null)
                networkDiscovery.StopDiscovery();
        }

        /// <summary>Stops a running client.</summary>
        public void StopClient()
        {
            if (NetworkManager.singleton != null)
                NetworkManager.singleton.StopClient();

            if (networkDiscovery != null)
                networkDiscovery.StopDiscovery();
        }

        /// <summary>Stops whichever session (host, server or client) is currently running.</summary>
        public void Stop()
        {
            if (NetworkManager.singleton != null)
            {
                // Host is tested first because a host is both server and connected client;
                // StopHost shuts down both sides. A client still connecting is active, not yet
                // connected, and is stopped too.
                if (NetworkServer.active && NetworkClient.isConnected)
                    NetworkManager.singleton.StopHost();
                else if (NetworkClient.active)
                    NetworkManager.singleton.StopClient();
                else if (NetworkServer.active)
                    NetworkManager.singleton.StopServer();
            }

            if (networkDiscovery != null)
                networkDiscovery.StopDiscovery();
        }

        // ------------------------------------------------------------------
        // Buttons: connect
        // ------------------------------------------------------------------

        /// <summary>Connects to a discovered server.</summary>
        public void Connect(ServerResponse info)
        {
            // Ready() can resolve networkDiscovery here if it was not yet set.
            if (!Ready()) return;

            // Stop scanning once we have something to join.
            networkDiscovery.StopDiscovery();

            // The connection uses the advertised uri, not the endpoint address shown on the
            // button.
            NetworkManager.singleton.StartClient(info.uri);
        }

        /// <summary>Connects to a specific discovered server by its network id (serverId).</summary>
        public void ConnectById(long serverId)
        {
            if (discoveredServers.TryGetValue(serverId, out ServerResponse info))
                Connect(info);
            else
                Debug.LogWarning($"[NetworkDiscoveryButtons] No discovered server with id {serverId}.");
        }

        /// <summary>Connects to a discovered server by matching its endpoint IP address.</summary>
        public void ConnectByAddress(string address)
        {
            // Compares against the address string exactly, so the caller must pass it in the same
            // text form the endpoint prints.
            foreach (ServerResponse info in discoveredServers.Values)
            {
                if (info.EndPoint != null && info.EndPoint.Address.ToString() == address)
                {
                    Connect(info);
                    return;
                }
            }
            Debug.LogWarning($"[NetworkDiscoveryButtons] No discovered server at address {address}.");
        }

        /// <summary>Connects to the first discovered server, if any.</summary>
        public void ConnectToFirstDiscovered()
        {
            // The loop returns after its first pass. Which server counts as first follows
            // dictionary order, which does not mean order of discovery.
            foreach (ServerResponse info in discoveredServers.Values)
            {
                Connect(info);
                return;
            }

            Debug.LogWarning("[NetworkDiscoveryButtons] No discovered servers to connect to.");
        }

        // ------------------------------------------------------------------
        // Discovery callbacks
        // ------------------------------------------------------------------

        /// <summary>
        /// Called when a server responds to a discovery request: records the
        /// server and refreshes the UI.
        /// </summary>
        public void OnDiscoveredServer(ServerResponse info)
        {
            // Overwrites any earlier entry with the same serverId, so the newest reply wins.
            discoveredServers[info.serverId] = info;
            NotifyServersChanged();
        }

        /// <summary>Clears the discovered server list.</summary>
        public void ClearDiscoveredServers()
        {
            discoveredServers.Clear();
            NotifyServersChanged();
        }

        /// <summary>
        /// Runs for every add or clear, so the button list is rebuilt in full each time.
        /// </summary>
        void NotifyServersChanged()
        {
            RefreshServerList();
            OnServersUpdated?.Invoke();
        }

        // ------------------------------------------------------------------
        // Optional auto-populated server list UI
        // ------------------------------------------------------------------

        /// <summary>
        /// Clears any spawned buttons and instantiates one <see cref="serverButtonPrefab"/>
        /// per discovered server under <see cref="serverListContent"/>. No-op if either
        /// reference is unset.
        /// </summary>
        public void RefreshServerList()
        {
            // With no prefab or container, the list data is still kept and OnServersUpdated still
            // fires; only the buttons are skipped.
            if (serverListContent == null || serverButtonPrefab == null)
                return;

            // Destroy is deferred until the end of the frame, so old buttons may still sit beside
            // the new ones until then.
            for (int i = 0; i < spawnedServerButtons.Count; i++)
            {
                if (spawnedServerButtons[i] != null)
                    Destroy(spawnedServerButtons[i]);
            }
            spawnedServerButtons.Clear();

            foreach (ServerResponse info in discoveredServers.Values)
            {
                // A fresh local per pass gives each click handler its own server.
                ServerResponse captured = info;

                GameObject buttonGo = Instantiate(serverButtonPrefab, serverListContent);
                // Activated so a prefab saved in the inactive state still shows.
                buttonGo.SetActive(true);
                spawnedServerButtons.Add(buttonGo);

                // Falls back to the uri when there is no endpoint, so a label is always set.
                string label = info.EndPoint != null
                    ? info.EndPoint.Address.ToString()
                    : info.uri.ToString();

                // Searches inactive children too. TMP text is preferred and legacy Text is the
                // fallback.
                TMP_Text tmpText = buttonGo.GetComponentInChildren<TMP_Text>(true);
                if (tmpText != null)
                {
                    tmpText.text = label;
                }
                else
                {
                    Text legacyText = buttonGo.GetComponentInChildren<Text>(true);
                    if (legacyText != null)
                        legacyText.text = label;
                }

                Button button = buttonGo.GetComponent<Button>();
                if (button == null)
                    button = buttonGo.GetComponentInChildren<Button>(true);

                if (button != null)
                {
                    // Clears listeners left on the prefab, so a click connects only to this
                    // server.
                    button.onClick.RemoveAllListeners();
                    button.onClick.AddListener(() => Connect(captured));
                }
                else
                {
                    Debug.LogWarning("[NetworkDiscoveryButtons] serverButtonPrefab has no Button component.");
                }
            }
        }

        // ------------------------------------------------------------------
        // Internals
        // ------------------------------------------------------------------

        bool Ready()
        {
            if (NetworkManager.singleton == null)
            {
                Debug.LogWarning("[NetworkDiscoveryButtons] NetworkManager.singleton is null. Is a NetworkManager in the scene?");
                return false;
            }

            if (networkDiscovery == null)
                ResolveDiscovery();

            if (networkDiscovery == null)
            {
                Debug.LogWarning("[NetworkDiscoveryButtons] No NetworkDiscovery assigned or found in the scene.");
                return false;
            }

            return true;
        }
    }
}
