using UnityEngine;

/// <summary>
/// Physically-driven rolling vehicle. Dropped on a road, it falls under gravity and
/// slides down-road on its own — a slow, relentless creep.
///
/// Two creep knobs:
///   • <see cref="friction"/>      — less friction makes it slide on gentler slopes.
///   • <see cref="maxSlideSpeed"/> — a hard speed ceiling; tune it to a walking pace.
///
/// Modes (shared by every car):
///   • RollBackUpright — rigidbody LOCKS rotation (Freeze Rotation on all axes), so it
///                        slides down the slope staying perfectly upright on its wheels.
///   • TumbleFreely    — full 6-DoF, it can pitch/roll/flip and end up on its side.
///
/// Drop it on the car models. A car with no child collider gets one box collider
/// fitted to its meshes.
/// </summary>
[DisallowMultipleComponent]
public class CarRollback : MonoBehaviour
{
    public enum Mode { RollBackUpright, TumbleFreely }

    [Header("Behaviour")]
    [Tooltip("RollBackUpright = slides downhill staying on its wheels. TumbleFreely = can topple and crash.")]
    public Mode mode = Mode.RollBackUpright;

    [Tooltip("Optional speed cap while sliding, in m/s. 0 = unlimited.")]
    [Min(0f)] public float maxSlideSpeed = 18f;

    [Header("Sight Trigger")]
    [Tooltip("Frozen until the player can see the car (in view, in range, not behind a wall). OFF = physics is live from the start.")]
    public bool requirePlayerSight = true;
    [Tooltip("Only trigger within this distance from the camera. Also keeps far-away cars cheap.")]
    [Min(1f)] public float maxTriggerDistance = 80f;
    [Tooltip("Seconds between visibility checks (small = more responsive, large = cheaper).")]
    [Range(0.02f, 1f)] public float checkInterval = 0.15f;
    [Tooltip("ON = once seen it stays live forever. OFF = it re-freezes mid-motion whenever the player looks away (anomaly style).")]
    public bool triggerOnce = true;

    [Header("Physics")]
    [Tooltip("Car mass in kg.")]
    public float mass = 1200f;
    [Tooltip("Surface friction (0 = ice). Low values make even gentle inclines roll the car back.")]
    [Range(0f, 1f)] public float friction = 0.06f;
    [Tooltip("Bounciness on impact. Cars should barely bounce.")]
    [Range(0f, 1f)] public float bounciness = 0.05f;

    private Rigidbody _rb;
    private Renderer[] _renderers;
    /// <summary>
    /// One static buffer is shared by every car. Hits past 16 are dropped, and hit order is not
    /// sorted, so the loop below searches for minimum distances.
    /// </summary>
    private static readonly RaycastHit[] _hits = new RaycastHit[16];
    private float _nextCheck;
    private bool _activated;

    private void Awake()
    {
        _renderers = GetComponentsInChildren<Renderer>();

        // Reuse any solid collider the car already has; only fit a box when there is none (a
        // trigger volume does not hold the car up).
        if (!System.Array.Exists(GetComponentsInChildren<Collider>(), c => !c.isTrigger)) FitBoxCollider();

        // Minimum combine lets the lower friction win, so a grippy road cannot raise the car above
        // its own friction value.
        var roll = new PhysicsMaterial(name + "_Roll")
        {
            dynamicFriction = friction,
            staticFriction  = friction,
            bounciness      = bounciness,
            frictionCombine = PhysicsMaterialCombine.Minimum,
            bounceCombine   = PhysicsMaterialCombine.Minimum
        };
        foreach (Collider col in GetComponentsInChildren<Collider>())
            if (!col.isTrigger) col.sharedMaterial = roll;

        _rb = GetComponent<Rigidbody>();
        if (_rb == null) _rb = gameObject.AddComponent<Rigidbody>();

        _rb.mass = mass;
        _rb.useGravity = true;
        _rb.linearDamping = 0f;          // friction is handled by the low-friction material alone
        _rb.angularDamping = 0.5f;
        _rb.interpolation = RigidbodyInterpolation.Interpolate;
        _rb.collisionDetectionMode = CollisionDetectionMode.Continuous;

        // The mode is read once here. Changing it at runtime has no effect.
        _rb.constraints = mode == Mode.RollBackUpright
            ? RigidbodyConstraints.FreezeRotation
            : RigidbodyConstraints.None;

        // Physics replaces the old kinematic sway, so stop that script fighting us.
        var floating = GetComponent("FloatingObjects") as Behaviour;
        if (floating != null && floating.enabled)
        {
            floating.enabled = false;
            Debug.Log($"[CarRollback] Disabled FloatingObjects on '{name}' so physics can drive it.", this);
        }

        // Sight-gated rigs start frozen and wait for a look. Otherwise physics runs now, even on a
        // body that was set up kinematic.
        if (requirePlayerSight)
        {
            _rb.isKinematic = true;
            _nextCheck = Random.value * checkInterval; // stagger so not every car scans on the same frame
        }
        else _rb.isKinematic = false;
    }

    private void Update()
    {
        if (!requirePlayerSight) return;
        // With triggerOnce, sight checks stop for good after activation.
        if (_activated && triggerOnce) return;    // already live, never re-freezes
        if (Time.time < _nextCheck) return;
        _nextCheck = Time.time + checkInterval;

        bool seen = PlayerCanSee();

        if (seen && !_activated) Activate();
        else if (!seen && _activated && !triggerOnce) Refreeze();
    }

    /// <summary>Hand the body over to the physics engine.</summary>
    private void Activate()
    {
        _activated = true;
        _rb.isKinematic = false;
        _rb.WakeUp();
    }

    /// <summary>Only used when triggerOnce is false: freeze again and wait for the next look.</summary>
    private void Refreeze()
    {
        _activated = false;
        _rb.isKinematic = true;  // holds its last physics pose, then resumes from there
    }

    /// <summary>True when the car is in range, in view, and no other geometry blocks the way.</summary>
    private bool PlayerCanSee()
    {
        Camera cam = Camera.main;
        if (cam == null) return false;

        Vector3 target = CurrentBoundsCenter();
        Vector3 from = cam.transform.position;
        Vector3 toTarget = target - from;
        float dist = toTarget.magnitude;
        // Range is measured to the visible bounds centre, not the pivot.
        if (dist > maxTriggerDistance) return false;

        // Must be in front of the camera and inside the view rectangle.
        Vector3 vp = cam.WorldToViewportPoint(target);
        // vp.z <= 0 means the point is behind the camera, where x and y would be mirrored.
        if (vp.z <= 0f || vp.x < 0f || vp.x > 1f || vp.y < 0f || vp.y > 1f) return false;

        // Scenery between the camera and the car blocks the view; the player's own geometry does not.
        int n = Physics.RaycastNonAlloc(from, toTarget / dist, _hits, dist,
                                        ~0, QueryTriggerInteraction.Ignore);
        float nearestBlocker = float.MaxValue;
        float nearestSelf = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            var h = _hits[i];
            if (h.collider == null) continue;
            Transform t = h.collider.transform;
            // The car's own colliders are tracked separately so they never count as blockers.
            if (t.IsChildOf(transform))
            {
                if (h.distance < nearestSelf) nearestSelf = h.distance;
                continue;
            }
            bool isPlayerGeom = h.collider.GetComponentInParent<PlayerTraversalController>() != null
                                || t.CompareTag("Player");
            if (!isPlayerGeom && h.distance < nearestBlocker) nearestBlocker = h.distance;
        }

        // Hitting the car before any blocker means the sight line is clear.
        if (nearestSelf < float.MaxValue) return nearestSelf <= nearestBlocker;
        return nearestBlocker == float.MaxValue;    // nothing hit at all counts as clear
    }

    /// <summary>World-space centre of the visible mesh, for aiming and distance checks.</summary>
    private Vector3 CurrentBoundsCenter()
    {
        // The renderer list is captured in Awake and excludes children that were inactive then.
        if (_renderers != null && _renderers.Length > 0)
        {
            Bounds b = _renderers[0].bounds;
            for (int i = 1; i < _renderers.Length; i++)
                if (_renderers[i] != null) b.Encapsulate(_renderers[i].bounds);
            return b.center;
        }
        return transform.position;
    }

    /// <summary>
    /// Cap the slide speed AFTER physics has integrated the slope force, so the car
    /// creeps at a steady pace instead of getting faster the longer it falls.
    /// </summary>
    private void FixedUpdate()
    {
        // The cap applies to the full velocity, vertical included. At 24 m/s with a cap of 18, the
        // velocity is scaled by 0.75.
        if (maxSlideSpeed <= 0f || _rb == null || _rb.isKinematic) return;
        Vector3 v = _rb.linearVelocity;
        float s = v.magnitude;
        if (s > maxSlideSpeed) _rb.linearVelocity = v * (maxSlideSpeed / s);
    }

    /// <summary>Fallback: fit one box collider to every child mesh's combined bounds.</summary>
    private void FitBoxCollider()
    {
        Renderer[] rs = GetComponentsInChildren<Renderer>();
        // With no renderers, a default unit box is added.
        if (rs.Length == 0) { gameObject.AddComponent<BoxCollider>(); return; }

        Bounds b = rs[0].bounds;
        for (int i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);

        var box = gameObject.AddComponent<BoxCollider>();
        box.center = transform.InverseTransformPoint(b.center);
        Vector3 ls = transform.lossyScale;
        // World bounds are divided by scale. A width of 4 under scale 2 gives a local size of 2.
        box.size = new Vector3(b.size.x / Mathf.Max(1e-4f, Mathf.Abs(ls.x)),
                               b.size.y / Mathf.Max(1e-4f, Mathf.Abs(ls.y)),
                               b.size.z / Mathf.Max(1e-4f, Mathf.Abs(ls.z)));
    }
}
