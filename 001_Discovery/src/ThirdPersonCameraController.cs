using System;
using System.Collections.Generic;
using Unity.Cinemachine;
using Unity.Cinemachine.TargetTracking;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;

/// <summary>
/// Third-person camera input: keyboard/mouse, gamepad, and multitouch.
/// Mouse LOOK is driven natively by CinemachineInputAxisController (Orbital Follow's
/// H/V axes). Zoom is handled here: scroll wheel directly, a zoom action for
/// gamepad, and pinch across all touches that did not start over UI.
/// </summary>
public class ThirdPersonCameraController : MonoBehaviour
{
    [Header("Zoom — Shared")]
    [SerializeField] private float zoomLerpSpeed = 10f;
    [SerializeField] private float minDistance = 3f;
    [SerializeField] private float maxDistance = 15f;

    [Header("Zoom — Mouse / Gamepad")]
    [SerializeField] private float zoomSpeed = 2f;
    [SerializeField] private float gamepadZoomSpeed = 8f;

    [Header("Touch — Pinch Zoom")]
    [Tooltip("World units of zoom per pixel of pinch spread")]
    [SerializeField] private float pinchZoomSpeed = 0.02f;

    [Header("Touch — Orbit")]
    [Tooltip("Degrees of yaw per pixel of horizontal drag")]
    [SerializeField] private float touchOrbitSensitivityX = 0.2f;
    [Tooltip("Degrees (or axis units) of pitch per pixel of vertical drag")]
    [SerializeField] private float touchOrbitSensitivityY = 0.15f;
    [SerializeField] private bool invertTouchY = false;

    [Header("Look — Mouse")]
    [Tooltip("Multiplier on the axis controller's inspector gains when the mouse is driving Look")]
    [SerializeField] private float mouseLookSensitivity = 1f;
    [SerializeField] private bool invertMouseY = false;

    [Header("Look — Gamepad")]
    [Tooltip("Multiplier on the axis controller's inspector gains when a gamepad is driving Look")]
    [SerializeField] private float gamepadLookSensitivity = 1f;
    [SerializeField] private bool invertGamepadY = false;

    [Header("Look — Up Pull-In")]
    [Tooltip("Pull the camera closer to the player as the view pitches upward, so the orbit camera doesn't dip below the ground surface.")]
    [SerializeField] private bool enableLookUpPullIn = true;

    [Tooltip("How far (world units) the camera may drop below the follow target while looking up. The radius is capped so the camera's downward drop never exceeds this — correct at every pitch angle AND every zoom level. Lower it if the camera still clips ground; raise it to let the camera sit further back on up-look.")]
    [SerializeField] private float lookUpGroundClearance = 1f;

    [Tooltip("Vertical axis angle (degrees) at and above which no pull-in is applied. Below this, the camera starts pulling in.")]
    [SerializeField] private float pullInStartAngle = 20f;

    [Tooltip("Closest the pull-in may bring the camera (world units), so it never jams into the player at steep up-look.")]
    [SerializeField] private float minPullInRadius = 1.2f;

    [Tooltip("Layers counted as ground by the pull-in's open-air probe. When nothing on these layers is under the camera's un-clamped position (a rising lift, rooftops), the pull-in is skipped entirely - there is nothing to clip against.")]
    [SerializeField] private LayerMask pullInGroundLayers = ~(1 << 2);

    [Tooltip("Units/second the pull-in radius may change. Smooths the open-air probe's hit/miss transitions so the camera never snaps in or out.")]
    [SerializeField] private float pullInSmoothing = 8f;

    [Header("Ride Damping")]
    [Tooltip("While the character stands on a moving platform (lift, drone, crane), position damping blends to zero so fast platform travel cannot outrun the camera - the player was literally flying INTO the horizontally-damped camera on diagonal lifts. Blends back on solid ground.")]
    [SerializeField] private float rideDampingBlendSpeed = 8f;
    private Vector3 _baseDamping;
    private float _pullInApplied = -1f;

    private PlayerInputActions _controls;
    private CinemachineCamera _camera;
    private CinemachineOrbitalFollow _orbitalFollow;
    private CinemachineInputAxisController _axisController;

    private Vector2 _scrollDelta;
    private float _targetZoom;
    private float _currentZoom;

    // Per-device look sensitivity: the inspector gain of each look reader is the
    // baseline, and the multiplier follows the device that last drove the reader's action.
    private CinemachineInputAxisController.Reader _lookXReader;
    private CinemachineInputAxisController.Reader _lookYReader;
    private float _baseLookGainX;
    private float _baseLookGainY;

    private readonly HashSet<int> _cameraFingers = new HashSet<int>();
    private readonly List<Touch> _frameCameraTouches = new List<Touch>(4);
    private bool _isPinching;
    private float _previousPinchDistance;
    private static readonly List<RaycastResult> UiRaycastResults = new List<RaycastResult>(8);

    private void OnEnable()
    {
        EnhancedTouchSupport.Enable();
        _controls?.Enable();
    }

    private void OnDisable()
    {
        EnhancedTouchSupport.Disable();
        _controls?.Disable();
    }

    private void Start()
    {
        _controls = new PlayerInputActions();
        _controls.Enable();
        _controls.CameraControls.MouseZoom.performed += HandleMouseScroll;

        _camera = GetComponent<CinemachineCamera>();
        _orbitalFollow = _camera.GetComponent<CinemachineOrbitalFollow>();
        _axisController = _camera.GetComponent<CinemachineInputAxisController>();

        // Seed both zoom values from the serialized radius so the first frame does not lerp from
        // zero.
        _targetZoom = _currentZoom = _orbitalFollow.Radius;

        // The damping serialized on the orbital follow is the resting value the
        // ride-damping blend always converges back to when nothing is mounted.
        _baseDamping = _orbitalFollow.TrackerSettings.PositionDamping;

        // A negative value marks the pull-in as unset, since any real radius is non-negative.
        _pullInApplied = -1f;  // unset; first frame snaps to the probed radius

        CacheLookReaders();

        // On mobile, touch orbit replaces the axis controller; on desktop the
        // cursor is locked for mouse look.
        if (Application.isMobilePlatform)
        {
            // Disabling the axis controller stops it writing the orbit axes, so touch orbit owns
            // them without being overwritten each frame.
            if (_axisController != null) _axisController.enabled = false;
        }
        else
        {
            Cursor.lockState = CursorLockMode.Locked;
        }
    }

    /// <summary>Aims this CinemachineCamera at the player's look transform.</summary>
    public void SetPlayer(PlayerTraversalController player)
    {
        CinemachineCamera cam = _camera != null ? _camera : GetComponent<CinemachineCamera>();
        if (cam == null || player == null) return;
        cam.Follow = player.playerCamLookTransform;
        cam.LookAt = player.playerCamLookTransform;
    }

    private void OnDestroy()
    {
        if (_controls == null) return;
        _controls.CameraControls.MouseZoom.performed -= HandleMouseScroll;
        _controls.Dispose();
    }

    private void HandleMouseScroll(InputAction.CallbackContext context)
    {
        // Only the latest scroll value is kept; it is consumed and zeroed in
        // HandleMouseAndGamepadZoom, so several events in one frame count once.
        _scrollDelta = context.ReadValue<Vector2>();
    }

    private void Update()
    {
        // Sensitivity is set before zoom and touch so the axis controller reads this frame's gain.
        UpdateLookSensitivity();
        HandleMouseAndGamepadZoom();
        HandleTouches();

        // Lerp factor is speed times deltaTime, e.g. 10 * 0.016 = 0.16 of the gap per frame; the
        // radius eases in and never overshoots while the factor stays below 1.
        _currentZoom = Mathf.Lerp(_currentZoom, _targetZoom, zoomLerpSpeed * Time.deltaTime);
        // Pull-in is applied to the smoothed zoom, not stored in it, so the player's chosen zoom
        // comes back once the view levels out.
        _orbitalFollow.Radius = ApplyLookUpPullIn(_currentZoom);

        UpdateRideDamping();
    }

    /// <summary>
    /// While the local player is mounted on a moving platform, position damping
    /// blends to zero so the camera rides with the character instead of trailing it.
    /// On solid ground the configured damping blends back.
    /// </summary>
    private void UpdateRideDamping()
    {
        if (_orbitalFollow == null) return;

        PlayerTraversalController player = PlayerTraversalController.Local;
        Vector3 target = player != null && player.IsRidingMover
            ? Vector3.zero
            : _baseDamping;

        TrackerSettings settings = _orbitalFollow.TrackerSettings;
        // Exact equality is reached because MoveTowards lands on the target, so this stops
        // rewriting settings once settled.
        if (settings.PositionDamping == target) return;

        settings.PositionDamping = Vector3.MoveTowards(
            settings.PositionDamping, target, rideDampingBlendSpeed * Time.deltaTime);
        // TrackerSettings is a struct copy; it must be assigned back for the change to take
        // effect.
        _orbitalFollow.TrackerSettings = settings;
    }

    /// <summary>
    /// Returns a pulled-in orbit radius when the camera is looking up, so the orbit camera
    /// stays inside the level instead of dipping its lens under the ground surface.
    /// The radius is capped at lookUpGroundClearance / sin(pullInStartAngle - V), floored
    /// at minPullInRadius, and the applied value moves towards the target at pullInSmoothing.
    /// </summary>
    private float ApplyLookUpPullIn(float radius)
    {
        float target = ComputePullInTarget(radius);
        // First call snaps to the target instead of easing in from the unset marker.
        if (_pullInApplied < 0f) _pullInApplied = target;
        _pullInApplied = Mathf.MoveTowards(
            _pullInApplied, target, pullInSmoothing * Time.deltaTime);
        return _pullInApplied;
    }

    private float ComputePullInTarget(float radius)
    {
        if (!enableLookUpPullIn || _orbitalFollow == null) return radius;

        float vertical = _orbitalFollow.VerticalAxis.Value;
        // Angles at or above the start angle need no pull-in.
        if (vertical >= pullInStartAngle) return radius;

        // sinV grows as the view pitches up past the start angle; e.g. start 20 and V = -10 gives
        // sin(30°) = 0.5.
        float sinV = Mathf.Sin((pullInStartAngle - vertical) * Mathf.Deg2Rad);
        // Guards the later division by sinV against near-zero values.
        if (sinV <= 0.0001f) return radius;

        // Open-air probe: if nothing on the ground layers lies under the camera's
        // un-clamped position (a lift, a rooftop), there is nothing to clip against
        // and the pull-in is skipped.
        Transform follow = _camera != null ? _camera.Follow : null;
        if (follow != null)
        {
            Vector3 toCamera = transform.position - follow.position;
            // Skips the probe when the camera sits on the follow target, where the direction
            // cannot be normalized.
            if (toCamera.sqrMagnitude > 0.0001f)
            {
                Vector3 camPos = follow.position + toCamera.normalized * radius;
                // The ray starts one clearance above the camera's drop point plus the drop itself
                // and reaches one clearance below it, so ground within the clearance band counts
                // as a hit.
                float probeDist = radius * sinV + lookUpGroundClearance;
                bool hitGround = Physics.Raycast(camPos + Vector3.up * probeDist,
                    Vector3.down, probeDist + lookUpGroundClearance,
                    pullInGroundLayers, QueryTriggerInteraction.Ignore);
                if (!hitGround) return radius;
            }
        }

        // Caps the radius so the drop radius * sinV equals the clearance; e.g. clearance 1 and
        // sinV 0.5 give a cap of 2.
        float radiusCap = lookUpGroundClearance / sinV;
        // The floor is minPullInRadius but never more than the requested radius, so a zoom already
        // closer than the floor is left as is.
        return Mathf.Max(Mathf.Min(radius, radiusCap), Mathf.Min(minPullInRadius, radius));
    }

    /// <summary>
    /// Cache the two look-axis readers so per-device sensitivity can scale their gain.
    /// </summary>
    private void CacheLookReaders()
    {
        if (_axisController == null) return;

        foreach (var c in _axisController.Controllers)
        {
            switch (c.Name)
            {
                // These names must match the controller entries on the axis controller; other
                // entries are left alone.
                case "Look Orbit X":
                    _lookXReader = c.Input;
                    // The gain read at startup is the baseline every later multiplier scales, so
                    // inspector changes to it at runtime are overwritten.
                    _baseLookGainX = c.Input.Gain;
                    break;
                case "Look Orbit Y":
                    _lookYReader = c.Input;
                    _baseLookGainY = c.Input.Gain;
                    break;
            }
        }

        if (_lookXReader == null && _lookYReader == null)
        {
            Debug.LogWarning("ThirdPersonCameraController: no 'Look Orbit X/Y' controllers found on the CinemachineInputAxisController — per-device look sensitivity is inactive.", this);
        }
    }

    /// <summary>
    /// Scale each axis reader's gain by the device currently driving it, taken from
    /// the active control of the reader's bound action.
    /// </summary>
    private void UpdateLookSensitivity()
    {
        // The device is taken from whichever reader exists, on the assumption that both look axes
        // share one device.
        var deltaAction = _lookXReader ?? _lookYReader;
        if (deltaAction?.InputAction == null) return;

        InputDevice inputDevice = deltaAction.InputAction.action?.activeControl?.device;
        // No active control means no input this frame; the gains keep their last values.
        if (inputDevice == null) return;

        bool isGamepad = inputDevice is Gamepad;
        // Any non-gamepad device, including touch or pen, uses the mouse settings.
        float sensitivity = inputDevice is Gamepad ? gamepadLookSensitivity : mouseLookSensitivity;
        bool invertY = isGamepad ? invertGamepadY : invertMouseY;

        if (_lookXReader != null)
        {
            _lookXReader.Gain = _baseLookGainX * sensitivity;
        }
        if (_lookYReader != null)
        {
            // Inversion is applied by flipping the sign of the Y gain only.
            _lookYReader.Gain = _baseLookGainY * sensitivity * (invertY ? -1f : 1f);
        }
    }

    private void HandleMouseAndGamepadZoom()
    {
        if (_scrollDelta.y != 0f)
        {
            // Scrolling up gives positive y, which shrinks the radius and brings the camera
            // closer.
            _targetZoom = Mathf.Clamp(_targetZoom - _scrollDelta.y * zoomSpeed, minDistance, maxDistance);
            _scrollDelta = Vector2.zero;
        }

        float gamepadZoom = _controls.CameraControls.GamepadZoom.ReadValue<float>();
        if (gamepadZoom != 0f)
        {
            // Gamepad zoom is scaled by deltaTime since it is held, unlike the one-shot scroll
            // step.
            _targetZoom = Mathf.Clamp(_targetZoom - gamepadZoom * gamepadZoomSpeed * Time.deltaTime, minDistance, maxDistance);
        }
    }

    private void HandleTouches()
    {
        _frameCameraTouches.Clear();

        foreach (Touch touch in Touch.activeTouches)
        {
            switch (touch.phase)
            {
                case UnityEngine.InputSystem.TouchPhase.Began:
                    // A touch that begins over UI is never tracked, so a finger on the joystick
                    // cannot also drive the camera.
                    if (IsOverUI(touch.screenPosition)) break;
                    _cameraFingers.Add(touch.finger.index);
                    break;
                case UnityEngine.InputSystem.TouchPhase.Ended:
                case UnityEngine.InputSystem.TouchPhase.Canceled:
                    _cameraFingers.Remove(touch.finger.index);
                    // Ended and cancelled touches are dropped from tracking and skipped this
                    // frame.
                    continue;
            }

            if (_cameraFingers.Contains(touch.finger.index))
                _frameCameraTouches.Add(touch);
        }

        if (_frameCameraTouches.Count >= 2)
        {
            // With three or more camera touches only the first two in the list pinch.
            HandlePinch(_frameCameraTouches[0], _frameCameraTouches[1]);
        }
        else
        {
            // Resetting the pinch flag makes the next pinch start fresh instead of jumping by the
            // gap since the last one.
            _isPinching = false;
            if (_frameCameraTouches.Count == 1)
                HandleTouchOrbit(_frameCameraTouches[0]);
        }
    }

    private void HandlePinch(Touch t0, Touch t1)
    {
        float currentDistance = Vector2.Distance(t0.screenPosition, t1.screenPosition);

        if (_isPinching)
        {
            // Spreading fingers gives a positive delta, which lowers the radius; e.g. 50 px * 0.02
            // = 1 world unit closer.
            float delta = currentDistance - _previousPinchDistance;
            _targetZoom = Mathf.Clamp(_targetZoom - delta * pinchZoomSpeed, minDistance, maxDistance);
        }

        _isPinching = true;
        _previousPinchDistance = currentDistance;
    }

    private void HandleTouchOrbit(Touch touch)
    {
        Vector2 delta = touch.delta;
        // A stationary finger leaves the axes untouched.
        if (delta == Vector2.zero) return;

        _orbitalFollow.HorizontalAxis.Value = _orbitalFollow.HorizontalAxis.ClampValue(
            _orbitalFollow.HorizontalAxis.Value + delta.x * touchOrbitSensitivityX);

        // Screen Y grows upward, so by default the sign is flipped to make dragging up lower the
        // vertical axis.
        float yDirection = invertTouchY ? 1f : -1f;
        _orbitalFollow.VerticalAxis.Value = _orbitalFollow.VerticalAxis.ClampValue(
            _orbitalFollow.VerticalAxis.Value + delta.y * touchOrbitSensitivityY * yDirection);
    }

    private static bool IsOverUI(Vector2 screenPosition)
    {
        if (EventSystem.current == null) return false;
        var pointerData = new PointerEventData(EventSystem.current) { position = screenPosition };
        // The shared static list is cleared first; any hit on any raycaster counts as over UI.
        UiRaycastResults.Clear();
        EventSystem.current.RaycastAll(pointerData, UiRaycastResults);
        return UiRaycastResults.Count > 0;
    }
}
