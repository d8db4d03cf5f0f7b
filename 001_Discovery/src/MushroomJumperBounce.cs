using System.Collections;
using UnityEngine;

/// <summary>
/// Springy MUSHROOM bounce animation: when the player touches the trigger, the mushroom
/// plays a squash-and-stretch animation so you can see the bounce.
///
/// The visual squash scales a target transform (normally the decorative mushroom mesh)
/// with an animation curve, preserving volume, and can keep its base planted on the ground.
///
/// SETUP
///  * Put this on the trigger object, with a collider set to Is Trigger.
///  * Drag the mushroom mesh into [Squash Target]. If left empty it animates
///    THIS object.
///  * Tag the player "Player" (or match [Player Tag]) if [Require Player Tag] is on.
/// </summary>
[DisallowMultipleComponent]
public class MushroomJumperBounce : MonoBehaviour
{
    [Header("What to squash")]
    [Tooltip("Transform that gets scaled. Leave empty to use this object. Normally the MushroomJumper root.")]
    public Transform squashTarget;

    [Header("Squash shape")]
    [Tooltip("How far the mushroom flattens at the bottom of the squash (1 = none, 0.7 = 30% shorter).")]
    [Range(0.2f, 1f)] public float squashScale = 0.68f;

    [Tooltip("How far the mushroom stretches on the rebound (1 = none, 1.15 = 15% taller).")]
    [Range(1f, 1.6f)] public float stretchScale = 1.14f;

    [Tooltip("Total length of the bounce in seconds.")]
    [Min(0.05f)] public float duration = 0.42f;

    [Tooltip("Keep the base of the mushroom planted on the ground while it squashes.")]
    public bool anchorToBase = true;

    [Tooltip("Normalized vertical-scale over the bounce (0..1 time). 0 = full squash, 1 = full stretch, 0.5 = rest. Width is derived automatically for volume preservation.")]
    public AnimationCurve bounceCurve = BuildDefaultCurve();

    [Header("Triggering")]
    [Tooltip("Require the Player Tag below. Off = anything with a PlayerController bounces it (matches JumpPad's default).")]
    public bool requirePlayerTag = false;
    public string playerTag = "Player";

    [Tooltip("Seconds before the same mushroom can bounce again.")]
    [Min(0f)] public float retriggerCooldown = 0.25f;

    float _nextAllowedTime;
    bool _animating;
    Vector3 _restScale;
    Vector3 _restWorldPos;
    Vector3 _upAxis;
    float _baseDrop; // height of the target's pivot above the mesh base, along _upAxis

    static AnimationCurve BuildDefaultCurve()
    {
        // Keys dip to full squash at 0.18, peak stretch at 0.48, settle at 0.72 and return to rest
        // (0.5) at the end, so the final scale matches the rest scale.
        var curve = new AnimationCurve(
            new Keyframe(0f, 0.5f),
            new Keyframe(0.18f, 0f),
            new Keyframe(0.48f, 1f),
            new Keyframe(0.72f, 0.4f),
            new Keyframe(1f, 0.5f)
        );
        // Smoothing every key removes sharp corners from the default linear tangents.
        for (int i = 0; i < curve.length; i++) curve.SmoothTangents(i, 0.4f);
        return curve;
    }

    void Reset()
    {
        if (squashTarget == null) squashTarget = transform;
        bounceCurve = BuildDefaultCurve();
    }

    void Awake()
    {
        if (squashTarget == null) squashTarget = transform;
        if (bounceCurve == null || bounceCurve.length == 0) bounceCurve = BuildDefaultCurve();
        CacheRestState();
    }

    void CacheRestState()
    {
        _restScale = squashTarget.localScale;
        _restWorldPos = squashTarget.position;
        _upAxis = squashTarget.up;

        // Measure how far the pivot sits above the mesh's lowest point. Zero means anchoring
        // is a no-op (pivot already on its floor).
        var r = squashTarget.GetComponentInChildren<Renderer>();
        // The renderer bounds are world-space, so the height of the pivot above the base is
        // measured along the target's up axis.
        _baseDrop = r != null ? Vector3.Dot(_restWorldPos - r.bounds.min, _upAxis) : 0f;
        // A pivot below the mesh gives a negative drop. Clamping it to zero turns anchoring off
        // rather than pushing the mesh upward.
        if (_baseDrop < 0f) _baseDrop = 0f;
    }

    void OnTriggerEnter(Collider other) => TryBounce(other);

    // OnTriggerStay so standing on the mushroom works too, not just the frame you land.
    void OnTriggerStay(Collider other) => TryBounce(other);

    void TryBounce(Collider other)
    {
        // While a bounce is playing, new touches are ignored. Restarting would cache the squashed
        // scale as the rest state.
        if (_animating) return;
        if (Time.time < _nextAllowedTime) return;
        if (requirePlayerTag && !other.CompareTag(playerTag)) return;

        if (!PlayerImpulse.IsPlayer(other)) return;

        _nextAllowedTime = Time.time + retriggerCooldown;
        StartCoroutine(BounceRoutine());
    }

    IEnumerator BounceRoutine()
    {
        _animating = true;
        // The rest state is cached again on each bounce, so a mushroom moved since Awake is still
        // anchored and restored correctly.
        CacheRestState();

        float t = 0f;
        while (t < duration)
        {
            t += Time.deltaTime;
            float norm = Mathf.Clamp01(t / duration);
            float curveValue = bounceCurve.Evaluate(norm);

            // Map 0..0.5 -> squash..rest, 0.5..1 -> rest..stretch.
            float yScale = curveValue >= 0.5f
                ? Mathf.Lerp(1f, stretchScale, (curveValue - 0.5f) * 2f)
                : Mathf.Lerp(squashScale, 1f, curveValue * 2f);

            ApplyScale(yScale);
            yield return null;
        }

        // Setting the exact rest values at the end removes any drift from the last frame's partial
        // step.
        squashTarget.localScale = _restScale;
        if (anchorToBase) squashTarget.position = _restWorldPos;
        _animating = false;
    }

    void ApplyScale(float yScale)
    {
        // Volume preservation: when the mesh gets shorter it gets wider by the reciprocal
        // sqrt factor, so it reads as a squash rather than a flat resize.
        float widthScale = 1f / Mathf.Sqrt(Mathf.Max(0.0001f, yScale));

        squashTarget.localScale = new Vector3(
            _restScale.x * widthScale,
            _restScale.y * yScale,
            _restScale.z * widthScale
        );

        if (anchorToBase && _baseDrop > 0f)
        {
            // Shift the pivot by as much height as the base moved at this yScale, so the
            // base of the mushroom stays planted.
            squashTarget.position = _restWorldPos - _upAxis * (_baseDrop * (1f - yScale));
        }
    }
}
