using UnityEngine;

/// <summary>
/// Attach to any GameObject with a COLLIDER set to IS TRIGGER.
/// When the Player enters, the player loses a life (or respawns instantly).
///
/// Works for:
///   • Lava floor planes (flat Box collider at ground level)
///   • Spike traps     (Box/Sphere collider over spike mesh)
///   • Abyss walls     (Box collider spanning menara height)
///
/// Setup per hazard:
///   1. Add Collider → check (IS TRIGGER) ✓
///   2. Optionally assign deathFX (particle) and deathSFX (clip)
/// </summary>
[RequireComponent(typeof(Collider))]
public class DangerZone : MonoBehaviour
{
    [Header("Visual Feedback (optional)")]
    [Tooltip("Particle effect to spawn on death (leave null to skip).")]
    public GameObject deathFX;
    [Tooltip("Audio clip to play on death (leave null to skip).")]
    public AudioClip deathSFX;

    [Header("Debug")]
    [Tooltip("Show a coloured gizmo in the Scene view.")]
    public Color gizmoColor = new Color(1f, 0.1f, 0.1f, 0.25f);

    private void Awake()
    {
        // Safety: ensure the collider is a trigger
        var col = GetComponent<Collider>();
        // Trigger is forced on; otherwise OnTriggerEnter would never fire for a solid collider.
        if (!col.isTrigger)
        {
            col.isTrigger = true;
            Debug.LogWarning($"[DangerZone] '{gameObject.name}': collider was not a trigger — fixed automatically.", this);
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        if (!other.CompareTag("Player")) return;

        // Optional feedback
        if (deathFX != null)
            Instantiate(deathFX, other.transform.position, Quaternion.identity);
        if (deathSFX != null)
            AudioSource.PlayClipAtPoint(deathSFX, other.transform.position);

        // Use life system if available; otherwise fallback instant respawn
        if (PlayerHealth.Instance != null)
            PlayerHealth.Instance.LoseLife();
        else
            RespawnManager.Instance?.Respawn();
    }

    // ---- Scene-view gizmo ----
    private void OnDrawGizmos()
    {
        Gizmos.color = gizmoColor;

        var col = GetComponent<Collider>();
        if (col is BoxCollider box)
        {
            // Matrix only for the box, so its rotation and scale are drawn; the sphere uses only
            // the x scale.
            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.DrawCube(box.center, box.size);
        }
        else if (col is SphereCollider sphere)
        {
            Gizmos.DrawSphere(transform.TransformPoint(sphere.center), sphere.radius * transform.lossyScale.x);
        }

        // Draw a warning icon above the zone
        Gizmos.color = Color.red;
        // The box branch's matrix is reset, so the icon's world position is not transformed twice.
        Gizmos.matrix = Matrix4x4.identity;
        Gizmos.DrawIcon(transform.position, "console.erroricon.sml", true);
    }
}
