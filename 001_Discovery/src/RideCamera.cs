using Unity.Cinemachine;
using UnityEngine;

/// <summary>
/// Follows an ordinary moving object (rolling boulder, lift) and keeps the
/// player's view behind it while they ride.
///
/// Put this on the object that MOVES. It uses a child anchor (auto-found by
/// the name 'RideCamAnchor') that follows the object's position and a smoothed
/// heading, and a CinemachineCamera under that anchor which is framed at a
/// fixed offset behind and above it.
///
/// It needs a component that answers IRideablePlatform on the same object:
/// IsPlayerAboard is how the camera learns the player is riding. While aboard,
/// the ride camera's priority is raised above the player camera; otherwise it
/// drops back to inactivePriority.
/// </summary>
[DisallowMultipleComponent]
public class RideCamera : MonoBehaviour
{
    [Header("Rig (auto-found)")]
    [Tooltip("Anchor the camera hangs off. Auto-found: child named 'RideCamAnchor'.")]
    public Transform anchor;

    [Tooltip("The vehicle's own Cinemachine camera. Auto-found in the anchor's children.")]
    public CinemachineCamera rideCam;

    [Header("Framing")]
    [Tooltip("How far behind the object the camera sits.")]
    public float distance = 12f;

    [Tooltip("How far above the object the camera sits.")]
    public float height = 5f;

    [Tooltip("Downward tilt of the camera, in degrees.")]
    public float pitch = 12f;

    [Tooltip("Field of view while riding.")]
    public float fieldOfView = 60f;

    [Header("Aim")]
    [Tooltip("Sit behind the direction of TRAVEL. Off = sit behind the object's own forward axis.")]
    public bool faceTravelDirection = true;

    [Tooltip("How quickly the camera swings round to stay behind. Higher = snappier. Low = gentle.")]
    public float headingSmooth = 2.5f;

    [Header("Priority")]
    [Tooltip("Priority while the player is aboard. Must beat the player camera (which is 100).")]
    public int activePriority = 200;

    [Tooltip("Priority while nobody is aboard. Must lose to the player camera.")]
    public int inactivePriority;

    IRideablePlatform _platform;
    Vector3 _prevPos;
    float _heading;
    bool _headingInit;
    bool _wasAboard;

    void Awake()
    {
        _platform = GetComponent<IRideablePlatform>();

        FindRig();

        // Seeding the previous position makes the first frame's travel zero, so the heading starts
        // at the object's own yaw.
        _prevPos = transform.position;
        _heading = transform.eulerAngles.y;
        _headingInit = true;

        if (rideCam != null)
        {
            // The anchor carries the camera; Cinemachine must not steer it.
            rideCam.Follow = null;
            rideCam.LookAt = null;
            rideCam.Priority = inactivePriority;
        }

        ApplyFraming();
    }

    void FindRig()
    {
        if (anchor == null)
        {
            Transform found = transform.Find("RideCamAnchor");
            if (found != null)
            {
                anchor = found;
            }
        }

        if (rideCam == null && anchor != null)
        {
            rideCam = anchor.GetComponentInChildren<CinemachineCamera>(true);
        }
    }

    void ApplyFraming()
    {
        if (rideCam == null)
        {
            return;
        }

        rideCam.transform.localPosition = new Vector3(0f, height, -distance);
        rideCam.transform.localRotation = Quaternion.Euler(pitch, 0f, 0f);

        // LensSettings is a struct, so it is copied, changed and assigned back; editing it in
        // place would be lost.
        LensSettings lens = rideCam.Lens;
        lens.FieldOfView = fieldOfView;
        rideCam.Lens = lens;
    }

    /// <summary>
    /// Runs in the editor on every Inspector change, so the camera preview follows the framing
    /// fields.
    /// </summary>
    void OnValidate()
    {
        FindRig();
        ApplyFraming();
    }

    void LateUpdate()
    {
        if (anchor == null)
        {
            return;
        }

        float dt = Time.deltaTime;
        Vector3 pos = transform.position;
        anchor.position = pos;

        float targetHeading = _heading;
        if (faceTravelDirection)
        {
            Vector3 travel = pos - _prevPos;
            travel.y = 0f;
            // Travel under about 0.0003 units a frame keeps the last heading, so a stopped object
            // does not swing the camera on tiny jitter.
            if (travel.sqrMagnitude > 1e-7f)
            {
                // Atan2(x, z) gives a yaw with 0 along +Z, matching Unity's Euler y.
                targetHeading = Mathf.Atan2(travel.x, travel.z) * Mathf.Rad2Deg;
            }
        }
        else
        {
            targetHeading = transform.eulerAngles.y;
        }
        _prevPos = pos;

        if (!_headingInit)
        {
            _heading = targetHeading;
            _headingInit = true;
        }

        bool aboard = _platform != null && _platform.IsPlayerAboard;

        // Snap straight behind on boarding, then ease round.
        if (aboard && !_wasAboard)
        {
            _heading = targetHeading;
        }
        else
        {
            // This easing is frame-rate independent. With headingSmooth 2.5, about 92% of the gap
            // closes each second at any frame rate.
            _heading = Mathf.LerpAngle(_heading, targetHeading, 1f - Mathf.Exp(-headingSmooth * dt));
        }

        // Yaw only, so the object's pitch and roll never tip the camera.
        anchor.rotation = Quaternion.Euler(0f, _heading, 0f);

        // Framing and priority are set only when boarding or leaving, so framing edits made in
        // play mode apply at the next change.
        if (rideCam != null && aboard != _wasAboard)
        {
            ApplyFraming();
            rideCam.Priority = aboard ? activePriority : inactivePriority;
        }

        _wasAboard = aboard;
    }

    void OnDrawGizmosSelected()
    {
        if (anchor == null)
        {
            return;
        }

        Vector3 camPos = anchor.TransformPoint(new Vector3(0f, height, -distance));
        Gizmos.color = Color.magenta;
        Gizmos.DrawWireSphere(camPos, 0.6f);
        Gizmos.DrawLine(camPos, transform.position);
    }
}
