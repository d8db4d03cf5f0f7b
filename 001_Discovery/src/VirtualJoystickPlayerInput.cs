using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Users;
using UnityEngine.UI;

public class VirtualJoystickPlayerInput : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
{
    [Tooltip("How far (in pixels) the knob can move from center.")]
    [SerializeField] private float movementRange = 75f;
    [Range(0f, 1f)]
    [SerializeField] private float deadZone = 0.1f;

    [SerializeField] private PlayerInput playerInput;
    [SerializeField] private RectTransform knob;
    private RectTransform baseRect;
    private Vector2 knobStartPos;
    private Gamepad virtualGamepad;

    public Vector2 Value { get; private set; }

    private void Awake()
    {
        baseRect = (RectTransform)transform;
        if (knob != null) knobStartPos = knob.anchoredPosition;
    }

    private void OnEnable()
    {
        // Dynamically create a virtual gamepad so the joystick
        // can play nice with the new Input System.
        virtualGamepad = InputSystem.AddDevice<Gamepad>("OnScreenJoystickGamepad");
        PairWithPlayer();
    }

    private void OnDisable()
    {
        // Sends zero before removing the device so the movement reading ends at rest.
        Send(Vector2.zero);
        if (virtualGamepad != null)
        {
            InputSystem.RemoveDevice(virtualGamepad);
            virtualGamepad = null;
        }
    }

    public void SetPlayerInput(PlayerInput input)
    {
        playerInput = input;
        PairWithPlayer();
    }

    private void PairWithPlayer()
    {
        if (playerInput == null || virtualGamepad == null) return;

        // Pair the virtual gamepad so the PlayerInput picks it up regardless of
        // whether the active control scheme's device requirement is currently met.
        InputUser.PerformPairingWithDevice(virtualGamepad, playerInput.user);

        // If a control scheme is active, switch to the first one that supports a Gamepad.
        // When no scheme supports Gamepad the pairing alone is used and a warning is logged.
        if (!string.IsNullOrEmpty(playerInput.currentControlScheme))
        {
            foreach (var scheme in playerInput.actions.controlSchemes)
            {
                if (scheme.SupportsDevice(virtualGamepad))
                {
                    try { playerInput.SwitchCurrentControlScheme(scheme.name, virtualGamepad); }
                    catch (System.Exception e) { Debug.LogWarning(name + ": Could not switch control scheme: " + e.Message, this); }
                    // Stops at the first supporting scheme even if the switch failed.
                    return;
                }
            }
            Debug.LogWarning(name + ": No control scheme in '" + playerInput.actions.name + "' supports a Gamepad. Add Gamepad to your mobile/touch scheme (optional device is fine), or remove control schemes entirely.", this);
        }
    }

    public void OnPointerDown(PointerEventData eventData) { HandleInput(eventData); }

    public void OnDrag(PointerEventData eventData) { HandleInput(eventData); }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (knob != null) knob.anchoredPosition = knobStartPos;
        // Release always returns the stick to rest, whatever the last drag value was.
        Send(Vector2.zero);
    }

    private void HandleInput(PointerEventData eventData)
    {
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            baseRect, eventData.position, eventData.pressEventCamera, out Vector2 position);

        // Clamp the visual knob and recalculate output so the value is always
        // normalized against the movement range, regardless of input distance.
        position = Vector2.ClampMagnitude(position, movementRange);
        if (knob != null) knob.anchoredPosition = knobStartPos + position;

        // Output magnitude is at most 1; e.g. a 150 px drag with range 75 clamps to 75 and gives
        // 1.
        Vector2 output = position / movementRange;
        // The dead zone zeroes the whole vector and does not rescale what lies outside it.
        if (output.magnitude < deadZone) output = Vector2.zero;

        Send(output);
    }

    private void Send(Vector2 value)
    {
        // Value is kept even when no gamepad exists, so readers of Value still see the stick.
        Value = value;
        if (virtualGamepad == null) return;

        // Drive the left stick of the virtual gamepad paired with the PlayerInput.
        InputSystem.QueueDeltaStateEvent(
            virtualGamepad.leftStick, value);
    }
}
