using KinematicCharacterController;
using UnityEngine;

/// <summary>
/// Sliding-door elevator platform.
///
/// Door panels slide open along a shared direction while the player is within
/// openRadius of the cabin centre. When the player stays inside the cabin
/// footprint for ascendDelay seconds the car rises; once they leave it, the
/// car descends back to its start.
///
/// Movement goes through the attached PhysicsMover: UpdateMovement is called
/// each mover step with the controller's own deltaTime and moves the goal
/// toward the target height.
/// </summary>
[RequireComponent(typeof(PhysicsMover))]
public class SlidingDoorLift : MonoBehaviour, IMoverController, IRideablePlatform
{
    // Doors (left / centre / right panels like a real elevator; assign 1..3 panels)
    [Header("Doors")]
    [Tooltip("Door panels that slide open. For a single panel, just one entry.")]
    public Transform[] doorPanels;

    [Tooltip("Local-space direction each panel slides to open.")]
    public Vector3 doorSlideLocalDir = Vector3.right;

    [Tooltip("How far (world units) each panel slides to fully open. ~ the door's width.")]
    public float doorSlideDistance = 2.4f;

    [Tooltip("Seconds for the doors to fully open/close.")]
    public float doorOpenTime = 1.0f;

    [Tooltip("Player within this distance of the cabin centre opens the doors.")]
    public float openRadius = 6.0f;

    // Vertical movement
    [Header("Ascend / descend")]
    [Tooltip("Reference used for the cabin footprint (inside test). Leave empty to use all renderers.")]
    public Transform cabin;

    [Tooltip("How high the lift rises when the player is inside, in world units.")]
    public float ascendHeight = 200f;

    [Tooltip("Ascend speed (units/second).")]
    public float ascendSpeed = 25f;

    [Tooltip("Descend speed (units/second).")]
    public float descendSpeed = 25f;

    [Tooltip("Seconds the player must be inside before it starts rising.")]
    public float ascendDelay = 0.5f;

    // Inside detection
    [Header("Inside detection")]
    [Tooltip("Shrinks the cabin footprint for the inside test (0 = full, 0.3 = 30% smaller).")]
    [Range(0f, 0.9f)] public float insideInset = 0.2f;

    [Tooltip("Vertical slack below the cabin floor still counted as inside.")]
    public float insideHeightMargin = 1f;

    [Header("Player")]
    public string playerTag = "Player";

    [Tooltip("Carry the player up/down with the lift (recommended).")]
    public bool carryPlayer = true;

    Vector3 _startPos;
    Vector3[] _doorClosedLocal;
    float _doorAmount;   // 0 closed, 1 fully open
    bool _goingUp;
    bool _playerInside;
    float _insideTimer;
    Transform _player;
    Collider _playerCol;
    PhysicsMover _mover;
    Vector3 _goalPos;

    void Awake()
    {
        // The car always returns to where it stood at Awake. The goal starts there, so the first
        // mover step does not jump.
        _startPos = transform.position;
        _goalPos = _startPos;

        _mover = GetComponent<PhysicsMover>();
        // Registers this as the mover's controller, so PhysicsMover calls UpdateMovement on each
        // step.
        _mover.MoverController = this;

        if (doorPanels != null)
        {
            _doorClosedLocal = new Vector3[doorPanels.Length];
            for (int d = 0; d < doorPanels.Length; d++)
            {
                if (doorPanels[d] != null)
                {
                    // Closed positions are stored once, and every open amount is applied as an
                    // offset from them.
                    _doorClosedLocal[d] = doorPanels[d].localPosition;
                }
            }
        }
    }

    void Update()
    {
        float dt = Time.deltaTime;

        // Cache the player once it exists in the scene.
        if (_player == null)
        {
            // The tag search repeats each frame until a player is found, then the cached transform
            // is reused.
            GameObject found = GameObject.FindGameObjectWithTag(playerTag);
            if (found != null)
            {
                _player = found.transform;
                _playerCol = found.GetComponent<Collider>();
            }
        }

        // Cabin footprint = union of every renderer under the reference. Without a
        // reference (or if it has no renderers), use this object's renderers, skipping
        // the door panels (so they don't inflate the footprint and trap the player).
        Bounds cabinBounds = default;
        bool hasBounds = false;

        if (cabin != null)
        {
            Renderer[] cr = cabin.GetComponentsInChildren<Renderer>();
            for (int i = 0; i < cr.Length; i++)
            {
                if (cr[i] == null)
                {
                    continue;
                }
                if (!hasBounds) { cabinBounds = cr[i].bounds; hasBounds = true; }
                else { cabinBounds.Encapsulate(cr[i].bounds); }
            }
        }

        if (!hasBounds)
        {
            Renderer[] all = GetComponentsInChildren<Renderer>();
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] == null)
                {
                    continue;
                }
                bool isDoor = false;
                if (doorPanels != null)
                {
                    for (int d = 0; d < doorPanels.Length; d++)
                    {
                        // A renderer on a panel, or anywhere under one, counts as door.
                        if (doorPanels[d] != null && (all[i].transform == doorPanels[d] || all[i].transform.IsChildOf(doorPanels[d])))
                        {
                            isDoor = true;
                        }
                    }
                }
                if (isDoor)
                {
                    continue;
                }
                if (!hasBounds) { cabinBounds = all[i].bounds; hasBounds = true; }
                else { cabinBounds.Encapsulate(all[i].bounds); }
            }
        }

        // Horizontal inside test: player's collider centre, inset so the door threshold
        // isn't "inside", with a vertical band anchored at the cabin floor.
        bool playerNear = false;
        bool playerInside = false;

        if (_player != null && _playerCol != null && hasBounds)
        {
            // The collider's bounds centre drives the distance and horizontal tests. Its bottom
            // drives the vertical band.
            Vector3 feet = _playerCol.bounds.center;

            // "Near" = within openRadius of the cabin centre -> doors open.
            playerNear = (feet - cabinBounds.center).magnitude <= openRadius;

            // Each side is pulled in by half the inset fraction. A 4-unit-wide cabin with
            // insideInset 0.2 leaves an inside band 3.2 units wide.
            float halfX = cabinBounds.size.x * insideInset * 0.5f;
            float halfZ = cabinBounds.size.z * insideInset * 0.5f;
            float playerColY = _playerCol.bounds.min.y;
            // The collider bottom may sit up to insideHeightMargin below the cabin floor, but no
            // higher than the cabin top.
            playerInside = feet.x >= cabinBounds.min.x + halfX && feet.x <= cabinBounds.max.x - halfX &&
                           feet.z >= cabinBounds.min.z + halfZ && feet.z <= cabinBounds.max.z - halfZ &&
                           playerColY >= cabinBounds.min.y - insideHeightMargin &&
                           playerColY <= cabinBounds.max.y;
        }

        // Doors (visual only).
        float target = playerNear ? 1f : 0f;
        // dt / doorOpenTime opens the doors fully in doorOpenTime seconds. The 0.01 floor keeps a
        // zero time from dividing by zero.
        _doorAmount = Mathf.MoveTowards(_doorAmount, target, dt / Mathf.Max(0.01f, doorOpenTime));

        if (doorPanels != null && _doorClosedLocal != null)
        {
            // Normalizing makes doorSlideDistance the real travel whatever the length of
            // doorSlideLocalDir. All panels share this one offset.
            Vector3 offset = doorSlideLocalDir.normalized * doorSlideDistance * _doorAmount;
            for (int d = 0; d < doorPanels.Length; d++)
            {
                if (doorPanels[d] != null)
                {
                    doorPanels[d].localPosition = _doorClosedLocal[d] + offset;
                }
            }
        }

        _playerInside = playerInside;

        // Lift (driven by UpdateMovement via _goingUp).
        if (playerInside)
        {
            // Presence must be unbroken for ascendDelay seconds before the car rises.
            _insideTimer += dt;
            if (_insideTimer >= ascendDelay)
            {
                _goingUp = true;
            }
        }
        else
        {
            // One frame outside resets the timer and sends the car down at once.
            _insideTimer = 0f;
            _goingUp = false;
        }
    }

    // IRideablePlatform: the player is aboard while inside the cabin and the
    // lift is still travelling toward its current target height.
    public bool IsPlayerAboard => _playerInside &&
        Vector3.SqrMagnitude(_goalPos - (_goingUp ? _startPos + Vector3.up * ascendHeight : _startPos)) > 0.0004f;

    // ---- IMoverController ------------------------------

    public void UpdateMovement(out Vector3 goalPosition, out Quaternion goalRotation, float deltaTime)
    {
        // Move toward the target height at ascendSpeed/descendSpeed rather than
        // being snapped to it.
        Vector3 target = _goingUp ? _startPos + Vector3.up * ascendHeight : _startPos;
        float speed = _goingUp ? ascendSpeed : descendSpeed;
        // Moves at most speed × deltaTime per step. At 25 units/s and a 0.02 s step that is 0.5
        // units, so a 200-unit rise takes 8 seconds. Negative speeds clamp to 0, since MoveTowards
        // would otherwise move away from the target.
        _goalPos = Vector3.MoveTowards(_goalPos, target, Mathf.Max(0f, speed) * deltaTime);
        // IsPlayerAboard compares this goal with the target. It stays true until they are within
        // 0.02 units (squared 0.0004).
        goalPosition = _goalPos;
        // Rotation stays as the mover's current one, so the lift only translates.
        goalRotation = _mover.TransientRotation;
    }

    #region Diagnostics
    void OnDrawGizmosSelected()
    {
        Bounds cabinBounds = default;
        bool hasBounds = false;

        Transform reference = cabin != null ? cabin : transform;
        Renderer[] all = reference.GetComponentsInChildren<Renderer>();

        for (int i = 0; i < all.Length; i++)
        {
            if (all[i] == null)
            {
                continue;
            }
            if (!hasBounds) { cabinBounds = all[i].bounds; hasBounds = true; }
            else { cabinBounds.Encapsulate(all[i].bounds); }
        }

        if (hasBounds)
        {
            Gizmos.color = new Color(0.3f, 0.8f, 1f, 0.9f);
            Gizmos.DrawWireCube(cabinBounds.center, new Vector3(
                cabinBounds.size.x * (1f - insideInset),
                cabinBounds.size.y,
                cabinBounds.size.z * (1f - insideInset)));

            Gizmos.color = new Color(1f, 0.8f, 0.2f, 0.5f);
            Gizmos.DrawWireSphere(cabinBounds.center, openRadius);
        }

        // Outside play mode _startPos is not set yet, so the rise is drawn from the current
        // position.
        Vector3 start = Application.isPlaying ? _startPos : transform.position;
        Gizmos.color = Color.green;
        Gizmos.DrawLine(start, start + Vector3.up * ascendHeight);
    }
    #endregion
}
