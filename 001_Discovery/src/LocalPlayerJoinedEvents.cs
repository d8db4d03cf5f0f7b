using Mirror;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Drop this on any scene object and wire the UnityEvents below in the Inspector. Each
/// event fires on the local client whenever the locally owned player enters (spawned &
/// controllable) or leaves the match. It listens to <c>PlayerNetworkEvents</c> and checks
/// <c>NetworkClient.localPlayer</c> rather than any prefab-specific component.
/// </summary>
public class LocalPlayerJoinedEvents : MonoBehaviour
{
    [Tooltip("Invoked on the local client when the local player has spawned and is controllable (joined the match). Wire this to hide the Network Discovery UI.")]
    public UnityEvent OnLocalPlayerJoined;

    [Tooltip("Invoked when the local player is despawned or disconnected. Wire this to show the Network Discovery UI again.")]
    public UnityEvent OnLocalPlayerLeft;

    void OnEnable()
    {
        PlayerNetworkEvents.LocalPlayerStarted += RaiseJoined;
        PlayerNetworkEvents.LocalPlayerStopped += RaiseLeft;

        // If we're already in the match (e.g. this object is enabled after spawn), fire
        // the joined event right away so it still works regardless of enable order.
        if (NetworkClient.localPlayer != null)
            OnLocalPlayerJoined?.Invoke();
    }

    void OnDisable()
    {
        // Unsubscribing from the static events prevents a destroyed object from still receiving
        // callbacks.
        PlayerNetworkEvents.LocalPlayerStarted -= RaiseJoined;
        PlayerNetworkEvents.LocalPlayerStopped -= RaiseLeft;
    }

    void RaiseJoined() => OnLocalPlayerJoined?.Invoke();
    void RaiseLeft() => OnLocalPlayerLeft?.Invoke();
}
