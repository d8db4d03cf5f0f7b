/*
 * Finishes the solo level once. The first FinishLevel call sets LevelFinished and freezes the
 * player by disabling its CharacterController and its controller component; later calls return at
 * once.
 */
using UnityEngine;

/// <summary>Ends the solo level: the player stops as VictoryZone stops it.</summary>
public class SoloGameManager : MonoBehaviour
{
    public static SoloGameManager Instance { get; private set; }

    public bool LevelFinished { get; private set; }

    private void Awake()
    {
        Instance = this;
    }

    public void FinishLevel()
    {
        if (LevelFinished) return;
        LevelFinished = true;
        Debug.Log("[Solo] Level finished.");

        // Falls back to the first controller found in the scene when no local player is set.
        var player = PlayerTraversalController.Local != null ? PlayerTraversalController.Local : FindAnyObjectByType<PlayerTraversalController>();
        if (player == null) return;
        CharacterController cc = player.GetComponent<CharacterController>();
        if (cc != null) cc.enabled = false;
        player.enabled = false;
    }
}
