using System;
using Mirror;
using UnityEngine;

/// <summary>
/// Player lifecycle hooks. Sits on the player prefab.
///
/// OnStartLocalPlayer fires only on the LOCAL player, which makes it the clean
/// "my player just spawned" signal.
///
/// Kept to static events with no Inspector wiring, so subscribers in other
/// scripts just subscribe in code.
/// </summary>
public class PlayerNetworkEvents : NetworkBehaviour
{
    /// <summary>Fires on the local player only, once it has spawned.</summary>
    public static event Action LocalPlayerStarted;

    /// <summary>Fires on the local player only, when it despawns.</summary>
    public static event Action LocalPlayerStopped;

    /// <summary>
    /// Static events outlive scene loads, so subscribers must unsubscribe themselves. The ?. skips
    /// the call when nobody is listening.
    /// </summary>
    public override void OnStartLocalPlayer()
    {
        LocalPlayerStarted?.Invoke();
    }

    public override void OnStopLocalPlayer()
    {
        LocalPlayerStopped?.Invoke();
    }
}
