using UnityEngine;

/// <summary>
/// A globular rolling boulder you hide somewhere and then trigger with a
/// <see cref="BoulderTriggerRelay"/>. It stays frozen at its home until triggered,
/// then it becomes a live rigidbody mass that rolls down the road and knocks back the
/// player by impulse. It resets back to its home resting point once it has stopped, or
/// after a safety timeout, so it can be triggered again.
///
/// Drop it on a boulder (sphere-ish mesh fine), set HOME = where it waits, TRIGGER it to
/// roll down the road, let it hit the player. Tune pushSpeed / upKick.
/// </summary>
[DisallowMultipleComponent]
public class BoulderRoller : MonoBehaviour
{
    /// <summary>
    /// Mass changes only momentum and how collisions share out; the roll speed comes from gravity
    /// and the slope.
    /// </summary>
    [Header("Heaviness")]
    [Tooltip("Rigidbody mass. High = ploughs through things and feels heavy. Does not change roll speed (gravity is mass-independent), but drives momentum and collision authority.")]
    public float mass = 4000f;
    [Tooltip("Collision sphere radius (the boulder mesh is a ~5-unit sphere).")]
    public float sphereRadius = 5f;
    [Tooltip("Angular damping. Low = keeps rolling; higher = settles sooner.")]
    public float angularDamping = 0.05f;

    [Header("Roll lifecycle")]
    [Tooltip("Safety cap: reset home this many seconds after starting a roll, no matter what.")]
    public float maxRollTime = 22f;
    [Tooltip("Once the boulder is basically stopped, wait this long, then return it home ready to re-fire.")]
    public float restResetDelay = 1.5f;
    [Tooltip("Speed below which the boulder counts as 'stopped'.")]
    public float restSpeedThreshold = 0.8f;

    [Header("Knockback (player is KCC - shoved via impulses)")]
    [Tooltip("Extra slack added to the contact test, in world units.")]
    public float contactMargin = 0.6f;
    [Tooltip("How hard the shove is, in units/sec. Player walk is ~3.4, sprint ~7, so this should be well above that.")]
    public float pushSpeed = 16f;
    [Tooltip("How quickly the stumble-back fades once contact ends. Higher = snappier recovery.")]
    public float pushDecay = 3.5f;
    [Tooltip("Small upward pop on the first frame of a hit, for impact feel. 0 = no pop.")]
    public float upKick = 3.5f;
    [Tooltip("0 = shove the player straight away from the boulder; 1 = shove them along the boulder's roll direction (down-road). Between = a blend.")]
    [Range(0f, 1f)] public float travelBias = 0.7f;

    [Header("Visibility")]
    [Tooltip("Invisible while waiting at home; appears the instant it is triggered, hides again when it resets home. Colliders stay live so nothing else changes.")]
    public bool hideUntilTriggered;

    [Header("Player")]
    public string playerTag = "Player";
    [Tooltip("Minimum seconds between shoves while the boulder stays in contact with the player.")]
    public float reHitInterval = 0.35f;

    private Rigidbody _rb;
    private SphereCollider _sphere;
    private MeshCollider   _meshCol;      // prefab mesh collider, disabled so the sphere is the only shape
    private Vector3 _homePos;
    private Quaternion _homeRot;

    private bool _rolling;
    private float _rollTimer;
    private float _restTimer;
    private float _nextKnockTime;

    private Collider _playerCol;
    private bool _ignoredPlayerCollision;
    private Renderer[] _renderers;

    public bool IsRolling => _rolling;

    private void Awake()
    {
        // Home is captured once here. Freeze and Trigger always return to this pose, so moving the
        // object at runtime does not change where it waits.
        _homePos = transform.position;
        _homeRot = transform.rotation;
        // The true argument includes inactive children, so renderers under disabled children are
        // also hidden and shown.
        _renderers = GetComponentsInChildren<Renderer>(true);

        // Turn the prefab's mesh collider off and give the boulder a sphere to roll on.
        _meshCol = GetComponent<MeshCollider>();
        if (_meshCol != null) _meshCol.enabled = false;

        _sphere = GetComponent<SphereCollider>();
        if (_sphere == null) _sphere = gameObject.AddComponent<SphereCollider>();
        _sphere.center = Vector3.zero;
        // The radius is copied once in Awake. Later edits to sphereRadius change the contact test
        // and gizmo but not the collider.
        _sphere.radius = sphereRadius;
        _sphere.isTrigger = false;

        _rb = GetComponent<Rigidbody>();
        if (_rb == null) _rb = gameObject.AddComponent<Rigidbody>();
        _rb.mass = mass;
        _rb.useGravity = true;
        _rb.linearDamping = 0f;
        _rb.angularDamping = angularDamping;
        _rb.interpolation = RigidbodyInterpolation.Interpolate;
        // Continuous detection stops the fast, heavy sphere from passing through thin road or wall
        // colliders between steps.
        _rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;

        ResolvePlayer();
        Freeze();
    }

    /// <summary>
    /// The player is found at runtime by tag. Polled until found, then cached.
    /// </summary>
    private void ResolvePlayer()
    {
        if (_playerCol != null) return;
        GameObject go = GameObject.FindGameObjectWithTag(playerTag);
        if (go == null) return;
        _playerCol = go.GetComponent<Collider>();
        // Permanent, one-shot ignore: the boulder never touches the player physically;
        // the knockback is applied as an impulse in DetectContact instead.
        if (_playerCol != null && !_ignoredPlayerCollision && _sphere != null)
        {
            // Only the sphere ignores the player. The mesh collider is disabled, so it does not
            // matter here.
            Physics.IgnoreCollision(_sphere, _playerCol, true);
            _ignoredPlayerCollision = true;
        }
    }

    private void Freeze()
    {
        // Velocities are zeroed only while the body is still dynamic, because writing them on a
        // kinematic body is not supported.
        if (!_rb.isKinematic)
        {
            _rb.linearVelocity = Vector3.zero;
            _rb.angularVelocity = Vector3.zero;
        }
        _rb.isKinematic = true;
        // The teleport comes after the switch to kinematic, so physics does not carry any momentum
        // past the reset.
        transform.SetPositionAndRotation(_homePos, _homeRot);
        _rolling = false;
        _rollTimer = 0f;
        _restTimer = 0f;
        SetVisible(!hideUntilTriggered);
    }

    /// <summary>Launch the boulder down the road from its home position.</summary>
    public void Trigger()
    {
        // Calling Trigger while the boulder is already rolling restarts it from home.
        transform.SetPositionAndRotation(_homePos, _homeRot);
        _rb.isKinematic = false;
        _rb.linearVelocity = Vector3.zero;
        _rb.angularVelocity = Vector3.zero;
        _rb.WakeUp();
        _rolling = true;
        _rollTimer = 0f;
        _restTimer = 0f;
        SetVisible(true);
    }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;

        if (_rolling)
        {
            _rollTimer += dt;
            DetectContact();

            // The rest timer counts only consecutive slow steps. With a 0.02 s fixed step and a
            // 1.5 s delay, that means 75 steps in a row below 0.8 u/s. One fast step starts the
            // count again.
            if (_rb.linearVelocity.magnitude < restSpeedThreshold)
                _restTimer += dt;
            else
                _restTimer = 0f;

            // Whichever limit is reached first sends the boulder home.
            if (_restTimer >= restResetDelay || _rollTimer >= maxRollTime)
                Freeze();
        }
    }

    private void DetectContact()
    {
        if (_playerCol == null) { ResolvePlayer(); if (_playerCol == null) return; }
        // Inside FixedUpdate, Time.time is fixed-step time, so the re-hit gate advances in physics
        // steps.
        if (Time.time < _nextKnockTime) return;

        // Contact is tested against the player's bounds: horizontal and vertical gaps separately.
        Vector3 boulder = transform.position;
        Vector3 player = _playerCol.bounds.center;
        float horizontal = Vector2.Distance(new Vector2(boulder.x, boulder.z), new Vector2(player.x, player.z));
        float vertical = Mathf.Abs(boulder.y - player.y);
        // Contact is a box-like test against an upright player shape. With radius 5, player
        // extents 0.5 and margin 0.6, a hit needs less than 6.1 horizontally.
        float playerRadius = Mathf.Max(_playerCol.bounds.extents.x, _playerCol.bounds.extents.z);
        float playerHalfHeight = _playerCol.bounds.extents.y;

        if (horizontal >= sphereRadius + playerRadius + contactMargin ||
            vertical >= sphereRadius + playerHalfHeight + contactMargin) return;

        Vector3 travel = _rb.linearVelocity;
        travel.y = 0f;
        // The travel direction is ignored below 0.1 u/s (squared 0.01), so a near-stopped boulder
        // shoves the player straight away from it.
        travel = travel.sqrMagnitude > 0.01f ? travel.normalized : Vector3.zero;

        Vector3 away = player - boulder;
        away.y = 0f;
        // If the player is dead centre, -forward is used so the push direction is never zero.
        away = away.sqrMagnitude > 0.0001f ? away.normalized : -transform.forward;

        // With travelBias 0.7, the direction is 30% "away" and 70% "down-road" before it is
        // normalized.
        Vector3 dir = travel == Vector3.zero ? away : Vector3.Lerp(away, travel, travelBias).normalized;

        PlayerImpulse.AddImpulse(_playerCol, dir * pushSpeed + Vector3.up * upKick, true);

        _nextKnockTime = Time.time + reHitInterval;
    }

    private void SetVisible(bool visible)
    {
        if (_renderers == null) return;
        for (int i = 0; i < _renderers.Length; i++)
            if (_renderers[i] != null) _renderers[i].enabled = visible;
    }

    private void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(1f, 0.5f, 0.1f, 0.8f);
        Gizmos.DrawWireSphere(transform.position, sphereRadius);
    }
}
