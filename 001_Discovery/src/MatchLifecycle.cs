using Mirror;
using UnityEngine;

/// <summary>The match state of this game server, reported in its heartbeats.</summary>
public class MatchLifecycle : MonoBehaviour
{
    public static MatchLifecycle Instance { get; private set; }

    /// <summary>True while no match is played on this server (no client connected).</summary>
    public bool IsIdle => !NetworkServer.active || NetworkServer.connections.Count == 0;

    private void Awake()
    {
        Instance = this;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}
