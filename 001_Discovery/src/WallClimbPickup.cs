/*
 * Turns this object into a collectible orb. It spins while available, and when an object tagged
 * with playerTag enters its trigger it finds the player's WallClimbSystem, or adds one beside
 * their PlayerTraversalController, and activates it for duration seconds. It then hides its
 * renderers and collider and, if respawnSeconds is positive, brings them back through an Invoke of
 * Respawn.
 */
using UnityEngine;

/// <summary>
/// Pickup orb for the wall-climb power-up: spins in place, hides itself on
/// pickup, and optionally respawns after a delay.
/// </summary>
[RequireComponent(typeof(Collider))]
public class WallClimbPickup : MonoBehaviour
{
    [Tooltip("Seconds of wall-climb ability the player receives on pickup.")]
    public float duration = 10f;

    [Tooltip("Seconds before the orb reappears after being collected. 0 = stays gone.")]
    public float respawnSeconds = 15f;

    [Tooltip("Tag that identifies the player.")]
    public string playerTag = "Player";

    [Tooltip("Idle spin speed in degrees/second so it reads as a pickup. 0 = no spin.")]
    public float spinSpeed = 60f;

    private bool _taken;
    private Collider _col;
    private Renderer[] _renderers;

    /// <summary>
    /// Runs when the component is added or reset in the Editor, and marks the collider as a trigger
    /// so OnTriggerEnter fires.
    /// </summary>
    private void Reset()
    {
        Collider c = GetComponent<Collider>();
        if (c != null)
        {
            c.isTrigger = true;
        }
    }

    private void Awake()
    {
        _col = GetComponent<Collider>();
        // Passing true includes inactive children, so SetVisible also toggles renderers that start
        // disabled.
        _renderers = GetComponentsInChildren<Renderer>(true);
    }

    private void Update()
    {
        if (!_taken && spinSpeed != 0f)
        {
            transform.Rotate(Vector3.up, spinSpeed * Time.deltaTime, Space.Self);
        }
    }

    private void OnTriggerEnter(Collider other)
    {
        if (_taken)
        {
            return;
        }

        if (!other.CompareTag(playerTag))
        {
            return;
        }

        // Searches upward because the entering collider may sit on a child of the player.
        WallClimbSystem climb = other.GetComponentInParent<WallClimbSystem>();

        // If WallClimbSystem isn't on the player yet, add one next to their
        // PlayerTraversalController so the power-up still works.
        if (climb == null)
        {
            PlayerTraversalController ptc = other.GetComponentInParent<PlayerTraversalController>();
            if (ptc != null)
            {
                climb = ptc.gameObject.AddComponent<WallClimbSystem>();
            }
        }

        if (climb != null)
        {
            climb.Activate(duration);
        }

        // The orb is consumed even when neither component was found, so the pickup is spent
        // without granting anything.
        _taken = true;
        SetVisible(false);

        if (respawnSeconds > 0f)
        {
            Invoke(nameof(Respawn), respawnSeconds);
        }
    }

    private void Respawn()
    {
        _taken = false;
        SetVisible(true);
    }

    private void SetVisible(bool visible)
    {
        if (_renderers != null)
        {
            foreach (Renderer r in _renderers)
            {
                if (r != null)
                {
                    r.enabled = visible;
                }
            }
        }

        // Disabling the collider stops further trigger events until Respawn re-enables it.
        if (_col != null)
        {
            _col.enabled = visible;
        }
    }
}
