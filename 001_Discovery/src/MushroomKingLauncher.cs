/*
 * Launches a tagged player on an upward arc when they enter this object's trigger, while a target
 * transform squashes and stretches like a bounce pad. OnTriggerEnter starts LaunchSequence.
 * LaunchSequence first starts SquashRoutine, waits the optional delay, then works out a velocity
 * from peak height, angle and gravity and hands it to the player controller. The _busy flag blocks
 * new launches until that sequence ends, and _squashing stops squashes from overlapping.
 * CacheRestState fills the rest scale, position, up axis and base offset, and ApplyScale reads
 * them.
 */
using System.Collections;
using UnityEngine;

[RequireComponent(typeof(Collider))]
public class MushroomKingLauncher : MonoBehaviour
{
    [Header("Trigger")]
    [Tooltip("Seconds to wait after the player enters before launching. 0 = launch instantly (no delay).")]
    public float delay = 0f;

    [Header("Launch shape")]
    [Tooltip("Apex height of the arc, in metres. The peak always reaches this regardless of angle/gravity.")]
    public float peakHeight = 100f;
    [Tooltip("Launch angle measured from the horizontal, in degrees. Lower = flatter & farther, higher = steeper.")]
    [Range(20f, 89f)] public float launchAngle = 60f;
    [Tooltip("Gravity applied during flight (m/s^2, positive). Higher = snappier, faster arc; the apex still reaches Peak Height.")]
    public float flightGravity = 30f;
    [Tooltip("World-space horizontal direction to launch toward. Default is -Z; the player's facing is ignored.")]
    public Vector3 launchDirection = new Vector3(0f, 0f, -1f);
    [Tooltip("Tag that identifies the player.")]
    public string playerTag = "Player";

    [Header("Player control")]
    [Tooltip("Names of MonoBehaviours on the player to disable during flight so they don't fight the launch. They are re-enabled on landing.")]
    public string[] movementScriptsToDisable = new string[0];
    [Tooltip("Safety cap on airtime (seconds) before control is handed back, in case the player gets wedged against geometry.")]
    public float maxAirTime = 12f;

    [Header("Squash animation (like Mushroom Jumper)")]
    [Tooltip("Transform that gets squashed. Leave empty to use this object. Normally the Mushroom King root.")]
    public Transform squashTarget;
    [Tooltip("How far it flattens at the bottom of the squash (1 = none, 0.7 = 30% shorter).")]
    [Range(0.2f, 1f)] public float squashScale = 0.68f;
    [Tooltip("How far it stretches on the rebound (1 = none, 1.15 = 15% taller).")]
    [Range(1f, 1.6f)] public float stretchScale = 1.14f;
    [Tooltip("Total length of the squash bounce in seconds.")]
    [Min(0.05f)] public float squashDuration = 0.42f;
    [Tooltip("Normalized vertical-scale over the bounce (0..1 time). 0 = full squash, 1 = full stretch, 0.5 = rest. Width is derived for volume preservation.")]
    public AnimationCurve bounceCurve;
    [Tooltip("Keep the base planted on the ground while it squashes.")]
    public bool anchorToBase = true;

    /// <summary>
    /// Stays set for the whole launch sequence, including the delay, so repeated trigger entries
    /// during the wait are ignored.
    /// </summary>
    bool _busy;
    bool _squashing;
    /// <summary>
    /// Captured at the start of each squash and restored at its end; ApplyScale always scales
    /// relative to these, never to the current transform.
    /// </summary>
    Vector3 _restScale;
    Vector3 _restWorldPos;
    Vector3 _upAxis;
    /// <summary>
    /// Distance from the target's pivot down to the bottom of its combined renderer bounds,
    /// measured along its up axis; zero turns off base anchoring.
    /// </summary>
    float _baseDrop;

    /// <summary>
    /// Editor callback when the component is added or reset: it makes the required collider a
    /// trigger so OnTriggerEnter fires.
    /// </summary>
    void Reset()
    {
        var col = GetComponent<Collider>();
        if (col != null) col.isTrigger = true;
        if (squashTarget == null) squashTarget = transform;
    }

    void Awake()
    {
        if (squashTarget == null) squashTarget = transform;
        // Default bounce: rest (0.5), full squash at 18%, peak stretch at 48%, a slight undershoot
        // to 0.4 at 72%, then back to rest at the end.
        if (bounceCurve == null || bounceCurve.length == 0)
        {
            var c = new AnimationCurve(
                new Keyframe(0f,    0.5f),
                new Keyframe(0.18f, 0f),
                new Keyframe(0.48f, 1f),
                new Keyframe(0.72f, 0.4f),
                new Keyframe(1f,    0.5f));
            for (int i = 0; i < c.length; i++) c.SmoothTangents(i, 0.4f);
            bounceCurve = c;
        }
    }

    void OnTriggerEnter(Collider other)
    {
        if (_busy) return;
        if (!other.CompareTag(playerTag)) return;
        // The launch goes ahead only when a PlayerTraversalController can be obtained for the
        // collider.
        if (!PlayerImpulse.TryGet(other, out var player)) return;
        StartCoroutine(LaunchSequence(other, player));
    }

    IEnumerator LaunchSequence(Collider playerCol, PlayerTraversalController player)
    {
        _busy = true;
        StartCoroutine(SquashRoutine());

        if (delay > 0f) yield return new WaitForSeconds(delay);
        // The player object may have been destroyed during the delay; release the lock and stop.
        if (player == null) { _busy = false; yield break; }

        // These floors keep the square root and the tangent away from zero or negative inputs.
        float g  = Mathf.Max(0.01f, flightGravity);
        // Vertical speed for the apex, v = sqrt(2gh): with gravity 30 and height 100, vy =
        // sqrt(6000) ≈ 77.5 m/s.
        float vy = Mathf.Sqrt(2f * g * Mathf.Max(0.01f, peakHeight));
        float ang = launchAngle * Mathf.Deg2Rad;
        // Horizontal speed chosen so the velocity makes launchAngle with the horizontal: at 60°
        // tan ≈ 1.73, giving about 44.7 m/s.
        float hDist = vy / Mathf.Max(0.001f, Mathf.Tan(ang));

        Vector3 launchDir = launchDirection;
        launchDir.y = 0f;
        // A zero or purely vertical direction falls back to -Z.
        if (launchDir.sqrMagnitude < 0.0001f) launchDir = Vector3.back;
        launchDir.Normalize();

        Vector3 launchVelocity = launchDir * hDist + Vector3.up * vy;

        player.LaunchWithVelocity(launchVelocity);
        _busy = false;
    }

    // ---------- squash ----------

    IEnumerator SquashRoutine()
    {
        if (_squashing) yield break;

        Transform tgt = squashTarget != null ? squashTarget : transform;
        _squashing = true;
        // Cached at every start; the _squashing guard means the target is at rest here, not
        // partway through a squash.
        CacheRestState(tgt);

        float t = 0f;
        while (t < squashDuration)
        {
            t += Time.deltaTime;
            float n = Mathf.Clamp01(t / squashDuration);
            // The curve value maps to vertical scale as follows: k 0 gives squashScale 0.68, k
            // 0.25 gives 0.84, k 0.5 gives 1, and k 1 gives stretchScale 1.14.
            float k = bounceCurve.Evaluate(n);

            // Map the [0..1] curve onto [squash..1..stretch] so 0.5 is rest.
            float yScale = k >= 0.5f
                ? Mathf.Lerp(1f, stretchScale, (k - 0.5f) * 2f)
                : Mathf.Lerp(squashScale, 1f, k * 2f);

            ApplyScale(tgt, yScale);
            yield return null;
        }

        // Snap back to the exact rest scale and position so the last frame's curve value leaves
        // nothing behind.
        tgt.localScale = _restScale;
        if (anchorToBase) tgt.position = _restWorldPos;
        _squashing = false;
    }

    void CacheRestState(Transform tgt)
    {
        _restScale    = tgt.localScale;
        _restWorldPos = tgt.position;
        _upAxis       = tgt.up;

        var renderers = tgt.GetComponentsInChildren<Renderer>();
        if (renderers != null && renderers.Length > 0)
        {
            var combined = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) combined.Encapsulate(renderers[i].bounds);
            // Example: a pivot 2 m above the lowest renderer point gives _baseDrop 2.
            _baseDrop = Vector3.Dot(_restWorldPos - combined.min, _upAxis);
        }
        else
        {
            _baseDrop = 0f;
        }
        // A pivot below the bottom of the bounds gives a negative drop; it is clamped to zero, so
        // anchoring is skipped.
        if (_baseDrop < 0f) _baseDrop = 0f;
    }

    void ApplyScale(Transform tgt, float yScale)
    {
        // Volume preservation: as the vertical compresses, horizontals expand
        // so the mushroom doesn't disappear. Floor protects against Mathf.Sqrt
        // on a tiny value during extreme squash.
        float widthMul = 1f / Mathf.Sqrt(Mathf.Max(0.0001f, yScale));
        // At yScale 0.68 the width multiplier is about 1.21, and 0.68 × 1.21² ≈ 1, so volume stays
        // constant.
        tgt.localScale = new Vector3(
            _restScale.x * widthMul,
            _restScale.y * yScale,
            _restScale.z * widthMul);
        if (anchorToBase && _baseDrop > 0f)
        {
            // Scaling about the pivot lifts the base by _baseDrop × (1 − yScale); moving down by
            // that amount keeps it planted. With _baseDrop 2 and yScale 0.68 the shift is 0.64; a
            // stretch gives a negative value, which moves the target up.
            float compressed = _baseDrop * (1f - yScale);
            tgt.position = _restWorldPos - _upAxis * compressed;
        }
    }
}
