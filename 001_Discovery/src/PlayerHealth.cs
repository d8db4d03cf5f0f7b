using UnityEngine;

/// <summary>
/// The player's lives. Each lost life respawns the player; losing the last one resets progress
/// through the checkpoint system and refills the lives.
/// </summary>
public class PlayerHealth : MonoBehaviour
{
    public static PlayerHealth Instance { get; private set; }

    public int maxLives = 3;

    public int Lives { get; private set; }
    public float HealthNormalized => maxLives > 0 ? (float)Lives / maxLives : 0f;

    private void Awake()
    {
        Lives = maxLives;
        if (Instance == null) Instance = this;
    }

    /// <summary>Makes this component the static Instance (the local player's).</summary>
    public void BindLocalInstance()
    {
        Instance = this;
    }

    public void LoseLife()
    {
        Lives--;
        if (Lives <= 0)
        {
            CheckpointSaveSystem.Instance?.OnLifeReset();
            Lives = maxLives;
        }
        RespawnManager.Instance?.Respawn();
    }
}
