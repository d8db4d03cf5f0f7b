/*
 * Keeps the Cinemachine camera on this object following and aiming at the local player's look
 * target. It checks every frame, so a player spawned later is picked up and a removed one is
 * released.
 */
using Unity.Cinemachine;
using UnityEngine;

/// <summary>Follows PlayerTraversalController.Local (survives client spawn).</summary>
[RequireComponent(typeof(CinemachineCamera))]
public class LocalPlayerCameraBinder : MonoBehaviour
{
    [Tooltip("Optional. Defaults to the CinemachineCamera on this GameObject.")]
    [SerializeField] private CinemachineCamera cinemachineCamera;

    void Awake()
    {
        if (cinemachineCamera == null)
            cinemachineCamera = GetComponent<CinemachineCamera>();
    }

    void Update()
    {
        var p = PlayerTraversalController.Local;
        // Already bound to this player, so there is nothing to reassign.
        if (p != null && cinemachineCamera.Follow == p.playerCamLookTransform)
            return;

        if (p != null)
        {
            cinemachineCamera.Follow = p.playerCamLookTransform;
            cinemachineCamera.LookAt = p.playerCamLookTransform;
        }
        else if (cinemachineCamera.Follow != null)
        {
            // Clears the target only once, when the local player is gone but a target is still
            // set.
            cinemachineCamera.Follow = null;
            cinemachineCamera.LookAt = null;
        }
    }
}
