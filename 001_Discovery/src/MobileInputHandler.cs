using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Holds the touch input that PlayerTraversalController reads each frame: the stick, the held
/// buttons and a jump press that stays set until the player consumes it.
/// </summary>
public class MobileInputHandler : MonoBehaviour
{
    public PlayerTraversalController player;

    [Tooltip("How far (in pixels) the stick is dragged from where it was pressed for a full axis.")]
    public float stickRange = 75f;

    [HideInInspector] public Vector2 moveAxis;
    [HideInInspector] public bool runHeld;
    [HideInInspector] public bool sprintHeld;
    [HideInInspector] public bool crouchHeld;
    [HideInInspector] public bool jumpPressed;

    /// <summary>True while a finger drags the camera look.</summary>
    public bool lookTouchActive { get; private set; }
    /// <summary>Look movement received since the look touch began.</summary>
    public Vector2 lookDelta { get; private set; }

    private Vector2 _stickOrigin;

    /// <summary>Links both ways, so the player reads this handler.</summary>
    public void SetPlayer(PlayerTraversalController p)
    {
        player = p;
        if (p != null) p.mobileInput = this;
    }

    public void OnJumpPressed() { jumpPressed = true; }

    public void ConsumeJump() { jumpPressed = false; }

    public void OnSlidePressed()
    {
        if (player != null) player.RequestSlide();
    }

    /// <summary>Crouch is a toggle on touch screens.</summary>
    public void OnCrouchPressed() { crouchHeld = !crouchHeld; }

    public void SetLookTouch(bool active)
    {
        lookTouchActive = active;
        if (!active) lookDelta = Vector2.zero;
    }

    public void ReceiveLookDelta(Vector2 delta)
    {
        if (lookTouchActive) lookDelta += delta;
    }

    // ---- Stick, relayed by MobileInputProxy ----
    public void OnPointerDown(PointerEventData eventData)
    {
        _stickOrigin = eventData.position;
        moveAxis = Vector2.zero;
    }

    /// <summary>The drag from the press point, over stickRange, clamped to length 1.</summary>
    public void OnDrag(PointerEventData eventData)
    {
        moveAxis = Vector2.ClampMagnitude((eventData.position - _stickOrigin) / Mathf.Max(1f, stickRange), 1f);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        moveAxis = Vector2.zero;
    }
}
