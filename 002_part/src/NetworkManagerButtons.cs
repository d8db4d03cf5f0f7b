/*
 * Exposes Mirror NetworkManager start, stop, address and port actions as parameterless or string
 * methods, so UI events can drive networking.
 */
using Mirror;
using UnityEngine;

[AddComponentMenu("Network/Network Manager Buttons")]
public class NetworkManagerButtons : MonoBehaviour
{
    [Tooltip("Optional. If left empty, NetworkManager.singleton is used.")]
    public NetworkManager manager;

    /// <summary>
    /// Resolved on every call, so assigning the field later takes effect immediately.
    /// </summary>
    private NetworkManager Manager => manager != null ? manager : NetworkManager.singleton;

    public void StartHost()            => Manager.StartHost();
    public void StartClient()          => Manager.StartClient();
    /// <summary>
    /// The address is set first so that this connection attempt uses it.
    /// </summary>
    public void StartClient(string address) { Manager.networkAddress = address; Manager.StartClient(); }
    public void StartServer()          => Manager.StartServer();
    /// <summary>
    /// Listening is turned off before starting the host, so it runs without accepting remote
    /// connections.
    /// </summary>
    public void StartSinglePlayer()    { NetworkServer.listen = false; Manager.StartHost(); }

    public void StopHost()             => Manager.StopHost();
    public void StopClient()           => Manager.StopClient();
    public void StopServer()           => Manager.StopServer();
    public void CancelConnection()     => Manager.StopClient();

    /// <summary>
    /// Adding a player only when none exists avoids a second player for the same client.
    /// </summary>
    public void ClientReady()          { NetworkClient.Ready(); if (NetworkClient.localPlayer == null) NetworkClient.AddPlayer(); }

    public void SetNetworkAddress(string address) => Manager.networkAddress = address;

    public void SetPort(string portString)
    {
        // Non-numeric text, values above 65535 and transports without a port are silently ignored.
        if (Transport.active is PortTransport pt && ushort.TryParse(portString, out ushort port))
            pt.Port = port;
    }
}
