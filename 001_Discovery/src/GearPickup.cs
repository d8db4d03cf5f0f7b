using UnityEngine;

/// <summary>
/// A gear collectible. When the player touches its trigger it grants its gear, counts as a gem
/// on the HUD, registers with the checkpoint system and hides itself, as CoinPickup does.
/// </summary>
[RequireComponent(typeof(Collider))]
public class GearPickup : MonoBehaviour
{
    [Tooltip("GlueGloves, DoubleJump, Dash, InvisibleCloak or StaminaJuice.")]
    public string gearId = "DoubleJump";

    private bool hasBeenCollected;

    /// <summary>Re-enabling the pickup, as the checkpoint system does, makes it collectable again.</summary>
    private void OnEnable() { hasBeenCollected = false; }

    private void OnTriggerEnter(Collider other)
    {
        if (hasBeenCollected || !other.CompareTag("Player")) return;
        hasBeenCollected = true;

        var gear = other.GetComponentInParent<ClimbingGearSystem>();
        if (gear == null) gear = ClimbingGearSystem.Instance;
        if (gear != null) gear.GrantGear(gearId);

        if (CanvasGameHUDController.Instance != null) CanvasGameHUDController.Instance.AddGem(1);
        CheckpointSaveSystem.Instance?.RegisterGearCollected(this);

        gameObject.SetActive(false);
    }
}
