using UnityEngine;

/// <summary>
/// Bounce / launch pad. When the player's feet touch it, the player is given a vertical
/// launch a few times taller than a normal jump.
///
/// The launch is always straight up: only the vertical velocity is raised to the target
/// launch speed, and any horizontal speed is left untouched.
/// </summary>
[RequireComponent(typeof(Collider))]
[DisallowMultipleComponent]
public class JumpPad : MonoBehaviour
{
    [Header("Bounce Strength")]
    [Tooltip("How many times higher than a NORMAL jump. 3 = three times the normal jump height.")]
    [Min(0f)] public float jumpHeightMultiplier = 3f;

    [Tooltip("If ON, the multiplier below scales raw launch SPEED instead of height (speed x3 is roughly height x9). Leave OFF to think in terms of height.")]
    public bool scaleSpeedInsteadOfHeight = false;
    [Min(0f)] public float speedMultiplier = 3f;

    [Tooltip("The player's normal jump speed, used as the baseline (player jumpSpeed is 8 by default). Match it so 'x3 height' is relative to a real jump.")]
    [Min(0f)] public float baseJumpSpeed = 8f;

    [Header("Triggering")]
    [Tooltip("Require the object to be tagged with the Player Tag below. Off = anything carrying a PlayerController bounces.")]
    public bool requirePlayerTag = false;
    public string playerTag = "Player";

    [Tooltip("Only bounce when the player is not already rising (i.e. actually landing on the pad).")]
    public bool onlyWhenLanding = false;

    [Tooltip("Seconds before the same pad can bounce again. Prevents double-firing while the player is still inside the trigger.")]
    [Min(0f)] public float retriggerCooldown = 0.25f;

    float _nextAllowedTime;

    void Reset()
    {
        var col = GetComponent<Collider>();
        if (col != null) col.isTrigger = true;
    }

    void Awake()
    {
        var col = GetComponent<Collider>();
        if (col != null && !col.isTrigger)
            Debug.LogWarning($"[JumpPad] The Collider on '{name}' is not set to Is Trigger. The pad needs a trigger collider to detect the player landing on it.", this);
    }

    void OnTriggerEnter(Collider other) => TryBounce(other);

    // OnTriggerStay so standing on the pad works too, not just the frame you land.
    void OnTriggerStay(Collider other) => TryBounce(other);

    void TryBounce(Collider other)
    {
        if (Time.time < _nextAllowedTime) return;
        if (requirePlayerTag && !other.CompareTag(playerTag)) return;
        // Only colliders that PlayerImpulse can read a velocity from will bounce; anything else is
        // ignored.
        if (!PlayerImpulse.TryGetVelocity(other, out var v)) return;
        // The 0.1 m/s margin lets a player who is almost still count as landing, while one clearly
        // moving upward passes through.
        if (onlyWhenLanding && v.y > 0.1f) return;

        // Target launch speed, in m/s.
        float target = scaleSpeedInsteadOfHeight
            ? baseJumpSpeed * Mathf.Max(0f, speedMultiplier)
            : baseJumpSpeed * Mathf.Sqrt(Mathf.Max(0f, jumpHeightMultiplier));

        // The cooldown is set before the impulse is applied, so OnTriggerStay on the next frames
        // cannot fire again while the player is still inside the trigger.
        _nextAllowedTime = Time.time + retriggerCooldown;
        // Always launch straight UP: add only the vertical component needed to reach the
        // target launch speed, and leave any horizontal speed the player already has untouched.
        float deltaY = target - v.y;
        PlayerImpulse.AddImpulse(other, Vector3.up * deltaY, unground: true);
    }
}
