using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Bouton sprint hold-down pour Android/iOS.
/// Drag-and-drop sur un bouton UI (Image + ce script).
/// Assure que le MobileInputHandler est référencé dans l'Inspector.
/// </summary>
[DisallowMultipleComponent]
public class SprintHoldButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler
{
    public MobileInputHandler mobileInput;

    void Awake()
    {
        // Falls back to any MobileInputHandler in the scene. If none is found, every handler below
        // does nothing.
        if (mobileInput == null)
        {
            mobileInput = FindAnyObjectByType<MobileInputHandler>();
        }
    }

    /// <summary>
    /// Releases sprint when the button is hidden or disabled mid-press, so sprint cannot stay held.
    /// </summary>
    void OnDisable()
    {
        if (mobileInput != null)
        {
            mobileInput.sprintHeld = false;
        }
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (mobileInput != null)
        {
            mobileInput.sprintHeld = true;
        }
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (mobileInput != null)
        {
            mobileInput.sprintHeld = false;
        }
    }

    /// <summary>
    /// Sliding back onto the button does not press it again until a new pointer down.
    /// </summary>
    public void OnPointerExit(PointerEventData eventData)
    {
        if (mobileInput != null)
        {
            // Sécurité : si le doigt sort du bouton sans OnPointerUp
            mobileInput.sprintHeld = false;
        }
    }
}
