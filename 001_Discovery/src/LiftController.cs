using UnityEngine;
using KinematicCharacterController;

/// <summary>
/// Elevator. Travels UP to a destination marker while the player stands on it long enough,
/// coming back DOWN to its start when the player steps off.
///
/// Movement is driven through a <see cref="PhysicsMover"/>/<see cref="IMoverController"/> so
/// KCC carries the character on it correctly.
///
/// SETUP
///  * Add a <see cref="PhysicsMover"/> to the lift's ROOT.
///  * Assign <c>Destination</c>: drop an empty marker object above (or wherever the lift
///    should travel to) and drag it in.
///  * Give the lift a NON-trigger collider and tag the player "Player"; triggers are left
///    out of the detection test.
/// </summary>
[RequireComponent(typeof(PhysicsMover))]
public class LiftController : MonoBehaviour, IMoverController, IRideablePlatform
{
    [Header("Target")]
    [Tooltip("The object the lift travels to (e.g. the Destination marker).")]
    public Transform destination;

    [Tooltip("If on, the lift only matches the destination's HEIGHT and keeps its own X/Z (a pure vertical elevator). If off, it travels to the full destination position.")]
    public bool onlyVertical;

    [Tooltip("Fine-tune the exact stop position relative to the destination, in world units. Use this to stop short/past the marker, or to keep two lifts from overlapping.")]
    public Vector3 destinationOffset = Vector3.zero;

    [Header("Speed & timing")]
    [Tooltip("Travel speed toward the destination, in units/second.")]
    public float riseSpeed = 30f;
    [Tooltip("Travel speed back to the start, in units/second.")]
    public float returnSpeed = 30f;
    [Tooltip("Seconds the player must be on the lift before it starts moving.")]
    public float activationDelay = 2f;
    [Tooltip("Seconds after the player leaves before the lift returns to start.")]
    public float returnDelay = 5f;

    [Header("Player detection")]
    [Tooltip("Tag that identifies the player.")]
    public string playerTag = "Player";
    [Tooltip("Extra height above the lift added to the detection zone, in world units.")]
    public float detectHeight = 3f;
    [Tooltip("Shrinks the detection zone horizontally (0 = full footprint, 0.3 = 30% smaller) so merely brushing the edge doesn't count.")]
    [Range(0f, 0.9f)] public float detectInset = 0.15f;

    [Header("Easing")]
    [Tooltip("Seconds to ease up to the destination (InOutSine). Used instead of raw speed.")]
    [Min(0.05f)] public float riseDuration = 2.5f;
    [Tooltip("Seconds to ease back down to the start (InOutSine).")]
    [Min(0.05f)] public float returnDuration = 2.5f;

    Vector3 _startPos;
    bool _goingUp;
    bool _playerOn;

    float _onTimer, _offTimer;

    PhysicsMover _mover;
    float _progress;            // 0 at start, 1 at destination
    bool _wasGoingUp;
    float _segFrom, _segTo;     // progress at segment start/end
    float _segStart;            // fixedTime at segment start
    float _segDur = 0.01f;

    // True while the player is on the lift and it has not yet reached the end it is heading to.
    public bool IsPlayerAboard
    {
        get
        {
            if (!_playerOn) return false;
            // The 0.999 and 0.001 thresholds treat the lift as arrived just short of the end,
            // because the float progress may never hit 0 or 1 exactly.
            return _goingUp ? _progress < 0.999f : _progress > 0.001f;
        }
    }

    void Awake()
    {
        _startPos = transform.position;
        _mover = GetComponent<PhysicsMover>();
        // The MoverController assignment runs in Awake, before any physics tick, so KCC never
        // moves the lift without this controller.
        _mover.MoverController = this;
    }

    Vector3 DestinationPoint()
    {
        // With no destination the target equals the start, so the lift stays where it is.
        if (!destination) return _startPos;
        Vector3 dp = destination.position + destinationOffset;
        if (onlyVertical) dp = new Vector3(_startPos.x, dp.y, _startPos.z);
        return dp;
    }

    void Update()
    {
        // Combined axis-aligned bounds of the lift's solid (non-trigger) colliders.
        var rideBounds = new Bounds(); bool anyCol = false;
        // Bounds are rebuilt every frame because the lift moves, which moves the world bounds of
        // its colliders.
        foreach (var c in GetComponentsInChildren<Collider>())
        {
            if (c == null || c.isTrigger) continue;
            // The first collider sets the bounds directly. Encapsulating into a default Bounds
            // would pull in the world origin.
            if (!anyCol) { rideBounds = c.bounds; anyCol = true; }
            else rideBounds.Encapsulate(c.bounds);
        }
        bool playerOnNow = false;
        if (anyCol)
        {
            // Zone extends up from the deck face; inset the horizontal extents so the corners
            // don't reach past the cab's actual footprint.
            var center = new Vector3(rideBounds.center.x, rideBounds.center.y + detectHeight * 0.5f, rideBounds.center.z);
            var halfExt = new Vector3(
                Mathf.Max(0.05f, rideBounds.extents.x * (1f - detectInset)),
                (rideBounds.size.y + detectHeight) * 0.5f,
                Mathf.Max(0.05f, rideBounds.extents.z * (1f - detectInset)));
            var hits = Physics.OverlapBox(center, halfExt, // axis-aligned box
                Quaternion.identity, ~0, QueryTriggerInteraction.Ignore);
            foreach (var c in hits)
            {
                if (c == null) continue;
                // Any collider under the lift is skipped, so a child tagged with the player tag
                // cannot trigger the lift itself.
                if (c.transform.IsChildOf(transform)) continue; // ignore the lift's own geometry
                if (c.CompareTag(playerTag)) { playerOnNow = true; break; }
            }
        }
        _playerOn = playerOnNow;

        if (_playerOn)
        {
            // Each timer restarts when the other side begins counting, so a short step off then
            // back on requires the full activationDelay again.
            _onTimer += Time.deltaTime; _offTimer = 0f;
            if (_onTimer >= activationDelay) _goingUp = true;
        }
        else
        {
            _offTimer += Time.deltaTime; _onTimer = 0f;
            if (_offTimer >= returnDelay) _goingUp = false;
        }

        // Start a new ease segment when the direction changes.
        if (_goingUp != _wasGoingUp)
        {
            _wasGoingUp = _goingUp;
            float target = _goingUp ? 1f : 0f;
            float total = _goingUp ? riseDuration : returnDuration;
            // Scaling the duration by the distance left keeps reversals mid-trip from taking a
            // full trip's time. Turning back at progress 0.4 on a 2.5s return takes 1s.
            float dist = Mathf.Abs(target - _progress);
            // Time.fixedTime is used because UpdateMovement runs on the physics tick and measures
            // elapsed time with the same clock.
            _segFrom = _progress; _segTo = target; _segStart = Time.fixedTime;
            _segDur = Mathf.Max(0.01f, total * dist);
        }
    }

    public void UpdateMovement(out Vector3 goalPosition, out Quaternion goalRotation, float deltaTime)
    {
        float tArg = Mathf.Clamp01((Time.fixedTime - _segStart) / _segDur);
        // This is 0 at tArg 0, 0.5 at tArg 0.5 and 1 at tArg 1, so the lift starts and stops with
        // zero speed.
        float eased = 0.5f - 0.5f * Mathf.Cos(Mathf.PI * tArg);   // InOutSine
        _progress = Mathf.LerpUnclamped(_segFrom, _segTo, eased);

        goalPosition = Vector3.LerpUnclamped(_startPos, DestinationPoint(), _progress);
        // The lift never rotates. Its current transient rotation is kept.
        goalRotation = _mover.TransientRotation;
    }

    void OnDrawGizmosSelected()
    {
        Vector3 start = Application.isPlaying ? _startPos : transform.position;
        Vector3 dest = start;
        if (destination)
        {
            dest = destination.position + destinationOffset;
            if (onlyVertical) dest = new Vector3(start.x, dest.y, start.z);
        }
        Gizmos.color = Color.cyan;
        Gizmos.DrawLine(start, dest);
        Gizmos.DrawWireSphere(dest, 1f);
        Gizmos.color = Color.green; Gizmos.DrawWireSphere(start, 1f);

        // Player-detection zone (above the lift, same box the script tests).
        Bounds w = new Bounds(); bool any = false;
        foreach (var c in GetComponentsInChildren<Collider>())
        {
            if (c == null || c.isTrigger) continue;
            if (!any) { w = c.bounds; any = true; }
            else w.Encapsulate(c.bounds);
        }
        if (any)
        {
            var center = new Vector3(w.center.x, w.center.y + detectHeight * 0.5f, w.center.z);
            var size = new Vector3(Mathf.Max(0.05f, w.extents.x * (1f - detectInset)) * 2f,
                                   w.size.y + detectHeight,
                                   Mathf.Max(0.05f, w.extents.z * (1f - detectInset)) * 2f);
            Gizmos.color = new Color(1f, 0.85f, 0.2f, 0.9f);
            Gizmos.DrawWireCube(center, size);
        }
    }
}
